/*
 * Builds a movable debug dialog with two columns of buttons that run diagnostics. These include
 * timed lookups in the navigation database, an endless file-write loop on a background thread, a
 * checker for georeferenced charts and burn-in setup. The static Instance refers to the dialog
 * from _OnShowing until that dialog closes. Database timings build up in reportText through
 * Report. The georef checker sends its selections back through NewChartSelected, which changes the
 * chart shown on the map. CoordinateAverager is a standalone helper that collects radian positions
 * into an average and a bounding rectangle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

using lorriRo.Application;
using lorriRo.Controls;
using static lorriRo.Charts;
using Point = System.Drawing.Point;

namespace lorriRo.Forms
{
    class DebugForm: iForm
    {
        public static DebugForm Instance { get; private set; }
        private StringBuilder reportText = new StringBuilder();
        private byte[] _decodedBytes;
        
        public DebugForm(IForm owner):base(owner)
        {
            this._Construct();
        }

        private void _Construct()
        {
            // The dialog is placed at (100,100) and is 360 by 455; buttons begin 7 pixels below
            // the title bar and step down by one button height plus a 7-pixel gap.
            this.ConfigureMoveableDialog(100, 100, 360, 455, "Debug Form");
            int x = 7, y = this._titleBar.Bottom + 7;
            int width = 170;
            int delta = iButton.StandardHeight + 7;

            AddButton("Exit App", x, y, width, btnExitApp_Click);     y += delta;
            AddButton("Timings", x, y, width, btnTimings_Click); y += delta;            
            AddButton("Shell", x, y, width, btnShell_Click);    y += delta;
            AddButton("Rebuild License", x, y, width, btnRebuildLicense_Click);     y += delta;
            AddButton("Toggle Exception", x, y, width, btnToggleException_Click);     y += delta;
            AddButton("Recap", x, y, width, btnRecap_Click);
            
            // The second column restarts at the top, 5 pixels right of the first: 7 + 170 + 5 =
            // 182, so its buttons end at 352, inside the 360-wide dialog.
            y = this._titleBar.Bottom + 7; x += width + 5;

            AddButton("Burn-in Test", x, y, width, btnBurnIn_Click);      y += delta;
            AddButton("Database Test", x, y, width, btnDatabaseTest_Click);     y += delta;
            AddButton("File IO Test", x, y, width, btnFileIOTest_Click);     y += delta;

            AddButton("Bitmap Test/Enroutes", x, y, width, btnBitmapTestEnroutes_Click);     y += delta;
            AddButton("Bitmap Test/Sect", x, y, width, btnBitmapTestSect_Click);     y += delta;
            AddButton("GeorefPlates Test", x, y, width, btnGeorefPlatesTest_Click);

            this._OnConstruct();
        }

        protected override bool _OnShowing()
        {
            Instance = this;
            return base._OnShowing();
        }
        protected override void _OnClosed()
        {
            // Clears Instance only if it still refers to this dialog, so closing an older instance
            // does not wipe out a newer one.
            if (Instance == this)
            {
                Instance = null;
            }
            base._OnClosed();
        }

        private void btnExitApp_Click(iControl btn, Point mouseLoc)
        {
            Platform.Instance.ExitApplication("","");
        }

        private void btnShell_Click(iControl btn, Point mouseLoc)
        {
            System.Diagnostics.Process.Start(@"\Windows\Explorer.exe", "");
        }
        private void DebugForm_Closed(object sender, EventArgs e)
        {
            DemoController.TerminateDemoMode();
        }
        private void btnTimings_Click(iControl btn, Point mouseLoc)
        {
            // The timings form is owned by the main app form rather than by this dialog, and this
            // dialog closes once that form is shown.
            DebugTimingsForm DbgTimeFrm = new DebugTimingsForm(CurrentState.AppForm);
            DbgTimeFrm.Show();
            this.Close();
        }
        private void btnRebuildLicense_Click(iControl btn, Point mouseLoc)
        {
            iMessageBox.ShowModal(null, "This option only applies to WinCE.", "Not Applicable", iMessageBox.Buttons.OK);
        }
        private void btnToggleException_Click(iControl btn, Point mouseLoc)
        {
            Log.Exceptions.ShowMessage = !Log.Exceptions.ShowMessage;
        }

        /// <summary>
        /// Handles AirspaceCheckForm.ItemChanged in the georef plate test. It casts the
        /// checkpoint's OtherInfo to FileSet and switches the map to that chart, so the cast throws
        /// for a checkpoint that carries anything else.
        /// </summary>
        private void NewChartSelected(AirspaceCheckForm.CheckPoint checkPoint)
        {
            Controller.SetMapModeToChart((FileSet)checkPoint.OtherInfo);
        }

        /// <summary>
        /// Sums latitude and longitude in radians and tracks their extremes; clear resets
        /// everything so the instance can be reused.
        /// </summary>
        public class CoordinateAverager
        {
            private double lat;
            private double lon;
            /// <summary>
            /// Extremes start at opposite limits so that the first accepted point sets both the
            /// minimum and the maximum.
            /// </summary>
            private double maxLat = double.MinValue;
            private double minlat = double.MaxValue;
            private double maxLon = double.MinValue;
            private double minLon = double.MaxValue;
            /// <summary>
            /// Number of accepted points; it is a double, so the divisions in Average are
            /// floating-point.
            /// </summary>
            private double count = 0;

            public double getCount
            {
                get { return count; }
            }
            public void clear() 
            {
                lat = lon = 0;
                maxLat = double.MinValue;
                minlat = double.MaxValue;
                maxLon = double.MinValue;
                minLon = double.MaxValue;
                count = 0;
            }
            
            public void AddPoint(Coordinate location)
            {
                AddPoint(location.Latitude.Radians, location.Longitude.Radians);
            }
            public void AddPoint(double lat, double lon)
            {
                // A point with a latitude or longitude of exactly 0 is skipped, so points on the
                // equator or the prime meridian are not counted; AddPoint(0.61, 0) changes
                // nothing.
                if (lat != 0 && lon != 0)
                {
                    count++;
                    this.lat += lat; this.lon += lon;
                    if (lat > maxLat) maxLat = lat;
                    if (lat < minlat) minlat = lat;
                    if (lon > maxLon) maxLon = lon;
                    if (lon < minLon) minLon = lon;
                }
            }

            public Coordinate Average() 
            {
                // Plain arithmetic mean in radians: points (0.60, -1.70) and (0.62, -1.66) average
                // to (0.61, -1.68). With no accepted points it returns Coordinate.Null.
                return (count > 0) ? Coordinate.FromRadians(lat / count, lon / count) : Coordinate.Null;
            }

            public GeoRectangle MBR() 
            {
                // Minimum bounding rectangle from the tracked extremes, with the minimum latitude
                // and longitude corner first.
                return new GeoRectangle(Coordinate.FromRadians(minlat, minLon), Coordinate.FromRadians(maxLat, maxLon));
            }
        };

        /// <summary>
        /// Runs a fixed series of lookups and throws away their results. Only the Report lines
        /// between them matter, each giving the elapsed milliseconds and the free RAM after the
        /// call before it. Start and Connected are reported one after the other with no call
        /// between. reportText is not cleared here, so a second run adds its lines after those of
        /// the first.
        /// </summary>
        private void btnDatabaseTest_Click(iControl btn, Point mouseLoc)
        {
            Report("Start");
            Report("Connected");
            NavDB.Find.AirportByCode("TKI");
            Report("AirportPartialGet");
            NavDB.Find.AirportsByText("DAL", true);
            Report("AirportsGetByText");
            NavDB.Find.AirportsByLocation(Coordinate.FromDegrees(35,-96), Distance.FromNauticalMiles(50),  1000, false, false);
            Report("AirportsGetByLocation");
            NavDB.Find.FixByName("MEATA");
            Report("FixGet");
            NavDB.Find.FixesByLocation(Coordinate.FromDegrees(35,-96), Distance.FromNauticalMiles(50),  1000);
            Report("FixesGetByLocation");
            NavDB.Find.FixesByText("EE", true);
            Report("FixesGetByText");
            NavDB.Find.NavaidById("ATUNDBATTU");
            Report("NavaidPartialGet");
            NavDB.Find.NavaidsByLocation(Coordinate.FromDegrees(35,-96), Distance.FromNauticalMiles(50),  1000, false);
            Report("NavaidsGetByLocation");
            // Same location query as above, differing only in the last flag; it produces a second
            // timed line with the same label.
            NavDB.Find.NavaidsByLocation(Coordinate.FromDegrees(35, -96), Distance.FromNauticalMiles(50), 1000, true);
            Report("NavaidsGetByLocation");
            NavDB.Find.NavaidsByText("DAL", true);
            Report("NavaidsGetByText");

            NavDB.Find.SuaById(26705);
            Report("SuaInfoGetById");

            iMessageBox.Show(reportText.ToString());
        }
        
        /// <summary>
        /// Appends one line such as 001234 - 051200 - FixGet: milliseconds from DebugTimer and
        /// available kilobytes, each padded with zeros to at least six digits by the #000000
        /// format.
        /// </summary>
        private void Report(string text)
        {
            // A full collection runs before each sample, so the interval between two report lines
            // also includes that collection.
            GC.Collect();
            Int32 mills = DebugTimer.GetMills();
            UInt32 kbAvailableRam = Convert.ToUInt32(Platform.Memory.AvailableBytes() / 1024);

            reportText.Append(mills.ToString("#000000"));
            reportText.Append(" - ");
            reportText.Append(kbAvailableRam.ToString("#000000"));
            reportText.Append(" - ");
            reportText.Append(text);
            reportText.AppendLine();
        }

        private void btnFileIOTest_Click(iControl btn, Point mouseLoc)
        {
            // The test loop never exits, so this thread runs until the app ends.
            ThreadHandler.CreateThread("ExecIOTest", ExecIoTest).Start();
            lorriRo.Forms.MessageBox.Show(this, "IO test running; reboot required to halt test", "Running", iMessageBox.Buttons.OK);
        }

        /// <summary>
        /// Appends a date and time stamp to test.txt in the user directory about every 50 ms,
        /// without end. Once the file is over 5000 bytes it is renamed to test.txt_bu, replacing
        /// any earlier backup, and a new file is started. Any failure in a pass shows a message box
        /// and the loop carries on, so an error that persists repeats the message on every pass.
        /// </summary>
        public void ExecIoTest()
        {
            while (true)
            {
                string filename = Constants.UserDir + "test.txt";
                try
                {
                    if (System.IO.File.Exists(filename) && new FileInfo(filename).Length > 5000)
                    {
                        string buname = filename + "_bu";
                        if (System.IO.File.Exists(buname))
                        {
                            // File.Move fails when the destination already exists, so the old
                            // backup is deleted first.
                            System.IO.File.Delete(buname);
                        }
                        System.IO.File.Move(filename, buname);
                    }

                    // Opened in append mode with no line break written, so successive stamps
                    // follow one another on the same line.
                    StreamWriter sw = new StreamWriter(filename, true);
                    sw.Write(Time.Now.ToString("dddd, MMMM dd, yyyy", CurrentState.DateTimeFormatter) + ", " + Time.Now.ToLongTimeString());
                    sw.Close();
                    sw.Dispose();
                }
                catch
                {
                    iMessageBox.Show("Error writing test file!");
                }
                Utilities.ThreadSleep(50);
            }
        }

        private void btnBitmapTestEnroutes_Click(iControl btn, Point mouseLoc)
        {
            BitmapTest(Constants.LowEnrouteDir);
        }

        private void BitmapTest(string directory)
        {
            this.Width = 560;
        }
        /// <summary>
        /// Reads filename out of condoFile into a memory stream and decodes it into a Bitmap. A
        /// missing entry yields a 1 by 1 bitmap named after the file instead of null. The stream is
        /// closed in the finally block whether decoding succeeds or throws.
        /// </summary>
        public unsafe Bitmap LoadBitmapFromCondoFile(CondoFile condoFile, string filename)
        {
            byte[] condoTiles = null;
            MemoryStream ms = condoFile.GetFile(filename, ref condoTiles);
            if (ms == null)
            {
                return Bitmaps.Create(filename, 1, 1);
            }

            try
            {
                // The 132000-byte scratch buffer is allocated on the first call and reused by
                // later calls; it is pinned while the bitmap is created.
                if (_decodedBytes == null)
                {
                    _decodedBytes = new Byte[132000];
                }

                Bitmap bitmap;
                fixed (byte* DataBuffer = _decodedBytes)
                {
                    IntPtr JpegBuffer = new IntPtr(DataBuffer);
                    bitmap = Bitmaps.Create(filename, ms, true);
                }
                return bitmap;
            }
            finally
            {
                ms.Close();
                ms.Dispose();
            }
        }

        private void btnBitmapTestSect_Click(iControl btn, Point mouseLoc)
        {
            BitmapTest(Constants.SectionalsDir);
        }

        private void btnGeorefPlatesTest_Click(iControl btn, Point mouseLoc)
        {
            // Collects the approach plates and airport diagrams of every airport in state GA.
            // Charts with georeference info become checkpoints at the airport's location, with the
            // chart passed along for NewChartSelected; the rest go into chartList.
            AirspaceCheckForm frmCheck = new AirspaceCheckForm(CurrentState.AppForm);
            List<Airport.Header> Airports = NavDB.Find.AirportsByState("GA"); 
            ChartList chartList = new ChartList();

            foreach (Airport.Header Airport in Airports)
            {
                AirportCharts chartSets = AirportCharts.Create(Airport.AirportCode, Airport.State);
                foreach (FileSet chart in chartSets.Approaches)
                {
                    if (chart.HasGeorefInfo)
                    {
                        frmCheck.AddCheckPoint(chart.NiceName, Airport.Location, chart);
                    }
                    else
                    {
                        chartList.Add(chart);
                    }
                }
                foreach (FileSet chart in chartSets.AirportDiagrams)
                {
                    if (chart.HasGeorefInfo)
                    {
                        frmCheck.AddCheckPoint(chart.NiceName, Airport.Location, chart);
                    }
                    else
                    {
                        chartList.Add(chart);
                    }
                }
            }

            // Selecting a checkpoint in the check form calls NewChartSelected, which switches the
            // map to that chart.
            frmCheck.ItemChanged += NewChartSelected;
            frmCheck.Show();
        }
        
        private void btnRecap_Click(iControl btn, Point mouseLoc)
        {
            // Shows the burn-in tester's device summary in a modal box owned by this dialog.
            iMessageBox.ShowModal(this, BurninTester.GetDeviceSummaryText(), "", iMessageBox.Buttons.OK);
        }
        private void btnBurnIn_Click(iControl btn, Point mouseLoc)
        {
            BurninTester.ConfigureForBurnin();
        }

    }
}
