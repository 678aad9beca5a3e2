/*
 * Tracks obstructions ahead along the projected route and keeps a sorted list of reports, each
 * holding severity, distance, ETA, vertical clearance and a clock position relative to course. The
 * nested Updater calls Update before DetermineSeverity. Update walks the route's obstruction query
 * under its lock and filters entries by distance window, height and altitude. It grades each entry
 * first by distance and clearance thresholds, then narrows the grade by lateral offset from the
 * path, and creates or refreshes a report. It then drops reports not refreshed recently, sorts
 * worst first and copies the top report's distance and ETA into the base alert. Severity and
 * display text are read from the results of the last Update.
 */
using System;
using System.Collections.Generic;
using System.Text;

using lorriRo.Database;

using static lorriRo.Utilities;

namespace lorriRo.Alerting
{
  public class ObstructionAlert : Alert
  {
    #region Singleton...

    /// <summary>
    /// Set by the constructor, so it refers to the most recently constructed alert.
    /// </summary>
    public static ObstructionAlert Instance { get; private set; }

    #endregion


    /// <summary>
    /// Adds the popup setting on top of whatever the base class inhibits.
    /// </summary>
    public override bool IsInhibited
    {
      get
      {
        return base.IsInhibited || !CurrentState.Settings.ObstructionAlertPopupsEnabled;
      }
    }

    /// <summary>
    /// Depends only on the popup setting; when true, Update stops before scanning.
    /// </summary>
    public override bool IsDisabled
    {
      get
      {
        return !CurrentState.Settings.ObstructionAlertPopupsEnabled;
      }
    }

    /// <summary>
    /// One per obstruction. Update mutates an existing report in place rather than replacing it,
    /// and LastUpdated drives the staleness sweep.
    /// </summary>
    public class ObstructionReport
    {
      public Obstruction Obstruction;
      public AlertSeverity Severity;
      public Distance Distance;
      public Time ETA;
      public Altitude Clearance;
      public Distance DistanceFromCourse;
      /// <summary>
      /// Update only produces 12, 1 to 3 on one side, and the mirrored 11 to 9 on the other.
      /// </summary>
      public Int32 RelativeCourse_OClock;  // 12 = ahead.  9 = Left, 3 = Right.  Start from 12 and move clock-wise.
      public Time LastUpdated;


      public ObstructionReport( Obstruction obstr )
      {
        Obstruction = obstr;
      }
    }


    #region Persistent Values...

    /// <summary>
    /// After each Update, sorted by severity (highest first) and then by distance (nearest first).
    /// Index 0 supplies the base Distance and ETA.
    /// </summary>
    public List<ObstructionReport> Reports = new List<ObstructionReport>();

    /// <summary>
    /// The first report reaching the highest severity in the latest scan order. Because ties are
    /// not replaced, it can be a different obstruction than Reports[0] after sorting.
    /// </summary>
    public ObstructionReport WorstReport;

    public struct AltitudeRange
    {
      public Altitude Min;
      public Altitude Max;
    }
    /// <summary>
    /// Reset to Ignore at the start of every Update and returned unchanged by OnDetermineSeverity.
    /// </summary>
    private AlertSeverity _worstSeverity;

    private readonly GPS _gps;
    private readonly RouteData.RouteData_CurrentProjection _routeData;

    /// <summary>
    /// A null GPS speed makes the lifted comparison false, so the course counts as invalid.
    /// </summary>
    private bool _currentCourseIsValid;

    /// <summary>
    /// Static, so the report dump after a sort failure is logged once per process, not once per
    /// instance.
    /// </summary>
    private static bool _dumpedSortingLog;

    /// <summary>
    /// Reused buffer for the detailed text, cleared at the start of each build.
    /// </summary>
    private StringBuilder _txt = new StringBuilder();

    #endregion


    public ObstructionAlert( GPS gps, RouteData.RouteData_CurrentProjection routeData )
      : base( null, AlertType.Obstruction )
    {
      Instance = this;

      _gps = gps;
      _routeData = routeData;
    }

