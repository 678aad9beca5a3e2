/*
 * Shows indicated airspeed when airspeed support is on and a value exists, otherwise GPS ground
 * speed, both formatted by GetSpeedText.
 */
namespace lorriRo.MapControls
{
	public class SpeedInstrument : InstrumentControl
	{
		public override void GetInstrumentText(ref string text, ref string subText)
		{
			Speed? speedToUse;
			if (CurrentState.Settings.SupportAirspeed && CurrentState.Aircraft.IndicatedAirspeed.HasValue)
			{
				speedToUse = CurrentState.Aircraft.IndicatedAirspeed;
			}
			else
			{
				speedToUse = CurrentState.Gps.Speed;
			}
			GetSpeedText(speedToUse, ref text, ref subText);
		}

		public override string InstrumentName
		{
			get { return "Speed"; }
		}

		public override string LabelText
		{
			get
			{
				// Uses the same test as GetInstrumentText, so the label always names the source of
				// the speed shown.
				if (CurrentState.Settings.SupportAirspeed && CurrentState.Aircraft.IndicatedAirspeed.HasValue)
				{
					return "Airspeed";
				}
				return "Gnd Speed";
			}
		}

		public override bool IsRelevant { get { return true; } }
	}
}
