/*
 * Shows a dialog where the user picks the aviation map's display mode from a radio set and turns
 * map layers on or off with checkboxes, many of them paired with a gear button that opens a popup
 * menu or another form. The static Instance field tracks the open dialog: ShowForm closes the
 * current one before creating a new one, and _OnClosed clears the field. OnConstruct builds the
 * controls from top to bottom using a running y cursor, and _controlContext decides which panel
 * receives each new control. OnBindFormData then copies the current settings into the controls,
 * sets which gear buttons are visible and fills in the data-age labels. Checkbox handlers write
 * the setting, save it, mark the map changed and bind again. Closing the dialog saves settings and
 * opens or closes the clouds, winds and AIRMET companion forms to match.
 */
namespace lorriRo.Forms
{
    using lorriRo;
    using lorriRo.Adsb;
    using static lorriRo.Adsb.NOTAM;
    using lorriRo.Alerting;
    using lorriRo.Application;
    using static lorriRo.Charts;
    using lorriRo.Controls;
    using lorriRo.MapLayers;
    using lorriRo.Sketching;
    using lorriRo.Updating;
    using System;
    using System.Collections.Generic;
    using System.Drawing;

    /// <summary>
    /// Built only through ShowForm, because the constructor is private. Static handlers reach the
    /// open dialog through Instance.
    /// </summary>
    internal class ConfigureMapModeForm : iForm
    {
        protected iButton BtnClose;
        /// <summary>
        /// Groups the mode radio buttons so that one is selected at a time. Its SelectionChanged
        /// event goes to radioSet_SelectionChanged, which is subscribed only after the initial
        /// selection is set.
        /// </summary>
        private iRadioButton.ButtonSet _radioSet;
        private iRadioButton _radioVFR;
        private iRadioButton _radioIFRLow;
        /// <summary>
        /// Created only when no custom map folders exist. Otherwise it stays null and _radioIFRLow
        /// stands for both IFR modes.
        /// </summary>
        private iRadioButton _radioIFRHigh;
        private iRadioButton _radioVector;
        private iRadioButton _radioInstruments;
        private iCheckBox _chkEFIS;
        /// <summary>
        /// Created only when custom map folders exist, so it is null otherwise. _GetModeButton can
        /// therefore return null for Custom mode.
        /// </summary>
        private iRadioButton _radioCustom;
        /// <summary>
        /// Created only when EFIS.Instance.IsEnabled is true at construction. Otherwise it stays
        /// null, like _chkEFIS.
        /// </summary>
        private iPictureBox _btnConfigEFIS;

        private iCheckBox _checkGlideRing;
        private iPictureBox _btnConfigGlideRing;
        public const bool IncludeGlideRing = true;

        private iCheckBox _checkFuelPrices;
        private iPictureBox _btnConfigFuel;
        private iCheckBox _checkRadar;
        private iPictureBox _btnConfigRadar;
        private iCheckBox _checkWeather;
        private iPictureBox _btnConfigWeather;
        private iCheckBox _checkSketches;
        private iPictureBox _btnConfigSketches;
        private iCheckBox _checkObstructions;
        private iPictureBox _btnConfigObstructions;
        private iCheckBox _checkCustomWaypoints;
        private iPictureBox _btnConfigCustomWaypoints;
        private iButton _btnEditMapSketch;
        private iCheckBox _checkTerrain;
        private iPictureBox _btnConfigTerrain;
        private iCheckBox _checkClouds;
        private iCheckBox _checkWinds;
        private iPictureBox _btnConfigWinds;
        private iCheckBox _checkFixes;
        private iCheckBox _checkTraffic;
        private iPictureBox _btnConfigTraffic;
        private iCheckBox _checkAirSigmets;
        private iPictureBox _btnConfigMets;

        /// <summary>
        /// Label colors for data age: labels use the green pair for recent data and the red pair
        /// for stale data, as chosen by the suffix methods below.
        /// </summary>
        private static iColor s_StatusColorFresh = new iColor(iColors.Green, iColors.Green_Light);
        private static iColor s_StatusColorOld = new iColor(iColors.Red_Dark, iColors.Red_Paler);
        private iLabel _nexradSource;
        private iLabel _cloudsStatus;
        private iLabel _windsStatus;
        private iLabel _nexradStatus;
        private iLabel _wxStatus;
        private iLabel _airmetStatus;

        /// <summary>
        /// Container that _AddRadioButton, _AddCheckBox and _AddConfigureButton add controls to.
        /// OnConstruct switches it between the form, the options panel and the scrolling layers
        /// panel, so set it to the intended parent before calling those helpers.
        /// </summary>
        private IControlParent _controlContext;
        private iPictureBox _btnConfigPlates;
        private static iBrush _topPanelBrush = iBrushes.UI.InsetPanelBackground;
        internal static iBrush s_BottomPanelBrush = iBrush.Create(new iColor((Color)iColor.FromArgb(200, 210, 230, 255), (Color)iColor.FromArgb(17, 19, 22, 255)));

        /// <summary>
        /// _hBoost1 adds to each radio row's height and _hBoost2 to each checkbox row's height.
        /// Both also feed the overall form height formula in OnConstruct.
        /// </summary>
        int _hBoost1;
        int _hBoost2;
        iFont _fontTiny;
        iFont _fontSm;
        iFont _font;
        int _btnHeight ;
        bool _hasCustomMaps;
        /// <summary>
        /// Static cache of custom map folder names, filled on the first construction in the process
        /// and reused afterwards. s_primaryCustomMapOptions records how many names came from the
        /// first folder before the second was scanned.
        /// </summary>
        static List<string> s_customMapOptions;
        static int s_primaryCustomMapOptions;
        /// <summary>
        /// The four gear bitmaps are loaded once in the static constructor. The "Top" pair is used
        /// in the options panel and the other pair in the layer rows, each with a night variant.
        /// </summary>
        internal static Bitmap s_GearImg;
        internal static Bitmap s_GearImg_Night;
        internal static Bitmap s_GearImgTop;
        internal static Bitmap s_GearImgTop_Night;
        bool? _doMultipleMapSketchesExist;
        /// <summary>
        /// Set while the code itself moves the radio selection back, so that the SelectionChanged
        /// event this raises is consumed instead of being treated as a user's mode choice.
        /// </summary>
        bool _ignoreNextRadioSelectionChange;
        /// <summary>
        /// When true, the options panel title reads "Map Mode &amp; Layers" and the separate "Map
        /// Layers" header is not added.
        /// </summary>
        bool _isCompactLandscape = Constants.IsCompactLayout && Constants.IsLandscapeMode;
        /// <summary>
        /// True only inside _OnShowing. The clouds and winds handlers read it to tell a value set
        /// during showing from a user's click, and skip closing the form and resetting winds query
        /// state in that case.
        /// </summary>
        bool _isShowingInProgress;

        /// <summary>
        /// Runs once per process. It subscribes to map mode changes, which close any open dialog,
        /// and to plate chart changes, but only if the license includes IFR at that moment. It also
        /// loads the gear images used by _AddConfigureButton.
        /// </summary>
        static ConfigureMapModeForm()
        {
            CurrentState.AviationMap.MapModeChanged += AviationMap_MapModeChanged;
            if (lorriRo.Licensing.License.Instance.IncludesIFR)
                GeorefPlateLayer.PlateOverlay.ChartChanged += PlateOverlay_ChartChanged;
            s_GearImg = Bitmaps.LoadFromFile(Constants.ImagesDir + "ConfigGear.png");
            s_GearImg_Night = Bitmaps.LoadFromFile(Constants.ImagesDir + "ConfigGear-Night.png");
            s_GearImgTop = Bitmaps.LoadFromFile(Constants.ImagesDir + "ConfigGearTop.png");
            s_GearImgTop_Night = Bitmaps.LoadFromFile(Constants.ImagesDir + "ConfigGearTop-Night.png");
        }
        /// <summary>
        /// Redraws the open dialog when the plate chart changes. It does nothing when no dialog
        /// exists or when the dialog is hidden.
        /// </summary>
        private static void PlateOverlay_ChartChanged(GeorefPlateLayer layer)
        {
            if (Instance != null && Instance.Visible == true)
            {
                Instance.DrawnPanel.Draw("PlateVisibilityToggled");
            }
        }

        /// <summary>
        /// A new map mode closes the dialog, so its radio selection never stays behind the actual
        /// map mode.
        /// </summary>
        private static void AviationMap_MapModeChanged()
        {
            if (Instance != null)
                Instance.Close();
        }

        /// <summary>
        /// Closes any existing dialog first. Its _OnClosed nulls Instance because it is still the
        /// current one, and then the field is reassigned. Instance is set before Show, so anything
        /// running while the form shows already sees the new dialog.
        /// </summary>
        public static void ShowForm()
        {
            if (Instance != null)
                Instance.Close();
            Instance = new ConfigureMapModeForm(null);
            Instance.Show();
        }

        public static ConfigureMapModeForm Instance;


        /// <summary>
        /// OnConstruct turns off global font scaling for its pixel-based layout. The finally block
        /// turns it back on even if construction throws.
        /// </summary>
        private ConfigureMapModeForm(IForm owner) : base(owner, true)
        {
            try
            {
                OnConstruct();
            }
            finally
            {
                iFonts.EnableFontScaling();
            }
        }
        public static iPen ForecolorPen = new iPen(new iColor(iColors.Black, (Color)iColor.FromGreyscale(200)));
        public static iColor BackgroundColor = new iColor(iColors.White, iColors.Black);
        /// <summary>
        /// Does nothing while a popup menu is showing, so opening one of this form's menus does not
        /// close the form itself.
        /// </summary>
        void Form_Deactivate(object sender, EventArgs e)
        {
            if (PopupMenu.IsShowing)
                return;
            AviationMap.Instance.DisqualifyNextContextOptions(true);
            Close();
        }


