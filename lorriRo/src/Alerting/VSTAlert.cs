/*
 * Raises an Inform-level vertical speed alert to start a descent or climb, using target data
 * (waypoint, airport, rate, distances) that other code writes into VSTAlert's static fields. The
 * nested Updater owns one instance, asks it for a severity each cycle, and either adds it or
 * clears every active alert. Targets are tracked by waypoint reference: a new target resets
 * acknowledgement and inhibition, and an acknowledged target stays silent. Both memories are
 * cleared when the flight phase becomes OnGround.
 */
using System;
using System.Text;

namespace lorriRo.Alerting
{
    public class VSTAlert : Alert
    {
        /// <summary>
        /// Instance is set by the constructor, so the latest Updater built is the one exposed.
        /// </summary>
        public class Updater : AlertUpdater
        {
            public static Updater Instance
            {
                get;
                private set;
            }

            public readonly VSTAlert AlertInstance;

            public Updater() : base(AlertType.VST)
            {
                Instance = this;
                AlertInstance = new VSTAlert();
            }

            protected override void UpdateActiveAlerts()
            {
                AlertInstance.DetermineSeverity();
                if (AlertInstance.Severity > AlertSeverity.Ignore)
                {
                    if (!HasActiveAlerts)
                        AddActiveAlert(AlertInstance);

                    AlertInstance.OnActive(ActivationDelay);
                }
                else
                {
                    // Removes index 0 until none remain, clearing every active alert once severity
                    // falls to Ignore.
                    while (HasActiveAlerts)
                        RemoveActiveAlert(0);
                }
            }

            /// <summary>
            /// Both per-item overrides throw on any call; this updater works only through its
            /// single AlertInstance.
            /// </summary>
            protected override Alert CreateNewAlert(object activeAlertItem, object context)
            {
                throw new Exception($"VSTAlert.Updater.CreateNewAlert() - should never be called: {activeAlertItem}, {context}");
            }

            protected override void UpdateAlert(Alert baseAlert, IEquivalence alertItem, object context)
            {
                throw new Exception($"VSTAlert.Updater.UpdateAlert() - should never be called: {baseAlert}, {alertItem}");
            }
        }

        public static bool IsTimeToBeginDescent = false;
        public static Waypoint TargetWaypoint = null;
        public static Airport.Header Airport = lorriRo.Airport.Header.Null;
        public static Distance DescentDistance = Distance.Null;
        public static VerticalSpeed VST = VerticalSpeed.Null;
        public static Distance PatternDistance = Distance.Null;
        public static Altitude PatternAltitude = Altitude.Null;

        /// <summary>
        /// Compared by reference with TargetWaypoint: the waypoint last seen as target and the one
        /// whose alert was acknowledged.
        /// </summary>
        Waypoint _lastAlertedWaypoint;
        Waypoint _lastAcknowledgedWaypoint;

        public override WarningMode GetVisualResponse { get { return CurrentState.Settings.VSTAlertMode; } }

        public VSTAlert() : base(null, AlertType.VST)
        {
            FlightPhaseManager.Instance.CurrentPhaseChanged += _OnFlightPhaseChanged;
        }

        /// <summary>
        /// Reaching the ground clears both memories, so the same waypoints can alert again on a
        /// later flight.
        /// </summary>
        void _OnFlightPhaseChanged(FlightPhase previousPhase, FlightPhase nextPhase)
        {
            if (nextPhase == FlightPhase.OnGround)
            {
                _lastAlertedWaypoint = null;
                _lastAcknowledgedWaypoint = null;
            }
        }

        /// <summary>
        /// A new target only resets inhibition, acknowledgement and previous severity and returns
        /// Ignore, so it can alert from the next cycle on. Once Inform, the alert stays Inform even
        /// after IsTimeToBeginDescent turns false, until it is inhibited, acknowledged for this
        /// target, or the aircraft enters the airport zone.
        /// </summary>
        protected override AlertSeverity OnDetermineSeverity(ref int priorityBoost)
        {
            if (!ReferenceEquals(TargetWaypoint, _lastAlertedWaypoint))
            {
                _lastAlertedWaypoint = TargetWaypoint;
                InhibitionExpiration = Time.Zero;
                IsAcknowledged = false;
                PreviousSeverity = AlertSeverity.Ignore;
                return AlertSeverity.Ignore;
            }

            if (IsInhibited)
                return AlertSeverity.Ignore;

            // An acknowledged waypoint stays silent for the rest of the flight: changing target
            // does not clear _lastAcknowledgedWaypoint, only the OnGround phase does.
            if (ReferenceEquals(TargetWaypoint, _lastAcknowledgedWaypoint))
            {
                if (IsActive)
                    OnStale();
                return AlertSeverity.Ignore;
            }

            if (FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone)
                return AlertSeverity.Ignore;

            if (IsTimeToBeginDescent || Severity == AlertSeverity.Inform)
            {
                int fpm = VST.FPM;
                return AlertSeverity.Inform;
            }

            if (IsActive)
                OnStale();

            return AlertSeverity.Ignore;
        }

        public override bool OnActive(Time activationDelay)
        {
            return base.OnActive(activationDelay);
        }

        protected override AlertSeverity OnSeverityChanging(AlertSeverity newSeverity)
        {
            return base.OnSeverityChanging(newSeverity);
        }

        /// <summary>
        /// Acknowledging records the current target, which OnDetermineSeverity then keeps silent.
        /// </summary>
        protected override void OnAcknowledgedChanged()
        {
            base.OnAcknowledgedChanged();
            if (IsAcknowledged)
                _lastAcknowledgedWaypoint = _lastAlertedWaypoint;
        }

        public override string GetHeaderText()
        {
            // A null rate makes the alert stale; otherwise zero or a negative rate reads as
            // descend and a positive rate as climb.
            if (VST.IsNull)
            {
                if (IsActive)
                    OnStale();
                return "VST : <OLD>";
            }

            return VST.FPM <= 0 ? "VST : Time to Descend at " + VST : "VST : Time to Climb at " + VST;
        }

        /// <summary>
        /// Shared by every instance; with no target the method returns the text built last time,
        /// empty at first, instead of rebuilding.
        /// </summary>
        static StringBuilder _detailedText = new StringBuilder(1000);
        protected override string _GetDetailedText()
        {
            if (TargetWaypoint == null)
                return _detailedText.ToString();

            _detailedText.Length = 0;
            if (VST.FPM <= 0)
                _detailedText.AppendLine("Target Descent Rate: " + VST.FPM + " fpm");
            else
                _detailedText.AppendLine("Target Climb Rate: " + VST.FPM + " fpm");

            _detailedText.AppendLine("Target Distance: " + DescentDistance);

            // A valid airport header labels the target as an airport, enables the pattern distance
            // line, and labels the altitude line Pattern; otherwise the altitude line is labelled
            // Target.
            string targetType = Airport.IsValid ? "Airport" : "Waypoint";

            _detailedText.AppendLine("Target " + targetType + ": " + TargetWaypoint.DisplayName);

            if (Airport.IsValid && PatternDistance.IsValid)
                _detailedText.AppendLine("Pattern Distance: " + PatternDistance);

            if (PatternAltitude.IsValid)
            {
                string altitudeType = Airport.IsValid ? "Pattern" : "Target";
                _detailedText.AppendLine(altitudeType + " Altitude: " + PatternAltitude);
            }

            return _detailedText.ToString();
        }
    }
}
