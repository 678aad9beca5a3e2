using System;
using System.IO;


namespace lorriRo.Updating
{
    class UpdaterConstants
    {
        /// <summary>
        /// Reads optional key=value overrides from WebUpdateConstants.txt next to the running file.
        /// Keys are matched case-insensitively and values are trimmed. Lines without '=' or
        /// starting with '=' are skipped, and a later line overrides an earlier one. Recognised:
        /// LicenseFileRequestUrl; SECURE_PROTOCOL and SITE_BASEURL (the site of the licence and
        /// sync server: the URLs built on them follow); AccessTestUrl, ProductionVersionsUrl and
        /// PlannerServiceUrl, FilingServiceUrl, DataServerUrl, TimeServerUrl, GeocodingUrl. This is the setting that points the servers elsewhere (a test or
        /// the start command points them at 127.0.0.1).
        /// </summary>
        private static bool Initialize()
        {
            string overridesFilename = lorriRo.Utilities.Paths.PathCombine(Path.GetDirectoryName(lorriRo.Log.GetRunningFilename()), "WebUpdateConstants.txt");
            string oldSite = SECURE_PROTOCOL + SITE_BASEURL;
            bool isLicenseUrlSet = false;
            if (File.Exists(overridesFilename))
            {
                string[] lines = TextUtility.ReadTextFileLines(overridesFilename);
                foreach (string line in lines)
                {
                    int separatorPos = line.IndexOf("=");
                    if (separatorPos > 0)
                    {
                        string lineToken = line.Substring(0, separatorPos).Trim().ToLower();
                        string lineValue = line.Substring(separatorPos + 1).Trim();

                        if (lineToken == "LicenseFileRequestUrl".ToLower())
                        {
                            LicenseFileRequestUrl = lineValue;
                            isLicenseUrlSet = true;
                        }
                        else if (lineToken == "SECURE_PROTOCOL".ToLower())
                            SECURE_PROTOCOL = lineValue;
                        else if (lineToken == "SITE_BASEURL".ToLower())
                            SITE_BASEURL = lineValue;
                        else if (lineToken == "AccessTestUrl".ToLower())
                            AccessTestUrl = lineValue;
                        else if (lineToken == "ProductionVersionsUrl".ToLower())
                            ProductionVersionsUrl = lineValue;
                        else if (lineToken == "PlannerServiceUrl".ToLower())
                            PlannerServiceUrl = lineValue;
                        else if (lineToken == "FilingServiceUrl".ToLower())
                            FilingServiceUrl = lineValue;
                        else if (lineToken == "DataServerUrl".ToLower())
                            DataServerUrl = lineValue;
                        else if (lineToken == "TimeServerUrl".ToLower())
                            TimeServerUrl = lineValue;
                        else if (lineToken == "GeocodingUrl".ToLower())
                            GeocodingUrl = lineValue;
                    }
                }
            }
            string newSite = SECURE_PROTOCOL + SITE_BASEURL;
            if (newSite != oldSite)
            {
                if (!isLicenseUrlSet)
                    LicenseFileRequestUrl = newSite + LicenseFileRequestUrl.Substring(oldSite.Length);
                UserUploadRequestUrl = newSite + UserUploadRequestUrl.Substring(oldSite.Length);
                UserDownloadRequestUrl = newSite + UserDownloadRequestUrl.Substring(oldSite.Length);
            }
            return true;
        }

        public static string SECURE_PROTOCOL = "https://";

        public static string SITE_BASEURL = "server.vendor.example";

        /// <summary>
        /// "[serial]" is a placeholder left in the URL for the caller to fill in.
        /// </summary>
        public static string LicenseFileRequestUrl = SECURE_PROTOCOL + SITE_BASEURL + "/desktopmodules/ap.navupdates/GetLicenseBySerialNumber.aspx?portalid=0&serial=[serial]";

        public static string UserUploadRequestUrl = SECURE_PROTOCOL + SITE_BASEURL + "/DesktopModules/iFlyLicensing/SyncUpload.aspx";
        public static string UserDownloadRequestUrl = SECURE_PROTOCOL + SITE_BASEURL + "/DesktopModules/iFlyLicensing/SyncDownload.aspx";


