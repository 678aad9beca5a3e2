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
    
        // Job 11: renaming a saved plan to a name its file cannot take (a '/' in it) keeps the plan under its old name.
        [Fact]
        public void RenameThatCannotBeWrittenKeepsTheSavedPlan()
        {
            Setup();
            WriteNavaids();
            AppLogic.FlightPlanDir ??= Directory.CreateTempSubdirectory("plans").FullName + "/";
            var plan = new FlightPlan { Name = "Rename Test", IsSavedToList = true };
            plan.ProcessInstructions("AN:NRT;AN:STH;");
            plan.Save();
            string oldName = plan.Name;
            Assert.True(FlightPlan.FindByName(oldName));

            plan.SaveAs(oldName + "/KSQL");

            Assert.True(FlightPlan.FindByName(oldName));
            FlightPlan.DeletePlanByName(oldName);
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

        // Job 35: a plan of one waypoint has no leg to fly: the demo starts at that waypoint.
        [Fact]
        public void DemoPlaybackOfAOneWaypointPlanStartsAtTheWaypoint()
        {
            Setup();
            WriteNavaids();
            var plan = CurrentState.FlightPlan = new FlightPlan();
            plan.ProcessInstructions("AN:NRT;");
            DemoController.DemoModeControl ??= new MapControls.SimulationControl();
            try
            {
                DemoController.SetDemoMode_FPPlayback(100);
                Assert.True(DemoController.IsActive);
                Assert.Equal(plan.Route[0].Location, DemoController._demoLocation);
            }
            finally
            {
                DemoController.TerminateDemoMode();
            }
        }

        // Job 35: a simulation stopped within its start delay leaves the GPS to the real fixes from then on.
        [Fact]
        public void DemoStoppedAtOnceLeavesTheGpsToTheRealFixes()
        {
            Setup();
            DemoController.DemoModeControl ??= new MapControls.SimulationControl();
            DemoController.BeginDemoMode(Coordinate.FromDegrees(37.5, -122.0));
            DemoController.TerminateDemoMode();
            var real = Coordinate.FromDegrees(38.0, -121.0);
            CurrentState.Gps.RegisterUpdate(real, Altitude.FromFeet(100), Speed.Zero, null, false, "test");
            System.Threading.Thread.Sleep(3000);    // past the loop's 2200 ms start delay
            Assert.True(CurrentState.Gps.Location.IsEqualTo(real), CurrentState.Gps.Location.ToString());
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

        // Job 11 with an airway: after a waypoint on the sample's airway (OSI, then OAK), the plan form's search finds V87 by its
        // name and nothing for an unknown one; picked (as the form's Insert Before loads it) it is expanded from OSI past the fix
        // MENLO to the exit OAK, through the climb's end point, and the plan saves and loads back with the airway whole.
        [Fact]
        public void SampleAirwayIsFoundByNameAndExpandedIntoThePlan()
        {
            Setup();
            string data = Directory.CreateTempSubdirectory("airway").FullName + "/";
            Servers.SampleData.Write(data);
            data += Servers.SampleData.ReleaseFolder + Servers.SampleData.GroupID + "/";
            var old = (Airport.DataFile, Airport.DataFilePath, NavDB.NavaidInfo.DataFile, NavDB.FixInfo.DataFile, ArincDB.Airway.s_DataFile, ArincDB.Airway.DatabaseFilepath, NavDB.Find.Filter.ResultsType);
            try
            {
                // The sample's databases as the program opens them, the airways on first use. The airway headers number repeats
                // of one ID across reads (AirwayDef.Header's statics); the sample's writer read V87 already: the count starts
                // afresh, as at the program's one read of the file.
                (Airport.DataFile, Airport.DataFilePath) = (null, data + "Airports4H.DB");
                Airport.Initialize(true);
                NavDB.NavaidInfo.DataFile = new DataFile<NavDB.NavaidInfo.Header, NavDB.NavaidInfo>(data + "Navaids2.DB", new NavDB.NavaidInfo.Header.Serializer(), null, NavDB.NavaidInfo.DataFileFormatVersion);
                NavDB.FixInfo.DataFile = new DataFile<NavDB.FixInfo.Header, NavDB.FixInfo>(data + "Fixes2.DB", new NavDB.FixInfo.Header.Serializer(), null, NavDB.FixInfo.DataFileFormatVersion);
                (ArincDB.Airway.s_DataFile, ArincDB.Airway.DatabaseFilepath) = (null, data + "airways2.DB");
                typeof(ArincDB.AirwayDef.Header).GetField("s_LastDeserializedID", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, default(String5));
                var plan = CurrentState.FlightPlan = new FlightPlan();
                plan.ProcessInstructions("AA:PAO;AN:OSI;AN:OAK;");

                // The search keyboard as the form opens it: all types, airways included, from OSI towards OAK.
                NavDB.Find.Filter.ResultsType = NavDB.Find.ResultsType.AllTypes;
                var results = new NavDB.GeoSearchable.ResultsList();
                lorriRo.Forms.ObjectSearchKeyboard.DoSearch("V99", false, true, true, plan.Route[1].Location, plan.Route[2].Location, ref results);
                Assert.Empty(results);
                lorriRo.Forms.ObjectSearchKeyboard.DoSearch("V87", false, true, true, plan.Route[1].Location, plan.Route[2].Location, ref results);
                var airway = new ArincDB.Airway(plan, ((ArincDB.AirwayDef.SearchResult)Assert.Single(results)).Airway);
                int insertIndex = plan.Route[1].Index;
                airway.LoadToFlightPlan(ref insertIndex, true);

                string[] RealIds(FlightPlan p) => p.Route.Where(w => !w.IsPseudoWaypoint).Select(w => w.ObjectShortName).ToArray();
                Assert.Equal(new[] { "KPAO", "OSI", "MENLO", "OAK" }, RealIds(plan));
                Assert.Equal(("OSI", "OAK"), (airway.FirstWaypoint.ObjectShortName, airway.LastWaypoint.ObjectShortName));
                Assert.All(plan.Route.Where(w => !w.IsPseudoWaypoint).Skip(1), w => Assert.Same(airway, w.AirwayOwner));
                Assert.Equal(32.4, plan.Route.TotalDistance.InNauticalMiles, 0);     // PAO-OSI 8.9, the airway's legs 7.4 and 16.1
                string saved = plan.ToSaveString();
                Assert.Contains("AS:V87;", saved);

                var back = new FlightPlan();
                back.ProcessInstructions(saved);
                Assert.Equal(RealIds(plan), RealIds(back));
                var backAirway = back.Route[1].AirwayOwner;
                Assert.Equal(("OSI", "OAK"), (backAirway.FirstWaypoint.ObjectShortName, backAirway.LastWaypoint.ObjectShortName));
            }
            finally
            {
                (Airport.DataFile, Airport.DataFilePath, NavDB.NavaidInfo.DataFile, NavDB.FixInfo.DataFile, ArincDB.Airway.s_DataFile, ArincDB.Airway.DatabaseFilepath,
                    NavDB.Find.Filter.ResultsType) = old;
            }
        }
    }
}
