/*
 * Draws the ownship layer of the map: the rotated aircraft icon, an optional course line with an
 * arrowhead, a compass rose around the aircraft, a dynamic distance ring reaching to the screen
 * focal point, fixed distance rings chosen by zoom level, and glide-range rings traced over
 * terrain. Render computes the aircraft screen position and heading angle, then asks each nested
 * helper to prepare; each PrepareToDraw caches its screen geometry and returns whether to draw.
 * _Render then draws the prepared pieces in a fixed order, either at once or as a deferred GL
 * render task. The nested helpers hold a back-reference to the layer and read its
 * AirplaneScreenLocation and TrueNorthAngleR, so Render must refresh those before any helper runs.
 * The glide computation is split into four chunks run on successive frames and double-buffered, so
 * drawing only ever uses a finished set of points.
 */
namespace lorriRo.MapLayers
{
    using global::System;
    using global::System.Collections.Generic;
    using Point = global::System.Drawing.Point;
    using PointF = global::System.Drawing.PointF;
    using Rectangle = global::System.Drawing.Rectangle;
    using Color = global::System.Drawing.Color;
    using static lorriRo.Charts;
    using lorriRo.Data;
    using static lorriRo.Utilities;
    using static lorriRo.Weather;
    using lorriRo.Elevations;
    using lorriRo.SKExtensions;

    /// <summary>
    /// One layer is expected to be active at a time: the constructor publishes itself through the
    /// static Instance, and the loaded icon with its half sizes is also kept in static fields
    /// shared by every instance.
    /// </summary>
    public class AirplaneLayer : Map.VectorLayer
    {
        public AirplaneLayer(string iconFolder, string iconBaseFilename,
                System.Collections.Generic.Dictionary<int, int[]> distanceCirclesNauticalMiles)
            : base(Map.VectorLayer.Type.AirplaneLayer)
        {
            this.IsGLEnabled = true;

            // Instance is overwritten by each new layer, so static members such as
            // GlideRange.IsEmergencyMode and DefaultShowDangerRing act on the most recently
            // constructed layer.
            AirplaneLayer.Instance = this;

            this._icon = new MapIcon(this);
            // Configure throws when neither the named icon nor the fallback icon can be loaded, so
            // the layer cannot be constructed without an icon.
            this._icon.Configure(iconFolder, iconBaseFilename);

            // The dictionary maps a zoom-level-equivalent key to the ring distances drawn at that
            // zoom; it is kept by reference, not copied.
            this._fixedRings = new FixedRings(this, distanceCirclesNauticalMiles);
            this._dynRings = new DynamicRings(this);
            this._compassRose = new CompassRose(this);
            this._distFont = iFonts.GetSizedFont(Constants.IsCompactLayout ? iFonts.Tahoma12Bold : iFonts.Tahoma13Bold);
            this._glide = new GlideRange(this);
        }

        public bool ShowCompassRose;
        CompassRose _compassRose;

        public bool ShowDynamicDistanceRings;
        public bool ShowTimeOnDynamicDistanceRing;
        private DynamicRings _dynRings;
        /// <summary>
        /// DynamicRings.PrepareToDraw returns false while Time.ApplicationTime is earlier than this
        /// value, which delays the ring without changing any setting.
        /// </summary>
        public static Time EarliestTimeToDrawDynamicDistRing;

        public bool ShowFixedDistanceRings;
        private FixedRings _fixedRings;

        private GlideRange _glide;
        /// <summary>
        /// Set by MapIcon._LoadIcon; HalfWidth and HalfHeight are half the bitmap size and are used
        /// to place the overlay so the bitmap is centred on the aircraft.
        /// </summary>
        public static AlphaBitmap Icon;
        private static int HalfWidth;
        private static int HalfHeight;
        private MapIcon _icon;

        public bool ShowCourseLine;
        /// <summary>
        /// Starts far from any real speed so the first speed-based course line always takes the
        /// current GPS speed.
        /// </summary>
        int _lastCourseLineKnots = 9999999;

        /// <summary>
        /// Map rotation minus the true-north offset; adding it to a true angle gives the matching
        /// screen angle. Render sets it each frame before the helpers read it.
        /// </summary>
        public Angle TrueNorthAngleR;
        /// <summary>
        /// Only changed when the precise position moves a whole pixel from the last accepted value,
        /// so the icon and rings do not jitter on sub-pixel noise.
        /// </summary>
        public Point AirplaneScreenLocation;

        public static AirplaneLayer Instance { get; private set; }

        Angle? CurrentBearing => lorriRo.Data.FlightData.Instance.CurrentBearing;

        /// <summary>
        /// One instance reused every frame: _PrepareDrawCourseLine writes it and _DrawCourseLine
        /// reads it, possibly on the GL thread.
        /// </summary>
        private _CourseLineData _courseLineData = new _CourseLineData();
        private iFont _distFont;

        /// <summary>
        /// Last precise position accepted into AirplaneScreenLocation, kept per axis.
        /// </summary>
        private PointF _lastScreenLocF;
        /// <summary>
        /// Heading used for the course line, replaced only when the new heading differs by more
        /// than one base unit.
        /// </summary>
        Angle _lastCourseLineAngle;

        // Thread-safe ============================
        //  these values are setup in a single thread: either the UI thread
        // (if non-GL) or the SAME separate-thread for GL rendering:
        //  They are used and cleared after use in the Renderer (maybe as different thread if GL),

        bool _drawExtras;
        /// <summary>
        /// These flags are written in Render and consumed by _Render; the three ring flags are only
        /// refreshed when _drawExtras is true, and otherwise keep earlier values that _Render does
        /// not read.
        /// </summary>
        bool _drawCourseLine;
        bool _drawGlideRing;
        bool _drawDynRings;
        bool _drawFixedRings;

        //  END - Thread-safe ========================

        public static string GetDynamicRingEteHours(Distance radius, int knots)
        {
            // Hours to cover the ring radius at the given speed; knots must be non-zero, which
            // AnnotateDistance ensures by asking for the time only at 40 knots or more.
            double hrs = radius.InNauticalMiles / knots;

            // Compared against the static _lastEteHrs, which every caller shares, so the value
            // shown smooths across all rings that display a time.
            double diff = hrs - _lastEteHrs;

            const double OneMin = 1 / 60.0;
            // Threshold tiers: one second for times under a minute, ten seconds under an hour,
            // thirty seconds otherwise; a smaller change keeps the previous value.
            double threshold =
                hrs < OneMin ? 1.0 / 3600.0
                : hrs < 1 ? 1.0 / 360.0
                    : 1.0 / 120.0;
            if (Math.Abs(diff) > threshold)
                _lastEteHrs = hrs;

            // Above one minute the stored value is replaced by hrs rounded to the nearest 1/360
            // hour (ten seconds), whatever the threshold step did; for example 10 nm at 120 knots
            // gives 0.0833 h, stored as 30/360 h and shown as five minutes.
            if (hrs > OneMin)
                _lastEteHrs = (1 / 360.0) * Math.Round(hrs * 360);

            hrs = _lastEteHrs;
            return (Time.FromHours(hrs)).ShortDisplayString();
        }


        public void ConfigureIcon(string iconFolder, string iconBaseFilename)
        {
            // Configure marks the overlay dirty, so the next MapIcon.Draw removes the old overlay
            // and builds one from the new bitmap.
            _icon.Configure(iconFolder, iconBaseFilename);
        }

        public override void DontRender(Map map)
        {
            // The icon lives in a separate image overlay rather than the base image, so it has to
            // be hidden explicitly when this layer is skipped.
            _icon.OnDontRender();
        }

        public override void Render(Map map)
        {
            // Only false in non-georeferenced plate mode without georeference data; the icon is
            // then hidden and nothing else of this layer is prepared or drawn.
            if (_icon.CanShow() == false)
                return;

            // compute our airplane screenloc
            float x, y;
            // Projected with float precision so the one-pixel tests below compare against
            // fractional positions.
            map.Projection.CoordToScreenXY_PreciseF(map.MapInfo.GpsLocation, out x, out y);
            // Each axis is updated on its own only after it has moved at least one pixel from the
            // last accepted value, e.g. 100.4 then 100.9 keeps X at 100.
            if (Math.Abs(x - _lastScreenLocF.X) >= 1)
            {
                _lastScreenLocF.X = x;
                this.AirplaneScreenLocation.X = (int)Math.Round(x);
            }

            if (Math.Abs(y - _lastScreenLocF.Y) >= 1)
            {
                _lastScreenLocF.Y = y;
                this.AirplaneScreenLocation.Y = (int)Math.Round(y);
            }

            // Saved on the layer because the compass rose, fixed rings and dynamic rings all
            // rotate their angles by it.
            this.TrueNorthAngleR = map.Projection.Rotation - map.MapInfo.TrueNorthOffset;

            // Screen angle of the aircraft: the true GPS course turned by the same rotation,
            // normalised before the icon and the course line use it.
            Angle angle = map.MapInfo.GpsCourse + map.Projection.Rotation - map.MapInfo.TrueNorthOffset;

            angle.Normalize();

            // Prepared before the location check so the smoothed course-line heading keeps
            // tracking; the endpoints come from MapInfo.GpsLocationXY.
            _drawCourseLine = _PrepareDrawCourseLine(map, angle);

            if (map.MapInfo.GpsLocation.IsValid == false)
            {
                // With no valid position the icon is hidden and no render step runs for this
                // frame.
                _icon.OnInvalidLocation();
                return;
            }

            // While the plate browser is showing, the rose, distance rings and glide ring are all
            // skipped and the icon is drawn faded.
            _drawExtras = UI.Instance.IsPlateBrowserShowing == false;
            if (_drawExtras)
            {
                // Each PrepareToDraw runs on the same thread as this method and caches what its
                // Draw will need, so the Draw calls in _Render only read cached state.
                _drawGlideRing = _glide.PrepareToDraw(map);
                _drawDynRings = _dynRings.PrepareToDraw(map);
                _drawFixedRings = _fixedRings.PrepareToDraw(map);
            }

            // With GL enabled the drawing is queued as a task that captures map and angle; the
            // prepared flags and helper fields must not be changed until that task has run.
            if (this.IsGLEnabled)
                AddRenderTask("AirplaneLayer", null, () => _Render(map, angle));
            else
                _Render(map, angle);
        }

        private void _Render(Map map, Angle angle)
        {
            // When this licence mode is enabled nothing of the layer is drawn, not even the icon.
            if (lorriRo.Licensing.License.Modes.GarbeTro.IsEnabled)
                return;

            // The icon goes first, then the course line, so the rings and labels drawn afterwards
            // appear over them.
            _icon.Draw(map, angle);

            if (_drawCourseLine)
                _DrawCourseLine(map.ImageManager.BaseImageG);

            if (_drawExtras)
            {
                // Normally the glide ring goes under the rose and distance rings; in emergency
                // mode it is drawn last so it sits on top.
                var drawGlideBeforeRings = _drawGlideRing && GlideRange.IsEmergencyMode == false;
                if (drawGlideBeforeRings)
                    _glide.Draw(map);

                _compassRose.Draw(map);

                if (_drawDynRings)
                    _dynRings.Draw(map);

                if (_drawFixedRings)
                    _fixedRings.Draw(map);

                var drawGlideAfterRings = _drawGlideRing && GlideRange.IsEmergencyMode == true;
                if (drawGlideAfterRings)
                    _glide.Draw(map);
            }
        }

        private bool _PrepareDrawCourseLine(Map map, Angle heading)
        {
            // Screen length in pixels of the course line when no ETE length is configured.
            const int length = 100;

            // Heading changes of one base unit or less are ignored so the line does not flip
            // between neighbouring angles.
            var headingDiff = Math.Abs(heading.BaseUnits - _lastCourseLineAngle.BaseUnits);
            if (headingDiff > 1) // this avoids flip-flopping of small angle change
                _lastCourseLineAngle = heading;

            // The line needs normal drawing mode, the setting on, zoom equivalent 6 or more and a
            // GPS course; any failure returns false and the previous line data is left unused.
            if (map.QuickDrawMode == false
                            && this.ShowCourseLine
                            && map.MapInfo.ZoomLevelEquiv >= 6)
            {
                if (GPS.Instance.Course.HasValue)
                {
                    int x1 = map.MapInfo.GpsLocationXY.X;
                    int y1 = map.MapInfo.GpsLocationXY.Y;

                    int x2;
                    int y2;

                    // Setting ranges: below 1 draws a fixed 100 pixel line, 1 to 999 scales the
                    // line with ground speed, 1000 and above draws (value - 1000) nautical miles.
                    int eteSec = CurrentState.Settings.CourseLineEteLength;

                    // Turns the clockwise-from-up heading into the x = cos, y = sin screen
                    // convention: heading 0 becomes -90°, whose sine of -1 points up the screen.
                    Angle rightOfHeading = _lastCourseLineAngle - Angle.RightAngle;

                    bool isInBounds = true;
                    if (eteSec >= 1)
                    {
                        // ETE calc 
                        Distance travelDist;
                        if (eteSec < 1000)
                        {
                            int gpsSpeed = CurrentState.Aircraft.Speed.Knots;
                            int lastKnotsDelta = Math.Abs(_lastCourseLineKnots - gpsSpeed);
                            // Speed hysteresis: the stored speed changes only when it differs by
                            // more than 2 knots and by at least 1/16 of the current speed, e.g.
                            // 150 to 160 knots updates (10 >= 10) but 150 to 155 does not.
                            if (lastKnotsDelta > 2 && lastKnotsDelta >= gpsSpeed >> 4)
                                _lastCourseLineKnots = gpsSpeed;

                            // Distance is stored knots times the setting divided by 60, in
                            // nautical miles: 120 knots with a setting of 5 gives 10 nm.
                            travelDist =
                                Distance.FromNauticalMiles(_lastCourseLineKnots * eteSec * (1.0 / 60));
                        }
                        else
                        {
                            _lastCourseLineKnots = 0;
                            // E.g. a setting of 1025 gives a 25 nm line; clearing the stored speed
                            // makes the next speed-based frame take the current speed again.
                            travelDist = Distance.FromNauticalMiles(eteSec - 1000);
                        }

                        // The endpoint follows the unsmoothed GPS course, while the arrowhead
                        // later uses the smoothed heading.
                        Coordinate ptC =
                            Utilities.Geo.FindCoordinateAtDistanceAndBearing(map.MapInfo.GpsLocation, travelDist, map.MapInfo.GpsCourse);

                        map.Projection.CoordToScreenXY(ptC, out x2, out y2);

                        int xd = x2 - x1;
                        int yd = y2 - y1;
                        // Compared squared to avoid a square root: lines shorter than 40 or longer
                        // than 4000 pixels on screen are not drawn.
                        int sqrDist = (xd * xd) + (yd * yd);
                        const int SqrMinDist = 40 * 40; // min pixel length for line
                        const int SqrMaxDist = 4000 * 4000; // max pixel length for line
                        if (sqrDist < SqrMinDist || sqrDist > SqrMaxDist)
                            isInBounds = false;
                    }
                    else
                    {
                        // fixed-length line
                        _lastCourseLineKnots = 0;
                        // Fixed-length line: 100 pixels from the aircraft along the smoothed
                        // heading.
                        x2 = System.Convert.ToInt32(x1 + (length * rightOfHeading.CosOf()));
                        y2 = System.Convert.ToInt32(y1 + (length * rightOfHeading.SinOf()));
                    }

                    if (isInBounds)
                    {
                        // Overwrites the shared data object in place; _DrawCourseLine reads
                        // whatever was written last.
                        _CourseLineData l = _courseLineData;
                        l.x1 = x1;
                        l.y1 = y1;
                        l.x3 = x2;
                        l.y3 = y2;
                        l.angle2 = rightOfHeading;

                        return true;
                    }
                }
            }
            return false;
        }

