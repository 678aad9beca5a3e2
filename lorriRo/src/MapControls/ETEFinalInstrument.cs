/*
 * Formats the time remaining to the end of the route as a duration, picking the unit by its size.
 * The constructor records the instance in a static field for the waypoint instrument to use, and a
 * click passes the route's last waypoint to the shared waypoint click handler.
 */
using System;

namespace lorriRo.MapControls
{
  public class ETEFinalInstrument : InstrumentControl
  {
    public static ETEFinalInstrument Instance;

    public ETEFinalInstrument()
    {
      Instance = this;
    }

    public override void GetInstrumentText(ref string text, ref string subText)
    {
      // subText is left unchanged when "---" is shown.
      if (CurrentState.FlightData.TimeRemaining.HasValue && CurrentState.FlightData.TimeRemaining.Value < TimeSpan.MaxValue)
      {
        Time tim;
        TimeSpan span = CurrentState.FlightData.TimeRemaining.Value;
        tim = Time.FromMilliseconds((long)span.TotalMilliseconds);
        // Under one hour shows mm:ss with "s", so 45 min 30 s gives "45:30". Up to 99 hours shows
        // hh:mm with "m", so 3725 s gives "01:02". Past that it shows only whole hours with "h".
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

    public override string InstrumentName { get { return "ETEFinal"; } }

    public override string LabelText { get { return "ETE: Final"; } }

    public override bool IsRelevant { get { return CurrentState.FlightPlan != null && CurrentState.FlightPlan.Route.Count > 0; } }

    public override void OnClick(string reason, MapControl mapControl, int x, int y)
    {
      base.OnClick(reason, mapControl, x, y);

      FinalNameInstrument.HandleWaypointInstrumentClick(CurrentState.FlightPlan.Route.LastWaypoint);
    }
  }
}
