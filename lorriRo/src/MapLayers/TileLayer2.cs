/*
 * Draws raster aviation charts as a map layer by choosing which charts cover the view and drawing
 * their 256-pixel tiles. Each frame, _Render has _ConfigureChartListOrder pick the chart lists
 * allowed at the current zoom and has DetermineChartsInScope collect the charts in scope and a
 * top-most chart. _RenderChart then walks each chart's visible tiles, fetches them through
 * BitmapCache and queues them in _renderedTiles. Render writes elevations into newly loaded tiles
 * and hands the queue to a render task that draws it in reverse, so the first chart queued ends on
 * top. Chart descriptions are loaded per raster mode on first use and kept in ChartsTableRegistry,
 * and a short-lived render plan lets an unchanged view redraw last frame's charts without
 * selecting again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using lorriRo.Elevations;
using lorriRo.Updating;
using static SkiaSharp.SKPaint;
using lorriRo.Forms;
using Utilities = lorriRo.Utilities;
using SkiaSharp;
using System.Security.Principal;
using System.Reflection;

namespace lorriRo.MapLayers
{
    public partial class TileLayer2 : Map.VectorLayer
    {
        /// <summary>
        /// Records itself as the shared Instance and points the cache folder for chart descriptions
        /// under the streaming cache path. The helicopter-mode handler only sets a flag; _Render
        /// reacts to it by rebuilding settings.
        /// </summary>
        public unsafe TileLayer2(string rootDir) : base(Map.VectorLayer.Type.MercatorTiles)
        {
            this.IsGLEnabled = true;
            Instance = this;

            _rootDir = rootDir;
            _cacheDir = StreamingManager.BaseCachePath + "_gtj/";

            UpdateThrob();

            AircraftProfile.IsCurrentHeloModeChanged += delegate (bool isHeloMode)
            {
                this._wasHeloChanged = true;
            };

            UtilityProjection = new MapProjection("TileLayer");

            // The buffer is static, so it is allocated once, on the first construction.
            if(s_TransparentBuffer == null)
            {
                s_TransparentBuffer = (byte*)Platform.MemoryManager.VirtualAllocAndLockWrap(20800, "TileLayer.TransparentBuffer");
            }
        }

        /// <summary>
        /// Loads the tile indices when the type is first used. Every map data update then clears
        /// the loaded chart tables and reloads the indices.
        /// </summary>
        static TileLayer2()
        {
            lorriRo.Updating.Updater.MapDataUpdated += OnMapDataUpdated;
            _ReloadTileIndices();
        }

        #region ---- Basic properties and methods not associated with Charts -----------------------------

        public static TileLayer2 Instance { get; private set; }

        /// <summary>
        /// True when the layer rendered in the current or previous map frame; for example, a last
        /// render at 41 with map count 42 is visible, but 40 is not.
        /// </summary>
        public static bool IsVisible
        {
            get
            {
                if (s_LastRenderFrame < CurrentState.AviationMap.RenderGisMapCount - 1)
                    return false;

                return true;
            }
        }

        protected unsafe static byte * s_TransparentBuffer = null;

        /// <summary>
        /// Minimum map scale, compared after the scale is shifted right by 10 bits, for drawing in
        /// a non-raster map mode; VFR and Custom use the VFR value.
        /// </summary>
        public static class MinKScale
        {
            public static int VFR = 40;
            public static int IFR_Low = 60;
            public static int IFR_High = 90;
        }

        #endregion

        #region ---- Static (Shared) Methods  ------------------------------------------------------

        /// <summary>
        /// Holds the tile index lists for each raster map mode, read from the TileIndices files.
        /// </summary>
        private static Dictionary<string, List<TileIndex>[]> DataIndexTable = new Dictionary<string, List<TileIndex>[]>();

        /// <summary>
        /// One entry of a tile index file: a display name, file name, size in megabytes, and
        /// coverage from the south-west to the north-east corner.
        /// </summary>
        private struct TileIndex
        {
            public string NiceName;
            public string FileName;
            public short SizeMB;
            public GeoRectangle Coverage;

            public override string ToString()
            {
                return "Tile[" + NiceName + ", " + SizeMB.ToString() + " MB]";
            }
        }

        /// <summary>
        /// Does nothing before a layer exists. Otherwise it drops every loaded chart table, which
        /// makes the next _Render rebuild settings and reload the chart descriptions, and rereads
        /// the index files.
        /// </summary>
        public static void OnMapDataUpdated()
        {
            if (Instance != null)
            {
                lock (Instance.ChartsTableRegistry)
                    Instance.ChartsTableRegistry.Clear();

                _ReloadTileIndices();
            }
        }

        /// <summary>
        /// Rebuilds DataIndexTable from one index file per raster mode; a mode whose file is
        /// missing is skipped.
        /// </summary>
        private static void _ReloadTileIndices()
        {
            Log.Info("Reloading Tile Indices...");
            DataIndexTable.Clear();

            _LoadTileIndex(RasterMode.HELO);
            _LoadTileIndex(RasterMode.VFR);
            _LoadTileIndex(RasterMode.LowIFR);
            _LoadTileIndex(RasterMode.HighIFR);
            _LoadTileIndex(RasterMode.Custom);

            Log.Info("Reloading Tile Indices... COMPLETE!");
        }

        const int IndexFormatVersion = 1000;
        /// <summary>
        /// Reads a versioned binary index: an int version that must equal 1000, a list count, then
        /// for each list a count and that many entries of two strings, a short size and two
        /// serialized corners. A wrong version logs and returns without adding the mode, and the
        /// reader and stream are closed in every case.
        /// </summary>
        private static void _LoadTileIndex(RasterMode type)
        {
            string indexFilepath = Constants.StaticDataDir + "TileIndices/" + type.ToString() + "-MapIndex.bin";

            if (!File.Exists(indexFilepath))
                return;

            var fstream = new FileStream(indexFilepath, FileMode.Open);
            var reader = new BinaryReader(fstream);

            try
            {
                int formatVersion = reader.ReadInt32();
                if (formatVersion != IndexFormatVersion)
                {
                    Log.Error("_LoadTileIndex() - wrong Format Version: {0} != {1}", formatVersion, IndexFormatVersion);
                    return;
                }

                int listCount = reader.ReadInt32();
                var lists = new List<TileIndex>[listCount];

                for (int subindex = 0; subindex < listCount; subindex++)
                {
                    var count = reader.ReadInt32();
                    List<TileIndex> list = new List<TileIndex>(count);
                    lists[subindex] = list;

                    for (int i = 0; i < count; i++)
                    {
                        var name = reader.ReadString();
                        var fileName = reader.ReadString();
                        var sizeMB = reader.ReadInt16();
                        var swCoord = Coordinate.FromDeserialization(reader);
                        var neCoord = Coordinate.FromDeserialization(reader);
                        TileIndex tileIndex = new TileIndex()
                        {
                            NiceName = name,
                            FileName = fileName,
                            SizeMB = sizeMB,
                            Coverage = new GeoRectangle(swCoord, neCoord)
                        };

                        list.Add(tileIndex);
                    }
                }

                // The key matches _GetNameForMapMode, so Custom entries are stored under the
                // current custom map name.
                string modeName = _GetNameForMapMode(type);
                DataIndexTable.Add(modeName, lists);
            }
            finally
            {
                reader.Close();
                fstream.Close();
            }
        }

        public static List<string> ChartTypes = new List<string>();
        public static object GtjLock = new object();

        /// <summary>
        /// Assigns each chart type name a position in ChartTypes and returns it as a byte; every
        /// name starting with HELO shares one entry. type must be one of the sbyte-based chart type
        /// enums, because it is unboxed as sbyte into typeValue. New names past position 255 are
        /// logged and get 255.
        /// </summary>
        public static byte GetChartTypeIndex(object type, out sbyte typeValue)
        {
            typeValue = (sbyte)type;
            string name = type.ToString();

            if (name.StartsWith("HELO"))
            {
                name = "HELO";
            }

            int idx = ChartTypes.IndexOf(name);
            if (idx < 0)
            {
                idx = ChartTypes.Count;
                ChartTypes.Add(name);
                if (idx > 255)
                {
                    Log.ErrorLimited("TileLayer2.ChartTypes() - overflow, only allowed to hold 255 entries: {0}, {1}", idx, name);
                    idx = 255;
                }
            }
            return (byte)idx;
        }

        /// <summary>
        /// Loads the chart descriptions (.gtj files) of one chart type from the data folder, and then the ones
        /// found only in the streaming cache folder.
        /// </summary>
        private List<ChartInfoM> LoadChartInfos(object type, string folder, string prefix, bool isRequired, RasterMode mapMode, double minScale = 0, double maxScale = double.MaxValue)
        {
            sbyte typeValue;
            byte typeIndex = GetChartTypeIndex(type, out typeValue);

            List<ChartInfoM> chartsFoundInScope = new List<ChartInfoM>();
            if (System.IO.Directory.Exists(folder))
            {
                // Records the description files found in the data folder, so the cache-folder pass
                // skips copies of the same files.
                _gtjFilenames.Clear();

                var gtjFilenameFilter = prefix + "*.gtj";

                lock (GtjLock)
                {

                    var dir = new DirectoryInfo(folder);
                    foreach (var fileInfo in Utilities.EnumerateFiles(dir, gtjFilenameFilter))
                    {
                        var ci = ChartInfoM.LoadFromFile(typeIndex, typeValue, fileInfo);
                        // Charts outside [minScale, maxScale) metres per pixel are skipped. This
                        // is how the HELO mode places HELO charts under 50 in one list and those
                        // from 40 and from 100 upward in two more.
                        if (ci == null || ci.MetersPerPixel < minScale || ci.MetersPerPixel >= maxScale)
                            continue;

                        _gtjFilenames.Add(fileInfo.Name, true);
                        // Required lists (the composite maps) do not count toward
                        // _totalChartCountForCurrentMode.
                        if (!isRequired)
                            _totalChartCountForCurrentMode++;

                        ci.MapMode = mapMode;
                        chartsFoundInScope.Add(ci);
                    }

                    Log.Info("TileLayer2.LoadChartInfos() - found: {0}, {1}, {2}, {3}", chartsFoundInScope.Count, type, mapMode, folder);

                    // The cache folder mirrors the data folder, with _rootDir replaced by the
                    // cache path.
                    dir = new DirectoryInfo(folder.Replace(_rootDir, _cacheDir));
                    if (dir.Exists)
                    {
                        int cnt = 0;
                        foreach (var fileInfo in Utilities.EnumerateFiles(dir, gtjFilenameFilter))
                        {
                            if (_gtjFilenames.ContainsKey(fileInfo.Name))
                                continue;

                            var ci = ChartInfoM.LoadFromFile(typeIndex, typeValue, fileInfo);
                            if (ci == null || ci.MetersPerPixel < minScale || ci.MetersPerPixel >= maxScale)
                                continue;

                            cnt++;

                            if (!isRequired)
                                _totalChartCountForCurrentMode++;
                            ci.MapMode = mapMode;
                            chartsFoundInScope.Add(ci);
                        }
                        Log.Info("TileLayer2.LoadChartInfos() - found in cache: +{0} = {1}", cnt, chartsFoundInScope.Count);
                    }
                }

                if (chartsFoundInScope.Count == 0 && !isRequired)
                    Log.WarnLimited("LoadChartInfos() - Found no charts in this folder: {0}, {1}, {2}", type, folder, mapMode);
            }
            else
            {
                Log.WarnLimited("Charts Folder Missing: {0}, {1}", type, folder);
            }


            // A missing composite map shows its warning on the next tick, outside this loading
            // path.
            if (isRequired && chartsFoundInScope.Count == 0)
            {
                Platform.Instance.ExecuteOnNextTick(_ShowNoCompositeWarning);
            }

            return chartsFoundInScope;
        }

        /// <summary>
        /// Stays silent while the update form is showing. In flight it posts a short message
        /// instead of a modal dialog; otherwise it offers to open the updates screen.
        /// </summary>
        void _ShowNoCompositeWarning()
        {
            if (lorriRo.Forms.DataUpdateForm.Instance != null && lorriRo.Forms.DataUpdateForm.IsFormShowing)
                return;

            if (FlightPhaseManager.Instance.IsInFlight)
            {
                CurrentState.App.MessageControl.AddMessage(5d, "Composite Map Missing");
                return;
            }

            if (iMessageBox.ShowModal((IForm)null, "The composite map for map mode '" + AviationMap.Instance.Mode.ModeName
                + "' was not found.  Would you like to try and download this composite map now?", "Composite Map Not Found",
                iMessageBox.Buttons.YesNo, "Download Now", "No", (string)null) == iDialogResult.Yes)
            {
                UI.Instance.SelectUpdates();
            }
        }

        /// <summary>
        /// Yields the lists at indices 0 to 2 of the current chart table.
        /// </summary>
        public IEnumerable<ChartInfoM> GetAllCharts()
        {
            for (int i = 0; i <= 2; i++)
            {
                var list = ChartsTable[i];
                foreach(var item in list)
                    yield return item;
            }

        }

        #endregion

        #region ----  Instance Variables & Basic Props -----------------------------------------------------

        // Basic settings
        public int _maxMode = 3;
        RasterMode MapMode = RasterMode._None;
        string MapModeName = "";
        /// <summary>
        /// _currentMode, _naturalMode and _forcedMode index the current table's chart lists and
        /// zoom arrays. In the VFR, HELO and IFR tables, the list after _maxMode is the composite
        /// map.
        /// </summary>
        int _currentMode = 1;
        int _naturalMode = 1;
        int _forcedMode = -1;
        public int PreferredForcedMode = -1;
        public int NaturalModeWhenForced = -1;
        public int ZoomClearance;
        public bool DoesNextForcedModeZoomIn;
        public bool IsForcedModeTogglingActive;

        /// <summary>
        /// Display names by list index. The HELO table repeats "HELO" for its three HELO lists,
        /// which lets UserSelectMap merge them into one menu entry.
        /// </summary>
        private string[] _modeNames;
        string[] _modeNamesVFR = { "HELO", "TAC", "Sectional", "WAC", "Composite" };
        string[] _modeNamesHELO = { "HELO", "TAC", "HELO", "Sectional", "HELO", "WAC", "Composite" };
        string[] _modeNamesLowIFR = { "Inset", "Low-Enroute", "Composite" };
        string[] _modeNamesHighIFR = { "Inset", "High-Enroute", "Composite" };
        string[] _modeNamesCustom = { "Custom", "Custom" };

        /// <summary>
        /// Names the current mode when one of its charts rendered, and otherwise the most detailed
        /// type that rendered. The index is clamped to 0.._maxMode, so the composite name is never
        /// returned.
        /// </summary>
        public string GetModeDisplayName()
        {
            int index = MathUtil.Clamp(_isCurrentModeItemRendered ? _currentMode : _highestDetailRendered, 0, _maxMode);
            return _modeNames[index];
        }

        /// <summary>
        /// Past _maxMode the composite map is in use.
        /// </summary>
        string _GetModeName()
        {
            if (_currentMode > _maxMode)
                return "Composite";

            return _modeNames[_currentMode];
        }

        /// <summary>
        /// This indicates the current chart mode - should always be <= _maxMode.
        /// </summary>
        public int CurrentMode
        {
            get { return _currentMode; }
            set
            {
                if (_currentMode == value)
                    return;

                _currentMode = value;
            }
        }

        Time _showModeToUserExpiration = Time.Zero;

        void _ShowModeToUser()
        {
            _showModeToUserExpiration = Time.Zero;
            CurrentState.AviationMap.ShowZoomLevel();
        }

        public int NaturalMode
        {
            get { return _naturalMode; }
            set
            {
                if (_naturalMode != value)
                {
                    _naturalMode = value;
                }
            }
        }

        /// <summary>
        /// Any non-negative value is also remembered as PreferredForcedMode, which
        /// _ConfigureChartListOrder applies again whenever the zoom allows it.
        /// </summary>
        public int ForcedMode
        {
            get { return _forcedMode; }
            set
            {
                if (_forcedMode != value)
                {
                    if (value < 0)
                        _forcedMode = value;
                    else
                    {
                        _forcedMode = value;
                    }

                    if (value >= 0)
                    {
                        // PreferredForcedMode remembers the mode the user forced, so it can be honored again later.
                        if (PreferredForcedMode != value)
                        {
                            PreferredForcedMode = value;
                        }
                        else if(value == -2)
                        {
                            PreferredForcedMode = -1;
                        }
                    }
                }
            }
        }

        ChartInfoM _topMostChart;
        /// <summary>
        /// IsTopMostHELO changes only when a non-null chart is set, so it keeps its last value
        /// while no chart is on top.
        /// </summary>
        public ChartInfoM TopMostChart
        {
            get { return _topMostChart; }
            set
            {
                if (_topMostChart == value)
                    return;

                _topMostChart = value;
                if (_topMostChart != null)
                    IsTopMostHELO = _topMostChart.CondoFolder == "helo/";
            }
        }

        public bool IsTopMostHELO { get; private set; }


        ChartInfoM _forcedTopMostChart;
        /// <summary>
        /// The chart the user picked to show in front. Showing the zoom level refreshes the
        /// on-screen mode display while the layer is visible.
        /// </summary>
        public ChartInfoM ForcedTopMostChart
        {
            get { return _forcedTopMostChart; }
            set
            {
                if (_forcedTopMostChart == value)
                    return;

                _forcedTopMostChart = value;
                if (IsVisible && _forcedTopMostChart != null)
                    AviationMap.Instance.ShowZoomLevel();
            }
        }
        #endregion

        #region      ---- non-static Private fields ------------------------------------------------------

        /// <summary>
        /// Lowest list index included when building the render order.
        /// </summary>
        int _minMode;

        private const int TILE_SIZE = 256;
        private const double InvTileSize = 1.0 / TILE_SIZE;

        /// <summary>
        /// Per-list zoom ranges for each raster mode. A list is in scope when MinModeZoomLevels
        /// &lt;= zoom &lt;= MaxModeZoomLevels, and the natural mode moves up past HiZoomLevelThresh
        /// and back down below LoZoomLevelThresh. For example, in VFR at zoom 17 from TAC (1): 17
        /// &gt; 16 moves to Sectional (2), 17 &lt;= 18 stops there, and 17 is not below 13.
        /// </summary>
        private int[] MaxModeZoomLevels_VFR = new int[] { 20, 18, 20, 22, 99 };
        private int[] HiZoomLevelThresh_VFR = new int[] { 20, 16, 18, 22, 99 };
        private int[] LoZoomLevelThresh_VFR = new int[] { 0, 0, 13, 17, 23 };
        private int[] MinModeZoomLevels_VFR = new int[] { 0, 0, 0, 12, 20 };

        /// <summary>
        /// HELO uses seven lists in HeloChartType order, interleaving the HELO chart lists with
        /// TAC, Sectional and WAC.
        /// </summary>
        private int[] MaxModeZoomLevels_HELO = new int[] { 18, 18, 20, 20, 21, 22, 99 };
        private int[] HiZoomLevelThresh_HELO = new int[] { 16, 16, 18, 19, 19, 22, 99 };
        private int[] LoZoomLevelThresh_HELO = new int[] { 0, 13, 13, 17, 17, 18, 23 };
        private int[] MinModeZoomLevels_HELO = new int[] { 0, 0, 0, 0, 0, 12, 20 };

        private int[] MaxModeZoomLevels_LowIFR = new int[] { 18, 22, 99 };
        private int[] HiZoomLevelThresh_LowIFR = new int[] { 17, 22, 99 };
        private int[] LoZoomLevelThresh_LowIFR = new int[] { 0, 14, 22 };
        private int[] MinModeZoomLevels_LowIFR = new int[] { 0, 0, 20 };

        private int[] MaxModeZoomLevels_HighIFR = new int[] { 20, 22, 99 };
        private int[] HiZoomLevelThresh_HighIFR = new int[] { 19, 22, 99 };
        private int[] LoZoomLevelThresh_HighIFR = new int[] { 0, 17, 22 };
        private int[] MinModeZoomLevels_HighIFR = new int[] { 0, 0, 20 };

        private int[] MaxModeZoomLevels_Custom = new int[] { 99, 99 };
        private int[] HiZoomLevelThresh_Custom = new int[] { 99, 99 };
        private int[] LoZoomLevelThresh_Custom = new int[2];
        private int[] MinModeZoomLevels_Custom = new int[2];

        private int[] MaxModeZoomLevels;
        private int[] MinModeZoomLevels;

        private int[] LoZoomLevelThresholds;
        private int[] HiZoomLevelThresholds;
        private static int s_LastRenderFrame;

        /// <summary>
        /// This PointF[] is used to avoid new array allocations during tile rendering.
        /// </summary>
        private System.Drawing.PointF[] _rotatedPoints = new System.Drawing.PointF[4];

        /// <summary>
        /// One legend index per raster mode, built on first request.
        /// </summary>
        private Dictionary<RasterMode, CondoFile.TextFileIndex> _legendsTable = new Dictionary<RasterMode, CondoFile.TextFileIndex>();

        /// <summary>
        /// HELO, VFR and Custom all use the VFR legends.
        /// </summary>
        String _GetLegendsFilename()
        {
            switch (MapMode)
            {
                case RasterMode.LowIFR: return "EnrLowLegends";
                case RasterMode.HighIFR: return "EnrHighLegends";
                default: return "VfrLegends";
            }
        }

        /// <summary>
        /// Builds one legend index per raster mode on first use, then refills its in-scope list
        /// from the charts rendered last frame. Each legend key equal to one of a chart's legend
        /// base names is added, except keys of up to 8 characters without an underscore, which
        /// become the single shared legend. If charts rendered but nothing matched, it calls itself
        /// once more with logging on to record the keys tried.
        /// </summary>
        public CondoFile.TextFileIndex GetLegendsInScope(bool logit)
        {
            RasterMode mode = _ConvertMapModeToRasterMode(AviationMap.Instance.MapModeType);

            if (!_legendsTable.TryGetValue(mode, out var legend))
            {
                string rootDir = Constants.DataDir + "Legends/";
                string baseName = _GetLegendsFilename();
                legend = new CondoFile.TextFileIndex();
                _legendsTable.Add(mode, legend);
                legend.Initialize(rootDir, baseName);
            }

            var scope = legend.LegendsCurrentlyInScope;
            scope.Clear();
            legend.LegendCurrentlySelected = null;
            legend.SharedLegend = null;
            // Copied because ChartsRendered is swapped for another list on each frame.
            List<ChartInfoM> visibles = new List<ChartInfoM>(ChartsRendered);


            if (visibles.Count == 0 && TopMostChart != null)
            {
                Log.Warn("Show Legends - using TopMost, because it thinks nothing is rendering: {0}", TopMostChart);
                visibles.Add(TopMostChart);
            }

            foreach (var ci in visibles)
            {
                foreach(var v in ChartInfoM.GetLegendBaseNamesFromChartFilename(ci.ComboFilename))
                {
                    if(logit)
                        Log.Info("GetLegendsInScope() - MapKey: {0}, {1}", legend.LegendIndex.Count, v);

                    foreach (var kvp in legend.LegendIndex)
                    {
                        if (v == kvp.Key)
                        {
                            if (kvp.Key.Length <= 8 && !kvp.Key.Contains("_"))
                            {
                                // This is a shared legend section - there is no bound area associated with it
                                legend.SharedLegend = kvp.Value;
                            }
                            else
                            {
                                scope.Add(kvp.Value);
                            }
                        }
                    }

                }
            }

            if(!logit && ChartsRendered.Count > 0 && CurrentMode <= _maxMode && legend.LegendsCurrentlyInScope.Count == 0
                && legend.SharedLegend == null)
            {
                GetLegendsInScope(true);
            }

            return legend;
        }

        /// <summary>
        /// Any map mode other than the IFR and Custom modes becomes HELO or VFR, depending on the
        /// aircraft profile.
        /// </summary>
        private RasterMode _ConvertMapModeToRasterMode(AviationMap.ModeType mode)
        {
            switch (mode)
            {
                case AviationMap.ModeType.HighIFR: return TileLayer2.RasterMode.HighIFR;
                case AviationMap.ModeType.LowIFR: return TileLayer2.RasterMode.LowIFR;
                case AviationMap.ModeType.Custom: return TileLayer2.RasterMode.Custom;
                default:
                    return AircraftProfile.Current.IsHelo ? RasterMode.HELO : RasterMode.VFR;
            }
        }

        /// <summary>
        /// This returns the ChartInfos appropriate to the current mode, one list per chart type.
        /// These get populated when we first try to render a Raster map, and then stored.
        /// </summary>
        public System.Collections.Generic.List<ChartInfoM>[] ChartsTable;
        /// <summary>
        /// Chart tables already loaded, keyed by raster mode name. Custom keys include the map
        /// name, and VFR with a helicopter profile uses "HELO". Lock the registry when reading or
        /// changing it.
        /// </summary>
        public Dictionary<string, List<ChartInfoM>[]> ChartsTableRegistry = new Dictionary<string, List<ChartInfoM>[]>();

        // One list per chart type
        public List<ChartInfoM> Composites;
        public List<ChartInfoM> WACs;
        public List<ChartInfoM> Sectionals;
        public List<ChartInfoM> TACs;

        /// <summary>
        /// The "just" lists are filled during a render and then swapped with the published lists.
        /// Readers of ChartsRendered, ChartsInScope and PeerOptions therefore always see a complete
        /// list from a finished frame.
        /// </summary>
        private List<ChartInfoM> _chartsJustRendered = new List<ChartInfoM>();
        private List<ChartInfoM> _chartsJustInScope = new List<ChartInfoM>();
        private List<ChartInfoM> _peerOptions = new List<ChartInfoM>();
        private List<int> _chartTypesJustInScope = new List<int>();

        public List<ChartInfoM> ChartsRendered = new List<ChartInfoM>();
        public List<ChartInfoM> ChartsInScope = new List<ChartInfoM>();
        public List<ChartInfoM> PeerOptions = new List<ChartInfoM>();

        private object _DataLock = new object();
        List<List<ChartInfoM>> ChartListsInScope = new List<List<ChartInfoM>>();
        List<List<ChartInfoM>> ChartListsRenderOrder = new List<List<ChartInfoM>>();
        List<int> _chartTypesInScope = new List<int>();

        Dictionary<string, bool> _gtjFilenames = new Dictionary<string, bool>();
        int _highestDetailRendered = int.MaxValue;
        Time _timeForNextNoChartWarning = Time.FromSeconds(7);
        List<GeoRectangle> _coverages = new List<GeoRectangle>();

        /// <summary>
        /// Tiles queued this frame with their destination rectangle and scale. Render and the
        /// drawing task both lock the list.
        /// </summary>
        List<(BitmapCache.Item, SKRect, float)> _renderedTiles = new List<(BitmapCache.Item, SKRect, float)>();

        bool _areAnyChartsDownloaded;
        RasterMode? _lastMode;
        List<TileIndex>[] _currentTileIndex;
        int _totalChartCountForCurrentMode;

        /// <summary>
        /// A scale snap records the zoom and mode it chose, so the next _ConfigureChartListOrder at
        /// exactly that scale keeps them instead of working the mode out again.
        /// </summary>
        int _stickyZoomScale;
        int _stickyZoomLevel;
        int _stickyMode;
        public static int LastMinKScale = 40;
        public static Dictionary<string, bool> s_MissingItemsCheckedOrWarned = new Dictionary<string, bool>();
        public const bool SKIA = true;
        bool _isCurrentModeItemRendered;
        int _lastZoomLevel;
        Time _timeForNextAutoSeamToggle;
        int _lastRenderedMode;
        public int LastRenderModeCount;
        Time _waitForGLRendering;
        public bool CenterMapOnNextRender;
        public static bool IsAwaitingFirstRender;
        bool _hasRenderedChart;
        bool _wasHeloChanged;
        bool _isTacForced;

        #endregion

        #region --------------- Instance Methods ------------------------

        GeoRectangle _lastMapScope;
        Coordinate _lastMapCenterCoord;
        Time _renderPlanExpiration;
        double _lastMapScale;
        Angle _lastMapRotation;
        ChartInfoM _lastRenderedForcedTopChart;
        Map _map;


        string _rootDir;
        string _cacheDir;

        private uint[] s_DebugModeColors = new uint[]
            {
                0xFFFFFF00,
                0xFFFF0000,
                0xFF00FF00,
                0xFF0000FF,
            };

        Terrain2D.ThrobbingService.Listener _throb;

        /// <summary>
        /// Refreshes s_HighlightsAlpha from the throbbing service, supplying a pair of alpha values
        /// for each highlight mode; the pair is the same value twice for steady highlights.
        /// </summary>
        private void UpdateThrob()
        {
            s_HighlightsAlpha = Terrain2D.UpdateThrob(ref _throb, (mode) =>
            {
                switch (mode)
                {
                    case ElevationHighlightsLayer.HighlightMode.Throb: return (0.5f, 0.777f);
                    case ElevationHighlightsLayer.HighlightMode.Flash: return (0.1f, 0.8f);
                    default: return (0.777f, 0.777f);
                }
            });
        }

        public static float AlertViewAltFt { get { return Terrain2D.AlertViewAltFt; } }

        /// <summary>
        /// Switches the layer to the current raster mode. It picks the mode range, names and zoom
        /// arrays, resets the natural and current modes to the composite end, and loads one chart
        /// list per chart type in detail order, or reuses the table from ChartsTableRegistry. It
        /// also initializes BitmapCache on first use. Exceptions are logged and not rethrown.
        /// </summary>
        private void _PrepareToRender()
        {
            try
            {
                _wasHeloChanged = false;

                if (TopMostChart != null)
                    TopMostChart = null;

                RasterMode rasterMode = _ConvertMapModeToRasterMode(AviationMap.Instance.MapModeType);
                if (rasterMode < RasterMode.VFR)
                {
                    // If we're in a mode where there is no raster map showing, use the previous mode
                    if (_lastMode == null)
                    {
                        rasterMode = RasterMode.VFR;
                    }
                    else
                    {
                        rasterMode = _lastMode.Value;
                    }
                }

                _lastMode = rasterMode;
                this.MapMode = rasterMode;

                MapModeName = _GetNameForMapMode(MapMode);
                _renderPlanExpiration = Time.Zero;

                if (rasterMode == RasterMode.VFR)
                {
                    _minMode = AircraftProfile.IsCurrentHeloAllowed ? _minMode = 0 : 1;
                    _maxMode = 3;
                    _modeNames = _modeNamesVFR;

                    LoZoomLevelThresholds = LoZoomLevelThresh_VFR;
                    HiZoomLevelThresholds = HiZoomLevelThresh_VFR;
                    MinModeZoomLevels = MinModeZoomLevels_VFR;
                    MaxModeZoomLevels = MaxModeZoomLevels_VFR;
                }
                else if (rasterMode == RasterMode.HELO)
                {
                    _minMode = 0;
                    _maxMode = 5;
                    _modeNames = _modeNamesHELO;

                    LoZoomLevelThresholds = LoZoomLevelThresh_HELO;
                    HiZoomLevelThresholds = HiZoomLevelThresh_HELO;
                    MinModeZoomLevels = MinModeZoomLevels_HELO;
                    MaxModeZoomLevels = MaxModeZoomLevels_HELO;
                }
                else if (rasterMode == RasterMode.LowIFR)
                {
                    _minMode = 0;
                    _maxMode = 1;
                    _modeNames = _modeNamesLowIFR;

                    LoZoomLevelThresholds = LoZoomLevelThresh_LowIFR;
                    HiZoomLevelThresholds = HiZoomLevelThresh_LowIFR;
                    MinModeZoomLevels = MinModeZoomLevels_LowIFR;
                    MaxModeZoomLevels = MaxModeZoomLevels_LowIFR;
                }
                else if (rasterMode == RasterMode.HighIFR)
                {
                    _minMode = 0;
                    _maxMode = 1;
                    _modeNames = _modeNamesHighIFR;

                    LoZoomLevelThresholds = LoZoomLevelThresh_HighIFR;
                    HiZoomLevelThresholds = HiZoomLevelThresh_HighIFR;
                    MinModeZoomLevels = MinModeZoomLevels_HighIFR;
                    MaxModeZoomLevels = MaxModeZoomLevels_HighIFR;
                }
                else
                {
                    _minMode = 0;
                    _maxMode = 0;
                    _modeNames = _modeNamesCustom;

                    LoZoomLevelThresholds = HiZoomLevelThresh_Custom;
                    HiZoomLevelThresholds = HiZoomLevelThresh_Custom;
                    MinModeZoomLevels = MinModeZoomLevels_Custom;
                    MaxModeZoomLevels = MaxModeZoomLevels_Custom;
                }

                // The natural mode starts at the composite (_maxMode + 1) and the current mode at
                // _maxMode until the first zoom evaluation.
                this.NaturalMode = _maxMode + 1;
                this.CurrentMode = _maxMode;

                string mapModeDataIndexKey = rasterMode.ToString();
                if (rasterMode == RasterMode.Custom)
                {
                    // Each Custom area has a different name for 'which map' of several possibilities it is showing
                    // So we just make this part of the name.
                    mapModeDataIndexKey += "-" + CurrentState.PersistentState.CustomMapName;

                    // The Custom map can change between calls, so the lists from the previous map
                    // are cleared.
                    _chartsJustRendered.Clear();
                    _chartsJustInScope.Clear();
                    _chartTypesJustInScope.Clear();
                    this.ChartsInScope.Clear();
                    this.ChartsRendered.Clear();
                }

                lock (this.ChartsTableRegistry)
                {
                    if (rasterMode == RasterMode.VFR && AircraftProfile.IsCurrentHelo)
                    {
                        // Special handling for VFR that changes how we treat HELO in VFR mode
                        mapModeDataIndexKey = "HELO";
                    }
                    if (!this.ChartsTableRegistry.TryGetValue(mapModeDataIndexKey, out ChartsTable))
                    {
                        _totalChartCountForCurrentMode = 0;
                        if (rasterMode == RasterMode.VFR)
                        {
                            // List position is the mode index: 0 HELO, 1 TAC, 2 Sectional, 3 WAC,
                            // 4 composite, matching the VfrChartType values.
                            ChartsTable = new List<ChartInfoM>[]
                            {
                                    LoadChartInfos(HeloChartType.HELO, _rootDir + "helo", "", isRequired: false, rasterMode),
                                    LoadChartInfos(VfrChartType.TAC, _rootDir + "vfrtac", "", isRequired: false, rasterMode),
                                    LoadChartInfos(VfrChartType.Sectional, _rootDir + "vfrsec", "", isRequired: false, rasterMode),
                                    LoadChartInfos(VfrChartType.WAC, _rootDir + "vfrwac", "", isRequired: false, rasterMode),
                                    LoadChartInfos(VfrChartType.Composite, Constants.StaticDataDir + "CompositeMaps", "WacComp", isRequired: true, rasterMode)
                            };
                        }
                        else if (rasterMode == RasterMode.HELO)
                        {
                            const int _hi_helo_threshold = 40;
                            const int _lo_helo_threshold = 100;

                            // Positions follow HeloChartType; the three HELO lists differ only by
                            // their metres-per-pixel range.
                            ChartsTable = new List<ChartInfoM>[]
                            {
                                    LoadChartInfos(HeloChartType.HELO, _rootDir + "helo", "", isRequired: false, rasterMode, 0, 50),
                                    LoadChartInfos(HeloChartType.TAC, _rootDir + "vfrtac", "", isRequired: false, rasterMode),
                                    LoadChartInfos(HeloChartType.HELO_Large1, _rootDir + "helo", "", isRequired: false, rasterMode, _hi_helo_threshold),
                                    LoadChartInfos(HeloChartType.Sectional, _rootDir + "vfrsec", "", isRequired: false, rasterMode),
                                    LoadChartInfos(HeloChartType.HELO_Large2, _rootDir + "helo", "", isRequired: false, rasterMode, _lo_helo_threshold),
                                    LoadChartInfos(HeloChartType.WAC, _rootDir + "vfrwac", "", isRequired: false, rasterMode),
                                    LoadChartInfos(HeloChartType.Composite, Constants.StaticDataDir + "CompositeMaps", "WacComp", isRequired: true, rasterMode)
                            };
                        }
                        else if (rasterMode == RasterMode.LowIFR)
                        {
                            ChartsTable = new List<ChartInfoM>[]
                            {
                                    LoadChartInfos(IfrChartType.Inset, _rootDir + "enrlow", "EnrLowInset_", isRequired: false, rasterMode),
                                    LoadChartInfos(IfrChartType.Enroute, _rootDir + "enrlow", "EnrLow_", isRequired: false, rasterMode),
                                    LoadChartInfos(IfrChartType.Composite, Constants.StaticDataDir + "CompositeMaps", "EnrLowComp", isRequired: true, rasterMode)
                            };
                        }
                        else if (rasterMode == RasterMode.HighIFR)
                        {
                            ChartsTable = new List<ChartInfoM>[]
                            {
                                    LoadChartInfos(IfrChartType.Inset, _rootDir + "enrhigh", "EnrHighInset_", isRequired: false, rasterMode),
                                    LoadChartInfos(IfrChartType.Enroute, _rootDir + "enrhigh", "EnrHigh_", isRequired: false, rasterMode),
                                    LoadChartInfos(IfrChartType.Composite, Constants.StaticDataDir + "CompositeMaps", "EnrHighComp", isRequired: true, rasterMode)
                            };
                        }
                        else
                        {
                            // Falls back to CustomDir2 when the map is not under the data folder.
                            string customDir = _rootDir + "custom/" + CurrentState.PersistentState.CustomMapName;
                            try
                            {
                                if (!Directory.Exists(customDir))
                                {
                                    if (Constants.CustomDir2 != null)
                                    {
                                        customDir = Constants.CustomDir2 + CurrentState.PersistentState.CustomMapName;
                                        Directory.Exists(customDir);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error("TileLayer2.PrepareToRender() - failed: {0}, {1}", customDir, ex);
                            }

                            var charts = LoadChartInfos(CustomChartType.Custom, customDir, "", isRequired: false, rasterMode);

                            ChartsTable = new List<ChartInfoM>[]
                            {
                                    charts
                            };
                        }

                        ChartsTableRegistry.Add(mapModeDataIndexKey, ChartsTable);
                    }
                }

                if (!BitmapCache.IsInitialized)
                {
                    BitmapCache.Initialize(Constants.ImagesDir + "Loading.JPG");
                }
            }
            catch (Exception e)
            {
                Log.Info("TileLayer2.Construct() - exception: {0}", e);
            }
        }

        /// <summary>
        /// Applies only while the map stays at exactly mapScale and no mode is forced; any other
        /// scale clears it in _ConfigureChartListOrder.
        /// </summary>
        public void MakeMapModeSticky(int zoomEquiv, int mapScale, int mode)
        {
            _stickyZoomLevel = zoomEquiv;
            _stickyZoomScale = mapScale;
            _stickyMode = mode;
        }

        /// <summary>
        /// Works out the natural mode from the zoom and applies any forced mode the zoom range
        /// allows. It then rebuilds ChartListsInScope, the lists whose zoom range includes zoom,
        /// and ChartListsRenderOrder, which runs from the current mode up to the composite and then
        /// back down to _minMode.
        /// </summary>
        private void _ConfigureChartListOrder(int zoom, int mapScale)
        {
            if (ChartsTable == null)
                _PrepareToRender();

            int naturalMode = 0;
            if (_stickyZoomScale != 0 && mapScale == _stickyZoomScale && ForcedMode < 0)
            {
                zoom = _stickyZoomLevel;
                naturalMode = _stickyMode;
            }
            else
            {
                _stickyZoomScale = 0;
                naturalMode = CurrentMode;
                // The mode climbs from the current mode while zoom is above its high threshold,
                // and falls while zoom is below its low threshold. Because the two thresholds
                // overlap, small zoom changes near a boundary keep the mode.
                while (zoom > HiZoomLevelThresholds[naturalMode])
                    naturalMode++;
                while (naturalMode > 0 && zoom < LoZoomLevelThresholds[naturalMode])
                    naturalMode--;
            }

            // Keeps the index inside the arrays if zoom passes the last threshold.
            if (naturalMode >= HiZoomLevelThresholds.Length)
                naturalMode--;

            NaturalMode = naturalMode;
            // Zoom steps left before the natural mode moves on; for example, a threshold of 18 at
            // zoom 17 gives 1.
            ZoomClearance = naturalMode >= 0 ? HiZoomLevelThresholds[naturalMode] - zoom : 0;

            // A user toggle lapses once the natural mode moves away from the mode recorded when
            // forcing.
            if (ForcedMode > -1 && NaturalMode != NaturalModeWhenForced)
                IsForcedModeTogglingActive = false;

            int currentMode = NaturalMode;
            int forcedMode = ForcedMode;
            if (PreferredForcedMode > -1)
                forcedMode = PreferredForcedMode;

            // A forced or preferred mode applies only while zoom lies inside that list's min/max
            // range. Outside it, ForcedMode is cleared but PreferredForcedMode stays, so the
            // forcing returns when the zoom does.
            if (forcedMode > -1)
            {
                int minZoom = MinModeZoomLevels[forcedMode];
                int maxZoom = MaxModeZoomLevels[forcedMode];
                if (zoom >= minZoom && zoom <= maxZoom)
                    currentMode = forcedMode;
                else
                    forcedMode = -1;
            }

            ForcedMode = forcedMode;
            CurrentMode = currentMode;

            lock (_DataLock)
            {
                ChartListsInScope.Clear();
                int listCount = ChartsTable.Length;
                for (int mode = 0; mode < listCount; mode++)
                {
                    int minZoom = MinModeZoomLevels[mode];
                    int maxZoom = MaxModeZoomLevels[mode];
                    if (zoom >= minZoom && zoom <= maxZoom)
                        ChartListsInScope.Add(ChartsTable[mode]);
                }

                ChartListsRenderOrder.Clear();
                int lastMode = Math.Min(_maxMode + 1, ChartsTable.Length - 1);
                // For example, VFR with current mode 2 gives lists 2, 3, 4 and then 1, 0 (0 only
                // when _minMode is 0), each kept only if in scope.
                for (int mode = CurrentMode; mode <= lastMode; mode++)
                {
                    var list = ChartsTable[mode];
                    if (ChartListsInScope.Contains(list))
                        ChartListsRenderOrder.Add(list);
                }

                for (int mode = CurrentMode - 1; mode >= _minMode; mode--)
                {
                    var list = ChartsTable[mode];
                    if (ChartListsInScope.Contains(list))
                        ChartListsRenderOrder.Add(list);
                }

                // _chartTypesInScope still holds last frame's types here, so forcing of type 0
                // ends once no chart of that type was in scope.
                if (_isTacForced && !_chartTypesInScope.Contains(0))
                    _isTacForced = false;
            }
        }

        /// <summary>
        /// Picks a chart of the required type (-1 for any), counting streamed charts only when
        /// allowStreamed is set. First choice is any chart with no rank that encloses the whole
        /// view. Otherwise, unless only full-screen matches are wanted, charts with a nonzero rank
        /// compete on rank (only positive ranks can win) and unranked charts compete on overlap
        /// area; whichever wins last is returned.
        /// </summary>
        private ChartInfoM FindBestChart(List<ChartInfoM> chartList, int requiredMode, bool onlyFullScreenMatches, bool allowStreamed)
        {
            // First choice: a chart that covers the whole map scope
            foreach (var chart in chartList)
            {
                if (requiredMode >= 0 && chart.TypeValue != requiredMode)
                    continue;

                if (chart.ImageGeoRectangle.Encloses(_lastMapScope) && chart.VisibilityRank == 0f)
                {
                    if (allowStreamed || chart.IsDownloaded)
                        return chart;
                }
            }

            if (onlyFullScreenMatches)
                return null;

            ChartInfoM bestChart = null;
            float bestRank = 0f;
            long bestArea = 0;
            ChartInfoM rejectedChart = null;
            foreach (var chart in chartList)
            {
                if (!allowStreamed && !chart.IsDownloaded)
                    continue;

                if (requiredMode >= 0 && chart.TypeValue != requiredMode)
                    continue;

                if (!chart.ImageGeoRectangle.Intersects(_lastMapScope))
                    continue;

                GeoRectangle overlap = GeoRectangle.FindIntersection(chart.ImageGeoRectangle, _lastMapScope);
                long area = (long)overlap.GetHeight().BaseUnits * (long)overlap.GetWidth().BaseUnits;
                if (area > 0 && chart.VisibilityRank != 0f)
                {
                    if (chart.VisibilityRank > bestRank)
                    {
                        bestRank = chart.VisibilityRank;
                        bestChart = chart;
                    }
                }
                else if (area > bestArea)
                {
                    // When a type-0 pick is made among several charts, an unranked type-0 chart
                    // that misses the view centre is rejected. This does not apply when type 0 has
                    // been the rendered mode for two or more frames while forced to 0, or when TAC
                    // is forced.
                    if ((LastRenderedMode != 0 || LastRenderModeCount < 2 || ForcedMode != 0) && !_isTacForced && chart.TypeValue == 0
                        && requiredMode == 0 && chartList.Count > 1 && !chart.ImageGeoRectangle.ContainsCoord(_lastMapScope.GetCenter()) && _maxMode > 0)
                    {
                        rejectedChart = chart;
                    }
                    else
                    {
                        bestArea = area;
                        bestChart = chart;
                    }
                }
            }

            // Only the last rejected chart is removed, and it is removed from the list passed in,
            // so the caller's list changes.
            if (rejectedChart != null)
                chartList.Remove(rejectedChart);

            return bestChart;
        }

        /// <summary>
        /// Adds the chart to chartsInScope when it meets the screen area and is not already listed
        /// (in Custom mode, also not a duplicate by position and name). _CheckChartReadability sets
        /// its VisibilityRank first. Its type is recorded only for detailed types up to _maxMode.
        /// </summary>
        private bool CheckIfChartIsInScope(MapProjection projection, ChartInfoM chart, List<ChartInfoM> chartsInScope, List<int> chartTypesInScope, bool isTopMost = false)
        {
            if (!projection.F.ScreenArea.Intersects(chart.ImageGeoRectangle))
                return false;

            if (chartsInScope.Contains(chart))
                return false;

            if (MapMode == RasterMode.Custom)
            {
                foreach (var other in chartsInScope)
                {
                    if (other.CenterLatLon == chart.CenterLatLon && other.BottomRightLatLon == chart.BottomRightLatLon && other.NiceChartName == chart.NiceChartName)
                        return false;
                }
            }

            if (!_CheckChartReadability(chart, projection.MapScale, isTopMost))
                return false;

            chartsInScope.Add(chart);

            if (chartTypesInScope != null && chart.TypeValue <= _maxMode && !chartTypesInScope.Contains(chart.TypeValue))
                chartTypesInScope.Add(chart.TypeValue);

            return true;
        }

        /// <summary>
        /// Ranks only HELO-folder charts, by scaleRatio (map scale over metres per pixel); other
        /// charts keep their rank. Below the threshold (7500, 12000 for the top-most, 20000 when
        /// forced) the rank peaks at 7500 at a ratio of 2500. Above the threshold the chart gets a
        /// tiny rank under 15000 and the negative ratio beyond that, which makes it ineligible as
        /// top-most.
        /// </summary>
        private bool _CheckChartReadability(ChartInfoM chart, int mapScale, bool isTopMost)
        {
            if (chart.CondoFolder != "helo/")
                return true;

            double scaleRatio = mapScale / chart.MetersPerPixel;
            double threshold = isTopMost ? 12000 : 7500;
            if (chart == ForcedTopMostChart || ForcedMode == chart.TypeValue)
                threshold = 20000;

            if (scaleRatio < threshold)
            {
                double rank;
                // Both formulas give 7500 at a ratio of 2500. For example, a ratio of 1000 gives
                // 0.16 * 3000 = 480, and 5000 gives about (1 - 0.063) * 7500 = 7027.
                if (scaleRatio > 2500)
                {
                    double fade = Math.Pow(1 - (20000 - scaleRatio) / 17500, 1.42);
                    rank = (1 - fade) * 7500;
                }
                else
                {
                    rank = Math.Pow(scaleRatio / 2500, 2) * (scaleRatio * 3);
                }

                if (isTopMost)
                    rank *= 1.777;

                chart.VisibilityRank = (float)rank;
                return true;
            }

            if (scaleRatio < 15000)
                chart.VisibilityRank = 1e-05f;
            else
                chart.VisibilityRank = -(float)scaleRatio;

            return true;
        }

        /// <summary>
        /// Counts consecutive frames rendered in the same mode; a change of mode restarts the count
        /// at 1. FindBestChart reads the count.
        /// </summary>
        public int LastRenderedMode
        {
            get { return _lastRenderedMode; }
            set
            {
                if (_lastRenderedMode != value)
                {
                    _lastRenderedMode = value;
                    LastRenderModeCount = 0;
                }
                LastRenderModeCount++;
            }
        }

        /// <summary>
        /// Runs one frame. _Render selects and queues tiles; elevations are then generated for
        /// loaded tiles that lack them until the 70 ms budget set in _Render runs out; finally the
        /// drawing is scheduled. The render plan then lasts 200 ms when no chart rendered, and
        /// otherwise one second per five map frames, up to seven seconds; map frame 12 gives 2
        /// seconds.
        /// </summary>
        public override void Render(Map map)
        {
            int startTicks = Environment.TickCount;
            if (Time.ApplicationTime > _skiaToggleTime)
            {
                _skiaToggleTime = Time.ApplicationTime + Time.FromMilliseconds(1200);
                _useSKIA = true;
            }

            if (CurrentState.Settings.ElevationHighlights.IsFlashing)
                UpdateThrob();

            Terrain2D.UpdateAlertViewAltFt();

            lock (_renderedTiles)
            {
                _renderedTiles.Clear();
                try
                {
                    _Render(map);
                }
                catch (Exception e)
                {
                    Log.ErrorLimited("TileLayer.Render failed: {0}", e);
                }
                // Logging covers one frame only.
                IsLogging = false;

                if (_renderedTiles.Count > 0)
                {
                    foreach (var tile in _renderedTiles)
                    {
                        BitmapCache.Item bci = tile.Item1;
                        if (bci.IsLoaded && !bci.HasElevations && BitmapCache._AreElevationsReady())
                            GenImg.GenerateElevations(bci);

                        if (Time.ApplicationTime > s_TimeToStopProcessing)
                            break;
                    }

                    _GLRenderTiles(map, Environment.TickCount - startTicks);
                }
            }

            LastRenderedMode = CurrentMode;
            if (Time.ApplicationTime > _renderPlanExpiration)
            {
                int delayMs = _chartRenderCount < 1 ? 200 : 1000 * Math.Min(7, AviationMap.Instance.RenderGisMapCount / 5);
                _renderPlanExpiration = Time.ApplicationTime + Time.FromMilliseconds(delayMs);
            }
        }

        /// <summary>
        /// Night mode uses a darker magenta as the transparent colour. The queued tiles are drawn
        /// later in a render task, in reverse order so the first-queued chart ends on top, and the
        /// queue is cleared there under the same lock that Render takes.
        /// </summary>
        private void _GLRenderTiles(Map map, int elapsed1)
        {
            uint transColor = map.IsNightMode ? 0xFF7F007Fu : 0xFFFF00FFu;
            Angle rotation = map.MapInfo.Rotation;
            _waitForGLRendering = Time.ApplicationTime + Time.FromMilliseconds(120);

            AddRenderTask("RenderRasterTiles", null, () =>
            {
                SKCanvas canvas = (SKCanvas)map.ImageManager.BaseCanvas;
                _waitForGLRendering = Time.Zero;

                lock (_renderedTiles)
                {
                    _renderedTiles.Reverse();
                    foreach (var tile in _renderedTiles)
                    {
                        BitmapCache.Item bci = tile.Item1;
                        bci.CurrentRenderable.RenderTile(bci, canvas, tile.Item2, rotation, tile.Item3, transColor, true);
                    }
                    _renderedTiles.Clear();
                }
            });
        }

        /// <summary>
        /// Selects and queues this frame's tiles. Settings are rebuilt when the raster mode, the
        /// registry or the helicopter setting changed. When the scale and forced chart are
        /// unchanged and the plan has not expired, last frame's charts are redrawn. Otherwise the
        /// charts in scope are worked out again, rendered in order and published, the top-most
        /// chart is settled, and the mode bookkeeping is updated.
        /// </summary>
        private void _Render(Map map)
        {
            s_TimeToStopProcessing = Time.ApplicationTime + Time.FromMilliseconds(70);
            if (AviationMap.Instance.RenderGisMapCount == 0)
            {
                Log.Info("TileLayer2.Render() - first called");
                IsAwaitingFirstRender = true;
            }

            ChartInfoM previousTopMost = TopMostChart;
            MapMode = _ConvertMapModeToRasterMode(AviationMap.Instance.MapModeType);
            if (_GetNameForMapMode(MapMode) != MapModeName || ChartsTableRegistry.Count == 0 || _wasHeloChanged)
                _PrepareToRender();

            if (MapMode < RasterMode.VFR && _lastMode.HasValue)
            {
                if ((int)CurrentState.LastNormalMapViewMode < 60)
                {
                    Log.WarnLimited("TileLayer2.Render() - not raster mode: {0}", CurrentState.LastNormalMapViewMode);
                    return;
                }

                RasterMode lastMode = _lastMode.Value;
                LastMinKScale = (lastMode == RasterMode.VFR || lastMode == RasterMode.Custom) ? MinKScale.VFR
                    : lastMode == RasterMode.LowIFR ? MinKScale.IFR_Low : MinKScale.IFR_High;

                if (map.MapInfo.Scale >> 10 < LastMinKScale)
                {
                    Log.WarnLimited("TileLayer2.Render() - too close to render: {0}", map.MapInfo.Scale);
                    return;
                }
            }

            s_LastRenderFrame = CurrentState.AviationMap.RenderGisMapCount;
            // The previous and current layer frames feed RequestData.Priority for tile loading.
            PrevLayerRenderCount = LayerRenderCount;
            LayerRenderCount = s_LastRenderFrame;
            _map = map;
            _coverages.Clear();
            _occludedTiles = 0;
            _misfiredTiles = 0;
            _chartRenderCount = 0;
            _chartsJustRendered.Clear();
            _chartsJustInScope.Clear();
            _chartTypesJustInScope.Clear();

            int renderCount = 0;
            // ReRenderCurrentCharts returns false when the view moved, which falls through to a
            // full selection.
            if (map.MapInfo.Scale == _lastMapScale && Time.ApplicationTime < _renderPlanExpiration
                && ForcedTopMostChart == _lastRenderedForcedTopChart && ReRenderCurrentCharts(map, ref renderCount))
            {
                if (renderCount == 0)
                    Log.WarnLimited("TileLayer2.Render() - Re-rendering Nothing: {0}", renderCount);
                return;
            }

            _lastMapCenterCoord = map.MapInfo.CenterLocation;
            GeoRectangle mapScope = map.MapInfo.ExtendedGeoMbr;
            // The scope shrinks by 6/32 of its size on each side; for example a scope 3,200 units
            // tall loses 600 at the top and 600 at the bottom. Charts then only need to cover this
            // central part to count as enclosing the view.
            Coordinate inset = new Coordinate(Coordinate1.FromBaseUnits(mapScope.GetHeight().BaseUnits * 6 >> 5), Coordinate1.FromBaseUnits(mapScope.GetWidth().BaseUnits * 6 >> 5));
            mapScope.MinCoordinate += inset;
            mapScope.MaxCoordinate -= inset;
            _lastMapScope = mapScope;
            _lastMapRotation = map.MapInfo.Rotation;
            _lastMapScale = map.MapInfo.Scale;
            _lastRenderedForcedTopChart = ForcedTopMostChart;

            ChartInfoM topMost = DetermineChartsInScope(_chartsJustInScope, _chartTypesJustInScope, map.MapInfo.ZoomLevelEquiv, map.MapInfo.Scale, map.Projection);
            if (_chartsJustInScope.Count == 0)
                Log.WarnLimited("TileLayer2.Render() - found no charts in scope: {0}, {1}", AviationMap.Instance.CenterLocation, _GetModeName());

            _use64BitKludge = null;
            _areAnyChartsDownloaded = false;
            foreach (var chart in _chartsJustInScope)
            {
                if (chart.IsDownloaded)
                {
                    _areAnyChartsDownloaded = true;
                    break;
                }
            }

            if (IsLogging)
                Log.Info($"FBCL1: {_chartsJustInScope.Count}, {_chartTypesJustInScope.Count}, {_areAnyChartsDownloaded}");

            // Charts render in scope order with the top-most first. Each later chart skips tiles
            // that an earlier chart's area already covers, so earlier charts stay on top.
            foreach (var chart in _chartsJustInScope)
            {
                if (RenderChartInScope(map, chart))
                {
                    if (IsLogging)
                        Log.Info($"FBCL2a-Render SUCCEES: {chart}");

                    if (map.AbortRendering)
                    {
                        if (IsLogging)
                            Log.Info($"FBCL2b-abort rendering: {chart}");

                        // On abort, the plan is expired on the next tick so the next frame selects
                        // again. This frame's lists are not published.
                        Platform.Instance.ExecuteOnNextTick(() => { _renderPlanExpiration = Time.Zero; });
                        return;
                    }

                    if (topMost == null)
                        topMost = chart;

                    renderCount++;
                }
                else if (IsLogging)
                {
                    Log.Info($"FBCL2c-failed render: {chart}");
                }
            }

            if (_chartsJustRendered.Count == 0)
            {
                // Warns at most every 3 seconds, starting once the clock passes the initial 7
                // seconds, until the first chart renders.
                if (!_hasRenderedChart && AviationMap.Instance.RenderGisMapCount > 0 && Time.ApplicationTime > _timeForNextNoChartWarning)
                {
                    if (_timeForNextNoChartWarning.Milliseconds > 0)
                    {
                        Log.WarnLimited("TileLayer2.Render() - no charts rendered: {0}, {1}", _chartsJustInScope.Count, renderCount);
                        IsAwaitingFirstRender = false;
                        _timeForNextNoChartWarning = Time.ApplicationTime + Time.FromSeconds(3);
                    }
                    else
                    {
                        _timeForNextNoChartWarning = Time.ApplicationTime + Time.FromSeconds(5);
                    }
                }
            }
            else if (!_hasRenderedChart)
            {
                IsAwaitingFirstRender = false;
                _hasRenderedChart = true;
                Log.Info("TileLayer2.Render() - first successful Render: {0}, {1}, {2}", renderCount, _chartsJustRendered.Count, _chartsJustInScope.Count);
            }

            // Swap the 'just' lists with the published ones
            var swapList = ChartsRendered;
            ChartsRendered = _chartsJustRendered;
            _chartsJustRendered = swapList;

            swapList = ChartsInScope;
            ChartsInScope = _chartsJustInScope;
            _chartsJustInScope = swapList;

            // Peers are charts of the top-most chart's type that overlap the view; they feed the
            // seam toggle menu.
            if (ChartsInScope.Count < 2 || TopMostChart == null)
            {
                PeerOptions.Clear();
            }
            else
            {
                _peerOptions.Clear();
                foreach (var chart in ChartsInScope)
                {
                    if (chart.TypeValue == TopMostChart.TypeValue && chart.ImageGeoRectangle.Intersects(_lastMapScope))
                        _peerOptions.Add(chart);
                }

                swapList = PeerOptions;
                PeerOptions = _peerOptions;
                _peerOptions = swapList;
            }

            // Type lists are swapped like the chart lists, so _chartTypesInScope holds this
            // frame's types.
            var swapTypes = _chartTypesJustInScope;
            _chartTypesJustInScope = _chartTypesInScope;
            _chartTypesInScope = swapTypes;

            // Without a user-chosen chart, the top-most is picked again from the charts actually
            // rendered: current mode first, then natural mode, then any type, with the last two
            // tried only when no top-most exists. Streamed charts are allowed while online.
            if (ForcedTopMostChart == null && ChartsRendered.Count > 0)
            {
                bool onlyFullScreenMatches = topMost != null && topMost.ImageGeoRectangle.Intersects(_lastMapScope);
                ChartInfoM bestChart = null;
                bool allowStreamed = StreamingManager.Instance.IsInternetConnected;
                while (true)
                {
                    bestChart = FindBestChart(ChartsRendered, CurrentMode, onlyFullScreenMatches, allowStreamed);
                    if (topMost == null && bestChart == null)
                    {
                        if (CurrentMode != NaturalMode)
                            bestChart = FindBestChart(ChartsRendered, NaturalMode, onlyFullScreenMatches, allowStreamed);

                        if (bestChart == null)
                            bestChart = FindBestChart(ChartsRendered, -1, onlyFullScreenMatches, allowStreamed);
                    }

                    if (bestChart != null || allowStreamed || !StreamingManager.Instance.IsInternetConnected)
                        break;

                    allowStreamed = !allowStreamed;
                }

                if (bestChart != null && bestChart != topMost)
                    topMost = bestChart;
            }

            // A change of top-most expires the plan and marks the map changed, so the next frame
            // rebuilds around the new chart.
            TopMostChart = topMost;
            if (previousTopMost != TopMostChart)
            {
                _renderPlanExpiration = Time.Zero;
                CurrentState.AviationMap.SetMapChanged("RasterMapMode.Toggled");
                if (IsVisible && TopMostChart != null)
                    AviationMap.Instance.ShowZoomLevel();
            }

            if (map.MapInfo.ZoomLevel != _lastZoomLevel)
                _lastZoomLevel = map.MapInfo.ZoomLevel;

            _CheckFillGaps(map);

            // A forced mode, or mode 0, that rendered nothing this frame is dropped: ForcedMode is
            // cleared and mode 0 moves to 1.
            if (ForcedMode > -1 || CurrentMode == 0)
            {
                bool isCurrentModeRendered = false;
                foreach (var chart in ChartsRendered)
                {
                    if (chart.TypeValue == CurrentMode)
                    {
                        isCurrentModeRendered = true;
                        break;
                    }
                }

                if (!isCurrentModeRendered)
                {
                    ForcedMode = -1;
                    if (CurrentMode == 0)
                        CurrentMode = 1;
                }
            }

            bool isCurrentModeItemRendered = false;
            int highestDetailRendered = int.MaxValue;
            bool isMode1Rendered = false;
            foreach (var chart in ChartsRendered)
            {
                if (chart.TypeValue < highestDetailRendered)
                    highestDetailRendered = chart.TypeValue;

                isMode1Rendered |= chart.TypeValue == 1;
                if (chart.TypeValue == _currentMode)
                    isCurrentModeItemRendered = true;
            }

            _highestDetailRendered = highestDetailRendered;
            _isCurrentModeItemRendered = isCurrentModeItemRendered;
            // If the current detailed mode rendered nothing but type 0 or 1 did, the current mode
            // falls back to 1. The displayed detail is raised from 0 to 1 when type 1 also
            // rendered.
            if (!_isCurrentModeItemRendered && _highestDetailRendered <= 1 && _currentMode > 1 && _currentMode <= _maxMode)
            {
                if (_highestDetailRendered < 1 && isMode1Rendered)
                    _highestDetailRendered = 1;

                CurrentMode = 1;
            }
        }

        /// <summary>
        /// Fills chartsInScope in render order and returns the top-most chart. The candidate
        /// top-most, a forced chart or else last frame's, is checked first and dropped when it is
        /// out of scope, ranked negative, or, for an unforced type-0 chart, not under the screen
        /// centre. Then each list adds last frame's rendered charts of its type before the rest, a
        /// best chart is picked when needed and moved to the front, and slot 1 is swapped for a
        /// same-type chart that encloses the view.
        /// </summary>
        public ChartInfoM DetermineChartsInScope(List<ChartInfoM> chartsInScope, List<int> chartTypesInScope, int zoomLevelEquiv, int mapScale, MapProjection projection)
        {
            _ConfigureChartListOrder(zoomLevelEquiv, mapScale);

            // A forced chart is released when its type no longer matches the current mode and it
            // was not in scope last frame, or when no mode is forced and its type differs from the
            // natural mode.
            if (ForcedTopMostChart != null && ForcedTopMostChart.TypeValue != CurrentMode && !ChartsInScope.Contains(ForcedTopMostChart))
                ForcedTopMostChart = null;

            if (ForcedTopMostChart != null && ForcedMode < 0 && ForcedTopMostChart.TypeValue != NaturalMode)
                ForcedTopMostChart = null;

            ChartInfoM topMost = ForcedTopMostChart ?? TopMostChart;
            if (topMost != null && topMost.TypeValue != CurrentMode && topMost != ForcedTopMostChart)
                topMost = null;

            if (topMost != null)
            {
                if (!CheckIfChartIsInScope(projection, topMost, chartsInScope, chartTypesInScope, true) || topMost.VisibilityRank < 0f)
                {
                    ForcedTopMostChart = null;
                    topMost = null;
                }
                else if (ForcedTopMostChart == null && topMost.TypeValue == 0 && !topMost.ImageGeoRectangle.ContainsCoord(projection.F.ScreenArea.GetCenter()))
                {
                    topMost = null;
                }
            }

            lock (_DataLock)
            {
                foreach (var chartList in ChartListsRenderOrder)
                {
                    if (chartList.Count == 0)
                        continue;

                    // Each table list holds one chart type, so its first chart gives the type for
                    // the whole list.
                    int typeValue = chartList[0].TypeValue;
                    foreach (var chart in ChartsRendered)
                    {
                        if (chart != topMost && chart.TypeValue == typeValue && chart.MapMode == MapMode)
                            CheckIfChartIsInScope(projection, chart, chartsInScope, chartTypesInScope);
                    }

                    foreach (var chart in chartList)
                    {
                        if (chart != topMost)
                            CheckIfChartIsInScope(projection, chart, chartsInScope, chartTypesInScope);
                    }
                }

                // A new pick is made when there is no candidate, or when an unforced candidate has
                // a positive rank (a ranked HELO chart). The search covers the current mode, then
                // each coarser mode up to _maxMode, then any type.
                if (topMost == null || (topMost.VisibilityRank > 0f && ForcedTopMostChart == null))
                {
                    bool allowStreamed = StreamingManager.Instance.IsInternetConnected;
                    while (true)
                    {
                        topMost = FindBestChart(chartsInScope, CurrentMode, false, allowStreamed);
                        for (int mode = CurrentMode + 1; topMost == null && mode <= _maxMode; mode++)
                            topMost = FindBestChart(chartsInScope, mode, false, allowStreamed);

                        if (topMost == null)
                            topMost = FindBestChart(chartsInScope, -1, false, allowStreamed);

                        if (topMost != null || allowStreamed || !StreamingManager.Instance.IsInternetConnected)
                            break;

                        allowStreamed = !allowStreamed;
                    }
                }

                if (CenterMapOnNextRender)
                {
                    CenterMapOnNextRender = false;
                    // Only for an empty Custom map: centres on the first chart of the first render
                    // list and passes a factor that brings the chart's height to between 0.7 and
                    // 1.4 of the view; a chart half the view's height gives 0.5/0.7, about 0.71.
                    if (topMost == null && chartsInScope.Count == 0 && MapMode == RasterMode.Custom && ChartListsRenderOrder.Count > 0)
                    {
                        var firstList = ChartListsRenderOrder[0];
                        if (firstList.Count > 0)
                        {
                            ChartInfoM chart = firstList[0];
                            double scaleFactor = 1;
                            double heightRatio = chart.ImageGeoRectangle.GetHeight().Degrees / AviationMap.Instance._map.MapInfo.ExtendedGeoMbr.GetHeight().Degrees;
                            if (heightRatio < 0.7)
                                scaleFactor = heightRatio / 0.7;
                            else if (heightRatio > 1.4)
                                scaleFactor = heightRatio / 1.4;

                            AviationMap.Instance.TrackingAirplane = false;
                            AviationMap.Instance.SetModifiedCenterLocation(chart.CenterLatLon, scaleFactor);
                        }
                    }
                }

                // The top-most chart is moved to the front so it renders first and stays on top.
                if (chartsInScope.Count > 0 && topMost != null)
                {
                    int index = chartsInScope.IndexOf(topMost);
                    if (index > 0)
                    {
                        chartsInScope.RemoveAt(index);
                        chartsInScope.Insert(0, topMost);
                    }
                }

                // When the second chart does not enclose the view, the first later chart of the
                // same type that does takes its place.
                if (chartsInScope.Count >= 3)
                {
                    int secondType = chartsInScope[1].TypeValue;
                    if (!chartsInScope[1].ImageGeoRectangle.Encloses(_lastMapScope))
                    {
                        for (int i = 2; i < chartsInScope.Count; i++)
                        {
                            if (chartsInScope[i].TypeValue == secondType && chartsInScope[i].ImageGeoRectangle.Encloses(_lastMapScope))
                            {
                                ChartInfoM swap = chartsInScope[i];
                                chartsInScope[i] = chartsInScope[1];
                                chartsInScope[1] = swap;
                                break;
                            }
                        }
                    }
                }
            }

            return topMost;
        }

        /// <summary>
        /// Redraws last frame's rendered charts without selecting again while the view has not
        /// moved, meaning the same centre and rotation, or the old centre now within 5 pixels of
        /// the screen centre and rotation within 2 degrees. Returns false when the view moved or
        /// nothing rendered.
        /// </summary>
        private bool ReRenderCurrentCharts(Map map, ref int renderCount)
        {
            int centerX = Constants.Width >> 1;
            int centerY = Constants.Height >> 1;
            bool isSameView = map.MapInfo.CenterLocation == _lastMapCenterCoord && map.MapInfo.Rotation == _lastMapRotation;
            if (!isSameView)
            {
                map.Projection.CoordToScreenXY_PreciseF(_lastMapCenterCoord, out float x, out float y);
                float dx = Math.Abs(x - centerX);
                float dy = Math.Abs(y - centerY);
                Angle rotationDelta = map.MapInfo.Rotation - _lastMapRotation;
                if (dx < 5f && dy < 5f && Math.Abs(rotationDelta.Degrees) <= 2)
                    isSameView = true;
            }

            if (isSameView)
            {
                foreach (var chart in ChartsRendered)
                {
                    if (CheckIfChartIsInScope(map.Projection, chart, _chartsJustInScope, _chartTypesJustInScope, chart == TopMostChart) && RenderChartInScope(map, chart))
                        renderCount++;
                }

                if (renderCount > 0)
                {
                    _CheckFillGaps(map);
                    return true;
                }
            }

            return false;
        }

        private void _CheckFillGaps(Map map)
        {
        }

        private bool RenderChartInScope(Map map, ChartInfoM chart)
        {
            // A chart more detailed (lower type value) than the first rendered chart is skipped
            // when both its corners lie inside a coarser chart already rendered, because that
            // chart is drawn over it.
            if (_chartsJustRendered.Count > 0 && chart.TypeValue < _chartsJustRendered[0].TypeValue)
            {
                foreach (var rendered in _chartsJustRendered)
                {
                    if (chart.TypeValue < rendered.TypeValue && rendered.ImageGeoRectangle.ContainsCoord(chart.TopLeftLatLon) && rendered.ImageGeoRectangle.ContainsCoord(chart.BottomRightLatLon))
                    {
                        if (IsLogging)
                            Log.Info($"FBCL3b-full contained already!: {rendered}, {chart}");
                        return false;
                    }
                }
            }

            // The projection is computed at the current scale with no rotation to get the screen
            // pixel size, and from that the chart's closest zoom level; -1 means the chart has no
            // usable level.
            UtilityProjection.PreCompute(map.MapInfo.ZoomLevel, map.MapInfo.CenterLocation, Constants.Width, Constants.Height, 3272d, map.MapInfo.Scale, Angle.Zero);
            int bestZoomLevel = chart.FindClosestZoomLevel(Coordinate1.FromBaseUnits((int)Math.Round(UtilityProjection.PixelSizeLg_BU)));
            if (bestZoomLevel == -1)
            {
                if (IsLogging)
                    Log.Info($"FBCL3c-no Best Zoom!: {map.MapInfo.ZoomLevel}, {map.MapInfo.CenterLocation}, {Constants.Width} x {Constants.Height}, {map.MapInfo.Scale}, {chart}");
                return false;
            }

            // pixelScale is the ratio of chart pixel size to screen pixel size, so 1.25 draws
            // tiles 25% larger. pixelTolerance is the scale error that amounts to one pixel across
            // the chart's width; for example a width of 10,000 at scale 1 gives 0.0001.
            double pixelScale = chart.ZoomLevelPixelSizesLgBU[bestZoomLevel] / UtilityProjection.PixelSizeLg_BU;
            double pixelTolerance = 1.0 / (pixelScale * chart.ImageWidth);
            chart.LastZoomLevel = bestZoomLevel;
            if (IsLogging)
                Log.Info($"FBCL3d-Best Zoom!:{bestZoomLevel}, {pixelScale}, {chart}");

            if (RenderChart(map, chart, bestZoomLevel, pixelScale))
            {
                if (IsLogging)
                    Log.Info($"FBCL3e-success!:{bestZoomLevel}, {pixelScale}, {chart}");

                _chartsJustRendered.Add(chart);
                if (TopMostChart == null)
                    TopMostChart = chart;

                double scalingError = Math.Abs(pixelScale - 1.0);
                chart.LastScalingError = (float)scalingError;

                // For the top-most chart, a scale error above 0.7 pixel across the chart width,
                // but below 0.3 (0.412 beyond scale 700,000), schedules a snap of the map scale to
                // the chart's zoom level after 300 ms.
                if (chart == TopMostChart && !DisableSnap && !map.QuickDrawMode)
                {
                    double threshold = 0.7 * pixelTolerance;
                    if (scalingError > threshold && !map.AbortRendering)
                    {
                        AviationMap avMap = AviationMap.Instance;
                        double prevScale = Time.ApplicationTime < avMap.PrevScaleExpiration ? avMap.PrevScale : 0;
                        double maxSnapError = map.MapInfo.Scale > 700000 ? 0.412 : 0.3;
                        bool shouldSnap = scalingError < maxSnapError && avMap.Scale < AviationMap.MaximumScale;

                        // At the chart's first zoom level, a snap that would raise the scale is
                        // not attempted.
                        if (shouldSnap && bestZoomLevel <= 0 && SnapScaleToBestZoomLevel(bestZoomLevel, chart, UtilityProjection, avMap.Scale) > avMap.Scale)
                            shouldSnap = false;

                        if (shouldSnap)
                        {
                            ChartInfoM expectedTopMostChart = TopMostChart;
                            int expectedScale = map.MapInfo.Scale;
                            // The delayed action gives up if the scale or top-most chart changed,
                            // or if quick-draw mode is on or the mouse is down, since the snap was
                            // computed for the old view.
                            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(300), () =>
                            {
                                if (avMap.Scale != expectedScale || expectedTopMostChart != TopMostChart || avMap.QuickDrawMode || avMap.MouseIsDown)
                                    return;

                                int newScale = SnapScaleToBestZoomLevel(bestZoomLevel, chart, UtilityProjection, avMap.Scale);
                                if (newScale > avMap.Scale && bestZoomLevel == 0)
                                    return;

                                // When the snap would land within 1% of the scale just left, it
                                // steps one zoom level further in the same direction instead, so
                                // the map does not bounce back; it stops at either end of the
                                // chart's levels.
                                if (prevScale > 0 && Math.Abs(newScale / prevScale - 1.0) < 0.01)
                                {
                                    // We'd just bounce back to the previous scale, so move to the next zoom level instead
                                    if (newScale > expectedScale)
                                    {
                                        if (bestZoomLevel <= 0)
                                            return;
                                        newScale = SnapScaleToBestZoomLevel(bestZoomLevel - 1, chart, UtilityProjection, avMap.Scale);
                                    }
                                    else if (newScale < expectedScale)
                                    {
                                        if (bestZoomLevel >= chart.ZoomLevelFactors.Length - 1)
                                            return;
                                        newScale = SnapScaleToBestZoomLevel(bestZoomLevel + 1, chart, UtilityProjection, avMap.Scale);
                                    }
                                }

                                // Applied only when the new scale differs from the current one by
                                // more than the 0.7-pixel threshold.
                                if (Math.Abs((double)newScale / (double)avMap.Scale - 1.0) > threshold)
                                    _SetMapScale(newScale);
                            });
                        }
                    }
                }

                return true;
            }

            // A top-most chart that rendered nothing is cleared so the next selection picks again.
            if (chart == TopMostChart)
            {
                if (!StreamingManager.WasStreamingActive)
                    Log.WarnLimited(40, "RenderTopMostChart- failed(): {0}", TopMostChart);
                TopMostChart = null;
            }

            return false;
        }

        /// <summary>
        /// Returns the projection's scale after looking for a scale at which the chart level draws
        /// at about one chart pixel per screen pixel, within half a pixel across its width. It
        /// starts from a scale remembered for the level, or the current scale times pixelScale, and
        /// refines up to 12 times. A newly found scale, rounded and capped at
        /// AviationMap.MaximumScale, is stored for the level.
        /// </summary>
        public int SnapScaleToBestZoomLevel(int bestZoomLevel, ChartInfoM chart, MapProjection prj, int nextScale)
        {
            if (bestZoomLevel != -1)
            {
                if (prj.MapScale != nextScale)
                    prj.PreCompute((double)nextScale);

                double pixelScale = chart.ZoomLevelPixelSizesLgBU[bestZoomLevel] / prj.PixelSizeLg_BU;
                double pixelTolerance = 1.0 / (pixelScale * chart.ImageWidth);
                chart.LastZoomLevel = bestZoomLevel;
                double scalingError = Math.Abs(pixelScale - 1.0);
                bool hasKnownScale = chart.ZoomLevelMapScales[bestZoomLevel] != 0;
                double threshold = 0.5 * pixelTolerance;

                if (scalingError > threshold)
                {
                    int mapScale = prj.MapScale;
                    double scale = chart.ZoomLevelMapScales[bestZoomLevel];
                    if (scale <= 0)
                        scale = mapScale * pixelScale;

                    // Past the chart's last level with a known scale, a larger requested scale is
                    // kept as it is.
                    if (hasKnownScale && nextScale > scale && bestZoomLevel >= chart.ZoomLevelMapScales.Length - 1)
                    {
                        scale = nextScale;
                    }
                    else
                    {
                        int step = 0;
                        int tries = 0;
                        while (true)
                        {
                            prj.PreCompute(scale);
                            pixelScale = chart.ZoomLevelPixelSizesLgBU[bestZoomLevel] / prj.PixelSizeLg_BU;
                            scalingError = Math.Abs(pixelScale - 1.0);
                            if (++tries > 12 || scalingError <= threshold)
                                break;

                            // Damped update that moves toward scale times pixelScale with weight
                            // 5/(7 + step). For example, scale 100,000 with pixelScale 1.1 at step
                            // 0 gives (200,000 + 550,000)/7, about 107,143.
                            scale = ((2 + step) * scale + 5.0 * scale * pixelScale) / (step + 7);
                            step++;
                        }
                    }

                    int newScale = (int)Math.Round(scale);
                    if (newScale > AviationMap.MaximumScale)
                        newScale = AviationMap.MaximumScale;

                    if (!hasKnownScale)
                        chart.ZoomLevelMapScales[bestZoomLevel] = newScale;
                }

                chart.LastScalingError = (float)scalingError;
            }

            // The projection is left at the last scale computed, which is what is returned.
            return prj.MapScale;
        }

        /// <summary>
        /// Converts the scale to a zoom level at the map centre's latitude (scaled by its cosine).
        /// That zoom and the current mode are made sticky for exactly this scale, the render in
        /// progress is aborted, and the new scale is applied.
        /// </summary>
        private void _SetMapScale(int newScale)
        {
            if (AviationMap.Instance.Scale == newScale)
                return;

            AviationMap avMap = AviationMap.Instance;
            Coordinate center = avMap.CenterLocation;
            int adjustedScale = (int)(center.Latitude.CosOf() * newScale);
            int zoomLevel = avMap.DetermineZoomLevelForScale(adjustedScale);
            MakeMapModeSticky(zoomLevel, newScale, CurrentMode);
            avMap.AbortInProgressRender("SetMapScale");
            AviationMap.Instance.SetScale(newScale);
        }

        /// <summary>
        /// Works in the screen's unrotated frame: the chart's top-left and the screen corners are
        /// rotated by the negative map rotation, and the screen's bounding box is taken. From that
        /// it derives the first and last tile indices that can touch the box, clamped to the
        /// chart's tile grid.
        /// </summary>
        private void FindVisibleTiles(Map map, System.Drawing.PointF topLeftPoint, double scaledTileSize, float imageWidth, float imageHeight,
            out System.Drawing.Point firstTile, out System.Drawing.Point lastTile, out int maxTileX, out int maxTileY)
        {
            double invTileSize = 1.0 / scaledTileSize;
            MapProjection projection = map.Projection;
            System.Drawing.PointF origin = this.RotatePoint(projection, topLeftPoint.X, topLeftPoint.Y);
            int screenWidth = map.ImageManager.Size.Width;
            int screenHeight = map.ImageManager.Size.Height;

            System.Drawing.PointF topLeft = new System.Drawing.PointF(0f, 0f);
            System.Drawing.PointF topRight = this.RotatePoint(projection, (float)screenWidth, 0f);
            System.Drawing.PointF bottomLeft = this.RotatePoint(projection, 0f, (float)screenHeight);
            System.Drawing.PointF bottomRight = this.RotatePoint(projection, (float)screenWidth, (float)screenHeight);
            System.Drawing.RectangleF screenRect = FindEnclosingRectangle(topLeft, topRight, bottomLeft, bottomRight);

            origin.X -= screenRect.X;
            origin.Y -= screenRect.Y;
            screenRect.X = 0f;
            screenRect.Y = 0f;

            firstTile = new System.Drawing.Point();
            // For example, a chart origin 600 px left of the box with 256 px tiles gives max(0, -1
            // + 2.34), which truncates to 1.
            firstTile.X = (int)Math.Max(0f, -1f - (float)(origin.X * invTileSize));
            firstTile.Y = (int)Math.Max(0f, -1f - (float)(origin.Y * invTileSize));

            System.Drawing.PointF firstTileOrigin = new System.Drawing.PointF(
                (float)(firstTile.X * scaledTileSize + origin.X),
                (float)(firstTile.Y * scaledTileSize + origin.Y));

            lastTile = new System.Drawing.Point();
            // Counted in chart pixels with the unscaled tile size; for example, an image 1000 px
            // wide has tiles 0 to 3.
            maxTileX = (int)Math.Ceiling(imageWidth * InvTileSize) - 1;
            maxTileY = (int)Math.Ceiling(imageHeight * InvTileSize) - 1;
            lastTile.X = (int)Math.Min((float)maxTileX, 1f + (float)((screenRect.Width - firstTileOrigin.X) * invTileSize + firstTile.X));
            lastTile.Y = (int)Math.Min((float)maxTileY, 1f + (float)((screenRect.Height - firstTileOrigin.Y) * invTileSize + firstTile.Y));
        }

        private bool RenderChart(Map map, ChartInfoM chart, int zoomLevel, double pixelScale)
        {
            // Scales within 0.05% of 1 are treated as exactly 1. A rendered chart's area joins
            // _coverages so later charts skip tiles it fully covers.
            if (Math.Abs(pixelScale - 1.0) < 0.0005)
                pixelScale = 1.0;

            chart.LastPixelScale = pixelScale;
            bool isRendered = _RenderChart(map, chart, zoomLevel, pixelScale);
            if (isRendered)
            {
                _coverages.Add(chart.ImageGeoRectangle);
                _chartRenderCount++;
            }

            return isRendered;
        }

        /// <summary>
        /// Walks the chart's visible tile grid row by row. The screen position steps with rotated
        /// column and row vectors, and the geographic position steps by one tile of the chart's
        /// pixel size. Each tile not fully covered by an earlier chart, and whose centre lies
        /// within the margin, is fetched from BitmapCache and, once it has pixels, queued with its
        /// screen rectangle. Returns true when at least one tile was queued.
        /// </summary>
        private bool _RenderChart(Map map, ChartInfoM chart, int zoomLevel, double scaleFactor)
        {
            float scale = (float)scaleFactor;
            CondoFile.BinFileIndex condoFile = BitmapCache.GetCondoFile(chart);
            int screenWidth = map.ImageManager.Size.Width;
            int screenHeight = map.ImageManager.Size.Height;
            float imageWidth = (float)Math.Round(chart.ImageWidth * chart.ZoomLevelFactors[zoomLevel]);
            float imageHeight = (float)Math.Round(chart.ImageHeight * chart.ZoomLevelFactors[zoomLevel]);
            double tileSize = TILE_SIZE * scaleFactor;
            double halfTileSize = tileSize * 0.5;

            Coordinate topLeftCoord = Coordinate.FromRadians_DontNormalize(chart.TopLeftLatLon.Latitude.Radians, chart.TopLeftLatLon.Longitude.Radians);
            map.Projection.CoordToScreenXY_Precise(topLeftCoord, out float topLeftX, out float topLeftY);
            System.Drawing.PointF topLeft = new System.Drawing.PointF(topLeftX, topLeftY);

            // Tiles whose center falls outside this margin around the screen are skipped
            float margin = (float)(0.71 * tileSize);
            // 0.71 tile is slightly more than half a tile's diagonal (0.707 tile).
            float minX = -margin;
            float maxX = screenWidth + margin;
            float minY = -margin;
            float maxY = screenHeight + margin;

            FindVisibleTiles(map, topLeft, tileSize, imageWidth, imageHeight, out System.Drawing.Point firstTile, out System.Drawing.Point lastTile, out int maxTileX, out int maxTileY);

            Angle rotation = Angle.FromBaseUnits(map.MapInfo.Rotation.BaseUnits);
            double sin = rotation.SinOf();
            double cos = rotation.CosOf();
            // Column steps move along the rotated x axis and row steps along the rotated y axis,
            // each one scaled tile long.
            double colStepX = tileSize * cos;
            double colStepY = tileSize * sin;
            double rowStepY = tileSize * cos;
            double rowStepX = -(tileSize * sin);

            double tileX = firstTile.X * colStepX + firstTile.Y * rowStepX + topLeft.X;
            double tileY = firstTile.X * colStepY + firstTile.Y * rowStepY + topLeft.Y;
            tileX = (float)tileX;
            tileY = (float)tileY;
            double rowStartX = tileX;
            double rowStartY = tileY;
            int renderedCount = 0;

            double rotationRadians = map.MapInfo.Rotation.InRadians();
            double sinRot = Math.Sin(rotationRadians);
            double cosRot = Math.Cos(rotationRadians);

            BitmapCache.PurgeFailedLoads();
            // When offline with some chart downloaded, tiles not yet loaded are left out instead
            // of drawn as placeholders.
            bool skipUnloadedTiles = _areAnyChartsDownloaded && !StreamingManager.Instance.IsInternetConnected;
            bool hasCoverages = _coverages.Count > 0;

            double pixelSizeLonBU = chart.ZoomLevelPixelSizesLgBU[zoomLevel];
            double zoomFactor = chart.ZoomLevelFactors[zoomLevel];
            double pixelSizeLatBU = chart.ImageGeoRectangle.GetHeight().BaseUnits / (chart.ImageHeight * zoomFactor);
            // One tile south (negative latitude) and one tile east in base units.
            Coordinate.Double tileStep = Coordinate.Double.FromBaseUnits(TILE_SIZE * -pixelSizeLatBU, pixelSizeLonBU * TILE_SIZE);

            Coordinate.Double rowStart = (Coordinate.Double)topLeftCoord;
            rowStart.LatBU += firstTile.Y * tileStep.LatBU;
            rowStart.LonBU += firstTile.X * tileStep.LonBU;
            Coordinate.Double tileMin = rowStart;
            Coordinate.Double tileMax = rowStart;

            double centerOffsetX = halfTileSize * cos - halfTileSize * sin;
            double centerOffsetY = halfTileSize * sin + halfTileSize * cos;
            float rowBottomOffsetX = (float)(-tileSize * sin);
            float rowBottomOffsetY = (float)(tileSize * cos);

            // Tiles in the inner part of the map get loading priority
            Coordinate priorityAreaSize = map.MapInfo.ExtendedGeoMbr.GetSize();
            // Uses 7/8 of the extended map size around its centre; for example 8000 units become
            // 7000.
            priorityAreaSize.Latitude.BaseUnits = priorityAreaSize.Latitude.BaseUnits * 7 >> 3;
            priorityAreaSize.Longitude.BaseUnits = priorityAreaSize.Longitude.BaseUnits * 7 >> 3;
            GeoRectangle priorityArea = GeoRectangle.FromCenterAndSize(map.MapInfo.ExtendedGeoMbr.GetCenter(), priorityAreaSize);

            // Row-bottom latitudes are cached per zoom level and row. A row's value is worked out
            // once from the screen position of its bottom-left corner and then reused.
            chart.InitRowBottomCoordsForLOD(zoomLevel, maxTileY + 1);

            for (int row = firstTile.Y; row <= lastTile.Y; row++)
            {
                tileMin.LonBU = rowStart.LonBU;
                tileMax.LatBU = tileMin.LatBU;
                tileMax.LonBU = tileMin.LonBU + tileStep.LonBU;

                double rowBottomLat;
                if (!chart.GetLatitudeForRowBottom(zoomLevel, row, out rowBottomLat))
                {
                    map.Projection.ScreenXYToCoord_PreciseD(tileX + rowBottomOffsetX, tileY + rowBottomOffsetY, out Coordinate.Double rowBottomCoord);
                    rowBottomLat = rowBottomCoord.LatBU;
                    chart.AddLatitudeForRowBottom(zoomLevel, row, rowBottomLat);
                }
                tileMin.LatBU = rowBottomLat;

                for (int col = firstTile.X; col <= lastTile.X; col++)
                {
                    GeoRectangle tileArea = new GeoRectangle((Coordinate)tileMin, (Coordinate)tileMax);
                    bool isOccluded = false;
                    // A tile whose area lies fully inside an already rendered chart is counted as
                    // occluded and skipped.
                    if (hasCoverages)
                    {
                        foreach (var coverage in _coverages)
                        {
                            if (coverage.Contains(tileArea))
                            {
                                isOccluded = true;
                                break;
                            }
                        }
                    }

                    if (isOccluded)
                    {
                        _occludedTiles++;
                    }
                    else
                    {
                        int centerX = (int)Math.Round(tileX + centerOffsetX);
                        int centerY = (int)Math.Round(tileY + centerOffsetY);
                        if (centerX > minX && centerX < maxX && centerY > minY && centerY < maxY)
                        {
                            // The tile name is the zoom level + 1 in hex, followed by a two-digit
                            // hex column and row; for example level 0, column 10, row 3 gives
                            // "10a03".
                            string filename = (zoomLevel + 1).ToString("x") + col.ToString("x2") + row.ToString("x2");
                            bool isCached = false;
                            // Night tiles use a darken factor of 128, which also gives them a
                            // separate cache key.
                            byte darkenFactor = CurrentState.IsNightMode ? (byte)128 : (byte)0;
                            BitmapCache.Item bci = BitmapCache.BitmapGet(condoFile, filename, ref isCached, darkenFactor, tileArea);
                            TileData td = bci.Data;
                            bool isPriority = priorityArea.Contains(tileArea);
                            bci.PriorityFrame = isPriority ? LayerRenderCount : 0;

                            // Tiles still loading are drawn with their placeholder, unless offline
                            // drawing of unloaded tiles was turned off above.
                            if (bci.IsLoaded || !skipUnloadedTiles)
                            {
                                // A tile with no pixel data yet (zero width or no block pointer)
                                // is counted as misfired and not queued.
                                if (td.Width <= 0 || td.PixPtr == IntPtr.Zero)
                                {
                                    _misfiredTiles++;
                                }
                                else
                                {
                                    System.Drawing.Rectangle srcRect = new System.Drawing.Rectangle(0, 0, td.Width, td.Height);
                                    // The centre is checked again with the tile's real size, since
                                    // tiles at a chart's edge can be smaller than 256 pixels.
                                    double halfWidth = td.Width * scaleFactor * 0.5;
                                    double halfHeight = td.Height * scaleFactor * 0.5;
                                    double offsetX = halfWidth * cos - halfHeight * sin;
                                    double offsetY = halfWidth * sin + halfHeight * cos;
                                    float tileCenterX = (float)(tileX + offsetX);
                                    float tileCenterY = (float)(tileY + offsetY);

                                    if (tileCenterX <= minX || tileCenterX >= maxX || tileCenterY <= minY || tileCenterY >= maxY)
                                    {
                                        _misfiredTiles++;
                                    }
                                    else
                                    {
                                        renderedCount++;
                                        System.Drawing.PointF tileCenter = new System.Drawing.PointF(tileCenterX, tileCenterY);
                                        System.Drawing.PointF tileOrigin = new System.Drawing.PointF((float)tileX, (float)tileY);
                                        System.Drawing.RectangleF bounds = FindBoundingRect(tileCenter, scaleFactor, srcRect.Width, srcRect.Height, sinRot, cosRot, ref _rotatedPoints);

                                        // The rotated bounds are widened by a pixel and clipped to
                                        // the screen; a tile with nothing left on screen counts as
                                        // misfired.
                                        float left = Math.Max(bounds.Left - 1f, 0f);
                                        float right = Math.Min(bounds.Right + 1f, (float)(screenWidth - 1));
                                        float top = Math.Max(bounds.Top - 1f, 0f);
                                        float bottom = Math.Min(bounds.Bottom + 1f, (float)(screenHeight - 1));

                                        if (left > right || top > bottom)
                                        {
                                            _misfiredTiles++;
                                        }
                                        else
                                        {
                                            // The destination keeps the tile's unrotated origin
                                            // with the clipped size; rotation and scale are passed
                                            // along for drawing.
                                            SKRect destRect = new SKRect(tileOrigin.X, tileOrigin.Y, tileOrigin.X + right - left, tileOrigin.Y + bottom - top);
                                            _renderedTiles.Add((bci, destRect, scale));
                                        }
                                    }
                                }
                            }
                        }
                    }

                    tileX += colStepX;
                    tileY += colStepY;
                    tileMin.LonBU += tileStep.LonBU;
                    tileMax.LonBU += tileStep.LonBU;
                }

                // Each row restarts from the previous row's start moved one row step, so rounding
                // does not build up across columns.
                rowStartY += rowStepY;
                tileY = rowStartY;
                rowStartX += rowStepX;
                tileX = rowStartX;
            }

            return renderedCount > 0;
        }

        public System.Drawing.RectangleF FindEnclosingRectangle(System.Drawing.PointF p1, System.Drawing.PointF p2, System.Drawing.PointF p3, System.Drawing.PointF p4)
        {
            float minX = Math.Min(Math.Min(p1.X, p2.X), Math.Min(p3.X, p4.X));
            float minY = Math.Min(Math.Min(p1.Y, p2.Y), Math.Min(p3.Y, p4.Y));
            float maxX = Math.Max(Math.Max(p1.X, p2.X), Math.Max(p3.X, p4.X));
            float maxY = Math.Max(Math.Max(p1.Y, p2.Y), Math.Max(p3.Y, p4.Y));
            return new System.Drawing.RectangleF(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// Rotates by the negative map rotation, turning screen coordinates into the unrotated
        /// frame.
        /// </summary>
        private System.Drawing.PointF RotatePoint(MapProjection mp, float x, float y)
        {
            double rotatedX = x * mp.F.CosNegRotate - y * mp.F.SinNegRotate;
            double rotatedY = x * mp.F.SinNegRotate + y * mp.F.CosNegRotate;
            return new System.Drawing.PointF((float)rotatedX, (float)rotatedY);
        }

        /// <summary>
        /// Builds the map selection menu: a legends entry, then one radio entry per chart type seen
        /// in scope last frame, coarsest first. Repeated names are merged, HELO is hidden when the
        /// profile does not allow it, and the forced and natural modes are tagged. A seam toggle is
        /// added when several same-type charts share the view, and an airport diagram toggle when a
        /// georeferenced diagram is showing.
        /// </summary>
        public void UserSelectMap()
        {
            PopupMenu menu = new PopupMenu("Select Map", AviationMap.Instance.CenterLocation, Platform.Instance.MousePosition, (IForm)null);
            menu.AddItem("Browse Map Legends", menu.ForwardImgPath, new PopupMenu.MenuItemSelectedDelegate(Charts.Menu.SelectBrowseLegends), (Bitmap)null);

            List<int> modesInScope = new List<int>(_chartTypesInScope);
            modesInScope.Sort();
            modesInScope.Reverse();

            int naturalMode = NaturalMode;
            // Moves up to the first mode that actually has charts in scope, so the natural and
            // current marks land on listed entries.
            while (naturalMode <= _maxMode && !modesInScope.Contains(naturalMode))
                naturalMode++;

            int currentMode = CurrentMode;
            while (currentMode <= _maxMode && !modesInScope.Contains(currentMode))
                currentMode++;

            // Forcing the mode that is natural anyway is shown as not forced.
            int forcedMode = ForcedMode == naturalMode ? -1 : ForcedMode;
            string naturalModeName = _modeNames[naturalMode];
            List<string> addedNames = new List<string>();
            bool allowHelo = AircraftProfile.Current.AllowHELO;

            foreach (int mode in modesInScope)
            {
                string name = _modeNames[mode];
                if (!allowHelo && name == "HELO")
                    continue;

                // A HELO list other than the natural one is hidden when it shares the natural
                // mode's name, so the natural entry is the one shown.
                if (mode != naturalMode && name == naturalModeName)
                    continue;

                if (addedNames.Contains(name))
                    continue;

                addedNames.Add(name);
                string suffix = "";
                if (mode == forcedMode)
                    suffix = " (Forced)";
                else if (forcedMode >= 0 && mode == naturalMode)
                    suffix = " (Natural)";

                menu.AddItem<int>(name + suffix, menu.RadioImage(mode == currentMode), mode, _SelectMapMode, (Bitmap)null);
                if (mode == naturalMode)
                    menu.HighlightLastItem();
            }

            // The seam toggle is offered only while the peers are of the current detailed mode.
            if (PeerOptions.Count > 1 && PeerOptions[0].TypeValue == CurrentMode && CurrentMode <= _maxMode)
                menu.AddItem("Toggle " + GetModeDisplayName() + " Seam", (string)null, new PopupMenu.MenuItemSelectedDelegate(_SelectToggleSeam), (Bitmap)null);

            Charts.GeorefPlateLayer plateLayer = Charts.Controller.ActiveLayer;
            if (plateLayer != null && plateLayer.IsShowing && plateLayer.CurrentChart != null && plateLayer.CurrentChart.IsGeorefDiagramNotFullScreen)
            {
                if (Charts.GeorefPlateLayer.HideAptDiagram)
                    menu.AddItem<Airport.Details>("Show Airport Diagram", menu.CheckImage(false), plateLayer.CurrentChart.Airport.MoreInfo, Charts.GeorefPlateLayer._ShowDiagram_Smart, (Bitmap)null);
                else
                    menu.AddItem("Show Airport Diagram", menu.CheckImage(true), new PopupMenu.MenuItemSelectedDelegate(plateLayer._HideDiagram), (Bitmap)null);
            }

            menu.Show();
        }

        private int _CompareChartNames(ChartInfoM c1, ChartInfoM c2)
        {
            return c1.NiceChartName.CompareTo(c2.NiceChartName);
        }

        /// <summary>
        /// Lists the peer charts by name, with the current top-most one selected.
        /// </summary>
        private void _SelectToggleSeam(Coordinate coord, System.Drawing.Point clickPoint, object tag)
        {
            List<ChartInfoM> peers = new List<ChartInfoM>(PeerOptions);
            if (peers.Count < 2)
                return;

            peers.Sort(_CompareChartNames);
            PopupMenu menu = new PopupMenu("Select Front " + GetModeDisplayName(), AviationMap.Instance.CenterLocation, Platform.Instance.MousePosition, (IForm)null);
            foreach (var chart in peers)
                menu.AddItem<ChartInfoM>(chart.GetDisplayName(), menu.RadioImage(chart == TopMostChart), chart, _ToggleSeam, (Bitmap)null);

            menu.Show();
        }

        /// <summary>
        /// The user's pick becomes both the forced and the current top-most chart, and the plan is
        /// expired so the next frame rebuilds around it.
        /// </summary>
        private void _ToggleSeam(Coordinate coord, System.Drawing.Point clickPoint, ChartInfoM newChart)
        {
            ForcedTopMostChart = newChart;
            TopMostChart = newChart;
            _renderPlanExpiration = Time.Zero;
            CurrentState.AviationMap.SetMapChanged("RasterMapMode.Toggled");
        }

        /// <summary>
        /// The effective natural mode is the first mode from NaturalMode upward with a chart in
        /// scope. Picking it clears any forcing; picking another mode forces it and records the
        /// natural mode at that moment. Picking type 0 while a coarser chart is on top also marks
        /// TAC as forced and limits the zoom to 16.
        /// </summary>
        private void _SelectMapMode(Coordinate coord, System.Drawing.Point clickPoint, int mode)
        {
            _isTacForced = false;
            int naturalMode = NaturalMode;
            bool isNaturalModeInScope = false;
            while (true)
            {
                foreach (var chart in ChartsInScope)
                    isNaturalModeInScope |= chart.TypeValue == naturalMode;

                if (isNaturalModeInScope || naturalMode > _maxMode)
                    break;

                naturalMode++;
            }

            if (mode == naturalMode)
            {
                ForcedMode = -1;
                PreferredForcedMode = -1;
                IsForcedModeTogglingActive = false;
            }
            else
            {
                NaturalModeWhenForced = NaturalMode;
                ForcedMode = mode;
                IsForcedModeTogglingActive = true;
            }

            if (TopMostChart != null)
            {
                if (TopMostChart.TypeValue != 0 && mode == 0)
                {
                    _isTacForced = true;
                    if (AviationMap.Instance.ZoomLevel > 16)
                        AviationMap.Instance.ZoomLevel = 16;
                }

                ForcedTopMostChart = null;
                TopMostChart = null;
            }

            _renderPlanExpiration = Time.Zero;
            CurrentState.AviationMap.SetMapChanged("RasterMapMode.Toggled");
        }

        /// <summary>
        /// Charts rendered last frame whose area contains the point; empty before the first render.
        /// </summary>
        public List<ChartInfoM> GetVisibleChartsAtGeoPoint(Coordinate location)
        {
            List<ChartInfoM> charts = new List<ChartInfoM>();
            if (_map == null)
                return charts;

            foreach (var chart in ChartsRendered)
            {
                if (chart.ImageGeoRectangle.ContainsCoord(location))
                    charts.Add(chart);
            }

            return charts;
        }

        /// <summary>
        /// Chooses the chart to report for a location. That is the only rendered chart if there is
        /// one. When tracking the aircraft and the forced chart misses the map centre, it is the
        /// most visible chart at the centre. When the forced chart was not rendered, it is the most
        /// visible chart at the aircraft if it is on the map, and otherwise among all rendered
        /// charts. The fallbacks are the forced chart, then the closest chart containing the
        /// aircraft.
        /// </summary>
        public ChartInfoM FindBestChart(Coordinate airplaneLocation, Coordinate mapCenter, bool airplaneTrackingMode, GeoPoly4 mapGeoPoly, ChartInfoM prevSelectedChart, bool logging = false)
        {
            ChartInfoM bestChart = null;
            if (logging)
                Log.Info($"FBC1-Called: {ChartsRendered.Count}, {airplaneLocation}, {airplaneTrackingMode}, {mapCenter}, {ForcedTopMostChart}, {mapGeoPoly}");

            if (ChartsRendered.Count == 1)
            {
                bestChart = ChartsRendered[0];
            }
            else if (airplaneLocation.IsValid && airplaneTrackingMode)
            {
                if (ForcedTopMostChart == null || !ForcedTopMostChart.ImageGeoRectangle.ContainsCoord(mapCenter))
                {
                    List<ChartInfoM> charts = GetChartsAtGeoPoint(mapCenter, prevSelectedChart);
                    bestChart = SelectMostVisibleChart(charts, true);
                    if (logging)
                        Log.Info($"FBC2: {ForcedTopMostChart?.ImageGeoRectangle}, {bestChart}");
                }
            }
            else if (!ChartsRendered.Contains(ForcedTopMostChart))
            {
                List<ChartInfoM> charts = null;
                if (airplaneLocation.IsValid && mapGeoPoly.ContainsGeoPoint(airplaneLocation))
                {
                    charts = GetChartsAtGeoPoint(airplaneLocation, prevSelectedChart);
                    if (logging)
                        Log.Info($"FBC3: {ForcedTopMostChart?.ImageGeoRectangle}, {bestChart}");
                }
                else if (logging)
                {
                    Log.Info($"FBC3b: {airplaneLocation}, {mapGeoPoly}");
                }

                if (charts != null && charts.Count > 0)
                {
                    bestChart = SelectMostVisibleChart(charts, true);
                    if (logging)
                        Log.Info($"FBC4a: {ForcedTopMostChart?.ImageGeoRectangle}, {charts.Count}, {bestChart}");
                }
                else
                {
                    bestChart = SelectMostVisibleChart(ChartsRendered, false);
                    if (logging)
                        Log.Info($"FBC4a: {ForcedTopMostChart?.ImageGeoRectangle}, {ChartsRendered.Count} {bestChart}");
                }
            }

            if (bestChart == null)
            {
                if (ForcedTopMostChart != null)
                    bestChart = ForcedTopMostChart;
                else
                    bestChart = SelectClosestChart(airplaneLocation);

                if (logging)
                    Log.Info($"FBC5: {ForcedTopMostChart}, {airplaneLocation}, {ChartsRendered.Count}, {bestChart}");
            }

            return bestChart;
        }

        /// <summary>
        /// Returns the candidates whose area contains the location or, with a positive radius, one
        /// of the points offset by the radius around it. With a zero radius, as both callers pass,
        /// only the location is tested.
        /// </summary>
        private List<ChartInfoM> IsChartInRangeOfGeoPoint(Coordinate location, Distance radius, List<ChartInfoM> chartCandidates, List<Coordinate> points)
        {
            List<ChartInfoM> charts = new List<ChartInfoM>();
            int lat = location.Latitude.BaseUnits;
            int lon = location.Longitude.BaseUnits;
            points.Clear();
            points.Add(location);

            if (radius.Feet > 0)
            {
                int radiusBU = Coordinate1.FromRadians(radius.InRadians).BaseUnits;
                points.Add(Coordinate.FromBaseUnits(lat - radiusBU, lon - radiusBU));
                points.Add(Coordinate.FromBaseUnits(lat, lon - radiusBU));
                points.Add(Coordinate.FromBaseUnits(lat - radiusBU, lon + radiusBU));
                points.Add(Coordinate.FromBaseUnits(lat, lon + radiusBU));
                points.Add(Coordinate.FromBaseUnits(lat + radiusBU, lon - radiusBU));
                points.Add(Coordinate.FromBaseUnits(lat, lon - radiusBU));
                points.Add(Coordinate.FromBaseUnits(lat + radiusBU, lon + radiusBU));
                points.Add(Coordinate.FromBaseUnits(lat, lon + radiusBU));
            }

            foreach (var chart in chartCandidates)
            {
                foreach (var point in points)
                {
                    if (chart.ImageGeoRectangle.ContainsCoord(point))
                    {
                        charts.Add(chart);
                        break;
                    }
                }
            }

            return charts;
        }

        /// <summary>
        /// While the previous pick is the forced chart and was rendered, it alone is tried first,
        /// so the selection stays with it as long as it covers the point.
        /// </summary>
        private List<ChartInfoM> GetChartsAtGeoPoint(Coordinate location, ChartInfoM prevSelectedChart)
        {
            List<ChartInfoM> charts = null;
            List<Coordinate> points = new List<Coordinate>(9);
            if (ForcedTopMostChart == prevSelectedChart && ChartsRendered.Contains(prevSelectedChart))
            {
                List<ChartInfoM> candidates = new List<ChartInfoM>();
                candidates.Add(prevSelectedChart);
                charts = IsChartInRangeOfGeoPoint(location, Distance.Zero, candidates, points);
                if (charts.Count > 0)
                    return charts;
            }

            charts = IsChartInRangeOfGeoPoint(location, Distance.Zero, ChartsRendered, points);
            return charts;
        }

        /// <summary>
        /// Of the rendered charts containing the location, picks the one whose centre is nearest;
        /// returns null when none contains it.
        /// </summary>
        private ChartInfoM SelectClosestChart(Coordinate location)
        {
            ChartInfoM closestChart = null;
            bool isFirstPass = true;
            while (true)
            {
                Distance closestDistance = Distance.MaxValue;
                foreach (var chart in ChartsRendered)
                {
                    if (chart.ImageGeoRectangle.ContainsCoord(location))
                    {
                        Distance distance = Distance.BetweenCoords(chart.ImageGeoRectangle.GetCenter(), location);
                        if (distance < closestDistance)
                        {
                            closestDistance = distance;
                            closestChart = chart;
                        }
                    }
                }

                if (closestChart != null || !isFirstPass)
                    break;

                isFirstPass = false;
            }

            return closestChart;
        }

        /// <summary>
        /// Rotates the four corners of a scaled tile about its centre and returns the axis-aligned
        /// box, with corners rounded to whole pixels. For example, a 256-pixel tile at scale 1
        /// rotated 45 degrees gives a box about 362 pixels wide.
        /// </summary>
        private static System.Drawing.RectangleF FindBoundingRect(System.Drawing.PointF origin, double scaleFactor, int width, int height, double sin, double cos, ref System.Drawing.PointF[] rotatedPoints)
        {
            int halfWidth = (int)Math.Round(scaleFactor * (width >> 1));
            int halfHeight = (int)Math.Round(scaleFactor * (height >> 1));
            System.Drawing.PointF topLeft = RotatePoint(sin, cos, origin, new System.Drawing.PointF(-halfWidth, -halfHeight));
            System.Drawing.PointF topRight = RotatePoint(sin, cos, origin, new System.Drawing.PointF(halfWidth, -halfHeight));
            System.Drawing.PointF bottomLeft = RotatePoint(sin, cos, origin, new System.Drawing.PointF(-halfWidth, halfHeight));
            System.Drawing.PointF bottomRight = RotatePoint(sin, cos, origin, new System.Drawing.PointF(halfWidth, halfHeight));
            rotatedPoints[0] = topLeft;
            rotatedPoints[1] = topRight;
            rotatedPoints[2] = bottomRight;
            rotatedPoints[3] = bottomLeft;
            return _FindBoundingRect(rotatedPoints);
        }

        private static System.Drawing.PointF RotatePoint(double sin, double cos, System.Drawing.PointF origin, System.Drawing.PointF offset)
        {
            double rotatedX = offset.X * cos - offset.Y * sin;
            double rotatedY = offset.X * sin + offset.Y * cos;
            float x = (int)Math.Round(origin.X + rotatedX);
            float y = (int)Math.Round(origin.Y + rotatedY);
            return new System.Drawing.PointF(x, y);
        }

        /// <summary>
        /// Starts from opposite extremes so the first point sets all four bounds.
        /// </summary>
        private static System.Drawing.RectangleF _FindBoundingRect(params System.Drawing.PointF[] points)
        {
            float minX = int.MaxValue;
            float minY = int.MaxValue;
            float maxX = -(float)int.MaxValue;
            float maxY = -(float)int.MaxValue;
            foreach (var point in points)
            {
                if (point.X < minX)
                    minX = point.X;
                if (point.X > maxX)
                    maxX = point.X;
                if (point.Y < minY)
                    minY = point.Y;
                if (point.Y > maxY)
                    maxY = point.Y;
            }

            return new System.Drawing.RectangleF(minX, minY, maxX - minX, maxY - minY);
        }

        #endregion

        #region ------------  Load Logic ------------------

        /// <summary>
        /// Caches mode names so the per-frame comparison in _Render reuses the same strings. Custom
        /// gets "custom-" plus the current custom map name, so switching custom maps counts as a
        /// mode change.
        /// </summary>
        private static string _GetNameForMapMode(RasterMode mode)
        {
            if (mode == RasterMode.Custom)
            {
                var customMapName = CurrentState.PersistentState.CustomMapName;
                if (!_customNames.TryGetValue(customMapName, out var name))
                {
                    name = "custom-" + customMapName;
                    _customNames.Add(customMapName, name);
                }

                return name;
            }

            if (!_modeNameTable.TryGetValue(mode, out var nm))
            {
                nm = mode.ToString();
                _modeNameTable.Add(mode, nm);
            }

            return nm;
        }

        static Dictionary<RasterMode, String> _modeNameTable = new Dictionary<RasterMode, string>();

        static Dictionary<String, String> _customNames = new Dictionary<string, string>();

        /// <summary>
        /// End of the 70 ms budget for elevation generation, set at the start of each _Render.
        /// </summary>
        static Time s_TimeToStopProcessing;

        public static bool IsLogging = false;

        public MapProjection UtilityProjection;
        public static bool DisableSnap = false;
        public static double SnapErrorThreshold = 0.22;
        Bitmaps.Bitbank _bbTarget;
        Bitmap _targetReference = null;
        /// <summary>
        /// Layer frame counters, used by RequestData.Priority to tell current tiles from stale
        /// ones.
        /// </summary>
        public static int PrevLayerRenderCount = 0;
        public static int LayerRenderCount = 0;

        int _chartRenderCount = 0;
        int _occludedTiles = 0;
        int _misfiredTiles = 0;

        Time _skiaToggleTime;
        public static bool? _useSKIA = false;
        bool? _use64BitKludge = null;

        /// <summary>
        /// Skia shader source that bilinearly samples the tile, discards magenta pixels, and
        /// decodes elevation from alpha using cAltMin and cAltSpan relative to the aircraft
        /// altitude. Terrain above the warning threshold is tinted yellow, or red above the danger
        /// threshold, blended by cAlpha. It then applies cDarken and returns an opaque colour.
        /// </summary>
        private static string SkiaShaderSource =

            @"
	in fragmentProcessor elev_map;
	in fragmentProcessor img_map;

	uniform float cDarken; // Used to uniformly darked the entire result (for Night Time, etc).
	uniform float cShadingOn; // 0.0 = OFF,  > 0 is ON
    uniform float cAlpha; // Overall Transparency for Relief and Alert Highlights (can be throbbed)

	// Values used for showing Elevation Highlights (Red/Yellow)
    uniform float cShowAlerts;
	uniform float cOwnshipAltitudeFt;
    uniform float cAltThreshWarn;
    uniform float cAltThreshDanger;

	// Values for Elevation Highlights with DISTANCE Radius
	uniform float cCtrX;
	uniform float cCtrY;
	uniform float cScaleX;
	uniform float cScaleY;
	uniform float4 cRad; // x=radiusStart, y=radiusEnd, z=ctrX, w=ctrY
	uniform float2 cRot; // x=sinRot, y=cosRot

	// Values to interpret the Elevations
	uniform float cAltMin;
	uniform float cAltSpan;

float4 readImg(float2 fc)
{
	return sample(img_map, fc).xyzw;
}

float4 main(float2 cf) 
{
	bool UseRadius = false; // (cScaleX > 0.0);
	bool ShowAlerts = (cShowAlerts > 0.0);

	const float MinUV = -0.5; //2.0: was 2?? pixel margin around the tile Elevation image.  Rendered Terrain Tiles are only 124 pixels dim.
	const float UVIncr = 1.0; // / 128.0;
	//const float InvUVIncr = 1.0; // 1.0; //128.0;

	float fcxi = cf.x; // * InvUVIncr);
	float fcyi = cf.y; // * InvUVIncr);
	float fcxi0 = floor(fcxi);
	float fcyi0 = floor(fcyi);

	// These are 'lerps'.
	float lpX = fcxi - fcxi0;
	float lpY = fcyi - fcyi0;
	float iLpX = 1.0 - lpX;
	float iLpY = 1.0 - lpY;

	float fcx0 = fcxi0 * UVIncr;
	float fcy0 = fcyi0 * UVIncr;
	float2 fc = (float2(MinUV + fcx0, MinUV + fcy0));
	float4 c00 = readImg(fc);
	fc.x += UVIncr;
	float4 c10 = readImg(fc);
	fc.y += UVIncr;
	float4 c11 = readImg(fc);
	fc.x -= UVIncr;
	float4 c01 = readImg(fc);

	float4 color = (c00 * iLpX * iLpY) + (c10 * lpX * iLpY) + (c01 * iLpX * lpY) + (c11 * lpX * lpY);

	//============= TRANSPARENCY LOGIC =====================================================
	float rbThresh = color.y + 0.7;
	bool isTrans = (color.y <= 0.2 && color.x >= rbThresh && color.z >= rbThresh); // (color.x >= 0.93 && color.z >= 0.93 && color.y <= 0.07); // Magenta!
	if (isTrans)
		discard;

	float elevN = 1.0 - color.a;
	float elevFt = cAltMin + (elevN * cAltSpan) - cOwnshipAltitudeFt; // Ground Elev ABOVE the View (i.e.Ownship Altitude)
		//(elevN * 60.0 * 255.0) - cOwnshipAltitudeFt; // Ground Elev ABOVE the View (i.e.Ownship Altitude)

	//=========== HIGHLIGHTING LOGIC (RED/YELLOW) ==========================================
	if (ShowAlerts)
	{
		if (elevFt > cAltThreshWarn) //-1500.0)  // cAltThreshWarn
		{
			float lum = color.r + color.g + color.b;
			float lumRatio = lum * 0.33333333;
			if (lumRatio < 0.6)
				lumRatio = pow(lumRatio, pow((0.6 / lumRatio), 2.0));

			float dimChannels = lumRatio * 0.2;
			float brightChannels = pow(lumRatio, 0.25);
			float3 hc;
			float alpha = cAlpha; // cHighlightAlpha;

			if (elevFt < cAltThreshDanger) //-500.0)
			{   // yellow
				float brightChannels2 = pow(lumRatio, 0.15); //  0.0; // pow(lumRatio, 0.9);
				hc = float3(brightChannels2, brightChannels2, dimChannels);
			}
			else
			{   // red
				hc = float3(brightChannels, dimChannels, dimChannels);
			}

			float invAlpha = 1.0 - alpha;
			color.r = (alpha * hc.r) + (invAlpha * color.r);
			color.g = (alpha * hc.g) + (invAlpha * color.g);
			color.b = (alpha * hc.b) + (invAlpha * color.b);
		}
	}

	//===========  Night mode Darkening...
	color.rgb *= cDarken; // Darken the entire result

	color.a = 1.0; // result is always fully opaque
	return color;
}
";

        /// <summary>
        /// Shader source that samples the image and replaces its alpha with an elevation bilinearly
        /// interpolated from elev_map, at coordinates scaled by cElevScale.
        /// </summary>
        private static string SkiaShaderSource_Elev =

            @"
	in fragmentProcessor img_map;
	in fragmentProcessor elev_map;

    uniform float2 cElevScale;

float getElev(float2 fc)
{
	return sample(elev_map, fc).a;
}


float4 main(float2 cf) 
{
	float4 color = sample(img_map, cf).xyzw;
	float2 eCF = cf * cElevScale;
	float elevNO = sample(elev_map, eCF).w;

	const float UVIncr = 1.0; // / 128.0;
	const float InvUVIncr = 1.0; //128.0;
	const float MinUV = 0.0;

	float fcxi = (eCF.x);// * InvUVIncr);
	float fcyi = (eCF.y);// * InvUVIncr);
	float fcxi0 = floor(fcxi);
	float fcyi0 = floor(fcyi);

	// These are 'lerps'.
	float lpX = fcxi - fcxi0;
	float lpY = fcyi - fcyi0;
	float iLpX = 1.0 - lpX;
	float iLpY = 1.0 - lpY;

	float fcx0 = fcxi0 * UVIncr;
	float fcy0 = fcyi0 * UVIncr;
	float2 fc = (float2(MinUV + fcx0, MinUV + fcy0));
	float el00 = getElev(fc);
	fc.x += UVIncr;
	float el10 = getElev(fc);
	fc.y += UVIncr;
	float el11 = getElev(fc);
	fc.x -= UVIncr;
	float el01 = getElev(fc);

	float elevN = (el00 * iLpX * iLpY) + (el10 * lpX * iLpY) + (el01 * iLpX * lpY) + (el11 * lpX * lpY);

	color.w = elevN;
	return color;
}
";

        /// <summary>
        /// Overall alpha for elevation highlights, refreshed by UpdateThrob.
        /// </summary>
        private static float s_HighlightsAlpha = 0.70f;

        static float s_AlphaMax = 0.777f;
        static float s_AlphaMin = 0.777f;

        private static float[] s_RotateData = new float[] { 0f, 1f };
        private static float[] s_RadiusData = new float[] { 1600.0f * 100f, 1604.0f * 100f, 0.8f * 1000f, 0.48f * 1000f };

        /// <summary>
        /// Selects bilinear interpolation of elevation samples in GenImg; when off, GenImg uses
        /// nearest-sample lookup.
        /// </summary>
        public static bool INTERPELEV = true;

        /// <summary>
        /// Tile image size used for cache blocks and elevation arrays: 258, two more than the
        /// 256-pixel tile step.
        /// </summary>
        public const int ImageDim = 258;

        #endregion

        /// <summary>
        /// The order matters: IsEmpty treats every status from LoadedEmpty onward as empty.
        /// </summary>
        public enum BCI_Status
        {
            NotLoaded, Loading, Loaded, LoadedEmpty, LoadFailed, Disposed
        }

        /// <summary>
        /// Each value equals the position of the matching list in the chart tables built in
        /// _PrepareToRender; _None marks no type.
        /// </summary>
        public enum IfrChartType : sbyte { _None = -1, Inset, Enroute, Composite }
        public enum VfrChartType : sbyte { _None = -1, HELO, TAC, Sectional, WAC, Composite }
        public enum HeloChartType : sbyte { _None = -1, HELO, TAC, HELO_Large1, Sectional, HELO_Large2, WAC, Composite }
        public enum CustomChartType : sbyte { _None = -1, Custom }

        /// <summary>
        /// The raster map modes.  VFR mode loads both VFR and HELO charts into one table, and the mode index
        /// decides which of them are shown.
        /// </summary>
        public enum RasterMode
        {
            _None = -1,
            VFR = 0,
            LowIFR,
            HighIFR,
            HELO,
            Custom
        }
    }
}
