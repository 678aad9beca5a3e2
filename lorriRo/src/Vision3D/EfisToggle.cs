/*
 * An instrument control that switches EFIS mode: LabelText shows HIDE or SHOW from
 * EfisMode.IsActive, and OnClick activates or deactivates the mode. During configuration, a click
 * instead asks whether to open the EFIS settings at the click position.
 */
using System;
using System.Drawing;

using lorriRo.Application;
using lorriRo.MapControls;

namespace lorriRo.Vision3D
{
	public class EfisToggle : InstrumentControl
	{
		private Point _menuPos;

		public InstrumentType Type
		{
			get { return InstrumentType.EfisToggle; }
		}
		public override string InstrumentName
		{
			get { return Type.ToString(); }
		}
		public override string LabelText
		{
			get { return EfisMode.IsActive ? "HIDE" : "SHOW"; }
		}
		public override void GetInstrumentText(ref string text, ref string subText)
		{
			text = "EFIS";
		}
		public override bool IsRelevant
		{
			get { return true; }
		}

		public override void OnClickInConfig(Point mouseLoc)
		{
			_ShowOptions(mouseLoc);
		}

		private void _ShowOptions(Point mouseLoc)
		{
			string msg = "In normal map mode, tapping this EFIS control will toggle the EFIS mode On/Off.\n\nWould you like to configure the EFIS settings now?";
			iDialogResult result = iMessageBox.ShowModal(null, msg, "Toggle EFIS Mode", iMessageBox.Buttons.YesNo, "Settings", "Close");

			// Only a Yes result opens the settings; any other result just closes the message box.
			if (result == iDialogResult.Yes)
			{
				Settings3D.UI.ConfigureSettings(mouseLoc, false);
			}
		}

		public override void OnClick(string reason, MapControl mapControl, int x, int y)
		{
			if (EfisMode.IsActive)
			{
				EfisMode.Instance.Deactivate();
			}
			else
			{
				EfisMode.Instance.Activate();
			}
		}
	}
}
