/*
 * Holds the user's persistent settings and round-trips them through XmlSerializer to a single XML
 * file. Load reads the file, or builds defaults and saves them when the file is missing or
 * unreadable; OnConstructed must then be called to normalize values, hook font-size changes to
 * Save, and build the alert store. Many properties just forward to static state elsewhere, so
 * deserializing the file also configures those subsystems. Write-only shim properties accept
 * values from older files and forward them to a lazily loaded PersistentState2, while returning
 * their declared default so the serializer never writes them back. Save runs only on the main
 * thread and defers itself to the next tick otherwise.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using lorriRo.Alerting;
using lorriRo.Data;
using lorriRo.MapLayers;
#endregion

namespace lorriRo.Application
{
    /// <summary>
    /// The application's persistent settings.
    /// </summary>
    [XmlRoot ("Settings")]
    public class Settings
    {
        #region Constants

        /// <summary>
        /// Static members are not serialized by XmlSerializer, so this default and the flag below
        /// live only for the current run.
        /// </summary>
        public static double DefaultAltSettingsInHg = 0.05;
        /// <summary>
        /// Set by Load only when no settings file existed at all; a file that exists but fails to
        /// parse leaves it false.
        /// </summary>
        static public bool WasNoSettingsFilesOnStartup = false;

        #endregion

        #region Persistent Fields

        #region GPS / GDL related

        /// <summary>
        /// Write-only shim: the getter returns the DefaultValue, so XmlSerializer omits the element
        /// on save, but a value read from an older file is still forwarded to PersistentState2.
        /// </summary>
        [DefaultValue(null)]
        public string TicksOfLastDataUpdate { get { return null; }
            set {
                if (string.IsNullOrEmpty(value))
                    return;
                try {
                    // long.Parse throws on non-numeric text or overflow; the catch logs the bad
                    // string and leaves the stored ticks unchanged.
                    var ticks = long.Parse(value);
                    if (ticks != 0)
                        State2.TicksOfLastDataUpdate = ticks;
                } catch {
                    Log.Error("TicksOfLastDataUpdate.Set() - bad value: {0}", value);
                }
            }
        }
        /// <summary>
        /// Write-only shim like the ticks property above; a zero read from the file is ignored so
        /// it cannot overwrite an existing version.
        /// </summary>
        [DefaultValue(0)]
        public int VersionOfLastDataUpdate { get { return 0; }
            set {
                if (value != 0)
                    State2.VersionOfLastDataUpdate = value;
            }
        }

        /// <summary>
        /// Read from the element named DeviceOrientation; empty values are dropped, and since the
        /// getter always returns the default the element is never written again.
        /// </summary>
        [DefaultValue ("")]
        [XmlElement ("DeviceOrientation")]
        public string _deviceOrientationString { get { return ""; }
            set { if (value != "") State2._deviceOrientationString = value; }
        }
        /// <summary>
        /// Zero is treated as absent, so only a non-zero baud from the file reaches
        /// PersistentState2.
        /// </summary>
        [DefaultValue (0)]
        public int GpsBaud { get { return 0; }
            set { if (value != 0) State2.GpsBaud = value; }
        }
        /// <summary>
        /// Empty strings are ignored; any other port name is handed to PersistentState2 and never
        /// written back here.
        /// </summary>
        [DefaultValue ("")]
        public string GpsPort { get { return ""; }
            set { if (value != "") State2.GpsPort = value; }
        }

        #endregion

        #region Serial / NMEA

        /// <summary>
        /// Sentences received on the UDP port will be forwarded out the NMEA port, when configured for output
        /// </summary>
        [XmlElement(ElementName = "LevilNmeaSentences")]
        public List<SerialDevices.NmeaSentenceType> LevilNmeaSentences = new List<SerialDevices.NmeaSentenceType>();
        /// <summary>
        /// Controls whether NMEA is sent to the address held in the next field.
        /// </summary>
        public bool SendNmeaToLevil;
        /// <summary>Where NMEA for a Levil device is sent (its WiFi address by default).</summary>
        public string LevilAddress = "192.168.1.1";
        /// <summary>Where receiver commands (AHRS calibration, shutdown) are posted (a Stratux's WiFi address by default).</summary>
        public string StratuxAddress = "192.168.10.1";
        /// <summary>Where transceiver commands (squawk, IDENT) are sent (a SkyGuard TWX's WiFi address by default).</summary>
        public string SkyGuardTWXAddress = "10.1.1.1";
        /// <summary>The folder the CONUS radar images are fetched from.</summary>
        public string RadarImagesUrl = "http://radar.weather.gov/Conus/RadarImg/";
        /// <summary>The METAR feed the weather controller polls.</summary>
        public string MetarFeedUrl = "https://saywxair.com/api/WeatherStationFeeds/GetLatestMetars?authKey=YOUR_SAYWX_AUTH_KEY";
        /// <summary>
        /// Kept as plain strings in the file; how the port names inside are separated is decided by
        /// the code that reads them.
        /// </summary>
        public string AvailableCOMPorts = "";
        public string ExcludedCOMPorts = "";
        /// <summary>
        /// Zero matches the DefaultValue, so a zero rate is left out of the saved XML.
        /// </summary>
        [DefaultValue (0)]
        public int PropDeviceNmeaOutBaudRate;
        /// <summary>
        /// Const fields are not serialized; these two are reference port numbers for code that
        /// picks a port.
        /// </summary>
        public const int DefaultPropDevicePortNum3 = 3;
        public const int AltPropDevicePortNum2 = 42;  // Android USB serial numbering: 0, 1, 42+2*n
        /// <summary>
        /// A negative number means the port is off; see PropDevicePortEnabled, which tests for
        /// &gt;= 0.
        /// </summary>
        [DefaultValue(-1)]
        public int PropDevicePortNum = -1;
        [DefaultValue("")]
        public string NmeaBlueToothDevice = "";

        /// <summary>
        /// Write-only shim: only the exact lowercase strings "true" and "false" are forwarded, so
        /// "True", empty or anything else leaves PersistentState2 unchanged.
        /// </summary>
        [DefaultValue("")]
        public string InstallProlific
        {
            get { return ""; }
            set
            {
                if      (value == "false") State2.InstallProlific = false;
                else if (value == "true")  State2.InstallProlific = true;
            }
        }
        /// <summary>
        /// Derived, not stored: has no setter, so XmlSerializer skips it; the default port of -1
        /// makes it false.
        /// </summary>
        public bool PropDevicePortEnabled
        {
            get { return (PropDevicePortNum >= 0); }
        }

        #endregion

        public bool KeepAircraftCenteredInFlight;

        [DefaultValue(null)]
        public string iFP_Data;

        /// <summary>
        /// Cached alert store for the traffic baseline, filled by SetAlerts only when that baseline
        /// differs from the collision baseline and cleared when they match.
        /// </summary>
        private Alerting.AlertSettingsStore _trafficAlerts;

        public bool EnableAdsbLogging = false;

        public bool SupportAirspeed;

        /// <summary>
        /// Persisted by enum name, so renaming a VisibilityRange member would make older files fail
        /// to load.
        /// </summary>
        public VisibilityRange TrafficMapDistanceThreshold;
        public VisibilityRange TrafficMapAltitudeThreshold;

        public string TrafficRadarRanges;

        public int TrafficAlertDistanceNM = 5;
        public VisibilityRange TrafficAlertClearanceRange = VisibilityRange.Near;
        public IntendedTrackLineMode IntendedTrackLineMode;

        /// <summary>
        /// Stored as text rather than a number; 29.92 is the value a new install starts with.
        /// </summary>
        public string AltSetting = "29.92";
        public int AltSettingExpire = 60;
        /// <summary>
        /// Starts at the static default 0.05; the value read from the file overrides it after
        /// construction.
        /// </summary>
        public double AltSettingWarningInHg = DefaultAltSettingsInHg;

        // visible for regression
        public bool CollisionAlertPopupsEnabled = true;
        public bool ObstructionAlertPopupsEnabled = true;
        /// <summary>
        /// Backing field for CollisionAlertBaseline; private, so only the public property reaches
        /// the XML.
        /// </summary>
        BaselineMode _collisionAlertBaseline = BaselineMode.Moderate;
        public bool TrafficAlertPopupsEnabled = true;
        public bool TrafficRelativeAltitudesShown = true;
        public bool ShowTrafficIndicatedAltitudes = true;
        public bool SuppressPressureAltitude = true;
        /// <summary>
        /// Backing field for TrafficAlertBaseline, set through its property so an unknown baseline
        /// is normalized.
        /// </summary>
        BaselineMode _trafficAlertBaseline = BaselineMode.Moderate;

        /// <summary>
        /// Free-form option string passed to the 3D view; its format is defined by that consumer,
        /// not here.
        /// </summary>
        public string        View3DSettings  = "YS=1.4";
        private bool        _includeMilitaryFreqs;
        
        #region AHRS Related -- not used yet.

        /// <summary>
        /// Private backing fields are never written by XmlSerializer whatever their attributes;
        /// their values reach the file only through the matching public properties further down.
        /// </summary>
        private int _PitchAdjustment;
        private int _RollAdjustment;

        [XmlIgnore]
        private bool _showTimeOnDistanceRings;
        [XmlIgnore]
        private int _LatLonType;
        [XmlIgnore]
        private bool _showFlightTrails;
        [XmlIgnore]
        private bool _showHistoricFlightTrails;

        #endregion

        /// <summary>
        /// TimeSpan is not written usefully by XmlSerializer, so this property is ignored and
        /// persisted through Xml_AutoTrackInterval as an XML duration.
        /// </summary>
        [XmlIgnore]
        public TimeSpan  AutoTrackInterval { get; set; } = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Enum stored by member name; a new install starts with tracking enabled while in motion.
        /// </summary>
        public AviationMap.AutoTrackMode AutoTrackMode { get; set; } = AviationMap.AutoTrackMode.EnabledWhenInMotion;
        public int AutoTaxiExitZoom;
        public bool SimpleMarkerTap;

        #region Miscellaneous - maybe Display Stuff

        private bool _DownloadHELO;
        /// <summary>
        /// Read through VSTAlertMode by alert code; defaults to a pop-up.
        /// </summary>
        public WarningMode VSTAlertMode = WarningMode.PopUp;
        public bool DisableNMEAOutputLagAlert;
        public bool DisableNMEAOutput;

        #region AHRS To Levil

        /// <summary>
        /// Threshold of 1000 is what a fresh install starts with; exposed through
        /// AHRSRollAlertThreshold.
        /// </summary>
        private int _AHRSRollAlertThreshold = 1000;
        private int _AHRSPitchAlertThreshold = 1000;
        public bool AHRSPlayAlertSound = true;

        #endregion

        /// <summary>
        /// Backing field for UseADSBGpsIfAvailable; true unless the file says otherwise.
        /// </summary>
        private bool _UseADSBGpsIfAvailable = true;

        [XmlIgnore]
        private DistanceRingsENUM _distanceRings = DistanceRingsENUM.DynamicRing;
        [XmlIgnore]
        private Map.OrientationMode _MapOrientation;

        /// <summary>
        /// Default font size of 14 applies until the file supplies AirportInfoFontSize.
        /// </summary>
        [XmlIgnore]
        private int _airportInfoFontSize = 14;

        /// <summary>
        /// First character is a '+' or '-' show/hide flag and the rest is a name; see
        /// ShowCustomLocationsOnMap and AreCustomLocationsShown.
        /// </summary>
        [XmlIgnore]
        private string _showCustomLocationsOnMap = "-Default";

        [XmlIgnore]
        private bool _blinkingSUAs = true;

        [XmlIgnore]
        private CompassSettingENUM _compassSetting = CompassSettingENUM.CompassRose;

        public int CourseLineEteLength = 5;

        #endregion

        #region SUA Stuff

        /// <summary>
        /// Altitude is a custom type; it is serialized only as far as its public members allow.
        /// </summary>
        public Altitude SUA_LowAltThreshold = Altitude.FromFeet(18000);

        /// <summary>
        /// Static delegate, so it is never part of the saved settings; subscribers attach to it
        /// directly.
        /// </summary>
        public static Action  SUA_LowAltThresholdChanged;

        [XmlIgnore]
        private bool _autoDisplayAirportsWhenOnGround = true;

        /// <summary>
        /// Defaults to Gallons because that is the first enum member (value 0).
        /// </summary>
        public FuelingUnits FuelingUnit;
        [XmlIgnore]
        private SuaHighlightType _SUA_MOA = SuaHighlightType.Shaded;
        [XmlIgnore]
        private SuaHighlightType _SUA_Prohibited = SuaHighlightType.ShadedOutlined;
        [XmlIgnore]
        private SuaHighlightType _SUA_Restricted = SuaHighlightType.ShadedOutlined;
        [XmlIgnore]
        private SuaHighlightType _SUA_Warning = SuaHighlightType.Shaded;
        [XmlIgnore]
        private SuaHighlightType _SUA_Alert = SuaHighlightType.Shaded;
        [XmlIgnore]
        private SuaHighlightType _SUA_TFR = SuaHighlightType.ShadedOutlined;
        [XmlIgnore]
        private SuaHighlightType _SUA_TFRStadium = SuaHighlightType.ShadedOutlined;

        #endregion

        #region Timer Stuff

        /// <summary>
        /// Zero is the starting value; what zero means for the timer reset is up to the timer code.
        /// </summary>
        public int MinutesToResetFlightTimer = 0;

        #endregion

        #region Internal properties

        /// <summary>
        /// Lazily loads PersistentState2 into CurrentState on first use, so the shim setters above
        /// can forward values even while the settings XML is still being deserialized.
        /// </summary>
        static private PersistentState2 State2 {
            get { 
                // Trigger loading now so it the above properties don't need to implement waiting.
                if (CurrentState.PersistentState2 == null)
                    CurrentState.PersistentState2 = PersistentState2.Load();
                return  CurrentState.PersistentState2;
            }
        }
        /// <summary>
        /// When true, Save returns at once; static, so it applies to every Settings instance and is
        /// not saved.
        /// </summary>
        static public bool IsSavingDisabled = false;

        #endregion

        #region Shortcut & Info Boxes buttons

        [XmlIgnore]
        private bool _allowDragRoute = true;

        #endregion

        #region Ghost, unreceived, and filtering?

        [XmlIgnore]
        private bool _detectGhostTraffic = true;

        #endregion

        #region User -- ?

        /// <summary>
        /// Public field, so it is written to the file and defaults to true for new installs.
        /// </summary>
        public bool ButtonClicksDisabled = true;

        /// <summary>
        /// 255 is the upper bound enforced by FadedAlpha; the property clamps values read from the
        /// file.
        /// </summary>
        [XmlIgnore]
        private int _fadedAlpha = 255;

        #endregion

        #region AIrport Zone Proximity Alert

        [XmlIgnore]
        private bool _ConsiderAnyAirportForAirportZone = true;

        /// <summary>
        /// Public field saved directly; airport-zone alerts start enabled.
        /// </summary>
        public bool EnableAirportZoneAlert = true;

        #endregion

        #region Wifi Config

        /// <summary>
        /// AutoDetect is the default; the SelectedWifiDevice setter rewrites some incoming values
        /// before storing them here.
        /// </summary>
        [XmlIgnore]
        private Wifi.Brand _selectedWifiDevice = Wifi.Brand.AutoDetect;

        #endregion

        #endregion

        #region Persistent Properties

        #region AIrspace Displayed Alert settings

        /// <summary>
        /// Time to go when you get in range to an enter-able airspace.
        /// Used to be: settings.AirspaceAlertDistanceNauticalMiles
        /// </summary>
        [XmlIgnore]
        public TimeSpan AirspaceAlertDistanceTime = TimeSpan.FromMinutes(5);

        /// <summary>
        /// App config for whether to use tine or a static from of the next distance alert.
        /// </summary>
        public bool UseTimeForAirspaceDistanceAlert { get; set; } = true;

        /// <summary>
        /// Distance form of the airspace alert, used alongside UseTimeForAirspaceDistanceAlert;
        /// five nautical miles by default.
        /// </summary>
        public int AirspaceAlertDistanceNauticalMiles = 5;
        public int AirspaceAlertAltititudeBufferFeet = 500;  // Airspace alerting for inside and distance airspace alerts

        /// <summary>
        /// Note: Used to be known as: settings.AirspaceAlertSettings.IndicatorShown = true;
        /// Indicates whether when an airspace is nearby the user sees a button for it.
        /// </summary>
        [XmlIgnore]
        public Dictionary<AirspaceType, WarningMode> AirspaceWarningSettings = new Dictionary<AirspaceType, Alerting.WarningMode>();

        /// <summary>
        /// Reused by the AirspaceWarningSettingsData getter and cleared at the start of each call
        /// rather than allocated anew.
        /// </summary>
        StringBuilder _sbAW = new StringBuilder();
        /// <summary>
        /// Flattens AirspaceWarningSettings into "Type,Mode|Type,Mode" text because XmlSerializer
        /// cannot write a Dictionary; the dictionary itself is XmlIgnore.
        /// </summary>
        public string AirspaceWarningSettingsData
        {
            get
            {
                // Returning null makes XmlSerializer omit the element, so an empty map is not
                // saved.
                if (AirspaceWarningSettings == null || AirspaceWarningSettings.Count == 0)
                    return null;

                _sbAW.Length = 0;
                // ShowButton entries are skipped because GetWarningModeForAirspaceType returns
                // ShowButton for any missing key; a map of {ClassB: PopUp, ClassC: ShowButton}
                // saves as "ClassB,PopUp".
                foreach (KeyValuePair<AirspaceType, WarningMode> item in AirspaceWarningSettings)
                    if (item.Value != WarningMode.ShowButton)
                    {
                        if (_sbAW.Length > 0)
                            _sbAW.Append("|");
                        _sbAW.Append(item.Key.ToString() + "," + item.Value.ToString());
                    }
                return _sbAW.ToString();
            }
            // Builds a fresh map and swaps it in at the end, even after an error, so entries
            // parsed before a failure are kept and the rest are lost.
            set
            {
                var map = new Dictionary<AirspaceType, WarningMode>();
                try
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        var types = value.Split('|');
                        foreach (var type in types)
                        {
                            // Segments with no comma or a leading comma (commaPos <= 0) are
                            // skipped silently rather than raising an error.
                            var commaPos = type.IndexOf(',');
                            if (commaPos > 0)
                            {
                                var typeString = type.Substring(0, commaPos);
                                var valueString = type.Substring(commaPos + 1);
                                // Enum.Parse is case-sensitive here; an unknown name throws and
                                // ends parsing, and the catch logs the whole input.
                                var typeEnum = (AirspaceType)Enum.Parse(typeof(AirspaceType), typeString);
                                var valueEnum = (WarningMode)Enum.Parse(typeof(WarningMode), valueString);
                                // Add throws on a repeated airspace type, so
                                // "ClassB,PopUp|ClassB,Disabled" keeps only the first entry and
                                // logs a warning.
                                map.Add(typeEnum, valueEnum);
                            }
                        }
                    }
                } catch (Exception x) {
                    Log.Warn("AirspaceWarningSettingsData.Set() -exception: {0}, {1}", value, x.Message);
                }
                this.AirspaceWarningSettings = map;
            }
        }

        /// <summary>
        /// Returns the stored mode, or ShowButton when the type has no entry; mode starts as
        /// Disabled and is replaced only when the locked lambda runs.
        /// </summary>
        public WarningMode GetWarningModeForAirspaceType (AirspaceType airspaceType)
        {
            WarningMode mode  = WarningMode.Disabled;
            // When I was using just the AirspaceWarningSettings as the (non)threadsafe Lock target, exception shows up when adding.
            Lock.Execute(AirspaceWarningSettings, "Settings.GetWarningModeForAirspaceType", () => {
                if (!AirspaceWarningSettings.TryGetValue (airspaceType, out mode))
                    mode = WarningMode.ShowButton;
                }, 300);
            return  mode;
        }
        /// <summary>
        /// Adds or overwrites the mode for one type under the same lock the getter uses; the change
        /// is not saved until Save is called.
        /// </summary>
        public void SetWarningModeForAirspaceType (AirspaceType airspaceType, WarningMode mode)
        {
            Lock.Execute(AirspaceWarningSettings, "Settings.SetWarningModeForAirspaceType", () => {
                AirspaceWarningSettings[airspaceType] = mode;
                }, 300);
        }

        #endregion

        /// <summary>
        /// Replaced in OnConstructed by the value SetInstance returns, so the deserialized settings
        /// become the layer's active instance.
        /// </summary>
        public ElevationHighlightsLayer.ElevationHighlightsSettings ElevationHighlights { get; set; } = new ElevationHighlightsLayer.ElevationHighlightsSettings();

        public int LastPlannedCruiseAltitudeFeet = 3000;
        public int LastPlannedNumberAboard = 1;

        /// <summary>
        /// Built by CreateDefault for new instances; values from the file replace it during
        /// deserialization.
        /// </summary>
        public OpacitySettings Opacities = OpacitySettings.CreateDefault ();
        public int MapTerrainOpacity = 80;
        public int MapTerrainOpacity_Night = 80;
        public int MapAirspaceOpacity256 = 64;  // 25% opacity
        public bool ShowAdsbTowersOnMap = true;

        public bool ShowGlideRingOnMap = true;
        public bool ShowTerrainOnMap = true;
        /// <summary>
        /// Not persisted; OnConstructed rebuilds the store from CollisionAlertBaseline when it is
        /// null.
        /// </summary>
        [XmlIgnore]
        public Alerting.AlertSettingsStore Alerts { get; set; }
        public bool ShadeTerrainOnMap = true;

        public bool ShowTrafficOnMap = true;
        public bool ShowFixesOnMap = true;

        public Obstruction.IconSize ObstructionIconSize = Obstruction.IconSize.Medium;

        public bool DefaultToShowAptDiagrams = true;

        public string RealPlanOptions = "";

        /// <summary>
        /// XmlSerializer runs this constructor before applying file values, so the 2 NM default
        /// holds only when the file lacks VSTDistanceFromAirportNM.
        /// </summary>
        public Settings()
        {
            VSTDistanceFromAirportNM = 2;
        }


        #region RouteLayer colors

        /// <summary>
        /// Pass-through to RouteLayer's static settings string, so loading the file reconfigures
        /// route colors and saving reads their current state.
        /// </summary>
        public string RouteLineColors
        {
            get { return RouteLayer.AllSettings; }
            set { RouteLayer.AllSettings = value; }
        }

        #endregion

        #endregion

        #region Property Setters with side effects

        /// <summary>
        /// OUTPUT form that wx is displayed on user's screen.
        /// </summary>
        public string WxTextFormat
        {
            // Stores the boolean below as one of two words; any text other than "Decoded",
            // including unknown strings, turns raw display on.
            get { return ShowWxRawFormat ? "IncludeRaw" : "Decoded"; }
            set { ShowWxRawFormat = (value != "Decoded"); }
        }
        [XmlIgnore]
        public bool ShowWxRawFormat = true;

        #endregion

        #region Cached Serialization:   TimeSpan, XmlSerializer, and FilePath

        /// <summary>
        /// Written as an XML duration, e.g. 30 seconds becomes "PT30S"; XmlConvert.ToTimeSpan
        /// throws on badly formed text, which fails the whole Load.
        /// </summary>
        [XmlElement("AutoTrackInterval", DataType = "duration")]
        public string Xml_AutoTrackInterval
        {
            get { return XmlConvert.ToString(AutoTrackInterval); }
            set { AutoTrackInterval = XmlConvert.ToTimeSpan(value); }
        }

        /// <summary>
        /// Same duration round trip for the airspace alert lead time: five minutes is saved as
        /// "PT5M".
        /// </summary>
        [XmlElement("AirspaceAlertDistanceTime", DataType="duration")]
        public string Xml_AirspaceAlertDistanceTime
        {
            get {
                return XmlConvert.ToString(AirspaceAlertDistanceTime);
            }
            set {
                    AirspaceAlertDistanceTime = XmlConvert.ToTimeSpan(value);
            }
        }

        /// <summary>
        /// Const, so not serialized; combined with the user directory in FilePath.
        /// </summary>
        public const string FileName = "settings.xml";

        static string s_FilePath;
        /// <summary>
        /// Get the location of the settings file.
        /// </summary>
        static public string FilePath
        {
            // Built once and cached; UserDir is concatenated directly with the file name, with no
            // separator added here.
            get {
                if (s_FilePath == null)
                    s_FilePath = Constants.UserDir + FileName;
                return s_FilePath;
            }
        }

        /// <summary>
        /// Load the settings file into a new instance.
        /// </summary>
        static public Settings Load()
        {
            // The file is opened read-only and deserialized with the shared serializer; any error
            // is logged and treated like a missing file.
            string filePath = FilePath;
            Settings settings = null;

            bool doesFileExistY = false;
            try {
                doesFileExistY = Utilities.Paths.FileExists (filePath);
                if (doesFileExistY) {
                    using (var stream = new FileStream (filePath, FileMode.Open, FileAccess.Read)) {
                        Log.Info("Settings.Load() - serializer constructed");
                        settings = (Settings)Serializer.Deserialize (stream);
                        Log.Info("Settings.Load() - settings deserialized");
                        stream.Close();
                    }
                    // Runs only after a successful read, logging which map layers the user had on.
                    settings.LogLayerSettings();
                }
            } catch (Exception x)  {
                Log.Exceptions.Log ("LoadSettings Exception", x);
            }

            // Reached when the file is absent, unreadable, or fails to deserialize; the flag is
            // set only in the absent case.
            if (settings == null)
            {
                if (!doesFileExistY)
                    WasNoSettingsFilesOnStartup = true;
                settings = new Settings ();
                // A new or replacement settings object gets large fonts and pop-up alerts for six
                // airspace types, and is written to disk at once so the next start finds a file.
                settings.FontSizeRating = FontSizeRating.Large;
                settings.AirspaceWarningSettingsData = "TFR,PopUp|ClassB,PopUp|ClassC,PopUp|ClassD,PopUp|Restricted,PopUp|TFRStadium,PopUp";
                // Overwrites a corrupt file, since Save opens the path with FileMode.Create.
                settings.Save();
            }

            return settings;
        }

        static XmlSerializer s_Serializer;

        /// <summary>
        /// Built on first use and cached, since constructing an XmlSerializer for a type is costly
        /// and Load and Save both need it.
        /// </summary>
        static public XmlSerializer Serializer
        {
            get {
                if (s_Serializer == null)
                    s_Serializer = new XmlSerializer (typeof (Settings));
                return s_Serializer;
            }
        }

        /// <summary>
        /// Writes the whole object back to the settings file with the shared serializer; failures
        /// are logged with a limited logger and not rethrown.
        /// </summary>
        public void Save()
        {
            if (IsSavingDisabled)
                return;
            // Off the main thread, or while device sync is using the main path, the save is queued
            // for the next tick and every check runs again then.
            if (!CurrentState.IsMainThread || Updating.DeviceSynch.IsSyncingMainPath) {
                Platform.Instance.ExecuteOnNextTick (Save);
                return;
            }
            string filePath = FilePath;
            try {
                // FileMode.Create truncates any existing file before the new XML is written.
                var stream = new FileStream (filePath, FileMode.Create);
                    Serializer.Serialize (stream, this);
                stream.Close();
            } catch (Exception x) {
                Log.ErrorLimited("Unable to save settings: {0}", x);
            }
        }
        #endregion

        /// <summary>
        /// Must be called after Load; it normalizes the loaded values, subscribes Save to font-size
        /// changes, and builds the alert store, none of which Load does itself.
        /// </summary>
        public void OnConstructed()
        {
            // A Custom orientation from the file is not restored; startup always falls back to
            // North Up in that case.
            if (MapOrientation == Map.OrientationMode.Custom)
                SetMapOrientation ("Settings.Construct", Map.OrientationMode.NorthUp);

            if (FontSizeRating == FontSizeRating.NotSet)
                FontSizeRating = FontSizeRating.Large;

            // Each call adds another subscription, so calling this twice makes a font change save
            // twice.
            Fonts.UserSelectedSizeChanged += Save;
            ElevationHighlights = ElevationHighlightsLayer.ElevationHighlightsSettings.SetInstance (ElevationHighlights);
            // Alerts is XmlIgnore, so after a load it is null and gets rebuilt from the saved
            // collision baseline.
            if (Alerts == null)
            {
                var alerts = AlertSettingsStore.LoadBaseline (CollisionAlertBaseline);
                SetAlerts(alerts);
            }
        }
        /// <summary>
        /// Stores the new traffic baseline and reapplies the current alert store; if Alerts is
        /// still null, SetAlerts returns and only the baseline changes.
        /// </summary>
        public void SetTrafficAlerts (BaselineMode trafficAlertsMode)
        {
            TrafficAlertBaseline = trafficAlertsMode;
            SetAlerts(Alerts);
        }
        /// <summary>
        /// Installs a store as the active alert settings; when the traffic baseline differs from
        /// the store's own baseline, the air-traffic section of every phase is taken from a store
        /// loaded for the traffic baseline.
        /// </summary>
        public void SetAlerts(AlertSettingsStore alerts)
        {
            if (alerts == null)
                return;
            // Setting the baseline through the property means a DefaultValuesUnknown store becomes
            // Moderate and turns collision pop-ups off.
            CollisionAlertBaseline = alerts.Baseline;
            if (CollisionAlertBaseline != TrafficAlertBaseline)
            {
                // Load the traffic alert data to steal from.
                if (_trafficAlerts == null || _trafficAlerts.Baseline != TrafficAlertBaseline)
                    _trafficAlerts = AlertSettingsStore.LoadBaseline (TrafficAlertBaseline);
            }
            else
                _trafficAlerts = null;
            // Phase thresholds and the shared instance are set before the air-traffic copy below,
            // and the copy writes into this same object.
            Alerts = alerts;
            FlightPhaseManager.SetPhaseThresholds(Alerts.PhaseThresholds);
            AlertSettingsStore.SetInstance(Alerts);
            // Falls back to 500 ft when the cruise phase has no obstruction settings.
            Obstruction.Layer.InformClearance
                = alerts.Cruise.Obstructions != null
                ? alerts.Cruise.Obstructions.Inform.Clearance
                : Altitude.FromFeet(500);
            // Copies the air-traffic section for all seven phases, so switching only the traffic
            // baseline keeps every other alert from the collision baseline.
            if (_trafficAlerts != null)
            {
                alerts.Takeoff_Low.AirTraffic      = _trafficAlerts.Takeoff_Low.AirTraffic;
                alerts.Takeoff_High.AirTraffic     = _trafficAlerts.Takeoff_High.AirTraffic;
                alerts.Takeoff_Aligned.AirTraffic  = _trafficAlerts.Takeoff_Aligned.AirTraffic;
                alerts.Cruise.AirTraffic           = _trafficAlerts.Cruise.AirTraffic;
                alerts.Landing_Low.AirTraffic      = _trafficAlerts.Landing_Low.AirTraffic;
                alerts.Landing_High.AirTraffic     = _trafficAlerts.Landing_High.AirTraffic;
                alerts.Landing_Aligned.AirTraffic  = _trafficAlerts.Landing_Aligned.AirTraffic;
            }
        }


        #region Sound Volume

        /// <summary>
        /// Pass-through to the platform volume; nothing is stored in this object, so the file value
        /// is pushed to the platform on load.
        /// </summary>
        public float SoundVolume { 
            get { return Platform.Instance.UserVolume; }
            set {           Platform.Instance.UserVolume = value; }
        }

        #endregion

        #region DownloadSelections

        /// <summary>
        /// What's downloaded, checkbox selections.
        /// </summary>
        public string DownloadSelections { get; set; }

        /// <summary>
        /// Auto-property persisted directly; false unless the file sets it.
        /// </summary>
        public bool EnableInFlightWeatherUpdates { get; set; }

        #region DownloadLowResolutionChartRaster - low res satellite imagery

        /// <summary>
        /// Set to true to download low resolution data, false to download high-resolution
        /// </summary>
        public bool DownloadLowResolutionChartData { get; set; }

        #endregion

        #endregion

        #region Alert Levels

        /// <summary>
        /// Are collisions alerts (popup or audio) all disabled?
        /// </summary>
        [XmlIgnore]
        public bool AreAllCollisionAlertsDisabled {
            // True only when obstruction, collision and traffic pop-ups are all off.
            get {
                return !ObstructionAlertPopupsEnabled
                    && !CollisionAlertPopupsEnabled
                    && !TrafficAlertPopupsEnabled;
            }
        }
        /// <summary>
        /// Baseline for configuring alerts.
        /// Note: This is a "property set function", not just a property.  It's inconvenient, but this logic doesn't belong at a lower level.
        /// </summary>
        public BaselineMode CollisionAlertBaseline {
            // Setting DefaultValuesUnknown stores Moderate and disables collision pop-ups, so the
            // unknown value is never kept.
            get { return _collisionAlertBaseline; }
            set {
                _collisionAlertBaseline = value;
                if (_collisionAlertBaseline == BaselineMode.DefaultValuesUnknown)
                {
                    _collisionAlertBaseline = BaselineMode.Moderate;
                    CollisionAlertPopupsEnabled = false;
                }
            }
        }
        /// <summary>
        /// Same normalization as the collision baseline: an unknown baseline becomes Moderate with
        /// traffic pop-ups turned off.
        /// </summary>
        public BaselineMode TrafficAlertBaseline
        {
            get { return _trafficAlertBaseline; }
            set {
                _trafficAlertBaseline = value;
                if (_trafficAlertBaseline == BaselineMode.DefaultValuesUnknown)
                {
                    _trafficAlertBaseline = BaselineMode.Moderate;
                    TrafficAlertPopupsEnabled = false;
                }
            }
        }

#endregion

        #region IntendedTrackLine

        /// <summary>
        /// Write-only shim for an older boolean setting: "true" or "false" in any case maps to
        /// AlwaysShow or NeverShow; other text is ignored and nothing is written back.
        /// </summary>
        [DefaultValue(null)]
        public string IsIntendedTrackLineEnabled
        {
            get { return null; }
            set {
                    if (!string.IsNullOrEmpty(value)) {
                        var val = value.ToLower();
                        if      (val == "true")  IntendedTrackLineMode = IntendedTrackLineMode.AlwaysShow;
                        else if (val == "false") IntendedTrackLineMode = IntendedTrackLineMode.NeverShow;
                    }
                }
        }

        #endregion

        #region AHRS to Levil

        /// <summary>
        /// Default of 2 comes from the constructor, not an initializer.
        /// </summary>
        public int VSTDistanceFromAirportNM { get; set; }

        public bool IncludeMilitaryFreqs {
            get { return _includeMilitaryFreqs;  }
            set { _includeMilitaryFreqs = value; }
        }

        public int AHRSRollAlertThreshold {
            get { return _AHRSRollAlertThreshold; }
            set { _AHRSRollAlertThreshold = value; }
        }

        public int AHRSPitchAlertThreshold
        {
            get { return _AHRSPitchAlertThreshold; }
            set { _AHRSPitchAlertThreshold = value; }
        }

        public int PitchAdjustment {
            get { return _PitchAdjustment;  }
            set { _PitchAdjustment = value; }
        }

        public int RollAdjustment {
            get { return _RollAdjustment;  }
            set { _RollAdjustment = value; }
        }

        #endregion

        #region GPS

        public bool UseADSBGpsIfAvailable {
            get { return _UseADSBGpsIfAvailable; }
            set { _UseADSBGpsIfAvailable = value;}
        }
        
        #endregion

        #region GENERAL APP

        /// <summary>
        /// Auto-property saved directly; the meaning of each number is up to the code that formats
        /// coordinates.
        /// </summary>
        public int LatLonFormatPref { get; set; }

        public bool IsCourseLineEnabled { get; set; }

        #region Timers

        /// <summary>
        /// Proxies the timer module's serialized text; assigning it during load also reloads the
        /// timers, so the order of this element matters only to that module.
        /// </summary>
        public string Timers {
            get  {
                return iTimer.SerializedTimers;
            }
            set {
                iTimer.SerializedTimers = value;
                iTimer.LoadTimers();
            }
        }
        #endregion

        #region units/display

        /// <summary>
        /// Pass-through to Distance's static display mode, so loading the file changes how
        /// distances are shown everywhere.
        /// </summary>
        public Distance.DisplayModeEnum DistanceDisplayMode {
            get { return Distance.DisplayMode; }
            set  { Distance.DisplayMode = value; }
        }

        public DistanceRingsENUM DistanceRings {
            get { return _distanceRings; }
            set { _distanceRings = value;}
        }

        public bool ShowTimeOnDistanceRings {
            get { return _showTimeOnDistanceRings; }
            set { _showTimeOnDistanceRings = value; }
        }

        public int AirportInfoFontSize {
            get { return  _airportInfoFontSize; }
            set { _airportInfoFontSize = value; }
        }

        /// <summary>
        /// No local storage: reads and writes the Fonts static, and OnConstructed turns NotSet into
        /// Large.
        /// </summary>
        public FontSizeRating  FontSizeRating {
            get { 
                    return  Fonts.UserSelectedSize;
            }
            set {
                    Fonts.UserSelectedSize = value;
                }
        }

        /// <summary>
        /// Normalizes the stored flag-plus-name string: "true"/"True" becomes "+Default",
        /// "false"/"False" becomes "-Default", null or empty becomes "-", and other text is kept as
        /// given.
        /// </summary>
        public string ShowCustomLocationsOnMap
        {
            get {
                return _showCustomLocationsOnMap;
            }
            set {
                if (value == "true" || value == "True")
                    _showCustomLocationsOnMap = "+Default";
                else if (value == "false" || value == "False")
                    _showCustomLocationsOnMap = "-Default";
                else if (value != null && value.Length == 1 && (AviationMap.Instance == null || AviationMap.Instance.RenderGisMapCount == 0))
                    _showCustomLocationsOnMap = value[0] + "Default";
                else if (value == null || value.Length < 1)
                    _showCustomLocationsOnMap = "-";
                else
                    _showCustomLocationsOnMap = value;
            }
        }
        /// <summary>
        /// Reads and flips only the first character, keeping the name: turning "-Default" on gives
        /// "+Default"; nothing changes when the flag already matches.
        /// </summary>
        [XmlIgnore]
        public bool AreCustomLocationsShown {
            get {
                // Assumes the string is not empty, which the ShowCustomLocationsOnMap setter and
                // the "-Default" initial value ensure.
                return _showCustomLocationsOnMap [0] == '+';
            }
            set {
                if (AreCustomLocationsShown == value)
                    return;
                string sign = value ? "+" : "-";
                if (_showCustomLocationsOnMap.Length == 1)
                    _showCustomLocationsOnMap = sign;
                else
                    _showCustomLocationsOnMap = sign + _showCustomLocationsOnMap.Substring(1);
            }
        }

        /// <summary>
        /// Pass-through to CustomLocation's static display quantity.
        /// </summary>
        public CustomLocation.DispQuant CustomLocDispQnty {
            get { return CustomLocation.DisplayQuantity; }
            set {          CustomLocation.DisplayQuantity = value; }
        }

        public bool BlinkingSUAs {
            get { return _blinkingSUAs; }
            set { _blinkingSUAs = value;}
        }

        public int LatLonType {
            get { return _LatLonType; }
            set { _LatLonType = value;}
        }

        public bool ShowFlightTrails {
            get { return _showFlightTrails; }
            set { _showFlightTrails = value;}
        }

        public CompassSettingENUM CompassSetting {
            get { return _compassSetting; }
            set { _compassSetting = value;}
        }

        /// <summary>
        /// XmlIgnore on the property means this flag is never saved and starts false each run.
        /// </summary>
        [XmlIgnore]
        public bool ShowHistoricFlightTrails {
            get { return _showHistoricFlightTrails; }
            set { _showHistoricFlightTrails = value;}
        }

        public bool AutoDisplayAirportsWhenOnGround {
            get { return _autoDisplayAirportsWhenOnGround; }
            set { _autoDisplayAirportsWhenOnGround = value; }
        }
        #endregion

        #region Autorouting

        /// <summary>
        /// Check box on NEW tourbuilderView: User check box for default 'Include Helicopter routes'.
        /// </summary>
        [DefaultValue(false)]
        public bool DownloadHELO {
            // The aircraft profile is updated only on a real change; loading false leaves it
            // untouched because the field already starts false.
            get { return _DownloadHELO; }
            set {
                if (_DownloadHELO != value)
                {
                    _DownloadHELO = value;
                    AircraftProfile.IsCurrentHeloAllowed = value;
                }
            }
        }

        #endregion

        #region Aircraft Profile

        public string AircraftProfileName { get; set; }

        public int EstimatedSpeedKnots { get; set; }

        public double EstimatedFuelBurn { get; set; }

        /// <summary>
        /// Ex: Diamond DA40 CS: 1040 fpm.
        /// </summary>
        public int TargetClimbRateFPM { get; set; }

        /// <summary>
        /// Ex: Diamond DA40 CS: 800 fpm.
        /// </summary>
        public int TargetDescentRateFPM { get; set; }

        #endregion

        #region SUA Stuff

        public SuaHighlightType SUA_MOA {
            get { return _SUA_MOA;}
            set { _SUA_MOA = value;}
        }

        public SuaHighlightType SUA_Prohibited {
            get { return _SUA_Prohibited; }
            set { _SUA_Prohibited = value; }
        }

        public SuaHighlightType SUA_Restricted {
            get { return _SUA_Restricted; }
            set {           _SUA_Restricted = value; }
        }

        public SuaHighlightType SUA_Warning {
            get { return _SUA_Warning; }
            set { _SUA_Warning = value;}
        }

        public SuaHighlightType SUA_Alert {
            get { return _SUA_Alert; }
            set { _SUA_Alert = value;}
        }

        public SuaHighlightType SUA_TFR {
            get { return _SUA_TFR; }
            set {           _SUA_TFR = value; }
        }

        public SuaHighlightType SUA_TFRStadium {
            get { return _SUA_TFRStadium; }
            set {           _SUA_TFRStadium = value; }
        }

        #endregion

        #region Map Orientation

        public Map.OrientationMode MapOrientation {
            get { return _MapOrientation; }
            set { _MapOrientation = value; }
        }

        /// <summary>
        /// Updates the stored orientation and, if a map exists, applies it to the live map at once;
        /// the MapOrientation property only stores the value.
        /// </summary>
        public void SetMapOrientation (string reason, Map.OrientationMode orientation)
        {
            _MapOrientation = orientation;
            if (CurrentState.AviationMap != null)
                CurrentState.AviationMap.Orientation = orientation;
        }

        #endregion

        #region Fuel Prices

        #region Fuel Units

        /// <summary>
        /// Liters and any unlisted value fall to "L".
        /// </summary>
        public string FuelUnitAbbrev {  get {
                switch (FuelingUnit)
                {
                    case FuelingUnits.Gallons:  return "gal"; 
                    case FuelingUnits.Pounds:   return "lbs";
                    default:                    return "L";  // Default
                }
            }
        }

        #endregion

        #endregion

        #region Bearing Settings

        /// <summary>
        /// Pass-through to the static DistanceBearing flag, so loading the file switches bearing
        /// mode app-wide.
        /// </summary>
        public bool MagneticBearings {
            get { return DistanceBearing.MagneticBearings;  }
            set { DistanceBearing.MagneticBearings = value; }
        }

        #endregion

        #region SHORTCUT/INFO Box Settings

        public bool AllowDragRoute {
            get { return true; }
            set { _allowDragRoute = value; }
        }

        #endregion

        #region Ghost, unreceived, and filtering?

        /// <summary>
        /// Saved via this property; ghost-traffic detection starts enabled.
        /// </summary>
        public bool DetectGhostTraffic {
            get { return _detectGhostTraffic; }
            set { _detectGhostTraffic = value; }
        }

        #endregion

        #region USER/Misc -- ?

        /// <summary>
        /// Clamped to 12..255, including values from the file: 5 becomes 12 and 300 becomes 255.
        /// </summary>
        public int FadedAlpha {
            get { return _fadedAlpha; }
            set { _fadedAlpha = MathUtil.Clamp(value, 12, 255);  }
        }

        #endregion

        #region Airport Zone Proximity Alert

        /// <summary>
        /// Public property, so it is saved even though its backing field is XmlIgnore.
        /// </summary>
        public bool ConsiderAnyAirportForAirportZone {
            get { return _ConsiderAnyAirportForAirportZone;  }
            set { _ConsiderAnyAirportForAirportZone = value; }
        }

        #endregion

        #region Airplane Position Icon

        /// <summary>
        /// Lazily defaults to "Airplane", so the saved XML always has a value once this getter has
        /// run.
        /// </summary>
        public string PositionIcon {
            get {
                        if (_positionIcon == null) {
                            Log.Info ("Defaulting PositionIcon to 'Airplane'.");
                            _positionIcon = "Airplane";
                        }
                        return _positionIcon;
                    }
            // Assigning the current value does nothing; the first assignment, from null as during
            // deserialization, only updates the vertical-profile icon.
            set {
                    if (_positionIcon == value)
                        return;
                    bool isSettingAgain = _positionIcon != null;
                    Log.Info("Setting PositionIcon: {0} => {1}", _positionIcon, value);
                    _positionIcon = value;
                    Elevations.VerticalProfileRenderer.CurrentProjectionRenderer.SetAirplaneIcon(_positionIcon);
                    // Later changes also save, reload the map's airplane icon from the images
                    // folder, and rebind settings; if the getter has already defaulted the field,
                    // even the first explicit set takes this path.
                    if (isSettingAgain)
                    {
                        Save();
                        CurrentState.AviationMap.AirplaneLayer.ConfigureIcon (Constants.ImagesDir + "PositionIcons/", CurrentState.Settings.PositionIcon);
                        CurrentState.App.BindSettings();
                    }
                }
        }
        [XmlIgnore]
        private string _positionIcon;

        #endregion

        #region Glide Range

        /// <summary>
        /// Pass-through to the glide-range layer's static state; the settings object keeps no copy.
        /// </summary>
        public bool GlideThrob {
            get { return AirplaneLayer.GlideRange.IsThrobbingEnabled; }
            set { AirplaneLayer.GlideRange.IsThrobbingEnabled = value; }
        }

        public bool GlideThickLines {
            get { return AirplaneLayer.GlideRange.UseThickLines; }
            set { AirplaneLayer.GlideRange.UseThickLines = value; }
        }

        /// <summary>
        /// Nullable so the file can leave the danger-ring default unset.
        /// </summary>
        public bool? GlideShowRed {
            get { return AirplaneLayer.GlideRange.DefaultShowDangerRing; }
            set { AirplaneLayer.GlideRange.DefaultShowDangerRing = value; }
        }

        #endregion

        #region Wifi Settings

        /// <summary>
        /// Default: Wifi.Brand.AutoDetect
        /// </summary>
        public Wifi.Brand SelectedWifiDevice {
            get {   return _selectedWifiDevice;     }
            // Value 12 is stored as value 9, and UnknownType as AutoDetect, so the chosen device
            // always matches an entry the UI lists.
            set {
                    // Change whatever gets passed in to whatever is in the UI.
                    if (value == Wifi.Brand.NavWorxNew)
                    {
                        _selectedWifiDevice = Wifi.Brand.NavWorx;
                        return;
                    }
                    else if (value == Wifi.Brand.UnknownType)
                        value = Wifi.Brand.AutoDetect;
                    _selectedWifiDevice = value;
                }
        }

        /// <summary>
        /// Nested holder for the device enum and lookups that turn a device into a display label or
        /// a UDP port.
        /// </summary>
        public class Wifi
        {
            #region Wifi related Enums

            /// <summary>
            /// Saved by member name, not number, so renaming a member would break older files while
            /// renumbering would not.
            /// </summary>
            public enum Brand
            {
                None            = 0,
                SkyRadar        = 1,
                Clarity         = 2,
                Stratus_Beta    = 3,
                Levil_AHRS      = 4,
                iLevil          = 5,
                SkyGuardTWX_Receiver = 6,
                SkyGuardTWX_VisionPro_Transceiver = 7,
                Dual_XGPS = 8,
                NavWorx = 9,
                Pathfinder = 10,
                FreeFlight = 11,
                NavWorxNew = 12,
                LynxL3 = 13,
                Stratux = 14,
                Dynon_SkyView = 15,
                StratusIII = 16,
                XPlane = 17,
                Avidyne5xx = 18,

                AutoDetect = -1,
                UnknownType = 99,                          
            }

            #endregion

            #region Wifi related, public Functions

            /// <summary>
            /// Maps each device to its display label; members with no case, such as UnknownType,
            /// get the generic label.
            /// </summary>
            static public string GetBrandText(Wifi.Brand brand)
            {
                switch (brand)
                {
                    case Brand.AutoDetect:                        return "AUTO-DETECT";                    
                    case Brand.None:                              return "None";
                    case Brand.Clarity:                           return "Clarity";
                    case Brand.Dual_XGPS:                         return "Dual XGPS";
                    case Brand.FreeFlight:                        return "FreeFlight";
                    case Brand.Stratux:                           return "Stratux / FlightBox";
                    case Brand.StratusIII:                           return "Stratus III";
                    case Brand.iLevil:                            return "iLevil";
                    case Brand.Levil_AHRS:                        return "Levil AHRS";
                    // Values 9 and 12 share one label, matching how the SelectedWifiDevice setter
                    // folds 12 into 9.
                    case Brand.NavWorx:
                    case Brand.NavWorxNew:                        return "NavWorx";
                    case Brand.Pathfinder:                        return "Pathfinder";
                    case Brand.SkyGuardTWX_Receiver:              return "SkyGuardTWX Receiver";
                    case Brand.SkyGuardTWX_VisionPro_Transceiver: return "SkyGuardTWX Transceiver";
                    case Brand.SkyRadar:                          return "SkyRadar";
                    case Brand.Stratus_Beta:                      return "Stratus v1";
                    case Brand.LynxL3:                            return "Lynx by L3";
                    case Brand.Dynon_SkyView:                     return "Dynon SkyView";
                    case Brand.Avidyne5xx:                        return "Avidyne";
                }
                return "Generic / unidentified";
            }

            /// <summary>
            /// Gives the UDP port to listen on for a device; several devices share a port, and
            /// unlisted members such as None, AutoDetect and UnknownType get 4000.
            /// </summary>
            static public int GetUdpPortByBrand(Wifi.Brand brand)
            {
            switch (brand)
            {
                case Wifi.Brand.Clarity:                             return 4000;
                case Wifi.Brand.SkyRadar:
                case Wifi.Brand.SkyGuardTWX_Receiver:
                case Wifi.Brand.SkyGuardTWX_VisionPro_Transceiver:   return 43211;
                case Wifi.Brand.Stratus_Beta:                                           return 41502;
                case Wifi.Brand.Levil_AHRS:                          return 46400;
                case Wifi.Brand.iLevil:                              return 43211;
                case Wifi.Brand.LynxL3:                              return 43211;
                case Wifi.Brand.NavWorx:                             return 4000;
                case Wifi.Brand.Pathfinder:                          return 43211;
                case Wifi.Brand.FreeFlight:                          return 4000;
                case Wifi.Brand.Stratux:                             return 4000;
                case Wifi.Brand.StratusIII:                          return 4000;
                case Wifi.Brand.Avidyne5xx:                          return 4000;
                case Wifi.Brand.Dynon_SkyView:                       return 8384;  // Default for Dynon
            }

                return 4000;
            }
            #endregion
        }

        #endregion

        #region Briefing / Pilot Info

        /// <summary>
        /// False matches the DefaultValue, so the element is written only when the legacy format is
        /// on.
        /// </summary>
        [DefaultValue(false)]
        public bool UseLegacyBriefingFormat;
        /// <summary>
        /// Pilot details are plain public fields saved as given; null values are left out of the
        /// XML.
        /// </summary>
        public string PilotName;
        public string PilotAddress;
        public string PilotPhone;
        public string PilotHomeBase;
        public string PilotFssAccountName;

        #endregion

        
        #region Layer Config

        /// <summary>
        /// Map layer toggles saved directly; all start off for a new install.
        /// </summary>
        public bool ShowWeatherOnMap = false;
        public bool ShowPlatesOnMap = false;
        public bool ShowFuelPricesOnMap = false;
        public bool ShowObstructionsOnMap = false;
        public bool ShowSketchesOnMap = false;
        public bool ShowNexradOnMap = false;
        /// <summary>
        /// Enum for ShowObstructions-."Model/Filter".
        /// int because it holds onto enum byte bits.    0:AirportView, 1:Route, 2:Terrain, 3:Any
        /// </summary>
        public int  FilterObstructions;
        public bool AutoExtendRunways;
        public bool DefaultPlatesToFullscreenMode = false;
        public bool DefaultDiagramsToFullscreenMode = false;
        public bool GeoHashPhrasesOn = false;
        public bool IsDeviceSyncingDisabled = false;

        public string MapSketchName;

        #endregion

        #region Dump Layer Configuration

        /// <summary>
        /// Writes one log line naming the enabled layers, each followed by a comma except
        /// obstructions, e.g. "LAYER CONFIG: wx,terrain,".
        /// </summary>
        public void LogLayerSettings()
        {
            Log.Info("LAYER CONFIG: "
                + (ShowNexradOnMap ? "nexrad," : "")
                + (ShowWeatherOnMap ? "wx,"     : "")
                + (ShowPlatesOnMap ? "plates,"  : "")
                + (ShowFuelPricesOnMap ? "fuel,": "")
                + (ShowTerrainOnMap ? "terrain,": "")
                + (ShowObstructionsOnMap ? "obstr" : "")
                );
        }

        #endregion

        #region XML Enums

        /// <summary>
        /// These nested enums are saved by member name; renaming a member makes files holding the
        /// old name fail to deserialize.
        /// </summary>
        public enum DistanceRingsENUM  {None, FixedRings, DynamicRing}
        public enum CompassSettingENUM { None, CourseLine, CompassRose };
        public enum FuelingUnits {  Gallons, Pounds, Liters };
        public enum SuaHighlightType { Hidden, Shaded, Outlined, ShadedOutlined, OutlinedTransparent }

        #endregion

        #endregion
    }
}
