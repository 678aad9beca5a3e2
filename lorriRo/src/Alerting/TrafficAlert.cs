/*
 * Turns ADS-B traffic reports from the map's traffic layer into one shared air-traffic alert. The
 * nested Updater owns a single static instance. Each cycle it calls Update, then
 * DetermineSeverity, then activates or stales the alert and may pop up the traffic radar. Update
 * copies the layer's reports and drops stale ones and ones outside an altitude band around own
 * altitude. It keeps Reports, guarded by ReportsLock, holding the reports at Inform or above
 * sorted nearest first, and caches the worst report and severity. DetermineReportSeverity grades
 * one report by ground state, distance and altitude band.
 */
using lorriRo.Adsb;
using lorriRo.Adsb.Messages;
using lorriRo.MapControls;
using System;
using System.Collections.Generic;
using System.Text;

namespace lorriRo.Alerting
{
    public class TrafficAlert : Alert
    {
        /// <summary>
        /// Drives the one static TrafficAlert instead of one alert per item; the constructor
        /// replaces AlertInstance, so the most recently constructed Updater sets the instance in
        /// use.
        /// </summary>
        public class Updater : Alerting.AlertUpdater
        {
            public static TrafficAlert AlertInstance = null;

            /// <summary>
            /// Hides the base static method. _Update pushes MaxTimeForNextUpdate 12 seconds ahead
            /// on every run, so this call refreshes the alert only if no update has run for 12
            /// seconds.
            /// </summary>
            new public static void UpdateIfNeeded()
            {
                if (AlertInstance != null && Time.ApplicationTime > AlertInstance.MaxTimeForNextUpdate)
                    AlertInstance.Update();
            }

            public Updater(AdsbDevice adsbDevice) : base(AlertType.AirTraffic, false)
            {
                AlertInstance = new TrafficAlert(adsbDevice);
            }

            /// <summary>
            /// Set when the radar could not yet be shown and the alert was not acknowledged, so
            /// later cycles keep retrying ShowRadarInstrument even after OnActive stops returning
            /// true.
            /// </summary>
            bool _keepCheckingRadarRange;

            protected override void UpdateActiveAlerts()
            {
                // Order matters: OnDetermineSeverity only returns the severity cached by Update,
                // so DetermineSeverity must run after it.
                AlertInstance.Update();
                AlertInstance.DetermineSeverity();
                if (AlertInstance.Severity > AlertSeverity.Ignore && Alert.AirTrafficSettings != null &&
                    !FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone)
                {
                    // The single instance is added only once; while it remains active, later
                    // cycles skip the add.
                    if (!HasActiveAlerts)
                        AddActiveAlert(AlertInstance);

                    if (AlertInstance.OnActive(ActivationDelay) || _keepCheckingRadarRange)
                        _keepCheckingRadarRange = !AlertInstance.ShowRadarInstrument();
                }
                else if (FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone && AlertInstance.Severity > AlertSeverity.Ignore)
                    AlertInstance.OnStale();
            }

            /// <summary>
            /// Both per-item overrides of the base class throw on any call, since this updater
            /// handles its single instance in UpdateActiveAlerts.
            /// </summary>
            protected override Alert CreateNewAlert(object activeAlertItem, object context)
            {
                throw new Exception("TrafficAlert.Updater.CreateNewAlert() - should never be called: " + activeAlertItem);
            }

            protected override void UpdateAlert(Alert baseAlert, IEquivalence alertItem, object context)
            {
                throw new Exception("TrafficAlert.Updater.UpdateAlert() - should never be called: " + baseAlert);
            }
        }

        public struct AltitudeRange
        {
            public Altitude Min, Max;
        }

        // This altitude buffer will not apply to VSI and GSI distances
        static readonly Altitude WarningAltitudeBuffer = Altitude.FromFeet(2500);
        /// <summary>
        /// Read from TrafficReport.AltRanges on each use, indexed by the clearance-range setting,
        /// so a settings change applies at the next filter update.
        /// </summary>
        static Altitude CautionAltitudeBuffer => TrafficReport.AltRanges[CurrentState.Settings.TrafficAlertClearanceRange];

