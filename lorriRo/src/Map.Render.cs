using System;
using System.Collections.Generic;

namespace lorriRo
{
    public partial class Map
    {
        /// <summary>
        /// One render of the map for a request: the request's view (centre, zoom, scale,
        /// rotation, palette, GPS state) becomes this map's MapInfo and projection, then the
        /// raster layer and every enabled vector layer prepare their drawing (on the main map,
        /// layers running on the renderer queue their work as tasks), the labels and deferred
        /// draw actions follow, and the renderer is told the frame is ready; onRenderComplete
        /// runs once it is drawn.
        /// A request carrying its own projection (the main map computes it) is used as it is;
        /// otherwise (a dirty projection, or an AutoZoomToRect) the projection is computed here,
        /// scaled so the rectangle fills the image less the margin factor.
        /// </summary>
        private Map.RenderResults _Render(Map.RenderRequest request, Action onRenderComplete)
        {
            var result = new Map.RenderResults() { Request = request, IsGLOnly = IsGLOnly };
            var hpTimer = new lorriRo.Application.Stopwatch();
            hpTimer.Start();
            IsRenderInProgress = true;
            IsProcessingRequest = true;
            try
            {
                Action<RenderRequest> nextRender = null;
                Lock.Execute(this, "Map.Render.Take", () =>
                {
                    nextRender = _nextRender;
                    _nextRender = null;
                }, 300);
                nextRender?.Invoke(request);

                _ApplyRequest(request);
                BeforeMapRender?.Invoke(this);
                _IncrementLinesFrame();

                // Only the main map goes through the renderer's task queue; another map (an
                // airport picture, a sketch icon) draws at once, so it neither clears nor waits
                // for the main map's queued frame.
                bool isMainMap = ReferenceEquals(this, Instance);
                if (isMainMap && !Renderer.OnBeginPreparations("Map.Render", out int _))
                {
                    Renderer.OnPreparationsFailed("Map.Render");
                    result.Aborted = true;
                    return LastResult = result;
                }
                // The main map's frame starts on the request's background, so nothing of the
                // last frame shows where no chart or layer draws.
                if (isMainMap)
                    AddRenderTask("Map.Background", null, () => ImageManager.BaseCanvas.Clear(request.BackgroundColor));

                var layerResults = result.LayerResults;
                if (request.RasterLayer != null && request.RasterLayer.Enabled)
                    _AddLayerResult(layerResults, _RenderLayer(request.RasterLayer, hpTimer, isMainMap));

                if (request.VectorLayers != null)
                {
                    foreach (var layer in request.VectorLayers)
                    {
                        if (AbortRendering)
                            break;
                        if (layer == null || ReferenceEquals(layer, request.RasterLayer))
                            continue;
                        if (layer.Enabled)
                            _AddLayerResult(layerResults, _RenderLayer(layer, hpTimer, isMainMap));
                        else
                            layer.DontRender(this);
                    }
                }

                // The deferred actions registered so far are run after the layers; handlers
                // added while they run go to the other list and wait for the next render.
                var deferred = _CurrentDeferredDrawAction;
                _isDeferredDrawAction1 = !_isDeferredDrawAction1;
                var actions = deferred.ToArray();
                deferred.Clear();
                Action finish = () =>
                {
                    PurgeLabels();
                    foreach (var action in actions)
                        action();
                    // The base image is drawn: the manager combines it on the next frame.
                    ImageManager.SetDirty("Map.Render");
                };

                result.Aborted = AbortRendering;
                AbortRendering = false;
                if (isMainMap)
                {
                    AddRenderTask("Map.LabelsAndDeferred", null, finish);
                    Renderer.OnPreparationsComplete("Map.Render", out _awaitingMapGLFrame, onRenderComplete);
                }
                else
                {
                    finish();
                    onRenderComplete?.Invoke();
                }

                result.Image = ImageManager.BaseImage;
                result.CenterLocation = MapInfo.CenterLocation;
                result.TrueNorthOffset = MapInfo.TrueNorthOffset;
                result.ForcedLocationChange = ForcedLocationChange;
                result.TotalMilliseconds = hpTimer.GetMills();

                _lastRenderedScale = MapInfo.Scale;
                _lastRenderedCenter = MapInfo.CenterLocation;
                RenderCount++;
                LastResult = result;
                MapRendered?.Invoke(this);
                return result;
            }
            finally
            {
                IsRenderInProgress = false;
                IsProcessingRequest = false;
            }
        }

