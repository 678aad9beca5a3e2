using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo.Controls;
using lorriRo.Adsb;
using lorriRo.Adsb.Messages;
using lorriRo.Alerting;


namespace lorriRo.Forms
{
    partial class AlertsForm : iForm
    {
        private int _fullHeight, _shortenedHeight;

        private iColor[] _severityBackColors;
        public readonly RouteData.RouteData_CurrentProjection RouteData;

        // Main Dialog Controls
        private iButton btnInhibit, btnAcknowledge, btnNext, btnPrevious, btnMoreInfo, btnSettings;
        private iLabel lblFormHeaderText;

        private iTextBox txtAlertHeaderText;
        private iPictureBox picStatusIcon;

        private static bool s_HasBeenShown;
        private bool _wasClosedByUser;

        // Saved time to prevents getting into a loop of "resetting" the save
        // infinitely through the offset multiple times.
        private Point _lastSavedFormPosition;
        private Point _lastPaintedLocation;


        private static iColor s_DangerTextColor = new iColor(iColors.Red_Dim, iColors.Red_Dim);

        public static AlertsForm ActiveInstance { get; private set; }
        public static event Action<IForm> Painted;

        public bool IsOpenedOnlyToAcknowledgeAlerts { get; private set; }

        private lorriRo.Controls.VerticalScrollbar verticalScrollbar1
        {
            get { return MainScrollPanel.Scrollbar; }
        }

        /// <summary>
        /// Opens the shared alerts panel, creating it on first use. When a modal form is up, the
        /// call retries after the next map paint until that form has gone.
        /// </summary>
        public static void ShowInstance(bool openedOnlyToAcknowledge)
        {
            // If modal form, we have to wait for it to go away...
            if (iForm.CurrentModalForm != null)
            {
                CurrentState.AviationMap.ExecuteAfterNextPaint(() => ShowInstance(openedOnlyToAcknowledge));
                return;
            }

            // This form can be opened before the main form has loaded (e.g. for various errors).
            // In this case the owner must be null otherwise this at some point causes the alerts
            // form to hide.  Once the app form has been opened, then we will use that as the owner.
            if (ActiveInstance == null) 
                ActiveInstance = new AlertsForm(CurrentState.AppForm);

            if (!ActiveInstance.Visible)
            {
                var eventName = (openedOnlyToAcknowledge) ? "New Alert or Update" : "Manually Opened";
                Log.Info("Showing Alerts Form: {0}", eventName);

                ActiveInstance.IsOpenedOnlyToAcknowledgeAlerts = openedOnlyToAcknowledge;

                ActiveInstance.Show();

                // We have to do this after we show the form (and moved to the preferred location), 
                // so that the form size is already computed for the given font size.
                // Besides moving the form is a faster operation that changing the font size (which
                // would cause an explicit repaint).
                Point location = CurrentState.PersistentState.AlertFormLocation;
                // A saved position is applied only when its top edge sits at least 100 pixels
                // above the screen bottom and its X is above -10; any other value is stored as
                // (-1,-1) so that _OnShowing recenters the form next time.
                if (location.Y < Constants.Height - 100 &&
                    location.X > -10) // Ignore if form saved at X off-screen position... an annoying bug
                {
                    // Assigning Location forces a redraw, so the position is applied only after
                    // Show has laid the form out at the current font size.
                    ActiveInstance.Location = location; // This will also force the form to be redrawn.
                    ActiveInstance.SetFrame();
                }
                else
                {
                    // Bad location in persistent state configuration file -
                    // force the location to be reset the next time the form is opened.
                    // I think this was a rare bug that caused the form to (always) open
                    // at the bottom of the screen.
                    CurrentState.PersistentState.AlertFormLocation = new Point(-1,-1);
                }
            }
        }

        #region Standard Construction

        private iFont _detailsFont = iFonts.Tahoma13Bold;
        /// <summary>
        /// Takes RouteData from the static _alertsMgr, so Initialize must have run before the first
        /// instance is created.
        /// </summary>
        private AlertsForm(IForm owner) : base(owner, false)
        {
            RouteData = _alertsMgr.RouteData;

            Construct();
        }

        private void Construct()
        {
            _detailsFont = iFonts.Tahoma13Bold;
            
            // Test if Ipaq screen size (for testing in the simulator)
            if (Constants.IsCompactLayout && Constants.IsPortraitMode)
                _Construct_WinCE_Portrait();
            else
                _Construct();

            iControl.SetFontDependencies(btnAcknowledge, btnInhibit, btnSettings, btnMoreInfo);
        }

        /// <summary>
        /// A custom menu layout for use in the WinCE Ipaq Screen (in Portrait Mode only)
        /// </summary>
        private void _Construct_WinCE_Portrait()
        {
            int FORM_WIDTH = 480;
            ConfigureMoveableDialog(0, 0,
                                    FORM_WIDTH, 110,
                                    null);
            DrawnPanel.AutoAdaptSize = true;
            _drawMainScrollPanelOnShow = false;

            int margin = 4;
            int top = 5;

            int left = margin;
            const int imageSize = 45;
            int buttonHeight = iButton.StandardHeight;
            picStatusIcon = AddControl(new iPictureBox(new Rectangle(left, top, imageSize, imageSize)));
            MakeControlAbleToDragForm(picStatusIcon);

            left = picStatusIcon.Right + 5;
            var txtWidth = Width - 5 - (left);
            var fnt = iFonts.Tahoma14Bold;
            txtAlertHeaderText = AddControl(new iTextBox("{HdrText}",
                              new Rectangle(left, top, txtWidth, imageSize), verticalPadding: 5,
                              font: fnt));
            MakeControlAbleToDragForm(txtAlertHeaderText);
            txtAlertHeaderText.Click += btnMoreInfo_Click; // Clicking on the header text toggles the expansion

            const int smallMargin = 4;

            // SECOND ROW Buttons
            top = txtAlertHeaderText.Bottom + 5;

            left = margin;
            const int smallButtonWidth = 110;
            btnMoreInfo = AddButton("+MORE+", left, top, smallButtonWidth, btnMoreInfo_Click);

            left = btnMoreInfo.Right + smallMargin; btnSettings = AddButton("Settings", left, top, smallButtonWidth, btnSettings_Click);
            left = btnSettings.Right + smallMargin; btnInhibit = AddButton("Inhibit", left, top, smallButtonWidth, btnInhibit_Click);

            const int AckButtonWidth = 128;

            left = btnInhibit.Right + smallMargin; btnAcknowledge = AddButton("Acknowledge", left, top, AckButtonWidth, btnAcknowledge_Click);

            btnAcknowledge.Highlighted = true;
            // The collapsed height ends 5 pixels below the button row. The scroll panel and the
            // paging row further down only show once Height grows to _fullHeight.
            _shortenedHeight = btnAcknowledge.Bottom + 5;

            iControl.SetFontDependencies(btnMoreInfo, btnInhibit, btnAcknowledge);

            // This will be set to the full expanded height when someone expands
            Height = _shortenedHeight;

            left = 7;
            top = btnAcknowledge.Bottom + 7; // Dist from bottom of first button row
            MainScrollPanel = new ScrollablePanel(this, left, top, Width - (left * 2), 200);

            // The border frame is 2 pixels larger on each side than the scroll panel, plus 42
            // extra pixels of width that cover the scrollbar.
            var panel = AddControl(new iPanel(new Rectangle(left - 2, top - 2, MainScrollPanel.Width + 42 + 3, MainScrollPanel.Height + 4), null));
            panel.BorderPen = iPens.Black_Width2;

            top = panel.Bottom + 3;
            lblFormHeaderText = AddControl(new iLabel("<Alert 0 of 0>", new Rectangle(left, top, 150, buttonHeight), font: iFonts.Tahoma13Bold));

            // Last ROW Buttons - "NEXT" and "PREVIOUS"
            int BUTTON_WIDTH = 100;
            left = Width - 5 - BUTTON_WIDTH;
            btnNext = AddButton("NEXT >>", left, top, BUTTON_WIDTH, btnNext_Click);

            left = btnNext.Left - 5 - BUTTON_WIDTH;
            btnPrevious = AddButton("<< PREV", left, top, BUTTON_WIDTH, btnPrevious_Click);

            // The expanded height reaches 5 pixels below the NEXT/PREV row.
            // _OnIsExpandedChanged_Now switches Height between this value and _shortenedHeight.
            _fullHeight = btnNext.Bottom + 5;

            picStatusIcon.Image = _acknowledgedIcons[0];

            // Indexed by (byte)AlertSeverity, so this needs one entry for every severity value.
            // Each entry holds a day colour and a night colour.
            _severityBackColors = new iColor[]
            {
                new iColor(Color.FromArgb(96, 192, 255), Color.FromArgb(40, 70, 150)),
                new iColor(Color.FromArgb(222, 222, 64), Color.FromArgb(140, 140, 35)),
                new iColor(Color.FromArgb(255, 180, 42), Color.FromArgb(150, 100, 24)),
                new iColor(Color.FromArgb(255, 120, 120), Color.FromArgb(150, 40, 40)),
            new iColor(Color.FromArgb(192, 32, 192), Color.FromArgb(100, 22, 100))
            };

            CurrentState.AviationMap.RenderComplete += AviationMap_RenderComplete;

            _OnConstruct();
            _MakeTopMost();

            // Lets this panel stay usable while another form is modal.
            OverridesModal = true;
        }

