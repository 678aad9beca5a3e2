/*
 * Shows the distance to the next waypoint from FlightData.DistanceToNextWaypoint, and on click
 * hands the current target waypoint to the shared handler. Relevance comes from
 * WaypointNameInstrument.IsWaypointInstrRelevant, which gets this control, the final-distance
 * instance and two fields it can update by reference.
 */
using System.Timers;

using lorriRo.Database;

namespace lorriRo.MapControls
{
    public class DistWaypointInstrument : InstrumentControl
    {
        /// <summary>
        /// These fields are owned here but written by the shared relevance helper through ref
        /// parameters.
        /// </summary>
        private bool _isFinalShown;
        private Time _timeToCheckForFinalAgain;

        public override void GetInstrumentText(ref string text, ref string subText)
        {
            CurrentState.FlightData.DistanceToNextWaypoint.GetText(out text, out subText);
        }

        public override string InstrumentName
        {
            get
            {
                return "DistWaypoint";
            }
        }

        public override string LabelText
        {
            get
            {
                return "Dist: Next";
            }
        }

        public override bool IsRelevant
        {
            get
            {
                return WaypointNameInstrument.IsWaypointInstrRelevant(this, DistFinalInstrument.Instance, ref _isFinalShown, ref _timeToCheckForFinalAgain);
            }
        }

        public override void OnClick(string reason, MapControl mapControl, int x, int y)
        {
            base.OnClick(reason, mapControl, x, y);
            FinalNameInstrument.HandleWaypointInstrumentClick(CurrentState.FlightPlan.CurrentTargetWaypoint);
        }

        public override void InitializeControl()
        {
            // The options hook is set before base initialization and opens the shared waypoint
            // instrument configuration for this control.
            ShowOptions = _ShowOptions;
            base.InitializeControl();
        }
        private void _ShowOptions(System.Drawing.Point mouseLoc)
        {
            WaypointNameInstrument.SetWaypointInstrConfig(this);
        }
    }
}
