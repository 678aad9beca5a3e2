/*
 * Computes the vertical speed needed to reach the next altitude target on the flight plan and
 * shows it in feet per minute. CalcVST, throttled to once a second, finds the target, measures the
 * distance along the route, turns the altitude change and ground speed into a rate, and filters
 * out weak rates. It then publishes the results to VSTAlert. All results live in static fields, so
 * the text, IsRelevant and every instance share one calculation.
 */
#region Using directives
using System;



using static lorriRo.NavDB;

using static lorriRo.ArincDB;
#endregion

namespace lorriRo.MapControls
{
  public class VerticalSpeedToTargetInstrument : InstrumentControl
  {
    /// <summary>
    /// The airport for a return-to-airport target, cached by object code so the lookup runs only
    /// when that code changes. It is also handed to VSTAlert.
    /// </summary>
    private static Airport.Header _lastAirport = Airport.Header.Null;
    private static string _lastAirportCode;

    /// <summary>
    /// Results of the last calculation. TargetWaypoint is compared with the new target to choose
    /// the stricter thresholds for a new target.
    /// </summary>
    private static Waypoint TargetWaypoint = null;
    private static Altitude TargetAltitude = Altitude.Null;
    private static VerticalSpeed ProfileRate = VerticalSpeed.Null;
    private static int? VerticalSpeedToTargetFPM = null;
    /// <summary>
    /// The previous trigger result, used so that start and end are each logged once.
    /// </summary>
    private static bool _wasAlertTriggeredLastTime = false;

    private static Time s_timeForNextCalculation = Time.MinimumValue;

    public override void GetInstrumentText( ref string text, ref string subText )
    {
      CalcVST();

      Altitude agl = CurrentState.Aircraft.AGL;

      // Climbs always show. A descent shows only above 500 ft AGL and only when AGL exceeds the
      // required rate's magnitude, so -800 shows at 1,200 ft AGL but not at 600 ft.
      if ( VerticalSpeedToTargetFPM.HasValue
          && ( VerticalSpeedToTargetFPM.Value > 0 || ( agl.IsValid && agl.Feet > 500 && ( agl.Feet > -VerticalSpeedToTargetFPM.Value ) ) ) )
      {
        string sPlusSign = VerticalSpeedToTargetFPM.Value > 0 ? "+" : string.Empty;
        text = sPlusSign + VerticalSpeedToTargetFPM.Value.ToString();
        subText = "fpm";
      }
      else
      {
        text = "---";
      }
    }

