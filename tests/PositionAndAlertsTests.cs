using System;
using System.Text;
using Xunit;

namespace lorriRo.Tests
{
    public class PositionAndAlertsTests
    {
        // The classic RMC example sentence and its published checksum.
        const string Rmc = "$GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W";

        [Fact]
        public void NmeaChecksumIsTheXorBetweenDollarAndStar()
        {
            Assert.Equal("6A", NMEAHelper.GetChecksum(new StringBuilder(Rmc)));
            // A star ends the summed part, so a sentence that already carries one sums the same.
            Assert.Equal("6A", NMEAHelper.GetChecksum(new StringBuilder(Rmc + "*6A")));
        }

        [Fact]
        public void NmeaTimeAndDateGiveUtcWithTheRightCentury()
        {
            Assert.Equal(new DateTime(1994, 3, 23, 12, 35, 19, DateTimeKind.Utc), NMEAHelper.DateTimeFromNMEA("123519", "230394"));
            Assert.Equal(new DateTime(2024, 7, 1, 8, 5, 2, 500, DateTimeKind.Utc), NMEAHelper.DateTimeFromNMEA("080502.50", "010724"));
        }
    }
}
