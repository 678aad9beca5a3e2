/*
 * Shows an altitude and sets the label to match its source: pressure altitude at 18,000 ft and
 * above or when indicated altitude is missing, otherwise indicated altitude. With neither, the
 * text shows "unavail" and, in flight, alternates with the GPS altitude marked "*" every 2.5
 * seconds. Clicking while unavailable explains which input is missing.
 */
using lorriRo.Adsb.Messages;
using lorriRo.Forms;

namespace lorriRo.MapControls
{
	/// <summary>
	/// Instrument which shows the Pressure Altitude, or Indicated Alt if valid, or GPS altitude 
	/// if flashing on off between Indicated and GPS
	/// </summary>
	public class PressureAltitudeInstrument : InstrumentControl
	{
		bool _flashGpsAltitude;
		Time _timeForNextFlash;
		/// <summary>
		/// The label is recomputed on every GetInstrumentText call, so LabelText reflects the most
		/// recent text request.
		/// </summary>
		string _labelText = "Ind.Alt";
		bool _isNotAvail = true;

		public override void GetInstrumentText(ref string text, ref string subText)
		{
			Altitude pressureAltitude = OwnshipReport.Current.PressureAltitude;
			Altitude indicatedAlt = OwnshipReport.Current.IndicatedAltitude;
			_labelText = "Ind.Alt";

			Altitude alt = Altitude.Null;

			// Example: pressure 20,000 ft gives "P-ALT" with pressure altitude; pressure 5,000 ft
			// with a valid indicated altitude gives "Ind.Alt" with indicated altitude.
			if (pressureAltitude.IsNull)
			{
				alt = Altitude.Null;
			}
			else if (pressureAltitude.Feet >= 18000 || indicatedAlt.IsNull)
			{
				// This is for flight levels or if we don't have an indicated alt.

				if (pressureAltitude.IsValid)
				{
					_labelText = "P-ALT";
				}

				alt = pressureAltitude;
			}
			else
			{
				alt = indicatedAlt;
			}

			_isNotAvail = alt.IsNull;

			if (_isNotAvail)
			{
				// GPS altitude is shown only in flight, during the "on" half of the flash cycle,
				// and when GPS has a value; the "*" marks it as not barometric.
				if (FlightPhaseManager.Instance.IsInFlight && _flashGpsAltitude && GPS.Instance.Altitude.HasValue)
				{
					alt = GPS.Instance.Altitude.Value;
					text = alt.ToString() + "*";
				}
				else
				{
					text = "unavail";
				}

				// Toggles the flash phase at most once per 2,500 ms of application time, and only
				// while no barometric altitude is available.
				if (Time.ApplicationTime > _timeForNextFlash)
				{
					// Flash between indicated and GPS
					_timeForNextFlash = Time.ApplicationTime + Time.FromMilliseconds(2500);
					_flashGpsAltitude = !_flashGpsAltitude;
				}
			}
			else
			{
				text = alt.ToString();
			}
		}

		public override string InstrumentName
		{
			get { return "PressureAltitude"; }
		}

		public override string LabelText
		{
			get { return _labelText; }
			// Pressure/Indicated
		}

		public override bool IsRelevant { get { return true; } }

		public override void OnClick(string reason, MapControl mapControl, int x, int y)
		{
			base.OnClick(reason, mapControl, x, y);

			// The dialog chosen depends on whether pressure altitude itself is missing or only the
			// altimeter setting needed for indicated altitude.
			if (_isNotAvail)
			{
				Platform.Instance.ExecuteOnNextTick(() =>
					{
						string gpsAltNote = "\n\nFor your convenience, this instrument will flash the current GPS Altitude for reference.";

						if (OwnshipReport.Current.PressureAltitude.IsNull)
						{
							iMessageBox.ShowModal(null,
								"The Altimeter's Indicated Altitude requires ownship 'Pressure Altitude'(PA), fed from an ADS-B device that provides this reading.  Not all ADS-B devices provide PA." + gpsAltNote,
								"No Pressure Altitude (PA)");
						}
						else
						{
							iMessageBox.ShowModal(null,
								"The Altimeter's Indicated Altitude requires an 'Altimeter Setting' which can be read from a nearby Metar, or can be manually set by the pilot inside the 'Altimeter Setting' instrument." + gpsAltNote,
								"Altimeter Setting Missing");
						}
					});
			}
		}
	}
}
