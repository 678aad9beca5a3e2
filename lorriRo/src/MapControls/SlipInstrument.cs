/*
 * Shows the aircraft slip in degrees, or "---" when no value is reported, with the refresh
 * interval set to 150 ms.
 */
using lorriRo.Forms;
using lorriRo.MapControls;

namespace lorriRo.MapControls
{
	public class SlipInstrument : InstrumentControl
	{ 
		public override void InitializeControl()
		{
			base.InitializeControl();
			ForcedRefreshMills = 150;
		}

		public override void GetInstrumentText(ref string text, ref string subText)
		{
			if (CurrentState.Aircraft.Slip.HasValue)
			{
				text = CurrentState.Aircraft.Slip.Value.ToString() + "°";
			}
			else
			{
				text = "---";
			}
		}

		public override string InstrumentName
		{
			get { return "Slip"; }
		}

		public override string LabelText
		{
			get { return "Slip"; }
		}

		public override bool IsRelevant { get { return true; } }
	}
}
