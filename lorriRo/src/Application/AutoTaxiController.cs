/*
 * Decides, on the ground, whether to show an airport diagram or RealView image and hands back the
 * normal map view after takeoff. After Initialize, a 3000 ms timer and flight-phase change events
 * both call _Update, which sets the current airport and opens the georeferenced diagram, or
 * RealView when no diagram qualifies. CheckForDiagramOrRealviewMode watches whether such a view is
 * showing and switches _isEnabled on or off when the pilot changes views, so manual choices are
 * respected. When the phase moves from on-ground to a later phase while a diagram was showing,
 * _Update restores the recorded map state and clamps the zoom.
 */
using System;
using lorriRo.Data;
using lorriRo.MapLayers;
using static lorriRo.Charts;

namespace lorriRo.Application
{
    public class AutoTaxiController
    {
        public static AutoTaxiController Instance = new AutoTaxiController();

        /// <summary>
        /// Filled only by HandleFlightPhaseChanged. While either phase is None or Unknown, _Update
        /// and CheckForDiagramOrRealviewMode do nothing.
        /// </summary>
        FlightPhase _prevFlightPhase = FlightPhase.None;
        FlightPhase _currentFlightPhase = FlightPhase.None;

        /// <summary>
        /// Last observed state of whether a diagram or RealView for _airport is on screen.
        /// CheckForDiagramOrRealviewMode acts only when this changes.
        /// </summary>
        bool _isDiagramOrRealViewMode = false;
        Charts.FileSet _airportDiagramChart = null;


        

        bool __isEnabled;
        bool _isEnabled
        {
            get { return __isEnabled; }
            set
            {
                if (__isEnabled != value)
                {
                    __isEnabled = value;
                }
            }
        }

        /// <summary>
        /// Airport chosen on the last on-ground update. It is reset to Null when airborne or on
        /// Reenable.
        /// </summary>
        Airport.Header _airport = Airport.Header.Null;
        /// <summary>
        /// Set only during Reenable, so that _Update's view check does not immediately disable
        /// again before the diagram is shown.
        /// </summary>
        bool _keepEnabled;

        public static void NotifyFlightPlanFormClosed()
        {
            if (Instance!=null)
            {
                Instance._Update();
            }
        }
        /// <summary>
        /// Does nothing unless the auto-display setting is on. Clearing _airport makes the
        /// following update pick the airport again.
        /// </summary>
        public void Reenable()
        {
            if (CurrentState.Settings.AutoDisplayAirportsWhenOnGround)
            {
                Log.Info("AutoTaxi Re-enabled.");
                _isEnabled = true;
                _airport = Airport.Header.Null;

                _keepEnabled = true;
                try
                {
                    _Update();
                }
                finally
                {
                    _keepEnabled = false;
                }
            }
        }
        public void Disable()
        {
            _isEnabled = false;
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
        }


        /// <summary>
        /// Must run once to start the timer and the phase subscription. The check at the end
        /// returns at once while no phase has been received.
        /// </summary>
        public void Initialize()
        {
            _isEnabled = true;
            var vTimer = UI.Instance.CreateTimer("AutoTaxi-Updater", 3000, _OnTimerTick);
            vTimer.Enabled = true;
            FlightPhaseManager.Instance.CurrentPhaseChanged += HandleFlightPhaseChanged;
            CheckForDiagramOrRealviewMode();
        }

