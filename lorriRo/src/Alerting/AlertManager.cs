/*
 * Runs a periodic alert cycle. A 250 ms timer advances the audio callouts on every tick and, every
 * 2 seconds or when the aircraft moves between ground and flight, asks each alert updater for its
 * active alerts. Those alerts are filtered by warning mode and sorted by priority level. Under
 * Lock they are then sorted into the public lists the UI reads, along with the highest active and
 * unacknowledged severities. Afterwards listeners are notified on the UI thread, and a pop-up or
 * new-alert chime follows when a new alert asks for one. Terrain callouts are started and reset
 * separately, each time the alerts form paints; Configure must be called once to create the
 * updaters and start the timer.
 */
using System;
using System.Collections.Generic;
using lorriRo.Adsb;

namespace lorriRo.Alerting
{
    /// <summary>
    /// The AlertManager creates collections of the most important or relevant Alert instances.
    /// Currently this class only applies to one UI, initially the Android main map.
    /// </summary>
    public partial class AlertManager
    {
        /// <summary>
        /// Singleton instance
        /// </summary>
        public static readonly AlertManager Instance = new AlertManager();

        /// <summary>
        /// General synchronization lock.
        /// </summary>
        public readonly object Lock = new object();

        #region Alert collection properties

        /// <summary>
        /// Unsorted list of all alert objects
        /// </summary>
        public readonly List<Alert> AllAlerts = new List<Alert>();

        /// <summary>
        /// Each list below is emptied and refilled from AllAlerts on every update pass; an active
        /// alert can sit in SeverityChanges or NewAlerts as well as in one of the other lists.
        /// </summary>
        public readonly List<Alert> NewAlerts = new List<Alert>();
        public readonly List<Alert> SeverityChanges = new List<Alert>();
        public readonly List<Alert> UnacknowledgedAlerts = new List<Alert>();
        public readonly List<Alert> AcknowledgedAlerts = new List<Alert>();
        public readonly List<Alert> StaleAlerts = new List<Alert>();
        public readonly List<Alert> InhibitedAlerts = new List<Alert>();
        public readonly List<Alert> IgnoredAlerts = new List<Alert>();
        /// <summary>
        /// One flag per SoundID value, sized from the last enum member, marking which callouts the
        /// terrain alert asked for on the latest form paint so every other sound can be reset.
        /// </summary>
        private bool[] _activeCallouts = new bool[(int)AlertSounds.SoundID.NewAlertInfo + 1];

        /// <summary>
        /// Temporary holder filled in the _UpdateAlerts method with the relevant alerts
        /// before they are copied into the alert lists under the lock.
        /// </summary>
        private List<Alert> _activeAlerts = new List<Alert>();

        #endregion

        #region Configuration

        /// <summary>
        /// Configure() associates the AlertManager with MapControl, creates the alert
        /// updaters and starts the alert timer.
        /// </summary>
        /// <param name="mapControl"></param>
        /// <param name="gps"></param>
        /// <param name="adsbDevice"></param>
        public void Configure(AviationMap mapControl, GPS gps, AdsbDevice adsbDevice)
        {
            // A non-null timer means Configure already ran, so repeated calls keep the first map,
            // GPS and updaters.
            if (_timer != null)
            {
                return; // Already configured...
            }

            _map = mapControl;
            _gps = gps;

            // Every updater here is run on each alert pass; the airspace, obstruction and terrain
            // updaters are given the same projected route data, and the traffic updater the ADS-B
            // device.
            _alertUpdaters = new AlertUpdater[]
            {
                new AirspaceAlert.GroupUpdater(gps, RouteData), 
                new ObstructionAlert.Updater(gps, RouteData),
                new TerrainAlert.Updater(gps, RouteData),
                new TrafficAlert.Updater(adsbDevice),
                new VSTAlert.Updater(),
                new AirportZoneAlert.Updater(),
                new AdsbAlert.Updater(),
                new iTimer.Alert.Updater(),
                new AirspeedAlert.Updater()
            };

            // The timer starts only after the updaters exist, since a tick may call _UpdateAlerts,
            // which iterates them.
            _timer = new Application.Timer("AlertMgr", TimerInterval, _TimerCallbackFunc);
            _timer.Enabled = true;
        }

