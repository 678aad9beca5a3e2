/*
 * Keeps one shared set of navigation figures for the current flight plan: bearing and distance to
 * the target waypoint, distance and time remaining, the left/right turn prompt, route-line
 * position, cross-track error, nearby takeoff and landing points, VMG and the missed-approach
 * option. The map's before-render event calls EnsureUpdated, and other callers use
 * UpdateFlightPlanStats or QueueUpdateFlightPlanStats. A full pass runs at most once a second
 * unless forced; between full passes only QuickUpdate runs. QuickUpdate reads CurrentBearing and
 * TimeToNextWaypoint, which only the full pass sets, so a full pass must have set a bearing first.
 */
using System;
using System.Linq;
using static lorriRo.ArincDB;
using static lorriRo.Utilities;

namespace lorriRo.Data
{
	public class FlightData
	{
		/// <summary>
		/// Set true by a full pass on a non-empty route and false when the plan is missing or
		/// empty.
		/// </summary>
		public	bool DataValid;
		public	Angle? CurrentBearing;
		public	Angle? BearingFinal;
		/// <summary>
		/// Distance from the aircraft to the target plus every leg after it along the NextWaypoint
		/// chain.
		/// </summary>
		public  Distance DistanceRemaining;
		public  Distance DistanceToNextWaypoint;
		
		/// <summary>
		/// Found by walking back from the departure waypoint to the nearest takeoff location.
		/// </summary>
		public	Waypoint PreviousTakeoffPoint;
		public	Distance DistanceFromPreviousTakeoffPoint;

		/// <summary>
		/// The target itself if it can be landed at, otherwise the first later waypoint that is
		/// both an airport landing and a takeoff location.
		/// </summary>
		public	Waypoint NextLandingPoint;
		public	Distance DistanceToNextLandingPoint;

		/// <summary>
		/// The setter runs _OnCurrentWaypointChanging before storing, so the handler still sees the
		/// old waypoint; assigning the same waypoint does nothing.
		/// </summary>
		public Waypoint CurrentWaypoint
		{ 
			get { return _currentWaypoint;  }
			set
			{
				if (_currentWaypoint != value)
				{
					_OnCurrentWaypointChanging(value);
					_currentWaypoint = value;
				}
			}
		}
		Waypoint _currentWaypoint;

		public	string CurrentWaypointName;
		public	Angle Turn;

		/// <summary>
		/// Set from the cosine of Turn times ground speed: a 60 degree turn at 120 kt gives 60 kt.
		/// </summary>
		public	Speed? Vmg;		// knots
		public	Speed? AvgVmg;	// knots
		public	Speed? AvgGroundSpeed;	// knots

		public	WaypointList.RouteLine CurrentRouteLine;
		public	float CurrentRouteLineLerp; // between 0 and 1
		public	Angle CurrentRouteLineCourse;
		public	bool AreWeBacktracking;

		public	Distance DistanceFromCurrentRouteLine;
		public	Distance CrossTrackError = Distance.Null;
		public	bool IsOffCourse;

		public	TimeSpan? TimeRemaining;
		public	TimeSpan? TimeToNextWaypoint;
		/// <summary>
		/// Reset each time the target waypoint changes, so AvgVmg covers only the current leg.
		/// </summary>
		MathUtil.Averager _VMGaverager = new MathUtil.Averager(10);
		MathUtil.Averager _GroundSpeedAverager = new MathUtil.Averager(7);
		public		Waypoint ActiveApproachFAF;
		public		bool ShouldShowMissedOption { get { return ActiveApproachFAF != null; } }
		/// <summary>
		/// Pushed 60 seconds ahead on each full pass while inside the airport zone or on the
		/// approach's procedure; checked when the current waypoint changes.
		/// </summary>
		Time _missOptionExpiration;
		Waypoint _lastTargetWaypoint;
		/// <summary>
		/// While valid and not yet reached, VMG is not computed unless the turn is within 7
		/// degrees.
		/// </summary>
		public		Time TimeToStartProcessingVMG;
		Time _TimeToLogNextETE;
		/// <summary>
		/// Throttle deadline: full passes come at least one second apart unless forced.
		/// </summary>
		Time _timeForNextUpdate = Time.MinimumValue;
		/// <summary>
		/// Five seconds after the last full pass, EnsureUpdated forces another.
		/// </summary>
		Time _maxTimeForNextUpdate = Time.MinimumValue;
		/// <summary>
		/// Set when a throttled pass ran only QuickUpdate, so the next EnsureUpdated forces a full
		/// pass.
		/// </summary>
		bool _isDirty = true;

