/*
 * Shows which chart and database components are installed and when each expires, and lets the user
 * delete installed files. Construction loads the manifest and lays out a grid of radio buttons,
 * one per non-database component group plus one shared button for all database groups. Each
 * button's Tag holds a ChartData whose list builder runs only when that button's list is first
 * shown. Selecting a button rebuilds the scroll panel as one ItemControl row per ListItem. The
 * Data builders share static "active" fields, so each builder sets them before creating items. A
 * deletion sets a static flag that makes closing the form prompt for and perform an application
 * exit.
 */
using lorriRo.Database;
using System;
using System.Collections.Generic;

using lorriRo.Controls;
using static lorriRo.Controls.iRadioButton;
using lorriRo.Updating;
using lorriRo.Database;

using System.IO;
using System.Linq;
using System.Drawing;

namespace lorriRo.Forms {
    /// <summary>
    /// Full-size form. The static Manifest and Instance fields are set during construction and
    /// cleared on close, so the Data builders and ItemControl refreshes depend on the form still
    /// being open.
    /// </summary>
    class ChartExpirationsForm : iForm {
        /// <summary>Line break of the expiration text files and of the delete prompt.</summary>
        const string CrLf = "\r\n";

        /// <summary>Alignment passed as a label's text offset: left-aligned text starts at the left edge.</summary>
        static class Alignment {
            public const int Left = 0;
        }

        /// <summary>
        /// Shared with the nested Data class, whose builders call GetGroupByID and RegionCode on
        /// it. It is loaded in OnConstruct and nulled in _OnClosed, so builders only work while the
        /// form is open.
        /// </summary>
        static Manifest s_Manifest;
        /// <summary>
        /// The most recently constructed form. ItemControl uses it to redraw the panel after a
        /// delete. It is cleared on close only if no newer form has replaced it.
        /// </summary>
        public static ChartExpirationsForm Instance { get; private set; }
        /// <summary>
        /// Holds every chart-type radio button so that only one can be selected. Its
        /// SelectionChanged event drives PopulatePanel.
        /// </summary>
        ButtonSet _radioSet;

        /// <summary>
        /// PopulatePanel returns without rebuilding when the selected button's GroupID equals this
        /// value.
        /// </summary>
        string _currentGroupID = "";// the ID of the last group used
        int _rdoButtonCount;// the total number of radio buttons added
        int _nextRdoX = 10;     // next position X where a radio button will be added
        int _topRowY;// Position Y of the top row of radio buttons; set after first radio button added
        int _rowCount;// Number of rows of radio buttons we've decided to have
        int _colWidth;// Width of column where radio buttons start
        int _rowHeight;// Height of a row of stuff where radio buttons start
        /// <summary>
        /// Passed to SetFontDependencies once all buttons exist, so their sizes can be adjusted
        /// together.
        /// </summary>
        List<iControl> _rdoList = new List<iControl>();
        /// <summary>
        /// Starting at Int32.MinValue lets the first Math.Max in _AddRadio take that button's
        /// bottom as the value.
        /// </summary>
        int _bottomRadioBottom = Int32.MinValue;// Used to calculate the position of the panel beneath radio buttons; set after first radio button added
        int _radioHeight = 0;// Height of radio buttons
        int _radioWidth = 0;// Width of radio buttons

        /// <summary>
        /// Instance and Owner are assigned before OnConstruct builds the controls.
        /// </summary>
        public ChartExpirationsForm(IForm owner)
            : base(false) {
            Instance = this;
            Owner = owner;
            OnConstruct();
        }

        /// <summary>
        /// Static state is cleared first, then the base close runs. Because WasItemDeleted is
        /// static, a delete made in this form triggers the exit prompt. Deferring it to the next
        /// tick lets the close finish before the modal message appears.
        /// </summary>
        protected override void _OnClosed() {
            s_Manifest = null;
            if (Instance == this) {
                Instance = null;
            }
            base._OnClosed();

            if (ItemControl.WasItemDeleted) {
                Platform.Instance.ExecuteOnNextTick(_ExitApplication);
            }
        }

        /// <summary>
        /// Blocks on an OK-only message, then asks the platform to exit.
        /// </summary>
        static void _ExitApplication() {
            iMessageBox.ShowModal(null, "Since you deleted at least one chart, iFly needs to be shutdown and restarted to continue.",
                "iFly Restart Required", iMessageBox.Buttons.OK);
            Platform.Instance.ExitApplication(null, null);
        }

