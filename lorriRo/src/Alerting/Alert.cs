/*
 * Holds the base state and rules shared by every alert type. A subclass reports its raw severity
 * through OnDetermineSeverity, and DetermineSeverity commits it into Priority, which then drives
 * the sound and visual responses that UpdateResponse folds across alerts. OnActive and OnStale
 * track when the alert's condition appears and disappears, with an activation delay.
 * Acknowledgement and inhibition are kept as timestamps. Every timestamp comes from the static
 * CurrentTime, so that clock must be set before these calls. The static settings fields are a
 * snapshot that UpdateAlertStore refreshes for the current flight phase.
 */
using lorriRo.Application;
using lorriRo.MapControls;
using System;
using System.Drawing;
using MapLayers = lorriRo.MapLayers;
using Application = lorriRo.Application;
using lorriRo.Adsb;
using lorriRo.Adsb.Messages;
using System.Threading;
using System.Drawing.Drawing2D;

namespace lorriRo.Alerting
{
    /// <summary>
    /// Base class for all alerts. Severity lives in Priority, and acknowledgement and inhibition
    /// are stored as timestamps where 0 means off.
    /// </summary>
    public abstract class Alert
    {
        #region Current Settings
        /// <summary>
        /// A settings snapshot shared by every alert and refreshed only by UpdateAlertStore; when
        /// the phase has no settings, the three section fields below are set to null.
        /// </summary>
        public static AlertSettingsStore AlertStore;
        public static AlertSettings AlertSettings;
        public static AlertSettings.TerrainSettings TerrainSettings;
        public static AlertSettings.ObstructionSettings ObstructionSettings;
        public static AlertSettings.AirTrafficSettings AirTrafficSettings;
        #endregion

        /// <summary>
        /// Set on every GetDetailedText call to the alert whose text was just built.
        /// </summary>
        protected static Alert LastAlertQueriedForDetailedText;
   
        /// <summary>
        /// Shared clock read by every timestamp in this class; OnActive, OnStale, SetAcknowledged
        /// and the acknowledge setter all stamp whatever value it holds at the time of the call.
        /// </summary>
        public static Time CurrentTime;
        public readonly AlertType Type;
        public readonly IEquivalence Item;
        /// <summary>
        /// Replaced only by DetermineSeverity when the severity changes, while its SubLevel is
        /// rewritten on every DetermineSeverity call.
        /// </summary>
        public AlertPriority Priority;


        /// <summary>
        /// When true, UpdateResponse returns before touching either response, so the alert adds
        /// neither sound nor visual.
        /// </summary>
        public virtual bool IsDisabled { get { return false; } }
        public virtual bool CanBeInhibited { get { return true; } }
        public virtual void OnUnacknowledgedSeverityIncrease() { }

        bool _isStale = false;
        public Time AcknowledgeTime = Time.Zero;
        protected Time _inhibitionExpiration = Time.Zero;
        public Time LastActiveTime = Time.Zero;
        Time _activationStartTime = Time.Zero;
        bool _isActive = false;
        public int SortIndex;

        /// <summary>
        /// Subclasses return the current raw severity and may set priorityBoost, which starts at 0
        /// and is stored as Priority.SubLevel.
        /// </summary>
        protected abstract AlertSeverity OnDetermineSeverity(ref int priorityBoost);

        public abstract string GetHeaderText();

        protected abstract string _GetDetailedText();

        public void UpdateResponse(ref AlertSoundResponse sound, ref WarningMode visual)
        {
            if (IsDisabled)
                return;

            AlertSoundResponse soundResponse = GetSoundResponse;
            // Sound and visual responses only ever raise the values passed in, so calling this for
            // every alert leaves the strongest response across all of them.
            if (soundResponse > sound)
                sound = soundResponse;

            // The visual response counts only while unacknowledged, but sound is counted
            // regardless of acknowledgement; only inhibition silences it, inside GetSoundResponse.
            if (!IsAcknowledged)
            {
                WarningMode visualResponse = GetVisualResponse;
                if (visual < visualResponse)
                    visual = visualResponse;
            }
        }

        /// <summary>
        /// Inhibition wins over any severity; otherwise Critical and above squawk, and anything
        /// above Ignore but below Critical dings.
        /// </summary>
        public virtual AlertSoundResponse GetSoundResponse
        {
            get
            {
                if (IsInhibited)
                    return AlertSoundResponse.Silent;

                if (Severity >= AlertSeverity.Critical)
                    return AlertSoundResponse.Squawk;

                if (Severity > AlertSeverity.Ignore)
                    return AlertSoundResponse.Ding;

                return AlertSoundResponse.Silent;
            }
        }

