/*
 * Shows the clock time of arrival at the end of the route as HH:mm, by adding the remaining flight
 * time to the current time. The constructor puts the instance in a static field so the waypoint
 * instruments can reach it, and a click passes the route's last waypoint to the shared waypoint
 * click handler.
 */
using System;

namespace lorriRo.MapControls
{
  public class ETAFinalInstrument : InstrumentControl
  {
    public static ETAFinalInstrument Instance;

    public ETAFinalInstrument()
    {
      Instance = this;
    }

    public override void GetInstrumentText(ref string text, ref string subText)
    {
      // A missing time, or one equal to TimeSpan.MaxValue, shows "---".
      if (CurrentState.FlightData.TimeRemaining.HasValue && CurrentState.FlightData.TimeRemaining.Value < TimeSpan.MaxValue)
      {
        DateTime date = Time.Now + CurrentState.FlightData.TimeRemaining.Value;
        text = date.ToString("HH:mm", CurrentState.DateTimeFormatter);
      }
      else
        text = "---";
    }

    public override string InstrumentName { get { return "ETAFinal"; } }

    public override string LabelText { get { return "ETA: Final"; } }

    public override bool IsRelevant { get { return CurrentState.FlightPlan != null && CurrentState.FlightPlan.Route.Count > 0; } }

    public override void OnClick(string reason, MapControl mapControl, int x, int y)
    {
      base.OnClick(reason, mapControl, x, y);

      FinalNameInstrument.HandleWaypointInstrumentClick(CurrentState.FlightPlan.Route.LastWaypoint);
    }
  }
}
