/*
 * Holds the map view's state (center, scale, rotation, orientation, mode and quick-draw flag) and
 * the operations that move it. Most setters compare against the stored value and call
 * SetMapChanged, which keeps only the first reason for a pending redraw. Center moves end in
 * SetCenterLocation, which clamps the coordinate, marks the projection dirty and re-restricts the
 * zoom level. The modified and focal-point variants first shift the target so it lands under a
 * screen point from CenterModifier, using a scratch copy of the projection. FitAreaToScreen
 * derives a new scale and center for a geographic rectangle and either applies them at once or
 * hands them to ZPAnimator.
 */
#define LABEL_LOGGING

using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

using static lorriRo.Airspace;


using Angle = lorriRo.Angle;
using ThreadState = System.Threading.ThreadState;
using LTN = lorriRo.Time;

using pb = global::Google.Protobuf;
using MET = lorriRo.MET;
using lorriRo.Data;
using static lorriRo.Charts;
using lorriRo.Forms;
using lorriRo.MapLayers;
using static lorriRo.Map;
using static lorriRo.Coordinate;
using System.Drawing.Imaging;
using lorriRo.Database;
using lorriRo.Licensing;
using static lorriRo.Platform;
using lorriRo.Adsb;
using static lorriRo.Adsb.NOTAM;

namespace lorriRo
{
    public partial class AviationMap
    {
        #region Private fields


        public Map _map
        {
            get { return __map; }

            // The setter is marked Synchronized, so assignments lock on this AviationMap instance
            // and are serialized with its other synchronized members; the getter takes no lock.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set { __map = value; }
        }

        public void SetTerrainLayerOpacity(int opacity)
        {
            MapLayers.Terrain2D.Opacity = opacity;
            SetMapChanged("TerrainLayerOpacityChanged");
        }

        public TapHoldAnimator _tapHoldAnimator
        {
            get { return __tapHoldAnimator; }

            // Moves the TapHoldComplete subscription from the previous animator to the new one, so
            // only the current animator reaches _tapHoldAnimator_TapHoldComplete. Removing with a
            // fresh delegate works because delegates to the same method and target compare equal.
            // Assigning null only unsubscribes.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // ReSharper disable once ConvertToLocalFunction
                TapHoldAnimator.TapHoldCompleteEventHandler thcH = _tapHoldAnimator_TapHoldComplete;

                if (__tapHoldAnimator != null)
                    __tapHoldAnimator.TapHoldComplete -= thcH;

                __tapHoldAnimator = value;

                if (__tapHoldAnimator != null)
                    __tapHoldAnimator.TapHoldComplete += thcH;
            }
        }

        public Speed AirplaneSpeed { get { return CurrentState.Aircraft.Speed; } }


        public Angle AirplaneCourse
        {
            get { return _airplaneCourse; }
            set
            {
                // Only a real change requests a redraw; assigning the same course leaves the
                // map-changed flag untouched.
                if (value != _airplaneCourse)
                {
                    _airplaneCourse = value;
                    SetMapChanged("AirplaneCourse.Set");
                }
            }
        }

        public AirplaneLayer AirplaneLayer
        {
            get
            {
                // The layer is cached lazily. It stays null and is looked up again on every read
                // until an Airplane entry exists in _allVectorLayers. An entry of another type
                // also yields null through the as-cast.
                if (_airplaneLayer == null && _allVectorLayers.ContainsKey(VectorLayerType.Airplane))
                    _airplaneLayer = _allVectorLayers[VectorLayerType.Airplane] as AirplaneLayer;
                return _airplaneLayer;
            }
        }



        public Coordinate.Reference AirplaneLocation
        {
            get { return _airplaneLocation; }
        }

        public Altitude AirplaneAltitude
        {
            get { return _airplaneAltitude; }
        }

        public bool CanZoomIn
        {
            get
            {
                var max = CurrentState.PersistentState.FindMinMapScale(MapModeType);
                // Shifts bind looser than multiplication and tighter than comparison, so this
                // reads Scale > (max*17)/16. With max 1600 the threshold is 1700, a one-sixteenth
                // margin above the value from FindMinMapScale.
                return Scale > max * 17 >> 4;
            }
        }

