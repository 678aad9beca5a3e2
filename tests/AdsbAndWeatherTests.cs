using lorriRo.Adsb;
using Xunit;

namespace lorriRo.Tests
{
    public class AdsbAndWeatherTests
    {
        // Receiver link framing (commands sent to a receiver or transceiver).

        [Fact]
        public void HeartbeatIsFramedWithItsGdl90CrcLowByteFirst()
        {
            // The heartbeat example of the GDL 90 specification.
            byte[] heartbeat = { 0x00, 0x81, 0x41, 0xDB, 0xD0, 0x08, 0x02 };
            byte[] frame = MessageEncoder.Encode(heartbeat);
            Assert.Equal(new byte[] { 0x7E, 0x00, 0x81, 0x41, 0xDB, 0xD0, 0x08, 0x02, 0xB3, 0x8B, 0x7E }, frame);
        }

        [Fact]
        public void DelimiterAndEscapeBytesInsideAFrameAreEscaped()
        {
            byte[] frame = MessageEncoder.Encode(new byte[] { 0x14, 0x7E, 0x7D });
            Assert.Equal(new byte[] { 0x7E, 0x14, 0x7D, 0x5E, 0x7D, 0x5D }, frame[..6]);
            Assert.Equal(0x7E, frame[^1]);
            Assert.DoesNotContain((byte)0x7E, frame[1..^1]);
        }

        // FIS-B uplink information frames.

        [Fact]
        public void UplinkFrameHeaderGivesProductAndPreparationTime()
        {
            // Length 9, type 0; APDU: product 63 (regional NEXRAD), prepared 14:35 UTC.
            byte[] frame = { 0x04, 0x80, 0x00, 0xFC, 0x3A, 0x30, 0x80, 0x00, 0x01 };
            Assert.Equal(FrameType.TextGraphical, InfoFrame.GetFrameType(frame));
            Assert.Equal(ProductId.Nexrad, InfoFrame.GetProductId(frame));
            InfoFrame.GetUtcTime(frame, out int hour, out int minute);
            Assert.Equal(14, hour);
            Assert.Equal(35, minute);
        }

        [Fact]
        public void UplinkFrameProductsAndShortFrames()
        {
            Assert.Equal(ProductId.Lightning, InfoFrame.GetProductId(new byte[] { 0x04, 0x80, 0x01, 0x9C, 0x00, 0x00 }));
            Assert.Equal(ProductId.NexradConus, InfoFrame.GetProductId(new byte[] { 0x04, 0x80, 0x01, 0x00, 0x00, 0x00 }));
            Assert.Equal(ProductId._ERROR, InfoFrame.GetProductId(new byte[] { 0x04, 0x80, 0x00, 0xFC, 0x3A }));
        }
    }
}
