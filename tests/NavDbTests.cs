using System.Text;
using lorriRo.Adsb.Dynon;
using Xunit;

namespace lorriRo.Tests
{
    public class NavDbTests
    {
        #region CRC32 (payload blocks to and from the display)

        [Fact]
        public void Crc32OfTheCheckStringIsTheZipValue()
        {
            var bytes = Encoding.ASCII.GetBytes("123456789");
            var crc = new CRC32();
            crc.Update(bytes, 0, bytes.Length);
            Assert.Equal(unchecked((int)0xCBF43926), crc.Value);
        }

        [Fact]
        public void Crc32CoversOnlyTheGivenRangeAndCanBeFedInParts()
        {
            var block = Encoding.ASCII.GetBytes("xx123456789yy");
            var parts = new CRC32();
            parts.Update(block, 2, 4);
            parts.Update(block, 6, 5);
            Assert.Equal(unchecked((int)0xCBF43926), parts.Value);
            Assert.Equal(0, new CRC32().Value);
        }

        #endregion
    }
}
