/*
 * Base class for an updater that keeps one kind of alert current. ProcessAlertItem, available to
 * subclasses, matches an item to an existing alert by IEquivalence, refreshes it or creates one,
 * and keeps it in ActiveAlerts. Update runs the subclass refresh, then marks alerts stale 7 s
 * after they were last active and drops them 30 s after. It then orders ActiveAlerts from highest
 * to lowest priority level and expires timed-out inhibitions. InhibitedAlerts is kept in step
 * through the static Alert.AlertInhibitionChanged event, which every updater hears but filters by
 * its own AlertType.
 */
using System;
using System.Collections.Generic;

namespace lorriRo.Alerting
{
 
    public abstract class AlertUpdater
    {
        /// <summary>
        /// An alert can be in both lists; InhibitedAlerts is searched only when no equivalent alert
        /// is in ActiveAlerts.
        /// </summary>
        public List<Alert> ActiveAlerts;
        public List<Alert> InhibitedAlerts;

        #region Abstract Routines (implemented by subclasses)

        public readonly AlertType AlertType;
        /// <summary>
        /// When true, AlertManager skips this updater entirely while the flight phase is Takeoff or
        /// earlier.
        /// </summary>
        public bool OnlyAlertWhileInFlight = true;

        /// <summary>
        /// Called when an active alert item is discovered and no matching alert exists yet.
        /// Subclass should create a new Alert object to correspond to the alert item.
        /// </summary>
        /// <param name="activeAlertItem"></param>
        /// <param name="context"></param>
        protected abstract Alert CreateNewAlert(object activeAlertItem, object context);

        /// <summary>
        /// Called when an active alert item is discovered,
        /// if there is already an alert object found in the ActiveAlerts or InhibitedAlerts list.
        /// </summary>
        /// <param name="baseAlert"></param>
        /// <param name="alertItem"></param>
        /// <param name="context"></param>
        protected abstract void UpdateAlert(Alert baseAlert, IEquivalence alertItem, object context);

        /// <summary>
        /// Called from Update() to refresh the active alerts.
        /// </summary>
        protected abstract void UpdateActiveAlerts();
        #endregion

        public bool HasActiveUnacknowledgedAlerts()
        {
            foreach (var i in ActiveAlerts) if (i.IsActive && !i.IsAcknowledged) return true;
            return false;
        }

        public bool HasActiveAlerts { get { return (ActiveAlerts.Count != 0); } }

        public void AddActiveAlert(Alert alert)
        {
            ActiveAlerts.Add(alert);
        }

        public void RemoveActiveAlert(int index)
        {
            ActiveAlerts.RemoveAt(index);
        }

        public FlightPhase CurrentFlightPhase { get { return FlightPhaseManager.Instance.CurrentPhase; } }

        #region Shared properties

        /// <summary>
        /// OnActive receives ActivationDelay; the other two are measured back from
        /// Alert.CurrentTime against each alert's LastActiveTime in _ProcessStaleAlerts.
        /// </summary>
        public Time ActivationDelay = Time.FromMilliseconds(3000);
        public Time StaleTimeout = Time.FromMilliseconds(7000);
        public Time DropTimeout = Time.FromMilliseconds(30000);

        #endregion

        #region Constructor and configuration

        public AlertUpdater(AlertType type)
            : this(type, true)
        {
        }

        public AlertUpdater(AlertType type, bool onlyAlertInFlight)
        {
            AlertType = type;
            ActiveAlerts = new List<Alert>();
            InhibitedAlerts = new List<Alert>();

            // Each updater subscribes to the static event; the handler ignores alerts of other
            // types.
            Alert.AlertInhibitionChanged += _OnAlertInhibitionChanged;

            OnlyAlertWhileInFlight = onlyAlertInFlight;
        }

        #endregion

        #region Alert Update Methods

        /// <summary>
        /// Stale and drop checks run after the subclass refresh, so an alert seen again this pass
        /// is judged on its latest state, and sorting runs after drops so only kept alerts are
        /// ordered.
        /// </summary>
        public void Update()
        {
            UpdateActiveAlerts();
            _ProcessStaleAlerts();
            _ReverseSortActiveAlerts();
            _ExpireInhibitions(false);
        }

        /// <summary>
        /// Checks whether any neighbouring pair is out of order and sorts only then; List.Sort is
        /// unstable, so skipping it keeps equal-level alerts in place.
        /// </summary>
        private void _ReverseSortActiveAlerts()
        {
            if (ActiveAlerts.Count < 2) { return; }
            
            bool sortRequired = false;
            var previous = ActiveAlerts[0];
            for (int i = 1; i < ActiveAlerts.Count; i++) {
                var current = ActiveAlerts[i];
                if (_ReverseCompareAlertPriority(previous, current) > 0)
                {
                    sortRequired = true;
                    break;
                }
                previous = current;
            }

            if (sortRequired)
            {
                ActiveAlerts.Sort(_ReverseCompareAlertPriority);
            }
        }

