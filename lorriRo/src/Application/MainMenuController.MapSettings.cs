#region Using

#if WIN32
#else
using System.Drawing;
#endif

#if __OPENGL__
#endif

using lorriRo.MapLayers;
using static lorriRo.MapLayers.AirplaneLayer;

using static lorriRo.CurrentState;
using System;

#if __IOS__
using System.Media;
using System.Drawing.Imaging;
#elif __OPENGL__
#elif __MAC__
using System.Drawing.Imaging;
using System.Media;
#endif

#endregion

namespace lorriRo.Application
{
  public partial class MainMenuController
  {
    #region SettingsMenu

    static void SettingsMenu_SetCourseLine(Coordinate geoPoint, Point point, object tag)
    {
      var compassSetting = CurrentState.Settings.CompassSetting;
      string ete = "";
      if (compassSetting == Settings.CompassSettingENUM.CourseLine)
      {
        if (CurrentState.Settings.CourseLineEteLength <= 0)
          ete = " (Constant)";
        else if (CurrentState.Settings.CourseLineEteLength < 1000)
          ete = " (" + CurrentState.Settings.CourseLineEteLength.ToString() + " min)";
        else
          ete = " (" + (CurrentState.Settings.CourseLineEteLength - 1000).ToString() + " nm)";
      }

      var menu = new PopupMenu("Course/Compass", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);

      menu.AddItem("None", RadioImage(compassSetting == Settings.CompassSettingENUM.None), "hidecourseline", SettingsMenu_SetValue);

      menu.AddItem("Course Line" + ete, RadioImage(compassSetting == Settings.CompassSettingENUM.CourseLine), SettingsMenu_SelectCourseLine);

      menu.AddItem("Compass Rose", RadioImage(compassSetting == Settings.CompassSettingENUM.CompassRose), "showcompassrose", SettingsMenu_SetValue);

      menu.Show(SettingsMenu_MapSettings);
    }

    static void SettingsMenu_SUAOptions_MapSettings(Coordinate coord, Point point, object tag)
    {
      SettingsMenu_SUAOptions(point, SettingsMenu_MapSettings);
    }

    static void SettingsMenu_SUAOptions_Alerting(Coordinate coord, Point point, object tag)
    {
      SettingsMenu_SUAOptions(point, SettingsMenu_AlertsAndWarnings);
    }

    static void SettingsMenu_SUAOptions(Point point)
    {
      SettingsMenu_SUAOptions(s_SUAOptions_MouseLoc, s_SUAOptions_BackMenuMethod);
    }
    
    static void SettingsMenu_SUAOptions(Point point, Action<Point> backMenu)
    {
      s_SUAOptions_BackMenuMethod = backMenu;
      s_SUAOptions_MouseLoc = point;

      var menu = new PopupMenu("Special Use Airspace Options", Coordinate.Null, point, CurrentState.AppForm);

      menu.AddItem("Warning (" + GetSuaSettingText(CurrentState.Settings.SUA_Warning) + ")", menu.ForwardImgPath, "Warning", SUAOptionSelect);
      menu.AddItem("MOA (" + GetSuaSettingText(CurrentState.Settings.SUA_MOA) + ")", menu.ForwardImgPath, "MOA", SUAOptionSelect);
      menu.AddItem("Alert (" + GetSuaSettingText(CurrentState.Settings.SUA_Alert) + ")", menu.ForwardImgPath, "Alert", SUAOptionSelect);
      menu.AddItem("Restricted (" + GetSuaSettingText(CurrentState.Settings.SUA_Restricted) + ")", menu.ForwardImgPath, "Restricted", SUAOptionSelect);
      menu.AddItem("Prohibited (" + GetSuaSettingText(CurrentState.Settings.SUA_Prohibited) + ")", menu.ForwardImgPath, "Prohibited", SUAOptionSelect);
      menu.AddItem("TFR (" + GetSuaSettingText(CurrentState.Settings.SUA_TFR) + ")", menu.ForwardImgPath, "TFR", SUAOptionSelect);
      menu.AddItem("Stadium TFR (" + GetSuaSettingText(CurrentState.Settings.SUA_TFRStadium) + ")", menu.ForwardImgPath, "TFRStadium", SUAOptionSelect);

      if(CurrentState.Settings.SUA_LowAltThreshold._Feet == 0)
      {
        menu.AddItem(
          "Hide High Altitude SUAs",
          menu.CheckImage(false),
          _ToggleHighAltitudeSuas);
      }
      else
      {
        menu.AddItem(
          "Hide SUAs above " + CurrentState.Settings.SUA_LowAltThreshold.Feet.ToString() + "'",
          menu.CheckImage(true),
          _ToggleHighAltitudeSuas);
      }
      int curOpacity = CurrentState.AviationMap._map.TransOverlay.Opacity;
      menu.AddItem(
          "Set Airspace Opacity (" + curOpacity.ToString() + "%)",
          null,
          _ShowAirspaceOpacityForm);

      menu.Show(backMenu);
    }