    public static int? CalcVST()
    {
      // Up to takeoff, or without a GPS altitude, the value is cleared at once. This path skips
      // the throttle and leaves VSTAlert unchanged.
      if ( CurrentState.Aircraft.FlightPhase <= FlightPhase.Takeoff || (!GPS.Instance.Altitude.HasValue || GPS.Instance.Altitude.Value.IsNull ))
      {
        VerticalSpeedToTargetFPM = null;
        return VerticalSpeedToTargetFPM;
      }


      // While the update form is shown, every call pushes the next calculation 15 s ahead, so the
      // cached value is returned. Calculation resumes up to 15 s after the form closes.
      if ( lorriRo.Updating.Updater.IsUpdateFormShown )
        s_timeForNextCalculation = Time.FromMilliseconds( Time.ApplicationTime.Milliseconds + 15000 );

      if ( Time.ApplicationTime < s_timeForNextCalculation )
        return VerticalSpeedToTargetFPM;
      s_timeForNextCalculation = Time.FromMilliseconds( Time.ApplicationTime.Milliseconds + 1000 );
      

      try
      {
        CurrentState.FlightData.EnsureUpdated();

        VerticalSpeed vsRate = VerticalSpeed.Null;
        Waypoint targWaypoint = null;
        Altitude targAltitude = Altitude.Null;
        Distance distanceToTarget = Distance.Null;

        targWaypoint = FindDescentTarget( CurrentState.FlightPlan.CurrentTargetWaypoint );

        if ( targWaypoint != null )
        {
          // For a target beyond the current leg, the distance is aircraft to current target plus
          // each following leg up to and including the target: 5 NM plus legs of 8 and 12 NM gives
          // 25 NM.
          if ( targWaypoint.Index > CurrentState.FlightPlan.CurrentTargetWaypoint.Index )
          {
            distanceToTarget = Utilities.Geo.FindDistance( CurrentState.Aircraft.Location,
              CurrentState.FlightPlan.CurrentTargetWaypoint.Location, false );

            for ( Waypoint wp = CurrentState.FlightPlan.CurrentTargetWaypoint.NextWaypoint;
                  wp != null;
                  wp = wp.NextWaypoint )
            {
              distanceToTarget += wp.DistanceFromPreviousWaypoint;
              if ( ReferenceEquals( wp, targWaypoint ) )
              {
                break;
              }
            }
          }
          else
          {
            distanceToTarget = Utilities.Geo.FindDistance( CurrentState.Aircraft.Location, targWaypoint.Location, false );
          }

          // A landing at the takeoff airport, with a known bearing, is aimed at a point
          // VSTDistanceFromAirportNM short of the field (6076 ft per nautical mile). The target
          // altitude is field elevation plus pattern altitude, or plus 1000 ft when none is given:
          // an 800 ft field gives 1,800 ft.
          if ( targWaypoint.IsAirportLanding && targWaypoint.IsTakeOffLocation && CurrentState.FlightData.CurrentBearing.HasValue )
          {
            distanceToTarget.Feet -= CurrentState.Settings.VSTDistanceFromAirportNM * 6076;
            if ( distanceToTarget.Feet < 600 )
            {
              // Give Vector from/to airport a lee
              targWaypoint = null;
            }
            else
            {
              if ( _lastAirportCode != targWaypoint.ObjectCode )
              {
                _lastAirport = NavDB.Find.AirportByCode( targWaypoint.ObjectCode );
                _lastAirportCode = targWaypoint.ObjectCode;
              }

              if ( _lastAirport.IsValid )
              {
                targAltitude = Altitude.FromFeet( _lastAirport.MoreInfo.Elevation
                                                  + ( ( _lastAirport.MoreInfo.PatternAltitude > 0 )
                                                     ? _lastAirport.MoreInfo.PatternAltitude
                                                     : 1000 ) );
                // A pattern altitude at or above the aircraft is dropped, so this target only ever
                // yields descents.
                if ( targAltitude >= CurrentState.Aircraft.Altitude )
                  targAltitude = Altitude.Null;
              }
            }
          }
          else if ( targWaypoint.ExpectedAltitude.IsValid )
          {
            // Within 600 ft the waypoint itself is dropped, so no rate results.
            if ( distanceToTarget.Feet < 600 )
            {
              // Give Vector from/to airport a lee
              targWaypoint = null;
            }
            else
              targAltitude = targWaypoint.ExpectedAltitude;
          }
        }

        Speed? groundSpeed = CurrentState.FlightData.AvgGroundSpeed;
        if ( targAltitude.IsValid && groundSpeed.HasValue && groundSpeed.Value.Knots > 10 ) // '10' is at the non-sensical end for knots - almost to taxi speed
        {
          Altitude altitudeExpectedToClimb = targAltitude - CurrentState.Aircraft.Altitude;
          if ( Math.Abs( altitudeExpectedToClimb.Feet ) >= 100 )
          {
            // The added second keeps the divisor above zero. For example, 10 NM at 120 kt gives
            // 301 s, and a 3,000 ft descent then needs about -598 fpm, which rounds to -600.
            int timeToTargetInSeconds = 1 + (int)( 3600 * ( distanceToTarget.InNauticalMiles / groundSpeed.Value.Knots ) );
            vsRate = VerticalSpeed.FromFPM( altitudeExpectedToClimb.Feet * 60 / timeToTargetInSeconds );
            // Rates are clamped to ±9999, and the clamped extremes skip rounding, which would turn
            // 9999 into 10000.
            vsRate.FPM = MathUtil.Clamp( vsRate.FPM, -9999, 9999 );
            if ( Math.Abs( vsRate.FPM ) != 9999 )
              vsRate.FPM = (int)( 10 * Math.Round( ( (double)vsRate.FPM ) / 10 ) ); // Round to nearest 10
          }
        }

        if ( vsRate.IsValid )
        {
          var profile = AircraftProfile.Current;

          // Zero or negative rates compare against the profile's descent rate, positive ones
          // against its climb rate. _DetermineAlertTrigger reads this value.
          ProfileRate = VerticalSpeed.FromFPM(
            ( vsRate.FPM <= 0 )
            ? profile.DescentRateFPM
            : profile.ClimbRateFPM
            );

          bool isValidTarget = true;

          int verticalSpeedFpm = 0;

          // A target that differs from the last one needs at least 200 fpm down or 100 fpm up
          // before it is taken. The current target is kept down to 150 or 75, so -160 fpm keeps an
          // existing target but does not adopt a new one.
          if ( targWaypoint != null && !ReferenceEquals( TargetWaypoint, targWaypoint ) )
          {
            if ( vsRate.FPM < 0 )
              verticalSpeedFpm = -200; // MAX_NEW_TARGET_REQUEST_DESCENT_RATE_FPM
            else
              verticalSpeedFpm = 100;  // MIN_NEW_TARGET_REQUEST_CLIMB_RATE_FPM
          }
          else
          {
            if ( vsRate.FPM < 0 )
              verticalSpeedFpm = -150;   // PARTIAL_PANEL_MAX_DESCENT_RATE_FPM 
            else
              verticalSpeedFpm = 75;   // PARTIAL_PANEL_MIN_CLIMB_RATE_FPM   
          }

          // Check the required rate against the minimum; below it the target is dropped.
          if ( vsRate.FPM < 0 )
          {
            isValidTarget = ( vsRate.FPM <= verticalSpeedFpm );
          }
          else
          {
            isValidTarget = ( vsRate.FPM >= verticalSpeedFpm );
          }

          if ( !isValidTarget )
            vsRate = VerticalSpeed.Null;
        }

        // A dropped rate also clears the target and altitude, so VSTAlert sees no target. The
        // first rate after none is logged.
        if ( vsRate.IsNull )
        {
          VerticalSpeedToTargetFPM = null;
          targWaypoint = null;
          targAltitude = Altitude.Null;
        }
        else
        {
          if ( !VerticalSpeedToTargetFPM.HasValue )
            Log.Info( "VST First Calc: {0}, {1}, {2}, {3}", targAltitude, targWaypoint, vsRate, GPS.Instance.Altitude.Value );
          VerticalSpeedToTargetFPM = vsRate.FPM;
        }

        TargetWaypoint = targWaypoint;
        TargetAltitude = targAltitude;

        // _DetermineAlertTrigger must run after the rate and ProfileRate are stored. The
        // target-altitude instrument reads IsTimeToBeginDescent and the alert's target waypoint.
        lorriRo.Alerting.VSTAlert.DescentDistance = distanceToTarget;
        lorriRo.Alerting.VSTAlert.Airport = _lastAirport;
        lorriRo.Alerting.VSTAlert.PatternDistance = Distance.FromNauticalMiles( CurrentState.Settings.VSTDistanceFromAirportNM );
        if ( !ReferenceEquals( TargetWaypoint, lorriRo.Alerting.VSTAlert.TargetWaypoint ) )
          lorriRo.Alerting.VSTAlert.TargetWaypoint = TargetWaypoint;
        lorriRo.Alerting.VSTAlert.VST = VerticalSpeedToTargetFPM.HasValue ? VerticalSpeed.FromFPM( VerticalSpeedToTargetFPM.Value ) : VerticalSpeed.Null;
        lorriRo.Alerting.VSTAlert.PatternAltitude = TargetAltitude;
        lorriRo.Alerting.VSTAlert.IsTimeToBeginDescent = _DetermineAlertTrigger();

      }
      catch ( Exception ex )
      {
        // On failure, fields set before the exception keep their new values, and the current field
        // value is returned.
        Log.ErrorLimited( "CalcVST() - failed with exception: {0}", ex );
      }

      return VerticalSpeedToTargetFPM;
    }

