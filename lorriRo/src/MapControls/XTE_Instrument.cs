
/*
 * Shows the cross-track error from the current flight data as an unsigned distance, or "---" when
 * none is available. It is relevant only when a flight plan exists and its route has entries.
 */
namespace lorriRo.MapControls
{
    /// <summary>
    /// Cross-track error: how far the own ship is off the active route line.
    /// </summary>
    public class XTE_Instrument : InstrumentControl
    {
        public override void GetInstrumentText(ref string text, ref string subText)
        {
            Distance xte = CurrentState.FlightData.CrossTrackError;
            if (xte.IsNull)
            {
                text = "---";
            }
            else
            {
                // Abs drops the sign, so the display does not show which side of the route the
                // aircraft is on.
                xte.Abs().GetText(out text, out subText);
            }
        }

        public override string InstrumentName
        {
            get { return "XTE"; }
        }

        public override string LabelText
        {
            get { return "XTE"; }
        }

        public override bool IsRelevant
        {
            get
            {
                return CurrentState.FlightPlan != null && CurrentState.FlightPlan.Route.Count > 0;
            }
        }
    }
}
