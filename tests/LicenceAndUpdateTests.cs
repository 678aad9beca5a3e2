using System.IO;
using System.Linq;
using System.Xml.Serialization;
using lorriRo.Adsb;
using Xunit;

namespace lorriRo.Tests
{
    /// <summary>
    /// Licence, data updates, filing and briefing. The licence gate, billing, update and filing
    /// jobs get their tests here once their classes are in the build; in it now are the FIS-B
    /// text (DLAC) decoding and the briefing options a briefing is kept with.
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

        [Fact]
        public void BriefingOptionsKeptWithThePlanKeepWhatWasSwitchedOff()
        {
            var options = new FlightPlan.BriefingOptions { Corridor = 25 };
            var navaids = FlightPlan.BriefingOptions.eEnrouteNav.GetAll().First();
            var metars = FlightPlan.BriefingOptions.eOptionalProducts.GetAll().First();
            options.EnrouteNav.SetFlag(navaids, false);
            options.OptionalProducts.SetFlag(metars, true);
            options.Filters.SetFlag(FlightPlan.BriefingOptions.eFilters.HISTORICAL_METARS, true);

            var serializer = new XmlSerializer(typeof(FlightPlan.BriefingOptions));
            var text = new StringWriter();
            serializer.Serialize(text, options);
            var read = (FlightPlan.BriefingOptions)serializer.Deserialize(new StringReader(text.ToString()));

            Assert.Equal(25, read.Corridor);
            Assert.False(read.EnrouteNav.HasFlag(navaids));
            Assert.Equal(FlightPlan.BriefingOptions.eEnrouteNav.Count - 1, read.EnrouteNav.Names.Count);
            Assert.True(read.OptionalProducts.HasFlag(metars));
            Assert.True(read.Filters.HasFlag(FlightPlan.BriefingOptions.eFilters.HISTORICAL_METARS));
        }
    }
}
