using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using lorriRo.Application;
using lorriRo.Data;
using lorriRo.Elevations;
using Xunit;

namespace lorriRo.Tests
{
    /// <summary>
    /// Job 12, Real Plan, run as the options form's Go runs it, with the activity's UI thread and its master timer loop in
    /// place, over the sample's terrain (Servers --sample).
    /// </summary>
    public class RealPlanTests
    {
        static void Setup()
        {
            TestSetup.StartApp();
            // The plate overlay layer the map's start loads (showing a plan on the map asks whether plates are browsed).
            if (Charts.GeorefPlateLayer.PlateOverlay == null)
                new Charts.GeorefPlateLayer(AviationMap.VectorLayerType.PlateOverlay, Constants.Width, Constants.Height);
        }

        // Job 12: with a ceiling below the ridge top, Real Plan started as Go starts it (its search thread showing its status
        // form through the master timer's ticks) routes PAO to HWD around the ridge between them: the new active plan has
        // points inserted, none of its legs crosses the ridge, it ends at HWD, and the approval form comes up with it.
        [Fact]
        public void RealPlanRoutesAroundARidgeBelowTheCeiling()
        {
            Setup();
            string dir = Directory.CreateTempSubdirectory("rpapt").FullName + "/";
            Servers.SampleData.Write(dir);
            var saved = (Airport.DataFile, Airport.DataFilePath, CurrentState.AviationMap._map, CurrentState.App.MessageControl, CurrentState.MainThread, CurrentState.FlightPlan);
            try
            {
                Airport.DataFile = null;
                Airport.DataFilePath = dir + Servers.SampleData.ReleaseFolder + Servers.SampleData.GroupID + "/Airports4H.DB";
                Airport.Initialize(true);
                // The sample's terrain; the search reads levels 0 (ground under points), 2 (terrain outlines, over the leg's scope
                // and 0.4 degree around it), 3 (ground under nodes).
                TestSetup.WriteTerrain();

                var settings = RealPlan.Settings.Current;
                settings.CeilingAltitude = Altitude.FromFeet(4500);
                settings.MinAGL = Altitude.FromFeet(1000);
                settings.AvoidWater = false;
                settings.FindFuelStops = false;
                var plan = CurrentState.FlightPlan = new FlightPlan();
                plan.ProcessInstructions("AA:PAO;AA:HWD;");

                RunOnUiThreadWithTicks(() =>
                {
                    // The main map as the map's start first makes it (not laid out yet), and the message line the start's
                    // SetupControls adds to it.
                    CurrentState.AviationMap._map ??= new Map("Main", Constants.Width, Constants.Height, null, true, true, CurrentState.AviationMap.Projection, false);
                    if (CurrentState.App.MessageControl == null)
                        typeof(AppLogic).GetProperty(nameof(AppLogic.MessageControl)).SetValue(CurrentState.App, new MapControls.MessageControl { Size = new System.Drawing.Size(440, 40) });
                    RealPlan.SettingsForm.StartRealPlan();
                }, () => !RealPlan.IsActive && (RealPlan.Routes[0] == null || RealPlan.ApprovalForm.ActiveInstance != null), 60000);

                var route = RealPlan.Routes[0];
                Assert.NotNull(route);
                Assert.Same(route, CurrentState.FlightPlan);
                Assert.NotNull(RealPlan.ApprovalForm.ActiveInstance);
                Assert.Equal("HWD", route.Route.LastWaypoint.ObjectCodeName.ToString());
                Assert.True(route.Route.Count > 2, route.ToSaveString(false));
                var points = route.Route.Select(w => (lat: w.Location.Latitude.Degrees, lon: w.Location.Longitude.Degrees)).ToList();
                // Legs run node to node past the ridge's corners: they may graze a corner by less than one level-0 sample (15").
                const double sample = 1 / 240.0;
                bool OnRidge(double lat, double lon) => Servers.SampleGeography.Height(lat, lon) != Servers.SampleGeography.Ground
                    && Servers.SampleGeography.Height(lat - sample, lon) != Servers.SampleGeography.Ground && Servers.SampleGeography.Height(lat + sample, lon) != Servers.SampleGeography.Ground
                    && Servers.SampleGeography.Height(lat, lon - sample) != Servers.SampleGeography.Ground && Servers.SampleGeography.Height(lat, lon + sample) != Servers.SampleGeography.Ground;
                for (int i = 1; i < points.Count; i++)
                    for (int step = 0; step <= 50; step++)
                    {
                        double lat = points[i - 1].lat + (points[i].lat - points[i - 1].lat) * step / 50;
                        double lon = points[i - 1].lon + (points[i].lon - points[i - 1].lon) * step / 50;
                        Assert.False(OnRidge(lat, lon), $"leg {i} crosses the ridge at {lat:F4}, {lon:F4}");
                    }
            }
            finally
            {
                if (RealPlan.ApprovalForm.ActiveInstance != null)
                    AndroidHost.UiLooper.Send(() => RealPlan.ApprovalForm.ActiveInstance.Close());
                CurrentState.AviationMap._map = saved.Item3;
                typeof(AppLogic).GetProperty(nameof(AppLogic.MessageControl)).SetValue(CurrentState.App, saved.Item4);
                CurrentState.MainThread = saved.Item5;
                CurrentState.FlightPlan = saved.Item6;
                (Airport.DataFile, Airport.DataFilePath) = (saved.Item1, saved.Item2);
                TestSetup.RemoveTerrain();
            }
        }

        /// <summary>
        /// Runs start on the host's main thread marked as the program's UI thread (the activity and the UI in place), then
        /// does what the activity's update loop does, ticking the program's master timer, until done() or the timeout.
        /// </summary>
        static void RunOnUiThreadWithTicks(Action start, Func<bool> done, int timeoutMs)
        {
            var savedUiThread = CurrentState.MainUIThread;
            var savedActivity = MainActivity.Instance;
            bool hadUi = UI.Instance != null;
            try
            {
                AndroidHost.UiLooper.Send(() =>
                {
                    CurrentState.MainUIThread = Thread.CurrentThread;
                    MainActivity.Instance ??= new _MainActivity();
                    UI.Initialize();
                    start();
                });
                long until = Environment.TickCount64 + timeoutMs;
                while (!done() && Environment.TickCount64 < until)
                {
                    lorriRo.Platforms.Platform_Droid.iTimer.MasterTimerTick(1);
                    Thread.Sleep(4);
                }
                Assert.True(done(), "Real Plan did not finish");
            }
            finally
            {
                AndroidHost.UiLooper.Send(() =>
                {
                    CurrentState.MainUIThread = savedUiThread;
                    MainActivity.Instance = savedActivity;
                    if (!hadUi)
                        typeof(UI).GetProperty(nameof(UI.Instance)).SetValue(null, null);
                });
            }
        }
    }
}