        /// <summary>
        /// The filters start inverted, with min at the highest altitude and max at the lowest, so
        /// no altitude passes a band check before UpdateMinMaxAltitudeFilter first runs.
        /// </summary>
        public static Altitude MinAltitudeFilterWarning = Altitude.MaximumAltitude;
        public static Altitude MaxAltitudeFilterWarning = Altitude.MinimumAltitude;
        public static Altitude MinAltitudeFilterCaution = Altitude.MaximumAltitude;
        public static Altitude MaxAltitudeFilterCaution = Altitude.MinimumAltitude;

        /// <summary>
        /// Reports holds one entry per AlertKey for reports at Inform or above, nearest first;
        /// _Update only changes it while holding this lock.
        /// </summary>
        public readonly object ReportsLock = new object();
        public List<TrafficReport> Reports = new List<TrafficReport>();

        public static readonly Distance DefaultWarningDistance = Distance.FromNauticalMiles(2);
        /// <summary>
        /// Static and writable, so a change applies to every grading done by
        /// DetermineReportSeverity.
        /// </summary>
        public static Distance WarningDistance = DefaultWarningDistance;
        static readonly Distance CriticalDistance = Distance.FromNauticalMiles(0.5);

        /// <summary>
        /// Builds bands around own GPS altitude: own altitude plus or minus a tenth of it plus a
        /// buffer. Example: at 5000 ft the tenth is 500, so the warning band is 2000 to 8000 ft.
        /// Without a GPS altitude the wide -4200 to 42000 ft defaults remain.
        /// </summary>
        public static void UpdateMinMaxAltitudeFilter()
        {
            bool hasAltitude = CurrentState.Gps.Altitude.HasValue;

            // NEW: Above 42,000 msl, perhaps a high speed airspace demo
            // We changed this from MaximumAltitude because that is too high to display properly without a exceptions 

            // Min alert left at 42000 this is for cruiser aircrafts. -4200 will work for both pocket helos and cruisers 
            MinAltitudeFilterWarning = Altitude.FromFeet(-4200);
            MaxAltitudeFilterWarning = Altitude.FromFeet(42000);
            MinAltitudeFilterCaution = Altitude.FromFeet(-4200);
            MaxAltitudeFilterCaution = Altitude.FromFeet(42000);

            if (hasAltitude)
            {
                Altitude altitude = CurrentState.Gps.Altitude.Value;
                // A negative GPS altitude is treated as 0 ft, which makes the tenth zero, so the
                // warning band becomes -2500 to 2500 ft.
                if (altitude.Feet < 0)
                    altitude.Feet = 0;

                Altitude altPlusMinus10Percent = Altitude.FromFeet(altitude.Feet / 10);

                //If this was subtracted/added to both sides of full altitude you are looking from
                //then an airplane that is within 250ft at your level would keep you from seeing traffic at
                //500 ft above, which does not make sense.
                MinAltitudeFilterWarning = Altitude.FromFeet(altitude.Feet - altPlusMinus10Percent.Feet - WarningAltitudeBuffer.Feet);
                MaxAltitudeFilterWarning = Altitude.FromFeet(altitude.Feet + altPlusMinus10Percent.Feet + WarningAltitudeBuffer.Feet);

                MinAltitudeFilterCaution = Altitude.FromFeet(altitude.Feet - altPlusMinus10Percent.Feet - CautionAltitudeBuffer.Feet);
                MaxAltitudeFilterCaution = Altitude.FromFeet(altitude.Feet + altPlusMinus10Percent.Feet + CautionAltitudeBuffer.Feet);
            }
        }


        /// <summary>
        /// Disabled, and acknowledged as well, whenever traffic popups are turned off in settings.
        /// </summary>
        public override bool IsDisabled { get { return !CurrentState.Settings.TrafficAlertPopupsEnabled; } }

        public override bool IsAcknowledged
        {
            get { return !CurrentState.Settings.TrafficAlertPopupsEnabled ? true : base.IsAcknowledged; }
            set { base.IsAcknowledged = value; }
        }

        public TrafficReport WorstReport;
        AlertSeverity _worstSeverity = AlertSeverity.Ignore;
        readonly AdsbDevice _adsbDevice;
        List<TrafficReport> _trafficData = new List<TrafficReport>();
        StringBuilder _txt = new StringBuilder();
        bool _currentCourseIsValid = false;
        public Time MaxTimeForNextUpdate;
        Time _updateExpiration;

        public TrafficAlert(AdsbDevice adsbDevice) : base(null, AlertType.AirTraffic) { _adsbDevice = adsbDevice; }