        /// <summary>
        /// Without an IFR license, the plates-on-map setting is forced off each time the form is
        /// shown, before the base class finishes showing it.
        /// </summary>
        protected override void _OnShown()
        {
            if (lorriRo.Licensing.License.Instance.IncludesIFR == false)
                CurrentState.Settings.ShowPlatesOnMap = false;
            base._OnShown();
        }

        /// <summary>
        /// Scans both custom folders only when the static cache is still null. _hasCustomMaps is
        /// recomputed for every instance from the cache. Example: CustomDir holds A and B and
        /// CustomDir2 holds B and C; the list becomes A, B, C and s_primaryCustomMapOptions becomes
        /// 2.
        /// </summary>
        private void _ParseCustomMapOptions()
        {
            if (s_customMapOptions == null)
            {
                s_customMapOptions = new List<String>();
                __ParseCustomMapOptions(Constants.CustomDir);
                s_primaryCustomMapOptions = s_customMapOptions.Count;
                __ParseCustomMapOptions(Constants.CustomDir2);
            }
            _hasCustomMaps = (s_customMapOptions != null && s_customMapOptions.Count > 0);
        }

        /// <summary>
        /// Adds each subfolder name once, in listing order. A null folder is skipped, and a missing
        /// folder is created so GetDirectories has a path to read. Any exception is logged with
        /// Log.ErrorLimited, and names added before the failure stay in the list.
        /// </summary>
        private void __ParseCustomMapOptions(String customFolder)
        {
            if (customFolder == null)
                return;
            try
            {
                Utilities.Paths.EnsureDirectoryExists(customFolder);
                String[] dirs = System.IO.Directory.GetDirectories(customFolder);
                foreach (String dir in dirs)
                {
                    // Skips an entry that no longer exists as a directory when it is checked after
                    // the listing.
                    if (!System.IO.Directory.Exists(dir))
                        continue;
                    String fileName = Utilities.Paths.GetFileNameFromPath(dir);
                    // Skips names already in the list, so a folder with the same name in both
                    // custom directories appears only once.
                    if (!s_customMapOptions.Contains(fileName))
                        s_customMapOptions.Add(fileName);
                }
            }
            catch (Exception ex)
            {
                Log.ErrorLimited("_ParseCustomMapOptions() - exception: {0}, {1}", customFolder, ex);
            }
        }


