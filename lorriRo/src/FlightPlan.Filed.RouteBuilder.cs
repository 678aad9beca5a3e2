/* FlightPlan.Filed.RouteBuilder.cs
 *
 * Mostly used to generate the very long and complicated "route" section of the plan,
 * but also helpful for generating the automatic/simplified names for more modern filed plans.
 */

using static lorriRo.ArincDB;
using System.Text;

namespace lorriRo
{
	public partial class FlightPlan
	{
		public partial class FiledPlan
		{
			public static class RouteBuilder
			{
				public static string ParseRoute(FlightPlan fp)
				{
					// A null plan gives an empty route rather than throwing.
					if( fp == null )
						return "";

					var rte = FlightPlan.FiledPlan.Naming.StartAndEnd(fp);
					return ParseRoute( fp, rte, out var _ );
				}
				public static string ParseRoute(FlightPlan fp, (string,string,Waypoint wpEnd) r, out bool onlyHasDeparture)
				{
					// A null destination code means StartAndEnd found no separate end, so there is
					// no intermediate route to describe.
					onlyHasDeparture = (r.Item2 == null);
					if( onlyHasDeparture )
						return "";

					// The callee writes wpEnd through ref, but r is a copy of the caller's tuple,
					// so only the copy changes.
					return GetIntermediateRouteDescription( fp, ref r.wpEnd, false );
				} 
				public static string GetIntermediateRouteDescription(FlightPlan fp, ref Waypoint destWP, bool isForNaming)
				{
					var wpStart = fp.GetTakeOffPoint(1);
					if( wpStart == null )
						return "";
					
					// destWP is recomputed here and written back through ref, whatever the caller
					// passed in.
					destWP = fp.GetLandingAirport( wpStart );
					if( destWP == null )
						destWP = fp.Route.LastWaypoint;
						
					var sbResult = new StringBuilder( fp.Route.Count * 12 );
					// The loop stops two places before the destination: with the destination at
					// index 6 it visits indexes 1 to 4, and index 0 is never visited.
					int maxIStopItHere = destWP.Index - 1;

					IRoutePath lastPathOwner = null;
					bool hadCustomPath = false;
					string lastElement = null;
					for( int i = 1; i < maxIStopItHere; i++ )
					{
						var wp = fp.Route[i];
						// Pseudo waypoints, procedural runways and waypoints with a moving
						// position are left out of the route text.
						if( wp.IsPseudoWaypoint || wp.IsProceduralRunway || wp.HasDynamicLocation )
							continue;
						var wpCode = _GetWaypointCode( wp, false );
						if( wp.HasLoadedPathOwner )
						{
							// Later waypoints on the same path owner add nothing, except on a
							// custom path, where each one is listed.
							if( ReferenceEquals( wp.PathOwner, lastPathOwner ) )
							{
								if( hadCustomPath )
								{
									_AppendRouteElement( sbResult, wpCode, ref lastElement );
								}
								continue;
							}

							hadCustomPath = wp.PathOwner.IsCustomPath();
							if( hadCustomPath )
							{
								_AppendRouteElement( sbResult, wpCode, ref lastElement );
							}
							else
							{
								// Append with a regular airway route	
								var awOwner = wp.AirwayOwner;
								if( awOwner != null )
								{
									// An airway is written once, as its entry point, its ID and
									// its exit point, taken from the airway's own first and last
									// waypoints.
									_AppendRouteElement( sbResult, awOwner.FirstWaypoint.ObjectShortName, ref lastElement );
									_AppendRouteElement( sbResult, awOwner.ID.Value, ref lastElement );
									_AppendRouteElement( sbResult, awOwner.LastWaypoint.ObjectShortName, ref lastElement );
								}
								// Append with a procedure route						
								else if( wp.ProcedureOwner != null )
								{
									var ldProc = wp.ProcedureOwner;
									// A STAR is written as its entry waypoint followed by the
									// procedure ID, and a departure as the procedure ID followed
									// by its final waypoint. Other procedure kinds are skipped
									// without updating lastPathOwner.
									if( ldProc.PlateType == Charts.Type.STAR )
									{
										_AppendRouteElement( sbResult, wpCode, ref lastElement );
										_AppendRouteElement( sbResult, ldProc.Procedure.ID, ref lastElement );
									}
									else if( ldProc.PlateType == Charts.Type.Departure )
									{
										_AppendRouteElement( sbResult, ldProc.Procedure.ID, ref lastElement );

										// wp now points to the departure's last waypoint, so
										// lastPathOwner below is taken from that waypoint.
										wp = ldProc.Waypoints[ ldProc.Waypoints.Count - 1 ];
										wpCode = _GetWaypointCode( wp, false );
										_AppendRouteElement( sbResult, wpCode, ref lastElement );
									}
									else continue;
								}
							}
						}
						else // basically, any user added/loaded waypoint. (there are basically no other ways for waypoints to have a null pathOwner!)
						{
							hadCustomPath = false;
							// When building text for a name, Geo waypoints are left out; in the
							// filed route they are kept.
							if( wp.Type != Waypoint.WaypointType.Geo || !isForNaming )
							{
								_AppendRouteElement( sbResult, wpCode, ref lastElement );
							}
						}
						lastPathOwner = wp.PathOwner;
					}

					// '&' on two bools gives the same result as '&&' here; the tag is only added
					// for naming, with a leading '-' when other elements come before it.
					if( fp.Route.IsRealPlanOptimized & isForNaming )
					{
						string optimizedTag = (sbResult.Length == 0) ? "RealPlan" : "-RealPlan";
						_AppendRouteElement( sbResult, optimizedTag, ref lastElement );
					}

					return sbResult.ToString().Trim();
				}


