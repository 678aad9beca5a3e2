/*
 * Draws alternate flight plan routes on the map as great-circle legs with a circle at each
 * waypoint. The alternate-plans-changed event only marks the layer dirty, and the next Render call
 * rebuilds the plan list before drawing. Render checks whether drawing should be skipped, then
 * either queues _Render as a render task when GL is enabled or calls it directly. For each plan,
 * _Render picks colors and line thickness and calls _RenderLines; _RenderEndpoints runs only when
 * that call returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

using lorriRo.Forms;
using static lorriRo.Map.Drawing;
using static lorriRo.Utilities;


// --------------------------------------------------

namespace lorriRo.MapLayers
{
	public class RouteLayerAlternates : Map.VectorLayer
	{
		/// <summary>
		/// Longest leg, in feet, per great-circle interpolation step; see _RenderLines.
		/// </summary>
		private const int MaxSegLengthFeet = 303800;

		public static RouteLayerAlternates Instance { get; private set; }

		public AviationMap.VectorLayerType SubType
		{
			get { return AviationMap.VectorLayerType.RouteAlt; }
		}

		/// <summary>
		/// Set by Render for each frame and read by the static FindScreenXY, so the endpoint
		/// circles follow the zoom level of the most recent render.
		/// </summary>
		private static bool s_UsePreciseXY = false;

		public List<FlightPlan> Plans = new List<FlightPlan>();

		private Map _lastMap = null;

		/// <summary>
		/// Starts true so that the first render builds the plan list; the event handler sets it
		/// again.
		/// </summary>
		private bool _isDirty = true;

		private RouteLayer.ColorOption _colors = RouteLayer.ColorAlt1;

		public RouteLayerAlternates()
			: base(Type.Route)
		{
			this.IsGLEnabled = true;

			Instance = this;

			CurrentState.AlternateFlightPlansChanged += CurrentState_AlternateFlightPlansChanged;
		}

		private void CurrentState_AlternateFlightPlansChanged()
		{
			_isDirty = true;
		}

		/// <summary>
		/// The flag is cleared first, so a failed load is not retried until the next change event.
		/// If RealPlan.Routes is non-null, that list is copied without null entries or the current
		/// flight plan. Otherwise plans already in memory whose names are still listed are reused,
		/// and only new names are loaded from storage. The order of AlternateFlightPlans is kept in
		/// both cases.
		/// </summary>
		private void _UpdatePlans()
		{
			_isDirty = false;

			if (RealPlan.Routes != null)
			{
				// USE REAL FPL
				{
					Plans.Clear();

					foreach (var route in RealPlan.Routes)
					{
						if (route == null || route == CurrentState.FlightPlan)
							continue;

						Plans.Add(route);
					}
				}

				return;
			}
			else
			{
				// Plan objects kept from the previous list, keyed by name, so they are not loaded
				// and parsed again.
				Dictionary<string, FlightPlan> oldPlansFound = new Dictionary<string, FlightPlan>();

				foreach (FlightPlan plan in Plans)
				{
					if (CurrentState.AlternateFlightPlans.Contains(plan.Name))
					{
						oldPlansFound.Add(plan.Name, plan);
					}
				}

				Plans.Clear();

				FlightPlan oldPlan;

				foreach (string alt in CurrentState.AlternateFlightPlans)
				{
					if (!oldPlansFound.TryGetValue(alt, out oldPlan))
					{
						// The result can be null, for example when no plan has that name; such
						// names are left out of Plans.
						oldPlan = FlightPlan.LoadByName(alt, true);

						if (oldPlan != null)
						{
							oldPlan.ApplyDataString(true, false);
						}
					}

					if (oldPlan != null)
					{
						Plans.Add(oldPlan);
					}
				}
			}
		}

		public override void Render(Map map)
		{
			// don't show routes over non-georef plates if there is no chart loaded
			if (AviationMap.Instance.IsNonGeorefPlatesMode)
			{
				var georefPlateLayer = Charts.Controller.ActiveLayer;

				if (georefPlateLayer == null || georefPlateLayer.CurrentChart == null || !georefPlateLayer.CurrentChart.HasGeorefInfo)
					return;
			}

			if (map.QuickDrawMode || UI.Instance.IsPlateBrowserShowing)
				return;

			if (_isDirty)
				_UpdatePlans();

			if (Plans.Count == 0)
				return;

			// Zoom levels below 7 use the precise projection for endpoints; levels 7 and above use
			// the faster integer conversion.
			s_UsePreciseXY = (map.MapInfo.ZoomLevel < 7);

			if (this.IsGLEnabled)
			{
				this.AddRenderTask("AltRoutes", null, delegate
				{
					_Render(map);
				});
			}
			else
			{
				_Render(map);
			}
		}

		private void _Render(Map map)
		{
			bool first = true;

			foreach (FlightPlan altPlan in this.Plans)
			{
				// The first plan is drawn in ColorAlt1 and every later plan in ColorAlt2; with
				// three plans that is Alt1, Alt2, Alt2.
				_colors = first ? RouteLayer.ColorAlt1 : RouteLayer.ColorAlt2;
				first = false;

				if (_colors.Name == "INVISIBLE")
					continue;

				WaypointList route = altPlan.Route;

				if (route.Count == 0)
					continue;

				float diaScreenRatio = CurrentState.App.GetScreenCoverageOfAirportDiagram();
				float diaScreenRatioTee = UI.Instance.IsPlateBrowserShowing ? 0.6f : 0.42f;
				float diaScreenRatioCompact = Constants.IsCompactLayout ? 1.0f : 0.7f;

				int screenOverlaySwitchZoom = (AviationMap.Instance.MapModeType == AviationMap.ModeType.Vector) ? 2 : 7;

				// Lines are thin in non-georef plate mode when the diagram covers more than 0.42
				// of the screen (0.6 while the plate browser shows). They are also thin above the
				// overlay zoom (2 in vector mode, otherwise 7) when coverage exceeds 0.7 (1.0 in
				// compact layout) and context options are hidden.
				bool isThin = (AviationMap.Instance.MapModeType == AviationMap.ModeType.NonGeorefPlates && diaScreenRatio > diaScreenRatioTee) ||
						(map.MapInfo.ZoomLevel > screenOverlaySwitchZoom && diaScreenRatio > diaScreenRatioCompact && !UI.Instance.AreContextOptionsShowing);

				if (isThin && UI.Instance.AreContextOptionsShowing && ContextOptionsForm.IsOnRouteLine)
					isThin = false;

				// RENDER LINES

				BitmapGraphics gpx = new BitmapGraphics("BaseImg", map.ImageManager.BaseImageG, map.ImageManager.BaseSize);

				_ = route.Count;
				_ = route.Edited.Waypoint;

				if (_RenderLines(map, gpx, route, isThin))
				{
					_RenderEndpoints(map, gpx, route, isThin);
				}
			}
		}

		private bool _FindScreenLocationToWaypoint(Map map, Waypoint startWP, Angle bearingToEndWP, Waypoint endWP, Distance wpDist,
				Distance spacing, ref Point screenLoc, bool aggressive)  // note: 'aggressive' is true means we're in the middle of THE EDIT
		{
			// Unless aggressive, the leg must be at least three spacings long: a spacing of 1000
			// ft requires 3000 ft.
			int minRequiredDist = aggressive ? 0 : (spacing.Feet * 3);

			if (wpDist.Feet < minRequiredDist)
				return false;

			if (startWP.AirwayOwner != endWP.AirwayOwner) // assuming we should check this...
				return false;

			Coordinate coord = Geo.FindCoordinateAtDistanceAndBearing(startWP.Location, spacing, bearingToEndWP);
			int screenX, screenY;

			map.Projection.CoordToScreenXY(coord, out screenX, out screenY);

			// Points closer than 150 pixels to any screen edge are rejected.
			if (screenX < 150 || screenY < 150 || screenX > Constants.Width - 150 || screenY > Constants.Height - 150)
				return false;

			screenLoc = new Point(screenX, screenY);
			return true;
		}

		private static Point FindScreenXY(Map map, Coordinate coord)
		{
			int screenX, screenY;

			if (s_UsePreciseXY)
			{
				map.Projection.CoordToScreenXY_Precise(coord, out screenX, out screenY);
			}
			else
			{
				map.Projection.CoordToScreenXY(coord, out screenX, out screenY);
			}

			return new Point(screenX, screenY);
		}

		private void _AddScreenPoint(List<Point> points, Waypoint wp, MapProjection prj)
		{
			if (wp == null)
				return;

			int screenX, screenY;

			prj.CoordToScreenXY_Precise(wp.Location, out screenX, out screenY);

			var pt = new Point(screenX, screenY);
			points.Add(pt);
		}

		internal static iPen RoutePenOutline = new iPen(new iColor(iColors.Black, iColors.Gray_Light), 4f, false);

		private bool _RenderLines(Map map, BitmapGraphics gpx, WaypointList route, bool isThin)
		{
			// coords works as a two-point sliding window: each waypoint is paired with the one
			// before it, and then the older point is removed.
			List<Coordinate> coords = new List<Coordinate>();
			Point[] bufPts = null;
			int numPointsForCircle = 0;
			bool didRenderFullCircle = false;

			_lastMap = map;

			foreach (Waypoint waypoint in route)
			{
				// Reset for each leg, so the outline and colored passes share a buffer only within
				// that leg.
				bufPts = null;

				coords.Add(waypoint.Location);

				Waypoint.RouteLineFlags lt = waypoint.LineTypeToThisLocation;

				Waypoint.TurnInfo turnConfig = null;

				if (coords.Count == 2)
				{
					turnConfig = waypoint.TurnConfig;

					// At a take-off end point the turn comes from the next waypoint; if one
					// exists, the leg to this point is not drawn.
					if (waypoint.IsTakeOffEndPoint)
					{
						turnConfig = (waypoint.NextWaypoint == null) ? null : waypoint.NextWaypoint.TurnConfig;
					}

					if (!waypoint.IsTakeOffEndPoint || turnConfig == null)
					{
						// Interpolation points grow with leg length: 700000 ft / 303800 = 2, plus
						// 2 gives 4 points; any leg shorter than 303800 ft gets 2.
						numPointsForCircle = (waypoint.DistanceFromPreviousWaypoint.Feet / RouteLayerAlternates.MaxSegLengthFeet) + 2;

						iPen pen = (isThin ? _colors.ThinPenDark : _colors.ThinPen);

						// The wider outline is drawn first so the colored pen lies on top of it;
						// thin lines get no outline.
						if (!isThin)
						{
							gpx.GreatCircleLines(coords, RoutePenOutline, numPointsForCircle, map.Projection, ref bufPts, ref didRenderFullCircle, turnConfig);
						}

						gpx.GreatCircleLines(coords, pen, numPointsForCircle, map.Projection, ref bufPts, ref didRenderFullCircle, turnConfig);
					}

					coords.RemoveAt(0);
				}

				if (waypoint.IsPseudoWaypoint)
				{
					continue;
				}
			}

			return true;
		}

		private bool _RenderEndpoints(Map map, BitmapGraphics gpx, WaypointList route, bool isThin)
		{
			int size = 4;

			if (isThin)
			{
				// The thin radius is 4 × 11 >> 4 = 44 >> 4 = 2 pixels, so the diameter is 4
				// instead of 8.
				size = (size * 11) >> 4;
			}

			int size2 = (size << 1);

			foreach (Waypoint waypoint in route)
			{
				// Non-procedural pseudo waypoints get no circle, except at index 0 or 1.
				if (waypoint.IsNonProceduralPseudoWaypoint && waypoint.Index > 1)
				{
					// DO NOTHING, THIS IS A NON-PROCEDURAL PSEUDO WAYPOINT
					continue;
				}

				Point ep = FindScreenXY(map, waypoint.Location);

				iBrush fillBrush = map.IsNightMode ? iBrushes.Gray_Light : iBrushes.White;
				iPen outlinePen = isThin ? iPens.Black : (CurrentState.IsNightMode ? iPens.DarkGray_Width2 : iPens.Black_Width2);

				// Fill first, then outline, so the edge stays visible over the fill.
				gpx.FillEllipse(fillBrush, ep.X - size, ep.Y - size, size2, size2);
				gpx.DrawEllipse(outlinePen, ep.X - size, ep.Y - size, size2, size2);
			}

			return true;
		}
	}
}
