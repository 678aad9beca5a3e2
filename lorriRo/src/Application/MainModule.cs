/*
 * Builds and connects the application's long-lived services in one call to Load, exposing them
 * through public fields and through the static Instance that the constructor sets. In update-only
 * mode only the GPS is created and initialized. Otherwise the NMEA settings repository, airspace
 * alerts, gyro controller, GPS, weather controller and ADS-B objects are created so that each
 * object exists before anything that takes it. The ADS-B device's AHRS, LEVIL and SkyGuard
 * callbacks go to the gyro controller and SkyGuard handlers, so incoming device data reaches them
 * directly.
 */
using lorriRo.Adsb;
using lorriRo.Data;
using lorriRo.MapControls;
using lorriRo.MapLayers;
using lorriRo.SerialDevices;

namespace lorriRo.Application
{
  /// <summary>
  /// Load IoC components relative to lorriRo, and provide specializations.
  /// </summary>
  internal class MainModule
  {
    /// <summary>
    /// Points at the most recently constructed module, and other code reaches these services
    /// through it.
    /// </summary>
    public static MainModule Instance;

    public XmlFileRepository<NmeaOutputPortSettings> NmeaOutputPortSettingsRepo;

    public AirspaceAlertControl AirspaceAlertControl;
    public AdsbMessageParser AdsbMessageParser;

    public Radar.MapLayer RadarLayer;
    public NexradLayer NexradLayer;
    public TrafficLayer TrafficLayer;
    public GyroController GyroController;

    public GPS GPS;
    public AdsbDevice AdsbDevice;
    public AdsbController AdsbController;
    readonly string NMEA_OUTPUT_SETTINGS_PATH = Constants.UserDir + "nmeaOutputSettings.xml";
    public NmeaOutputController NmeaOutputController;
    public NmeaReceiver NmeaReceiver;

    public MainModule()
    {
      Instance = this;
    }

    public void Load()
    {
      // The early return leaves every field except GPS null, so code running in update-only mode
      // cannot use the other services.
      if (Constants.IsUpdateOnlyMode)
      {
        GPS = new GPS();
        GPS.Initialize();
        return;
      }

      NmeaOutputPortSettingsRepo = new XmlFileRepository<NmeaOutputPortSettings>(NMEA_OUTPUT_SETTINGS_PATH);

      AirspaceAlertControl = new AirspaceAlertControl();

      GyroController = new GyroController();

      BootLog.Instance.Add("Initializing GPS...");
      GPS = new GPS();
      GPS.Initialize();
      BootLog.Instance.Add("GPS Initialized.");

      
      // Adsb, Weather
      CurrentState.WeatherController =
        new Weather.Controller(Constants.DataDir + "metars.qtr", Constants.DataDir + "tafs2.qtr", Constants.DataDir + "winds.qtr");
      
      AdsbMessageParser = new AdsbMessageParser();
      AdsbDevice = new AdsbDevice();
      // The parser and the weather controller must be created before this call because Initialize
      // receives both of them.
      AdsbDevice.Initialize(AdsbMessageParser, CurrentState.WeatherController);
      // Plain assignment replaces any handler already on these two delegates, unlike the +=
      // subscriptions below.
      AdsbDevice.AHRSReceived = GyroController.AHRS_Received;

      AdsbDevice.PathfinderAHRSReceived = GyroController.PathfinderAhrsReceived;
      AdsbDevice.LEVILDataReceived += GyroController.LevilAhrsReceived;
      AdsbDevice.iLEVILDataReceived += GyroController.iLevilDataReceived;

      AdsbDevice.SkyGuardTwxDataReceived += SkyGuardTWXController.SkyGuardTwxDataReceived;
      AdsbDevice.SkyGuardTwxACKReceived += SkyGuardTWXController.SkyGuardTwxACKReceived;
      AdsbDevice.SkyGuardStatusMessageReceived += SkyGuardTWXController.StatusMessageReceived;

      AdsbController = new AdsbController(AdsbMessageParser, AdsbDevice);

      // Takes the GPS and the settings repository created above, so it has to come after both.
      NmeaOutputController = new NmeaOutputController(GPS, NmeaOutputPortSettingsRepo);
      NmeaReceiver = new NmeaReceiver();
    }
  }

}
