/*
 * Builds and drives a Map: its image manager, transparent overlay, projections, and a per-degree
 * table of rotated screen bounding sizes. The static GetProjectedTrackOffset decides how far the
 * map center is shifted from the aircraft, using speed thresholds, a three-second debounce and a
 * course-change tolerance. CenterOnLocation uses that offset to choose a new center. True-north,
 * bounding-box and distance-per-pixel helpers all project through the current Projection, which
 * the constructor must have set. The file also defines the request, info, result and overlay types
 * that carry render data between the caller and the renderer. Static state such as Instance and
 * the skew fields is shared by every map.
 */
using System.Drawing;
using lorriRo.MapLayers;
using SkiaSharp;
using System.Text;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace lorriRo;

public partial class Map : IDisposable
{
    public static ushort ValidFrame;
    /// <summary>
    /// Set only by the constructor, for the first map built with isMainMap.
    /// </summary>
    public static Map Instance;
    public readonly string Name;
    public bool ElevationsOverlayLayer_Visible;
    public bool ElevationsOverlayLayer_IsDirty;
    private bool _AbortRendering;
    public bool IsRenderInProgress;
    public RenderInfo MapInfo;
    internal bool ForcedLocationChange;
    public MapProjection ZeroProjection;
    public ImageLayerManager ImageManager;

    public MapProjection NextProjection;
    public iSKCanvas TransCanvas;
    internal bool QuickDrawMode;
    public bool UseGL = true;
    public static Speed AutoCenterMaxSpeed = Speed.FromKnots(40);
    /// <summary>
    /// The largest center offset, as a share of half the screen: 0.36 in the compact layout and
    /// 0.45 otherwise.
    /// </summary>
    public static double AutoCenterMaxOffsetRatio = Constants.IsCompactLayout ? 0.36 : 0.45;
    public int AutoCenterMaxXOffset;
    public int AutoCenterMaxYOffset;
    public int ElevationsOverlayLayer_AlphaFactor = 50;
    private Dictionary<int, Size> _ScreenMbrByAngle;
    public static Point DefaultSelectionPixelExtent = new Point(30, 30);
    public static int LayerNumber;
    public const double PIXELS_PER_METER = 3272d;

    #region Misc Static Methods
    /// <summary>
    /// A static twin of VectorLayer.AddRenderTask that queues work on the same shared renderer.
    /// </summary>
    public static bool AddRenderTask(string reason, Action<bool> callback, Action action)
    {
        return Renderer.AddOrderedTask(reason, callback, action);
    }

    /// <summary> Called after the map has been rendered successfully. </summary>
    public static event Action<Map> MapRendered;
    /// <summary> Called before the map is ready to be rendered </summary>
    public static event Action<Map> BeforeMapRender;

    #endregion
    #region Drawing Action Mechanism
    /// <summary>
    /// Two action lists, and the flag picks which one is current. Subscribing adds the handler to
    /// the current list, and the remove accessor ignores its argument.
    /// </summary>
    private bool _isDeferredDrawAction1 = true;
    private List<Action> _DeferredDrawAction1 = new List<Action>();
    private List<Action> _DeferredDrawAction2 = new List<Action>();
    public event Action DeferredDrawAction
    {
        add
        {
            _CurrentDeferredDrawAction.Add(value);
        }
        remove
        {
        }
    }
    private List<Action> _CurrentDeferredDrawAction
    {
        get
        {
            return _isDeferredDrawAction1 ? _DeferredDrawAction1 : _DeferredDrawAction2;
        }
    }
    #endregion
    #region Projections
    public MapProjection Projection { get; private set; }
    #endregion
    #region Transparent Overlay
    public Size TransSize
    {
        // This reads the overlay bitmap. On a GL-only map the overlay is only created before the
        // next render, so until then TransOverlay is null.
        get { return TransOverlay.Bitmap.Size; }
    }
    public TransparentLayer TransOverlay { get; private set; }
    internal Graphics TransOverlayG { get; private set; }
    #endregion
    #region Labels
    /// <summary>
    /// A low-quality filter with black at alpha 64.
    /// </summary>
    private SKPaint _transPaint =
        new SKPaint { FilterQuality = SKFilterQuality.Low, Color = new SKColor(0, 0, 0, 64) };
    internal List<Label> Labels = new List<Label>();
    #endregion
    #region FindBoundingRectangle
    public GeoRectangle FindBoundingRectangle(Coordinate center)
    {
        return FindBoundingRectangle(center, DefaultSelectionPixelExtent);
    }