        #endregion


        // Below methods are related to event callbacks.
        #region Event callbacks

        private AviationMap _map;
        private GPS _gps;
        public readonly RouteData.RouteData_CurrentProjection RouteData;
        private AlertUpdater[] _alertUpdaters;

        /// <summary>
        /// With a 250 ms tick and a 2000 ms update interval, alerts are rebuilt on about every
        /// eighth tick while sounds advance on every tick.
        /// </summary>
        private const int TimerInterval = 250;
        private const int AlertsUpdateInterval = 2000; // fast enough to catch events in Sim even at 100 MPH or 2 NM/sec.
        private Time _timeForNextAlertUpdate;
        private Application.Timer _timer;
        private int _timeOfLastQuery;
        private bool _inCallback;
        private bool _wasOnGround;

        /// <summary>
        /// Static flag checked at the top of each timer tick; while it is true neither alerts nor
        /// sounds are updated.
        /// </summary>
        public static bool IsPaused;

        public AlertManager()
        {
            // The as cast leaves RouteData null if the stored route object is of another type.
            RouteData = lorriRo.RouteData.GetExisting(lorriRo.RouteData.RouteType.CurrentProjection) as RouteData.RouteData_CurrentProjection;
            // A zero next-update time makes the first timer tick rebuild alerts at once.
            _timeForNextAlertUpdate = Time.Zero;

            // Terrain callouts are driven from form paints through _UpdateSounds rather than from
            // the timer.
            UI.Instance.AlertsForm_Painted += _OnAlertFormPainted;
            FlightPhaseManager.Instance.CurrentPhaseChanged += Instance_CurrentPhaseChanged;
            Alert.UpdateAlertStore();
        }

        void Instance_CurrentPhaseChanged(FlightPhase prev, FlightPhase curr)
        {
            // Refreshes the alert store as soon as the phase changes instead of waiting for the
            // next update pass.
            Alert.UpdateAlertStore();
        }

        private void _OnAlertFormPainted(IForm form)
        {
            _UpdateSounds();
        }

        /// <summary>
        /// Runs every TimerInterval. Alerts are rebuilt every AlertsUpdateInterval, and at once
        /// when the aircraft leaves or returns to the ground; every tick moves the alert sounds on
        /// to their next clip. A tick that comes while the last one still runs, or while paused in
        /// the background, does nothing.
        /// </summary>
        private void _TimerCallbackFunc(object sender, EventArgs e)
        {
            if (_inCallback || IsPaused)
            {
                return;
            }

            _inCallback = true;
            try
            {
                var now = Time.ApplicationTime;
                Alert.CurrentTime = now;
                // Phases up to and including Takeoff count as on the ground, both here and in
                // _UpdateAlerts.
                bool isOnGround = FlightPhaseManager.Instance.CurrentPhase <= FlightPhase.Takeoff;

                // Example: an update at 10.0 s sets the next one for 12.0 s; ticks from 10.25 to
                // 11.75 s only advance sounds unless the ground state flips.
                if (now >= _timeForNextAlertUpdate || isOnGround != _wasOnGround)
                {
                    string reason = (isOnGround != _wasOnGround) ? "PhaseChanged" : "Timer";
                    // Recording the new ground state here makes the phase-change trigger fire once
                    // per transition.
                    _wasOnGround = isOnGround;
                    _timeForNextAlertUpdate = now + Time.FromMilliseconds(AlertsUpdateInterval);
                    _timeOfLastQuery = Environment.TickCount;

                    _UpdateAlerts(reason);
                }

                // Runs on every tick so a multi-clip sequence moves to its next clip soon after
                // the previous one ends.
                AlertSounds.Instance.Update();
            }
            catch (Exception exc)
            {
                Log.WarnLimited("AlertManager._TimerCallbackFunc() - exception: {0}", exc);
            }
            finally
            {
                // Cleared in finally so an exception in one pass does not block every later tick.
                _inCallback = false;
            }
        }

