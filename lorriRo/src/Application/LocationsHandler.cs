/*
 * Connects the Android location service to the app's GPS object. Start obtains the
 * LocationManager, picks a provider and registers MainActivity for updates, while pause and resume
 * remove and re-request them, gated by IsActive. Platform fixes arrive in ProcessLocationChanged
 * and NMEA sentences in OnNmeaReceived; both are dropped while ADS-B or demo mode supplies
 * position. The two share timing fields: fixes are held back for an initial period that NMEA
 * arrival keeps extending, and each accepted fix accuracy makes NMEA parsing ignore GSA for 7 s.
 * Status callbacks are funneled into a throttled log through RecordEvent.
 */
using System;
using System.Threading;
using Android.Content;
using Android.Content.Res;
using Android.Locations;
using Android.Hardware;
using Android.Runtime;

namespace lorriRo.Application
{
    public class LocationsHandler
    {
        /// <summary>
        /// Set to the most recently constructed handler.
        /// </summary>
        public static LocationsHandler Instance;
        public LocationManager Location;
        /// <summary>
        /// Cleared on pause and set on the first Start or on resume; Start does nothing while it is
        /// false.
        /// </summary>
        public bool IsActive { get; private set; }

        /// <summary>
        /// Until this time NMEA parsing is told to ignore GSA; each fix whose accuracy is applied
        /// moves it 7 s ahead.
        /// </summary>
        Time _timeToAcceptNMEAPrecision;
        /// <summary>
        /// Every platform fix is dropped before this time: 12 s after construction at first, and
        /// OnNmeaReceived keeps pushing it 5 s ahead.
        /// </summary>
        internal Time _EarliestTimeForStandardPositionUpdate = Time.ApplicationTime + Time.FromSeconds(12); //blend *any* outside location with NMEA during initial period since we need the display to be fast.

        bool _receivedFirstNMEA;
        int _eventCount;
        /// <summary>
        /// RecordEvent drops any message that arrives before this time.
        /// </summary>
        Time _earliestTimeForNextMsg;

        public LocationsHandler()
        {
            Instance = this;
        }

        /// <summary>
        /// Runs only while paused and after Start has found the service; IsActive is set before
        /// Start is queued on the UI thread because Start returns early while it is false.
        /// </summary>
        private void _RestartLocationUpdates()
        {
            if (!IsActive && this.Location != null)
            {
                IsActive = true;
                UI.InvokeFromUI("LocHandler.RestartUpdates", Start);

                if (CurrentState.AviationMap != null && !CurrentState.AviationMap.IsRendering)
                    CurrentState.AviationMap.StartRendering(MainActivity.Instance, "ApplicationResumed");

                AppLogic.Instance.OnApplicationEnterForeground();
                lorriRo.Alerting.AlertManager.IsPaused = false;
            }
        }

        public void OnApplicationPaused()
        {
            try
            {
                IsActive = false;
                // IsActive is cleared first so a queued Start does nothing; an exception, such as
                // the one raised when Location was never obtained, is only logged.
                Location.RemoveUpdates(MainActivity.Instance);
                Location.RemoveNmeaListener(MainActivity.Instance);
            }
            catch (Exception ex)
            {
                Log.WarnLimited("OnApplicationPaused() - exception: {0}", ex);
            }
        }

        public void OnApplicationResumed()
        {
            // The restart is deferred by 200 ms instead of running inside the resume callback.
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(200), _RestartLocationUpdates);
        }

        public void Start()
        {
            try
            {
                // Only the first call fetches the service and marks the handler active.
                if (Location == null)
                {
                    Location = MainActivity.Instance.GetSystemService(Context.LocationService) as LocationManager;
                    Log.Info("Found LocationService: {0}", Location);
                    IsActive = true;
                }

                if (!IsActive)
                    return;

                var criteria = new Criteria();
                criteria.Accuracy = Accuracy.Fine;
                criteria.PowerRequirement = Power.High;
                // GetBestProvider considers only enabled providers; the loop below replaces its
                // choice with the GPS provider whenever that one is enabled too.
                string provider = Location.GetBestProvider(criteria, true);

                foreach (var prov in Location.GetProviders(true))
                {
                    Log.Info("GPS Provider Found: " + prov);
                    if (prov == LocationManager.GpsProvider)
                        provider = LocationManager.GpsProvider;
                }

                Log.Info("Selected GPS Provider: " + provider);

                // Requests updates every 500 ms with no minimum distance, with MainActivity as the
                // listener.
                if (!string.IsNullOrEmpty(provider))
                    Location.RequestLocationUpdates(provider, 500, 0, MainActivity.Instance);
                
                Log.Info("GPS Provider: " + provider);

                // No provider, or a provider named passive, counts as GPS services being disabled.
                if (string.IsNullOrEmpty(provider) || provider == "passive")
                {
                    AppLogic.AreGPSServicesDisabled = true;
                }
                else
                {
                    AppLogic.AreGPSServicesDisabled = false;
                }
            }
            catch (Exception ex)
            {
                Log.Error("LocationsHandler.Start() - failed with Exception: {0}", ex);
            }
        }

