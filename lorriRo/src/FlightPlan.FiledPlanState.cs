namespace lorriRo
{
	public partial class FlightPlan
	{
		/// <summary>
		/// Where a filed flight plan stands with the flight service. The order matters: states
		/// from Activated on are too late for amendments, states from Archived_Closed on are
		/// history, Expired is last.
		/// </summary>
		public enum FiledPlanState
		{
			/// <summary>Prepared, never sent to the flight service.</summary>
			NeverFiled = 0,
			/// <summary>Used only for a briefing, never filed.</summary>
			Unfiled_Brief,
			/// <summary>Being edited before filing.</summary>
			Opened,
			Filed,
			/// <summary>Opened with the flight service (the flight is under way).</summary>
			Activated,
			Archived_Closed,
			Archived_Cancelled,
			Archived_ButNeverFiled,
			/// <summary>Filed, never activated, now past its time.</summary>
			Archived_Filed,
			/// <summary>Activated, never closed, now past its time.</summary>
			Archived_Active,
			Expired,
		}
	}
}
