/*
 * Describes a downloadable data release and the local bookkeeping around it. A Manifest is read
 * from a binary file, either downloaded from a data server or already on disk, into component
 * groups. Those groups are then checked against local files, mapped to states and offered as
 * download sets sorted by distance from a location. Static members resolve and cache the server
 * URLs, with retry delays shared between the data and weather paths. Preview data waiting for its
 * activation date sits in a _PREVIEW/ subfolder of each group and is moved into place once that
 * date passes. VersionsIndex keeps a sorted, persisted table of name hashes and CRCs for the files
 * in one folder.
 */
using System;

using System.Collections.Generic;

using lorriRo;
using lorriRo.Application;
using lorriRo.Data;
using lorriRo.Forms;
using lorriRo.Updating;
using lorriRo.Updating.Components.BinCondo;
using lorriRo.Database;

using Point = System.Drawing.Point;
using StreamReader = System.IO.StreamReader;
using StreamWriter = System.IO.StreamWriter;
using File = System.IO.File;
using FileInfo = System.IO.FileInfo;
using DirectoryInfo = System.IO.DirectoryInfo;

namespace lorriRo
{



/// <summary>
/// An instance is one parsed release. Static members hold process-wide state such as server URLs,
/// backoff timers and the preview-date cache, so every instance shares them.
/// </summary>
public class Manifest
{
	// this had to be disabled due to slowness loading the apt2nav file
	public static bool DeleteOldContents = false;
	public static Dictionary<string, System.IO.DirectoryInfo> OldPathsChecked = new Dictionary<string, System.IO.DirectoryInfo>();

	/// <summary>
	/// Fixed location of the downloaded manifest. _SaveManifestBin overwrites it, and the
	/// one-argument Load reads it back.
	/// </summary>
	public static string BinPath = Constants.MetaDir + "Manifest.bin";
	/// <summary>
	/// Reset to null at the start of each load or download. It is set to a short reason whenever
	/// one of them returns null, so callers can report why no manifest came back.
	/// </summary>
	internal static string LastManifestLoadError = null;

	/// <summary>
	/// Global switch read by ConstructGetFileURL. When false, a caller's request for the Get.aspx
	/// form is ignored and the plain base-plus-relative URL is built.
	/// </summary>
	public static bool IsGetAspxEnabled = true;

	/// <summary>
	/// Cached result of GlobalServerBaseUrl. Once it is set, neither file below is read again for
	/// the rest of the run; only _SetGlobalUrl replaces it.
	/// </summary>
	private static string s_GlobalServerBaseUrl = null;
	private static string s_DefaultGlobalServerBaseUrl = UpdaterConstants.DataServerUrl;
	/// <summary>
	/// The options file in the public user folder both enables server selection and lists the
	/// choices. If it is absent, GlobalServerBaseUrl goes straight to the default.
	/// </summary>
	private static string s_GlobalUrlOptionsFilePath = AppLogic.PublicUserDir + "serverOptions.txt";
	internal static string s_GlobalUrlOptionsFileName = "serverOptions.txt";
	/// <summary>
	/// Holds the chosen server URL on its first line, so the choice survives restarts.
	/// </summary>
	private static string s_GlobalUrlFilePath = Constants.UserDir + "serverUrl.txt";
	/// <summary>
	/// Lines of the options file, each forced to end with '/'. Stays null until _ReadUrlOptions
	/// first runs past its existence check.
	/// </summary>
	private static List<string> s_GlobalUrlOptions;
	#region MANIFEST STATE MANIFEST
	/// <summary>
	/// Pairs a Manifest with output paths and writes it as text, either to ManifestFilePath or to a
	/// new memory stream. The overridable OnCompleted hook runs after each write.
	/// </summary>
	internal class Builder
	{
		public string ZipFilePath;
		public string ManifestFilePath;
		public Manifest Manifest;
		
		public Builder(Manifest manifest)
		{
			Manifest = manifest;
		}

		private static readonly char[] EnrouteNumberDelimiters = new char[] { '_', '.' };