    static void _ShowAirspaceOpacityForm(Coordinate coord, Point mouseLoc, object tag)
    {
      CurrentState.App.SetNextWeatherUpdateTime(3);
      UI.Instance.ShowOpacityForm(CurrentState.AviationMap._map.TransOverlay);
    }

    static void _ToggleHighAltitudeSuas(Coordinate coord, Point mouseLoc, object tag)
    {
      var menu = new PopupMenu("Select SUA Min Altitude To Show", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);

      var curAlt = CurrentState.Settings.SUA_LowAltThreshold;
      menu.AddItem("Show All (No Filtering)", RadioImage(curAlt._Feet == 0), 0, SetSUAMinAltitude);
      menu.AddItem("Hide SUAs above 18000'", RadioImage(curAlt._Feet == 18000), 18000, SetSUAMinAltitude);
      menu.AddItem("Hide SUAs above 14000'", RadioImage(curAlt._Feet == 14000), 14000, SetSUAMinAltitude);
      menu.AddItem("Hide SUAs above 12000'", RadioImage(curAlt._Feet == 12000), 12000, SetSUAMinAltitude);
      menu.AddItem("Hide SUAs above 10000'", RadioImage(curAlt._Feet == 10000), 10000, SetSUAMinAltitude);
      menu.AddItem("Hide SUAs above 8000'", RadioImage(curAlt._Feet == 8000), 8000, SetSUAMinAltitude);
      menu.AddItem("Hide SUAs above 6000'", RadioImage(curAlt._Feet == 6000), 6000, SetSUAMinAltitude);
      menu.Show(SettingsMenu_SUAOptions);
    }

    static void SetSUAMinAltitude(Coordinate coord, Point point, int altThreshold)
    {
      CurrentState.Settings.SUA_LowAltThreshold._Feet = altThreshold;
      CurrentState.Settings.Save();
      MET.Suas.IsMetShapeListDirty = true;
      MET.Suas.IsAdsbMetShapeListDirty = true;
      if (Settings.SUA_LowAltThresholdChanged != null)
      {
        Settings.SUA_LowAltThresholdChanged();
      }
      SettingsMenu_SUAOptions(s_SUAOptions_MouseLoc);
    }

    static string GetSuaSettingText(Settings.SuaHighlightType setting)
    {
      switch (setting)
      {
        case Settings.SuaHighlightType.Hidden:
          return "Hidden";
        case Settings.SuaHighlightType.Outlined:
          return "Outlined";
        case Settings.SuaHighlightType.OutlinedTransparent:
          return "Outlined - Faded";
        case Settings.SuaHighlightType.Shaded:
          return "Shaded";
        case Settings.SuaHighlightType.ShadedOutlined:
          return "Shaded/Outlined";
      }
      return null;
    }

