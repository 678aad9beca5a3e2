/*
 * Holds the Real Plan route options as public fields with defaults. It also defines the labels and
 * enums that the settings form uses to show and cycle those options. The WaterAvoidanceOptions
 * strings are listed in the same order as the WaterAvoidance members, so the form turns a menu or
 * combo index into the enum by a plain cast.
 */
using System.Collections.Generic;
using static lorriRo.Map;
using static lorriRo.Utilities;

namespace lorriRo
{
    public partial class RealPlan
    {
        public partial class Settings
        {
            public double FuelMinimumMinutes = 45d;
            public bool AvoidWater = true;
            /// <summary>
            /// Moderate is index 3 in both WaterAvoidance and WaterAvoidanceOptions, so the combo
            /// and popup menu open on "Moderate".
            /// </summary>
            public WaterAvoidance WaterAvoidanceSetting = WaterAvoidance.Moderate;
            public bool AdsbEquipped = true;
            public Altitude CeilingAltitude = Altitude.FromFeet(15000);
            public Altitude MinAGL = Altitude.FromFeet(2500);
            public int MaintCostCentsHr = 2000;
            /// <summary>
            /// Holds the airspace layer types the user has unchecked in the form. The form adds and
            /// removes entries so each type appears at most once.
            /// </summary>
            public List<Map.VectorLayer.Type> IgnoredAirspaces = new List<Map.VectorLayer.Type>(16);
            public Altitude AbsMinAGL = Altitude.FromFeet(500);
            public VisualMode CurrentVisualMode = VisualMode.ALL;

            public Settings()
            {
            }

            public static readonly string[] WaterAvoidanceOptions = new string[] { "Safest", "Safer", "Safe", "Moderate", "Risky", "Riskier", "Riskiest" };
            /// <summary>
            /// Seven entries, matched by index to WaterAvoidanceOptions and WaterAvoidance, so
            /// Moderate pairs with 0.
            /// </summary>
            private static readonly int[] WaterAvoidanceValues = new int[] { -10, -5, -2, 0, 2, 5, 7 };
            private static Dictionary<string, string> s_SavedSettingsPerAircraftID = new Dictionary<string, string>();

            /// <summary>
            /// The form advances the mode by adding one, so member order matters. From ALL it steps
            /// through None, Winds, Paths, Obstruction and Highlights, then wraps back to ALL.
            /// DISABLED is set only when the box is unchecked while in ALL.
            /// </summary>
            public enum VisualMode
            {
                DISABLED,
                ALL,
                None,
                Winds,
                Paths,
                Obstruction,
                Highlights,
            }

            /// <summary>
            /// Order must match WaterAvoidanceOptions, because the form casts a list index straight
            /// to this enum.
            /// </summary>
            public enum WaterAvoidance
            {
                Safest,
                Safer,
                Safe,
                Moderate,
                Risky,
                Riskier,
                Riskiest,
            }
        }
    }
}