    /// <summary>
    /// Triggers only when the required rate is at least the profile rate and GPS vertical speed is
    /// known. It then triggers if the aircraft moves the wrong way or at under 75% of the required
    /// rate; failing that, it still triggers once the required rate reaches 9/8 of the profile
    /// rate.
    /// </summary>
    private static bool _DetermineAlertTrigger()
    {
      if ( VerticalSpeedToTargetFPM == null )
        return false;

      bool result = false;

      int ivsToTargetFpm = Math.Abs( VerticalSpeedToTargetFPM.Value );

      if ( ivsToTargetFpm >= ProfileRate.FPM )
      {
        if ( CurrentState.Gps.VerticalSpeedFPM == null )
        {
          result = false;
        }
        else if ( ivsToTargetFpm >= ProfileRate.FPM )
        {
          // Is the aircraft's descent rate 75% of the required descent rate, if this is a descent?
          // Or is it a pull up when the aircraft is below an minimum altitude?
          int aircraftVertSpeed = Math.Abs( CurrentState.Gps.VerticalSpeedFPM.Value );
          // Computes x minus x/4 with a shift: 1000 fpm required gives 750.
          int neededFpm = ivsToTargetFpm - ( ivsToTargetFpm >> 2 ); // 75% of required rate...
          // A negative product means the aircraft is climbing while a descent is needed, or the
          // reverse.
          result = ( ( CurrentState.Gps.VerticalSpeedFPM.Value * VerticalSpeedToTargetFPM.Value < 0 )
                    || ( aircraftVertSpeed < neededFpm )
                    );

          if ( !result )
          {
            // Gives 9/8 of the profile rate by shift: 800 gives 900.
            int fiftyPercentOfProfileRate = ( ProfileRate.FPM * 9 ) >> 3;
            if ( ivsToTargetFpm >= fiftyPercentOfProfileRate )
            {
              if ( !_wasAlertTriggeredLastTime )
              {
                Log.Info( "VST Triggered - not fast enough: {0}, {1}, {2}, {3}, Cur={4}", ivsToTargetFpm, ProfileRate.FPM, VerticalSpeedToTargetFPM.Value,
                  fiftyPercentOfProfileRate, GPS.Instance.VerticalSpeedFPM );
              }
              result = true;
            }
            else if ( _wasAlertTriggeredLastTime )
            {
              Log.Info( "VST Triggered - Terminated: {0}, {1}, {2}, {3}, Cur={4}", ivsToTargetFpm, ProfileRate.FPM, VerticalSpeedToTargetFPM.Value,
                 fiftyPercentOfProfileRate, GPS.Instance.VerticalSpeedFPM );
            }
          }
          else if ( !_wasAlertTriggeredLastTime )
          {
            Log.Info( "VST Triggered: {0}, {1}, {2}, Cur={3}", ivsToTargetFpm, ProfileRate.FPM, VerticalSpeedToTargetFPM.Value,
              GPS.Instance.VerticalSpeedFPM );
          }
        }
      }
      _wasAlertTriggeredLastTime = result;
      return result;
    }

