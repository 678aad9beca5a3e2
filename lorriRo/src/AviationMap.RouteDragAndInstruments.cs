/*
 * Handles several jobs of the AviationMap class: creating the vector layers at boot, routing mouse
 * presses to markers and on-map controls, hit-testing and starting drags of the flight route,
 * converting between screen pixels and coordinates, positioning and rotating the map, and drawing
 * in instruments mode. Route dragging is a two-step path. _CheckIfMouseDownOnRoute fills
 * IsMouseDownOverRoute and the MouseDownClosest fields. A delayed _InitiateDragRouteIfNeeded then
 * reads those fields, so the check must run first. MapControls is searched from its end for
 * presses and drawn from its start, so the last entry acts as frontmost; MapControlsLock guards
 * changes to that list.
 */
using System;
using System.Collections.Generic;
using lorriRo.Adsb;
using static lorriRo.Utilities;
using lorriRo.Application;
using lorriRo.Controls;
using lorriRo.Data;
using lorriRo.Forms;
using lorriRo.MapControls;
using lorriRo.MapLayers;
using SkiaSharp;
using Map = lorriRo.Map;
using MapProjection = lorriRo.MapProjection;
using VectorLayer = lorriRo.Map.VectorLayer;
using Point = System.Drawing.Point;
using PointF = System.Drawing.PointF;

namespace lorriRo;

public partial class AviationMap
{
	/// <summary>
	/// Set by _CheckIfMouseDownOnRoute and read by _InitiateDragRouteIfNeeded to decide whether a
	/// press becomes a route drag.
	/// </summary>
	public bool IsMouseDownOverRoute { get; private set; }

	public int AutoRefreshMsec { get; set; }

	/// <summary>
	/// Expiry of the fast-refresh window set by SetFastAutoRefresh; Time.Zero after
	/// ClearFastAutoRefreshExpiration.
	/// </summary>
	public Time FastAutoRefreshExpiration => _fastAutoRefreshExpiration;

	public bool IsInstrumentsMode
	{
		get
		{
			return _isInstrumentsMode;
		}
		set
		{
			// Setting the same value returns early, so the clear task is not queued twice.
			if (value == _isInstrumentsMode)
			{
				return;
			}
			_isInstrumentsMode = value;
			// Only entering instruments mode does work here; leaving it just clears the flag.
			if (_isInstrumentsMode)
			{
				// Queues a renderer task that blackens the merged image, so the map picture is
				// replaced by the black instruments background.
				Renderer.ExecuteSoloTaskNext(false, "EnableInstrumentsMode", null, delegate
				{
					ImageManager.MergedImageG.Clear(iColors.Black);
				}, null, 700);
				// The 76x76 black block is built on the first entry only and kept for later
				// entries.
				if (_buttonBlock == null)
				{
					_buttonBlock = new Bitmap(76, 76, Bitmaps.PixelFormat, false);
					using (Graphics graphics = Graphics.FromImage(_buttonBlock))
					{
						graphics.Clear(iColors.Black);
					}
				}
			}
		}
	}

	/// <summary>
	/// The merged canvas that _RenderMapControlToScreen draws control overlays onto.
	/// </summary>
	public iSKCanvas ScreenPixels => ImageManager.MergedCanvas;

	/// <summary>
	/// True when some control was queued for direct rendering this frame or panel mode is on;
	/// RenderDirectInstruments does nothing otherwise.
	/// </summary>
	private bool _areDirectInstrumentsShown => _directInstrumentsThisFrame.Count > 0 || IsInstrumentPanelMode;

	public event System.Action ImagePainting;

	public event System.Action ImagePainted;

	/// <summary>
	/// Registers each vector layer through _AddVectorLayer in a fixed order, logging each boot
	/// step. It reads the _staticDataDir, _dataDir and _imagesDir fields rather than the dataDir
	/// parameter, so Initialize must set those fields before calling it. Terrain and hydro come
	/// first and the marker layer last.
	/// </summary>
	private void CreateVectorLayers(string dataDir, Weather.Controller metarController, string airplaneIconBaseFilename)
	{
		// Stored before any layer loads, because MetarLayerLoad and the other weather layers are
		// created later in this sequence.
		_metarController = metarController;
		SetupTerrainLayer();
		SetupHydroLayer(_staticDataDir);
		// The land outline uses one detail set and the state-boundary pen, loaded from
		// Hydro\NALandOutline under the static data directory.
		LineShapeSectorLayer lineShapeSectorLayer = LineShapeSectorLayer.Create(VectorLayer.Type.LandOutline, "", iPens.StateBoundaries, false, false, false, SectorTreeSettings.OneDetailSet, _staticDataDir + "Hydro\\NALandOutline", new string[1] { "" }, new int[0]);
		lineShapeSectorLayer.IsGLEnabled = true;
		_AddVectorLayer(VectorLayerType.LandOutline, lineShapeSectorLayer);
		_bootLog.Add(".Load Lake Shapes");
		SetupStates(_staticDataDir);
		SetupInterstates(_staticDataDir);
		NexradLayerLoad();
		_bootLog.Add(".Setup NavaidsFar Layer");
		SetupNavaidsLayer(VectorLayerType.NavaidsFar);
		SuaLayersLoad(_dataDir);
		AirspaceLayersLoad(_dataDir);
		AirportLayerLoad();
		TFRLayerLoad();
		MetLayerLoad();
		AdsbMetLayerLoad();
		GeorefPlateLayerLoad();
		_AddVectorLayer(VectorLayerType.ExtendedRunway, new ExtendedRunwayLayer());
		_bootLog.Add(".Setup NavaidsClose Layer");
		SetupNavaidsLayer(VectorLayerType.NavaidsNear);
		_bootLog.Add(".Setup Obstruction Layer");
		SetupObstructionLayer();
		_bootLog.Add(".Setup More vector Layers...");
		FlightHistoryLoad();
		RouteLoad();
		CloudLayerLoad();
		MetarLayerLoad(metarController);
		WindLayerLoad();
		AirplaneLayerLoad(_imagesDir, airplaneIconBaseFilename);
		TrafficLayerLoad();
		CustomLocationLayerLoad();
		SetupFuelPricesLayer();
		_bootLog.Add(".Setup Marker Layer");
		SetupMarkerLayer();
	}

