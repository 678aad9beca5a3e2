/*
 * Shows a modal information page for one airport: a header with its code and name, a scrolling
 * panel of data rows, a rendered airport picture with tap links, and a block of action buttons.
 * DisplayAirportInfo closes any open modal form and builds the instance, whose constructor lays
 * out controls and looks up a nearby METAR. RefreshLayout then picks the fuel price and records
 * history, and ShowAirportDialog blocks until the form closes and returns the result stored by
 * CloseForm. The airport picture is rendered into a static map, and the hit rectangles for its
 * zoom, show-on-map and weather links sit in static fields. Drawing fills those fields, mouse-down
 * reads them to record which link was pressed, and the click handler acts on that record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SkiaSharp;

namespace lorriRo.Forms
{
    /// <summary>
    /// Airport page built on BaseInfoForm. The base supplies the scroll panel, data-row helpers and
    /// tall-button helpers used throughout, and this class fills them with airport data.
    /// </summary>
    class AirportInfoDisplay : BaseInfoForm
    {
        # region Fields & Properties

        /// <summary>
        /// Left header label holding the airport code; its height also fixes where the scroll panel
        /// starts.
        /// </summary>
        protected lorriRo.Controls.iLabel  LblCode;
        protected lorriRo.Controls.iButton BtnAddWaypoint;
        protected lorriRo.Controls.iButton BtnDirectTo;
        protected lorriRo.Controls.iButton BtnCharts;
        protected lorriRo.Controls.iButton BtnExtendRunways;
        protected lorriRo.Controls.iButton BtnNearbyAirports;
        protected lorriRo.Controls.WindBarbDisplay WindDisplay;

        /// <summary>
        /// When true, the constructor disables the add-waypoint button.
        /// </summary>
        private bool _returnToFlightPlanOnClose;
        /// <summary>
        /// Set from the caller's scrollToComms. _OnShown then scrolls the panel to
        /// _commsYScrollPosition, which BuildPresentationData records at the Communications header;
        /// if the airport has no communications it stays 0 and the panel opens at the top.
        /// </summary>
        private bool _scrollToCommsOnOpen;
        private int  _commsYScrollPosition;

        /// <summary>
        /// True only for compact landscape screens narrower than 800 px. Buttons then stack in one
        /// column, and the scroll panel grows by _excessNarrowCompactLandscapeWidth.
        /// </summary>
        private bool _isNarrowCompactLandscape;
        /// <summary>
        /// Screen width beyond 640 in compact landscape. For example, a width of 720 gives 80, so
        /// the scroll panel becomes 480 + 80 = 560 wide.
        /// </summary>
        private int  _excessNarrowCompactLandscapeWidth;

        /// <summary>
        /// Static because the static DrawAirportImageText reads the show-on-map flag. MouseDown
        /// sets all three from the hit rectangles, and Click uses whichever flag is still set to
        /// choose its action.
        /// </summary>
        private static bool _isMouseDownZoomView    = false;
        private static bool _isMouseDownShowOnMap   = false;
        private static bool _isMouseDownWx          = false;

        /// <summary>
        /// Set by SelectChart. ShowAirportDialog hands it to the chart controller once the dialog
        /// has closed with the ViewChart result.
        /// </summary>
        public static Charts.FileSet LastSelectedChart = null;

        /// <summary>
        /// Reset to _None when the dialog opens. CloseForm and OnCloseButtonPressed set it, and
        /// ShowAirportDialog returns it, so any path that only calls Close() leaves it at _None.
        /// </summary>
        public AirportInfoDisplayResult   LastAirportDataFormResult = AirportInfoDisplayResult._None;

        private Airport.Header          _airport;
        private bool                    _doNotShowContextOptions;
        private lorriRo.Controls.iButton   BtnPrice;
        private lorriRo.Controls.iLabel    LblPriceAge;
        /// <summary>
        /// Closest-found METAR within 3 NM, or null. It drives the weather header colour, the
        /// banner and wind barb, and the wind barb and tap area on the airport picture.
        /// </summary>
        private Weather.Metar           _metar;
        /// <summary>
        /// Chosen in RefreshLayout. A positive Price adds the coloured fuel price button in
        /// BuildPresentationData.
        /// </summary>
        private FBO.DisplayedPrice      _bestFuelPrice;

        public const bool SupportPhoneCalls = true;

        /// <summary>
        /// Static, so the picture-tap help box appears only the first time any instance gets a
        /// click outside the links.
        /// </summary>
        private static bool s_FirstWarning = false;

        /// <summary>
        /// Price button backgrounds: Ranking 0 or 1 uses green, 2 uses orange and anything higher
        /// uses red.
        /// </summary>
        private static iGradientColor s_BadPriceGradient  = new iGradientColor("BadPrice",  iColors.Red_Dim,   0.3f, 0f);
        private static iGradientColor s_MedPriceGradient  = new iGradientColor("MedPrice",  iColors.Orange,    0.3f, 0f);
        private static iGradientColor s_GoodPriceGradient = new iGradientColor("GoodPrice", iColors.Green_Dim, 0.3f, 0f);

        /// <summary>
        /// Non-null only while DisplayAirportInfo is running; the finally block clears it.
        /// </summary>
        public static AirportInfoDisplay Instance { get; private set; }

        # endregion Fields & Properties
        # region Construction

        /// <summary>
        /// Entry point for showing an airport. It returns the action the user chose, or Closed if
        /// the same airport is already showing or the page threw while building or showing.
        /// </summary>
        public static AirportInfoDisplayResult DisplayAirportInfo(Airport.Header airport, bool returnToFlightPlan, bool scrollToComms)
        {
            // Clears the map's context options before the page appears.
            UI.Instance.HideContextOptions();

            // Closes whatever modal form is open so this page does not sit on top of another modal
            // form.
            if (iForm.CurrentModalForm != null)
                iForm.CurrentModalForm.Close();

            var result = AirportInfoDisplayResult.Closed;
            try
            {
                // The casts turn both codes into strings, so == compares the code text rather than
                // object identity.
                if (Instance != null && (string)Instance._airport.AirportCode == (string)airport.AirportCode)
                {
                    // Request to display exactly the same airpot as is showing -> do nothing just leave it displayed as is.
                    return AirportInfoDisplayResult.Closed;
                }

                // The constructor stores the airport and flags first, then runs OnConstruct to
                // build the controls.
                Instance = new AirportInfoDisplay(CurrentState.AppForm, returnToFlightPlan, airport, scrollToComms);

                // Passes forced = true because the constructor already stored this airport, so the
                // changed test alone would be false. Without it, the fuel price and history steps
                // would be skipped.
                Instance.RefreshLayout(airport, true);

                // Blocks until the form closes.
                result = Instance.ShowAirportDialog();
            }
            catch (Exception ex)
            {
                // On error the exception is logged and the Closed value set above is returned.
                Log.Exceptions.Log("Error showing airport information page", ex);
            }
            finally
            {    
                // Clears Instance on every exit, including the early return and exceptions.
                Instance = null;
            }

            return result;
        }

        /// <summary>
        /// Static brushes shared by every instance for the two header labels and the section
        /// headers.
        /// </summary>
        private static iBrush _formHeaderBackgroundBrush_Code  = iBrush.Create(iColors.UI.InfoForms.FormHeaderBackground_Code);
        private static iBrush _formHeaderBackgroundBrush_Name  = iBrush.Create(iColors.UI.InfoForms.FormHeaderBackground_Name);

        // Generate brushes used to fill the runway detail header.
        private static iBrush _runwayHeaderBackgroundBrush      = iBrush.Create(new iColor(iColors.Green_Dark,     iColors.Green_Darker));
        private static iBrush _commentsHeaderBackgroundBrush    = iBrush.Create(new iColor(iColors.Blue_Midnight,  iColors.Blue_Darker));

        /// <summary>
        /// The fields must be set before OnConstruct, because it reads _airport (nearby METAR and
        /// waypoint insertion index) and _returnToFlightPlanOnClose.
        /// </summary>
        protected AirportInfoDisplay(IForm owner, bool returnToFlightPlanOnClose, Airport.Header airport, bool scrollToComms) : base(owner, false)
        {
            _returnToFlightPlanOnClose  = returnToFlightPlanOnClose;
            _scrollToCommsOnOpen        = scrollToComms;
            _airport                    = airport;
            OnConstruct();
        }

        protected override void Dispose(bool disposing)
        {
            OnDispose(disposing);
            base.Dispose(disposing);
        }

        private void OnDispose(bool disposing)
        {
        }

        /// <summary>
        /// Hides the search results view while the page is up; _OnClosed shows it again.
        /// </summary>
        protected override void _OnShown()
        {
            base._OnShown();
            if (SearchResultsView.Instance != null)
                SearchResultsView.Instance.Visible = false;

            // MainScrollPanel is filled by then, so the recorded Communications offset is valid.
            if (_scrollToCommsOnOpen)
                MainScrollPanel.ScrollY = _commsYScrollPosition;
        }

        protected override void _OnClosing()
        {
            base._OnClosing();
        }

        /// <summary>
        /// Resets the UI flag that suppresses context options after this page closes, then shows
        /// the search results view again if one exists.
        /// </summary>
        protected override void _OnClosed()
        {
            base._OnClosed();

            UI.DontShowContextOptionsOnCloseAirportInfo = false;

            if (SearchResultsView.Instance != null)
                SearchResultsView.Instance.Visible = true;
        }

        /// <summary>
        /// Lays out every control. It sizes the scroll panel, picture and buttons for three layouts
        /// (compact, landscape and portrait), creates the header labels, finds the nearby METAR and
        /// adds the six buttons, and only then calls base.OnConstruct.
        /// </summary>
        protected override void OnConstruct()
        {
            // Compact portrait has no button panel at the bottom, so the panel height and picture
            // width are handled differently below.
            bool isCompactPortrait = Constants.IsCompactLayout && Constants.IsPortraitMode;
            SetFullSizeFrame(0);

            bool isLandscape = Constants.IsLandscapeMode;
            // w is the scroll panel width: 750 plus the extra width in landscape, otherwise the
            // full form width.
            int  w           = isLandscape ? 750 + Constants.ExtraWidth : Width;

            // In landscape the buttons take the width left beside the panel minus 50; in portrait
            // they start at 150. Both values can be changed later in this method.
            _btnWidth  = isLandscape ? Constants.Width - w - 50 : 150;
            if (isLandscape)
                _btnHeight = 55;

            // Compact layouts override the sizes above: 110 wide, and 60 high in portrait.
            if (Constants.IsCompactLayout)
            {
                _btnWidth = 110;

                if (isCompactPortrait)
                {
                    _btnHeight = 60;
                }
                else
                {
                    // We have excessive width beyond the 640. Allow buttons and data area to get wider.
                    _excessNarrowCompactLandscapeWidth = Constants.Width - 640;
                    _isNarrowCompactLandscape = Constants.Width < 800;
                    if (_isNarrowCompactLandscape)
                    {
                        // Narrow compact landscape gives the extra width to the panel. At a width
                        // of 700: excess 60, w = 540, buttons 140x45.
                        w = 480 + _excessNarrowCompactLandscapeWidth;
                        _btnWidth  = 140;
                        _btnHeight =  45;
                    }
                    else
                    {
                        w = 580;
                    }
                }
            }

            // Header height scales with the button font. A factor of 1.0 gives 46 px; 1.25 gives
            // 57.5, which Math.Round turns into 58.
            int   clickableHeaderHgt   = (int)Math.Round(46 * iFonts.ButtonFontSizeFactor);
            iFont headerFont    = (isCompactPortrait) ? iFonts.Tahoma14Bold : iFonts.Tahoma16Bold;
            LblCode = AddControl<lorriRo.Controls.iLabel>(new lorriRo.Controls.iLabel("{Code}", new System.Drawing.Rectangle(0, 1, LabelWidth, clickableHeaderHgt), 5, headerFont, _formHeaderBackgroundBrush_Code, iColors.UI.InfoForms.FormHeaderText_Code));
            // Called here so that _metar is known before BuildPresentationData and
            // BuildAirportImage use it.
            _FindNearbyMetar();
            LblName = AddControl<lorriRo.Controls.iLabel>(new lorriRo.Controls.iLabel("{Name}", new System.Drawing.Rectangle(LabelWidth + 1, 1, w - LabelWidth, clickableHeaderHgt), 5, headerFont, _formHeaderBackgroundBrush_Name, iColors.UI.InfoForms.FormHeaderText_Name));

            // The panel runs from under the header to the bottom. Portrait removes 280 px for the
            // picture and buttons below it, and compact portrait gives 60 of that back.
            int panelHeight = (Height - LblCode.Height - 5);
            if (!isLandscape)
                panelHeight -= 280;
            if (isCompactPortrait)
                panelHeight += 60;      // Compact portrait - taller panel as there is no btn panel at bottom.

            bool canScrollHorizontally = true;
            // The panel can scroll both horizontally and vertically and starts 2 px under the
            // header.
            MainScrollPanel = new lorriRo.Controls.ScrollablePanel(this, 0, LblCode.Bottom + 2, w, panelHeight, canScrollHorizontally, true);
            MainScrollPanel.BackColor = iColors.Black;

            int x = 10;
            int y = MainScrollPanel.Bottom + 10;

            // The default button column is centred on the extra width beyond 768; a width of 1024
            // gives 430 + 128 = 558.
            int btnAreaX = 430 + (Constants.Width - 768) / 2;
            // Three rows per column when compact buttons sit two abreast, otherwise six.
            int btnsPerColumn = (Constants.IsCompactLayout && !_isNarrowCompactLandscape)          ? 3 : 6;  // (narrow portrait layout has 6 buttons per row.)
            // In landscape the button block is bottom-aligned. With a height of 600, 6 buttons of
            // 55: 600 - 6*65 + 5 = 215.
            int btnAreaY = (isLandscape) ? ((Height) - (btnsPerColumn * (_btnHeight + 10)) + 5) : y;
            var picFrame = new System.Drawing.Rectangle(x, y, 400, Height - y - 10);
            if (isCompactPortrait)
            {
                // Compact portrait: the picture leaves room for two button columns and gaps at the
                // right, and the buttons start 10 px after it.
                picFrame = new System.Drawing.Rectangle(x, y, Width - 2 * _btnWidth - 40, Height - y - 10);
                btnAreaX = picFrame.Right + 10;
            }
            else if (isLandscape)
            {
                // pic will either be full screen width, or full remaining height, or fit to remaining height/width...
                y = 5;
                // Landscape: the picture goes right of the panel, as a square whose side is the
                // smaller of the remaining width and the height above the buttons.
                btnAreaX       = MainScrollPanel.Right + 9 + 10;
                var rightWidth = Constants.Width - btnAreaX - 5;
                var bottomHgt  = btnAreaY - 15;

                int picDim = rightWidth;
                if (picDim > bottomHgt)
                    picDim  = bottomHgt;

                picFrame                   = new System.Drawing.Rectangle(btnAreaX, y, picDim, picDim);
                // Compact wide landscape needs two button widths plus a gap; other landscapes need
                // one.
                int spaceNeededForButtons  = (Constants.IsCompactLayout && !_isNarrowCompactLandscape) ? (10 + 2 * _btnWidth) : _btnWidth;

                int excessForOtherSpace   = picDim - spaceNeededForButtons;
                // Half of any width the picture has beyond what the buttons need is added to each
                // button. A 300 px picture with two 110 px buttons: excess 70, so 35 more, giving
                // 145. A negative excess narrows the buttons.
                int btnWIDER = excessForOtherSpace / 2;
                _btnWidth += btnWIDER;
            }
            else 
            {
                // Plain portrait: two button columns right of the picture share the remaining
                // width, and three rows share the height below the panel.
                btnAreaX = picFrame.Right + 15;
                _btnWidth  = (Constants.Width - picFrame.Right - 50) / 2;
                _btnHeight = (Constants.Height - MainScrollPanel.Bottom - 40) / 3;
            }

            // Force width to be even To help improve scaling results.
            picFrame.Width = picFrame.Width >> 1 << 1;
            // Created without an image. BuildAirportImage renders one only while Image is null.
            ContextPictureBox = AddControl<lorriRo.Controls.iPictureBox>(new lorriRo.Controls.iPictureBox(picFrame, null, null, null));
            ContextPictureBox.BorderPen = iPens.Black_Width2;
            ContextPictureBox.IsClickable = true;
            ContextPictureBox.MouseDown += ContextPictureBox_MouseDown;
            ContextPictureBox.MouseUp   += ContextPictureBox_MouseUp;
            ContextPictureBox.Click     += ContextPictureBox_Click;
            // Buttons start at the top of the computed button area.
            y = btnAreaY;

            // Position and index go by ref so each call can move them on for the next button;
            // _GetNextButtonLocation below defines the movement.
            int btnIndex = 0;
            BtnDirectTo = AddTallButton("Direct To\nHere",   ref btnAreaX, ref y, ref btnIndex, BtnDirectTo_Click);

            // A non-negative insertion index means the airport fits inside the current flight
            // plan, so the label says Insert; otherwise it says Add.
            int waypointId = CurrentState.FlightPlan.DetermineWaypointInsertionIndex(null, _airport.Location);
            if (waypointId >= 0)
                BtnAddWaypoint = AddTallButton("Insert As\nWaypoint", ref btnAreaX, ref y, ref btnIndex, BtnAddWaypoint_Click);
            else
                BtnAddWaypoint = AddTallButton("Add As\nWaypoint",    ref btnAreaX, ref y, ref btnIndex, BtnAddWaypoint_Click);

            if (_returnToFlightPlanOnClose)
                BtnAddWaypoint.Enabled = false;

            BtnExtendRunways = AddTallButton("Extend\nRunways", ref btnAreaX, ref y, ref btnIndex, BtnExtendRunways_Click);

            // The licence decides whether the chart button mentions plates or only the diagram.
            string platesLbl = lorriRo.Licensing.License.Instance.IncludesIFR ? "View Plates" : "View Diagram";
            BtnCharts        = AddTallButton(platesLbl,         ref btnAreaX, ref y, ref btnIndex, BtnCharts_Click);

            BtnNearbyAirports= AddTallButton("Search\nNearby",  ref btnAreaX, ref y, ref btnIndex, BtnNearbyAirports_Click);

            BtnClose         = AddTallButton("Close",           ref btnAreaX, ref y, ref btnIndex, BtnClose_Click);
            BtnClose.Highlighted = true;

            lorriRo.Controls.iControl.SetFontDependencies(BtnDirectTo, BtnAddWaypoint, BtnExtendRunways, BtnCharts, BtnNearbyAirports, BtnClose);

            // Called last, after all controls exist.
            base.OnConstruct();
        }

        /// <summary>
        /// Moves the button position for the next button. Single-column layouts only step down.
        /// Two-column layouts step right when btnIndex is odd, and step back left one column and
        /// down one row when it is even, so buttons fill rows in pairs. Compact layouts use a 10 px
        /// column gap and portrait uses 20.
        /// </summary>
        protected override void _GetNextButtonLocation(ref int x, ref int y, ref int btnIndex)
        {
            if (Constants.IsCompactLayout)
            {
                if (_isNarrowCompactLandscape)
                    y  += _btnHeight + 10;      // Screen isn't wide enought o fit 2 btns abreast. (single column landscape layout)
                else if (btnIndex % 2 == 0)     // Option to have 2 columns of buttons - narrow portrait layout
                {
                    x -= _btnWidth + 10;
                    y += _btnHeight + 10;
                }
                else
                    x += _btnWidth + 10;
            }
            else if (Constants.IsLandscapeMode)
            {
                y  += _btnHeight + 10;
            }
            else if (btnIndex % 2 == 0)
            {
                x -= _btnWidth + 20;
                y  += _btnHeight + 10;
            }
            else
                x += _btnWidth + 20;
        }

        protected override void BtnClose_Click(lorriRo.Controls.iControl button, System.Drawing.Point clickPoint)
        {
            base.BtnClose_Click(button, clickPoint);
            _ShowFlightPlanForm();
        }

        private void _ShowFlightPlanForm()
        {
        }

        /// <summary>
        /// Runs the flight-plan step only when the base class handled the back press.
        /// </summary>
        public override bool HandleBackButton()
        {
            if (base.HandleBackButton())
            {
                _ShowFlightPlanForm();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Converts the press to picture-local coordinates and tests the three static hit
        /// rectangles. A press on a link redraws its text in the pressed colours and repaints only
        /// the picture box; a press on the weather area draws a red frame around it.
        /// </summary>
        private void ContextPictureBox_MouseDown(lorriRo.Controls.iControl ctrl, System.Drawing.Point mouseLoc)
        {
            int clickY = mouseLoc.Y - ContextPictureBox.Top;
            int clickX = mouseLoc.X - ContextPictureBox.Left;

            _isMouseDownZoomView    = _zoomViewArea.Contains(clickX, clickY);
            _isMouseDownShowOnMap   = _showOnMapArea.Contains(clickX, clickY);
            _isMouseDownWx          = _wxArea.Contains(clickX, clickY);

            if (_isMouseDownShowOnMap || _isMouseDownZoomView)
            {
                DrawAirportImageText(ContextPictureBox.Image.GetCanvas(), ContextPictureBox, _airport, _isMouseDownZoomView, true, ref _zoomViewArea);
                DrawnPanel.QuickDraw(new lorriRo.Controls.iControl[]{ContextPictureBox});
            }

            if (_isMouseDownWx)
            {
                using (var g = Graphics.FromImage(ContextPictureBox.Image))
                {
                    g.DrawRectangle(iPens.Red_Dark_Width2, _wxArea);
                }
            }
        }

        /// <summary>
        /// Redraws the link text after release. The colours again follow picBox.IsMouseDown and the
        /// stored flags, so the pressed look can be removed.
        /// </summary>
        private void ContextPictureBox_MouseUp(lorriRo.Controls.iControl ctrl, System.Drawing.Point mouseLoc)
        {
            DrawAirportImageText(ContextPictureBox.Image.GetCanvas(), ContextPictureBox, _airport, _isMouseDownZoomView, true, ref _zoomViewArea);
            DrawnPanel.QuickDraw(new lorriRo.Controls.iControl[] {ContextPictureBox});
        }

        /// <summary>
        /// Acts on the link recorded at mouse-down. Zoom moves the map to the airport view and may
        /// open its diagram; show-on-map centres the map; weather opens the weather view. Anything
        /// else shows a one-time help box. Exceptions are logged and the form is left as it is.
        /// </summary>
        private void ContextPictureBox_Click(lorriRo.Controls.iControl ctrl, System.Drawing.Point mouseLoc)
        {
            UI.Instance.HideContextOptions();
            SearchResultsView.CloseInstance();
            // Turns off aircraft tracking before any of the map moves below.
            CurrentState.AviationMap.TrackingAirplane = false;

            try
            {
                if (_isMouseDownZoomView)
                {
                    CurrentState.AviationMap.ZoomToAirportView(_airport);

                    // Same diagram rule as DrawAirportImageText, so the action matches the link
                    // text shown ("Diagram >>" or otherwise).
                    bool showDiagram = _airport.MoreInfo.HasDiagram && Charts.Controller.ShouldAutoShowDiagram(_airport.AirportCode.StringValue);
                    if (showDiagram && Charts.FileSet.DefaultDiagramsToFullscreen && !CurrentState.Settings.DefaultToShowAptDiagrams)
                        showDiagram = false;

                    Log.Info("AirportInfo.ZoomToView: {0}, {1}, {2}", _airport.AirportCode, _airport.MoreInfo.HasRealviewImage, showDiagram);
                    if (showDiagram)
                    {
                        Charts.Controller.SetAirportDiagramVisibility(_airport.AirportCode.StringValue, true);
                        if (Charts.FileSet.DefaultDiagramsToFullscreen)
                            Charts.GeorefPlateLayer._ShowFullScreen_Diagrams(_airport.Location, mouseLoc, _airport.MoreInfo);
                        else
                            Charts.GeorefPlateLayer._ShowDiagram(_airport.Location, mouseLoc, _airport);
                    }

                    CloseForm(AirportInfoDisplayResult.ShowOnMap);
                }
                else if (_isMouseDownShowOnMap)
                {
                   Log.Info("AirportInfo.ShowOnMap: {0}", _airport.AirportCode);

                    // Centring is deferred to the next map render, at zoom 14, and runs after this
                    // form has closed.
                    AviationMap.Instance.OnNextMapRender += () =>
                        {
                            CurrentState.AviationMap.SetModifiedCenterLocationAndZoom(_airport.Location, 14);
                            CurrentState.AviationMap.SetMapChanged("ShowAirport");
                        };

                    CloseForm(AirportInfoDisplayResult.ShowOnMap);
                }
                else if (_isMouseDownWx)
                {
                    _ShowWeatherOnMap();
                }
                else if (!s_FirstWarning)
                {
                    s_FirstWarning = true;
                    // Quotes the current zoom link text without its arrow, e.g. "RealView >>"
                    // becomes "RealView", and mentions the METAR icon only when one was found.
                    iMessageBox.ShowModal(this, "Tap the \"" + _zoomViewText.Replace(" >>", "") + "\" top link for a Zoomed airport view, or tap the \"Show on Map\" bottom link for a normal airport map view"
                                                + ((_metar != null) ? ", or tap the Metar icon to view Weather on the map." : "."), "Tap Links on Runway Diagram", iMessageBox.Buttons.OK);
                }
            }
            catch (Exception exc)
            {
                Log.ErrorLimited("AirportInfoDisplay.AirportImageMouseDown() - exception: {0}", exc);
            }
        }

        /// <summary>
        /// Runs the modal loop and returns the stored result. A ViewChart result switches the map
        /// to the chosen chart only after the dialog is gone.
        /// </summary>
        public AirportInfoDisplayResult ShowAirportDialog()
        {
            LastAirportDataFormResult   = AirportInfoDisplayResult._None;

            ShowDialog();

            if (LastAirportDataFormResult == AirportInfoDisplayResult.ViewChart)
                Charts.Controller.SetMapModeToChart(LastSelectedChart);

            return LastAirportDataFormResult;
        }

        # endregion Construction
        # region Button Handlers

        /// <summary>
        /// Sends "AA:" plus the airport code to ExecuteDirectTo. Only on success does it close with
        /// DirectTo and fit the map to a box spanning the aircraft and the airport, with a 2.5
        /// margin factor.
        /// </summary>
        protected void BtnDirectTo_Click(lorriRo.Controls.iControl control, System.Drawing.Point clickPoint)
        {
            UI.Instance.HideContextOptions();
            try
            {
                if (FlightPlan.ExecuteDirectTo("AA:" + (string) _airport.AirportCode))
                {
                    CloseForm(AirportInfoDisplayResult.DirectTo);
                    _ShowFlightPlanForm();

                    var r = GeoRectangle.FromPoints(CurrentState.Aircraft.Location, _airport.Location);
                    AviationMap.Instance.FitAreaToScreen(r, 2.5, true);
                }
            }
            catch (Exception exc)
            {
                Log.ErrorLimited("AirportInfoDisplay.picDirectTo_MouseDown() - exception: {0}", exc);
            }
        }

        protected void BtnAddWaypoint_Click(lorriRo.Controls.iControl control, System.Drawing.Point clickPoint)
        {
            UI.Instance.HideContextOptions();

            AddAirportAsWaypoint(_airport);
            CloseForm(AirportInfoDisplayResult.AddWaypoint);
        }

        /// <summary>
        /// Static, so other forms can add an airport too. A null header is ignored. Otherwise a
        /// landing instruction is added to the current flight plan and AutoDetectTarget(true) runs
        /// on it; any exception is logged.
        /// </summary>
        public static void AddAirportAsWaypoint(Airport.Header airport)
        {
            if (airport.IsNull) return;

            try
            {
                CurrentState.FlightPlan.ProcessAddAirportLandingInstruction((string) airport.AirportCode, false, false);
                CurrentState.FlightPlan.AutoDetectTarget(true);
            }
            catch (Exception ex)
            {
                Log.ErrorLimited("AddAirportAsWaypoint() - exception: {0}, {1}", airport, ex);
            }
        }

        /// <summary>
        /// Shows a valid airport on the map, closes with ShowOnMap, then starts runway-extension
        /// selection at the tap point. The selection steps run even if the map step threw, because
        /// they sit after the catch.
        /// </summary>
        protected void BtnExtendRunways_Click(lorriRo.Controls.iControl control, System.Drawing.Point mouseLoc)
        {
            try
            {
                if (_airport.IsValid)
                    AviationMap.Instance.ShowOnMap(_airport.Location, false);

                CloseForm(AirportInfoDisplayResult.ShowOnMap);
            }
            catch (Exception exc)
            {
                Log.ErrorLimited("AirportInfoDisplay.picMap_MouseDown() - exception: {0}", exc);
            }

            UI.Instance.HideContextOptions();
            SearchResultsView.CloseInstance();
            FlightPlan.ExtendRunway_SelectRunway(mouseLoc, this._airport);
        }

        /// <summary>
        /// Opens the plate or diagram menu for this airport at the click point, with this form
        /// still open.
        /// </summary>
        protected void BtnCharts_Click(lorriRo.Controls.iControl control, System.Drawing.Point clickPoint)
        {
            UI.Instance.HideContextOptions();
            SearchResultsView.CloseInstance();
            Charts.Menu.SelectPlatesForAirport_View(_airport.Location, clickPoint, _airport);
        }

        /// <summary>
        /// Closes through Close(), so LastAirportDataFormResult stays _None. It then sets the
        /// search filter to airports and shows results around this airport.
        /// </summary>
        protected void BtnNearbyAirports_Click(lorriRo.Controls.iControl control, System.Drawing.Point clickPoint)
        {
            _doNotShowContextOptions = true;
            Close();
            NavDB.Find.Filter.ResultsType = NavDB.Find.ResultsType.FilteredAirports;
            NavDB.Find.ShowNearbySearchResults(_airport.Location, false, null);
        }

        /// <summary>
        /// After a selection in the nearby-airports menu, closes the form that owns the menu unless
        /// that owner is the main application form.
        /// </summary>
        private static void _NearbyAirportsMenu_SelectionMade(PopupMenu menu, object selectedItem)
        {
            UI.Instance.HideContextOptions();
            if (menu._form.Owner != null && menu._form.Owner != CurrentState.AppForm)
                menu._form.Owner.Close();
        }

        # endregion Button Handlers

        # region Build Presentation

        /// <summary>
        /// Fills the picture and the scroll panel in display order: header text, general rows, fuel
        /// price, NOTAMs, runway summary, sun times, weather, communications, per-runway sections,
        /// FBOs, then remarks that are not tied to a runway.
        /// </summary>
        protected override void BuildPresentationData()
        {
            // Renders the picture first, which also sets the weather and zoom hit rectangles.
            BuildAirportImage(ContextPictureBox, MapSingleton, _airport, _metar, true, ref _wxArea, ref _zoomViewArea);

            string code = _airport.MoreInfo.ICAO_Code;
            string nm   = (string)_airport.AirportName;
            // When the ICAO code does not contain the local code, the header shows the local code
            // and the name gets the ICAO code in brackets. When it does contain it, the header
            // shows the ICAO code alone.
            if (!code.Contains(_airport.AirportCode.StringValue))
            {
                nm += " (" + code + ")";
                code = _airport.AirportCode.StringValue;
            }
            LblCode.Text = code;
            LblName.Text = nm;

            using (var surface = MainScrollPanel.GetSurface())
            {
                Airport.Details airport = _airport.MoreInfo;

                if (airport.AirportType != Airport.Type.AIRPORT)
                    AddDataRow("Airport Type", _airport.MoreInfo.AirportTypeText().ToUpper());

                // An elevation of 0 is shown as Unknown.
                AddDataRow("Elevation", airport.Elevation == 0 ? "Unknown" : airport.Elevation.ToString() + " ft MSL");
                AddDataRow("Lat/Lon", _airport.Location.ToDmsString() + "  /  " + _airport.Location.ToDecimalString("#0.000000"), true);

                string ownership;
                // Public airports are labelled by military or private ownership; non-public ones
                // only show whether they are military owned.
                if (airport.IsPublic)
                {
                    if (airport.Ownership == Airport.OwnershipType.MilitaryOwned)
                        ownership = "Open to the public (Military owned)";
                    else if (airport.Ownership == Airport.OwnershipType.PrivatelyOwned)
                        ownership = "Open to the public (privately owned)";
                    else
                        ownership = "Open to the public";
                }
                else
                {
                    if (airport.Ownership == Airport.OwnershipType.MilitaryOwned)
                        ownership = "Private (Military owned)";
                    else
                        ownership = "Private";
                }

                AddDataRow("Ownership", ownership);
                AddDataRow("City/ST",    _airport.MoreInfo.NiceAddress);
                AddDataRow("Attended",   _airport.MoreInfo.AttendanceScheduleText());

                string tpaTxt = "";
                if (airport.PatternAltitude > 0)
                {
                    // Pattern altitude is stored above ground, so MSL adds the elevation: 1200 +
                    // 1000 gives "2200 MSL  (1000 AGL)".
                    int tpa = airport.Elevation + airport.PatternAltitude;
                    tpaTxt = tpa.ToString() + " MSL  (" + airport.PatternAltitude.ToString() + " AGL)";
                }
                // Every remark beginning "TPA " is added on its own line; with no altitude and no
                // such remark the row says Not specified.
                foreach (var remarkInfo in _airport.MoreInfo.Remarks)
                {
                    if (remarkInfo.RemarkText.StartsWith("TPA "))
                    {
                        if (tpaTxt.Length > 0) tpaTxt += "\n";
                        tpaTxt += "Rmk: " + remarkInfo.RemarkText;
                    }
                }

                if (tpaTxt.Length == 0)
                    tpaTxt = "Not specified";

                AddDataRow("Pattern Alt",   tpaTxt);
                AddDataRow("Fuel Options",  _airport.MoreInfo.GetAvailableFuelText());

                // Adds a blank row, then lays a button inside its right label: inset 5 px left and
                // 3 px top, 6 px shorter, 120 px wide. Its label follows the current aircraft
                // profile's fuel type.
                if (_bestFuelPrice.Price > 0)
                {
                    string fuelType = (AircraftProfile.Current.FuelType == AircraftProfile.FuelTypeOption.JetA) ? "JetA Price" : "100LL Price";
                    AddDataRow(fuelType, "", 10);
                    var rect   = new System.Drawing.Rectangle(_lastRightLabelCreated.Location.X, _lastRightLabelCreated.Location.Y, _lastRightLabelCreated.Width, _lastRightLabelCreated.Height);
                    rect.X     += 5;
                    rect.Y     += 3;
                    rect.Height-= 6;
                    rect.Width  = 120;
                    iGradientColor grad = (_bestFuelPrice.Ranking <= 1) ? s_GoodPriceGradient : ((_bestFuelPrice.Ranking == 2) ? s_MedPriceGradient : s_BadPriceGradient);
                    BtnPrice = MainScrollPanel.AddControl<lorriRo.Controls.iButton>(new lorriRo.Controls.iButton("$" + FBO.FuelPrice.FormatPrice(_bestFuelPrice.Price), rect));
                    BtnPrice.BaseFont = iFonts.Tahoma14Bold;
                    BtnPrice.ForeColor= iColors.White;
                    BtnPrice.TextColor= iColors.White;
                    BtnPrice.TextOutlineColor = iColors.Black;
                    BtnPrice.BGGradient = grad;
                    BtnPrice.Enabled  = true;
                    // moreInfo_Click needs an FBO in Tag. AppendFBOs sets it only when an FBO
                    // price matches, so otherwise a click does nothing.
                    BtnPrice.Click   += moreInfo_Click;

                    rect.X = rect.Right + 10;

                    rect.Width= 160;
                    // Placed 10 px right of the price button; AppendFBOs fills its text with the
                    // price age.
                    LblPriceAge = MainScrollPanel.AddControl<lorriRo.Controls.iLabel>(new lorriRo.Controls.iLabel("", rect, 0, iFonts.Tahoma14Bold));
                }

                AddNotams();

                // Runway summary lists each runway on its own line, or a fixed message when there
                // are none.
                AddDataRow("Rwy Summary",   airport.Runways.Count == 0 ? "Runway information unavailable" : RunwayDescriptorsString());

                (var sunrise, var sunset) = SunTimeCalc.CalculateSunriseSunset(_airport.Location, _airport.MoreInfo.Elevation, Time.Now);
                // 12-hour times with AM/PM, computed for the airport's position and elevation at
                // the current time.
                AddDataRow("SunRise/Set",   sunrise.ToString("hh:mm tt") + " / " + sunset.ToString("hh:mm tt"));

                string lightSched = airport.LightingSchedule;
                if (string.IsNullOrEmpty(lightSched))
                    lightSched = "Not specified";
                AddDataRow("Lighting Schedule", lightSched);

                AppendWx();

                if (_airport.MoreInfo.Communications.Count() > 0 || _airport.MoreInfo.CommunicationRemarks.Count() > 0)
                {
                    // The header's Top is kept so _OnShown can scroll straight to this section.
                    var altCommsHeader = AddScrollCtrl( new lorriRo.Controls.iLabel("Communications", new System.Drawing.Rectangle(0, lorriRo.Controls.iControl.BottomOfLastControlConstructed + 1, MainScrollPanel.Width, StandardRowHeight), 0, _baseHeaderFont, BaseInfoForm.HeaderBackgroundBrush, BaseInfoForm.HeaderTextColor));
                    _commsYScrollPosition = altCommsHeader.Top;

                    foreach (Airport.CommInfo airportComFreq in _airport.MoreInfo.Communications)
                    {
                        // Military frequencies are included when the setting allows. Entries with
                        // no frequency text are skipped together with their phone numbers.
                        var commFreqText = airportComFreq.TextFrequencies(CurrentState.Settings.IncludeMilitaryFreqs, false, false, " | ", out var phoneNumbers);
                        if (commFreqText.Length > 0)
                        {
                            AddDataRow(airportComFreq.Name, commFreqText);
                            foreach (var number in phoneNumbers)
                            {
                                // Each number gets its own blank row with a highlighted 250 px
                                // call button. The Tag holds this form for use as a message-box
                                // owner.
                                AddDataRow("", "Call: " + number, 10);
                                var rect  = new System.Drawing.Rectangle(_lastRightLabelCreated.Location.X, _lastRightLabelCreated.Location.Y, _lastRightLabelCreated.Width, _lastRightLabelCreated.Height);
                                rect.X     += 5;
                                rect.Y     += 3;
                                rect.Height-= 6;

                                rect.Width  = 250; 
                                var butt = MainScrollPanel.AddControl<lorriRo.Controls.iButton>(new lorriRo.Controls.iButton("Call: " + number, rect));
                                butt.Click += DialPhoneButton_Clicked;
                                butt.Tag = this;
                                butt.Highlighted = true;
                            }
                        }
                    }
                    foreach (var remark in _airport.MoreInfo.CommunicationRemarks)
                        AddDataRow("Other Rmk", remark);
                }

                foreach (var runway in airport.Runways)
                    AppendRunwayData(runway);

                AppendFBOs();

                AppendDestinations();

                // Remarks with no runway ID go here; remarks tied to a runway appear in that
                // runway's section.
                List<Airport.AirportRemarkInfo> remarks = new List<Airport.AirportRemarkInfo>();
                foreach (var remark in _airport.MoreInfo.Remarks)
                {
                    if (string.IsNullOrEmpty(remark.RunwayID))
                        remarks.Add(remark);
                }
                if (remarks.Count > 0)
                {
                    AddScrollCtrl( new lorriRo.Controls.iLabel("Additional Airport Remarks", new System.Drawing.Rectangle(0, lorriRo.Controls.iControl.BottomOfLastControlConstructed + 1, MainScrollPanel.Width, StandardRowHeight), 0, _baseHeaderFont, _commentsHeaderBackgroundBrush, BaseInfoForm.HeaderTextColor));
                    foreach (var remark in remarks)
                    {
                        AddDataRow(remark.RemarkName, remark.RemarkText);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the NOTAM row. With at least one NOTAM it shows a button labelled with the count;
        /// otherwise a note spans the row. The button is a third of the right label less 25 px: a
        /// 400 px label gives (400 - 25) / 3 = 125.
        /// </summary>
        private void AddNotams()
        {
            var notams = getConsolidatedNotams();
            AddDataRow("NOTAMs", "", 10);
            int btnWidth= (_lastRightLabelCreated.Width - 25) / 3;
            var rect    = new System.Drawing.Rectangle(_lastRightLabelCreated.Location.X + 5, _lastRightLabelCreated.Location.Y + 5, btnWidth, _lastRightLabelCreated.Height - 10);

            if (notams != null && notams.Notams.Count > 0)
            {
                var notamBtnTxt = "NOTAMs (" + notams.Notams.Count + ")";
                var btnNotams  = MainScrollPanel.AddControl<lorriRo.Controls.iButton>(new lorriRo.Controls.iButton(notamBtnTxt, rect));
                btnNotams.Highlighted = true;
                btnNotams.Tag       = notams;
                // The Name carries the "NOTAMs (n)" text on to the NOTAM dialog.
                btnNotams.Name      = notamBtnTxt;
                btnNotams.Click    += _OnNotamBtnClick;
            }
            else
            {
                rect.Width = _lastRightLabelCreated.Width - 20;
                MainScrollPanel.AddControl<lorriRo.Controls.iLabel>(new lorriRo.Controls.iLabel("No NOTAMs found, check 1-800-WX-BRIEF", rect));
            }
        }

        /// <summary>
        /// Merges stored NOTAMs with ADS-B ones. It starts from an empty list, replaced by the
        /// stored file's entry for the ICAO code when the file is loaded. ADS-B NOTAMs are looked
        /// up by the local code, then by the ICAO code.
        /// </summary>
        private lorriRo.Adsb.AirportNOTAM.AptNotamList getConsolidatedNotams()
        {
            lorriRo.Adsb.AirportNOTAM.AptNotamList notams = new lorriRo.Adsb.AirportNOTAM.AptNotamList();
            if (lorriRo.Adsb.AirportNotamDB.DataFile != null)
            {
                notams = lorriRo.Adsb.AirportNotamDB.DataFile.GetItem(_airport.MoreInfo.ICAO_Code);
            }
            List<lorriRo.Adsb.NOTAM.REF> adsbNotams;
            lorriRo.Adsb.NOTAM.String4 code = new lorriRo.Adsb.NOTAM.String4(_airport.AirportCode.StringValue);
            lorriRo.Adsb.NOTAM.AdsbParser.AirportNotams.TryGetValue(code.CodedValue, out adsbNotams);
            if (adsbNotams == null)
            {
                code = new lorriRo.Adsb.NOTAM.String4(_airport.MoreInfo._ICAO_Code);
                lorriRo.Adsb.NOTAM.AdsbParser.AirportNotams.TryGetValue(code.CodedValue, out adsbNotams);
            }

            if (adsbNotams != null)
            {
                foreach (var adsbNotam in adsbNotams)
                {
                    bool found = false;
                    foreach (var notam in notams.Notams)
                    {
                        // An ADS-B NOTAM matches a stored one when its text contains a dot, the ID
                        // and a space (ID 17 matches ".17 "). The match's text replaces the stored
                        // text, and the first match ends the search.
                        if (adsbNotam.Notam.Text.StringValue.Contains("." + notam.NotamID + " "))
                        {
                            found = true;
                            notam.NotamText = adsbNotam.Notam.Text.StringValue;
                            break;
                        }
                    }
                    if (!found)
                    {
                        // Unmatched ADS-B NOTAMs are appended with their reference ID as the ID
                        // and the current time as the creation date.
                        var newNotam = new lorriRo.Adsb.AirportNOTAM.AptNotam();
                        newNotam.NotamID = adsbNotam.Notam.ReferenceID.ToString();
                        newNotam.CreatedDate = DateTime.Now;
                        newNotam.airportCode = _airport.MoreInfo.ICAO_Code;
                        newNotam.NotamText = adsbNotam.Notam.Text.StringValue;
                        notams.Notams.Add(newNotam);
                    }
                }
            }
            return notams;
        }

        /// <summary>
        /// Expects a CenterFreqInfo in Tag. It closes the page, opens context options at the
        /// frequency's location and fits the map to cover both that location and the airport, with
        /// a factor of 4.
        /// </summary>
        private void CtrLabel_Click(lorriRo.Controls.iControl label, System.Drawing.Point mouseLoc)
        {
            var freq = label.Tag as NavDB.CenterFreqInfo;
            Close();
            UI.Instance.ShowContextOptions(freq.Location, freq.Location, false);

            var rect = new GeoRectangle(freq.Location, freq.Location);
            rect.ExtendIfNeeded(_airport.Location);

            AviationMap.Instance.FitAreaToScreen(rect, 4d, false);
        }

        /// <summary>
        /// Rebuilds the merged list at click time rather than using the button's Tag, and does
        /// nothing if it comes back null or empty.
        /// </summary>
        private void _OnNotamBtnClick(lorriRo.Controls.iControl ctrl, System.Drawing.Point mouseLoc)
        {
            var notams = getConsolidatedNotams();
            if (notams == null || notams.Notams.Count == 0)
                return;

            var notamDialog = new ViewNotamsForm(this, ctrl.Name, notams, this._airport);
            notamDialog.ShowDialog();
        }

        /// <summary>
        /// Takes the first METAR stub within 3 NM, loads the full report, copies the stub's
        /// location onto it, and parses the text and then the details. With no stub, _metar stays
        /// null.
        /// </summary>
        private void _FindNearbyMetar()
        {
            List<Weather.Metar.Stub> metarStubs = CurrentState.WeatherController.MetarsGeoSearch(_airport.Location, Distance.FromNauticalMiles(3));
            if (metarStubs.Count > 0)
            {
                var stub = metarStubs[0];
                _metar = Weather.Metar.DeserializeItem(stub);
                _metar.Location = stub.Location;
                _metar.Parse(_metar.Text);
                _metar.ParseDetails();
            }
        }

        /// <summary>
        /// Adds the weather section. The header colour comes from the METAR's flight rules. With a
        /// METAR, the row is made at least 127 px high to hold a banner and a wind barb; the More
        /// Info button always sits at the row's bottom right.
        /// </summary>
        private void AppendWx()
        {
            string text = "No Metars on This Field.\nTouch 'More Info' to search nearby.\n ";
            string code = "None";
            iBrush fg = Weather.ReportColorBrushes[0];
            if (_metar != null)
            {
                code = (string)_metar.AirportID;
                text = _metar.ToString(false);
                // Brush 0 is reserved for no METAR, so flight rules are shifted by one: FR value 2
                // uses brush 3.
                fg = Weather.ReportColorBrushes[1 + (byte)_metar.FR];
            }

            var wxHeader = new lorriRo.Controls.iLabel("WEATHER  (" + code + ")", new System.Drawing.Rectangle(0, lorriRo.Controls.iControl.BottomOfLastControlConstructed + 1, MainScrollPanel.Width, StandardRowHeight), 0, _baseHeaderFont, fg, BaseInfoForm.HeaderTextColor);
            wxHeader.TextOutlineColor = iColors.Gray_Darker;
            AddScrollCtrl(wxHeader);

            var wxData = AddDataRow("METAR", text);
            int minBtnHgt = lorriRo.Controls.iButton.StandardHeight + 10;
            if (_metar != null)
            {
                // Both the returned row and the last right label are raised to 127 px and
                // top-aligned so the text leaves room for the pictures below it.
                if (wxData.Height < 127)
                    wxData.Height = 127;

                if (_lastRightLabelCreated.Height < 127)
                {
                    _lastRightLabelCreated.Height = 127;
                    _lastRightLabelCreated.IsTextVerticallyCentered = false;
                }

                wxData.IsTextVerticallyCentered = false;

                AlphaBitmap wxBanner    = WeatherInfoDisplay.BannerImages[(byte)_metar.FR];
                int         imgWidth    = wxBanner.Width;
                // The banner is centred within the row width and sits 28 px under the row top; the
                // wind barb goes 2 px under the banner, 4 px further left.
                int         imgX        = (wxData.Width - imgWidth) / 2;
                int         imgY        = wxData.Top + 28;
                var         statusPic   = new lorriRo.Controls.iPictureBox(new System.Drawing.Rectangle(imgX, imgY, imgWidth, wxBanner.Height), null, null, null);

                statusPic.AlphaBitmap = wxBanner;

                MainScrollPanel.AddControl<lorriRo.Controls.iPictureBox>(statusPic);

                int windLeft    = imgX - 4;
                imgY            = statusPic.Bottom + 2;
                var windDisplay = new lorriRo.Controls.WindBarbDisplay(new System.Drawing.Rectangle(windLeft, imgY, 80, 55), iBrushes.Gray_Light, 9, 18);
                windDisplay.Metar = _metar;
                windDisplay.Click+= _ShowWeatherOnMap;
                MainScrollPanel.AddControl<lorriRo.Controls.WindBarbDisplay>(windDisplay);
            }
            else if (wxData.Height < minBtnHgt + 4)
                wxData.Height  = minBtnHgt + 4;

            // 105 px in from the header's right edge and 5 px above the row bottom.
            var btnWx   = MainScrollPanel.AddControl<lorriRo.Controls.iButton>(new lorriRo.Controls.iButton("More\nInfo", new System.Drawing.Rectangle(wxHeader.Right - 105, wxData.Bottom - 5 - minBtnHgt, 72, minBtnHgt)));
            btnWx.Click += _ShowWeatherInfo;
        }


        private void _ShowWeatherOnMap(lorriRo.Controls.iControl ctrl, System.Drawing.Point mouseLoc)
        {
            _ShowWeatherOnMap();
        }

        /// <summary>
        /// Closes any active flight plan form and this page (leaving the result at _None), moves
        /// the map to the airport, then opens its context options labelled "weather".
        /// </summary>
        private void _ShowWeatherOnMap()
        {
            Log.Info("AirportInfo.ShowWx: {0}", _airport.AirportCode);
            if (FlightPlanForm.ActiveInstance != null)
                FlightPlanForm.ActiveInstance.Close();
            Close();

            // pan to the map to zoom in on the airport
            AviationMap.Instance.ShowOnMap(_airport.Location, 16, 15, 18, false, false);

            var label = "weather";
            UI.Instance.ShowContextOptions(_airport.Location, label, false);
        }

        /// <summary>
        /// Closes the page and defers the weather view to the next tick, after the close has been
        /// handled.
        /// </summary>
        private void _ShowWeatherInfo(lorriRo.Controls.iControl ctrl, System.Drawing.Point clickPoint)
        {
            Close();
            Platform.Instance.ExecuteOnNextTick(() => UI.Instance.ShowWeatherInfo(null, lorriRo.Application.MainModule.Instance.AdsbDevice, _airport.Location));                  
        }

        /// <summary>
        /// Adds a section for each FBO, starting at the first text match for the airport code and
        /// following NextFBO. It returns early when there is no FBO data or no match. Each section
        /// has a frequency, a call button, an FBO Info button, a fuel price row, an optional star
        /// rating and pilot services.
        /// </summary>
        private void AppendFBOs()
        {
            if (FBO.FboData == null)
                return;
            List<FBO.Header> fboHeaders = FBO.FboData.FindTextMatches((string)_airport.AirportCode, true);
            if (fboHeaders.Count == 0)
                return;

            for (FBO.Info fbo = FBO.FboData.DeserializeItem( fboHeaders[0]); fbo != null; fbo = fbo.NextFBO)
            {
                var fboHeader = new lorriRo.Controls.iLabel("FBO: " + fbo.FBOCompanyName, new System.Drawing.Rectangle(0, lorriRo.Controls.iControl.BottomOfLastControlConstructed + 1, MainScrollPanel.Width, StandardRowHeight), 0, _baseHeaderFont, HeaderBackgroundBrush, HeaderTextColor);
                AddScrollCtrl(fboHeader);

                lorriRo.Controls.iLabel arincUni;
                // Unicom is shown when present, and also when Arinc is empty; Arinc is shown only
                // when Unicom is empty and Arinc is not.
                if (!string.IsNullOrEmpty(fbo.Unicom) || string.IsNullOrEmpty(fbo.Arinc))
                    arincUni = AddDataRow("Unicom Freq", fbo.Unicom);
                else
                    arincUni = AddDataRow("Arinc", fbo.Arinc);

                var dataRow = AddDataRow("Phone#", "", 10);
                var rect  = new System.Drawing.Rectangle(_lastRightLabelCreated.Location.X, _lastRightLabelCreated.Location.Y, _lastRightLabelCreated.Width, _lastRightLabelCreated.Height);
                rect.X     += 5;
                rect.Y     += 3;
                rect.Height-= 6;
                // The call button is 115 px narrower than the row, leaving room for the FBO Info
                // button.
                rect.Width -= 115;
                var butt = MainScrollPanel.AddControl<lorriRo.Controls.iButton>(new lorriRo.Controls.iButton("Call: " + fbo.FBOPhoneNumber, rect));
                butt.Click += DialPhoneButton_Clicked;
                butt.Tag = this;
                butt.Highlighted = true;

                // The FBO Info button spans from the frequency row's top to the phone row's
                // bottom.
                int btnHgt = dataRow.Bottom - arincUni.Top - 3;
                var btnMoreInfo   = MainScrollPanel.AddControl<lorriRo.Controls.iButton>(new lorriRo.Controls.iButton("FBO Info", new System.Drawing.Rectangle(fboHeader.Right - 105, arincUni.Top + 1, 72, btnHgt)));
                btnMoreInfo.Tag   = fbo;
                btnMoreInfo.Click+= moreInfo_Click;

                string phyFuelType = FBO.MapData.Instance.FuelType;    // 100LL or JetA...
                ushort s1, f1;
                // Jet A uses the PRIST prices when both plain Jet A prices are 0.
                if (FBO.MapData.Instance.FuelTypeOption == AircraftProfile.FuelTypeOption.JetA)
                {
                    s1 = fbo.Prices.SelfJETA;
                    f1 = fbo.Prices.FullJETA;
                    if (s1 == 0 && f1 == 0)
                    {
                        s1 = fbo.Prices.SelfJETAPRIST;
                        f1 = fbo.Prices.FullJETAPRIST;
                    }
                }
                else
                {
                    s1 = fbo.Prices.Self100LL;
                    f1 = fbo.Prices.Full100LL;
                }

                string priceString = "";
                // A price of 0 means that kind of service is not offered. Compact portrait puts
                // self and full service on separate lines.
                if (s1 == 0)
                {
                    if (f1 == 0)
                        priceString = "Fuel not available";
                    else
                        priceString = "Full: $" + FBO.FuelPrice.FormatPrice(f1);
                }
                else
                {
                    if (f1 == 0)
                        priceString = "Self: $" + FBO.FuelPrice.FormatPrice(s1);
                    else
                    {
                        string sepr1 = (Constants.IsCompactLayout && Constants.IsPortraitMode) ? "\n" : ",  ";
                        priceString = "Self: $" + FBO.FuelPrice.FormatPrice(s1) + sepr1 + "Full: $" + FBO.FuelPrice.FormatPrice(f1);
                    }
                }

                if (BtnPrice != null)
                {
                    // Any FBO whose self or full price equals the best price becomes the price
                    // button's target, and sets the age text. Later matches overwrite earlier
                    // ones, so the last match wins.
                    if (f1 == _bestFuelPrice.Price || s1 == _bestFuelPrice.Price)
                    {
                        BtnPrice.Tag = fbo;
                        // A 1-day age uses "day"; any other count uses "days".
                        if (fbo.Prices.DaysOld == 1)
                            LblPriceAge.Text = "(" + fbo.Prices.DaysOld + " day old)";
                        else
                            LblPriceAge.Text = "(" + fbo.Prices.DaysOld + " days old)";
                    }
                }
                AddDataRow(phyFuelType, priceString);

                if (fbo.FBORating50 > 0)
                {
                    // Star icons are loaded the first time a rating is shown.
                    if (FBO.StarIconFilled == null)
                        FBO.LoadIcons();

                    var ratingRow = AddDataRow("Rating", "");

                    // Here x holds the vertical offset that centres the stars in the row, and y
                    // holds the running left edge.
                    int x = ratingRow.Top + (ratingRow.Height - FBO.StarIconFilled.Height)/2;
                    int y = ratingRow.Right + 7;
                    
                    int w = FBO.StarIconFilled.Width;
                    int h = FBO.StarIconFilled.Height;
                    int rating10 = fbo.Rating10;
                    // Five stars at odd steps of a 0–10 rating. A rating of 7 gives three full
                    // stars, a half star at 7 and a blank at 9. A rating of 6 gives three full
                    // stars and two blanks.
                    for (int starNum=1; starNum <= 9; starNum += 2)
                    {
                        var star = new lorriRo.Controls.iPictureBox(new System.Drawing.Rectangle(y, x, w, h), null, null, null);
                        star.AlphaBitmap = FBO.StarIconFilled;
                        if (starNum == rating10)
                            star.AlphaBitmap = FBO.StarIconHalf;
                        else if (rating10 < starNum)
                            star.AlphaBitmap = FBO.StarIconBlank;
                        MainScrollPanel.AddControl<lorriRo.Controls.iPictureBox>(star);
                        y += FBO.StarIconFilled.Width + 1;
                    }
                }

                AddDataRow("Pilot Svcs", fbo.HasPilotServices() ? "Yes" : "No");
            }
        }

        private void AppendDestinations()
        {
        }

        /// <summary>
        /// Takes the number from the button text after removing "Call: ", so "Call: 555-0100" dials
        /// "555-0100".
        /// </summary>
        public static void DialPhoneButton_Clicked(lorriRo.Controls.iControl btn, System.Drawing.Point mouseLoc)
        {
            lorriRo.Application.PhoneDialer.DialPhone(btn.Text.Replace("Call: ", ""));
        }

        /// <summary>
        /// Uses the button's Tag, which is this form on the call buttons, as the owner of the
        /// message box.
        /// </summary>
        public static void MessageUserNoPhoneDialing(lorriRo.Controls.iControl btn)
        {
            iMessageBox.ShowModal(btn.Tag as IForm, "Phone dialing is only supported on smart phone devices.  This device does not support phone dialing.", "Phone Dialing Not Supported", iMessageBox.Buttons.OK);
        }

        /// <summary>
        /// Opens the FBO detail dialog for an FBO stored in Tag; a button with no FBO does nothing.
        /// </summary>
        private void moreInfo_Click(lorriRo.Controls.iControl btn, System.Drawing.Point mouseLoc)
        {
            FBO.Info fbo = btn.Tag as FBO.Info;
            if (fbo != null)
            {
	            var ViewFBOForm = new ViewFBOForm(this, fbo, _airport);
                ViewFBOForm.ShowDialog();
            }
        }

        /// <summary>
        /// Normal and pressed colours for the picture's link text.
        /// </summary>
        private static iColor _airportDiagramFontColor          = iColors.UI.TextLink;
        private static iColor _airportDiagramFontColor_Down     = new iColor(iColors.Blue, iColors.Blue_Dark);
        private static iColor _airportDiagramFontColorOutine    = new iColor(iColors.Gray_Lighter, iColors.Gray_Dark);
        private static iColor _airportDiagramFontColorOutine_Down= new iColor(System.Drawing.Color.Black, iColors.Gray);

        /// <summary>
        /// Static builders shared by all runway sections; AppendRunwayData clears them before and
        /// after each use.
        /// </summary>
        private static StringBuilder _remarkSB  = new StringBuilder();
        private static StringBuilder _remarkSB2 = new StringBuilder();

        #region runways
        /// <summary>
        /// Adds a section for one runway or helipad. The header and size, surface and lighting rows
        /// are followed by remarks tied to the ID pair. Runways then get two side-by-side columns
        /// for their base and reciprocal ends; helipads get single-column rows from the base end
        /// only. Remarks for each end come last.
        /// </summary>
        private void AppendRunwayData(AirportRunway runway)
        {
            string estimated = runway.IsRunwayEstimated ? " (estimated)" : "";

            bool isHeliPad   = runway.IsHeliPad;
            string hdr;
            if (isHeliPad)
                hdr = "Helipad " + runway.RunwayIDPair + " Details" + estimated;
            else
                hdr = "Runway " + runway.RunwayIDPair + " Details" + estimated;

            AddScrollCtrl( new lorriRo.Controls.iLabel(hdr, new System.Drawing.Rectangle(0, lorriRo.Controls.iControl.BottomOfLastControlConstructed + 1, MainScrollPanel.Width, StandardRowHeight), 0, _baseHeaderFont, _runwayHeaderBackgroundBrush, BaseInfoForm.HeaderTextColor));
            AddDataRow("Size", runway.Length.Feet.ToString() + " x " + runway.Width.Feet.ToString() + " ft");
            AddDataRow("Type/Condition",  runway.RunwayTypeText + ", in " + runway.RunwayConditionText + " condition");
            AddDataRow("Lighting", runway.EdgeLightingText);

            foreach (Airport.AirportRemarkInfo rem in _airport.MoreInfo.Remarks)
            {
                if (rem.RunwayID == runway.RunwayIDPair)
                    AddDataRow("REMARK", rem.RemarkText);
            }

            int top = lorriRo.Controls.iControl.BottomOfLastControlConstructed + 1;
            int h = (int)Math.Round(StandardRowHeight * iFonts.ButtonFontSizeFactor);
            int w = LabelWidth;
            int x1 = w + 1;
            // Splits the data width into two columns with a 2 px gap. With a TextWidth of 400:
            // half = 198, x2 = LabelWidth + 200, w2 = 200.
            int halfEntreeWidth = TextWidth / 2 - 2;
            int x2 = w + halfEntreeWidth + 2;
            int w1 = halfEntreeWidth;
            int w2 = TextWidth - halfEntreeWidth - 2;

            if (isHeliPad)
            {
                AddDataRow("Markings",      runway.BaseEnd.MarkingsText());
                AddDataRow("IFR Equip",     runway.BaseEnd.ILSTypeText());
                AddDataRow("Obstructions",  runway.BaseEnd.ControllingObjectText());
            }
            else
            {
                // Column headings: a blank label cell, then the two end IDs.
                AddScrollCtrl( new lorriRo.Controls.iLabel(" ",        new System.Drawing.Rectangle(0 , top, w, h), 0, _baseLabelFont, BaseInfoForm.LabelBackgroundBrush, BaseInfoForm.LabelTextColor));
                AddScrollCtrl( new lorriRo.Controls.iLabel(runway.BaseEnd.ID,         new System.Drawing.Rectangle(x1, top, w1, h), 0, _baseLabelFont, BaseInfoForm.LabelBackgroundBrush, BaseInfoForm.LabelTextColor));
                AddScrollCtrl( new lorriRo.Controls.iLabel(runway.ReciprocalEnd.ID,   new System.Drawing.Rectangle(x2, top, w2, h), 0, _baseLabelFont, BaseInfoForm.LabelBackgroundBrush, BaseInfoForm.LabelTextColor));

                AddRunwayDataRow("Traffic Pattern", TrafficText(runway.BaseEnd.HasRightTraffic), TrafficText(runway.ReciprocalEnd.HasRightTraffic), true, x1, x2, lorriRo.Controls.iControl.BottomOfLastControlConstructed + 1, w, w1, w2);
                AddRunwayDataRow("Threshold", runway.BaseEnd.ThresholdLengthStr, runway.ReciprocalEnd.ThresholdLengthStr, true, x1, x2, lorriRo.Controls.iControl.BottomOfLastControlConstructed + 1, w, w1, w2);
                AddRunwayDataRow("Markings", runway.BaseEnd.MarkingsText(), runway.ReciprocalEnd.MarkingsText(), true, x1, x2, lorriRo.Controls.iControl.BottomOfLastControlConstructed + 1, w, w1, w2);
                AddRunwayDataRow("Visual Slope Indicator", runway.BaseEnd.VisualGlideSlopeText(), runway.ReciprocalEnd.VisualGlideSlopeText(), true, x1, x2, lorriRo.Controls.iControl.BottomOfLastControlConstructed + 1, w, w1, w2);
                AddRunwayDataRow("IFR Equip", runway.BaseEnd.ILSTypeText(), runway.ReciprocalEnd.ILSTypeText(), true, x1, x2, lorriRo.Controls.iControl.BottomOfLastControlConstructed + 1, w, w1, w2);
                AddRunwayDataRow("Gradient", runway.BaseEnd.EndGradient.ToString() + " deg", runway.ReciprocalEnd.EndGradient.ToString() + " deg", true, x1, x2, lorriRo.Controls.iControl.BottomOfLastControlConstructed + 1, w, w1, w2);
                AddRunwayDataRow("Obstructions", runway.BaseEnd.ControllingObjectText(), runway.ReciprocalEnd.ControllingObjectText(), true, x1, x2, lorriRo.Controls.iControl.BottomOfLastControlConstructed + 1, w, w1, w2);
            }

            _remarkSB.Clear();
            _remarkSB2.Clear();

            StringBuilder sb1 = _remarkSB;
            StringBuilder sb2 = _remarkSB2;
            // Remarks keyed by an end ID go to that end's column, with line breaks between several
            // remarks.
            foreach (var remark in _airport.MoreInfo.Remarks)
            {
                if (remark.RunwayID == runway.BaseEnd.ID)
                {
                    if (sb1.Length > 0)
                        sb1.AppendLine();
                    sb1.Append(remark.RemarkText);
                }
                if (remark.RunwayID == runway.ReciprocalEnd.ID)
                {
                    if (sb2.Length > 0)
                        sb2.AppendLine();
                    sb2.Append(remark.RemarkText);
                }
            }

            if (sb1.Length > 0 || sb2.Length > 0)
            {
                // A helipad has one column, so both ends' remarks are joined, base end first.
                if (isHeliPad)
                {
                    StringBuilder combo;
                    if (sb1.Length > 0)
                    {
                        combo = sb1;
                        if (sb2.Length > 0)
                        {
                            if (combo.Length > 0)
                                combo.AppendLine();
                            combo.Append(sb2.ToString());
                        }
                    }
                    else
                        combo = sb2;

                    AddDataRow("Remarks", combo.ToString());
                }
                else
                {
                    AddRunwayDataRow("Remarks", sb1.ToString(), sb2.ToString(), true, x1, x2, lorriRo.Controls.iControl.BottomOfLastControlConstructed + 1, w, w1, w2);
                }
            }

            sb1.Clear();
            sb2.Clear();
        }   // end AddRunway.

        /// <summary>
        /// Yes means right traffic, No means left, and anything else gives Unknown.
        /// </summary>
        private string TrafficText(Bool3 sb)
        {
            if (sb == Bool3.Yes)        return "Right";
            else if (sb == Bool3.No)    return "Left";
            return "Unknown";
        }

        /// <summary>
        /// One line per runway, joined by CRLF, in the form "ID pair, length x width ft, surface".
        /// </summary>
        private string RunwayDescriptorsString()
        {
            StringBuilder sb = new StringBuilder();

            int i = 0;
            foreach (AirportRunway runway in _airport.MoreInfo.Runways)
            {
                if (i > 0) sb.Append("\r\n");

                sb.Append(runway.RunwayIDPair);
                sb.Append(", ");
                sb.Append(runway.Length.Feet.ToString());
                sb.Append(" x ");
                sb.Append(runway.Width.Feet.ToString());
                sb.Append(" ft, ");
                sb.Append(runway.RunwayTypeText);
            
                i++;
            }
            return sb.ToString();
        }

        #endregion runways

        /// <summary>
        /// Builds a history entry with the header, code and name, keeps it as the last entry and
        /// passes it to the application's history.
        /// </summary>
        public static void AddToHistory(Airport.Header airport)
        {
            lorriRo.Data.AirportHistoryItem histItem = new lorriRo.Data.AirportHistoryItem();
            histItem.ActiveAirport = airport;
            histItem.AirportCode   = (string)airport.AirportCode;
            histItem.AirportName   = (string)airport.AirportName;

            LastAirportHistoryItem = histItem;

            CurrentState.App.AddToHistory(histItem);
        }

        private static lorriRo.Data.AirportHistoryItem LastAirportHistoryItem = null;

        /// <summary>
        /// When forced or when the header differs (by !=), it stores the airport, completes its
        /// runway data, recomputes its bounding box, records history and picks the best fuel price.
        /// A base refresh runs only while the form is visible.
        /// </summary>
        public void RefreshLayout(Airport.Header a, bool forced)
        {
            bool changed = (_airport != a);
            if (forced || changed)
            {
                _airport = a;
                _airport.MoreInfo.CompleteRunwaysIfNecessary();
                _airport.MoreInfo.MBRCalc();
                AddToHistory(_airport);

                // Starts from a new DisplayedPrice, which is kept for an invalid airport or when
                // no price is found.
                _bestFuelPrice = new FBO.DisplayedPrice();
                if (_airport.IsValid)
                {
                    var prices = new List<FBO.DisplayedPrice>();
                    // Searches the high-resolution price data within 0.01 degrees of the airport.
                    FBO.MapData.Instance.HiRezData.Search(_airport.Location, Coordinate.FromDegrees(0.01, 0.01), ref prices);
                    if (prices.Count > 0)
                    {
                        _bestFuelPrice = prices[0];
                        // The first result is used unless several are found and one of them has
                        // this airport's code.
                        if (prices.Count > 1)
                        {
                            foreach (var price in prices)
                            {
                                if (price.AirportID == (string) _airport.AirportCode)
                                {
                                    _bestFuelPrice = price;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            if (Visible)
                RefreshLayout(changed);
        }

        # endregion Build Presentation
        # region AptInfo Airport Drawing

        /// <summary>
        /// Projects a coordinate to picture pixels and keeps it for the overlap test.
        /// </summary>
        private static void _AddRunwayPoint(List<System.Drawing.Point> endPoints, Coordinate coord, MapProjection projection)
        {
            projection.CoordToScreenXY(coord, out int x, out int y);
            endPoints.Add( new System.Drawing.Point(x, y));
        }

        /// <summary>
        /// Returns the first candidate whose 80x80 box, starting 20 px up and left of it, holds no
        /// runway endpoint. If every box is blocked it returns the first candidate.
        /// </summary>
        private static System.Drawing.Point _FindOpenLocation(List<System.Drawing.Point> endPoints, params System.Drawing.Point[] options)
        {
            foreach (var pt in options)
            {
                var rect    = new System.Drawing.Rectangle(pt.X - 20, pt.Y - 20, 80, 80);
                bool skip   = false;
                foreach (var endPt in endPoints)
                {
                    if (rect.Contains(endPt))
                    {
                        skip = true;
                        break;
                    }
                }
                if (!skip)
                    return pt;
            }
            return options[0];
        }

        /// <summary>
        /// Created once, at the size of the first picture box, and shared by all instances.
        /// </summary>
        private Map MapSingleton
        {
            get
            {
                if (s_MapSingleton == null)
                {
                    s_MapSingleton = new Map("AptInfoDisplay", ContextPictureBox.Width, ContextPictureBox.Height, null, false, false, null, false);
                    s_MapSingleton.UseGL = false;
                }
                return s_MapSingleton;
            }
        }
        private static Map s_MapSingleton;
        /// <summary>
        /// Reused until the picture size changes.
        /// </summary>
        private static MapProjection s_RequestProj;
        private static string        _zoomViewText;
        /// <summary>
        /// Static hit areas in picture coordinates. Drawing writes them and MouseDown reads them.
        /// </summary>
        private static System.Drawing.Rectangle  _zoomViewArea;
        private static System.Drawing.Rectangle  _showOnMapArea;
        private static System.Drawing.Rectangle  _wxArea;

        /// <summary>
        /// Renders the airport picture only when the box has no image yet. It fits a north-up
        /// Mercator view at zoom 11 to the airport's bounding box with a 0.6 margin factor, drawing
        /// only this airport with its identifier and runway IDs. With a METAR it places a wind
        /// barb, then draws the link text and copies the result into the box.
        /// </summary>
        public static void BuildAirportImage(lorriRo.Controls.iPictureBox picBox, Map map, Airport.Header airport, Weather.Metar metar, bool includeShowMapLink, ref System.Drawing.Rectangle wxArea, ref System.Drawing.Rectangle zoomArea)
        {
            if (picBox.Image == null)
            {
                if (s_RequestProj == null || s_RequestProj.F._screenWidth != picBox.Width || s_RequestProj.F._screenHeight != picBox.Height)
                    s_RequestProj = new MapProjection("AirportInfoDisplay", picBox.Width, picBox.Height);

                airport.MoreInfo.CompleteRunwaysIfNecessary();
                airport.MoreInfo.MBRCalc();

                var renderRequest = new Map.RenderRequest(s_RequestProj);
                renderRequest.Reason = "BuildAirportImage";
                renderRequest.CenterOnGpsLocation = false;
                renderRequest.Orientation = Map.OrientationMode.NorthUp;
                renderRequest.ProjectionType = Map.ProjectionType.Mercator;
                renderRequest.QuickDrawMode = false;
                renderRequest.RasterLayer = null;
                renderRequest.AutoZoomToRect = airport.MoreInfo.GeoMBR;
                renderRequest.AutoZoomToRectMarginFactor = 0.6;
                renderRequest.CenterLocation = airport.Location;
                var width = Distance.BetweenCoords(airport.MoreInfo.GeoMBR.BottomLeftPoint, airport.MoreInfo.GeoMBR.BottomRightPoint);
                var heigth= Distance.BetweenCoords(airport.MoreInfo.GeoMBR.TopLeftPoint,    airport.MoreInfo.GeoMBR.BottomLeftPoint);

                var layer = new MapLayers.AirportDrawingLayer();
                layer.Airports = new List<Airport.Header>();
                layer.Airports.Add(airport);
		        layer.HideWithoutRunwaylatlon = false;
		        layer.ShowIdentifier          = Microsoft.VisualBasic.TriState.True;
		        layer.ShowName                = Microsoft.VisualBasic.TriState.False;
		        layer.ShowRunwayID            = Microsoft.VisualBasic.TriState.True;
		        layer.Enabled                 = true;

                renderRequest.VectorLayers = new Map.VectorLayer[] { layer };

                var Common_Creme = new iColor(System.Drawing.Color.FromArgb(242, 239, 233), System.Drawing.Color.FromArgb(10, 10, 10));
                renderRequest.Palette = new Map.Palette(Common_Creme, Common_Creme, iColors.Map.AirportText, iColors.Map.AirportTextOutline,
                                      (iColor)System.Drawing.Color.White, (iColor)System.Drawing.Color.DarkBlue, Common_Creme);


                map.TransOverlay.Visible = false;

                Map.RenderResults stats;
            
                renderRequest.ZoomLevel = 11;
                renderRequest.ZoomLevelEquiv = 11;

                // The canvas is cleared to white before each render.
                map.ImageManager.BaseCanvas.Clear(SKColors.White);
                stats = map.Render(renderRequest, null);
            
                if (metar != null)
                {
                    var endPoints = new List<System.Drawing.Point>();
                    foreach (AirportRunway rwy in airport.MoreInfo.Runways)
                    {
                        _AddRunwayPoint(endPoints, rwy.BaseEnd.Location, map.Projection);
                        _AddRunwayPoint(endPoints, rwy.ReciprocalEnd.Location, map.Projection);
                    }

                    // The wind barb goes top right unless runway ends are there, then bottom
                    // right. Its 100x100 tap area surrounds that point.
                    int rightX = picBox.Width - 44;
                    var topRight = _FindOpenLocation(endPoints, new System.Drawing.Point(rightX, 0), new System.Drawing.Point(rightX, (picBox.Height - 40)));
                    wxArea = new System.Drawing.Rectangle(topRight.X - 30, topRight.Y - 30, 100, 100);

                    var windRenderer = new Weather.WindBarbRenderer(9, 22);
                    windRenderer.OmitText = true;
                    windRenderer.Draw(stats.ImageG, stats._bImage, topRight, metar);
                }

                DrawAirportImageText(stats.ImageG.Canvas, picBox, airport, _isMouseDownZoomView, includeShowMapLink, ref zoomArea);
                // Stores a clone of the rendered image in the box.
                picBox.Image = stats._nonGL_Image.Clone();
            }
        }

        /// <summary>
        /// Draws the link text onto the picture and sets both link hit areas. Each tap area is 120
        /// px wider and 70 px taller than its text, so it can be hit with a finger.
        /// </summary>
        public static void DrawAirportImageText(SKCanvas canvas, lorriRo.Controls.iPictureBox picBox, Airport.Header airport, bool isMouseDownZoomView, bool includeShowMapLink, ref System.Drawing.Rectangle zoomViewArea)
        {
            // The show-on-map colours use the static flag; the zoom link below uses the flag
            // passed in.
            iColor fg = (picBox.IsMouseDown && _isMouseDownShowOnMap) ? _airportDiagramFontColor_Down : _airportDiagramFontColor;
            iColor bg = (picBox.IsMouseDown && _isMouseDownShowOnMap) ? _airportDiagramFontColorOutine_Down : _airportDiagramFontColorOutine;

            System.Drawing.Size s;

            iFont font = iFonts.Tahoma12;
            if (includeShowMapLink)
            {
                string showOnMap = "Show on Map >>";
                s = font.MeasureText(showOnMap);
                // The show-on-map area starts at the bottom-left text and reaches 70 px above it.
                _showOnMapArea = new System.Drawing.Rectangle(2, picBox.Height - s.Height - 70, s.Width + 120, s.Height + 70);
                int y = picBox.Height - s.Height - 4;
                iFont.Drawing.DrawTextOutlined(showOnMap, font, canvas, fg, bg, 2, y);
            }

            bg = (picBox.IsMouseDown && isMouseDownZoomView) ? _airportDiagramFontColorOutine_Down : _airportDiagramFontColorOutine;
            fg = (picBox.IsMouseDown && isMouseDownZoomView) ? _airportDiagramFontColor_Down : _airportDiagramFontColor;
            bool showDiagram = airport.MoreInfo.HasDiagram && Charts.Controller.ShouldAutoShowDiagram(airport.AirportCode.StringValue);
            if (showDiagram && Charts.FileSet.DefaultDiagramsToFullscreen && !CurrentState.Settings.DefaultToShowAptDiagrams)
                showDiagram = false;

            // "Diagram >>" when the diagram may auto-show, else "RealView >>" when a RealView
            // image exists, else "Zoom >>". The click handler uses the same rule.
            _zoomViewText  = showDiagram ? "Diagram >>" : (airport.MoreInfo.HasRealviewImage ? "RealView >>" : "Zoom >>");
            iFont.Drawing.DrawTextOutlined(_zoomViewText, font, canvas, fg, bg, 2, 2);

            s = font.MeasureText(_zoomViewText, 9999);
            zoomViewArea = new System.Drawing.Rectangle(0, 0, s.Width + 120, s.Height + 70);
        }
        # endregion AptInfo Airport Drawing
        # region Form Operations

        /// <summary>
        /// Adds a label and two data cells on one row. Each text is measured at its cell width
        /// minus 2, width takes the tallest height plus 4, and all three cells are set to the
        /// tallest frame height so the row lines up.
        /// </summary>
        private void AddRunwayDataRow(string label, string data1, string data2, bool allowTextShrinkage, int startX1, int startX2, int startY, int labelAreaWidth, int dataAreaWidth1, int dataAreaWidth2)
        {
            System.Drawing.Size mLblA = _scaledLabelFont.MeasureText(label, labelAreaWidth - 2);
            System.Drawing.Size mLblB = _scaledInfoFont.MeasureText(data1, dataAreaWidth1 - 2);
            System.Drawing.Size mLblC = _scaledInfoFont.MeasureText(data2, dataAreaWidth2 - 2);

            int width = Math.Max(Math.Max(mLblA.Height, mLblB.Height), mLblC.Height) + 4;

            var ctrLabel = new lorriRo.Controls.iLabel(label, new System.Drawing.Rectangle(0, startY, labelAreaWidth, width), 0, _baseLabelFont, BaseInfoForm.LabelBackgroundBrush, BaseInfoForm.LabelTextColor);
            var valLabel1= new lorriRo.Controls.iLabel(data1, new System.Drawing.Rectangle(startX1, startY, dataAreaWidth1, width), 0, _baseInfoFont, BaseInfoForm.DataBackgroundBrush, BaseInfoForm.DataTextColor);
            var valLabel2= new lorriRo.Controls.iLabel(data2, new System.Drawing.Rectangle(startX2, startY, dataAreaWidth2, width), 0, _baseInfoFont, BaseInfoForm.DataBackgroundBrush, BaseInfoForm.DataTextColor);

            ctrLabel.Height            = Math.Max(Math.Max(ctrLabel.Frame.Height, valLabel1.Frame.Height), valLabel2.Frame.Height);
            valLabel1.Height           = ctrLabel.Frame.Height;
            valLabel2.Height           = ctrLabel.Frame.Height;

            AddScrollCtrl(ctrLabel);
            AddScrollCtrl(valLabel1);
            AddScrollCtrl(valLabel2);
        }

        /// <summary>
        /// The result is stored before closing so ShowAirportDialog can return it once ShowDialog
        /// ends.
        /// </summary>
        private void CloseForm(AirportInfoDisplayResult action)
        {
            LastAirportDataFormResult = action;
            Close();
        }

        /// <summary>
        /// The close button reports Closed.
        /// </summary>
        protected override void OnCloseButtonPressed()
        {
            LastAirportDataFormResult = AirportInfoDisplayResult.Closed;
        }

        /// <summary>
        /// Adds nothing for an empty list. A single chart becomes a direct-select item; several
        /// become one item titled with the count, e.g. "Plates (3)", that opens the list.
        /// </summary>
        private void AddSubMenuItem(PopupMenu menu, Charts.ChartList charts, string singularText, string pluralText, string imageFile)
        {
            if (charts.Count > 0)
            {
                if (charts.Count == 1)
                    menu.AddItem<Charts.FileSet>(singularText, Charts.Menu.GetChartMenuIcon(charts[0]), charts[0], SelectChart, null);
                else
                {
                    string title = pluralText + " (" + charts.Count + ")";
                    menu.AddItem<Charts.ChartList>(title, imageFile, charts, ShowChartList, null);
                }
            }
        }

        /// <summary>
        /// Tag must be a ChartList; the list opens at the click point with this form as owner.
        /// </summary>
        private void ShowChartList(Coordinate clickCoord, System.Drawing.Point clickPoint, object tag)
        {
            Charts.ChartList charts = (Charts.ChartList) tag;
            Charts.Menu.ShowChartList(clickCoord, clickPoint, charts, this);
        }

        /// <summary>
        /// Stores the chart and closes with ViewChart; ShowAirportDialog switches the map once the
        /// dialog is gone.
        /// </summary>
        private void SelectChart(Coordinate clickCoord, System.Drawing.Point clickPoint, object tag )
        {
            LastSelectedChart = (Charts.FileSet) tag;
            CloseForm(AirportInfoDisplayResult.ViewChart);
        }


        # endregion Form Operations
    }
}