        /// <summary>
        /// Default layout. The width is 690 when the layout is enlarged and 600 otherwise, and the
        /// button widths scale to match so the four buttons fill one row.
        /// </summary>
        private void _Construct()
        {
            int FORM_WIDTH = (iFonts.IsLayoutEnlarged) ? 690 : 600;
            ConfigureMoveableDialog(0, 0,
                                    FORM_WIDTH, 110,
                                    null);
            DrawnPanel.AutoAdaptSize = true;
            _drawMainScrollPanelOnShow = false;
            int margin = 4;
            int top = 5;

            int left = margin;
            const int imageSize = 45;
            int buttonHeight = iButton.StandardHeight;
            picStatusIcon = AddControl(new iPictureBox(new Rectangle(left, top, imageSize, imageSize)));
            MakeControlAbleToDragForm(picStatusIcon);

            left = picStatusIcon.Right + 5;
            var txtWidth = Width - 5 - (left);
            var fnt = iFonts.Tahoma14Bold;
            txtAlertHeaderText = AddControl(new iTextBox("{HdrText}",
                              new Rectangle(left, top, txtWidth, imageSize), verticalPadding: 5,
                              font: fnt));
            MakeControlAbleToDragForm(txtAlertHeaderText);
            txtAlertHeaderText.Click += btnMoreInfo_Click; // Clicking on the header text toggles the expansion

            const int smallMargin = 4;

            // SECOND ROW Buttons
            top = txtAlertHeaderText.Bottom + 5;

            left = margin;
            int smallButtonWidth = (iFonts.IsLayoutEnlarged) ? 166 : 144;
            int AckButtonWidth = (iFonts.IsLayoutEnlarged) ? 171 : 147;

            btnMoreInfo = AddButton("+MORE+", left, top, smallButtonWidth, btnMoreInfo_Click);

            left = btnMoreInfo.Right + smallMargin; btnSettings = AddButton("Settings", left, top, smallButtonWidth, btnSettings_Click);
            left = btnSettings.Right + smallMargin; btnInhibit = AddButton("Inhibit", left, top, smallButtonWidth, btnInhibit_Click);
            left = btnInhibit.Right + smallMargin; btnAcknowledge = AddButton("Acknowledge", left, top, AckButtonWidth, btnAcknowledge_Click);

            btnAcknowledge.Highlighted = true;
            _shortenedHeight = btnAcknowledge.Bottom + 5;

            // This will be set to the full expanded height when someone expands
            Height = _shortenedHeight;

            left = 7;
            top = btnAcknowledge.Bottom + 7; // Dist from bottom of first button row
            MainScrollPanel = new ScrollablePanel(this, left, top, Width - (left * 2), 200);

            var panel = AddControl(new iPanel(new Rectangle(left - 2, top - 2, MainScrollPanel.Width + 42 + 3, MainScrollPanel.Height + 4), null));
            panel.BorderPen = iPens.Black_Width2;
            top = panel.Bottom + 3;

            lblFormHeaderText = AddControl(new iLabel("<Alert 0 of 0>", new Rectangle(left, top, 150, buttonHeight), font: iFonts.Tahoma16Bold));

            // Last ROW Buttons - "NEXT" and "PREVIOUS"
            int BUTTON_WIDTH = 100;
            left = Width - 5 - BUTTON_WIDTH;
            btnNext = AddButton("NEXT >>", left, top, BUTTON_WIDTH, btnNext_Click);

            left = btnNext.Left - 5 - BUTTON_WIDTH;
            btnPrevious = AddButton("<< PREV", left, top, BUTTON_WIDTH, btnPrevious_Click);

            // Leaves a 3-pixel margin here, where the compact layout uses 5.
            _fullHeight = btnNext.Bottom + 3;
            
            picStatusIcon.Image = _acknowledgedIcons[0];

            _severityBackColors = new iColor[]
            {
                new iColor(Color.FromArgb(96, 192, 255), Color.FromArgb(40, 70, 150)),
                new iColor(Color.FromArgb(222, 222, 64), Color.FromArgb(140, 140, 35)),
                new iColor(Color.FromArgb(255, 180, 42), Color.FromArgb(150, 100, 24)),
                new iColor(Color.FromArgb(255, 120, 120), Color.FromArgb(150, 40, 40)),
            new iColor(Color.FromArgb(192, 32, 192), Color.FromArgb(100, 22, 100))
            };

            CurrentState.AviationMap.RenderComplete += AviationMap_RenderComplete;

            _OnConstruct();
            _MakeTopMost();

            OverridesModal = true;
        }


        private void _MakeTopMost()
        {
            // Leaves a modal MessageBox above this panel.
            if (iForm.CurrentModalForm is MessageBox == false) // Make sure not to set any other forms on top
                TopMost = true;
        }