        void CheckForDiagramOrRealviewMode()
        {
            if (_currentFlightPhase == FlightPhase.None ||
                _currentFlightPhase == FlightPhase.Unknown)
                return;

            // Re-enables after a manual disable once the current airport differs from the stored
            // one and the aircraft is not on the ground.
            if (!_isEnabled && _airport != FlightPhaseManager.Instance.Logic.CurrentAirport &&
                !FlightPhaseManager.Instance.IsOnGround)
            {
                Log.Info("AutoTaxi- Re-enabled for new Airport: {0} != {1}",
                       _airport, FlightPhaseManager.Instance.Logic.CurrentAirport);

                _isEnabled = true;
            }

            var chartLayer = Charts.Controller.ActiveLayer;


            bool isShowing = false;
            // With a diagram or RealView mode active, it counts only when the image layer or
            // active chart belongs to _airport. Otherwise a zoomed airport view counts.
            if (CurrentState.AviationMap.IsDiagramOrRealviewShowing)
            {
                if (ImageLayer.Instance != null && (string)ImageLayer.Instance.CurrentAirport.AirportCode == (string)_airport.AirportCode)
                {
                    isShowing = true;
                }
                else if (chartLayer!=null && chartLayer.CurrentChart!=null && chartLayer.CurrentChart.AirportCode == (string)_airport.AirportCode)
                {
                    isShowing = true;
                }
            }
            else
            {
                isShowing = CurrentState.AviationMap.IsZoomedAirportView;
            }

            // A full-screen chart also counts when it is the diagram this controller opened and
            // the layer is trying to show it.
            if (!isShowing && Charts.FileSet.ShowInFullScreen)
            {
                isShowing = Charts.Controller.ActiveLayer != null &&
                    Charts.Controller.ActiveLayer.CurrentChart == _airportDiagramChart 
                    && Charts.Controller.ActiveLayer.IsTryingToShow;
            }

            if (isShowing == _isDiagramOrRealViewMode)
            {
                return;
            }

            _isDiagramOrRealViewMode = isShowing;

            // Leaving the view on the ground turns auto-taxi off, so it does not force the diagram
            // back. Returning to the view on the ground turns it on again after a proximity check
            // on the next tick. Opening the view in flight turns it off.
            if (!isShowing)
            {
                if (_isEnabled && _airport.IsValid && !FlightPhaseManager.Instance.IsInFlight && !_keepEnabled)
                {
                    Log.Info("AutoTaxi - being disabled, as user switched out of Diagram mode while not in flight: {0}, {1}",
                                    _airport, FlightPhaseManager.Instance.CurrentPhase);
                    _isEnabled = false;
                }
            }
            else if (_currentFlightPhase == FlightPhase.OnGround)
            {
                if (!_isEnabled && _airport.IsValid)
                {
                    Platform.Instance.ExecuteOnNextTick(delegate
                    {
                        if (IsCloseToAirport(_airport, CurrentState.AviationMap.CenterLocation))
                        {
                            Log.Info("AutoTaxi - auto-enabled, pilot changed back to Diagram/RV while on the ground: {0}", _airport);
                            _isEnabled = true;
                        }
                    });
                }
            }
            else
            {
                if (_isEnabled)
                {
                    Log.Info("Auto-Taxi - auto-disabled, as pilot switched to Diagram mode while in flight: {0}", _currentFlightPhase);
                    _isEnabled = false;
                }
            }

        }

        private void _OnTimerTick(object sender, EventArgs e)
        {
            _Update();
        }

        private void HandleFlightPhaseChanged(FlightPhase prevPhase, FlightPhase currentPhase)
        {
            _prevFlightPhase = prevPhase;
            _currentFlightPhase = currentPhase;

            // Relies on the enum order. Moving between two phases at or above OnGround re-enables,
            // while a change from None or Unknown does not.
            if (prevPhase >= FlightPhase.OnGround && currentPhase >= FlightPhase.OnGround)
            {
                Log.Info("AutoTaxi- Re-enabled for new Flight Phase: {0} != {1}",
                        prevPhase, currentPhase);
                _isEnabled = true;
            }

            if (CurrentState.Settings.AutoDisplayAirportsWhenOnGround)
            {
                if (prevPhase <= FlightPhase.OnGround || currentPhase <= FlightPhase.OnGround)
                {
                    Log.Info("AutoTaxiController.HandleFlightPhaseChanged: {0} => {1}, {2}",
                                prevPhase, currentPhase, _isEnabled);
                }
            }
            _Update();
        }

