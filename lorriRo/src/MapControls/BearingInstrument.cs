/*
 * Shows the bearing to the current target waypoint as text, with a "mag" or "true" subtitle that
 * follows the MagneticBearings setting, and "---" when no bearing is known. A click passes the
 * target waypoint to the shared waypoint handler. The instrument counts as relevant only while a
 * flight plan exists.
 */
using lorriRo.MapControls;
using static lorriRo.Utilities;

namespace lorriRo.MapControls
{
    public class BearingInstrument : InstrumentControl
    {

        public override void GetInstrumentText(ref string text, ref string subText)
        {
            if (CurrentState.FlightData.CurrentBearing.HasValue)
            {
                text = Geo.NiceDirection(CurrentState.FlightData.CurrentBearing.Value, CurrentState.PersistentState.CurrentLocation, CurrentState.Settings.MagneticBearings);
                if (CurrentState.Settings.MagneticBearings)
                {
                    subText = "mag";
                }
                else
                {
                    subText = "true";
                }
            }
            else
            {
                // subText is not touched here, so it keeps whatever the caller passed in.
                text = "---";
            }

        }

        public override void OnClick(string reason, MapControl mapControl, int x, int y)
        {
            base.OnClick(reason, mapControl, x, y);
            // The base click handling runs first, then the current target waypoint is handed over
            // as is.
            FinalNameInstrument.HandleWaypointInstrumentClick(CurrentState.FlightPlan.CurrentTargetWaypoint);

        }

        public override string InstrumentName
        {
            get
            {
                return "Bearing to Next Waypoint";
            }
        }

        public override string LabelText
        {
            get
            {
                return "Bearing";
            }
        }

        public override bool IsRelevant
        {
            get
            {
                return CurrentState.HasFlightPlan;
            }
        }
    }
}