        /// <summary>
        /// Resets every piece of view state on each show: index 0, collapsed, an empty list
        /// reloaded from the manager, and the stale-alert timer cleared. It then picks the
        /// position.
        /// </summary>
        protected override bool _OnShowing()
        {
            CurrentState.App.HandleAlertsUpdated();
            _MakeTopMost();

            DrawnPanel.EnsureSurfaceInitialized();
            // _alertIndex is static, so without this reset a new show would start on the alert
            // left open last time.
            _alertIndex = 0;
            verticalScrollbar1.Value = 0;

            IsExpanded = false;

            btnInhibit.Visible = true; // Set to invisible only for traffic alerts, otherwise must reset...
            _lastUserInteractionTimeOnStaleAlert = Time.Zero;

            // Always re-initialize the list when first shown
            CurrentAlert = null;
            _alerts.Clear();
            _unacknowledgedCount = 0;
            // A forced refresh runs even when AlertsUpdated has not marked the list dirty, because
            // the list was just cleared.
            _RefreshList(forced: true);

            Point location = CurrentState.PersistentState.AlertFormLocation;

            // (-1,-1) indicates uninitialized point
            bool needsPositionReset = (location.X == -1 && location.Y == -1);

            if (Constants.IsCompactLayout && !needsPositionReset)
            {
                // On a compact layout, a saved position within 30 pixels of the right or bottom
                // edge, or above the top, counts as off-screen.
                if (location.X < -10 || location.X > (Constants.Width - 30) ||
                    location.Y < 0   || location.Y > (Constants.Height - 30))
                {
                    needsPositionReset = true;
                }
            }

            // Due to the way WM works, the form could open almost completely off screen,
            // due to currently the last location saved while it was up being stored.
            // Therefore - at least when the form is first opened in this session (ignoring all other times -
            // that might be a bad place due to the user having moved it)...
            if (!needsPositionReset && !s_HasBeenShown)
            {
                // Only on the first show in a session, a saved position that leaves most of the
                // form below or right of the screen is discarded. Later shows keep wherever the
                // user dragged it.
                if (location.X > (Constants.Width - Width + 10) ||
                    location.Y > (Constants.Height - Height + 10))
                {
                    needsPositionReset = true;
                }
            }

            s_HasBeenShown = true;

            // Set position of the form (both initially and if needed at a later point)            
            if (needsPositionReset)
            {
                // Show just above bottom button
                Location = new Point(10 + ((Constants.Width - Size.Width) >> 1), 
                                     Constants.Height - _shortenedHeight - 72);
            }
            else
                Location = location;

            _initialFrame = new Rectangle(Location.X, Location.Y, Width, Height);
            _lastPaintedLocation = Location;

            _DrawForm();
            return base._OnShowing();
        }

        /// <summary>
        /// Saves the form's collapsed position. If expanding had shifted the form up, the Y from
        /// before the shift is saved instead.
        /// </summary>
        protected override void _OnClosing()
        {
            base._OnClosing();

            // The warnings icon is animated only when the user closed the panel. A close caused by
            // the list emptying does not start it.
            if (_wasClosedByUser)
                AviationMap.Instance.ImageManager.StartAnimation(this, CurrentState.App._picWarnings);

            Point location = Location;

            if (_prevYLocation != null)
            {
                // Do not save the expanded location - use original location when next opened
                _nextYLocation = _prevYLocation;
                _prevYLocation = null;
                location.Y = _nextYLocation.Value;
            }
            _nextYLocation = null;              

            if (CurrentState.PersistentState.AlertFormLocation != location)
            {
                CurrentState.PersistentState.AlertFormLocation = location;
                CurrentState.PersistentState.SaveIfNeeded(true);
            }
        }

        /// <summary>
        /// ActiveInstance is cleared only if it still points here, so ShowInstance will build a
        /// fresh form next time.
        /// </summary>
        protected override void _OnClosed()
        {
            if (ActiveInstance == this) 
                ActiveInstance = null;

            Log.Info("AlertsForm - now closed.");
            base._OnClosed();

            // Re-raising AlertsUpdated lets other listeners see the acknowledgement and inhibit
            // changes made here.
            if (_alertsMgr != null)
                _alertsMgr.RaiseAlertsUpdated();

            CurrentState.App.HandleAlertsUpdated();

            // Close anything on top of us as well
            if (PopupMenuForm.Instance != null && PopupMenuForm.Instance.Visible)
                PopupMenuForm.Instance.Close();
        }

        protected override void _OnShown()
        {
            base._OnShown();
        }

        protected override void _OnWindowsPainting()
        {
            base._OnWindowsPainting();
            _DrawForm();
        }

        #endregion

        #region Air Traffic Details

        private int _lastSelectedReportID;
        private iLabel _lastSelectedTrafficLabel;

        private void _PopulateAirTrafficExpanded(int width, ref int yPos)
        {
            // Must only be called while CurrentAlert is a TrafficAlert, because the result of the
            // cast is used without a null check.
            var trafficAlert = CurrentAlert as TrafficAlert;

            // Make a copy of the reports so we do not hold the lock for too long
            List<TrafficReport> reports = null;
            // Copies the reports under ReportsLock, waiting up to 300 ms, and builds the labels
            // from the copy after the lock is released. Reports that are on the ground or have
            // severity None are dropped.
            Lock.Execute(trafficAlert.ReportsLock, "TrafficAlert._GetDetailedText", () =>
            {
                reports = new List<TrafficReport>(trafficAlert.Reports.Count);
                foreach (var report in trafficAlert.Reports)
                {
                    // Ignore reports on the ground
                    if (report.IsOnGround == false && report.AlertSeverity != AlertSeverity.None)
                        reports.Add(report);
                }
            }, 300);

            int x = 2, y = 0;
            var font = iFonts.Tahoma13Bold;

            // The count header appears only when there is more than one report.
            if (reports.Count > 1)
            {
                MainScrollPanel.AddControl(new iLabel("Traffic Report Count: " + reports.Count,
                                                      new Rectangle(x, y, width, 30), font: font));
                y += 35;
            }

            foreach (var report in reports)
                _AddReportText(x, ref y, width, font, report);
        }