		/// <summary>
		/// Only a license whose lowercased text starts with "mb" is restricted, and then only the
		/// "realviews" group is refused. For example, ("MB12", "realviews") gives false, while
		/// ("MB12", "charts") and ("x1", "realviews") give true.
		/// </summary>
		private static bool IsGroupAllowedOnDevice(string license, string groupName)
		{
			if (license.ToLower().StartsWith("mb"))
			{
				if(groupName == "realviews")
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Prints every file below directoryPath to the console, recursing into subfolders. A
		/// folder with no files and no subfolders is deleted instead of printed, and a missing
		/// folder is ignored.
		/// </summary>
		private static void _DumpFiles(string directoryPath)
		{
			if (!System.IO.Directory.Exists(directoryPath)) return;
			bool deleteFolders = false;
			string[] files = System.IO.Directory.GetFiles(directoryPath);
			string[] dirs = System.IO.Directory.GetDirectories(directoryPath);
			if (files.Length == 0 && dirs.Length == 0)
			{
				System.IO.Directory.Delete(directoryPath);
				Log.WriteConsole("++++ Deleted empty folder: " + _ShortPath(directoryPath));
				return;
			}
			Console.WriteLine("=========================================");
			Console.WriteLine("FILES in Folder: " + _ShortPath(directoryPath) + ", Count = " + files.Length);
			foreach (string filePath in files)
			{
				Console.WriteLine(_ShortPath(filePath));
			}
			foreach (string dirPath in dirs)
			{
				_DumpFiles(dirPath);
			}
			if (deleteFolders)
			{
				System.IO.Directory.Delete(directoryPath);
			}
		}

		/// <summary>
		/// Returns the text after the first "/Documents/", so ".../Documents/Data/a.bin" gives
		/// "Data/a.bin".
		/// </summary>
		private static string _ShortPath(string longPath)
		{
			string start = "/Documents/";
			int pos = longPath.IndexOf(start);
			return longPath.Substring(pos + start.Length);
		}

		/// <summary>
		/// Writes the manifest as text to ManifestFilePath, which has to be set first, then runs
		/// the completion hook.
		/// </summary>
		public void Save()
		{
			Manifest.SaveToText(ManifestFilePath);
			OnCompleted();
		}

		/// <summary>
		/// Returns the text form as a fresh memory stream positioned at its start. The hook runs
		/// before the caller gets to read it.
		/// </summary>
		public System.IO.MemoryStream SaveToMemoryStream()
		{
			System.IO.MemoryStream result = Manifest.Save();
			OnCompleted();
			return result;
		}

		/// <summary>
		/// Empty by default; a subclass overrides it to act after each save.
		/// </summary>
		protected virtual void OnCompleted()
		{
			return;
		}
	}
	
	
	#endregion
	
	/// <summary>
	/// Set by ProcessLocalFiles to true when any group has a local update pending.
	/// </summary>
	public bool AreUpdatesAvailable;
	public int FormatVersion;
	/// <summary>
	/// Region code read from the manifest; Load derives RegionFolder and RegionIndex from it.
	/// </summary>
	public string RegionCode;
	public string RegionFolder;
	public int RegionIndex;
	public CoarseDate ActivationDate;
	public string ReleaseSubFolder;
	public string LastReleaseSubFolder;
	public String5 MetaVersion;		// Version and activation/expiration of the Meta files
	/// <summary>
	/// Set at load when the local meta data version is older than MetaVersion. It makes Load keep a
	/// single group and lets the _meta group pass the download-set filter.
	/// </summary>
	public bool IncludeMetaOnly;
	/// <summary>
	/// Base URL handed to Load; DownloadManifestFromServer passes DataBaseURL here.
	/// </summary>
	public string BaseURL;
	public bool UseGetAspx = false;
	
	public static string DeploySuffix = "";
	
	/// <summary>
	/// True when the load time came before ActivationDate, meaning this release is not yet active.
	/// </summary>
	public bool IsPreview;
    public List<ComponentGroup> ComponentGroups;
    /// <summary>
    /// Supplies the per-state definitions used for state download sets. While it is null, only
    /// group-level sets are produced.
    /// </summary>
    internal DataUpdateForm.StateManifest StateManifest = null;
	public const bool IsBetaDataMandatory = false;
    
	/// <summary>
	/// Guards the double-checked initialisation of DataURL and WxBaseURL, so only one thread
	/// queries the server at a time.
	/// </summary>
	private static object s_UpdateLock = new object();
	private static string s_DataURL = null;			// serverBase + dataBase
	public const bool BetaMode = false;
	public const bool TestDataMode = false;
	public const bool TestWxDataMode = false;
    public const bool TryLocalDownloads = false;
    /// <summary>
    /// Updated by DownloadManifestFromServer from whether an HTTP manifest download returned a
    /// stream.
    /// </summary>
    public static bool HasInternetConnection = false;
	
	/// <summary>
	/// Character tables indexed by an enum's numeric value; ReleaseStateCodes is read by
	/// SaveToTextForSingleFileComponent. The OptionModeCodes and LocalityModeCodes entries line up
	/// one-to-one with the members of the two enums below, so OptionMode.Mandatory (value 2) maps
	/// to 'M'.
	/// </summary>
	public static char[] ReleaseStateCodes = new char[] { '=', '-', '!', '+' };
	public static char[] OptionModeCodes = new char[] { 'O', 'A', 'M', 'X' };
	public static char[] LocalityModeCodes = new char[] { 'G', 'R', 'Z', 'S', 'A', 'M' };
	
	/// <summary>
	/// Declaration order fixes each member's byte value. Reordering members would change which
	/// letter the tables above return for it.
	/// </summary>
	public enum OptionMode : byte { Optional, Always, Mandatory, MetaFiles }
	public enum LocalityMode : byte { Global, Regional, ZippedRegion, State, Airport, Mapped }

	/// <summary>
	/// Caches activation dates per group base path. Entries, including null dates recorded for
	/// missing files, stay until EnsureActivationDateFile overwrites one or
	/// CopyPreviewToCurrentIfTime removes one.
	/// </summary>
	private static Dictionary<string, CoarseDate> s_PreviewActivationDates = new Dictionary<string, CoarseDate>();

	public override string ToString()
	{
		if (Size < 1000000)
			return "Manifest[" + ComponentGroups.Count + ", " + ((Size + 1000000) >> 20) + " MB]";
		else
			return "Manifest[" + ComponentGroups.Count + ", " + ((Size + 1023) >> 10) + " KB]";
	}
	
	/// <summary>
	/// Lazily yields, in manifest order, the groups a user may toggle, that is, those not always
	/// selected.
	/// </summary>
	public IEnumerable<ComponentGroup> GetSelectableGroups()
	{
		foreach (ComponentGroup group in ComponentGroups)
		{
			if (!group.IsAlwaysSelected)
			{
				yield return group;
			}
		}
	}
	
	/// <summary>
	/// Load the Manifest from the well-known Manifest.bin file
	/// </summary>
	public static Manifest Load(string baseURL)
	{
		// Uses the application clock, so IsPreview reflects the current time.
		return Load(BinPath, baseURL, Time.Now);
	}

	/// <summary>
	/// Load the Manifest from a the well-known Manifest.bin file
	/// </summary>
	public static Manifest Load(string filePath, string baseURL, DateTime now)
	{
		// Cleared first so that an error from an earlier call is not reported for this one.
		LastManifestLoadError = null;
		if (!System.IO.File.Exists(filePath))
		{
            LastManifestLoadError = "Missing Manifest File";
			return null;
		}
		try
		{
			// The stream overload closes this FileStream in its finally block and catches its own
			// errors. The catch here therefore only sees failures to open the file.
			return Load(new System.IO.FileStream(filePath, System.IO.FileMode.Open), baseURL, now);
		}
		catch (Exception ex)
		{
			LastManifestLoadError = string.Format("Manifest Load Exception2: {0}, {1}", filePath, ex.Message);
			Log.Error("Manifest.Load(filepath) - failed: {0}, {1}", filePath, ex);
			return null;
		}
	}
	
	/// <summary>
	/// Load the Manifest from a stream.
	/// </summary>
	public static Manifest Load(System.IO.Stream stream, string baseURL, DateTime now)
	{
		// A null stream is refused before the try, so the finally that closes the stream never
		// runs on null.
		if (stream == null)
		{
			LastManifestLoadError = "Null Manifest Stream";
			return null;
		}
		try
		{
			// Binary layout read below: Int32 format version, region code string, UInt32 coded
			// activation date, release subfolder string, previous release subfolder string,
			// serialized meta version, Int32 group count, then each group.
			System.IO.BinaryReader reader = new System.IO.BinaryReader(stream);
			Manifest manifest = new Manifest();
			manifest.BaseURL = baseURL;
		    manifest.FormatVersion = reader.ReadInt32();
			// Any version other than CurrentFormatVersion is rejected outright; no older layout is
			// read.
			if (manifest.FormatVersion != CurrentFormatVersion)
            {
                LastManifestLoadError = "Manifest Format Mismatch";
                Log.Error("Manifest.Load() - unsupported Format Version: {0} != {1}", manifest.FormatVersion, CurrentFormatVersion);
				return null;
            }
			manifest.RegionCode = reader.ReadString();
			manifest.RegionIndex = StateCode.GetRegionIndex(manifest.RegionCode);
			// The US region uses the root data folder. Any other code gets its own subfolder, e.g.
			// "CA" gives "CA/".
			manifest.RegionFolder = manifest.RegionCode == "US" ? "" : manifest.RegionCode + "/";
			manifest.ActivationDate.CodedValue = reader.ReadUInt32();
			manifest.ReleaseSubFolder = reader.ReadString();
			manifest.LastReleaseSubFolder = reader.ReadString();
			manifest.MetaVersion.Deserialize(reader);
			manifest.IncludeMetaOnly = false;
			// Compares the locally installed meta version with the one in the manifest. If the
			// local copy is older, only meta data is taken from this manifest.
			if(!manifest.MetaVersion.IsEmpty)
			{
				Manifest.VersionData metaVersionData = Manifest.VersionData.DeserializeFromPath(Constants.MetaResourcesDir);
				if(metaVersionData.DataVersion.IntValue < manifest.MetaVersion.IntValue)
				{
					Log.Warn("Meta data is not up-to-date -- getting that first!");
					manifest.IncludeMetaOnly = true;
				}
			}
			else
			{
				Log.Warn("Meta Manifest doesn't have a version.");
			}

			
			// Example: if the activation date decodes to some day's midnight and now is the
			// evening before, IsPreview is true. From that midnight on, it is false.
			manifest.IsPreview = now < manifest.ActivationDate.ToDateTime();

			int groupCount = reader.ReadInt32();
			// A count outside 0..200 is treated as a corrupt file, which also keeps a bad value
			// from sizing the list below.
			if (groupCount > 200 || groupCount < 0)
			{
                LastManifestLoadError = "Corrupted Manifest";
                Log.Error("Error on Manifest.Load deserialization");
                return null;
			}

			manifest.ComponentGroups = new List<ComponentGroup>(groupCount);
			// State mappings are read only for a full load with more than one group.
			if(!manifest.IncludeMetaOnly && groupCount > 1)
			{
				StateMappings.ReadBinStateMappings();
			}
			// In meta-only mode the loop stops after the first group it keeps, which is the first
			// group read other than "navi". In full mode both "_meta" and "navi" are dropped. Any
			// group that throws while deserializing makes the whole load return null.
			for (int i = 0; i < groupCount; i++)
			{
				ComponentGroup group = new ComponentGroup();
				try
				{
					group.Deserialize(reader, manifest);
					// Exclude the _meta folder, since it is processed independent of this full manifest
					if (!manifest.IncludeMetaOnly && group.ID == "_meta") continue;
					if (group.ID == "navi") continue;
					manifest.ComponentGroups.Add(group);
					if(manifest.IncludeMetaOnly)
					{
						break;
					}
				}
				catch (Exception ex)
				{
                    Log.Error("Manifeset.Load() - Group failed: {0}, {1}", group, ex);
					LastManifestLoadError = "Manifest Group Failed: " + group.ToString();
					return null;
				}
			}
			return manifest;
		}
        catch (Exception ex)
        {
            LastManifestLoadError = "Manifest Load Exception: " + ex.Message;
            Log.Error("Manifest2.Load() - failed with exception: {0}", ex);
            return null;
        }
		finally
		{
            // Runs on every path, including the early returns, so this method always closes the
            // caller's stream.
            stream.Close();
            stream.Dispose();
        }
	}
	
	/// <summary>
	/// Serialize Manifest to a text file FOR CONVENIENCE of debugging (use Save for actual save)
	/// </summary>
	public void SaveToText(string filePath)
	{
		// Creates or truncates the file; _SaveToText closes the stream when it is done.
		System.IO.FileStream stream = new System.IO.FileStream(filePath, System.IO.FileMode.Create);
		_SaveToText(stream);
	}

	private void _SaveToText(System.IO.Stream stream)
	{
		// Writes five header lines (Format, Region, Active, NewRel, OldRel), then one block per
		// group. The writer and the stream are both closed in finally, even on failure.
		StreamWriter writer = new StreamWriter(stream);
		try
		{
			writer.WriteLine("Format:" + FormatVersion);
			writer.WriteLine("Region:" + RegionFolder);
			writer.WriteLine("Active:" + ActivationDate.ToDayText());
			writer.WriteLine("NewRel:" + ReleaseSubFolder);
			writer.WriteLine("OldRel:" + LastReleaseSubFolder);
			foreach (ComponentGroup group in ComponentGroups)
			{
				group.SaveToText(writer);
			}
		}
		finally
		{
			writer.Close();
			stream.Close();
		}
	}

	/// <summary>
	/// Serialize Manifest to a memory stream; use SaveToText for convenience/debugging
	/// </summary>
	public System.IO.MemoryStream Save()
	{
		// _SaveToText closes the stream it writes to. The bytes are copied out with ToArray, which
		// still works on a closed MemoryStream, into a new stream positioned at zero.
		System.IO.MemoryStream saveTextStream = new System.IO.MemoryStream();
        _SaveToText(saveTextStream);
		return new System.IO.MemoryStream(saveTextStream.ToArray());
	}
	
	
    #region MANIFEST DETERMINE URL
	public static string ConvertToGetAspxUrl(string baseURL, string relPath)
	{
		// Still subject to IsGetAspxEnabled, so the plain URL can come back.
		return ConstructGetFileURL(baseURL, relPath, true);
	}

	/// <summary>
	/// Example: base "B/" and relPath "r/x.bin" give "B/Get/Get.aspx?r/x.bin" when both flags are
	/// true, and "B/r/x.bin" otherwise. baseURL must already end with '/' because nothing is
	/// inserted between the parts.
	/// </summary>
	public static string ConstructGetFileURL(string baseURL, string relPath, bool useGetAspx)
	{
		string result;
		if (useGetAspx && IsGetAspxEnabled)
		{
			// Construct using the Get.aspx URL
			result = baseURL + "Get/Get.aspx?" + relPath;
		}
		else
		{
            result = baseURL + relPath;
		}
		return result;
	}

	#endregion

	/// <summary>
	/// Load rejects any manifest whose first Int32 differs from this value.
	/// </summary>
	public static int CurrentFormatVersion = 1001;
	
	/// <summary>
	/// On first read, if the options file exists, the first line of the saved URL file is used.
	/// Failing that, the first option is taken and saved. If that still leaves nothing, the
	/// built-in default is used. The result is cached for the process.
	/// </summary>
	public static string GlobalServerBaseUrl
    {
	    get {
	        if(s_GlobalServerBaseUrl == null)
            {
                if (Utilities.Paths.FileExists(s_GlobalUrlOptionsFilePath))
                {
                    if (Utilities.Paths.FileExists(s_GlobalUrlFilePath))
                    {
                        try
                        {
                            // Only the first line is used. An empty file makes ReadLine return
                            // null, so the options list is consulted next.
                            StreamReader reader = new StreamReader(s_GlobalUrlFilePath);
                            s_GlobalServerBaseUrl = reader.ReadLine();
                            reader.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Log.Error("GlobalServerBaseUrl() - could not create dynamic file: {0}, {1}", s_GlobalUrlFilePath, ex);
                        }
                    }
                    if(s_GlobalServerBaseUrl == null)
                    {
                        // No saved choice exists, so the first option is taken and persisted
                        // through _SetGlobalUrl.
                        _ReadUrlOptions();
                        if (s_GlobalUrlOptions.Count > 0)
                        {
                            _SetGlobalUrl(s_GlobalUrlOptions[0]);
                        }
                    }
                }

                if(s_GlobalServerBaseUrl == null)
                {
                    s_GlobalServerBaseUrl = s_DefaultGlobalServerBaseUrl;
                }
            }
	        return s_GlobalServerBaseUrl;
        }
    }

    /// <summary>
    /// Expects a "label|url" option line; the url part is trimmed, written to the URL file and
    /// cached. A line without exactly one '|' selects the default server instead, such as the
    /// default entry _ReadUrlOptions adds for an empty file. A write failure is logged and leaves
    /// the cached URL unchanged.
    /// </summary>
    private static void _SetGlobalUrl(string line)
    {
        try
        {
            string[] parts = line.Split('|');
            string url;
            if(parts.Length == 2)
            {
                url = parts[1].Trim();
            } else
            {
                url = s_DefaultGlobalServerBaseUrl;
            }
            StreamWriter writer = new StreamWriter(s_GlobalUrlFilePath, false);
            writer.WriteLine(url);
            writer.Dispose();
            s_GlobalServerBaseUrl = url;
        }
        catch (Exception ex)
        {
            Log.Error("_SetGlobalUrl() - failed: {0}, {1}, {2}", line, s_GlobalUrlFilePath, ex);
        }
    }

    /// <summary>
    /// Rebuilds the option list from the options file, appending '/' to each line, so
    /// "label|host/path" becomes "label|host/path/". An empty file yields a single entry holding
    /// the default URL. Nothing happens when the file is absent.
    /// </summary>
    private static void _ReadUrlOptions()
    {
        try
        {
            if (!Utilities.Paths.FileExists(s_GlobalUrlOptionsFilePath))
            {
                return;
            }
            s_GlobalUrlOptions = new List<string>();
            StreamReader reader = new StreamReader(s_GlobalUrlOptionsFilePath);
            while (true)
            {
                string line = reader.ReadLine();
                if (line == null) break;
                if (!line.EndsWith("/"))
                {
                    line += "/";
                }
                s_GlobalUrlOptions.Add(line);
            }
            if (s_GlobalUrlOptions.Count == 0)
            {
                s_GlobalUrlOptions.Add(s_DefaultGlobalServerBaseUrl);
            }
        }
        catch (Exception ex)
        {
            Log.Error("_ReadUrlOptions() - failed: {0}, {1}", s_GlobalUrlOptionsFilePath, ex);
        }
    }

    /// <summary>
    /// Shows a radio menu of the options that have a "label|url" form, marking the one whose url
    /// equals the cached server URL. Choosing an item passes the whole line to _OnSelectGlobalUrl.
    /// </summary>
    public static void SelectGlobalUrl(Coordinate coord, Point mouseLoc, object tag)
    {
        if(s_GlobalUrlOptions == null)
        {
            _ReadUrlOptions();
        }
        if (s_GlobalUrlOptions == null || s_GlobalUrlOptions.Count == 0)
        {
            Log.Error("SelectGlobalUrl() - no options found: {0}", s_GlobalUrlOptionsFileName);
            return;
        }
        PopupMenu popupMenu = new PopupMenu("Select Data Server Location", Coordinate.Null, mouseLoc, null);
        foreach (string line in s_GlobalUrlOptions)
        {
            string[] parts = line.Split('|');
            if (parts.Length == 2)
            {
                bool selected = s_GlobalServerBaseUrl == parts[1];
                popupMenu.AddItem(parts[0], popupMenu.RadioImage(selected), line, _OnSelectGlobalUrl);
            }
        }
        popupMenu.Show();
    }

    /// <summary>
    /// Persists the new choice, tells the user a restart is needed and exits on the next tick. The
    /// cached server URL changes at once, but DataURL and WxBaseURL keep the values they already
    /// resolved.
    /// </summary>
    private static void _OnSelectGlobalUrl(Coordinate coord, Point mouseLoc, string url)
    {
        _SetGlobalUrl(url);
        iMessageBox.ShowModal(null, "After changing the Data source URL, lorriRo EFB must be restarted.   Tap 'OK' to proceed with shutdown.\n\nNew Path: " + url, "Restart Required - Data Source Changed");
        Platform.Instance.ExecuteOnNextTick(delegate
        {
            Platform.Instance.ExitApplication(null, null);
        });
    }

    /// <summary>
    /// Shared backoff gate. DataURL will not query the server before this time, and WxBaseURL
    /// advances it on its own failures.
    /// </summary>
    public static Time EarliestTimeToSetServerPath;
    /// <summary>
    /// Counts failures from both DataURL and WxBaseURL. The first three failures wait 5 seconds and
    /// later ones 60; any success resets it.
    /// </summary>
    private static int s_DataURL_ConsecutiveFailures = 0;
    private static string s_DataBaseURL = null;
    private static string s_DataReleasePath = null;
	/// <summary>
	/// Resolves once, under s_UpdateLock, with a second null check so concurrent callers do not
	/// both query. A failure leaves null and sets the backoff: failures 1 to 3 wait 5 seconds, the
	/// fourth and later wait 60. Until that time passes, every read returns null without querying.
	/// </summary>
	public static string DataURL {
        get {
			if(s_DataURL == null)
			{
				lock (s_UpdateLock)
				{
					if(s_DataURL == null)
					{
						if (Time.ApplicationTime > EarliestTimeToSetServerPath)
                        {
                            // Opens the streaming-path gate so _SetStreamingServerPath does not
                            // skip this attempt because of its own backoff.
                            s_EarliestTimeToAttemptSetStreamPath = Time.Zero;
							// base download off of the latest release file from the Server		
							_SetStreamingServerPath("", ref s_DataBaseURL, ref s_DataReleasePath, ref s_DataURL);
							if(s_DataURL == null)
							{
								s_DataURL_ConsecutiveFailures++;
								int waitSeconds = s_DataURL_ConsecutiveFailures <= 3 ? 5 : 60;
								EarliestTimeToSetServerPath = Time.ApplicationTime + Time.FromSeconds(waitSeconds);
								Log.WarnLimited("Manifest.BaseServerPath.Get() - unable to get from server");
							}
							else
							{
								s_DataURL_ConsecutiveFailures = 0;
							}
						}
					}
				}
			}
			return s_DataURL;
		}
	}

	/// <summary>
	/// Reading DataURL triggers the resolution that fills this field. It is still null if that
	/// attempt failed or is backing off.
	/// </summary>
	public static string DataBaseURL
    {
        get
        {
            if (s_DataBaseURL == null)
            {
                // just calling this will cause it to update, if the initial call failed or was adjusted
                string url = DataURL;
            }
            return s_DataBaseURL;
        }
    }

    /// <summary>
    /// Filled together with DataBaseURL by the DataURL resolution.
    /// </summary>
    public static string DataReleasePath
    {
        get
        {
            if (s_DataReleasePath == null)
            {
                // just calling this will cause it to update, if the initial call failed or was adjusted
                string url = DataURL;
            }
            return s_DataReleasePath;
        }
    }

    static bool s_WxURLWarned;
	private static string s_WxBaseURL = null;		// serverBase + wx	
	public static string WxBaseURL
    {
		get
		{
			if(s_WxBaseURL == null)
			{
				lock (s_UpdateLock)
				{
					if(s_WxBaseURL == null)
					{
                        string tempFullUrlPath = "";
                        _SetStreamingServerPath("Wx", ref s_WxBaseURL, ref tempFullUrlPath, ref s_WxBaseURL);
                        if (s_WxBaseURL != null)
                        {
                            // A weather success also resets the failure count used by DataURL.
                            s_DataURL_ConsecutiveFailures = 0;
                            Log.Info("Manifest.WxReleasePath.Get() - established: {0}", s_WxBaseURL);
                        }
                        else
                        {
                            if (Time.ApplicationTime > EarliestTimeToSetServerPath)
                            {
                                s_DataURL_ConsecutiveFailures++;
                                int waitSeconds = s_DataURL_ConsecutiveFailures <= 3 ? 5 : 60;
                                EarliestTimeToSetServerPath = Time.ApplicationTime + Time.FromSeconds(waitSeconds);
                                // The weather warning is logged at most once per run, however
                                // often resolution fails.
                                if (!s_WxURLWarned)
                                {
                                    s_WxURLWarned = true;
                                    Log.WarnLimited("Manifest.WxReleasePath.Get() - unable to get from server");
                                }
                            }
                        }
					}
				}
			}
			return s_WxBaseURL;
        }
	}

    /// <summary>
    /// One-shot callback run by the next successful _SetStreamingServerPath, then cleared.
    /// </summary>
    private static Action OnStreamingPathSet;
    /// <summary>
    /// Acts only while the weather path is unresolved. It stores the callback and opens the
    /// streaming-path gate, so the next read of WxBaseURL or DataURL queries at once. The WxBaseURL
    /// read in the condition may itself resolve the path, in which case no callback is stored.
    /// </summary>
    public static void RetryInternetConnection(Action onPathSet)
    {
        if(WxBaseURL == null)
        {
            Log.Info("RetryInternetConnection() - called.");
            OnStreamingPathSet = onPathSet;
            s_EarliestTimeToAttemptSetStreamPath = Time.Zero;
        }
    }

    /// <summary>
    /// Counts consecutive empty or unreadable release files. The squared backoff waits 1, 4, 9 and
    /// so on seconds, capped at 60 from the eighth failure on.
    /// </summary>
    private static int s_SetStreamPathSuccessiveFailures = 0;
    private static Time s_EarliestTimeToAttemptSetStreamPath;
    /// <summary>
    /// When true, the next call ignores the time gate once; every call that gets past the gate
    /// clears it.
    /// </summary>
    public static bool AllowMainThreadToSetStreamingServerPath = false;
    static bool _SetStreamingServerPath(string suffix, ref string basePath, ref string releasePath, ref string fullPath)
    {
        if(!AllowMainThreadToSetStreamingServerPath && Time.ApplicationTime <  s_EarliestTimeToAttemptSetStreamPath)
        {
            return false;
        }
        AllowMainThreadToSetStreamingServerPath = false;
        System.IO.Stream stream = null;
        try
        {
            string[] releaseInfo = ReadServerReleaseInfo(suffix);
            int basesStart = releaseInfo.Length - 1;
            // Fewer than two lines means no host is listed. The empty array from
            // ReadServerTextFile's error path also lands here.
            if (basesStart < 1)
            {
                s_SetStreamPathSuccessiveFailures++;
                Log.WarnLimited("SetStreamingServerPath() - empty content");
                int wait = s_SetStreamPathSuccessiveFailures * s_SetStreamPathSuccessiveFailures;
                if (wait > 60) wait = 60;
                s_EarliestTimeToAttemptSetStreamPath = Time.ApplicationTime + Time.FromSeconds(wait);
                return false;
            }
            s_EarliestTimeToAttemptSetStreamPath = Time.Zero;
            s_SetStreamPathSuccessiveFailures = 0;
            // A trailing empty line is not counted as a host. If that leaves no hosts, the call
            // returns false without backoff, because the counters were already reset above.
            if (releaseInfo[basesStart] == "") basesStart--;
            releasePath = releaseInfo[0];
            if (basesStart > 0)
            {
                System.Random random = new System.Random();
                int select = random.Next(basesStart);
                basePath = "http://" + releaseInfo[select + 1].Trim() + "/";
                fullPath = basePath + releasePath;
                Log.Info("SetStreamingServerPath() - success: '{0}', '{1}'", basePath, releasePath);
                // The callback runs while the caller holds s_UpdateLock, then is cleared so it
                // fires only once.
                if(OnStreamingPathSet != null)
                {
                    OnStreamingPathSet();
                    OnStreamingPathSet = null;
                }
                return true;
            }
        }
        catch (Exception ex)
        {
            Log.Error("Manifest._SetStreamingServerPath() - failed: {0}", ex);
        }
        finally
        {
            if (stream != null)
            {
                stream.Dispose();
            }
        }
        return false;
    }

    /// <summary>
    /// Uses an empty mode suffix, so the file read is Main/latest.txt or WxData/latest.txt under
    /// the global server URL. The true/false result is dropped.
    /// </summary>
    public static string[] ReadServerReleaseInfo(string suffix)
    {
        string modeSuffix = "";
        string[] result;
        ReadServerReleaseInfo(suffix, modeSuffix, out result);
        return result;
    }

    /// <summary>
    /// Only the exact suffix "Wx" selects the weather folder; anything else reads the main one. The
    /// mode suffix goes before ".txt", so "B" gives Main/latestB.txt.
    /// </summary>
    public static bool ReadServerReleaseInfo(string suffix, string modeSuffix, out string[] lines)
    {
        // Determines the release path from the server
        string filename = suffix == "Wx" ? "WxData/latest" + modeSuffix + ".txt" : "Main/latest" + modeSuffix + ".txt";
        return ReadServerTextFile(GlobalServerBaseUrl + filename, out lines);
    }

    /// <summary>
    /// Returns false only for a web error whose message contains both "404" and "Not Found". Any
    /// other web error returns true with an empty array. Exceptions of other types are not caught
    /// here, and the download is given a 3000 ms timeout.
    /// </summary>
    public static bool ReadServerTextFile(string url, out string[] lines)
    {
        try
        {
            int statusCode;
            System.IO.Stream stream = Downloader.DownloadFileStream(url, out statusCode, true, useWebClient: true, timeOutMilliseconds: 3000);
            lines = Utilities.Streams.ReadAllLines(stream);
        }
        catch (System.Net.WebException ex)
        {
            Log.WarnLimited("ReadStreamingServerPaths() - failed: {0}, {1}", url, ex.Message);
            lines = new string[0];
            if (ex.Message.Contains("404") && ex.Message.Contains("Not Found"))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Fetches over HTTP when url starts with "http", and otherwise opens url as a local file path.
    /// The result is copied to BinPath and loaded from there, so the last download is what the
    /// one-argument Load later reads. The loaded manifest gets DataBaseURL as its base, which may
    /// trigger server path resolution. hasInternetConnection is false only when an HTTP download
    /// returned no stream.
    /// </summary>
    public static Manifest DownloadManifestFromServer(string url, string baseURL, string manifestPrefix, DateTime now, out bool hasInternetConnection)
    {
        Manifest result = null;
        LastManifestLoadError = null;
        hasInternetConnection = true;
        try
        {
            Utilities.ThreadSleep(20);
            System.IO.Stream stream;
            if (url.StartsWith("http"))
            {
                int statusCode;
                stream = Downloader.DownloadFileStream(url, out statusCode, suppressNotifications: false, useWebClient: true);
                hasInternetConnection = stream != null;
                Manifest.HasInternetConnection = hasInternetConnection;
                if (stream == null)
                {
                    LastManifestLoadError = "Failed to Download Manifest";
                    return null;
                }
            }
            else
            {
                stream = new System.IO.FileStream(url, System.IO.FileMode.Open);
            }
            string location = _SaveManifestBin(stream);
            if (location != null)
            {
                result = Load(location, DataBaseURL, now);
            }
            else
            {
                LastManifestLoadError = "Failed to save Manifest to Disk";
            }
            // Closed only after loading, since Load reads the copy on disk rather than this
            // stream.
            stream.Close();
        }
        catch (Exception ex)
        {
            LastManifestLoadError = string.Format("Download Manifest Failed: {0}", ex.Message);
            Log.Error("DownloadManifestFromServer() - failed: {0}, {1}, {2}", url, manifestPrefix, ex);
        }

        return result;
    }

    /// <summary>
    /// Copies the stream in 4096-byte chunks into BinPath, replacing any earlier file, and returns
    /// the path, or null if copying fails. The file is closed either way. Opening the file is
    /// outside the try, so a failure there reaches the caller.
    /// </summary>
    private static string _SaveManifestBin(System.IO.Stream stream)
    {
        string binPath = BinPath;
        System.IO.FileStream file = new System.IO.FileStream(binPath, System.IO.FileMode.Create);
        try
        {
            byte[] buffer = new byte[4096];
            int got;
            while ((got = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                file.Write(buffer, 0, got);
            }
            return binPath;
        }
        catch (Exception ex)
        {
            Log.Error("Manifest.SaveBin() - failed: {0}", ex);
            return null;
        }
        finally
        {
            file.Close();
        }
    }

    /// <summary>
    /// For each group named in the state mappings, every bin-condo Component whose Name is in that
    /// group's table gets its state memberships. Groups absent from the manifest, components of
    /// other types and names missing from the table keep what they had.
    /// </summary>
    public void ApplyStateMappings()
    {
        Log.Info("ApplyingStateMappings to Manifest: {0}", this);
        foreach (StateMappings.GroupEntry groupEntry in StateMappings.Data)
        {
            ComponentGroup group = GetGroupByID(groupEntry.GroupName);
            if (group == null) continue;
            foreach (IComponentFolder folder in group.AllFolders())
            {
                foreach (IComponent component in folder.GetComponents())
                {
                    Component binCondoComponent = component as Component;
                    if(binCondoComponent != null)
                    {
                        StateCodes stateMemberships;
                        if(groupEntry.Table.TryGetValue(binCondoComponent.Name, out stateMemberships))
                        {
                            binCondoComponent.StateMemberships = stateMemberships;
                        }
                    }
                }
            }
        }
    }



    /// <summary>
    /// Asks every folder of every group to process its local files. A group is marked as having
    /// updates when any folder returns true, and the manifest flag is the OR over all groups.
    /// </summary>
    public void ProcessLocalFiles()
    {
        Log.Info("Manifest.ProcessLocalFiles...: {0}, {1}", this, ComponentGroups.Count);
        bool areAnyAvailable = false;
        Time previousTime = Time.ApplicationTime;
        int count = 0;
        foreach (ComponentGroup group in ComponentGroups)
        {
            #region PROCESS LOCAL COPIES
            bool areAnyAvailableGroup = false;
            foreach (IComponentFolder folder in group.AllFolders())
            {
                if (folder.ProcessLocalFiles())
                {
                    areAnyAvailableGroup = true;
                }
            }

            group.AreUpdatesAvailable = areAnyAvailableGroup;
            areAnyAvailable |= areAnyAvailableGroup;

            OptionMode mode = group.OptionMode;
            // For a mandatory, already active group with pending updates, one component with a
            // negative status clears NavDB.IsDatabaseInstalled. The check is skipped once that
            // flag is already false.
            if (mode == OptionMode.Mandatory && areAnyAvailableGroup && !group.Manifest.IsPreview && NavDB.IsDatabaseInstalled)
            {
                foreach (IComponent component in group.Components)
                {
                    if (component.Status < 0)
                    {
                        NavDB.IsDatabaseInstalled = false;
                        break;
                    }
                }
            }
            #endregion
            count++;
            // Logs progress when the Milliseconds part of the time since the previous group
            // exceeds 700, which points at slow groups.
            if ((Time.ApplicationTime - previousTime).Milliseconds > 700)
            {
                Log.Info("ComponentGroup.LocalFilesProcess: {0}, {1}", count, group.Name);
            }
            previousTime = Time.ApplicationTime;
        }
        AreUpdatesAvailable = areAnyAvailable;
        Log.Info("Manifest.ProcessLocalFiles...COMPLETE: {0}", this);
    }

    /// <summary>
    /// Walks group.Components directly, whereas AllFiles goes through each group's folders.
    /// </summary>
    public IEnumerable<IComponent> AllComponents()
    {
        foreach (ComponentGroup group in ComponentGroups)
        {
            foreach (IComponent component in group.Components)
            {
                yield return component;
            }
        }
    }

    /// <summary>
    /// Handles all files; does not handle components within a CONDO, since they are not downloaded separately
    /// </summary>
    public IEnumerable<ComponentFile> AllFiles()
    {
        foreach (ComponentGroup group in ComponentGroups)
        {
            foreach (IComponentFolder folder in group.AllFolders())
            {
                foreach (IComponent component in folder.GetComponents())
                {
                    // Files are asked of the folder that owns the component, so one component can
                    // yield several files or none.
                    foreach (ComponentFile file in folder.GetFiles(component))
                    {
                        yield return file;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Return the size assigned to all files, including the CondoFile (as the total sum size)
    /// </summary>
    public long SelectedDownloadSize
    {
        get
        {
            // Counts a component only if its group is selected, its folder marks it selected and
            // the group reports it can be downloaded now. Component sizes are summed, not file
            // sizes.
            long size = 0;
            foreach (ComponentGroup group in ComponentGroups)
            {
                if (group.IsSelected)
                {
                    foreach (IComponentFolder folder in group.AllFolders())
                    {
                        foreach (IComponent component in folder.GetComponents())
                        {
                            if (folder.GetIsSelected(component) && group.IsCurrentDownloadPossible(component))
                            {
                                size += component.Size;
                            }
                        }
                    }
                }
            }
            return size;
        }
    }

    public long Size
    {
        get
        {
            // Sums group sizes regardless of selection; ToString reports this total.
            long size = 0;
            foreach (ComponentGroup group in ComponentGroups)
            {
                size += group.Size;
            }
            return size;
        }
    }

    /// <summary>
    /// Looks groups up by Name, whereas GetGroupByID uses ID. A new group is appended when none
    /// matches, so repeated calls with one name return the same instance.
    /// </summary>
    public ComponentGroup GetOrCreateComponentGroup(string name)
    {
        foreach (ComponentGroup group in ComponentGroups)
        {
            if (group.Name == name)
            {
                return group;
            }
        }
        ComponentGroup newGroup = new ComponentGroup(name);
        ComponentGroups.Add(newGroup);
        return newGroup;
    }

    /// <summary>
    /// Linear scan by ID; the first match wins, and null means there is no such group.
    /// </summary>
    public ComponentGroup GetGroupByID(string groupName)
    {
        foreach (ComponentGroup group in ComponentGroups)
        {
            if (group.ID == groupName)
            {
                return group;
            }
        }
        return null;
    }

    #region PREVIEW MANAGEMENT
    public static CoarseDate GetActivationDate(string previewPath, out string basePath)
    {
        // Strips a trailing _PREVIEW/ so the cache is keyed by the group's base path.
        // "X/_PREVIEW/" gives basePath "X/", and a path without the suffix is its own base. The
        // activation file is still read from previewPath as given.
        basePath = previewPath;
        if (basePath.EndsWith(PreviewFolderName))
        {
            basePath = basePath.Substring(0, basePath.Length - PreviewFolderName.Length);
        }
        return GetActivationDate(basePath, previewPath);
    }

    public static CoarseDate GetActivationDate(string basePath, string previewPath)
    {
        // Returns the cached date for basePath if there is one. Otherwise previewPath is read and
        // the result cached, including CoarseDate.Null, so a file created later is not seen until
        // the entry is replaced or removed.
        CoarseDate result;
        if (s_PreviewActivationDates.TryGetValue(basePath, out result))
        {
            return result;
        }
        result = _GetActivationDate(previewPath);
        s_PreviewActivationDates[basePath] = result;
        return result;
    }

    private static CoarseDate _GetActivationDate(string previewPath)
    {
        // Reads one UInt32 coded date from ACTIVE.bin. A missing folder or file, or a read error,
        // gives CoarseDate.Null.
        if (!System.IO.Directory.Exists(previewPath)) return CoarseDate.Null;
        string path = _GetActivateFilepath(previewPath);
        if (!System.IO.File.Exists(path)) return CoarseDate.Null;
        try
        {
            System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Open);
            System.IO.BinaryReader reader = new System.IO.BinaryReader(stream);
            CoarseDate activateDate = default(CoarseDate);
            activateDate.CodedValue = reader.ReadUInt32();
            reader.Close();
            stream.Dispose();
            return activateDate;
        }
        catch (Exception ex)
        {
            Log.ErrorLimited("ReadActivationDate() - failed: {0}, {1}", path, ex);
            return CoarseDate.Null;
        }
    }

    public static void DeleteActivationDate(string folderPath)
    {
        // Removes ACTIVE.bin and ACTIVE.txt from the folder but leaves the in-memory date cache as
        // it is.
        string pathBin = _GetActivateFilepath(folderPath);
        string pathTxt = _GetActivateTextpath(folderPath);
        try
        {
            Utilities.Paths.TryDeleteFile(pathBin);
            Utilities.Paths.TryDeleteFile(pathTxt);
        }
        catch (Exception ex)
        {
            Log.ErrorLimited("DeleteActivationDate() - failed: {0}, {1}, {2}", pathBin, pathTxt, ex);
        }
    }

    public static void EnsureActivationDateFile(ComponentGroup group, Manifest manifest)
    {
        // Writes ACTIVE.bin (coded value) and ACTIVE.txt (day text) into the group folder when the
        // known date differs from the manifest's. The lookup uses FolderPath as the preview path,
        // so the cache key is FolderPath with any trailing _PREVIEW/ removed. That key gets the
        // new date before the files are written.
        string pathBin = _GetActivateFilepath(group.FolderPath);
        string pathTxt = _GetActivateTextpath(group.FolderPath);
        try
        {
            // Receives the base path computed by GetActivationDate and is reused below as the
            // cache key.
            string _;
            if (GetActivationDate(group.FolderPath, out _).CodedValue != manifest.ActivationDate.CodedValue)
            {
                Utilities.Paths.EnsureDirectoryExists(group.FolderPath);
                s_PreviewActivationDates[_] = manifest.ActivationDate;
                System.IO.FileStream stream = new System.IO.FileStream(pathBin, System.IO.FileMode.Create);
                System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream);
                writer.Write(manifest.ActivationDate.CodedValue);
                writer.Close();
                stream.Dispose();
                #region WRITE TO TEXT FILE ******************************
                string dateText = manifest.ActivationDate.ToDayText();
                System.IO.StreamWriter writerTxt = new System.IO.StreamWriter(pathTxt);
                writerTxt.WriteLine(dateText);
                writerTxt.Close();
                writerTxt.Dispose();
                #endregion
            }
        }
        catch (Exception ex)
        {
            Log.ErrorLimited("Manifest.EnsureActivationDateFile() - failed: {0}, {1}", pathBin, ex);
        }
    }

    private static string _GetActivateFilepath(string folderPath)
    {
        // folderPath must end with a separator because the file name is appended directly.
        return folderPath + "ACTIVE.bin";
    }

    private static string _GetActivateTextpath(string folderPath)
    {
        return folderPath + "ACTIVE.txt";
    }

    public static bool DoesComponentNeedUpdate(IComponent c)
    {
        return NeedsUpdate(c.Status);
    }

    public static bool NeedsUpdate(ComponentStatus status)
    {
        // Any status ordered below Current counts as needing an update.
        return status < ComponentStatus.Current;
    }

    /// <summary>
    /// Things are grouped by Selectable/Not, which assumes caller is doing async process and they have to wait the issue on the grouping as well
    /// </summary>
	public IEnumerable<ComponentSet> GetOptionalDownloadSets(Coordinate centerLoc)
	{
		// Yields the group-level sets of Always groups first, then the per-state sets for every
		// mode. Both calls resolve to the overload that drops empty sets.
		foreach(ComponentSet set in GetDownloadSets(centerLoc, OptionMode.Always, true))
		{
			yield return set;
		}

        foreach (ComponentSet set in GetDownloadSets(centerLoc, null, false))
        {
            yield return set;
        }
	}

	/// <summary>
	/// Things are grouped by Selectable/Not, which assumes caller is doing async process and they have to wait the issue on the grouping as well
	/// </summary>
	public IEnumerable<ComponentSet> GetMetaDownloadSets(Coordinate centerLoc)
	{
        // Resolves to the params overload, so empty sets are not filtered out here.
        foreach (ComponentSet set in GetDownloadSets(centerLoc, true, OptionMode.MetaFiles))
        {
            yield return set;
        }

	}

    public IEnumerable<ComponentSet> GetMandatoryDownloadSets(Coordinate centerLoc)
    {
        // Only group-level sets of Mandatory groups are produced; the params overload does not
        // drop empty sets.
        foreach (ComponentSet set in GetDownloadSets(centerLoc, true, OptionMode.Mandatory))
        {
            yield return set;
        }
    }

    /// <summary>
    /// When `mode` is null, then all modes will be included!
    /// When `isRegional` is true, then only Regional components will be included.
    /// When `isRegional` is false, then only Non-Regional components will be included.
    /// When `isRegional` is null, then all Regional and Non-Regional components will be included.
    /// </summary>
    public IEnumerable<ComponentSet> GetDownloadSets(Coordinate centerLoc, OptionMode? mode, bool? isRegional)
    {
        // Drops sets whose Count is zero. A state set's count is fixed when it is constructed.
        foreach (ComponentSet set in _GetDownloadSets(centerLoc, mode, isRegional))
        {
            if (set.Count > 0)
            {
                yield return set;
            }
        }
    }

    /// <summary>
    /// When `isRegional` is true, then only Regional components will be included.
    /// When `isRegional` is false, then only Non-Regional components will be included.
    /// When `isRegional` is null, then all Regional and Non-Regional components will be included.
    /// </summary>
    public IEnumerable<ComponentSet> GetDownloadSets(Coordinate centerLoc, bool? isRegional, params OptionMode[] modes)
    {
        // Concatenates the sets for each mode in the order given, so repeating a mode repeats its
        // sets.
        foreach (OptionMode mode in modes)
        {
            foreach (ComponentSet set in _GetDownloadSets(centerLoc, mode, isRegional))
            {
                yield return set;
            }
        }
    }

    /// <summary>
    /// When `mode` is null, then all modes will be included!
    /// When `isRegional` is true, then only Regional components will be included.
    /// When `isRegional` is false, then only Non-Regional components will be included.
    /// When `isRegional` is null, then all Regional and Non-Regional components will be included.
    /// </summary>
	private IEnumerable<ComponentSet> _GetDownloadSets(Coordinate centerLoc, OptionMode? mode, bool? isRegional)
	{
        // A true or null isRegional yields one GlobalSet per eligible group without state
        // associations. A false or null isRegional yields the per-state sets below.
        if (!isRegional.HasValue || isRegional.Value)
        {
            foreach (ComponentGroup group in ComponentGroups)
            {
                // Skips groups of another mode and groups split by state, which StateSet covers.
                // The _meta group is skipped unless this is a meta-only manifest.
                if (mode != null && group.OptionMode != mode.Value) continue;
                if (group.HasStateAssociations) continue;
                if (group.ID == "_meta" && !IncludeMetaOnly) continue;

                // Filter out components that have no updates, to avoid zero count types in download UI
                if (!group.AreUpdatesAvailable && !group.IsAlwaysDownloaded) continue;
                GlobalSet globalSet;
                globalSet = new GlobalSet(group);
                yield return globalSet;
            }
        }
        if (!isRegional.HasValue || !isRegional.Value)
        {
            // Without state definitions, no state sets are produced at all.
            if (StateManifest != null)
            {
                // States are ordered nearest first from centerLoc. The sort runs on a copy, so
                // StateManifest's own list keeps its order; unselected states and states with no
                // map data are skipped.
                StateSorter stateSorter = new StateSorter(new Coordinate.CoarseCoordinate(centerLoc));
                List<StateDef> stateDefs = new List<StateDef>(StateManifest.StateDefs);
                stateDefs.Sort(stateSorter);
                foreach (StateDef stateDef in stateDefs)
                {
                    if (!stateDef.IsSelected) continue;
                    if (stateDef.DataState == MapDataStates.None) continue;
                    StateSet stateSet = new StateSet(stateDef.Code, this, mode);
                    yield return stateSet;
                }
            }
        }
    }

    /// <summary>
    /// Orders states by squared distance in minutes from the center, with states lacking a center
    /// placed last. Example: center (0,0), x at (3,4) and y at (6,0) give 25 and 36, so x sorts
    /// first. No square root is taken because only the order matters.
    /// </summary>
    private class StateSorter : IComparer<StateDef>
    {
        private Coordinate.CoarseCoordinate _center;
        private int _centerLgMin;
        private int _centerLtMin;

        public StateSorter(Coordinate.CoarseCoordinate center)
        {
            _center = center;
            _centerLgMin = center.LgMinutes;
            _centerLtMin = center.LtMinutes;
        }

        public int Compare(StateDef x, StateDef y)
        {
            Coordinate.CoarseCoordinate xc = x.GeoCenter;
            Coordinate.CoarseCoordinate yc = y.GeoCenter;
            if (yc.IsNull || xc.IsNull)
            {
                if (xc.IsNull && yc.IsNull) return 0;
                else if (!xc.IsNull) return -1;
                else return 1;
            }
            int dxLg = xc.LgMinutes - _centerLgMin;
            int dxLt = xc.LtMinutes - _centerLtMin;
            int distSquaredMins = dxLg * dxLg + dxLt * dxLt;
            int dyLg = yc.LgMinutes - _centerLgMin;
            int dyLt = yc.LtMinutes - _centerLtMin;
            int distSquaredMnys = dyLg * dyLg + dyLt * dyLt;
            return distSquaredMins.CompareTo(distSquaredMnys);
        }
    }

    /// <summary>
    /// Download category for one state. It covers every component that can be downloaded now from
    /// each selected, state-associated group whose memberships include the state's index,
    /// optionally limited to one mode.
    /// </summary>
    private class StateSet : ComponentSet
    {
        public readonly Manifest Manifest;
        public readonly StateCode State;
        public readonly byte StateIndex;
        public readonly OptionMode? Mode;

        public StateSet(StateCode state, Manifest manifest, OptionMode? mode)
            : base(state.Name, null)
        {
            Manifest = manifest;
            State = state;
            StateIndex = (byte)state.Index;
            Mode = mode;
            int count = 0;
            long size = 0;
            // Count and Size are computed once here by a full pass over GetEntries, so they
            // reflect the selections at construction time.
            foreach (ComponentEntry entry in GetEntries())
            {
                count++;
                size += entry.Component.Size;
            }
            Size = size;
            Count = count;
        }

        /// <summary>
        /// One ComponentEntry instance is reused and changed between yields, so a consumer must
        /// copy what it needs before moving on. index counts every component in the folder, skipped
        /// ones included, so ComponentIndex stays the position Folder.SetComponent expects.
        /// </summary>
        public override IEnumerable<ComponentEntry> GetEntries()
        {
            ComponentEntry entry = new ComponentEntry();
            foreach (ComponentGroup group in Manifest.ComponentGroups)
            {
                if (Mode.HasValue && group.OptionMode != Mode.Value) continue;
                if (!group.IsSelected || !group.HasStateAssociations) continue;
                foreach (IComponentFolder folder in group.AllFolders())
                {
                    entry.Folder = folder;
                    int index = 0;
                    foreach (IComponent component in folder.GetComponents())
                    {
                        if (group.IsCurrentDownloadPossible(component))
                        {
                            StateCodes stateMemberships = folder.GetStateMemberships(component);
                            if (!stateMemberships.IsNull && stateMemberships.Contains(StateIndex))
                            {
                                entry.ComponentIndex = index;
                                entry.Component = component;
                                yield return entry;
                            }
                        }
                        index++;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Download category for a whole group. Count and Size come from the group itself, while
    /// GetEntries yields nothing unless the group is selected, and then only components it can
    /// download now.
    /// </summary>
    private class GlobalSet : ComponentSet
    {
        public readonly ComponentGroup Group;

        public GlobalSet(ComponentGroup group)
            : base(group.DisplayName, group)
        {
            Group = group;
            Count = Group.ComponentCount;
            Size = Group.Size;
        }

        public override IEnumerable<ComponentEntry> GetEntries()
        {
            if (!Group.IsSelected) yield break;
            // Reuses one entry and counts skipped components in index, as StateSet.GetEntries
            // does.
            ComponentEntry entry = new ComponentEntry();
            foreach (IComponentFolder folder in Group.AllFolders())
            {
                entry.Folder = folder;
                int index = 0;
                foreach (IComponent component in folder.GetComponents())
                {
                    if (Group.IsCurrentDownloadPossible(component))
                    {
                        entry.ComponentIndex = index;
                        entry.Component = component;
                        yield return entry;
                    }
                    index++;
                }
            }
        }
    }

    /// <summary>
    /// Common shape of a download category: a display name, an optional group (null for state
    /// sets), totals set by the subclass and the entries to download.
    /// </summary>
    public abstract class ComponentSet
    {
        public readonly string DisplayName;
        public readonly ComponentGroup GlobalGroup;

        public abstract IEnumerable<ComponentEntry> GetEntries();

        public int Count { get; protected set; }
        public long Size { get; protected set; }

        public ComponentSet(string category, ComponentGroup globalGroup)
        {
            DisplayName = category;
            GlobalGroup = globalGroup;
        }

        public override string ToString()
        {
            return "CompSet[" + DisplayName + " = " + Count + ", " + Size + "]";
        }
    }

    /// <summary>
    /// Identifies one component by its folder and its position in that folder's component list.
    /// </summary>
    public class ComponentEntry
    {
        public IComponent Component;
        public int ComponentIndex;
        public IComponentFolder Folder;

        public ComponentGroup Group
        {
            get { return Folder.Group; }
        }

        public void UpdateComponent()
        {
            // Writes Component back into the folder at ComponentIndex only when it reports
            // IsStruct; otherwise the folder is not touched.
            if (Component.IsStruct)
            {
                Folder.SetComponent(ComponentIndex, Component);
            }
        }

        public override string ToString()
        {
            return "CompEntry[" + Component?.ToString() + " : " + Folder?.ToString() + "]";
        }
    }

	private static char GetStatusCode(ComponentStatus status)
	{
		// Gives '.' for Current, 'X' for any status ordered below it and '^' for anything else.
		if(status == ComponentStatus.Current)
		{
			return '.';
		}
        if(status < ComponentStatus.Current)
		{
			return 'X';
		}
		return '^';
	}
	
	public static void SaveToTextForSingleFileComponent(System.IO.StreamWriter writer, IComponent c, ComponentFile file, IComponentFolder folder)
	{
		// Writes the release-state char, the status char, a space and the name. For separately
		// versioned groups it then adds "|" with remote and local CRC as 8 hex digits joined by
		// '/', then "|size/localSize|fileCRC". Example without CRC info: release state 0, current
		// status, name N, sizes 500 and 480 give "=. N|500/480|" followed by the file CRC.
		char releaseState = ReleaseStateCodes[(int)c.ReleaseState];
		char component = GetStatusCode(c.Status);
		string crcInfo;
		if(folder.Group.AreComponentsVersionedSeparately)
		{
			crcInfo = "|" + c.CRC.Value.ToString("X8") + "/" + folder.GetCrcLocal(c).Value.ToString("X8");
		}
		else
		{
			crcInfo = "";
		}
		string s = string.Format("{0}{1} {2}{3}|{4}/{5}|{6}", releaseState, component, c.Name, crcInfo, c.Size, c.SizeLocal, file.CRC);
		writer.WriteLine(s);
	}

    /// <summary>
    /// Group folders scanned by CopyPreviewToCurrentIfTime. Duplicates are not prevented, and each
    /// path should end with '/' since GetPreviewPath appends directly.
    /// </summary>
    public static List<string> GroupPathRegistry = new List<string>();

    public static void RegisterGroupPaths(params string[] groupPaths)
    {
        foreach (string groupPath in groupPaths)
        {
            GroupPathRegistry.Add(groupPath);
        }
    }

    /// <summary>
    /// Appended directly to a group path, hence the trailing slash.
    /// </summary>
    readonly static public string PreviewFolderName = "_PREVIEW/";
    /// <summary>
    /// Re-entry flag for CopyPreviewToCurrentIfTime; a call made while it is set returns at once.
    /// </summary>
    internal static bool IsMovingPreviewFiles = false;
    static string s_HasMovedPreviewFilesPath = Constants.UserDir + "PreviewMoved.txt";
    /// <summary>
    /// Persisted as the existence of a marker file, so it survives restarts. Setting the current
    /// value does nothing, true creates the file and false deletes it.
    /// </summary>
    public static bool WerePreviewFilesMoved
    {
        get
        {
            return Utilities.Paths.FileExists(s_HasMovedPreviewFilesPath);
        }
        set
        {
            if (value == WerePreviewFilesMoved) return;
            try
            {
                if (value)
                {
                    System.IO.StreamWriter writer = new System.IO.StreamWriter(s_HasMovedPreviewFilesPath);
                    writer.Write("Preview Files Moved");
                    writer.Close();
                    writer.Dispose();
                }
                else
                {
                    if(!Utilities.Paths.TryDeleteFile(s_HasMovedPreviewFilesPath))
                    {
                        Log.Warn("WerePreviewFilesMoved.Set() - Failed to remove file: {0}", s_HasMovedPreviewFilesPath);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("WerePreviewFilesMoved.Set() - failed: {0}, {1}", value, ex);
            }
        }
    }

    /// <summary>
    /// File names moved during the latest CopyPreviewToCurrentIfTime run; cleared when a run
    /// starts.
    /// </summary>
    public static Dictionary<string, bool> PreviewFilesMoved = new Dictionary<string, bool>();
    /// <summary>
    /// For each registered group whose preview activation time has passed, moves the preview files
    /// into the group folder, sets the moved flag and drops the cached date. If the flag is set
    /// afterwards, even from an earlier run, the thread polls every 100 ms until DataURL resolves,
    /// then prepares the updater. Errors end the loop, are logged and still release the re-entry
    /// flag.
    /// </summary>
    public static void CopyPreviewToCurrentIfTime(DateTime dateTime)
    {
        if (IsMovingPreviewFiles) return;
        IsMovingPreviewFiles = true;
        PreviewFilesMoved.Clear();
        Log.Info("Checking if time to copy Preview files to Current...");
        try
        {
            foreach (string groupPath in GroupPathRegistry)
            {
                if (IsTimeToCopyPreviewToCurrent(groupPath, dateTime))
                {
                    WerePreviewFilesMoved = true;
                    Log.Info("Time to Copy Preview Data to Current: {0}", groupPath);
                    CopyPreviewToCurrent(groupPath);
                    if (s_PreviewActivationDates.ContainsKey(groupPath))
                    {
                        s_PreviewActivationDates.Remove(groupPath);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("CopyPreviewToCurrentIfTime() - exception: {0}", ex);
        }
        finally
        {
            IsMovingPreviewFiles = false;
        }
        if (WerePreviewFilesMoved)
        {
            Log.Info("Thread waiting for Copy to Current to complete...");
            while (Manifest.DataURL == null)
            {
                Utilities.ThreadSleep(100);
            }
            UpdateManager.Instance.Updater.PrepareForUpdate(null);
        }
    }


    public static bool IsTimeToCopyPreviewToCurrent(string groupPath, DateTime dateTime)
    {
        // True only when a preview activation date exists and is strictly earlier than dateTime.
        CoarseDate previewVersionAndActivationDate = GetGroupPreviewVersionData(groupPath);
        if (previewVersionAndActivationDate.IsNull) return false;
        DateTime previewActivationDate = previewVersionAndActivationDate.ToDateTime();

        if (previewActivationDate < dateTime)
        {
            return true;
        }
        return false;
    }

    public static void SetPreviewVersionData(string groupPath, String5 ver, CoarseDate activationDate, CoarseDate expirationDate)
    {
        // Writes _version.bin and _version.txt into the group's _PREVIEW/ folder, creating it if
        // needed. The activation check reads ACTIVE.bin rather than these files.
        VersionData versionData = new VersionData() { DataVersion = ver, ActivationDate = activationDate, ExpirationDate = expirationDate };
        string previewPath = GetPreviewPath(groupPath);
        versionData.SerializeToPath(previewPath);
        versionData.SerializeToText(previewPath);
    }

    public static CoarseDate GetGroupPreviewVersionData(string groupPath)
    {
        // Reads ACTIVE.bin from the group's preview folder and caches the date under the group
        // path itself.
        string previewPath = GetPreviewPath(groupPath);
        return GetActivationDate(groupPath, previewPath);
    }

    public static int CopyPreviewToCurrent(string groupPath)
    {
        string previewPath = GetPreviewPath(groupPath);
        // Returns the number of files moved across the whole preview tree.
        int result = _CopyPreviewFolderToCurrent(groupPath, previewPath, "");
        Log.Info("CopyPreviewToCurrent() - done: #{0}, {1}", result, previewPath);
        return result;
    }

    private static int _CopyPreviewFolderToCurrent(string groupPath, string previewPath, string folder)
    {
        // Works depth-first: subfolders come before this folder's files, so each emptied subfolder
        // is deleted before its parent. Files named ACTIVE.* or _versions.* are not moved and are
        // removed with the folder. Example: preview X/_PREVIEW/ holding sub/a.bin moves it to
        // X/sub/a.bin.
        int result = 0;
        try
        {
            string previewFolderPath = previewPath + folder;
            // Refuses any path outside Constants.BaseDataDir, so this recursive delete only acts
            // inside the data directory.
            if (!previewFolderPath.StartsWith(Constants.BaseDataDir))
            { 
                Log.Error("_CopyPreviewFolderToCurrent() - denied, as folder looks invalid: {0}", previewFolderPath);
                return 0;
            }
            System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(previewFolderPath);
            if (!dir.Exists) return 0;

            // Recurse into folders first
            foreach (System.IO.DirectoryInfo subFolder in Utilities.EnumerateDirectories(dir))
            {
                string folderName = folder + subFolder.Name + "/";
                result += _CopyPreviewFolderToCurrent(groupPath, previewPath, folderName);
            }

            Log.Info("CopyPreviewFolderToCurrent: {0}, {1}", groupPath, folder);
            foreach (System.IO.FileInfo file in Utilities.EnumerateFiles(dir))
            {
                if (!file.Name.StartsWith("ACTIVE.") && !file.Name.StartsWith("_versions."))
                {
                    Log.Info("  -- Moving Preview File: {0}", file.Name);
                    string previewFilepath = folder + file.Name;
                    _MovePreviewFileToCurrent(groupPath, previewPath, previewFilepath);
                    PreviewFilesMoved[file.Name] = true;
                    result++;
                }
            }
            // Delete the preview folder
            try
            {
                Utilities.Paths.TryDeleteDirectoryContents(previewFolderPath);
                // A non-recursive delete, which succeeds only once the contents above are gone. A
                // failure is logged, and the count is still returned.
                System.IO.Directory.Delete(previewFolderPath, false);
            }
            catch (Exception ex)
            {
                Log.Error("Couldn't delete PREVIEW folder: {0}, {1}", previewFolderPath, ex.Message);
            }
        }
        catch (Exception ex)
        {
            Log.Error("_CopyPreviewFolderToCurrent() - failed: {0}, {1}, {2}", groupPath, folder, ex);
        }
        return result;
    }

    static void _MovePreviewFileToCurrent(string groupPath, string previewPath, string previewFilepath)
    {
        try
        {
            // Replaces the current file with the preview file. An enabled resource is disabled for
            // the swap and re-enabled after; one that was not enabled is left alone.
            string previewPathFull = previewPath + previewFilepath;
            string currentPathFull = groupPath + previewFilepath;
            FileResource resource = FileResource.GetFileResource(currentPathFull);
            // Disable if open; but do not enable if not open, since this should close when we're done
            if (resource != null)
            {
                if (resource.IsEnabled)
                {
                    resource.DisableUsage();
                }
                else
                {
                    resource = null;
                }
            }

            if (File.Exists(currentPathFull)) {
                File.Delete(currentPathFull);
            }
            File.Move(previewPathFull, currentPathFull);

            if (resource != null)
            {
                resource.EnableUsage();
            }
        }
        catch (Exception ex)
        {
            Log.Error("_MovePreviewFileToCurrent() - failed: {0}, {1}, {2}, {3}", groupPath, previewPath, previewFilepath, ex);
        }
    }

    /// <summary>
    /// groupPath should be like Constants.ResourceDir + "something/"
    /// </summary>
    public static string GetPreviewPath(string groupPath)
    { 
        // groupPath must end with '/' for the result to be a proper subfolder path.
        return groupPath + PreviewFolderName;
    }
    #endregion

	/// <summary>
	/// Version plus activation and expiration dates. Stored as _version.bin (String5, then two
	/// UInt32 coded dates) and as _version.txt (Ver:, Act:, Exp: lines).
	/// </summary>
	public struct VersionData
    {
	    public static bool IsCompilingForDeployment = false;
		public static VersionData Null = new VersionData();
		
		public String5 DataVersion;
		public CoarseDate ActivationDate;
		public CoarseDate ExpirationDate;

        private const int PrefixLength = 4;	// "Ver:", "Exp:", "Act:", etc take 4 chars

        /// <summary>
        /// IsNull and IsValid look only at whether DataVersion is empty, not at the dates.
        /// </summary>
        public bool IsNull { get { return DataVersion.IsEmpty; } }
        public bool IsValid { get { return !DataVersion.IsEmpty; } }

		public override string ToString()
		{
			if(IsNull) return "Version[<NULL>]";
            return "Version[" + (string)DataVersion + ", " + ActivationDate.ToDayText() + " -> " + ExpirationDate.ToDayText() + "]";
		}

		public static VersionData FromDatHeader(CondoFile.SearchableIndex2.DatHeader datHdr)
		{
			return new VersionData()
			{
				DataVersion = datHdr.DataVersion,
				ActivationDate = datHdr.StartDate,
				ExpirationDate = datHdr.ExpirationDate
			};
		}

		public void Serialize(System.IO.BinaryWriter writer)
		{
			// Field order must match Deserialize.
			DataVersion.Serialize(writer);
			writer.Write(ActivationDate.CodedValue);
			writer.Write(ExpirationDate.CodedValue);
		}

		public static VersionData Deserialize(System.IO.BinaryReader reader)
		{
			VersionData result = new VersionData();
			result.DataVersion.Deserialize(reader);
			result.ActivationDate.CodedValue = reader.ReadUInt32();
			result.ExpirationDate.CodedValue = reader.ReadUInt32();
			return result;
		}

        private static string _BinName { get { return "_version.bin"; } }
        private static string _TxtName { get { return "_version.txt"; } }

        public void SerializeToPath(string folder)
        {
            // Creates the folder if needed and overwrites the file; errors are logged, not thrown.
            Utilities.Paths.EnsureDirectoryExists(folder);
            string path = Utilities.Paths.PathCombine(folder, _BinName);
            System.IO.FileStream stream = null;
            try
            {
                stream = new System.IO.FileStream(path, System.IO.FileMode.Create);
                System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream);
                Serialize(writer);
            }
            catch (Exception ex)
            {
                Log.Error("VersionData.SerializeToPath() - failed: {0}, {1}", path, ex);
            }
            finally
            {
                if(stream != null)
                    stream.Close();
            }
        }

        /// <summary>
        /// Returns Null if not previews data exists
        /// </summary>
        public static VersionData DeserializeFromPath(string folder)
        {
            return DeserializeFromPath(folder, _BinName);
        }

        public static VersionData DeserializeFromPath(string folder, string binFilename)
        {
            // Returns VersionData.Null when the folder or file is missing or reading fails.
            VersionData result = VersionData.Null;
            if (System.IO.Directory.Exists(folder))
            {
                string path = Utilities.Paths.PathCombine(folder, binFilename);
                System.IO.FileStream stream = null;
                try
                {
                    if (System.IO.File.Exists(path))
                    {
                        stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                        result = Deserialize(new System.IO.BinaryReader(stream));
                    }
                }
                catch (Exception ex)
                {
                    result = VersionData.Null;
                    Log.Error("VersionData.DeserializeFromPath() - failed: {0}, {1}", path, ex);
                }
                finally
                {
                    if (stream != null)
                        stream.Close();
                }
            }
            return result;
        }

		public string ToDisplayText()
		{
			if(IsNull) return "<NULL>";
            return DataVersion.Value + ":" + ActivationDate.ToDayText() + "->" + ExpirationDate.ToDayText();
		}
		
        public VersionData SerializeToText(string folder)
        {
            // Returns this unchanged so calls can be chained; write errors are only logged.
            Utilities.Paths.EnsureDirectoryExists(folder);
            string path = Utilities.Paths.PathCombine(folder, _TxtName);
            System.IO.StreamWriter stream = null;
            try
            {
                stream = new System.IO.StreamWriter(path);
                stream.WriteLine("Ver:" + DataVersion.Value);
                stream.WriteLine("Act:" + ActivationDate.ToDayText());
                stream.WriteLine("Exp:" + ExpirationDate.ToDayText());
            }
            catch (Exception ex)
            {
                Log.Error("VersionData.SerializeToText() - failed: {0}, {1}", path, ex);
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
            return this;
        }

        public static VersionData DeserializeFromText(string folder)
        {
            // Reads three lines and drops the 4-character prefix from each. A missing file returns
            // a default-constructed value, and a short or malformed file returns VersionData.Null.
            string path = Utilities.Paths.PathCombine(folder, _TxtName);
            System.IO.StreamReader stream = null;
            VersionData result;
            result = new VersionData();
            try
            {
                if (System.IO.File.Exists(path))
                {
                    stream = new System.IO.StreamReader(path);
                    result.DataVersion = new String5(stream.ReadLine().Substring(PrefixLength));
                    result.ActivationDate = CoarseDate.FromText(stream.ReadLine().Substring(PrefixLength));
                    result.ExpirationDate = CoarseDate.FromText(stream.ReadLine().Substring(PrefixLength));
                }
            }
            catch (Exception ex)
            {
                result = VersionData.Null;
                Log.Error("VersionData.DeserializeFromText() - failed: {0}, {1}", path, ex);
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
            return result;
        }
    }

    /// <summary>
    /// Keeps, for one folder, (name hash, CRC) entries for files matching the prefix and extension,
    /// sorted by hash value so GetEntry can binary-search them. The list is stored as _versions.bin
    /// in that folder. Build scans from scratch, LoadFromFile restores a saved list, and Update
    /// rescans and saves only on change.
    /// </summary>
    public class VersionsIndex
	{
        /// <summary>
        /// LoadFromFile rejects a file whose first Int32 differs from this value.
        /// </summary>
        public const int CurrentFormatVersion = 1001;

        public string FolderPath;
        public string Prefix;
        public int PrefixLength;
        public string FilePattern;
        public string[] OtherFilePatterns;
		/// <summary>
		/// Must stay sorted by NameHash.Value for GetEntry; every method here that adds entries
		/// sorts afterwards.
		/// </summary>
		public List<FileEntry> Entries;
		/// <summary>
		/// Set when entries change in memory and cleared by Save.
		/// </summary>
		public bool IsDirty;
        public bool UsesNameCodes;
        public bool HasMultipleFiles;	// multiple file types mapped to the same prefixname.  E.g. ARPT_RWY_uniqid.prj + ARPT_RWY_uniqid.dat + ARPT_RWY_uniqid.shx have to be checked for ARPT_RWY_uniqid
        public bool TrimFileExtension;

        public override string ToString()
        {
            return "Versions<" + FolderPath + FilePattern + ">[" + Entries.Count + "]";
        }

        /// <summary>
        /// Use  *  for fileExt for all files (excluding folders!)
        /// </summary>
        private VersionsIndex(string folder, string prefix, string fileExt, bool useNameCodes, string[] otherFileExts)
        {
            // fileExt "*" matches any extension: prefix "ABC_" gives pattern "ABC_*.*", while
            // ".dat" gives "ABC_*.dat".
            if (fileExt == "*")
            {
                this.TrimFileExtension = false;
                fileExt = ".*";
            }
            else
            {
                this.TrimFileExtension = true;
            }
            this.FolderPath = folder;
            this.Prefix = prefix;
            this.UsesNameCodes = useNameCodes;
            this.PrefixLength = prefix.Length;
            this.FilePattern = prefix + "*" + fileExt;
            // Sibling extensions are kept only when there is at least one.
            this.HasMultipleFiles = otherFileExts != null && otherFileExts.Length > 0;
            if (HasMultipleFiles)
            {
                this.OtherFilePatterns = otherFileExts;
            }
        }

		public FileEntry GetEntry(string filename)
		{
            // Hashes the name the same way entries are built, so with name codes the prefix and
            // extension are removed first.
            NameHash nameHash = _GetNameHash(filename);
			int index;
			return GetEntry(nameHash, out index);
		}

        

        public FileEntry GetEntry(String5 airportCode)
		{
		    int index;
            // Builds the hash straight from the code's encoded value, matching entries made with
            // UsesNameCodes.
            return GetEntry(new NameHash(airportCode.EncodedValue), out index);
		}

        public FileEntry GetEntry(NameHash nameHash)
        {
            int index;
            return GetEntry(nameHash, out index);
        }

        /// <summary>
        /// If not found, the index following-on is provided, in a certain case
        /// </summary>
        public FileEntry GetEntry(NameHash nameHash, out int index)
		{
			// Binary search over Entries by unsigned hash value. index is -1 for an empty list and
			// the match's position on a hit. On a miss it is left where the search stopped, which
			// is not always the insertion point: with hashes [10,20,30], 25 and 35 both end at 2,
			// and 5 ends at 0.
			int entryCount = Entries.Count;
			if(entryCount == 0)
			{
				index = -1;
				return FileEntry.Null;
			}
			index = entryCount >> 1;
			int low = 0;
			int high = entryCount - 1;
			int calcIndex;
			uint nameHashVal = nameHash.Value;
			do
			{
			    FileEntry entry = Entries[index];
			    uint refHash = entry.NameHash.Value;
			    // Checked before the range test, so a one-element range can still match.
			    if (nameHashVal == refHash) return entry;
			    if (low >= high) return FileEntry.Null;
			    if (nameHashVal > refHash)
			    {
			        calcIndex = (index + high) >> 1;
			        low = index + 1;
			        // When the midpoint rounds back onto index, the search steps one place instead
			        // so it keeps moving.
			        if (calcIndex == index)
			        {
			            index++;
			            if (index > high && low <= high)
			            {
			                return FileEntry.Null;
			            }
			        }
			        else
			        {
			            index = calcIndex;
			        }
			    }
			    else
			    {
			        calcIndex = (index + low) >> 1;
			        high = index - 1;
			        if (calcIndex == index)
			        {
			            index--;
			            if (index < low && low <= high)
			            {
			                return FileEntry.Null;
			            }
			        }
			        else
			        {
			            index = calcIndex;
			        }
			    }
			} while (low <= high);
			return FileEntry.Null;
		}

        public void UpdateEntry(NameHash nameHash, iCRC crc)
        {
            try
            {
                int index;
                FileEntry entry = GetEntry(nameHash, out index);
                FileEntry kmlEntry = new FileEntry()
                {
                    NameHash = nameHash,
                    CRC = crc
                };
                if (entry.IsNull)
                {
                    IsDirty = true;
                    Entries.Add(kmlEntry);
                    // Appending breaks the order, so the list is re-sorted.
                    Entries.Sort();
                }
                else if(entry.CRC != crc)
                {
                    IsDirty = true;
                    Entries[index] = kmlEntry;
                }
            }
            catch (Exception ex)
            {
                Log.ErrorLimited("VersionsIndex.UpdateEntry() - failed: {0}, {1}", nameHash.Name, ex);
            }
        }

        public void AddNewEntry(NameHash nameHash, iCRC crc)
        {
            try
            {
                IsDirty = true;
                int index;
                FileEntry entry = GetEntry(nameHash, out index);
                if (entry.IsNull)
                {
                    entry = new FileEntry()
                    {
                        NameHash = nameHash,
                        CRC = crc
                    };
                    Entries.Insert(index < 0 ? 0 : index, entry);
                    Entries.Sort();
                }
            }
            catch (Exception ex)
            {
                Log.ErrorLimited("VersionsIndex.AddNewEntry() - failed: {0}, {1}", nameHash.Name, ex);
            }
        }

        public void Update()
        {
            try
            {
                if (_Update())
                {
                    Save();
                }
            }
            catch (Exception ex)
            {
                Log.Error("VersionsIndex.Update() - failed: {0}, {1}", this, ex);
            }
        }

        private bool _Update()
        {
            // The first pass adds entries for files not yet indexed, computing their CRC and
            // merging in sibling files when HasMultipleFiles. New entries are appended only after
            // the scan, so the list being searched stays sorted meanwhile. CRCs of files already
            // indexed are not recomputed.
            System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(FolderPath);
            bool isUpdated = false;
            int fileCount = 0;
            List<FileEntry> toBeAdded = null;
            foreach (System.IO.FileInfo file in Utilities.EnumerateFiles(dir, FilePattern))
            {
                // Skips the index's own files, which a "*" pattern would match.
                if (file.Name.StartsWith("_versions.")) continue;
                fileCount++;
                NameHash nameHash = _GetNameHash(file.Name);
                int index;
                FileEntry entry = GetEntry(nameHash, out index);
                if (entry.IsNull)
                {
                    isUpdated = true;
                    if (toBeAdded == null)
                    {
                        toBeAdded = new List<FileEntry>();
                    }
                    entry.NameHash = nameHash;
                    iCRC crc = _GetFileCRC(file);
                    if (HasMultipleFiles)
                    {
                        _GetMultiFileCRC(ref crc, file);
                    }
                    entry.CRC = crc;
                    toBeAdded.Add(entry);
                }
            }
            if (toBeAdded != null)
            {
                foreach (FileEntry entry in toBeAdded)
                {
                    Entries.Add(entry);
                }
                Entries.Sort();
            }
            // When the entry count differs from the file count, entries are marked by matching
            // files and the unmarked ones are removed.
            if (Entries.Count != fileCount)
            {
                isUpdated = true;
                bool[] found = new bool[Entries.Count];
                foreach (System.IO.FileInfo file in Utilities.EnumerateFiles(dir, FilePattern))
                {
                    if (file.Name.StartsWith("_versions.")) continue;
                    NameHash nameHash = _GetNameHash(file.Name);
                    int index;
                    GetEntry(nameHash, out index);
                    if (index >= 0)
                    {
                        found[index] = true;
                    }
                }
                // Removing from the end keeps the indices of entries still to be checked valid.
                for (int i = found.Length - 1; i >= 0; i--)
                {
                    if (!found[i])
                    {
                        Entries.RemoveAt(i);
                    }
                }
                Entries.Sort();
            }
            return isUpdated;
        }

        public static VersionsIndex Build(string folder, string prefix, string fileExt, bool useNameCodes, string[] otherFileExts, ref int progressCounter)
        {
            // Returns null when the folder does not exist; otherwise the new index is saved right
            // away. progressCounter grows by one for each file seen, including files that fail.
            VersionsIndex index = new VersionsIndex(folder, prefix, fileExt, useNameCodes, otherFileExts);
            index = index._Build(ref progressCounter);
            if (index != null)
            {
                index.Save();
            }
            return index;
        }

    private NameHash _GetNameHash(string filename)
        {
            // With name codes, the part between the prefix and the last '.' becomes a String5
            // code: prefix "ABC_" and "ABC_X1.dat" give "X1". Without name codes, the whole file
            // name is hashed, prefix and extension included.
            if (UsesNameCodes)
            {
                int pos = filename.LastIndexOf('.');
                string isolatedFilename = pos < 0 ? filename.Substring(PrefixLength) : filename.Substring(PrefixLength, pos - PrefixLength);
                return new NameHash(new String5(isolatedFilename).EncodedValue);
            }
            else
            {
                return new NameHash(filename);
            }
        }

        private VersionsIndex _Build(ref int progressCounter)
        {
            // A file that throws is logged and left out; the list is trimmed and sorted once at
            // the end.
            DirectoryInfo dir = new DirectoryInfo(FolderPath);
            if (!dir.Exists)
                return null;
            Entries = new List<FileEntry>();
            foreach (FileInfo file in Utilities.EnumerateFiles(dir, FilePattern))
            {
                progressCounter++;
                try
                {
                    NameHash nameHash = _GetNameHash(file.Name);
                    FileEntry entry = _CreateFileEntry(file, nameHash);
                    if (HasMultipleFiles)
                    {
                        _GetMultiFileCRC(ref entry.CRC, file);
                    }
                    Entries.Add(entry);
                }
                catch (Exception ex)
                {
                    Log.ErrorLimited("VersionsIndex.Build() - failed: {0}, {1}", file, ex.Message);
                }
            }
            Entries.TrimExcess();
            Entries.Sort();
            return this;
        }

        private void _GetMultiFileCRC(ref iCRC crc, System.IO.FileInfo file)
        {
            // For "dir/A.dat" with other patterns ".prj" and ".shx", the CRCs of dir/A.prj and
            // dir/A.shx are merged into crc. If any sibling is missing, crc becomes Null, and
            // LoadFromFile later drops entries with a Null CRC.
            int pos = file.FullName.LastIndexOf('.');
            string prefixFullPath = file.FullName.Substring(0, pos);
            foreach (string otherPattern in OtherFilePatterns)
            {
                string extendedPath = prefixFullPath + otherPattern;
                FileInfo extendedInfo = new System.IO.FileInfo(extendedPath);
                iCRC otherCrc = _GetFileCRC(extendedInfo);
                if (otherCrc.IsNull)
                {
                    Log.WarnLimited("Manifest.VersionsIndex._Update() - file not found: {0}", extendedPath);
                    crc = iCRC.Null;
                    return;
                }
                crc.Merge(otherCrc);
            }
            return;
        }

        private iCRC _GetFileCRC(FileInfo file)
        {
            // Returns Null for a missing file. If an enabled FileResource has the file open, its
            // use is paused while the CRC is computed and resumed afterwards.
            if (!file.Exists) return iCRC.Null;

            // Figure out if this file is in use and if so, prevent anything from using it
            FileResource resource = FileResource.GetFileResource(Utilities.Paths.GetAbsoluteFilePath(file.FullName));
            // Disable if open; but do not enable if not open, since this should close when we're done
            if (resource != null)
            {
                if (resource.IsEnabled)
                {
                    resource.DisableUsage();
                }
                else
                {
                    resource = null;
                }
            }

            // Figure out the file CRC functionally in a blocking manner
            iCRC result = iCRC.GetFileCRC(file.FullName);
            
            if (resource != null)
            {
                resource.EnableUsage();
            }
            return result;
        }

        private FileEntry _CreateFileEntry(FileInfo file, NameHash nameHash)
        {
            iCRC entryCrc = _GetFileCRC(file);
            FileEntry result = new FileEntry()
            {
                NameHash = nameHash,
                CRC = entryCrc
            };
            return result;
        }

        public static VersionsIndex LoadFromFile(string folder, string prefix, string fileExt, bool useNameCodes, string[] otherFileExts)
        {
            // Returns null when _versions.bin is missing, has another format version or cannot be
            // read. The constructor arguments are not stored in the file, so they must match those
            // used by Build. Entries with a Null CRC are dropped.
            string path = GetBinPath(folder);
            if (!System.IO.File.Exists(path))
            {
                // Now handled as a non-fatal condition (handled on the calling side)
                return null;
            }
            System.IO.FileStream file = null;
            try
            {
                file = new System.IO.FileStream(path, System.IO.FileMode.Open);
                System.IO.BinaryReader reader = new System.IO.BinaryReader(file);
                VersionsIndex instance = new VersionsIndex(folder, prefix, fileExt, useNameCodes, otherFileExts);
                int formatVersion = reader.ReadInt32();
                if (formatVersion != CurrentFormatVersion)
                {
                    Log.Error("VersionsIndex.LoadFromFile() - unsupported format version: {0} != {1}", formatVersion, CurrentFormatVersion);
                    return null;
                }

                int entryCount = reader.ReadInt32();
                instance.Entries = new List<FileEntry>(entryCount);
                // One struct is refilled for every record; List.Add stores a copy, so the stored
                // entries share no state.
                FileEntry entry = default(FileEntry);
                for (int i = 0; i < entryCount; i++)
                {
                    entry.Deserialize(reader);
                    if (!entry.CRC.IsNull)
                    {
                        instance.Entries.Add(entry);
                    }
                }

                reader.Close();
                return instance;
            }
            catch (Exception ex)
            {
                Log.Error("VersionsIndex.LoadFromFile() - failed: {0}, {1}, {2}", folder, prefix, ex);
                return null;
            }
            finally
            {
                if (file != null)
                {
                    file.Dispose();
                }
            }
        }

        public void Save()
        {
            // Layout: Int32 format version, Int32 count, then for each entry a UInt32 name hash
            // and the CRC. IsDirty is cleared before writing, even if the write then fails.
            IsDirty = false;
            string path = GetBinPath(FolderPath);
            System.IO.FileStream file = new System.IO.FileStream(path, System.IO.FileMode.Create);
            System.IO.BinaryWriter writer = new System.IO.BinaryWriter(file);
            try
            {
                writer.Write(CurrentFormatVersion);
                writer.Write(Entries.Count);
                foreach (FileEntry entry in Entries)
                {
                    entry.Serialize(writer);
                }
            }
            catch (Exception ex)
            {
                Log.Error("VersionsIndex.LoadFromFile() - failed: {0}, {1}, {2}", path, Entries, ex);
            }
            finally
            {
                writer.Flush();
                file.Close();
            }
        }

        public void SaveToText()
        {
            // Writes a readable copy to _versions.txt: version, count, then one line per entry
            // with the name code or 8-hex hash and the CRC.
            string path = GetTxtPath(FolderPath);
            System.IO.StreamWriter writer = new System.IO.StreamWriter(path);
            try
            {
                writer.WriteLine(CurrentFormatVersion);
                writer.WriteLine(Entries.Count);
                foreach (FileEntry entry in Entries)
                {
                    entry.SerializeToText(writer, UsesNameCodes);
                }
            }
            catch (Exception ex)
            {
                Log.Error("VersionsIndex.LoadFromFile() - failed: {0}, {1}, {2}", path, Entries, ex);
            }
            finally
            {
                writer.Close();
            }
        }

        private static string GetBinPath(string folder)
        {
            return folder + "_versions.bin";
        }

        private static string GetTxtPath(string folder)
        {
            return folder + "_versions.txt";
        }

        /// <summary>
        /// A default entry has a null NameHash and is the not-found result returned by GetEntry.
        /// </summary>
        public struct FileEntry : IComparable<FileEntry>
        {
            public static readonly FileEntry Null = new FileEntry();

            public NameHash NameHash;
            public iCRC CRC;

            /// <summary>
            /// Converts between the hash value and a String5 code, for indexes built with name
            /// codes.
            /// </summary>
            public String5 NameCode
            {
                get { return new String5(NameHash.Value); }
                set { NameHash = new NameHash(value.EncodedValue); }
            }

            public void SetNameHash(string name)
            {
                NameHash = new NameHash(name);
            }

            public bool IsNull { get { return NameHash.IsNull; } }

            public override string ToString()
            {
                return "File[" + NameHash.Name + ", " + CRC + "](" + NameHash.HexValue + ")";
            }

            public string ToString(bool useNameCode)
            {
                if (useNameCode)
                {
                    return "File[" + (string)NameCode + ", " + CRC + "]";
                }
                else
                {
                    return "File[" + NameHash.Value.ToString("X8") + ", " + CRC + "]";
                }
            }

            public void Serialize(System.IO.BinaryWriter writer)
            {
                writer.Write(NameHash.Value);
                CRC.Serialize(writer);
            }

            public void SerializeToText(System.IO.StreamWriter writer, bool useNameCode)
            {
                string text = (useNameCode ? NameCode.Value : NameHash.Value.ToString("X8")) + ", " + "CRC=" + CRC.Value.ToString("X8");
                writer.WriteLine(text);
            }

            public void Deserialize(System.IO.BinaryReader reader)
            {
                NameHash.Value = reader.ReadUInt32();
                CRC.Deserialize(reader);
            }

            int IComparable<FileEntry>.CompareTo(FileEntry other)
            {
                // Compares unsigned hash values, the same order GetEntry's search depends on.
                return NameHash.Value.CompareTo(other.NameHash.Value);
            }
        }
	}
}
}
