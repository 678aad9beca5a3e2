namespace lorriRo
{
	public partial class FlightPlan
	{
		/// <summary>
		/// What changed in a flight plan. None is never raised.
		/// </summary>
		public enum ChangeEventType
		{
			None,
			Edited,
			Added,
			Removed,
			Cleared,
			Reordered,
			BatchChange,
			ProcedureToggled,
			PlateToggled,
		}

		/// <summary>
		/// A change to a flight plan, passed to FlightPlanChanged and AnyFlightPlanChanged. A null
		/// waypoint means the change concerns the whole plan.
		/// </summary>
		public class ChangeEvent
		{
			public ChangeEventType Type { get; private set; }
			public Waypoint Waypoint { get; private set; }

			public ChangeEvent(ChangeEventType type, Waypoint waypoint = null)
			{
				Type = type;
				Waypoint = waypoint;
			}

			public override string ToString()
			{
				return "ChangeEvent[" + Type + ", " + Waypoint + "]";
			}
		}
	}
}
