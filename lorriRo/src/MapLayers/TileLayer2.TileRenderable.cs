/*
 * Holds the GPU side of one tile: an ImageDim-square surface that receives the tile's pixels, and
 * a terrain runtime shader that samples that surface. TransferImage copies the item's SKBitmap
 * into the surface and rebuilds the shader with the tile's elevation range. RenderTile then
 * refreshes the scale, alert and night uniforms and fills the tile's rectangle on the map canvas
 * using that shader. Renderables are pooled: GetOrCreate takes one from the pool or creates one,
 * Recycle returns it to the pool, and ClearCache disposes every pooled one.
 */
using System;
using System.Collections.Generic;

using SkiaSharp;

namespace lorriRo.MapLayers
{
    public partial class TileLayer2
    {
        public class TileRenderable
        {
            public int LOD;
            public bool IsEnabled;
            public int ID;

            public GeoRectangle GeoArea { get; private set; }


            public Coordinate MaxCoord { get { return GeoArea.MaxCoordinate; } }
            public Coordinate MinCoord { get { return GeoArea.MinCoordinate; } }

            /// <summary>
            /// Only pooled renderables are disposed; renderables still held by items keep their
            /// surfaces.
            /// </summary>
            public static void ClearCache()
            {
                while (s_Pool.Count > 0)
                    s_Pool.Dequeue().Dispose();
            }

            /// <summary>
            /// A recycled renderable keeps its surfaces for reuse; ClearCache disposes them.
            /// </summary>
            public void Recycle()
            {
                this.IsEnabled = false;
                s_Pool.Enqueue(this);
            }

            /// <summary>
            /// Nulls each surface after disposing it, so a later Init call creates a fresh image
            /// surface.
            /// </summary>
            public void Dispose()
            {
                _imageSurface?.Dispose();
                _imageSurface = null;


                _rawImageSurface?.Dispose();
                _rawImageSurface = null;
            }

            private SKSurface _rawImageSurface;
            private SKSurface _imageSurface;

            private static Queue<TileRenderable> s_Pool = new Queue<TileRenderable>();
            private static int s_ID = 0;

            public static TileRenderable GetOrCreate()
            {
                if (s_Pool.Count > 0)
                {
                    // A pooled renderable keeps its surface and shaders; ResetShaderValues
                    // refreshes its uniforms for the current scale and night mode, but only once
                    // InitShader has run.
                    var tr = s_Pool.Dequeue();
                    tr.IsEnabled = true;
                    tr.ResetShaderValues();
                    return tr;
                }

                var tp = new TileRenderable();
                // Only a newly created renderable allocates a GPU surface.
                tp.Init();
                return tp;
            }


            public static int TotalCreated { get { return s_ID; } }

            public TileRenderable() 
            {
                // IDs count every renderable created, including pooled ones.
                ID = s_ID = s_ID + 1;
            }

            SKShader _terrainShader;
            SKShader _elevShader;

            SKPaint _terrainPaint;
            SKPaint _elevPaint;

            SKShader _imageSamplingShader;
            SKShader _rawImageSamplingShader;
            SKShader _elevSamplingShader;

            private static SKRuntimeEffect s_TerrainEffect;
            private static SKRuntimeEffect s_ElevEffect;
            private SKRuntimeEffectChildren _children;
            private SKRuntimeEffectUniforms _shaderUniforms;
            private SKRuntimeEffectChildren _childrenElev;
            private SKRuntimeEffectUniforms _shaderUniformsElev;

            static SKPaint _p = new SKPaint { Color = SKColors.Red, StrokeWidth = 2f, Style = SKPaintStyle.Stroke };
            static SKPaint _p2 = new SKPaint { Color = SKColors.Blue, StrokeWidth = 2f, Style = SKPaintStyle.Stroke };
            static SKPaint _p3 = new SKPaint { Color = SKColors.Green, StrokeWidth = 3f, Style = SKPaintStyle.Stroke };

            static SKPaint _ip = new SKPaint { Style = SKPaintStyle.Fill, FilterQuality = SKFilterQuality.Medium };

            public void Init()
            {
                if (_imageSurface != null)
                    return;

                // The surface is ImageDim (258) pixels square, so any decoded tile up to that size
                // fits inside it.
                var info = new SKImageInfo(ImageDim, ImageDim, SKColorType.Rgba8888, SKAlphaType.Opaque);
                _imageSurface = SKSurface.Create(Bitmap.GRContext, false, info);
            }


