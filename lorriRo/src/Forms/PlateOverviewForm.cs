/*
 * Builds a dialog that lists, for each airport waypoint in the current flight plan route flagged
 * IsTakeOffLocation, its STAR, Approach and Departure rows, with a checkbox to load or unload a
 * procedure and a button to view or pick a chart. _OnShowing makes sure a flight plan exists, then
 * BindFormData leads to OnBindFormData. That method calls _DeterminePlateAttachments to group the
 * pinned plates per route waypoint into AttachedPlates, then renders one row per chart type
 * through _AddPlateToPanel. Click handlers change pinning or loaded procedures and call
 * _OnPlanChanged, which rebinds, redraws and shares the plan. A static subscription to
 * FlightPlanChanged rebinds the visible instance on the next tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lorriRo;
using lorriRo.Controls;
using lorriRo.Data;
using Point = System.Drawing.Point;
using lorriRo.Application;
using System.IO;
using System.Drawing;
// ReSharper disable VirtualMemberCallInConstructor
// ReSharper disable ObjectCreationAsStatement

namespace lorriRo.Forms
	{
	internal class PlateOverviewForm : iForm
		{
		private bool _isCompactPortrait = Constants.IsCompactLayout && Constants.IsPortraitMode;
		/// <summary>
		/// Keyed by the IdNumber of the route waypoint that FindWaypointToLoadProcedure picks for a
		/// plate. It is the only cache OnBindFormData reads when drawing rows.
		/// </summary>
		private Dictionary<int, AttachedPlates> _attachedPlates = new Dictionary<int, AttachedPlates>();
		/// <summary>
		/// Keyed by airport code, for pinned plates that have no route waypoint to load them at.
		/// </summary>
		private Dictionary<string, AttachedPlates> _otherAttachedPlates = new Dictionary<string, AttachedPlates>();

		/// <summary>
		/// Groups the pinned plates of one airport: one typed slot per chart type for a landing
		/// airport, and an ordered overflow list for everything else.
		/// </summary>
		private class AttachedPlates
			{
			public Airport.Header Airport;

			public bool IsFirstWaypointInRoute;

			public bool IsFinalWaypointInRoute;

			public bool IsAirportInPlan;

			// For the landing airport, group the attached charts by type
			public Charts.FileSet STAR, 
				Approach, 
				Departure;

			// For non-landing airports, group the attached charts separately
			private List<Charts.FileSet> _otherCharts;

			/// <summary>
			/// The typed STAR/Approach/Departure slots are filled only while this is true.
			/// Otherwise every plate goes to the overflow list.
			/// </summary>
			public bool IsLandingAirportInPlan;

			/// <summary>
			/// Any type other than Approach or Departure maps to the STAR slot.
			/// </summary>
			public Charts.FileSet GetPlate(Charts.Type chartType)
				{
				if (chartType == Charts.Type.Approach)
					return Approach;
				if (chartType == Charts.Type.Departure)
					return Departure;
				return STAR;
				}
			/// <summary>
			/// Decides whether a plate takes its typed slot or goes to the overflow list. Example:
			/// at a landing airport that is not the first waypoint, the Approach slot holds
			/// unloaded plate A. A loaded Approach B pushes A to the front of the overflow list and
			/// takes the slot. An unloaded B is appended to the overflow list instead. STAR or
			/// Approach plates at the first waypoint, and Departure plates at the final one, always
			/// overflow.
			/// </summary>
			public void AddPlate(FlightPlan fp, Charts.FileSet plate)
				{
				bool isLoaded = plate.IsProcedureLoaded(fp);

				if (IsLandingAirportInPlan)
					{
					var t = plate.ChartType;
					var oldPlate = GetPlate(t);
					// A loaded plate wins its slot, and the displaced plate is inserted first so
					// it stays ahead of plates appended later.
					if (oldPlate != null && isLoaded)
						_AddOtherPlate(oldPlate, true);

					if (isLoaded || oldPlate == null)
						{
						if (t == Charts.Type.Approach && IsFirstWaypointInRoute == false)
							{
							Approach = plate;
							}

						else if (t == Charts.Type.STAR && IsFirstWaypointInRoute == false)
							{
							STAR = plate;
							}

						else if (t == Charts.Type.Departure && IsFinalWaypointInRoute == false)
							{
							Departure = plate;
							}

						else
							_AddOtherPlate(plate, false);

						}
					else
						_AddOtherPlate(plate, false);
					}
				else
					_AddOtherPlate(plate, false);
				}

			/// <summary>
			/// Null plates are ignored, and the list is created on first use. insert=true puts the
			/// plate at index 0.
			/// </summary>
			private void _AddOtherPlate(Charts.FileSet plate, bool insert)
				{
				if (plate == null)
					return;
				if (_otherCharts == null)
					_otherCharts = new List<Charts.FileSet>();
				if (insert)
					_otherCharts.Insert(0, plate);
				else
					_otherCharts.Add(plate);
				}

			/// <summary>
			/// Yields nothing when no plate has overflowed, so callers need no null check.
			/// </summary>
			public IEnumerable<Charts.FileSet> OtherCharts()
				{
				if (_otherCharts != null)
					foreach (var plate in _otherCharts)
						yield return plate;
				}
			}

		/// <summary>
		/// Set in _OnShowing. The static FlightPlanChanged handler uses it to reach the open form.
		/// </summary>
		public static PlateOverviewForm ActiveInstance;
		public static iColor TextColor = new iColor(iColors.Black, iColors.Gray_Light);
		public static iPen ForecolorPen = new iPen(
			new iColor(Color.FromArgb(42, 20, 00), iColors.Gray_Light), 1, false);
		public static iColor BackgroundColor = new iColor(iColors.Gray_Dark, iColors.Black);

		/// <summary>
		/// Set to OK in OnConstruct and returned by the hiding ShowDialog.
		/// </summary>
		private DialogResult _dialogResult;

		protected iButton
			BtnClearPlates,
			BtnBackToFP,
			BtnClose;
		#region Fields
		// Fields
		private bool _needsToBindFlightPlan;
		private bool _bindFlightPlanNow;
		/// <summary>
		/// Static so the scroll position saved in _OnClosed is restored when the form is next
		/// shown.
		/// </summary>
		private static int s_LastScrollY;
		private int _scrollPanelYOffset;
		public static int CtrlHeight = -1;
		private FlightPlan _boundFlightPlan;
		private static iBrush s_PlatesPanelBG;
		private static iBrush s_PlateEntryPanelBG;
		private static iPen s_PlateEntryBorder;
		private static bool IsPortraitCompact;
		#endregion

		#region Construction
		protected PlateOverviewForm(IForm owner)
			: base(owner, true)
			{
			OnConstruct();
			}

		/// <summary>
		/// Hides the base ShowDialog. It waits for the base dialog to finish, then returns this
		/// form's own DialogResult enum instead of the base result.
		/// </summary>
		public new DialogResult ShowDialog()
			{
			base.ShowDialog();
			return _dialogResult;
			}
		/// <summary>
		/// Creates a new instance on every call.
		/// </summary>
		public static PlateOverviewForm GetOrCreate(IForm owner)
			{
			return new PlateOverviewForm(owner);
			}
		/// <summary>
		/// Dereferences CurrentState.FlightPlan on each access, so it fails if no plan exists yet.
		/// _OnShowing creates one before first use.
		/// </summary>
		public WaypointList Route
			{
			get { return lorriRo.CurrentState.FlightPlan.Route; }
			}

		protected PlateOverviewForm() : this(null) {}
		protected void OnConstruct()
			{
			// For solid backgrounds with border:
			SetFullSizeFrame();

			// The content width leaves a 5 px margin on each side of Constants.Width.
			int
				HzMargin = 5,
				W = Constants.Width - 2 * HzMargin,
				x = HzMargin,
				y = 10,
				H = iButton.StandardHeight + 5;

			iLabel lblTitle = AddControl(new iLabel("Load Procedures for Flight Plan",
				new Rectangle(x - 2, y - 8, Width - 10, H), HAlignment.Left, iFonts.Tahoma16Bold));
			lblTitle.TextOutlineColor = CurrentState.IsNightMode ? iColors.Black : iColors.Gray_Lighter2;
			lblTitle.UseFullOutline = true;
			lblTitle.IsTextVerticallyCentered = true;
			y += H + 5;

			// Leaves room below the scroll panel for the button row plus 25 px.
			int hh = Height - y - (iButton.StandardHeight + 25);

			MainScrollPanel = new ScrollablePanel(this, x, y, W, hh);
			// A bordered panel slightly larger than the scroll panel, including the scrollbar
			// width, drawn as a frame around it.
			AddControl(new iPanel(new Rectangle(x - 3, y - 2, MainScrollPanel.Width + MainScrollPanel.ScrollbarWidth + 4, MainScrollPanel.Height + 4)))
				.BorderPen = iPens.Black_Width2;

			// Buttons happen to always be placed in a consitent location
			y = MainScrollPanel.Bottom + 10;
			// Example with Width 480: w = 460/3 = 153, plus 10 gives 163. The buttons start at x
			// 5, 173 and 341, and the last one is 133 wide, ending at 474.
			int w = (Width - 20) / 3;
			w += 10;

			x = 5;
			BtnClearPlates = _AddNextButton("Remove Procedures", btnClearPlates_Click, w, ref x);
			BtnClearPlates.Height += 15;

			BtnBackToFP = _AddNextButton("Flight Plan", btnViewFP_Click, w, ref x);
			BtnBackToFP.Highlighted = true;
			BtnBackToFP.Height += 15;

			w -= 30;
			BtnClose = _AddNextButton("Close", btnClose_Click, w, ref x);
			BtnClose.Height += 15;

			iControl.SetFontDependencies(BtnClearPlates, BtnBackToFP, BtnClose);

			_dialogResult = DialogResult.OK;

			_OnConstruct();
			}
		private iButton _AddNextButton(string text, Action<iControl, Point> clickHandler, int width, ref int x)
			{
			// Ignores the caller's y and places every button 5 px below the scroll panel. x
			// advances by the button width plus a 5 px gap.
			int y = MainScrollPanel.Bottom + 5;
			var btn = AddButton(text, x, y, width, clickHandler);
			x = btn.Right + 5;
			return btn;
			}
		protected override bool _OnShowing()
			{
			// Close or attempt to close other forms (this could be canceled by user action)
			CloseCompetingForms(FlightPlanForm.ActiveInstance, 
				SetFlightPlanAltitudesForm.ActiveInstance,
				VerticalFlightPlanForm.ActiveInstance,
				AirspaceCheckForm.ActiveInstance,
				WeatherModeForm.Instance,
				ToggleWindsAloftForm.Instance);

			if (Winds.Database.IsReadyForUse)
				Winds.Database.Instance.SetQueryMinutesAheadToDefault("PlateOverviewForm.Showing");

			UI.Instance.CloseSearchResultsView();
			UI.Instance.HideContextOptions();

			CurrentState.AppForm.CenterAndMaximizeChildForm(this);

			// This must run before Route is read below, because Route dereferences the current
			// plan. The guessed departure point is added only when it is an airport landing.
			if (CurrentState.FlightPlan == null)
				{
				CurrentState.FlightPlan = new FlightPlan();

				Waypoint departurePoint = FlightPlan.GuessDeparturePoint(Route, CurrentState.Gps.Speed,
					CurrentState.PersistentState.CurrentLocation);

				if (departurePoint.IsAirportLanding)
					CurrentState.FlightPlan.AppendRoutePoint(departurePoint, true);
				}

			Route.UpdateRouteData();

			_needsToBindFlightPlan = true;
			_bindFlightPlanNow = false;
			ActiveInstance = this;

			// The drawing surface has to exist before BindFormData draws into it.
			DrawnPanel.EnsureSurfaceInitialized();
			BindFormData();
			// Restored after binding, because binding clears and rebuilds the scroll panel
			// contents.
			MainScrollPanel.ScrollY = s_LastScrollY;

			return base._OnShowing();
			}
		protected override void _OnClosed()
			{
			// Saved before the base close runs. The map then resumes rendering and the active plan
			// is persisted.
			s_LastScrollY = MainScrollPanel.ScrollY;

			base._OnClosed();
			CurrentState.AviationMap.StartRendering(this, "PlateOverviewForm.OnClosed");

			AutoTaxiController.NotifyFlightPlanFormClosed();
			lorriRo.CurrentState.FlightPlan.SaveActive();
			}

		#endregion
		#region Methods

		private void btnClose_Click(iControl ctrl, Point clickPoint)
			{
			_OnCloseClick();
			}

		/// <summary>
		/// An exception from marking the map or saving is logged, and Close is then skipped, so the
		/// form stays open.
		/// </summary>
		private void _OnCloseClick()
			{
			try
				{
				// FlightPlanForm/PlateOverview Form - refresh the map data in case plates got loaded/unloaded
				// such that LPV procedure availability and selection waypoint are needed to calculate
				// LPV destination altitude or DESVSL
				CurrentState.AviationMap.SetMapChanged("FPF.Close");
				lorriRo.CurrentState.App.SaveCurrentFlightPlan();
				Close();
				}
			catch (Exception ex)
				{
				Log.ErrorLimited("PlateOverviewForm._OnCloseClick() - exception: {0}", ex);
				}
			}
		private void btnClearPlates_Click(iControl ctrl, Point clickPoint)
			{
			iMessageBox.HighlightButtonIndex = 2;
			if (iMessageBox.ShowModal(null,
				"Remove all procedures, are you sure?",
				"Confirm - Remove Procedures",
				iMessageBox.Buttons.YesNo, "Remove Procedures", "Cancel")
				== iDialogResult.Yes)
				{
				// After clearing, the plan is saved and _OnPlanChanged rebuilds the list, which
				// also disables the Remove Procedures button.
				CurrentState.FlightPlan.ClearAllPinnedPlates(true);
				lorriRo.CurrentState.FlightPlan.SaveActive();
				_OnPlanChanged("FlightPlanCleared");

				if (FlightPlan.IsSharingToOtherDevicesNow)
					DataSharing.Instance.ShareFlightPlan(CurrentState.FlightPlan, false);
				}
			}
		private void btnViewFP_Click(iControl ctrl, Point clickPoint)
			{
			Close();
			UI.Instance.ShowFlightPlanForm(false);
			}
		/// <summary>
		/// Stats are updated first so the rebind and redraw see current plan data. The plan is then
		/// shared when sharing is active.
		/// </summary>
		internal void _OnPlanChanged(string reason)
			{
			CurrentState.FlightData.UpdateFlightPlanStats(true);
			BindFormData();
			DrawnPanel.Draw(reason);

			if (FlightPlan.IsSharingToOtherDevicesNow)
				DataSharing.Instance.ShareFlightPlan(CurrentState.FlightPlan, false);
			}
		/// <summary>
		/// Cache the plate types pinned to this flight plan.
		/// </summary>
		private void _DeterminePlateAttachments()
			{
			_attachedPlates.Clear();
			_otherAttachedPlates.Clear();

			foreach (Charts.FileSet plate in CurrentState.FlightPlan.PinnedPlates)
				{
				if (_boundFlightPlan.CanProcedureBeLoaded(plate, true) == false)
					continue;
				var angle = _boundFlightPlan.FindWaypointToLoadProcedure(plate);

				bool hasAngle = angle != null,
					isLandingAngle = hasAngle && angle.IsAirportLanding;

				AttachedPlates attached;
				if (angle != null)
					{
					if(!_attachedPlates.TryGetValue(angle.IdNumber, out attached))
						{
						// Index 1 is treated as the first waypoint, matching the Index > 1 test in
						// OnBindFormData.
						bool isFirstWaypointInRoute = angle != null && angle.Index == 1;
						bool isFinalWaypointInRoute = angle == CurrentState.FlightPlan.Route.LastWaypoint;

						attached = new AttachedPlates()
							{Airport = plate.Airport,
							IsAirportInPlan = hasAngle,
							IsLandingAirportInPlan = isLandingAngle,
							IsFirstWaypointInRoute = isFirstWaypointInRoute,
							IsFinalWaypointInRoute = isFinalWaypointInRoute };
						_attachedPlates.Add(angle.IdNumber, attached);
						}
					}

				// Root/Alt Plates -> Other
				else if(!_otherAttachedPlates.TryGetValue(plate.AirportCode, out attached))
					{
					bool isFirstWaypointInRoute = angle != null && angle.Index == 1;
					bool isFinalWaypointInRoute = angle == CurrentState.FlightPlan.Route.LastWaypoint;

					attached = new AttachedPlates()
						{Airport = plate.Airport,
						IsAirportInPlan = hasAngle,
						IsLandingAirportInPlan = isLandingAngle,
						IsFirstWaypointInRoute = isFirstWaypointInRoute,
						IsFinalWaypointInRoute = isFinalWaypointInRoute };
					_otherAttachedPlates.Add(plate.AirportCode, attached);
					}

				// Update cached chart data
				plate.Load();

				attached.AddPlate(CurrentState.FlightPlan, plate);
				}
			}
		/// <summary>
		/// With a plate, charts count as found and the result is whether an ARINC procedure exists
		/// for it. Without a plate, the airport's cached chart list of that type is searched. An
		/// empty list sets chartsFound false, and the result is true as soon as any chart has a
		/// procedure.
		/// </summary>
		private bool _CanBeLoaded(Airport.Header airport, Charts.Type chartType, 
			Charts.FileSet plate, out bool chartsFound)
			{
			if (plate != null)
				{
				chartsFound = true;
				return ArincDB.Instance.GetProcedureForChart(plate) != null;
				}

			// ChartList is cached
			var charts = Charts.AirportCharts.GetCharts((string)airport.AirportCode, airport.State, chartType);
			chartsFound = charts.Count > 0;
			if (!chartsFound)
				return false;

			// Check if we have an ARINC record associated
			foreach (Charts.FileSet db in charts)
				{
				if (ArincDB.Instance.GetProcedureForChart(db) != null)
					return true;
				}

			return false;
            }
		/// <summary>
		/// Returns false, adding nothing, only when there is no plate and the airport has no charts
		/// of this type. Otherwise it adds one row and advances y. Example: with StandardHeight 40,
		/// h is 52 and y advances by 57.
		/// </summary>
		private bool _AddPlateToPanel(iPanel panel, Airport.Header airport, 
			Charts.Type chartType, Charts.FileSet plate, 
			int x, ref int y, bool isInPlan, bool isFirstWP, bool isFinalWP)
			{
			const double VC = 1.3;
			int h = (int)(VC * iButton.StandardHeight);
			// Stays the plate when one exists. Otherwise it is replaced by an AirportPlateType so
			// the click handlers can open the selection menu.
			object tag = plate;
			string text;

			// A checkbox is shown only for loadable procedures. STAR and Approach are excluded at
			// the first waypoint, and Departure at the final one.
			bool canBeLoaded = _CanBeLoaded(airport, chartType, plate, out var chartsFound) && isInPlan;
			if (canBeLoaded)
				{
				if (isFirstWP)
					if(chartType == Charts.Type.STAR || chartType == Charts.Type.Approach)
						canBeLoaded = false;

				if (isFinalWP)
					if(chartType == Charts.Type.Departure)
						canBeLoaded = false;
				}

			if (plate != null)
				{
				tag = plate;
				text = $"{chartType} - {plate.NiceName}";
				}

			else
				{
				if (chartsFound == false)
					return false;

				tag = new AirportPlateType
					{
					Airport = airport,
					PlateType = chartType,
					};
				text = $"{chartType} - Not Selected";
				}

			if(canBeLoaded)
				{
				var cb = panel.AddControl(new iCheckBox("", null,
					new Rectangle(x, y - 3, h, h), "Load"));
				cb.ImageLeftMargin = 0;
				cb.SelectionRectangleLeftMargin = 0;
				cb.TextIndent = 0;
				cb.TextIndentOffset = 0;
				cb.Tag = tag;
				// Reflects whether the procedure is currently loaded into the plan, so a "Not
				// Selected" row is always unchecked.
				cb.Checked = plate != null && plate.IsProcedureLoaded(CurrentState.FlightPlan);
				cb.Click += _ToggleLoaded_Click;
				}
			// Applied even when no checkbox was added, so the row buttons stay aligned in one
			// column.
			x += 50;

			panel.AddControl(new iButton(text, new Rectangle(x, y, panel.Width - x - 4, h), _SelectPlate_Click)).Tag = tag;

			// Create new line
			y = y + (h + 5);
			return true;
			}

		#region Event Handling
		
		/// <summary>
		/// The tag is either a Charts.FileSet or an AirportPlateType, as set in _AddPlateToPanel.
		/// For a plate, the form closes first, then the plate is pinned and shown in the plate
		/// browser.
		/// </summary>
		private void _SelectPlate_Click(iControl cb, Point mousePos)
			{
			Charts.FileSet fileSet = cb.Tag as Charts.FileSet;
			if (fileSet != null)
				{
				Close(); // Makes sure this drops (no matter what)
				CurrentState.FlightPlan.SetPlatePinning(true, fileSet, false, true);
				UI.Instance.ShowPlateBrowser(fileSet.Airport, fileSet.ChartType, fileSet, false, true);
				}
			else
				{
				AirportPlateType arpPT = (AirportPlateType)cb.Tag;
				_SelectProcedureToLoad(arpPT);
				}
			}
		/// <summary>
		/// Offers the airport's charts of the row's type in a selection menu, titled with the
		/// airport code and type.
		/// </summary>
		private void _SelectProcedureToLoad(PlateOverviewForm.AirportPlateType aptType)
			{
			Airport.Header airport = aptType.Airport;
			Charts.ChartList charts = Charts.AirportCharts.Create(airport.AirportCode.StringValue,
				airport.State).GetListByType(aptType.PlateType);

			Charts.Menu.SelectFromPlateList($"{(string)aptType.Airport.AirportCode} - Select {aptType.PlateType}",
				airport, aptType.PlateType, null, false, charts, false, true, true);
			}

		/// <summary>
		/// For a plate that is loaded, this unloads it and rebinds in place. For one that is not
		/// loaded, it marks its airport waypoint as landing if needed, closes the form and opens
		/// the plate browser. A row without a plate is unchecked at once, because loading only
		/// happens after a chart is picked from the menu.
		/// </summary>
		private void _ToggleLoaded_Click(iControl cb, Point mousePos)
			{
			Charts.FileSet fileSet = cb.Tag as Charts.FileSet;
			if (fileSet != null)
				{
				CurrentState.FlightPlan.SetPlatePinning(true, fileSet, false, true);
				var p = CurrentState.FlightPlan.GetLoadedPlateProcedure(fileSet);
				// Currently loaded, just redraw
				if (p != null)
					{
					p.UnAssign("UnloadClick", true);
					_OnPlanChanged("ProcedureUnloaded");
					}
				else
					{
					// Need to make sure airport is in the plan
					Waypoint wp = CurrentState.FlightPlan.FindAirportWaypoint(fileSet.AirportCode);
					if (wp != null)
						{
						if (wp.IsAirportLanding == false)
							FlightPlan.Select_ToggleLanding(Coordinate.Null, mousePos, wp);
						Close();
						UI.Instance.ShowPlateBrowser(fileSet.Airport, fileSet.ChartType, fileSet, true, true);
						}
					// Else this is a root/alt plate and we are trying to toggle it from its row - just ignore this case
					}
				}
			else
				{
				((iCheckBox)cb).Checked = false;

				AirportPlateType arpPT = (AirportPlateType)cb.Tag;
				this._SelectProcedureToLoad(arpPT);
				}
			}
		private void _OnClickAddPlatesForAirport(iControl btn, Point mouseLoc)
			{
			Airport.Header airport = (Airport.Header)btn.Tag;
			Charts.Menu.SelectPlateType(null, airport, null, false, true, false, false);
			}
		/// <summary>
		/// Creates the panel at vertical offset py with a placeholder height of 100. It does not
		/// add it to the scroll panel. The caller adds it and sets its height only if rows were
		/// drawn, and out y is the next row position inside it.
		/// </summary>
		private iPanel _AddPlatePanel(Airport.Header apt, int x, int py, out int y)
			{
			var bkg = CurrentState.IsNightMode ? iBrushes.Gray_Darker : iBrushes.Gray_Lighter;
			iPanel pnl = new iPanel(new Rectangle(2, py, MainScrollPanel.Width - 6, 100));
			pnl.BorderPen = CurrentState.IsNightMode ? iPens.Gray_Width2 : iPens.Black_Width2;
			pnl.BackgroundBrush = bkg;
			y = 2;

			string aptName = (string)apt.AirportName;
			x += 5;

			// Airport Code - Name
			int ml = pnl.Width < 500 ? iFonts.IsLayoutEnlarged ? 18 : 20 : iFonts.IsLayoutEnlarged ? 23 : 26;
			if (aptName.Length > ml)
				aptName = $"{aptName.Substring(0, ml - 2)}...";

			iLabel lbl = pnl.AddControl(new iLabel(
				$"{(string)apt.AirportCode} - {aptName}",
				new Rectangle(x, y, pnl.Width - x - 10, 45),
				HAlignment.Left, iFonts.Tahoma16BoldUnderlined,
				null, iColors.UI.TextLink));
			lbl.IsClickable = true;
			lbl.Tag = apt;
			lbl.Click += aptLabel_Click;

			y = lbl.Bottom + 5;

			return pnl;
			}

		/// <summary>
		/// Closes the form and opens the map context options for the airport.
		/// </summary>
		private void aptLabel_Click(iControl lbl, Point mouseLoc)
			{
			Close();
			Airport.Header apt = (Airport.Header)lbl.Tag;
			UI.Instance.ShowContextOptions(apt.Location, apt, false);
			}
		#endregion

		/// <summary>
		/// Clears and rebuilds the list for every IsTakeOffLocation waypoint with a valid airport.
		/// Each airport panel is added only if at least one row was drawn, and the next one starts
		/// 7 px below it. The try/finally keeps SuspendLayout and ResumeLayout paired even when
		/// building throws.
		/// </summary>
		protected override void OnBindFormData()
			{
			base.OnBindFormData();

			// BindData handles edge cases where this form was showing behind another when flight plan changed
			_boundFlightPlan = CurrentState.FlightPlan;

			try
				{
				SuspendLayout();

				MainScrollPanel.ClearControls();

				bool drawnPlates = false;

				_DeterminePlateAttachments();
				int py = 10, x = 2, w = Constants.Width;
				iPanel pnlAirportPlates = null;
				int y = 2;

				foreach (Waypoint wp in _boundFlightPlan.Route)
					{
					if (wp.IsTakeOffLocation)
						{
						var apt = wp.GetAssociatedAirport(false);
						if (apt.IsValid)
							{
							pnlAirportPlates = _AddPlatePanel(apt, x, py, out y);
							bool drewPlate = false;

							// Add message here if plates for state are missing, otherwise, continue rendering the list
							if (Charts.AirportCharts.Create(
								apt.AirportCode.StringValue, 
								apt.State).ArePlatesMissing)
								{
								drewPlate = true;
								var lbl = pnlAirportPlates.AddControl(
									new iLabel($"Plates for '{apt.State}' are not downloaded.",
									new Rectangle(x, y, pnlAirportPlates.Width - 2 * x, 
									iButton.StandardHeight),
									HAlignment.Left, iFonts.Tahoma14BoldUnderlined, null, 
									iColors.Red_Dim));
								lbl.IsClickable = true;
								lbl.Click += lbl_Click;
								y += iButton.StandardHeight + 5;
								}
							else
								{
								// A waypoint with no pinned plates gets an empty entry, so its
								// rows show "Not Selected". Its position flags stay false, which
								// leaves loadability to _CanBeLoaded.
								if (_attachedPlates.TryGetValue(wp.IdNumber, out var attached) == false)
									attached = new AttachedPlates() {Airport = apt};

								// Display STARs and Approaches for all waypoints except the first in the Plan.
								if (wp.Index > 1)
									{
									drewPlate |= _AddPlateToPanel(pnlAirportPlates, apt,
										Charts.Type.STAR, attached.STAR, x, ref y, true,
										attached.IsFirstWaypointInRoute, attached.IsFinalWaypointInRoute);

									drewPlate |= _AddPlateToPanel(pnlAirportPlates, apt,
										Charts.Type.Approach, attached.Approach, x, ref y, true,
										attached.IsFirstWaypointInRoute, attached.IsFinalWaypointInRoute);
									}
								// Do not show departures for the final waypoint
								if (wp != wp.Route.LastWaypoint)
									{
									drewPlate |= _AddPlateToPanel(pnlAirportPlates, apt,
										Charts.Type.Departure, attached.Departure, x, ref y, true,
										attached.IsFirstWaypointInRoute, attached.IsFinalWaypointInRoute);
									}
								}
							if (drewPlate)
								{
								drawnPlates = true;
								MainScrollPanel.AddControl(pnlAirportPlates);
								pnlAirportPlates.Height = y + 5;
								py = pnlAirportPlates.Bottom + 7;
								}
							}
						}
					}

				// Shown when no airport produced a row, including when the route has no take-off
				// airports.
				if (drawnPlates == false)
					{
					MainScrollPanel.AddControl(new iLabel("No Procedures Available for this Flight Plan.",
						new Rectangle(10, 10, MainScrollPanel.Width - 20, 60), HAlignment.Left, iFonts.Tahoma14Bold,
						null, iColors.Red_Pale));
					}

				// Enabled only while the plan has pinned plates.
				BtnClearPlates.Enabled = CurrentState.FlightPlan.PinnedPlates.Count > 0;
				CurrentState.FlightPlan.AutoDetectTarget();
				}
			catch (Exception ex)
				{
				Log.ErrorLimited("PlateOverviewForm.OnBindData() - exception: {0}", ex);
				}
			finally
				{
				ResumeLayout();
				}

			// FlightPlanForm/PlateOverview Form - refresh the map data in case plates got loaded/unloaded
			// such that LPV procedure availability and selection waypoint are needed to calculate
			// LPV destination altitude or DESVSL
			CurrentState.AviationMap.SetMapChanged("POF.BindData");
			MainScrollPanel.Invalidate();
			}

		/// <summary>
		/// Reached from the "plates not downloaded" label. It closes the form and opens the update
		/// check.
		/// </summary>
		private void lbl_Click(iControl ctrl, Point mouseLoc)
			{
			Close();
			MainMenuController.Select_CheckForUpdates(Coordinate.Null, Platform.Instance.MousePosition, null);
			}

		private void _PlateLink_Click(iControl label, Point mouseLoc)
			{
			Charts.FileSet fileSet = label.Tag as Charts.FileSet;
			if (fileSet != null)
				Charts.Controller.SetMapModeToChart(fileSet);
			}
		/// <summary>
		/// Sets each button's Enabled state and returns true when at least one button actually
		/// changed.
		/// </summary>
		private bool _UpdateButtonEnables(bool enable, params iButton[] btns)
			{
			bool hasChanges = false;
			foreach (iButton btn in btns)
				{
				if (btn.Enabled != enable)
					{
					hasChanges = true;
					btn.Enabled = enable;
					}
				}
			return hasChanges;
			}
		/// <summary>
		/// Rebinding is deferred to the next tick and skipped when no instance is visible.
		/// </summary>
		private static void _HandleFlightPlanChanged(FlightPlan fp)
			{
			if (ActiveInstance != null && ActiveInstance.Visible)
				Platform.Instance.ExecuteOnNextTick(ActiveInstance.BindFormData);
			}
		/// <summary>
		/// Runs once, on first use of the type, so the FlightPlanChanged subscription is made only
		/// once for all instances.
		/// </summary>
		static PlateOverviewForm()
			{
			s_PlatesPanelBG = iBrush.Create(new iColor(iColors.Gray_Light, iColors.Gray_Dark));
			s_PlateEntryPanelBG = iBrush.Create(new iColor(iColors.Gray_Lighter3, iColors.Gray_Darker2));
			s_PlateEntryBorder = new iPen(new iColor(iColors.Black, iColors.Gray_Light));
			CurrentState.FlightPlanChanged += _HandleFlightPlanChanged;
			IsPortraitCompact = Constants.IsPortraitMode && Constants.IsCompactLayout;
			}

		/// <summary>
		/// Looks up the airport by the waypoint's object code. The form closes only when the info
		/// view asks to show the airport on the map or view a chart.
		/// </summary>
		private void MenuOption_AirportInfo(Coordinate coord, Point point, object tag)
			{
			Waypoint wp = tag as Waypoint;
			AirportInfoDisplayResult result = AirportInfoDisplayResult.Closed;
			Airport.Header apt = NavDB.Find.AirportByCode(wp.ObjectCode);
			if (apt.IsValid)
				result = UI.Instance.DisplayAirportInfo(apt);

			if (result == AirportInfoDisplayResult.ShowOnMap || result == AirportInfoDisplayResult.ViewChart)
				{
				_OnCloseClick();
				}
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
		/// Unloads the procedure, saves the plan, then rebuilds the list.
		/// </summary>
		private void MenuOption_UnloadProcedure(Coordinate coord, Point point, ArincDB.ILoadedProcedure proc)
			{
			proc.UnAssign("MenuUnload", true);
			CurrentState.App.SaveCurrentFlightPlan();
			_OnPlanChanged("UnloadProc");
			}
		/// <summary>
		/// OnBindFormData lists only IsTakeOffLocation waypoints, so toggling this adds or removes
		/// the airport's panel on the rebind.
		/// </summary>
		private void MenuOption_ToggleLanding(Coordinate coord, Point point, Waypoint waypoint)
			{
			waypoint.IsTakeOffLocation = !waypoint.IsTakeOffLocation;
			CurrentState.FlightPlan.AutoDetectTarget();
			_OnPlanChanged("ToggledLanding");

			// When navaid is selected/unselected as landing point, we need to renavigate to it.
			CurrentState.FlightPlan.Route.UpdateRouteData();
			}
		#endregion

		#region Structures
		/// <summary>
		/// Row tag for a chart type with no selected plate, carrying what _SelectProcedureToLoad
		/// needs to build its menu.
		/// </summary>
		private struct AirportPlateType
			{
			public Airport.Header Airport;
			public Charts.Type PlateType;
			}
		#endregion
		#region Enumerations
		public enum DialogResult
			{
			OK, ViewAirspaces, SetAltitudes
			}
		#endregion
		}
	}
