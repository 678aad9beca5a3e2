/*
 * Handles the end of a mouse press or touch on the aviation map, the pinch-zoom gesture,
 * preview-mode editing of procedure waypoints, and the combine-and-draw pass plus setup of the
 * terrain, hydro and tile layers. A release resets the press state and then goes to exactly one of
 * these: the EFIS panel, a map control, the end of a route drag, or tap handling that toggles
 * context options or raises MapClicked. A pinch runs in order: OnPinchStarted records the start
 * scale, center and projection; each OnPinchUpdated stores its event and calls _UpdatePinch;
 * OnPinchEnded re-anchors the map. Preview edits change RouteLayer.TempPlan first, and
 * _OnPreviewedProcedureModified then copies the custom path to CurrentState.FlightPlan.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Threading;
using static lorriRo.Map;
using lorriRo.Data;
using static lorriRo.NavDB;
using static lorriRo.ArincDB;
using lorriRo.MapLayers;
using lorriRo.Forms;

namespace lorriRo
{
	public partial class AviationMap
	{
		#region Touch and Mouse handling

		/// <summary>
		/// Clears the press and pan flags first, so every later exit, including the early EFIS
		/// return, leaves the map released; reason is only logged, reused in retries and passed to
		/// the sketch handler.
		/// </summary>
		public void OnMouseUp(String reason, iMouseEventArgs e)
		{
			_isMouseDown	= false;
			IsMapPanning	= false;
			ClosedPopupOnMouseDown = false;

			// Resetting this to Time.Zero lets the next layer combine run at once instead of
			// waiting out a delay set during the press.
			EFIS.EarliestTimeForNextLayerCombine = Time.Zero;

			// During a multi-touch gesture the context and search overlays stay hidden;
			// OnPinchEnded shows them again.
			if (!IsMultiTouch) {
				UI.Instance.SetContextOptionsVisible(true);
				if (!UI.Instance.AreContextOptionsShowing)
					UI.Instance.SetSearchResultsVisible(true);
			}

			IsBeingTouched = false;

			_dragRouteStartTouch = Time.Zero;

			// Only a dragged measure point with index above zero turns the measure tool off.
			if (MeasureTool.Instance.DraggedPointIndex > 0)
				MeasureTool.Instance.IsActive = false;

			// Airplane tracking that was suspended during the press resumes here; while tracking,
			// the fixed track-up angle is cleared.
			if (_restoreTrackingAirplane) {
				_trackingAirplane = true;
				_restoreTrackingAirplane = false;
			}
			if (_trackingAirplane)
				FixedTrackUpAngle = Angle.Null;


			// While the map is not rendering, the release is handled again after 40 ms as
			// "Delayed-NotRendering". The counter goes up before the check, so at most seven
			// retries chain. A release that comes while rendering resets the counter. A running
			// zoom/pan animation or sketch mode stops the retry.
			if (!IsRendering) {
				_successiveMouseUpDelays++;
				if (!ZPAnimator.IsAnimating && _successiveMouseUpDelays <= 7 && !IsSketchMode) {
					// important that we check !ZPAnimator.IsAnimating, this makes a difference, for some reason
					Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(40), () => OnMouseUp("Delayed-NotRendering", e));
				}
			}
			else
				_successiveMouseUpDelays = 0;

			Time T = Time.ApplicationTime;
			Point downPt = new Point(e.X, e.Y);
			_lastMousePos = downPt;
			// ms, the gap since LastTouchTime, is used only in the log lines.
			int ms = (int)(T.Milliseconds - LastTouchTime.Milliseconds);

			// A tap-hold animation that has run to completion is finished before any other release
			// handling.
			if (_tapHoldAnimator.IsAnimating && _tapHoldAnimator.IsCompleted) {
				Log.Info(">> AvMap Up  - THComplete << : {0}, {1} ms", downPt, ms);
				this._doTapHoldComplete();
			}
			else
				Log.Info(">> AvMap Up << : {0}, {1} ms, {2}, {3}", downPt, ms, reason, _mouseDownControl);

			// A press that began over the EFIS belongs to it alone; returning here skips map taps,
			// OnTouched and the sketch handler.
			if (IsMouseDownOnEFIS) {
				IsMouseDownOnEFIS = false;
				EFIS.Instance.OnMouseUp(downPt, e.IsLeftButton);
				return;
			}

			// Map tap logic runs only when no map control took the release and the press is still
			// marked as down.
			if (!HandleControlMouseUp(e) && _mouseIsDown) {

				#region Get rid of temp marker on MouseUp

				if (MarkerLayer.MarkerCount > 0)
					MarkerLayer.RemoveTempMarker();

				#endregion
				#region Finish dragging of route

				bool wasDragged = false;
				// WasDragged compares the current pointer position to decide whether the route
				// point really moved; only a real move marks the map changed, but OnDragEnded
				// always runs to close the drag.
				if (_draggedRoutePoint != null) {
					wasDragged =_currentRoute.Edited.WasDragged(Platform.Instance.MousePosition);
					if (wasDragged)	{
						SetMouseStateUp();	// do this before setting map changed, so _abortInProgressRender in SetMapChanged will return false
						SetMapChanged("MouseUp");
					}
					_currentRoute.Edited.OnDragEnded(Platform.Instance.MousePosition);
				}


				#endregion
				#region MouseUp handler

				// A release that ended a real drag is never also treated as a tap.
				if (!wasDragged) {
					Point pt = Platform.Instance.MousePosition;
					Coordinate coord = _projection.ScreenXYToCoord(pt.X, pt.Y);
					// wasInTapWait is true inside the 160 ms window started by an earlier
					// unhandled tap, unless context options are showing; such releases are not
					// handled as taps and do not restart the window.
					bool wasInTapWait = !UI.Instance.AreContextOptionsShowing && Time.ApplicationTime < _earliestTimeForNextTap;

					// In the plate browser, a tap without dragging opens the preview-mode options
					// popup instead of the normal tap handling.
					if (UI.Instance.IsPlateBrowserShowing) {
						if (!_wasMouseDragged)
							_ShowPreviewModeOptions();
					} else {
						bool tapHandled = false;
						if (!wasInTapWait) {
							// A tap counts only if a tap-hold animation is running or the press
							// began over the route, and context menus are enabled.
							if (_tapHoldAnimator.IsAnimating || IsMouseDownOverRoute) {
								if (ContextMenuEnabled) {
									tapHandled = true;
									if (_currentRoute != null) {
										if (_currentRoute.IsSelectedWaypointFocused)
											_currentRoute.IsSelectedWaypointFocused = false;
										if (!RouteLayer.IsBeingEdited && _currentRoute.SelectedWaypoint != null)
											_currentRoute.SelectedWaypoint = null;
									}

									// cancelled starts from the event's own flag; a MapClicked
									// handler can set it by ref to stop the default handling
									// below. SetMouseStateUp runs first so the handler sees the
									// released state.
									bool cancelled = e.WasCancelled;
									if (!e.WasCancelled) {
										MapClickedEventHandler onMapClicked = MapClicked;
										if (onMapClicked != null) {
											SetMouseStateUp();
											onMapClicked(coord, pt.X, pt.Y, ref cancelled);
										}
									}
									if (!e.WasCancelled && !cancelled) {
										// If the measure tool is visible, the tap only hides it;
										// otherwise a click sounds and waypoints within the
										// standard pixel radius of the tap are looked up.
										if (MeasureTool.Instance.IsVisible)
											MeasureTool.Instance.IsVisible = false;
										else {
											Platform.Instance.PlayClick();

											List<Waypoint> waypoints =  Find.WaypointsByLocation(coord, PixelCount.Standard);
											if (waypoints.Count > 0) {
												// While the route is being edited, tapping a
												// waypoint other than the selected one selects it,
												// except the route's last waypoint in
												// altitude-setting mode. In other cases context
												// options toggle only if tap-hold did not complete
												// or the options are already showing, so a completed
												// long-press alone does not toggle them.
												if (RouteLayer.IsBeingEdited && CurrentRoute.SelectedWaypoint != waypoints[0]) {
													Waypoint wp = waypoints[0];
													if (!UI.Instance.IsSettingAltitudeMapMode || wp != wp.Route.LastWaypoint)
														CurrentRoute.SelectedWaypoint = waypoints[0];
												}
												else if (!_tapHoldAnimator.IsCompleted || UI.Instance.AreContextOptionsShowing)
													_ToggleContextOptions(coord, null, false);
											}
											else if (!_tapHoldAnimator.IsCompleted || UI.Instance.AreContextOptionsShowing)
												_ToggleContextOptions(coord, null, IsMouseDownOverRoute);
										}
									}
								}
							}
						}
						// An unhandled tap starts the 160 ms tap-wait window, unless it is already
						// inside one, and always stops airplane tracking.
						if (!tapHandled) {
							if (!wasInTapWait)
								_earliestTimeForNextTap = Time.ApplicationTime + Time.FromMilliseconds(160);

							TrackingAirplane = false;
						}
					}

					SetMouseStateUp();
				}
				// The handler is copied to a local before the null check, so it cannot become null
				// between the check and the call; it fires for dragged and tapped releases alike.
				Action mouseUp = MapMouseUp;
				if (mouseUp != null)
					mouseUp();

				#endregion
			}

			OnTouched();

			IsMouseDownOverRoute = false;

			// Sketch drawing receives the release last, after all map handling.
			if (IsSketchModeDrawing)
				CurrentState.App.Sketch.HandleMouseUp(reason, e);
		}
		#endregion

		#region PreviewMode
		/// <summary>
		/// Builds the options popup for the previewed procedure at the press point, titled with the
		/// closest waypoint's short name or the plate type. Nothing is shown if there is no
		/// previewed procedure, if this press closed a popup, if a pinch or multi-touch is active,
		/// or if no item was added.
		/// </summary>
		private void _ShowPreviewModeOptions()
		{
			if (PreviewedProcedure == null)
				return;
			if (ClosedPopupOnMouseDown)  // This is a workaround on the issue caused by touchdown popup disappears on the next render. It's done becasue it's unknow how this popup disappears at first place.
				return;
			if (IsPinchInProgress || IsMultiTouch)
				return;

			PopupMenu popup;
			popup = new PopupMenu(
				((MouseDownClosestWaypoint != null) ? MouseDownClosestWaypoint.ObjectShortName : PreviewedProcedure.PlateType.ToString())
				+ " - Options",
				_mouseDownGeoPoint,
				Platform.Instance.MousePosition);

			// The closest waypoint is used only when an equivalent of it exists in the active
			// flight plan's route.
			Waypoint closestWp = MouseDownClosestWaypoint;
			if ((closestWp != null) && (CurrentState.FlightPlan.Route.IndexOfEquivalent(closestWp) < 0))
				closestWp = null;

			// Only waypoints of this same procedure that are not pseudo waypoints get options by
			// index. A waypoint that is not in the procedure list can only be removed from the
			// plan, and not at all if it is the airport landing point.
			if ((closestWp != null) && (PreviewedProcedure.Waypoints.Count > 1)) {
				int wpIndex = WaypointList.FindIndexOf(closestWp, PreviewedProcedure.Waypoints, true);
				if(wpIndex < 0) {
					if (!closestWp.IsAirportLanding)
						popup.AddItem("Remove Waypoint", "RemoveWaypoint", closestWp, FlightPlan.Select_RemoveWaypoint);
				}
				else if (!closestWp.IsPseudoWaypoint && closestWp.ProcedureOwner == PreviewedProcedure) {
					if (closestWp.ProcedureElement != null) {
						// canRemove is false only when the element has both a previous and a next
						// element and the previous one has a dynamic location.
						bool canRemove = ((closestWp.ProcedureElement == null) || (closestWp.ProcedureElement.PreviousElement == null)
							|| (closestWp.ProcedureElement.NextElement == null) || (!closestWp.ProcedureElement.PreviousElement.HasDynamicLocation));
						// Direct FROM keeps the waypoint and drops everything after it; it is not
						// offered on approaches or for the last waypoint. Direct TO drops
						// everything before it; it is not offered on departures or for the first
						// waypoint.
						if (canRemove && PreviewedProcedure.PlateType != Charts.Type.Approach && wpIndex < PreviewedProcedure.Waypoints.Count - 1)
							popup.AddItem("Direct FROM Waypoint", "DirectTo", wpIndex, _PreviewSkipFromWaypoint);
						if (canRemove && PreviewedProcedure.PlateType != Charts.Type.Departure && wpIndex > 0) {
							if (closestWp.ProcedureElement == null || closestWp.ProcedureElement.PreviousElement == null || !closestWp.ProcedureElement.PreviousElement.HasDynamicLocation)
								popup.AddItem("Direct TO Waypoint", "DirectTo", wpIndex, _PreviewSkipToWaypoint);
						}
						if (canRemove && (closestWp.ProcedureElement == null || closestWp.ProcedureElement.PreviousElement == null || !closestWp.ProcedureElement.PreviousElement.HasDynamicLocation)) //No Remove waypoints if dependent DME Intersects
							popup.AddItem("Remove Waypoint", "RemoveWaypoint", wpIndex, _PreviewRemoveWaypoint);
					}
					else
						popup.AddItem("Remove Waypoint", "RemoveWaypoint", wpIndex, _PreviewRemoveWaypoint);
				}
			}
			else if (PreviewedProcedure.PlateType == Charts.Type.Approach && MapModeType == AviationMap.ModeType.NonGeorefPlates) {
				GeoSearchable item = null;
				List<NavaidInfo.SearchResult> navaids = NavDB.Find.NavaidsByLocation(_mouseDownGeoPoint, PixelCount.Standard,1, false);
				if (navaids.Count > 0)
					item = navaids[0];
				else {
					List<FixInfo.SearchResult> fixes = NavDB.Find.FixesByLocation(_mouseDownGeoPoint, PixelCount.Standard, 1);
					if (fixes.Count > 0)
						item = fixes[0];
				}
				if (item != null)
					popup.AddItem("Insert Waypoint:\n" + item.ObjectCode + " (" + item.ObjectType + ")", "InsertWaypoint.png", item, _PreviewInsertWaypoint);
			}

			// A customized procedure always gets a highlighted restore item, so the popup can
			// appear even when no other item applies.
			if (PreviewedProcedure.IsCustomized()) {
				popup.AddItem("Restore Original " + PreviewedProcedure.PlateType.ToString(), ImPath.UI("Back.png"), PreviewedProcedure, RemoveProcCustomEdits);
				popup.HighlightLastItem();
			}

			if (popup.MenuItemsCount == 0)
				return;

			popup.Show();
		}

		/// <summary>
		/// An empty custom path followed by a reload rebuilds the procedure from its stored data in
		/// the temp plan, and PreviewedProcedure is looked up again afterwards. The active plan is
		/// reset too, but only if it has the same plate loaded.
		/// </summary>
		public void RemoveProcCustomEdits(Coordinate coord, Point mouseLoc, ILoadedProcedure proc)
		{
			RouteLayer.TempPlan.SetCustomProcPath(proc.Plate, "");
			RouteLayer.TempPlan.ReloadProcedures();
			PreviewedProcedure = RouteLayer.TempPlan.GetLoadedPlateProcedure(proc.Plate);
			if (CurrentState.FlightPlan.IsProcedureLoaded(PreviewedProcedure.Plate, true)) {
				CurrentState.FlightPlan.SetCustomProcPath(proc.Plate, "");
				CurrentState.FlightPlan.ReloadProcedures();
			}
			_OnPreviewedProcedureModified();
		}

		void _PreviewInsertWaypoint(Coordinate coord, Point mouseLoc, GeoSearchable item)
		{
			Procedure_InsertWaypoint(PreviewedProcedure, item, RouteLayer.TempPlan, true);
			_OnPreviewedProcedureModified();
		}

		/// <summary>
		/// Puts wp at the head of proc.Waypoints and, when insertPlan is set and an index was
		/// found, into fp's route at that index. The start index is that of the procedure's first
		/// waypoint, or the airport's for an approach with no legs. For an approach, the plan's own
		/// insertion index replaces it if it falls after that index and no later than the airport:
		/// first waypoint 5, airport 9, insertion index 7 gives 7. Returns the index, or -1, in
		/// which case only the procedure list changes.
		/// </summary>
		public static int Procedure_InsertWaypoint(ILoadedProcedure proc, Object item, FlightPlan fp, bool insertPlan)
		{
			// Take-off end points are removed before any index is read, so they cannot shift
			// positions.
			if (insertPlan)
				fp.Route._RemoveTakeOffEndPoints(true);

			int loc = fp.Route.IndexOf(proc.Airport);

			int index = -1;

			if (proc.Waypoints.Count > 0) {
				index = fp.Route.IndexOf(proc.Waypoints[0]);
			}
			else if (proc.PlateType == Charts.Type.Approach) // no legs, insert to airport
				index = loc;

			// An item that is already a Waypoint is used as is; any other item is wrapped as a
			// GeoSearchable by _CreateWaypoint.
			Waypoint wp = item as Waypoint;
			if (wp == null)
				wp = _CreateWaypoint(item as GeoSearchable, fp, proc);

			wp.ProcedureOwner = proc;
			if (proc.PlateType == Charts.Type.Approach) {
				int insertionIndex = fp.DetermineWaypointInsertionIndex(wp, wp.Location);
				if (insertionIndex > index && insertionIndex <= loc)
					index = insertionIndex;
			}

			proc.Waypoints.Insert(0, wp);
			if (insertPlan && index >= 0) {
				fp.Route.BaseInsert(index, wp);
				fp.Route.UpdateRouteData();
			}
			proc.OnFlightPlanModified();
			fp.SaveActive();

			return index;
		}

		/// <summary>
		/// Creates a waypoint at the item's location in fp's route and links it to the fix or
		/// navaid when the item is one of those search results; any other item gives only a
		/// location.
		/// </summary>
		static Waypoint _CreateWaypoint(GeoSearchable item, FlightPlan fp, ILoadedProcedure proc)
		{
			Waypoint wp = new Waypoint(fp.Route, item.ObjectLocation);

			NavDB.FixInfo.SearchResult fix = item as NavDB.FixInfo.SearchResult;
			if (fix != null)
				wp.AssociateToFix(fix.Fix);
			else {
				NavDB.NavaidInfo.SearchResult navaid = item as NavDB.NavaidInfo.SearchResult;
				if (navaid != null)
					wp.AssociateToNavaid(navaid.Navaid);
			}
			wp.ProcedureOwner = proc;

			return wp;
		}

		void _PreviewRemoveWaypoint(Coordinate coord, Point mouseLoc, int index)
		{
			CurrentState.FlightPlan.Route._RemoveTakeOffEndPoints(true);
			_RemoveProcedureWP(index);
			_OnPreviewedProcedureModified();
		}

		/// <summary>
		/// Removing index 0 index times drops every waypoint before the chosen one; with index 3,
		/// original entries 0, 1 and 2 go and the chosen waypoint becomes first.
		/// </summary>
		void _PreviewSkipToWaypoint(Coordinate coord, Point mouseLoc, int index)
		{
			CurrentState.FlightPlan.Route._RemoveTakeOffEndPoints(true);
			for (int i = 0; i < index; i++)
				_RemoveProcedureWP(0);
			_OnPreviewedProcedureModified();
		}

		/// <summary>
		/// index is raised by one so the chosen waypoint stays; with 6 waypoints and index 2,
		/// entries 3 to 5 are removed and 0 to 2 remain.
		/// </summary>
		void _PreviewSkipFromWaypoint(Coordinate coord, Point mouseLoc, int index)
		{
			index++;
			CurrentState.FlightPlan.Route._RemoveTakeOffEndPoints(true);
			while (PreviewedProcedure.Waypoints.Count > index)
				_RemoveProcedureWP(index);

			_OnPreviewedProcedureModified();
		}

		/// <summary>
		/// Indices past the end are ignored. The waypoint always leaves the temp plan; it leaves
		/// the active plan only when that plan has the plate loaded and the waypoint is not a turn
		/// end point.
		/// </summary>
		void _RemoveProcedureWP(int wpIndex)
		{
			if (wpIndex >= PreviewedProcedure.Waypoints.Count)
				return;

			Waypoint wp = PreviewedProcedure.Waypoints[wpIndex];
			PreviewedProcedure.Waypoints.RemoveAt(wpIndex);
			RouteLayer.TempPlan.Route.BaseRemove(wp);
			if (!wp.IsTurnEndPoint && CurrentState.FlightPlan.IsProcedureLoaded(PreviewedProcedure.Plate, true))
				CurrentState.FlightPlan.Route.BaseRemove(wp);
		}

		/// <summary>
		/// Copies the temp plan's custom path for the plate into the active plan so both hold the
		/// same edits, reloading the active plan only if it has the plate loaded. It then notifies
		/// the procedure, raises ProcedureToggled on the plan that owns the first waypoint, and
		/// marks the map changed; callers finish their list edits before calling it.
		/// </summary>
		void _OnPreviewedProcedureModified()
		{
			RouteLayer.TempPlan.Route.UpdateRouteData();
			string pathDepList = RouteLayer.TempPlan.GetCustomProcPath(PreviewedProcedure.Plate);
			CurrentState.FlightPlan.SetCustomProcPath(PreviewedProcedure.Plate, pathDepList);
			if (CurrentState.FlightPlan.IsProcedureLoaded(PreviewedProcedure.Plate, true)) {
				CurrentState.FlightPlan.ReloadProcedures();
				CurrentState.FlightPlan.Route.UpdateRouteData();
			}
			PreviewedProcedure.OnFlightPlanModified();
			if (PreviewedProcedure.Waypoints.Count > 0)
				PreviewedProcedure.Waypoints[0].Route.Plan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.ProcedureToggled, null));
			SetMapChanged("PreviewProcModified");
		}

		#endregion

		#region IsNextContextOptionsDisqualified

		/// <summary>
		/// Opens a 500 ms window in which the next _ToggleContextOptions call does nothing; that
		/// call also closes the window, so at most one toggle is swallowed.
		/// </summary>
		public void DisqualifyNextContextOptions(bool isDisqualified)
		{
			if (isDisqualified)
				s_EarliestTimeForContextOptions = Time.ApplicationTime + Time.FromMilliseconds(500);
			else
				s_EarliestTimeForContextOptions = Time.Zero;
		}
		private bool IsNextContextOptionsDisqualified()
		{
			return Time.ApplicationTime < s_EarliestTimeForContextOptions;
		}
		#endregion

		#region _ToggleContextOptions

		/// <summary>
		/// Does nothing in altitude-setting or sketch mode. With SimpleMarkerTap the toggle happens
		/// at once. Otherwise the first tap starts a 250 ms double-tap window. A second tap inside
		/// the window and within 24 px of the first forces the options open, hiding and showing
		/// them again if they are visible, instead of toggling them. A farther second tap toggles
		/// normally.
		/// </summary>
		void _ToggleContextOptions(Coordinate coord, Waypoint wp, bool isOnRouteLine)
		{
			if (UI.Instance.IsSettingAltitudeMapMode || IsSketchMode)
				return;

			if (IsNextContextOptionsDisqualified()) {
				DisqualifyNextContextOptions(false);
				return;
			}

			if (CurrentState.Settings.SimpleMarkerTap) {
				_ToggleContextOptionsNow(coord, wp, isOnRouteLine);
				return;
			}

			_isToggleContextOptionsAborted = false;

			if (Time.ApplicationTime > _doubleTapTimeout) {
				_firstTapMousePos = _lastMousePos;
				_doubleTapTimeout = Time.ApplicationTime + Time.FromMilliseconds(250);
			}
			else if (MathUtil.DistanceBetweenPoints(_firstTapMousePos.X, _firstTapMousePos.Y, _lastMousePos.X, _lastMousePos.Y) < 24) {
				_isToggleContextOptionsAborted = true;
				Log.Info("ToggleContextOptions: DoubleTap - {0}, {1}, {2}", coord, wp, isOnRouteLine);
				if (UI.Instance.AreContextOptionsShowing)
					UI.Instance.HideContextOptions();
				UI.Instance.ShowContextOptions(coord, wp, isOnRouteLine);
				_earliestTimeForMouseMoveWithoutClosingQuickView = Time.ApplicationTime + Time.FromMilliseconds(200);
				return;
			}

			_ToggleContextOptionsNow(coord, wp, isOnRouteLine);
		}

		/// <summary>
		/// With SimpleMarkerTap the options are hidden and a temp marker is placed; otherwise the
		/// options are shown or hidden. Either way, mouse moves in the next 200 ms do not close the
		/// quick view.
		/// </summary>
		void _ToggleContextOptionsNow(Coordinate coord, Waypoint wp, bool isOnRouteLine)
		{
			if (CurrentState.Settings.SimpleMarkerTap) {
				Log.Info("ToggleContextOptions-SimpleMarker: {0}, {1}, {2}", coord, wp, isOnRouteLine);
				UI.Instance.HideContextOptions();
				MarkerLayer.Instance.AddTempMarker(coord, wp, isOnRouteLine);
			}
			else {
				Log.Info("ToggleContextOptions: {0}, {1}, {2}, {3}", coord, wp, isOnRouteLine, UI.Instance.AreContextOptionsShowing);
				if (UI.Instance.AreContextOptionsShowing)
					UI.Instance.HideContextOptions();
				else
					UI.Instance.ShowContextOptions(coord, wp, isOnRouteLine, true, true);
			}
			_earliestTimeForMouseMoveWithoutClosingQuickView = Time.ApplicationTime + Time.FromMilliseconds(200);
		}
		#endregion

		#region OnPinch- Zoom
		public bool IsPinchInProgress {
			get;
			private set;
		}

		/// <summary>
		/// The setter acts only on a real change. In sketch mode, entering multi-touch saves the
		/// sketch's panning flag and forces panning on, and leaving it restores the saved flag.
		/// </summary>
		public bool IsMultiTouch {
			get {
				return _isMultiTouch;
			}
			set {
				if (_isMultiTouch != value) {
					_isMultiTouch = value;
					if (IsSketchMode) {
						if (_isMultiTouch) {
							_wasSketchPanningOnBeforeMultiTouch = CurrentState.App.Sketch.IsPanningOn;
							CurrentState.App.Sketch.IsPanningOn = true;
						}
						else
							CurrentState.App.Sketch.IsPanningOn = _wasSketchPanningOnBeforeMultiTouch;

						CurrentState.App.PositionControls();
						AllowFastRenderInSketchMode();
					}
				}
			}
		}
		/// <summary>
		/// Returns false, refusing the pinch, when it starts inside the active EFIS viewport.
		/// Otherwise it records the coordinate under the pinch center, corrected by the image
		/// manager's base offsets, along with the start scale, center point and center location. It
		/// also aborts any running render and turns tile snapping off until the pinch ends.
		/// </summary>
		public bool OnPinchStarted(PinchEventArgs e)
		{
			if (EFIS.Instance.IsActive && EFIS.Instance.ViewportBounds.Contains(e.CenterPositionI))
				return false;
				
			Projection.CopyTo(_pinchStartedProjection);

			Log.Info("AvMap-PinchStarted: {0}", e);

			if (IsTouchDisabledUntilNextRender)
				return false;

			_isPinchEnding = false;
			_lastPinchEvent = e;
			IsPinchInProgress = true;
			if (!UI.Instance.AreContextOptionsShowing)
				UI.Instance.SetSearchResultsVisible(false);
			UI.Instance.SetContextOptionsVisible(false);

			_coordOnPinchStarted = _projection.ScreenXYToCoord(e.CenterPosition.X - ImageManager.BaseOfsX, e.CenterPosition.Y - ImageManager.BaseOfsY);

			Instance.AbortInProgressRender("PinchStarted");

			_scaleOnPinchStarted = Scale;
			_ctrOnPinchStarted = e.CenterPositionI;
			_ctrLocOnPinchStarted = CenterLocation;

			TileLayer2.DisableSnap = true;
			return true;
		}

		public void OnPinchEnded(PinchEventArgs e)
		{
			_isPinchEnding = true;

			// _isPinchEnding is set first, so this extra update snaps fully; the end is retried
			// every 70 ms until no blend step is pending.
			if (_isPinchUpdating) {
				Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(70), () => OnPinchEnded(e));
				_UpdatePinch();
				return;
			}

			TileLayer2.SnapErrorThreshold = 0.05d;
			TileLayer2.DisableSnap = false;
			IsPinchInProgress = false;
			UI.Instance.SetContextOptionsVisible(true);
			if (!UI.Instance.AreContextOptionsShowing)
				UI.Instance.SetSearchResultsVisible(true);

			if (_pinchZoomLevel != null) {
				_zoomLevel = (int)_pinchZoomLevel;
				_pinchZoomLevel = null;
			}

			// The last pinch center's offset from the screen middle is scaled by the zoom change.
			// On an 800 px wide screen, center x 600 gives offset 200; if Scale doubled, the
			// offset becomes 400 and the start coordinate is placed at x 800, using the start
			// projection.
			PointF ctr = _lastPinchEvent.CenterPosition;
			int w = Width / 2;
			int h = Height / 2;
			float offsetX = ctr.X - w;
			float offsetY = ctr.Y - h;
			double pinchScale = Scale / (double)_scaleOnPinchStarted;

			offsetX = (float)(offsetX * pinchScale);
			offsetY = (float)(offsetY * pinchScale);
			ctr = new PointF(w + offsetX, h + offsetY);

			PositionMapToPointF("PinchEnded", _coordOnPinchStarted, ctr.X, ctr.Y, false, _pinchStartedProjection);
			SetMapChanged("OnPinchEnded");
			ShowZoomLevel(pinchScale);
			// CombineAndDrawIfReady clears this flag after its next draw.
			_skipNextRender = true;
		}

		public bool IsTouchDisabledUntilNextRender {
			get {
				return false;
			}
			set {
			}
		}

		/// <summary>
		/// The target scale is the start scale divided by the pinch factor, then clamped: start
		/// 1000 and factor 2 give 500. Only while the pinch is ending is it snapped to a snap scale
		/// in the pinch direction.
		/// </summary>
		void _UpdatePinch()
		{
			if (!IsPinchInProgress)
				return;

			if (IsSketchModeDrawing && Time.ApplicationTime < ImageManager.EarliestTimeToCombine)
				AllowFastRenderInSketchMode();

			bool ignorePinchSnap = false;

			// The time between updates is clamped to 20 to 50 ms; faster updates use a smaller
			// minimum step and a lower snap weight.
			int elapsed = (int)(Time.ApplicationTime.Milliseconds - _timeOfLastPinchUpdate.Milliseconds);
			elapsed = MathUtil.Clamp(elapsed, 20, 50);
			_timeOfLastPinchUpdate = Time.ApplicationTime;
			try {
				PinchEventArgs e = _lastPinchEvent;
				float width		= Constants.Width >> 1;
				float height	= Constants.Height >> 1;
				float offsetX	= _ctrOnPinchStarted.X - width;
				float offsetY	= _ctrOnPinchStarted.Y - height;
				int newScale = (int)(_scaleOnPinchStarted / e.Scale);
				_ClampScale(ref newScale);
				int dir = (e.Scale > 1.0 ) ? -1 : 1;
				int snapScale = _isPinchEnding ? CurrentState.App.SnapScale(newScale, dir) : newScale;

				// A new snap target is accepted only after the pinch factor has changed by more
				// than 7% since the last accepted change; otherwise the previous target is kept,
				// which stops jitter between two targets.
				if (snapScale != 0 && snapScale != newScale) {
					if (snapScale != _lastPinchSnap) {
						double lastPinchScaleDiffRatio = _pinchScaleOfLastSnapChange / e.Scale;
						if (Math.Abs(1.0 - lastPinchScaleDiffRatio) > 0.07) {
							_lastPinchSnap = snapScale;
							_pinchScaleOfLastSnapChange = e.Scale;
						}
						else {
							snapScale = _lastPinchSnap;
						}
					}

					double minDelta = 0.07;
					double snapWeight = 0.8;
					if (elapsed < 34) {
						minDelta = (elapsed < 25) ? 0.042 : 0.05;
						snapWeight = (elapsed < 25) ? 0.6 : 0.7;
					}

					double k = 1.0 / Scale;
					double newScaleDelta = newScale - Scale;
					double snapScaleDelta = snapScale - Scale;
					double magnify = snapWeight * Math.Abs(newScaleDelta * k);
					// When the raw and snapped targets lie on the same side of the current scale,
					// the weighted relative raw change can raise minDelta.
					if (newScaleDelta * snapScaleDelta > 0 && Math.Abs(magnify) > Math.Abs(minDelta))
						minDelta = magnify;

					bool isZoomOut = snapScale < Scale;
					double delta = Math.Abs((isZoomOut ? Scale / (double)snapScale : snapScale * k) - 1);
					// Instead of jumping, the scale moves by a weighted average with f =
					// delta/minDelta. For Scale 1000, snap 500 and minDelta 0.07, delta is 1 and f
					// is about 14.29, giving 967; another step then runs after the next paint.
					if (!_isPinchEnding && delta > minDelta && delta < 3) {
						double f = delta / minDelta;
						snapScale = (int)((f * Scale + snapScale) / (1 + f));
						ignorePinchSnap = true;
					}

					newScale = snapScale;
					if (ignorePinchSnap)
						ExecuteAfterNextPaint(_UpdatePinch);
				}

				double pinchScale = _scaleOnPinchStarted / (double)newScale;
				double oneMinusPinchScale = 1 - pinchScale;

				offsetY = (float)(offsetY * oneMinusPinchScale);
				lorriRo.MapLayers.TileLayer2.DisableSnap = true;

				#region old code to fix the image center to touch center
				double oneMinusRatio = (Scale - newScale) / (double)Scale;
				double ratio = 1 - oneMinusRatio;
				Coordinate ctrOnPinchStart	= _coordOnPinchStarted;
				Coordinate ctrLocked		= CenterLocation;
				int lonBaseUnits			= (int)(ratio * ctrLocked.Longitude.BaseUnits + oneMinusRatio * ctrOnPinchStart.Longitude.BaseUnits);
				int latBaseUnits = (int)(ratio * ctrLocked.Latitude.BaseUnits + oneMinusRatio * ctrOnPinchStart.Latitude.BaseUnits);

				Coordinate ctrOnPinchFixed = Coordinate.FromBaseUnits(latBaseUnits, lonBaseUnits);

				if (_pinchZoomLevel != null) {
					_zoomLevel			= (int)_pinchZoomLevel;
					_pinchZoomLevel	= null;
				}

				// The pinch center's offset is scaled by the zoom so far, and the map center is
				// moved by the gap between that point and where the start coordinate lay in the
				// start projection, so that coordinate follows the fingers.
				PointF ctr = _lastPinchEvent.CenterPosition;
				int w = Width >> 1;
				int h = Height >> 1;
				float cx = ctr.X - w;    
				float cy = ctr.Y - h;
				double pinchScale2 = Scale / (double)_scaleOnPinchStarted;

				cx = (float)(cx * pinchScale2);
				cy = (float)(cy * pinchScale2); 
				ctr = new PointF(w + cx, h + cy);

				MapProjection proj = _pinchStartedProjection;
				Coordinate	coordOnPinchStart = _coordOnPinchStarted;;
				float		screenX_startPinch, screenY_startPinch;
				proj.CoordToScreenXY_Precise(coordOnPinchStart, out screenX_startPinch, out screenY_startPinch);
				PointF diff		= new PointF(ctr.X - screenX_startPinch, ctr.Y - screenY_startPinch);
				ImageLayerManager iLayerMgr = ImageManager;
				if (diff.X != 0 || diff.Y != 0) {
					SetCenterLocation(proj.ScreenXYToCoord((iLayerMgr.Size.Width >> 1) - diff.X, (iLayerMgr.Size.Height >> 1) - diff.Y), true, "UpdatePinch");
				}
				#endregion

				SetScale(newScale, _lastPinchEvent.CenterPosition);
			}
			finally {
				// This stays true while a blend step is pending, which makes OnPinchEnded wait;
				// finally resets it even if the update throws.
				_isPinchUpdating = ignorePinchSnap;
			}
		}

		public void OnPinchUpdated(PinchEventArgs e)
		{
			_lastPinchEvent = e;
			IsPinchInProgress = true;
			if(!UI.Instance.AreContextOptionsShowing)
				UI.Instance.SetSearchResultsVisible(false);
			UI.Instance.SetContextOptionsVisible (false);

			_UpdatePinch();
		}
		#endregion

		#region Draw
		void _DoubleLastDraw(Graphics g)
		{
			RenderDirectInstruments(g);
			RouteLayer.Instance.RenderEditedWaypoint(g);
		}

		public void CombineAndDrawIfReady()
		{
			_CombineAndDraw();

			_skipNextRender = false;
		}

		/// <summary>
		/// Clears the image manager's dirty flag, then combines under both the image manager lock
		/// and the merged-image lock. When the control order is dirty and there are more than 7
		/// controls, it walks the list from the second-to-last entry down, removing nulls and
		/// bringing front-most controls forward. The screen is refreshed only if the combine drew
		/// and the render was not aborted.
		/// </summary>
		void _CombineAndDraw()
		{
			RenderScreenCount++;
			ImageManager.ClearDirty();
			Lock.Execute(ImageManager, "AvMap.CombineAndDraw", () => {
			lock (ImageManager.MergedImageLock) {

				if (IsMapControlOrderDirty && MapControls.Count > 7) {
					for (int i = MapControls.Count - 2; i >= 0; i--) { // the end of the list contains MapControl.Destroy, do not bring it to front!
						var control = MapControls[i];
						if (control == null) {
							Log.Warn("MapControl in array was null! ??: {0} of {1}", i, MapControls.Count);
							MapControls.RemoveAt(i);
						}
						else if (control.IsFrontMost)
							control.BringToFront();
					}
					IsMapControlOrderDirty = false;
				}

				CombineBegin?.Invoke();
				bool drawn = _DoCombine("CombineDraw");
				CombineComplete?.Invoke();

				if(! _abortInProgressRender & drawn) {
					DrawComplete?.Invoke();
					Presentation.RefreshScreen("CombineAndDraw");
				}

			}},300);

		}
		#endregion

		#region VectorLayer implementations
		#region SetupTerrainLayer

		void SetupTerrainLayer()
		{
			Terrain2D layer = Terrain2D.Create(this);
			_AddVectorLayer(VectorLayerType.Terrain, layer);
		}
		#endregion
		#region SetupHydroLayer

		void SetupHydroLayer(string dataDir)
		{
			// Each threshold array selects the detail level by scale; rivers use four levels and
			// are culled above their highest threshold, while oceans and lakes use six.
			int[] midScaleThresholds = new int[] { 150, 350, 800, 3000 };
			int[] highScaleThresholds = new int[] { 150, 350, 800, 2000, 8000 };

			string[] levelNames = new string[] { "L0", "L1", "L2", "L3"};
			LineShapeSectorLayer rivers = LineShapeSectorLayer.Create(
				VectorLayer.Type.Rivers, "", iPens.Rivers, false, false, false,
				SectorTreeSettings.FourDetailSet,
				dataDir + "Hydro/Rivers_", levelNames, midScaleThresholds);
			rivers.CullAboveHighestThreshold	= true;
			_RiversLayer = rivers;
			rivers.IsGLEnabled = true;

			// Hi Rez version of Hydro water data. 2019-02-21
			string shpName = Constants.DoesHiRezHydroDataExist ? "Hydro2_" : "Hydro_";

			LineShapeSectorLayer oceansLakes = LineShapeSectorLayer.Create(
				VectorLayer.Type.Lakes, "", iPens.OceanAndLakes, false, false, true,
				SectorTreeSettings.SixDetailSet,
				dataDir + "Hydro/" + shpName, new string[] {
					"L0", "L1", "L2", "L3", "L4", "L5"}, highScaleThresholds, GeoShape.Hydro.GetConstructorMethod());
			_HydroLayer = oceansLakes;
			oceansLakes.IsGLEnabled = true;

			// Rivers and lakes are registered together as one Hydro layer set.
			VectorLayerSet riversAndLakes = new VectorLayerSet(VectorLayer.Type.RiversAndLakes, new VectorLayer[] { rivers, oceansLakes });
			_AddVectorLayer(VectorLayerType.Hydro, riversAndLakes);
		}
		#endregion

		#region TilesLayerLoad
		private void TilesLayerLoad(string rootDir)
		{
			_bootLog.Add(".Load Tiles Layers");

			_AddVectorLayer(VectorLayerType.RasterMap, new TileLayer2(rootDir));
		}
		#endregion
		#endregion
	}
}
