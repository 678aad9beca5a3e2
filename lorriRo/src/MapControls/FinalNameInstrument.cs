using lorriRo.Application;
using lorriRo.Forms;
using lorriRo.MapControls;

namespace lorriRo.MapControls
{
	/// <summary>
	/// Shows the name of the last waypoint in the active route, or "---" when there is no plan or
	/// the route is empty.
	/// </summary>
	public class FinalNameInstrument : InstrumentControl
	{
		public static FinalNameInstrument Instance;
		private static Time s_ExpirationForLastWaypointInstrumentClick;

		public FinalNameInstrument()
		{
			// Each new instance replaces the static reference, so Instance always points at the
			// most recently constructed one.
			Instance = this;
			Clickable = true;
		}

		public override void GetInstrumentText(ref string text, ref string subText)
		{
			if (CurrentState.FlightPlan != null && CurrentState.FlightPlan.Route.Count > 0)
			{
				WaypointNameInstrument.GetNameText(CurrentState.FlightPlan.Route[CurrentState.FlightPlan.Route.Count - 1], ref text, ref subText);
			}
			else
			{
				text = "---";
			}
		}

		public override string InstrumentName
		{
			get { return "Final"; }
		}

		public override string LabelText
		{
			get { return "Final"; }
		}

		public override bool IsRelevant
		{
			get	{ return (CurrentState.FlightPlan != null && CurrentState.FlightPlan.Route.Count > 0); }
		}

		public override void OnClick(string reason, MapControl mapControl, int x, int y)
		{
			base.OnClick(reason, mapControl, x, y);

			// Unlike GetInstrumentText, this does not check FlightPlan for null, so it relies on
			// the instrument being shown only while IsRelevant holds.
			HandleWaypointInstrumentClick(CurrentState.FlightPlan.Route.LastWaypoint);
		}

		//	This is generic and can be used by other waypoint instruments that want to follow similar forwarding logic.
		// e.g. WaypointInstrument.
		public static void HandleWaypointInstrumentClick(Waypoint waypoint)
		{
			if (waypoint == null)
				return;

			// A second tap within 420 ms of the first counts as a quick click; a quick click does
			// not extend the window, so a third fast tap is measured from the first.
			bool wasQuickClicked = Time.ApplicationTime < s_ExpirationForLastWaypointInstrumentClick;
			if (!wasQuickClicked)
				s_ExpirationForLastWaypointInstrumentClick = Time.ApplicationTime + Time.FromMilliseconds(420);

			MapModeController.SetToLastFullAviationMapMode();

			//	If we're looking at context options, pane zooms will zoom the map and push out the current context options.
			//	Handle this case by checking for that matter first.
			//
			bool wasShowingContextOptionsForThisWaypoint = UI.Instance.AreContextOptionsShowing && ContextOptionsForm.Instance.FocusItem == waypoint;
			// Cropping to the waypoint would push out the context options already showing for it,
			// so the crop is skipped in that case.
			if (!wasShowingContextOptionsForThisWaypoint)
				AviationMap.Instance.CropScreenToOwnshipAndPoint(waypoint.Location, true, waypoint);

			// Airport info opens only on a quick second tap or when this waypoint's context
			// options were already up, and only if the waypoint resolves to a valid airport.
			if ((wasQuickClicked || wasShowingContextOptionsForThisWaypoint) && waypoint.HasAssociatedAirport)
			{
				Airport.Header apt = NavDB.Find.AirportByCode(waypoint.ObjectCode);
				if (apt.IsValid)
				{
					// Set before DisplayAirportInfo so that closing the airport info does not
					// bring the context options back.
					UI.DontShowContextOptionsOnCloseAirportInfo = true;
					UI.Instance.DisplayAirportInfo(apt);
				}
			}
		}
	}
}
