/*
 * Holds waypoint-level logic for the partial FlightPlan class: queries that scan the route for
 * airports, leg takeoff and landing points, procedure targets and distances along the route, plus
 * edits that insert or strip DirectTo and real-plan waypoints. Most methods read or change the
 * shared _waypoints list, exposed as Route, and edits then call Route.UpdateRouteData so derived
 * leg data is refreshed; several edits run under Route.Lock. ExecuteDirectTo ties the pieces
 * together: it inserts a waypoint at the aircraft position, prunes skipped waypoints, then calls
 * SetCurrentTargetWaypoint, which recomputes the departure waypoint and line styles before raising
 * TargetIndexChanged. Naming and persistence go through Name and DataString, whose cached values
 * OnRouteChanged resets, and departure-time sync with an associated filed plan is handled by the
 * Synch and CheckSync methods.
 */
using System;
using System.Collections.Generic;

namespace lorriRo
{
	public partial class FlightPlan
	{
		/// <summary>
		/// Public field, so XmlSerializer writes it; a new plan starts at CurrentFormatVersion.
		/// </summary>
		public int FormatVersion = CurrentFormatVersion;

		/// <summary>
		/// An unset (null) IgnoreAllAltitudes counts as false.
		/// </summary>
		public bool IsIgnoringAllAltitudes { get { return (IgnoreAllAltitudes.HasValue && IgnoreAllAltitudes.Value); } }
		/// <summary>
		/// Applies the value only while IgnoreAllAltitudes is still unset and only when this
		/// instance is the active CurrentState.FlightPlan; once set, later calls leave it alone,
		/// and other plans are not changed.
		/// </summary>
		public void SetIgnoreAllAtitudesIfDefault(bool ignore)
		{
			if (!IgnoreAllAltitudes.HasValue)
			{
				if (this == CurrentState.FlightPlan)
					IgnoreAllAltitudes = ignore;
			}
		}

		/// <summary>
		/// Default departure is 30 minutes after creation in UTC, passed through
		/// Utilities.RoundDateTimeTo15Min; constructors that receive a departure time replace it.
		/// </summary>
		private DateTime _departureTimeUTC = Utilities.RoundDateTimeTo15Min("Default.FP._departureTimeUTC", DateTime.UtcNow.AddMinutes (30));

		[System.Xml.Serialization.XmlIgnore] private Charts.ChartList _pinnedPlates = new Charts.ChartList ();
		Charts.ChartList _pinnedNonLoadedPlates = new Charts.ChartList();

		[System.Xml.Serialization.XmlIgnore]
		private Dictionary<Charts.FileSet, LoadedProcInfo> _loadedProcedures = new Dictionary<Charts.FileSet, LoadedProcInfo> ();