        /// <summary>
        /// Adds two rows per report and moves y down past them. The first row is a clickable
        /// bearing and distance line; the second gives course, speed and vertical rate.
        /// </summary>
        private void _AddReportText(int x, ref int y, int width, iFont fnt, TrafficReport report)
        {
            var _alertState = report.AlertState;

            // Line 1 - Distance from Plane and direction
            var lblHeight = (iFonts.IsLayoutEnlarged) ? 30 : 28;
            var bitmap = _newIcons[(byte)report.AlertSeverity];

            var bearingDistLabel = MainScrollPanel.AddControl(new iDynamicImageBox(new Rectangle(x, y, 45, 55),
                                                                                   drawCallback: _DrawBearingDist));

            bearingDistLabel.IsClickable = true;
            bearingDistLabel.Click += trafficReport_click;
            x += bearingDistLabel.Width + 5;
            width -= (bearingDistLabel.Width + 5);

            string callSign = (report.CallSign != "") ? ", '" + report.CallSign + "'" : "";
            // Distances under 120,000 ft show one decimal place of NM; farther reports show whole
            // NM.
            int precision = (report.Distance.Feet < 120000) ? 1 : 0;
            string altitude = (report.Altitude.IsValid) ? report.Altitude.Feet + " msl" : "<??? msl>"; // Add MSL to clarify from AGL
            var clockHour = report.RelativeCourse.ToClockHour();

            string txt = report.Distance.ToStringNM(precision) + ", " + clockHour + ", " + altitude + callSign;

            var btnFnt = iFonts.Tahoma16BoldUnderlined;
            var txtColor = ((byte)report.AlertSeverity >= (byte)AlertSeverity.Warning) ? s_DangerTextColor : iColors.UI.TextLink;
            var lbl = MainScrollPanel.AddControl(new iLabel(txt, new Rectangle(x, y, width, lblHeight), font: btnFnt, fgColor: txtColor));

            // The highlight is kept by report ID rather than by label, so it survives each rebuild
            // of the expanded list.
            if (report.ReportID == _lastSelectedReportID)
            {
                lbl.BorderPen = iPens.Red_Dark_Width4;
                _lastSelectedTrafficLabel = lbl;
            }

            lbl.IsClickable = true;
            lbl.Click += trafficReport_click;

            // Clicking either the arrow box or the label reaches the same report: the box's Tag
            // holds the label, and the label's Tag holds the report.
            bearingDistLabel.Tag = lbl;
            lbl.Tag = report;

            y += (lblHeight + -2);

            string speedInKnots = report.IsHorizontalVelocityAvailable ? " @ " + report.HorizontalVelocityKnots.ToString("0#") + " kts" : "";
            string vertSpeed = "";
            if (report.IsVerticalVelocityAvailable)
            {
                int fpm = report.VerticalVelocityFeetPerMinute.FPM;
                // Vertical rates below 25 fpm in either direction are shown as level flight.
                if (Math.Abs(fpm) < 25)
                    vertSpeed = ", Level Flight";
                else if (fpm > 0)
                    vertSpeed = ", Ascent " + fpm + " fpm";
                else
                    vertSpeed = ", Descent " + fpm + " fpm";
            }

            string courseText = "Course: " + report.Heading.Degrees + "°" + speedInKnots + vertSpeed;
            var lbl2 = MainScrollPanel.AddControl(new iLabel(courseText, new Rectangle(x, y, width, lblHeight), font: iFonts.Tahoma13Bold));
            y = lbl2.Bottom + 7;
        }
        /// <summary>
        /// Severity Warning and above gets a red gradient fill and a red border, with a darker red
        /// fill in night mode.
        /// </summary>
        private void _DrawBearingDist(iControl ctrl, Graphics g, Bitmap bitmap, Point offset)
        {
            var lbl = (ctrl.Tag as iLabel);
            var report = lbl.Tag as TrafficReport;

            var rect = new Rectangle(offset.X, offset.Y, ctrl.Width, ctrl.Height);
            var isUrgent = ((byte)report.AlertSeverity >= (byte)AlertSeverity.Warning);
            if (isUrgent) // Red background
            {
                var clr = (CurrentState.IsNightMode) ? iColors.Red_Dark : iColors.Red_Paler;
                ImageUtility.GradientFill(bitmap, rect, clr);
            }

            SearchResultsView.ResultRow.DrawArrowBox(ctrl, report.RelativeCourse, report.Distance, offset, bitmap, g);
            if (isUrgent) // Red border
                g.DrawRectangle(iPens.Red_Dim_Width2, rect);
        }

        /// <summary>
        /// The click may come from the label itself or from the arrow box, whose Tag is the label.
        /// The previous selection's border is cleared before the new one is set.
        /// </summary>
        private  void trafficReport_click(iControl ctrl, Point mouseLoc)
        {
            var lbl = (ctrl as iLabel);
            if (lbl == null)
                lbl = ctrl.Tag as iLabel;

            if (_lastSelectedTrafficLabel != null)
                _lastSelectedTrafficLabel.BorderPen = null;
            _lastSelectedTrafficLabel = lbl;
            lbl.BorderPen = iPens.Red_Dark_Width4;

            // Display the traffic info on-screen
            var report = lbl.Tag as TrafficReport;
            _lastSelectedReportID = report.ReportID;
            TrafficReport.ShowTrafficInfo(report);

            UI.Instance.ShowContextOptions(report.Location, report, false);

            MainScrollPanel.Draw("TrafficReportSelected");
        }

        #endregion

        /// <summary>
        /// Main refresh. It applies any pending vertical move, saves the position, drops stale or
        /// dropped alerts, rebuilds the header and the expanded details, then updates the buttons.
        /// </summary>
        private void _DrawForm()
        {
            if (_wasClosed)
                return; // Painting can still happen for over 100ms after close form    

            Point location = new Point();

            // A vertical move requested by an expand or collapse is applied here, on the next
            // paint. _lastPaintedLocation is updated first so that OnLocationChanged does not take
            // the move for a user drag.
            if (_nextYLocation != null)
            {
                location = Location;

                // There was a pending request to move the form
                Location = new Point(location.X, _nextYLocation.Value);
                _lastPaintedLocation = Location;

                _nextYLocation = null;
            }

            if (_lastPaintedLocation != Location)
            {
                _lastPaintedLocation = Location;
                OnLocationChanged();
            }

            if (Location != _lastSavedFormPosition)
            {
                CurrentState.PersistentState.AlertFormLocation = Location;
                _lastSavedFormPosition = Location;
            }

            _RefreshCurrentAlert();
            // The close is delayed by 400 ms, which can leave time for a new alert to come in
            // before the form goes.
            if (CurrentAlert == null)
            {
                // If there are no more alerts to report, close the form
                Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(400), Close);
                return;
            }

            // A stale alert stays on screen for 2500 ms from the first paint that shows it, and is
            // then removed. The clock resets whenever CurrentAlert changes.
            if (CurrentAlert.IsStale)
            {
                if (_lastUserInteractionTimeOnStaleAlert.Milliseconds == 0)
                    _lastUserInteractionTimeOnStaleAlert = Time.ApplicationTime;

                if ((Time.ApplicationTime - _lastUserInteractionTimeOnStaleAlert).Milliseconds > 2500)
                    _RemoveAlert("Stale-TimedOut", CurrentAlert);
            }
            // Loops because removing one dropped alert can make the next dropped alert current.
            while (CurrentAlert != null && CurrentAlert.WasDropped)
            {
                _RemoveAlert("Dropped", CurrentAlert);
            }