        /// <summary>
        /// Unlike the sound response, this ignores inhibition, so an inhibited Warning still asks
        /// for a popup unless it is acknowledged.
        /// </summary>
        public virtual WarningMode GetVisualResponse
        {
            get
            {
                if (Severity >= AlertSeverity.Warning)
                    return WarningMode.PopUp;

                // Inform and Caution give ShowButton, while Ignore gives Disabled.
                if (Severity > AlertSeverity.Ignore)
                    return WarningMode.ShowButton;

                return WarningMode.Disabled;
            }
        }

        /// <summary>
        /// Maps the alert's type to its settings menu; Obstruction and Terrain share the collision
        /// menu, and a type not listed does nothing.
        /// </summary>
        public static void PopSettingsMenu(Alert alert, Point point)
        {
            switch (alert.Type)
            {
                case AlertType.Obstruction:
                case AlertType.Terrain:
                    MainMenuController.SettingsMenu_CollisionAlerts(point);
                    break;

                case AlertType.AirTraffic:
                    MainMenuController.SettingsMenu_TrafficAlerts(point);
                    break;

                case AlertType.AirSpacePopupsMode:
                    MainMenuController.SettingsMenu_AirspaceAlerts(point);
                    break;

                case AlertType.AirportZone:
                    MainMenuController.CollisionAlerts_SetAirportZoneMode(Coordinate.Null, point, null);
                    break;

                case AlertType.Timer:
                    iTimer.ShowListForm();
                    break;

                case AlertType.VST:
                    MainMenuController.SettingsMenu_VST(point);
                    break;
            }
        }

        /// <summary>
        /// Priority starts at its default value until the first DetermineSeverity call, and
        /// SortIndex starts at -1.
        /// </summary>
        public Alert(IEquivalence item, AlertType type)
        {
            Item = item;
            Type = type;
            SortIndex = -1;
        }

        public override string ToString()
        {
            string ack = IsAcknowledged ? "Acknowledged" : "Not-Acknowledged";
            // Inhibited replaces the acknowledgement word in the text, even when the alert is also
            // acknowledged.
            if (IsInhibited) ack = "Inhibited";
            return "Alert<" + Type + ", " + Severity + "," + ack + ">";
        }

        public AlertSeverity Severity { get { return Priority.Severity; } }
        public Distance Distance { get; protected set; }
        public Time ETA { get; protected set; }
        public bool IsNew { get; set; }
        public bool WasDropped { get; private set; }

        /// <summary>
        /// The private setter means, within this class, only OnActive (false) and OnStale (true)
        /// change it.
        /// </summary>
        public bool IsStale
        {
            get { return _isStale; }
            private set
            {
                if (_isStale != value)
                {
                    _isStale = value;
                }
            }
        }

        public virtual bool IsAcknowledged
        {
            // Acknowledged means a non-zero timestamp. If CurrentTime were 0, setting it would
            // leave the alert unacknowledged.
            get { return AcknowledgeTime.Milliseconds != 0; }
            set
            {
                // The state is read before and after, so OnAcknowledgedChanged fires only on a
                // real flip and not on a repeated set.
                var isAcknowledged = IsAcknowledged;
                _SetFlagTime(value, ref AcknowledgeTime);
                if (isAcknowledged != IsAcknowledged)
                    OnAcknowledgedChanged();
            }
        }
        protected virtual void OnAcknowledgedChanged()
        {
        }

        /// <summary>
        /// Static, so one subscriber hears about every alert, but only when the expiration value
        /// actually changes.
        /// </summary>
        public static event Action<Alert> AlertInhibitionChanged;
        public Time InhibitionExpiration
        {
            get { return _inhibitionExpiration; }
            set
            {
                // Computed before the assignment below, which copies the value into the existing
                // field.
                bool changed = _inhibitionExpiration.Milliseconds != value.Milliseconds;
                bool isEnabled = value.Milliseconds != 0;
                _inhibitionExpiration.Milliseconds = value.Milliseconds;
                // Inhibition covers the highest severity seen while it is on, so a later
                // escalation above that level breaks through. Clearing it resets the level to
                // Ignore.
                if (isEnabled && Severity > HighestInhibitionLevel)
                    HighestInhibitionLevel = Severity;
                if (!isEnabled)
                    HighestInhibitionLevel = AlertSeverity.Ignore;
                if (changed && AlertInhibitionChanged != null)
                    AlertInhibitionChanged(this);
                // Runs on every set, even when the value is unchanged, unlike the event above.
                OnInhibitionExpirationChanged();
            }
        }

