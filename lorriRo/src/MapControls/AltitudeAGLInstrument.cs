/*
 * Shows height above ground in feet with thousands separators, "< 250" below 250 ft, and "---"
 * when the value is invalid.
 */
namespace lorriRo.MapControls
{
	public class AltitudeAGLInstrument : InstrumentControl
	{
		public override void GetInstrumentText(ref string text, ref string subText)
		{
			var alt = CurrentState.Aircraft.AGL_Displayed;
			if (alt.IsValid)
			{
				if (alt.Feet < 250)
					text = "< 250";
				else
					text = alt.Feet.ToString("#,##0");
			}
			else
				text = "---";
		}
		public override string InstrumentName
		{
			get { return "Altitude AGL"; }
		}
		public override string LabelText
		{
			get { return "Alt (AGL)"; }
		}
		public override bool IsRelevant
		{
			get { return true; }
		}
	}
}
