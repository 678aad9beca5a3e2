/*
 * Shows the magnetic heading in degrees, or "---" without data. The refresh interval is set to 150
 * ms, and IsDirty always reads true, so the text is redrawn on every pass.
 */
namespace lorriRo.MapControls
{
	public class MagneticHeadingInstrument : InstrumentControl 
	{

		public override void InitializeControl()
		{
			base.InitializeControl();
			ForcedRefreshMills = 150;
		}

		public override void GetInstrumentText(ref string text, ref string subText)
		{
			if (CurrentState.Aircraft.MagneticHeading.HasValue)
			{
				text = CurrentState.Aircraft.MagneticHeading.Value.ToString() + "°";
			}
			else
			{
				text = "---";
			}
		}

		public override string InstrumentName
		{
			get { return "Magnetic Heading"; }
		}

		public override string LabelText
		{
			get { return "Hding(mag)"; }
		}

		public override bool IsRelevant { get { return true; } }

		/// <summary>
		/// The getter ignores stored state; the setter still forwards to the base, so base
		/// bookkeeping sees assignments.
		/// </summary>
		public override bool IsDirty
		{
			get
			{
				return true;
			}
			set { base.IsDirty = value; }
		}
	}
}
