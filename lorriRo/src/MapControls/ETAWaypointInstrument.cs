/*
 * Shows the clock time of arrival at the next waypoint, current time plus time to that waypoint,
 * as HH:mm, or "---" when unknown. Relevance comes from a shared waypoint helper that receives the
 * final-ETA instrument and two fields it keeps between calls. The options handler opens the shared
 * waypoint configuration.
 */
using System;
using System.Drawing;

namespace lorriRo.MapControls
{
  public class ETAWaypointInstrument : InstrumentControl
  {
    bool _isFinalShown;
    /// <summary>
    /// Held for the helper between IsRelevant calls.
    /// </summary>
    Time _timeToCheckForFinalAgain;

    public override void GetInstrumentText(ref string text, ref string subText)
    {
      if (CurrentState.FlightData.TimeToNextWaypoint.HasValue && CurrentState.FlightData.TimeToNextWaypoint.Value < TimeSpan.MaxValue)
      {
        DateTime date = Time.Now + CurrentState.FlightData.TimeToNextWaypoint.Value;
        text = date.ToString("HH:mm", CurrentState.DateTimeFormatter);
      }
      else
        text = "---";
    }

    public override string InstrumentName { get { return "ETAWaypoint"; } }

    public override string LabelText { get { return "ETA: Next"; } }

    public override bool IsRelevant
    {
      get
      {
        return WaypointNameInstrument.IsWaypointInstrRelevant(this, 
          ETAFinalInstrument.Instance,
          ref _isFinalShown, 
          ref _timeToCheckForFinalAgain
          );
      }
    }

    public override void OnClick(string reason, MapControl mapControl, int x, int y)
    {
      base.OnClick(reason, mapControl, x, y);
      
      // Clicking hands the current target waypoint, not the last one, to the shared handler.
      FinalNameInstrument.HandleWaypointInstrumentClick(CurrentState.FlightPlan.CurrentTargetWaypoint);
    }

    public override void InitializeControl()
    {
      // Assigned before base initialization runs.
      ShowOptions = _ShowOptions;

      base.InitializeControl();
    }

    private void _ShowOptions(Point mouseLoc)
    {
      WaypointNameInstrument.SetWaypointInstrConfig(this);
    }
  }
}