        private void _DrawCourseLine(Graphics g)
        {
            _CourseLineData d = _courseLineData;

            int x1 = d.x1;
            int y1 = d.y1;
            int x3 = d.x3;
            int y3 = d.y3;

            iPen pen;
            // Pen depends on flight state and night mode: wider lines while in flight.
            if (FlightPhaseManager.Instance.IsInFlight == false)
                pen = CurrentState.IsNightMode ? iPens.BlueDark : iPens.Blue_Width2;
            else
                pen = CurrentState.IsNightMode ? iPens.BlueDark_Width2 : iPens.Blue_Width3;

            const int degRight = 90;

            using var path = new global::SkiaSharp.SKPath();

            // The line starts at the stored aircraft position and ends at the stored endpoint; the
            // arrowhead barbs start from that endpoint.
            path.MoveTo((float)Convert.ToInt32(x1), (float)Convert.ToInt32(y1));
            path.LineTo(x3, y3);
            Angle rightOfHeading = d.angle2;
            {
                // arrow on side opposite degRight
                Angle r = rightOfHeading + Angle.FromDegrees(degRight + 55);
                // The two barbs point at +145° and +215° from the line's direction, that is 35°
                // either side of straight back, each 15 pixels long.
                path.LineTo((float)Convert.ToInt32(x3 + 15 * r.CosOf()), Convert.ToInt32(y3 + 15 * r.SinOf()));

                // final arrow part on side toward degRight
                path.MoveTo(x3, y3);
                // The second barb restarts at the tip so the two barbs form a V rather than a
                // continuous zigzag.
                r = r + Angle.FromDegrees(70);
                path.LineTo((float)Convert.ToInt32(x3 + 15 * r.CosOf()), (float)Convert.ToInt32(y3 + 15 * r.SinOf()));
            }

            g.Canvas.DrawPath(path, pen.Paint);
        }

        // Draws the distance from the center to a point on a ring, with an optional ETE line,
        //  and returns the distance shown
        private Distance AnnotateDistance(Map map, Angle angleToAnnotation, PixelCount pixels,
                iPen outline, iPen connector, bool includeTime,
                Point center, Coordinate centerCoord, Distance lastDist)
        {
            // The ring point is converted back to a coordinate so the label shows the true ground
            // distance from centerCoord rather than a pixel-scaled estimate.
            Point ringPt = GetPoint(center, angleToAnnotation, pixels);
            Coordinate ringLoc = map.Projection.ScreenXYToCoord(ringPt.X, ringPt.Y);
            Distance dist = centerCoord.FindDistance(ringLoc);

            // From 60000 feet up the distance is rounded to whole nautical miles (10.4 nm shows
            // 10); the check that follows then keeps lastDist when the change is under 1/128 of
            // the new value, e.g. under 93 feet at 12000 feet.
            if (dist.Feet >= 60000)
                dist = Distance.FromNauticalMiles((int)(dist.InNauticalMiles + 0.5));

            // keep the last value when the change is tiny, so the label doesn't flicker
            if (lastDist.IsValid && Math.Abs(dist.Feet - lastDist.Feet) < dist.Feet >> 7)
                dist = lastDist;

            // The label anchor sits 35 pixels beyond the ring along the same angle.
            Point labelPt = GetPoint(center, angleToAnnotation, new PixelCount(pixels.Value + 35));

            string value, units;
            dist.GetText(out value, out units, false, false);
            string text = value + " " + units;

            // A second line with the travel time is added only when the caller asks, the setting
            // is on, ground speed is at least 40 knots and the measure tool is hidden.
            if (includeTime && this.ShowTimeOnDynamicDistanceRing
                    && map.MapInfo.GpsSpeedKnots.Knots >= 40
                    && AviationMap.MeasureTool.Instance.IsVisible == false)
            {
                text = text + "\r\n" + GetDynamicRingEteHours(dist, map.MapInfo.GpsSpeedKnots.Knots);
            }

            // Rings under 300 pixels get a connector line out to the label; larger rings put the
            // label straight on the ring point.
            if (pixels.Value < 300)
                map.ImageManager.BaseImageG.DrawLine(connector, ringPt.X, ringPt.Y, labelPt.X, labelPt.Y);
            else
                labelPt = ringPt;

            var textSize = _distFont.MeasureText(text);
            // Centres the text box on the anchor point.
            labelPt.X -= textSize.Width / 2;
            labelPt.Y -= textSize.Height / 2;

            // The background box is 3 pixels wider and 1 pixel taller than the text and is filled,
            // then outlined, before the text is drawn.
            Rectangle rect = new Rectangle(labelPt.X, labelPt.Y, textSize.Width + 3, textSize.Height + 1);
            map.ImageManager.BaseImageG.FillRectangle(_distBackgroundBrush, rect);
            map.ImageManager.BaseImageG.DrawRectangle(_distOutline, rect);

            iFont.Drawing.DrawText(text, _distFont, map.ImageManager.BaseCanvas, _distTextColor,
                    new Rectangle(labelPt.X, labelPt.Y, textSize.Width, textSize.Height), 1);

            // Returned so callers that keep state, like the compass rose, can pass it back as
            // lastDist next frame.
            return dist;
        }

        /// <summary>
        /// Same radius on both axes.
        /// </summary>
        private Point GetPoint(Point centerPoint, Angle angleInDegrees, PixelCount pixelDistance)
            => GetPoint(centerPoint, angleInDegrees, pixelDistance, pixelDistance);

        // 0° points up the screen, angles increase clockwise
        private Point GetPoint(Point centerPoint, Angle angleInDegrees, PixelCount pixelDistanceX, PixelCount pixelDistanceY)
        {
            // Angle is clockwise from up: with a 100 pixel radius, 90° gives (cx + 100, cy) and 0°
            // gives (cx, cy - 100), because negating and subtracting 90° turns the cosine and sine
            // terms into +sin and -cos.
            angleInDegrees = Angle.FromDegrees(-angleInDegrees.DegreesD - 90);

            // Fixed-point trig: the two right shifts total 25 bits, and the first 8 are applied
            // before multiplying by the pixel count so the int product stays smaller.
            return new Point
            {
                X = centerPoint.X - ((pixelDistanceX.Value * (angleInDegrees.CosOf_s25() >> 8)) >> 17),
                Y = centerPoint.Y + ((pixelDistanceY.Value * (angleInDegrees.SinOf_s25() >> 8)) >> 17)
            };
        }

        private global::SkiaSharp.SKPoint GetPoint(global::SkiaSharp.SKPoint centerPoint, Angle angleInDegrees, PixelCount pixelDistance)
            => GetPoint(centerPoint, angleInDegrees, pixelDistance, pixelDistance);

        private global::SkiaSharp.SKPoint GetPoint(global::SkiaSharp.SKPoint centerPoint, Angle angleInDegrees,
                PixelCount pixelDistanceX, PixelCount pixelDistanceY)
        {
            // Same conversion as the Point version, done in base units; 1440 base units equal 90°
            // by the constants in GlideRange.
            angleInDegrees = Angle.FromBaseUnits(-angleInDegrees.BaseUnits - 1440);

            return new global::SkiaSharp.SKPoint
            {
                // Results are truncated to whole pixels even though SKPoint holds floats.
                X = (int)(centerPoint.X - ((pixelDistanceX.Value * (angleInDegrees.CosOf_s25() >> 8)) >> 17)),
                Y = (int)(centerPoint.Y + ((pixelDistanceY.Value * (angleInDegrees.SinOf_s25() >> 8)) >> 17))
            };
        }

        /// <summary>
        /// Draws a ring with tick marks and heading labels centred on the aircraft, a course line
        /// and bearing ball on its rim, and a label giving the ground distance its radius spans. It
        /// reads position and north angle from the owning layer, so Render must have updated them
        /// first.
        /// </summary>
        class CompassRose
        {
            private readonly AirplaneLayer _layer;

            public Point AirplaneScreenLocation => _layer.AirplaneScreenLocation;
            Angle? CurrentBearing => _layer.CurrentBearing;

            public Angle TrueNorthAngleR => _layer.TrueNorthAngleR;

            private Point GetPoint(Point centerPoint, Angle angleInDegrees, PixelCount pixelDistanceX, PixelCount pixelDistanceY)
                => _layer.GetPoint(centerPoint, angleInDegrees, pixelDistanceX, pixelDistanceY);

            public CompassRose(AirplaneLayer apLayer)
            {
                _layer = apLayer;
            }

            /// <summary>
            /// Outline and inner pens of several widths; ticks and rim are drawn once with a thick
            /// outline pen and again with a thinner inner pen for contrast.
            /// </summary>
            iPen _compassOutline2 = new iPen(iColors.Map.CompassRoseOutline, 2);
            iPen _compassOutline3 = new iPen(iColors.Map.CompassRoseOutline, 3);
            iPen _compassOutline4 = new iPen(iColors.Map.CompassRoseOutline, 4);
            iPen _compassOutline6 = new iPen(iColors.Map.CompassRoseOutline, 6);
            iPen _compassOutline7 = new iPen(iColors.Map.CompassRoseOutline, 7);
            iPen _compassOutline3_5 = new iPen(iColors.Map.CompassRoseOutline, 3.5f);
            iPen _compassInside2 = new iPen(iColors.Map.CompassRoseInner, 2);
            iPen _compassInside3 = new iPen(iColors.Map.CompassRoseInner, 3);
            iPen _compassInside4 = new iPen(iColors.Map.CompassRoseInner, 4);
            iPen _compassInside5 = new iPen(iColors.Map.CompassRoseInner, 5);
            iPen _compassInside2_5 = new iPen(iColors.Map.CompassRoseInner, 2.5f);
            iBrush BallBrush = iBrush.Create(iColors.Map.CompassBall);
            /// <summary>
            /// Thirteen labels at 30° steps; the drawing loop uses the first twelve, with numbers
            /// in tens of degrees.
            /// </summary>
            string[] CompassNums = new string[] { "N", "3", "6", "E", "12", "15", "S", "21", "24", "W", "30", "33", "N" };
            iColor CompassNumColor = new iColor(Color.FromArgb(255, 255, 120), Color.FromArgb(160, 160, 100));
            iColor CompassNumColor_VFR = new iColor(iColors.White, iColors.Gray_Light);
            iColor CompassNorthColor = new iColor(iColors.Red, iColors.Red_Dark);
            /// <summary>
            /// Distance from the previous frame, fed back into AnnotateDistance so the label only
            /// changes on a real change.
            /// </summary>
            private Distance _lastCompassDist = Distance.Null;