    /// <summary>
    /// Appends without checking whether a report for the same obstruction already exists.
    /// </summary>
    public void AddReport( ObstructionReport report )
    {
      Reports.Add( report );
    }


    /// <summary>
    /// Must run before DetermineSeverity, because OnDetermineSeverity only returns the cached
    /// result set here.
    /// </summary>
    public void Update()
    {
      _worstSeverity = AlertSeverity.Ignore;

      // Immediately fail if we don't have Obstructions settings.  This may not have been set up yet...
      if ( ( ObstructionSettings == null ) || IsDisabled )
      {
        // Only WorstReport is cleared here; Reports keeps its entries until a later pass runs the
        // staleness sweep.
        WorstReport = null;
        if ( IsActive )
        {
          OnStale();
        }
        return;
      }

      // Example: 25 knots gives true, 15 knots gives false, and a missing speed gives false.
      _currentCourseIsValid = CurrentState.Gps.Speed?.Knots > 20;

      // Find distance to nearest obstruction.  Remember, the "Reports" is generally only what's "ahead"...
      ObstructionReport worstReport = null;

      Distance coveredDestination = _routeData.DistanceCovered;
      // Returning here leaves Reports and WorstReport from the previous pass, while _worstSeverity
      // is already Ignore, so the alert reads Ignore for this pass.
      if ( coveredDestination.Feet <= 0 )
      {
        Log.Error( "AirspaceFinder.FindAll() - failed.  RouteData.DistanceCovered is Zero!" );
        return;	// No data yet...
      }

      Coordinate startPoint = CurrentState.AviationMap.AirplaneLocation.Location;
      Altitude airplaneAltitude = CurrentState.AviationMap.AirplaneAltitude;
      int? verticalSpeedFtPerMin = CurrentState.Gps.VerticalSpeedFPM;

      // Obstructions whose top is below this altitude are skipped. At 3000 ft with a 1000 ft
      // Inform clearance, only tops at 2000 ft MSL or higher are considered.
      Altitude minMSL = airplaneAltitude - ObstructionSettings.Inform.Clearance;
      Distance minDistance = ObstructionSettings.Inform.CurrentDistance;
      // Route positions at or before this backward padding offset lie behind the airplane.
      // Subtracting it turns a distance from route start into a distance ahead of the plane.
      int nearThresholdUnits = _routeData.BackwardPaddingNormalizedOffset._Units;
      // Converts the Inform distance into route units and adds the padding, with integer division
      // truncating. Example: 8000 ft is 32000 quarter feet; at 100 ft (400 quarter feet) per unit
      // that gives 80 units, and with 10 units of padding the limit is 90.
      IntegerFloats.Scalar10 maxNormalizedAlertDistance = new IntegerFloats.Scalar10()
        {
          _Units = ObstructionSettings.Inform.Distance.QuarterFeet / _routeData.DistancePerUnit.QuarterFeet +
                   nearThresholdUnits
        };

      Time updateTime = Time.ApplicationTime;
      Time timePerNormalizedDistanceUnit = _routeData.TimePerDistanceUnit;
      // A zero unit time means no usable speed, so the route-based ETA below becomes Time.Null.
      bool hasSpeed = timePerNormalizedDistanceUnit.Milliseconds > 0;

      // Each threshold set is refreshed against the current unit size before its width growth is
      // used by _CalculatedAllowDistanceFromPath.
      ObstructionSettings.Inform.UpdateCalculations( _routeData.DistancePerUnit );
      ObstructionSettings.Warning.UpdateCalculations( _routeData.DistancePerUnit );
      ObstructionSettings.Critical.UpdateCalculations( _routeData.DistancePerUnit );

      IntegerFloats.Scalar10 closestNormalizedDistFromPlane = new IntegerFloats.Scalar10()
        {
          _Units = 1024
        };

      // The scan, staleness sweep, sort and copy to the base alert all run inside the obstruction
      // query's lock, so the entry list and Reports are handled as one step.
      Lock.Execute( _routeData.Obstructions.Lock, "ObstrAlert.Update", () =>
        {
          foreach ( KeyValuePair<int, RouteData.ObstructionQuery.Entry> kvp in _routeData.Obstructions.UnfilteredList )
          {
            RouteData.ObstructionQuery.Entry entry = kvp.Value;
            // Keeps entries strictly past the padding offset and no farther than the Inform
            // distance converted above.
            if ( ( entry.NormalizedDistanceFromStart._Units > nearThresholdUnits ) &&
                 ( entry.NormalizedDistanceFromStart._Units <= maxNormalizedAlertDistance._Units ) )
            {
              if ( entry.Obstruction.MSL_Max.Feet >= minMSL.Feet )
              {
                if ( entry.Obstruction.AGL.Feet >= 50 )		// Don't alert on towers less than 50ft.  (Are school bus stops that high?)
                {
                  // Is this known obstruction still getting found???
                  int existingReportIndex = _FindReportIndex( entry.Obstruction );

                  // Check if already 'behind'.  Ignore if so...
                  IntegerFloats.Scalar10 normalizedDistance = new IntegerFloats.Scalar10
                    {
                      _Units = entry.NormalizedDistanceFromStart._Units - nearThresholdUnits
                    };
                  Distance allowDistanceFromPath = ObstructionSettings.Inform.StartWidth;

                  // When closer, we really need to compare apples to apples.  Is it within the rectangle?
                  Distance distance = _routeData.DistancePerUnit * normalizedDistance._Units;
                  Distance distanceFromCourse = Distance.Null;
                  Distance distanceFromCourseWithError = Distance.Null;
                  // Positive when the plane is above the obstruction top. Larger values are safer,
                  // which is why the thresholds reject clearances above their limit.
                  Altitude clearance = airplaneAltitude - entry.Obstruction.MSL_Max;

                  // Do we care about clearance?  Then check...
                  AlertSeverity severity = _DetermineReportSeverity( entry.Obstruction, distance, clearance );

                  // Determine if we can ignore this go befor we try and do relevant position checking...
                  bool remove = severity == AlertSeverity.Ignore;

                  // If it's not known as ignored, we should do a distance check...
                  if ( !remove )
                  {
                    // Lateral offset of the obstruction from the nearest route point, not from the
                    // airplane.
                    distanceFromCourse = Geo.FindDistance( entry.Obstruction.Location, entry.ClosestRoutePoint, false );

                    // Strip out location error...  (If aircraft is not on course, obstruction error probably...)
                    distanceFromCourseWithError = distanceFromCourse - entry.Obstruction.LocationError;
                    // Subtracting the obstruction's location error can go negative; it is clamped
                    // so the corridor comparisons below stay meaningful.
                    if ( distanceFromCourseWithError.Feet < 0 )
                    {
                      distanceFromCourseWithError = Distance.Zero;
                    }

                    // Use actual rectangle display for block size, instead of suggested...  Not perfect, but better...
                    remove = distanceFromCourseWithError > ObstructionSettings.Inform.EndWidth;

                    // Is it with our normalized rectangle (or it will be in a few seconds)?  Gotta change severity if so...
                    if ( !remove )
                    {
                      // The Inform corridor widens with distance ahead, so a far obstruction may
                      // sit farther off course than a near one and still count.
                      allowDistanceFromPath = _CalculatedAllowDistanceFromPath( ObstructionSettings.Inform,
                                                                               normalizedDistance );
                      remove = distanceFromCourseWithError > allowDistanceFromPath;
                    }
                  }

                  // A previously tracked obstruction that now falls outside is removed immediately
                  // rather than waiting for the staleness sweep.
                  if ( remove )
                  {
                    // Have to remove it?
                    if ( existingReportIndex >= 0 )
                    {
                      Reports.RemoveAt( existingReportIndex );
                    }
                  }
                  else
                  {
                    // Reduce Severity when not really ahead...
                    if ( severity > AlertSeverity.Inform )
                    {
                      // Is obstruction close to the current path?
                      allowDistanceFromPath = _CalculatedAllowDistanceFromPath( ObstructionSettings.Warning,
                                                                               normalizedDistance );

                      // Lateral narrowing for grades above Inform: outside the Warning corridor
                      // drops to Inform; otherwise a Warning grade, or a position outside the
                      // Critical corridor, gives Warning. Only a Critical grade inside the
                      // Critical corridor stays Critical.
                      if ( distanceFromCourseWithError > allowDistanceFromPath )
                      {
                        severity = AlertSeverity.Inform;
                      }
                      else
                      {
                        // Is it close to the current path?
                        allowDistanceFromPath = _CalculatedAllowDistanceFromPath( ObstructionSettings.Critical,
                                                                                 normalizedDistance );

                        if ( ( severity == AlertSeverity.Warning ) ||
                             ( distanceFromCourseWithError > allowDistanceFromPath ) )
                        {
                          severity = AlertSeverity.Warning;
                        }
                        else
                        {
                          severity = AlertSeverity.Critical;
                        }
                      }
                    }

                    // Determine Relative Heading o'Clock...
                    //   So course is north (UP) at 12.  If Obstruction is SW — it's 10 o'clock...
                    Int32 relativeCourse_OClock = 12;

                    // A clock position is only computed beyond 40 ft ahead and for a nonzero
                    // offset; otherwise it stays 12. The offset is scaled to 1024 per unit of
                    // distance ahead: 500 ft off course at 1000 ft ahead gives 512.
                    if ( ( distance.Feet > 40 ) && ( distanceFromCourse.Feet > 0 ) )
                    {
                      IntegerFloats.Scalar10 relativeOffset = new IntegerFloats.Scalar10()
                        {
                          _Units = distanceFromCourse.Feet * 1024 / distance.Feet
                        };	// relative percentage broken down to 1024...
                      // Ratios up to 256 stay at 12. Above that, the hour is 1; above 860 it is 2;
                      // above 2816 it is 3.
                      if ( relativeOffset._Units > 256 )
                      {
                        relativeCourse_OClock = 1;

                        if ( relativeOffset._Units > 544 )
                        {
                          if ( relativeOffset._Units > 860 )
                          {
                            if ( relativeOffset._Units > 2816 )
                            {
                              relativeCourse_OClock = 3;
                            }
                            else
                            {
                              relativeCourse_OClock = 2;
                            }
                          }

                          // For ratios above 544, an obstruction at or beyond the Warning start
                          // width drops to Inform. Inside it, a Critical grade outside the
                          // Critical start width drops to Warning.
                          if ( distanceFromCourseWithError < ObstructionSettings.Warning.StartWidth )
                          {
                            if ( ( distanceFromCourseWithError > ObstructionSettings.Critical.StartWidth ) &&
                                 ( severity >= AlertSeverity.Critical ) )
                            {
                              severity = AlertSeverity.Warning;
                            }
                          }
                          else
                          {
                            severity = AlertSeverity.Inform;
                          }
                        }
                        else if ( distanceFromCourseWithError > ObstructionSettings.Warning.StartWidth )
                        {
                          // For ratios from 257 to 544, being beyond the Warning start width
                          // reduces Warning or Critical to Inform and leaves Inform unchanged.
                          severity = ( severity >= AlertSeverity.Warning ) ? AlertSeverity.Inform : severity;
                        }
                        else if ( ( severity == AlertSeverity.Critical ) &&
                                  ( distanceFromCourseWithError > ObstructionSettings.Critical.StartWidth ) )
                        {
                          severity = AlertSeverity.Warning;
                        }

                        // When the bearing from the plane to the obstruction minus the aircraft
                        // course has negative degrees, the hour is mirrored: 1 becomes 11, 2
                        // becomes 10, 3 becomes 9.
                        if ( ( Geo.FindCourse( startPoint, entry.Obstruction.Location ) - CurrentState.Aircraft.Course )
                             .Degrees < 0 )
                        {
                          // mirror the O'Clock...
                          relativeCourse_OClock = 12 - relativeCourse_OClock;
                        }
                      }
                    }

                    // Estimated time of arrival...
                    Time eta = hasSpeed
                                ? Time.FromMilliseconds( normalizedDistance._Units *
                                                        timePerNormalizedDistanceUnit.Milliseconds )
                                : Time.Null;
                    // Off-center obstructions get a straight-line distance from the plane instead
                    // of the along-route distance, and a speed-based ETA when one was available.
                    if ( relativeCourse_OClock != 12 )
                    {
                      // Get the Real distance on the 12 o'clock...
                      distance = Geo.FindDistance( startPoint, entry.Obstruction.Location, false );

                      if ( eta.IsValid )
                      {
                        // Better calc.  Knots * 1728 / 1024 feet per sec should be close enough...
                        Speed knots = CurrentState.Aircraft.Speed;
                        // Example: at 120 knots the divisor is 207360; for 6000 ft, 1024 × 6000 /
                        // 207360 truncates to 29 seconds.
                        int divisor = knots.Knots * 1728;
                        // Zero or negative speed keeps the route-based ETA, avoiding a division by
                        // zero.
                        if ( divisor > 0 )
                        {
                          eta = Time.FromSeconds( ( 1024 * distance.Feet ) / divisor );
                        }
                      }
                    }

                    // Reusing the existing object keeps its position in Reports; only new
                    // obstructions are appended.
                    ObstructionReport report = existingReportIndex >= 0
                                                ? Reports[existingReportIndex]
                                                : new ObstructionReport( entry.Obstruction );
                    report.Severity = severity;
                    report.Distance = distance;
                    report.Clearance = clearance;
                    report.DistanceFromCourse = distanceFromCourse;
                    report.RelativeCourse_OClock = relativeCourse_OClock;
                    report.LastUpdated = updateTime;
                    report.ETA = eta;

                    // Is it new?
                    if ( existingReportIndex < 0 )
                    {
                      Reports.Add( report );
                    }

                    if ( normalizedDistance._Units < closestNormalizedDistFromPlane._Units )
                    {
                      closestNormalizedDistFromPlane = normalizedDistance;
                    }

                    // Consider it as a possible top overall alert...
                    if ( ( worstReport == null ) || ( report.Severity > worstReport.Severity ) )
                    {
                      worstReport = report;
                    }
                  }
                }
              }
            }
          }


          // Check for stale ones...
          Time consideredStaleTime = Time.FromMilliseconds( updateTime.Milliseconds - 500 );
          // Iterates backwards so RemoveAt does not skip elements. Anything not refreshed within
          // 500 ms is dropped, which means a report missed in this pass but refreshed in a recent
          // earlier one survives.
          for ( int i = Reports.Count - 1; i >= 0; i-- )
          {
            if ( Reports[i].LastUpdated.Milliseconds < consideredStaleTime.Milliseconds )
            {
              Reports.RemoveAt( i );
            }
          }


          // Save Reults...
          WorstReport = worstReport;
          // Cached for OnDetermineSeverity; a pass with no surviving candidates yields Ignore.
          _worstSeverity = ( WorstReport != null ) ? WorstReport.Severity : AlertSeverity.Ignore;

          // A sort failure is logged instead of propagated, and the reports are dumped once so the
          // faulty ordering can be inspected.
          try
          {
            Reports.Sort( _CompareObstructionAlert );
          }
          catch ( Exception err )
          {
            Log.ErrorLimited( "ObstructionAlert.Update() - exception on Sorting Reports: {0}, {1}",
                             Reports.Count, err );

            if ( !_dumpedSortingLog )
            {
              _dumpedSortingLog = true;

              foreach ( ObstructionReport rep in Reports )
              {
                Log.Warn( "   - ObstrRep: Sev={0}, Dist={1}, Time={2}, Clrnce={3}, Oclk={4}",
                         rep.Severity, rep.Distance, rep.LastUpdated, rep.Clearance, rep.RelativeCourse_OClock );
              }
            }
          }

          // For simplicity, copy info from primary alert to base alert...
          ObstructionReport topReport = Reports.Count > 0 ? Reports[0] : null;

          // Taken from the sorted head, which has the worst severity and is nearest among equals,
          // but may be a different obstruction than WorstReport.
          Distance = topReport != null ? topReport.Distance : Distance.Null;
          ETA = topReport != null ? topReport.ETA : Time.Null;
        }, 300 );
    } // Update()										//////