		//============================================================
		public static readonly FlightData Instance = new FlightData();

		//--------------------------------------
		private FlightData()
		{
			Map.BeforeMapRender += Map_MapRendered;
		}

		//--------------------------------------
		~FlightData()
		{
			Map.BeforeMapRender -= Map_MapRendered;
		}

		//--------------------------------------
		private void Map_MapRendered(Map map)
		{
			EnsureUpdated();
		}

		//--------------------------------------
		public void EnsureUpdated()
		{
			// A full pass at 12000 ms leaves _maxTimeForNextUpdate at 17000 ms, so a render after
			// that forces an update even if nothing marked the data dirty.
			if(_isDirty || Time.ApplicationTime > _maxTimeForNextUpdate)
				UpdateFlightPlanStats(forced:true);
		}

		//==========================================================================
		// 	QuickUpdate()
		//		DistanceToNextWaypoint
		//		Turn
		//=========================
		public Angle QuickUpdate(FlightPlan flightPlan)
		{
			// With no target, both course and turn are cleared and IsOffCourse ends up true below.
			if(flightPlan == null || flightPlan.CurrentTargetWaypoint == null)
			{
				CurrentRouteLineCourse = Angle.Null;
				Turn = Angle.Null;
			}
			else if(flightPlan.CurrentTargetWaypoint.RouteLines == null ||
				flightPlan.CurrentTargetWaypoint.PreviousWaypoint == null)
			{
				CurrentRouteLineCourse = Angle.Null;
				// With no previous waypoint or route lines, the turn compares the bearing straight
				// to the target with the current course; the route course stays null.
				Turn = Geo.CourseDifference(CurrentBearing.Value, CurrentState.PersistentState.CurrentCourse);
			}
			else
			{
				bool found = false;

				// finding current waypoint AND ROUTE LINE
				//	we don't always have the last RouteLine in the list as current.
				//	we handle backtracking here.
				Coordinate lerpLoc = default(Coordinate);
				Coordinate loc = CurrentState.Aircraft.Location;

				// Walks from the previous real waypoint up to the waypoint before the target. The
				// break only leaves the inner loop, so a later waypoint with a matching line
				// overrides an earlier one, and the last match wins.
				Waypoint wp = flightPlan.CurrentTargetWaypoint.PreviousRealWaypoint;
				if(wp.RouteLines != null)
				{
					while(true)
					{
						if(wp.RouteLines != null)
						{
							foreach(WaypointList.RouteLine rl in wp.RouteLines)
							{
								IntegerFloats.Scalar10 lerp = rl.DFL.FindNormalizedDistanceFromStartLocation(loc, out lerpLoc);

								// this filters out FIX outbounds (who's RouteLines don't end at those fixes) 
								if(lerp._Units < 0 || lerp._Units > 1024)
									continue;

								_SetCurrentRouteLine(rl, loc, lerpLoc, lerp);
								found = true;
								break;
							}
						}

						// When the walk stops, wp is the last waypoint visited, which the
						// backtracking branch below uses.
						if(wp.NextWaypoint == null || wp.NextWaypoint == flightPlan.CurrentTargetWaypoint)
							break;
						wp = wp.NextWaypoint;
					}
				}

				// this is Backtracking code:
				//		can't find a route line - just use the last one
				//		we're on the direct route but in reverse
				if(!found)
				{
					// Projects onto the last route line of that waypoint. Only a position past the
					// line's end counts as backtracking; a position before its start leaves the
					// route-line fields as an earlier call set them.
					if(wp.RouteLines != null && wp.RouteLines.Count > 0)
					{
						WaypointList.RouteLine rl = wp.RouteLines[wp.RouteLines.Count - 1];
						IntegerFloats.Scalar10 lerp = rl.DFL.FindNormalizedDistanceFromStartLocation(loc, out lerpLoc);
						AreWeBacktracking = lerp._Units > 1024;
						if(AreWeBacktracking)
						{
							_SetCurrentRouteLine(rl, loc, lerpLoc, lerp);

							// reverse
							CurrentRouteLineCourse.Degrees += 180;
							// The course turns by 180 degrees and the side flips, so left and
							// right stay correct for travel in reverse.
							DistanceFromCurrentRouteLine.Feet = -DistanceFromCurrentRouteLine.Feet;
						}
					}
					else
					{
						AreWeBacktracking = false;
					}
				}
				else
				{
					AreWeBacktracking = false;
				}

				if(flightPlan.DisableTurnInfo)
				{
					CurrentRouteLineCourse = Angle.Null;
					Turn = Angle.Null;
				}
				else
				{
					Angle turn = Geo.CourseDifference(CurrentBearing.Value, CurrentState.PersistentState.CurrentCourse);

					// This code turns down the Left/Right prompt when we're turning towards the target - we're MOSTLY on course.
					// Code tightens the prompt range near the target - since the Turn degrees get small, and
					// the focus needs to be more precise near the target.
					if(TimeToNextWaypoint.HasValue && TimeToNextWaypoint.Value.Ticks < 99999999)
					{
						int msec = (int)TimeToNextWaypoint.Value.TotalMilliseconds;
						if(msec < 20000)
						{
							if(msec < 1500)
								msec = 1500;
							int degrees = Math.Abs(turn.Degrees);
							if(degrees > 2)
							{
								int hd = Math.Abs(Angle.FromRadians(Math.Atan(700.0 / msec)).Degrees) - 2;
								if(hd > 0)
								{
									int hd_max = degrees - 2;
									if(hd > hd_max)
										hd = hd_max;
									turn.Degrees = Math.Sign(turn.Degrees)*(degrees - hd);
									// Rebuilds the bearing from the course and the softened turn,
									// so the off-course check and the wind adjustment see the same
									// reduced turn.
									CurrentBearing = Angle.FromBaseUnits(CurrentState.PersistentState.CurrentCourse.BaseUnits - turn.BaseUnits);
								}
							}
						}
					}
					Turn = turn;
				}
			}

			if(CurrentRouteLineCourse.IsValid && CurrentBearing.HasValue)
			{
				int diff = CurrentBearing.Value.CalcDegreeDiffAbs(CurrentRouteLineCourse);
				// The shortest course difference is used, so courses either side of north (for
				// example 359 and 1) count as 2 degrees apart. Off course needs at least 5 degrees and
				// more than 1000 ft to the next waypoint.
				IsOffCourse = diff >= 5 && DistanceToNextWaypoint.Feet > 1000;
			}
			else
			{
				// A missing route course or bearing counts as off course.
				IsOffCourse = true;
			}
			return Turn;
		}

