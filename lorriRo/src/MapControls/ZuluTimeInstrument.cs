
/*
 * Shows the current time converted to UTC as hours and minutes with a Z suffix, for example
 * 14:05Z, and is always relevant.
 */
namespace lorriRo.MapControls
{
    public class ZuluTimeInstrument : InstrumentControl
    {
        public override void GetInstrumentText(ref string text, ref string subText)
        {
            text = Time.Now.ToUniversalTime().ToString("HH:mm", CurrentState.DateTimeFormatter) + "Z";
        }

        public override string InstrumentName
        {
            get { return "ZuluTime"; }
        }

        public override string LabelText
        {
            get { return "Zulu Time"; }
        }

        public override bool IsRelevant
        {
            get
            {
                return true;
            }
        }
    }
}