        /// <summary>
        /// Starts each callout the terrain alert currently lists and resets every other sound,
        /// returning true if a pull-up or sink-rate warning is among them; once the terrain alert
        /// is acknowledged no flag is set, so every terrain callout is reset.
        /// </summary>
        private bool _UpdateSounds()
        {
            bool terrainWarning = false;
            for (int i = 0; i < _activeCallouts.Length; i++)
            {
                _activeCallouts[i] = false;
            }
            if (!TerrainAlert.Updater.Instance.AlertInstance.IsAcknowledged)
            {
                foreach (var item in TerrainAlert.Updater.Instance.AlertInstance.Callouts.ActiveList.ToArray())
                {
                    if(item != AlertSounds.SoundID.None)
                    {
                        _activeCallouts[(int)item] = true;
                        // PlaySound ignores an ID already queued, so calling this on every paint
                        // does not stack repeats; the minimum repeat interval limits how often it
                        // plays again.
                        AlertSounds.Instance.PlaySound(item);
                        if (item == AlertSounds.SoundID.WarningPullUp ||
                        item == AlertSounds.SoundID.CriticalPullUp ||
                        item == AlertSounds.SoundID.WarningSinkRate)
                        {
                            terrainWarning = true;
                        }
                    }
                }
            }
            // Resetting clears the last-play time and aborts any queued copy, so a callout that
            // comes back later plays at once; ResetSound leaves the new-alert chimes alone.
            for (int i = 0; i < _activeCallouts.Length; i++)
            {
                if (!_activeCallouts[i])
                {
                    AlertSounds.Instance.ResetSound((AlertSounds.SoundID)i);
                }
            }
            return terrainWarning;
        }
        #endregion


        // Below methods are helper routines related to alert filtering.
        #region Alert Filtering Helpers

        public bool AreActiveAlertsToShow()
        {
            // Stale and ignored alerts do not count; new alerts count through the acknowledged or
            // unacknowledged list they also belong to.
            return (AcknowledgedAlerts.Count > 0 || UnacknowledgedAlerts.Count > 0 || InhibitedAlerts.Count > 0);
        }

        #endregion


        // Below methods are related to resetting the list of active alerts and 
        // finding active alert items, and updating them.
        #region Alert status management

        public static event Action<Alert> NewAlertTriggered;
        public AlertSeverity HighestActiveSeverity { get; private set; }
        public AlertSeverity HighestUnacknowledgedSeverity { get; private set; }

        /// <summary>
        /// HighestActiveSeverity is not reset here; _UpdateAlerts recomputes it after refilling the
        /// lists.
        /// </summary>
        public void ClearAlerts()
        {
            AllAlerts.Clear();
            AcknowledgedAlerts.Clear();
            NewAlerts.Clear();
            SeverityChanges.Clear();
            UnacknowledgedAlerts.Clear();
            StaleAlerts.Clear();
            InhibitedAlerts.Clear();
            IgnoredAlerts.Clear();

            // Restarts at the lowest severity so the classification loop can raise it again.
            HighestUnacknowledgedSeverity = AlertSeverity.Ignore;
        }

        /// <summary>
        /// Requires Configure to have run, since _alertUpdaters is null before then; a failure in
        /// one updater is logged and the rest still expire.
        /// </summary>
        public void ExpireAllInhibitions()
        {
            foreach (var updater in _alertUpdaters)
            {
                try
                {
                    updater.ExpireAllInhibitions();
                }
                catch (Exception exc)
                {
                    Log.WarnLimited("AlertManager.ExpireAllInhibitions() - exception: {0}, {1}", updater, exc);
                }
            }
        }

