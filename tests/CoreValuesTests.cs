/*
 * Checks the program's core value types by building values directly and asserting on the results:
 * the data version file, altitude and angle arithmetic, geographic rectangles and polygons across
 * the date line, five-character packed strings, coarse dates, fixed-point scalars, line
 * intersection and sunrise and sunset. The tests share no state. Only the version test touches the
 * disk, and it deletes its temporary folder in a finally block, so a failed assert leaves nothing
 * behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace lorriRo.Tests
{
    public class CoreValuesTests
    {
        /// <summary>
        /// Shorthand for a coordinate in degrees, latitude first and then longitude, used by the
        /// geographic tests below.
        /// </summary>
        static Coordinate C(double lt, double lg) => Coordinate.FromDegrees(lt, lg);

        [Fact]
        public void DataVersionFileKeepsTheVersionAndItsDates()
        {
            // A Guid in the folder name keeps concurrent runs from writing into each other's
            // folder.
            string folder = Path.Combine(Path.GetTempPath(), "core-version-" + Guid.NewGuid().ToString("N"));
            try
            {
                var written = new Manifest.VersionData
                {
                    DataVersion = new String5("2412"),
                    ActivationDate = new CoarseDate(2024, 12, 26),
                    ExpirationDate = new CoarseDate(9999, 12, 31),
                };
                // A round trip: the version is written as text into the folder and read back from
                // that same folder.
                written.SerializeToText(folder);
                Manifest.VersionData read = Manifest.VersionData.DeserializeFromText(folder);
                Assert.True(read.IsValid);
                Assert.Equal(2412, read.DataVersion.IntValue);
                Assert.Equal(written.ActivationDate.CodedValue, read.ActivationDate.CodedValue);
                // A 9999-12-31 expiration reads back as the never-expiring date.
                Assert.True(read.ExpirationDate.IsForever);
                // The display text joins the version, a colon, the activation day, an arrow and
                // the expiration day.
                Assert.Equal("2412:2024-12-26->9999-12-31", read.ToDisplayText());
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AltitudeConvertsRoundsAndKeepsNullApart()
        {
            // 1000 m is 3280.84 ft, so Feet comes back rounded to the nearest whole foot.
            Assert.Equal(3281, Altitude.FromMeters(1000).Feet);
            Assert.Equal(304.8, Altitude.FromFeet(1000).InMeters, 3);
            Assert.Equal(1200, Altitude.FromFeet(1234).Round(Altitude.FromFeet(100)).Feet);
            // -250 lies halfway between -200 and -300, and Round gives -300 here.
            Assert.Equal(-300, Altitude.FromFeet(-250).Round(Altitude.FromFeet(100)).Feet);
            // RoundUp and RoundDown go to the next step in their own direction: 1201 up to 1500,
            // and 1499 down to 1000.
            Assert.Equal(1500, Altitude.FromFeet(1201).RoundUp(Altitude.FromFeet(500)).Feet);
            Assert.Equal(1000, Altitude.FromFeet(1499).RoundDown(Altitude.FromFeet(500)).Feet);
            Altitude alt = Altitude.FromFeet(4321);
            // Round changes the value it is called on: its result is dropped here, yet alt reads
            // 4000 afterwards.
            alt.Round(Altitude.FromFeet(1000));
            Assert.Equal(4000, alt.Feet);
            Assert.True(Altitude.Null.IsNull && !Altitude.Null.IsValid && Altitude.Zero.IsValid);
            // Null sorts below every valid altitude, MinimumAltitude included.
            Assert.True(Altitude.Null < Altitude.MinimumAltitude && Altitude.MinimumAltitude < Altitude.Zero);
            Assert.Equal(short.MaxValue, Altitude.MaximumAltitude.FeetShort);
            Assert.Equal("12,500 ft", Altitude.FromFeet(12500).ToPrettyString());
        }

        [Fact]
        public void AngleNormalizesIntoHalfTurnsAndKeepsRawSums()
        {
            Angle west = Angle.FromDegrees(270);
            // Degrees gives the half-turn form, so 270 becomes -90, while Degrees360 keeps 0 to
            // 360.
            Assert.Equal(-90, west.Degrees);
            Assert.Equal(270, west.Degrees360);
            Assert.Equal("270°", west.ToDisplay360Deg());
            // A right angle is 1440 base units, so one degree is 1440 / 90 = 16 units.
            Assert.Equal(1440, Angle.RightAngle.BaseUnits);
            // Addition keeps the raw sum of 340; only Normalize brings it into the half-turn
            // range, as -20.
            Angle sum = Angle.FromDegrees(170) + Angle.FromDegrees(170);
            Assert.Equal(340, sum.Degrees);
            sum.Normalize();
            Assert.Equal(-20, sum.Degrees);
            // The difference is taken the short way: 350 to 10 is 20 degrees, not 340.
            Assert.Equal(20, Angle.AbsDifference(Angle.FromDegrees(350), Angle.FromDegrees(10)).Degrees);
            Assert.Equal(0.5, Angle.FromDegrees(60).CosOf(), 3);
            Assert.Equal(0.5, Angle.FromDegrees(30).SinOf(), 3);
            // sin 30° = 0.5, and scaled by 2^25 that is 2^24; the range allows rounding of the
            // fixed-point result.
            Assert.InRange(Angle.FromDegrees(30).SinOf_s25(), (1 << 24) - 2000, (1 << 24) + 2000);
            Assert.Equal(Math.PI / 2, Angle.FromRadians(Math.PI / 2).InRadians(), 3);
            // At 30° per clock hour, 95° is about 3.2 hours and reads as 3 o'clock.
            Assert.Equal("3 o'clock", Angle.FromDegrees(95).ToClockHour());
            Assert.True(Angle.Null.IsNull && Angle.Zero.IsValid);
        }

        [Fact]
        public void GeoRectangleContainsAndIntersectsAcrossTheDateLine()
        {
            // The max longitude (-170) lies west of the min (170), so the box spans the date line
            // and is 20° wide, from 170 to 190.
            var pacific = new GeoRectangle(C(10, 170), C(20, -170));
            Assert.True(pacific.WidthAppearsNegative);
            Assert.Equal(20, pacific.GetWidth().Degrees, 6);
            Assert.True(pacific.ContainsCoord(C(15, 179.5)));
            Assert.True(pacific.ContainsCoord(C(15, -175)));
            Assert.False(pacific.ContainsCoord(C(15, 0)));
            Assert.False(pacific.ContainsCoord(C(25, 179.5)));

            // The out flags tell on which side a point falls outside: -160 is past the east edge,
            // so Right.
            pacific.ContainsCoord(C(15, -160), out GeoRectangle.OutOfBoundsFlags east);
            Assert.Equal(GeoRectangle.OutOfBoundsFlags.Right, east);
            pacific.ContainsCoord(C(5, 160), out GeoRectangle.OutOfBoundsFlags southWest);
            Assert.Equal(GeoRectangle.OutOfBoundsFlags.Below | GeoRectangle.OutOfBoundsFlags.Left, southWest);

            var east2 = new GeoRectangle(C(5, -178), C(15, -160));
            Assert.True(pacific.Intersects(east2));
            // The overlap runs from -178 to -170 in longitude and from 10 to 15 in latitude, where
            // both boxes hold.
            Assert.True(GeoRectangle.FindIntersection(pacific, east2, out GeoRectangle common));
            Assert.True(common.IsEqualTo(new GeoRectangle(C(10, -178), C(15, -170))));
            Assert.False(pacific.Intersects(new GeoRectangle(C(10, 0), C(20, 10))));

            Assert.True(pacific.Encloses(new GeoRectangle(C(12, 175), C(18, -175))));
            // east2 reaches south to 5 and east to -160, both past pacific's edges, so it is not
            // enclosed.
            Assert.False(pacific.Encloses(east2));
        }

        // A leg from Attu (173°E) to the Bering Sea at 170°W crosses the date line eastwards, and back westwards: its
        // course is taken the short way round, not from the sign of the raw longitude difference.
        [Fact]
        public void CourseAcrossTheDateLineTakesTheShortWayRound()
        {
            // The raw longitude difference, -170 - 173.2 = -343.2, would point west; the short way
            // is 16.8° east, so the course lies to the north-east.
            Angle course = Utilities.Geo.FindCourse(C(52.8, 173.2), C(60, -170));
            Assert.InRange(course.Degrees360, 20, 90);
            course = Utilities.Geo.FindCourse(C(60, -170), C(52.8, 173.2));
            Assert.InRange(course.Degrees360, 200, 270);
        }

        [Fact]
        public void GeoRectangleGrowsTheShortWayRound()
        {
            // Built from points, the box grows the short way: 178 to -179 spans 3°.
            var fromPoints = new GeoRectangle(C(1, 179), C(2, -179), C(3, 178));
            Assert.Equal(3, fromPoints.GetWidth().Degrees, 6);
            // With false, the longitudes are taken as plain numbers from -179 to 179, which spans
            // 358°.
            var plain = new GeoRectangle(new[] { C(1, 179), C(2, -179) }, false);
            Assert.Equal(358, plain.GetWidth().Degrees, 6);

            GeoRectangle grown = GeoRectangle.Null;
            // Starting from Null, extending point by point gives the same date-line box as the
            // two-corner constructor.
            grown.ExtendIfNeeded(C(1, 179));
            grown.ExtendIfNeeded(C(2, -179));
            Assert.True(grown.IsEqualTo(new GeoRectangle(C(1, 179), C(2, -179))));

            var box = new GeoRectangle(C(30, -100), C(31, -99));
            // Expand adds 0.5° on every side, and the centre stays at 30.5, -99.5.
            box.Expand(Coordinate.FromDegrees(0.5, 0.5));
            Assert.True(box.IsEqualTo(new GeoRectangle(C(29.5, -100.5), C(31.5, -98.5))));
            Assert.Equal(C(30.5, -99.5), box.GetCenter());

            var local = new GeoRectangle(C(30, -100), C(31, -99));
            // The area becomes relative to the reference point: latitude 30 - 25 = 5, and max
            // longitude -99 - (-105) = 6.
            GeoRectangle.AdjustAreaToLocalizedCoordinates(ref local, C(25, -105));
            Assert.Equal(5, local.MinCoordinate.Latitude.Degrees, 6);
            Assert.Equal(6, local.MaxCoordinate.Longitude.Degrees, 6);
        }

        [Fact]
        public void PolygonBoundsTakeTheShortWayRound()
        {
            var acrossDateLine = new GeoPoly(new List<Coordinate> { C(10, 178), C(10, -178), C(12, -178), C(12, 178) });
            // The polygon's bounding box crosses the date line and is 4° wide (178 to 182).
            Assert.True(acrossDateLine.GeoMbr.WidthAppearsNegative);
            Assert.Equal(4, acrossDateLine.GeoMbr.GetWidth().Degrees, 6);

            var acrossGreenwich = new GeoPoly(new List<Coordinate> { C(50, -10), C(50, 10), C(55, 10), C(55, -10) });
            Assert.False(acrossGreenwich.GeoMbr.WidthAppearsNegative);
            Assert.Equal(20, acrossGreenwich.GeoMbr.GetWidth().Degrees, 6);

            var oklahoma = new GeoPoly(new List<Coordinate> { C(34, -99), C(34, -95), C(37, -95), C(37, -99) });
            Assert.True(oklahoma.ContainsGeoPoint(C(35.5, -97)));
            // Each outside point leaves the box on one side only: -94 lies to the east, and 38
            // lies to the north.
            Assert.False(oklahoma.ContainsGeoPoint(C(35.5, -94)));
            Assert.False(oklahoma.ContainsGeoPoint(C(38, -97)));
        }

        [Fact]
        public void CombiningSeparatePolygonsDropsNeither()
        {
            var west = new GeoPoly(new List<Coordinate> { C(34, -99), C(34, -98), C(35, -98), C(35, -99) });
            var east = new GeoPoly(new List<Coordinate> { C(34, -96), C(34, -95), C(35, -95), C(35, -96) });
            var round = new GeoPoly(new List<Coordinate> { C(33, -100), C(33, -97), C(36, -97), C(36, -100) });
            // Two polygons that do not touch give null instead of a result that keeps one of them
            // and drops the other.
            Assert.Null(GeoPoly.Combine(west, east));
            // west lies inside round, so the combined outline is round's own.
            Assert.Equal(round.Coords, GeoPoly.Combine(west, round).Coords);
        }

        [Fact]
        public void GeoRectangleSerializesAsSixteenBytesOfBaseUnits()
        {
            var area = new GeoRectangle(C(10, 170), C(20, -170));
            var stream = new MemoryStream();
            area.Serialize(new BinaryWriter(stream));
            // Sixteen bytes hold four 32-bit integers, and the first is the min corner's latitude
            // in base units.
            Assert.Equal(16, stream.Length);
            stream.Position = 0;
            var reader = new BinaryReader(stream);
            Assert.Equal(area.MinCoordinate.Latitude.BaseUnits, reader.ReadInt32());
            stream.Position = 0;
            Assert.True(area == GeoRectangle.Deserialize(new BinaryReader(stream)));
        }

        [Fact]
        public void String5PacksFiveCharactersThatSortAndMatch()
        {
            var jfk = new String5("kjfk");
            // Input is upper-cased, and the length counts only the characters given.
            Assert.Equal("KJFK", jfk.Value);
            Assert.Equal(4, jfk.Length);
            Assert.Equal('F', jfk[2]);
            // Positions past the text read as spaces.
            Assert.Equal(' ', jfk[4]);
            // Encoded values sort the way the text sorts.
            Assert.True(new String5("ABC").EncodedValue < new String5("ABD").EncodedValue);
            Assert.True(String5.Empty.IsEmpty && new String5((string)null).EncodedValue == 0);
            Assert.True(jfk == "KJFK" && jfk.Matches("kjfk"));
            // KJ is a prefix of KJFK, so the match succeeds but is not exact.
            Assert.True(jfk.PartiallyMatches(new byte[] { (byte)'K', (byte)'J' }, out bool exact) && !exact);
            Assert.False(jfk.PartiallyMatches(new byte[] { (byte)'K', (byte)'X' }, out _));
            Assert.Equal(2412, new String5("2412").IntValue);

            var stream = new MemoryStream();
            jfk.Serialize(new BinaryWriter(stream));
            stream.Position = 0;
            // Deserialize fills in an existing value instead of returning a new one.
            String5 read = default(String5);
            read.Deserialize(new BinaryReader(stream));
            Assert.Equal(jfk, read);
        }

        [Fact]
        public void RunwaySurfacesDefaultIsHard()
        {
            Assert.Equal("Hard", MEnums.RunwaySurfaces._DEFAULT.Abbreviations);
        }

        [Fact]
        public void CoarseDateCountsMinutesInOrder()
        {
            var morning = new CoarseDate(new DateTime(2024, 5, 6, 7, 8, 30, DateTimeKind.Utc));
            var noon = new CoarseDate(new DateTime(2024, 5, 6, 12, 0, 0, DateTimeKind.Utc));
            Assert.True(morning.CodedValue < noon.CodedValue);
            // Seconds are dropped, so 07:08:30 comes back as 07:08.
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 0, DateTimeKind.Utc), morning.ToDateTime());
            // 12:00 minus 07:08 is 4 h 52 min = 292 minutes; the reverse order gives 0 instead of
            // a negative count.
            Assert.Equal(292u, morning.FindPositiveMinutesDifference(noon));
            Assert.Equal(0u, noon.FindPositiveMinutesDifference(morning));
            Assert.Equal("2024-05-06", morning.ToDayText());
            Assert.Equal(new CoarseDate(2024, 5, 6).CodedValue, CoarseDate.FromText("2024-05-06").CodedValue);
            Assert.Equal("1200Z", noon.GetRelativeDisplayString(morning));
            // Empty text gives the Null date, and a default date has coded value 0.
            Assert.True(CoarseDate.Null.IsNull && default(CoarseDate).CodedValue == 0 && CoarseDate.FromText("").IsNull);
            Assert.Null(CoarseDate.Null.ToNullableDate());
            Assert.True(new CoarseDate(9999, 12, 31).IsForever);
        }

        [Fact]
        public void FixedPointAndSpeedConversions()
        {
            var s10 = new IntegerFloats.Scalar10 { Value = 1.5 };
            // Scalar10 stores value × 2^10, so 1.5 becomes 1536.
            Assert.Equal(1536, s10._Units);
            // Scalar14 divides by 2^14: 4096 / 16384 = 0.25.
            Assert.Equal(0.25, new IntegerFloats.Scalar14(4096).Value);
            // 60 kt is 1 NM a minute, which is 6076 ft.
            Assert.Equal(6076, Speed.FromKnots(60).ToDistancePerMinute().Feet);
            // 100 kt × 1852 m / 3600 s = 51.44 m/s.
            Assert.Equal(51.44, Speed.FromKnots(100).InMetersPerSecond, 2);
        }

        [Fact]
        public void LinesMeetWhereTheyCrossWhenOneIsLevel()
        {
            static System.Drawing.Point P(int x, int y) => new System.Drawing.Point(x, y);
            double x = 0, y = 0;
            // The rising line y = x crosses the level line y = 5 at (5, 5), in either order.
            Assert.True(MathUtil.FindLineIntersect(P(0, 0), P(10, 10), P(0, 5), P(10, 5), ref x, ref y));
            Assert.Equal((5.0, 5.0), (x, y));
            // The same lines in the other order give the same point, written back through x and y.
            Assert.True(MathUtil.FindLineIntersect(P(0, 5), P(10, 5), P(0, 0), P(10, 10), ref x, ref y));
            Assert.Equal((5.0, 5.0), (x, y));
        }

        [Fact]
        public void SunRisesAndSetsAtTheExpectedHours()
        {
            var (sunrise, sunset) = Forms.SunTimeCalc.CalculateSunriseSunset(C(35.11, -96.48), 0,
                new DateTime(2024, 6, 21, 12, 0, 0, DateTimeKind.Utc));
            // Midsummer at 35 N, 96.5 W: about 11:12 and 01:50 UTC.
            Assert.InRange(sunrise, new DateTime(2024, 6, 21, 11, 5, 0), new DateTime(2024, 6, 21, 11, 20, 0));
            // At 96.5 W the evening sunset falls after midnight UTC, so its date is the next day.
            Assert.InRange(sunset, new DateTime(2024, 6, 22, 1, 40, 0), new DateTime(2024, 6, 22, 1, 55, 0));
        }
    }
}
