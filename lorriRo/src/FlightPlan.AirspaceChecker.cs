/*
 * Collects the airspaces a flight plan passes through and merges repeats into AirspaceCheckEntry
 * results. It gathers the airspaces at the route's first waypoint first, then queries each route
 * line and appends that line's hits in the order they are reached. Each candidate is keyed by its
 * name, with any trailing " AREA <letter>" removed, plus its low and high altitude in feet.
 * Entries that share a key are merged. An optional filter screens candidates, and airspaces at the
 * origin can be left out.
 */
using System;
using System.Collections.Generic;
using static lorriRo.Application.AppLogic;
using lorriRo.Data;
using lorriRo.Forms;

namespace lorriRo
{
	//======================================================================================

	public partial class FlightPlan
	{
		//=================================================================================================
		#region AirspaceChecker
		public class AirspaceChecker
		{
			/// <summary>
			/// Checks the given route for airspaces & their upper altitudes.
			/// This will pass over all legs of the route, finding any airspaces (as a set which for popcorn airspaces is usually ALL of them).
			/// It returns a list of airspaces (merged by the name) with the minimum height requirements.
			/// </summary>
			/// <param name="fp">the flight plan to use</param>
			public static List<AirspaceCheckEntry> FindAirspaces(FlightPlan fp)
			{
				// Defaults: keep origin airspaces, pass a null starting waypoint to
				// GetRouteLineEntries, allow up to 999 results and apply no filter.
				return FindAirspaces(fp, true, null, 999, null);
			}

			public static List<AirspaceCheckEntry> FindAirspaces(FlightPlan fp, bool includeOrigin, Waypoint startingWP, int maxResults,
				Func<lorriRo.Data.MetaDataResult, bool> allowIt)
			{
				List<AirspaceCheckEntry> res = new List<AirspaceCheckEntry>();
				var allSpaces = new List<MetaDataResult>();

				try
				{
					var altHolder = new Coordinate1() { BaseUnits = CoordinateUnits.Feet };
					Waypoint wp1 = fp.Route.FirstWaypoint;
					Coordinate loc1 = wp1.Location;

					// Origin hits take the first waypoint's location and the first waypoint
					// itself, since no route line produced them. This always uses the route's
					// first waypoint, whatever startingWP is.
					foreach (var list in ContextOptionsForm.GetAirspacesForLocation(loc1, Map.VectorLayer.AirspaceLayers))
					{
						foreach (var space in list)
						{
							if (allowIt == null || allowIt(space))
							{
								space.IntersectionPoint = loc1;
								space.PreviousWaypoint = wp1;
								allSpaces.Add(space);
							}
						}
					}

					// Any hit at the first waypoint marks the start as an airport. When origin
					// airspaces are excluded, dups counts those leading entries of allSpaces and
					// dict will hold their keys.
					bool isAirport = allSpaces.Count > 0;
					int dups = 0;
					Dictionary<string, bool>dict = null;
					if (isAirport && !includeOrigin)
					{
						dups = allSpaces.Count;
						dict = new Dictionary<string, bool>(dups);
					}

					foreach (var rle in fp.Route.GetRouteLineEntries(startingWP))
					{
						WaypointList.RouteLine line = rle.Line;
						var calc = new MathUtil.DistanceFromLineCalculator(line.StartLocation, line.EndLocation, altHolder, true);

						var metaVect = CurrentState.AviationMap.GetMetaData(calc, Map.VectorLayer.AirspaceLayers);

						var distList = new List<MetaDataWithDistance>(metaVect.GetResultCount());
						foreach (var space in metaVect.ToFlatList())
						{
							if (allowIt == null || allowIt(space))
							{
								var withDist = new MetaDataWithDistance()
								{
									Meta = space,
								};

								// Gives the position along the line where the airspace is met, so
								// the sort below orders hits by when they are reached.
								withDist.NormalizedDistance = calc.FindNormalizedDistanceFromStartLocation(space.IntersectionPoint);
								distList.Add(withDist);
							}
						}
						distList.Sort(MetaDataWithDistance.SortByDistance);
						foreach (var withDist in distList)
						{
							withDist.Meta.PreviousWaypoint = rle.PreviousWaypoint;
							allSpaces.Add(withDist.Meta);
						}
					}
					var dictCombined = new Dictionary<string, AirspaceCheckEntry>();
					int er = 0;
					foreach (MetaDataResult thing in allSpaces)
					{
						++er;
						try
						{
							GeoShape.IAirspace space = thing.Item as GeoShape.IAirspace;
							if (space != null)
							{
								// Example key: a ComparableName ending in " AREA B" with limits 0
								// and 3000 ft becomes "<name>_0-3000", so lettered areas with the
								// same limits merge.
								string comboKey = space.ComparableName;
								for (int i = 1; i <= 26; ++i)
								{
									string letter = ((char)(i + 64)).ToString();
									string ext = " AREA " + letter;

									if (comboKey.EndsWith(ext))
									{
										comboKey = comboKey.Substring(0, comboKey.Length - ext.Length);
										break;
									}
								}

								comboKey += "_" + space.LowAltitude.Feet.ToString() + "-" + space.HighAltitude.Feet.ToString();
								// With exclusion on, the first dups entries only record their
								// keys, and a later entry with a recorded key is dropped. When
								// dups is 0, dict stays null and the first test short-circuits.
								if (isAirport && er <= dups)
								{
									dict.Add(comboKey, true);
								}
								else if(dups <= 0 || !dict.ContainsKey(comboKey))
								{
									AirspaceCheckEntry ac;
									if (!dictCombined.TryGetValue(comboKey, out ac))
									{
										ac = new AirspaceCheckEntry(comboKey, space, thing);
										dictCombined.Add(comboKey, ac);
										res.Add(ac);
									}
									else
									{
										ac.MergeAirspace(space, thing);
										// Because the key is removed after a merge, an entry
										// absorbs at most one later match. A further match with
										// the same key starts a new entry.
										dictCombined.Remove(comboKey);

										if (res.Count >= maxResults)
										{
											return res;
										}
									}
								}
							}
						}
						catch (Exception ex)
						{
							// A failing entry is logged and skipped, and the loop continues.
							Log.Error("FindAirspaces() - failed on entry: {0}, {1}", thing, ex);
						}
					}
				}
				catch (Exception ex)
				{
					// An error outside the per-entry loop ends the search, and the results
					// gathered so far are returned.
					Log.Error("AirspaceChecker.FindAirspaces() - exception: {0}", ex);
				}
				return res;
			}
		}
		#endregion AirspaceChecker
	}
}
