/*
 * Lets the user pick one file from the app's log folder and passes it to GPS.Track.LoadFlightLog,
 * then gives the resulting points to the map as saved flight history. _OnShowing centres the form,
 * fills the list through BindList, and stops the form from showing when no file was found.
 * BindList builds each row's label from the file name and size. It also remembers the row whose
 * path equals the default file, and _OnShowing then selects that row. Any ADS-B recording still
 * running is closed in _OnShown. Choosing Select, or confirming a row, runs _HandleLoad, which
 * reads the path stored in the row's ListItem.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

using lorriRo.Adsb;
using lorriRo.Controls;

namespace lorriRo.Forms
{
    internal class SelectAppLogsForm : iForm
    {
        /// <summary>
        /// Each row's value is a ListItem whose Item holds the full file path that _HandleLoad
        /// loads.
        /// </summary>
        ScrollableListBox<ListItem> LstLogFiles;
        iButton BtnSelect;

        /// <summary>
        /// Compared to each listed path by exact string equality in BindList, so a path written in
        /// another form matches no row.
        /// </summary>
        String _defaultFile;
        /// <summary>
        /// Row found for _defaultFile while binding; it stays null when no file matched, and
        /// _OnShowing then leaves the selection alone.
        /// </summary>
        ListItem _defaultItem;

        /// <summary>
        /// Null when no row is selected, which is how _SetButtonEnables decides whether Select is
        /// enabled.
        /// </summary>
        public ListItem SelectedItem { get { return LstLogFiles.SelectedItemValue; } }

        public SelectAppLogsForm( IForm owner, String defaultFile )
            : base( owner )
        {
            _defaultFile = defaultFile;
            Construct();
        }

        private void Construct()
        {
            SetFullSizeFrame();
            TitlebarText = "Select iFly Log for Bug Report";

            // The layout runs top to bottom: title bar, 7 pixels, the list, 7 pixels, the button
            // row. The 63 taken off the list height leaves room for that last gap and the buttons.
            Int32 top = _titleBar.Bottom + 7;
            Int32 vMargin = ( Constants.IsCompactLayout ? 5 : 10 );
            Int32 left = vMargin;
            Int32 width = ( Width - ( 2 * vMargin ) );

            LstLogFiles = new ScrollableListBox<ListItem>( this, vMargin, top, width, Height - top - 63 );
            LstLogFiles.SelectedIndexChanged += new Action<ScrollableListBox<ListItem>>( LstFlights_SelectedIndexChanged );
            LstLogFiles.SelectedItemConfirmed += new Action<ScrollableListBox<ListItem>>( LstFlights_SelectedItemConfirmed );
            MainScrollPanel = LstLogFiles;
            // The border panel is one pixel larger than the list frame on each side, so its black
            // outline sits just outside the list. For example, a frame at (10, 40) with width 780
            // gives a panel at (9, 39) with width 782.
            var f = LstLogFiles.Frame;
            Rectangle r = new Rectangle( f.X, f.Y, f.Width, f.Height );
            r.X--;
            r.Y--;
            r.Width = width + 2;
            r.Height += 2;
            iPanel panel = AddControl( new iPanel( r ) );
            panel.BorderPen = iPens.Black;

            top = MainScrollPanel.Bottom + 7;

            Int32 width2 = 110;
            Int32 spacer = 10;

            width2 = 90;
            // Buttons are placed right to left. With Width 800 and a 10-pixel margin, Cancel
            // starts at 800 - 10 - 90 = 700 and Select at 700 - 10 - 90 = 600.
            left = Width - vMargin - width2;
            iButton btnCancel = AddButton( "Cancel", left, top, width2, BtnClose_Click );

            left = btnCancel.Left - spacer - width2;
            BtnSelect = AddButton( "Select", left, top, width2, BtnSelect_Click );

            iControl.SetFontDependencies( btnCancel, BtnSelect );

            _OnConstruct();
        }

        protected override void _OnShown()
        {
            base._OnShown();

            // Any ADS-B recording in progress is closed and cleared as soon as this form appears,
            // and the user is told through the message control.
            if( AdsbDevice.Recorder != null )
            {
                AdsbDevice.Recorder.Close();
                AdsbDevice.Recorder = null;
                CurrentState.App.MessageControl.AddMessage( 10, "ADSB Recording Stopped..." );
            }
        }

        private void BtnSelect_Click( iControl ctrl, Point mouseLoc )
        {
            _HandleLoad();
        }

        private void BtnClose_Click( iControl ctrl, Point mouseLoc )
        {
            this.iDialogResult = iDialogResult.Cancel;
            Close();
        }

        protected override Boolean _OnShowing()
        {
            try
            {
                CurrentState.AppForm.CenterChildForm( this );
                BindList();
                // Returning false here stops the form from showing; the result has already been
                // set to Cancel.
                if( LstLogFiles.Items.Count == 0 )
                {
                    iMessageBox.ShowModal( CurrentState.AppForm, "There are no existing Past Flights to load.", "No Past Flight Found", iMessageBox.Buttons.OK );
                    this.iDialogResult = iDialogResult.Cancel;
                    return false;
                }
                // The list's controls are refreshed before the default row is selected. That row
                // is only applied when BindList matched _defaultFile.
                if( _defaultItem != null )
                {
                    LstLogFiles.RefreshControls();
                    LstLogFiles.SelectedItemValue = _defaultItem;
                }
            }
            catch( Exception ex )
            {
                // A failure is only logged, and the form still goes through base._OnShowing with
                // whatever rows were added.
                Log.ErrorLimited( "SelectAppLogsForm._OnShowing() - exception: {0}", ex );
            }
            return base._OnShowing();
        }

        private void BindList()
        {
            // Old rows are cleared first, so calling this again rebuilds the list instead of
            // appending to it.
            LstLogFiles.ClearControls();
            String dir = Log.LogFolderPath;
            if( Directory.Exists( dir ) == true )
            {
                // Only names starting with log_ or Adsb_ are listed, plus appState.xml and
                // Settings.xml when they exist. Insert positions don't matter, because the whole
                // list is sorted below.
                List<String> files = new List<String>( Directory.GetFiles( dir, "log_*" ) );
                String path = Log.LogFolderPath + "appState.xml";
                if( File.Exists( path ) )
                {
                    files.Insert( 0, path );
                }
                path = Log.LogFolderPath + "Settings.xml";
                if( File.Exists( path ) )
                {
                    files.Insert( 0, path );
                }


                List<String> adsbFiles = new List<String>( Directory.GetFiles( dir, "Adsb_*" ) );
                foreach( String adsbFile in adsbFiles )
                {
                    files.Insert( 0, adsbFile );
                }


                files.Sort();
                // Files are sorted by full path, then walked from the last entry down, so they
                // show in descending order.
                for( Int32 i = ( files.Count - 1 ); i >= 0; i-- )
                {
                    String s = files[i];
                    Boolean isDefault = ( s == _defaultFile );
                    // The log file currently being written, Log.FilePath, is never listed.
                    if( s != Log.FilePath )
                    {
                        try
                        {
                            // The label text starts five characters past the first "Logs" in the
                            // path, which skips that word and the separator after it. If "Logs" is
                            // absent, IndexOf gives -1 and the text starts at index 4.
                            Int32 slashIndex = s.IndexOf( "Logs" );
                            String dString = s.Substring( slashIndex + 5 );
                            FileInfo fi = new FileInfo( s );
                            String sizeString = "";
                            // An empty file gets no size suffix. Under 1024 bytes, bytes are
                            // shown. A 5000-byte file shows 5000 >> 10 = 4 KB. From 100 KB up to 3
                            // MB, tenths of a megabyte are shown: 1,572,864 bytes gives (10 ×
                            // 1,572,864) >> 20 = 15 tenths, shown as 1.5 MB. Above that, whole
                            // megabytes are shown.
                            if( fi.Length > 0 )
                            {
                                if( fi.Length < 1024 )
                                {
                                    sizeString = "  (" + fi.Length.ToString() + " bytes)";
                                }
                                else if( fi.Length < 102400 )
                                {
                                    Int32 kb = (Int32)( fi.Length >> 10 );
                                    sizeString = "  (" + kb.ToString() + " KB)";
                                }
                                else if( fi.Length < ( 3 << 20 ) )
                                {
                                    Decimal mbTenths = ( (Decimal)( (Int32)( ( 10 * fi.Length ) >> 20 ) ) * 0.1m ); // 0.1 MB steps
                                    sizeString = "  (" + mbTenths.ToString( "0.0" ) + " MB)";
                                }
                                else
                                {
                                    Int32 mb = (Int32)( fi.Length >> 20 );
                                    if( mb < 3 )
                                    {
                                        mb = 3;
                                    }
                                    sizeString = "  (" + mb.ToString() + " MB)";
                                }
                            }
                            String item = dString;
                            try
                            {
                                // A 27-character name is read as a timestamp at fixed positions:
                                // characters 4–7 give the year, then 9–10, 12–13, 15–16, 18–19 and
                                // 21–22 give month, day, hour, minute and second. If a Parse or
                                // the DateTime constructor throws, the empty catch keeps the bare
                                // name set above, without the size.
                                if( dString.Length == 27 )
                                {
                                    DateTime dt = new DateTime(
                                        Int32.Parse( dString.Substring( 4, 4 ) ),	// year
                                        Int32.Parse( dString.Substring( 9, 2 ) ),	// month
                                        Int32.Parse( dString.Substring( 12, 2 ) ),	// day
                                        Int32.Parse( dString.Substring( 15, 2 ) ),	// hour
                                        Int32.Parse( dString.Substring( 18, 2 ) ),	// min
                                        Int32.Parse( dString.Substring( 21, 2 ) ) );	// sec
                                    item = dt.ToString( "MMM dd, yyyy", CurrentState.DateTimeFormatter ) + ", " + dt.ToShortTimeString() + sizeString;
                                }
                                else if( dString.EndsWith( ".bin" ) == true )
                                {
                                    item = dString.Replace( ".bin", "" ) + sizeString;
                                }
                                else
                                {
                                    item = dString + sizeString;
                                }
                            }
                            catch { }
                            // The row keeps the full path as its value and the built label as its
                            // text.
                            var lstItem = new ListItem( s, item );
                            if( isDefault )
                            {
                                _defaultItem = lstItem;
                            }

                            LstLogFiles.AddItem( item, lstItem );
                        }
                        catch( Exception ex )
                        {
                            // A failure on one file skips only that file, and the loop goes on
                            // with the rest.
                            Log.Exceptions.Log( "BindList Exception", ex );
                        }
                    }
                }
            }

            // The Select button's state is brought in line with the selection once the rows are
            // rebuilt.
            _SetButtonEnables();
        }
        private void _SetButtonEnables()
        {
            Boolean active = ( SelectedItem != null );
            // The panel is redrawn only when the enabled state actually changes.
            if ( active != BtnSelect.Enabled)
            {
                BtnSelect.Enabled = active;
                DrawnPanel.Draw("Button Enables Toggled");
            }
        }

        private void LstFlights_SelectedItemConfirmed( ScrollableListBox<ListItem> listbox )
        {
            _HandleLoad();
        }

        private void LstFlights_SelectedIndexChanged( ScrollableListBox<ListItem> listbox )
        {
            _SetButtonEnables();
        }

        /// <summary>
        /// Loads the selected row's path with GPS.Track.LoadFlightLog, gives the points to the map,
        /// and turns on historic flight trails.
        /// </summary>
        private void _HandleLoad()
        {
            String path = "";
            try
            {
                GPS.Track track = new GPS.Track();
                // With no row selected, SelectedItemValue is null, so this line throws and control
                // goes to the catch.
                path = LstLogFiles.SelectedItemValue.Item.ToString();
                List<GPS.TrackPoint> tp = track.LoadFlightLog( path );
                CurrentState.AviationMap.SetSavedFlightHistory( tp );
                CurrentState.Settings.ShowHistoricFlightTrails = true;
            }
            catch( Exception ex )
            {
                Log.ErrorLimited( "SelectAppLogsForm.EventHandler() - exception: {0}, {1}", path, ex ); /* Prevent log flooding */
            }
            finally
            {
                // The form closes with OK whether or not loading succeeded; a failure only shows
                // up in the log.
                this.iDialogResult = iDialogResult.OK;
                Close();
            }
        }

        /// <summary>
        /// List row that pairs a value with its display label. ToString returns Text, so the list
        /// box shows the label.
        /// </summary>
        public class ListItem
        {
            public Object Item;
            public String Text;

            public ListItem( Object o, String text )
            {
                Item = o;
                Text = text;
            }
            public override String ToString()
            {
                return Text;

            }
        }
    }
}