        /// <summary>
        /// Allowed distance is the airport radius plus 1500 ft, with 1 NM used when that sum is
        /// under 6000 ft. A 2000 ft radius gives 3500 ft, which is replaced by 1 NM. A 5000 ft
        /// radius gives 6500 ft.
        /// </summary>
        bool IsCloseToAirport(Airport.Header airport, Coordinate loc)
        {
            if (airport.IsNull)
                return false;

            Distance distance = loc.FindDistance(airport.Location);
            Distance maxWithin = airport.MoreInfo.Radius + Distance.FromFeet(1500);
            if (maxWithin.Feet < 6000)
            {
                // Handle non-airport baygons...
                maxWithin = Distance.FromNauticalMiles(1);
            }
            return distance < maxWithin;
        }


        void _Update()
        {
            try
            {
                if (!CurrentState.Settings.AutoDisplayAirportsWhenOnGround)
                    return;

                if (AviationMap.Instance.IsSketchMode)
                    return;

                // Skips updates until the map has rendered at least twice.
                if (CurrentState.AviationMap.RenderScreenCount < 2)
                    return; // we hit a race condition with map-render on startup and won't exit the airport diagram...

                if (Forms.iForm.CurrentModalForm!=null)
                {
                    // We don't want this to force the web-brief or other forms down...
                    return;
                }

                if (_currentFlightPhase == FlightPhase.None || _currentFlightPhase == FlightPhase.Unknown)
                    return;

                CheckForDiagramOrRealviewMode();
                if (!_isEnabled)
                    return;

                // Keeps the previous airport, because _airport is overwritten below and the
                // takeoff path still needs it to set the diagram scale.
                var tempLa = _airport;

                if (_currentFlightPhase == FlightPhase.OnGround)
                {
                    Airport.Header airport = FlightPhaseManager.Instance.Logic.CurrentAirport;
                    // With no current airport, the nearest one within 3 NM of a valid GPS fix is
                    // used instead.
                    if (airport.IsNull)
                    {
                        // Find closest airport in news for preflight, in case airport is off next sectional but pilot is closer to it...
                        if (CurrentState.Gps.Location.IsValid)
                        {
                            var closest = NavDB.Find.AirportsByLocation(CurrentState.Gps.Location, Distance.FromNauticalMiles(3), 1, false, false);
                            if (closest.Count > 0)
                                airport = closest[0].Airport;
                        }
                    }
                    if (airport.IsValid)
                    {
                        // An airport farther than IsCloseToAirport allows is dropped, so no
                        // diagram is opened.
                        if (!IsCloseToAirport(airport, CurrentState.Gps.Location))
                            airport = Airport.Header.Null;
                    }
                    
                    _airport = airport;
                    if (!_isDiagramOrRealViewMode && airport.IsValid) 
                    {
                        {
                            Charts.AirportCharts charts = Charts.AirportCharts.CreateDiagramsOnly(
                                                            airport.AirportCode.StringValue,airport.State);

                            bool diagramExists = false;
                            // Only the first diagram is checked, and it must have georeference
                            // data to be placed on the map.
                            if (charts.AirportDiagrams.Count > 0 && charts.AirportDiagrams[0].HasGeorefInfo)
                            {
                                diagramExists = true;
                            }
                            if (diagramExists)
                            {
                                Log.Info("AutoTaxi Enabled: Displaying Airport Diagram: " + airport.AirportCode);
                                _airportDiagramChart = charts.AirportDiagrams[0];

                                // Tracking is captured before the chart switch and restored
                                // afterwards, so showing the diagram does not change whether the
                                // map follows the aircraft.
                                bool wasTracking = AviationMap.Instance.TrackingAirplane;
                                // Chart and map changes run through the application form's Invoke,
                                // and the view check at the end records the new mode.
                                CurrentState.AppForm.Invoke("AutoTaxi.ShowChart", (Action)delegate
                                {
                                    if (AviationMap.Instance.IsSketchMode)
                                        return;
                                    bool isShowing;
                                    // When the controller has no visibility record for this
                                    // airport, the diagram is made visible and shown as the map
                                    // chart. An explicit hidden state shows it as an overlay
                                    // instead.
                                    if (!Charts.Controller.GetAirportDiagramShowing(airport.AirportCode.StringValue, out isShowing))
                                    {
                                        Charts.Controller.SetAirportDiagramVisibility(airport.AirportCode.StringValue, true);
                                        isShowing = true;
                                    }
                                    if (isShowing)
                                    {
                                        Charts.Controller.SetMapModeToChart(_airportDiagramChart, true);
                                    }
                                    else
                                    {
                                        Charts.Controller.GeoDiagramOverlay.ShowChart(_airportDiagramChart, true);
                                    }
                                    CurrentState.AviationMap.TrackingAirplane = wasTracking;
                                    AviationMap.Instance.SetNextResumeTrackingScale = false;
                                    if (!wasTracking)
                                    {
                                        Platform.Instance.ExecuteOnNextTick(delegate
                                        {
                                            AviationMap.Instance.SetModifiedCenterLocation(
                                                CurrentState.PersistentState.CurrentLocation);
                                        });
                                    }
                                    CheckForDiagramOrRealviewMode(); 
                                });
                            }
                            else
                            {
                                // No georef, let's try RealView...
                                if (Airport.Details.IsRealviewAvailable(airport))
                                {
                                    Log.Info("AutoTaxi Enabled: Displaying RealView Image: " + airport.AirportCode);
                                    CurrentState.AviationMap.ZoomToAirportView(airport);
                                    CurrentState.AviationMap.TrackingAirplane = true;
                                    // If RealView did not come up, auto-taxi turns itself off, so
                                    // the timer does not keep retrying.
                                    if (!AviationMap.Instance.IsDiagramOrRealviewShowing)
                                    {
                                        _isEnabled = false;
                                    }
                                    CheckForDiagramOrRealviewMode();
                                }
                            }
                        }
                    }
                }
                else if (_currentFlightPhase > FlightPhase.OnGround) 
                {
                    _airport = Airport.Header.Null;
                }

                // Runs once on the transition from OnGround to a later phase while the diagram
                // view was active. Setting _prevFlightPhase at the end stops it from repeating.
                if (_isDiagramOrRealViewMode && 
                    _prevFlightPhase == FlightPhase.OnGround && 
                    _currentFlightPhase > FlightPhase.OnGround)
                {
                    if (tempLa.IsValid)
                        Charts.Controller.SetDiagramScale(tempLa.AirportCode);

                    bool tracking = CurrentState.AviationMap.TrackingAirplane;
                    CurrentState.ResumeRecordedState("MAP");
                    CurrentState.AviationMap.TrackingAirplane = tracking;

                    CurrentState.AviationMap.ZoomedAirportInView = null;
                    // An exit zoom of zero or less allows levels 9 to 13, and any other value
                    // fixes both bounds. With a setting of 0 and zoom 15, the zoom becomes 13 and,
                    // if not tracking, the map recentres on the aircraft. With a setting of 11 and
                    // zoom 8, the zoom becomes 11.
                    int exitZoom = CurrentState.Settings.AutoTaxiExitZoom;
                    int minZoom = exitZoom <= 0 ? 9 : exitZoom;
                    int maxZoom = exitZoom <= 0 ? 13 : exitZoom;

                    if (CurrentState.AviationMap.ZoomLevel < minZoom)
                    {
                        CurrentState.AviationMap.ZoomLevel = minZoom;
                    }
                    else if (CurrentState.AviationMap.ZoomLevel > maxZoom)
                    {
                        CurrentState.AviationMap.ZoomLevel = maxZoom;
                        if (!tracking)
                        {
                            CurrentState.AviationMap.SetModifiedCenterLocation(CurrentState.Aircraft.Location);
                        }
                    }

                    Log.Info("AutoTaxi Enabled: Resuming Map View: {0}", CurrentState.AviationMap.MapModeType);
                    _prevFlightPhase = _currentFlightPhase;
                }
                
            }
            catch (System.Exception ex)
            {
                Log.Error("AutoTaxi._Update() - failed: {0}, {1}, {2}", _prevFlightPhase, _currentFlightPhase, ex);
            }
        }
    }
}