        /// <summary>
        /// Layout works in whole columns. For example, with Width 800, cols = 800 / 235 = 3 and
        /// _colWidth becomes 800 / 3 = 266, while each button stays 230 wide. The number of rows
        /// comes from the number of buttons that will be added.
        /// </summary>
        void OnConstruct() {
            SetFullSizeFrame();
            TitlebarText = "Chart Expirations";
            AddCloseButton();

            int x = 10;
            int y = _titleBar.Bottom + 10;

            _radioSet = new ButtonSet("ChartType");
            _radioSet.SelectionChanged += ChartTypeSelection_SelectionChanged;

            StateMappings.ReadBinStateMappings();
            s_Manifest = Manifest.Load(Manifest.DataBaseURL);

            _radioHeight = (Constants.IsCompactLayout) ? 30 : 40;
            _rowHeight = _radioHeight + 2;
            _colWidth = 235;
            _radioWidth = _colWidth - 5;
            var cols = Width / _colWidth;
            _colWidth = Width / cols;// make col width fit such that it takes all possible horizontal space

            // Starts at 1 to count the single Databases button. The loop below adds one for each
            // group that gets its own button.
            var nonDbRowCount = 1;
            _rowCount = (Constants.IsCompactLayout && Constants.IsPortraitMode) ? 5 : 4;

            foreach (var cg in s_Manifest.ComponentGroups) {
                if (cg.Locality > Manifest.LocalityMode.ZippedRegion) {
                    nonDbRowCount++;
                }
            }
            // This is a ceiling division of buttons by columns. For example, 7 buttons in 3
            // columns gives 1 + 6 / 3 = 3 rows, so the grid fills column by column without
            // exceeding the column count.
            _rowCount = 1 + (nonDbRowCount - 1) / cols;
            if (_rowCount < 1) {
                _rowCount = 1;
            }

            var databaseGroups = new List<ComponentGroup>();
            var databaseIDs = new List<string>();

            // Groups at or below ZippedRegion are gathered under one Databases button. Mapped and
            // State groups get their own builders, and every other locality is treated as
            // airport-based.
            foreach (var cg in s_Manifest.ComponentGroups) {
                if (cg.Locality <= Manifest.LocalityMode.ZippedRegion) {
                    databaseGroups.Add(cg);
                    databaseIDs.Add(cg.ID);
                } else if (cg.Locality == Manifest.LocalityMode.Mapped) {
                    _AddRadio_MappedItems(cg.DisplayName, cg.ID, cg.DisplayPrefix, cg.FolderPath, cg.MainFolder.Prefix, ref x, ref y);
                } else if (cg.Locality == Manifest.LocalityMode.State) {
                    _AddRadio_StateBased(cg, cg.DisplayName, cg.ID, cg.FolderPath, cg.MainFolder.Prefix, ref x, ref y);
                } else {
                    // For situation where we don't add a folder to the manifest that contains any state-based folders.  Walk sub-folders for state infos.
                    _AddRadio_AirportBased(cg, cg.DisplayName, cg.ID, cg.FolderPath, cg.MainFolder.Prefix, ref x, ref y);
                }
            }
            // Added after the loop, so the Databases button comes last in the grid.
            _AddRadio_Databases("Databases", databaseIDs, ref x, ref y);

            iControl.SetFontDependencies(_rdoList.ToArray()); // in case actual font size changed, reposition all the radio buttons to allow for their larger size
            // The item panel starts 10 pixels below the lowest radio button and takes the
            // remaining height less 5 pixels.
            y = _bottomRadioBottom + 10;
            x = 2;
            var panelW = Width - 2 * x;
            var panelH = Height - 5 - y;

            DrawnPanel.EnsureSurfaceInitialized();
            MainScrollPanel = new ScrollablePanel(this, x, y, panelW, panelH, false, true);
            // Fills the panel for the button that _AddRadio selected first, before the base
            // construction finishes.
            PopulatePanel();
            base._OnConstruct();
        }

//
//-----------------------------------------------------------------------
//#	AddRadio_AirportBased
//-----------------------------------------------------------------------

        iRadioButton _AddRadio_AirportBased(ComponentGroup cg, string text, string groupID, string folder, string prefix, ref int x, ref int y) {
            Func<List<ListItem>> func = () => {
                var stateCodes = new List<string>(60);
                foreach (var cf in cg.SubFolders) {
                    var memberships = cf.StateMemberships;
                    foreach (var sc in memberships.GetStates()) {
                        stateCodes.Add(sc.ID);
                    }
                }
                // -----------------------
                return Data.BuildList_StateData(folder, prefix, stateCodes);
            };
            var rdo = _AddRadio(text, groupID, func, ref x, ref y);

            return rdo;
        }

        /// <summary>
        /// Treats each component name in the group's main folder as a state ID.
        /// </summary>
        iRadioButton _AddRadio_StateBased(ComponentGroup cg, string text, string groupID, string folder, string prefix, ref int x, ref int y) {
            Func<List<ListItem>> func = () => {
                var stateCodes = new List<string>(60);
                foreach (var c in cg.MainFolder.GetComponents()) {
                    stateCodes.Add(c.Name);
                }
                // -----------------------
                return Data.BuildList_StateData(folder, prefix, stateCodes);
            };
            var rdo = _AddRadio(text, groupID, func, ref x, ref y);

            return rdo;
        }

