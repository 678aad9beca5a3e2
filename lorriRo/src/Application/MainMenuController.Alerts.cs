/*
 * Builds the popup-menu settings screens for traffic, terrain and obstruction, airspace and AHRS
 * alerts. Each menu item pairs a label and image with a tag and a handler; the tag's type picks
 * which overload of a handler runs, as with the int and VisibilityRange versions of the traffic
 * threshold setters. A chosen handler writes the value into CurrentState.Settings, calls Save, and
 * then reopens a parent menu. Static fields such as _lastTrafficThresholdLoc, _prevMenuLoc,
 * _sourceMenuForFilterObstructions, _prevClickPoint and _lastPoint_SetAirportZoneMode record where
 * a menu was opened, or which menu to return to. The method that builds a menu must therefore run
 * before its item handlers, which read those fields. The traffic map altitude threshold and the
 * traffic alert clearance range are kept ordered: each of their setters moves the other one when
 * needed, so the map threshold never compares above the clearance.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Drawing;
using System.Net.Sockets;
using System.Timers;

using lorriRo.Alerting;
using lorriRo.Database;
using lorriRo.Forms;
using lorriRo.Data;
using lorriRo.MapControls;
using lorriRo.Adsb.Messages;

namespace lorriRo.Application
{
    public partial class MainMenuController
    {
        #region TRAFFIC ALERTS

        /// <summary>
        /// Opens the vertical-clearance picker for either the radar instrument or the traffic map.
        /// isForRadar picks the title prefix, where the current value is read from and which setter
        /// the items call. Only the map setter navigates back; the radar setter writes the shared
        /// alert clearance instead of the map threshold.
        /// </summary>
        public static void SettingsMenu_SelectTrafficMapAltitudeRange(Point clickpoint, Action<Point> backMethod, bool isForRadar)
        {
            #region DECLARATIONS

            string theFlavor = isForRadar ? "Radar" : "Traffic";
            // The item handlers receive only a coordinate, a point and a range, so the map setter
            // reads this field to find the menu to return to.
            _SettingsMenu_SelectTrafficMapAltitudeRange_BackMethod = backMethod;
            // The current value decides which item gets the selected radio mark in
            // _AddMenuRangeItem.
            VisibilityRange curValue = (isForRadar 
                                        ? MapControls.TrafficRadar.Instance.AltitudeRange
                                        : CurrentState.Settings.TrafficMapAltitudeThreshold);

            string[] rangeDisplays = TrafficReport.AltRangesDisplay;
            Action<Coordinate, Point, VisibilityRange> menuDelegate = SettingsMenu_SetTrafficMapAltitudeRange;
            // For radar, a choice is routed to _SetTrafficClearanceThreshold(range), which changes
            // TrafficAlertClearanceRange and can lower the map threshold.
            if (isForRadar) menuDelegate = SettingsMenu_SetTrafficRadarAltitudeRange;

            PopupMenu menu = new PopupMenu(theFlavor + " Vertical Clearance Visblty", Coordinate.Null, clickpoint, CurrentState.AppForm);

            #endregion

            #region ADD MENU ITEMS

            // Items are listed from Unlimited down to Nearest; the alert clearance menu at
            // _SetTrafficClearanceThreshold lists them in the opposite order.
            _AddMenuRangeItem(menu, VisibilityRange.Unlimited, curValue, rangeDisplays, menuDelegate, isForRadar);
            _AddMenuRangeItem(menu, VisibilityRange.Far, curValue, rangeDisplays, menuDelegate, isForRadar);
            _AddMenuRangeItem(menu, VisibilityRange.Moderate, curValue, rangeDisplays, menuDelegate, isForRadar);
            _AddMenuRangeItem(menu, VisibilityRange.Near, curValue, rangeDisplays, menuDelegate, isForRadar);
            _AddMenuRangeItem(menu, VisibilityRange.Nearest, curValue, rangeDisplays, menuDelegate, isForRadar);

            menu.Show(_SettingsMenu_SelectTrafficMapAltitudeRange_BackMethod);

            #endregion
        }

        /// <summary>
        /// Radar handler: it stores the range as the shared alert clearance and does not reopen any
        /// menu.
        /// </summary>
        static void SettingsMenu_SetTrafficRadarAltitudeRange(
            Coordinate clickCoord, Point clickpoint, VisibilityRange range)
        {
            _SetTrafficClearanceThreshold(range);
        }

        /// <summary>
        /// Map handler: it stores the threshold, raises the alert clearance to match when the new
        /// threshold compares above it, saves, and then reopens the stored back menu.
        /// </summary>
        static void SettingsMenu_SetTrafficMapAltitudeRange(
            Coordinate clickCoord, Point clickpoint, VisibilityRange range)
        {
            CurrentState.Settings.TrafficMapAltitudeThreshold = range;

            //  1.) Clearance must be >= of map threshold
            if (range > CurrentState.Settings.TrafficAlertClearanceRange)
            {
                CurrentState.Settings.TrafficAlertClearanceRange = range;
            }

            CurrentState.Settings.Save();

            // The reopened menu is placed 100 pixels left of the click and clamped at the screen
            // edge, so X = 60 becomes -40 and then 0.
            clickpoint.X -= 100;
            if (clickpoint.X < 0) clickpoint.X = 0;

            // The field stays null when the picker was opened with a null backMethod; in that case
            // no menu is reopened.
            if (_SettingsMenu_SelectTrafficMapAltitudeRange_BackMethod != null)
            {
                _SettingsMenu_SelectTrafficMapAltitudeRange_BackMethod(clickpoint);
            }

            // The return value is ignored here, unlike in the clearance handler further down.
            TrafficRadarConfigForm.RefreshFormInstance();
        }

        /// <summary>
        /// Back target used by the sub-menus when allowBack is false; it reopens the thresholds
        /// menu without a back button.
        /// </summary>
        static void SettingsMenu_SelectTrafficThresholds_NoBack(Point clickpoint)
        {
            SettingsMenu_SelectTrafficThresholds(
                Coordinate.Null, clickpoint, false);
        }

        /// <summary>
        /// Back target used by the sub-menus when allowBack is true.
        /// </summary>
        static void SettingsMenu_SelectTrafficThresholds(Point clickpoint)
        {
            SettingsMenu_SelectTrafficThresholds(Coordinate.Null, clickpoint, true);
        }

        /// <summary>
        /// Saves clickpoint in _lastTrafficThresholdLoc. The sub-menu handlers receive their own
        /// click points, so they reopen this menu at the saved spot. allowBack is passed as each
        /// item's tag, which tells each sub-menu which back variant to use.
        /// </summary>
        public static void SettingsMenu_SelectTrafficThresholds(
            Coordinate clickCoord, Point clickpoint, bool allowBack)
        {
            _lastTrafficThresholdLoc = clickpoint;
            PopupMenu menu = new PopupMenu("Traffic Alert Thresholds",
                Coordinate.Null, clickpoint, CurrentState.AppForm);

            Settings settings = CurrentState.Settings;
            menu.AddItem("Max Distance (" + settings.TrafficAlertDistanceNM + " nm)",
                null, allowBack, _SetTrafficDistanceThreshold);

            // The enum is cast to int and used to index AltRangesDisplay, so every VisibilityRange
            // value must fall inside that array.
            menu.AddItem("Vert. Clearance (" + TrafficReport.AltRangesDisplay[(int)settings.TrafficAlertClearanceRange] + ")",
                null, allowBack, _SetTrafficClearanceThreshold);

            menu.AddItem("Help Me?", "Information",
                allowBack, _SetTrafficThresholdHelp);            

            // With allowBack the menu can go back to SettingsMenu_TrafficAlerts; without it, the
            // menu is shown with no back target.
            if (allowBack) menu.Show(SettingsMenu_TrafficAlerts);
            else menu.Show();
        }

        /// <summary>
        /// Shows the help text modally, then reopens the thresholds menu at its saved location with
        /// the same allowBack.
        /// </summary>
        static void _SetTrafficThresholdHelp(Coordinate coord, Point mouseLoc, bool allowBack)
        {
            #region EXPLANATION

            string explanation;
            explanation = "lorriRo permits you to set the alert threshold where traffic first triggers a 'Caution' alert (and becomes Yellow colored). Traffic that enters both thresholds will trigger an Alert (if alerts are enabled).\n\n";
            explanation += "The vertical Clearance Alert threshold is shared between both Radar instrument (if shown) and the Alert settings.  So if you configured your Radar instrument vertical Clearance visibility threshold to be 5000' then this will also serve as the Traffic Alert vertical Clearance threshold, and vice versa.\n\n";
            explanation += "Note that if the vertical Clearance Alert threshold exceeds the Traffic Clearance Visibility threshold, then this Visibility threshold will be adjusted upwards to match it and vice versa.  This is done so that you'll never have a Traffic Alert which is not then visible on the map view.\n\n";
            explanation += "The Warning/Danger thresholds are hard-coded, and can't be edited (Distance < 2 nm, and vertical clearance < 2500').  lorriRo only permits you to configure the 'Caution' thresholds which control when an alert first becomes active.";

            iMessageBox.ShowModal(null, explanation, "Traffic Alert Thresholds - Information", iMessageBox.Buttons.OK);

            #endregion

            SettingsMenu_SelectTrafficThresholds(Coordinate.Null, _lastTrafficThresholdLoc, allowBack);
        }

        /// <summary>
        /// Bool-tag overload: builds the distance picker. The allowBack it receives decides which
        /// thresholds-menu variant the picker goes back to.
        /// </summary>
        static void _SetTrafficDistanceThreshold(
            Coordinate coord, Point mouseLoc, bool allowBack)
        {
            PopupMenu menu = new PopupMenu("Distance Threshold - Traffic Alert", coord, mouseLoc, null);

            _AddTrafficDistanceOption(menu, 2);
            _AddTrafficDistanceOption(menu, 3);
            _AddTrafficDistanceOption(menu, 5);
            _AddTrafficDistanceOption(menu, 7);
            // If the stored distance is not one of these five values, no option shows as selected.
            _AddTrafficDistanceOption(menu, 10);

            if (allowBack) menu.Show(SettingsMenu_SelectTrafficThresholds);
            else menu.Show(SettingsMenu_SelectTrafficThresholds_NoBack);
        }

        /// <summary>
        /// The int tag makes a click run the int overload of _SetTrafficDistanceThreshold, not the
        /// bool overload that built this menu.
        /// </summary>
        static void _AddTrafficDistanceOption(PopupMenu menu, int distNM)
        {
            bool isSelected = (distNM == CurrentState.Settings.TrafficAlertDistanceNM);

            menu.AddItem(distNM.ToString() + " nm",
                menu.RadioImage(isSelected), distNM,
                _SetTrafficDistanceThreshold);
            if (isSelected) menu.HighlightLastItem();
        }

        /// <summary>
        /// Int-tag overload: it stores the distance and returns to the thresholds menu. The int tag
        /// cannot carry allowBack, so the back choice comes from InstConfigMode: back is allowed
        /// only outside instrument-config mode.
        /// </summary>
        static void _SetTrafficDistanceThreshold(
            Coordinate coord, Point mouseLoc, int distNM)
        {
            CurrentState.Settings.TrafficAlertDistanceNM = distNM;
            CurrentState.Settings.Save();

            bool isMain = !CurrentState.InstConfigMode;

            SettingsMenu_SelectTrafficThresholds(Coordinate.Null, _lastTrafficThresholdLoc, isMain);
        }

        /// <summary>
        /// Bool-tag overload: builds the clearance picker in the reverse order of the map picker,
        /// from Nearest to Unlimited.
        /// </summary>
        public static void _SetTrafficClearanceThreshold(
            Coordinate coord, Point mouseLoc, bool allowBack)
        {
            PopupMenu menu = new PopupMenu("Vertical Clearance - Traffic Alert", coord, mouseLoc, null);

            _AddTrafficClearanceOption(menu, VisibilityRange.Nearest);
            _AddTrafficClearanceOption(menu, VisibilityRange.Near);
            _AddTrafficClearanceOption(menu, VisibilityRange.Moderate);
            _AddTrafficClearanceOption(menu, VisibilityRange.Far);
            _AddTrafficClearanceOption(menu, VisibilityRange.Unlimited);

            if (allowBack) menu.Show(SettingsMenu_SelectTrafficThresholds);
            else menu.Show(SettingsMenu_SelectTrafficThresholds_NoBack);
        }

        /// <summary>
        /// The VisibilityRange tag sends a click to the VisibilityRange overload at the handler
        /// below. That overload is not the bool one that built the menu.
        /// </summary>
        static void _AddTrafficClearanceOption(PopupMenu menu, VisibilityRange clearanceRange)
        {
            bool isSelected = (clearanceRange == CurrentState.Settings.TrafficAlertClearanceRange);

            menu.AddItem(TrafficReport.AltRangesDisplay[(int)clearanceRange],
                menu.RadioImage(isSelected), clearanceRange,
                _SetTrafficClearanceThreshold);
            if (isSelected) menu.HighlightLastItem();
        }

        /// <summary>
        /// Stores the range through the shared setter, which refreshes the config form once. A
        /// second refresh is done here, and the thresholds menu is reopened only when that refresh
        /// returns false.
        /// </summary>
        static void _SetTrafficClearanceThreshold(
            Coordinate coord, Point mouseLoc, VisibilityRange clearanceRange)
        {
            _SetTrafficClearanceThreshold(clearanceRange);

            if (TrafficRadarConfigForm.RefreshFormInstance() == false)
            {
                bool isMain = !CurrentState.InstConfigMode;
                SettingsMenu_SelectTrafficThresholds(Coordinate.Null, _lastTrafficThresholdLoc, isMain);
            }
        }

        /// <summary>
        /// Shared clearance setter, called by both the radar picker and the thresholds menu. When
        /// the new range compares below the map threshold, the map threshold is lowered to equal
        /// it. For example, if the map is set to Far and Near compares lower, choosing Near for
        /// clearance also sets the map to Near.
        /// </summary>
        static void _SetTrafficClearanceThreshold(VisibilityRange range)
        {
            CurrentState.Settings.TrafficAlertClearanceRange = range;

            //  1.) Map Threshold must be <= of clearance
            if (range < CurrentState.Settings.TrafficMapAltitudeThreshold)
            {
                CurrentState.Settings.TrafficMapAltitudeThreshold = range;
            }

            CurrentState.Settings.Save();

            // Refreshes the radar config form so it shows the new pair of values.
            TrafficRadarConfigForm.RefreshFormInstance();
        }

        /// <summary>
        /// Stores the traffic alert baseline, saves, updates the alert store, and reopens the
        /// traffic alerts menu 100 pixels to the left, but only when the args come from the main
        /// menu.
        /// </summary>
        static void TrafficAlerts_SetBaselineMode(Coordinate clickCoord, 
            Point clickpoint, CollisionAlertArgs args)
        {
            CurrentState.Settings.TrafficAlertBaseline = args.Mode; 
            CurrentState.Settings.Save();

            AlertSettingsStore alertSettings = AlertSettingsStore.LoadBaseline(args.Mode);
            CurrentState.Settings.SetAlerts(CurrentState.Settings.Alerts);

            // Runs after Save and SetAlerts, so the alert store is rebuilt from the settings as
            // they now stand.
            Alert.UpdateAlertStore();

            if (args.IsMainMenu)
            {
                clickpoint.X -= 100;
                if (clickpoint.X < 0) clickpoint.X = 0;

                SettingsMenu_TrafficAlerts(clickpoint);
            }
        }

        #endregion

        #region COLLISION AND TERRAIN ALERTS

        /// <summary>
        /// Adapter that matches the menu-item handler signature; the coordinate and the tag are
        /// ignored.
        /// </summary>
        static void SettingsMenu_CollisionAlerts(
            Coordinate clickCoord, Point clickpoint, object tag)
        {
            SettingsMenu_CollisionAlerts(clickpoint);
        }

        /// <summary>
        /// The default back target is the Alerts and Warnings menu.
        /// </summary>
        public static void SettingsMenu_CollisionAlerts(Point clickpoint)
        {
            SettingsMenu_CollisionAlerts(clickpoint, SettingsMenu_AlertsAndWarnings);
        }

        /// <summary>
        /// Builds the Terrain Alerts menu and records clickpoint in _prevMenuLoc. That field is
        /// used to return here after a filter choice.
        /// </summary>
        public static void SettingsMenu_CollisionAlerts(Point clickpoint, Action<Point> backMenuMethod)
        {
            _prevMenuLoc = clickpoint;
            
            Settings settings = CurrentState.Settings;


            PopupMenu menu = new PopupMenu("Terrain Alerts", Coordinate.Null, clickpoint, CurrentState.AppForm);
            string imgFwd = menu.ForwardImgPath;


            // clickpoint is passed as the tag, so the toggle handlers get the point of this menu.
            menu.AddItem("Show Terrain Shading", CheckImage(CurrentState.Settings.ShadeTerrainOnMap),
                clickpoint, SettingsMenu_ToggleTerrainShading);
            // Terrain shading is always highlighted; the two alert toggles below are highlighted
            // only while they are turned off.
            menu.HighlightLastItem();

            menu.AddItem("Enable Terrain Alerts", CheckImage(CurrentState.Settings.CollisionAlertPopupsEnabled),
                clickpoint, SettingsMenu_ToggleCollisionAlertPopups);
            if (!CurrentState.Settings.CollisionAlertPopupsEnabled) menu.HighlightLastItem();

            menu.AddItem("Enable Obstruction Alerts", CheckImage(CurrentState.Settings.ObstructionAlertPopupsEnabled),
                clickpoint, SettingsMenu_ToggleObstructionAlertPopups);
            if (!CurrentState.Settings.ObstructionAlertPopupsEnabled) menu.HighlightLastItem();

            menu.AddItem("Map Highlights", "Terrain Highlights", SettingsMenu_ElevationHighlights);
            
            menu.AddItem("Reduce Alerting When Approaching", imgFwd, CollisionAlerts_SetAirportZoneMode);
            menu.AddItem("Alert Thresholds (" + CurrentState.Settings.Alerts.Baseline.ToString() + ")", imgFwd, SettingsMenu_SelectCollisionThresholds);
            // The tag clickpoint becomes prevClickPoint in SettingsMenu_ToggleObstructions. The
            // icon-size handler later reopens this menu at that point.
            menu.AddItem("Obstruction Size (" + CurrentState.Settings.ObstructionIconSize.ToString() + ")",
                null, clickpoint, SettingsMenu_ToggleObstructions);
            // Passes this method as the return target, so a filter choice reopens the Terrain
            // Alerts menu at _prevMenuLoc.
            AddFilterObstructionsOption(menu, SettingsMenu_CollisionAlerts, _prevMenuLoc);

            menu.Show(backMenuMethod);
        }

        /// <summary>
        /// Records the return method and location that SettingsMenu_FilterObstructions and
        /// SettingsMenu_SetObstructionFilter read later. The label shows the current filter, for
        /// example 200 gives " (200'+)"; a value of zero or less gives no suffix and an unchecked
        /// box.
        /// </summary>
        public static void AddFilterObstructionsOption(PopupMenu menu, Action<Point> prevMenuMethod, Point prevMenuLoc)
        {
            _prevMenuLoc = prevMenuLoc;
            _sourceMenuForFilterObstructions = prevMenuMethod;

            int filterObstructionsFeet = CurrentState.Settings.FilterObstructions;
            string priorFilter = filterObstructionsFeet > 0 ? " (" + filterObstructionsFeet.ToString() + "'+)" : "";

            menu.AddItem("Filter Obstructions" + priorFilter, menu.CheckImage(filterObstructionsFeet > 0), SettingsMenu_FilterObstructions);
        }

        /// <summary>
        /// Filter picker: the first item has tag 0 and shows all obstructions, followed by fixed
        /// AGL cutoffs from 50 to 500 feet.
        /// </summary>
        static void SettingsMenu_FilterObstructions(Coordinate clickCoord, Point clickpoint, object tag)
        {
            Settings settings = CurrentState.Settings;

            PopupMenu menu = new PopupMenu("Hide Shorter Obstructions (AGL)", 
                Coordinate.Null, clickpoint, CurrentState.AppForm);

            // Any value of zero or less counts as no filtering, so a negative stored value also
            // selects Show ALL.
            bool isNoFiltering = (settings.FilterObstructions <= 0);
            menu.AddItem("Show ALL Obstructions",
                menu.RadioImage(isNoFiltering),
                0,
                SettingsMenu_SetObstructionFilter);
            if (isNoFiltering) menu.HighlightLastItem();

            _AddObstructionFilters(menu, 50, 100, 200, 300, 400, 500);

            menu.Show(_sourceMenuForFilterObstructions);
        }

        /// <summary>
        /// Each cutoff becomes a radio item with an int tag. A stored value missing from the list,
        /// such as 150, leaves every cutoff unselected.
        /// </summary>
        static void _AddObstructionFilters(PopupMenu menu, params int[] aglFtList)
        {
            foreach (int ftAGL in aglFtList)
            {
                var curValue = CurrentState.Settings.FilterObstructions;
                bool isSelected = (curValue == ftAGL);

                menu.AddItem("Show Only " + ftAGL.ToString() + "'+",
                    menu.RadioImage(isSelected), ftAGL, SettingsMenu_SetObstructionFilter);
                if (isSelected) menu.HighlightLastItem();
            }
        }

        static void SettingsMenu_SetObstructionFilter(
            Coordinate clickCoord, Point clickpoint, int aglFeet)
        {
            #region ADVISE ON TIME/DISTANCE OVERRIDE FOR NEARBY OBSTACLES

            // The notice appears only when going from no filtering to some filtering. Going from
            // 100 to 200, or turning the filter off, shows nothing.
            if ((CurrentState.Settings.FilterObstructions <= 0) && (aglFeet > 0))
            {
                string explanation;
                explanation = "This filtering feature enables you to declutter your map view from seeing too many smaller obstructions. However, when you are in motion, this filter will be ignored for any obstructions that are within 1200' vertical clearance, or 5 minutes of travel time from your ownship (for safety reasons).";
                iMessageBox.ShowModal(null, explanation, "Filter - Ignored for Local Obstructions", iMessageBox.Buttons.OK);
            }

            #endregion

            CurrentState.Settings.FilterObstructions = aglFeet;
            CurrentState.Settings.Save();

            // Marks the layer's query as dirty so it runs again with the new cutoff; this is
            // skipped when no layer instance exists yet.
            if (Obstruction.Layer.Instance != null)
            {
                Obstruction.Layer.Instance.IsQueryDirty = true;
            }

            if (EFIS.Instance.IsActive) EFIS.Instance.RebuildContent();

            // Returns to the menu and location recorded by AddFilterObstructionsOption.
            _sourceMenuForFilterObstructions(_prevMenuLoc);
        }

        /// <summary>
        /// Icon-size picker. prevClickPoint is kept in _prevClickPoint so the size handler can
        /// reopen the Terrain Alerts menu where it was opened.
        /// </summary>
        static void SettingsMenu_ToggleObstructions(
            Coordinate clickCoord, Point clickpoint, Point prevClickPoint)
        {
            _prevClickPoint = prevClickPoint;

            PopupMenu menu = new PopupMenu("Select Obstruction Icon Size", 
                Coordinate.Null, clickpoint, CurrentState.AppForm);

            Obstruction.IconSize curSize = CurrentState.Settings.ObstructionIconSize;

            menu.AddItem("Medium", menu.RadioImage(curSize == Obstruction.IconSize.Medium),
                Obstruction.IconSize.Medium, _SetObstructionIconSize);
            menu.AddItem("Large", menu.RadioImage(curSize == Obstruction.IconSize.Large),
                Obstruction.IconSize.Large, _SetObstructionIconSize);
            menu.AddItem("Huge", menu.RadioImage(curSize == Obstruction.IconSize.Huge),
                Obstruction.IconSize.Huge, _SetObstructionIconSize);

            menu.Show(SettingsMenu_CollisionAlerts);
        }

        static void _SetObstructionIconSize(Coordinate clickCoord, 
            Point clickpoint, Obstruction.IconSize iconSize)
        {
            CurrentState.Settings.ObstructionIconSize = iconSize;
            CurrentState.Settings.Save();

            // Reopens the terrain menu at the point stored by SettingsMenu_ToggleObstructions
            // rather than at this sub-menu's click.
            SettingsMenu_CollisionAlerts(_prevClickPoint);
        }

        /// <summary>
        /// Baseline picker. The lambda captures the active baseline once, when the menu is built,
        /// to mark the current choice. Every item is tagged as coming from the main menu, so a
        /// choice always reopens the terrain menu.
        /// </summary>
        static void SettingsMenu_SelectCollisionThresholds(
            Coordinate clickCoord, Point clickpoint, object args)
        {
            BaselineMode activeBaseline = CurrentState.Settings.Alerts.Baseline;
            Func<BaselineMode, string> radioImageUsing = (baseline) =>
            {
                return RadioImage(baseline == activeBaseline);
            };

            bool mainMenu = true;

            PopupMenu menu = new PopupMenu("Terrain Alerts", Coordinate.Null,
                clickpoint, CurrentState.AppForm);
            menu.AddItem("Relaxed (Less Alerts)",
                radioImageUsing(BaselineMode.Relaxed),                
                new CollisionAlertArgs(BaselineMode.Relaxed, mainMenu),
                CollisionAlerts_SetBaselineMode);
            menu.AddItem("Moderate (Default)",
                radioImageUsing(BaselineMode.Moderate),
                new CollisionAlertArgs(BaselineMode.Moderate, mainMenu),
                CollisionAlerts_SetBaselineMode);
            menu.AddItem("Strict (More Alerts)",
                radioImageUsing(BaselineMode.Strict),
                new CollisionAlertArgs(BaselineMode.Strict, mainMenu),
                CollisionAlerts_SetBaselineMode);

            menu.Show(SettingsMenu_CollisionAlerts);
        }

        /// <summary>
        /// Back-target adapter: it ignores its argument and reopens the airport-zone menu at the
        /// point recorded by CollisionAlerts_SetAirportZoneMode.
        /// </summary>
        public static void SettingsMenu_SetAirportZoneMode(Point clickpoint)
        {
            CollisionAlerts_SetAirportZoneMode(Coordinate.Null, _lastPoint_SetAirportZoneMode, null);
        }

        /// <summary>
        /// Records clickpoint so that the toggle and radio handlers can reopen this menu at the
        /// same place.
        /// </summary>
        public static void CollisionAlerts_SetAirportZoneMode(
            Coordinate clickCoord, Point clickpoint, object args)
        {
            _lastPoint_SetAirportZoneMode = clickpoint;

            PopupMenu menu = new PopupMenu("Reduce Alerting When Approaching", Coordinate.Null, clickpoint, CurrentState.AppForm);

            // The false/true tags go to ConsiderAnyAirportForAirportZone and become the new
            // setting directly.
            menu.AddItem("Planned Airports Only", RadioImage(!CurrentState.Settings.ConsiderAnyAirportForAirportZone),
                false, ConsiderAnyAirportForAirportZone);
            menu.AddItem("Any Airport (default)", RadioImage(CurrentState.Settings.ConsiderAnyAirportForAirportZone),
                true, ConsiderAnyAirportForAirportZone);

            menu.AddItem("Enable Airport Zone Alert", menu.CheckImage(CurrentState.Settings.EnableAirportZoneAlert),
                ToggleAirportZoneAlert);
            menu.HighlightLastItem();

            menu.Show(SettingsMenu_CollisionAlerts);
        }

        /// <summary>
        /// Explains the airport-zone alert in a Yes/No dialog and stores the answer. The dialog
        /// title shows the current state, and the highlighted button is chosen from it.
        /// </summary>
        public static void ToggleAirportZoneAlert(
            Coordinate clickCoord, Point clickpoint, object tag)
        {
            #region BUILD THE TEXT

            string curSettingDisplay = CurrentState.Settings.EnableAirportZoneAlert ? "ENABLED" : "DISABLED";
            string explanation;
            explanation = "When you are in flight, but near to an airport and at low altitude, lorriRo disables most alerts, so as to not distract you during take off and landing.  During these critical phases of flight, you must rely upon other means for your situational awareness, as lorriRo warnings are disabled.\n\n";
            explanation += "If you Enable the 'Airport Zone Alert', then as you are nearing an airport, this alert will sound and show up to notify you that Alerting has been disabled, to let you know you are on your own.  If you Disable this Alert, then you will only see the status message showing 'Alerting OFF' for 7 seconds.  So if you don't want to be bothered by this alert when making your approach, then 'Disable' this alert here by unchecking the box.\n\n";
            explanation = explanation + "Note also that when Alerting is Disabled when you are near to an airport, you will also see a blue circle around your ownship icon on the map.  This is your other indicator to look for, in case you miss the status message.";

            #endregion

            iMessageBox.HighlightButtonIndex = CurrentState.Settings.EnableAirportZoneAlert ? 2 : 1;

            iDialogResult response = iMessageBox.ShowModal(null,
                explanation, "Airport Zone Alert - " + curSettingDisplay, iMessageBox.Buttons.YesNo,
                "Enable Alert", "Disable Alert");

            // Any result other than Yes, including closing the dialog, turns the alert off.
            CurrentState.Settings.EnableAirportZoneAlert = (response == iDialogResult.Yes);
            CurrentState.Settings.Save();

            // Runs after Save, so the application rebinds to the values just saved.
            CurrentState.App.BindSettings();

            // The back method reopens the airport-zone menu at the point recorded by
            // CollisionAlerts_SetAirportZoneMode.
            var backMethod = SettingsMenu_SetAirportZoneMode;
            if (backMethod != null)
            {
                clickpoint.X -= 100;
                if (clickpoint.X < 0) clickpoint.X = 0;

                backMethod(clickpoint);
            }
        }

        /// <summary>
        /// Stores the bool tag from the radio item, saves, rebinds, and reopens the airport-zone
        /// menu.
        /// </summary>
        public static void ConsiderAnyAirportForAirportZone(
            Coordinate clickCoord, Point clickpoint, bool args)
        {
            CurrentState.Settings.ConsiderAnyAirportForAirportZone = args;
            CurrentState.Settings.Save();

            CurrentState.App.BindSettings();

            var backMethod = SettingsMenu_SetAirportZoneMode;
            if (backMethod != null)
            {
                clickpoint.X -= 100;
                if (clickpoint.X < 0) clickpoint.X = 0;

                backMethod(clickpoint);
            }
        }

        /// <summary>
        /// Stores the collision baseline and installs the preset alert settings loaded for that
        /// mode. It then updates the alert store, after SetAlerts so the store sees the new preset.
        /// When the args come from the main menu, it reopens the terrain menu 100 pixels to the
        /// left.
        /// </summary>
        static void CollisionAlerts_SetBaselineMode(
            Coordinate clickCoord, Point clickpoint, CollisionAlertArgs args)
        {
            CurrentState.Settings.CollisionAlertBaseline = args.Mode;
            CurrentState.Settings.Save();

            AlertSettingsStore alertSettings = AlertSettingsStore.LoadBaseline(args.Mode);
            CurrentState.Settings.SetAlerts(alertSettings);

            Alert.UpdateAlertStore();

            if (args.IsMainMenu)
            {
                clickpoint.X -= 100;
                if (clickpoint.X < 0) clickpoint.X = 0;

                SettingsMenu_CollisionAlerts(clickpoint);
            }
        }
        #endregion

        #region AIRSPACE ALERTS

        /// <summary>
        /// Adapter that matches the menu-item handler signature; the coordinate and the tag are
        /// ignored.
        /// </summary>
        static void SettingsMenu_AirspaceAlerts(
            Coordinate clickCoord, Point clickpoint, object tag)
        {
            SettingsMenu_AirspaceAlerts(clickpoint);
        }

        public static void SettingsMenu_AirspaceAlerts(Point clickpoint)
        {
            SettingsMenu_AirspaceAlerts(clickpoint, SettingsMenu_AlertsAndWarnings);
        }

        /// <summary>
        /// Builds the Airspace Alerts menu. The alert distance is shown in minutes or in nautical
        /// miles, depending on UseTimeForAirspaceDistanceAlert.
        /// </summary>
        public static void SettingsMenu_AirspaceAlerts(Point clickpoint, Action<Point> backMenuMethod)
        {
            Settings settings = CurrentState.Settings;

            PopupMenu menu = new PopupMenu("Airspace Alerts", Coordinate.Null, clickpoint, CurrentState.AppForm);
            string imgFwd = menu.ForwardImgPath;


            string altBufferSettingDisplay;
            string alertDistanceSettingDisplay;

            if (CurrentState.Settings.UseTimeForAirspaceDistanceAlert)
            {
                // Whole minutes are shown, with the fraction dropped, so 7.9 minutes is shown as
                // "7 min".
                alertDistanceSettingDisplay = ((int)(CurrentState.Settings.AirspaceAlertDistanceTime.TotalMinutes)).ToString() + " min";
            }
            else
            {
                alertDistanceSettingDisplay = CurrentState.Settings.AirspaceAlertDistanceNauticalMiles.ToString() + " nm";  
            }

            altBufferSettingDisplay = " (" + CurrentState.Settings.AirspaceAlertAltititudeBufferFeet.ToString() + " ft)";

            // A non-null back method counts as the main menu. That flag is passed as the tag to
            // each sub-menu.
            bool isMain = (backMenuMethod != null);

            menu.AddItem("Alert Modes",  imgFwd, isMain, AirspaceAlerts_Types);
            menu.AddItem("Altitude Buffer" + altBufferSettingDisplay, imgFwd, isMain, AirspaceAlerts_AltitudeBuffer);
            menu.AddItem("Alert Distance (" + alertDistanceSettingDisplay + ")", imgFwd, isMain, AirspaceAlerts_Distance);

            menu.AddItem("SUA Display Modes", 
                menu.ForwardImgPath, SettingsMenu_SUAOptions_Alerting);

            menu.Show(backMenuMethod);
        }
#endregion

        #region AHRS ALERTS

        /// <summary>
        /// All four AHRS overloads pass the click point through with the Alerts and Warnings menu
        /// as the back target; the coordinate, tag and isMainMenu arguments are not used.
        /// </summary>
        public static void SettingsMenu_AHRSAlerts(
            Coordinate clickCoord, Point clickpoint, object tag)
        {
            SettingsMenu_AHRSAlerts(clickpoint, SettingsMenu_AlertsAndWarnings);
        }

        static void SettingsMenu_AHRSAlerts(Coordinate clickCoord, Point clickpoint, bool isMainMenu)
        {
            SettingsMenu_AHRSAlerts(clickpoint, SettingsMenu_AlertsAndWarnings);
        }

        public static void SettingsMenu_AHRSAlerts(Point clickpoint)
        {
            SettingsMenu_AHRSAlerts(clickpoint, SettingsMenu_AlertsAndWarnings);
        }

        public static void SettingsMenu_AHRSAlerts(Point clickpoint, bool isMainMenu)
        {
            SettingsMenu_AHRSAlerts(clickpoint, SettingsMenu_AlertsAndWarnings);
        }

        #endregion
    }
}
