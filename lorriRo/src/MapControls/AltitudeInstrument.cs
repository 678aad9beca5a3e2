/*
 * Shows GPS altitude in feet with thousands separators, or "---" when the value is invalid or not
 * above -5,000 ft.
 */
namespace lorriRo.MapControls
{
	public class AltitudeInstrument : InstrumentControl
	{
		public override void GetInstrumentText(ref string text, ref string subText)
		{
			var alt = CurrentState.Aircraft.Altitude_Displayed;
			if (alt.IsValid && alt.Feet > -5000)
				text = alt.Feet.ToString("#,##0");
			else
				text = "---";
		}
		public override string InstrumentName
		{
			get { return "Altitude"; }
		}
		public override string LabelText
		{
			get { return "Alt (GPS)"; }
		}
		public override bool IsRelevant
		{
			get { return true; }
		}
	}
}