        /// <summary>
        /// The builder can return null when no state mapping data exists for the group.
        /// PopulatePanel substitutes an empty list in that case.
        /// </summary>
        iRadioButton _AddRadio_MappedItems(string text, string groupID, string dispPrefix, string folder, string prefix, ref int x, ref int y) {
            Func<List<ListItem>> func = () => {
                return Data.BuildList_MappedItems(folder, groupID, dispPrefix, prefix);
            };
            var rdo = _AddRadio(text, groupID, func, ref x, ref y);

            return rdo;
        }

        /// <summary>
        /// The button label is the manifest's region code plus " Databases", and its group ID is
        /// "db". The builder reads every database group ID collected in OnConstruct.
        /// </summary>
        iRadioButton _AddRadio_Databases(string text, List<string> groupIDs, ref int x, ref int y) {
            Func<List<ListItem>> func = () => {
                return Data.BuildList_Databases(groupIDs);
            };
            var rdo = _AddRadio(s_Manifest.RegionCode + " Databases", "db", func, ref x, ref y);

            return rdo;
        }

        /// <summary>
        /// Places one button at (x, y), records it, attaches its ChartData, and moves x and y to
        /// the next slot. The grid fills down each column first. With _rowCount 3 and _rowHeight 42
        /// starting at y 50, buttons 1 to 3 land at y 50, 92 and 134. Button 3 is a multiple of 3,
        /// so y resets to 50 and x moves right by _colWidth for button 4.
        /// </summary>
        iRadioButton _AddRadio(string text, string groupID, Func<List<ListItem>> listBuilder, ref int x, ref int y) {
            var font = iFonts.Tahoma13Bold;
            var lay = font.MeasureText(text);
            var rowPairSpace = 10;

            Rectangle rect;
            rect = new Rectangle(x, y, _radioWidth, _radioHeight);
            var rdo = AddControl(new iRadioButton(_radioSet, text, rect));
            _bottomRadioBottom = Math.Max(_bottomRadioBottom, rdo.Bottom);
            _rdoList.Add(rdo);

            // The first button in the set is selected so a list is shown when the form opens.
            if (_radioSet.Buttons.Count == 1) {
                rdo.Select();
            }

            // Cache the expirations data for this chart on the radio button for later use.			
            rdo.Tag = new ChartData(groupID, listBuilder);
            // The count, not the button, decides when to wrap. The y of the first button becomes
            // the top row for every column.
            _rdoButtonCount++;
            // Adjust the next x and y positions
            // ReSharper disable once ConvertIfStatementToSwitchStatement
            if (_rdoButtonCount == 1) {
                _topRowY = y;
            }

            if (_rdoButtonCount % _rowCount != 0) {
                y = y + _rowHeight;
            } else {
                y = _topRowY;// Move back to the top row of the next column
                x = x + _colWidth;
            }

            return rdo;
        }
//
//-----------------------------------------------------------------------
//#	ChartTypeSelection_SelectionChanged
//-----------------------------------------------------------------------

        void ChartTypeSelection_SelectionChanged(iRadioButton obj) {
            PopulatePanel();
        }
//
//-----------------------------------------------------------------------
//#	PopulatePanel
//-----------------------------------------------------------------------

        void PopulatePanel() {
            var rdo = _radioSet.SelectedButton;
            if (rdo == null) {
                return;
            }
            // Get data we've cached in the radio button earlier
            var chartData = rdo.Tag as ChartData;

            if (chartData.GroupID == _currentGroupID) {
                return;
            }

            var itemList = chartData.List;
            _PopulatePanel(itemList ?? new List<ListItem>(0));
            MainScrollPanel.Draw("PopulateData");
        }

        /// <summary>
        /// Rows stack from y 0, each placed directly below the previous one at its actual height.
        /// The scroll position resets to the top, so a new list starts at its first row.
        /// </summary>
        void _PopulatePanel(List<ListItem> listItems) {
            MainScrollPanel.ClearControls();
            int x = 5, y = 0, rowHeight;
            var w = MainScrollPanel.Width;

            foreach (var li in listItems) {
                var itemControl = new ItemControl(li, x, y);
                MainScrollPanel.AddDrawnControl(itemControl);
                rowHeight = itemControl.Height;
                y += rowHeight;
            }

            MainScrollPanel.ScrollY = 0;
        }

#region Sub-Classes

        /// <summary>
        /// One row of the expiration list. A null Type marks a section header, which ItemControl
        /// draws as a gray bar without an expiration label.
        /// </summary>
        public class ListItem {
            public string Name;
            public string Type;
            public string FolderPath;
            public string Prefix;
            string _baseFilename;
            public bool IsFound;
            public bool IsExpired;
            public bool IsPublishDateOnly;
            /// <summary>
            /// DateTime.MinValue means no date is known. ItemControl then falls back to
            /// ExpDateString or a not-installed or unknown-date message.
            /// </summary>
            public DateTime ExpDate = DateTime.MinValue;
            public string ExpDateString;
            public bool Deletable;
            /// <summary>
            /// Filled on the first name click from the sizes of the matching files, then reused.
            /// </summary>
            public string SizeStr;

//
////-----------------------------------------------------------------------
////#	ToString
////-----------------------------------------------------------------------
//			
            public override string ToString() {
                var badge = IsExpired ? "(X!)" : (IsFound ? "" : "(-!)");
                return badge + "Item<" + Prefix + ">[" + Name + ", " + Type + ", " + SizeStr + ", " + FolderPath + "]"; ;
            }

