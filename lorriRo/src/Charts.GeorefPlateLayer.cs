/*
 * Shows aviation charts on the map, either georeferenced over the map or alone as a
 * non-georeferenced plate, and keeps the images and buffers behind them. _ShowChart loads the
 * chart through _LoadChart, records the state of the view it leaves, then hands off to
 * _ShowMapChart or _ShowNonGeorefChart, which adjust map mode, scale and center. Windowed diagrams
 * load on the background _LoadImageLoop through SubmitLoadingAction, and a finished load is shown
 * again on a later tick. Fitting a plate to the screen waits for the next map render, coordinated
 * through the static queued-chart and crop-cache fields. The opacity mask is a lazily allocated
 * native buffer that is rebuilt on access after MarkOpacityMaskDirty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace lorriRo {
    public partial class Charts {
        public partial class Controller {
            /// <summary>
            /// chart is passed by ref so the caller gets back the loaded FileSet. Returns
            /// _ClearCurrentChart's result when the chart is null or fails to load, and true
            /// otherwise. A windowed diagram's first request also lands in the clear path, because
            /// _DelayLoadDiagram returns null until its background load finishes.
            /// </summary>
            private bool _ShowChart(ref Charts.FileSet chart, bool centerMap) {
                if (chart != null && !chart.IsLoaded) {
                    // The Load result is cast with as, so any result that is not a FileSet becomes
                    // null and is cleared further down.
                    chart = chart.Load() as FileSet;
                }

                EnsureChartFromFlightPlan(chart);

                // Before switching away from a non-georeferenced, non-fullscreen plate, its view
                // is recorded under its UniqueID. _ShowNonGeorefChart's ResumeRecordedState can
                // then restore it when that plate is shown again.
                if (CurrentState.AviationMap.IsNonGeorefPlatesMode &&
                    CurrentChart != null &&
                    (!CurrentChart.HasGeorefInfoAndNotFullscreen) && chart != CurrentChart &&
                    !FileSet.ShowInFullScreen) {
                    CurrentState.RecordCurrentState(CurrentChart.UniqueID);
                }

                if (chart == null) {
                    return _ClearCurrentChart();
                }
                else if (!chart.HasGeorefInfo) {
                    // The static fullscreen flag is cleared for a chart without georef data. As a
                    // result, the mode chosen below and the diagram routing in _LoadChart depend
                    // only on the missing georef data.
                    FileSet.ShowInFullScreen = false;
                }

                // NonGeorefPlates is chosen for fullscreen or non-georeferenced charts, and the
                // last normal map mode otherwise. _2LoadChart repeats the same choice after the
                // image loads.
                GeorefPlateLayer.TempMapModeType =
                    FileSet.ShowInFullScreen || !chart.HasGeorefInfo ? AviationMap.ModeType.NonGeorefPlates : CurrentState.LastNormalMapViewMode;
                // Sketches skip the airport lookup and image load and go straight to display.
                if (chart.ChartType != Charts.Type.Sketch) {

                    chart.Airport = NavDB.Find.AirportByCode(chart.AirportCode);
                    // _LoadChart can return a different FileSet when a reference chart resolves to
                    // another airport's chart. It returns null on a failed load or while a diagram
                    // is still loading in the background.
                    chart = _LoadChart(chart, chart.Airport, CurrentState.IsNightMode, centerMap);
                    if (chart == null) {
                        return _ClearCurrentChart();
                    }
                }

                UI.Instance.CloseCurrentModalForm();

                // Legends are kept out of history. In sketch-pad mode a sketch chart is recorded
                // as the current sketch instead of the chart object.
                if (!chart.IsLegend) {
                    if (chart.ChartType == Type.Sketch && SketchModeManager.Instance.Mode == SketchMode.SketchPad) {
                        CurrentState.App.AddToHistory(SketchModeManager.Instance.CurrentSketch);
                    }
                    else {
                        CurrentState.App.AddToHistory(chart);
                    }
                }

                var modeChanged = false;
                // Georeferenced charts not in fullscreen go over the map; everything else is shown
                // as a standalone plate.
                if (chart.HasGeorefInfoAndNotFullscreen) {
                    modeChanged = _ShowMapChart(chart, centerMap, chart.Airport);
                }
                else {
                    modeChanged = _ShowNonGeorefChart(chart, centerMap, chart.Airport);
                }

                if (!chart.IsDiagram) {
                    // DoNotClampScaleOnNextShow suppresses the 14–20 clamp once and is reset after
                    // every non-diagram show, whether or not it was used.
                    if (!UI.Instance.IsPlateBrowserShowing && !DoNotClampScaleOnNextShow) {
                        AviationMap.Instance.ClampScale(14, 20);
                    }

                    DoNotClampScaleOnNextShow = false;
                }

                // Only the PlateOverlay controller forces the setting on, and never for diagrams
                // or sketches; the change is saved at once.
                if (!CurrentState.Settings.ShowPlatesOnMap && this == PlateOverlay && chart != null &&
                    !chart.IsDiagram && chart.ChartType != Charts.Type.Sketch) {
                    CurrentState.Settings.ShowPlatesOnMap = true; //  Whenever we show a plate, make sure we show it
                    CurrentState.Settings.Save();
                }

                // After a mode change the map is redrawn and its scale pinned to the persisted
                // zoom level, with prerendering skipped for that scale change.
                if (modeChanged) {

                    CurrentState.AviationMap.SetMapChanged("ShowChart");
                    CurrentState.AviationMap.ImageManager.DoNotPrerenderNextChangeScale = true;
                    CurrentState.AviationMap.ClampScale(CurrentState.PersistentState.ZoomLevel,
                        CurrentState.PersistentState.ZoomLevel);
                }

                return true;
            }


            /// <summary>
            /// Stores the current map scale as this airport's diagram scale, capped at twice the
            /// initial scale that _ShowMapChart computed the first time it centered the diagram.
            /// For example, an initial scale of 8 and a current scale of 20 store 16. Without an
            /// initial entry the scale is stored as is.
            /// </summary>
            public static void SetDiagramScale(NavDB.StaticString aptCode) {
                var scale = CurrentState.AviationMap.Scale;
                if (InitialDiagramScales.TryGetValue(aptCode._value, out var initialScale)) {
                    var maxZoomAvailable = (2 * initialScale);
                    if (scale > maxZoomAvailable) {
                        scale = maxZoomAvailable;
                    }
                }

                DiagramScales[aptCode._value] = scale;
            }

            public static void SetAirportDiagramVisibility(string airportCode, bool isShowing) {
                s_AirportDiagramsShowing[airportCode] = isShowing;
            }

            /// <summary>
            /// Returns false when no choice has been recorded for the airport; isShowing is then
            /// the bool default.
            /// </summary>
            public static bool GetAirportDiagramShowing(string airportCode, out bool isShowing) {
                if (s_AirportDiagramsShowing.TryGetValue(airportCode, out isShowing)) {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// A recorded per-airport choice wins; otherwise the DefaultToShowAptDiagrams setting
            /// decides.
            /// </summary>
            public static bool ShouldAutoShowDiagram(string airportCode) {
                if (!GetAirportDiagramShowing(airportCode, out var isShowing)) {
                    isShowing = CurrentState.Settings.DefaultToShowAptDiagrams;
                }

                return isShowing;
            }

            /// <summary>
            /// Returns whether the map needs a redraw. The flag accumulates from several causes: a
            /// switch back to normal map mode, a new current chart, a recenter distance above zero,
            /// a diagram scale jump and a zoom-level change. When the flag is set and centering is
            /// requested outside fullscreen, the map is also recentered on the airport.
            /// </summary>
            private bool _ShowMapChart(Charts.FileSet chart, bool centerMap, Airport.Header airport) {
                // Fullscreen here comes from the static default flags for diagrams and for plates,
                // not from ShowInFullScreen. When it applies, the EFIS view is deactivated first.
                var showingFullscreen = chart != null &&
                                        ((chart.IsDiagram && Charts.FileSet.DefaultDiagramsToFullscreen) ||
                                        (!chart.IsDiagram && Charts.FileSet.DefaultPlatesToFullscreen));
                if (showingFullscreen) {
                    EFIS.Instance.EnsureNotActive();
                }

                // Sketch mode never switches to normal map mode. modeDidNotChange keeps this first
                // result, before later checks fold more causes into modeChanged.
                var modeChanged = !AviationMap.Instance.IsSketchMode &&
                                  CurrentState.AviationMap.EnsureNormalMapMode();

                var modeDidNotChange = modeChanged == false;

                if (CurrentChart != chart) {
                    CurrentChart = chart;
                    // For a georeferenced diagram, the precedence is: an explicit per-airport
                    // choice, then a pinned plate or the default-show setting (either one shows
                    // it), and otherwise hidden.
                    if (chart != null && chart.IsGeorefDiagram) {
                        if (GetAirportDiagramShowing(chart.AirportCode, out var isShowing)) {
                            GeorefPlateLayer.HideAptDiagram = !isShowing;
                        }
                        else if (CurrentState.FlightPlan.IsPlatePinned(chart) ||
                                 CurrentState.Settings.DefaultToShowAptDiagrams) {
                            GeorefPlateLayer.HideAptDiagram = false;
                        }
                        else {
                            GeorefPlateLayer.HideAptDiagram = true;
                        }
                    }

                    modeChanged = true;
                }

                // The distance is computed only when centering. Any nonzero distance from the
                // current center to the airport counts as a change.
                var dist = centerMap
                    ? CurrentState.AviationMap.ModifiedCenterLocation.FindDistance(airport.Location)
                    : Distance.Zero;
                // ReSharper disable once NonAtomicCompoundOperator
                modeChanged |= dist.Feet > 0;

                var origZoomLevel = CurrentState.PersistentState.ZoomLevel;

                // CurrentChart equals chart at this point, because it was assigned above whenever
                // the two differed.
                var usingGeoDiagram = (CurrentChart.IsDiagram && CurrentChart.HasGeorefInfo);
                if (this == GeoDiagramOverlay || usingGeoDiagram) {

                    if (centerMap && usingGeoDiagram) {
                        // When no stored scale exists, the fit-to-screen scale is reduced to three
                        // quarters on compact layouts or halved otherwise. For example, 40 becomes
                        // 30 or 20. The result is saved as the initial scale that SetDiagramScale
                        // later caps against.
                        if (!DiagramScales.TryGetValue(airport.AirportCode._value, out var scale)) {
                            scale = airport.MoreInfo.GetScaleToFitFullScreen();
                            if (Constants.IsCompactLayout) {
                                scale = (scale * 3) >> 2;
                            }
                            else {
                                scale >>= 1;
                            }

                            InitialDiagramScales[airport.AirportCode._value] = scale;
                        }

                        // A target more than twice the current scale, or below it, counts as a
                        // change. With a current scale of 10, targets of 25 or 8 count and 15 does
                        // not.
                        modeChanged |= (scale > CurrentState.AviationMap.Scale * 2 || scale < CurrentState.AviationMap.Scale);
                        if (modeChanged) {
                            // The map view is recorded under "MAP" only when nothing else had
                            // changed the mode. It also requires the map to be zoomed out past
                            // three times the target or the airport to be more than 30 miles away,
                            // and no diagram or realview to already be showing.
                            if (modeDidNotChange) {
                                if (CurrentState.AviationMap.Scale > 3 * scale ||
                                    dist > Distance.FromMiles(30)) {
                                    if (!AviationMap.Instance.IsDiagramOrRealviewShowing) {
                                        CurrentState.RecordCurrentState("MAP");
                                        CurrentState.AviationMap.ZoomedAirportInView = CurrentChart.Airport;
                                    }
                                }
                            }

                            CurrentState.AviationMap.SetScale(scale);
                        }
                    }
                }

                else if (centerMap && !UI.Instance.IsPlateBrowserShowing) {
                    // otherwise we are going from a georef plate to a non-georef plate N/A if ensureVisible is false,
                    // but we actually want to when _ShowMapChart is invoked from _ShowNonGeorefChart
                    CurrentState.StateRecording.CacheNextSavedMapScale();
                    AviationMap.Instance.ClampScale(16, 19);
                }

                // ReSharper disable once NonAtomicCompoundOperator
                modeChanged |= origZoomLevel != CurrentState.PersistentState.ZoomLevel;

                // Non-short-circuit & gives the same result here as &&. Recentering turns off
                // airplane tracking and uses chart.Airport, not the airport parameter.
                if (modeChanged & centerMap && !showingFullscreen) {
                    CurrentState.AviationMap.TrackingAirplane = false;
                    CurrentState.AviationMap.SetModifiedCenterLocation(chart.Airport.Location);
                }

                if (modeChanged) {
                    AviationMap.Instance.SetMapChanged("ShowMapChart");
                }

                return modeChanged;
            }

            /// <summary>
            /// Records the view being left. A georeferenced map that is not zoomed to an airport is
            /// saved as "MAP"; another non-fullscreen non-sketch plate is saved under its UniqueID.
            /// It then either resumes this chart's recorded view or switches to NonGeorefPlates
            /// mode, sets the scale and queues a fit-to-screen. It always returns true and stops
            /// airplane tracking.
            /// </summary>
            private bool _ShowNonGeorefChart(Charts.FileSet chart, bool centerMap, Airport.Header airport) {
                var sketchMode = AviationMap.Instance.IsSketchMode;

                if (AviationMap.Instance.IsGeorefMode) {
                    if (!CurrentState.AviationMap.IsZoomedAirportView) {
                        CurrentState.RecordCurrentState("MAP");
                    }
                }
                else if (AviationMap.Instance.IsNonGeorefPlatesMode && CurrentState.ActiveChartFiles != null &&
                         CurrentState.ActiveChartFiles != chart && !FileSet.ShowInFullScreen &&
                         chart.ChartType != Type.Sketch) {
                    CurrentState.RecordCurrentState(CurrentState.ActiveChartFiles.UniqueID);
                }

                if (CurrentChart != chart) {
                    CurrentChart = chart;
                }

                // The Contains check adds each airport code only once.
                if (!FullscreenAirportDiagramsShown.Contains(CurrentChart.Airport.AirportCode)) {
                    FullscreenAirportDiagramsShown.Add(CurrentChart.Airport.AirportCode);
                }

                // Outside sketch mode, a recorded state for this chart is resumed. The map centers
                // on the chart's last rendered area or, failing that, the airport. Diagrams are
                // clamped to 5–12 and plates to 14–18.
                if (!sketchMode && CurrentState.ResumeRecordedState(chart.UniqueID)) {
                    if (!UI.Instance.IsPlateBrowserShowing) {
                        var coordinate = chart.LastRenderedGeoArea.HasValue
                            ? chart.LastRenderedGeoArea.Value.GetCenter()
                            : airport.Location;
                        CurrentState.AviationMap.CenterLocation = coordinate;
                        if (chart.IsDiagram) {
                            AviationMap.Instance.ClampScale(5, (25 - 13));
                        }
                        else {
                            AviationMap.Instance.ClampScale(14, 18);
                        }
                    }
                }
                else {
                    CurrentState.AviationMap.ImageManager.DoNotPrerenderNextChangeScale = true;
                    // Both values are read before SetMode below, so they describe the mode being
                    // left. On a screen 900 pixels or more in either dimension, coming from a
                    // non-georeferenced mode, the clamp is 16 − 4 = 12 to 16. Coming from georef
                    // mode it is 15 to 16.
                    var maxScale = ((Constants.Height < 900 && Constants.Width < 900) ? 17 : 16);
                    var minZoomOutableFromMaxScale = (AviationMap.Instance.IsGeorefMode ? 1 : 4);

                    // When a sketch opens while the map is already in a sketch-or-later mode, the
                    // view is saved as "Zoom_" plus the zoomed airport code, or as "MAP".
                    if (chart.ChartType == Charts.Type.Sketch &&
                        (int)AviationMap.Instance.MapModeType >= (int)AviationMap.ModeType.Sketch) {
                        if (AviationMap.Instance.IsZoomedAirportView) {
                            CurrentState.RecordCurrentState("Zoom_" + (string)AviationMap.Instance.ZoomedAirportInView.Value
                                .AirportCode);
                        }
                        else {
                            CurrentState.RecordCurrentState("MAP");
                        }
                    }

                    Application.MapModeController.SetMode(
                        "ShowNonGeorefChart",
                        AviationMap.ModeType.NonGeorefPlates
                    );

                    if (!UI.Instance.IsPlateBrowserShowing) {
                        CurrentState.Settings.SetMapOrientation("ShowNonGeorefChart",
                            Map.OrientationMode.NorthUp); // Leave in custom mode when moving between... (now non-georef plates are always in Northup mode)
                    }

                    if (!UI.Instance.IsPlateBrowserShowing && !AviationMap.Instance.IsSketchMode) {
                        // A georeferenced diagram shown fullscreen uses the same three-quarter or
                        // half reduction as _ShowMapChart, but the result is not stored in
                        // InitialDiagramScales.
                        if (chart.IsDiagram && chart.HasGeorefInfo) {
                            var scale = airport.MoreInfo.GetScaleToFitFullScreen();
                            if (Constants.IsCompactLayout) {
                                scale = (scale * 3) >> 2;
                            }
                            else {
                                scale >>= 1;
                            }

                            AviationMap.Instance.SetScale(scale);
                        }
                        else {
                            AviationMap.Instance.ClampScale(maxScale - minZoomOutableFromMaxScale, maxScale);
                        }
                    }

                    // The crop cache is enabled before queuing, so the first fit after a fresh
                    // show tries the saved cropping. Sketch mode skips the fit entirely.
                    s_FitFullScreenPlateUseCropCache = true;
                    if (!AviationMap.Instance.IsSketchMode) {
                        QueueFitFullScreenPlateToScreen(chart, true);
                    }

                    CurrentState.App.SetupInstruments(null, false, "ShowChartInt");
                }

                CurrentState.AviationMap.TrackingAirplane = false;

                return true;
            }

            /// <summary>
            /// Registers at most one pending render handler per chart. Re-queuing the same chart
            /// while a handler is still pending can only turn the crop-cache flag on, never off. A
            /// handler is added again when the chart differs or the map has no next-render handler.
            /// The map is marked changed in every case so that a render follows.
            /// </summary>
            public static void QueueFitFullScreenPlateToScreen(Charts.FileSet chart, bool useCropCache) {
                if (s_FitFullScreenPlateToScreenQueued != chart ||
                    AviationMap.Instance.IsOnNextMapRenderNull) {
                    s_FitFullScreenPlateToScreenQueued = chart;
                    s_FitFullScreenPlateUseCropCache = useCropCache;
                    AviationMap.Instance.OnNextMapRender += () => FitFullScreenPlateToScreen(chart);
                }
                else if (useCropCache) {
                    s_FitFullScreenPlateUseCropCache = useCropCache;
                }

                AviationMap.Instance.SetMapChanged("QueueFitFullScreenPlate");
            }

            /// <summary>
            /// Runs after a render. A callback for a chart that is no longer the queued one returns
            /// at once. There are three outcomes: apply a cached cropping (then check coverage
            /// after the next render), fit the plate's last rendered area with a 3% margin and
            /// cache that cropping, or queue again without the cache.
            /// </summary>
            public static void FitFullScreenPlateToScreen(Charts.FileSet plate) {
                EFIS.Instance.EnsureNotActive();
                if (plate != s_FitFullScreenPlateToScreenQueued) {
                    return;
                }

                // The queued chart is cleared before acting, so the re-queue in the last branch
                // registers a fresh handler.
                s_FitFullScreenPlateToScreenQueued = null;
                var map = AviationMap.Instance;
                if (s_FitFullScreenPlateUseCropCache && s_PreviewPlateCroppings.TryGetValue(
                        plate.UniqueID, out var cropping)) {
                    map.CenterLocation = cropping.Center;
                    map.SetScale(cropping.Scale);
                    map.Rotation = cropping.Rotation;
                    if (cropping.Rotation.Degrees != 0) {
                        map.Orientation = Map.OrientationMode.Custom;
                    }

                    AviationMap.Instance.OnNextMapRender += _EnsurePlateCropping;
                }
                else if (plate != null && map.MapModeType == AviationMap.ModeType.NonGeorefPlates &&
                         plate.LastRenderedGeoArea.HasValue) {
                    // FitAreaToScreen receives a factor of 1.03, which leaves a 3% margin around
                    // the area, and the resulting view becomes the plate's cached cropping.
                    map.FitAreaToScreen(plate.LastRenderedGeoArea.Value, 1.03, true);
                    Charts.CachePlateCropping(plate);
                }
                else {
                    // No rendered area yet: when the plate is fully off screen, centers on the
                    // airport, then retries without the cache on the next render. A legend has no
                    // airport (its null location would move the map off the legend).
                    if (ActiveLayer is { CurrentChart: { }, ScreenCoverageRatio: 0 } &&
                        !UI.Instance.IsPlateBrowserShowing && plate.Airport.IsValid) {
                        map.CenterLocation = plate.Airport.Location;
                        map.SetMapChanged("PlateNotOnScreen");
                    }

                    // The re-queue runs without the crop cache, so a later render fits the
                    // rendered area once LastRenderedGeoArea has a value.
                    QueueFitFullScreenPlateToScreen(plate, false);
                }

                AviationMap.Instance.SetMapChanged("PlateFitToScreen");
            }

            /// <summary>
            /// Runs after a render that applied a cached cropping. If the plate now covers less
            /// than 20% of the screen, the chart's cached cropping is cleared, the crop-cache flag
            /// is turned off, and FitFullScreenPlateToScreen is called for the chart.
            /// </summary>
            private static void _EnsurePlateCropping() {
                var layer = ActiveLayer;
                if (AviationMap.Instance.MapModeType == AviationMap.ModeType.NonGeorefPlates &&
                    layer is { CurrentChart: { }, ScreenCoverageRatio: < 0.20f }) {
                    s_FitFullScreenPlateUseCropCache = false;
                    Charts.ClearPlateCroppingCache(layer.CurrentChart);
                    FitFullScreenPlateToScreen(layer.CurrentChart);
                }
            }

            /// <summary>
            /// Posts the current chart's NiceName through the app message control; nothing is
            /// posted when no chart is current.
            /// </summary>
            public void NotifyUserOfPlate() {
                if (CurrentChart != null)
                    CurrentState.App.MessageControl.AddMessage(3, CurrentChart.NiceName);
            }

            /// <summary>
            /// The iterator is lazy, so the flight plan is read when enumeration starts. It yields
            /// nothing when there is no flight plan.
            /// </summary>
            public IEnumerable<FileSet> PinnedPlates {
                get {
                    var flightPlan = CurrentState.FlightPlan;
                    if (flightPlan != null) {
                        foreach (var c in flightPlan.PinnedPlates) {
                            yield return c;
                        }
                    }
                }
            }

            /// <summary>
            /// Sets the alpha byte of every 32-bit pixel from the mask and keeps the color bits,
            /// walking both buffers backward from their ends. Both buffers must hold width × height
            /// entries of _opacityMaskSize. Mask 0 gives onePercent = 255 × opacity100 / 100; mask
            /// 1 adds a quarter of the remainder, mask 2 adds half of it, and higher values give
            /// 255. For opacity100 = 60: 153, quarter (255 − 153) &gt;&gt; 2 = 25, so 178 and 203.
            /// </summary>
            internal unsafe void ApplyOpacityToPlate(uint opacity100, byte* opacityMask, IntPtr opMaskSource) {
                var height = _opacityMaskSize.Height;
                var width = _opacityMaskSize.Width;
                var count = width * height;

                var destIterator = (uint*)opMaskSource + count;
                var maskIterator = opacityMask + count;
                byte onePercent = (byte)(255 * opacity100 / 100);
                var onePercentQ = (byte)((255 - onePercent) >> 2);
                byte one = onePercent;
                byte mid = (byte)(one + onePercentQ);
                byte high = (byte)(one + 2 * onePercentQ);

                for (var y = height - 1; y >= 0; y -= 1) {
                    for (var x = width - 1; x >= 0; x -= 1) {
                        --destIterator;
                        --maskIterator;

                        byte mask = *maskIterator;
                        var a0 = *destIterator;

                        var a = one;
                        if (mask > 0) {
                            if (mask == 1) {
                                a = mid;
                            }
                            else if (mask == 2) {
                                a = high;
                            }
                            else {
                                a = byte.MaxValue;
                            }
                        }

                        // The low 24 bits are kept and the top byte is replaced with the chosen
                        // alpha.
                        a0 = (a0 & 0x00FFFFFF) | ((uint)a << 24);
                        *destIterator = a0;
                    }
                }
            }


            /// <summary>
            /// Does nothing unless the mask was marked dirty. The flag is cleared before
            /// OpacityMask is read below, and because that getter calls this method, the cleared
            /// flag stops it from rebuilding again. The mask is regenerated from the source pixels
            /// unless disabled, and then installed as a Gray8 SKBitmap over the same native bytes.
            /// </summary>
            internal unsafe void EnsureOpacityMaskCleared() {
                if (_isOpacityMaskDirty) {
                    var size = _opacityMaskSize;
                    _isOpacityMaskDirty = false;
                    _ClearOpacityMask(size.Width, size.Height);
                    if (!IsOpacityMaskDisabled) {
                        ImageUtility.CreateGeoPlateOpacityMask((uint*)_opacityMaskSource,
                            OpacityMask, _opacityMaskSize.Width, _opacityMaskSize.Height);
                        if (OpacityMaskBitmap == null) {
                            OpacityMaskBitmap = Bitmap._CreateDestSKBitmap(0, 0, false);
                        }

                        SkiaSharp.SKImageInfo info = new SkiaSharp.SKImageInfo(size.Width, size.Height,
                            SkiaSharp.SKColorType.Gray8, SkiaSharp.SKAlphaType.Premul);
                        OpacityMaskBitmap.InstallPixels(info, (IntPtr)OpacityMask);
                    }
                }
            }

            /// <summary>
            /// Only records the source pointer and size. The rebuild happens on the next
            /// OpacityMask access or EnsureOpacityMaskCleared call, so bPtr must stay valid until
            /// then.
            /// </summary>
            internal void MarkOpacityMaskDirty(IntPtr bPtr, int width, int height) {
                _isOpacityMaskDirty = true;
                _opacityMaskSize = new Size(width, height);
                _opacityMaskSource = bPtr;
            }


            /// <summary>
            /// Allocates the native mask buffer on first use, sized s_OpacityMaskByteSize plus a
            /// ClearByteSize tail. It reallocates when width × height exceeds that size and logs
            /// the overflow as a coding error.
            /// </summary>
            internal unsafe byte* OpacityMask {
                get {
                    var count = _opacityMaskSize.Width * _opacityMaskSize.Height;

                    var rallocNeeded = (count > s_OpacityMaskByteSize);
                    if ((_opacityMask == null) | rallocNeeded) {
                        if (_opacityMask != null) {
                            Platform.MemoryManager.DeAllocateMemBlock((IntPtr)_opacityMask,
                                s_OpacityMaskByteSize + ClearByteSize);
                        }

                        if (rallocNeeded) {
                            Log.CodingError(
                                "Charts.Controller.OpacityMask - shared buffer was too small!: {0} > {1} bytes",
                                count, s_OpacityMaskByteSize);

                            // New size is 10% over the request plus 8 KB, rounded down to a 16 KB
                            // multiple, e.g. 1,000,000 bytes gives 1,100,000+8,192 >> 14 << 14 =
                            // 1,114,112.
                            s_OpacityMaskByteSize = (int)(count * 1.1) + (8 << 10) >> 14 << 14;
                            System.GC.WaitForFullGCComplete();
                        }

                        _opacityMask = (byte*)Platform.MemoryManager.VirtualAllocAndLockWrap(
                            s_OpacityMaskByteSize + ClearByteSize,
                            "Charts.OpMask");
                        // The zero block is carved from the tail of the first allocation and is
                        // moved to the tail of the new block on every reallocation.
                        if ((nint)s_ClearBytes == IntPtr.Zero || rallocNeeded) {
                            // The tail after the mask region becomes s_ClearBytes and is zeroed
                            // one int at a time, ClearByteSize / 4 ints in all.
                            s_ClearBytes = _opacityMask + s_OpacityMaskByteSize;
                            int* pInt = (int*)s_ClearBytes;
                            for (var i = 0; i < (ClearByteSize >> 2); ++i) {
                                if (*pInt != 0) {
                                    *pInt = 0;
                                }

                                pInt += 1;
                            }
                        }
                    }

                    // Any access rebuilds a pending dirty mask before the pointer is handed out.
                    EnsureOpacityMaskCleared();
                    return _opacityMask;
                }
            }

            public SkiaSharp.SKBitmap OpacityMaskBitmap { get; private set; }

            /// <summary>
            /// Forwards to the layer, so the controller and the layer share one chart image.
            /// </summary>
            internal Bitmaps.Bitbank _chartImage {
                get { return Layer._chartImage; }
            }

            /// <summary>
            /// Returns the chart unchanged when the airport is null or the first unresolved file
            /// does not end in .REF. Otherwise it reads that file as ASCII and strips CR, LF and
            /// NUL. The text before the first underscore is the airport code, whose charts (only
            /// diagrams for a diagram) are searched for one whose first filename starts with the
            /// lowercased text. On a match, chart.Filenames is replaced and the match is returned.
            /// </summary>
            private FileSet _ProcessReferenceChart(Charts.FileSet chart, Airport.Header airport) {
                if (airport.IsNull) {
                    return chart;
                }

                FileSet returningChart = chart;
                chart.Airport = airport;
                var unresFiles = chart.UnresolvedFilenames;

                if (unresFiles != null && unresFiles.Count > 0 && unresFiles[0].Filename.ToUpper().EndsWith(".REF")) {
                    byte[] buffer = null;
                    var stream = chart.CondoFile.GetFile(unresFiles[0].Filename, ref buffer);
                    var size = Convert.ToInt32(stream.Length);
                    var s = Encoding.ASCII.GetString(buffer, 0, size)
                        .Replace("\r", "")
                        .Replace("\n", "")
                        .Replace("\0", "");
                    stream.Close();
                    stream.Dispose();
                    var aptCode = s.Substring(0, s.IndexOf("_"));

                    AirportCharts newAirport;
                    if (chart.IsDiagram) {
                        newAirport = AirportCharts.CreateDiagramsOnly(aptCode, chart.State);
                    }
                    else {
                        newAirport = AirportCharts.Create(aptCode, chart.State);
                    }

                    s = s.ToLower();
                    // Null means no search has run yet. After one failed search, foundFile is set
                    // to false, so a second failed search breaks at the null check. The name is
                    // therefore tried at most twice.
                    bool? foundFile = null;
                    while (true) {
                        foreach (var fileset in newAirport.AllCharts) {
                            if (fileset.Filenames != null && fileset.Filenames.Count > 0 &&
                                fileset.Filenames[0].Filename.ToLower().StartsWith(s)) {
                                returningChart = fileset;
                                chart.Filenames = fileset.Filenames;
                                foundFile = true;
                                break;
                            }
                        }

                        if (foundFile != null) {
                            break;
                        }

                        foundFile = false;
                        var idxMin = s.IndexOf("_min_");
                        if (idxMin < 0) {
                            break;
                        }

                        // Replaces "_min_" and the two characters after it with "_min_c_". For
                        // example, "abc_min_a_1" becomes "abc_min_c_1".
                        s = s.Substring(0, idxMin) + "_min_c_" + s.Substring(idxMin + 7);
                    }
                }

                return returningChart;
            }

            /// <summary>
            /// Only the PlateOverlay layer keeps peers. The list is cleared when the chart class
            /// differs. It is rebuilt from the airport's charts of the same type when the list is
            /// empty or belongs to another airport.
            /// </summary>
            public void LoadPeers(Charts.FileSet chart) {
                if (Layer == Charts.GeorefPlateLayer.PlateOverlay) {
                    var peers = PeerPlates;
                    if (peers.Count > 0 && peers[0].ChartClassNamePlural != chart.ChartClassNamePlural) {
                        peers.Clear();
                    }

                    if ((peers.Count == 0) || ((string)peers[0].Airport.AirportCode != (string)chart.Airport.AirportCode)) {
                        peers.Clear();
                        var lookForCharts = Charts.AirportCharts.Create(chart.AirportCode, chart.State);
                        var peerType = lookForCharts.GetListByType(chart.ChartType);
                        if (peerType != null) {
                            foreach (var c in peerType) {
                                peers.Add(c);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Queues an action for _LoadImageLoop. The lock guards the queue, which the loop
            /// dequeues from another thread.
            /// </summary>
            public static void SubmitLoadingAction(object reason, Action action) {
                lock (s_LoadingActions) {
                    s_LoadingActions.Enqueue((reason, action));
                }
            }

            /// <summary>
            /// Polls until shutdown, sleeping 4 ms while the queue looks empty. The count is
            /// checked again under the lock before dequeuing. An action's exception is logged with
            /// its reason and the loop continues.
            /// </summary>
            private static void _LoadImageLoop() {
                object reason = null;
                Action action = null;
                while (!(CurrentState.IsAppShuttingDown)) {
                    try {
                        if (s_LoadingActions.Count == 0) {
                            lorriRo.Utilities.ThreadSleep(4);
                            continue;
                        }

                        lock (s_LoadingActions) {
                            if (s_LoadingActions.Count > 0) {
                                (reason, action) = s_LoadingActions.Dequeue();
                            }
                        }

                        try {
                            action();
                        }
                        catch (Exception ex) {
                            Log.Error("_LoadImageLoop() -failure: {0}, {1}", reason, ex);
                        }
                    }
                    catch (Exception ex) {
                        Log.Error("_LoadImageLoop() - LOOP failure: {0}, {1}", reason, ex);
                        continue;
                    }
                }
            }

            /// <summary>
            /// Windowed diagrams load in the background; every other chart loads synchronously on
            /// the calling thread.
            /// </summary>
            private FileSet _LoadChart(Charts.FileSet chart, Airport.Header airport, bool nightMode,
                bool ensureVisible) {
                if (chart.ChartType == Charts.Type.Diagram && !FileSet.ShowInFullScreen) {
                    return _DelayLoadDiagram(chart, airport, nightMode, ensureVisible);
                }

                return _2LoadChart(chart, airport, nightMode, ensureVisible);
            }

            /// <summary>
            /// On the first request for a chart, it records that chart as requested, clears the
            /// last result, queues the load and returns null. The worker stores its result only if
            /// the chart is still the latest request, then schedules ShowChart for the next tick.
            /// That repeat call matches _lastReqChart and returns the stored result at once. A
            /// newer request in between replaces _lastReqChart, which drops the stale result. A
            /// failed load stores null, so repeating that request also returns null.
            /// </summary>
            private FileSet _DelayLoadDiagram(FileSet chart, Airport.Header airport, bool nightMode,
                bool ensureVisible) {
                FileSet workingChart = _lastChart,
                        workingReqChart = _lastReqChart;
                if (chart == workingReqChart) {
                    return workingChart;
                }

                lock (Lock) {
                    _lastChart = null;
                    _lastReqChart = chart;
                }

                SubmitLoadingAction(chart, () => {
                    var copyChart = _2LoadChart(chart, airport, nightMode, ensureVisible);
                    lock (Lock) {
                        if (chart == _lastReqChart) {
                            _lastChart = copyChart;
                        }
                    }
                    // The loaded diagram is handed on: asking again for the chart last requested
                    // takes its result and shows it.
                    if (copyChart != null && chart == _lastReqChart) {
                        Platform.Instance.ExecuteOnNextTick(() => ShowChart(chart, ensureVisible));
                    }
                });
                return null;
            }

            /// <summary>
            /// Runs under Lock and returns the resolved chart only when the image loaded with
            /// non-null bits. This happens through the early return inside the lambda. A negative
            /// clamped page, an exception, or image bits at IntPtr.Zero all reach the null
            /// assignment at the end. Inverted layer colors flip the night-mode flag used in the
            /// cache key.
            /// </summary>
            private FileSet _2LoadChart(Charts.FileSet chart, Airport.Header airport, bool nightMode,
                bool ensureVisible) {
                EnsureChartFromFlightPlan(chart);
                FileSet resultChart = chart;
                var invertColors = nightMode;
                if (Layer.AreColorsInverted) {
                    invertColors = !invertColors;
                }

                lorriRo.Lock.Execute(Lock, "GeoefPlateLayer.LoadChart", () => {
                    try {
                        resultChart = _ProcessReferenceChart(chart, airport);

                        LoadPeers(chart);

                        var p = MathUtil.Clamp(resultChart.Page, 0, resultChart.Filenames.Count - 1);
                        if (p < 0) {
                            resultChart = null;
                        }
                        else {
                            var file = resultChart.Filenames[p];

                            // Legends are decoded straight from the container file with the
                            // opacity mask disabled. Their display name comes from the filename.
                            if (resultChart.IsLegend) {
                                IsOpacityMaskDisabled = true;
                                byte[] buffer = null;
                                var stream = resultChart.CondoFile.GetFile(file.Filename, ref buffer);
                                var bitmap = Bitmaps.Create(file.Filename, stream, false);
                                Layer._chartImage = ImageUtility.BitmapToBitbank("Legend", bitmap);
                                resultChart.NiceName = lorriRo.MapLayers.ChartInfoM.NiceNameFromFilename(file.Filename);
                                AviationMap.Instance.ShowZoomLevel();
                            }
                            else {

                                IsOpacityMaskDisabled = false;
                                // The key joins container path, filename and both color flags, so
                                // one date-stamped image is reused only for an identical load.
                                // Only the PlateOverlay controller stamps dates and updates that
                                // one-entry cache.
                                string key = resultChart.CondoFile.CondoFilename.Filepath + file.Filename +
                                             invertColors.ToString() + nightMode.ToString();
                                if (key == _lastDateStampedKey) {
                                    Layer._chartImage = _lastDateStampedChart;
                                }
                                else {
                                    Action<IntPtr, Size, Bitmaps.Bitbank> imagePost = (pBits, size, destBB) => {
                                        if (this == PlateOverlay) {
                                            _AddChartDates(pBits, size, resultChart);
                                            _lastDateStampedChart = destBB;
                                            _lastDateStampedKey = key;
                                        }
                                    };
                                    var condoRootFilename = resultChart.CondoFile.CondoFilename.Filepath.Replace(".dat", "");
                                    var newBB = LoadChartImage(condoRootFilename, file.Filename,
                                        nightMode, resultChart.HasGeorefInfo, Layer.AreColorsInverted, imagePost);

                                    Layer._chartImage = newBB;
                                }
    
                            }

                            resultChart.IsNightMode = nightMode;

                            Layer.IsLastLoadedChart_NonGeoRef = !chart.HasGeorefInfoAndNotFullscreen;
                            GeorefPlateLayer.TempMapModeType =
                                FileSet.ShowInFullScreen || !chart.HasGeorefInfo ? AviationMap.ModeType.NonGeorefPlates : CurrentState.LastNormalMapViewMode;
                            resultChart.AreColorsInverted = Layer.AreColorsInverted;

                            Layer._mapScaleUsedForCalculation = -1;
                            if (_chartImage.pBits != IntPtr.Zero) {
                                if (resultChart.HasGeorefInfo) {
                                    Layer._georefInfo = resultChart.GeorefInfo;
                                }
                                else {
                                    // Charts without georef data get synthetic georef info. It is
                                    // centered on the airport, or on the map center when the
                                    // airport is invalid, with no rotation. Point (0.5, 0.5) is at
                                    // the center and point (0.5, 0.0) is 0.4 degrees of longitude
                                    // less. For legends the offset scales with image height, so a
                                    // 1700-pixel legend gets 0.8 degrees.
                                    Layer._georefInfo = new GeoRefData();
                                    Layer._georefInfo.CenterLocation = airport.IsValid
                                        ? airport.Location
                                        : AviationMap.Instance.CenterLocation;
                                    Layer._georefInfo.Rotation = Angle.Zero;
                                    Layer._georefInfo.RefPoints = new List<GeoRefPoint>();
                                    var aptLoc = Layer._georefInfo.CenterLocation;
                                    var lonOffsetDeg = 0.4;
                                    if (chart.IsLegend) {
                                        lonOffsetDeg *= Layer._chartImage.Height / 850.0;
                                    }

                                    aptLoc.Longitude -= Coordinate1.FromDegrees(lonOffsetDeg);
                                    Layer._georefInfo.RefPoints.Add(new GeoRefPoint(0.5, 0.0, aptLoc));
                                    Layer._georefInfo.RefPoints.Add(new GeoRefPoint(0.5, 0.5,
                                        Layer._georefInfo.CenterLocation));
                                }


                                // The ensure-visible request is handed to the layer, which acts on
                                // it on its next render.
                                if (ensureVisible) {
                                    Layer._ensureVisibleNextRender = true;
                                }

                                return;
                            }
                            else if (resultChart.HasGeorefInfo) {
                                Layer._georefInfo = resultChart.GeorefInfo;
                            }
                        }
                    }
                    catch (Exception ex) {
                        Log.Exceptions.Log("Error loading plate", ex);
                    }

                    resultChart = null;
                }, 300);
                return resultChart;
            }

            /// <summary>
            /// Builds the "dd MMM yyyy to dd MMM yyyy" range in upper case. It renders the range
            /// into two vertical stamps and blits them at y = 450: one at x = 6 and one 5 pixels in
            /// from the right edge. Failures are logged and the image is left as it was.
            /// </summary>
            private void _AddChartDates(IntPtr pBits, Size size, FileSet chart) {
                try {
                    var isNightMode = CurrentState.IsNightMode;
                    if (Layer.AreColorsInverted) {
                        isNightMode = !isNightMode;
                    }

                    var dateStr = (chart.ActivationDate.ToString("dd MMM yyyy") + " to " +
                                   chart.ExpirationDate.ToString("dd MMM yyyy")).ToUpperInvariant();

                    _CreateDateStamp(dateStr, isNightMode, ref s_dateStampedImages);

                    var topLeftPoint = new Point(6, 450);
                    var topRightPoint = new Point(size.Width - 5 - s_dateStampedImages[0].Width, 450);

                    _ApplyDateStamp(pBits, size, s_dateStampedImages[0], topLeftPoint);
                    _ApplyDateStamp(pBits, size, s_dateStampedImages[1], topRightPoint);
                }
                catch (Exception ex) {
                    Log.ErrorLimited("AddChartDates() - failed: {0}, {1}", chart, ex);
                }
            }

            /// <summary>
            /// Copies the stamp at scale 1.0 into a destination whose pitch is width × 4, so the
            /// destination must be a tightly packed 32-bit image. Failures are logged rather than
            /// thrown.
            /// </summary>
            private void _ApplyDateStamp(IntPtr pBits, Size size, Bitmaps.Bitbank dateStamp, Point targetLoc) {
                var sourceRect = new Rectangle(0, 0, dateStamp.Width, dateStamp.Height);

                try {
                    ImageUtility.FastBlitZoom(dateStamp.pBits,
                        dateStamp.Size,
                        dateStamp.Pitch,
                        sourceRect,
                        pBits,
                        size,
                        size.Width * 4,
                        targetLoc, 1.0);
                }
                catch (Exception ex) {
                    Log.ErrorLimited("ApplyDateStamp() - failed: {0}", ex);
                }
            }

            /// <summary>
            /// Reuses the caller's two-element array, or creates two 20 × 260 banks when it is
            /// null. The shared 260 × 20 source bitmap is filled white, and the text is drawn in
            /// darker gray after the bits are unlocked. That strip is then rotated by −π/2 into the
            /// right stamp and +π/2 into the left, both centered from (130, 10) onto (10, 129),
            /// with the left one shifted one pixel. Returns false on failure.
            /// </summary>
            private bool _CreateDateStamp(string dateStr, bool useNight, ref Bitmaps.Bitbank[] results) {
                Bitmaps.Bitbank _bb_left;
                Bitmaps.Bitbank _bb_right;

                if (results == null) {
                    results = new[] {
                        _bb_left = new Bitmaps.Bitbank("LeftDateStamp", 20, 260),
                        _bb_right = new Bitmaps.Bitbank("RightDateStamp", 20, 260)
                    };
                }
                else {
                    _bb_left = results[0];
                    _bb_right = results[1];
                }

                var area = new Rectangle(0, 0, 260, 20);
                if (s_DateStampSource == null) {
                    s_DateStampSource = new Bitmap(260, 20);
                }

                var singletonBitmap = s_DateStampSource;
                BitmapData singletonBitmapData = null;
                try {
                    singletonBitmapData = singletonBitmap.LockBits(area, ImageLockMode.WriteOnly,
                        Bitmaps.PixelFormat);
                    iColor c = (iColor)iColors.White;
                    ImageUtility.FillRectangle(singletonBitmapData.Scan0, 260, 20, singletonBitmapData.Stride, area, c);
                }
                catch (Exception ex) {
                    Log.ErrorLimited("CreateDateStamp() - failed: {0}, {1}", dateStr, ex);
                    return false;
                }
                finally {
                    // Unlocking in finally releases the bits both after success and after a failed
                    // fill, before DrawText draws on the bitmap.
                    if (singletonBitmapData != null) {
                        singletonBitmap.UnlockBits(singletonBitmapData);
                    }
                }

                var gray = (iColor)iColors.Gray_Darker;
                var font = iFonts.Tahoma12Bold;
                iFont.Drawing.DrawText(dateStr, font, singletonBitmap, (System.Drawing.Color)gray, area, true, 1.0f);

                try {
                    singletonBitmapData = singletonBitmap.LockBits(area, ImageLockMode.ReadOnly,
                        Bitmaps.PixelFormat);

                    var srcPoint_right = new Point(130, 10);
                    var destPoint_right = new Point(10, 129);
                    ImageUtility.RotateFromToIntAccHelper16BitAreaMappedZoom(

                        singletonBitmapData.Scan0,
                        260, 20,
                        srcPoint_right.X, srcPoint_right.Y,
                        0, 260,
                        0, 20,
                        singletonBitmapData.Stride,

                        _bb_right.pBits,
                        20, 260,
                        destPoint_right.X, destPoint_right.Y,
                        _bb_right.Pitch, (-Utilities.Geo.HalfPi), 1.0);

                    // The left stamp's destination is moved one pixel left of the right stamp's.
                    var xOffset = -1;
                    var srcPoint_left = new Point(130, 10);
                    var destPoint_left = new Point(10 + xOffset, 129);
                    ImageUtility.RotateFromToIntAccHelper16BitAreaMappedZoom(

                        singletonBitmapData.Scan0,
                        260, 20,
                        srcPoint_left.X, srcPoint_left.Y,
                        0, 260,
                        0, 20,
                        singletonBitmapData.Stride,

                        _bb_left.pBits,
                        20, 260,
                        destPoint_left.X, destPoint_left.Y,
                        _bb_left.Pitch, (Utilities.Geo.HalfPi), 1.0);
                }
                catch (Exception ex) {
                    Log.ErrorLimited("CreateDateStamp() - failed: {0}, {1}", dateStr, ex);
                    return false;
                }
                finally {
                    if (singletonBitmapData != null) {
                        singletonBitmap.UnlockBits(singletonBitmapData);
                    }
                }

                return true;
            }
        }
    }
}