            if (CurrentAlert == null)
            {
                Close();
            }
            else
            {
                btnInhibit.Visible = true;

                // Add a priority-based mnemonic adornment to the upper-left corner of the panel
                int ordinal = CurrentAlert.SortIndex + 1;
                string hdrAdorn = "";
                if (AlertsCount > 1)
                    hdrAdorn = "[" + ordinal + "/" + AlertsCount + "] ";

                string hdrText;
                if (CurrentAlert.IsStale)
                {
                    hdrText = hdrAdorn + "<OLD>" + CurrentAlert.GetHeaderText();
                }
                else
                {
                    string text = CurrentAlert.GetHeaderText();
                    hdrText = hdrAdorn + text;
                }

                // The text is reset only when it changes, which avoids rescaling the font and
                // resetting the text box on every paint.
                if (txtAlertHeaderText.Text != hdrText) // Don't change when we don't need to...
                {
                    txtAlertHeaderText.Text = hdrText;

                    txtAlertHeaderText.TextColor =
                                    ((byte)CurrentAlert.Severity >= (byte)AlertSeverity.Urgent) ?
                                    s_DangerTextColor : iColors.UI.TextBoxFontColor;
                    txtAlertHeaderText.SetScaledFont();
                    txtAlertHeaderText.ResetTextBox();
                }

                if (!IsExpanded)
                    _lastExpandedAlert = null;
                else
                    // Expanded but first time displaying this alert or later time to refresh it with whatever new content is present
                    if (CurrentAlert != _lastExpandedAlert || (Time.ApplicationTime > _earliestTimeToRefreshExpandedContent && MainScrollPanel.ScrollY <= 10))
                    {
                        _lastExpandedAlert = CurrentAlert;

                        int yPos = 0;
                        var scrollPos = MainScrollPanel.ScrollY; // Save scroll location

                        MainScrollPanel.ClearControls();

                        int width = MainScrollPanel.Width - 3;

                        const int largeFontSpace = 30, smallFontSpace = 22;
                        int space = (iFonts.IsLayoutEnlarged) ? largeFontSpace : smallFontSpace;
                        if (CurrentAlert.Type == AlertType.AirTraffic)
                        {
                            var count = (CurrentAlert as lorriRo.Alerting.TrafficAlert).Reports.Count;

                            // Traffic details refresh no sooner than 3200 ms plus the report count
                            // in ms. For example, 5 reports gives 3205 ms.
                            _earliestTimeToRefreshExpandedContent = Time.ApplicationTime + Time.FromMilliseconds(3000 + (200 + count));
                            _PopulateAirTrafficExpanded(width, ref yPos);
                        }
                        else
                        {
                            // Be sure not to make the scroll box refresh more than once every once in while,
                            // due to a pretty bad bug where this panel would clear itself and draw from the
                            // beginning of the panel BEFORE the results were added to the control.
                            _earliestTimeToRefreshExpandedContent = Time.ApplicationTime + Time.FromSeconds(3);

                            // Carriage returns become spaces, so a line that was a bare CRLF
                            // becomes " " and is drawn as a half-height gap.
                            var lines = CurrentAlert.GetDetailedText().Trim().Replace('\r', ' ').Split('\n');
                            var fnt = (Constants.IsPortraitMode) ? iFonts.GetButtonSizedFont(_detailsFont) : iFonts.GetSizedFont(_detailsFont);
                            foreach (var line in lines)
                            {
                                if (line == " ")
                                {
                                    yPos += space >> 1;
                                    continue;
                                }

                                var requestingSize = fnt.MeasureText(line, width);

                                var txt = new iLabel(line, new Rectangle(0, yPos, width, requestingSize.Height), font: _detailsFont);
                                yPos += requestingSize.Height + 5;
                                MainScrollPanel.AddDrawnControl(txt);
                            }
                            yPos += space >> 1;
                        }

                        // The scroll range is the total content height. One page is the visible
                        // height minus half a line spacing, and a small step is a third of a page.
                        verticalScrollbar1.Maximum = yPos;
                        verticalScrollbar1.LargeChange = verticalScrollbar1.Height - (space >> 1);
                        verticalScrollbar1.SmallChange = verticalScrollbar1.LargeChange / 3;

                        MainScrollPanel.ScrollY = scrollPos; // Restore original scroll location
                        MainScrollPanel.Draw("AlertsForm.DrawForm");
                    }
            }


            if (IsExpanded)
            {
                // Show number of alerts (e.g. "Alert 1 of 2")
                lblFormHeaderText.Text = "Alert " + (_alertIndex + 1) + " of " + AlertsCount;
            }

            _UpdateButtons();
            DrawnPanel.Draw("_DrawForm");

            if (Painted != null)
                Painted(this);
        }

        private void AviationMap_RenderComplete(Map.RenderResults result)
        {
            if (CurrentAlert != null && CurrentAlert.IsStale)
                Invalidate();
        }


        /// <summary>
        /// Acknowledges from a remote input. Returns false and does nothing when the form is
        /// hidden, empty, or showing an alert that is already acknowledged.
        /// </summary>
        public override bool RemoteOK()
        {
            var currentAlert = CurrentAlert;
            if (!Visible || currentAlert == null)
                return false;
            if (currentAlert.IsAcknowledged)
                return false;

            _OnAcknowledgeCurrentAlert();
            return true;
        }

        private void _UpdateButtons()
        {
            try
            {
                if (IsExpanded)
                {
                    bool multipleAlerts = AlertsCount > 1;
                    btnPrevious.Visible = multipleAlerts;
                    btnNext.Visible = multipleAlerts;
                }

                bool isAcknowlegeEnabled = true;
                if (CurrentAlert != null)
                {
                    // For an acknowledged or stale alert the Acknowledge button turns into "Next
                    // >>", and it is disabled when there is nothing to move to.
                    if (CurrentAlert.IsAcknowledged || CurrentAlert.IsStale)
                    {
                        btnAcknowledge.Text = "Next >>";
                        if (AlertsCount < 2)
                            isAcknowlegeEnabled = false;
                    }
                    else
                    {
                        btnAcknowledge.Text = "Acknowledge";
                    }

                    // Whenever inhibiting does not apply, the Inhibit button acts as Close. For an
                    // inhibited alert the Settings button becomes "Enable".
                    if (CurrentAlert.IsAcknowledged || CurrentAlert.IsInhibited || CurrentAlert.IsStale || !CurrentAlert.CanBeInhibited)
                    {
                        btnInhibit.Text = "Close";
                        btnInhibit.Highlighted = true; // because it is an Acknowledge of some sort...
                        btnSettings.Text = (CurrentAlert.IsInhibited) ? "Enable" : "Settings";
                    }
                    else
                    {
                        btnInhibit.Text = "Inhibit";
                        btnInhibit.Highlighted = false;
                        btnSettings.Text = "Settings";
                    }

                    if (CurrentAlert.Type == AlertType.Adsb)
                        btnSettings.Enabled = false;
                    else
                        btnSettings.Enabled = true;
                }

                btnAcknowledge.Enabled = isAcknowlegeEnabled;
                Bitmap icon;
                if (CurrentAlert == null)
                {
                    DrawnPanel.BackColor = _severityBackColors[1];
                    BackColor = _severityBackColors[1];

                    icon = _acknowledgedIcons[0];
                }
                else
                {
                    DrawnPanel.BackColor = _severityBackColors[(byte)CurrentAlert.Severity];
                    BackColor = _severityBackColors[(byte)CurrentAlert.Severity];

                    if (CurrentAlert.IsStale)
                        icon = _staleIcon;
                    else if (CurrentAlert.IsAcknowledged)
                        icon = _acknowledgedIcons[(byte)CurrentAlert.Severity];
                    else
                        icon = _newIcons[(byte)CurrentAlert.Severity];
                }
                picStatusIcon.Image = icon;
            }
            catch (Exception ex)
            {
                Log.Warn("AlertsForm._UpdateButtons() - exception: {0}, {1}", Visible, ex.Message);
            }
        }


