/*
 * Builds the top-level popup menu and the setup submenus beneath it, turning current settings,
 * license, device and file state into menu items whose callbacks change a setting or open another
 * menu. Toggle callbacks flip a setting, save Settings, then rebuild their menu at the point
 * passed as the item's tag, so the user sees the new state in place. Back navigation is handed to
 * PopupMenu.Show as an Action<Point>. A few static fields carry a point or a choice from one menu
 * to the callback it opens, so those pairs must run in order. Shutdown paths save persistent state
 * and the active flight plan before asking the platform to exit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Sockets;
using System.Threading;

using System.IO; 
using System.Linq; 
using System.Security.Cryptography;
using lorriRo.Updating; 
using lorriRo.SerialDevices;

using static lorriRo.NavDB;
using lorriRo.MapLayers;
using lorriRo.Adsb;
using lorriRo.Data; 


namespace lorriRo.Application
{
  public partial class MainMenuController
  {
    /// <summary>
    /// Initialized when the class is first touched, so MainModule.Instance must already exist by
    /// then; if it is null, the type initializer throws and every member of this class becomes
    /// unusable.
    /// </summary>
    static readonly XmlFileRepository<NmeaOutputPortSettings> _portSettingsRepository = MainModule.Instance.NmeaOutputPortSettingsRepo;

    public const bool DebugSkyGuardTWX = false;
    /// <summary>
    /// One-shot flag. TopMenu_SetupMenu_callback sets it just before calling OpenSetupMenu, which
    /// clears it on entry, so only that path gets a Back button leading to the main menu.
    /// </summary>
    static bool _openSetupFromMainMenu = false;
    static Point _UnitsOfMeasure_MouseLoc;

    static Point s_PrevClickPoint;
    static Action<Point> _SettingsMenu_SelectTrafficMapAltitudeRange_BackMethod;
    static Point _lastTrafficThresholdLoc;
    const char PlusMinus = '±';
    static Action<Point> _sourceMenuForFilterObstructions;
    static Point _lastPoint_SetAirportZoneMode;
    static bool ElevationHighlights_SetMode_CloseOnSet;
    static Point s_NmeaOutMenuPoint;
    static int s_KludgeBackDoor_ComPort2;
    static Action<Point> s_SUAOptions_BackMenuMethod;
    static Point s_SUAOptions_MouseLoc;
    static Action<Point> s_LastBackMethod;

    public const string PDF_MIME_TYPE = "application/pdf";
    public const string HTML_MIME_TYPE = "text/html";
    public const string PLAIN_TEXT_MIME_TYPE = "text/plain";

    static Point _customLocPos;
    static string _groupOperation;
    static string _groupName;

    /// <summary>
    /// Submenus that call this open at the current mouse position reported by the platform, not at
    /// the point their callback received.
    /// </summary>
    static Point _GetClickPoint()
    {
      return Platform.Instance.MousePosition;
    }

    /// <summary>
    /// Parameterless entry that anchors the menu at the bottom-left corner, (0, Constants.Height).
    /// </summary>
    public static void OpenPopupMenu()
    {
      OpenPopupMenu(new Point(0, Constants.Height));
    }

    static Point _configRouteLinesLoc;
    public static void OpenPopupMenu(Point clickPoint)
    {
      UI.Instance.HideContextOptions();

      // The incoming point is replaced here, so every call, including Back from submenus, opens
      // the main menu at the same bottom-left anchor.
      clickPoint = new Point(0, Constants.Height);

      PopupMenu menu = new PopupMenu("Main Menu", Coordinate.Null, clickPoint, CurrentState.AppForm);
      UI.PopupMenuForm_PreviousScreenXY.Clear();

      // While a purchase is still needed, the registration item comes first and is highlighted.
      if (Licensing.License.Instance.NeedsToPurchase)
      {
        menu.AddItem("Register / Login", menu.ForwardImgPath, AboutMenu_ShowLicensing);
        menu.HighlightLastItem();
      }

      menu.AddItem("Fly Direct To", ImPath.UI("DirectTo.png"), TopMenu_FlyDirectTo);

      if (Constants.IsPortraitMode && Constants.IsCompactLayout)
      {
        menu.AddItem("History", Constants.ImagesDir + "SmallMenuPlates.png", TopMenu_History);
      }
      menu.AddItem("Text Search", ImPath.FindIcon, TopMenu_TextSearch);

      if (AppLogic.ShowOnlySixButtons)
      {
        menu.AddItem("Tools", ImPath.UI("tools_menu_icon.png"), TopMenu_Tools);
      }
      menu.AddItem("Setup", ImPath.UI("Settings.png"), TopMenu_SetupMenu_callback);

      // Offered only when at least one marker is on the map.
      if (CurrentState.AviationMap.MarkerLayer.MarkerCount > 0)
      {
        menu.AddItem("Remove All Markers", Constants.ImagesDir + "MarkerX.png", TopMenu_RemoveMarkers);
      }

      // PDF viewing needs the viewer executable in the app directory and at least one PDF found.
      // The list of (label, path) pairs becomes the item's tag for TopMenu_ViewPdfFiles.
      if (File.Exists(Constants.AppDir + "PdfViewer.exe"))
      {
        List<KeyValuePair<string, string>> pdfFiles = FindPdfFiles();
        if (pdfFiles.Count > 0)
        {
          menu.AddItem("View PDF File(s)", menu.ForwardImgPath, pdfFiles, TopMenu_ViewPdfFiles);
        }
      }

      if (Constants.IsNetworkCapable)
      {
        menu.AddItem("Check for Updates", ImPath.UI("Check.png"), Select_CheckForUpdates);
      }

      // The simulation item switches between stop and start depending on whether the demo is
      // running; only the stop form is highlighted.
      if (DemoController.IsActive)
      {
        menu.AddItem("Stop Simulation Mode", ImPath.UI("Close.png"), AboutMenu_EndSimMode);
        menu.HighlightLastItem();
      }
      else
      {
        menu.AddItem("Start Simulation Mode", ImPath.UI("LocationIcon.png"), AboutMenu_OpenSimModeMenu);
      }

      // The control panel appears when the chosen Wi-Fi brand is either of these two, or when the
      // active device itself reports IsSkyguard. The device lookup is logged only for the two
      // configured brands.
      bool isSkyguard = CurrentState.Settings.SelectedWifiDevice == Settings.Wifi.Brand.SkyGuardTWX_Receiver
        || CurrentState.Settings.SelectedWifiDevice == Settings.Wifi.Brand.SkyGuardTWX_VisionPro_Transceiver;

      AdsbController? skyguardAdsb = AdsbController.GetActiveDevice();
      if (isSkyguard)
      {
        Log.Info("TWX: {0}, {1}", skyguardAdsb, skyguardAdsb?._adsbDevice);
      }
      if (skyguardAdsb is not null && skyguardAdsb._adsbDevice is not null && skyguardAdsb._adsbDevice is not null)
      {
        AdsbDevice device = skyguardAdsb._adsbDevice;

        if (isSkyguard || device.IsSkyguard)
        {
          menu.AddItem("SkyGuardTWX Control Panel", Constants.ImagesDir + "ADSB.png", TopMenu_ADSB);
        }
      }

      menu.AddItem("About", ImPath.UI("Information.png"), TopMenu_About);
      menu.AddItem("Exit Application", ImPath.UI("Back.png"), TopMenu_Exit);

      menu.Show();
    }

    /// <summary>
    /// Collects PDFs from the SD card PDF folder, then each USB directory, then the app directory.
    /// Each source is sorted on its own and its labels get a tag such as "(SD)" before the file
    /// name, so the same name from two sources still gives distinct labels while the value keeps
    /// the full path.
    /// </summary>
    private static List<KeyValuePair<string, string>> FindPdfFiles()
    {
      List<KeyValuePair<string, string>> retval = new List<KeyValuePair<string, string>>();

      FindFiles(ref retval, Constants.SDCard + "PDF\\", "(SD)", "*.pdf");
      foreach (string dir in Constants.UsbDirs)
      {
        FindFiles(ref retval, dir, "(USB)", "*.pdf");
      }
      FindFiles(ref retval, Constants.AppDir, "(SYS)", "*.pdf");

      return retval;
    }

    /// <summary>
    /// Appends to allFiles in place. A missing directory adds nothing, and any exception while
    /// listing is swallowed, so one unreadable source doesn't stop the others.
    /// </summary>
    private static void FindFiles(ref List<KeyValuePair<string, string>> allFiles, string dir, string prefix, string pattern)
    {

      try
      {
        if (Directory.Exists(dir))
        {
          string[] files = Directory.GetFiles(dir, "*.pdf");
          if (files.Length > 0)
          {
            // Sorts by full path, which within one directory orders the files by name.
            Array.Sort(files);

            foreach (string pdfFile in files)
            {
              FileInfo f = new FileInfo(pdfFile);
              allFiles.Add(new KeyValuePair<string, string>(prefix + f.Name, f.FullName));
            }
          }
        }
      }
      catch (Exception)
      {
      }
    }

    static void TopMenu_RemoveMarkers(Coordinate coord, Point point, object tag)
    {
      CurrentState.AviationMap.MarkerLayer.RemoveAllMarkers();
    }

    /// <summary>
    /// With an ADS-B device connected, exit becomes a submenu: shut down the app, plus shut down
    /// the device if it reports IsStratux, with Back returning to the main menu. Otherwise a Yes/No
    /// dialog confirms the shutdown.
    /// </summary>
    static void TopMenu_Exit(Coordinate coord, Point point, object tag)
    {
      Point clickPoint = _GetClickPoint();

      AdsbController adsbController = AdsbController.GetActiveDevice();
      if (adsbController != null && adsbController._adsbDevice != null)
      {
        PopupMenu menu = new PopupMenu("Exit", Coordinate.Null, clickPoint, CurrentState.AppForm);
        menu.AddItem("Shutdown Application", ImPath.UI("Close.png"), MainMenu_CloseShutdown);
        menu.HighlightLastItem();

        if (adsbController._adsbDevice.IsStratux)
        {
          menu.AddItem("Shutdown Stratux", null, MainMenu_ShutdownStratux);
        }

        menu.Show(OpenPopupMenu);
        return;
      }


      iMessageBox.HighlightButtonIndex = 2;
      iDialogResult result = iMessageBox.ShowModal(null,
        "Do you want to shutdown the iFly EFB Application?",
        "Shutdown iFly EFB?", iMessageBox.Buttons.YesNo, "Yes, Shutdown", "No");

      if (result == iDialogResult.Yes)
      {
        ShutdownApp();
      }
    }

    private static void MainMenu_ShutdownStratux(Coordinate coord, Point mouseLoc, object tag)
    {
      _SendStratuxCommand("shutdown");
    }

    /// <summary>
    /// Clears the previous plan and saves the active one, then exits, handing Constants.StreetsPath
    /// to the platform.
    /// </summary>
    private static void MainMenu_RuniFlyStreets(Coordinate coord, Point point, object tag)
    {
      CurrentState.PreviousFlightPlan = null;
      CurrentState.FlightPlan.SaveActive();

      Platform.Instance.ExitApplication(Constants.StreetsPath);
    }
    private static void MainMenu_Close(Coordinate coord, Point point, object tag)
    {
      // Only launches the external launcher executable; unlike the shutdown paths, it saves
      // nothing and does not call ExitApplication.
      Platform.Instance.RunExternalProcess(@"\ResidentFlash\Apps\launcher.exe", "");
    }
    private static void MainMenu_CloseShutdown(Coordinate coord, Point point, object tag)
    {
      ShutdownApp();
    }

    /// <summary>
    /// Central shutdown path. If an update download is running, the user is warned first and may
    /// cancel, which opens the updates screen instead of exiting.
    /// </summary>
    private static void ShutdownApp()
    {
      if (UpdateManager.Instance != null && UpdateManager.Instance.Updater.IsDownloadInProgress)
      {
        // Shifting right by 10 turns bytes into KB, truncating. The int cast holds for totals
        // under 2 TiB.
        int kBytesDownloaded = (int)(UpdateManager.Instance.Updater.TotalBytesDownloaded >> 10);
        int kBytesNeeded = (int)(UpdateManager.Instance.Updater.TotalBytesExpected >> 10);
        int kBytesLeft = kBytesNeeded - kBytesDownloaded;

        string kBytesSuffix = " KB";
        // Above 6000 KB, each figure is shifted again to MB, independently. Example: 10,485,760
        // bytes expected and 3,145,728 downloaded give 10240 and 3072 KB, with 7168 KB left; over
        // the threshold these show as 10 MB, 3 MB and 7 MB. Because each value rounds down on its
        // own, the shown remainder can differ by one from needed minus downloaded.
        if (kBytesNeeded > 3000 * 2)
        {
          kBytesSuffix = " MB";
          kBytesDownloaded >>= 10;
          kBytesNeeded >>= 10;
          kBytesLeft >>= 10;
        }

        iMessageBox.HighlightButtonIndex = 1;
        iDialogResult result = iMessageBox.ShowModal(null,
          "Data is still being downloaded from the server.  So far you have downloaded " +
          kBytesDownloaded.ToString() + kBytesSuffix + " and still have " + kBytesLeft.ToString() + kBytesSuffix + " of data remaining to be downloaded." +
          "\n\n" +
          "If you shutdown now, this will abort the rest of your data downloading.  Are you sure you want to shutdown iFly GSP?",
          "Shutdown?  Abort Data Download?", iMessageBox.Buttons.OKCancel, "Shutdown", "Keep Running");

        if (result == iDialogResult.Cancel)
        {
          UI.Instance.SelectUpdates();
          return;
        }
      }

      // The persistent state save is forced with true, and the previous plan is cleared, before
      // the active plan is saved and the platform is asked to exit.
      CurrentState.PersistentState.SaveIfNeeded(true);
      CurrentState.PreviousFlightPlan = null;
      CurrentState.FlightPlan.SaveActive();

      Platform.Instance.ExitApplication(null, null);
    }

    static void TopMenu_History(Coordinate coord, Point point, object tag)
    {
      CurrentState.App.ShowHistoryMenu();
    }

    static void TopMenu_FlyDirectTo(Coordinate coord, Point point, object tag)
    {
      // Runs a text search from the current location; with no results, nothing on the plan or map
      // changes.
      GeoSearchable.ResultsList resultsList = NavDB.Find.ObjectsByText(CurrentState.AppForm,
        "", false, false, null, true, false, CurrentState.PersistentState.CurrentLocation, Coordinate.Null);
      if (resultsList.Count > 0)
      {
        // In flight, or with a single hit, the results become a direct-to leg, wrapped by the
        // DirectTo before and after hooks. A departure point guessed from the route, GPS speed and
        // position is appended first, then each result in search order.
        if (FlightPhaseManager.Instance.IsInFlight || resultsList.Count == 1)
        {
          FlightPlan.DirectTo_BeforeApplied();

          // First insert a dynamic departure point (airport or gps):
          Waypoint dynamicDeparturePoint = FlightPlan.GuessDeparturePoint(CurrentState.FlightPlan.Route, CurrentState.Gps.Speed, CurrentState.PersistentState.CurrentLocation);
          CurrentState.FlightPlan.AppendRoutePoint(dynamicDeparturePoint, false);

          // Next insert the user selected search:
          foreach (GeoSearchable geoSearchObj in resultsList)
          {
            Waypoint wpt = FlightPlan.SelectedObjectToWaypoint(CurrentState.FlightPlan.Route, geoSearchObj);
            CurrentState.FlightPlan.AppendRoutePoint(wpt, true);
          }

          FlightPlan.DirectTo_AfterApplied(Altitude.Null);

          // Fits the map between the guessed departure point and the first result.
          UI.Instance.ShowPointsOnMap(dynamicDeparturePoint.Location, resultsList[0].ObjectLocation, AviationMap.Instance.Scale, true);
        }
        else
        {
          // On the ground with two or more hits, the results replace the plan as a whole route and
          // the checklist alert is armed.
          CurrentState.PersistentState2.ShouldShowCheckListAlert = true; // We have at least 2 items in the list:

          CurrentState.FlightPlan.LoadFromSearchResults(resultsList, true); // also will save
          // Fits the map between the first and last result.
          UI.Instance.ShowPointsOnMap(resultsList[0].ObjectLocation, resultsList[resultsList.Count - 1].ObjectLocation, AviationMap.Instance.Scale, true);
        }

        // Both branches flag the map as changed, tagged with this caller's name.
        CurrentState.AviationMap.SetMapChanged("FlyDirectTo");
      }
    }

    /// <summary>
    /// About submenu opened at the mouse point. My Account is always the highlighted item, and it
    /// uses the forward-arrow icon while a purchase is still needed.
    /// </summary>
    static void TopMenu_About(Coordinate coord, Point point, object tag)
    {
      Point clickPoint = _GetClickPoint();

      PopupMenu menu = new PopupMenu("About Menu", Coordinate.Null, clickPoint, CurrentState.AppForm);

      string myAccount = "My Account";

      string img;
      if (Licensing.License.Instance.NeedsToPurchase)
      {
        img = menu.ForwardImgPath;
      }
      else
      {
        img = ImPath.UI("Information.png");
      }
      menu.AddItem(myAccount, img, AboutMenu_ShowLicensing);
      menu.HighlightLastItem();

      menu.AddItem("Version & Contact", ImPath.UI("Information.png"), AboutMenu_Version);
      menu.AddItem("Chart Expirations", ImPath.UI("Information.png"), AboutMenu_ChartExpirations);
      menu.AddItem("Warnings & Privacy", ImPath.UI("Information.png"), AboutMenu_ReadWarnings);
      menu.AddItem("Send Bug Report", menu.ForwardImgPath, AboutMenu_SendBugReport);
      menu.AddItem("Connected Devices", menu.ForwardImgPath, AboutMenu_ConnectedDevices);

      menu.Show(OpenPopupMenu);
    }

    /// <summary>
    /// Called from the main menu, so the setup menu goes back to it.
    /// </summary>
    static void TopMenu_SetupMenu_callback(Coordinate coord, Point clickPoint, object tag)
    {
      _openSetupFromMainMenu = true;
      OpenSetupMenu(clickPoint);
    }

    static Point _prevClickPoint;
    /// <summary>
    /// Called from _many_ menus with the clickPoint of the menu that was called the menu.
    /// </summary>
    /// <param name="clickPoint"></param>
    public static void OpenSetupMenu(Point clickPoint)
    {
      UI.Instance.HideContextOptions();

      // Consumes the one-shot flag. Back returns to the main menu only when
      // TopMenu_SetupMenu_callback set the flag; callers that reopen this menu after a toggle get
      // no Back method.
      Action<Point> backMethod = _openSetupFromMainMenu ? (Action<Point>) OpenPopupMenu : null;
      _openSetupFromMainMenu = false;

      Settings settings = CurrentState.Settings;

      PopupMenu menu = new PopupMenu("Setup Menu", Coordinate.Null, clickPoint, CurrentState.AppForm);

      // The click point is the item's tag, so the toggle callback receives it as prevClickpoint
      // and reopens this menu at the same spot.
      menu.AddItem("Attempt internet weather download while in flight.", CheckImage(settings.EnableInFlightWeatherUpdates), clickPoint, SettingsMenu_EnableInFlightWeather);

      menu.AddItem("Timers", "Timer", SetupMenu_Timers);

      AircraftProfile.UI.AddMenuEntry(menu, null, null);

      menu.AddItem("Units of Measure", "Measurements", SettingsMenu_UnitsOfMeasure);

      menu.AddItem("Map Settings", "Edit Current", SettingsMenu_MapSettings);
      menu.AddItem("Alerts and Warnings", "Collision alert", SettingsMenu_AlertsAndWarnings);

      menu.AddItem("Customize Instruments", "Instrument Layouts", SettingsMenu_CustomizeInstruments);

      menu.AddItem("NMEA Output", menu.ForwardImgPath, SettingsMenu_NmeaOutput);

      string caption;
      // ADS-B label is Off when disconnected with no brand chosen, Waiting when disconnected with
      // a brand chosen, and otherwise the brand's text.
      if (AdsbController.Instance.ConnectionStatus == AdsbController.ConnectionStatusENUM.NotConnected)
      {
        if (CurrentState.Settings.SelectedWifiDevice == Settings.Wifi.Brand.None)
        {
          caption = "Off";
        }
        else
        {
          caption = "Waiting";
        }
      }
      else
      {
        caption = Settings.Wifi.GetBrandText(CurrentState.Settings.SelectedWifiDevice);
      }

      menu.AddItem("ADS/B  (" + caption + ")", Constants.ImagesDir + "ADSB.png", TopMenu_ADSBInfo);

      string text = "Screen/Audio Settings";      

      menu.AddItem(text, "Screen Settings", SettingsMenu_ScreenSettings);
      // Sync Devices is offered only when DeviceSynch reports that user files can be synced.
      if (DeviceSynch.CanSynchUserFiles())
      {
        menu.AddItem("Sync Devices", null, SettingsMenu_SyncDevices);
      }

      // Uses the back method captured on entry, which may be null.
      menu.Show(backMethod);
    }

    /// <summary>
    /// Flips and saves the setting, then rebuilds the setup menu at the original point so the check
    /// mark shows the change.
    /// </summary>
    static void SettingsMenu_EnableInFlightWeather(Coordinate clickCoord, Point clickpoint, Point prevClickpoint)
    {
      CurrentState.Settings.EnableInFlightWeatherUpdates = !CurrentState.Settings.EnableInFlightWeatherUpdates;
      CurrentState.Settings.Save();
      OpenSetupMenu(prevClickpoint);
    }

    static void SettingsMenu_UnitsOfMeasure(Coordinate clickCoord, Point clickpoint, object tag)
    {
      SettingsMenu_UnitsOfMeasure(clickpoint);
    }

    private static void SettingsMenu_UnitsOfMeasure(Point clickpoint)
    {
      _UnitsOfMeasure_MouseLoc = clickpoint;
      string[] distanceModes = new[] { "NM", "Miles", "KM" };
      string bearingMode = CurrentState.Settings.MagneticBearings ? "Magnetic North" : "True North";

      var menu = new PopupMenu("Units of Measure", Coordinate.Null, clickpoint, CurrentState.AppForm);
      // DistanceDisplayMode's numeric value indexes distanceModes, so it must be 0, 1 or 2; any
      // other value throws IndexOutOfRangeException.
      menu.AddItem("Speed/Distance (" + distanceModes[(int)CurrentState.Settings.DistanceDisplayMode] + ")", Constants.ImagesDir + "Measurements.png", SettingsMenu_SelectMeasurements);
      menu.AddItem("Compass (" + bearingMode + ")", Constants.ImagesDir + "Compass.png", SettingsMenu_SelectCompass);
      menu.AddItem("Fuel (" + CurrentState.Settings.FuelingUnit.ToString() + ")", null, SettingsMenu_SelectFuelUnits);
      // The check shows the inverse of SuppressPressureAltitude, so checked means support is on.
      menu.AddItem("Pressure Altitude Support", menu.CheckImage(!CurrentState.Settings.SuppressPressureAltitude), SettingsMenu_TogglePressureAltitudeSuppression);

      menu.AddItem("Airspeed Support", menu.CheckImage(CurrentState.Settings.SupportAirspeed), SettingsMenu_ToggleAirspeedSupport);

      // Back leads to the setup menu.
      menu.Show(OpenSetupMenu);
    }

    static Point _prevMenuLoc = new Point();

    static void SettingsMenu_MapSettings(Coordinate clickCoord, Point clickpoint, object tag)
    {
      SettingsMenu_MapSettings(clickpoint);
    }

    private static void SettingsMenu_MapSettings(Point clickpoint)
    {
      Settings settings = CurrentState.Settings;

      string[] distanceExtendModes = new[] { "Hidden", "Shown", "Annotated" };
      string[] autotrackModes = new[] { "Disabled", "Always", "If Moving" };

      var menu = new PopupMenu("Map Settings", Coordinate.Null, clickpoint, CurrentState.AppForm);
      menu.AddItem("SUA Display Modes", "Check Airspace", SettingsMenu_SUAOptions_MapSettings);
      menu.AddItem("Dist/Glide Rings (" + GetDistanceRingsText(settings.DistanceRings) + ")", Constants.ImagesDir + "DistanceCircles.png", SettingsMenu_SelectDistanceCircles);
      menu.AddItem("Course/Compass (" + GetCourseCompassText() + ")", Constants.ImagesDir + "CourseLine.png", SettingsMenu_SetCourseLine);
      menu.AddItem("Show Flight Trails", CheckImage(settings.ShowFlightTrails), clickpoint, SettingsMenu_SetFlightTrails);

      string lineMode = (settings.IntendedTrackLineMode == IntendedTrackLineMode.ShowWhenOffCourse) ? "\n(when off course)" : "";
      // Any non-zero IntendedTrackLineMode shows as checked; ShowWhenOffCourse also adds a second
      // label line.
      menu.AddItem("Show Intended Track Line" + lineMode, CheckImage((int)settings.IntendedTrackLineMode > 0), clickpoint, SettingsMenu_IntendedTrackLine);

      // AutoTrackMode's numeric value indexes autotrackModes, so it must be 0, 1 or 2 or the label
      // throws.
      menu.AddItem("Auto-Track Plane (" + autotrackModes[(int)settings.AutoTrackMode] + ")", ImPath.UI("Settings.png"), SettingsMenu_AutoTrackMode);
      menu.AddItem("Aircraft Icon (" + GetPositionIconNiceName(settings.PositionIcon) + ")", "LocationIcon", SettingsMenu_SelectLocationIcon);

      // Zero or negative means dynamic. Otherwise the stored value is shown one higher, so 3
      // displays as Zoom 4.
      string autoZoomText = (settings.AutoTaxiExitZoom <= 0) ? " (Dynamic)" : " (Zoom " + (settings.AutoTaxiExitZoom + 1).ToString() + ")";
      menu.AddItem("Enable AutoTaxi" + autoZoomText, CheckImage(settings.AutoDisplayAirportsWhenOnGround), clickpoint, SettingsMenu_AutoDisplayAirports);
      menu.AddItem("Enable Simple Map Marker", CheckImage(settings.SimpleMarkerTap), clickpoint, SettingsMenu_SimpleMarkerTap);
      menu.AddItem("Auto-Show Apt Diagrams", CheckImage(settings.DefaultToShowAptDiagrams), clickpoint, SettingsMenu_AutoShowAptDiagrams);
      menu.AddItem("Route Lines", null, _ConfigureRouteLines);
      menu.AddItem("Auto-Extend Runways", CheckImage(settings.AutoExtendRunways), clickpoint, SettingsMenu_AutoExtendRunways);
      menu.Show(OpenSetupMenu);
    }

    /// <summary>
    /// Besides flipping and saving the flag, this tells the runway layer to recompute which runways
    /// auto-extend.
    /// </summary>
    static void SettingsMenu_AutoExtendRunways(Coordinate clickCoord, Point clickpoint, Point prevClickpoint)
    {
      CurrentState.Settings.AutoExtendRunways = !CurrentState.Settings.AutoExtendRunways;
      CurrentState.Settings.Save();
      
      CurrentState.AviationMap.ExtendedRunwayLayer.UpdateAutoRunwayVisibility();
      OpenSetupMenu(prevClickpoint);
    }

    static void _ConfigureRouteLines(Coordinate coord, Point mouseLoc, object tag) { _ConfigureRouteLines(mouseLoc); }
    /// <summary>
    /// Lists the three route kinds. The point is stored so _SetRouteColor can rebuild this menu in
    /// the same place after a colour is chosen.
    /// </summary>
    static void _ConfigureRouteLines(Point mouseLoc)
    {
      _configRouteLinesLoc = mouseLoc;

      var menu = new PopupMenu("Route Line Configuration", Coordinate.Null, mouseLoc, null);
      _AddRouteSelectOption(menu, "Main");
      _AddRouteSelectOption(menu, "Alternate #1");
      _AddRouteSelectOption(menu, "Alternate #2");
      menu.Show();
    }

    static void _AddRouteSelectOption(PopupMenu menu, string typeName)
    {
      // The label shows the current option in parentheses, left empty if GetOption returns null.
      // The type name is the item tag passed to _SelectRouteColor.
      menu.AddItem(typeName + " Route (" + RouteLayer.GetOption(typeName)?.ToString() + ")", null, typeName, _SelectRouteColor);
    }

    static string s_routeTypeName;
    /// <summary>
    /// Stores the route kind in s_routeTypeName for _SetRouteColor, because each colour item's tag
    /// carries only the colour name. The colour menu must therefore be answered before another
    /// route kind is selected.
    /// </summary>
    static void _SelectRouteColor(Coordinate coord, Point mouseLoc, string typeName)
    {
      s_routeTypeName = typeName;

      var menu = new PopupMenu("Set " + typeName + " Route Color", Coordinate.Null, mouseLoc, null);

      var currentColorOption = RouteLayer.GetOption(typeName);
      foreach (var colorOption in RouteLayer.ColorOptions)
      {
        // The main route can't be set to INVISIBLE; the alternates can.
        if (typeName == "Main" && colorOption.Name == "INVISIBLE")
        {
          continue;
        }
        // Marks with a radio image the option whose name matches the current one.
        menu.AddItem(colorOption.Name, menu.RadioImage(colorOption.Name == currentColorOption.Name), colorOption.Name, _SetRouteColor);
      }

      // Back returns to the route list through the Point overload.
      menu.Show(_ConfigureRouteLines);
    }

    /// <summary>
    /// Applies the colour to the route kind saved by _SelectRouteColor, saves settings, and returns
    /// to the route list at its stored point.
    /// </summary>
    static void _SetRouteColor(Coordinate coord, Point mouseLoc, string colorName)
    {
      RouteLayer.SetOption(s_routeTypeName, colorName);
      CurrentState.Settings.Save();

      _ConfigureRouteLines(_configRouteLinesLoc);
    }

    /// <summary>
    /// Any value other than the two handled ones, including enum members added later, reads as
    /// Hidden.
    /// </summary>
    private static string GetDistanceRingsText(Settings.DistanceRingsENUM setting)
    {
      if (setting == Settings.DistanceRingsENUM.FixedRings) { return "Fixed"; }
      if (setting == Settings.DistanceRingsENUM.DynamicRing) { return "Dynamic"; }
      return "Hidden";
    }
    private static string GetCourseCompassText()
    {
      if (CurrentState.Settings.CompassSetting == Settings.CompassSettingENUM.CourseLine) { return "Line"; }
      if (CurrentState.Settings.CompassSetting == Settings.CompassSettingENUM.CompassRose) { return "Compass"; }
      return "Hidden";
    }

    private static void SettingsMenu_AlertsAndWarnings(Coordinate clickCoord, Point clickpoint, object tag)
    {
      SettingsMenu_AlertsAndWarnings(clickpoint);
    }

    private static void SettingsMenu_AlertsAndWarnings(Point clickpoint)
    {
      // The terrain label shows the alert baseline while popups are on, and DISABLED otherwise.
      string terrain = CurrentState.Settings.CollisionAlertPopupsEnabled ? CurrentState.Settings.Alerts.Baseline.ToString() : "DISABLED";
      string traffic = CurrentState.Settings.TrafficAlertPopupsEnabled ? " (Enabled)" : " (DISABLED)";

      var menu = new PopupMenu("Alerts and Warnings", Coordinate.Null, clickpoint, CurrentState.AppForm);
      menu.AddItem("Airspace Alerts", "Check Airspace", SettingsMenu_AirspaceAlerts);
      menu.AddItem("Terrain Alerts (" + terrain + ")", "Collision alert", SettingsMenu_CollisionAlerts);
      menu.AddItem("Traffic Alerts" + traffic, "LocationIcon", SettingsMenu_TrafficAlerts);
      menu.AddItem("Vertical Speed to Target Settings", "Vertical Speed To Target", SettingsMenu_VST);
      menu.AddItem("AHRS Alerts", "AHRS", SettingsMenu_AHRSAlerts);
      menu.Show(OpenSetupMenu);
    }

    /// <summary>
    /// Turning traffic popups on also forces traffic onto the map; turning them off leaves
    /// ShowTrafficOnMap unchanged. Then reopens the traffic menu at the earlier point.
    /// </summary>
    static void SettingsMenu_ToggleTrafficAlertPopups(Coordinate clickgeopoint, Point clickpoint, Point prevClickpoint)
    {
      CurrentState.Settings.TrafficAlertPopupsEnabled = !CurrentState.Settings.TrafficAlertPopupsEnabled;
      if (CurrentState.Settings.TrafficAlertPopupsEnabled)
      {
        CurrentState.Settings.ShowTrafficOnMap = true;
      }
      CurrentState.Settings.Save();
      SettingsMenu_TrafficAlerts(prevClickpoint);
    }

    /// <summary>
    /// Flips terrain shading, saves, and returns to the collision alerts menu at the earlier point.
    /// </summary>
    static void SettingsMenu_ToggleTerrainShading(Coordinate clickgeopoint, Point clickpoint, Point prevClickpoint)
    {
      Settings settings = CurrentState.Settings;
      settings.ShadeTerrainOnMap = !settings.ShadeTerrainOnMap;
      CurrentState.Settings.Save();
      SettingsMenu_CollisionAlerts(prevClickpoint);
    }

    /// <summary>
    /// Same pattern for collision alert popups: flip, save, and reopen the collision alerts menu.
    /// </summary>
    static void SettingsMenu_ToggleCollisionAlertPopups(Coordinate clickgeopoint, Point clickpoint, Point prevClickpoint)
    {
      CurrentState.Settings.CollisionAlertPopupsEnabled = !CurrentState.Settings.CollisionAlertPopupsEnabled;
      CurrentState.Settings.Save();
      SettingsMenu_CollisionAlerts(prevClickpoint);
    }
    /// <summary>
    /// Same pattern for obstruction alert popups, also returning to the collision alerts menu.
    /// </summary>
    static void SettingsMenu_ToggleObstructionAlertPopups(Coordinate clickgeopoint, Point clickpoint, Point prevClickpoint)
    {
      CurrentState.Settings.ObstructionAlertPopupsEnabled = !CurrentState.Settings.ObstructionAlertPopupsEnabled;
      CurrentState.Settings.Save();
      SettingsMenu_CollisionAlerts(prevClickpoint);
    }
  }
}