    /// <summary>
    /// Projects the center to screen coordinates, moves halfSpan pixels in each direction (screen y
    /// grows downward, so minus is up), and converts each of the four corners back to a coordinate.
    /// The default extent gives a 60×60 pixel box. All four corners are used because the map can be
    /// rotated.
    /// </summary>
    public GeoRectangle FindBoundingRectangle(Coordinate center, Point halfSpan)
    {
        int screenX, screenY;
        Projection.CoordToScreenXY(center, out screenX, out screenY);

        // These are corners of Upper Right, Upper Left, Lower Right, Lower Left
        Coordinate upperRight = ScreenXYToCoord(screenX + halfSpan.X, screenY - halfSpan.Y);
        Coordinate upperLeft = ScreenXYToCoord(screenX - halfSpan.X, screenY - halfSpan.Y);
        Coordinate lowerRight = ScreenXYToCoord(screenX + halfSpan.X, screenY + halfSpan.Y);
        Coordinate lowerLeft = ScreenXYToCoord(screenX - halfSpan.X, screenY + halfSpan.Y);

        return new GeoRectangle(new Coordinate[] { upperRight, upperLeft, lowerRight, lowerLeft });
    }
    private Coordinate ScreenXYToCoord(int x, int y)
    {
        return Projection.ScreenXYToCoord(x, y);
    }
    #endregion

    public bool AbortRendering
    {
        get
        {
            return _AbortRendering;
        }
        set
        {
            // The field is written only when the value changes.
            if (value != _AbortRendering)
            {
                _AbortRendering = value;
            }
        }
    }

    #region Constructors
    public Map(string name, int width, int height, Application.BootLog bootLog, bool hasTransparentLayers, bool isMainMap, MapProjection nextProjection = null, bool neverDispose = false)
    {
        // The non-short-circuit & still evaluates both operands. Only the first main map built
        // becomes Instance.
        if (Instance == null & isMainMap)
            Instance = this;

        Name = name;
        NextProjection = nextProjection;

        // The last argument asks the image manager to persist when this is the main map or
        // neverDispose is set.
        ImageManager = new ImageLayerManager("Map", width, height, false, isMainMap, isMainMap | neverDispose);
        // For example, an 800-pixel-wide map with ratio 0.45 allows up to 400 · 0.45 = 180 pixels
        // of horizontal offset.
        AutoCenterMaxXOffset = (int)((ImageManager.Size.Width / 2) * AutoCenterMaxOffsetRatio);
        AutoCenterMaxYOffset = (int)((ImageManager.Size.Height / 2) * AutoCenterMaxOffsetRatio);

        Action doDefer = () =>
        {
            if (bootLog != null)
            {
                bootLog.Add("..Create TransOverlay");
            }


            // Maps without transparent layers still get an overlay, but it is only 1×1.
            Size newimagesSize = (hasTransparentLayers ? ImageManager.Size : new Size(1, 1));

            // As ImageLayerManager's images: GL only for a GL-only map (made on the GL thread); the
            // picture-box maps (airport info, sketches, runway info) make theirs now, on their own thread.
            Bitmap transBitmap = IsGLOnly ? Bitmap.CreateGL("MapTransOvly", newimagesSize.Width, newimagesSize.Height, (GRContext)null, SKAlphaType.Unpremul)
                : Bitmaps.Create("MapTransOvly", newimagesSize.Width, newimagesSize.Height, Bitmaps.PixelFormat);

            TransOverlay = new TransparentLayer(CurrentState.Settings.MapAirspaceOpacity256, transBitmap);
            TransOverlayG = Graphics.FromImage(transBitmap);
            TransOverlayG.NeverDispose = true; //// Some static graphics are used like Map.TransOverlayG.FillRectangle() which are unlikely to ever happen so prevent premature graphics release
            TransCanvas = TransOverlayG.iCanvas;

        };
        // On a GL-only map, the overlay is created on the GL thread before the next render, so
        // TransOverlay, TransOverlayG and TransCanvas are null until then. Other maps create
        // theirs right away.
        if (IsGLOnly)
        {
            SKGLRenderer.ExecuteBeforeNextRender($"ImageLyrMgr.Size.Set() - creating new Images", doDefer);
        }
        else
        {
            doDefer();
        }

        if (MapInfo == null)
            MapInfo = new RenderInfo();

        if (bootLog != null)
        {
            bootLog.Add("..Create Projection");
        }

        // The main map uses the fast-math projection. Other maps get a plain projection named
        // after the map.
        if (isMainMap)
            Projection = MapProjection.CreateMainMapWithFastMath($"MainMap");
        else
            Projection = new MapProjection($"MAP-{Name}");
        ZeroProjection = new MapProjection("Zero");

        if (bootLog != null)
        {
            bootLog.Add("..Init ScreenMbrByAngleArray");
        }

        _ScreenMbrByAngle = new Dictionary<int, Size>();

        // Builds 361 entries, one for each whole degree from −180 to 180, each holding the
        // bounding size of the rotated screen: w·|cos| + h·|sin| by w·|sin| + h·|cos|, rounded.
        // For an 800×600 map, 90° gives 600×800 and 45° gives 990×990.
        Angle theta = default;
        for (int deg = -180; deg <= 180; deg++)
        {
            theta.Degrees = deg;
            double asin = theta.SinOf();
            double acos = theta.CosOf();
            int rotatedWidth = (int)(0.5 + Math.Abs(width * acos) + Math.Abs(height * asin));
            int rotatedHeight = (int)(0.5 + Math.Abs(width * asin) + Math.Abs(height * acos));

            _ScreenMbrByAngle.Add(deg, new Size(rotatedWidth, rotatedHeight));
        }

    }
    #endregion