	/// <summary>
	/// Rotates the map to the negated course when forced, or in track-up mode when an EFIS angle is
	/// valid or the tracked airplane is in flight or moving at 2 knots or more. North-up resets the
	/// rotation to zero. In any other case Rotation is left as it is.
	/// </summary>
	private void DetermineRotation(bool forceRotationToCurrentCourse)
	{
		Speed? speed = GPS.Instance.Speed;
		bool isTrackUp = _orientation == Map.OrientationMode.TrackUp;
		if (forceRotationToCurrentCourse || (isTrackUp && (EfisTrackUpAngle.IsValid || (_trackingAirplane && (FlightPhaseManager.Instance.IsInFlight || (speed.HasValue && speed.Value.Knots >= 2))))))
		{
			Angle targetCourse;
			// A fixed track-up angle takes priority over the airplane's own course.
			if (FixedTrackUpAngle.IsValid)
			{
				targetCourse = FixedTrackUpAngle;
			}
			else
			{
				targetCourse = _airplaneCourse;
			}
			// A valid EFIS angle overrides both. It is negated here and negated again below, so
			// the rotation equals the EFIS angle. Example: EFIS +30 base units gives course −30
			// and rotation +30.
			if (EfisTrackUpAngle.IsValid)
			{
				targetCourse.BaseUnits = -EfisTrackUpAngle.BaseUnits;
			}
			Angle targetRotation = Angle.FromBaseUnits(-targetCourse.BaseUnits);
			if (targetCourse.IsValid && targetRotation.IsValid)
			{
				// Changes under 8 base units are ignored, so small course wobbles do not re-rotate
				// the map. Example: rotation 100 and target 105 leave the map unchanged. A target
				// of exactly zero is always applied.
				if (Math.Abs((Rotation - targetRotation)._BaseUnits) >= 8 || targetRotation._BaseUnits == 0)
				{
					Rotation = targetRotation;
				}
			}
			else
			{
				Log.WarnLimited("AviationMap.DetermineRotation() - invalid airplane Course: {0}, {1}", _airplaneCourse, targetRotation);
			}
		}
		else if (_orientation == Map.OrientationMode.NorthUp)
		{
			Rotation = Angle.Zero;
		}
	}

	/// <summary>
	/// Straight-line pixel distance. Example: (0,0) to (3,4) gives 5.
	/// </summary>
	private double DistanceBetweenPoints(Point point1, Point point2)
	{
		return Math.Sqrt(Math.Pow(Math.Abs(point1.X - point2.X), 2.0) + Math.Pow(Math.Abs(point1.Y - point2.Y), 2.0));
	}

	private void CustomLocationLayerLoad()
	{
		_bootLog.Add(".Load Dynamic Label Layer");
		_AddVectorLayer(VectorLayerType.DynamicLabels, new CustomLocationsLayer(VectorLayer.Type.DynamicLabels));
	}

	private void DestinationsLayerLoad()
	{
		_bootLog.Add(".Load Destinations Layer");
		_AddVectorLayer(VectorLayerType.Destinations, new DestinationsLayer(VectorLayer.Type.Destinations));
	}

	private void FlightHistoryLoad()
	{
		_bootLog.Add(".Setup Flight History Layer");
		// Active history is drawn green and saved history sky blue, each over a black width-4 pen.
		_AddVectorLayer(VectorLayerType.ActiveFlightHistory, new LinesLayer(VectorLayer.Type.FlightHistory, iPens.Green_Brighter_Width2, iPens.Black_Width4));
		_AddVectorLayer(VectorLayerType.SavedFlightHistory, new LinesLayer(VectorLayer.Type.SavedFlightHistory, iPens.SkyBlue_Width2, iPens.Black_Width4));
	}

	/// <summary>
	/// Projects through the current projection and rounds to whole screen pixels.
	/// </summary>
	public Point GetPointFromGeoPoint(Coordinate geoPoint)
	{
		int rX;
		int rY;
		_projection.CoordToScreenXY(geoPoint, out rX, out rY);
		return new Point(rX, rY);
	}

