/*
 * Handles settings and tool menu choices: it builds PopupMenu lists, stores the chosen value in
 * CurrentState.Settings, a waypoint or the aircraft profile, and then reopens the settings page
 * the user came from. Most handlers follow the same order: change the setting, call Save(), call
 * CurrentState.App.BindSettings() (and SetMapChanged for map options), then call a back method.
 * The AutoTaxi exit-zoom handlers share the static _prevClickPoint, so they can return to Map
 * Settings after the popup closes. Waypoint editors recompute the route and raise a FlightPlan
 * Edited event so listeners can redraw. PDF and HTML helpers close or wait for open forms before
 * they hand a file to a viewer or share target.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using lorriRo.Forms;
using lorriRo.Licensing;
using lorriRo.Sketching;
using lorriRo.Updating;

namespace lorriRo.Application
{
    public partial class MainMenuController
    {
        #region Map Settings        

        /// <summary>
        /// Acts as both the on/off switch for showing airports on the ground and the entry point
        /// for choosing the AutoTaxi exit zoom. When the feature is already on with a custom exit
        /// zoom, a tap does not turn it off; it opens the zoom menu, which offers a separate
        /// disable item. When the feature is off, or on with the default zoom, a tap flips the
        /// setting.
        /// </summary>
        private static void SettingsMenu_AutoDisplayAirports(Coordinate geoPoint, Point point, Point prevClickpoint)
        {
            // Kept in a static field because the popup item handlers (_SetAutoTaxiMinZoom,
            // _DisableAutoTaxi) run later and need it to reopen Map Settings at the same spot.
            _prevClickPoint = prevClickpoint;

            // True means the feature is on and a custom zoom is already stored. In that case the
            // toggle below is skipped and the user goes straight to the zoom menu.
            bool isTaxiCrop = false;
            if (CurrentState.Settings.AutoDisplayAirportsWhenOnGround
                && CurrentState.Settings.AutoTaxiExitZoom > 0)
            {
                isTaxiCrop = true;
            }
            else
            {
                // Flips the flag, then saves it, rebinds the app and marks the map as changed, so
                // the new value takes effect at once.
                CurrentState.Settings.AutoDisplayAirportsWhenOnGround = !CurrentState.Settings.AutoDisplayAirportsWhenOnGround;
                CurrentState.Settings.Save();
                CurrentState.App.BindSettings();
                CurrentState.AviationMap.SetMapChanged("AutoDisplayAirports");
            }


            // Checks the value after any toggle. When the feature has just been turned off, no
            // zoom prompt is shown and the code falls through to return to Map Settings.
            if (CurrentState.Settings.AutoDisplayAirportsWhenOnGround)
            {
                iMessageBox.HighlightButtonIndex = 2;
                iDialogResult selectedAnswer = iDialogResult.No; // force some reasonable value

                if (!isTaxiCrop)
                {                    
                    // The buttons are labelled "Use Default" and "Customize". A No result (the
                    // second label, "Customize") opens the zoom menu; any other result stores the
                    // default.
                    selectedAnswer = iMessageBox.ShowModal(null,
                                           "By default, upon take-off, the AutoTaxi feature will exit the Airport Diagram mode to resume your previous map zoom level, but with min/max limits.\n\n" +
                                           "For your convenience, iFly allows you to customize this zoom level limit.  Tap 'Customize' to specify the desired zoom level, or 'Use Default' for iFly's default zoom level behavior.",
                                           "AutoTaxi Exit Zoom Level Options",
                                           iMessageBox.Buttons.YesNo, "Use Default", "Customize");
                }


                // On the isTaxiCrop path the dialog is never shown, so selectedAnswer keeps its
                // initial No and the zoom menu opens directly.
                if (selectedAnswer == iDialogResult.No)
                {
					// display options for zoom level
					PopupMenu menu = new PopupMenu("AutoTaxi Exit Zoom", geoPoint, point);

					// A stored value of 0 means dynamic default behavior. Levels 8 to 14 are fixed
					// crops, shown to the user as zoom 9 to 15.
					_AddAutoTaxiZoomOption(menu, "DEFAULT", 0);
					_AddAutoTaxiZoomOption(menu, "Closest", 8);
					_AddAutoTaxiZoomOption(menu, "Closer", 9);
					_AddAutoTaxiZoomOption(menu, "Close", 10);
					_AddAutoTaxiZoomOption(menu, "Medium", 11);
					_AddAutoTaxiZoomOption(menu, "Far", 12);
					_AddAutoTaxiZoomOption(menu, "Farther", 13);
					_AddAutoTaxiZoomOption(menu, "Farthest", 14);

					// The disable entry is offered only here, because on this path the toggle
					// above never turns the feature off.
					if (isTaxiCrop)
					{
						menu.AddItem("Disable AutoTaxi+", null, _DisableAutoTaxi);
						menu.HighlightLastItem();
					}

					menu.Show();
					// Returns without reopening Map Settings, because whichever menu item the user
					// picks will do that itself through _prevClickPoint.
					return;
				}
                else
                {
                    // Zero is the "default" exit zoom, the same value the DEFAULT item in the zoom
                    // menu stores.
                    CurrentState.Settings.AutoTaxiExitZoom = 0;
                    CurrentState.Settings.Save();
                    CurrentState.App.BindSettings();
                    CurrentState.AviationMap.SetMapChanged("AutoDisplayAirports");
                }                
            }

            // forward back to settings page
            SettingsMenu_MapSettings(_prevClickPoint);
        }

		/// <summary>
		/// Menu handler for "Disable AutoTaxi+". It clears the feature flag and leaves
		/// AutoTaxiExitZoom as it is, so a later re-enable tap sees the custom zoom again and opens
		/// the menu straight away.
		/// </summary>
		private static void _DisableAutoTaxi(Coordinate coord, Point mouseLoc, object tag)
		{
            CurrentState.Settings.AutoDisplayAirportsWhenOnGround = false;
            CurrentState.Settings.Save();
            CurrentState.App.BindSettings();
            CurrentState.AviationMap.SetMapChanged("AutoDisplayAirports");

            // forward back to settings page
            SettingsMenu_MapSettings(_prevClickPoint);
		}

        /// <summary>
        /// Adds one radio item, whose tag is the zoom level. It is marked and highlighted when it
        /// matches the stored AutoTaxiExitZoom.
        /// </summary>
        private static void _AddAutoTaxiZoomOption(PopupMenu menu, string description, int zoomLevel)
		{
			bool cur = (CurrentState.Settings.AutoTaxiExitZoom == zoomLevel);
			// Shows the level one higher than stored; for example "Close" with level 10 becomes
			// "Close Crop (Zoom 11)".
			string caption = description + " Crop (Zoom " + (zoomLevel + 1) + ")";
			// Level 0 or below gets a fixed caption instead, because it stands for dynamic
			// behavior rather than a zoom number.
			if (zoomLevel <= 0)
				caption = "DEFAULT (Dynamic)";
			menu.AddItem(caption, menu.RadioImage(cur), zoomLevel, _SetAutoTaxiMinZoom);

			if (cur)
				menu.HighlightLastItem();
		}

        /// <summary>
        /// Menu handler for a zoom choice. It stores and applies the level, may show a hint, then
        /// returns to Map Settings.
        /// </summary>
        private static void _SetAutoTaxiMinZoom(Coordinate coord, Point mouseLoc, int zoomLevel)
        {
            CurrentState.Settings.AutoTaxiExitZoom = zoomLevel;
            CurrentState.Settings.Save();
            CurrentState.App.BindSettings();
            CurrentState.AviationMap.SetMapChanged("AutoDisplayAirports");


            // The hint about testing in simulation mode appears only for a custom level, and not
            // while the demo is running.
            if (zoomLevel > 0 && !DemoController.IsActive)
            {
                iMessageBox.ShowModal(null, 
                    "Note that you can test the behavior of AutoTaxi while on the ground by centering " +
                    "the map on your airport, and then selecting 'Menu => About => Start Simulation Mode', " +
                    "and then simulating a mock take-off and flight.\n\n" +
                    "If you want to edit this AutoTaxi Exit Zoom level again, simply come back to " +
                    "these 'Map Settings' and select the AutoTaxi option again.",
                    "Use Simulation Mode to Test", iMessageBox.Buttons.OK);
            }

            // forward back to settings page
            SettingsMenu_MapSettings(_prevClickPoint);
        }

        #endregion

        #region Airplane Icon

        /// <summary>
        /// Returns base file names of the position icons that can be chosen. A file counts only if
        /// it is a .png that is not itself a "_mask" or "_side" image and has a matching
        /// "_mask.png" beside it; for example Plane.png with Plane_mask.png gives "Plane". The
        /// lowercase copy makes the suffix checks case-insensitive. The list follows
        /// Directory.GetFiles order and is empty when the folder has no qualifying icons.
        /// </summary>
        public static List<string> GetPositionIconOptions()
        {
            var options = new List<string>();

            foreach (var png in Directory.GetFiles(Constants.ImagesDir + "PositionIcons"))
            {
                string pngLowerCase = png.ToLower();
                if (pngLowerCase.EndsWith(".png")
                    && !pngLowerCase.Contains("_mask.png")
                    && !pngLowerCase.Contains("_side.png")
                    && File.Exists(png.Replace(".png", "_mask.png")))
                {
                    options.Add(Path.GetFileNameWithoutExtension(png));
                }
            }

            return options;
        }

        /// <summary>
        /// Writes the chosen icon both to the current aircraft profile and to the global settings,
        /// and persists the profiles. It then returns through whatever back method was last
        /// recorded.
        /// </summary>
        private static void SettingsMenu_SetAirplaneIcon(Coordinate coord, Point point, string iconName)
        {
            AircraftProfile.Current.MapIcon = iconName;
            CurrentState.Settings.PositionIcon = iconName;
            AircraftProfile.SaveProfiles();
            // decrement x so it always will return at same location
            point.X -= 100;
            // The shift of 100 pixels is clamped so a click near the left edge (X = 60, for
            // example) ends at 0 rather than at a negative position.
            if (point.X < 0) point.X = 0;
            ExecuteLastBackMethod(point);
        }

        private static void ExecuteLastBackMethod(Point point)
        {
            // When no back method has been recorded, the call is skipped and no page is reopened.
            if (s_LastBackMethod != null) s_LastBackMethod(point);
        }

        #endregion

        #region Screen Settings

        /// <summary>
        /// Builds a radio list of font sizes, marking the current one. The menu's back action
        /// returns to Screen Settings.
        /// </summary>
        private static void SettingsMenu_FontSize(Coordinate coord, Point point, object tag)
        {
            PopupMenu menu = new PopupMenu("Font Size", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);

            var curFs = Fonts.UserSelectedSize;
            // The two smallest sizes are offered only on layouts that are neither small-screen nor
            // compact.
            if (!Constants.IsSmallScreen && !Constants.IsCompactLayout)
            {
                menu.AddItem("Smallest", RadioImage(curFs == FontSizeRating.Smallest), FontSizeRating.Smallest, SettingsMenu_SetFontSize);
                menu.AddItem("Smaller", RadioImage(curFs == FontSizeRating.Smaller), FontSizeRating.Smaller, SettingsMenu_SetFontSize);
            }
            menu.AddItem("Small", RadioImage(curFs == FontSizeRating.Small), FontSizeRating.Small, SettingsMenu_SetFontSize);
            // "Normal" is marked for any size from Normal through Half_larger, so an in-between
            // size still shows a selection. Choosing it stores exactly Normal.
            menu.AddItem("Normal", RadioImage(curFs >= FontSizeRating.Normal && curFs <= FontSizeRating.Half_larger), FontSizeRating.Normal, SettingsMenu_SetFontSize);
            menu.AddItem("Large", RadioImage(curFs == FontSizeRating.Large), FontSizeRating.Large, SettingsMenu_SetFontSize);
            menu.AddItem("Very Large", RadioImage(curFs == FontSizeRating.Larger), FontSizeRating.Larger, SettingsMenu_SetFontSize);
            if (!Constants.IsCompactLayout)
            {
                // hide this option because it looks odd on the ground view form
                menu.AddItem("Extra Large", RadioImage(curFs == FontSizeRating.Largest), FontSizeRating.Largest, SettingsMenu_SetFontSize);
            }

            menu.Show(SettingsMenu_ScreenSettings);
        }

        /// <summary>
        /// Applies the chosen size, then reopens Screen Settings at the same click point.
        /// </summary>
        private static void SettingsMenu_SetFontSize(Coordinate coord, Point clickpoint, FontSizeRating fontsize)
        {
            Fonts.UserSelectedSize = fontsize;
            SettingsMenu_ScreenSettings(coord, clickpoint, null);
        }

        #endregion

        #region Route Waypoint

        /// <summary>
        /// Flips the fly-over flag on the waypoint. A full route analysis is requested before
        /// UpdateRouteData so the recompute takes the changed geometry into account; the Edited
        /// event then lets listeners redraw.
        /// </summary>
        public static void SettingsMenu_ToggleFlyOver(Coordinate coord, Point mouseLoc, Waypoint waypoint)
        {
            waypoint.IsFlyOverPoint = !waypoint.IsFlyOverPoint;
            waypoint.Route.DoFullAnalysisNextTime = true;
            waypoint.Route.UpdateRouteData();
            waypoint.Route.Plan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, waypoint));
        }

        /// <summary>
        /// Prompts for a waypoint altitude, prefilled with the user-set altitude if one exists and
        /// otherwise with the computed target. An empty or invalid entry clears the target
        /// altitude. A number is clamped to 0..55000 ft, so 60000 becomes 55000, and is ignored if
        /// it equals the altitude already set. Errors are logged, and in that case no change event
        /// is raised.
        /// </summary>
        public static void SettingsMenu_SetAltitude(Coordinate coord, Point mouseLoc, Waypoint waypoint)
        {
            bool altitudeWasSet = waypoint._TargetAltitudeSet.IsValid;
            Altitude defaultAlt = altitudeWasSet ? waypoint._TargetAltitudeSet : waypoint.GetTargetAltitude();
            Altitude newAlt = UserEnterAltitude(waypoint.ObjectShortName + " - Alt.(ft)", defaultAlt);
            try
            {
                if (newAlt.IsNull)
                {
                    waypoint.TargetAltitude = Altitude.Null;
                }
                else
                {
                    // Don't edit if user didn't do anything.
                    if (!altitudeWasSet && (newAlt == defaultAlt)) return;

                    // Setting any altitude re-enables altitude use for the whole plan.
                    waypoint.Route.Plan.IgnoreAllAltitudes = false;
                    newAlt.Feet = MathUtil.Clamp(newAlt.Feet, 0, 55000);

                    // The comparison happens after clamping, so typing 60000 when 55000 is already
                    // set counts as no change.
                    if (waypoint._TargetAltitudeSet.IsValid && waypoint._TargetAltitudeSet == newAlt)
                    {
                        // no change in altitude selection, so don't allow this change
                        return;
                    }

                    waypoint.UserSetTargetAltitude(newAlt);
                    // Gives the departure waypoint the same altitude when it had none, so the
                    // route has a starting altitude.
                    if (waypoint.Route.FirstWaypoint._TargetAltitudeSet.IsNull)
                    {
                        // departure waypoint had NO ALTITUDE ASSIGNED, so automatically assign the same
                        waypoint.Route.FirstWaypoint.UserSetTargetAltitude(newAlt);
                    }
                    // For a take-off waypoint at index 1 that still has no target altitude while
                    // other waypoints do, the plan is asked to ensure a reasonable altitude.
                    if (waypoint.IsTakeOffLocation && !waypoint.Route.AreAllAltitudesNull())
                    {
                        if (waypoint.TargetAltitude.IsNull && waypoint.Index == 1)
                        {
                            waypoint.Route.Plan.EnsureReasonableAltitude(true);
                        }
                    }
                }
                // Reached after a clear or an accepted change. It forces a full reanalysis,
                // recomputes route data and notifies listeners, in that order.
                waypoint.Route.DoFullAnalysisNextTime = true;
                waypoint.Route.UpdateRouteData();
                waypoint.Route.Plan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, waypoint));
            }
            catch (Exception err)
            {
                Log.Warn("Set Altitude Failed: {0}, {1}, {2}", waypoint, newAlt, err.Message);
            }
        }

        /// <summary>
        /// Shows a numeric keyboard prefilled with the default in feet, or left empty when the
        /// default is Null. Returns Altitude.Null when the entry is empty or cannot be parsed; a
        /// parse error is only logged.
        /// </summary>
        public static Altitude UserEnterAltitude(string prompt, Altitude defaultAlt)
        {
            string defaultValue = defaultAlt.IsNull ? null : defaultAlt.Feet.ToString();
            string sResult = UI.Instance.GetKeyboardNumericInput(null, prompt, null,
                                                                 defaultValue, false, false, 0, 5, false);
            try
            {
                if (!string.IsNullOrEmpty(sResult))
                {
                    return Altitude.FromFeet(Int32.Parse(sResult));
                }
            }
            catch (Exception err)
            {
                Log.Warn("UserEnterAltitude Failed: {0}, {1}, {2}", prompt, sResult, err.Message);
            }
            return Altitude.Null;
        }

        /// <summary>
        /// Prompts for a custom waypoint name of 1 to 30 characters, prefilled with any existing
        /// name. An empty result clears the custom name. The same text entered when no name existed
        /// is treated as no edit, so no event is raised.
        /// </summary>
        public static void SettingsMenu_SetWaypointName(Coordinate coord, Point mouseLoc, Waypoint waypoint)
        {
            bool nameWasSet = waypoint.UserName != null;
            string current = waypoint.UserName ?? "";
            const int MinimumNameWidth = 1, MaximumNameWidth = 30;
            string newName = UI.Instance.GetKeyboardStringInput(null, waypoint.DisplayName, null, current, MinimumNameWidth, MaximumNameWidth, false);
            // Colons and semicolons become dashes, so "A:B;C" is stored as "A-B-C".
            newName = newName.Replace(":", "-");
            newName = newName.Replace(";", "-");
            try
            {
                if (string.IsNullOrEmpty(newName))
                {
                    waypoint.UserName = null;
                }
                else
                {
                    // Don't edit if user didn't do anything.
                    if (!nameWasSet && (newName == current)) return;

                    waypoint.UserName = newName;
                }
                waypoint.Route.Plan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, waypoint));
            }
            catch (Exception err)
            {
                Log.Warn("Set Waypoint UserName Failed: {0}, {1}, {2}", waypoint, newName, err.Message);
            }
        }

        #endregion

        #region Misc settings

        /// <summary>
        /// Toggles the button click sound, saves the setting and reopens Screen Settings.
        /// </summary>
        private static void SettingsMenu_ButtonClicks(Coordinate coord, Point point, object tag)
        {
            Log.Info("Toggle Button Clicks Disabled from: {0}", CurrentState.Settings.ButtonClicksDisabled);

            CurrentState.Settings.ButtonClicksDisabled = !CurrentState.Settings.ButtonClicksDisabled;
            // The click plays after the flag is cleared, so the user hears right away that clicks
            // are back.
            if (!CurrentState.Settings.ButtonClicksDisabled) Platform.Instance.PlayClick(); // provides immediate feedback that button clicks were re-enabled
            CurrentState.Settings.Save();
            SettingsMenu_ScreenSettings(point);
        }

        /// <summary>
        /// Adapter with the popup-menu handler signature; it ignores its arguments.
        /// </summary>
        public static void SettingsMenu_ScreenOrientationInstructions(Coordinate coord, Point point, object tag) => SettingsMenu_ScreenOrientationInstructions();

        /// <summary>
        /// Explains that orientation is fixed at startup and offers to shut down. On "Shutdown"
        /// (the OK result) the active plan is saved and the app exits. Cancel does nothing.
        /// </summary>
        public static void SettingsMenu_ScreenOrientationInstructions()
        {
            iMessageBox.HighlightButtonIndex = 2;
            iMessageBox.NextLocation = iMessageBox.Location.TopLeft;
            if (iMessageBox.ShowModal(null, "The iFly EFB app automatically locks your device's orientation and resolution at startup.  To use this app in a different orientation or screen resolution, simply shutdown the app, turn your tablet or phone to your desired orientation, then re-launch the iFly EFB app.\n\nTouch \"Shutdown\" to proceed with this change, or touch \"Cancel\" to return to the app without changing the orientation.", "Change Orientation Instructions", iMessageBox.Buttons.OKCancel, "Shutdown", "Cancel") == iDialogResult.OK)
            {
                // Clearing the previous plan before SaveActive keeps this route from being offered
                // again after the restart.
                CurrentState.PreviousFlightPlan = null; // don't remember this route
                CurrentState.FlightPlan.SaveActive();
                Platform.Instance.ExitApplication(null, null);
            }
        }

        /// <summary>
        /// Shows fading presets plus a Custom entry. The current FadedAlpha is converted to a
        /// percent with round((255 - alpha) * 100 / 255). The preset alphas 255, 128, 64 and 26
        /// give 0, 50, 75 and 90, so exactly one radio is marked; any other alpha marks Custom and
        /// adds its percent to the caption.
        /// </summary>
        private static void SettingsMenu_ButtonFading(Coordinate coord, Point point, object tag)
        {
            PopupMenu menu = new PopupMenu("Button Fading", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);
            int percentFaded = (int)Math.Round((255 - CurrentState.Settings.FadedAlpha) * 100.0 / 255.0);
            bool fadingOff = percentFaded == 0;
            bool modest = percentFaded == 50;
            bool more = percentFaded == 75;
            bool most = percentFaded == 90;
            bool custom = !fadingOff && !modest && !more && !most;
            string customText = custom ? " (" + percentFaded + "%)" : "";

            menu.AddItem("0% (No Fading)", RadioImage(fadingOff), "nofading", SettingsMenu_SetValue);
            menu.AddItem("50% (Some Fading)", RadioImage(modest), "somefading", SettingsMenu_SetValue);
            menu.AddItem("75% (More Fading)", RadioImage(more), "morefading", SettingsMenu_SetValue);
            menu.AddItem("90% (Most Fading)", RadioImage(most), "completefading", SettingsMenu_SetValue);
            // The Custom item carries the current percent as its tag, so the input box opens
            // prefilled with it.
            menu.AddItem("Custom" + customText, RadioImage(custom), percentFaded, SettingsMenu_SetCustomFading);
            menu.Show(SettingsMenu_ScreenSettings);
        }

        public static string RadioImage(bool value) => Constants.ImagesDir + (value ? "Radio_Selected.png" : "Radio_UnSelected.png");

        public static string CheckImage(bool value) => PopupMenu.GetCheckImage(value);

        /// <summary>
        /// Reads a fading percent, clamps it to 0..95 and stores alpha = 255 - round(2.55 *
        /// percent). For example 40 gives 255 - 102 = 153, and 95 gives 255 - 242 = 13. Input that
        /// does not parse, or a value equal to the current percent, leaves the setting untouched.
        /// The fading menu is reopened in every case.
        /// </summary>
        private static void SettingsMenu_SetCustomFading(Coordinate coord, Point clickpoint, int percentage)
        {
            try
            {
                string sPercentage = UI.Instance.Keyboard_GetInput(null, "Select Button Fading Percentage(%)", "Apply", percentage.ToString());
                int parsedNumber = percentage;
                if (Utilities.TryParse(sPercentage, ref parsedNumber))
                {
                    parsedNumber = MathUtil.Clamp(parsedNumber, 0, 95);
                    if (parsedNumber != percentage)
                    {
                        CurrentState.Settings.FadedAlpha = 255 - (int)Math.Round(2.55 * parsedNumber);
                        CurrentState.Settings.Save();
                        CurrentState.App.BindSettings();
                    }
                }
            }
            catch
            {
                CurrentState.App.MessageControl.AddMessage(3, "Failed to Adjust Fading");
            }

            SettingsMenu_ButtonFading(coord, clickpoint, null);
        }

        /// <summary>
        /// Opens the course-line length menu. Its back action goes to SettingsMenu_SetCourseLine.
        /// </summary>
        private static void SettingsMenu_SelectCourseLine(Coordinate coord, Point clickpoint, object tag)
        {
            PopupMenu menu = new PopupMenu("Select Course Line Length", coord, clickpoint);

            // Values under 1000 are minutes, with 0 meaning constant screen size. Values of 1000
            // and up encode a distance in nautical miles plus 1000.
            _AddCourseLineEte(menu, 0, 3, 5, 10, 15, 20, 1010, 1020, 1030, 1050);

            menu.Show(SettingsMenu_SetCourseLine);
        }

        /// <summary>
        /// Adds a radio item for each encoded length. The int tag routes a selection to the int
        /// overload of SettingsMenu_SelectCourseLine.
        /// </summary>
        private static void _AddCourseLineEte(PopupMenu menu, params int[] times)
        {
            foreach (int isNM in times)
            {
                string distanceLabel;
                if (isNM < 1000)
                {
                    distanceLabel = isNM + " minutes";
                    if (isNM == 0) distanceLabel = "Constant Screen Size";
                }
                else
                {
                    // Removes the 1000 offset, so 1030 is shown as "30 nm".
                    distanceLabel = (isNM - 1000) + " nm";
                }
                // An item is marked only when it matches the stored length and the compass setting
                // is course-line mode. With the compass rose shown, nothing is marked.
                bool checkIt = isNM == CurrentState.Settings.CourseLineEteLength && CurrentState.Settings.CompassSetting == Settings.CompassSettingENUM.CourseLine;
                menu.AddItem(distanceLabel, menu.RadioImage(checkIt), isNM, SettingsMenu_SelectCourseLine);
            }
        }

        /// <summary>
        /// Picking a length also switches the compass display to course-line mode, then saves,
        /// rebinds and returns to the course-line settings.
        /// </summary>
        private static void SettingsMenu_SelectCourseLine(Coordinate coord, Point clickpoint, int courseLineEteLength)
        {
            CurrentState.Settings.CompassSetting = Settings.CompassSettingENUM.CourseLine;
            CurrentState.Settings.CourseLineEteLength = courseLineEteLength;
            CurrentState.Settings.Save();
            CurrentState.App.BindSettings();

            SettingsMenu_SetCourseLine(coord, clickpoint, null);
        }
        /// <summary>
        /// Applies a setting chosen by its string tag, saves, rebinds and returns to a page. The
        /// return page is Map Settings unless the case chooses otherwise: units and bearing choices
        /// return to Units of Measure, and fading presets return to Screen Settings. An unknown tag
        /// changes nothing but still saves and returns to Map Settings.
        /// </summary>
        private static void SettingsMenu_SetValue(Coordinate coord, Point clickpoint, object tag)
        {
            #region Setting Values Switch

            Action<Point> backForm = SettingsMenu_MapSettings;
            switch (tag.ToString())
            {
                case "nautical":
                    backForm = SettingsMenu_UnitsOfMeasure;
                    CurrentState.Settings.DistanceDisplayMode = Distance.DisplayModeEnum.NauticalMiles;
                    break;
                case "statute":
                    backForm = SettingsMenu_UnitsOfMeasure;
                    CurrentState.Settings.DistanceDisplayMode = Distance.DisplayModeEnum.Miles;
                    break;
                case "kilometers":
                    backForm = SettingsMenu_UnitsOfMeasure;
                    CurrentState.Settings.DistanceDisplayMode = Distance.DisplayModeEnum.Kilometers;
                    break;
                case "hiderings":
                    CurrentState.Settings.DistanceRings = Settings.DistanceRingsENUM.None;
                    break;
                case "fixedrings":
                    CurrentState.Settings.DistanceRings = Settings.DistanceRingsENUM.FixedRings;
                    break;
                case "dynamicrings":
                    CurrentState.Settings.DistanceRings = Settings.DistanceRingsENUM.DynamicRing;
                    break;
                case "showcourseline":
                    CurrentState.Settings.CompassSetting = Settings.CompassSettingENUM.CourseLine;
                    break;
                case "showcompassrose":
                    CurrentState.Settings.CompassSetting = Settings.CompassSettingENUM.CompassRose;
                    break;
                case "hidecourseline":
                    CurrentState.Settings.CompassSetting = Settings.CompassSettingENUM.None;
                    break;
                case "blinkingsuason":
                    CurrentState.Settings.BlinkingSUAs = true;
                    break;
                case "blinkingsuasoff":
                    CurrentState.Settings.BlinkingSUAs = false;
                    break;
                case "true":
                    backForm = SettingsMenu_UnitsOfMeasure;
                    CurrentState.Settings.MagneticBearings = false;
                    break;
                case "magnetic":
                    backForm = SettingsMenu_UnitsOfMeasure;
                    CurrentState.Settings.MagneticBearings = true;
                    break;
                case "nofading":
                    // The fading alphas 255, 128, 64 and 26 are the values
                    // SettingsMenu_ButtonFading maps back to 0%, 50%, 75% and 90%.
                    CurrentState.Settings.FadedAlpha = 255;
                    backForm = SettingsMenu_ScreenSettings;
                    break;
                case "somefading":
                    CurrentState.Settings.FadedAlpha = 128;
                    backForm = SettingsMenu_ScreenSettings;
                    break;
                case "morefading":
                    CurrentState.Settings.FadedAlpha = 64;
                    backForm = SettingsMenu_ScreenSettings;
                    break;
                case "completefading":
                    CurrentState.Settings.FadedAlpha = 26;
                    backForm = SettingsMenu_ScreenSettings;
                    break;
                case "autodisplayairportson":
                    CurrentState.Settings.AutoDisplayAirportsWhenOnGround = true;
                    break;
                case "autodisplayairportsoff":
                    CurrentState.Settings.AutoDisplayAirportsWhenOnGround = false;
                    break;
                    #endregion
            }

            CurrentState.Settings.Save();
            CurrentState.App.BindSettings();
            if (backForm != null)
            {
                // decrement x so it always will return at same location
                clickpoint.X -= 100;
                // Same left shift and clamp at 0 as in SettingsMenu_SetAirplaneIcon, so the
                // reopened page appears near where it was.
                if (clickpoint.X < 0) clickpoint.X = 0;
                backForm(clickpoint);
            }
        }
        #endregion

        #region Access files Dialogs        

        /// <summary>
        /// Lists PDFs with the key as the caption and the value as the file path. Choosing one
        /// launches it directly; the back action is OpenPopupMenu.
        /// </summary>
        private static void TopMenu_ViewPdfFiles(Coordinate coord, Point point, List<KeyValuePair<string, string>> files)
        {
            PopupMenu menu = new PopupMenu("View PDF File...", coord, point, CurrentState.AppForm);
            foreach (var keypair in files)
            {
                menu.AddItem(keypair.Key, menu.ForwardImgPath, keypair.Value, TopMenu_ViewPdfFile);
            }
            menu.Show(OpenPopupMenu);
        }

        private static void TopMenu_ViewPdfFile(Coordinate coord, Point point, string filename)
        {
            LaunchPdf_CE(null, filename);
        }

        private static void _ShowLaunchPDFMenu(string caption, string filename)
        {
            PopupMenu menu = new PopupMenu("Select PDF", Coordinate.Null, Platform.Instance.MousePosition);
            menu.AddItem("View PDF: " + caption, null, filename, _LaunchPDFNow);
            menu.Show();
        }

        private static void _LaunchPDFNow(Coordinate coord, Point clickPoint, string filename)
        {
            _LaunchPDFNow(filename);
        }

        /// <summary>
        /// Closes every open modal form, with a 70 ms pause after each close, and hides overlays
        /// that could cover the viewer. It then starts PdfViewer.exe from the app folder. The path
        /// is quoted so names with spaces stay one argument. The finally block resets the wait
        /// cursor even if launching throws; the exception still propagates, so the final log line
        /// is reached only on success.
        /// </summary>
        private static void _LaunchPDFNow(string filename)
        {
            try
            {
                // close modal forms, if any are open
                while (UI.Instance.CurrentModalForm != null)
                {
                    Log.Warn("LaunchPDF - close modal form: {0}", UI.Instance.CurrentModalForm);
                    UI.Instance.CloseCurrentModalForm();
                    Utilities.ThreadSleep(70);
                }

                UI.Instance.HideContextOptions();
                UI.Instance.HidePlateBrowser(true);
                if (UI.Instance.AlertsForm_ActiveInstance != null) UI.Instance.AlertsForm_ActiveInstance.Close();
                Log.Info("Launching PDF: {0}", filename);
                Platform.Instance.SetWaitCursor(true);
                Platform.AppLauncher.LaunchApp(Constants.AppDir + @"\PdfViewer.exe", "\"" + filename + "\"");
            }
            finally
            {
                Platform.Instance.SetWaitCursor(false);
            }
            Log.Info("PDF Viewer was launched...");
        }

        /// <summary>
        /// A null caption launches at once. Otherwise a one-item menu at the mouse position asks
        /// the user to confirm first.
        /// </summary>
        public static void LaunchPdf_CE(string caption, string filename)
        {
            if (caption == null)
            {
                _LaunchPDFNow(filename);
            }
            else
            {
                _ShowLaunchPDFMenu(caption, filename);
            }
        }

        #endregion

        #region Ads Tools Options        

        private static void TopMenu_ADSB(Coordinate coord, Point point, object tag)
        {
            UI.Instance.AdsbStatusFormCommand("Show");
        }

        private static void TopMenu_ADSBInfo(Coordinate coord, Point point, object tag)
        {
            UI.Instance.ADSBDevicesForm_Show(CurrentState.AppForm);
        }

        #endregion

        /// <summary>
        /// Blocks updates when the license is not valid for this device, unless a download is
        /// already running, in which case the update UI still opens. Any exception is shown with
        /// its message and stack trace.
        /// </summary>
        public static void Select_CheckForUpdates(Coordinate coord, Point point, object tag)
        {
            try
            {
                if (!License.Instance.IsValidForThisDevice) // check trial subscription status here
                {
                    if (UpdateManager.Instance == null || !UpdateManager.Instance.IsDownloadingNow) // (don't show if download already in progress)
                    {
                        iMessageBox.ShowModal(null, "Your trial subscription has expired.  Data updating has been disabled until you purchase a paid subscription.", "Data Updates Disabled - Subscription Required", iMessageBox.Buttons.OK);
                        return;
                    }
                }

                UI.Instance.SelectUpdates();
            }
            catch(Exception err)   
            {
                iMessageBox.ShowModal(CurrentState.AppForm, "An error occurred in Update logic.  You may have to forcibly shutdown this application and restart:\n: " + err.Message + "\nStack=" + err.ToString(),
                    "Check For Updates - Error", iMessageBox.Buttons.OK);
            }
        }

        /// <summary>
        /// Runs a text search near the current location and acts only when exactly one result is
        /// found. An airport opens its info page; anything else opens the context options at its
        /// location. Zero or several results do nothing.
        /// </summary>
        private static void TopMenu_TextSearch(Coordinate coord, Point point, object tag)
        {  
            var results = NavDB.Find.ObjectsByText(null, null, false, false, null, false, false, CurrentState.PersistentState.CurrentLocation, Coordinate.Null);
            if (results.Count == 1)
            {
                var geoSearchable = results[0];
                Airport.SearchResult ap = geoSearchable as Airport.SearchResult;
                if (ap != null)
                {
                    UI.Instance.DisplayAirportInfo(ap.Airport);                    
                }
                else
                {
                    UI.Instance.ShowContextOptions(geoSearchable.ObjectLocation, geoSearchable, false);
                }
            }
        }


        /// <summary>
        /// Builds the tools menu. Checklists is highlighted when a checklist alert is pending. If
        /// sketches are hidden and no sketch name is known, only a plain Sketch entry is shown.
        /// Otherwise both "Select Sketch" and the last sketch are offered, and the back button is
        /// repurposed as a show/hide sketch toggle whose text and icon match the current state.
        /// </summary>
        public static void TopMenu_Tools(Coordinate coord, Point point, object tag)
        {
            PopupMenu menu = new PopupMenu("Select Tool", coord, point);

            menu.AddItem("Checklists", ImPath.UI("Check.png"), _StartChecklistTool);
            if (CurrentState.PersistentState2.ShouldShowCheckListAlert) menu.HighlightLastItem();

            menu.AddItem("Weight/Balance", "Measurements", _StartWeightBalanceTool);

            // Prefers the name from the sketch form and falls back to the map sketch stored in
            // settings.
            string lastSketchName = SelectSketchForm.LastSketchName ?? CurrentState.Settings.MapSketchName;
            if (!CurrentState.Settings.ShowSketchesOnMap && lastSketchName == null)
            {
                menu.AddItem("Sketch", ImPath.UI("SketchMode.png"), _StartSketchMode);
            }
            else
            {
                menu.AddItem("Select Sketch", "SmallMenuPlates.png", _StartSketchMode_Form);
                menu.AddItem("Sketch: " + lastSketchName, ImPath.UI("SketchMode.png"), _StartSketchMode);
                menu.HighlightLastItem();
                if (CurrentState.Settings.ShowSketchesOnMap)
                {
                    menu._form.CustomBackText = "Hide\nSketch";
                    menu._form.CustomBackIcon = ImPath.UI("Close.png");
                }
                else
                {
                    menu._form.CustomBackText = "Show\nSketch";
                    menu._form.CustomBackIcon = ImPath.FindIcon;
                }
                menu._form.CustomBackMethod = _ToggleMapSketch;
            }
            menu.Show();
        }

        /// <summary>
        /// Back-button action from the tools menu. It flips sketch visibility on the map and saves
        /// the setting.
        /// </summary>
        private static void _ToggleMapSketch()
        {
            CurrentState.Settings.ShowSketchesOnMap = !CurrentState.Settings.ShowSketchesOnMap;
            CurrentState.Settings.Save();
        }

        private static void _StartChecklistTool(Coordinate coord, Point mp, object tag)
        {
            ChecklistForm.EditChecklist(null, Checklist.Current, false);
        }

        /// <summary>
        /// Opens or creates the destinations form, centered on the current map center.
        /// </summary>
        private static void _StartDestinationTool(Coordinate coord, Point mp, object tag)
        {
            DestinationsForm.OpenOrCreateForm(CurrentState.AviationMap.CenterLocation);
        }
        private static void _StartWeightBalanceTool(Coordinate coord, Point mp, object tag)
        {
            WBProfileForm.EditProfile(null, AircraftProfile.Current, false);
        }

        private static void _StartSketchMode_Form(Coordinate coord, Point mp, object tag)
        {
            SketchModeManager.Instance.IsSketchNotEdited = true;
            SelectSketchForm.ShowForm();
        }

        /// <summary>
        /// Resumes the last sketch. When none is remembered, it falls back to the map sketch in
        /// settings. If that is null as well, it opens the sketch selection form instead.
        /// </summary>
        private static void _StartSketchMode(Coordinate coord, Point mp, object tag)
        {
            if (string.IsNullOrEmpty(SelectSketchForm.LastSketchName))
            {
                SelectSketchForm.LastSketchMode = SketchMode.Map;
                SelectSketchForm.LastSketchName = CurrentState.Settings.MapSketchName;
            }
            SketchModeManager.Instance.EarliestTimeToUndo = Time.ApplicationTime + Time.FromMilliseconds(420); // allow time for form slide away animation before allowing undo
            var CurrentSketch = SketchModeManager.Instance.CurrentSketch;
            if (SelectSketchForm.LastSketchName == null)
            {
                _StartSketchMode_Form(coord, mp, tag);
                return;
            }
            SketchModeManager.Instance.IsSketchNotEdited = true;
            SketchModeManager.Instance.StartSketchMode(SelectSketchForm.LastSketchMode, SelectSketchForm.LastSketchName, false);
        }

        public static void SharePDFFile(string filepath, string chooserTitle = "Select App to View PDF") => _ShareFileByMimeType(filepath, chooserTitle, PDF_MIME_TYPE);

        /// <summary>
        /// Routes a file by MIME type once the file is confirmed to exist. A PDF is handed to the
        /// platform share chooser after a 100 ms delay. HTML opens in an HTML form on the UI
        /// thread, with any exception logged. Any other type is logged as a coding error and
        /// reported to the user.
        /// </summary>
        private static void _ShareFileByMimeType(string filepath, string chooserTitle, string mimeType)
        {
            if (!File.Exists(filepath))
            {
                Log.CodingError("_ShareFileByMimeType: file not found {0}", filepath);
                iMessageBox.ShowModal(null, filepath + " file not found", "File not found");
                return;
            }

            if (mimeType == PDF_MIME_TYPE)
            {
                // ... MENU FORM is closing
                Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(100), () => _2ShareFileByMimeType_PDF(filepath, chooserTitle));
                return;
            }

            if (mimeType != HTML_MIME_TYPE)
            {
                Log.CodingError("_ShareFileByMimeType: lacks code to handle {0}", mimeType);
                iMessageBox.ShowModal(null, "iFly lacks code to share/view " + mimeType + " documents", "iFly can't share/view this document");
                return;
            }

            UI.InvokeFromUI("_ShareByMimeType", () =>
            {
                try
                {
                    ShowHtmlForm(filepath);
                }
                catch (Exception ex)
                {
                    Log.Error("_ShareByMimeType() - exception: {0}", ex);
                }
            });
        }

        /// <summary>
        /// Runs after the delay so the closing menu form does not interfere with the share chooser.
        /// Failures are only logged.
        /// </summary>
        private static void _2ShareFileByMimeType_PDF(string filepath, string chooserTitle)
        {
            try
            {
                iEssentials.ShareFile(filepath, chooserTitle, PDF_MIME_TYPE);
            }
            catch (Exception ex)
            {
                Log.Error("_ShareByMimeType() - exception: {0}", ex);
            }

        }
    }
}
