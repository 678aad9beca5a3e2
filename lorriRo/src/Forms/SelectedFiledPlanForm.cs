/*
 * Lists saved flight plan records from the recents folder and hands the chosen one to the filing
 * form. _PopulateListBox fills the list when the form is built and again after a delete, newest
 * file first. It colours the active filed plan and the record that matches the current flight
 * plan. _OnShowing registers the form as ActiveInstance, closes competing planning forms, and
 * refuses to show when the list is empty; _OnClosed clears ActiveInstance. Selecting or confirming
 * a row closes this form and opens FlightPlanFilingForm asynchronously with that record.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

using lorriRo.Controls;

namespace lorriRo.Forms
{
    internal class SelectedFiledPlanForm : iForm
    {
        /// <summary>
        /// Set in _OnShowing and cleared in _OnClosed, so other forms can find this one while it is
        /// up.
        /// </summary>
        public static SelectedFiledPlanForm ActiveInstance;

        public SelectedFiledPlanForm( IForm owner )
            : base( owner, true )
        {
            OnConstruct();
        }

        public static iPen       ForecolorPen        = new iPen( new iColor( iColors.Black, iColor.FromGreyscale( 200 ) ) );
        public static iColor     BackgroundColor     = new iColor( iColors.White, iColors.Black );

        private ScrollableListBox<FlightPlan.FiledPlan> ListBox;
        protected iButton BtnLoad;
        protected iButton BtnCancel;
        protected iButton BtnDelete;

        List<String>  RecordList = new List<String>();
        /// <summary>
        /// Base name of the chosen record, stored just before the selection is handed to the filing
        /// form.
        /// </summary>
        String _lastSelectedRecordSet_Basename;

        /// <summary>
        /// Null when nothing is selected. BtnCancel_Click clears the selection, so this is null
        /// after a cancel.
        /// </summary>
        public FlightPlan.FiledPlan SelectedFFP
        {
            get
            {
                return ( ListBox.SelectedItemValue );
            }
        }
        
        protected void OnConstruct()
        {
            SetFullSizeFrame();
            Int32 topMargin  = 10;
            Int32 sideMargin = 10;
            Int32 width      = 160;
            // Narrow compact screens, under 700 pixels wide, get 120-pixel buttons instead of 160.
            if( ( Constants.IsCompactLayout ) && ( Constants.Width < 700 ) )
            {
                width = 120;
            }

            Int32 x = Width - ( 2 * ( sideMargin + width ) );

            Int32 btnRowHeight = iButton.StandardHeight;

            // Below 500 pixels wide, the title drops the "Time Zone: " label and keeps only the
            // UTC offset.
            String TimeZoneDesc = ( Width < 500 )
                ? ""
                : "Time Zone: ";
            TitlebarText = "Select Recent Flight Plan (" + TimeZoneDesc + Time.GetTimeZoneUTCOffset() + ")";
            _titleBar.Font = ( Constants.IsCompactLayout ? iFonts.Tahoma16Bold : iFonts.Tahoma18Bold );

            Int32 top = _titleBar.Bottom + 5;

            // The list fills the space between the title bar and the button row, with 15 pixels
            // left for the gaps around the buttons.
            Int32 height = ( ( Height - top ) - 15 - btnRowHeight );

            // Create the list box...
            {
                ListBox = new ScrollableListBox<FlightPlan.FiledPlan>( this, 2, top, ( Width - 4 ), height );
                ListBox.SelectedIndexChanged += new Action<ScrollableListBox<FlightPlan.FiledPlan>>( ListBox_SelectedIndexChanged );
                ListBox.SelectedItemConfirmed += new Action<ScrollableListBox<FlightPlan.FiledPlan>>( ListBox_SelectedItemConfirmed );

                MainScrollPanel = ListBox;
            }

            // Create the buttons...
            {
                top = MainScrollPanel.Bottom + 10;
                // Delete sits at the left edge and stays disabled until a selected record allows
                // it.
                BtnDelete = AddButton( "Delete", sideMargin, top, 100, BtnDelete_Click );
                BtnDelete.Enabled = false;

                // Select and Close sit at the right. With Width 800 and a button width of 160, x =
                // 800 - 2 × 170 = 460, so Select spans 460–620 and Close spans 630–790.
                x = ( Width - ( 2 * ( sideMargin + width ) ) );
                BtnLoad = AddButton( "Select", x, top, width, BtnSelect_Click );
                BtnLoad.Highlighted = true;
                BtnLoad.Enabled = false;

                x += width + sideMargin;
                BtnCancel = AddButton( "Close", x, top, width, BtnCancel_Click );
                x += ( width + 10 );
            }

            _PopulateListBox();

            _OnConstruct();
        }

        private void ListBox_SelectedItemConfirmed( ScrollableListBox<FlightPlan.FiledPlan> listBox )
        {
            _lastSelectedRecordSet_Basename = SelectedFFP.FilenameBase;
            _OnRecordSetSelected();
        }

        private void ListBox_SelectedIndexChanged( ScrollableListBox<FlightPlan.FiledPlan> listbox )
        {
            try
            {
                // Delete is enabled only for plans that were never filed. It is highlighted for
                // plans past their arrival-time expiry that aren't active. With no selection, both
                // of Delete's states are left as they were.
                Boolean active = ( SelectedFFP != null );
                if ( active )
                {
                    FlightPlan.FiledPlan ffp = SelectedFFP;
                    BtnDelete.Enabled = ffp.WasNeverFiled;
                    BtnDelete.Highlighted = ffp.IsBeyondArrivalTimeExpiration_AndNotActive;
                }

                // Select's enabled and highlighted states change together, and only when the
                // selection state flips.
                if ( active != BtnLoad.Enabled )
                {
                    BtnLoad.Enabled = active;
                    BtnLoad.Highlighted = active;
                }

                DrawnPanel.Draw("ItemSelectionChanged");
            }
            catch( Exception ex )
            {
                Log.ErrorLimited("ViewFssRecordsForm.EventHandler() - exception: {0}", ex);
            }
        }

        private void BtnDelete_Click( iControl ctrl, Point mouseLoc )
        {
            // After a delete, the form data is rebound and the list is rebuilt from the folder
            // before the form refreshes.
            _OnDelete();
            BindFormData();
            _PopulateListBox();
            Refresh();
        }
        private void _OnDelete()
        {
            try
            {
                // A failed delete is only logged; the click handler still rebuilds the list.
                FlightPlan.FiledPlan.Storage.DeleteFiledPlan( SelectedFFP.Filepath );
            }
            catch( Exception ex )
            {
                Log.Error( "FilePlan.OnDelete() - failed: {0}, {1}", SelectedFFP, ex );
            }
        }

        private void BtnFileNew_Click( iControl ctrl, Point mouseLoc )
        {
            Close();
            FlightPlanForm.OpenFilingForm( this, SelectedFFP );
        }

        private void BtnCancel_Click( iControl ctrl, Point mouseLoc )
        {
            // Clearing the selection makes SelectedFFP null for any caller that reads it after a
            // cancel.
            iDialogResult = iDialogResult.Cancel;
            ListBox.SelectedItemValue = null;
            Close();
        }

        private void BtnSelect_Click( iControl ctrl, Point mouseLoc )
        {
            iDialogResult = iDialogResult.Cancel;	// Since this is handled by the async handler
            _lastSelectedRecordSet_Basename = SelectedFFP.FilenameBase;
            _OnRecordSetSelected();
        }

        private void _OnRecordSetSelected()
        {
            // Clears the list's remembered confirmation, closes this form, and then opens the
            // filing form with SelectedFFP.
            ListBox.LastConfirmedItem = null;
            Close();
            FlightPlanFilingForm.ShowDialogAsync( null, SelectedFFP );
        }

        protected override void _OnClosed()
        {
            ActiveInstance = null;
            base._OnClosed();
        }
        protected override bool _OnShowing()
        {
            ActiveInstance = this;
            // ActiveInstance is set before the competing planning forms are closed.
            CloseCompetingForms( SetFlightPlanAltitudesForm.ActiveInstance,
                VerticalFlightPlanForm.ActiveInstance,
                AirspaceCheckForm.ActiveInstance );

            CurrentState.AppForm.CenterAndMaximizeChildForm( this );

            _needsToBindFormData = true;
            _bindFormDataNow = false;
            // Selection, Select and Delete are reset every time the form is shown, before the data
            // is bound.
            ListBox.SelectedItemValue = null;
            BtnLoad.Enabled = false;
            BtnDelete.Enabled = false;

            base._OnShowing();
            BindFormData();
            // An empty list cancels the show. The explanatory message is posted for the next tick
            // instead of being shown inside this call.
            if( ListBox.Items.Count == 0 )
            {
                Platform.Instance.ExecuteOnNextTick(delegate ()
                {
                    iMessageBox.ShowModal(null, "No Flight Plan Records have been saved yet, and therefore there are none to be loaded.", "No Flight Plan Records Found", iMessageBox.Buttons.OK);
                });

                iDialogResult = iDialogResult.Cancel;
                return false;
            }

            MainScrollPanel.Draw("ViewFssRecordsForm.Initialize()");
            return true;
        }
        protected override void OnFailedToShow()
        {
            base.OnFailedToShow();
            // When showing failed and the list is empty, a message is shown parented to the owner
            // form.
            if (ListBox.Items.Count == 0)
            {
                iMessageBox.ShowModal(this.Owner, "There are no Flight Plan records stored on this device yet.", "No Records Found", iMessageBox.Buttons.OK);
                iDialogResult = iDialogResult.Cancel;
            }
        }

        /// <summary>
        /// Labels already used during one build of the list. The set is static, so all instances
        /// share it, and it is cleared at the start of each build.
        /// </summary>
        static HashSet<String> s_dispNames = new HashSet<string>();
        static StyleModifier _matchFfpStyle = new StyleModifier()
        {
            BackgroundBrush = iBrush.Create( iColors.Green_LightestPaler, iColors.Green_Darker )
        };
        static StyleModifier _activeFfpStyle = new StyleModifier()
        {
            BackgroundBrush = iBrush.Create( iColors.Orange, iColors.Orange_Dark )
        };
        /// <summary>
        /// Recomputed on each build from the current flight plan's associated filed plan; false
        /// when there is no associated plan.
        /// </summary>
        bool _isAmendmentNeeded;
        /// <summary>
        /// Rebuilds the list newest first by walking the files from the end. Expired IFR plans are
        /// handled before the folder is read. Any exception leaves a partly filled list and is
        /// logged.
        /// </summary>
        private void _PopulateListBox()
        {
            FlightPlan.FiledPlan.Storage.ExpireIfrPlans();
            ListBox.ClearControls();
            try
            {
                String path = FlightPlan.FiledPlan.Storage.RecentFolder;
                // The folder is created if it is missing, so Directory.GetFiles has a folder to
                // read.
                Utilities.Paths.EnsureDirectoryExists( path );
                String[] files = Directory.GetFiles( path, "*.xml" );

                String sCompat;
                // Path that the current flight plan would have in the recents folder; rows at that
                // path get the green style. The sCompat string from the same call is passed to
                // CheckCompatibility for each record.
                String currentPath = FlightPlan.FiledPlan.Naming.GetFilepathInRecents( CurrentState.FlightPlan, out sCompat, null );

                FlightPlan.FiledPlan.ActiveFiled.EnsurePathOrNull();

                // Below 550 pixels wide, the briefing mark shrinks to "+" and the state tag is
                // written in lower case.
                Boolean compactLayout = ( Constants.Width < 550 );
                String AmendString = ( compactLayout ? "+" : "(Brief)" );

                s_dispNames.Clear();
                var assocFFP = CurrentState.FlightPlan.AssociatedFiledPlan;
                // A missing associated plan counts as needing no amendment.
                _isAmendmentNeeded = ( assocFFP?.IsAmendNeeded() ?? false );
                String assocFFP_lastData = assocFFP?.LastFFPDataString;
                for( Int32 i = ( files.Length - 1 ); i >= 0; i-- )
                {
                    String sFullPath = files[i];
                    FlightPlan.FiledPlan ffp = FlightPlan.FiledPlan.Storage.LoadRecord( "ListingRecentFFPs", sFullPath );

                    // Archived records found here are moved to history, logged, and left out of
                    // the list.
                    if( ffp.IsArchived )
                    {
                        ffp.MoveToHistory( sFullPath );
                        Log.CodingError( "SFPF-PopulateListBox() - found FFP that should have already been Archived to History: {0}", ffp );
                        continue;
                    }

                    FlightPlan.FiledPlan.CheckCompatibility( sCompat, ffp.FilenameBase );
                    String brief = ffp.HasBriefing ? AmendString : "";
                    String timeString = FlightPlan.FiledPlan.Timing.GetDisplayTimeFormat( ffp.DepartureTimeLocal );
                    String IfrLabel = ( ffp.IsIFR ? " (IFR)" : "" );
                    // Never-filed plans get no state tag; every other plan gets its state in
                    // brackets followed by a space.
                    String sState = ( ffp.WasNeverFiled ? "" : ( compactLayout ? "[" + ffp.State.ToString().ToLower() + "] " : "[" + ffp.State.ToString().ToUpper() + "] " ) );
                    String name = $"{sState}{timeString}, {ffp.DeparturePoint}-{ffp.Destination} {IfrLabel}{brief}";
                    // A repeated label gets the airspeed in knots inserted before the IFR mark.
                    // Only the plain label is recorded in s_dispNames.
                    if ( s_dispNames.Contains( name ) )
                    {
                        name = $"{sState}{timeString}, {ffp.DeparturePoint}-{ffp.Destination} ({ffp.AirspeedKnots} kts) {IfrLabel}{brief}";
                    }
                    else
                    {
                        s_dispNames.Add(name);
                    }

                    // Style precedence: the active filed plan (orange) wins over a match to the
                    // current flight plan (green), which wins over the amendment check.
                    if ( sFullPath == FlightPlan.FiledPlan.ActiveFiled.Path )
                    {
                        ListBox.AddItem( name, ffp, _activeFfpStyle );
                    }
                    else if ( sFullPath == currentPath )
                    {
                        ListBox.AddItem( name, ffp, _matchFfpStyle );
                    }
                    else if ( _isAmendmentNeeded  &&  assocFFP_lastData != null  &&  ffp.LastFFPDataString == assocFFP_lastData )
                    {
                        Log.CodingError( "Shouldn't allow user to see this form if Amendment is pending.." );
                        continue;
                    }
                    else
                    {
                        ListBox.AddItem(name, ffp);
                    }
                }
            }
            catch( Exception ex )
            {
                Log.Error( "SFPF-PopulateListBox() - failed while building list: {0}", ex );
            }
        }
    }
}
