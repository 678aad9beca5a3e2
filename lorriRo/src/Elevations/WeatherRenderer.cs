/*
 * Draws weather overlays for the vertical profile and holds the layer switches that decide which
 * overlays and airspaces are drawn. LayerSelection keeps one flag per layer and shows them in a
 * popup menu. A toggle flips a flag, reopens the menu and queues a form refresh on the next tick;
 * for the FR and VIS layers it also hands WeatherRenderer a short highlight window.
 * WeatherRenderer draws into the owning renderer's FinalG: wind barbs per altitude, cloud layer
 * blocks, low-ceiling bands and flight-condition strips. Each pass needs Route set and returns
 * early when it has fewer than two waypoints, and each pass calls _InitX first to fix the X offset
 * and right edge. The cloud, ceiling and FR passes walk Route.Clouds in order, draw the previous
 * block each time the tracked value changes, and then close the last block at the right edge.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using lorriRo.Elevations;
using SkiaSharp;

namespace lorriRo.Elevations
{
    partial class VerticalProfileRenderer
    {
        //----------- New Layers UI
        public class LayerSelection
        {
            /// <summary>
            /// The owning renderer. Toggles write highlight state into its WeatherR and call its
            /// RefreshForm.
            /// </summary>
            private VerticalProfileRenderer _renderer;

            /// <summary>
            /// Every layer starts visible. The weather passes and DrawFR read these flags, and the
            /// owning renderer's Render reads IsShown_BCDs and IsShown_Suas for its airspace pass.
            /// </summary>
            public bool IsShown_FlightConditions = true;
            public bool IsShown_Ceilings = true;
            public bool IsShown_Vis = true;
            public bool IsShown_Clouds = true;
            public bool IsShown_BCDs = true;
            public bool IsShown_Suas = true;
            public bool IsShown_Winds = true;

            public LayerSelection(VerticalProfileRenderer renderer)
            {
                _renderer = renderer;
            }

            public void ShowLayersMenu(Point mousePos)
            {
                var m = new PopupMenu("Select Visible Layers", Coordinate.Null, mousePos);
                // Row height is capped at 50 px so that the seven rows stay compact when the
                // default row is taller.
                m.RowHeight = Math.Min(m.RowHeight, 50);

                var isIfr = CurrentState.FlightPlan.IsIFR;
                // Each item shows a check image built from the flag's current value. The bound
                // handler gets the click point, which _ToggleLayer uses to reopen the menu at the
                // same place.
                m.AddItem("Flight Conditions", m.CheckImage(IsShown_FlightConditions), mousePos,
                    _ToggleLayer_FlightConditions);
                m.AddItem("Surface Visibility", m.CheckImage(IsShown_Vis), mousePos, _ToggleLayer_Vis);
                m.AddItem("Low-Ceilings", m.CheckImage(IsShown_Ceilings), mousePos, _ToggleLayer_Ceil);
                m.AddItem("Clouds Coverage", m.CheckImage(IsShown_Clouds), mousePos,
                    _ToggleLayer_Clouds);

                m.AddItem("B/C/D Airspaces", m.CheckImage(IsShown_BCDs), mousePos,
                    _ToggleLayer_BCDs);
                m.AddItem("SUA Airspaces", m.CheckImage(IsShown_Suas), mousePos,
                    _ToggleLayer_Suas);
                m.AddItem("Head/Tail Wind", m.CheckImage(IsShown_Winds), mousePos,
                    _ToggleLayer_Winds);
                m.Show();
            }

            void _ToggleLayer_FlightConditions(Coordinate coord, Point mouseLoc, Point clickPoint)
            {
                // Only FR and VIS pass a name, so only those layers get the short highlight after
                // a toggle.
                _ToggleLayer(ref IsShown_FlightConditions, clickPoint, "FR");
            }

            void _ToggleLayer_Ceil(Coordinate coord, Point mouseLoc, Point clickPoint)
            {
                _ToggleLayer(ref IsShown_Ceilings, clickPoint);
            }

            void _ToggleLayer_Vis(Coordinate coord, Point mouseLoc, Point clickPoint)
            {
                _ToggleLayer(ref IsShown_Vis, clickPoint, "VIS");
            }

            void _ToggleLayer_Clouds(Coordinate coord, Point mouseLoc, Point clickPoint)
            {
                _ToggleLayer(ref IsShown_Clouds, clickPoint);
            }

            void _ToggleLayer_BCDs(Coordinate coord, Point mouseLoc, Point clickPoint)
            {
                _ToggleLayer(ref IsShown_BCDs, clickPoint);
            }

            void _ToggleLayer_Suas(Coordinate coord, Point mouseLoc, Point clickPoint)
            {
                _ToggleLayer(ref IsShown_Suas, clickPoint);
            }

            void _ToggleLayer_Winds(Coordinate coord, Point mouseLoc, Point clickPoint)
            {
                _ToggleLayer(ref IsShown_Winds, clickPoint);
            }

            /// <summary>
            /// The flag is passed by ref, so one method can flip whichever field the handler names.
            /// The highlight state is set before the flip, and the refresh runs later, after the
            /// menu is shown again.
            /// </summary>
            private void _ToggleLayer(ref bool _layerFlag, Point clickPoint, string layerName = null)
            {
                if (layerName != null)
                {
                    _renderer.WeatherR.IsFirstRenderOnce = true;
                    _renderer.WeatherR.LastToggledLayerName = layerName;
                    // The highlight lasts 300 ms after the toggle; IsFirstRenderOnce also holds it
                    // for the next DrawFR.
                    _renderer.WeatherR.FirstFrRenderExpire = Time.ApplicationTime + Time.FromMilliseconds(300);
                }
                _layerFlag = !_layerFlag;
                // The menu is shown again after each toggle so that several layers can be changed
                // in one visit.
                ShowLayersMenu(clickPoint);
                Platform.Instance.ExecuteOnNextTick(() =>
                {
                    // The refresh waits for the next tick; RefreshForm must be set by now, or
                    // Invoke throws.
                    _renderer.RefreshForm.Invoke("LayerToggled");
                });
            }
        }

        //----------- Weather Renderer
        public class WeatherRenderer
        {
            /// <summary>
            /// Renderer and s_Renderer both hold the constructor argument; the drawing helpers
            /// below go through s_Renderer.
            /// </summary>
            public readonly VerticalProfileRenderer Renderer;

            /// <summary>
            /// Availability is read once in the constructor. A database that becomes ready later is
            /// not picked up by this instance.
            /// </summary>
            private bool _areWindsAvailable;
            private bool _areCloudsAvailable;

            /// <summary>
            /// Must be assigned before any render pass. Every pass checks Route.Count before it
            /// draws.
            /// </summary>
            public WaypointList Route;
            private VerticalProfileRenderer s_Renderer;
            /// <summary>
            /// One config and one barb-data object are reused for all barbs. RenderWinds overwrites
            /// speed, centre and graphics before each barb is drawn.
            /// </summary>
            private Weather.WindBarbRenderer.DrawConfigI _barbConfig = new Weather.WindBarbRenderer.DrawConfigI(10, -5, 6, -3, 5);
            private Weather.WindBarbRenderer.BarbData _barbData = new Weather.WindBarbRenderer.BarbData();

            /// <summary>
            /// Read by _InitX: when true, weather X positions are shifted by the renderer's
            /// zero-distance margin.
            /// </summary>
            public bool UseLeftPixelOffset;
            private int _xOffset;
            private bool _drawCloudsOpaque;
            /// <summary>
            /// Right edge for the closing block of each pass. _InitX sets it from the raw FindX,
            /// without _xOffset.
            /// </summary>
            private int MaxX;

            /// <summary>
            /// Indexed by the two-bit coverage value from _DrawCloudCoverageLayer.
            /// _DrawCloudCvgBlock returns before index 0 is read, so the entries used are 1 to 3.
            /// </summary>
            private iPen[] _cvgPens = new iPen[] {
                iPens.Green_Brighter_Width2,
                iPens.Yellow_Width2,
                iPens.Orange_Width2,
                iPens.Black_Width2 //maxed out
            };

            /// <summary>
            /// Points at one of the two static stamp sets. RenderClouds picks the set on each call.
            /// </summary>
            SKPaint[] _cloudStamps;
            private static SKPaint[] s_cloudStamps, s_cloudStampsTransparent;

            /// <summary>
            /// Lookup tables indexed directly by a byte code and giving feet. _GetAltitude reads
            /// them.
            /// </summary>
            ushort[] _ceilingByteToFt = Clouds.Region.CeilingByteToFt;
            ushort[] _baseByteToFt = Clouds.Region.BaseByteToFt;
            ushort[] _topByteToFt = Clouds.Region.TopByteToFt;
            public string LastToggledLayerName;
            /// <summary>
            /// Starts true, but a highlight also needs layerName to equal LastToggledLayerName,
            /// which is null until the first FR or VIS toggle, so nothing is highlighted at first.
            /// </summary>
            public bool IsFirstRenderOnce = true;
            public Time FirstFrRenderExpire = Time.Zero;

            /// <summary>
            /// A static threshold shared by all renderers, compared against cloud coverage. 70
            /// &gt;&gt; 6 is 1, so the weakest coverage that passes it picks stamp index 1.
            /// </summary>
            public static int MinCoverage256 = 70;

            public WeatherRenderer(VerticalProfileRenderer renderer)
            {
                this.Renderer = renderer;
                s_Renderer = renderer;
                _areWindsAvailable = Winds.Database.IsReadyForUse;
                _areCloudsAvailable = Clouds.Database.IsReadyAndRecent;
                // The stamp images are loaded on the first construction only, and later instances
                // reuse the static sets.
                _CreateCloudStamps();
            }

            /// <summary>
            /// Expression-bodied, so it always returns the renderer's current FinalG.
            /// </summary>
            Graphics s_RendererG => s_Renderer.FinalG;

            /// <summary>
            /// These wrappers add _xOffset, so weather X values line up with distance zero when
            /// UseLeftPixelOffset is on.
            /// </summary>
            int s_RendererFindX(Distance distFromStart) => _xOffset + s_Renderer.FindX(distFromStart);
            int s_RendererFindX(IntegerFloats.Scalar10 normDistFromStart) => _xOffset + s_Renderer.FindX(normDistFromStart);
            int s_RendererFindY(Altitude alt) => s_Renderer.FindY(alt);

            /// <summary>
            /// Called at the start of every pass, because LeftMarginPixels_ZeroDistance is
            /// recomputed on each Render of the owner.
            /// </summary>
            private void _InitX()
            {
                // Normalized distance 1024 is the route end, so MaxX equals LeftMarginPixels +
                // XMax.
                this.MaxX = s_Renderer.FindX(new IntegerFloats.Scalar10(1024));
                // With the offset on, weather X positions are moved right past the padding so they
                // line up with distance zero.
                _xOffset = UseLeftPixelOffset ? s_Renderer.LeftMarginPixels_ZeroDistance : 0;
            }

            //------

            public void RenderWinds()
            {
                if (!this.Renderer.Layers.IsShown_Winds)
                    return;

                // Winds need both the database flag and a route with at least two waypoints to
                // place samples along.
                if (!_areWindsAvailable || this.Route.Count < 2)
                    return;
                if (!Winds.Database.IsEnabled)
                    return; //2/19/19 - still return, until the db loads again.

                _InitX();

                var sz = s_Renderer.Size;
                // Altitudes whose Y falls in the bottom 40 px are skipped, which keeps barbs off
                // the lowest part of the image.
                var h = sz.Height - 40;

                var wdb = Winds.Database.Instance;
                int altitudeCount = wdb.MetaData.AltitudesFeet.Count;

                short[] srtm = s_Renderer.Data.Elevations.MaxElevations;
                // Pixels per elevation sample across the full image width, used to map a barb's X
                // back to an index into srtm.
                double ppSample = (double)sz.Width / srtm.Length;

                var elvPen = CurrentState.IsNightMode ? iPens.Gray : iPens.Black;

                _barbData.DrawData.g = s_RendererG;
                // One SKPath is shared by every DrawBarbs call in this pass and is disposed when
                // the pass ends.
                using (var path = new SKPath())
                {
                    for (int i = 0; i < altitudeCount; i++)
                    {
                        var alt = Altitude.FromFeet( wdb.MetaData.AltitudesFeet[i]);
                        var y = s_RendererFindY(alt);
                        // Altitudes are walked upward; once one falls within 12 px of the top, all
                        // the higher ones would too, so the method stops.
                        if (y < 12)
                            return;

                        if (y > h)
                            continue;

                        // No barb is drawn left of 35 px at first; after each drawn barb this
                        // limit moves to 42 px past it.
                        int beginPixels = 35;
                        int endPixels = sz.Width;
                        // One wind sample is tried per 5 px of width. For example, 990 px gives
                        // 198 steps, each GraphWidthDistance / 198 long in whole feet.
                        int barbCount = sz.Width / 5;

                        var trend = Distance.FromFeet(s_Renderer.GraphWidthDistance.Feet / barbCount);
                        var dist = Distance.Zero;
                        
                        for (int p = 0; p < barbCount; p++)
                        {
                            var sample = this.Route.GetWindSample(dist);
                            dist += trend;
                            // An empty sample skips the step; dist has already advanced.
                            if (sample == null)
                                continue;
                            var x = s_RendererFindX(dist);
                            if (x > endPixels || x < beginPixels)
                                continue;

                            Point pos = new Point(x, y);
                            // Turns pixel X into an elevation sample index; the next lines clamp
                            // it to the last sample when X reaches the right edge.
                            int srtmSampleNum = (int)(x / ppSample);
                            if (srtmSampleNum >= srtm.Length)
                                srtmSampleNum = srtm.Length - 1;

                            var elv = Altitude.FromFeet(srtm[srtmSampleNum]);
                            int td;

                            // Each drawn barb pushes the next allowed X 42 px further on so that
                            // barbs do not overlap.
                            if (sample.CalculateTailWind(i, Altitude.Zero, out td) && x >= 50)
                            {
                                beginPixels = x + 42;

                                // A td of zero or more counts as a head wind; its sign also
                                // decides which way the arrowhead points.
                                bool isHeadWind = td >= 0;
                                int tdAbs = Math.Abs(td);

                                // Winds of 2 kt or less along the track are drawn only as a dot.
                                if (tdAbs <= 2)
                                {
                                    s_RendererG.FillEllipse(iBrushes.Black, new Rectangle(pos.X - 2, pos.Y - 2, 4, 4));
                                    continue;
                                }

                                byte windSpd = (byte)tdAbs;
                                // For positive td the vertex is at x+2 with arms back to x-3, so
                                // the arrowhead points right. Negative td mirrors it so that it
                                // points left.
                                int windOffsetY = td > 0 ? 2 : -2;
                                int windOffsetX = td > 0 ? -3 : 3;
                                s_RendererG.DrawLine( elvPen, x + windOffsetY, y, x + windOffsetX, y - 3);
                                s_RendererG.DrawLine( elvPen, x + windOffsetY, y, x + windOffsetX, y + 3);

                                var cfg = _barbConfig;
                                var bd = _barbData;
                                // Speed, centre and graphics are set on the shared barb data
                                // before Configure_ForVertProfile and DrawBarbs read it.
                                bd.windSpd = windSpd;
                                bd.isWindVariable = false;
                                bd.center = pos;
                                var c = iBrushes.Black;
                                bd.SetGraphics(elvPen, null, c, 21);
                                bd.DrawData.Configure_ForVertProfile(cfg, bd, isHeadWind);
                                Weather.WindBarbRenderer.DrawBarbs(bd, 0, true, false, path);
                            }
                        }
                    }
                }
            }

            public void RenderClouds(bool opaque)
            {
                if (!_areCloudsAvailable || this.Route.Count < 2)
                    return;
                if (!Clouds.Database.IsEnabled)
                    return; //2/19/19 - still return, until the db loads again.

                this._drawCloudsOpaque = opaque;
                // Opaque stamps use alpha 255. Transparent ones use 80 for SCT and BKN and 120 for
                // OVC.
                _cloudStamps = opaque ? s_cloudStamps : s_cloudStampsTransparent;

                _InitX();

                // Cloud layers are drawn before low ceilings, so ceiling bands paint over any
                // cloud blocks they overlap.
                if (this.Renderer.Layers.IsShown_Clouds)
                    _RenderCloudLayers();

                if (this.Renderer.Layers.IsShown_Ceilings)
                    _RenderLowCeilings();
            }

            private void _RenderLowCeilings()
            {
                var c = s_RendererG.Canvas;
                // lastCeil starts at 0, so the block before the first ceiling change is dropped by
                // the zero check in _DrawCloudCeilingBlock.
                byte lastCeil = 0;
                int lastX = 0;
                // Starts at short.MaxValue so the first sample's ground elevation always becomes
                // the minimum.
                short elvFt = short.MaxValue;

                var distFromEnd = new IntegerFloats.Scalar10(0);
                int x;

                foreach(var sample in this.Route.Clouds)
                {
                    var cloud = sample.Cloud;
                    if(sample.GroundElevFt < elvFt)
                    {
                        elvFt = sample.GroundElevFt;
                    }
    
                    if(cloud._cloudCeiling != lastCeil)
                    {
                        // DistRatio uses a scale 64 times finer than Scalar10; adding 32 before >>
                        // 6 rounds it to the 0..1024 scale.
                        distFromEnd._Units = (sample.DistRatio + 32) >> 6;
                        x = s_RendererFindX( distFromEnd);
                    
                        // Each block ends where the ceiling changes, and it uses the lowest ground
                        // elevation seen since the block started.
                        this._DrawCloudCeilingBlock(c, lastX, x, lastCeil, elvFt);
                        lastCeil = cloud._cloudCeiling;
                        lastX = x;
                        elvFt = sample.GroundElevFt;
                    }
                }

                // This closes the last ceiling block at the route's right edge, unless the last
                // change already reached it.
                if(this.MaxX > lastX)
                    this._DrawCloudCeilingBlock(c, lastX, this.MaxX, lastCeil, elvFt);
            }

            private void _RenderCloudLayers()
            {
                var c = s_RendererG.Canvas;

                var distFromEnd = new IntegerFloats.Scalar10(0);
                int x, lastX = s_RendererFindX(new IntegerFloats.Scalar10(1024));

                int lastVal = 0;
                int lastIdx = 0;

                byte lastByte = 0;

                //Fix at top:
                Altitude alt;

                // The scan goes down from layer 9 and starts drawing at the first layer whose base
                // is below the top of the graph.
                int i = 9;
                // i never goes below 0. If no layer base reaches the graph top, i ends at 0 and
                // layers 0 to 15 are all scanned.
                for (; i > 0; i--)
                {
                    //Iterate until we find a cloud with it's base less than the height, that shouldn't be included in the display.
                    if (Clouds.CloudLayer_Alts[i - 1].Item1 >= this.s_Renderer.MaxElevation.Feet)
                        break;
                }
                // Layer indices run up to 15, so CloudLayer_Alts and GetLayerValue must cover 16
                // layers.
                for (int i_end = i; i_end <= 15; i_end++)
                {
                    // The block state is reset for each layer, so blocks never join across layers.
                    lastVal = 0;
                    lastX = 0;

                    lastByte = 0;
                    lastIdx = 0;

                    var ln = Clouds.CloudLayer_Alts[i_end];
                    int ele = ln.Item1;
                    // Item2 goes to FindThicknessY, so it is used as a thickness in feet rather
                    // than an altitude.
                    int top = ln.Item2;
                    // Layer 0 steps its base in 1000 ft units, and the other layers in 250 ft
                    // units.
                    int k = i_end == 0 ? 1000 : 250;

                    var thicknessY = s_Renderer.FindThicknessY(Altitude.FromFeet(top));
                    // Layers thinner than one pixel at the current vertical scale are skipped
                    // entirely.
                    if (thicknessY < 1)
                        continue;

                    foreach (var sample in this.Route.Clouds)
                    {
                        var cloud = sample.Cloud;
                        var newByte = cloud.GetLayerValue( i_end);

                        // A byte is only decoded when it differs from the previous one, so runs of
                        // equal bytes cost nothing.
                        if (newByte != lastByte)
                        {
                            //Properly handles null clouds.
                            var layer = new Clouds.CloudLayerEntry(newByte);

                            var newVal = layer.CoverageLevel;
                            var newIdx = layer._AltMinDev250;

                            // A jump of more than one 250 ft step in the layer base starts a new
                            // block even if the coverage stays the same.
                            bool isOverAdjacentRange = newIdx != lastIdx && Math.Abs(newIdx - lastIdx) > 1;

                            if (newVal != lastVal || isOverAdjacentRange)
                            {
                                distFromEnd._Units = (sample.DistRatio + 32) >> 6;
                                x = s_RendererFindX(distFromEnd);

                                // This uses >= while the closing block further down uses >;
                                // coverage exactly at MinCoverage256 is therefore treated
                                // differently at the end.
                                if (lastVal >= MinCoverage256)
                                {
                                    // Example: a layer base of 3000 ft, index 4 and k = 250 give a
                                    // block bottom at 4000 ft.
                                    int bottomAlt = ele + k * lastIdx;
                                    alt = Altitude.FromFeet(bottomAlt);
                                    this._DrawCloudBlock(c, lastVal, lastX, x, alt, thicknessY);
                                }

                                lastX = x;
                                lastVal = newVal;
                                lastIdx = newIdx;
                            }
                        }
                    }

                    if (this.MaxX > lastX && lastVal > MinCoverage256)
                    {
                        int bottomAlt = ele + k * lastIdx;
                        alt = Altitude.FromFeet(bottomAlt);
                        this._DrawCloudBlock(c, lastVal, lastX, this.MaxX, alt, thicknessY);
                    }
                }
            }

            /// <summary>
            /// Draws a coverage band between two altitudes, widened by SampleCount (200) feet below
            /// and above, splitting it at every change of the two-bit coverage value picked out by
            /// getVal.
            /// </summary>
            private void _DrawCloudCoverageLayer(SKCanvas c, Func<Clouds.Cloud, byte> getVal, int loAltFt, int hiAltFt,
                iPen outlinePen = null)
            {
                outlinePen = outlinePen ?? iPens.DarkMagenta_Width6;

                int loAltPixel = s_RendererFindY( Altitude.FromFeet(loAltFt - SampleCount));
                int hiAltPixel = s_RendererFindY( Altitude.FromFeet(hiAltFt + SampleCount));

                var distFromEnd = new IntegerFloats.Scalar10(0);

                byte lastCvgByteVal = 0;
                int lastX = 0;

                byte cvgByteVal;
                int x;
                short elvFt = short.MaxValue;

                foreach (var sample in this.Route.Clouds)
                {
                    var cloud = sample.Cloud;
                    if(sample.GroundElevFt < elvFt)
                    {
                        elvFt = sample.GroundElevFt;
                    }

                    cvgByteVal = getVal(cloud);
                    // The top two bits select coverage 0..3, which index _cvgPens; zero draws
                    // nothing.
                    cvgByteVal >>= 6;

                    if (cvgByteVal == lastCvgByteVal)
                        continue;

                    distFromEnd._Units = (sample.DistRatio + 32) >> 6;

                    x = s_RendererFindX(distFromEnd);

                    this._DrawCloudCvgBlock(c, outlinePen, lastCvgByteVal, lastX, x, loAltPixel, hiAltPixel);

                    lastCvgByteVal = cvgByteVal;
                    lastX = x;
                    elvFt = sample.GroundElevFt;
                }

                if (this.MaxX > lastX)
                    this._DrawCloudCvgBlock(c, outlinePen, lastCvgByteVal, lastX, this.MaxX, loAltPixel, hiAltPixel);
            }

            /// <summary>
            /// The wide outline pen is drawn first and the coverage pen over it, so the outline
            /// shows as a border around the coloured rectangle.
            /// </summary>
            private void _DrawCloudCvgBlock(SKCanvas c, iPen outlinePen, byte val, int startX, int endX, int btmY, int topY)
            {
                int i = val;
                if (i < 1)
                    return;

                var paint = _cvgPens[i];
                var r = iRect.CreateLTRB(startX, topY, endX, btmY);
                c.DrawRect(r, outlinePen);
                c.DrawRect(r, paint);
            }

            private Altitude _GetAltitude(byte b, ushort[] byteToFtMap)
            {
                var ft = byteToFtMap[b];
                return Altitude.FromFeet(ft);
            }

            private void _DrawCloudCeilingBlock(SKCanvas c, int startX,
                int endX, byte ceil, short grndElev)
            {
                // Zero means no ceiling, and byte values above 131 are not drawn.
                if (ceil == 0 || ceil > 131)
                    return;

                var alt = _GetAltitude(ceil, _ceilingByteToFt);
                // Ceiling heights are AGL, so ground elevation is added to get MSL.
                alt.Feet += grndElev;

                // Y grows downward, so the band runs upward from the ceiling altitude.
                int btmY = s_RendererFindY(alt);
                // The top 15 px are kept clear; this is the same limit as for cloud blocks.
                if (btmY <= 15)
                    return;

                int topY = btmY - 6;//top of band
                // With topY six pixels above btmY, this needs btmY to be at least 21 for the band
                // to be drawn.
                if (topY >= 15 && topY < btmY)
                {
                    var rect = iRect.CreateLTRB(startX, topY, endX, btmY);
                    c.DrawRect(rect, iPens.White_Width2);

                    var fr = _GetCeilFR(ceil);
                    // ReportColorBrushes is indexed as 1 + rating, the same mapping that
                    // _DrawFRBlock uses.
                    var brush = Weather.ReportColorBrushes[1 + (byte)fr];
                    // The fill is inset by 1 px on each side so the white outline stays visible,
                    // and it is skipped when the band is narrower than 3 px.
                    if (rect.Width >= 3)
                    {
                        rect = iRect.CreateLTRB(startX + 1, topY + 1, endX - 1, btmY - 1);
                        c.DrawRect(rect, brush.CurrentBrush.Paint);
                    }
                }
            }

            /// <summary>
            /// The categories are checked from best to worst. For example, a byte of 70 is at least
            /// 63 but below 105, so it gives MVFR.
            /// </summary>
            static Weather.FRType _GetVisFR(byte visByte)
            {
                if (visByte == 0)
                    return Weather.FRType.UNKNOWN;
                else if (visByte >= 105)
                    return Weather.FRType.VFR;
                else if (visByte >= 63)
                    return Weather.FRType.MVFR;
                else if (visByte >= 21)
                    return Weather.FRType.IFR;
                else
                    return Weather.FRType.LIFR;
            }

            /// <summary>
            /// For example, 110 gives MVFR. The ceiling block accepts bytes 1 to 131, so drawn
            /// ceilings from 128 to 131 rate VFR.
            /// </summary>
            static Weather.FRType _GetCeilFR(byte ceilByte)
            {
                if (ceilByte == 0)
                    return Weather.FRType.UNKNOWN;
                else if (ceilByte >= 128)
                    return Weather.FRType.VFR;
                else if (ceilByte >= 104)
                    return Weather.FRType.MVFR;
                else if (ceilByte >= 64)
                    return Weather.FRType.IFR;
                else
                    return Weather.FRType.LIFR;
            }

            /// <summary>
            /// Draws graphics for SCT, BKN and OVC only.
            /// </summary>
            private static void _CreateCloudStamps()
            {
                // The static null check makes the images load on the first call only. Slot 0 is
                // null in both sets, matching coverage >> 6 == 0.
                if (s_cloudStamps == null)
                {
                    var skSCT = Bitmap.SKDecode(Constants.ImagesDir + @"Palettes/cloudstamp_SCT.png", SKAlphaType.Unpremul);
                    var skBKN = Bitmap.SKDecode(Constants.ImagesDir + @"Palettes/cloudstamp_BKN.png", SKAlphaType.Unpremul);
                    var skOVC = Bitmap.SKDecode(Constants.ImagesDir + @"Palettes/cloudstamp_OVC.png", SKAlphaType.Unpremul);
                    s_cloudStamps = new SKPaint[]
                    {
                        null,
                        _CreateCloudStamp(skSCT, 255),
                        _CreateCloudStamp(skBKN, 255),
                        _CreateCloudStamp(skOVC, 255)
                    };
                    s_cloudStampsTransparent = new SKPaint[]
                    {
                        null,
                        _CreateCloudStamp(skSCT, 80),
                        _CreateCloudStamp(skBKN, 80),
                        _CreateCloudStamp(skOVC, 120)
                    };
                }
            }

            /// <summary>
            /// The bitmap is tiled in both directions to fill any rectangle, and the paint's alpha
            /// sets how strongly the stamp shows.
            /// </summary>
            private static SKPaint _CreateCloudStamp(SKBitmap img, byte alpha)
            {
                return new SKPaint()
                {
                    Shader = SKShader.CreateBitmap(img, SKShaderTileMode.Repeat, SKShaderTileMode.Repeat),
                    Color = new SKColor(255,255,255,alpha)
                };
            }

            private void _DrawCloudBlock(SKCanvas c, int cvgLevel, int startX, int endX,
                Altitude btmAlt, int thicknessY)
            {              
                int btmY = s_RendererFindY(btmAlt);
                // Blocks whose bottom is at or above 15 px are dropped, and the top is clamped at
                // 15 px to keep the FR strips clear.
                if (btmY <= 15)
                    return;

                int topY = btmY - thicknessY;

                if (topY < 15)
                    topY = 15;

                // Coverage >> 6 selects the stamp; index 0 is null, which is why blocks below
                // MinCoverage256 are skipped before reaching here.
                int idx = cvgLevel >> 6;

                // For example, coverage 200 gives index 3 (the OVC stamp), and coverage 70 gives
                // index 1 (the SCT stamp).
                var stamp = _cloudStamps[idx];
                var rect = iRect.CreateLTRB(startX, topY, endX, btmY);
                c.DrawRect(rect, stamp);
                c.DrawRect(rect, iPens.BlueDark);
            }

            static Weather.FRType _GetFR(Clouds.Cloud cloud)
            {
                var vis = _GetVisFR(cloud._vis);
                var ceil = _GetCeilFR(cloud._cloudCeiling);
                // The worse of the visibility and ceiling categories wins; this relies on FRType
                // values rising as conditions get worse.
                return ((byte)vis > (byte)ceil) ? vis : ceil;
            }

            static Weather.FRType _GetFR_Ceil(Clouds.Cloud cloud)
            {
                return _GetCeilFR(cloud._cloudCeiling);
            }

            static Weather.FRType _GetFR_Vis(Clouds.Cloud cloud)
            {
                return _GetVisFR(cloud._vis);
            }


            /// <summary>
            /// These static paints are shared by all instances: a 1 px black outline and a 3 px
            /// orange highlight.
            /// </summary>
            static SKPaint _frOutlinePen = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = SKColors.Black };
            static SKPaint _frHighlightBrush = new SKPaint { Style = SKPaintStyle.StrokeAndFill, StrokeWidth = 3, Color = SKColors.Orange };

            /// <summary>
            /// Each entry holds the Y band (top, bottom) and the rating function; the index is the
            /// mode passed to _DrawFR.
            /// </summary>
            static (int min, int max, Func<Clouds.Cloud, Weather.FRType> frFn)[] _frConfigs = new[]
            {
                 ( 0, 6, (Func<Clouds.Cloud, Weather.FRType>)_GetFR)
                ,( 0 , 6 , (Func<Clouds.Cloud, Weather.FRType>)_GetFR_Ceil)
                ,( 6 , 12, (Func<Clouds.Cloud, Weather.FRType>)_GetFR_Vis)
            };

            /// <summary>
            /// A highlight is active while the one-shot flag is set or until the time set by the
            /// last FR or VIS toggle has passed.
            /// </summary>
            public bool IsFirstFrRender => IsFirstRenderOnce || Time.ApplicationTime < FirstFrRenderExpire;

            /// <summary>
            /// The FR strip uses rows 0 to 6 and the VIS strip rows 6 to 12, so the two stack at
            /// the top. The one-shot flag is cleared after both are drawn.
            /// </summary>
            public void DrawFR()
            {
                var layers = this.Renderer.Layers;
                if (layers.IsShown_FlightConditions)
                    _DrawFR(0, "FR");
                if (layers.IsShown_Vis)
                    _DrawFR(2, "VIS");

                IsFirstRenderOnce = false;
            }

            void _DrawFR(int mode, string layerName)
            {
                if (!_areCloudsAvailable || this.Route.Count < 2)
                    return;
                if (!Clouds.Database.IsEnabled)
                    return; //2/19/19 - still return, until the db loads again.

                // Example of the highlight: VIS 6..12 becomes 7..14 (7.2 and 14.4 truncated), and
                // FR 0..6 becomes 0..7.
                var (y1, y2, frFn) = _frConfigs[mode];
                if (IsFirstFrRender && layerName == LastToggledLayerName)
                {
                    // The layer just toggled is drawn 20% lower and larger while its highlight
                    // lasts.
                    y1 = (int)(y1 * 1.2);
                    y2 = (int)(y2 * 1.2);
                }

                _InitX();

                var c = s_RendererG.Canvas;

                //Flight conditions working on adjacent samples.
                var distFromEnd = new IntegerFloats.Scalar10(0);
                // lastX = -1 and UNKNOWN mean the first change draws an UNKNOWN block from -1 to
                // the first X, which gets an outline but no fill.
                int lastX = -1;
                int tx;
                var lastFR = Weather.FRType.UNKNOWN;

                foreach (var sample in this.Route.Clouds)
                {
                    var cloud = sample.Cloud;

                    // Each mode uses the rating function frFn from its config.
                    var cellFr0 = frFn(cloud);

                    if (cellFr0 == lastFR)
                        continue;

                    distFromEnd._Units = (sample.DistRatio + 32) >> 6;

                    tx = s_RendererFindX(distFromEnd);

                    _DrawFRBlock(layerName, c, lastFR, lastX, tx, y1, y2);

                    lastFR = cellFr0;
                    lastX = tx;
                }
                // The closing block ends at route end plus _xOffset, unlike MaxX, which leaves the
                // offset out.
                distFromEnd._Units = 1024;
                tx = s_RendererFindX(distFromEnd);

                if (tx > lastX)
                    _DrawFRBlock(layerName, c, lastFR, lastX, tx, y1, y2);
            }

            /// <summary>
            /// The drawing order is fill, then highlight, then the 1 px black outline, so the
            /// outline stays on top.
            /// </summary>
            void _DrawFRBlock(string layerName, SKCanvas c, Weather.FRType frRating, int startX, int endX, int top, int btm)
            {
                var r = iRect.CreateLTRB(startX, top, endX, btm);
                // UNKNOWN (0) draws no fill, only the outline and any highlight.
                if (frRating > 0)
                {
                    var brush = Weather.ReportColorBrushes[1 + (byte)frRating];
                    c.DrawRect(r, brush.CurrentBrush.Paint);
                }
                if (IsFirstFrRender && layerName == LastToggledLayerName)
                {
                    c.DrawRect(r, _frHighlightBrush);
                }
                c.DrawRect(r, _frOutlinePen);
            }
        }
    }
}