    static void SUAOptionSelect(Coordinate coord, Point point, object tag)
    {
      string selectedType = tag.ToString();
      var sortsOfSelectedType = Settings.SuaHighlightType.Hidden;
      switch(tag.ToString())
      {
        case "MOA":
          sortsOfSelectedType = CurrentState.Settings.SUA_MOA;
          break;
        case "Prohibited":
          sortsOfSelectedType = CurrentState.Settings.SUA_Prohibited;
          break;
        case "Restricted":
          sortsOfSelectedType = CurrentState.Settings.SUA_Restricted;
          break;
        case "Warning":
          sortsOfSelectedType = CurrentState.Settings.SUA_Warning;
          break;
        case "Alert":
          sortsOfSelectedType = CurrentState.Settings.SUA_Alert;
          break;
        case "TFR":
          sortsOfSelectedType = CurrentState.Settings.SUA_TFR;
          break;
        case "TFRStadium":
          sortsOfSelectedType = CurrentState.Settings.SUA_TFRStadium;
          break;
        default:
          throw new Exception("Invalid SUA type");
      }

      var menu = new PopupMenu(selectedType + " Options", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);
      menu.AddItem("Hidden", RadioImage(sortsOfSelectedType == Settings.SuaHighlightType.Hidden), "SUAOPT_" + selectedType + "_Hidden", SUAOptionSelected);
      menu.AddItem("Shaded", RadioImage(sortsOfSelectedType == Settings.SuaHighlightType.Shaded), "SUAOPT_" + selectedType + "_Shaded", SUAOptionSelected);
      menu.AddItem("Outlined", RadioImage(sortsOfSelectedType == Settings.SuaHighlightType.Outlined), "SUAOPT_" + selectedType + "_Outlined", SUAOptionSelected);
      menu.AddItem("Outlined - Faded", RadioImage(sortsOfSelectedType == Settings.SuaHighlightType.OutlinedTransparent), "SUAOPT_" + selectedType + "_OutlinedTransparent", SUAOptionSelected);
      menu.AddItem("Shaded and Outlined", RadioImage(sortsOfSelectedType == Settings.SuaHighlightType.ShadedOutlined), "SUAOPT_" + selectedType + "_ShadedOutlined", SUAOptionSelected);

      menu.Show(SettingsMenu_SUAOptions);
    }

    static void SUAOptionSelected(Coordinate coord, Point point, object tag)
    {
      string[] values = tag.ToString().Split("_".ToCharArray());
      string selectedType = values[1];
      string selectedHighlight = values[2];
      var highlightStyle = Settings.SuaHighlightType.Hidden;
      switch (selectedHighlight)
      {
        case "Hidden":
          highlightStyle = Settings.SuaHighlightType.Hidden;
          break;
        case "Shaded":
          highlightStyle = Settings.SuaHighlightType.Shaded;
          break;
        case "Outlined":
          highlightStyle = Settings.SuaHighlightType.Outlined;
          break;
        case "OutlinedTransparent":
          highlightStyle = Settings.SuaHighlightType.OutlinedTransparent;
          break;
        case "ShadedOutlined":
          highlightStyle = Settings.SuaHighlightType.ShadedOutlined;
          break;
        default:
          Log.CodingError("SUAOptionSelected() invalid string: {0}", selectedHighlight);
          break;
      }

      switch (selectedType)
      {
        case "MOA":
          CurrentState.Settings.SUA_MOA = highlightStyle;
          break;
        case "Prohibited":
          CurrentState.Settings.SUA_Prohibited = highlightStyle;
          break;
        case "Warning":
          CurrentState.Settings.SUA_Warning = highlightStyle;
          break;
        case "Restricted":
          CurrentState.Settings.SUA_Restricted = highlightStyle;
          break;
        case "Alert":
          CurrentState.Settings.SUA_Alert = highlightStyle;
          break;
        case "TFR":
          CurrentState.Settings.SUA_TFR = highlightStyle;
          break;
        case "TFRStadium":
          CurrentState.Settings.SUA_TFRStadium = highlightStyle;
          break;
        default:
          throw new Exception("Invalid SUA type");
      }

      CurrentState.Settings.Save();
      CurrentState.App.BindSettings();
      point.X -= 100;
      if (point.X < 0) point.X = 0;
      SettingsMenu_SUAOptions(s_SUAOptions_MouseLoc);
    }

    static void SettingsMenu_SetBlinkingSuas(Coordinate coord, Point point, object tag)
    {
      var menu = new PopupMenu("Blink Restrictive Airspaces", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);

      menu.AddItem("Enabled", RadioImage(CurrentState.Settings.BlinkingSUAs), "blinkingsuason", SettingsMenu_SetValue);

      menu.AddItem("Disabled", RadioImage(!CurrentState.Settings.BlinkingSUAs), "blinkingsuasoff", SettingsMenu_SetValue);

      menu.Show();
    }


    static void SettingsMenu_SelectDistanceCircles(Coordinate geoPoint, Point point, object tag)
    {
      SettingsMenu_SelectDistanceCircles(point);
    }