        /// <summary>
        /// Lays out the whole dialog. Compact layout uses larger fonts and height boosts, and a
        /// 346-pixel width versus 366. Every control is placed from the running coordinates x2 and
        /// y2 and the current _controlContext.
        /// </summary>
        protected void OnConstruct()
        {
            int w;
            bool small;

            if (Constants.IsCompactLayout)
            {
                _hBoost1 = 3;
                _hBoost2 = 4;
                w = 186 + 160;
                small = false;
                _font = iFonts.Tahoma16Bold;
                _fontSm = iFonts.Tahoma13Bold;
                _fontTiny = iFonts.Tahoma12Bold;
            }
            else
            {
                _hBoost1 = 2;
                _hBoost2 = 3;
                small = true;
                w = 366;
                _font = iFonts.Tahoma18Bold;
                _fontSm = iFonts.Tahoma14Bold;
                _fontTiny = iFonts.Tahoma13Bold;
            }

            // Scaling is turned off so the fixed pixel sizes below stay as they are. The
            // constructor's finally block turns global scaling back on.
            iFonts.DisableFontScaling();
            IsTextFittingDisabled = true;
            IsFontScalingDisabled = true;
            _btnHeight = iButton.StandardHeight - 5;

            // Height covers a fixed 85 pixels, 3 radio-row boosts, 9 checkbox-row boosts and 17
            // button heights. Example: if iButton.StandardHeight were 45, then _btnHeight is 40
            // and the non-compact height is 85 + 6 + 27 + 680 = 798.
            int h = 85 + (3 * _hBoost1) + (9 * (_hBoost2)) + (17 * _btnHeight);
            // Runs at most once. It caps the height at one pixel less than the screen, so the top
            // edge y below is at least 1.
            while (h >= Constants.Height)
                h = Constants.Height - 1;

            // Anchors the dialog to the bottom of the screen. dialogX is 0, so it also sits at the
            // left edge.
            int y = Constants.Height - h;

            int dialogX = 0, dialogY = y, dialogW = w, dialogH = h;
            ConfigureMoveableDialog(dialogX, dialogY, dialogW, dialogH, null);
            DrawnPanel.BackColor = _topPanelBrush.CurrentColor;
            DrawnPanel.BorderPen = CurrentState.IsNightMode ? iPens.Gray_Width2 : iPens.Black_Width2;

            int indent = 3;
            int x = 7;
            int x2 = x;
            int y2 = 10;
            // h2 is the radio row height and w2 the first column width. margin is the width taken
            // from checkboxes to make room for the data-age labels to their right.
            int h2 = _btnHeight + _hBoost1;
            int w2 = (small ? 155 : 140);
            int h_title = 28;
            int margin = 60;
            {
                int x_optionsPanel = 1;
                int w_optionsPanel = Width - (2 * x_optionsPanel);

                int h_optionsPanel = 140;

                y2 = indent;

                iPanel optionsPanel;
                {
                    _controlContext = this;
                    // The options panel is added to the form itself. _controlContext then switches
                    // to the panel so the mode controls below land inside it.
                    optionsPanel = AddControl(new iPanel(new Rectangle(x_optionsPanel, 1, w_optionsPanel, h_optionsPanel), _topPanelBrush));
                    optionsPanel.BorderPen = CurrentState.IsNightMode ? iPens.Gray_Width2 : iPens.Black_Width2;
                    _controlContext = optionsPanel;

                    // Must run before the radio buttons are created, because _hasCustomMaps
                    // decides which IFR and Custom buttons exist.
                    _ParseCustomMapOptions();
                    String title = _isCompactLandscape ? "Map Mode & Layers" : "Map Mode";
                    var lbl = _controlContext.AddControl(new iLabel(title, new Rectangle(x_optionsPanel, 1, optionsPanel.Width - 2, h_title), 0, _fontSm, iBrushes.UI.FormTitleBarBackground, iColors.UI.FormTitleBarText));
                    y2 = lbl.Bottom;

                    _radioSet = iRadioButton.CreateSet("MapMode");
                    // First column: VFR, Vector and Instrmnts. Each call moves y2 to the button's
                    // bottom plus 2.
                    _radioVFR = _AddRadioButton("VFR", 0, ref y2, w2, h2, x2, _radioSet);
                    _radioVector = _AddRadioButton("Vector", 0, ref y2, w2, h2, x2, _radioSet);
                    _radioInstruments = _AddRadioButton("Instrmnts", 0, ref y2, w2 + 24, h2, x2, _radioSet);
                    // The panel height is fitted to the bottom of the first column plus 3 pixels.
                    // The second column built next is not measured again.
                    optionsPanel.Height = _radioInstruments.Bottom + 3;
                    // Restarts y2 under the title for the second column, placed at w2 + 15. That
                    // is 170 in non-compact layout and 155 in compact layout.
                    y2 = lbl.Bottom;
                    x2 = w2 + 15;

                    // Second column width: 161 + 20 = 181 in non-compact layout and 154 + 20 = 174
                    // in compact layout.
                    w2 = small ? 161 : 154;
                    w2 += 20;

                    // With custom maps, a single IFR radio stands for both IFR modes. Its label
                    // shows the current IFR mode, or "IFR..." when the map is not in an IFR mode.
                    // Both this radio and Custom get Click handlers that open menus or toggle
                    // modes.
                    if (_hasCustomMaps)
                    {
                        string radioIfrText;
                        if (AviationMap.Instance.MapModeType == AviationMap.ModeType.LowIFR) radioIfrText = "IFR Low";
                        else if (AviationMap.Instance.MapModeType == AviationMap.ModeType.HighIFR) radioIfrText = "IFR High";
                        else radioIfrText = "IFR...";
                        _radioIFRLow = _AddRadioButton(radioIfrText, x2, ref y2, w2, h2, 10, _radioSet);
                        _radioIFRLow.Click += _radioIFRLow_Click;
                        _radioCustom = _AddRadioButton("Custom", x2, ref y2, w2, h2, 10, _radioSet);
                        _radioCustom.Click += _radioCustom_Click;
                    }
                    else
                    {
                        _radioIFRLow = _AddRadioButton("IFR Low", x2, ref y2, w2, h2, 10, _radioSet);
                        _radioIFRHigh = _AddRadioButton("IFR High", x2, ref y2, w2, h2, 10, _radioSet);
                    }
                    // The selection is set before SelectionChanged is subscribed, so setting the
                    // initial radio does not trigger a mode change.
                    _radioSet.SelectedButton = _GetModeButton(CurrentState.AviationMap.MapModeType);
                    _radioSet.SelectionChanged += radioSet_SelectionChanged;

                    if (EFIS.Instance.IsEnabled)
                    {
                        // Narrowed by 35 pixels to leave room for the gear button. It starts
                        // checked when EFIS is active.
                        _chkEFIS = _AddCheckBox("3D EFIS", x2, ref y2, null, w2 - 35);
                        _chkEFIS.TextIndentOffset = -3;
                        _chkEFIS.Checked = EFIS.Instance.IsActive;
                        _chkEFIS.CheckedChanged += _checkEFIS_CheckedChanged;
                        // isTopPanel is true, so the gear uses the options panel image pair.
                        _btnConfigEFIS = _AddConfigureButton("Config EFIS", _chkEFIS, _btnConfigEFIS_Clicked, true);
                    }


                    // The layer section starts directly below the options panel.
                    y2 = optionsPanel.Bottom;
                }

                if (!_isCompactLandscape)
                {
                    var layerLabel = this.AddControl(new iLabel("Map Layers", new Rectangle(0, y2, optionsPanel.Width, h_title), 0, _fontSm, iBrushes.UI.FormTitleBarBackground, iColors.UI.FormTitleBarText));

                    y2 = layerLabel.Bottom;
                }

                // Space left for the scrolling layers between y2 and the bottom button row, which
                // reserves _btnHeight + 10 pixels.
                int h_panel = Height - y2 - _btnHeight - 10;
                int heightBoost = 0;
                // A bordered frame drawn on the form around the scroll panel. It is one pixel
                // taller than the scroll area.
                var layersRect = new Rectangle(x_optionsPanel, y2, Width - (2 * x_optionsPanel) + heightBoost, h_panel + 1);
                var scrollW = layersRect.Width - 2;
                MainScrollPanel = new ScrollablePanel(this, x_optionsPanel + 1, y2, scrollW, h_panel, true, false);
                MainScrollPanel.IsQuickInitialVelocity = true;
                MainScrollPanel.BackColor = s_BottomPanelBrush.CurrentColor;
                this.AddControl(new iPanel(layersRect, null)).BorderPen = iPens.Black;

                // Content panel inside the scroll panel. Its height of 140 is only a starting
                // value and is replaced by the final y2 at the end.
                var layersPanel = MainScrollPanel.AddControl(new iPanel(new Rectangle(x_optionsPanel, 0, Width - (2 * x_optionsPanel), h_optionsPanel), s_BottomPanelBrush));
                _controlContext = layersPanel;
                y2 = 1;
                // x is 7, so checkbox rows start at -5, slightly left of the content panel's edge.
                x2 = x - 12;
                _checkWeather = _AddCheckBox("METAR/TAF", x2, ref y2, _checkWeather_CheckedChanged);
                _btnConfigWeather = _AddConfigureButton("Config Weather", _checkWeather, _btnConfigWeather_Clicked);

                // Narrows the checkbox by margin (60) so the data-age label fits to its right. The
                // label is margin + 42 = 102 wide and inset 4 pixels top and bottom.
                _checkWeather.Width -= margin;
                _wxStatus = layersPanel.AddControl(new iLabel("", new Rectangle(_checkWeather.Right + 1, _checkWeather.Top + 4, margin + 42, _checkWeather.Height - 8), 0, _fontSm, null, s_StatusColorFresh));

                _checkRadar = _AddCheckBox("NEXRAD", x2, ref y2, _checkRadar_CheckedChanged);
                // The NEXRAD row is narrowed twice: 70 pixels for the source label and 60 for the
                // age label. At the default width of 290 that leaves 160.
                _checkRadar.Width -= 70;
                _btnConfigRadar = _AddConfigureButton("Config Radar", _checkRadar, _btnConfigRadar_Clicked);

                _checkRadar.Width -= margin;
                _nexradSource = layersPanel.AddControl(new iLabel("(www)", new Rectangle(_checkRadar.Right + 1, _checkRadar.Top + 6, 69, _checkRadar.Height - 12), 0, _fontTiny, null, s_StatusColorFresh));
                _nexradStatus = layersPanel.AddControl(new iLabel("", new Rectangle(_nexradSource.Right + 1, _checkRadar.Top + 4, margin + 42, _checkRadar.Height - 8), 0, _fontSm, null, s_StatusColorFresh));

                // The AIRMET gear is placed at y2 with a checkbox row's height before the checkbox
                // exists, so it lines up with the row the next _AddCheckBox creates.
                _btnConfigMets = _AddConfigureButton("Config METs", y2, _btnHeight + _hBoost2, _btnConfigMets_Clicked, false);
                _checkAirSigmets = _AddCheckBox("AIRMET/SIGMET", x2, ref y2, _checkAirSigmets_CheckedChanged);
                _checkAirSigmets.Width -= margin - 5;
                // Disabled when the active AIRMET/SIGMET source has no entries. OnBindFormData
                // checks this again each time it binds.
                _checkAirSigmets.Enabled = (MET.ActiveSuas.MetCount != 0);
                // This checkbox was narrowed by only margin - 5, so the label moves 5 pixels left
                // to keep the same right edge as the other age labels.
                _airmetStatus = layersPanel.AddControl(new iLabel("", new Rectangle(_checkAirSigmets.Right + 1 - 5, _checkAirSigmets.Top + 4, margin + 42, _checkAirSigmets.Height - 8), 0, _fontSm, null, s_StatusColorFresh));

                _checkClouds = _AddCheckBox("Forecast", x2, ref y2, _checkClouds_CheckedChanged);
                _checkClouds.Width -= margin;
                _cloudsStatus = layersPanel.AddControl(new iLabel("", new Rectangle(_checkClouds.Right + 1, _checkClouds.Top + 4, margin + 42, _checkClouds.Height - 8), 0, _fontSm, null, s_StatusColorFresh));

                _checkWinds = _AddCheckBox("Winds", x2, ref y2, _checkWinds_CheckedChanged);
                _btnConfigWinds = _AddConfigureButton("Config Winds", _checkWinds, _btnConfigWinds_Clicked);
                _checkWinds.Width -= margin;
                _windsStatus = layersPanel.AddControl(new iLabel("", new Rectangle(_checkWinds.Right + 1, _checkWinds.Top + 4, margin + 42, _checkWinds.Height - 8), 0, _fontSm, null, s_StatusColorFresh));

                _checkTerrain = _AddCheckBox("Terrain Highlights", x2, ref y2, _checkTerrain_CheckedChanged);
                _btnConfigTerrain = _AddConfigureButton("Config Terrain", _checkTerrain, _btnConfigTerrain_Clicked);
                iControl.SetFontDependencies(_nexradStatus, _wxStatus, _cloudsStatus, _windsStatus, _airmetStatus);

                _checkGlideRing = _AddCheckBox("Glide Range", x2, ref y2, _checkGlideRing_CheckedChanged);
                _btnConfigGlideRing = _AddConfigureButton("Config Glide Range", _checkGlideRing, _btnConfigGlideRange_Clicked);

                // The sketch row exists only with sketch mode enabled. It adds a highlighted
                // 90-pixel "Sketch" button just left of the gear.
                if (Constants.IsSketchModeEnabled)
                {
                    _checkSketches = _AddCheckBox("Map Sketch", x2, ref y2, _checkShetches_CheckedChanged);
                    _btnConfigSketches = _AddConfigureButton("Config Sketches", _checkSketches, _btnConfigSketches_Clicked);
                    _btnEditMapSketch = _controlContext.AddControl(new iButton("Sketch", new Rectangle(_btnConfigSketches.Left - 90, _checkSketches.Top, 90, _checkSketches.Height)));
                    _btnEditMapSketch.Highlighted = true;
                    _btnEditMapSketch.Click += this.EditBtn_Click;
                }

                _checkCustomWaypoints = _AddCheckBox("Custom Waypoints", x2, ref y2, _checkCustomWaypoints_CheckedChanged);
                _btnConfigCustomWaypoints = _AddConfigureButton("Config Custom Locations", _checkCustomWaypoints, _btnConfigCustomWaypoints_Clicked);

                // The traffic count in the label is taken once, when the dialog is built, and is 0
                // without an active ADS-B device.
                int numAdsb_Traffic = AdsbDevice.ActiveInstance == null ? 0 : AdsbDevice.ActiveInstance.Traffic.Count;
                _checkTraffic = _AddCheckBox("Traffic (" + numAdsb_Traffic + ")", x2, ref y2, _checkTraffic_CheckedChanged);
                _btnConfigTraffic = _AddConfigureButton("Config Traffic", _checkTraffic, _btnConfigTraffic_Clicked);

                _checkObstructions = _AddCheckBox("Obstructions", x2, ref y2, _checkObstructions_CheckedChanged);
                _btnConfigObstructions = _AddConfigureButton("Config Obstructions", _checkObstructions, _btnConfigObstructions_Clicked);

                _checkFixes = _AddCheckBox("Fixes / Intersections", x2, ref y2, _checkFixes_CheckedChanged);

                // Without an IFR license the IFR radios are disabled. _radioIFRHigh is null when
                // custom maps exist, hence the check.
                if (lorriRo.Licensing.License.Instance.IncludesIFR == false)
                {
                    _radioIFRLow.Enabled = false;
                    if (_radioIFRHigh != null)
                        _radioIFRHigh.Enabled = false;
                }

                _checkFuelPrices = _AddCheckBox("Fuel Prices", x2, ref y2, _checkFuelPrices_CheckedChanged);
                _btnConfigFuel = _AddConfigureButton("Config Fuel", _checkFuelPrices, _btnConfigFuel_Clicked);

                iControl.SetFontDependencies(_btnConfigGlideRing, _btnConfigFuel, _btnConfigPlates, _btnConfigRadar, _btnConfigWinds, _btnConfigWeather, _btnConfigTerrain);
                iControl.SetFontDependencies(_checkGlideRing, _checkFuelPrices, _checkCustomWaypoints, _checkSketches, _checkObstructions, _checkTerrain, _checkRadar, _checkWeather, _checkClouds, _checkWinds, _checkTraffic, _checkFixes, _checkAirSigmets);
                // Sets the content height to the final row bottom so the scroll range covers every
                // layer row.
                layersPanel.Height = y2;
            }
            // The bottom button row goes on the form itself, not in the scroll panel.
            _controlContext = this;
            y = Height - _btnHeight - 5;
            // Example at a width of 366: w2 = (366 - 14 - 2) / 2 + 20 = 195 for Brightness at x =
            // 4. Close is 195 - 40 = 155 wide at 366 - 155 - 7 + 2 = 206, which leaves a gap
            // between the buttons.
            w2 = (Width - x - x - 2) / 2;
            w2 += 20;
            x2 = x;
            string title2 = "Brightness";
            this.BtnNightMode = AddButton(title2, x2 - 3, y, w2, BtnNightMode_Click);
            BtnNightMode.Font = _font;
            w2 -= 40;

            x2 = (Width - w2 - x + 2);
            this.BtnClose = AddButton("Close", x2, y, w2, BtnCancel_Click);
            BtnClose.Font = _font;

            _OnConstruct();
        }

