/*
 * Draws a horizontal situation indicator: a compass disc turned so the current course sits at the
 * top, and a fixed airplane symbol. When a route exists it adds an orange bearing mark to the next
 * waypoint, the route course arrow with its skew marks, and a deviation bar shifted by cross-track
 * error. OnInitialize picks one of three sizes from Info.Size, loads that image set and derives
 * pivot and placement offsets from the image dimensions. OnRender reads course and route data from
 * CurrentState each frame. The disc angle is eased through an AnalogValue, and the overlays are
 * placed relative to that eased angle so they turn together with the disc.
 */
using System;
using SkiaSharp;

namespace lorriRo.MapControls
{
    public class HSI_Gauge : BaseGauge
    {
        public static HSI_Gauge s_Instance;
        public static HSI_Gauge Instance
        {
            get
            {
                if (s_Instance == null)
                {
                    s_Instance = new HSI_Gauge();
                }
                return s_Instance;
            }
        }

        public override int MaxSize { get { return 2; } }
        public override bool CanChangeColor { get { return false; } }

        /// <summary>
        /// Passes no background image name, so BaseGauge.InitializeControl leaves Size alone and
        /// OnInitialize sets it from the compass disc image.
        /// </summary>
        private HSI_Gauge() : base(null, InstrumentType.HSI)
        {
            _bgImageHasTransparency = true;
            _compassAngle = AnalogValue.CreateAccelerated("HSI", 0.42, 0.01);
            _compassAngle.MaxAbsDelta = Math.PI;  // max 180 degrees
        }

        AlphaBitmap _compassDiscImage;
        AlphaBitmap _routeBearingImage;
        AlphaBitmap _routeBearingCtrImage;
        AlphaBitmap _routeSkewImage;
        AnalogValue _compassAngle;
        Angle _routeCourse;
        Offsets _offsets;

        /// <summary>
        /// Orange stroke for the waypoint bearing mark drawn between the inner and outer waypoint
        /// radii.
        /// </summary>
        static SKPaint _wpBearingPaint = new SKPaint()
        {
            Color = ImageUtility.Color565.FromColor(System.Drawing.Color.Orange).ToSKColor(),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 3,
            IsAntialias = true
        };

        SKPoint[] _linePts = new SKPoint[2];