    #region Projection Calculations
    public static bool IsTrackingOffsetEnabled = true;
    private static bool s_WasTrackSkewed = false;
    private static Time s_TimeToChangeTrackSkew = Time.Null;
    private static Angle s_CourseOfSkew = Angle.Null;


    /// <summary>
    /// Returns the pixel offset between the aircraft and the screen center. Every call clears
    /// MakeNextTrackOffsetImmediate, and allowAnimation starts out equal to it.
    /// </summary>
    public static Point GetProjectedTrackOffset(lorriRo.Speed speed, Angle course, bool trackUpMode, int maxXOffsetPixels, int maxYOffsetPixels, Speed maxDistanceSpeed, out bool allowAnimation)
    {
        var forceImmediate = MakeNextTrackOffsetImmediate;
        MakeNextTrackOffsetImmediate = false;
        allowAnimation = forceImmediate;

        int scaledSpeed;

        var map = AviationMap.Instance;
        // With track offset disabled, or with the aircraft kept centered, only the focal offset of
        // a center modifier applies. In track-up mode it is rotated by the course.
        if (!IsTrackingOffsetEnabled || CurrentState.Settings.KeepAircraftCenteredInFlight)
        {
            if (map.CenterModifier != null)
            {
                if (trackUpMode)
                {
                    s_CourseOfSkew = course;
                    var scrCtr = map.GetScreenFocalOffset();
                    // A standard 2D rotation of the focal point by the course angle.
                    var x = Convert.ToInt32((course.CosOf() * scrCtr.X) - (course.SinOf() * scrCtr.Y));
                    var y = Convert.ToInt32((course.SinOf() * scrCtr.X) + (course.CosOf() * scrCtr.Y));
                    return new Point(x, y);
                }
                else
                {
                    return map.GetScreenFocalOffset();
                }
            }
            else
            {
                return new Point(0, 0);
            }
        }

        // The thresholds differ by state: the offset turns on at 5 knots but stays on down to 2
        // knots, so small speed changes around one limit do not make it flicker.
        if (s_WasTrackSkewed)
            scaledSpeed = 2;
        else
            scaledSpeed = 5;

        bool doTrackOffset = (speed.Knots >= scaledSpeed);

        Point ctrOffset = default(Point);

        // With a center modifier in north-up, the offset starts from the distance between the
        // modified center and the screen middle on one axis (y in portrait, x in landscape), and
        // the maximum offset on that axis is halved.
        if (map.CenterModifier != null)
        {
            if (!trackUpMode)
            {
                if (!doTrackOffset)
                {
                    return map.GetScreenFocalOffset();
                }
                else
                {
                    var scrCtr = map.GetModifiedScreenCenter();
                    if (Constants.IsPortraitMode)
                    {
                        ctrOffset.Y = (Constants.Height >> 1) - scrCtr.Y;
                        maxYOffsetPixels >>= 1;
                    }
                    else
                    {
                        ctrOffset.X = (Constants.Width >> 1) - scrCtr.X;
                        maxXOffsetPixels >>= 1;
                    }
                }
            }
            else
            {
                // In track-up with a center modifier, the rotated focal offset is returned at
                // once, skipping the debounce below.
                s_CourseOfSkew = course;
                doTrackOffset = true;
                var ptFocal = map.GetScreenFocalOffset();

                var x = Convert.ToInt32((course.CosOf() * ptFocal.X) - (course.SinOf() * ptFocal.Y));
                var y = Convert.ToInt32((course.SinOf() * ptFocal.X) + (course.CosOf() * ptFocal.Y));
                return new Point(x, y);
            }
        }

        // A change of skew state waits three seconds from the first call that sees it, unless it
        // is forced. For example, if speed reaches 6 kt at t = 0, the offset stays off until t ≥ 3
        // s. The timer is cleared only when the change is applied.
        if (doTrackOffset != s_WasTrackSkewed)
        {
            if (s_TimeToChangeTrackSkew.IsNull)
            {
                s_TimeToChangeTrackSkew = Time.ApplicationTime + Time.FromSeconds(3);
            }
            if (Time.ApplicationTime < s_TimeToChangeTrackSkew && !forceImmediate)
            {
                doTrackOffset = s_WasTrackSkewed;
            }
            else
            {
                s_TimeToChangeTrackSkew = Time.Null;
                s_WasTrackSkewed = doTrackOffset;
                allowAnimation = true;
            }
        }

        if (!doTrackOffset)
        {
            return ctrOffset;
        }
        int offsetX;
        int offsetY;
        // Track-up uses maxYOffsetPixels on both axes. With a maximum of 100, a course of 0 gives
        // (0, −100) and a course of 90 gives (100, 0).
        if (trackUpMode)
        {
            s_CourseOfSkew = course;
            offsetX = Convert.ToInt32(s_CourseOfSkew.SinOf() * maxYOffsetPixels);
            offsetY = -Convert.ToInt32(s_CourseOfSkew.CosOf() * maxYOffsetPixels);
        }
        else
        {
            // In north-up, the course used for the offset only updates when the new course differs
            // by 3° or more, measured the short way around. For example, 359° and 2° differ by
            // 357°, which counts as 3°, so the course updates.
            if (s_CourseOfSkew.IsNull)
            {
                s_CourseOfSkew = course;
            }
            var diff = Math.Abs(s_CourseOfSkew.Degrees - course.Degrees);
            if (diff > 180)
                diff = 360 - diff;
            if (diff >= 3)
            {
                s_CourseOfSkew = course;
                allowAnimation = true;
            }
            offsetX = Convert.ToInt32(s_CourseOfSkew.SinOf() * maxXOffsetPixels);
            offsetY = -Convert.ToInt32(s_CourseOfSkew.CosOf() * maxYOffsetPixels);
        }

        ctrOffset.X += offsetX;
        ctrOffset.Y += offsetY;

        // The most recent target is stored in static state, shared by all maps.
        s_LastTrackOffsetTarget = ctrOffset;
        return ctrOffset;
    }

