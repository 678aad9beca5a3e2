/*
 * Shows the bearing to the flight plan's last waypoint as an instrument tile, with a sub-label
 * saying whether it is magnetic or true, or dashes when no bearing is available. Clicking the tile
 * passes that last waypoint to the shared waypoint-click handler, and the instrument counts as
 * relevant only while a flight plan exists.
 */
namespace lorriRo.MapControls
{
    public class BearingFinalInstrument : InstrumentControl
    {
        public override void GetInstrumentText(ref string text, ref string subText)
        {
            if (CurrentState.FlightData.BearingFinal.HasValue)
            {
                text = Utilities.Geo.NiceDirection(CurrentState.FlightData.BearingFinal.Value, CurrentState.PersistentState.CurrentLocation, CurrentState.Settings.MagneticBearings);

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
                // subText is left as the caller passed it, which Render sets to an empty string,
                // so no unit label is drawn beside the dashes.
                text = "---";
            }
        }
        public override void OnClick(string reason, MapControl mapControl, int x, int y)
        {
            base.OnClick(reason, mapControl, x, y);

            FinalNameInstrument.HandleWaypointInstrumentClick(CurrentState.FlightPlan.Route.LastWaypoint);
        }

        public override string InstrumentName
        {
            get
            {
                return "Bearing to Final Waypoint";
            }
        }
        public override string LabelText
        {
            get
            {
                return "BRG: Final";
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
