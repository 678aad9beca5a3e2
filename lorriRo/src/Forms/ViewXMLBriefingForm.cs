/*
 * Shows a filed plan's XML briefing as a list of sections. Picking a section opens it modally in a
 * section form, after which the selection is cleared. The title shows whether the briefing is
 * invalid or expired, its age and its creation time. Refresh fetches a new briefing for the same
 * filed plan and rebuilds the list. Sections with text are listed first and empty ones after, in a
 * plainer style.
 */
using System;
using System.Drawing;
using lorriRo.Controls;

using Timing = lorriRo.FlightPlan.FiledPlan.Timing;


namespace lorriRo.Forms
{
	internal class ViewXMLBriefingForm : iForm
	{
        public const bool UseViewOptionsForm = true;
		public static iPen ForecolorPen = new iPen(new iColor(iColors.Black, (Color)iColor.FromGreyscale(200)));
		public static iColor BackgroundColor = new iColor(iColors.White, iColors.Black);

        FlightPlan.FiledPlan _filedPlan = null;

		Controls.ScrollableListBox<FlightPlan.Briefing.Section> ListBox;

        private lorriRo.Controls.iButton BtnRefresh;
        private lorriRo.Controls.iButton BtnOptions;
        private lorriRo.Controls.iButton BtnDone;


        public ViewXMLBriefingForm(IForm owner, FlightPlan.FiledPlan ffp)
			: base(owner, true)
		{
            _filedPlan = ffp;
			OnConstruct();
		}
		public FlightPlan.Briefing.Section SelectedSection { get { return ListBox.SelectedItemValue; } }

        bool _isNarrowScreen;
        /// <summary>
        /// The briefing counts as expired when the plan is past its arrival expiration and not
        /// active, or arrival is at least 30 minutes past. INVALID takes precedence over Expired.
        /// Ages of 10 hours or more are rounded to whole hours, e.g. 10.4 h shows as 10 h.
        /// </summary>
        void _SetTitleBarText()
        {
            var tilArrival = _filedPlan.GetTimeTilArrival();
            bool hasNotExpired = (!(_filedPlan.IsBeyondArrivalTimeExpiration_AndNotActive)) && (tilArrival.TotalMinutes > -30);

            var hasValidBrief = _filedPlan.HasValidXMLBriefing;
            string txt = "Briefing";
            if (!hasValidBrief)
            {
                txt += "(INVALID)";
            }
            else if (!hasNotExpired)
            {
                txt += "(Expired)";
            }

            DateTime briefTimeUtc = _filedPlan.XMLBriefing.TimeStampUTC.ToLocalTime();
            Time age = Time.FromMilliseconds((long)_filedPlan.XMLBriefing.GetAge().TotalMilliseconds);
            if (age.ToHours() >= 10)
            {
                age = Time.FromHours(Math.Round(age.ToHours()));
            }
            string brieftxt = (" (" + Timing.GetDisplayDurationFormat(age.Milliseconds) + " old)");

            // On narrow screens the creation time goes on a second line, which is why OnConstruct
            // doubles the title bar height there.
            string sep = _isNarrowScreen ? "\n   " : "  ";
            string briefCreated = "[" + Timing.GetDisplayTimeFormat(briefTimeUtc) + "]";
			_titleBar.Text = txt + brieftxt + sep + briefCreated;
		}

		protected void OnConstruct()
		{
			SetFullSizeFrame(0);

            // Screens under 760 px wide count as narrow.
            _isNarrowScreen = Constants.Width < 760;

			var tilArrival = _filedPlan.GetTimeTilArrival();
			// Refresh is only enabled while the plan is not expired, not completed, and arrival is
			// less than 30 minutes past.
			bool hasNotExpired_AndNotCompleted = (!(_filedPlan.IsBeyondArrivalTimeExpiration_AndNotActive))
                && (!(_filedPlan.IsCompleted))
                && (tilArrival.TotalMinutes > -30);

            var hasValidBrief = _filedPlan.HasValidXMLBriefing;

			int x = 10;
			int y = 10;
			int buttonWidth = 160;

			if ((Constants.IsCompactLayout) && (Constants.Width < 700))
			{
				buttonWidth = 120;
			}
			int buttonHeight = iButton.StandardHeight;

			TitlebarText = "Briefing";
            if (_isNarrowScreen)
            {
                _titleBar.Height *= 2;
            }
			_titleBar.Font = (Constants.IsCompactLayout) ? iFonts.Tahoma16Bold : iFonts.Tahoma18Bold;

            _SetTitleBarText();

			y = _titleBar.Bottom + 5;

			int buttonPanelHeight = 15 + buttonHeight;
			int listBoxHeight = Height - y - buttonPanelHeight;
            ListBox = new lorriRo.Controls.ScrollableListBox<FlightPlan.Briefing.Section>(this, 2, y, Width - 4, listBoxHeight);
			ListBox.SelectedIndexChanged += new Action<lorriRo.Controls.ScrollableListBox<FlightPlan.Briefing.Section>>(ListBox_SelectedIndexChanged);
			MainScrollPanel = ListBox;

//Bottom buttons
			y = MainScrollPanel.Bottom + 8;

            x = 10;

            int numButtons = 2;
            // Two equal buttons share the width, e.g. Width 800 gives (790 / 2) - 10 = 385, so
            // Refresh spans 10 to 395 and Close Briefing 405 to 790.
            buttonWidth = ((Width - 10) / numButtons) - 10;
            BtnRefresh = AddButton("Refresh", x, y, buttonWidth, BtnRefresh_Click);
            BtnRefresh.Enabled = hasNotExpired_AndNotCompleted;
            
            var nextX = BtnRefresh.Right + 10;
            BtnDone = AddButton("Close Briefing", nextX, y, buttonWidth, BtnDone_Click);
            
            // Refresh is highlighted unless the plan is expired or completed, is active while in
            // flight, or already has a valid briefing under 45 minutes old. Close Briefing takes
            // the highlight otherwise, so exactly one of the two is highlighted.
            bool highlightRefresh = true;
            if ((!hasNotExpired_AndNotCompleted) || ((_filedPlan.IsActive) && (FlightPhaseManager.Instance.IsInFlight)))
            {
                highlightRefresh = false;
            }
            bool goodAgeToRefresh = _filedPlan.XMLBriefing.GetAge().TotalMinutes < 45;
            if (hasValidBrief && goodAgeToRefresh)
                highlightRefresh = false;
            BtnRefresh.Highlighted = highlightRefresh;
            BtnDone.Highlighted = !highlightRefresh;
            
            _PopulateListBox();
			_OnConstruct();
		}

