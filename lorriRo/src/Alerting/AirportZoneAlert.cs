/*
 * Raises a short Inform alert when a flight enters the current airport zone, and posts status
 * messages on entry and exit. OnDetermineSeverity remembers which side of the zone the previous
 * call saw, so entry and exit are acted on only on the call where the side flips. Between flips, a
 * 20-second timer decides how long an entry alert stays up before it is staled. Being on the
 * ground counts as outside the zone, because the zone test also requires being in flight.
 */
using System;
using System.Text;

using lorriRo.Core;

namespace lorriRo.Alerting
{
	public class AirportZoneAlert : Alert
	{
		static private StringBuilder _detailedText = new StringBuilder(1000);

		public AirportZoneAlert()
			: base(null, AlertType.AirportZone)
		{
		}

		public bool IsFlyingInAirportZone
		{
			get { return (FlightPhaseManager.Instance.IsInFlight && FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone); }
		}

		private Time _timeToBecomeStale = Time.MinimumValue;

		/// <summary>
		/// Besides the base rule, the alert is inhibited when both collision and traffic popups are
		/// turned off.
		/// </summary>
		public override bool IsInhibited
		{
			get
			{
				return (base.IsInhibited || (!CurrentState.Settings.CollisionAlertPopupsEnabled
					&& !CurrentState.Settings.TrafficAlertPopupsEnabled));
			}
		}

		/// <summary>
		/// Each edge flag records that the previous call saw that side of the zone. Both start
		/// false, so the first call only sets a flag, and a first reading inside the zone raises
		/// nothing.
		/// </summary>
		private bool _wasFlyingOutsideAirportZone;
		private bool _wasFlyingInAirportZone;

		protected override AlertSeverity OnDetermineSeverity(ref int priorityBoost)
		{
			if (CurrentState.Settings.AreAllCollisionAlertsDisabled)
				return AlertSeverity.Ignore;

			if (IsFlyingInAirportZone)
			{
				_wasFlyingInAirportZone = true;

				// Handles the outside-to-inside transition, for example outside on one call and
				// inside on the next. Acknowledgment is cleared first. Then either a 20 s Inform
				// alert starts or, with the zone alert disabled, only a message is posted.
				if (_wasFlyingOutsideAirportZone)
				{
					_wasFlyingOutsideAirportZone = false;

					if (IsAcknowledged)
						IsAcknowledged = false;

					if (CurrentState.Settings.EnableAirportZoneAlert)
					{
						_timeToBecomeStale = Time.ApplicationTime + Time.FromSeconds(20);
						return AlertSeverity.Inform;
					}
					else
						CurrentState.App.MessageControl.AddMessage(7, "Alerting OFF - nearing airport", 1);
					return AlertSeverity.Ignore;
				}
			}
			else
			{
				_wasFlyingOutsideAirportZone = true;

				// Handles the inside-to-outside transition. The exit message is posted only while
				// still in flight, so landing, which also reads as outside, posts nothing.
				if (_wasFlyingInAirportZone)
				{
					_wasFlyingInAirportZone = false;
					if (FlightPhaseManager.Instance.IsInFlight)
						CurrentState.App.MessageControl.AddMessage(7, "Alerting ON - leaving airport", 1);
					return AlertSeverity.Ignore;
				}
			}

			// In the steady state on either side, the alert stays at Inform until the 20 s timer
			// passes or while the timer holds a negative value. In either of those cases the timer
			// is reset and the alert goes stale once.
			if (_timeToBecomeStale.Milliseconds < 0 || Time.ApplicationTime > _timeToBecomeStale)
			{
				_timeToBecomeStale = Time.MinimumValue;
				if (!this.IsStale)
					OnStale();

				return AlertSeverity.Ignore;
			}

			return AlertSeverity.Inform;
		}

		public override String GetHeaderText()
		{
			if (IsFlyingInAirportZone)
				return "Alerting OFF - nearing airport";

			if (FlightPhaseManager.Instance.IsInFlight)
				return "Alerting ON - leaving airport";

			return "ON GROUND : Alerting Disabled.";
		}

		protected override String _GetDetailedText()
		{
			_detailedText.Length = 0;
			_detailedText.AppendLine(this.GetHeaderText());
			_detailedText.AppendLine();

			if (IsFlyingInAirportZone)
			{
				// The airport name and code come from the current airport header; <Unknown> is
				// shown when the header is invalid.
				Airport.Header header = FlightPhaseManager.Instance.Logic.CurrentAirport;
				String airportName = "<Unknown>";
				if (header.IsValid)
					airportName = header.AirportName + " [" + header.AirportCode + "]";
				_detailedText.AppendLine("Airport: " + airportName);

				if (FlightPhaseManager.Instance.IsInFlight)
				{
					_detailedText.AppendLine("Most Alerts are disabled inside Airport Zone.");
					_detailedText.AppendLine("Terrain Highlights show only RED blocks.");
				}
				else
					_detailedText.AppendLine("Alerting is Disabled when On Ground.");
			}
			else if (FlightPhaseManager.Instance.IsInFlight)
			{
				_detailedText.AppendLine("Alerting is enabled with Normal thresholds.");
				_detailedText.AppendLine("Terrain Highlights fully enabled (Yellow & Red).");
			}
			else
			{
				_detailedText.AppendLine("Alerting is Disabled when On Ground.");
				_detailedText.AppendLine("Terrain Highlights are Disabled when On Ground.");
			}

			return _detailedText.ToString();
		}


		/// <summary>
		/// Keeps one AirportZoneAlert in the active list while its severity is above Ignore and
		/// removes every active entry otherwise. The item-based create and update hooks throw.
		/// </summary>
		public class Updater : AlertUpdater
		{
			public readonly AirportZoneAlert AlertInstance;

			public Updater() : base(AlertType.AirportZone)
			{
				this.AlertInstance = new AirportZoneAlert();
			}

			protected override Alert CreateNewAlert(object activeAlertItem, object context)
			{
				throw new Exception(String.Format("AirportZoneAlert.Updater.CreateNewAlert() - should never be called: {0}, {1}", activeAlertItem, context));
			}

			protected override void UpdateAlert(Alert baseAlert, IEquivalence alertItem, object context)
			{
				throw new Exception(String.Format("AirportZoneAlert.Updater.UpdateAlert() - should never be called: {0}, {1}", baseAlert, alertItem));
			}

			protected override void UpdateActiveAlerts()
			{
				AlertInstance.DetermineSeverity();
				if (AlertInstance.Severity > AlertSeverity.Ignore)
				{
					if (!this.HasActiveAlerts)
						this.AddActiveAlert(AlertInstance);
					AlertInstance.OnActive(this.ActivationDelay);
				}
				else
					while (this.HasActiveAlerts)
						this.RemoveActiveAlert(0);
			}
		}
	}
}
