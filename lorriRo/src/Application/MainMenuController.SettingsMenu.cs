/*
 * Builds and handles the settings pop-up menus for the screen and audio, the intended track line,
 * airspace alerts and traffic alerts. Each menu method builds a PopupMenu from the current values
 * in CurrentState.Settings or PersistentState2, marks the active choice with a check or radio
 * image, and binds each item to a handler. Handlers change one setting, call Save, then reopen a
 * menu so its labels show the new value. Several overloads differ only in their arguments, so the
 * same entry point can be used as an item callback, as a back target, or called directly with a
 * screen point.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Runtime.InteropServices;
using lorriRo.Controls;
using lorriRo.Forms;
using lorriRo.Alerting;
using lorriRo.Adsb.Messages;

namespace lorriRo.Application
{
    public partial class MainMenuController
    {
        //
        // SETTINGS MENU
        //
        private static void SettingsMenu_ToggleRelativeAltitude(Coordinate clickgeopoint, System.Drawing.Point clickpoint, System.Drawing.Point prevClickpoint)
        {
            //
            // Toggle the traffic relative altitudes  shown flag
            //
            CurrentState.Settings.TrafficRelativeAltitudesShown = !CurrentState.Settings.TrafficRelativeAltitudesShown;

            //
            // If we are turning off relative alts, then check to see if we 
            //  should set the absolute alt type
            //
            if (!CurrentState.Settings.TrafficRelativeAltitudesShown)
            {
                // Convert To Indicated Altitude
                iMessageBox.HighlightButtonIndex = CurrentState.Settings.ShowTrafficIndicatedAltitudes ? 2 : 1;
                // Asked only when relative altitudes are being switched off. The preselected
                // button depends on the current indicated-altitude setting.
                iDialogResult result = iMessageBox.ShowModal(null,
                                           "The ADS/B network uses raw 'Pressure Altitude' for traffic messages.  iFly can automatically convert this to an altitude that is easier to understand:\n\n" +
                                           "GPS Altitude:  Traffic will be displayed as estimated GPS Altitude.\n\n" +
                                           "Indicated Alt: Traffic will be displayed as 'Indicated Altitude', the conversion being based on pressure info from the nearest METAR. (Recommended)",
                                           "Configure Absolute Traffic Altitude",
                                           iMessageBox.Buttons.YesNo, "Indicated Alt.", "GPS Altitude");

                // Yes is the "Indicated Alt." button. Any other result, including dismissing the
                // dialog, selects GPS altitude.
                CurrentState.Settings.ShowTrafficIndicatedAltitudes = (result == iDialogResult.Yes);
            }

            // Saves once for both the toggle and the dialog answer, so they are persisted
            // together.
            CurrentState.Settings.Save();

            // Back to the Traffic Alerts Menu
            //
            SettingsMenu_TrafficAlerts(prevClickpoint);
        }

        /// <summary>
        /// Flips the ghost-traffic filter, saves it, and reopens Traffic Alerts so the check image
        /// is redrawn.
        /// </summary>
        private static void SettingsMenu_DetectGhostTraffic(Coordinate clickgeopoint, System.Drawing.Point clickpoint, System.Drawing.Point prevClickpoint)
        {
            CurrentState.Settings.DetectGhostTraffic = !CurrentState.Settings.DetectGhostTraffic;
            CurrentState.Settings.Save();

            SettingsMenu_TrafficAlerts(prevClickpoint);
        }

        /// <summary>
        /// Opens the device sync menu at the click point. No parent form is given.
        /// </summary>
        private static void SettingsMenu_SyncDevices(Coordinate clickCoord, Point clickpoint, object tag)
        {
            SelectSyncFoldersForm.ShowDeviceMenu(null, clickpoint, true);
        }

        /// <summary>
        /// Item-callback form that drops the coordinate and tag and forwards to the point-only
        /// builder below.
        /// </summary>
        private static void SettingsMenu_ScreenSettings(Coordinate clickCoord, Point clickpoint, object tag)
        {
            SettingsMenu_ScreenSettings(clickpoint);
        }

        /// <summary>
        /// Builds the Screen/Audio Settings menu. Each label carries the current value, so
        /// reopening this menu after a change shows the update.
        /// </summary>
        private static void SettingsMenu_ScreenSettings(Point clickpoint)
        {
            // Recalculate the Faded Alpha string again
            string fadedAlpha = "";
            // Maps the alpha value to a label: 250 and above is "Off", 90–249 is "Some", 30–89 is
            // "More" and below 30 is "Most". For example, 45 fails the first test, passes "< 90"
            // and fails "< 30", so it gives "More".
            if (CurrentState.Settings.FadedAlpha >= 250)
            {
                fadedAlpha = "Off";
            }
            else if (CurrentState.Settings.FadedAlpha < 90)
            {
                fadedAlpha = CurrentState.Settings.FadedAlpha < 30 ? "Most" : "More";
            }
            else
            {
                fadedAlpha = "Some";
            }

            // FORWARD Menu
            //
            PopupMenu menu = new PopupMenu("Screen/Audio Settings", Coordinate.Null, clickpoint, CurrentState.AppForm);
            // This item and the next few use the non-generic AddItem, which takes a label, an
            // image and a handler.
            menu.AddItem("Screen Brightness", ImPath.UI("Settings.png"), SettingsMenu_Backlight);

            // The stored flag is the disabled state, so it is negated to get the checked state.
            bool btnClicks = !CurrentState.Settings.ButtonClicksDisabled;
            menu.AddItem("Enable Button Click Sounds", CheckImage(btnClicks), SettingsMenu_ButtonClicks);

            // UserVolume is read as a 0–1 fraction and shown as a whole percent. For example, 0.7
            // becomes 70.
            int intVolume = (int)Math.Round(Platform.Instance.UserVolume * 100);
            menu.AddItem("Sound Volume (" + intVolume + "%)", null, SettingsMenu_SoundVolume);

            // fadedAlpha, worked out above, is shown in the label.
            menu.AddItem("Button Fading (" + fadedAlpha + ")", Constants.ImagesDir + "ButtonFading.png", SettingsMenu_ButtonFading);

            // Starts with the enum name, and replaces it for the two largest ratings with wording
            // meant for users.
            string szSize = Fonts.UserSelectedSize.ToString();
            if (Fonts.UserSelectedSize == FontSizeRating.Larger) szSize = "Very Large";
            else if (Fonts.UserSelectedSize == FontSizeRating.Largest) szSize = "Extra Large";
            // The second argument here is a text string rather than an image path.
            menu.AddItem("Font Size (" + szSize + ")", "Font Size", SettingsMenu_FontSize);

            //
            // Do not show the Screen Layout option if we're on an iPhone, since we always want the compact layout there
            //
            if (!Constants.IsiPhone)
            {
                //
                // Show the Screen Layout Mode MENU
                //
                string szMode = (Constants.IsCompactLayout) ? "Phone" : "Tablet";
                // The label shows "Phone" or "Tablet" from the current compact-layout flag.
                menu.AddItem("Screen Layout (" + szMode + ")", "Screen Layout", SettingsMenu_ScreenLayout);
            }

            //
            // Display Orientation Mode MENU
            //
            bool locked = (CurrentState.PersistentState2.DeviceOrientation == DisplayOrientationMode.Locked);
            // Checked only for Locked. Selecting it does not change the mode; it shows
            // instructions and reopens this menu.
            menu.AddItem("Lock Screen Orientation", CheckImage(locked), ModeMenu_ToggleScreenOrientationLock);


            // Show is handed OpenSetupMenu as the menu to go back to.
            menu.Show(OpenSetupMenu);
        }

        /// <summary>
        /// Lists fixed volume steps and checks the one equal to the current volume rounded to a
        /// whole percent. If the current volume lies between steps (for example 0.65 gives 65), no
        /// item is checked.
        /// </summary>
        private static void SettingsMenu_SoundVolume(Coordinate coord, Point point, object tag)
        {
            PopupMenu menu = new PopupMenu("Set Sound Volume", coord, point, null);
            int intvol = (int)Math.Round(Platform.Instance.UserVolume * 100);
            // These are the only volumes this menu offers. The steps widen above 50.
            int[] volumeLog = new int[] { 0, 10, 20, 30, 40, 50, 70, 100 };
            foreach (int vol in volumeLog)
            {
                string szType = "%";
                // Only the two end values get an extra note in their label.
                if (vol == 0) szType = "% (Off)";
                else if (vol == 100) szType = "% (Loudest)";
                menu.AddItem<int>(vol + szType, menu.CheckImage(vol == intvol), vol, SettingsMenu_SoundVolume_Set);
            }
            // Back from this menu returns to Screen/Audio Settings.
            menu.Show(SettingsMenu_ScreenSettings);
        }

        /// <summary>
        /// Applies the chosen step as a 0–1 fraction (70 becomes 0.7), plays two sample sounds at
        /// the new level, saves, and later reopens the volume menu.
        /// </summary>
        private static void SettingsMenu_SoundVolume_Set(Coordinate coord, Point point, int volume)
        {
            Platform.Instance.UserVolume = volume * 0.01f;

            // The click at 200 ms and the alert sound at 400 ms are staggered so both can be heard
            // at the new volume.
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(200), (Action)Platform.Instance.PlayClick);
            // The alert sample is a different kind of sound from the button click above.
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(400), () => { lorriRo.Alerting.AlertSounds.Instance.PlaySound(lorriRo.Alerting.AlertSounds.SoundID.NewAlertInfo); });

            // Save the setting
            CurrentState.Settings.Save();

            //
            // Rebuild the menu again after continuing
            //
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(1600), () => { SettingsMenu_SoundVolume(coord, PopupMenu.LastClickPoint, null); });
        }

        /// <summary>
        /// Two choices carry a bool tag: false for tablet and true for phone. The current layout is
        /// checked.
        /// </summary>
        private static void SettingsMenu_ScreenLayout(Coordinate coord, Point point, object tag)
        {
            PopupMenu menu = new PopupMenu("Select Layout Mode", coord, point, CurrentState.AppForm);
            menu.AddItem<bool>("Tablet (Large Screen)", CheckImage(!Constants.IsCompactLayout), false, SettingsMenu_ToggleCompactLayout);
            menu.AddItem<bool>("Phone (Small Screen)", CheckImage(Constants.IsCompactLayout), true, SettingsMenu_ToggleCompactLayout);

            menu.Show(SettingsMenu_ScreenSettings);
        }

        /// <summary>
        /// Does nothing but reopen Screen Settings when the chosen layout is already active. A
        /// change needs a Yes in the confirmation dialog first.
        /// </summary>
        private static void SettingsMenu_ToggleCompactLayout(Coordinate coord, Point point, bool isCompact)
        {
            if (isCompact != Constants.IsCompactLayout)
            {
                // Preselects the second button, "Cancel", in the confirmation that follows.
                iMessageBox.HighlightButtonIndex = 2;
                iDialogResult result = iMessageBox.ShowModal(null, "Toggling the Screen Layout requires iFly to Shutdown and then must be manually Restarted.  Do you want to proceed?", "Application Shutdown - Confirmation", iMessageBox.Buttons.YesNo, "Toggle Layout", "Cancel");
                if (result == iDialogResult.Yes)
                {
                    // On Yes, no menu is reopened. The dialog text tells the user the app shuts
                    // down and must be restarted by hand.
                    Constants.SetCompactLayout(isCompact);
                }
                else
                {
                    // On Cancel, or when the layout is unchanged (below), the Screen Settings menu
                    // is rebuilt at the same point.
                    SettingsMenu_ScreenSettings(point);
                }
            }
            else
            {
                SettingsMenu_ScreenSettings(point);
            }
        }
        /// <summary>
        /// Builds a "Screen Orientation" menu without adding items, then shows it with Screen
        /// Settings as its back target.
        /// </summary>
        public static void UserSelectDeviceOrientation(Coordinate coord, Point point, object tag)
        {
            PopupMenu menu = new PopupMenu("Screen Orientation", Coordinate.Null, point, CurrentState.AppForm);
            menu.Show(SettingsMenu_ScreenSettings);
        }

        /// <summary>
        /// Shows the orientation-lock instructions, then rebuilds Screen Settings at the click
        /// location. No setting is changed here.
        /// </summary>
        private static void ModeMenu_ToggleScreenOrientationLock(Coordinate coord, Point mouseLoc, object tag)
        {
            SettingsMenu_ScreenOrientationInstructions();
            SettingsMenu_ScreenSettings(mouseLoc);
        }

        /// <summary>
        /// Returns a constant true, so the answer never depends on the device.
        /// </summary>
        private static bool RightRotationSupported()
        {
            // Because adding a new root view controller has been proven difficult to implement
            //  we are currently doomed to handling this issue with code.  This means we can't easily
            //  predict the rotations that will be supported on this device, so we'll just allow both
            //  for everyone
            return true;
        }

        /// <summary>
        /// Returns a constant false.
        /// </summary>
        private static bool LeftRotationSupported()
        {
            return false;
        }

        


        /// <summary>
        /// Asks before changing the saved orientation, because the change exits the application. If
        /// the chosen mode equals the current one, nothing happens.
        /// </summary>
        private static void ModeMenu_SetOrientation(Coordinate coord, System.Drawing.Point point, DisplayOrientationMode newOrientation)
        {
            // The enum name is shown to the user as it stands in the question.
            string szMode = newOrientation.ToString();
            if (newOrientation != CurrentState.PersistentState2.DeviceOrientation)
            {
                //
                // Warn before changing orientation as the Application will restart
                //
                string szQuestion = "Do you want to change screen orientation to '" + szMode + "'?  (this will cause the iFly application to restart)";
                // Any result other than OK leaves the setting unchanged.
                if (iMessageBox.ShowModal(CurrentState.AppForm, szQuestion, "Set Orientation Mode", iMessageBox.Buttons.OKCancel) == iDialogResult.OK)
                {
                    //
                    // Let the user know which Modes will Auto-Rotate the screen?
                    //
                    if (newOrientation == DisplayOrientationMode.AutoDetect)
                    {
                        // Extra notice shown only for AutoDetect, before the setting is saved.
                        iMessageBox.ShowModal(null, "For Auto-Detect mode iFly will adopt the orientation of the device when iFly is started.  " +
                        "If you want to change orientations, you must shutdown iFly and then restart it after positioning the device in the desired orientation.", "Auto-Detect Orientation Mode", iMessageBox.Buttons.OK);
                    }

                    //
                    // Save the setting
                    //
                    CurrentState.PersistentState2.DeviceOrientation = newOrientation;
                    // PersistentState2 is saved before the exit below, so the new orientation is
                    // used on the next start.
                    CurrentState.PersistentState2.Save();

                    //
                    // Manually save the flight plan to it's active form, because the orientation swap causes a trip back thru
                    //  the Flight Plan Load menu, and we want it to have this flight plan
                    //
                    CurrentState.PreviousFlightPlan = null;
                    // PreviousFlightPlan is cleared first and the current plan is saved as active.
                    // This must run before ExitApplication, otherwise the plan would not be
                    // reloaded after the restart.
                    CurrentState.FlightPlan.SaveActive();

                    // Shutdown the application
                    Platform.Instance.ExitApplication(null, null);
                }
            }
        }



        /// <summary>
        /// Stores prevClickpoint in s_PrevClickPoint so the selection handler below can reopen Map
        /// Settings at the same point. Each choice passes its mode as the tag.
        /// </summary>
        private static void SettingsMenu_IntendedTrackLine(Coordinate clickCoord, Point clickpoint, Point prevClickpoint)
        {
            // Remember this
            s_PrevClickPoint = prevClickpoint;

            // Build the new Intended Track Line Menu (formerly 'Display Heading')
            PopupMenu menu = new PopupMenu("Select Intended Track Line Mode", clickCoord, clickpoint);
            
            // Read once, so the check images reflect the mode at the moment the menu was built.
            IntendedTrackLineMode mode = CurrentState.Settings.IntendedTrackLineMode;
            menu.AddItem<IntendedTrackLineMode>("Never Show It", menu.CheckImage(mode == IntendedTrackLineMode.NeverShow), IntendedTrackLineMode.NeverShow, SettingsMenu_IntendedTrackLine);
            menu.AddItem<IntendedTrackLineMode>("Only Show When Off Course", menu.CheckImage(mode == IntendedTrackLineMode.ShowWhenOffCourse), IntendedTrackLineMode.ShowWhenOffCourse, SettingsMenu_IntendedTrackLine);
            menu.AddItem<IntendedTrackLineMode>("Always Show It", menu.CheckImage(mode == IntendedTrackLineMode.AlwaysShow), IntendedTrackLineMode.AlwaysShow, SettingsMenu_IntendedTrackLine);

            // Back from this menu returns to Map Settings.
            menu.Show(SettingsMenu_MapSettings);
        }

        /// <summary>
        /// Overload chosen by the IntendedTrackLineMode tag. If the mode is unchanged, nothing is
        /// saved and no menu is reopened.
        /// </summary>
        private static void SettingsMenu_IntendedTrackLine(Coordinate clickCoord, Point clickpoint, IntendedTrackLineMode itlMode)
        {
            if (CurrentState.Settings.IntendedTrackLineMode != itlMode)
            {
                // Changed value:
                CurrentState.Settings.IntendedTrackLineMode = itlMode;
                // Saves first, then marks the map as changed so the track line is redrawn under
                // the new mode.
                CurrentState.Settings.Save();
                CurrentState.AviationMap.SetMapChanged("IntendedTracklineToggled");

                // Only the off-course mode gets an explanation, giving its 5-degree threshold.
                if (itlMode == IntendedTrackLineMode.ShowWhenOffCourse)
                {
                    iMessageBox.ShowModal(null, "In this mode, the Intended Track Line will only show when you are in flight and at least 5 degrees off course from your intended route line.", "Show Intended Track Line When Off Course", iMessageBox.Buttons.OK);
                }

                //
                // Back to the Map Settings Menu
                //
                SettingsMenu_MapSettings(s_PrevClickPoint);
            }
        }

        /// <summary>
        /// Opens the brightness form. The coordinate and tag are not used.
        /// </summary>
        private static void SettingsMenu_Backlight(Coordinate clickCoord, Point clickpoint, object tag)
        {
            UI.Instance.ShowScreenBrightnessForm();
        }
        
        //
        // AIRSPACE ALERT Menu Methods
        //
        private static void AirspaceAlerts_Types(Coordinate clickCoord, Point clickpoint, bool isMainMenu)
        {
            // Overloads: the item callback drops the coordinate, and the point-only form, used as
            // a back target, assumes isMainMenu is true.
            AirspaceAlerts_Types(clickpoint, isMainMenu);
        }

        private static void AirspaceAlerts_Types(Point clickpoint)
        {
            AirspaceAlerts_Types(clickpoint, true);
        }

        /// <summary>
        /// Builds the Airspace Alert Responses menu with one forward item per airspace type. The
        /// local lambdas capture settings, clickpoint and isMainMenu, and these captured values are
        /// used when a sub-item is chosen.
        /// </summary>
        private static void AirspaceAlerts_Types(Point clickpoint, bool isMainMenu)
        {
            Settings settings = CurrentState.Settings;

            //
            // MENU
            //
            PopupMenu menu = new PopupMenu("Airspace Alert Responses", Coordinate.Null, clickpoint, CurrentState.AppForm);
            // Every type row uses the forward arrow image, since it opens a sub-menu.
            string forwardImg = menu.ForwardImgPath;

            // Gives a radio image that is on when the type's stored warning mode equals mode.
            System.Func<AirspaceType, WarningMode, string> checkAirspaceMode = (AirspaceType type, WarningMode mode) =>
            {
                return RadioImage(settings.GetWarningModeForAirspaceType(type) == mode);
            };

            // Returns a new handler bound to one type and mode. When run, it stores and saves that
            // pair, then rebuilds this list at the original clickpoint so the row label updates.
            System.Func<AirspaceType, WarningMode, System.Action<Coordinate, Point, object>> setAirspaceMode = (AirspaceType Type, WarningMode mode) =>
            {
                return (coord, clickPoint, obj) =>
                {
                    settings.SetWarningModeForAirspaceType(Type, mode);
                    settings.Save();
                    // Uses the captured clickpoint of this list, not the sub-item's own
                    // clickPoint.
                    AirspaceAlerts_Types(clickpoint, isMainMenu);
                };
            };


            //
            // Show the current Alert Type in the string
            //  i.e. "Class B Airspace (Button Only)" or similar
            //
            System.Func<AirspaceType, string> getDetailString = (AirspaceType type) =>
            {
                // The row suffix comes from _GetWarningModeString, for example the "(Button Only)"
                // form noted above.
                WarningMode mode = settings.GetWarningModeForAirspaceType(type);
                return _GetWarningModeString(mode);
            };

            //
            // Action for when the menu is triggered
            //
            System.Action<Coordinate, Point, AirspaceType> showAirspaceTypesMenu = (Coordinate coord, Point clickPoint, AirspaceType type) =>
            {
                // Opened at _GetClickPoint() rather than the item's clickPoint. The type tag
                // decides which setting the three radio items read and write.
                PopupMenu newMenu = new PopupMenu("Select Warning Mode", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);
                newMenu.AddItem<object>("Do not Alert", checkAirspaceMode(type, WarningMode.Disabled), null, setAirspaceMode(type, WarningMode.Disabled));
                newMenu.AddItem<object>("Show Alert Button", checkAirspaceMode(type, WarningMode.ShowButton), null, setAirspaceMode(type, WarningMode.ShowButton));
                newMenu.AddItem<object>("Show Alert Message", checkAirspaceMode(type, WarningMode.PopUp), null, setAirspaceMode(type, WarningMode.PopUp));
                // Back from this sub-menu goes to the point-only overload, which rebuilds the
                // types list with isMainMenu true.
                newMenu.Show(AirspaceAlerts_Types);
            };
            
            
            // Each row shows the type name with its current mode and passes the type as the tag to
            // the sub-menu action.
            menu.AddItem<AirspaceType>("Class B " + getDetailString(AirspaceType.ClassB), forwardImg, AirspaceType.ClassB, showAirspaceTypesMenu);
            menu.AddItem<AirspaceType>("Class C " + getDetailString(AirspaceType.ClassC), forwardImg, AirspaceType.ClassC, showAirspaceTypesMenu);
            menu.AddItem<AirspaceType>("Class D " + getDetailString(AirspaceType.ClassD), forwardImg, AirspaceType.ClassD, showAirspaceTypesMenu);
            menu.AddItem<AirspaceType>("Restricted " + getDetailString(AirspaceType.Restricted), forwardImg, AirspaceType.Restricted, showAirspaceTypesMenu);
            menu.AddItem<AirspaceType>("MOA " + getDetailString(AirspaceType.MOA), forwardImg, AirspaceType.MOA, showAirspaceTypesMenu);
            menu.AddItem<AirspaceType>("TFR " + getDetailString(AirspaceType.TFR), forwardImg, AirspaceType.TFR, showAirspaceTypesMenu);
            menu.AddItem<AirspaceType>("Stadium TFR " + getDetailString(AirspaceType.TFRStadium), forwardImg, AirspaceType.TFRStadium, showAirspaceTypesMenu);
            menu.AddItem<AirspaceType>("Other SUA " + getDetailString(AirspaceType.OtherSUA), forwardImg, AirspaceType.OtherSUA, showAirspaceTypesMenu);
            // Back from the types list returns to the Airspace Alerts menu.
            menu.Show(SettingsMenu_AirspaceAlerts);
        }

        /// <summary>
        /// Offers two kinds of airspace warning distance: a time ahead or a fixed distance. Only
        /// one is active, chosen by UseTimeForAirspaceDistanceAlert.
        /// </summary>
        private static void AirspaceAlerts_Distance(Coordinate clickCoord, Point clickpoint, bool isMainMenu)
        {
            Settings settings = CurrentState.Settings;

            //
            // Back Menu
            //
            PopupMenu menu = new PopupMenu("Airspace Distance", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);
            // forwardImg is read here but the items below use radio images.
            string forwardImg = menu.ForwardImgPath;

            System.Func<TimeSpan, string> checkTime = (TimeSpan time) =>
            {
                // A time item is checked only when time mode is on and the stored time matches.
                // For example, 5 minutes is checked only if the flag is true and the stored value
                // is 5 minutes.
                return RadioImage(settings.UseTimeForAirspaceDistanceAlert && settings.AirspaceAlertDistanceTime == time);
            };

            System.Func<int, string> checkDistance = (int distance) =>
            {
                // A distance item is checked only when time mode is off and the stored nautical
                // miles match, so at most one kind is checked.
                return RadioImage(!settings.UseTimeForAirspaceDistanceAlert && settings.AirspaceAlertDistanceNauticalMiles == distance);
            };

            
            // Time items pass a TimeSpan tag to the time setter, and distance items pass an int
            // tag to the nm setter.
            menu.AddItem<TimeSpan>("10 minutes", checkTime(TimeSpan.FromMinutes(10)), TimeSpan.FromMinutes(10), AirspaceAlerts_Distance_SetDistanceTime);
            menu.AddItem<TimeSpan>("5 minutes", checkTime(TimeSpan.FromMinutes(5)), TimeSpan.FromMinutes(5), AirspaceAlerts_Distance_SetDistanceTime);
            menu.AddItem<TimeSpan>("2 minutes", checkTime(TimeSpan.FromMinutes(2)), TimeSpan.FromMinutes(2), AirspaceAlerts_Distance_SetDistanceTime);
            menu.AddItem<TimeSpan>("1 minute", checkTime(TimeSpan.FromMinutes(1)), TimeSpan.FromMinutes(1), AirspaceAlerts_Distance_SetDistanceTime);
            menu.AddItem<int>("20 nm", checkDistance(20), 20, AirspaceAlerts_Distance_SetDistanceNM);
            menu.AddItem<int>("10 nm", checkDistance(10), 10, AirspaceAlerts_Distance_SetDistanceNM);
            menu.AddItem<int>("5 nm", checkDistance(5), 5, AirspaceAlerts_Distance_SetDistanceNM);
            menu.AddItem<int>("2 nm", checkDistance(2), 2, AirspaceAlerts_Distance_SetDistanceNM);
            menu.AddItem<int>("1 nm", checkDistance(1), 1, AirspaceAlerts_Distance_SetDistanceNM);

            menu.Show(SettingsMenu_AirspaceAlerts);
        }

        /// <summary>
        /// Offers fixed vertical buffers in feet and checks the stored one. A stored value not in
        /// the list leaves every item unchecked.
        /// </summary>
        private static void AirspaceAlerts_AltitudeBuffer(Coordinate clickCoord, Point clickpoint, bool isMainMenu)
        {
            Settings settings = CurrentState.Settings;

            //
            // Back Menu
            //
            PopupMenu menu = new PopupMenu("Airspace Altitude Buffer", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);
            string forwardImg = menu.ForwardImgPath;

            System.Func<int, string> check = (int buffer) =>
            {
                return RadioImage(settings.AirspaceAlertAltititudeBufferFeet == buffer);
            };

            menu.AddItem<int>("100 ft", check(100), 100, AirspaceAlerts_AltitudeBuffer_SetBuffer);
            menu.AddItem<int>("200 ft", check(200), 200, AirspaceAlerts_AltitudeBuffer_SetBuffer);
            menu.AddItem<int>("500 ft", check(500), 500, AirspaceAlerts_AltitudeBuffer_SetBuffer);
            menu.AddItem<int>("1000 ft", check(1000), 1000, AirspaceAlerts_AltitudeBuffer_SetBuffer);
            menu.AddItem<int>("2000 ft", check(2000), 2000, AirspaceAlerts_AltitudeBuffer_SetBuffer);

            //
            // Pass through method
            //
            if (isMainMenu)
            {
                menu.Show(SettingsMenu_AirspaceAlerts);
            }
            else
            {
                menu.Show();
            }
        }

        /// <summary>
        /// Switches to distance mode, stores the miles and saves. The Airspace Alerts menu is then
        /// reopened 100 px to the left of the click.
        /// </summary>
        private static void AirspaceAlerts_Distance_SetDistanceNM(Coordinate clickCoord, Point clickpoint, int distance)
        {
            CurrentState.Settings.UseTimeForAirspaceDistanceAlert = false;
            CurrentState.Settings.AirspaceAlertDistanceNauticalMiles = distance;
            CurrentState.Settings.Save();

            // The point is shifted left by 100 and clamped at 0. For example, X = 60 becomes -40
            // and then 0.
            clickpoint.X -= 100;
            if (clickpoint.X < 0)
                clickpoint.X = 0;

            SettingsMenu_AirspaceAlerts(clickpoint);
        }

        /// <summary>
        /// Same as the nm setter, but turns time mode on and stores the TimeSpan instead.
        /// </summary>
        private static void AirspaceAlerts_Distance_SetDistanceTime(Coordinate clickCoord, Point clickpoint, TimeSpan time)
        {
            CurrentState.Settings.UseTimeForAirspaceDistanceAlert = true;
            CurrentState.Settings.AirspaceAlertDistanceTime = time;
            CurrentState.Settings.Save();

            clickpoint.X -= 100;
            if (clickpoint.X < 0)
                clickpoint.X = 0;

            SettingsMenu_AirspaceAlerts(clickpoint);
        }

        /// <summary>
        /// Stores the buffer in feet and saves, then reopens Airspace Alerts shifted left with the
        /// same clamp.
        /// </summary>
        private static void AirspaceAlerts_AltitudeBuffer_SetBuffer(Coordinate clickCoord, Point clickpoint, int distance)
        {
            CurrentState.Settings.AirspaceAlertAltititudeBufferFeet = distance;
            CurrentState.Settings.Save();

            clickpoint.X -= 100;
            if (clickpoint.X < 0)
                clickpoint.X = 0;

            SettingsMenu_AirspaceAlerts(clickpoint);
        }

        //
        // TRAFFIC ALERT MENUS
        //
        public static void SettingsMenu_TrafficAlerts(Coordinate clickCoord, System.Drawing.Point clickpoint, object tag)
        {
            // The "as" cast gives null for other tag types. The check below then replaces that
            // null with the default.
            System.Action<System.Drawing.Point> backMenuMethod = (tag as System.Action<System.Drawing.Point>);
            if (!(tag is System.Action<System.Drawing.Point>))
            {
                backMenuMethod = SettingsMenu_AlertsAndWarnings;
            }
            SettingsMenu_TrafficAlerts(clickpoint, backMenuMethod);
        }

        /// <summary>
        /// Overload for items whose tag is a Point. It reopens Traffic Alerts at that stored point
        /// rather than at the new click.
        /// </summary>
        private static void SettingsMenu_TrafficAlerts(Coordinate clickgeopoint, System.Drawing.Point clickpoint, System.Drawing.Point prevClickpoint)
        {
            SettingsMenu_TrafficAlerts(prevClickpoint);
        }

        /// <summary>
        /// Point-only form, used as a back target. It always goes back to Alerts and Warnings.
        /// </summary>
        public static void SettingsMenu_TrafficAlerts(System.Drawing.Point clickpoint)
        {
            SettingsMenu_TrafficAlerts(clickpoint, SettingsMenu_AlertsAndWarnings);    
        }

        /// <summary>
        /// Adds one radio item for a VisibilityRange, with a display string taken from measurements
        /// by the enum's integer value. isForRadar is not read here.
        /// </summary>
        private static void _AddMenuRangeItem(PopupMenu menu, VisibilityRange range, VisibilityRange currentRange, string[] measurements, System.Action<Coordinate, System.Drawing.Point, VisibilityRange> callback, bool isForRadar)
        {
            bool isSelected = (range == currentRange);
            // Indexing by the cast relies on the enum order matching the positions in
            // measurements.
            string measurement = measurements[(int)range];
            // Unlimited, and any range with an empty display string, get no parenthesised suffix.
            // For example, Far with "10 nm" gives "Far (10 nm)".
            string suffix = (range == VisibilityRange.Unlimited || string.IsNullOrEmpty(measurement)) ? "" : " (" + measurement + ")";
            bool highlight = isSelected;
            menu.AddItem<VisibilityRange>(range.ToString() + suffix, RadioImage(isSelected), range, callback);
            // The selected range is also highlighted, not just shown with the radio image.
            if (highlight)
                menu.HighlightLastItem();
        }

        /// <summary>
        /// Lists four ranges, from Unlimited to Near, and marks the stored distance threshold.
        /// </summary>
        private static void SettingsMenu_SelectTrafficMapDistanceRange(Coordinate clickCoord, System.Drawing.Point clickpoint, object args)
        {
            VisibilityRange currentRange = CurrentState.Settings.TrafficMapDistanceThreshold;

            string[] measurements = TrafficReport.DistRangesDisplay;

            PopupMenu menu = new PopupMenu("Traffic Distance Visibility", Coordinate.Null, clickpoint, CurrentState.AppForm);

            _AddMenuRangeItem(menu, VisibilityRange.Unlimited, currentRange, measurements, SettingsMenu_SetTrafficMapDistanceRange, false);
            _AddMenuRangeItem(menu, VisibilityRange.Far, currentRange, measurements, SettingsMenu_SetTrafficMapDistanceRange, false);
            _AddMenuRangeItem(menu, VisibilityRange.Moderate, currentRange, measurements, SettingsMenu_SetTrafficMapDistanceRange, false);
            _AddMenuRangeItem(menu, VisibilityRange.Near, currentRange, measurements, SettingsMenu_SetTrafficMapDistanceRange, false);

            // Back from this menu returns to Traffic Alerts through the point-only overload.
            menu.Show(SettingsMenu_TrafficAlerts);
        }
        /// <summary>
        /// Saves the chosen range, then reopens Traffic Alerts 100 px to the left, clamped at 0.
        /// </summary>
        private static void SettingsMenu_SetTrafficMapDistanceRange(Coordinate clickCoord, System.Drawing.Point clickpoint, VisibilityRange range)
        {
            CurrentState.Settings.TrafficMapDistanceThreshold = range;
            CurrentState.Settings.Save();

            clickpoint.X -= 100;
            if (clickpoint.X < 0)
                clickpoint.X = 0;

            SettingsMenu_TrafficAlerts(clickpoint);
        }

        /// <summary>
        /// Main Traffic Alerts builder. Several items pass clickpoint as their tag so their
        /// handlers reopen this menu at the same place. backMenuMethod is the menu to go back to.
        /// </summary>
        public static void SettingsMenu_TrafficAlerts(System.Drawing.Point clickpoint, System.Action<System.Drawing.Point> backMenuMethod)
        {
            Settings settings = CurrentState.Settings;

            PopupMenu menu = new PopupMenu("Traffic Alerts", Coordinate.Null, clickpoint, CurrentState.AppForm);

            string forwardImg = menu.ForwardImgPath;
            // The enable item is highlighted when popups are off, drawing attention to the
            // disabled state.
            menu.AddItem<System.Drawing.Point>("Enable Traffic Alerts", CheckImage(CurrentState.Settings.TrafficAlertPopupsEnabled), clickpoint, SettingsMenu_ToggleTrafficAlertPopups);
            if (!CurrentState.Settings.TrafficAlertPopupsEnabled)
                menu.HighlightLastItem();
            menu.AddItem<System.Drawing.Point>("Filter Ghost Traffic", CheckImage(CurrentState.Settings.DetectGhostTraffic), clickpoint, SettingsMenu_DetectGhostTraffic);

            menu.AddItem<System.Drawing.Point>("Show Relative Altitudes", CheckImage(CurrentState.Settings.TrafficRelativeAltitudesShown), clickpoint, SettingsMenu_ToggleRelativeAltitude);

            // The summary combines the alert distance with an altitude label indexed by the
            // clearance range's integer value.
            string szClearance = "(" + CurrentState.Settings.TrafficAlertDistanceNM.ToString() + " nm, " + TrafficReport.AltRangesDisplay[(int)CurrentState.Settings.TrafficAlertClearanceRange] + ")";
            // The tag true is passed to the thresholds handler.
            menu.AddItem<bool>("Set Alert Thresholds...\n" + szClearance, "Settings", true, SettingsMenu_SelectTrafficThresholds);

            string szDistanceDisplay = TrafficReport.DistRangesDisplay[(int)CurrentState.Settings.TrafficMapDistanceThreshold];
            // Falls back to the enum name when the display table has an empty entry for this
            // range.
            string distance = !string.IsNullOrEmpty(szDistanceDisplay) ? szDistanceDisplay : CurrentState.Settings.TrafficMapDistanceThreshold.ToString();
            menu.AddItem("Distance Visibility (" + distance + ")", menu.ForwardImgPath, SettingsMenu_SelectTrafficMapDistanceRange);

            szDistanceDisplay = TrafficReport.AltRangesDisplay[(int)CurrentState.Settings.TrafficMapAltitudeThreshold];
            distance = !string.IsNullOrEmpty(szDistanceDisplay) ? szDistanceDisplay : CurrentState.Settings.TrafficMapAltitudeThreshold.ToString();
            // The tag is the Traffic Alerts builder itself, so the altitude-range menu receives it
            // as args and can use it as its back target.
            menu.AddItem<System.Action<Point>>("Vertical Clearance Visibility (" + distance + ")", menu.ForwardImgPath, SettingsMenu_TrafficAlerts, SettingsMenu_SelectTrafficMapAltitudeRange);

            menu.Show(backMenuMethod);
        }

        /// <summary>
        /// Casts args to Action&lt;Point&gt;, which is null if it is another type, and forwards
        /// with false as the last argument.
        /// </summary>
        public static void SettingsMenu_SelectTrafficMapAltitudeRange(Coordinate clickCoord, System.Drawing.Point clickpoint, object args)
        {
            SettingsMenu_SelectTrafficMapAltitudeRange(clickpoint, args as System.Action<System.Drawing.Point>, false);
        }
    }
}