    private static Time s_EarliestTimeToChangeTrackOffset;
    public static bool MakeNextTrackOffsetImmediate = false;
    private static Point s_LastTrackOffsetTarget;
    private static Point s_LastTrackOffset;
    #endregion

    #region Location Center Stuff
    private void CenterOnLocation(Coordinate location, Speed speedKnots, Angle course, bool trackUpMode)
    {
        // This overload writes the chosen center back into MapInfo.
        MapInfo.CenterLocation = CenterOnLocation(MapInfo.CenterLocation, ZeroProjection, location, speedKnots, course, trackUpMode);
    }

    /// <summary>
    /// While the zoom/pan animator is running, the stored center is kept. Otherwise the track
    /// offset is applied and the new center is accepted only when feet·6/(PixelSize_Inches + 1) ≥
    /// 1. With PixelSize_Inches 99, a 10 ft move is ignored and a 20 ft move is accepted.
    /// </summary>
    public Coordinate CenterOnLocation(Coordinate mapCtr, MapProjection zeroProjection, Coordinate location, Speed speedKnots, Angle course, bool trackUpMode)
    {
        if (location.IsValid)
        {
            if (AviationMap.Instance.ZPAnimator.IsAnimating)
            {
                return MapInfo.CenterLocation;
            }

            var needsProjection = GetProjectedTrackOffset(speedKnots, course, trackUpMode, AutoCenterMaxXOffset, AutoCenterMaxYOffset, AutoCenterMaxSpeed, out var allowTrackAnimation);


            var coord = Drawing.FindOffsetLatLon(location, needsProjection, zeroProjection);
            if (mapCtr != coord)
            {
                var dist = coord.FindDistance(mapCtr);
                var result = (dist.Feet * 6) / (((MapInfo.PixelSize_Inches + 1)));
                if (result >= 1)
                {
                    return coord;
                }
            }
        }
        // Every rejection returns MapInfo.CenterLocation, not the mapCtr that was passed in.
        return MapInfo.CenterLocation;
    }
    #endregion