		/// <summary>
		/// A selection opens the section straight away, with no confirm step. A null selection,
		/// such as after the list is reset, is ignored.
		/// </summary>
		private void ListBox_SelectedIndexChanged(lorriRo.Controls.ScrollableListBox<FlightPlan.Briefing.Section> listbox)
		{
			try
			{
                var section = this.SelectedSection;
                if (section != null)
                {
                    _lastSelectedSection = section;

                    _OnRecordSetSelected();
                }
			}
			catch (Exception e)
			{
				Log.ErrorLimited("ViewFssRecordsForm.EventHandler() - exception: {0}", e);
			}
		}

		/// <summary>
		/// Replaces the list with a placeholder item whose value is null, scrolled to the top and
		/// drawn. After a 40 ms pause it fetches the briefing, then refreshes the title, moves the
		/// highlight to Close Briefing and repopulates from the plan's briefing.
		/// </summary>
		private void BtnRefresh_Click(iControl ctrl, Point mouseLoc)
		{
			ListBox.ClearControls();
			ListBox.AddItem("Updating Brief, please wait ...", null);
			ListBox.PresentationNeedsRefreshed = true;
			ListBox.ScrollY = 0;
			ListBox.Draw("BriefingRefreshing");
            Utilities.ThreadSleep(40);
			lorriRo.FlightPlan.Filing.GetBriefing(this, _filedPlan);
            _SetTitleBarText();
            BtnRefresh.Highlighted = false;
            BtnDone.Highlighted = true;
			_PopulateListBox();
			ListBox.Draw("BriefingRefreshed");
			DrawnPanel.Draw("BriefingRefreshed");
		}


		private void BtnDone_Click(iControl ctrl, Point mouseLoc)
		{
            _OkClose();
		}

        private void _OkClose()
        {
            iDialogResult = iDialogResult.OK;
            ListBox.SelectedItemValue = null;
            Close();
        }

        private FlightPlan.Briefing.Section _lastSelectedSection;

		/// <summary>
		/// ShowDialog blocks until the section form closes. The index and value are then reset so
		/// that picking the same section again registers as a change.
		/// </summary>
		private void _OnRecordSetSelected()
		{
            var section = _lastSelectedSection;
			if (section == null)
			{
				return;
			}

            var form = new ViewXMLBriefingSectionForm(this, section);
            form.ShowDialog();
            ListBox.SelectedIndex = -1;
            ListBox.SelectedItemValue = null;
            ListBox.Draw("SectionFormClosed");
		}

		/// <summary>
		/// Follows the same showing sequence as the other record forms. An empty section list
		/// queues a notice for the next tick, sets Cancel and returns false so the form is not
		/// shown.
		/// </summary>
		protected override bool _OnShowing()
		{
            CloseCompetingForms(
                SetFlightPlanAltitudesForm.ActiveInstance,
                VerticalFlightPlanForm.ActiveInstance,
                AirspaceCheckForm.ActiveInstance);

			CurrentState.AppForm.CenterAndMaximizeChildForm(this);

			// Defer binding form data until after it's shown
            _needsToBindFormData = true;
            _bindFormDataNow = false;
            
            ListBox.SelectedItemValue = null;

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
        /// Shared style giving empty sections a smaller, non-bold font than the bold list font set
        /// in _PopulateListBox.
        /// </summary>
        private static lorriRo.Controls.StyleModifier s_DisabledStyle = new lorriRo.Controls.StyleModifier {
            Font = Constants.IsCompactLayout ? iFonts.Tahoma14 : iFonts.Tahoma16,
        };
		/// <summary>
		/// Makes two passes over the sections so that those with text come first, keeping their
		/// order within each group. Any exception, such as from a null briefing or section list, is
		/// swallowed and leaves the list as filled so far.
		/// </summary>
		private void _PopulateListBox()
		{
			ListBox.ClearControls();
			ListBox.Font = (Constants.IsCompactLayout) ? iFonts.Tahoma14Bold : iFonts.Tahoma16Bold;
			var briefing = _filedPlan.XMLBriefing;
			try
			{
                foreach(var section in briefing.Sections)
                {
                    if (!(string.IsNullOrEmpty(section.Text)))
                    {
                        ListBox.AddItem(section.Caption, section);
                    }
                }
                foreach (var section in briefing.Sections)
                {
                    if (string.IsNullOrEmpty(section.Text))
                    {
                        var item = ListBox.AddItem(section.Caption, section);
                        item.Style = s_DisabledStyle;
                    }
                }
			}
			catch
			{
			}
		}
	}
}
