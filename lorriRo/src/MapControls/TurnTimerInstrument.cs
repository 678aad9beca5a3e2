/*
 * Counts down the seconds to the next planned turn, using the flight phase manager's start time,
 * and keeps the result in static state that the turn instrument also reads. UpdateTurnTimer
 * recalculates at most once a second. The resulting flags decide display: relevant under 60 s,
 * super relevant under 30 s. When the count reaches zero after being relevant, relevance is held
 * for four more seconds so "TURN" stays visible.
 */
#region Using directives



#endregion

namespace lorriRo.MapControls
{
  public class TurnTimerInstrument : InstrumentControl
  {
    // Settings
    static private  Time   s_TimeForNextUpdate;

    // Backing Variables
    static public  int     SecondsTilTurn = -1;
    static public  bool    IsTurnTimerRelevant;
    static public  bool    IsTurnTimerSuperRelevant;

    static private Time    s_TimeToExpireRelevance = Time.Null;
    /// <summary>
    /// Whether the last full calculation found the timer relevant. It lets the four-second hold arm
    /// only once per countdown.
    /// </summary>
    static private bool    s_WasTurnTimerRelevant = false;

    public override void GetInstrumentText( ref string text,
      ref string subText )
    {
      GetTurnTimerText( ref text, ref subText );
    }

    static public void GetTurnTimerText( ref string text, ref string subText )
    {
      // Zero, and the -1 used when no turn is scheduled, both show "TURN". Otherwise 45 becomes
      // "0:45" with subtext "sec".
      if ( SecondsTilTurn <= 0 )
      {
        text = "TURN";
        return;
      }

      text = "0:" + SecondsTilTurn.ToString( "00" );
      subText = "sec";
    }

    protected override bool _IsFlickering()
    {
      return true;
    }

    //------------
    // Control Interface

    public override string InstrumentName
    {
      get { return "Turn Timer"; }
    }

    public override string LabelText
    {
      get { return "Turn Timer"; }
    }

    public override bool IsRelevant
    {
      get
      {
        // We need to check _now_ because this gets checked first in 
        // determining whether to display.
        UpdateTurnTimer();
        return IsTurnTimerRelevant;
      }
    }
    static public void UpdateTurnTimer()
    {
      if ( Time.ApplicationTime < s_TimeForNextUpdate )
        return;
      s_TimeForNextUpdate = Time.ApplicationTime + Time.FromMilliseconds( 1000 );

      _CalculateSecondsUntilNextTurn();
    }

    static private void _CalculateSecondsUntilNextTurn()
    {
      // During the hold window the countdown is not recomputed, so SecondsTilTurn stays 0. When
      // the window lapses, both flags drop and the window is cleared.
      if ( s_TimeToExpireRelevance.IsValid )
      {
        IsTurnTimerRelevant = Time.ApplicationTime < s_TimeToExpireRelevance;
        if ( !IsTurnTimerRelevant )
        {
          IsTurnTimerSuperRelevant = false;
          s_TimeToExpireRelevance = Time.Null;
        }
        return;
      }

      Time turnTimerExpiration = FlightPhaseManager.Instance.NextTurn_TimeToStart;
      if ( turnTimerExpiration.IsNull )
      {
        IsTurnTimerRelevant = false;
        IsTurnTimerSuperRelevant = false;
        SecondsTilTurn = -1;
        return;
      }

      // Integer division truncates: 59,900 ms gives 59 (relevant but not super relevant), and 900
      // ms gives 0, which is treated as turn now.
      SecondsTilTurn = (int)( ( turnTimerExpiration - Time.ApplicationTime ).Milliseconds / 1000 );
      if ( SecondsTilTurn <= 0 )
      {
        SecondsTilTurn = 0;

        if ( s_WasTurnTimerRelevant )
        {
          // Forcing relevance to be temporarily true
          s_WasTurnTimerRelevant = false;
          s_TimeToExpireRelevance = Time.ApplicationTime + Time.FromSeconds( 4 );
          return;
        }

        IsTurnTimerRelevant = false;
        IsTurnTimerSuperRelevant = false;
        return;
      }

      IsTurnTimerRelevant = SecondsTilTurn < 60;
      IsTurnTimerSuperRelevant = SecondsTilTurn < 30;

      s_WasTurnTimerRelevant = IsTurnTimerRelevant; // Update cache
    }
  }
}
