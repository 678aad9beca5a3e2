
namespace lorriRo.MapControls
{
    public class XTE_Instrument : InstrumentControl
    {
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
                // Relevant only with a flight plan whose route has at least one point. Route is
                // assumed non-null when the plan exists.
                return CurrentState.FlightPlan != null && CurrentState.FlightPlan.Route.Count > 0;
            }
        }
    }
}