    static void SettingsMenu_SelectDistanceCircles(Point point)
    {
      var menu = new PopupMenu("Distance/Glide Rings", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);
      Settings.DistanceRingsENUM distanceRings = CurrentState.Settings.DistanceRings;

      menu.AddItem("Hidden", RadioImage(distanceRings == Settings.DistanceRingsENUM.None), "hiderings", SettingsMenu_SetValue);

      menu.AddItem("Dynamic", RadioImage(distanceRings == Settings.DistanceRingsENUM.DynamicRing), "dynamicrings", SettingsMenu_SetValue);

      menu.AddItem("Fixed", RadioImage(distanceRings == Settings.DistanceRingsENUM.FixedRings), "fixedrings", SettingsMenu_SetValue);

      menu.AddItem("Show ETE on Dynamic Ring", CheckImage(CurrentState.Settings.ShowTimeOnDistanceRings), point, SettingsMenu_ShowTimeOnDynamicDistanceRing);
      menu.HighlightLastItem();

      menu.AddItem("Configure Glide Rings", null, SettingsMenu_ConfigureGlideRings);
      menu.HighlightLastItem();

      menu.Show(SettingsMenu_MapSettings);
    }

    static void SettingsMenu_ShowTimeOnDynamicDistanceRing(Coordinate clickCoord, Point clickpoint, Point prevClickpoint)
    {
      CurrentState.Settings.ShowTimeOnDistanceRings = !CurrentState.Settings.ShowTimeOnDistanceRings;
      CurrentState.Settings.Save();
      CurrentState.App.BindSettings();
      CurrentState.AviationMap.SetMapChanged("ShowTimeonDynDistRing");
      SettingsMenu_MapSettings(prevClickpoint);
    }

    static void SettingsMenu_ConfigureGlideRings(Coordinate clickCoord, Point clickpoint, object tag)
    {
      _ConfigureGlideRings(clickpoint);
    }

    static void _ConfigureGlideRings(Point cp)
    {
      ConfigureGlideRings(cp, true);
    }
    
    public static void ConfigureGlideRings(Point cp, bool showBack)
    {
      var menu = new PopupMenu("Configure Glide Rings", Coordinate.Null, cp, CurrentState.AppForm);

      void addOption(string caption, string image = null, bool highlight = true, Action<Point, bool> onClick=null)
      {
        menu.SuppressIrrelevantForms = false;
        menu.AddItem(caption, image, /*tag:*/null, (c, cp,_) => onClick?.Invoke(cp, showBack));
        if(highlight) menu.HighlightLastItem();
      }
      addOption($"Throb Ring Display", menu.CheckImage(AirplaneLayer.GlideRange.IsThrobbingEnabled), true,(clickpoint,reshow)=>
        AirplaneLayer.GlideRange.IsThrobbingEnabled=!AirplaneLayer.GlideRange.IsThrobbingEnabled);

      addOption($"Show Thick Lines", menu.CheckImage(AirplaneLayer.GlideRange.UseThickLines), true, (clickpoint,reshow)=>
        AirplaneLayer.GlideRange.UseThickLines=!AirplaneLayer.GlideRange.UseThickLines);

      var showDangerRing = AirplaneLayer.GlideRange.DefaultShowDangerRing;
      var ringVisibility = showDangerRing is null? "\nDuring Emergency/Gliding": showDangerRing == true? " ALWAYS": " NEVER";
      addOption($"Show Red Ring:"+ringVisibility, null, false, SettingsMenu_SetGlideRedRingVis);
      addOption($"Help?", ImPath.UI("Information.png"), false,(cp2, reshowMenu2)=>AirplaneLayer.GlideRange.ShowHelp());

      if (showBack)
        menu.Show(SettingsMenu_SelectDistanceCircles);
      else
        menu.Show();
    }

    static void SettingsMenu_SetGlideRedRingVis(Point prevClickpoint, bool reshowMenu)
    {
      var menu = new PopupMenu("Set Red Glide-Ring Visibility", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);
      var showDangerRing = AirplaneLayer.GlideRange.DefaultShowDangerRing;
      void addVisibilityOption(string label, bool? show) => menu.AddItem(label, menu.RadioImage(showDangerRing==show), show, (c, p, t) => AirplaneLayer.GlideRange.DefaultShowDangerRing = show).SuppressIrrelevantForms = false;

      addVisibilityOption("Show ALWAYS (AGL > 250')", true);
      addVisibilityOption("Show only during\nEmergency/Gliding", null);
      addVisibilityOption("Show NEVER", false);

      if(reshowMenu)
        menu.Show(_ConfigureGlideRings);
      else
        menu.Show();
    }

