using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using lorriRo.Application;
using lorriRo.Data;
using lorriRo.Forms;
using Servers;
using SkiaSharp;
using Xunit;

namespace lorriRo.Tests
{
    /// <summary>The map tools: measuring with two fingers and markers (job 4), quick info and actions at a point (job 7).</summary>
    public class MapToolsTests : IDisposable
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        readonly UI _uiBefore = UI.Instance;
        readonly bool _simpleMarkerTapBefore = CurrentState.Settings?.SimpleMarkerTap ?? false;
        readonly bool _magneticBearingsBefore = CurrentState.Settings?.MagneticBearings ?? false;

        public void Dispose()
        {
            // Without a UI thread here, the UI is not left in place for other code to wait on.
            typeof(UI).GetProperty(nameof(UI.Instance)).SetValue(null, _uiBefore);
            if (CurrentState.Settings == null)
                return;     // the start-driven test sets nothing in this process
            CurrentState.Settings.SimpleMarkerTap = _simpleMarkerTapBefore;
            CurrentState.Settings.MagneticBearings = _magneticBearingsBefore;
        }

        static void Setup()
        {
            TestSetup.StartApp();
            BootLog.Instance ??= new BootLog(Constants.UserDir + "bootlog.log");
            UI.Initialize();
            var map = CurrentState.AviationMap;
            if (map._map == null)
            {
                // The map and its image manager, as the map's start makes them.
                var bootLog = BootLog.Instance;
                typeof(AviationMap).GetField("_bootLog", Private).SetValue(map, bootLog);
                map._map = new Map("Main", Constants.Width, Constants.Height, bootLog, true, true, map.Projection, false);
                map.GetType().GetProperty(nameof(AviationMap.ImageManager)).SetValue(map,
                    new ImageLayerManager("AvMap", Constants.Width, Constants.Height, true, false, true));
            }
            // The layers the map's start loads that these jobs reach (Initialize → CreateVectorLayers): plates (the measure
            // tool asks whether the plate browser shows), airspaces (the quick view lists those at the point), extended
            // runways (the tap-hold menu asks which are shown), markers.
            var layers = (System.Collections.IDictionary)typeof(AviationMap).GetField("_allVectorLayers", Private).GetValue(map);
            if (!layers.Contains(AviationMap.VectorLayerType.PlateOverlay))
                typeof(AviationMap).GetMethod("GeorefPlateLayerLoad", Private).Invoke(map, null);
            if (!Map.VectorLayer.AirspaceLayers.Any())
                typeof(AviationMap).GetMethod("AirspaceLayersLoad", Private).Invoke(map, new object[] { Constants.DataDir });
            if (!layers.Contains(AviationMap.VectorLayerType.ExtendedRunway))
                layers.Add(AviationMap.VectorLayerType.ExtendedRunway, new MapLayers.ExtendedRunwayLayer());
            if (map.MarkerLayer == null)
                typeof(AviationMap).GetMethod("SetupMarkerLayer", Private).Invoke(map, null);
            // The serial device mediator the start makes (no devices attached here); the main menu asks it for an ADS-B device.
            if (SerialDevices.SerialDeviceControllerMediator.Instance == null)
                new SerialDevices.SerialDeviceControllerMediator(null, new SerialDevices.ISerialDeviceController[0]);
            CurrentState.FlightPlan = new FlightPlan();
        }

        /// <summary>Runs the body as the program's UI thread (forms are made and shown there), as the start's first stage does.</summary>
        static void OnUiThread(Action body)
        {
            var (savedThread, savedActivity, savedForm) = (CurrentState.MainUIThread, MainActivity.Instance, CurrentState.AppForm);
            CurrentState.MainUIThread = System.Threading.Thread.CurrentThread;
            MainActivity.Instance ??= new _MainActivity();      // the activity the forms' dialogs belong to
            try
            {
                CurrentState.AppForm ??= new AppForm();
                body();
            }
            finally
            {
                PopupMenu.CloseActiveInstance();
                if (ContextOptionsForm.Instance != null)
                {
                    Time.ApplicationTime += Time.FromMilliseconds(500);     // past the quick view's keep-open time
                    ContextOptionsForm.HideForm();
                }
                (CurrentState.MainUIThread, MainActivity.Instance, CurrentState.AppForm) = (savedThread, savedActivity, savedForm);
            }
        }

        /// <summary>Stands in the app form's place as the gestures' listener: the measure tool reads only the map.</summary>
        class MapArea : IMouseEventListener
        {
            public string Name => "Map";
            public _iForm.UIView View => null;
            public Rectangle ScreenArea => new Rectangle(0, 0, Constants.Width, Constants.Height);
            public IPinchEventListener PinchListener => null;
            public void OnMouseDown(iMouseEventArgs e) { }
            public void OnMouseMoved(iMouseEventArgs e) { }
            public void OnMouseUp(iMouseEventArgs e) { }
        }

        /// <summary>A screen point as the device reports it (before the touch skew and scale are taken off).</summary>
        static PointF Raw(Point p)
            => new PointF((float)(p.X * Constants.ScreenScaleX + Constants.TouchXSkew), (float)(p.Y * Constants.ScreenScaleY + Constants.TouchYSkew));