	public Coordinate GetCoordFromScreenXY(Point point)
	{
		return GetCoordFromScreenXY(point.X, point.Y);
	}

	public Coordinate GetCoordFromScreenXY(int x, int y)
	{
		return _projection.ScreenXYToCoord(x, y);
	}

	/// <summary>
	/// Overloads without a layers list search ClickableLayers; every form ends in
	/// MetaDataResult.ListSet.GetMetaData.
	/// </summary>
	public MetaDataResult.ListSet GetMetaData(Coordinate lineStart, Coordinate lineEnd)
	{
		return GetMetaData(lineStart, lineEnd, ClickableLayers);
	}

	public MetaDataResult.ListSet GetMetaData(Coordinate lineStart, Coordinate lineEnd, List<IClickableLayer> layers)
	{
		// Fixed tolerance around the line, in Coordinate1 base units, used by the
		// distance-from-line calculator.
		int baseUnits = 29491;
		Coordinate1 maxDistanceFromLine = new Coordinate1
		{
			BaseUnits = baseUnits
		};
		return GetMetaData(new MathUtil.DistanceFromLineCalculator(lineStart, lineEnd, maxDistanceFromLine, false), layers);
	}

	public MetaDataResult.ListSet GetMetaData(MathUtil.DistanceFromLineCalculator dfl)
	{
		return MetaDataResult.ListSet.GetMetaData(dfl, ClickableLayers);
	}

	public MetaDataResult.ListSet GetMetaData(MathUtil.DistanceFromLineCalculator dfl, List<IClickableLayer> layers)
	{
		return MetaDataResult.ListSet.GetMetaData(dfl, layers);
	}

	public MetaDataResult.ListSet GetMetaData(Coordinate point, bool enabledOnly)
	{
		return GetMetaData(point, enabledOnly, ClickableLayers);
	}

	public MetaDataResult.ListSet GetMetaData(Coordinate point, bool enabledOnly, List<IClickableLayer> layers)
	{
		return MetaDataResult.ListSet.GetMetaData(point, enabledOnly, layers);
	}

	public MetaDataResult.ListSet GetMetaData(GeoRectangle area, bool enabledOnly)
	{
		return GetMetaData(area, enabledOnly, ClickableLayers);
	}

	public MetaDataResult.ListSet GetMetaData(GeoRectangle area, bool enabledOnly, List<IClickableLayer> layers)
	{
		return MetaDataResult.ListSet.GetMetaData(area, enabledOnly, layers);
	}

	public VectorLayer GetVectorLayer(VectorLayerType layerType)
	{
		// Returns null when no layer is registered for the type.
		_allVectorLayers.TryGetValue(layerType, out var value);
		return value;
	}

	private void HaltAutoScroll()
	{
		// The delegate is copied to a local before the null check, so an unsubscribe between the
		// check and the call cannot cause a null invocation.
		System.Action endAutoScrolling = EndAutoScrolling;
		if (endAutoScrolling != null)
		{
			endAutoScrolling();
		}
	}

	/// <summary>
	/// Offers a press to markers first, then to map controls from front to back. Returns true when
	/// the press was consumed. An exception is logged and also counts as consumed, so the map does
	/// not act on the press.
	/// </summary>
	private bool HandleControlMouseDown(iMouseEventArgs e)
	{
		bool result;
		try
		{
			bool cancelWasTriggeredByMouseDown = false;
			Marker clickedMarker = MarkerLayer.GetClickedMarker(e.X, e.Y, ref cancelWasTriggeredByMouseDown);
			if (clickedMarker != null)
			{
				Log.Info("MarkerClicked(): {0}, {1}", cancelWasTriggeredByMouseDown, clickedMarker.UniqueName);
				SetMouseStateUp();
				// When the marker lookup flags a cancel, the press is reported as a right-click at
				// the marker's location.
				if (cancelWasTriggeredByMouseDown)
				{
					if (MapRightClicked != null)
					{
						MapRightClicked(clickedMarker.Location, clickedMarker, e.X, e.Y, false);
					}
				}
				else if (clickedMarker.UniqueName == "tempmarker")
				{
					MarkerLayer.RemoveMarker(clickedMarker);
				}
				else if (clickedMarker == _lastClickedNonTempMarker && Time.ApplicationTime < _expirationOfLastClickedNonTempMarker)
				{
					MarkerLayer.RemoveMarker(clickedMarker);
				}
				else
				{
					_lastClickedNonTempMarker = clickedMarker;
					_expirationOfLastClickedNonTempMarker = Time.ApplicationTime + Time.FromMilliseconds(500L);
				}
				return true;
			}
			// Any press that misses every marker resets the double-click tracking.
			_lastClickedNonTempMarker = null;
			// Walks from the end of the list, because BringMapControlToFront moves the front
			// control to the end.
			for (int i = MapControls.Count - 1; i >= 0; i += -1)
			{
				MapControl mapControl = MapControls[i];
				if (mapControl != null && mapControl.Clickable && mapControl.Visible && mapControl.IsClickArea(e.X, e.Y))
				{
					// In instrument config mode the frontmost control is skipped, so a control
					// behind it can take the press.
					if (mapControl.IsFrontMost && CurrentState.InstConfigMode)
					{
						continue;
					}
					if (CurrentState.App.AreButtonsFaded)
					{
						CurrentState.App.UnFadeButtons();
					}
					_mouseDownControl = mapControl;
					// The location at press time lets HandleControlMouseUp tell whether the
					// control was dragged while in config mode.
					_mouseDownControlLocation = mapControl.Location;
					if (Presentation.Enabled)
					{
						// OnMouseDown gets control-relative coordinates, while
						// HandleControlMouseMove and HandleControlMouseUp pass screen coordinates.
						int xWithinControl = e.X - mapControl.Location.X;
						int yWithinControl = e.Y - mapControl.Location.Y;
						mapControl.OnMouseDown(_mouseDownControl, xWithinControl, yWithinControl);
					}
					return true;
				}
			}
			result = false;
		}
		catch (Exception ex)
		{
			Log.Exceptions.Log("HandleControlMouseDown", ex);
			result = true;
		}
		return result;
	}