            public string BaseFilename {
                get { return _baseFilename; }
                set { _baseFilename = value; }
            }

            /// <summary>
            /// Yields every file in FolderPath named BaseFilename plus any extension, such as
            /// BaseFilename.gtj and BaseFilename.six. It yields nothing if the folder is missing.
            /// The directory is read again each time the sequence is enumerated.
            /// </summary>
            public IEnumerable<string> GetFilenames() {
                if (Directory.Exists(FolderPath)) {
                    var files = Directory.GetFiles(FolderPath, BaseFilename + ".*");
                    if (files != null) {
                        foreach (var filename in files) {
                            yield return filename;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pairs a group ID with a deferred list builder. The first read of List runs the builder
        /// and caches its result. If the builder returns null, nothing is cached and the builder
        /// runs again on the next read.
        /// </summary>
        public class ChartData {
            public string GroupID;
            List<ListItem> _list;
            Func<List<ListItem>> _listBuilder;

            public List<ListItem> List {
                get {
                    if (_list == null) {
                        _list = _listBuilder != null ? _listBuilder() : new List<ListItem>(0);
                    }

                    return _list;
                }
            }

            public ChartData(string groupID, Func<List<ListItem>> listBuilder) {
                GroupID = groupID;
                _listBuilder = listBuilder;
            }
        }
#endregion
#region Static Methods

        /// <summary>
        /// Returns the first non-blank line, "not installed" if the file is absent, or "ERR" on any
        /// exception. A file with no non-blank line reaches its end, where ReadLine returns null
        /// and Trim throws, so the result is "ERR".
        /// </summary>
        public static string GetExpDateFromTextFile(string filename) {
            string expDate;
            try {
                if (File.Exists(filename)) {
                    TextReader reader = File.OpenText(filename);
                    do {
                        expDate = reader.ReadLine();
                    } while (string.IsNullOrEmpty(expDate.Trim()));
                    reader.Close();
                } else {
                    expDate = "not installed";
                }
            } catch (Exception) {
                expDate = "ERR";
            }

            return expDate;
        }

#endregion
#region Sub-Classes

        /// <summary>
        /// Builds ListItems for each kind of chart group. Several builders route their items
        /// through the static "active" fields below.
        /// </summary>
        static class Data {
            /// <summary>
            /// Returns null when StateMappings has no data for the group. Otherwise, each named
            /// section gets a header row followed by its items, and each item is looked for first
            /// in the preview folder and then in the main folder.
            /// </summary>
            public static List<ListItem> BuildList_MappedItems(string folder, string groupID, string displayPrefix, string filePrefix) {
                var group = s_Manifest.GetGroupByID(groupID);
                var data = StateMappings.GetGroupData(groupID);
                if (data == null) {
                    return null;
                }

                // The capacity allows one header for every section except one, on top of one row
                // per name.
                var list = new List<ListItem>(data.Names.Count + (data.Sections.Count - 1));// number of headers

                _SetActiveStringValues(list, displayPrefix, filePrefix, folder);
                foreach (var section in data.Sections) {
                    if (!String.IsNullOrEmpty(section.Name)) {
                        // Goes into the same list, because _SetActiveStringValues made it the
                        // active list above.
                        _AddSectionHeader(section.Name);
                    }

                    foreach (var item in section.Items) {
                        var name = item.GetName(data);
                        var li = _CreateListItem(name, name);

                        if (!_ProcessMappedFile(li, true)) {
                            _ProcessMappedFile(li, false);
                        }

                        list.Add(li);
                    }
                }

                return list;
            }

            /// <summary>
            /// Paths are joined by plain concatenation, so FolderPath must already end in a
            /// separator. Both the .gtj and .dat files must exist for a match. The expiration date
            /// then comes from the .gtj version string, and the return value tells the caller
            /// whether to try the other location.
            /// </summary>
            private static bool _ProcessMappedFile(ListItem li, bool isPreview) {
                string basePath;
                if (isPreview) {
                    basePath = li.FolderPath + Manifest.PreviewFolderName + li.BaseFilename;
                } else {
                    basePath = li.FolderPath + li.BaseFilename;
                }

                var gtj = basePath + ".gtj";
                var dat = basePath + ".dat";

                if (File.Exists(gtj) && File.Exists(dat)) {
                    li.IsFound = true;
                    var gtjStr = ComponentFile.GetGtjVersion(gtj);
                    li.ExpDate = _ParseDataTimeGTJ(gtjStr);
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Rows get the state's name when the code is valid, or else the raw ID. The preview
            /// folder is tried before the main folder.
            /// </summary>
            public static List<ListItem> BuildList_StateData(string folder, string prefix, List<string> stateList) {
                var list = new List<ListItem>();
                _SetActiveStringValues(list, "", prefix, folder);
                foreach (var id in stateList) {
                    var code = StateCode.Get(id);
                    var li = _CreateListItem(code.IsValid ? code.Name : id, id);

                    if (!_AddStateBasedItem(li, code, true)) {
                        _AddStateBasedItem(li, code, false);
                    }

                    // An item missing in both preview and main locations falls back to the legacy
                    // .lic lookup. The resulting item, or the original item for a null state code,
                    // is added anyway.
                    if (li.IsFound || li.IsExpired) {
                        list.Add(li);
                    } else {
                        // The .lic fallback. A found legacy item has its parsed date reset to
                        // MinValue, so its row reads "Error: Expiration date unknown". A not-found
                        // legacy item shows "<Not Installed>".
                        var oldLi = _AddOldLicensedItem(code);
                        if (oldLi != null && oldLi.IsFound) {
                            oldLi.ExpDate = DateTime.MinValue;
                        }

                        list.Add(oldLi ?? li);
                    }
                }

                return list;
            }

            /// <summary>
            /// Does not use the shared active fields, so it clears the active list. A group missing
            /// from the manifest is logged and skipped. Version data read from the group's folder
            /// decides everything else, and an invalid version leaves the item not found with no
            /// date.
            /// </summary>
            public static List<ListItem> BuildList_Databases(List<string> groupIDs) {
                s_activeList = null;
                var list = new List<ListItem>();

                foreach (var id in groupIDs) {
                    var group = s_Manifest.GetGroupByID(id);
                    if (group == null) {
                        Log.ErrorLimited("BuildList_Databases() - group not found: {0}", id);
                        continue;
                    }

                    var versionData = Manifest.VersionData.DeserializeFromPath(group.FolderPath);
                    var li = new ListItem();

                    li.Name = group.Name;
                    li.Type = "DB";
                    if (versionData.IsValid) {
                        // Marked expired when the manifest's data version differs from the local
                        // one.
                        li.IsExpired = @group.Version.DataVersion != @group.VersionLocal.DataVersion;
                        // A forever expiration has no end date, so the activation date is shown as
                        // a publish date instead.
                        if (versionData.ExpirationDate.IsForever) {
                            li.IsPublishDateOnly = true;
                            li.ExpDate = versionData.ActivationDate.ToDateTime();
                        } else {
                            li.ExpDate = versionData.ExpirationDate.ToDateTime();
                        }
                    }

                    // Database rows are never deletable, so their names never become delete links.
                    li.Deletable = false;
                    li.IsFound = versionData.IsValid;

                    list.Add(li);
                }

                return list;
            }

            /// <summary>
            /// Context for the list being built. A builder must call _SetActiveStringValues before
            /// _CreateListItem, _AddSectionHeader or _AddRasterMapListItem, or those helpers use
            /// the previous builder's values.
            /// </summary>
            static List<ListItem> s_activeList;
            static string s_activeNamePrefix;
            static string s_activeFilePrefix;
            static string s_activeFolder;
            static string s_activeType;

            private static void _SetActiveStringValues(List<ListItem> list, string namePrefix, string filePrefix, string folder) {
                s_activeList = list;
                s_activeNamePrefix = namePrefix;
                s_activeFilePrefix = filePrefix;
                s_activeFolder = folder;
                s_activeType = _GetTypeForFolder(folder);
            }

            /// <summary>
            /// Matches the folder by exact string equality against the known directories. Any other
            /// folder yields an empty but non-null type, so its items still render as normal rows
            /// rather than headers.
            /// </summary>
            private static string _GetTypeForFolder(string folder) {
                if (folder == Constants.SectionalsDir) {
                    return "Sectional";
                }

                if (folder == Constants.TacDir) {
                    return "Terminal Area Chart";
                }

                if (folder == Constants.WacDir) {
                    return "World Aeronatical Chart";
                }

                if (folder == Constants.HeloDir) {
                    return "Helicopter Chart";
                }

                if (folder == Constants.LowEnrouteDir) {
                    return "Low Enroute Chart";
                }

                if (folder == Constants.HighEnrouteDir) {
                    return "High Enroute Chart";
                }

                if (folder == Constants.PlatesDir) {
                    return "Plates and Diagrams";
                }

                if (folder == Constants.AptDiagramsDir) {
                    return "Airport Diagram";
                }

                if (folder == Constants.AptImagesDir) {
                    return "Realview Image";
                }

                return "";
            }

            /// <summary>
            /// Only Name is set. The null Type is what makes ItemControl draw this row as a header.
            /// </summary>
            private static void _AddSectionHeader(string name) {
                var li = new ListItem();

                li.Name = name;

                s_activeList.Add(li);
            }

            /// <summary>
            /// Adds one raster item per suffix, in the order given.
            /// </summary>
            private static void _AddRasterMapListItems(params string[] nameSuffixes) {
                foreach (var nameSuffix in nameSuffixes) {
                    _AddRasterMapListItem(nameSuffix);
                }
            }

            /// <summary>
            /// The display name and the file base name are built from separate suffixes. For
            /// example, a file prefix "p" with suffix "TX" gives BaseFilename "pTX". The item is
            /// deletable by default.
            /// </summary>
            private static ListItem _CreateListItem(string nameSuffix, string filenameSuffix) {
                var li = new ListItem();
                li.Name = s_activeNamePrefix + nameSuffix;
                li.Deletable = true;
                li.Type = s_activeType;
                li.FolderPath = s_activeFolder;
                li.Prefix = s_activeFilePrefix;
                li.BaseFilename = s_activeFilePrefix + filenameSuffix;
                return li;
            }

            /// <summary>
            /// Unlike mapped items, a raster item needs only its .gtj file to count as found. It is
            /// added whether or not it is found.
            /// </summary>
            private static void _AddRasterMapListItem(string nameSuffix) {
                var li = _CreateListItem(nameSuffix, nameSuffix);
                var gtj = li.FolderPath + li.BaseFilename + ".gtj";

                if (File.Exists(gtj)) {
                    li.IsFound = true;
                    var gtjStr = ComponentFile.GetGtjVersion(gtj);
                    li.ExpDate = _ParseDataTimeGTJ(gtjStr);
                }

                s_activeList.Add(li);
            }

            /// <summary>
            /// The state folder is the item folder minus its last character, then "/", the optional
            /// preview folder name, the state ID and "/". For example, "charts/" with ID "TX" gives
            /// "charts/TX/" or "charts/" + PreviewFolderName + "TX/". The item folder must be
            /// non-empty. The index file is prefix + ID + ".six".
            /// </summary>
            private static bool _AddStateBasedItem(ListItem li, StateCode code, bool isPreview) {
                var id = code.ID;
                var name = code.Name;
                var dir = li.FolderPath;

                var previewPath = isPreview ? Manifest.PreviewFolderName : "";
                var path = dir[.. ^1] // Chop the / off
                           + "/" + previewPath + code.ID + "/";

                var version = Manifest.VersionData.DeserializeFromPath(path);
                var six = CondoFile.SearchableIndex2.IndexFile.GetOrCreate(path + li.Prefix + id + ".six");

                if (!Utilities.Paths.FileExists(six.Filepath)) {
                    return false;
                }

                six.Initialize(false);
                if (six.Exists) {
                    // Up to date and current version: found, dated. Not up to date but current
                    // version: expired. Otherwise neither flag is set. A true return, including
                    // the expired case, stops the caller from trying the main folder.
                    if (six.CheckVersionsUpToDate(out var isVersionOrNewer) && isVersionOrNewer) {
                        li.IsFound = isVersionOrNewer;

                        var isPubExpDate = six.Header.ExpirationDate.IsForever;
                        if (isPubExpDate) {
                            li.ExpDate = six.Header.StartDate.ToDateTime();
                        } else {
                            li.ExpDate = six.Header.ExpirationDate.ToDateTime();
                        }

                        li.IsPublishDateOnly = isPubExpDate;
                    } else if (isVersionOrNewer) {
                        li.IsExpired = true;
                    }

                    return isVersionOrNewer;
                }

                return false;
            }

            /// <summary>
            /// A null code yields null, and the caller then keeps its own item. Otherwise, a new
            /// item is built around the state's .lic file and dated from that file if it exists.
            /// </summary>
            private static ListItem _AddOldLicensedItem(StateCode code) {
                if (code.IsNull) {
                    return null;
                }

                var id = code.ID;
                var li = _CreateListItem(code.Name, id);
                var licFile = li.FolderPath + li.BaseFilename + ".lic";
                if (File.Exists(licFile)) {
                    li.IsFound = true;
                    li.ExpDate = _ParseExpireDate(licFile);
                }

                return li;
            }

            /// <summary>
            /// If "Exp " appears after the first character, the text following it is split on '-'
            /// into month, day and year. With any other number of parts, the current UTC time is
            /// returned. If "Exp " is absent or at index 0, the whole string goes to
            /// Utilities.ParseDate. Non-numeric parts make Int32.Parse throw.
            /// </summary>
            private static DateTime _ParseDataTimeGTJ(string dateStr) {
                var date = Time.UtcNow;
                var pos = dateStr.IndexOf("Exp ");
                if (pos > 0) {
                    dateStr = dateStr.Substring(pos + 4);
                    var parts = dateStr.Split('-');
                    if (parts.Length == 3) {
                        var month = Int32.Parse(parts[0]);
                        var day = Int32.Parse(parts[1]);
                        var year = Int32.Parse(parts[2]);
                        date = new DateTime(year, month, day);
                    }
                } else {
                    date = Utilities.ParseDate(dateStr, null);
                }

                return date;
            }

            /// <summary>
            /// Handles two layouts. Text starting with "pub: " is parsed from character 5 to the
            /// end, and 365 days are added. Otherwise, the text between a case-insensitive "end:"
            /// and the next CrLf is parsed with nothing added. A missing "end:" or a missing CrLf
            /// after it returns DateTime.MinValue.
            /// </summary>
            private static DateTime _ParseExpireDate(string filename) {
                DateTime dt = DateTime.MinValue;
                var text = Utilities.ReadTextFile(filename);
                var startPos = 5;
                var length = text.Length - startPos;
                var extraTime = TimeSpan.FromDays(365);

                if (!text.StartsWith("pub: ")) {
                    var lowerPos = text.ToLower().IndexOf("end:");
                    if (lowerPos < 0) {
                        return dt;
                    }

                    startPos = lowerPos + 4;
                    var endPos = text.IndexOf(CrLf, startPos);
                    if (endPos < 0) {
                        return dt;
                    }

                    length = endPos - startPos;
                    extraTime = TimeSpan.Zero;
                }

                var linCInfo = text.Substring(startPos, length);
                dt = Utilities.ParseDate(linCInfo, null);

                return dt + extraTime;
            }
        }

#endregion
#region ItemControl

        /// <summary>
        /// One list row: a name label and, except on header rows, an expiration label.
        /// </summary>
        class ItemControl : iContainerControl {
            /// <summary>
            /// Shared by every row, as the default color of the expiration text.
            /// </summary>
            private static iColor _expireTextColor = new iColor(iColors.Black, iColors.Gray_Lighter);
            public ListItem Item;
            /// <summary>
            /// Static, so it outlives the row and the form. _OnClosed reads it to decide whether to
            /// prompt for an exit.
            /// </summary>
            public static bool WasItemDeleted = false;
            public iLabel NameLabel;
            public iLabel ExpirationLabel;

            public ItemControl(ListItem item, int x, int y) {
                Item = item;
                var makeLine = item.Type == null;
                // Below 740 pixels, the name column is 160 wide with dates at x 180 and width 245.
                // Otherwise, the name column is 275 wide with dates at x 295 and width 385.
                var isCompactMap = Constants.Width < 740;// 740 is width of iFly 600 in landscape mode with latest UI
                var h = iFonts.IsLayoutEnlarged ? 40 : 35;
                var nameW = isCompactMap ? 160 : 275;
                var nameX = 10;
                var dateX = nameX + nameW + 10;
                var dateW = isCompactMap ? 245 : 385;
                Frame = new Rectangle(x, y, 650, h);
                Font = iFonts.UI.Control;
                BackgroundBrush = null;
                TextColor = DefaultTextColor;
                BottommostControl = this;

                string exp = "";
                iColor expColor = _expireTextColor;
                // The checks run in order: publish date only, then a known date or expired flag,
                // then ExpDateString, then a purple not-installed or unknown-date message. Red is
                // used when the item is flagged expired or the countdown finds the date past.
                if (!makeLine) {
                    if (item.IsPublishDateOnly) {
                        exp = "Pub: " + item.ExpDate.ToString("M/d/yyyy", CurrentState.DateTimeFormatter);
                    } else if (item.ExpDate > DateTime.MinValue || item.IsExpired) {
                        var expired = item.IsExpired;
                        if (expired) {
                            exp = "EXPIRED";
                        } else {
                            var expiringSoon = _GetExpirationText_new(item, out expired);
                            exp = item.ExpDate.ToString("M/d/yyyy", CurrentState.DateTimeFormatter) + expiringSoon;
                        }

                        if (expired) {
                            expColor = iColors.Red;
                        }
                    } else if (!String.IsNullOrEmpty(item.ExpDateString)) {
                        exp = item.ExpDateString;
                    } else {
                        expColor = iColors.Purple;
                        if (!item.IsFound) {
                            exp = "<Not Installed>";
                        } else {
                            exp = "Error: Expiration date unknown";
                        }
                    }
                }

                var font = iFonts.Tahoma14;
                var fontLink = iFonts.Tahoma14Underlined;
                NameLabel = AddLabel(new iLabel(item.Name, new Rectangle(nameX, 0, nameW, h), Alignment.Left, font));
                NameLabel.TextLineSpacing = 0.96F;

                if (makeLine) {
                    NameLabel.Left = 0;
                    NameLabel.TextIndent = 10;
                    NameLabel.Width = Width;
                    NameLabel.BackgroundBrush = iBrushes.Gray_Light;
                    NameLabel.BorderPen = iPens.Black_Width2;
                } else if (Item.IsFound && Item.Deletable) {
                    NameLabel.Font = fontLink;
                    NameLabel.IsLink = true;
                    NameLabel.TextColor = iColors.UI.TextLink;
                    NameLabel.IsClickable = true;
                    NameLabel.Click += _OnLabelClick;
                }

                if (!makeLine) {
                    // Header rows never reach this line, so their ExpirationLabel stays null.
                    ExpirationLabel = AddLabel(new iLabel(exp, new Rectangle(dateX, 0, dateW, h), Alignment.Left, font, null, expColor));
                }
            }

            /// <summary>
            /// Sizes are summed once and cached in SizeStr. Bytes shifted right by 10 give KB, and
            /// anything over 10000 KB is shown in whole MB by dividing by 1000. For example,
            /// 25,600,000 bytes is 25000 KB, shown as "25 MB", while 5,120,000 bytes is 5000 KB,
            /// shown as "5000 KB". If summing throws, SizeStr stays null and the menu shows empty
            /// parentheses.
            /// </summary>
            void _OnLabelClick(iControl ctrl, Point mousePos) {
                if (Item.SizeStr == null) {
                    try {
                        var size = 0L;
                        foreach (var f in Item.GetFilenames()) {
                            var file = new FileInfo(f);
                            if (file != null)
                                size += file.Length;
                        }

                        var sizeInK = (int)(size >> 10);
                        if (sizeInK > (10 * 1000))
                            Item.SizeStr = (sizeInK / 1000)
                                           + " MB";
                        else
                            Item.SizeStr = sizeInK
                                           + " KB";
                    } catch (Exception ex) {
                        Log.Error("_OnLabelClick() - failed: {0}, {1}", Item.BaseFilename, ex);
                    }
                }

                PopupMenu popup = new PopupMenu("Options", Coordinate.Null, Platform.Instance.MousePosition);
                popup.AddItem("Delete " + Item.Name + " (" + Item.SizeStr + ")", Constants.ImagesDir + "MarkerX.png", Item, _DeleteItem);
                popup.Show();
            }

            /// <summary>
            /// One day is added so the expiration date itself counts as valid. With 2.5 days
            /// remaining the text is " (2 days left)". From 1.0 up to 2.0 days it is " (1 day
            /// left)". Below one day it counts hours, for example " (12 hours left)". At -2.5 days
            /// it is " (2 days expired)", and expired is set. DateTime.MaxValue gives no suffix.
            /// </summary>
            string _GetExpirationText_new(ListItem li, out bool expired) {
                if (li.ExpDate == DateTime.MaxValue) {
                    expired = false;
                    return "";
                }

                var diff = li.ExpDate.AddDays(1) - Time.UtcNow;
                if (diff.TotalHours >= 0) {
                    expired = false;
                    if ((int)diff.TotalDays == 1) {
                        return " (1 day left)";
                    }

                    if (diff.TotalDays > 1) {
                        return " (" + (int)diff.TotalDays + " days left)";
                    }

                    return " (" + (int)diff.TotalHours + " hours left)";
                }

                expired = true;
                return " (" + (int)-diff.TotalDays + " days expired)";
            }

            /// <summary>
            /// After a Yes, each matching file has its resource usage disabled before deletion. The
            /// static flag is set after each file. The first failure shows a message and stops the
            /// loop. The row is then shown as not installed even if deletion stopped partway, and
            /// the panel is redrawn through Instance.
            /// </summary>
            void _DeleteItem(Coordinate coord, Point mouseLoc, ListItem li) {
                var msg = "Please confirm you wish to delete this item: " + CrLf;
                msg += "  Name: " + li.Name + CrLf;
                msg += "  Type: " + li.Type + CrLf;
                msg += "  Expire Date: " + li.ExpDate.ToString("M/d/yyyy", CurrentState.DateTimeFormatter) + CrLf;
                msg += "  Size on Disk: " + li.SizeStr;

                if (iMessageBox.ShowModal(null, msg, "Confirm Delete", iMessageBox.Buttons.YesNo, "Delete", "Cancel") == iDialogResult.Yes) {
                    foreach (var filename in li.GetFilenames()) {
                        try {
                            var f = lorriRo.Data.FileResource.GetFileResource(filename);
                            f?.DisableUsage();

                            Utilities.Paths.TryDeleteFile(filename, true, true);


                            WasItemDeleted = true;
                        } catch (Exception) {
                            iMessageBox.ShowModal(null, "Unable to delete file '" + filename + "'.  Please restart iFly EFB and try again.",
                                "Unable to Delete File", iMessageBox.Buttons.OK);
                            break;
                        }
                    }

                    NameLabel.Font = iFonts.Tahoma14;
                    NameLabel.IsLink = false;
                    NameLabel.TextColor = iColors.Black;
                    NameLabel.IsClickable = false;

                    ExpirationLabel.Text = "<Not Installed>";
                    ExpirationLabel.TextColor = iColors.Purple;

                    if (Instance != null) {
                        Instance.MainScrollPanel.PresentationNeedsRefreshed = true;
                        Instance.MainScrollPanel.Draw("ItemDeleted");
                        Instance.Refresh();
                    }
                }
            }
        }
#endregion
    }
}