        /// <summary>
        /// Describes the first report copied from the traffic layer, which need not be the worst
        /// one, together with the alert's current severity and distance.
        /// </summary>
        public override string ToString()
        {
            string ack = IsAcknowledged ? ", Ack" : "";
            if (IsInhibited) ack = "Inhibited";
            var report = _trafficData.Count > 0 ? _trafficData[0] : null;
            if (report == null)
                return "TrfcAlrt<NULL>";

            return "TrfcAlrt<" + Severity + ack + ", " + Distance + ", " + report.Altitude + ", '" +report.CallSign + "'>";
        }


        /// <summary>
        /// Guards against overlapping calls. While _Update runs, _updateExpiration lies 20 seconds
        /// ahead, so a second entry returns at once. The finally block resets it to zero even if
        /// _Update throws, so the next call always proceeds.
        /// </summary>
        public void Update()
        {
            if (Time.ApplicationTime < _updateExpiration)
                return;

            try
            {
                _updateExpiration = Time.ApplicationTime + Time.FromSeconds(20);
                _Update();
            }
            finally
            {
                _updateExpiration = Time.Zero;
            }
        }

        void _Update()
        {
            Time neededUpdateFrequency = Time.FromSeconds(12);
            // Set before any early return, so UpdateIfNeeded waits another 12 seconds even when
            // the settings are missing or the copy fails.
            MaxTimeForNextUpdate = Time.ApplicationTime + neededUpdateFrequency;

            // Without air-traffic settings the alert is made stale and Reports, WorstReport and
            // the cached severity are left as they were.
            if (Alert.AirTrafficSettings == null)
            {
                if (IsActive)
                    OnStale();

                if (AviationMap.Instance.RenderGisMapCount > 7)
                    Alert.UpdateAlertStore();

                return;
            }

            // NOTE: a FPM rate of climb or descent doesn't help define whether an alert is important or not,
            //       so it is not used, to prevent the "head on" bug
            _currentCourseIsValid = CurrentState.Gps.Speed.HasValue && CurrentState.Gps.Speed.Value.Knots > 20;

            AlertSeverity worstSeverity = AlertSeverity.Ignore;
            TrafficReport worstReport = null;
            UpdateMinMaxAltitudeFilter();

            // Works on a private snapshot of the layer's reports; if copying throws, the cycle
            // ends with every cached result unchanged.
            try
            {
                _trafficData.Clear();
                _trafficData.AddRange(MapLayers.TrafficLayer.Reports);
            }
            catch(Exception ex)
            {
                Log.Warn("TrafficAlert.Update() - exception: {0}", ex);
                return;
            }

            Coordinate myLocation = CurrentState.PersistentState.CurrentLocation;
            Angle myCourse = CurrentState.PersistentState.CurrentCourse;
            Altitude myAltitude = CurrentState.PersistentState.CurrentAltitude;
            // Reports not decoded within the last 65 seconds count as stale.
            Time staleThreshold = Time.ApplicationTime - Time.FromSeconds(65);
            string aircraftID = AircraftProfile.Current.AircraftID;

            Lock.Execute(ReportsLock, "TrafficAlert.Update", () =>
            {
                foreach (TrafficReport report in _trafficData)
                {
                    report.IsStale = report.DecodedTime < staleThreshold;
                    if (!report.IsStale)
                    {
                        // A report with no altitude is still graded; one outside the caution band
                        // is marked NoFactor and dropped from Reports.
                        if ((report.Altitude.IsNull) ||
                            (report.Altitude >= MinAltitudeFilterCaution && report.Altitude <= MaxAltitudeFilterCaution))
                        {
                            report.UpdateAlertStatus(false);
                            // Tracked reports neither compete for worst nor change Reports; any
                            // entry they already have stays.
                            if (!report.IsBeingTracked)
                            {
                                // The first untracked report seeds the worst even at Ignore; later
                                // ones replace it only with a strictly higher severity, so ties
                                // keep the earlier report.
                                if (report.AlertSeverity > worstSeverity || worstReport == null)
                                {
                                    worstSeverity = report.AlertSeverity;
                                    worstReport = report;
                                }

                                int reportIndex = _FindReportIndex(report.AlertKey);
                                // At Inform or above the entry for this AlertKey is added or
                                // pointed at the newest report object; below Inform it is removed.
                                if (report.AlertSeverity >= AlertSeverity.Inform)
                                {
                                    if (reportIndex < 0)
                                    {
                                        Reports.Add(report);
                                    }
                                    else if (!Object.ReferenceEquals(Reports[reportIndex], report))
                                        Reports[reportIndex] = report;
                                }
                                else if (reportIndex >= 0)
                                    Reports.RemoveAt(reportIndex);
                            }
                        }
                        else
                        {
                            report.AlertState = TrafficReport.AlertStateEnum.NoFactor;
                            int reportIndex = _FindReportIndex(report.AlertKey);
                            if (reportIndex >= 0)
                                Reports.RemoveAt(reportIndex);
                        }
                    }
                    else
                    {
                        int reportIndex = _FindReportIndex(report.AlertKey);
                        if (reportIndex >= 0)
                            Reports.RemoveAt(reportIndex);
                    }
                }

                // Sorted nearest first by _CompareAlertPriority.
                Reports.Sort(_CompareAlertPriority);
            }, msecTimeout: 300);

            // This second sweep also runs under the lock. It also drops reports kept from earlier
            // cycles that no longer appear in the layer and so missed the stale check above.
            Lock.Execute(ReportsLock, "TrafficAlert.Update", () =>
            {
                // Walks backwards so RemoveAt does not shift entries not yet visited.
                for (int index = Reports.Count - 1; index >= 0; --index)
                {
                    TrafficReport report = Reports[index];
                    report.IsStale = report.DecodedTime < staleThreshold;
                    if (report.IsStale)
                    {
                        Log.Info("TrafficReport-Stale: {0}", report.CallSign);
                        Reports.RemoveAt(index);
                    }
                }
            }, msecTimeout: 300);

            // If Traffic Alerts aren't turned on, the data should still be there but should not be visualized
            if (CurrentState.Settings.TrafficAlertPopupsEnabled)
            {
                _worstSeverity = worstSeverity;
                WorstReport = worstReport;
                Distance = worstReport != null ? worstReport.Distance : Distance.Null;
            }
            else
            {
                // With popups off the cached severity becomes Ignore, so OnDetermineSeverity
                // reports no alert while Reports is still kept current.
                _worstSeverity = AlertSeverity.Ignore;
                WorstReport = null;
                Distance = Distance.Null;
            }
        }