        public bool CanZoomOut
        {
            get
            {
                // This reads Scale < (min*15)/16. For example, min 3200 gives 3000, so zooming out
                // stops one-sixteenth short of the value from FindMaxMapScale.
                var min = CurrentState.PersistentState.FindMaxMapScale(MapModeType);
                // The fixed value of 15 is because the max scale (17) was too small an area for just a single ARTCC in lorriRoAviationGPS
                // which caused the ARTCC info to not show in some cases
                return Scale < min * 15 >> 4;
            }
        }

        public Coordinate CenterLocationAbs
        {
            set
            {
                SetCenterLocation(value, true, "AbsSet");
            }
            get
            {
                return CenterLocation;
            }
        }


        public Coordinate CenterLocation
        {
            set
            {
                // An equal assignment returns before any clamping, redraw request or zoom
                // restriction.
                if (_centerLocation == value)
                    return;

                SetCenterLocation(value, true, "CenterLocation.Set");
            }
            get
            {
                return _centerLocation;
            }
        }

        public void SetModifiedCenterLocation(Coordinate c)
        {
            SetModifiedCenterLocation(c, 1.0);
        }

        /// <summary>
        /// The current scale stands if it lies between 0.75x the minZoom scale and 1.33x the
        /// maxZoom scale; otherwise it snaps to that level's scale. A maxZoom past the end of
        /// ScalesPerZoomLevel leaves the upper bound effectively open. minZoom must be a valid
        /// index.
        /// </summary>
        public void SetModifiedCenterLocationAndClampZoom(Coordinate c, int minZoom, int maxZoom)
        {
            var min = (int)Math.Round(ScalesPerZoomLevel[minZoom] * 0.75, 0);
            var max = 999999999;
            if (maxZoom < ScalesPerZoomLevel.Length)
                max = (int)Math.Round(ScalesPerZoomLevel[maxZoom] * 1.33, 0);

            var newScale = Scale;

            if (newScale < min)
                newScale = ScalesPerZoomLevel[minZoom];
            else if (newScale > max)
                newScale = ScalesPerZoomLevel[maxZoom];

            // Example: ScalesPerZoomLevel[minZoom] of 1000 gives min 750, so a current Scale of
            // 700 becomes 1000 and the ratio passed on is 1000/700, about 1.43.
            var scaleRatio = (double)newScale / Scale;

            SetModifiedCenterLocation(c, scaleRatio);
        }

        public void SetModifiedCenterLocationAndZoom(Coordinate c, int newZoom)
        {
            var newScale = ScalesPerZoomLevel[newZoom];
            SetModifiedCenterLocationAndScale(c, newScale);
        }

        public void SetModifiedCenterLocationAndScale(Coordinate c, int newScale)
        {
            var scaleRatio = (double)newScale / Scale;
            SetModifiedCenterLocation(c, scaleRatio);
        }

        /// <summary>
        /// Returns ctr shifted by the offset between the current center and the coordinate under
        /// the CenterModifier's screen point. That is the center which would place ctr under that
        /// point at the current scale. Without a CenterModifier, ctr comes back unchanged.
        /// </summary>
        public Coordinate GetModifiedCenterLocation(Coordinate ctr)
        {
            if (CenterModifier == null)
                return ctr;

            var screenCtr = CenterModifier.GetModifiedScreenCenter();

            Coordinate currCtr = CenterLocation;
            // The recompute runs on the scratch _offsetProjection, so the live projection's cached
            // state is not disturbed.
            Projection.CopyTo(_offsetProjection);
            _offsetProjection.PreCompute(ZoomLevel, CenterLocation, Scale, Rotation);
            Coordinate modFocalPointCoords = _offsetProjection.ScreenXYToCoord(screenCtr.X, screenCtr.Y);

            var ar = Coordinate.FromBaseUnits(
                             currCtr.Latitude.BaseUnits - modFocalPointCoords.Latitude.BaseUnits,
                             currCtr.Longitude.BaseUnits - modFocalPointCoords.Longitude.BaseUnits);

            var newCenter = ctr + ar;

            return newCenter;
        }


