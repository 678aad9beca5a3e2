/*
 * Picks cruise target altitudes for the plan's route by setting trial altitudes on the waypoints,
 * letting UpdateRouteData recompute the route, and comparing the resulting times. _Optimize first
 * builds an ascending list of candidate altitudes for each key waypoint, indexed the same way as
 * the key list. Each list is bounded below by terrain clearance and fixed altitudes ahead, and
 * above by a descent-based ceiling, the climb reachable since takeoff and path-element limits. It
 * then weighs one altitude for the whole route, one altitude per flight between takeoffs, and a
 * choice per leg, and keeps the fastest. Every comparison goes through _AccessBestFlightAltitude,
 * so trial runs leave the route's altitudes changed until a later step overwrites them.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;

using System.Diagnostics.Contracts;

using static lorriRo.Utilities;
using System.ComponentModel;
using static lorriRo.ArincDB;
using System.Collections.Concurrent;

namespace lorriRo {
	public partial class FlightPlan {
		public partial class AltitudeOptimizer {

			/// <summary>
			/// Returns false when a single altitude was requested but _CanOptimizeSimple rejects
			/// the route, or when _Optimize_Simple finds no valid altitude; otherwise returns true.
			/// useSingleAltitude is passed by ref and is forced true for the caller when fewer than
			/// two key waypoints exist.
			/// </summary>
			private bool _Optimize(ref bool useSingleAltitude, bool isIFR)		// all times in milliseconds
			{
				WaypointList.CurrentFlightPlanRoute = Plan.Route;
				foreach (Waypoint wp in Plan.Route) {
					// Each waypoint starts with no target or expected altitude; the two out flags
					// from DetermineIfWaypointIsNE are not read here.
					wp.TargetAltitude = Altitude.Null;
					wp.ExpectedAltitude = Altitude.Null;
					bool isMaximallyNE, isPartlyNE;
					DetermineIfWaypointIsNE(wp, out isMaximallyNE, out isPartlyNE);
				}

				Plan.EnsureReasonableAltitude(true);
				List<KeyWaypoint> waypoints = _FindKeyWaypoints();
				int count = waypoints.Count;
				useSingleAltitude |= count < 2;

				Plan.Route.RemoveUnnecessaryTargetAltitudes(true);
				Plan.Route.DoFullAnalysisNextTime = true;
				Plan.Route.UpdateRouteData();
				Logit("Starting2 : " + Plan.Route.Count.ToString());

				// Step 1. Check for CannotOptimize at any waypoints
				bool cannotOptimize = false;
				// One waypoint whose target altitude cannot be optimized is enough to rule out the
				// whole-route uniform altitude later: it skips _FindOptimizeSingleAltitude and
				// sets simpleMinTime to its maximum.
				foreach (Waypoint wp in Plan.Route) {
					if (!wp.CanOptimizeTargetAltitude)
						cannotOptimize = true;
				}

				// Step 2. Optimize altitude if requested
				if (useSingleAltitude) {
					if (_CanOptimizeSimple())
						return _Optimize_Simple(isIFR);

					iMessageBox.ShowModal(null, "lorriRo cannot determine a single optimum altitude for a Flight plan with more than one landing and which meanders East-West.  Please select 'Multiple Altitudes' for lorriRo optimization of altitude.", "Single Altitude Optimization Failed", iMessageBox.Buttons.OK);
					return false; }

				Logit("Starting4");
				Waypoint lastWp = Plan.Route.LastWaypoint;
				Time totalTime = lastWp.TimeOffsetFromStart;
				Altitude lowestAlt = Data.Elevations.MaxElevation + MinAGL;
				lowestAlt = Altitude.FromFeet(MathUtil.SnapToIncrement(lowestAlt.Feet, 1000));


				KeyWaypoint[] keywaysList = new KeyWaypoint[waypoints.Count];
				int[][] wpAltitudes = new int[waypoints.Count][];
				int keyIdx = -1;
				List<int> altitudes = new List<int>(20);
				List<int> prevAltOptions = new List<int>(20);
				Altitude prevKeyWPAlt = Altitude.Null;

				// keyIdx keeps keywaysList and wpAltitudes aligned with waypoints. A key with no
				// following real waypoint leaves its wpAltitudes entry null and its
				// Min/MaxAltitude unset.
				foreach(KeyWaypoint key in waypoints) {
					Waypoint wp = key.Waypoint;

					++keyIdx;
					keywaysList[keyIdx] = key;

				Waypoint nextKeyWP = wp.NextRealWaypoint;
					if (nextKeyWP != null) {
						bool ne = !isIFR;		// flight from the waypoint to the next keyWp is northeasterly?
						int minFeet;
						// Floor for this key: highest terrain up to the next key plus MinAGL,
						// rounded up in 500 ft steps. For example, 3,240 ft terrain with a 1,000
						// ft MinAGL gives 4,240 ft, which becomes 4,500 ft.
						Altitude minAlt = Altitude.FromFeet(key.MaxElevationToNextKey.Feet + MinAGL.Feet);
						minAlt = minAlt.RoundUp(Altitude.FromFeet(500));
						minFeet = minAlt.Feet;

						// Scans ahead up to the next landing. A fixed, non-optimizable altitude
						// more than 1,000 ft above the floor raises minFeet to 1,000 ft below it,
						// then stops the scan. With minFeet 4,500 and a fixed 7,000, minFeet
						// becomes 6,000. Lower fixed altitudes do not change minFeet.
						for(Waypoint nextWp = nextKeyWP; nextWp != null; nextWp = nextWp.NextWaypoint) {
							if (nextWp.IsAirportLanding)
								break;
							if (!nextWp.CanOptimizeTargetAltitude) {
								minAlt = nextWp._TargetAltitudeSet;
								if(minAlt.Feet > minFeet + 1000) {
									minAlt = nextWp._TargetAltitudeSet;
									minFeet = minAlt.Feet - 1000;
									break;
								}
							}
						}

						// The ceiling is never below the floor. GetLowestFRAltitudeFt may change
						// it further and reports whether an FR route applies to the candidate
						// search.
						Altitude maxAltitude = _FindMaxAltitudeForWaypoint(wp);
						if (maxAltitude.Feet < minFeet) {
							maxAltitude.Feet = minFeet; }

						maxAltitude.Feet = GetLowestFRAltitudeFt(maxAltitude.Feet, wp, out bool isFRRoute);

						// Within one flight, a key's ceiling is not lower than the previous key's
						// ceiling. Resetting at a takeoff keeps one flight's ceiling from carrying
						// into the next.
						if (!wp.IsTakeOffLocation && prevKeyWPAlt.IsValid && maxAltitude < prevKeyWPAlt)
							maxAltitude = prevKeyWPAlt;

						if (wp.IsTakeOffLocation)
							prevKeyWPAlt = Altitude.Null;
						else prevKeyWPAlt = maxAltitude;

						prevAltOptions.Clear();

						// A path element's minimum is raised to the terrain floor, and its maximum
						// is capped at the computed ceiling. If either limit is missing, minFeet
						// or maxAltitude takes its place.
						ArincDB.IPathElement pathEle = wp.PathElement;
						if (pathEle != null) {
							Altitude defMin = pathEle.GetMinimumAltitude();
							if (defMin.IsValid && defMin.Feet < minFeet)
								defMin.Feet = minFeet;
							Waypoint prevWp = wp.PreviousWaypoint;
							// When the previous waypoint is the same named object at the same
							// location, the higher of the two path-element minimums applies.
							if(prevWp != null && prevWp.ObjectShortName == wp.ObjectShortName && wp.Location == prevWp.Location) 
							{
								ArincDB.IPathElement prevPathEle = prevWp.PathElement;
								if(prevPathEle != null) {
									Altitude prevDefMin = prevPathEle.GetMinimumAltitude();
									if(prevDefMin.IsValid) {
										if(defMin.IsNull || defMin < prevDefMin) {
											defMin = prevDefMin;
										}
									}
								}
							}
							Altitude defMax = pathEle.GetMaximumAltitude();
							if(defMax.IsValid && defMax > maxAltitude)
								defMax = maxAltitude;
							if(defMin.IsValid) {
								if(defMax.IsValid)
									FindAltitudeCandidates(prevAltOptions, isFRRoute, ne, defMin.Feet, defMax, key.MinElevationToNextKey);
								else FindAltitudeCandidates(prevAltOptions, isFRRoute, ne, defMin.Feet, maxAltitude, key.MinElevationToNextKey);
							}
							else if(defMax.IsValid)
								FindAltitudeCandidates(prevAltOptions, isFRRoute, ne, minFeet, defMax, key.MinElevationToNextKey);
							else FindAltitudeCandidates(prevAltOptions, isFRRoute, ne, minFeet, maxAltitude, key.MinElevationToNextKey);
						}
						else FindAltitudeCandidates(prevAltOptions, isFRRoute, ne, minFeet, maxAltitude, key.MinElevationToNextKey);


						// Merges into the previous key's ascending options every current option
						// that falls strictly inside one of its gaps, walking both lists from the
						// top. For example, previous [3000, 5000, 7000] and current [4000, 6000,
						// 9000]: 9000 is at or above the top and is skipped, 6000 is inserted
						// between 5000 and 7000, and 4000 between 3000 and 5000. The result is
						// [3000, 4000, 5000, 6000, 7000]. Values equal to existing ones, or
						// outside the previous range, are not added, so the previous key's
						// Min/MaxAltitude still hold.
						if(altitudes.Count > 1 && prevAltOptions.Count > 0) {
							int auth = altitudes.Count - 2;
							int bth = altitudes[auth + 1];
							int dth = prevAltOptions.Count - 1;
							int eth = prevAltOptions[dth];
							bool changed = false;
							while(dth >= 0 && auth >= 0) {
								int cth = altitudes[auth];
								eth = prevAltOptions[dth];
								if (eth >= bth)
									dth--;
								else if (eth <= cth) { 
									auth--;
									bth = cth;
									}
								else { 
									changed = true;
									altitudes.Insert(auth + 1, eth);
									dth--;
									}
								}

							if (changed) {
								if (altitudes.Count == 0)
									Log.Warn("AltitudeOptimize() - 0 PREVIOUS altitudes: {0}, {1}", keyIdx, key);
								wpAltitudes[keyIdx - 1] = altitudes.ToArray();
								}
							}

						if (prevAltOptions.Count == 0)
							Log.Warn("AltitudeOptimize() - 0 altitudes: {0}, {1}", keyIdx, key);
						// Min and max come from the first and last entries, which relies on the
						// list being ascending.
						wpAltitudes[keyIdx] = prevAltOptions.ToArray();
						if (prevAltOptions.Count > 0) {
							keywaysList[keyIdx].MinAltitude = Altitude.FromFeet(prevAltOptions[0]);
							keywaysList[keyIdx].MaxAltitude = Altitude.FromFeet(prevAltOptions[prevAltOptions.Count - 1]);
							}
						// altitudes now holds this key's options, which the next key's merge
						// extends.
						altitudes.Clear();
						altitudes.AddRange(prevAltOptions);
					}
				}


				Logit("Starting4b - " + keywaysList.Length.ToString() + " : " + Plan.Route.Count.ToString());
				int maxLowestOptionFt = 0;
				int maxHighestOptionFt = 0;
				// Over all keys, takes the highest lowest option and the highest top option. For
				// example, [3000..9000] and [5000..8000] give 5,000 and 9,000 ft. These bound the
				// whole-route search.
				foreach(int[] vAlt in wpAltitudes) {
					if (vAlt == null || vAlt.Length == 0)
						continue;
					int vStrt = vAlt[0];
					if (vStrt > maxLowestOptionFt)
						maxLowestOptionFt = vStrt;
					int vEnd = vAlt[vAlt.Length - 1];
					if (vEnd > maxHighestOptionFt)
						maxHighestOptionFt = vEnd;
					}




				// The 200-hour start value only serves as a first time for the comparison to beat.
				// With more than one landing, bestSimpleAlt stays Null.
				Time simpleMinTime = Time.FromHours(200);
				Altitude bestSimpleAlt = Altitude.Null;
				if(Plan.Route.GetLandingCount() == 1 && !cannotOptimize) {
					bestSimpleAlt = _FindOptimizeSingleAltitude(ref simpleMinTime, isIFR, Altitude.FromFeet(maxLowestOptionFt), Altitude.FromFeet(maxHighestOptionFt));
					}



				Logit("Starting5 - " + keywaysList.Length.ToString() + " : " + Plan.Route.Count.ToString());

				// Setting the maximum time means the uniform altitude is not preferred by the
				// final time comparison in _FindOptimizeAltitudes.
				if (cannotOptimize)
					simpleMinTime = Time.MaximumValue;
				_FindOptimizeAltitudes(bestSimpleAlt, simpleMinTime, keywaysList, wpAltitudes);

				Plan.RemoveVerticalZigZags();



				// The final pass lifts any set target below its key's MinAltitude, and forces
				// approach-specified waypoints to their path element's minimum.
				foreach (KeyWaypoint key in waypoints) {
					var currSetAlt = key.Waypoint._TargetAltitudeSet;
					if (currSetAlt.IsValid && key.Waypoint._TargetAltitudeSet < key.MinAltitude)
						key.Waypoint.UserSetTargetAltitude(key.MinAltitude);
					if (key.Waypoint.IsTargetAltitudeSpecifiedByApproachElement) {
						Altitude minAlt = key.Waypoint.PathElement.GetMinimumAltitude();
						if (minAlt.IsValid && key.Waypoint.TargetAltitude != minAlt)
							key.Waypoint.UserSetTargetAltitude(minAlt);
					}
				}
				return true;
				}

			/// <summary>
			/// Caller must ensure wp.NextWaypoint is non-null, because it is read before the loop.
			/// Distance runs from the previous takeoff through the following legs to the next
			/// takeoff or the last waypoint. The highest terrain over those legs feeds
			/// _GetMaxAltitudeForFlightLength.
			/// </summary>
			private Altitude _FindMaxAltitudeForWaypoint(Waypoint wp)		// run when wp.NextRealWaypoint != null
			{
				Waypoint prevTakeOff = wp.PreviousTakeOffLocation;
				Waypoint wpend = wp.NextWaypoint;
				Distance flightLength = wp.DistanceToPreviousTakeoff();
				Distance result = flightLength + wpend.DistanceFromPreviousWaypoint;
				Altitude maxElevation = wp.MaxElevationToNextWaypoint;
				if(maxElevation.IsNull)
					maxElevation = wp.GroundElevation;

				while(wpend != null && (!wpend.IsTakeOffLocation && wpend.NextWaypoint != null)) {
					if(wpend.MaxElevationToNextWaypoint > maxElevation) {
						maxElevation = wpend.MaxElevationToNextWaypoint;
					}
					wpend = wpend.NextWaypoint;
					result += wpend.DistanceFromPreviousWaypoint;
				}

				Altitude maxAlt = _GetMaxAltitudeForFlightLength(result, maxElevation);

				// Away from a takeoff or procedural runway, the ceiling is also capped at what can
				// be climbed since the previous takeoff.
				if(!wp.IsTakeOffLocation && !wp.IsProceduralRunway) {
					// must be ascending, then
					float climbSlope = AircraftProfile.Current.GetClimbSlope(wp);
					int agl = 500;
					Altitude walt;
					Altitude takeOffElevation = prevTakeOff.GroundElevation;
					// Takeoff elevation plus 500 ft plus climbSlope times distance flown, rounded
					// up in 500 ft steps. With an 800 ft field, slope 0.05 and 30,000 ft flown,
					// this is 800 + 500 + 1,500 = 2,800, giving 3,000 ft.
					walt = Altitude.FromFeet((agl + takeOffElevation.Feet + (int)(climbSlope * flightLength.Feet)));
					Altitude maxWP = walt.RoundUp(Altitude.FromFeet(500));
					if (maxAlt > maxWP) {
						maxAlt = maxWP;
						}
					}
				return maxAlt;
				}

			/// <summary>
			/// The climb allowed above maxElevation is 3/7 of the flight length divided by the
			/// ground distance per foot of descent, and at least MinAGL + 1,000 ft. For example,
			/// 500 fpm and 120 kt at 6,076 ft per nautical mile give 7·729,120 / (3·30,000) = 56. A
			/// 303,800 ft flight then allows 5,425 ft above maxElevation.
			/// </summary>
			private Altitude _GetMaxAltitudeForFlightLength(Distance flightLength, Altitude maxElevation) {
				var acProfile = AircraftProfile.Current;
				int descentFeetPerHour = acProfile.DescentRateFPM * 60;
				int descentGroundFeetPerHour = acProfile.DescendSpeedKnots * Distance.FeetPerNauticalMileRounded;
				int routeFeetPerCruiseFoot = (7 * descentGroundFeetPerHour) / (3 * descentFeetPerHour);
				// Integer division truncates. A zero descent rate makes routeFeetPerCruiseFoot or this division
				// throw.
				Altitude result = Altitude.FromFeet(flightLength.Feet / routeFeetPerCruiseFoot);
				int minFromTakeOff = this.MinAGL.Feet + 1000;
				if (result.Feet < minFromTakeOff)
					result.Feet = minFromTakeOff;
				return maxElevation + result;
				}

			/// <summary>
			/// Searches all altitudes with no outside bounds. A valid result is applied to every
			/// waypoint.
			/// </summary>
			private bool _Optimize_Simple(bool isIFR) {
				Time minTime = Time.FromHours(200);
				Altitude optAlt = _FindOptimizeSingleAltitude(ref minTime, isIFR, Altitude.Zero, Altitude.MaximumAltitude);
				// set single altitude

				if (optAlt.IsValid)
					Plan.Route.SetAllUniformAltitude(optAlt, true);
				return optAlt.IsValid;
				}

			/// <summary>
			/// Trial altitudes are written to the whole route, which is left at the last altitude
			/// tried. Only the returned best is meaningful, and minTime receives its time.
			/// </summary>
			private Altitude _FindOptimizeSingleAltitude(ref Time minTime, bool isIFR, Altitude lowestAlt, Altitude highestAlt) 		// all times in milliseconds
				{
				Waypoint lastWp = Plan.Route.LastWaypoint;
				Altitude MinMaxCruiseAlt = Altitude.FromFeet(AircraftProfile.Current.ServiceCeiling);
				Distance remainingDist = Plan.Route.TotalDistance;
				// remainingDist becomes the shortest takeoff-to-takeoff distance, or the route
				// total if that is shorter. So the ceiling suits the shortest flight over the
				// highest terrain.
				foreach (Waypoint wp in Plan.Route) {
					if (wp.IsTakeOffLocation && wp.PreviousTakeOffLocation != null) {
						Distance flightDist = wp.DistanceFromPreviousWaypoint + wp.PreviousWaypoint.DistanceToPreviousTakeoff();
						if (flightDist < remainingDist)
							remainingDist = flightDist;
						}
					}
				// The ceiling is the lowest of service ceiling, highestAlt and the flight-length
				// limit. It is never less than 3,500 ft above the highest terrain.
				if (MinMaxCruiseAlt > highestAlt)
					MinMaxCruiseAlt = highestAlt;
				Altitude result = _GetMaxAltitudeForFlightLength(remainingDist, Data.Elevations.MaxElevation);
				if (MinMaxCruiseAlt > result)
					MinMaxCruiseAlt = result;
				Altitude maxElevation = Data.Elevations.MaxElevation;
				Altitude minAlt = maxElevation + MinAGL;
				if (minAlt < lowestAlt)
					minAlt = lowestAlt;
				Altitude minCeiling = maxElevation + Altitude.FromFeet(3500);
				if (MinMaxCruiseAlt.Feet < minCeiling.Feet)
					MinMaxCruiseAlt = minCeiling;
				Altitude testAlt = maxElevation + Altitude.FromFeet(2000);
				testAlt = Altitude.FromFeet(MathUtil.SnapToIncrement(testAlt.Feet, 1000));
				Altitude bestSimpleAlt = Altitude.Null;
				// The start is 1,000 ft when IsNorthEast(last, first) is true, otherwise 2,000 ft,
				// with 500 ft added when not IFR. Stepping by 2,000 then yields odd or even
				// thousands, plus 500 for VFR.
				bool isNorthEast = lorriRo.Utilities.Geo.IsNorthEast(Plan.Route.LastWaypoint.Location, Plan.Route.FirstWaypoint.Location);
				bool ne = !isIFR;
				if (isNorthEast)
					testAlt.Feet = 1000;
				else testAlt.Feet = 2000;
				if (ne)
					testAlt.Feet += 500;
				// Altitudes below minAlt are stepped over without being timed.
				while (testAlt <= MinMaxCruiseAlt) {
					if (testAlt >= minAlt) {
						Plan.Route.SetAllUniformAltitude(testAlt, true);
						Plan.Route.AllowOptimization = true;
						Plan.Route.UpdateRouteData(true);
						Time ft = lastWp.TimeOffsetFromStart;
						_AccessBestFlightAltitude(testAlt, ft, ref bestSimpleAlt, ref minTime, false);
						}
					testAlt.Feet += 2000;
					}
				return bestSimpleAlt;
				}

			/// <summary>
			/// Keys are processed in order, and each leg's chosen altitude carries into the next
			/// leg as chosenAlt. wpAltitudes must be indexed like waypoints.
			/// </summary>
			private void _FindOptimizeAltitudes(Altitude bestSimpleAlt, Time simpleMinTime, KeyWaypoint[] waypoints, int[][] wpAltitudes) {
				int waypointsIndex = 0;
				Altitude chosenAlt = bestSimpleAlt;

				Waypoint LastWaypoint = Plan.Route.LastWaypoint;
				List<LegEntry> sglAltList = null;
				Time sglAltMinTime = Time.MaximumValue;

				Logit("findAltitudes1");
				// With several landings, one altitude per flight is found first. Its arrival time
				// is kept for comparison against the per-leg result.
				if(Plan.Route.GetLandingCount() > 1) {
					sglAltList = _FindBestSingleAltitudePerTakeOff(bestSimpleAlt, simpleMinTime, waypoints, wpAltitudes);
					sglAltMinTime = LastWaypoint.TimeOffsetFromStart;
				}

				Logit("findAltitudes2");
				foreach(KeyWaypoint key in waypoints) {
					int[] altOptions = wpAltitudes[waypointsIndex];
					_FindOptimumAltitudeForLeg(key, key.NextKeyWaypoint, ref chosenAlt, altOptions);
					Logit("findAltitude-LEG!: " + key.Waypoint.Index.ToString() + ", " + key.Waypoint.DistanceFromPreviousWaypoint.ToString() + ", " + key.Waypoint.DisplayName);
					waypointsIndex++;
				}


				Logit("findAltitudes3");
				// Expands per-key options to every route waypoint. Each waypoint uses the options
				// of the latest key at or before it, matched by reference.
				if (waypoints.Length > 0) {
					int[][] wpAltOpts = new int[Plan.Route.Count][];
					int[] aoptsAtIndex = wpAltitudes[0];
					int keyIdx = 1;
					wpAltOpts[0] = aoptsAtIndex;

					for(int wpInd = 1; wpInd < Plan.Route.Count; ++wpInd) {
						KeyWaypoint keyAtIndex = keyIdx < waypoints.Length ? waypoints[keyIdx] : null;
						Waypoint currWp = Plan.Route[wpInd];
						if(keyAtIndex != null && (object)keyAtIndex.Waypoint == (object)currWp) {
							aoptsAtIndex = wpAltitudes[keyIdx];
							keyIdx++;
							}

						wpAltOpts[wpInd] = aoptsAtIndex;
						}
					// Removal of unnecessary target altitudes is disabled while altitudes are
					// propagated. The finally block restores it even if an exception is thrown.
					try {
						Plan.Route.DisableRemovalOfUnnecessaryTargetAltitudes = true;
						_PropagateAltitudeChangesInReverse(wpAltOpts);
						Logit("findAltitudes4");
						_RemoveZigZags();
						}
					finally {
						Plan.Route.DisableRemovalOfUnnecessaryTargetAltitudes = false;
						}
					}

				float AscendFPD = 1.0f / AircraftProfile.Current.GetClimbSlope(null);
				float DescendFPD = -1.0f / AircraftProfile.Current.GetDescentSlope(null);
				// Walks backward so a corrected waypoint is checked against its own predecessor
				// next. When the leg is too short for the needed climb or descent, the earlier
				// waypoint is moved toward the later one.
				for (int wpInd = Plan.Route.Count - 1; wpInd >= 1; --wpInd) {
					Waypoint wp2 = Plan.Route[wpInd];
					Waypoint prevWp = Plan.Route[wpInd - 1];
					if (prevWp.IsPseudoWaypoint)
						continue;
					if (prevWp.IsProceduralRunway)
						continue;
					if (prevWp.IsTakeOffLocation)
						continue;
					Altitude prevSetAlt = wp2._TargetAltitudeSet;
					Altitude prevAltitude = prevWp._TargetAltitudeSet;
					if(!prevSetAlt.IsValid || !prevAltitude.IsValid)
						continue;
					Altitude altDiff = prevSetAlt - prevAltitude;
					float fpd = altDiff.Feet >= 0 ? AscendFPD : DescendFPD;
					Distance altenedDist = Distance.FromFeet((double)(altDiff.Feet * fpd));
					if(wp2.DistanceFromPreviousWaypoint >= altenedDist) {
						continue;
					}
					// Climb example: 4,000 to 8,000 ft with slope 0.05 needs 80,000 ft. Over a
					// 60,000 ft leg only 3,000 ft fits, so the earlier waypoint becomes 5,000.
					// Descents use a negative factor, so adjAlt is negative and the earlier
					// altitude drops.
					Altitude adjAlt = Altitude.FromFeet((int)(wp2.DistanceFromPreviousWaypoint.Feet / fpd));
					Altitude altFixed = prevSetAlt - adjAlt;
					prevWp.SetOptimizedTargetAltitude(altFixed);
				}


				Logit("findAltitudes5");
				Time optimizedTime = LastWaypoint.TimeOffsetFromStart;
				// In simple altitude mode, a first-waypoint target above bestSimpleAlt is lowered
				// to it.
				if(Plan.Route.IsSimpleAltitudeMode()) {
					Altitude fiAlt = Plan.Route.FirstWaypoint.TargetAltitude;
					if(fiAlt.IsValid && fiAlt > bestSimpleAlt)
						Plan.Route.FirstWaypoint.TargetAltitude = bestSimpleAlt;
				}

				Logit("findAltitudes6");
				// If the per-flight single altitudes arrived earlier, all targets are cleared.
				// Each flight's first key then gets its altitude.
				if(sglAltList != null && sglAltMinTime < optimizedTime) {
					optimizedTime = sglAltMinTime;
					Plan.Route.SetAllUniformAltitude(Altitude.Null, true);
					foreach(LegEntry legEntry in sglAltList) {
						waypoints[legEntry.KeyIndex].Waypoint.TargetAltitude = legEntry.Altitude;
					}
					Plan.Route.UpdateRouteData();
					Logit("findAltitudes7");
				}

				// The whole-route altitude wins ties, but it is skipped when any waypoint's
				// altitude comes from a path element.
				if(simpleMinTime <= optimizedTime) {
					bool hasPathElementAltitude = false;
					foreach(Waypoint wp in Plan.Route) {
						if(wp.IsTargetAltitudeSpecifiedByPathElement)
							hasPathElementAltitude = true;
					}
					if(!hasPathElementAltitude) {
						Plan.Route.SetAllUniformAltitude(bestSimpleAlt, true);
						Logit("findAltitudes8");
					}
				}
			}


			/// <summary>
			/// Walking backward, it tries giving each waypoint the target of the following
			/// non-pseudo waypoint, flattening the profile. Returns true if any waypoint kept the
			/// copied altitude or had no valid altitude to restore.
			/// </summary>
			private bool _PropagateAltitudeChangesInReverse(int[][] wpAltitudes) {
				Waypoint lastWP = Plan.Route.LastWaypoint;
				Waypoint nextKeyWp = lastWP;

				bool needsFix = false;
				for(int wpInd = Plan.Route.Count - 2; wpInd >= 0; --wpInd) {
					Waypoint wp = Plan.Route[wpInd];
					if (wp.IsPseudoWaypoint)
						continue;

					// No copying across a takeoff, from a waypoint without a target, or of an
					// altitude below this leg's terrain plus MinAGL.
					if(nextKeyWp.IsTakeOffLocation) {
						nextKeyWp = wp;
						continue;
					}

					Altitude nkTAlt = nextKeyWp.TargetAltitude;
					if(nkTAlt.IsNull) {
						nextKeyWp = wp;
						continue;
					}

					Altitude wmetwNTAlt = wp.MaxElevationToNextWaypoint + MinAGL;
					if(nkTAlt < wmetwNTAlt) {
						nextKeyWp = wp;
						continue;
					}

					// An altitude more than 3,000 ft above this leg's lowest terrain is copied
					// only if it appears among this waypoint's options.
					if(nkTAlt.Feet - wp.MinElevationToNextWaypoint.Feet > 3000) {
						int[] optArr = wpAltitudes[wpInd];
						bool isListed = false;
						foreach(int opt in optArr) {
							if (opt == nkTAlt.Feet)
								isListed = true;
							}
						if (!isListed) {
							nextKeyWp = wp;
							continue;
							}
						}

					Altitude oldKeyWpAlt = wp._TargetAltitudeSet;
					Time origAprTime = lastWP.TimeOffsetFromStart;
					wp.SetOptimizedTargetAltitude(nkTAlt);
					Plan.Route.AllowOptimization = true;
					Plan.Route.UpdateRouteData();
					Time newAprTime = lastWP.TimeOffsetFromStart;
					// The 15 s subtraction favors the flatter profile. The old altitude is
					// restored only when the copy makes arrival 15 s or more later.
					newAprTime -= Time.FromSeconds(15);
					if(oldKeyWpAlt.IsValid && _AccessBestFlightAltitude(oldKeyWpAlt, origAprTime, ref nkTAlt, ref newAprTime, true)) {
						wp.TargetAltitude = oldKeyWpAlt;
						Plan.Route.AllowOptimization = true;
						Plan.Route.UpdateRouteData();
					}
					else {
						needsFix = true;
					}
					nextKeyWp = wp;
					}
				return needsFix;
				}

			/// <summary>
			/// A waypoint whose altitude differs from equal neighbors is a bump or dip. Its target
			/// is cleared, and restored only if clearing costs enough time.
			/// </summary>
			private void _RemoveZigZags() {
				Waypoint lstWp = Plan.Route.LastWaypoint;
				for(int idx = Plan.Route.Count - 2; idx >= 1; --idx) {
					Waypoint wp = Plan.Route[idx];
					Altitude wpAlt = wp.TargetAltitude;
					if(wp.IsPseudoWaypoint || wpAlt.IsNull || wp.IsTakeOffLocation)
						continue;

					Altitude prevWpAlt = wp.PreviousWaypoint.TargetAltitude;
					if(prevWpAlt.IsNull) {
						// A missing previous target is replaced by the altitude inherited from an
						// earlier waypoint, when one exists.
						Waypoint inhrWp = Plan.Route.GetInheritedWaypointAltitude(wp.PreviousWaypoint, false);
						if(inhrWp.TargetAltitude.IsValid)
							prevWpAlt = inhrWp.TargetAltitude;
						}

					if(!prevWpAlt.IsValid || !wp.NextWaypoint.TargetAltitude.IsValid || wpAlt == prevWpAlt || prevWpAlt != wp.NextWaypoint.TargetAltitude)
						continue;

					Altitude minSafeAlt = wp.MaxElevationToNextWaypoint + MinAGL;
					if(prevWpAlt < minSafeAlt)
						continue;

					Time curOrigAprTime = lstWp.TimeOffsetFromStart;
					wp.TargetAltitude = Altitude.Null;
					Plan.Route.AllowOptimization = true;
					Plan.Route.UpdateRouteData();

					Time curNewAprTime = lstWp.TimeOffsetFromStart;
					// Restores only if clearing delays arrival by at least the required gain, with
					// a minimum of 3 units of 16,384 ms. A 1,000 ft bump needs 49,152 ms; a 2,000
					// ft bump needs 4 units, or 65,536 ms.
					if(!_AccessBestFlightAltitude(wpAlt, curOrigAprTime, ref prevWpAlt, ref curNewAprTime, false, 3))
						continue;
					wp.TargetAltitude = wpAlt;
					Plan.Route.AllowOptimization = true;
					Plan.Route.UpdateRouteData();
				}
			}

			/// <summary>
			/// Splits the key list at takeoff keys into one segment per flight. Each entry records
			/// the segment's first key index and its altitude.
			/// </summary>
			private List<LegEntry> _FindBestSingleAltitudePerTakeOff(Altitude bestSimpleAlt, Time simpleMinTime, KeyWaypoint[] waypoints, int[][] wpAltitudes) {

				Plan.Route.SetAllUniformAltitude(bestSimpleAlt, true);
				
				List<LegEntry> result = new List<LegEntry>();

				int prevKeyIndex = 0;
				int idx = 0;
				// The extra idx++ after a takeoff skips testing the next key as a takeoff. For
				// example, keys 0 to 6 with a takeoff at 3 give segments (0, 3) and (3, 6).
				while(true) {
					++idx;
					if (idx >= waypoints.Length) {
						if (prevKeyIndex < waypoints.Length - 1)
							result.Add(new LegEntry { KeyIndex = prevKeyIndex, Altitude = _FindBestSingleAltitudeForTakeoff(prevKeyIndex, waypoints.Length - 1, waypoints, wpAltitudes) });
						return result;
					}

					if(waypoints[idx].Waypoint.IsTakeOffLocation) {
						Altitude optimalAltitude = _FindBestSingleAltitudeForTakeoff(prevKeyIndex, idx, waypoints, wpAltitudes);
						LegEntry legEnt = new LegEntry { KeyIndex = prevKeyIndex, Altitude = optimalAltitude };
						result.Add(legEnt);
						prevKeyIndex = idx;
						idx++;
					}
				}
			}

			/// <summary>
			/// Uses the options of the key whose lowest option is highest. It starts from that
			/// lowest value, so the flight clears every key's floor. Lowest options 3,000, 5,500
			/// and 4,000 select 5,500.
			/// </summary>
			private Altitude _FindBestSingleAltitudeForTakeoff(int takeOffIndex, int landingIndex, KeyWaypoint[] wayPoints, int[][] wpAltitudes) {
				int smallstMin = wpAltitudes[takeOffIndex][0];
				int useArrayIdx = takeOffIndex;
				for(int wayPtInd = takeOffIndex; wayPtInd < landingIndex; ++wayPtInd) {
					if(wpAltitudes[wayPtInd][0] > smallstMin) {
						smallstMin = wpAltitudes[wayPtInd][0];
						useArrayIdx = wayPtInd;
					}
				}
				Altitude retAlt = Altitude.FromFeet(smallstMin);
				_FindOptimumAltitudeForLeg(wayPoints[takeOffIndex], wayPoints[landingIndex], ref retAlt, wpAltitudes[useArrayIdx]);
				return retAlt;
			}

			/// <summary>
			/// Returns at once when there is no next key or there are no options.
			/// </summary>
			private void _FindOptimumAltitudeForLeg(KeyWaypoint key, KeyWaypoint nextKey, ref Altitude prevAlt, int[] altOptions) {
				if(nextKey == null)
					return;

				int optsLen = altOptions.Length;
				if (optsLen == 0) {
					Log.Warn("OptimizeAltForLeg() - zero altitudes: {0}, {1}, {2}", prevAlt, key, nextKey);
					return;
					}

				Time minTime = Time.FromHours(200);
				Altitude lastAlt = Altitude.FromFeet(altOptions[0]);
				// A carried altitude at or above the lowest option is timed first. The others must
				// beat it by the required gain, which favors keeping it. Otherwise the lowest
				// option is the start and the first option tried replaces it.
				if(prevAlt.IsValid && prevAlt.Feet >= altOptions[0]) {
					minTime = _FindFlightTimeToNextKeyWaypoint(key, prevAlt, nextKey.Waypoint);
					lastAlt = prevAlt;
				}
				Logit("findAltitude-LEG2: " + key.Waypoint.Index.ToString() + ", " + key.Waypoint.DistanceFromPreviousWaypoint.ToString() + ", " + key.Waypoint.DisplayName);
				for(int ind = 0; ind < optsLen; ++ind) {
					Altitude newAlt = Altitude.FromFeet(altOptions[ind]);
					Time newMinTime = _FindFlightTimeToNextKeyWaypoint(key, newAlt, nextKey.Waypoint);
					_AccessBestFlightAltitude(newAlt, newMinTime, ref lastAlt, ref minTime, false);
				}
				Waypoint wp = key.Waypoint;
				KeyWaypoint wpKey = key;
				Altitude alt = lastAlt;
				// Writes the choice forward to the route's end, clamped to each key's range. Later
				// legs overwrite it.
				while(wp != null) {
					wp.SetOptimizedTargetAltitude(alt);
					wp = wp.NextRealWaypoint;
					if(wp == null)
						break;

					if(wpKey.NextKeyWaypoint != null && (object)wpKey.NextKeyWaypoint.Waypoint == (object)wp) {
						wpKey = wpKey.NextKeyWaypoint;
					}

					if (alt < wpKey.MinAltitude)
						alt = wpKey.MinAltitude;
					if (alt > wpKey.MaxAltitude)
						alt = wpKey.MaxAltitude;
					}
				prevAlt = lastAlt;
				}

			/// <summary>
			/// Sets alt on every real waypoint from the key onward, clamped to each key's range as
			/// it is passed. A clamp persists: 9,000 clamped to 7,000 stays 7,000 even where later
			/// keys allow more. Only analysis up to nextKeyWP is requested, and the time since the
			/// previous takeoff is returned there.
			/// </summary>
			private Time _FindFlightTimeToNextKeyWaypoint(KeyWaypoint wpKey, Altitude alt, Waypoint nextKeyWP) {
				Waypoint wp = wpKey.Waypoint;
				KeyWaypoint currentKey = wpKey;
				while(true) {
					wp.SetOptimizedTargetAltitude(alt);
					wp = wp.NextRealWaypoint;
					if(wp == null)
						break;

					if(currentKey.NextKeyWaypoint != null && (object)wp == (object)currentKey.NextKeyWaypoint.Waypoint) {
						currentKey = currentKey.NextKeyWaypoint;
					}

					if (alt < currentKey.MinAltitude)
						alt = currentKey.MinAltitude;
					if (alt > currentKey.MaxAltitude)
						alt = currentKey.MaxAltitude;
					}

				Plan.Route.AllowOptimization = true;
				Plan.Route.FinalWaypointToAnalyzeNextTime = nextKeyWP;
				Plan.Route.UpdateRouteData(true);
				return nextKeyWP.TimeSincePreviousTakeoff;
				}

			/// <summary>
			/// Uses a required gain of at least 2 units for changes of 250 ft or more.
			/// </summary>
			private bool _AccessBestFlightAltitude(Altitude alt, Time flightTime, ref Altitude bestAltitude, ref Time minTime, bool useZeroThreshold) {
				return _AccessBestFlightAltitude(alt, flightTime, ref bestAltitude, ref minTime, useZeroThreshold, 2);
			}

			/// <summary>
			/// Accepts alt as the new best when there is no best yet, or when it saves at least
			/// requiredGain units. Each unit is 16,384 ms, and the shift floors negative
			/// differences. requiredGain is the altitude change over 512, rounded: 1,000 ft needs 2
			/// units, 2,000 ft needs 4, and 200 ft needs 0. From 250 ft up, the minGain floor
			/// applies. With useZeroThreshold, any candidate not slower is accepted, including
			/// ties.
			/// </summary>
			private bool _AccessBestFlightAltitude(Altitude alt, Time flightTime, ref Altitude bestAltitude, ref Time minTime, bool useZeroThreshold, int minGain) {
				int minIncrements = (int)(minTime.Milliseconds - flightTime.Milliseconds) >> 14;
				int altChangeFt = bestAltitude.IsValid ? Math.Abs(alt.Feet - bestAltitude.Feet) : 0;
				int requiredGain = (256 + altChangeFt) >> 9;
				if(altChangeFt >= 250 && requiredGain < minGain)
					requiredGain = minGain;
				if (useZeroThreshold)
					requiredGain = 0;
				if (bestAltitude.IsNull || minIncrements >= requiredGain) {
					minTime = flightTime;
					bestAltitude = alt;
					return true;
				}
				return false;
			}

			/// <summary>
			/// A waypoint whose next real waypoint is the route's last is not added after the first
			/// key when that final leg is under 60,000 ft, about 9.9 nautical miles.
			/// Approach-specified altitudes are the exception. currentKey changes only when a key
			/// is added.
			/// </summary>
			private void _AddKeyWaypoint(Waypoint wp, List<KeyWaypoint> keys, ref KeyWaypoint currentKey) {
				if(keys.Count > 0 && (object)wp.NextRealWaypoint == (object)Plan.Route.LastWaypoint) {
					if(wp.NextRealWaypoint.DistanceFromPreviousWaypoint.Feet < 60000 && !wp.IsTargetAltitudeSpecifiedByApproachElement)
						return;
				}
				currentKey = new KeyWaypoint { Waypoint = wp };
				keys.Add(currentKey);
				}
			}
		}
	}
