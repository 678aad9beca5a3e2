#region Using directives

using System;
using System.Drawing;

using static lorriRo.ArincDB;


#endregion

namespace lorriRo.MapControls
{
  /// <summary>
  /// Shows the target altitude from the flight plan, or "FINAL" or "---", and offers a popup to
  /// snap the target to the current altitude. The cached result and text are static, so every
  /// instance shows the same value.
  /// </summary>
  public class TargetAltitudeInstrument : InstrumentControl
  {
    // Cache
    static private Waypoint s_sourceWP = null;
    static private string    s_Text    = "---";

    private Time     _earliestTimeToRefreshText;
    private string   _lastText;

    /// <summary>
    /// Only the text is held back between refreshes. subText is left as the caller passed it.
    /// </summary>
    public override void GetInstrumentText( ref string text, ref string subText )
    {
      // Do not refresh more than every 2 seconds so that text doesn't flicker.
      if ( Time.ApplicationTime < _earliestTimeToRefreshText )
      {
        text = _lastText;
        return;
      }
      // The deadline is set before recalculating, so a failing calculation is still retried at
      // most every 2 seconds.
      _earliestTimeToRefreshText = Time.ApplicationTime + Time.FromSeconds( 2 );

      // Get new text
      _GetInstrumentText( ref text, ref subText );
      _lastText = text;
    }

    static private Altitude? s_targetAltitude;
    static private Time      s_timeToUpdateTargetAltitude;
    static private bool      s_isVfrTargetGroundLevel;
    /// <summary> Get the target altitude most recently calculated.
    /// This return value may be up to 2000 milliseconds behind
    /// the time passed in. This is done for performance reasons. </summary>
    static public Altitude? GetTargetAltitude()
    {
      // The first call always recalculates, because the deadline starts at its default value.
      if ( Time.ApplicationTime > s_timeToUpdateTargetAltitude )
      {
        s_timeToUpdateTargetAltitude = Time.ApplicationTime + Time.FromMilliseconds( 2000 );
        s_targetAltitude             = _UpdateTargetAltitude();
      }
      return s_targetAltitude;
    }