        /// <summary>
        /// The center moves first, then the scale becomes (int)(Scale * scaleRatio). With a
        /// CenterModifier, the focal offset is therefore computed at the old scale, because
        /// OffsetCenterLocationToFocalPoint receives Scale unchanged. Example: Scale 4000 with
        /// ratio 0.5 gives 2000.
        /// </summary>
        public void SetModifiedCenterLocation(Coordinate c, double scaleRatio)
        {
            if (CenterModifier == null)
                SetCenterLocation(c, true, "SetModCtrLoc");
            else
            {
                var screenCtr = CenterModifier.GetModifiedScreenCenter();
                OffsetCenterLocationToFocalPoint(screenCtr, c, scaleRatio, Scale);
            }

            // Clears the wait before a small scale change may render, so the following SetScale is
            // not held back by that delay.
            _earliestTimeToRenderSmallScaleChange = LTN.Zero;
            var newScale = (int)(Scale * scaleRatio);
            SetScale(newScale);
        }

        public void SetFocalLocation(Coordinate c)
        {
            if (CenterModifier == null)
                SetCenterLocation(c, true, "SetFocalLoc");
            else
            {
                var screenCtr = CenterModifier.GetModifiedScreenCenter();

                Coordinate fullScreenCtr;
                // The center is offset to the screen focal point returned by GetScreenFocalPoint,
                // with the scale left unchanged.
                screenCtr = CenterModifier.GetScreenFocalPoint(out fullScreenCtr);

                OffsetCenterLocationToFocalPoint(screenCtr, c, 1.0, Scale);
            }

            // Pushes the current _scale and Rotation to ImageManager even though the scale itself
            // does not change here.
            ImageManager.SetViewMapScaleAndRotate("OnChangeScale", _scale, Rotation);
        }


        public void CropScreenToOwnshipAndPoint(Coordinate loc, bool showQV, object focusItem)
        {
            CropScreenToOwnshipAndPoint(loc, showQV, focusItem, 5);
        }


        /// <summary>
        /// Fits the rectangle spanning the aircraft and loc on screen, no closer than minZoom. The
        /// size ratio is 2 for north-up and 3 otherwise. In FitAreaToScreen a larger ratio gives a
        /// larger resulting scale value.
        /// </summary>
        public void CropScreenToOwnshipAndPoint(Coordinate loc, bool showQV, object focusItem, int minZoom)
        {
            var ar = GeoRectangle.FromPoints(CurrentState.Aircraft.Location, loc);
            float ratio = CurrentState.Settings.MapOrientation == Map.OrientationMode.NorthUp ? 2 : 3;
            Instance.FitAreaToScreen(ar, ratio, true, minZoom);
            // After 420 ms, shows context options for loc and focusItem, unless a modal form is
            // open by then.
            if (showQV)
                Platform.Instance.ExecuteDelayedAction(LTN.FromMilliseconds(420),
                                                       () =>
                                                       {
                                                           if (iForm.ActiveModalForm == null)
                                                           UI.Instance.ShowContextOptions(loc, focusItem, true);
                                                       });
        }

        public int FitAreaToScreen(GeoRectangle fullArea, double sizeRatio, bool snapIt = false)
        {
            return FitAreaToScreen(fullArea, sizeRatio, snapIt, 0);
        }
        public int FitAreaToScreen(GeoRectangle fullArea, double sizeRatio, bool snapIt, int minZoom)
        {            
            return FitAreaToScreen(fullArea, sizeRatio, snapIt, false, minZoom);
        }

