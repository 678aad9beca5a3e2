using static lorriRo.GeoShape;

namespace lorriRo
{
	//======================================================================================

	public partial class FlightPlan
	{
		//=================================================================================================
		#region AltitudeOptimizer
		public partial class AltitudeOptimizer
		{
			#region Fields
			public readonly RouteData Data;
			public readonly FlightPlan Plan;
			/// <summary>
			/// Default minimum height above ground for the optimizer is 1250 ft.
			/// </summary>
			public Altitude MinAGL = Altitude.FromFeet(1250);	// Min Hazardous Vectoring Area
			public bool AllowMultipleAltitudes;

			public string SavedPlan;
			#endregion Fields

			#region Construction
			public AltitudeOptimizer(RouteData data)
			{
			}

			public AltitudeOptimizer(FlightPlan fp, RouteData data)
			{
				Plan = fp;
				this.Data = data;
			}
			#endregion Construction

			#region Utilities

			/// <summary>
			/// Determines if the plan is a simple optimization that can be done with less cpu.
			/// </summary>
			public bool _CanOptimizeSimple()
			{
				// - A flight going back and forth cannot be optimized this way because there are
				//   segments in multiple directions.

				// - However, a case where the plan is like KLAX-KLGB-K3EI-K3EI-KLGB-KLAX can be optimized like this.
				//   LAX->LGB is just the same as LGB->LAX with respect to the ideal segment sorting (which is by direction)

				if (!this._DoesPlanMeanderEastWest())
				{
					return true;
				}

				if (Plan.HasOnlyOneLanding())
				{
					return true;
				}
				return false;
			}

			public bool _DoesPlanMeanderEastWest()
			{
				bool isNortheast = false;
				bool first = true;
				foreach (var current in Plan.Route)
				{
					Waypoint next = current.NextWaypoint;
					if (next != null)
					{
						// Pseudo waypoints do not count as direction changes.
						if (!current.IsPseudoWaypoint)
						{
							bool n = Utilities.Geo.IsNorthEast(next.Location, current.Location);
							if (n != isNortheast && !first)
							{
								return true;
							}
							isNortheast = n;
						}
					}
					first = false;
				}
				return false;
			}

			#endregion Utilities

			public static void Logit(string caption)
			{
			}


			/// <summary>
			/// Optimizes the altitudes of the flight plan by moving them to where other similar flight paths are.
			/// </summary>
			public bool Optimize(bool useSingleAltitude, bool isIFR)
			{
				Logit("Started!");

				// The snapshot is used to restore the plan when optimization fails.
				this.SavedPlan = Plan.ToSaveString(false);

				bool success = false;
				Platform.Instance.ExecuteLongAction("OptimizeAlt", () =>
				{
					Logit("Starting _Optimize...");
					success = this._Optimize(ref useSingleAltitude, isIFR);
					Logit("Ending _Optimize...");
				});

				Logit("DONE1!!");
				// The removal calls run after the long action returns and only see its result
				// through the captured variables. On failure the saved string is applied back to
				// the plan.
				Plan.Route.RemoveUnusedOptimizationWaypoints(false);
				Plan.Route.RemoveUnnecessaryTargetAltitudes(false);

				if (success)
				{
					Plan.Route.RemoveUnusedOptimizationWaypoints(useSingleAltitude);
					bool changed = Plan.ToSaveString(false) != this.SavedPlan;
					Plan.Route.Rebuild();
				}
				else
				{
					Plan.DataString = this.SavedPlan;
					Plan.ApplyDataString(true, true);
				}
				// Forces a full reanalysis of the route after any altitude change.
				Plan.Route.DoFullAnalysisNextTime = true;
				Plan.Route.UpdateRouteData(true);

				Logit("DONE2!");
				return success;
			}
		}

		#endregion AltitudeOptimizer

		//======================================================================================
	}
}
