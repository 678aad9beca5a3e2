/*
 * Shows the saved GPS flight logs, newest first, and lets the user draw one as a trail on the map,
 * delete one log or all older logs, or export a log as GPX and share it. Construct lays out the
 * controls, and _OnShowing fills the list through BindList or closes the form when no logs exist.
 * Each row's text comes from the log's file name and size; a flight time taken from the first and
 * a late $GPRMC sentence is added to the first seven rows at once and to other rows when they are
 * selected. Tapping the title bar three times unlocks a debug-mode selector, and the chosen mode
 * is written back to the global setting on close. A static flag is set while a share call runs,
 * and export returns early while it is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

using lorriRo.Controls;
using static lorriRo.GPS;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;

using static lorriRo.Utilities;


using static lorriRo.MapLayers.LinesLayer;

namespace lorriRo.Forms
{
    /// <summary>
    /// Sets iDialogResult to OK after a flight is shown and to Cancel when the user closes the form
    /// or the list is empty.
    /// </summary>
    internal class PastFlightsListForm : iForm
    {
        #region Properties
        /// <summary>
        /// Returns the ListItem of the selected row; _SetButtonEnables compares it with null to
        /// decide whether the row actions are available.
        /// </summary>
        public ListItem SelectedItem { get { return LstFlights.SelectedItemValue; } }
        #endregion

        #region ListItem for the List Box
        /// <summary>
        /// Pairs a log file's full path with the text shown for its row; ToString returns that
        /// text, which is what BindList passes to the list box.
        /// </summary>
        public class ListItem
        {
            /// <summary>
            /// Holds the full log path as an object; callers call ToString on it to get the path
            /// back before loading, exporting or deleting.
            /// </summary>
            public object Item;
            public string Text;
            public ListItem(object o, string text)
            {
                Item = o;
                Text = text;
            }
            public override string ToString()
            {
                return Text;
            }
        }
        #endregion

        #region Layout/Init
        lorriRo.Controls.ScrollableListBox<ListItem> LstFlights;
        /// <summary>
        /// A copy of the global debug mode; title bar clicks change only this copy, and _OnClosed
        /// writes it back once the selector is unlocked.
        /// </summary>
        DebugMode _debugMode = CurrentDebugMode;
        lorriRo.Controls.iButton BtnStopShowing, BtnClose, BtnLoad, BtnDelete, BtnDeleteAllOlder, BtnExport;
        /// <summary>
        /// When true, showing a flight also offers to start a simulated playback of it.
        /// </summary>
        bool _startSim = false;
        /// <summary>
        /// Counts title bar clicks; at 3 or more the title shows the debug mode and each further
        /// click advances it.
        /// </summary>
        int _titleBarClicks = 0;
        /// <summary>
        /// Static, so it is shared by every instance of the form; _ShareFile sets it during the
        /// share call and _ExportFlightTrail returns early while it is set.
        /// </summary>
        static bool s_IsExportingFlightTrail;

        public PastFlightsListForm(IForm owner, bool startSim)
            : base(owner)
        {
            _startSim = startSim;
            Construct();
        }

        private void Construct()
        {
            SetFullSizeFrame(iFormStyle.NONE);

            TitlebarText = "Select Past Flight";
            // vertPos is the running top coordinate; each row of controls is placed 7 pixels below
            // the bottom of the one above.
            int vertPos = _titleBar.Bottom + 7;
            int iXMargin = (Constants.IsCompactLayout) ? 5 : 10;
            int iXPos = iXMargin;

            _titleBar.IsClickable = true;
            _titleBar.Click += _titleBar_Click;

            // When a debug mode is already active the counter starts at the threshold, so the
            // title shows the mode at once and the first click advances it.
            if (CurrentDebugMode != DebugMode.NORMAL)
                _titleBarClicks = 3;
            _ShowTitleBarText();

            // The Stop Showing button appears only while a past trail is on the map, and it pushes
            // the list down by one row.
            if (CurrentState.Settings.ShowHistoricFlightTrails)
            {
                BtnStopShowing = AddButton("Stop Showing Past Flight Trails", iXMargin, vertPos, Width - 2 * iXMargin, BtnStopShowing_Click);
                BtnStopShowing.Highlighted = true;
                vertPos = BtnStopShowing.Bottom + 7;
            }

            int listboxWidth = Width - 2 * iXMargin;
            // Leaves 63 pixels below the list for the bottom row of buttons.
            LstFlights = new ScrollableListBox<ListItem>(this, iXMargin, vertPos, listboxWidth, Height - vertPos - 63);
            LstFlights.SelectedIndexChanged += LstFlights_SelectedIndexChanged;
            LstFlights.SelectedItemConfirmed += LstFlights_SelectedItemConfirmed;
            // MainScrollPanel is used later to place the button row below the list and, in
            // BindList, to size the flight plan text.
            MainScrollPanel = LstFlights;

            RectangleF rLstFlights = LstFlights.Frame;
            // Converts the float frame to an integer rectangle grown by one pixel on each side, so
            // the black border panel sits just outside the list.
            Rectangle r = new Rectangle((int)rLstFlights.X, (int)rLstFlights.Y, (int)rLstFlights.Width, (int)rLstFlights.Height);
            r.X -= 1;
            r.Y -= 1;
            r.Width = listboxWidth + 2;
            r.Height += 2;
            iPanel ipanel = AddControl(new iPanel(r, null));
            ipanel.BorderPen = iPens.Black;

            // Screens narrower than 550 pixels get a narrower Delete to End button and narrower
            // right-hand buttons.
            bool fIsVeryNarrow = Constants.Width < 550;

            vertPos = MainScrollPanel.Bottom + 7;
            iXPos = iXMargin;

            int buttonWidth = 110;
            int iButtonMargin = 10;

            // Delete, Delete to End and Export run left to right from the margin, with 10-pixel
            // gaps between them.
            BtnDelete = AddButton("Delete", iXPos, vertPos, 80, BtnDelete_Click);
            iXPos = BtnDelete.Right + iButtonMargin;
            int buttonToEndWidth = (fIsVeryNarrow) ? 100 : 160;
            BtnDeleteAllOlder = AddButton("Delete to End", iXPos, vertPos, buttonToEndWidth, BtnDeleteToEnd_Click);

            iXPos = BtnDeleteAllOlder.Right + iButtonMargin;
            BtnExport = AddButton("Export", iXPos, vertPos, 80, BtnExport_Click);

            buttonWidth = (fIsVeryNarrow) ? 80 : 90;
            // Close is anchored to the right margin and Show sits one button width to its left;
            // for a width of 800, a margin of 10 and 90-pixel buttons, Close is at x=700 and Show
            // is at x=600.
            iXPos = Width - iXMargin - buttonWidth;
            BtnClose = AddButton("Close", iXPos, vertPos, buttonWidth, BtnClose_Click);
            BtnClose.Highlighted = true;

            iXPos = BtnClose.Left - iButtonMargin - buttonWidth;
            BtnLoad = AddButton("Show", iXPos, vertPos, buttonWidth, BtnLoad_Click);

            iControl.SetFontDependencies(BtnDelete, BtnDeleteAllOlder, BtnExport, BtnClose, BtnLoad);
            _OnConstruct();
        }

        /// <summary>
        /// The first two clicks only count; from the third click on, each click advances the local
        /// debug mode and redraws the title.
        /// </summary>
        private void _titleBar_Click(iControl ctrl, Point mouseLoc)
        {
            _titleBarClicks++;
            if (_titleBarClicks < 3)
                return;

            IncrementDebugMode(ref _debugMode);
            _ShowTitleBarText();
        }

        private void _ShowTitleBarText()
        {
            // Once unlocked, the title shows the mode's name and its numeric value in brackets.
            if (_titleBarClicks >= 3)
                _titleBar.Text = "DebugMODE = " + _debugMode.ToString() + " [" + (int)_debugMode + "]";
            else
                _titleBar.Text = "Select Past Flight";
        }

        /// <summary>
        /// Copies the local mode to the global CurrentDebugMode only when the selector was
        /// unlocked, either by three clicks or because a debug mode was already active.
        /// </summary>
        protected override void _OnClosed()
        {
            base._OnClosed();

            if (_titleBarClicks >= 3)
            {
                Log.Warn("SETTING FLIGHT TRAILS DEBUG MODE = " + _debugMode.ToString());
                CurrentDebugMode = _debugMode;
            }
        }

        private void BtnLoad_Click(iControl ctrl, Point mouseLoc)
        {
            _HandleLoad();
        }

        private void BtnClose_Click(iControl ctrl, Point mouseLoc)
        {
            iDialogResult = iDialogResult.Cancel;
            Close();
        }
        /// <summary>
        /// Fills the list before the form is shown. When no logs exist it returns false and defers
        /// the notice to the next tick, then defers Close one more tick after the message box
        /// returns. Exceptions are logged and control falls through to base._OnShowing.
        /// </summary>
        protected override bool _OnShowing()
        {
            try
            {
                CurrentState.AppForm.CenterChildForm(this);
                BindList();
                if (LstFlights.Items.Count == 0)
                {
                    Platform.Instance.ExecuteOnNextTick(() =>
                    {
                        iMessageBox.ShowModal(CurrentState.AppForm, "There are no existing Past Flights to load.", "No Past Flight Found", iMessageBox.Buttons.OK);
                        iDialogResult = iDialogResult.Cancel;
                        Platform.Instance.ExecuteOnNextTick(Close);
                    });
                    return false;
                }

                MainScrollPanel.Draw("OnShowing");
            }
            catch (Exception ex)
            {
                Log.ErrorLimited("PastFlightsListForm._OnShowing() - exception: {0}", ex);
            }

            return base._OnShowing();
        }

        /// <summary>
        /// Rebuilds every row from scratch on each call. Track.GetSortedLogFileList is walked from
        /// its last entry to its first, so later entries end up at the top. When the log folder is
        /// missing the list stays empty, but the button states are still updated.
        /// </summary>
        private void BindList()
        {
            // Bind the listbox with logs
            LstFlights.ClearControls();

            if (Directory.Exists(CurrentState.Gps.LogFolder))
            {

                // reverse the list so the newest is at top
                List<string> ar = Track.GetSortedLogFileList();
                for (int j = ar.Count - 1; j >= 0; j--)
                {
                    string szPath = ar[j];
                    try
                    {
                        string szLogName = CurrentState.Gps.LogFolderName;
                        // Strips everything up to and including the log folder name and the
                        // separator after it; for "a/Logs/x.log" with folder name "Logs" this
                        // gives "x.log". If the folder name is not found in the path, the plain
                        // file name is used instead.
                        int i = szPath.IndexOf(szLogName);
                        // get the filename without the path
                        string szName = (i >= 0) ? szPath.Substring(i + 1 + szLogName.Length) : Utilities.Paths.GetFileNameFromPath(szPath);

                        FileInfo fi = new FileInfo(szPath);
                        string fileSize = string.Empty;
                        // Empty files get no size suffix, files under 1024 bytes show a byte
                        // count, and larger files show whole KB by shifting right 10 bits, which
                        // truncates: 1536 bytes shows as 1 KB.
                        if (fi.Length > 0)
                        {
                            if (fi.Length < 1024)
                                fileSize = "  (" + fi.Length.ToString() + " bytes)";
                            else
                            {
                                int k = (int)(fi.Length >> 10);
                                fileSize = "  (" + k.ToString() + " KB)";
                            }
                        }

                        string szDisplay = szName;
                        string szFlightPlan = "";

                        try
                        {
                            DateTime dt;
                            // A name that parses as a timestamp is shown as a date and time plus
                            // the size. On screens narrower than 580 pixels the year is dropped
                            // unless the log is more than 300 days old. Names that do not parse
                            // are shown as they are, with the size appended.
                            if (Utilities.Paths.FileNameToTimeStamp(szName, 0, out dt))
                            {
                                if (Constants.Width < 580)
                                {
                                    if ((Time.UtcNow - dt).TotalDays > 300)
                                        szDisplay = dt.ToString("MMM dd, yyyy", CurrentState.DateTimeFormatter) + ", " + dt.ToShortTimeString() + fileSize;
                                    else
                                        szDisplay = dt.ToString("MMM dd", CurrentState.DateTimeFormatter) + ", " + dt.ToShortTimeString() + fileSize;
                                }
                                else
                                {
                                    szDisplay = dt.ToString("MMM dd, yyyy", CurrentState.DateTimeFormatter) + ", " + dt.ToShortTimeString() + fileSize;
                                }
                                // A hyphen at index 14 marks a flight plan name between the
                                // 14-character stamp and the 4-character extension. For a
                                // 23-character name ending in "-ABCD.log", Substring(15, 4) yields
                                // "ABCD".
                                if (szName.IndexOf('-') == 14)
                                {
                                    string szFP = szName.Substring(15, szName.Length - 19);

                                    // Allows about 14 pixels per character of panel width after a
                                    // 30-pixel allowance; a 450-pixel panel allows 30 characters,
                                    // so a longer plan name is cut to 28 characters plus "..".
                                    int maxChars = (MainScrollPanel.Width - 30) / 14;
                                    if (szFP.Length > maxChars)
                                        szFP = szFP.Substring(0, maxChars - 2) + "..";
                                    szFlightPlan = "\n  \"" + szFP + "\"";
                                }
                                else
                                    szFlightPlan = string.Empty;
                            }
                            else
                                szDisplay += fileSize;
                        }
                        catch
                        {
                        }

                        ListItem li = new ListItem(szPath, szDisplay);
                        // Only the first seven rows get their flight time here, because each one
                        // opens and reads the file; the other rows get it when they are selected.
                        if (LstFlights.Items.Count < 7)
                            li.Text = _AppendFlightTime(li, szDisplay);
                        // Every row gets a second line showing either the quoted plan name or "(No
                        // Flight Plan)"; the flight time added above stays on the first line.
                        if (szFlightPlan != "")
                            li.Text += szFlightPlan;
                        else
                            li.Text += "\n  (No Flight Plan)";
                        LstFlights.AddItem(li.ToString(), li);
                    }
                    catch (Exception e)
                    {
                        // A file that fails is logged and skipped, and the loop moves on to the
                        // rest.
                        Log.Exceptions.Log("BindList Exception", e);
                    }
                }
            }
            _SetButtonEnables();
        }

        /// <summary>
        /// Uses BtnLoad.Enabled as the record of the current state, so the buttons and the redraw
        /// change only when selection presence flips. Delete, Delete to End, Export and Show are
        /// enabled together, and the highlight moves between Show and Close.
        /// </summary>
        private void _SetButtonEnables()
        {
            bool fEnable = SelectedItem != null;
            if (fEnable != BtnLoad.Enabled)
            {
                BtnDelete.Enabled = BtnDeleteAllOlder.Enabled = BtnExport.Enabled = BtnLoad.Enabled = fEnable;
                BtnLoad.Highlighted = fEnable;
                BtnClose.Highlighted = !BtnLoad.Highlighted;
                DrawnPanel.Draw("Button Enables Toggled");
            }
        }

        #endregion

        #region Events
        /// <summary>
        /// Confirming a row acts the same as pressing Show.
        /// </summary>
        void LstFlights_SelectedItemConfirmed(ScrollableListBox<ListItem> listbox)
        {
            _HandleLoad();
        }

        /// <summary>
        /// Works out the flight duration from the NMEA RMC time (field 1) and date (field 9) of the
        /// first $GPRMC line in the file and of the first $GPRMC line found within its last 300
        /// bytes. It then inserts " [duration]" at the end of the row's first line. Files of 500
        /// bytes or less, and text that already has a bracketed time, are returned unchanged.
        /// </summary>
        private string _AppendFlightTime(ListItem item, string displayText)
        {
            // Don't do this if already appended
            if (displayText.EndsWith("]") || displayText.Contains("]\n"))
                return displayText;

            StreamReader sr = null;
            string szFile;
            try
            {
                szFile = item.Item.ToString();
                sr = new StreamReader(szFile);
                if (sr.BaseStream.Length > 500)
                {
                    string szLine = "";
                    // If no $GPRMC line exists, szLine ends as null and the Split below throws;
                    // the catch logs it and the text is returned unchanged.
                    while (szLine != null && !szLine.StartsWith("$GPRMC"))
                        szLine = sr.ReadLine();

                    string[] rgszSentenceParts = szLine.Split(',');
                    // Date time
                    DateTime dtStart = NMEAHelper.DateTimeFromNMEA(rgszSentenceParts[1], rgszSentenceParts[9]);
                    sr.Close();
                    sr = new StreamReader(szFile);
                    // Reopens the file and jumps to 300 bytes before its end; the first ReadLine
                    // is thrown away because it may start partway through a line.
                    sr.BaseStream.Seek(sr.BaseStream.Length - 300, SeekOrigin.Begin);
                    sr.ReadLine();  // consume partial line
                    szLine = "";
                    while (szLine != null && !szLine.StartsWith("$GPRMC"))
                        szLine = sr.ReadLine();
                    string[] rgszLastSentenceParts = szLine.Split(',');
                    // Date time
                    DateTime dtEnd = NMEAHelper.DateTimeFromNMEA(rgszLastSentenceParts[1], rgszLastSentenceParts[9]);
                    int seqNum = int.Parse(rgszLastSentenceParts[1]);

                    TimeSpan ts = dtEnd - dtStart;
                    Time t = Time.FromSeconds(ts.TotalSeconds);
                    string szFlightTime = t.ShortDisplayString();

                    // Inserts after the ")" that closes the size on line one; for "<date>  (12
                    // KB)\n  \"ABCD\"" the result is "<date>  (12 KB) [time]\n  \"ABCD\"". With no
                    // ")\n" present, part1 is the whole text, part2 is empty, and the time is
                    // appended at the end.
                    int idxStartOfPart2 = displayText.IndexOf(")\n");
                    if (idxStartOfPart2 < 0)
                        idxStartOfPart2 = displayText.Length - 1;
                    string part1 = displayText.Substring(0, idxStartOfPart2 + 1);
                    string part2 = displayText.Substring(idxStartOfPart2 + 1);
                    displayText = part1 + " [" + szFlightTime + "]" + part2;

                    return displayText;
                }
            }
            catch (Exception ex)
            {
                Log.ErrorLimited("LstFlights_SelectedIndexChanged() - failed to parse flight time: {0}, {1}", LstFlights.SelectedItemValue, ex);
            }
            finally
            {
                // Closes whichever reader is open on every path, including after an exception.
                if (sr != null)
                    sr.Close();
            }

            return displayText;
        }

        /// <summary>
        /// Updates the buttons first, then stores the flight time in the selected row's text; the
        /// "]" check keeps repeated selections from adding it twice.
        /// </summary>
        void LstFlights_SelectedIndexChanged(ScrollableListBox<ListItem> listbox)
        {
            _SetButtonEnables();
            ScrollableListBox<ListItem>.ListItem selectedItem = listbox.SelectedItem;
            if (selectedItem != null)
                selectedItem.Text = _AppendFlightTime(listbox.SelectedItemValue, selectedItem.Text);
        }

        /// <summary>
        /// Turns the trail setting off and hands the map an empty list so the trail it draws is
        /// cleared.
        /// </summary>
        void BtnStopShowing_Click(iControl button, Point mousePos)
        {
            CurrentState.Settings.ShowHistoricFlightTrails = false;
            List<TrackPoint> empty = new List<TrackPoint>();
            CurrentState.AviationMap.SetSavedFlightHistory(empty);

            Close();
        }

        /// <summary>
        /// Does nothing with no selection; otherwise loads the log's track points and writes them
        /// out as GPX.
        /// </summary>
        void BtnExport_Click(iControl button, Point mousePos)
        {
            if (LstFlights.SelectedIndex < 0)
                return;

            Track track = new Track();
            string szFile = LstFlights.SelectedItemValue.Item.ToString();
            List<TrackPoint> pts = track.LoadFlightLog(szFile);
            _ExportFlightTrail(pts, szFile);
        }

        /// <summary>
        /// Parses the start time from the date time file name string.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        private DateTime _ParseTime(string filename)
        {
            try
            {
                int i = 0;
                int year = _ParseTime(filename, ref i, 4);
                int month = _ParseTime(filename, ref i, 2);
                int day = _ParseTime(filename, ref i, 2);
                int hour = _ParseTime(filename, ref i, 2);
                int minutes = _ParseTime(filename, ref i, 2);
                int seconds = _ParseTime(filename, ref i, 2);

                return new DateTime(year, month, day, hour, minutes, seconds);
            }
            catch (Exception)
            {
                Log.Error("ExportFlightPlan() - filename time parsing failed: {0}", filename);
                return Time.UtcNow;
            }
        }

        /// <summary>
        /// Parses length characters at startIndex and advances startIndex past them so the next
        /// field follows on. A value left at -1 by a failed parse throws, as does a name too short
        /// for Substring; the caller's catch handles both.
        /// </summary>
        private int _ParseTime(string filename, ref int startIndex, int length)
        {
            string sub = filename.Substring(startIndex, length);
            int ret = -1;
            Utilities.TryParse(sub, ref ret);
            if (ret < 0)
                throw new Exception("ExportFlightPlan() - file date stamp parsing failed: " + startIndex + ", " + filename);
            startIndex += length;
            return ret;
        }

        /// <summary>
        /// Get a filepath for use when exporting a past flight GPX.
        /// </summary>
        /// <param name="srcFilepath"></param>
        /// <returns>A path in the app's cache folder.</returns>
        private string _GetExportFilepath(string srcFilepath)
        {
            // We'll put it directly in the cache dir and use an absolute filepath.
            string fileName = Utilities.Paths.GetFileNameFromPath(srcFilepath).Replace(".log", ".gpx");
            return System.IO.Path.Combine(iEssentials.FileSystem_CacheDir(), fileName);
        }

        /// <summary>
        /// Returns false when a share is in progress or when writing the file fails.
        /// </summary>
        private bool _ExportFlightTrail(List<TrackPoint> trackPoints, string srcFilepath)
        {
            // We're already doing this work so just ignore the event.
            if (s_IsExportingFlightTrail)
                return false;

            try
            {
                string filepath = _GetExportFilepath(srcFilepath);

                // Ensure the export folder exists
                Utilities.Paths.EnsureDirectoryExistsForFilePath(filepath);

                string filename = Path.GetFileName(filepath);
                Log.Info("GPX Export Flight Trail to: {0}", filepath);

                // The start time parsed from the file name is the base from which each point's
                // GetTime works out its timestamp.
                DateTime dtStart = _ParseTime(filename);

                // Remove any existing file
                if (File.Exists(filepath))
                    Utilities.DeleteFile(filepath);

                StreamWriter sw = new StreamWriter(filepath, false);

                try
                {
                    // Writes the GPX header with a single track, named by an element that carries
                    // the current aircraft ID as an attribute, and one track segment holding every
                    // point.
                    sw.WriteLine(@"<?xml version=""1.0"" encoding=""utf-8""?>" +
        "<gpx creator=\"http://myflightbook.com\" version=\"1.1\" xmlns=\"http://www.topografix.com/GPX/1/1\">" +
        "<trk>");

                    // name with aircraft id as an attribute.
                    sw.WriteLine("    <name aircraft=\"" + AircraftProfile.Current.AircraftID + "\"/>");
                    sw.WriteLine("    <trkseg>");
                    foreach (TrackPoint pt in trackPoints)
                    {
                        TrackPoint tp = pt;
                        DateTime gpsTime = tp.GetTime(dtStart);
                        string szDate = gpsTime.ToString("yyyy-MM-dd");
                        // Combines the date with the hours, minutes and seconds of the time of day
                        // into an ISO 8601 stamp marked with Z as UTC.
                        string timeOfDay = gpsTime.TimeOfDay.ToString("hh\\:mm\\:ss");
                        string szTime = "T" + timeOfDay + "Z";

                        // Invariant culture keeps the decimal separator as "." on every locale;
                        // latitude and longitude get 8 decimal places, while elevation in meters
                        // and speed in meters per second get one.
                        sw.WriteLine("      <trkpt lat=\"" + tp.Location.Latitude.Degrees.ToString("0.00000000", CultureInfo.InvariantCulture) + "\" lon=\"" + tp.Location.Longitude.Degrees.ToString("0.00000000", CultureInfo.InvariantCulture) + "\">");
                        sw.WriteLine("        <ele>" + tp.Altitude.InMeters.ToString("#0.0", CultureInfo.InvariantCulture) + "</ele>");
                        sw.WriteLine("        <time>" + szDate + szTime + "</time>");
                        sw.WriteLine("        <speed>" + tp.Speed.InMetersPerSecond.ToString("#0.0", CultureInfo.InvariantCulture) + "</speed>");
                        sw.WriteLine("      </trkpt>");
                    }

                    sw.WriteLine("    </trkseg></trk></gpx>");
                    // The file is closed before it is offered to other apps, so they receive it
                    // complete; the Dispose in finally also covers the failure path.
                    sw.Close();

                    // On Android a popup offers Open or Share, each item carrying the file path as
                    // its value; on iOS the share sheet opens directly; on other platforms the
                    // file is only written.
                    if (Constants.IsDroid)
                    {
                        PopupMenu popup = new PopupMenu("Share Options", Coordinate.Null, Platform.Instance.MousePosition, null);
                        popup.AddItem<string>("'Open' file in another app (eg, MyFlightBook)", popup.ForwardImgPath, filepath, _androidOpenFileSelected);
                        popup.AddItem<string>("'Share' file to another app", popup.ForwardImgPath, filepath, _androidShareFileSelected);
                        popup.Show();
                    }
                    else if (Constants.IsIOS)
                    {
                        _ShareFile(filepath, "application/gpx+xml");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("ExportFlightTrail() - failed: {0}, {1}", srcFilepath, ex);
                    return false;
                }
                finally
                {
                    sw.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Error("ExportFlightTrail_2() - failed: {0}, {1}", srcFilepath, ex);
            }

            return true;
        }

        /// <summary>
        /// Popup callback: the coordinate and the touch point are ignored, and only the file path
        /// is used.
        /// </summary>
        private void _androidShareFileSelected(Coordinate coord, Point mouseLoc, string filepath)
        {
            _ShareFile(filepath, "application/gpx+xml");
        }

        private void _androidOpenFileSelected(Coordinate coord, Point mouseLoc, string filepath)
        {
            _OpenFileInAnotherApp(filepath);
        }

        private void _OpenFileInAnotherApp(string filepath)
        {
            iEssentials.OpenFileInAnotherApp(filepath, "iFly EFB Flight Trail");
        }

        /// <summary>
        /// Sets the shared export flag around the share call and clears it in finally, even when
        /// the call throws. The method has no await, so it runs to the end before returning.
        /// </summary>
        private async void _ShareFile(string filepath, string mimeType)
        {
            try
            {
                s_IsExportingFlightTrail = true;
                iEssentials.ShareFile_FlightTrail(filepath, mimeType);
            }
            catch (Exception ex)
            {
                Log.Error("FlightTrail._ExportToMimeApp() - failed: {0}", ex);
            }
            finally
            {
                s_IsExportingFlightTrail = false;
            }
        }

        private void _oldExportToMimeApp(string filepath, string filename)
        {
            UI.InvokeFromUI("ExportGPXtoMime", () =>
            {
                try
                {
                    Intent intent = new Intent(Intent.ActionSend);
                    Android.Net.Uri fileUri = Android.Net.Uri.Parse("file://" + filepath);
                    string mimeType = "application/gpx+xml";

                    intent.SetDataAndType(fileUri, mimeType);
                    intent.PutExtra(Intent.ExtraStream, fileUri);
                    intent.PutExtra(Intent.ExtraSubject, filepath);
                    intent.PutExtra(Intent.ExtraTitle, filepath);
                    intent.AddFlags(ActivityFlags.GrantReadUriPermission);

                    Log.Info("Export FlightTrail GPX to MimeType: {0}, {1}, \n{2}, \n{3}, \n{4}", mimeType, fileUri.Scheme, fileUri.Path, fileUri.ToString(), filepath);

                    Intent chooser = Intent.CreateChooser(intent, "Select App for Flight Trail Export");
                    MainActivity.Instance.StartActivity(chooser);
                }
                catch (Exception ex)
                {
                    Log.Error("_ExportToMimeApp() - exception: {0}", ex);
                }
            });
        }

        /// <summary>
        /// Delete the selected flight log and all logs below it in the list.
        /// </summary>
        /// <param name="button"></param>
        /// <param name="mousePos"></param>
        void BtnDeleteToEnd_Click(iControl button, Point mousePos)
        {
            try
            {
                if (LstFlights.SelectedIndex < 0)
                    return;

                int end = LstFlights.Items.Count - LstFlights.SelectedIndex;
                if (iMessageBox.ShowModal(this, "Delete all logs from this flight to bottom of the list, which is a total of " + end + " flight logs.\n\nAre you sure?", "Delete To Bottom?", iMessageBox.Buttons.YesNo, "Delete To End", "Cancel", null) == iDialogResult.Yes)
                {
                    // Reads each path from the current rows before BindList rebuilds them.
                    for (int i = LstFlights.SelectedIndex; i < LstFlights.Items.Count; i++)
                    {
                        string szFile = LstFlights.Items[i].Value.Item.ToString();
                        _DeleteFlightTrail(szFile);
                    }

                    // Bind the listbox with logs 
                    BindList();
                    LstFlights.SelectedItemValue = null;
                    LstFlights.PresentationNeedsRefreshed = true;
                    LstFlights.Draw("Item Deleted From List");
                }
            }
            catch (Exception ex)
            {
                Log.ErrorLimited("PastFlightsListForm.EventHandler() - exception: {0}", ex);
            }
        }

        /// <summary>
        /// A missing file is skipped; the delete goes through TryDeleteFile.
        /// </summary>
        private void _DeleteFlightTrail(string filepath)
        {
            if (Utilities.Paths.FileExists(filepath))
                Utilities.Paths.TryDeleteFile(filepath);
        }

        void BtnDelete_Click(iControl button, Point mousePos)
        {
            try
            {
                // Relies on the button being disabled while nothing is selected.
                if (iMessageBox.ShowModal(this, "Delete the log of this flight, are you sure?", "Delete?", iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
                {
                    _DeleteFlightTrail(LstFlights.SelectedItemValue.Item.ToString());
                    // Bind the listbox with logs 
                    BindList();
                    LstFlights.SelectedItemValue = null;
                    LstFlights.PresentationNeedsRefreshed = true;
                    LstFlights.Draw("Item Deleted From List");
                }
            }
            catch (Exception ex)
            {
                Log.ErrorLimited("PastFlightsListForm.EventHandler() - exception: {0}", ex);
            }
        }

        /// <summary>
        /// Passes the loaded points to the map even when there are none, and turns the trail
        /// setting on. With points, the view is fitted to their bounding area scaled by 1.4. Then
        /// the form sets OK and closes.
        /// </summary>
        private void _HandleLoad()
        {
            try
            {
                Track track = new Track();
                string szFile = LstFlights.SelectedItemValue.Item.ToString();
                List<TrackPoint> pts = track.LoadFlightLog(szFile);
                CurrentState.AviationMap.SetSavedFlightHistory(pts);
                CurrentState.Settings.ShowHistoricFlightTrails = true;
                if (pts.Count > 0)
                {
                    Log.Warn("Flight Trail - selected to be Shown: {0}, {1}", szFile, pts.Count);

                    // center on the trackpoints
                    GeoRectangle res = GeoRectangle.FromPoints(pts.Cast<IHasLocation>());
                    AviationMap.Instance.FitAreaToScreen(res, 1.4, false);

                    // Attempt to start a sim playback of this file.
                    if (_startSim)
                    {
                        Log.Warn("Flight Trail - selected to for SIMULATION: {0}, {1}", szFile, pts.Count);

                        // The simulation prompt is delayed by one second, so it appears after this
                        // form has closed.
                        Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(1), () =>
                        {
                            iMessageBox.HighlightButtonIndex = 2;
                            if (iMessageBox.ShowModal(null, "Would you like to simulate this flight in iFly EFB now?", "Simulate Flight Trail?", iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
                            {
                                // Answering Yes starts playback of the flight trail through the
                                // main menu controller.
                                lorriRo.Application.MainMenuController.StartPlaybackFlightTrail(Coordinate.Null, Platform.Instance.MousePosition, null);
                            }
                        });
                    }
                }
                else
                {
                    Log.Warn("Flight Trail - ZERO Trackpoints!: {0}, {1}", szFile, pts.Count);
                }

                iDialogResult = iDialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                Log.ErrorLimited("LoadPastFlightsForm.EventHandler() - exception: {0}", ex);
            }
        }
        #endregion
    }
}
