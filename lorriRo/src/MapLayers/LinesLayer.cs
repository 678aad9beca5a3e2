/*
 * Projects a list of track points onto the map as polylines and draws them. Render walks
 * consecutive point pairs, keeps only segments that can touch the view and drops points that land
 * on or near the previous one. The kept points are grouped into runs of screen points, and a run
 * ends wherever a segment is dropped. _Render then strokes each run, with the outline pen first
 * and then the main pen, and can mark the first point of each run with a circle. When IsGLEnabled
 * is set, drawing is queued as a render task, so the runs built in Render are captured for later
 * use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

using SkiaSharp;
using lorriRo.SKExtensions;
using static lorriRo.GPS;
using static lorriRo.Map;

namespace lorriRo.MapLayers
{
	/// <summary>
	/// A VectorLayer of lines.	
	/// </summary>
	public class LinesLayer : Map.VectorLayer
	{
		/// <summary>
		/// Debug views that are honoured only by layers built with Type.SavedFlightHistory; each
		/// non-NORMAL value except NoPoints and NoDraw turns on exactly one drawing step in
		/// _Render.
		/// </summary>
		public enum DebugMode
		{
			NORMAL = 0,
			NoPoints = 1,
			NoDraw = 2,
			Outlines = 3,
			InnerLines = 4,
			Endpoints = 5,
		}
		public static DebugMode CurrentDebugMode = DebugMode.NORMAL;

		/// <summary>
		/// Cycles through the modes in declared order, wrapping from Endpoints back to NORMAL.
		/// </summary>
		public static void IncrementDebugMode(ref DebugMode debugMode)
		{
			if (debugMode == LinesLayer.DebugMode.Endpoints) {
				debugMode = LinesLayer.DebugMode.NORMAL;
			} else {
				debugMode = debugMode + 1;
			}
		}
		private bool _isDebugEnabled = false;
		/// <summary>
		/// The points in this route (including alternates)
		/// </summary>
		public List<TrackPoint> Points;

		iPen Pen = iPens.Orange_Width2;
		iPen OutlinePen;
		/// <summary>
		/// Only gates the one-off diagnostic log lines; _Render clears it once the first draw
		/// completes.
		/// </summary>
		bool _isFirstRender = true;
		internal LinesLayer(Type layerType, iPen pen) : this (layerType, pen, null)
		{
		}
		internal LinesLayer(Type layerType, iPen pen, iPen outlinePen) : base(layerType)
		{
			IsGLEnabled = true;
			Pen = pen;
			OutlinePen = outlinePen;
			// Debug modes affect only saved flight history layers; every other layer always draws
			// normally.
			_isDebugEnabled = (layerType == Type.SavedFlightHistory);
		}

		public override void Render(Map map)
		{
			// Assume the caller holds the read lock	
			// (not necessary at this time, this list is replaced entirely not modified)
			if (Points == null || Points.Count == 0) {
				return;
			}
			if (_isFirstRender) {
				Log.InfoFlush("Lines Layer First Render: {0}, {1}", Name, Points.Count);
			}
			// Initialize so that we can assume we have a lastPt (ever)
			Coordinate lastCoord = Coordinate.Null;
			var lastPt = new SKPoint();
			bool lastCoordVisible = false;

			Coordinate curCoord = Coordinate.Null;
			var curPt = new SKPoint();
			bool curCoordVisible = false;

			List<SKPoint> visibleLine = null;
			var visibleLines = new LinkedList<List<SKPoint>>();

			GeoRectangle extendedMbr = map.MapInfo.GeoPoly.GeoMbr;
			Distance maxDistancePerPixel = map.ApproxDistancePerPixelX(map.MapInfo.CenterLocation, false);
			double cos = map.MapInfo.CenterLocation.Latitude.CosOf();
			// Dividing by the cosine of the centre latitude makes the per-pixel value larger away
			// from the equator, so the duplicate threshold widens there.
			double milesPerPixel = maxDistancePerPixel.InNauticalMiles / cos; // Portland, Sydney for example
			// Threshold in coordinate base units that scales linearly with three times
			// milesPerPixel; a point closer than this to the last kept point in both latitude and
			// longitude is suppressed.
			int diff = (int)(3 * milesPerPixel * 0.0002908882086657216 * 1.12648086e+08);
			GeoRectangle.OutOfBoundsFlags lastFlags = GeoRectangle.OutOfBoundsFlags._None;

			// Seeds the pair walk with the first point, so the loop below starts at index 1 and
			// always has a previous point to compare against.
			lastCoord = Points[0].Location;
			lastPt = Map.Drawing.CoordToScreenPointSK(lastCoord, map.Projection);
			lastCoordVisible = extendedMbr.ContainsCoord(lastCoord, out lastFlags);
			int cntAdded = 0;
			int cntDupCurr = 0;
			bool isPointsEnabled = true;
			if (_isDebugEnabled && CurrentDebugMode == DebugMode.NoPoints) {
				isPointsEnabled = false;
			}
			if (_isFirstRender) {
				Log.InfoFlush("Lines Layer First Render#2: {0}, Pts:{1}, CDM:{2}, AP:{3}", Name, Points.Count, CurrentDebugMode, isPointsEnabled);
			}
			if (isPointsEnabled) {
				for (int i = 1; i < Points.Count; i++) {
					curCoord = Points[i].Location;
					curCoordVisible = extendedMbr.ContainsCoord(curCoord, out GeoRectangle.OutOfBoundsFlags curFlags);

					// A segment is kept when either end lies inside the view rectangle.
					bool addCurrToPts = curCoordVisible | lastCoordVisible;
					// The flags hold the directions in which a point lies outside the rectangle.
					// If both ends are out on the same side, the AND is non-zero and the segment
					// cannot cross the view. If they share no side, the segment might cross it, so
					// it is kept.
					if (addCurrToPts == false && (lastFlags & curFlags) == 0) {
						// This is an edge case... when MBR does not intersect with the polyline, but both points are out of view
						// but somewhere in the middle of the route, curr,last are both out of view, but not in the same direction
						addCurrToPts = true;
					}

					if (addCurrToPts) {
						bool suppressDupePt = false;
						// The closer the lat lons are, the closer the points are - its overkill to do this
						if (Math.Abs(lastCoord.Longitude.BaseUnits - curCoord.Longitude.BaseUnits) < diff
							&& Math.Abs(lastCoord.Latitude.BaseUnits - curCoord.Latitude.BaseUnits) < diff) {
							suppressDupePt = true;
						}
						if (suppressDupePt == false) {
							curPt = Map.Drawing.CoordToScreenPointSK(curCoord, map.Projection);
							if (curPt.X == lastPt.X && curPt.Y == lastPt.Y) {
								suppressDupePt = true;
							}
						}
						// A suppressed point is replaced by the previous one, so the next
						// comparison is still measured from the last point that was really added.
						// This stops a chain of tiny steps from being dropped one by one without
						// limit.
						if (suppressDupePt) {
							curCoord = lastCoord;
							curPt = lastPt;
							curCoordVisible = lastCoordVisible;
							cntDupCurr++;
						} else {
							// Starting a new run: lastPt is projected again because it can be
							// stale when the previous pair was dropped, since curPt is not
							// recomputed on that path.
							if (visibleLine == null) {
								lastPt = Map.Drawing.CoordToScreenPointSK(lastCoord, map.Projection);
								visibleLine = new List<SKPoint>();
								visibleLine.Add(lastPt);
								cntAdded++;
							}
							// IMHO - it is OK to add dupe lastPt as long as it not next to the curr (that is suppressed)
							visibleLine.Add(curPt);
							cntAdded++;
						}
					} else {
						// NOT ADDING THIS POINT !
						if (visibleLine != null && visibleLine.Count > 1) {
							visibleLines.AddLast(visibleLine);
						}
						visibleLine = null;
					}

					// Aborting stops the walk early, but the runs collected so far are still
					// flushed and drawn below.
					if (map.AbortRendering) {
						break;
					}

					lastCoord = curCoord;
					lastPt = curPt;
					lastCoordVisible = curCoordVisible;
					lastFlags = curFlags;
				}
			}
			// Flushes the run still open when the last point was kept.
			if (visibleLine != null && visibleLine.Count > 1) {
				visibleLines.AddLast(visibleLine);
			}
			if (_isFirstRender) {
				Log.InfoFlush("Lines Layer - First Render prepared: {0}, {1}, {2}", Name, visibleLines.Count, IsGLEnabled);
			}
			if (IsGLEnabled) {
				// The closure captures this call's visibleLines, so each queued task draws the
				// snapshot built here.
				AddRenderTask("FlightTrail", null, () => {
					_Render(map, visibleLines);
				});
			} else {
				_Render(map, visibleLines);
			}

		}
		private void _Render(Map map, LinkedList<List<SKPoint>> visibleLines)
		{
			if (_isDebugEnabled && CurrentDebugMode == DebugMode.NoDraw) {
				if (_isFirstRender) {
					_isFirstRender = false;
					Log.InfoFlush("Lines Layer - First Render NO-DRAW!: {0}, {1}, {2}", Name, visibleLines.Count, IsGLEnabled);
				}
				return;
			}
			var canvas = map.ImageManager.BaseImageG.GLCanvas;
			var endPoints = new List<SKPoint>(visibleLines.Count);
			if (_isFirstRender) {
				Log.InfoFlush("Lines Layer - First Render Started: {0}, VL#{1}, GL:{2}, cvs:{3}", Name, visibleLines.Count, IsGLEnabled, canvas);
			}
			try {
				bool renderOutline = (OutlinePen != null);
				bool renderFill = true;
				bool renderEndpoints = true;

				var outlinePaint = renderOutline ? ImageUtility.GetLinePaint(OutlinePen.CurrentColor.ToSK(), OutlinePen.Width) : null;
				var fillPaint = ImageUtility.GetLinePaint(Pen.CurrentColor.ToSK(), Pen.Width);

				// In a debug mode other than NORMAL only the matching step stays on; in NoPoints
				// mode none of the three steps match, so nothing is drawn.
				if (_isDebugEnabled && CurrentDebugMode != DebugMode.NORMAL) {
					renderOutline = renderOutline && (CurrentDebugMode == DebugMode.Outlines);
					renderFill = (CurrentDebugMode == DebugMode.InnerLines);
					renderEndpoints = (CurrentDebugMode == DebugMode.Endpoints);
				}
				using (var path = new SKPath()) {
					foreach (var line in visibleLines) {
						if (_isFirstRender) {
							Log.InfoFlush("Lines Layer - FIRST Rendering Points: {0}, {1}, {2}", Name, line.Count, IsGLEnabled);
						}
						if (line.Count >= 2) {
							path.Reset();
							path.AddPoly(line.ToArray(), close: false);

							// The outline is stroked before the fill so the narrower main line
							// sits on top of it.
							if (renderOutline) {
								canvas.DrawPath(path, outlinePaint);
							}
							if (renderFill) {
								canvas.DrawPath(path, fillPaint);
							}
							// Records the first point of each run that was drawn; runs shorter
							// than two points were already filtered out in Render.
							endPoints.Add(line[0]);
							if (_isFirstRender) {
								Log.InfoFlush("Lines Layer - Rendered Points: {0}, {1}, {2}", Name, renderOutline, renderFill);
							}
						}

					}
				}
				if (_isFirstRender & renderEndpoints) {
					Log.InfoFlush("Lines Layer - First Render Ready to Draw Endpoints: {0}, {1}, {2}", Name, visibleLines.Count, renderEndpoints);
				}
				if (renderEndpoints) {
					Graphics gtasCanvas = map.ImageManager.BaseImageG;
					foreach (var endp in endPoints) {
						// Circle size follows the pen width: a width of 2 gives radius 3 and a 6
						// by 6 box whose corner is at (x-3, y-3).
						int radius = (int)Pen.Width + 1;
						int diameter = radius * 2;
						SKRect bounds = iRect.Create(endp.X - radius, endp.Y - radius, diameter, diameter);
						if (OutlinePen != null) {
							gtasCanvas.DrawEllipse(OutlinePen, bounds);
						}
						gtasCanvas.DrawEllipse(Pen, bounds);
					}
				}
				if (_isFirstRender) {
					_isFirstRender = false;
					Log.InfoFlush("Lines Layer - First Render Completed: {0}, {1}, {2}", Name, visibleLines.Count, renderEndpoints);
				}
			} catch (Exception ee) {
				// Drawing errors are logged and swallowed. If one occurs before the end,
				// _isFirstRender stays set and the first-render logs repeat on the next draw.
				Log.ErrorLimited("LinesLayer.Render() - exception on DrawLines: {0}", ee);
			}
		}
	}
}