    #region Min and Max Calcs
    private void FindMinimums()
    {
        // The view bounds are copied from the projection's F member as they stand.
        MapInfo.Bounds = Projection.F.ViewBounds;
    }
    #endregion

    #region Calculate True North for GPS Rendering
    public void FindTrueNorth()
    {
        Point gpsScreenXY;
        var trueNorthOffset = FindTrueNorthOffset(out gpsScreenXY);
        // The stored offset also adds the projection's rotation, so it holds on a rotated map.
        MapInfo.TrueNorthOffset = trueNorthOffset + Projection.Rotation;
        MapInfo.GpsLocationXY = gpsScreenXY;
    }

    /// <summary>
    /// Steps 400 pixel-widths toward the equator (south in the northern hemisphere, north in the
    /// southern) and projects both points. atan2 of the screen difference gives the direction of
    /// north. The operand order flips between hemispheres so the result always points north. A
    /// latitude of exactly 0 takes the southern branch.
    /// </summary>
    public Angle FindTrueNorthOffset(out Point gpsScreenXY)
    {
        var Location = MapInfo.GpsLocation;

        int screenX;
        int screenY;
        Projection.CoordToScreenXY_Precise(Location, out screenX, out screenY);
        var dist = ApproxDistancePerPixelX(Location) * 400;
        var southOrNorthBearing = (Location.Latitude.BaseUnits > 0) ? Angle.FromDegrees(180) : Angle.Zero;
        var geoLoc2 = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(Location, dist, southOrNorthBearing);
        int screenX2;
        int screenY2;
        Projection.CoordToScreenXY_Precise(geoLoc2, out screenX2, out screenY2);
        double angle;
        if (Location.Latitude.BaseUnits > 0)
        {
            angle = Math.Atan2(screenX2 - screenX, screenY2 - screenY);
        }
        else
        {
            angle = Math.Atan2(screenX - screenX2, screenY - screenY2);
        }
        var trueNorth = Angle.FromRadians(angle);
        trueNorth.Normalize();
        gpsScreenXY = new Point(screenX, screenY);
        return trueNorth;
    }
    #endregion

    #region Utilities
    /// <summary>
    /// Measures the ground distance across 200 pixels and multiplies by 0.005 to get feet per
    /// pixel. It returns 1000 when there is no projection or the scale is not positive.
    /// </summary>
    public double ApproxDistancePerPixelX_PreciseFt(Coordinate coord, bool logit = false)
    {
        if (Projection == null || Projection.MapScale <= 0)
        {
            return 1000;
        }
        int screenX, screenY;

        Projection.CoordToScreenXY_Precise(coord, out screenX, out screenY);
        var coord2 = Projection.ScreenXYToCoord_PreciseD(screenX + 200, screenY);

        var d = Distance.BetweenCoords(coord, coord2);
        return 0.005 * d.FeetDouble;
    }

