/*
 * Raises one critical alert when indicated airspeed stops arriving after it has been seen at least
 * once, provided airspeed support is enabled in settings. The nested Updater owns the single alert
 * instance. On each UpdateActiveAlerts call it re-evaluates severity, adds the instance to the
 * active list if it is not already there and calls OnActive. Once severity falls back to Ignore,
 * it empties the active list.
 */
using System;
using System.Text;


namespace lorriRo.Alerting
{
  public class AirspeedAlert : Alert
  {
    public AirspeedAlert()
      : base( null, AlertType.Airspeed )
    {
    }

    /// <summary>
    /// Holds the last airspeed seen. Nothing here ever clears it, so after the first reading, any
    /// later gap keeps the alert Critical until airspeed returns.
    /// </summary>
    private Speed? _lastIndicatedAirspeed;
    /// <summary>
    /// Three outcomes while support is on: a reading is present, so it is stored and the result is
    /// Ignore; no reading has ever arrived, so the result is Ignore and nothing alerts at startup;
    /// a reading arrived before but is now missing, so the result is Critical. With support off,
    /// the result is Ignore and the stored value is not refreshed.
    /// </summary>
    protected override AlertSeverity OnDetermineSeverity( ref int priorityBoost )
    {
      if ( CurrentState.Settings.SupportAirspeed )
      {
        if ( CurrentState.Aircraft.IndicatedAirspeed.HasValue )
        {
          _lastIndicatedAirspeed = CurrentState.Aircraft.IndicatedAirspeed;
        }
        else if ( _lastIndicatedAirspeed.HasValue )
        {
          return AlertSeverity.Critical;
        }
      }
      return AlertSeverity.Ignore;
    }

    public override String GetHeaderText()
    {
      return "Airspeed Data Lost";
    }
    protected override string _GetDetailedText()
    {
      return "Airspeed messages have stopped coming in.  If GPS (Ground Speed) data is available, instruments will revert to displaying GPS speed.";
    }


    #region Persistent Values...

    private static StringBuilder _detailedText = new StringBuilder( 400 );

    #endregion


    #region Updater...

    public class Updater : AlertUpdater
    {
      public readonly AirspeedAlert AlertInstance;

      /// <summary>
      /// Points at the most recently constructed Updater.
      /// </summary>
      public static Updater Instance { get; private set; }

      public Updater()
        : base( AlertType.Airspeed )
      {
        Instance = this;
        AlertInstance = new AirspeedAlert();
      }

      /// <summary>
      /// This updater manages its single instance directly in UpdateActiveAlerts, so reaching
      /// either generic hook is treated as an error.
      /// </summary>
      protected override Alert CreateNewAlert( Object activeAlertItem, Object context )
      {
        throw new Exception( String.Format( "AirspeedAlert.Updater.CreateNewAlert() - should never be called: {0}, {1}",
                                            activeAlertItem, context ) );
      }

      protected override void UpdateAlert( Alert baseAlert, IEquivalence alertItem, Object context )
      {
        throw new Exception( String.Format( "AirspeedAlert.Updater.UpdateAlert() - should never be called: {0}, {1}",
                                            baseAlert, alertItem ) );
      }

      protected override void UpdateActiveAlerts()
      {
        AlertInstance.DetermineSeverity();

        if ( AlertInstance.Severity > AlertSeverity.Ignore )
        {
          // Guards against adding the same instance twice on consecutive passes.
          if ( !HasActiveAlerts )
          {
            AddActiveAlert( AlertInstance );
          }

          AlertInstance.OnActive( ActivationDelay );
        }
        else
        {
          // Removes from the front until the list is empty, which also clears any duplicates.
          while ( HasActiveAlerts )
          {
            RemoveActiveAlert( 0 );
          }
        }
      }
    }

    #endregion
  }
}
