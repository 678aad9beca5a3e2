/*
 * Shows a dialog for choosing how a filed flight plan's briefing is fetched, then lets the user
 * get, refresh or view that briefing. ShowDialog loads the plan's saved PDF briefing options into
 * the shared current options, checks the aircraft ID and builds the form. OnConstruct lays out a
 * header row, a scroll panel filled according to the chosen format, and a bottom button row whose
 * size depends on screen width and on whether an existing briefing can be shown. PDF options are
 * copied into form fields by LoadFormFromCurrentOptions and edited through popups and checkboxes.
 * They are written back by SaveFormToCurrentOptions before a briefing request or an OK close, and
 * _OnClosed copies the current options into the plan's PDF briefing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using lorriRo.Controls;


namespace lorriRo.Forms
{
	//=================================================================================
	internal class BriefingOptionsForm : iForm
	{
		/// <summary>
		/// These strings serve as button text, popup item text and popup tags;
		/// BriefingFormat_SetValue compares the tag against them, so renaming one changes both the
		/// label and the match.
		/// </summary>
		const string PDF_Str  = "PDF";
		const string InApp_Str = "Text";
		//---------------------------------------------------------------------------------
		iButton _btnBriefFormat;
		/// <summary>
		/// Header button showing the departure time; _OnDepartureTimeSetLocal rewrites its text
		/// after the user picks a new time.
		/// </summary>
		iButton _btnDepartTime;
		/// <summary>
		/// Shows the departure and destination joined by a dash, from GetFPDesc.
		/// </summary>
		iLabel  _lblFPName;

		iButton _btnGoFPFF;
		//---------------------------------------------------------------------------------
		const string TitleBaseStr = "Briefing Options";

		/// <summary>
		/// The plan being briefed; layout decisions, button texts and the briefing request all
		/// query it.
		/// </summary>
		FlightPlan.FiledPlan _filedPlan;

		static Action<bool?> _callback;
		//---------------------------------------------------------------------------------
		bool _isNarrowScreen;

		ScrollableListBox<object>  ListBox;
		iButton                    BtnRefresh;
		/// <summary>
		/// Stays null when no similar briefing existed at construction; _ConfigBtnsText and
		/// _GetBriefing test for null to learn which bottom row was built.
		/// </summary>
		iButton                    BtnShowBriefing;
		iButton                    BtnDone;

		//--------------------------------------------------------------
		iPanel _routePanel;
		/// <summary>
		/// These exist only after FillRoutePanel has run in PDF mode; the popup setters that update
		/// their text assume that.
		/// </summary>
		iButton   _corridorButton;
		iButton   _windsAloftButton;

		iPanel _filtersPanel;
		//---------------------------------------------------------------------------------
		static FlightPlan.BriefingOptions CurrentOpts
		{
			// The options object is shared through FlightPlan.BriefingOptions.Current, and
			// ShowDialog may replace it. Each read therefore sees whatever instance is current at
			// that moment.
			get { return FlightPlan.BriefingOptions.Current; }
		}

		static int _Leg
		{
			// Every briefing request from this form asks for leg 1.
			get { return 1; }
		}

		static bool AsPDF
		{
			// The format choice lives on FlightPlan.Filing, so it outlasts this form;
			// FillMainScrollPanel branches on it.
			get { return FlightPlan.Filing.AsPDF; }
			set { FlightPlan.Filing.AsPDF = value; }
		}
		//---------------------------------------------------------------------------------
		BriefingOptionsForm(IForm owner, FlightPlan.FiledPlan ffp) : base(owner)
		{
			// The plan must be set before OnConstruct, because the layout reads its briefing
			// state.
			_filedPlan = ffp;
			OnConstruct();
		}

		//---------------------------------------------------------------------------------
		public static void ShowDialog(FlightPlan.FiledPlan ffp, int leg = 1)
		{
			// A plan with an earlier PDF briefing restores that briefing's options as the current
			// ones. Otherwise the options left from earlier use stay current.
			if (ffp.PDFBriefing != null)
			{
				FlightPlan.BriefingOptions.Current = ffp.PDFBriefing.Options;
			}
			string aircraftID;
			// Without a valid aircraft ID no form is shown. Otherwise the validated ID is written
			// to the plan before construction.
			if (!FlightPlan.FiledPlan.Aircraft.HasValidAircraftIDForBriefing(ffp, out aircraftID))
				return;

			ffp.AircraftID = aircraftID;

			var form = new BriefingOptionsForm(null, ffp);
			form.ShowDialog();
			
		}

		//---------------------------------------------------------------------------------
		protected void OnConstruct()
		{
			// Layout runs top to bottom with y tracking the next free row: title, format and
			// departure row, scroll panel, then bottom buttons.
			SetFullSizeFrame();

			const int leftMargin = 10;
			const int rightMargin = 10;
			const int topMargin = 10;

			// Below 760 pixels, "File New Plan" moves from the bottom row to the header row, and
			// the bottom row has one button fewer.
			_isNarrowScreen = Constants.Width < 760;

			//-------------------------------------------------------------
			string reasonCannotBrief;

			bool cannotBrief = _filedPlan.IsUnableToGetBrief(out reasonCannotBrief);
			bool hasValidBrief = _filedPlan.HasValidBriefing;
			// Decides whether a "View" button is created at all.
			bool canShowExisting = _filedPlan.CheckIfBriefingSimilarEnough();

			int leftIndent = leftMargin;
			
			int x = leftIndent;
			int y = topMargin;
			int bw = 160;
			if (Constants.IsCompactLayout && Constants.Width < 700)
			{
				bw = 120;
			}
			int h0 = iButton.StandardHeight;

			// Title, background --
			TitlebarText = TitleBaseStr;
			_titleBar.Font = Constants.IsCompactLayout? iFonts.Tahoma16Bold : iFonts.Tahoma18Bold;
			_SetTitleBarText();

			y = _titleBar.Bottom + 5;
			
			// Properties and GO buttons
			(_btnBriefFormat, _btnDepartTime, _lblFPName) = AddFormatLabelAndButton(rightMargin, x, y);
			y = _lblFPName.Bottom + 7;
			
			// Common Panel, for filters, preferences, etc.
		

			const int _ButtonHeightDiff = 12;
			// Reserves space for the bottom row: the standard height, 8 pixels above and below,
			// plus the 12 pixels added to each bottom button. For a 40-pixel standard height this
			// is 68 pixels.
			int buttonHeight = iButton.StandardHeight + 2*8 + _ButtonHeightDiff;
			int mainHeight = Height - y - buttonHeight;
			// Leaves a 2-pixel inset on each side.
			int mainWidth = Width - 2 - 2;
			MainScrollPanel = new ScrollablePanel(this, 2, y, mainWidth, mainHeight);

			FillMainScrollPanel();

			// Buttons --

			y = MainScrollPanel.Bottom + 8;

			x = leftMargin;
			// Refresh and Close are always present; View is added when a similar briefing exists,
			// and File New Plan on wide screens. That gives 2 to 4 buttons.
			int numButtons = (canShowExisting? 3 : 2);
			if (!_isNarrowScreen)
			{
				++numButtons;
			}
			// Splits the width into equal buttons separated by leftMargin. For Width 800 and 4
			// buttons: 790/4 = 197, minus 10, gives 187 pixels each.
			bw = (Width - leftMargin)/numButtons - leftMargin;

			if (canShowExisting)
			{
				// The placeholder text is replaced by _ConfigBtnsText below. The lambda captures
				// hasValidBrief as it was at construction.
				BtnShowBriefing = AddButton("(set by _ConfigBtnRefreshText)", x, y, bw, (ctrl, mouseLoc) => BtnShow_Click(ctrl, mouseLoc, hasValidBrief));
				BtnShowBriefing.Enabled = true;
				BtnShowBriefing.Height += _ButtonHeightDiff;
				x = BtnShowBriefing.Right +topMargin;
			}

			BtnRefresh = AddButton("(set by _ConfigBtnRefreshText)", x, y, bw, BtnRefresh_Click);
			// Called only after both BtnShowBriefing and BtnRefresh exist, because it sets the
			// text of each.
			_ConfigBtnsText();
			BtnRefresh.Height += _ButtonHeightDiff;

			x = BtnRefresh.Right + leftMargin;

			if (!_isNarrowScreen)
			{
				var btnFFP = AddButton("File New Plan", x, y, bw, btnFiledPlan_Click);
				btnFFP.Height += _ButtonHeightDiff;
				_ConfigureGoFPFFButton(btnFFP);
				x = btnFFP.Right + leftMargin;
			}

			BtnDone = AddButton("Close", x, y, bw, BtnDone_Click);
			BtnDone.Height += _ButtonHeightDiff;

			// Exactly one of Refresh, View or Close is highlighted. Refresh is the default, but
			// not when the plan cannot be briefed or is active while in flight. A similar existing
			// briefing overrides both rules: View when it is under 90 minutes old, Refresh
			// otherwise. So a 120-minute-old briefing highlights Refresh even when cannotBrief is
			// true.
			bool highlightRefresh = true;
			bool highlightShowExisting = false;
			if (cannotBrief || (_filedPlan.IsActive && FlightPhaseManager.Instance.IsInFlight))
			{
				highlightRefresh = false;
			}
			if (canShowExisting)
			{
				double ageMinutes      = _filedPlan.Briefing.GetAge().TotalMinutes;
				highlightShowExisting  = ageMinutes < 90;
				highlightRefresh       = !highlightShowExisting;
			}
			
			if (highlightRefresh)
			{
				BtnRefresh.Highlighted = true;
			}
			else if (highlightShowExisting)
			{
				BtnShowBriefing.Highlighted = true;
			}
			else
			{
				BtnDone.Highlighted = true;
			}

			_OnConstruct();
		}

		//-------------------------------------------------------------
		bool _CanShowBriefing()
		{
			return _filedPlan.CheckIfBriefingSimilarEnough();
		}
		//-------------------------------------------------------------
		(iButton, iButton, iLabel) AddFormatLabelAndButton(int rightMargin, int x, int y)
		{
			// Lays out "Format:" and "Depart:" label/button pairs in one row. With x = 10: format
			// label 10–85, format button 85–165, a 15-pixel gap, depart label 180–260, depart
			// button 260–475.
			int iLblFormatW  = 75;
			int iBtnFormatW  = 80;
			int formatSpace  = 0;
			int yPad      = 15;
			int lblDepartW   = 80;
			int btnDepartW   = 215;

			int lblFormatX = x;
			int btnFormatX = lblFormatX + iLblFormatW + formatSpace;

			int lblDepartX = btnFormatX + iBtnFormatW + yPad;
			int btnDepartX = lblDepartX + lblDepartW + formatSpace;

			int height = iButton.StandardHeight;
			
			var r = new Rectangle(x:lblFormatX, y:y, width:iLblFormatW, height:height);

			AddControl(new iLabel("Format:", r, style:LabelStyle){ IsTextRightAligned = true});

			var btnFormat = AddButton(GetFormatButtonText(), btnFormatX, y, iBtnFormatW, BtnFormat_Click);

			r.X = lblDepartX;
			r.Width = lblDepartW;
			AddControl(new iLabel("Depart:", r, style:LabelStyle){ IsTextRightAligned = true});

			r.X = btnDepartX;
			r.Width = btnDepartW;
			var btnDepart = AddButton(GetDepartureText(), btnDepartX, y, btnDepartW, BtnDepartureTime_Click);

			bool isNarrow = _isNarrowScreen;
			// On wide screens the route label starts 10 pixels right of the departure button and
			// runs to 5 pixels from the form edge. On narrow screens it drops to the next row at
			// the left margin. With x = 10 it ends 10 pixels before the departure button's left
			// edge: 260 - 10 - 10 = 240 wide.
			x = isNarrow ? lblFormatX : btnDepart.Right + 10;
			y = isNarrow ? btnDepart.Bottom + 7 : y;

			int fpLabelW = isNarrow ? btnDepart.Left - 10 - lblFormatX : Width - x - 5;
			var lblFP = AddControl(new iLabel(GetFPDesc(), new Rectangle(x, y, fpLabelW, height), 0, iFonts.Tahoma14Bold));

			if (_isNarrowScreen)
			{
				// On narrow screens this button sits under the departure button at the same width.
				var btnFFP = AddButton("File New Plan", btnDepart.Left, y, btnDepart.Width, btnFiledPlan_Click);
				_ConfigureGoFPFFButton(btnFFP);
			}

			return (btnFormat, btnDepart, lblFP);
		}


		
		//-------------------------------------------------------------
		void _ConfigureGoFPFFButton(iButton btn)
		{
			// Open or archived plans get a view or amend label, highlighted only when open. An
			// open plan needing amendment reads "Amend Filed Plan"; an archived one reads "View",
			// the state suffix, then "Plan". Other plans read "File Plan".
			var ffp = _filedPlan;
			bool isOpen = ffp.IsOpen;
			bool needsAmend = isOpen && ffp.IsAmendNeeded();
			if (isOpen || ffp.IsArchived)
			{
				string state = needsAmend? "Amend Filed" : "View " + FlightPlan.FiledPlan.Naming.GetFilenameStateSuffix(ffp.State);
				btn.Text = $"{state} Plan";
				btn.Highlighted = isOpen;
			}
			else
			{
				btn.Text = $"File Plan";
			}
			return;
		}
		//-------------------------------------------------------------
		void btnFiledPlan_Click (iControl ctrl, Point mouseLoc)
		{
			// Closes without going through _OkClose, so field edits are not saved to the current
			// options here. The filing form then opens for the same plan.
			Close();
			FlightPlanFilingForm.ShowDialogAsync(null, _filedPlan);

		}
		//-------------------------------------------------------------
		protected override void _OnClosed()
		{
			// Mirrors ShowDialog: the current options are stored back into the plan's PDF
			// briefing, if it has one. Afterwards the active flight plan form, if any, refreshes
			// its content.
			if (_filedPlan.PDFBriefing != null)
			{
				_filedPlan.PDFBriefing.Options = FlightPlan.BriefingOptions.Current;
			}
			base._OnClosed();
			FlightPlanForm.ActiveInstance?.RefreshScrollPanelContent();
		}
		//-------------------------------------------------------------
		protected override void _OnShown()
		{
			base._OnShown();
			DrawnPanel.Draw("_OnShown");
		}
		//---------------------------------------------------------------------------------
		bool _CheckCannotRefresh(out string reasonCannotRefresh)
		{
			// Archived is tested first, so an archived plan that is also expired reports
			// "History". A null reason means refresh is allowed.
			if (_filedPlan.IsArchived)
			{
				reasonCannotRefresh = "History";
			}
			else if (_filedPlan.IsBeyondArrivalTimeExpiration_AndNotActive)
			{
				reasonCannotRefresh = "Expired";
			}
			else reasonCannotRefresh = null;

			return reasonCannotRefresh != null;
		}
		//---------------------------------------------------------------------------------
		void _SetTitleBarText()
		{
			// The title gets "(Plan Changed)" when a briefing exists but is no longer valid, and
			// its age when valid. Ages of 10 hours or more are rounded to whole hours; 10 h 40 min
			// shows as 11 h.
			bool hasValidBriefing = _filedPlan.HasValidBriefing;
			string title = TitleBaseStr;
			if (_filedPlan.HasBriefing && !hasValidBriefing)
			{
				title += " (Plan Changed)";
			}

			string extraStr = "";
			if (hasValidBriefing)
			{
				var lastTimestamp = _filedPlan.Briefing.TimeStampUTC.ToLocalTime();
				var age = Time.FromMilliseconds((long)_filedPlan.Briefing.GetAge().TotalMilliseconds);
				if (age.ToHours() >= 10)
				{
					age = Time.FromHours(Math.Round(age.ToHours()));
				}
				var ageStr = FlightPlan.FiledPlan.Timing.GetDisplayDurationFormat(age.Milliseconds);

				extraStr = " (" + ageStr + " old)";
			}

			_titleBar.Text = title + extraStr;
		}

		//_-----------------------------------
		void FillMainScrollPanel(bool drawNow = false) {
			// Clearing first lets this method run again on a format change without leaving the
			// previous format's controls behind.
			MainScrollPanel.DrawnControls?.Clear();

			if (AsPDF) {

				// Reloading here replaces field values with the current options, so switching
				// PDF→Text→PDF discards edits that were not yet saved.
				LoadFormFromCurrentOptions();
				
				//----------
				int x = _ColumnGap;
				int w = MainScrollPanel.Width - x - _ColumnGap;

				int y = _YGap;
				// The 120-pixel height is provisional. FillRoutePanel sets the real height, which
				// must happen before _routePanel.Bottom is read below.
				_routePanel = MainScrollPanel.AddControl(new iPanel(new Rectangle(x, y, w, 120)));
				FillRoutePanel();

				y = _routePanel.Bottom + _YGap;

				y = FillFiltersPanel(y);

			} else {
				// In text mode the fields are never loaded. If PDF mode is never shown,
				// SaveFormToCurrentOptions does nothing.
				MainScrollPanel.AddControl(new iLabel("Text Format has default options only.", new Rectangle(20, 20, 400, HeaderLabelHeight), 5, iFonts.Tahoma22Bold, null, iColors.Red_Dark));
			}

			if (drawNow) {
				MainScrollPanel.Draw("FillMainScrollPanel");
			}
		}

		//_-----------------------------------
		int _corridor = 50;
		int _windsAloftCorridor = 200;
		bool _onlyRecentMETARs = true;

		/// <summary>
		/// Each dictionary holds one entry per enum value from GetAll, filled by
		/// LoadFormFromCurrentOptions. SaveFormToCurrentOptions reads them with the indexer, which
		/// throws for a missing key; the _hasBeenLoaded guard prevents that.
		/// </summary>
		Dictionary<FlightPlan.BriefingOptions.eEnrouteNav, bool>       _enRouteNavValues = new Dictionary<FlightPlan.BriefingOptions.eEnrouteNav, bool>();
		Dictionary<FlightPlan.BriefingOptions.eFDCNotams, bool>        _FDCValues = new Dictionary<FlightPlan.BriefingOptions.eFDCNotams, bool>();
		Dictionary<FlightPlan.BriefingOptions.eOptionalProducts, bool> _optionalProductValues = new Dictionary<FlightPlan.BriefingOptions.eOptionalProducts, bool>();

		bool _hasBeenLoaded;
		/// <summary>
		/// Copies the corridors and every flag into the form fields and marks the fields as loaded.
		/// </summary>
		void LoadFormFromCurrentOptions() {
			_corridor = CurrentOpts.Corridor;
			_windsAloftCorridor = CurrentOpts.WindsAloftCorridor;

			// The HISTORICAL_METARS flag maps straight to _onlyRecentMETARs, and saving writes the
			// same flag back. A load/save round trip therefore keeps its value.
			_onlyRecentMETARs = CurrentOpts.Filters.HasFlag(FlightPlan.BriefingOptions.eFilters.HISTORICAL_METARS);
			foreach (FlightPlan.BriefingOptions.eEnrouteNav item in FlightPlan.BriefingOptions.eEnrouteNav.GetAll())
				_enRouteNavValues[item] = CurrentOpts.EnrouteNav.HasFlag(item);
			foreach (FlightPlan.BriefingOptions.eFDCNotams item in FlightPlan.BriefingOptions.eFDCNotams.GetAll())
				_FDCValues[item] = CurrentOpts.FDCNotams.HasFlag(item);
			foreach (FlightPlan.BriefingOptions.eOptionalProducts item in FlightPlan.BriefingOptions.eOptionalProducts.GetAll())
				_optionalProductValues[item] = CurrentOpts.OptionalProducts.HasFlag(item);

			_hasBeenLoaded = true;
		}

		//_-----------------------------------
		void SaveFormToCurrentOptions() {
			// Nothing is written before a load, or when the legacy briefing format setting is on;
			// in those cases the current options stay as they were.
			if(!_hasBeenLoaded){
				return;
			}
			if (CurrentState.Settings.UseLegacyBriefingFormat) {
				return;
			}
			
			CurrentOpts.Corridor = _corridor;
			CurrentOpts.WindsAloftCorridor = _windsAloftCorridor;

			CurrentOpts.Filters.SetFlag(FlightPlan.BriefingOptions.eFilters.HISTORICAL_METARS, _onlyRecentMETARs);
			foreach (FlightPlan.BriefingOptions.eEnrouteNav item in FlightPlan.BriefingOptions.eEnrouteNav.GetAll())
				CurrentOpts.EnrouteNav.SetFlag(item, _enRouteNavValues[item]);
			foreach (FlightPlan.BriefingOptions.eFDCNotams item in FlightPlan.BriefingOptions.eFDCNotams.GetAll())
				CurrentOpts.FDCNotams.SetFlag(item, _FDCValues[item]);
			foreach (FlightPlan.BriefingOptions.eOptionalProducts item in FlightPlan.BriefingOptions.eOptionalProducts.GetAll())
				CurrentOpts.OptionalProducts.SetFlag(item, _optionalProductValues[item]);	
		}

		//_-----------------------------------
		private void FillRoutePanel() {
			// Stacks two label/button rows and then shrinks the panel to fit them. The label takes
			// 65% of at most 400 pixels of form width: for Width 800 that is a 260-pixel label and
			// a 140-pixel button.
			int leftMargin = 0;
			int w = _routePanel.Width - leftMargin;

			//----------
			int topMargin = 4;
			int y = topMargin;
			y = _routePanel.AddControl(new iLabel("Route Settings:", new Rectangle(leftMargin, y, w, HeaderLabelHeight), style: LabelStyle)).Bottom;


			//----------
			leftMargin += 10;

			var width = Width - leftMargin;
			var totalAreaW = Math.Min(400, width);
			var labelW = (int)(totalAreaW * 0.65);
			var btnW = totalAreaW - labelW;

			//----------
			int x = leftMargin;
			int btnX = x + labelW;
			int h = iButton.StandardHeight;
			var lblCorridor = _routePanel.AddControl(new iLabel("Route Corridor:", new Rectangle(x, y, labelW, h), style: LabelStyle) {
				IsTextRightAligned = true
			});

			_corridorButton = _routePanel.AddButton(GetCorridorButtonText(), btnX, y, btnW, 
				BtnCorridor_Click);

			// The next row starts below the label plus a 4-pixel gap.
			y = lblCorridor.Bottom + topMargin;

			//----------
			var lblWinds = _routePanel.AddControl(new iLabel("Winds Aloft Corridor:", new Rectangle(x, y, labelW, h), style: LabelStyle) {
				IsTextRightAligned = true
			});

			_windsAloftButton = _routePanel.AddButton(GetWindsAloftButtonText(), btnX, y, btnW,
				BtnWindsAloft_Click);

			y = lblWinds.Bottom + topMargin;

			//-----------
			int bottomMargin = 4;

			// The final height is the last row's bottom plus a 4-pixel margin; callers place the
			// filters below it.
			int panelH = y +bottomMargin;
			_routePanel.Height = panelH;

		}

		//_--------------------------------
		int FillFiltersPanel(int y) {
			// Adds the METAR checkbox and three checkbox grids to the scroll panel, and returns
			// the y position below the last grid.
			int gapX = 4;
			int x = gapX;
			int w = MainScrollPanel.Width - x - gapX/2;

			//-----------
			y = MainScrollPanel.AddControl(new iLabel("Briefing Content Filters:", new Rectangle(x, y, w, HeaderLabelHeight), style:LabelStyle)).Bottom + _YGap;
			
			//-----
			x += 10;
			w = MainScrollPanel.Width - x - gapX/2;

			int x2 = x+10;
			int w2 = MainScrollPanel.Width - x2 - gapX/2;
			const int rowHeight = 34;
			//----------
			y = _AddCheckbox(MainScrollPanel, "Only include most recent METARs", x, y, w, OnlyRecentMETARs_Clicked, _onlyRecentMETARs).Bottom + _YGap;

			{
				// Column count is the smallest of three limits: 4 columns of 150 pixels, 6 columns
				// of 150 pixels, and twice the 300-pixel pairs (at least 1 pair). For w2 = 770 the
				// limits are 4, 5 and 4, giving 4 columns, 192-pixel checkboxes (under the 250
				// cap) and 384-pixel double checkboxes.
				int maxCols = Math.Min(4, Utilities.DivFloor(w2, 150));
				int maxCols2 = Math.Min(6, Utilities.DivFloor(w2, 150));
				int maxCols0 = Math.Min(3, Utilities.DivFloor(w2, 300));
				if(maxCols0 == 0) maxCols0 = 1;
				int maxCols3 = 2*maxCols0;
				int minCols = Utilities.Min3(maxCols, maxCols2, maxCols3);
				int checkWidth = Math.Min(w2/minCols, 250);
				int checkWidth2 = 2*checkWidth;
				// Rows are item count divided by columns, rounded up; 10 items in 4 columns need 3
				// rows.
				int numRows = Utilities.DivCeiling(FlightPlan.BriefingOptions.eEnrouteNav.Count, minCols);
				int numRows2 = Utilities.DivCeiling(FlightPlan.BriefingOptions.eFDCNotams.Count, minCols);
				// Optional products use double-width checkboxes, so only half as many columns fit;
				// with minCols = 1 a single column is still kept.
				int numCol2 = Math.Max(1, (minCols)/2);
				int numRows3 = Utilities.DivCeiling(FlightPlan.BriefingOptions.eOptionalProducts.Count, numCol2);

				y = MainScrollPanel.AddControl(new iLabel("Include En Route NAV NOTAMs:", new Rectangle(x, y, w, HeaderLabelHeight), style:LabelStyle)).Bottom;

				// Items fill down a column first. When Wrap brings r back to 0, col0 moves to the
				// next column; with 3 rows, item 3 starts column 1.
				int r = 0, col0 = 0, col = 0;
				foreach (var item in FlightPlan.BriefingOptions.eEnrouteNav.GetAll()) {
					int ry = _RowY(r, rowHeight, y);
					int cx = _ColumnX(col0, checkWidth, x2);

					// Initial states come straight from the current options; clicks update only
					// the form's dictionaries.
					var isChecked = CurrentOpts.EnrouteNav.HasFlag(item);
					// Each foreach iteration has its own item variable, so each lambda updates the
					// item of its own checkbox.
					var _ = _AddCheckbox(MainScrollPanel, item.DisplayName, cx, ry, checkWidth, cb => EnRouteNav_Clicked(cb, item), isChecked);
					++col;
					r = Utilities.Wrap(r + 1, numRows);
					if (r == 0) ++col0;
				}
				// Moves y past the whole block, using the full row count.
				y = y + numRows * rowHeight;


				//+++++
				y = MainScrollPanel.AddControl(new iLabel("Include FDC NOTAMs:", new Rectangle(x, y, w, HeaderLabelHeight), style: LabelStyle)).Bottom;

				r = 0;
				col0 = 0;
				col = 0;
				foreach (var item in FlightPlan.BriefingOptions.eFDCNotams.GetAll()) {
					int ry = _RowY(r, rowHeight, y);
					int cx = _ColumnX(col0, checkWidth, x2);

					var isChecked = CurrentOpts.FDCNotams.HasFlag(item);
					var _ = _AddCheckbox(MainScrollPanel, item.DisplayName, cx, ry, checkWidth, cb => FDCNOTAM_Clicked(cb, item), isChecked);
					++col;
					r = Utilities.Wrap(r + 1, numRows2);
					if (r == 0) ++col0;
				}
				y = y + numRows2 * rowHeight;

				//+++++
				y = MainScrollPanel.AddControl(new iLabel("Include Optional Briefing Products:", new Rectangle(x, y, w2, HeaderLabelHeight), style: LabelStyle)).Bottom;
				r = 0;
				col0 = 0;
				col = 0;
				foreach (var item in FlightPlan.BriefingOptions.eOptionalProducts.GetAll()) {
					int ry = _RowY(r, rowHeight, y);
					// Optional products use double-width columns.
					int cx = _ColumnX(col0, checkWidth2, x2);

					var isChecked = CurrentOpts.OptionalProducts.HasFlag(item);
					var _ = _AddCheckbox(MainScrollPanel, item.DisplayName, cx, ry, checkWidth2, cb => OptionalProduct_Clicked(cb, item), isChecked);
					++col;
					r = Utilities.Wrap(r + 1, numRows3);
					if (r == 0) ++col0;
				}
				y = y + numRows2 * rowHeight;

			}

			return y;
		}

		//_-----------------------------------
		const int HeaderLabelHeight = 50;
		/// <summary>
		/// Click handlers change only the form field and redraw the checkbox; the options are
		/// written later by SaveFormToCurrentOptions.
		/// </summary>
		void OnlyRecentMETARs_Clicked(iCheckBox cb) {
			_onlyRecentMETARs = cb.Checked;
			DrawnPanel.QuickDraw(cb);
		}

		//_-----------------------------------
		void EnRouteNav_Clicked(iCheckBox cb, FlightPlan.BriefingOptions.eEnrouteNav item) {
			_enRouteNavValues[item] = cb.Checked;
			DrawnPanel.QuickDraw(cb);
		}

		//_-----------------------------------
		void FDCNOTAM_Clicked(iCheckBox cb, FlightPlan.BriefingOptions.eFDCNotams item) {
			_FDCValues[item] = cb.Checked;
			DrawnPanel.QuickDraw(cb);
		}
				
		//_-----------------------------------
		void OptionalProduct_Clicked(iCheckBox cb, FlightPlan.BriefingOptions.eOptionalProducts item) {
			_optionalProductValues[item] = cb.Checked;
			DrawnPanel.QuickDraw(cb);
		}


		//_-----------------------------------
		iCheckBox _AddCheckbox(IControlParent pnl, string text, int x, int y, int width, Action<iCheckBox> changeHandler, bool isChecked) {
			// The change handler is attached only to enabled checkboxes.
			int height = CheckBoxHeight;
			const string BtnStyle = "Small";

			var check = pnl.AddControl(new iCheckBox(text, iFonts.Tahoma14Bold, new Rectangle(x, y, width, height), BtnStyle));
			check.Checked = isChecked;
			check.TextIndentOffset = 0;

			if (check.Enabled) {
				check.CheckedChanged += changeHandler;
			}

			return check;
		}

		const int _SecondIndent = 10;
		const int _ThirdIndent = 10;
		const int _ColumnGap = 4;
		const int _YGap = 4;
		//_-----------------------------------
		const int CheckBoxHeight = 30;
		/// <summary>
		/// Column and row positions are plain offsets from the area origin: column 2 at width 192
		/// from x 24 lands at 408.
		/// </summary>
		int _ColumnX(int iColumn, int columnWidth, int areaX) {
			return areaX + iColumn * columnWidth;
		}

		int _RowY(int iRow, int rowHeight, int areaY){
			return areaY + iRow * rowHeight;
		}

		//---------------------------------------------------------------------------------
		void BtnFormat_Click(iControl ctrl, Point mouseLoc)
		{
			// Opens at the mouse position. The radio mark shows the current format, and each
			// item's tag is its label string.
			var popup = new PopupMenu("Briefing format", Coordinate.Null,
				Platform.Instance.MousePosition,
				CurrentState.AppForm
				);

			popup.AddItem(InApp_Str, popup.RadioImage(!AsPDF), InApp_Str, BriefingFormat_SetValue);
			popup.AddItem(PDF_Str, popup.RadioImage(AsPDF), PDF_Str, BriefingFormat_SetValue);
			popup.HighlightLastItem();
			popup.Show();

		}
		//---------------------------------------------------------------------------------
		void BtnDepartureTime_Click(iControl ctrl, Point mouseLoc)
		{
			// After a time is picked, _OnDepartureTimeSetLocal runs; it ignores its argument and
			// reads the time back from the plan.
			FlightPlan.Filing.UserSelectDepartureTimeLocal(this, _filedPlan, _OnDepartureTimeSetLocal, true);


		}
		//---------------------------------------------------------------------------------
		void _OnDepartureTimeSetLocal(DateTime departTimeLocal)
		{
			_btnDepartTime.Text = GetDepartureText();
			// A new departure time can change briefing similarity and whether a brief is possible,
			// so both button texts are rebuilt.
			_ConfigBtnsText();
			DrawnPanel.QuickDraw(_btnDepartTime);


		}
		
		//-----------------------------------------------------------
		void _ConfigBtnsText() {
			// Refresh reads "Refresh Briefing" when the last briefing is similar and "Get
			// Briefing" otherwise, with any reason it cannot brief in parentheses.
			bool hasValidBrief = _filedPlan.HasValidBriefing;
			bool hasSimilarBrief = _filedPlan.CheckLastBriefingSimilarity();

			string refreshText = hasSimilarBrief? "Refresh Briefing" : "Get Briefing";
			string reasonCannotBrief;
			bool cannotBrief = _filedPlan.IsUnableToGetBrief(out reasonCannotBrief);

			if (cannotBrief)
			{
				refreshText += " (" + reasonCannotBrief + ")";
			}
			BtnRefresh.Text = refreshText;

			if (BtnShowBriefing != null)
			{
				// With no briefing, the age falls back to 999,999,999 ms, about 277.8 hours, which
				// the 10-hour rounding turns into 278 hours.
				double ageMsf = _filedPlan.Briefing?.GetAge().TotalMilliseconds ?? 999_999_999;
				var age = Time.FromMilliseconds((long)ageMsf);
				if (age.ToHours() >= 10)
				{
					age = Time.FromHours(Math.Round(age.ToHours()));
				}
				var ageStr = FlightPlan.FiledPlan.Timing.GetDisplayDurationFormat(age.Milliseconds);

				ageStr = " (" + ageStr + ")";
				// Under 600 pixels wide, the age moves to a second line of the View button.
				string nl = Width < 600 ? "\n" : "";
				string txtSpecifier = hasSimilarBrief ? "Last" : "Prev";
				BtnShowBriefing.Text = "View " + txtSpecifier + nl + ageStr;
			}
		}

		//-----------------------------------------------------------
		void BriefingFormat_SetValue(Coordinate coordinate, Point point, object tag) {
			// An unrecognized tag is logged and leaves the format unchanged, but the button and
			// panel are still refreshed.
			string format = tag as string;

			if (format == InApp_Str) {
				AsPDF = false;
			} else if (format == PDF_Str){
				AsPDF = true;
			} else {
				Log.WarnLimited("BriefingFormat_SetValue: unrecognized format");
			}

				_btnBriefFormat.Text = GetFormatButtonText();
				DrawnPanel.QuickDraw(_btnBriefFormat);
				// Rebuilds the panel for the newly chosen format.
				FillMainScrollPanel();
				Refresh();
		}

		//-----------------------------------------------------------
		string GetFormatButtonText() {
			if (!AsPDF)
			{
				return InApp_Str;
			}
			return PDF_Str;
		}

		//-----------------------------------------------------------
		string GetDepartureText() {
			return Utilities.GetDateTimeText(_filedPlan.DepartureTimeLocal, includeDate:true);
		}
		//-----------------------------------------------------------
		string GetFPDesc() {
			var fp = _filedPlan;
			return fp.DeparturePoint + "-" + fp.Destination;
		}

		//-----------------------------------------------------------
		void BtnCorridor_Click(iControl control, Point point) {
			PopupMenu popup = new PopupMenu("Briefing corridor"
				, Coordinate.Null
				, Platform.Instance.MousePosition
				, CurrentState.AppForm
				);

			// Tags are the corridor values in nm. A corridor other than these four leaves no radio
			// mark set.
			popup.AddItem("25 nm", popup.RadioImage(_corridor == 25), 25, BriefingCorridor_SetValue);
			popup.AddItem("50 nm (Default)", popup.RadioImage(_corridor == 50), 50, BriefingCorridor_SetValue);
			popup.AddItem("75 nm", popup.RadioImage(_corridor == 75), 75, BriefingCorridor_SetValue);
			popup.AddItem("100 nm", popup.RadioImage(_corridor == 100), 100, BriefingCorridor_SetValue);

			popup.Show();
		}

		//-----------------------------------------------------------
		void BriefingCorridor_SetValue(Coordinate coordinate, Point point, int tag) {
			// Only the form field changes here; CurrentOpts gets it on save.
			_corridor = tag;
			_corridorButton.Text = GetCorridorButtonText();
			DrawnPanel.QuickDraw(_corridorButton);
			Refresh();
		}

		//-----------------------------------------------------------
		string GetCorridorButtonText() {
			return $"{_corridor} nm";
		}

		//-----------------------------------------------------------
		void BtnWindsAloft_Click(iControl control, Point point) {
			PopupMenu popup = new PopupMenu("Winds Aloft Corridor"
				, Coordinate.Null
				, Platform.Instance.MousePosition
				, CurrentState.AppForm
				);

			// Same pattern as the route corridor, with seven choices from 100 to 600 nm.
			popup.AddItem("100 nm", popup.RadioImage(_windsAloftCorridor == 100), 100, WindsAloftCorridor_SetValue);
			popup.AddItem("150 nm", popup.RadioImage(_windsAloftCorridor == 150), 150, WindsAloftCorridor_SetValue);
			popup.AddItem("200 nm (Default)", popup.RadioImage(_windsAloftCorridor == 200), 200, WindsAloftCorridor_SetValue);
			popup.AddItem("300 nm", popup.RadioImage(_windsAloftCorridor == 300), 300, WindsAloftCorridor_SetValue);
			popup.AddItem("400 nm", popup.RadioImage(_windsAloftCorridor == 400), 400, WindsAloftCorridor_SetValue);
			popup.AddItem("500 nm", popup.RadioImage(_windsAloftCorridor == 500), 500, WindsAloftCorridor_SetValue);
			popup.AddItem("600 nm", popup.RadioImage(_windsAloftCorridor == 600), 600, WindsAloftCorridor_SetValue);

			popup.Show();
		}

		//-----------------------------------------------------------
		void WindsAloftCorridor_SetValue(Coordinate coordinate, Point point, int tag) {
			_windsAloftCorridor = tag;
			_windsAloftButton.Text = GetWindsAloftButtonText();
			DrawnPanel.QuickDraw(_windsAloftButton);
			Refresh();
		}

		//-----------------------------------------------------------
		string GetWindsAloftButtonText() {
			return $"{_windsAloftCorridor} nm";
		}




		//-----------------------------------------------------------
		void BtnRefresh_Click(iControl ctrl, Point mouseLoc)
		{
			// The briefing request runs on the next tick rather than inside the click handler.
			Platform.Instance.ExecuteOnNextTick(_GetBriefing);
		}

		//-----------------------------------------------------------
		bool? _success;
		/// <summary>
		/// Saves the options, then requests the briefing; an exception is logged and leaves
		/// _success as before (null on the first try). If the request succeeds and ViewBriefing
		/// returns true, the method stops, and _OkClose is handed over to close the form.
		/// Otherwise, a form without a View button closes with OK, and one with a View button
		/// refreshes its texts and panel.
		/// </summary>
		void _GetBriefing()
		{
			try
			{
				SaveFormToCurrentOptions();
				_success = FlightPlan.Filing.GetBriefing(this, _filedPlan, null, _Leg);
			}
			catch(Exception exc)
			{
				Log.ErrorLimited("BriefingOptionsForm GetBriefing ex: {0}", exc);
			}
			_SetTitleBarText();

			BtnRefresh.Highlighted = false;
			// After any attempt, the highlight moves from Refresh to Close.
			BtnDone.Highlighted = true;

			if (_success == true)
			{
				if (FlightPlanFilingForm.ViewBriefing(this
					, _filedPlan, _OkClose))
				{
					return;
				}
			}

			if (BtnShowBriefing == null)
			{
				_OkClose();
				return;
			}
			_ConfigBtnsText();
			FillMainScrollPanel();
			ListBox?.Draw("BriefingRefreshed");
			DrawnPanel.Draw("BriefingRefreshed");
			Refresh();
		}

		//-----------------------------------------------------------
		void BtnShow_Click(iControl ctrl, Point mouseLoc, bool hasValidBrief)
		{
			// The viewer receives _OkClose as its callback for closing this form.
			FlightPlanFilingForm.ViewBriefing(this, _filedPlan, _OkClose);
		}

		//-----------------------------------------------------------
		void BtnDone_Click(iControl ctrl, Point mouseLoc)
		{
			_OkClose();
		}

		//-----------------------------------------------------------
		void _OkClose()
		{
			// Options are saved before the result is set and the form closes; clearing the list
			// selection leaves no chosen value behind.
			SaveFormToCurrentOptions();
			this.iDialogResult = iDialogResult.OK;

			if (ListBox != null)
			{
				ListBox.SelectedItemValue = null;
			}
			Close();
		}

		/// <summary>
		/// Shared style for the right-aligned and header labels on this form.
		/// </summary>
		public static readonly UIStyle LabelStyle = new UIStyle(
			font: iFonts.Tahoma14,
			textColor: iColors.UI.InfoForms.LabelText);
	}


}
