/*
 * Shows the most severe traffic alert as a clock position and a distance, and tapping it toggles
 * the traffic radar. GetInstrumentText picks the report, stores it in _worstReport and sets
 * _isFlickering. OnClick hands that stored report to the radar and _IsFlickering reads the stored
 * flag, so both reflect the last text update.
 */
using lorriRo.Adsb.Messages;

namespace lorriRo.MapControls
{
	public class TrafficStatusInstrument : InstrumentControl
	{
		private TrafficReport _worstReport = null;
		private bool _isFlickering;

		public override void GetInstrumentText(ref string text, ref string subText)
		{
			// A report the user last selected overrides the radar's worst report while it is still
			// alerting, so the readout keeps following the aircraft picked on the radar.
			_worstReport = (TrafficRadar.Instance != null) ? TrafficRadar.Instance.GetWorstReport() : null;

			var selectedReport = lorriRo.Adsb.Messages.TrafficReport.LastSelectedReport;
			if (selectedReport != null && selectedReport.AlertSeverity > TrafficReport.AlertSeverities.Proximate) {
				_worstReport = selectedReport;
			}

			// A missing report, a severity at or below Proximate, or a distance over 154000 feet
			// shows "---" and clears both the stored report and the flicker flag; subText is left
			// as the caller passed it.
			if (_worstReport == null || (_worstReport != null && 
			                            (_worstReport.AlertSeverity <= TrafficReport.AlertSeverities.Proximate || _worstReport.Distance.Feet > 154000))) {
				_worstReport = null;
				_isFlickering = false;
				text = "---";
				return;
			}

			// Flickers only for PossPhase2 and above, and only while the traffic alert is
			// unacknowledged.
			var realAlert = _worstReport.AlertSeverity >= (TrafficReport.AlertSeverities.PossPhase2);
			_isFlickering = realAlert && !lorriRo.Alerting.TrafficAlert.Updater.AlertInstance.IsAcknowledged;

			text = _worstReport.RelativeCourse.ToClockHour(false) + "@" + _worstReport.Distance.ToStringNM(0, false);
			subText = "nm";
		}

		protected override bool _IsFlickering()
		{
			// Also flickers in config mode while the radar is the selected instrument, which
			// _ShowOptions arranges.
			return _isFlickering || (CurrentState.InstConfigMode && SelectedInstrument == TrafficRadar.Instance);
		}

		public override void OnClick(string reason, MapControl mapControl, int x, int y)
		{
			base.OnClick(reason, mapControl, x, y);
			// Toggles the radar by passing the negation of its current visibility, then checks
			// visibility again. When the readout shows "---", a null report is passed, and if the
			// radar became visible LastSelectedReport is cleared.
			TrafficRadar.Instance.SetVisibility("ClickStatusInstr", !TrafficRadar.Instance.IsVisibleNow, _worstReport, false);

			if (TrafficRadar.Instance.IsVisibleNow) {
				lorriRo.Adsb.Messages.TrafficReport.LastSelectedReport = _worstReport;
			}
			IsDirty = true;
			CurrentState.App.SetComponentVisibility();
		}

		public override string InstrumentName
		{
			get { return "Traffic Status"; }
		}

		public override string LabelText
		{
			get
			{
				return "Traffic";
			}
		}

		public override bool IsRelevant
		{
			get
			{
				return TrafficRadar.Instance != null && ! TrafficRadar.Instance.IsAlwaysVisible;
			}
		}

		public override bool IsVisibleInConfigMode
		{
			get
			{
				return TrafficRadar.Instance != null && ! TrafficRadar.Instance.IsAlwaysVisible;
			}
		}

		public override void InitializeControl()
		{
			ShowOptions = _ShowOptions;
			base.InitializeControl();
		}

		private void _ShowOptions(System.Drawing.Point mouseLoc)
		{
			iMessageBox.ShowModal(null, "Information:\nTapping this Traffic Status instrument will toggle the Radar instrument on/off.", "Traffic Status - Tap Function Information", iMessageBox.Buttons.OK);
			SelectedInstrument = TrafficRadar.Instance;
		}

		/// <summary>
		/// Reports the radar as the owner when it exists, otherwise this control.
		/// </summary>
		public override InstrumentControl Owner
		{
			get
			{
				InstrumentControl radar = TrafficRadar.Instance;
				return radar ?? this;
			}
		}

		/// <summary>
		/// Returns false when the list holds a TrafficInstrument; otherwise removes this control's
		/// own entry from the list and returns true.
		/// </summary>
		public override bool OnSetupComplete(System.Collections.Generic.List<InstrumentInfo> instrumentInfos)
		{
			foreach (var info in instrumentInfos)
			{
				if (info.Type == InstrumentType.TrafficInstrument)
				{
					return false;
				}
			}
			instrumentInfos.Remove(Info);
			return true;
		}
	}
}
