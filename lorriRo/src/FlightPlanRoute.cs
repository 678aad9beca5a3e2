/*
 * Handles the altitude side of a flight plan and the plates and procedures attached to it. For
 * altitudes, DetermineIfWaypointIsNE finds whether the magnetic course leaving a waypoint lies in
 * the 0–179° half. The GetLowestFRAltitudeFt overloads turn a minimum altitude into the next step
 * on a north-east or south-west altitude ladder. EnsureReasonableAltitude walks the route leg by
 * leg, between take-off locations and the last waypoint, and raises leg start altitudes above
 * terrain and procedure minimums. RemoveVerticalZigZags then evens out airport altitudes against
 * adjacent airways. The rest keeps the pinned plate list (_pinnedPlates, sorted on demand and
 * serialized through PlatesData) and a per-plate LoadedProcInfo map. Both are checked against the
 * waypoints currently in Route.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace lorriRo
{
    #region Flight Plan definition
    /// <summary>
    /// Container for all flight plan information
    /// </summary>
    public partial class FlightPlan
    {
      /// <summary>
      /// True if the plan has more than two waypoints and the current target is not the final one.
      /// </summary>
      public bool IsNextWaypointNonFinal()
      {
          // Needs at least three waypoints and a current target. The last-index value is taken
          // from CurrentState.FlightPlan's route count, so for the active plan the target is
          // compared against this route's final entry.
          return Route.Count > 2 && CurrentTargetWaypoint != null && CurrentTargetWaypoint != Route[CurrentState.FlightPlan.Route.Count - 1];
      }

      /// <summary>
      /// Unpins and unloads other loaded plates of the same type at the same airport.
      /// </summary>
      /// <param name="plate"></param>
      public void ClearCompetingProceduresForAirport(Charts.FileSet plate)
      {
          // Walks backward because SetPlatePinning(false, ...) removes entries from _pinnedPlates;
          // a forward index would skip the entry that slides into the removed slot. Only plates of
          // the same chart type at the same airport that are actually loaded in this plan are
          // dropped, and the plate passed in is kept.
          for (int i = _pinnedPlates.Count - 1; i >= 0; --i)
          {
              Charts.FileSet pinned = _pinnedPlates[i];
              if (!(pinned == plate) && pinned.ChartType == plate.ChartType && pinned.AirportCode == plate.AirportCode && pinned.IsProcedureLoaded(this))
              {
                  // The recorded LoadedProcInfo goes first, then the pin, without hiding the chart
                  // on screen and without moving the plate to the front.
                  RemoveProcedure(pinned);
                  SetPlatePinning(false, pinned, false, false);
              }
          }
      }

    	#region Procedure Loading
      /// <summary>
      /// Determines if the magnetic course leaving the waypoint is north-easterly (0-179 degrees).
      /// </summary>
      /// <param name="wp"></param>
      /// <param name="isApproach"></param>
      /// <param name="isNE"></param>
      /// <returns></returns>
      public static bool DetermineIfWaypointIsNE(Waypoint wp, out bool isApproach, out bool isNE)
      {
          FlightPlan plan = wp.Route.Plan;
          Waypoint wpNext = wp.NextRealWaypoint;

          isNE = true; // setting the default
          isApproach = false;

          // For the last waypoint, or one with no next real waypoint, the default isNE = true is
          // returned before wp.IsNE is written, so the cached flag on such a waypoint keeps its
          // earlier value.
          if (wp == plan.Route.LastWaypoint || wpNext == null)
          {
              return true;
          }

          // The course counts as an approach when the next real waypoint is owned by a loaded
          // approach procedure. The caller uses this to pick a 1000 ft ladder step instead of 2000
          // ft.
          isApproach = wpNext.ProcedureOwner != null && wpNext.ProcedureOwner.PlateType == Charts.Type.Approach;

          // A waypoint is near a take-off or landing if it is a take-off location itself, if its
          // next waypoint is one, or if it carries a non-zero altitude change flagged as part of
          // take-off or landing. Only in that case may the reference waypoint move away from the
          // immediate next one.
          bool isAfterTakeOff = wp.IsTakeOffLocation || ((wp.AltitudeChange != null && (wp.AltitudeChange.ChangeInAltitude.Feet != 0 && wp.AltitudeChange.IsPartOfTakeOffOrLanding)) || wpNext.IsTakeOffLocation);
          bool isAfterStart = true;

          // Approaches are never shifted, so their bearing always comes from the leg into the next
          // real waypoint.
          if (!isApproach && isAfterTakeOff)
          {
              //
              // Get next waypoint, while skipping past any waypoints with procedural altitudes that don't affect the FR altitude (which is all procedures)
              //
              if (wp.IsTakeOffLocation || (!wpNext.IsTakeOffLocation && (wp.AltitudeChange != null && wp.AltitudeChange.IsAscent)))
              {
                  // Climbing side. Skips forward over waypoints that are still climbing as part of
                  // the take-off, so the bearing used is that of the first leg after the climb.
                  // The skip stops at a take-off location, at the end of the route, or at a
                  // waypoint with no altitude change.
                  while (!wpNext.IsTakeOffLocation && wpNext.NextWaypoint != null && wpNext.AltitudeChange != null &&
                      wpNext.AltitudeChange.ChangeInAltitude.Feet > 0 && wpNext.AltitudeChange.IsPartOfTakeOffOrLanding)
                  {
                      wpNext = wpNext.NextWaypoint;
                  }
              }
              else
              {
                  // Descending side. isAfterStart = false records that the search went backward,
                  // so the duplicate-name step below also moves backward.
                  isAfterStart = false;
                  wpNext = wp; // initializing so we can look backward

                  // Steps back over waypoints descending toward the landing, so the bearing is
                  // that of the leg before the descent began.
                  while (!wpNext.IsTakeOffLocation && wpNext.PreviousWaypoint != null && wpNext.AltitudeChange != null &&
                      (wpNext.AltitudeChange.ChangeInAltitude.Feet < 0 && wpNext.AltitudeChange.IsPartOfTakeOffOrLanding))
                  {
                      wpNext = wpNext.PreviousWaypoint;
                  }
              }
          }

          // Two consecutive entries with the same short name, such as a fix repeated at a
          // procedure join, have a zero or meaningless leg between them. The reference moves one
          // more real waypoint in the search direction.
          Waypoint wpPrev = wpNext.PreviousWaypoint;
          if (wpPrev != null &&
              wpNext.ObjectShortName == wpPrev.ObjectShortName)
          {
              wpNext = isAfterStart ? wpNext.NextRealWaypoint : wpNext.PreviousRealWaypoint;
          }

          // Checked again because the skipping above can run off the end of the route and leave
          // wpNext null, or stop at the first waypoint, which has no bearing.
          if (wp == plan.Route.LastWaypoint || wpNext == null || wpNext.BearingFromPreviousWaypoint == null)
          {
              return true;
          }
          //
          // At a high level, we're trying to get the bearing adjusted for ground magentic variation
          //
          Angle variation = Utilities.Geo.Variation(wpNext.Location);
          // BearingFromPreviousWaypoint has a value here, as checked above.
          Angle bearing = wpNext.BearingFromPreviousWaypoint.Value;
          // Subtracts the local magnetic variation at the reference waypoint from the true bearing
          // to get a magnetic course. For example, a bearing of 100° with a variation of 5° gives
          // 95°, which is north-easterly.
          bearing._BaseUnits -= variation._BaseUnits;
          bearing.Normalize();
          isNE = bearing.Degrees360 < 180;
          // Caches the result on the waypoint. The two-argument GetLowestFRAltitudeFt overload
          // reads this cached flag instead of recomputing it.
          wp.IsNE = isNE;
          return isNE;
      }

      /// <summary>
      /// Returns the minimum altitude (for which to begin ascending or descending) that is used
      /// for Flight Restriction checks.
      /// </summary>
      /// <param name="minAltFt"></param>
      /// <param name="wp"></param>
      /// <param name="isNE"></param>
      /// <returns></returns>
      public static int GetLowestFRAltitudeFt(int minAltFt, Waypoint wp, out bool isNE)
      {
          // Reads the route's plan but does not use it further. All the work is done by
          // DetermineIfWaypointIsNE and the four-argument overload.
          FlightPlan plan = wp.Route.Plan;

          bool isApproach;
          // DetermineIfWaypointIsNE returns isNE itself, so a south-westerly course is rounded
          // to the south-westerly flight-rule altitude ladder.
          if (!DetermineIfWaypointIsNE(wp, out isApproach, out isNE))
          {
              return GetLowestFRAltitudeFt(minAltFt, wp, isApproach, false);
          }
          return GetLowestFRAltitudeFt(minAltFt, wp, isApproach, isNE);
      }

      public static int GetLowestFRAltitudeFt(int minAltFt, Waypoint wp)
      {
          // Unlike the out-isNE overload, this one does not recompute the course. It relies on
          // wp.IsNE having been set by an earlier DetermineIfWaypointIsNE call, and otherwise uses
          // whatever value the waypoint holds.
          FlightPlan plan = wp.Route.Plan;
          Waypoint wpNext = wp.NextRealWaypoint;

          // With no leg after the waypoint there is no course to fit, so the minimum altitude is
          // returned unchanged instead of being raised to a ladder step.
          if (wp == plan.Route.LastWaypoint || wpNext == null)
          {
              return minAltFt;
          }

          bool isApproach =  wpNext.ProcedureOwner != null && wpNext.ProcedureOwner.PlateType == Charts.Type.Approach;

          return GetLowestFRAltitudeFt(minAltFt, wp, isApproach, wp.IsNE);
      }

      public static int GetLowestFRAltitudeFt(int minAltFt, Waypoint wp, bool isApproach, bool isNE)
      {
          // Despite its name, this value is the ladder increment: 1000 ft steps when descending
          // into an approach, and 2000 ft otherwise. The IFR/VFR choice comes from the plan owning
          // the waypoint.
          int isNEFt = isApproach ? 1000 : 2000;

          return _GetLowestFRAltitudeFt(minAltFt, isNE, !wp.Route.Plan.IsIFR, isNEFt);
      }

      public static int GetLowestFRAltitudeFt(int minAltFt, bool isNE, bool isVFR)
      {
          // Callers without a waypoint, such as the route-wide pass in _EnsureReasonableAltitude,
          // always use the 2000 ft en-route increment.
          return _GetLowestFRAltitudeFt(minAltFt, isNE, isVFR, 2000);
      }

      private static int _GetLowestFRAltitudeFt(int minAltFt, bool isNE, bool isVFR, int incr)
      {
          // Starts at the lowest rung (1000 ft for a north-easterly course, 2000 ft otherwise,
          // plus 500 ft under VFR), then climbs by incr until it reaches minAltFt. Example with
          // minAltFt 4300 and incr 2000: IFR north-east goes 1000→3000→5000, IFR south-west goes
          // 2000→4000→6000, and VFR north-east goes 1500→3500→5500. If minAltFt is at or below the
          // starting rung, the rung itself is returned. A zero or negative minimum still yields
          // the starting rung.
          int isNEFt = isNE ? 1000 : 2000;

          if (isVFR)
          {
              isNEFt += 500;
          }
          while (isNEFt < minAltFt)
          {
              isNEFt += incr;
          }
          return isNEFt;
      }

      public void OnAltitudeUserAdjusted(Waypoint wp)
      {
          // Only reacts to an explicitly set, valid target altitude, and only when this waypoint
          // or the one before it belongs to a departure procedure.
          if (wp._TargetAltitudeSet.IsValid)
          {
              Waypoint prevWP = wp.PreviousWaypoint;
              if (prevWP != null)
              {
                  if ((wp.ProcedureOwner != null &&
                          wp.ProcedureOwner.PlateType == Charts.Type.Departure) ||
                      (prevWP.ProcedureOwner != null &&
                          prevWP.ProcedureOwner.PlateType == Charts.Type.Departure))
                  {
                      Waypoint takeOffLoc = wp.PreviousTakeOffLocation;
                      // Lowers the preceding take-off location so it is never above the departure
                      // waypoint the user just set. For example, a take-off at 5000 ft and a user
                      // value of 3000 ft moves the take-off to 3000 ft. A take-off location that
                      // is already lower, or that has no valid altitude, is left alone.
                      if (takeOffLoc != null && takeOffLoc._TargetAltitudeSet.IsValid && (takeOffLoc._TargetAltitudeSet > wp._TargetAltitudeSet))
                      {
                          takeOffLoc.TargetAltitude = wp._TargetAltitudeSet;
                      }
                  }
              }
          }
      }

      /// <summary>
      /// If the route doesn't have any altitude information, then this method can be used to
      /// add some.  The overall goal is to remain within FR=1000 bounds while still remaining
      /// above the warning zone.
      /// </summary>
      /// <returns></returns>
      public bool EnsureReasonableAltitude(bool forced)
      {
          try
          {
              // The flag is raised for the whole pass and cleared in finally, so it drops back to
              // false even if the pass throws. Other code can read IsEnsuringReasonableAltitudeNow
              // to see that target altitudes are being changed by this pass.
              IsEnsuringReasonableAltitudeNow = true;
              return _EnsureReasonableAltitude(forced);
          }
          finally
          {
              IsEnsuringReasonableAltitudeNow = false;
          }
      }
      [XmlIgnore]
      public bool IsEnsuringReasonableAltitudeNow { get; private set; }

      private bool _EnsureReasonableAltitude(bool forced)
      {
          // Holds the negation of Route.AreAllAltitudesNull(). Every branch below tests the
          // variable as written.
          bool allAltitudesWereNull = !Route.AreAllAltitudesNull();

          {
              // Does nothing and returns false for a route of zero or one waypoint. It also
              // returns false when the variable above is true and forced is not set.
              if (Route.Count > 1 && (!allAltitudesWereNull || forced))
              {
                  bool wasAltered = false;
                  // The course for the start altitude is taken from the first waypoint toward the
                  // last, i.e. the overall direction of the whole route.
                  bool isNE = Utilities.Geo.IsNorthEast(Route.LastWaypoint.Location, Route.FirstWaypoint.Location);
                  if (!allAltitudesWereNull)
                  {
                      // Initialize the starting airport
                      Altitude alt = Route[0].GroundElevation + Altitude.FromFeet(2500);

                      // Start altitude is ground elevation plus 2500 ft, rounded up to a 500 ft
                      // step and then lifted onto the altitude ladder. Example: a 730 ft field
                      // gives 3230, rounded up to 3500. Under VFR north-east, 1500→3500 stops
                      // there. Under IFR north-east, 1000→3000→5000 gives 5000.
                      alt.RoundUp(Altitude.FromFeet(500));
                      alt.Feet = GetLowestFRAltitudeFt(alt.Feet, isNE, !IsIFR);

                      _SetReasonableWaypointTargetAltitude(Route[0], alt, ref wasAltered);

                      // Recomputes route data right away so the segment and elevation values read
                      // by the leg loop reflect the new first altitude.
                      Route.UpdateRouteData(true);
                  }

                  // In case the First waypoint had a procedure, then there are "stuck"
                  // WaypointSegments there that we need to update
                  if (Route.FirstWaypoint.RouteSegments == null)
                  {
                      Route.UpdateRouteData(true);
                  }
                  // Points the shared WaypointList at this route only for the duration of the
                  // profile renderer update, then restores the active plan's route. This lets the
                  // update run for this plan even when it is not the active one.
                  WaypointList.CurrentFlightPlanRoute = Route;
                  Elevations.VerticalProfileRenderer.GetFlightPlanRenderer(null).Data.Update(true);
                  WaypointList.CurrentFlightPlanRoute = CurrentState.FlightPlan.Route;
                  //
                  // Verify altitudes between waypoints
                  //
                  Waypoint prevWaypoint = null;
                  // Leg accumulators, reset at every take-off location and at the last waypoint:
                  // the highest elevation seen ahead of any waypoint in the leg, and whether an
                  // elevation alert in the leg needs a climb (hasCompensated).
                  Altitude prevHighestElevation = Altitude.MinimumAltitude;
                  bool hasCompensated = false;

                  // This will be the first designated waypoint that has a path.
                  // If a procedure is not already loaded, then we use the default
                  // values for arrivals.
                  Waypoint firstLoadablePath = null;
                  // Highest minimum altitude from path elements of Unknown plate type within the
                  // current leg. A valid value forces a requirement check at the leg end even when
                  // no elevation alert was seen.
                  Altitude unordinaryArrivalDefaultAlt = Altitude.MinimumAltitude;

                  // A leg runs from one take-off location, or the start, up to the next take-off
                  // location or the last waypoint. Requirements are settled on reaching the leg
                  // end, and then applied to the waypoint that began the leg.
                  foreach (Waypoint wp in Route)
                  {
                      if (firstLoadablePath == null && wp.PathElement != null)
                      {
                          firstLoadablePath = wp;
                      }
                      // The first boundary only opens a leg, because prevWaypoint is still null.
                      // After that, each boundary closes the leg that prevWaypoint began.
                      if (wp.IsTakeOffLocation || wp == Route.LastWaypoint)
                      {
                          if (prevWaypoint != null)
                          {
                              if (hasCompensated || unordinaryArrivalDefaultAlt.IsValid)
                              {
                                  // The requirement is the highest terrain in the leg plus the
                                  // warning buffer plus 1000 ft, raised to any Unknown-plate
                                  // minimum, and rounded to a 500 ft step. For example, terrain
                                  // plus buffer of 7340 ft becomes 8340 ft before rounding.
                                  Altitude altitude = prevHighestElevation + Waypoint.RouteSubSegment.WarningBuffer + Altitude.FromFeet(1000);

                                  if (altitude < unordinaryArrivalDefaultAlt) altitude = unordinaryArrivalDefaultAlt;

                                  altitude.Round(Altitude.FromFeet(500));

                                  Altitude requirement = Altitude.FromFeet(altitude.Feet);

                                  // Only raises the leg start. A waypoint that already has a
                                  // target at or above the requirement keeps it.
                                  if (prevWaypoint._TargetAltitudeSet.IsNull || prevWaypoint._TargetAltitudeSet < requirement)
                                  {
                                      // Don't overwrite the flight restrictions

                                      isNE = Utilities.Geo.IsNorthEast(wp.Location, prevWaypoint.Location);
                                      // The ladder is fitted to the course from the leg start
                                      // toward the leg end, using the 2000 ft increment.
                                      altitude.Feet = GetLowestFRAltitudeFt(altitude.Feet, isNE, !IsIFR);
                                      Altitude backupAlt = Altitude.Null;
                                      // backupAlt starts as Null, and
                                      // _SetReasonableWaypointTargetAltitude ignores invalid
                                      // altitudes. Waypoints in the leg are therefore only
                                      // overwritten after a maximum restriction has capped the
                                      // altitude below.
                                      bool foundPrevWaypoint = false;
                                      foreach (Waypoint checkWp in Route)
                                      {

                                          // Scans the full route but only acts on waypoints from
                                          // prevWaypoint (inclusive) up to wp (exclusive).
                                          if (!foundPrevWaypoint)
                                          {
                                              foundPrevWaypoint = checkWp == prevWaypoint;
                                              if (!foundPrevWaypoint)
                                              {
                                                  continue;
                                              }
                                          }

                                          if (checkWp == wp)
                                          {
                                              break;
                                          }

                                          ArincDB.IPathElement pathElem = checkWp.PathElement;
                                          // Waypoints in the leg that are not pseudo-waypoints and
                                          // are not part of an approach get the altitude to return
                                          // to after a capped restriction.
                                          if (!checkWp.IsPseudoWaypoint)
                                          {
                                              if (pathElem == null || pathElem.PlateType != Charts.Type.Approach)
                                              {
                                                  _SetReasonableWaypointTargetAltitude(checkWp, backupAlt, ref wasAltered);
                                              }
                                          }
                                          if (pathElem != null)
                                          {
                                              Charts.Type plateType = pathElem.PlateType;
                                              // Only departure and Unknown-type path elements that
                                              // are not runways impose their own minimum and
                                              // maximum on the leg altitude. Arrival and approach
                                              // constraints are left to their procedures.
                                              if (plateType == Charts.Type.Unknown || plateType == Charts.Type.Departure)
                                              {
                                                  if (!pathElem.IsRunway)
                                                  {
                                                      Altitude min = pathElem.GetMinimumAltitude();
                                                      Altitude max = pathElem.GetMaximumAltitude();

                                                      if (min.IsValid)
                                                      {
                                                          if (altitude < min)
                                                          {
                                                              // A minimum above the leg altitude raises both the
                                                              // leg altitude and this waypoint. This is skipped
                                                              // when a pending backupAlt is already at or above
                                                              // that minimum.
                                                              if (backupAlt.IsNull || backupAlt < min)
                                                              {
                                                                  altitude = min;
                                                                  _SetReasonableWaypointTargetAltitude(checkWp, min, ref wasAltered);
                                                              }
                                                          }
                                                      }
                                                      // A positive maximum below the leg altitude caps
                                                      // this waypoint. The uncapped altitude, refitted to
                                                      // the ladder for the course from here to the leg
                                                      // end, is kept in backupAlt for the following
                                                      // waypoints. The leg altitude itself drops to the
                                                      // maximum, so the leg start is finally written at
                                                      // the capped value.
                                                      if (max.IsValid && max.Feet > 0 && altitude > max)
                                                      {
                                                          _SetReasonableWaypointTargetAltitude(checkWp, max, ref wasAltered);

                                                          backupAlt = altitude;
                                                          isNE = Utilities.Geo.IsNorthEast(wp.Location, checkWp.Location);
                                                          backupAlt.Feet = GetLowestFRAltitudeFt(altitude.Feet, isNE, !IsIFR);
                                                          altitude = max;
                                                      }
                                                  }
                                              }
                                          }
                                      }
                                      _SetReasonableWaypointTargetAltitude(prevWaypoint, altitude, ref wasAltered);
                                  }
                              }
                          }
                          // Resets the accumulators so the boundary waypoint opens the next leg.
                          // Its own MaxElevationToNextWaypoint is added just below and counts
                          // toward that new leg.
                          hasCompensated = false;
                          prevWaypoint = wp;
                          prevHighestElevation = Altitude.MinimumAltitude;
                          unordinaryArrivalDefaultAlt = Altitude.MinimumAltitude;
                      }
                      if (wp.MaxElevationToNextWaypoint > prevHighestElevation)
                          prevHighestElevation = wp.MaxElevationToNextWaypoint;

                      // Only path elements of Unknown plate type that specify an altitude feed the
                      // leg's minimum.
                      if (wp.PathElement != null && wp.PathElement.SpecifiesAltitude && wp.PathElement.PlateType == Charts.Type.Unknown)
                      {
                          Altitude min = wp.PathElement.GetMinimumAltitude();
                          if (min.IsValid &&
                            unordinaryArrivalDefaultAlt < min)
                          {
                              unordinaryArrivalDefaultAlt = min;
                          }
                      }

                      // A waypoint with no segment or sub-segment data is treated as needing a
                      // climb (hasCompensated set at the else branch), so missing terrain data
                      // never skips the check.
                      if (wp.RouteSubSegments != null && wp.RouteSegments != null && wp.RouteSegments.Length > 0)
                      {
                          bool isAtArrival = wp.NextWaypoint != null && wp.NextWaypoint.IsAirportLanding;
                          bool isAtTakeOff = wp.IsTakeOffLocation;

                          // At a take-off the first segment is the climb-out. Elsewhere the last
                          // segment is the one that leads into an arrival.
                          int firstSegmentIndex = isAtTakeOff ? 0 : wp.RouteSegments.Length - 1;
                          Waypoint.RouteSegment firstSegment = wp.RouteSegments[firstSegmentIndex];

                          // Sets the cutoff distance that decides which elevation alerts count.
                          // For a take-off or a single segment it is the whole first segment
                          // length; otherwise it is that segment's distance from the previous
                          // waypoint.
                          Distance distanceFromDepOrApp = isAtTakeOff || wp.RouteSegments.Length == 1 ? firstSegment.Length : firstSegment.DistanceFromPrevWaypoint;

                          foreach (Waypoint.RouteSubSegment subSeg in wp.RouteSubSegments)
                          {
                              if (subSeg.AlertType != lorriRo.Waypoint.ElevationAlertType.None)
                              {
                                  // Before a landing, only alerts within the cutoff count. After a
                                  // take-off, only alerts beyond the climb-out segment count,
                                  // because alerts inside the procedure are left to it. En-route,
                                  // any alert counts.
                                  if (isAtArrival)
                                  {
                                      if (subSeg.DistanceFromPreviousWaypoint <= distanceFromDepOrApp)
                                      {
                                          hasCompensated = true;
                                      }
                                  }
                                  else if (isAtTakeOff)
                                  {
                                      if (subSeg.DistanceFromPreviousWaypoint > distanceFromDepOrApp)
                                      {
                                          hasCompensated = true;
                                      }
                                  }
                                  else
                                  {
                                      hasCompensated = true;
                                  }
                              }
                          }
                      }
                      else
                      {
                          hasCompensated = true;
                      }
                  }
                  if (forced || !allAltitudesWereNull)
                  {
                      // If we start our plan off on an arrival procedure, then set the first waypoint to
                      // what this altitude imposes.
                      if (firstLoadablePath != null && firstLoadablePath.PathOwner.PathType != ArincDB.PathType.Departure)
                      {
                          Waypoint firstContact = Route.FirstWaypoint;
                          Altitude firstAlt = firstLoadablePath._TargetAltitudeSet;

                          // Only raises the first waypoint, never lowers it. An invalid procedure
                          // altitude is ignored.
                          if (firstAlt.IsValid && firstAlt > firstContact._TargetAltitudeSet)
                          {
                              isNE = Utilities.Geo.IsNorthEast(firstLoadablePath.Location, firstContact.Location);
                              firstAlt.Feet = GetLowestFRAltitudeFt(firstAlt.Feet, isNE, !IsIFR);

                              _SetReasonableWaypointTargetAltitude(Route.FirstWaypoint, firstAlt, ref wasAltered);
                          }
                      }
                  }
                  if (wasAltered)
                  {
                      // Route data is rebuilt only when at least one target altitude actually
                      // changed, and the zig-zag pass runs on the rebuilt data.
                      Route.UpdateRouteData(true, false);
                      // Need to call this now for initial plans, because sometimes there are vertical "zig-zags" --> when coming into the get response
                      RemoveVerticalZigZags();
                  }
                  return true;
              }
          }
          return false;
      }

      private void _SetReasonableWaypointTargetAltitude(Waypoint wp, Altitude alt, ref bool wasAltered)
      {
          // Writing the same value, or an invalid or Null altitude, is a no-op that leaves
          // wasAltered untouched. Callers rely on this to pass a not-yet-set backupAlt safely.
          if (wp._TargetAltitudeSet != alt && alt.IsValid)
          {
              wp.SetOptimizedTargetAltitude(alt);
              wasAltered = true;
          }
      }

      public void RemoveVerticalZigZags()
      {
          ArincDB.Airway ownerAirway = null;
          Waypoint prevTakeOffWP = null;
          // Iterates a snapshot array because OnReasonableAltitudeSet and target altitude changes
          // may rebuild the route while the loop runs.
          foreach (Waypoint wp in Route.ToArray())
          {
              // Each take-off location and the last waypoint let every procedure loaded at that
              // airport react to the new altitudes.
              if (wp.IsTakeOffLocation || wp == Route.LastWaypoint)
              {
                  Waypoint.WaypointTypeInfo.AirportWaypointInfo type = wp.AirportTypeInfo;
                  if (type != null)
                  {
                      foreach (ArincDB.ILoadedProcedure proc in type.LoadedProcedures)
                      {
                          proc.Procedure.OnReasonableAltitudeSet(this, proc);
                      }
                  }
              }
              else if (wp.AirwayOwner != null && wp.AirwayOwner != ownerAirway)
              {
                  // Only the first waypoint of each new airway run starts a check, and only if its
                  // preceding take-off location has not already been handled. A second airway
                  // after the same take-off is therefore skipped.
                  ownerAirway = wp.AirwayOwner;
                  Waypoint prevTakeOff = wp.PreviousTakeOffLocation;
                  if (prevTakeOff != null && prevTakeOff != prevTakeOffWP)
                  {
                      prevTakeOffWP = prevTakeOff;
                      List<Waypoint> wps = new List<Waypoint>(32);
                      // Collects the consecutive real waypoints that share this airway. These are
                      // the waypoints whose altitudes are compared against the take-off location.
                      for (Waypoint wpAirway = wp; wpAirway != null && wpAirway.AirwayOwner == ownerAirway; wpAirway = wpAirway.NextRealWaypoint)
                      {
                          wps.Add(wpAirway);
                      }
                      RemoveVerticalZigZags(prevTakeOff, wps);
                  }
              }
          }
      }

      public void RemoveVerticalZigZags(Waypoint airportWP, List<Waypoint> waypoints)
      {
          // An empty list, or an airport waypoint without a valid target altitude, leaves
          // everything unchanged.
          if (waypoints.Count == 0)
          {
              return;
          }

          if (airportWP._TargetAltitudeSet.IsValid)
          {
              // Make sure the airport waypoint hasn't been raised above the lowest alt
              // 
              // ***********************************************
              // For Arrivals -> start at the end, and move backward

              Waypoint prevWaypoint = null;
              // The airport's altitude as it was on entry. The departure half compares against
              // this value even if the arrival half changes the airport's altitude.
              Altitude prevWaypointAlt = airportWP._TargetAltitudeSet;
              Altitude lowestAlt = Altitude.Null;

              // Walks the airway backward, remembering in prevWaypoint the nearest later waypoint
              // with a set altitude. At the end, lowestAlt holds the target of the earliest set
              // waypoint after the first entry.
              for (int i = waypoints.Count - 1; i >= 0; --i)
              {
                  Waypoint wp = waypoints[i];

                  if (prevWaypoint != null)
                  {
                      Altitude altitude = prevWaypoint._TargetAltitudeSet;
                      if (altitude.IsValid)
                      {
                          lowestAlt = altitude;

                          // Collapse unset WP that aren't represented with ascent/descent data
                          if (wp._TargetAltitudeSet.IsNull && wp.ExpectedAltitude.IsValid && wp.ExpectedAltitude > altitude)
                          {
                              // Raise the airport waypoint when after the arrival, if needed
                              airportWP.TargetAltitude = altitude;
                              // An unset waypoint whose expected altitude is above the following
                              // set altitude moves the airport to that set altitude. Route data is
                              // rebuilt immediately so later ExpectedAltitude reads see the
                              // change.
                              airportWP.Route.UpdateRouteData();
                          }
                      }
                  }

                  if (wp._TargetAltitudeSet.IsValid)
                  {
                      prevWaypoint = wp;
                  }
              }
              if (lowestAlt.IsNull)
              {
                  // With no usable altitude on the airway, scans forward past its end. It takes
                  // the first non-null target of a following waypoint, and stops without reading
                  // one if it reaches a descending waypoint first.
                  for (Waypoint wp = waypoints[waypoints.Count - 1].NextRealWaypoint; wp != null && lowestAlt.IsNull; lowestAlt = wp._TargetAltitudeSet, wp = wp.NextRealWaypoint)
                  {
                      if (wp.AltitudeChange != null && wp.AltitudeChange.IsDescent)
                      {
                          break;
                      }
                  }
              }
              // The airport is only lowered here, never raised, and only to lowestAlt.
              if (lowestAlt.IsValid)
              {
                  // Put locking the Approach / Departure here to prevent STAR data from influencing these
                  if (airportWP._TargetAltitudeSet.Feet > lowestAlt.Feet)
                  {
                      // Lower the airport waypoint to the beginning of an arrival STAR we're on,
                      // or lower the airport waypoint to the approach we're loading from it.
                      airportWP.TargetAltitude = lowestAlt;
                  }
              }

              // ***********************************************
              // For Departures -> start at the beginning, and move forward

              Waypoint highestSegment = null;

              // Picks the last waypoint in the list that is not a procedural runway, whose
              // procedure element has a positive default altitude, and that has a valid target.
              foreach (Waypoint wp in waypoints)
              {
                  if (!wp.IsProceduralRunway && wp.ProcedureElement != null)
                  {
                      if (wp.ProcedureElement._DefaultAltitude.Feet > 0)
                      {
                          if (wp._TargetAltitudeSet.IsValid)
                          {
                              highestSegment = wp;
                          }
                      }
                  }
              }
              // Only acts when that departure waypoint sits below the airport's altitude on entry
              // and something follows it.
              if (highestSegment != null)
              {
                  // Normally, the departure is set when it is chosen, so this is a precaution just in case
                  // This would normally be the case when the user enters a destination that will require departure altitudes,
                  // but that entails that the user had already loaded (or loaded new) departures already
                  if (highestSegment._TargetAltitudeSet.Feet < prevWaypointAlt.Feet)
                  {
                      Waypoint wpAfterHighest = highestSegment.NextRealWaypoint;
                      if (wpAfterHighest != null)
                      {
                          Altitude maxDep = highestSegment.ProcedureElement.GetMaximumAltitude();
                          // If the airport's entry altitude is under the element's maximum, the
                          // departure waypoint is raised to it. Otherwise the waypoint after it is
                          // set to the entry altitude, and the airport takes the departure
                          // waypoint's altitude. This happens only when that following waypoint is
                          // unset, below the entry altitude, or above the departure waypoint.
                          if (prevWaypointAlt < maxDep)
                          {
                              highestSegment.TargetAltitude = prevWaypointAlt;
                          }
                          else
                          {
                              Altitude after = wpAfterHighest._TargetAltitudeSet;

                              if (after.IsNull || after < prevWaypointAlt || after > highestSegment._TargetAltitudeSet)
                              {
                                  // Lower the airport to the highest NOT-SET waypoint, which really is the departure procedure's altitude
                                  wpAfterHighest.TargetAltitude = prevWaypointAlt;
                                  // Bump up the airport to this newly set level
                                  airportWP.TargetAltitude = highestSegment.TargetAltitude;
                              }
                          }
                      }
                  }
              }
          }
      }

      #endregion // Procedure Loading

        #region Pinned Plates and Loaded Procedures

      /// <summary>
      /// Adds or removes the Plate from #PinnedPlates
      /// </summary>
      /// <param name="plate"></param>
      /// <param name="hideIfDeselected">forces the plate TO BE hidden if we are deselecting it.</param>
      public void TogglePlatePinning(Charts.FileSet plate, bool hideIfDeselected = false)
      {
          // A null plate is ignored. The new state is the opposite of the current one, checked by
          // UniqueID, and pinning always moves the plate to the front of the list.
          if (plate == null) return;

          bool isPinned = IsPlatePinned(plate);
          SetPlatePinning(!isPinned, plate, hideIfDeselected, true);
      }

      /// <summary>
      /// Adds or removes the Plate from #PinnedPlates
      /// </summary>
      /// <param name="pinit"></param>
      /// <param name="plate"></param>
      /// <param name="hideIfDeselected">forces the plate TO BE hidden if we are deselecting it.</param>
      public void SetPlatePinning(bool pinit, Charts.FileSet plate, bool hideIfDeselected, bool swapOrder)
      {
          if (plate == null)
          {
              return;
          }
          // A plate whose procedure cannot be loaded turns a pin request into an unpin. An already
          // unpinned plate then hits the early return below.
          if (pinit && !CanProcedureBeLoaded(plate, true))
          {
              // We don't support loading these procedures, so we won't let the user try to "pin it"
              pinit = false;
          }
          if (IsPlatePinned(plate) == pinit)
          {
              // Re-pinning an already pinned plate with swapOrder only moves it to the front and
              // marks the sort stale. No event, save or share follows.
              if (swapOrder & pinit)
              {
                  _arePinnedPlatesSorted = false;
                  if (_UnpinPlate(plate, plate.UniqueID))
                  {
                      _pinnedPlates.Insert(0, plate);
                  }
              }
              return;
          }
          if (!pinit)
          {
              // Unpinning first unassigns any procedure from this plate that is loaded in the
              // route, so no waypoints stay owned by an unpinned plate.
              ArincDB.ILoadedProcedure loadedProcedure = GetLoadedPlateProcedure(plate);

              if (loadedProcedure != null)
              {
                  loadedProcedure.UnAssign("Unpin", true);
              }
          }
          // Front insertion also records the plate in the app history. The Contains check below
          // then prevents a second copy from being appended.
          if (pinit && swapOrder)
          {
              _arePinnedPlatesSorted = false;
              _pinnedPlates.Insert(0, plate);
              CurrentState.App.AddToHistory(plate);
          }
          if (pinit)
          {
              if (!_pinnedPlates.Contains(plate))
              {
                  _pinnedPlates.Add(plate);
              }
          }
          else
          {
              string uniqueID = plate.UniqueID;
              // Removal is by UniqueID, so a different FileSet instance for the same chart is also
              // removed.
              _UnpinPlate(plate, uniqueID);
              // Make sure that this one isn't on the screen, since users may get confused

              if (hideIfDeselected)
              {
                  // Only the overlay chart with the same UniqueID is scheduled for removal. Other
                  // charts on screen stay.
                  Charts.GeorefPlateLayer overlay = Charts.GeorefPlateLayer.PlateOverlay;
                  if (overlay.CurrentChart != null && overlay.CurrentChart.UniqueID == uniqueID)
                  {
                      overlay.RemoveCurrentChart = true;
                  }
              }
          }
          // After any actual change, the active plan is saved, listeners get PlateToggled, and the
          // plan is re-shared if sharing is on.
          if (this == CurrentState.FlightPlan)
          {
              SaveActive();
          }
          RaiseChangedEvent(new ChangeEvent(ChangeEventType.PlateToggled, null));
          if (IsSharingToOtherDevicesNow)
          {
              lorriRo.Data.DataSharing.Instance.ShareFlightPlan(this, false);
          }
      }

      private bool _UnpinPlate(Charts.FileSet plate, string id)
      {
          // Removes only the first entry with a matching UniqueID and reports whether one was
          // found. The plate argument itself is not used.
          for (int i = 0; i < _pinnedPlates.Count; ++i)
          {
              if (_pinnedPlates[i].UniqueID == id)
              {
                  _pinnedPlates.RemoveAt(i);
                  return true;
              }
          }
          return false;
      }

      /// <summary>
      /// Unassigns any procedure, if any waypoint has one loaded
      /// </summary>
      /// <param name="includeDepartures"></param>
      /// <returns>False if nothing was unloaded, even if flight plan has airports with pinned charts associated with them</returns>
      public bool UnloadProcedures(bool includeDepartures)
      {
          int countBeforeUnloading = Route.Count;
          // Walks backward because unloading removes waypoints. The index is pulled back to the
          // new end when the route shrinks below it, and the loop stops if the route empties.
          for (int i = Route.Count - 1; i >= 0; --i)
          {
              if (i >= Route.Count)
              {
                  // Unloading may have shortened the route
                  i = Route.Count - 1;
                  if (i < 0)
                  {
                      break;
                  }
              }
              Waypoint.WaypointTypeInfo.AirportWaypointInfo airportInfo = Route[i].TypeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo;
              if (airportInfo != null)
              {
                  // Arrivals and approaches are always unloaded. Departures are unloaded only when
                  // requested.
                  if (airportInfo.LoadedArrival != null)
                  {
                      airportInfo.LoadedArrival.UnloadFromFlightPlan("UnloadProcsSTAR", true);
                  }
                  if (airportInfo.LoadedApproach != null)
                  {
                      airportInfo.LoadedApproach.UnloadFromFlightPlan("UnloadProcsApp", true);
                  }
                  if (includeDepartures && airportInfo.LoadedDeparture != null)
                  {
                      airportInfo.LoadedDeparture.UnloadFromFlightPlan("UnloadProcsDept", true);
                  }
              }
          }
          // Re-numbers the remaining waypoints. The result is true only if the waypoint count
          // changed, so unloading procedures that added no waypoints reports false.
          Route.SetCorrectIndices();
          return Route.Count != countBeforeUnloading;
      }

      /// <summary>
      /// Call this to ensure only one procedure of this type is loaded.
      /// </summary>
      /// <param name="plate"></param>
      public void UnAssignCompetingProcedure(Charts.FileSet plate, bool updateRoute)
      {
          // Keeps at most one loaded procedure per chart type at the plate's airport. Any loaded
          // one from a different plate is unassigned, and one from this same plate is kept.
          ArincDB.ILoadedProcedure loadedProcedure = GetLoadedAirportProcedure(plate.Airport, plate.ChartType);
          if (loadedProcedure != null && loadedProcedure.Plate != plate)
          {
              loadedProcedure.UnAssign("Competing", updateRoute);
          }
      }

      /// <summary>
      /// Returns the corresponding loaded procedure of the specified airport - if one is loaded
      /// </summary>
      /// <param name="airport"></param>
      /// <param name="chartType"></param>
      /// <returns>The loaded procedure, or null, if one does not exist for that chartType and airport</returns>
      public ArincDB.ILoadedProcedure GetLoadedAirportProcedure(Airport.Header airport, Charts.Type chartType)
      {
          foreach (Waypoint wp in Route)
          {
              Waypoint.WaypointTypeInfo.AirportWaypointInfo airportInfo = wp.TypeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo;
              if (airportInfo != null)
              {
                  // Only the first airport waypoint whose code matches is checked, so a later
                  // waypoint for the same airport is never reached. Chart types other than
                  // approach, departure and STAR return null.
                  if ((string)(wp.GetAssociatedAirport(false).AirportCode) == (string)airport.AirportCode)
                  {
                      switch (chartType)
                      {
                          case Charts.Type.Approach:
                              return airportInfo.LoadedApproach;
                          case Charts.Type.Departure:
                              return airportInfo.LoadedDeparture;
                          case Charts.Type.STAR:
                              return airportInfo.LoadedArrival;
                      }
                      return null;
                  }
              }
          }
          return null;
      }

      /// <summary>
      /// Returns the loaded procedure for the plate, or null if it is not loaded.
      /// </summary>
      /// <param name="plate"></param>
      /// <returns></returns>
      public ArincDB.ILoadedProcedure GetLoadedPlateProcedure(Charts.FileSet plate)
      {
          if (plate == null)
          {
              return null;
          }
          // Checks arrival, approach and departure at each airport waypoint; a later match
          // overwrites an earlier one. The search stops at the first airport waypoint that
          // produced any match.
          ArincDB.ILoadedProcedure lastProc = null;
          foreach (Waypoint wp in Route)
          {
              Waypoint.WaypointTypeInfo.AirportWaypointInfo airportInfo = wp.TypeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo;
              if (airportInfo != null)
              {
                  _IsProcedureLoaded(plate, airportInfo.LoadedArrival, ref lastProc);
                  _IsProcedureLoaded(plate, airportInfo.LoadedApproach, ref lastProc);
                  _IsProcedureLoaded(plate, airportInfo.LoadedDeparture, ref lastProc);
                  if (lastProc != null)
                  {
                      break;
                  }
              }
          }
          return lastProc;
      }

      private void _IsProcedureLoaded(Charts.FileSet plate, ArincDB.ILoadedProcedure loadedProc, ref ArincDB.ILoadedProcedure plateProc)
      {
          // A match needs the same chart type, a procedure currently loaded into the flight plan,
          // and the same plate UniqueID. Instance identity is not required.
          if (loadedProc != null && loadedProc.PlateType == plate.ChartType &&
              loadedProc.IsLoadedToFlightPlan && plate.UniqueID == loadedProc.Plate.UniqueID)
          {
              plateProc = loadedProc;
          }
      }

      public bool IsPlatePinned(Charts.FileSet plate)
      {
          if (plate == null)
          {
              return false;
          }
          // Pinning is decided by UniqueID, so two FileSet instances for the same chart count as
          // one.
          string id = plate.UniqueID;
          foreach (Charts.FileSet chart in _pinnedPlates)
          {
              if (chart.UniqueID == id)
                  return true;
          }
          return false;
      }
      /// <summary>
      /// Returns the Pinned Plates associated with this airport
      /// </summary>
      /// <param name="airport"></param>
      /// <returns></returns>
      public Charts.ChartList GetPinnedPlatesForAirport(Airport.Header airport)
      {
          // Returns matches in the raw _pinnedPlates order, without triggering the sort done by
          // PinnedPlates.
          Charts.ChartList rv = new Charts.ChartList(_pinnedPlates.Count);
          foreach (Charts.FileSet plate in _pinnedPlates)
          {
              if ((string)plate.Airport.AirportCode == (string)airport.AirportCode)
              {
                  rv.Add(plate);
              }
          }
          return rv;
      }

      [XmlIgnore]
      public Charts.ChartList PinnedPlates
      {
          get
          {
              // Rebuilds the order only when marked stale. Setting the flag first keeps anything
              // called during the rebuild that reads PinnedPlates from starting the sort again.
              if (!_arePinnedPlatesSorted)
              {
                  _arePinnedPlatesSorted = true;    // by setting this first, then we avoid recursion in methods that call us.
                  List<Charts.FileSet> ordered = new List<Charts.FileSet>(_pinnedPlates.Count);
                  List<string> airportsAdded = new List<string>();

                  // First groups plates by airport in the order the airports appear along the
                  // route, adding each airport once.
                  foreach (Waypoint wp in Route)
                  {
                      Airport.Header header = wp.GetAssociatedAirport(false);
                      if (header.IsValid)
                      {
                          string airportCode = header.AirportCode.StringValue;
                          if (!airportsAdded.Contains(airportCode))
                          {
                              airportsAdded.Add(airportCode);
                              foreach (Charts.FileSet fs in _pinnedPlates)
                              {
                                  if (fs.AirportCode == airportCode)
                                      ordered.Add(fs);
                              }
                          }
                      }
                  }
                  // Get plates that are not loaded in the flight plan
                  foreach (Charts.FileSet fs in _pinnedPlates)
                  {
                      // Then appends plates for airports not on the route, grouped in order of
                      // each airport's first appearance in the list.
                      if (!airportsAdded.Contains(fs.AirportCode))
                      {
                          airportsAdded.Add(fs.AirportCode);
                          foreach (Charts.FileSet subFs in _pinnedPlates)
                          {
                              if (subFs.AirportCode == fs.AirportCode)
                                  ordered.Add(subFs);
                          }
                      }
                  }
                  // Bubble sort limited to neighbours at the same airport, ordering by the byte
                  // value of ChartType. Airport groups therefore never move, and at most Count
                  // passes run, stopping early after a pass with no swap.
                  int length = ordered.Count;
                  int counter = 0;
                  while (counter < length)
                  {
                      counter++;

                      bool swapped = false;
                      Charts.FileSet last = ordered[0];

                      for (int i = 1; i < length; ++i)
                      {
                          Charts.FileSet current = ordered[i];

                          if (last.AirportCode == current.AirportCode && (byte)last.ChartType > (byte)current.ChartType)
                          {
                              swapped = true;
                              ordered[i - 1] = current;
                              ordered[i] = last;
                              current = last;
                          }
                          last = current;
                      }
                      if (!swapped)
                      {
                          break;
                      }
                  }
                  // The rebuilt list is logged as an error if its count differs from the original.
                  // It still replaces _pinnedPlates.
                  if (ordered.Count != _pinnedPlates.Count)
                  {
                      Log.Error("Logic Error on sorting Pinned Plates: {0} != {1}", ordered.Count, _pinnedPlates.Count);
                  }
                  _pinnedPlates.Clear();
                  _pinnedPlates.AddRange(ordered);
              }
              return _pinnedPlates;
          }
      }

      public bool HasPlates
      {
          get 
          {
              return _pinnedPlates.Count > 0;
          }
      }

      public Charts.ChartList GetNonLoadedPinnedPlates()
      {
          // This method is reused to avoid rebuilding the list over and over again when
          // drawing a flight plan.
          _pinnedNonLoadedPlates.Clear();
          // The same list instance is cleared and refilled on every call, so a list returned
          // earlier changes on the next call.
          foreach (Charts.FileSet plate in _pinnedPlates)
          {
              if (!IsProcedureLoaded(plate, true))
              {
                  _pinnedNonLoadedPlates.Add(plate);
              }
          }
          return _pinnedNonLoadedPlates;
      }

      /// <summary>
      /// Removes pinned plates.
      /// </summary>
      /// <param name="clearLoaded">
      ///   <para>True - this will remove pinned plates which are currently loaded.</para>
      ///   <para>False - loaded plates will remain pinned in the flight plan, but not loaded</para>
      /// </param>
      public void ClearAllPinnedPlates(bool clearLoaded)
      {
          // Iterates a copy because SetPlatePinning removes entries from _pinnedPlates. Every
          // removal also hides the plate if it is the chart shown on the overlay.
          foreach (Charts.FileSet plate in
            new List<Charts.FileSet>(_pinnedPlates))
          {
              if (clearLoaded || !IsProcedureLoaded(plate, true))
              {
                  SetPlatePinning(false, plate, true, false);
              }
          }
      }

      /// <summary>
      /// Returns a list of plates, excluding the one that is currently on the screen.
      /// </summary>
      /// <param name="airport"></param>
      /// <returns></returns>
      public Charts.ChartList GetPinnedPlatesForAirport(Airport.Header airport, bool excludeShownChart)
      {
          Charts.FileSet showing = null;
          Charts.GeorefPlateLayer activeLayer = Charts.Controller.ActiveLayer;
          // Only the chart currently shown on the active layer is excluded, and only when it is
          // showing and exclusion is requested.
          if (excludeShownChart && activeLayer != null && activeLayer.IsShowing)
          {
              showing = Charts.Controller.ActiveLayer.CurrentChart;
          }
          string uniqueID = showing != null ? showing.UniqueID : null;

          Charts.ChartList rv = new Charts.ChartList(_pinnedPlates.Count);
          // Reads CurrentState.FlightPlan.PinnedPlates, the active plan's sorted list, not this
          // instance's _pinnedPlates. The result is in sorted order.
          foreach (Charts.FileSet plate in CurrentState.FlightPlan.PinnedPlates)
          {
              if ((string)plate.Airport.AirportCode == (string)airport.AirportCode)
              {
                  if (uniqueID == null || plate.UniqueID != uniqueID)
                  {
                      rv.Add(plate);
                  }
              }
          }
          return rv;
      }

      /// <summary>
      /// Re-assign remembered settings to the plates.
      /// </summary>
      public void ApplyPlateSelections()
      {
          // Stores each pinned plate as the last chart viewed for its airport, creating the
          // airport entry on first use. Iteration runs from the end, so for an airport with
          // several plates, SetPlate is called last for the earliest one in the list.
          for (int i = _pinnedPlates.Count - 1; i >= 0; --i)
          {
              Charts.FileSet plate = _pinnedPlates[i];

              // Remember plates first, if available
              Charts.Controller.PlateSetData data;
              if (!Charts.Controller.LastChartViewedPerAirport.TryGetValue(plate.Airport.AirportCode, out data))
              {
                  data = new Charts.Controller.PlateSetData(plate.Airport.AirportCode);
                  Charts.Controller.LastChartViewedPerAirport.Add(plate.Airport.AirportCode, data);
              }
              data.SetPlate(plate);
          }
          // Marks the plate list dirty after the selections are re-applied.
          _isPlatesListDirty = true;
      }

      /// <summary>
      /// Gets the serialized plate data, which can be passed to string: PlatesData
      /// </summary>
      /// <returns></returns>
      public string GetPlatesData(bool includeCrop)
      {
          // Goes through PinnedPlates, so the output is in sorted order and reading it may re-sort
          // _pinnedPlates.
          Charts.ChartList pinnedPlates = PinnedPlates;
          if (pinnedPlates.Count == 0)
          {
              return "";
          }

          // One serialized line per plate, each ended with CRLF. No plates gives an empty string,
          // and null entries are skipped.
          StringBuilder sb = new StringBuilder(pinnedPlates.Count * 50);
          foreach (Charts.FileSet fs in pinnedPlates)
          {
              if (fs != null)
              {
                  string str = fs.ToSerializedString(this, includeCrop);

                  sb.Append(str);
                  sb.Append("\r\n");
              }
          }
          return sb.ToString();
      }

      public string PlatesData
      {
          get
          {
              return GetPlatesData(true);
          }
          set
          {
              string line = null;
              try
              {
                  // The list is cleared before parsing, so a failure part-way leaves only the
                  // plates read so far. The exception is logged and not rethrown.
                  _pinnedPlates.Clear();
                  System.IO.StringReader reader = new System.IO.StringReader(value);
                  line = reader.ReadLine();
                  // Parsing stops at the end of the text or at the first empty line; anything
                  // after a blank line is not read.
                  while (!string.IsNullOrEmpty(line))
                  {
                      Charts.FileSet fs = Charts.FileSet.FromSerializedString(this, line);

                      Charts.Controller.PlateSetData plateData;
                      // When the airport has remembered plate data, FindMatch may replace the
                      // parsed FileSet through the ref argument, possibly with null.
                      if (Charts.Controller.LastChartViewedPerAirport.TryGetValue(fs.Airport.AirportCode, out plateData))
                      {
                          plateData.FindMatch(line, ref fs);
                      }
                      // Null results and duplicates by UniqueID are dropped, so serialized text
                      // that repeats a plate still pins it once.
                      if (fs != null && !IsPlatePinned(fs))
                      {
                          _pinnedPlates.Add(fs);
                      }
                      line = reader.ReadLine();
                  }
                  // The new list is marked unsorted, so the next PinnedPlates read reorders it. It
                  // is also marked not dirty.
                  _arePinnedPlatesSorted = false;
                  _isPlatesListDirty = false;
              }
              catch (Exception ex)
              {
                  Log.Error("FlightPlan.PlatesData.Set() - exception: {0}, {1}, {2}", line, value, ex);
              }
          }
      }

      /// <summary>
      /// Records a procedure and which plate it is attached to
      /// </summary>
      /// <param name="plate">plate the procedure belongs to</param>
      /// <param name="procID">GUID of procedure for loading into a procedure</param>
      public void SetProcedureID(Charts.FileSet plate, string procID)
      {
          // The setters create the entry on demand but do nothing if _GetOrCreateLoadedProc
          // returns null. That happens when the plate's airport is not in a non-empty route.
          LoadedProcInfo lp = _GetOrCreateLoadedProc(plate, true);
          if (lp != null)
          {
              lp.ProcedureID = procID;
          }
      }

      public string GetProcedureID(Charts.FileSet plate)
      {
          // A getter never creates an entry. A missing entry, or an airport that is no longer on
          // the route, gives null here, while the path getters return an empty string.
          LoadedProcInfo lp = _GetOrCreateLoadedProc(plate, false);
          if (lp == null)
          {
              return null;
          }

          return lp.ProcedureID;
      }

      public void SetPathID(Charts.FileSet plate, string pathID)
      {
          LoadedProcInfo lp = _GetOrCreateLoadedProc(plate, true);
          if (lp != null)
          {
              lp.PathID = pathID;
          }
      }

      public string GetPathID(Charts.FileSet plate)
      {
          LoadedProcInfo lp = _GetOrCreateLoadedProc(plate, false);
          if (lp == null)
          {
              return "";
          }

          return lp.PathID;
      }

      public void SetCustomProcPath(Charts.FileSet plate, string customPath)
      {
          LoadedProcInfo lp = _GetOrCreateLoadedProc(plate, true);
          if (lp != null)
          {
              lp.CustomPath = customPath;
          }
      }

      public string GetCustomProcPath(Charts.FileSet plate)
      {
          LoadedProcInfo lp = _GetOrCreateLoadedProc(plate, false);
          if (lp == null)
          {
              return "";
          }

          return lp.CustomPath;
      }

      /// <summary>
      /// Records a procedure and which plate it is attached to
      /// </summary>
      /// <param name="plate">plate the procedure belongs to</param>
      /// <param name="proc">procedure for loading into a procedure</param>
      public void SetProcedure(Charts.FileSet plate, ArincDB.IProcedure proc)
      {
          LoadedProcInfo lp = _GetOrCreateLoadedProc(plate, true);
          if (lp != null)
          {
              lp.Procedure = proc;
          }
      }

      public ArincDB.IProcedure GetProcedure(Charts.FileSet plate)
      {
          LoadedProcInfo lp = _GetOrCreateLoadedProc(plate, false);
          if (lp == null)
          {
              return null;
          }

          return lp.Procedure;
      }

      private LoadedProcInfo _GetOrCreateLoadedProc(Charts.FileSet plate, bool create)
      {
          LoadedProcInfo info;
          // Looks the plate up as a dictionary key and adds a LoadedProcInfo only when create is
          // set.
          if (!_loadedProcedures.TryGetValue(plate, out info))
          {
              if (create)
              {
                  info = new LoadedProcInfo { Plate = plate };
                  _loadedProcedures.Add(plate, info);
              }
          }

          // Verify that this exists, since users can hit back and have it load a new route.
          if ((FindAirportWaypoint(plate.AirportCode) == null) && (Route.Count > 0))
          {
              // If the plate's airport has no waypoint in a non-empty route, any stored entry is
              // dropped and null is returned, even with create set. With an empty route, entries
              // are kept.
              if (info != null)
              {
                  _loadedProcedures.Remove(plate);
              }
              return null;
          }

          return info;
      }

      public void RemoveProcedure(Charts.FileSet plate)
      {
          // Removing a plate that has no entry is a no-op.
          if (_loadedProcedures.ContainsKey(plate))
          {
              _loadedProcedures.Remove(plate);
          }
      }

      //
      // This checks that a given plate has been loaded into this flight plan, and retains a valid pointer
      // that matches the FileID for the procedure.
      //
      public bool IsProcedureLoaded(Charts.FileSet plate, bool checkForWaypoints = true)
      {
          LoadedProcInfo info;
          // Without checkForWaypoints this reports only whether the plate has an entry in the map.
          bool inMap = _loadedProcedures.TryGetValue(plate, out info);

          if (inMap && checkForWaypoints)
          {
              // A recorded procedure that is empty counts as loaded without checking for
              // waypoints.
              if (info.Procedure != null && info.Procedure.IsEmpty)
              {
                  // Consider this procedure a wildcard - always loaded
                  return true;
              }
              // Otherwise at least one waypoint must be owned by a loaded procedure of the plate's
              // chart type, and that procedure's Plate must be this same instance.
              foreach (Waypoint wp in Route)
              {
                  ArincDB.ILoadedProcedure wpProc = wp.ProcedureOwner;
                  if (wpProc != null && (wpProc.PlateType == plate.ChartType) && (wpProc.Plate == plate))
                  {
                      return true;
                  }
              }

              return false;
          }

          return inMap;
      }

      public int LoadedProcedureCount
      {
          get { return _loadedProcedures.Count; }
      }

      public IEnumerable<LoadedProcInfo> GetLoadedProcedures()
      {
          // Yields the entries lazily from the live map, so the sequence reflects the map at the
          // time each item is read.
          foreach (LoadedProcInfo lp in _loadedProcedures.Values)
          {
              yield return lp;
          }
      }

      public void ClearLoadedProcedures()
      {
          // Drops every LoadedProcInfo. Pinned plates and waypoint ownership are not touched.
          _loadedProcedures.Clear();
      }

        #endregion // Pinned Plates and Loaded Procedures
    }
    #endregion // Flight Plan definition

}
