/*
 * Holds the aviation map's zoom and scale logic together with its built-in map modes. Defaults
 * builds the mode table, first loading optional per-mode layer overrides from a text file in the
 * public user directory. Scale requests enter through ZoomLevel, OnZoomLevelChanging and SetScale,
 * which clamp against ScalesPerZoomLevel (filled by _InitializeScales) and pass to _OnChangeScale.
 * _OnChangeScale stores the new scale, marks the projection dirty, adjusts airplane tracking and
 * the zoom focal point, and requests a redraw. Rotation, tracking, user-disabled layers, a delayed
 * recentering helper and a cached IFR mode check share the same partial class state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using lorriRo.Application;
using lorriRo.Data;
using static lorriRo.Utilities.Geo;
using lorriRo.Licensing;
using lorriRo.MapLayers;
using static lorriRo.Utilities;
using SkiaSharp;
using Color = System.Drawing.Color;
using Rectangle = System.Drawing.Rectangle;

namespace lorriRo
{
    public partial class AviationMap
    {
        #region class HardCodedMapModes
        public partial class HardCodedMapModes
        {
            /// <summary>
            /// Builds the mode table in a fixed order: overrides are read first, then each mode is
            /// created and added under its ModeType. VFR and Instruments Panel are built inline and
            /// the rest by their factory methods. The returned object is the shared Modes table
            /// itself.
            /// </summary>
            public static Dictionary<ModeType, MapMode> Defaults()
            {
                _ReadOverridesConfig();
                #region Main Modes
                _AddMode(new MapMode(ModeType.VFR, "VFR", Map.ProjectionType.Mercator2, VFR_Config));
                _AddMode(LowIFR());
                _AddMode(HighIFR());
                _AddMode(CustomMode());
                _AddMode(Vector());
                _AddMode(Preview());
                _AddMode(NonGeorefPlates());
                _AddMode(new MapMode(ModeType.InstrumentsPanel, "Instruments Panel", Map.ProjectionType.Mercator2));
                #endregion
                return Modes;
            }
            private static void _ReadOverridesConfig()
            {
                // The overrides file is optional; when it is absent, OverridesTable is left
                // untouched and the method returns at once.
                string filePath = Application.AppLogic.PublicUserDir + LayerVisFileName;
                if (!Paths.FileExists(filePath))
                    return;

                StreamReader reader = null;
                // Counts lines as they are read so the error log can point at the line that failed
                // to parse.
                int lineNum = 1;
                try
                {
                    Log.Warn("Overriding Vector Layer Visibility Settings with config file: {0}", filePath);
                    reader = new StreamReader(filePath);

                    string aLine = reader.ReadLine();
                    Dictionary<VectorLayerType, LayerConfig> dict = null;
                    // A fresh table replaces any earlier one as soon as the file exists, so
                    // afterwards only modes named in this file carry overrides.
                    MapMode.OverridesTable = new Dictionary<ModeType, Dictionary<VectorLayerType, LayerConfig>>();
                    while (aLine != null)
                    {
                        aLine = aLine.Trim();
                        // A line such as "#####VFR" opens a section. The text after the five
                        // hashes must be an exact ModeType name, because Enum.Parse is
                        // case-sensitive here. A repeated name replaces that mode's earlier
                        // section.
                        if (aLine.StartsWith("#####"))
                        {
                            string modeText = aLine.Substring(5);
                            ModeType modeType = (ModeType)Enum.Parse(typeof(ModeType), modeText);
                            dict = new Dictionary<VectorLayerType, LayerConfig>();
                            MapMode.OverridesTable[modeType] = dict;
                        }
                        else if (dict != null && aLine.StartsWith("!"))
                        {
                            // A layer line such as "!Airport,0,19,5" gives the layer name, min
                            // zoom, max zoom and overlay z-order. A '!' line before the first
                            // section is skipped because dict is still null, and any line without
                            // either prefix is ignored.
                            string line = aLine.Substring(1);
                            string[] tokens = line.Split(',');
                            LayerConfig config = new LayerConfig();

                            // Fewer than four tokens, an unknown layer name or a non-integer value
                            // throws, and the catch below then ends the whole read.
                            VectorLayerType layerType = (VectorLayerType)Enum.Parse(typeof(VectorLayerType), tokens[0]);

                            int minScaleZoomLevel = int.Parse(tokens[1]);
                            int maxScaleZoomLevel = int.Parse(tokens[2]);
                            int overlayZOrder = int.Parse(tokens[3]);

                            config.SetValues(layerType, minScaleZoomLevel, maxScaleZoomLevel, overlayZOrder);
                            // A later line for the same layer in the same section overwrites the
                            // earlier one.
                            dict[layerType] = config;
                        }
                        aLine = reader.ReadLine();
                        lineNum++;
                    }
                }
                catch (Exception ex)
                {
                    // On failure, reading stops and the error is logged with the line counter.
                    // Sections and layers stored before the bad line stay in OverridesTable.
                    Log.Error("_ReadOverridesConfig() - failed: {0}, Line#:{1}, {2}", filePath, lineNum, ex);
                    return;
                }
                finally
                {
                    // The reader is disposed on every path, including the early return from the
                    // catch block.
                    if (reader != null)
                        reader.Dispose();
                }
            }
            private static void _AddMode(MapMode mode)
            {
                // Uses Dictionary.Add, so registering two modes with the same ModeType throws
                // ArgumentException.
                Modes.Add(mode.ModeType, mode);
            }
            #region NonGeorefPlates()
            /// <summary>
            /// Builds the mode for plates without georeferencing on a plain Mercator projection. It
            /// is flagged as not visible in the menu. It configures only the plate overlay, plate
            /// and pad sketches, traffic, route and airplane layers.
            /// </summary>
            public static MapMode NonGeorefPlates()
            {
                MapMode mode = new MapMode(ModeType.NonGeorefPlates, "NonGeorefPlates", Map.ProjectionType.Mercator) { VisibleInMenu = false };

                mode.SetVectorLayerConfig(VectorLayerType.PlateOverlay, true, 0, 99);
                mode.SetVectorLayerConfig(VectorLayerType.SketchPlate, true);
                mode.SetVectorLayerConfig(VectorLayerType.SketchPad, true);
                mode.SetVectorLayerConfig(VectorLayerType.Traffic, 19, 0, 22);
                mode.SetVectorLayerConfig(VectorLayerType.RouteAlt, false, 0, 99);
                mode.SetVectorLayerConfig(VectorLayerType.Route, true, 0, 99);
                mode.SetVectorLayerConfig(VectorLayerType.Airplane, true);
                return mode;
            }
            #endregion
            #region Preview()
            /// <summary>
            /// Builds the Preview mode on a Mercator projection. Its layer list overlaps the Vector
            /// mode's but differs in values: for example, MOA reaches level 23 instead of 22 and
            /// Class B starts at level 0 instead of 6.
            /// </summary>
            public static MapMode Preview()
            {
                MapMode mode = new MapMode(ModeType.Preview, "Preview", Map.ProjectionType.Mercator);

                // layer disable/enable
                mode.SetVectorLayerConfig(VectorLayerType.Hydro, 19);
                mode.SetVectorLayerConfig(VectorLayerType.Procedures, true, 8, 20);
                mode.SetVectorLayerConfig(VectorLayerType.States, true, 13, 99);
                // SetVectorLayerConfig can return null, so the quick-draw-only flag is set only
                // when a config came back.
                LayerConfig cfgOutline = mode.SetVectorLayerConfig(VectorLayerType.LandOutline, true, 13, 99);
                if (cfgOutline != null)
                    cfgOutline.ShowInQuickdrawOnly = true;

                mode.SetVectorLayerConfig(VectorLayerType.Warning, 21, 0, 22);
                mode.SetVectorLayerConfig(VectorLayerType.MOA, true, 0, 23);
                mode.SetVectorLayerConfig(VectorLayerType.Alert, 20, 0, 22);
                mode.SetVectorLayerConfig(VectorLayerType.Restricted, 20, 0, 22);
                mode.SetVectorLayerConfig(VectorLayerType.Prohibited, 20, 0, 22);
                mode.SetVectorLayerConfig(VectorLayerType.ClassB, true, 0, 99);
                mode.SetVectorLayerConfig(VectorLayerType.ClassC, true, 0, 99);
                mode.SetVectorLayerConfig(VectorLayerType.ClassD, true, 0, 20);
                mode.SetVectorLayerConfig(VectorLayerType.TFR, 21, 0, 22);
                mode.SetVectorLayerConfig(VectorLayerType.TFRStadium, 21, 0, 21);
                mode.SetVectorLayerConfig(VectorLayerType.METs, true, 14, 99);
                mode.SetVectorLayerConfig(VectorLayerType.AdsbMETs, true, 14, 99);
                mode.SetVectorLayerConfig(VectorLayerType.Airport, true, 0, 19);
                mode.SetVectorLayerConfig(VectorLayerType.RouteAlt, false, 0, 99);
                mode.SetVectorLayerConfig(VectorLayerType.Route, true, 0, 99);
                mode.SetVectorLayerConfig(VectorLayerType.Airplane, true);

                return mode;
            }
            #endregion
            /// <summary>
            /// Builds the Vector mode on a Mercator projection. In the range arguments, an upper
            /// bound of 99 lies above the last zoom index (24), so such a layer covers every level
            /// from its lower bound up.
            /// </summary>
            public static MapMode Vector()
            {
                MapMode mode = new MapMode(ModeType.Vector, "Vector", Map.ProjectionType.Mercator);

                // layer disable/enable
                mode.SetVectorLayerConfig(VectorLayerType.Terrain, true);
                mode.SetVectorLayerConfig(VectorLayerType.Hydro, 24);
                mode.SetVectorLayerConfig(VectorLayerType.RealPlan, true, 0, 99);
                mode.SetVectorLayerConfig(VectorLayerType.AirportDiagrams, true, 0, 11);
                mode.SetVectorLayerConfig(VectorLayerType.AirportImages, true, 0, 11);
                mode.SetVectorLayerConfig(VectorLayerType.PlateOverlay, true, 8, 20);
                mode.SetVectorLayerConfig(VectorLayerType.Procedures, true, 8, 20);
                mode.SetVectorLayerConfig(VectorLayerType.SketchMap, true);
                mode.SetVectorLayerConfig(VectorLayerType.SketchPad, true);
                mode.SetVectorLayerConfig(VectorLayerType.States, true, 13, 99);
                // Same null-guarded quick-draw-only flag as in Preview.
                LayerConfig cfgOutline = mode.SetVectorLayerConfig(VectorLayerType.LandOutline, true, 13, 99);
                if (cfgOutline != null)
                    cfgOutline.ShowInQuickdrawOnly = true;
                mode.SetVectorLayerConfig(VectorLayerType.Interstates, 19, 8, 20);

                mode.SetVectorLayerConfig(VectorLayerType.Warning, 21, 0, 22);
                mode.SetVectorLayerConfig(VectorLayerType.MOA, true, 0, 22);
                mode.SetVectorLayerConfig(VectorLayerType.Alert, 20, 0, 22);
                mode.SetVectorLayerConfig(VectorLayerType.Restricted, 20, 0, 22);
                mode.SetVectorLayerConfig(VectorLayerType.Prohibited, 20, 0, 22);

                mode.SetVectorLayerConfig(VectorLayerType.ClassB, true, 6, 99);
                mode.SetVectorLayerConfig(VectorLayerType.ClassC, true, 0, 99);
                mode.SetVectorLayerConfig(VectorLayerType.ClassD, true, 0, 20);

                mode.SetVectorLayerConfig(VectorLayerType.TFR, 21, 0, 22);
                mode.SetVectorLayerConfig(VectorLayerType.TFRStadium, 21, 0, 21);

                // METs need to be visible in the distance
                mode.SetVectorLayerConfig(VectorLayerType.METs, true, 14, 99);
                mode.SetVectorLayerConfig(VectorLayerType.AdsbMETs, true, 14, 99);

                // show airports both closer and further away
                mode.SetVectorLayerConfig(VectorLayerType.Airport, true, 0, 19);

                mode.SetVectorLayerConfig(VectorLayerType.Custom, true, 0, 21);

                mode.SetVectorLayerConfig(VectorLayerType.DynamicLabels, false, 0, 22);
                mode.SetVectorLayerConfig(VectorLayerType.Destinations, false, 0, 22);

                mode.SetVectorLayerConfig(VectorLayerType.RouteAlt, false, 0, 99);
                mode.SetVectorLayerConfig(VectorLayerType.Route, true, 0, 99);
                // Direct-to routes start at level 3, while the main route covers levels 0 upward.
                mode.SetVectorLayerConfig(VectorLayerType.RouteDirectTo, true, 3, 99);

                mode.SetVectorLayerConfig(VectorLayerType.SavedFlightHistory, false);
                mode.SetVectorLayerConfig(VectorLayerType.ActiveFlightHistory, false);

                mode.SetVectorLayerConfig(VectorLayerType.ExtendedRunway, 19, 4, 22);
                mode.SetVectorLayerConfig(VectorLayerType.Traffic, 19, 0, 22);
                mode.SetVectorLayerConfig(VectorLayerType.Airplane, true);

                mode.SetVectorLayerConfig(VectorLayerType.Weather, 20, 6, 24);
                mode.SetVectorLayerConfig(VectorLayerType.WindsAloft, 17, 8, 24);
                mode.SetVectorLayerConfig(VectorLayerType.Clouds, 17, 8, 24);

                mode.SetVectorLayerConfig(VectorLayerType.Radar, true);
                mode.SetVectorLayerConfig(VectorLayerType.Nexrad, true);

                mode.SetVectorLayerConfig(VectorLayerType.Marker, false);

                // The far and near navaid layers get adjoining ranges split at this level. With
                // 12, far covers 12–19 and near covers 0–11; the compact layout moves the split to
                // 14.
                int minZoomNearNavaids = Constants.IsCompactLayout ? 14 : 12;
                mode.SetVectorLayerConfig(VectorLayerType.NavaidsFar, 15, minZoomNearNavaids, 19);
                mode.SetVectorLayerConfig(VectorLayerType.NavaidsNear, 15, 0, minZoomNearNavaids - 1);

                mode.SetVectorLayerConfig(VectorLayerType.Obstructions, 17, 0, 18);
                mode.SetVectorLayerConfig(VectorLayerType.FuelPrices, 99, 12, 23);

                mode.SetVectorLayerConfig(VectorLayerType.ElevationHighlights, 18, 0, 21);

                return mode;
            }
        }
        #endregion

        #region class CrazyLocationCorrector
        /// <summary>
        /// Recenters the map on the aircraft, two seconds after a request, when the map center is
        /// more than a screen width from the aircraft or the view reaches too far east. A single
        /// shared instance holds the center and screen-width distance from the last request.
        /// </summary>
        private class CrazyLocationCorrector
        {
            private Coordinate _mapCtr;
            private Distance _screenWidthDist;

            /// <summary>
            /// Static flag that keeps at most one delayed correction pending. It is set when a
            /// correction is queued and cleared when _Correct runs outside quick-draw mode.
            /// </summary>
            private static bool _isCorrectionQueued = false;

            private static CrazyLocationCorrector s_Instance = new CrazyLocationCorrector();
            /// <summary>
            /// Returns without queuing when a correction is already pending or there is no
            /// aircraft. It also returns when the aircraft is within one screen width of mapCtr and
            /// either the center is at or west of -65° longitude, or the mid-height point on the
            /// right screen edge is west of -10°. Every other case stores the arguments and queues
            /// _Correct. Example: a center at -80° with the aircraft two screen widths away queues
            /// a correction.
            /// </summary>
            public static void Correct(Coordinate mapCtr, Distance screenWidthDist)
            {
                if (_isCorrectionQueued || CurrentState.Aircraft == null)
                    return;

                var acLoc = CurrentState.Aircraft.Location;
                if (mapCtr.FindDistance(acLoc) < screenWidthDist)
                {
                    if (mapCtr.Longitude.Degrees > -65)
                    {
                        var rt = Instance.Projection.ScreenXYToCoord(Constants.Width - 1, Constants.Height / 2);
                        if (rt.Longitude.Degrees < -10)
                            return; // all good
                    }
                    else
                        return; // all good
                }

                // correct
                s_Instance._mapCtr = mapCtr;
                s_Instance._screenWidthDist = screenWidthDist;

                _QueueCorrection();
            }
            private static void _QueueCorrection()
            {
                // Schedules _Correct to run two seconds later and marks it pending, so further
                // Correct calls stop queuing.
                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), s_Instance._Correct);
                _isCorrectionQueued = true;
            }
            private void _Correct()
            {
                // In quick-draw mode the check is pushed back another two seconds instead of
                // running, and the pending flag stays set.
                if(CurrentState.AviationMap.QuickDrawMode) { _QueueCorrection(); return; }

                _isCorrectionQueued = false;

                // The aircraft position is read again here, so the decision compares its position
                // two seconds after the request against the stored center.
                var acLoc = CurrentState.Aircraft.Location;

                if (_mapCtr.FindDistance(acLoc) < _screenWidthDist)
                {
                    if (_mapCtr.Longitude.Degrees > -65)
                    {
                        var rt = Instance.Projection.ScreenXYToCoord(Constants.Width - 1, Constants.Height / 2);
                        if (rt.Longitude.Degrees < -10)
                            return;

                        // Near the aircraft, but with the right edge at or east of -10°, the map
                        // is recentered on the aircraft. Execution then continues into the region
                        // check below.
                        CurrentState.AviationMap.SetCenterLocation(acLoc, true, "Correct");
                    }
                    else
                        return; // all good
                }
                // Separately from the distance test, a stored center inside EastSector while the
                // aircraft is outside it also recenters on the aircraft.
                if (IsInCrazyRegions(_mapCtr) && !IsInCrazyRegions(acLoc))
                    CurrentState.AviationMap.SetCenterLocation(acLoc, true, "CrazyCorrect");
            }

            /// <summary>
            /// Rectangle between the corners built from degrees (0, -50) and (40, 0).
            /// IsInCrazyRegions tests only this one rectangle.
            /// </summary>
            private static GeoRectangle EastSector = new GeoRectangle(Coordinate.FromDegrees(0, -50), Coordinate.FromDegrees(40, 0));
            private static bool IsInCrazyRegions(Coordinate loc)
            {
                if (EastSector.ContainsCoord(loc))
                    return true;
                return false;
            }
        }
        #endregion

        #region Map Rotation
        /// <summary>
        /// Adds a delta to the current rotation through the Rotation setter. A zero delta does
        /// nothing, and an invalid one is logged (rate-limited) and ignored.
        /// </summary>
        public void RotateBy(Angle angle)
        {
            if (angle.IsNotZero)
            {
                if (angle.IsValid)
                    Rotation = _rotation + angle;
                else
                    Log.ErrorLimited("AvMap.RotateBy() - null increment: {0}, {1}", angle, _rotation);
            }
        }
        /// <summary>
        /// Integer-degree variant that builds the new angle from the current rotation's degrees.
        /// For example, 350 plus 20 is passed on as 370.
        /// </summary>
        public void RotateBy(int degrees)
        {
            if (degrees != 0)
                Rotation = Angle.FromDegrees(_rotation.Degrees + degrees);
        }
        #endregion

        public MapLayers.RouteLayer RouteLayer
        {
            get { return (RouteLayer)_allVectorLayers[AviationMap.VectorLayerType.Route]; }
        }

        #region Map Auto-Scroll
        /// <summary>
        /// True while tracking and also while _restoreTrackingAirplane is set, so tracking that is
        /// due to be restored counts as tracking.
        /// </summary>
        public bool WasTrackingAirplane
        {
            get { return _trackingAirplane || _restoreTrackingAirplane; }
        }
        public bool TrackingAirplane
        {
            get { return _trackingAirplane; }
            set
            {
                if (value != _trackingAirplane)
                {
                    // Set on every real change, in both directions.
                    Map.MakeNextTrackOffsetImmediate = true;
                    if (value)
                    {
                        // Done only when enabling, and before the flag itself becomes true.
                        HaltAutoScroll();
                        AbortInProgressRender("TrackAirplaneSet");
                        SetMapChanged("Map.TrackingAirplane.Set");
                    }

                    _trackingAirplane = value;

                    // Turning tracking on drops any fixed track-up angle.
                    if (_trackingAirplane)
                        FixedTrackUpAngle = Angle.Null;
                    if (AutoCenterChanged != null)
                        AutoCenterChanged(_trackingAirplane);
                    // A saved positive resume scale is applied once, with prerendering skipped for
                    // that change, then reset to 0. SetScale runs with _trackingAirplane already
                    // true.
                    if (_trackingAirplane && ResumeTrackingScale > 0)
                    {
                        ImageManager.DoNotPrerenderNextChangeScale = true;
                        SetScale(ResumeTrackingScale);
                        ResumeTrackingScale = 0;
                    }
                }
            }
        }
        #endregion

        #region User Disabled Layers
        // each layer has its own map mode content, 
        // but user can override it by globally disabling.
        public bool IsUserDisabled(VectorLayerType layerType)
        {
            return _userDisabledLayers.Contains(layerType);
        }
        public void SetUserDisabled(VectorLayerType layerType, bool isDisabled)
        {
            // Acts only when the requested state differs from the set's current state, so
            // repeating the same value causes no redraw. Otherwise it marks the map changed and
            // the vector layers dirty before updating the set.
            if (_userDisabledLayers.Contains(layerType) != isDisabled)
            {
                SetMapChanged("Map.SetUserDisabled");
                _vectorLayersDirty = true;
                if (isDisabled)
                    _userDisabledLayers.Add(layerType);
                else
                    _userDisabledLayers.Remove(layerType);
            }
        }
        #endregion

        #region Zoom Levels and Scale

        /*
        Zoom          Scale
         
        0:               1500
        1:               2100
        2:               3000
        3:               4200
        4:               6000
        5:               8600
        6:               12500
        7:               17500
        8:               25000
        9:               35000
        10:              50000
        11:              70000
        12:              100000
        13:              140000
        14:              200000
        15:              280000
        16:              400000
        17:              600000
        18:              900000
        19:              1500000
        20:              2500000
        21:              5000000
        22:              10000000
        23:              20000000
        24:              MaximumScale
         */

        #region Zoom Level, Scale Initialization
        private static void _InitializeScales()
        {
            // full screen height to earth dia * 4
            MaximumScale = 40000000;
            // MinimumScale equals the level 0 entry of the table below.
            MinimumScale = 1500;

            // Uses Width in landscape mode and Height otherwise; above 960 the maximum scale
            // shrinks in proportion. Example: 1920 gives factor 0.5 and MaximumScale 20,000,000,
            // the same as the level 23 entry. 1280 gives 30,000,000.
            int largerScreenDim = Constants.IsLandscapeMode ? Constants.Width : Constants.Height;
            if (largerScreenDim > 960)
            {
                double factor = 960d / largerScreenDim;
                MaximumScale = (int)(MaximumScale * factor);
            }
            // Threshold at 83% of the adjusted maximum: 40,000,000 gives 33,200,000, and
            // 20,000,000 gives 16,600,000.
            MaximumScaleThreshold = (int)(MaximumScale * 0.83);

            // The index is the zoom level, and the last entry is the adjusted MaximumScale. The
            // searches below return the first index whose entry is at least the scale.
            int[] mps = new int[]
            {
                1500,
                2100,
                3000,
                4200,
                6000,
                8600,
                12500,
                17500,
                25000,
                35000,
                50000,
                70000,
                100000,
                140000,
                200000,
                280000,
                400000,
                600000,
                900000,
                1500000,
                2500000,
                5000000,
                10000000,
                20000000,
                MaximumScale, 
            };
            ScalesPerZoomLevel = mps;
        }
       
        #endregion

        /// <summary>
        /// Cached: recomputed only when the center latitude or the scale differs from the values
        /// used last time.
        /// </summary>
        public int ZoomLevelEquiv
        {
            get
            {
                if (CenterLocation.Latitude.BaseUnits != _equivZoomLatitude.BaseUnits || _equivScaleBase != _scale)
                    _CalculateEquivalentZoomLevel();
                return _zoomLevelEquiv;
            }
        }
        /// <summary>
        /// Shares the cache and recomputation with ZoomLevelEquiv.
        /// </summary>
        public int ScaleEquiv
        {
            get
            {
                if (CenterLocation.Latitude.BaseUnits != _equivZoomLatitude.BaseUnits || _equivScaleBase != _scale)
                    _CalculateEquivalentZoomLevel();
                return _scaleEquiv;
            }
        }
        #region private void _CalculateEquivalentZoomLevel()
        /// <summary>
        /// Multiplies the scale by the cosine of the center latitude and maps the product to a zoom
        /// level. Example: scale 400,000 at latitude 60° gives 200,000, which is level 14 when the
        /// mode's maximum zoom allows it. At the equator the equivalent equals the scale.
        /// </summary>
        private void _CalculateEquivalentZoomLevel()
        {
            // The inputs are recorded first, so the getters' change check stays quiet until the
            // latitude or scale changes again.
            _equivScaleBase = _scale;
            _equivZoomLatitude = CenterLocation.Latitude;

            var lat = CenterLocation.Latitude;
            var cosine = lat.CosOf();
            _scaleEquiv = (int)(cosine * _scale);

            int newZL = DetermineZoomLevelForScale(_scaleEquiv);
            if (newZL != _zoomLevelEquiv)
                _zoomLevelEquiv = newZL;
        }
        #endregion
        public void ClampScale(int minZoom, int maxZoom)
        {
            // Allows 25% below the minZoom entry and 33% above the maxZoom entry before snapping.
            // Example: minZoom 8 and maxZoom 12 give 18,750 and 133,000. A scale of 15,000 sets
            // level 8, 150,000 sets level 12, and anything between is left alone. minZoom must be
            // a valid table index.
            int lowerMin = (int)Math.Round((double)ScalesPerZoomLevel[minZoom] * 0.75);
            // A maxZoom past the table's last index leaves no upper bound.
            int higherMax = 999999999;
            if(maxZoom < ScalesPerZoomLevel.Length)
                higherMax = (int)Math.Round((double)ScalesPerZoomLevel[maxZoom] * 1.33);

            if (Scale < lowerMin)
                ZoomLevel = minZoom;
            else if (Scale > higherMax)
                ZoomLevel = maxZoom;
        }
        #region ZoomLevel logic
        public int ZoomLevel
        {
            get { return _zoomLevel; }
            set
            {
                // Assigning the current level still rescales when _scale is 0, which lets the
                // first assignment set up the scale.
                if (_zoomLevel != value || _scale == 0)
                    OnZoomLevelChanging(value);
            }
        }
        #region public double EstimateZoomLevel()
        /// <summary>
        /// Returns a fractional level by linear interpolation between the two table entries around
        /// the clamped scale. Example: 20,000 lies between 17,500 (level 7) and 25,000 (level 8),
        /// giving 7 + 2,500/7,500 ≈ 7.33. A scale at or below the first entry gives 0.
        /// </summary>
        public double EstimateZoomLevel()
        {
            int scale = Scale;
            // Clamped to the range allowed by the current mode's maximum zoom level.
            _ClampScale(ref scale);

            int max = ScalesPerZoomLevel.Length;
            for (int i = 0; i < max; i++)
            {
                int zlScale = ScalesPerZoomLevel[i];
                if (scale <= zlScale)
                {
                    if (i == 0)
                        return i;

                    int zlScaleMinus = ScalesPerZoomLevel[i - 1];
                    double diff = zlScale - zlScaleMinus;
                    double ratio = (scale - zlScaleMinus) / diff;
                    return (i - 1f) + ratio;
                }
            }

            return ScalesPerZoomLevel.Length - 1;
        }
        #endregion

        #region public void OnZoomLevelChanging(int newZoomLevel)
        /// <summary>
        /// Snaps to the table scale of the requested level, lets sketch mode adjust both values,
        /// then zooms about the screen center with a 70 ms render delay. The state save, projection
        /// zoom dirtying and 700 ms fast refresh run only when the level really changed. They run
        /// after _OnChangeScale, so that call still sees the old _zoomLevel.
        /// </summary>
        public void OnZoomLevelChanging(int newZoomLevel)
        {
            // Out-of-range requests are clamped rather than rejected; for example, level 30
            // becomes 24.
            newZoomLevel = MathUtil.Clamp(newZoomLevel, 0, ScalesPerZoomLevel.Length - 1);
            int newScale = ScalesPerZoomLevel[newZoomLevel];

            if (IsSketchMode)
                SketchModeManager.Instance.OnZoomLevelChanging(ref newZoomLevel, ref newScale);

            // Shifting right by one halves the size with integer division, so 1023 gives 511.
            var zoomCenter = new PointF(Width >> 1, Height >> 1);
            const int delayBeforeNextRender = 70;

            _OnChangeScale((double)newScale, zoomCenter, delayBeforeNextRender, newZoomLevel);

            if (_zoomLevel != newZoomLevel)
            {
                _zoomLevel = newZoomLevel;

                CurrentState.PersistentState.SaveIfNeeded(false);
                _projection.MarkZoomDirty(_zoomLevel);
                SetFastAutoRefresh(700);
            }

            // Any temporary marker is removed on every zoom-level request, whether or not the
            // level changed.
            if(MarkerLayer != null)
                MarkerLayer.RemoveTempMarker();
        }
        #endregion

        /// <summary>
        /// Limits a scale to the range from the level 0 entry up to the entry for the maximum zoom
        /// level stored for the current map mode. The result is written back through ref and also
        /// returned.
        /// </summary>
        private int _ClampScale(ref int scale)
        {
            // The stored maximum is used directly as a table index.
            int maxZoom = CurrentState.PersistentState.FindMaxZoomLevel(AviationMap.Instance.MapModeType);
            int max = ScalesPerZoomLevel[maxZoom];
            int min = ScalesPerZoomLevel[0];

            scale = MathUtil.Clamp(scale, min, max);
            return scale;
        }

        #region int DetermineZoomLevelForScale(int scale)
        /// <summary>
        /// Returns the first level whose entry is at least the clamped scale, so a scale between
        /// entries rounds toward the higher level. Example: 26,000 is above 25,000 (level 8) and at
        /// most 35,000, giving 9.
        /// </summary>
        public int DetermineZoomLevelForScale(int scale)
        {
            _ClampScale(ref scale);

            int max = ScalesPerZoomLevel.Length;
            for (int i = 0; i < max; i++)
            {
                int mpsScale = ScalesPerZoomLevel[i];
                if (scale <= mpsScale)
                    return i;
            }

            return ScalesPerZoomLevel.Length - 1;
        }
        #endregion

        #region SetScale()
        /// <summary>
        /// Zooms about the middle of the Constants screen size, not the map's own Width and Height.
        /// </summary>
        public void SetScale(int newScale)
        {
            SetScale(newScale,
                new PointF((int)((float)Constants.Width/2), (int)((float)Constants.Height/2)));
        }
        public void SetScale(int newScale, PointF centerPoint)
        {
            // Scale changes are ignored in instruments mode.
            if (IsInstrumentsMode)
                return;

            newScale = MathUtil.Clamp(newScale, MinimumScale, MaximumScale);
            // The level is computed from the mode-clamped scale, but newScale itself is clamped
            // only to MinimumScale..MaximumScale.
            int newZoomLevel = DetermineZoomLevelForScale(newScale);

            if (IsSketchMode)
                SketchModeManager.Instance.OnZoomLevelChanging(ref newZoomLevel, ref newScale);

            if (_scale != newScale)
            {
                if (_zoomLevel != newZoomLevel)
                {
                    // During a pinch the new level is stored only in _pinchZoomLevel; _zoomLevel
                    // is left unchanged and no fast refresh is set.
                    if (!IsPinchInProgress)
                    {
                        _zoomLevel = newZoomLevel;
                        SetFastAutoRefresh(1000);
                    }
                    else
                        _pinchZoomLevel = newZoomLevel;
                }

                // A real change uses a 120 ms delay. An equal scale takes the else branch with 70
                // ms and still reaches _OnChangeScale.
                int delayBeforeNextRender = 120;
                _OnChangeScale(newScale, centerPoint, delayBeforeNextRender, newZoomLevel);
                // After a real scale change, the current center is passed through
                // ClampCenterLocation and applied again.
                SetCenterLocation(ClampCenterLocation(CenterLocation), true, "ClampOnScale");
            }
            else
                _OnChangeScale(newScale, centerPoint, 70, newZoomLevel);
        }
        #endregion

        public int Scale
        {
            get
            {
                return _scale;
            }
        }

        #region _OnChangeScale()
        /// <summary>
        /// Central scale update: caps and validates the scale, updates the airport view, tracking
        /// and focal point, stores the new scale and requests a redraw.
        /// </summary>
        private void _OnChangeScale(double newScale, PointF zoomCenterF, int delayBeforeNextRender, int newZoomLevel)
        {
            Point zoomCenter = MathUtil.ConvertToPoint(zoomCenterF);

            // The projection's MaxMapScale caps the scale only when that cap is above 10,000,000.
            if (newScale > Projection.MaxMapScale && Projection.MaxMapScale > 10000000)
                newScale = Projection.MaxMapScale;

            // The warning logs the current _scale and the out-of-range value before clamping.
            if (newScale < MinimumScale || newScale > MaximumScale)
            {
                Log.Warn("OnScaleChanged() - invalid value, corrected: {0} => {1}", _scale, newScale);
                newScale = MathUtil.Clamp(newScale, MinimumScale, MaximumScale);
            }

            // clear the airport if zoomed out enough to not breach possible glitchy airport rendering
            if (IsZoomedAirportView)
            {
                // A zoomed airport stays when the new level is below 12. At exactly 12 it stays
                // only while its location lies inside the map's extended bounding rectangle, and
                // at 13 and above it is cleared.
                bool keepAirport = false;
                if (newZoomLevel < 12)
                    keepAirport = true;
                else if (newZoomLevel == 12)
                {
                    var bounds = _map.MapInfo.ExtendedGeoMbr;
                    keepAirport = bounds.ContainsCoord(ZoomedAirportInView.Value.Location);
                }

                if (!keepAirport)
                    ZoomedAirportInView = null;
            }

            // Without an ImageManager the method stops here, before PrevScale or _scale change.
            if (ImageManager == null)
                return;

            PrevScale = _scale;
            // The previous scale is kept with an expiry 700 ms of application time ahead.
            PrevScaleExpiration = Time.ApplicationTime + Time.FromMilliseconds(700);

            // On the first call _scale is 0. Setting it to the new value makes the ratio below 1,
            // so the first scale is not treated as a zoom.
            if (_scale == 0)
                _scale = (int)newScale;

            DebugTimer.StartEvent("QuickZoom");

            bool isZooming;
            // The ratio is old over new: going from 100,000 to 50,000 gives 2 (zooming in), and
            // from 50,000 to 100,000 gives 0.5.
            var ratio = _scale / newScale;
            isZooming = ratio != 1;
            _scale = (int)newScale;

            if (ratio != 1f)
            {
                _projection.MarkScaleDirty(_scale);
            }
            // In sketch drawing outside a pinch, fast render is allowed and a map change is
            // flagged on the next tick.
            if (IsSketchModeDrawing && !IsPinchInProgress)
            {
                Platform.Instance.ExecuteOnNextTick(() =>
                {
                    AllowFastRenderInSketchMode();
                    SetMapChanged("EnsureSketchFullRender");
                });
            }
            if (DisableNextFastZoom)
            {
                // The one-shot flag is consumed here.
                DisableNextFastZoom = false;
            }

            var loi = CurrentState.App.LocationOfInterest;
            
            // A zoom while the location-of-interest zoom center has not expired turns tracking off
            // when no pinch is in progress and the aircraft is not in flight. Tracking in flight
            // survives.
            if(isZooming && loi.CurrentZoomCenter != null && Time.ApplicationTime < loi.CurrentZoomCenterExpiration)
            {
                if(!IsPinchInProgress && (!TrackingAirplane || !FlightPhaseManager.Instance.IsInFlight))
                {
                    if (TrackingAirplane)
                        TrackingAirplane = false;
                }
            }

            #region ZoomCenter Support
            // With a CenterModifier and no pinch, each zoom asks it for the screen focal point.
            // The returned value becomes the zoom center, the out coordinate becomes the location
            // of interest, and loi is read again afterwards.
            if (isZooming && CenterModifier != null && !IsPinchInProgress)
            {
                Coordinate focalPoint;
                CurrentState.App.LocationOfInterest.CurrentZoomCenter = CenterModifier.GetScreenFocalPoint(out focalPoint);

                loi.SetCoordinate(focalPoint, "avMap.ChangeScale");
                loi = CurrentState.App.LocationOfInterest;
            }
            #endregion

            ImageManager.BaseImageZoomCenterPoint = zoomCenter;

            // Pinch handling is rate-limited. It runs when the ratio moves more than 0.002 from 1
            // or when 40 ms have passed since it last ran. During a pinch it switches tracking off
            // and clears the restore flag.
            if (Math.Abs(ratio - 1) > 0.002 || Time.ApplicationTime > _earliestTimeToRenderSmallScaleChange)
            {
                _earliestTimeToRenderSmallScaleChange = Time.ApplicationTime + Time.FromMilliseconds(40);

                if (IsPinchInProgress)
                {
                    if (TrackingAirplane || _restoreTrackingAirplane)
                    {
                        _restoreTrackingAirplane = false;
                        TrackingAirplane = false;
                    }
                }
            }

            // Every call that gets past the ImageManager check ends by aborting the current render
            // and marking the map changed, whether or not the scale moved.
            AbortInProgressRender("OnChangeScale");
            SetMapChanged("QuickZoom");

            DebugTimer.EndEvent("QuickZoom");
        }
        #endregion
        #endregion
        /// <summary>
        /// Draws a centered light-orange status message straight onto the merged canvas and
        /// refreshes the presentation. isLoading picks the startup or shutdown text.
        /// </summary>
        public void ShowLoadingText(bool isLoading)
        {
            string msg = isLoading ? "lorriRo EFB Loading..." : "lorriRo Shutting Down...";
            var drawFont = iFonts.Tahoma32Bold;
            var textSize = drawFont.MeasureText(msg, 9999);
            var loadingPoint = new Point(
                (Constants.Width - textSize.Width) / 2,
                (Constants.Height - textSize.Height) / 2);
            // The bounds are 5 pixels wider than the measured text.
            var bounds = new Rectangle(loadingPoint.X, loadingPoint.Y, textSize.Width + 5, textSize.Height);
            var fclr = (iColor)iColors.Orange_Light;
            iFont.Drawing.DrawText(msg, drawFont, (SKCanvas)ImageManager.MergedCanvas, fclr, bounds, 1f);
            Presentation.RefreshPresentation("Zoom");
        }
        #endregion

        #region Quick Zoom/Blit
        /// <summary>
        /// Reblits the full screen rectangle at zoom factor 1.
        /// </summary>
        public void ReBlitLastMapResultToScreen()
        {
            var fullRect = new Rectangle(0, 0, Width, Height);
            ReBlitLastMapResultToScreen(fullRect, fullRect, zoomFactor: 1, doIt: true, clearImage: false, isZooming: true);
        }
        #region Quick Zoom/Blit
        private static SKPaint s_blitPaint = new SKPaint() { FilterQuality = SKFilterQuality.Low };
        /// <summary>
        /// Wraps the worker so any exception is logged (rate-limited) instead of propagating.
        /// </summary>
        public void ReBlitLastMapResultToScreen(Rectangle srcRect, Rectangle destRect, double zoomFactor, bool doIt, bool clearImage, bool isZooming)
        {
            try
            {
                _ReBlitLastMapResultToScreen(srcRect, destRect, zoomFactor, doIt, clearImage, isZooming);
            }
            catch(Exception ex)
            {
               Log.ErrorLimited("ReBlitLastMapResultToScreen() - failed: {0}", ex);
            }
        }
        private void _ReBlitLastMapResultToScreen(Rectangle srcRect, Rectangle destRect, double zoomFactor, bool doIt, bool clearImage, bool isZooming)
        {
            AbortInProgressRender("ReBlitLastMapResultToScreen");
            SetEarliestTimeForNextRender("AvMap.OnChangeScale-Started", 200);
        }
        #endregion

        #endregion

        #region EarliestTimeForNextRender
        public static Time EarliestTimeForNextRender
        {
            get { return Time.Zero; }
        }
        public static void ClearEarliestTimeForNextRender(string reason)
        {
        }
        public static void SetEarliestTimeForNextRender(string reason, int delayMsec)
        {
            SetEarliestTimeForNextRender(reason, delayMsec, true);
        }
        public static void SetEarliestTimeForNextRender(string reason, int delayMsec, bool canShorten)
        {
        }
        #endregion

        public static bool InstConfigMode = false;

        /// <summary>
        /// Caches one answer per mode in _isValidModeTable. The first call decides, and later calls
        /// return the stored value without checking the license or the disk again.
        /// </summary>
        public bool IsValidMode(ModeType mt)
        {
            bool valid = false;
            if (_isValidModeTable.TryGetValue(mt, out valid))
                return valid;

            // Only LowIFR and HighIFR need checking; every other mode is valid.
            if (!IsIfrModeType(mt))
            {
                valid = true;
            }
            // don't use the image cache load time which is now very slow, we just want to know
            // whether we've got low/high enroute imagery (or by extension, need licensing)
            else if (License.Instance.IncludesIFR)
            {
                // An IFR mode is valid only with an IFR license and at least one .dat file in its
                // enroute directory. If either is missing, false is cached.
                var dirName = mt == ModeType.LowIFR ? Constants.LowEnrouteDir : Constants.HighEnrouteDir;
                if (Directory.Exists(dirName))
                {
                    var dirFiles = Directory.GetFiles(dirName, "*.dat");
                    valid = dirFiles != null && dirFiles.Length > 0;
                }
            }

            _isValidModeTable.Add(mt, valid);
            return valid;
        }
        public static bool UseHiRezforEFIS = true;

        public static bool IsIfrModeType(ModeType mt) { return mt == ModeType.LowIFR || mt == ModeType.HighIFR; }

        #region private static MapProjection s_RequestProjection = new MapProjection("RenderRequest");
        private static MapProjection s_RequestProjection = new MapProjection("RenderRequest");
        #endregion
        private static int s_ChartNotFoundWarnings = 0;

        #region overlayPaints
        private static SKPaint s_overlayPaint = new SKPaint() { FilterQuality = SKFilterQuality.Low };
        #endregion
    }
}