    /// <summary>
    /// Corridor half-width at a given distance ahead, computed in quarter feet. Example: a 500 ft
    /// start width growing 10 ft per unit, at 20 units, gives 700 ft.
    /// </summary>
    private Distance _CalculatedAllowDistanceFromPath( AlertSettings.ObstructionSettings.ObstructionSubSettings subSettings,
                                                       IntegerFloats.Scalar10 normalizedDistance )
    {
      Distance allowDistanceFromPath = subSettings.StartWidth;

      allowDistanceFromPath._QuarterFeet += subSettings.CurrentWidthIncreasePerNormalizedUnit.QuarterFeet *
                                            normalizedDistance._Units;
      return allowDistanceFromPath;
    }

    /// <summary>
    /// Null entries sort last, higher severity sorts first, and equal severities order by nearer
    /// distance.
    /// </summary>
    private int _CompareObstructionAlert( ObstructionReport first, ObstructionReport second )
    {
      if ( first == null )
      {
        return 1;
      }
      if ( second == null )
      {
        return -1;
      }

      // If severities are equal - lowest distance first...
      if ( first.Severity == second.Severity )
      {
        return first.Distance.QuarterFeet.CompareTo( second.Distance.QuarterFeet );
      }

      // Higher severity first...
      if ( first.Severity > second.Severity )
      {
        return -1;
      }

      return 1;
    }

