/*
 * Loads the winds-aloft region files into one shared Database object and answers wind lookups for
 * a location, altitude and forecast hour. It also converts between "minutes after the time stamp"
 * and local clock time. Loading starts from an index: parsing it sets the time stamp and the list
 * of included packages, and every *.WindDB file in the data folder whose name belongs to one of
 * those packages is opened as a Region. UpdateDataFiles downloads the server index and packages
 * into an Unzips folder, and InstallDatafiles swaps them into the data folder under DataLock and
 * reloads. The winds layer draws under the same DataLock, so it never draws while regions are
 * being disposed or replaced. Index parsing, downloading and unzipping are handed to
 * Clouds.Database's helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo
{
	public partial class Winds
	{
		/// <summary>
		/// The winds-aloft forecast on this device: the region files in DataFolder, listed by
		/// localIndex.txt, and refreshed from the weather server (wxdata/Winds/) the same way the
		/// clouds forecast is: an index ("2001", the time stamp as yyyyMMddHH, a package count,
		/// then "name:REQS" lines) names zip packages of region files.
		/// Forecast times are given as hours or minutes after the database time stamp.
		/// </summary>
		public class Database
		{
			/// <summary>
			/// A minutes-ahead value at or above this means "off": IsEnabled turns false,
			/// _GetLocalDateTime gives DateTime.MinValue and the text methods give "[OFF]" or "".
			/// </summary>
			public const int MaxMinutesThreshold = 999_000_000;

			/// <summary>
			/// Stays null until Layer's constructor sets it, and EnsureInitialized does nothing
			/// until then. Paths are built by plain concatenation ("localIndex.txt", "Unzips/"), so
			/// the value must end with a path separator.
			/// </summary>
			public static string DataFolder;
			public static string UrlPath = "wxdata/Winds/";
			/// <summary>
			/// Set by the constructor itself, not by EnsureInitialized.
			/// </summary>
			private static Database s_Instance;

			public static DateTime LastUpdateTime = DateTime.MinValue;

			/// <summary>
			/// Taken by DisposeAllRegions, by InstallDatafiles and by the layer's render, so
			/// replacing _regions and drawing from them do not overlap.
			/// </summary>
			public static readonly object DataLock = new object();

			/// <summary>
			/// Static, so the query time and time stamp are shared by every instance; its callback
			/// raises QueryMinutesChanged.
			/// </summary>
			internal static Time.RelativeTime _Times = new Time.RelativeTime("Winds", _RaiseQueryMinutesChanged);

			private readonly string _dataFolder;
			private readonly string _indexPath;
			/// <summary>
			/// The format value an index must carry to be accepted by the index parser.
			/// </summary>
			private readonly string _expectedFormat = "2001";
			/// <summary>
			/// Package names from the last parsed index. They decide which zips UpdateDataFiles
			/// fetches and which region files _IsIncluded accepts.
			/// </summary>
			private readonly List<string> _includedPackages = new List<string>(12);
			private Region[] _regions;
			/// <summary>
			/// Cache of the region found by the last lookup; it is tested first.
			/// _lastSuccessfulIndex is always set together with it and gives its position in
			/// _regions.
			/// </summary>
			private Region _lastRegion;
			private int _lastSuccessfulIndex;
			private Altitude _queryAltitude = Altitude.FromFeet(6000);

			/// <summary>
			/// When true, the next UpdateDataFiles downloads the packages even if the server index
			/// text equals the local one.
			/// </summary>
			public bool ForceNextUpdate;

			public static event Action<int> QueryMinutesChanged;
			public static event Action<Altitude> QueryAltitudeChanged;
			public static event Action<Database> DatabaseUpdated;

			/// <summary>Runs only once the layer has set DataFolder; until then Instance stays null.</summary>
			public static void EnsureInitialized()
			{
				if (DataFolder != null && s_Instance == null)
				{
					// The constructor stores the new object in s_Instance, so the result needs no
					// assignment here.
					new Database(DataFolder);
				}
			}

			public static Database Instance
			{
				get
				{
					if (s_Instance == null) EnsureInitialized();
					return s_Instance;
				}
			}

			private Database(string folder)
			{
				// This must come before InitializeFromDataFiles. The load calls UpdateHoursSkew,
				// which reads Instance; with s_Instance still null, that getter would call
				// EnsureInitialized and build a second Database recursively.
				s_Instance = this;
				_dataFolder = folder;
				// For example, DataFolder "…/Winds/" gives "…/Winds/localIndex.txt". Without the
				// trailing separator, the name would be glued onto the folder name.
				_indexPath = _dataFolder + "localIndex.txt";
				Utilities.Paths.EnsureDirectoryExists(folder);
				InitializeFromDataFiles();
			}

			public static bool IsReadyForUse => (Instance != null && Instance._regions != null);
			/// <summary>True once the last forecast hour lies in the past.</summary>
			public static bool IsDataTooOld => !IsReadyForUse || Instance._IsDataTooOld;
			public static bool IsReadyAndRecent => IsReadyForUse && !IsDataTooOld;
			/// <summary>
			/// All three must hold: regions are loaded, the last forecast hour has not passed, and
			/// the query time is not "off".
			/// </summary>
			public static bool IsEnabled => IsReadyAndRecent && Instance.Times.QueryMinutesAhead < MaxMinutesThreshold;

			/// <summary>
			/// Written only by UpdateHoursSkew.
			/// </summary>
			private bool _IsDataTooOld;

			/// <summary>Makes sure the database is loaded before the winds are shown.</summary>
			public static void SetEnabled()
			{
				EnsureInitialized();
			}

			public static void UpdateHoursSkew(bool forced = false)
			{
				// Only the cached region's metadata is used, and the forced argument is not read.
				// The list of forecast hours must hold at least one entry.
				if (Instance?._lastRegion == null)
					return;
				var region = Instance._lastRegion;
				int lastHour = region.MetaData.RelativeHoursAhead[region.MetaData.RelativeHoursAhead.Count - 1];
				// Example: a time stamp of 12:00 UTC whose last hour is 48 makes the data too old
				// from 12:00 UTC two days later.
				Instance._IsDataTooOld = region.DbDateTimeUTC.AddHours(lastHour) < Time.UtcNow;
			}

			public Time.RelativeTime Times => _Times;
			public DateTime TimeStampUTC => Times.TimeStampUTC;
			public MetaData MetaData { get; private set; }

			/// <summary>The altitude the winds layer and the forms show winds at.</summary>
			public Altitude QueryAltitude
			{
				get { return _queryAltitude; }
				set
				{
					// Compared in feet, so setting the same altitude again raises no event.
					if (value.Feet == _queryAltitude.Feet)
						return;
					_queryAltitude = value;
					QueryAltitudeChanged?.Invoke(value);
				}
			}

			private static void _RaiseQueryMinutesChanged(int minutesAhead)
			{
				QueryMinutesChanged?.Invoke(minutesAhead);
			}

			/// <summary>Sets the query time to the flight plan's departure time (or its open filed plan's), no earlier than 48 h ago.</summary>
			public void SetQueryMinutesAheadToDefault(string reason)
			{
				if (!IsReadyAndRecent)
					return;
				FlightPlan plan = CurrentState.FlightPlan;
				DateTime baseTimeUTC = plan.DepartureTimeUTC;
				FlightPlan.FiledPlan filedPlan = plan.AssociatedFiledPlan;
				// An open filed plan's departure time takes precedence over the flight plan's own.
				if (filedPlan != null && filedPlan.IsOpen)
					baseTimeUTC = filedPlan.DepartureTimeUTC;
				// Example: a departure three days ago is raised to now minus 48 h, rounded to 15
				// minutes.
				DateTime oldest = Utilities.RoundDateTimeTo15Min("Winds.SetQueryMinutesAheadToDefault", Time.UtcNow.AddHours(-48));
				if (baseTimeUTC < oldest)
					baseTimeUTC = oldest;
				Times.SetQueryTimeUTC(reason, baseTimeUTC);
			}

			public TimeSpan GetForecastAge()
			{
				// Negative when the time stamp lies in the future.
				return Time.UtcNow - TimeStampUTC;
			}

			public void ForceRefresh()
			{
				ForceNextUpdate = true;
			}

			#region Lookups

			/// <summary>
			/// RegionIndex -2 (Null) means nothing has been looked up and -1 (NotFound) means no
			/// region covers the point. Only values of 0 or more are valid. LtIndex and LgIndex are
			/// grid indices inside that region.
			/// </summary>
			public struct IndexResult
			{
				public static IndexResult Null = new IndexResult() { RegionIndex = -2 };
				public static IndexResult NotFound = new IndexResult() { RegionIndex = -1 };

				public int RegionIndex;
				public short LtIndex;
				public short LgIndex;

				public bool IsValid => RegionIndex >= 0;

				public bool IsLtLgChanged(IndexResult other)
				{
					// True when any of the three indices differs, so moving to another region
					// counts as a change even with equal grid indices.
					return RegionIndex != other.RegionIndex || LgIndex != other.LgIndex || LtIndex != other.LtIndex;
				}

				public override string ToString()
				{
					return $"Indices({RegionIndex}: {LtIndex}, {LgIndex})";
				}
			}

			public bool FindIndexResult(ref Coordinate location, ref IndexResult result)
			{
				if (!_GetRegionForLocation(location))
				{
					// On a miss, the whole result is overwritten, so its old grid indices do not
					// survive.
					result = IndexResult.NotFound;
					return false;
				}
				// Matches the index GetRegion expects, because _lastSuccessfulIndex always refers
				// to _lastRegion.
				result.RegionIndex = _lastSuccessfulIndex;
				_lastRegion.FindLatLonIndex(ref location, out result.LtIndex, out result.LgIndex);
				return true;
			}

			public Region GetRegion(int regionIndex)
			{
				if (_regions == null || regionIndex < 0 || regionIndex >= _regions.Length)
					return null;
				return _regions[regionIndex];
			}

			/// <summary>The wind at loc and altitude, hoursAhead hours after the database time stamp.</summary>
			public Wind GetData(int hoursAhead, Altitude altitude, Coordinate loc)
			{
				if (!_GetRegionForLocation(loc))
					return Wind.Null;
				// hoursAhead is first turned into the index of the closest forecast hour in this
				// region's own metadata.
				return _lastRegion.GetData(_lastRegion.MetaData.FindClosestTimeIndexRelativeToLocalUTC(hoursAhead), altitude, loc);
			}

			/// <summary>Like GetData, from the nearest grid point around loc that has data.</summary>
			public Wind GetNearData(int hoursAhead, Altitude altitude, Coordinate loc)
			{
				if (!_GetRegionForLocation(loc))
					return Wind.Null;
				return _lastRegion.GetNearData(_lastRegion.MetaData.FindClosestTimeIndexRelativeToLocalUTC(hoursAhead), altitude, loc);
			}

			private bool _GetRegionForLocation(Coordinate location)
			{
				if (_regions == null || _regions.Length == 0)
					return false;
				// Fast path: a point in the same region as the last lookup skips the scan.
				if (_lastRegion != null && _lastRegion.Area.ContainsCoord(location))
					return true;
				// Regions are scanned in file order, so where areas overlap the first one that
				// contains the point wins. A hit also changes _lastRegion and MetaData as a side
				// effect.
				for (int i = 0; i < _regions.Length; i++)
				{
					var region = _regions[i];
					if (region != null && region.Area.ContainsCoord(location))
					{
						_lastSuccessfulIndex = i;
						_SetLastRegion(region);
						return true;
					}
				}
				return false;
			}

			private void _SetLastRegion(Region region)
			{
				_lastRegion = region;
				// MetaData always follows the last region found, so it reflects whichever region
				// the last lookup used.
				MetaData = region.MetaData;
			}

			#endregion

			#region Times

			/// <summary>
			/// values must be ascending; the last entry stands for "off" (at or above
			/// MaxMinutesThreshold) and is skipped by the search.
			/// </summary>
			public int FindClosestTimeIndex(int minsAhead, int[] values) => Clouds.Database._FindClosestTimeIndex(minsAhead, values);

			private DateTime _DbDateTimeLocal => TimeStampUTC.ToLocalTime();

			/// <summary>Local time of minutesAhead after the time stamp; Time.Null when off or without data.</summary>
			public Time GetLocalDateTimeFromMinutesAhead(int minutesAhead)
			{
				DateTime local = _GetLocalDateTime(minutesAhead);
				if (local == DateTime.MinValue)
					return Time.Null;
				// Maps the local time onto the application clock. Example: a forecast time 30
				// minutes from now gives ApplicationTime plus 30 minutes.
				return Time.ApplicationTime + Time.From(local - Time.Now);
			}

			private DateTime _GetLocalDateTime(int minutesAhead)
			{
				// DateTime.MinValue serves as the "no time" marker for the callers below.
				if (minutesAhead >= MaxMinutesThreshold || _lastRegion == null)
					return DateTime.MinValue;
				return _DbDateTimeLocal + TimeSpan.FromMinutes(minutesAhead);
			}

			public int GetMinutesAheadFromLocalDateTime(DateTime localTime)
			{
				// Rounds to the nearest minute. Example: a time stamp of 12:00 local and 14:30:40
				// gives 150.67, so 151.
				return (int)Math.Round((localTime - _DbDateTimeLocal).TotalMinutes);
			}

			public string GetLocalDateTimeTextFromMinutesAhead(int minutesAhead, bool includeDate = true)
			{
				DateTime time = _GetLocalDateTime(minutesAhead);
				if (time == DateTime.MinValue)
					return "[OFF]";
				return Utilities.GetDateTimeText(time, false) + (includeDate ? time.ToString(", MMM dd") : "");
			}

			public string GetLocalDateOnlyTextFromMinutesAhead(int minutesAhead)
			{
				DateTime time = _GetLocalDateTime(minutesAhead);
				return time == DateTime.MinValue ? "" : time.ToString("ddd, MMM dd");
			}

			#endregion

			#region Files

			public void InitializeFromDataFiles()
			{
				if (!_InitializeFromDataFiles())
				{
					// A failed load also disposes any regions still held, which leaves
					// IsReadyForUse false.
					Log.Warn("Winds.DataFiles - not found or not usable: {0}", _indexPath);
					DisposeAllRegions();
				}
			}

			private bool _InitializeFromDataFiles()
			{
				try
				{
					// The local index is read only when no package list is held yet. After an
					// update, the server index has already been parsed and its list is reused.
					if (_includedPackages.Count == 0)
					{
						if (!Utilities.Paths.FileExists(_indexPath))
							return false;
						string indexContent = File.ReadAllText(_indexPath);
						if (!_ParseIndex(indexContent, out DateTime indexTimeStamp))
							return false;
						Times.SetTimeStampUTC("Winds.InitFromDF", indexTimeStamp);
					}

					var regions = new List<Region>();
					foreach (string file in Directory.GetFiles(_dataFolder, "*.WindDB"))
					{
						if (!_IsIncluded(file))
							continue;
						var region = new Region(file);
						// Corrupted region files are logged and left out; the others still load.
						if (region.IsCorrupted)
							Log.Error("Corrupted Winds Region: {0}", file);
						else
							regions.Add(region);
					}
					// Fails when no included, intact file exists, even if the index parsed.
					if (regions.Count == 0)
						return false;
					_regions = regions.ToArray();
					_lastSuccessfulIndex = 0;
					// The first region becomes the cache, so MetaData is set as soon as loading
					// succeeds.
					_SetLastRegion(_regions[0]);
					UpdateHoursSkew(true);
					Log.Info("Winds.InitFromFiles() - completed: {0}", _regions.Length);
					return true;
				}
				catch (Exception e)
				{
					// Any exception, for example while reading a file, turns into a failed load
					// that the caller cleans up.
					Log.WarnLimited("Winds.InitFromFiles() - failed: {0}", e);
					return false;
				}
			}

			/// <summary>A region file belongs to an included package when its name starts with the package name followed by '.' or '_'.</summary>
			private bool _IsIncluded(string file)
			{
				string name = Path.GetFileName(file);
				foreach (string pack in _includedPackages)
				{
					// Example: package "AB" matches "AB.WindDB" and "ab_1.WindDB" (case ignored)
					// but not "ABC.WindDB" or a file named just "AB".
					if (name.StartsWith(pack, StringComparison.OrdinalIgnoreCase) && name.Length > pack.Length
						&& (name[pack.Length] == '.' || name[pack.Length] == '_'))
						return true;
				}
				return false;
			}

			public void DisposeAllRegions()
			{
				Lock.Execute(DataLock, "Winds.DisposeAllRegions", () =>
				{
					if (_regions != null)
					{
						foreach (var region in _regions)
							region?.Dispose();
						// Null regions make IsReadyForUse false and lookups return Wind.Null.
						_regions = null;
						_lastRegion = null;
					}
				}, 300);
			}

			/// <summary>
			/// Fetches the server's index and, when it differs from the local one (or a refresh is
			/// forced), the packages it names, then installs them. False when the update failed.
			/// </summary>
			public bool UpdateDataFiles()
			{
				string unzipPath = _dataFolder + "Unzips/";
				try
				{
					string localIndexContent = Utilities.Paths.FileExists(_indexPath) ? File.ReadAllText(_indexPath) : "";
					Utilities.Paths.EnsureDirectoryExists(unzipPath);
					// Clears any files left over from an earlier run before downloading.
					Utilities.Paths.TryDeleteDirectoryContents(unzipPath, false);

					if (!_DownloadFromServer(unzipPath, "index.txt"))
						return true;
					string indexContent = File.ReadAllText(unzipPath + "index.txt");
					if (!_ParseIndex(indexContent, out DateTime timeStamp))
					{
						Log.Warn("Winds.DB.ParseIndex() - failed!");
						return true;
					}
					// The index is compared as exact text. Any change, even in whitespace, leads
					// to a full download; an unchanged index only refreshes the time stamp.
					if (!ForceNextUpdate && indexContent == localIndexContent && IsReadyForUse)
					{
						Log.Info("Winds.DataFile - already up-to-date: {0}", timeStamp);
						Times.SetTimeStampUTC("Winds.UpdateDF-SAME", timeStamp);
						return true;
					}
					// Cleared before the downloads, so if this update fails, the next one is not
					// forced.
					ForceNextUpdate = false;

					bool unzipped = false;
					foreach (string packName in _includedPackages)
					{
						string zipFile = packName + ".zip";
						if (_DownloadFromServer(unzipPath, zipFile))
							unzipped |= Clouds.Database._Unzip(unzipPath + zipFile, unzipPath);
					}
					if (!unzipped)
					{
						CurrentState.App.MessageControl.AddMessage(5, "Winds Update FAILED");
						return false;
					}
					// The full index text is passed along so that it becomes the new local index.
					InstallDatafiles(unzipPath, timeStamp, indexContent);
					CurrentState.App.MessageControl.AddMessage(5, "Winds Update Complete");
					return true;
				}
				catch (Exception e)
				{
					CurrentState.App.MessageControl.AddMessage(5, "Winds Update FAILURE");
					Log.Warn("Winds.Database.UpdateFiles() - failed: {0}", e);
					return false;
				}
				finally
				{
					// Runs on every exit, also after InstallDatafiles has moved the region files
					// out.
					Utilities.Paths.TryDeleteDirectoryContents(unzipPath);
				}
			}

			public void InstallDatafiles(string unzipPath, DateTime timeStamp, string indexContent)
			{
				// Collected before taking the lock, so only the swap itself runs under it.
				string[] files = Directory.GetFiles(unzipPath, "*.WindDB");
				Lock.Execute(DataLock, "Winds.InstallDatafiles", () =>
				{
					// Regions are disposed before the data folder is emptied, so none is in use
					// while its file is deleted.
					DisposeAllRegions();
					Utilities.Paths.TryDeleteDirectoryContents(_dataFolder, false);
					File.WriteAllText(_indexPath, indexContent);
					Times.SetTimeStampUTC("Winds.InstallDF", timeStamp);
					foreach (string file in files)
					{
						try
						{
							// A file that cannot be moved is only logged, and its region is
							// missing after the reload.
							File.Move(file, _dataFolder + Path.GetFileName(file));
						}
						catch (Exception)
						{
							Log.Warn("Winds.DB - File Move failed: {0}", file);
						}
					}
					InitializeFromDataFiles();
					// Raised under the lock even when the reload found no usable region.
					DatabaseUpdated?.Invoke(this);
				}, 300);
			}

			private bool _ParseIndex(string indexContent, out DateTime timeStamp)
			{
				return Clouds.Database._ParseIndex(indexContent, out timeStamp, _expectedFormat, _includedPackages);
			}

			private static bool _DownloadFromServer(string targetFolder, string filename)
			{
				return Clouds.Database._DownloadFromServer(Manifest.WxBaseURL, UrlPath, true, targetFolder, "", filename, 0, null, iCRC.Null);
			}

			#endregion
		}
	}
}
