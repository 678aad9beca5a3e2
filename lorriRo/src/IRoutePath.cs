namespace lorriRo
{
	/// <summary>
	/// A stretch of a flight plan that was put in as one piece: a procedure, an airway, or legs
	/// laid out by the route planner. Its waypoints point back to it as their PathOwner.
	/// </summary>
	public interface IRoutePath
	{
		ArincDB.PathType PathType { get; }

		/// <summary> The waypoint the path belongs to (the airport of a procedure, the start of a planned stretch). </summary>
		Waypoint Airport { get; }

		string ShortName { get; }

		Waypoint FirstWaypoint { get; }

		Waypoint LastWaypoint { get; }

		int WaypointCount { get; }

		bool IsEmpty { get; }

		bool IsLoadedToFlightPlan { get; }

		bool IsCustomPath();

		/// <summary> Takes the path's waypoints out of the flight plan; with updateRoute the route data is recalculated. </summary>
		void UnAssign(string reason, bool updateRoute = true);
	}
}