            public bool InitShader_Elev()
            {
                if (_shaderUniformsElev != null)
                    return false;

                // The runtime effect is compiled once and shared by every renderable; each
                // renderable gets its own uniforms and children. A compile error throws.
                if (s_ElevEffect == null)
                {
                    s_ElevEffect = SKUtil.CreateShader(SkiaShaderSource_Elev, out string errs);
                    if (errs != null)
                        throw new Exception("Elevation Merge Shader Compiler error: " + errs);
                }

                _elevPaint = new SKPaint { Style = SKPaintStyle.Fill };
                _shaderUniformsElev = new SKRuntimeEffectUniforms(s_ElevEffect);
                _childrenElev = new SKRuntimeEffectChildren(s_ElevEffect);

                return true;
            }

            public bool InitShader()
            {
                // Returns false after the first call, so TransferImage can call it on every
                // transfer.
                if (_shaderUniforms != null)
                    return false;

                if (s_TerrainEffect == null)
                {
                    s_TerrainEffect = SKUtil.CreateShader(SkiaShaderSource, out string errs);
                    if (errs != null)
                        throw new Exception("Tile Shader Compiler error: " + errs);

                }

                _terrainPaint = new SKPaint { Style = SKPaintStyle.Fill };
                _shaderUniforms = new SKRuntimeEffectUniforms(s_TerrainEffect);
                _children = new SKRuntimeEffectChildren(s_TerrainEffect);

                // This is only a starting value; RenderTile sets cAlpha on every draw from the
                // throb and the opacity.
                _shaderUniforms["cAlpha"] = 0.5f;

                ResetShaderValues();
                return true;
            }

            Altitude _maxElevP1200;
            bool _isEmpty;


            public bool TransferImage(BitmapCache.Item bci, GeoRectangle area, Altitude maxElevP1200)
            {
                try
                {
                    _maxElevP1200 = maxElevP1200;

                    var previousImg = bci.Data.SKImage;
                    // A new image is taken from the bitmap each time; the old one is disposed
                    // after the surface has been redrawn.
                    bci.Data.SKImage = SKImage.FromBitmap(bci.Data.SKBitmap);

                    // The surface is cleared each time because the renderable moves with the
                    // memory block, and the previous tile's pixels would otherwise remain.
                    _imageSurface.Canvas.Clear(SKColors.Transparent);
                    _imageSurface.Canvas.DrawImage(bci.Data.SKImage, 0f, 0f);
                    previousImg?.Dispose();

                    // The 1 by 1 placeholder counts as empty and is not drawn.
                    _isEmpty = bci.Data.Width < 3 && bci.Data.Height < 3;

                    _imageSamplingShader?.Dispose();
                    // Clamp mode repeats the edge pixels, which covers the shader's half-pixel
                    // sampling offset at the tile border.
                    _imageSamplingShader = _imageSurface.Snapshot().ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp);

                    InitShader();

                    _children["img_map"] = _imageSamplingShader;

                    _shaderUniforms["cOwnshipAltitudeFt"] = AlertViewAltFt;
                    // Ground 1000 feet or less below the view altitude turns yellow, and 500 feet
                    // or less below turns red.
                    _shaderUniforms["cAltThreshWarn"] = -1000f;
                    _shaderUniforms["cAltThreshDanger"] = -500f;

                    // The shader turns alpha back into feet as cAltMin + (1 - alpha) * cAltSpan;
                    // for example min 1000, span 2000 and alpha 0.5 give 2000 feet.
                    _shaderUniforms["cAltMin"] = bci.MinElev;
                    _shaderUniforms["cAltSpan"] = bci.ElevSpan;

                    // The old terrain shader is disposed before the new one is built from the
                    // updated uniforms and children.
                    _terrainShader?.Dispose();

                    _terrainShader = SKUtil.ToShader(s_TerrainEffect, true, _shaderUniforms, _children);

                    return true;
                }
                catch (Exception ex)
                {
                    // Any exception makes the method return false, which GetRenderable treats as a
                    // failed transfer.
                    Log.ErrorLimited("TileLayer.TransferImage() - exception: {0}, {1}", bci, ex);
                }

                return false;
            }

            public void ResetShaderValues()
            {
                if (_shaderUniforms != null)
                {
                    _SetShaderValues(AviationMap.Instance.Scale);
                }
            }

