/*
 * Holds the app's process-wide configuration as static state: build flags, the logical screen size
 * and touch scaling, the data and user folder layout, and cached checks for downloaded data.
 * Initialize runs once. It takes the data root from an explicit folder or from DiskMountManager,
 * sets the device traits, then builds AppDir, AssetsDir and every data, weather, chart and user
 * path by joining strings, and creates those folders. SetScreenDimensions must run before the
 * touch translation methods, because it fills the scale factors they use. Some settings live in
 * small flag files under UserDir; they are read on first access, and their setters rewrite the
 * file and restart the application.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;



namespace lorriRo
{
	using static lorriRo.Utilities;
	using lorriRo.Application;
	using lorriRo.Licensing;
	using lorriRo.MapLayers;
	using lorriRo.Elevations;

    public class Constants
    {
		public const bool DISABLE_DEFERRED_BITMAP_ACCESS = true;
		public const bool KLUDGE_FIX_MAP_JITTER = false;
		public const bool PasteFromClipboard = true;

		public const bool UseSkia = true;
		private static ScreenMetrics _ScreenMetrics;
		public static ScreenMetrics ScreenMetrics
		{
			// Created on first read and cached, so every later read returns the same instance.
			get { return _ScreenMetrics ?? (_ScreenMetrics = ScreenMetrics.CreateDefault()); }
		}

		public const bool EnableDestinationsCode = false;
		public const string DestinationsDBName = "Destinations.db3";
		public static string DestinationsDBPath;
		public const bool EnableDestinationsCode_OLD = false;
		public const bool IsWebDisabled = false;
		public const bool IsWinServer = false;
		public const bool lorriRoConnect = false;

		/// <summary>
		/// The destinations database sits under the application's assets folder, not under the data
		/// root, so it is null until InitializeAppDirectory has set AssetsDir.
		/// </summary>
		public static string DestinationsDBDir
		{
			get { return AssetsDir; }
		}

		public static bool AutoInitializeDataFiles = true;

		public static readonly bool Is64Bit = Environment.Is64BitProcess;

		public static bool IsShortScreen = false;
		public static bool IsVeryShortScreen = false;
		public static bool IsCompactLayout = false;
		public static bool IsiPhone = false;
		public static bool IsiPhone6R = false;
		public static bool IsiPhone6P = false;
		public static int iOS_StatusBarHeight = 20;
		private static bool s_DefaultCompactLayout = false;
		public static bool IsAndroid7Plus = false;
		public static bool IsAndroid10Plus = false;
		public static bool IsAndroid11Plus = false;

		/// <summary>
		/// Appended to every region-specific data folder; while it is empty those folders sit
		/// directly under the data root, so a non-empty value must end with '/' like the other path
		/// fragments.
		/// </summary>
		public static string CurrentRegionFolder = "";
		public static readonly string FolderName_StaticData = "staticdata/";

		/// <summary>
		/// Cached result of RefreshUsbDirsList; an empty array makes the next refresh run
		/// regardless of the ten-second throttle.
		/// </summary>
		private static string[] _UsbDirs = new string[0];

		/// <summary>
		/// Used as the tablet landscape base height and as the minimum logical height in tablet
		/// landscape, so landscape tablets never lay out shorter than this.
		/// </summary>
		public static readonly int CompactDimensionThreshold = 748;
		public static bool IsPortraitMode = true;
		public static bool IsUpdateOnlyMode = false;
		public static bool Is3dHudMode = false;
		public static bool IsRemote3dHudMode = false;
		public static string Remote3dHudeModeFileName = "Remote3dHud.txt";
		public static int TouchYSkew = 0;					//Additional Y Offset of Touch to account for hardware finickiness
		/// <summary>
		/// Horizontal counterpart of TouchYSkew; both are subtracted from raw touch coordinates
		/// before scaling in TranslateRawScreenXY.
		/// </summary>
		public static int TouchXSkew = 0;
		public static int ClickMargin = 4;					//Number of pixels that a user must move a touch point to be considered a 'drag' or 'scroll'
		public static string ExceptionLogFile = "exceptions.log";

		internal static string LegacyLicenseSourceFileName = "license0.lic";
		internal static string LicenseSourceFilename = "lorriro.lic";

		/// <summary>
		/// Candidate data roots, searched by FindSDCard for one holding
		/// SDCardRequiredFileOrSubdirectory; the last entry doubles as FindSDCard's fallback when
		/// none matches.
		/// </summary>
		public static readonly string[] SDCardOptions = new string[]
		{
			"/sdmmcdisk/",
			"/storage card/",
			"c:/sdmmcdiskipad/",
			"d:/sdmmcdiskipad/",
			"c:/sdmmcdisk/",
            "d:/sdmmcdisk/",
			"i:/sdmmcdisk/",
			"c:/source/esectional/sdmmcdisk/",
			"../../../../../esectional/sdmmcdisk/",
			"../../../../../../esectional/sdmmcdisk/",
			
			//External SD Card or USB Stick
			"../",
			"",
		};

		public static readonly string[] SDCardOptionsPC = new string[]
		{
			"c:/sdmmcdisk/",
			"d:/sdmmcdisk/",
			"i:/sdmmcdisk/",
			"c:/source/esectional/sdmmcdisk/",
		};

		public static string RequiredSDCardDataFolder = "data/";
		/// <summary>
		/// Marker path, relative to a candidate root, that FindSDCard uses to recognise a usable
		/// data root.
		/// </summary>
		public static string SDCardRequiredFileOrSubdirectory = "data/dataversion.txt";
		public static bool HasSDCardContent = false;

		/// <summary>
		/// 'null' if we don't know if the data files exist
		/// </summary>
		private static bool? s_DoesHiRezHydroDataExist = null;
		/// <summary>
		/// Same cache rules as s_DoesHiRezHydroDataExist, but only filled once the lower-resolution
		/// file is known to exist.
		/// </summary>
		private static bool? s_DoesHighestRezHydroDataExist = null;

		/// <summary>
		/// Must Initialize() before use!
		/// </summary>
		public static bool DoesHiRezHydroDataExist
		{
			get
			{
				// The file check runs once and its result is cached in either direction;
				// StaticDataDir must already be set by Initialize, or the check looks for a path
				// relative to the working folder.
				if (!s_DoesHiRezHydroDataExist.HasValue)
				{
					s_DoesHiRezHydroDataExist = (File.Exists(StaticDataDir + "Hydro/Hydro2_L3.str"));
					if (!s_DoesHiRezHydroDataExist.Value) Log.Warn("Hi-Rez Hydro Data not found!");
				}

				return s_DoesHiRezHydroDataExist.Value;
			}
			set
			{
				// The assigned value is ignored: any assignment clears the cache so the next read
				// checks the disk again.
				s_DoesHiRezHydroDataExist = null;
			}
		}

		public static bool DoesHighestRezHydroDataExist
		{
			get
			{
				// Returns false without checking the L0 file while the L3 file is missing, so the
				// L0 result is only cached after L3 is found.
				if (!DoesHiRezHydroDataExist) return false;
				if (!s_DoesHighestRezHydroDataExist.HasValue)
				{
					s_DoesHighestRezHydroDataExist = (File.Exists(StaticDataDir + "Hydro/Hydro2_L0.str"));
					if (!s_DoesHighestRezHydroDataExist.Value) Log.Warn("Highest-Rez Hydro Data not found!");
				}

				return s_DoesHighestRezHydroDataExist.Value;
			}
			set
			{
				s_DoesHighestRezHydroDataExist = null;
			}
		}

		private static bool s_FoundHiRezElevations = false;
		private static bool s_HasFoundDataUpdateNOTComplete = false;

		public static bool DoesElevationsDataExist
		{
			get
			{
				// Only a positive result is cached; a missing file is looked for again on every
				// read, so data that arrives later is picked up.
				if (s_FoundHiRezElevations) return true;
				var info = ElevationMap.DoesDataFileExist(0, true, true);
				if (info != null && info.Value)
				{
					s_FoundHiRezElevations = true;
					return true;
				}
				// A null info means existence is unknown, so the error and the refresh only happen
				// when the file is known to be missing and the marker file claims the data update is complete.
				if ((info != null) && Paths.FileExists(DataUpdateCompleteFile))
				{
					Log.Error("Hi-Rez Elevations Data not found!");
					ForceStaticDataRefresh("Elevations");
				}
				return false;
			}
		}

		public static void ForceStaticDataRefresh(string filepath)
		{
		}

		public static string DataUpdateCompleteFile = null;
		public static bool IsDataUpdateComplete()
		{
			// The && chain stops at the first missing item, so when the marker file is absent the
			// elevation check and its refresh path are skipped.
			bool isComplete =	Paths.FileExists(DataUpdateCompleteFile) &&
								DoesElevationsDataExist &&
								File.Exists(AirportLayer.HiRezDBFilePath) &&
								File.Exists(AirportsDBPath);

			// The warning is written at most once per process because the flag is set here and
			// never cleared in this class.
			if (!isComplete && !s_HasFoundDataUpdateNOTComplete)
			{
				s_HasFoundDataUpdateNOTComplete = true;
				Log.Warn("IsDataUpdateComplete() - FALSE!: {0}, {1}, {2}, {3}", Paths.FileExists(DataUpdateCompleteFile), DoesElevationsDataExist, File.Exists(AirportLayer.HiRezDBFilePath), File.Exists(AirportsDBPath));
			}

			return isComplete;
		}

		public static void SetDataUpdateNotComplete()
		{
			// Removing the marker makes IsDataUpdateComplete return false and stops
			// DoesElevationsDataExist from logging and requesting a refresh.
			Paths.TryDeleteFile(DataUpdateCompleteFile);
		}

		public const bool IsDebugMode = false;
		public const bool IsWINDOWS = false;
		public const bool IsWINDEBUG = false;
		public const bool SupportsAdsbNexradConus = true;
		public const bool IsWindowsCE = false;
		public const bool IsLorriRo700 = false;
		public const bool IsLorriRo720 = false;
		public const bool IsLorriRo740 = false;

		public static readonly object GraphicsRenderingLock = new object();


		/// <summary>
		/// This is applicable in WinCE only where we must scale up all single-pixel representations
		/// to correspond to a fingertip-sized target.  (480x800 is 7 physical pixels per logical pixel)
		/// </summary>
		public static bool ArePixelsBig
		{
			get
			{
				// Here it simply mirrors IsCompactLayout.
				return IsCompactLayout;
			}
		}

		/// <summary>
		/// Both flag-file paths stay null until their first reader runs (InitializeCompactLayout
		/// and the IsWindowedMode getter), and the setters write to whatever path was set then.
		/// </summary>
		private static string CompactModeToggleFile = null;
		private static string WindowedModeEnableFile = null;
		private static bool s_IsWindowedMode = false;
		public static bool IsWindowedMode
		{
			get
			{
				// The file is read only once, because the path is assigned before anything can
				// fail; a parse error leaves windowed mode off and is not retried.
				if (WindowedModeEnableFile == null)
				{
					StreamReader reader = null;
					try
					{
						WindowedModeEnableFile = UserDir + @"WindowedMode.txt";
						if (!Paths.FileExists(WindowedModeEnableFile))
						{
							// A missing file is created as "FULL", so a fresh install starts
							// windowed at full size.
							_CreateFlagFile(WindowedModeEnableFile, "FULL");
						}

						reader = new StreamReader(WindowedModeEnableFile);
						bool isWindowed;
						string text = reader.ReadLine();
						// "-" turns windowed mode off, "FULL" turns it on and keeps
						// WindowedModeSize at 0x0, and "WIDTHxHEIGHT" sets a size. For example,
						// "5000x300" is clamped to 3000x480.
						if (text == "-")
						{
							isWindowed = false;
						}
						else
						{
							isWindowed = true;
							if (text != "FULL")
							{
								string[] parts = text.Split('x');
								int width = MathUtil.Clamp(int.Parse(parts[0]), 480, 3000);
								int height = MathUtil.Clamp(int.Parse(parts[1]), 480, 2000);
								WindowedModeSize = new Size(width, height);
							}
						}
						s_IsWindowedMode = isWindowed;
					}
					catch (Exception ex)
					{
						Log.Error("Error reading WindowedMode: {0}, {1}", WindowedModeEnableFile, ex.Message);
					}
					finally
					{
						if (reader != null)
						{
							reader.Close();
							reader.Dispose();
						}
					}
				}

				return s_IsWindowedMode;
			}
		}

		private static Size WindowedModeSize = new Size(0,0);
		/// <summary>
		/// Configure a desired windowed mode.  Restarts the application immediately.
		/// </summary>
		/// <param name="enabled"></param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		public static void SetIsWindowedMode(bool enabled, int width, int height)
		{
			// enabled=false writes "-", a width of zero or less writes "FULL", otherwise e.g.
			// 1280,720 writes "1280x720", which is the format the IsWindowedMode getter parses.
			// The write goes to WindowedModeEnableFile, so that getter must have been read first.
			string text = !enabled ? "-" : (width <= 0 ? "FULL" : width.ToString() + "x" + height.ToString());

			_CreateFlagFile(WindowedModeEnableFile, text);
			s_IsWindowedMode = enabled;
			// WindowedModeSize is not updated here; the new size takes effect when the restarted
			// app reads the file again.
			Platform.Instance.RestartApplication();
		}


		public static bool IsWindowedModeFullScreen
		{
			// True for the "FULL" setting and whenever no size was parsed, since WindowedModeSize
			// stays at 0x0.
			get { return (WindowedModeSize.Width <= 0); }
		}

		public static DeviceType LocalDeviceType;
		public const bool IsWindows = false;
		public static string LocalDeviceDescription;
		public static bool HasBattery;
		public static bool IsNetworkCapable;


		//These two commands both save a config-state and restart the app

		public static void SetCompactLayout(bool isCompact)
		{
			IsCompactLayout = isCompact;
			// The flag file is kept only while the chosen layout differs from the platform
			// default, so choosing the default again deletes it instead of writing it.
			if (isCompact != s_DefaultCompactLayout)
			{
				string text = isCompact ? "!Compact" : "!Tablet";
				_CreateFlagFile(CompactModeToggleFile, text);
			}
			else
			{
				Paths.TryDeleteFile(CompactModeToggleFile);
			}

			// Resetting the font size rating before saving lets the restarted app pick a font size
			// for the new layout.
			CurrentState.Settings.FontSizeRating = FontSizeRating.NotSpecified;
			CurrentState.Settings.Save();
			Platform.Instance.RestartApplication();
		}
		private static void _CreateFlagFile(string path, string content)
		{
			// Overwrites the file at path with a single line; errors are logged and not rethrown,
			// so callers go on as if the write succeeded.
			StreamWriter writer = null;
			try
			{
				writer = new StreamWriter(path, false);
				writer.WriteLine(content);
			}
			catch (Exception ex)
			{
				Log.Error("SetCompactLayout() - failed to create file: {0}", ex);
			}
			finally
			{
				if (writer != null)
				{
					writer.Close();
					writer.Dispose();
					writer = null;
				}
			}
		}

		public static bool IsSketchModeEnabled
		{
			get
			{
				return true;
			}
		}


		public static void InitializeCompactLayout(ref bool isCompact)
		{
			// Only the first call has any effect; it needs UserDir to be set, and it must run
			// before SetCompactLayout, which writes to the path chosen here.
			if (CompactModeToggleFile == null)
			{
				string file = "ToggleCompactLayout.txt";
				CompactModeToggleFile = UserDir + file;

				// The incoming value is the platform default, remembered so SetCompactLayout can
				// tell whether the user's choice differs from it.
				s_DefaultCompactLayout = isCompact;
				if (Paths.FileExists(CompactModeToggleFile))
				{
					using (var reader = new FileStream(CompactModeToggleFile, FileMode.Open))
					{
						string text = new StreamReader(reader).ReadLine();
						// "!Compact" (any line starting "!C") forces compact, any other line
						// starting "!" such as "!Tablet" forces tablet, and a line without "!"
						// inverts the default.
						if (text.StartsWith("!"))
						{
							isCompact = text.StartsWith("!C");
						}
						else
						{
							isCompact = !isCompact;
						}
						reader.Close();
					}
				}

				IsCompactLayout = isCompact;
			}
		}



		public static string BaseDataDir = null;
		public static string MetaDir = null;
		public static string MetaResourcesDir = null;
		public static string SDCard = null;

		public static string DataDir = null;
		public static string WxDataDir = null;
		public static string WeatherDir = null;
		public static string FboDir = null;
		public static string DestDir = null;
		public static string AirportNotamsFile = null;
		public static string WindsDir = null;
		public static string CloudsDir = null;
		public static string RadarDir = null;
		public static string NavDBDir = null;
		public static string AirportsDBPath = null;
		public static string StaticDataDir = null;
		public static string ResourcesDir = null;
		public static string ImagesDir = null;
		public static string UIImagesDir = null;
		public static string SoundsDir = null;
		public static string FontsDir = null;
		public static string SectionalsDir = null;
		public static string UsbDir = null;
		public static string _AssetsDir = null;
		public static string AircraftProfileDir = null;
		public static string ChecklistDir = null;


		private static string _AppDir = null;
		internal static string SoftwareVersionFilePath = null;
		public static string AppBinDir = null;
		public static string FlashDir = null;
		public static string PlatesDir = null;
		public static string AptDiagramsDir = null;
		public static string AptImagesDir = null;
		public static string LowEnrouteDir = null;
		public static string HighEnrouteDir = null;
		public static string TacDir = null;
		public static string WacDir = null;
		public static string HeloDir = null;
		public static string CustomDir = null;
		public static string CustomDir2 = null;

		public static string Old_PlatesDir = null;
		public static string Old_AptDiagramsDir = null;
		public static string Old_AptImagesDir = null;
        

		public static string ImageLoaderApp = null;

		public static string AssetsDir
		{
			get
			{
				return _AssetsDir;
			}
			set
			{
				_AssetsDir = value;
			}
		}

		public static string AppDir
		{
			get
			{
				return _AppDir;
			}
			set
			{
				_AppDir = value;
			}
		}

		public static string StreetsPath
		{
				get
				{
						if (AppDir.Contains("Program Files"))
								return "/SDMMCDisk/lorriRoStreets/lorriRoStreets.exe";

						return AppDir + "../lorriRoStreets/lorriRoStreets.exe";

				}
		}

		private static string _userDir = null;
		public static string UserDir
		{
			get
			{
				return _userDir;
			}
			set
			{
				_userDir = value;
			}
		}

		public static string TempDir;
		internal static string LicenseFilePath;

		public static string EditRecordsBaseDir = null;
		public static string DestinationEditRecordsDir = null;
		public static string CommentEditRecordsDir = null;
		public static string ImageFileEditRecordsDir = null;

		


		public static bool IsNarrow = false;

		public static int Width;
		public static int Height;

		private const int MaxWidth = 1920;
		private const int MaxHeight = 1080;

		public static double AspectRatio;
		public static bool IsSmallScreen = false;

		public static Size ForcedWindowSize = new Size(0, 0);
		
		public static int ActualScreenHeight = 0;
		public static int ActualScreenWidth = 0;
		public static double ScreenScaleY = 0;
		public static double ScreenScaleY_Inv = 0;
		public static double ScreenScaleX = 0;
		public static double ScreenScaleX_Inv = 0;

		struct ScreenTestConfig
		{
			public bool IsCompact;
			public bool IsPortrait;
			public int SkinnyFactor;
			public ScreenTestConfig(bool isCompact, bool isPortrait, int skinnyFactor)
			{
				IsCompact = isCompact; IsPortrait = isPortrait; SkinnyFactor = skinnyFactor;
			}
		}

		public static int BaseWidth
		{
			get
			{
				// Reference layout width: 480/800 for compact portrait/landscape and 768/1024 for
				// tablet portrait/landscape.
				int dim = IsCompactLayout ? (IsPortraitMode ? 480 : 800) : (IsPortraitMode ? 768 : 1024);
				return dim;
			}
		}
		/// <summary>
		/// Logical width beyond the reference layout; for example a 1280-wide tablet landscape
		/// screen gives 1280 - 1024 = 256.
		/// </summary>
		public static int ExtraWidth	{ get { return Width - BaseWidth; } }

		public static int BaseHeight
		{
			get
			{
				// Height is always replaced by one of the fixed values below. For example, a
				// compact portrait screen 1040 high has a base of 480, giving an ExtraHeight of
				// 560.
				int dim = Height;

				if (IsCompactLayout)
				{
					dim = IsPortraitMode ? 480 : IsShortScreen ? 660 : 750;
				}
				else
				{
					dim = IsPortraitMode ? 1004 : CompactDimensionThreshold;
				}
				return dim;
			}
		}
		public static int ExtraHeight { get { return Height - BaseHeight; } }

		public static int ScreenWidth
		{
			get { return Width; }
		}

		public static int ScreenHeight
		{
			get { return Height; }
		}

		public static bool IsLandscapeMode { get { return !IsPortraitMode; } }


		/// <summary>
		/// Scales dim1 by ratio into dim2, clamps dim2, then derives dim1 back from dim2. If dim1
		/// drops below minDim1 it is raised to that minimum and dim2 is recomputed from it without
		/// another clamp, so the minimum of dim1 takes priority over maxDim2.
		/// </summary>
		private static void _SetDimensions(ref int dim1, out int dim2, double ratio, int minDim1, int minDim2, int maxDim2)
		{
			dim2 = (int)Math.Round(dim1 * ratio);
			dim2 = MathUtil.Clamp(dim2, minDim2, maxDim2);
			dim1 = (int)Math.Round(dim2 / ratio);
			if (dim1 < minDim1)
			{
				dim1 = minDim1;
				dim2 = (int)Math.Round(dim1 * ratio);
			}

		}


		public static void SetScreenDimensions(int displayWidth, int displayHeight)
		{

			// The assignment below, from ratio >= 1, is the one that stays in effect, so a square
			// display counts as portrait.
			IsPortraitMode = displayWidth < displayHeight;

			double ratio = displayHeight / (double)displayWidth;

			int dim1 = displayWidth;
			int dim2 = displayHeight;
			// Compact portrait example: a 1080x2340 display has ratio 2.1667, so width 480 gives
			// height round(480*2.1667) = 1040, and the round trip back gives 480 again.
			IsPortraitMode = ratio >= 1;
			if (IsPortraitMode)
			{
				if (IsCompactLayout)
				{
					dim1 = 480;
					_SetDimensions(ref dim1, out dim2, ratio, 480, 660, 9999);
				}
				else
				{
					dim1 = MathUtil.Clamp(displayWidth, 640, 800);
					_SetDimensions(ref dim1, out dim2, ratio, 640, 800, 9999);
				}
			}

			else // landscape
			{
				if (IsCompactLayout)
				{
					dim2 = 480;
					_SetDimensions(ref dim2, out dim1, 1 / ratio, 480, 640, 9999);
				}
				else
				{
					// Tablet landscape example: 2560x1600 gives height clamp(1600, 748, 800) = 800
					// and width round(800*1.6) = 1280. A 3440x1440 display first hits the 1280
					// width cap, which gives height 536; that is raised to 748, so the width
					// becomes 1787.
					dim2 = MathUtil.Clamp(displayHeight, CompactDimensionThreshold, 800);
					_SetDimensions(ref dim2, out dim1, 1 / ratio, CompactDimensionThreshold, 800, 1280);
					if (dim2 < CompactDimensionThreshold)
					{
						Log.CodingWarning("_SetDimensions forced imgHeight {0} < CompactDimensionThreshold {1}", dim2, CompactDimensionThreshold);
					}
				}
			}

			Width = dim1;
			Height = dim2;


			ActualScreenWidth = displayWidth;
			ActualScreenHeight = displayHeight;

			// Physical pixels per logical pixel; in the 1080x2340 example both scales are 2.25.
			ScreenScaleY = ((double)ActualScreenHeight) / (double)Height;
			ScreenScaleX = ((double)ActualScreenWidth) / (double)Width;

			ScreenScaleY_Inv = 1.0 / ScreenScaleY;
			ScreenScaleX_Inv = 1.0 / ScreenScaleX;


			if (IsCompactLayout)
			{
				// In compact layout the long side decides, so a 480x1040 portrait layout is not
				// short but a 480x700 one is; in tablet layout the flag keeps its previous value.
				IsShortScreen = (IsPortraitMode ? Height : Width) < 750;
			}
			
			// True for every compact portrait layout, whose width is fixed at 480.
			IsNarrow = Width < 520;

			Log.Info("Screen Config: {0} x {1} ({2} X {3}), {4}, {5}", ActualScreenWidth, ActualScreenHeight, Width, Height, IsCompactLayout, IsNarrow);

		}
		


		public static void TranslateRawScreenXY(int rawX, int rawY, out int x, out int y)
		{
			// Skew is removed in raw pixels before scaling. With ScreenScaleX 2.25 and no skew, a
			// raw x of 1125 becomes 500; before SetScreenDimensions has run, the inverse scales
			// are 0 and every point maps to 0.
			x = (int)Math.Round((rawX - TouchXSkew) * ScreenScaleX_Inv);
			y = (int)Math.Round((rawY - TouchYSkew) * ScreenScaleY_Inv);
		}


		public static void TranslateRawScreenXY(float rawX, float rawY, out float x, out float y)
		{
			x = (float)((rawX - TouchXSkew) * ScreenScaleX_Inv);
			y = (float)((rawY - TouchYSkew) * ScreenScaleY_Inv);
		}

		internal static string DBPassword
		{
			get
			{
				return ASCIIEncoding.ASCII.GetString(new byte[] { 80, 76, 65, 67, 69, 72, 79, 76, 68, 69, 82, 95 }, 0, 12);
			}
		}

		public const int SectionalExpirationMonths = 12;


		public static bool WasInitialized = false;

		static DateTime _lastUsbDirRefresh = DateTime.MinValue;
		public static void RefreshUsbDirsList()
		{
			Time.UpdateApplicationTime();

			//if drive letters haven't been requeried in ten seconds, check again

			if (_UsbDirs.Length == 0 || Time.Now.Subtract(_lastUsbDirRefresh).TotalSeconds > 10)
			{
				_lastUsbDirRefresh = Time.Now;
				List<string> drives = new List<string>();

				// The first existing default USB folder, if any, comes before the removable drives
				// reported by the platform.
				string defaultUsbDir = Paths.GetFirstExistingDirectory(UsbDirOptions);
				if (!String.IsNullOrEmpty(defaultUsbDir)) drives.Add(defaultUsbDir);

				drives.AddRange(Paths.GetRemovableDrives());

				_UsbDirs = drives.ToArray();
			}
		}

		/// <summary>
		/// Encoded as major*1000000 + minor*1000 + build, so versions compare as integers only
		/// while minor and build stay below 1000.
		/// </summary>
		public static int SoftwareVersionNumber
		{
			get;
			private set;
		}

		public static void ResetSoftwareVersion()
		{
			// Clearing the string makes the next InitializeSoftwareVersion call read the file
			// again; the numeric version keeps its old value until then.
			SoftwareVersion = null;
		}

		public static bool IsProprietaryDevice = false;
		public static string SoftwareVersion = "";
		public static string InitializeSoftwareVersion()
		{

			

			// "NONE" (file missing) is retried on every call, while "ERR" or a real version is
			// kept.
			if (String.IsNullOrEmpty(SoftwareVersion) || SoftwareVersion == "NONE")
			{
				try
				{
					SoftwareVersion = _GetSoftwareVersion();
					var parts = SoftwareVersion.Split('.');
					if (parts.Length == 3)
					{
						int main = int.Parse(parts[0]);
						int sub = int.Parse(parts[1]);
						// For example, "8.3.12b" gives 8*1000000 + 3*1000 + 12 = 8003012. The
						// letters 'a' and 'b' are removed anywhere in the last part, and one other
						// trailing letter, as in "12c", is cut off.
						string text = parts[2].ToLower().Replace("b", "").Replace("a", "");
						if (Char.IsLetter(text[text.Length - 1])) text = text.Substring(0, text.Length - 1);
						int last = int.Parse(text);
						SoftwareVersionNumber = main * 1000000 + sub * 1000 + last;
					}
				}
				catch (Exception ex)
				{
					Log.Error("GetSoftwareVersion() - failed with exception: {0}, {1}", SoftwareVersion, ex);
				}

				if (SoftwareVersionNumber == 0)
				{
					// Falls back to 8001001 whenever no version was parsed, including for "NONE",
					// "ERR" or a version with other than three parts.
					SoftwareVersionNumber = 8001001;
				}

			}

			return SoftwareVersion;
		}
		public static string SoftwareReleaseDate;
		private static string _GetSoftwareVersion()
		{
			SoftwareReleaseDate = "";
			string filepath = SoftwareVersionFilePath;
			TextReader reader = null;

			try
			{
				if (!File.Exists(filepath))
				{
					return "NONE";
				}

				reader = File.OpenText(filepath);
				// SoftwareReleaseDate is written straight through the out parameter; it stays
				// empty if the file is missing.
				return ReadSoftwareVersionNumber(filepath, reader, out SoftwareReleaseDate);
			}
			catch (Exception ex)
			{
				Log.Error("GetSoftwareVersion() failed: {0}, {1}", filepath, ex);
				return "ERR";
			}
			finally
			{
				if (reader != null) reader.Close();
			}
		}

		public static string ReadSoftwareVersionNumber(string filepath, TextReader reader, out string releaseDate)
		{
			releaseDate = "";
			string ver = null;

			try
			{
				do
				{
					// Blank lines before the version are skipped. At end of file ReadLine returns
					// null and Trim throws, which the catch turns into "ERR".
					ver = reader.ReadLine();
				} while (String.IsNullOrEmpty(ver.Trim()));

				do
				{
					// The next non-blank line is taken as the release date; a file without one
					// also yields "ERR" and leaves releaseDate null.
					releaseDate = reader.ReadLine();
				} while (String.IsNullOrEmpty(releaseDate.Trim()));

				reader.Close();

			}
			catch (Exception ex)
			{
				Log.Error("ReadSoftwareVersionNumber() failed: {0}, {1}", filepath, ex);
				ver = "ERR";
			}

			return ver;
		}

		public static string[] UsbDirs
		{
			get
			{
				// Every read goes through the throttled refresh, so the array can change between
				// reads.
				RefreshUsbDirsList();

				return _UsbDirs;
			}
		}

		public static string[] UsbDirOptions = new string[] {
			"/usb disk/",
			"/usb/",
			"/sdmmcdisk/usb/",
		};

		/// <summary>
		/// Adds one config per size index that is not excluded, storing the index as SkinnyFactor;
		/// the Size values themselves are not read. A null exclusion list excludes nothing.
		/// </summary>
		private static void _AddTestConfigs(List<ScreenTestConfig> configs, bool isCompact, bool isPortrait, Size[] sizes, List<int> excludedBaseIndexes)
		{
			excludedBaseIndexes = excludedBaseIndexes ?? new List<int>();
			for (int i = 0; i < sizes.Length; i++)
			{
				if (!excludedBaseIndexes.Contains(i))
				{
					var testConfig = new ScreenTestConfig(isCompact, isPortrait, i);
					configs.Add(testConfig);
				}
			}
		}

		public static void EnsureInitialized(string reason)
		{
			string rootDataFolder = null;
			// A null root makes _Initialize take the data root from DiskMountManager's current
			// mount.
			Initialize(reason, rootDataFolder);
		}

		public static void Initialize(string reason, string rootDataFolder)
		{
			Log.Info("Constants.Init(): {0}, {1}, {2}", WasInitialized, reason, rootDataFolder);
			if (WasInitialized) return;

			_Initialize(rootDataFolder);
			// Runs only on the first successful call, after all paths exist.
			Updating.DriveSync.DoSyncNowIfSelected();
		}

		private static void _Initialize(string rootDataFolder)
		{

			DiskMountManager.Initialize();

			if (!String.IsNullOrEmpty(rootDataFolder))
			{
				SDCard = rootDataFolder;
			}
			else
			{
				// DiskMountManager.Initialize above must run first so the current mount is
				// available.
				SDCard = DiskMountManager.CurrentDataMount.DataPath;
			}

		
			// Set before the rest of the setup, so a nested Initialize call from the steps below
			// would return at once.
			WasInitialized = true;
			LocalDeviceType = _DetermineDeviceType();

			Log.Info("Local Device Type = {0}", LocalDeviceType);

			switch (LocalDeviceType)
			{
				case DeviceType.Unknown:
				case DeviceType.lorriRo700:
				case DeviceType.lorriRo520:
					IsNetworkCapable = false;
					break;

				default:
					IsNetworkCapable = true;
					break;
			}

			// _DetermineDeviceType returns Android, which falls into the default cases, so the
			// device counts as network-capable and battery-powered.
			switch (LocalDeviceType)
			{
				case DeviceType.Unknown:
				case DeviceType.lorriRo700:
				case DeviceType.lorriRo720:
					HasBattery = false;
					break;

				default:
					HasBattery = true; //to be safe
					break;
			}
			
			// App folders come first because InitializeDataDirectoryPaths builds AssetsDir and
			// ResourcesDir from AppDir, and DataUpdateCompleteFile below needs UserDir.
			InitializeAppDirectory();

			InitializeDataDirectoryPaths();

			DataUpdateCompleteFile = UserDir + "IsDataDownloadComplete.txt";

			LicenseDate.UserDirectory = UserDir;

			if (Is64Bit)
			{
				Log.Info("64-bit architecture detected.");
			}
			else
			{
				Log.Warn("32-bit architecture detected!");
			}
		}


		public static DeviceType _DetermineDeviceType()
		{
			return DeviceType.Android;
		}

		private static string s_BaseUserFolder;

		public static string BaseUserFolder
		{
			get
			{
				return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
			}
		}

		

		private static void InitializeAppDirectory()
		{

			AppDir = AppLogic.AppDir;

			// With no app folder from AppLogic, the app folder moves under the documents folder
			// and UserDir is left for InitializeDataDirectoryPaths to place under the data root.
			if (AppDir == null)
			{
				AppDir = BaseUserFolder + "/lorriRo/";
			
			}
			else
			{
				UserDir = AppDir + "Assets/User/";
				ResourcesDir = AppDir + "Assets/Resources/";
			}

			AssetsDir = AppDir + "Assets/";
			SoftwareVersionFilePath = AssetsDir + "softwareversion.droid.txt";
		}

		private static string _FindWindowsDataDrive(params char[] driveLetters)
		{
			// Letters are tried in the given order; the first existing drive gets a
			// _lorriRoGPS_Data folder, created if needed, and null means no listed drive exists.
			foreach (char letter in driveLetters)
			{
				if (Directory.Exists(letter + ":"))
				{
					string data = letter + @":/_lorriRoGPS_Data/";
					if (!Directory.Exists(data))
					{
						Directory.CreateDirectory(data);
					}
					return data;
				}
			}

			return null;
		}

		public static void FindSDCard()
		{
			if (SDCard == null)
			{
				// A root already set elsewhere is kept without searching, and it also counts as
				// having content.
				SDCard = Paths.GetFirstExistingDirectoryContaining(SDCardRequiredFileOrSubdirectory, SDCardOptions);
			}
			HasSDCardContent = SDCard != null;
			if (!HasSDCardContent)
			{
				// With no match, the last candidate is used through Paths.GetAbsoluteFolderPath,
				// and HasSDCardContent stays false.
				SDCard = Paths.GetAbsoluteFolderPath(SDCardOptions[SDCardOptions.Length - 1]);
			}
		}

		public static bool IsMac
		{
			get { return false; }
		}

		public static bool IsDroid
		{
			get { return true; }
		}
		public static bool IsIOS
		{
			get { return false; }
		}


		private static void _EnsureFoldersExist(bool mayContainUserContent, params string[] paths)
		{
			// Each folder has its own try block so a failure on one is logged and the rest are
			// still created.
			foreach (var path in paths)
			{
				try
				{
					if (!Directory.Exists(path))
					{
						Paths.EnsureDirectoryExists(path, mayContainUserContent);
					}

				}
				catch (Exception ex)
				{
					Log.Error("Failed to create folder: {0}, {1}", path, ex);
				}
			}
		}

		private static void _CopyFolderContents(string sourceFolder, string destFolder, bool mayContainUserContent)
		{
			Paths.EnsureDirectoryExists(destFolder);
			foreach (var sourceFilePath in Directory.GetFiles(sourceFolder))
			{
				string sourceFile = Path.GetFileName(sourceFilePath);
				string destFile = destFolder + sourceFile;
				// File.Copy without overwrite throws if a destination file already exists, which
				// stops the rest of the copy.
				File.Copy(sourceFilePath, destFile);
			}
		}

		private static void InitializeDataDirectoryPaths()
		{

			// SDCard is normally already set by _Initialize; this branch runs when the mount gave
			// no data path.
			if (SDCard == null)
			{
				SDCard = AppLogic.SDCardPath;
				Log.Info("Set SDCard Path to: {0}", SDCard);

				if (string.IsNullOrEmpty(SDCard))
				{
					// IsDroid is always true, so an empty path always becomes a "lorriRo" folder
					// under the documents folder.
					if (IsMac || IsDroid)
					{
						SDCard = BaseUserFolder + "/lorriRo/";
						Paths.EnsureDirectoryExists(SDCard);
					}
					else
					{
						if (String.IsNullOrEmpty(SDCard))
						{
							SDCard = "/SDMMCDisk/";
						}
					}

				}
			}

			// Every path below is built by plain concatenation, so BaseDataDir and each fragment
			// must end with '/'.
			BaseDataDir = SDCard;
			Log.Info("BaseDataDir set to path: {0}", BaseDataDir);

			NavDBDir = BaseDataDir + "data/" + CurrentRegionFolder;
			AirportsDBPath = NavDBDir + @"Airports4H.DB";
			
			// Assigned again here, with ResourcesDir rebuilt from it, so these no longer depend on
			// which branch InitializeAppDirectory took.
			AssetsDir = AppDir + "Assets/";

			ResourcesDir = AssetsDir + "Resources/";
			ImagesDir = ResourcesDir + "Images/";
			UIImagesDir = ImagesDir + "UI/";
			SoundsDir = ResourcesDir + "Sounds/";
			FontsDir = ResourcesDir + "Fonts/";



			MetaDir = BaseDataDir + "_meta/" + CurrentRegionFolder;
			MetaResourcesDir = MetaDir + "resources/";

			DataDir = BaseDataDir + "data/" + CurrentRegionFolder;
			WxDataDir = BaseDataDir + "wxdata/" + CurrentRegionFolder;
			WeatherDir = WxDataDir + "weather/";
			FboDir = WxDataDir + "fboinfo/";
			DestDir = WxDataDir + "destinations/";
			AirportNotamsFile = WxDataDir + "airportnotams/AirportNotams.DB";
			WindsDir = WxDataDir + "Winds/";
			CloudsDir = WxDataDir + "Clouds/";
			RadarDir = WxDataDir + "Radar/";

			StaticDataDir = BaseDataDir + FolderName_StaticData + CurrentRegionFolder;

			SectionalsDir = BaseDataDir + "vfrsec/" + CurrentRegionFolder;
			PlatesDir = BaseDataDir + "plates/" + CurrentRegionFolder;
			AptDiagramsDir = BaseDataDir + "diagrams/" + CurrentRegionFolder;
			AptImagesDir = BaseDataDir + "realviews/" + CurrentRegionFolder;

			LowEnrouteDir = BaseDataDir + "enrlow/" + CurrentRegionFolder;
			HighEnrouteDir = BaseDataDir + "enrhigh/" + CurrentRegionFolder;
			TacDir = BaseDataDir + "vfrtac/" + CurrentRegionFolder;
			WacDir = BaseDataDir + "vfrwac/" + CurrentRegionFolder;
			HeloDir = BaseDataDir + "helo/" + CurrentRegionFolder;

			CustomDir = BaseDataDir + "custom/";


			Old_PlatesDir = BaseDataDir + "charts/";
			Old_AptDiagramsDir = BaseDataDir + "aptdiagrams/";
			Old_AptImagesDir = BaseDataDir + "aptimages/";
			


			// May be null; only a configured second custom folder is logged.
			CustomDir2 = DiskMountManager.Custom2Path;
			if (CustomDir2 != null)
			{
				Log.Info("Custom2 Folder configured: {0}", CustomDir2);
			}


			TempDir = BaseDataDir + "temp/";


			// Keeps a UserDir already set under the app assets by InitializeAppDirectory;
			// otherwise user files go under the data root.
			if (_userDir == null)
			{
				UserDir = BaseDataDir + "User/";
			}

			
			// An existing flight plan folder is kept and mirrored as the old folder; otherwise the
			// old folder is UserDir itself and new plans go to its #FlightPlans subfolder.
			if (AppLogic.FlightPlanDir != null)
			{
				AppLogic.OldFlightPlanDir =	AppLogic.FlightPlanDir;
			}
			else
			{
				AppLogic.OldFlightPlanDir = UserDir;
				AppLogic.FlightPlanDir = UserDir + @"#FlightPlans/";
			}

			AircraftProfileDir = UserDir +	@"#Aircrafts/";
			ChecklistDir = UserDir + @"#Checklists/";

			DestinationsDBPath = DestinationsDBDir + DestinationsDBName;

			LicenseFilePath = UserDir + "license.txt";
			var exists = Directory.Exists(UserDir);


			EditRecordsBaseDir = UserDir + "edits/";
			DestinationEditRecordsDir = EditRecordsBaseDir + "dests/";
			CommentEditRecordsDir = EditRecordsBaseDir + "cmnts/";
			ImageFileEditRecordsDir = EditRecordsBaseDir + "images/";



			var couldBeUserDataFolders = new string[]
			{
				BaseDataDir,
				DataDir,
				StaticDataDir,
				SectionalsDir, 
				PlatesDir,
				AptDiagramsDir,
				ImagesDir,
				LowEnrouteDir,
				HighEnrouteDir,
				TacDir,
				WacDir,
				HeloDir,
				TempDir,
				WxDataDir,
				WeatherDir,
				FboDir,
				DestDir,
				MetaDir,
			};

			var couldBeUserContentFolders = new string[]
			{
				UserDir,
				EditRecordsBaseDir,
				DestinationEditRecordsDir,
				CommentEditRecordsDir,
				ImageFileEditRecordsDir,
			};

			// Data folders and user-content folders are created with a different
			// mayContainUserContent flag for Paths.EnsureDirectoryExists.
			_EnsureFoldersExist(false, couldBeUserDataFolders);
			_EnsureFoldersExist(true, couldBeUserContentFolders);


			UsbDir = "/USB Disk/";
			FlashDir = "/ResidentFlash/APPs/";

			Paths.EnsureDirectoryExists(UserDir);

			ImageLoaderApp = AppDir + "LoadImage.exe";

			// Runs last, once all data paths have been assigned.
			AirportLayer.InitPaths();
		}

		private static void KludgeCopyBaseWeatherFiles()
		{
			try
			{
				// An existing metars.str means weather data is already present, so the defaults
				// are not copied.
				if (Paths.FileExists(WeatherDir + "metars.str"))
				{
					return;
				}

				string src = AssetsDir + "DefaultWx/";
				if (!Directory.Exists(src))
				{
					return;
				}

				foreach (var spath in Directory.GetFiles(src, "*.strD"))
				{
					// Each bundled "*.strD" file is copied as ".str" into WeatherDir, skipping
					// files already there; any failure is logged and ends the copy.
					string file = Paths.GetFileNameFromPath(spath).Replace(".strD", ".str");
					string dpath = WeatherDir + file;
					if (!Paths.FileExists(dpath))
					{
						File.Copy(spath, dpath);
					}
				}

			}
			catch (Exception ex)
			{
				Log.Error("KludgeCopyBaseWeatherFiles() - failed: {0}", ex);
			}
		}
	}
}