        /// <summary>
        /// Asks the user first. If the permission state is still unknown, it requests permission
        /// and polls once a second for up to 20 s, blocking this thread; a denied or still unknown
        /// result opens the system location settings.
        /// </summary>
        public void EnableGPS()
        {
            iMessageBox.HighlightButtonIndex = 2;
            var dr = iMessageBox.ShowModal(null, "It appears that your Location access is disabled.  iFly requires Location access in order to function properly for in-flight operation.  Would you like to enable this now?", "Enable Location Access?", iMessageBox.Buttons.YesNo);

            if (dr == iDialogResult.Yes)
            {
                if (MainActivity.HasPermissionToLocationServices == null)
                {
                    MainActivity.Instance.RequestLocationServicesPermission();

                    //when user taps on dialog, allow time for the results.
                    int i = 20;

                    while (MainActivity.HasPermissionToLocationServices == null && i > 0)
                    {
                        Thread.Sleep(1000);
                        i--;
                    }
                }

                if (MainActivity.HasPermissionToLocationServices == null || MainActivity.HasPermissionToLocationServices == false)
                {
                    //if this is still not enabled, force it.
                    Intent intent = new Intent(Android.Provider.Settings.ActionLocationSourceSettings);
                    MainActivity.Instance.StartActivity(intent);
                    Log.Info("Launched GPS Settings.");
                }

            }
        }

        /// <summary>
        /// Filters a platform fix before GPS.RegisterUpdate, in this order: startup hold-off, no
        /// GPS object, null fix, accuracy update, bounds check, then the ADS-B or demo skip.
        /// </summary>
        public void ProcessLocationChanged(Android.Locations.Location location)
        {
            if (Time.ApplicationTime < _EarliestTimeForStandardPositionUpdate)
            {
                return;
            }

            if (CurrentState.Gps == null)
            {
                return;
            }

            if (location == null)
            {
                return;
            }

            // True while ADS-B NMEA, ADS-B position or demo mode supplies position; such fixes
            // neither set accuracy nor register a position.
            bool skipNonNMEA = GPS.Instance.IsAdsbNmeaActive || GPS.Instance.AdsbPositionActive || GPS.Instance.IsDemoModeEnabled;

            if (location.HasAccuracy && !skipNonNMEA)
            {
                // Accuracy from this fix takes precedence over NMEA GSA data for the next 7 s; see
                // OnNmeaReceived.
                _timeToAcceptNMEAPrecision = Time.ApplicationTime + Time.FromSeconds(7);

                //accuracy is 1 sigma in meters.      
                double radialErrorFactor = .3;

                // Example: a network fix with 40 m accuracy is set to 80 m and a GPS fix with 10 m
                // to 3 m; a network fix of exactly 10 m still uses .3.
                if (location.Accuracy > 10f && location.Provider.ToLowerInvariant().StartsWith("network"))
                    radialErrorFactor = 2;// assume a 2 sigma decent chance accuracy.

                GPS.Instance.SetHorizontalAccuracy(location.Accuracy * radialErrorFactor, "LocationHandler");
            }

            var newPosition = Coordinate.FromDegrees(location.Latitude, location.Longitude);

            // Fixes outside the full bounding area are dropped, before and after the tracker has
            // received a real update.
            if (!GeoRectangle.FullBoundingArea.ContainsCoord(newPosition))
            {
                //just after app starts, we've seen some location updates that broke the Map and ESE...
                if (!GPS.Instance.HasReceivedGpsUpdate)
                    return;

                //a later one is no position either; the last real fix stays.
                return;
            }

            if (skipNonNMEA)
                return;

            // A fix without altitude passes Altitude.Null.
            var newAltitude = location.HasAltitude ? Altitude.FromMeters(location.Altitude) : Altitude.Null;

            Speed? newSpeed = null;

            // Android reports meters per second; 10 m/s becomes about 19.44 knots.
            if (location.HasSpeed)
                newSpeed = Speed.FromKnots(location.Speed * 1.9438445);

            // Track stays null below 3 knots, about 1.54 m/s, or when speed or bearing is missing.
            Angle? newTrack = null;

            //only update actual track if we're moving at a minimum speed as GPS boxes give a bad track
            //when stationary.
            if (newSpeed.HasValue && location.HasBearing && newSpeed.Value.Knots >= 3)
                newTrack = Angle.FromDegrees(location.Bearing);

            GPS.Instance.RegisterUpdate(
              newPosition,
              newAltitude,
              newSpeed,
              newTrack, 
              false, "LocHandler");
        }

