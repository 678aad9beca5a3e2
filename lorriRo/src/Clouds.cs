/*
 * Keeps one shared static altitude, in feet, for viewing weather and alerts, and raises an event
 * only when that value changes. UpdateAlertViewAltFt picks the altitude from the current context:
 * route editing or an open approval form comes first, then a valid context-options coordinate,
 * then the aircraft's altitude while in flight, and otherwise 40000 ft. _SetAlertViewAltFt
 * converts the chosen altitude to feet before storing it.
 */
using System;
using System.Runtime.CompilerServices;
using lorriRo.MapLayers;
using lorriRo.Forms;
using lorriRo.Elevations;

namespace lorriRo
{
	/// <summary>
	/// Global Utility Class for Clouds
	/// </summary>
	public partial class Clouds
	{
		private static float s_AlertViewAltFt = 0;
		/// <summary>
		/// Altitude (in Ft MSL) at which weather and alerts are viewed.
		/// </summary>
		public static float AlertViewAltFt
		{
			get { return s_AlertViewAltFt; }
			set
			{
				// Equal values are skipped, so OnAlertViewAltChanged fires only on a real change.
				if (s_AlertViewAltFt != value)
				{
					s_AlertViewAltFt = value;
					OnAlertViewAltChanged?.Invoke(value);
				}
			}
		}
		/// <summary>
		/// Notification that relevant Altitude has been changed
		/// </summary>
		public static event Action<float> OnAlertViewAltChanged;


		public static void UpdateAlertViewAltFt()
		{
			if (ElevationHighlightsLayer.ShownOnMap)
			{
				bool altSet = false;
				var plan = CurrentState.FlightPlan;
				var wpList = plan.Route;
				if ((wpList.Edited.Waypoint != null) ||
					(RouteLayer.Instance?.IsBeingEdited ?? false) ||
					(RealPlan.ApprovalForm.ActiveInstance != null))
				{
					// The edited waypoint wins over the selected one; if both are null, the first
					// waypoint's altitude is used.
					Waypoint wp = wpList.Edited.Waypoint ?? wpList.SelectedWaypoint;
					if (RealPlan.ApprovalForm.ActiveInstance != null)
                    {
                        _SetAlertViewAltFt(RealPlan.TerrainAltitude);
                    }
                    else
                    {
                        _SetAlertViewAltFt(wp != null ? wpList.GetActualWaypointAltitude(wp) : wpList.GetActualWaypointAltitude(wpList.FirstWaypoint));
                    }
					altSet = true;
				}
				else if (UI.Instance.AreContextOptionsShowing)
				{
					Coordinate coord = ContextOptionsForm.Instance.Coordinate;
					if (coord.IsValid)
					{
						// Uses ground elevation at the coordinate plus 3500 ft; for example, 1200
						// ft terrain gives 4700 ft.
						_SetAlertViewAltFt(ElevationService.Instance.GetElevation(3, false, coord) + Altitude.FromFeet(3500));
						altSet = true;
					}
				}

				if (!altSet)
				{
					if (FlightPhaseManager.Instance.IsInFlight)
						_SetAlertViewAltFt(CurrentState.Aircraft.Altitude);
					else
						_SetAlertViewAltFt(Altitude.FromFeet(40000));
				}
			}
			else
			{
				_SetAlertViewAltFt(Altitude.FromFeet(40000));
			}
		}
		private static void _SetAlertViewAltFt(Altitude alt)
		{
			// A null altitude is stored as 999999 ft.
			float newAltFt = alt.IsNull ? 999999 : alt.FeetF;
			if (newAltFt != AlertViewAltFt)
			{
				AlertViewAltFt = newAltFt;
			}
		}

		/// <summary>
		/// Cloud layers show when the focus index is zero or more; negative values hide them.
		/// </summary>
		public static bool ShowCloudLayers => (Weather.CurrentCloudLayerFocus >= 0);


	}
}
