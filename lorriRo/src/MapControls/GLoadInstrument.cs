/*
 * Shows the current G load to two decimals with an explicit sign, refreshed every 150 ms, or "---"
 * without data. Clicking outside config mode shows the recorded maximum and minimum G loads in a
 * modal box on the next tick.
 */
using System.Collections.Generic;
using lorriRo.Forms;
using lorriRo.MapControls;

namespace lorriRo.MapControls
{
	public class GLoadInstrument : InstrumentControl
	{ 
		public override void InitializeControl()
		{
			base.InitializeControl();
			ForcedRefreshMills = 150;
		}

		public override void GetInstrumentText(ref string text, ref string subText)
		{
			if (CurrentState.Aircraft.GLoad.HasValue)
			{
				float gf = CurrentState.Aircraft.GLoad.Value;
				// Positive values get "+"; others are negated and prefixed with "-", so -1.5 shows
				// "-1.50".
				if (gf > 0)
				{
					text = "+" + gf.ToString("0.00");
				}
				else
				{
					text = "-" + (gf * -1).ToString("0.00");
				}
			}
			else
			{
				text = "---";
			}
		}

		public override void OnClick(string reason, MapControl mapControl, int x, int y)
		{
			base.OnClick(reason, mapControl, x, y);

			if (!CurrentState.InstConfigMode)
			{
				string msg;
				// Only MaxGLoad is checked here. A null MinGLoad fails the lifted "< 0" test and
				// prints as "+0.00" through GetValueOrDefault.
				if (!CurrentState.Aircraft.MaxGLoad.HasValue)
				{
					msg = "G-load data not available";
				}
				else
				{
					msg = "Max G Load +" + CurrentState.Aircraft.MaxGLoad.Value.ToString("0.00") + "\r\n";
					if (CurrentState.Aircraft.MinGLoad < 0)
					{
						msg += "Min G Load " + CurrentState.Aircraft.MinGLoad.Value.ToString("0.00") + "\r\n";
					}
					else
					{
						msg += "Min G Load +" + CurrentState.Aircraft.MinGLoad.GetValueOrDefault().ToString("0.00") + "\r\n";
					}
				}

				// The modal box is deferred to the next tick and not shown inside the click
				// handler; the lambda captures the finished message.
				Platform.Instance.ExecuteOnNextTick(() => iMessageBox.ShowModal(null, msg, "G-Load Stats"));
			}
		}

		public override string InstrumentName
		{
			get { return "G-Load"; }
		}

		public override string LabelText
		{
			get { return "G-Load"; }
		}

		public override bool IsRelevant { get { return true; } }
	}
}
