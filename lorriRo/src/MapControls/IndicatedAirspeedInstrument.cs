/*
 * Shows indicated airspeed through the base GetSpeedText, or "---" when the aircraft reports none.
 */
namespace lorriRo.MapControls
{
	public class IndicatedAirspeedInstrument : InstrumentControl 
	{
		public override void GetInstrumentText(ref string text, ref string subText)
		{
			if (CurrentState.Aircraft.IndicatedAirspeed.HasValue)
			{
				GetSpeedText(CurrentState.Aircraft.IndicatedAirspeed.Value, ref text, ref subText);
			}
			else
			{
				text = "---";
			}
		}

		public override string InstrumentName
		{
			get { return "Airspeed"; }
		}

		public override string LabelText
		{
			get { return "Airspeed"; }
		}

		public override bool IsRelevant { get { return true; } }
	}
}