    /// <summary>
    /// Linear search by IsEqualTo that returns the first match, or -1 when the obstruction is
    /// untracked.
    /// </summary>
    private Int32 _FindReportIndex( Obstruction obstr )
    {
      for ( Int32 i = 0; i < Reports.Count; i++ )
      {
        ObstructionReport rep = Reports[i];

        if ( obstr.IsEqualTo( rep.Obstruction ) )
        {
          return i;
        }
      }

      return -1;
    }

    /// <summary>
    /// Levels are checked from Inform down, and any measure beyond a level's limit stops at the
    /// level above it. Example: distance within the Critical limit but clearance only within the
    /// Warning limit gives Warning.
    /// </summary>
    private AlertSeverity _DetermineReportSeverity( Obstruction obstr, Distance distance, Altitude clearance )
    {
      // Above necessary minimums...
      if ( ( distance > ObstructionSettings.Inform.CurrentDistance ) ||
           ( clearance > ObstructionSettings.Inform.Clearance ) )
      {
        return AlertSeverity.Ignore;
      }
      if ( ( distance > ObstructionSettings.Warning.CurrentDistance ) ||
           ( clearance > ObstructionSettings.Warning.Clearance ) )
      {
        return AlertSeverity.Inform;
      }
      if ( ( distance > ObstructionSettings.Critical.CurrentDistance ) ||
           ( clearance > ObstructionSettings.Critical.Clearance ) )
      {
        return AlertSeverity.Warning;
      }
      return AlertSeverity.Critical;
    }