        /// <summary>
        /// Off the main map a layer that would queue its drawing as a renderer task draws at once.
        /// </summary>
        private Map.LayerResult _RenderLayer(Map.VectorLayer layer, lorriRo.Application.Stopwatch hpTimer, bool isMainMap)
        {
            if (isMainMap || !layer.IsGLEnabled)
                return RenderLayerV(layer, hpTimer);
            layer.IsGLEnabled = false;
            try
            {
                return RenderLayerV(layer, hpTimer);
            }
            finally
            {
                layer.IsGLEnabled = true;
            }
        }

        private void _ApplyRequest(Map.RenderRequest request)
        {
            MapInfo.ZoomLevel = request.ZoomLevel;
            MapInfo.ZoomLevelEquiv = request.ZoomLevelEquiv;
            MapInfo.Rotation = request.Rotation;
            MapInfo.Palette = request.Palette;
            MapInfo.GpsLocation = request.GpsLocation;
            MapInfo.GpsSpeedKnots = request.GpsSpeed;
            MapInfo.GpsCourse = request.GpsCourse;
            MapInfo.Altitude = request.GpsAltitude;
            MapInfo.CenterOnGpsLocation = request.CenterOnGpsLocation;
            MapInfo.CenterLocation = request.CenterLocation.IsValid ? request.CenterLocation : MapInfo.CenterLocation;
            QuickDrawMode = request.QuickDrawMode;
            ForcedLocationChange = request.CenterOnGpsLocation;

            int scale = request.Scale > 0 ? request.Scale : _ScaleForZoomLevel(request.ZoomLevel);
            var proj = request.Projection;
            if (proj == null || proj.IsDirty || !request.AutoZoomToRect.IsNull)
            {
                proj = proj ?? new MapProjection(Name);
                int width = ImageManager.BaseWidth, height = ImageManager.BaseHeight;
                proj.PreCompute(request.ZoomLevel, MapInfo.CenterLocation, width, height, MapInfo.PixelsPerMeter, scale, request.Rotation);
                if (!request.AutoZoomToRect.IsNull)
                {
                    // Scale grows with the area shown: the rectangle's screen size at the first
                    // scale says how much to change it so the rectangle fills width and height
                    // times the margin factor.
                    int x1, y1, x2, y2;
                    proj.CoordToScreenXY(request.AutoZoomToRect.MinCoordinate, out x1, out y1);
                    proj.CoordToScreenXY(request.AutoZoomToRect.MaxCoordinate, out x2, out y2);
                    double margin = request.AutoZoomToRectMarginFactor > 0 ? request.AutoZoomToRectMarginFactor : 1.0;
                    double ratio = Math.Max(Math.Abs(x2 - x1) / (width * margin), Math.Abs(y2 - y1) / (height * margin));
                    if (ratio > 0)
                    {
                        scale = Math.Max(1, (int)Math.Round(scale * ratio));
                        proj.PreCompute(request.ZoomLevel, request.AutoZoomToRect.GetCenter(), width, height, MapInfo.PixelsPerMeter, scale, request.Rotation);
                        MapInfo.CenterLocation = request.AutoZoomToRect.GetCenter();
                    }
                }
            }
            MapInfo.Scale = scale;
            MapInfo.ScaleEquiv = request.ScaleEquiv > 0 ? request.ScaleEquiv : scale;
            proj.CopyTo(Projection);

            FindMinimums();
            if (MapInfo.GpsLocation.IsValid)
                FindTrueNorth();
        }

        /// <summary>
        /// The scale table's entry for the zoom level, clamped to the table.
        /// </summary>
        private static int _ScaleForZoomLevel(int zoomLevel)
        {
            var scales = AviationMap.ScalesPerZoomLevel;
            if (scales == null || scales.Length == 0)
                return 1;
            return scales[Math.Max(0, Math.Min(scales.Length - 1, zoomLevel))];
        }
    }
}
