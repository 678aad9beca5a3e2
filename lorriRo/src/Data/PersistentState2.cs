/*
 * Keeps a second set of application values in ApplicationState2.xml. Load reads the file or falls
 * back to a new default instance and publishes the result as Instance; Save writes the whole
 * object and re-queues itself onto the main thread when needed. The file also holds
 * QuadTreeSettings and SectorTreeSettings presets ordered from finest to coarsest detail, and
 * SectorTreeRegistry, which holds sector trees, enables and disables them together, and cleans
 * their caches at most once per interval against the visible map area.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using lorriRo.Data;
using static lorriRo.Utilities;
using System.Text;
using lorriRo.Application;
using static lorriRo.MET;
using lorriRo.MapControls;

using static lorriRo.Application.Settings;

namespace lorriRo.Data
{
	[Serializable]
	[XmlRoot]
	public class PersistentState2
	{
        #region Properties
        /// <summary>
        /// Assigned only by Load.
        /// </summary>
        public static PersistentState2 Instance { get; private set; }

        public bool ShouldShowCheckListAlert
        {
            get 
            {
                // Shown only when at least one checklist exists and the expiration time has
                // passed.
                return Checklist.HasAtLeastOne() && Time.UtcNow > CheckListAlertExpiration;
            }

            set
            {
                // True sets the default DateTime, which is always in the past, so the alert shows
                // at once; false suppresses it for one day from now.
                CheckListAlertExpiration = value ? new DateTime() : Time.UtcNow + TimeSpan.FromDays(1);
            }
        }

        public bool IsGeographicDatabaseCorrupted;

        public string LastAcceptedSoftwareVersion;

		public long LastUserFileSyncDateTicks;

        public long TicksOfLastDataUpdate;
        public int VersionOfLastDataUpdate;
        public long TicksOfLastUpdateWarning;
        public long TicksOfLastForcedShutdown;
        public DateTime CheckListAlertExpiration;

		[XmlIgnore]
		public DisplayOrientationMode DeviceOrientation
		{
			// Always reads Locked and discards assigned values, so the file always stores "Locked"
			// and a parsed value has no effect.
			get { return DisplayOrientationMode.Locked; }
			set {}
		}

		[XmlElement("DeviceOrientation")]
		public string _deviceOrientationString
		{
			get { return DeviceOrientation.ToString(); }
			set
			{
				try
				{
					DeviceOrientation = (DisplayOrientationMode)Enum.Parse(typeof(DisplayOrientationMode), value, true);
				}
				catch { DeviceOrientation = DisplayOrientationMode.AutoDetect; }
			}
		}

        /// <summary>
        /// Defaults to 9600 baud on COM2 until a loaded file provides other values.
        /// </summary>
        private int _gpsBaud = 9600;
		public int GpsBaud
		{
			get { return _gpsBaud; }
			set { _gpsBaud = value; }
		}

        private string _gpsPort = "COM2";
        public string GpsPort
        {
            get { return _gpsPort; }
            set { _gpsPort = value; }
        }

		[DefaultValue(0)]
		public long LastSyncSecondsFor_iFP;

		public string AlternatePlans
		{
			get
			{
				// An empty list gives null, so no element is written for it.
				if (CurrentState.AlternateFlightPlans.Count == 0)
					return null;

				if (_fpsSB == null)
					_fpsSB = new StringBuilder();

				// The builder is reused and cleared each time instead of allocating a new one.
				_fpsSB.Length = 0;

				foreach (string fp in CurrentState.AlternateFlightPlans)
				{
					if (_fpsSB.Length > 0)
						_fpsSB.Append("|");

					_fpsSB.Append(fp);
				}

				return _fpsSB.ToString();
			}
			set
			{
				// The list is always cleared and the change event always raised, even for null or
				// empty input. A plan name containing '|' comes back as two entries.
				CurrentState.AlternateFlightPlans.Clear();

				if (!string.IsNullOrEmpty(value))
				{
					string[] files = value.Split('|');
					CurrentState.AlternateFlightPlans.AddRange(files);
				}

				CurrentState.RaiseAlternateFlightPlansChanged();
			}
		}

        [XmlIgnore]
        private bool? _installProlific = null;
        public bool? InstallProlific
        {
            get
            {
                return _installProlific;
            }

            set
            {
                _installProlific = value;
            }
        }

        public DateTime DisclaimerConfirmationDate { get; set; }

        public int NLMsecElapsed; // Elapsed time in milliseconds for already passed launches

        public int BootupCounter { get; set; }
        #endregion
        #region Constructors
        public PersistentState2()
        {

        }

        /// <summary>
        /// Static, so only the first OnConstructed call across all instances copies
        /// DeviceOrientation, which is always Locked, into the startup orientation.
        /// </summary>
        private static bool s_IsFirstSettings = true;

        public void OnConstructed()
        {
            if (s_IsFirstSettings)
            {
                s_IsFirstSettings = false;
                // Override whatever is being set by the settings.  This is only here for backwards compatibility.
                InstrumentSettings.StartupOrientation = DeviceOrientation;
            }
        }
        #endregion

		// Loading and Saving
		public static PersistentState2 Load()
		{
			{
				FileStream fileStream = null;
				PersistentState2 state = null;
				try
				{
					if (Paths.FileExists(FilePath))
					{
						// Deserialize the State.
						fileStream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.None);
						state = (PersistentState2)Serializer.Deserialize(fileStream);
					}
				}
				catch (Exception ex)
				{
					Log.Error("Failed to Deserialize Persistent State file: {0}, {1}", FilePath, ex);
				}
				finally
				{
					if (fileStream != null)
					{
						fileStream.Dispose();
						fileStream.Close();
					}
				}
				// A missing or invalid file is deleted and replaced by a default instance, and a
				// save is queued for the next tick so a fresh file is written.
				if (state == null)
				{
					Paths.TryDeleteFile(FilePath);
					state = new PersistentState2();
					Platform.Instance.ExecuteOnNextTick(state.Save);
				}
                // Instance is set whether the state came from disk or from defaults.
                Instance = state;
				return state;
			}
		}

        static XmlSerializer s_Serializer;
		public static XmlSerializer Serializer
		{
			get
			{
				if(s_Serializer == null)
				{
					s_Serializer = new XmlSerializer(typeof(PersistentState2));
				}

				return s_Serializer;
			}
		}

        static string s_FilePath;
		public static string FilePath
		{
			get
			{
				// The path is built once from the user directory and cached.
				if(s_FilePath == null)
				s_FilePath = Constants.UserDir+"ApplicationState2.xml";
				return s_FilePath;
			}
		}

		public void Save()
		{
			if(!CurrentState.IsMainThread)
			{
				// Called from another thread, the save is re-queued for the main thread.
				Platform.Instance.ExecuteOnNextTick(Save);
				return;
			}

			FileStream fileStream = null;
			try
			{
				fileStream = new FileStream(FilePath,
					FileMode.Create);
				Serializer.Serialize(fileStream, this);
				fileStream.Close();
			}

			catch(Exception ex)
			{
				Log.Exceptions.Log("SaveState", ex);
			}
		
			finally
			{
				if(fileStream != null)
				{
					fileStream.Dispose();
					fileStream.Close();
				}
			}
		}
		/// <summary>
		/// Private, so the XML serializer does not write it.
		/// </summary>
		StringBuilder _fpsSB;
	}
	/// <summary>
	/// Field defaults match MediumResolution. Coarser presets use larger minimum quad sizes and
	/// larger caches, and all presets share a split threshold of 5.
	/// </summary>
	public class QuadTreeSettings
	{
		public int SplitCountThreshold = 5;
		public double MinQuadSize = 0.012;
		public int SiteCacheSize = 400;
		
		// This needs to be very generous for CustomMaps in low res devices, but this is only a soft limit that impacts speed, not a hard limit.
		public int NodeCacheSize = 400;

        public static readonly QuadTreeSettings VeryLowResolution = new QuadTreeSettings
        {
			MinQuadSize = 0.07,						SiteCacheSize = 4000,					NodeCacheSize = 2000
		};

        public static readonly QuadTreeSettings LowResolution = new QuadTreeSettings
		{
			MinQuadSize = 0.04,				        SiteCacheSize = 1000,					NodeCacheSize = 800
		};

        public static readonly QuadTreeSettings MediumResolution = new QuadTreeSettings
		{
			MinQuadSize = 0.012,					SiteCacheSize = 400,					NodeCacheSize = 400
		};

        public static readonly QuadTreeSettings HighResolution = new QuadTreeSettings
		{
			MinQuadSize = 0.004,					SiteCacheSize = 200,					NodeCacheSize = 200
		};

        /// <summary>
        /// Ordered from finest to coarsest, so index 0 is the highest resolution; the three-entry
        /// set drops VeryLowResolution.
        /// </summary>
        public static readonly QuadTreeSettings[] FourDetailSet = new QuadTreeSettings[]
		{
			HighResolution,							MediumResolution, 						LowResolution,							VeryLowResolution
		};

        public static readonly QuadTreeSettings[] ThreeDetailSet = new QuadTreeSettings[]
		{
			HighResolution,							MediumResolution, 						LowResolution
		};
    }
    public static class SectorTreeRegistry
    {
        public interface ISectorTreeDiagnostics : IHasByteSize
        {
            string Name { get; }
            void CleanCache(bool forced, int tickCount, GeoRectangle mapArea);
            int LoadedSectorCount { get; }
            int LoadedItemCount { get; }
            long LoadedDataKB { get; }
            object ContentSummary { get; }
            object LastSearchStatistics { get; }
            void Disable();
            void Enable();
            bool IsReadyForUse { get; }
            Coordinate MinCoord { get; }
        }

        public static int TimeBetweenCacheCleaning = 3000;
        private static int TimeOfLastCacheCleaning = 0;

        /// <summary>
        /// Every tree listed here is enabled, disabled and cache-cleaned together by the methods
        /// below.
        /// </summary>
        public static List<ISectorTreeDiagnostics> SectorTrees = new List<ISectorTreeDiagnostics>();

        public static void DisableActiveQuadTrees()
        {
            foreach (var entry in SectorTrees)
                entry.Disable();
        }

        public static void EnableActiveQuadTrees()
        {
            foreach (var entry in SectorTrees)
                entry.Enable();
        }

        public static void CleanCaches()
        {
            int TickCount = Environment.TickCount;
            // Environment.TickCount wraps to negative values after about 24.9 days. The first test
            // covers that wrap, and a sum that overflows also becomes negative and lets the next
            // call through. Example: last cleaning at 10000 ms allows the next at 13000 ms or
            // later.
            var nextAllowed = TimeOfLastCacheCleaning + TimeBetweenCacheCleaning;
            // Don't get too crazy here, MapInfo is not initialized until first map display,
            // then only updated on zoom level changes, so it can easily be null and stale...
            if ((TickCount < TimeOfLastCacheCleaning || TickCount >= nextAllowed) && AviationMap.Instance?._map is Map map)
            {
                GeoRectangle itemMbr = map.MapInfo.ExtendedGeoMbr;
                for (int i = SectorTrees.Count - 1; i >= 0; i--)
                {
                    var entry = SectorTrees[i];
                    // Do not clean cache of a quad tree that is building
                    if (entry.IsReadyForUse)
                    {
                        var minCoord = entry.MinCoord;
                        // Initializing the quad trees moves them slightly, so the map area is
                        // localized to each tree before the cache check.
                        GeoRectangle refArea = itemMbr;
                        // Example: a tree whose MinCoord differs from the full area gets the
                        // visible area shifted into its own coordinates before CleanCache compares
                        // them.
                        GeoRectangle.AdjustAreaToLocalizedCoordinates(ref refArea, minCoord); // exclude the MinCoord as a factor
                        entry.CleanCache(false, TickCount, refArea);
                    }
                }
                // Updated only when a cleaning pass ran, so skipped calls do not push the next
                // pass back.
                TimeOfLastCacheCleaning = TickCount;
            }
        }
    }
    /// <summary>
    /// Split thresholds for sector trees. Every preset getter returns a new instance with the
    /// default values, and only the small and very low presets switch to memory streams.
    /// </summary>
    public class SectorTreeSettings
	{
		/// <summary>
		/// Fixed at construction. The public constructor uses the full bounding area's minimum, and
		/// neither Clone nor Deserialize can set another value.
		/// </summary>
		public readonly Coordinate MinCoordinate;
		
		public int MaxTreeDepth = 5;
		
		public int SplitMaxCountLocalContent = 30;
		public int SplitMinCountLocalContent = 3;

		public int SplitMaxByteSizeLocalContent = 32 * 1024;
		/// <summary>
		/// Equals 512 bytes.
		/// </summary>
		public int SplitMinByteSizeLocalContent = 1024 / 2;
		public int MaxDataSizeKB = 100;
		
		public int LargeItemByteSize = 512;

        public bool UseMemoryStream;

        public static SectorTreeSettings DefaultSingleResolutionSmall
        {
            get { return new SectorTreeSettings() { UseMemoryStream = true }; }
        }

        public static SectorTreeSettings DefaultSingleResolution
        {
            get { return new SectorTreeSettings(); }
        }

        public static SectorTreeSettings VeryLowResolution
        {
            get { return new SectorTreeSettings() { UseMemoryStream = true }; }
        }

        public static SectorTreeSettings LowResolution
        {
            get { return new SectorTreeSettings(); }
        }

        public static SectorTreeSettings MediumResolution
        {
            get { return new SectorTreeSettings(); }
        }

        public static SectorTreeSettings HighResolution
        {
            get { return new SectorTreeSettings(); }
        }

		private SectorTreeSettings(Coordinate minCoord) { MinCoordinate = minCoord; }

		public SectorTreeSettings():this(GeoRectangle.FullBoundingArea.MinCoordinate) {}

		/// <summary>
		/// Shallow copy that keeps MinCoordinate and all thresholds.
		/// </summary>
		public SectorTreeSettings Clone() { return MemberwiseClone() as SectorTreeSettings; }

		/// <summary>
		/// Built once when the type initializes. Each VeryLowResolution entry is a separate
		/// instance, since the getter creates a new object on every call.
		/// </summary>
		public static readonly SectorTreeSettings[] SixDetailSet = new SectorTreeSettings[]
		{
			HighResolution,												MediumResolution,											LowResolution,												VeryLowResolution,											VeryLowResolution,											VeryLowResolution
		};

        public static readonly SectorTreeSettings[] FiveDetailSet = new SectorTreeSettings[]
		{
			HighResolution,												MediumResolution,											LowResolution,												VeryLowResolution,											VeryLowResolution
		};

        public static readonly SectorTreeSettings[] FourDetailSet = new SectorTreeSettings[]
		{
			HighResolution,												MediumResolution,											LowResolution,												VeryLowResolution
		};

        public static readonly SectorTreeSettings[] ThreeDetailSet = new SectorTreeSettings[]
		{
			HighResolution,												MediumResolution,											LowResolution
		};

        public static readonly SectorTreeSettings[] OneSmallDetailSet = new SectorTreeSettings[]
        {
            DefaultSingleResolutionSmall
        };

        public static readonly SectorTreeSettings[] OneDetailSet = new SectorTreeSettings[]
        {
            DefaultSingleResolution
        };

        public void Serialize(BinaryWriter writer)
		{
			// Exactly six Int32 values are written, in the order Deserialize reads them.
			// LargeItemByteSize, UseMemoryStream and MinCoordinate are not written.
			writer.Write(MaxTreeDepth);
			writer.Write(SplitMaxCountLocalContent);
			writer.Write(SplitMinCountLocalContent);
			writer.Write(SplitMaxByteSizeLocalContent);
			writer.Write(SplitMinByteSizeLocalContent);
			writer.Write(MaxDataSizeKB);
		}

		public static SectorTreeSettings Deserialize(BinaryReader reader)
		{
			// Fields that are not stored come back with their defaults, including UseMemoryStream
			// false and MinCoordinate from the full bounding area.
			return new SectorTreeSettings()
			{
				MaxTreeDepth = reader.ReadInt32(),
				SplitMaxCountLocalContent = reader.ReadInt32(),
				SplitMinCountLocalContent = reader.ReadInt32(),
				SplitMaxByteSizeLocalContent = reader.ReadInt32(),
				SplitMinByteSizeLocalContent = reader.ReadInt32(),
				MaxDataSizeKB = reader.ReadInt32()
			};
		}
	}
}
