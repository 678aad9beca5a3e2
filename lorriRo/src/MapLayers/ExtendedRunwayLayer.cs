/*
 * Maintains a list of directional runways, static and so shared by every instance, and draws each
 * one as an extended-centreline wedge symbol; the airport's highlighted runways are drawn the same
 * way. Runways join the list through manual add and toggle calls, or automatically when the auto
 * setting is on: flight plan changes and a 30-second timer rebuild the set of landing airports and
 * add or clear their extendable runways. On each Render, visibility flags are refreshed against
 * the map extent widened by 8 NM. Above scale 22222, _Render then draws the visible runways,
 * either directly or queued as a GL render task. _RenderRunway sizes the symbol and picks the
 * label font, and DrawRunway builds the wedge, its two-tone fill, its label and its traffic-side
 * arrow.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace lorriRo.MapLayers
{
    public class ExtendedRunwayLayer : Map.VectorLayer
    {
        #region iVariables 
        /// <summary>
        /// Cached label font shared by all runways in one pass. It is null when the computed size
        /// is 15 or less, and DrawRunway then skips the label.
        /// </summary>
        private iFont _fontNew;
        /// <summary>
        /// Size of the last computed font, so the font is reloaded only when the size changes.
        /// </summary>
        private int _fontSize;

        private List<string> _landingAirports = new();
        /// <summary>
        /// The first automatic rebuild may run 8 seconds after construction. After that,
        /// UpdateRunwayVisibility moves this time 30 seconds ahead each time it runs a rebuild.
        /// </summary>
        private DateTime _nextAutoCheck = DateTime.Now.AddSeconds(8);
        /// <summary>
        /// Airports whose runways were added by the last automatic rebuild. At the end of each
        /// rebuild this list is swapped with _nextAutoExtendedAirports, so neither list is
        /// reallocated.
        /// </summary>
        private List<string> _currentAutoExtendedAirports = new();
        private List<string> _nextAutoExtendedAirports = new();
        private int _textOutlineThickness = 1;

        private iBrush _tailFill1 = iBrush.Create(new iColor(iColors.White, iColors.Gray_Light));
        private iBrush _tailFall2 = iBrush.Create(new iColor(iColors.Gray_Light, iColors.Gray_Dark));

        private iPen _outlinePen = new iPen(new iColor(iColors.White, iColors.Gray_Light), 4, false);
        private iPen _outlinePen2 = new iPen(new iColor(iColors.Red_Dim, iColors.Red_Dark), 2, false);
        private iColor _textColor = new iColor(iColors.Red_Dim, iColors.Red_Dark);
        private iColor _textColorOutline = new iColor(iColors.White, iColors.Gray_Lighter);
        private iBrush _textBackground = iBrush.Create(new iColor(iColors.White, iColors.Gray_Light));
        /// <summary>
        /// Reused wedge buffer holding apex, top corner, tail point, bottom corner and the apex
        /// again, which closes the outline. _polyPoints holds one triangle of the fill at a time.
        /// </summary>
        private SkiaSharp.SKPoint[] _points = new SkiaSharp.SKPoint[5];
        private SkiaSharp.SKPoint[] _polyPoints = new SkiaSharp.SKPoint[3];

        /// <summary>
        /// Static, so every ExtendedRunwayLayer reads and edits the same list.
        /// </summary>
        private static List<AirportRunway.DirectionalRunway> _extendedRunways = new();
        public bool IsRendering;

        /// <summary>
        /// Arrow pens are indexed 0 to 4 from the arrow padding in DrawRunway. Each pen in the
        /// second array of a pair is drawn over the matching pen in the first as an inner line, and
        /// the _Night arrays replace both in night mode.
        /// </summary>
        private iPen[] _extendedRunwayPens = new[] {iPens.Red_Dim_Width3, iPens.Red_Dim_Width5, iPens.Red_Dim_Width5, iPens.Red_Dim_Width6, iPens.Red_Dim_Width6 };
        private iPen[] _extendedRunwayPens2 = new[] { iPens.White, iPens.White_Width2, iPens.White_Width2, iPens.White_Width2, iPens.White_Width2 };
        private iPen[] _extendedRunwayPens_Night = new[] { iPens.Red_Dark_Width3, iPens.Red_Dark_Width5,iPens.Red_Dark_Width5, iPens.Red_Dark_Width6, iPens.Red_Dark_Width6 };
        private iPen[] _extendedRunwayPens2_Night = new[] { iPens.Gray, iPens.Gray_Width2, iPens.Gray_Width2, iPens.Gray_Width2, iPens.Gray_Width2 };

        #endregion
        public ExtendedRunwayLayer() : base(Map.VectorLayer.Type.ExtendedRunways)
        {
            IsGLEnabled = true;
            FlightPlan.AnyFlightPlanChanged += FlightPlan_AnyFlightPlanChanged;
        }

        private void FlightPlan_AnyFlightPlanChanged(FlightPlan arg1, FlightPlan.ChangeEvent arg2)
        {
            if (CurrentState.Settings.AutoExtendRunways)
            {
                // A flight plan change triggers an immediate rebuild, outside the 30-second timer.
                UpdateAutoRunwayVisibility();
            }
        }


        public void UpdateRunwayVisibility(Map map)
        {
            // The timed rebuild runs only while the auto setting is on. Once it has run, it waits
            // another 30 seconds.
            if (Time.Now > _nextAutoCheck && CurrentState.Settings.AutoExtendRunways)
            {
                UpdateAutoRunwayVisibility();
                _nextAutoCheck = Time.Now.AddSeconds(30);
            }

            if (_extendedRunways.Count == 0)
            {
                return;
            }

            // The extent is widened by 8 NM toward the southwest from the minimum corner and
            // toward the northeast from the maximum corner. A runway whose ExtendedRunwayStart
            // lies just outside the view is therefore still flagged visible.
            Coordinate bottomLeft = Utilities.Geo.FindCoordinateAtDistanceAndBearing(map.MapInfo.ExtendedGeoMbr.MinCoordinate, Distance.FromNauticalMiles(8), Angle.FromDegrees(225));
            Coordinate topRight = Utilities.Geo.FindCoordinateAtDistanceAndBearing(map.MapInfo.ExtendedGeoMbr.MaxCoordinate, Distance.FromNauticalMiles(8), Angle.FromDegrees(45));
            GeoRectangle extentMbr = new(bottomLeft, topRight);

            foreach (AirportRunway.DirectionalRunway runway in _extendedRunways)
            {
                // The flag is stored on the runway object and read later by _Render. Highlighted
                // runways are not updated by this loop.
                runway.IsCurrentlyVisibleOnMap = extentMbr.ContainsCoord(runway.ExtendedRunwayStart);
            }
        }



        public void UpdateAutoRunwayVisibility()
        {
            try
            {
                // If the setting is off, the next list stays empty, so every airport added
                // automatically is cleared below.
                _nextAutoExtendedAirports.Clear();
                if (CurrentState.Settings.AutoExtendRunways)
                {
                    foreach (Waypoint wpt in CurrentState.FlightPlan.GetAllLandingAirports())
                    {
                        // Only landing airports whose waypoint Index is greater than 1 qualify;
                        // those at index 0 or 1 are skipped.
                        if (wpt.Index > 1)
                        {
                            _nextAutoExtendedAirports.Add(wpt.ObjectCode);
                        }
                    }
                }

                // Airports that dropped out of the set lose every runway through ClearRunways,
                // including runways that were added by hand.
                foreach (string airportCode in _currentAutoExtendedAirports)
                {
                    if (!_nextAutoExtendedAirports.Contains(airportCode))
                    {
                        ClearRunways(airportCode);
                    }
                }

                // Airports that are new to the set get all their extendable runways, in both
                // directions.
                foreach (string airportCode in _nextAutoExtendedAirports)
                {
                    if (!_currentAutoExtendedAirports.Contains(airportCode))
                    {
                        AddAllRunways(airportCode);
                    }
                }


                // The swap makes the new set current. The old list is reused as the scratch list
                // and cleared at the start of the next call.
                List<string> swap = _currentAutoExtendedAirports;
                _currentAutoExtendedAirports = _nextAutoExtendedAirports;
                _nextAutoExtendedAirports = swap;
            }
            catch (Exception ex)
            {
                // An exception skips the swap, so the current set stays as it was before the call.
                Log.Error("Unhandled error in ExtendedRunwayLayer.UpdateAutoRunwayVisibility " + ex.Message);
            }
        }

        public override void Render(Map map)
        {
            UpdateRunwayVisibility(map);

            // Drawing happens only when there is a runway to draw and the scale is above 22222.
            // Otherwise IsRendering reports false.
            if ((_extendedRunways.Count > 0 || Airport.Details.HighlightedRunways.Count > 0) && map.MapInfo.Scale > 22222)
            {
                IsRendering = true;
                UpdateRunwayVisibility(map);
                if (IsGLEnabled)
                {
                    // In GL mode the drawing is deferred to a named render task, and the lambda
                    // captures map.
                    AddRenderTask("ExtendedRunways", null, () =>
                    {
                        _Render(map);
                    });
                }
                else
                {
                    _Render(map);
                }
            }
            else
            {
                IsRendering = false;
            }
        }

        private void _Render(Map map)
        {
            // In non-georeferenced plates mode the visibility flag is ignored and every runway is
            // drawn.
            bool nonGeo = CurrentState.AviationMap.IsNonGeorefPlatesMode;
            // Pixels per foot is the reciprocal of feet per pixel, measured once at the map centre
            // and used for all runways.
            double pixelsPerFoot = 1 / map.ApproxDistancePerPixelX(map.MapInfo.CenterLocation, false).Feet;
            // One SKPath is reused by every runway call and disposed when both loops are done.
            using (SkiaSharp.SKPath path = new())
            {
                foreach (AirportRunway.DirectionalRunway runway in _extendedRunways)
                {
                    if (nonGeo || runway.IsCurrentlyVisibleOnMap)
                    {
                        _RenderRunway(runway, map, pixelsPerFoot, path);
                    }
                }

                foreach (AirportRunway.DirectionalRunway runway in Airport.Details.HighlightedRunways)
                {
                    if (nonGeo || runway.IsCurrentlyVisibleOnMap)
                    {
                        _RenderRunway(runway, map, pixelsPerFoot, path);
                    }
                }
            }
        }

        private void _RenderRunway(AirportRunway.DirectionalRunway runway, Map map, double pixelsPerFoot, SkiaSharp.SKPath path)
        {
            // For example, a 30000 ft extension at 0.005 px per foot gives 150 px. Anything under
            // 60 px is raised to 60 so the symbol stays visible.
            int runwayPixelLength = Convert.ToInt32(runway.Runway.ExtendedRunwayLength.Feet * pixelsPerFoot);
            if (runwayPixelLength < 60) { runwayPixelLength = 60; }                

            // The font size is 10% of the pixel length, scaled by the button factor. With a factor
            // of 1, 150 px gives 15, which shows no label, and 200 px gives 20. Sizes above the
            // cap become 22, or 24 on the enlarged layout.
            int fontSize = (int)Math.Round(iFonts.ButtonFontSizeFactor * runwayPixelLength * 0.1);
            if (fontSize > 15)
            {
                int max = iFonts.IsLayoutEnlarged ? 24 : 22;
                if (fontSize > max) { fontSize = max; }

                if (_fontNew == null || _fontSize != fontSize)
                {
                    _fontNew = iFont.Loading.GetOrCreate("Tahoma", fontSize, System.Drawing.FontStyle.Bold);
                    // Since sizes here are 16 or more, 16 to 18 gives an outline of 2 and 19 or
                    // more gives 3.
                    _textOutlineThickness = fontSize > 18 ? 3 : (fontSize > 11 ? 2 : 1);
                }
            }
            else
            {
                _fontNew = null;
            }
            // The size is stored after the check, so the next runway with the same size reuses the
            // cached font.
            _fontSize = fontSize;
            DrawRunway(runway, map, runwayPixelLength, path);
        }

        private void DrawRunway(AirportRunway.DirectionalRunway runway, Map map, int pixelLength, SkiaSharp.SKPath path)
        {
            // The symbol length is capped at 250 px here. The font size above was computed from
            // the uncapped length.
            pixelLength = Math.Min(250, pixelLength);

            // Screen direction of the runway, combining true heading, map rotation and true-north
            // offset, plus 90 degrees. Its cos and sin give the step along the centreline.
            Angle runwayAngle = runway.TrueAngle + map.Projection.Rotation + map.MapInfo.TrueNorthOffset + Angle.FromDegrees(90);


            double cos = runwayAngle.CosOf();
            double sin = runwayAngle.SinOf();

            Coordinate start = runway.ExtendedAngleApex;

            // starting (top) runway icon point
            map.Projection.CoordToScreenXY(start, out int x1, out int y1);
            SkiaSharp.SKPoint ps = new(x1, y1);

            // top angle 48, widened linearly for pixelLength of 150 and below
            int deltaDegrees = 48;
            // The wedge widens as it shrinks. For example, 150 px gives 48 + 50*16/50 = 64, and 60
            // px gives 48 + 2240/50 = 92 with integer division. Lengths from 151 to 250 stay at
            // 48.
            if (pixelLength <= 150) { deltaDegrees += (200 - pixelLength) * 16 / 50; }

            Angle topAngle = runwayAngle + Angle.FromBaseUnits(deltaDegrees);
            _points[0] = ps;
            _points[1].X = Convert.ToInt32(ps.X + pixelLength * topAngle.CosOf());
            _points[1].Y = Convert.ToInt32(ps.Y + pixelLength * topAngle.SinOf());

            // tail point at 0.9 of the length
            _points[2].X = Convert.ToInt32(ps.X + pixelLength * 0.9 * cos);
            _points[2].Y = Convert.ToInt32(ps.Y + pixelLength * 0.9 * sin);

            // The bottom side is offset by two more units than the top side, so the wedge is
            // slightly asymmetric.
            Angle bottomAngle = runwayAngle - Angle.FromBaseUnits(deltaDegrees + 2);
            _points[3].X = Convert.ToInt32(ps.X + pixelLength * bottomAngle.CosOf());
            _points[3].Y = Convert.ToInt32(ps.Y + pixelLength * bottomAngle.SinOf());

            _points[4] = ps;


            if (map.QuickDrawMode)
            {
                // Quick draw mode draws only the centreline from apex to tail point.
                map.ImageManager.BaseImageG.DrawLine(iPens.Purple, ps.X, ps.Y, _points[2].X, _points[2].Y);
            }
            else
            {
                // Highlighted runways swap the outline pens for a red outline and a black stroke.
                iPen pen1 = runway.IsHighlighted ? iPens.Red_Width3 : _outlinePen;
                iPen pen2 = runway.IsHighlighted ? iPens.Black : _outlinePen2;

                // The wide outline is drawn first, so the fills cover its inner half. The top
                // triangle of apex, top corner and tail is then filled with the first brush.
                map.ImageManager.BaseImageG.DrawLines(pen1, _points);
                _polyPoints[0] = _points[0];
                _polyPoints[1] = _points[1];
                _polyPoints[2] = _points[2];
                path.Reset();
                path.AddPoly(_polyPoints, false);
                map.ImageManager.BaseImageG.SKFillPolygon(_tailFill1, path);

                // Only corner 1 is replaced, so the second triangle is apex, bottom corner and
                // tail, filled with the darker brush.
                _polyPoints[1] = _points[3];
                path.Reset();
                path.AddPoly(_polyPoints, false);
                map.ImageManager.BaseImageG.SKFillPolygon(_tailFall2, path);

                // The thinner pen then strokes the whole wedge, plus a centreline from the apex to
                // the tail point.
                path.Reset();
                path.AddPoly(_points, false);

                path.MoveTo(ps.X, ps.Y);
                path.LineTo(_points[2].X, _points[2].Y);
                map.ImageManager.BaseImageG.SKDrawPolygon(pen2, path);

                if (_fontNew != null)
                {
                    // The label sits 40% of the way along the axis, with the starting end's ID
                    // centred there.
                    int textX = Convert.ToInt32(ps.X + pixelLength * 0.4 * cos);
                    int textY = Convert.ToInt32(ps.Y + pixelLength * 0.4 * sin);

                    DrawRotatedCenteredText(map.ImageManager.BaseImageG, map.ImageManager.BaseCanvas, runway.StartingEnd.ID, textX, textY, _textBackground, pen1);
                }

                // The arrow is drawn only when the traffic side is known.
                if (runway.HasRightTraffic != Bool3.Unknown)
                {
                    // padding = max(35% of the length, 15) and index = (padding - 12) / 40,
                    // clamped to 0 to 4. For example, 250 px gives 87 and index 1, and 60 px gives
                    // 21 and index 0.
                    int padding = Math.Max((int)(pixelLength * 0.35), 15);
                    int index = MathUtil.MinMax(0, 4, (padding - 12) / 40);

                    iPen pen10 = map.IsNightMode ? _extendedRunwayPens_Night[index] : _extendedRunwayPens[index];
                    iPen pen11 = map.IsNightMode ? _extendedRunwayPens2_Night[index] : _extendedRunwayPens2[index];

                    // The arrow shaft continues past the tail point along the runway axis by
                    // padding pixels.
                    int lx = Convert.ToInt32(_points[2].X + padding * cos);
                    int ly = Convert.ToInt32(_points[2].Y + padding * sin);


                    Angle arrowAngle;
                    if (runway.HasRightTraffic == Bool3.Yes)
                    {
                        // Right traffic turns the arrow head 90 degrees one way, and otherwise it
                        // turns 90 degrees the other way.
                        arrowAngle = runwayAngle.AddDegrees(-90);
                    }
                    else
                    {
                        arrowAngle = runwayAngle.AddDegrees(90);
                    }

                    // The head leg is 35% of (4 + padding) long, measured from the end of the
                    // shaft.
                    double cos1 = 0.35 * arrowAngle.CosOf();
                    double sin1 = 0.35 * arrowAngle.SinOf();

                    int lx1 = Convert.ToInt32(lx + (4 + padding) * cos1);
                    int ly1 = Convert.ToInt32(ly + (4 + padding) * sin1);

                    SkiaSharp.SKPoint[] arrowPoints = new SkiaSharp.SKPoint[] { new SkiaSharp.SKPoint(_points[2].X, _points[2].Y), new SkiaSharp.SKPoint(lx, ly), new SkiaSharp.SKPoint(lx1, ly1) };
                    pen10.CurrentPen.Paint.StrokeCap = SkiaSharp.SKStrokeCap.Round;
                    // The coloured pen is drawn first and the thinner white or gray pen on top,
                    // giving an outlined arrow.
                    map.ImageManager.BaseImageG.DrawLines(pen10, arrowPoints);
                    map.ImageManager.BaseImageG.DrawLines(pen11, arrowPoints);
                }
            }
        }


        /// <summary>
        /// The text is centred by subtracting half the measured width and height, plus one pixel,
        /// and is drawn upright with an outline onto the canvas. _fontNew must be non-null.
        /// </summary>
        private void DrawRotatedCenteredText(Graphics g, SkiaSharp.SKCanvas c, string text, int x, int y, iBrush backgroundBrush, iPen outlinePen)
        {
            System.Drawing.Size textSize = _fontNew.MeasureText(text);
            int tmpX = x - (textSize.Width >> 1) - 1;
            int tmpY = y - (textSize.Height >> 1) - 1;

            iFont.Drawing.DrawTextOutlined(text, _fontNew, c, _textColor, _textColorOutline, tmpX, tmpY, _textOutlineThickness, 1.0f, false);
        }


        #region Map Interaction
        public void RemoveRunway(AirportRunway.DirectionalRunway directionalRunway)
        {
            // Only the first match is removed. AddRunway keeps equal runways out of the list, so
            // there is at most one.
            for (int i = 0; i < _extendedRunways.Count; i++)
            {
                if (_extendedRunways[i].IsEqualTo(directionalRunway))
                {
                    _extendedRunways.RemoveAt(i);
                    return;
                }
            }
        }

        public void AddAllRunways(string airportCode)
        {
            try
            {
                // Any exception here is logged, and runways added before it stay in the list.
                Airport.Header hdr = NavDB.Find.AirportByCode(airportCode);
                Airport.Details info = hdr.MoreInfo;
                if (info == null) { return; }

                // Runway data is completed before Runways is read.
                info.CompleteRunwaysIfNecessary();

                foreach (AirportRunway rw in info.Runways)
                {
                    // Each extendable runway is added in both directions. Duplicates are skipped
                    // by AddRunway.
                    if (rw.CanBeExtended)
                    {
                        AddRunway(rw.BaseDirection);
                        AddRunway(rw.ReciprocalDirection);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Unhandled error in ExtendedRunwayLayer.AddAllRunways " + ex.Message);
            }
        }

        public void AddRunway(AirportRunway.DirectionalRunway directionalRunway)
        {
            if (!Contains(directionalRunway))
            {
                _extendedRunways.Add(directionalRunway);
            }
        }

        public void ToggleRunway(AirportRunway.DirectionalRunway directionalRunway)
        {
            if (Contains(directionalRunway))
            {
                RemoveRunway(directionalRunway);
            }
            else
            {
                AddRunway(directionalRunway);
            }
        }

        public void ClearRunways(string airportCode)
        {
            // The loop runs backward so that RemoveAt does not skip the element shifted into the
            // freed index.
            for (int i = _extendedRunways.Count - 1; i >= 0; i--)
            {
                if (_extendedRunways[i].Runway.AirportCode == airportCode)
                {
                    _extendedRunways.RemoveAt(i);
                }
            }
        }

        public bool Contains(AirportRunway runway, AirportRunway.RunwayDirection direction)
        {
            // The direction enum picks the matching directional runway, which is then checked by
            // IsEqualTo.
            var dir = direction == AirportRunway.RunwayDirection.BaseToReciprocal ? runway.BaseDirection : runway.ReciprocalDirection;
            return Contains(dir);
        }

        public bool Contains(AirportRunway.DirectionalRunway directionalRunway)
        {
            foreach (AirportRunway.DirectionalRunway existing in _extendedRunways)
            {
                if (existing.IsEqualTo(directionalRunway))
                {
                    return true;
                }
            }
            return false;
        }

        public bool Contains(string airportCode)
        {
            foreach (AirportRunway.DirectionalRunway existing in _extendedRunways)
            {
                if (existing.Runway.AirportCode == airportCode)
                {
                    return true;
                }
            }
            return false;
        }

        public bool Contains(string airportCode, string runwayID)
        {
            foreach (AirportRunway.DirectionalRunway existing in _extendedRunways)
            {
                // A match needs both the airport code and the directional ID.
                if (existing.Runway.AirportCode == airportCode && existing.ID == runwayID)
                {
                    return true;
                }
            }
            return false;
        }

        public List<string> AirportsWithExtendedRunways()
        {
            // Returns distinct airport codes in first-seen order. The linear Contains check suits
            // the short list.
            List<string> airportCodes = new(4);

            foreach (AirportRunway.DirectionalRunway existing in _extendedRunways)
            {
                if (!airportCodes.Contains(existing.Runway.AirportCode))
                {
                    airportCodes.Add(existing.Runway.AirportCode);
                }
            }

            return airportCodes;
        }
        #endregion
    }
}
