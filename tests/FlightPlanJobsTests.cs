using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using lorriRo.Application;
using lorriRo.Data;
using Xunit;

namespace lorriRo.Tests
{
    /// <summary>The flight-planning jobs (10–14, 35) through the program's own plan code.</summary>
    public class FlightPlanJobsTests
    {
        static void Setup() => TestSetup.StartApp();

        /// <summary>Three VORs on a line north to south.</summary>
        static void WriteNavaids() => TestSetup.WriteNavaids(("NRT", 38.0, -122.0), ("MID", 37.5, -122.0), ("STH", 37.0, -122.0));

        static string[] Ids(FlightPlan plan) => plan.Route.Select(w => w.ObjectShortName).ToArray();

        // Job 11: a plan is built from navaids, a point is inserted where it fits, one removed, the plan reversed; it saves and reloads.
        [Fact]
        public void PlanOfNavaidsIsEditedReversedAndReloaded()
        {
            Setup();
            WriteNavaids();
            var plan = CurrentState.FlightPlan = new FlightPlan();   // the plan being edited is the active one
            plan.ProcessInstructions("AN:NRT;AN:STH;");
            Assert.Equal(new[] { "NRT", "STH" }, Ids(plan));

            plan.ProcessInstructions("IN:MID;");        // inserted between the two, not appended
            Assert.Equal(new[] { "NRT", "MID", "STH" }, Ids(plan));
            plan.Route.UpdateRouteData();
            Assert.Equal(60, plan.Route.TotalDistance.InNauticalMiles, 0);

            plan.Reverse();
            Assert.Equal(new[] { "STH", "MID", "NRT" }, Ids(plan));
            plan.RemoveRoutePoint(1, true);
            Assert.Null(plan.RemoveRoutePoint(5, true));
            string saved = plan.ToSaveString();
            Assert.StartsWith("AN:", saved);     // navaids are kept by their location key

            var back = new FlightPlan();
            back.ProcessInstructions(saved);
            Assert.Equal(new[] { "STH", "NRT" }, Ids(back));
            Assert.Equal(plan.Route[1].Location, back.Route[1].Location);
        }
    
        // Job 10: direct-to a later waypoint from where the aircraft is drops the legs before it and starts at the aircraft.
        [Fact]
        public void DirectToStartsAtTheAircraftAndDropsTheSkippedLegs()
        {
            Setup();
            WriteNavaids();
            var plan = CurrentState.FlightPlan = new FlightPlan();
            plan.ProcessInstructions("AN:NRT;AN:MID;AN:STH;");
            CurrentState.Aircraft.Location = Coordinate.FromDegrees(37.6, -122.4);
            var target = plan.Route[2];

            var d2 = plan.ExecuteDirectTo(target);
            Assert.NotNull(d2);
            Assert.Same(d2, plan.Route[0]);
            Assert.Equal(CurrentState.Aircraft.Location, d2.Location);
            Assert.Equal(new[] { "STH" }, Ids(plan).Skip(1));
            Assert.Same(target, plan.CurrentTargetWaypoint);
            // The plan as it was is kept, to be restored once the direct-to leg is done with.
            Assert.Equal(3, plan.RestorePlanDef.FlightPlanDataString.Split("AN:").Length - 1);
        }
    
        // Job 35: the demo flies the active plan: the GPS is moved along the route to its last waypoint.
        [Fact]
        public void DemoPlaybackFliesThePlanToItsLastWaypoint()
        {
            Setup();
            WriteNavaids();
            var plan = CurrentState.FlightPlan = new FlightPlan();
            plan.ProcessInstructions("AN:NRT;AN:MID;AN:STH;");
            DemoController.DemoModeControl ??= new MapControls.SimulationControl();
            try
            {
                DemoController.SetDemoMode_FPPlayback(5000);
                Assert.True(DemoController.IsActive);
                Assert.Equal(plan.Route[0].Location, DemoController._demoLocation);    // starts at the first waypoint
                CurrentState.Gps.Playback.SpeedScalar.Value = 1000;   // the sim controls' fast-forward: the whole plan in the first step
                var until = DateTime.UtcNow.AddSeconds(10);
                while (CurrentState.Gps.Playback.IsActive && DateTime.UtcNow < until)
                    System.Threading.Thread.Sleep(50);
                Assert.False(CurrentState.Gps.Playback.IsActive);
                // Free flight goes on from the end of the replay: a few hundred feet at most by now.
                Assert.True(Utilities.Geo.FindDistance(plan.Route[2].Location, CurrentState.Gps.Location, false).InNauticalMiles < 1,
                    CurrentState.Gps.Location.ToString());
            }
            finally
            {
                DemoController.TerminateDemoMode();
            }
            Assert.False(DemoController.IsActive);
        }