    /// <summary>
    /// Valid only after Update has run in the same cycle.
    /// </summary>
    protected override AlertSeverity OnDetermineSeverity( ref int priorityBoost )
    {
      return _worstSeverity;
    }

    public override string GetHeaderText()
    {
      // The placeholder is shown when no candidate survived the last Update or when settings were
      // unavailable.
      return ( WorstReport == null ) ? "<NO OBSTRUCTIONS>" : _GetHeaderText( WorstReport );
    }

    private String _GetHeaderText( ObstructionReport report )
    {
      string etaSummary = _FindDistanceAndETA( report.Distance, report.ETA );

      // Produces the type name, the height AGL in parentheses, the clock hour, and the
      // distance/ETA summary, separated by commas.
      return report.Obstruction.Type.DisplayName + "(" + report.Obstruction.AGL.Feet + "), " +
             report.RelativeCourse_OClock +
             " o'clock, " + etaSummary;
    }

    private string _FindRelativeBearing( Angle course )
    {
      // A clock hour needs a meaningful track, so below 20 knots or with no GPS speed a compass
      // direction is used instead.
      return ( CurrentState.Gps.Speed.HasValue && ( CurrentState.Gps.Speed.Value.Knots > 20 ) )
                  ? course.ToClockHour()
                  : Geo.DegreesToCompass( course.Degrees360 );
    }