        /// <summary>
        /// Compares distances in quarter feet, so nearer reports sort first.
        /// </summary>
        int _CompareAlertPriority(TrafficReport first, TrafficReport second)
        {
            return first.Distance.QuarterFeet.CompareTo(second.Distance.QuarterFeet);
        }

        /// <summary>
        /// Linear search returning the first entry with the key, or -1; keys stay unique because
        /// _Update adds a report only when none is found.
        /// </summary>
        int _FindReportIndex(uint alertKey)
        {
            for (int repIndex = 0; repIndex < Reports.Count; ++repIndex)
            {
                if (Reports[repIndex].AlertKey == alertKey)
                    return repIndex;
            }
            return -1;
        }

        /// <summary>
        /// Runs checks in a fixed order, each setting AlertState and returning on a match. On
        /// ground, unconfirmed (ghost or fewer than two updates, outside demo), not moving, beyond
        /// caution distance or outside the caution band give Ignore. Beyond WarningDistance or
        /// outside the warning band give Inform. Beyond 0.5 NM gives Warning, otherwise Critical.
        /// Example: a moving airborne target 1 NM away inside both bands, with a 5 NM caution
        /// setting, returns Warning.
        /// </summary>
        public static AlertSeverity DetermineReportSeverity(TrafficReport report)
        {
            if (report.IsOnGround)
            {
                report.AlertState = TrafficReport.AlertStateEnum.NoFactor;
                return AlertSeverity.Ignore;
            }

            Distance distance = report.Distance;

            // Helps prevent the "head on" bug
            bool targetAircraftHasNoMovement = (!report.IsAirborne) && (!report.IsHorizontalVelocityAvailable || report.HorizontalVelocityKnots <= 7);

            // Called before the confirmation check, so it runs for every report not on the ground,
            // including ones then ignored.
            report.ClassifyRange();

            // GhostDetectCounter > 0 (not '==0') to allow a minimum advisory of 1
            if (report.GhostDetectCounter > 0 || report.UpdateCounter < 2)
            {
                if (!DemoController.IsActive)
                {
                    report.AlertState = TrafficReport.AlertStateEnum.NoFactor;
                    return AlertSeverity.Ignore;
                }
            }

            if ((targetAircraftHasNoMovement) || ((distance.Feet > CautionDistanceFt) ||
                (report.Altitude < MinAltitudeFilterCaution || report.Altitude > MaxAltitudeFilterCaution)))
            {
                report.AlertState = TrafficReport.AlertStateEnum.NoFactor;
                return AlertSeverity.Ignore;
            }

            if (distance > WarningDistance ||
                (report.Altitude < MinAltitudeFilterWarning || report.Altitude > MaxAltitudeFilterWarning))
            {
                report.AlertState = TrafficReport.AlertStateEnum.Near;
                return AlertSeverity.Inform;
            }

            if (distance > CriticalDistance)
            {
                report.AlertState = TrafficReport.AlertStateEnum.Danger;
                return AlertSeverity.Warning;
            }

            report.AlertState = TrafficReport.AlertStateEnum.Danger;
            return AlertSeverity.Critical;
        }