    /// <summary>
    /// If the previous waypoint is a takeoff end point and the aircraft is farther from w than that
    /// leg is long, the end point is returned. Otherwise the walk forward returns the first landing
    /// back at the takeoff location, or the first waypoint with a valid target altitude
    /// (pseudo-waypoints skip the GetTargetAltitude check), and null if none.
    /// </summary>
    private static Waypoint FindDescentTarget( Waypoint w )
    {
      if ( w == null )
        return null;

      // We actually do care about before/after, because the next waypoint may not be targetting yet - even if still on runway
      if ( w.PreviousWaypoint != null
          && w.PreviousWaypoint.IsTakeOffEndPoint
          && Utilities.Geo.FindDistance( CurrentState.Aircraft.Location, w.Location, false ) >
          w.DistanceFromPreviousWaypoint )
      {
        return w.PreviousWaypoint;
      }

      while ( w != null )
      {
        if ( w.IsAirportLanding && w.IsTakeOffLocation )
        {
          return w;
        }

        if ( !w.IsPseudoWaypoint )
        {
          Altitude targAlt = w.GetTargetAltitude();
          if ( targAlt.IsValid )
            return w;
        }

        if ( w._TargetAltitudeSet.IsValid )
          return w;

        w = w.NextWaypoint;
      }

      return null;

    }

    //------------
    // Control Interface

    public override string InstrumentName
    {
      get { return "VerticalSpeedToTarget"; }
    }

    public override string LabelText
    {
      get { return "VST (fpm)"; }
    }

    public override bool IsRelevant
    {
      get
      {
        CalcVST();
        return ( VerticalSpeedToTargetFPM != null );
      }
    }
  }
}