        /// <summary>
        /// Closes the dialog before entering map sketch mode.
        /// </summary>
        void EditBtn_Click(iControl ctrl, Point mouseLoc)
        {
            Close();
            MapModeController.StartSketchMode(SketchMode.Map, null);
        }

        /// <summary>
        /// Clicking Custom opens the list of custom maps instead of switching mode at once. The
        /// radio handler puts the visible selection back.
        /// </summary>
        void _radioCustom_Click(iControl ctrl, Point mouseLoc)
        {
            if (_hasCustomMaps)
                _SelectCustomName();
        }

        /// <summary>
        /// With custom maps, clicking the shared IFR radio while in IFR Low switches to High, and
        /// the reverse. From any other mode it goes through radioSet_SelectionChanged, which offers
        /// a popup.
        /// </summary>
        void _radioIFRLow_Click(iControl ctrl, Point mouseLoc)
        {
            if (_hasCustomMaps)
            {
                iRadioButton radioBtn = ctrl as iRadioButton;
                AviationMap.ModeType modeType = AviationMap.Instance.MapModeType;
                if (modeType == AviationMap.ModeType.LowIFR)
                {

                    _SetMode(Coordinate.Null, Platform.Instance.MousePosition, AviationMap.ModeType.HighIFR);
                }
                else if (modeType == AviationMap.ModeType.HighIFR)
                {
                    _SetMode(Coordinate.Null, Platform.Instance.MousePosition, AviationMap.ModeType.LowIFR);
                }
                else
                {
                    radioSet_SelectionChanged(radioBtn);
                }
            }
        }
        /// <summary>
        /// Adds the radio button to _controlContext and sets its font and Indent. It moves y to the
        /// button's bottom plus a 2-pixel gap.
        /// </summary>
        iRadioButton _AddRadioButton(string text, int x, ref int y, int w, int h, int indent, iRadioButton.ButtonSet radioSet)
        {
            iFont font = Constants.IsCompactLayout ? _font : _font;
            var radioBtn = _controlContext.AddControl(new iRadioButton(radioSet, text, new Rectangle(x, y, w, h)));
            radioBtn.Font = font;
            radioBtn.Indent = indent;
            y = radioBtn.Bottom + 2;
            return radioBtn;
        }
        iCheckBox _AddCheckBox(string text, int x, ref int y, Action<iCheckBox> handler)
        {
            return _AddCheckBox(text, x, ref y, handler, -1);
        }
        /// <summary>
        /// A width of zero or less means the default: 270 in compact layout, 290 otherwise. The row
        /// height is _btnHeight + _hBoost2, and y moves to the bottom with no gap, unlike radio
        /// rows.
        /// </summary>
        iCheckBox _AddCheckBox(string text, int x, ref int y, Action<iCheckBox> handler, int width)
        {
            var font = Constants.IsCompactLayout ? _font : _font;
            int w = width > 0 ? width : (Constants.IsCompactLayout ? 270 : 290);

            var checkbox = _controlContext.AddControl(new iCheckBox(text, new Rectangle(x, y, w, (_btnHeight + (_hBoost2)))));
            checkbox.Font = font;
            checkbox.TextIndent = 0;
            checkbox.TextIndentOffset = 0;
            checkbox.ForceSingleLineText();
            if (handler != null)
                checkbox.CheckedChanged += handler;
            y = checkbox.Bottom;
            return checkbox;
        }
        iPictureBox _AddConfigureButton(string text, iCheckBox box, Action<iControl, Point> clickHandler)
        {
            return _AddConfigureButton(text, box, clickHandler, false);
        }
        /// <summary>
        /// Uses the checkbox's top and height so the gear lines up with that row.
        /// </summary>
        iPictureBox _AddConfigureButton(string text, iCheckBox box, Action<iControl, Point> clickHandler, bool isTopPanel)
        {
            int y = box.Location.Y;
            int h = box.Height;
            return _AddConfigureButton(text, y, h, clickHandler, isTopPanel);
        }
        /// <summary>
        /// The image is chosen by panel and night mode at creation time. The gear is placed one
        /// pixel from the form's right edge whatever the container, then stretched to the given row
        /// height and made clickable.
        /// </summary>
        iPictureBox _AddConfigureButton(string text, int y, int height, Action<iControl, Point> clickHandler, bool isTopPanel)
        {
            var img = isTopPanel ? (CurrentState.IsNightMode ? s_GearImgTop_Night : s_GearImgTop) : (CurrentState.IsNightMode ? s_GearImg_Night : s_GearImg);
            var x = Width - img.Width - 1;

            var rect = new Rectangle(x, y, img.Width, img.Height);
            var button = _controlContext.AddControl(new iPictureBox(rect));
            button.Image = img;
            button.Height = height;
            button.IsClickable = true;
            button.Click += clickHandler;
            return button;
        }

        /// <summary>
        /// Offers Stop Animation while NEXRAD is animating, or Animate when it is showing and able
        /// to animate, and otherwise no animation item. The click point is moved down by the scroll
        /// panel's and the form's top so the menu opens near the gear.
        /// </summary>
        private void _btnConfigRadar_Clicked(iControl btn, Point mouseLoc)
        {
            bool animStopHot = CurrentState.App.IsNexradAnimating();
            bool animStartHot = (CurrentState.App.IsNexradShowing && CurrentState.App.CanNexradAnimate() && !animStopHot);

            mouseLoc.Y += (MainScrollPanel.Top + Top);
            var menu = new PopupMenu("NEXRAD Layer Options", Coordinate.Null, mouseLoc, null);
            if (animStopHot || animStartHot)
            {
                string animTitle = animStopHot ? "Stop Animation" : "Animate Nexrad";
                menu.AddItem(animTitle, null, _ToggleNexradAnimation);
            }

            menu.AddItem("Set Opacity (" + Radar.MapLayer.Opacity + "%)", null, _ShowNexradOpacityForm);
            menu.AddItem("Update Weather from Internet", null, _UpdateWeatherNow);
            // The source choice appears only when both internet and ADS-B NEXRAD are available.
            // The tag true selects internet and false selects ADS-B.
            if (Radar.MapLayer.IsAvailable && NexradLayer.IsAvailable)
            {
                menu.AddItem("Show Internet NEXRAD", menu.RadioImage(Radar.MapLayer.IsActiveLayer), true, _SelectNexradSource);
                menu.AddItem("Show ADS-B NEXRAD", menu.RadioImage(NexradLayer.IsActiveLayer), false, _SelectNexradSource);
                menu.HighlightLastItem();
            }

            {
                int numTowers = AdsbDevice.ActiveInstance == null ? 0 : AdsbDevice.ActiveInstance._groundStationLocations.Count;
                menu.AddItem("Show ADS-B Towers (" + numTowers + ")", menu.CheckImage(CurrentState.Settings.ShowAdsbTowersOnMap), _ToggleAdsbTowers);

                // The dialog closes before the menu shows, so menu handlers run after the form has
                // closed.
                Close();
                menu.Show();
            }
        }
        /// <summary>
        /// Forces the requested layer on and the other off, but only if the requested one is not
        /// already active. The map is marked changed in every case.
        /// </summary>
        private void _SelectNexradSource(Coordinate coord, Point mouseLoc, bool switchToInternetNexrad)
        {
            if (switchToInternetNexrad)
            {
                if (!Radar.MapLayer.IsActiveLayer)
                {
                    NexradLayer.IsShowForced = false;
                    Radar.MapLayer.IsShowForced = true;
                }
            }
            else
            {
                if (!NexradLayer.IsActiveLayer)
                {
                    Radar.MapLayer.IsShowForced = false;
                    NexradLayer.IsShowForced = true;
                }
            }

            AviationMap.Instance.SetMapChanged("ToggleNexradSource");
        }

        private void _ToggleTafForecastMode(lorriRo.Coordinate coord, Point mouseLoc, object tag)
        {
            UI.Instance.IsTafForecastMode = !UI.Instance.IsTafForecastMode;
            AviationMap.Instance.SetMapChanged("ToggleTafForecastMode");
        }

        private void _UpdateWeatherNow(Coordinate coord, Point mouseLoc, object tag)
        {
            ConfigureMapModeForm.UpdateWeatherNow();
        }
        /// <summary>
        /// Static so that code outside this form can request an immediate weather update too.
        /// </summary>
        public static void UpdateWeatherNow()
        {
            CurrentState.App.RequestImmediateWeatherUpdate("User Requested");
        }
        /// <summary>
        /// Closes the dialog, passes 3 to SetNextWeatherUpdateTime, and then opens the opacity form
        /// for the map's transparent overlay used by AIRMET/SIGMET airspace.
        /// </summary>
        private void _ShowWxOpacityForm(Coordinate coord, Point mouseLoc, object tag)
        {
            Close();
            CurrentState.App.SetNextWeatherUpdateTime(3);
            UI.Instance.ShowOpacityForm(CurrentState.AviationMap._map.TransOverlay);
        }

        private void _ShowNexradOpacityForm(Coordinate coord, Point mouseLoc, object tag)
        {
            UI.Instance.ShowOpacityForm(Radar.MapLayer.Instance);
        }
        private void _ToggleNexradAnimation(Coordinate coord, Point mouseLoc, object tag)
        {
            CurrentState.App.ToggleNexradAnimation();
        }
        private void _ToggleAdsbTowers(Coordinate coord, Point mouseLoc, object tag)
        {
            CurrentState.Settings.ShowAdsbTowersOnMap = !CurrentState.Settings.ShowAdsbTowersOnMap;
            CurrentState.Settings.Save();
            AviationMap.Instance.SetMapChanged("AdsbTowersToggled");
        }