            public void Draw(Map map)
            {
                // The rose is skipped while setting the altitude map mode, on non-georeferenced
                // plates, in quick-draw mode, or when turned off.
                if (UI.Instance.IsSettingAltitudeMapMode)
                    return;

                if (AviationMap.Instance.MapModeType == AviationMap.ModeType.NonGeorefPlates)
                    return;

                if (map.QuickDrawMode)
                    return;

                if (this._layer.ShowCompassRose == false)
                    return;

                bool isLarge = !Constants.IsCompactLayout;
                // 150 pixels in the compact layout, 200 otherwise.
                int radius = 150;       // radius in pixels from center to outside edge of compass rose
                if (isLarge)
                    radius += 50;

                PixelCount pixelRadiusX = new PixelCount(radius);
                PixelCount pixelRadiusY = new PixelCount(radius);
                PixelCount pixelDistance = pixelRadiusX;

                Angle northOffsetDegrees = this.TrueNorthAngleR;
                if (CurrentState.Settings.MagneticBearings)
                {
                    // With magnetic bearings the local variation is added so the labels and ticks
                    // point to magnetic north.
                    Angle v = Utilities.Geo.Variation(map.MapInfo.GpsLocation);
                    northOffsetDegrees += v;
                }

                // Square bounding box of the rim centred on the aircraft.
                Rectangle rect = new Rectangle(this.AirplaneScreenLocation.X - pixelRadiusX.Value, this.AirplaneScreenLocation.Y - pixelRadiusY.Value,
                    2 * pixelRadiusX.Value, 2 * pixelRadiusY.Value);
                int bigTickLength = 11;
                int smallTickLength = 6;

                var g = map.ImageManager.BaseImageG;
                var c = g.Canvas;
                var cT = map.TransOverlayG.Canvas;

                // Draw compass rose outline
                var centerPoint = this.AirplaneScreenLocation;
                var centerPointSk = centerPoint.ToSK();

                // baseimage =================
                g.DrawEllipse(_compassOutline6, rect);
                // First pass: thick outline pens and full tick lengths.
                DrawTicks_Simple(g, centerPointSk, pixelRadiusX, pixelRadiusY,
                    bigTickLength, smallTickLength, _compassOutline6, _compassOutline3, northOffsetDegrees, isLarge);

                // Draw smaller version of ellipse, but larger bigTick and smaller smallTick
                //   for contrasting colored outline to show on dark background colors
                g.DrawEllipse(_compassInside3, rect);
                // Second pass: thinner inner pens with ticks one pixel shorter, leaving an outline
                // edge visible on dark backgrounds.
                DrawTicks_Simple(g, centerPointSk, pixelRadiusX, pixelRadiusY,
                    bigTickLength - 1, smallTickLength - 1, _compassInside4, _compassInside2, northOffsetDegrees, isLarge);

                // both-images
                this._DrawCompassNumbers(c, cT,
                    centerPoint, pixelRadiusX, pixelRadiusY, northOffsetDegrees, isLarge);

                // Draw track/course indicator
                Angle courseAngle = map.MapInfo.GpsCourse + this.TrueNorthAngleR;
                // Rim point along the GPS course, turned into screen space.
                Point pCourse = GetPoint(centerPoint, courseAngle, pixelRadiusX, pixelRadiusY);

                // The course spoke is only drawn at zoom equivalent 6 or more, the same limit the
                // course line uses.
                if (map.MapInfo.ZoomLevelEquiv >= 6)
                {
                    var courseLinePen = CurrentState.IsNightMode ? iPens.BlueDark_Width2 : iPens.Blue_Width3;

                    g.DrawLine(courseLinePen, centerPoint.X, centerPoint.Y, pCourse.X, pCourse.Y);
                }
                // bearing ball
                if (this.CurrentBearing.HasValue)
                {
                    // The bearing ball is drawn on both the base image and the translucent
                    // overlay, fill first, then a 2 pixel outline.
                    pCourse = GetPoint(centerPoint, this.CurrentBearing.Value + this.TrueNorthAngleR,
                                pixelRadiusX, pixelRadiusY);
                    Rectangle r = new Rectangle(pCourse.X - 6, pCourse.Y - 6, 12, 12);
                    g.FillEllipse(BallBrush, r);
                    map.TransOverlayG.FillEllipse(BallBrush, r);
                    map.TransOverlayG.DrawEllipse(_compassOutline2, r);
                    g.DrawEllipse(_compassOutline2, r);
                }

                // Annotate the compass rose with the distance it covers
                Distance d;
                Angle heading;
                // Distance and course from the map centre to the aircraft decide where the
                // distance label goes.
                Utilities.Geo.FindDistanceCourse(map.MapInfo.CenterLocation, CurrentState.Aircraft.Location,
                        out d, out heading);

                if (d.Feet < 1200)
                {
                    // if we're close to center of screen, owner may have tracking off
                    // so we need to make font position outside compass rose
                    // Since we don't know direction of aircraft from center of screen,
                    // use a fixed heading = 45 degrees
                    heading = Angle.FromDegrees(45);
                }
                else if (AviationMap.Instance.TrackingAirplane)
                    heading.Degrees += 90;


                // Turns the chosen label direction into screen space.
                heading.Degrees = heading.Degrees + this.TrueNorthAngleR.Degrees;

                // have to adjust distance back by n pixels to match past implementations
                pixelDistance.Value = pixelDistance.Value - 20;
                // The annotation uses the rim radius minus 20 pixels and the aircraft position as
                // the distance origin; the returned distance is kept for the next frame.
                this._lastCompassDist = _layer.AnnotateDistance(map,
                            heading,
                            pixelDistance,
                            this._compassOutline2,
                            this._compassOutline4,
                            false,
                            this.AirplaneScreenLocation,
                            map.MapInfo.GpsLocation,
                            this._lastCompassDist);

            }

            private void _DrawCompassNumbers(global::SkiaSharp.SKCanvas c, global::SkiaSharp.SKCanvas cT,
                    Point centerPoint,
                    PixelCount pixelRadiusX, PixelCount pixelRadiusY,
                    Angle northOffsetDegrees,
                    bool isLarge)
            {
                // Labels sit this many pixels inside the rim: 27 in the large layout, 22 in the
                // compact one.
                int textInset = isLarge ? 27 : 22;   // pixels inward from the outside edge
                iFont defaultFont = isLarge ? iFonts.Tahoma16 : iFonts.Tahoma13Bold;

                // One- and two-character sizes, used to centre labels and to build the screen
                // margins.
                var sz = defaultFont.MeasureText("0");
                var doubleWidth = defaultFont.MeasureText("00");

                // VFR and custom maps use the white/gray label colours instead of the yellow ones.
                iColor compassNumColor = AviationMap.Instance.IsVFRorCustom
                            ? CompassNumColor_VFR : CompassNumColor;

                // make "safe borders" so we don't end
                //  up drawing outside the image
                int safeRight = Constants.Width - doubleWidth.Width - 1;
                // A label is drawn only when its centre is more than a two-character width or
                // height from every screen edge.
                int safeLeft = doubleWidth.Width + 1;
                int safeBottom = Constants.Height - doubleWidth.Height - 1;
                int safeTop = doubleWidth.Height + 1;

                // Twelve labels at 30° steps; the tick index picks the text, e.g. 90° gives index
                // 3, "E".
                for (int textAngle = 0; textAngle < 360; textAngle += 30)
                {
                    int tickIndex = textAngle / 30;

                    string numText = CompassNums[tickIndex];

                    var sizeOfNumTxt = numText.Length < 2 ? sz : doubleWidth;

                    // Each label angle is turned by the north offset so labels stay aligned with
                    // the map's north.
                    Angle pAngle = Angle.FromDegrees(textAngle + northOffsetDegrees.Degrees);
                    Point pText = GetPoint(centerPoint,
                            pAngle,
                            new PixelCount(pixelRadiusX.Value - textInset),
                            new PixelCount(pixelRadiusY.Value - textInset));

                    // Ensure text is inside the extreme sides of the screen
                    if (pText.X > safeLeft && pText.Y > safeTop
                            && pText.X < safeRight && pText.Y < safeBottom)
                    {
                        // Shifts by half the text size so the label is centred on the computed
                        // point.
                        pText.X = pText.X - (sizeOfNumTxt.Width >> 1); // by half of Width
                        pText.Y = pText.Y - (sizeOfNumTxt.Height >> 1); // then by half of Height

                        // Only the north label at 0° uses the red north colour.
                        iColor textColor = (textAngle == 0 ? CompassNorthColor : compassNumColor);

                        // Drawn to the base canvas and again to the translucent overlay canvas so
                        // it shows on both images.
                        iFont.Drawing.DrawTextOutlined(numText, defaultFont, c, textColor, iColors.Black,
                                pText.X, pText.Y, 2);

                        // TransImage
                        iFont.Drawing.DrawTextOutlined(numText, defaultFont, cT, textColor, iColors.Black,
                                pText.X, pText.Y, 2);
                    }
                }
            }

            // Draws the tick marks around the inside of the compass rose
            private void DrawTicks_Simple(Graphics g, global::SkiaSharp.SKPoint centerPoint,
                    PixelCount pixelRadiusX, PixelCount pixelRadiusY,
                    int bigTickLength, int smallTickLength,
                    iPen bigPen, iPen smallPen,
                    Angle northOffsetDegrees,
                    bool isLarge)
            {
                // The large layout lengthens big ticks by 2 pixels and small ticks by 1.
                if (isLarge)
                {
                    bigTickLength += 2;
                    smallTickLength += 1;
                }
                // Inner radii for short and long ticks; each tick runs from the rim inward to one
                // of these.
                var smallRadius = (new PixelCount(pixelRadiusX.Value - smallTickLength)
                                                        , new PixelCount(pixelRadiusY.Value - smallTickLength));

                var bigRadius = (new PixelCount(pixelRadiusX.Value - bigTickLength)
                                                        , new PixelCount(pixelRadiusY.Value - bigTickLength));

                // Draw tick marks on the inside of the outline Ellipse
                const int degreeMarkInc = 10;
                var pc1 = bigPen.Paint;
                var pc2 = smallPen.Paint;

                // 36 ticks every 10°: multiples of 90° use the long tick and big pen, other
                // multiples of 30° the long tick and small pen, the rest the short tick and small
                // pen.
                for (int a = 0; a < 360; a += degreeMarkInc)
                {
                    Angle angle = Angle.FromDegrees(a + northOffsetDegrees.DegreesD);
                    (PixelCount rx, PixelCount ry) r;
                    SkiaSharp.SKPaint p;

                    if ((a % 90) == 0)
                    {
                        r = bigRadius;
                        p = pc1;  // big ticks at prime angles
                    }
                    else if ((a % 30) == 0)
                    {
                        r = bigRadius;
                        p = pc2; // slightly-big ticks at every 30°
                    }
                    else
                    {
                        r = smallRadius;
                        p = pc2;
                    }

                    // Rim point, then inner point, both turned by the north offset already in
                    // angle.
                    var firstPoint = _layer.GetPoint(centerPoint, angle, pixelRadiusX, pixelRadiusY);
                    var secondPoint = _layer.GetPoint(centerPoint, angle, r.rx, r.ry);
                    g.Canvas.DrawLine(firstPoint, secondPoint, p);

                }
            }
        }

        /// <summary>
        /// Draws one ring centred on the aircraft whose radius reaches the screen focal point,
        /// labelled with the ground distance. PrepareToDraw decides the radius and caches geometry;
        /// Draw picks a true geodesic arc or a plain screen circle.
        /// </summary>
        class DynamicRings
        {
            private readonly AirplaneLayer _layer;

            public Point AirplaneScreenLocation => _layer.AirplaneScreenLocation;
            Angle? CurrentBearing => _layer.CurrentBearing;

            public Angle TrueNorthAngleR => _layer.TrueNorthAngleR;

            private Point GetPoint(Point centerPoint, Angle angleInDegrees, PixelCount pixelDistanceX, PixelCount pixelDistanceY)
                => _layer.GetPoint(centerPoint, angleInDegrees, pixelDistanceX, pixelDistanceY);

            private const bool _isRingCenteredOnMeasureTool = false;

            public DynamicRings(AirplaneLayer apLayer)
            {
                _layer = apLayer;
            }

            /// <summary>
            /// Cached by PrepareToDraw for the next Draw.
            /// </summary>
            bool _centerAnnotate;
            PixelCount _pixelRadius;
            Distance _ringDist;
            Point _ownshipXY;
            Coordinate _ownshipLoc;
            Point _focalXY;

            iPen _dynamicRingPen2 = new iPen(iColors.Map.DynamicDistanceRing, 2);
            iPen _dynamicRingPen4 = new iPen(iColors.Map.DynamicDistanceRing, 4);

            public bool PrepareToDraw(Map map)
            {
                // Before EarliestTimeToDrawDynamicDistRing no ring is drawn.
                if (Time.ApplicationTime < EarliestTimeToDrawDynamicDistRing)
                    return false;

                // Skipped while the map is being panned in quick-draw mode.
                if (map.QuickDrawMode && AviationMap.Instance.IsMapPanning)
                    return false;

                // Quick-draw mode shows the ring even when the setting is off; zoom level 10 or
                // less shows none.
                bool isEnabled = map.QuickDrawMode || this._layer.ShowDynamicDistanceRings;
                if ((isEnabled == false) || (map.MapInfo.ZoomLevel <= 10))
                    return false;

                this._ownshipXY = AirplaneScreenLocation;
                this._ownshipLoc = map.MapInfo.GpsLocation;

                // Screen focal point and its coordinate define how far the ring reaches.
                _focalXY = AviationMap.Instance.GetScreenFocalPoint(out Coordinate focalLoc);

                _centerAnnotate = false;

                // Pixel radius is the screen distance from the aircraft to the focal point;
                // _ringDist is the matching ground distance.
                _pixelRadius = new PixelCount(
                        MathUtil.DistanceBetweenPoints(_ownshipXY.X, _ownshipXY.Y, _focalXY.X, _focalXY.Y));

                _ringDist = _ownshipLoc.FindDistance(focalLoc);

                // With no compass rose, or in quick-draw mode, the ring is drawn at least 150
                // pixels wide and labelled.
                if ((this._layer.ShowCompassRose == false) || map.QuickDrawMode)
                {
                    _pixelRadius = new PixelCount(Math.Max(150, _pixelRadius.Value)); // minimum radius
                    _centerAnnotate = true;
                }
                else if (_pixelRadius.Value > 250
                        || ((this._layer.ShowCompassRose == false) && (_pixelRadius.Value > 150)))
                {
                    // With the rose showing, only rings wider than 250 pixels are drawn, since
                    // smaller ones fall near the rose.
                    _centerAnnotate = true;
                }
                else
                {
                    // Show no dynamic distance rings.  Don't need it because
                    // compass rose and ownship are displayed.
                    _pixelRadius = PixelCount.Zero;
                }

                // Zero radius means Draw is not called this frame.
                return _pixelRadius.Value > 0;
            }

