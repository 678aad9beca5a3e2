/*
 * Shows the distance remaining to the end of the flight plan, taking text and subtext from
 * FlightData.DistanceRemaining, and hands the route's last waypoint to the shared waypoint handler
 * when clicked. The constructor stores the newest instance in the static Instance, which
 * DistWaypointInstrument passes to its relevance check.
 */
using System.Timers;

using lorriRo.Database;

namespace lorriRo.MapControls
{
    public class DistFinalInstrument : InstrumentControl
    {
        public DistFinalInstrument()
        {
            Instance = this;
        }

        public static DistFinalInstrument Instance;

        public override void GetInstrumentText(ref string text, ref string subText)
        {
            CurrentState.FlightData.DistanceRemaining.GetText(out text, out subText);
        }

        public override string InstrumentName
        {
            get
            {
                return "DistFinal";
            }
        }

        public override string LabelText
        {
            get
            {
                return "Dist: Final";
            }
        }

        public override bool IsRelevant
        {
            get
            {
                // Relevant only with a flight plan whose route has at least one entry.
                return CurrentState.FlightPlan != null && CurrentState.FlightPlan.Route.Count > 0;
            }
        }

        public override void OnClick(string reason, MapControl mapControl, int x, int y)
        {
            base.OnClick(reason, mapControl, x, y);
            FinalNameInstrument.HandleWaypointInstrumentClick(CurrentState.FlightPlan.Route.LastWaypoint);
        }

    }
}
