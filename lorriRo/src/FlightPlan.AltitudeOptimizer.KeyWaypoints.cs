using System.Collections.Generic;

namespace lorriRo {
public partial class FlightPlan {
	//============== AltitudeOptimizer ===============
	
	public partial class AltitudeOptimizer {
		
		private class KeyWaypoint {
			public Waypoint Waypoint;
			/// <summary>
			/// The range starts inverted, so the first waypoint compared always replaces both
			/// bounds.
			/// </summary>
			public Altitude MaxElevationToNextKey = Altitude.MinimumAltitude;
			public Altitude MinElevationToNextKey = Altitude.MaximumAltitude;
			public bool IsNE;
			public bool IsApproach;
			
			public Altitude MaxAltitude = Altitude.MaximumAltitude;
			public Altitude MinAltitude = Altitude.MinimumAltitude;
			public KeyWaypoint NextKeyWaypoint;
			public override string ToString() {
				return Waypoint.ToString();
			}
		}
		private struct LegEntry {
			public int KeyIndex;
			public Altitude Altitude;
		}
		
		private List<KeyWaypoint> _FindKeyWaypoints() {
			Distance legDist = Distance.Zero; // Distance since last KeyWaypoint
			int legSpeed = AircraftProfile.Current.CruiseSpeedKnots;
			if (legSpeed < 60)
				legSpeed = 60;
			// This is a third of an hour at cruise speed, floored at 60 kt. At 120 kt it gives 40
			// nm, and the integer division drops any remainder.
			Distance keyDist = Distance.FromNauticalMiles(legSpeed/3);
			if (Plan.Route.TotalDistance.IsValid && Plan.Route.Count > 20) {
				// On routes with more than 20 waypoints, keys are at least a tenth of the total
				// distance apart.
				Distance d = Distance.FromFeet(Plan.Route.TotalDistance.Feet/10);
				if (keyDist < d)
					keyDist = d;
			}
			// At 120 kt this gives 90 nm.
			Distance midKeyDist = Distance.FromNauticalMiles(3*legSpeed/4);
			// From LastKeyDistStart through end should be candidate for no-key (mainly/mostly landing)
			// We will still check all segments for KeyWaypoints to make sure any critical altitude changes are captured
			Distance longLegKeyDist = Distance.FromNauticalMiles(9999);
			if (Plan.Route.TotalDistance.InNauticalMiles > 600) {
				longLegKeyDist = Distance.FromNauticalMiles(9999);
			}
			// Waypoints past this point, except the last one, normally get no key because they are
			// mostly part of the landing.
			Distance LastKeyDistStart = Plan.Route.TotalDistance - keyDist;
			Distance currentDist = Distance.Zero;
			List<KeyWaypoint> keyWaypoints = new List<KeyWaypoint>();

			KeyWaypoint NEWP = null;
			KeyWaypoint kw = null;
			_AddKeyWaypoint(Plan.Route.FirstWaypoint, keyWaypoints, ref kw);
			bool inserted = false;
			Altitude landingAltitude = Altitude.Null;
			string lastName = null; // for detecting holding segments
			for (int i = 1; i < Plan.Route.Count; i++) {
				Waypoint wp = Plan.Route[i];
				currentDist += wp.DistanceFromPreviousWaypoint;
				legDist += wp.DistanceFromPreviousWaypoint;
				if (wp.IsPseudoWaypoint)
					continue; // e.g. for missed approach points
				if (wp.ObjectShortName == lastName) {
					// Hold maneuver - don't create Key Waypoints for this type of overhead crossing - skip it
					if (wp.DistanceFromPreviousWaypoint.Feet < 3000) {
						if (kw != null)
							kw.Waypoint = wp; // on overheads, keep advancing Key Waypoint until done
						continue;
					}
				} 
				lastName = wp.ObjectShortName;
				// A new minimum altitude from the path element always forces a key here, even at a
				// short distance.
				if (wp.IsTargetAltitudeSpecifiedByPathElement && !wp.IsProceduralRunway && wp.PathElement != null && wp.PathElement.GetMinimumAltitude() != landingAltitude) {
					landingAltitude = wp.PathElement.GetMinimumAltitude();
				} else if (legDist < keyDist || (currentDist > LastKeyDistStart && wp != Plan.Route.LastWaypoint)) {
					// if there's a small distance from the last keyWaypoint then carry on to the next waypoint
					// ... but if this route has some exceedinly long segments, then drop in some extra WP
					if (!wp.IsTakeOffLocation && wp.NextWaypoint != null)
						continue;
				}
				if (legDist > longLegKeyDist) {
					// Extra points are inserted only when the distance since the last key exceeds
					// longLegKeyDist. For example, a 200 nm segment with keyDist 40 nm gives times
					// = 5. Because that is above 2, it is recomputed with midKeyDist 90 nm, giving
					// 2, so the segment is split into two equal parts.
					int times = wp.DistanceFromPreviousWaypoint.Feet / keyDist.Feet;
					if (times > 1) {
						if (times > 2)
							times = wp.DistanceFromPreviousWaypoint.Feet/midKeyDist.Feet;
						inserted = true;
						Distance inc = Distance.FromFeet(wp.DistanceFromPreviousWaypoint.Feet / times);
						Distance incTotal = Distance.Zero;
						for (int j = 1; j < times; j++) {
							incTotal = incTotal + inc;
							Waypoint prevTest;
							Coordinate coord = Plan.FindMapLocationAtDistanceFromStart(inc, wp.PreviousWaypoint, out prevTest);
							if (prevTest == wp.PreviousWaypoint) {
								Waypoint wp2 = new Waypoint(Plan.Route, coord);
								wp2.WasInsertedForAltitudeOptimization = true;
								Plan.Route.Insert(i, wp2);
								_AddKeyWaypoint(wp2, keyWaypoints, ref NEWP);
								// Each insert lands at index i, which shifts wp one slot later.
								// Incrementing i keeps the index on wp so it is not visited twice.
								i++;
							}
						}
					}
				}
				_AddKeyWaypoint(wp, keyWaypoints, ref kw);
				legDist = Distance.Zero;
			}
			if (inserted) {
				// Inserted waypoints change the route, so the route data is refreshed before the
				// elevation pass below reads per-waypoint elevations.
				WaypointList.CurrentFlightPlanRoute = Plan.Route; // make sure the Current FP points to the new WP's
				Data.Update(true);
				Plan.Route.UpdateRouteData(true);
			}
			int keyInd = 1;
			kw = keyWaypoints[0];
			kw.MaxElevationToNextKey = kw.Waypoint.MaxElevationToNextWaypoint;
			kw.MinElevationToNextKey = kw.Waypoint.MinElevationToNextWaypoint;
			KeyWaypoint NEXT = keyInd < keyWaypoints.Count ? keyWaypoints[keyInd] : null;
			kw.NextKeyWaypoint = NEXT != null ? NEXT : null;
			// Every non-pseudo waypoint between two keys folds its elevation range into the
			// earlier key. The spans therefore cover the whole route.
			foreach (Waypoint wp in Plan.Route) {
				if (wp.IsPseudoWaypoint)
					continue;
				if (NEXT != null && wp == NEXT.Waypoint) {
					kw.NextKeyWaypoint = NEXT;
					kw = NEXT;
					++keyInd;
					NEXT = keyInd < keyWaypoints.Count ? keyWaypoints[keyInd] : null;
				}
				if (wp.MaxElevationToNextWaypoint > kw.MaxElevationToNextKey)
					kw.MaxElevationToNextKey = wp.MaxElevationToNextWaypoint;
				if (wp.MinElevationToNextWaypoint < kw.MinElevationToNextKey)
					kw.MinElevationToNextKey = wp.MinElevationToNextWaypoint;
			}
			return keyWaypoints;
		}
		