        static TouchEvent Touch(TouchEvent.ActionType action, Point p1, Point? p2, bool pointer2Down = false)
            => new TouchEvent
            {
                Action = action, IsPointer2Down = pointer2Down, PointerCount = p2.HasValue ? 2 : 1, RawPos = Raw(p1),
                Coord1 = Raw(p1), Coord2 = p2.HasValue ? Raw(p2.Value) : new PointF(-99999, -99999), TimeStamp = Time.ApplicationTime,
            };

        /// <summary>The map centred on a point at zoom 11 (about 70 ft a pixel), as its last drawing left it.</summary>
        static void ShowMapAt(Coordinate center)
        {
            var map = CurrentState.AviationMap;
            map.SetCenterLocation(center, false, "test");
            map.ZoomLevel = 11;
            map.Projection.CoordToScreenXY(center, out _, out _);      // brings the pending centre and zoom in
            map.Projection.CopyTo(map._map.Projection);                 // as a render request carries it to the drawn map
        }

        static Point Screen(Coordinate c)
        {
            CurrentState.AviationMap.Projection.CoordToScreenXY(c, out int x, out int y);
            return new Point(x, y);
        }

        // Job 4: two fingers held still on the map measure the distance and bearing between them; a marker dropped from
        // the map popup is on the marker layer, and the main menu's "Remove All Markers" clears it.
        [Fact]
        public void TwoFingerHoldMeasuresAndMarkersAreDroppedAndRemoved()
        {
            Setup();
            var map = CurrentState.AviationMap;
            var pao = Coordinate.FromDegrees(37.4611, -122.1150);
            var sql = Coordinate.FromDegrees(37.5119, -122.2495);
            ShowMapAt(Coordinate.FromDegrees(37.4865, -122.182));
            CurrentState.Settings.MagneticBearings = false;
            var measure = AviationMap.MeasureTool.Instance;
            measure.IsActive = false;
            measure.IsVisible = false;

            // The host's touches reach the gesture recogniser as MainActivity.OnTouchEvent passes them.
            var fingers = new _iForm.GestureRecognizer(new MapArea(), null);
            Point p1 = Screen(pao), p2 = Screen(sql);
            fingers.HandleTouchEvent(Touch(TouchEvent.ActionType.Down, p1, p2, pointer2Down: true), null);
            Assert.False(measure.IsActive);                 // only once the fingers have been held
            Time.ApplicationTime += Time.FromMilliseconds(800);
            fingers.HandleTouchEvent(Touch(TouchEvent.ActionType.Move, p1, p2), null);
            Assert.True(measure.IsActive);
            Assert.Equal(7.09, measure.GeoDistance.InNauticalMiles, 1);     // PAO to SQL, 7.09 nm at 295° true
            Assert.InRange(measure.Bearing.Degrees360D, 295.0, 296.0);
            fingers.HandleTouchEvent(Touch(TouchEvent.ActionType.Up, p1, null), null);
            Assert.False(measure.IsActive);
            Assert.True(measure.IsVisible);                 // the ruler stays on the map after the fingers lift

            // With simple marker taps, tapping the map's marker balloon opens the map popup; "Drop Marker Here" keeps a
            // marker at the point.
            map.MarkerLayer.RemoveAllMarkers();
            CurrentState.Settings.SimpleMarkerTap = true;
            OnUiThread(() =>
            {
                map.AviationMap_MapRightClicked(sql, null, p2.X, p2.Y, false);
                Choose("Drop Marker Here");
                Assert.Equal(sql, Assert.Single(map.MarkerLayer.Markers).Location);
                MainMenuController.OpenPopupMenu(Point.Empty);
                Choose("Remove All Markers");
                Assert.Empty(map.MarkerLayer.Markers);
                MainMenuController.OpenPopupMenu(Point.Empty);
                Assert.DoesNotContain("Remove All Markers", MenuItems());
            });
        }

