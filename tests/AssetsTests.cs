using System.Reflection;
using lorriRo.Alerting;
using SkiaSharp;
using Xunit;

namespace lorriRo.Tests
{
    // The data and settings files the program reads from its assets (lorriRo/Assets, copied
    // beside the tests by the build), read through the program's own readers.
    public class AssetsTests
    {
        static readonly string Assets = Path.Combine(AppContext.BaseDirectory, "Assets") + "/";

        [Fact]
        public void MagneticVariationAtPaloAltoComesFromTheIgrfModel()
        {
            // Without IGRF13.COF the variation is 0 everywhere; at Palo Alto it is about 13° E.
            // The model file Geo keeps and the place it caches are put back afterwards, so tests
            // written for a process without the assets keep their zero variation.
            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            var file = typeof(Utilities.Geo).GetField("IGRF_Filename", flags);
            var cache = (Dictionary<string, double>)typeof(Utilities.Geo).GetField("variationCache", flags).GetValue(null);
            object fileWas = file.GetValue(null);
            var keysWere = cache.Keys.ToHashSet();
            file.SetValue(null, Assets + "IGRF13.COF");
            try
            {
                Angle variation = Utilities.Geo.Variation(Coordinate.FromDegrees(37.461, -122.115));

                Assert.InRange(variation.Degrees, 12.5, 14.0);
            }
            finally
            {
                file.SetValue(null, fileWas);
                foreach (var key in cache.Keys.Except(keysWere).ToList())
                    cache.Remove(key);
            }
        }

        [Fact]
        public void TypeSearchFindsTheC172WithWhatAProfileTakes()
        {
            // The reader takes its file from the assets folder when its class first loads.
            string assetsWere = Constants.AssetsDir;
            Constants.AssetsDir = Assets;
            List<FlightPlan.AircraftType.Info> found;
            bool tooMany;
            try { found = FlightPlan.AircraftType.FindMatches("C172", out tooMany); }
            finally { Constants.AssetsDir = assetsWere; }

            var c172 = Assert.Single(found, i => i.ICAOCode == "C172");
            Assert.False(tooMany);
            Assert.Equal("Cessna", c172.Manufacturer);
            Assert.Equal(122, c172.OptimumSpeedKt);
            Assert.Equal(53, c172.FuelCapacity);
            Assert.Equal(640, c172.MaxRangeNm);
        }

        [Fact]
        public void CollisionBaselineHoldsTrafficLimitsForEveryPhase()
        {
            // Traffic alerts are made only where a phase has traffic settings; EnsureComplete
            // never creates them.
            AlertSettingsStore store = AlertSettingsStore.Load(Assets + "DefaultSettings/CollisionAlerts-Moderate.xml");

            Assert.NotNull(store);
            foreach (var phase in new[] { store.Cruise, store.Takeoff_Low, store.Takeoff_Aligned, store.Takeoff_High, store.Landing_Low, store.Landing_Aligned, store.Landing_High })
            {
                Assert.NotNull(phase.AirTraffic);
                Assert.True(phase.AirTraffic.Critical.Distance.InNauticalMiles < phase.AirTraffic.Warning.Distance.InNauticalMiles);
            }
            Assert.Equal(1000, store.Cruise.AirTraffic.Warning.Clearance.Feet);
        }
    