    protected override String _GetDetailedText()
    {
      _txt.Length = 0;

      // The count line only appears when more than one report exists; each report then follows in
      // sorted order.
      if ( Reports.Count > 1 )
      {
        _txt.AppendLine( "Obstructions Found Ahead: " + Reports.Count );
        _txt.AppendLine();
      }

      // Organize the items...
      int count = 1;
      foreach ( ObstructionReport report in Reports )
      {
        _AddReportText( count, report );
        _txt.AppendLine();
        ++count;
      }

      return _txt.ToString();
    }

    private void _AddReportText( int number,
                                 ObstructionReport report )
    {
      // Header...
      _txt.AppendLine( _GetHeaderText( report ) );

      // Body...
      Altitude clearance = CurrentState.Aircraft.Altitude - report.Obstruction.MSL_Max;

      // This clearance is recomputed from the current aircraft altitude at display time, so it can
      // differ from report.Clearance, which was computed from the map altitude during Update.
      _txt.AppendLine( "   Status = " + report.Severity + " [V.Clearance " + clearance + "]" );
      _txt.AppendLine( "   Elevation = " + report.Obstruction.MSL_Max.Feet + " MSL (" + report.Obstruction.AGL.Feet +
                       " AGL)" );
      _txt.AppendLine( "   Lighting = " + report.Obstruction.Lighting.DisplayName );
      _txt.AppendLine( "   Markings = " + report.Obstruction.Marking.DisplayName );
    }