        // Job 4 from the start: a tap on the map, More Options, Add Marker draws the marker's balloon with its pin at the point,
        // the map showing beside the pin; Menu → Remove All Markers takes it away. The tap is at the map's centre: the map may
        // be centred on a tapped point.
        [Fact]
        public void FromTheStartAMarkerAddedAtATapShowsThereUntilRemoved()
        {
            string host = TestSetup.Host, work = TestSetup.NewWork("marker");
            try
            {
                StartTests.Start(host, work, new[] { "--wait", "9000" });
                var steps = new List<string> { "--wait", "4000" };
                for (int i = 0; i < 24; i++)
                    steps.AddRange(new[] { "--key", "Back", "--wait", "1500" });
                steps.AddRange(new[] { "--tap", "640,400", "--wait", "2500", "--tap", "1150,253", "--wait", "2000", "--tap", "1100,315", "--wait", "3000",
                    "--shot", "marker.png", "--key", "Menu", "--wait", "2000", "--tap", "164,545", "--wait", "3000", "--shot", "gone.png" });
                string log = StartTests.Start(host, work, steps.ToArray());
                Assert.Contains("MarkerLayer.AddMarker()", log);
                Assert.Contains("Main Menu ==> Remove All Markers", log);

                // The balloon's light body and button right of its text, above the pin: plain map without the marker. Beside
                // the pin's tail, below the body, the balloon's mask leaves the map showing.
                int Count(string shot, int y0, int y1, int x0, int x1, Func<SKColor, bool> match)
                {
                    using var bitmap = SKBitmap.Decode(Path.Combine(work, shot));
                    int count = 0;
                    for (int y = y0; y < y1; y += 2)
                        for (int x = x0; x < x1; x += 2)
                            if (match(bitmap.GetPixel(x, y))) count++;
                    return count;
                }
                int Balloon(string shot) => Count(shot, 270, 370, 650, 720, c => c.Red > 190 && Math.Abs(c.Red - c.Blue) < 10);
                Assert.True(Balloon("marker.png") > 1000, $"balloon drawn at {Balloon("marker.png")} of 1750 points");
                Assert.Equal(0, Count("marker.png", 378, 398, 560, 616, c => c.Red < 60));
                Assert.True(Balloon("gone.png") < 200, $"balloon left at {Balloon("gone.png")} of 1750 points");
            }
            finally
            {
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
        }

        // Job 7: a tap beside an airport opens the quick view on that airport (only in a mode showing a georeferenced map,
        // which the chart modes are); holding the finger there offers the airport's actions.
        [Fact]
        public void TapOpensTheAirportsQuickViewAndHoldOffersItsActions()
        {
            Setup();
            using var navData = SampleNavData();
            var map = CurrentState.AviationMap;
            var sql = Coordinate.FromDegrees(37.5119, -122.2495);
            ShowMapAt(sql);
            AviationMap.MeasureTool.Instance.IsVisible = false;
            Point p = Screen(sql);
            var near = map.Projection.ScreenXYToCoord(p.X + 6, p.Y + 4);      // a few pixels off the airport
            iMouseEventArgs.LastMousePosition = new Point(p.X + 6, p.Y + 4);

            OnUiThread(() =>
            {
                UI.Instance.ShowContextOptions(near, null, false, true, true);     // as the map's tap does
                var quickView = ContextOptionsForm.Instance;
                Assert.NotNull(quickView);
                Assert.Equal("SQL", (string)quickView.SelectedAirport.AirportCode);
                Time.ApplicationTime += Time.FromMilliseconds(500);
                Assert.True(ContextOptionsForm.HideForm());

                map.AviationMap_MapRightClicked(near, null, p.X + 6, p.Y + 4, true);
                var items = MenuItems();
                Assert.Contains("Fly Direct To: 'SQL'", items);
                Assert.Contains("Set Departure: 'SQL'", items);
            });
            Assert.Null(ContextOptionsForm.Instance);
        }

        /// <summary>Picks a row of the open popup menu, as its click does.</summary>
        static void Choose(string text)
        {
            var item = PopupMenu.ActiveInstance._form.PopupMenuItems.Single(i => i.Text == text);
            item.ClickHandler(item.Menu.ClickCoord, Platform.Instance.MousePosition, item.Tag);
        }

        static string[] MenuItems() => PopupMenu.ActiveInstance._form.PopupMenuItems.Select(i => i.Text).ToArray();

        /// <summary>
        /// The sample airports (stubs/Servers SampleData: PAO, SQL, HWD), navaids and fixes, opened as the program opens its
        /// databases; the quick view also snaps to a fix drawn near the point.
        /// </summary>
        static IDisposable SampleNavData()
        {
            string dir = Directory.CreateTempSubdirectory("mapapt").FullName + "/";
            SampleData.Write(dir);
            string oldPath = Airport.DataFilePath;
            var oldFile = Airport.DataFile;
            Airport.DataFile = null;
            string data = dir + SampleData.ReleaseFolder + SampleData.GroupID + "/";
            Airport.DataFilePath = data + "Airports4H.DB";
            Airport.Initialize(true);
            var (oldNavaids, oldFixes) = (NavDB.NavaidInfo.DataFile, NavDB.FixInfo.DataFile);
            NavDB.NavaidInfo.DataFile = new DataFile<NavDB.NavaidInfo.Header, NavDB.NavaidInfo>(data + "Navaids2.DB",
                new NavDB.NavaidInfo.Header.Serializer(), null, NavDB.NavaidInfo.DataFileFormatVersion);
            NavDB.FixInfo.DataFile = new DataFile<NavDB.FixInfo.Header, NavDB.FixInfo>(data + "Fixes2.DB",
                new NavDB.FixInfo.Header.Serializer(), null, NavDB.FixInfo.DataFileFormatVersion);
            return new Restore(() =>
            {
                (Airport.DataFile, Airport.DataFilePath) = (oldFile, oldPath);
                (NavDB.NavaidInfo.DataFile, NavDB.FixInfo.DataFile) = (oldNavaids, oldFixes);
            });
        }

        class Restore : IDisposable
        {
            readonly Action _undo;
            public Restore(Action undo) { _undo = undo; }
            public void Dispose() => _undo();
        }
    }
}