    /// <summary>
    /// Chooses whether the target is the current waypoint's expected altitude or the previous leg's
    /// target. It returns null and sets s_Text to "FINAL" or "---" when near the ground or on a
    /// procedural runway, and it also sets s_sourceWP, which OnClick later uses.
    /// </summary>
    static private Altitude? _UpdateTargetAltitude()
    {
      try
      {
        const int minimumDistanceToWaypointFeet = 1500;
        Altitude altitude = Altitude.Null;

        FlightPlan flightPlan = CurrentState.FlightPlan;
        if ( flightPlan == null )
          return _CalculateAltitudeError();
        if (flightPlan.Route.AreAllAltitudesNull() )
          return _CalculateAltitudeError();
        Waypoint targWaypoint    = flightPlan.CurrentTargetWaypoint;

        if ( targWaypoint == null || targWaypoint.PreviousWaypoint == null ) return _CalculateAltitudeError();

        Distance distanceToWaypoint = Utilities.Geo.FindDistance( targWaypoint.Location, CurrentState.Aircraft.Location, false );

        bool hasClimbedToTargetAltitude = false;

        if ( targWaypoint.PreviousWaypoint.RouteSegments != null )
        {
          // Only the last route segment of the previous waypoint is measured. The aircraft counts
          // as on the final leg once it is closer to the target than that length plus 1500 ft.
          Distance segmentLength = targWaypoint.PreviousWaypoint.RouteSegments[ targWaypoint.PreviousWaypoint.RouteSegments.Length - 1 ].Length;
          segmentLength.Feet              += minimumDistanceToWaypointFeet; // Give some buffer distance...
          hasClimbedToTargetAltitude       = distanceToWaypoint < segmentLength;

          // Add support for mid-point spoken procedures (OTR ones)
          if ( !hasClimbedToTargetAltitude
               && targWaypoint.ProcedureOwner?.PlateType == lorriRo.Charts.Type.Approach
               && targWaypoint.ProcedureElement != null
               && targWaypoint.IsTargetAltitudeSpecifiedByPathElement
               && ReferenceEquals( targWaypoint.PreviousWaypoint.ProcedureOwner, targWaypoint.ProcedureOwner ) )
          {
            hasClimbedToTargetAltitude = true;
          }
        }

        // There is an issue with the VST alert not canceling after completing a descent.
        // This could happen for two reasons. #1) VST alert thinks we should still descent, or #2) the target altitude has been completed.
        if ( hasClimbedToTargetAltitude 
          || ( (lorriRo.Alerting.VSTAlert.IsTimeToBeginDescent && ReferenceEquals( lorriRo.Alerting.VSTAlert.TargetWaypoint,  targWaypoint ) )
            || targWaypoint.PreviousWaypoint.IsInFlightOrigin
            || targWaypoint.Index == 2 ) // FlightPhaseManager.PeriodAfterTakeOffWhenAltitudeAssignedIsCleanedUp - subtract one, because the index starts at 1 and not zero - subtract an additional one because we are looking at the 'previous waypoint's index.
            )
        {
          // The target waypoint itself supplies the altitude. This also happens while the VST
          // alert is calling for descent toward this waypoint, so that the alert and this readout
          // agree.
          s_sourceWP = targWaypoint;
          altitude = s_sourceWP.ExpectedAltitude;
        }
        else
        {
          s_sourceWP = targWaypoint.PreviousRealWaypoint;
          altitude   = targWaypoint.PreviousWaypoint.GetTargetAltitude();
        }
        if ( !altitude.IsValid )
          return _CalculateAltitudeError();

        // Despite its name, this holds the target's height above the waypoint's ground. For
        // example, a target of 1,200 ft over ground at 1,000 ft gives 200, which is within the 250
        // ft limit for "SURFACE".
        Altitude groundElevation = altitude - targWaypoint.GroundElevation;
        s_isVfrTargetGroundLevel = targWaypoint.IsAirportLanding && !targWaypoint.IsProceduralRunway;
        
        if ( s_isVfrTargetGroundLevel )
        {
          if ( groundElevation.Feet > 250 )
            s_isVfrTargetGroundLevel = false;
        }

        Altitude aircraftAgl = CurrentState.Aircraft.AGL;
        // Applies only below 500 ft AGL when the target is less than 600 ft above the ground under
        // the aircraft. In that case no number is shown.
        if ( aircraftAgl.IsValid && aircraftAgl.Feet < 500 )
        {
          // If the altitude specified by the charted procedure is LESS than about ~500 feet above the aircraft's current AGL ELSE the charted procedure update shouldn't apply.
          Altitude aircraftMsl = CurrentState.Aircraft.Altitude - aircraftAgl;
          if ( altitude.Feet < aircraftMsl.Feet + 600 )
          {
            // Only update the altitude to be the runway if the charted procedure is close to the ground.

            var groundEle = targWaypoint.GroundElevation;
            // We can eliminate null return since when AGL is valid then GroundEle should also be valid.
            if ( groundEle.IsValid && groundElevation.Feet < 500 )
            {
              if ( targWaypoint.IsAirportLanding || targWaypoint.IsProceduralRunway )
              {
                s_Text = "FINAL";
              }
              else
              {
                s_Text = "---";
              }

              // A target 50 ft or less above ground elevation is labelled SURFACE even when it is
              // not a VFR landing.
              if ( groundElevation.Feet <= 50 && !s_isVfrTargetGroundLevel )
              {
                s_isVfrTargetGroundLevel = true;
              }
            }

            s_sourceWP = null;
            return null;
          }
        }

        if ( targWaypoint.IsProceduralRunway )
        {
          s_sourceWP = null;
          s_Text     = "FINAL";
          return null;
        }

        // Thousands are grouped, so 12500 is displayed as "12,500".
        s_Text = altitude.Feet.ToString( "#,##0" );
        return altitude;
      }
      catch ( Exception ex )
      {
        Log.WarnLimited( "TargetAlt.GetText() - failed: {0}, {1}", s_Text, ex );
      }

      // Is target altitude relevant?
      if ( s_sourceWP == null )
        s_Text = "---";
      return null;
    }

    /// <summary>
    /// Clears all cached state, so the label falls back to "Target Alt" and the text to "---".
    /// </summary>
    static private Altitude? _CalculateAltitudeError()
    {
      // This is a Failure
      s_sourceWP = null;
      s_isVfrTargetGroundLevel = false;
      s_Text = "---";
      return null;
    }