        private void _btnConfigWinds_Clicked(iControl btn, Point mouseLoc)
        {
            mouseLoc.Y += (MainScrollPanel.Top + Top);
            var menu = new PopupMenu("Hi-Res Winds Aloft Options", Coordinate.Null, mouseLoc, null);
            menu.AddItem("Update Weather from Internet", null, _UpdateWeatherNow);
            Close();
            menu.Show();
        }

        /// <summary>
        /// Unlike the other gear menus, this one does not shift the click point. The source choice
        /// appears only when both ADS-B and internet METs are available, with the tag true meaning
        /// ADS-B.
        /// </summary>
        private void _btnConfigMets_Clicked(iControl btn, Point mouseLoc)
        {
            var menu = new PopupMenu("AIRMET/SIGMET Options", Coordinate.Null, mouseLoc, null);
            int sigOpacity = CurrentState.AviationMap._map.TransOverlay.Opacity;
            menu.AddItem("Set Airspace Opacity (" + sigOpacity + "%)", null, _ShowWxOpacityForm);
            if (MET.AreAdsbMetsAvailable && MET.AreInternetMetsAvailable)
            {
                menu.AddItem("Show Internet AIRMET/SIGMETs (" + MET.Suas.Instance.MetCount + ")", menu.RadioImage(!MET.ActiveSuas.IsAdsbSource), false, _SelectMetSource);
                menu.AddItem("Show ADS-B AIRMET/SIGMETs (" + lorriRo.Adsb.NOTAM.Suas.Instance.MetCount + ")", menu.RadioImage(MET.ActiveSuas.IsAdsbSource), true, _SelectMetSource);
                menu.HighlightLastItem();
            }

            Close();
            menu.Show();
        }

        /// <summary>
        /// Choosing a source also checks the AIRMET box and shows METs on the map. It then
        /// reconciles the clouds, winds and AIRMET companion forms before marking the map changed.
        /// </summary>
        private void _SelectMetSource(Coordinate coord, Point mouseLoc, bool preferAdsb)
        {
            MET.PreferAdsbMets = preferAdsb;
            MET.SetSuaSource();
            _checkAirSigmets.Checked = true;
            MET.Suas.ShowOnMap = true;
            _ToggleCloudsForm();
            _ToggleWindsAloftForm();
            _ToggleAirmetsForm();
            AviationMap.Instance.SetMapChanged("Toggle MET source");
        }

        /// <summary>
        /// Closes first, then shifts the click point by the form's top before opening the 3D
        /// settings.
        /// </summary>
        void _btnConfigEFIS_Clicked(iControl btn, Point mouseLoc)
        {
            Close();
            mouseLoc.Y += Top;
            lorriRo.Vision3D.Settings3D.UI.ConfigureSettings(mouseLoc, false);
        }

        void _btnConfigWeather_Clicked(iControl btn, Point mouseLoc)
        {
            mouseLoc.Y += (MainScrollPanel.Top + Top);
            var menu = new PopupMenu("Weather Layer Options", Coordinate.Null, mouseLoc, null);
            // The TAF item is highlighted when TAF forecast mode is already on.
            menu.AddItem("TAF Visual Forecast", menu.CheckImage(UI.Instance.IsTafForecastMode), _ToggleTafForecastMode);
            if (UI.Instance.IsTafForecastMode)
                menu.HighlightLastItem();
            menu.AddItem("Update Weather from Internet", null, _UpdateWeatherNow);
            {
                int numTowers = AdsbDevice.ActiveInstance == null ? 0 : AdsbDevice.ActiveInstance._groundStationLocations.Count;
                menu.AddItem("Show ADS-B Towers (" + numTowers + ")", menu.CheckImage(CurrentState.Settings.ShowAdsbTowersOnMap), _ToggleAdsbTowers);
            }

            Close();
            menu.Show();
        }
        /// <summary>
        /// Closes the dialog and then opens the plates menu at the given point. The diagram toggles
        /// call this again to reopen the menu.
        /// </summary>
        private void _btnConfigPlates_Clicked(iControl btn, Point clickpoint)
        {
            Close();
            _ShowPlateOptions(clickpoint);
        }

        private void _ShowPlateOptions(Point clickpoint)
        {
            var menu = new PopupMenu("Plates/Diagrams Configuration", Coordinate.Null, clickpoint, CurrentState.AppForm);
            // The click point is passed as the item tag, so the toggle handlers receive it as
            // prevClickpoint and can reopen the menu in the same place.
            menu.AddItem("Fullscreen Diagram Mode", menu.CheckImage(CurrentState.Settings.DefaultDiagramsToFullscreenMode), clickpoint, PlateDiagram_ToggleDiagramFullscreen);
            menu.AddItem("Auto-Show Apt Diagrams", menu.CheckImage(CurrentState.Settings.DefaultToShowAptDiagrams), clickpoint, PlateDiagram_ToggleAutoApt);

            menu.AddItem("Fullscreen Approach Mode", menu.CheckImage(FileSet.DefaultPlatesToFullscreen), _TogglePlateFullscreenMode);
            menu.Show();
        }

        public void _TogglePlateFullscreenMode(Coordinate coord, System.Drawing.Point mouseLoc, object tag)
        {
            GeorefPlateLayer.TogglePlateFullscreenMode();
        }

        void PlateDiagram_ShowOpacityForm(Coordinate clickgeopoint, Point clickpoint, object tag)
        {
            UI.Instance.ShowOpacityForm(GeorefPlateLayer.PlateOverlay);
        }
        /// <summary>
        /// Opens chart options only when an active chart layer is showing a plate whose current
        /// chart is pinned.
        /// </summary>
        void PlateDiagram_Configuration(Coordinate clickgeopoint, Point clickpoint, object tag)
        {
            var chart = Charts.Controller.ActiveLayer;
            if (chart != null && chart.IsShowingPlate && chart.CurrentChart.IsPinned)
            {
                GeorefPlateLayer.ShowActiveChartOptions(clickpoint, false);
            }
        }
        /// <summary>
        /// Toggles fullscreen diagram mode, then reopens the plates menu at the previous point so
        /// the user sees the new check state.
        /// </summary>
        void PlateDiagram_ToggleDiagramFullscreen(Coordinate clickgeopoint, Point clickpoint, Point prevClickpoint)
        {
            GeorefPlateLayer.ToggleDiagramFullscreenMode(clickgeopoint, clickpoint, null);
            _btnConfigPlates_Clicked(_btnConfigPlates, prevClickpoint);
        }
        /// <summary>
        /// Flips and saves auto-show, then shows the diagram at the click point or hides it on the
        /// active layer. It reopens the menu afterwards.
        /// </summary>
        void PlateDiagram_ToggleAutoApt(Coordinate clickgeopoint, Point clickpoint, Point prevClickpoint)
        {
            CurrentState.Settings.DefaultToShowAptDiagrams = !CurrentState.Settings.DefaultToShowAptDiagrams;
            CurrentState.Settings.Save();
            if (CurrentState.Settings.DefaultToShowAptDiagrams)
                GeorefPlateLayer._ShowDiagram(clickgeopoint, clickpoint, null);
            else
                GeorefPlateLayer.ActiveLayer._HideDiagram(clickgeopoint, clickpoint, null);
            _btnConfigPlates_Clicked(_btnConfigPlates, prevClickpoint);
        }

        void _btnConfigSketches_Clicked(iControl btn, Point mouseLoc)
        {
            Close();
            SelectSketchForm.ShowForm();
        }

        void _StartMapSketch(Coordinate coord, Point mouseLoc, object tag)
        {
            MapModeController.StartSketchMode(SketchMode.Map, null);
        }

        /// <summary>
        /// The suggested name has the form "Map-" year "_" abbreviated month, two-digit day "-"
        /// two-digit hour "_" two-digit minute ".ism". The month text comes from the current
        /// culture. An empty or null answer leaves settings unchanged and starts nothing.
        /// </summary>
        void _CreateMapSketch(Coordinate coord, Point mouseLoc, object tag)
        {
            DateTime time = Time.Now;
            String prefilledFileName = "Map-" + time.Year + "_" + time.ToString("MMM") + time.Day.ToString("00") + "-"
                       + time.Hour.ToString("00") + "_" + time.Minute.ToString("00") + ".ism";
            string name = UI.Instance.Keyboard_GetInput(null, "Enter Map Sketch Name", "Create", prefilledFileName);
            if (string.IsNullOrEmpty(name) == false)
            {
                CurrentState.Settings.MapSketchName = name;
                CurrentState.Settings.Save();
                SketchModeManager.Instance.StartSketchMode(SketchMode.Map, name, false);
            }
        }

        void _LoadMapSketch(Coordinate coord, Point mouseLoc, object tag)
        {
            SelectSketchForm.ShowForm();
        }


        /// <summary>
        /// Starts plate sketch mode on the active chart layer's current chart.
        /// </summary>
        void _StartPlateSketch(Coordinate coord, Point mouseLoc, FileSet chart)
        {
            MapModeController.StartSketchMode(SketchMode.PlateDiagram, Charts.Controller.ActiveLayer.CurrentChart);
        }


        void _btnConfigTerrain_Clicked(iControl btn, Point mouseLoc)
        {
            Close();
            MainMenuController.SettingsMenu_CollisionAlerts(mouseLoc);
        }

