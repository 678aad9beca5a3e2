using System;
using System.IO;


namespace lorriRo.Updating
{
    class UpdaterConstants
    {
        /// <summary>
        /// Reads optional key=value overrides from WebUpdateConstants.txt next to the running file.
        /// Keys are matched case-insensitively and values are trimmed. Lines without '=' or
        /// starting with '=' are skipped. Only LicenseFileRequestUrl is recognised, and a later
        /// line overrides an earlier one.
        /// </summary>
        private static bool Initialize()
        {
            string overridesFilename = lorriRo.Utilities.Paths.PathCombine(Path.GetDirectoryName(lorriRo.Platform.Log.GetRunningFilename()), "WebUpdateConstants.txt");
            if (File.Exists(overridesFilename))
            {
                string[] lines = lorriRo.Utilities.TextUtility.ReadTextFileLines(overridesFilename);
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
                        }
                    }
                }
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
        public static string IgnoredUpdateListFilePath { get { return lorriRo.Platform.Constants.UserDir + IgnoredUpdateListFileName; } }
        public static string IgnoredUpdateListFileName = "Updates-Ignored.txt";
    }
}