            public void Draw(Map map)
            {
                // First: Display filled and non-filled circles
                if (_pixelRadius.Value > 5000
                    || (_ringDist > Distance.FromNauticalMiles(100) && _pixelRadius.Value >= 250))
                {
                    // Very large rings, or long rings of 250 pixels or more, are traced point by
                    // point over the projection; others are drawn as a screen circle.
                    DrawGeoArc(map, _pixelRadius, _centerAnnotate, _ringDist, _ownshipXY, _ownshipLoc, _focalXY);
                }
                else
                {
                    DrawSimpleCircle(map, _pixelRadius, _centerAnnotate, _ringDist, _ownshipXY, _ownshipLoc, _focalXY);
                }
            }

            private void DrawGeoArc(Map map, PixelCount pixelRadius,
                    bool includeAnnotation, Distance d, Point center, Coordinate centerCoord, Point screenCenter)
            {
                var g = map.ImageManager.BaseImageG;

                // Screen circumference of the ring in pixels.
                double circumference = pixelRadius.Value * 2 * Math.PI;

                // step about 50 pixels along the ring, but at least 2°
                var angleInc = Angle.FromDegrees(50 / circumference * 360);
                // E.g. radius 1000 gives a circumference of about 6283 pixels and a step of about
                // 2.9°; radius 3000 gives about 0.95°, raised to 2°.
                var minAngleInc = Angle.FromDegrees(2);
                if (angleInc < minAngleInc)
                    angleInc = minAngleInc;

                // start at the course from the ring center toward the screen center
                Angle heading = Angle.Zero;
                Distance distance = Distance.Zero;
                // The first point lies on the course from the ring centre toward the map centre,
                // so tracing starts on screen.
                Utilities.Geo.FindDistanceCourse(centerCoord, map.MapInfo.CenterLocation, out distance, out heading);
                // Ring distance is capped at 12152230 feet.
                if (d.Feet > 12152230) // about 2000 nm
                    d.Feet = 12152230;

                int x, y;
                Angle initialAngle = Angle.Zero;
                var firstPoint = Utilities.Geo.FindCoordinateAtDistanceAndBearing(centerCoord, d, heading);
                map.Projection.CoordToScreenXY(firstPoint, out x, out y);
                global::SkiaSharp.SKPoint tPrev = new global::SkiaSharp.SKPoint(x, y);
                global::SkiaSharp.SKPoint tFirst = tPrev;
                bool done = false;

                // Caps the number of steps: with a 2° step (32 base units) the cap is 2 + 2 × 2880
                // / 32 = 182.
                int maxLoops = 2 + 2 * Angle.StraightAngle.BaseUnits / angleInc.BaseUnits;
                int numLoops = 0;
                iPen pen = AirplaneLayer.DynamicRingPenOutline;
                try
                {
                    using (var path = new global::SkiaSharp.SKPath())
                    {
                        // The path starts at the first point so a reversal can restart there.
                        path.MoveTo(tPrev);

                        while (done == false)
                        {
                            numLoops++;
                            if (numLoops > maxLoops)
                                break;

                            // Increment the angle
                            initialAngle += angleInc;

                            // Find the next point
                            var nextLoc = Utilities.Geo.FindCoordinateAtDistanceAndBearing(centerCoord,
                                d, heading + initialAngle);

                            // Convert to screen coordinates
                            map.Projection.CoordToScreenXY(nextLoc, out x, out y);
                            var nextPoint = new global::SkiaSharp.SKPoint(x, y);
                            path.LineTo(nextPoint);

                            // 5760 base units is a full 360°, so tracing forward ends after one
                            // full turn.
                            if (initialAngle.BaseUnits > 5760)
                            {
                                // We have drawn a full circle. Force an exit from the loop.
                                done = true;
                            }
                            else if (map.MapInfo.GeoPoly.ContainsGeoPoint(nextLoc) == false)
                            {
                                // A point off the map polygon still gets its line segment; tracing
                                // then restarts from the first point in the opposite direction,
                                // and leaving the map a second time ends it.
                                if (angleInc.BaseUnits <= 0)
                                {
                                    // already going the other way, and still off the map
                                    done = true;
                                }
                                else
                                {
                                    // go back to the first point and draw the other direction
                                    angleInc.BaseUnits = -angleInc.BaseUnits;
                                    // Resets the angle so the reverse pass counts from the first
                                    // point again.
                                    initialAngle = Angle.Zero;

                                    tPrev = tFirst;
                                    path.MoveTo(tPrev);
                                }
                            }
                            else
                            {
                                // Only points inside the map polygon advance tPrev.
                                tPrev = nextPoint;
                            }
                        } // End draw all points

                        // double-stroke so the ring shows on any background
                        g._sgraphics.DrawPath(path, pen.Paint);
                        g._sgraphics.DrawPath(path, iPens.Black_Width2.Paint);
                    }
                }
                catch (Exception ex)
                {
                    // For safety sake, return without drawing
                    Log.Warn("DrawGeoArc() - failed with exception: {0}", ex);
                }

                // Annotate the distance
                AnnotateDynamicDistanceRing(map, includeAnnotation, pixelRadius, center, screenCenter, centerCoord);
            }

            private void DrawSimpleCircle(
                Map map,
                PixelCount pixelRadius,
                bool includeAnnotation,
                Distance d,
                Point center, Coordinate centerCoord, Point screenCenter)
            {
                // Plain case: the screen ellipse is accurate enough for this radius.
                Graphics g = map.ImageManager.BaseImageG;

                // Not complex: make a simple circle
                Rectangle rect = new Rectangle(center.X - pixelRadius.Value,
                        center.Y - pixelRadius.Value,
                        pixelRadius.Value * 2, pixelRadius.Value * 2);

                // Thick ring pen, then a 2 pixel black line on top, the same double stroke the arc
                // uses.
                g.DrawEllipse(AirplaneLayer.DynamicRingPenOutline, rect);
                g.DrawEllipse(iPens.Black_Width2, rect);

                // Annotate
                AnnotateDynamicDistanceRing(map, includeAnnotation, pixelRadius, center, screenCenter, centerCoord);
            }

            private void AnnotateDynamicDistanceRing
            (
                Map map,
                bool includeAnnotation,
                PixelCount pixelRadius,
                Point center,
                Point screenCenter,
                Coordinate centerCoord
            )
            {
                Angle phi;
                // Screen direction from the ring centre toward the focal point.
                Angle bearing = Angle.FromDegrees(
                        MathUtil.AngleBetweenPoints(center.X, center.Y, screenCenter.X, screenCenter.Y));
                double circumference = pixelRadius.Value * 2 * Math.PI;

                if (includeAnnotation)
                {
                    // The label is placed about 100 pixels of arc past that direction: radius 300
                    // gives a circumference of 1885 pixels and an offset of about 19°.
                    phi = Angle.FromDegrees(100 / circumference * 360) + bearing;

                    // Passing Distance.Null turns off AnnotateDistance's hysteresis, so the label
                    // shows the exact value each frame.
                    _layer.AnnotateDistance(map,
                            phi,
                            pixelRadius,
                            this._dynamicRingPen2,
                            this._dynamicRingPen4,
                            true,
                            center,
                            centerCoord,
                            Distance.Null);
                }
                else
                {
                    if (map.QuickDrawMode == false)
                    {
                        // Label offset 45° from the GPS course in screen space, skipped in
                        // quick-draw mode.
                        phi = map.MapInfo.GpsCourse + this.TrueNorthAngleR + Angle.FromDegrees(45);

                        _layer.AnnotateDistance(map,
                                phi,
                                pixelRadius,
                                this._dynamicRingPen2,
                                this._dynamicRingPen4,
                                true,
                                center,
                                centerCoord,
                                Distance.Null);
                    }
                } // End is a dynamic centered on the airplane
            }
        }

        /// <summary>
        /// Draws fixed-distance rings around the aircraft for the current zoom level, with a label
        /// where each ring crosses the screen upward from the aircraft. Ring point arrays are
        /// cached and rebuilt only when the zoom level changes or the aircraft moves more than a
        /// pixel.
        /// </summary>
        class FixedRings
        {
            public FixedRings(AirplaneLayer apLayer, System.Collections.Generic.Dictionary<int, int[]> distanceCirclesNauticalMiles)
            {
                _layer = apLayer;
                _distanceCirclesNauticalMiles = distanceCirclesNauticalMiles;

                // Slightly smaller font than the layer's distance labels.
                _font = iFonts.GetSizedFont(Constants.IsCompactLayout ? iFonts.Tahoma11Bold : iFonts.Tahoma12Bold);
            }

            private readonly AirplaneLayer _layer;
            private iFont _font;
            Dictionary<int, int[]> _distanceCirclesNauticalMiles;
            /// <summary>
            /// Point buffers per ring, reused across frames.
            /// </summary>
            Point[][] _fixedDistanceRingPoints;
            int _lastFixedRingZoomLevelEquiv;
            Point _lastFixedRingCenterPoint;
            /// <summary>
            /// Rings whose first point lies between these pixel distances from the aircraft are not
            /// drawn, keeping them off the compass rose.
            /// </summary>
            int _compassRoseBufferStart, _compassRoseBufferEnd;

            public Point AirplaneScreenLocation => _layer.AirplaneScreenLocation;
            Angle? CurrentBearing => _layer.CurrentBearing;

            public Angle TrueNorthAngleR => _layer.TrueNorthAngleR;

            private Point GetPoint(Point centerPoint, Angle angleInDegrees, PixelCount pixelDistanceX, PixelCount pixelDistanceY)
                => _layer.GetPoint(centerPoint, angleInDegrees, pixelDistanceX, pixelDistanceY);


            iPen _fixedRingQuick = new iPen(iColors.Map.DistanceRingOutline, 1);
            iPen _fixedRingOutline = new iPen(iColors.Map.DistanceRingOutline, 4);
            /// <summary>
            /// Outline then fill pen: each non-quick ring is drawn twice on the translucent
            /// overlay.
            /// </summary>
            iPen _fixedRingFill = new iPen(iColors.Map.DistanceRingFill);
            Point _centerPoint;
            bool _requiresUpdate;

            public bool PrepareToDraw(Map map)
            {
                if (UI.Instance.IsSettingAltitudeMapMode)
                    return false;

                if (this._layer.ShowFixedDistanceRings == false)
                    return false;

                if (this._layer.ShowCompassRose)
                {
                    // A ring falling between 120 and 165 pixels from the aircraft would overlap
                    // the rose, so it is skipped.
                    _compassRoseBufferStart = 120; // pixels
                    _compassRoseBufferEnd = 165; // pixels
                }
                else
                {
                    // Start above end makes the skip band empty, so every ring passes the test in
                    // Draw.
                    _compassRoseBufferStart = int.MaxValue;
                    _compassRoseBufferEnd = int.MinValue;
                }

                if (this._fixedDistanceRingPoints == null)
                {
                    // Buffers for three rings; Draw indexes them by ring position, so each
                    // dictionary entry is expected to list at most three distances.
                    this._fixedDistanceRingPoints = new[]{new Point[37]
                        , new Point[37]
                        , new Point[37]
                        };
                }

                // Precise integer projection used as the centre for the ring points.
                map.Projection.CoordToScreenXY_Precise(map.MapInfo.GpsLocation, out int cx, out int cy);
                _centerPoint = new Point(cx, cy);

                // need to move rings if center ownship moves off-center of display
                int xd = _centerPoint.X - _lastFixedRingCenterPoint.X;
                // Squared move compared with 1: a one-pixel move along one axis (1) keeps the
                // cache, a diagonal one (2) rebuilds it.
                int yd = _centerPoint.Y - _lastFixedRingCenterPoint.Y;
                const int SqrMaxDist = 1; // moving more than a single pixel
                int sqrDist = (xd * xd) + (yd * yd);
                // The stored zoom and centre are updated here even when the dictionary check below
                // then returns false.
                _requiresUpdate = ((this._lastFixedRingZoomLevelEquiv != map.MapInfo.ZoomLevelEquiv)
                        || (sqrDist > SqrMaxDist));
                if (_requiresUpdate)
                {
                    this._lastFixedRingZoomLevelEquiv = map.MapInfo.ZoomLevelEquiv;
                    this._lastFixedRingCenterPoint = _centerPoint;
                }

                // No distance table, or no entry for this zoom level, means no fixed rings.
                if ((this._distanceCirclesNauticalMiles == null)
                        || this._distanceCirclesNauticalMiles.ContainsKey(map.MapInfo.ZoomLevelEquiv) == false)
                {
                    return false;
                }

                return true;
            }