    static void SettingsMenu_ConfigureGlideRings(Coordinate clickCoord, Point clickpoint, Point prevClickpoint)
    {
      CurrentState.Settings.ShowTimeOnDistanceRings = !CurrentState.Settings.ShowTimeOnDistanceRings;
      CurrentState.Settings.Save();
      CurrentState.App.BindSettings();
      CurrentState.AviationMap.SetMapChanged("ShowTimeonDynDistRing");
      SettingsMenu_MapSettings(prevClickpoint);
    }

    static void SettingsMenu_SelectMeasurements(Coordinate coord, Point point, object tag)
    {
      var menu = new PopupMenu("Speed/Distance Units", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);
      menu.AddItem("Nautical Miles", RadioImage(CurrentState.Settings.DistanceDisplayMode == Distance.DisplayModeEnum.NauticalMiles), "nautical", SettingsMenu_SetValue);
      menu.AddItem("Statute Miles", RadioImage(CurrentState.Settings.DistanceDisplayMode == Distance.DisplayModeEnum.Miles), "statute", SettingsMenu_SetValue);
      menu.AddItem("Kilometers", RadioImage(CurrentState.Settings.DistanceDisplayMode == Distance.DisplayModeEnum.Kilometers), "kilometers", SettingsMenu_SetValue);

      menu.Show(SettingsMenu_UnitsOfMeasure);
    }

    static void SettingsMenu_TogglePressureAltitudeSuppression(Coordinate coord, Point point, object tag)
    {
      iDialogResult result = iDialogResult.Yes;
      if(!CurrentState.Settings.SuppressPressureAltitude)
      {
        iMessageBox.HighlightButtonIndex = 2; //Cancel
        result = iMessageBox.ShowModal(null, "Turning off this support will make iFly EFB ignore/suppress any Pressure Altitude (PA) readings which might be fed to it (e.g. ADS-B device).  Sometimes suppressing PA is needed for situations where the PA is known to be faulty, or is otherwise unwanted (e.g. pressurized cockpit).", "Suppressing Pressure Altitude", iMessageBox.Buttons.YesNo, "Proceed", "Cancel");
      }
      if(result == iDialogResult.Yes)
      {
        CurrentState.Settings.SuppressPressureAltitude = !CurrentState.Settings.SuppressPressureAltitude;
        CurrentState.Settings.Save();
      }
      SettingsMenu_UnitsOfMeasure(_UnitsOfMeasure_MouseLoc);
    }

    static void SettingsMenu_ToggleAirspeedSupport(Coordinate coord, Point point, object tag)
    {
      iDialogResult result = iDialogResult.Yes;
      if (!CurrentState.Settings.SupportAirspeed)
      {
        iMessageBox.HighlightButtonIndex = 2; //Cancel
        result = iMessageBox.ShowModal(null, "When enabled, Speed Instruments will show Airspeed when connected to a supported device, otherwise GPS/Ground Speed will continue to be shown.", "Support Airspeed", iMessageBox.Buttons.YesNo, "Proceed", "Cancel");
      }
      if(result == iDialogResult.Yes)
      {
        CurrentState.Settings.SupportAirspeed = !CurrentState.Settings.SupportAirspeed;
        CurrentState.Settings.Save();
      }
      SettingsMenu_UnitsOfMeasure(_UnitsOfMeasure_MouseLoc);
    }

    static void SettingsMenu_SelectFuelUnits(Coordinate coord, Point point, object tag)
    {
      var settings = CurrentState.Settings;

      var menu = new PopupMenu("Fuel Units", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);

      _AddFuelUnitMenuItem(menu, "Gallons (gal)", Settings.FuelingUnits.Gallons);
      _AddFuelUnitMenuItem(menu, "Liters (L)", Settings.FuelingUnits.Liters);
      _AddFuelUnitMenuItem(menu, "Pounds (lbs)", Settings.FuelingUnits.Pounds);

      menu.Show(SettingsMenu_UnitsOfMeasure);
    }

    static void _AddFuelUnitMenuItem(PopupMenu menu, string txt, Settings.FuelingUnits fu)
    {
      var present = CurrentState.Settings.FuelingUnit == fu;
      menu.AddItem(txt, RadioImage(present), fu, SettingsMenu_SelectFuelUnits);
      if (present) menu.HighlightLastItem();
    }

