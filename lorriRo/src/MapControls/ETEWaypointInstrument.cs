/*
 * Formats the time to the next waypoint as a duration, picking the unit by its size, with "---"
 * when no time is known. Relevance comes from a shared waypoint helper that receives the final-ETE
 * instrument and two fields it keeps on this instance between calls. A click passes the current
 * target waypoint to the shared handler, and the options handler opens the shared waypoint
 * configuration.
 */
using System;
using System.Drawing;

namespace lorriRo.MapControls
{
  public class ETEWaypointInstrument : InstrumentControl
  {
    bool _isFinalShown;
    Time _timeToCheckForFinalAgain;

    public override void GetInstrumentText(ref string text, ref string subText)
    {
      if (CurrentState.FlightData.TimeToNextWaypoint.HasValue && CurrentState.FlightData.TimeToNextWaypoint.Value < TimeSpan.MaxValue)
      {
        Time tim;
        TimeSpan span = CurrentState.FlightData.TimeToNextWaypoint.Value;
        tim = Time.FromMilliseconds((long)span.TotalMilliseconds);
        // Under one hour gives mm:ss with subtext "s"; 45 min 30 s shows "45:30". Up to 99 hours
        // gives hh:mm with "m"; 3725 s shows "01:02". Beyond that only whole hours show, with "h".
        if (tim.Milliseconds < (60 * 60 * 1000))  // One hour
        {
          int min = (int)(tim.Milliseconds / (60 * 1000));
          tim.Milliseconds -= min * (60 * 1000);
          int sec = (int)(tim.Milliseconds / 1000);
          text = min.ToString("00") + ":" + sec.ToString("00");
          subText = "s";
        }
        else
        {
          int hr = (int)(tim.Milliseconds / (60 * 60 * 1000));
          tim.Milliseconds -= hr * (60 * 60 * 1000);
          int min = (int)(tim.Milliseconds / (60 * 1000));
          if (hr <= 99)
          {
            text = hr.ToString("00") + ":" + min.ToString("00");
            subText = "m";
          }
          else
          {
            text = hr.ToString();
            subText = "h";
          }
        }
      }
      else
        text = "---";
    }

    public override string InstrumentName { get { return "ETEWaypoint"; } }

    public override string LabelText { get { return "ETE: Next"; } }

    public override bool IsRelevant
    {
      get
      {
        // Passes the final-ETE instrument and the two state fields, so the helper can weigh this
        // instrument against the final one.
        return WaypointNameInstrument.IsWaypointInstrRelevant(this,
          ETEFinalInstrument.Instance,
          ref _isFinalShown,
          ref _timeToCheckForFinalAgain
          );
      }
    }

    public override void OnClick(string reason, MapControl mapControl, int x, int y)
    {
      base.OnClick(reason, mapControl, x, y);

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
