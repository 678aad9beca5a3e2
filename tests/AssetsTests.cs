using lorriRo.Alerting;
using Xunit;

namespace lorriRo.Tests
{
    // The data and settings files the program reads from its assets (001_lorriRo/Assets, copied
    // beside the tests by the build), read through the program's own readers.
    public class AssetsTests
    {
        static AssetsTests()
        {
            Constants.AssetsDir ??= Path.Combine(AppContext.BaseDirectory, "Assets") + "/";
        }

        [Fact]
        public void MagneticVariationAtPaloAltoComesFromTheIgrfModel()
        {
            // Without IGRF13.COF the variation is 0 everywhere; at Palo Alto it is about 13° E.
            Angle variation = Utilities.Geo.Variation(Coordinate.FromDegrees(37.461, -122.115));

            Assert.InRange(variation.Degrees, 12.5, 14.0);
        }

        [Fact]
        public void TypeSearchFindsTheC172WithWhatAProfileTakes()
        {
            var found = FlightPlan.AircraftType.FindMatches("C172", out bool tooMany);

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
            AlertSettingsStore store = AlertSettingsStore.Load(Constants.AssetsDir + "DefaultSettings/CollisionAlerts-Moderate.xml");

            Assert.NotNull(store);
            foreach (var phase in new[] { store.Cruise, store.Takeoff_Low, store.Takeoff_Aligned, store.Takeoff_High, store.Landing_Low, store.Landing_Aligned, store.Landing_High })
            {
                Assert.NotNull(phase.AirTraffic);
                Assert.True(phase.AirTraffic.Critical.Distance.InNauticalMiles < phase.AirTraffic.Warning.Distance.InNauticalMiles);
            }
            Assert.Equal(1000, store.Cruise.AirTraffic.Warning.Clearance.Feet);
        }
    }
}