    #region Updater...

    /// <summary>
    /// Owns the single alert; the alert's constructor, not this class, sets
    /// ObstructionAlert.Instance.
    /// </summary>
    public class Updater : AlertUpdater
    {
      public readonly ObstructionAlert AlertInstance;

      public Updater( GPS gps, RouteData.RouteData_CurrentProjection routeData )
        : base( AlertType.Obstruction )
      {
        AlertInstance = new ObstructionAlert( gps, routeData );
      }

      /// <summary>
      /// The single instance is managed in UpdateActiveAlerts, so reaching either generic hook is
      /// treated as an error.
      /// </summary>
      protected override Alert CreateNewAlert( Object activeAlertItem, Object context )
      {
        throw new Exception( "ObstructionAlert.Updater.CreateNewAlert() - should never be called: " +
                             ( ( activeAlertItem != null ) ? activeAlertItem.ToString() : null ) );
      }

      protected override void UpdateAlert( Alert baseAlert, IEquivalence alertItem, Object context )
      {
        throw new Exception( "ObstructionAlert.Updater.UpdateAlert() - should never be called: " +
                             ( ( baseAlert != null ) ? baseAlert.ToString() : null ) );
      }

      /// <summary>
      /// Order matters: Update computes the worst severity that DetermineSeverity then reads. This
      /// method does not remove the alert when severity drops to Ignore; Update calls OnStale when
      /// settings are missing or popups are disabled.
      /// </summary>
      protected override void UpdateActiveAlerts()
      {
        AlertInstance.Update();

        AlertInstance.DetermineSeverity();

        if ( AlertInstance.Severity > AlertSeverity.Ignore )
        {
          // Prevents adding the same instance again on each pass while it stays active.
          if ( !HasActiveAlerts )
          {
            AddActiveAlert( AlertInstance );
          }

          AlertInstance.OnActive( ActivationDelay );
        }
      }
    }

    #endregion
  }
}