        protected override void OnInitialize()
        {
            // Any size index above 2 falls back to 0 before it is used to index s_ImageSuffixes.
            if (Info.Size > 2)
            {
                Info.Size = 0;
            }
            String suffix = s_ImageSuffixes[this.Info.Size];

            // Each branch holds the pixel geometry for one image set; the derived fields are
            // filled in after the images load.
            if (Info.Size == 0) // small
            {
                _offsets = new Offsets()
                {
                    WhiteTopY = 39, WhiteTopLength = 16, WhiteBottomY = 45, WhiteBottomLength = 10,
                    BearingXY = 10, BearingSize = 135,
                    BearingCtrXY = 15, BearingCtrSize = 125,
                    SkewXY = 35, SkewSize = 105,
                    CrossPixelMax = 40,
                    WaypointRadiusInner = 53,
                    WaypointRadiusOuter = 60
                };
            }
            else if (Info.Size == 1) // medium
            {
                _offsets = new Offsets()
                {
                    WhiteTopY = 58, WhiteTopLength = 20, WhiteBottomY = 66, WhiteBottomLength = 10,
                    BearingXY = 20, BearingSize = 175,
                    BearingCtrXY = 40, BearingCtrSize = 150,
                    SkewXY = 60, SkewSize = 120,
                    CrossPixelMax = 45,
                    WaypointRadiusInner = 70,
                    WaypointRadiusOuter = 82
                };
            }
            else // large
            {
                _offsets = new Offsets()
                {
                    WhiteTopY = 70, WhiteTopLength = 25, WhiteBottomY = 85, WhiteBottomLength = 10,
                    BearingXY = 30, BearingSize = 210,
                    BearingCtrXY = 50, BearingCtrSize = 180,
                    SkewXY = 70, SkewSize = 140,
                    CrossPixelMax = 55,
                    WaypointRadiusInner = 86,
                    WaypointRadiusOuter = 102
                };
            }

            _compassDiscImage = new AlphaBitmap(Constants.ImagesDir + "Instruments/CDI_CompassDisc" + suffix + ".png");
            // BaseGauge computes the click radius and centre point from this Size after
            // OnInitialize returns.
            Size = new System.Drawing.Size(_compassDiscImage.Width, _compassDiscImage.Height);
            _routeBearingImage = new AlphaBitmap(Constants.ImagesDir + "Instruments/CDI_RouteBearing_Outer" + suffix + ".png");
            _routeBearingCtrImage = new AlphaBitmap(Constants.ImagesDir + "Instruments/CDI_RouteBearing_Inner" + suffix + ".png");
            _routeSkewImage = new AlphaBitmap(Constants.ImagesDir + "Instruments/CDI_RouteSkewMarks" + suffix + ".png");

            // The disc's pivot is its centre pixel and its destination is one pixel further; for
            // example, a 161-pixel disc gives srcCenterXY 80 and destXY 81.
            _offsets.srcCenterXY = (Size.Width - 1) / 2;
            int destCtr = _offsets.srcCenterXY + 1;
            _offsets.destXY = destCtr;

            _offsets.BearingSrcX = (_routeBearingImage.Width - 1) / 2;
            _offsets.BearingSrcY = (_routeBearingImage.Height - 1) / 2;
            // Each overlay's destination origin is Location plus its XY inset, and its destination
            // offset is destCtr minus that inset. As a result, every overlay's pivot lands on the
            // same gauge centre as the disc's.
            _offsets.BearingDestXY = destCtr - _offsets.BearingXY;

            _offsets.BearingCtrSrcX = (_routeBearingCtrImage.Width - 1) / 2;
            _offsets.BearingCtrSrcY = (_routeBearingCtrImage.Height - 1) / 2;
            _offsets.BearingCtrDestXY = destCtr - _offsets.BearingCtrXY;

            _offsets.SkewSrcX = (_routeSkewImage.Width - 1) / 2;
            _offsets.SkewSrcY = (_routeSkewImage.Height - 1) / 2;
            _offsets.SkewDestXY = destCtr - _offsets.SkewXY;

            // Full deflection comes at 2.5 nautical miles. At the small size, 40 * 0.4 = 16 pixels
            // per mile, so 1 NM shifts the bar 16 pixels and 3 NM (48) clamps to 40.
            _offsets.CrossPixelsPerNM = _offsets.CrossPixelMax * 0.4;
        }

        void _ReadCourse()
        {
            Angle curCourse = CurrentState.PersistentState.CurrentCourse;
            if (CurrentState.Settings.MagneticBearings)
            {
                curCourse = Utilities.Geo.ConvertTrueToMagnetic(curCourse, CurrentState.PersistentState.CurrentLocation);
            }
            // Negated so that turning the disc by this angle brings the current course to 12
            // o'clock; for example, a course of 90 degrees gives a target of -pi/2.
            _compassAngle.TargetValue = -curCourse.InRadians();
        }

        void _ReadRouteCourse()
        {
            CurrentState.FlightData.EnsureUpdated();
            // Falls back to -1 degrees when flight data or the route line course is invalid; that
            // value still goes through the same drawing path.
            Angle rteCorse = Angle.FromDegrees(-1);
            if (CurrentState.FlightData.DataValid)
            {
                if (CurrentState.FlightData.CurrentRouteLineCourse.IsValid)
                {
                    rteCorse = CurrentState.FlightData.CurrentRouteLineCourse;
                    if (CurrentState.FlightData.AreWeBacktracking)
                    {
                        // Backtracking along the route turns the arrow by 180 degrees.
                        rteCorse.Degrees += 180;
                    }
                    if (CurrentState.Settings.MagneticBearings)
                    {
                        rteCorse = Utilities.Geo.ConvertTrueToMagnetic(rteCorse, CurrentState.PersistentState.CurrentLocation);
                    }
                }
            }
            // Adding the eased disc angle, which is minus the heading, makes the arrow relative to
            // the aircraft. For example, a route of 90 degrees with the disc settled at -60
            // degrees draws the arrow 30 degrees clockwise of the top.
            _routeCourse = rteCorse + Angle.FromRadians(_compassAngle.CurrentValue);
        }