        /// <summary>
        /// Caution distance in whole feet: the configured nautical miles times the rounded
        /// feet-per-nautical-mile constant.
        /// </summary>
        private static int CautionDistanceFt => CurrentState.Settings.TrafficAlertDistanceNM * Distance.FeetPerNauticalMileRounded;

        /// <summary>
        /// Returns the severity cached by the last _Update rather than computing it.
        /// </summary>
        protected override AlertSeverity OnDetermineSeverity(ref int priorityBoost)
        {
            return _worstSeverity;
        }

        /// <summary>
        /// Shape: TRAFFIC, relative bearing, the alert distance from ToStringNM(1), altitude such
        /// as 4500 msl, then heading in degrees; an invalid altitude shows as &lt;?&gt; msl.
        /// </summary>
        public override string GetHeaderText()
        {
            if (WorstReport == null)
                return "<NO TRAFFIC>";
            string relativeBearing = _FindRelativeBearing(WorstReport.RelativeCourse);
            string altitudeAboveMSL = WorstReport.Altitude.IsValid ? WorstReport.Altitude.Feet + " msl, " : "<?> msl, ";

            return "TRAFFIC, " + relativeBearing + ", " + Distance.ToStringNM(1) + ", " + altitudeAboveMSL +
                WorstReport.Heading.Degrees360 + "°";
        }

        /// <summary>
        /// Gives a clock hour when own GPS ground speed exceeds 20 knots, the same threshold as
        /// _currentCourseIsValid, and otherwise a compass direction from the course in degrees.
        /// </summary>
        string _FindRelativeBearing(Angle course)
        {
            //Path changed to use clock hour when traffic is moving and use general bearing when traffic is stationary.
            return CurrentState.Gps.Speed.HasValue && CurrentState.Gps.Speed.Value.Knots > 20 ?
                course.ToClockHour() :
                Utilities.Geo.DegreesToCompass(course.Degrees360);
        }

        protected override string _GetDetailedText()
        {
            return "";
        }

        /// <summary>
        /// The result of ShowRadarInstrument is ignored here; retrying is left to the Updater's
        /// _keepCheckingRadarRange.
        /// </summary>
        public override void OnUnacknowledgedSeverityIncrease()
        {
            if (Severity > AlertSeverity.Ignore)
                ShowRadarInstrument();
        }

        /// <summary>
        /// Returns false only when a traffic radar set to be triggered by alerts exists, the alert
        /// is Inform or below, its distance is outside the radar's display range and it is not
        /// acknowledged. With no such radar it returns true, so the Updater stops retrying.
        /// </summary>
        public bool ShowRadarInstrument()
        {
            if (CurrentState.GetActiveInstrumentByType(InstrumentType.TrafficInstrument) is TrafficRadar trafficRadar && trafficRadar.IsTriggeredByTrafficAlerts)
            { 
                //Popup traffic radar instrument only for WARNING or CRITICAL traffic alerts or if traffic is within configured display range.
                if (Severity > AlertSeverity.Inform || Distance.InNauticalMiles < trafficRadar.DisplayRangeNM)
                {
                    // Showing the radar counts as acknowledging the alert; the radar is opened on
                    // the worst report only if it is not already visible.
                    SetAcknowledged();
                    if (!trafficRadar.IsVisibleNow)
                        trafficRadar.SetVisibility("NewTrafficAlert", true, WorstReport,
                            isAutoShown: true);
                }
                else
                {
                    return IsAcknowledged;
                }
            }

            return true;
        }
    }
}
