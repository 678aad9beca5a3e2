/*
 * Tests the navigation database, flight plan file and checksum code end to end through the
 * program's own types. Navaid tests build three records and write them with
 * DataFile.CreateFromData into a fresh temporary folder. The result becomes the static
 * NavaidInfo.DataFile, so NavDB.Find searches exactly those records. Each test writes its own file
 * because that static is shared and replaced by whichever test runs last. Flight plan tests parse
 * one in-memory FPL document, then save and reload it. The CRC32 tests feed known bytes and
 * compare with the standard check value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using lorriRo.Adsb.Dynon;
using lorriRo.Data;
using Xunit;

namespace lorriRo.Tests
{
    public class NavDbTests
    {
        #region Navaid data file, written by the program's writer and searched through NavDB.Find

        /// <summary>
        /// Builds one navaid with every string field set, empty where no test reads a value;
        /// uniqueId joins identifier and city, for example OSI-WOODSIDE.
        /// </summary>
        static NavDB.NavaidInfo _Navaid(string id, string name, string city, double lat, double lon, string type, string frequency)
        {
            var navaid = new NavDB.NavaidInfo
            {
                FacilityId = id, Name = name, City = city, Location = Coordinate.FromDegrees(lat, lon),
                uniqueId = id + "-" + city, TypeCodeStr = type, EffectiveDate = new DateTime(2026, 1, 1),
                State = "CA", ClassCode = "", Hours = "", MagneticVariation = "", RadioCallName = name, MonitoringCategory = "",
                TACANChannel = "", Frequency = frequency, FanMarkerType = "", FanMarkerBearing = "", ProtectedFreqAltitude = "",
                WeatherPhoneNumber = "", FssIdent = "", FssName = "", FssHours = "",
            };
            // LocationID is derived from Location, so it can only be set after the initializer has
            // filled Location in.
            navaid.LocationID = navaid.Location.GetUniqueID();
            return navaid;
        }

        /// <summary>
        /// Writes the three navaids to Navaids2.DB in the given folder and makes that file the one
        /// NavDB searches; it returns the file so tests can also read headers and items directly.
        /// </summary>
        static DataFile<NavDB.NavaidInfo.Header, NavDB.NavaidInfo> _WriteNavaids(string folder)
        {
            // The program's string store takes its memory from the platform, as it does once the app has started.
            Constants.AutoInitializeDataFiles = false;
            // Constants.AutoInitializeDataFiles is cleared first, and a platform is only created
            // when none exists, so an instance set by an earlier test is kept.
            if (Platform.Instance == null)
                Platform.Instance = new lorriRo.Platforms.Platform_Droid();
            var items = new List<NavDB.NavaidInfo>
            {
                _Navaid("SFO", "SAN FRANCISCO", "SAN FRANCISCO", 37.619, -122.374, "VORTAC", "115.80"),
                _Navaid("OSI", "WOODSIDE", "WOODSIDE", 37.392, -122.281, "VORTAC", "113.90"),
                _Navaid("PYE", "POINT REYES", "POINT REYES STATION", 38.080, -122.868, "VOR/DME", "113.70"),
            };
            // The file is written with the current NavaidInfo format version; a reader that asks
            // for any other version finds nothing, as the format-version test shows.
            var df = DataFile<NavDB.NavaidInfo.Header, NavDB.NavaidInfo>.CreateFromData(Path.Combine(folder, "Navaids2.DB"),
                new NavDB.NavaidInfo.Header.Serializer(), NavDB.NavaidInfo.DataFileFormatVersion, null, items, false);
            // Assigning the static DataFile is what makes NavDB.Find see these records instead of
            // any file opened before.
            NavDB.NavaidInfo.DataFile = df;
            return df;
        }

        [Fact]
        public void NavaidSearchFindsTheWrittenRecordsByIdentifierAndByName()
        {
            var folder = Directory.CreateTempSubdirectory("navdb").FullName;
            var df = _WriteNavaids(folder);
            // One header per written record.
            Assert.Equal(3, df.Headers.Count);

            // The identifier search must yield exactly one result whose ObjectCode is OSI, and
            // that result carries the full record: frequency, parsed type code and position.
            var byId = NavDB.Find.NavaidsByText("OSI", false);
            var osi = Assert.Single(byId, r => r.ObjectCode == "OSI");
            Assert.Equal("113.90", osi.Navaid.Frequency);
            Assert.Equal(NavaidType.VORTAC, osi.Navaid.TypeCode);
            Assert.Equal(Coordinate.FromDegrees(37.392, -122.281), osi.ObjectLocation);

            // The name search for POINT REYES finds PYE, whose city is the longer POINT REYES
            // STATION.
            var byName = NavDB.Find.NavaidsByText("POINT REYES", true);
            Assert.Contains(byName, r => r.ObjectCode == "PYE");
        }

        [Fact]
        public void DataFileReadsBackEveryFieldTheWriterStored()
        {
            var folder = Directory.CreateTempSubdirectory("navdb").FullName;
            var df = _WriteNavaids(folder);
            // GetItem looks a record up by facility identifier and returns every field read back
            // from the file; an unknown identifier gives null.
            var item = df.GetItem("PYE");
            Assert.NotNull(item);
            Assert.Equal("POINT REYES", item.Name);
            Assert.Equal("POINT REYES STATION", item.City);
            Assert.Equal("113.70", item.Frequency);
            // The type string VOR/DME comes back as NavaidType.VORDME.
            Assert.Equal(NavaidType.VORDME, item.TypeCode);
            Assert.Equal(new DateTime(2026, 1, 1), item.EffectiveDate);
            Assert.Null(df.GetItem("XYZ"));
        }

        [Fact]
        public void HeaderMatchingRanksIdentifierAboveNameAndCity()
        {
            var folder = Directory.CreateTempSubdirectory("navdb").FullName;
            var df = _WriteNavaids(folder);
            // FacilityId in a header converts to string; query text is turned into the same byte
            // form with StaticString.ConvertStringToByteArray before IsTextMatch compares it.
            var osi = df.Headers.Single(h => (string)h.FacilityId == "OSI");
            var text = NavDB.StaticString.ConvertStringToByteArray("OSI");
            // With true as the second argument, the exact identifier gives Exact and a different
            // identifier gives None.
            Assert.Equal(ResultMatchType.Exact, osi.IsTextMatch(text, true));
            Assert.Equal(ResultMatchType.None, osi.IsTextMatch(NavDB.StaticString.ConvertStringToByteArray("SFO"), true));
            // In a full-text search a hit on the facility id or the city only counts as partial.
            Assert.Equal(ResultMatchType.Partial, osi.IsTextMatch(NavDB.StaticString.ConvertStringToByteArray("WOODSIDE"), false));
        }

        [Fact]
        public void AFileIsReadOnlyWithTheFormatVersionItWasWrittenWith()
        {
            var folder = Directory.CreateTempSubdirectory("navdb").FullName;
            _WriteNavaids(folder);
            var path = Path.Combine(folder, "Navaids2.DB");
            var version = NavDB.NavaidInfo.DataFileFormatVersion;
            // Both readers open the same file; only the one asking for the version it was written
            // with sees its headers.
            var same = new DataFile<NavDB.NavaidInfo.Header, NavDB.NavaidInfo>(path, new NavDB.NavaidInfo.Header.Serializer(), null, version);
            var newer = new DataFile<NavDB.NavaidInfo.Header, NavDB.NavaidInfo>(path, new NavDB.NavaidInfo.Header.Serializer(), null, version + 1);
            Assert.Single(same.FindTextMatches("SFO", true));
            // With version + 1 the reader exposes no headers, so its text search comes back empty
            // too.
            Assert.Empty(newer.Headers);
            Assert.Empty(newer.FindTextMatches("SFO", true));
        }

        [Fact]
        public void FixSearchKeepsPrefixMatchesUntilTheWholeNameMatches()
        {
            var folder = Directory.CreateTempSubdirectory("navdb").FullName;
            _WriteNavaids(folder);
            var fixes = new List<NavDB.FixInfo>
            {
                new NavDB.FixInfo { FixName = (String5)"WAGES", Location = Coordinate.FromDegrees(37.5, -122.1) },
                new NavDB.FixInfo { FixName = (String5)"WAGON", Location = Coordinate.FromDegrees(37.6, -122.2) },
                new NavDB.FixInfo { FixName = (String5)"SUNOL", Location = Coordinate.FromDegrees(37.6, -121.9) },
            };
            // Fixes get their own file and static DataFile, written the same way as the navaids.
            NavDB.FixInfo.DataFile = DataFile<NavDB.FixInfo.Header, NavDB.FixInfo>.CreateFromData(Path.Combine(folder, "Fixes2.DB"),
                new NavDB.FixInfo.Header.Serializer(), NavDB.FixInfo.DataFileFormatVersion, null, fixes, false);

            // WAG is a prefix of both WAGES and WAGON, so both are returned; the codes are sorted
            // because result order is not part of the rule.
            Assert.Equal(new[] { "WAGES", "WAGON" }, NavDB.Find.FixesByText("WAG", true).Select(r => r.ObjectCode).OrderBy(c => c));
            // Once the whole name is given only the exact fix remains.
            Assert.Equal(new[] { "WAGES" }, NavDB.Find.FixesByText("WAGES", true).Select(r => r.ObjectCode));
            // FixByName looks up one fix by its full name and returns it with its location.
            Assert.Equal(Coordinate.FromDegrees(37.6, -121.9), NavDB.Find.FixByName("SUNOL").Location);
        }

        #endregion

        #region FPL flight plan files (import and export)

        /// <summary>
        /// One FPL document with three waypoints of different types and a route through them; only
        /// KPAO has an elevation and only OSI a comment.
        /// </summary>
        const string FplText = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
            "<flight-plan xmlns=\"http://www8.garmin.com/xmlschemas/FlightPlan/v1\"><created>20260101T10:00:00Z</created><waypoint-table>" +
            "<waypoint><identifier>KPAO</identifier><type>AIRPORT</type><country-code>K2</country-code><lat>37.461111</lat><lon>-122.115</lon><comment /><elevation>2.1</elevation></waypoint>" +
            "<waypoint><identifier>OSI</identifier><type>VOR</type><lat>37.392</lat><lon>-122.281</lon><comment>RP|FS</comment></waypoint>" +
            "<waypoint><identifier>USER1</identifier><type>USER WAYPOINT</type><lat>37.2</lat><lon>-122.0</lon></waypoint>" +
            "</waypoint-table><route><route-name>KPAO TO USER1</route-name><flight-plan-index>1</flight-plan-index>" +
            "<route-point><waypoint-identifier>KPAO</waypoint-identifier></route-point><route-point><waypoint-identifier>OSI</waypoint-identifier></route-point>" +
            "<route-point><waypoint-identifier>USER1</waypoint-identifier></route-point></route></flight-plan>";

        [Fact]
        public void FplImportReadsTheWaypointTableAndTheRoute()
        {
            // ParseFPL reads from any TextReader; the type strings AIRPORT, VOR and USER WAYPOINT
            // become the enum values below, and coordinates are kept as decimals.
            var fpl = FlightPlan.FPL.Conversion.ParseFPL(new StringReader(FplText), "test");
            Assert.Equal(new[] { FlightPlan.WaypointType_t.AIRPORT, FlightPlan.WaypointType_t.VOR, FlightPlan.WaypointType_t.USERWAYPOINT },
                fpl.waypointtable.Select(w => w.WPType));
            Assert.Equal(37.392m, fpl.waypointtable[1].lat);
            // elevationSpecified records whether the element was present: true for KPAO with 2.1,
            // false for OSI, which has none.
            Assert.True(fpl.waypointtable[0].elevationSpecified);
            Assert.Equal(2.1m, fpl.waypointtable[0].elevationField);
            Assert.False(fpl.waypointtable[1].elevationSpecified);
            // The comment text is kept verbatim, separator included.
            Assert.Equal("RP|FS", fpl.waypointtable[1].comment);
            Assert.Equal("KPAO TO USER1", fpl.route.routename);
            Assert.Equal(new[] { "KPAO", "OSI", "USER1" }, fpl.route.routepoint.Select(r => r.waypointidentifier));
        }

        [Fact]
        public void FplSavedByTheProgramUsesTheFormatsNamesAndReadsBack()
        {
            var fpl = FlightPlan.FPL.Conversion.ParseFPL(new StringReader(FplText), "test");
            var path = Path.Combine(Directory.CreateTempSubdirectory("navdb").FullName, "plan.fpl");
            // SaveFPLtoFile returns true on success, and the written text must use the format's
            // own spelled names such as USER WAYPOINT, not the enum names.
            Assert.True(FlightPlan.FPL.Conversion.SaveFPLtoFile(fpl, path));
            var text = File.ReadAllText(path);
            Assert.Contains("<type>USER WAYPOINT</type>", text);
            Assert.Contains("<route-name>KPAO TO USER1</route-name>", text);
            // Everything from the first OSI onward holds the OSI and USER1 entries and the route,
            // none of which had an elevation, so no elevation element may be written there.
            Assert.DoesNotContain("<elevation>", text.Substring(text.IndexOf("OSI")));
            Assert.True(FlightPlan.FPL.Conversion.IsFPL(path, 999999));
            // Reloading the saved file must give back the same identifiers, types and coordinates
            // in the same order.
            var back = FlightPlan.FPL.Conversion.LoadFPL(path);
            Assert.Equal(fpl.waypointtable.Select(w => (w.identifier, w.WPType, w.lat, w.lon)), back.waypointtable.Select(w => (w.identifier, w.WPType, w.lat, w.lon)));
        }

        #endregion

        #region CRC32 (payload blocks to and from the display)

        [Fact]
        public void Crc32OfTheCheckStringIsTheZipValue()
        {
            // The nine ASCII digits are the usual CRC-32 check input and 0xCBF43926 the standard
            // check value; Value returns it as a signed int, hence the unchecked cast.
            var bytes = Encoding.ASCII.GetBytes("123456789");
            var crc = new CRC32();
            crc.Update(bytes, 0, bytes.Length);
            Assert.Equal(unchecked((int)0xCBF43926), crc.Value);
        }

        [Fact]
        public void Crc32CoversOnlyTheGivenRangeAndCanBeFedInParts()
        {
            // Offsets 2 and 6 with lengths 4 and 5 cover exactly the digits between the xx and yy
            // padding, so two Update calls must equal one over the digits. A CRC32 that has seen
            // no data reports 0.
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