        /// <summary>
        /// Opens traffic alert settings at the current mouse position rather than the click point,
        /// and does not close this dialog.
        /// </summary>
        void _btnConfigTraffic_Clicked(iControl btn, Point mouseLoc)
        {
            MainMenuController.SettingsMenu_TrafficAlerts(Platform.Instance.MousePosition);
        }
        /// <summary>
        /// Obstructions share the terrain configuration, which closes the dialog and opens
        /// collision alert settings.
        /// </summary>
        void _btnConfigObstructions_Clicked(iControl btn, Point mouseLoc)
        {
            _btnConfigTerrain_Clicked(btn, Platform.Instance.MousePosition);
        }
        void _btnConfigCustomWaypoints_Clicked(iControl btn, Point mouseLoc)
        {
            Close();
            MainMenuController.SetCustomLocationGroupVisibilities(Platform.Instance.MousePosition);
        }

        /// <summary>
        /// This menu is owned by this dialog. Each item's tag is the fuel type that _SetFuelType
        /// receives.
        /// </summary>
        private void _btnConfigFuel_Clicked(iControl btn, Point mouseLoc)
        {
            var menu = new PopupMenu("Select Fuel Type", Coordinate.Null, mouseLoc, this);
            var currProf = AircraftProfile.Current;
            menu.AddItem("100LL", menu.RadioImage(currProf.FuelType == AircraftProfile.FuelTypeOption.Default_100LL), AircraftProfile.FuelTypeOption.Default_100LL, _SetFuelType);
            menu.AddItem("JetA", menu.RadioImage(currProf.FuelType == AircraftProfile.FuelTypeOption.JetA), AircraftProfile.FuelTypeOption.JetA, _SetFuelType);
            menu.Show();
        }

        void _btnConfigGlideRange_Clicked(iControl btn, Point mouseLoc)
        {
            MainMenuController.ConfigureGlideRings(Platform.Instance.MousePosition, false);
        }
        /// <summary>
        /// Writes and saves profiles only when the chosen fuel type differs from the current one.
        /// </summary>
        void _SetFuelType(Coordinate coord, Point mouseLoc, AircraftProfile.FuelTypeOption fuelType)
        {
            var profile = AircraftProfile.Current;
            if (profile.FuelType != fuelType)
            {
                profile.FuelType = fuelType;
                AircraftProfile.SaveProfiles();
            }
        }

        /// <summary>
        /// Copies current settings into the controls, then sets gear visibility. Most gears show
        /// only when their row is both checked and enabled, the weather gear always shows, the
        /// terrain gear follows Enabled only and the winds gear follows Checked only. Any exception
        /// is logged and not rethrown, so controls after the failing step keep their old values.
        /// </summary>
        protected override void OnBindFormData()
        {
            try
            {

                base.OnBindFormData();
                if (_checkFuelPrices != null)
                    _checkFuelPrices.Checked = CurrentState.Settings.ShowFuelPricesOnMap;
                // Checked only when the setting is on and the current aircraft's glide settings
                // are valid.
                if (_checkGlideRing != null)
                    _checkGlideRing.Checked = CurrentState.Settings.ShowGlideRingOnMap && AirplaneLayer.GlideRange.AreGlideSettingsINVALID(AircraftProfile.Current) == false;
                _checkRadar.Checked = CurrentState.Settings.ShowNexradOnMap;
                _checkWeather.Checked = CurrentState.Settings.ShowWeatherOnMap;
                _checkTerrain.Checked = CurrentState.Settings.ShowTerrainOnMap;
                if (_checkSketches != null)
                    _checkSketches.Checked = CurrentState.Settings.ShowSketchesOnMap;
                _checkObstructions.Checked = CurrentState.Settings.ShowObstructionsOnMap;
                this._checkCustomWaypoints.Checked = CurrentState.Settings.AreCustomLocationsShown;
                if (_checkAirSigmets != null)
                    _checkAirSigmets.Checked = MET.Suas.ShowOnMap;
                if (_checkClouds != null)
                    _checkClouds.Checked = (Weather.AreCloudsShown);
                if (_checkWinds != null)
                    _checkWinds.Checked = Winds.Layer.Enabled;
                _checkTraffic.Checked = CurrentState.Settings.ShowTrafficOnMap;
                if (_checkFixes != null)
                    _checkFixes.Checked = CurrentState.Settings.ShowFixesOnMap;


                if (_btnConfigFuel != null)
                    _btnConfigFuel.Visible = _checkFuelPrices.Checked && _checkFuelPrices.Enabled;
                if (_btnConfigGlideRing != null)
                    _btnConfigGlideRing.Visible = _checkGlideRing.Checked && _checkGlideRing.Enabled;
                _btnConfigRadar.Visible = _checkRadar.Checked && _checkRadar.Enabled;
                _btnConfigWeather.Visible = true;
                if (_checkAirSigmets != null)
                    _checkAirSigmets.Enabled = (MET.ActiveSuas.MetCount != 0);
                if (_btnConfigWinds != null && _btnConfigWinds.Visible != _checkWinds.Checked)
                    _btnConfigWinds.Visible = _checkWinds.Checked;
                _btnConfigTerrain.Visible = _checkTerrain.Enabled;
                _btnConfigTraffic.Visible = _checkTraffic.Checked && _checkTraffic.Enabled;
                _btnConfigCustomWaypoints.Visible = _checkCustomWaypoints.Checked && _checkCustomWaypoints.Enabled;
                _btnConfigObstructions.Visible = _checkObstructions.Checked && _checkObstructions.Enabled;
                _btnConfigMets.Visible = _checkAirSigmets != null && _checkAirSigmets.Checked && _checkAirSigmets.Enabled;

                if (Constants.IsSketchModeEnabled)
                {
                    _btnConfigSketches.Visible = _checkSketches != null && _checkSketches.Checked;
                    _btnEditMapSketch.Visible = _btnConfigSketches.Visible;
                }

                iColor textColor;
                if (_windsStatus != null)
                {
                    _windsStatus.Text = _GetWindsAloftOptionSuffix(out textColor);
                    _windsStatus.TextColor = textColor;
                }

                if (_cloudsStatus != null)
                {
                    _cloudsStatus.Text = _GetCloudsOptionSuffix(out textColor);
                    _cloudsStatus.TextColor = textColor;
                }
                _nexradStatus.Text = _GetRadarOptionSuffix(out textColor);
                _nexradStatus.TextColor = textColor;
                // Shows "(adsb)" when ADS-B NEXRAD covers the internet radar layer, otherwise
                // "(www)". It takes the same color as the radar age label.
                _nexradSource.Text = (Radar.MapLayer.Instance.IsOccludedByNexrad ? "(adsb)" : "(www)");
                _nexradSource.TextColor = textColor;
                _wxStatus.Text = _GetWeatherOptionSuffix(out textColor);
                _wxStatus.TextColor = textColor;
                // The AIRMET label repeats the METAR/TAF label's text and color.
                _airmetStatus.Text = _wxStatus.Text;
                _airmetStatus.TextColor = textColor;
            }
            catch (Exception e)
            {
                Log.Error("ConfigMapModeForm.OnBindData() - failed: {0}", e);
            }
        }

        /// <summary>
        /// Toggles based on EFIS's own state rather than the checkbox value, then closes the
        /// dialog.
        /// </summary>
        private void _checkEFIS_CheckedChanged(iCheckBox cb)
        {
            if (EFIS.Instance.IsActive)
                EFIS.Instance.Deactivate();
            else
                EFIS.Instance.Activate(true);
            Close();
        }

        /// <summary>
        /// Resets the winds query time and closes the winds aloft form, since clouds and winds
        /// share that space. Unchecking closes the clouds form and rebinds. Checking closes the
        /// dialog on the next tick, unless it is being shown, so _OnClosed can open the clouds
        /// form.
        /// </summary>
        private void _checkClouds_CheckedChanged(iCheckBox cb)
        {
            Winds.Database.Instance.SetQueryMinutesAheadToDefault("ToggleCloudsLayer");
            _HideWindsAloftForm();
            Weather.AllowCloudsToShow = cb.Checked;
            if (cb.Checked == false)
            {
                _HideCloudsForm();
                CurrentState.AviationMap.SetMapChanged("WindsToggled");
                BindFormData();
            }
            else
            {
                if (!_isShowingInProgress)
                    Platform.Instance.ExecuteOnNextTick(Close);
            }
        }
        /// <summary>
        /// Sets the layer state first. Only a user change resets the query time, picks a default
        /// winds altitude and closes the clouds form. Unchecking closes the winds form and rebinds,
        /// while checking closes the dialog on the next tick so _OnClosed opens the winds form.
        /// </summary>
        private void _checkWinds_CheckedChanged(iCheckBox cb)
        {
            Winds.Layer.Enabled = cb.Checked;
            if (!_isShowingInProgress)
            {
                Winds.Database.Instance.SetQueryMinutesAheadToDefault("ToggleWindsLayer");
                _SetDefaultWindsAltitude();
                _HideCloudsForm();
            }
            Weather.AllowWindsToShow = cb.Checked;
            if (cb.Checked == false)
            {
                _HideWindsAloftForm();
                CurrentState.AviationMap.SetMapChanged("WindsToggled");
                BindFormData();
            }
            else
            {
                if (!_isShowingInProgress)
                    Platform.Instance.ExecuteOnNextTick(Close);
            }
        }

        /// <summary>
        /// In flight above 1500 ft AGL with a valid altitude, it uses the current altitude.
        /// Otherwise it uses the first route point's target altitude when the route has altitudes.
        /// Either way the floor is 1500 ft: on the ground with no route and a query altitude of 800
        /// ft, the result is 1500.
        /// </summary>
        void _SetDefaultWindsAltitude()
        {
            if (FlightPhaseManager.Instance.IsInFlight && CurrentState.Aircraft.AGL.IsValid && CurrentState.Aircraft.AGL.Feet > 1500 && CurrentState.Aircraft.Altitude.IsValid)
            {
                Log.Info("Enable Hi-Res Winds Mode, Alt: {0}", CurrentState.Aircraft.Altitude);
                Winds.Database.Instance.QueryAltitude = CurrentState.Aircraft.Altitude;
            }
            else if (CurrentState.FlightPlan.Route.AreAllAltitudesNull() == false && CurrentState.FlightPlan.Route.Count > 0)
            {
                var targetAlt = CurrentState.FlightPlan.Route[0].TargetAltitude;
                if (targetAlt.IsValid)
                    Winds.Database.Instance.QueryAltitude = targetAlt;
            }
            if (Winds.Database.Instance.QueryAltitude.Feet < 1500)
                Winds.Database.Instance.QueryAltitude = lorriRo.Altitude.FromFeet(1500);
        }

