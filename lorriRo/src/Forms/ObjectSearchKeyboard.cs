/*
 * Runs a full-screen search form in which text typed on an on-screen keyboard searches the
 * navigation database, and the matches appear as selectable rows in a scrolling panel. Each change
 * to the search box calls _UpdateSearchResults. That method runs the static DoSearch to refill the
 * shared ResultsList, then calls _PresentSearchResults to rebuild the RowControl rows. In
 * multi-entry mode, space-separated words resolve to one result per word, and tapping a row writes
 * its short name back into that word. Closing with OK stores the text in a static history;
 * cancelling clears the results. After closing, the map is fitted to what remains. The static
 * Instance lets rows reach the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using lorriRo.Application;
using lorriRo.Controls;
using lorriRo.Licensing;
using static lorriRo.NavDB;
using static lorriRo.NavDB.Find;
using static lorriRo.Utilities;

using ResultsList = lorriRo.NavDB.GeoSearchable.ResultsList;

namespace lorriRo.Forms
{
    [SuppressMessage("ReSharper", "ConvertPropertyToExpressionBody")]
    internal class ObjectSearchKeyboard : iForm, IObjectSearchKeyboard
    {
        #region --Nested Classes--

        /// <summary>
        /// A clickable result row. The constructor picks an alternating background, an icon and one
        /// line of text from the item's ObjectType. A single static SelectedRow, shared by all
        /// rows, tracks the highlighted one.
        /// </summary>
        public class RowControl : iLabel
        {
            static private RowControl _selectedRow;

            /// <summary>
            /// Setting the same row does nothing. Otherwise the old row gets back its normal colors
            /// before the new row gets the selection colors, so at most one row shows as selected
            /// at a time. Null clears the selection.
            /// </summary>
            public static RowControl SelectedRow
            {
                get { return _selectedRow; }
                set
                {
                    if (_selectedRow == value)
                        return;

                    if (_selectedRow != null)
                        _selectedRow._OnDeselected();

                    _selectedRow = value;

                    if (_selectedRow != null)
                        _selectedRow._OnSelected();
                }
            }

            public bool IsSelected
            {
                get { return SelectedRow == this; }
            }

            /// <summary>
            /// Chooses the yellow/brown multi-entry brushes and blue text instead of the plain row
            /// colors, both here and when a row is deselected.
            /// </summary>
            public bool IsMultiEntryMode;
            public NavDB.GeoSearchable Item;
            /// <summary>
            /// Position of this row among the rows presented. In multi-entry mode it is also the
            /// index of the space-separated word in SearchText that a click replaces.
            /// </summary>
            public int ResultIndex;
            public AlphaBitmap? Icon = null;

            /// <summary>
            /// Kept so that _OnDeselected can restore this row's own alternating color after the
            /// selection brush has replaced it.
            /// </summary>
            public iBrush NormalBackgroundBrush;
            /// <summary>
            /// Even rows use the "0" brushes and odd rows the "1" brushes; the ME pair is used for
            /// multi-entry rows.
            /// </summary>
            static private iBrush _bgBrush0 = iBrush.Create(new iColor(iColors.White, iColors.Gray_Dark));
            static private iBrush _bgBrush1 = iBrush.Create(new iColor(iColors.Gray_Lighter2, iColors.Gray_Darker));
            static private iBrush _bgBrush0ME = iBrush.Create(new iColor(iColors.Yellow_VeryPale, iColors.Brown_Darker));
            static private iBrush _bgBrush1ME = iBrush.Create(new iColor(iColors.Yellow_VeryPale_Dim, iColors.Brown_Darkest));

            static private iColor s_DefaultRowFontColor = new iColor(iColors.Black, iColors.Gray_Lighter);
            static private iColor s_DefaultRowFontColor_ME = new iColor(iColors.Blue_Darker, iColors.Blue_Lighter_Dim);
            public static iBrush SelectedBackgroundBrush = iBrush.Create(iColors.Blue_Darker);
            public static iColor SelectedTextColor = new iColor(iColors.White, iColors.Gray_Lighter);
            public static iBrush MouseDownBackgroundBrush = iBrushes.Gray_Dark;
            public static iColor MouseDownTextColor = new iColor(iColors.White, iColors.Gray_Lighter2);


            /// <summary>
            /// The alignment is passed as 50 plus textIndent, so multi-entry rows after the first
            /// (indent 18) are shifted right of the first row.
            /// </summary>
            public RowControl(int index, bool isMultiEntry, NavDB.GeoSearchable item, string prefix, int textIndent, int resultIndex, Rectangle rect)
                : base("", rect, align: 50 + textIndent)
            {
                IsMultiEntryMode = isMultiEntry;
                Item = item;
                ResultIndex = resultIndex;

                IsClickable = true;
                BackgroundBrush_MouseDown = MouseDownBackgroundBrush;
                TextColor_MouseDown = MouseDownTextColor;

                // Parity of the row index picks the stripe. For example, index 0 gets _bgBrush0
                // and index 3 gets _bgBrush1, or their ME versions in multi-entry mode.
                if (IsMultiEntryMode)
                    NormalBackgroundBrush = index % 2 == 0 ? _bgBrush0ME : _bgBrush1ME;
                else
                    NormalBackgroundBrush = index % 2 == 0 ? _bgBrush0 : _bgBrush1;

                BackgroundBrush = NormalBackgroundBrush;

                TextColor = IsMultiEntryMode ? s_DefaultRowFontColor_ME : s_DefaultRowFontColor;

                string? iconPath;
                // Apt, CL and Airway have their own icons, NULL gets none, and every other object
                // type falls through to the VOR icon.
                if (item.ObjectType == "Apt")
                    iconPath = "Airport.png";
                else if (item.ObjectType == "CL")
                    iconPath = "CustomLocation.png";
                else if (item.ObjectType == "NULL")
                    iconPath = null;
                else if (item.ObjectType == "Airway")
                    iconPath = "Airway.png";
                else
                    iconPath = "VOR.png";

                if (iconPath != null)
                {
                    // The mask image name is derived from the icon name, so "Airport.png" pairs
                    // with "Airport_mask.png" in the same images directory.
                    Icon = new AlphaBitmap(Constants.ImagesDir + iconPath, Constants.ImagesDir + iconPath.Replace(".png", "_mask.png"), false);
                    Icon.UsesNightModeBitmap = true;
                }
                    

                // The text layout depends on the type: airports show "[code] name, city-state
                // (distance)", and custom locations show the name with "(Custom)" and the
                // distance.
                if (item.ObjectType == "Apt")
                    Text = prefix + "[" + item.ObjectCode + "] " + item.ObjectName + ", " + item.ObjectCityState + " (" + item.DistanceDirectionTo.Distance.ToStringNM() + ")";
                else if (item.ObjectType == "CL")
                    Text = prefix + item.ObjectName + " (Custom), (" + item.DistanceDirectionTo.Distance.ToStringNM() + ")";
                else if (item.ObjectType == "NULL")
                {
                    // An unresolved code in multi-entry mode tells the user what to do next. Codes
                    // of five or more characters point to a text search via Done, and shorter ones
                    // need an exact code.
                    if (this.IsMultiEntryMode)
                    {
                        if (item.ObjectCode.Length >= 5)
                            Text = prefix + "[" + item.ObjectCode + "] ??? (tap 'Done' for text search)";
                        else
                            Text = prefix + "[" + item.ObjectCode + "] ??? (exact code required)";
                    }
                    else
                        Text = prefix + "[" + item.ObjectCode + "] ??? (no match found)";
                }
                else if (item.ObjectType == "Airway")
                {
                    // An airway's distance is shown only when it is greater than zero feet.
                    if (item.DistanceDirectionTo.Distance.Feet > 0)
                        Text = prefix + item.ObjectName + " (" + item.ObjectType + ") (" + item.DistanceDirectionTo.Distance.ToStringNM() + ")";
                    else
                        Text = prefix + item.ObjectName + " (" + item.ObjectType + ")";
                }
                else
                {
                    string typeDesc = item.ObjectType;
                    // For VOR-family and NDB items, the frequency is appended only when a navaid
                    // with that short name exists, has a frequency, and lies within 999999 squared
                    // units of the item's location.
                    if (item.ObjectType.StartsWith("VOR") || item.ObjectType == "NDB")
                    {
                        NavaidInfo navaid = Find.NavaidById(item.ObjectShortName);
                        if (navaid != null && !string.IsNullOrEmpty(navaid.Frequency))
                            if (Utilities.Geo.FindDistance_SquaredUnits(item.ObjectLocation, navaid.Location) < 999999)
                                typeDesc += ", Frq " + navaid.Frequency;
                    }

                    // The bracketed code is shown only when it differs from the name, so an item
                    // whose code equals its name shows that text once.
                    if (item.ObjectCode != item.ObjectName)
                        Text = prefix + "[" + item.ObjectCode + "] " + item.ObjectName + " (" + typeDesc + "), " + item.ObjectCityState + " (" + item.DistanceDirectionTo.Distance.ToStringNM() + ")";
                    else
                        Text = prefix + item.ObjectName + " (" + typeDesc + "), " + item.ObjectCityState + " (" + item.DistanceDirectionTo.Distance.ToStringNM() + ")";
                }
            }

            /// <summary>
            /// The icon is drawn after the base label, so it sits on top of the background. It is
            /// offset down by (Height - 50) / 2 minus 2; for example, a 60-pixel row gives dy 5 and
            /// an icon top 3 pixels below the row top.
            /// </summary>
            protected override void OnDraw(Graphics g, Bitmap bitmap, int x, int y)
            {
                base.OnDraw(g, bitmap, x, y);

                if (Icon != null)
                {
                    int dy = (Height - 50) >> 1;
                    ImageUtility.DrawImage(Icon, bitmap, g, new Rectangle(Left + x, Top + y + dy - 2, Icon.Width, Icon.Height));
                }
            }

            /// <summary>
            /// A tap on the row that is already selected closes the form through the OK path in
            /// single mode, or clears the selection in multi-entry mode. A tap on an unselected row
            /// selects it in single mode. In multi-entry mode it instead swaps the row's word in
            /// the search text.
            /// </summary>
            protected override void OnClick(int x, int y)
            {
                base.OnClick(x, y);

                if (IsSelected)
                {
                    if (ObjectSearchKeyboard.Instance.SearchResults.IsMultiEntry)
                        SelectedRow = null;
                    else
                        Instance.UserCloseForm(false);
                }
                else  //is not already selected
                {
                    if (!ObjectSearchKeyboard.Instance.SearchResults.IsMultiEntry)
                        SelectedRow = this;
                    else if (Item.ObjectType != "NULL")  //invalid (NULL) waypoint name is not selectable
                    {
                        // Rebuilds the text with a trailing space after every word. For example,
                        // "ABC DE" with ResultIndex 1 and short name "DEF" becomes "ABC DEF ", so
                        // the next typed word starts a new entry.
                        string[] words = Instance.SearchText.Split(' ');
                        words[ResultIndex] = Item.ObjectShortName;

                        string result = "";
                        foreach (string n in words)
                        {
                            result += n + " ";
                        }

                        // SearchText writes to the keyboard's typed text, so the text box is set
                        // explicitly as well before both panels are redrawn.
                        Instance.SearchText = result;
                        Instance.PnlText.Text = Instance.SearchText;
                        Instance.DrawnPanel.Draw("SelectedRow");
                        Instance.MainScrollPanel.Draw("SelectedRow");
                    }
                }
            }

            protected override void OnMouseDown(int x, int y)
            {
                base.OnMouseDown(x, y);
            }

            protected override void OnMouseUp(int x, int y)
            {
                base.OnMouseUp(x, y);
            }

            /// <summary>
            /// Applies the shared selection colors; only the SelectedRow setter calls this and
            /// _OnDeselected.
            /// </summary>
            private void _OnSelected()
            {
                BackgroundBrush = SelectedBackgroundBrush;
                TextColor = SelectedTextColor;
            }

            /// <summary>
            /// Restores exactly the brush and text color the constructor chose, based on the stored
            /// NormalBackgroundBrush and the mode flag.
            /// </summary>
            private void _OnDeselected()
            {
                BackgroundBrush = NormalBackgroundBrush;
                TextColor = IsMultiEntryMode ? s_DefaultRowFontColor_ME : s_DefaultRowFontColor;
            }
        }

        #endregion

        private static iColor TextColor = iColors.UI.LabelText;
        private static iColor BackgroundColor = new iColor(iColors.White, iColors.Black);
        private static iPen ForecolorPen = new iPen(new iColor(iColors.Black, iColor.FromGreyscale(200)));
        /// <summary>
        /// Caption labels indexed by the integer value of ResultsType for the filter button. The
        /// seven entries must stay in the same order as that enum, or the caption will be wrong or
        /// the lookup will fail.
        /// </summary>
        private static string[] s_ResultsTypes = new string[] { "Airports", "Airports", "Navaids", "Fixes", "Custom", "Airways", "All" };
        /// <summary>
        /// Static, so the history is shared by every instance of the form. New entries go to the
        /// front, making index 0 the newest.
        /// </summary>
        public static List<SearchRequest> SearchRequestHistory = new List<SearchRequest>();
        /// <summary>
        /// Search origin and next location, passed to every DoSearch call. _centerLoc is also where
        /// nearest results are shown again on cancel or back.
        /// </summary>
        private Coordinate _centerLoc;
        private Coordinate _nextLoc;
        private string _initialSearchText;
        private bool _includeAirways;
        /// <summary>
        /// When set, cancelling or pressing back reopens the nearest-results view around
        /// _centerLoc.
        /// </summary>
        private bool _returnToNearest;
        private bool _airportsOnly;
        public bool IsMultiEntryAllowed;
        private iTextBox PnlText;
        private iButton BtnFilter;
        private iButton BtnClearText;
        private iButton BtnPasteFromClipboard;
        private iButton BtnPreviousSearches;
        private iButton BtnEnterLatLon;
        private iButton BtnCancel;
        private iButton BtnDone;
        private string _lastMultiEntrySearchText = null;
        /// <summary>
        /// Set by _RecordMultiEntry after results are shown. The next DoSearch takes the
        /// multi-entry path only when the previous result was multi-entry and the text contained a
        /// space.
        /// </summary>
        private bool _wasMultiEntrySearchText;
        private bool _hasNullResult; //any result with the "NULL" object type returned from Find code.
        private static iColor SearchTextColor = new iColor(iColors.Blue_Darker, iColors.Blue_Pale);
        /// <summary>
        /// Text of the last geocoding query. SetSelectButtonText compares it with the current text
        /// to decide whether the Google button is enabled.
        /// </summary>
        private string _lastGoogleSearch = null;

        /// <summary>
        /// Set by each constructor and cleared in _OnClosed only if it still points at the form
        /// being closed, so a newer form is not cleared by an older one closing.
        /// </summary>
        public static ObjectSearchKeyboard Instance { get; private set; }

        /// <summary>
        /// Always builds a new form, which becomes Instance.
        /// </summary>
        public static ObjectSearchKeyboard GetOrCreate(IForm parent, bool returnToNearest, bool airportsOnly, string initialSearchText, bool isMuliEntryAllowed, bool includeAirways, Coordinate centerLoc, Coordinate nextLoc)
        {
            return new ObjectSearchKeyboard(parent, returnToNearest, airportsOnly, initialSearchText, isMuliEntryAllowed, includeAirways, centerLoc, nextLoc);
        }

        /// <summary>
        /// Passed by reference to DoSearch, which clears, trims or appends to this same list.
        /// </summary>
        public ResultsList SearchResults = new ResultsList();

        /// <summary>
        /// A null initial text is stored as an empty string so that later length checks and Split
        /// calls have a string to work on.
        /// </summary>
        protected ObjectSearchKeyboard(IForm owner, bool returnToNearest, bool airportsOnly, string initialSearchText, bool isMuliEntryAllowed, bool includeAirways, Coordinate centerLoc, Coordinate nextLoc)
            : base(owner, true)
        {
            Instance = this;
            
            _returnToNearest = returnToNearest;
            _airportsOnly = airportsOnly;
            _initialSearchText = (initialSearchText == null) ? "" : initialSearchText;
            IsMultiEntryAllowed = isMuliEntryAllowed;
            _centerLoc = centerLoc;
            _nextLoc = nextLoc;
            _includeAirways = includeAirways;

            _OnConstruct();
        }

        public SearchRequest? LastSearchRequest { get; set; }

        /// <summary>
        /// Reads and writes the keyboard's typed text, not the text box, so it can be used only
        /// after _OnConstruct has created the keyboard.
        /// </summary>
        public string SearchText
        {
            get { return _keyboardControl.TypedText; }
            set { _keyboardControl.TypedText = value; }
        }

        /// <summary>
        /// Lays out the filter button and text box across the top, the results panel below them, a
        /// column of buttons on the right and the keyboard at the bottom. In landscape compact
        /// layout the Paste button is left out and the column starts at y 3.
        /// </summary>
        private void _OnConstruct()
        {
            int keyboardHeight = Keyboard.CalculateHeight(5);
            SetFullSizeFrame(0);

            bool portraitCompact = Constants.IsPortraitMode && Constants.IsCompactLayout;
            bool landscapeCompact = !Constants.IsPortraitMode && Constants.IsCompactLayout;

            // For example, a non-compact layout with Width 800 gives rightSideWidth 125 and a
            // button column starting at x 800 - 125 - 7 = 668.
            int rightSideWidth = portraitCompact ? 88 : 125;
            int topNegativeSpace = Constants.Width - rightSideWidth - 7;
            int rightButtonHeight = iButton.StandardHeight + (Constants.IsPortraitMode ? 19 : 2);
            int rightButtonSpacing = rightButtonHeight + 6;

            // In the first two rectangles below, y (5) is used as the left edge and x (4) as the
            // top.
            int x = 4;
            int y = 5;
            string ellipses = portraitCompact ? "" : "...";

            iFont filterFilter = iFonts.Tahoma16Bold;

            // Outside landscape compact layout, the top row spans the full width minus 12. The
            // filter button's width plus a 5-pixel gap is then subtracted to size the text box.
            int resultsWidth = landscapeCompact ? topNegativeSpace - 7 - y : Constants.Width - y - 7;
            int widthForScrollPanel = landscapeCompact ? (y + resultsWidth - 9) : (Constants.Width - rightSideWidth - 22);
            if (portraitCompact)
            {
                resultsWidth += 2;
                topNegativeSpace += 2;
                widthForScrollPanel += 4;
            }

            {
                // The caption reflects the static Filter.ResultsType, so the form opens showing
                // whatever filter was chosen last.
                BtnFilter = AddControl(new iButton("Search '" + s_ResultsTypes[(int)NavDB.Find.Filter.ResultsType] + "'", new Rectangle(y, x, 165, iButton.StandardHeight)));
                BtnFilter.Click += BtnFilter_Click;
                resultsWidth -= (BtnFilter.Width + 5);

                PnlText = AddControl(new iTextBox("", new Rectangle(BtnFilter.Right + 5, x, resultsWidth, iButton.StandardHeight), 5, filterFilter));
                PnlText.TextColor = SearchTextColor;
                // The box shows uppercase only. The keyboard's Done key starts as Cancel until
                // SetSelectButtonText finds a selection.
                PnlText.AllowLowercase = false;
                PnlText.DisplayTextForDoneKey = "Cancel";
                PnlText.TextChanged += PnlText_TextChanged;
            }
            
            x = 7;
            y = PnlText.Bottom + 7;
            // The results panel fills from under the text box down to 8 pixels above the keyboard.
            MainScrollPanel = new ScrollablePanel(this, x, y, widthForScrollPanel, Constants.Height - y - keyboardHeight - 8);
            
            _AddInstructions();

            {
                // A bordered panel framing the results panel, 2 to 3 pixels larger on each side.
                var pnl2 = AddControl(new iPanel(new Rectangle(x - 3, y - 2, MainScrollPanel.Width + 9 + 5, MainScrollPanel.Height + 4)));
                pnl2.BorderPen = iPens.Black_Width2;
            }

            var buttonRect = new Rectangle(topNegativeSpace, 3, rightSideWidth, rightButtonHeight);
            if (!landscapeCompact)
                buttonRect.Y = PnlText.Bottom + 6;

            if (!landscapeCompact)
            {
                BtnPasteFromClipboard = AddControl(new iButton("Paste", buttonRect));
                BtnPasteFromClipboard.Click += BtnPasteText_Click;
                buttonRect.Y += rightButtonSpacing;
            }

            {
                BtnClearText = AddControl(new iButton("Clear", buttonRect));
                BtnClearText.Click += BtnClearText_Click;
                buttonRect.Y += rightButtonSpacing;

                BtnPreviousSearches = AddControl(new iButton("Previous" + ellipses, buttonRect));
                BtnPreviousSearches.TextLineSpacing = 10;
                BtnPreviousSearches.Click += BtnPreviousSearches_Click;
                
                // With no stored history there is nothing to pick, so the button starts disabled.
                if (SearchRequestHistory.Count == 0)
                    BtnPreviousSearches.Enabled = false;

                buttonRect.Y += rightButtonSpacing;

                BtnEnterLatLon = AddControl(new iButton("Lat/Lng" + ellipses, buttonRect));
                BtnEnterLatLon.TextLineSpacing = 10;
                BtnEnterLatLon.Click += BtnEnterLatLon_Click;
                buttonRect.Y += rightButtonSpacing;
                
                BtnCancel = AddControl(new iButton("Cancel", buttonRect));
                BtnCancel.Click += BtnCancel_Click;
                BtnCancel.Highlighted = true;
                buttonRect.Y += rightButtonSpacing;

                BtnDone = AddControl(new iButton("Done", buttonRect));
                // Done stays disabled until SetSelectButtonText sees a selected row or a
                // multi-entry result.
                BtnDone.Enabled = false;
                BtnDone.Click += BtnDone_Click;
            }
            
            {
                x = Width - 6;
                y = Height - keyboardHeight - 2;
                _keyboardControl = AddControl(Keyboard.Create(new Rectangle(3, y, x, 100), 5));
                _keyboardControl.TypedTextChanged += Keyboard_Control1_TypedTextChanged;
                _keyboardControl.FocusedTextBox = PnlText;
                _keyboardControl.OnDoneKey += OnDoneButton_Click;
            }

            // Must follow the keyboard's creation, because SearchText reads and writes
            // _keyboardControl.
            SearchText = _initialSearchText;
            iControl.SetFontDependencies(BtnPasteFromClipboard, BtnClearText, BtnPreviousSearches, BtnFilter, BtnEnterLatLon, BtnDone, BtnCancel);
            base._OnConstruct();
        }

        /// <summary>
        /// Shows the minimum-length hint, plus the space-separator hint when multi-entry is
        /// allowed. This is also used when the text becomes too short to search.
        /// </summary>
        private void _AddInstructions()
        {
            int lwidth = MainScrollPanel.Width - 20;
            MainScrollPanel.AddControl(new iLabel("(type at least 2 characters to search)", new Rectangle(10, 5, lwidth, 40), 0, iFonts.Tahoma13));
            if (IsMultiEntryAllowed)
                MainScrollPanel.AddControl(new iLabel("Use <Space> to separate multiple waypoints.", new Rectangle(10, 50, lwidth, 40), 0, iFonts.Tahoma13, textColor: iColors.Red_Dark));
        }

        public ResultsList LastSearchResults { get { return SearchResults; } }

        /// <summary>
        /// Remembers whether the latest results were multi-entry for text containing a space.
        /// Nothing is recorded when multi-entry is not allowed, so the flag stays false.
        /// </summary>
        private void _RecordMultiEntry(string searchText, bool isMultiEntry)
        {
            if (!IsMultiEntryAllowed)
                return;

            bool isMultiEntryWords = isMultiEntry && searchText.Contains(' ');
            if (isMultiEntryWords == _wasMultiEntrySearchText)
                return;

            _wasMultiEntrySearchText = isMultiEntryWords;
        }

        /// <summary>
        /// Empties the results before each search unless the cursor is at position 0. The
        /// multi-entry branch of DoSearch otherwise keeps and trims the existing list.
        /// </summary>
        private void PnlText_TextChanged(iControl ctrl)
        {
            if (_keyboardControl.FocusedTextBox.CursorPosition > 0)
                SearchResults.Clear();

            _UpdateSearchResults();
        }

        /// <summary>
        /// Cleans a leading space or a double space by writing the corrected text back to both the
        /// box and the keyboard, and skips searching in that pass. For example, " AB" becomes "AB"
        /// and "AB  CD" becomes "AB CD".
        /// </summary>
        private void _UpdateSearchResults()
        {
            int ticks = Environment.TickCount;

            string? fixedText = null;
            string text = PnlText.Text;
            if (text.StartsWith(" "))
                fixedText = text.Substring(1);
            if (text.Contains("  "))
                fixedText = text.Replace("  ", " ");
            if (fixedText != null)
            {
                PnlText.Text = fixedText;
                _keyboardControl.TypedText = fixedText;
            }
            else if (DoSearch(PnlText.Text, _wasMultiEntrySearchText, _includeAirways, IsMultiEntryAllowed, _centerLoc, _nextLoc, ref SearchResults))
            {
                _PresentSearchResults(true);
            }
            else
            {
                // DoSearch returns false only for the special code it handles itself, and then the
                // form closes on the next tick.
                Platform.Instance.ExecuteOnNextTick(Close);
                return;
            }
        }

        /// <summary>
        /// Convenience overload that uses the current GPS location both as the center and as the
        /// next location.
        /// </summary>
        public static bool DoSearch(string searchText, bool wasMultiEntrySearchText, bool includeAirways, bool isMultiEntryAllowed, ref ResultsList searchResults)
        {
            Coordinate centerLoc = GPS.Instance.Location;
            return DoSearch(searchText, wasMultiEntrySearchText, includeAirways, isMultiEntryAllowed, centerLoc, centerLoc, ref searchResults);
        }

        /// <summary>
        /// Decodes a geohash phrase first when that setting is on and the text has at least 3
        /// characters. It then either resolves the words one by one (multi-entry) or runs a fresh
        /// filtered search. Any decoded phrase is placed at the front of the results.
        /// </summary>
        public static bool DoSearch(string searchText, bool wasMultiEntrySearchText, bool includeAirways, bool isMultiEntryAllowed, Coordinate centerLoc, Coordinate nextLoc, ref ResultsList searchResults)
        {
            searchText = searchText.Trim();
            Utilities.GeohashPhraseEncoder.GeohashPhraseInfo? geoHashPhraseInfo = (CurrentState.Settings.GeoHashPhrasesOn && searchText.Length >= 3) ? Utilities.GeohashPhraseEncoder.Decode(searchText.Trim()) : null;
            
            if (wasMultiEntrySearchText && searchText.Contains(' ') && geoHashPhraseInfo == null)
            {
                string[] words = searchText.Split(' ');
                // One result is kept per completed word. For example, "ABC DEF " splits into three
                // parts, the last one empty, so maxResultsCount is 2 and any results beyond two
                // are dropped before the code lookup.
                int maxResultsCount = words.Length - 1;
                if (maxResultsCount > 1 && AviationMap.Instance.RenderGisMapCount >= 2 && words[maxResultsCount - 1].Length < 4 && searchResults.Count > 1 && searchResults[searchResults.Count - 1].ObjectType == "Apt")
                    maxResultsCount--;  //we can allow second to last waypoint to be a 4-letter code too IF the last result is an airport.
                while (searchResults.VirtualCount > maxResultsCount)  //when a search finally fails, we add this phrase into the results to trigger UI-error indication.
                    searchResults.RemoveLast();

                Find.FindObjectListByCode(searchText, maxResultsCount, searchResults);
            }
            else
            {
                // The plain path always starts from an empty list. A single character searches
                // only airways, and only when includeAirways is set.
                searchResults.Clear();

                if (includeAirways && searchText.Length == 1)
                    Find.AirwaysByText(searchText, centerLoc, nextLoc, searchResults);

                if (searchText.Length >= 2)
                {
                    // This exact text toggles a license mode instead of searching, and returns
                    // false so the caller closes the form.
                    if (searchText == "ZZZOSU")
                    {
                        License.Modes.GarbeTro.Toggle();
                        searchResults.Clear();
                        return false;
                    }

                    Find.FilteredSearchByText(searchText, includeAirways, centerLoc, nextLoc, searchResults);

                    // When nothing matched and the text holds spaces, falls back to a per-word
                    // code lookup with no result limit (0), so typed routes still resolve when
                    // multi-entry is allowed.
                    if (isMultiEntryAllowed && searchResults.Count == 0 && searchText.Contains(' '))
                        Find.FindObjectListByCode(searchText, 0, searchResults);
                }
            }

            if (geoHashPhraseInfo != null)
                searchResults.Insert(0, geoHashPhraseInfo);

            // Every path except the special code returns true, including searches that found
            // nothing.
            return true;
        }

        /// <summary>
        /// Rebuilds all rows from SearchResults. Rows are 60 pixels tall in panels under 400 wide
        /// and 50 otherwise. The instructions are shown again when the text is under 2 characters
        /// and there are no results.
        /// </summary>
        private void _PresentSearchResults(bool allowGoogleMapsOption)
        {
            RowControl.SelectedRow = null;
            MainScrollPanel.ClearControls();
            int y = 0;
            int width = MainScrollPanel.Width - 1;
            int h = width < 400 ? 60 : 50;
            int index = 0;
            int rowResultsCount = 0;
            _hasNullResult = false;
            // Results from the geocoding lookup can exist with short text, so either condition
            // shows rows.
            if (PnlText.Text.Length >= 2 || SearchResults.Count > 0)
            {
                if (SearchResults.Count == 0)
                    MainScrollPanel.AddControl(new iLabel("[" + PnlText.Text + "] ??? - no match", new Rectangle(10, 5, 350, 40), 0, iFonts.Tahoma12Bold));
                else if (SearchResults.IsMultiEntry)
                {
                    bool first = true;
                    int rowIndent = 0;
                    // Every row after the first is prefixed with a continuation word and indented
                    // by 18, so a route reads as first waypoint, "to" second, and so on.
                    string continueWord = Constants.Width < 520 ? "to " : "... to ";
                    foreach (var item in SearchResults.GetMultiEntryResults())
                    {
                        if (item.ObjectType == "NULL")
                            _hasNullResult = true;

                        string prefix = first ? "" : continueWord;
                        first = false;
                        MainScrollPanel.AddControl(new RowControl(index++, true, item, prefix, rowIndent, rowResultsCount, new Rectangle(2, y, width, h)));
                        rowIndent = 18;
                        y += h;
                        rowResultsCount++;
                    }

                    // Scrolls to the bottom now and again 200 ms later, so that the newest
                    // waypoint is shown.
                    MainScrollPanel.ScrollY = MainScrollPanel.Scrollbar.MaxValue;

                    Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(200), () =>
                    {
                        MainScrollPanel.ScrollY = MainScrollPanel.Scrollbar.MaxValue;
                    });
                }
                else
                {
                    foreach (var item in SearchResults)
                    {
                        // Single-entry rows are limited to items that SearchResultsView accepts
                        // under the current filter; the others get no row.
                        if (SearchResultsView.IsItemIncluded(item))
                        {
                            MainScrollPanel.AddControl(new RowControl(index++, false, item, "", 0, rowResultsCount, new Rectangle(2, y, width, h)));
                            y += h;
                            rowResultsCount++;
                        }
                    }
                }
            }
            else
                _AddInstructions();

            // In single mode the top row is selected automatically, so Done or the keyboard's Done
            // key returns the best match. Multi-entry results start with no selection.
            RowControl.SelectedRow = rowResultsCount > 0 && !SearchResults.IsMultiEntry ? MainScrollPanel.DrawnControls[0] as RowControl : null;
            SetSelectButtonText();
            _RecordMultiEntry(SearchText, SearchResults.IsMultiEntry);
        }

        private void _SearchGoogleMaps(iControl ctrl, Point mouseLoc)
        {
            _SearchGoogleMaps();
        }

        /// <summary>
        /// Sends the box text as an address to the geocoding endpoint, restricted to country US,
        /// and scans the reply text for the formatted address and its location. The button is
        /// disabled and the text is recorded in _lastGoogleSearch before the request starts.
        /// </summary>
        private void _SearchGoogleMaps()
        {
            try
            {
                BtnEnterLatLon.Enabled = false;
                _lastGoogleSearch = PnlText.Text;
                string escapedString = Uri.EscapeDataString(PnlText.Text.TrimEnd());
                var requestUri = Updating.UpdaterConstants.GeocodingUrl + "&address=" + escapedString + "&components=country%3AUS";

                var httpRequest = (HttpWebRequest)WebRequest.Create(requestUri);
                httpRequest.Method = "POST";
                httpRequest.Timeout = 5000;
                httpRequest.ContentType = "application/x-www-form-urlencoded";
                httpRequest.ContentLength = 0;

                // The request times out after 5000 ms. A timeout or other failure throws and lands
                // in the catch below.
                WebResponse webResponse = httpRequest.GetResponse();
                StreamReader sr = new StreamReader(webResponse.GetResponseStream());
                string googleResponse = sr.ReadToEnd();
                sr.Close();
                webResponse.Close();
                // A reply containing "OK" or "ZERO_RESULTS" anywhere is treated as an answer to be
                // parsed. Anything else shows the connection-failure message.
                if (googleResponse.Contains("OK") || googleResponse.Contains("ZERO_RESULTS"))
                {
                    string formatted_token = "\"formatted_address\"";
                    int formattedAddressIdx = googleResponse.IndexOf(formatted_token);
                    // Skips the token and one character, takes the next double quote as the start
                    // of the value, and finds its closing quote from two characters further on.
                    // For example, "formatted_address" : "Town, ST, USA" yields Town, ST, USA.
                    if (formattedAddressIdx > 0)
                    {
                        formattedAddressIdx += (formatted_token.Length + 1); //+1 to skip ':'
                        int xIdx = googleResponse.IndexOf('"', formattedAddressIdx);
                        int yIdx = googleResponse.IndexOf('"', xIdx + 2);
                        if (xIdx > 0 && yIdx > 0)
                        {
                            int len = (yIdx - xIdx - 1);
                            string formattedAddress = googleResponse.Substring(xIdx + 1, len);

                            // Requires at least two commas in the address. "Town, ST, USA" passes,
                            // while "Texas, USA" has only one comma and gets the no-city-results
                            // message.
                            int firstCommaIdx = formattedAddress.IndexOf(',');
                            if (formattedAddress.IndexOf(',', firstCommaIdx + 1) < 0)
                            {
                                iMessageBox.ShowModal(this, "Google Maps returned no city results.", "Google Maps - No Results", iMessageBox.Buttons.OK);
                                return;
                            }
                            else
                            {
                                // The location must come after the address. _ParseCoord then reads
                                // lat and lng in that order, each of which must start within 100
                                // characters of where the previous one was found.
                                int latLocIdx = googleResponse.IndexOf("\"location\"", yIdx);
                                if (latLocIdx > 0)
                                {
                                    double lat = _ParseCoord(googleResponse, "lat", ref latLocIdx);
                                    double lng = _ParseCoord(googleResponse, "lng", ref latLocIdx);
                                    if (!(double.IsNaN(lat) || double.IsNaN(lng)))
                                    {
                                        Coordinate coord = Coordinate.FromDegrees(lat, lng);
                                        DistanceBearing db = new DistanceBearing(CurrentState.Aircraft.Location, coord);
                                        LocationResult locationResult = new LocationResult(formattedAddress, coord, db);
                                        SearchResults.Clear();
                                        SearchResults.Add(locationResult);

                                        // The geocoded place becomes the first result, followed by
                                        // database objects within 25 NM, converted to a pixel
                                        // count at that spot. For example, at 500 ft per pixel, 25
                                        // NM (about 151,900 ft) is about 304 pixels.
                                        Distance ppx = CurrentState.AviationMap.ApproxDistancePerPixelX(coord);
                                        Distance rangeOpt1 = Distance.FromNauticalMiles(25);
                                        PixelCount distOpt1PixelCount = new PixelCount(rangeOpt1.Feet / ppx.Feet);
                                        var localResults = Find.ObjectsByLocation(coord, distOpt1PixelCount);
                                        SearchResults.AddRange(localResults);
                                        _PresentSearchResults(false);
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                    iMessageBox.ShowModal(this, "Google Maps query failed.  Check to make sure your device is connected to the internet.", "Google Maps - Failed Search", iMessageBox.Buttons.OK);
            }
            catch (Exception e)
            {
                // Every exception, including a timeout or a parse failure, is only logged along
                // with the query text; the user sees no message.
                Log.Error("SearchGoogleMaps() - failed: {0}, {1}", _lastGoogleSearch, e);
            }
        }

        /// <summary>
        /// Looks for a token such as "lat" : that starts after idx and within 100 characters of it.
        /// It moves idx past the token and parses up to the next newline with commas removed, so
        /// "38.5," reads as 38.5. Anything else returns NaN.
        /// </summary>
        private double _ParseCoord(string resp, string type, ref int idx)
        {
            string desiredToken = "\"" + type + "\" : ";
            int latIdx = resp.IndexOf(desiredToken, idx);
            if (latIdx > idx && latIdx < (idx + 100))
            {
                latIdx += desiredToken.Length;
                idx = latIdx;
                int latLen = resp.IndexOf('\n', latIdx) - latIdx;
                return double.Parse(resp.Substring(latIdx, latLen).Replace(",", ""), CultureInfo.InvariantCulture);
            }
            return double.NaN;
        }

        /// <summary>
        /// Done and the keyboard's Done key count as "select" when a row is selected or the results
        /// are multi-entry. Otherwise Cancel is highlighted and the key reads Cancel, which
        /// OnDoneButton_Click uses to choose between OK and cancel. Buttons are redrawn only when
        /// their state changes.
        /// </summary>
        public void SetSelectButtonText()
        {
            bool isSelected = SearchResults.IsMultiEntry || RowControl.SelectedRow != null;
            if (BtnDone.Highlighted != isSelected)
            {
                BtnDone.Highlighted = isSelected;
                BtnDone.Enabled = isSelected;
                BtnCancel.Highlighted = !isSelected;
                _keyboardControl.DoneKey.Text = isSelected ? "Done" : "Cancel";
                DrawnPanel.QuickDraw(BtnDone, BtnCancel, _keyboardControl.DoneKey);
            }

            bool updatedButtons = false;
            // With 4 or more characters, the Lat/Lng button becomes a Google lookup. It is
            // highlighted when there are no results for 5 or more characters, when the text
            // contains a comma, or when any word failed to resolve.
            if (PnlText.Text.Length >= 4)
            {
                if (BtnEnterLatLon.Text != "Google")
                {
                    updatedButtons = true;
                    BtnEnterLatLon.Text = "Google";
                }

                bool lastSearchIsNotCurrentSearch = PnlText.Text != _lastGoogleSearch;
                BtnEnterLatLon.Enabled = lastSearchIsNotCurrentSearch;
                if (!lastSearchIsNotCurrentSearch)
                    _lastGoogleSearch = null;  //never want to highlight search button for the same search as last one

                bool highlight = BtnEnterLatLon.Enabled &&
                    (SearchResults.Count == 0 && PnlText.Text.Length >= 5
                     || PnlText.Text.Contains(',') || _hasNullResult);
                if (highlight != BtnEnterLatLon.Highlighted)
                {
                    updatedButtons = true;
                    BtnEnterLatLon.Highlighted = highlight;
                }
            }
            else if (BtnEnterLatLon.Text != "Lt/Lng" || BtnEnterLatLon.Highlighted)
            {
                updatedButtons = true;
                BtnEnterLatLon.Text = "Lt/Lng";
                BtnEnterLatLon.Highlighted = false;
            }

            if (updatedButtons)
                DrawnPanel.QuickDraw(BtnEnterLatLon);
        }

        /// <summary>
        /// OK with non-empty text records the text in history. A multi-entry result also switches
        /// the shared filter to all types for later searches. A Retry result neither cancels nor
        /// records anything.
        /// </summary>
        protected override void _OnClosing()
        {
            base._OnClosing();

            if (iDialogResult == iDialogResult.Cancel)
                _OnCancel();
            else if (iDialogResult == iDialogResult.OK && PnlText.Text.Length >= 1)
            {
                LastSearchRequest = CreateSearchRequest();
                AddSearchRequest(LastSearchRequest);

                if (SearchResults.IsMultiEntry)
                    Filter.ResultsType = ResultsType.AllTypes;
            }
        }

        /// <summary>
        /// With more than one result, the map stops tracking the aircraft and fits the bounding box
        /// of every valid result location. A single geohash-phrase result instead gets its own area
        /// fit on the next tick.
        /// </summary>
        protected override void _OnClosed()
        {
            if (this == Instance)
                Instance = null;
            NavaidLayer.IsCurrentlySearchingForFixes = false;
            base._OnClosed();

            if (SearchResults.Count > 1)
            {
                AviationMap.Instance.TrackingAirplane = false;
                var coords = new System.Collections.Generic.List<Coordinate>(SearchResults.Count);
                foreach (var r in SearchResults)
                {
                    if (r.ObjectLocation.IsValid)
                        coords.Add(r.ObjectLocation);
                }

                GeoRectangle rect = GeoRectangle.FromPoints(coords.ToArray());
                AviationMap.Instance.FitAreaToScreen(rect, 2.5, true);
                return;
            }

            if (CurrentState.Settings.GeoHashPhrasesOn && SearchResults.Count == 1 && SearchResults[0] is Utilities.GeohashPhraseEncoder.GeohashPhraseInfo hashInfo)
            {
                GeoRectangle hashAreaRect = new GeoRectangle(hashInfo.BottomLeft, hashInfo.TopRight);
                var spread = hashAreaRect.GetSize().Latitude;
                // The fitted area is clamped by the latitude spread: below 0x8000 base units it
                // becomes a 1 NM area around the center, and above 3932160/2 a 60 NM area. An area
                // outside the full bounding area with no overlap falls back to 2 NM around the
                // aircraft.
                if (spread.BaseUnits < 0x8000)
                    hashAreaRect = new GeoRectangle(hashInfo.Center, Distance.FromNauticalMiles(1));
                else if (spread.BaseUnits > 3932160/2)
                    hashAreaRect = new GeoRectangle(hashInfo.Center, Distance.FromNauticalMiles(60));

                if (!GeoRectangle.FullBoundingArea.Contains(hashAreaRect) && !GeoRectangle.FindIntersection(GeoRectangle.FullBoundingArea, hashAreaRect, out hashAreaRect))
                    hashAreaRect = new GeoRectangle(CurrentState.Aircraft.Location, Distance.FromNauticalMiles(2));

                Platform.Instance.ExecuteOnNextTick(() =>
                {
                    AviationMap.Instance.FitAreaToScreen(hashAreaRect, 2.5, true, 20);
                });
            }
        }

        /// <summary>
        /// Only the typed text is copied into the request.
        /// </summary>
        public SearchRequest CreateSearchRequest()
        {
            SearchRequest newRequest = new SearchRequest();
            newRequest.SearchText = _keyboardControl.TypedText;

            return newRequest;
        }

        /// <summary>
        /// Text already in the history is not added again, and the existing entry keeps its place.
        /// New text goes to the front, and the oldest entry is dropped once the count passes 12.
        /// </summary>
        private void AddSearchRequest(SearchRequest newRequest)
        {
            int ndx = -1;
            for (int i = 0; i < SearchRequestHistory.Count; i++)
            {
                if (SearchRequestHistory[i].SearchText == SearchText)
                {
                    ndx = i;
                    break;
                }
            }

            if (ndx == -1)
                SearchRequestHistory.Insert(0, newRequest);

            if (SearchRequestHistory.Count > 12)
                SearchRequestHistory.RemoveAt(SearchRequestHistory.Count - 1);
        }

        /// <summary>
        /// Mirrors the keyboard's text into the search box and redraws the results panel.
        /// </summary>
        private void Keyboard_Control1_TypedTextChanged()
        {
            PnlText.Text = _keyboardControl.TypedText;
            MainScrollPanel.Draw("KeyTyped");
        }

        private void BtnFilter_Click(iControl ctrl, Point mouseLoc)
        {
            // Offers the listed types; the filtered-airports type is not among the choices here.
            SearchResultsView.UserSelectSearchType(this, mouseLoc, _includeAirways, SelectResultsType, ResultsType.AllAirports, ResultsType.NavaidsVORs, ResultsType.Intersections, ResultsType.CustomWaypoints, ResultsType.Airways, ResultsType.AllTypes);
        }

        private void SelectResultsType(Coordinate coord, Point mouseLoc, ResultsType selectedType)
        {
            SelectResultsType(selectedType);
        }

        /// <summary>
        /// Updates the shared filter and its caption, and opens the airport filter dialog for the
        /// filtered-airports type. It then resets the multi-entry state and results so that the
        /// current text is searched again from scratch under the new filter.
        /// </summary>
        private void SelectResultsType(ResultsType selectedType)
        {
            Filter.ResultsType = selectedType;
            BtnFilter.Text = "Search '" + s_ResultsTypes[(int)selectedType] + "'";
            if (selectedType == ResultsType.FilteredAirports)
            {
                SearchResultsView.FilterForm form = new SearchResultsView.FilterForm(this.Location);
                form.ShowDialog();
            }

            _wasMultiEntrySearchText = false;
            _lastMultiEntrySearchText = null;
            SearchResults.Clear();

            _UpdateSearchResults();
            MainScrollPanel.Draw("ResultsTypeChanged");
            DrawnPanel.Draw("ResultsTypeChanged");
        }

        private void BtnPreviousSearches_Click(iControl ctrl, Point mouseLoc)
        {
            try
            {
                if (SearchRequestHistory.Count > 0)
                {
                    // Each menu item carries its SearchRequest, which the menu passes back to
                    // _SelectPreviousSearchText.
                    PopupMenu menu = new PopupMenu("Select Search Text", Coordinate.Null, mouseLoc, this);

                    foreach (var req in SearchRequestHistory)
                        menu.AddItem("\"" + req.SearchText + "\"", null, req, _SelectPreviousSearchText);

                    menu.Show();
                }
            }
            catch (Exception excep)
            {
                Log.ErrorLimited("ObjectSearch_Enter.EventHandler() - exception: {0}", excep);
            }
        }

        private void _SelectPreviousSearchText(Coordinate c, Point mouseLoc, SearchRequest sr)
        {
            // Clears the multi-entry flag and the results so that the recalled text is first
            // searched through the plain path.
            _wasMultiEntrySearchText = false;
            SearchResults.Clear();

            SearchText = sr.SearchText;
            PnlText.Text = SearchText;
            DrawnPanel.Draw("PreviousSearchSelected");
            MainScrollPanel.Draw("PreviousSearchText");
        }

        private void BtnPasteText_Click(iControl ctrl, Point mouseLoc)
        {
            iClipboard.GetText(_gotText);
        }

        private void _gotText(string? text)
        {
            if (text != null)
            {
                // Keeps only letters, digits and hyphens, then uppercases the result; for example,
                // "ab c-1!" becomes "ABC-1". A null clipboard result changes nothing.
                text = new string(text.Where(c => Char.IsLetterOrDigit(c) || c == '-').ToArray());
                _keyboardControl.TypedText = text.ToUpper();
            }
        }


        private void BtnClearText_Click(iControl ctrl, Point mouseLoc)
        {
            _keyboardControl.TypedText = "";
        }

        private void BtnEnterLatLon_Click(iControl btn, Point mouseLoc)
        {
            if (BtnEnterLatLon.Text == "Google")
            {
                _SearchGoogleMaps();
            }
            else
            {
                // Closes with Retry, which _OnClosing neither treats as cancel nor records,
                // leaving lat/lng entry to whatever handles that result.
                iDialogResult = iDialogResult.Retry;
                Close();
            }
        }

        public override bool HandleBackButton()
        {
            // Nearest results are reopened only when the base class handled the back press and the
            // form was opened with returnToNearest.
            if (base.HandleBackButton())
            {
                if (_returnToNearest)
                    Find.ShowNearestResults(_centerLoc);
                return true;
            }
            return false;
        }

        private void BtnCancel_Click(iControl ctrl, Point mouseLoc)
        {
            UserCloseForm(true);
        }

        private void BtnDone_Click(iControl ctrl, Point mouseLoc)
        {
            UserCloseForm(false);
        }

        /// <summary>
        /// Creates or deletes the mode file depending on the current mode and reports the opposite
        /// of the current flag. It then exits the application, because the flag is read at startup
        /// from Constants.
        /// </summary>
        private void _ToggleRemoteHudMode()
        {
            string fullFilename = Constants.UserDir + Constants.Remote3dHudeModeFileName;

            if (Constants.IsRemote3dHudMode)
                Paths.TryDeleteFile(fullFilename);
            else
            {
                StreamWriter file = new StreamWriter(fullFilename, false);
                file.WriteLine("3D Remote HUD Mode Enabled");
                file.Close();
                file.Dispose();
            }

            bool toggleMode = !Constants.IsRemote3dHudMode;
            iMessageBox.ShowModal(null, "Toggled Remote Hud Mode to: " + toggleMode, "Toggled Remote Hud Mode");
            Platform.Instance.ExitApplication(null, null);
        }

        /// <summary>
        /// Certain exact texts first act as commands that adjust logging or settings. The form then
        /// closes with OK only when not cancelled, the text is non-empty, and a row is selected or
        /// the results are multi-entry; every other case goes through _OnCancel.
        /// </summary>
        private void UserCloseForm(bool cancel)
        {
            if (PnlText.Text == "REMOTEHUD")
                _ToggleRemoteHudMode();

            if (PnlText.Text == "ZZZ")
            {
                Log.TickInterval = Time.FromMilliseconds(200);
                CurrentState.App.MessageControl.AddMessage(7, "Log Ticker Sped Up.");
            }
            else if (PnlText.Text == "ZKTS")
            {
                GPS.VerboseSpeedLogging = true;
                CurrentState.App.MessageControl.AddMessage(7, "Verbose Log - GPS Speed!");
            }
            else if (PnlText.Text == "ZGPS")
            {
                GPS.VerbosePositionLogging = true;
                CurrentState.App.MessageControl.AddMessage(7, "Verbose GPS Log");
            }
            else if (PnlText.Text.StartsWith("GEOHASHPHRASE "))
            {
                if (PnlText.Text.EndsWith(" ON"))
                    CurrentState.Settings.GeoHashPhrasesOn = true;
                else if (PnlText.Text.EndsWith(" OFF"))
                    CurrentState.Settings.GeoHashPhrasesOn = false;

                CurrentState.Settings.Save();
                CurrentState.App.MessageControl.AddMessage(5, "GeoHashPhrases: " + CurrentState.Settings.GeoHashPhrasesOn.ToString());
            }

            if (!cancel && PnlText.Text.Length >= 1 && (RowControl.SelectedRow != null || SearchResults.IsMultiEntry))
            {
                // Multi-entry results are rebuilt from an empty list, so every word is resolved
                // again before closing.
                if (SearchResults.IsMultiEntry)
                {
                    SearchResults.Clear();
                    _UpdateSearchResults();
                }

                // A selected row narrows the results to just that row's item, which is what
                // callers read after an OK close.
                if (RowControl.SelectedRow != null)
                {
                    SearchResults.Clear();
                    SearchResults.Add(RowControl.SelectedRow.Item);
                }

                iDialogResult = iDialogResult.OK;

                iDialogResult = iDialogResult.OK;
            }
            else
                _OnCancel();

            Close();
        }

        /// <summary>
        /// Clears the results so callers see nothing chosen, and schedules the nearest-results view
        /// on the next tick when requested.
        /// </summary>
        private void _OnCancel()
        {
            SearchResults.Clear();
            iDialogResult = iDialogResult.Cancel;
            if (_returnToNearest)
                Platform.Instance.ExecuteOnNextTick(() => Find.ShowNearestResults(_centerLoc));
        }

        private void OnDoneButton_Click(Keyboard kb)
        {
            // The key's caption, kept in step by SetSelectButtonText, decides whether Done means
            // cancel.
            UserCloseForm(kb.DoneKey.Text == "Cancel");
        }

        /// <summary>
        /// Centers and maximizes the form, clears the previous request so a new close can set it,
        /// and closes the listed forms before binding the form data and showing.
        /// </summary>
        protected override bool _OnShowing()
        {
            CurrentState.AppForm.CenterAndMaximizeChildForm(this);
            LastSearchRequest = null;

            CloseCompetingForms(SetFlightPlanAltitudesForm.ActiveInstance, VerticalFlightPlanForm.ActiveInstance, AirspaceCheckForm.ActiveInstance);

            BindFormData();
            return base._OnShowing();
        }

        protected override void OnControlClick(iControl control, int mouseX, int mouseY)
        {
            base.OnControlClick(control, mouseX, mouseY);
            // Any control click redraws the whole panel while the form is visible, so changes to
            // selection and buttons appear on screen.
            if (Visible)
                DrawnPanel.Draw("Details Updated");
        }
    }
}