		//--------------------------------------
		private void _SetCurrentRouteLine(WaypointList.RouteLine line, Coordinate loc, Coordinate closestPoint, IntegerFloats.Scalar10 lerp)
		{
			CurrentRouteLine = line;
			CurrentRouteLineLerp = (float)lerp.Value;
			CurrentRouteLineCourse = line.Course;
			// The unsigned distance to the closest point on the line; the steps below give it a
			// sign for the side.
			DistanceFromCurrentRouteLine = Geo.FindDistance(loc, closestPoint, false);

			bool in_front_of;
			line.DFL.FindDistanceToLine(loc, out in_front_of);

			// plus/minus means left right
			if(line.Course.BaseUnits >= 0)
			{
				if(!in_front_of)
					DistanceFromCurrentRouteLine = Distance.FromFeet(-DistanceFromCurrentRouteLine.Feet);
			}
			else
			{
				if(in_front_of)
					DistanceFromCurrentRouteLine = Distance.FromFeet(-DistanceFromCurrentRouteLine.Feet);
			}
		}

		//=================================================================
		public void QueueUpdateFlightPlanStats(int msec)
		{
			// Zeroing the deadline lets the unforced delayed call do a full pass instead of only
			// QuickUpdate.
			_timeForNextUpdate = Time.Zero;
			Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(msec), delegate
			{
				UpdateFlightPlanStats(false);
			});
		}