        private void _UpdateAlerts(string reason)
        {
            // No alerts are built while the EFIS does its first update or before the map has
            // rendered three times.
            if (CurrentState.App.IsEfisUpdatingFirstTime)
            {
                return;
            }

            if (lorriRo.AviationMap.Instance.RenderGisMapCount < 3)
            {
                return;
            }
            
            // Passes 3000 ms, the update interval plus one second, as the limit for how recently
            // the route data must have been updated.
            RouteData.EnsureUpdatedRecently(Time.FromMilliseconds(AlertsUpdateInterval + 1000));

            Alert.UpdateAlertStore();
            
            // Filled outside Lock so the updaters run without holding it; only the copy into the
            // public lists takes the lock.
            _activeAlerts.Clear();

            foreach (var updater in _alertUpdaters)
            {
                try
                {
                    // In-flight-only updaters are skipped entirely on the ground, so their alerts
                    // neither refresh nor age during this pass.
                    if(updater.OnlyAlertWhileInFlight)
                    {
                        if (FlightPhaseManager.Instance.CurrentPhase <= FlightPhase.Takeoff) { continue; }
                    }

                    updater.Update();
                    foreach (var alert in updater.ActiveAlerts)
                    {
                        if (_IsRelevantAlert(alert))
                        {
                            _activeAlerts.Add(alert);
                        }
                    }
                }
                catch (Exception exc)
                {
                    // A failing updater is logged and skipped; alerts already added from it this
                    // pass stay in _activeAlerts.
                    Log.WarnLimited("AlertManager.UpdateAlerts() - exception on updater.Update(): {0}, {1}", updater, exc);
                }
            }

            // Ascending by Priority.Level, which is severity times 1000 plus sub-level, so
            // AllAlerts runs from lowest to highest priority; two alerts of equal severity with
            // sub-levels 5 and 20 come in that order.
            _activeAlerts.Sort(_CompareAlertPriority);

            // The strongest response over this pass's new alerts.
            var sound = AlertSoundResponse.Silent;
            var visual = WarningMode.Disabled;

            Lock.Execute("AlertMgr._UpdateAlerts", () =>
            {
                // Clearing and refilling happen in one locked block so readers that take Lock
                // never see a half-built set of lists.
                ClearAlerts();
                AllAlerts.AddRange(_activeAlerts);
                _activeAlerts.Clear();

                var updatedHighest = AlertSeverity.Ignore;
                Alert updatedHighestAlert = null;

                // The highest severity is taken over every alert, stale and inhibited ones
                // included; with the ascending sort and a strict greater-than, the alert recorded
                // is the lowest-sub-level one of the top severity.
                foreach (var al in AllAlerts)
                {
                    if (al.Severity > updatedHighest)
                    {
                        updatedHighest = al.Severity;
                        updatedHighestAlert = al;
                    }

                    // Precedence is stale, then inhibited, then active, so each alert lands in at
                    // most one of these groups; an alert that is none of them stays only in
                    // AllAlerts.
                    if (al.IsStale)
                    {
                        StaleAlerts.Add(al);
                    }
                    else if (al.IsInhibited)
                    {
                        InhibitedAlerts.Add(al);
                    }
                    else if (al.IsActive)
                    {
                        // Severity changes are recorded before the Ignore check, so an ignored
                        // alert can still appear in SeverityChanges.
                        if (al.WasSeverityChanged)
                        {
                            SeverityChanges.Add(al);
                        }

                        if (al.Severity == AlertSeverity.Ignore)
                        {
                            IgnoredAlerts.Add(al);
                        }
                        else
                        {
                            if (al.IsNew)
                            {
                                NewAlerts.Add(al);
                                // Only new alerts shape the pop-up and chime decisions made after
                                // the lock.
                                al.UpdateResponse(ref sound, ref visual);
                            }

                            if (al.IsAcknowledged)
                            {
                                AcknowledgedAlerts.Add(al);
                            }
                            else
                            {
                                UnacknowledgedAlerts.Add(al);
                                if (al.Severity > HighestUnacknowledgedSeverity)
                                {
                                    HighestUnacknowledgedSeverity = al.Severity;
                                }
                            }
                        }
                    }
                }

                // On the ground the highest active severity is reported as Ignore, although the
                // lists themselves are still filled.
                if (CurrentState.Aircraft.FlightPhase <= FlightPhase.Takeoff)
                {
                    updatedHighest = AlertSeverity.Ignore;
                }

                // The change is logged and stored only when the severity differs, keeping the log
                // to transitions.
                if (HighestActiveSeverity != updatedHighest)
                {
                    Log.Info("AlertSeverity Changed: {0} => {1}, {2} => {3}", HighestActiveSeverity, updatedHighest, _lastHighestAlert, updatedHighestAlert);
                    _lastHighestAlert = updatedHighestAlert;
                    HighestActiveSeverity = updatedHighest;
                }

            }, 300);

            // Notification, pop-up and chime happen after the lock is released; the pop-up and the
            // chime are each triggered at most once per pass, however many alerts are new.
            RaiseAlertsUpdated();

            if (visual == WarningMode.PopUp)
            {
                UI.InvokeAsyncFromUI("AlertMgr.PopUp", () => UI.Instance.AlertsForm_ShowInstance(true));
            }

            if (sound != AlertSoundResponse.Silent)
            {
                AlertSounds.Instance.PlaySound(AlertSounds.SoundID.NewAlert);
            }
        }

