/*
 * Shows the remaining turn in degrees with an L or R suffix. While the turn is small and the timer
 * is super relevant, it shows the turn-timer countdown instead. A hold timer keeps the countdown
 * up briefly as the turn grows, and flicker is turned off up to takeoff.
 */
#region Using directives


using System;

#endregion

namespace lorriRo.MapControls
{
  public class TurnInstrument : InstrumentControl
  {
    private int _turnAmount;
    /// <summary>
    /// Valid while the countdown is held. Each pass with the turn under 5°, or with the turn at
    /// most 10 s away, pushes it 3 s ahead. It is cleared once it lapses during a larger turn.
    /// </summary>
    private Time _turnTimerExpiration;

    private bool _isFlickering;

    public override void GetInstrumentText( ref string text, ref string subText )
    {
      if ( CurrentState.FlightData.Turn.IsNull )
      {
        _isFlickering = false;
        _turnAmount = 0;
        text = "---";
        return;
      }

      _turnAmount = CurrentState.FlightData.Turn.Degrees;

      int turnAmountAbs = Math.Abs( _turnAmount );
      if ( turnAmountAbs < 4 || _turnTimerExpiration.IsValid )
      {
        TurnTimerInstrument.UpdateTurnTimer();
        if ( TurnTimerInstrument.IsTurnTimerSuperRelevant )
        {
          TurnTimerInstrument.GetTurnTimerText( ref text, ref subText );
          _isFlickering = true; // This layer tells the renderer to use its internal clock to handle flickering

          if ( turnAmountAbs >= 5 && TurnTimerInstrument.SecondsTilTurn > 10 )
          {
            if ( Time.ApplicationTime > _turnTimerExpiration )
            {
              _turnTimerExpiration = Time.Null;
            }
            // else nothing changes
          }
          else
          {
            _turnTimerExpiration = Time.ApplicationTime + Time.FromMilliseconds( 3000 );
          }
          return;
        }

        _turnTimerExpiration = Time.Null;
      }

      // The sign picks the side: -12 gives "012° R", 12 gives "012° L", and 0 gets no suffix.
      text = turnAmountAbs.ToString( "000" ) + "°";
      if ( _turnAmount < 0 )
        text += " R";
      else if ( _turnAmount > 0 )
        text += " L";

      _isFlickering = turnAmountAbs >= 5;
    }


    protected override bool _IsFlickering()
    {
      if ( FlightPhaseManager.Instance.CurrentPhase <= FlightPhase.Takeoff )
        return false;

      return _isFlickering;
    }

    //------------
    // Control Interface

    public override string InstrumentName
    {
      get { return "Turn"; }
    }

    public override string LabelText
    {
      get { return "Turn"; }
    }

    public override bool IsRelevant
    {
      get { return CurrentState.FlightPlan != null && CurrentState.FlightPlan.Route.Count > 0; }
    }
  }
}