        /// <summary>A page that answers "SITEACCESSOKAY" when the update site can be reached.</summary>
        public static string AccessTestUrl = "http://www.efb-updates.example/accesstest.htm";
        /// <summary>The list of the current app versions, read by the new-version check.</summary>
        public static string ProductionVersionsUrl = "http://www.efbvendor.example/CurrentProductionVersions.txt";
        /// <summary>The flight-planning web service the flight plans sync with (method name appended).</summary>
        public static string PlannerServiceUrl = "https://www.solmedexplanner.com/API/AppService.asmx/";
        /// <summary>The data and weather server, when the user has not chosen one (Manifest.GlobalServerBaseUrl).</summary>
        public static string DataServerUrl = "http://data.server.example/";
        /// <summary>The flight service that files plans and gives briefings (command appended).</summary>
        public static string FilingServiceUrl = "https://flight-service.example/api/";
        /// <summary>The page that answers the UTC time as "yyyy.M.d.H.m.s" (Time.SynchOnlineUtcTime).</summary>
        public static string TimeServerUrl = "http://www.timeserver.example/timesimple.aspx";
        /// <summary>The address geocoding service, with its key ("&amp;address=..." appended).</summary>
        public static string GeocodingUrl = "https://maps.googleapis.com/maps/api/geocode/json?key=YOUR_GOOGLE_MAPS_API_KEY";

        public static string LocalDownloadTestFile = "http://192.168.1.99/dnn5/LocalDownloadsEnabled.txt";

        public const string LicenseComponentName = "License";

        /// <summary>
        /// Static fields initialise in textual order, so this runs after LicenseFileRequestUrl gets
        /// its default and can override it. Moving this above that field would let the default
        /// overwrite the override.
        /// </summary>
        public static bool Initialized = Initialize();


        // The specific files we expect to find inside the weather zip files.
        public static string[] WeatherUpdateFiles = new [] { "metars.bin",
                                                             "tfrs.xml",
                                                             "tfrs.str",
                                                             "metars.qtr",
                                                             "tafs2.qtr",
                                                             "winds.qtr",
                                                             "weatherversion.txt" };

        public static string ManifestFileName = "manifest2.xml";

        public static string UpdatePackageFileBaseName = "iFlyUpdatePackage";
        public static string UpdatePackageFileExtension = ".zip";
        public static string UpdatePackageFileExtension2 = ".ifly";
        /// <summary>
        /// Built from the fields above during static initialisation, so changing the base name or
        /// extension later at runtime does not update it.
        /// </summary>
        public static string UpdatePackageDefaultFilename = UpdatePackageFileBaseName + UpdatePackageFileExtension;
        public static string[] UpdatePackageFileExtensions = new string[] { UpdatePackageFileExtension, UpdatePackageFileExtension2 };

        public static bool Enable2GBPlusZipSupport = true;

        // When updating, unknown files go into a directory with this name in the temp folder.
        public static string NonManifestUpdateFilesTempDirName = "Unknown Update Files";

        // These files we do not bother compressing when packaging.
        public static string[] UncompressableFileExtensions = new string[] { ".dat", ".sdf", ".jpg" };

        public static string MetadataFileExtensionForSectionalsEncroutesTacs = ".gtj";
        public static string MetadataFileExtensionForDiagramsPlatesNavaid = ".lic";
        public static string[] MetadataFileExtensions = new string[] { MetadataFileExtensionForDiagramsPlatesNavaid, MetadataFileExtensionForSectionalsEncroutesTacs};


        public static char BetaVersionSuffix = 'b';


        /// <summary>
        /// Fixed per-component time used only to estimate progress-bar duration.
        /// </summary>
        public static TimeSpan EstimatedTimePerComponentForProgressBar = TimeSpan.FromSeconds(60); 

        public static string[] SuffixesToRemoveFromComponentDisplayName = new string[] { "_North", "_South", "_East", "_West" };

        /// <summary>
        /// Joined by plain concatenation, so UserDir must already end with a directory separator.
        /// </summary>
        public static string IgnoredUpdateListFilePath { get { return lorriRo.Constants.UserDir + IgnoredUpdateListFileName; } }
        public static string IgnoredUpdateListFileName = "Updates-Ignored.txt";
    }
}