            private float[] _elevScale = new float[2];
            /// <summary>
            /// -1 differs from any real map scale until _SetShaderValues records one.
            /// </summary>
            private int _lastMapScale = -1;
            private bool _lastAlertsMode = false;
            private bool _lastNightMode = false;
            private bool _lastShadingMode = false;

            /// <summary>
            /// Stores the inputs the uniforms were computed from, so RenderTile can detect a change
            /// and call this again.
            /// </summary>
            private void _SetShaderValues(int mapScale)
            {
                _lastMapScale = mapScale;

                // Alerts are active only when the view altitude is at or below the tile's highest
                // ground plus 1200 feet.
                _lastAlertsMode = ElevationHighlightsLayer.ShownOnMap && TileLayer2.AlertViewAltFt <= _maxElevP1200.Feet;
                _lastNightMode = CurrentState.IsNightMode;
                _lastShadingMode = CurrentState.Settings.ShadeTerrainOnMap;
                _shaderUniforms["cShowAlerts"] = _lastAlertsMode ? 1f : 0f;
                // In night mode the shader multiplies all color channels by 0.55.
                _shaderUniforms["cDarken"] =_lastNightMode ? 0.55f : 1f;
            }

            public void RenderTile(BitmapCache.Item bci, SKCanvas glCanvas, SKRect dr, Angle rot, float scale, uint transColor, bool fillGaps)
            {
                // The drawn size comes from the decoded bitmap, not from the larger ImageDim
                // surface.
                var bmp = bci.Data.SKBitmap;

                SKPoint origin = new SKPoint(dr.Left, dr.Top);
                SKSizeI size = new SKSizeI(bmp.Width, bmp.Height);
                var mapScale = AviationMap.Instance.Scale;

                bool newAlertsMode = ElevationHighlightsLayer.ShownOnMap && TileLayer2.AlertViewAltFt <= _maxElevP1200.Feet;
                // The shader is rebuilt only when scale, alerts, night or shading mode changes, or
                // every frame while alerts are on.
                bool shaderReset = mapScale != _lastMapScale || newAlertsMode != _lastAlertsMode 
                    || CurrentState.IsNightMode != _lastNightMode || CurrentState.Settings.ShadeTerrainOnMap != _lastShadingMode;

                if (shaderReset)
                    _SetShaderValues(mapScale);

                float scaleX = scale;
                float scaleY = scale;
                if (newAlertsMode)
                {
                    // Uniform values reach the GPU only when the shader is rebuilt from them, so
                    // alert mode forces a rebuild on this draw.
                    shaderReset = true;

                    _shaderUniforms["cOwnshipAltitudeFt"] = AlertViewAltFt;
                    _shaderUniforms["cScaleX"] = scaleX;
                    _shaderUniforms["cScaleY"] = scaleY;
                    _shaderUniforms["cCtrX"] = origin.X;
                    _shaderUniforms["cCtrY"] = origin.Y;

                    _shaderUniforms["cRad"] = TileLayer2.s_RadiusData;
                    _shaderUniforms["cRot"] = TileLayer2.s_RotateData;

                }

                // Alpha follows the throb value times the terrain opacity percentage.
                _shaderUniforms["cAlpha"] = TileLayer2.s_HighlightsAlpha * (0.01f * Terrain2D.Opacity);

                if (shaderReset)
                {
                    // The previous shader is disposed before the paint is pointed at its
                    // replacement.
                    _terrainShader?.Dispose();
                    _terrainShader = SKUtil.ToShader(s_TerrainEffect, true, _shaderUniforms, _children);
                }

                _terrainPaint.Shader = _terrainShader;

                // The small offset shifts each tile up and left by a few scaled pixels, presumably
                // to overlap seams; the matrix is reset after each tile.
                glCanvas.Translate(origin.X - scale, origin.Y - 2 * scaleY);

                if (rot.IsNotZero)
                    glCanvas.RotateDegrees((float)rot.DegreesD);

                // The scale is applied after the translate and rotate, so the rect below is in
                // bitmap pixels; for example a 256-pixel tile at scale 1.5 covers 384 screen
                // pixels.
                glCanvas.Scale(scaleX, scaleY);

                var srcRect = new SKRect(0f, 0f, (float)size.Width, (float)size.Height);

                if (!_isEmpty)
                    glCanvas.DrawRect(srcRect, _terrainPaint);

                // Resets to identity, which drops this tile's translate, rotate and scale and also
                // any matrix the canvas held before this call.
                glCanvas.ResetMatrix();
            }
        }

    }
}