            public void Draw(Map map)
            {
                // Distances for the current zoom; PrepareToDraw has already confirmed the key
                // exists.
                var dcs = this._distanceCirclesNauticalMiles[map.MapInfo.ZoomLevelEquiv];

                for (int iRing = 0; iRing < dcs.Length; iRing++)
                {
                    Point[] it = this._fixedDistanceRingPoints[iRing];
                    int displayDistance = dcs[iRing];
                    Distance distance = Distance.Zero;
                    string text = "";

                    var eDisplayMode = CurrentState.Settings.DistanceDisplayMode;
                    if (eDisplayMode == Distance.DisplayModeEnum.NauticalMiles)
                    {
                        // In nautical-mile mode the table value is used as is, e.g. 5 gives 5 nm
                        // labelled "5nm".
                        distance = Distance.FromNauticalMiles(displayDistance);
                        text = displayDistance + "nm";
                    }
                    else if (eDisplayMode == Distance.DisplayModeEnum.Miles)
                    {
                        distance = Distance.FromMiles(displayDistance);
                        text = displayDistance + "mi";
                    }
                    else
                    {
                        // In the remaining mode the value is doubled and used as kilometres: 5
                        // gives a 10 km ring labelled "10km".
                        distance = Distance.FromMeters(1000 * 2 * displayDistance);
                        text = (displayDistance * 2) + "km";
                    } // End distance display mode

                    // If screen isn't centered on our position, need to recalculate because points
                    //    are relative to screen
                    if (_requiresUpdate)
                    {
                        // Rebuilds the ring points on the projection; the ref argument may return
                        // a different array, which is stored back below.
                        Map.Drawing.GeoCirclePointsCreate(map.MapInfo.GpsLocation, _centerPoint, distance, map.Projection,
                            1024, 1024,
                            ref it);

                        if (it != _fixedDistanceRingPoints[iRing])
                            _fixedDistanceRingPoints[iRing] = it;
                    }

                    int yOfAirplane = 0;
                    // Distance from the aircraft to the first ring point decides whether the ring
                    // falls on the compass rose.
                    double dist = MathUtil.DistanceBetweenPoints(AirplaneScreenLocation.X, AirplaneScreenLocation.Y, it[0].X, it[0].Y);
                    if (dist > _compassRoseBufferEnd || dist < _compassRoseBufferStart)
                    {
                        if (map.QuickDrawMode)
                        {
                            // Quick-draw mode uses a 1 pixel line on the base image; normal mode
                            // uses outline and fill pens on the translucent overlay.
                            map.ImageManager.BaseImageG.DrawLines(_fixedRingQuick, it, false);
                        }
                        else
                        {
                            map.TransOverlayG.DrawLines(_fixedRingOutline, it, false);
                            map.TransOverlayG.DrawLines(_fixedRingFill, it, false);
                        }

                        // the label goes where the ring crosses the top of the screen
                        Angle a = Angle.FromBaseUnits(-map.Projection.Rotation.BaseUnits);
                        // Bearing equal to the negated map rotation points straight up the screen,
                        // so this coordinate projects to the ring's top crossing.
                        Coordinate r = Utilities.Geo.FindCoordinateAtDistanceAndBearing(map.MapInfo.GpsLocation,
                                distance, a);

                        int gx, gy;
                        map.Projection.CoordToScreenXY(r, out gx, out gy);
                        // Positive when the crossing lies above the aircraft; the label is drawn
                        // only then, and never in quick-draw mode.
                        yOfAirplane = AirplaneScreenLocation.Y - gy;
                    }

                    // Draw rect with ring and its distance text
                    if (yOfAirplane > 0 && map.QuickDrawMode == false)
                    {
                        // Label centred horizontally on the aircraft at the crossing height.
                        Point textPos = new Point(AirplaneScreenLocation.X, AirplaneScreenLocation.Y - yOfAirplane);

                        // Center; adjust to look nice
                        var textSize = this._font.MeasureText(text);
                        textPos.X -= (textSize.Width >> 1);
                        // Centred on the crossing and lifted a further 8 pixels.
                        textPos.Y -= (textSize.Height >> 1) + 8;

                        // Put up a bkgnd color
                        Rectangle rect = new Rectangle(textPos.X
                                        , textPos.Y
                                        , textSize.Width + 1, textSize.Height + 1);

                        // Uses the layer's shared label background and text colour.
                        map.ImageManager.BaseImageG.FillRectangle(_layer._distBackgroundBrush, rect);
                        map.ImageManager.BaseImageG.DrawRectangle(_fixedRingFill, rect);

                        Rectangle textRect = new Rectangle(textPos.X, textPos.Y, textSize.Width, textSize.Height);
                        iFont.Drawing.DrawText(text, _font, map.ImageManager.BaseCanvas, _layer._distTextColor, textRect, 1);
                    } // End if we're supposed to draw the fixed rings on the current map

                    // Stops between rings when the map asks to abort.
                    if (map.AbortRendering)
                        break;
                } // End distance outlines
            }
        }

        /// <summary>
        /// Shared label styling used by AnnotateDistance and FixedRings.
        /// </summary>
        iColor _distTextColor = iColors.Black;
        iBrush _distBackgroundBrush = iBrush.Create(new iColor(iColors.White, iColors.Gray_MedLight));
        iPen _distOutline = new iPen(new iColor(iColors.Gray_Darker));

        /// <summary>
        /// Thick pen for the dynamic ring's first stroke, drawn before a black line.
        /// </summary>
        internal static iPen DynamicRingPenOutline = new iPen(iColors.Map.DynamicDistanceRing, 4, false);
        public static int QuickRingScaleThreshold = 2700000;
        /// <summary>
        /// Shared store for GetDynamicRingEteHours; its large starting value makes the first call
        /// take the new time.
        /// </summary>
        static double _lastEteHrs = 999999.0;

        // GlideRange

        public class GlideRange
        {
            /// <summary>
            /// Computes and draws glide-range rings: a green safe ring where glide rays from the
            /// aircraft first come too close to terrain, and an optional red danger ring found by
            /// tracing rays back inward from the far end. PrepareToDraw advances one 90° chunk per
            /// call, and after four chunks the newly found coordinates are swapped in and projected
            /// to screen points for Draw. Wind, turn losses and a height buffer that shrinks with
            /// AGL shape each ray.
            /// </summary>
            public GlideRange(AirplaneLayer apLayer)
            {
                this._layer = apLayer;
                // Elevation map used to sample terrain profiles along each ray.
                _elev = global::lorriRo.Elevations.ElevationService.Instance.GetOrCreateMap(0, false);
                ShowDangerRing = DefaultShowDangerRing;

                // An unusable aircraft profile switches the map setting off, so PrepareToDraw
                // returns false until the setting is turned on again.
                if (AreGlideSettingsINVALID(AircraftProfile.Current))
                {
                    CurrentState.Settings.ShowGlideRingOnMap = false;
                }
                // It points at the most recently constructed instance.
                It = this;

                // Pens start in their off state; ConfigureRendering switches them with the throb
                // state.
                _safePen = _safePenOff;
                _dangerPen = _dangerPenOff;
            }

            public const bool AllowGlideRing = true;

            public static GlideRange It { get; private set; }

            /// <summary>
            /// Emergency flag shared by every instance.
            /// </summary>
            private static bool s_IsEmergencyMode = false;
            public static bool IsEmergencyMode
            {
                get { return s_IsEmergencyMode; }
                set
                {
                    if (s_IsEmergencyMode == value)
                        return;

                    s_IsEmergencyMode = value;
                    // Only a real change is forwarded, and it reaches the current layer's glide
                    // object, not necessarily It.
                    AirplaneLayer.Instance?._glide.ConfigureRendering(value);
                }
            }

            private static bool? _DefaultShowDangerRing = false;
            /// <summary>
            /// Null lets _DetermineDangerRingVisibilty detect glide mode from speed and vertical
            /// speed; a value forces the danger ring on or off outside emergency mode.
            /// </summary>
            public static bool? ShowDangerRing = default;

            public static bool? DefaultShowDangerRing
            {
                get { return _DefaultShowDangerRing; }
                set
                {
                    _DefaultShowDangerRing = value;
                    ShowDangerRing = value;

                    // Setting the default to null or false hides a showing danger ring at once
                    // instead of waiting for the next chunk sequence.
                    if (value.HasValue == false || value.Value == false)
                    {
                        if (AirplaneLayer.Instance != null)
                            AirplaneLayer.Instance._glide._isShowingDangerRing = false;
                    }
                }
            }


            public static bool AreGlideSettingsINVALID(AircraftProfile  acp)
            {
                var gr = acp.GlideRatio;
                var gsKts = acp.BestGlideSpeedKnots;

                // Valid settings need a glide ratio above 0.1 and up to 100 and a glide speed from
                // 1 to 1000 knots; NaN fails, as does a ratio of 0.
                return double.IsNaN(gr) || gr <= 0.1 || gr > 100
                    || gsKts <= 0 || gsKts > 1000;
            }

            /// <summary>
            /// Zero means no detection timer is running; otherwise it is the time at which a
            /// pending start or end of glide mode takes effect.
            /// </summary>
            private static Time s_EarliestTimeToAutoToggleDangerRing;
            private readonly AirplaneLayer _layer;

            private ImageUtility.Color565 _safeColor = ImageUtility.Color565.Red;
            private ImageUtility.Color565 _dangerColor = ImageUtility.Color565.Green;

            private ImageUtility.Color565 _outlineColor = ImageUtility.Color565.Black;

            /// <summary>
            /// Quick pen for quick-draw mode, On and Off pens alternating with the throb state, and
            /// an outline pen drawn under the coloured pen while throb is on.
            /// </summary>
            private iPen _quickPen = new iPen(iColors.Green_Dim, iColors.Green_Brighter1, 1);
            private iPen _safePenOn = new iPen(iColors.Green_Brighter1, iColors.Green, 2);
            private iPen _safePenOff = new iPen(iColors.Green_Dim, iColors.Green_Brighter1, 2);
            private iPen _dangerPenOn = new iPen(iColors.Red, iColors.Red_Dim, 2);
            private iPen _dangerPenOff = new iPen(iColors.Red_Dim, iColors.Red_Dark, 2);
            private iPen _outlinePen = new iPen(iColors.Black, iColors.Gray, 4);

            private bool _isShowingDangerRing;
            private bool _isEmergencyMode, _isThrobOn;
            /// <summary>
            /// Next time PrepareToDraw toggles the throb, 700 ms after the last toggle.
            /// </summary>
            private Time _timeToToggleThrob;

            // the following don't need to be "static" because
            //     they get set once, and we're not trying to support changes at runtime
            private int _penWidth;
            private iPen _safePen, _dangerPen;
            public static int LineThicknessBoost = 0;
            public static bool IsThrobbingEnabled = true;
            /// <summary>
            /// Thick lines add one pixel to every glide pen width the next time ConfigureRendering
            /// runs.
            /// </summary>
            public static bool UseThickLines
            {
                get { return GlideRange.LineThicknessBoost > 0; }
                set
                {
                    if (UseThickLines == value)
                        return;
                    LineThicknessBoost = value ? 1 : 0;
                }
            }
            /// <summary>
            /// Rays per plotted point; the shortest safe ray or longest danger ray of each group of
            /// three is kept.
            /// </summary>
            private const int GroupSize = 3;

            /// <summary>
            /// Results stay drawable until this time, set 7 seconds after each completed sequence.
            /// </summary>
            private Time ResultsExpiration;

            // _FindNextPointChunk() support variables
            private int _chunkIndex;
            private const int PointCount = 60; // 6° apart
            /// <summary>
            /// Each chunk covers 90° (ChunkAngleIncr) and runs on a separate PrepareToDraw call.
            /// </summary>
            private const int ChunkCount = 4;
            private const int PointsPerChunk = PointCount / ChunkCount; // = 15
            /// <summary>
            /// Samples per ray profile; the low count is used at or below 10000 feet and the high
            /// count above.
            /// </summary>
            private const int ElevSamples_Lo = 60;
            private const float InvElevSamples_Lo = 1 / 60.0f;
            private const int ElevSamples_Hi = 120;
            private const float InvElevSamples_Hi = 1 / 120.0f;
            /// <summary>
            /// Current sample count and its inverse, chosen at the start of each sequence.
            /// </summary>
            private int ElevSamples;
            private float InvElevSamples;
            /// <summary>
            /// A sequence may start once ApplicationTime passes this; zero forces one on the next
            /// call.
            /// </summary>
            private Time _timeToFindResult;
            private Time _timeFindStarted;
            /// <summary>
            /// Three rays 2° apart give 6° per plotted point, matching 60 points around the circle.
            /// </summary>
            public static Angle RayAngleIncr = Angle.FromBaseUnits(32); // 2°
            public static Angle ChunkAngleIncr = Angle.FromBaseUnits(1440); // 90°
            /// <summary>
            /// Origin snapshot taken at sequence start, so all four chunks trace from the same
            /// point and altitude.
            /// </summary>
            private Coordinate _acLoc;
            private Altitude _acAlt;
            private float _glideRatio;
            private int _glideSpeedKts;
            /// <summary>
            /// Glide ratio divided by glide speed; multiplied by ground speed it gives the glide
            /// ratio over the ground used for each ray's length.
            /// </summary>
            private float _invDescentRateKts;
            /// <summary>
            /// Fall rate used for the extra loss in steep turns.
            /// </summary>
            private double _glideFallRateFps;
            private float _glideRatioDanger;
            private int _glideSpeedKtsDanger;
            private float _invDescentRateKtsDanger;

            private lorriRo.Elevations.ElevationMap _elev;
            /// <summary>
            /// Total rays per sequence, 60 points times 3; _AdjustAltitudeForTurn also folds turn
            /// angles above this value.
            /// </summary>
            public const int RayCount = 180;
            /// <summary>
            /// Point at the low or high resolution arrays selected for the sequence.
            /// </summary>
            private Altitude[] _elevations;
            private short[] _safeBuffer;

            /// <summary>
            /// Displayed sets and sets being built; _FindNextPointChunk swaps them when a sequence
            /// completes, so a half-finished ring is never drawn.
            /// </summary>
            private Coordinate[] _furthestLocsSafe = new Coordinate[PointCount];
            private Coordinate[] _furthestLocsDanger = new Coordinate[PointCount];
            private Coordinate[] _nextFurthestLocsSafe = new Coordinate[PointCount];
            private Coordinate[] _nextFurthestLocsDanger = new Coordinate[PointCount];

            /// <summary>
            /// Screen points projected from the displayed coordinates on every frame, so the ring
            /// follows panning without a new trace.
            /// </summary>
            private global::SkiaSharp.SKPoint[] _furthestPtsSafe = new global::SkiaSharp.SKPoint[PointCount];
            private global::SkiaSharp.SKPoint[] _furthestPtsDanger = new global::SkiaSharp.SKPoint[PointCount];