        private Alert _lastHighestAlert;

        public event Action AlertsUpdated;

        /// <summary>
        /// Posts the AlertsUpdated handlers to the UI thread when any are attached; an exception
        /// while posting is swallowed.
        /// </summary>
        public void RaiseAlertsUpdated()
        {
            if (AlertsUpdated != null)
            {
                try
                {
                    UI.InvokeAsyncFromUI("AlertMgr.Update()", AlertsUpdated);
                }
                catch
                {
                    // O well... form is disposed while we're trying to call it
                }
            }
        }

        private int _CompareAlertPriority(Alert first, Alert second)
        {
            return first.Priority.Level.CompareTo(second.Priority.Level);
        }

        // An alert is relevant unless its warning mode is disabled.
        private bool _IsRelevantAlert(Alert alert)
        {
            var mode = _GetWarningMode(alert);

            if (mode == WarningMode.Disabled)
            {
                return false;
            }

            return true;
        }

        // Get a WarningMode value based upon the type of alert.
        private WarningMode _GetWarningMode(Alert alert)
        {
            // Airspace groups take their mode from the user setting for the main alert's airspace
            // type; a group with no main alert is filtered out.
            var group = alert as AirspaceAlert.Group;
            if (group != null)
            {
                if (group.MainAlert == null) { return WarningMode.Disabled; }

                return CurrentState.Settings.GetWarningModeForAirspaceType(group.MainAlert.AirspaceEntry.AirspaceType);
            }

            // Traffic pops up at Warning severity or above and otherwise only shows the button.
            if (alert is TrafficAlert)
            {
                if (alert.Severity >= AlertSeverity.Warning)
                {
                    return WarningMode.PopUp;
                }
                else
                {
                    return WarningMode.ShowButton;
                }
            }

            if (alert is ObstructionAlert)
            {
                return WarningMode.ShowButton;
            }

            if (alert is TerrainAlert)
            {
                return WarningMode.PopUp;
            }

            if (alert is VSTAlert)
            {
                return CurrentState.Settings.VSTAlertMode;
            }

            if (alert is AirportZoneAlert)
            {
                return WarningMode.ShowButton;
            }

            if (alert is AdsbAlert)
            {
                return WarningMode.PopUp;
            }

            if (alert is iTimer.Alert)
            {
                return WarningMode.PopUp;
            }

            if (alert is AirspeedAlert)
            {
                return WarningMode.PopUp;
            }

            // Any other alert type counts as disabled, so _IsRelevantAlert filters it out.
            return WarningMode.Disabled; // Not implemented
        }

        #endregion
    }
}