        static Airspace _Square(string name, double south, double west, double north, double east)
        {
            var a = new Airspace
            {
                Name = name, LowAltitude = Altitude.FromFeet(0), LowAltitudeType = Airspace.AltitudeType.SpecifiedInFeetMSL,
                HighAltitude = Altitude.FromFeet(10000), HighAltitudeType = Airspace.AltitudeType.SpecifiedInFeetMSL,
            };
            a.AddPart(new GeoShape.Part { Points = new[] { Coordinate.FromDegrees(south, west), Coordinate.FromDegrees(north, west),
                Coordinate.FromDegrees(north, east), Coordinate.FromDegrees(south, east), Coordinate.FromDegrees(south, west) } });
            a.CalcMBR();
            return a;
        }

        /// <summary>
        /// The class B airspace file as the map's class B layer opens it (a sector tree of one sector as the sample writes its
        /// airspaces, the shapes written by the layer's own shape serializer): one square over the middle navaid, one about 25 nm
        /// east of the route. The layer then reopens it.
        /// </summary>
        static void WriteClassBAirspaces()
        {
            if (!Map.VectorLayer.AirspaceLayers.Any())
            {
                // The map's class B/C/D layers, set up by the map's own loader as the start does (Setup's map has no layers).
                var map = CurrentState.AviationMap;
                const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
                typeof(AviationMap).GetField("_bootLog", flags).SetValue(map, new Application.BootLog(Path.Combine(Constants.UserDir, "boot.txt")));
                typeof(AviationMap).GetMethod("AirspaceLayersLoad", flags).Invoke(map, new object[] { Constants.DataDir });
                // The map's projection and image manager, as its start makes them: the map-popup lookup the check uses for the
                // departure point reads both.
                var bootLog = (Application.BootLog)typeof(AviationMap).GetField("_bootLog", flags).GetValue(map);
                map._map ??= new Map("Main", 100, 100, bootLog, true, true, null, false);
                map.GetType().GetProperty(nameof(AviationMap.ImageManager)).SetValue(map, new ImageLayerManager("AvMap", 100, 100, true, false, true));
            }
            var layer = (MapLayers.LineShapeSectorLayer)Map.VectorLayer.AirspaceLayers.First(l => ((MapLayers.LineShapeSectorLayer)l).LayerType == Map.VectorLayer.Type.Class_B);
            var tree = (SectorTree<GeoShape>)layer.HiRezData.TreeData;
            Directory.CreateDirectory(Path.GetDirectoryName(tree.RepositoryFile.Filepath));
            var serializer = new GeoShape.Database.GeoShapeSerializer(GeoShape.Database.GetCurrentSerializationFormat(Airspace.ConstructorMethod), Airspace.ConstructorMethod, true);
            Servers.SampleGeography.WriteTree(tree.RepositoryFile.Filepath, serializer.SerializationFormat, serializer,
                new List<GeoShape> { _Square("BRAVO", 37.4, -122.1, 37.6, -121.9), _Square("ECHO", 37.4, -121.5, 37.6, -121.3) });
            tree.Enable();
        }

        // Job 14: the airspace check lists the airspace the route crosses and not the one beside it.
        [Fact]
        public void AirspaceCheckListsTheAirspaceTheRouteCrosses()
        {
            Setup();
            WriteNavaids();
            WriteClassBAirspaces();
            var plan = CurrentState.FlightPlan = new FlightPlan();
            plan.ProcessInstructions("AN:NRT;AN:STH;");
            var names = FlightPlan.AirspaceChecker.FindAirspaces(plan).Select(e => e.Name).ToList();
            Assert.Single(names);
            Assert.Equal("BRAVO", names[0]);
        }
    }
}