        // From the start as stubs/Host runs it: the next start shows What's New from the release
        // notes, and Map Mode > Instrmnts draws the panel the shipped layout places, with every
        // image, setting and font it loads found in the assets.
        [Fact]
        public void FromTheStartWhatsNewOpensAndInstrmntsDrawsThePanel()
        {
            string host = TestSetup.Host, work = TestSetup.NewWork("assets");
            try
            {
                string log = StartTests.Start(host, work, new[] { "--wait", "9000" });
                // Back closes the start's dialogs, What's New and the location prompt; Menu > About >
                // Version & Contact > What's New? opens it again (OK and Close close both); then Map
                // Mode (the second map button) and its Instrmnts choice.
                var steps = new List<string> { "--wait", "4000" };
                for (int i = 0; i < 24; i++)
                    steps.AddRange(new[] { "--key", "Back", "--wait", "1500" });
                steps.AddRange(new[] { "--key", "Menu", "--wait", "2000", "--tap", "85,683", "--wait", "2500", "--tap", "240,545", "--wait", "2500",
                    "--tap", "540,630", "--wait", "2500", "--shot", "whatsnew.png", "--tap", "740,667", "--wait", "1500", "--tap", "740,630", "--wait", "1500" });
                steps.AddRange(new[] { "--tap", "94,740", "--wait", "2500", "--tap", "90,140", "--wait", "3000", "--shot", "panel.png" });
                log += StartTests.Start(host, work, steps.ToArray());

                Assert.Contains("FORM SHOWN!: Form[WhatsNewForm", log);
                Assert.Contains("DefaultSettings/instSettingsPanel.xml", log);
                Assert.DoesNotContain("Missing Font", log);
                Assert.DoesNotContain("AlertStore._LoadBaselineStore() - failed", log);
                var missing = log.Split('\n').Where(l => l.Contains("not found") && (l.Contains("Resources/") || l.Contains("DefaultSettings/")));
                Assert.Empty(missing);

                // What's New wraps its notes within the text area its scrollbar leaves: no word runs
                // into the bar (the three columns before it hold no text).
                using var notes = SKBitmap.Decode(Path.Combine(work, "whatsnew.png"));
                var rows = Enumerable.Range(150, 480);
                int bar = Enumerable.Range(600, 350).Last(x => rows.Any(y => notes.GetPixel(x, y) == new SKColor(225, 225, 225))) + 1;
                Assert.InRange(bar, 880, 948);
                Assert.Empty(rows.Where(y => Enumerable.Range(bar - 3, 3).Any(x => notes.GetPixel(x, y).Red < 120)));

                // The panel's gauges (faces and rims) fill much of the top half of the black
                // panel screen.
                using var panel = SKBitmap.Decode(Path.Combine(work, "panel.png"));
                int drawn = 0, all = 0;
                for (int y = 0; y < 400; y += 4)
                    for (int x = 260; x < 900; x += 4, all++)
                    {
                        var c = panel.GetPixel(x, y);
                        if (Math.Max(c.Red, Math.Max(c.Green, c.Blue)) > 16) drawn++;
                    }
                Assert.True(drawn > all / 3, $"panel drawn at {drawn} of {all} points");
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
        }

        // From the start: the layout list offers the file's second layout, Extended; chosen, on a Direct-To KSQL from
        // 6000 ft 8.5 NM east-south-east at 120 kt, its VST instrument asks for the descent to KSQL's pattern altitude
        // and the VST alert comes.
        [Fact]
        public void FromTheStartTheExtendedLayoutGivesTheDescentToADirectToAndItsAlert()
        {
            string host = TestSetup.Host, work = TestSetup.NewWork("vst");
            try
            {
                StartTests.FirstStart(host, work);
                // Back past the start's dialogs; the InstGroup button, its second entry; Find Airport, KSQL's DT (second nearest).
                var steps = new List<string> { "--gps", "37.45,-122.09,6000,295,120", "--wait", "4000" };
                for (int i = 0; i < 24; i++)
                    steps.AddRange(new[] { "--key", "Back", "--wait", "1500" });
                steps.AddRange(new[] { "--tap", "1142,740", "--wait", "2500", "--tap", "1080,728", "--wait", "2500",
                    "--tap", "170,740", "--wait", "2500", "--tap", "222,199", "--wait", "12000" });
                string log = StartTests.Start(host, work, steps.ToArray());

                Assert.Contains("SelectInstrumentGroup: 1, Extended", log);
                Assert.Contains("VST First Calc: 1005 ft, Waypoint#2([KSQL] SAN CARLOS)<AptLanding>(6000 ft), FPM(-1540)", log);
                Assert.Contains("=> Alert<VST, Inform", log);
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
        }
    }
}