        protected override void OnRender()
        {
            _ReadCourse();

            // How far the eased disc still lags its target; it keeps the waypoint mark in step
            // with the disc while the disc is still turning.
            Angle courseDelta = Angle.FromRadians(_compassAngle.CurrentValue - _compassAngle.TargetValue);

            int destLeftCompassX = Location.X + _offsets.destXY;
            int destLeftCompassY = Location.Y + _offsets.destXY;

            // SKPoint is a struct, so p2 = p1 copies it, and moving p2 leaves p1 as the start of
            // each line.
            SKPoint p1 = new SKPoint(), p2 = new SKPoint();
            // Draw the rotated compass disc - always use a square arrangement to keep it simple
            RotateImage(_compassDiscImage, _compassAngle.CurrentValue, ScreenPixels, 
                _offsets.srcCenterXY, _offsets.srcCenterXY, _offsets.destXY, _offsets.destXY,
                Location.X, Location.Y, 300, 300, false);

            // white tick at 12 o'clock
            p1.X = destLeftCompassX + 1;
            // The top tick starts WhiteTopY above the centre and runs a further WhiteTopLength
            // upward, marking where the course is read off the disc.
            p1.Y = destLeftCompassY - _offsets.WhiteTopY;
            p2 = p1;
            p2.Y -= _offsets.WhiteTopLength;
            ScreenPixels.DrawLine(p1, p2, _headingPaint);

            // white tick at 6 o'clock
            p1.X = destLeftCompassX;
            // The bottom tick starts WhiteBottomY below the centre and runs WhiteBottomLength
            // further down.
            p1.Y = destLeftCompassY + _offsets.WhiteBottomY;
            p2 = p1;
            p2.Y += _offsets.WhiteBottomLength;
            ScreenPixels.DrawLine(p1, p2, _headingPaint);

            if (CurrentState.FlightPlan.Route.Count > 0)
            {
                // bearing mark to next waypoint (with drift)
                if (CurrentState.FlightData.Turn.IsValid && (CurrentState.FlightPlan.Route.Count > 0))
                {
                    // With x = centre + r*sin and y = centre - r*cos, angle 0 points to 12 o'clock
                    // and positive angles turn clockwise. With the disc settled, a turn of +30
                    // degrees therefore puts the mark 30 degrees left of the top.
                    Angle wpBearing = Angle.FromDegrees(-CurrentState.FlightData.Turn.Degrees);
                    wpBearing.BaseUnits += courseDelta.BaseUnits;

                    double wpSin = wpBearing.SinOf();
                    double wpCos = wpBearing.CosOf();

                    // The mark runs from WaypointRadiusInner to WaypointRadiusOuter, and each cast
                    // truncates its offset toward zero.
                    p1 = new SKPoint(destLeftCompassX + 1 + (int)(_offsets.WaypointRadiusInner * wpSin),
                        destLeftCompassY - (int)(_offsets.WaypointRadiusInner * wpCos));
                    p2 = new SKPoint(destLeftCompassX + 1 + (int)(_offsets.WaypointRadiusOuter * wpSin),
                        destLeftCompassY - (int)(_offsets.WaypointRadiusOuter * wpCos));
                    ScreenPixels.DrawLine(p1, p2, _wpBearingPaint);
                }

                // Must follow _ReadCourse, because the route angle adds the disc's current value,
                // which was just refreshed.
                _ReadRouteCourse();                

                // The outer arrow and the skew marks share the route angle but use their own
                // pivots and insets.
                RotateImage(_routeBearingImage, _routeCourse.InRadians(), ScreenPixels,
                    _offsets.BearingSrcX, _offsets.BearingSrcY, _offsets.BearingDestXY, _offsets.BearingDestXY,
                    Location.X + _offsets.BearingXY, Location.Y + _offsets.BearingXY, _offsets.BearingSize, _offsets.BearingSize, false);

                RotateImage(_routeSkewImage, _routeCourse.InRadians(), ScreenPixels, 
                    _offsets.SkewSrcX, _offsets.SkewSrcY, _offsets.SkewDestXY, _offsets.SkewDestXY,
                    Location.X + _offsets.SkewXY, Location.Y + _offsets.SkewXY, _offsets.SkewSize, _offsets.SkewSize, false);

                // _routeBearingCtrImage
                Distance cte = CurrentState.FlightData.CrossTrackError;
                // A missing cross-track error leaves the deviation bar centred.
                if (cte.IsNull)
                {
                    cte = Distance.Zero;
                }
                int xDelta = (int)(Math.Round(_offsets.CrossPixelsPerNM * cte.InNauticalMiles));
                xDelta = MathUtil.Clamp(xDelta, -_offsets.CrossPixelMax, _offsets.CrossPixelMax);

                // Adding xDelta moves the pivot within the source image. The bar therefore slides
                // by xDelta pixels the opposite way along the rotated image's own x axis, which
                // keeps the deflection square to the route arrow.
                RotateImage(_routeBearingCtrImage, _routeCourse.InRadians(),
                    ScreenPixels, xDelta + _offsets.BearingCtrSrcX, _offsets.BearingCtrSrcY, _offsets.BearingCtrDestXY, _offsets.BearingCtrDestXY,
                    Location.X + _offsets.BearingCtrXY, Location.Y + _offsets.BearingCtrXY, _offsets.BearingCtrSize, _offsets.BearingCtrSize, false);
            }

            // airplane symbol
            p1 = new SKPoint(destLeftCompassX + 1, destLeftCompassY + 27);
            // The airplane symbol uses fixed pixel sizes at every gauge size: a 40-pixel fuselage
            // from 27 below to 13 above the centre, a 42-pixel wing through the centre and an
            // 18-pixel tail 24 below it.
            p2 = p1;
            p2.Y -= 40;
            ScreenPixels.DrawLine(p1, p2, _airplanePaint);

            p1 = new SKPoint(destLeftCompassX - 21, destLeftCompassY + 1);
            p2 = p1;
            p2.X += 42;
            ScreenPixels.DrawLine(p1, p2, _airplanePaint);

            p1 = new SKPoint(destLeftCompassX - 9, destLeftCompassY + 24);
            p2 = p1;
            p2.X += 18;
            ScreenPixels.DrawLine(p1, p2, _airplanePaint);
        }

