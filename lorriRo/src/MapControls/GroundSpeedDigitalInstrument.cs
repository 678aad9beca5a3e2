/*
 * Shows the aircraft's ground speed, formatted by the base GetSpeedText, and is always relevant.
 */
namespace lorriRo.MapControls
{
	public class GroundSpeedDigitalInstrument : InstrumentControl 
	{

		public override void GetInstrumentText(ref string text, ref string subText)
		{
			GetSpeedText(CurrentState.Aircraft.Speed, ref text, ref subText);
		}

		public override string InstrumentName
		{
			get { return "Ground Speed"; }
		}

		public override string LabelText
		{
			get { return "Gnd Speed"; }
		}

		public override bool IsRelevant { get { return true; } }
	}
}
