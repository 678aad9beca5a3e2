/*
 * Shows the name of the flight plan's current target waypoint and decides when to hide in favour
 * of the final-leg name instrument. IsRelevant calls a static helper that other instruments can
 * share by passing their own cached state by reference. The options dialog stores "AS" in the
 * configuration to keep the instrument always visible. A click forwards the target waypoint to
 * FinalNameInstrument.
 */
using System;
using System.Drawing;


namespace lorriRo.MapControls
{
    public class WaypointNameInstrument : InstrumentControl
    {
        bool _isFinalShown;
        Time _timeToCheckForFinalAgain;

        public WaypointNameInstrument()
        {
            Clickable = true;
        }

        /// <summary>
        /// Waypoint types from Airport upward use the display name, except procedural
        /// runways. Everything else uses the short object name. subText is never written here.
        /// </summary>
        internal static void GetNameText(Waypoint p, ref string text, ref string subText)
        {
            if (p.Type >= Waypoint.WaypointType.Airport && !p.IsProceduralRunway)
                text = p.DisplayName;
            else
                text = p.ObjectShortName;
        }

        /// <summary>
        /// Shows "---" when there is no flight plan or no target waypoint.
        /// </summary>
        public override void GetInstrumentText(ref string text, ref string subText)
        {
            if (CurrentState.FlightPlan != null && CurrentState.FlightPlan.CurrentTargetWaypoint != null)
                GetNameText(CurrentState.FlightPlan.CurrentTargetWaypoint, ref text, ref subText);
            else
                text = "---";
        }

        public override string InstrumentName
        {
            get { return "Waypoint"; }
        }

        public override string LabelText
        {
            get { return "Waypoint"; }
        }

        public override bool IsRelevant
        {
            get
            {
                return IsWaypointInstrRelevant(this, FinalNameInstrument.Instance, ref _isFinalShown, ref _timeToCheckForFinalAgain);
            }
        }

        /// <summary>
        /// Checks run in order: no target hides; any non-null configuration shows; a non-final next
        /// waypoint shows; otherwise the instrument hides while the final instrument is active.
        /// That last test is refreshed at most every two seconds and cached in the caller's fields.
        /// Example: on the final leg with the final instrument active, the first check sets
        /// wasFinalShown true and returns false; calls during the next two seconds return false
        /// without looking again.
        /// </summary>
        public static bool IsWaypointInstrRelevant(InstrumentControl instr, InstrumentControl finalInstr
            , ref bool wasFinalShown, ref Time timeToCheckAgain)
        {
            if (CurrentState.FlightPlan == null || CurrentState.FlightPlan.CurrentTargetWaypoint == null)
                return false; // never show

            if (instr.Info.Configuration != null)
                return true;

            if (CurrentState.FlightPlan.IsNextWaypointNonFinal())
                return true;

            if (Time.ApplicationTime > timeToCheckAgain)
            {
                timeToCheckAgain = Time.ApplicationTime + Time.FromSeconds(2);
                wasFinalShown = finalInstr != null && CurrentState.ActiveInstruments.Contains(finalInstr);
            }
            return !wasFinalShown;
        }

        public override void OnClick(string reason, MapControl mapControl, int x, int y)
        {
            base.OnClick(reason, mapControl, x, y);
            FinalNameInstrument.HandleWaypointInstrumentClick(CurrentState.FlightPlan.CurrentTargetWaypoint);
        }

        public override void InitializeControl()
        {
            // The options handler is assigned before base initialization runs.
            ShowOptions = _ShowOptions;
            base.InitializeControl();
        }

        private void _ShowOptions(System.Drawing.Point mouseLoc)
        {
            SetWaypointInstrConfig(this);
        }

        /// <summary>
        /// The highlighted button index depends on whether the configuration is currently "AS". The
        /// companion name is this instrument's nice name with "Current" replaced by "Final". Yes
        /// stores "AS"; any other result sets the configuration to null, which allows auto-hide.
        /// </summary>
        public static void SetWaypointInstrConfig(InstrumentControl instr)
        {
            iMessageBox.HighlightButtonIndex = instr.Info.Configuration == "AS" ? 2 : 1;
            string niceName = InstrumentInfo.GetNiceName(instr.Info.Type);
            string niceSuffixName = niceName.Replace("Current", "Final");
            var result = iMessageBox.ShowModal(null, "Would you like for this '" + niceName + "' instrument to show"
                + " even when on your final leg and the '" + niceSuffixName + "' instrument is also showing?"
                + "\n\nIf you answer 'Hide It'(default), this instrument may auto-hide when you are on your final leg.", "Select '" + niceName + "' Visibility Option", iMessageBox.Buttons.YesNo,
                "Keep Visible", "Hide It");
            instr.Info.Configuration = result == iDialogResult.Yes ? "AS" : null;
        }

        /// <summary>
        /// True only for the exact string "AS".
        /// </summary>
        public static bool ParseTypeInfoConfiguration(string config)
        {
            return config == "AS";
        }
    }
}