        void _HideCloudsForm()
        {
            if (WeatherModeForm.Instance != null)
                WeatherModeForm.Instance.Close();
        }
        void _HideWindsAloftForm()
        {
            if (ToggleWindsAloftForm.Instance != null)
                ToggleWindsAloftForm.Instance.Close();
        }
        /// <summary>
        /// Unchecking also closes the AIRMET list form. The map is marked changed and the form
        /// rebinds in both directions.
        /// </summary>
        private void _checkAirSigmets_CheckedChanged(iCheckBox cb)
        {
            MET.Suas.ShowOnMap = cb.Checked;
            if (cb.Checked == false)
            {
                if (ToggleAirmetsShownForm.Instance != null)
                    ToggleAirmetsShownForm.Instance.Close();
            }

            CurrentState.AviationMap.SetMapChanged("SigmetsToggled");
            BindFormData();
        }

        private void _checkTraffic_CheckedChanged(iCheckBox cb)
        {
            CurrentState.Settings.ShowTrafficOnMap = cb.Checked;
            CurrentState.Settings.Save();
            CurrentState.AviationMap.SetMapChanged("TrafficToggled");
            BindFormData();
        }
        private void _checkFixes_CheckedChanged(iCheckBox cb)
        {
            CurrentState.Settings.ShowFixesOnMap = cb.Checked;
            CurrentState.Settings.Save();
            CurrentState.AviationMap.SetMapChanged("FixesToggled");
        }
        private void _checkFuelPrices_CheckedChanged(iCheckBox cb)
        {
            // Reads the state before the setting is written. FBO.MapData.Instance is accessed only
            // when fuel prices are not yet shown.
            bool willFetchFuelPrices = FBO.FuelPriceLayer.ShowFuelPrices == false;

            if (willFetchFuelPrices)
            {
                FBO.MapData mdata = FBO.MapData.Instance;
            }

            CurrentState.Settings.ShowFuelPricesOnMap = cb.Checked;
            CurrentState.Settings.Save();
            CurrentState.AviationMap.SetMapChanged("FuelPricesToggled");
            BindFormData();
        }