				// Only add a path element if it is unique,
				// Note you should always call _GetWaypointCode() for the new element,
				// It is not protected against duplicate empty strings as inputs
				private static void _AppendRouteElement(StringBuilder sb, string element, ref string lastElement)
				{
					// Only consecutive repeats are dropped, such as an airway exit followed by the
					// same waypoint code; the same code later in the route is written again.
					if( element != lastElement)
					{
						if(sb.Length > 0)
						{
							sb.Append(" ");
						}
						sb.Append(element);
					}
					lastElement = element;
				}
				public static string GetLocationCode(Coordinate loc)
				{
					int latDeg = 0, latMin = 0;
					loc.GetLatitudeDMRounded(ref latDeg, ref latMin);
					// Degrees and minutes come back rounded; the sign picks the hemisphere letter,
					// and the degree digits use the absolute value. Example: 47°27' N, 122°18' W
					// gives 4727N12218W.
					var latCode = System.Math.Abs(latDeg).ToString("00") + latMin.ToString("00") + (loc.Latitude.BaseUnits >= 0 ? "N" : "S");
					// The latitude variables are reused to receive the longitude degrees and
					// minutes.
					loc.GetLongitudeDMRounded(ref latDeg, ref latMin);
					var lonCode = System.Math.Abs(latDeg).ToString("000") + latMin.ToString("00") + (loc.Longitude.BaseUnits >= 0 ? "E" : "W");
					return latCode + lonCode;
				}

				public static string GetWaypointCode(Waypoint wp, bool isTakeOffOrLanding)
				{
					return _GetWaypointCode( wp, isTakeOffOrLanding );
				}
				private static string _GetWaypointCode(Waypoint wp, bool isTakeOffOrLanding)
				{
					string wpCode = null;
					// Geo waypoints and every type at or after Fix are written as a location code;
					// the int cast makes this depend on the enum's declared order.
					if( wp.Type == Waypoint.WaypointType.Geo || (int) wp.Type >= (int) Waypoint.WaypointType.Fix )
					{
						wpCode = GetLocationCode( wp.Location );
					}
					else if( wp.Type == Waypoint.WaypointType.Airport )
					{
						// Airports use their ICAO code when the type info carries airport details.
						// Without those details, or with a null ICAO code, the short name is used.
						var wKey = wp.TypeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo;
						if( wKey != null )
						{
							var wKeyAirport = wKey.Airport;
							var wKeyMoreInfo = wKeyAirport.MoreInfo;
							wpCode = wKeyMoreInfo.ICAO_Code;
						}
					}
					if( wpCode == null )
					{
						wpCode = wp.ObjectShortName;
					}
					return wpCode;
				}
			}
		}
	}
}