            // Lo resolution up to 10000', Hi resolution above
            private Altitude[] _elevationsLo = new Altitude[60];
            /// <summary>
            /// Buffer heights in feet added to each terrain sample for the safe ring.
            /// </summary>
            private short[] _safeBufferLo = new short[60];
            private Altitude[] _elevationsHi = new Altitude[120];
            private short[] _safeBufferHi = new short[120];

            // local winds
            List<Winds.Wind> _winds = new List<Winds.Wind>();
            Winds.Wind _localWind;
            Angle _currentCourse;

            /// <summary>
            /// True until seven seconds after the last completed sequence.
            /// </summary>
            public bool IsReadyToDraw => Time.ApplicationTime < ResultsExpiration;

            public Point AirplaneScreenLocation => _layer.AirplaneScreenLocation;
            Angle? CurrentBearing => _layer.CurrentBearing;

            public Angle TrueNorthAngleR => _layer.TrueNorthAngleR;

            private Point GetPoint(Point centerPoint, Angle angleInDegrees, PixelCount pixelDistanceX, PixelCount pixelDistanceY)
                => _layer.GetPoint(centerPoint, angleInDegrees, pixelDistanceX, pixelDistanceY);

            private void _ToggleThrob()
            {
                _isThrobOn = !_isThrobOn;
                // Toggles every 700 ms; ConfigureRendering also clears _timeToFindResult, so each
                // toggle lets the next call start computing again.
                _timeToToggleThrob = Time.ApplicationTime + Time.FromMilliseconds(700);

                ConfigureRendering(_isEmergencyMode);
            }

            public bool PrepareToDraw(Map map)
            {
                try
                {
                    // Below 250 feet AGL no glide ring is prepared.
                    if (CurrentState.Aircraft.AGL.Feet < 250)
                        return false;

                    if (CurrentState.Settings.ShowGlideRingOnMap == false)
                        return false;

                    // Throb timing runs even when no new result is due.
                    if (Time.ApplicationTime > _timeToToggleThrob)
                        _ToggleThrob();

                    // At most one chunk is traced per call, and none in quick-draw mode; a
                    // sequence in progress keeps this condition true until it finishes.
                    if (Time.ApplicationTime > _timeToFindResult && map.QuickDrawMode == false)
                    {
                        if (AreGlideSettingsINVALID(AircraftProfile.Current))
                            return false;

                        // The start time of a sequence is kept so the next sequence begins 2
                        // seconds after this one began, however long the chunks took.
                        if (_chunkIndex <= 0)
                            _timeFindStarted = Time.ApplicationTime;

                        // True only after the fourth chunk, when new coordinates have been swapped
                        // in.
                        if (_FindNextPointChunk(map))
                        {
                            _timeToFindResult = _timeFindStarted + Time.FromMilliseconds(2000);
                            ResultsExpiration = Time.ApplicationTime + Time.FromMilliseconds(7000);
                        }
                    }

                    // Without results from the last seven seconds nothing is drawn.
                    if (IsReadyToDraw == false)
                        return false;

                    // Projects the 60 displayed coordinates into the reused screen point array.
                    Map.Drawing.FastGeopointArraytoPointArray(_furthestLocsSafe, ref _furthestPtsSafe, map.Projection, true);

                    // Danger points are projected only while the danger ring shows.
                    if (_isShowingDangerRing)
                        Map.Drawing.FastGeopointArraytoPointArray(_furthestLocsDanger, ref _furthestPtsDanger, map.Projection, true);

                    return true;
                }
                catch (Exception ex)
                {
                    // Any failure hides the ring for this frame instead of stopping the render.
                    Log.ErrorLimited("GlideRange.Prep() - failed: {0}", ex);
                    return false;
                }
            }

            bool _DetermineDangerRingVisibilty()
            {
                // Emergency mode always shows the danger ring; a set override comes next;
                // otherwise glide mode is detected with start and end delays.
                if (IsEmergencyMode)
                    return true;

                if (ShowDangerRing.HasValue)
                    return ShowDangerRing.Value;   // user overriden setting

                var verticalSpeed = CurrentState.Aircraft.VerticalSpeed;
                // A missing vertical speed counts as zero, which can only end glide mode, never
                // start it.
                if (verticalSpeed.IsNull)
                    verticalSpeed = VerticalSpeed.Zero;

                bool hideDangerRing = true;

                // If not in [probable] "GLIDE mode" already, see if (1) going at 
                //   or below 135% of the specified "best glide speed", (2) at an 
                //   estimated glide ratio which is 1.5x or worse than optimal glide
                int currentSpeedKts = CurrentState.Aircraft.Speed.Knots;
                // Glide speed limit is 135% of best glide speed: 65 knots gives 88.
                int maxSpeedForGlide = (int)Math.Round((1.35f) * AircraftProfile.Current.BestGlideSpeedKnots);
                bool isProbablySlowEnough = currentSpeedKts <= maxSpeedForGlide;
                // Ratio of a speed term to vertical speed, negated so a descent gives a positive
                // value; e.g. 70 knots at -700 fpm gives about 10.1, below 1.5 × a profile ratio
                // of 10, so the aircraft counts as falling badly.
                float actualGlideRatio = -(currentSpeedKts * 101.26859f) / verticalSpeed.FPM;
                float maxGlideRatio_ForGlide = 1.5f * (float)AircraftProfile.Current.GlideRatio;
                bool isProbablyFallingBadly = actualGlideRatio < maxGlideRatio_ForGlide;

                // Ending needs vertical speed of -150 fpm or more, or being neither slow nor
                // falling badly, held for 10 seconds after the first detection.
                if (_isShowingDangerRing) // which means we're in "probable/detected" GLIDE mode
                {
                    if (verticalSpeed.FPM >= -150
                        || (isProbablySlowEnough == false
                            && isProbablyFallingBadly == false))
                    {
                        // Not in detected GLIDE mode anymore!
                        hideDangerRing = false;

                        // The first detection starts the timer and posts a message; a later call
                        // past the deadline ends glide mode.
                        if (s_EarliestTimeToAutoToggleDangerRing.Milliseconds == 0)
                        {
                            CurrentState.App.MessageControl.AddMessage(3,
                                    "Detecting end of Glide mode...");
                            s_EarliestTimeToAutoToggleDangerRing = Time.ApplicationTime + Time.FromSeconds(10);
                        }
                        else if (Time.ApplicationTime > s_EarliestTimeToAutoToggleDangerRing)
                        {
                            CurrentState.App.MessageControl.AddMessage(3,
                                    "Glide mode Ended.");
                            _isShowingDangerRing = false;
                        }
                    }
                }
                else // no danger ring currently showing
                {
                    // Starting needs a descent steeper than -100 fpm while slow and falling badly,
                    // held for 4 seconds.
                    if (verticalSpeed.FPM < -100
                            && isProbablySlowEnough && isProbablyFallingBadly)
                    {
                        // Possible "GLIDE MODE" situation detected
                        hideDangerRing = false;

                        if (s_EarliestTimeToAutoToggleDangerRing.Milliseconds == 0)
                        {
                            CurrentState.App.MessageControl.AddMessage(3,
                                    "Detecting start of Glide mode...");
                            s_EarliestTimeToAutoToggleDangerRing = Time.ApplicationTime + Time.FromSeconds(4);
                        }
                        else if (Time.ApplicationTime > s_EarliestTimeToAutoToggleDangerRing)
                        {
                            CurrentState.App.MessageControl.AddMessage(3,
                                    "Glide mode Started.");
                            _isShowingDangerRing = true;
                        } // End earliest_time_to_auto_toggle passed
                    } // End must show or hide
                } // End must show or hide

                // When neither transition is pending the timer is reset, so a condition that
                // lapses must start its delay again.
                if (hideDangerRing)
                    s_EarliestTimeToAutoToggleDangerRing = Time.Zero;

                return _isShowingDangerRing;
            }

            public void ConfigureRendering(bool isEmergencyMode)
            {
                // Only a change of emergency mode touches the danger ring and timer.
                if (_isEmergencyMode != isEmergencyMode)
                {
                    _isEmergencyMode = isEmergencyMode;

                    if (isEmergencyMode) // turn ON
                    {
                        // Entering emergency shows the danger ring at once and holds off automatic
                        // detection for 10 seconds.
                        _isShowingDangerRing = true;

                        // delay before starting to auto-determine if we should still be
                        // showing the danger ring
                        s_EarliestTimeToAutoToggleDangerRing = Time.ApplicationTime + Time.FromSeconds(10);
                    }
                } // end if mode change

                // Clearing this makes the next PrepareToDraw start a fresh sequence.
                _timeToFindResult = Time.Zero;

                // With throbbing disabled the pens stay in the on state.
                if (IsThrobbingEnabled == false)
                    this._isThrobOn = true;

                // Coloured pens are 2 pixels plus LineThicknessBoost; the outline is 2 pixels
                // wider so it shows around them.
                _penWidth = 2 + LineThicknessBoost;

                if (this._isThrobOn)
                {
                    _safeColor = CurrentState.IsNightMode ? ImageUtility.Color565.Green : ImageUtility.Color565.GreenBrighter1;
                    _dangerColor = CurrentState.IsNightMode ? ImageUtility.Color565.RedDim : ImageUtility.Color565.Red;
                    _outlineColor = CurrentState.IsNightMode ? ImageUtility.Color565.Gray : ImageUtility.Color565.Black;

                    // On state uses the brighter pens; off state the dimmer ones.
                    _safePen = _safePenOn;
                    _dangerPen = _dangerPenOn;
                }
                else
                {
                    _safeColor = CurrentState.IsNightMode ? ImageUtility.Color565.GreenBrighter1 : ImageUtility.Color565.GreenDim;
                    _dangerColor = CurrentState.IsNightMode ? ImageUtility.Color565.RedDark : ImageUtility.Color565.RedDim;

                    _safePen = _safePenOff;
                    _dangerPen = _dangerPenOff;
                }

                _safePen.Width = _penWidth;
                _dangerPen.Width = _penWidth;
                _outlinePen.Width = _penWidth + 2;
            }

            bool _FindNextPointChunk(Map map)
            {
                // The first chunk of a sequence fixes everything the later chunks share: danger
                // ring visibility, sample resolution, course, wind and the origin.
                if (_chunkIndex <= 0)
                {
                    // --->  BEGIN NEW SEQUENCE <---

                    // FIRST: check if we need to toggle show/hide of the danger ring
                    this._isShowingDangerRing = (!map.QuickDrawMode) && _DetermineDangerRingVisibilty();

                    // use more elevation samples when flying higher
                    if (CurrentState.Aircraft.Altitude.Feet <= 10000)
                    {
                        // 60 samples at or below 10000 feet, 120 above, each with its own
                        // elevation and buffer arrays.
                        ElevSamples = ElevSamples_Lo;
                        InvElevSamples = InvElevSamples_Lo;
                        _elevations = _elevationsLo;
                        _safeBuffer = _safeBufferLo;
                    }
                    else
                    {
                        ElevSamples = ElevSamples_Hi;
                        InvElevSamples = InvElevSamples_Hi;
                        _elevations = _elevationsHi;
                        _safeBuffer = _safeBufferHi;
                    }

                    _currentCourse = CurrentState.Aircraft.Course;
                    // Averaged wind for this sequence, applied to every ray.
                    _FindWind();

                    this._acAlt = CurrentState.Aircraft.Altitude;
                    this._acLoc = CurrentState.Aircraft.Location;

                    if (CurrentState.Aircraft.Speed.Knots >= 1000)
                    {
                        // SPEED is being faked to 1000+ knots:
                        //   start the rays half a second ahead of the aircraft
                        Distance d = Distance.FromNauticalMiles(
                            CurrentState.Aircraft.Speed.Knots * 0.0001388888888888889);
                        // With speeds of 1000 knots or more the origin is moved ahead along the
                        // current course before tracing.
                        this._acLoc = Utilities.Geo.FindCoordinateAtDistanceAndBearing(this._acLoc, d, _currentCourse);
                    }
                }

                DebugTimer.StartEvent("_0000_GlideRingCalc");

                // Safe rays use 90% of the profile's glide ratio and speed.
                FindFurthestCoordinates_Safe(0.9f, this._nextFurthestLocsSafe);
                if (_isShowingDangerRing)
                    FindFurthestCoordinates_Danger(this._nextFurthestLocsDanger);

                DebugTimer.EndEvent("_0000_GlideRingCalc");

                _chunkIndex += 1;
                // Chunks 0 to 2 return false; the fourth call completes the circle.
                if (_chunkIndex < ChunkCount)
                    return false;


                ///// ALL POINTS HAVE BEEN FOUND //////////

                // swap the "next" to be the "displayed"
                var tmp = _nextFurthestLocsSafe;
                // Swaps arrays instead of copying, so the arrays just drawn become the next write
                // targets.
                _nextFurthestLocsSafe = _furthestLocsSafe;
                _furthestLocsSafe = tmp;

                tmp = _nextFurthestLocsDanger;
                _nextFurthestLocsDanger = _furthestLocsDanger;
                _furthestLocsDanger = tmp;

                // Resetting to zero makes the next call begin a new sequence with fresh inputs.
                _chunkIndex = 0; // restart the sequence
                return true;
            }