        /// <summary>
        /// Each sentence extends the fix hold-off while the GPS is still within its full-NMEA
        /// timeout. Unless ADS-B or demo mode supplies position, the sentence is then parsed on the
        /// next tick.
        /// </summary>
        public void OnNmeaReceived(long timestamp, string nmea)
        {
            try
            {
                if (!_receivedFirstNMEA)
                {
                    _receivedFirstNMEA = true;
                    Log.Info("GPS LocationsHandler() - received first NMEA sentence: {0}", nmea);
                }

                if (Time.ApplicationTime < GPS.Instance.FullNmeaPositionUpdateTimeout)
                    _EarliestTimeForStandardPositionUpdate = Time.ApplicationTime + Time.FromSeconds(5);

                if (GPS.Instance.IsAdsbNmeaActive || GPS.Instance.AdsbPositionActive || GPS.Instance.IsDemoModeEnabled)
                    return;

                // Computed now and captured by the closure, so parsing uses the GSA rule that held
                // when the sentence arrived.
                bool ignoreGSA = Time.ApplicationTime < _timeToAcceptNMEAPrecision;
                Platform.Instance.ExecuteOnNextTick(() => GPS.Instance.Parse(nmea, ignoreGSA, "LH-NMEA"));
            }
            catch (Exception ex)
            {
                Log.Info("OnNmeaReceived() - failed with exception: {0}", ex);
            }
        }

        /// <summary>
        /// Builds a comma-led list of nonzero rounded satellite SNRs and records it when the list
        /// is not empty; for example, 31.6 and 0.2 give ",32".
        /// </summary>
        public void OnGpsStatusChanged([GeneratedEnum] GpsEvent e)
        {
            GpsStatus status = null;
            status = Location.GetGpsStatus(status);

            var x = status.Satellites.Iterator();

            int j = 0;
            string snrList = "";

            while (x.HasNext)
            {
                var s = x.Next();
                j++;
                var sat_status = s as GpsSatellite;

                string satString = sat_status.ToString();

                int snr = (int)Math.Round(sat_status.Snr);
                if (snr != 0)
                    snrList += "," + snr;
            }

            if (snrList.Length > 0)
            {
                RecordEvent("GSC: " + snrList);
            }
        }

        public void OnProviderDisabled(string provider)
        {
            RecordEvent("OnProviderDisabled - " + provider);
        }

        public void OnProviderEnabled(string provider)
        {
            RecordEvent("OnProviderEnabled - " + provider);
        }

        public void OnStatusChanged(string provider, [GeneratedEnum] Availability status, Android.OS.Bundle extras)
        {
            RecordEvent("OnStatusChanged - " + provider + ", " + status.ToString());
        }

        /// <summary>
        /// Throttled log: a call within 500 ms of the last accepted one is dropped, not queued.
        /// Formatting and logging run on the next tick, and the prefix shows _eventCount as read at
        /// that moment.
        /// </summary>
        public void RecordEvent(string text, params object[] args)
        {
            if (Time.ApplicationTime < _earliestTimeForNextMsg)
                return;

            _earliestTimeForNextMsg = Time.ApplicationTime + Time.FromMilliseconds(500);

            try
            {
                _eventCount++;

                Platform.Instance.ExecuteOnNextTick(() =>
                    {
                        string prefix = "[" + _eventCount.ToString() + "] ";
                        string m = prefix + string.Format(text, args);

                        Log.Info("GPS Event: " + m);
                    });
            }
            catch
            { }
        }
    }
}