    private void _GetInstrumentText( ref string text, ref string subText )
    {
      // Refresh internal state
      GetTargetAltitude();
      text = s_Text;
    }

    //------------
    // Control Interface

    public override string InstrumentName
    {
      get { return "Target Altitude"; }
    }

    public override string LabelText
    {
      get
      {
        if ( !s_isVfrTargetGroundLevel )
          return "Target Alt";

        return "SURFACE";
      }
    }

    public override bool IsRelevant
    {
      // TargetAlt is ALWAYS relevant.  When flight plan has not been defined, the value will be empty.
      get { return true; }
    }

    static public bool HasTargetAltitude
    {
      get
      {
        FlightPlan flightPlan = CurrentState.FlightPlan;
        if ( flightPlan == null )
          return false;

        if ( flightPlan.Route.Count == 0 )
          return false;

        // Do not allow a target altitude when the altitudes are not available.
        if (flightPlan.Route.AreAllAltitudesNull() )
          return false;

        Waypoint targWaypoint = flightPlan.CurrentTargetWaypoint;
        if ( targWaypoint == null || targWaypoint.PreviousWaypoint == null )
          return false;

        // Nothing is really wrong - we just don't want an override menu...
        return true;
      }
    }

    public override void OnClick( string reason, MapControl mapControl, int x, int y )
    {
      base.OnClick( reason, mapControl, x, y );

      // Falls back from the source waypoint to the current target and then to the first waypoint,
      // so the menu can still open before any target is computed.
      var targWaypoint = s_sourceWP 
        ?? CurrentState.FlightPlan?.CurrentTargetWaypoint 
        ?? CurrentState.FlightPlan?.Route.FirstWaypoint;

      if ( targWaypoint == null )
        return;

      // Don't allow adjusting if the plane doesn't have a valid altitude.
      if ( !CurrentState.Aircraft.Altitude.IsValid )
        return;

      // Don't allow adjusting if the plane is on the ground.
      if ( !FlightPhaseManager.Instance.IsInFlight )
        return;

      var menu = new PopupMenu( "Target Altitude Options", Coordinate.Null, new Point( x, y ), null );
      menu.AddItem( "Snap To Current Altitude", null, _SnapToCurrentAltitude );
      menu.HighlightLastItem();
      menu.AddItem( "Altitude Planning", null, _GoAltitudePlanning );
      menu.Show();
    }

    private void _SnapToCurrentAltitude( Coordinate coord, Point mouseLoc, object tag )
    {
      // The FlightPlan is dereferenced without a null check here, unlike in OnClick.
      Waypoint targWaypoint = s_sourceWP
        ?? CurrentState.FlightPlan.CurrentTargetWaypoint
        ?? CurrentState.FlightPlan.Route.FirstWaypoint;

      // When no waypoint has an altitude, the first waypoint is used so that the snap seeds the
      // route.
      if (CurrentState.FlightPlan.Route.AreAllAltitudesNull() )
        targWaypoint = CurrentState.FlightPlan.Route.FirstWaypoint;

      if ( targWaypoint == null )
        return;

      targWaypoint.TargetAltitude = CurrentState.Aircraft.Altitude_Displayed;
      
      // Make sure previous real waypoint is updated.
      if ( targWaypoint.PreviousRealWaypoint != null )
        targWaypoint.PreviousRealWaypoint.TargetAltitude = CurrentState.Aircraft.Altitude_Displayed;

      targWaypoint.Route.UpdateRouteData( true ); // This has to be called after modifying TargetAltitude.

      targWaypoint.Route.Plan.RaiseChangedEvent( new FlightPlan.ChangeEvent( FlightPlan.ChangeEventType.Edited, targWaypoint ) ); // We want to force the 'modified' database value to be set.

      // Force recalculation
      _earliestTimeToRefreshText = Time.Zero;
    }

    private void _GoAltitudePlanning( Coordinate coord, Point mouseLoc, object tag )
    {
      Platform.Instance.ExecuteOnNextTick( () =>
      {
        if ( CurrentState.FlightPlan.CurrentTargetWaypoint != null )
          UI.Instance.SetAltitudesOnMap( false, CurrentState.FlightPlan.CurrentTargetWaypoint );
        else
          UI.Instance.ShowVerticalFlightPlanForm( false );
      } );
    }
  }
}