        /// <summary>
        /// Returns the chosen scale. This is the current map scale when the visible area or the
        /// ratios are degenerate, and the unchanged Scale when only a tiny recenter would be
        /// needed. Otherwise it is newScale, applied at once when snapping or animated by
        /// ZPAnimator.
        /// </summary>
        public int FitAreaToScreen(GeoRectangle fullArea, double sizeRatio, bool snapIt, bool forceAnim, int minZoom)
        {
            Log.Info("FitAreaToScreen(): {0}, {1}, {2}, {3}, {4}", fullArea, sizeRatio, snapIt, forceAnim, minZoom);

            // Fitting an area ends airplane tracking. The scale to resume at is saved unless
            // SetNextResumeTrackingScale was false, and the flag is then re-armed.
            if (TrackingAirplane)
            {
                if (SetNextResumeTrackingScale)
                    ResumeTrackingScale = Scale;
                SetNextResumeTrackingScale = true;
                TrackingAirplane = false;

            }

            // Before EarliestTimeToZoomPanAnimate, the change is forced to snap instead of
            // animating.
            if (!snapIt && Time.ApplicationTime < EarliestTimeToZoomPanAnimate)
                snapIt = true;

            // screenTopY divides the screen size when computing the center shift below. It is 70
            // with the plate browser and 20 otherwise. Landscape plate browsing overrides it and
            // switches to width-based shifting.
            var isPlateView = UI.Instance.IsPlateBrowserShowing;
            double screenTopY = isPlateView ? 70 : 20;

            bool useWidth = true;

            bool rotIs90 = Rotation.Degrees == 90 || Rotation.Degrees360 == 270;
            bool rotIs180 = Rotation.Degrees == 180 || Rotation.Degrees360 == 270;

            if (Constants.IsLandscapeMode && UI.Instance.IsPlateBrowserShowing)
            {
                // These values assume that the screen width zoom is desired in the plate browser, and the portrait requests tiles down from the top.
                screenTopY = rotIs90 ? MapModeType == ModeType.NonGeorefPlates ? 60 : 40 : 170;
                if (MapModeType == ModeType.NonGeorefPlates && !rotIs90)
                    sizeRatio *= 0.9;
                useWidth = false;
            }


            Coordinate ctr = fullArea.GetCenter();
            // rect is the geographic bounding box the map currently shows, and the fit is computed
            // relative to it; a zero-size box returns the map's scale unchanged.
            var rect = _map.MapInfo.GeoPoly.GeoMbr;

            if (rect.IsZeroSize())
                return _map.MapInfo.Scale;

            Coordinate1 heightCpu = rect.GetHeight();
            Coordinate1 widthCpu = rect.GetWidth() ;
            var scrWidth = Constants.Width;
            var scrHeight = Constants.Height;

            // With EFIS sharing the screen, only half the height (portrait) or half the width
            // (landscape) is map. Both the pixel size and the visible geographic extent on that
            // axis are halved.
            if (EFIS.Instance.IsActive && !EFIS.Instance.IsFullScreen)
            {
                if (Constants.IsPortraitMode)
                {
                    scrHeight >>= 1;
                    heightCpu.BaseUnits >>= 1;
                }
                else
                {
                    scrWidth >>= 1;
                    widthCpu.BaseUnits >>= 1;
                }
            }


            // pixRatio and pixRatio1 are the area's width and height as fractions of the visible
            // extent. A value at or below 1e-05 makes the method log a warning and return the
            // current map scale.
            var curAreaSize = fullArea.GetHeight();
            var pixRatio = (double)fullArea.GetWidth().BaseUnits / widthCpu.BaseUnits;
            var pixRatio1 = (double)curAreaSize.BaseUnits / heightCpu.BaseUnits;

            if (pixRatio <= 1e-05 || pixRatio1 <= 1e-05)
            {
                Log.Warn("FitAreaToScreen() - full Area too small: {0}, {1}, {2}", fullArea, pixRatio, pixRatio1);
                return _map.MapInfo.Scale;
            }

            double drawHeightPix = 0;
            int centerOffsetPix = 0;
            // The larger fraction governs so that both axes fit. Example: an area a quarter of the
            // visible width and half its height, with sizeRatio 2, gives scaleOffset 2 × 0.5 =
            // 1.0, so the scale stays put.
            var scaleOffset = sizeRatio * ((pixRatio > pixRatio1) ? pixRatio : pixRatio1);

            // In landscape plate view without a 90-degree rotation, an area wider than it is tall
            // is scaled by a further 1.3x.
            if (Constants.IsLandscapeMode && !rotIs90 && isPlateView && fullArea.GetWidth().BaseUnits > fullArea.GetHeight().BaseUnits)
            {
                scaleOffset *= 1.3;
            }

            // Within 1 percent of the current scale, the change is treated as a pure recenter and
            // the factor becomes exactly 1, so newScale equals Scale.
            var isJustShiftCenter = scaleOffset > 0.99 && scaleOffset < 1.01;

            if (isJustShiftCenter)
                scaleOffset = 1;

            int newScale = (int)(Scale * scaleOffset);

            // newScale may not go below the scale of minZoom. cpuScaleRatio is measured against
            // the current Scale, so it reflects that clamp while scaleOffset does not.
            int minScale = ScalesPerZoomLevel[minZoom];
            if (newScale < minScale)
                newScale = minScale;

            var cpuScaleRatio = (double)newScale / Scale;

            // Shifts the target center along one axis by the scaled visible extent divided by
            // (screen size / screenTopY). Example: scrHeight 800 and screenTopY 20 give
            // drawHeightPix 40, so scaleOffset 1 and a visible height of 400000 base units move
            // the center 10000 units. Rotation chooses latitude or longitude, and the sign flips
            // when rotIs180 is set.
            if (useWidth)
            {
                if (rotIs90)
                {
                    drawHeightPix = scrHeight / screenTopY;
                    centerOffsetPix = (int)((scaleOffset * heightCpu.BaseUnits) / drawHeightPix);
                    if (rotIs180)
                        centerOffsetPix *= -1;
                    ctr.Longitude.BaseUnits += centerOffsetPix;
                }
                else
                {
                    drawHeightPix = scrHeight / screenTopY;
                    centerOffsetPix = (int)((scaleOffset * heightCpu.BaseUnits) / drawHeightPix);
                    if(rotIs180)
                        centerOffsetPix *= -1;
                    ctr.Latitude.BaseUnits -= centerOffsetPix;
                }
            }
            else
            {
                if (rotIs90)
                {
                    drawHeightPix = scrWidth / screenTopY;
                    centerOffsetPix = (int)((scaleOffset * widthCpu.BaseUnits) / drawHeightPix);
                    if (rotIs180)
                        centerOffsetPix *= -1;
                    ctr.Latitude.BaseUnits += centerOffsetPix;
                }
                else
                {
                    drawHeightPix = scrWidth / screenTopY;
                    centerOffsetPix = (int)((scaleOffset * widthCpu.BaseUnits) / drawHeightPix);
                    if (rotIs180)
                        centerOffsetPix *= -1;
                    ctr.Longitude.BaseUnits += centerOffsetPix;
                }
            }

            // The bounding box is rescaled about its own center by scaleOffset and stored into
            // MapInfo.Bounds before the focal point is read.
            Coordinate size = rect.GetSize();
            size.Latitude.BaseUnits = (int)(size.Latitude.BaseUnits * scaleOffset);
            size.Longitude.BaseUnits = (int)(size.Longitude.BaseUnits * scaleOffset);

            rect = GeoRectangle.FromCenterAndSize(rect.GetCenter(), size);

            _map.MapInfo.Bounds.GeoPoly.GeoMbr = rect;
            Coordinate focalPoint;
            GetScreenFocalPoint(out focalPoint);

            // A pure recenter is dropped when its target lies within 2000 base units of the
            // current focal point on both axes. Quick-draw state and render delays are then
            // cleared, and the current Scale is returned.
            if (isJustShiftCenter)
            {
                var off = ctr - focalPoint;
                if (Math.Abs(off.Latitude.BaseUnits) < 2000 && Math.Abs(off.Longitude.BaseUnits) < 2000)
                {
                    CurrentState.App.ForceNextQuickDraw = false;
                    ClearEarliestTimeForNextRender("ZoomAnimNotNeeded");
                    QuickDrawMode = false;
                    ImageManager.EarliestTimeToCombine = LTN.Zero;
                    return Scale;
                }
            }


            // Nothing happens when the focal point and the scale already both match.
            if (focalPoint != ctr || Scale != newScale)
            {
                // Snapping applies the center and scale immediately, disables the next fast zoom
                // and quick draw, and clears render delays. It requests a redraw now and again
                // after 1000 ms. Otherwise ZPAnimator animates to ctr and newScale.
                if (snapIt)
                {
                    DisableNextFastZoom = true;
                    SetModifiedCenterLocation(ctr, cpuScaleRatio);
                    QuickDrawMode = false;
                    CurrentState.App.ForceNextQuickDraw = false;
                    ImageManager.EarliestTimeToCombine = LTN.Zero;
                    ClearEarliestTimeForNextRender("ZoomAnimComplete");
                    SetMapChanged("FitAreaToScreen");
                    Platform.Instance.ExecuteDelayedAction(LTN.FromMilliseconds(1000),
                        () =>
                        {
                            SetMapChanged("FitAreaToScreenDelayed");
                        });
                }
                else
                    ZPAnimator.Start(ctr, newScale, true, forceAnim, 1);
            }

            return newScale;
        }

