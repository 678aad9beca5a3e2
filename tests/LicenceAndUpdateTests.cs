using lorriRo.Adsb;
using Xunit;

namespace lorriRo.Tests
{
    /// <summary>
    /// Licence, data updates, filing and briefing. The licence gate, billing, update and filing
    /// jobs get their tests here once their classes are in the build; the FIS-B text (DLAC)
    /// decoding the briefing products rest on is in it now.
    /// </summary>
    public class LicenceAndUpdateTests
    {
        /// <summary>Packs 6-bit DLAC codes four to three bytes, as the uplink carries them.</summary>
        private static byte[] PackDlac(params int[] codes)
        {
            var bytes = new byte[(codes.Length + 3) / 4 * 3];
            for (int i = 0; i < codes.Length; i++)
            {
                int bit = i * 6;
                int value = codes[i] << 2;                 // the 6 bits at the top of a byte
                bytes[bit / 8] |= (byte)(value >> (bit % 8));
                if (bit % 8 > 2)
                    bytes[bit / 8 + 1] |= (byte)(value << (8 - bit % 8));
            }
            return bytes;
        }

        [Fact]
        public void DlacTextDecodesUpToItsEnd()
        {
            // "TAF KSEA", then ETX (0) and codes after it that must not show.
            byte[] frame = PackDlac(20, 1, 6, 32, 11, 19, 5, 1, 0, 20, 20, 20);
            var withHeader = new byte[6 + frame.Length];
            frame.CopyTo(withHeader, 6);

            Assert.Equal("TAF KSEA", Dlac.Decode(withHeader, 6, withHeader.Length - 6));
        }

        [Fact]
        public void DlacTabIsFollowedByItsCountOfSpaces()
        {
            // "A", TAB (28) with a count of 3, "B", newline (30), "1" (49).
            byte[] frame = PackDlac(1, 28, 3, 2, 30, 49, 0, 0);

            Assert.Equal("A   B\n1", Dlac.Decode(frame, 0, frame.Length));
        }
    }
}