		/// <summary>
		/// Matches airport waypoints on an exact code, or when the requested code is exactly one
		/// character shorter and forms the tail of the waypoint's code, so a request for ABC finds
		/// a waypoint coded KABC. Waypoints flagged HasAssociatedAirport but lacking airport type
		/// info are skipped.
		/// </summary>
		public bool ContainsAirport(NavDB.StaticString airportCode)
		{
			foreach (var wp in _waypoints)
			{
				if (wp.HasAssociatedAirport)
				{
					var apInfo = wp.TypeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo;
					if (apInfo != null)
					{
						string wpCode = apInfo.Airport.AirportCode;
						if (wpCode == airportCode || (airportCode.Length == wpCode.Length - 1 && wpCode.EndsWith(airportCode)))
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Both outputs are always assigned; the landing search runs only if the takeoff point
		/// exists, and the result is true only when both were found.
		/// </summary>
		public bool GetLegAirports(int leg, out Waypoint takeoffAirport, out Waypoint landingAirport)
		{
			takeoffAirport = this.GetTakeOffPoint(leg);

			landingAirport = null;
			if (takeoffAirport != null)
				landingAirport = GetLandingAirport(takeoffAirport);

			return (takeoffAirport != null && landingAirport != null);
		}

		/// <summary>
		/// leg is one-based: the Nth waypoint flagged IsTakeOffLocation is leg N's takeoff point,
		/// so 0, negative values or a count beyond the number of takeoff points return null.
		/// </summary>
		public Waypoint GetTakeOffPoint(int leg)
        {
			int legIndex = 0;
			for (var i = 0; i < _waypoints.Count; i++)
			{
				var wp = _waypoints[i];
				if (wp.IsTakeOffLocation)
				{
					legIndex++;
					if (legIndex == leg)
						return wp;
				}
			}
			return null;
		}

		// use this as a defensive check when filing plans, and enabling File button
		public bool IsValidforFssFiling_Maybe ()
		{
			// There must be at least 2 waypoints
			if (_waypoints.Count < 2)
				return false;

			return true;
		}

		/// <summary>
		/// True as soon as any route waypoint reports a loaded path owner; an empty route gives
		/// false.
		/// </summary>
		public bool HasPathsLoaded()
		{
			foreach(var wp in this.Route)
			{
				if (wp.HasLoadedPathOwner)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Only interior waypoints are checked, first and last being skipped; an interior stop that
		/// is both a landing and a takeoff location gives false. Routes with fewer than three
		/// waypoints return true.
		/// </summary>
		public bool HasOnlyOneLanding()
		{
			var cnt = _waypoints.Count;
			for (var i = 1; i < cnt-1; i++)
			{
				var wp = _waypoints[i];
				if (wp.IsAirportLanding && wp.IsTakeOffLocation)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Scans forward from the list position equal to the takeoff waypoint's Index and returns
		/// the first waypoint that is either a landing or a takeoff location; null if none is found
		/// or the input is null.
		/// </summary>
		public Waypoint GetLandingAirport(Waypoint takeOffAirport)
		{
			if (takeOffAirport == null)
				return null;
			for (var i = takeOffAirport.Index; i < _waypoints.Count; i++)
			{
				var wp = _waypoints[i];
				if (wp.IsAirportLanding || wp.IsTakeOffLocation)
					return wp;
			}
			return null;
		}

		/// <summary>
		/// Yields every landing or takeoff location in route order; being an iterator, it reads the
		/// list while enumerated, not when called.
		/// </summary>
		public IEnumerable<Waypoint> GetAllLandingAirports()
		{
			for (var i = 0; i < _waypoints.Count; i++)
			{
				var wp = _waypoints[i];
				if (wp.IsAirportLanding || wp.IsTakeOffLocation)
					yield return wp;
			}
		}

		/// <summary>
		/// Builds a new waypoint for route that becomes the nearest airport only when on the ground
		/// and slow, else the current location. Example: phase Takeoff, 12 kt, an airport 0.4 NM
		/// away gives an airport waypoint; 45 kt or airborne gives a plain point at
		/// currentLocation.
		/// </summary>
		public static Waypoint GuessDeparturePoint(
			WaypointList route, 
			Speed? currentSpeed, Coordinate currentLocation)
		{
			Waypoint departWP = new Waypoint(route);
			if (FlightPhaseManager.Instance.CurrentPhase <= FlightPhase.Takeoff)
			{
				//I'm on the ground... check if there are any close airports too.
				if (currentSpeed == null || currentSpeed.Value.Knots < 30.0)
				{
					// - find closeby airports
					var foundAirports = NavDB.Find.AirportsByLocation(
						currentLocation, Distance.FromNauticalMiles(0.6), 1, false, false);

					// AirportsByLocation is asked for at most one airport within 0.6 NM, so the
					// first entry is the only candidate.
					if (foundAirports != null && foundAirports.Count > 0)
					{
						// - modify depart waypoint (instead of the DirectTo that was first set)
						var ap = foundAirports[0].Airport;
						departWP.AssociateToAirport(ap);
					}
				}
			}

			// we didn't find an airport, so depart from the current location
			if (departWP.Type == Waypoint.WaypointType.None || (departWP.Location.IsNull))
				departWP.Location = currentLocation;

			return departWP;
		}

		/// <summary>
		/// Finds the most common altitude in the plan.  Altitudes are examined over a distance of a plan.  If an altitude runs for a long distance (cumulative), it is considered a modal altitude.
		/// </summary>
		/// <returns>Modal Altitude of Plan.  Returns Altitude.Null if no expected altitudes exist.</returns>
		public Altitude GetModalAltitude()
		{
			// Tracks the altitude with the longest cumulative leg distance so far; stays
			// Altitude.Null if no waypoint has a valid target altitude.
			Altitude modalAlt = Altitude.Null;
			Distance highAltDist = Distance.Zero;
			foreach (Waypoint wp in Route)
			{
				Altitude altitude = wp.TargetAltitude;
				// Skips invalid altitudes and the current leader; any other altitude, even one
				// already measured, is measured again by the inner pass.
				if (altitude.IsValid && altitude._Feet != modalAlt._Feet)
				{
					Distance altDist = Distance.Zero;
					
					foreach (Waypoint innerWp in Route)
					{
						// Each waypoint whose target altitude equals the candidate adds the length
						// of the leg leaving it, its next waypoint's DistanceFromPreviousWaypoint;
						// the last waypoint has no outgoing leg and adds nothing.
						if (innerWp.NextWaypoint != null && innerWp.GetTargetAltitude()._Feet == altitude._Feet)
						{
							altDist += innerWp.NextWaypoint.DistanceFromPreviousWaypoint;
						}
					}

					// Strictly greater only, so on a tie the altitude met first in route order
					// wins. Example: 4500 ft over legs of 20 and 15 NM (35) against 6500 ft over
					// 30 NM gives 4500.
					if (altDist > highAltDist)
					{
						highAltDist = altDist;
						modalAlt = altitude;
					}
				}
			}
			return modalAlt;
		}

		/// <summary>
		/// Counts every route entry except non-procedural pseudo waypoints.
		/// </summary>
		public int GetRealWaypointCount()
		{
			var count = this.Route.Count;
			foreach (var wp in this.Route)
			{
				if (wp.IsNonProceduralPseudoWaypoint)
					count--;
			}
			return count;
		}


		/// <summary>
		/// Picks, among pinned georeferenced non-diagram plates for the given airport (any airport
		/// when the header is invalid), the onscreen one whose procedure is loaded and whose centre
		/// lies nearest the map centre; null when none qualifies.
		/// </summary>
		public Charts.FileSet FindOnscreenPinnedPlate (Airport.Header airport)
		{
			Distance foundDistance = Distance.MaxValue;
			bool foundIsLoaded = false;
			Charts.FileSet foundPlate = null;

			foreach (Charts.FileSet pinned in this.PinnedPlates)
			{
				if (pinned.HasGeorefInfo && !pinned.IsDiagram)
				{
					if (airport.IsValid == false || pinned.Airport.AirportCode == airport.AirportCode)
					{
						// Onscreen means the plate's airport lies inside the map's extended
						// bounding rectangle or, failing that, the area where the plate was last
						// drawn overlaps it.
						GeoRectangle extendedMBR = AviationMap.Instance._map.MapInfo.ExtendedGeoMbr;

						bool isOnscreen = extendedMBR.ContainsCoord(pinned.Airport.Location);
						if (!isOnscreen && pinned.LastRenderedGeoArea != null)
						{
							isOnscreen = extendedMBR.Intersects(pinned.LastRenderedGeoArea.Value);
						}
		
						if (isOnscreen)
						{
							// Loaded state is checked against CurrentState.FlightPlan, not this
							// instance.
							bool isLoaded = CurrentState.FlightPlan.IsProcedureLoaded(pinned, true);
		
							// Centre preference: georeference centre, then the airport location
							// when the plate has no rendered area, otherwise the centre of the
							// last rendered area.
							Coordinate plateCenter;
							if (pinned.GeorefInfo != null)
								plateCenter = pinned.GeorefInfo.CenterLocation;
							else
							{
								if (!pinned.LastRenderedGeoArea.HasValue && pinned.Airport.IsValid)
									plateCenter = pinned.Airport.Location;
								else 
									plateCenter = pinned.LastRenderedGeoArea.Value.GetCenter();
							}

							Distance dist = AviationMap.Instance.CenterLocation.FindDistance (plateCenter);

							// Only loaded plates can be picked, and each must be closer than the
							// current pick, so the result is the nearest loaded onscreen plate.
							if (isLoaded && dist < foundDistance)
							{
								if ((isLoaded && !foundIsLoaded) || (isLoaded == foundIsLoaded && dist < foundDistance))
								{
									foundDistance = dist;			
									foundPlate = pinned;
									foundIsLoaded = isLoaded;
								}
							}
						}
					}
				}
			}
			return foundPlate;
		}

		/// <summary>
		/// Identifies a procedure already loaded at an airport waypoint by matching chart type and
		/// NiceName; returns the first such waypoint in route order or null.
		/// </summary>
		public Waypoint FindWaypointWithAlreadyLoadedProcedure(Charts.FileSet chart)
		{
			foreach (var wp in this.Route)
			{
				var airportInfo = wp.AirportTypeInfo;
				if (airportInfo != null)
				{
					foreach (var proc in airportInfo.LoadedProcedures)
					{
						if (proc.PlateType == chart.ChartType && proc.Plate.NiceName == chart.NiceName)
						{
							return wp;
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// True when some airport waypoint for the chart's airport accepts its type, the placement
		/// rule below holds, and ArincDB has a procedure for it that is non-empty unless
		/// includeEmpty is set; a null chart gives false.
		/// </summary>
		public bool CanProcedureBeLoaded(Charts.FileSet chart, bool includeEmpty = false)
		{
			if (chart == null)
				return false;

			var wp = this.FindWaypointToLoadProcedure(chart);
			// an approach cannot be loaded on the first waypoint of the route
			if (wp != null)
			{
				if (chart.IsApproach == false || wp != wp.Route.FirstWaypoint)
				{
					// A chart with no procedure in ArincDB cannot be loaded even if a waypoint
					// accepts its type.
					var proc = ArincDB.Instance.GetProcedureForChart(chart);

					if (proc == null)
						return false;

					if (!includeEmpty && proc.IsEmpty)
						return false;

					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Null chart gives null; otherwise delegates with the chart's type and airport code.
		/// </summary>
		public Waypoint FindWaypointToLoadProcedure (Charts.FileSet chart)
		{
			if (chart == null)
				return null;

			return FindWaypointToLoadProcedure(chart.ChartType, chart.AirportCode);
		}
		/// <summary>
		/// Walks airport waypoints with this code in route order, resuming each search past the
		/// previous hit through foundIndex, until one accepts the chart type. Example: a round trip
		/// starting and ending at the same airport has two matches; if the first refuses the type,
		/// the second is returned.
		/// </summary>
		public Waypoint FindWaypointToLoadProcedure (Charts.Type chartType, string airportCode)
		{
			int foundIndex = 0;
			Waypoint matchingWP;
			do
			{
				matchingWP = this.FindAirportWaypoint (airportCode, ref foundIndex);
				if (matchingWP == null)
					return null;
			}
			while (!matchingWP.CanProcedureBeLoaded(chartType));

			return matchingWP;
		}

		/// <summary>
		/// Returns the first waypoint whose ObjectShortName equals name exactly; later duplicates
		/// are never returned.
		/// </summary>
		public Waypoint FindWaypointByName (string name)
		{
			for (int i = 0; i < this.Route.Count; i++)
			{
				var wp = this.Route[i];
				if (wp.ObjectShortName == name)
					return wp;
			}
			return null;
		}

		/// <summary>
		/// Searches from the start of the route.
		/// </summary>
		public Waypoint FindAirportWaypoint(string airportID)
		{
			int startIndex = 0;
			return this.FindAirportWaypoint(airportID, ref startIndex);
		}
		/// <summary>
		/// startIndex advances once per examined waypoint, so on return it points just past the
		/// match and can be passed back to find the next one. Example: starting at 0 with a match
		/// at position 2, it ends as 3. An airport matches on its code or its ICAO code.
		/// </summary>
		public Waypoint FindAirportWaypoint(string airportID, ref int startIndex)
		{
			for (int i = startIndex; i < this.Route.Count; i++)
			{
				startIndex++;
				var wp = this.Route [i];
				if (wp.HasAssociatedAirport)
				{
					var ap = wp.GetAssociatedAirport (false);
					if (ap.IsValid)
					{
						if (ap.AirportCode.StringValue == airportID || ap.MoreInfo.ICAO_Code == airportID)
							return wp;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Walks legs from startWP until dist is used up, then locates the point along the route
		/// lines of the leg that holds it; prevWP receives the waypoint starting that leg. Example:
		/// legs A to B of 10 NM and B to C of 20 NM, 15 NM from A: the loop ends at C with dist
		/// -15, it is restored to 5 and prevWP becomes B, so the point lies 5 NM along B's lines.
		/// </summary>
		public Coordinate FindMapLocationAtDistanceFromStart (Distance dist, Waypoint startWP, out Waypoint prevWP)
		{
			prevWP = startWP;

			// Stops once dist is used up or at the route end; dist goes negative when the last leg
			// walked overshoots it.
			while (dist.Feet > 0 && prevWP != null && prevWP.NextWaypoint != null)
			{
				prevWP = prevWP.NextWaypoint;
				dist -= prevWP.DistanceFromPreviousWaypoint;
			}

			if (prevWP != null)
			{
				// If the loop did not advance from the route's first waypoint, there is no leg
				// before it, so the location is that waypoint itself.
				if (prevWP == startWP && startWP.PreviousWaypoint == null)
					return startWP.Location;

				// Restores dist to the offset within the leg that ends at prevWP, then moves
				// prevWP to that leg's start. If the loop did not advance, this is the leg that
				// ends at startWP, so a negative dist lands before startWP.
				dist += prevWP.DistanceFromPreviousWaypoint;
				prevWP = prevWP.PreviousWaypoint;

				var rl = prevWP.RouteLines [0];
				// Consumes whole route lines while dist exceeds the current one; if dist outlasts
				// every line, the point is projected beyond the final line along its course.
				for (int i = 1; rl.Length < dist && i < prevWP.RouteLines.Count; dist -= rl.Length, rl = prevWP.RouteLines[i], i++) {}

				return Utilities.Geo.FindCoordinateAtDistanceAndBearing (rl.StartLocation, dist, rl.Course);
			}
			// Reached only when startWP is null, since the walk never steps onto a null waypoint.
			return Coordinate.Null;
		}

	#region Properties / Methods
		/// <summary>
		/// Per-instance number taken from the shared static counter, shown in ToString.
		/// </summary>
		int _id = s_NextID++;

		/// <summary>
		/// Every constructor creates the waypoint list bound to this plan before Route is used.
		/// </summary>
		public FlightPlan ()
		{
			_waypoints = new WaypointList (this);
		}

		/// <summary>
		/// Not serialized directly; the route is persisted as text through DataString's Data
		/// element.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public WaypointList Route
		{ 
			get
			{ 
				return _waypoints; 
			}
			set
			{
				_waypoints = value; 
			}
		}

		/// <summary>
		/// Chains through the FPDef overload, carrying the filed plan's IFR flag and departure
		/// time.
		/// </summary>
		public FlightPlan(FiledPlan ffp)
			: this(ffp.FlightPlanDef, ffp.IsIFR, ffp.DepartureTimeUTC)
		{ }

		public FlightPlan(FPDef fpd, bool isIFR, DateTime? departureTimeUTC = null)
			: this(fpd.FlightPlanName, fpd.FlightPlanDataString, fpd.FlightPlanPlatesData, isIFR, departureTimeUTC)
		{ }

		/// <summary>
		/// Route must exist before ProcessInstructionString fills it from planString and
		/// platesData; the IFR flag and departure time are applied after parsing, and without a
		/// time the field default stays.
		/// </summary>
		public FlightPlan(string name, string planString, string platesData, bool isIFR = false, DateTime? departureTimeUTC = null)
		{
			_waypoints = new WaypointList(this);

			this.ProcessInstructionString(name, planString, platesData, true, true);
			this.IsIFR = isIFR;
			if (departureTimeUTC != null)
				this.SetDepartureTimeUTC("ConstructedWithTime", departureTimeUTC.Value);
		}

		/// <summary>
		/// Plans other than the active CurrentState.FlightPlan get a [Temp#id] prefix; both forms
		/// show name, waypoint count and local departure time.
		/// </summary>
		public override string ToString()
		{
			if (this != CurrentState.FlightPlan)
				return "[Temp#" + _id + "]FlightPlan: " + Name + " [" + _waypoints.Count + "] @ " + (FiledPlan.Timing.GetDisplayTimeFormat(DepartureTimeLocal));
			else
				return "FlightPlan#" + _id + ": " + Name + " [" + _waypoints.Count + "] @ " + (FiledPlan.Timing.GetDisplayTimeFormat(DepartureTimeLocal));
		}

	#endregion // Properties / Methods


	#region Name / DataString

		/// <summary>
		/// Rebuilt with ToSaveString on every read while the route has waypoints; with an empty
		/// route a previously set value, such as one read from XML, is returned unchanged, and only
		/// a null cache forces a rebuild.
		/// </summary>
		[System.Xml.Serialization.XmlElement("Data")]
		public string DataString
		{
			get
			{
				if (this.Route.Count > 0 || _dataString == null)
					_dataString = this.ToSaveString(false);
				
				return _dataString;
			}
			set
			{
				_dataString = value;
			}
		}
		/// <summary>
		/// Drops the cached string so the next read rebuilds it.
		/// </summary>
		void _ClearDataString()
		{
			if (!string.IsNullOrEmpty(_dataString))
				_dataString = null;
		}

		/// <summary>
		/// An unset name falls back to AutoName on every read, so it follows the route; setting a
		/// name sanitizes it and marks the plan saved to the list only when the result is
		/// non-empty.
		/// </summary>
		[System.Xml.Serialization.XmlElement("Name")]
		public string Name
		{
			get
			{
				if (string.IsNullOrEmpty(_name))
					return AutoName();
				return _name;
			}
			set
			{
				_name = _EnsureValidName(value);
				this.IsSavedToList = !string.IsNullOrEmpty(_name);
			}
		}

		/// <summary>
		/// Called after route edits: requests immediate route detection, invalidates the cached
		/// data string, forgets the name of unsaved plans so AutoName takes over, prunes redundant
		/// target altitudes and lets each loaded procedure react.
		/// </summary>
		public void OnRouteChanged()
		{
			_forceImmediateRouteDetection = true;
			_ClearDataString();

			if (!this.IsSavedToList)
				_name = null;

			// If we modify the route (almost any modification) after it was restored, it is no longer a restored plan
			if (this.Route.Count > 0 && this.RestorePlanDef != null && !this.IsRestoredPlanPreserved)
				this.RestorePlanDef = null;

			this.Route.RemoveUnnecessaryTargetAltitudes(false);

			foreach (var wp in this.Route)
			{
				var ap = wp.AirportTypeInfo;
                if (ap != null)
                {
                    _ProcedureOnRouteChanged(ap.LoadedArrival, ap.LoadedApproach, ap.LoadedDeparture);
                }
			}
		}

		/// <summary>
		/// Null entries are skipped, since an airport waypoint may have only some of arrival,
		/// approach and departure loaded.
		/// </summary>
		void _ProcedureOnRouteChanged(params ArincDB.ILoadedProcedure[] procs)
		{
            foreach (var proc in procs)
            {
				if (proc != null)
					proc.OnFlightPlanModified();
			}
		}

		public string GetFiledPlanBaseName(AircraftProfile acp = null)
		{
			return FiledPlan.Naming.GetAutoNameForPlan(this, acp);
		}

		public FiledPlan AssociatedFiledPlan { get { return _associatedFiledPlan; } }
		/// <summary>
		/// Keeps the link two-way: the previous filed plan is detached with null before the new one
		/// is pointed back at this plan; passing the plan already associated changes nothing.
		/// </summary>
		public void SetAssociatedFiledPlan(string reason, FiledPlan ffp)
		{
			if (_associatedFiledPlan != ffp)
			{
				var prevFfp = _associatedFiledPlan;
				_associatedFiledPlan = ffp;
				if (prevFfp != null)
					prevFfp.SetAssociatedPlan("FP.SetAssocFFP-PrevPlan-Replaced", null);

				if (ffp != null)
					ffp.SetAssociatedPlan("FP.SetAssocFFP", this);
			}
		}

		/// <summary>
		/// Pushes this plan's departure time into the associated filed plan, only when the plans
		/// are similar enough and the filed plan has not been filed yet.
		/// </summary>
		public bool SynchTimeToFFP_IfSimilar(string reason)
		{
			var ffp = this.AssociatedFiledPlan;
			if (_SynchTime_ShouldDoIt(ffp))
			{
				if (ffp.WasFiled == false)
				{
					ffp.SetDepartureTimeUTC("SyncSetAssoc-ToFP", this.DepartureTimeUTC);
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Pulls the filed plan's departure time into this plan under the same similarity test;
		/// unlike the push, it also runs for plans already filed.
		/// </summary>
		public bool SynchTimeFromFFP_IfSimilar(string reason)
		{
			var ffp = this.AssociatedFiledPlan;
			if (_SynchTime_ShouldDoIt(ffp))
			{
				this.SetDepartureTimeUTC("SyncSetAssoc-ToFFP", ffp.DepartureTimeUTC);
				return true;
			}
			return false;
		}

		/// <summary>
		/// No filed plan or identical times means nothing to do; otherwise the stored compatibility
		/// must be at or below Similar_4_DifferentTime in the enum's order.
		/// </summary>
		bool _SynchTime_ShouldDoIt(FiledPlan ffp)
		{
			if (ffp == null || ffp.DepartureTimeUTC == this.DepartureTimeUTC)
				return false;
			if (ffp.EnsuredAssociatedPlanCompat <= FFPCompatibility.Similar_4_DifferentTime)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns false when ffp is null or the user declines to move this plan to a future filed
		/// time; every other path, including declining in the past-time dialog, returns true so the
		/// caller may proceed.
		/// </summary>
		public bool CheckSyncFPTimeToFFP(IForm parentForm, FiledPlan ffp)
		{
			if (ffp == null)
				return false;
			if (ffp.IsOpen == false)
				return true;
			var compat = ffp.CheckCompatibility(this, null);
			// An exact match, or a compatibility beyond Similar_2_DiffDestination, needs no time
			// prompt; neither does a plan that needs an amendment.
			if (compat == FFPCompatibility.Same_0_AllDetailsAsFiled || compat > FFPCompatibility.Similar_2_DiffDestination)
				return true;
			if (ffp.IsAmendNeeded())
				return true;
			if (compat == FFPCompatibility.Similar_1_DiffTimeSmall)
			{
				// iMessageBox sets a timer to highlight the confirm button
				iMessageBox.HighlightConfirmButton();
			}

			var filedTimeText = Utilities.GetDateTimeText(ffp.DepartureTimeLocal, true);
			var planTimeText = Utilities.GetDateTimeText(this.DepartureTimeLocal, true);
			// Positive when this plan departs after the filed time; formatted as HHMMSS for the
			// mismatch dialog.
			var diffTime = (this.DepartureTimeLocal - ffp.DepartureTimeLocal);
			var diffTimeHHMMSS = Time.FromMinutes(diffTime.TotalMinutes).DisplayHHMMSS(true, false, true);
			bool isPastTime = ffp.IsPastDepartureTime(false);
			if (isPastTime)
			{
				if (ffp.IsActive)
					return true; // AMEND implies
				// If this plan's own time is less than a minute ahead or already past, no dialog
				// is shown.
				var diffTimePlan1MinAgo = (this.DepartureTimeUTC < Time.UtcNow + TimeSpan.FromMinutes(1));
				if (diffTimePlan1MinAgo)
					return true; // amend

				var youExpectFlightTimeInUtc = Time.From(this.DepartureTimeUTC - Time.UtcNow);
				var youExpectFlightTimeHHMMSS = youExpectFlightTimeInUtc.DisplayHHMMSS(true, false, true);

				// Because it was past the filed time
				// Assume that this is stale currently
				iMessageBox.HighlightConfirmButton();
				var resp = iMessageBox.ShowModal(parentForm,
				                                 $"The Filed Depart Time is in the past:\n" +
				                                 $"  {filedTimeText}\n\n" +
				                                 $"But the iFly Flight Plan has Time is:\n" +
				                                 $"  {planTimeText} ({youExpectFlightTimeHHMMSS} from now)\n\n" +
				                                 $"Do you want to change Filed Plan to also Depart at {planTimeText}?\n\n" +
				                                 $"You will be shown the revised form, so can decide whether to make other changes before filing this Amendment.",
				                                 "Filed Departure Time is Past", iMessageBox.Buttons.YesNo);

				if (resp == iDialogResult.Yes)
				{
					// make changes here, and it will be saved (hopefully) on the Submit/File
					ffp.SetDepartureTimeUTC("OnViewFiled - Sync FFP to FP", this.DepartureTimeUTC);
					// FlightPlan time will already match
				}
			}
			else
			{
				// Because it is time-relevant and the time doesn't match
				// Assume the iFly plan Time is correct
				iMessageBox.HighlightConfirmButton();
				// Future filed time: Yes moves this plan to the filed local time and saves the
				// active plan; No returns false.
				var resp = iMessageBox.ShowModal(parentForm,
				                                 $"iFly Departure Time does not match the Filed Departure time by '{diffTimeHHMMSS}'.\n\n" +
				                                 $"Filed Depart Time: {filedTimeText}\n" +
				                                 $"iFly Depart Time : {planTimeText} ({diffTimeHHMMSS})\n\n" +
				                                 $"Do you want to change iFly Plan Departure to match the Filed Time, '{filedTimeText}'?",
				                                 "MisMatched - Filed Departure Time", iMessageBox.Buttons.YesNo);

				if (resp == iDialogResult.Yes)
				{
					this.SetDepartureTimeLocal("OnViewFiled.SyncFPtoFFP", ffp.DepartureTimeLocal);
					this.SaveActive();
				}
				else
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// If an existing plan has a correct (descriptive) name, then don't change it, but if its weird chars, then ...
		/// </summary>
		static string _EnsureValidName(string name)
		{
			if (name == null)
				name = "";
			// Null was made empty above; names over 42 characters keep the first 24 and last 13
			// around " ... ", giving exactly 42.
			if (name != null && name.Length > 42)
				name = name.Substring(0, 24) + " ... " + name.Substring(name.Length - 13);

			// A first pass checks legality so a name that passes is returned without copying.
			bool isLegalName = true;
			foreach (var ch in name)
			{
				if (!(Char.IsLetterOrDigit(ch) || ch == ' ' || ch == '.' || ch == '-' || ch == '_'))
				{
					isLegalName = false;
					break;
				}
			}

			// Every character other than letters, digits, space, dot, hyphen and underscore
			// becomes an underscore, so "KSEA/KPDX" turns into "KSEA_KPDX".
			if (!isLegalName)
			{
				char[] newchs = new char[name.Length];
				for (int i = 0; i < name.Length; i++)
				{
					var ch = name[i];
					newchs[i] = ch;
					if (!(Char.IsLetterOrDigit(ch) || ch == ' ' || ch == '.' || ch == '-' || ch == '_'))
					{
						newchs[i] = '_';
					}
				}
				name = new string(newchs);
			}

			return name;
		}

		string AutoName()
		{
			return AutoName(this);
		}

		/// <summary>
		/// Builds "first to last via intermediates" from short names: one waypoint gives its name
		/// alone, an empty route an empty string, and the via part appears only with three or more
		/// waypoints and a non-empty intermediate description. The result is sanitized like a
		/// user-set name.
		/// </summary>
		public static string AutoName(FlightPlan fp)
		{
			if (fp == null)
				return "_NullPlan_";
			if (fp.Route == null)
				return "_NullRoute_";

			var wps = fp.Route;

			string name = "";
			if (wps.Count > 0)
				name = wps[0].ObjectShortName;
			if (wps.Count > 1)
				name += " to " + wps[wps.Count - 1].ObjectShortName;
			if (wps.Count > 2)
			{
				Waypoint firstWP = null;
				string names = FiledPlan.RouteBuilder.GetIntermediateRouteDescription(fp, ref firstWP, true);
				if (!string.IsNullOrEmpty(names))
					name += " via " + names;
			}
			name = _EnsureValidName(name);
			return name;
		}


		/// <summary>
		/// Landmark-associated waypoints use their short name; any other is described as lat/lon.
		/// </summary>
		private string PointName(Waypoint waypoint)
		{
			if (waypoint.IsAssociatedWithLandmark)
				return waypoint.ObjectShortName;
			else
				return "lat/lon";
		}
	#endregion


	#region Target/Departure/RemoveWaypoints

	#region CurrentTargetWaypoint/CurrentDepartureWaypoint

		[System.Xml.Serialization.XmlIgnore]
		public Waypoint CurrentTargetWaypoint { get { return _currentTargetWaypoint; } }

		[System.Xml.Serialization.XmlIgnore]
		public Waypoint CurrentDepartureWaypoint { get { return _currentDepartureWaypoint; } }

	#endregion

		/// <summary>
		/// Strips takeoff end points, then every DirectTo insertion at or after startIndex; the
		/// loop runs backwards so removals do not shift positions still to be visited, and the
		/// count check guards against a shrinking list. Route data is refreshed once at the end.
		/// </summary>
		public void RemoveDirectToInsertions(int startIndex = 0)
		{
			Route._RemoveTakeOffEndPoints();
			for (int i = this.Route.Count - 1; i >= startIndex; i--)
			{
				if (i < Route.Count)
				{
					var wp = this.Route[i];
					if (wp.IsDirectToInsertion)
						Route.BaseRemoveAt(i);
				}
			}

			Route.UpdateRouteData();
		}

		/// <summary>
		/// endIndex below startIndex, including the default -1, means through the last waypoint.
		/// </summary>
		public void RemoveRealPlanInsertions(int startIndex = 0, int endIndex = -1)
		{
			Route._RemoveTakeOffEndPoints();
			if (endIndex < startIndex)
			{
				endIndex = Route.Count - 1;
			}
			var startWP = Route[startIndex];
			var endWP = Route[endIndex];

			// Expected altitudes of kept waypoints are recorded before removal; after the refresh,
			// any that changed are pinned back through _TargetAltitudeSet and the route is
			// refreshed again.
			List<WpAlt> wpsToAlt = new List<WpAlt>();
			for (int i = endIndex; i >= startIndex; i--)
			{
				if (i >= Route.Count)
					break;

				var wp = Route[i];
				if (wp.IsRealPlanPoint)
				{
					// Clears the airport's back-reference to a real-plan route path before its
					// point is removed.
					if (wp.PathOwner != null && wp.PathOwner is RealPlan.RoutePath)
						wp.PathOwner.Airport.PathOwner = null;
					Route.BaseRemoveAt(i);
				}
				else
				{
					wpsToAlt.Add(new WpAlt() { WP = wp, Alt = wp.ExpectedAltitude });
				}
			}

			Route.UpdateRouteData();

			foreach (var wa in wpsToAlt)
			{
				if (wa.WP.ExpectedAltitude != wa.Alt)
				{
					wa.WP._TargetAltitudeSet = wa.Alt;
				}
			}
			Route.UpdateRouteData();
		}

		/// <summary>
		/// Creates a DirectTo waypoint and inserts it as the next WP (or as the first of all leg WPs).  Also, it removes all intermediate waypoints.
		/// </summary>
		/// <param name="targetWaypoint">The destination waypoint of the DirectTo operation.</param>
		/// <returns>The newly created DirectToWaypoint.  If the aircraft is less than 600 feet from the start
		/// of the leg to the waypoint, no DirectTo will be created and null is returned.</returns>
		public Waypoint ExecuteDirectTo(Waypoint targetWaypoint)
		{
			// Returns null without inserting anything for a null target, an unknown aircraft
			// position or an aircraft within 600 ft of the leg start.
			if (targetWaypoint == null)
				return null;

			// Directing to the missed approach fix applies its altitude
			if (CurrentState.App.MissedFix != null)
			{
				if (targetWaypoint.Location == CurrentState.App.MissedFix.Location)
				{
					if (CurrentState.App.MissedFixAltitude.HasValue)
						targetWaypoint.TargetAltitude = CurrentState.App.MissedFixAltitude.Value;
				}
			}

			CurrentState.FlightData.UpdateFlightPlanStats(true);

			if (CurrentState.Aircraft.Location.IsNull)
			{
				iMessageBox.Show(CurrentState.AppForm, "Current airplane location has not been set yet.  Cannot execute 'DirectTo' operation at this time.", "Cannot Direct To", iMessageBox.Buttons.OK);
				return null;
			}

			// The leg start skips takeoff end points; with no previous waypoint the distance is
			// measured to the target itself. Example: 450 ft from the leg start gives null, 900 ft
			// proceeds.
			Waypoint legStartWP = targetWaypoint.PreviousWaypoint;
			while (legStartWP != null && legStartWP.IsTakeOffEndPoint)
				legStartWP = legStartWP.PreviousWaypoint;

			Distance distFromLegStart = Distance.Zero;
			if (legStartWP != null)
				distFromLegStart = Utilities.Geo.FindDistance(legStartWP.Location, CurrentState.Aircraft.Location, false);
			else
				distFromLegStart = Utilities.Geo.FindDistance(targetWaypoint.Location, CurrentState.Aircraft.Location, false);

			if (distFromLegStart.Feet < 600)
				return null;

			// The new point sits at the aircraft position and is flagged as an insertion, which
			// RemoveDirectToInsertions looks for.
			var directToWaypoint = new Waypoint(Route, CurrentState.Aircraft.Location);
			directToWaypoint.IsDirectToInsertion = true;

			// Only when no restore plan exists yet and the route is non-empty is the plan snapshot
			// taken.
			if (this.RestorePlanDef == null)
			{
				if (Route.Count > 0)
				{
					// True - marks the plan for saving when the plan exits
					//	(so even if we crash we can restore the Direct-To Insertion back in)
					this.IsRestoredPlanPreserved = true;

					this.SaveRestorePlan();
				}
			}
			// Target at or after the current one: the DirectTo is always inserted at
			// targetWaypoint.Index - 1, since isNext and deleteIntermediates together cover every
			// case, and when jumping past the current target without already flying the target's
			// leg, waypoints from the current target up to the DirectTo are removed.
			if (CurrentTargetWaypoint != null && targetWaypoint.Index >= CurrentTargetWaypoint.Index)
			{
				bool isNext = (targetWaypoint == CurrentTargetWaypoint);
				bool deleteIntermediates = false;
				if (!isNext)
					deleteIntermediates = true;

				Lock.Execute(this.Route?.Lock, "FlightPlan.ExecuteDirectTo", () =>
				{
					bool alreadyEnrouteToWaypoint = _IsAlreadyEnrouteToWaypoint(targetWaypoint);

					if (isNext || deleteIntermediates)
						this.Route.Insert(targetWaypoint.Index - 1, directToWaypoint);

					if (deleteIntermediates && alreadyEnrouteToWaypoint == false)
					{
						Route._RemoveTakeOffEndPoints();
						for (Waypoint intermediate = CurrentTargetWaypoint; intermediate != null && intermediate != directToWaypoint; intermediate = intermediate.NextWaypoint)
						{
							Route.Remove(intermediate);
							Route._RemoveTakeOffEndPoints();
						}
					}
				}, 300);
			}
			else
			{
				// No current target or a target behind it: target Index 1 puts the DirectTo at
				// position 0.
				if (targetWaypoint.Index == 1)
				{
					Route.Insert(0, directToWaypoint);
				}
				else if (targetWaypoint.Index > 1 && !targetWaypoint.HasDynamicLocation)
				{
					// For a later, fixed-location target not already being flown toward, leading
					// waypoints are removed until the target is first, reinserting it at the front
					// if a removal took it out, and the DirectTo becomes the new start at position
					// 0 with its insertion flag cleared; when already en route it goes in at Index
					// - 1.
					Lock.Execute(this.Route?.Lock, "FlightPlan.ExecuteDirectTo.First", () =>
					{
						int indexAfter = targetWaypoint.Index - 1; // now insert AFTER WP #2 Takeoff!
						if (!_IsAlreadyEnrouteToWaypoint(targetWaypoint))
						{
							indexAfter = 0;
							if (targetWaypoint.Index > 1)
							{
								Route._RemoveTakeOffEndPoints();
								var indexOfTargetWP = Route.IndexOf(targetWaypoint);
								while (indexOfTargetWP > 0 && Route.Count > 0 && Route.FirstWaypoint != targetWaypoint)
								{
									Route.RemoveAt(0);
									indexOfTargetWP = Route.IndexOf(targetWaypoint);
									if (indexOfTargetWP < 0)
									{
										Route.Insert(0, targetWaypoint);
										break;
									}
								}
							}
						}
						Route.Insert(indexAfter, directToWaypoint);
						if (indexAfter == 0)
						{
							directToWaypoint.IsDirectToInsertion = false;
						}
						// Any other DirectTo insertions after the new point are removed.
						this.RemoveDirectToInsertions(indexAfter + 1);
					}, 300);
				}
			}

			// The map is recentred on the target, the target is remembered as LastDirectToWaypoint
			// for 60 seconds of application time and made current, then stats, route data and line
			// styles are refreshed and the active plan saved before the Added event.
			CurrentState.AviationMap.SetMapChanged("ExecuteDirectTo");
			if (targetWaypoint.Location.IsValid)
			{
				CurrentState.AviationMap.SetModifiedCenterLocation(targetWaypoint.Location);
			}
			LastDirectToWaypoint = targetWaypoint;
			LastDirectToWaypointExpiration =  Time.ApplicationTime + Time.FromSeconds(60);
			SetCurrentTargetWaypoint(targetWaypoint, "DirectToExecuted");
			CurrentState.FlightData.UpdateFlightPlanStats(true);
			this.Route.UpdateRouteData();
			UpdateLineStyles();
			this.SaveActive();

			if (directToWaypoint != null)
				RaiseChangedEvent(new ChangeEvent(ChangeEventType.Added, directToWaypoint));

			return directToWaypoint;
		}

		/// <summary>
		/// No inbound bearing, no aircraft position, no leg length or being farther than the leg
		/// length all give false; within 12000 ft gives true; otherwise true only if the course to
		/// the waypoint is within 60 degrees of the leg course. Example: leg course 090, course to
		/// waypoint 130 gives 40 degrees, true; 170 gives 80, false.
		/// </summary>
		private bool _IsAlreadyEnrouteToWaypoint(Waypoint wp)
		{
			if (wp.BearingFromPreviousWaypoint.HasValue == false)
				return false;
			Coordinate curLoc = CurrentState.Aircraft.Location;
			if (curLoc.IsNull)
				return false;

			Distance distFromWP;
			Angle courseToWP;
			Utilities.Geo.FindDistanceCourse(curLoc, wp.Location, out distFromWP, out courseToWP);
			if (wp.DistanceFromPreviousWaypoint.IsNull || distFromWP > wp.DistanceFromPreviousWaypoint)
				return false;

			if (distFromWP.Feet < 12000)
				return true;

			Angle wpCourse = wp.BearingFromPreviousWaypoint.Value;
			Angle directToAngleDiff = Angle.AbsDifference(courseToWP, wpCourse);
			if (directToAngleDiff.Degrees > 60)
			{
				// it's more than 60 degrees away from the WP course... DirectTo it!
				return false;
			}

			return true;
		}

		/// <summary>
		/// Acts only on a change; the previous target is logged and passed to TargetIndexChanged
		/// only if it is still in the active plan's route, otherwise null is passed.
		/// </summary>
		public void SetCurrentTargetWaypoint(Waypoint wp, string reason)
		{
			// only fire if it changed
			if (wp != _currentTargetWaypoint)
			{
				// first set the target - so if event handlers request the arrow, it will find the new waypoint
				bool foundItOld = false;
				foreach (var routeWP in CurrentState.FlightPlan.Route)
				{
					if (routeWP == _currentTargetWaypoint)
						foundItOld = true;
				}
				Waypoint prevWP = foundItOld ? _currentTargetWaypoint : null;
				Log.Info("SetCurrentTargetWaypoint: {0}, {1} => {2}", reason, prevWP, wp);

				// A target other than the last DirectTo waypoint ends that DirectTo record.
				if (wp != LastDirectToWaypoint && LastDirectToWaypoint != null)
				{
					LastDirectToWaypoint = null;
				}

				// Moving from a procedural runway to an airport landing disables turn info and
				// clears the current turn.
				DisableTurnInfo = _currentTargetWaypoint != null
					&& _currentTargetWaypoint.IsProceduralRunway && wp != null && wp.IsAirportLanding;
				if (DisableTurnInfo)
					CurrentState.FlightData.Turn = Angle.Null;

				_currentTargetWaypoint = wp;
				DetermineDepartureWaypoint();

				UpdateLineStyles();

				// WARNING: Do not change anything below the target index assignment - plates list ViewChg triggers
				//			the LEG Tool rendering events firing to the event handlers below the 'Target Index Changed' event
				//			-- so now at least they see the Target Wp (good)

				// Ensure: the view moves to the target/2nd wp on DirectTo
				if (TargetIndexChanged != null)
					TargetIndexChanged(prevWP, _currentTargetWaypoint);

				ShouldDefaultCourseToTargetWaypoint();
			}
		}

		// desiring an auto-set of the course to the next WP if less than 6,000'
		// we aren't defaulting heading if aircraft speed True > 2.0kts
		// Port from iFlyGPSv3 (org. WaypointPage.cs / _txtDirectTo ...)
		public bool ShouldDefaultCourseToTargetWaypoint()
		{
			// Distance is measured to the route's first waypoint, while the course is set toward
			// the active plan's current target; any failed condition returns false with no change.
			if (CurrentTargetWaypoint != null)
			{
				if (FlightPhaseManager.Instance.CurrentPhase <= FlightPhase.Takeoff)
				{
					if (GPS.Instance.Speed == null || GPS.Instance.Speed.Value.Knots <= 2.0f)
					{
						if (this.CurrentTargetWaypoint != this.Route.FirstWaypoint)
						{
							Distance distToTarget = Utilities.Geo.FindDistance(CurrentState.PersistentState.CurrentLocation, Route.FirstWaypoint.Location, false);
							if (distToTarget.Feet < 6000)
							{
								Angle courseTo = Utilities.Geo.FindCourse(CurrentState.PersistentState.CurrentLocation, CurrentState.FlightPlan.CurrentTargetWaypoint.Location);
								CurrentState.PersistentState.CurrentCourse = courseTo;
								return true;
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Departure is the waypoint before the target, stepping back one more when that one is a
		/// takeoff end point. Example: [A, A end point, B] with target B gives A; a target at
		/// position 0 or none gives null.
		/// </summary>
		public void DetermineDepartureWaypoint()
		{
			_currentDepartureWaypoint = null;
			if (_currentTargetWaypoint != null)
			{
				int index = Route.IndexOf(_currentTargetWaypoint);
				if (index > 0)
				{
					_currentDepartureWaypoint = Route[index - 1];
					if (_currentDepartureWaypoint.IsTakeOffEndPoint && index > 1)
						_currentDepartureWaypoint = Route[index - 2];
				}
			}
		}
	#endregion

		public void UpdateLineStyles()
		{
			// Terrain buffers come from the cruise alert settings, falling back to the maximum
			// altitude when no alert settings exist.
			Altitude informBuffer;
			Altitude warningBuffer;
			if (CurrentState.Settings.Alerts != null)
			{
				informBuffer = CurrentState.Settings.Alerts.Cruise.Terrain.AglInformThreshold;
				warningBuffer = CurrentState.Settings.Alerts.Cruise.Terrain.AglWarnThreshold;
			}
			else
			{
				informBuffer = Altitude.MaximumAltitude;
				warningBuffer = Altitude.MaximumAltitude;
			}
			Lock.Execute(this.Route?.Lock, "FlightPlan.UpdateLineStyles", () =>
			{
				for (int i = 0; i < Route.Count; i++)
				{
					Waypoint waypoint = Route[i];
					// Skips forward over non-procedural pseudo waypoints, so a chain of them
					// leading into the current target is drawn active along with the target.
					Waypoint lastWP = waypoint;
					while (lastWP.IsNonProceduralPseudoWaypoint && lastWP.NextWaypoint != null)
						lastWP = lastWP.NextWaypoint;

					if (lastWP == _currentTargetWaypoint)
					{
						waypoint.LineTypeToThisLocation = Waypoint.RouteLineFlags.ActiveRoute;
						waypoint.EndPointStyle = Waypoint.RouteEndPointStyle.FilledCircle;
					}
					else
					{
						waypoint.LineTypeToThisLocation = Waypoint.RouteLineFlags.None;
						waypoint.EndPointStyle = Waypoint.RouteEndPointStyle.ThinCircle;
					}

					// AGL classification runs only for waypoints with a following leg and a valid
					// actual altitude. Example: inform 1000 ft, warn 500 ft: 800 ft AGL adds
					// AltitudeWarning, 300 ft AltitudeCritical, 80 ft AltitudeDeadly.
					Altitude prevAlt = Route.GetActualWaypointAltitude(waypoint);

					if (prevAlt.IsValid && waypoint.NextWaypoint != null)
					{
						Altitude realAltitudeAgl = prevAlt - waypoint.GroundElevation;

						if (realAltitudeAgl <= informBuffer)
						{
							if (realAltitudeAgl <= warningBuffer)
							{
								if (realAltitudeAgl.Feet <= 100)
									waypoint.LineTypeToThisLocation |= Waypoint.RouteLineFlags.AltitudeDeadly;
								else
									waypoint.LineTypeToThisLocation |= Waypoint.RouteLineFlags.AltitudeCritical;
							}
							else
								waypoint.LineTypeToThisLocation |= Waypoint.RouteLineFlags.AltitudeWarning;
						}
					}
				}
				}, 300);
		}
	}
}