        // size-dependent Offsets
        private struct Offsets
        {
            /// <summary>
            /// The pivot in the disc image, shared by x and y because the disc is handled as a
            /// square.
            /// </summary>
            public int srcCenterXY;
            public int destXY;
            public int WhiteTopY;
            public int WhiteTopLength;
            public int WhiteBottomY;
            public int WhiteBottomLength;
            /// <summary>
            /// Inset of the outer arrow's origin from Location, and the side passed to RotateImage
            /// as its width and height.
            /// </summary>
            public int BearingXY;
            public int BearingSize;
            public int BearingSrcX;
            public int BearingSrcY;
            public int BearingDestXY;
            public int BearingCtrXY;
            public int BearingCtrSize;
            public int BearingCtrSrcX;
            public int BearingCtrSrcY;
            public int BearingCtrDestXY;
            public int SkewXY;
            public int SkewSize;
            public int SkewSrcX;
            public int SkewSrcY;
            public int SkewDestXY;
            public int CrossPixelMax;
            /// <summary>
            /// Derived from CrossPixelMax in OnInitialize, not set per size.
            /// </summary>
            public double CrossPixelsPerNM;
            public double WaypointRadiusInner, WaypointRadiusOuter;
        }

        /// <summary>
        /// Indexed by Info.Size: 0 is the small image set, 1 medium, 2 large.
        /// </summary>
        static String[] s_ImageSuffixes = { "_VSM", "_SM", "" };

        /// <summary>
        /// Bright green stroke for the fixed airplane symbol.
        /// </summary>
        static SKPaint _airplanePaint = new SKPaint()
        {
            Style = SKPaintStyle.Stroke,
            Color = ImageUtility.Color565.BrightGreen.ToSKColor(),
            StrokeWidth = 3,
            IsAntialias = true
        };

        /// <summary>
        /// White stroke for the top and bottom course ticks.
        /// </summary>
        static SKPaint _headingPaint = new SKPaint()
        {
            Style = SKPaintStyle.Stroke,
            Color = SKColors.White,
            StrokeWidth = 3,
            IsAntialias = true
        };
    }
}