    public Distance ApproxDistancePerPixelX(Coordinate coord, bool useCachedValue = false)
    {
        if (Projection == null || Projection.MapScale <= 0)
        {
            return Distance.FromFeet(1000);
        }
        int screenX, screenY;

        Projection.CoordToScreenXY(coord, out screenX, out screenY);
        var coord2 = Projection.ScreenXYToCoord(screenX + 200, screenY);

        var d = Distance.BetweenCoords(coord, coord2);
        // Quarter-feet across 200 pixels, scaled to one pixel and truncated. For example, 2000 ft
        // is 8000 quarter-feet, which gives 40 quarter-feet (10 ft) per pixel. The result is never
        // below one quarter-foot.
        d._QuarterFeet = (int)(d._QuarterFeet * 0.005f);
        if (d._QuarterFeet >= 1)
        {
            return d;
        }
        return Distance.FromQuarterFeet(1);
    }

    #endregion

    #region Rendering
    public void ExecuteOnNextRender(Action<RenderRequest> callbackMethod)
    {
        // Each call adds one more handler to the multicast _nextRender delegate, and this runs
        // under Lock.Execute keyed on this map.
        Lock.Execute(this, "Map.Render.Starting", () =>
        {
            _nextRender += callbackMethod;
        }, 300);
    }
    #endregion

    #region Routines for use by Render encapsulated in a class by Reader
    private Action<RenderRequest> _nextRender;
    public int RenderCount = 0;
    private Airport.Header _closestAirportToCenter;
    public Time TimeToSearchForClosestAirportToCenter;

    private int _lastRenderedScale;
    private Coordinate _lastRenderedCenter;
    private Angle _lastRenderedRotation;
    private bool _hasValidatedTransparentColor;
    public Airport.Header GetAirportClosestToCenter(Airport.Details currentAirport, bool preferExisting)
    {
        return GetAirportClosestToCenter(currentAirport, preferExisting, MapInfo.ExtendedGeoMbr);
    }

    /// <summary>
    /// A selected airport always overrides the argument and is preferred. A preferred airport is
    /// returned while its MBR, computed on first use, intersects the view. Otherwise a new search
    /// runs at most every two seconds, and calls in between return the cached header. The first
    /// result of the search is taken, and no results store Airport.Header.Null.
    /// </summary>
    public Airport.Header GetAirportClosestToCenter(Airport.Details currentAirport, bool preferExisting, GeoRectangle extGeoMbr)
    {
        if (Airport.SelectedAirport != null)
        {
            currentAirport = Airport.SelectedAirport;
            preferExisting = true;
        }
        if (currentAirport != null)
        {
            if (preferExisting)
            {
                if (currentAirport.GeoMBR.IsNull)
                {
                    currentAirport.MBRCalc();
                }
                if (extGeoMbr.Intersects(currentAirport.GeoMBR))
                {
                    return currentAirport.AirportHeader;
                }
            }
        }
        if (Time.ApplicationTime > TimeToSearchForClosestAirportToCenter)
        {
            TimeToSearchForClosestAirportToCenter = Time.ApplicationTime + Time.FromSeconds(2);
            var airports = NavDB.Find.AirportsByArea(extGeoMbr, 70, false, false);
            if (airports.Count > 0)
            {
                var newCloestAirport = airports[0].Airport;
                if (newCloestAirport != _closestAirportToCenter)
                {
                    _closestAirportToCenter = newCloestAirport;
                }
            }
            else
            {
                _closestAirportToCenter = Airport.Header.Null;
            }
        }
        return _closestAirportToCenter;
    }

    #endregion
    /// <summary>
    /// On reaching the maximum, the counter wraps to 0 and is then incremented, so after the first
    /// call ValidFrame is never 0.
    /// </summary>
    private void _IncrementLinesFrame()
    {
        if (ValidFrame == ushort.MaxValue)
            ValidFrame = 0;
        ValidFrame++;
    }

    /// <summary>
    /// Each request gets the next number from a static counter starting at 0, and ToString uses it,
    /// for example "RendReq#3[Pan]".
    /// </summary>
    public class RenderRequest
    {
        private static int s_NextSequenceNum = 0;
        public readonly int SequenceNum;