        /// <summary>
        /// A manual drag while expanded forgets the pre-expand Y, so collapsing does not jump the
        /// form back to it. A move still pending from expand is excluded.
        /// </summary>
        private void OnLocationChanged()
        {
                // If they moved the form manually while it was expanded, then we do not want
                // to reset the form back to its original position later on.
                if (IsExpanded && !_nextYLocation.HasValue) 
                    _prevYLocation = null;
        }

        private static Time _timeUntilInterfaceUnpaused = Time.Zero;

        /// <summary>
        /// Reading this clears the pause once its deadline passes. Setting it to true blocks input
        /// for 2200 ms.
        /// </summary>
        private static bool IsInterfacePaused
        {
            get
            {
                if (_timeUntilInterfaceUnpaused.Milliseconds == 0)
                    return false;

                if (Time.ApplicationTime >= _timeUntilInterfaceUnpaused)
                {
                    _timeUntilInterfaceUnpaused = Time.Zero;
                    return false;
                }
                return true;
            }
            set
            {
                // We pause the interface from doing anything right after switching to a new
                // alert because a legacy bug would sometimes cause our OK/ACK button to cause
                // the WRONG alert to be acknowledged.

                _timeUntilInterfaceUnpaused = (value)
                                                    ? Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + 2200)
                                                    : Time.Zero;
            }
        }

        private int? _nextYLocation;
        private int? _prevYLocation;
        private bool _isExpanded;

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                _isExpanded = value;
                _OnIsExpandedChanged();
            }
        }

        /// <summary>
        /// Hides the dialog, then resizes it and shows it again 70 ms later, skipping the re-show
        /// if the form was closed during the wait.
        /// </summary>
        private void _OnIsExpandedChanged()
        {
            // Quickly hide the form as-is and then show it at the 
            // correct size (expanded or shortened) a little later.
            UI.InvokeFromUI("AlertsForm.ExpandChanged", () => { _dialog.Hide(); });

            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(70), () =>
            {
                if (_wasClosed)
                    return;

                UI.InvokeFromUI("AlertsForm.ChangeExpand", _OnIsExpandedChanged_Now);

                _dialog.Show();
            });
        }

        private void _OnIsExpandedChanged_Now()
        {
            var ownerScreenPos = CurrentState.AppForm.PointToClient(new Point());

            int FORM_HEIGHT = (_isExpanded) ? _fullHeight : _shortenedHeight;
            Height = FORM_HEIGHT;

            if (_isExpanded)
            {
                _DrawForm();

                btnMoreInfo.Text = "-LESS-";
                // The number of pixels by which the expanded form would extend past the screen
                // bottom, counted with the owner's screen offset. When it is positive, the form is
                // scheduled to move up by that amount and its old Y is kept for restoring on
                // collapse.
                int vertBotSlop = 1 + (Top + _fullHeight + ownerScreenPos.Y) - Constants.Height;
                // If expanded form is too low, shift it up before finally showing it.
                if (vertBotSlop > 0 && Top <= Constants.Height + 20)
                {
                    _nextYLocation = Top - vertBotSlop;
                    _prevYLocation = Location.Y;
                }
                else
                {
                    _nextYLocation = null;
                }
            }
            else
            {
                btnMoreInfo.Text = "+MORE+";

                if (_prevYLocation != null)
                {
                    // Put back the original shortened location
                    _nextYLocation = _prevYLocation;
                    _prevYLocation = null;
                }

                _DrawForm();
            }
            SetFrame(this.Left, this.Top, this.Width, this.Height);
            Invalidate();
        }

        private static lorriRo.Alerting.AlertManager _alertsMgr;
        private static bool _isListDirty = true;
        internal static readonly List<Alert> _alerts = new List<Alert>();
        private static int _alertIndex = 0;

        /// <summary>
        /// CurrentAlert, the list and the index are static and shared across instances. They are
        /// always _alerts[_alertIndex] after _RefreshCurrentAlert, or null when the list is empty.
        /// </summary>
        public static Alert CurrentAlert;
        private static Alert _nextAlertToShow;
        private static int _unacknowledgedCount = 0;
        private static Time _lastUserInteractionTimeOnStaleAlert = Time.Zero;
        private Time _earliestTimeToRefreshExpandedContent;
        private Alert _lastExpandedAlert;

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        private void btnPrevious_Click(iControl btn, Point mousePos)
        {
            OnPreviousClick();
        }

        public void OnPreviousClick()
        {
            if (IsInterfacePaused)
                return;

            IsOpenedOnlyToAcknowledgeAlerts = false;

            _IncrementAlertIndex(-1);
        }

        private void btnNext_Click(iControl btn, Point mousePos)
        {
            OnNextClick();
        }

        public void OnNextClick()
        {
            if (IsInterfacePaused)
                return;

            IsOpenedOnlyToAcknowledgeAlerts = false;

            _IncrementAlertIndex(1);
        }

        private void btnAcknowledge_Click(iControl btn, Point mousePos)
        {
            OnAcknowledgeClick();

            HudModeController.NetNotify.OnAlertAcknowledge();
        }

        public void OnAcknowledgeClick()
        {
            if (IsInterfacePaused)
                return;

            // Compares against the button caption, so these checks depend on the exact strings set
            // in _UpdateButtons.
            if (btnAcknowledge.Text == "Close")
            {
                _wasClosedByUser = true;
                Close();
                return;
            }

            if (btnAcknowledge.Text == "Next >>" && !CurrentAlert.IsStale)
            {
                _IncrementAlertIndex(1);
                return;
            }

            _OnAcknowledgeCurrentAlert();
        }

        /// <summary>
        /// A positive duration inhibits until now plus the duration and then acknowledges. A zero
        /// duration re-enables the alert without acknowledging it.
        /// </summary>
        private void _InhibitDuration(Coordinate clickCoord, Point clickpoint, Time duration)
        {
            if (CurrentAlert != null)
            {
                if (duration.Milliseconds > 0)
                    CurrentAlert.InhibitionExpiration = Alert.CurrentTime + duration;
                else
                    CurrentAlert.InhibitionExpiration = Time.Zero;
            }

            if (duration.Milliseconds > 0)
                _OnAcknowledgeCurrentAlert(); // Else it closes immediately; there is a forced Re-inhibit when the alert clears.
        }

        private void btnInhibit_Click(iControl btn, Point mousePos)
        {
            if (IsInterfacePaused || CurrentAlert == null)
                return;

            if (btnInhibit.Text == "Close")
            {
                _wasClosedByUser = true;
                Close();
                return;
            }

            var screenPos = Platform.Instance.MousePosition;
            var clickCoord = CurrentState.AviationMap.GetCoordFromScreenXY(screenPos);
            var markerFile = Constants.ImagesDir + "Marker.png";

            var menu = new PopupMenu("Inhibit Options", clickCoord, screenPos, CurrentState.AppForm);

            // "Entire Flight" is implemented as a 4-hour inhibit.
            menu.AddItem("1 minute", markerFile, Time.FromMinutes(1), _InhibitDuration)
                .AddItem("5 minute", markerFile, Time.FromMinutes(5), _InhibitDuration)
                .AddItem("15 minute", markerFile, Time.FromMinutes(15), _InhibitDuration)
                .AddItem("Entire Flight", markerFile, Time.FromHours(4), _InhibitDuration);
            if (CurrentAlert.IsInhibited)
                menu.AddItem("Re-Enable Alert", markerFile, Time.Zero, _InhibitDuration);
            menu.Show();
        }

        private void btnSettings_Click(iControl btn, Point mousePos)
        {
            if (IsInterfacePaused)
                return;

            if (CurrentAlert == null)
                return;

            if (CurrentAlert.IsInhibited)
            {
                _InhibitDuration(Coordinate.Null, new Point(), Time.Zero);

                // Cannot be Acknowledged & then Inhibited - it would auto-close when
                // De-inhibited, which would be really annoying...
                if (CurrentAlert.IsAcknowledged)
                    CurrentAlert.IsAcknowledged = false;

                Invalidate();
                return;
            }

            var screenPos = Platform.Instance.MousePosition;
            Alert.PopSettingsMenu(CurrentAlert, screenPos);
        }

        private void btnMoreInfo_Click(iControl btn, Point mousePos)
        {
            IsExpanded = !IsExpanded;
        }

        /// <summary>
        /// Re-asserts topmost, and at most every 3 s calls Invalidate(true) to keep the form
        /// showing as open.
        /// </summary>
        public void KeepInFront()
        {
            _MakeTopMost();

            if (_isTimeToAutoInvalidate)
            {
                _isTimeToAutoInvalidate = false;
                _nextTimeToAutoInvalidate = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + 3000);

                Invalidate(true); // To remind device that this form is open
            }
            else
            {
                if (Time.ApplicationTime > _nextTimeToAutoInvalidate)
                    _isTimeToAutoInvalidate = true;
            }
        }

        private Time _nextTimeToAutoInvalidate = Time.MinimumValue;

        private bool _isTimeToAutoInvalidate = true;

        public void Invalidate(bool bringToFront)
        {
            if (_wasClosed)
                return;
        }

        public void Invalidate()
        {
            if (_wasClosed)
                return;
            // While _RefreshList is holding the manager lock, repaints are only recorded and are
            // not queued.
            if (_isInvalidateDeferred)
            {
                _wasInvalidateInvoked = true;
                return;
            }

            CurrentState.AviationMap.ExecuteOnNextTick(_DrawForm);
        }


        /// <summary>
        /// Wraps in both directions: stepping before the first alert goes to the last, and stepping
        /// past the last goes to the first.
        /// </summary>
        private void _IncrementAlertIndex(int increment)
        {
            _alertIndex += increment;
            if (_alertIndex < 0)
                _alertIndex = AlertsCount - 1;

            if (_alertIndex >= AlertsCount)
                _alertIndex = 0;

            _RefreshCurrentAlert();
            verticalScrollbar1.Value = 0; // Reset scroll to top
            Invalidate();
        }

        /// <summary>
        /// Acknowledges the current alert, then steps to the next alert, or removes it if stale.
        /// The form closes when no alerts remain, or when it is collapsed and nothing is left
        /// unacknowledged.
        /// </summary>
        private void _OnAcknowledgeCurrentAlert()
        {
            try
            {
                if (CurrentAlert == null)
                    return;

                bool wasAcknowledged = CurrentAlert.IsAcknowledged;
                if (!wasAcknowledged)
                {
                    Log.Info("User Acknowleding current Alert: {0}", CurrentAlert);
                    // Kept in step with _AddAlert's count, so this counter drops only the first
                    // time an alert is acknowledged.
                    _unacknowledgedCount--;
                    CurrentAlert.SetAcknowledged();
                }

                if (CurrentAlert.IsStale)
                    _RemoveAlert("AckStale", CurrentAlert);
                else
                    _IncrementAlertIndex(1);

                if (!wasAcknowledged)
                    _NavigateToNextUnacknowledgedAlert();

                if (CurrentAlert == null)
                {
                    _wasClosedByUser = true;
                    Close();
                }

                if (_unacknowledgedCount <= 0 && IsExpanded == false)
                {
                    _wasClosedByUser = true;
                    Close();
                }

                Invalidate();
            }
            catch (Exception ex)
            {
                Log.WarnLimited("_OnAcknowledgeCurrentAlert() - exception: {0}", ex);
            }
        }

        /// <summary>
        /// Steps forward at most AlertsCount-1 times, stopping at the first alert not yet
        /// acknowledged, so it can never loop endlessly.
        /// </summary>
        private void _NavigateToNextUnacknowledgedAlert()
        {
            _RefreshCurrentAlert();
            if (_unacknowledgedCount > 0 && CurrentAlert != null && CurrentAlert.IsAcknowledged)
            {
                int count = AlertsCount;
                for (int i = 1; i < count; ++i)
                {
                    if (!CurrentAlert.IsAcknowledged)
                        break;
                    _IncrementAlertIndex(1);
                }
            }
        }

        public static int AlertsCount
        {
            get { return _alerts.Count; }
        }

        /// <summary>
        /// Must run before the first ShowInstance. It subscribes to manager updates and loads every
        /// status icon.
        /// </summary>
        public static void Initialize()
        {
            _alertsMgr = lorriRo.Alerting.AlertManager.Instance;
            _alertsMgr.AlertsUpdated += _alertsMgr_AlertsUpdated;

            _newIcons = _LoadStatusIcons(isAcknowledged: false);
            _acknowledgedIcons = _LoadStatusIcons(isAcknowledged: true);
            _staleIcon = _LoadImage("Stale");
        }

        private static void _alertsMgr_AlertsUpdated()
        {
            _isListDirty = true;

            _RefreshList(forced: false);

            InvalidateForm();
        }

        private static bool _IsInvalidateDeferred
        {
            set
            {
                if (ActiveInstance != null)
                    ActiveInstance._isInvalidateDeferred = value;
            }
        }

        /// <summary>
        /// Rebuilds the list from the manager's unacknowledged, acknowledged and inhibited lists in
        /// that order, while holding the manager lock for up to 300 ms. Repaints are deferred until
        /// it finishes.
        /// </summary>
        private static void _RefreshList(bool forced)
        {
            // If forced, we refresh the list from the AlertManager's list
            // even if our local cached list wasn't told it was dirty.
            // This happens the first time we show the form for each session.

            if (!forced && (_isListDirty == false))
                return;
            _isListDirty = false;

            try
            {
                _IsInvalidateDeferred = true;

                Lock.Execute(_alertsMgr.Lock, "AlertsForm._RefreshList", () =>
                {
                    _AddAlerts(_alertsMgr.UnacknowledgedAlerts, _alertsMgr.AcknowledgedAlerts, _alertsMgr.InhibitedAlerts);

                    // Auto-navigate to any new alerts that are added that we have not acknowledged
                    if (CurrentAlert != null)
                    {
                        if (_nextAlertToShow != null)
                        {
                            int targetIndex = -1;
                            for (int i = 0; i < AlertsCount; ++i)
                            {
                                if (_alerts[i] == _nextAlertToShow)
                                    targetIndex = i;
                            }
                            if (targetIndex >= 0)
                            {
                                var nextSeverity = _nextAlertToShow.Severity;
                                // Jumps only to a pending alert of Warning severity or higher that
                                // outranks the one on screen. Input is then paused, so a tap meant
                                // for the old alert cannot acknowledge the new one.
                                if (((byte)nextSeverity >= (byte)AlertSeverity.Warning) &&
                                    (nextSeverity > CurrentAlert.Severity))
                                {
                                    _alertIndex = targetIndex;
                                    _RefreshCurrentAlert();

                                    InvalidateForm();
                                    IsInterfacePaused = true;
                                }
                            }
                            _nextAlertToShow = null;
                        }

                        // Don't reset the index if they adjusted it by hand.
                        for (int i = AlertsCount - 1; i >= 0; i--)
                        {
                            if (i == _alertIndex)
                                continue; // User is currently viewing this alert; don't edit it...

                            var alert = _alerts[i];
                            if (alert.IsStale)
                                _RemoveAlert("RefreshL-Stale", alert);
                        }
                    }
                }, 300);
            }
            finally { _IsInvalidateDeferred = false; }
        }

        private static void _RemoveAlert(string reason, Alert alert)
        {
            Lock.Execute(_alertsMgr.Lock, "AlertsForm._RemoveAlert", () =>
            {
                Log.Info("AlertsForm.RemoveAlert(): {0}, {1}", reason, alert);

                int pos = _alerts.IndexOf(alert);
                if (pos >= 0)
                {
                    _alerts.RemoveAt(pos);

                    if (!alert.IsAcknowledged)
                        _unacknowledgedCount--;

                    // Removing an entry before the viewed one moves the index back by one so the
                    // same alert stays current.
                    if (pos < _alertIndex)
                        _alertIndex--; // Make sure Current Alert matches what the user was looking at...

                    // Fix the sort indices of the remaining alerts
                    for (int i = 0; i < AlertsCount; i++)
                        _alerts[i].SortIndex = i;

                    _RefreshCurrentAlert();
                    InvalidateForm();
                }
            }, 300);
        }

        private static void InvalidateForm()
        {
            if (ActiveInstance != null)
                ActiveInstance.Invalidate();
        }

        /// <summary>
        /// Recounts the unacknowledged alerts from scratch. Alerts already in _alerts are not added
        /// twice, but each one is still counted.
        /// </summary>
        private static void _AddAlerts(params List<Alert>[] lists)
        {
            // First need to make sure they are in the correct order
            // When adding, if the one before it has a higher priority than us, then
            // just before adding it to our list, resort our list and then add the alert.

            _unacknowledgedCount = 0;
            foreach (var alertList in lists)
            {
                _ReverseSortAlerts(alertList);

                foreach (var alert in alertList)
                    _AddAlert(alert);
            }
        }

        /// <summary>
        /// Skips the sort when the list is already in order. List.Sort is not stable, so this also
        /// keeps the order of equal priorities in that case.
        /// </summary>
        private static void _ReverseSortAlerts(List<Alert> list)
        {
            if (list.Count < 2)
                return;

            bool needsResorting = false;
            Alert previous = list[0];
            for (int i = 1; i < list.Count; i++)
            {
                var current = list[i];
                if (_ReverseCompareAlertPriority(previous, current) > 0)
                {
                    needsResorting = true;
                    break;
                }
                previous = current;
            }
            if (needsResorting)
                list.Sort(_ReverseCompareAlertPriority);
        }

        /// <summary>
        /// Comparer that puts the highest Priority.Level first. Equal levels compare as 0, so
        /// List.Sort may reorder them.
        /// </summary>
        private static int _ReverseCompareAlertPriority(Alert first, Alert second)
        {
            if (first.Priority.Level == second.Priority.Level)
                return 0;

            if (first.Priority.Level < second.Priority.Level)
                return 1; // Reverse the sorting to higher priority is FIRST in the list (not last)

            return -1;
        }

        private static void _AddAlert(Alert alert)
        {
            // Stale alerts are never added, though ones already listed stay until removed.
            if (alert.IsStale)
                return;

            if (!_alerts.Contains(alert))
            {
                alert.SortIndex = AlertsCount;
                _alerts.Add(alert);
            }

            if (!alert.IsAcknowledged)
                _unacknowledgedCount++;

            // Add code to automatically navigate to the latest alert, under certain conditions...
            if (alert.IsNew && // First time this alert has been seen
                !alert.IsAcknowledged && // Don't auto-open the window to a silenced alert.
                CurrentAlert != null && // The new form is being added while a previous form is also open (happens frequently on first display).
                (byte)alert.Severity >= (byte)AlertSeverity.Warning && // Warning or higher
                alert.Priority.Level > CurrentAlert.Priority.Level) // But we are already used to seeing the more urgent alert.
            {
                if (_nextAlertToShow != null)
                {
                    // If there's already one pending, check if this is even more severe.
                    // If so, replace the pending alert with this one...
                    if (alert.Priority.Level > _nextAlertToShow.Priority.Level)
                        _nextAlertToShow = alert;
                }
                else
                    _nextAlertToShow = alert;
            }

            if (alert.IsNew)
                alert.IsNew = false;
        }

        /// <summary>
        /// Clamps the index into range and selects that alert. When the alert changes, it scrolls
        /// to the top, restarts the stale timer and removes the previous alert if it was stale.
        /// </summary>
        private static void _RefreshCurrentAlert()
        {
            if (_alerts.Count == 0)
            {
                Log.Info("AlertsForm() - No Active Alerts to be shown.");
                CurrentAlert = null;
                return;
            }

            var priorAlert = CurrentAlert;

            _alertIndex = MathUtil.Clamp(_alertIndex, 0, AlertsCount - 1);

            CurrentAlert = _alerts[_alertIndex];
            if (CurrentAlert != priorAlert)
            {
                if (ActiveInstance != null)
                    ActiveInstance.verticalScrollbar1.Value = 0;

                Log.Info("AlertsForm Current: {0}", CurrentAlert);
                _lastUserInteractionTimeOnStaleAlert = Time.Zero;

                // We dwell on a stale alert for long enough to view it, and then we remove it.
                if (priorAlert != null && priorAlert.IsStale)
                    _RemoveAlert("RefreshC-Stale", priorAlert);
            }
        }
    }
}