        /// <summary>
        /// Descending by Priority.Level: the higher level comes first.
        /// </summary>
        private int _ReverseCompareAlertPriority(Alert first, Alert second)
        {
            if (first.Priority.Level == second.Priority.Level) { return 0; }
            if (first.Priority.Level < second.Priority.Level) { return 1; }
            return -1;
        }

        protected Alert ProcessAlertItem(IEquivalence activeAlertItem, object context)
        {
            Alert alert = FindExistingAlert(activeAlertItem);

            bool alertWasDropped = false;

            if (alert != null)
            {
                // An alert found in either list is put back into ActiveAlerts only if it had been
                // dropped; a new alert is treated as dropped so it is always added.
                alertWasDropped = alert.WasDropped;
                UpdateAlert(alert, activeAlertItem, context);
                alert.DetermineSeverity();
                alert.OnActive(ActivationDelay);
            }
            else
            {
                alert = CreateNewAlert(activeAlertItem, context);
                alert.DetermineSeverity();
                alert.OnActive(ActivationDelay);
                alertWasDropped = true;
            }

            // Contains keeps an alert from being listed twice.
            if (alertWasDropped && !ActiveAlerts.Contains(alert))
            {
                AddActiveAlert(alert);
            }

            return alert;
        }

        private void _ProcessStaleAlerts()
        {
            // Example: at CurrentTime 40 s, staleLimit is 33 s and dropLimit 10 s; an active alert
            // last active at 32 s turns stale, and an inactive one last active at 9 s is dropped.
            Time staleLimit = Alert.CurrentTime - StaleTimeout;
            Time dropLimit = Alert.CurrentTime - DropTimeout;
            // Walks backward because DropAlert removes from the list being scanned.
            for (int i = ActiveAlerts.Count - 1; i >= 0; i--)
            {
                var alert = ActiveAlerts[i];
                if (alert.IsActive)
                {
                    // An alert made stale here is dropped only on a later pass, once it is
                    // inactive and past the drop limit.
                    if (staleLimit.Milliseconds > alert.LastActiveTime.Milliseconds)
                    {
                        alert.OnStale();
                    }
                }
                else
                {
                    if (dropLimit.Milliseconds > alert.LastActiveTime.Milliseconds)
                    {
                        DropAlert("Stale-TimedOut", alert);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the alert from ActiveAlerts only; InhibitedAlerts is left as it is.
        /// </summary>
        public void DropAlert(string reason, Alert alert)
        {
            ActiveAlerts.Remove(alert);
            alert.OnDropped(reason);
        }

        #endregion // AlertUpdater: Alert Update Methods

        #region Inhibitions

        /// <summary>
        /// Removes all temporary inhibitions set on an alerting object and
        /// immediately permits the object to cause a new alert.
        /// </summary>
        public void ExpireAllInhibitions()
        {
            _ExpireInhibitions(true);
        }

        private void _ExpireInhibitions(bool expireAll)
        {
            // Time.MaxTime is at or past every expiration, so expireAll clears every inhibition in
            // one pass.
            Time now = expireAll ? Time.MaxTime : Alert.CurrentTime;

            // Walk the inhibited list and remove any inhibitions
            // that have exceeded their expiration time
            for (int i = InhibitedAlerts.Count - 1; i >= 0; i--)
            {
                var alert = InhibitedAlerts[i];
                if (now.Milliseconds >= alert.InhibitionExpiration.Milliseconds)
                {
                    // Zeroing the expiration marks the alert as no longer inhibited before it
                    // leaves the list.
                    alert.InhibitionExpiration = Time.Zero;
                    InhibitedAlerts.Remove(alert);
                }
            }
        }

        private void _OnAlertInhibitionChanged(Alert alert)
        {
            if (alert.Type != AlertType) { return; }

            var index = InhibitedAlerts.IndexOf(alert);
            // An expiration of zero means the inhibition was lifted; any nonzero value adds the
            // alert once.
            if (alert.InhibitionExpiration.Milliseconds == 0)
            {
                if (index >= 0)
                {
                    InhibitedAlerts.RemoveAt(index);
                }
            }
            else if (index < 0)
            {
                InhibitedAlerts.Add(alert);
            }
        }

        /// <summary>
        /// ActiveAlerts is searched before InhibitedAlerts, so an alert in both is found in
        /// ActiveAlerts.
        /// </summary>
        private Alert FindExistingAlert(IEquivalence activeAlertItem)
        {
            Alert result;
            if (_FindAlertInList(ActiveAlerts, activeAlertItem, out result))
            {
                return result;
            }
            if (_FindAlertInList(InhibitedAlerts, activeAlertItem, out result))
            {
                return result;
            }
            return null;
        }

        private bool _FindAlertInList(List<Alert> alertList, IEquivalence activeAlertItem,
            out Alert existingAlert)
        {
            foreach (var candidate in alertList)
            {
                // Alerts without an Item never match; the first equivalent alert in list order
                // wins.
                if ((candidate.Item != null) && candidate.Item.IsEquivalentTo(activeAlertItem))
                {
                    existingAlert = candidate;
                    return true;
                }
            }

            existingAlert = null;
            return false;
        }
        #endregion // AlertUpdater: Inhibitions
    }
}