        public MapProjection Projection;
        public string Reason;
        public double AutoZoomToRectMarginFactor = 1.0;
        public GeoRectangle HighlightArea;

        public bool CenterOnGpsLocation;
        public Coordinate GpsLocation;
        public Speed GpsSpeed;
        public Altitude GpsAltitude;
        public Angle GpsCourse;
        public Coordinate CenterLocation;
        public Angle Rotation;
        public OrientationMode Orientation;
        public int ZoomLevel;
        public int ZoomLevelEquiv;
        public bool QuickDrawMode;
        public ProjectionType ProjectionType;
        public TileLayer2 RasterLayer;
        public ChartInfoM RequestedRasterChart;
        public bool IsForcedRasterChart;
        public VectorLayer[] VectorLayers;
        public int MapModeTypeValue;

        public GeoRectangle AutoZoomToRect;
        public int Scale;
        public int ScaleEquiv;
        public iColor BackgroundColor;
        public Palette Palette;

        public RenderRequest(MapProjection proj)
        {
            Projection = proj;
            SequenceNum = s_NextSequenceNum++;
        }

        public override string ToString()
        {
            return $"RendReq#{SequenceNum}[{Reason}]";
        }
    }

    #region Map.MapInfo class
    /// <summary>
    /// Holds information used for rendering purposes and for later use on the graphics 
    /// drawing surface of the Map.
    /// </summary>

    public class RenderInfo
    {
        public Coordinate CenterLocation;
        public Size MbrSize;

        public GeoPoly4 GeoPoly
        {
            get { return Bounds.GeoPoly; }
        }

        public GeoRectangle ExtendedGeoMbr
        {
            get { return Bounds.ExtendedGeoMbr; }
        }

        public Distance DiagonalSpan
        {
            get { return Bounds.DiagonalSpan; }
        }

        public Distance ScreenWidth
        {
            get { return Bounds.ScreenWidth; }
        }

        public Distance ScreenHeight
        {
            get { return Bounds.ScreenHeight; }
        }

        public Distance MinimumDimension
        {
            get { return Bounds.MinimumDimension; }
        }

        public Distance MinimumAirportDiagramDiameterToShow
        {
            get { return Bounds.MinimumAirportDiagramDiameterToShow; }
        }

        public Distance MinimumAirportImageDiameterToShow
        {
            get { return Bounds.MinimumAirportImageDiameterToShow; }
        }

        public double PixelsPerMeter
        {
            get { return Map.PIXELS_PER_METER; }
        }
        public Coordinate GpsLocation;
        public Altitude Altitude;
        public Point GpsLocationXY;
        public bool CenterOnGpsLocation;

        public Speed GpsSpeedKnots;

        public int Scale
        {
            get;
            set;
        }
        private int _scaleEquiv;
        public int ScaleEquiv
        {
            get
            {
                return _scaleEquiv;
            }
            set
            {
                // The derived values are recomputed on every set. For example, ScaleEquiv 5000
                // gives a PixelSize_Inches of 50, and on an 800×1280 screen
                // MinScreenDimension_Nm10 is 50·800 = 40000. Math.Round rounds halves to even, so
                // 250 gives 2.
                _scaleEquiv = value;
                PixelSize_Inches = (int)Math.Round(_scaleEquiv * 0.01);
                if (Constants.Width <= Constants.Height)
                    MinScreenDimension_Nm10 = PixelSize_Inches * Constants.Width;
                else
                    MinScreenDimension_Nm10 = PixelSize_Inches * Constants.Height;
            }
        }

        public int PixelSize_Inches;
        public int MinScreenDimension_Nm10;
        public int ZoomLevel;
        public int ZoomLevelEquiv;
        public Angle TrueNorthOffset;
        public Angle GpsCourse = Angle.Zero;

        public bool DoCopyright = true;
        public bool DoClearBeforeRender = true;
        public Palette Palette;
        public ViewBounds Bounds = ViewBounds.Create();

        internal Angle Rotation;
        public RenderInfo()
        {
            CenterLocation = Coordinate.Reference.DefaultLocation;
        }

