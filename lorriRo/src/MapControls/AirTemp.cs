/*
 * Shows the aircraft's outside air temperature with a °F suffix, or "---" when there is no
 * reading.
 */
namespace lorriRo.MapControls
{
	public class AirTemp : InstrumentControl
	{
		public override void GetInstrumentText(ref string text, ref string subText)
		{
			var temp = CurrentState.Aircraft.OutsideAirTemperature;
			if (temp != null)
				text = temp.Value.ToString() + "°F";
			else
				text = "---";
		}
		public override string InstrumentName
		{
			get { return "Air Temp"; }
		}
		public override string LabelText
		{
			get { return "Air Temp"; }
		}
		public override bool IsRelevant
		{
			get { return true; }
		}
	}
}