        /// <summary>
        /// Places ctr under the screen pixel focalPoint at newScale. A scratch projection at the
        /// current center and newScale gives the coordinate under that pixel, and its difference
        /// from the current center is added to ctr. Example: if the pixel sits 500 units north of
        /// the center, the new center is 500 units south of ctr. The scale is applied before the
        /// center, and airplane tracking is turned off.
        /// </summary>
        public void OffsetCenterLocationToFocalPoint(Point focalPoint, Coordinate ctr, double scaleRatio, int newScale)
        {
            Coordinate currCtr = CenterLocation;
            Projection.CopyTo(_offsetProjection);
            _offsetProjection.PreCompute(ZoomLevel, CenterLocation, newScale, Rotation);
            Coordinate modFocalPointCoords = _offsetProjection.ScreenXYToCoord(focalPoint.X, focalPoint.Y);

            var ar = Coordinate.FromBaseUnits(
                             currCtr.Latitude.BaseUnits - modFocalPointCoords.Latitude.BaseUnits,
                             currCtr.Longitude.BaseUnits - modFocalPointCoords.Longitude.BaseUnits);

            var newCenter = ctr + ar;

            if (newScale != Scale)
                SetScale(newScale);

            TrackingAirplane = false;

            SetCenterLocation(newCenter, true, "OfsCtrLocToFocPt");
        }