        protected virtual void OnInhibitionExpirationChanged() { }
        /// <summary>
        /// Only a non-zero expiration is tested, not whether it has passed. For example, inhibiting
        /// at Warning stores Warning as the level; a rise to Critical makes this false, and a fall
        /// back to Warning makes it true again.
        /// </summary>
        public virtual bool IsInhibited { get { return InhibitionExpiration.Milliseconds != 0 && Severity <= HighestInhibitionLevel; } }
        public AlertSeverity HighestInhibitionLevel { get; protected set; }

        public bool IsActive
        {
            get { return _isActive; }
            private set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                }
            }
        }

        /// <summary>
        /// For example, with a 3000 ms delay, a first call at t=10000 records the start; a call at
        /// 12000 returns false; a call at 13000 activates and returns true, and later calls return
        /// false until OnStale.
        /// </summary>
        public virtual bool OnActive(Time activationDelay)
        {
            bool shouldNotify = false;
            if (!IsActive)
            {
                // The activation delay is counted from the first call after the alert became
                // inactive; OnStale clears the start, so a reappearance starts a new delay.
                if (LastActiveTime.Milliseconds == 0)
                    LastActiveTime = CurrentTime;
                if (_activationStartTime.Milliseconds == 0)
                    _activationStartTime = CurrentTime;

                // Activation needs the condition to persist for activationDelay. Returning false
                // here leaves the start time as it is so the delay keeps counting.
                if ((CurrentTime - _activationStartTime).Milliseconds < activationDelay.Milliseconds)
                    return false;

                shouldNotify = true;
                IsStale = false;
                WasDropped = false;
                IsNew = true;
                IsActive = true;
            }

            // Every call refreshes LastActiveTime, but a notification is returned only on the
            // inactive-to-active transition.
            LastActiveTime = CurrentTime;
            return shouldNotify;
        }

        /// <summary>
        /// Unlike the IsAcknowledged setter, this always restamps AcknowledgeTime, even when
        /// already acknowledged, though the change hook still fires only on a transition.
        /// </summary>
        public void SetAcknowledged()
        {
            var isAcknowledged = IsAcknowledged;
            AcknowledgeTime = CurrentTime;
            if (isAcknowledged != IsAcknowledged)
                OnAcknowledgedChanged();
        }

        /// <summary>
        /// Clearing the activation start makes the next OnActive begin a fresh delay, while
        /// LastActiveTime records when the condition went away.
        /// </summary>
        public virtual void OnStale()
        {
            IsStale = true;
            IsActive = false;
            LastActiveTime = CurrentTime;
            _activationStartTime = Time.Zero;

            if (UI.Instance.AlertsForm_ActiveInstance != null)
                UI.Instance.AlertsForm_ActiveInstance.Invalidate();
        }

        /// <summary>
        /// WasDropped stays set until OnActive next activates the alert.
        /// </summary>
        public virtual void OnDropped(string reason)
        {
            Log.Info("Alert.OnDropped(): {0}, {1}", reason, this);
            WasDropped = true;
        }

        /// <summary>
        /// Any exception is logged and swallowed, so fields assigned before the failure keep their
        /// new values while the rest keep their old ones.
        /// </summary>
        public static void UpdateAlertStore()
        {
            try
            {
                AlertStore = CurrentState.Settings.Alerts;
                AlertSettings = AlertStore.GetFlightPhaseSettings(FlightPhaseManager.Instance.CurrentPhase);
                if (AlertSettings != null)
                {
                    TerrainSettings = AlertSettings.Terrain;
                    ObstructionSettings = AlertSettings.Obstructions;
                    AirTrafficSettings = AlertSettings.AirTraffic;
                    // Route segment buffers always use cruise terrain thresholds, whatever the
                    // current phase.
                    Waypoint.RouteSubSegment.WarningBuffer = AlertStore.Cruise.Terrain.AglInformThreshold;
                    Waypoint.RouteSubSegment.CriticalBuffer = AlertStore.Cruise.Terrain.AglWarnThreshold;
                }
                else
                {
                    TerrainSettings = null;
                    ObstructionSettings = null;
                    AirTrafficSettings = null;
                }

                // With no terrain settings, the elevation highlight buffers keep their previous
                // values.
                if (TerrainSettings != null)
                {
                    CurrentState.Settings.ElevationHighlights.WarnBuffer = TerrainSettings.AglWarnThreshold;
                    CurrentState.Settings.ElevationHighlights.InformBuffer = TerrainSettings.AglInformThreshold;
                }

                // While a route is being edited, elevation highlights use cruise thresholds and
                // override the phase-specific ones set just above.
                if (MapLayers.RouteLayer.Instance != null && MapLayers.RouteLayer.Instance.IsBeingEdited)
                {
                    var alertSettings = AlertStore.GetFlightPhaseSettings(FlightPhase.Cruise);
                    CurrentState.Settings.ElevationHighlights.WarnBuffer = alertSettings.Terrain.AglWarnThreshold;
                    CurrentState.Settings.ElevationHighlights.InformBuffer = alertSettings.Terrain.AglInformThreshold;
                }
            }
            catch (Exception ex)
            {
                Log.Error("UpdateAlertStore() - failed: {0}, {1}", FlightPhaseManager.Instance.CurrentPhase, ex);
            }
        }

        public bool WasSeverityChanged { get; private set; }

        /// <summary>
        /// Returns whether the severity changed. For example, if Priority is Warning and the
        /// subclass returns Critical, PreviousSeverity becomes Warning and the alert turns new and
        /// unacknowledged; a return of Caution is committed but keeps any acknowledgement.
        /// </summary>
        internal bool DetermineSeverity()
        {
            int priorityBoost = 0;
            AlertSeverity newSeverity = OnDetermineSeverity(ref priorityBoost);
            if (Priority.Severity != newSeverity)
            {
                // A subclass may veto or replace the new severity. The change is only committed if
                // the result still differs.
                newSeverity = OnSeverityChanging(newSeverity);
                if (Priority.Severity != newSeverity)
                {
                    PreviousSeverity = Priority.Severity;
                    // A fresh AlertPriority is created here, and its SubLevel is filled in after
                    // the branch.
                    Priority = new AlertPriority(newSeverity);
                    WasSeverityChanged = true;
                    // Only an increase clears acknowledgement and marks the alert new. A decrease
                    // keeps any acknowledgement in place.
                    if (newSeverity > PreviousSeverity)
                    {
                        IsNew = true;
                        // This goes through the setter, so OnAcknowledgedChanged fires if the
                        // alert had been acknowledged.
                        IsAcknowledged = false;
                    }
                }
            }
            else
                WasSeverityChanged = false;

            // The sub-level is refreshed every cycle, even when the severity is unchanged.
            Priority.SubLevel = priorityBoost;
            return WasSeverityChanged;
        }

        /// <summary>
        /// Called only when the raw severity differs from the current one; returning the current
        /// severity cancels the change.
        /// </summary>
        protected virtual AlertSeverity OnSeverityChanging(AlertSeverity newSeverity)
        {
            return newSeverity;
        }

        public AlertSeverity PreviousSeverity { get; protected set; }

        public string GetDetailedText()
        {
            var result = _GetDetailedText();
            LastAlertQueriedForDetailedText = this;
            return result;
        }
        #region Helpers

        /// <summary>
        /// Enabling stamps CurrentTime into the caller's field, and disabling zeroes its
        /// Milliseconds in place through the ref.
        /// </summary>
        void _SetFlagTime(bool isEnabled, ref Time flagTime)
        {
            var isAlreadyEnabled = flagTime.Milliseconds != 0;
            // The timestamp is only reset on a real change, so acknowledging twice keeps the
            // original time.
            if (isEnabled == isAlreadyEnabled)
                return;

            if (isEnabled)
                flagTime = CurrentTime;
            else
                flagTime.Milliseconds = 0;
        }


        protected string _FindDistanceAndETA()
        {
            return _FindDistanceAndETA(Distance, ETA);
        }

        /// <summary>
        /// A null distance gives a placeholder, and the ETA is appended only when it is valid and
        /// the alert is not stale.
        /// </summary>
        protected string _FindDistanceAndETA(Distance distance, Time eta)
        {
            if (distance.IsNull)
                return "<Unknown Distance>";
            else
            {
                var distanceText = distance.ToStringNM(1);
                if (eta.IsValid && !IsStale)
                {
                    var timeMinutes = eta.ToMinutes();
                    string timeAndUnit;
                    // For example, 45 min shows as "45 min", 2.5 min as "2.5 min", and 0.5 min as
                    // "30 sec".
                    if (timeMinutes >= 30)
                        timeAndUnit = timeMinutes.ToString("#") + " min";
                    else if (timeMinutes >= 1)
                        timeAndUnit = timeMinutes.ToString("0.0") + " min";
                    else
                        timeAndUnit = ((int)(timeMinutes * 60)).ToString() + " sec";

                    return distance.ToStringNM(1) + " / " + timeAndUnit;
                }
                else
                    return distance.ToStringNM(1);
            }
        }

        #endregion
    }
}
