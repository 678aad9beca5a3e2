/*
 * A modal, full-screen editor for the current flight plan. It has a header row (flight-rule
 * toggle, plan name, Reverse, and Clear/Restore), a scroll panel that OnBindFormData rebuilds from
 * the route, and a bottom row of action buttons. The scroll panel shows one control per waypoint
 * or per collapsed procedure, airway or Real Plan group, with a RouteControl summarising each leg.
 * Almost every edit goes through a menu or button handler that changes CurrentState.FlightPlan and
 * then calls _OnPlanChanged, which refreshes stats, rebinds the panel and redraws it. Changes made
 * elsewhere arrive through a static subscription that defers the same call to the next tick.
 * Static fields such as ActiveInstance, NextScrollTarget and the panel widths are shared with the
 * nested control classes, which call back into the active form for direct-to, expand and collapse.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

using lorriRo.Application;
using lorriRo.Controls;
using lorriRo.Licensing;
using lorriRo.Data;
using lorriRo.Adsb;

using static lorriRo.ArincDB;
using static lorriRo.Charts;
using static lorriRo.NavDB;
using static lorriRo.RealPlan;

namespace lorriRo.Forms
{
	/// <summary>
	/// Each instance is built fresh by GetOrCreate. The instance being shown registers itself as
	/// ActiveInstance in _OnShowing, which lets the nested controls and the static change handler
	/// reach it.
	/// </summary>
	internal class FlightPlanForm : iForm
	{

		// ********************* Construction / Destruction *********************
		#region Construction / Destruction

		protected FlightPlanForm(IForm owner)
			: base(owner, true)
		{
			// Builds every header, panel and button control. The parameterless constructor also
			// reaches this point, by chaining through the owner constructor with null.
			OnConstruct();
		}


		/// <summary>
		/// Closes competing forms, shows the form, then returns the result that a handler stored in
		/// _dialogResult. OnConstruct sets that result to OK, and the altitude and airspace options
		/// overwrite it before closing, so the caller can tell which view to open next.
		/// </summary>
		public DialogResult ShowDialog()
		{
			CloseCompetingForms(true);
			base.ShowDialog();
			return _dialogResult;
		}

		/// <summary>
		/// Always constructs a new form, so per-instance state such as _clearedAlternates and the
		/// scroll-panel controls never outlives one showing.
		/// </summary>
		public static FlightPlanForm GetOrCreate(IForm owner)
		{
			return new FlightPlanForm(owner);
		}

		/// <summary>
		/// Reads through CurrentState on every access, so after a plan is loaded or replaced it
		/// follows the new plan. _boundFlightPlan, by contrast, is captured once per bind.
		/// </summary>
		public WaypointList Route	{ get { return CurrentState.FlightPlan.Route; } 	}


		protected FlightPlanForm()
			: this(null)
		{

		}

		/// <summary>
		/// Holds the target waypoint that was last auto-scrolled to. While the target stays the
		/// same, reopening the form restores the saved scroll position instead of jumping again.
		/// </summary>
		static Waypoint  s_LastTargetWaypoint;
		/// <summary>
		/// Cleared in OnConstruct. The first WaypointControl, ProcedurePointControl or RouteControl
		/// built for the in-flight target claims it, and later controls see a non-null value and
		/// leave it unchanged.
		/// </summary>
		public static iControl NextScrollTarget = null;

		#endregion
		// **********************************
		private void _FirstShowConnectFFP()
		{
			// Runs at most once per process because the flag is static. Returning before the flag
			// is set means the attempt is repeated on later plan changes until the aircraft
			// profile has an ID.
			if (s_HasTriedConnectFPP)
				return;

			if (string.IsNullOrEmpty(AircraftProfile.Current.AircraftID))
				return;

			// The flag is set only after the aircraft-ID check, so a missing ID does not use up
			// the single attempt.
			s_HasTriedConnectFPP = true;

			var fp = CurrentState.FlightPlan;
			if (fp.AssociatedFiledPlan == null)
			{// Try to re-associate with the last correct/known state of this flight plan
				FlightPlan.FFPCompatibility compat;
				// Looks up a stored FlightPlan.FiledPlan record that matches the current plan at
				// the Similar_3_DiffSpeedSmall level, or creates one, and links it to the plan.
				// The compatibility result is not needed here.
				FlightPlan.FiledPlan.Storage.FindSimilarOrCreate_AndAssociate(fp, FlightPlan.FFPCompatibility.Similar_3_DiffSpeedSmall, out compat);
			}
		}



		/// <summary>
		/// Lays out the header on one row at the top: the clickable plan-type label, the name box,
		/// Reverse, and Clear. Below it sit the bordered scroll panel and the bottom action
		/// buttons. Ends by clearing NextScrollTarget and binding the data.
		/// </summary>
		protected void OnConstruct()
		{
			_FirstShowConnectFFP();
			FlightPlanForm.NextScrollTarget = null;

			// The reverse icon is static, so it is loaded once and shared by all instances. Its
			// height also sets the height of every control in the header row.
			if (s_ReverseIcon == null)
				s_ReverseIcon = new AlphaBitmap(Constants.ImagesDir + "Menu_Icons/Reverse Waypoints.png", Constants.ImagesDir + "Menu_Icons/Reverse Waypoints_mask.png");

			SetFullSizeFrame(0);
			int x, fileY, y;

			x = 5;
			int panelWidth = Constants.Width - x * 2;

			fileY = 10;
			int line3Height = s_ReverseIcon.Height;

			LblPlan = this.AddControl(new iLabel(_GetPlanLblText(), 
				new Rectangle(x - 2, fileY-8, 55, line3Height), align:0, 
				iFonts.Tahoma13BoldUnderlined, textColor: iColors.UI.TextLink));
			LblPlan.IsTextVerticallyCentered = true;
			LblPlan.IsClickable = true;
			LblPlan.Click += _PlanLbl_Click;

			// line3W is the x where the name box starts, just right of the plan-type label.
			int line3W = x + LblPlan.Width;
			bool enlargedLayout = Constants.IsLandscapeMode || !Constants.IsCompactLayout;
			// The name box takes whatever width is left after reserving a fixed span for the
			// Reverse and Clear buttons. The span is 181 pixels in landscape or non-compact
			// layouts, where those buttons are wider, and 146 pixels otherwise.
			int line3FillW = Width - line3W - (enlargedLayout ? 181 : 146);
			
			var nameFont = iFonts.Tahoma14;
			TxtFlightPlanName = this.AddControl(new iTextBox("Plan Name", new Rectangle(line3W, fileY-8, line3FillW, line3Height), align:5, font:nameFont));
			TxtFlightPlanName.IsClickable = true;
			TxtFlightPlanName.Click += TxtFlightPlanName_Click;

			// Buttons on line 3
			int dialtabDelta = enlargedLayout ? 20 : 0;
			int fillDelta;

			// Reverse starts 4 pixels right of the name box. It is the icon width plus 15 pixels,
			// plus 20 more in the enlarged layout.
			BtnReverse = this.AddControl( new iButton("Reverse", new Rectangle(TxtFlightPlanName.Right + 4, fileY-8, s_ReverseIcon.Width + 15 + dialtabDelta,  s_ReverseIcon.Height)));
			BtnReverse.Bitmap = s_ReverseIcon;
			BtnReverse.Click += btnReverse_Click;

			fillDelta = enlargedLayout ? 15 : 0;
			BtnClear = this.AddControl(new iButton("Clear", new Rectangle(BtnReverse.Right + 4, fileY-8, 71 + fillDelta, line3Height)));
			BtnClear.TextLineSpacing = 2;	// makes space for the newline
			BtnClear.Click += btnClear_Click;
			// Must run after both BtnReverse and BtnClear exist, because it sets the text and
			// enabled state of both.
			_ConfigClrButtonTxt();

			// Scroll Panel:

			fileY = TxtFlightPlanName.Bottom + 6;
			// The scroll panel starts 6 pixels below the name box. Its height is whatever remains
			// of the form, less a 5-pixel bottom margin and the button area subtracted below.
			int panelHeight = Height - fileY - 5;

			int btnsHght = lorriRo.Controls.iButton.StandardHeight + 10;
			// The compact portrait layout uses the two-row button grid from _AddNextButton, so it
			// reserves a taller 95-pixel strip.
			if (_isCompactPortrait)
				btnsHght = 95; // (more space for the three buttons)
			panelHeight -= btnsHght;
			bool centerWhenNeeded = true;

			MainScrollPanel = new ScrollablePanel(this, x, fileY, panelWidth, panelHeight, centerWhenNeeded, true);

			FullPanelWidth = panelWidth - MainScrollPanel.ScrollbarWidth;
			// In the narrow layout (width under 760) route controls stack under the waypoint
			// controls, so both columns take the full inner width. In the wide layout waypoints
			// get a fixed 380-pixel column and route summaries get the rest. These widths are
			// static and read by the nested control classes.
			if (_isNarrow)
			{
				PanelWidth1 = panelWidth - MainScrollPanel.ScrollbarWidth;
				PanelWidth2 = PanelWidth1;
			}
			else
			{
				PanelWidth1 = 380;
				PanelWidth2 = panelWidth - MainScrollPanel.ScrollbarWidth - PanelWidth1;
			}
			// Lets MainScrollPanel_ControlMouseDown count presses on the small hidden panel that
			// OnBindFormData places in the scroll panel's top-right corner.
			MainScrollPanel.ControlMouseDown += MainScrollPanel_ControlMouseDown;

			// This is the visible border of this panel
			var borderPanel = AddControl(new iPanel(new Rectangle(x - /* borderThick */ 3, fileY-2, MainScrollPanel.Width +
				MainScrollPanel.ScrollbarWidth + 5, MainScrollPanel.Height + 4)));
			borderPanel.BorderPen = iPens.Black_Width2;

			// ACTION BUTTONS			
			y = MainScrollPanel.Bottom + 15;
			// A one-based slot counter that _AddNextButton advances by reference. Each call places
			// its button in the next slot, so the calls below set the left-to-right order.
			int btnN = 0;

			BtnOptions = _AddNextButton("More Options", btnOptions_Click, ref btnN);

			// The filing button exists only when online filing is supported. That keeps BtnFiling
			// null otherwise, and _AddNextButton then divides the row into three slots instead of
			// four.
			if (FlightPlan.IsOnlineFilingSupported)
				BtnFiling = _AddNextButton("Briefing / Filing", btnFiling_Click, ref btnN);

			BtnSaveLoad = _AddNextButton("Save / Load", btnSaveLoad_Click, ref btnN);

			BtnClose = _AddNextButton("Close", btnClose_Click, ref btnN);
			BtnClose.Highlighted = true;

			lorriRo.Controls.iControl.SetFontDependencies(BtnOptions, BtnSaveLoad, BtnFiling, BtnClose);
			// The default result. The altitude and airspace options overwrite it just before
			// closing.
			_dialogResult = DialogResult.OK;

			_OnConstruct();
		}
		/// <summary>
		/// Subscribed in _OnShown and removed in _OnClosed, so it fires only while this form is
		/// open.
		/// </summary>
		private void Database_QueryMinutesChanged(int minutes)
		{
			RefreshScrollPanelContent();
		}

		public void RefreshScrollPanelContent()
		{
			// Skips the rebuild while hidden, because _OnShowing binds again anyway.
			if (Visible)
			{
				BindFormData();
				MainScrollPanel.Draw("DepartureTimeChanged");
			}
		}


		void _PlanLbl_Click(iControl lbl, Point mouseLoc)
		{
			// Offers VFR and IFR as radio items. The bool tag passed with each item becomes the
			// isIFR argument of _ToggleFlightRules.
			var menu = new PopupMenu("Select Flight Plan Type", Coordinate.Null, mouseLoc, this);
			bool isIFR = CurrentState.FlightPlan.IsIFR;
			menu.AddItem("VFR", menu.RadioImage(!isIFR), false, _ToggleFlightRules);
			menu.AddItem("IFR", menu.RadioImage(isIFR), true, _ToggleFlightRules);
			menu.Show();
		}
		string _GetPlanLblText()
		{
			if (CurrentState.FlightPlan.IsIFR)
				return "IFR\nPlan:";
			else
				return "VFR\nPlan:";

		}
		/// <summary>
		/// Saves and refreshes only when the rule actually changes, so picking the already-selected
		/// item does nothing.
		/// </summary>
		void _ToggleFlightRules(Coordinate coord, Point mouseLoc, bool isIFR)
		{
			if (CurrentState.FlightPlan.IsIFR != isIFR)
			{
				CurrentState.FlightPlan.IsIFR = isIFR;
				CurrentState.FlightPlan.Save();
				LblPlan.Text = _GetPlanLblText();

				_OnPlanChanged("FlightRulesToggled");
			}
		}
		/// <summary>
		/// Turns the Clear button into Restore whenever the plan holds a restore definition. Clear
		/// is enabled only when there are waypoints to clear, and Reverse needs at least two
		/// waypoints.
		/// </summary>
		private void _ConfigClrButtonTxt()
		{
			FlightPlan flightPlan = CurrentState.FlightPlan;
			bool hasOrig = flightPlan.RestorePlanDef != null;
			BtnClear.Text = hasOrig ? "Restore" : "Clear";
			BtnClear.Highlighted = hasOrig;
			BtnClear.Enabled = hasOrig ? true : flightPlan.Route.Count > 0;
			BtnReverse.Enabled = flightPlan.Route.Count > 1;
		}

		/// <summary>
		/// Offers either the plan's computed auto-name or a manual edit.
		/// </summary>
		void TxtFlightPlanName_Click(iControl ctrl, Point mouseLoc)
		{
			var flightPlan = CurrentState.FlightPlan;

			string autoName = FlightPlan.AutoName(flightPlan);

			string fieldName = autoName;
			const int MAX_CHARS_CLICKABLE_LABEL = 25;
			if (fieldName.Length >= MAX_CHARS_CLICKABLE_LABEL)
				fieldName = fieldName.Substring(0,22) + "...";

			var menu = new PopupMenu("Re-Name Flight Plan?", Coordinate.Null, mouseLoc, this);

			// The auto-name item is shown only when it differs from the current name, since
			// choosing it would otherwise change nothing.
			if (autoName != CurrentState.FlightPlan.Name)
				menu.AddItem("Auto-Named: '" + autoName + "'", null, _SelectAutoName);
			menu.AddItem("Edit Flight Plan Name", null, _SelectNameEdit);
			menu.Show();
		}

		void _SelectNameEdit(Coordinate coord, Point mouseLoc, object tag)
		{
			FlightPlan flightPlan = CurrentState.FlightPlan;
			string currentName = flightPlan.Name;
			// The rename dialog returns false on cancel, in which case nothing is refreshed.
			if (LoadFlightPlanForm.RenameFlightPlan(flightPlan, this))
			{
				TxtFlightPlanName.Text = flightPlan.Name;
				_OnPlanChanged("FlightPlanNameChanged");

				DrawnPanel.Draw("UseAutoName");
			}
		}
		/// <summary>
		/// Clears the stored name. The text box then shows whatever Name returns afterwards, and
		/// only the header panel is redrawn.
		/// </summary>
		void _SelectAutoName(Coordinate coord, Point mouseLoc, object tag)
		{
			CurrentState.FlightPlan.Name = "";
			TxtFlightPlanName.Text = CurrentState.FlightPlan.Name;
			DrawnPanel.Draw("UseAutoName");
		}

		void btnReverse_Click(iControl ctrl, Point mouseLoc)
		{
			_ReverseRoute();
		}

		/// <summary>
		/// Acts as Restore when the plan has a restore definition. Any alternate-plan list stashed
		/// by an earlier Clear on this same form instance is written back and saved. Otherwise it
		/// clears the plan, first asking whether the alternates should go too.
		/// </summary>
		void btnClear_Click(iControl ctrl, Point mouseLoc)
		{
			if (CurrentState.FlightPlan.RestorePlanDef != null)
			{
				CurrentState.FlightPlan.RestorePlan();
				// Only alternates removed by the Yes branch below are restored. Choosing No, or
				// having no alternates, leaves the stash null.
				if (!string.IsNullOrEmpty(_clearedAlternates))
				{
					CurrentState.PersistentState2.AlternatePlans = _clearedAlternates;
					CurrentState.PersistentState2.Save();
					_clearedAlternates = null;
				}
				_OnPlanChanged("PlanRestored");
				return;
			}

			// The question is asked only when alternates exist, and the second button is
			// highlighted by default.
			if (CurrentState.AlternateFlightPlans.Count > 0)
			{
				string plurality = (CurrentState.AlternateFlightPlans.Count > 1 ? "Plans" : "Plan");
				iMessageBox.HighlightButtonIndex = 2;
				var reply = iMessageBox.ShowModal(this,
					"Would you also like to clear the Alternate Flight " + plurality + "?",
					"Also Clear Alternate Flight Plans?", iMessageBox.Buttons.YesNo,
					yesText:"Clear Active & Alternates", noText:"Clear Active Only");
				if (reply == iDialogResult.Yes)
				{
					// Stashes the persisted alternate list before clearing it, so a later Restore
					// on this form can put it back. The cache is also emptied so no stale
					// alternate plans stay loaded.
					_clearedAlternates = CurrentState.PersistentState2.AlternatePlans;
					CurrentState.AlternateFlightPlans.Clear();
					CurrentState.PersistentState2.Save();
					CurrentState.RaiseAlternateFlightPlansChanged();
					FlightPlan.Cache.Clear();
				}
				else
				{
					_clearedAlternates = null;
				}
			}
			else
			{
				_clearedAlternates = null;
			}
			// Clearing the active plan always happens, whichever answer was given about the
			// alternates.
			ClearAllWaypoints();
		}


		/// <summary>
		/// These two fields count quick presses on the hidden corner panel.
		/// </summary>
		int _panelMouseDownCount = 0;
		Time _timeOfFirstPanelMouseDown;
		/// <summary>
		/// Ignores presses on every other control. The first press starts a timer, and a press more
		/// than 1200 ms after that start resets the count to zero. Once the count reaches five, a
		/// bug report is sent.
		/// </summary>
		void MainScrollPanel_ControlMouseDown(iControl ctrl, int mouseX, int mouseY)
		{
			if (ctrl != _secretPanel)
				return;
			_panelMouseDownCount++;
			const int NUM_PRESSES = 5;
			if (_panelMouseDownCount == 1)
				_timeOfFirstPanelMouseDown = Time.ApplicationTime;
			else if ((Time.ApplicationTime - _timeOfFirstPanelMouseDown).Milliseconds > 1200)
				_panelMouseDownCount = 0;
			if (_panelMouseDownCount >= NUM_PRESSES)
				UI.Instance.SendBugReport("Flight Plan - Backdoor");
		}

		/// <summary>
		/// Places one bottom action button and advances the slot index by reference. In the compact
		/// portrait layout with filing, the four buttons form a two-column grid. Otherwise they
		/// share one row in equal widths with 10-pixel gaps.
		/// </summary>
		lorriRo.Controls.iButton _AddNextButton(string text, Action<iControl, Point> clickHandler, ref int index)
		{
			const int SIDEMARGIN = 5;
			int bigBtnH = lorriRo.Controls.iButton.StandardHeight;
			int rowSpace = SIDEMARGIN + bigBtnH;

			index++;
			int btnW = 0;
			int x = 0, y = 0;
			// Grid example with Width 480: each button is 220 wide. Slots 1 and 2 sit at x 10, and
			// slots 3 and 4 at x 250. Odd slots use the first row and even slots the row below.
			if (Constants.IsCompactLayout && Constants.IsPortraitMode && FlightPlan.IsOnlineFilingSupported)
			{
				btnW = (Width - 40) / 2;
				x = (index < 3)  ?  10 : btnW + 30;
				y = MainScrollPanel.Bottom + 10 + ((index % 2 == 1) ? 0 : rowSpace);
			}
			else
			{
				// Row example with Width 800 and four buttons: each is (800 - 50) / 4 = 187 wide.
				// They sit at x 10, 207, 404 and 601.
				int numBtns = FlightPlan.IsOnlineFilingSupported ? 4 : 3;
				btnW = (Width - 50) / numBtns;

				x = 10 + (10 + btnW) * (index - 1);
				y = MainScrollPanel.Bottom + 10;
			}
			 return this.AddButton(text, x, y, btnW, clickHandler);
		}


		#region Form Override Logic

		/// <summary>
		/// Prepares state before first display. It closes other plan forms, resets the wind query
		/// horizon and hides map overlays. It also makes sure a plan exists, recomputes route data,
		/// registers this instance as ActiveInstance and binds the panel.
		/// </summary>
		protected override bool _OnShowing()
		{
			CloseCompetingForms(SetFlightPlanAltitudesForm.ActiveInstance,
				VerticalFlightPlanForm.ActiveInstance,
				AirspaceCheckForm.ActiveInstance);

			// Resets the winds lookahead to its default whenever the form opens.
			// Database_QueryMinutesChanged redraws if the horizon is later changed while the form
			// is open.
			if (Winds.Database.IsReadyForUse)
				Winds.Database.Instance.SetQueryMinutesAheadToDefault("FlightPlanform.Showing");

			UI.Instance.CloseSearchResultsView();
			UI.Instance.HideContextOptions();

			CurrentState.AppForm.CenterAndMaximizeChildForm(this);

			// When there is no plan, an empty one is created. A departure is guessed from speed
			// and the last known location, and it is added only if the guess is an airport
			// landing.
			if (CurrentState.FlightPlan == null)
			{
				CurrentState.FlightPlan = new FlightPlan();
				var dpGuess = FlightPlan.GuessDeparturePoint(Route, CurrentState.Gps.Speed, CurrentState.PersistentState.CurrentLocation);
				if (dpGuess.IsAirportLanding)
					CurrentState.FlightPlan.AppendRoutePoint(dpGuess, true);
			}
			// Recomputes route data before binding, since the controls read distances, times and
			// fuel straight from the waypoints.
			Route.UpdateRouteData();

			// Marks the plan as needing a bind, not to be bound immediately.
			_needsToBindFlightPlan = true;
			_bindFlightPlanNow = false;

			// Must be set before BindFormData runs. The controls built during the bind, and the
			// static change handler, all go through ActiveInstance.
			ActiveInstance = this;

			this.MainScrollPanel.BackColor = BackgroundColor;

			this.DrawnPanel.EnsureSurfaceInitialized();

			this.BindFormData();

			return base._OnShowing();
		}

		/// <summary>
		/// Runs after the form is visible. It scrolls to the in-flight target or to the last
		/// position, and only then starts listening for wind-horizon changes.
		/// </summary>
		protected override void _OnShown()
		{
			base._OnShown();

			_AutoScrollOnShown();

			Winds.Database.QueryMinutesChanged += Database_QueryMinutesChanged;
		}

		/// <summary>
		/// Scrolls to the new in-flight target, if there is one. If the target is the first point
		/// of a collapsed path, the path is expanded and rebound first, and the method runs again
		/// on the next tick to scroll. With no new target, the scroll position saved at the last
		/// close is restored.
		/// </summary>
		void _AutoScrollOnShown()
		{
			var newTargetWP = _NewTargetWaypoint();
			if (newTargetWP != null)
			{// Do auto scrolling
				var pathOwner = newTargetWP.PathOwner;
				// Expands only when the target's path differs from its previous real waypoint's
				// path, meaning it is the first point of that group, and that path is not already
				// expanded.
				if (pathOwner != null && newTargetWP.PreviousRealWaypoint.PathOwner != pathOwner
					&& CurrentState.FlightPlan.ExpandedPath != pathOwner)
				{
					CurrentState.FlightPlan.ExpandedPath = pathOwner;
					BindFormData();
					MainScrollPanel.Draw("AutoExpandPath");
					// Retried on the next tick so the freshly drawn expanded controls exist before
					// the scroll position is taken.
					Platform.Instance.ExecuteOnNextTick(_AutoScrollOnShown);
					return;
				}

				s_LastTargetWaypoint = newTargetWP;
				// Scrolls the target control's top toward the top of the view. The value is
				// clamped to the scrollbar maximum so targets near the end do not overscroll.
				int scrollY = NextScrollTarget.Location.Y;
				int maxScrollY = MainScrollPanel.Scrollbar.MaxValue;
				if (scrollY > maxScrollY)
					scrollY = maxScrollY;
				MainScrollPanel.ScrollY = scrollY;
			}
			else
			{
				// s_LastScrollY is static, so it carries over from one form instance to the next.
				MainScrollPanel.ScrollY = s_LastScrollY;
			}
		}

		/// <summary>
		/// Returns null unless a control claimed NextScrollTarget during the bind and the plan's
		/// current target differs from the one last scrolled to. This way each new target triggers
		/// one auto-scroll.
		/// </summary>
		Waypoint _NewTargetWaypoint()
		{
			if (FlightPlanForm.NextScrollTarget == null)
				return null;

			var targetWP = Route.Plan.CurrentTargetWaypoint;
			if (s_LastTargetWaypoint == targetWP)
				return null;
			return targetWP;
		}

		/// <summary>
		/// Undoes what showing set up. It detaches the wind listener, saves the scroll position,
		/// resets the defaulted-landing flags, restarts map rendering and saves the active plan.
		/// </summary>
		protected override void _OnClosed()
		{
			Winds.Database.QueryMinutesChanged -= Database_QueryMinutesChanged;

			s_LastScrollY = MainScrollPanel.ScrollY;

			// Clears WasLandingDefaulted on every route waypoint when the form closes.
			foreach(var wp in CurrentState.FlightPlan.Route)
				wp.WasLandingDefaulted = false;

			base._OnClosed();
			CurrentState.AviationMap.StartRendering(this, "FlightPlanForm.OnClosed");
			lorriRo.Application.AutoTaxiController.NotifyFlightPlanFormClosed();

			// Saved after the base close and the map restart, so the stored plan reflects every
			// edit made in the form.
			CurrentState.FlightPlan.SaveActive();
			VerticalFlightPlanForm.RestoreMapWeatherMode();
		}


		#endregion

		#region Button/Menu Events

		void btnClose_Click(iControl ctrl, Point clickPoint)
		{
			_OnCloseClick();
		}

		/// <summary>
		/// Marks the map changed and saves the plan. When live sharing is on, the plan is pushed to
		/// local devices before closing. Any exception is logged instead of propagating.
		/// </summary>
		void _OnCloseClick()
		{
			try
			{
				CurrentState.AviationMap.SetMapChanged("FPF.Close");
				CurrentState.App.SaveCurrentFlightPlan();
				// Sent with isUserInitiated false, the same way automatic shares are sent from
				// _OnPlanChanged.
				if (FlightPlan.IsSharingToOtherDevicesNow)
					DataSharing.Instance.ShareFlightPlan(CurrentState.FlightPlan, false);
				this.Close();
			}
			catch (Exception ex)
			{
				Log.ErrorLimited("FlightPlanForm._OnCloseClick() - exception: {0}", ex);
			}
		}



		#endregion

		#region Options Menu
		/// <summary>
		/// Remembers the click point so the options popup opens where the button was pressed.
		/// </summary>
		void btnOptions_Click(iControl ctrl, Point clickPoint)
		{
			_selectOptionLoc = clickPoint;
			_SelectOption();
		}

		Point _selectOptionLoc;
		void _SelectOption()
		{
			var menu = new PopupMenu("Flight Plan Options", Coordinate.Null, _selectOptionLoc, this);

			// Reverse, altitude planning and airspace checks need at least two points and a route
			// longer than zero feet.
			if (Route.Count > 0)
			{
				if (Route.Count > 1 && Route.TotalDistance.Feet > 0)
				{
					menu.AddItem("Reverse Route", "Reverse Waypoints", Options_Reverse);
					menu.AddItem("Altitude Planning", "Set Flight Altitude", Options_SetAltitudes);
					menu.AddItem("Check Airspaces", "Check Airspace", Options_ViewAirspace);
				}
			}

			menu.AddItem("Sync with solmeDexPlanner", null, Options_solmeDexPlannerSync);
			// The aircraft-profile entry recomputes route data and refreshes the form after a
			// profile change, because performance figures depend on the aircraft.
			AircraftProfile.UI.AddMenuEntry(menu, this, 
				delegate()
				{
					Route.UpdateRouteData(true);
					_OnPlanChanged("ChangedAircraft");
				});
			if (AircraftProfile.Current.IsValid)
				menu.AddItem("Weight/Balance", "Measurements", Options_WBProfile);
			// The sharing states are checked in order: actively sharing, then following another
			// device's plan, then rejecting shared plans. Only the first that applies gets a
			// highlighted stop item. If none applies, the share/export entry is offered.
			if (FlightPlan.IsSharingToOtherDevicesNow)
			{
				menu.AddItem("Stop Sharing with Local Devices", null, Options_StopSharePlan);
				menu.HighlightLastItem();
			}
			else if (FlightPlan.SharedFlightPlanSourceDevice != null)
			{
				menu.AddItem("Stop Accepting Shared Changes", null, Options_StopAcceptingChanges);
				menu.HighlightLastItem();
			}
			else if (FlightPlan.SharedPlanRejectionList.Count > 0)
			{
				menu.AddItem("Stop Rejecting Shared Plans", null, Options_StopRejectingChanges);
				menu.HighlightLastItem();
			}
			else
				menu.AddItem("Share/Export Flight Plan", null, Options_SharePlan);

			menu.AddItem("Import FPL from File", null, _ImportFromFPLAsync);

			AvidyneController.MenuOptions.AddAvidyneOption(menu, this);


			// When any direct-to insertions are present, the only route-cleanup item shown is
			// their removal, and the Real Plan entries are left off.
			bool hasDirectToPoints = false;
			foreach(var wp in Route)
				hasDirectToPoints |= wp.IsDirectToInsertion;

			if (hasDirectToPoints)
				menu.AddItem("Remove 'DirectTo' Insertions", "Close", Options_RemoveDirectToPoints);
			else
			{
				// Real Plan needs at least two real (non-pseudo) waypoints.
				if (CurrentState.FlightPlan.GetRealWaypointCount() >= 2)
					menu.AddItem("Real Plan", null, Options_RealPlan);

				if (Route.IsRealPlanOptimized)
				{
					menu.AddItem("Remove 'RealPlan' Waypoints", "Close", Options_RemoveRealPlanPoints);
					menu.HighlightLastItem();
				}
			}

			// Offered whenever the plan holds a definition to restore, the same condition that
			// turns the Clear button into Restore.
			if (Route.Plan.RestorePlanDef != null)
			{
				menu.AddItem("Restore Original Plan", ImPath.UI("Back.png"), Options_RestorePlan);
				menu.HighlightLastItem();
			}
			menu.Show();
		}

		void Options_StopSharePlan(Coordinate coord, Point point, object tag)
		{
			FlightPlan.IsSharingToOtherDevicesNow = false;
		}
		void Options_StopAcceptingChanges(Coordinate coord, Point point, object tag)
		{
			FlightPlan.SharedFlightPlanSourceDevice = null;
		}
		void Options_StopRejectingChanges(Coordinate coord, Point point, object tag)
		{
			FlightPlan.SharedPlanRejectionList.Clear();
		}

		void Options_RestorePlan(Coordinate coord, Point point, object tag)
		{
			Route.Plan.RestorePlan();
			_OnPlanChanged("RestoreOrig");
		}
		void Options_RemoveDirectToPoints(Coordinate coord, Point point, object tag)
		{
			var res = iMessageBox.ShowModal(this, "Do you want to remove all 'DirectTo' waypoints inserted into this flight plan?",
				"Remove 'DirectTo' Insertions?", iMessageBox.Buttons.YesNo);
			if (res == iDialogResult.Yes)
			{
				Route.Plan.RemoveDirectToInsertions();
				_OnPlanChanged("DirectToRemoved");
			}
		}

		/// <summary>
		/// Real Plan refuses to run while procedures or airways are loaded. It also refuses when
		/// fuel-stop search is on but no fuel price data is present. Otherwise it closes this form
		/// and opens the Real Plan settings form.
		/// </summary>
		void Options_RealPlan(Coordinate coord, Point point, object tag)
		{
			if (CurrentState.FlightPlan.HasPathsLoaded())
			{
				iMessageBox.ShowModal(this, "Real Plan cannot be run if you have procedures or airways in your Flight Plan.", "Real Plan Cannot Run");
				return;
			}
			if (RealPlan.Settings.Current.FindFuelStops && FBO.FuelPrice.Data == null)
			{
				iMessageBox.ShowModal(this, "Real Plan cannot find fuel stops without Fuel Price data.  Please connect to the internet and restart lorriRo to download the latest Fuel price data.",
					"Cannot Find Fuel Stops");
				return;
			}
			// Opens the settings form on the next tick, after this form has closed. The inner
			// check stops a second copy from opening if one appeared in between.
			if (RealPlan.SettingsForm.ActiveInstance == null)
			{
				this.Close();
				Platform.Instance.ExecuteOnNextTick(delegate()
				{
					if (RealPlan.SettingsForm.ActiveInstance == null)
						RealPlan.SettingsForm.ShowForm(false);
				});
			}
		}

		void Options_RemoveRealPlanPoints(Coordinate coord, Point point, object tag)
		{
			iMessageBox.HighlightButtonIndex = 2;
			var res = iMessageBox.ShowModal(this, "Do you want to remove all 'RealPlan' optimization waypoints inserted into this flight plan?",
				"Remove 'RealPlan' Waypoints?", iMessageBox.Buttons.YesNo);
			if (res == iDialogResult.Yes)
			{
				Route.Plan.RemoveRealPlanInsertions();
				_OnPlanChanged("RealPlanRemoved");
			}
		}

		void Options_SharePlan(Coordinate coord, Point point, object tag)
		{
			var menu = new PopupMenu("Select Share/Export Option", Coordinate.Null, Platform.Instance.MousePosition, this);

			menu.AddItem("Share to Local Network", null, _SharePlan_Realtime, null);
			menu.AddItem("Export to Shareable File", null, _ExportToFPL, null);
			menu.AddItem("Share ForeFlight-compatible Link", null, _FFCompatibleShare, null);

			AvidyneController.MenuOptions.AddAvidyneOption(menu, this);
			menu.Show();
		}

		/// <summary>
		/// Pauses acceptance of incoming shared plans while the share prompt is open. The finally
		/// block clears the pause even if the prompt throws.
		/// </summary>
		void _SharePlan_Realtime(Coordinate coord, Point point, object tag)
		{
			var prompt = new SharePlanPrompt();
			try
			{
				FlightPlan.IsAcceptingSharedPlansPaused = true;
				prompt.ShowDialog();
			}
			finally
			{
				FlightPlan.IsAcceptingSharedPlansPaused = false;
			}

		}
		/// <summary>
		/// Writes the bound plan as an FPL file and hands it to the platform share sheet as
		/// text/xml. Any failure is logged with the path it was using.
		/// </summary>
		void _ExportToFPL(Coordinate coord, Point mousePos, object tag)
		{
			string tempPath = null;
			try
			{
				FlightPlan flightPlan = _boundFlightPlan;

				// The file is named after the plan, with the .fpl extension added.
				string fileName = flightPlan.Name + ".fpl";
				// Passing true empties the import/export directory first, so only this export is
				// left in it.
				tempPath = PrepTempPath(FlightPlan.ImportExportDir, fileName, true);
				FlightPlan.FPL.Conversion.SaveFPLtoFile(FlightPlan.FPL.Conversion.ConvertFlightPlantoFPL(flightPlan), tempPath);
				_ShareFile(tempPath, flightPlan.Name, "text/xml");
			}
			catch (Exception ex)
			{
				Log.Error("FlightPlan.ExportFPL() - failed: {0}, {1}", tempPath, ex);
			}
		}

		/// <summary>
		/// Shares a plan link as a URI. A string tag is used as the link as given. Without a tag,
		/// the link is built from the current plan, and an empty result shows an error and stops.
		/// </summary>
		void _FFCompatibleShare(Coordinate coord, Point point, object tag)
		{
			string tempPath = null;
			try
			{
				string txt;
				if (tag != null)
					txt = tag as string;
				else
				{
					txt = _FFMakeForeFlightURL();
					if (string.IsNullOrEmpty(txt))
					{
						iMessageBox.ShowModal(null, "No flight plan to export.", "Unable to Export Flight Plan");
						return;
					}
				}

				FlightPlan flightPlan = _boundFlightPlan;

				_ShareText(txt, flightPlan.Name, isURI:true);
			}
			catch (Exception ex)
			{
				Log.Error("FlightPlan._FFCompatibleShare(): failed: {0}, {1}", tempPath, ex);
			}
		}

		/// <summary>
		/// Prepares a writable path in tempDir and returns it, or null if preparation failed. With
		/// clearDirectoryContents the whole directory is emptied. Without it, only an existing file
		/// of the same name is deleted.
		/// </summary>
		public static string PrepTempPath(string tempDir, string tempFileName, bool clearDirectoryContents)
		{
			string tempPath = null;
			try
			{
				if (clearDirectoryContents)
					Utilities.Paths.TryDeleteDirectoryContents(tempDir, false);
				Utilities.Paths.EnsureDirectoryExists(tempDir);

				// The directory and file name are joined by plain concatenation, so tempDir must
				// already end with a path separator.
				string fullpath = tempDir + tempFileName;
				if (!clearDirectoryContents)
					System.IO.File.Delete(fullpath);

				tempPath = fullpath;
			}
			catch (Exception ex)
			{
				Log.Error("_PrepTempPath() - failed: {0}, {1}", tempPath, ex);
			}
			return tempPath;
		}

		void _ShareText(string text, string title, bool isURI)
		{
			iEssentials.ShareText(text, title, isURI);
		}
		void _ShareFile(string filepath, string title, string mimeType = null)
		{
			iEssentials.ShareFile(filepath, title, mimeType);
		}

		/// <summary>
		/// Prompts for a destination address, prefilled with the licensed email, and mails the link
		/// passed in the tag. Cancelling the keyboard sends nothing. Send failures reported by the
		/// mailer and exceptions both go to the same failure message.
		/// </summary>
		void _FFExportToEmail(Coordinate coord, Point point, object tag)
		{
			string friendlyURI = tag as string;

			try
			{
				bool cancelled;
				string toEmail = KeyboardForm.GetInput(this, "Send to Email Address", null, License.Instance.Email, 5, false,
					1000, lorriRo.Controls.KeyboardMode.Email, out cancelled);
				if (cancelled)
					return;

				Emailer.SendEmail("lorriRo EFB - Flight Plan Export to ForeFlight", toEmail, friendlyURI, null, _FFTellUser_EmailExportFailed);
			}
			catch (Exception ex)
			{
				Log.Error("_FFExportToEmail() - failed with exception: {0}", ex);
				_FFTellUser_EmailExportFailed("");
			}
		}

		static void _FFTellUser_EmailExportFailed(string reasonStr)
		{
			iMessageBox.ShowModal(null, "lorriRo failed to send flight plan to email." + reasonStr, 
				"Export Flight Plan to Email", iMessageBox.Buttons.OK);
		}

		/// <summary>
		/// Returns null when there is no current plan. The share handler above treats null or empty
		/// as nothing to export.
		/// </summary>
		string _FFMakeForeFlightURL()
		{
			var fp = CurrentState.FlightPlan;
			if (fp == null)
				return null;
			return FlightPlan.ConvertToForeFlightURL(fp);
		}

		void Options_ImportPlan(Coordinate coord, Point point, object tag)
		{
			var menu = new PopupMenu("Select Import Option", Coordinate.Null, Platform.Instance.MousePosition, this);
			menu.AddItem("Import FPL from File", null, _ImportFromFPLAsync);
			menu.AddItem("Import FPL from Clipboard", null, _ImportFromClipboard);
			menu.Show();
		}

		/// <summary>
		/// Opens the external-file picker. A null plan passed to the callback means the user
		/// cancelled, and _LoadAsCurrentFlightPlan ignores it.
		/// </summary>
		void _ImportFromFPLAsync(Coordinate coord, Point mousePos, object tag)
		{
			LoadFlightPlanForm.ImportFromExternalFileAsync(
				delegate(FlightPlan fp) { _LoadAsCurrentFlightPlan(fp); });
		}

		void _ImportFromClipboard(Coordinate coord, Point mousePos, object tag)
		{
			iClipboard.GetText(_ImportFromClipboard_Callback);
		}

		/// <summary>
		/// A null clipboard result shows a message. Any text is parsed as FPL.
		/// </summary>
		void _ImportFromClipboard_Callback(string text)
		{
			if (text != null)
			{
				var reader = new StringReader(text);
				_ImportFlightPlanFromReader(reader, text);
			}
			else
			{
				iMessageBox.ShowModal(null, "No text on clipboard", "");
			}
		}

		/// <summary>
		/// Parses FPL text. When parsing fails, the warning and the message quote at most the first
		/// 100 characters of the input.
		/// </summary>
		void _ImportFlightPlanFromReader(TextReader reader, string text = null)
		{
			FlightPlan.FPL fpl = FlightPlan.FPL.Conversion.ParseFPL(reader, "from clipboard");
			if (fpl == null)
			{
				string shortText = (text == null) ? "" : Utilities.LimitLengthWithDots(text, 100);
				Log.Warn("_ImportFromClipboard_Callback() - clipboard text does not parse as an FPL - \n", shortText);
				iMessageBox.ShowModal(null, "Clipboard text is not readable as an FPL Flight Plan" + ":" + "\n"+shortText, "Failed to import FPL");
				return;
			}
			_ConvertFPLAndLoadAsCurrentFlightPlan(fpl);
		}

		/// <summary>
		/// Parsing and conversion are separate steps. Valid FPL can still fail to convert, and that
		/// case gets its own message.
		/// </summary>
		void _ConvertFPLAndLoadAsCurrentFlightPlan(FlightPlan.FPL fpl)
		{
			var fp = FlightPlan.FPL.Conversion.ConvertFPLtoFlightPlan(fpl);
			if (fp == null)
			{
				Log.Error("_ConvertFPLAndLoadAsCurrentFlightPlan() - Failed to convert fpl to lorriRo");
				iMessageBox.ShowModal(null, "Imported FPL is valid, but lorriRo failed to convert it to lorriRo format.", "Failed to import FPL");
				return;
			}

			_LoadAsCurrentFlightPlan(fp);
		}

		/// <summary>
		/// Makes the plan current, saving the previous one. A non-null result from the loader
		/// triggers a map zoom to the plan and a possible IFR disclaimer.
		/// </summary>
		void _LoadAsCurrentFlightPlan(FlightPlan fp)
		{
			if (fp == null)
				return; // i.e. 'Cancelled'

			CurrentState.FlightPlan = fp;
			var ifrDisclaimerName = LoadFlightPlanForm.LoadAsCurrentFlightPlan(fp, savePrevious:true);
			if (ifrDisclaimerName != null)
			{
				LoadFlightPlanForm.UpdateMapZoomForFlightPlan();
				LoadFlightPlanForm.MaybeShowIFRDisclaimer(fp.Name);
			}
			_OnPlanChanged("FlightPlanLoaded");

		}

		/// <summary>
		/// With waypoints present, offers save, save-as, the primary and alternate lists, each
		/// alternate by name, and a reload of the saved copy. With an empty route it goes straight
		/// to the primary plan list.
		/// </summary>
		void btnSaveLoad_Click(iControl ctrl, Point clickPoint)
		{
			var menu = new PopupMenu("Save/Load Options", Coordinate.Null, clickPoint, this);

			if (CurrentState.FlightPlan.Route.Count > 0)
			{
				menu.AddItem("Save current Plan", "Save This Plan", Options_Save);
				menu.AddItem("Save As", "Save This Plan", Options_SaveAs);
				menu.AddItem("Load Primary Plan", menu.ForwardImgPath, false, Options_Load);
				// Alternate loading and reloading need the current plan to exist in the saved
				// list.
				if (CurrentState.FlightPlan.IsSavedToList)
				{
					menu.AddItem("Load Alternate Plan", menu.ForwardImgPath, true, Options_Load);
					if (CurrentState.AlternateFlightPlans.Count > 0)
					{
						foreach(var altName in CurrentState.AlternateFlightPlans)
						{
							menu.AddItem("Activate: " + altName, null, altName, _LoadAlternateFlightPlan);
							menu.HighlightLastItem();
						}
					}

					menu.AddItem("Reload: " + CurrentState.FlightPlan.Name, null, Options_ReloadCurrent);
					menu.HighlightLastItem();
				}

				menu.Show();
			}
			else
			{
				// With an empty route there is nothing to save, so the primary plan list opens
				// directly.
				Options_Load(Coordinate.Null, clickPoint, false);
			}
		}
		#endregion

		void btnFiling_Click(iControl ctrl, Point clickPoint)
		{
			_OnUserSelectBriefingFiling();
		}


		/// <summary>
		/// Tidies the filed-plan store, finds or creates the filed record that matches the current
		/// plan, and builds the briefing/filing menu around it.
		/// </summary>
		void _OnUserSelectBriefingFiling()
		{
			// Runs before the search, so the lookup sees the store after cleanup.
			FlightPlan.FiledPlan.Storage.DoCleanup();

			// First: find a match
			FlightPlan.FiledPlan similarFFP = FlightPlan.FiledPlan.Storage.FindSimilarOrCreate_AndAssociate(CurrentState.FlightPlan,
										FlightPlan.FFPCompatibility.Similar_3_DiffSpeedSmall, out var compat);

			_2OnUserSelectBriefingFiling(similarFFP, compat);
		}

		/// <summary>
		/// Builds a menu that depends on the record's state. Briefing items appear only for records
		/// valid for filing. View or amend items appear for open or archived records. A link to a
		/// different active filing, and new-filing, recent and history entries, are added as they
		/// apply.
		/// </summary>
		void _2OnUserSelectBriefingFiling(FlightPlan.FiledPlan similarFFP, FlightPlan.FFPCompatibility compat)
		{
			if (similarFFP == null)
				return;

			// isExactMatch affects only highlighting and whether a new filing is offered.
			// isPlanClosed comes from the record being archived.
			bool isValidForBrief = similarFFP.IsValidforFssFiling_Maybe;
			bool isExactMatch = compat == FlightPlan.FFPCompatibility.ExactMatch;
			bool isPlanClosed = similarFFP.IsArchived;

			var menu = new PopupMenu("Select Briefing/Filing Option", Coordinate.Null, Platform.Instance.MousePosition, this);
			#region Brief Protocol

			bool isOpenPlan = similarFFP.IsOpen;
			bool needsAmend = isOpenPlan && similarFFP.IsAmendNeeded();

			// Records not valid for filing get no briefing items at all.
			if (isValidForBrief)
			{
				string getBriefText = "Get";
				// Archived records never count as having a briefing to view, even if one is
				// stored.
				bool hasBrief = similarFFP?.Briefing != null && !similarFFP.IsArchived;

				bool needsUpdatedBrief = false;
				if (hasBrief)
				{
					getBriefText = "Refresh";
					menu.AddItem("View Briefing", null, similarFFP,
						delegate(Coordinate coord, Point mouseLoc, FlightPlan.FiledPlan ffp)
						{
							BriefingFilingOption_LastBriefing(ffp, isExactMatch);
						});

					if (isExactMatch)
						menu.HighlightLastItem();
				}
				// Getting or refreshing a briefing is hidden for closed records and for open ones
				// needing amendment. The item is highlighted when the stored briefing is at least
				// 240 minutes old and the aircraft is not in flight.
				if (!isPlanClosed && !needsAmend)
				{
					menu.AddItem(getBriefText + " Briefing", "Find", similarFFP, BriefingFilingOption_GetBriefing);
					var briefing = similarFFP.Briefing;
					if (briefing != null)
						needsUpdatedBrief = briefing.GetAge().TotalMinutes >= 240;

					if (needsUpdatedBrief && !FlightPhaseManager.Instance.IsInFlight)
						menu.HighlightLastItem();
				}
			}
			#endregion

			// If there's an actual active filing, then display a link to that (if they aren't already looking at it):
			string currActivePlanPath = FlightPlan.FiledPlan.ActiveFiled.EnsurePathOrNull();
			// Offered only when the active filing is a different file from the matched record.
			if (currActivePlanPath != null && currActivePlanPath != similarFFP.Filepath)
			{
				FlightPlan.FiledPlan activeFFP = FlightPlan.FiledPlan.Storage.LoadRecord("FlightPhaseChanged-ActivePlan-Mismatch", currActivePlanPath);
				if (activeFFP != null)
				{
					string vwTxt = (activeFFP.IsAmendNeeded()) ? "Amend" : "View";
					menu.AddItem(vwTxt + " Activated Plan", "Check", activeFFP, BriefingFilingOption_ViewDifferentActivePlan);
					menu.HighlightLastItem();
				}
			}

			// Shows Amend when the open record needs amending. Otherwise it shows View followed by
			// the record's state name. It is highlighted when amending is needed or the record is
			// active.
			if (isOpenPlan || isPlanClosed)
			{
				string openFileText = (needsAmend) ? "Amend Filed Plan" : "View " + FlightPlan.FiledPlan.Naming.GetFilenameStateSuffix(similarFFP.State) + " Plan";
				menu.AddItem(openFileText, "Check", similarFFP, BriefingFilingOption_ViewFiledPlan);
				if (needsAmend || similarFFP.IsActive)
					menu.HighlightLastItem();
			}

			if (isValidForBrief)
			{
				// A new filing is offered unless an open record already matches exactly. Any
				// compatibility value ordered after ExactMatch counts as a weaker match. Archived
				// records pass null, so the filing form creates a fresh record.
				if (!isOpenPlan || compat > FlightPlan.FFPCompatibility.ExactMatch)
					menu.AddItem("File New Plan", "BeaconIcon", (isPlanClosed) ? null : similarFFP, BriefingFilingOption_OpenFilingForm);
			}

			// The recent-plans entry appears only when _AreOtherPlans finds another stored record.
			// Here needsAmend is false, so a single other file is enough.
			if (!needsAmend && _AreOtherPlans(similarFFP, needsAmend))
				menu.AddItem("Current Plans & Briefings", "Chart_STAR", BriefingFilingOption_RecentPlans);

			menu.AddItem("View History", "SmallMenuPlates", BriefingFilingOption_ViewHistory);

			menu.Show();
		}

		/// <summary>
		/// Reports whether the recent-filings folder holds enough XML records besides this one. It
		/// needs at least one, or two when needsAmend is true. Errors are logged and treated as
		/// false.
		/// </summary>
		bool _AreOtherPlans(FlightPlan.FiledPlan ffp, bool needsAmend)
		{
			try
			{
				string thisFileName = ffp?.GetFileName();
				DirectoryInfo dir = new DirectoryInfo(FlightPlan.FiledPlan.Storage.RecentFolder);
				// Example: with needsAmend false the limit is 1, so the first file whose name
				// differs from this record's returns true.
				int testLimit = needsAmend ? 2 : 1;
				foreach (FileInfo file in Utilities.EnumerateFiles(dir, "*.xml"))
				{
					if (file.Name == thisFileName)
						continue;
					if (--testLimit <= 0)
						return true;
				}
			}
			catch (Exception ex)
			{
				Log.Error("_AreOtherPlans() - failed: {0}", ex);
			}

			return false;
		}


		/// <summary>
		/// Remembers the take-off and landing codes from the last multi-landing warning. The prompt
		/// repeats only when that pair changes.
		/// </summary>
		static (string takeOffICAO, string landingICAO) _lastWarnedMultiLanding = (null, null);

		/// <summary>
		/// Returns false only when the user declines to brief or file one leg of a plan with
		/// several landings. Plans with a single landing, or a leg pair that was already warned
		/// about, return true without asking.
		/// </summary>
		bool _PromptUserForMultiLeg(FlightPlan fp)
		{
			var loc = GPS.Instance.Location;
			var multiLeg = new FlightPlan.FiledLeg(fp, CurrentState.Aircraft.Location, true);

			if (multiLeg.IsMultiLegPlan)
			{// Check and make sure they still want to file:
				// Asks only when the computed leg differs from the pair last warned about.
				if (multiLeg.TakeOffWP.ObjectCode != _lastWarnedMultiLanding.takeOffICAO ||
					multiLeg.LandingWP.ObjectCode != _lastWarnedMultiLanding.landingICAO)
				{
					iMessageBox.HighlightConfirmButton();
					var reply = iMessageBox.ShowModal(null,
						"Your flight plan has more than one Landing defined.  lorriRo EFB is assuming that your next take-off will be from '" + multiLeg.TakeOffWP.DisplayName + 
						"', and your next landing will be '" + multiLeg.LandingWP.DisplayName + "'." +
						"\n\n" +
						"Do you still want to Brief or File this leg of your plan with Flight Services?",
						"Multiple Landings - Brief/File Partial Plan",
						iMessageBox.Buttons.YesNo);
					_lastWarnedMultiLanding = (multiLeg.TakeOffWP.ObjectCode, multiLeg.LandingWP.ObjectCode);
					if (reply == iDialogResult.No)
					{
						// Declining replaces the remembered pair with empty codes, so the prompt
						// is not skipped on the next try.
						_lastWarnedMultiLanding = ("", "");
						return false;
					}
				}
			}
			return true;
		}

		void BriefingFilingOption_LastBriefing(FlightPlan.FiledPlan ffp, bool ffpIsMatch)
		{
			FlightPlanFilingForm.ViewBriefing(this, ffp);
		}

		/// <summary>
		/// Before requesting a briefing, an unfiled record takes its departure time from the linked
		/// plan. A record that is too late and already filed is sent to its view. One that is too
		/// late but unfiled is offered a new departure time and then retried. Any other record
		/// opens the briefing options.
		/// </summary>
		void BriefingFilingOption_GetBriefing(Coordinate coord, Point mouseLoc, FlightPlan.FiledPlan similarFFP)
		{
			// Filed records keep their filed departure time. Only unfiled ones follow the plan.
			if (!similarFFP.WasFiled)
			{
				if (similarFFP.AssociatedPlan != null)
				{
					var dt = similarFFP.AssociatedPlan.DepartureTimeUTC;
					if (dt != similarFFP.DepartureTimeUTC)
						similarFFP.SetDepartureTimeUTC("GetBrief.UpdateDT", dt);
				}
			}

			if (similarFFP.IsTooLateForBriefing)
			{
				string dtStr = Utilities.GetDateTimeText(similarFFP.DepartureTimeLocal, true);
				bool tooPastDue = similarFFP.WasFiled;
				// A filed record cannot be moved forward here, so the user is sent to view it,
				// where it can be closed, cancelled or amended.
				if (tooPastDue)
				{
					iMessageBox.ShowModal(this,
						"You cannot get a Briefing, because your current Filed Plan Departure time '" + dtStr + "' has either Expired or " +
						"was scheduled for Departure more than 2 hours ago.\n\n" +
						"This Filed Plan needs to either be Closed, Cancelled, or Amended to set a future Departure date.",
						"Departure too Late for Briefing");
					BriefingFilingOption_ViewFiledPlan(coord, mouseLoc, similarFFP);
					return;
				}
				
				iMessageBox.HighlightConfirmButton();
				var reply = iMessageBox.ShowModal(this,
					"You cannot get a Briefing, because your Flight Plan Departure time '" + dtStr + "' is more than 2 hours in the Past.\n\n" +
					"Would you like to set this to a future time now?",
					"Departure too Late for Briefing", iMessageBox.Buttons.OKCancel, "Set Departure");
				if (reply == iDialogResult.OK)
				{
					// Proposes a departure 45 minutes from now, rounded to a 15-minute mark. The
					// user can still change it in the picker that follows.
					var dt = Utilities.RoundDateTimeTo15Min("FixingLateDT", Time.Now.AddMinutes(45));
					similarFFP.SetDepartureTimeLocal("FixingTooLate", dt);
					// Calls itself again only when the user confirms a new time, so the lateness
					// check runs once more on the updated record.
					if (FlightPlan.Filing.UserSelectDepartureTimeLocal(this, similarFFP, _ => Refresh()))
						BriefingFilingOption_GetBriefing(coord, mouseLoc, similarFFP);
				}
				return;
			}

			// Valid:
			BriefingOptionsForm.ShowDialog(similarFFP);
		}

		/// <summary>
		/// A null record means the previous one was archived, so a fresh filed record is created
		/// from the current plan.
		/// </summary>
		void BriefingFilingOption_OpenFilingForm(Coordinate coord, Point mouseLoc, FlightPlan.FiledPlan ffpOrNull)
		{
			if (ffpOrNull == null)
				ffpOrNull = FlightPlan.FiledPlan.Create(CurrentState.FlightPlan);

			OpenFilingForm(this, ffpOrNull);
		}
		public static void OpenFilingForm(IForm parentForm, FlightPlan.FiledPlan ffp)
		{
			FlightPlanFilingForm.ShowDialogAsync(parentForm, ffp);
		}


		void  BriefingFilingOption_ViewDifferentActivePlan(Coordinate coord, Point mouseLoc, FlightPlan.FiledPlan activeFFP)
		{
			FlightPlanFilingForm.ShowDialogAsync(this, activeFFP);
		}

		void BriefingFilingOption_ViewFiledPlan(Coordinate coord, Point mouseLoc, FlightPlan.FiledPlan ffp)
		{
			FlightPlanFilingForm.ShowDialogAsync(this, ffp, _boundFlightPlan);
		}

		void BriefingFilingOption_RecentPlans(Coordinate coord, Point mouseLoc, object tag)
		{
			FlightPlanFilingForm.ShowFiledPlanSelectionForm();
		}

		void BriefingFilingOption_ViewHistory(Coordinate coord, Point mouseLoc, object tag)
		{
			FlightPlanFilingForm.ShowHistoryForm();
		}



		#region Route Options

		void Options_AddWaypoint(Coordinate coord, Point point, object tag)
		{
			_AddWaypoint();
		}

		void Options_SetDeparture(Coordinate coord, Point point, object tag)
		{
			_SetDeparture();
		}

		void Options_ClearPlates(Coordinate coord, Point point, object tag)
		{
			Charts.Controller.LastChartViewedPerAirport.Clear();
			FlightPlan.SetPlatesDirty("ClearPlates", CurrentState.FlightPlan);
			Charts.Controller.PlateOverlay.ShowChart(null, false);
		}
		void Options_ClearAll(Coordinate coord, Point point, object tag)
		{ClearAllWaypoints();	}

		/// <summary>
		/// Clears every waypoint and refreshes the form. An exception is logged instead of thrown.
		/// </summary>
		void ClearAllWaypoints()
		{
			try
			{
				CurrentState.FlightPlan.ClearFlightPlan();
				_OnPlanChanged("FlightPlanCleared");
			}
			catch (Exception ex)
			{
				Log.ErrorLimited("FlightPlanForm.ClearAllWaypoints() - exception: {0}", ex);
			}
		}

		void Options_Reverse(Coordinate coord, Point point, object tag)
		{
			_ReverseRoute();
		}

		/// <summary>
		/// Reverses the plan's order and refreshes the form. OnLoaded is called afterwards on the
		/// reversed plan.
		/// </summary>
		private void _ReverseRoute()
		{
			try
			{
				CurrentState.FlightPlan.Reverse();
				_OnPlanChanged("FlightPlanReversed");
				CurrentState.FlightPlan.OnLoaded();
			}
			catch (Exception ex)
			{
				Log.ErrorLimited("FlightPlanForm.Reverse() - exception: {0}", ex);
			}
		}

		void Options_SaveAs(Coordinate coord, Point point, object tag)
		{
			string name = SaveFlightPlan_AS(this, CurrentState.FlightPlan);
			if (name != null)
			{
				this.TxtFlightPlanName.Text = name;
				_OnPlanChanged("FlightPlanSavedAs");
			}
		}

		/// <summary>
		/// Prompts for a name and saves the plan under it, adding it to the saved list. An empty or
		/// cancelled name returns null and changes nothing. A name already used by another saved
		/// plan needs confirmation to overwrite. Returns the name used.
		/// </summary>
		public static string SaveFlightPlan_AS(IForm parentForm, FlightPlan fp)
		{
			var name = UI.Instance.Keyboard_GetInput(parentForm,
					"Edit Name for this flight plan",
					"Save", fp.Name);

			if (String.IsNullOrEmpty(name))
				return null;

			// Keeping the plan's own name never triggers the overwrite prompt.
			if (name != fp.Name && FlightPlan.FindByName(name))
			{
				iMessageBox.HighlightConfirmButton();
				var reply = iMessageBox.ShowModal(
					  null  /* i.e. used modeless */,
					  "Another flight plan in your list already has the name '" + name + "'." +
					  "\n\n" +
					  "Do you want to overwrite this other flight plan with the current one?",
					  "Overwrite Existing Flight Plan?",
					  iMessageBox.Buttons.YesNo, "Yes, Overwrite");
				if (reply == iDialogResult.No)
					return null;
			}

			// The flag and the name are set before SaveAs, so the stored copy is marked as listed
			// under the new name.
			fp.IsSavedToList = true;
			fp.Name = name;
			fp.SaveAs(name);

			return name;
		}
		/// <summary>
		/// A plan not yet in the list, or one given a new name, goes through the rename path, which
		/// also updates the header. Re-saving the same listed name just saves in place.
		/// </summary>
		void Options_Save(Coordinate coord, Point point, object tag)
		{
			FlightPlan flightPlan = CurrentState.FlightPlan;

			string name = UI.Instance.Keyboard_GetInput(this, 
				"Edit Name for this flight plan", 
				"Save", flightPlan.Name);
			if (!string.IsNullOrEmpty(name))
			{

				if (!flightPlan.IsSavedToList || name != flightPlan.Name)
				{
					LoadFlightPlanForm.RenameFlightPlan(name, flightPlan);
					this.TxtFlightPlanName.Text = flightPlan.Name;
					_OnPlanChanged("FlightPlanSaved");
				}
				else
				{
					flightPlan.Save();
				}
			}
		}

		/// <summary>
		/// _OnShowing sets these two flags. Nothing in this form reads them.
		/// </summary>
		bool _needsToBindFlightPlan = false, _bindFlightPlanNow = false;

		/// <summary>
		/// The central refresh after any plan edit. It retries the filed-plan link, recomputes
		/// flight statistics, updates the rule label, rebuilds the scroll panel and redraws the
		/// header. It then scrolls an expanded procedure into place, pushes the plan to sharing
		/// devices, and redraws the scroll panel.
		/// </summary>
		internal void _OnPlanChanged(string reason)
		{
			_FirstShowConnectFFP();
			// Stats must be fresh before BindFormData, because the controls show leg times and
			// fuel read from the waypoints.
			CurrentState.FlightData.UpdateFlightPlanStats(true);

			this.LblPlan.Text = _GetPlanLblText();

			BindFormData();

			DrawnPanel.Draw(reason);

			// After expanding a procedure, scroll so the selected procedure point is where the procedure row was.
			if (_ExpandedProcedureControl != null)
			{
				foreach (var ctrl in MainScrollPanel.DrawnControls)
				{
					ProcedurePointControl procPoint = ctrl as ProcedurePointControl;
					if (procPoint != null && procPoint.LoadedPath == _ExpandedProcedureControl.LoadedPath)
					{
						if (_ExpandedProcedurePoint == null ||
							_ExpandedProcedurePoint == procPoint.Waypoint)
						{// This is the one.
							// _ExpandedProcedureControl is no longer in the panel, but its Top
							// still gives where the collapsed box was drawn. Its point labels are
							// 30 pixels apart, starting 30 below the top. Example: box top 400,
							// clicked point index 2, new control top 700. Then yDiff = 700 - 460 =
							// 240, which is applied on the next tick.
							int yDiff = procPoint.Top - (_ExpandedProcedureControl.Top + 30 + 30 * procPoint.Index); 
							Platform.Instance.ExecuteOnNextTick(delegate() {
								MainScrollPanel.ScrollY += yDiff;
							});
							break;
						}
					}
				}
				// Cleared whether or not a match was found, so a later refresh does not scroll
				// again.
				_ExpandedProcedurePoint = null;
				_ExpandedProcedureControl = null;
			}
			
			// Live sharing sends every edit automatically, not marked as user-initiated.
			if (FlightPlan.IsSharingToOtherDevicesNow)
				DataSharing.Instance.ShareFlightPlan(CurrentState.FlightPlan, isUserInitiated:false); 
			MainScrollPanel.Draw("PathExpanded");
		}

		/// <summary>
		/// Reloads the saved copy of the current plan by name, dropping unsaved edits. Failure,
		/// from either the lookup or the load, is logged and reported.
		/// </summary>
		void Options_ReloadCurrent(Coordinate coord, Point point, object tag)
		{
			string name = CurrentState.FlightPlan.Name;
			var flightPlan = FlightPlan.LoadByName(name, false);
			if (flightPlan != null && LoadFlightPlanForm.LoadAsCurrentFlightPlan(flightPlan, savePrevious:true) != null)
			{
				_OnPlanChanged("FlightPlanReloaded");
			}
			else
			{
				Log.Error("ReloadCurrentFlightPlan() - failed: {0}", name, flightPlan);
				iMessageBox.ShowModal(null,
					"Current Flight Plan failed to reload.  Please load another flight plan instead.",
					"Reload Current Flight Plan - FAILED");
			}
		}
		/// <summary>
		/// Opens the plan list as a dialog and refreshes afterwards whether or not a plan was
		/// chosen.
		/// </summary>
		void Options_Load(Coordinate coord, Point point, bool isAlternate)
		{
			try
			{
				UI.Instance.FlightPlanListForm_Create(this, isAlternate).ShowDialog();
				_OnPlanChanged("FlightPlanLoaded");
			}
			catch (Exception ex)
			{
				Log.ErrorLimited("FlightPlanForm.Load() - exception: {0}", ex);
			}
		}

		void Options_solmeDexPlannerSync(Coordinate coord, Point point, object tag)
		{
			solmeDexPlannerSyncForm.ShowForm(this);
		}

		void Options_WBProfile(Coordinate coord, Point point, object tag)
		{
			_OpenWeightBalanceForm();
		}

		/// <summary>
		/// Switches the map to its last full aviation mode, saves the plan, and closes with
		/// ViewAirspaces so the caller opens the airspace check.
		/// </summary>
		void Options_ViewAirspace(Coordinate coord, Point point, object tag)
		{
			try
			{
				MapModeController.SetToLastFullAviationMapMode();

				CurrentState.AviationMap.SetMapChanged("FPF.Airspaces");
				CurrentState.App.SaveCurrentFlightPlan();
				_dialogResult = FlightPlanForm.DialogResult.ViewAirspaces;
				this.Close();
			}
			catch (Exception ex)
			{
				Log.ErrorLimited("FlightPlanForm.ViewAirspace() - exception: {0}", ex);
			}
		}

		void Link_SetAltitudes(iControl ctrl, Point mouseLoc)
		{
			Options_SetAltitudes(Coordinate.Null, mouseLoc, null);
		}


		/// <summary>
		/// Saves the plan and closes with SetAltitudes so the caller opens altitude planning. The
		/// estimates label and the altitude links in route controls all end up here.
		/// </summary>
		void Options_SetAltitudes(Coordinate coord, Point point, object tag)
		{
			try
			{
				CurrentState.AviationMap.SetMapChanged("FPF.SetAlt");
				CurrentState.App.SaveCurrentFlightPlan();
				_dialogResult = FlightPlanForm.DialogResult.SetAltitudes;
				this.Close();

			}
			catch (Exception ex)
			{
				Log.ErrorLimited("FlightPlanForm.SetAltitudes() - exception: {0}", ex);
			}
		}
		#endregion

		#region Bind Form Data

		/// <summary>
		/// Rebuilds the whole scroll panel from the current plan. It resets the button cursor,
		/// binds _boundFlightPlan and clears the old controls. It then adds a row per displayed
		/// waypoint or group, a route summary between rows, border outlines around procedure
		/// groups, and the buttons and estimate labels beneath. Layout is suspended while building.
		/// </summary>
		protected override void OnBindFormData()
		{
			base.OnBindFormData();
			// _lastBtn and _btnY are the flow cursor for _AddButton. They are reset so the buttons
			// start again on a new row.
			_lastBtn = null;
			_btnY = 20;
			// Captured once per bind. The export and edit handlers use it, and
			// _HandleFlightPlanChanged compares against it to ignore changes to other plans.
			_boundFlightPlan = CurrentState.FlightPlan;

			_ConfigClrButtonTxt();

			// When the route is empty the bottom button only loads, so its label says so.
			if (BtnSaveLoad != null)
				BtnSaveLoad.Text = (_boundFlightPlan.Route.Count > 0) ? "Save / Load" : "Load Plan";

			try
			{
				SuspendLayout();		// Don't Draw me till I'm ready...

				MainScrollPanel.ClearControls();

				this.TxtFlightPlanName.Text = CurrentState.FlightPlan.Name;


				// The hidden 100x40 press target at the top-right of the scroll panel. It is
				// recreated on every bind because the panel was just cleared.
				_secretPanel = MainScrollPanel.AddControl(new iPanel(new Rectangle(MainScrollPanel.Width - 100, 0, 100, 40)));
				_secretPanel.BorderPen = null;
				_secretPanel.IsClickable = true;

				int waypointNumber = 0;
				// With an aircraft ID, a clickable aircraft label goes at the top, and every row
				// below is pushed down 40 pixels.
				if (!string.IsNullOrEmpty(AircraftProfile.Current.AircraftID))
				{
					string txt = "Aircraft: " + AircraftProfile.Current.DisplayName;
					var acLbl = MainScrollPanel.AddControl(new iLabel(txt, new Rectangle(40, 0, 380, 50), align:0, iFonts.Tahoma16Underlined, textColor: iColors.UI.TextLink));
					acLbl.IsLink = true;
					acLbl.IsClickable = true;
					acLbl.Click += lblACP_Click;
					this._scrollPanelYOffset = 40;
				}
				else
				{
					this._scrollPanelYOffset = 0;
				}


				List<Waypoint> pathWaypoints = new List<Waypoint>();
				var addedRCs = new List<RouteControl>( Route.Count);

				// Running y position for the next row. AddWaypointControl,
				// AddProcedurePointControl and AddProcedureControl advance it by reference.
				int y = 7 + this._scrollPanelYOffset;

				// RouteControls will appear between Waypoint & ProcedurePoint controls.
				iControl ctrl = null, prevWPCtrl = null;

				// RouteControl state-machine variables:
				RouteControl rc = null, prevRC = null;
				// Airway entry/exit hack:
				IRoutePath prevProc = null;
				iControl prevWPorProc = null;
				// Reset so the first procedure-point control of this bind starts a new path and
				// resets its remembered altitude.
				FlightPlanForm.ProcedurePointControl.PrevShownPath = null;

				// Procedure-point controls are numbered from zero again on each bind. Index 0 gets
				// the header lines, and the scroll adjustment in _OnPlanChanged uses these
				// indices.
				_ppcIndex = 0;

				bool hasFuelStopLandings = false;
				int rcTop = 0;
				int rcX = 0;
				// i may jump forward inside the loop when a collapsed group swallows the waypoints
				// that follow.
				for (int i = 0; i < Route.Count; i++)
				{
					Waypoint waypoint = Route[i];


					// Non-procedural pseudo waypoints get no row of their own.
					if (waypoint.IsNonProceduralPseudoWaypoint)
						continue;

					Waypoint.WaypointTypeInfo.AirportWaypointInfo awInfo = waypoint.AirportTypeInfo;
					if (awInfo != null)
					{// If the first airport has procedures defined, but they have not been chosen, create the default procdure definitions here:
						ILoadedProcedure newProc = null;
						// Only an approach with no waypoints yet, or an empty arrival, gets a
						// placeholder box, and only if the plan allows that plate to be loaded.
						if (awInfo.LoadedApproach != null && awInfo.LoadedApproach.Waypoints.Count == 0)
							newProc = awInfo.LoadedApproach;
						else if (awInfo.LoadedArrival != null && awInfo.LoadedArrival.IsEmpty && awInfo.LoadedArrival.Waypoints.Count == 0)
							newProc = awInfo.LoadedArrival;
						if (newProc != null && Route.Plan.CanProcedureBeLoaded(newProc.Plate))
						{
							ctrl = AddProcedureControl(waypointNumber, newProc, newProc.Waypoints, x: 0, y: ref y);

							// A new group is starting, so the border around the group before it is
							// closed. Its height runs from that group's first control to this one,
							// less 2 pixels.
							if (prevProc != null)
							{//Insert an end-border around the preceeding route path
								int hght = ctrl.Top - prevWPorProc.Top - 2;
								if (waypoint.PathOwner != null)
								{
									ctrl.Location = new Point(ctrl.Location.X, ctrl.Location.Y + 2);
									y += 2;
								}
								// The border is as wide as the group's own control when that group
								// is expanded. Otherwise it reaches the right edge of the last
								// route control.
								int wd = (this._boundFlightPlan.ExpandedPath == prevProc) ? prevWPorProc.Width : rc.Right;
								var borderFrm = new Rectangle(prevWPorProc.Left + FlightPlanForm.WaypointControl.PanelIndent + 1, prevWPorProc.Top, wd - FlightPlanForm.WaypointControl.PanelIndent - 3, hght);
								var borderPanel = MainScrollPanel.AddControl(new iPanel(borderFrm));
								borderPanel.BorderPen = FlightPlanForm.ProcedureControl.GetOutlinePen(prevProc);
								prevProc = null;
							}
							prevWPorProc = ctrl;
							prevProc = newProc;
						}
					}

					// A waypoint inside a path that is not the expanded one is shown as a single
					// box for the whole group.
					if (waypoint.PathOwner != null && waypoint.PathOwner != this._boundFlightPlan.ExpandedPath)
					{// Create a generic group for this Procedure:
						pathWaypoints.Clear();

						var pathOwner = waypoint.PathOwner;
						Waypoint currWP = waypoint;
						// Collects this waypoint and each one after it with the same path owner.
						// Non-procedural pseudo waypoints are consumed but not listed, and do not
						// end the group. The loop stops at the end of the route or at the first
						// real waypoint owned by something else, leaving i on the last consumed
						// entry.
						while (true)
						{
							if (!currWP.IsNonProceduralPseudoWaypoint)
								pathWaypoints.Add(currWP);
							currWP = (i < Route.Count-1) ? Route[i+1] : null;
							if (currWP == null || (currWP.PathOwner != pathOwner && !currWP.IsNonProceduralPseudoWaypoint))
								break;

							i++;
						}
						// One extra pixel of space above the group box.
						y++;

						ctrl = AddProcedureControl(waypointNumber, pathOwner, pathWaypoints, x: 0, y: ref y);
					}
					else if (waypoint.PathOwner != null)
					{// Display Proc. Point
						// Inside the expanded path, each waypoint gets its own procedure-point
						// row.
						bool isFirst = (waypoint.PathOwner == prevProc) ? false : true;
						ctrl = AddProcedurePointControl(waypointNumber, waypoint, isFirst, x: 0, y: ref y);
					}
					else
					{// Regular waypoint display:
						// A waypoint with no path owner gets a standard waypoint row.
						ctrl = AddWaypointControl(waypointNumber, waypoint, x: 0, y: ref y);
					}

					// In the wide layout the previous route summary sits beside the seam between
					// two rows. Whichever side is shorter is stretched: this row grows if the
					// summary is taller than the average of the two row heights, and otherwise the
					// summary grows.
					if (prevRC != null)
					{
						if (!_isNarrow)
						{
							int prevH = prevRC.Height;
							// Example: previous summary 92 high, rows 92 and 76 high. The average
							// is 84, so this row grows by 8 and y moves down 8.
							int midH = (prevWPCtrl.Height + ctrl.Height) >> 1;
							int extraHgt = prevRC.Height - midH;
							if (extraHgt >= 0)
							{
								ctrl.Height += extraHgt;
								y += extraHgt;
							}
							else
								prevRC.Height -= extraHgt;
						}
						// Horizontal position for the totals. In portrait it is fixed at 250
						// (compact) or 480. In landscape it is derived from the last route
						// summary's left edge.
						_totalsX = Constants.IsPortraitMode ? (Constants.IsCompactLayout ? 250 : 480) : prevRC.Left - (Constants.IsCompactLayout ? 45 : 15);
					}
					// In the wide layout each row starts 1 pixel above the previous row's bottom,
					// so adjacent borders overlap.
					if (!_isNarrow && prevWPCtrl != null)
					{
						ctrl.Top = prevWPCtrl.Bottom - 1;
					}

					// When the path owner changes, the border around the group that just ended is
					// drawn. If the new row starts another group, that row is moved 2 pixels down
					// to leave a gap, and the group's first control and path are remembered for
					// its own border later.
					if (waypoint.PathOwner != prevProc)
					{
						if (prevProc != null)
						{// Insert an end-border around the preceeding route path
							// In the narrow layout the group ends at the route summary stacked
							// below it. In the wide layout it ends at the current row.
							int hght = (_isNarrow ? rc : ctrl).Top - prevWPorProc.Top - 2;
							if (waypoint.PathOwner != null)
							{
								ctrl.Location = new Point(ctrl.Location.X, ctrl.Location.Y + 2);
								y += 2;
							}
							int wd = (this._boundFlightPlan.ExpandedPath == prevProc && _isNarrow) ? rc.Right : prevWPorProc.Width;
							var borderFrm = new Rectangle(prevWPorProc.Left + FlightPlanForm.WaypointControl.PanelIndent + 1, prevWPorProc.Top, wd - FlightPlanForm.WaypointControl.PanelIndent - 3, hght);
							var borderPanel = MainScrollPanel.AddControl(new iPanel(borderFrm));
							borderPanel.BorderPen = FlightPlanForm.ProcedureControl.GetOutlinePen(prevProc);
							prevProc = null;
						}
						if (waypoint.PathOwner != null)
						{
							prevWPorProc = ctrl;
							prevProc = waypoint.PathOwner;
						}
					}

					var awInf = awInfo;
					// An airport whose loaded departure has no waypoints yet gets a placeholder
					// departure box after its own row.
					if (awInf != null && awInf.LoadedDeparture != null && awInf.LoadedDeparture.Waypoints.Count == 0)
					{// Add the departure
						var loadedDep = awInf.LoadedDeparture;
						// Both conditions are always evaluated. The box is added only when the
						// plate counts as loaded and can be loaded.
						if (_boundFlightPlan.IsProcedureLoaded(loadedDep.Plate, false) & _boundFlightPlan.CanProcedureBeLoaded(loadedDep.Plate))
						{
							ctrl = AddProcedureControl(waypointNumber, loadedDep, loadedDep.Waypoints, x: 0, y: ref y);
							prevWPorProc = ctrl;
							prevProc = loadedDep;
						}
					}

					// There may be non-procedural pseudo waypoints, we need to skip past them to get to the actual next route point.
					Waypoint nextWaypoint = null;
					// Skips trailing pseudo waypoints to find the real next point, which the leg
					// summary spans.
					if (i < Route.Count - 1)
					{
						int offs = 1;
						nextWaypoint = Route[i + offs];
						while (nextWaypoint != null && nextWaypoint.IsNonProceduralPseudoWaypoint)
						{
							offs++;
							nextWaypoint = Route[i + offs];
						}
					}

					// The last displayed row has no next point, so no leg summary is added after
					// it.
					if (nextWaypoint != null)
					{
						// A landing marked as a fuel stop, other than the first waypoint, means
						// the route needs an overall totals row at the end.
						if (waypoint != Route.FirstWaypoint && waypoint.IsLanding && waypoint.IsFuelStop)
							hasFuelStopLandings = true;
						_AddRouteCtrl(addedRCs, waypointNumber, waypoint, nextWaypoint, ctrl, prevRC, ref rc, out rcTop, out rcX, ref y);
					}

					// Carried forward so the next row can be balanced against this leg summary.
					prevRC = rc;

					prevWPCtrl = ctrl;
					waypointNumber++;
				}

				// The control that everything below the list is measured from. It is the last row,
				// or else the last drawn control when the loop added no rows.
				iControl calcOffsetCtl = (ctrl != null) ? ctrl : MainScrollPanel.DrawnControls[MainScrollPanel.DrawnControls.Count - 1];

				// With fuel stops, the per-leg cumulative lines restart at each stop, so a totals
				// RouteControl for the last waypoint is appended. Its null end waypoint makes
				// RouteControl show totals from the start.
				if (hasFuelStopLandings)
				{
					if (_isNarrow)
					{
						rcTop = ctrl.Bottom - 1;
						rcX = 1;
					}
					else
					{
						rcTop = (rc != null) ? rc.Bottom - 1 : ctrl.Frame.Top + (CtrlHeight - 1) / 2;
						rcX = ctrl.Width - 1;
					}
					// It becomes the new measuring control when it reaches lower than the last
					// row.
					rc = AddRouteControl(waypointNumber, Route.LastWaypoint, null, rcX, rcTop, false, false);
					addedRCs.Add(rc);
					if (rc.Bottom > calcOffsetCtl.Bottom)
						calcOffsetCtl = rc;
				}

				// The default button row for a route that ends up with no rows.
				y = 60;

				int padding = 3;
				// A route with at least one leg puts the edit buttons 7 pixels under the list.
				// With two or more points it adds the wind note and the departure-time link below
				// them.
				if (Route.Count > 0 && rc != null && ctrl != null)
				{
					y = calcOffsetCtl.Top + calcOffsetCtl.Height + 7;
					_btnY = y;
					AddNextWaypointAltitudesEtcButtons();

					if (Route.Count > 1)
					{
						// Add Cumulative Estimates
						if (_totalsX < 5)
							_totalsX = 5;

						// Estimates count as including winds only when some altitude is set, the
						// winds database is enabled, and the lookahead is below 999000000 minutes.
						bool hasWinds = !Route.AreAllAltitudesNull() && Winds.Database.IsEnabled && Winds.Database.Instance.Times.QueryMinutesAhead < 999000000;
						string label = (hasWinds) ? "Estimates Include Winds." : "(Estimates EXCLUDE Winds)";
						y = _lastBtn.Bottom + 12;
						var linkColor = (hasWinds) ? iColors.UI.TextLink : iColors.UI.RedLink;
						var labelCtrl = AddPanelControl(new iLabel(label, new Rectangle(padding, y, PanelWidth1, 40), align:0, 
							iFonts.Tahoma10Italic, textColor: linkColor)) as iLabel;
						labelCtrl.IsClickable = true;
						labelCtrl.Click += Link_SetAltitudes;

						// Any start time later than 300 days ago counts as a real departure time,
						// which is then shown in local time with its UTC offset.
						if (Route.StartTimeUTC > Time.UtcNow.AddDays(-300))
						{
							y = labelCtrl.Bottom - 7;
							string depTime = Utilities.GetDateTimeText(Route.StartTimeUTC.ToLocalTime());
							label = "Departure(local): " + depTime + "(" + Time.GetTimeZoneUTCOffset() + ")";
							var labelCtrl2 = AddPanelControl(new iLabel(label, new Rectangle(padding, y, MainScrollPanel.Width - padding - 5, 40), align:0, iFonts.Tahoma12Bold, textColor: iColors.UI.TextLink)) as iLabel;
							labelCtrl2.IsClickable = true;
							labelCtrl2.Click += Link_SetAltitudes;
						}

						calcOffsetCtl = MainScrollPanel.DrawnControls[MainScrollPanel.DrawnControls.Count - 1];

						y = calcOffsetCtl.Bottom + 5;
					}
				}

				// An empty route gets a starter set of buttons: alternate or previous plan if
				// present, Enter Flight Plan, weight and balance or Aircraft, and the avionics
				// button when enabled.
				if (Route.Count == 0)
				{
					bool isPrevPlan = (CurrentState.PreviousFlightPlan != null);
					bool showAvidyne = AvidyneController.ShouldShowAvidyneSelected;
					const int BIG_BTN_W = 250;
					const int SMLL_BTN_W = 150;
					// When the avionics button is shown, the secondary buttons shrink to 150
					// pixels to fit beside it. Otherwise they are 250.
					int w = (showAvidyne) ? SMLL_BTN_W : BIG_BTN_W;
					padding = 12;

					_btnY = y;
					_AddOtherPlanButtons(isPrevPlan, w);

					_AddButton("Enter Flight Plan", BIG_BTN_W, isHighlighted:true, butDeparture_Click);

					if (AircraftProfile.Current.IsValid)
					{
						string btnTxt = (w > 240) ? "Weight/Balance" : "Wt/Bal";
						_wbBtn = _AddButton(btnTxt, w, false, butWeightBalance_Click);
					}
					else
					{
						_wbBtn = _AddButton("Aircraft", w, false, butCreateACP_Click);
						_wbBtn.Highlighted = true;
					}

					if (showAvidyne)
					{
						_avidyneBtn = _AddButton("Avidyne", w, true, butAvidyne_Click);
						_lastBtn = _avidyneBtn;
					}
				}
				else if (rc == null)
				{
					// A single-waypoint route has no leg summary, so the buttons go 8 pixels under
					// its row.
					y = calcOffsetCtl.Frame.Top + calcOffsetCtl.Frame.Height + 8;
					_btnY = y;
					AddNextWaypointAltitudesEtcButtons();
				}
				
				// Run after the rows are built and before layout resumes.
				CurrentState.FlightPlan.AutoDetectTarget();
			}
			finally
			{
				ResumeLayout();		// OK, now I'm ready to be drawn
			}

			CurrentState.AviationMap.SetMapChanged("FPF.BindData");
			MainScrollPanel.Invalidate();
		}

		/// <summary>
		/// Adds the leg summary between waypoint and nextWaypoint and fits it against the rows. In
		/// the narrow layout it goes directly under the row. In the wide layout it goes to the
		/// right, either centred on the row's middle or chained below the previous summary,
		/// whichever side is shorter being stretched.
		/// </summary>
		void _AddRouteCtrl(List<RouteControl> routeControls, int index, Waypoint waypoint, Waypoint nextWaypoint, 
			iControl wpCtrl, RouteControl prevRouteCtrl, ref RouteControl routeCtl, out int rcTop, out int rcX, ref int y)
		{
			// Highlighted as the current leg only when its end point is the in-flight target.
			bool isCurrent = (nextWaypoint == CurrentState.FlightPlan.CurrentTargetWaypoint && FlightPhaseManager.Instance.IsInFlight);

			if (_isNarrow)
			{
				rcTop = wpCtrl.Bottom - 1;
				rcX = 1;
			}
			else
			{
				// routeCtl still holds the previous summary. The first summary starts half a row
				// height down, and later ones start 1 pixel above the previous one's bottom.
				// Example: CtrlHeight 92 puts the first at the row's top plus 45.
				int rcTop2 = (routeCtl == null) ? wpCtrl.Frame.Top + (CtrlHeight - 1) / 2 : routeCtl.Bottom - 1;
				rcTop = rcTop2;
				rcX = wpCtrl.Width - 1;
			}

			routeCtl = AddRouteControl(index, waypoint, nextWaypoint, rcX, rcTop, isProcControl:(wpCtrl is ProcedureControl), isCurrent:isCurrent);
			routeControls.Add(routeCtl);

			if (_isNarrow)
				y = routeCtl.Bottom-1;
			else
			{
				// + binds tighter than >>, so this is the row's vertical midpoint. Example: Top
				// 100 and Bottom 192 give 146.
				int midYOffs = wpCtrl.Top + wpCtrl.Bottom >> 1;
				if (prevRouteCtrl != null)
				{
					int extraHgt = prevRouteCtrl.Bottom - midYOffs;
					// If the previous summary reaches below this row's midpoint, the row is made
					// taller by the difference. Otherwise the previous summary is stretched down
					// to the midpoint. Example: previous bottom 170, midpoint 146, so the row
					// grows by 24.
					if (extraHgt > 0)
					{
						wpCtrl.Height += extraHgt;
					}
					else
						prevRouteCtrl.Height -= extraHgt;
					// Chains summaries so each one overlaps the previous by 1 pixel and the leg
					// boxes form a continuous column.
					routeCtl.Top = prevRouteCtrl.Bottom - 1;
				}
				else
				{
					routeCtl.Top = midYOffs;
				}
			}

		}

		/// <summary>
		/// Adds Alternate Plan when alternates exist and Previous Plan when a previous plan is
		/// kept, using the flow cursor. _lastBtn is moved only when a button was actually added.
		/// </summary>
		int _AddOtherPlanButtons(bool hasPrevious, int width)
		{
			iButton lastBtn = null;
			if (CurrentState.AlternateFlightPlans.Count > 0)
			{
				_altPlanBtn = _AddButton("Alternate Plan", width, false, butAlternatePlan_Click);
				lastBtn = _altPlanBtn;
			}

			if (hasPrevious)
			{
				_prevPlanBtn = _AddButton("Previous Plan", width, true, butRestorePreviousPlan_Click);
				lastBtn = _prevPlanBtn;
			}

			if (lastBtn != null)
				_lastBtn = lastBtn;
			return _btnY;
		}

		#region 

		/// <summary>
		/// The tag carries a chart FileSet. The plate's procedure is loaded, its airport is made a
		/// landing if it is not one already, and the form closes before the plate browser opens.
		/// Nothing happens if the airport is not in the plan.
		/// </summary>
		void cbLoad_Click(iControl cb, Point mouseLoc)
		{
			FileSet fileSet = cb.Tag as FileSet;
			CurrentState.FlightPlan.GetLoadedPlateProcedure(fileSet);

			var wp = CurrentState.FlightPlan.FindAirportWaypoint(fileSet.AirportCode);

			if (wp != null)
			{// Change to a landing:
				if (!wp.IsAirportLanding)
					FlightPlan.Select_ToggleLanding(Coordinate.Null, mouseLoc, wp);
				this.Close();

				UI.Instance.ShowPlateBrowser(fileSet.Airport, fileSet.ChartType, fileSet);
			}
		}

		/// <summary>
		/// Asks before unpinning. Unpinning leaves loaded procedures in place, saves the plan,
		/// refreshes the form, and shares when sharing is on.
		/// </summary>
		void _ClearPlates_Click(iControl btn, Point mouseLoc)
		{
			var reply = iMessageBox.ShowModal(null /*modeless*/,
				"Unpin these plates, are you sure?", "Confirm - Unpin Plates", iMessageBox.Buttons.YesNo,
				 yesText: "Unpin Plates", noText: "Cancel");
			if (reply == iDialogResult.Yes)
			{
				CurrentState.FlightPlan.ClearAllPinnedPlates(clearLoaded:false);
				CurrentState.FlightPlan.SaveActive();
				_OnPlanChanged("FlightPlanCleared");

				if (FlightPlan.IsSharingToOtherDevicesNow)
					DataSharing.Instance.ShareFlightPlan(CurrentState.FlightPlan, isUserInitiated:false);
			}

		}


		void _PlateLink_Click(iControl label, Point mouseLoc)
		{
			FileSet fileSet = label.Tag as FileSet;
			if (fileSet != null)
				Charts.Controller.SetMapModeToChart(fileSet);
		}

		#endregion

		private void lblACP_Click(iControl ctrl, Point mouseLoc)
		{
			AircraftProfile.UI.SelectProfile(this, delegate() { Route.UpdateRouteData(true); _OnPlanChanged("ChangedAircraft"); }, 
				true, true);
		}

		/// <summary>
		/// Sets each button's Enabled state and reports whether any of them actually changed, so a
		/// caller can skip a redraw when nothing did.
		/// </summary>
		bool _UpdateButtonEnables(bool enable, params iButton[] btns) {
			bool anyChange = false;
			foreach(var btn in btns) {
				if (btn.Enabled != enable) {
					anyChange = true;
					btn.Enabled = enable;
				}
			}
			return anyChange;
		}

		/// <summary>
		/// Adds the row of edit buttons: Add Waypoint, Altitudes, and then Procedures, the avionics
		/// button, weight/balance or Aircraft, and the alternate/previous buttons as they apply.
		/// Returns the last button placed.
		/// </summary>
		iButton AddNextWaypointAltitudesEtcButtons()
		{
			bool isPrevPlan  = (CurrentState.PreviousFlightPlan != null);
			int w = Constants.Width;
			// Chooses how many buttons fit on a row: 5 above 780 pixels, 3 below 600, otherwise 4.
			int numBtns = (Constants.Width > 780) ? 5 : (Constants.Width < 600) ? 3 : 4;
			// Example: panel 700 wide, 4 buttons, 10-pixel spacing gives (700 - 40 - 2) / 4 = 164
			// per button.
			int btnW = (MainScrollPanel.Width - numBtns * _btnXSpace - 2) / numBtns;


			_addWpBtn = _AddButton("Add Waypoint", btnW, false, butAddWaypoint_Click);
			_lastBtn = _addWpBtn;
			_altitudesBtn = _AddButton("Altitudes", btnW, false, butAltitudes_Click);

			// Altitudes is highlighted while no waypoint has an altitude, since the estimates then
			// leave out winds.
			if (Route.AreAllAltitudesNull())
				_altitudesBtn.Highlighted = true;

			// Procedures needs IFR support and a route of at least two points. It is highlighted
			// when plates are pinned.
			if (License.Instance.SupportsIFRProcedures && (Route.Count > 1))
			{
				_procBtn = _AddButton("Procedures", btnW, CurrentState.FlightPlan.PinnedPlates.Count > 0, butProcPlates_Click);
				if (btnW < 140)
					_procBtn.ForceSingleLineText();
				_lastBtn = _procBtn;
			}

			if (AvidyneController.ShouldShowAvidyneSelected)
			{
				_avidyneBtn = _AddButton("Avidyne", btnW, true, butAvidyne_Click);
				_lastBtn = _avidyneBtn;
			}

			if (AircraftProfile.Current.IsValid)
			{
				if (AircraftProfile.Current.WBProfile != null)
				{
					string btnTxt = (btnW > 240) ? "Weight/Balance" : "Wt/Bal";
					_wbBtn = _AddButton(btnTxt, btnW, false, butWeightBalance_Click);
				}
			}
			else
			{
				_wbBtn = _AddButton("Aircraft", btnW, false, butCreateACP_Click);
				_wbBtn.Highlighted = true;
			}
			
			// The alternate and previous buttons continue on the same flow after the edit buttons.
			_AddOtherPlanButtons(isPrevPlan, btnW);
			
			iControl.SetFontDependencies(_addWpBtn, _altitudesBtn, _procBtn, _avidyneBtn, _wbBtn, _checklistBtn);
			return _lastBtn;
		}



		/// <summary>
		/// Places a button at the flow cursor. It goes right of the last button with _btnXSpace
		/// between them, or wraps to x 5 on a new row 10 pixels lower when it would pass
		/// FullPanelWidth. Example: width 700, buttons 160 wide and 10 apart sit at x 5, 175, 345
		/// and 515, and the fifth wraps.
		/// </summary>
		iButton _AddButton(string text, int width, bool isHighlighted, Action<iControl, Point> clickHandler)
		{
			int x = 5;
			if (_lastBtn != null)
			{
				int fullWidth = FullPanelWidth;
				int endX = _lastBtn.Right + _btnXSpace + width;
				if (endX > fullWidth)
				{
					_btnY = _lastBtn.Bottom + 10;
				}
				else
				{
					x = _lastBtn.Right + _btnXSpace;
				}
			}
			_lastBtn = AddPanelControl(new iButton(text, x, _btnY, width)) as iButton;
			_lastBtn.Highlighted = isHighlighted;
			_lastBtn.Click += clickHandler;
			// The extra height is added after placement, so the next row's y, taken from this
			// button's bottom, allows for it.
			_lastBtn.Height += 10;
			return _lastBtn;
		}

		#endregion

		#region Constructor & Drawing
		/// <summary>
		/// Tells the caller of ShowDialog whether to open a follow-up view after the form closes.
		/// </summary>
		public enum DialogResult
		{
			OK = 0,
			ViewAirspaces,
			SetAltitudes
		}

		/// <summary>
		/// Adds to the scroll panel's drawn controls and returns the same control so calls can be
		/// chained.
		/// </summary>
		iControl AddPanelControl(iControl c)
		{
			MainScrollPanel.AddDrawnControl(c);
			return c;
		}

		// *********************  Constructor  *******************
		static FlightPlanForm()
		{
			s_HasTriedConnectFPP = false;
			FlightPlanForm.CtrlHeight = -1;
			// The static subscription lasts for the whole process. _HandleFlightPlanChanged
			// decides whether an open form should react.
			FlightPlan.AnyFlightPlanChanged += _HandleFlightPlanChanged;
			// The compact portrait layout uses smaller fonts for the totals.
			IsPortraitCompact = Constants.IsPortraitMode && Constants.IsCompactLayout;

			TotalsLabelFont = iFonts.Tahoma14;
			TotalsValueFont = iFonts.Tahoma14Bold;
			if (IsPortraitCompact)
			{
				TotalsLabelFont = iFonts.Tahoma11;
				TotalsValueFont = iFonts.Tahoma12Bold;
			}
		}

		/// <summary>
		/// Refreshes the open form only when it is visible and bound to the plan that changed. The
		/// refresh runs on the next tick, using the event's type as the reason.
		/// </summary>
		static void _HandleFlightPlanChanged(FlightPlan fp, FlightPlan.ChangeEvent evt)
		{
			if (ActiveInstance != null && ActiveInstance.Visible && ActiveInstance._boundFlightPlan == fp)
				Platform.Instance.ExecuteOnNextTick(
					delegate() { ActiveInstance._OnPlanChanged(evt.ToString()); });
		}

		/// <summary>
		/// Builds a three-row totals box showing time, fuel and distance for the whole route, read
		/// from the last waypoint. Here opacity is the height of each row, so the box is three rows
		/// tall.
		/// </summary>
		iPanel AddTotalLabels(int x, int y, Distance totalDistance)
		{
			bool isEnlarged = iFonts.IsLayoutEnlarged;
			int labelW = isEnlarged ? 110 : 95;
			int valW = isEnlarged ? 125 : 110;
			int opacity = isEnlarged ? 28 : 24;

			if (IsPortraitCompact)
			{
				labelW = 95;
				valW = 132;
				opacity = isEnlarged ? 30 : 24;
			}

			string pre = "Total ";

			var panel = AddPanelControl(new iPanel(new Rectangle(x-2, y, MainScrollPanel.Width - x - 2, 3 * opacity), s_DefaultControlBackground)) as iPanel;
			panel.BorderPen = iPens.DarkGray;

			x = 2;
			y = 0;
			int x2 = x + labelW + 2;

			var timeLabel  = panel.AddControl(new iLabel(pre + "Time:", new Rectangle(x, y,           labelW, opacity), align:0, TotalsLabelFont, textColor: TextColor));
			var fuelLabel  = panel.AddControl(new iLabel(pre + "Fuel:", new Rectangle(x, y + opacity, labelW, opacity), align:0, TotalsLabelFont, textColor: TextColor));
			var distLabel  = panel.AddControl(new iLabel(pre + "Dist:", new Rectangle(x, y + opacity * 2, labelW, opacity), align:0, TotalsLabelFont, textColor: TextColor));
			iControl.SetFontDependencies(timeLabel, fuelLabel, distLabel);

			string timeStr = Route.LastWaypoint.TimeOffsetFromStart.DisplayHHMMSS(true, true, false);
			timeLabel = panel.AddControl(new iLabel(timeStr, new Rectangle(x2, y, valW, opacity), align:0, TotalsValueFont, textColor: TextColor));

			double totalBurn = Route.LastWaypoint.FuelBurnedSinceStart;
			// Fuel shows one decimal up to 99.9 and whole numbers above. Example: 45.27 becomes
			// "45.3" and 120.4 becomes "120".
			string numFmt = totalBurn <= 99.9 ? "#0.0" : "#0";
			fuelLabel = panel.AddControl(new iLabel(totalBurn.ToString(numFmt) + " " + CurrentState.Settings.FuelUnitAbbrev, new Rectangle(x2, y + opacity, valW, opacity), align:0, TotalsValueFont, textColor: TextColor));

			distLabel = panel.AddControl(new iLabel(totalDistance.ToString("#0"), new Rectangle(x2, y + opacity * 2, valW, opacity), align:0, TotalsValueFont, textColor: TextColor));
			iControl.SetFontDependencies(timeLabel, fuelLabel, distLabel);

			return panel;
		}

		/// <summary>
		/// Names the control with the row number and adds it to the drawn controls at the given
		/// spot.
		/// </summary>
		RouteControl AddRouteControl(int i, Waypoint waypoint, Waypoint endWaypoint, int x, int y, bool isProcControl, bool isCurrent)
		{
			var routeCtl = RouteControl.Create(waypoint, endWaypoint, isProcControl, isCurrent, _isNarrow);
			routeCtl.Name = "FlightPlan_RouteControl" + i.ToString();
			routeCtl.Location = new Point(x, y);
			MainScrollPanel.AddDrawnControl(routeCtl);
			return routeCtl;
		}

		WaypointControl AddWaypointControl(int i, Waypoint waypoint, int x, ref int y)
		{
			// In the wide layout waypoint rows are at least 92 pixels tall, so a full leg summary
			// fits beside them.
			int minHeight = _isNarrow ? 0 : 92;
			var wpCtl = WaypointControl.Create(waypoint, this, minHeight);
			// CtrlHeight always holds the height of the most recently added row. _AddRouteCtrl and
			// the totals placement use it to find a row's middle.
			CtrlHeight = wpCtl.Frame.Height;
			wpCtl.Name = "FlightPlan_WaypointControl" + i.ToString();
			wpCtl.Location = new Point(x, y);
			wpCtl.ShowOptions += Waypoint_ShowOptions;
			MainScrollPanel.AddDrawnControl(wpCtl);
			// The next row starts 1 pixel up, so borders overlap.
			y += CtrlHeight - 1;
			return wpCtl;
		}

		ProcedurePointControl AddProcedurePointControl(int i, Waypoint waypoint, bool isFirst, int x, ref int y)
		{
			// Each procedure-point row takes the next _ppcIndex. The one with index 0 draws the
			// path header.
			var ppCtl = ProcedurePointControl.Create(waypoint, this, _ppcIndex);
			_ppcIndex++;
			CtrlHeight = ppCtl.Frame.Height;
			ppCtl.Name = "FlightPlan_ProcPointControl" + i.ToString();
			ppCtl.Location = new Point(x, y);
			ppCtl.ShowOptions += Waypoint_ShowOptions;
			MainScrollPanel.AddDrawnControl(ppCtl);
			y += CtrlHeight - 1;
			return ppCtl;
		}

		ProcedureControl AddProcedureControl(int i, IRoutePath routePath, List<Waypoint> waypoints, int x, ref int y)
		{
			var procCtl = ProcedureControl.Create(routePath, waypoints, this);
			CtrlHeight = procCtl.Frame.Height;
			procCtl.Name = "FlightPlan_ProcControl" + i.ToString();
			procCtl.Location = new Point(x, y);
			procCtl.ShowOptions += Procedure_ShowOptions;
			MainScrollPanel.AddDrawnControl(procCtl);
			// Group boxes are followed by a 2-pixel gap rather than the 1-pixel overlap that other
			// rows use.
			y += CtrlHeight + 2;
			return procCtl;
		}

		/// <summary>
		/// Builds the options popup for a procedure, airway or Real Plan group box. Items:
		/// view/edit for a loaded non-airway path, remove, airway entry and exit reset, restore of
		/// a customized procedure, expand when there are points, the IFR disclaimer, and
		/// insert-before.
		/// </summary>
		void Procedure_ShowOptions(IRoutePath path)
		{
			if (path == null)
				return;

			var loadedPath = path as ILoadedRoutePath;
			Point mousePos = Platform.Instance.MousePosition;
			var menu = new PopupMenu("Options", Coordinate.Null, mousePos, this);
			// Sets the airport the chart menu actions act on. A path with no airport uses the null
			// header.
			Charts.Menu.ContextAirport = (path.Airport != null) ? path.Airport.GetAssociatedAirport(true) : Airport.Header.Null;

			if (loadedPath != null && !(path is Airway))
			{
				menu.AddItem<IRoutePath>("View/Edit " + path.PathType.ToString(), Charts.Menu.GetChartMenuIcon(path), path, Charts.Menu.SelectChartEdit);
				menu.HighlightLastItem();
			}
			menu.AddItem<IRoutePath>("Remove " + path.PathType.ToString(), ImPath.UI("Close.png"), path, MenuOption_UnloadProcedure);

			// Both airway items call ReloadWithDefaultPath. The label says Restore when the entry
			// or exit has been customized and Optimize otherwise.
			if (loadedPath is Airway)
			{
				if (loadedPath.IsCustomPath())
				{
					menu.AddItem<Airway>("Restore Airway Path", null, loadedPath as Airway, _OptimizeAirwayPath);
					menu.HighlightLastItem();
				}
				else
					menu.AddItem<Airway>("Optimize Airway Entry/Exit", null, loadedPath as Airway, _OptimizeAirwayPath);
			}

			// Expanding makes sense only when the path, or its loaded list, has points.
			if (!path.IsEmpty || (loadedPath != null && loadedPath.Waypoints.Count > 0))
			{
				var proc = path as ILoadedProcedure;
				if (proc != null && _ShouldShowRestoreOption(proc))
					menu.AddItem<ILoadedProcedure>("Restore Original " + path.PathType.ToString(), "Back", proc, _RemoveProcCustomEdits);
				menu.AddItem<IRoutePath>("Expand " + path.PathType.ToString(), "Fullscreen.png", path, _ExpandProcedure);
			}

			if (loadedPath != null && path.FirstWaypoint != null)
				menu.AddItem("View IFR Disclaimer", null, _ShowIFRDisclaimer);

			// Inserts before a loaded path's first point, or before the airport for a path that is
			// not loaded.
			Waypoint insertBeforeWP = (loadedPath != null) ? path.FirstWaypoint : path.Airport;
			menu.AddItem<Waypoint>("Insert Waypoint Before", "InsertWaypoint.png", insertBeforeWP, MenuOption_InsertBefore);
			menu.Show();
		}

		void _ShowIFRDisclaimer(Coordinate coord, Point mouseLoc, object tag)
		{
			CurrentState.FlightPlan.ShowIFRDisclaimer(true);
		}

		/// <summary>
		/// True only for procedures the user has customized.
		/// </summary>
		bool _ShouldShowRestoreOption(ILoadedProcedure proc)
		{
			if (!proc.IsCustomized())
				return false;
			return true;
		}

		/// <summary>
		/// Sets the expanded path and refreshes. The next bind then shows this path point by point
		/// and collapses any other.
		/// </summary>
		void _ExpandProcedure(Coordinate coord, Point mouseLoc, IRoutePath path)
		{
			CurrentState.FlightPlan.ExpandedPath = path;
			_OnPlanChanged("ExpandedProc");
		}

		/// <summary>
		/// Reloads the airway along its default path, which undoes a custom entry or exit.
		/// </summary>
		void _OptimizeAirwayPath(Coordinate coord, Point mouseLoc, Airway airway)
		{
			airway.ReloadWithDefaultPath(false);
			_OnPlanChanged("OptimizedAirwayPath");
		}

		void _RemoveProcCustomEdits(Coordinate coord, Point mouseLoc, ILoadedProcedure proc)
		{
			// Clears the custom path stored for this plate, reloads the procedures, and raises an
			// Edited event for the procedure's airport.
			_boundFlightPlan.SetCustomProcPath(proc.Plate, "");
			_boundFlightPlan.ReloadProcedures();
			_boundFlightPlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, proc.Airport));
			_OnPlanChanged("RemovedProcCustomEdits");
		}

		/// <summary>
		/// Builds the options popup for one waypoint. Path options are added when it starts a
		/// loaded path, entry and exit items for airway interior points, and procedure loading,
		/// landing and fuel-stop items for landable points outside paths. Altitude, fly-over,
		/// naming, insert, remove, change and move-up items follow.
		/// </summary>
		void Waypoint_ShowOptions(Waypoint waypoint)
		{
			Point mousePos = Platform.Instance.MousePosition;
			var menu = new PopupMenu("Options", Coordinate.Null, mousePos, this);
			// Counts as in a loaded path only when it has an owner, that owner is loaded into the
			// plan, and the waypoint reports a loaded owner.
			bool isInLoadedPath = waypoint.PathOwner != null && waypoint.PathOwner.IsLoadedToFlightPlan && waypoint.HasLoadedPathOwner;

			// Path-level items are shown only on the first waypoint of the path.
			if (isInLoadedPath && waypoint == waypoint.PathOwner.FirstWaypoint && waypoint.PathOwner != null)
			{
				IRoutePath path = waypoint.PathOwner;
				var loadedPath = path as ILoadedRoutePath;
				Charts.Menu.ContextAirport = (waypoint.ProcedureOwner != null) ? waypoint.ProcedureOwner.Airport.GetAssociatedAirport(true) : Airport.Header.Null;

				if (loadedPath != null && !(loadedPath is Airway))
				{
					menu.AddItem<ILoadedRoutePath>("View/Edit " + loadedPath.PathType.ToString(), Charts.Menu.GetChartMenuIcon(loadedPath), loadedPath, Charts.Menu.SelectChartEdit);
					menu.HighlightLastItem();
				}
				menu.AddItem<IRoutePath>("Remove " + path.PathType.ToString(), ImPath.UI("Close.png"), path, MenuOption_UnloadProcedure);

				if (path is Airway)
				{
					if (path.IsCustomPath())
					{
						menu.AddItem<Airway>("Restore Airway Path", null, path as Airway, _OptimizeAirwayPath);
						menu.HighlightLastItem();
					}
					else
						menu.AddItem<Airway>("Optimize Airway Entry/Exit", null, path as Airway, _OptimizeAirwayPath);
				}

				var proc = path as ILoadedProcedure;
				if (proc != null && _ShouldShowRestoreOption(proc))
					menu.AddItem<ILoadedProcedure>("Restore Original " + path.PathType.ToString(), "Back", proc, _RemoveProcCustomEdits);
			}

			// The first and last airway points are left out, since entering or exiting there would
			// leave the airway unchanged.
			if (isInLoadedPath && waypoint.AirwayOwner != null)
			{
				Airway airway = waypoint.AirwayOwner;
				if (waypoint != airway.FirstWaypoint && waypoint != airway.LastWaypoint)
				{
					menu.AddItem<Waypoint>("Enter '" + airway.ID + "' at '" + waypoint.ObjectShortName + "'", "Airway", waypoint, _SetAirwayEntry);
					menu.AddItem<Waypoint>("Exit '" + airway.ID + "' at '" + waypoint.ObjectShortName + "'", "Airway", waypoint, _SetAirwayExit);
				}
			}

			// Landing and procedure items apply only to waypoints outside loaded paths that can be
			// landed at.
			if (!isInLoadedPath && waypoint.CanLandHere)
			{
				if (License.Instance.SupportsIFRProcedures)
				{
					Airport.Header airport = waypoint.GetAssociatedAirport(true);
					if (airport.IsValid)
					{
						var airportCharts = AirportCharts.Create(airport.AirportCode, airport.State);
						var awInfo = waypoint.AirportTypeInfo;
						if (airportCharts != null && awInfo != null && waypoint.IsAirportLanding)
						{
							Charts.Menu.ContextAirport = airport;
							Charts.Menu.ContextAirportWP = waypoint;

							// Each procedure type counts once when the airport has charts of that
							// type, none is loaded yet, and the waypoint can take it.
							int numApproaches = (airportCharts.Approaches.Count > 0 && awInfo.LoadedApproach == null && waypoint.CanProcedureBeLoaded(Charts.Type.Approach)) ? 1 : 0;
							int numArrivals = (airportCharts.STARs.Count > 0 && awInfo.LoadedArrival == null && waypoint.CanProcedureBeLoaded(Charts.Type.STAR)) ? 1 : 0;
							int numDepartures = (airportCharts.Departures.Count > 0 && awInfo.LoadedDeparture == null && waypoint.CanProcedureBeLoaded(Charts.Type.Departure)) ? 1 : 0;
							int numProcs = numApproaches + numArrivals + numDepartures;
							// With exactly one loadable type, a direct load item is shown. With
							// several, a general Load Procedure item opens the airport's plate
							// list.
							if (numProcs > 0)
							{
								if (numProcs == 1)
								{
									if (numApproaches > 0)
										menu.AddItem<Charts.Type>("Load Approach", Charts.Menu.GetChartMenuIcon(Charts.Type.Approach, true), Charts.Type.Approach, Charts.Menu.SelectChartType_Load);
									else if (numArrivals > 0)
										menu.AddItem<Charts.Type>("Load STAR", Charts.Menu.GetChartMenuIcon(Charts.Type.STAR, false), Charts.Type.STAR, Charts.Menu.SelectChartType_Load);
									else
										menu.AddItem<Charts.Type>("Load Departure", Charts.Menu.GetChartMenuIcon(Charts.Type.Departure, false), Charts.Type.Departure, Charts.Menu.SelectChartType_Load);
								}
								else
								{
									Charts.Menu.ContextAirportWP = waypoint;
									menu.AddItem<Airport.Header>("Load Procedure", "SmallMenuPlates.png", airport, Charts.Menu.SelectPlatesForAirport_Load);
								}
								menu.HighlightLastItem();
							}
						}
					}
				}

				// Index 1 is the departure, which gets neither a landing toggle nor a fuel-stop
				// box.
				if (waypoint.Index != 1)
				{
					if (waypoint.IsTakeOffLocation)
						menu.AddItem<Waypoint>("Cancel Landing", Constants.ImagesDir + "Chart_DP.png", waypoint, MenuOption_ToggleLanding);
					else
						menu.AddItem<Waypoint>("Land Here", Constants.ImagesDir + "Chart_IAP.png", waypoint, MenuOption_ToggleLanding);

					// The fuel-stop checkbox sits inside the landing item. It is greyed while the
					// waypoint is not a landing, because checking it also turns on the landing.
					if (waypoint.Index > 0)
					{
						var fuelCB = new iCheckBox("Fuel\nStop", new Rectangle(0, -1, 140, menu.RowHeight + 2));
						fuelCB.Checked = waypoint.IsFuelStop;
						fuelCB.BorderPen = iPens.Black;
						fuelCB.Tag = waypoint;
						fuelCB.CheckedChanged += FuelCB_CheckedChanged;
						if (!waypoint.IsTakeOffLocation)
							fuelCB.TextColor = iColors.Gray;
						menu.AddControlToLastItem(fuelCB);
					}
				}
			}

			// Set Altitude is hidden only for a final airport landing.
			if (waypoint != waypoint.Route.LastWaypoint || !waypoint.IsAirportLanding)
				menu.AddItem<Waypoint>("Set Altitude", "Set Flight Altitude", waypoint, MainMenuController.SettingsMenu_SetAltitude);
			// Fly-over applies only to intermediate points that are not airport landings.
			if (waypoint != waypoint.Route.LastWaypoint && !waypoint.IsAirportLanding)
				menu.AddItem<Waypoint>("Require Fly Over", menu.CheckImage(waypoint.IsFlyOverPoint), waypoint, MainMenuController.SettingsMenu_ToggleFlyOver);

			if (waypoint.UserName == null)
				menu.AddItem<Waypoint>("Set Name", null, waypoint, MainMenuController.SettingsMenu_SetWaypointName);
			else
				menu.AddItem<Waypoint>("Rename '" + waypoint.UserName + "'", null, waypoint, MainMenuController.SettingsMenu_SetWaypointName);

			menu.AddItem<Waypoint>("Insert Waypoint Before", "InsertWaypoint.png", waypoint, MenuOption_InsertBefore);
			menu.AddItem<Waypoint>("Remove this Waypoint", "RemoveWaypoint.png", waypoint, MenuOption_Delete);
			menu.AddItem<Waypoint>("Change this Waypoint", menu.ForwardImgPath, waypoint, MenuOption_Modify);
			// Move Up needs a waypoint that is not the departure and not inside a loaded path.
			if (!isInLoadedPath && waypoint.Index > 1)
				menu.AddItem<Waypoint>("Move Up", "UpArrow.png", waypoint, MenuOption_MoveUp);
			menu.Show();
		}

		/// <summary>
		/// Stores the fuel-stop flag. Checking it on a non-landing also makes that waypoint a
		/// landing. The popup closes whenever the waypoint is a landing. A full route analysis is
		/// then forced and an Edited event raised, so the open form refreshes through
		/// _HandleFlightPlanChanged.
		/// </summary>
		void FuelCB_CheckedChanged(iCheckBox cb)
		{
			var wp = cb.Tag as Waypoint;
			wp.IsFuelStop = cb.Checked;
			// Unchecking on a non-landing leaves the popup open.
			if (wp.IsTakeOffLocation)
				PopupMenu.CloseActiveInstance();
			else if (cb.Checked)
			{
				wp.IsTakeOffLocation = true;
				PopupMenu.CloseActiveInstance();
			}
			wp.Route.DoFullAnalysisNextTime = true;
			wp.Route.UpdateRouteData();
			wp.Route.Plan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, wp));
		}

		void _SetAirwayEntry(Coordinate coord, Point point, Waypoint wp)
		{
			wp.AirwayOwner.SetLaterEntry(wp);
			_OnPlanChanged("SetAirwayEntry");
		}

		void _SetAirwayExit(Coordinate coord, Point point, Waypoint wp)
		{
			wp.AirwayOwner.SetEarlierExit(wp);
			_OnPlanChanged("SetAirwayExit");
		}

		void Waypoint_WaypointClicked(Waypoint waypoint)
		{
			MenuOption_AirportInfo(Coordinate.Null, default(Point), waypoint);
		}

		/// <summary>
		/// Shows airport info for the tagged waypoint when its code resolves to a valid airport.
		/// The form closes if the user chose to show the airport on the map or view a chart.
		/// </summary>
		void MenuOption_AirportInfo(Coordinate coord, Point point, object tag)
		{
			Waypoint wp = tag as Waypoint;
			var result = AirportInfoDisplayResult.Closed;
			Airport.Header airport = NavDB.Find.AirportByCode(wp.ObjectCode);
			if (airport.IsValid)
				result = UI.Instance.DisplayAirportInfo(airport);
			if (result == AirportInfoDisplayResult.ShowOnMap || result == AirportInfoDisplayResult.ViewChart)
				_OnCloseClick();
		}

		void MenuOption_Weather(Coordinate coord, Point point, Waypoint waypoint)
		{
			UI.Instance.ShowWeatherInfo(CurrentState.AppForm, MainModule.Instance.AdsbDevice, waypoint.Location);
		}

		public void MenuOption_ShowOnMap(Coordinate coord, Point point, Waypoint waypoint)
		{
			try
			{
				UI.Instance.ShowContextOptions(waypoint.Location, waypoint, false);
				this.Close();
			}
			catch (Exception ex)
			{
				Log.ErrorLimited("MenuOption_ShowOnMap() - exception: {0}, {1}", waypoint, ex);
			}
		}

		/// <summary>
		/// Removes the path from the plan. Removing a departure also adjusts the cruise altitude.
		/// An Edited event is raised for the path's airport before the form refreshes.
		/// </summary>
		void MenuOption_UnloadProcedure(Coordinate coord, Point point, IRoutePath proc)
		{
			proc.UnAssign("FPFMenuUnload", true);
			if (proc.PathType == ArincDB.PathType.Departure)
				CurrentState.FlightPlan.EnsureReasonableAltitude(true);
			_boundFlightPlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, proc.Airport));
			_OnPlanChanged("UnloadProc");
		}

		void MenuOption_Delete(Coordinate coord, Point point, Waypoint waypoint)
		{
			if (waypoint != null)
			{
				FlightPlan.Select_RemoveWaypoint(coord, point, waypoint);
				_OnPlanChanged("DeletedWaypoint");
			}
		}

		/// <summary>
		/// The route data is recomputed after the refresh, so the change event and the rebind both
		/// come before that update.
		/// </summary>
		void MenuOption_ToggleLanding(Coordinate coord, Point point, Waypoint waypoint)
		{
			FlightPlan.Select_ToggleLanding(coord, point, waypoint);
			_boundFlightPlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, waypoint));
			_OnPlanChanged("ToggledLanding");
			CurrentState.FlightPlan.Route.UpdateRouteData();
		}

		/// <summary>
		/// Replaces a waypoint with a search result at the same position. Procedures are unloaded,
		/// take-off end points removed, the old airport's plates unpinned, and procedures reloaded.
		/// When the departure is changed on the ground, the map recentres on the new departure with
		/// zoom held between 15 and 18.
		/// </summary>
		void MenuOption_Modify(Coordinate coord, Point point, object tag)
		{
			if (tag != null)
			{
				Waypoint waypoint = (Waypoint)tag;
				// Prefills the search with the nearby airport only when the departure is being
				// changed.
				bool insertingDeparture = waypoint == waypoint.Route.FirstWaypoint;
				Action<NavDB.GeoSearchable.ResultsList> onSelected = delegate(NavDB.GeoSearchable.ResultsList list)
				{
					if (list.Count > 0)
					{
						// Procedures are unloaded before the route is edited so that the position
						// numbers refer only to plain waypoints.
						Route.Plan.UnloadProcedures(true);
						Route._RemoveTakeOffEndPoints();
						int oldIndex = waypoint.Index;
						// Index is one-based here, so subtracting 1 gives the zero-based slot.
						// Example: Index 4 gives slot 3. The removal below uses the same slot.
						int insertIndex = MathUtil.Clamp(oldIndex - 1, 0, 9999);
						Waypoint newWP = FlightPlan.SelectedObjectToWaypoint(Route, list[0]);
						Log.Info("FlightPlan.Change(): {0}, {1}, {2} => {3}", oldIndex, Route.Count, waypoint, newWP);
						Route.BaseRemoveAt(waypoint.Index - 1);
						Route.Insert(insertIndex, newWP);
						var awInfo = waypoint.AirportTypeInfo;
						if (awInfo != null)
						{
							// Every procedure loaded at the replaced airport is unpinned.
							foreach (ILoadedProcedure proc in awInfo.LoadedProcedures)
								Route.Plan.SetPlatePinning(false, proc.Plate, true, false);
						}
						Route.Plan.ReloadProcedures();
						Route.UpdateRouteData();
						_boundFlightPlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, waypoint));
						_OnPlanChanged("ModifiedWaypoint");
						if (insertingDeparture && !FlightPhaseManager.Instance.IsInFlight)
							CurrentState.AviationMap.SetModifiedCenterLocationAndClampZoom(CurrentState.FlightPlan.Route[0].Location, 15, 18);
					}
				};
				string defaultText = insertingDeparture ? _GetDefaultTextForDeparture() : "";
				NavDB.Find.ObjectsByText(this, defaultText, false, false, onSelected, true, true, waypoint.Location, Coordinate.Null);
			}
		}

		/// <summary>
		/// Moves a waypoint ahead of the previous real waypoint. Procedures are unloaded first, and
		/// the route is rebuilt afterwards.
		/// </summary>
		void MenuOption_MoveUp(Coordinate coord, Point point, object tag)
		{
			if (tag != null)
			{
				Waypoint waypoint = (Waypoint)tag;
				// offset starts at 2 and grows by one for each pseudo waypoint skipped. This moves
				// the insert position past those pseudo points as well as past the previous real
				// waypoint.
				int offset = 2;
				FlightPlan fp = waypoint.Route.Plan;
				fp.UnloadProcedures(true);
				Waypoint prevWP = waypoint.PreviousWaypoint;
				while (prevWP != null && prevWP.IsPseudoWaypoint)
				{
					prevWP = prevWP.PreviousWaypoint;
					offset++;
				}
				Route.Remove(waypoint);
				Route.Insert(waypoint.Index - offset, waypoint);
				fp.Route.Rebuild();
				_boundFlightPlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, waypoint));
				_OnPlanChanged("MovedWaypointUp");
			}
		}

		/// <summary>
		/// Opens a search and inserts the selected objects, in order, before the given waypoint.
		/// Airway results are expanded into their points.
		/// </summary>
		void MenuOption_InsertBefore(Coordinate coord, Point point, object tag)
		{
			if (tag != null)
			{
				Waypoint waypoint = (Waypoint)tag;
				bool isDeparture = waypoint == waypoint.Route.FirstWaypoint;
				// Take-off end points are removed before the search opens, so the indices read
				// inside the callback refer to the route without them.
				Route._RemoveTakeOffEndPoints(false);
				Action<NavDB.GeoSearchable.ResultsList> onSelected = delegate(NavDB.GeoSearchable.ResultsList list)
				{
					if (list.Count > 0)
					{
						Waypoint prevWP = waypoint.PreviousWaypoint;
						// Walks back over pseudo waypoints but stops at a direct-to insertion, so
						// new points go after it.
						while (prevWP != null && prevWP.IsPseudoWaypoint && !prevWP.IsDirectToInsertion)
							prevWP = prevWP.PreviousWaypoint;
						// The previous waypoint's one-based Index equals the zero-based slot just
						// after it. Example: previous at Index 3 puts the new point at slot 3, the
						// fourth position. A null previous means the new point goes at the front.
						int insertIndex = (prevWP != null) ? prevWP.Index : 0;
						foreach (NavDB.GeoSearchable selected in list)
						{
							if (selected is AirwayDef.SearchResult)
							{
								var airwayResult = selected as AirwayDef.SearchResult;
								var airway = new Airway(Route.Plan, airwayResult.Airway);
								// LoadToFlightPlan advances insertIndex by reference, so the
								// results selected after the airway follow its points.
								airway.LoadToFlightPlan(ref insertIndex, true);
							}
							else
							{
								Waypoint newWP = FlightPlan.SelectedObjectToWaypoint(Route, selected);
								Route.Insert(insertIndex, newWP);
								insertIndex++;
							}
						}
						_boundFlightPlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, waypoint));
						_OnPlanChanged("WaypointInserted");
					}
				};
				// Airways may not be inserted inside a departure procedure.
				bool allowAirways = waypoint.ProcedureOwner == null || waypoint.ProcedureOwner.PlateType != Charts.Type.Departure;
				Waypoint prevRealWP = waypoint.PreviousRealWaypoint;
				// The search is centred on the previous real waypoint when there is one.
				Coordinate searchLoc = (prevRealWP == null) ? Coordinate.Null : prevRealWP.Location;
				string defaultText = isDeparture ? _GetDefaultTextForDeparture() : "";
				NavDB.Find.ObjectsByText(this, defaultText, false, false, onSelected, true, allowAirways, searchLoc, waypoint.Location);
				if (isDeparture && !FlightPhaseManager.Instance.IsInFlight)
					CurrentState.AviationMap.SetModifiedCenterLocationAndClampZoom(CurrentState.FlightPlan.Route[0].Location, 15, 18);
			}
		}

		void MenuOption_DirectToThisWaypoint(Coordinate coord, Point point, Waypoint waypoint)
		{
			ExecuteDirectTo(waypoint);
		}

		/// <summary>
		/// Sends the plan direct to the given waypoint. A route holding only that one waypoint has
		/// nothing to go direct along, so the aircraft's position is inserted as a start point
		/// instead. Returns the new target, or null when nothing changed.
		/// </summary>
		public Waypoint ExecuteDirectTo(Waypoint wp)
		{
			bool wasCurrentTarget = (wp == CurrentState.FlightPlan.CurrentTargetWaypoint);

			// Index 1 with a count of 1 means this is the only point in the route.
			if (wp.Index == 1 && wp.Route.Count == 1)
			{// Insert starting point (no flight path yet):
				Coordinate loc = wp.Location;
				Distance dist = loc.FindDistance(CurrentState.Aircraft.Location);
				// Within 3000 feet of the aircraft, no start point is added and null is returned.
				if (dist.Feet < 3000)
					return null;
				var newWP = new Waypoint(wp.Route, CurrentState.Aircraft.Location);
				CurrentState.FlightPlan.InsertRoutePoint(newWP, -1, true, false);
				ActiveInstance.BindFormData();
				ActiveInstance.DrawnPanel.Draw("ModifiedFlightPlan");
				ActiveInstance.MainScrollPanel.Draw("ModifiedFlightPlan");
				return newWP;
			}

			// When the plan accepts the direct-to, the map starts tracking the aircraft. Directing
			// to the point that was already the target closes the form. Any other target rebinds
			// and redraws it.
			Waypoint targetWP = CurrentState.FlightPlan.ExecuteDirectTo(wp);
			if (targetWP != null)
			{
				AviationMap.Instance.TrackingAirplane = true;
				CurrentState.AviationMap.SetMapChanged("FPF.DirectTo");
				if (wasCurrentTarget && ActiveInstance != null)
					ActiveInstance.Close();
				else
				{
					ActiveInstance.BindFormData();
					ActiveInstance.DrawnPanel.Draw("ModifiedFlightPlan");
					ActiveInstance.MainScrollPanel.Draw("ModifiedFlightPlan");
				}
				return targetWP;
			}
			return null;
		}

		void butDeparture_Click(iControl ctrl, Point clickPoint)
		{
			_SetDeparture();
		}

		void _SetDeparture()
		{
			try
			{
				string defaultText = _GetDefaultTextForDeparture();
				NavDB.Find.ObjectsByText(this, defaultText, false, false, __SetDeparture, true, false, CurrentState.PersistentState.CurrentLocation, Coordinate.Null);
			}
			catch (Exception ex)
			{
				Log.ErrorLimited("FlightPlanForm.SetDeparture() - exception: {0}", ex);
			}
		}

		/// <summary>
		/// Returns the ICAO code followed by a space when, on the ground, exactly one airport lies
		/// within 0.6 NM of the aircraft and looking up that code finds the same airport. Otherwise
		/// it returns "". Any exception also gives "".
		/// </summary>
		string _GetDefaultTextForDeparture()
		{
			string text = "";
			try
			{
				if (CurrentState.Aircraft.Location.IsValid && !FlightPhaseManager.Instance.IsInFlight)
				{
					// At most one result is requested, so Count == 1 means an airport was found
					// nearby.
					List<Airport.SearchResult> nearby = NavDB.Find.AirportsByLocation(CurrentState.Aircraft.Location, Distance.FromNauticalMiles(0.6), 1, false, false);
					if (nearby != null && nearby.Count == 1)
					{
						Airport.SearchResult nearest = nearby[0];
						if (nearest != null)
						{
							string icao = nearest.Airport.MoreInfo.ICAO_Code;
							NavDB.GeoSearchable found = NavDB.Find.ObjectByCode(icao, NavDB.Find.Filter.ResultsType, true, true, CurrentState.Aircraft.Location);
							// The code lookup must give back an airport with the same object code,
							// so the prefill never points to a different object.
							if (found is Airport.SearchResult && found.ObjectCode == nearest.ObjectCode)
								text = icao + " ";
						}
					}
				}
			}
			catch
			{
			}
			return text;
		}

		/// <summary>
		/// Replaces the plan with the selected objects as its start. Sets the flag that shows the
		/// checklist alert, then refreshes. An empty selection changes nothing.
		/// </summary>
		void __SetDeparture(NavDB.GeoSearchable.ResultsList selectedObjects)
		{
			if (selectedObjects.Count > 0)
			{
				CurrentState.PersistentState2.ShouldShowCheckListAlert = true;
				Route.Plan.LoadFromSearchResults(selectedObjects, true);
				_OnPlanChanged("DepartureSet");
			}
		}

		void butAvidyne_Click(iControl ctrl, Point clickPoint)
		{
			AvidyneController.MenuOptions.ShowAvidyneOptions(clickPoint, this);
		}

		void butProcPlates_Click(iControl ctrl, Point clickPoint)
		{
			this.Close();
			UI.Instance.ShowPlateOverviewForm();
		}

		void _OpenWeightBalanceForm()
		{
			WBProfileForm.EditProfile(null, AircraftProfile.Current, false, null, 0);
		}

		void butWeightBalance_Click(iControl ctrl, Point clickPoint)
		{
			if (AircraftProfile.Current.IsValid)
				_OpenWeightBalanceForm();
			else
				AircraftProfile.UI.CreateAircraftProfile(this, delegate() { Route.UpdateRouteData(true); _OnPlanChanged("ChangedAircraft"); });
		}

		/// <summary>
		/// No alternates does nothing. A single alternate loads at once. Several open a menu to
		/// choose from.
		/// </summary>
		void butAlternatePlan_Click(iControl ctrl, Point clickPoint)
		{
			if (CurrentState.AlternateFlightPlans.Count == 0)
				return;

			if (CurrentState.AlternateFlightPlans.Count == 1)
			{
				_LoadAlternateFlightPlan(Coordinate.Null, clickPoint, CurrentState.AlternateFlightPlans[0]);
				return;
			}

			var menu = new PopupMenu("Select Alternate Plan", Coordinate.Null, clickPoint, this);
			foreach (var altName in CurrentState.AlternateFlightPlans)
				menu.AddItem(altName, null, altName, _LoadAlternateFlightPlan);
			menu.Show();
		}

		void _LoadAlternateFlightPlan(Coordinate coord, Point mouseLoc, string fpName)
		{
			CurrentState.LoadAlternateFlightPlan(fpName);
			_OnPlanChanged("LoadAlternatePlan");
		}

		/// <summary>
		/// Makes the kept previous plan current again, saves it, announces the alternate-list
		/// change and refreshes.
		/// </summary>
		void butRestorePreviousPlan_Click(iControl ctrl, Point clickPoint)
		{
			if (CurrentState.PreviousFlightPlan != null)
			{
				CurrentState.FlightPlan = CurrentState.PreviousFlightPlan;
				CurrentState.FlightPlan.SaveActive();
				CurrentState.PersistentState2.Save();
				CurrentState.RaiseAlternateFlightPlansChanged();
				_OnPlanChanged("RestorePreviousPlan");
			}
		}

		void butCreateACP_Click(iControl ctrl, Point clickPoint)
		{
			AircraftProfile.UI.CreateAircraftProfile(this, delegate() { Route.UpdateRouteData(true); _OnPlanChanged("ChangedAircraft"); });
		}

		void butAltitudes_Click(iControl ctrl, Point clickPoint)
		{
			Link_SetAltitudes(ctrl, clickPoint);
		}

		void butAddWaypoint_Click(iControl ctrl, Point clickPoint)
		{
			_AddWaypoint();
		}

		/// <summary>
		/// Searches near the end of the route, or near the current location when the route is
		/// empty. Airway results are allowed only when a route already exists.
		/// </summary>
		void _AddWaypoint()
		{
			Coordinate searchLoc = CurrentState.PersistentState.CurrentLocation;
			if (Route.Count > 0)
				searchLoc = Route[Route.Count - 1].Location;
			bool hasRoute = Route.Count > 0;
			NavDB.Find.ObjectsByText(this, "", false, false, __AddWaypoint, true, hasRoute, searchLoc, Coordinate.Null);
		}

		/// <summary>
		/// Adds the search results to the plan. A single airway result is appended as a whole
		/// airway. A single point goes either at the end or into the nearest segment, as the user
		/// chooses. Several results are all appended, with airways expanded afterwards.
		/// </summary>
		void __AddWaypoint(NavDB.GeoSearchable.ResultsList selectedObjects)
		{
			if (selectedObjects.Count > 0)
			{
				Route._RemoveTakeOffEndPoints(false);
				if (selectedObjects.Count == 1)
				{
					NavDB.GeoSearchable selected = selectedObjects[0];
					if (selected.ObjectType == "Airway")
					{
						_InsertAirway(Route.Plan, selected as AirwayDef.SearchResult);
					}
					else
					{
						// A negative index means no segment fits, and the point is appended
						// without asking.
						int insertIndex = CurrentState.FlightPlan.DetermineWaypointInsertionIndex(null, selected.ObjectLocation);
						Waypoint newWP = FlightPlan.SelectedObjectToWaypoint(Route, selected);
						bool addToEnd = insertIndex < 0;
						if (!addToEnd)
						{
							addToEnd = iMessageBox.ShowModal(this, "Add this waypoint to the end of the flight plan, or Insert between the nearest segments?",
								"Insert or Add Waypoint?", iMessageBox.Buttons.YesNo, "Add to End", "Insert into Plan") == iDialogResult.Yes;
						}
						if (addToEnd)
							Route.Add(newWP);
						else
							Route.Insert(insertIndex, newWP);
					}
				}
				else
				{
					// Each airway is first appended as a one-point placeholder at its location,
					// owning the airway. This fixes the order of every selection before any airway
					// is expanded.
					var airwayWPs = new List<Waypoint>();
					foreach (NavDB.GeoSearchable selected in selectedObjects)
					{
						if (selected.ObjectType == "Airway")
						{
							var airwayResult = selected as AirwayDef.SearchResult;
							var airwayWP = new Waypoint(Route);
							airwayWP.AssociateToCoordinate(airwayResult.ObjectLocation);
							airwayWP.PathOwner = new Airway(Route.Plan, airwayResult.Airway);
							Route.Add(airwayWP);
							airwayWPs.Add(airwayWP);
						}
						else
						{
							Route.Add(FlightPlan.SelectedObjectToWaypoint(Route, selected));
						}
					}
					// Each placeholder is replaced with the full airway at its slot. Its one-based
					// Index is read before removal, so the airway loads exactly where the
					// placeholder was.
					foreach (var airwayWP in airwayWPs)
					{
						int index = airwayWP.Index - 1;
						Route.RemoveAt(airwayWP.Index - 1);
						airwayWP.AirwayOwner.LoadToFlightPlan(ref index, true);
					}
				}
				_boundFlightPlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Added, null));
				_OnPlanChanged("AddedWaypoint");
			}
		}

		/// <summary>
		/// Appends the airway at the end of the route, using the entry and required indices from
		/// the search result.
		/// </summary>
		void _InsertAirway(FlightPlan fp, AirwayDef.SearchResult airwayResult)
		{
			var airway = new Airway(fp, airwayResult.Airway);
			int index = fp.Route.Count;
			airway.LoadToFlightPlan(ref index, -1, airwayResult.EntryIndex, airwayResult.RequiredIndex, true);
		}

		void checklistBtn_Click(iControl ctrl, Point clickPoint)
		{
			_EditChecklist();
		}

		/// <summary>
		/// Opens the checklist editor. If the checklist button is highlighted, the highlight is
		/// removed and the panel redrawn.
		/// </summary>
		void _EditChecklist()
		{
			ChecklistForm.EditChecklist(null, Checklist.Current, false, null);
			if (_checklistBtn.Highlighted)
			{
				_checklistBtn.Highlighted = false;
				MainScrollPanel.Draw("ToggleCheckListHighlight");
			}
		}

		/// <summary>
		/// Moves a group of controls together so the group is centred vertically in parentHeight.
		/// Null entries are skipped. When every entry is null nothing moves.
		/// </summary>
		static void _AdjustCtrlY(int parentHeight, params iControl[] ctrls)
		{
			iControl topCtrl = null, bottomCtrl = null;
			foreach (var ctrl in ctrls)
			{
				if (ctrl == null)
					continue;
				if (topCtrl == null || ctrl.Top < topCtrl.Top)
					topCtrl = ctrl;
				if (bottomCtrl == null || ctrl.Bottom > bottomCtrl.Bottom)
					bottomCtrl = ctrl;
			}
			if (topCtrl == null)
				return;

			int adjustment = _FindCenteredAdjustment(parentHeight, topCtrl.Top, bottomCtrl.Bottom);
			foreach (var ctrl in ctrls)
			{
				if (ctrl != null)
					ctrl.Top += adjustment;
			}
		}

		static int _FindCenteredAdjustment(int parentHeight, int topY, int botY)
		{
			int contentHeight = botY - topY;
			// Example: parent 92 high, content from y 10 to y 50. The content is 40 high, (92 -
			// 40) / 2 = 26, and 26 - 10 = 16, so every control moves down 16 and the content spans
			// y 26 to 66.
			return (parentHeight - contentHeight) / 2 - topY;
		}

		int _ppcIndex = 0;

		private static iBrush s_DefaultControlBackground = iBrush.Create(new iColor(iColors.White, iColors.Gray_Darker3));
		private static iBrush s_DefaultRouteBackground = iBrush.Create(new iColor(iColors.Blue_LightPaler, iColors.Blue_DarkerDuller));
		/// <summary>
		/// These layout flags are read from Constants when the form is constructed and decide which
		/// layout branches run. Buttons are spaced 7 pixels apart below a width of 550 and 10
		/// pixels apart otherwise.
		/// </summary>
		private bool _isCompactPortrait = Constants.IsCompactLayout && Constants.IsPortraitMode;
		private int _totalsX = 250;
		private bool _isNarrow = Constants.Width < 760;
		private int _btnXSpace = Constants.Width < 550 ? 7 : 10;

		#endregion
		// Customized Controls:

		public class WaypointControl : iContainerControl
		{
			public delegate void ShowOptionsEventHandler(Waypoint waypoint);
			public event ShowOptionsEventHandler ShowOptions;
			public delegate void WaypointClickedEventHandler(Waypoint waypoint);

			/// <summary>
			/// The row itself does not react to clicks. Only its labels and buttons do.
			/// </summary>
			public override bool IsClickable { get { return false; } set { } }

			protected iButton BtnDirectTo;
			protected iPictureBox ButtonOptions;
			protected iLabel LabelNumber, LabelName, LabelLanding;

			Waypoint _waypoint;
			private static iColor s_LandingColor;
			private static iBrush s_NextWaypointBG;
			private static AlphaBitmap s_DirectToIcon;

			private static Bitmap s_GearImg, s_GearImg_Night;

			/// <summary>
			/// The highlight colours for the in-flight target row are chosen per call from night
			/// mode. The other control classes reuse them.
			/// </summary>
			public static iBrush CurrentWaypointBrush
			{
				get 
				{
					if(CurrentState.IsNightMode)
						return iBrush.Create(System.Drawing.Color.FromArgb(20, 70, 20));
					else 
						return iBrush.Create(System.Drawing.Color.FromArgb(220, 255, 200));
				}
			}
			public static iBrush CurrentWaypointLeftSideBrush
			{
				get {
					if (CurrentState.IsNightMode)
						return iBrushes.Purple;
					else
						return iBrushes.Magenta;
				}
			}
			public static iPen CurrentWaypointFrameOutline
			{
				get {
					if (CurrentState.IsNightMode)
						return iPens.Purple_Width3;
					else
						return iPens.Magenta_Width3;
				}
			}
			public static iColor CurrentWaypointTextColor
			{
				get
				{
					if (CurrentState.IsNightMode)
						return iColors.Red_Paler;
					else
						return iColors.Red_Darker;
				}
			}

			/// <summary>
			/// Loads shared resources once for every waypoint row and picks the smaller fonts in
			/// the compact layout.
			/// </summary>
			static WaypointControl()
			{
				s_LandingColor = new iColor(iColors.Green, iColors.Green);
				s_NextWaypointBG = iBrush.Create(new iColor(iColors.Yellow_VeryPale, System.Drawing.Color.FromArgb(32, 20, 0)));
				s_DirectToIcon = new AlphaBitmap(ImPath.UI("DirectTo.png"), Constants.ImagesDir + "DirectTo_mask.png", false);
				PanelIndent = 1;
				_linkRegular = iFonts.Tahoma14Underlined;
				_labelRegular = iFonts.Tahoma14;
				_labelBold = iFonts.Tahoma14Bold;
				if (Constants.IsCompactLayout)
				{
					_linkRegular = iFonts.Tahoma13Underlined;
					_labelRegular = iFonts.Tahoma13;
					_labelBold = iFonts.Tahoma13Bold;
				}
			}

			public override string ToString()
			{
				return "WPCtl[" + _waypoint + ", " + Frame + "]";
			}

			public static WaypointControl Create(Waypoint waypoint, IControlContext context, int minHeight)
			{
				return new WaypointControl(waypoint, context, minHeight);
			}

			/// <summary>
			/// The base row height of 56. Landings add 20 and the wide layout raises the minimum.
			/// </summary>
			public static int GetHeight()
			{
				return 56;
			}

			/// <summary>
			/// The left inset used when drawing the row's box. The form's group borders also offset
			/// by it.
			/// </summary>
			public static int PanelIndent = 1;

			static iFont _linkRegular, _labelRegular, _labelBold;
			private void _InitImages()
			{
				// For charts:
				if (s_GearImg == null)
				{
					s_GearImg = Bitmaps.LoadFromFile(Constants.ImagesDir + "FpGear.png");
					s_GearImg_Night = Bitmaps.LoadFromFile(Constants.ImagesDir + "FpGear-Night.png");
				}

			}
			/// <summary>
			/// Any change of height re-centres the gear, labels and direct-to button. Setting the
			/// same height again does nothing.
			/// </summary>
			public override int Height
			{
				set
				{ 
					if (base.Height == value) return;
					base.Height = value;
					_CenterContent();
				}
				get {return base.Height;}
			}
			void _CenterContent()
			{
				_AdjustCtrlY(Height, ButtonOptions);
				_AdjustCtrlY(Height, LabelNumber, LabelName, LabelLanding);
				_AdjustCtrlY(Height, BtnDirectTo);
			}
			iPictureBox _AddOptButton(int y)
			{
				var img = CurrentState.IsNightMode ? s_GearImg_Night : s_GearImg;

				int x = 2;

				var frame  = new Rectangle(x, y, img.Width, img.Height);
				ButtonOptions = this.AddControl(new iPictureBox(frame, bkgnd:null));
				ButtonOptions.Image = img;
				ButtonOptions.IsClickable = true;
				ButtonOptions.Click += ButtonOptions_Click;
				return ButtonOptions;
			}

			/// <summary>
			/// Builds one waypoint row. It shows an optional procedure line, the name link, a
			/// LANDING or FUEL-STOP tag on landings other than the first point, the gear options
			/// icon and the direct-to button, plus the highlights when this is the in-flight
			/// target.
			/// </summary>
			protected WaypointControl(Waypoint waypoint, IControlContext context, int minHeight)
			{
				_waypoint = waypoint;
				Context = context;

				// calc airport info & pre-load images:
				_InitImages();
				string airportInfo = null;
				// The procedure line names the owning procedure's airport code and type. It is
				// left off for the first waypoint.
				if (_waypoint.PreviousWaypoint != null && _waypoint.ProcedureOwner != null)
					airportInfo = _waypoint.ProcedureOwner.Airport.ObjectCode + " - " + _waypoint.ProcedureOwner.PlateType.ToString();


				int x = 3 + s_GearImg.Width;

				// A landing here is any take-off location that has a waypoint before it.
				bool isLanding = _waypoint.PreviousWaypoint != null && _waypoint.IsTakeOffLocation;
				int panelW = FlightPlanForm.PanelWidth1;
				int panelH = FlightPlanForm.WaypointControl.GetHeight();
				if (isLanding)
					panelH += 20;
				// Example: a landing row is 56 + 20 = 76 high, and the wide layout's minimum
				// raises it to 92.
				if (panelH < minHeight)
					panelH = minHeight;
				Init(null, null, new Rectangle(1, 1, panelW, panelH));

				int y = 4;
				// The name gets the row width less 57 pixels, the space kept for the direct-to
				// button.
				int width = Width - 57;

				if (airportInfo != null)
				{
					LabelNumber = AddLabel(new iLabel(airportInfo, new Rectangle(x, y, width, 25), 0, _labelBold, textColor: TextColor));
					y = LabelNumber.Bottom;
				}

				LabelName   = AddLabel(new iLabel("{name}", new Rectangle(x, y, width, 46), 0, _labelRegular, textColor: TextColor));
				y += 40;

				if (isLanding)
				{
					string txt = _waypoint.IsFuelStop ? "<FUEL-STOP>" : "<LANDING>";
					LabelLanding = AddLabel(new iLabel(txt,   new Rectangle(x, y, 314, 23), 0, _labelBold, textColor: s_LandingColor));
					LabelLanding.IsLink = true;
					LabelLanding.Click += HandleAirportClicked;
				}

				_AddOptButton(8);

				BtnDirectTo = AddButton(new iButton("DT", new Rectangle(Width - s_DirectToIcon.Width - 9, LabelName.Top, s_DirectToIcon.Width + 4,  s_DirectToIcon.Height + 4)));
				BtnDirectTo.Bitmap = s_DirectToIcon;
				BtnDirectTo.Click += ButtonDirectTo_Click;

				string navaidTxt = _waypoint.DisplayName;
				// Estimates how many characters fit by dividing the label width by an average
				// character width of 11.5 pixels, or 13 in enlarged layouts. Example: width 320
				// fits about 28, so a longer name becomes its first 26 characters plus "...".
				int maxChars = (int)Math.Round(LabelName.Width / (iFonts.IsLayoutEnlarged ? 13f : 11.5f));
				if(navaidTxt.Length > maxChars)
					navaidTxt = navaidTxt.Substring(0, maxChars-2) + "...";

				if (_waypoint.Type == Waypoint.WaypointType.Navaid)
				{
					var navaid = NavDB.Find.NavaidById(_waypoint.ObjectShortName);
					// A navaid's frequency is added only when the lookup finds a navaid with a
					// frequency whose location lies within the distance check against this
					// waypoint.
					if (navaid != null && !String.IsNullOrEmpty(navaid.Frequency) && Utilities.Geo.FindDistance_SquaredUnits(_waypoint.Location, navaid.Location) < 999999)
					{
						navaidTxt += "\n(Frq " + navaid.Frequency + ")";
					}
				}

				// The in-flight target row gets stars around the name, a highlighted direct-to
				// button, a coloured bar on the left and an outline frame.
				bool isCurrWP = ( BtnDirectTo != null && _waypoint == CurrentState.FlightPlan.CurrentTargetWaypoint && FlightPhaseManager.Instance.IsInFlight);
				if (isCurrWP)
				{
					navaidTxt = '*' + navaidTxt + '*';
					BtnDirectTo.Highlighted = true;

					AddControl(new iPanel(new Rectangle(FlightPlanForm.WaypointControl.PanelIndent + 1, 1, 4, Height-2), CurrentWaypointLeftSideBrush));
					var frm = AddControl(new iPanel(new Rectangle(FlightPlanForm.WaypointControl.PanelIndent + 2, 2, Width - 5 - FlightPlanForm.WaypointControl.PanelIndent, Height - 5)));
					frm.BorderPen = CurrentWaypointFrameOutline;
					frm.Frame = new Rectangle(FlightPlanForm.WaypointControl.PanelIndent + 1, 1, Width - 3 - FlightPlanForm.WaypointControl.PanelIndent, Height - 3);
				}
				// A ">" prefix marks a fly-over point.
				if (_waypoint.IsFlyOverPoint)
					navaidTxt = ">" + navaidTxt;

				// Names of five characters or fewer are padded with spaces to six. Example: "KSEA"
				// gets 2 spaces.
				if (navaidTxt.Length <= 5)
					navaidTxt += "        ".Substring(0, 6 - navaidTxt.Length);

				LabelName.Text = navaidTxt;
				LabelName.Context = Context;
				LabelName.Font = _linkRegular;
				LabelName.TextColor = iColors.UI.TextLink;
				LabelName.IsLink = true;
				if (LabelNumber != null)
				{
					LabelNumber.IsLink = true;
					LabelNumber.Click += HandleAirportClicked;
				}
				LabelName.Click += HandleAirportClicked;


				// Makes sure flight data has been computed when no target is known yet.
				if (CurrentState.FlightPlan.CurrentTargetWaypoint == null)
					CurrentState.FlightData.EnsureUpdated();

				if (BtnDirectTo != null)
					BtnDirectTo.Tag = _waypoint;

				// The first row built for the target claims NextScrollTarget, so the form scrolls
				// to it when shown.
				if (isCurrWP)
				{
					if (FlightPlanForm.NextScrollTarget == null)
						NextScrollTarget = this;
					LabelName.TextColor = CurrentWaypointTextColor;
					BackgroundBrush = CurrentWaypointBrush;
				}
				else if (_waypoint.ProcedureOwner != null)
				{
					BackgroundBrush = iBrushes.Gray_Lighter2;
				}

				_CenterContent();

			}


			void ButtonOptions_Click(iControl button, Point point)
			{
				try
				{
					if (ShowOptions != null)
					{
						ShowOptions(_waypoint);
					}
				}
				catch (Exception ex)
				{
					Log.ErrorLimited("FlightPlan_WaypointControl.butOptions_Click() - exception: {0}", ex);
				}
			}

			/// <summary>
			/// A tap within 24 pixels of the name's left edge opens the options instead. An airport
			/// closes the form and shows its info on the next tick. Any other point closes the form
			/// and frames it on the map beside the aircraft. A code that does not resolve does
			/// nothing.
			/// </summary>
			void HandleAirportClicked(iControl button, Point point)
			{
				if (button == LabelName && point.X < LabelName.Left + 24)
				{
					ButtonOptions_Click(ButtonOptions, point);
					return;
				}

				if (_waypoint.HasAssociatedAirport)
				{
					var airport = NavDB.Find.AirportByCode(_waypoint.ObjectCode);

					if (airport.IsValid)
					{
						if (FlightPlanForm.ActiveInstance != null)
							FlightPlanForm.ActiveInstance.Close();

						Platform.Instance.ExecuteOnNextTick(
							delegate() { _ShowAirportInfo(airport); });

						return;
					}
				}
				else
				{
					if (FlightPlanForm.ActiveInstance != null)
						FlightPlanForm.ActiveInstance.Close();
					AviationMap.Instance.CropScreenToOwnshipAndPoint(_waypoint.Location, true, _waypoint);
				}
			}

			void _ShowAirportInfo(Airport.Header airport)
			{
				if (FlightPlanForm.ActiveInstance != null)
					FlightPlanForm.ActiveInstance.Close();

				UI.Instance.DisplayAirportInfo(airport, true);
			}

			/// <summary>
			/// Either inserts the aircraft position as a start point, for a route with one point
			/// that is at least 3000 feet away, or goes direct to this waypoint. After a direct-to,
			/// it closes the form if this was already the target and otherwise rebinds and redraws.
			/// </summary>
			void ButtonDirectTo_Click(iControl button, Point point)
			{
				bool itWasCurWP = (_waypoint == CurrentState.FlightPlan.CurrentTargetWaypoint);

				// Uses the same one-point rule as ExecuteDirectTo, but inserts with different
				// arguments.
				if (_waypoint.Index == 1 && _waypoint.Route.Count == 1)
				{// Insert starting point  (Not just Direct To becuase we don't have a flight path yet):
					var loc = _waypoint.Location;
					Distance dist = loc.FindDistance(CurrentState.Aircraft.Location);
					if (dist.Feet < 3000)
						return;
					var newWPt = new Waypoint(_waypoint.Route, CurrentState.Aircraft.Location);
					CurrentState.FlightPlan.InsertRoutePoint(newWPt, -1, false, false);
					FlightPlanForm.ActiveInstance.BindFormData();
					FlightPlanForm.ActiveInstance.DrawnPanel.Draw("ModifiedFlightPlan");
					FlightPlanForm.ActiveInstance.MainScrollPanel.Draw("ModifiedFlightPlan");
					return;
				}

				var wp = FlightPlanForm.ActiveInstance.ExecuteDirectTo(_waypoint);
				if (wp != null)
				{
					AviationMap.Instance.TrackingAirplane = true;
					CurrentState.AviationMap.SetMapChanged("FPF.DirectTo");
					if (itWasCurWP && FlightPlanForm.ActiveInstance != null)
						FlightPlanForm.ActiveInstance.Close();
					else
					{
						FlightPlanForm.ActiveInstance.BindFormData();
						FlightPlanForm.ActiveInstance.DrawnPanel.Draw("ModifiedFlightPlan");
						FlightPlanForm.ActiveInstance.MainScrollPanel.Draw("ModifiedFlightPlan");
					}
				}
			}

			/// <summary>
			/// Fills the box inset by PanelIndent, using the default background when no brush is
			/// set, then draws the border and the child controls.
			/// </summary>
			protected override void OnDraw(Graphics g, Bitmap bitmap, int x, int y)
			{
				var rect = new Rectangle(x + _frame.Left + PanelIndent, y + _frame.Top, _frame.Width - PanelIndent - 1, _frame.Height - 1);
				if (BackgroundBrush != null)
					g.FillRectangle(BackgroundBrush, rect);
				else
					g.FillRectangle(s_DefaultControlBackground, rect);

				g.DrawRectangle(ForecolorPen, rect);
				base.OnDraw(g, bitmap, x, y);
			}

		}

		/// ****************** ProcedurePointControl ************************
		#region ================ ProcedurePointControl ================

		public class ProcedurePointControl : iContainerControl
		{
			public delegate void ShowOptionsEventHandler(Waypoint waypoint);
			public event ShowOptionsEventHandler ShowOptions;

			public delegate void WaypointClickedEventHandler(Waypoint waypoint);

			/// <summary>
			/// The _ppcIndex given by the form. A value of 0 marks the first point shown, which
			/// draws the path header. _OnPlanChanged also uses it to locate a tapped point.
			/// </summary>
			public int Index;

			protected iButton BtnDirectTo, BtnCollapse;
			protected iPictureBox ButtonOptions;
			protected iLabel LabelHeading, LabelHeading2, LabelName, LabelAltitude, LabelDynWarning;

			static iColor s_LandingColor;
			public IRoutePath LoadedPath;
			public RealPlan.RoutePath RealPath;
			public Airway Airway;
			public ILoadedProcedure Procedure;
			public bool IsFirst;
			public Waypoint Waypoint;

			private static iBrush s_NextWaypointBG;
			private static AlphaBitmap s_DirectToIcon, s_CollapseIcon;

			/// <summary>
			/// Static across rows, so consecutive rows can tell when a new path begins. Each bind
			/// resets it to null.
			/// </summary>
			public static IRoutePath PrevShownPath = null;
			static Altitude _prevShownAlt = Altitude.Null;

			private static Bitmap s_GearImg, s_GearImg_Night;

			static ProcedurePointControl()
			{
				s_LandingColor = new iColor(iColors.Green, iColors.Green);
				s_NextWaypointBG = iBrush.Create(new iColor(iColors.Yellow_VeryPale, System.Drawing.Color.FromArgb(32, 20, 0)));
				s_DirectToIcon = new AlphaBitmap(ImPath.UI("DirectTo.png"), Constants.ImagesDir + "DirectTo_mask.png", false);
				s_CollapseIcon = new AlphaBitmap(ImPath.UI("Back.png"), Constants.ImagesDir + "Back_mask.png", false);
				_linkRegular = iFonts.Tahoma14Underlined;
				_linkBold = iFonts.Tahoma13BoldUnderlined;
				_labelRegular = iFonts.Tahoma14;
				_labelBold = iFonts.Tahoma14Bold;
				if (Constants.IsCompactLayout)
				{
					_linkRegular = iFonts.Tahoma13Underlined;
					_labelRegular = iFonts.Tahoma13;
					_labelBold = iFonts.Tahoma13Bold;
				}
			}

			/// <summary>
			/// Changing the height re-centres the options icon, labels and buttons. The same height
			/// does nothing.
			/// </summary>
			public override int Height
			{
				set
				{
					if (base.Height == value)
						return;
					base.Height = value;
					_CenterContent();
				}
				get { return base.Height; }
			}

			void _CenterContent()
			{
				_AdjustCtrlY(Height, ButtonOptions);
				_AdjustCtrlY(Height, LabelHeading, LabelHeading2, LabelName, LabelAltitude, LabelDynWarning);
				_AdjustCtrlY(Height, BtnCollapse, BtnDirectTo);
			}

			public static ProcedurePointControl Create(Waypoint waypoint, IControlContext context, int index)
			{
				return new ProcedurePointControl(waypoint, context, index);
			}

			public static int GetHeight()
			{
				return FlightPlanForm.WaypointControl.GetHeight();
			}

			static iFont _linkRegular, _linkBold, _labelRegular, _labelBold;
			private void _InitImages()
			{
				// For charts:
				if (s_GearImg == null)
				{
					s_GearImg = Bitmaps.LoadFromFile(Constants.ImagesDir + "FppGear.png");
					s_GearImg_Night = Bitmaps.LoadFromFile(Constants.ImagesDir + "FppGear-Night.png");
				}

			}

			/// <summary>
			/// Reset from the gear image width each time a row is constructed. _AddOptButton does
			/// not use it.
			/// </summary>
			public static int PanelIndent = 53;

			iPictureBox _AddOptButton(int y)
			{
				var img = CurrentState.IsNightMode ? s_GearImg_Night : s_GearImg;

				int x = 2;

				var frame = new Rectangle(x, y, img.Width, img.Height);
				ButtonOptions = this.AddControl(new iPictureBox(frame, bkgnd: null));
				ButtonOptions.Image = img;
				ButtonOptions.IsClickable = true;
				ButtonOptions.Click += ButtonOptions_Click;
				return ButtonOptions;
			}

			public override bool IsClickable { get { return false; } set { } }

			public override string ToString()
			{
				return "PPCtl[" + Waypoint + "," + Frame + "]";
			}

			/// <summary>
			/// Builds one row of an expanded path. The first row (Index 0) adds a header naming the
			/// procedure plate, Real Plan airport or airway, and a collapse button. Every row shows
			/// the name with altitude and FAF tag, an estimated-location warning and altitude
			/// limits where they apply, the options icon and the direct-to button. The row then
			/// sizes itself to its labels.
			/// </summary>
			protected ProcedurePointControl(Waypoint waypoint, IControlContext context, int index)
			{
				_InitImages();
				Index = index;
				Waypoint = waypoint;
				Procedure = waypoint.ProcedureOwner;
				LoadedPath = waypoint.PathOwner;
				Airway = waypoint.AirwayOwner;
				RealPath = waypoint.PathOwner as RealPlan.RoutePath;
				ProcedureElement procElem = Waypoint.ProcedureElement;
				// A change of path resets the remembered altitude.
				if (LoadedPath != PrevShownPath)
				{
					PrevShownPath = LoadedPath;
					_prevShownAlt = Altitude.Null;
				}
				IsFirst = (index == 0);

				Context = context;
				string altText = _GetAltText();
				const int INDENT = 7;
				int panelH = GetHeight();
				// The header adds 64 pixels when an altitude line follows and 40 otherwise.
				if (IsFirst)
					panelH += altText != null ? 64 : 40;
				int panelW = FlightPlanForm.PanelWidth1;
				int nmLineH = IsFirst ? 40 : 30;
				int y;
				const int V_PAD = 4;
				Init(null, null, new Rectangle(1, 1, panelW, panelH));
				int rWidth = panelW - 57;

				PanelIndent = s_GearImg.Width + 1;
				// Content starts 7 pixels right of the indent, which clears the options icon.
				int rX = INDENT + FlightPlanForm.ProcedurePointControl.PanelIndent;
				y = V_PAD;

				bool hasProcedure = (Procedure != null);

				if (IsFirst)
				{// Top-most line of info:
					LabelHeading = AddLabel(new iLabel("{type}", new Rectangle(rX, y, rWidth, 26), 0, _labelBold, textColor: TextColor));
					if (hasProcedure)
						LabelHeading2 = AddLabel(new iLabel("{name}", new Rectangle(rX, LabelHeading.Bottom + 2, rWidth, 40), 0, textColor: iColors.UI.TextLink_Dark));
					int heading2W = rWidth;
					if (hasProcedure)
					{
						var plate = Procedure.Plate;
						var airport = Procedure.Plate.Airport;
						var icao = airport.MoreInfo.ICAO_Code;
						FlightPlanForm.ProcedureControl.ConfigureHeaderLink(this, LabelHeading, tag: plate, text: icao + " - IFR " + Procedure.PlateType.ToString(), width: heading2W, sizeIt:false, callback: HeaderLabel_Click);
						FlightPlanForm.ProcedureControl.ConfigureHeaderLink(this, LabelHeading2, tag: plate, text: plate.NiceName, width: heading2W, sizeIt:true, callback: HeaderLabel_Click);
						LabelHeading2.IsTextVerticallyCentered = false;
						y = LabelHeading2.Bottom + 5;
					}
					else
					{
						if (RealPath != null)
						{
							FlightPlanForm.ProcedureControl.ConfigureHeaderLink(this, LabelHeading, tag: RealPath, text: "Real Plan: " + RealPath.Airport.ObjectShortName, width: heading2W, sizeIt: false, callback: HeaderLabel_Click);
						}
						else
						{
							FlightPlanForm.ProcedureControl.ConfigureHeaderLink(this, LabelHeading, tag: Airway, text: "Airway: " + Airway.ID, width: heading2W, sizeIt: false, callback: HeaderLabel_Click);
						}
						y = LabelHeading.Bottom + 5;
					}
				}
				// The name label is a further 57 pixels narrower than the content width, which
				// leaves room for the buttons.
				int labelWith = rWidth - 57;
				LabelName = AddLabel(new iLabel("{name}", new Rectangle(rX + 7, y, labelWith, nmLineH), 0, _labelRegular, textColor: TextColor));
				LabelName.TextLineSpacing = 0.93f;
				LabelName.IsTextVerticallyCentered = false;
				y = LabelName.Bottom + 2;

				iControl lastLbl = LabelName;
				// A waypoint whose location is estimated gets a red warning line under its name.
				if (Waypoint.HasDynamicLocation)
				{
					LabelDynWarning = AddLabel(new iLabel("Estimated Location.  Check Plate.", new Rectangle(rX + 7, y-5, labelWith, 30), 0, iFonts.Tahoma12, textColor: iColors.Red_Dark));
					y = LabelDynWarning.Bottom;
					lastLbl = LabelDynWarning;
				}

				if (altText != null)
				{
					if (IsFirst)
						y -= 8;
					// The altitude line is narrower when the warning line is present.
					int altWidth = LabelDynWarning != null ? labelWith - 64 : labelWith - 20;
					LabelAltitude = AddLabel(new iLabel(altText, new Rectangle(rX + 7 + 20, y, altWidth, 30), 0, iFonts.Tahoma13, textColor: iColors.UI.LabelText));
					LabelAltitude.TextLineSpacing = 0.93f;
					LabelAltitude.IsTextVerticallyCentered = false;
					y = LabelAltitude.Bottom;
					lastLbl = LabelAltitude;
				}
				else if (IsFirst && RealPath != null && RealPath.Airport.IsLanding && RealPath.Airport.Index > 1)
				{
					// On a Real Plan header row, an intermediate landing shows a LANDING or
					// FUEL-STOP link when there is no altitude line.
					string txt = RealPath.Airport.IsFuelStop ? "<FUEL-STOP>" : "<LANDING>";

					LabelAltitude = AddLabel(new iLabel(txt, new Rectangle(LabelName.Left, LabelName.Bottom-10, rWidth, 25), 0, _labelBold, textColor: s_LandingColor));
					LabelAltitude.IsLink = true;
					LabelAltitude.Click += HandleNameClicked;
					LabelAltitude.Tag = this;
					y = LabelAltitude.Bottom;
					lastLbl = LabelAltitude;
				}


				_AddOptButton(8);

				// Only the first row gets the collapse button, which clears the expanded path.
				if (IsFirst)
				{
					BtnCollapse = AddButton(new iButton("Collapse", new Rectangle(Width - s_DirectToIcon.Width - 9, 4, s_DirectToIcon.Width + 4, s_DirectToIcon.Height + 4)));
					BtnCollapse.Bitmap = s_CollapseIcon;
					BtnCollapse.Click += ButtonCollapse_Click;
					BtnCollapse.Highlighted = IsFirst;

				}

				// Direct-to goes under the collapse button's slot, so both rows keep the same
				// button column.
				BtnDirectTo = AddButton(new iButton("DT", new Rectangle(Width - s_DirectToIcon.Width - 9, s_CollapseIcon.Height + 12, s_DirectToIcon.Width + 4, s_DirectToIcon.Height + 4)));
				BtnDirectTo.Bitmap = s_DirectToIcon;
				BtnDirectTo.Click += ButtonDirectTo_Click;


				_ConfigureNameLabel(LabelName);

				string txtNm = Waypoint.DisplayName;

				// Example: a name "Runway (16L)" in a procedure becomes the airport code followed
				// by "- 16L", because the word Runway is replaced by the code and the brackets are
				// removed.
				if (txtNm.StartsWith("Runway") && Procedure != null)
				{// Redundant text:
					string instanceName = txtNm.Replace("Runway", Procedure.Airport.GetAssociatedAirport(true).AirportCode.StringValue);
					txtNm = instanceName.Replace("(", "- ").Replace(")", "");
				}

				// Uses the same width-based estimate as the waypoint rows, with average character
				// widths of 9 or 10 pixels.
				int maxChars = (int)Math.Round(LabelName.Width / (iFonts.IsLayoutEnlarged ? 10f : 9f));
				if (txtNm.Length > maxChars)
					txtNm = txtNm.Substring(0, maxChars - 2) + "...";

				if (Waypoint.Type == Waypoint.WaypointType.Navaid)
				{
					var navaid = NavDB.Find.NavaidById(Waypoint.ObjectShortName);
					if (navaid != null && !String.IsNullOrEmpty(navaid.Frequency) && Utilities.Geo.FindDistance_SquaredUnits(Waypoint.Location, navaid.Location) < 999999)
					{
						txtNm += "\n(Frq " + navaid.Frequency + ")";
					}
				}

				bool isCurrWP = (Waypoint == CurrentState.FlightPlan.CurrentTargetWaypoint && FlightPhaseManager.Instance.IsInFlight);
				if (isCurrWP)
				{
					txtNm = '*' + txtNm + '*';
					BtnDirectTo.Highlighted = true;
				}

				// A target altitude set by the user takes precedence. Otherwise the rounded
				// expected altitude is used when it is valid.
				Altitude thisAlt = Altitude.Null;
				if (Waypoint._TargetAltitudeSet.IsValid)
					thisAlt = Waypoint.TargetAltitude;
				else
				{
					Altitude rndAlt = Waypoint.RoundExpectedAltitude;
					if (rndAlt.IsValid)
						thisAlt = rndAlt;
				}

				// A name containing "')" loses its last " (" suffix, so the altitude is not shown
				// twice.
				if (txtNm.Contains("')"))
				{
					int n = txtNm.LastIndexOf(" (");
					txtNm = txtNm.Substring(0, n);
				}

				if (thisAlt.IsValid)
				{
					txtNm = txtNm + " (" + thisAlt.DisplayString(0) + ")";
					_prevShownAlt = thisAlt;
				}

				// The final approach fix is tagged [FAF].
				if (procElem != null && procElem.IsFAF)
					txtNm = txtNm + " [FAF]";

				LabelName.Text = txtNm;

				var lblFnt = iFonts.GetSizedFont(LabelName.BaseFont);
				var stringSz = lblFnt.MeasureText(txtNm, LabelName.Width);
				// When the measured text is taller than the label, the name grows and the altitude
				// line moves down by the same amount.
				int extraHgt = stringSz.Height + 5 - LabelName.Height;
				if (extraHgt > 0)
				{
					LabelName.Height += extraHgt;
					if (LabelAltitude != null)
						LabelAltitude.Top += extraHgt;
				}

				if (CurrentState.FlightPlan.CurrentTargetWaypoint == null)
					CurrentState.FlightData.EnsureUpdated();

				BtnDirectTo.Tag = Waypoint;

				if (isCurrWP)
				{
					if (FlightPlanForm.NextScrollTarget == null)
						NextScrollTarget = this;
					LabelName.TextColor = WaypointControl.CurrentWaypointTextColor;
					BackgroundBrush = WaypointControl.CurrentWaypointBrush;
				}
				else
					BackgroundBrush = CurrentState.IsNightMode ? iBrushes.Gray_Darker : iBrushes.Gray_Lighter2;

				// The row height is the last label's bottom plus 6, and never below 60. Setting a
				// new height re-centres through the Height setter. When the height is unchanged,
				// the content is centred directly.
				int ht = lastLbl.Bottom + 6;
				int minHt = 60;
				if (ht < minHt)
					ht = minHt;
				if (Height != ht)
				{
					Height = ht;
				}
				else
				{
					_CenterContent();
				}
				// The highlight bar and frame are added after sizing, so they span the final
				// height.
				if (isCurrWP)
				{
					AddControl(new iPanel(new Rectangle(Left + 1, 2, 7, Height-2), WaypointControl.CurrentWaypointLeftSideBrush));
					var frm = AddControl(new iPanel(new Rectangle(Left + 2, 2, Width - 5 - Left, Height - 5)));
					frm.BorderPen = WaypointControl.CurrentWaypointFrameOutline;
					frm.Frame = new Rectangle(Left + 1, 1, Width - 3 - Left, Height - 3);
				}
			}

			void HeaderLabel_Click(iControl label, Point mouseLoc)
			{
				var plate = label.Tag as FileSet;

				Charts.Menu.SelectChart(Coordinate.Null, Platform.Instance.MousePosition, plate);
			}

			/// <summary>
			/// Returns an altitude line only when the path element has a positive default altitude
			/// and is not a runway. It reads as a range, a minimum, a maximum or a target,
			/// depending on which limits the element specifies.
			/// </summary>
			string _GetAltText()
			{
				string altText = null;
				var pathElem = Waypoint.PathElement;
				if (pathElem != null)
				{
					if (pathElem._DefaultAltitude.IsPositive && !pathElem.IsRunway)
					{
						if (pathElem.SpecifiesMinAltitude)
						{
							if (pathElem.SpecifiesMaxAltitude)
							{
								altText = "Alt: " + pathElem.GetMinimumAltitude().ToString() + " to " + pathElem.GetMaximumAltitude().ToString();
							}
							else
								altText = "Min Alt: " + pathElem.GetMinimumAltitude().ToString();
						}
						else if (pathElem.SpecifiesMaxAltitude)
							altText = "Max Alt: " + pathElem.GetMaximumAltitude().ToString();
						else
							altText = "Target Alt: " + pathElem._DefaultAltitude.ToString();
					}
				}

				return altText;
			}

			void _ConfigureNameLabel(iLabel l)
			{
				l.Context = Context;
				l.Font = _linkRegular;
				l.TextColor = iColors.UI.TextLink;
				l.IsLink = true;
				l.Click += HandleNameClicked;
			}

			void ButtonOptions_Click(iControl button, Point point)
			{
				try
				{
					if (ShowOptions != null)
					{
						ShowOptions(this.Waypoint);
					}
				}
				catch (Exception ex)
				{
					Log.ErrorLimited("FlightPlan_ProcedurePointControl.butOptions_Click() - exception: {0}", ex);
				}
			}

			/// <summary>
			/// Behaves like the waypoint row's click handler. A tap near the left edge opens the
			/// options, an airport shows its info after the form closes, and any other point is
			/// framed on the map.
			/// </summary>
			void HandleNameClicked(iControl button, Point point)
			{
				if (button == LabelName && point.X < LabelName.Left + 24)
				{
					ButtonOptions_Click(ButtonOptions, point);
					return;
				}

				if (Waypoint.HasAssociatedAirport)
				{
					var airport = NavDB.Find.AirportByCode(Waypoint.ObjectCode);

					if (airport.IsValid)
					{
						if (FlightPlanForm.ActiveInstance != null)
							FlightPlanForm.ActiveInstance.Close();

						Platform.Instance.ExecuteOnNextTick(
							delegate() { _ShowAirportInfo(airport); });

						return;
					}
				}
				else
				{
					if (FlightPlanForm.ActiveInstance != null)
						FlightPlanForm.ActiveInstance.Close();
					AviationMap.Instance.CropScreenToOwnshipAndPoint(Waypoint.Location, true, Waypoint);
				}
			}

			void _ShowAirportInfo(Airport.Header airport)
			{
				if (FlightPlanForm.ActiveInstance != null)
					FlightPlanForm.ActiveInstance.Close();

				UI.Instance.DisplayAirportInfo(airport, true);
			}

			/// <summary>
			/// Collapses every path and refreshes the form.
			/// </summary>
			void ButtonCollapse_Click(iControl button, Point point)
			{
				CurrentState.FlightPlan.ExpandedPath = null;
				FlightPlanForm.ActiveInstance._OnPlanChanged("CollapseProcedure");
			}

			void ButtonDirectTo_Click(iControl button, Point point)
			{
				FlightPlanForm.ActiveInstance.ExecuteDirectTo(Waypoint);
			}

			protected override void OnDraw(Graphics g, Bitmap bitmap, int x, int y)
			{
				var rect = new Rectangle(x + _frame.Left+1, y + _frame.Top, _frame.Width-2, _frame.Height-1);
				
				if (BackgroundBrush != null)
					g.FillRectangle(BackgroundBrush, rect);
				else
					g.FillRectangle(s_DefaultControlBackground, rect);

				g.DrawRectangle(ForecolorPen, rect);

				base.OnDraw(g, bitmap, x, y);
			}
		}

		#endregion

		#region RouteControl
		/// <summary>
		/// The leg summary drawn between two rows. Line1 holds course, altitude and a Set Alt link.
		/// Line2 holds this leg's distance, time and fuel, prefixed "+". Line3 holds the running
		/// values since the last fuel stop, prefixed "=". A summary for the last waypoint shows
		/// only the route totals.
		/// </summary>
		public class RouteControl : iContainerControl
		{
			/// <summary>
			/// A row of labels placed left to right. Each label is sized to its text, and all are
			/// centred in a row of the given height.
			/// </summary>
			public class LabelList : List<iLabel>
			{
				int _rowHeight;

				public LabelList(int rowHeight)
				{
					_rowHeight = rowHeight;
				}

				/// <summary>
				/// Measures the text, places the label at x and moves x to its right edge minus 1.
				/// Small unit labels use a positive yOfs, which lowers them and shortens them by
				/// twice yOfs.
				/// </summary>
				public iLabel AddLabel(IControlParent parent, string val, iFont font, iColor textColor, int yOfs, ref int x, int y)
				{
					int wdth = font.MeasureText(val).Width + (yOfs > 0 ? 2 : 3);
					var lbl = parent.AddControl(new iLabel(val, new Rectangle(x, y + yOfs, wdth, _rowHeight - 2 * yOfs), 0, font, textColor: textColor));
					lbl.IsFontScalingDisabled = true;
					x = lbl.Right-1;
					Add(lbl);
					return lbl;
				}
				/// <summary>
				/// Centres each label in the row. Example: a row 30 high with a label 26 high
				/// places it at top + 2.
				/// </summary>
				public void SetTop(int top)
				{
					foreach (var lbl in this)
					{
						int extra = (_rowHeight - lbl.Height) / 2;
						lbl.Top = top + extra;
					}
				}
			}
			private LabelList Line1, Line2, Line3;

			static iFont _labelFont, _labelBold, _labelLink, _labelUnits;
			private Waypoint _startWaypoint;
			private static iColor s_CumColor;
			public static RouteControl Create(Waypoint startWaypoint, Waypoint endWaypoint, bool isProcControl, bool isCurrent, bool rightJustify)
			{
				return new RouteControl(startWaypoint, endWaypoint, isProcControl, isCurrent, rightJustify);
			}

			public override bool IsClickable { get { return false; } set { } }

			private int _rowHeight = 28;
			private iBrush _bgBrush = FlightPlanForm.s_DefaultRouteBackground;
			private iPen _borderPen = FlightPlanForm.ForecolorPen;
			public override string ToString()
			{
				return "RtCtl[" + Frame + "]";
			}

			static RouteControl()
			{
				s_CumColor = new iColor(iColors.ReddishBrown, iColors.AmberDarker);

				_labelBold = iFonts.Tahoma18Bold;
				_labelFont = iFonts.Tahoma18;
				_labelLink = iFonts.Tahoma18Underlined;
				_labelUnits = iFonts.Tahoma11;
			}
			/// <summary>
			/// Builds the leg summary. A summary for the last waypoint shows totals only. A missing
			/// next point, or a leg with no distance, leaves the control uninitialised. Otherwise
			/// it adds up the leg distance, then lays out the lines at fixed column offsets. Any
			/// exception is logged.
			/// </summary>
			protected RouteControl(Waypoint startWaypoint, Waypoint endWaypoint, bool isProcControl, bool isCurrent, bool rightJustify)
			{
				bool hideResultsForIxletec = License.Modes.IxletecState.IsEnabled;
				_hideResults = hideResultsForIxletec;
				_startWaypoint = startWaypoint;
				try
				{
					_showTotals = startWaypoint == startWaypoint.Route.LastWaypoint;
					if (_showTotals)
					{
						_ConfigureTotals(rightJustify);
						return;
					}
					Waypoint nextWaypoint = startWaypoint.NextWaypoint;
					// Returns before Init, so no lines are built for such a leg.
					if (nextWaypoint == null || nextWaypoint.DistanceFromPreviousWaypoint.IsNull)
					{
						return;
					}
					iColor timeTxtColor = iControl.DefaultTextColor;
					iColor distTxtColor = s_CumColor;
					// The current leg uses the target row's highlight colours and claims
					// NextScrollTarget if no control has yet.
					if (isCurrent)
					{
						if (FlightPlanForm.NextScrollTarget == null)
							FlightPlanForm.NextScrollTarget = this;
						_bgBrush = FlightPlanForm.WaypointControl.CurrentWaypointBrush;
						_borderPen = FlightPlanForm.WaypointControl.CurrentWaypointFrameOutline;
						timeTxtColor = FlightPlanForm.WaypointControl.CurrentWaypointTextColor;
					}
					int panelWidth = FlightPlanForm.PanelWidth2;
					// The starting height is 92 for plain waypoints and 66 inside procedures. The
					// line layout below replaces it.
					int panelHeight = startWaypoint.ProcedureOwner == null ? 92 : 66;
					Init(null, null, new Rectangle(1, 1, panelWidth - 2, panelHeight));
					_rowHeight = 30;
					const int extraXOfs = 42;
					const int xOfs2 = 4;
					// The subtraction and addition of extraXOfs cancel, leaving PanelWidth1 - 384
					// when right-justified. Example: PanelWidth1 460 gives 76, so the columns
					// start at x 80, 196 and 321.
					int xOfs = rightJustify ? FlightPlanForm.PanelWidth1 - 384 - extraXOfs + extraXOfs : 0;
					Distance dist = nextWaypoint.DistanceFromPreviousWaypoint;
					// Pseudo waypoints add their distance to the leg. A summary for a procedure
					// box keeps adding while the next point belongs to the same path, so it spans
					// the whole group. Example: legs of 10 and 5 through a pseudo point total 15.
					while (true)
					{
						if (nextWaypoint.IsNonProceduralPseudoWaypoint && nextWaypoint.NextWaypoint != null)
						{
							nextWaypoint = nextWaypoint.NextWaypoint;
							dist += nextWaypoint.DistanceFromPreviousWaypoint;
							continue;
						}
						// The loop stops at the first point outside the start's path, at the end
						// of the route, or straight away for an ordinary summary.
						if (!isProcControl || startWaypoint.PathOwner == null || nextWaypoint.PathOwner != startWaypoint.PathOwner
							|| nextWaypoint.NextWaypoint == null)
							break;
						// Procedure path now - add in the rest of the distances
						nextWaypoint = nextWaypoint.NextWaypoint;
						dist += nextWaypoint.DistanceFromPreviousWaypoint;
					}
					Distance distance = dist;
					string dispDist = distance.InSelectedUnitsFormatted();
					const int HALF_MARGIN = 2;
					// Example with rows 30 high: the header row is 45 high and starts at y -4.
					// Line2 starts at 32 and Line3 at 58, and the final height is 90. Without
					// Line1 the lines start at 0 and the height is 58.
					int headerLineY = _rowHeight >> 1;
					int y = 3 - headerLineY / 2;
					int x = xOfs2 + xOfs;
					int x2 = 120 + xOfs;
					int x3 = 245 + xOfs;

					// Course and altitude are shown for legs outside procedures, or inside the
					// expanded procedure, and left off inside collapsed ones.
					if (startWaypoint.ProcedureOwner == null || CurrentState.FlightPlan.ExpandedPath == startWaypoint.ProcedureOwner)
					{
						Line1 = new LabelList(_rowHeight + headerLineY);
						Angle brng = nextWaypoint.BearingFromPreviousWaypoint.Value;
						// A group box's course is taken straight from its start point to its end
						// point, since the bearing of the last inner leg would be wrong for the
						// whole group.
						if (isProcControl)
							brng = Utilities.Geo.FindCourse(startWaypoint.Location, nextWaypoint.Location);
						string courseUnits = null;
						// Both branches format the bearing the same way. Only the magnetic
						// conversion and the following "mag" or "tru" label differ.
						if (CurrentState.Settings.MagneticBearings)
						{
							brng = Utilities.Geo.ConvertTrueToMagnetic(brng, startWaypoint.Location);
							courseUnits = brng.Degrees360D.ToString("000") + "°";
						}
						else
							courseUnits = brng.Degrees360D.ToString("000") + "°";
						Line1.AddLabel(this, courseUnits, _labelBold, timeTxtColor, 0, ref x, y);
						string txtMT = CurrentState.Settings.MagneticBearings ? "mag" : "tru";

						Line1.AddLabel(this, txtMT, _labelUnits, timeTxtColor, 2, ref x, y);
						Altitude altitude = startWaypoint.GetTargetAltitude();
						if (altitude.IsValid)
						{
							if (endWaypoint != null && isProcControl)
							{
								// For a procedure box, the altitude shown is the highest valid
								// target altitude among its real points. Example: 3000, 5000 and
								// 4000 show 5000.
								for (Waypoint ptWP = startWaypoint; ptWP != null && ptWP != endWaypoint; ptWP = ptWP.NextRealWaypoint)
								{
									Altitude ptAlt = ptWP.GetTargetAltitude();
									if (ptAlt.IsValid && ptAlt > altitude)
										altitude = ptAlt;
								}
							}
							Line1.AddLabel(this, " @ ", _labelBold, timeTxtColor, 0, ref x, y);
							x = x2;
							string altText = altitude.ToPrettyString();
							var label1 = Line1.AddLabel(this, altText, _labelBold, timeTxtColor, 0, ref x, y);
							label1.IsClickable = true;
							label1.Click += SetAlt_Click;
							var label2 = Line1.AddLabel(this, "msl", _labelUnits, timeTxtColor, 2, ref x, y);
							label2.IsClickable = true;
							label2.Click += SetAlt_Click;
						}

						x = x3;
						var label3 = Line1.AddLabel(this, "Set Alt.", _labelLink, iColors.UI.TextLink, 0, ref x, y);
						label3.IsClickable = true;
						label3.Click += SetAltBtn_Click;

						x = xOfs2 + xOfs;
						y = y + (_rowHeight + HALF_MARGIN * 3);
					}
					else
						y = 0;
					Line2 = new LabelList(_rowHeight);
					// The leg's time and fuel are the differences between the cumulative values at
					// the two points.
					Time duration = nextWaypoint.TimeOffsetFromStart - startWaypoint.TimeOffsetFromStart;
					string unitsAbbrev = Distance.GetUnitsAbbrev();
					double fuelBurned = nextWaypoint.FuelBurnedSinceStart - startWaypoint.FuelBurnedSinceStart;
					_AddDistTimeFuelLine(Line2, "+ ", timeTxtColor, _labelFont, dispDist, duration, fuelBurned, xOfs2 + xOfs, x2, x3, ref y);

					y += _rowHeight - 4;

					Line3 = new LabelList(_rowHeight);
					// Line3 shows distance, time and fuel since the last fuel stop, taken from the
					// end point.
					Distance distanceSinceFuelStop = nextWaypoint.DistanceSinceFuelStop;
					dispDist = distanceSinceFuelStop.InSelectedUnitsFormatted();
					duration = nextWaypoint.TimeSinceFuelStop;
					fuelBurned = nextWaypoint.FuelBurnedSinceFuelStop;
					_AddDistTimeFuelLine(Line3, "= ", distTxtColor, _labelBold, dispDist, duration, fuelBurned, xOfs2 + xOfs, x2, x3, ref y);

					y += _rowHeight + 2;
					Height = y;
				}
				catch (Exception ex)
				{
					Log.ErrorLimited("RouteControl.Construct() - failed with exception: {0}, {1}", startWaypoint, ex);
				}
			}
			bool _showTotals;

			/// <summary>
			/// The totals-only layout: a single "=" line with distance, time and fuel from the
			/// start to this last waypoint.
			/// </summary>
			void _ConfigureTotals(bool rightJustify)
			{
				const int extraXOfs = 42;
				const int xOfs2 = 4;
				int xOfs = rightJustify ? FlightPlanForm.PanelWidth1 - 384 - extraXOfs + extraXOfs : 0;
				int y = 0;
				int x2 = 120 + xOfs;
				int x3 = 245 + xOfs;
				var distTxtColor = s_CumColor;
				Line3 = new LabelList(_rowHeight);
				Distance distanceFromStart = _startWaypoint.DistanceFromStart;
				string dispDist = distanceFromStart.InSelectedUnitsFormatted();
				Time duration = _startWaypoint.TimeOffsetFromStart;
				double totalFuel = _startWaypoint.FuelBurnedSinceStart;
				_AddDistTimeFuelLine(Line3, "= ", distTxtColor, _labelBold, dispDist, duration, totalFuel, xOfs2 + xOfs, x2, x3, ref y);
				y += _rowHeight + 2;
				Height = y;
			}

			private bool _hideResults;
			private const string NullResult = "[?] ";

			private string _SetResult(string result)
			{
				// The FAA stopped allowing text-based, 3rd party EFBs and their integrated data into the system.
				// We now show nothing in related places where this data is a derivative.

				if (!_hideResults)
					return result;
				return NullResult;
			}

			/// <summary>
			/// Adds one line: header text plus distance and units, then time at x2 and fuel at x3.
			/// When results are hidden, time and fuel are replaced with the placeholder.
			/// </summary>
			private void _AddDistTimeFuelLine(LabelList line, string hdrTxt, iColor textColor, iFont font, string distVal, Time legDuration, double burn, int leftMargin, int x2, int x3, ref int y)
			{
				int x = leftMargin;

				string unitsAbbrev = Distance.GetUnitsAbbrev();
				line.AddLabel(this, hdrTxt + distVal, font, textColor, 0, ref x, y);
				line.AddLabel(this, unitsAbbrev, _labelUnits, textColor, 2, ref x, y);
				x += 4;

				string timeVal = _SetResult(legDuration.HrsMinDisplayString2());
				x = x2;
				line.AddLabel(this, timeVal, font, textColor, 0, ref x, y);
				line.AddLabel(this, "min", _labelUnits, textColor, 2, ref x, y);

				string burnUnA = CurrentState.Settings.FuelUnitAbbrev;
				// Fuel under 2 shows two decimals and larger amounts one. Example: 1.234 gives
				// "1.23" and 12.34 gives "12.3".
				string numFmt = burn < 2d ? "0.00" : "#0.0";
				var burnTxt = burn.ToString(numFmt);
				burnTxt = _SetResult(burnTxt);
				x = x3;

				line.AddLabel(this, burnTxt, font, textColor, 0, ref x, y);
				line.AddLabel(this, burnUnA, _labelUnits, textColor, 2, ref x, y);
			}

			/// <summary>
			/// Turns a duration into H:MM, rounding seconds to the nearest minute. Example: 3690
			/// seconds is 61 minutes with 30 seconds left, which rounds up to 62 and gives "1:02".
			/// </summary>
			private void _GetTimeDisplay(Time duration, out string timeVal, out string timeUnits)
			{
				int sum = (int)(duration.Milliseconds / 1000);
				int minutes = sum / 60;
				if (sum - (minutes * 60) >= 30)
					minutes++;
				int hours = minutes / 60;
				minutes -= (hours * 60);
				timeVal = hours.ToString() + ":" + minutes.ToString("00");
				timeUnits = "min";
			}
			void SetAltBtn_Click(iControl ctrl, System.Drawing.Point mouseLoc)
			{
				_SetAlt(mouseLoc);
			}

			void SetAlt_Click(iControl ctrl, System.Drawing.Point mouseLoc)
			{
				_SetAlt(mouseLoc);
			}

			/// <summary>
			/// The altitude links edit this leg's start waypoint.
			/// </summary>
			void _SetAlt(System.Drawing.Point mouseLoc)
			{
				MainMenuController.SettingsMenu_SetAltitude(Coordinate.Null, mouseLoc, _startWaypoint);
			}

			/// <summary>
			/// Fills the summary with its background, which is the highlight colour for the current
			/// leg, then draws the border and the labels.
			/// </summary>
			protected override void OnDraw(Graphics g, Bitmap bitmap, int x, int y)
			{
				var rect = new Rectangle(x + _frame.Left, y + _frame.Top, _frame.Width, _frame.Height - 1);
				g.FillRectangle(_bgBrush, rect);
				g.DrawRectangle(_borderPen, rect);

				base.OnDraw(g, bitmap, x, y);
			}
		}
		#endregion

		#region ProcedureControl
		/// <summary>
		/// A single box for a collapsed procedure, airway or Real Plan group. It shows a header
		/// link, a second line with details, an options icon, and an expand button when the group
		/// has points. It is created through Create, which runs Initialize after construction.
		/// </summary>
		public class ProcedureControl : iContainerControl
		{
			public delegate void ShowOptionsEventHandler(IRoutePath proc);
			public event ShowOptionsEventHandler ShowOptions;
			public delegate void WaypointClickedEventHandler(Waypoint waypoint);

			protected iButton ButtonExpand;
			protected iPictureBox ButtonOptions;
			protected iLabel LabelNumber, LabelName, LabelLanding;

			static iColor s_LandingColor;
			public IRoutePath LoadedPath;
			public RealPlan.RoutePath RealPath;
			public Airway Airway;
			public ILoadedProcedure Procedure;
			Waypoint[] _waypoints;

			private static iBrush s_NextWaypointBG;
			static int s_wpYSpace;
			private static AlphaBitmap s_ExpandIcon;
			static iFont _linkRegular, _labelRegular, _labelBold;

			static iPen __sharedOutline;
			/// <summary>
			/// Created on first use. The four outlines below share this one 4-pixel pen.
			/// </summary>
			static iPen _sharedOutline { get {
					if (__sharedOutline == null)
						__sharedOutline = new iPen(new iColor(iColors.Blue, iColors.Blue_Darker), 4.0f);
					return __sharedOutline;
				} 
			}

			public static iPen ApproachOutline = _sharedOutline;
			public static iPen DepartureOutline = _sharedOutline;
			public static iPen ArrivalOutline = _sharedOutline;
			public static iPen AirwayOutline = _sharedOutline;
			/// <summary>
			/// Real Plan groups get a thinner 2-pixel outline of their own.
			/// </summary>
			public static iPen RealPlanOutline = new iPen(new iColor(iColors.Blue, iColors.Blue_Darker), 2.0f);

			static ProcedureControl()
			{
				s_LandingColor = new iColor(iColors.Green, iColors.Green);
				s_NextWaypointBG = iBrush.Create(new iColor(iColors.Yellow_VeryPale, System.Drawing.Color.FromArgb(32, 20, 0)));
				s_wpYSpace = 30;
				_linkRegular = iFonts.Tahoma14Underlined;
				_labelRegular = iFonts.Tahoma14;
				_labelBold = iFonts.Tahoma14Bold;
				if (Constants.IsCompactLayout)
				{
					_linkRegular = iFonts.Tahoma13Underlined;
					_labelRegular = iFonts.Tahoma13;
					_labelBold = iFonts.Tahoma13Bold;
				}
			}

			/// <summary>
			/// Picks the group border pen: approach, departure or arrival for loaded procedures by
			/// plate type, Real Plan for its paths, and the airway pen for everything else.
			/// </summary>
			public static iPen GetOutlinePen(IRoutePath routePath)
			{
				var loaded = routePath as ILoadedProcedure;
				if (loaded != null)
				{
					var type = loaded.PlateType;
					if (type == Charts.Type.Approach)
						return FlightPlanForm.ProcedureControl.ApproachOutline;
					else if (type == Charts.Type.Departure)
						return FlightPlanForm.ProcedureControl.DepartureOutline;
					else
						return FlightPlanForm.ProcedureControl.ArrivalOutline;
				}
				else if (routePath is RealPlan.RoutePath)
					return FlightPlanForm.ProcedureControl.RealPlanOutline;
				else
					return FlightPlanForm.ProcedureControl.AirwayOutline;
			}

			private static Bitmap s_GearImg, s_GearImg_Night;
			private void _InitImages()
			{
				// For charts:
				if (s_GearImg == null)
				{
					s_GearImg = Bitmaps.LoadFromFile(Constants.ImagesDir + "FppGear.png");
					s_GearImg_Night = Bitmaps.LoadFromFile(Constants.ImagesDir + "FppGear-Night.png");
				}

			}
			iPictureBox _AddOptButton(int y)
			{
				var img = CurrentState.IsNightMode ? s_GearImg_Night : s_GearImg;

				int x = 2;

				var frame = new Rectangle(x, y, img.Width, img.Height);
				ButtonOptions = this.AddControl(new iPictureBox(frame, bkgnd: null));
				ButtonOptions.Image = img;
				ButtonOptions.IsClickable = true;
				ButtonOptions.Click += ButtonOptions_Click;
				return ButtonOptions;
			}
			/// <summary>
			/// Holds the height at 50 or more, and re-centres the content when it changes.
			/// </summary>
			public override int Height
			{
				set
				{
					if (value <  50)
						value = 50;
					if (base.Height == value)
						return;
					base.Height = value;
					_CenterContent();
				}
				get {return base.Height;}
			}
			void _CenterContent()
			{
				_AdjustCtrlY(Height, ButtonOptions);
				_AdjustCtrlY(Height, LabelNumber, LabelName, LabelLanding);
				_AdjustCtrlY(Height, ButtonExpand);
			}

			public static ProcedureControl Create(IRoutePath loadedPath, List<Waypoint> waypoints, IControlContext context)
			{
				var pc = new ProcedureControl(loadedPath, waypoints, context);
				pc.Initialize();
				return pc;
			}
			public override bool IsClickable { get { return false; } set { } }

			public override string ToString()
			{
				return "ProcCtrl[" + Procedure?.ToString() + ", " + Frame + "]";
			}

			private Altitude _prevAltShown = Altitude.Null;
			/// <summary>
			/// Replaced in Initialize by the gear image width less 1.
			/// </summary>
			int PanelIndent = 53;

			private ProcedureControl(IRoutePath routePath, List<Waypoint> waypoints, IControlContext context)
			{
				_InitImages();
				LoadedPath = routePath;
				RealPath = routePath as RealPlan.RoutePath;
				Airway = routePath as Airway;
				Procedure = routePath as ILoadedProcedure;
				_waypoints = waypoints.ToArray();
				Context = context;
			}

			/// <summary>
			/// Lays out the box for its kind of path. A Real Plan box shows the airport name, an
			/// optional LANDING/FUEL-STOP link and a "Real Plan (N points)" link that expands it.
			/// An airway box shows its ID and first and last points. A procedure box shows the
			/// airport and type and the plate name. The height fits the lowest link.
			/// </summary>
			void Initialize()
			{
				if (s_ExpandIcon == null)
					s_ExpandIcon = new AlphaBitmap(Constants.ImagesDir + "Fullscreen.png", Constants.ImagesDir + "Fullscreen_mask.png");

				const int SIDEMARGIN = 9;
				var hasProcedure = Procedure != null;
				// SIDEMARGIN is 9, so the first line starts at y 4.
				int y = SIDEMARGIN-5;
				int panelHeight = 75;
				var linkContrastColor = CurrentState.IsNightMode ? iColors.UI.TextLink : iColors.UI.TextLink_Dark;
				int panelW = FlightPlanForm.PanelWidth1;
				Init(null, null, new Rectangle(1, 1, panelW, panelHeight + 5));
				PanelIndent = -1 + s_GearImg.Width;
				int width = panelW - 57;

				LabelNumber = AddLabel(new iLabel("{type}", new Rectangle(SIDEMARGIN + PanelIndent, y, width, 25), 0, _labelBold, textColor: TextColor));

				if (hasProcedure)
					LabelName = AddLabel(new iLabel("{name}", new Rectangle(SIDEMARGIN + PanelIndent, LabelNumber.Bottom + 2, width, 25), 0, textColor: linkContrastColor));

				else if (RealPath != null)
				{
					LabelNumber.IsLink = true;
					LabelNumber.Click += HandleAirportClicked;
				}

				int heading2W = width;

				var linkCtrl = LabelName != null ? LabelName : LabelNumber;

				if (RealPath != null)
				{
					var apt = RealPath.Airport;
					string userName = apt.DisplayName;
					// Uses the same width-based truncation as the waypoint rows.
					int maxChars = (int)Math.Round(LabelNumber.Width / (iFonts.IsLayoutEnlarged ? 13f : 11.5f));
					if (userName.Length > maxChars)
						userName = userName.Substring(0, maxChars - 2) + "...";

					_ConfigureHeaderLink(this, LabelNumber, tag: null, text: userName, width: heading2W, sizeIt: false, callback: null);

					// Only intermediate landings are tagged. The departure keeps its plain header.
					if (apt.IsLanding && apt.Index > 1)
					{
						string txt = apt.IsFuelStop ? "<FUEL-STOP>" : "<LANDING>";

						LabelLanding = AddLabel(new iLabel(txt, new Rectangle(LabelNumber.Left, LabelNumber.Bottom + 2, width, 25), 0, _labelBold, textColor: s_LandingColor));
						LabelLanding.IsLink = true;
						LabelLanding.Click += HandleAirportClicked;
						LabelLanding.Tag = this;

						linkCtrl = LabelLanding;
					}

					// The point count becomes a link that expands the group, like the expand
					// button.
					string rpTxt = "Real Plan (" + RealPath.WaypointCount + " points)";
					LabelName = AddLabel(new iLabel(rpTxt, new Rectangle(LabelNumber.Left, linkCtrl.Bottom+12, width, 25), 0, _labelBold, textColor: linkContrastColor));
					LabelName.IsLink = true;
					LabelName.Click += ButtonExpand_Click;
					LabelName.Tag = this;
					linkCtrl = LabelName;
				}
				else if (Airway != null)
				{
					_ConfigureHeaderLink(this, LabelNumber, tag: null, text: "Airway: " + Airway.ID, width: heading2W, sizeIt: false, callback: HeaderLabel_Click);
					try
					{
						string firstWp = Airway.FirstWaypoint.ObjectShortName;
						string lastWp = Airway.LastWaypoint.ObjectShortName;
						LabelName = AddLabel(new iLabel(firstWp + " -> " + lastWp, new Rectangle(LabelNumber.Left, LabelNumber.Bottom + 2, width, 25), 0, _labelBold, textColor: linkContrastColor));
						linkCtrl = LabelName;
					}
					catch (Exception ex)
					{
						Log.ErrorLimited("FPF.ProcControl - Airway - issue: {0}, {1}", Airway, ex);
					}
				}
				else
				{
					var plate = Procedure.Plate;
					var airportStr = Procedure.Plate.Airport.MoreInfo.ICAO_Code;
					_ConfigureHeaderLink(this, LabelNumber, tag: plate, text: airportStr + " - IFR " + Procedure.PlateType.ToString(), width: heading2W, sizeIt: false, callback: HeaderLabel_Click);

					if (hasProcedure)
					{
						_ConfigureHeaderLink(this, LabelName, tag: plate, text: plate.NiceName, width: heading2W, sizeIt:true, callback: HeaderLabel_Click);
					}
				}
				// Leaves 10 pixels under the last link line before the minimum-height rule
				// applies.
				Height = 10 + linkCtrl.Bottom;


				_AddOptButton(8);

				// The expand button is added only when the path or the captured list has points.
				if (!LoadedPath.IsEmpty || _waypoints.Length != 0)
				{
					ButtonExpand = AddButton(new iButton("Expand", new Rectangle(Width - s_ExpandIcon.Width - 9, 4, s_ExpandIcon.Width + 4, s_ExpandIcon.Height + 4)));
					ButtonExpand.Bitmap = s_ExpandIcon;
					ButtonExpand.Click += ButtonExpand_Click;
					ButtonExpand.Tag = LoadedPath;
				}

				if (CurrentState.FlightPlan.CurrentTargetWaypoint == null)
					CurrentState.FlightData.EnsureUpdated();

				BackgroundBrush = CurrentState.IsNightMode ? iBrushes.Gray_Darker2 : iBrushes.Gray_Lighter2;
				_CenterContent();
			}

			void _ConfigureHeaderLink(iControl parent, iLabel label, object tag, string text, int width, bool sizeIt, Action<iControl, Point> callback)
			{
				ConfigureHeaderLink(parent, label, tag, text, width, sizeIt, callback);
			}
			/// <summary>
			/// Styles a label as a bold underlined link with the given text, tag and click handler.
			/// The width is set to 50 pixels less than the value given. With sizeIt, the label
			/// grows to the height of the wrapped text.
			/// </summary>
			public static void ConfigureHeaderLink(iControl parent, iLabel label, object tag, string text, int width, bool sizeIt, Action<iControl, Point> callback)
			{
				var labelLinkContrastColor = CurrentState.IsNightMode ? iColors.UI.TextLink : iColors.UI.TextLink_Dark;
				label.Width = width - 50;
				label.Text = text;
				label.TextColor = labelLinkContrastColor;
				label.Font = iFonts.Tahoma14BoldUnderlined;
				label.IsClickable = true;
				label.Tag = tag;
				label.Click += callback;
				if (sizeIt)
				{
					var lblFnt = label.ScaledFont;
					var stringSz = lblFnt.MeasureText(text, label.Width);
					int extraHgt = stringSz.Height - label.Height;
					if (extraHgt > 0)
						label.Height += extraHgt;
				}

			}

			/// <summary>
			/// A tap within 24 pixels of the left edge opens the options. Any other tap opens the
			/// chart menu for the plate in the tag.
			/// </summary>
			void HeaderLabel_Click(iControl label, Point mouseLoc)
			{
				if (mouseLoc.X < label.Left + 24)
				{
					RaiseShowOptions();
					return;
				}

				var plate = label.Tag as FileSet;

				Charts.Menu.SelectChart(Coordinate.Null, Platform.Instance.MousePosition, plate);
			}

			/// <summary>
			/// Used only on Real Plan boxes. A tap near the left opens the options, a valid airport
			/// shows its info after the form closes, and any other point is framed on the map.
			/// </summary>
			void HandleAirportClicked(iControl button, Point point)
			{
				if (point.X < button.Left + 24)
				{
					ButtonOptions_Click(ButtonOptions, point);
					return;
				}
				if (RealPath.Airport.HasAssociatedAirport)
				{
					var airport = NavDB.Find.AirportByCode(RealPath.Airport.ObjectCode);
					if (airport.IsValid)
					{
						if (FlightPlanForm.ActiveInstance != null)
							FlightPlanForm.ActiveInstance.Close();

						Platform.Instance.ExecuteOnNextTick(
							delegate() { _ShowAirportInfo(airport); });

						return;
					}
				}
				else
				{
					if (FlightPlanForm.ActiveInstance != null)
						FlightPlanForm.ActiveInstance.Close();

					AviationMap.Instance.CropScreenToOwnshipAndPoint(RealPath.Airport.Location, true, RealPath.Airport);
				}
			}


			/// <summary>
			/// Adds one label for a point, 30 pixels below the previous one. Pseudo waypoints are
			/// skipped. The target is marked with stars. An altitude is appended only when it
			/// differs from the last one shown, and the FAF is tagged. Tapping the label expands
			/// the group and scrolls to that point.
			/// </summary>
			void _AddWaypoint(Waypoint wp, bool isTarget, bool isLast, ref int y)
			{
				if (wp.IsNonProceduralPseudoWaypoint)
					return;
				var font = isTarget ? iFonts.Tahoma14BoldUnderlined : _linkRegular;
				string str = wp.ObjectShortName;
				if (isTarget)
					str = '*' + str + '*';
				if (str.Contains("')"))
				{
					int n = str.LastIndexOf(" (");
					str = str.Substring(0, n);
				}

				Altitude wpAlt = Altitude.Null;
				if (wp._TargetAltitudeSet.IsValid)
					wpAlt = wp.TargetAltitude;
				else
				{
					Altitude rndAlt = wp.RoundExpectedAltitude;
					if (rndAlt.IsValid)
						wpAlt = rndAlt;
				}

				// Repeated altitudes are shown only once, on the first point that has them.
				if (wpAlt.IsValid)
				{
					if (_prevAltShown != wpAlt)
						str = str + " (" + wpAlt.DisplayString(0) + ")";
					_prevAltShown = wpAlt;
				}


				if (wp.ProcedureElement != null && wp.ProcedureElement.IsFAF)
					str = str + " [FAF]";

				int x1 = Width - PanelIndent - 23;

				int ctrlHeight = s_wpYSpace;
				var ctrlFrame = new Rectangle(20+PanelIndent, y, x1, ctrlHeight);

				iLabel lbl = AddLabel(new iLabel(str, ctrlFrame, 0, font, textColor: FlightPlanForm.TextColor));
				lbl.Context = Context;
				if (isTarget)
					lbl.TextColor = FlightPlanForm.WaypointControl.CurrentWaypointTextColor;
				else
					lbl.TextColor = iColors.UI.TextLink;

				lbl.IsLink = true;
				lbl.Tag = wp;
				lbl.Click += HandleWaypointClicked;

				y += s_wpYSpace;
			}
			void ButtonOptions_Click(iControl button, Point point)
			{
				RaiseShowOptions();
			}

			public void RaiseShowOptions()
			{
				try
				{
					if (ShowOptions != null)
					{
						ShowOptions(LoadedPath);
					}
				}
				catch (Exception ex)
				{
					Log.ErrorLimited("FlightPlan_ProcedureControl.butOptions_Click() - exception: {0}", ex);
				}
			}

			/// <summary>
			/// Expands the group and records the tapped point, so _OnPlanChanged can scroll that
			/// point's row to where its label was.
			/// </summary>
			void HandleWaypointClicked(iControl button, Point point)
			{
				Waypoint wp = button.Tag as Waypoint;
				_ExpandProcedure(wp);
			}
			void _ShowAirportInfo(Airport.Header airport)
			{
				if (FlightPlanForm.ActiveInstance != null)
					FlightPlanForm.ActiveInstance.Close();

				UI.Instance.DisplayAirportInfo(airport, true);
			}
			void ButtonExpand_Click(iControl button, Point point)
			{
				_ExpandProcedure(null);
			}
			/// <summary>
			/// Records this box and the tapped point on the active form before refreshing. The
			/// scroll fix in _OnPlanChanged depends on both.
			/// </summary>
			void _ExpandProcedure(Waypoint wp)
			{
				// The path to expand comes from the first point. A box with no points uses its own
				// path.
				CurrentState.FlightPlan.ExpandedPath = (_waypoints.Length > 0) ? _waypoints[0].PathOwner : LoadedPath;
				FlightPlanForm.ActiveInstance._ExpandedProcedureControl = this;
				FlightPlanForm.ActiveInstance._ExpandedProcedurePoint = wp;
				FlightPlanForm.ActiveInstance._OnPlanChanged("ExpandProcedure");
			}


			/// <summary>
			/// Fills a slightly inset rectangle and draws no border, because the form's group
			/// outlines surround the box.
			/// </summary>
			protected override void OnDraw(Graphics g, Bitmap bitmap, int x, int y)
			{
				var rect = new Rectangle(x + _frame.Left + 2, y + _frame.Top, _frame.Width - 4, _frame.Height - 2);
				if (BackgroundBrush != null)
					g.FillRectangle(BackgroundBrush, rect);
				else
					g.FillRectangle(s_DefaultControlBackground, rect);

				base.OnDraw(g, bitmap, x, y);
			}
		}
		#endregion

		/// <summary>
		/// The height of the most recently added row, or -1 before any row. Route summary placement
		/// uses it to find a row's middle.
		/// </summary>
		public static int CtrlHeight = -1;
		/// <summary>
		/// Static widths set in OnConstruct and read by all the nested control classes:
		/// FullPanelWidth for button wrapping, PanelWidth1 for the row column and PanelWidth2 for
		/// the leg-summary column.
		/// </summary>
		static int FullPanelWidth;
		static int PanelWidth1, PanelWidth2;

		/// <summary>
		/// Set in _OnShowing. The nested controls and the static change handler go through it to
		/// reach the shown form.
		/// </summary>
		public static FlightPlanForm ActiveInstance;
		public static iColor TextColor = new iColor(iColors.Black, iColors.Gray_Light);
		public static iPen ForecolorPen = new iPen(new iColor(System.Drawing.Color.FromArgb(42, 20, 0), iColors.Gray_Light));
		public static iColor BackgroundColor = new iColor(iColors.Gray_Lighter3, iColors.Black);

		private DialogResult _dialogResult;

		protected iButton BtnOptions, BtnSaveLoad, BtnFiling, BtnClose, BtnReverse, BtnClear;
		protected iTextBox TxtFlightPlanName;
		protected iPanel _panelTotals;

		/// <summary>
		/// Saved in _OnClosed and restored when no new target needs scrolling to.
		/// </summary>
		static int s_LastScrollY;
		static AlphaBitmap s_ReverseIcon;
		iLabel LblPlan;
		static bool s_HasTriedConnectFPP;
		/// <summary>
		/// The alternate list stashed by Clear so that Restore can bring it back. It is cleared
		/// when alternates were kept or after they are restored.
		/// </summary>
		string _clearedAlternates;
		/// <summary>
		/// Rebuilt on every bind. MainScrollPanel_ControlMouseDown counts presses only on this
		/// panel.
		/// </summary>
		iPanel _secretPanel;
		static bool s_IsImportExportInProgress;

		/// <summary>
		/// Set by a group box when it is expanded, and cleared by _OnPlanChanged after the scroll
		/// position has been adjusted.
		/// </summary>
		internal ProcedureControl _ExpandedProcedureControl;
		internal Waypoint _ExpandedProcedurePoint;
		int _scrollPanelYOffset;
		/// <summary>
		/// The plan this form was last bound to. Handlers act on it, and _HandleFlightPlanChanged
		/// compares against it.
		/// </summary>
		FlightPlan _boundFlightPlan;

		iButton _altPlanBtn, _prevPlanBtn;
		static iBrush s_PlatesPanelBG = iBrush.Create(new iColor(iColors.Gray_Light, iColors.Gray_Dark));
		static iBrush s_PlateEntryPanelBG = iBrush.Create(new iColor(iColors.Gray_Lighter3, iColors.Gray_Darker2));
		static iPen s_PlateEntryBorder = new iPen(new iColor(iColors.Black, iColors.Gray_Light));
		/// <summary>
		/// The flow cursor for _AddButton: the last button placed and the y of the current row.
		/// </summary>
		iButton _lastBtn;
		int _btnY;
		iButton _procBtn, _avidyneBtn, _addWpBtn, _altitudesBtn, _wbBtn, _checklistBtn;

		static iFont TotalsLabelFont, TotalsValueFont;
		static bool IsPortraitCompact;
	}



}