        /// <summary>
        /// Clamps latitude to the full bounding area and folds very large longitudes back before
        /// clamping longitude. The allowed longitude range is extended on its minimum side and
        /// pulled in on its maximum side according to the screen width.
        /// </summary>
        private Coordinate ClampCenterLocation(Coordinate loc)
        {
            #region Deal with shifts over international dateline

            var rect = GeoRectangle.FullBoundingArea;
            rect.MinCoordinate.Longitude.BaseUnits -= 23592960;

            // lngOffset is half the screen width in feet divided by 300000, kept between 0 and 30.
            // For example, 1,500,000 ft gives 5, which pulls the maximum longitude in by 5 ×
            // 1966080 = 9830400 base units. A valid location of interest removes that reduction.
            var halfScrWidthFt = ApproximateScreenWidthDistance.Feet >> 1;

            if (halfScrWidthFt < 0)
                halfScrWidthFt = 0;
            var lngOffset = (halfScrWidthFt / 300000);

            if (lngOffset > 30)
                lngOffset = 30;
            if (CurrentState.App.LocationOfInterest.Coordinate.IsValid)
                lngOffset = 0;
            rect.MaxCoordinate.Longitude.BaseUnits -= lngOffset * 1966080;

            #endregion

            loc.Latitude.BaseUnits = MathUtil.Clamp(loc.Latitude.BaseUnits, rect.MinCoordinate.Latitude.BaseUnits,
                rect.MaxCoordinate.Latitude.BaseUnits);

            // Longitudes above 176947200 are shifted down by 707788800 before the clamp.
            if (loc.Longitude.BaseUnits > 176947200)
                loc.Longitude.BaseUnits -= 707788800;

            loc.Longitude.BaseUnits = MathUtil.Clamp(loc.Longitude.BaseUnits, rect.MinCoordinate.Longitude.BaseUnits,
                rect.MaxCoordinate.Longitude.BaseUnits);

            return loc;
        }

        /// <summary>
        /// Every center change in this file ends here. The order is: clamp, null fallback, mark the
        /// projection's center dirty, optional redraw request with reason, set _mapMoved, run
        /// CrazyLocationCorrector, and finally restrict ZoomLevel for the current mode.
        /// </summary>
        public void SetCenterLocation(Coordinate loc, bool triggerMapRender, String reason)
        {
            // The comparison uses the unclamped input. A value equal to the stored center returns
            // early, while one that only clamps to it still runs the rest.
            if (_centerLocation == loc)
                return;

            loc = ClampCenterLocation(loc);

            _centerLocation = loc;
            _EnsureNonNullLatLon();

            _projection.MarkCenterDirty(_centerLocation);
            if (triggerMapRender)
                SetMapChanged(reason);
            _mapMoved = true;

            CrazyLocationCorrector.Correct(loc, ApproximateScreenWidthDistance);

            // This runs last, so PersistentState re-restricts the zoom level for the mode after
            // each move.
            ZoomLevel = CurrentState.PersistentState.RestrictZoomLevel(ZoomLevel, MapModeType);
        }