    static void SettingsMenu_SelectFuelUnits(Coordinate coord, Point point, Settings.FuelingUnits units)
    {
      if (units != CurrentState.Settings.FuelingUnit)
      {
        iMessageBox.HighlightButtonIndex = 2; //Cancel
        if (iMessageBox.ShowModal(null,
            "You are changing your displayed fueling units from '" + CurrentState.Settings.FuelingUnit.ToString() + "' to '" + units.ToString() + "'.\n\nPlease note that this change does *not* alter any of the aircraft profile settings, and so it is likely that you will want to Edit Aircraft Profile settings to correct for this new fueling unit of measure.",
            "Change Fuel Units: Update Aircraft Profiles",
            iMessageBox.Buttons.YesNo, "Keep Change", "Cancel") == iDialogResult.Yes)
        {
          CurrentState.Settings.FuelingUnit = units;
          CurrentState.Settings.Save();
          AircraftProfile.UI.EditAircraftProfile(null, null);
          return;
        }
      }
      SettingsMenu_UnitsOfMeasure(_UnitsOfMeasure_MouseLoc);
    }

    static void SettingsMenu_SelectCompass(Coordinate coord, Point point, object tag)
    {
      var menu = new PopupMenu("Compass North Setting", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);
      menu.AddItem("True North", RadioImage(!CurrentState.Settings.MagneticBearings), "true", SettingsMenu_SetValue);
      menu.AddItem("Magnetic North", RadioImage(CurrentState.Settings.MagneticBearings), "magnetic", SettingsMenu_SetValue);
      menu.Show(SettingsMenu_UnitsOfMeasure);
    }

    static void SettingsMenu_SelectLocationIcon(Coordinate coord, Point point, object tag)
    {
      SelectMapIcon(CurrentState.AppForm, SettingsMenu_MapSettings, SettingsMenu_SetAirplaneIcon);
    }

    public static void SelectMapIcon(IForm owner, Action<Point> backMethod, Action<Coordinate, Point, string> selectMethod)
    {
      var menu = new PopupMenu("Select Icon", "", Coordinate.Null, _GetClickPoint(), owner, 65, 65, false);
      var filenames = GetPositionIconOptions();
      foreach (var filename in filenames)
      {
        var displayName = GetPositionIconNiceName(filename);
        if (displayName == "Dolittle Stinsen")
          displayName = "Dolittle Stinson";
        menu.AddItem(displayName, Constants.ImagesDir + "PositionIcons/" + filename + ".png", filename, selectMethod);
      }

      s_LastBackMethod = backMethod;
      menu.Show(backMethod);
    }

    public static string GetPositionIconNiceName(string baseFilename)
    {
      string name = baseFilename;
      int index = name.IndexOf("__");
      if (index > 0)
      {
        name = name.Substring(0, index); //2 underscores denotes a duplicate that's meant to be skipped (when new versions show up in web media - if user had original image already)
      }
      return name;
    }


    static void SettingsMenu_AutoShowAptDiagrams(Coordinate geoPoint, Point point, Point prevClickpoint)
    {
      CurrentState.Settings.DefaultToShowAptDiagrams = !CurrentState.Settings.DefaultToShowAptDiagrams;
      CurrentState.Settings.Save();
      if (CurrentState.Settings.DefaultToShowAptDiagrams)
        iMessageBox.ShowModal(null, "Enabling this option automatically shows the Airport Diagram when you zoom into view an airport on the map.\n\nBut if you have Diagrams set to 'Fullscreen' mode, instead the QuickMenu will show an extra option which short-cuts to the Fullscreen Diagram view.", "Auto-Show Airport Diagrams", iMessageBox.Buttons.OK);
      SettingsMenu_MapSettings(prevClickpoint);
    }

    static void SettingsMenu_SimpleMarkerTap(Coordinate geoPoint, Point point, Point prevClickpoint)
    {
      var enableSimpleMarker = true;

      if (!CurrentState.Settings.SimpleMarkerTap && iMessageBox.ShowModal(null, "This will enable the classic Marker + Options Menu when you tap the map, and disable the Quick View Popup. The Quick View Popup can still be accessed by touching & holding on the map. \r\n\r\nAre you sure you want to enable the Simple Marker Mode?"
        , "Confirm - Enable Simple Marker", iMessageBox.Buttons.YesNo, "Enable Simple Marker", "Cancel") != iDialogResult.Yes
      ) enableSimpleMarker = false;
      if (enableSimpleMarker)
      {
        CurrentState.Settings.SimpleMarkerTap = !CurrentState.Settings.SimpleMarkerTap;
        CurrentState.Settings.Save();
      }
      SettingsMenu_MapSettings(prevClickpoint);
    }

#endregion MapSettings-SettingsMenu
  }
}
