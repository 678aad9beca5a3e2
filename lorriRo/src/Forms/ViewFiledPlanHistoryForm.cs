/*
 * Lists the saved filed-plan records found in the history folder so the user can view them or
 * delete one record or a run of them. The constructor lays out a list box and four buttons, then
 * fills the list, with each item's value being the record's file path and its text a summary built
 * from the file name. Selection changes only toggle the buttons. Confirming an item or pressing
 * View copies the path into _lastSelectedRecordSet, and _OnRecordSetSelected loads that record. A
 * record whose plan is still open can be made the active flight plan. _OnShowing refuses to show
 * the form when the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using lorriRo.Controls;

using Naming = lorriRo.FlightPlan.FiledPlan.Naming;
using Storage = lorriRo.FlightPlan.FiledPlan.Storage;
using Timing = lorriRo.FlightPlan.FiledPlan.Timing;
using iFFPForm = lorriRo.Forms.FlightPlanFilingForm;
using iFPFiled = lorriRo.FlightPlan.FiledPlan;
using iMisc = lorriRo.Utilities;

using Paths = lorriRo.Utilities.Paths;


namespace lorriRo.Forms
{
    /// <summary>
    /// Full-size form whose list items are file paths; ActiveInstance points at it from _OnShowing
    /// until _OnClosed.
    /// </summary>
    internal class ViewFiledPlanHistoryForm : iForm
    {
        public static iPen       ForecolorPen      = new iPen(new iColor(iColors.Black, (Color)iColor.FromGreyscale(200)));
		public static iColor     BackgroundColor   = new iColor(iColors.White, iColors.Black);
        public static ViewFiledPlanHistoryForm ActiveInstance = null;

        lorriRo.Controls.ScrollableListBox<string> ListBox;
        List<string> RecordList = new List<string>();

        protected lorriRo.Controls.iButton BtnDelete;
        protected lorriRo.Controls.iButton BtnDeleteToEnd;
        protected lorriRo.Controls.iButton BtnLoad;
        protected lorriRo.Controls.iButton BtnDone;


        public ViewFiledPlanHistoryForm(IForm owner)
            : base(owner, true)
        {
            OnConstruct();
        }
        /// <summary>
        /// The file path stored as the selected item's value; _UpdateButtons treats null as
        /// "nothing selected".
        /// </summary>
        public string SelectedRecord { get { return ListBox.SelectedItemValue; } }

        protected void OnConstruct()
        {
            SetFullSizeFrame(0);

            int x = 10;
            int left = x;
            int y = 10;
            int buttonWidth = 160;

			// Compact layouts narrower than 700 px use 120 px buttons instead of 160 px.
			if ((Constants.IsCompactLayout) && (Constants.Width < 700))
            {
				buttonWidth = 120;
			}
            // Under 500 px the title drops the "Time Zone: " label and keeps only the UTC offset.
            bool changeText = Width < 500;


            int buttonHeight = iButton.StandardHeight;

            string tzLabel = changeText ? "" : "Time Zone: ";
            TitlebarText = "View Past Flight Records" + " (" + tzLabel + Time.GetTimeZoneUTCOffset() + ")";
            _titleBar.Font = (Constants.IsCompactLayout) ? iFonts.Tahoma16Bold : iFonts.Tahoma18Bold;

            y = _titleBar.Bottom + 5;

            // The list fills everything below the title bar except a strip of 15 px plus one
            // button height, where the button row goes.
            int buttonPanelHeight = 15 + buttonHeight;
            int listBoxHeight = Height - y - buttonPanelHeight;
            ListBox = new lorriRo.Controls.ScrollableListBox<string>(this, 2, y, Width - 4, listBoxHeight);
            ListBox.AllowReConfirmation = true;
            ListBox.SelectedIndexChanged += new Action<lorriRo.Controls.ScrollableListBox<string>>(ListBox_SelectedIndexChanged);
            ListBox.SelectedItemConfirmed += new Action<lorriRo.Controls.ScrollableListBox<string>>(ListBox_SelectedItemConfirmed);
            // The list box becomes the main scroll panel, so later MainScrollPanel.Draw calls
            // repaint the list.
            MainScrollPanel = ListBox;

            //////////////////////////////////////////
            // Bottom buttons
            //
            y = MainScrollPanel.Bottom + 10;
            
            // Delete, Delete to End and View start disabled, and _UpdateButtons enables them once
            // a record is selected.
            BtnDelete = AddButton("Delete", left, y, buttonWidth, BtnDelete_Click);
            BtnDelete.Enabled = false;

            BtnDeleteToEnd = AddButton("Delete\nto End", BtnDelete.Right + 7, y, buttonWidth, BtnDeleteToEnd_Click);
            BtnDeleteToEnd.Enabled = false;

            // View and Close are right-aligned, e.g. Width 800, buttonWidth 160, x 10: View at 800
            // - 2*170 = 460, Close at 460 + 160 + 10 = 630, ending at 790.
            x = Width - 2 * (buttonWidth + x);
            BtnLoad = AddButton("View", x, y, buttonWidth, BtnView_Click);
            BtnLoad.Highlighted = true;
            BtnLoad.Enabled = false;
            
            x = x + buttonWidth + left;
            BtnDone = AddButton("Close", x, y, buttonWidth, BtnDone_Click);
            
            x = x + buttonWidth + 10;

            _PopulateListBox();
            _OnConstruct();
        }
        /// <summary>
        /// Path of the record last confirmed or chosen with View; _OnRecordSetSelected reads it and
        /// both delete handlers clear it.
        /// </summary>
        private string _lastSelectedRecordSet;

        /// <summary>
        /// Confirming an item opens it the same way the View button does.
        /// </summary>
        private void ListBox_SelectedItemConfirmed(ScrollableListBox<string> listbox)
        {
            _lastSelectedRecordSet = SelectedRecord;
            _OnRecordSetSelected();
        }

        private void ListBox_SelectedIndexChanged(lorriRo.Controls.ScrollableListBox<string> listbox)
        {
            _UpdateButtons();
        }
        /// <summary>
        /// All three selection-dependent buttons follow BtnDelete's state, and the panel is redrawn
        /// only when that state actually flips. Exceptions are logged rather than thrown.
        /// </summary>
        private void _UpdateButtons()
        {
            try
            {
                bool enable = (SelectedRecord != null);
                if (enable != BtnDelete.Enabled)
                {
                    BtnDelete.Enabled = enable;
                    BtnDeleteToEnd.Enabled = enable;
                    BtnLoad.Enabled = enable;
                    DrawnPanel.Draw("ItemSelectionChanged");
                }
            }
            catch (Exception e)
            {
                Log.ErrorLimited("ViewFssRecordsForm.EventHandler() - exception: {0}", e);
            }
        }
        /// <summary>
        /// Deletes the selected record and every record listed after it. For example, with items A,
        /// B, C and D and B selected, B, C and D are collected, and the prompt reports '3' with
        /// each display text indented on its own line.
        /// </summary>
        private void BtnDeleteToEnd_Click(iControl ctrl, Point mouseLoc)
        {
            StringBuilder sb = new StringBuilder();
            List<string> filesToDelete = new List<string>();

            bool hitFirstSelected = false;
            foreach (var value in ListBox.Items)
            {
                if (!hitFirstSelected)
                    hitFirstSelected = (value.Value == SelectedRecord);

                if (hitFirstSelected)
                {
                    sb.Append("   ");
                    sb.AppendLine(value.Text);
                    filesToDelete.Add(value.Value);
                }
            }

            iMessageBox.HighlightButtonIndex = 2;
            var answer = iMessageBox.ShowModal(this,
                "Are you sure you want to Delete all '" + filesToDelete.Count + "' of these flight plan records:\n" + sb.ToString(),
                "Delete Flight Plan Records - Confirmation", iMessageBox.Buttons.YesNo, "Delete Records", "Keep Records");

            if (answer == iDialogResult.Yes)
            {
                // Each path is removed from the record list and the list box before its file is
                // deleted, so the on-screen list no longer shows it.
                foreach (var fn in filesToDelete)
                {
                    RecordList.Remove(fn);
                    ListBox.RemoveItem(fn);
                    iMisc.Paths.TryDeleteFile(fn);
                }
                // Clearing the selection lets _UpdateButtons disable the buttons again, and the
                // app is then asked for a device sync upload because stored files changed.
                ListBox.SelectedItemValue = null;
                _lastSelectedRecordSet = null;
                _UpdateButtons();
                MainScrollPanel.Draw("Record Deleted");

				CurrentState.App.RequestDeviceSyncUpload();
            }
        }

        /// <summary>
        /// BtnDelete.Click
        /// </summary>
        private void BtnDelete_Click(iControl ctrl, Point mouseLoc)
        {

            try
            {
                // The item text for the prompt comes from SelectedIndex, and any exception here is
                // logged before anything is deleted.
                var item = ListBox.Items[ListBox.SelectedIndex];
                iMessageBox.HighlightButtonIndex = 2;
                var answer = iMessageBox.ShowModal(this, "Are you sure you want to Delete this flight plan record set:\n\n" + item.Text,
                    "Delete Flight Plan Record - Confirmation", iMessageBox.Buttons.YesNo, "Delete Record", "Keep Record");

                if (answer == iDialogResult.Yes)
                {
                    // The selection is read again after the modal prompt, and nothing is deleted
                    // if it is null by then.
                    var fileToDelete = SelectedRecord;
                    if (fileToDelete != null)
                    {
                        RecordList.Remove(fileToDelete);
                        ListBox.RemoveItem(fileToDelete);
                        iMisc.Paths.TryDeleteFile(fileToDelete);
                        ListBox.SelectedItemValue = null;
                        _lastSelectedRecordSet = null;
                        _UpdateButtons();
                        MainScrollPanel.Draw("Record Deleted");

                        CurrentState.App.RequestDeviceSyncUpload();
                    }
                }
            } catch (Exception e)
            {
                Log.ErrorLimited("ViewFssRecordsForm.EventHandler() - exception: {0}", e);
            }
        }

        /// <summary>
        /// BtnDone.Click
        /// </summary>
        private void BtnDone_Click(iControl ctrl, Point mouseLoc)
        {
            // Reports OK and clears the selection before closing.
            iDialogResult = iDialogResult.OK;
            ListBox.SelectedItemValue = null;
            Close();
        }


        private void BtnView_Click(iControl ctrl, Point mouseLoc)
        {
            _lastSelectedRecordSet = SelectedRecord;
            _OnRecordSetSelected();
        }
		/// <summary>
		/// Loads the chosen record read-only and opens it in the filing form. If the plan is still
		/// open, not too late for amends and has plan data, the user is asked first. Yes makes it
		/// editable, saves it, makes it the current flight plan and closes the current modal form
		/// before the filing form is shown. No returns without showing anything. A record that
		/// fails to load gets an error message and this form closes.
		/// </summary>
		private void _OnRecordSetSelected()
		{
            var fname = _lastSelectedRecordSet;
			if (fname == null)
			{
				return;
			}


			iFPFiled ffp = iFPFiled.Storage.LoadRecord("VFPHF-SelectedFPP-Historic", fname);
			if (ffp != null)
			{
				ffp.IsEditable = false;

				bool isTooLate = ffp.IsTooLateForAmends;
				if (ffp.IsOpen && !isTooLate && ffp.FlightPlanDataString != null)
				{
					// The action named in the prompt depends on the plan: IFR gives 'Cancel', an
					// active VFR plan gives 'Close', and an inactive VFR plan gives 'Activate' or
					// 'Cancel'.
					var paramphrase = "'Cancel'";
					if (ffp.IsVFR)
					{
						paramphrase = (ffp.IsActive) ? "'Close'" : "'Activate' or 'Cancel'";
					}
					var warningmsg = "This Flight Plan is still Open.  Viewing it will make it's Flight Plan the active one shown in iFly, so that you can " + paramphrase + " it online.\n\nWould you like to open this Flight Plan and make it the active plan for iFly?";
					if (iMessageBox.ShowModal(null, warningmsg, "Selected Flight Plan Still Open", iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
					{
						ffp.IsEditable = true;
						ffp.Save("LoadHistoryRecord");
						var myPlan = new FlightPlan(ffp);
						myPlan.SetAssociatedFiledPlan("VFFPHistForm.Selected", ffp);
						CurrentState.FlightPlan = myPlan;
						lorriRo.UI.Instance.CloseCurrentModalForm();
					}
					else
						return;
				}


				iFFPForm.ShowDialogAsync(this, ffp);
			}
			else
			{
				iMessageBox.ShowModal(null,
					"Flight Plan record failed to load.  If this persists, you might consider deleting this record.",
					"Archived Plan Failed to Load", iMessageBox.Buttons.OK);
				Close();
			}
		}

		/// <summary>
		/// Clears the static handle so it does not point at a closed form.
		/// </summary>
		protected override void _OnClosed()
		{
			ActiveInstance = null;
			base._OnClosed();
		}

		/// <summary>
		/// Closes the three competing forms, resets binding and selection, and binds data after the
		/// base showing step. With no records, the notice is queued for the next tick instead of
		/// shown inside this call, the result is set to Cancel, and false is returned so the form
		/// is not shown.
		/// </summary>
		protected override bool _OnShowing()
		{
			ActiveInstance = this;

            CloseCompetingForms(
                SetFlightPlanAltitudesForm.ActiveInstance,
                VerticalFlightPlanForm.ActiveInstance,
                AirspaceCheckForm.ActiveInstance);

			CurrentState.AppForm.CenterAndMaximizeChildForm(this);

            _needsToBindFormData = true;
            _bindFormDataNow = false;
            

            ListBox.SelectedItemValue = null;
            BtnLoad.Enabled = false;

            base._OnShowing();
            BindFormData();
            if (ListBox.Items.Count == 0)
            {
                Platform.Instance.ExecuteOnNextTick(() =>
                {
                    iMessageBox.ShowModal(null, "No Flight Plan Records have been saved yet, and therefore there are none to be loaded.",
                        "No Flight Plan Records Found", iMessageBox.Buttons.OK);
                });
                
                this.iDialogResult = iDialogResult.Cancel;
                return false;
            }
            MainScrollPanel.Draw("ViewFssRecordsForm.Initialize()");
            return true;
		}
		/// <summary>
		/// When showing failed because the list is empty, a second notice is shown over the owner
		/// and the result is set to Cancel.
		/// </summary>
		protected override void OnFailedToShow()
		{
			base.OnFailedToShow();
            if (ListBox.Items.Count == 0)
            {
                iMessageBox.ShowModal(Owner, "There are no Flight Plan records stored on this device yet.", "No Records Found", iMessageBox.Buttons.OK);
                this.iDialogResult = iDialogResult.Cancel;
            }
		}

		/// <summary>
		/// A path ending in ".IFR.xml" is moved to the same name without ".IFR", e.g. "a.IFR.xml"
		/// becomes "a.xml". It returns true so the caller skips the old path on this pass.
		/// </summary>
		public static bool KLUDGE_HandleIFRIFR(string filepath)
		{
			if (filepath.EndsWith(".IFR.xml"))
			{
				string new_name = filepath.Replace(".IFR.xml", ".xml");
                iFPFiled.Storage.MoveFiledPlan(filepath, new_name);
                return true;
			}
			return false;
		}

		/// <summary>
		/// Expires IFR plans first, then lists every *.xml file in the history folder from the last
		/// array entry to the first. Any exception is swallowed, which leaves the list as filled so
		/// far.
		/// </summary>
		private void _PopulateListBox()
		{
            Storage.ExpireIfrPlans();

            ListBox.ClearControls();
			try
			{
				var folder = iFPFiled.Storage.HistoryFolder;
				Paths.EnsureDirectoryExists(folder);
				var files = System.IO.Directory.GetFiles(folder, "*.xml");
				// A "+" marker for PDF briefs is only added when the legacy briefing format is
				// off.
				bool allowPdfBriefs = !CurrentState.Settings.UseLegacyBriefingFormat;
				for (int nn = files.Length - 1; nn >= 0; --nn)
				{
					var filepath = files[nn];

					if (KLUDGE_HandleIFRIFR(filepath))
						continue;

					var forDisplay = _GetDisplayName(filepath, allowPdfBriefs);
					ListBox.AddItem(forDisplay, filepath);
				}
			}
			catch
			{
			}
		}
		/// <summary>
		/// Builds a one-line summary from the six name tokens, or returns "_BadFormat_" when the
		/// name does not split. Any exception is logged and null is returned, which becomes the
		/// item text.
		/// </summary>
		private string _GetDisplayName(string filepath, bool allowPdfBriefs)
		{
			try
			{
				string filename = Paths.GetFileNameFromPath(filepath);
				(string d, string s, string o, string t, string v, string h) tokens;
				if (!Naming.SplitFilenameBase(filename, out tokens))
				{
					return "_BadFormat_";
				}
				Naming.ComposeAutoName(tokens.d, tokens.s, tokens.o, tokens.t, tokens.v, tokens.h);

				// The date token is parsed as UTC and shown in local time.
				var dateStampUTC = Timing.ParseFilenameDateStamp(tokens.d);
				var dateStamp = dateStampUTC.ToLocalTime();

				int speedInt;
				// A speed token that does not parse shows as 0 kts, because TryParse sets 0 on
				// failure.
				int.TryParse(tokens.s, out speedInt);
				var origin = tokens.o.Replace("_", "");
				var dest = tokens.t.Replace("_", "");

				string isIFRstring = null;
				if (filepath.Contains(".IFR."))
				{
					isIFRstring = " (IFR)";
				}

				int fnlen = filename.Length;
				// Takes the segment between the last dot before the 4-character extension and that
				// extension. For example, in "x.y.Foo.xml" (length 11) the search starts at index
				// 6, finds the dot at 3, and gives Substring(4, 3) = "Foo". With no dot, the whole
				// base name is used.
				int lastDot_ini = filename.LastIndexOf('.', fnlen - 5);
				var name = filename.Substring(lastDot_ini + 1, fnlen - lastDot_ini - 5);

				string pdfBmpText = null;
				// Appends "+" when a PDF with the same base name sits beside the XML file.
				if ((allowPdfBriefs) && (Paths.FileExists(filepath.Replace(".xml", ".pdf"))))
				{
					pdfBmpText = "+";
				}
				// Result reads like "time, ORIG-DEST (110 kts) (IFR) : Foo+", with the IFR part
				// and the "+" only when they apply.
				string displayName = $"{Timing.GetDisplayTimeFormat(dateStamp)}, "
					+ $"{origin}-{dest} "
					+ $"({speedInt} kts)"
					+ $"{isIFRstring} : "
					+ $"{name}"
					+ $"{pdfBmpText}";
				return displayName;
			}
			catch (Exception e)
			{
				Log.Error("FssRecord.Construct() - exception: {0}, {1}", filepath, e);
			}
			return null;
		}
	}
}