        /// <summary>
        /// If the stored center is null, it is replaced with the airplane location, or with the
        /// default location when there is no airplane reference. A null airplane location is itself
        /// reset to the default first, and the substitution is logged.
        /// </summary>
        private void _EnsureNonNullLatLon()
        {
            if (_centerLocation.IsNull)
            {
                Coordinate ref1 = Coordinate.Reference.DefaultLocation;
                if (AirplaneLocation != null)
                {
                    if (AirplaneLocation.Location.IsNull)
                    {
                        AirplaneLocation.Location = Coordinate.Reference.DefaultLocation;
                    }
                    ref1 = AirplaneLocation.Location;
                }

                Log.Warn("AviationMapControl.CenterLocation was being set to NULL.  Setting it to Airplane Location: {0}",
                    ref1);
                _centerLocation = ref1;
            }
        }

        public bool IsInstrumentPanelMode
        {
            get { return MapModeType == ModeType.InstrumentsPanel; }
        }

        public bool IsNonGeorefPlatesMode
        {
            get { return MapModeType == ModeType.NonGeorefPlates; }
        }

        /// <summary>
        /// Relies on ModeType's numeric order: every value from Charts upward counts, plus
        /// procedure selection.
        /// </summary>
        public bool IsGeorefMode
        {
            get
            {
                // Modes from Charts up show a georeferenced map.
                return
                    MapModeType >= ModeType.Charts ||
                    IsProcedureSelectionMode;
            }
        }

        public bool IsDiagramOrRealviewShowing
        {
            get { return ImageLayer.IsInstanceRendering || GeorefPlateLayer.GeoDiagramOverlay.IsShowingGeoAptDiagram; }
        }

        public bool IsSketchMode
        {
            get { return CurrentState.App.Sketch.Mode != SketchMode.Off; }
        }
        public bool IsSketchModeDrawing
        {
            get { return CurrentState.App.Sketch.Mode != SketchMode.Off && !CurrentState.App.Sketch.IsPanningOn; }
        }

        /// <summary>
        /// Both IFR modes map to "IFR", and any mode not listed, such as Charts or NonGeorefPlates,
        /// yields "None".
        /// </summary>
        public String CurrentMapModeClass
        {
            get
            {
                switch (MapModeType)
                {
                    case ModeType.VFR: return "VFR";
                    case ModeType.Vector: return "Vector";
                    case ModeType.LowIFR:
                    case ModeType.HighIFR: return "IFR";
                    case ModeType.Custom: return "Custom";
                    default: return "None";
                }
            }
        }

        public static bool IsPlatesModeType(ModeType modeType)
        {
            return modeType == ModeType.NonGeorefPlates;
        }

        public bool IsIFRMode
        {
            get
            {
                var type = MapModeType;
                return type == ModeType.LowIFR || type == ModeType.HighIFR;
            }
        }
        public bool IsVFRorIFR
        {
            get
            {
                var type = MapModeType;
                // Tests the raw enum values 60 to 62 inclusive, so the result depends on how
                // ModeType is numbered rather than on named members.
                return (int)type >= 60 && (int)type <= 62;
            }
        }
        public bool IsVFRorCustom
        {
            get
            {
                var type = MapModeType;
                return type == ModeType.VFR || type == ModeType.Custom;
            }
        }
        /// <summary>
        /// Reads Vector when no mode has been set. The setter acts when no mode exists yet or the
        /// value differs. It returns without change for IFR modes unless the license includes IFR.
        /// </summary>
        public ModeType MapModeType
        {
            get
            {
                if (_mapMode != null)
                    return _mapMode.ModeType;
                return ModeType.Vector;
            }

            set
            {
                if (Mode == null || value != MapModeType)
                {
                    // Reset the "temporary" override.
                    GeorefPlateLayer.TempMapModeType = null;

                    // IsFirstMapMode becomes true on the first switch, while it is still null, and
                    // false on every later one. It is updated before the license check, so a
                    // refused IFR switch still counts.
                    IsFirstMapMode = IsFirstMapMode == null;
                    if (IsIfrModeType(value) && !Licensing.License.Instance.IncludesIFR)
                        return;

                    // The new mode is stored, any render in progress is aborted and a redraw
                    // requested, and then the mode's VisibilityAdjuster and the MapModeChanged
                    // subscribers run against it. An exception from the lookup or a handler is
                    // logged and swallowed, leaving whatever had been assigned by then.
                    try
                    {
                        _mapMode = MapModes[value];
                        AbortInProgressRender("MapModeType.Set()");
                        SetMapChanged("MapModeType.Set");

                        if (_mapMode.VisibilityAdjuster != null)
                            _mapMode.VisibilityAdjuster(_mapMode);

                        if (MapModeChanged != null)
                            MapModeChanged();

                        // Outside the plate browser, Vector mode and sketch mode,
                        // OnZoomLevelChanging is rerun for the current ZoomLevel after the switch.
                        if (!UI.Instance.IsPlateBrowserShowing && _mapMode.ModeType != ModeType.Vector && !IsSketchMode)
                            OnZoomLevelChanging(ZoomLevel);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("AviationMap.MapModeType.Set() - exception: {0}, {1}", value, ex);
                    }
                }
                else if (!IsFirstMapMode.HasValue)
                {
                    // Setting the same mode before any switch marks it as first without reloading
                    // anything.
                    IsFirstMapMode = true;
                }
            }
        }