        /// <summary>
        /// With invalid glide settings, checking closes the dialog and returns without writing the
        /// setting. It offers to edit the aircraft profile on the next tick, after the dialog has
        /// gone.
        /// </summary>
        private void _checkGlideRing_CheckedChanged(iCheckBox cb)
        {
            if (cb.Checked)
            {
                if (AirplaneLayer.GlideRange.AreGlideSettingsINVALID(AircraftProfile.Current))
                {
                    Platform.Instance.ExecuteOnNextTick(() =>
                    {
                        var profile = AircraftProfile.Current;
                        string message = "To show 'Glide Range', lorriRo requires valid Glide settings on your current Aircraft '" + profile.Name + "'.\n\nWould you like to edit your Glide Settings now?";
                        iMessageBox.HighlightConfirmButton();
                        if (iMessageBox.ShowModal(null, message, "Edit Glide Settings?", iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
                        {
                            AircraftProfileForm.EditAircraftProfile(null, false);
                        }
                    });
                    Close();
                    return;
                }
            }


            CurrentState.Settings.ShowGlideRingOnMap = cb.Checked;
            CurrentState.Settings.Save();
            CurrentState.AviationMap.SetMapChanged("GlideRingToggled");
            BindFormData();
        }

        private void _checkRadar_CheckedChanged(iCheckBox cb)
        {
            CurrentState.Settings.ShowNexradOnMap = cb.Checked;
            CurrentState.Settings.Save();
            CurrentState.AviationMap.SetMapChanged("NexradToggled");
            BindFormData();
        }

        private void _checkWeather_CheckedChanged(iCheckBox cb)
        {
            CurrentState.Settings.ShowWeatherOnMap = cb.Checked;
            CurrentState.Settings.Save();
            CurrentState.AviationMap.SetMapChanged("WeatherToggled");
            if (!CurrentState.Settings.ShowWeatherOnMap)
            {
                UI.Instance.HideOpacityForm(CurrentState.AviationMap._map.TransOverlay);
                CurrentState.App.SetDefaultWeatherUpdateInterval(false);
            }
            BindFormData();
        }

        /// <summary>
        /// Acts only when the value actually changes. It does not save settings here, and it
        /// schedules _Refresh one second later to show the updated state.
        /// </summary>
        private void _checkPlates_CheckedChanged(iCheckBox cb)
        {
            if (cb.Checked != CurrentState.Settings.ShowPlatesOnMap)
            {
                CurrentState.Settings.ShowPlatesOnMap = cb.Checked;
                BindFormData();
                AviationMap.Instance.SetMapChanged("ShowPlatesToggled");
                Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(1000), _Refresh);
            }
        }

        /// <summary>
        /// Skips the refresh if the dialog has been disposed or hidden in the second since it was
        /// scheduled.
        /// </summary>
        void _Refresh()
        {
            if (IsDisposed == false && Visible == true)
            {
                BindFormData();
                DrawnPanel.Draw("ShowPlatesToggled");
            }
        }

        private void _checkTerrain_CheckedChanged(iCheckBox cb)
        {
            CurrentState.Settings.ShowTerrainOnMap = cb.Checked;
            CurrentState.Settings.Save();
            BindFormData();
        }

        private void _checkShetches_CheckedChanged(iCheckBox cb)
        {
            CurrentState.Settings.ShowSketchesOnMap = cb.Checked;
            CurrentState.Settings.Save();
            BindFormData();
        }

        private void _checkObstructions_CheckedChanged(iCheckBox cb)
        {
            CurrentState.Settings.ShowObstructionsOnMap = cb.Checked;
            CurrentState.Settings.Save();
            BindFormData();
        }

        private void _checkCustomWaypoints_CheckedChanged(iCheckBox cb)
        {
            CurrentState.Settings.AreCustomLocationsShown = cb.Checked;
            CurrentState.Settings.Save();
            BindFormData();
        }

        /// <summary>
        /// Maps the current mode to its radio. HighIFR uses the shared IFR radio when custom maps
        /// exist, Custom gives null without custom maps, and any other mode falls back to
        /// Instrmnts.
        /// </summary>
        iRadioButton _GetModeButton(AviationMap.ModeType modeType)
        {
            switch (modeType)
            {
                case AviationMap.ModeType.VFR: return _radioVFR;
                case AviationMap.ModeType.LowIFR: return _radioIFRLow;
                case AviationMap.ModeType.HighIFR: return _hasCustomMaps ? _radioIFRLow : _radioIFRHigh;
                case AviationMap.ModeType.Vector: return _radioVector;
                case AviationMap.ModeType.InstrumentsPanel: return _radioInstruments;
                case AviationMap.ModeType.Custom: return _radioCustom;
            }
            return _radioInstruments;
        }

        /// <summary>
        /// Matches on the button's text, so label changes must be mirrored here. "IFR..." and any
        /// unknown text map to the current mode, so passing it to _SetMode keeps the mode
        /// unchanged.
        /// </summary>
        AviationMap.ModeType _GetModeType(iRadioButton radio)
        {
            switch (radio.Text)
            {
                case "VFR": return AviationMap.ModeType.VFR;
                case "IFR Low": return AviationMap.ModeType.LowIFR;
                case "IFR High": return AviationMap.ModeType.HighIFR;
                case "Vector": return AviationMap.ModeType.Vector;
                case "Instrmnts": return AviationMap.ModeType.InstrumentsPanel;
                case "Custom": return AviationMap.ModeType.Custom;
                default:
                    return AviationMap.Instance.MapModeType;
            }
        }

        /// <summary>
        /// The suppression flag is consumed by the first event after it is set. With custom maps,
        /// selecting IFR or Custom puts the visible selection back to the current mode's button.
        /// IFR then offers a Low/High popup, while Custom's real choice comes from its Click
        /// handler.
        /// </summary>
        void radioSet_SelectionChanged(iRadioButton radio)
        {
            if (_ignoreNextRadioSelectionChange)
            {
                _ignoreNextRadioSelectionChange = false;
                return;
            }
            if (_hasCustomMaps && radio == _radioIFRLow)
            {
                _ignoreNextRadioSelectionChange = true;
                _radioSet.SelectedButton = _GetModeButton(CurrentState.AviationMap.MapModeType);
                _ignoreNextRadioSelectionChange = false;

                var popup = new PopupMenu("Select IFR Mode", Coordinate.Null, Platform.Instance.MousePosition, this);
                var modeType = AviationMap.Instance.MapModeType;
                popup.AddItem("IFR Low", popup.RadioImage(modeType == AviationMap.ModeType.LowIFR), AviationMap.ModeType.LowIFR, _SetMode);
                popup.AddItem("IFR High", popup.RadioImage(modeType == AviationMap.ModeType.HighIFR), AviationMap.ModeType.HighIFR, _SetMode);
                popup.Show();
            }
            else if (_hasCustomMaps && radio == _radioCustom)
            {
                _ignoreNextRadioSelectionChange = true;
                _radioSet.SelectedButton = _GetModeButton(CurrentState.AviationMap.MapModeType);
                _ignoreNextRadioSelectionChange = false;
            }
            else
            {
                AviationMap.ModeType modeType = _GetModeType(radio);
                _SetMode(Coordinate.Null, Platform.Instance.MousePosition, modeType);
            }
        }

        /// <summary>
        /// Lists every cached custom map name and marks the one saved in persistent state as
        /// selected. Each item's tag is the name itself.
        /// </summary>
        void _SelectCustomName()
        {
            var popup = new PopupMenu("Select Custom Map", Coordinate.Null, Platform.Instance.MousePosition, this);
            string curCustomName = CurrentState.PersistentState.CustomMapName;
            foreach (var customOption in s_customMapOptions)
            {
                popup.AddItem(customOption, popup.RadioImage(customOption == curCustomName), customOption, _SetCustomMode);
            }
            popup.Show();
        }

        /// <summary>
        /// Saves the chosen name and asks the tile layer to center the map on its next render, then
        /// switches to Custom mode.
        /// </summary>
        void _SetCustomMode(Coordinate coord, Point mouseLoc, string customName)
        {
            CurrentState.PersistentState.CustomMapName = customName;
            MapLayers.TileLayer2.Instance.CenterMapOnNextRender = true;
            _SetMode(coord, mouseLoc, AviationMap.ModeType.Custom);
        }

        /// <summary>
        /// Closes the dialog before changing mode, so the mode-changed handler finds it already
        /// closing.
        /// </summary>
        void _SetMode(Coordinate coord, Point mouseLoc, AviationMap.ModeType modeType)
        {
            Close();
            MapModeController.SetMode("User-CMMForm", modeType);
        }

        protected iButton BtnNightMode;
        void BtnNightMode_Click(iControl ctrl, Point mouseLoc)
        {
            Close();
            ScreenBrightnessForm.ShowForm();
        }
        /// <summary>
        /// Flips night mode and closes the dialog so it is not left with the old mode's look.
        /// </summary>
        void ConfirmToggleDayNightMode(Coordinate coord, Point clickPoint, object args)
        {
            CurrentState.IsNightMode = !CurrentState.IsNightMode;
            Close();
        }
        /// <summary>
        /// Changes already made by the handlers are not undone. _OnClosed still saves settings and
        /// marks the map changed.
        /// </summary>
        void BtnCancel_Click(iControl ctrl, Point mouseLoc)
        {
            iDialogResult = iDialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Clears Instance only if it still points to this dialog. It saves, marks the map changed
        /// and logs layer settings, then opens or closes the clouds, winds and AIRMET forms to
        /// match the final choices.
        /// </summary>
        protected override void _OnClosed()
        {
            if (Instance == this)
                Instance = null;
            CurrentState.Settings.Save();
            CurrentState.AviationMap.SetMapChanged("LayersChanged");
            base._OnClosed();
            CurrentState.Settings.LogLayerSettings();
            _ToggleCloudsForm();
            _ToggleWindsAloftForm();
            _ToggleAirmetsForm();
        }
        void _ToggleCloudsForm()
        {
            WeatherModeForm.ToggleForm(Weather.AllowCloudsToShow);
        }
        void _ToggleWindsAloftForm()
        {
            // The winds aloft form shows only when winds are allowed and clouds are not, so the
            // two forms never show together.
            ToggleWindsAloftForm.ToggleForm(Weather.AllowWindsToShow && !Weather.AllowCloudsToShow);
        }
        void _ToggleAirmetsForm()
        {
            // Follows the AIRMET checkbox: checked shows the list form, unchecked or missing
            // closes any open one.
            var chkAirmets = _checkAirSigmets;
            var AirmetsForm = ToggleAirmetsShownForm.Instance;
            if (chkAirmets != null && chkAirmets.Checked == true)
            {
                ToggleAirmetsShownForm.ShowForm();
            }
            else
            {
                if (AirmetsForm != null)
                    AirmetsForm.Close();
            }
        }

        /// <summary>
        /// Closes competing forms and search results, then binds data while _isShowingInProgress is
        /// set. The finally block clears the flag even if binding throws, and the method always
        /// returns true.
        /// </summary>
        protected override bool _OnShowing()
        {
            _isShowingInProgress = true;
            try
            {
                iForm.CloseCompetingForms(SetFlightPlanAltitudesForm.ActiveInstance, VerticalFlightPlanForm.ActiveInstance, AirspaceCheckForm.ActiveInstance);
                UI.Instance.CloseSearchResultsView();
                BindFormData();
                base._OnShowing();
            }
            finally
            {
                _isShowingInProgress = false;
            }
            return true;
        }
        private string _GetWeatherOptionSuffix(out iColor textColor)
        {
            string title;
            bool isSuffixWorthy = true;
            // Age is measured from the last weather update. If Updater.LastUpateTime has a zero
            // Milliseconds part and no weather update time is recorded (zero ticks), the age is
            // forced to 1000 hours, which shows as "(> 1 day)" in red.
            TimeSpan delta = Time.UtcNow - AppLogic.TimeOfLastWeatherUpdate;
            if (Updater.LastUpateTime.Milliseconds == 0 && AppLogic.TimeOfLastWeatherUpdate.Ticks == 0)
            {
                delta = TimeSpan.FromHours(1000);
            }
            int minutes = (int)Math.Round(delta.TotalMinutes);
            title = _GetMinutesSuffix(minutes, out isSuffixWorthy);
            // Red once the age passes 59 minutes.
            textColor = (minutes > 59) ? s_StatusColorOld : s_StatusColorFresh;
            AdsbAlert.AdsbSignalState state = AdsbAlert.UpdateSignalState();
            // An age under a day is returned as is unless ADS-B is live or idle. Example: 45
            // minutes with no device shows "(45 min)" in green.
            if (isSuffixWorthy && state != AdsbAlert.AdsbSignalState.Live && state != AdsbAlert.AdsbSignalState.Idle)
                return title;

            // Reached for an age of a day or more, or when ADS-B is live or idle. Live shows
            // "(ADSB)" in green and Idle "(idle)" in red. NoSignal and Lost keep the age text but
            // turn it red.
            switch (state)
            {
                case AdsbAlert.AdsbSignalState.NoDevice:
                    break;
                case AdsbAlert.AdsbSignalState.Live:
                    textColor = s_StatusColorFresh;
                    title = "(ADSB)";
                    break;
                case AdsbAlert.AdsbSignalState.Idle:
                    textColor = s_StatusColorOld;
                    title = "(idle)";
                    break;
                case AdsbAlert.AdsbSignalState.NoSignal:
                case AdsbAlert.AdsbSignalState.Lost:
                    textColor = s_StatusColorOld;
                    break;
                default:
                    break;
            }

            return title;
        }
        /// <summary>
        /// Uses the internet radar sync age unless ADS-B NEXRAD covers it. In that case it uses the
        /// current ADS-B image's timestamp, or NexradLayer.MostRecentTimeStamp when there is no
        /// image.
        /// </summary>
        private string _GetRadarOptionSuffix(out iColor textColor)
        {
            TimeSpan delta = Radar.Client.TimeSinceLastSynch;
            bool isSuffixWorthy;
            if (Radar.MapLayer.Instance.IsOccludedByNexrad)
            {
                var image = NexradLayer.Instance.CurrentImage;
                DateTime imageTime = image != null ? image.TimeStampUTC : NexradLayer.MostRecentTimeStamp;
                delta = Time.UtcNow - imageTime;
            }
            // Past 5 hours, shows a fixed "(> 5 hrs)" in red.
            if (delta.TotalHours > 5)
            {
                textColor = s_StatusColorOld;
                return "(> 5 hrs)";
            }
            // Red from 90 minutes. Example: 120 minutes gives "(2 hrs)" in red, while 80 minutes
            // gives "(80 min)" in green.
            textColor = (delta.TotalMinutes >= 90) ? s_StatusColorOld : s_StatusColorFresh;
            return _GetMinutesSuffix((int)Math.Round(delta.TotalMinutes), out isSuffixWorthy);
        }

        private string _GetWindsAloftOptionSuffix(out iColor textColor)
        {
            return _2GetCloudOrWindsAloftOptionSuffix(Winds.Database.LastUpdateTime, out textColor);
        }
        private string _GetCloudsOptionSuffix(out iColor textColor)
        {
            return _2GetCloudOrWindsAloftOptionSuffix(Clouds.Database.LastUpdateTime, out textColor);
        }
        /// <summary>
        /// Shared by the clouds and winds labels. A day or more shows "(&gt; 1 day)", and the text
        /// turns red from 7 hours. Example: 400 minutes gives 6 whole hours, "(6 hrs)" in green.
        /// </summary>
        private string _2GetCloudOrWindsAloftOptionSuffix(DateTime dbTime, out iColor textColor)
        {
            TimeSpan delta = Time.UtcNow - dbTime;
            if (delta.TotalDays >= 1)
            {
                textColor = s_StatusColorOld;
                return "(> 1 day)";
            }
            textColor = (delta.TotalHours >= 7) ? s_StatusColorOld : s_StatusColorFresh;
            bool isSuffixWorthy;
            return _GetMinutesSuffix((int)Math.Round(delta.TotalMinutes), out isSuffixWorthy);
        }

        /// <summary>
        /// Under 100 minutes it shows minutes, with negative values (a future timestamp) shown as
        /// 0. Otherwise it shows whole hours, truncated, up to 24. Example: 99 gives "(99 min)",
        /// 100 gives "(1 hrs)", 1499 gives "(24 hrs)" and 1500 gives "(&gt; 1 day)" with
        /// isLessThanDay false.
        /// </summary>
        string _GetMinutesSuffix(int minutes, out bool isLessThanDay)
        {
            isLessThanDay = true;
            if (minutes < 100)
            {
                if (minutes < 0)
                    minutes = 0;
                return "(" + minutes + " min)";
            }

            int hours = minutes / 60;
            if (hours <= 24)
                return "(" + hours + " hrs)";
            isLessThanDay = false;
            return "(> 1 day)";
        }
    }
}
