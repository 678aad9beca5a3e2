/*
 * Keeps instrument layouts, which are named groups of instrument placements, as XML, with one file
 * for each mix of panel mode, EFIS state, compact layout and orientation. Load reads the user's
 * file through LoadSettingsFromFile. When that file is missing or empty, Load falls back to a
 * clone of the bundled defaults from GetDefault and saves it. LoadSettingsFromFile also compares
 * the stored screen size with the current one, and on a mismatch it shifts instrument positions by
 * one of three strategies and writes the result back. Default instances are cached in static
 * fields through a ref parameter, and the static menu handlers switch, restore and merge layouts
 * on CurrentState.InstrumentSettings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Serialization;
using System.IO;

using Color = System.Drawing.Color;
using lorriRo.Forms;

namespace lorriRo.MapControls
{
    /// <summary>
    /// The XML holds ConfiguredScreenSize and InstrumentGroups; Filename and IsDefault are marked
    /// XmlIgnore and static members are not serialized, so they never reach the file.
    /// </summary>
    [XmlRoot("InstrumentSettings")]
    public class InstrumentSettings
    {
        public static DisplayOrientationMode StartupOrientation = DisplayOrientationMode.Landscape;

        /// <summary>
        /// Only Save sets this, to the bare file name without a directory, so an instance that was
        /// only loaded or cloned keeps it null.
        /// </summary>
        [XmlIgnore]
        public string Filename { get; private set; }

        private string _configuredScreenSize;
        /// <summary>
        /// Holds the size as "WIDTHxHEIGHT", for example "1024x748".
        /// _ConfigurePositionsForScreenSize writes it, and LoadSettingsFromFile compares it with
        /// the current size and parses it back into a Size.
        /// </summary>
        public string ConfiguredScreenSize
        {
            get { return _configuredScreenSize; }
            set { _configuredScreenSize = value; }
        }

        public static bool DoCEv7SettingsExist = false;
        /// <summary>
        /// When true, Save returns without writing, so a default instance never overwrites the
        /// user's file. Clone does not copy this flag, which is why clones of the defaults can be
        /// saved.
        /// </summary>
        [XmlIgnore]
        public bool IsDefault = false;
        /// <summary>
        /// GetDefault records its last result and the panel mode it was built for here.
        /// </summary>
        private static InstrumentSettings _defaultSettings = null;
        private static bool _isDefaultSettingsForInstrPanel = false;
        /// <summary>
        /// One cache per mode: normal, panel, EFIS split and EFIS full. Each is passed by ref to
        /// LoadSettingsFromFile, which returns the cached object without touching the disk once it
        /// is non-null, so callers that change the result must clone it first.
        /// </summary>
        private static InstrumentSettings s_DefaultSettings = null;
        private static InstrumentSettings s_DefaultPanelSettings = null;
        private static InstrumentSettings s_DefaultEfisSplitSettings = null;
        private static InstrumentSettings s_DefaultEfisFullSettings = null;

        /// <summary>
        /// Joins the user directory with the file name for the live panel and EFIS state, and hands
        /// back the bare name through the out parameter so Save can set Filename.
        /// </summary>
        private static string GetSavedFilepath(out string filename)
        {
            filename = GetSavedFilename(AviationMap.Instance.IsInstrumentPanelMode, EFIS.Instance.IsActive);
            return Constants.UserDir + filename;
        }

        #region Properties

        /// <summary>
        /// Builds the name as prefix, panel, EFIS, compact and portrait suffixes, in that order.
        /// For example, panel mode with split EFIS on a compact short portrait screen gives
        /// "instSettingsPanel-ES-CS.Portrait.xml", and a plain landscape map gives
        /// "instSettings.xml". Whether EFIS is full or split comes from the live EFIS state, not
        /// from a parameter. _CustomizeInstruments_SelectCloneMode depends on this order when it
        /// inserts a mode suffix right after the prefix.
        /// </summary>
        public static string GetSavedFilename(bool isPanelMode, bool isEfisActive)
        {
            string portraitStr = Constants.IsLandscapeMode ? "" : ".Portrait";
            string panelStr = isPanelMode ? "Panel" : "";
            string compactStr = "";
            string efisStr = "";
            if (isEfisActive)
            {
                efisStr = EFIS.Instance.IsFullScreen ? "-EF" : "-ES";       // -ES->EFIS split; -EF->EFIS full
            }
            if (Constants.IsCompactLayout)
            {
                compactStr = "-C";
                if (Constants.IsPortraitMode && Constants.IsShortScreen)
                    compactStr = "-CS";
            }
            return "instSettings" + panelStr + efisStr + compactStr + portraitStr + ".xml";
        }

        /// <summary>
        /// Used in log messages, for example "InstrLayouts[instSettings.xml, 3, 1024x748]".
        /// </summary>
        public override string ToString()
        {
            return "InstrLayouts[" + Filename + ", " + InstrumentGroups.Count.ToString() + ", " + ConfiguredScreenSize + "]";
        }

        /// <summary>
        /// A new instance starts with an empty list; XmlSerializer fills it during deserialization.
        /// </summary>
        [XmlIgnore]
        private List<InstrumentGroup> _InstrumentGroups = new List<InstrumentGroup>();
        public List<InstrumentGroup> InstrumentGroups
        {
            get { return _InstrumentGroups; }
            set { _InstrumentGroups = value; }
        }
        #endregion   Properties
        #region Instance Methods

        /// <summary>
        /// Reads the bundled file for the current mode from the assets DefaultSettings folder, and
        /// picks the cache by EFIS full or split first, then by panel or normal mode. The name
        /// still carries the compact and orientation suffixes, but the cache choice does not look
        /// at them.
        /// </summary>
        public static InstrumentSettings GetDefault()
        {
            bool isPanelMode = AviationMap.Instance.IsInstrumentPanelMode;
            string folder = Constants.AssetsDir + @"DefaultSettings/";
            string filename = folder + GetSavedFilename(isPanelMode, EFIS.Instance.IsActive);
            InstrumentSettings settings;
            if (EFIS.Instance.IsActive)
            {
                if (EFIS.Instance.IsFullScreen)
                {
                    settings = LoadSettingsFromFile(filename, isPanelMode, EFIS.Instance.IsActive, ref s_DefaultEfisFullSettings, true);
                }
                else
                {
                    settings = LoadSettingsFromFile(filename, isPanelMode, EFIS.Instance.IsActive, ref s_DefaultEfisSplitSettings, true);
                }
            }
            else
            {
                if (isPanelMode)
                    settings = LoadSettingsFromFile(filename, isPanelMode, EFIS.Instance.IsActive, ref s_DefaultPanelSettings, true);
                else
                    settings = LoadSettingsFromFile(filename, isPanelMode, EFIS.Instance.IsActive, ref s_DefaultSettings, true);
            }
            // The fallback holds one new group so the list is not empty. It is not stored in a
            // cache, so the next call tries the file again.
            if (settings == null)
            {
                Log.ErrorLimited("InstrumentSettingsGetDefault() - failed: {0}, {1}", isPanelMode, filename);
                settings = new InstrumentSettings();
                settings.InstrumentGroups.Add(new InstrumentGroup());       // Just in case it fails to load!
            }
            // Set here as well because the fallback instance did not pass through
            // LoadSettingsFromFile with isDefaults true.
            _defaultSettings = settings;
            settings.IsDefault = true;
            _isDefaultSettingsForInstrPanel = isPanelMode;
            return settings;
        }

        /// <summary>
        /// Reads the user's file for the live mode. Passing a local null by ref means no cache is
        /// used, so every call reads the disk.
        /// </summary>
        public static InstrumentSettings Load()
        {
            string filename;
            string filepath = GetSavedFilepath(out filename);
            InstrumentSettings settings = null;
            settings = LoadSettingsFromFile(filepath, AviationMap.Instance.IsInstrumentPanelMode, EFIS.Instance.IsActive, ref settings, false);

            // The file counts as bad when it did not load, has no groups, or has a single group
            // with null InstrumentInfos. It is then replaced with a clone of the defaults and
            // saved, so the next start finds a valid file.
            if (settings == null || settings.InstrumentGroups == null || settings.InstrumentGroups.Count == 0 ||
                (settings.InstrumentGroups.Count == 1 && settings.InstrumentGroups[0].InstrumentInfos == null))
            {
                if (settings != null)
                    Log.Warn("Bad InstrumentSettings found.  Reverting to Defaults: {0}", filepath);
                else
                    Log.Warn("Failed to Load settings from file: {0}", filepath);
                settings = GetDefault().Clone();
                settings.Save();
            }
            return settings;
        }

        /// <summary>
        /// Gives the assumed previous size when ConfiguredScreenSize is missing or can't be parsed.
        /// For example, compact portrait on a short screen gives 480x660, and non-compact landscape
        /// gives 1024x748.
        /// </summary>
        private Size _GetDefaultScreenSize()
        {
            bool isLandscape = Constants.IsLandscapeMode;
            int w, h;

            if (Constants.IsCompactLayout)
            {
                h = isLandscape ? 480 : Constants.IsShortScreen ? 660 : 750;
                w = isLandscape ? 800 : 480;
            }
            else
            {
                h = isLandscape ? 748 : 1004;
                w = isLandscape ? 1024 : 768;
            }
            return new Size(w, h);
        }

        /// <summary>
        /// Records the new size before repositioning, so if a strategy throws and the exception is
        /// logged here, the settings still carry the new size and the shift is not tried again on
        /// the next load.
        /// </summary>
        private void _ConfigurePositionsForScreenSize(string screenSize, Size prevScreenSize, bool isInstrPanel, bool isEfisActive)
        {
            ConfiguredScreenSize = screenSize;
            // A split EFIS in landscape uses the quadrant strategy. Otherwise a compact layout
            // uses the compact strategy, and everything else uses the normal strategy, which also
            // gets the split flag for portrait split EFIS.
            bool isSplitEFIS = isEfisActive && !EFIS.Instance.IsFullScreen;
            try
            {
                if (isSplitEFIS && Constants.IsLandscapeMode)
                {
                    _ConfigurePositionsForScreenSize_EfisSplitLandscape(screenSize, prevScreenSize);
                }
                else if (Constants.IsCompactLayout)
                {
                    _ConfigurePositionsForScreenSize_Compact(screenSize, prevScreenSize, isInstrPanel);
                }
                else
                {
                    _ConfigurePositionsForScreenSize_Normal(screenSize, prevScreenSize, isInstrPanel, isSplitEFIS);
                }
            }
            catch (Exception ex)
            {
                Log.Error("InstrumentSettings.ConfigurePositionsForScreenSize() - exception: {0}, {1}", this, ex);
            }
        }

        /// <summary>
        /// The edge thresholds here are measured against the new screen size. In landscape without
        /// panel mode, instruments right of half the current width move by the full width change,
        /// and instruments below current height minus 252 move by the height change.
        /// </summary>
        private void _ConfigurePositionsForScreenSize_Compact(string screenSize, Size prevScreenSize, bool isInstrPanel)
        {
            bool isLandscape = Constants.IsLandscapeMode;
            #region vertical adjustments
            int diffHeight = Constants.Height - prevScreenSize.Height;
            #endregion vertical adjustments
            #region horizontal adjustments
            int diffWidth = Constants.Width - prevScreenSize.Width;
            // The value 9999 puts the threshold beyond any instrument, so in panel mode the edge
            // shifts never apply; xOffset is also disabled in portrait.
            int xOffset = (isInstrPanel || !isLandscape) ? 9999 : Constants.Width / 2;
            int yOffset = isInstrPanel ? 9999 : Constants.Height - 252;
            int changeX = (Constants.Width - prevScreenSize.Width) / 2;
            // In portrait or panel mode on a wider screen, every instrument moves right by half
            // the gain to centre the layout. For example, 480 to 540 wide gives changeX 30.
            bool compactModeUsed = (!isLandscape | isInstrPanel) && changeX > 0;
            int changeYForLandscapeInstr = 0;
            // Only in portrait panel mode, instruments move down by half the height gain, clamped
            // to 0..60. For example, 660 to 800 tall gives 70, clamped to 60.
            if (!isLandscape & isInstrPanel)
            {
                changeYForLandscapeInstr = MathUtil.Clamp((Constants.Height - prevScreenSize.Height) / 2, 0, 60);
            }
            #endregion horizontal adjustments
            foreach (InstrumentGroup ig in _InstrumentGroups)
            {
                if (ig.InstrumentInfos != null)
                {
                    foreach (InstrumentInfo instrument in ig.InstrumentInfos)
                    {
                        #region configure x
                        if (!compactModeUsed && instrument.X > xOffset)
                        {
                            instrument.X += diffWidth;
                        }
                        bool changeX2 = compactModeUsed;
                        // Otherwise, on a wider screen, course tapes and vertical profiles lying
                        // between X 160 and current width minus 230 get the centering shift, so
                        // they stay centred between the side instruments.
                        if (!changeX2 && changeX > 0)
                        {
                            if (instrument.Type == InstrumentType.CourseTape || instrument.Type == InstrumentType.NewCourseTape || instrument.Type == InstrumentType.VerticalProfile)
                            {
                                changeX2 = instrument.X >= 160 && instrument.X < (Constants.Width - 230);
                            }
                        }
                        if (changeX2) instrument.X += changeX;
                        #endregion configure x
                        #region configure y
                        if (instrument.Y > yOffset)
                        {
                            instrument.Y += diffHeight;
                        }
                        instrument.Y += changeYForLandscapeInstr;
                        // snap placement to multiples of 5
                        instrument.X = instrument.X / 5 * 5;
                        // Integer division truncates toward zero, so 137 becomes 135 and -7
                        // becomes -5.
                        instrument.Y = instrument.Y / 5 * 5;
                        #endregion configure y
                    }
                }
            }
        }

        /// <summary>
        /// Works like the compact strategy, except that the thresholds are measured against the
        /// previous size and the centre-all shift applies only in panel mode.
        /// </summary>
        private void _ConfigurePositionsForScreenSize_Normal(string screenSize, Size prevScreenSize, bool isInstrPanel, bool isSplitEFIS)
        {
            bool isLandscape = Constants.IsLandscapeMode;
            #region vertical adjustments
            int diffHeight;
            diffHeight = Constants.Height - prevScreenSize.Height;
            // Instruments in the split EFIS middle band move by half the height change, which
            // keeps them near the vertical centre.
            int changeYForHalfway = diffHeight/2;
            #endregion vertical adjustments
            #region horizontal adjustments
            int diffWidth = Constants.Width - prevScreenSize.Width;
            int xOffset = isInstrPanel ? 9999 : prevScreenSize.Width / 2;
            int yOffset = isInstrPanel ? 9999 : prevScreenSize.Height - 252;
            // The band spans 130 px either side of the previous centre; for a previous height of
            // 1004 that is 372..632.
            int hy0 = (prevScreenSize.Height / 2) - 130;
            int hy1 = (prevScreenSize.Height / 2) + 130;
            int changeX = (Constants.Width - prevScreenSize.Width) / 2;
            bool compactModeUsed = isInstrPanel && changeX > 0;
            int changeYForLandscapeInstr = 0;
            if (!isLandscape & isInstrPanel)
            {
                changeYForLandscapeInstr = MathUtil.Clamp((Constants.Height - prevScreenSize.Height) / 2, 0, 60);
            }
            #endregion horizontal adjustments
            foreach (InstrumentGroup ig in _InstrumentGroups)
            {
                if (ig.InstrumentInfos != null)
                {
                    foreach (InstrumentInfo instrument in ig.InstrumentInfos)
                    {
                        #region configure x
                        if (!compactModeUsed && instrument.X > xOffset)
                        {
                            instrument.X += diffWidth;
                        }
                        bool changeX2 = compactModeUsed;
                        // Course tapes are always centred, and vertical profiles only when they
                        // lie between 160 and previous width minus 230. This holds even when the
                        // screen got narrower, since changeX is then negative.
                        if (!changeX2)
                        {
                            if (instrument.Type == InstrumentType.CourseTape || instrument.Type == InstrumentType.NewCourseTape)
                            {
                                changeX2 = true;
                            }
                            else if (instrument.Type == InstrumentType.VerticalProfile)
                            {
                                changeX2 = instrument.X >= 160 && instrument.X < (prevScreenSize.Width - 230);
                            }
                        }
                        if (changeX2) instrument.X += changeX;
                        #endregion configure x
                        #region configure y
                        // The middle-band shift wins over the bottom-edge shift, so an instrument
                        // gets at most one of the two.
                        if (isSplitEFIS && instrument.Y >= hy0 && instrument.Y <= hy1)
                        {
                            instrument.Y += changeYForHalfway;
                        }
                        else if (instrument.Y > yOffset)
                        {
                            instrument.Y += diffHeight;
                        }
                        instrument.Y += changeYForLandscapeInstr;
                        #endregion configure y
                    }

                    // Runs per group after its instruments are moved, when the screen shrank by
                    // more than 5 px and is now under 764 wide.
                    if (diffWidth < -5 && Constants.Width < 764)
                    {
                        _SpecialProcessing_PortraitTabletNarrow(diffWidth, ig.InstrumentInfos);
                    }

                }
            }
        }

        /// <summary>
        /// Buckets size-1 instruments into rows, with Y rounded to the nearest 10, and into 130 px
        /// columns. For example, X 260 gives (260+65)/130 = column 2. Only rows with all five
        /// columns filled are re-spaced: column 0 stays put, and columns 1 to 4 are placed at
        /// multiples of 130 - (780 - width) * 0.2. For width 740 the spacing is 122, giving X 122,
        /// 244, 366 and 488.
        /// </summary>
        private void _SpecialProcessing_PortraitTabletNarrow(int xBoost, List<InstrumentInfo> infos)
        {
            SortedDictionary<int, InstrumentInfo[]> rows = new SortedDictionary<int, InstrumentInfo[]>();
            foreach (InstrumentInfo info in infos)
            {
                if (info.Size == 1)
                {
                    int row = (info.Y + 5) / 10;
                    int col = (info.X + 65) / 130;
                    // Instruments whose column is 5 or more are left out. A later instrument in an
                    // occupied slot replaces the earlier one.
                    if (col < 5)
                    {
                        InstrumentInfo[] instList;
                        if (!rows.TryGetValue(row, out instList))
                        {
                            instList = new InstrumentInfo[5];
                            rows[row] = instList;
                        }
                        instList[col] = info;
                    }
                }
            }
            foreach (InstrumentInfo[] instList in new List<InstrumentInfo[]>(rows.Values))
            {
                bool isFullRow = true;
                foreach (InstrumentInfo info in instList)
                {
                    if (info == null)
                        isFullRow = false;
                }
                if (isFullRow)
                {
                    float diffToMax = (780 - Constants.Width) * 0.2f;
                    float spacing = 130 - diffToMax;
                    float tx = spacing;
                    for (int indx = 1; indx <= 4; indx++)
                    {
                        instList[indx].X = (int)(Math.Round(tx));
                        tx += spacing;
                    }
                }
            }
        }

        /// <summary>
        /// Splits the previous width into bands. With a previous width of 1024 the bands are quadW
        /// 256, halfW 512, threeQuadW 728 and xDownBoost 128. A 200 px gain gives an up boost of
        /// 100 and a down boost of 50: X over 728 moves 200, X under 256 stays, and the rest move
        /// 100.
        /// </summary>
        private void _ConfigurePositionsForScreenSize_EfisSplitLandscape(string screenSize, Size prevScreenSize)
        {
            bool isLandscape = Constants.IsLandscapeMode;
            #region vertical adjustments
            int diffHeight;
            diffHeight = Constants.Height - prevScreenSize.Height;
            #endregion vertical adjustments
            #region horizontal adjustments
            int halfW = prevScreenSize.Width >> 1;
            int quadW = halfW >> 1;
            int xDownBoost = quadW >> 1;
            int threeQuadW = halfW + quadW;
            threeQuadW = threeQuadW - 40;
            // Instruments below previous height minus 252 follow the bottom edge by the height
            // change.
            int topEfisOffset = prevScreenSize.Height - 252;

            int diffWidth = Constants.Width - prevScreenSize.Width;
            // On a narrower screen the boosts are negative, and >> rounds toward negative
            // infinity, so a change of -201 gives -101 and then -51.
            int changeXUpBoost = diffWidth >> 1;
            int changeXDownBoost = changeXUpBoost >> 1;

            // Each instrument sets this in the branches below, and band 0 leaves X unchanged.
            int quadrantIndx = -1;
            foreach (InstrumentGroup ig in _InstrumentGroups)
            {
                if (ig.InstrumentInfos != null)
                {
                    foreach (InstrumentInfo instrument in ig.InstrumentInfos)
                    {
                        if (instrument.X > threeQuadW)
                        {
                            quadrantIndx = 4;
                        }
                        else if (instrument.X < quadW)
                        {
                            quadrantIndx = 0;
                        }
                        else
                        {
                            quadrantIndx = 2;
                        }

                        #region configure x
                        // Course tapes use finer bands: under quadW they get the down boost, over
                        // halfW they get up plus down, and otherwise the up boost.
                        if (instrument.Type == InstrumentType.CourseTape || instrument.Type == InstrumentType.NewCourseTape)
                        {
                            if (instrument.X < quadW)
                            {
                                quadrantIndx = 1;
                            }
                            else if (instrument.X > halfW)
                            {
                                quadrantIndx = 3;
                            }
                            else
                            {
                                quadrantIndx = 2;
                            }
                        }
                        else if (instrument.Type == InstrumentType.VerticalProfile)
                        {
                            if (instrument.X >= xDownBoost && instrument.X <= quadW)
                            {
                                quadrantIndx = 1;
                            }
                            else if (instrument.X >= halfW && instrument.X <= threeQuadW)
                            {
                                quadrantIndx = 3;
                            }
                        }

                        if (quadrantIndx == 1)
                        {
                            instrument.X += changeXDownBoost;
                        }
                        else if (quadrantIndx == 2)
                        {
                            instrument.X += changeXUpBoost;
                        }
                        else if (quadrantIndx == 3)
                        {
                            instrument.X += changeXUpBoost + changeXDownBoost;
                        }
                        else if (quadrantIndx == 4)
                        {
                            instrument.X += diffWidth;
                        }
                        else
                        {
                            //do nothing ;-)
                        }
                        #endregion configure x
                        #region configure y
                        if (instrument.Y > topEfisOffset)
                        {
                            instrument.Y += diffHeight;
                        }
                        #endregion configure y
                    }
                }
            }
            #endregion horizontal adjustments
        }

        /// <summary>
        /// Matches default groups to this instance's groups by name, ignoring case, through
        /// GetGroup, which logs a warning for each miss. The returned groups are the cached default
        /// objects themselves, so the restore handler clones them before adding.
        /// </summary>
        public List<InstrumentGroup> GetMissingDefaultGroups()
        {
            InstrumentSettings defaults = GetDefault();
            List<InstrumentGroup> missing = new List<InstrumentGroup>();
            foreach (InstrumentGroup igDefault in defaults.InstrumentGroups)
            {
                if (GetGroup(igDefault.Name) == null)
                {
                    missing.Add(igDefault);
                }
            }
            return missing;
        }

        /// <summary>
        /// Copies each group through InstrumentGroup.Clone, plus the screen size. IsDefault and
        /// Filename keep their initial values, so a clone of the defaults is saved like user
        /// settings.
        /// </summary>
        public InstrumentSettings Clone()
        {
            InstrumentSettings clone = new InstrumentSettings();
            foreach (InstrumentGroup ig in InstrumentGroups)
            {
                clone.InstrumentGroups.Add(ig.Clone());
            }
            clone.ConfiguredScreenSize = this.ConfiguredScreenSize;
            return clone;
        }

        #endregion   Instance Methods
        #region Static Methods

        /// <summary>
        /// Building an XmlSerializer for a type is costly, so one instance is created on first use
        /// and shared by every load and save.
        /// </summary>
        [XmlIgnore]
        public static XmlSerializer Serializer
        {
            get
            {
                if (s_Serializer == null)
                {
                    s_Serializer = new XmlSerializer(typeof(InstrumentSettings));
                }
                return s_Serializer;
            }
        }
        private static XmlSerializer s_Serializer = null;

        /// <summary>
        /// A non-null ref argument acts as a cache and is returned at once, without the screen-size
        /// check. Otherwise the file is deserialized into the caller's variable. Any read or parse
        /// exception shows a modal error and deletes the file, so a later Load falls back to
        /// defaults. After repositioning, the file for the live mode is written through Save,
        /// another non-default file is rewritten in place, and default settings change in memory
        /// only.
        /// </summary>
        public static InstrumentSettings LoadSettingsFromFile(string filepath, bool isInstrPanel, 
                    bool isEfisActive, ref InstrumentSettings settings, bool isDefaults)
        {
            if (settings != null)
                return settings;

            FileStream fs = null;
            try
            {
                if (Utilities.Paths.FileExists(filepath))
                {
                    Log.Info("LoadSettingsFromFile() - Loading Instrument Settings {0}", filepath);
                    // FileShare.None keeps other handles from opening the file while it is being
                    // read.
                    fs = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.None);
                    settings = (InstrumentSettings)Serializer.Deserialize(fs);
                    fs.Close();
                }
                else
                {
                    Log.Info("LoadSettingsFromFile() - Instrument Settings File not found {0}", filepath);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to load corrupt InstrumentSettings file: {0}, {1}", filepath, ex);
                iMessageBox.ShowModal(CurrentState.AppForm, "Error loading instrument settings, reverting to defaults", "Error", iMessageBox.Buttons.OK);
                Log.Exceptions.Log("LoadSettings Exception", ex);
                try
                {
                    if (fs != null)
                    {
                        fs.Close();
                    }
                    File.Delete(filepath);
                }
                catch (Exception ex2)
                {
                    Log.Error("Failed to delete corrupt InstrumentSettings file: {0}, {1}", filepath, ex2);
                }
            }
            // Formats the current size the same way as ConfiguredScreenSize, for example
            // "800x480", so a plain string comparison finds a mismatch.
            string currentScreenSize = Constants.Width.ToString() + "x" + Constants.Height.ToString();
            if (settings != null)
            {
                if (isDefaults)
                    settings.IsDefault = true;
                if (settings != null && !string.Equals(currentScreenSize, settings.ConfiguredScreenSize))
                {
                    Log.Warn("InstSettings Configured Screen Size doesn't match current Screen Size: {0} != {1}",
                        currentScreenSize, settings.ConfiguredScreenSize);
                    // "768x1004" parses to 768 by 1004. Anything that does not split into exactly
                    // two parts keeps the size from the table, and a number that fails to parse is
                    // logged and also keeps it.
                    Size prevScreenSize = settings._GetDefaultScreenSize();
                    if (settings.ConfiguredScreenSize != null)
                    {
                        try
                        {
                            string[] cfgSz = settings.ConfiguredScreenSize.Split('x');
                            if (cfgSz.Length == 2)
                            {
                                int w = int.Parse(cfgSz[0]);
                                int h = int.Parse(cfgSz[1]);
                                prevScreenSize = new Size(w, h);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error("InstSetings.LoadFromFile() - failed to parse prev screen size: {0}, {1}", settings.ConfiguredScreenSize, ex);
                        }
                    }
                    settings._ConfigurePositionsForScreenSize(currentScreenSize, prevScreenSize, isInstrPanel, EFIS.Instance.IsActive);
                    string savedName;
                    if (string.Equals(filepath, GetSavedFilepath(out savedName)))
                        settings.Save();
                    else if (!settings.IsDefault)
                        settings._Save(filepath);
                }
            }
            return settings;
        }

        /// <summary>
        /// Does nothing for defaults. While a device sync is using the instruments path, Save
        /// retries itself every second. The target file follows the mode at the moment of saving,
        /// not the mode at the moment of loading.
        /// </summary>
        public void Save()
        {
            if (IsDefault)
            {
                return;
            }
            if (Updating.DeviceSynch.IsSyncingInstrumentsPath)
            {
                Platform.Instance.ExecuteDelayedAction(
                    Time.FromSeconds(1), () => { this.Save(); });
                return;
            }
            string filename;
            string filepath = GetSavedFilepath(out filename);
            Filename = filename;
            this._Save(filepath);
        }

        /// <summary>
        /// FileMode.Create overwrites any existing file. A failure shows a modal message and is not
        /// rethrown, so callers carry on with the settings still in memory.
        /// </summary>
        private void _Save(string filepath)
        {
            FileStream fs = null;
            try
            {
                fs = new FileStream(filepath, FileMode.Create);
                Serializer.Serialize(fs, this);
                fs.Close();
            }
            catch (Exception)
            {
                iMessageBox.ShowModal(CurrentState.AppForm, "Unable to save instrument settings", "Error", iMessageBox.Buttons.OK);
            }
        }

        /// <summary>
        /// Compares names after ToLower and treats null as empty; when several groups share a name,
        /// the first match wins. If nothing matches, it logs a rate-limited warning and returns
        /// null.
        /// </summary>
        public InstrumentGroup GetGroup(string groupName)
        {
            if (groupName == null)
                groupName = "";
            groupName = groupName.ToLower();
            foreach (InstrumentGroup ig in InstrumentGroups)
            {
                if (ig.Name.ToLower() == groupName)
                    return ig;
            }
            Log.WarnLimited("InstrumentSettings.GetGroup() - failed to find group: {0}", groupName);
            return null;
        }

        /// <summary>
        /// Opens the layout menu with no back action.
        /// </summary>
        public static void SettingsMenu_Instruments(Coordinate coord, Point point, object tag)
        {
            InstrumentSettings.SettingsMenu_Instruments(coord, point, tag, null);
        }
        /// <summary>
        /// Lists every group as a radio item tagged with its index string, which
        /// SettingsMenu_SetInstrumentValue converts back. The customize form adds a delete or reset
        /// item, config mode adds restore and merge items, and outside config mode the back button
        /// becomes a Customize entry that opens instrument configuration.
        /// </summary>
        public static void SettingsMenu_Instruments(Coordinate coord, Point point, object tag, Action<Point> backMenuMethod)
        {
            UI.Instance.HideContextOptions();
            Point pt = point;
            PopupMenu menu = new PopupMenu("Select Instrument Layout", Coordinate.Null, pt, CurrentState.AppForm);
            if (CustomizeInstrumentsForm.Instance != null)
            {
                // The label reads RESET when the active layout is a changed default group, and
                // DELETE otherwise.
                string actLayoutHelp = "DELETE ACTIVE LAYOUT";
                if (lorriRo.Forms.CustomizeInstrumentsForm.Instance.IsModifiedDefaultGroup())
                    actLayoutHelp = "RESET ACTIVE LAYOUT";
                menu.AddItem(actLayoutHelp + "\n(" + lorriRo.Forms.CustomizeInstrumentsForm.ActiveLayout.Name + ")", "Close", _DeleteActiveLayout);
            }
            int index = 0;
            foreach (InstrumentGroup ig in CurrentState.InstrumentSettings.InstrumentGroups)
            {
                // The index counts positions in InstrumentGroups, which is also what
                // PersistentState.ActiveInstrumentGroup stores.
                bool isActive = (CurrentState.PersistentState.ActiveInstrumentGroup == index);
                string radioImg = menu.RadioImage(isActive);
                menu.AddItem(ig.Name, radioImg, index.ToString(), SettingsMenu_SetInstrumentValue);
                if (isActive)
                    menu.HighlightLastItem();
                index++;
            }
            if (CurrentState.InstConfigMode)
            {
                menu.AddItem("[RESTORE DEFAULT LAYOUT]", menu.ForwardImgPath, _CustomizeInstruments_RestoreDefaultGroup);
                menu.AddItem("[MERGE ANOTHER LAYOUT]", menu.ForwardImgPath, _CustomizeInstruments_CloneLayout);
            }

            if (!CurrentState.InstConfigMode)
            {
                menu._form.CustomBackText = "Customize";
                menu._form.CustomBackIcon = "Instrument Layouts";
                menu._form.CustomBackMethod = _CustomizeInstruments;
            }
            menu.Show(backMenuMethod);
        }

        private static void _DeleteActiveLayout(Coordinate coord, System.Drawing.Point mouseLoc, object tag)
        {
            CustomizeInstrumentsForm.Instance.ConfirmResetActiveLayout();
        }

        /// <summary>
        /// Called from the replaced back button of the layout menu.
        /// </summary>
        private static void _CustomizeInstruments()
        {
            UI.Instance.InstrumentConfig_Show(null);
        }

        /// <summary>
        /// Returns if the user declines. The three mode items are tagged "", "-ES" and "-EF", which
        /// match the EFIS suffixes of GetSavedFilename.
        /// </summary>
        private static void _CustomizeInstruments_CloneLayout(Coordinate coord, System.Drawing.Point point, object tag)
        {
            iMessageBox.HighlightButtonIndex = 2;
            if (iMessageBox.ShowModal(null,
                "This feature enables you to merge one of your other instruments layouts into this layout.  " +
                "This process will only add new instruments from the other layout that don't already exist in the current layout.  " +
                "It will not change any existing instruments in this layout.  Once done, you can then customize this layout independently from the other layout, if desired.",
                "Merge From Other Layout?",
                iMessageBox.Buttons.YesNo, "Proceed", "Cancel", null) == iDialogResult.No)
                return;
            PopupMenu menu = new PopupMenu("Select Map Mode to Merge", Coordinate.Null, point, null);
            menu.AddItem("Normal Map Mode", null, "", _CustomizeInstruments_SelectCloneMode);
            menu.AddItem("EFIS SplitScreen Mode", null, "-ES", _CustomizeInstruments_SelectCloneMode);
            menu.AddItem("EFIS FullScreen Mode", null, "-EF", _CustomizeInstruments_SelectCloneMode);
            menu.Show();
        }

        /// <summary>
        /// Puts the mode right after the prefix of the non-panel, non-EFIS name; for example, "-ES"
        /// on a compact landscape screen gives "instSettings-ES-C.xml". No cache is passed, so the
        /// file is always read, and a size mismatch repositions it and writes it back to that other
        /// file. A missing file ends the flow with no menu.
        /// </summary>
        private static void _CustomizeInstruments_SelectCloneMode(Coordinate coord, Point point, string mode)
        {
            bool isEfisActive = (mode != "");
            string filename = "instSettings" + mode + InstrumentSettings.GetSavedFilename(false, false).Substring("instSettings".Length);
            string otherFilepath = Constants.UserDir + filename;
            InstrumentSettings other = null;
            InstrumentSettings.LoadSettingsFromFile(otherFilepath, false, isEfisActive, ref other, false);
            if (other == null)
                return;
            PopupMenu menu = new PopupMenu("Select Layout to Merge", Coordinate.Null, point, null);
            foreach (InstrumentGroup ig in other.InstrumentGroups)
            {
                menu.AddItem(ig.Name, null, ig, _CustomizeInstruments_SelectCloneLayout);
            }
            menu.Show();
        }

        /// <summary>
        /// Adds clones of the instruments whose Type is not yet in the active group. Because
        /// matching is by Type alone, a second instrument of a type already present is skipped. It
        /// then saves the settings, rebuilds the instruments and marks the map as changed.
        /// </summary>
        private static void _CustomizeInstruments_SelectCloneLayout(Coordinate coord, Point point, InstrumentGroup ig)
        {
            iMessageBox.HighlightButtonIndex = 2;
            iDialogResult result = iMessageBox.ShowModal(null,
                "Do you want to merge the selected layout '" + ig.Name + "' into the current layout?",
                "Merge Selected Layout?",
                iMessageBox.Buttons.YesNo, "MERGE", "Cancel");
            // The active group is looked up before the answer is checked, by the index kept in
            // PersistentState.
            InstrumentGroup curIG = CurrentState.InstrumentSettings.InstrumentGroups[CurrentState.PersistentState.ActiveInstrumentGroup];
            if (result == iDialogResult.Yes)
            {
                foreach (InstrumentInfo ii in ig.InstrumentInfos)
                {
                    bool alreadyExists = false;
                    for (int indx = 0; indx < curIG.InstrumentInfos.Count; indx++)
                    {
                        if (curIG.InstrumentInfos[indx].Type == ii.Type)
                        {
                            alreadyExists = true;
                            break;
                        }
                    }
                    if (!alreadyExists)
                    {
                        curIG.InstrumentInfos.Add(ii.Clone());
                    }
                }
                CurrentState.InstrumentSettings.Save();
                CurrentState.App.SetupInstruments(null, false, "InstrConfigCloned");
                AviationMap.Instance.SetMapChanged("InstrConfigCloned");
            }
        }

        /// <summary>
        /// Lists the default groups whose names no longer exist, plus a reset-all item; when none
        /// are missing, only reset-all is shown.
        /// </summary>
        private static void _CustomizeInstruments_RestoreDefaultGroup(Coordinate coord, System.Drawing.Point point, object tag)
        {
            List<InstrumentGroup> missing = CurrentState.InstrumentSettings.GetMissingDefaultGroups();
            PopupMenu menu = new PopupMenu("Restore Default Layout", Coordinate.Null, point, CurrentState.AppForm);
            foreach (InstrumentGroup ig in missing)
            {
                menu.AddItem(ig.Name, menu.ForwardImgPath, ig, _CustomizeInstruments_RestoreSelectedDefaultGroup);
            }
            menu.AddItem("[RESET ALL DEFAULTS]", menu.ForwardImgPath, _CustomizeInstruments_RestoreAllSelectedDefaultGroups);
            menu.Show(null);
        }

        /// <summary>
        /// Appends a clone so the cached default stays unchanged, selects it by its new last index,
        /// and saves.
        /// </summary>
        private static void _CustomizeInstruments_RestoreSelectedDefaultGroup(Coordinate coord, System.Drawing.Point point, object tag)
        {
            InstrumentGroup ig = tag as InstrumentGroup;
            if (ig != null)
            {
                InstrumentGroup cloneIG = ig.Clone();
                CurrentState.InstrumentSettings.InstrumentGroups.Add(cloneIG);
                CurrentState.App.SelectInstrumentGroup(CurrentState.InstrumentSettings.InstrumentGroups.Count - 1);
                CurrentState.InstrumentSettings.Save();
            }
            else
            {
                Log.Error("_CustomizeInstruments_RestoreSelectedDefaultGroup() - failed: {0}", tag);
            }
        }

        /// <summary>
        /// On Yes, replaces every layout for the current mode with a clone of the defaults, selects
        /// the first group and saves, which overwrites the user's file for this mode.
        /// </summary>
        private static void _CustomizeInstruments_RestoreAllSelectedDefaultGroups(Coordinate coord, System.Drawing.Point point, object tag)
        {
            iDialogResult result = iMessageBox.ShowModal(null,
                "Do you want to remove your own Instrument Layout customizations, and restore the iFly Default Layouts?",
                "Restore Default Layouts",
                iMessageBox.Buttons.YesNo);
            if (result == iDialogResult.Yes)
            {
                CurrentState.InstrumentSettings = InstrumentSettings.GetDefault().Clone();
                CurrentState.App.SelectInstrumentGroup(0);
                CurrentState.InstrumentSettings.Save();
            }
        }

        /// <summary>
        /// The tag is the index string set when the menu was built.
        /// </summary>
        private static void SettingsMenu_SetInstrumentValue(Coordinate coord, Point point, object tag)
        {
            CurrentState.App.SelectInstrumentGroup(Convert.ToInt32(tag));
        }
        #endregion   Static Methods

    }
}
