namespace lorriRo.Vision3D
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Drawing;
    using System.IO;
    using System.Threading;

    using OpenTK;
    using OpenTK.Graphics.ES20;
    using lorriRo.Adsb.Messages;
    using lorriRo.Application;
    using lorriRo.Data;
    using static lorriRo.Utilities;

#if __ANDROID__
    using Color = lorriRo.iColor;
#else
    using Color = OpenTK.Color;
#endif

    /// <summary>Renders the 3D content. Before Render is called for the first time, 
    ///   always call ResetFOV to set the initial field of view.</summary>
    public class Renderer3D
    {
        // ######## Class properties #################################################
        #region Class Properties

        //  ##### Static Members #####

        internal Renderer3D.Content _Content;
        public static Renderer3D Instance;

        public static int TerrainArraySize = 9;
        public static float MaxViewDistance = 0;

        /// <summary>The FOV factor, which is adjusted before each frame 
        ///   rendering based on the sizes of objects in the view.</summary>
        public static float BaseFOV;
        public float FOV;
        public float FOVHalfTan;

        public static Vector2 BaseTerrainFadeOut;
        public static Vector2 BaseContentFadeOut;

        /// <summary>A factor that can be controlled externally, to adjust the view 
        ///   distance and the amount of content included in the view, etc.</summary>
        public double ContentRangeFactor = 1;

        public float FPS = 30;
        public float SizeFactor = 1f;

        // Support for rebuilding the 3D with button/commands in the menu
        public void RebuildTerrainAndContent()
        {
            if (_Content != null)
            {
                Terrain3D.Instance.BuildTerrainPages();
                _Content.Rebuild();
            }
        }
        public void RebuildContent()
        {
            if (_Content != null)
            {
                _Content.Rebuild();
            }
        }

        public static Vector2 TerrainFadeOut
        {
            get
            {
                return EFIS.FadeOutFactor * new Vector2(EFIS.BaseTerrainFadeOutNear, EFIS.BaseTerrainFadeOutFar);
            }
        }
        public static Vector2 ContentFadeOut
        {
            get
            {
                float distFactor = 1f;
                return distFactor * BaseContentFadeOut;
            }
        }

        static Renderer3D()
        {
            var settings = EfisSettings.Instance;
            if (settings.FileExists)
            {
                if (settings.TerrainArraySize != 0) TerrainArraySize = settings.TerrainArraySize;
            }
            //
            //  9 x 9 is the Default choice (iniFly Default resolution)
            //
            float terDiff = TerrainArraySize >= 9 ? 30000f : TerrainArraySize>=7 ? 20000 : 15000;
            float contentDiffNear = TerrainArraySize >= 9 ? 30000f : TerrainArraySize>=7 ? 20000 : 15000;
            float contentDiffFar = 10000;
            if (TerrainArraySize >= 9)
            {
                MaxViewDistance = 312000;
                BaseFOV = 0.8975979f;
            }
            else if (TerrainArraySize >= 7)
            {
                MaxViewDistance = 160000;
                BaseFOV = 1.1635529f;
            }
            else // < 7 (5 x 5 minimum)
            {
                MaxViewDistance = 120000;
                BaseFOV = 0.8975979f;
            }
            //
            // Can Override with External EFIS settings
            //
            if (settings.FileExists)
            {
                if (settings.MaxViewDistance != 0)
                    MaxViewDistance = settings.MaxViewDistance;
                if (settings.TerrainFadeDiffNear != 0)
                    terDiff = settings.TerrainFadeDiffNear;
                if (settings.ContentFadeDiffNear != 0)
                    contentDiffNear = settings.ContentFadeDiffNear;
                if (settings.ContentFadeDiffFar != 0)
                    contentDiffFar = settings.ContentFadeDiffFar;
            }
            //
            // Compute Terrain and Content Fade-Out distances
            //
            EFIS.BaseTerrainFadeOutNear = MaxViewDistance - terDiff;
            EFIS.BaseTerrainFadeOutFar = MaxViewDistance;
            BaseContentFadeOut = new Vector2(MaxViewDistance - (contentDiffFar + contentDiffNear), 
                                              MaxViewDistance - contentDiffFar);
            //
            // Adjust the Terrain Fade-Out distances
            //
            EFIS.BaseTerrainFadeOutNear *= 1.00f;
            EFIS.BaseTerrainFadeOutFar *= 1.07f;
            //
            // Pull the Viewable Range of the Terrain a Bit Closer
            //
            MaxViewDistance *= 0.9f;

            //
            // V-Factor
            //
            BaseFOV *= 1.25f;   // Widen by 25%
            if (settings.FileExists && settings.FOV.IsValid)
            {
                BaseFOV = (float)EfisSettings.Instance.FOV.InRadians();
            }
        }

        public Terrain3D Terrain
        {
            get { return s_Terrain; }
            private set { s_Terrain = value; }
        }
        #endregion Class Properties
        // END OF  CLASS PROPERTIES ################################################

        // ########################################################################
        #region Initialization

        // ######## Constructor ##################
        // #######################################
        internal Renderer3D(Context3D context)
        { // CTOR

            Instance = this;

            //
            // Keep the rendering context resource
            //
            Context = context;

            Camera = lorriRo.Vision3D.Camera.Instance;

            //////// Create static instances
            _cameraUpdater = new CameraUpdater(this);
            Initialize();

            _Content = new Content(this);
        }//CTOR

        public void Reintitialize ()
        {
            Initialize();
        }

        // ######## Initialize() ##################
        // #######################################
        /// <summary>Creates the terrain and loads the roads, rivers and hydro data.</summary>
        public void Initialize()
        {
            if (Terrain == null)
            {
                // Create the Terrain object and load the elevation data
                Terrain = new Terrain3D(this);
                if (Terrain3D.ElevationMap == null) return;
            }

            _roadsData = AviationMap.RoadsData;
            if (_roadsData == null)
            {
                var path = Constants.StaticDataDir + "Roads/Roads_High.str";
                _roadsData = new GeoShape.Database("RoadsHiRez", path, false, false, GeoShape.ConstructorMethod);
            }

            _riversData = AviationMap.RiversData;
            if (_riversData == null)
            {
                var path = Constants.StaticDataDir + "Hydro/Rivers_L0.str";
                _riversData = new GeoShape.Database("Rivers3D", path, true, false, GeoShape.ConstructorMethod);
            }

            _hydroData = AviationMap.HydroData;
            if (_hydroData == null || _hydroData.TreeData == null || _hydroData.TreeData.IsCorrupt)
            {
                Log.Error("3D Rendering Disabled - Hydro data is corrupted: {0}", _hydroData);
                _hydroData = null;
                IsDisabled = true;
                return;
            }

            IsDisabled = false;
        }//method


        // ######## UpdateCamera() ################
        // #######################################
        public bool UpdateCamera()
        {
            //
            // Nothing we can do but wait for the library and 
            // other initialization to complete.
            //
            if (_cameraUpdater == null) return false;

            //
            // Update the camera position
            //
            return _cameraUpdater.UpdatePosition();
        }

        #endregion Initialization
        // ########################################################################
        #region Initial Load and Shutdown
        // ######## Load() ########################
        // #######################################
        public void Load()
        {
            Log.Info("Renderer3D.Load() - starting: {0}", Context.ViewportBounds);
            //
            //  Set Up Data and Cache State
            //
            OnContextResize (Context.ViewportBounds.Size);

            Terrain.Load(AviationMap.Instance.CenterLocation);
            _Content.Load();

            Camera.UpdateMatrix();
            IsLoaded = true;
            Log.Info("Renderer3D.Load() - completed");
        }
        public bool IsLoaded { get; private set; }

        // ######## Dispose() ######################
        // #######################################
        public void Dispose()
        {
            IsLoaded = false;

            if (Terrain != null)
            {
                Context3D.InvokeFromUI ("Renderer3D.Dispose", 3000, () =>
                {
                    if (Terrain != null)
                    {
                        Terrain.Dispose();
                        Terrain = null;
                    }
                    if (_Content != null)
                    {
                        _Content.Dispose();
                        _Content = null;
                        OnDisposeAllContent();
                        TextureManager.Instance.DisposeAll();
                    }
                });
            }
        }
        public void OnDisposeAllContent()
        {
            // Data for up to multiple items combined
            TextLabel3D.OnDisposeAll();
            Sprite.Batch.OnDisposeAll();

            // Data for up to a single item per type
            Runway3D.OnDisposeAll();
            RealView3D.OnDisposeAll();
            Pathway3D.Batch.OnDisposeAll();
            Route3D.OnDisposeAll();
            TextureManager.Instance.DisposeAll();
        }
        #endregion Initial Load and Shutdown
        // ########################################################################
        #region FPS Support
        // ######## _UpdateFPS() ##################
        // #######################################
        /// <summary>Called internally in the Render Thread to udpate the FPS (frames/second)</summary>
        private void _UpdateFPS()
        {
            var now = System.Environment.TickCount;
            if (_ticksOfLastUpdate != 0)
            {
                long delta = now - _ticksOfLastUpdate;
                if (delta < 1)
                    delta = 1;
                var value = 1000 /*ms/sec*/ / (float)delta;
                FPS = 1 / FPS * ((FPS - 2) * FPS + 2 * value);
                if (FPS < 5) FPS = 5;
                if (Time.ApplicationTime > _timeToShowFPS)
                {
                    _timeToShowFPS = Time.ApplicationTime + Time.FromSeconds(1);
                }
            }
            _ticksOfLastUpdate = now;
        }
        #endregion FPS Support
        // ########################################################################
        #region Error Support
        /// <summary>See WarnError component function</summary>
        public static bool GetWarnError(int num)
        {
            return false;
        }

        /// <summary>For debugging</summary>
        /// <param name="num"></param>
        [Conditional("DEBUG")]
        public static void WarnError(int num)
        {
            GetWarnError(num);
        }
        #endregion Error Support
        // ########################################################################
        #region Rendering
        // ######## DelayNextRender() ################
        // #######################################
        /// <summary>Called externally from input update event. It is to set a 
        ///   minimum delay before the next render even will be processed.</summary>
        /// <param name="msecDelay"></param>
        public void DelayNextRender(int msecDelay)
        {
            _earliestTimeToRender = Time.ApplicationTime + Time.FromMilliseconds(msecDelay);
        }

        // ######## OnContextResize () ############
        // #######################################
        /// <summary>Handle a resizing event (may be the initial event) 
        ///   on the rendering context.</summary>
        public void OnContextResize(System.Drawing.Size newSize)
        {
            AspectRatio = (float)newSize.Width / (float)newSize.Height;
            FilledShape3D.Batch.GradientDistAmp = 2f * AspectRatio;
            ResetFOV();

            int targetDim = Math.Max(newSize.Height, newSize.Width);
            SizeFactor = (float)Math.Pow(targetDim / 800f, 0.6f);

            // Update frame buffer size if it exists
            if (Thread.CurrentThread != Context3D.RenderThread)
            {
                Context3D.OnBeforeNextRender += () =>
                {
                    if (Context._fbh != null)
                    {
                        Context._fbh.Configure(newSize);
                    }
                };
            }
        }

        // ######## ResetFOV () ############
        // #######################################
        /// <summary>Reset the Field of View based on the aspect ratio and 
        ///   the camera latitude.</summary>
        public void ResetFOV()
        {
            // use the latitude to adjust range to compensate for geometry issues
            var cameraCoord = Terrain3D.Instance.GetCoordinate(Camera.Instance.Position);
            double ratio = MathUtil.Clamp(cameraCoord.Latitude.CosOf(), 0.4, 1.0);

            FOV = (float)(ratio * BaseFOV / AspectRatio);
            if (FOV > 2.0f) FOV = 2.0f;
            FOVHalfTan = (float)Math.Tan(FOV * 0.5);
        }

        // ######## Render() ######################
        // #######################################
        /// <summary>
        /// Render one frame: the terrain, the content and the EFIS overlay.
        /// </summary>
        /// <param name="forced">If this flag is true, the frame is rendered even if the
        ///   minimum delay since the last render has not yet passed.</param>
        /// <param name="isFirst">TRUE if this is the very first Render() call, allowing for some debug traces.</param>
        public bool Render(bool forced, bool isFirst)
        {
            bool wasRendered = _Render(forced, isFirst);
            if (isFirst && !wasRendered)
            {
                Log.Info("Rendered3D.Render() - aborted");
            }
            return wasRendered;
        }

        private bool _Render(bool forced, bool isFirst)
        {
            if (!IsLoaded)
            {
                return false;
            }

            if (IsDisabled)
            {
                return false;
            }

            if (SkipNextRender)
            {
                // This flag means the context was just initialized and the next
                // render should be skipped.
                // We can only skip once.
                SkipNextRender = false;
                return false;
            }
            // Refresh the application time at least once per rendered frame
            Time.UpdateApplicationTime();
            if (!forced && Time.ApplicationTime < _earliestTimeToRender) return false;

            ++s_renderCount;
            _earliestTimeToRender = Time.ApplicationTime + Time.FromMilliseconds(15);

            var renderStart_ms = System.Environment.TickCount;

            IsDirty = false;

            _UpdateFPS();

            //
            // Calculate the Frustum range
            //
            float near_cm = 1.2f + Camera.Instance.AGL * 0.005f;
            const float far_cm = 1.8e6f;
            FrustumNearFar = new Vector2(near_cm, far_cm);

            float height = FOVHalfTan * near_cm;
            float width = height * AspectRatio;
            FrustumNearSize = new Vector2(width, height);

            var persp = Matrix4.CreatePerspectiveFieldOfView(FOV, AspectRatio, near_cm, far_cm);
            Matrix4 mvp, view = Camera.ViewMatrix;

            if (isFirst)
            {
                Log.Info("Renderer3D.Render() - first starting");
            }

            GL.CullFace(CullFaceMode.Back);
            persp.M22 = -persp.M22;
            GL.FrontFace(FrontFaceDirection.Cw);
            GL.Enable(OGL.EnableCap.CullFace);
            GL.Enable(OGL.EnableCap.DepthTest);

            TerrainSkyColor = EfisSettings.Instance.SkyColor;
            SkyColor = OGL.SetColor(TerrainSkyColor);
            if (CurrentState.IsNightMode)
            {
                SkyColor *= 0.6f;
                TerrainSkyColor = new Vector3(0, 0, 0.33f);
            }
            GL.ClearColor(SkyColor.X, SkyColor.Y, SkyColor.Z, 1.0f);

            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

            mvp = view * persp;

            // Draw the terrain
            Terrain.Render(mvp, Camera.Position);
            // Draw Up the content
            if (isFirst)
            {
                Log.Info("Renderer3D.Render() - Terrain Rendered");
            }

            _Content.Render(mvp, isFirst);
            if (isFirst)
            {
                Log.Info("Renderer3D.Render() - Content Rendered");
            }

            var proj = Matrix4.CreateOrthographic(0x2710, 0x2710, 0, 0x186A0);
            mvp = proj;

            if (EfisMode.IsActive)
            {
                EfisMode.Overlay.Render(mvp);
            }

            if (isFirst)
            {
                Log.Info("Renderer3D.Render() - EFIS Overlay Rendered");
            }

            // Disable GL Features
            GL.Disable(OGL.EnableCap.DepthTest);
            GL.Disable(OGL.EnableCap.CullFace);

            _frameCount++;

            // trace...
            var renderEnd_ms = System.Environment.TickCount;

            return true;
        }

        #endregion Rendering
        // ########################################################################
        #region Object Data Members

        /// <summary>If true, indicates that either the camera has moved 
        ///   or another input change has occurred and we need to re-render the scene.</summary>
        public bool IsDirty;

        public Camera Camera;
        public float AspectRatio;
        public Vector2 FrustumNearFar;
        public Vector2 FrustumNearSize;

        /// <summary>Set to true to skip the next render, just after the context was initialized.</summary>
        public bool SkipNextRender;

        private static GeoShape.Database _roadsData;
        private static GeoShape.Database _riversData;
        private static GeoShape.Database _hydroData;

        private int _ticksOfLastUpdate = 0;

        private Time _timeToShowFPS;

        private static Terrain3D s_Terrain;

        private CameraUpdater _cameraUpdater;
        /// <summary>An indicator that is set true when the hydro data is corrupted, causing the 
        ///   render to be disabled.</summary>
        public bool IsDisabled = false;
        private Time _earliestTimeToRender;

        /// <summary>A copy of the sky color, also used for the fog of the terrain (maybe not content!)</summary>
        public Vector3 SkyColor;
        public Vector3 TerrainSkyColor;

        private static int s_renderCount;
        private int _frameCount;

        internal readonly Context3D Context;
        #endregion Object Data Members
        // ########################################################################
        #region Content
        /// <summary>Intermediate class of content used 
        ///    to access the internals here.</summary>
        public class Content
        {
            // Public Object Members
            public Renderer3D Renderer;
            public Camera Camera;
            public Terrain3D Terrain;

            // PRIVATE Data Members
            //
            private bool _isFirstInit = true;
            private bool _showOutlines = true;
            private bool _wasNightMode;
            private TextLabel3D _airportLabels, _cwpLabels, _wpLabels;
            private Shape3D.Batch _traffic;
            private Sprite.Batch _obstructions;

            private SectorTree<Obstruction> _obstructionDataHi = Obstruction.Database.Instance.HiRezData;
            private SectorTree<Obstruction> _obstructionDataLo = Obstruction.Database.Instance.DataSet[1];

            private List<Obstruction> _obstructionListHi = new List<Obstruction>();
            private List<Obstruction> _obstructionListLo = new List<Obstruction>();

            private int _obstrCountHiThreshold = 3000;
            private int _obstrCountHiThreshold2 = 2400;
            private int _obstrCountLowThreshold = 1200;
            private bool _useLowRezObstructionData;
            private Time _earliestTimeToTryHiRezObstrData;

            private Vector3 _waterColorNear, _waterColorFar;
            private Vector3 _waterBorderColorNear, _waterBorderColorFar;
            private const bool IsEfis3DEnabled = false;
            private const float _nightFactor = 0.6f;

            private float _contextSizeFactor = 1; // relative to a 400px wide display context (single-pane)
            private Dictionary<uint, bool> _wpAptCodes = new Dictionary<uint, bool>();

            struct ObstructionDist : IComparable<ObstructionDist>
            {
                public Vector3 Pos;
                public ushort AGLft;
                public ushort Image;
                public float Dist2;

                public ObstructionDist(Vector3 pos, int aglFt, ushort image, float dist2)
                {
                    Pos = pos;
                    AGLft = (ushort)aglFt;
                    Image = image;
                    Dist2 = dist2;
                }
                public override string ToString() { return "OD[" + Dist2 + "]"; }
                #region IComparable<ObstructionDist> Members
                public int CompareTo(ObstructionDist other) // backwards to sort in descending order
                {
                    return other.Dist2.CompareTo(Dist2);
                }
                #endregion IComparable<ObstructionDist> Members
            }
            private List<ObstructionDist> _obsEntries = new List<ObstructionDist>();
            private List<GeoShape> _roads = new List<GeoShape>();
            struct ObsTypeDef
            {
                public ushort ShortImgIndex;
                public ushort TallImgIndex;
                public ObsTypeDef(int shortIdx, int tallIdx)
                {
                    ShortImgIndex = (ushort)shortIdx;
                    TallImgIndex = (ushort)tallIdx;
                }
            }
            private List<ObsTypeDef> _obsTypeList;

            private List<Runway3D> _closestRunways = new List<Runway3D>();

            private int[] _wpRangesNM = { 10, 15, 20, 25, 0 };
            private List<Airport.SearchResult> _lastApts = new List<Airport.SearchResult>();
            private List<uint> _aptCodes = new List<uint>();

            private Color _aptFontColorRunways = iColors.Blue_Dark;
            private Color _aptFontColorNoRunways = iColors.Black;
            private iBrush _aptBrightBrush, _aptDimBrush;
            private List<LineShape3D> _waypoints = new List<LineShape3D>();
            private Angle _throbAngle = Angle.Zero;
            private float _throbFactor = 1;
            private Time _lastThrobTime = Time.ApplicationTime;

            private static float[] _railThicknesses = { 0.5f, 0.62f, 0.8f, 1.0f, 1.25f, 1.6f, 2.0f };
            private float[] _lineThicknessesSplit = { 0.69f, 0.83f, 1f, 1.30f, 1.69f };
            private float[] _lineThicknessesFull = { 0.9f, 1.25f, 1.56f, 2f, 2.5f };

            private float _brightnessFactor = 1;
            private List<GeoShape> _rivers = new List<GeoShape>();
            private List<GeoShape> _hydro = new List<GeoShape>();
            //
            // Content Rendering Objects
            //
            private Pathway3D.Batch _roadsBatch;
            private Pathway3DGradient.Batch _riversBatch;
            private FilledShape3D.Batch _hydroBatch;

            private RealView3D _closestRealview;
            private Route3D _route;
            private bool _isRouteDirty = true;
            private bool _routeHasAltitudes;

            private float _facingApts;
            private float _pitchApts;
            private float _facingObs;

            private GeoRectangle _aptBounds;
            private GeoRectangle _bigAptBounds;
            private GeoRectangle _obstructionBounds;
            private GeoRectangle _superCloseCamRange;
            private int _obstructionMSLft;
            private float _labelHeight;
            private Time _earliestTimeForNextUpdate;
            private Time _latestTimeForNextAptUpdate;
            private Time _latestTimeToRequeryAirports;

            private static bool s_hasRenderedRealview = false;

            internal static Vector2 WaterColorFadeDist = new Vector2(100f, 12000f);

            //
            //  Public Data Members
            //
            public bool IsDirty;
            public Vector3 SkyColor;

            /// <summary>A factor to adjust the amount of content included in the view.</summary>
            public double ContentRangeFactor = 1;

            // ########################################################################
            #region Constructor
            /// <summary>Creates the content for the given renderer.</summary>
            public Content(Renderer3D renderer)
            {
                Renderer = renderer;
                Camera = renderer.Camera;
                Terrain = renderer.Terrain;

                _SetColors();

                FlightPlan.AnyFlightPlanChanged += FlightPlan_AnyFlightPlanChanged;
            }

            private void _SetColors()
            {
                _wasNightMode = CurrentState.IsNightMode;
                _brightnessFactor = CurrentState.IsNightMode ? _nightFactor : 1f;
                var efis = EfisSettings.Instance;
                if (efis.FileExists)
                {
                    _waterColorFar = _brightnessFactor * OGL.SetColor(efis.WaterColors[1]);
                    _waterColorNear = _brightnessFactor * OGL.SetColor(efis.WaterColors[0]);
                    _waterBorderColorNear = _brightnessFactor * OGL.SetColor(efis.WaterBorderColors[0]);
                    _waterBorderColorFar = _brightnessFactor * OGL.SetColor(efis.WaterBorderColors[1]);
                }
                else
                {
                    _waterColorFar = _brightnessFactor * OGL.SetColor(.6f, .9f, 1);
                    _waterColorNear = _brightnessFactor * OGL.SetColor(.25f, .69f, .84f);
                    _waterBorderColorNear = _brightnessFactor * OGL.SetColor(0.3f, 0.42f, 0.6f);
                    _waterBorderColorFar = _brightnessFactor * OGL.SetColor(0.42f, 0.6f, .77f);
                }

                if (CurrentState.IsNightMode)
                {
                    _aptBrightBrush = iBrushes.Gray_Light;
                    _aptDimBrush = iBrushes.Gray;
                }
                else
                {
                    _aptBrightBrush = iBrushes.White;
                    _aptDimBrush = iBrushes.Gray_Lighter;
                }

                _SetRouteColor();
            }
            private void _FirstInit()
            {
                if (_isFirstInit)
                {
                    _isFirstInit = false;
                    _roadsBatch = new Pathway3D.Batch("Roads", 10000);
                    _riversBatch = new Pathway3DGradient.Batch("Rivers", 10000);
                    _hydroBatch = new FilledShape3D.Batch("Hydro", 65000, _showOutlines);
                }
            }
            public void Rebuild()
            {
                if (_hydroBatch == null) return;

                if (_closestRealview != null)
                {
                    _closestRealview.Recycle();
                }
                _closestRealview = null;

                _roadsBatch.Clear();
                _riversBatch.Clear();
                _hydroBatch.Clear();
                SetPositionsDirty();
                _isRouteDirty = true;
                _closestRunways.Clear();

                if (_airportLabels != null)
                    _airportLabels.Recycle();
                if (_cwpLabels != null)
                    _cwpLabels.Recycle();
                if (_wpLabels != null)
                {
                    _wpLabels.Recycle();
                    _wpAptCodes.Clear();
                }

                ObstructionScalingFactor = 0.55f * Terrain3D.YScale;

                Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(120), MakeDirty);
            }
            public void MakeDirty()
            {
                _aptBounds = new GeoRectangle();
                _bigAptBounds = new GeoRectangle();
                _obstructionBounds = new GeoRectangle();
                _earliestTimeForNextUpdate = Time.Zero;
                _timeToUpdateTrafficReports = Time.Zero;
                _isRouteDirty = true;
            }
            public void SetPositionsDirty()
            {
                if (_roadsBatch != null)
                {
                    _roadsBatch.SetAllDirty();
                    _riversBatch.SetAllDirty();
                    _hydroBatch.SetAllDirty();
                }
                _isRouteDirty = true;
            }

            #endregion Constructor
            // ########################################################################
            #region Initialization
            /// <summary>Creates the batches and the labels, obstructions and traffic objects.</summary>
            public void Load()
            {
                _FirstInit();
                _LoadNow();
            }

            private void _LoadNow()
            {
                Log.Info("Content3D.Load()...");

                if (_obstructions == null)
                {
                    _obstructions = new Sprite.Batch("Sprite", Sprite.ObstructionUVMaps, 0.5f, "obstructions.png");
                }
                if (_airportLabels == null)
                    _airportLabels = new TextLabel3D(Renderer, uStep: 2);

                if (_cwpLabels == null)
                    _cwpLabels = new TextLabel3D(Renderer, uStep: 4);

                if (_wpLabels == null)
                    _wpLabels = new TextLabel3D(Renderer, uStep: 2);

                // Traffic
                if (_traffic == null)
                {
                    _traffic = Shape3D.CreateAircraftShape();
                    _traffic.Size = Settings3D.Instance.TrafficSize;
                }

            }

            private void _DisposeRoute()
            {
                if (_route != null)
                {
                    _route.Dispose();
                    _route = null;
                }

                _waypoints.Clear();
                LineShape3D.ClearAll();
            }

            /// <summary>Dispose of all GL content, including Shaders</summary>
            public void Dispose()
            {
                FlightPlan.AnyFlightPlanChanged -= FlightPlan_AnyFlightPlanChanged;

                //
                // Now dispose the data members, etc.
                //
                if (_airportLabels != null)
                {
                    _airportLabels.Dispose();
                    _airportLabels = null;
                }
                if (_cwpLabels != null)
                {
                    _cwpLabels.Dispose();
                    _cwpLabels = null;
                }
                if (_wpLabels != null)
                {
                    _wpLabels.Dispose();
                    _wpLabels = null;
                }
                TextLabel3D.OnDisposeAll();

                if (_obstructions != null)
                {
                    _obstructions.Dispose();
                    Sprite.Batch.OnDisposeAll();
                    _obstructions = null;
                }

                if (_traffic != null)
                {
                    _traffic.Dispose();
                    Shape3D.Batch.OnDisposeAll();
                    _traffic = null;
                }

                foreach (var runway in _closestRunways)
                {
                    runway.Dispose();
                }
                _closestRunways.Clear();

                if (_closestRealview != null)
                {
                    _closestRealview.Recycle();
                }

                _roadsBatch.Dispose();
                _DisposeRoute();

                _riversBatch.Dispose();
                _hydroBatch.Dispose();
            }
            #endregion Initialization
            // ########################################################################
            #region Update
            private void _SetRouteColor()
            {
                if (_route != null)
                {
                    // Adjust the colors of the rails/path
                    _route.Color = _brightnessFactor * OGL.SetColor4(0.77f, 0.12f, 0.77f, 1f);
                    _route.BorderColor = _brightnessFactor * OGL.SetColor4(1f, 0.7f, 1f, 1f);
                }
            }

            private Time _earliestTimeToCheckIA;
            /// <summary>The current indicated altitude offset.</summary>
            public Altitude IndicatedAltitudeOffset;
            private Altitude _nextIAOffset;
            private bool _wasIAOffsetUpdatedLastTime;
            private void _CheckIndicatedAltitude()
            {
                if (Time.ApplicationTime < _earliestTimeToCheckIA) return;
                _earliestTimeToCheckIA = Time.ApplicationTime + Time.FromMilliseconds(500);

                var offset = Altitude.Zero;
                var ownship = OwnshipReport.Current;

                var indicatedAltFt = ownship.IndicatedAltitude;
                if (indicatedAltFt.IsValid)
                {
                    var trueAlt = ownship.Altitude;
                    if (trueAlt.IsValid)
                    {
                        offset = trueAlt - indicatedAltFt;
                    }
                }
                //
                // Take a rolling average of offsets to remove small variations in IA
                //
                _nextIAOffset.Feet = (_nextIAOffset.Feet + offset.Feet) >> 1;
                var diff = Math.Abs (IndicatedAltitudeOffset.Feet - offset.Feet);
                if (diff >= 25 || _wasIAOffsetUpdatedLastTime)
                {
                    if (diff < 10)
                    {
                        _wasIAOffsetUpdatedLastTime = false;
                        IndicatedAltitudeOffset = offset;
                    }
                    else
                    {
                        _wasIAOffsetUpdatedLastTime = true;
                        IndicatedAltitudeOffset = _nextIAOffset;
                    }
                    _isRouteDirty = true;
                }
            }

            public void _UpdateRoute(GeoRectangle wpRect)
            {
                _CheckIndicatedAltitude();

                if (!_isRouteDirty) return;
                _isRouteDirty = false;

                // Get the design height (max height)
                var route = CurrentState.FlightPlan.Route;
                _routeHasAltitudes = route.Count > 0 && route[0]._TargetAltitudeSet.IsValid;
                if (route.Count > 1)
                {
                    if (_route == null)
                    {
                        _route = Route3D.GetOrCreate();
                    }

                    _route.Configure(CurrentState.FlightPlan, IndicatedAltitudeOffset);

                    _UpdateRouteWaypoints(wpRect);
                    _SetRouteColor();
                }
                else
                {
                    if (_route != null)
                    {
                        _route.Configure(CurrentState.FlightPlan, IndicatedAltitudeOffset);
                        _UpdateRouteWaypoints(wpRect);
                    }
                }
            }//method

            public void _UpdateRouteWaypoints(GeoRectangle wpRect)
            {
                if (_wpLabels != null)
                {
                    _wpLabels.Clear();
                    _wpLabels.AdjustSize(false);
                }

                if (_routeHasAltitudes)
                {
                    float halfWidth = Settings3D.GetHalfWidthFt(Settings3D.Instance.RouteWidthCruise);

                    _waypoints.Clear();
                    LineShape3D.ClearAll();
                    int count = Settings3D.GetSpacingSteps(Settings3D.Instance.RouteBoxSpacing);
                    if (count == 0) return;
                    int wpCount = count;
                    int hugeApproxLineLength = 30380 / count;
                    float t = 1f / count;
                    float wpT = t;
                    var endPt = new Vector3();
                    LineShape3D target = null;
                    foreach (var wp in CurrentState.FlightPlan.Route)
                    {
                        _AddWaypointLabel(wp);

                        if (wp.RouteLines != null && wp.RouteLines.Count > 0)
                        {
                            foreach (var line in wp.RouteLines)
                            {
                                if (line.Length.Feet < 400) continue;
                                if (!wpRect.ContainsCoord(line.StartLocation) && !wpRect.ContainsCoord(line.EndLocation)) continue;

                                if (line.Length.Feet < 24304)
                                {
                                    wpCount = line.Length.Feet / hugeApproxLineLength;
                                    if (wpCount < 1) wpCount = 1;
                                    wpT = 1f / wpCount;
                                }
                                else
                                {
                                    wpCount = count;
                                    wpT = t;
                                }

                                var startPt = Terrain.GetPos3D(line.StartLocation, line.StartAltitude);
                                var lineEndPt = Terrain.GetPos3D(line.EndLocation, line.EndAltitude);

                                if (IndicatedAltitudeOffset.Feet != 0)
                                {
                                    startPt.Y += IndicatedAltitudeOffset.Feet;
                                    lineEndPt.Y += IndicatedAltitudeOffset.Feet;
                                }

                                for (int i = 1; i <= wpCount; i++)
                                {
                                    float lerp = i * wpT;
                                    endPt = Vector3.Lerp(startPt, lineEndPt, lerp);
                                    target = LineShape3D.GetOrCreateTarget(halfWidth);
                                    target.Position = endPt;
                                    target.Tag = line;
                                    target.Lerp = lerp;
                                    target.PitchYaw.Y = (float)-line.Course.InRadians();
                                    _waypoints.Add(target);
                                }
                                startPt = endPt;
                            }
                        }
                    }
                    if (_waypoints.Count > 1 && CurrentState.FlightPlan.Route.LastWaypoint.IsAirportLanding)
                        _waypoints.RemoveAt(_waypoints.Count - 1);

                    _UpdateTarget();
                }
                else
                {
                    _waypoints.Clear();
                    LineShape3D.ClearAll();
                }
            }//method

            private void _AddWaypointLabel(Waypoint wp)
            {
                if (wp.Type == Waypoint.WaypointType.Geo || wp.IsPseudoWaypoint) return;
                if (!_superCloseCamRange.ContainsCoord(wp.Location))
                {
                    var pos = Terrain3D.Instance.GetPos3D_Ground(wp.Location);
                    if (wp.ExpectedAltitude.IsValid)
                    {
                        pos.Y += 600 + wp.ExpectedAltitude.Feet;
                    }
                    else
                    {
                        pos.Y += _labelHeight;
                    }
                    if (IndicatedAltitudeOffset.Feet != 0)
                    {
                        pos.Y += IndicatedAltitudeOffset.Feet;
                    }

                    Color foreground = iColors.Purple;
                    var background = _aptBrightBrush;
                    var code = wp.ObjectShortName;
                    var airport = wp.GetAssociatedAirport(false);
                    if (airport.IsValid && airport.AirportCode.IsValid)
                    {
                        code = airport.AirportCode.StringValue;
                        if (!_wpAptCodes.ContainsKey(airport.AirportCode._value))
                        {
                            _wpAptCodes.Add(airport.AirportCode._value, true);
                        }
                    }
                    var font = code.Length > 4 ? iFonts.Tahoma28Bold : iFonts.Tahoma32Bold;
                    _wpLabels.AddLabel(pos, 100, font, foreground, background,
                                        code, iPens.Black_Width6, iPens.Magenta_Width4, null);
                }
            }

            private void FlightPlan_AnyFlightPlanChanged(FlightPlan fp, FlightPlan.ChangeEvent chgEvt)
            {
                _isRouteDirty = true;
            }

            public void _FilterObstructions(List<Obstruction> list)
            {
                int filter = CurrentState.Settings.FilterObstructions;
                if (filter <= 0) return; // Filtering off

                for (int i = list.Count - 1; i >= 0; --i)
                {
                    if (list[i].AglFt < filter)
                        list.RemoveAt(i);
                }
            }

            public void _UpdateTarget()
            {
                if (!_routeHasAltitudes) return;
                var currObject = CurrentState.FlightData.CurrentRouteLine;
                float lerp = CurrentState.FlightData.CurrentRouteLineLerp;

                bool passed = false;
                int countdown = 0;
                bool hideNonTarget = !EfisMode.IsTrackingOwnship;
                int nextColorSteps = hideNonTarget ? 1 : 3;
                
                float facingYaw = 0f;
                int visCount = 0;

                foreach (var target in _waypoints)
                {
                    if (countdown > 0)
                    {
                        if (countdown == nextColorSteps)
                        {
                            target.InstanceScaleColors = CurrentState.IsNightMode ?
                                        LineShape3D.NextColor_Night : LineShape3D.NextColor;
                        }
                        else
                        {
                            target.InstanceScaleColors = CurrentState.IsNightMode ?
                                        LineShape3D.DimColor_Night : LineShape3D.DimColor;
                        }

                        target.IsVisible = true;
                        if (facingYaw == target.PitchYaw.Y)
                        {
                            countdown--;
                        }
                        else
                        {
                            double yawDist = Math.Abs(facingYaw - target.PitchYaw.Y);
                            if (yawDist < 0.02)
                            {
                                countdown--;
                            }
                            else if (yawDist > 0.25)
                            {
                                countdown = nextColorSteps - 1;
                            }
                        }
                        facingYaw = target.PitchYaw.Y;
                    }
                    else if (!passed && target.Lerp >= lerp &&
                            target.Tag != null &&
                            currObject != null &&
                            (target.Tag as WaypointList.RouteLine).StartLocation == currObject.StartLocation)
                    {
                        passed = true;
                        target.IsVisible = true;
                        target.InstanceScaleColors = CurrentState.IsNightMode ?
                                    LineShape3D.BrightColor_Night : LineShape3D.BrightColor;
                        countdown = nextColorSteps;
                        facingYaw = target.PitchYaw.Y;
                    }
                    else
                    {
                        target.IsVisible = hideNonTarget;
                        target.InstanceScaleColors = CurrentState.IsNightMode ?
                                    LineShape3D.DimColor_Night : LineShape3D.DimColor;
                    }
                    if (target.IsVisible) visCount++;
                }

                if (visCount < 1)
                {
                    foreach (var target in _waypoints)
                    {
                        target.IsVisible = true;
                    }
                }
            }

            public void Update(bool isFirst)
            {
                try
                {
                    if (isFirst)
                    {
                        CurrentState.App.IsEfisUpdatingFirstTime = true;
                    }

                    var t1 = System.Environment.TickCount;
                    lock (Terrain3D.ElevationMap.DataLock)
                    {
                        _Update(isFirst);
                    }
                    var t2 = System.Environment.TickCount - t1;
                    if (t2 > 1500)
                    {
                        Log.WarnLimited("EFIS3D - Slow Update: {0} msec", t2);
                    }
                }
                finally
                {
                    CurrentState.App.IsEfisUpdatingFirstTime = false;
                }

            }

            private void _Update(bool isFirst)
            {
                if (isFirst)
                {
                    Log.Info("Content.Renderer.Update() - First time.");
                }

                if (Time.ApplicationTime < _earliestTimeForNextUpdate)
                {
                    return;
                }
                _earliestTimeForNextUpdate = Time.ApplicationTime + Time.FromMilliseconds(40);

                _UpdateTarget();

                if (EfisMode.DisableContentLoading)
                {
                    return;
                }

                if (CurrentState.IsNightMode != _wasNightMode)
                {
                    _SetColors();
                }

                bool resetObstructions = false;

                Coordinate regCoord;

                Camera cam = Camera.Instance;
                var tracking = AviationMap.Instance != null &&
                    FlightPhaseManager.Instance.IsInFlight &&
                    AviationMap.Instance.TrackingAirplane;

                Altitude viewAglFt, viewMslFt;

                if (isFirst)
                {
                    Log.Info("Content.Renderer.Update() - First time. #2");
                }

                var center = Terrain.GetCenterTile().GeoArea; // Terrain Center Tile Geo Area

                // THE MIDDLE OF THE LOADED TILE SET
                regCoord = center.GetCenter();

                // THE MIDDLE BETWEEN THE CAMERA AND THE CENTER OF THE LOADED TILE SET
                var middle = Coordinate.FindMidPoint(cam.Location, regCoord);

                // TILE SET DEFAULT NEAR/FAR/VIEW ALTITUDE
                if (tracking)
                {
                    viewAglFt = CurrentState.Aircraft.AGL;
                    viewMslFt = CurrentState.Aircraft.Altitude;
                }
                else
                {
                    viewAglFt = Terrain.GetAGL(cam.Position);
                    viewMslFt = viewAglFt + Terrain3D.GetElevation(middle);
                }

                var viewNearestMsl = viewMslFt.Feet - 1500;

                // BASED ON THE CAMERA'S DISTANCE ABOVE TERRAIN USE THINNER OBSTRUCTION BATCHES,
                // LARGER AT THE HIGHER ALTITUDES.
                int viewObsAglFt = MathUtil.Clamp(viewAglFt.Feet >> 4, 0, 325);

                int diff2 = Math.Abs(_obstructionMSLft - viewMslFt.Feet);
                if (diff2 >= 100 && diff2 > (viewAglFt.Feet >> 4))
                {
                    resetObstructions = true;
                    _obstructionMSLft = viewMslFt.Feet;
                }
                bool refilterObs = resetObstructions || !_obstructionBounds.ContainsCoord(middle);

                GeoRectangle aptBounds = ((AviationMap.Instance.IsMouseDown || EFIS.Instance.IsMouseDown) &&
                                          Time.ApplicationTime < _latestTimeForNextAptUpdate) ? _bigAptBounds : _aptBounds;
                bool refilterApts = !aptBounds.ContainsCoord(middle) ||
                                    (Settings3D.Instance.ShowRealviews && Time.ApplicationTime > _latestTimeToRequeryAirports);

                int maxViewDistKm = (int)((Renderer3D.MaxViewDistance * 0.7f) / 6000);
                PathFadeDistMax = (float)Math.Min(maxViewDistKm, ContentRangeFactor * MathUtil.Clamp(3f + (viewAglFt.Feet / 150f), 1f, (float)maxViewDistKm)) * 6000;

                _contextSizeFactor = Renderer.SizeFactor;
                TextLabel3D.BaseSizeBoost = (iFonts.IsLayoutEnlarged ? 1.25f : 1.0f) / _contextSizeFactor;

                // Airport search radius, normalized to approx height rathe than distance
                int searchDistNM = Math.Min(maxViewDistKm, (int)(ContentRangeFactor * MathUtil.Clamp(5 + (viewAglFt.Feet / 1200), 10, 25)));
                int labelDistNM = Math.Min(maxViewDistKm, (int)(ContentRangeFactor * (searchDistNM + 12)));

                var airportRect = new GeoRectangle(cam.Location, Distance.FromNauticalMiles(searchDistNM));
                var wpLabelRect = new GeoRectangle(cam.Location, Distance.FromNauticalMiles(labelDistNM));
                _superCloseCamRange = new GeoRectangle(cam.Location, Distance.FromFeet(1500));

                _labelHeight = 250 * TextLabel3D.BaseSizeBoost;

                var contentRect = new GeoRectangle(middle, Distance.FromNauticalMiles(labelDistNM));
                var hydroRect = new GeoRectangle(regCoord, Distance.FromNauticalMiles(21));

                uint spacingLevel = (uint)Settings3D.Instance.RouteBoxSpacing;
                int spacingNM = _wpRangesNM[spacingLevel];
                var wpRect = new GeoRectangle(cam.Location, Distance.FromNauticalMiles(spacingNM));

                _UpdateThrob();
                _UpdateTraffic(contentRect);

                _UpdateRoute(wpRect);
                if (isFirst)
                {
                    Log.Info("Content.Renderer.Update() - First time. #3: {0}", refilterApts);
                }

                // REFRESH AIRPORTS ONLY IF WE'VE GONE BEYOND THE BOUNDS
                if (refilterApts)
                {
                    _latestTimeForNextAptUpdate = Time.ApplicationTime + Time.FromMilliseconds(2000);
                    _UpdateRouteWaypoints(wpRect);

                    if (isFirst)
                    {
                        _latestTimeToRequeryAirports = Time.ApplicationTime + Time.FromSeconds(3);
                    }
                    else
                    {
                        _latestTimeToRequeryAirports = Time.ApplicationTime + Time.FromSeconds(10);
                    }

                    // TO FORCE OTHERS TO RESET TOO
                    _roadsBatch.Clear();
                    _riversBatch.Clear();
                    _hydroBatch.Clear();

                    _facingApts = cam.Facing;
                    _pitchApts = cam.Pitch;

                    foreach (var runway in _closestRunways)
                    {
                        runway.Recycle();
                    }
                    _closestRunways.Clear();

                    if (_airportLabels != null)
                    {
                        _airportLabels.Clear();
                        _airportLabels.AdjustSize(false);
                    }

                    if (_cwpLabels != null)
                    {
                        _cwpLabels.Clear();
                        _cwpLabels.AdjustSize(false);
                    }

                    // PERFORM THE SEARCH
                    int intDistNM = Math.Min(maxViewDistKm, (int)(ContentRangeFactor * MathUtil.Clamp(20 + (viewAglFt.Feet / 500), 30, 52)));
                    double wpDistNM = searchDistNM * 0.1;
                    _aptBounds = new GeoRectangle(middle, Distance.FromNauticalMiles(wpDistNM));
                    double bigAptDistNM = searchDistNM * 0.2;
                    _bigAptBounds = new GeoRectangle(middle, Distance.FromNauticalMiles(bigAptDistNM));

                    _lastApts = Airport.DataFile.FindByLocation<Airport.SearchResult>(middle,
                                                 Distance.FromNauticalMiles(intDistNM), null, 60, Airport.SearchResult.Create);

                    _UpdateRoads(contentRect);
                    _UpdateRivers(contentRect);
                    _UpdateHydro(hydroRect);

                    FilledShape3D.Batch.OutlineThickness = _contextSizeFactor * 3.0f;
                    if (_contextSizeFactor < 0.69f)
                    {
                        // Single Pane 400px or less (EVIS)
                        FilledShape3D.Batch.OutlineThickness = 0.0f;
                    }
                    //
                    // BUILD AIRPORT LABELS
                    //
                    if (isFirst)
                    {
                        Log.Info("Content3D.Update() - First update of Airports starting...: " + _lastApts.Count);
                    }
                    _aptCodes.Clear();
                    foreach (var wp in CurrentState.FlightPlan.Route)
                    {
                        if (wp.HasAssociatedAirport)
                        {
                            _aptCodes.Add(wp.GetAssociatedAirport(false).AirportCode._value);
                        }
                    }

                    foreach (var res in _lastApts)
                    {
                        var apt = res.Airport;

                        bool shouldRenderLabel = wpLabelRect.ContainsCoord(apt.Location);

                        var pos = Terrain3D.Instance.GetPos3D_Ground(apt.Location);
                        pos.Y += _labelHeight;

                        var runways = _FindExplicitRunways(apt);
                        bool hasRunways = runways != null && runways.Count > 0;

                        if (hasRunways || wpLabelRect.ContainsCoord(apt.Location) ||
                            _aptCodes.Contains(apt.AirportCode._value))
                        {
                            if (!_superCloseCamRange.ContainsCoord(apt.Location))
                            {
                                int heightAdj = hasRunways ? 100 : 80;
                                var fontColor = hasRunways ? _aptFontColorRunways : _aptFontColorNoRunways;
                                var bkgColor = hasRunways ? _aptBrightBrush : _aptDimBrush;
                                if (_airportLabels != null && !_wpAptCodes.ContainsKey(apt.AirportCode._value))
                                    _airportLabels.AddLabel(pos, heightAdj, iFonts.Tahoma32Bold, fontColor, bkgColor,
                                                            apt.AirportCode.StringValue,
                                                            iPens.Gray_Width6, iPens.Black_Width4,
                                                            null);
                            }
                        }

                        #region Runway Startup
                        if (shouldRenderLabel)
                        {
                            if (hasRunways)
                            {
                                foreach (var arw in runways)
                                {
                                    var runway = Runway3D.GetOrCreate(apt, arw);
                                    _closestRunways.Add(runway);
                                }
                            }
                        }
                        #endregion Runway Startup
                    }
                    if (isFirst)
                    {
                        Log.Info("Content3D.Update() - First Airports update complete");
                    }

                    // 
                    // Get the nearest custom locations
                    //
                    var cusLocs = CustomLocation.Controller.Instance.GetByLocation(middle, Distance.FromNauticalMiles(intDistNM), 128, true);
                    List<string> wpCusLocs = null;
                    if (cusLocs.Count > 0)
                    {
                        var route = CurrentState.FlightPlan.Route;
                        if (route != null && route.Count > 0)
                        {
                            wpCusLocs = new List<string>(4);
                            foreach (var wp in route)
                            {
                                if (wp.TypeInfo.Type == Waypoint.WaypointType.Custom)
                                {
                                    var name = wp.ObjectShortName;
                                    wpCusLocs.Add(name);
                                }
                            }

                        }
                    }
                    foreach (var res in cusLocs)
                    {
                        if (_superCloseCamRange.ContainsCoord(res.ObjectLocation)) continue;

                        var cwp = res.CustomLocation;
                        if (wpCusLocs != null && wpCusLocs.Contains(cwp.Name)) continue;

                        var pos = Terrain3D.Instance.GetPos3D_Ground(cwp.Location);
                        pos.Y += _labelHeight;

                        Color foreground = cwp.Color.TextColor;
                        var background = cwp.Color.BackgroundBrush;

                        _cwpLabels.AddLabel(pos, 100, iFonts.Tahoma28, foreground, background,
                                            cwp.Name, iPens.White_Width6, iPens.Red_Width4, cwp.IconType.Icon.Image);
                    }
                }//REFRESH APT LABELS

                // Detect the airport in the camera direction to switch the realview
                bool areRealviewsNeeded = Time.ApplicationTime > EarliestTimeForRealview;
                bool areViewsNearEnough = (viewAglFt.Feet < 5000 && Camera.Pitch < 0.2f) ||
                                          (viewAglFt.Feet < 10000 && Camera.Pitch < 0.1f) ||
                                          (viewAglFt.Feet < 30000 && Camera.Pitch < -0.2f); // Looking sharply down at less than 30,000
                if (areRealviewsNeeded)
                {
                    if (!areViewsNearEnough)
                    {
                        _closestRealview = null;
                    }
                    else
                    {
                        if (!AviationMap.Instance.IsMouseDown)
                        {
                            EarliestTimeForRealview = Time.ApplicationTime + Time.FromSeconds(3);

                            // Look for realviews along the camera direction
                            Airport.Header closestRealviewApt = Airport.Header.Null;
                            long leastDist2 = long.MaxValue;
                            float sineFactor = (float)Math.Cos(Camera.Pitch);
                            float doublePow = tracking ? 5f : 3f;
                            // Make this range a range limit so the ray doesn't intersect the earth
                            // on a flat horizon.
                            float xyz_factor = 0f + (doublePow * sineFactor * (2500 + Camera.AGL));
                            if (xyz_factor > 90000) xyz_factor = 90000;
                            var cc = Terrain3D.Instance.GetCoordinate(cam.Position + (cam.Forward * xyz_factor));
                            var closestAirportCode = _closestRealview != null ?
                                                    _closestRealview.Airport.AirportCode :
                                                    NavDB.StaticString.Empty;
                            foreach (var res in _lastApts)
                            {
                                var apt = res.Airport;
                                if (!wpLabelRect.ContainsCoord(apt.Location)) continue;

                                if (!apt.MoreInfo.HasRealviewImage) continue;

                                long dist2 = Utilities.Geo.FindDistance_SquaredUnits(cc, apt.Location);
                                if (_aptCodes.Contains(apt.AirportCode._value))
                                {
                                    dist2 = dist2 >> 2;//dist2 /= 4;
                                }
                                else if (apt.AirportCode._value == closestAirportCode._value)
                                {
                                    // Give the same closest a chance to stay
                                    dist2 = dist2 = dist2 >> 1; // dist2 /= 2;
                                }
                                if (dist2 < leastDist2)
                                {
                                    leastDist2 = dist2;
                                    closestRealviewApt = apt;
                                }
                            }

                            // Replace the current Realview if a different airport was found
                            if (_closestRealview == null ||
                                closestRealviewApt.AirportCode != _closestRealview.Airport.AirportCode)
                            {
                                // Actually replace it with the closest one
                                if (_closestRealview != null)
                                    _closestRealview.Recycle();
                                _closestRealview = null;

                                if (Settings3D.Instance.ShowRealviews)
                                {
                                    if (areRealviewsNeeded)
                                    {
                                        _closestRealview = RealView3D.GetOrCreate(closestRealviewApt);
                                    }
                                }
                            }
                        }
                    }
                }

                if (isFirst)
                {
                    Log.Info("Content3D.Update() - First Airports update complete #2");
                }

                // REUPDATE THE OBSTRUCTIONS
                if (refilterObs)
                {
                    _facingObs = cam.Facing;

                    if (_obstructions != null)
                    {
                        _obstructions.IsDirty = true;
                    }
                    if (_traffic != null)
                    {
                        _traffic.IsDirty = true;
                    }

                    int extendNM = 5 + MathUtil.Clamp(viewAglFt.Feet >> 8, 0, 15);
                    double distNM = extendNM * (AviationMap.Instance.IsMouseDown ? 0.4f : 0.1f);
                    _obstructionBounds = new GeoRectangle(middle, Distance.FromNauticalMiles(distNM));

                    int tryCount = 0;
                    bool isHighAlt = (viewAglFt.Feet >= 12000);
                    if (isHighAlt && !_useLowRezObstructionData)
                    {
                        _useLowRezObstructionData = true;
                    }
                    var tree = _useLowRezObstructionData ? _obstructionDataLo : _obstructionDataHi;

                    tree.Filter = _FilterObstructions;
                    var list = (_useLowRezObstructionData ? _obstructionListLo : _obstructionListHi);
                    while (true)
                    {
                        tryCount++;
                        var searchArea = new GeoRectangle(cam.Location, Distance.FromNauticalMiles(extendNM));
                        tree.Search(searchArea, ref list);
                        if (_useLowRezObstructionData && !isHighAlt && viewAglFt.Feet <= 7000 && list.Count < _obstrCountLowThreshold &&
                            Time.ApplicationTime > _earliestTimeToTryHiRezObstrData)
                        {
                            _obstructionDataHi.Search(searchArea, ref _obstructionListHi);
                            if (_obstructionListHi.Count < _obstrCountHiThreshold2)
                            {
                                _useLowRezObstructionData = false;
                                list = _obstructionListHi;
                                tree = _obstructionDataHi;
                            }
                        }
                        if (!_useLowRezObstructionData && list.Count > _obstrCountHiThreshold)
                        {
                            _useLowRezObstructionData = true;
                            list = _obstructionListLo;
                            tree = _obstructionDataLo;
                            tree.Filter = _FilterObstructions;
                            tree.Search(searchArea, ref list);
                            _earliestTimeToTryHiRezObstrData = Time.ApplicationTime + Time.FromSeconds(7);
                        }

                        #region Obstruction Loading/Rendering
                        if (_obsTypeList == null) _LoadObstructionIndex();

                        if (_obstructions != null)
                        {
                            _obstructions.Clear();
                        }

                        //
                        // Try to cull within a specific height limit
                        //
                        int testMaxHeight = viewObsAglFt < 100 ? (viewObsAglFt < 60 ? 1200 : 1500) : viewObsAglFt < 200 ? 2000 : 3000;
                        if (list.Count > testMaxHeight)
                        {
                            viewNearestMsl = 30000;
                            viewObsAglFt = (int)(viewObsAglFt * 1.5f);
                        }

                        int nearestMsl = Obstruction.ConvertElevationToMSLEncoded(viewNearestMsl);

                        var camPos = cam.Position;
                        _obsEntries.Clear();
                        float yScale = Terrain3D.YScale;
                        foreach (var obj in list)
                        {
                            int aglFt1 = obj.AglFt;
                            if (aglFt1 > viewObsAglFt || (aglFt1 > 50 && obj.MSL_Max_Encoded > nearestMsl))
                            {
                                var pos = Terrain.GetPos3D_GroundPrecise(obj.Location);
                                pos.Y += yScale*((aglFt1*9) >> 4);

                                float dx = pos.X - camPos.X;
                                float dz = pos.Z - camPos.Z;
                                float dist2 = (dx * dx) + (dz * dz);

                                var type = _obsTypeList[obj.Type.TypeIndex];
                                ushort image = aglFt1 < 500 ? type.ShortImgIndex : type.TallImgIndex;
                                var entry = new ObstructionDist(pos, aglFt1, image, dist2);
                                _obsEntries.Add(entry);
                            }
                        }

                        if (_obsEntries.Count < (ContentRangeFactor * 700)) break;

                        // Restart with low resolution list if needed
                        if (!_useLowRezObstructionData)
                        {
                            _useLowRezObstructionData = true;
                            list = _obstructionListLo;
                            tree = _obstructionDataLo;
                            tree.Search(searchArea, ref list);
                            _earliestTimeToTryHiRezObstrData = Time.ApplicationTime + Time.FromSeconds(7);
                        }
                        else
                        {
                            // Reduce the range on the next cycle and rebuild
                            double factor = Math.Sqrt((ContentRangeFactor * 500.0) / _obsEntries.Count);
                            extendNM = (int)(extendNM * factor);
                        }
                    }

                    _AddSprites(_obsEntries, _obstructions);
                    #endregion Obstruction Loading/Rendering
                }
            }

            private static float[] _throbs = { 0.0f, 0.05f, 0.1f, 0.15f, 0.2f };
            private void _UpdateThrob()
            {
                var now = Time.ApplicationTime;
                int changeSinceLast = (int)(now.Milliseconds - _lastThrobTime.Milliseconds);
                _lastThrobTime = now;
                int step = (changeSinceLast >> 2) * 25;
                if (step > 1440)
                {
                    _throbAngle.BaseUnits += 1440;
                    _throbAngle.BaseUnits = (_throbAngle.BaseUnits / 1440) * 1440;
                }
                else
                {
                    _throbAngle.BaseUnits += step;
                    if (step > 480)
                    {
                        _throbAngle.BaseUnits = (_throbAngle.BaseUnits / 480) * 480;
                    }
                }
                _throbAngle.Normalize();
                float factor = _throbs[(int)Settings3D.Instance.TrafficThrob];
                _throbFactor = 1.0f - factor + factor * (float)_throbAngle.CosOf();
            }

            /// <summary>The earliest time for the next realview search.</summary>
            public static Time EarliestTimeForRealview = Time.Zero;

            public static float PathFadeDistMax = 0f;
            private Time _timeToUpdateTrafficReports;

            public static List<TrafficReport> Reports = new List<TrafficReport> { };
            static List<TrafficReport> s_NewReports = new List<TrafficReport> { };
            private GeoRectangle _lastTrafficBounds;

            public void _UpdateTraffic(GeoRectangle bounds)
            {
                if (_traffic == null)
                    return;

                try
                {
                    // Move throbbing here to use even when timer is disabled, during the update below..
                    _traffic.ThrobFactor = _throbFactor;

                    if (Time.ApplicationTime < _timeToUpdateTrafficReports &&
                        _lastTrafficBounds.ContainsCoord(bounds.GetCenter()))
                    {
                        return;
                    }
                    _lastTrafficBounds = bounds;

                    int millisecondDelay = Reports.Count > 7 ? 2000 : 400;
                    if (Settings3D.Instance.RenderSpeed >= Settings3D.Speed.Fast)
                    {
                        millisecondDelay >>= Settings3D.Instance.RenderSpeed == Settings3D.Speed.Fastest ? 2 : 1;
                    }

                    _timeToUpdateTrafficReports = Time.ApplicationTime + Time.FromMilliseconds(millisecondDelay);

                    s_NewReports.Clear();
                    var temp = Reports;
                    Reports = s_NewReports;
                    s_NewReports = temp;

                    _traffic.Clear();
                    _traffic.Size = Settings3D.Instance.TrafficSize;

                    if (!CameraUpdater.Instance.IsTrackingFlight)
                    {
                        var ship = CurrentState.Aircraft;
                        if (bounds.ContainsCoord(ship.Location))
                        {
                            _traffic.AddInstance(ship.Location, ship.Altitude, ship.Course, ship.Speed, ship.VerticalSpeed, 0);
                            _traffic.IsDirty = true;
                        }
                    }

                    if (!Settings3D.Instance.ShowTraffic) return;

                    Time timeNow = Time.ApplicationTime;
                    lock (MainModule.Instance.AdsbDevice.Traffic)
                    {
                        Reports.AddRange(MainModule.Instance.AdsbDevice.Traffic.Values);
                    }

                    const int IGNORE_REPORT_TIMEOUT = 60;
                    var minTime = timeNow - Time.FromSeconds(IGNORE_REPORT_TIMEOUT);
                    foreach (var traffic in Reports)
                    {
                        if (!traffic.IsAltitudeOutOfRange && traffic.DecodedTime >= minTime &&
                            traffic.GhostDetectCounter <= 0 &&
                            bounds.ContainsCoord(traffic.Location))
                        {
                            float adjustment = timeNow.Milliseconds - traffic.DecodedTime.Milliseconds;
                            var speed = traffic.IsHorizontalVelocityAvailable ?
                                Speed.FromKnots((int)traffic.HorizontalVelocityKnots) : Speed.Zero;
                            var vspeed = traffic.IsVerticalVelocityAvailable ?
                                traffic.VerticalVelocityFeetPerMinute : VerticalSpeed.Zero;

                            var terrainAlt = Terrain3D.GetElevation(traffic.Location);

                            var reportedAlt = traffic.Altitude;
                            if (reportedAlt.Feet < terrainAlt.Feet)
                            {
                                reportedAlt.Feet = terrainAlt.Feet;
                            }
                            _traffic.AddInstance(traffic.ReportedLocation, reportedAlt,
                                                 traffic.Heading, speed, vspeed, adjustment);
                        }
                    }
                    _traffic.TimeOfLastUpdate = Time.ApplicationTime;
                    _traffic.IsDirty = true;
                }
                catch (Exception ex)
                {
                    Log.Warn("TrafficGuage._UpdateReports() - MT exception on trying to refresh the Traffic Report List: {0}, {1}", MainModule.Instance.AdsbDevice.Traffic.Count, ex);
                }
            }

            /// <summary>Loads the roads within the area into the roads batch.</summary>
            public void _UpdateRoads(GeoRectangle area)
            {
                if (Settings3D.Instance.ShowRoads)
                {
                    _roadsBatch.UsesOutlines = _showOutlines;
                    _roadsData.TreeData.Search(area, ref _roads);
                    if (_roads.Count > 0)
                    {
                        var efis = EfisSettings.Instance;
                        Vector3 fill, edge;
                        if (efis.FileExists)
                        {
                            fill = _brightnessFactor * OGL.SetColor(efis.RoadColors[0]);
                            edge = _brightnessFactor * OGL.SetColor(efis.RoadColors[1]);
                        }
                        else
                        {
                            fill = _brightnessFactor * OGL.SetColor(1.0f, 1.0f, 0.77f);
                            edge = _brightnessFactor * OGL.SetColor(0.3f, 0.3f, 0.17f);
                        }
                        _roadsBatch.Color = fill;
                        _roadsBatch.BorderColor = edge;
                        float outlineBoost = 2.0f;
                        if (_contextSizeFactor <= 0.69f)
                        {
                            outlineBoost = -999f;
                        }
                        foreach (var road in _roads)
                        {
                            float lineThickness = _contextSizeFactor * (1.0f + (4.0f / (road.CategoryID + 1)));
                            float outlineThickness = lineThickness + outlineBoost;
                            foreach (var part in road.Parts)
                            {
                                var path = _roadsBatch.GetOrCreate(part);
                                path.LineThickness = lineThickness;
                                path.OutlineThickness = outlineThickness;
                            }
                        }
                        _roadsBatch.OnContentComplete();
                    }
                }
            }
            public void _UpdateRivers(GeoRectangle area)
            {
                _riversBatch.UsesOutlines = _showOutlines;
                _riversData.TreeData.Search(area, ref _rivers);
                if (_rivers.Count > 0)
                {
                    float outlineBoost = 2.0f;
                    if (_contextSizeFactor < 0.69)
                    {
                        outlineBoost = -999f;
                    }
                    _riversBatch.Color = _brightnessFactor * OGL.SetColor(1.00f, 0.0f, 0.0f);
                    _riversBatch.BorderColor = _brightnessFactor * OGL.SetColor(1.00f, 1.0f, 1.0f);

                    foreach (var river in _rivers)
                    {
                        float lineThickness = _contextSizeFactor * (1.0f + (4.0f / (river.CategoryID + 1)));
                        float outlineThickness = lineThickness + outlineBoost;
                        foreach (var part in river.Parts)
                        {
                            var path = _riversBatch.GetOrCreate(part);
                            path.LineThickness = lineThickness;
                            path.OutlineThickness = outlineThickness;
                        }
                    }
                    _riversBatch.OnContentComplete();
                }
            }

            public void _UpdateHydro(GeoRectangle area)
            {
                if (_hydroData == null) return;
                _hydroData.TreeData.Search(area, ref _hydro);

                if (_hydro.Count > 0)
                {
                    foreach (var river in _hydro)
                    {
                        foreach (var part in river.Parts)
                        {
                            var path = _hydroBatch.GetOrCreate(part);
                        }
                    }
                    _hydroBatch.OnContentComplete();
                }
            }
            #endregion Update

            #region Airport Support
            private bool _CheckForExplicitRunway(Airport.Header apt)
            {
                if (apt.HasHardSurface)
                {
                    // Rules Change: if an airport doesn't have a complete rw, use it if any are published
                    AirportRunway.RunwayLength rl = apt.MaxMaxRunwayLength; // Use the max of the max for the test
                    if (rl.Value.Feet > 1500)
                    {
                        // Must have one explicits rw at least 1500 ft long
                        var details = apt.MoreInfo;
                        details.CompleteRunwaysIfNecessary();
                        if (details.Runways.Count > 0)
                        {
                            foreach (var runway in details.Runways)
                            {
                                if (_CanRenderRunway(runway))
                                    return true;
                            }
                        }
                    }
                }
                return false;
            }
            private bool _CanRenderRunway(AirportRunway rw)
            {
                if (!rw.IsRunwayEstimated && rw.Width.Feet > 10 && rw.Length.Feet > 10)
                {
                    return true;
                }
                return false;
            }
            private List<AirportRunway> _FindExplicitRunways(Airport.Header apt)
            {
                List<AirportRunway> goodRunways = null;
                if (apt.HasHardSurface)
                {
                    // Rules Change: if an airport doesn't have a complete rw, use it if any are published
                    AirportRunway.RunwayLength rl = apt.MaxMaxRunwayLength; // Use the max of the max for the test
                    if (rl.Value.Feet > 1500)
                    {
                        // Must have one explicits rw at least 1500 ft long
                        var details = apt.MoreInfo;
                        details.CompleteRunwaysIfNecessary();
                        if (details.Runways.Count > 0)
                        {
                            foreach (var runway in details.Runways)
                            {
                                if (_CanRenderRunway(runway))
                                {
                                    if (goodRunways == null)
                                    {
                                        goodRunways = new List<AirportRunway>();
                                    }
                                    goodRunways.Add(runway);
                                }
                            }
                        }
                    }
                }
                return goodRunways;
            }
            #endregion Airport Support

            #region Obstruction Utility
            private void _AddObstructionType(Dictionary<string, ObsTypeDef> dict,
                                             int imgShort, int imgTall,
                                             params string[] names)
            {
                var def = new ObsTypeDef(imgShort, imgTall);
                foreach (var name in names)
                {
                    dict.Add(name, def);
                }
            }

            public void _LoadObstructionIndex()
            {
                _obsTypeList = new List<ObsTypeDef>(0xFF); // Indexed on byte value taken from index

                var stringToObs = new Dictionary<string, ObsTypeDef>();
                _AddObstructionType(stringToObs, 1, 0, "TOWER");
                _AddObstructionType(stringToObs, 2, 2, "WINDMILL");
                _AddObstructionType(stringToObs, 3, 3, "BLDG", "PLANT", "BLDG-TWR", "DOME", "MONUMENT");
                _AddObstructionType(stringToObs, 4, 4, "POLE");

                var defaultObsType = new ObsTypeDef(1, 0);

                int count = Obstruction.ObstructionType.NameList.Count;
                for (int i = 0; i < count; i++)    // We'll use a plain for loop since we use the index in the loop
                {
                    var name = Obstruction.ObstructionType.NameList[i];
                    ObsTypeDef mapping;
                    if (!stringToObs.TryGetValue(name, out mapping))
                    {
                        mapping = defaultObsType;
                    }
                    _obsTypeList.Add(mapping);
                }
            }

            /// <summary>Factor used to scale the obstruction size.</summary>
            private float ObstructionScalingFactor = 0.55f * Terrain3D.YScale;

            #endregion Obstruction Utility
            #region Imagery
            private void _AddSprites(List<ObstructionDist> list, Sprite.Batch batch)
            {
                if (batch == null) return;
                list.Sort();
                batch.Clear();
                foreach (var entry in list)
                {
                    batch.AddSprite(entry.Pos, ObstructionScalingFactor * entry.AGLft, entry.Image);
                }
            }
            #endregion Imagery
            // ########################################################################
            #region Render Methods
            public void Render(Matrix4 mvp, bool isFirst)
            {
                var t1 = System.Environment.TickCount;
                Update(isFirst);
                if (isFirst)
                {
                    Log.Info ("Content3D.Render() - First update complete: {0}, {1}, {2}, {3}, {4}",
                        _closestRealview, _roadsBatch.CurrentPaths.Count, _hydroBatch.CurrentShapes.Count,
                        _riversBatch.CurrentPaths.Count, _closestRunways.Count);
                }

                if (_closestRealview != null)
                {
                    if (!s_hasRenderedRealview) Log.Info("Content3D.Render() - First Rendering of Realview");
                    s_hasRenderedRealview = true;
                    _closestRealview.Render(mvp, Camera.Position);
                }

                _roadsBatch.SetupForRender(mvp, Camera.Position, ContentFadeOut);
                _roadsBatch.Render();
                _roadsBatch.Cleanup();

                _hydroBatch.ColorFadeDist = WaterColorFadeDist;
                _hydroBatch.Color = _waterColorFar;
                _hydroBatch.NearColor = _waterColorNear;
                _hydroBatch.BorderColor = _waterBorderColorFar;
                _hydroBatch.NearBorderColor = _waterBorderColorNear;
                _hydroBatch.SetupForRender(mvp, Camera.Position, ContentFadeOut);
                _hydroBatch.Render();
                _hydroBatch.Cleanup();

                _riversBatch.ColorFadeDist = WaterColorFadeDist;
                _riversBatch.Color = _waterColorFar;
                _riversBatch.NearColor = _waterColorNear;
                _riversBatch.BorderColor = _waterBorderColorFar;
                _riversBatch.NearBorderColor = _waterBorderColorNear;
                _riversBatch.SetupForRender(mvp, Camera.Position, ContentFadeOut);
                _riversBatch.Render();
                _riversBatch.Cleanup();


                //////////////////////////////////////////////////////////////////////////////
                if (isFirst)
                {
                    Log.Info("Content3D.Render() - First Rendering of Runways");
                }

                if (_closestRunways.Count > 0)
                {
                    Runway3D.SetupForRender(mvp, Camera.Position);
                    foreach (var runway in _closestRunways)
                    {
                        runway.Render();
                    }
                    Runway3D.CleanupRender();
                }

                if (_cwpLabels != null && CurrentState.Settings.AreCustomLocationsShown)
                {
                    if (isFirst)
                    {
                        Log.Info("Content3D.Render() - First Rendering of CWP Labels");
                    }
                    _cwpLabels.Render(mvp, Camera.Position);
                }

                if (_wpLabels != null)
                {
                    if (isFirst)
                    {
                        Log.Info("Content3D.Render() - First Rendering of Waypoint Labels");
                    }
                    _wpLabels.Render(mvp, Camera.Position);
                }

                if (_airportLabels != null)
                {
                    if (isFirst)
                    {
                        Log.Info("Content3D.Render() - First Rendering of Airport Labels");
                    }
                    _airportLabels.Render(mvp, Camera.Position);
                }

                if (_obstructions != null)
                {
                    if (isFirst)
                    {
                        Log.Info("Content3D.Render() - First Rendering of Obstructions");
                    }
                    _obstructions.Render(mvp, Camera.Position);
                }

                if (_traffic != null)
                {
                    if (isFirst)
                    {
                        Log.Info("Content3D.Render() - First Rendering of Traffic");
                    }
                    _traffic.Render(mvp, Camera.Position);
                }

                if (_route != null && Settings3D.Instance.ShowRoute)
                {
                    if (isFirst)
                    {
                        Log.Info("Content3D.Render() - First Rendering of Route");
                    }
                    float thickness;
                    if (EfisMode.IsModeFullScreen)
                    {
                        thickness = _lineThicknessesFull[(int)Settings3D.Instance.OverlaySizeFull];
                    }
                    else
                    {
                        thickness = _lineThicknessesSplit[(int)Settings3D.Instance.OverlaySizeSplit];
                    }
                    if (!EfisMode.IsActive)
                    {
                        thickness = 0.8f;
                    }

                    if (_route != null && _route.IsValid)
                    {
                        var routeThickness = thickness * _railThicknesses[(int)Settings3D.Instance.RouteLineThickness];
                        Route3D.SetupForRender(mvp, Camera.Position, TerrainFadeOut, routeThickness);

                        bool showRails = !EfisMode.IsTrackingOwnship ||
                                    Settings3D.Instance.ShowRouteRails;
                        if (showRails)
                        {
                            _route.RenderLines();
                        }
                        _route.RenderDropLines(showRails);
                        if (showRails)
                        {
                            _route.RenderSides();
                        }

                        Route3D.Cleanup();
                    }

                    if (_waypoints.Count > 0)
                    {
                        LineShape3D.SetupForRender(mvp, thickness);
                        for (int i = _waypoints.Count - 1; i >= 0; --i)
                        {
                            var target = _waypoints[i];
                            if (target.IsVisible)
                            {
                                target.Render();
                            }
                        }
                        LineShape3D.Cleanup();
                    }
                }
            }
            #endregion Render Methods
        }//class
        #endregion Content
        // ########################################################################
    }//class
}//namespace