        /// <summary>
        /// A shallow copy: the Bounds struct is copied by value, but the Palette reference is
        /// shared with the original.
        /// </summary>
        public RenderInfo Clone()
        {
            return (RenderInfo)MemberwiseClone();
        }
    }
    #endregion

    #region RenderResults class

    /// <summary>
    /// Each result gets a number from a static counter starting at 1. Success and Failed depend
    /// only on whether Image is set, and the underscore properties are aliases for Image.
    /// </summary>
    public class RenderResults
    {
        public static int s_NextSeqNum = 1;
        public int SequenceNum = s_NextSeqNum++;

        public bool IsGLOnly;
        public RenderRequest Request;
        public bool Aborted;
        public Coordinate CenterLocation;
        public bool ForcedLocationChange;
        public Angle TrueNorthOffset;

        public Bitmap Image;

        public List<LayerResult> LayerResults = new List<LayerResult>();
        public double TotalMilliseconds;

        public RenderResults() { }
        public bool Failed => _image == null;
        public bool Success => _image != null;

        Bitmap _image => Image;
        public Bitmap _Image => Image;
        public Bitmap _nonGL_Image => _image;
        public Bitmap _bImage => _Image;

        public Graphics ImageG => _image.GetGraphics();
        public SKSurface ImageSurface => _image._GLSurface;
        /// <summary>
        /// Gives, for example, "TTL:0042 / Roads:0012.0 / ", with a trailing separator. Aborted
        /// results print only "ABORTED".
        /// </summary>
        public override string ToString()
        {
            if (Aborted)
            {
                return "ABORTED";
            }
            var result = new StringBuilder();
            result.Append("TTL:");
            result.Append(TotalMilliseconds.ToString("#0000"));
            result.Append(" / ");
            foreach (var layer in LayerResults)
            {
                result.Append(layer.LayerName);
                result.Append(":");
                result.Append(layer.Milliseconds.ToString("#0000.0"));
                result.Append(" / ");
            }
            return result.ToString();
        }

    }

    #endregion


    public static SKGLRenderer Renderer
    {
        get
        {
            // Every map and every vector layer shares this one map-layer renderer.
            return SKGLRenderer.MapLayers;
        }
    }
    #region TransparentLayer class

    /// <summary>
    /// AlphaFactor is on a 0–255 scale, while Opacity is a 0–100 percentage.
    /// </summary>
    public class TransparentLayer : IHasOpacity
    {
        public int AlphaFactor;
        public Bitmap Bitmap;
        public bool Visible = true;

        public TransparentLayer(int alphaFactor, Bitmap bitmap)
        {
            _SetAlphaFactor(alphaFactor);
            Bitmap = bitmap;
        }

        public void Dispose()
        {
        }

        public bool IsActive => true;

        public void OnOpacityFormClosed()
        {
            // When the opacity form closes, the opacity is clamped to 20–60 percent.
            SetOpacity(MathUtil.Clamp(Opacity, 20, 60));
        }

        public bool CanInvertColors => false;
        public bool AreColorsInverted => false;
        public void InvertColors()
        {
        }

        public string GetCaption()
        {
            return "Overlay Opacity";
        }

        public void SetOpacity(int opacity)
        {
            // Converts a percentage to alpha: 50% gives Math.Round(127.5) = 128, and Opacity reads
            // that back as (12800 + 128) >> 8 = 50.
            int alphaFactor = (int)Math.Round(opacity * 255 * .01);
            _SetAlphaFactor(alphaFactor);
        }
        private void _SetAlphaFactor(int alphaFactor)
        {
            AlphaFactor = alphaFactor;
            // Only the overlay of the current aviation map saves the setting and marks the map
            // changed. When the constructor calls this, the layer is not yet assigned as
            // TransOverlay, so nothing is saved.
            if (this == CurrentState.AviationMap._map?.TransOverlay)
            {
                CurrentState.AviationMap.SetMapChanged("TransparentLayerOpacityChanged");
                CurrentState.Settings.MapAirspaceOpacity256 = AlphaFactor;
            }

        }
        public int MinOpacity => 0;
        public int MaxOpacity => 100;
        public int Opacity => ((AlphaFactor * 100) + 128) >> 8;
    }
    #endregion
}
