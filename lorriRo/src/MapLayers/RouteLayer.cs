/*
 * Draws the current flight plan route onto the map's base image and onto a transparent overlay,
 * along with waypoint markers, labels and altitude annotations. Render picks the route to show,
 * copies its waypoints into _waypoints under the route lock, and chooses thin or thick lines from
 * the zoom level and how much of the screen the airport diagram covers. It then runs _Render
 * directly, or queues it as a GL render task. _Render draws legs first, then endpoints, then
 * altitude-change markers, and registers deferred actions that draw airway and altitude labels
 * later. Those deferred actions read _labelAreas and _airwayEndPointsRendered, which the endpoint
 * pass fills, so they depend on the endpoint pass having run earlier in the same frame. The static
 * ColorOption table supplies the route pens and is saved and restored through AllSettings as
 * pipe-separated color names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using static lorriRo.AviationMap;
using static lorriRo.Charts;
using lorriRo.Application;
using lorriRo.Forms;
using static lorriRo.NavDB;
using lorriRo.SKExtensions;
using static lorriRo.Utilities;
using static lorriRo.Map;
using Time = lorriRo.Time;

namespace lorriRo.MapLayers
{
	///<summary>
	/// This layer handles all the route rendering
	///</summary>
	public class RouteLayer : Map.VectorLayer
	{
		#region Constructor

		/// <summary>
		/// Cached fix icon, shared by every RouteLayer instance and filled on first use by
		/// s_FixIcon.
		/// </summary>
		private static SkiaSharp.SKImage _sFixIcon;

		public static SkiaSharp.SKImage s_FixIcon
		{
			get
			{
				// Loads the icon on first access. If GetFixIcon returns null, the ?? tries the
				// load again on the next access, and the icon-drawing branches that test s_FixIcon
				// for null are skipped until a load succeeds.
				return _sFixIcon ?? (_sFixIcon = NavaidLayer.GetFixIcon());
			}
		}

		#region Private constants

		/// <summary>
		/// Divisor for the number of great-circle increments per leg. Every leg gets Feet /
		/// MaxSegLengthFeet + 2 increments, so a 607600 ft leg is drawn with 607600 / 303800 + 2 =
		/// 4 increments.
		/// </summary>
		private const int MaxSegLengthFeet = 303800;

		#endregion

		#region Static fields

		/// <summary>
		/// Set only by the constructor for the Route subtype. If a second such layer is built, it
		/// replaces the first here after an error is logged.
		/// </summary>
		public static RouteLayer Instance { get; private set; }

		/// <summary>
		/// Set when a flight plan has been selected to show on response to Preview Loaded External Fpl menu option
		/// </summary>
		public static bool ShowRouteAltitudes;

		/// <summary>
		/// Chooses which route the Route property returns. It also decides whether the direct-to
		/// highlight pens are used in _RenderLines.
		/// </summary>
		public readonly AviationMap.VectorLayerType SubType;
		private static string s_OldIconFolder = Constants.ImagesDir + "Navaids/";
		#endregion
		/// <summary>
		/// Written only at the very end of a completed _RenderLines pass. It keeps its previous
		/// value when that pass aborts or returns early.
		/// </summary>
		public bool AreAnyRouteLinesShown {get; private set;}
		private double MinLabelScale = 400000;
		private bool ShowName;
		/// <summary>
		/// Snapshot of the route's waypoints taken under route.Lock in Render. Later passes compare
		/// its Count with _route.Count and give up when the live route has changed since the
		/// snapshot was taken.
		/// </summary>
		private List<Waypoint> _waypoints = new List<Waypoint>();
		/// <summary>
		/// Updated only on the quick-draw path of _Render. RenderEditedWaypoint and
		/// _DrawEditWaypointDistances read it after the frame has been drawn.
		/// </summary>
		private Waypoint _lastEditedWaypoint;
		/// <summary>
		/// When true, endpoint markers are drawn a second time onto the transparent overlay (gpxT)
		/// as well as the base image. Render sets it each frame.
		/// </summary>
		private bool _doubleStampEP;
		/// <summary>
		/// Like _doubleStampEP, but for route lines, alert segments and altitude rings. It needs
		/// _doubleStampEP plus a zoom level below 18.
		/// </summary>
		private bool _doubleStampLines;
		/// <summary>
		/// Route captured by _Render so the helper passes and the deferred label actions all work
		/// on the same list.
		/// </summary>
		private WaypointList _route;
		private iBrush _airwayBackgroundBrush = iBrush.Create(new iColor(iColors.Black, iColors.Gray_Lighter));
		private iPen _airwayBorderPen = new iPen(new iColor(iColors.White, iColors.Black));
		/// <summary>
		/// Refilled on each full render by _RenderMarkers with the points where the route levels
		/// off, starts a climb or starts a descent.
		/// </summary>
		private List<AltitudeChangeMarker> _altitudeChangeMarkers = new List<AltitudeChangeMarker>();
		/// <summary>
		/// Screen rectangles of labels already drawn in the current pass, used to push later labels
		/// away from earlier ones. _RenderEndpoints clears it at its start. Endpoint labels, airway
		/// labels and altitude labels all add to it.
		/// </summary>
		private List<Rectangle> _labelAreas = new List<Rectangle>();
		/// <summary>
		/// Waypoints on an airway, collected by _RenderEndpoints. The deferred _RenderAirwayLabels
		/// reads them and puts airway identifiers next to them.
		/// </summary>
		private List<Waypoint> _airwayEndPointsRendered = new List<Waypoint>();
		/// <summary>
		/// Toggled at most once every 400 ms in _RenderEndpoints. Several passes read it to
		/// alternate pens, which makes highlighted items blink.
		/// </summary>
		private bool _flickerHighlight;
		private Time _earliestTimeToFlicker;
		public  bool AreVisible = true;
		/// <summary>
		/// Static, so the last Render call sets it for every user of FindScreenXY. It is true when
		/// the zoom level is below 7.
		/// </summary>
		private static bool s_UsePreciseXY;
		#region Constructor

		/// <summary>
		/// IsGLEnabled is set to true here, so Render queues its drawing as a render task instead
		/// of drawing inline.
		/// </summary>
		public RouteLayer(AviationMap.VectorLayerType subType) : base(Map.VectorLayer.Type.Route)
		{
			IsGLEnabled = true;

			SubType = subType;
			// Only the main Route subtype registers itself as Instance and measures render time.
			// Other subtypes, such as RouteDirectTo, run as separate layers.
			if (subType == AviationMap.VectorLayerType.Route)
			{
				if (Instance != null)
				{
					Log.Error("RouteLayer.Constructor() - called multiple times. This class is assumed to be a singleton.");
				}

				Instance = this;
				MeasureRenderTime = true;
			}
		}

		/// <summary>
		/// Static field initializers run before this body, so ColorOptions and the default color
		/// names already exist here. s_defaultOptions becomes "Magenta|Grey|Grey", the string the
		/// AllSettings getter compares against.
		/// </summary>
		static RouteLayer()
		{
			ColorMain = GetColorOption(s_defaultColorMain);
			ColorAlt1 = GetColorOption(s_defaultColorAlt1);
			ColorAlt2 = GetColorOption(s_defaultColorAlt2);
			s_defaultOptions = s_defaultColorMain + "|" + s_defaultColorAlt1 + "|" + s_defaultColorAlt2;
		}

		#endregion

		#region Public properties

		/// <summary>
		/// Indicates if we are currently in 'editing' mode. 
		/// This is used internally to control rendering.
		/// </summary>
		public bool IsBeingEdited { get; set; }

		#endregion

		#region Private properties

		///<summary>
		/// Returns the route based on the state. When showing an approach plate, the
		/// route from the TempPlan will be used.
		///</summary>
		private WaypointList Route
		{
			get
			{
				// The main layer always shows the flight plan's route. Other subtypes show
				// TempRoute, but only while the context options are hidden. Returning null makes
				// Render draw nothing.
				if (SubType == AviationMap.VectorLayerType.Route)
				{
					return FlightPlan.Route;
				}
				else if (UI.Instance.AreContextOptionsShowing == false)
				{
					return TempRoute;
				}

				return null;
			}
		}

		#region Flight plan, etc's

		///<summary>
		/// The flight plan associated with this route
		///</summary>
		public FlightPlan FlightPlan
		{
			get
			{
				// While the plate browser is showing, the static TempPlan is used instead of the
				// current state's plan.
				return UI.Instance.IsPlateBrowserShowing == false ? CurrentState.FlightPlan : TempPlan;
			}
		}

		/// <summary>
		/// Static, so it is shared by every RouteLayer. Assignments to it are made outside the code
		/// shown here.
		/// </summary>
		public static FlightPlan TempPlan;
		public static WaypointList TempRoute;


		#endregion

		#endregion

		#endregion

		#region Private methods

		#region Draw the distance between 2 points on the map

		/// <summary>
		/// Draws a pale yellow box holding the great-circle distance and course from coord1 to
		/// coord2. The box sits on the screen segment between (x1,y1) and (x2,y2).
		/// </summary>
		private void _DrawDistance(Graphics g, Map map, int x1, int y1, Coordinate coord1, int x2, int y2, Coordinate coord2)
		{
			int dx = x2 - x1;
			int dy = y2 - y1;

			// Pixel length of the segment. Boxes are drawn only when it exceeds 150 px, or 90 px
			// in the compact layout.
			int dist = (int) Math.Sqrt(dx*dx + dy*dy);
			var minAllowedDist = Constants.IsCompactLayout ? 90 : 150;
			var interpolateThreshold = Constants.IsCompactLayout ? 120 : 200;
			if (dist > minAllowedDist) // don't show if too small - text would look crappy
			{
				Angle course = Geo.FindCourse(coord1, coord2);
				string cs = "(T)";
				if (CurrentState.Settings.MagneticBearings)
				{
					// The magnetic course is converted using coord1 as the place where variation
					// applies, and the suffix changes from (T) to (M).
					course = Geo.ConvertTrueToMagnetic(course, coord1);
					cs = "(M)";
				}
				// Weights the box position between the two points. For a non-compact layout with
				// dist 200, scaleFactor is 0.3 and the weights are 0.3/1.3 on point 1 and 1/1.3 on
				// point 2, so the box sits near point 2. At 340 px the two weights are equal, and
				// longer segments push the box toward point 1. In the compact layout the midpoint
				// falls at 204 px.
				float scaleFactor = -0.7f + dist/(float)interpolateThreshold;
				var scaleFactorSum = 1.0f + scaleFactor;
				var multFactor = 1.0f / scaleFactorSum;
				int screenX = (int) ((x1*scaleFactor + x2) * multFactor);
				int screenY = (int) ((y1*scaleFactor + y2) * multFactor);
				iFont font = iFonts.Tahoma18Bold;
				var dist2 = coord1.FindDistance(coord2);
				string txt = ( dist2.ToString() + "\n" + course.Degrees360 + "°" + cs);
				Size siz = font.MeasureText(txt);
				// The interpolated point becomes the centre of the box, not its top-left corner.
				screenX -= siz.Width/2;
				screenY -= siz.Height / 2;
				Rectangle r = new Rectangle(screenX, screenY, siz.Width + 6, siz.Height + 5);
				g.FillRectangle(iBrushes.Yellow_Pale, r);
				g.DrawRectangle(AviationMap.MeasureTool.TextBoxOutline, r);
				// Nudges the text inside the padded rectangle. The padding is 6 px wider and 5 px
				// taller than the measured text.
				r.X += -1;
				r.Y += +2;
				iFont.Drawing.DrawText(txt, font, g.Canvas, iColors.Black, r, true, 1f);
			}
		}

		#endregion

		#region Draw the distance between a waypoint and its next and previous waypoint

		/// <summary>
		/// Labels both legs that touch the last edited waypoint. Each leg is passed in travel
		/// order, so both courses read in the direction of flight.
		/// </summary>
		private void _DrawEditWaypointDistances(Graphics g)
		{
			Waypoint wpt = _lastEditedWaypoint;
			if (wpt != null)
			{
				Map map = CurrentState.AviationMap._map;
				int x1, y1;
				map.Projection.CoordToScreenXY_Precise(wpt.Location, out x1, out y1);
				if (wpt.NextWaypoint != null)
				{
					int x2, y2;
					map.Projection.CoordToScreenXY_Precise(wpt.NextWaypoint.Location, out x2, out y2);
					_DrawDistance(g, map, x1, y1, wpt.Location, x2, y2, wpt.NextWaypoint.Location);

				}
				if (wpt.PreviousWaypoint != null)
				{
					int x2, y2;
					map.Projection.CoordToScreenXY_Precise(wpt.PreviousWaypoint.Location, out x2, out y2);
					// The previous waypoint is passed as the first point so the course is measured
					// from it to the edited waypoint.
					_DrawDistance(g, map, x1, y1, wpt.PreviousWaypoint.Location, x2, y2, wpt.Location);
				}
			}
		}

		#endregion

		private iFont[] _labelFonts = new iFont[] { iFonts.Tahoma16Bold, iFonts.Tahoma18Bold, iFonts.Tahoma20Bold, iFonts.Tahoma22Bold, iFonts.Tahoma24Bold};
		#endregion
		private Map _lastMap;
		private static iColor _waypointCircle = new iColor(iColors.Black, iColors.Gray_Lighter);

		#region Shared resources for rendering Route

		private static iBrush _waypointCircleBrush = iBrush.Create(_waypointCircle);
		private static iBrush _waypointCircleBrushProc = iBrush.Create(new iColor(iColors.Blue_Dark, iColors.Blue_Darker));
		private static iBrush _waypointCircleBrushTurn = iBrush.Create(new iColor(iColors.Green_Light, iColors.Green));

		private static iPen _waypointCirclePen = new iPen(_waypointCircle, 2, false);
		private static iPen _waypointCirclePen2 = new iPen(_waypointCircle, 3, false);
		private static iPen _waypointCirclePen3 = new iPen(_waypointCircle, 5, false);


		#endregion


		#region Public virtual methods

		///<summary>
		/// Draws the route
		///</summary>
		///<param name="map"></param>
		public override void Render(Map map)
		{
			// If this plate has not yet been converted to a latlon-based chart, don't render the route
			if (AviationMap.Instance.IsNonGeorefPlatesMode)
			{
				// Plates that are not georeferenced have no lat/lon mapping, so route coordinates
				// cannot be placed on them.
				var activeLayer = Controller.ActiveLayer;
				if (activeLayer == null || activeLayer.CurrentChart == null || !activeLayer.CurrentChart.HasGeorefInfo)
				{
					return;
				}
			}

			WaypointList route = Route;
			if (route == null)
			{
				return;
			}

			// Overlay copies are used only at zoom 21 or below in vector mode. Lines additionally
			// need zoom below 18.
			_doubleStampEP = map.MapInfo.ZoomLevel <= 21 && AviationMap.Instance.MapModeType == AviationMap.ModeType.Vector; // otherwise endpoint highlight is not very visible
			_doubleStampLines = _doubleStampEP && map.MapInfo.ZoomLevel < 18;
			_waypoints.Clear();
			// The route can change on another thread, so it is copied under its lock. Every later
			// pass iterates this copy.
			lock (route.Lock)
			{
				_waypoints.AddRange(route);
			}

			if (_waypoints.Count > 0)
			{
				// The shared static pens are reloaded from ColorMain on every frame, so a change
				// made through SetOption or AllSettings shows on the next render.
				RoutePen = ColorMain.MainPen;
				RoutePenThin = ColorMain.ThinPenDark;
				RoutePenThin2 = ColorMain.ThinPen;

				s_UsePreciseXY = map.MapInfo.ZoomLevel < 7;

				// Fraction of the screen covered by the airport diagram. Large values make the
				// route switch to thin lines, so it does not hide the diagram.
				var screenCoverage = CurrentState.App.GetScreenCoverageOfAirportDiagram();
				float screenCoverageThreshold;
				if (AviationMap.Instance.MapModeType == AviationMap.ModeType.NonGeorefPlates)
				{
					screenCoverageThreshold = UI.Instance.IsPlateBrowserShowing ? 0.6f : 0.42f;
				}
				else
				{
					screenCoverageThreshold = UI.Instance.IsPlateBrowserShowing ? 0.6f : 0.42f;
				}

				float maxScreenCoverageThresh = Constants.IsCompactLayout ? 1f : 0.7f;
				// In vector mode thick lines stop at zoom 2. Other modes allow them up to zoom 7.
				var minZoomForThickLines = AviationMap.Instance.MapModeType == AviationMap.ModeType.Vector ? 2 : 7;

				bool renderWide;
				bool isThin;
				// On non-georeferenced plates the coverage test alone decides. The threshold is
				// 0.6 while the plate browser is open and 0.42 otherwise.
				if (AviationMap.Instance.MapModeType == AviationMap.ModeType.NonGeorefPlates && screenCoverage > screenCoverageThreshold)
				{
					renderWide = true;
				}
				else
				{
					// Elsewhere, thin lines are chosen at low zoom. They are also chosen when the
					// diagram covers more than the maximum threshold, unless a waypoint is
					// selected while the context options are showing.
					renderWide = 
						map.MapInfo.ZoomLevel <= minZoomForThickLines 
						|| 
						(screenCoverage > maxScreenCoverageThresh && (route.SelectedWaypoint == null || !UI.Instance.AreContextOptionsShowing));
				}
				// The wide-view condition above is exactly what selects thin lines.
				isThin = renderWide;

				// This changes the shared outline pen, which is later used for every thin leg.
				RoutePenThinOutline.Width = Constants.IsCompactLayout ? 3 : 4;

				// With the context menu open on the route line, lines stay thick so the selected
				// procedure path can be seen.
				if (isThin && UI.Instance.AreContextOptionsShowing && ContextOptionsForm.IsOnRouteLine)
				{
					isThin = false;
				}

				// Two drawing targets are used: the opaque base image, and a transparent overlay
				// that double-stamped items are also drawn onto.
				var gpx = new Map.Drawing.BitmapGraphics("BaseImg", map.ImageManager.BaseImageG, map.ImageManager.Size);
				var gpxT = new Map.Drawing.BitmapGraphics("TransImg", map.TransOverlayG, map.ImageManager.Size);
				if (IsGLEnabled)
				{
					// The lambda captures this frame's map, route, surfaces and isThin flag, so
					// the queued task draws with the values decided here.
					AddRenderTask("Route", null, ()=>_Render(map, route, gpx, gpxT, isThin));
				}
				else
				{
					_Render(map, route, gpx, gpxT, isThin);
				}
			}
		}

		private void _Render(Map map, WaypointList route, Map.Drawing.BitmapGraphics gpx,
			Map.Drawing.BitmapGraphics gpxT, bool isThin)
		{
			if (route == null)
			{
				return;
			}

			// Stored for the helper passes and for the deferred label actions, which run after
			// _Render returns.
			_route = route;

			var editedWaypoint = route.Edited.Waypoint;

			IReferencePoint heldFix;

			// Quick-draw mode draws only the legs and small plain circles. It skips endpoint
			// styling, markers and labels, and it tracks the edited waypoint for
			// RenderEditedWaypoint.
			if (map.QuickDrawMode)
			{
				lock (_route.Lock)
				{
					if (_RenderLines(map, gpx, isThin, gpxT))
					{
						// While a waypoint is being edited, the circles turn magenta. penOutline
						// then works only as a flag that makes the loop skip the edited waypoint.
						iPen pen = editedWaypoint == null ? iPens.Black_Width2 : iPens.Magenta_Width3;
						iPen penOutline = editedWaypoint != null ? iPens.Red_Width5 : null;
						// Circle radius in pixels: 5 when the layout is enlarged, 3 otherwise.
						var twisted = iFonts.IsLayoutEnlarged ? 5 : 3;
						foreach (Waypoint wpt in _waypoints)
						{
							if (!wpt.IsNonProceduralPseudoWaypoint)
							{
								FindScreenXY(map, wpt.Location);

								// When nothing is being edited every waypoint gets a circle. While
								// editing, the edited waypoint is skipped, because
								// RenderEditedWaypoint draws crosshairs there.
								if (penOutline == null || wpt != editedWaypoint)
								{
									DrawEllipse(gpx, pen, FindScreenXY(map, wpt.Location), twisted);
								}
							}
						}
					}

					_lastEditedWaypoint = editedWaypoint;
				}
			}
			else
			{
				lock (_route.Lock)
				{
					// The && chain stops at the first pass that returns false. Endpoints are drawn
					// only after the lines finish, and markers only after both.
					if (_RenderLines(map, gpx, isThin, gpxT) && _RenderEndpoints(map, gpx, isThin, gpxT))
					{
						_RenderMarkers(map, gpx, isThin);

						if (isThin == false && _airwayEndPointsRendered.Count > 0)
						{
							// Airway labels are drawn later through the map's deferred action so
							// they land on top of the route. They are queued only for thick lines,
							// and only when the endpoint pass found airway waypoints.
							map.DeferredDrawAction += _RenderAirwayLabels;
						}
					}
				}
			}

			// The missed-approach fix gets a 15 px orange ring on both surfaces, on every render
			// path.
			heldFix = CurrentState.App.MissedFix;
			if (heldFix != null)
			{
				int fixX, fixY;
				map.Projection.CoordToScreenXY(heldFix.Location, out fixX, out fixY);
				// The highlighted look, a thicker ring plus a red overlay ring and a centre dot,
				// appears only on thick, non-quick renders, and only during the on phase of the
				// flicker.
				var isPlainFix = isThin || !_flickerHighlight || map.QuickDrawMode;
				iPen fixPen = isPlainFix ? iPens.Orange : iPens.Orange_Width2;
				gpx.DrawEllipse(fixPen, fixX - 8, fixY - 8, 15, 15);
				if (gpxT.Graphics != null)
				{
					gpxT.DrawEllipse(fixPen, fixX - 8, fixY - 8, 15, 15);
					if (!isPlainFix)
					{
						gpxT.DrawEllipse(iPens.Red_Darker_Width4, fixX - 8, fixY - 8, 15, 15);
					}
				}

				if (!isPlainFix)
				{
					gpx.DrawEllipse(fixPen, fixX - 1, fixY - 1, 2, 2);
					if (gpxT.Graphics != null)
					{
						gpxT.DrawEllipse(fixPen, fixX - 1, fixY - 1, 2, 2);
					}
				}
			}
		}

		/// <summary>
		/// Draws the active turn geometry: a green circle round the turn waypoint through the turn
		/// start, and a blue circle round the arc point through the same start.
		/// </summary>
		private void _RenderTestTurnCircles(Map map, Map.Drawing.BitmapGraphics gpx)
		{
			if (FlightPhaseManager.Instance.ActiveTurnWaypoint_Location != Coordinate.Null)
			{
				var center = FindScreenXY(map, FlightPhaseManager.Instance.ActiveTurnWaypoint_Location);
				var start = FindScreenXY(map, FlightPhaseManager.Instance.ActiveTurn_StartLocation);
				var radius = MathUtil.DistanceBetweenPoints(center, start);
				DrawEllipse(gpx, iPens.Green_Brighter_Width2, center, radius);
				DrawEllipse(gpx, iPens.Green_Brighter_Width2, start, 3);

				var arcPoint = FindScreenXY(map, FlightPhaseManager.Instance.ActiveTurn_ArcPoint);
				var arcRadius = MathUtil.DistanceBetweenPoints(arcPoint, start);
				DrawEllipse(gpx, iPens.Blue_Width2, arcPoint, arcRadius);
				DrawEllipse(gpx, iPens.Blue_Width2, arcPoint, 3);
			}
		}
		#endregion

		#region Scratch

		/// <summary>
		/// Finds a screen point spacing away from startWP along bearingToEndWP. It fails when both
		/// waypoints are not on the same airway, or when the point falls within 150 px of any
		/// screen edge.
		/// </summary>
		private bool _FindScreenLocationToWaypoint(Map map, Waypoint startWP, Angle bearingToEndWP, Waypoint endWP,
			Distance wpDist, Distance spacing, ref Point screenLoc, bool aggressive)
		{
			// In non-aggressive mode the leg must be at least three spacings long. With a 70 px
			// spacing, that means legs shorter than about 210 px of ground distance get no label.
			var minLenToTest = aggressive ? 0 : spacing.Feet * 3;

			if (wpDist.Feet < minLenToTest)
			{
				return false;
			}

			if (endWP.AirwayOwner != startWP.AirwayOwner)
			{
				return false;
			}

			var c = Geo.FindCoordinateAtDistanceAndBearing(startWP.Location, spacing, bearingToEndWP);

			int x, y;
			map.Projection.CoordToScreenXY(c, out x, out y);
			if (x < 150 || y < 150 || x > Constants.Width - 150 || y > Constants.Height - 150)
			{
				return false;
			}

			screenLoc = new Point(x, y);
			return true;
		}

		/// <summary>
		/// Deferred action that writes airway identifiers beside the airway endpoints gathered
		/// during the endpoint pass. Each label goes on both the base image and the overlay.
		/// </summary>
		private void _RenderAirwayLabels()
		{
			var map = Map.Instance;
			// Labels are skipped entirely at zoom 23 and above.
			if (map.MapInfo.ZoomLevel >= 23)
			{
				return;
			}

			var bg = map.ImageManager.BaseImageG;
			var og = map.TransOverlayG;
			var bc = bg.Canvas;
			var oc = og.Canvas;

			// Converts 70 px and 90 px into ground distances at the map centre, so the offsets
			// keep the same pixel size at any zoom.
			var normalPrefDist = NavDB.Find.ConvertPixelsToDist(map.MapInfo.CenterLocation, new PixelCount(70));
			var selectedPrefDist = NavDB.Find.ConvertPixelsToDist(map.MapInfo.CenterLocation, new PixelCount(90));

			Point pt = new Point();
			Waypoint lastRelevantWypt = null;

			String5 lastAirwayID = new String5();
			foreach (var curPt in _airwayEndPointsRendered)
			{
				var found = false;
				// The first endpoint of a new airway uses the 70 px offset in aggressive mode, so
				// a leg of any length qualifies. Further endpoints of the same airway use 90 px
				// and need a long enough leg, which thins out repeated labels.
				var prefDist = (curPt.AirwayOwner.ID.EncodedValue == lastAirwayID.EncodedValue) ? selectedPrefDist : normalPrefDist;
				var aggressive = curPt.AirwayOwner.ID.EncodedValue != lastAirwayID.EncodedValue;
				var nextPt = curPt.NextRealWaypoint;
				if (nextPt != null)
				{
					// The first attempt places the label along the outbound leg toward the next
					// real waypoint.
					if (nextPt.BearingFromPreviousWaypoint.HasValue)
					{
						found = _FindScreenLocationToWaypoint(map, curPt, nextPt.BearingFromPreviousWaypoint.Value, nextPt, nextPt.DistanceFromPreviousWaypoint, prefDist, ref pt, aggressive);
						if (found)
						{
							lastRelevantWypt = curPt;
						}
					}
				}

				if (!found)
				{
					var refPt = curPt.PreviousRealWaypoint;
					if (refPt != null)
					{
						// Falls back to the inbound leg. The leg is skipped when its far end was
						// already labelled as an outbound leg, so the same leg is not labelled
						// from both ends.
						if (curPt.BearingFromPreviousWaypoint.HasValue && refPt != lastRelevantWypt)
						{
							// bearingToRefPt is built from the inbound leg's bearing by adding a
							// fixed amount in Angle base units. It is then used to step from curPt
							// toward refPt.
							var bearingToRefPt = Angle.FromBaseUnits(curPt.BearingFromPreviousWaypoint.Value.BaseUnits + 360 * 8);
							found = _FindScreenLocationToWaypoint(map, curPt, bearingToRefPt, refPt, curPt.DistanceFromPreviousWaypoint, prefDist, ref pt, aggressive);
						}
					}
				}

				if (found)
				{
					var color = map.IsNightMode ? iColors.Black : iColors.White;
					var fnt = iFonts.IsLayoutEnlarged ? iFonts.Tahoma18Bold : iFonts.Tahoma16Bold;
					var txt = (string)curPt.AirwayOwner.ID;

					var size = fnt.MeasureText(txt, 9999);
					// Centres the text on the chosen point. The shift by one bit halves the width
					// and the height.
					var x = pt.X - (size.Width >> 1);
					var y = pt.Y - (size.Height >> 1);
					var r = new Rectangle(x-3, y+2, size.Width + 6, size.Height - 4);
					found = false;
					var iter = 1;
					// Up to two moves. On each overlap the label jumps above or below the
					// rectangle it hit, choosing the side nearer its own point, while x stays the
					// same. After the loop, the label is drawn wherever it ended up.
					while (!found && iter <= 2)
					{
						found = true;
						foreach (var curLabelRect in _labelAreas)
						{
							if (curLabelRect.IntersectsWith(r))
							{
								iter++;
								found = false;

								var curLabelRectMidY = curLabelRect.Y + (curLabelRect.Height >> 1);
								y = pt.Y < curLabelRectMidY ? curLabelRect.Top - 6 - r.Height : curLabelRect.Bottom + 6;
								r = new Rectangle(x-2, y+3, size.Width + 4, size.Height - 6);
								break;
							}
						}
					}

					// Remembering the last airway is what makes the next endpoint of the same
					// airway use the wider, non-aggressive spacing.
					lastAirwayID = curPt.AirwayOwner.ID;

					_labelAreas.Add(r);
					bg.FillRectangle(_airwayBackgroundBrush, r);
					og.FillRectangle(_airwayBackgroundBrush, r);
					bg.DrawRectangle(_airwayBorderPen, r);
					og.DrawRectangle(_airwayBorderPen, r);
					iFont.Drawing.DrawText(txt, fnt, bc, color, x, y);
					iFont.Drawing.DrawText(txt, fnt, oc, color, x, y);
				}
			}
		}

		#endregion

		#region Draw an ellipse (used to mark location of waypoint)

		/// <summary>
		/// The box is 1 + 2 × radius wide so the ellipse is centred on the pixel. For radius 3 it
		/// is 7 px wide, starting at center - 3.
		/// </summary>
		private static void DrawEllipse(Map.Drawing.BitmapGraphics gpx, iPen pen, Point center, int radius)
		{
			int wid = 1 + radius * 2;
			gpx.DrawEllipse(pen, center.X - radius, center.Y - radius, wid, wid);
		}

		#endregion

		/// <summary>
		/// Uses the precise projection only when the last Render found zoom below 7. Every marker
		/// and label position in this layer goes through here.
		/// </summary>
		private static Point FindScreenXY(Map map, Coordinate coord)
		{
			int x, y;
			if (s_UsePreciseXY)
			{
				map.Projection.CoordToScreenXY_Precise(coord, out x, out y);
			}
			else
			{
				map.Projection.CoordToScreenXY(coord, out x, out y);
			}

			return new Point(x, y);
		}

		#region Render the edited Waypoint
		/// <summary>
		/// Draws the rubber-band polyline previous → edited → next with an outline under a lime
		/// pen. While the mouse is down over the route, it adds crosshairs and distance boxes. It
		/// relies on _lastMap and _lastEditedWaypoint from the last quick-draw render.
		/// </summary>
		public void RenderEditedWaypoint(Graphics g)
		{
			if (g == null || _lastMap == null || Route == null || _lastEditedWaypoint == null)
			{
				return;
			}

			try
			{
				var prj = _lastMap.Projection;
				var wp = _lastEditedWaypoint;
				var list = new List<Point>(3);

				_AddScreenPoint(list, wp.PreviousRealWaypoint, prj);
				_AddScreenPoint(list, wp, prj);
				_AddScreenPoint(list, wp.NextRealWaypoint, prj);

				// Only the edited waypoint was found, because it has no real neighbours, so there
				// is no line to draw.
				if (list.Count < 2)
				{
					return;
				}

				Point[] p = list.ToArray();

				g.DrawLines(EditingPenOutline, p, false);
				g.DrawLines(EditingPen, p, false);

				if (AviationMap.Instance.IsMouseDownOverRoute)
				{
					RenderCrossHairs(g, 12, _lastMap);

					_DrawEditWaypointDistances(g);
				}
			}
			catch (Exception exc)
			{
				// Failures are logged with a limit and otherwise swallowed, so a bad edit state
				// does not stop the paint.
				Log.ErrorLimited("RenderEditedWaypoint() - failed: {0}, {1}", Route.Edited.Waypoint, exc);
			}

			// Marks the image dirty now and again on the next tick, so the editing overlay keeps
			// being redrawn while the user drags. This is reached after success or a caught
			// exception, but not after the early returns above.
			AviationMap.Instance.ImageManager.SetDirty("RouteEditing");
			Platform.Instance.ExecuteOnNextTick(
				delegate() { AviationMap.Instance.ImageManager.SetDirty("RouteEditing"); }
				);
		}

		/// <summary>
		/// Crosshair arms run from 2 × radius to 8 × radius out from the edited waypoint. With
		/// radius 12 that is 24 px to 96 px. They are drawn in red, then gray arms 2 px shorter are
		/// drawn on top, followed by rings and a centre dot.
		/// </summary>
		private void RenderCrossHairs(Graphics solidG, int radius, Map map)
		{
			// Render cross-hairs around editing waypoint
			iPen red = iPens.Red_Width5;
			var gray = CurrentState.IsNightMode ? iPens.Lighter2Gray : iPens.Black;

			if (Route.Edited.Waypoint == null)
			{
				return;
			}

			// Uses the live edited waypoint, not the cached _lastEditedWaypoint.
			Point screenLocation = FindScreenXY(map, Route.Edited.Waypoint.Location);

			int spaceRadius = radius * 2,
				lineRadius = radius * 8;

			SkiaSharp.SKPath path;
			using (path = new SkiaSharp.SKPath())
			{
				path.MoveTo(screenLocation.X - lineRadius, screenLocation.Y);
				path.LineTo(screenLocation.X - spaceRadius, screenLocation.Y);

				path.MoveTo(screenLocation.X + spaceRadius, screenLocation.Y);
				path.LineTo(screenLocation.X + lineRadius, screenLocation.Y);

				path.MoveTo(screenLocation.X, screenLocation.Y - lineRadius);
				path.LineTo(screenLocation.X, screenLocation.Y - spaceRadius);

				path.MoveTo(screenLocation.X, screenLocation.Y + spaceRadius);
				path.LineTo(screenLocation.X, screenLocation.Y + lineRadius);

				solidG._sgraphics.DrawPath(path, red);

				lineRadius = lineRadius - 2;
				path.Reset();
				path.MoveTo(screenLocation.X - lineRadius, screenLocation.Y);
				path.LineTo(screenLocation.X - spaceRadius, screenLocation.Y);

				path.MoveTo(screenLocation.X + spaceRadius, screenLocation.Y);
				path.LineTo(screenLocation.X + lineRadius, screenLocation.Y);

				path.MoveTo(screenLocation.X, screenLocation.Y - lineRadius);
				path.LineTo(screenLocation.X, screenLocation.Y - spaceRadius);

				path.MoveTo(screenLocation.X, screenLocation.Y + spaceRadius);
				path.LineTo(screenLocation.X, screenLocation.Y + lineRadius);

				solidG._sgraphics.DrawPath(path, gray);
			}

			// The ring diameter is 1 + 4 × radius, so it encloses the gap between the arms. For
			// radius 12 it is 49 px.
			int diameter = 1 + spaceRadius*2;

			solidG.DrawEllipse(red, screenLocation.X - spaceRadius, screenLocation.Y - spaceRadius, diameter, diameter);
			solidG.DrawEllipse(gray, screenLocation.X - spaceRadius, screenLocation.Y - spaceRadius, diameter, diameter);

			// Fill center circle
			int wid;
			int hgt;
			// A 10 px outline dot is filled first, then a 6 px coloured dot on top of it.
			wid = hgt = 5;
			int fillDiameter = wid*2;
			solidG.FillEllipse(EditingPenDotOutline, screenLocation.X - wid, screenLocation.Y - hgt, fillDiameter,
							   fillDiameter);

			wid = hgt = 3;
			fillDiameter = 6;
			solidG.FillEllipse(EditingPenDot, screenLocation.X - wid, screenLocation.Y - hgt, fillDiameter, fillDiameter);
		}

		/// <summary>
		/// Null neighbours are skipped, so the list ends up with one, two or three points.
		/// </summary>
		private void _AddScreenPoint(List<Point> points, Waypoint wp, MapProjection prj)
		{
			if (wp == null)
			{
				return;
			}
			int x, y;
			prj.CoordToScreenXY_Precise(wp.Location, out x, out y);
			Point p = new Point(x, y);
			points.Add(p);
		}

		#endregion

		/// <summary>
		/// Forwards any route list change as a layer change.
		/// </summary>
		private void Route_RoutesChanged(object sender, ListChangedEventArgs e)
		{
			OnLayerChanged(this);
		}

		#region Settings

		public static string AllSettings
		{
			get
			{
				// Produces "Main|Alt1|Alt2" color names. Returns null when the result equals the
				// defaults, so only non-default choices are stored.
				var ret = ColorMain?.ToString() + "|" + ColorAlt1?.ToString() + "|" + ColorAlt2?.ToString();
				return ret == s_defaultOptions ? null : ret;
			}
			set
			{
				// A null or empty value leaves the current colors unchanged.
				if (!string.IsNullOrEmpty(value))
				{
					try
					{
						// Each part is resolved by GetColorOption, so an unknown name becomes the
						// first option. A value with fewer than three parts throws after the
						// earlier parts are already assigned, and the exception is logged as a
						// warning.
						var parts = value.Split('|');
						ColorMain = GetColorOption(parts[0]);
						ColorAlt1 = GetColorOption(parts[1]);
						ColorAlt2 = GetColorOption(parts[2]);
						return;
					}
					catch (Exception e)
					{
						Log.Warn("RouteLayer.AllSettings - invalid value: {0}, {1}", value, e.Message);
					}
				}

				value = s_defaultOptions;
			}
		}

		/// <summary>
		/// Any type string other than the two alternates maps to the main color.
		/// </summary>
		internal static ColorOption GetOption(string type)
		{
			switch (type)
			{
				case "Alternate #1":
					return ColorAlt1;
				case "Alternate #2":
					return ColorAlt2;
				default:
					return ColorMain;
			}
		}

		internal static void SetOption(string type, string colorName)
		{
			var opt = GetColorOption(colorName);
			switch (type)
			{
				case "Alternate #1":
					ColorAlt1 = opt;
					break;
				case "Alternate #2":
					ColorAlt2 = opt;
					break;
				default:
					ColorMain = opt;
					break;
			}
		}

		/// <summary>
		/// Exact, case-sensitive name match. The fallback is ColorOptions[0], "Magenta".
		/// </summary>
		private static ColorOption GetColorOption(string colorName)
		{
			foreach (var opt in ColorOptions)
			{
				if (opt.Name == colorName)
				{
					return opt;
				}
			}

			return ColorOptions[0];
		}

		/// <summary>
		/// Matches the length of _labelFonts. Label tiers are clamped to 0..FONTCOUNT-2, and the
		/// enlarged layout adds one, so the index stays within 0..4.
		/// </summary>
		private const int FONTCOUNT = 5;
		private static string s_defaultColorMain = "Magenta";
		private static string s_defaultColorAlt1 = "Grey";
		private static string s_defaultColorAlt2 = "Grey";
		private static string s_defaultOptions;


		/// <summary>
		/// Used as the outline of altitude labels for the selected waypoint while the map-altitude
		/// setting mode is on.
		/// </summary>
		public static iColor s_SelectedFontColor = new iColor(iColors.Red_Darkest, iColors.Red_Paler);
		public static iColor s_SelectedFontOutlineColor = new iColor(iColors.White, iColors.Gray_Dark);
		#endregion

		#region Penache

		/// <summary>
		/// Its initial value lasts only until the first Render, which replaces it with
		/// ColorMain.MainPen. RoutePenThin and RoutePenThin2 are replaced the same way.
		/// </summary>
		internal static iPen RoutePen = new iPen(new iColor(iColors.Magenta, iColors.Purple_Light), 3, false);

		/// <summary>
		/// Thin pen for quick-draw mode when the flicker highlight is off.
		/// </summary>
		internal static iPen QuickPenThin = new iPen(new iColor(iColor.FromArgb(200, 0, 200, 255), iColor.FromArgb(140, 0, 140, 255)), 1, false);
		internal static iPen RoutePenThin = new iPen(new iColor(iColor.FromArgb(200, 0, 200, 255), iColor.FromArgb(140, 0, 140, 255)), 2, false);

		internal static iPen RoutePenThin2 = new iPen(new iColor(iColors.Magenta, iColors.Purple_Light), 2, false);

		/// <summary>
		/// Its Width is overwritten in Render: 3 in the compact layout, 4 otherwise.
		/// </summary>
		internal static iPen RoutePenThinOutline = new iPen(new iColor(iColors.Black, iColors.Gray_Light), 4, false);
		internal static iPen RoutePenOutline = new iPen(new iColor(iColors.Black, iColors.Gray_Light), 8, false);

		internal static iPen RoutePenTemp = iPens.HighlightedObject;
		internal static iPen RoutePenOutlineTemp = iPens.HighlightedObjectOutline;
		internal static iPen AlertPen = iPens.Red_Width6;
		/// <summary>
		/// Outline drawn under AlertPen on legs and sub-segments with elevation or boost alerts.
		/// </summary>
		internal static iPen AlertPenOutline = new iPen(new iColor(iColors.Black, iColors.Gray), 10, false);
		internal static iPen MinorAlertPen = iPens.Yellow_Width4;
		internal static iPen MinorAlertPenOutline = new iPen(new iColor(iColors.Black, iColors.Gray), 8, false);

		internal static iPen PreviewPen = new iPen(new iColor(iColors.Gray_Lighter2, iColors.Gray_Dark), 4, false);
		internal static iPen PreviewPenLoaded = new iPen(new iColor(iColors.Green_Brighter3, iColors.Green_Brighter0), 4, false);
		/// <summary>
		/// Wide magenta pen for approach legs. ApproachPen is then drawn over it as a lighter
		/// centre line.
		/// </summary>
		internal static iPen ApproachWidePen = new iPen(new iColor(iColors.Magenta, iColors.Purple_Light), 6, false);
		internal static iPen ApproachPen = new iPen(new iColor(Color.FromArgb(255, 212, 255), Color.FromArgb(192, 144, 192)), 3, false);
		/// <summary>
		/// Gray pen for legs whose waypoint has a dynamic location.
		/// </summary>
		internal static iPen DynamicProcPen = new iPen(new iColor(iColors.Gray_Light, iColors.Gray_Dim), 4, false);

		// Editing: lime-green with grey outline
		internal static iPen EditingPen = new iPen(new iColor(iColors.Green_Brighter3, iColors.Green_Brighter1), 6, false);
		/// <summary>
		/// Drawn under EditingPen so the rubber-band line stands out on any background.
		/// </summary>
		internal static iPen EditingPenOutline = new iPen(new iColor(iColors.Black, iColors.Gray_Light), 10, false);
		// Editing dot = magenta
		internal static iBrush EditingPenDot = iBrush.Create(new iColor(iColors.Magenta_Dark, iColors.Purple_Light));
		internal static iBrush EditingPenDotOutline = iBrush.Create(new iColor(iColors.Black, iColors.Gray_Light));

		#endregion

		#region Alternate route display modes

		/// <summary>
		/// One selectable route color, with day and night variants. Each option has a 3 px main
		/// pen, a 2 px thin pen and a darker 2 px thin pen.
		/// </summary>
		internal class ColorOption
		{
			public string Name;
			public iPen MainPen;
			public iPen ThinPen;
			public iPen ThinPenDark;

			public ColorOption(string name, Color dayColor, Color nightColor)
			{
				Name = name;
				iColor col = new iColor(dayColor, nightColor);

				MainPen = new iPen(col, 3, false);
				ThinPen = new iPen(col, 2, false);

				// The darkened pen is what Render assigns to RoutePenThin, the default thin line.
				iColor col2 = new iColor(_DarkenColor(dayColor), _DarkenColor(nightColor));
				ThinPenDark = new iPen(col2, 2, false);
			}

			private Color _DarkenColor(Color color)
			{
				// Scales each channel to three quarters: 255 × 3 >> 2 = 191. The three-argument
				// FromArgb always returns a fully opaque color, so any alpha in the source is
				// dropped.
				return Color.FromArgb(color.R * 3 >> 2, color.G * 3 >> 2, color.B * 3 >> 2); // by making closer to black, highlight colors (cyan, purple) are more distinctive
			}

			public override string ToString()
			{
				return Name;
			}
		}

		internal static ColorOption ColorMain;

		internal static ColorOption ColorAlt1;

		internal static ColorOption ColorAlt2;

		/// <summary>
		/// Index 0 is the fallback for unknown names. The Name strings are the values stored in
		/// AllSettings and passed to SetOption.
		/// </summary>
		internal static ColorOption[] ColorOptions = new ColorOption[]
			{
				new ColorOption("Magenta", iColors.Magenta, iColors.Purple_Light),
				new ColorOption("Lime Green", iColors.Green_PlaneIcon, iColors.Green_Light),
				new ColorOption("Grey", iColors.Gray, iColors.Gray_Dark),
				new ColorOption("White", iColors.White, iColors.Gray_Lighter2),
				new ColorOption("Purple", iColors.Purple, iColors.Purple_Dark),
				new ColorOption("Blue", iColors.Blue, iColors.Blue_Dark),
				new ColorOption("Cyan", iColors.BlueGreen_Lighter, iColors.BlueGreen),
				new ColorOption("Green", iColors.Green, iColors.Green_Dark),
				new ColorOption("Yellow", iColors.Yellow, iColors.Yellow_Dark),
				new ColorOption("INVISIBLE", iColors.DefaultTransparent, iColors.DefaultTransparent),
			};
		#endregion

		#region etc methods

		/// <summary>
		/// Walks the waypoint snapshot and draws each leg from the previous waypoint as a
		/// great-circle line. Pen choice depends on mode, procedure, preview and selection. Alert
		/// overlays, altitude rings and the intended-track line to the GPS position are drawn along
		/// the way. Returns false if rendering was aborted or skipped.
		/// </summary>
		private bool _RenderLines(Map map, Map.Drawing.BitmapGraphics gpx, bool isThin,
			Map.Drawing.BitmapGraphics gpxT)
		{
			// Sliding two-point window. Each waypoint is added, a leg is drawn once there are two
			// points, and the older point is removed at the end of that step.
			var coordPts = new List<Coordinate>();
			Point[] generatedPoints = null;
			var numberOfIncrements = 0;

			Waypoint drawingWpt = _route.Edited.Waypoint;
			// Quick-draw legs are purple when nothing is edited, and dark red while a waypoint is
			// being dragged.
			iPen dynamicObjOrRoutePen = map.QuickDrawMode && drawingWpt == null ? iPens.Purple_Width2 : iPens.Red_Dark_Width4;
			if (isThin)
			{
				if (map.QuickDrawMode)
				{
					if (drawingWpt == null)
					{
						// Returning false here makes _Render skip the quick-draw circles as well.
						return false; // don't bother rendering. ugly thin clunky background line while rubber banding
					}
				}
			}
			// Saved for RenderEditedWaypoint. It is set only after the early return above.
			_lastMap = map;

			Waypoint lastWpt = null;
			Waypoint lastRealWpt = null;
			bool anyRouteLinesShown = false;
			var previewedProcedure = AviationMap.Instance.PreviewedProcedure;
			var isPreviewMode = previewedProcedure != null && AviationMap.Instance.MapModeType == AviationMap.ModeType.Preview;
			// IFR styling applies in procedure preview, before or during preflight, or while the
			// context menu is on the route line.
			var isIFRMode = isPreviewMode || FlightPhaseManager.Instance.CurrentPhase <= FlightPhase.Preflight || (UI.Instance.AreContextOptionsShowing && ContextOptionsForm.IsOnRouteLine);
			var isProcedureLoaded = isPreviewMode && CurrentState.FlightPlan.IsProcedureLoaded(previewedProcedure.Plate, true);
			var activeSelectedWaypoint = _route.SelectedWaypoint;
			// The thin pen blinks between the route color and the darker default while the flicker
			// highlight is on. Quick draw otherwise uses the 1 px pen.
			var thinPenToUse = _flickerHighlight ? RoutePenThin2 : map.QuickDrawMode ?  QuickPenThin : RoutePenThin;
			foreach (Waypoint wpt in _waypoints)
			{
				// Reset for each waypoint. It is passed by ref to every GreatCircleLines call for
				// this leg.
				generatedPoints = null;
				if (wpt == null)
				{
					break;
				}

				// An abort leaves AreAnyRouteLinesShown unchanged and stops the whole render chain
				// in _Render.
				if (map.AbortRendering)
				{
					return false;
				}
				coordPts.Add(wpt.Location);

				var lineFlags = wpt.LineTypeToThisLocation;
				var viaActiveRoute = (lineFlags & Waypoint.RouteLineFlags.ActiveRoute) != 0;
				Waypoint.TurnInfo turnConfig = null;
				if (coordPts.Count == 2)
				{
					// A take-off end point takes its turn settings from the following waypoint.
					turnConfig = wpt.TurnConfig;
					if (wpt.IsTakeOffEndPoint)
					{
						turnConfig = (wpt.NextWaypoint == null ? null : wpt.NextWaypoint.TurnConfig);
					}

					// A take-off end point whose next waypoint has a turn config draws no leg
					// here, but its coordinate still leaves the window below.
					if (wpt.IsTakeOffEndPoint == false || turnConfig == null)
					{
						var distance = wpt.DistanceFromPreviousWaypoint;
						numberOfIncrements = distance.Feet/MaxSegLengthFeet + 2;
						if (map.QuickDrawMode)
						{
							// While a waypoint is dragged, the legs touching it are left out.
							// RenderEditedWaypoint draws those legs as the rubber band instead.
							if (drawingWpt == null || !AviationMap.Instance.IsRouteDragging || (lastRealWpt != drawingWpt && wpt != drawingWpt))
							{
								gpx.GreatCircleLines(coordPts, dynamicObjOrRoutePen, numberOfIncrements, map.Projection, ref generatedPoints, ref anyRouteLinesShown, turnConfig);
							}
						}
						else
						{
							// Draw main part of line
							iPen fg = isThin ? thinPenToUse : RoutePen;
							iPen bg = isThin ? RoutePenThinOutline : RoutePenOutline;
							iPen fgOverride = null;

							// Approach legs get the wide magenta and light centre pens, except on
							// the procedure being previewed. Legs to dynamic-location waypoints
							// get the gray dynamic pen instead.
							if (isIFRMode && isThin == false && lastRealWpt != null && lastRealWpt.PathOwner != null)
							{
								if (lastRealWpt.PathOwner.PathType == ArincDB.PathType.Approach)
								{
									// Even if we're not in preview mode, the waypoint may be after the airport.
									// (Show in a similar fashion as full-lighted plates).
									if (isPreviewMode == false || (lastRealWpt.ProcedureOwner != null && lastRealWpt.ProcedureOwner != previewedProcedure))
									{
										fg = ApproachWidePen;
										fgOverride = ApproachPen;
									}
								}

								if (wpt.HasDynamicLocation || (wpt.IsTakeOffEndPoint && wpt.NextWaypoint != null && wpt.NextWaypoint.HasDynamicLocation))
								{
									fg = DynamicProcPen;
									fgOverride = null;
								}
							}

							// The direct-to layer uses highlight pens. It also records whether the
							// line climbs up the screen from its first point, and asks the map to
							// redraw fix labels only when that direction flips.
							if (SubType == AviationMap.VectorLayerType.RouteDirectTo)
							{
								fg = RoutePenTemp;
								bg = RoutePenOutlineTemp;

								if (_waypoints.Count > 1)
								{
									int x1, y1;
									map.Projection.CoordToScreenXY(_waypoints[0].Location, out x1, out y1);
									int x2, y2;
									map.Projection.CoordToScreenXY(_waypoints[1].Location, out x2, out y2);
									bool isFromBottom = y1 > y2;
									if (isFromBottom != NavaidLayer.IsHighlightLineFromBottom)
									{
										NavaidLayer.IsHighlightLineFromBottom = isFromBottom;
										AviationMap.Instance.SetMapChanged("ToggleFixLabels");
									}
								}
							}

							if (isThin == false)
							{
								// Outside IFR mode, a leg stays thick only if the next non-pseudo
								// endpoint uses the filled-circle style. Otherwise the thin pens
								// are used even though isThin is false.
								var forceThick = isIFRMode;
								if (forceThick == false)
								{
									// If part of the flight plan has zero fixed-width endpoints, render entire route with thick line
									// This improves visual recognition when the large filled-in circles are displayed at higher zoom.
									var ep = wpt;
									while (ep != null && ep.IsNonProceduralPseudoWaypoint)
									{
										ep = ep.NextWaypoint;
									}

									forceThick = ep != null && ep.EndPointStyle == Waypoint.RouteEndPointStyle.FilledCircle;
								}

								if (forceThick == false)
								{
									fg = RoutePenThin;
									bg = RoutePenThinOutline;
								}

								// The outline is drawn first so the coloured line lands on top of
								// it.
								gpx.GreatCircleLines(coordPts, bg, numberOfIncrements, map.Projection, ref generatedPoints,
								                     ref anyRouteLinesShown, turnConfig);
							}
							else
							{
								// Thin lines get an outline only during the on phase of the
								// flicker, which makes them blink.
								if (_flickerHighlight && map.QuickDrawMode == false)
								{
									gpx.GreatCircleLines(coordPts, bg, numberOfIncrements, map.Projection, ref generatedPoints,
									                     ref anyRouteLinesShown, turnConfig);
								}
							}

							// In preview mode, legs inside the previewed procedure or its airport
							// are gray, or green when that procedure is already loaded into the
							// flight plan.
							if (isPreviewMode)
							{
								if (lastWpt != null)
								{
									var lastRealRteWpt = (lastWpt.IsTakeOffEndPoint && lastWpt.PreviousWaypoint != null) ? lastWpt.PreviousWaypoint : lastWpt;
									var thisRealRteWpt = lastRealRteWpt.NextRealWaypoint;
									if (thisRealRteWpt != null)
									{
										if (lastRealRteWpt.PathOwner == previewedProcedure || lastRealRteWpt == previewedProcedure.Airport)
										{
											if (thisRealRteWpt.PathOwner == previewedProcedure
												|| thisRealRteWpt == previewedProcedure.Airport
												|| (thisRealRteWpt.PathOwner != null && thisRealRteWpt.PathOwner.Airport == previewedProcedure.Airport))
											{
												if (isProcedureLoaded)
												{
													fg = PreviewPenLoaded;
												}
												else
												{
													fg = PreviewPen;
												}
											}
										}
									}
								}
							}

							// With a waypoint selected and a menu or modal form open, legs
							// belonging to the selected waypoint's procedure are drawn green, to
							// show the whole path.
							var isOnSelectedProcedurePath = false;
							if (map.QuickDrawMode == false && activeSelectedWaypoint != null)
							{
								if (UI.Instance.AreContextOptionsShowing || UI.Instance.ActiveModalForm != null)
								{
									var selProcedure = activeSelectedWaypoint.PathOwner;
									if (selProcedure != null)
									{
										// Finds the real waypoints at both ends of this leg.
										// Pseudo waypoints are skipped backward for the end and
										// forward for the start.
										var endPt = wpt.PreviousWaypoint;
										while (endPt != null && endPt.IsPseudoWaypoint)
										{
											endPt = endPt.PreviousWaypoint;
										}

										var startPt = wpt.IsPseudoWaypoint ? wpt.NextRealWaypoint : wpt;
										IRoutePath startProc = null;
										if (startPt != null)
										{
											startProc = startPt.PathOwner;
											// A leg whose start has no procedure can still belong
											// to a selected approach through the approach its
											// airport has loaded.
											if (selProcedure.PathType == ArincDB.PathType.Approach && startProc == null && startPt.PreviousWaypoint.IsProceduralRunway == false)
											{
												if (startPt.AirportTypeInfo != null)
												{
													startProc = startPt.AirportTypeInfo.LoadedApproach;
												}
											}
										}
										if (startProc == selProcedure && endPt != null)
										{
											if ((endPt.PathOwner == selProcedure)
												|| (endPt.IsAirportLanding && selProcedure.PathType == ArincDB.PathType.Departure))
											{
												isOnSelectedProcedurePath = true;
											}
										}
									}
								}
							}

							if (isOnSelectedProcedurePath)
							{
								fg = PreviewPenLoaded;
								fgOverride = null;
							}
							// The foreground pen is drawn, then the approach centre pen on top of
							// it. Both are repeated on the overlay when lines are double-stamped.
							gpx.GreatCircleLines(coordPts, fg, numberOfIncrements, map.Projection, ref generatedPoints, ref anyRouteLinesShown, turnConfig);
							if (fgOverride != null)
							{
								gpx.GreatCircleLines(coordPts, fgOverride, numberOfIncrements, map.Projection, ref generatedPoints, ref anyRouteLinesShown, turnConfig);
							}
							if (_doubleStampLines)
							{
								gpxT.GreatCircleLines(coordPts, fg, numberOfIncrements, map.Projection, ref generatedPoints, ref anyRouteLinesShown, turnConfig);
								if (fgOverride != null)
								{
									gpxT.GreatCircleLines(coordPts, fgOverride, numberOfIncrements, map.Projection, ref generatedPoints, ref anyRouteLinesShown, turnConfig);
								}
							}

							// A critical boost alert on the destination's altitude change paints
							// the whole leg in the alert pens.
							if (wpt.AltitudeChange != null && wpt.AltitudeChange.IsBoostCritical)
							{
								gpx.GreatCircleLines(coordPts, AlertPenOutline, numberOfIncrements, map.Projection, ref generatedPoints, ref anyRouteLinesShown, turnConfig);
								gpx.GreatCircleLines(coordPts, AlertPen, numberOfIncrements, map.Projection, ref generatedPoints, ref anyRouteLinesShown, turnConfig);
							}

							// Render alerts, if any
							if (lastWpt != null)
							{
								// The previous waypoint's elevation alerts are drawn on thick,
								// non-preview legs. Each sub-segment at Warning level or worse is
								// drawn from its start to the next sub-segment's start.
								if (lastWpt.WorstAlertStatus >= Waypoint.ElevationAlertType.Warning
									&& isThin == false
									&& isPreviewMode == false)
								{
									var mpt = new Point[2];

									// Stops one short of the end so RouteSubSegments[iSub + 1]
									// exists. Four sub-segments give the pairs 0-1, 1-2 and 2-3.
									var numSub = lastWpt.RouteSubSegments != null
									                   ? lastWpt.RouteSubSegments.Length - 1
									                   : 0;
									for (var iSub = 0; iSub < numSub; iSub++)
									{
										var subSeg = lastWpt.RouteSubSegments[iSub];
										if (subSeg.AlertType >= Waypoint.ElevationAlertType.Warning)
										{
											var wptNext = lastWpt.NextWaypoint;
											// When the leg ends in a turn, the whole turn arc is
											// drawn in the alert pens and the rest of the
											// sub-segments are not checked.
											if (wptNext != null && wptNext.IsTurnEndPoint && wptNext.TurnConfig != null)
											{
												// Draw the turn segment
												var turnInfo = wptNext.TurnConfig;

												mpt = new Point[turnInfo.NumberOfIncrements + 1];
												var iPointArc = 0;
												foreach (var c1 in turnInfo.GetArcCoordinates(wptNext.Location))
												{
													int x, y;
													map.Projection.CoordToScreenXY(c1, out x, out y);
													mpt[iPointArc++] = new Point(x, y);
												}

												gpx.DrawLines(AlertPenOutline, mpt);
												gpx.DrawLines(AlertPen, mpt);
												if (_doubleStampLines)
												{
													gpxT.DrawLines(AlertPenOutline, mpt);
													gpxT.DrawLines(AlertPen, mpt);
												}

												break;
											}
											else
											{
												var c = lastWpt.FindPathPoint(subSeg.DistanceFromPreviousWaypoint);
												int ptX, ptY;
												map.Projection.CoordToScreenXY(c, out ptX, out ptY);
												mpt[0] = new Point(ptX, ptY);

												var subSegNext = lastWpt.RouteSubSegments[iSub + 1];

												var c2 = lastWpt.FindPathPoint(subSegNext.DistanceFromPreviousWaypoint);
												map.Projection.CoordToScreenXY(c2, out ptX, out ptY);
												mpt[1] = new Point(ptX, ptY);

												gpx.DrawLines(AlertPenOutline, mpt);
												gpx.DrawLines(AlertPen, mpt);
												if (_doubleStampLines)
												{
													gpxT.DrawLines(AlertPenOutline, mpt);
													gpxT.DrawLines(AlertPen, mpt);
												}
											}
										}
									}
								}

								// Render altitude markers
								if (isThin == false && lastWpt.RouteSegments != null)
								{
									var isFirstSegment = true;

									foreach (var rteSeg in lastWpt.RouteSegments)
									{
										if (isFirstSegment == false)
										{
											var calcs = wpt.AltitudeChange;
											if (calcs != null)
											{
												int x, y;
												map.Projection.CoordToScreenXY(rteSeg.StartLocation, out x, out y);
												iBrush circleBrush = _waypointCircleBrush;
												iPen ringPen;
												// The ring colour shows direction. A positive
												// change, such as +500 ft, gives a blue ring, while
												// level or descending changes give a green one.
												if (calcs.ChangeInAltitude.Feet > 0)
												{
													ringPen = CurrentState.IsNightMode ? iPens.Blue_Width2 : iPens.SkyBlue_Width2;
												}
												else
												{
													ringPen = CurrentState.IsNightMode ? iPens.Green_Width2 : iPens.Green_Brighter_Width2;
												}

												gpx.FillEllipse(circleBrush, x - 2, y - 2, 4, 4);
												gpx.DrawEllipse(ringPen, x - 4, y - 4, 8, 8);

												if (_doubleStampLines)
												{
													gpxT.FillEllipse(circleBrush, x - 2, y - 2, 4, 4);
													gpxT.DrawEllipse(ringPen, x - 4, y - 4, 8, 8);
												}
											}
										}

										isFirstSegment = false;
									}
								}
							}
						}
					}
					// Drops the older point so the current waypoint becomes the start of the next
					// leg.
					coordPts.RemoveAt(0);
				}

				// On the active leg, a blue line may run from the current GPS position to this
				// waypoint. It is always shown or shown only when off course in flight, according
				// to the setting, and only at zoom 5 or above.
				if (viaActiveRoute && (map.QuickDrawMode == false) && !wpt.IsNonProceduralPseudoWaypoint)
				{
					// Draw line to current GPS location
					var mode = CurrentState.Settings.IntendedTrackLineMode;
					var showIt = mode == Application.IntendedTrackLineMode.AlwaysShow ||
								 (mode == Application.IntendedTrackLineMode.ShowWhenOffCourse
								  && CurrentState.FlightData.IsOffCourse
								  && FlightPhaseManager.Instance.IsInFlight);
					if (showIt)
					{
						if (map.MapInfo.ZoomLevel >= 5)
						{
							// Uses the same increment rule as the legs, but for the distance from
							// the GPS position.
							numberOfIncrements =
								map.MapInfo.GpsLocation.FindDistance(wpt.Location).Feet/MaxSegLengthFeet + 2;
							gpx.GreatCircleLine(map.MapInfo.GpsLocation, wpt.Location, iPens.Blue_Width3, numberOfIncrements,
							                    map.Projection);
							if (_doubleStampLines)
							{
								gpxT.GreatCircleLine(map.MapInfo.GpsLocation, wpt.Location, iPens.Blue_Width2, numberOfIncrements,
								                     map.Projection);
							}
						}
					}
				}

				lastWpt = wpt;
				// Pseudo waypoints never become lastRealWpt, so the procedure checks above look at
				// the last real waypoint.
				if (wpt.IsPseudoWaypoint == false)
				{
					lastRealWpt = wpt;
				}
			}

			AreAnyRouteLinesShown = anyRouteLinesShown;
			return true;
		}

		/// <summary>
		/// Rebuilds _altitudeChangeMarkers from the route's segments. A level segment after a
		/// non-level one adds an end marker at the previous segment's end, provided the next
		/// waypoint has no target altitude. A climb or descent after a level segment adds a start
		/// marker; climbs starting at a take-off location are excluded. Returns false when the
		/// snapshot is stale.
		/// </summary>
		private bool _RenderMarkers(Map map, Map.Drawing.BitmapGraphics solidG, bool isThin)
		{
			_altitudeChangeMarkers.Clear();
			var altChanges = new List<Waypoint.RouteSegment>(_route.GetSegments());
			if (_waypoints.Count != _route.Count)
			{
				return false;
			}

			// Determine AltitudeChangeMarkers
			var m = default(AltitudeChangeMarker);
			Waypoint.RouteSegment prev = null;
			foreach (var rteSeg in altChanges)
			{
				// Example for climb, level, descend: the climb adds nothing, the level adds an end
				// marker at the climb's end, and the descent adds a start marker at its own start.
				var prevIsLevel = prev != null && prev.IsLevel;
				if (rteSeg.AltitudeRisePerKFeet._QuarterFeet == 0)
				{
					if (prevIsLevel == false && rteSeg.PreviousWaypoint.IsTakeOffLocation == false)
					{
						var c = rteSeg.NextWaypoint._TargetAltitudeSet;
						if (c.IsNull && prev != null)
						{
							m = new AltitudeChangeMarker()
							{
								MarksEnd = true,
									ScreenLocation = FindScreenXY(map, prev.EndLocation),
									Segment = prev
							};
							_altitudeChangeMarkers.Add(m);
						}
					}

					// Both branches move prev forward, so prevIsLevel always describes the segment
					// just before rteSeg.
					prev = rteSeg;
				}
				else
				{
					if (rteSeg.AltitudeRisePerKFeet._QuarterFeet > 0)
					{
						// ascending
						if (prevIsLevel && rteSeg.PreviousWaypoint.IsTakeOffLocation == false)
						{
							m = new AltitudeChangeMarker()
							{
								MarksStart = true,
									ScreenLocation = FindScreenXY(map, rteSeg.StartLocation),
									Segment = rteSeg
							};
							_altitudeChangeMarkers.Add(m);
						}
					}
					else if(prevIsLevel)
					{
						// descending
						m = new AltitudeChangeMarker()
						{
							MarksStart = true,
								ScreenLocation = FindScreenXY(map, rteSeg.StartLocation),
								Segment = rteSeg
						};
						_altitudeChangeMarkers.Add(m);
					}
					prev = rteSeg;
				}
			}

			return true;
		}

		/// <summary>
		/// Draws the marker at every waypoint in the snapshot and decides which names to label,
		/// avoiding overlaps through _labelAreas. It also gathers airway endpoints for the deferred
		/// airway labels and queues the altitude labels. Returns false when aborted, when the
		/// snapshot is stale, or when a thin line is shown over a whole airport diagram.
		/// </summary>
		private bool _RenderEndpoints(Map map, Map.Drawing.BitmapGraphics gpx, bool isThin,
			Map.Drawing.BitmapGraphics gpxT)
		{
			var isSettingMapAlt = UI.Instance.IsSettingAltitudeMapMode;

			// The flicker toggles at most once every 400 ms of application time. The new value is
			// then used by this pass and by later frames.
			if (Time.ApplicationTime > _earliestTimeToFlicker)
			{
				_earliestTimeToFlicker = Time.ApplicationTime + Time.FromMilliseconds(400);
				_flickerHighlight = _flickerHighlight == false;
			}
			if (isThin && Controller.ActiveLayer != null && UI.Instance.IsPlateBrowserShowing == false)
			{
				if (UI.Instance.AreContextOptionsShowing == false || ContextOptionsForm.IsOnRouteLine == false)
				{
					// Don't show if we're looking at the entire airport
					if (Controller.ActiveLayer.IsDiagramSelected && map.MapInfo.ZoomLevel <= 5)
					{
						return false;
					}
				}
			}

			Point prevPt;
			var isSelectedFormWaypointAndIsOnSelectedLine = UI.Instance.AreContextOptionsShowing
			                                                && ContextOptionsForm.IsOnRouteLine;
			var selectedOptions = (isSettingMapAlt || UI.Instance.AreContextOptionsShowing)
			                      	? _route.SelectedWaypoint
			                      	: null;

			if (_waypoints.Count != _route.Count)
			{
				return false;
			}

			var isEditedRoute = IsBeingEdited;
			// Marker sizes for pseudo waypoints, in pixels. These and the selection ring are
			// halved for thin lines, so 7 becomes 3 and 3 becomes 1.
			var fix = iFonts.IsLayoutEnlarged ? 9 : 7;
			var pt = iFonts.IsLayoutEnlarged ? 4 : 3;

			var editedWaypointLineWidth = iFonts.IsLayoutEnlarged ? 16 : 12;
			var fgSelected = iFonts.IsLayoutEnlarged ? 10 : 12;
			// Below zoom 12 the selection ring is hidden, unless the user is setting map altitudes
			// or using the context menu.
			var hideEpLabels = map.MapInfo.ZoomLevel < 12 && (isSettingMapAlt == false && UI.Instance.AreContextOptionsShowing == false);
			var previewedProcedure = AviationMap.Instance.PreviewedProcedure;
			var renderPreviewIcons = UI.Instance.IsPlateBrowserShowing && previewedProcedure != null  && AviationMap.Instance.MapModeType == AviationMap.ModeType.Preview && map.MapInfo.ZoomLevel < 23;
			// Airway endpoints are collected by position only in IFR mode, with labels visible and
			// outside quick draw.
			var renderEpAirwail = map.QuickDrawMode == false && hideEpLabels == false && AviationMap.Instance.IsIFRMode;
			if (isThin)
			{
				fix = fix >> 1;
				pt = pt >> 1;
				editedWaypointLineWidth = editedWaypointLineWidth >> 1;
				fgSelected = fgSelected >> 1;
			}

			// Altitude labels are drawn later as a deferred action, so they land on top and can
			// use the label areas collected here.
			if (ShowRouteAltitudes || (isSettingMapAlt && _route.AreAllAltitudesNull() == false))
			{
				map.DeferredDrawAction += _DrawRouteAltitudes;
			}

			// Starts far off screen so the first waypoint is never counted as too close.
			var lastEpPt = new Point(-10000, -10000);
			_labelAreas.Clear();
			_airwayEndPointsRendered.Clear();
			_lastAirwayEndPointRendered = null;

			var suppressNamesDist = AviationMap.Instance.IsIFRMode ? 16 : 14;
			// Below zoom 16 in IFR mode (14 otherwise) every endpoint gets its name label.
			var hasSuppressedNames = map.MapInfo.ZoomLevel < suppressNamesDist;

			FixIdsRendered.Clear();
			foreach (Waypoint wpt in _waypoints)
			{
				// Check for cancel condition
				if (map.AbortRendering)
				{
					return false;
				}

				prevPt = FindScreenXY(map, wpt.Location);
				// True when either the X or the Y distance from the previous endpoint is under 10
				// px.
				var tooCloseToPrev = Math.Abs(prevPt.X - lastEpPt.X) < 10 || Math.Abs(prevPt.Y - lastEpPt.Y) < 10;
				lastEpPt = prevPt;

				var doShowIcon = true;

				// Pseudo waypoints after index 1 get only a small dot. It is drawn for take-off
				// ends, interim points, turn ends and real-plan points that are not take-off
				// locations, and only when the dot is not too close to the previous one.
				if (wpt.IsNonProceduralPseudoWaypoint && wpt.Index > 1)
				{
					if (tooCloseToPrev)
					{
						// Too close, not important
					}
					else

					if (wpt.IsTakeOffEndPoint || wpt.IsProceduralInterimPoint || wpt.IsTurnEndPoint
									|| (wpt.IsRealPlanPoint && wpt.IsTakeOffLocation == false))
					{
						if (wpt.IsTakeOffEndPoint)
						{
							// A take-off end point with a next leg of 1200 ft or less is skipped
							// entirely, name and airway checks included.
							if (wpt.NextWaypoint.DistanceFromPreviousWaypoint.Feet <= 1200)
							{
								continue;
							}
						}

						var brush = wpt.IsTakeOffEndPoint ? _waypointCircleBrush : _waypointCircleBrushTurn;
						gpx.FillEllipse(brush, prevPt.X - pt, prevPt.Y - pt, fix, fix);
						if (wpt.IsTakeOffEndPoint == false)
						{
							gpx.DrawEllipse(_waypointCirclePen, prevPt.X - pt, prevPt.Y - pt, fix, fix);
						}
					}
				}
				else
				{
					// Marker radius: 6 for landmarks, 7 for landings, 3 for real-plan points and 4
					// for others. The first waypoint's landing gets a green centre and later
					// landings a red one.
					var size = 6;
					var color = map.IsNightMode ? iBrushes.Gray_Light : iBrushes.White;
					iBrush specialColor = null;
					var isLanding = wpt.IsAirportLanding;
					var isEndPointStyleDoneWithFilledCircle =
						wpt.EndPointStyle == Waypoint.RouteEndPointStyle.FilledCircle;
					var doubleStampThis = _doubleStampEP
					                      &&
					                      (wpt.IsAssociatedWithLandmark || isLanding || isEndPointStyleDoneWithFilledCircle);
					if (isLanding)
					{
						size = 7;
						specialColor = (wpt == _waypoints[0]) ? (CurrentState.IsNightMode ? iBrushes.Green : iBrushes.Green) : (CurrentState.IsNightMode ? iBrushes.Red_Dark : iBrushes.Red_Dim);
					}
					else if (wpt.IsAssociatedWithLandmark == false)
					{
						size = wpt.IsRealPlanPoint ? 3 : 4;
					}

					if (doShowIcon)
					{
						if (isThin)
						{
							// Shrinks markers for thin lines to 11/16 size, so 6 becomes 4 and 3
							// becomes 2.
							size = size * 11 >> 4;
						}

						var doubleSize = size * 2;
						iPen pen = isThin
						           	?
						           		iPens.Black
						           	: (CurrentState.IsNightMode ? iPens.DarkGray_Width2 : iPens.Black_Width2);
						// A black ring first, then a fill one pixel smaller inside it.
						gpx.DrawEllipse(pen, prevPt.X - size, prevPt.Y - size, doubleSize, doubleSize);
						if (doubleStampThis)
						{
							gpxT.DrawEllipse(pen, prevPt.X - size, prevPt.Y - size, doubleSize, doubleSize);
						}
						size--;
						doubleSize = size * 2;
						gpx.FillEllipse(color, prevPt.X - size, prevPt.Y - size, doubleSize, doubleSize);
						if (doubleStampThis)
						{
							gpxT.FillEllipse(color, prevPt.X - size, prevPt.Y - size, doubleSize, doubleSize);
						}

						if (specialColor != null)
						{
							gpx.FillEllipse(specialColor, prevPt.X - 3, prevPt.Y - 3, 6, 6);
							gpx.DrawEllipse(iPens.Black, prevPt.X - 3, prevPt.Y - 3, 6, 6);
							if (_doubleStampEP)
							{
								gpxT.FillEllipse(specialColor, prevPt.X - 3, prevPt.Y - 3, 6, 6);
								gpxT.DrawEllipse(iPens.Black, prevPt.X - 3, prevPt.Y - 3, 6, 6);
							}
						}

						// The filled-circle end style adds a coloured ring 3 px outside the fill
						// and a blinking outer ring 2 px further out.
						if (isEndPointStyleDoneWithFilledCircle)
						{
							size += 3;
							doubleSize = size * 2;
							pen = isThin
							      	? iPens.Red
							      	: (CurrentState.IsNightMode ? iPens.Magenta_Width2 : iPens.Purple_Width2);
							gpx.DrawEllipse(pen, prevPt.X - size, prevPt.Y - size, doubleSize, doubleSize);

							if (_doubleStampEP)
							{
								gpxT.DrawEllipse(pen, prevPt.X - size, prevPt.Y - size, doubleSize, doubleSize);
							}

							size += 2;
							doubleSize += 4;
							if (_flickerHighlight)
							{
								pen = CurrentState.IsNightMode ? iPens.Gray_Width4 : iPens.Gray_Width4;
							}
							else
							{
								pen = CurrentState.IsNightMode ? iPens.LightGray_Width2 : iPens.Black_Width2;
							}

							gpx.DrawEllipse(pen, prevPt.X - size, prevPt.Y - size, doubleSize, doubleSize);

							if (_doubleStampEP)
							{
								gpxT.DrawEllipse(pen, prevPt.X - size, prevPt.Y - size, doubleSize, doubleSize);
							}
						}

						var nextA = wpt.NextWaypoint;
						// If altitude marker nearby is a boost warning, put a ring around the ascent points prior to that boost
						if (nextA != null && nextA.AltitudeChange != null && nextA.AltitudeChange.IsBoostWarning)
						{
							var penBoost = CurrentState.IsNightMode
							               	? iPens.Red_Dark_Width3
							               	: iPens.Red_Width3;
							gpx.DrawEllipse(penBoost, prevPt.X - 6, prevPt.Y - 6, 12, 12);

							if (_doubleStampLines)
							{
								gpxT.DrawEllipse(penBoost, prevPt.X - 6, prevPt.Y - 6, 12, 12);
							}
						}
					}

					var showName = hasSuppressedNames ||
						(renderPreviewIcons && (UI.Instance.IsWaypointPartOfSelectedProcedurePath(wpt) || wpt.HasAssociatedAirport));

					if (isSelectedFormWaypointAndIsOnSelectedLine && wpt.TypeInfo.Type != Waypoint.WaypointType.Geo && wpt.IsProceduralRunway == false)
					{
						showName = true;
					}

					var isOnSelectedWaypoint = false;
					if (selectedOptions != null)
					{
						if (UI.Instance.AreContextOptionsShowing || isSettingMapAlt || UI.Instance.ActiveModalForm != null)
						{
							// Besides the selected waypoint itself, every waypoint of the same
							// procedure counts as selected, except runways and dynamic locations.
							isOnSelectedWaypoint = wpt == _route.SelectedWaypoint;
							if (isOnSelectedWaypoint == false && wpt.HasDynamicLocation == false)
							{
								if (selectedOptions.PathOwner != null && selectedOptions.ProcedureElement != null
								    && wpt.PathOwner == selectedOptions.PathOwner)
								{
									// Only worth showing as selected if not a runway or other type without a waypoint
									if (wpt.ProcedureElement == null || wpt.ProcedureElement.IsRunway == false)
									{
										isOnSelectedWaypoint = true;
									}
								}
							}

							if (isOnSelectedWaypoint)
							{
								showName = true;
							}
						}
					}

					// In procedure preview at zoom 16 or below, procedure waypoints are named.
					// Runways are named only at zoom 9 or below.
					if (showName == false && renderPreviewIcons && map.MapInfo.ZoomLevel <= 16 && wpt.PathOwner != null)
					{
						if (wpt.ProcedureElement == null || wpt.ProcedureElement.IsRunway == false || map.MapInfo.ZoomLevel <= 9)
						{
							showName = true;
						}
					}

					var isUserWaypoint = wpt.UserName != null;
					if (isUserWaypoint)
					{
						showName = true;
					}

					var airwailRenderedIcon = false;
					// && binds tighter than ||, so this reads showName || (waypoint is a fix and
					// the icon is loaded).
					if (showName || wpt.Type == Waypoint.WaypointType.Fix && s_FixIcon != null)
					{
						var iconSize = 9;
						// An 18 × 18 px box centred on the waypoint, one pixel higher, used both
						// for the fix icon and as the anchor for the label.
						var rect = new Rectangle(prevPt.X - iconSize, prevPt.Y - iconSize - 1, iconSize << 1, iconSize << 1);

						var isFix = wpt.TypeInfo.Type == Waypoint.WaypointType.Fix;
						if (isFix)
						{
							var img = s_FixIcon;
							gpx.Canvas.DrawImage(img, rect.ToSK(), null);
							if (_doubleStampEP)
							{
								gpxT.Canvas.DrawImage(img, rect.ToSK(), null);
							}
						}

						var zoomLevel = map.MapInfo.ZoomLevel;

						// Fix codes without a name are labelled only on non-georeferenced plates
						// at zoom 11 to 13, when fixes are enabled and no altitude is being set.
						if (showName || (isSettingMapAlt == false && CurrentState.Settings.ShowFixesOnMap && zoomLevel <= 13 && zoomLevel >= 11 && AviationMap.Instance.MapModeType == AviationMap.ModeType.NonGeorefPlates))
						{
							var txtColor = map.IsNightMode ? iColors.Gray_Lighter : iColors.Black;
							var txtOutlineColor = map.IsNightMode ? iColors.Black : iColors.White;
							// Lower zoom gives a bigger font. Zoom 12 gives tier 0, zoom 10 tier
							// 2, and zoom 9 or less tier 3, plus one in the enlarged layout.
							var labelTier = MathUtil.Clamp(12-zoomLevel, 0, FONTCOUNT-2);
							if (iFonts.IsLayoutEnlarged)
							{
								labelTier += 1;
							}
							var fnt = _labelFonts[labelTier];

							var txt = showName ? wpt.ObjectShortName : wpt.ObjectCode;
							if (isUserWaypoint)
							{
								txt = wpt.UserName;
							}
							var labelSize = fnt.MeasureText(txt, 9999);
							var x = rect.X + (rect.Width >> 1) - (labelSize.Width >> 1);
							// The label goes above the icon in the top half of the screen and
							// below it in the bottom half.
							var y = (rect.Bottom < (Constants.Height >> 1))
								? rect.Top - 8 - labelSize.Height
								: rect.Bottom + 10;
							var labelRect = new Rectangle(x-2, y+3, labelSize.Width + 4, labelSize.Height - 6);
							var iter = 1;
							var wasOverlap = false;
							var wasOverlapWithSameString = false;
							// Geo waypoints get no label unless they are user waypoints.
							if (wpt.Type != Waypoint.WaypointType.Geo || isUserWaypoint)
							{
								// Here wasOverlap true means a clear spot was found. The first
								// overlap flips the label to the other side of the icon; if that
								// spot also overlaps, the loop ends and the label is not drawn.
								while (wasOverlap == false && iter <= 2)
								{
									wasOverlap = true;
									foreach (var curLabelRect in _labelAreas)
									{
										if (curLabelRect.IntersectsWith(labelRect))
										{
											iter++;
											wasOverlap = false;

											y = (rect.Bottom >= (Constants.Height >> 1))
													? rect.Top - 7 - labelSize.Height
													: rect.Bottom + 5;
											labelRect = new Rectangle(x-2, y+3, labelSize.Width + 4, labelSize.Height - 6);

											// When a flipped label would repeat the previous
											// label's text, it is marked so the same string is not
											// drawn twice.
											if (txt == _prevLabelText)
											{
												wasOverlapWithSameString = true;
											}
											break;
										}
									}
								}

								if (wasOverlap)
								{
									// A clearly placed airway label more than 60 px from every
									// edge queues the waypoint for an airway label. The flag stops
									// the position-based check below from adding it a second time.
									if (wpt.AirwayOwner != null 
									    && labelRect.Location.X > 60 
									    && labelRect.Location.Y > 60
									    && labelRect.Right < Constants.Width - 60
									    && labelRect.Bottom < Constants.Height - 60)
									{
											airwailRenderedIcon = true;
											_lastAirwayEndPointRendered = wpt;
											_airwayEndPointsRendered.Add(wpt);
									}
									if (wasOverlapWithSameString == false)
									{
										_prevLabelText = txt;
										// Registers the rectangle so later endpoint, airway and
										// altitude labels avoid it. Drawn fix codes are listed in
										// FixIdsRendered.
										_labelAreas.Add(labelRect);
										iFont.Drawing.DrawTextOutlined(txt, fnt, gpx.Canvas, txtColor, txtOutlineColor, x, y, 2);
										if (isFix)
										{
											FixIdsRendered.Add(txt);
										}
									}
								}
							}
						}
					}

					// Airway waypoints whose name was not labelled are still queued when their
					// marker is more than 60 px inside the screen.
					if (renderEpAirwail && airwailRenderedIcon == false
						&& wpt.AirwayOwner != null)
					{
						if (prevPt.X > 60 && prevPt.Y > 60
							    && prevPt.X < Constants.Width - 60
							    && prevPt.Y < Constants.Height - 60)
						{
							_lastAirwayEndPointRendered = wpt;
							_airwayEndPointsRendered.Add(wpt);
						}
					}

					if (hideEpLabels == false)
					{
						// Only the selected waypoint itself, on a route being edited, gets the
						// large blinking selection ring.
						if (isOnSelectedWaypoint && isEditedRoute)
						{
							if (wpt == _route.SelectedWaypoint)
							{
								var penOutline = _flickerHighlight ? iPens.Red_Dark_Width6 : iPens.Magenta_Width2;
								DrawEllipse(gpx, penOutline, prevPt, editedWaypointLineWidth);
								if (_doubleStampEP)
								{
									DrawEllipse(gpxT, penOutline, prevPt, editedWaypointLineWidth);
								}
							}
						}
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Deferred action that writes altitude labels to the left of waypoints, plus
		/// vertical-speed labels for legs that climb or descend. A label is skipped when it would
		/// repeat the previous one.
		/// </summary>
		private void _DrawRouteAltitudes()
		{
			var map = Map.Instance;
			var isSettingMapAlt = UI.Instance.IsSettingAltitudeMapMode;

			string lastAlt = null;
			var hasShownAlt = false;

			// Past 40 rectangles the list is emptied, which also lets later labels overlap earlier
			// ones.
			if (_labelAreas.Count > 40)
			{
				_labelAreas.Clear(); // otherwise might get slow if lots of stuff
			}

			var hasRunwayOnApproach = RealPlan.ApprovalForm.ActiveInstance != null;
			// The spacing divisor is 30 until the first label is shown, then 14. With a scale of
			// 300000, pseudo-waypoint legs under 10000 ft are skipped at first, and under about
			// 21428 ft after that.
			var divisor = 30;
			lock (_route.Lock)
			{
				foreach (var wpt in _waypoints)
				{
					if (wpt.IsNonProceduralPseudoWaypoint && wpt.IsRealPlanPoint == false)
					{
						if (wpt.PreviousWaypoint != null)
						{
							var minDistThresh = map.MapInfo.Scale/divisor;
							if (wpt.DistanceFromPreviousWaypoint.Feet < minDistThresh)
							{
								continue;
							}

							if (wpt.IsTakeOffEndPoint)
							{
								if (wpt.NextWaypoint.DistanceFromPreviousWaypoint.Feet < 1200)
								{
									continue;
								}
							}
						}
					}

					var alt = wpt.RoundExpectedAltitude;
					// A waypoint's own target altitude wins over the rounded expected altitude,
					// except at the route's last waypoint and at landings.
					if (wpt.TargetAltitude.IsValid && wpt != wpt.Route.LastWaypoint && wpt.IsLanding == false)
					{
						alt = wpt.TargetAltitude;
					}

					if (alt.IsValid)
					{
						var selectedWaypoint = (UI.Instance.AreContextOptionsShowing || isSettingMapAlt) && wpt == _route.SelectedWaypoint;

						// A pseudo waypoint counts as selected when the nearest real waypoint
						// before it is the selected one.
						if (selectedWaypoint == false && wpt.IsNonProceduralPseudoWaypoint)
						{
							var prev = wpt.PreviousWaypoint;
							while (prev != null && prev.IsNonProceduralPseudoWaypoint)
							{
								prev = prev.PreviousWaypoint;
							}

							selectedWaypoint = prev == _route.SelectedWaypoint;
						}

						// Runway altitudes are shown only for the selected waypoint or at zoom 10
						// and below.
						var render = selectedWaypoint || wpt.IsProceduralRunway == false
						             || map.MapInfo.ZoomLevel <= 10;
						if (render)
						{
							var fnt = iFonts.IsLayoutEnlarged ? iFonts.Tahoma20Bold : iFonts.Tahoma18Bold;
							if (isSettingMapAlt == false)
							{
								if (selectedWaypoint)
								{
									fnt = iFonts.IsLayoutEnlarged ? iFonts.Tahoma18Bold : iFonts.Tahoma16Bold;
								}
								else
								{
									fnt = map.MapInfo.ZoomLevel >= 12 ? (iFonts.IsLayoutEnlarged ? iFonts.Tahoma16Bold : iFonts.Tahoma14Bold) : (iFonts.IsLayoutEnlarged ? iFonts.Tahoma16Bold : iFonts.Tahoma14Bold);
								}
							}
							else if(selectedWaypoint)
							{
								fnt = selectedWaypoint ? iFonts.Tahoma22Bold : iFonts.Tahoma16Bold;
							}

							var screenLoc = FindScreenXY(map, wpt.Location);
							var txt = alt.Feet + "'";

							var nextWpt = wpt.NextWaypoint;
							// A vertical-speed label needs at least 50 FPM and more than 100 ft of
							// change. A +500 FPM climb of 2000 ft shows "(+500 FPM)".
							var hasVertSpd = nextWpt != null && nextWpt.AltitudeChange != null
							                 && Math.Abs(nextWpt.AltitudeChange.VertSpeed.FPM) >= 50
							                 && Math.Abs(nextWpt.AltitudeChange.ChangeInAltitude.Feet) > 100;
							var vertSpdTooHigh = hasVertSpd && nextWpt.AltitudeChange.IsBoostWarning;
							// Draws the label when the text differs from the last label drawn,
							// when the selected waypoint has moved from its predecessor, while the
							// approval form is open, or when the vertical speed is too high.
							if (lastAlt != txt || (selectedWaypoint && (wpt.PreviousWaypoint.Location != wpt.Location)) || hasRunwayOnApproach || vertSpdTooHigh)
							{
								iColor fgColor = iColors.Map.AirportText;
								iColor bgColor = isSettingMapAlt && selectedWaypoint ? s_SelectedFontOutlineColor : iColors.Map.AirportTextOutline;
								__DrawRouteAltitude(txt, screenLoc, fnt, selectedWaypoint, fgColor, bgColor, 3, ref lastAlt, ref hasShownAlt, ref divisor);

								if (nextWpt != null && nextWpt.AltitudeChange != null)
								{
									if (hasVertSpd)
									{
										var showVertSpd = true;
										int thicker;
										var vSpd = nextWpt.AltitudeChange.VertSpeed.FPM;
										var vertSpd = "(" + (vSpd >= 0 ? "+" : "") + vSpd + " FPM)";
										// Excessive speeds get a small alert label: prohibited
										// colours for a critical boost, alert colours for a
										// warning.
										if (vertSpdTooHigh)
										{
											fnt = iFonts.IsLayoutEnlarged ? iFonts.Tahoma14Bold : iFonts.Tahoma13Bold;
											thicker = 3;
											if (nextWpt.AltitudeChange.IsBoostCritical)
											{
												fgColor = iColors.Map.AirspaceProhibited;
												bgColor = iColors.White;
											}
											else
											{
												fgColor = iColors.Map.AirspaceAlert;
												bgColor = iColors.Black;
											}
										}
										else
										{
											thicker = 2;
											// At zoom 16 and above, normal vertical-speed labels
											// are hidden. Boost warnings are still shown.
											if (map.MapInfo.ZoomLevel >= 16)
											{
												// If really zoomed in, don't respect normal VS indicators
												showVertSpd = false;
											}
											else
											{
												if (wpt.RouteSegments != null)
												{
													// Normal vertical-speed labels are anchored at the
													// start of the waypoint's last route segment, not at
													// the waypoint.
													var loc = wpt.RouteSegments[wpt.RouteSegments.Length - 1].StartLocation;
													screenLoc = FindScreenXY(map, loc);
												}

												fnt = iFonts.IsLayoutEnlarged ? iFonts.Tahoma12Bold : iFonts.Tahoma11Bold;
												fgColor = _normalVertSpdColor;
												bgColor = CurrentState.IsNightMode ? iColors.Black : iColors.White;
											}
										}

										if (showVertSpd)
										{
											__DrawRouteAltitude(vertSpd, screenLoc, fnt, true, fgColor, bgColor, thicker, ref lastAlt, ref hasShownAlt, ref divisor);
										}
									}
								}
							}
						}
					}
				}
			}
		}

		private iColor _normalVertSpdColor = new iColor(iColors.Green_Darker, iColors.Green);

		/// <summary>
		/// Places a label to the left of point p and checks it against _labelAreas. A label that
		/// fits is drawn on the base canvas, and forced labels are also drawn on the overlay. The
		/// divisor is lowered once the first label is shown.
		/// </summary>
		private void __DrawRouteAltitude(string txt, Point p, iFont fnt, bool isForced, iColor fntColor, iColor fntColorOutline, int outlineThickness, ref string lastTxt, ref bool hasShownAlt, ref int divisor)
		{
			var size = fnt.MeasureText(txt);
			var iter = 0;
			var found = false;
			var x = 0;
			var y = 0;
			var yInc = 0;
			var show = true;

			Rectangle labelRect = new Rectangle();

			var maxAttempts = 3;
			var triesLeft = maxAttempts;
			// The first overlap costs one pass without moving the label down. Each later overlap
			// moves it just below the rectangle it hit and uses one of three tries. When the tries
			// run out, the label is dropped.
			while (show && found == false && triesLeft > 0)
			{
				found = true;

				x = p.X - size.Width - 15;
				y = p.Y - (size.Height >> 1) + yInc;

				const int deadBorder = 0;
				if (x > deadBorder && x + size.Width < Constants.Width - deadBorder && y > deadBorder && y + size.Height < Constants.Height - deadBorder)
				{
					// lastTxt is set as soon as the label fits on screen, even if it is later
					// dropped because of an overlap.
					lastTxt = txt;
				}
				else if (isForced == false)
				{
					show = false;
					continue;
				}

				labelRect = new Rectangle(x-2, y + 2, size.Width + 4, size.Height - 4);

				foreach (var curLabelRect in _labelAreas)
				{
					if (curLabelRect.IntersectsWith(labelRect))
					{
						found = false;

						if (iter == 0)
						{
							x = p.X + 15;
							break;
						}
						else
						{
							iter = 0;
						}
						yInc += (curLabelRect.Bottom - labelRect.Top + 1);
						triesLeft--;
						if (triesLeft > 0)
						{
							break;
						}

						show = false;
						break;
					}
				}

				iter++;
			}

			const int nearScreenEdgeThresh = 1;
			// Even forced labels are drawn only if some part of their rectangle is on screen.
			if (show && labelRect.Bottom > nearScreenEdgeThresh && labelRect.Right > nearScreenEdgeThresh
				&& labelRect.Top < Constants.Height && labelRect.Left < Constants.Width)
			{
				_labelAreas.Add(labelRect);
				if (hasShownAlt == false)
				{
					hasShownAlt = true;
					// Passed back through ref, so _DrawRouteAltitudes uses the wider spacing for
					// the rest of its loop.
					divisor = 14;
				}

				var renderOpaque = Map.Instance.ImageManager.BaseCanvas;
				iFont.Drawing.DrawTextOutlined(txt, fnt, renderOpaque, fntColor, fntColorOutline, x, y, outlineThickness);
				if (isForced)
				{
					iFont.Drawing.DrawTextOutlined(txt, fnt, Map.Instance.TransOverlayG.Canvas, fntColor, fntColorOutline, x, y, outlineThickness);
				}
			}
		}

		private Waypoint _lastAirwayEndPointRendered;
		private string _prevLabelText;

		/// <summary>
		/// Fix codes labelled during the last endpoint pass. It is static, shared by all instances
		/// and cleared at the start of each _RenderEndpoints.
		/// </summary>
		public static List<string> FixIdsRendered = new List<string>();

		/// <summary>
		/// A point where the route's altitude profile levels off or begins to climb or descend.
		/// MarksEnd is simply the inverse of MarksStart.
		/// </summary>
		private struct AltitudeChangeMarker
		{
			public Waypoint.RouteSegment Segment;
			public Point ScreenLocation;
			public bool MarksStart;

			public bool MarksEnd
			{
				get { return !MarksStart; }
				set { MarksStart = !value; }
			}

			public bool IsAscent
			{
				// A level segment, with zero rise, also counts as an ascent.
				get { return Segment.AltitudeRisePerKFeet._QuarterFeet >= 0; }
			}

			public AltitudeChangeMarker(Map map, Waypoint.RouteSegment segment, bool markStart)
			{
				Segment = segment;
				MarksStart = markStart;
				// A start marker sits at the segment's start and an end marker at its end,
				// converted with the current FindScreenXY precision.
				var location = markStart ? segment.StartLocation : segment.EndLocation;
				ScreenLocation = FindScreenXY(map, location);
			}
		}

		#endregion
	}
}
