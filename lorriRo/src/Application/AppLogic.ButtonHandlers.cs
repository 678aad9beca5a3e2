/*
 * Handles the map's buttons and a few shared menu actions: zooming, recentering on the aircraft,
 * leaving plate and airport close-up views, sketch tools, plate paging and rotation, map
 * orientation, the flight plan form and airspace checks, plus finding the missed-approach fix. A
 * zoom request goes from the button handlers through OnZoomInOut, which asks GetNextScale for a
 * chart-snapped scale, and then to _OnZoomInOut, which clamps, adjusts and applies it. SnapScale
 * does the same snapping for a given scale without taking a zoom step. The handlers share the
 * scrolling counters, the location of interest and the saved pen mode in _lastPenMode. Most of
 * them end by refreshing control visibility or positions and marking the map changed.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Diagnostics;
using static lorriRo.ArincDB;
using static lorriRo.Charts;
using lorriRo.Forms;
using lorriRo.Sketching;
using static lorriRo.NavDB;
using static lorriRo.GPS;
using lorriRo.MapControls;
using lorriRo.MapLayers;
using SkiaSharp; 
using Debug = System.Diagnostics.Debug;
using DialogResult = lorriRo.Forms.FlightPlanForm.DialogResult;

namespace lorriRo.Application
{
	////////////////////////////////////////////////////////////////////////
	//private helper functions and variables:
	////////////////////////////////////////////////////////////////////////
	#region private helper functions and variables
	internal partial class AppLogic
	{
        #region missed fix determination
	    /// <summary>
	    /// Fills MissedFix only while it is still null, checking two sources in turn: the approach
	    /// plate now shown, then the approach that owns the current waypoint when the missed option
	    /// should show. The waypoint source runs second, so it replaces a fix found from the plate.
	    /// A source that gives no approach, or no missed waypoints, leaves the earlier result as it
	    /// was.
	    /// </summary>
	    private void _SetMissedFix()
        {
            if (MissedFix == null)
            {
                LoadedApproach loadedProc = null;
                if (Charts.Controller.ActiveLayer != null && Charts.Controller.ActiveLayer.IsShowingPlate)
                {
                    GeorefPlateLayer cl = Charts.Controller.ActiveLayer;
                    FileSet plate = cl.CurrentChart;
                    if (plate != null && plate.ChartType == Charts.Type.Approach)
                    {
                        // GetLoadedPlateProcedure may return a procedure that is not an approach;
                        // the as cast turns it into null, and _SetMissedFixForApproach ignores
                        // null.
                        loadedProc = CurrentState.FlightPlan.GetLoadedPlateProcedure(plate) as LoadedApproach;
                        _SetMissedFixForApproach(loadedProc);
                    }
                }

                // use active waypoint's procedure Owner, if appropriate
                if (CurrentState.FlightData.ShouldShowMissedOption)
                {
                    loadedProc = CurrentState.FlightData.CurrentWaypoint.ProcedureOwner as LoadedApproach;
                    _SetMissedFixForApproach(loadedProc);
                }
            }        
            return;     
        }

        /// <summary>
        /// Takes the last waypoint of the approach's missed segment as the missed fix. The altitude
        /// is written only when that waypoint specifies one, so otherwise MissedFixAltitude keeps
        /// its earlier value.
        /// </summary>
        private void _SetMissedFixForApproach(LoadedApproach loadedProc)
        {
            if (loadedProc != null)
            {
                Approach approach = loadedProc.Procedure as Approach;
                if (approach != null && approach.Missed.WaypointCount > 0)
                {
                    // Index WaypointCount - 1 is the final missed leg; with three missed
                    // waypoints, element 2 is used. The count check above keeps the index from
                    // going negative.
                    Approach.ApproachElement missedApproach = approach.Missed.Waypoints[approach.Missed.WaypointCount - 1];
                    MissedFix = missedApproach.RefPoint;
                    if (missedApproach.SpecifiesAltitude)
                    {
                        MissedFixAltitude = missedApproach.DefaultAltitude;
                    }
                }
            }
        }
        #endregion missed fix determination

        #region Action button handlers

        /// <summary>
        /// Shows the option list for the active plate at the current pointer position.
        /// </summary>
        public void picPlateOptions_Click(MapControl mapControl) {
            GeorefPlateLayer.ShowActiveChartOptions(Platform.Instance.MousePosition, true);
        }

        public void picZoomIn_Click(MapControl mapControl)
        {
            _OnZoomInOutPic_Click(true);
        }

        public void picZoomOut_Click(MapControl mapControl)
        {
            _OnZoomInOutPic_Click(false);
        }

        /// <summary>
        /// While the sketch pad is open, the zoom is anchored on the north-west corner of the
        /// sketch area (maximum latitude, minimum longitude) instead of the usual location of
        /// interest. The original location is saved first and restored after OnZoomInOut, so the
        /// corner anchor lasts for this one zoom only.
        /// </summary>
        private void _OnZoomInOutPic_Click(bool isZoomIn)
        {
            bool isSketchMode = AviationMap.Instance.IsSketchMode && SketchModeManager.Instance.Mode == SketchMode.SketchPad;

            Coordinate locOfInterest = LocationOfInterest.Coordinate;
            if (isSketchMode)
            {
                // when in SketchMode and the SketchPad is open lets use the top left of the Sketch Area to zoom in and out of
                AviationMap.Instance.GetUpdatedProjection(_zoomProjection);
                GeoRectangle sketchArea = SketchModeManager.Instance.CurrentSketch.GeoArea;
                Coordinate coord = new Coordinate(sketchArea.MaxCoordinate.Latitude, sketchArea.MinCoordinate.Longitude);
                LocationOfInterest.SetCoordinate(coord, "LoiZoom-SketchMode");                
            }
            OnZoomInOut(isZoomIn);

            // makes sure that sometime else on the code base does not depend on the Focal Point to be located at the top left corner on SketchMode (remains of the past)
            if (isSketchMode)
            {
                LocationOfInterest.SetCoordinate(locOfInterest, "RestoreLoiZoom-SketchMode");
            }
        }

        /// <summary>
        /// Returns the share of the screen covered by the active plate, multiplied by the base
        /// image zoom. It returns 0 unless the plate is on screen, showing and not temporarily
        /// hidden. GetNextScale compares the result with its 0.3 and 0.42 thresholds.
        /// </summary>
        public float GetScreenCoverageOfAirportDiagram()
        {
            GeorefPlateLayer cl = Charts.Controller.ActiveLayer;
            if (cl!= null && cl.IsOnScreen && cl.IsShowing && ! cl.IsTempHidden)
            {
                return (float)(cl.ScreenCoverageRatio * AviationMap.Instance.ImageManager.BaseZoom);
            }
            return 0.0f;
        }

        /// <summary>
        /// Returns a pixel offset from the screen center that anchors zooming while plates are
        /// browsed. In portrait the offset is (0, -60), 60 pixels above center. Otherwise it is
        /// (-150, 0), 150 pixels left of center. The compact and regular layouts use the same
        /// values.
        /// </summary>
        public Point GetZoomFocalPoint_ForPlateBrowsing()
        {
            int defFocalX, defFocalY;
            if (Constants.IsCompactLayout)
            {
                defFocalX = Constants.IsPortraitMode ? 0 : -150;
                defFocalY = Constants.IsPortraitMode ? -60 : 0;
            }
            else
            {
                defFocalX = Constants.IsPortraitMode ? 0 : -150;
                defFocalY = Constants.IsPortraitMode ? -60 : 0;
            }
            return new Point(defFocalX, defFocalY);
        }

        private void _SetZoomFocalPoint_ForPlateBrowsing()
        {
            Point defPt = GetZoomFocalPoint_ForPlateBrowsing();
            // Width >> 1 halves the screen width. On a 1024x768 landscape screen the anchor pixel
            // is (512 - 150, 384), which the current projection converts to a coordinate.
            Coordinate defCoord = AviationMap.Instance.Projection.ScreenXYToCoord((Constants.Width >> 1) + defPt.X, (Constants.Height >> 1) + defPt.Y);
            LocationOfInterest.SetCoordinate(defCoord, "ZoomFocalPlateBrowse");
        }

        /// <summary>
        /// Moves the map one zoom step in or out. It first sets the plate-browsing anchor, marks
        /// the map touched and clears scroll momentum. Then, only if the map has room to zoom and
        /// the instrument panel is not shown, it asks GetNextScale for a snapped scale. When that
        /// returns 0, it uses the table scale for the next zoom level.
        /// </summary>
        public void OnZoomInOut(bool isZoomIn)
        {
            bool hasScaleRoom = isZoomIn ? AviationMap.Instance.CanZoomIn : AviationMap.Instance.CanZoomOut;

            if (UI.Instance.IsPlateBrowserShowing)
            {
                _SetZoomFocalPoint_ForPlateBrowsing();
            }
            AviationMap mapView = AviationMap.Instance;
            mapView.OnTouched();

            // Scroll momentum is cleared on every zoom request, even when no zoom follows.
            _hScrolling = 0;
            _vScrolling = 0;

            if (hasScaleRoom && ! IsInstrumentPanel)
            {
                // Zooming in moves the zoom-level index down one and zooming out moves it up one,
                // clamped to the ScalesPerZoomLevel range; level 0 stays at 0 when zooming in.
                int zoomIncr = isZoomIn ? -1 : 1;
                // A scale above 100 turns on the three-times ratio limit in _OnZoomInOut, so one
                // step cannot move more than a factor of three from the current scale.
                bool wasZoomedAirport = (mapView.Scale > 100);

                int nextZoom = MathUtil.Clamp(CurrentState.PersistentState.ZoomLevel + (zoomIncr), 0, AviationMap.ScalesPerZoomLevel.Length - 1);
                // 0.7071 is the square root of one half. From scale 1000, zooming in proposes 707
                // and zooming out proposes 1414, so two steps halve or double the scale.
                int nextScale = GetNextScale(isZoomIn, zoomIncr, mapView.Scale, 0.7071067811865476);

                if (nextScale == 0)
                {
                    nextScale = AviationMap.ScalesPerZoomLevel[nextZoom];
                }
                _OnZoomInOut(nextScale, wasZoomedAirport, nextZoom);
            }
        }

        /// <summary>
        /// Applies an explicit scale with no ratio limit. Zoom level -1 means the persisted
        /// ZoomLevel is never written on this path.
        /// </summary>
        public void OnZoomInOut(int nextScale)
        {
            _OnZoomInOut(nextScale, false, -1);
        }

        /// <summary>
        /// Applies a target scale in order: it delays the next layer combine, clamps the scale,
        /// lets sketch mode adjust it, updates the estimated screen-width distance, keeps the
        /// location of interest in view, sets the scale about the screen center and refreshes
        /// visibility. Any exception is logged with the scale values and swallowed, and the steps
        /// that already ran stay in effect.
        /// </summary>
        private void _OnZoomInOut(int nextScale, bool limitScaleRatio, int nextZoom)
        {
            AviationMap mapView = AviationMap.Instance;
            try
            {
				// Layer combining waits longer (700 ms) while the pointer is still down than after
				// a tap (250 ms).
				int delayDuration = AviationMap.Instance.IsMouseDown ? 700 : 250;
                EFIS.EarliestTimeForNextLayerCombine = Time.ApplicationTime + Time.FromMilliseconds(delayDuration);

                // Smaller scale values give a closer view, so a target below the current scale
                // counts as zooming in.
                bool isZoomIn = (nextScale < AviationMap.Instance.Scale);

                if (nextScale > 0) // may be < 0 for Test Mapping
                {
                    // With limitScaleRatio the allowed range is one third to three times the
                    // current scale; a current scale of 300 allows 100 to 900. Without it, the
                    // range is the persisted minimum and maximum for the current map mode.
                    int minTest  = limitScaleRatio ? mapView.Scale / 3 : CurrentState.PersistentState.FindMinMapScale(mapView.MapModeType);
                    int maxTest  = limitScaleRatio ? mapView.Scale * 3
                                                   : CurrentState.PersistentState.FindMaxMapScale(mapView.MapModeType);

                    nextScale    = MathUtil.Clamp(nextScale, minTest, maxTest);
                }

                if (AviationMap.Instance.IsSketchMode)
                {
                    // Sketch mode may rewrite both the zoom level and the scale by reference, and
                    // the steps below use its values.
                    SketchModeManager.Instance.OnZoomLevelChanging(ref nextZoom, ref nextScale);
                }

                // The screen-width distance is estimated before the scale changes. For example,
                // 0.01 nm per pixel across 1000 pixels with zoom factor 0.707 gives about 7.07 nm.
                double zoomFactor             = (double) nextScale / mapView.Scale;
                double estDistancePerPixelH   = mapView.CurrentApproxDistancePerPixelX().InNauticalMiles * mapView.Presentation.Size.Width * zoomFactor;
                mapView.ApproximateScreenWidthDistance = Distance.FromNauticalMiles(estDistancePerPixelH);

                // Gets the screen point where the location of interest will land. An empty result
                // feeds the maximum-scale check below and leaves the base image zoom center
                // unchanged.
                Point? whereCurLocEndsUp = _MaintainLocationOfInterestOnZoom(nextScale);
                if (nextScale > 0) // may be < 0 for Test Mapping
                {
                    // Near the maximum scale, with nothing to keep in view, zooming in drops to
                    // 83% of the threshold (a threshold of 10000 gives 8300) and zooming out goes
                    // straight to MaximumScale.
                    if (nextScale >= AviationMap.MaximumScaleThreshold && ! whereCurLocEndsUp.HasValue)
                    {
                        if (isZoomIn)
                        {
                            nextScale = (int) (AviationMap.MaximumScaleThreshold * 0.83); // don't punish too much !
                        }
                        else
                        {
                            nextScale = AviationMap.MaximumScale;
                        }
                    }
					AviationMap.Instance.SetScale(nextScale, new PointF(Constants.Width >> 1, Constants.Height >> 1));
                }
                else if (nextZoom >= 0)
                {
                    // This runs only for a non-positive scale with a valid zoom level; the zoom
                    // level is stored directly instead of setting a scale.
                    CurrentState.PersistentState.ZoomLevel = nextZoom;
                }
                
                if (whereCurLocEndsUp.HasValue)
                {
                    CurrentState.AviationMap.ImageManager.BaseImageZoomCenterPoint = whereCurLocEndsUp.Value;
                }
                // Stops any render in progress after the new scale has been applied and before
                // visibility is refreshed.
                mapView.AbortInProgressRender("OnZoomInOut2");
                SetComponentVisibility(); 
            }
            catch (Exception e)
            {
                Log.ErrorLimited("_OnZoomInOut() - exception: {0}, {1}, {2}, {3}, {4}",
	                                mapView.Scale, nextScale,  limitScaleRatio, nextZoom, e);
            }
        }

		// Returns the new scale to use 
        public int GetNextScale(bool isZoomIn, int zoomIncr, int avMapScale, double defaultZoomFactor)
        {
			// Chooses the next scale for one zoom step. It starts from defaultZoomFactor and
			// softens the step to its cube root when a plate covers enough of the screen. When the
			// tile layer is visible and snapping is on, it prefers scales that match a chart's
			// native zoom levels and records the chart type as sticky for the map mode. It returns
			// 0 when no rule sets a scale, and OnZoomInOut then uses the table scale.
			AviationMap avMapView = AviationMap.Instance;
            avMapView.AbortInProgressRender("OnZoomInOut");
		    AviationMap.SetEarliestTimeForNextRender("ZoomInOut", 40); // 40 = 1  frame to let ZoomAnimation get kicked off ...
			int nextScale = 0;

            // Snapping is enabled again by the end of these lines. Only the plate coverage test
            // below turns it off, and that also skips all chart snapping.
            lorriRo.MapLayers.TileLayer2.DisableSnap = true;
            avMapView.IsTouchDisabledUntilNextRender = true;
            lorriRo.MapLayers.TileLayer2.SnapErrorThreshold = 0.22;
            lorriRo.MapLayers.TileLayer2.DisableSnap = false;

		    // For zooming out the factor is inverted: 0.7071 becomes about 1.4142.
		    double zoomFactor = isZoomIn ? defaultZoomFactor : 1.0 / defaultZoomFactor;

            int testScale;
            float currentCoverage = GetScreenCoverageOfAirportDiagram();
            const float diagramThreshold = 0.3f;
            const float plateThreshold = 0.42f;
            // Zooming in softens once a plate covers 30% of the screen; zooming out softens only
            // at 42%.
            float coverageThreshold = isZoomIn ? diagramThreshold : plateThreshold;
            if (currentCoverage >= coverageThreshold)
            {
                lorriRo.MapLayers.TileLayer2.DisableSnap = true;
                // The cube root gives a gentler step. 0.7071 becomes about 0.891, so scale 1000
                // zooms in to 890.
                zoomFactor = System.Math.Pow(zoomFactor, 0.33333333);
                nextScale = (int) (avMapScale * zoomFactor);
            }
            
            TileLayer2 chartLayer      = avMapView.CurrentTileLayer2;
            if (chartLayer!= null && TileLayer2.IsVisible && ! TileLayer2.DisableSnap)
            {
                ChartInfoM currentBestChart;
                ChartInfoM previouslyBestChart = chartLayer.TopMostChart;
                if (previouslyBestChart != null)
                {
                    // When the chart's last scaling error is under 12%, the chart proposes the
                    // scale for this step itself, by reference. If it leaves nextScale at 0, the
                    // plain factor is used further down.
                    if (previouslyBestChart.LastScalingError < 0.12f)
                    {
                        // use the next zoom level ... since we are already close ...
                        previouslyBestChart.GetNextZoomMapScale(zoomIncr, avMapScale, ref nextScale);
                    }
                    else
                    {
                        nextScale = (int) (avMapScale*zoomFactor);
                        // When the error is moderate (under 70%), a pixel scale that lies within
                        // one step of the current scale is used directly. Zooming in from 1000
                        // with pixel scale 0.8 gives 800 instead of 707. Zooming out accepts pixel
                        // scales between 1 and 1.7.
                        if (previouslyBestChart.LastScalingError < 0.7f)
                        {
                            if (isZoomIn)
                            {
                                if (previouslyBestChart.LastPixelScale < 1 && previouslyBestChart.LastPixelScale > 0.6)
                                {
                                    nextScale = (int) (avMapScale * previouslyBestChart.LastPixelScale);
                                }
                            }
                            else
                            {
                                if (previouslyBestChart.LastPixelScale > 1 && previouslyBestChart.LastPixelScale < 1.7)
                                {
                                    nextScale = (int) (avMapScale * previouslyBestChart.LastPixelScale);
                                }
                            }
                        }
                    }
                }

                // 0 here means no earlier rule set a scale, so the plain factor is used.
                if (nextScale == 0)
                {
                    nextScale = (int) (avMapScale*zoomFactor);
                }

                List<ChartInfoM> allChartsInScope = new List<ChartInfoM>();
                int startingZoom;
                MapProjection testProj;
                Coordinate   usedCenter = avMapView.CenterLocation;
                {
                    // The zoom level is looked up for the scale times the cosine of the map
                    // center's latitude; at 60 degrees latitude, scale 1000 is looked up as 500.
                    testScale = (int)(usedCenter.Latitude.CosOf() * nextScale);
                    startingZoom = avMapView.DetermineZoomLevelForScale(testScale);
                    testProj = chartLayer.UtilityProjection;
                    testProj.PreCompute(nextScale);
                    // Fills allChartsInScope and returns the best chart for the candidate scale,
                    // using the test projection precomputed for that scale.
                    currentBestChart = chartLayer.DetermineChartsInScope(allChartsInScope, null, startingZoom, nextScale, testProj);
                }
                if (currentBestChart != null)
                {
                    // When the best chart changes, any scale based on the old chart's error or
                    // pixel scale is dropped in favour of the plain factor.
                    if (currentBestChart != previouslyBestChart)
                    {
                        nextScale = (int)(avMapScale * zoomFactor);
                        testProj.PreCompute(nextScale);
                    }
                    int bestZoom           = currentBestChart.LastZoomLevel;
                    // The zoom level that fits the screen is found from the projection's pixel
                    // size in base units.
                    int zoomForScreen      = currentBestChart.FindClosestZoomLevel(Coordinate1.FromBaseUnits((int)testProj.PixelSizeLg_BU));

                    if (zoomForScreen != bestZoom || currentBestChart != previouslyBestChart)
                    {
						int snapScale = avMapView.CurrentTileLayer2.SnapScaleToBestZoomLevel(zoomForScreen, currentBestChart, testProj, nextScale);
                        // A snapped scale is accepted only if it still moves the requested way:
                        // below the current scale when zooming in, above it when zooming out.
                        if (isZoomIn && snapScale < avMapScale || ! isZoomIn && snapScale > avMapScale)
                        {
                            if (currentBestChart != previouslyBestChart && nextScale > 100)
                            {
                                // After a chart change above scale 100, a snap that overshoots is
                                // retried one level over. Zooming in with nextScale 700 and a snap
                                // of 900 is 29% larger, over the 25% limit, so zoomForScreen drops
                                // by one. Zooming out retries one level up when the snap is over
                                // 20% smaller and the level is below 2.
                                double snapDiff = snapScale - nextScale;
                                double snapPercent = snapDiff / nextScale;
                                if (isZoomIn && snapPercent > 0.25 && zoomForScreen >= 1)
                                {
                                    zoomForScreen--;
                                    snapScale = avMapView.CurrentTileLayer2.SnapScaleToBestZoomLevel(zoomForScreen, currentBestChart, testProj, nextScale);
                                }
                                else if ( ! isZoomIn && snapPercent < -0.2 && zoomForScreen < 2)
                                {
                                    zoomForScreen++;
                                    snapScale = avMapView.CurrentTileLayer2.SnapScaleToBestZoomLevel(zoomForScreen, currentBestChart, testProj, nextScale);
                                }
                            }
							nextScale = snapScale;
                        }
                    }
                    // The chart type is made sticky only when there was no previous best chart or
                    // the type differs from it.
                    if (previouslyBestChart == null || currentBestChart.TypeValue != previouslyBestChart.TypeValue)
                    {
                        chartLayer.MakeMapModeSticky(startingZoom, nextScale, currentBestChart.TypeValue);
                    }
                }
                else if (previouslyBestChart != null)
                {
                    // With no chart in scope, the sticky priority is the previous chart's type
                    // value shifted by the zoom direction; type 5 zooming in gives 4.
                    int priority = previouslyBestChart.TypeValue + zoomIncr;
                    chartLayer.MakeMapModeSticky(startingZoom, nextScale, priority);
                }
            }
            return nextScale;
        }

        /// <summary>
        /// Snaps a given scale to the best chart's native zoom level without taking a zoom step.
        /// The scale comes back unchanged when a plate covers at least 42% of the screen or the
        /// tile layer is not visible. The chart type is made sticky under the same rules as in
        /// GetNextScale.
        /// </summary>
        public int SnapScale(int avMapScale, int zoomIncr)
        {
            AviationMap avMapView = AviationMap.Instance;
            int nextScale = avMapScale;
            
            GeorefPlateLayer cl = Charts.Controller.ActiveLayer;
            if (cl != null && cl.IsOnScreen && cl.IsShowing && (cl.ScreenCoverageRatio * avMapView.ImageManager.BaseZoom >= 0.42f))
            {
                return nextScale;
            }

            TileLayer2 chartLayer = avMapView.CurrentTileLayer2;
            if (chartLayer != null && TileLayer2.IsVisible)
            {
                ChartInfoM currentBestChart;
                ChartInfoM previouslyBestChart = chartLayer.TopMostChart;

                List<ChartInfoM> allChartsInScope = new List<ChartInfoM>();
                int testScale;
                int startingZoom;
                MapProjection testProj;
                Coordinate   usedCenter = avMapView.CenterLocation;
                {
                    testScale = (int) (usedCenter.Latitude.CosOf()*nextScale);
                    startingZoom = avMapView.DetermineZoomLevelForScale(testScale);
                    testProj = chartLayer.UtilityProjection;
                    testProj.PreCompute(nextScale);
                    currentBestChart = chartLayer.DetermineChartsInScope(allChartsInScope, null, startingZoom, nextScale, testProj);
                }
                if (currentBestChart != null)
                {

                    int zoomForScreen = currentBestChart.FindClosestZoomLevel(Coordinate1.FromBaseUnits((int)testProj.PixelSizeLg_BU));

                    int snapScale = avMapView.CurrentTileLayer2.SnapScaleToBestZoomLevel(zoomForScreen, currentBestChart, testProj, nextScale);
                    // At level 0 a snap more than 42% larger is refused. Scale 1000 snapping to
                    // 1500 is 50% larger, so 1000 is kept; a snap to 1300 would be accepted.
                    if (zoomForScreen == 0 && snapScale > nextScale && ((snapScale - nextScale)/ (double)nextScale > 0.42))
                    {
                        snapScale = nextScale;
                    }
                    nextScale = snapScale;
                    if (previouslyBestChart == null || currentBestChart.TypeValue != previouslyBestChart.TypeValue)
                    {
                        chartLayer.MakeMapModeSticky(startingZoom, nextScale, currentBestChart.TypeValue);
                    }
                }
                else if (previouslyBestChart != null)
                {
                    int priority = previouslyBestChart.TypeValue + zoomIncr;
                    chartLayer.MakeMapModeSticky(startingZoom, nextScale, priority);
                }
            }
            return nextScale;
        }
        public void picReCenter_Click(MapControl mapControl)
        {
            ReCenterAircraft();
        }

        /// <summary>
        /// Puts the map back to following the aircraft. If an airport close-up is far from the
        /// aircraft, it resumes the recorded map state. Otherwise it leaves non-georeferenced plate
        /// mode unless the aircraft is still over the plate. In every case it then clears
        /// scrolling, turns on tracking, gives EFIS a 400 ms snap window and re-enables auto taxi.
        /// </summary>
        public void ReCenterAircraft()
        {
			Map.MakeNextTrackOffsetImmediate = true;  // eliminate the wild fling caused by zooming while in track up track
			UI.Instance.HideContextOptions();
            AviationMap avMapView = AviationMap.Instance;

            // The distance from the aircraft to the current view center decides whether the jump
            // is large; 12000 feet is the limit in both tests below.
            Distance distToNewCenter = GPS.Instance.Location.FindDistance(avMapView.ModifiedCenterLocation);
            if (avMapView.IsZoomedAirportView && avMapView.MapModeType != AviationMap.ModeType.NonGeorefPlates && distToNewCenter.Feet > 12000)
            {
                avMapView.ZoomedAirportInView = null;
                CurrentState.ResumeRecordedState("MAP");
            }
            else
            {
                bool keepNonGeorefMode = false;
                GeorefPlateLayer cl = GeorefPlateLayer.ActiveLayer;
                FileSet ncd = cl == null ? null : cl.CurrentChart;
                if (avMapView.IsNonGeorefPlatesMode && (ncd != null && ncd.HasGeorefInfo))
                {
                    if (ncd.LastRenderedGeoArea.HasValue)
                    {
                        GeoRectangle ncdArea = ncd.LastRenderedGeoArea.Value;

                        // The plate's last drawn area is widened on each side by the distance 200
                        // pixels span at the map center, so an aircraft just past the plate edge
                        // keeps the plate shown. The same base-unit margin is added to latitude
                        // and to longitude.
                        Coordinate1 adjustment = Coordinate1.FromDistanceLatitude(
                            Distance.FromFeet(200 * avMapView.ApproxDistancePerPixelX(avMapView.CenterLocation).Feet));
                        ncdArea.MinCoordinate.Latitude.BaseUnits -= adjustment.BaseUnits;
                        ncdArea.MinCoordinate.Longitude.BaseUnits -= adjustment.BaseUnits;
                        ncdArea.MaxCoordinate.Latitude.BaseUnits += adjustment.BaseUnits;
                        ncdArea.MaxCoordinate.Longitude.BaseUnits += adjustment.BaseUnits;
                        if (ncdArea.ContainsCoord(CurrentState.Aircraft.Location))
                        {
                            keepNonGeorefMode = true;
                        }
                    }
                }
                if ( ! keepNonGeorefMode)
                {
                    FileSet.ShowInFullScreen = false;
                    avMapView.EnsureNormalMapMode();
                    // A far recenter (over 12000 ft) from a zoom level below 12 is set to level
                    // 12.
                    if (avMapView.ZoomLevel < 12 && distToNewCenter.Feet > 12000)
                    {
                        avMapView.ZoomLevel = 12;
                    }
                }
            }
            // The steps from here on run after either branch above.
            _centerScope.Visible = false;
            _hScrolling = 0;
            _vScrolling = 0;
            CurrentState.AviationMap.OnTouched();
            CurrentState.AviationMap.TrackingAirplane = true;
            if (EFIS.Instance.IsActive)
            {
                EFIS.SnapNextUpdateTimeout = Time.ApplicationTime + Time.FromMilliseconds(400);
                EFIS.Instance.AutoUpdatePitchYaw = true;
                EFIS.Instance.CameraUpdater.MaintainAltitude();
            }
            AutoTaxiController.Instance.Reenable();
            SetComponentVisibility();
            AviationMap.Instance.SetMapChanged("ReCenter");
        }

        /// <summary>
        /// Clears scroll momentum before the map mode form opens.
        /// </summary>
        public void picMode_Click(MapControl mapControl)
        {
            _hScrolling = 0;
            _vScrolling = 0;
            UI.Instance.ShowMapModeForm();
            SetComponentVisibility();
        }

        /// <summary>
        /// Lists the nearest airports around the context menu's coordinate when that menu is open,
        /// and around the aircraft otherwise.
        /// </summary>
        private void picFindAirport_Click (MapControl mapControl)
        {
            _isFirstTime = false;
            Find.Filter.ResultsType = Find.ResultsType.FilteredAirports;
            Find.ShowNearestResults(UI.Instance.AreContextOptionsShowing 
                                    ? ContextOptionsForm.Instance.Coordinate
                                    : CurrentState.Aircraft.Location);
        }
        /// <summary>
        /// Passes true, which selects TrackUp orientation in ToggleTrackUp.
        /// </summary>
        private void picNorthUp_Click(MapControl mapControl)
        {
            ToggleTrackUp(true);
        }

        /// <summary>
        /// Passes false, which selects NorthUp orientation in ToggleTrackUp.
        /// </summary>
        private void picTrackUp_Click(MapControl mapControl)
        {
            ToggleTrackUp(false);
        }

        public void picPlateMode_Back_Click(MapControl mapControl)
        {
            GoBackToMapMode(Controller.ActiveLayer, false);
        }

        /// <summary>
        /// Leaves plate, airport close-up or full-screen views and resumes a recorded state. In
        /// sketch mode it only exits sketching. Otherwise it records states to return to later,
        /// resumes PANEL, REALVIEW or MAP, and then takes the plate off the map when it should no
        /// longer show there.
        /// </summary>
        public void GoBackToMapMode(GeorefPlateLayer cl = null, bool showChartOnMap = false)
        {
            if (CurrentState.App.IsSketchMode)
            {
                MapModeController.ExitSketchMode(CurrentState.LastRecordedState);
                return;
            }

            if (CurrentState.Settings.AutoDisplayAirportsWhenOnGround && AutoTaxiController.Instance.IsEnabled)
            {
                AutoTaxiController.Instance.Disable();
            }
            if (CurrentState.AviationMap.IsZoomedAirportView && AviationMap.Instance.IsGeorefMode)
            {
                Airport.Header? ahdr = CurrentState.AviationMap.ZoomedAirportInView;
                if (ahdr != null)
                {
                    // The close-up is saved, with its diagram scale, as a state named Zoom_ plus
                    // the airport code when a diagram or realview is showing or the zoom level is
                    // 7 or below.
                    if (AviationMap.Instance.IsDiagramOrRealviewShowing || AviationMap.Instance.ZoomLevel <= 7)
                    {
                        Controller.SetDiagramScale(ahdr.Value.AirportCode);
                        CurrentState.RecordCurrentState("Zoom_" + ahdr.Value.AirportCode.StringValue);
                    }
                }
                CurrentState.AviationMap.ZoomedAirportInView = null;
            }
            FileSet ncd = cl == null ? null : cl.CurrentChart;
            if (ncd != null && AviationMap.Instance.MapModeType == AviationMap.ModeType.NonGeorefPlates)
            {
                // Before the view is left, the non-georeferenced plate's crop is persisted and its
                // state is recorded under the chart's UniqueID. For a diagram, the overlay's
                // current chart is also cleared.
                cl.PersistNonGeoChartCrop();
                CurrentState.RecordCurrentState(ncd.UniqueID);
                if (GeorefPlateLayer.GeoDiagramOverlay != null && ncd.IsDiagram)
                {
                    GeorefPlateLayer.GeoDiagramOverlay.CurrentChart = null;
                }
            }
            // The full-screen flag is read before it is reset because the chart handling at the
            // end depends on it.
            bool startedFullScreen = FileSet.ShowInFullScreen;
            FileSet.ShowInFullScreen = false;
            // The state to resume is PANEL only when that was the last recorded state, and MAP
            // otherwise. A full screen entered from realview prefers REALVIEW and falls back to
            // that same choice when REALVIEW cannot be resumed.
            string resumeTo = CurrentState.LastRecordedState == "PANEL" ? "PANEL" : "MAP";
            if (GeorefPlateLayer.WasFullScreenEnteredFromRealview && ! AviationMap.Instance.IsDiagramOrRealviewShowing)
            {
                GeorefPlateLayer.WasFullScreenEnteredFromRealview = false;
                if (CurrentState.ResumeRecordedState("REALVIEW"))
                {
                    resumeTo = "REALVIEW";
                }
                else
                {
                    CurrentState.ResumeRecordedState(resumeTo);
                }
            }
            else
            {
                CurrentState.ResumeRecordedState(resumeTo);
            }

            // Diagrams are skipped unless showChartOnMap is set. A georeferenced plate left from
            // full screen is either put on the map or hidden with plates-on-map turned off. A
            // non-georeferenced plate that was not full screen is hidden the same way.
            if (ncd != null && (! ncd.IsDiagram || showChartOnMap))
            {
                if (startedFullScreen)
                {
                    if (ncd.HasGeorefInfo)
                    {
                        if (showChartOnMap)
                        {
                            Controller.SetMapModeToChart(ncd);
                        }
                        else
                        {
                            CurrentState.Settings.ShowPlatesOnMap = false;
                            Controller.ActiveLayer.Controller.ShowChart(null, true);
                        }
                    }
                }
                else if (!ncd.HasGeorefInfo)
                {
                    CurrentState.Settings.ShowPlatesOnMap = false;
                    Controller.ActiveLayer.Controller.ShowChart(null, true);
                }
            }
		}

        /// <summary>
        /// Ignores taps that come before the sketch undo time. Leaving the sketch pad offers sketch
        /// selection on the next tick when the exit flag is set or the control is held down, and
        /// the flag is cleared on every accepted exit. Sketching ends in place, except when sketch
        /// mode began in another map mode and a non-georeferenced plate is now shown. In that case
        /// the app returns to map mode with pre-rendering suppressed and rendering delayed 200 ms.
        /// </summary>
        private void picSketchMode_Exit_Click(MapControl mapControl)
        {
            if (Time.ApplicationTime < SketchModeManager.Instance.EarliestTimeToUndo)
                return;

            if ((SketchModeManager.Instance.Mode == SketchMode.SketchPad) && (SketchModeManager.Instance.ShowSketchSelectionOnExit || mapControl.IsMouseDown))
            {
                Platform.Instance.ExecuteOnNextTick(() => SelectSketchForm.ShowForm());
            }
            SketchModeManager.Instance.ShowSketchSelectionOnExit = false;

            if (SketchModeManager.Instance.MapModeBeforeSketchMode == AviationMap.ModeType.NonGeorefPlates ||
                AviationMap.Instance.MapModeType != AviationMap.ModeType.NonGeorefPlates)
            {
                CurrentState.App.Sketch.EndSketchMode();
                PositionControls();
                AviationMap.Instance.SetMapChanged("ExitMapSketch");
            }
            else
            {
                AviationMap.Instance.ImageManager.DoNotPrerenderNextChangeScale = true;
                AviationMap.SetEarliestTimeForNextRender("ExitSketchPad", 200);
                GoBackToMapMode(Charts.Controller.ActiveLayer, false);
            }
        }

        /// <summary>
        /// The first tap selects the pen, a tap during panning only ends panning, and a tap on the
        /// pen already selected opens its settings form.
        /// </summary>
        private void picSketchMode_Pen_Click(MapControl mapControl)
        {

            bool wasInPanning = _TurnOffSketchPanningMode();

            if (SketchModeManager.Instance.PenMode != PenMode.Pen)
            {
                SketchModeManager.Instance.PenMode = PenMode.Pen;
                PositionControls();
            }
            else if (wasInPanning)
            {
                PositionControls();  // was in panning mode, so let's not open the property settings
            }
            else
            {
                SelectPenForm.ShowForm(false);
            }
        }

        /// <summary>
        /// Follows the same steps as the pen button for the highlighter, opening the pen settings
        /// form with true.
        /// </summary>
        private void picSketchMode_Highlighter_Click(MapControl mapControl)
        {

            bool wasInPanning = _TurnOffSketchPanningMode();

            if (SketchModeManager.Instance.PenMode != PenMode.Highlighter)
            {
                SketchModeManager.Instance.PenMode = PenMode.Highlighter;
                PositionControls();
            }
            else if (wasInPanning)
            {
                PositionControls();  // was in panning mode, so let's not open the property settings
            }
            else
            {
                SelectPenForm.ShowForm(true);
            }
        }

        private void picSketchMode_ToggleErase_Click(MapControl mapControl)
        {
            _sketchMode_Erase();
        }

        private void _sketchOption_Erase(Coordinate coord, Point mouseLoc, object tag)
        {
            _sketchMode_Erase();
        }
        /// <summary>
        /// Selecting the eraser also ends panning; a tap when the eraser is already selected does
        /// nothing.
        /// </summary>
        private void _sketchMode_Erase()
        {
            if (SketchModeManager.Instance.PenMode != PenMode.Eraser)
            {
                _TurnOffSketchPanningMode();
                SketchModeManager.Instance.PenMode = PenMode.Eraser;
                PositionControls();
            }
        }

        /// <summary>
        /// Undo runs only strictly after EarliestTimeToUndo, so taps at or before that time are
        /// dropped.
        /// </summary>
        private void picSketchMode_Undo_Click(MapControl mapControl)
        {
            _TurnOffSketchPanningMode();

            if (Time.ApplicationTime > SketchModeManager.Instance.EarliestTimeToUndo)
            {
                SketchModeManager.Instance.UndoLastCommand();
                AviationMap.Instance.SetMapChanged("SketchUndo");
                PositionControls ();
            }
        }

        /// <summary>
        /// Unlike undo, redo has no time check.
        /// </summary>
        private void picSketchMode_Redo_Click(MapControl mapControl)
        {
            _TurnOffSketchPanningMode();

            SketchModeManager.Instance.RedoNextCommand();
            AviationMap.Instance.SetMapChanged("SketchRedo");
            PositionControls();
        }

        private void picSketchMode_Clear_Click(MapControl mapControl)
        {
            _TurnOffSketchPanningMode();

            SketchModeManager.Instance.ClearSketch();
            AviationMap.Instance.SetMapChanged("SketchClear");
            PositionControls();
        }

        /// <summary>
        /// Builds a popup of edit actions from what the sketch manager allows. When the sketch
        /// cannot be cleared but can be restored, a highlighted RESTORE entry is added and wired to
        /// the same clear handler.
        /// </summary>
        private void picSketchMode_Options_Click(MapControl mapControl)
        {
            PopupMenu sketchModeOptions = new PopupMenu("Select Edit Action", Coordinate.Null, Platform.Instance.MousePosition, null);
            SketchModeManager sketchMan = SketchModeManager.Instance;
            if (sketchMan.CanUndo)
            {
                sketchModeOptions.AddItem("Eraser", "SketchMode_Eraser", _sketchOption_Erase, null);                
            }
            if (sketchMan.CanRedo)
            {
                sketchModeOptions.AddItem("Redo", "SketchMode_RedoMenu", _sketchOption_Redo, null);
            }
            if (sketchMan.CanBeCleared)
            {
                sketchModeOptions.AddItem("Clear", "SketchMode_ClearMenu", _sketchOption_Clear, null);
            }
            else if (sketchMan.CanBeRestored)
            {
                sketchModeOptions.AddItem("RESTORE", null, _sketchOption_Clear, null);  // Button to RESTORE DELETED SKETCH
                sketchModeOptions.HighlightLastItem();
            }

            sketchModeOptions.Show();
        }

        private void _sketchOption_Undo(Coordinate coord, Point mouseLoc, object tag)
        {
            // Forwards to the undo button handler with the undo button control.
            picSketchMode_Undo_Click(_picSketchUndo);
        }

        private void _sketchOption_Redo(Coordinate coord, Point mouseLoc, object tag)
        {
            picSketchMode_Redo_Click(_picSketchRedo);
        }
        private void _sketchOption_Clear(Coordinate coord, Point mouseLoc, object tag)
        {
            picSketchMode_Clear_Click(_picSketchClear);
        }

        /// <summary>
        /// Ends panning and restores the pen mode saved when panning began. It returns whether
        /// panning was on, which the pen and highlighter handlers use to decide whether a tap only
        /// ends panning.
        /// </summary>
        private bool _TurnOffSketchPanningMode()
        {
            bool wasInPanning = SketchModeManager.Instance.IsPanningOn;
            if (wasInPanning)
            {
                SketchModeManager.Instance.PenMode = _lastPenMode;
                SketchModeManager.Instance.IsPanningOn = false;
            }
            return wasInPanning;                                     
        }

        /// <summary>
        /// Toggles panning. Turning it on saves the current pen mode in _lastPenMode and switches
        /// the pen off, unless it was already off; turning it off restores the saved mode.
        /// </summary>
        private void picSketchMode_PanMode_Click(MapControl mapControl)
        {
            SketchModeManager.Instance.IsPanningOn = !SketchModeManager.Instance.IsPanningOn;
            if (SketchModeManager.Instance.IsPanningOn)
            {
                if (SketchModeManager.Instance.PenMode != PenMode._Off)
                {
                    _lastPenMode = SketchModeManager.Instance.PenMode;
                    SketchModeManager.Instance.PenMode = PenMode._Off;
                }
            }
            else
            {
                SketchModeManager.Instance.PenMode = _lastPenMode;
            }
            PositionControls();
        }

        /// <summary>
        /// For a legend chart it opens the legend browser, and for any other chart it lists the
        /// plates of that chart's airport. With no chart shown it returns to map mode.
        /// </summary>
        private void picPlateMode_MorePlates_Click(MapControl mapControl)
        {
            GeorefPlateLayer cl = Controller.ActiveLayer;
            if (cl != null && cl.CurrentChart != null)
            {
                if (cl.CurrentChart.IsLegend)
                {
                    Menu.SelectBrowseLegends(Coordinate.Null, Platform.Instance.MousePosition, null);
                }
                else
                {
                    Airport.Header acode = cl.CurrentChart.Airport;
                    Menu._SelectMorePlates(Coordinate.Null, Platform.Instance.MousePosition, acode);
                }
            }
            else 
            {
                GoBackToMapMode(Controller.ActiveLayer, false);
            }
        }

        /// <summary>
        /// Wraps the page number around; with 3 pages, page 3 becomes 0 and page -1 becomes 2, and
        /// the clamp then keeps the index between 0 and Count - 1. Nothing happens when the page is
        /// unchanged. Otherwise the map recenters on the plate within 200 ms, a one-based page
        /// message appears for non-legend charts, and a non-zero rotation is kept by switching to
        /// custom orientation.
        /// </summary>
        public void SetActivePlatePage(int pageNum)
        {
            Angle beforeRotation = CurrentState.AviationMap.Rotation;
            if (pageNum >= CurrentState.ActiveChartFiles.Filenames.Count)
            {
                pageNum = 0;
            }
            else if (pageNum < 0)
            {
                pageNum = CurrentState.ActiveChartFiles.Filenames.Count - 1;
            }
            int newPage = MathUtil.MinMax(0, CurrentState.ActiveChartFiles.Filenames.Count - 1, pageNum);
            if (newPage != CurrentState.ActiveChartFiles.Page)
            {
                GeorefPlateLayer.CenterMapOnNextRender = Time.ApplicationTime + Time.FromMilliseconds(200);
                CurrentState.ActiveChartFiles.Page = newPage;
                Controller.SetMapModeToChart(CurrentState.ActiveChartFiles);
                SetComponentVisibility();
                if (!CurrentState.ActiveChartFiles.IsLegend)
                {
                    MessageControl.AddMessage(
                        "Page: " + (pageNum + 1) + " of " + CurrentState.ActiveChartFiles.Filenames.Count +
                        AviationMap.Instance.LastScreenWidthSuffix, iMessageBoxIcon.Information, 4);
                }
                if (beforeRotation.Degrees != 0)
                {
                    CurrentState.AviationMap.TrackingAirplane = false;
                    CurrentState.Settings.SetMapOrientation("SetActivePlatePage", Map.OrientationMode.Custom);
                    CurrentState.AviationMap.Rotation = beforeRotation;
				}
                CurrentState.AviationMap.SetMapChanged("SetPlatePage");
				AviationMap.ClearEarliestTimeForNextRender("SetPlatePage");
			}
        }


        private void picPlateMode_NextPage_Click(MapControl mapControl)
        {
            SetActivePlatePage(CurrentState.ActiveChartFiles.Page + 1);
        }

        private void picPlateMode_PrevPage_Click(MapControl mapControl)
        {
            SetActivePlatePage(CurrentState.ActiveChartFiles.Page - 1);
        }

        /// <summary>
        /// A rotation that is not a multiple of 90 degrees is reset to 0. Otherwise the map turns
        /// by -90 degrees in landscape and by +90 otherwise, so 45 becomes 0 and 90 becomes 0 in
        /// landscape. The plate is then queued to refit the screen.
        /// </summary>
        private void picPlateMode_Rotate_Click(MapControl mapControl)
        {
            CurrentState.AviationMap.TrackingAirplane = false;
            CurrentState.Settings.SetMapOrientation("PlateRotate-Custom", Map.OrientationMode.Custom);
            if (CurrentState.AviationMap.Rotation.Degrees % 90 != 0)
            {
                CurrentState.AviationMap.Rotation = Angle.FromDegrees(0);
            }
            else
            {
                CurrentState.AviationMap.RotateBy (Constants.IsLandscapeMode ? -90 : 90);
            }
            CurrentState.AviationMap.SetMapChanged("PlateRotateClick");
            if (Controller.ActiveLayer != null)
            {
                Controller.QueueFitFullScreenPlateToScreen(Controller.ActiveLayer.CurrentChart, false);
            }
        }

        /// <summary>
        /// Sets TrackUp when enabled is true and NorthUp otherwise. It then either recenters on the
        /// aircraft on the next tick or keeps the view on its previous focal location, setting that
        /// location now and again on the next tick. Zoom and pan animation is blocked for 700 ms
        /// and the settings are saved.
        /// </summary>
        private void ToggleTrackUp(bool enabled)
        {
            bool isTracking = AviationMap.Instance.TrackingAirplane;
            Coordinate ctr = AviationMap.Instance.GetScreenFocalLocation();

            if (enabled)
            {
                CurrentState.Settings.SetMapOrientation("ToggleTrackUp", Map.OrientationMode.TrackUp);
            }
            else 
            {
                CurrentState.Settings.SetMapOrientation("ToggleTrackDown", Map.OrientationMode.NorthUp);
            }

            // Tracking is read both before and after the orientation change. The map recenters
            // when it was following the aircraft, or when it is now not following and EFIS is off.
            if (isTracking || (! AviationMap.Instance.TrackingAirplane && ! EFIS.Instance.IsActive))
            {
                Platform.Instance.ExecuteOnNextTick(ReCenterAircraft);
            }
            else
            {
                AviationMap.Instance.SetFocalLocation(ctr);
                Platform.Instance.ExecuteOnNextTick(() => AviationMap.Instance.SetFocalLocation(ctr));
            }
			AviationMap.Instance.EarliestTimeToZoomPanAnimate = Time.ApplicationTime + Time.FromMilliseconds(700);
            CurrentState.Settings.Save();
            CurrentState.AviationMap.SetMapChanged("ToggleTrackUp");
            SetComponentVisibility();
        }
        /// <summary>
        /// Does nothing while RealPlan is active or its approval form is open; otherwise it opens
        /// the flight plan form on the next tick.
        /// </summary>
        private void picFlightPlan_Click(MapControl mapControl)
        {
            if (RealPlan.IsActive || RealPlan.ApprovalForm.ActiveInstance != null)
            {
                return;
            }
            Platform.Instance.ExecuteOnNextTick(()=>UI.Instance.ShowFlightPlanForm (true));
        }
        #endregion Action button handlers

        #region common menu handler routines

		/// <summary>
		/// Lists the airspaces the flight plan crosses in a check form. It returns at once when
		/// such a form is already open or the route is empty, and shows a message when nothing
		/// intersects. The finally block resets the wait cursor on every path, including when
		/// building the form throws and the error is only logged.
		/// </summary>
		public void _ViewAirspacesOnFlightPlan()
		{
		    if (UI.Instance.AirspaceCheck_ActiveInstance != null || CurrentState.FlightPlan.Route.Count == 0)
		        return;

			Platform.Instance.SetWaitCursor(true);
            try
            {
				List<AirspaceCheckEntry>  matches = FlightPlan.AirspaceChecker.FindAirspaces(CurrentState.FlightPlan);

        	    if (matches.Count == 0)
				{
        	        Platform.Instance.SetWaitCursor(false);
                    iMessageBox.ShowModal(AppForm, "No intersecting airspaces were found", "Not Found", iMessageBox.Buttons.OK);
					return;
				}
                try
                {
                    IAirspaceCheckForm checkForm = UI.Instance.AirspaceCheck_Create(AppForm);
                    foreach (AirspaceCheckEntry match in matches)
                    {
                        checkForm.AddCheckPoint(match);
                    }
                    Platform.Instance.SetWaitCursor(false);
                    checkForm.Show();
				}
                catch (Exception e)
                {
                    Log.ErrorLimited("Main._ViewAirspacesOnFlightPlan() - exception: {0}", e);
                }
            }
            finally
            {
                Platform.Instance.SetWaitCursor(false);
            }
        }
		#endregion // common menu handler routines
	}
    #endregion private helper functions and variables

}