		// this function is called too frequently - it's called before every map render (and other places)
		// so we only do most of the stuff once/second because it's constantly updating the screen.
		//--------------------------------------
		public bool UpdateFlightPlanStats(bool forced = false)
		{
			// Exceptions are logged and reported as false, so they do not leave this method, for
			// example into the render event handler.
			try
			{
				return _UpdateFlightPlanStats(forced);
			}
			catch (Exception ex)
			{
				Log.Error("UpdateFlightPlanStats() - failed with exception: {0}", ex);
				return false;
			}
		}

		//--------------------------------------
		bool _UpdateFlightPlanStats(bool forced)
		{
			FlightPlan flightPlan = CurrentState.FlightPlan;
			AircraftState ac = CurrentState.Aircraft;
			
			if(!forced && Time.ApplicationTime < _timeForNextUpdate)
			{
				// The throttled path keeps the turn prompt live and marks the data dirty for the
				// next EnsureUpdated.
				QuickUpdate(flightPlan);
				_isDirty = true;
				return false;
			}
			// A pass at 12000 ms allows the next unforced full pass at 13000 ms and forces one at
			// 17000 ms.
			_timeForNextUpdate = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + 1000);
			_maxTimeForNextUpdate = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + 5000);
			_isDirty = false;

			if(flightPlan != null && flightPlan.Route.Count > 0)
			{
				// The target is detected before it is compared with the last one seen, so a switch
				// is caught on this pass.
				CurrentState.FlightPlan.AutoDetectTarget();

				if(flightPlan.CurrentTargetWaypoint != _lastTargetWaypoint)
				{
					// Clears the VMG history under a lock. Zeroing the ETE timer makes the new
					// leg's estimate log at once.
					Lock.Execute(_VMGaverager, "ResetAverager", delegate()
					{
						_VMGaverager.Reset();
					}, 300);
					_lastTargetWaypoint = flightPlan.CurrentTargetWaypoint;
					_TimeToLogNextETE = Time.Zero;
				}

				if(flightPlan.CurrentTargetWaypoint == null)
				{
					CurrentBearing = null;
					// With no target, the whole route length is the remaining distance, and the
					// other per-target fields keep their old values.
					DistanceRemaining = flightPlan.Route.TotalDistance;
				}
				else
				{
					Distance dist; Angle course;
					Geo.FindDistanceCourse(CurrentState.PersistentState.CurrentLocation, flightPlan.CurrentTargetWaypoint.Location, out dist, out course);

					CurrentBearing = course;
					DistanceToNextWaypoint = dist;

					Distance diff_dist;
					Angle diff_course;
					Waypoint wp = flightPlan.CurrentTargetWaypoint;
					Waypoint landingWaypoint = wp.CanLandHere ? wp : null;
					// -1 NM marks "none found yet"; the loop records only the first later
					// landing-and-takeoff waypoint.
					Distance landingDist = (wp.IsAirportLanding && wp.IsTakeOffLocation ? dist : Distance.FromNauticalMiles(-1));
					// Adds up the legs: 5 NM to the target plus legs of 10 and 8 NM gives 23 NM.
					while(wp.NextWaypoint != null)
					{
						Geo.FindDistanceCourse(wp.Location, wp.NextWaypoint.Location, out diff_dist, out diff_course);
						dist += diff_dist;
						wp = wp.NextWaypoint;

						if(wp.IsAirportLanding && wp.IsTakeOffLocation && landingDist.Feet < 0)
						{
							landingWaypoint = wp;
							landingDist = dist;
						}
					}
					NextLandingPoint = landingWaypoint;
					if(NextLandingPoint != null && landingDist.IsValid)
					{
						// Ends the landing distance 3000 ft short with a 300 ft floor: 10000 ft
						// becomes 7000 ft, and 2500 ft becomes 300 ft.
						landingDist.Feet -= 3000;
						if(landingDist.Feet < 300)
							landingDist.Feet = 300;
					}
					DistanceToNextLandingPoint = (dist.Feet >= 0 ? landingDist : Distance.Null);

					wp = flightPlan.CurrentDepartureWaypoint;
					while(wp != null && !wp.IsTakeOffLocation)
						wp = wp.PreviousWaypoint;
					if(wp != null && wp.IsTakeOffLocation)
					{
						PreviousTakeoffPoint = wp;
						DistanceFromPreviousTakeoffPoint = Distance.BetweenCoords(wp.Location, CurrentState.PersistentState.CurrentLocation);
					}
					else
					{
						PreviousTakeoffPoint = null;
						DistanceFromPreviousTakeoffPoint = Distance.Null;
					}
					DistanceRemaining = dist;

					// Assigning here can start or clear the missed-approach option through the
					// setter.
					CurrentWaypoint = flightPlan.CurrentTargetWaypoint;
					CurrentWaypointName = flightPlan.CurrentTargetWaypoint.DisplayName;

					if(flightPlan.CurrentDepartureWaypoint != null && !flightPlan.DisableTurnInfo)
					{
						// This uses the route line chosen by an earlier QuickUpdate, because
						// QuickUpdate runs only after this step on the current pass.
						if(CurrentRouteLine != null)
							CrossTrackError = CalculateCrossTrackError();
						else
							CrossTrackError = Distance.Null;											
					} else
						CrossTrackError = Distance.Null;

					// QuickUpdate now sees the fresh bearing and distance but the
					// TimeToNextWaypoint from the previous pass.
					Angle turn = QuickUpdate(flightPlan);
					bool isTurning = Math.Abs(turn.Degrees) > 30;
					if(ac.Speed.Knots != 0)
					{
						_GroundSpeedAverager.AddValue(ac.Speed.Knots);
						AvgGroundSpeed = Speed.FromKnots(_GroundSpeedAverager.Average);
						Speed speed = AvgGroundSpeed.Value;
						// For turns over 30 degrees, the estimate uses the wind along the new
						// bearing rather than the current course.
						if(Turn.IsValid && isTurning && Winds.Database.IsReadyForUse && ac.Altitude.IsValid && ac.Location.IsValid)
						{
							// assumed former groundspeed was from the wind, and adjust speed
							Winds.Wind wind = Winds.Database.Instance.GetData(0, ac.Altitude, ac.Location);
							if(!wind.IsNull)
							{
								Angle crs1 = Angle.FromBaseUnits(CurrentState.PersistentState.CurrentCourse.BaseUnits - wind.Direction.BaseUnits);
								double f1 = -crs1.CosOf();
								int d1 = (int)(wind.Speed.Knots * f1);
								// Example: 100 kt ground speed with 20 kt wind from 360 on course
								// 360 gives f1 = -1, d1 = -20 and speed2 = 120. A new bearing of
								// 180 gives f2 = 1 and d2 = 20, so the speed becomes 140 kt.
								Speed speed2 = Speed.FromKnots(speed.Knots - d1);

								// CurrentBearing is adjusted to the turn direction
								Angle crs2 = Angle.FromBaseUnits(CurrentBearing.Value.BaseUnits - wind.Direction.BaseUnits);
								double f2 = -crs2.CosOf();
								int d2 = (int)(wind.Speed.Knots * f2);
								speed = Speed.FromKnots(speed2.Knots + d2);
								if(speed.Knots <= 0)
									Log.WarnLimited("Wind Too Strong: {0}, {1}, {2} - {3} => {4} + {5} => {6}", ac.Speed.Knots, wind.Speed.Knots, AvgGroundSpeed.Value, d1, speed2, d2, speed.Knots);
							}
						}
						if(speed.Knots > 0 && DistanceRemaining.IsValid && DistanceRemaining.Feet > 0)
						{
							// Hours are converted to seconds: 30 NM at 120 kt gives 900 s.
							TimeRemaining = TimeSpan.FromSeconds(3600 * DistanceRemaining.InNauticalMiles / speed.Knots);
							TimeToNextWaypoint = TimeSpan.FromSeconds(3600 * DistanceToNextWaypoint.InNauticalMiles / speed.Knots);
							// Logs at most once every 180 seconds per leg.
							if(Time.ApplicationTime > _TimeToLogNextETE)
							{
								_TimeToLogNextETE = Time.ApplicationTime + Time.FromSeconds(180);
								Log.Info("ETE Next/Final: {0}, {1} => {2}, {3} => {4}", speed.Knots, DistanceToNextWaypoint, TimeToNextWaypoint, DistanceRemaining, TimeRemaining);
							}
						} else
						{
							// With no usable speed or no distance left, the remaining time reads
							// as MaxValue and the time to the next waypoint is cleared.
							TimeRemaining = TimeSpan.MaxValue;
							TimeToNextWaypoint = null;
						}
					}
					else
					{
						TimeRemaining = null;
						TimeToNextWaypoint = null;
						AvgGroundSpeed = null;
					}
					if(Turn.IsValid)
					{
						if(TimeToStartProcessingVMG.IsValid)
						{
							// The delay ends once its time passes, or early once the aircraft
							// points within 7 degrees of the target.
							if(Time.ApplicationTime > TimeToStartProcessingVMG || (Math.Abs(turn.Degrees) <= 7))
								TimeToStartProcessingVMG = Time.Null;
						}
						if(TimeToStartProcessingVMG.IsNull)
						{
							Vmg = Speed.FromKnots(turn.CosOf() * ac.Speed.Knots);
							_VMGaverager.AddValue(Vmg.Value.Knots);
							AvgVmg = Speed.FromKnots(_VMGaverager.Average);
						}
					}
					else
					{
						Vmg = null;
						AvgVmg = null;
					}
				}

				// BearingFinal is the bearing to the route's last waypoint, whether or not there
				// is a target.
				Waypoint dest = flightPlan.Route.LastWaypoint;
				if(dest != null)
				{
					Distance dist; Angle course;
					Geo.FindDistanceCourse(CurrentState.PersistentState.CurrentLocation, dest.Location, out dist, out course);
					
					BearingFinal = course;
				}
				DataValid = true;
			}
			else
			{
				if(flightPlan != null)
					flightPlan.SetCurrentTargetWaypoint(null, "FlightPlanEmpty");
				CurrentBearing = null;
				BearingFinal = null;
				NextLandingPoint = null;
				DataValid = false;
			}

			// Not really necessary to time-out the missed approach option, but it's kinda cleaner this way.
			if(ActiveApproachFAF != null)
			{
				if(!FlightPhaseManager.Instance.IsInFlight)
					ActiveApproachFAF = null;
				else if(FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone || (_currentWaypoint != null && _currentWaypoint.ProcedureOwner == ActiveApproachFAF.ProcedureOwner))
					_missOptionExpiration = Time.ApplicationTime + Time.FromSeconds(60);
			}
			
			return DataValid;
		}

		//--------------------------------------
		Distance CalculateCrossTrackError()
		{
			Distance result = Distance.Null;
			// Inside the active turn's radius the error is measured from the turn arc; outside it,
			// from the current route line.
			if (WithinComplexTurnRadius())
			{
				result = CalculateCrossTrackErrorFromTurn();
			}
			else
			{
				result = CalculateCrossTrackErrorFromRouteLine();
			}
			return result;
		}
		
		private Distance CalculateCrossTrackErrorFromTurn()
		{
			Distance dist = Distance.BetweenCoords(FlightPhaseManager.Instance.ActiveTurn_ArcPoint, CurrentState.PersistentState.CurrentLocation);
			Distance result;
			// With a 2000 ft arc radius and the aircraft 1800 ft from the arc point, a right turn
			// gives +200 ft and a left turn -200 ft.
			if (FlightPhaseManager.Instance.ActiveTurn_IsRightTurn)
			{
				result = (FlightPhaseManager.Instance.ActiveTurn_ArcRadius - dist);
			}
			else
			{
				result = (dist - FlightPhaseManager.Instance.ActiveTurn_ArcRadius);
			}
			return result;
		}
		
		private Distance CalculateCrossTrackErrorFromRouteLine()
		{
			// Needs CurrentRouteLine to be set, which the caller checks.
			Coordinate closestPoint = Instance.CurrentRouteLine.DFL.FindClosestPoint(CurrentState.PersistentState.CurrentLocation);
			Distance closestPointDistance = Coordinate.FindDistanceTo(CurrentState.PersistentState.CurrentLocation, closestPoint);
			if(closestPointDistance.Feet != 0)
			{
				// the sign of the dot product tells which side of the route line we are on
				Coordinate vector1 = CurrentState.PersistentState.CurrentLocation - closestPoint;
				Coordinate vector2 = closestPoint - CurrentState.FlightPlan.CurrentDepartureWaypoint.Location;
				// Builds a perpendicular to the departure-to-closest-point direction by swapping
				// the components and negating one. The 64-bit products keep the dot product from
				// overflowing int range.
				Coordinate rotateVector2 = Coordinate.FromBaseUnits(-(vector2.Longitude.BaseUnits), vector2.Latitude.BaseUnits);
				long dotProduct = ((long)vector1.Latitude.BaseUnits * (long)rotateVector2.Latitude.BaseUnits) + ((long)vector1.Longitude.BaseUnits * (long)rotateVector2.Longitude.BaseUnits);
				if(dotProduct < 0)
					closestPointDistance.Feet *= -1;
			}
			return closestPointDistance;
		}

		//--------------------------------------
		bool WithinComplexTurnRadius()
		{
			// True only while a turn waypoint is active and the aircraft is within that turn's
			// radius of it.
			if(FlightPhaseManager.Instance.ActiveTurnWaypoint_Location != Coordinate.Null &&
				Distance.BetweenCoords(FlightPhaseManager.Instance.ActiveTurnWaypoint_Location, CurrentState.PersistentState.CurrentLocation) < FlightPhaseManager.Instance.ActiveTurn_Radius)
			{
				return true;
			}
			return false;
		}

		//--------------------------------------
		void _OnCurrentWaypointChanging(Waypoint newCurrent)
		{
			// While the option is showing, a waypoint change only clears it: when out of flight,
			// or when the 60-second extension has lapsed.
			if(ShouldShowMissedOption)
			{
				if(!FlightPhaseManager.Instance.IsInFlight)
				{
					ActiveApproachFAF = null;
					return;
				}
				if(Time.ApplicationTime > _missOptionExpiration)
				{
					ActiveApproachFAF = null;
					return;
				}
			}
			else if(_currentWaypoint != null)
			{
				var po = newCurrent.ProcedureOwner;
				if(po != null && po.PlateType == Charts.Type.Approach)
				{
					// The assumed approach is the new current wp -- and we need to find its FAF and show the Missed choices option
					Waypoint fix = newCurrent;
					bool hasFaf = false;
					// Walks forward from the new waypoint, skipping pseudo waypoints and stopping
					// at the first waypoint of another procedure. The option is set only if an FAF
					// of the same approach is reached.
					while(fix != null)
					{
						if(fix.IsPseudoWaypoint)
						{
							fix = fix.NextWaypoint;
							continue;
						}
						if(fix.ProcedureOwner != po)
							break;
						if(fix.ProcedureElement != null && fix.ProcedureElement.IsFAF)
						{
							hasFaf = true;
							break;
						}
						fix = fix.NextWaypoint;
					}
					if(hasFaf)
						ActiveApproachFAF = fix;
				}
			}
		}
	}
}