            public void Draw(Map map)
            {
                Graphics g = map.ImageManager.BaseImageG;
                try
                {
                    if (map.QuickDrawMode)
                    {
                        // Quick-draw mode draws only the safe ring with a thin pen.
                        g.DrawLines(_quickPen, _furthestPtsSafe);
                    }
                    else
                    {
                        // While throb is on, each ring gets a dark outline under its coloured
                        // line.
                        if (_isThrobOn)
                            g.DrawLines(_outlinePen, _furthestPtsSafe);
                        g.DrawLines(_safePen, _furthestPtsSafe);

                        if (_isShowingDangerRing)
                        {
                            if (_isThrobOn)
                                g.DrawLines(_outlinePen, _furthestPtsDanger);
                            g.DrawLines(_dangerPen, _furthestPtsDanger);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Drawing errors are logged and the ring is skipped for this frame.
                    Log.ErrorLimited("GlideRing.Draw() - failed: {0}", ex);
                }
            }

            // finds glide status:
            //  0 => inside the safe ring
            //  1 => outside the safe ring, inside the danger ring
            //  2 => outside the danger ring
            public int FindLocationGlideStatus(Coordinate loc)
            {
                // Uses the current aircraft position, not the origin the rings were traced from.
                Coordinate acLoc = CurrentState.Aircraft.Location;
                long locDistSq = Utilities.Geo.FindDistance_SquaredUnits(acLoc, loc);
                Angle course = Utilities.Geo.FindCourse(acLoc, loc);

                // Course is snapped to 6° and divided into a point index; 357° snaps to 360, gives
                // 60 and wraps to 0.
                int index = MathUtil.SnapToIncrement(course.Degrees360, 6) / 6;
                while (index >= PointCount)
                    index -= PointCount;

                Coordinate dangerLoc = _furthestLocsDanger[index];
                long dangerDistSq = Utilities.Geo.FindDistance_SquaredUnits(acLoc, dangerLoc);
                // Squared distances are compared; beyond the danger point returns 2, beyond the
                // safe point returns 1, otherwise 0.
                if (locDistSq > dangerDistSq)
                    return 2;

                Coordinate safeLoc = _furthestLocsSafe[index];
                long safeDistSq = Utilities.Geo.FindDistance_SquaredUnits(acLoc, safeLoc);
                if (locDistSq > safeDistSq)
                    return 1;

                return 0;
            }

            private void _FindWind()
            {
                var loc = CurrentState.Aircraft.Location;
                var altMax = CurrentState.Aircraft.Altitude;

                // Samples every 500 feet up to 6000 feet, every 1000 feet above.
                Altitude altStep = Altitude.FromFeet(altMax.Feet <= 6000
                                    ? 500 : 1000);

                _winds.Clear();
                Winds.Wind w;
                var alt = altMax;
                // Walks down from the aircraft altitude while above zero and stops at the first
                // missing wind; from 5500 feet that is 5500, 5000 … 500, eleven samples.
                while (alt.Feet > 0)
                {
                    w = Winds.Database.Instance.GetData(0, alt, loc);
                    if (w.IsNull)
                        break;

                    _winds.Add(w);
                    alt -= altStep;
                }

                // No wind data leaves the rays with no wind effect.
                if (_winds.Count == 0)
                {
                    _localWind = Winds.Wind.Zero;
                    return;
                }

                var pointSum = new PointF();

                foreach (var z in _winds)
                {
                    float knots = z.Speed.Knots;
                    Angle heading = z.Direction;

                    float sin = (float)heading.SinOf();
                    float cos = (float)heading.CosOf();

                    // Wind speeds are summed as vectors so opposing winds cancel rather than add.
                    pointSum.X += knots * sin;
                    pointSum.Y += knots * cos;
                }

                float avgScale = 1.0f / (float)_winds.Count;

                pointSum.X *= avgScale;
                pointSum.Y *= avgScale;

                // The averaged vector components are negated before building the local wind.
                _localWind = new Winds.Wind(-pointSum.X, -pointSum.Y, 1);
                _winds.Clear();
            }

            private void FindFurthestCoordinates_Safe(float safeFactor,
                Coordinate[] furthestLocs) // O: coordinates
            {
                var ACP = AircraftProfile.Current;

                // The first chunk sets glide values and the buffer ramp for the whole sequence.
                if (_chunkIndex == 0)
                {
                    // First Chunk sets the base values

                    _glideRatio = (float)(safeFactor * ACP.GlideRatio);
                    _glideSpeedKts = (int)Math.Round(safeFactor * ACP.BestGlideSpeedKnots);
                    // E.g. ratio 10 and 65 knots scaled by 0.9 give 9 and 59 knots.
                    _invDescentRateKts = _glideRatio / _glideSpeedKts;
                    _glideFallRateFps = 1.68781f / _invDescentRateKts;

                    // Buffer reaches 500 feet only at 2500 feet AGL or more.
                    Altitude scaledBuf = _GetBuffer(Altitude.FromFeet(500), CurrentState.Aircraft.AGL);

                    // The buffer ramps from the aircraft outward: at 3000 feet AGL and 60 samples,
                    // the step is (500 - 50) / 60 = 7.5 feet.
                    float safeBufferStep = (float)(scaledBuf.Feet - 50) / ElevSamples;

                    float safeBuffer = 50;
                    for (int i = 0; i < ElevSamples; ++i)
                    {
                        // Each entry is 50 plus the running buffer, so the example gives 100 feet
                        // at sample 0 and about 542 feet at sample 59.
                        _safeBuffer[i] = (short)(50 + safeBuffer);
                        safeBuffer += safeBufferStep;
                    }
                }

                // to make arc
                Angle angleIncr = RayAngleIncr;
                // Chunk n starts at n × 90°.
                Angle initAngle = Angle.FromBaseUnits(ChunkAngleIncr.BaseUnits * _chunkIndex);

                Coordinate rayOrigin = _acLoc;
                Altitude rayAlt = _acAlt;

                // O: coordinates
                int writeIndex = PointsPerChunk * _chunkIndex; // 15 * chunk#(0,1,2,3), for [0,59]
                for (int writeRayCounter = 0; writeRayCounter < PointsPerChunk; writeRayCounter++)
                {
                    var groupBestDistSq = int.MaxValue;
                    var groupBestLoc = rayOrigin; // b/c altitude checks happen in reverse, default best to origin

                    // Three consecutive rays per point; the one that stopped at the lowest sample
                    // index is kept, and each ray advances the angle by 2°.
                    for (int groupRayCounter = 0; groupRayCounter < GroupSize; groupRayCounter++)
                    {
                        (var rayDistSq, var rayFurthestLoc) = _FindFurthestLoc_Safe(rayOrigin, rayAlt, initAngle, _safeBuffer);

                        initAngle += angleIncr;

                        // Track shortest ray

                        if (rayDistSq < groupBestDistSq)
                        {
                            groupBestDistSq = rayDistSq;
                            groupBestLoc = rayFurthestLoc;
                        }
                    }

                    // Writes the chosen point and moves to the next slot.
                    furthestLocs[writeIndex++] = // Move ptr on to next point
                            groupBestLoc;

                }
            }

            private (int, Coordinate) _FindFurthestLoc_Safe(
                Coordinate loc, // I: Origin
                Altitude alt, // I: Alt of origin
                Angle course, // I: Ray Angle
                short[] buffer) // safety margin above the terrain, per sample
            {
                //   determine if we need to subtract alt based on if in a turn

                _AdjustAltitudeForTurn(course, ref alt);

                float tailWind;
                CalculateTailWind(_localWind, 0, _glideSpeedKts, course, out tailWind);

                // Ground speed times glide ratio over airspeed: the glide ratio over the ground
                // along this ray, greater with a tailwind.
                float descentRate = Speed.FromKnots(_glideSpeedKts + tailWind).Knots * _invDescentRateKts;

                // Use GLIDE RATIO to find "destination" point
                Distance distMax = Distance.FromFeet((alt.Feet + 1500) * descentRate);

                // find coordinate at (Distance + Altitude) from origin at specified Course
                Coordinate rayEndpt =
                        Utilities.Geo.FindCoordinateAtDistanceAndBearing(loc, distMax, course);

                // using samples between origin and semi-endpoint at GLIDE RATIO,
                _elev.GetLinearProfile(loc, rayEndpt, ElevSamples, ref _elevations);

                // Location step for one sample along the ray.
                var deltaLoc = Coordinate.Lerp(loc, rayEndpt, InvElevSamples) - loc;

                // Per-sample height loss so the ray reaches zero altitude at the endpoint: 6000
                // feet over 60 samples drops 100 feet per step.
                int curRayAltNeg = (int)Math.Round(-alt.Feet * InvElevSamples);

                Coordinate p = loc; // waypoint: starts out at the Origin			
                Altitude rayMinAlt = alt; // start at current altitude, and then as we move along
                                          //   adjust this accepted alt downwards


                int index = 0;
                // Marches outward and stops at the first sample where the ray is at or below
                // terrain plus buffer; a ray that never meets terrain returns ElevSamples and a
                // point near the endpoint.
                for (index = 0; index < ElevSamples; ++index)
                {
                    Altitude elev = _elevations[index];
                    elev.Feet += buffer[index];

                    if (rayMinAlt <= elev)
                        break;

                    p += deltaLoc;
                    rayMinAlt.Feet += curRayAltNeg;
                } // End ray march

                // The sample index doubles as the ray's length measure for choosing within a
                // group.
                return (index, p);
            } // End _FindFurthestLoc_Safe

            // _FindFurthestLoc_Safe() starts at origin and goes outward 
            // while _FindFurthestLoc_Danger() starts at the far end and goes inward
            private void FindFurthestCoordinates_Danger(Coordinate[] furthestLocs)
            {
                var ACP = AircraftProfile.Current;

                if (_chunkIndex == 0)
                {
                    // Danger rays use the full profile glide ratio and speed.
                    _glideRatioDanger = (float)ACP.GlideRatio;
                    _glideSpeedKtsDanger = ACP.BestGlideSpeedKnots;
                    _invDescentRateKtsDanger = _glideRatioDanger / _glideSpeedKtsDanger;
                }

                // Outer Boundary
                Angle angleIncr = RayAngleIncr;
                Angle initAngle = Angle.FromBaseUnits(ChunkAngleIncr.BaseUnits * _chunkIndex);

                Coordinate rayOrigin = _acLoc;
                Altitude rayAlt = _acAlt;

                // Danger buffer starts from 100 feet and shrinks with AGL like the safe buffer.
                Altitude buff = _GetBuffer(Altitude.FromFeet(100), CurrentState.Aircraft.AGL);
                int writeIndex = PointsPerChunk * _chunkIndex; // 15 * chunk#(0,1,2,3), for [0,59]

                try
                {
                    for (int writeRayCounter = 0; writeRayCounter < PointsPerChunk; writeRayCounter++)
                    {
                        // -1 lets any ray, even one that stops at -1, replace the origin default.
                        int groupBestIndex = -1;
                        Coordinate groupBestLoc = rayOrigin; // b/c altitude checks happen in reverse, default best to origin

                        for (int groupRayCounter = 0; groupRayCounter < GroupSize; groupRayCounter++)
                        {
                            (int rayHiIndex, Coordinate rayFurthestLoc) =
                                _FindFurthestLoc_Danger(rayOrigin, rayAlt, initAngle, buff);

                            initAngle += angleIncr;

                            // Track longest ray
                            if (rayHiIndex > groupBestIndex)
                            {

                                groupBestIndex = rayHiIndex;
                                groupBestLoc = rayFurthestLoc;
                            }
                        }

                        furthestLocs[writeIndex++] = // Move ptr on to next point

                            groupBestLoc;
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged with chunk and write positions; points not yet written
                    // keep their previous values.
                    Log.ErrorLimited(
                          "GlideRange.FindFurthestCoords_Danger() - exception: {0}, {1}, {2}, {3}",
                          _chunkIndex, writeIndex, furthestLocs.Length, ex);
                }
            } // End FindFurthestCoordinates_Danger

            private (int, Coordinate) _FindFurthestLoc_Danger(
                    Coordinate loc,   // I: Origin
                    Altitude alt, // I: Alt of origin
                    Angle course, // I: Ray Angle
                    Altitude buffer)  // how far below the ground the ray may start
            {
                //   determine if we need to subtract alt based on if in a turn

                _AdjustAltitudeForTurn(course, ref alt);

                // find wind position, direction and speed at specified altitude
                float tailWind;
                // Same wind treatment as the safe rays, with the full glide speed.
                CalculateTailWind(_localWind, 0, _glideSpeedKtsDanger, course, out tailWind);

                float descentRate = Speed.FromKnots(_glideSpeedKtsDanger + tailWind).Knots * _invDescentRateKtsDanger;

                // put a added depth on descentRate
                descentRate *= 1.05f;

                // calculate max distance based on altitude and GLIDE RATIO
                Distance distMax = Distance.FromFeet((1500 + alt.Feet) * descentRate);

                // find coordinate based on (altitude and GLIDE RATIO) plus current position
                var rayEndpt = Utilities.Geo.FindCoordinateAtDistanceAndBearing(loc, distMax, course);

                // find the interpolation between positions 
                _elev.GetLinearProfile(loc, rayEndpt, ElevSamples, ref _elevations);

                Coordinate rayStepLoc = Coordinate.Lerp(loc, rayEndpt, InvElevSamples);
                // Step points back toward the aircraft, because the march runs from the far end
                // inward.
                Coordinate deltaLoc = loc - rayStepLoc;
                int curRayAltNeg = (int)Math.Round((alt.Feet * InvElevSamples));

                // Waypoint: starts from endpoint and goes inwards
                Coordinate bestResultLoc = rayEndpt;

                // start below the ground by the buffer, and climb as we go inwards
                Altitude rayAltObs = Altitude.Zero;
                // The ray starts below ground at the endpoint by the buffer and gains height each
                // step inward.
                rayAltObs.Feet -= buffer.Feet;

                int index = 0;
                // Stops at the first sample, counting inward, where the ray is at or above
                // terrain; if none, the index ends at -1.
                for (index = ElevSamples - 1; index >= 0; index--)
                {
                    Altitude rayAltExp = _elevations[index];
                    if (rayAltObs >= rayAltExp)
                        break; // End ray March

                    bestResultLoc += deltaLoc;

                    rayAltObs.Feet += curRayAltNeg; // as going inwards
                }

                return (index, bestResultLoc);
            } // End _FindFurthestLoc_Danger

            // full buffer at or above 2500' AGL, 50' below 300' AGL, scaled with AGL in between
            private Altitude _GetBuffer(Altitude maxBuffer, Altitude agl)
            {
                // E.g. 1000 feet AGL with a 500 foot maximum gives a ratio of 0.4 and a 200 foot
                // buffer.
                if (agl.Feet >= 2500f)
                    return maxBuffer;

                if (agl.Feet < 300)
                    return Altitude.FromFeet(50);

                float ratio = agl.Feet / 2500f;
                maxBuffer.Feet = (int)Math.Round(ratio * maxBuffer.Feet);
                return maxBuffer;
            }

            // rays that need a turn away from the current course start lower
            private void _AdjustAltitudeForTurn(Angle course, ref Altitude alt)
            {
                // Turn angle between the current course and the ray, folded to at most 180°.
                int turnDegrees = Math.Abs(_currentCourse.Degrees - course.Degrees);
                if (turnDegrees > RayCount)
                    turnDegrees = 360 - turnDegrees;

                // Linear loss of 5 feet per degree, e.g. 450 feet for a 90° turn.
                int turnLossFt = 5 * turnDegrees;
                alt.Feet -= turnLossFt;

                // Extra loss growing with the square of the turn: 10 × (turn / 90)² × the fall
                // rate, so a 180° turn costs four times a 90° one.
                int fallLossFt = (int)Math.Round(10 * Math.Pow(turnDegrees / 90f, 2) * _glideFallRateFps);
                alt.Feet -= fallLossFt;
            }

            private static void CalculateTailWind(Winds.Wind wind, int altDeltaFt, int knots, Angle routeCourse, out float tailWind)
            {
                tailWind = 0;

                // Callers pass zero height difference, so the per-4000-foot speed changes add
                // nothing here.
                int windKnots = wind.EncodedSpeed;
                if (altDeltaFt >= 0)
                    windKnots += (altDeltaFt * wind.SpeedDeltaUp_per4Kft) >> 12;
                else
                    windKnots += (altDeltaFt * wind.SpeedDeltaDown_per4Kft) >> 12;

                // A null wind gives no tailwind.
                if (wind.IsNull)
                    return;

                // Wind is held below airspeed so the crab angle's arcsine stays defined.
                if (windKnots >= knots)
                    windKnots = knots - 1;

                if (windKnots >= 2)
                {
                    // direction the wind blows toward
                    Angle windTo = Angle.FromBaseUnits(wind.Direction.BaseUnits + 2880);
                    Angle relative = routeCourse - windTo;

                    // Crosswind part over airspeed gives the sine of the crab angle.
                    double crossRatio = relative.SinOf() * windKnots / knots;
                    Angle correction = Angle.FromDegrees((180 / Math.PI) * Math.Asin(crossRatio));

                    double alongTrackKnots = knots * correction.CosOf();
                    double windAlongKnots = windKnots * relative.CosOf();

                    // Ground speed along track minus airspeed: 20 knots straight behind gives +20,
                    // straight ahead gives -20.
                    tailWind = (float)(alongTrackKnots + windAlongKnots - knots);
                }
            }

            public static void ShowHelp()
            {
                string text = "DISCLAIMER:\nThe same as for other features/functions of lorriRo EFB, this feature only provides theoretical estimates for purposes of 'Situational Awareness' with No Guarantees of Accuracy or Safety.  You, the pilot, remain fully liable and responsible for the safe operation of your aircraft at all times.\n=======================\n\nFEATURE DESCRIPTION:\nWhen 'Glide Range' is enabled, and your aircraft is in Flight (above 250' AGL), lorriRo shows you the estimated safe Glide Range with the inner GREEN Ring.  This ring is determined by doing glide-sloped ray tracing outward from your aircraft's current location/altitude and marks where each ray first goes too close to the terrain.  To help ensure the areas inside this ring are 'Safe' for emergency glide landing, the Glide Slope used is only 90% of the value you specified in your Aircraft's Profile, and also includes a safety buffer of up to 500' when your aircraft is above 2500' AGL.  This buffer is reduced linearly down to 50' as you descend to below 300' AGL\n\nRED RING (Optional):\nOptionally, you can show the outer RED Ring, which shows areas of the map that may be partially, or even fully, blocked by nearby terrain.  IF you are able to navigate around the nearby blocking Terrain, then you MIGHT be able to land in these areas outside of the GREEN ring, but inside the RED ring.\n\nThis RED ring is determined by doing reverse ray tracing from the ground level, far away, back towards your aircraft, and shows the point where this ray comes above the AGL threshold for the first time.  To help ensure lorriRo shows you all 'potential landing areas', lorriRo uses the full 100% Glide Slope specified in your Aircraft's Profile, and includes a smaller safety buffer of up to 250' AGL when your aircraft is above 2500' AGL.  This buffer is reduced linearly down to 50' as you descend to below 300' AGL.\n\nThis RED ring can be configured to show 'ALWAYS', 'NEVER' or 'Only during Emergency/Glide'.   If the latter option is selected, then the RED ring will only show for either of these situations:\n\n  1. When you manually select 'NRST' then tap the '!' (emergency mode) button, to put lorriRo into 'Emergency landing' mode.\n\n  2. OR, if lorriRo detects that your aircraft is flying in 'Glide mode' (defined as moving < 135% of the specified Glide Speed, AND descending at a Glide Slope of under 150% of your specified Glide slope).   When this behavior subsides, 'Glide mode' will end and the RED ring disappears again.";

                // Shown modally with no owner form.
                iMessageBox.ShowModal((IForm)null, text, "Glide Range Feature Description", iMessageBox.Buttons.OK);
            }
        }

        /// <summary>
        /// Manages the aircraft icon as a rotated image overlay on the map, with a faded look and a
        /// small dot in quick-draw mode, and draws a ring marker when GPS has no fix or when in
        /// flight inside the current airport zone.
        /// </summary>
        private class MapIcon
        {
            public MapIcon(AirplaneLayer apLayer)
            {
                _layer = apLayer;
            }

            private readonly AirplaneLayer _layer;
            private ImageLayerManager.ImageLayer _imageLayer;
            public Point AirplaneScreenLocation => _layer.AirplaneScreenLocation;

            /// <summary>
            /// Alpha used while quick-drawing or with the plate browser open; MaxAlphaFactor is
            /// used otherwise.
            /// </summary>
            const int HiddenAlpha = 64;
            public static int MaxAlphaFactor = 255;

            public void OnDontRender()
            {
                // hide the aircraft icon that we just set! whatever it is
                if (_imageLayer != null)
                    _imageLayer.Visible = false;
            }

            /// <summary>
            /// Starts true so the first Draw creates the overlay.
            /// </summary>
            bool _isImageLayerDirty = true;

            public void Configure(string iconFolder, string iconBaseFilename)
            {
                // Falls back to the "Airplane" icon when the named one is missing; if that also
                // fails the call throws.
                if (_LoadIcon(iconFolder, iconBaseFilename) == false && _LoadIcon(iconFolder, "Airplane") == false)
                    throw new Exception("Aircraft Icon Not Found");

                _isImageLayerDirty = true;
            }

            bool _LoadIcon(string iconFolder, string iconBaseFilename)
            {
                Bitmap bmp = LoadBitmapFromFile(Utilities.Paths.PathCombine(iconFolder, iconBaseFilename + ".png"));
                if (bmp == null)
                    return false;

                // The mask file is optional here; its result goes straight into the alpha bitmap.
                Bitmap bmpMask = LoadBitmapFromFile(Utilities.Paths.PathCombine(iconFolder, iconBaseFilename + "_mask.png"));

                var airplaneIcon = new AlphaBitmap("AircraftIcon-" + iconBaseFilename, bmp, bmpMask, false);
                if (airplaneIcon == null)
                    return false;

                airplaneIcon.UsesNightModeBitmap = true;
                AirplaneLayer.Icon = airplaneIcon;
                // Half sizes come from the main bitmap and centre both the overlay and the
                // rotation point.
                AirplaneLayer.HalfHeight = bmp.Height >> 1;
                AirplaneLayer.HalfWidth = bmp.Width >> 1;

                return true;
            }

            Bitmap LoadBitmapFromFile(string filename)
            {
                Bitmap bmp = Bitmaps.LoadFromFile(filename);

                // Bitmaps in another pixel format are redrawn into a new bitmap of the app's
                // format; a format of 0 is treated as a failed load.
                if (bmp != null && bmp.PixelFormat != Bitmaps.PixelFormat)
                {
                    if (bmp.PixelFormat == 0)
                        return null;

                    // Convert to the desired format
                    Bitmap bmpNew = Bitmaps.Create(filename, bmp.Width, bmp.Height, Bitmaps.PixelFormat, false);
                    using (var ctx = Graphics.FromImage(bmpNew))
                    {
                        ctx.DrawImage(bmp, 0, 0, bmp.Width, bmp.Height, true);
                        ctx.Flush();
                    }
                    return bmpNew;
                }

                return bmp;
            }

            public bool CanShow()
            {
                if (AviationMap.Instance.IsNonGeorefPlatesMode)
                {
                    var glayer = Charts.Controller.ActiveLayer;
                    // On non-georeferenced plates the icon is hidden unless the active chart
                    // carries georeference data.
                    if (glayer == null || glayer.CurrentChart == null || !glayer.CurrentChart.HasGeorefInfo)
                    {
                        // hide the aircraft icon that we just set! whatever it is
                        if (_imageLayer != null)
                            _imageLayer.Visible = false;
                        return false;
                    }
                }

                return true;
            }

            public void OnInvalidLocation()
            {
                if (_imageLayer != null)
                    _imageLayer.Visible = false;
            }

            public void Draw(Map map, Angle angle)
            {
                var gpsData = GPS.Instance;
                bool isGpsDisconnected = !gpsData.HasFix;

                int alphaFactor = MaxAlphaFactor;

                // for Quick-Drawing mode
                if (map.QuickDrawMode || UI.Instance.IsPlateBrowserShowing)
                {
                    // Quick-draw and plate-browser modes fade the icon and add a small green dot
                    // with a red edge at the aircraft position.
                    alphaFactor = HiddenAlpha;

                    Rectangle pr = new Rectangle(this.AirplaneScreenLocation.X - 4,
                        this.AirplaneScreenLocation.Y - 4, 7, 7);
                    map.ImageManager.BaseImageG.FillEllipse(iBrushes.Green_PlaneIcon, pr);
                    iPen pc = iPens.Red_Dim_Width2;
                    map.ImageManager.BaseImageG.DrawEllipse(pc, pr);
                }

                // find the upper left x and y
                int x = this.AirplaneScreenLocation.X - AirplaneLayer.HalfWidth;
                // Top-left corner that centres the bitmap on the aircraft.
                int y = this.AirplaneScreenLocation.Y - AirplaneLayer.HalfHeight;


                if (_isImageLayerDirty)
                {
                    _isImageLayerDirty = false;

                    // A dirty overlay is removed and recreated with the current icon; in that
                    // frame rotation is not applied, only the rotate centre.
                    map.ImageManager.RemoveOverlay(_imageLayer);
                    _imageLayer = map.ImageManager.CreateOverlay("AirplaneLayer",
                            AirplaneLayer.Icon, alphaFactor, x, y);
                    map.ImageManager.AddOverlay(_imageLayer, true);

                    _imageLayer.RotateCenter = new PointF(AirplaneLayer.HalfWidth, AirplaneLayer.HalfHeight);
                }
                else
                {
                    // update only some values in our existing overlay
                    _imageLayer.Rotation = angle;
                    _imageLayer.X = x;
                    _imageLayer.Y = y;
                    _imageLayer.AlphaFactor = alphaFactor;
                    _imageLayer.Visible = true;
                }

                AirplaneLayer.Icon.EnsureAlphaApplied();

                if (!map.QuickDrawMode
                        && UI.Instance.IsPlateBrowserShowing == false)
                {
                    // Show a marker around the airplane when the GPS has no fix,
                    //   or when in flight inside the current airport zone
                    if (isGpsDisconnected
                            || ((FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone
                                && FlightPhaseManager.Instance.IsInFlight)
                                && !CurrentState.Settings.AreAllCollisionAlertsDisabled))
                    {
                        // The marker ring is centred near the GPS screen position, with a diameter
                        // equal to the icon width.
                        Point pntSatIndicatorLoc = map.MapInfo.GpsLocationXY;
                        int offset = AirplaneLayer.HalfWidth;

                        iPen pen;
                        pntSatIndicatorLoc.X -= 1 + offset;
                        pntSatIndicatorLoc.Y -= 1 + offset;

                        Rectangle r = new Rectangle(pntSatIndicatorLoc.X, pntSatIndicatorLoc.Y, offset * 2, offset * 2);

                        if (isGpsDisconnected)
                        {
                            // Red for a missing fix, dark blue for the airport-zone case.
                            pen = CurrentState.IsNightMode ? iPens.Red_Dim_Width2 : iPens.Red_Width2;
                        }
                        else
                        {
                            pen = CurrentState.IsNightMode ? iPens.BlueDark_Width2 : iPens.BlueDark_Width2;
                        }

                        map.ImageManager.BaseImageG.DrawEllipse(pen, r);
                    }
                }
            }
        }

        // only need this for "DrawCourseLine"
        private class _CourseLineData
        {
            /// <summary>
            /// Line start; x3/y3 is the line end where the arrowhead is drawn, and angle2 is the
            /// screen-convention heading used for the barbs.
            /// </summary>
            public int x1;
            public int y1;
            public int x3;
            public int y3;
            public Angle angle2;
        }
    }
}