        public MapMode Mode
        {
            get { return _mapMode; }
        }

        public TileLayer2 CurrentTileLayer2
        {
            get
            {
                if (__lastMapRequest != null && __lastMapRequest.RasterLayer != null)
                {
                    return __lastMapRequest.RasterLayer;
                }

                return null;
            }
        }
        /// <summary>
        /// Unlike the lazily cached AirplaneLayer and MarkerLayer, these index _allVectorLayers
        /// directly and cast, so the layer must already be registered under that key.
        /// </summary>
        public CustomLocationsLayer DynamicLabelLayer
        {
            get { return (CustomLocationsLayer)_allVectorLayers[VectorLayerType.DynamicLabels]; }
        }

        public ExtendedRunwayLayer ExtendedRunwayLayer
        {
            get { return (ExtendedRunwayLayer)_allVectorLayers[VectorLayerType.ExtendedRunway]; }
        }

        public bool IsRouteDragging
        {
            get { return _draggedRoutePoint != null; }
        }

        public bool IsPanZoomAnimating
        {
            get { return ZPAnimator.IsAnimating; }
        }

        public bool MapChanged
        {
            get { return _mapChanged; }
        }

        /// <summary>
        /// Only the first reason after the flag turns true is kept, along with the time since the
        /// last completed render. Further calls change nothing while the flag stays set.
        /// </summary>
        public void SetMapChanged(String reason)
        {
            if (!_mapChanged)
            {
                _mapChanged = true;
                _mapChangedReason = reason;
                _mapChangeDelaySinceLastRender = Time.ApplicationTime - _timeOfLastRenderComplete;
            }
        }

        private String MapChangedReason
        {
            get { return _mapChangedReason; }
        }

        public MarkerLayer MarkerLayer
        {
            get
            {
                if (_markerLayer == null &&
                    _allVectorLayers.ContainsKey(VectorLayerType.Marker))
                    _markerLayer = _allVectorLayers[VectorLayerType.Marker] as MarkerLayer;
                return _markerLayer;
            }
        }

        public bool MouseIsDown
        {
            get { return _mouseIsDown; }
        }

        public Map.OrientationMode Orientation
        {
            get { return _orientation; }
            set
            {
                if (_orientation != value)
                {
                    SetMapChanged("MapOrientation.Set");
                    _orientation = value;

                    // The map-changed flag is set before the new orientation is stored. Rotation
                    // animates only when switching to TrackUp after more than one render; other
                    // switches apply it directly.
                    bool animate = value == Map.OrientationMode.TrackUp && _map.RenderCount > 1;
                    DetermineRotation(animate);
                }
            }
        }

        public bool QuickDrawMode
        {
            get { return _quickDrawMode; }
            set
            {
                if (_quickDrawMode != value)
                {
                    // Leaving quick draw delays the next full render through DelayNextRender with
                    // 40. Entering it clears the earliest render time.
                    if (!value)
                        ImageManager.DelayNextRender("QuickDrawDONE", 40);
                    else
                        ClearEarliestTimeForNextRender("QuickDraw.Set-True");

                    _quickDrawMode = value;
                }
            }
        }

        public Angle Rotation
        {
            get { return _rotation; }
            set
            {
                if (_rotation != value)
                {
                    _rotation = value;
                    // The projection's rotation is marked dirty before the redraw request. A null
                    // angle is still accepted and only logged.
                    _projection.MarkRotationDirty(_rotation);


                    if (value.IsNull)
                        Log.ErrorLimited("Setting AviationMap.Rotation() - to Null value: {0} => {1}", _rotation, value);
                    SetMapChanged("MapRotation.Set");
                }
            }
        }

        #endregion
    }
}