		public static void FindAltitudeCandidates(List<int> alts, bool isNE, bool isVFR, int minAltFt, Altitude maxAlt, Altitude minElevation) {
			// If there is no room above the minimum, the minimum is the only candidate.
			if (maxAlt.Feet <= minAltFt) {
				alts.Add(minAltFt);
				return;
			}
			// The top limit is clamped to at least minAltFt + 1500 and to at most maxAlt. For
			// example, a 12000 ft ceiling with maxAlt 9000 gives 9000.
			int mid = Altitude.FromFeet(AircraftProfile.Current.ServiceCeiling).Feet; // altitude of aircraft 'ceiling'
			int maxLim = minAltFt + 1500;
			if (mid < maxLim)
				mid = maxLim;
			if (maxAlt.Feet < mid)
				mid = maxAlt.Feet;
			// start with the lowest FR altitude
			int altFt = FlightPlan.GetLowestFRAltitudeFt(minAltFt, isNE, isVFR);
			// add the rest of the FR altitudes until we hit middle altitude
			int loopCount = 1 + (mid - altFt)/2000;
			// Extra low circling altitude is sometime needed before full circling
			const bool hasExtraLowFR = true;
			// The extra low altitude applies only when the first rule altitude is more than 500 ft
			// above the minimum and the minimum is over 900 ft.
			bool addExtraLowFR = altFt > minAltFt + 500+1 && minAltFt > 900 && hasExtraLowFR;
			int extraLowFR = 1500;
			if (addExtraLowFR) {
				++loopCount;
				// This rounds up in 500 ft steps from 1500. A minimum of 2300 gives 2500.
				for (; extraLowFR < minAltFt; extraLowFR += 500);
				// It is dropped if it sits more than 3000 ft above the lowest elevation.
				if (extraLowFR - minElevation.Feet > 3000) {
					addExtraLowFR = false;
					--loopCount;
				}
			}
			if (addExtraLowFR) {
				alts.Add(extraLowFR);
			}
			// The extra altitude already used one count, so the loop starts at 1 to keep the total
			// at loopCount.
			for (int i = (addExtraLowFR ? 1 : 0); i < loopCount; ++i) {
				alts.Add(altFt);
				altFt += 2000;
			}
		}
	}
}}