	/// <summary>
	/// Once a control has captured a press, every move goes to it, even outside its area.
	/// </summary>
	private bool HandleControlMouseMove(iMouseEventArgs e)
	{
		if (_mouseDownControl != null)
		{
			_mouseDownControl.OnMouseMove(_mouseDownControl, e.X, e.Y);
			return true;
		}
		return false;
	}

	/// <summary>
	/// A click fires only when the control is still pressed, the release was not cancelled, the
	/// pointer is still inside the control, the control is enabled, and it is not set to cancel.
	/// The capture is released in every case.
	/// </summary>
	private bool HandleControlMouseUp(iMouseEventArgs e)
	{
		if (_mouseDownControl != null)
		{
			if (_mouseDownControl.IsMouseDown && !e.WasCancelled)
			{
				_mouseDownControl.OnMouseUp(_mouseDownControl, e.X, e.Y);
				// The inside test uses the platform's current mouse position, not the event
				// coordinates.
				Point mousePosition = Platform.Instance.MousePosition;
				if (_mouseDownControl.IsClickArea(mousePosition.X, mousePosition.Y) && _mouseDownControl.Enabled && !_mouseDownControl.CancelNextClickOnMouseUp)
				{
					if (AviationMap.InstConfigMode && _mouseDownControl is InstrumentControl)
					{
						// A config-mode click counts only when the instrument was not moved and
						// its click window has not expired.
						if (_mouseDownControl.Location == _mouseDownControlLocation && _mouseDownControl.ClickInConfigExpiration.IsValid && Time.ApplicationTime < _mouseDownControl.ClickInConfigExpiration)
						{
							_mouseDownControl.OnClickInConfig(new Point(e.X, e.Y));
						}
					}
					else if (!_mouseDownControl.IsNextClickDisqualified && !_mouseDownControl.ClickOnMouseDown)
					{
						_mouseDownControl.OnClick("AvMapCtrlMouseUp", _mouseDownControl, e.X, e.Y);
					}
				}
			}
			_mouseDownControl = null;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Stores the directories before the design-mode return, then disposes any old rendering
	/// surface and builds the map and image manager. In update-only mode no tiles, layers or render
	/// thread are created.
	/// </summary>
	public void Initialize(BootLog bootLog, string imagesDir, string dataDir, string staticDataDir, string sectionalsDir, Weather.Controller metarController, string airplaneIconBaseFilename)
	{
		_imagesDir = imagesDir;
		_dataDir = dataDir;
		_staticDataDir = staticDataDir;
		_bootLog = bootLog;
		if (Presentation.IsDesignMode)
		{
			return;
		}
		if (_renderingSurface != null)
		{
			bootLog.Add("...Clear rendering surface");
			_renderingSurface.Dispose();
		}
		bootLog.Add("...Create ImageLayerManager");
		_map = new Map("Main", Width, Height, bootLog, true, true, _projection, false);
		ImageManager = new ImageLayerManager("AvMap", Width, Height, true, false, true);
		// Chains the new image manager to the inner map's manager.
		ImageManager.SetPreviousManager(_map.ImageManager);
		if (!Constants.IsUpdateOnlyMode)
		{
			// Strips "vfrsec/" from the sectionals path before loading tiles. Example:
			// "charts/vfrsec/" becomes "charts/".
			TilesLayerLoad(sectionalsDir.Replace("vfrsec/", ""));
			CreateVectorLayers(dataDir, metarController, airplaneIconBaseFilename);
			SetMapChanged("Initialize");
			_bootLog.Add(".Start Render Thread");
			_StartGisRenderingThread();
		}
		_bootLog.Add(".Done");
	}

	/// <summary>
	/// Debounces the drag start. It records the touch time and waits 250 ms, then proceeds only if
	/// no later call has replaced _dragRouteStartTouch. A second touch within 250 ms therefore
	/// cancels the first one.
	/// </summary>
	private void InitiateDragRouteIfNeeded(WaypointList route, Point point, Coordinate coord, int maxPixels)
	{
		_dragRouteStartTouch = Time.ApplicationTime;
		Time startTouch = _dragRouteStartTouch;
		int msec = 250;
		Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(msec), delegate
		{
			if (_dragRouteStartTouch.Milliseconds == startTouch.Milliseconds)
			{
				_InitiateDragRouteIfNeeded(route, point, coord, maxPixels);
			}
		});
	}

	/// <summary>
	/// Records the route, then hit-tests CurrentRouteWaypoints. In procedure selection mode only
	/// waypoints count, and on a miss the flight plan route is searched as well, which refreshes
	/// the MouseDownClosest fields.
	/// </summary>
	private bool _CheckIfMouseDownOnRoute(List<Waypoint> route, Point point, Coordinate coord, int maxRoutePixels, int maxWaypointPixels)
	{
		_currentRoute = route as WaypointList;
		bool isProcedureSelectionMode = IsProcedureSelectionMode;
		if (AllowDragRouteLine || isProcedureSelectionMode)
		{
			IsMouseDownOverRoute = _DetectMouseOverRoute(CurrentRouteWaypoints, coord, !isProcedureSelectionMode);
			if (!IsMouseDownOverRoute && isProcedureSelectionMode)
			{
				_DetectMouseOverRoute(CurrentState.FlightPlan.Route, coord, !isProcedureSelectionMode);
			}
		}
		else
		{
			IsMouseDownOverRoute = false;
		}
		return IsMouseDownOverRoute;
	}

	/// <summary>
	/// When the press sits exactly on a waypoint that is not a turn end point, that waypoint is
	/// dragged with index −1. Otherwise a new waypoint is created at the closest point on the leg,
	/// its altitude is shown for 5 seconds, and an insertion drag starts at that waypoint's index.
	/// The tap-hold animation starts in every case.
	/// </summary>
	private void _InitiateDragRouteIfNeeded(WaypointList route, Point point, Coordinate coord, int maxPixels)
	{
		_currentRoute = route;
		if (AllowDragRouteLine && IsMouseDownOverRoute)
		{
			if (MouseDownClosestWaypoint.Location == MouseDownClosestPointOnRoute && !MouseDownClosestWaypoint.IsTurnEndPoint)
			{
				route.Edited.OnStarted(MouseDownClosestWaypoint, -1, point);
			}
			else
			{
				Waypoint insertedWaypoint = new Waypoint(MouseDownClosestWaypoint.Route, MouseDownClosestPointOnRoute);
				Altitude actualWaypointAltitude = MouseDownClosestWaypoint.Route.GetActualWaypointAltitude(MouseDownClosestWaypoint);
				if (actualWaypointAltitude.IsValid)
				{
					CurrentState.App.MessageControl.AddMessage(5.0, MouseDownClosestPointOnRoute.ToSmallString() + " @ " + actualWaypointAltitude.ToString());
				}
				MouseDownClosestWaypoint.Route.Edited.OnStarted(insertedWaypoint, MouseDownClosestWaypoint.Index, Platform.Instance.MousePosition);
			}
			SetMapChanged("InitiateDragRouteifNeeded");
		}
		_tapHoldAnimator.StartAnimation(point.X, point.Y);
	}

	private bool _DetectMouseOverRoute(List<Waypoint> route, Coordinate coord, bool includeRouteLine)
	{
		// Clears the outputs first, so a miss does not leave results from the previous press.
		MouseDownClosestWaypoint = null;
		MouseDownClosestPointOnRoute = Coordinate.Null;
		return DetectMouseOverRoute(_map, route, coord, ref MouseDownClosestWaypoint, ref MouseDownClosestPointOnRoute, includeRouteLine, PixelCount.Standard.Value);
	}

	/// <summary>
	/// Converts the pixel threshold to feet using the approximate feet per pixel at the map center.
	/// Example: 50 ft per pixel gives pixelsPerFoot 0.02, so 1000 ft counts as 20 px. minDistanceP
	/// shrinks as closer hits are found. Legs are only tried while no waypoint has been hit.
	/// </summary>
	public static bool DetectMouseOverRoute(Map _map, List<Waypoint> route, Coordinate coord, ref Waypoint mouseDownClosestWaypoint, ref Coordinate mouseDownClosestPointOnRoute, bool includeRouteLine, int maxPixels)
	{
		double pixelsPerFoot = 1.0 / _map.ApproxDistancePerPixelX(Instance.CenterLocation, false).Feet;
		int minDistanceP = maxPixels;
		bool result = false;
		foreach (Waypoint item in route)
		{
			// The last waypoint starts no leg, but it is still tested as the "to" end of the leg
			// before it.
			if (item.NextWaypoint == null)
			{
				continue;
			}
			Waypoint waypoint = item.NextWaypoint;
			// A takeoff end point is skipped in favor of the waypoint after it as the leg's far
			// end.
			if (waypoint.IsTakeOffEndPoint && waypoint.NextWaypoint != null)
			{
				waypoint = waypoint.NextWaypoint;
			}
			Distance fromDistance = Distance.BetweenCoords(item.Location, coord);
			Distance toDistance = Distance.BetweenCoords(waypoint.Location, coord);
			int fromDistanceP = (int)(fromDistance.Feet * pixelsPerFoot);
			int toDistanceP = (int)(toDistance.Feet * pixelsPerFoot);
			// Both ends are compared only when at least one is within the current best distance.
			if (fromDistanceP <= minDistanceP || toDistanceP <= minDistanceP)
			{
				_CompareMouseOverWaypoint(fromDistanceP, item, ref minDistanceP, ref mouseDownClosestWaypoint, ref mouseDownClosestPointOnRoute, ref result);
				_CompareMouseOverWaypoint(toDistanceP, waypoint, ref minDistanceP, ref mouseDownClosestWaypoint, ref mouseDownClosestPointOnRoute, ref result);
			}
			if (!result && includeRouteLine && _FindClosestRouteLine_OnMouseDown(item, coord, pixelsPerFoot, ref mouseDownClosestWaypoint, ref mouseDownClosestPointOnRoute, ref minDistanceP))
			{
				result = true;
			}
		}
		return result;
	}

	/// <summary>
	/// Rejects anything beyond the best distance, takeoff end points, and pseudo waypoints other
	/// than direct-to insertions. Within 1 px of the best, a pseudo waypoint loses and a landing
	/// waypoint keeps its place. Example: landing at 10 px and a candidate at 9 px keeps the
	/// landing; a candidate at 8 px replaces it.
	/// </summary>
	private static void _CompareMouseOverWaypoint(int routeDistP, Waypoint wp, ref int minDistanceP, ref Waypoint mouseDownClosestWaypoint, ref Coordinate mouseDownClosestPointOnRoute, ref bool success)
	{
		if (routeDistP > minDistanceP || wp.IsTakeOffEndPoint || (wp.IsPseudoWaypoint && !wp.IsDirectToInsertion))
		{
			return;
		}
		if (routeDistP >= minDistanceP - 1)
		{
			if (wp.IsPseudoWaypoint)
			{
				return;
			}
			if (mouseDownClosestWaypoint != null && mouseDownClosestWaypoint.IsLanding)
			{
				return;
			}
		}
		minDistanceP = routeDistP;
		mouseDownClosestWaypoint = wp;
		mouseDownClosestPointOnRoute = wp.Location;
		success = true;
	}

	private static bool _FindClosestRouteLine_OnMouseDown(Waypoint startRoute, Coordinate coord, double pixelsPerFoot, ref Waypoint mouseDownClosestWaypoint, ref Coordinate mouseDownClosestPointOnRoute, ref int pixelsDist)
	{
		// Fails for the last waypoint or one without route lines, and logs the case.
		if (startRoute == null || startRoute.NextWaypoint == null || startRoute.RouteLines == null)
		{
			Log.WarnLimited("_FindClosestRouteLine_OnMouseDown() - invalid startRoute: {0}", startRoute);
			return false;
		}
		Waypoint nextWaypoint = startRoute.NextWaypoint;
		Distance legDistance = Geo.DistanceFromRoute(startRoute.Location, nextWaypoint.Location, coord);
		// Quick reject when the leg is more than twice the standard pixel count away.
		if ((int)(legDistance.Feet * pixelsPerFoot) > 2 * PixelCount.Standard.Value)
		{
			return false;
		}
		WaypointList.RouteLine routeLine = null;
		long minLineDistance = long.MaxValue;
		Coordinate closestPtOnLine = Coordinate.Null;
		int lineIndex = -1;
		int maxLinePixels = 2 * pixelsDist;
		// Keeps the route line with the smallest DFL distance whose projection falls inside the
		// line.
		foreach (WaypointList.RouteLine routeLine2 in startRoute.RouteLines)
		{
			lineIndex++;
			long lineDistance = routeLine2.DFL.FindDistanceToLine(coord);
			if (lineDistance >= minLineDistance)
			{
				continue;
			}
			Coordinate pointOnLine;
			IntegerFloats.Scalar10 positionAlongLine = routeLine2.DFL.FindNormalizedDistanceFromStartLocation(coord, out pointOnLine);
			// Projection units below 0, which lie before the start location, or above 1024 are
			// skipped.
			if (positionAlongLine._Units < 0 || positionAlongLine._Units > 1024)
			{
				continue;
			}
			minLineDistance = lineDistance;
			closestPtOnLine = pointOnLine;
			routeLine = routeLine2;
		}
		if (minLineDistance < long.MaxValue)
		{
			Distance distanceToLine = Geo.FindDistance(coord, closestPtOnLine, false);
			int linePixels = (int)(pixelsPerFoot * distanceToLine.Feet);
			// Accepts the hit when the pixel distance is at most twice the current threshold.
			if (linePixels <= maxLinePixels)
			{
				mouseDownClosestPointOnRoute = closestPtOnLine;
				mouseDownClosestWaypoint = startRoute;
				Instance.MouseDownClosestLineOnRoute = routeLine;
				// The doubled pixel distance becomes the new threshold for later legs. Example: 6
				// px gives pixelsDist 12, so the next leg accepts lines up to 24 px.
				pixelsDist = 2 * linePixels;
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Shifts the center by a pixel offset through the projection.
	/// </summary>
	public void ManualScroll(int xPixels, int yPixels)
	{
		CenterLocation = Map.Drawing.FindOffsetLatLon(CenterLocation, new Point(xPixels, yPixels), _projection);
		SetMapChanged("ManualScroll");
	}

	private void MetarLayerLoad(Weather.Controller metarController)
	{
		_bootLog.Add(".Load METAR Layer");
		WeatherLayer weatherLayer = new WeatherLayer(metarController, MainModule.Instance.AdsbDevice);
		weatherLayer.DrawFlightConditions = true;
		weatherLayer.DrawWindFlag = true;
		_AddVectorLayer(VectorLayerType.Weather, weatherLayer);
	}

	private void WindLayerLoad()
	{
		_bootLog.Add(".Load Winds Layer");
		_AddVectorLayer(VectorLayerType.WindsAloft, new Winds.Layer(Constants.WindsDir));
	}

	private void CloudLayerLoad()
	{
		_bootLog.Add(".Load Clouds Layer");
		_AddVectorLayer(VectorLayerType.Clouds, new Clouds.Layer(Constants.CloudsDir));
	}

	private void TrafficLayerLoad()
	{
		TrafficLayer controller = (MainModule.Instance.TrafficLayer = new TrafficLayer(MainModule.Instance.AdsbDevice));
		_AddVectorLayer(VectorLayerType.Traffic, controller);
	}

	private void PositionMapToPoint(string reason, Coordinate location, int x, int y)
	{
		PositionMapToPoint(reason, location, x, y, useOffset: true, _projection);
	}

	private void PositionMapToPoint(string reason, Coordinate location, int x, int y, bool useOffset)
	{
		PositionMapToPoint(reason, location, x, y, useOffset, _projection);
	}

	/// <summary>
	/// Moves the center so that location lands at screen (x, y). Example: location drawn at
	/// (300,200) with target (400,200) gives offset (100,0), so the new center is the coordinate at
	/// (w/2−100, h/2). A zero scale factor returns before projecting.
	/// </summary>
	private void PositionMapToPoint(string reason, Coordinate location, int x, int y, bool useOffset, MapProjection proj)
	{
		if (proj.CurrentScaleFactor == 0.0)
		{
			return;
		}
		int rX;
		int rY;
		proj.CoordToScreenXY_Precise(location, out rX, out rY);
		Point point = new Point(x - rX, y - rY);
		ImageLayerManager imageManager = ImageManager;
		if (point.X != 0 || point.Y != 0)
		{
			SetCenterLocation(proj.ScreenXYToCoord(imageManager.Size.Width / 2 - point.X, imageManager.Size.Height / 2 - point.Y), true, "PosMaptoPoint");
		}
	}

	private void PositionMapToPointF(string reason, Coordinate location, float x, float y)
	{
		PositionMapToPointF(reason, location, x, y, useOffset: true, _projection);
	}

	private void PositionMapToPointF(string reason, Coordinate location, float x, float y, bool useOffset)
	{
		PositionMapToPointF(reason, location, x, y, useOffset, _projection);
	}

	/// <summary>
	/// Same as the integer version, but keeps a sub-pixel target; the location itself is still
	/// projected to whole pixels.
	/// </summary>
	private void PositionMapToPointF(string reason, Coordinate location, float x, float y, bool useOffset, MapProjection proj)
	{
		if (proj.CurrentScaleFactor == 0.0)
		{
			return;
		}
		int rX;
		int rY;
		proj.CoordToScreenXY_Precise(location, out rX, out rY);
		PointF offset = new PointF(x - rX, y - rY);
		ImageLayerManager imageManager = ImageManager;
		if (offset.X != 0f || offset.Y != 0f)
		{
			SetCenterLocation(proj.ScreenXYToCoord(imageManager.Size.Width / 2 - offset.X, imageManager.Size.Height / 2 - offset.Y), true, "PosMaptoPoint");
		}
	}

	/// <summary>
	/// Removes the control under the lock and calls OnRemoved after the lock is released.
	/// </summary>
	public void RemoveMapControl(MapControl control)
	{
		lock (MapControlsLock)
		{
			MapControls.Remove(control);
		}
		control.OnRemoved();
	}

	/// <summary>
	/// Moving the control to the end makes it first in hit-testing and drawn last in instruments
	/// mode. Nothing happens when the control is absent or already last.
	/// </summary>
	public void BringMapControlToFront(MapControl control)
	{
		int index = MapControls.IndexOf(control);
		if (index >= 0 && index != MapControls.Count - 1)
		{
			lock (MapControlsLock)
			{
				MapControls.RemoveAt(index);
				MapControls.Add(control);
			}
			control.OnBringToFront();
			IsMapControlOrderDirty = true;
		}
	}

	/// <summary>
	/// Only lengthens the window. A new expiry is set, with an immediate refresh, when none is set
	/// or the current one ends within msecDuration. Example: 2000 ms left and a request for 500
	/// leaves it; a request for 3000 extends it.
	/// </summary>
	public void SetFastAutoRefresh(int msecDuration)
	{
		if (FastAutoRefreshExpiration.Milliseconds <= 0 || FastAutoRefreshExpiration.Milliseconds - Time.ApplicationTime.Milliseconds <= msecDuration)
		{
			_fastAutoRefreshExpiration = Time.ApplicationTime + Time.FromMilliseconds(msecDuration);
			_nextRefresh = Time.ApplicationTime;
		}
	}

	public void ClearFastAutoRefreshExpiration()
	{
		// Zero lets the next SetFastAutoRefresh always take effect.
		_fastAutoRefreshExpiration = Time.Zero;
	}

	private void RenderDirectInstruments(Graphics graphics)
	{
		// Returns at once when given a Graphics; the work runs only for null.
		if (graphics != null)
		{
			return;
		}
		lock (MapControlsLock)
		{
			if (!_areDirectInstrumentsShown)
			{
				return;
			}
			_lastInstrumentRenderTime = Time.ApplicationTime;
			lock (MapControlsLock)
			{
				// Instruments mode considers every control; otherwise only this frame's direct
				// list. Each visible direct-to-screen control is marked dirty so RenderIfNeeded
				// redraws it.
				foreach (MapControl control in (!IsInstrumentsMode) ? _directInstrumentsThisFrame : MapControls)
				{
					if (control.IsRenderedDirectToScreen && control.Visible)
					{
						control.IsDirty = true;
						control.RenderIfNeeded();
					}
				}
			}
		}
	}

	public void RenderInstrumentsMode()
	{
		Time applicationTime = Time.ApplicationTime;
		// Throttles rendering: nothing happens before the earliest next time, on the same master
		// timer tick as the last render, or while a render is pending.
		if (applicationTime < _earliestTimeForNextInstrumentRender || _lastMasterTimerTickCount == lorriRo.Application.Timer.MasterTimerTickCount || IsAwaitingRender)
		{
			return;
		}
		_lastMasterTimerTickCount = lorriRo.Application.Timer.MasterTimerTickCount;
		_earliestTimeForNextInstrumentRender = applicationTime + _instrumentMinRenderInterval;
		if (applicationTime >= _timeToClearScreen)
		{
			_timeToClearScreen = applicationTime + Time.FromSeconds(3);
		}
		// The queued task clears to black and draws visible controls in list order. It then draws
		// TopMostMapControl again on top unless quick draw is on, refreshes the screen and raises
		// DrawComplete.
		AddRenderTask("AvMap.InstrPanel", null, delegate
		{
			DebugTimer.StartEvent("RenderInstruments");
			ImageManager.MergedImageG.Clear(iColors.Black);
			MapControl.UpdateFlicker();
			lock (MapControlsLock)
			{
				for (int m = 0; m < MapControls.Count; m++)
				{
					MapControl m2 = MapControls[m];
					if (m2.Visible)
					{
						_RenderMapControlToScreen(m2);
					}
				}
			}
			if (TopMostMapControl != null && !QuickDrawMode)
			{
				_RenderMapControlToScreen(TopMostMapControl);
			}
			Presentation.RefreshScreen("RenderInstrumentsPanel_2");
			this.DrawComplete?.Invoke();
			DebugTimer.EndEvent("RenderInstruments");
		});
		// Both renderers are marked ready so the queued task runs.
		Map.Renderer.SetTasksReady("RenderInstrMode");
		Renderer.SetTasksReady("RenderInstrMode");
	}

	private void _RenderMapControlToScreen(MapControl mc)
	{
		if (!mc.Visible)
		{
			return;
		}
		mc.RenderIfNeeded();
		// int.MinValue guarantees the first overlay sets the paint color. After that, the shared
		// static paint changes only when alpha differs between overlays.
		int lastAlpha = int.MinValue;
		iSKCanvas screenPixels = ScreenPixels;
		foreach (ImageLayerManager.ImageLayer item in mc.Overlays)
		{
			AlphaBitmap alphaBitmap = item.AlphaBitmap;
			if (alphaBitmap == null)
			{
				continue;
			}
			int effectiveAlpha = item.EffectiveAlpha;
			if (effectiveAlpha != lastAlpha)
			{
				lastAlpha = effectiveAlpha;
				s_overlayPaint.Color = new SKColor(0, 0, 0, (byte)effectiveAlpha);
			}
			screenPixels.DrawBitmap(alphaBitmap.Bitmap, item.X, item.Y, s_overlayPaint);
		}
	}

	public void CombineAndRenderImage()
	{
		bool isMouseDown = Instance.IsMouseDown;
		// The first flag is true only while the mouse is down and no flight plan waypoint is being
		// edited.
		ImageManager.Combine(isMouseDown && CurrentState.FlightPlan.Route.Edited.Waypoint == null, _drawDirectInstr, null);
	}

	public void ExecuteAfterNextPaint(System.Action oneTimeAction)
	{
		// Adds the action to ImagePaintedOnce while holding _eventLock, so it does not race with
		// other users of that lock.
		Lock.Execute(_eventLock, "AvMap.ExecuteAfterNextPaint", delegate
		{
			ImagePaintedOnce.Add(oneTimeAction);
		}, 300);
	}
}
