/*
 * Draws the map's terrain as a grid of square tiles. Elevations are sampled from an elevation
 * service, packed into small RGBA bitmaps on the CPU, and then colored, shaded, contoured and
 * alert-highlighted by a SkSL runtime shader. Terrain2D picks a level of detail from the visible
 * area, then sizes and places a TileArray of TileColumns around the map center, shifting or
 * rebuilding it as the map moves. Each Render call updates shared alert data, periodically runs a
 * time-boxed build that fills Tile images through Tile.GenImg, and queues a draw task that
 * transfers built images to TileRenderables and draws them. Tiles, images and renderables are
 * reused through static pools, and GenImg's static sampling buffers are shared by every tile. A
 * ThrobbingService and RadialHighlights supply the pulsing alpha and the ownship range circle used
 * by the alert highlighting.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using lorriRo.Elevations;
using lorriRo.Application;
using Color = SkiaSharp.SKColor;
using SkiaSharp;

namespace lorriRo.MapLayers
{
    /// <summary>
    /// Map layer that renders the terrain as an array of tiles, each built from a 128 x 128 elevation image and drawn as a
    /// 124 x 124 region (a 2 pixel margin on all sides).
    /// 
    /// The Level of Detail is selected from the zoom scale so that the number of Terrain Samples we need to render stays bounded.
    /// 
    /// Coloring, relief shading, contour lines and the Elevation Highlights (alerts) are all rendered by a 2D GPU Shader.
    /// </summary>
    public class Terrain2D : Map.VectorLayer, IHasOpacity
    {
        public const bool PerfTest = false;
        public const bool PerfTestNow = false;

        /// <summary>
        /// AltitudeIncrBitShifts matches the 16 ft step (1 &lt;&lt; 4). AltitudeLevelCount equals
        /// (16384 + 1024) / 16 + 1, the number of 16 ft levels from AltitudeMinFt to
        /// MaxAltitudeThreshold inclusive. AltitudeIndexOffset (64 = 1024 / 16) also sets the width
        /// of the palette surface built in TileRenderable.Init.
        /// </summary>
        private const int AltitudeIncrBitShifts = 4;
        private const int AltitudeIncrFt = 16;
        private const int AltitudeMinFt = -1024;
        private const int AltitudeIndexOffset = 64;
        private const int MaxAltitudeThreshold = 16384;
        private const int AltitudeLevelCount = 1089;
        private const int AltitudeUnitSize = 16;
        private const int PaletteSizeBitShifts = 8;
        /// <summary>
        /// PaletteUVIncrement is 1 / 256, one step of a PalettePixelSize-wide (1 &lt;&lt; 8)
        /// palette, and the half increment is 1 / 512.
        /// </summary>
        private const int PalettePixelSize = 256;
        private const float PaletteUVIncrement = 0.00390625f;
        private const float PaletteUVHalfIncrement = 0.001953125f;

        /// <summary>
        /// Filled by _CreateAlertColors with four packed ARGB colors that pair by index with the
        /// four s_AltitudeThresholds entries; despite the s_ prefix these are instance fields,
        /// reassigned by each constructor.
        /// </summary>
        internal uint[] s_ColorPalette;  // 4 values
        /// <summary>
        /// Allocated in the constructor with AltitudeLevelCount entries.
        /// </summary>
        internal uint[] s_ColorLevels;
        internal int[] s_AltitudeThresholds; // 4 values
        private GeoRectangle _lastArea;

        public RadialHighlights RH;

        #region Screen Manager
        public class ScreenManager
        {
            public event Action<float> OnBeforeUpdate;
        }
        #endregion // Screen Manager

        #region Throbbing Service
#pragma warning disable SA1402 // File may only contain a single class

        /// <summary>
        /// Service that periodically updates and provides a rational value ranging from 0.0 to 1.0, and then back to 0.0,
        /// that can be used to control effects that are meant to draw the viewer's attention.
        /// </summary>
        public class ThrobbingService
        {
            /// <summary>
            /// The returned service starts at Value 0 and moves only when Update is called, so a
            /// caller must drive it every frame, as Terrain2D.UpdateThrob does.
            /// </summary>
            public static ThrobbingService CreateAndStart(ScreenManager sm, string name,
                Time transitionTime, Time pauseTime)
            {
                return new ThrobbingService(name, transitionTime, pauseTime);
            }

            /// <summary>
            /// Maps the service's 0..1 Value linearly onto MinValue..MaxValue; e.g. a listener for
            /// 0.42..0.69 reads 0.42 + 0.5 × 0.27 = 0.555 when the service is at 0.5.
            /// </summary>
            public class Listener
            {
                /// <summary>
                /// Returns the latest Value and reports through wasUpdated whether Update ran since
                /// the previous GetValue; the flag is then cleared, so each update is reported
                /// once.
                /// </summary>
                public float GetValue(out bool wasUpdated)
                {
                    wasUpdated = this.WasUpdated;
                    WasUpdated = false;
                    return this.Value;
                }

                /// <summary>
                /// Gets a value indicating whether the Value was updated since this Listener was last checked.
                /// </summary>
                public bool WasUpdated { get; private set; }

                /// <summary>
                /// Gets the current value managed for this listener, which ranges from MinValue to MaxValue.
                /// </summary>
                public float Value { get; private set; }

                /// <summary>
                /// Gets the minimum value for this listener, which occurs when the Service.Value equals 0.0.
                /// </summary>
                public float MinValue { get; private set; }

                /// <summary>
                /// Gets the maximum value for this listener, which occurs when the Service.Value equals 1.0.
                /// </summary>
                public float MaxValue { get; private set; }

                /// <summary>
                /// Gets the cached difference between the MaxValue and the MinValue.
                /// </summary>
                public float Span { get; private set; }

                /// <summary>
                /// Gets the service that maintains this listener.
                /// </summary>
                public ThrobbingService Service { get; private set; }

                /// <summary>
                /// Initializes a new instance of the <see cref="Listener"/> class.
                /// </summary>
                /// <param name="service">The service that provides the updated value.</param>
                /// <param name="minValue">The minimum value desired.</param>
                /// <param name="maxValue">The maximum value desired.</param>
                public Listener(ThrobbingService service, float minValue, float maxValue)
                {
                    // The closing Update seeds Value from the service's current position, so a
                    // listener created mid-cycle starts in phase with the others.
                    this.Service = service;
                    this.MinValue = minValue;
                    this.MaxValue = maxValue;
                    this.Span = maxValue - minValue;
                    this.Update();
                }

                public float Update()
                {
                    this.Value = this.MinValue + (Service.Value * this.Span);
                    this.WasUpdated = true;
                    return this.Value;
                }
            }

            /// <summary>
            /// Signed rate in units per second; its sign flips at each end, so Value ramps from 0
            /// to 1 and back.
            /// </summary>
            private float _alphaIncrRate = 1.0f;
            /// <summary>
            /// Application time before which Update does nothing; it is set to now plus PauseTime
            /// at each end of the ramp, and starting at zero lets the first Update run.
            /// </summary>
            private Time _timeBeforeNextUpdate = Time.Zero;
            private List<Listener> _listeners = new List<Listener>();

            private ThrobbingService(string name, Time transitionTime, Time pause)
            {
                this.Name = name;
                this.Value = 0;
                this.TransitionTime = transitionTime;
                this.PauseTime = pause;
                // The rate is the reciprocal of the transition time; e.g. 350 ms gives about 2.857
                // per second, so a full ramp from 0 to 1 takes 350 ms of accumulated steps.
                _alphaIncrRate = (float)(1.0 / transitionTime.ToSeconds());
            }

            /// <summary>
            /// Gets the Name given to this service.
            /// </summary>
            public string Name { get; private set; }

            /// <summary>
            /// Gets the most recently calculated alpha value.
            /// </summary>
            public float Value { get; private set; }

            /// <summary>
            /// Gets the transition time - the time taken for this service to move from 0.0 to 1.0, or visa-versa.
            /// </summary>
            public Time TransitionTime { get; private set; }

            /// <summary>
            /// Gets the time to delay before modifying the Value from 0.0 or 1.0.
            /// </summary>
            public Time PauseTime { get; private set; }

            /// <summary>
            /// Advances the Value by the given time step and updates all listeners.
            /// </summary>
            /// <param name="timeStep"></param>
            public void Update(float timeStep)
            {
                // During a pause, Value and the listeners are left untouched, holding 0 or 1 for
                // PauseTime.
                if (Time.ApplicationTime < _timeBeforeNextUpdate)
                {
                    return;
                }

                // Clamping the step to 0.2 s keeps a long frame gap, or the first call when the
                // caller's previous time is zero, from moving more than 0.2 × rate; at 2.857 per
                // second that is at most about 0.571.
                timeStep = MathUtil.Clamp(timeStep, 0f, 0.2f);
                float incr = _alphaIncrRate * timeStep;
                this.Value += incr;

                // On reaching or passing an end, Value is clamped back to 0 or 1, the direction
                // reverses and a pause starts; e.g. 0.95 plus an increment of 0.1 becomes 1 and
                // starts falling after the pause.
                if (this.Value <= 0.0f || this.Value >= 1f)
                {
                    this.Value = MathUtil.Clamp(this.Value, 0f, 1f);
                    _alphaIncrRate = -_alphaIncrRate;
                    _timeBeforeNextUpdate = Time.ApplicationTime + this.PauseTime;
                }

                // Listeners are refreshed on every step, not only at the ends, so each listener
                // follows the ramp.
                foreach (Listener listener in _listeners)
                {
                    listener.Update();
                }
            }

            /// <summary>
            /// The listener stays in the service's list and is updated on every later Update; the
            /// service offers no way to remove it.
            /// </summary>
            public Listener CreateListener(float minVal, float maxVal)
            {
                Listener listener = new Listener(this, minVal, maxVal);
                _listeners.Add(listener);
                return listener;
            }
        }
#pragma warning restore SA1402 // File may only contain a single class
        #endregion // Throbbing Service

        #region TileRenderable class
        /// <summary>
        /// GPU-side half of a tile. It holds a Skia surface with the tile's elevation image,
        /// per-tile uniforms for the shared terrain runtime effect, and the paint that draws it.
        /// Tile.TransferImage creates or reuses one and calls Init and TransferImage on it, and
        /// Tile.Draw calls Render every frame.
        /// </summary>
        public class TileRenderable
        {
            /// <summary>
            /// Enters the contour width formula; Tile.TransferImage resets the shader values
            /// whenever it changes.
            /// </summary>
            public int LOD;
            /// <summary>
            /// Cleared by Recycle and set again when GetOrCreate hands the renderable out of the
            /// pool.
            /// </summary>
            public bool IsEnabled;
            internal TerrainRenderingConfig._RenderMode _renderMode;

            private uint _frameOfLastRenderModeChange;

            public Terrain2D Terrain;

            private SkiaSharp.SKSurface _elevsSurface;
            private SkiaSharp.SKShader _terrainShader;
            private SkiaSharp.SKPaint _terrainPaint;
            private SkiaSharp.SKShader _elevsSamplingShader;
            /// <summary>
            /// Shared by all renderables: the palette image shader and the compiled effect are
            /// created on first use and kept for the life of the process.
            /// </summary>
            private static SkiaSharp.SKShader s_VfrPaletteSamplingShader;
            private static SkiaSharp.SKRuntimeEffect s_TerrainEffect;
            private SkiaSharp.SKRuntimeEffectChildren _children;
            private SkiaSharp.SKRuntimeEffectUniforms _shaderUniforms;

            #region Methods
            public int ID;

            /// <summary>
            /// Recycled renderables keep their surface, paint and uniforms for reuse; ClearCache
            /// disposes the ones still queued.
            /// </summary>
            private static Queue<TileRenderable> s_Pool = new Queue<TileRenderable>();
            /// <summary>
            /// Counts constructions; pre-incremented in the constructor, so IDs start at 1.
            /// </summary>
            private static int s_ID = 0;

            /// <summary>
            /// Disposes only renderables waiting in the pool; ones still owned by tiles are not
            /// touched.
            /// </summary>
            public static void ClearCache()
            {
                while (s_Pool.Count > 0)
                {
                    s_Pool.Dequeue().Dispose();
                }
            }

            /// <summary>
            /// The renderable is queued without disposing its surface, so GetOrCreate can hand it
            /// back with its GPU resources intact.
            /// </summary>
            public void Recycle()
            {
                this.IsEnabled = false;
                s_Pool.Enqueue(this);
            }

            /// <summary>
            /// Only the elevation surface is released and nulled, so a later Init creates a new
            /// one; shaders, paint and uniforms stay referenced.
            /// </summary>
            public void Dispose()
            {
                if (_elevsSurface != null)
                {
                    _elevsSurface.Dispose();
                    _elevsSurface = null;
                }
            }

            /// <summary>
            /// A pooled renderable has its scale and mode uniforms refreshed here but keeps the LOD
            /// and elevation image of its previous use; Tile.TransferImage then sets the LOD and
            /// copies the new image.
            /// </summary>
            public static TileRenderable GetOrCreate(Terrain2D layer)
            {
                if (s_Pool.Count > 0)
                {
                    TileRenderable toReturn = s_Pool.Dequeue();
                    toReturn.IsEnabled = true;
                    toReturn.ResetShaderValues();

                    return toReturn;
                }

                return new TileRenderable(layer);
            }

            /// <summary>
            /// Gets the total number of instances of TileRenderable objects that were ever created.
            /// </summary>
            public static int TotalCreated
            {
                get
                {
                    return s_ID;
                }
            }
            #endregion // Methods

            /// <summary>
            /// Initializes a new instance of the <see cref="TileRenderable"/> class.
            /// </summary>
            /// <param name="terrain"></param>
            public TileRenderable(Terrain2D terrain)
            {
                this.Terrain = terrain;
                this.ID = ++s_ID;
            }

            /// <summary>
            /// Starts true so the first Render builds the shader; TransferImage sets it again so a
            /// new elevation image reaches the screen.
            /// </summary>
            private bool _isShaderDirty = true;

            /// <summary>
            /// Called before each TransferImage with dim = ElevArrayDim (128), so the surface
            /// matches the elevation bitmap pixel for pixel. The alert ceiling is refreshed every
            /// time, while the surface and the shared palette shader are created only once.
            /// </summary>
            public void Init(int dim, Altitude maxElev)
            {
                // Alerts are drawn only when the alert altitude is at most the tile's highest
                // point plus 1200 ft; e.g. with a 6500 ft maximum the limit is 7700 ft, so an
                // alert altitude of 8000 ft keeps this tile out of alert mode.
                _maxElevP1200 = maxElev + Altitude.FromFeet(1200);
                if (_elevsSurface != null)
                {
                    return;
                }

                SkiaSharp.SKImageInfo info = new SkiaSharp.SKImageInfo(dim, dim, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Opaque);
                _elevsSurface = SkiaSharp.SKSurface.Create(info);

                if (s_VfrPaletteSamplingShader == null)
                {
                    // The palette bitmap is drawn into a 64 × 1 surface (AltitudeIndexOffset
                    // wide), so only the first 64 pixels of its top row are kept. The snapshot
                    // shader uses Clamp tiling, which repeats the edge pixels for coordinates
                    // outside that strip.
                    SkiaSharp.SKImageInfo imageInfo = new SkiaSharp.SKImageInfo(dim, dim, SkiaSharp.SKColorType.Rgba8888, Bitmap.SrcAlphaType);
                    SkiaSharp.SKBitmap bmp = Bitmap.SKDecode(
                        Constants.ImagesDir + "Palettes/TerrainColorsPalette.png",
                        SkiaSharp.SKAlphaType.Unpremul);
                    SkiaSharp.SKSurface surf = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(AltitudeIndexOffset, 1, imageInfo.ColorType, imageInfo.AlphaType));
                    surf.Canvas.DrawBitmap(bmp, 0, 0);

                    s_VfrPaletteSamplingShader = surf.Snapshot().ToShader(SkiaSharp.SKShaderTileMode.Clamp, SkiaSharp.SKShaderTileMode.Clamp);
                }
            }

            /// <summary>
            /// Returns false once this renderable has uniforms, so repeated calls from
            /// TransferImage do nothing. The first call in the process compiles the shared effect
            /// and throws if compilation reports an error.
            /// </summary>
            public bool InitShader()
            {
                if (_shaderUniforms != null)
                {
                    return false;
                }

                if (s_TerrainEffect == null)
                {
                    string error;
                    s_TerrainEffect = lorriRo.SKUtil.CreateShader(Terrain2D.SkiaShaderSource, out error);
                    if (error != null)
                    {
                        throw new Exception($"Terrain Shader Compiler error: {error}");
                    }
                }

                _terrainPaint = new SkiaSharp.SKPaint() { Style = SkiaSharp.SKPaintStyle.Fill };
                _shaderUniforms = new SkiaSharp.SKRuntimeEffectUniforms(s_TerrainEffect);

                _children = new SkiaSharp.SKRuntimeEffectChildren(s_TerrainEffect);
                // _elevsSamplingShader is already set here because TransferImage creates it before
                // calling InitShader.
                _children["elev_map"] = _elevsSamplingShader;
                _children["vfr_map"] = s_VfrPaletteSamplingShader;

                // Initial opacity only; Render overwrites cAlpha on every draw.
                _shaderUniforms["cAlpha"] = 0.5f;

                // ResetShaderValues acts only when _shaderUniforms is non-null, so it has to
                // follow their creation.
                ResetShaderValues();
                return true;
            }

            /// <summary>
            /// Copies the tile's elevation bitmap onto this renderable's surface and builds the
            /// child shader from a snapshot of it, so the TileImage can go back to its pool right
            /// afterwards. Always returns true.
            /// </summary>
            public bool TransferImage(TileImage image)
            {
                // Drawn at the origin without scaling, so the 128 × 128 bitmap exactly fills the
                // surface made in Init.
                _elevsSurface.Canvas.DrawBitmap(image.ElevationsImage, 0, 0);

                // The previous snapshot shader is disposed before it is replaced, and the effect's
                // children are pointed at the new one a few lines below.
                _elevsSamplingShader?.Dispose();

                _elevsSamplingShader = _elevsSurface.Snapshot().ToShader(SkiaSharp.SKShaderTileMode.Clamp, SkiaSharp.SKShaderTileMode.Clamp);
                this.InitShader();
                _children["elev_map"] = _elevsSamplingShader;

                // The warn and danger thresholds are offsets in feet from the alert altitude: in
                // the shader, terrain between 1000 and 500 ft below it is tinted yellow, and
                // terrain within 500 ft below it or higher is tinted red.
                _shaderUniforms["cOwnshipAltitudeFt"] = Terrain2D.AlertViewAltFt;
                _shaderUniforms["cAltThreshWarn"] = -1000f;
                _shaderUniforms["cAltThreshDanger"] = -500f;
                // cAltSpan is half the span because the shader adds the green and blue channels,
                // which together range from 0 to 2. E.g. MinAlt 1000 and MaxAlt 3000 give cAltSpan
                // 1000, and a pixel with green and blue both full decodes to 1000 + 2 × 1000 =
                // 3000 ft.
                _shaderUniforms["cAltMin"] = image.MinAlt;
                float altSpan = image.Span * 0.5f;
                _shaderUniforms["cAltSpan"] = altSpan;

                // Marks the built shader stale so the next Render rebuilds it with the new child
                // image and uniforms.
                _isShaderDirty = true;

                return true;
            }

            /// <summary>
            /// Does nothing until InitShader has created the uniforms; after that it reapplies
            /// every scale and mode uniform for the current map scale.
            /// </summary>
            public void ResetShaderValues()
            {
                if (_shaderUniforms != null)
                {
                    this._SetShaderValues(AviationMap.Instance.Scale);
                }
            }

            /// <summary>
            /// -1 never equals a real scale, so the first Render sees the scale as changed.
            /// </summary>
            private int _lastMapScale = -1;

            /// <summary>
            /// Derives the contour and mode uniforms from the map scale and records every input it
            /// used, so Render can detect when any of them changes.
            /// </summary>
            private void _SetShaderValues(int mapScale)
            {
                _lastMapScale = mapScale;

                //  Draw Contours
                float scalex = 0.000004f * mapScale;

                // scalex is 4e-6 × map scale; e.g. scale 100000 gives 0.4, which is above 0.3, so
                // contours get half the base width and half the spacing factor.
                float contourScaleMult = (scalex > 0.3f ? 0.5f : 1);  // 1 for scalex up to 0.3, and 0.5 above that
                float baseContourWidth = contourScaleMult * 0.7f;

                // Width grows with scalex^0.94 and shrinks with (2^LOD)^1.2. E.g. scale 100000 at
                // LOD 0 gives 0.35 × 0.4^0.94 ≈ 0.148, and at LOD 2 that value is divided by 4^1.2
                // ≈ 5.28.
                float contourWidthX = baseContourWidth * (float)System.Math.Pow(scalex, 0.94) / (float)System.Math.Pow((1 << LOD), 1.20);
                // The shader multiplies elevation by this factor and draws a line at each whole
                // number, so 0.002 places contours every 500 ft and 0.001 every 1000 ft.
                float contourSpacingInv = contourScaleMult * 0.002f;
                _shaderUniforms["cContourWidth"] = contourWidthX;
                _shaderUniforms["cInvContourSpacing"] = contourSpacingInv;

                // Alpha is 0.15 for scalex from 0.3 to 5. Below 0.3 it fades by (scalex /
                // 0.3)^0.7, e.g. 0.15 gives about 0.092; above 5 it fades by (5 / scalex)^0.777,
                // e.g. 10 gives about 0.088.
                float contourAlpha = (scalex <= 5f) ? ((scalex > 0.3) ? 0.15f : 0.15f * (float)System.Math.Pow(scalex / 0.3f, 0.7))
                                                : 0.15f * (float)System.Math.Pow(5f / scalex, 0.777);
                _shaderUniforms["cContourAlpha"] = contourAlpha;

                // Same alert test as in Render; storing the result lets Render notice when the
                // highlights layer is toggled or the alert altitude crosses this tile's ceiling.
                _lastAlertsMode = ElevationHighlightsLayer.ShownOnMap
                    && Terrain2D.AlertViewAltFt <= _maxElevP1200.Feet;

                _lastNightMode = CurrentState.IsNightMode;
                _lastShadingMode = CurrentState.Settings.ShadeTerrainOnMap;
                _shaderUniforms["cShowAlerts"] = (_lastAlertsMode) ? 1f : 0f;
                _shaderUniforms["cShadingOn"] = (_lastShadingMode) ? 1f : 0f;
                // Night mode scales the final color by 0.55.
                _shaderUniforms["cDarken"] = (_lastNightMode) ? 0.55f : 1.0f;
            }

            private bool _lastAlertsMode;
            private bool _lastShadingMode;
            private bool _lastNightMode;
            private Altitude _maxElevP1200;

            /// <summary>
            /// Draws this tile as a 124 × 124 rectangle in a local space mapped onto the tile's
            /// screen quad, with the shader computing every pixel. The shader object is rebuilt
            /// when any uniform input changed, and on every call while alerts are shown. The canvas
            /// matrix is reset at the end, so a transform the caller had set is gone afterwards.
            /// </summary>
            public void Render(SkiaSharp.SKCanvas glCanvas, SkiaSharp.SKPoint topLeft, float width, float height, Angle rot)
            {
                var loopLimit = TotalCreated;

                int mapScale = AviationMap.Instance.Scale;

                bool alertMode = ElevationHighlightsLayer.ShownOnMap
                    && Terrain2D.AlertViewAltFt <= _maxElevP1200.Feet;

                // A change of scale, alert state, night mode or shading setting reruns
                // _SetShaderValues.
                bool isDirty = mapScale != _lastMapScale
                    || alertMode != _lastAlertsMode
                    || CurrentState.IsNightMode != _lastNightMode
                    || CurrentState.Settings.ShadeTerrainOnMap != _lastShadingMode;
                if (isDirty)
                {
                    this._SetShaderValues(mapScale);
                }

                // Screen pixels per elevation sample; e.g. a 310 pixel wide quad gives 2.5.
                var scaleX = width * 1.0f / 124.0f;
                var scaleY = height * 1.0f / 124.0f;
                // The screen-mapping uniforms are set only in alert mode. The shader computes each
                // fragment's screen position as cCtr + rotated(cf × cScale) and tests it against
                // the ownship circle in cRad; a positive cScaleX is what switches that test on.
                if (alertMode)
                {
                    isDirty = true;
                    _shaderUniforms["cOwnshipAltitudeFt"] = Terrain2D.AlertViewAltFt;
                    _shaderUniforms["cScaleX"] = scaleX;
                    _shaderUniforms["cScaleY"] = scaleY;
                    _shaderUniforms["cCtrX"] = topLeft.X;
                    _shaderUniforms["cCtrY"] = topLeft.Y;
                    // cRad and cRot come from static arrays that Terrain2D.Render fills before
                    // queuing the draw task; all tiles share them.
                    _shaderUniforms["cRad"] = Terrain2D.s_RadiusData;
                    _shaderUniforms["cRot"] = Terrain2D.s_RotateData;
                }

                // Opacity is a percentage, so e.g. a highlight alpha of 0.777 at 50 % gives cAlpha
                // ≈ 0.389.
                _shaderUniforms["cAlpha"] = Terrain2D.s_HighlightsAlpha * (0.01f * Terrain2D.Opacity);
                if (isDirty || _isShaderDirty)
                {
                    _isShaderDirty = false;
                    // The old shader is disposed before a new one is built from the current
                    // uniforms and children.
                    _terrainShader?.Dispose();
                    _terrainShader = lorriRo.SKUtil.ToShader(s_TerrainEffect, true, _shaderUniforms, _children);
                }

                _terrainPaint.Shader = _terrainShader;

                // Order matters: translate to the tile's top-left corner, rotate about that
                // corner, then scale, so the rectangle's origin lands on topLeft and its edges
                // follow the map rotation.
                glCanvas.Translate(topLeft.X, topLeft.Y);

                if (rot.IsNotZero)
                {
                    glCanvas.RotateDegrees((float)rot.DegreesD);
                }

                glCanvas.Scale(scaleX, scaleY);

                // The rectangle is BaseGridDim (124) units on a side, so the shader's coordinate
                // cf runs from 0 to 124 in elevation samples.
                glCanvas.DrawRect(new SkiaSharp.SKRect(0, 0, Terrain2D.BaseGridDim, Terrain2D.BaseGridDim), _terrainPaint);

                glCanvas.ResetMatrix();
            }
        } // Terrain2D.TileRenderable
        #endregion // TileRenderable class

        #region TileImage
        /// <summary>
        /// CPU-side elevation bitmap of a tile: 128 × 128 RGBA, with red holding relief brightness
        /// and green plus blue holding elevation, together with the elevation range needed to
        /// decode it. Instances are pooled and keep their bitmap between uses.
        /// </summary>
        public class TileImage
        {
            #region Class Implementation
            public readonly SkiaSharp.SKBitmap ElevationsImage;

            public float MinAlt;
            public float MaxAlt;
            public bool HasNormals;

            public Tile Owner { get; private set; }

            public float Span { get { return this.MaxAlt - this.MinAlt; } }

            #region fields
            public int ID;
            private static int s_ID = 0;
            private static Queue<TileImage> s_Pool = new Queue<TileImage>();
            #endregion // fields

            /// <summary>
            /// A pooled image keeps its old pixels and range until GenerateImage overwrites every
            /// pixel and both altitudes.
            /// </summary>
            public static TileImage GetOrCreate(Tile owner)
            {
                TileImage image = (s_Pool.Count == 0) ? new TileImage() : s_Pool.Dequeue();
                image.Owner = owner;
                return image;
            }

            private TileImage()
            {
                this.ID = ++s_ID;

                SkiaSharp.SKImageInfo info = new SkiaSharp.SKImageInfo(ElevArrayDim, ElevArrayDim,
                    SkiaSharp.SKColorType.Rgba8888,
                    SkiaSharp.SKAlphaType.Opaque);

                this.ElevationsImage = new SkiaSharp.SKBitmap(info);
            }

            /// <summary>
            /// Called once the pixels have been copied to a renderable, so the same image can serve
            /// the next tile that is built.
            /// </summary>
            public void Recycle()
            {
                s_Pool.Enqueue(this);
            }
            #endregion // Class Implementation
        }

        #endregion // TileImage

        #region Tile class
        /// <summary>
        /// One square of the terrain grid at a given LOD. A tile knows its geographic area, builds
        /// its TileImage through GenImg, and hands the image to a TileRenderable for drawing. Tiles
        /// are reused through s_TilesPool: Dispose enqueues them, and GetOrCreate runs Configure to
        /// give them a new ID and area.
        /// </summary>
        public class Tile : IDisposable
        {
            private static short[,] s_Elevs = new short[ElevArrayDim, ElevArrayDim];  // 128 x 128

            #region fields
            /// <summary>
            /// 124 drawn samples per side; the image's extra rows and columns form the margin that
            /// is shaded and sampled around them.
            /// </summary>
            public const int BaseGridDim = 124;
            public const int BaseGridSampleStep = 1;

            public Coordinate1 TileSize;

            /// <summary>
            /// Set by GenerateImage to the ceiling of the highest sampled elevation in feet;
            /// TileRenderable.Init adds 1200 ft to it for the alert test.
            /// </summary>
            private Altitude _maxElev;  // Max - Min altitudes, so no offset.

            private Terrain2D _terrain;
            public Terrain2D.TileID ID;
            private bool _isDisposed;
            private static int s_InstanceCount;
            private int _lastBuildLOD = -1;
            #endregion // fields

            #region Renderer
            private const int HeightMapDim = ElevArrayDim - 1; // 127
            private static Vector3[,] s_NormalMap = new Vector3[BaseGridDim + 1, BaseGridDim + 1];
            #endregion // Renderer

            #region properties
            public GeoRectangle GeoArea;
            public GeoRectangle ExtGeoArea;

            public Terrain2D.TileRenderable Renderable { get; private set; }

            public Terrain2D.TileImage Image { get; private set; }

            public int LOD { get; set; }
            /// <summary>
            /// Samples per side after thinning by the LOD; e.g. LOD 2 gives 124 &gt;&gt; 2 = 31.
            /// </summary>
            public int GridDim { get { return 124 >> LOD; } }

            public Terrain2D.TerrainRenderingConfig._RenderMode RenderMode { get; private set; }

            public Coordinate MinCoord { get { return this.GeoArea.MinCoordinate; } }
            public Coordinate MaxCoord { get { return this.GeoArea.MaxCoordinate; } }

            public bool UseNormals { get; set; } = true;

            /// <summary>
            /// Starts true so a fresh tile gets built; IncrementBuild clears it once an image
            /// exists.
            /// </summary>
            public bool IsDirty = true;
            #endregion // properties

            /// <summary>
            /// Installs the MoreDetail shading preset (preset 0) with the default base brightness
            /// before any tile image is generated.
            /// </summary>
            static Tile()
            {
                Terrain2D.Tile.GenImg.SetNormalsSettings(0, 0f);
            }

            public static Tile GetOrCreate(Terrain2D terrain, Terrain2D.TileID id, int lod)
            {
                Tile tile = (s_TilesPool.Count > 0) ? s_TilesPool.Dequeue() : new Tile();
                tile.Configure(terrain, id, lod);
                return tile;
            }

            #region Dispose Handling

            /// <summary>
            /// Batches delayed recycling: only the first tile added to an empty list schedules
            /// _RecycleSoon 1200 ms later, and tiles added after it join that batch.
            /// </summary>
            private void _QueueDisposal()
            {
                bool wasEmpty = s_DisposalList.Count == 0;
                s_DisposalList.Add(this);

                if (wasEmpty)
                {
                    Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(1200), _RecycleSoon);
                }
            }

            private static Queue<Tile> s_TilesPool = new Queue<Tile>();
            private static List<Tile> s_DisposalList = new List<Tile>();
            private static List<Tile> s_NextDisposalList = new List<Tile>();

            /// <summary>
            /// Under a lock on s_DisposalList, moves the batch into s_NextDisposalList and
            /// schedules _RecycleAllNow 400 ms later; tiles queued after this point start a new
            /// batch.
            /// </summary>
            private static void _RecycleSoon()
            {
                lorriRo.Lock.Execute(s_DisposalList, "DisposeTileSoon", () =>
                {
                    s_NextDisposalList.Clear();
                    s_NextDisposalList.AddRange(s_DisposalList);
                    s_DisposalList.Clear();

                    Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(400), _RecycleAllNow);
                }, 300);
            }

            /// <summary>
            /// Returns each batched tile's image and renderable to their pools; the tiles
            /// themselves are not put into s_TilesPool here.
            /// </summary>
            private static void _RecycleAllNow()
            {
                foreach (Tile tile in s_NextDisposalList)
                {
                    tile._RecycleRenderable();
                }

                s_NextDisposalList.Clear();
            }

            /// <summary>
            /// Gets a value indicating whether the contents are built.  If TRUE, this tile should be transfered to the Renderable.
            /// </summary>
            public bool IsBuilt { get { return !this.IsDirty; } }

            /// <summary>
            /// Gets a value indicating whether the contents are built, and the Renderable is not yet transferred.
            /// </summary>
            public bool IsReadyToTransfer { get { return !this.IsTransferred && this.IsBuilt; } }

            /// <summary>
            /// Set once the image has been copied to the Renderable; TileArray.Draw draws only
            /// tiles with this flag set.
            /// </summary>
            public bool IsTransferred;

            private TerrainRenderingConfig._RenderMode _lastBuildRenderMode;

            /// <summary>
            /// Transfer Image to Renderable.  Assumes Lock held.
            /// </summary>
            public void TransferImage()
            {
                // A tile without a renderable takes one from the pool on its first transfer and
                // keeps it until it is recycled.
                if (this.Renderable == null)
                {
                    this.Renderable = Terrain2D.TileRenderable.GetOrCreate(_terrain);
                }

                Terrain2D.TileRenderable r = this.Renderable;
                // The contour width depends on the LOD, so a renderable reused at a different LOD
                // has to recompute its uniforms.
                if (r.LOD != this.LOD)
                {
                    r.LOD = this.LOD;
                    r.ResetShaderValues();
                }

                // Init must come before TransferImage, which draws onto the surface that Init
                // creates.
                r.Init(Terrain2D.ElevArrayDim, _maxElev);
                r.TransferImage(this.Image);

                // image is Transferred to Renderable, it's okay to Pool the image for another tile to build
                this.Image.Recycle();
                this.Image = null;

                this.IsTransferred = true;

                // r was captured before the transfer, so a different Renderable here means the
                // tile was recycled during it; the case is only logged.
                if ((object)this.Renderable != (object)r)
                {
                    Log.CodingError("Terrain2D - Renderable Recycled while Incrementing the Build!");
                }
            }

            /// <summary>
            /// Build Elevation Image.  Assumes Lock held.
            /// </summary>
            public bool IncrementBuild()
            {
                // Builds when the tile is dirty or has no image. A failing build is logged and
                // leaves Image null, so IsDirty stays true and the next build pass retries this
                // tile.
                if (!this.IsBuilt || this.Image == null)
                {
                    try
                    {
                        this.IsTransferred = false;
                        _lastBuildLOD = this.LOD;
                        _lastBuildRenderMode = this.RenderMode;
                        // GenerateImage works in GenImg's static buffers, so builds run one at a
                        // time; TileArray._Build holds LockObj around these calls.
                        this.Image = Terrain2D.Tile.GenImg.GenerateImage(this.GeoArea, this.LOD, this, out _maxElev);
                    }
                    catch (Exception x)
                    {
                        Log.ErrorLimited("Terrain2D.Tile.Build() - exception: {0}", x);
                    }
                }

                this.IsDirty = (this.Image == null);

                return this.IsBuilt;
            }

            /// <summary>
            /// Runs once per use of the tile: _isDisposed blocks a second pass until Configure
            /// clears it. The tile is enqueued in s_TilesPool whatever the value of disposing; with
            /// disposing true it also returns its image and renderable and is marked dirty.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        // Free other state (managed objects).
                        if (this.Renderable != null)
                        {
                            // Disabled before recycling, so anything still holding the renderable
                            // sees it as inactive.
                            this.Renderable.IsEnabled = false;
                        }

                        _RecycleRenderable();

                        this.IsDirty = true;
                        _lastBuildLOD = -1;
                    }

                    _isDisposed = true;
                    s_TilesPool.Enqueue(this);
                }
            }

            /// <summary>
            /// The image and the renderable go back to their own pools. IsTransferred is cleared so
            /// the tile is not drawn without a renderable.
            /// </summary>
            private void _RecycleRenderable()
            {
                this.IsTransferred = false;
                if (this.Image != null)
                {
                    this.Image.Recycle();
                    this.Image = null;
                }

                if (this.Renderable != null)
                {
                    this.Renderable.Recycle();
                    this.Renderable = null;
                }
            }

            public void Dispose()
            {
                Dispose(true);
            }
            #endregion // Dispose Handling

            #region Constructors
            /// <summary>
            /// Counts constructions, not live tiles; pooled tiles are reused without passing
            /// through here.
            /// </summary>
            public Tile()
            {
                s_InstanceCount++;
            }

            /// <summary>
            /// Configures this tile for the given terrain layer, tile id and Level of Detail.
            /// </summary>
            public void Configure(Terrain2D terrain, Terrain2D.TileID id, int lod)
            {
                Coordinate originCoord = terrain.CenterID.MinCoord;

                this.IsTransferred = false;
                _isDisposed = false;
                _terrain = terrain;
                this.ID = id;
                this.LOD = lod;
                // The render mode is captured at configure time; IncrementBuild records it as the
                // mode of the last build.
                this.RenderMode = terrain.RenderMode;

                // The side length doubles with each LOD: BaseTileSize is 124 samples of 8192 base
                // units, so LOD 1 spans 248 samples.
                this.TileSize = Coordinate1.FromBaseUnits(_terrain.BaseTileSize.BaseUnits << lod);

                // Used to approximate screen boundaries for rendering
                Coordinate minCoordSamples = this.ID.MinCoord;
                // The area runs from the ID's south-west corner, north and east by TileSize base
                // units.
                Coordinate maxCoordSamples = minCoordSamples;
                maxCoordSamples.Latitude.BaseUnits += this.TileSize.BaseUnits;
                maxCoordSamples.Longitude.BaseUnits += this.TileSize.BaseUnits;

                this.GeoArea = new GeoRectangle(minCoordSamples, maxCoordSamples);

                // ExtGeoArea is the tile's area passed to Expand with one eighth of the tile's
                // size. UpdateCameraLocation moves the array only after the map center leaves the
                // center tile's ExtGeoArea, so small back-and-forth moves near an edge do not
                // shift tiles.
                var extTwo = this.GeoArea.GetSize();
                extTwo.Latitude.BaseUnits >>= 3;
                extTwo.Longitude.BaseUnits >>= 3;

                this.ExtGeoArea = this.GeoArea;
                this.ExtGeoArea.Expand(extTwo);

                Coordinate1 ltOffset = Coordinate1.FromBaseUnits(minCoordSamples.Latitude.BaseUnits - originCoord.Latitude.BaseUnits + 4096);
                Coordinate1 lgOffset = Coordinate1.FromBaseUnits(minCoordSamples.Longitude.BaseUnits - originCoord.Longitude.BaseUnits - 4096);
            }
            #endregion // Constructors

            public override string ToString()
            {
                return $"Tile[{this.LOD}, {this.ID} : {this.MinCoord} -> {this.MaxCoord}]";
            }

            /// <summary>
            /// Projects the tile's corners to screen points and draws its renderable there.
            /// Exceptions are logged, so one failing tile does not stop the rest of the array from
            /// drawing.
            /// </summary>
            public void Draw(Map map, Graphics gpx, int ltIdx, int lgIdx)
            {
                try
                {
                    Coordinate minCoord = this.GeoArea.MinCoordinate;
                    Coordinate maxCoord = this.GeoArea.MaxCoordinate;

                    Angle rot = map.MapInfo.Rotation;

                    SkiaSharp.SKPoint topLeft;
                    float width, height;
                    int minScrX, minScrY;
                    map.Projection.CoordToScreenXY(minCoord, out minScrX, out minScrY);
                    int maxScrX, maxScrY;
                    map.Projection.CoordToScreenXY(maxCoord, out maxScrX, out maxScrY);

                    // Without rotation, screen y grows southward, so the north edge (maximum
                    // latitude) has the smaller y and the top-left is (minScrX, maxScrY). E.g. a
                    // south edge at y 400 and a north edge at y 150 give a height of 250.
                    if (rot.IsZero)
                    {
                        SkiaSharp.SKRect destRect = new SKRect(minScrX, maxScrY,
                                                    maxScrX, minScrY);

                        topLeft = new SKPoint(minScrX, maxScrY);
                        width = maxScrX - minScrX;
                        height = minScrY - maxScrY;
                    }
                    else
                    {
                        // With rotation the quad is not axis-aligned. The north-west corner
                        // (maximum latitude, minimum longitude) becomes topLeft, and width and
                        // height are its distances to the north-east and south-west corners, which
                        // Render turns into scale factors after rotating.
                        int maxScrX2, minScrY2;
                        map.Projection.CoordToScreenXY(new Coordinate(maxCoord.Latitude, minCoord.Longitude), out maxScrX2, out minScrY2);

                        topLeft = new SKPoint(maxScrX2, minScrY2);
                        SKPoint topRight = new SKPoint(maxScrX, maxScrY);
                        SKPoint bottomLeft = new SKPoint(minScrX, minScrY);

                        width = SKPoint.Distance(topLeft, topRight);
                        height = SKPoint.Distance(topLeft, bottomLeft);
                    }

                    Renderable.Render(gpx.Canvas, topLeft, width, height, rot);
                }
                catch (Exception x)
                {
                    Log.Error("Terrain2D.Draw() - Error: {0}", x);
                }
            }

            #region Normal Map generation

            /// <summary>
            /// Turns a tile's area into a TileImage. It samples the elevation map for the tile's
            /// LOD on a 128 × 128 grid, records the elevation range, and then encodes elevation and
            /// relief shading per pixel. The shading look comes from _normalsSettings, which the
            /// SetNormalsSettings overloads replace. Sampling uses static arrays, so only one image
            /// can be generated at a time.
            /// </summary>
            public static class GenImg
            {
                public static int TilesGenerated = 0;

                #region Normals

                /// <summary>
                /// One cached map per LOD from 0 to 5, fetched from the elevation service the first
                /// time that LOD is used.
                /// </summary>
                private static lorriRo.Elevations.ElevationMap[] s_ElevationsMaps = new lorriRo.Elevations.ElevationMap[6];

                private static lorriRo.Elevations.GeoAreaArraySize s_ArraySize = new lorriRo.Elevations.GeoAreaArraySize(ElevArrayDimLt, ElevArrayDimLg);
                private static short[,] s_KludgeElevs = new short[ElevArrayDimLt, ElevArrayDimLg];
                /// <summary>
                /// Elevations in feet of the last sampled grid, reused on every call.
                /// </summary>
                private static float[,] s_Heights = new float[ElevArrayDimLt, ElevArrayDimLg];

                /// <summary>
                /// Multiplies every slope before shading; larger values exaggerate relief.
                /// </summary>
                public static float SlopeSensitivity = 1f;

                /// <summary>
                /// BaseBrightness is the red value for level ground. DarkFactor and BrightFactor
                /// scale how far slopes push below or above it. Slopes below ThresholdBase fade in
                /// linearly, and Power compresses the slope magnitude.
                /// </summary>
                private class NormalsSettings
                {
                    public float BaseBrightness = 0.83f;
                    public float DarkFactor = 4f;
                    public float BrightFactor = 1.5f;
                    public float ThresholdBase = 0.1f;
                    public double Power = 0.25;
                }

                private static NormalsSettings _normalsSettings = new NormalsSettings();

                private static string[] s_NormalSettingsNames;

                /// <summary>
                /// Picks a preset by number, wrapping modulo the two names, so 0 and 2 both select
                /// MoreDetail and 1 selects Moderate; a baseBrightness of zero or less means the
                /// default.
                /// </summary>
                public static void SetNormalsSettings(int presetNum, float baseBrightness = 0f)
                {
                    if (s_NormalSettingsNames == null)
                    {
                        s_NormalSettingsNames = new string[] { "MoreDetail", "Moderate" };
                    }
                    presetNum = presetNum % s_NormalSettingsNames.Length;
                    SetNormalsSettings(s_NormalSettingsNames[presetNum], baseBrightness);
                }

                public static float DefaultBaseBrightness = 0.83f;  // Lower is darker.
                public static float DefaultDarkFactor =  2.5f; // Lower is darker.
                public static float DefaultBrightFactor = 1.6f;

                /// <summary>
                /// Maps a preset name to a sensitivity and a damping value; any other name,
                /// Moderate included, uses 1 and 1.
                /// </summary>
                public static void SetNormalsSettings(string preset, float baseBrightness = 0f)
                {
                    if (baseBrightness <= 0f)
                    {
                        baseBrightness = DefaultBaseBrightness;
                    }

                    if (preset == "Detail")
                    {
                        SetNormalsSettings(baseBrightness, 1.5f, 1.25f);
                    }
                    else if (preset == "MoreDetail")
                    {
                        SetNormalsSettings(baseBrightness, 2.5f, 2.0f);
                    }
                    else if (preset == "LessDetail")
                    {
                        SetNormalsSettings(baseBrightness, 0.5f, 0.7f);
                    }
                    else
                    {
                        SetNormalsSettings(baseBrightness, 1f, 1f);
                    }
                }

                /// <summary>
                /// Clamps each input and stores a new settings object. Sensitivity divides the
                /// fade-in threshold and damping divides the exponent; e.g. MoreDetail (2.5, 2.0)
                /// gives ThresholdBase 0.04 and Power 0.125. GenerateImage copies the reference
                /// once per image, so a change takes effect from the next image.
                /// </summary>
                public static void SetNormalsSettings(float baseBrightness, float sensitivity, float damping, float darkFactor = 0f)
                {
                    if (darkFactor <= 0f)
                    {
                        darkFactor = DefaultDarkFactor;
                    }

                    baseBrightness = MathUtil.Clamp(baseBrightness, 0.5f, 0.9f);
                    sensitivity = MathUtil.Clamp(sensitivity, 0.1f, 10f);
                    damping = MathUtil.Clamp(damping, 0.25f, 5f);
                    float invBB = (1.0f - baseBrightness);
                    // darkFactor is capped so the darkest shade stays positive: BaseBrightness −
                    // (1 − BaseBrightness) × 0.95 × BaseBrightness / (1 − BaseBrightness) = 0.05 ×
                    // BaseBrightness. With 0.83 the cap is about 4.64 and the floor is 0.0415.
                    float maxDarkFac = 0.95f * (baseBrightness / invBB);
                    darkFactor = MathUtil.Clamp(darkFactor, 0.5f, maxDarkFac);

                    _normalsSettings = new NormalsSettings
                    {
                        BaseBrightness = baseBrightness,
                        ThresholdBase = 0.1f / sensitivity,
                        Power = 0.25 / damping,
                        DarkFactor = darkFactor,
                        BrightFactor = DefaultBrightFactor,
                    };
                }

                private static float[] s_MathPowResults = new float[MaxMathPowResults];
                private const int MaxMathPowResults = 500;
                private const float MathPowerIncrement = 0.002f;
                private const float MathPowerIncrementInv = 1f / MathPowerIncrement;

                private static double s_LastMathPower;
                private static float s_LastNumFactor2;
                public static int FastNorms = 0;
                public static int SlowNorms = 0;

                private const int ElevArrayDimLt = ElevArrayDim;
                private const int ElevArrayDimLg = ElevArrayDim;
                #endregion // Normals

                /// <summary>
                /// Builds the elevation image of a tile: ElevArrayDim square, the tile's samples
                /// with a 2-sample margin all round, row 0 at the north edge. Green plus blue hold
                /// the elevation between MinAlt (0) and MaxAlt (2, so 510 steps); red holds the
                /// relief brightness, BaseBrightness on level ground, brighter on slopes facing the
                /// north-west light and darker on slopes facing away.
                /// </summary>
                public static TileImage GenerateImage(GeoRectangle area, int lod, Tile owner, out Altitude maxElev)
                {
                    // The LOD is clamped to 0..5 to index the map cache; e.g. LOD 7 would use map
                    // 5.
                    int mapIndex = Math.Max(0, Math.Min(s_ElevationsMaps.Length - 1, lod));
                    var elevMap = s_ElevationsMaps[mapIndex] ?? (s_ElevationsMaps[mapIndex] = lorriRo.Elevations.ElevationService.Instance.GetOrCreateMap(mapIndex, false));

                    // Spacing in base units per sample is the tile's longitude span divided by
                    // 124, i.e. 8192 << LOD, and the same spacing is used for latitude.
                    double spacing = (area.MaxCoordinate.Longitude.BaseUnits - (double)area.MinCoordinate.Longitude.BaseUnits) / Tile.BaseGridDim;
                    float minFt = float.MaxValue, maxFt = float.MinValue;
                    // Row r samples latitude maxLat − (r − 2) × spacing, and column c samples
                    // longitude minLon + (c − 2) × spacing. Indices 0 and 1 therefore lie outside
                    // the north and west edges, index 2 falls on the north-west corner, 126 falls
                    // on the south and east edges, and 127 lies one sample beyond them.
                    for (int row = 0; row < ElevArrayDimLt; row++)
                    {
                        int lt = area.MaxCoordinate.Latitude.BaseUnits - (int)((row - 2) * spacing);
                        for (int col = 0; col < ElevArrayDimLg; col++)
                        {
                            int lg = area.MinCoordinate.Longitude.BaseUnits + (int)((col - 2) * spacing);
                            float feet = elevMap.GetElevation(Coordinate.FromBaseUnits(lt, lg)).Feet;
                            s_Heights[row, col] = feet;
                            // The range covers the whole 128 × 128 grid, margins included, so the
                            // decode range used by the shader spans every texel it can read.
                            if (feet < minFt) minFt = feet;
                            if (feet > maxFt) maxFt = feet;
                        }
                    }

                    var image = TileImage.GetOrCreate(owner);
                    image.MinAlt = minFt;
                    image.MaxAlt = maxFt;
                    // A zero span (flat ground) encodes every pixel as 0, and the shader then
                    // decodes MinAlt everywhere. At LOD 0 the 8192 base unit spacing converts
                    // below to about 1519 ft per sample.
                    float span = maxFt - minFt;
                    // Feet per sample: a degree of latitude is 1966080 base units and about
                    // 364567 feet.
                    float spacingFt = (float)(spacing * 364567.0 / 1966080.0);
                    // Read once, so the whole image uses one settings object even if
                    // SetNormalsSettings runs meanwhile.
                    var settings = _normalsSettings;

                    unsafe
                    {
                        // Writes straight into the bitmap's memory, row by row using RowBytes,
                        // with bytes 0 to 3 of each pixel being R, G, B, A in the Rgba8888 layout;
                        // NotifyPixelsChanged afterwards tells Skia the pixels changed.
                        byte* pixels = (byte*)image.ElevationsImage.GetPixels();
                        int rowBytes = image.ElevationsImage.RowBytes;
                        for (int row = 0; row < ElevArrayDimLt; row++)
                        {
                            byte* p = pixels + row * rowBytes;
                            for (int col = 0; col < ElevArrayDimLg; col++, p += 4)
                            {
                                float h = s_Heights[row, col];
                                // Elevation is quantized to 0..510 and split so that green takes
                                // the first 255 and blue the rest; e.g. a height at 60 % of the
                                // span gives 306 units, green 255 and blue 51.
                                int units = span > 0 ? (int)Math.Round((h - minFt) / span * 510f) : 0;
                                int green = Math.Min(255, units);

                                // Rows run southwards, so north minus south is the rise to the
                                // north; the light comes from the north-west.
                                float east = s_Heights[row, Math.Min(ElevArrayDimLg - 1, col + 1)] - s_Heights[row, Math.Max(0, col - 1)];
                                float north = s_Heights[Math.Max(0, row - 1), col] - s_Heights[Math.Min(ElevArrayDimLt - 1, row + 1), col];
                                // A positive slope means ground rising to the east and falling to
                                // the north, i.e. facing the north-west light; spacingFt is taken
                                // as at least 1 ft. Edge pixels use their own value in place of
                                // the neighbor outside the grid.
                                float slope = SlopeSensitivity * (east - north) / (2f * Math.Max(1f, spacingFt));
                                // Example with MoreDetail settings at LOD 0: a 304 ft rise
                                // eastward across the two neighbors gives slope ≈ 304 / 3038 ≈ 0.1
                                // and mag = 0.1^0.125 ≈ 0.75, with no fade since 0.1 ≥ 0.04. That
                                // gives bright = 0.83 + 0.17 × min(1, 1.2) = 1.0, or red 255; the
                                // opposite slope gives 0.83 − 0.17 × 2.5 × 0.75 ≈ 0.51, or red
                                // 130.
                                float mag = (float)Math.Pow(Math.Abs(slope), settings.Power);
                                // Below the threshold the magnitude is scaled down linearly, so
                                // nearly flat ground fades to BaseBrightness.
                                if (Math.Abs(slope) < settings.ThresholdBase)
                                    mag *= Math.Abs(slope) / settings.ThresholdBase;
                                float invBase = 1f - settings.BaseBrightness;
                                float bright = slope > 0
                                    ? settings.BaseBrightness + invBase * Math.Min(1f, mag * settings.BrightFactor)
                                    : settings.BaseBrightness - invBase * settings.DarkFactor * Math.Min(1f, mag);

                                p[0] = (byte)MathUtil.Clamp((int)(bright * 255f), 0, 255);
                                p[1] = (byte)green;
                                p[2] = (byte)(units - green);
                                p[3] = 255;
                            }
                        }
                    }
                    image.ElevationsImage.NotifyPixelsChanged();
                    image.HasNormals = true;
                    TilesGenerated++;
                    // Rounded up to whole feet for the tile's alert ceiling.
                    maxElev = Altitude.FromFeet((int)Math.Ceiling(maxFt));
                    return image;
                }
            }

            #endregion // Normal Map generation
        }  // Terrain2D.Tile

        #endregion // Tile class

        #region TileArray
        /// <summary>
        /// A grid of TileColumns, indexed west to east, each holding tiles indexed south to north,
        /// plus the visible index window and the build bookkeeping. Terrain2D keeps two of these
        /// (Tiles and PrevTiles) so one can be drawn while the other builds. The grid is shifted
        /// with MoveEast/West/North/South, and Build fills unbuilt tiles under a time budget,
        /// visible tiles first.
        /// </summary>
        public class TileArray
        {
            #region fields

            private Terrain2D _terrain;

            /// <summary>
            /// Size in tile columns (width) and tile rows (height).
            /// </summary>
            public System.Drawing.Size Size;

            public TileColumn[] Columns;
            /// <summary>
            /// ID of the south-west tile; column i starts i tiles east of it.
            /// </summary>
            public TileID BottomLeftID;

            public int LOD;
            public bool IsSizeDirty { get; set; } = true;
            /// <summary>
            /// Set once all visible tiles are built; _ConfigureTileArray swaps arrays only when
            /// this is true.
            /// </summary>
            public bool HasShownVisibleTiles;

            private int _renderCount;
            /// <summary>
            /// Signed counts of pending shifts: MoveNorth and MoveEast add 1, MoveSouth and
            /// MoveWest subtract 1. Build uses the larger magnitude to choose column or row order
            /// and the sign to choose direction, and a completed pass resets both to 0.
            /// </summary>
            public int RowsToBuild;
            public int ColumnsToBuild;
            public bool IsBuildComplete;
            /// <summary>
            /// Set when Build produced at least one tile; Transfer clears it before copying images.
            /// </summary>
            private bool _hasTilesToTransfer;

            /// <summary>
            /// Inclusive visible ranges set by SetTileVisibility. When nothing is visible the
            /// minimums stay at int.MaxValue and the maximums at int.MinValue, so the visible-only
            /// enumerators yield nothing.
            /// </summary>
            public int MinColVis;
            public int MaxColVis;
            public int MinRowVis;
            public int MaxRowVis;

            public Coordinate TopLeftCoord;

            private int _projectionShaderID = -1;
            private int _yOffsetID = -1;
            private int _camPosShaderID = -1;
            private int _camForwardID = -1;
            private int _safeThreshID = -1;
            private int _dangerThreshID = -1;
            private int _superSafeThreshID = -1;
            private int _superDangerThreshID = -1;
            private int _skyColorID = -1;
            private int _scalingID = -1;
            private int _originID = -1;
            private int _brightnessID = -1;
            #endregion // fields

            #region Methods
            public override string ToString()
            {
                return $"Tiles[{this.LOD}, {this.Size}, {this.IsSizeDirty}]";
            }

            /// <summary>
            /// Lazy; tiles without a renderable are skipped.
            /// </summary>
            public IEnumerable<Terrain2D.TileRenderable> GetAllRenderables()
            {
                foreach (Terrain2D.Tile t in this.GetAllTiles())
                {
                    if (t.Renderable != null)
                    {
                        yield return t.Renderable;
                    }
                }
            }

            /// <summary>
            /// Yields nothing while Columns is null, e.g. after Dispose.
            /// </summary>
            public IEnumerable<Terrain2D.Tile> GetAllTiles()
            {
                if (this.Columns != null)
                {
                    foreach (var col in this.Columns)
                    {
                        foreach (var tile in col.Tiles)
                        {
                            yield return tile;
                        }
                    }
                }
            }

            /// <summary>
            /// Taken by _AllocateArray and _Build, so reallocation and tile building never overlap
            /// on one array.
            /// </summary>
            public readonly object LockObj = new object();
            #endregion // Methods

            #region Construction
            public TileArray(Terrain2D terrain, TileID bottomLeftID, System.Drawing.Size size, int lod)
            {
                _terrain = terrain;
                this.Size = size;
                this.BottomLeftID = bottomLeftID;
                this.LOD = lod;

                _AllocateArray();
            }

            /// <summary>
            /// Allocates the tile array based on current Size
            /// </summary>
            private void _AllocateArray()
            {
                // Disposes any existing tiles, which returns them to the pool, then builds
                // Size.Width new columns eastward from BottomLeftID, each holding Size.Height
                // tiles.
                lock (this.LockObj)
                {
                    if (this.Columns != null)
                    {
                        foreach (Terrain2D.Tile t in this.GetAllTiles())
                        {
                            t.Dispose();
                        }

                        foreach (var col in this.Columns)
                        {
                            col.Tiles = null;
                        }
                    }

                    this.Columns = new TileColumn[this.Size.Width];

                    TileID id = this.BottomLeftID;
                    for (int i = 0; i < this.Size.Width; ++i)
                    {
                        TileColumn col = new TileColumn(_terrain, id, this.Size.Height, LOD);
                        this.Columns[i] = col;

                        id = id.GetEastNeighbor();
                    }

                    this.IsSizeDirty = false;
                }
            }

            /// <summary>
            /// Reuses the array for a new origin and LOD. A new size reallocates everything, while
            /// an unchanged size reinitializes each column in place, which disposes and replaces
            /// every tile. Build state and HasShownVisibleTiles are cleared in both cases.
            /// </summary>
            public void Reset(TileID bottomLeftID, System.Drawing.Size size, int lod)
            {
                this.IsBuildComplete = false;
                this.HasShownVisibleTiles = false;
                this.ColumnsToBuild = 0;
                this.RowsToBuild = 0;

                this.BottomLeftID = bottomLeftID;
                this.LOD = lod;

                if (size != this.Size)
                {
                    this.Size = size;
                    _AllocateArray();
                }
                else
                {
                    this.IsSizeDirty = false;
                    var bottomLeft = this.BottomLeftID;

                    foreach (TileColumn col in this.Columns)
                    {
                        col.Initialize(bottomLeft, lod);
                        bottomLeft = bottomLeft.GetEastNeighbor();
                    }
                }
            }
            #endregion // Construction

            #region Dispose Handling
            /// <summary>
            /// Columns is null afterwards; of the enumerating members, only GetAllTiles and
            /// GetAllRenderables check for that.
            /// </summary>
            public void Dispose()
            {
                foreach (TileColumn col in this.Columns)
                {
                    foreach (Tile tile in col.Tiles)
                    {
                        tile.Dispose();
                    }
                }

                this.Columns = null;
            }

            /// <summary>
            /// Draws only tiles whose image has reached a renderable, so a partly built array shows
            /// gaps where tiles are still pending.
            /// </summary>
            public void Draw(Map map, Graphics gpx)
            {
                int colIdx = 0;
                foreach (TileColumn col in this.Columns)
                {
                    int rowIdx = 0;

                    foreach (Tile tile in col.Tiles)
                    {
                        if (tile.IsTransferred)
                        {
                            tile.Draw(map, gpx, rowIdx, colIdx);
                        }

                        ++rowIdx;
                    }

                    ++colIdx;
                }
            }
            #endregion // Dispose Handling

            #region Tiles Enumerator
            /// <summary>
            /// In visible-only mode this walks MinColVis to MaxColVis and, within each column, that
            /// column's own visible rows from north to south. rowIdx restarts at 0 in each column
            /// and counts yielded tiles, not array rows, and tilesInRowOrCol is that column's tile
            /// count.
            /// </summary>
            public IEnumerable<(Tile tile, int colIdx, int rowIdx, int tilesInRowOrCol)> GetTilesByColumnsLeftToRight(bool onlyVisible)
            {
                int minCol = onlyVisible ? this.MinColVis : 0;
                int maxCol = onlyVisible ? this.MaxColVis : (this.Size.Width - 1);

                for (int colIdx = minCol; colIdx <= maxCol; ++colIdx)
                {
                    var col = this.Columns[colIdx];

                    int rowIdx = 0;
                    int tileCount = col.GetTileCount(onlyVisible);
                    foreach (var tile in col.GetTilesTopToBottom(onlyVisible))
                    {
                        yield return (tile, colIdx, rowIdx, tileCount);
                        ++rowIdx;
                    }
                }
            }

            /// <summary>
            /// Same as the left-to-right walk, but the columns go from east to west.
            /// </summary>
            public IEnumerable<(Tile tile, int colIdx, int rowIdx, int tilesInRowOrCol)> GetTilesByColumnsRightToLeft(bool onlyVisible)
            {
                int minCol = onlyVisible ? this.MinColVis : 0;
                int maxCol = onlyVisible ? this.MaxColVis : this.Size.Width - 1;

                for (int colIdx = maxCol; colIdx >= minCol; --colIdx)
                {
                    var col = this.Columns[colIdx];

                    int rowIdx = 0;
                    int tileCount = col.GetTileCount(onlyVisible);
                    foreach (var tile in col.GetTilesTopToBottom(onlyVisible))
                    {
                        yield return (tile, colIdx, rowIdx, tileCount);
                        ++rowIdx;
                    }
                }
            }

            /// <summary>
            /// Rows go from south to north, and within a row only columns whose visible range
            /// includes that row yield a tile. tilesInRowOrCol is the number of rows in the range,
            /// which _Build uses as the tile count of the next line.
            /// </summary>
            public IEnumerable<(Tile tile, int colIdx, int rowIdx, int tilesInRowOrCol)> GetTilesByRowBottomToTop(bool onlyVisible)
            {
                int minRow = onlyVisible ? this.MinRowVis : 0;
                int maxRow = onlyVisible ? this.MaxRowVis : (this.Size.Height - 1);

                int maxTilesInRow = 1 + maxRow - minRow;

                for (int rowIdx = minRow; rowIdx <= maxRow; ++rowIdx)
                {
                    int colIdxStart = onlyVisible ? this.MinColVis : 0;
                    int colIdxEnd = onlyVisible ? this.MaxColVis : this.Columns.Length - 1;
                    for (int colIdx = colIdxStart, maxCol = colIdxEnd; colIdx <= maxCol; ++colIdx)
                    {
                        TileColumn col = this.Columns[colIdx];
                        if (rowIdx >= col.MinRowVis && rowIdx <= col.MaxRowVis)
                        {
                            yield return (col.Tiles[rowIdx], colIdx, rowIdx, maxTilesInRow);
                        }
                    }
                }
            }

            /// <summary>
            /// Same as the bottom-to-top walk, but the rows go from north to south.
            /// </summary>
            public IEnumerable<(Tile tile, int colIdx, int rowIdx, int tilesInRowOrCol)> GetTilesByRowTopToBottom(bool onlyVisible)
            {
                int minRow = onlyVisible ? this.MinRowVis : 0;
                int maxRow = onlyVisible ? this.MaxRowVis : (this.Size.Height - 1);
                int maxTilesInRow = 1 + maxRow - minRow;

                for (int rowIdx = maxRow; rowIdx >= minRow; --rowIdx)
                {
                    int colIdxStart = onlyVisible ? this.MinColVis : 0;
                    int colIdxEnd = onlyVisible ? this.MaxColVis : this.Columns.Length - 1;

                    for (int colIdx = colIdxStart, maxCol = colIdxEnd; colIdx <= maxCol; ++colIdx)
                    {
                        TileColumn col = this.Columns[colIdx];
                        if (rowIdx >= col.MinRowVis && rowIdx <= col.MaxRowVis)
                        {
                            yield return (col.Tiles[rowIdx], colIdx, rowIdx, maxTilesInRow);
                        }
                    }
                }
            }

            #endregion // Tiles Enumerator

            /// <summary>
            /// Copies every built, not yet transferred tile's image to its renderable. It runs in
            /// the render task and does nothing unless the last Build produced tiles.
            /// </summary>
            public void Transfer()
            {
                if (!_hasTilesToTransfer)
                {
                    return;
                }

                _hasTilesToTransfer = false;
                foreach (TileColumn col in this.Columns)
                {
                    foreach (Tile tile in col.Tiles)
                    {
                        if (tile.IsReadyToTransfer)
                        {
                            tile.TransferImage();
                            TransferCount++;
                        }
                    }
                }
            }

            /// <summary>
            /// Finds which tiles intersect the given area, assuming they form one unbroken run in
            /// each column and one run of columns. A column's scan stops at the first miss after a
            /// hit, and the outer scan stops at the first column without hits after a visible one.
            /// </summary>
            public void SetTileVisibility(GeoRectangle fullCoverage)
            {
                var fullCtr = fullCoverage.GetCenter();
                var fullSz = fullCoverage.GetSize();
                fullSz.Latitude.BaseUnits = (fullSz.Latitude.BaseUnits * 15) >> 4;
                fullSz.Longitude.BaseUnits = (fullSz.Latitude.BaseUnits * 15) >> 4;
                var  fullCoverage2 = fullCoverage;

                int visCount = 0;
                int minColVis = int.MaxValue;
                int maxColVis = int.MinValue;
                bool firstWasNotSeen = true;

                int minRowVis = int.MaxValue;
                int maxRowVis = int.MinValue;

                int colIdx = 0;
                foreach (TileColumn col in this.Columns)
                {
                    int minVisInCol = int.MaxValue;
                    int maxVisInCol = int.MinValue;
                    bool firstColWasNotSeenInCol = true;

                    int rowIdx = 0;

                    foreach (Tile t in col.Tiles)
                    {
                        if (t.GeoArea.Intersects(fullCoverage2))
                        {
                            ++visCount;

                            if (firstColWasNotSeenInCol)
                            {
                                firstColWasNotSeenInCol = false;
                                minVisInCol = rowIdx;
                            }

                            maxVisInCol = rowIdx;
                        }
                        else if (!firstColWasNotSeenInCol)
                        {
                            break;
                        }

                        ++rowIdx;
                    }

                    if (!firstColWasNotSeenInCol)
                    {
                        if (firstWasNotSeen)
                        {
                            firstWasNotSeen = false;
                            minColVis = colIdx;
                        }

                        maxColVis = colIdx;

                        if (minVisInCol < minRowVis)
                        {
                            minRowVis = minVisInCol;
                        }
                        if (maxVisInCol > maxRowVis)
                        {
                            maxRowVis = maxVisInCol;
                        }

                        col.MinRowVis = minVisInCol;
                        col.MaxRowVis = maxVisInCol;
                    }
                    else if (!firstWasNotSeen)
                    {
                        break;
                    }

                    ++colIdx;
                }

                this.MinColVis = minColVis;
                this.MaxColVis = maxColVis;
                this.MinRowVis = minRowVis;
                this.MaxRowVis = maxRowVis;
            }

            #region Terrain Build

            #region fields
            public static string VIS;
            /// <summary>
            /// Running average in milliseconds, shared by every array; it starts at 0, so early
            /// projections cost nothing.
            /// </summary>
            private static int AverageTileBuildTimeMsec;
            public static int BuildCallCount;
            public static int TilesBuilt;
            public static int TransferCount;
            #endregion

            /// <summary>
            /// Builds unbuilt tiles for up to 77 ms. The first pass covers only visible tiles; if
            /// it finishes, HasShownVisibleTiles and skipNextBuild are set and a second pass over
            /// all tiles runs with the time that is left. Returns true only when the final pass
            /// enumerated every tile.
            /// </summary>
            public bool Build(out bool skipNextBuild)
            {
                skipNextBuild = false;
                _Size = this.Size.Width.ToString() + "x" + this.Size.Height.ToString();
                _renderCount++;

                int counter = 0;
                int startTicks = Environment.TickCount;
                // Budget in milliseconds of Environment.TickCount; _Build recomputes ticksLeft
                // against maxEndTicks.
                int ticksLeft = 77;

                int maxEndTicks = startTicks + ticksLeft;

                bool buildComplete;

                bool visOnly = true;
                do
                {
                    Terrain2D.TileArray.VIS = visOnly ? "~~~" : "$$$";

                    // Ties, including the case of no pending shifts, use column order from west to
                    // east.
                    if (Math.Abs( this.ColumnsToBuild) >= Math.Abs(this.RowsToBuild))
                    {
                        var getTiles = (this.ColumnsToBuild >= 0) ? this.GetTilesByColumnsLeftToRight(visOnly) : this.GetTilesByColumnsRightToLeft(visOnly);
                        // A visible-only pass passes the height of the visible row range as the
                        // number of tiles to build before _Build starts projecting costs.
                        var tilesPerCol = visOnly ? (1 + this.MaxRowVis - this.MinRowVis) : this.Size.Height;
                        buildComplete = this._Build(true, tilesPerCol, getTiles, ref ticksLeft, ref counter, ref this.ColumnsToBuild, maxEndTicks);
                    }
                    else
                    {
                        var getTiles = (this.RowsToBuild >= 0) ? this.GetTilesByRowBottomToTop(visOnly) : this.GetTilesByRowTopToBottom(visOnly);
                        var tilesPerRow = visOnly ? (1 + this.MaxColVis - this.MinColVis) : this.Size.Width;
                        buildComplete = this._Build(false, tilesPerRow, getTiles, ref ticksLeft, ref counter, ref this.RowsToBuild, maxEndTicks);
                    }

                    if (!visOnly )
                    {
                        break;
                    }

                    // Only draw the VISIBLE tiles first - skipping the rest, but only if we didn't draw the others yet.
                    visOnly = false;

                    if (!buildComplete)
                    {
                        break;
                    }

                    this.HasShownVisibleTiles = true;
                    skipNextBuild = true;
                    buildComplete = false;
                } while (ticksLeft >= 0);

                if (counter > 0)
                {
                    _hasTilesToTransfer = true;

                    int ticksTaken = Environment.TickCount - startTicks;

                    // If we didn't run out of time, and just built a few tiles, it is not used in this average (to avoid huge average past times).
                    if (!buildComplete || counter > 10)
                    {
                        // Blends the new per-tile time into a running average weighted 40 to
                        // counter. E.g. an average of 20 ms with 5 tiles built in 150 ms gives (5
                        // × 30 + 20 × 40) / 45 ≈ 21.1, rounded up to 22.
                        float avgPerLod = ((float)ticksTaken) / (float)counter;
                        AverageTileBuildTimeMsec = (int)Math.Ceiling( (counter * avgPerLod + AverageTileBuildTimeMsec * 40) / (40 + counter));
                    }
                    BuildCallCount++;
                }

                // make sure we reset the fact we ran out of options, if so.
                if (buildComplete)
                {
                    // Only a completed pass clears the pending shift counts, so an unfinished pass
                    // keeps the same build order next time.
                    this.RowsToBuild = 0;
                    this.ColumnsToBuild = 0;
                    this.IsBuildComplete = true;
                }

                return buildComplete;
            }

            public static string BldMsg;

            public static string _Size;

            public static int TicksLeft;

            /// <summary>
            /// Assumes Lock
            /// </summary>
            /// <returns></returns>
            private bool _Build(bool isCol, int minBuilds, IEnumerable<(Tile tile, int colIdx, int rowIdx, int tilesInRowOrCol)> getTiles, ref int ticksLeft, ref int buildCount, ref int bigCountLeft, int maxTicks)
            {
                TicksLeft = ticksLeft;

                // Walks getTiles under LockObj and builds each unbuilt tile. The first minBuilds
                // builds run without a time check. After that, at the start of each new column or
                // row, ticksLeft becomes the time left minus AverageTileBuildTimeMsec × the tiles
                // in that line, and an unbuilt tile met with ticksLeft below 0 ends the pass with
                // false. E.g. 30 ms left, a 12 ms average and 3 tiles per column give −6, so that
                // column's unbuilt tiles wait.
                int lastPrimeIdx = -1;

                int countLeft = minBuilds;

                lock (this.LockObj)
                {
                    foreach (var visibleTile in getTiles)
                    {
                        // primeIdx is the column index in column order and the row index in row
                        // order; a change marks the start of a new line.
                        int primeIdx = isCol ? visibleTile.colIdx : visibleTile.rowIdx;

                        if (lastPrimeIdx != primeIdx)
                        {
                            // We're starting a new Column 
                            if (countLeft <= 0)
                            {
                                // take the projected cost of building the next column.
                                var projectedCost = AverageTileBuildTimeMsec * visibleTile.tilesInRowOrCol;
                                ticksLeft = maxTicks - Environment.TickCount - projectedCost;
                                TicksLeft = ticksLeft;
                            }

                            lastPrimeIdx = primeIdx;
                        }

                        var tile = visibleTile.tile;
                        if (!tile.IsBuilt)
                        {
                            if (ticksLeft < 0)
                            {
                                return false;
                            }

                            if (isCol)
                            {
                                BldMsg = (this.ColumnsToBuild >= 0 ? ">" : "<") + visibleTile.colIdx + "." + visibleTile.rowIdx;
                            }
                            else
                            {
                                BldMsg = (this.RowsToBuild >= 0 ? "^" : "v") + visibleTile.colIdx + "." + visibleTile.rowIdx;
                            }

                            // Only successful builds count toward minBuilds and the caller's build
                            // count.
                            if (tile.IncrementBuild())
                            {
                                // each tile we build this way should count against us
                                --countLeft;
                                ++buildCount;
                                ++TilesBuilt;
                            }
                        }
                    }
                }

                // Reaching the end means every tile was seen; the caller's shift count
                // (ColumnsToBuild or RowsToBuild, passed by ref) is set to 0.
                ticksLeft = maxTicks - Environment.TickCount;
                TicksLeft = ticksLeft;
                bigCountLeft = 0;
                return true;
            }
            #endregion // Terrain Build

            #region TileArray LOD handling

            /// <summary>
            /// Relabels the LOD and tile size of every column and tile without moving or rebuilding
            /// them; IDs and geographic areas stay as they were.
            /// </summary>
            public void SetLODs(int lod)
            {
                var tileSize = Coordinate1.FromBaseUnits(_terrain.BaseTileSize.BaseUnits << lod);

                foreach (TileColumn c in this.Columns)
                {
                    c.LOD = lod;
                }

                foreach (Terrain2D.Tile t in this.GetAllTiles())
                {
                    t.LOD = lod;
                    t.TileSize = tileSize;
                }
            }

            /// <summary>
            /// Gets the Tile at the given row and column indices.
            /// </summary>
            /// <param name="ltIndex">The row index.</param>
            /// <param name="lgIndex">The column index.</param>
            /// <returns>The Tile at the given indices.</returns>
            public Tile GetTile(int ltIndex, int lgIndex)
            {
                // Columns are indexed by longitude and tiles by latitude, so the row index selects
                // within the column.
                return this.Columns[lgIndex].Tiles[ltIndex];
            }

            private static int s_FadeoutID = -1;

            #endregion // TileArray LOD handling

            #region TileArray shifting

            /// <summary>
            /// Rotates the columns one place west in the array and reuses the old westmost column
            /// as the new eastmost one. Its ID moves east by Width tiles, e.g. with Width 5 a
            /// column at tile index x moves to x + 5, and Initialize replaces all of its tiles.
            /// ColumnsToBuild goes up, so Build walks columns west to east.
            /// </summary>
            public void MoveEast()
            {
                ++this.ColumnsToBuild;
                int size = this.Size.Width - 1;

                // store occupying reference
                TileColumn moveTileToEnd = this.Columns[0];

                // shift all columns to occupy new space
                for (int i = 0; i < size; ++i)
                {
                    this.Columns[i] = this.Columns[i + 1];
                }

                this.Columns[size] = moveTileToEnd;
                TileID id = moveTileToEnd.BottomID;
                id.LgIndex += ((ushort)(id.SampleDim * this.Size.Width));

                moveTileToEnd.Initialize(id, this.LOD);
            }

            /// <summary>
            /// Mirror of MoveEast: the eastmost column becomes the westmost, its ID moves west by
            /// Width tiles, and ColumnsToBuild goes down.
            /// </summary>
            public void MoveWest()
            {
                --this.ColumnsToBuild;
                int size = this.Size.Width - 1;

                // store occupying reference
                TileColumn moveTileToEnd = this.Columns[size];

                // shift all columns to occupy new space
                for (int i = size; i >= 1; --i)
                {
                    this.Columns[i] = this.Columns[i - 1];
                }

                this.Columns[0] = moveTileToEnd;
                TileID id = moveTileToEnd.BottomID;
                id.LgIndex -= ((ushort)(id.SampleDim * this.Size.Width));

                moveTileToEnd.Initialize(id, this.LOD);
            }

            /// <summary>
            /// Each column drops its southmost tile and gains a new one at the north; RowsToBuild
            /// goes up.
            /// </summary>
            public void MoveNorth()
            {
                ++this.RowsToBuild;
                int width = this.Size.Width;

                for (int i = 0; i < width; ++i)
                {
                    this.Columns[i].MoveNorth();
                }
            }

            public void MoveSouth()
            {
                --this.RowsToBuild;
                int width = this.Size.Width;

                for (int i = 0; i < width; ++i)
                {
                    this.Columns[i].MoveSouth();
                }
            }

            #endregion // TileArray shifting
        } // TileArray
        #endregion // TileArray

        #region TileColumn
        /// <summary>
        /// One north-south strip of tiles: Tiles[0] is the southmost, at BottomID, and
        /// Tiles[RowCount − 1] is the northmost, at TopID. MinRowVis and MaxRowVis hold the visible
        /// range written by TileArray.SetTileVisibility.
        /// </summary>
        public class TileColumn
        {
            public Terrain2D Terrain;
            public int RowCount;
            public Tile[] Tiles;
            public TileID TopID;
            public TileID BottomID;
            public int LOD;
            public int MaxRowIndex;

            public int GetTileCount(bool onlyVis)
            {
                if (!onlyVis)
                {
                    return 1 + this.MaxRowIndex;
                }

                return 1 + this.MaxRowVis - this.MinRowVis;
            }

            /// <summary>
            /// Both enumerators use this column's own visible range when onlyVisible is set; index
            /// 0 is the southmost tile.
            /// </summary>
            public IEnumerable<Tile> GetTilesBottomToTop(bool onlyVisible)
            {
                int minRow = onlyVisible ? this.MinRowVis : 0;
                int maxRow = onlyVisible ? this.MaxRowVis : this.MaxRowIndex;

                for (int i = minRow, max = maxRow; i <= max; ++i)
                {
                    yield return this.Tiles[i];
                }
            }

            public IEnumerable<Tile> GetTilesTopToBottom(bool onlyVisible)
            {
                int minRow = onlyVisible ? this.MinRowVis : 0;
                int maxRow = onlyVisible ? this.MaxRowVis : this.MaxRowIndex;

                for (int i = maxRow, min = minRow; i >= min; --i)
                {
                    yield return this.Tiles[i];
                }
            }

            public int MinRowVis = -1;
            public int MaxRowVis = -1;

            public TileColumn(Terrain2D terrain, TileID bottomID, int rowCount, int lod)
            {
                this.Terrain = terrain;
                this.RowCount = rowCount;
                this.Tiles = new Tile[rowCount];
                this.MaxRowIndex = rowCount - 1;

                this.Initialize(bottomID, lod);
            }

            /// <summary>
            /// Sets BottomID and derives TopID RowCount − 1 tiles further north. Each old tile is
            /// then disposed, which sends it to the pool, and replaced by a fresh one, walking
            /// north. Because a disposed tile is enqueued before GetOrCreate dequeues, the same
            /// tile object may come straight back for the same slot.
            /// </summary>
            public void Initialize(TileID bottomID, int lod)
            {
                this.LOD = lod;
                this.BottomID = bottomID;
                this.TopID = bottomID;
                this.TopID.LtIndex += ((ushort)(bottomID.SampleDim * (this.RowCount - 1)));

                for (int i = 0; i < this.RowCount; ++i)
                {
                    var tile = this.Tiles[i];
                    if (tile != null)
                    {
                        tile.Dispose();
                    }

                    this.Tiles[i] = Terrain2D.Tile.GetOrCreate(Terrain, bottomID, this.LOD);

                    bottomID = bottomID.GetNorthNeighbor();
                }
            }

            /// <summary>
            /// The previous occupant of the slot is overwritten without being disposed.
            /// </summary>
            public void AddTile(TileID id, int rowIndex)
            {
                this.Tiles[rowIndex] = Terrain2D.Tile.GetOrCreate(this.Terrain, id, this.LOD);
            }

            #region Shift Methods
            /// <summary>
            /// Shifts the column one tile south: the northmost tile is disposed, the others move up
            /// one index, both IDs move south by one tile, and a new tile fills index 0 at the new
            /// BottomID.
            /// </summary>
            public void MoveSouth()
            {
                // store occupying reference (dispose!)
                int tileTopIdx = this.RowCount - 1;

                this.Tiles[tileTopIdx].Dispose();

                // shift all tiles to occupy new space
                for (int i = tileTopIdx; i >= 1; --i)
                {
                    this.Tiles[i] = this.Tiles[i - 1];
                }

                _IncrementIDs(-1);

                // free row now contains our new tile
                this.Tiles[0] = Terrain2D.Tile.GetOrCreate(this.Terrain, this.BottomID, this.LOD);
            }

            /// <summary>
            /// Shifts the column one tile north: the southmost tile is disposed, the others move
            /// down one index, both IDs move north by one tile, and a new tile fills the top index
            /// at the new TopID.
            /// </summary>
            public void MoveNorth()
            {
                // store occupying reference (dispose!)
                int tileTopIdx = this.RowCount - 1;

                Tiles[0].Dispose();

                // shift all tiles to occupy new space
                for (int i = 0; i < tileTopIdx; ++i)
                {
                    this.Tiles[i] = this.Tiles[i + 1];
                }

                _IncrementIDs(1);

                // rowTopIdx now contains our new tile
                this.Tiles[tileTopIdx] = Terrain2D.Tile.GetOrCreate(this.Terrain, this.TopID, this.LOD);
            }

            /// <summary>
            /// One tile step is BaseGridDim &lt;&lt; LOD samples. The ushort casts wrap the
            /// arithmetic modulo 65536, so a negative step works as a subtraction.
            /// </summary>
            private void _IncrementIDs(int incr)
            {
                int deltaLT = (BaseGridDim << this.LOD) * incr;

                this.TopID.LtIndex += ((ushort)deltaLT);
                this.BottomID.LtIndex += ((ushort)deltaLT);
            }
            #endregion // Shift Methods
        }
        #endregion // TileColumn

        #region TileID
        /// <summary>
        /// Identifies a tile by its LOD and the sample indices of its south-west corner, counted in
        /// 8192 base unit steps from the minimum corner of GeoRectangle.FullBoundingArea. A tile
        /// spans SampleDim = 124 &lt;&lt; LOD of these steps.
        /// </summary>
        public struct TileID
        {
            public int LOD;
            public ushort LtIndex;
            public ushort LgIndex;

            public int SampleDim { get { return BaseGridDim << this.LOD; } }

            public long Guid { get { return this.LOD | (this.LtIndex << 16) | (this.LgIndex); } }

            public Coordinate MinCoord
            {
                get
                {
                    var c = GeoRectangle.FullBoundingArea.MinCoordinate;
                    // Each index step is BaseSampleSizeBU (8192) base units from the bounding
                    // area's corner.
                    c.Latitude.BaseUnits += BaseSampleSizeBU * this.LtIndex;
                    c.Longitude.BaseUnits += BaseSampleSizeBU * this.LgIndex;
                    return c;
                }
            }

            /// <summary>
            /// E.g. LtIndex 992 at LOD 1 (SampleDim 248) gives tile index 4.
            /// </summary>
            public int TileIndexLt { get { return (int)this.LtIndex / this.SampleDim; } }

            public int TileIndexLg { get { return (int)this.LgIndex / this.SampleDim; } }

            public override string ToString()
            {
                return $"Tile[{this.LOD}: {this.TileIndexLt}, {this.TileIndexLg} : {this.MinCoord}]: {this.Guid.ToString("X")}";
            }

            /// <summary>
            /// Splits id into a latitude index in the high 16 bits and a longitude index in the low
            /// 16 bits.
            /// </summary>
            public static TileID FromID(int id, int lod)
            {
                ushort lt = ((ushort)(id >> 16));
                ushort lg = ((ushort)(id & 0xFFFF));

                return new TileID(lod, lt, lg);
            }

            public TileID(int lod, ushort ltIndex, ushort lgIndex)
            {
                this.LOD = lod;
                this.LtIndex = ltIndex;
                this.LgIndex = lgIndex;
            }

            /// <summary>
            /// Each neighbor is one whole tile away at this LOD, and the ushort cast wraps the
            /// index modulo 65536.
            /// </summary>
            public TileID GetNorthNeighbor()
            {
                TileID result = this;
                result.LtIndex = ((ushort)(result.LtIndex + this.SampleDim));
                return result;
            }

            public TileID GetSouthNeighbor()
            {
                TileID result = this;
                result.LtIndex = (ushort)(result.LtIndex - this.SampleDim);
                return result;
            }

            public TileID GetEastNeighbor()
            {
                TileID result = this;
                result.LgIndex = (ushort)(result.LgIndex + this.SampleDim);
                return result;
            }

            public TileID GetWestNeighbor()
            {
                TileID result = this;
                result.LgIndex = (ushort)(result.LgIndex - this.SampleDim);
                return result;
            }
        } // TileID

        public enum NeighborID
        {
            North = 0,
            East = 1,
            South = 2,
            West = 3,
        }

        #endregion // TileID

        #region Radial Highlights
        /// <summary>
        /// Tracks the ownship alert circle: its center in screen coordinates and its squared radius
        /// and edge, recomputed only when the range, pixel size or latitude has changed enough.
        /// </summary>
        public class RadialHighlights
        {
            private readonly AviationMap Map;
            private int _alertRadiusNM;
            private Distance _alertPixelSize;
            private Coordinate1 _alertRadiusLt;
            private Coordinate _alertCenterLoc;

            public RadialHighlights(AviationMap map)
            {
                this.Map = map;
            }

            /// <summary>
            /// In flight with a positive range, recenters on the current location and recomputes
            /// the radius; otherwise the radius is set to zero.
            /// </summary>
            public void UpdateState()
            {
                int rangeNM = ElevationHighlightsLayer.ElevationHighlightsSettings.Instance.RangeNM;
                if (FlightPhaseManager.Instance.IsInFlight && rangeNM > 0)
                {
                    _UpdateAlertCenter(CurrentState.PersistentState.CurrentLocation);
                    _UpdateAlertRadius(rangeNM, AviationMap.Instance.ApproxDistancePerPixelX(CurrentState.Aircraft.Location));
                    return;
                }

                _UpdateAlertRadius(0, Distance.Zero);
            }

            /// <summary>
            /// Returns early when nothing relevant changed. With the same range, that is either
            /// when the pixel size and latitude match exactly, or when the latitude is within one
            /// degree (1966080 base units) of the last computation and the pixel size within ±7 %;
            /// e.g. a 5 % zoom change at a similar latitude keeps the old radius.
            /// </summary>
            private void _UpdateAlertRadius(int radiusNM, Distance pixelSize)
            {
                if (radiusNM == _alertRadiusNM)
                {
                    if (pixelSize == _alertPixelSize && _alertCenterLoc.Latitude.BaseUnits == _alertRadiusLt.BaseUnits)
                    {
                        return;
                    }

                    // Within one degree of latitude, ignore small changes of the pixel size
                    if (Math.Abs((_alertCenterLoc.Latitude - _alertRadiusLt).BaseUnits) < 1966080)
                    {
                        float ratio = (float)(pixelSize.FeetDouble / _alertPixelSize.FeetDouble);
                        if (ratio < 1.07 && ratio > 0.93)
                        {
                            return;
                        }
                    }
                }

                float scale = 1f;
                // The radius in feet is NM × 6076 divided by the cosine of the center latitude;
                // e.g. 10 NM at 60° gives 60760 / 0.5 = 121520. The end radius adds 1.5 pixels'
                // worth of feet, and both values are stored squared.
                float radius = radiusNM * 6076 * scale / (float)_alertCenterLoc.Latitude.CosOf();
                float radiusEnd = radius + (float)(1.5 * pixelSize.FeetDouble);
                float radius2 = radius * radius;
                float radiusEnd2 = radiusEnd * radiusEnd;

                _alertRadiusLt = _alertCenterLoc.Latitude;
                _alertRadiusNM = radiusNM;
                _alertPixelSize = pixelSize;
                this.CurrentAlertRadius2 = radius2;
                this.CurrentAlertRadius2End = radiusEnd2;
            }

            public float CurrentAlertRadius2 { get; private set; }

            public float CurrentAlertRadius2End { get; private set; }

            /// <summary>
            /// Moves the center only when the Manhattan move, converted to feet at 5.3929 base
            /// units per foot (1966080 / 364567), exceeds ten times the projection's longitude
            /// pixel size in base units. The screen position is computed only at that moment.
            /// </summary>
            private void _UpdateAlertCenter(Coordinate newCenterLoc)
            {
                if (newCenterLoc == _alertCenterLoc)
                {
                    return;
                }

                Coordinate delta = newCenterLoc - _alertCenterLoc;
                double moveFt = (Math.Abs(delta.Latitude.BaseUnits) + Math.Abs(delta.Longitude.BaseUnits)) / 5.392919218525256;
                int minMove = (int)(10.0 * this.Map.Projection.PixelSizeLg_BU);
                if (moveFt > minMove)
                {
                    int scrX, scrY;
                    this.Map.Projection.CoordToScreenXY(newCenterLoc, out scrX, out scrY);
                    Vector2 center = new Vector2(scrX, scrY);
                    _alertCenterLoc = newCenterLoc;
                    this.CurrentAlertCenterXZ = center;
                }
            }

            public Vector2 CurrentAlertCenterXZ { get; private set; }
        }
        #endregion // Radial Highlights

        /// <summary>
        /// Altitude in feet that the shader uses as the alert reference; the setter raises
        /// OnAlertViewAltChanged only when the value actually changes.
        /// </summary>
        public static float AlertViewAltFt
        {
            get { return s_AlertViewAltFt; }
            set
            {
                if (s_AlertViewAltFt != value)
                {
                    s_AlertViewAltFt = value;
                    OnAlertViewAltChanged?.Invoke(value);
                }
            }
        }

        public static event Action<float> OnAlertViewAltChanged;
        private static float s_AlertViewAltFt;

        /// <summary>
        /// Chooses the alert altitude by priority. With highlights hidden it is 40000 ft; during
        /// route editing or with an approval form open it is the planned altitude; with context
        /// options open on a valid location it is that ground elevation plus 3500 ft; otherwise it
        /// is the aircraft altitude in flight and 40000 ft on the ground.
        /// </summary>
        public static void UpdateAlertViewAltFt()
        {
            if (!ElevationHighlightsLayer.ShownOnMap)
            {
                _SetAlertViewAltFt(Altitude.FromFeet(40000));
                return;
            }

            bool resultWasSet = false;

            var rtePlan = CurrentState.FlightPlan.Route;
            // && binds tighter than ||, so this branch runs when a waypoint is being edited, when
            // the route layer exists and is being edited, or when an approval form is active.
            if (rtePlan.Edited.Waypoint != null || RouteLayer.Instance != null && RouteLayer.Instance.IsBeingEdited || RealPlan.ApprovalForm.ActiveInstance != null)
            {
                // The edited waypoint comes first, then the selected one, then the route's first
                // waypoint.
                var wpt = rtePlan.Edited.Waypoint ?? rtePlan.SelectedWaypoint;

                if (RealPlan.ApprovalForm.ActiveInstance != null)
                {
                    _SetAlertViewAltFt(RealPlan.TerrainAltitude);
                }
                else
                {
                    _SetAlertViewAltFt((wpt != null)
                        ? rtePlan.GetActualWaypointAltitude(wpt)
                        : rtePlan.GetActualWaypointAltitude(rtePlan.FirstWaypoint));
                }

                resultWasSet = true;
            }
            else if (UI.Instance.AreContextOptionsShowing)
            {
                Coordinate loc = lorriRo.Forms.ContextOptionsForm.Instance.Coordinate;
                if (loc.IsValid)
                {
                    _SetAlertViewAltFt(
                        ElevationService.Instance.GetElevation(3, false, loc)
                        + Altitude.FromFeet(3500));

                    resultWasSet = true;
                }
            }

            if (resultWasSet)
            {
                return;
            }

            if (FlightPhaseManager.Instance.IsInFlight)
            {
                _SetAlertViewAltFt(CurrentState.Aircraft.Altitude);
            }
            else
            {
                _SetAlertViewAltFt(Altitude.FromFeet(40000));
            }
        }

        private static void _SetAlertViewAltFt(Altitude alt)
        {
            // A null altitude becomes 999999 ft, which is above any tile's maximum plus 1200 ft,
            // so no tile enters alert mode.
            float newAlt = alt.IsNull ? 999999f : alt.FeetF;
            if (newAlt != AlertViewAltFt)
            {
                AlertViewAltFt = newAlt;
            }
        }

        #region IMapLayer Interface
        /// <summary>
        /// Called per map render. It skips when the mode is none or the map has not rendered yet,
        /// and updates the highlight alpha and the shared radius and rotation data. It runs a
        /// content update every 120 ms, or every frame while the last build was incomplete, then
        /// queues a task that transfers images and draws.
        /// </summary>
        public override void Render(Map map)
        {
            if ((byte)RenderMode <= 0 || map.RenderCount < 1)
            {
                return; // Nothing to show
            }

            // Flashing highlights use the throbbing alpha; steady highlights use 0.777.
            if (CurrentState.Settings.ElevationHighlights.IsFlashing)
            {
                this.UpdateThrob();
                s_HighlightsAlpha = _throb.Value;
            }
            else
            {
                s_HighlightsAlpha = 0.777f;
            }

            Graphics bGpx = map.ImageManager.BaseImageG;

            Coordinate mapCenter = map.MapInfo.CenterLocation;
            int mapScale = map.MapInfo.Scale;
            // A map move or zoom sets the update time to zero, so _UpdateContent runs in this
            // frame.
            if (mapCenter != this.FocalCenter
                || mapScale != _lastMapScale)
            {
                _timeToUpdateContent = Time.Zero;
                this.FocalCenter = mapCenter;
                _lastMapScale = mapScale;
            }

            if (_isTileArrayDirty)
            {
                _timeToUpdateContent = Time.Zero;
                // Without a focal center there is nothing to position the grid around, so nothing
                // is drawn.
                if (!_ConfigureTileArray())
                {
                    return;
                }
            }

            Terrain2D.UpdateAlertViewAltFt();

            Coordinate acLocation = CurrentState.Aircraft.Location;
            map.Projection.CoordToScreenXY(acLocation, out int acScrX, out int acScrY);

            // This is a radius in screen pixels. RangeNM << 15 multiplies by 32768, close to the
            // base units in one nautical mile (6076 ft × 5.3929), and dividing by cos(latitude) ×
            // the longitude pixel size in base units converts that to pixels. E.g. 10 NM with 500
            // base units per pixel at 60° gives 327680 / 250 ≈ 1311.
            float ac2CompositeScaleFt = (float)((ElevationHighlightsLayer.ElevationHighlightsSettings.Instance.RangeNM << 15)
                / (acLocation.Latitude.CosOf() * map.Projection.PixelSizeLg_BU));

            float ac2CompR2 = ac2CompositeScaleFt * ac2CompositeScaleFt;

            Terrain2D.s_RadiusData[0] = ac2CompR2;
            // Stores the squared inner radius, then r² + 2r, which is (r + 1)² − 1, as the edge of
            // the shader's fade, followed by the ownship screen position.
            Terrain2D.s_RadiusData[1] = ac2CompR2 + ac2CompositeScaleFt * 2f;
            Terrain2D.s_RadiusData[2] = acScrX;
            Terrain2D.s_RadiusData[3] = acScrY;

            Angle mapRot = map.MapInfo.Rotation;
            // Sine and cosine of the map rotation, used by the shader to rotate tile-local
            // offsets; a zero sine makes the shader take the path without rotation.
            Terrain2D.s_RotateData[0] = (float)mapRot.SinOf();
            Terrain2D.s_RotateData[1] = (float)mapRot.CosOf();

            if (!_wasLastBuildComplete || Time.ApplicationTime > _timeToUpdateContent)
            {
                _timeToUpdateContent = Time.ApplicationTime + Time.FromMilliseconds(120);
                this._UpdateContent(map);
            }

            bool isFirstUpdate = _updateCount <= 1;

            // Images are transferred before drawing, so tiles finished by the last Build appear in
            // this frame. The array chosen by IsRenderingPrevTiles is drawn, then Tiles, and on
            // the first update the base image is cleared to a fixed color afterwards.
            this.AddRenderTask("RenderTerrain", null, () =>
            {
                this.Tiles.Transfer();

                TileArray tileSet = this.IsRenderingPrevTiles ? this.PrevTiles : this.Tiles;

                tileSet.Draw(map, bGpx);

                this.Tiles.Draw(map, bGpx);

                if (isFirstUpdate)
                {
                    bGpx.Canvas.Clear(new SKColor(201, 213, 186));
                }
            });
        }
        #endregion // IMapLayer Interface

        #region Shader
        /// <summary>
        /// SkSL program run for every pixel of a tile rectangle. It blends the four texels around
        /// (2 + floor(cf)) of the elevation image bilinearly and decodes feet as cAltMin + (green +
        /// blue) × cAltSpan. It then colors from palette column floor((feet + 2000) / 1000), e.g.
        /// 4500 ft gives column 6, applies relief brightness from red, blends yellow or red alerts
        /// inside the ownship circle, adds contour lines and scales by cDarken. With shading and
        /// alerts both off, it discards every pixel.
        /// </summary>
        private static string SkiaShaderSource = @"
	in fragmentProcessor elev_map;
	in fragmentProcessor vfr_map;

	uniform float cDarken; // Used to uniformly darked the entire result (for Night Time, etc).
	uniform float cShadingOn; // 0.0 = OFF,  > 0 is ON
    uniform float cAlpha; // Overall Transparency for Relief and Alert Highlights (can be throbbed)

	// Values used for showing Elevation Highlights (Red/Yellow)
    uniform float cShowAlerts;
	uniform float cOwnshipAltitudeFt;
    uniform float cAltThreshWarn;
    uniform float cAltThreshDanger;

	// Values for Elevation Highlights with DISTANCE Radius
	uniform float cCtrX;
	uniform float cCtrY;
	uniform float cScaleX;
	uniform float cScaleY;
	uniform float4 cRad; // x=rad, y=radEnd, z=ctrX, w=ctrY
	uniform float2 cRot; // x=sinRot, y=cosRot

	// Values to interpret the Elevations
	uniform float cAltMin;
	uniform float cAltSpan;

	// Values to Draw Contour Lines
	uniform float cContourWidth;
	uniform float cInvContourSpacing;
	uniform float cContourAlpha;

float smoothstep(float a, float b, float x) {
        float t = clamp((x - a) / (b - a), 0.0, 1.0);
        return t * t * (3.0 - 2.0 * t);
    }
float smoothstepFAST(float min, float max, float val) {
	return (val <= min) ? 0.0 : (val >= max) ? 1.0 : ((val - min) / (max - min));
}

float3 getElev(float2 fc)
{
	return sample(elev_map, fc).xyz;
}

float4 main(float2 cf) 
{
	bool UseRadius = (cScaleX > 0.0);
	bool ShowAlerts = (cShowAlerts > 0.0);
    bool IsColored = (cShadingOn > 0.0); // true; // Toggle Colored Mode below
    bool IsReliefMode = IsColored; // true; // RRRRRRRRRRRRRRRR true;
	bool ShowContours = IsColored; // true;
	bool OnlyShowAlerts = !IsColored && !IsReliefMode;

	if (OnlyShowAlerts && !ShowAlerts)
		discard; // This shader is entirely off!

	float2 fc;
	float3 elevNorm;
	float fwidthN = 0.0;
	const float MinUV = 2.0; // 2 pixel margin around the tile Elevation image.  Rendered Terrain Tiles are only 124 pixels dim.

	if (IsReliefMode || ShowAlerts)
	{
		const float UVIncr = 1.0; // / 128.0;
		const float InvUVIncr = 1.0; //128.0;

		float fcxi = (cf.x * InvUVIncr);
		float fcyi = (cf.y * InvUVIncr);
		float fcxi0 = floor(fcxi);
		float fcyi0 = floor(fcyi);

		// These are 'lerps'.
		float lpX = fcxi - fcxi0;
		float lpY = fcyi - fcyi0;
		float iLpX = 1.0 - lpX;
		float iLpY = 1.0 - lpY;

		float fcx0 = fcxi0 * UVIncr;
		float fcy0 = fcyi0 * UVIncr;
		fc = (float2(MinUV + fcx0, MinUV + fcy0));
		float3 el00 = getElev(fc);
		fc.x += UVIncr;
		float3 el10 = getElev(fc);
		fc.y += UVIncr;
		float3 el11 = getElev(fc);
		fc.x -= UVIncr;
		float3 el01 = getElev(fc);

		elevNorm = (el00 * iLpX * iLpY) + (el10 * lpX * iLpY) + (el01 * iLpX * lpY) + (el11 * lpX * lpY);

		if (ShowContours)
		{
			float v00 = (el00.z + el00.y);
			float v01 = (el01.z + el01.y);
			float v10 = (el10.z + el10.y);
			float v11 = (el11.z + el11.y);

			const float dlerp = 1.0;
			const float iDlerp = 1.0 - dlerp;
			float dd = iDlerp * abs(v00 - v11);
			float adx = (dlerp * abs(v00 - v10)) + dd;
			float ady = (dlerp * abs(v00 - v01)) + dd;
	
			fwidthN = adx + ady; //((el00.z + el00.y) - (el11.z + el11.y));
		}
	}
	else
	{
		fwidthN = 9999;
		fc = (float2(MinUV, MinUV) + cf);
		elevNorm = sample(elev_map, fc).xyz; 
	}

	float elevChans = elevNorm.z + elevNorm.y; // Range 0..2
	float elevFt = (cAltMin + (elevChans * cAltSpan));
	float elevFtp2000 = elevFt + 2000.0;
    float alertElev = (ShowAlerts) ? (elevFt - cOwnshipAltitudeFt) : -99999.0;

	if (OnlyShowAlerts)
	{
        if (alertElev < cAltThreshWarn)
            discard;
	}

    const float BaseBright = 0.83;
	const float InvBaseBright = 1.0 / BaseBright; // 1.20482; // inverse 0.83.   1.42857; // inverse of 0.7, which is the brightness for level (non-sloped) areas.

    float4 color;
	float bVal = (IsReliefMode) ? elevNorm.x : BaseBright; // NOTE: .a for Droid
	float radFactor = 1.0;
	float alertFactor = 0.0;

	if (UseRadius) // RADIUS ===================================================================================================
	{
		bool HasRotation = (cRot.x != 0.0);
		float cfx = cf.x * cScaleX; // Scaled X offset
		float cfy = cf.y * cScaleY; // Scaled Y offset
		float radOfsX;
		float radOfsY;

		if (HasRotation)
		{	// Calc Rotation impact - more math
			float cfRotX = (cfx * cRot.y) - (cfy * cRot.x); // (cfx * cos) - (cfy * sin)
			float cfRotY = (cfx * cRot.x) + (cfy * cRot.y); // (cfx * sin) + (cfy * cos)
			radOfsX = cCtrX + cfRotX - cRad.z;
			radOfsY = cCtrY + cfRotY - cRad.w;
		}
		else
		{	// No Rotation logic - cheaper
			radOfsX = cCtrX + cfx - cRad.z;
			radOfsY = cCtrY + cfy - cRad.w;
		}
	
		// Now Determine if it's inside the Radius
		float distOffset2 = (radOfsX * radOfsX) + (radOfsY * radOfsY);
		if (distOffset2 > cRad.x)
		{
			radFactor = 1.0 - smoothstep(distOffset2, cRad.x, cRad.y);
		}
	}

	if (OnlyShowAlerts)
	{	// Outside of Alert Radius, nothing to render
        if (radFactor <= 0.2)
            discard;
	}


	if (IsColored)
	{
		const float invPaletteSize = 0.015625; // 1 / 64
		const float PaletteOffset = 0.0078125; // 1 / 128

		float palettePixel = 64.0 * floor(elevFtp2000 * 0.001); // rounds down to nearest 1000.
		float paletteU = PaletteOffset + (palettePixel * invPaletteSize);
		vec2 paletteUV = vec2(paletteU, 0.0);

		color = sample(vfr_map, paletteUV).rgba; // abgr; // argb; // rgba;  // texture2D(sEnvMap, paletteUV).rgba;
	}
	else
	{
		color = float4(bVal, bVal, bVal, 1.0);
	}

	float boost = 0.0;
	float brightness = InvBaseBright * bVal;

	if (IsReliefMode)
	{
		color.rgb *= (0.9 * brightness);
		boost = 0.2 * (brightness - BaseBright);
		color.rgb += float3(boost, boost, boost);
	}

	// Now allow Alerts to override
	if (ShowAlerts && alertElev > cAltThreshWarn && radFactor > 0.1)
	{
		boost *= 3.0;
		float warnThresh2 = cAltThreshWarn + 50.0;  // RRRRRE: should be const
		bool isYellow = (alertElev < cAltThreshDanger);
		float green = (isYellow) ? (0.777 * brightness) : boost;
		float blue = (isYellow) ? (1.7 * boost) : boost;

		float alphaFactor = (alertElev < warnThresh2) ? 0.5 + (0.5 * smoothstep(cAltThreshWarn, warnThresh2, alertElev)) : 1.0;
		float alpha = (cAlpha * alphaFactor * radFactor);
		float invAlpha = 1.0 - alpha;
		color.rgb = (color.rgb * invAlpha) + (alpha * float3(brightness, green, blue));  // BLEND
	}

	if (ShowContours)
	{
		float cl = elevFt * cInvContourSpacing;
		float cl0 = floor(cl);
		float cr = cl - cl0; // same as 'fract'
		float df = 0.0003 * cAltSpan * cContourWidth * abs(fwidthN);
		//df = pow(df, 0.7);

		float c = 1.0 - smoothstep(df * 1.0, df * 2.0, cr);
		float showC = (elevFt > 400.0) ? 1.0 : 0.0;
		color.rgb += (showC * c * cContourAlpha);
			
		//if (cr < (0.05 * pow(1 - bVal, 0.1))) // && bVal < 0.9)
		//	color = float4(0.0, 0.0, 0.0, 1.0);
	}

	color.rgb *= cDarken; // Darken the entire result
	color.a = 1.0;
	return color;
}
";
        #endregion // Shader

        #region Shader Defines

        /// <summary>
        /// Cache of define strings for each render mode value from 0 to 7, filled on the first use
        /// of each mode.
        /// </summary>
        private static string[] s_PixelShaderDefines = new string[8];

        public int CurrentLOD;
        public TerrainRenderingConfig RenderConfig;

        public string CurrentPixelShaderDefines { get; private set; } = "";

        #region Settings & TerrainRenderingConfig
        public class TerrainRenderingConfig
        {
            /// <summary>
            /// Bit flags: 1 is alerts, 2 is VFR coloring and 4 is relief; e.g. ReliefAlerts is 4 |
            /// 1.
            /// </summary>
            [Flags]
            public enum _RenderMode : byte
            {
                _None = 0,          // Shut OFF

                Alerts = 0x01,      // Alerts only, no Terrain image/dull white
                VFR = 0x02,         // VFR image only, no Alerts, no Relief Shading
                VFRAlerts = 0x03,   // VFR + Alerts only.  No Relief Shading

                Relief = 0x04,     // Non-colored with Shading, Floor is white
                ReliefAlerts = 0x05, // Non-Colored with Shading & Alerts
                ReliefVFR = 0x06,       // VFR Terrain image over Relief
                ReliefVFRAlerts = 0x07, // VFR Terrain image, Relief, and Alerts
            }

            public uint FrameOfLastRenderModeChange;
            public _RenderMode RenderMode = _RenderMode.ReliefVFRAlerts;
            public bool IsAlertsShown = true;
            public bool IsColored = true;
            public bool IsReliefShown = true;
        }
        #endregion // Settings & TerrainRenderingConfig

        /// <summary>
        /// RenderMode determines the effects we'll draw.  Over white, VFR, Relief or VFR over relief - and Alerts vs. no-alerts
        /// </summary>
        public TerrainRenderingConfig._RenderMode RenderMode { get; private set; }

        public uint FrameOfLastRenderModeChange{ get; private set; }

        public void MarkDirty(string reason)
        {
        }

        /// <summary>
        /// Enables the layer for any nonzero mode, refreshes the cached defines and RenderMode, and
        /// marks the tile array for reconfiguration.
        /// </summary>
        public void ConfigureRenderMode()
        {
            this.Enabled = (byte)this.RenderConfig.RenderMode != 0;
            this._SetBGColor();

            this.CurrentPixelShaderDefines = this._GetPixelShaderDefines();

            this.MarkTileArrayDirty("RenderModeChanged");
            this.MarkDirty("RenderModeChanged");
        }

        /// <summary>
        /// The string is built from the IsAlertsShown, IsColored and IsReliefShown flags and stored
        /// under the mode's byte value, so later calls with the same mode return the first string
        /// built for it. The call also copies the mode and its frame number into this layer.
        /// </summary>
        private string _GetPixelShaderDefines()
        {
            var mode = RenderConfig.RenderMode;
            int key = (byte)mode;
            var value = Terrain2D.s_PixelShaderDefines[key];

            if (null == value)
            {
                var sb = new System.Text.StringBuilder();
                if (RenderConfig.IsAlertsShown)
                {
                    sb.Append("ALERTS");
                }

                if (RenderConfig.IsColored)
                {
                    sb.Append(sb.Length > 0 ? " COLORED" : "COLORED");
                }

                if (RenderConfig.IsReliefShown)
                {
                    sb.Append(sb.Length > 0 ? " RELIEF" : "RELIEF");
                }

                value = sb.ToString();
                Terrain2D.s_PixelShaderDefines[key] = value;
            }

            this.RenderMode = mode;
            this.FrameOfLastRenderModeChange = this.RenderConfig.FrameOfLastRenderModeChange;

            return value;
        }
        #endregion // Shader Defines

        #region Instance Access
        public static int LastScale = 100000;

        /// <summary>
        /// Every constructed layer is added here and never removed; SetResolutionFactors marks each
        /// one dirty.
        /// </summary>
        public static List<Terrain2D> s_Instances = new List<Terrain2D>();

        /// <summary>
        /// Returns the first instance of relief, or null if none exist.
        /// </summary>
        public static Terrain2D FirstInstance
        {
            get
            {
                if (s_Instances.Count <= 0)
                {
                    return null;
                }

                return s_Instances[0];
            }
        }
        #endregion // Instance Access

        public bool CanInvertColors { get { return false; } }
        public bool AreColorsInverted { get { return false; } }

        public void InvertColors()
        {
        }

        /// <summary>
        /// Gets a value indicating if this is a valid MapLayer
        /// </summary>
        public bool IsActive { get { return true; } }

        #region Opacity
        int IHasOpacity.Opacity => Terrain2D.Opacity;

        /// <summary>
        /// Gets the current Opacity value for the draws.
        /// </summary>
        public static int Opacity
        {
            // A percentage from the settings, kept separately for night and day; the setter writes
            // whichever of the two is active.
            get => CurrentState.IsNightMode
                ? CurrentState.Settings.MapTerrainOpacity_Night
                : CurrentState.Settings.MapTerrainOpacity;

            set
            {
                if (CurrentState.IsNightMode)
                {
                    CurrentState.Settings.MapTerrainOpacity_Night = value;
                }
                else
                {
                    CurrentState.Settings.MapTerrainOpacity = value;
                }
            }
        }

        /// <summary>
        /// Returns the Name of this Property - the name of the Control/Ordinal.
        /// </summary>
        /// <returns></returns>
        public string GetCaption()
        {
            return "Terrain Opacity";
        }

        /// <summary>
        /// Gets the minimum value the Property can hold.
        /// </summary>
        public int MinOpacity { get { return 20; } }

        /// <summary>
        /// Gets the maximum value the Property can hold.
        /// </summary>
        public int MaxOpacity { get { return 80; } }

        /// <summary>
        /// Sets the Opacity and notify listeners the opacity was set.
        /// </summary>
        /// <param name="opacity"></param>
        public void SetOpacity(int opacity)
        {
            // Stores the value, marks the map changed and then raises OpacityChanged; handler
            // exceptions are logged instead of reaching the caller.
            Opacity = opacity;
            CurrentState.AviationMap.SetMapChanged("TerrainOpacityChanged");
            try
            {
                OpacityChanged?.Invoke(this, opacity);
            }
            catch (Exception x)
            {
                Log.Error("SetOpacity() - exception on Event handling: {0}", x);
            }
        }

        /// <summary>
        /// This method is called when the OpacityForm is closed to allow the layer to update its graphics (or other state).
        /// </summary>
        public void OnOpacityFormClosed()
        {
            // Clamps the stored value into 20..100.
            Opacity = MathUtil.Clamp(Opacity, 20, 100);
        }

        /// <summary>
        /// Occurs when the Opacity is changed (SetOpacity is called).
        /// </summary>
        public static event Action<Terrain2D, int> OpacityChanged;
        #endregion // Opacity

        #region Elevations
        public static lorriRo.Elevations.ElevationMap[] ElevationMaps = new lorriRo.Elevations.ElevationMap[3];
        public static lorriRo.Elevations.ElevationMap ElevationMap;

        /// <summary>
        /// Gets or sets a value indicating whether the elevations mapping capability has been initialized.
        /// </summary>
        private static bool s_HasInitialized = false;

        public static short MinTerrainElevation = short.MaxValue;

        /// <summary>
        /// Reinitializes only while ElevationMap is still null: it resets the service's maps and
        /// clears the once flag so that Initialize tries again.
        /// </summary>
        public static void ReInitialize()
        {
            if (ElevationMap == null)
            {
                ElevationService.Instance.ResetMaps();
                s_HasInitialized = false;
                Initialize();
            }
        }

        /// <summary>
        /// Runs once. If map 0 is unavailable it returns with the flag already set, so only
        /// ReInitialize can retry; otherwise maps 0 to 2 are cached.
        /// </summary>
        public static void Initialize()
        {
            if (!s_HasInitialized)
            {
                s_HasInitialized = true;
                if (ElevationMap == null)
                {
                    ElevationMap = ElevationService.Instance.GetOrCreateMap(0, false);

                    if (ElevationMap == null)
                    {
                        return;
                    }

                    for (int i = 0; i < 3; ++i)
                    {
                        ElevationMaps[i] = ElevationService.Instance.GetOrCreateMap(i, false);
                    }
                }
            }
        }

        /// <summary>
        /// These elevation accessors read ElevationMap, which stays null until Initialize succeeds.
        /// </summary>
        public static Altitude GetElevation(Coordinate loc)
        {
            return ElevationMap.GetElevation_NoLock(loc);
        }

        public static Altitude GetElevation_16(Coordinate loc)
        {
            return ElevationMap.GetElevation_NoLock_16(loc);
        }

        public static Altitude GetInterpolatedElevation(Coordinate loc)
        {
            return ElevationMap.GetInterpolatedElevation(loc);
        }
        #endregion // Elevations

        #region Reload

        public static float YScale { get { return 1.0f; } }

        /// <summary>
        /// Grid spacing in degrees of latitude.
        /// </summary>
        public static float LtGridSpacingDeg = 5f;

        /// <summary>
        /// Grid spacing in degrees of longitude.
        /// </summary>
        public static float LgGridSpacingDeg = 5f;

        /// <summary>
        /// The distance the entire tile array spans.
        /// </summary>
        public Distance ApproxSpanDistance
        {
            // Width in tiles times one tile's approximate length.
            get
            {
                return Distance.FromFeet(this.ArraySize.Width * this.ApproxTileDistance.Feet);
            }
        }

        public void _OnConstruct()
        {
            this._OnArraySizeChanged();
        }

        /// <summary>
        /// Applies NewArraySize and recomputes the values derived from it. BaseTileSize is 124
        /// &lt;&lt; 13 = 1015808 base units, and ApproxTileDistance divides that, shifted left by
        /// CurrentLOD, by 5.3929 base units per foot: about 188360 ft at LOD 0, doubling with each
        /// LOD.
        /// </summary>
        private void _OnArraySizeChanged()
        {
            this.ArraySize = this.NewArraySize;

            if (this.Tiles != null)
            {
                // An existing array is flagged, so GetCenterTile returns null and _UpdateContent
                // reconfigures it.
                this.Tiles.IsSizeDirty = true;
            }

            this.GridDim = new System.Drawing.Size(this.ArraySize.Width * Terrain2D.Tile.BaseGridDim,
                                                   this.ArraySize.Height * Terrain2D.Tile.BaseGridDim);

            this.BaseTileSize = Coordinate1.FromBaseUnits(Tile.BaseGridDim << 13);
            this.ApproxTileDistance = Distance.FromFeet((this.BaseTileSize.BaseUnits << this.CurrentLOD) / 5.392919218525256);

            // Diagonal length in tiles; e.g. a 5 × 5 array gives about 7.07.
            double diagonalTiles = Math.Sqrt(this.ArraySize.Width * this.ArraySize.Width + this.ArraySize.Height * this.ArraySize.Height);
            this.ArrayDiagonalDist = Distance.FromFeet(diagonalTiles * this.ApproxTileDistance.Feet);
            this.MaxArrayDim = MathUtil.Max(this.ArraySize.Height, this.ArraySize.Width);
        }

        public int LastTicks;
        public int LastMaxDim;

        #region Performance optimization for when the map isn't changed
        protected bool _enableReliefFiltering;
        public static bool? ForcedReliefFiltering = null;
        #endregion // Performance optimization for when the map isn't changed

        #endregion // Reload

        #region fields
        private Time _timeToUpdateContent;
        private int _updateCount;
        private bool _wasBuildSkipped;
        private bool _wasLastBuildComplete;
        private Time _timeForNextTilesUpdate;
        private int _lastMapScale;

        /// <summary>
        /// Each tile draws 124 samples per side and stores 128, which leaves room for the 2 sample
        /// margin around them.
        /// </summary>
        public const int BaseGridDim = 124;
        public const int ElevArrayDim = 128;
        public const int BaseGridSampleStep = 1;
        public const int BaseSampleDim = 124;
        public const float GridMarginRatio = 0.96875f;

        public Coordinate1 BaseTileSize;
        public Distance ApproxTileDistance;
        public System.Drawing.Size GridDim;
        public Coordinate CenterLoc;
        public TileID CenterID;
        public Coordinate1 SampleSpacing;
        public Coordinate1 GridSpacing;

        /// <summary>
        /// 1966080 base units per degree of latitude and its reciprocal; longitude uses the same
        /// scale because lgScale is 1.
        /// </summary>
        public const float LtBaseUnitsPerDeg = 1.96608e+06f;
        public const float InvLtBaseUnitsPerDeg = 5.0862633e-07f;

        public float LgBaseUnitsPerDeg = 1.96608e+06f;
        public float InvLgBaseUnitsPerDeg = 5.0862633e-07f;

        public bool UsesNearArea = true;
        public float LastCamY = 10f;
        public object Lock = new object();
        private Coordinate _lastMapCenter = Coordinate.Null;
        private int _lastMapZoomLevel = int.MinValue;
        /// <summary>
        /// Current and requested grid sizes in tiles; _FindArraySize sets NewArraySize, and
        /// _OnArraySizeChanged copies it into ArraySize.
        /// </summary>
        public System.Drawing.Size ArraySize = new System.Drawing.Size(3, 3);
        public System.Drawing.Size NewArraySize = new System.Drawing.Size(3, 3);
        public float SafeElevation = 1000f;
        public float DangerElevation = 2000f;
        private Coordinate _lastMoveLoc = Coordinate.Null;
        public Coordinate FocalCenter = Coordinate.Null;
        private int _lastLOD = -1;
        /// <summary>
        /// A map center outside this rectangle, whose corners are given in degrees, makes
        /// UpdateCameraLocation return false without moving tiles.
        /// </summary>
        private GeoRectangle _MaxScope = new GeoRectangle(Coordinate.FromDegrees(-30, -170, true), Coordinate.FromDegrees(70, -30, true));
        private bool _isTileArrayDirty = true;
        /// <summary>
        /// Starts above zero so that SelectLOD reads the base map's level of detail on its first
        /// call.
        /// </summary>
        private int _minLOD = 5;

        private Vector3 _lastCamLoc;
        private Vector3 _lastCamLook;
        private Time _earliestTimeToUpdateCamLoc;
        private bool _allowFastMove;
        private Time _latestTimeToSelectLOD;
        private float _lastSelectLODCamY;
        public SkiaSharp.SKSize CurrentSamplesPerDIP;
        private Coordinate1 _lastAreaMaxDim;
        private const float BaseMaxDipsPerSample = 2f;
        private const int BaseMaxSampleSpanAllowed = 1000000;

        /// <summary>
        /// Derived by SetResolutionFactors: dips per sample, its reciprocal and the reciprocal
        /// squared, which SelectLOD uses to bound the sample count by screen area.
        /// </summary>
        private static float s_MaxDipsPerSample = 2f;
        private static float s_InvMaxDipsPerSample = 0.5f;
        private static float s_InvMaxDipsPerSample2 = 0.25f;
        private static int s_MaxSamplesAllowed = 1000000;

        /// <summary>
        /// Written by Render every frame and read by every TileRenderable when it sets cAlpha.
        /// </summary>
        private static float s_HighlightsAlpha = 0.7f;
        private static float s_AlphaMax = 0.777f;
        private static float s_AlphaMin = 0.777f;
        /// <summary>
        /// Passed to the shader as cRot (sin, cos) and cRad (r², end of the fade, center x, center
        /// y); Render overwrites these initial values before any tile draws.
        /// </summary>
        private static float[] s_RotateData = new float[] { 0f, 1f };
        private static float[] s_RadiusData = new float[] { 160000f, 160400f, 800f, 480f };

        #region Array of Tiles, Now Double-Buffered
        public const int _InitArrayDim = 3;

        public int MaxArrayDim;
        public Distance ArrayDiagonalDist;

        /// <summary>
        /// Tiles is the array being built and shifted. PrevTiles, while IsRenderingPrevTiles is
        /// set, is the previous array, which keeps being drawn until the new one has shown its
        /// visible tiles.
        /// </summary>
        public TileArray Tiles;
        public TileArray PrevTiles;

        public bool IsRenderingPrevTiles;

        #endregion // Array of Tiles, Now Double-Buffered
        #endregion // fields

        #region CreateAndStart
        public static Terrain2D Create(AviationMap map)
        {   
            Terrain2D result = new Terrain2D(map);
            result._SetBGColor();
            return result;
        }

        private void _SetBGColor()
        {
        }

        /// <summary>
        /// 8192 base units per sample (1 &lt;&lt; 13), i.e. 240 samples per degree of latitude.
        /// </summary>
        public const int BaseSampleSizeBU = Tile.BaseGridSampleStep << 13;

        /// <summary>
        /// Creates a new instance of the Terrain2D layer for the given map.
        /// </summary>
        /// <param name="map"></param>
        private Terrain2D(AviationMap map)
            : base(Map.VectorLayer.Type.Terrain)
        {
            // _CreateAlertColors and _OnConstruct run before the elevation maps are initialized
            // and the center is loaded. ConfigureRenderMode runs last and marks the tile array
            // dirty, so the first Render configures it.
            this.IsGLEnabled = true;

            // Registered before setup finishes, so SetResolutionFactors reaches this instance from
            // here on.
            s_Instances.Add(this);

            this.RenderConfig = new TerrainRenderingConfig();

            this.UsesNearArea = false;

            if (CurrentState.Settings.ElevationHighlights.IsFlashing)
            {
                this.UpdateThrob();
            }

            s_ColorLevels = new uint[AltitudeLevelCount];

            this._CreateAlertColors();
            this._OnConstruct();

            Terrain2D.ReInitialize();

            this.Load(map.CenterLocation);
            this.SetColorLevels();

            this.ConfigureRenderMode();
        }

        private void TerrainHighlights_OnVerticalThresholdChanged()
        {
            this.SetColorLevels();
        }

        /// <summary>
        /// Disposes the current array's tiles and clears the renderable pool; PrevTiles is left as
        /// it is.
        /// </summary>
        public void Dispose()
        {
            if (this.Tiles != null)
            {
                this.Tiles.Dispose();
                this.Tiles = null;
                Terrain2D.TileRenderable.ClearCache();
            }
        }

        #endregion // CreateAndStart

        #region Tile Array Management
        public void SetCenter(Coordinate center)
        {
            this.CenterLoc = center;
        }

        /// <summary>
        /// Picks the coarsest LOD needed to keep the visible area's samples within the screen
        /// budget, and updates the array size for it. A change of the area's larger side under 1/32
        /// returns the current LOD. With the same camY and an array not marked dirty, a new choice
        /// is applied at most once every 1200 ms.
        /// </summary>
        protected int SelectLOD(float camY, Coordinate areaSize)
        {
            // _minLOD starts at 5. The first call replaces it with map 0's level of detail, and
            // once that value is 0 this block no longer runs.
            if (_minLOD > 0)
            {
                lorriRo.Elevations.ElevationMap elevMap = ElevationService.Instance.GetOrCreateMap(0, false);
                _minLOD = elevMap.LevelOfDetail;
                if (this.CurrentLOD < _minLOD)
                {
                    this.CurrentLOD = _minLOD;
                }
            }

            Coordinate1 areaMaxDim = Coordinate1.FromBaseUnits(Math.Max(areaSize.Latitude.BaseUnits, areaSize.Longitude.BaseUnits));
            int dimChange = Math.Abs(areaMaxDim.BaseUnits - _lastAreaMaxDim.BaseUnits);
            // E.g. an area side of 3200000 base units ignores changes smaller than 100000.
            int minDimChange = Math.Abs(areaMaxDim.BaseUnits >> 5);
            if (dimChange < minDimChange)
            {
                return this.CurrentLOD;
            }

            int lod = _minLOD;
            // Samples are 8192 base units apart (>> 13), and each LOD step halves both sample
            // counts and quarters the total. E.g. on a 1280 × 800 dip screen at 2 dips per sample
            // the budget is 1024000 × 0.25 = 256000, so a 960 × 1440 sample area (4° by 6°) needs
            // LOD 2, which leaves 86400 samples.
            int samplesLt = areaSize.Latitude.BaseUnits >> 13;
            int samplesLg = areaSize.Longitude.BaseUnits >> 13;
            long sampleCount = (long)samplesLt * (long)samplesLg;
            SkiaSharp.SKSizeI screenDips = Constants.ScreenMetrics.ScreenSizeDips;
            float invDipsPerSample2 = s_InvMaxDipsPerSample2;
            long maxSamples = (long)(screenDips.Width * screenDips.Height * invDipsPerSample2);
            if (maxSamples > s_MaxSamplesAllowed)
            {
                maxSamples = s_MaxSamplesAllowed;
            }

            // Stops at LOD 5 even if the budget is still exceeded.
            while (sampleCount > maxSamples && lod < 5)
            {
                lod++;
                sampleCount >>= 2;
                samplesLt >>= 1;
                samplesLg >>= 1;
            }

            LastScale = AviationMap.Instance.Scale;

            if (camY == _lastSelectLODCamY && !_isTileArrayDirty && Time.ApplicationTime < _latestTimeToSelectLOD)
            {
                return this.CurrentLOD;
            }

            _lastSelectLODCamY = camY;
            _latestTimeToSelectLOD = Time.ApplicationTime + Time.FromMilliseconds(1200);

            if (lod != this.CurrentLOD)
            {
                _lastAreaMaxDim = areaMaxDim;
                this.CurrentLOD = lod;
                this.MarkTileArrayDirty("ChangedLOD");
            }

            // Samples per dip at the chosen LOD; e.g. 360 samples across 1280 dips is about 0.28.
            this.CurrentSamplesPerDIP = new SkiaSharp.SKSize((float)samplesLg / (float)screenDips.Width, (float)samplesLt / (float)screenDips.Height);
            this._FindArraySize(this.CurrentSamplesPerDIP);
            return lod;
        }

        /// <summary>
        /// Follows the map center. It returns false when there is no array, a pinch is in progress
        /// or the center is outside _MaxScope. If the center left the center tile's extended area
        /// or the LOD changed, the array is reloaded (on an LOD change or a jump beyond three array
        /// spans) or shifted tile by tile. Returns true when the LOD or the position changed.
        /// </summary>
        public bool UpdateCameraLocation()
        {
            this.FocalCenter = AviationMap.Instance.CenterLocation;
            if (this.Tiles == null || this.ArraySize.Width == 0)
            {
                return false;
            }

            if (AviationMap.Instance.IsPinchInProgress)
            {
                return false;
            }

            if (!_MaxScope.ContainsCoord(this.FocalCenter))
            {
                return false;
            }

            int prevLOD = _lastLOD;
            Coordinate areaSize = AviationMap.Instance._map.MapInfo.ExtendedGeoMbr.GetSize();
            int lod = this.SelectLOD(this.LastCamY, areaSize);
            bool changed = lod != prevLOD;

            Tile centerTile = this.GetCenterTile();
            if (centerTile == null)
            {
                // An array awaiting reallocation has no center tile yet; returning true asks the
                // caller to reconfigure it.
                return true;
            }

            Vector3 camLoc = new Vector3((float)this.FocalCenter.Longitude.Degrees, (float)AviationMap.Instance.Scale, (float)this.FocalCenter.Latitude.Degrees);
            Vector3 camLook = new Vector3((float)AviationMap.Instance.Rotation.InRadiansF(), 0f, 0f);

            bool needsMove = !centerTile.ExtGeoArea.ContainsCoord(this.FocalCenter) || lod != _lastLOD;
            // A repeated request for the same camera position within 250 ms of the last move is
            // ignored.
            if (needsMove && camLoc == _lastCamLoc && Time.ApplicationTime < _earliestTimeToUpdateCamLoc)
            {
                needsMove = false;
            }

            _lastCamLoc = camLoc;
            _lastCamLook = camLook;

            if (needsMove)
            {
                changed = true;
                _lastMoveLoc = this.FocalCenter;
                Distance distFromCenter = Utilities.Geo.FindDistance(centerTile.GeoArea.GetCenter(), this.FocalCenter, false);
                _allowFastMove = false;
                Distance reloadDistance = Distance.FromFeet(this.ApproxSpanDistance.Feet * 3);

                // Load only records the center and marks the array dirty; the rebuild itself
                // happens in _ConfigureTileArray.
                if (lod != _lastLOD || distFromCenter > reloadDistance)
                {
                    AviationMap.Instance.SetFastAutoRefresh(1000);
                    this.Load(this.FocalCenter);
                    _lastLOD = lod;
                    _lastMoveLoc = this.FocalCenter;
                    _earliestTimeToUpdateCamLoc = Time.ApplicationTime + Time.FromMilliseconds(250);
                }
                else
                {
                    if (AviationMap.Instance.FastAutoRefreshExpiration.Milliseconds > 0)
                    {
                        AviationMap.Instance.SetFastAutoRefresh(700);
                    }
                    else
                    {
                        AviationMap.Instance.SetFastAutoRefresh(400);
                    }

                    // Each step can shift by one column and one row, and at most MaxArrayDim steps
                    // run, until the center tile contains the focal point.
                    int moveCount = 0;
                    while (moveCount++ < this.MaxArrayDim)
                    {
                        if (this.FocalCenter.Longitude.BaseUnits > centerTile.MaxCoord.Longitude.BaseUnits)
                        {
                            this.Tiles.MoveEast();
                        }
                        else if (this.FocalCenter.Longitude.BaseUnits < centerTile.MinCoord.Longitude.BaseUnits)
                        {
                            this.Tiles.MoveWest();
                        }

                        if (this.FocalCenter.Latitude.BaseUnits > centerTile.MaxCoord.Latitude.BaseUnits)
                        {
                            this.Tiles.MoveNorth();
                        }
                        else if (this.FocalCenter.Latitude.BaseUnits < centerTile.MinCoord.Latitude.BaseUnits)
                        {
                            this.Tiles.MoveSouth();
                        }

                        centerTile = this.GetCenterTile();
                        if (centerTile != null && centerTile.GeoArea.ContainsCoord(this.FocalCenter))
                        {
                            break;
                        }
                    }
                }

                // After shifting, every tile is relabeled with the chosen LOD.
                this.Tiles.SetLODs(lod);
                _lastLOD = lod;
                _earliestTimeToUpdateCamLoc = Time.ApplicationTime + Time.FromMilliseconds(250);
            }

            return changed;
        }

        /// <summary>
        /// Middle element of an odd-sized grid, e.g. index (2, 2) of a 5 × 5 array; null while the
        /// array is missing or awaiting reallocation.
        /// </summary>
        public Tile GetCenterTile()
        {
            if (this.Tiles == null || this.Tiles.IsSizeDirty)
            {
                return null;
            }

            System.Drawing.Point center = new System.Drawing.Point(this.ArraySize.Width / 2, this.ArraySize.Height / 2);
            try
            {
                return this.Tiles.Columns[center.X].Tiles[center.Y];
            }
            catch (Exception x)
            {
                Log.CodingError("GetCenterTile() - exception: {0}", x.Message);
                return null;
            }
        }

        /// <summary>
        /// Sets the center and marks the array dirty. Safe and danger elevations are set 2000 and
        /// 3000 ft above either a preset MinTerrainElevation, which this call consumes, or the
        /// ground at the center.
        /// </summary>
        public void Load(Coordinate ctrLoc)
        {
            this.SetCenter(ctrLoc);
            this.MarkTileArrayDirty("Load");

            Altitude minElev;
            if (MinTerrainElevation != short.MaxValue)
            {
                minElev = Altitude.FromFeet(MinTerrainElevation);
            }
            else
            {
                minElev = ElevationService.Instance.GetElevation(0, false, ctrLoc);
            }

            MinTerrainElevation = short.MaxValue;
            this.SafeElevation = minElev.Feet + 2000f;
            this.DangerElevation = minElev.Feet + 3000f;
        }

        /// <summary>
        /// Scales the sampling density: a resolution factor of 2 halves dips per sample from 2 to
        /// 1, which quadruples the sample budget per screen area. Dips per sample is held at no
        /// less than 0.77, so a factor of 4 gives 0.77 instead of 0.5. Every layer is marked dirty
        /// so its LOD gets selected again.
        /// </summary>
        public static void SetResolutionFactors(float sampleResolutionFactor, float maxSamplesFactor)
        {
            sampleResolutionFactor = MathUtil.Clamp(sampleResolutionFactor, 0.25f, 4f);
            maxSamplesFactor = MathUtil.Clamp(maxSamplesFactor, 0.1f, 10f);

            s_MaxDipsPerSample = BaseMaxDipsPerSample / sampleResolutionFactor;
            if (s_MaxDipsPerSample < 0.77f)
            {
                s_MaxDipsPerSample = 0.77f;
            }

            s_InvMaxDipsPerSample = 1f / s_MaxDipsPerSample;
            s_InvMaxDipsPerSample2 = s_InvMaxDipsPerSample * s_InvMaxDipsPerSample;
            s_MaxSamplesAllowed = (int)(maxSamplesFactor * BaseMaxSampleSpanAllowed);

            foreach (Terrain2D terrain in s_Instances)
            {
                terrain.MarkTileArrayDirty("ResolutionFactorsChanged");
            }
        }

        /// <summary>
        /// Counts the tiles needed to cover the screen plus a margin, rounded to an odd number: n =
        /// 1 + samples / 124, then n / 2 × 2 + 3. E.g. 360 samples give n = 3 and 5 columns, and
        /// 240 samples give n = 2 and 5 rows. The odd count lets a single tile sit at the center.
        /// </summary>
        private void _FindArraySize(SkiaSharp.SKSize samplesPerDip)
        {
            ScreenMetrics metrics = Constants.ScreenMetrics;

            int samplesX = (int)(metrics.ScreenSizeDips.Width * samplesPerDip.Width);
            int columns = 1 + samplesX / BaseGridDim;
            columns = columns / 2 * 2 + 3;

            int samplesY = (int)(metrics.ScreenSizeDips.Height * samplesPerDip.Height);
            int rows = 1 + samplesY / BaseGridDim;
            rows = rows / 2 * 2 + 3;

            System.Drawing.Size newSize = new System.Drawing.Size(columns, rows);
            if (newSize != this.ArraySize)
            {
                this.NewArraySize = newSize;
                this.MarkTileArrayDirty("ArraySizeChanged");
            }
        }

        /// <summary>
        /// Zeroing the timers makes the next Render and the next UpdateCameraLocation act at once.
        /// </summary>
        public void MarkTileArrayDirty(string reason)
        {
            _isTileArrayDirty = true;
            _timeForNextTilesUpdate = Time.Zero;
            _earliestTimeToUpdateCamLoc = Time.Zero;
        }

        /// <summary>
        /// Positions the array for the current focal center and LOD. It selects the LOD, applies
        /// any pending size, snaps the center to the sample grid, and computes CenterID and the
        /// south-west tile. If the current array has already shown tiles it swaps the two arrays,
        /// then resets or creates Tiles.
        /// </summary>
        private bool _ConfigureTileArray()
        {
            if (this.FocalCenter.IsNull)
            {
                return false;
            }

            Coordinate areaSize = AviationMap.Instance._map.MapInfo.ExtendedGeoMbr.GetSize();
            this.CurrentLOD = this.SelectLOD(this.LastCamY, areaSize);

            if (this.ArraySize != this.NewArraySize)
            {
                this._OnArraySizeChanged();
            }

            System.Drawing.Size halfSize = new System.Drawing.Size(this.ArraySize.Width / 2, this.ArraySize.Height / 2);
            Coordinate center = this.FocalCenter;

            _timeForNextTilesUpdate = Time.Zero;
            _isTileArrayDirty = false;

            int sampleShift = 13;
            // Shifting right and then left by 13 clears the low bits, snapping down to a sample
            // boundary; the shift is arithmetic, so negative values round toward minus infinity.
            center.Latitude.BaseUnits = center.Latitude.BaseUnits >> sampleShift << sampleShift;
            center.Longitude.BaseUnits = center.Longitude.BaseUnits >> sampleShift << sampleShift;

            int ltOffset = center.Latitude.BaseUnits - GeoRectangle.FullBoundingArea.MinCoordinate.Latitude.BaseUnits;
            int lgOffset = center.Longitude.BaseUnits - GeoRectangle.FullBoundingArea.MinCoordinate.Longitude.BaseUnits;
            ushort ltIndex = (ushort)(ltOffset >> sampleShift);
            ushort lgIndex = (ushort)(lgOffset >> sampleShift);

            TileID id = new TileID(this.CurrentLOD, ltIndex, lgIndex);
            // CenterID is offset by half a tile so that its tile is centered on the snapped point,
            // and the south-west ID lies halfSize tiles further away. E.g. a 5 × 5 array at LOD 2
            // (SampleDim 496) starts 248 + 2 × 496 = 1240 samples south and west of the center.
            int halfDim = id.SampleDim >> 1;
            id.LtIndex = (ushort)(id.LtIndex - halfDim);
            id.LgIndex = (ushort)(id.LgIndex - halfDim);
            this.CenterID = id;

            id.LtIndex = (ushort)(this.CenterID.LtIndex - halfSize.Height * id.SampleDim);
            id.LgIndex = (ushort)(this.CenterID.LgIndex - halfSize.Width * id.SampleDim);

            this.CenterLoc = this.CenterID.MinCoord;
            this.SampleSpacing = Coordinate1.FromBaseUnits(BaseSampleSizeBU << this.CurrentLOD);
            int lodScale = 1 << this.CurrentLOD;
            // GridSpacing is SampleSpacing divided back by 2^LOD, so it equals BaseSampleSizeBU at
            // every LOD.
            this.GridSpacing = Coordinate1.FromBaseUnits(this.SampleSpacing.BaseUnits / lodScale);

            LtGridSpacingDeg = this.GridSpacing.BaseUnits / LtBaseUnitsPerDeg;
            float lgScale = 1f;
            LgGridSpacingDeg = LtGridSpacingDeg * lgScale;
            this.LgBaseUnitsPerDeg = LtBaseUnitsPerDeg / lgScale;
            this.InvLgBaseUnitsPerDeg = 1f / this.LgBaseUnitsPerDeg;

            // Once the current array has shown its visible tiles it becomes PrevTiles and keeps
            // being drawn, while the other array, or a new one, is reset for the new position.
            if (!this.IsRenderingPrevTiles)
            {
                if (this.Tiles?.HasShownVisibleTiles ?? false)
                {
                    this._SwapTileArrays();
                    bool hasPrevTiles = this.PrevTiles != null;
                    if (hasPrevTiles != this.IsRenderingPrevTiles)
                    {
                        this.IsRenderingPrevTiles = hasPrevTiles;
                    }
                }
            }

            if (this.Tiles != null)
            {
                this.IsDirty = true;
                this.Tiles.Reset(id, this.ArraySize, this.CurrentLOD);
            }
            else
            {
                this.Tiles = new TileArray(this, id, this.ArraySize, this.CurrentLOD);
            }

            _lastLOD = this.CurrentLOD;
            return true;
        }

        /// <summary>
        /// Exchanges the two arrays. The incoming array is flagged for reallocation if its size
        /// differs from the outgoing one or the outgoing one was itself awaiting reallocation.
        /// </summary>
        private void _SwapTileArrays()
        {
            TileArray prevTiles = this.PrevTiles;
            this.PrevTiles = this.Tiles;
            this.Tiles = prevTiles;

            if (this.Tiles != null)
            {
                if (this.Tiles.Size != this.PrevTiles.Size || this.PrevTiles.IsSizeDirty)
                {
                    this.Tiles.IsSizeDirty = true;
                }
            }
        }
        #endregion // Tile Array Management

        #region Throbbing Event Handling
        private ThrobbingService.Listener _throb;

        private float _alertAlpha;

        private static Time s_LastThrobUpdateTime;

        /// <summary>
        /// Alpha ranges per highlight mode: Throb uses 0.42 to 0.69, Flash uses 0.1 to 0.9, and any
        /// other mode a fixed 0.777.
        /// </summary>
        private void UpdateThrob()
        {
            s_HighlightsAlpha = UpdateThrob(ref _throb, (mode) =>
            {
                switch (mode)
                {
                    case ElevationHighlightsLayer.HighlightMode.Throb:
                        return (0.42f, 0.69f);

                    case ElevationHighlightsLayer.HighlightMode.Flash:
                        return (0.1f, 0.9f);

                    default:
                        return (0.777f, 0.777f);
                }
            });
        }

        /// <summary>
        /// Creates the shared throbbing service on first use, with 350 ms ramps and 650 ms pauses.
        /// It makes a new listener when none exists or the highlight mode changed, advances the
        /// service by the time since the previous call, and returns the listener's value.
        /// </summary>
        public static float UpdateThrob(ref ThrobbingService.Listener throbListener, Func<ElevationHighlightsLayer.HighlightMode, (float min, float max)> getAlphas)
        {
            if (Throbbing == null)
            {
                Throbbing = ThrobbingService.CreateAndStart(null, "TerrainAlerts",
                    transitionTime: Time.FromMilliseconds(350),
                    pauseTime: Time.FromMilliseconds(650));
            }

            ElevationHighlightsLayer.HighlightMode mode = CurrentState.Settings.ElevationHighlights.Mode;
            if (null == throbListener || mode != _displayMode)
            {
                var (min, max) = getAlphas(mode);
                throbListener = Throbbing.CreateListener(min, max);
                _displayMode = mode;
            }

            var time = Time.ApplicationTime;
            Time dt = time - s_LastThrobUpdateTime;

            Throbbing.Update(dt.ToSecondsF());
            s_LastThrobUpdateTime = time;

            return throbListener.Update();
        }

        /// <summary>
        /// Service that provides the alpha used to throb (or flash) the elevation alerts.
        /// </summary>
        internal static ThrobbingService Throbbing;
        /// <summary>
        /// Mode of the last listener created; shared by every caller of UpdateThrob.
        /// </summary>
        private static ElevationHighlightsLayer.HighlightMode _displayMode = ElevationHighlightsLayer.HighlightMode.Throb;

        #endregion // Throbbing Event Handling

        #region Create and Recycle Colors

        /// <summary>
        /// Four thresholds in feet that pair by index with the four palette colors.
        /// </summary>
        private void _CreateAlertColors()
        {
            s_AltitudeThresholds = new int[]  // Altitudes are in FEET
            {
                0,
                1500,
                2500,
                99999999
            };

            s_ColorPalette = new uint[]  // 4 values
            {
                _Color(0, 0, 0, 0),  // Transparent
                _Color(0, 255, 0), // Green

                _Color(255, 255, 0), // Yellow

                _Color(255, 0, 0), // Red
            };
        }

        #endregion // Create and Recycle Colors

        public Altitude AltitudeOffsetFromBaseline { get; private set; }

        public Vector2 AltitudeUVShift { get; private set; }

        public void SetColorLevels()
        {
        }

        private Altitude _altitudeBaseline = Altitude.Zero;

        /// <summary>
        /// Packs the color as 0xAARRGGBB with the top byte fixed at 255; e.g. (255, 255, 0) gives
        /// 0xFFFFFF00.
        /// </summary>
        private uint _Color(int r, int g, int b, float alpha = 1.0f)
        {
            uint value = (uint)(
                (255 << 24)
                | (r << 16)
                | (g << 8)
                | b);

            return value;
        }

        public void OnModeChanged()
        {
            if (this.Enabled)
            {
                this.SetColorLevels();
            }
        }

        public void OnUpdate(float timeStep) { }

        #region Update Management

        public Altitude ViewAltitude = Altitude.FromFeet(2000);
        public bool IsDirty = true;

        /// <summary>
        /// Update the scene. Called by Map object.
        /// </summary>
        protected bool _UpdateContent(Map map)
        {
            // Either follows the camera, reconfiguring the array when it is dirty, or, when the
            // camera did not change, runs a tile build; once the last build has completed, builds
            // run at most every 1200 ms. Exceptions are logged and reported as no update.
            try
            {
                ++_updateCount;
                // On the very first update the array is marked dirty again on the next tick, which
                // forces one more reconfiguration.
                if (_updateCount == 1)
                {
                    _timeToUpdateContent = Time.Zero;
                    this.MarkDirty("FirstUpdates");

                    Platform.Instance.ExecuteOnNextTick(() =>
                    {
                        _isTileArrayDirty = true;
                    });
                }

                if (this.UpdateCameraLocation())
                {
                    if (_isTileArrayDirty || (this.Tiles?.IsSizeDirty ?? false))
                    {
                        this._ConfigureTileArray();
                    }

                    _timeForNextTilesUpdate = Time.Zero;
                    // A camera change counts the build as incomplete, so building resumes on the
                    // next call.
                    _wasLastBuildComplete = false;
                    return true;
                }
                else if (!_wasLastBuildComplete || Time.ApplicationTime > _timeForNextTilesUpdate)
                {
                    this._BuildTileContent(map);
                    _timeForNextTilesUpdate = Time.ApplicationTime + Time.FromMilliseconds(1200);
                    return true;
                }

                return false;
            }
            catch (Exception x)
            {
                Log.ErrorLimited("Terrain3D.UpdateContent() - failed: {0}", x);
                return false;
            }
        }

        /// <summary>
        /// Set after a build that finished the visible tiles, so that the next call skips building
        /// once.
        /// </summary>
        private bool _skipNextBuild;

        /// <summary>
        /// Updates visibility from the map's extended area, then builds unless the previous call
        /// asked for a skip. After a build that finished the visible tiles the next call skips
        /// once, and _wasBuildSkipped blocks another skip until a build completes. While the
        /// previous array is being shown, it is dropped once the new one completes or has shown its
        /// visible tiles.
        /// </summary>
        private bool _BuildTileContent(Map map)
        {
            if ((byte)this.RenderMode <= 0)
            {
                // Not rendering mode
                return false;
            }

            this.Tiles.SetTileVisibility(map.MapInfo.ExtendedGeoMbr);

            if (!_skipNextBuild)
            {
                _wasLastBuildComplete = this.Tiles.Build(out bool skipNextBuild);

                _skipNextBuild = skipNextBuild && !_wasBuildSkipped;

                if (this.IsRenderingPrevTiles)
                {
                    if (_wasLastBuildComplete || skipNextBuild)
                    {
                        this.IsRenderingPrevTiles = false;
                    }
                }
            }
            else
            {
                _skipNextBuild = false;
                _wasBuildSkipped = true;
            }

            // An incomplete build asks for another pass on the next tick.
            if (!_wasLastBuildComplete)
            {
                Platform.Instance.ExecuteFirstOnNextTick(() =>
                {
                    this.MarkDirty("MoreTilesToBuild");
                });
            }
            else
            {
                _wasBuildSkipped = false;
            }

            // Raised after every build attempt, whether it built tiles or skipped.
            OnRender?.Invoke();

            return true;
        }
        #endregion // Update Management

        public event Action OnRender;
    }
}
