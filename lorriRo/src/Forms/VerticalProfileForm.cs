/*
 * Shows a moveable vertical-profile window for the path ahead of the aircraft, plus a scrolling
 * detail page for one FBO. The profile form keeps a private two-waypoint route. Each redraw moves
 * that route's start to the current GPS position and its end along the current course, then drives
 * a renderer through its sky, terrain, weather and projection layers into a picture box. The
 * renderer is static, so all profile windows share it and it outlives any one window. Redraws come
 * from construction, showing, zoom presses, the renderer's own refresh callback and a 200 ms timer
 * that forces one every 1.2 s. The FBO page lays out its rows top to bottom by threading a running
 * y coordinate through its helpers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using static lorriRo.RouteData;
using lorriRo.MapControls;
using lorriRo.Elevations;
using lorriRo.Controls;


namespace lorriRo.Forms
{
    /// <summary>
    /// Profile window. Only the static Show method can create it, and it records the newest window
    /// in ActiveInstance.
    /// </summary>
    class VerticalProfileForm : iForm, IVerticalProfileView
    {
        public const int RoundingPrecisionFeet = 500;

        /// <summary>
        /// The steps run in order: build the scratch route, size and place the dialog, wire the
        /// picture box, start the timer, bind the shared renderer, then draw once. The first draw
        /// needs RendererBox and the zoom buttons, which the layout method creates.
        /// </summary>
        protected VerticalProfileForm(IForm owner)
            : base(owner, false)
        {
            // The scratch plan exists only to feed the renderer a route. Its two waypoints are
            // moved on every draw, so their starting positions only have to be valid.
            _tempPlan = new FlightPlan { Name = "VPF.Temp" };
            this._route = _tempPlan.Route;
            _route.Capacity = 2;
            // Both waypoints get the same 40000 ft target and expected altitude, so the scratch
            // route stays level.
            var trueAlt = Altitude.FromFeet(40000);
            _route.AddRange(new[]
                {
                    new Waypoint(_route, GPS.Instance.ProjectedLocation) { _TargetAltitudeSet = trueAlt, TargetAltitude = trueAlt, ExpectedAltitude = trueAlt, IsInFlightOrigin = true },
                    new Waypoint(_route, GPS.Instance.ProjectedLocation + Coordinate.FromDegrees(0, 1, true)) { _TargetAltitudeSet = trueAlt, TargetAltitude = trueAlt, ExpectedAltitude = trueAlt }
                });

            // Right-aligns the dialog against the screen width, with 8 px to spare for the frame.
            int locX = Constants.Width - (RendererSize.Width + 8);
            int locY = 42; // right below the horiz profile icon
            {
                var vpc = VerticalProfileControl.Instance;
                if (vpc != null)
                {
                    // Stacks the window just under the profile control when that control sits near
                    // the top. For example, a control at Y=40 gives 42, and a control at Y=200
                    // falls back to 2.
                    locY = vpc.Location.Y < 120 ? vpc.Location.Y + 2 : 2;
                }
            }

            if (Constants.IsCompactLayout && Constants.IsPortraitMode)
                OnConstruct_WinCompact_Portrait(locX, locY);
            else
                OnConstruct_WinCompact_Portrait(locX, locY);

            CloseButton.Highlighted = true;

            // A click on the graph jumps the map to that distance ahead (see RendererBox_Click).
            // The drag hook also lets the graph move the window.
            RendererBox.IsClickable = true;
            RendererBox.Click += RendererBox_Click;

            MakeControlAbleToDragForm(RendererBox);

            // The tick handler throttles real redraws to one per 1200 ms, so the 200 ms interval
            // only sets how quickly a due refresh is noticed.
            _timer = UI.Instance.CreateTimer("VerticalProfileUpdater", 200, timer_Tick);
            _timer.Enabled = true;
            _PrepareRenderer();
            _DrawForm("Construct");
            _OnConstruct();
            iControl.SetFontDependencies(ZoomInButton, ZoomOutButton, SettingsButton, CloseButton);
        }

        /// <summary>
        /// Turns a horizontal click position into a distance ahead, finds the point that far along
        /// the current course, crops the map to own-ship plus that point, then closes this window.
        /// </summary>
        void RendererBox_Click(iControl ctrl, Point clickPoint)
        {
            // The pixel offset is measured from the graph's zero-distance margin and cast to
            // double before dividing, so there is no integer truncation. For example, box left 4,
            // margin 40, click X 244 and width 400 give 200/400 of the graph's width distance,
            // which is 10 NM when the graph spans 20 NM.
            var distTP = Distance.FromNauticalMiles((double)(clickPoint.X - RendererBox.Left - s_Renderer.LeftMarginPixels_ZeroDistance)
                / s_Renderer.Size.Width * s_Renderer.GraphWidthDistance.InNauticalMiles);
            var coordTP = CurrentState.PersistentState.CurrentLocation.FindCoordinateAtDistanceAndBearing(distTP, CurrentState.PersistentState.CurrentCourse);
            global::lorriRo.AviationMap.Instance.CropScreenToOwnshipAndPoint(coordTP, true, "airspace", 12);
            Close();
        }

        /// <summary>
        /// The renderer's data cast to the current-projection type. Zoom limits and the zoom index
        /// are read and written through this property.
        /// </summary>
        public RouteData.RouteData_CurrentProjection RouteData { get { return s_Renderer.Data as RouteData.RouteData_CurrentProjection; } }
        public static VerticalProfileForm ActiveInstance { get; private set; }

        /// <summary>
        /// Sets ActiveInstance before Show so callers can reach the new window at once. _OnShowing
        /// sets it again.
        /// </summary>
        public static VerticalProfileForm Show(IForm owner)
        {
            ActiveInstance = new VerticalProfileForm(owner);
            ActiveInstance.Show();
            return ActiveInstance;
        }

        /// <summary>
        /// Computed once per process. Both the dialog size and the picture box size derive from it.
        /// </summary>
        public static Size RendererSize = VerticalProfileRenderer.GetFullSize(false);
        public iPictureBox RendererBox;

        /// <summary>
        /// Holding a zoom button repeats the click at 350 ms steps. The built-in click sound is off
        /// because _ModifyZoom plays its own click only when the zoom actually changes.
        /// </summary>
        private void _ConfigureZoomButton(iButton btn)
        {
            btn.RaiseClickWhenHeldDown = true;
            btn.IsClickSoundEnabled = false;
            btn.DelayForSecondResponse = 350;
            btn.DelayForThirdResponse = 350;
        }


        iButton ZoomInButton, ZoomOutButton, CloseButton, SettingsButton;

        /// <summary>
        /// Lays out the graph with one row of four equal buttons beneath it. Zoom and close
        /// handlers depend on the fields assigned here.
        /// </summary>
        private void OnConstruct_WinCompact_Portrait(int locX, int locY)
        {
            // Shrinks the title bar before ConfigureMoveableDialog uses it for the dialog height.
            TitlebarHeight -= 10;
            ConfigureMoveableDialog(locX, locY, RendererSize.Width + 8, TitlebarHeight + RendererSize.Height + iButton.StandardHeight + 12, "Vertical Profile");
            RendererBox = AddControl(new iPictureBox(new Rectangle(4, _titleBar.Bottom + 2, RendererSize.Width, RendererSize.Height), iBrushes.Black, null, null));

            int rowY = RendererBox.Bottom + 3;

            const int pad = 6;

            int pushX = pad;
            // Four buttons share the width left after five 6 px gaps. For example, a width of 408
            // gives (408 - 30) / 4 = 94 px per button.
            int pushWidth = (Width - 5 * pad) / 4;

            ZoomInButton = AddButton("Zoom In", pushX, rowY, pushWidth, btnZoomIn_Click);
            pushX = ZoomInButton.Right + pad;
            ZoomOutButton = AddButton("Zoom Out", pushX, rowY, pushWidth, btnZoomOut_Click);
            _ConfigureZoomButton(ZoomInButton);
            _ConfigureZoomButton(ZoomOutButton);

            pushX = ZoomOutButton.Right + pad;
            SettingsButton = AddButton("Layers", pushX, rowY, pushWidth, btnLayers_Click);

            pushX = SettingsButton.Right + pad;
            CloseButton = AddButton("Close", pushX, rowY, pushWidth, btnClose_Click);
        }

        private void OnConstruct(int locX, int locY)
        {
            var w = RendererSize.Width + 165;
            if (w > (Constants.Width - 4))
                w = Constants.Width - 4;
            w = (w >> 1) << 1;
            int h = RendererSize.Height + TitlebarHeight + 5;
            ConfigureMoveableDialog(locX, locY, w, h, "Vertical Profile");
            RendererBox = AddControl(new iPictureBox(new Rectangle(2, _titleBar.Bottom + 2,
                RendererSize.Width, RendererSize.Height), iBrushes.Black, null, null));

            int leftX = RendererSize.Width + 7;
            int leftY = _titleBar.Bottom + 15;

            int btnHeight = iButton.StandardHeight + 5;
            int pad2 = btnHeight + 10;
            int btnWidth = 150;

            ZoomInButton = AddButton("Zoom In", leftX, leftY, btnWidth, btnZoomIn_Click);
            ZoomInButton.Height = btnHeight;
            leftY += pad2;
            ZoomOutButton = AddButton("Zoom Out", leftX, leftY, btnWidth, btnZoomOut_Click);
            ZoomOutButton.Height = btnHeight;
            _ConfigureZoomButton(ZoomInButton);
            _ConfigureZoomButton(ZoomOutButton);

            leftY += pad2;
            SettingsButton = AddButton("Highlights", leftX, leftY, btnWidth, btnLayers_Click);
            SettingsButton.Height = btnHeight;

            leftY += pad2;
            CloseButton = AddButton("Close", leftX, leftY, btnWidth, btnClose_Click);
            CloseButton.Height = btnHeight;
        }

        private void btnClose_Click(iControl ctrl, Point mousePos)
        {
            this.Close();
        }

        /// <summary>
        /// Offsets the click point by the form's Left/Top before handing it to the renderer's
        /// layers menu.
        /// </summary>
        private void btnLayers_Click(iControl ctrl, Point mousePos)
        {
            mousePos.X += this.Left;
            mousePos.Y += this.Top;
            s_Renderer.Layers.ShowLayersMenu(mousePos);
        }


        /// <summary>
        /// Zooming in lowers the zoom index and zooming out raises it. Each press redraws at once
        /// instead of waiting for the timer.
        /// </summary>
        private void btnZoomIn_Click(iControl ctrl, Point mousePos)
        {
            _ModifyZoom(-1);
            _DrawForm("ZoomIn");
            Invalidate();
        }

        private void btnZoomOut_Click(iControl ctrl, Point mousePos)
        {
            _ModifyZoom(1);
            _DrawForm("ZoomOut");
            Invalidate();
        }

        /// <summary>
        /// Reads the index back after assigning it. If the assignment leaves the stored value
        /// unchanged, the press stays silent.
        /// </summary>
        private void _ModifyZoom(int delta)
        {
            var oldIndex = RouteData.ZoomIndex;
            RouteData.ZoomIndex += delta;
            if (oldIndex != RouteData.ZoomIndex)
                Platform.Instance.PlayClick();
        }

        /// <summary>
        /// The timer may still fire after disposal, so it stops and disposes itself on the first
        /// tick that sees a disposed form.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            if (IsDisposed)
            {
                this._timer.Enabled = false;
                this._timer.Dispose();
                return;
            }

            // No forced redraws happen while the map is in quick-draw mode. Otherwise a redraw
            // runs at most once per 1200 ms of application time.
            if (!CurrentState.AviationMap.QuickDrawMode)
            {
                if (Time.ApplicationTime > _forcedRefreshTime)
                {
                    _forcedRefreshTime = Time.ApplicationTime + Time.FromMilliseconds(1200);
                    EnsureDrawForm("TimeTick");
                }
            }
        }


        /// <summary>
        /// Hides the map's context options whenever this window appears.
        /// </summary>
        protected override bool _OnShowing()
        {
            ActiveInstance = this;
            UI.Instance.HideContextOptions();
            return base._OnShowing();
        }

        /// <summary>
        /// Clears ActiveInstance only when it still points here, so disposing an older window never
        /// erases a newer one.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (ActiveInstance == this)
                ActiveInstance = null;

            base.Dispose(disposing);
            if (_timer != null)
            {
                _timer.Enabled = false;
                _timer.Dispose();
            }
        }

        /// <summary>
        /// Static so the last closed position survives between windows. _OnShown moves a new window
        /// back to it.
        /// </summary>
        static Point? _lastScreenLocation;
        protected override void _OnClosed()
        {
            _lastScreenLocation = this.Location;
            base._OnClosed();
            // Closing always disposes, which stops the timer and releases ActiveInstance.
            this.Dispose();
        }


        /// <summary>
        /// Shared by every profile window and never discarded here. Its state, including zoom and
        /// layers, therefore carries over from one opening to the next.
        /// </summary>
        protected static VerticalProfileRenderer s_Renderer;
        /// <summary>
        /// Creates the renderer on first use only. On every call it rebinds the refresh callback
        /// and the image to this window, so the shared renderer always paints into the current
        /// picture box.
        /// </summary>
        private void _PrepareRenderer()
        {
            if (s_Renderer == null)
            {
                Size size = RendererSize;
                s_Renderer = new VerticalProfileRenderer(RouteType.CurrentProjection, size,
                    VerticalProfileRenderer.SizeRatingType.FullForm, 0);
                // Passes 300 * 20 ft as the renderer's MinMaxElevation.
                s_Renderer.MinMaxElevation = Altitude.FromFeet(300 * 20);
                s_Renderer.WeatherR.UseLeftPixelOffset = true;
            }
            s_Renderer.RefreshForm = EnsureDrawForm;
            RendererBox.Image = s_Renderer.FinalImage;
            RendererBox.Height = s_Renderer.FinalImage.Height;
            RendererBox.Width = s_Renderer.FinalImage.Width;

        }



        /// <summary>
        /// Repeats _PrepareRenderer because the renderer is static and may have been bound to
        /// another window since construction.
        /// </summary>
        protected override void _OnShown()
        {
            _PrepareRenderer();
            if (_lastScreenLocation.HasValue)
                this.Location = _lastScreenLocation.Value;
            _initialFrame = new Rectangle(Frame.X, Frame.Y, Frame.Width, Frame.Height);
            _DrawForm("OnShown");
            base._OnShown();
        }

        protected override void _OnWindowsPainting()
        {
            base._OnWindowsPainting();
        }

        /// <summary>
        /// After painting, pushes an open alerts window back in front so the profile never covers
        /// it.
        /// </summary>
        protected override void _OnWindowsPainted()
        {
            base._OnWindowsPainted();
            if (s_Renderer != null)
            {
                if (AlertsForm.ActiveInstance != null)
                    AlertsForm.ActiveInstance.KeepInFront();
            }
        }

        /// <summary>
        /// Default of three attempts in total: one immediate try and up to two retries.
        /// </summary>
        protected void EnsureDrawForm(string reason)
        {
            EnsureDrawForm(reason, 3);
        }

        /// <summary>
        /// Each failed draw schedules another try 70 ms later. Starting from 3, the count goes 3 →
        /// 2 (retry) → 1 (retry) → 0, and a warning is logged after the third failure.
        /// </summary>
        protected void EnsureDrawForm(string reason, int triesLeft)
        {
            if (_DrawForm(reason))
                return;
            if (--triesLeft > 0)
            {
                Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(70), () =>
                {
                    EnsureDrawForm(reason, triesLeft);
                });
                return;
            }
            Log.WarnLimited("VPF - failed EnsureDrawForm: {0}", reason);
        }

        /// <summary>
        /// Returns false, with nothing drawn, when the renderer is missing or not ready.
        /// EnsureDrawForm relies on that result to decide whether to retry.
        /// </summary>
        protected bool _DrawForm(string reason)
        {
            {
                if (s_Renderer == null)
                    return false;

                if (!s_Renderer.CanRenderNow)
                {
                    return false;
                }

                s_Renderer.RenderSky();

                // Re-anchors the scratch route each draw. The start goes to the projected
                // position, and the end goes the renderer's covered distance ahead on the course,
                // with a course of zero when GPS has none.
                var ownPos = GPS.Instance.ProjectedLocation;
                var ownCrs = GPS.Instance.Course.HasValue ? GPS.Instance.Course.Value : Angle.Zero;
                _route[0].Location = ownPos;
                var distCovered = s_Renderer.Data.DistanceCovered;
                var otherPt = ownPos.FindCoordinateAtDistanceAndBearing(distCovered, ownCrs);
                _route[1].Location = otherPt;
                // The departure time is stamped with the current UTC time and the route data
                // recomputed, so any time-dependent weather is taken for now.
                _route.Plan.SetDepartureTimeUTC("Temp-VPF.DrawForm", Time.UtcNow);
                _route.UpdateRouteData();

                // Layer order matters here. The weather renderer gets the route, clouds are drawn
                // with true before the main render and with false after it, then winds, then
                // DrawFR, then the projection overlay.
                var wr = s_Renderer.WeatherR;
                wr.Route = _route;
                wr.RenderClouds(true);
                s_Renderer.Render(true, false, false);
                wr.RenderClouds(false);
                wr.RenderWinds();
                wr.DrawFR();

                var cs = s_Renderer.CurrentProjection;
                if (cs != null)
                    cs.Render();

                // Marks the image changed so the picture box repaints it.
                RendererBox.Image.IsDirty = true;

                DrawnPanel.Draw("DrawTerrain");

                // The buttons are disabled at the zoom index limits. For example, at MinZoomIndex
                // Zoom In greys out.
                ZoomInButton.Enabled = this.RouteData.ZoomIndex > this.RouteData.MinZoomIndex;
                ZoomOutButton.Enabled = this.RouteData.ZoomIndex < this.RouteData.MaxZoomIndex;
                return true;
            }
        }

        /// <summary>
        /// The scratch plan and its route list, owned by this window and rebuilt for every window.
        /// </summary>
        private FlightPlan _tempPlan;
        private WaypointList _route;

        ITimer _timer;
        Time _forcedRefreshTime;
    }



    /// <summary>
    /// Full-screen, read-only detail page for one FBO. Rows go into a scrolling panel, with a back
    /// button below it.
    /// </summary>
    class ViewFBOForm : iForm, IVerticalProfileView
    {
        public ViewFBOForm(IForm owner, FBO.Info fbo, Airport.Header airport)
            : base(owner, false)
        {
            _fbo = fbo;
            _airport = airport;

            OnConstruct();
        }

        FBO.Info _fbo;
        Airport.Header _airport;

        /// <summary>
        /// Builds every row in order inside MainScrollPanel. locY is reset to 2 for panel-relative
        /// positions once the panel exists.
        /// </summary>
        private void OnConstruct()
        {
            SetFullSizeFrame(0);
            TitlebarText = "FBO: " + _fbo.FBOCompanyName + " (" + _fbo.AirportID + ")";
            this._titleBar.Height += 15;
            this._titleBarCloseButton.Height += 15;

            // The row height scales with the font factor. For example, a factor of 1.5 gives 39
            // px.
            _rowHeight = (int)Math.Round(26 * iFonts.FontSizeFactor);

            int locX = 2;
            int locY = _titleBar.Bottom + 2;
            // The panel's height leaves 20 px plus one standard button height free for the back
            // button.
            int Height2 = Height - locY - 20 - iButton.StandardHeight;
            MainScrollPanel = new ScrollablePanel(this, locX, locY, Width - 2 * locX, Height2, true, true);
            if (CurrentState.IsNightMode)
                MainScrollPanel.BackColor = iColors.Gray_Darker2;
            locY = 2;
            _AddDataLine("Manager", _fbo.FBOManager, ref locY);
            // Adds an empty value box 10 px taller, then lays a call button over it, inset 5 px
            // horizontally and 3 px vertically on each side.
            var phoneTB = _AddDataLine("Phone#", "", ref locY, 10);
            var phoneBounds = new Rectangle(phoneTB.Location.X, phoneTB.Location.Y, phoneTB.Width, phoneTB.Height);
            phoneBounds.X += 5;
            phoneBounds.Y += 3;
            phoneBounds.Height -= 6;
            phoneBounds.Width -= 10;
            var phoneBtn = MainScrollPanel.AddControl(new iButton("Call: " + _fbo.FBOPhoneNumber, phoneBounds));
            phoneBtn.Click += AirportInfoDisplay.DialPhoneButton_Clicked;
            phoneBtn.Tag = this;
            phoneBtn.Highlighted = true;

            // The Unicom and Arinc rows appear only when they have text.
            if (!string.IsNullOrEmpty(_fbo.Unicom))
                _AddDataLine("Unicom", _fbo.Unicom, ref locY);
            if (!string.IsNullOrEmpty(_fbo.Arinc))
                _AddDataLine("Arinc", _fbo.Arinc, ref locY);
            // The rating box shows "Not rated" only when FBORating50 is zero or less. Otherwise it
            // stays blank and star icons are drawn over it.
            var s = (_fbo.FBORating50 > 0) ? "" : "Not rated";
            var tbRating = _AddDataLine("Rating", s, ref locY);
            if (_fbo.FBORating50 > 0)
            {
                // Star icons load on first use and are then shared.
                if (FBO.StarIconFilled == null)
                    FBO.LoadIcons();
                int yOffset = (tbRating.Height - FBO.StarIconFilled.Height) / 2;
                locX = tbRating.Left + 7;
                int w = FBO.StarIconFilled.Width;
                int h = FBO.StarIconFilled.Height;
                int starsX10 = _fbo.Rating10;
                // Draws five stars at odd steps 1, 3, 5, 7 and 9. A step equal to Rating10 is
                // half, a step above it is blank, and the rest are filled. For example, 7 gives
                // three filled stars, one half and one blank, while 8 gives four filled and one
                // blank.
                for (var starNum = 1; starNum <= 9; starNum += 2, locX += (FBO.StarIconFilled.Width + 1))
                {
                    var icon = new iPictureBox(new Rectangle(locX, tbRating.Top + yOffset, w, h), null, null, null);
                    icon.AlphaBitmap = FBO.StarIconFilled;
                    if (starNum == starsX10)
                        icon.AlphaBitmap = FBO.StarIconHalf;
                    else if (starsX10 < starNum)
                        icon.AlphaBitmap = FBO.StarIconBlank;
                    MainScrollPanel.AddControl(icon);
                }
            }

            // Each fuel line is skipped when its price is zero (see _AddFuelPrice).
            var prices = _fbo.Prices;
            _AddFuelPrice("100LL(Self)", prices.Self100LL, ref locY);
            _AddFuelPrice("100LL(Full)", prices.Full100LL, ref locY);
            _AddFuelPrice("JETA(Self)", prices.SelfJETA, ref locY);
            _AddFuelPrice("JETA(Full)", prices.FullJETA, ref locY);
            _AddFuelPrice("JETA-P(Self)", prices.SelfJETAPRIST, ref locY);
            _AddFuelPrice("JETA-P(Full)", prices.FullJETAPRIST, ref locY);
            _AddFuelPrice("8087(Self)", prices.Self8087, ref locY);
            _AddFuelPrice("8087(Full)", prices.Full8087, ref locY);
            _AddFuelPrice("MOGAS(Self)", prices.SelfMOGAS, ref locY);
            _AddFuelPrice("MOGAS(Full)", prices.FullMOGAS, ref locY);

            var dt = prices.LastReportDate.ToString("MMM dd") + " (" + prices.DaysOld + " days ago)";
            _AddDataLine("Last Updated", dt, ref locY);
            // Fonts are linked in two batches: the data-line labels plus "Services" here, then the
            // service labels after both columns. Clearing the list between batches keeps them
            // apart.
            var lblServices = MainScrollPanel.AddControl(new iLabel("Services", new Rectangle(5, locY, 200, _rowHeight), FontAlign.Left, s_LabelFont));
            _linkedLabels.Add(lblServices);
            locY += _rowHeight + _rowSpace;
            iControl.SetFontDependencies(_linkedLabels.ToArray());
            _linkedLabels.Clear();
            // Check icons load once from disk and are shared by every FBO page.
            if (s_CheckIcon == null)
            {
                string dir = Constants.ImagesDir + "FboRatings/fbo-service_";
                s_CheckIcon = new AlphaBitmap(dir + "yes.png", dir + "yes_mask.png", false);
                s_UncheckedIcon = new AlphaBitmap(dir + "no.png", dir + "no_mask.png", false);
            }

            // The bordered box is sized for 8 rows of icons plus 10 px, which matches the longer
            // left column.
            var panelTop = MainScrollPanel.AddControl(new iPanel(new Rectangle(10, locY, MainScrollPanel.Width - 15, 10 + (s_CheckIcon.Height + _rowSpace) * 8), null));
            panelTop.BorderPen = (CurrentState.IsNightMode) ? iPens.Lighter2Gray_Width2 : iPens.Black_Width2;

            locY += _rowSpace;
            const int yBig = 145;
            // Both columns start at this y. The second column resets locY to it so the rows line
            // up.
            int topOfList = locY;
            locX = 15;
            _AddService("Catering", _fbo.Catering, locX, yBig, ref locY);
            _AddService("Weather", _fbo.Weather, locX, yBig, ref locY);
            _AddService("Public Phone", _fbo.PublicPhone, locX, yBig, ref locY);
            _AddService("Internet Acc", _fbo.InternetAccess, locX, yBig, ref locY);
            _AddService("Broadband", _fbo.Broadband, locX, yBig, ref locY);
            _AddService("Hangars", _fbo.Hangars, locX, yBig, ref locY);
            _AddService("Tiedown", _fbo.Tiedown, locX, yBig, ref locY);
            var tg = _AddService("Psgr Terminal", _fbo.PassengerTerminal, locX, yBig, ref locY);

            // The right column begins past the left column's final label, offset by a further 15
            // px.
            locX += tg.Right + 15;
            locY = topOfList;
            _AddService("Parking", _fbo.Parking, locX, yBig, ref locY);
            _AddService("Pilot Lounge", _fbo.PilotLounge, locX, yBig, ref locY);
            _AddService("Restrooms", _fbo.Restrooms, locX, yBig, ref locY);
            _AddService("Courtesy Car", _fbo.CourtesyCar, locX, yBig, ref locY);
            _AddService("Repairs", _fbo.Repairs, locX, yBig, ref locY);
            _AddService("Rental Cars", _fbo.RentalCars, locX, yBig, ref locY);
            _AddService("Crew Cars", _fbo.CrewCars, locX, yBig, ref locY);

            iControl.SetFontDependencies(_linkedLabels.ToArray());
            _linkedLabels.Clear();
            locY = panelTop.Bottom + 5;
            // The database age shows as minutes under 60, hours under 48, and days after that. For
            // example, 100 min gives hrs = round(1.67) = 2 hours, and 50 h gives round(2.08) = 2
            // days.
            if (FBO.DatabaseTimeStampUtc.HasValue)
            {
                var mins = (int)Math.Round(FBO.DatabaseAge.TotalMinutes);
                string s2 = mins + " minutes old";
                if (mins >= 60)
                {
                    var hrs = (int)Math.Round(mins / 60.0f);
                    if (hrs < 48)
                        s2 = hrs + " hours old";
                    else
                        s2 = ((int)Math.Round(hrs / 24.0f)) + " days old";
                }
                var dataLbl = MainScrollPanel.AddControl(new iLabel("Downloaded " + FBO.DatabaseTimeStampUtc.Value.ToString("MMM dd") + " (" + s2 + ")",
                    new Rectangle(10, locY, MainScrollPanel.Width - 20, 23), FontAlign.Left, iFonts.Tahoma10Italic, null, iColors.UI.TextLink));
                dataLbl.IsTextCentered = true;
            }

            // The back button spans the width less 20 px and sits 10 px below the scroll panel.
            int btnW = Width - 20;
            locY = MainScrollPanel.Bottom + 10;
            locX = 10;
            var btnClose = AddButton("< Back", locX, locY, btnW, _btnCloseClicked);
            btnClose.Highlighted = true;
            _OnConstruct();
        }

        /// <summary>
        /// Adds one icon plus label at x, y with a label width of w. It moves y down by the icon
        /// height plus row spacing and returns the label, so callers can find its right edge.
        /// </summary>
        private iLabel _AddService(string svcName, bool isAvailable, int x, int w, ref int y)
        {
            var icon = MainScrollPanel.AddControl(new iPictureBox(new Rectangle(x, y, s_CheckIcon.Width, s_CheckIcon.Height), null, null, null));
            icon.AlphaBitmap = (isAvailable) ? s_CheckIcon : s_UncheckedIcon;
            var lbl = MainScrollPanel.AddControl(new iLabel(svcName, new Rectangle(x + s_CheckIcon.Width + 5, y, w, s_CheckIcon.Height), FontAlign.Left, s_LabelFont));
            _linkedLabels.Add(lbl);
            y += (s_CheckIcon.Height + _rowSpace);
            return lbl;
        }

        /// <summary>
        /// Adds a price line, or nothing when the price is 0.
        /// </summary>
        void _AddFuelPrice(string ft, ushort price, ref int y)
        {
            if (price == 0)
                return;
            _AddDataLine(ft, "$" + FBO.FuelPrice.FormatPrice(price), ref y);
        }

        private void _btnCloseClicked(iControl btn, Point mouseLoc)
        {
            this.Close();
        }

        iTextBox _AddDataLine(string labelText, bool val, ref int y)
        {
            string ts = (val) ? "Yes" : "No";
            return _AddDataLine(labelText, ts, ref y);
        }

        iTextBox _AddDataLine(string labelText, string val, ref int y)
        {
            return _AddDataLine(labelText, val, ref y, 0);
        }
        /// <summary>
        /// The label column is 140 px, or 170 px with enlarged layout, less 10 px unless the layout
        /// is compact. The value box fills the remaining width. For example, a normal non-compact
        /// layout puts the box at x = 5 + 130 + 5 = 140.
        /// </summary>
        iTextBox _AddDataLine(string labelText, string val, ref int y, int heightBoost)
        {
            const int margin = 5;
            int x1 = margin;
            int w = MainScrollPanel.Width;
            bool singleLine = true;
            int v1 = (Constants.IsCompactLayout) ? 0 : 10;
            int labelH = _rowHeight + heightBoost;
            int resultW = ((iFonts.IsLayoutEnlarged) ? 170 : 140) - v1;
            int x3 = x1 + resultW + margin;
            int w3 = w - x3 - margin;

            var lbl = MainScrollPanel.AddControl(new iLabel(labelText, new Rectangle(x1, y, resultW, labelH), FontAlign.Left, s_LabelFont));
            iFont resultFont = s_ValueFont;
            // The value box is disabled and not clickable, so it only displays text. Its brushes
            // and outline follow night mode.
            var tb = MainScrollPanel.AddControl(new iTextBox(val, new Rectangle(x3, y, w3, labelH), FontAlign.Center, resultFont));
            tb.BackgroundBrush_Disabled = iBrushes.White;
            tb.BackgroundBrush = iBrushes.White;
            tb.Enabled = false;
            tb.IsClickable = false;
            bool isNotNightmode = !CurrentState.IsNightMode;
            if (!isNotNightmode)
            {
                tb.TextColor = iColors.Gray_Light;
                tb.BackgroundBrush = s_DisabledNightBrush;
            }
            tb.OutlinePen = isNotNightmode ? iPens.Black : iPens.Lighter2Gray;
            tb.AllowLowercase = true;
            _linkedLabels.Add(lbl);
            // Moves y to the next row by the row height, plus any height boost, plus the row
            // spacing.
            if (singleLine)
                y += (labelH + _rowSpace);
            return tb;
        }

        /// <summary>
        /// These are the shared fonts and night brush used by every row on the page.
        /// </summary>
        static iFont s_LabelFont = iFonts.Tahoma14;
        static iFont s_ValueFont = iFonts.Tahoma14Bold;
        static iBrush s_DisabledNightBrush = iBrush.Create(iColors.Gray_Darker2);

        public static AlphaBitmap s_CheckIcon;
        public static AlphaBitmap s_UncheckedIcon;


        /// <summary>
        /// Set on showing and cleared on dispose only when it still points here.
        /// </summary>
        public static ViewFBOForm ActiveInstance { get; private set; }

        int _rowHeight;
        List<iControl> _linkedLabels = new List<iControl>();
        int _rowSpace = 3;

        protected override bool _OnShowing()
        {
            ActiveInstance = this;
            return base._OnShowing();
        }

        /// <summary>
        /// Closing this page also closes the search results view.
        /// </summary>
        protected override void _OnClosed()
        {
            base._OnClosed();
            SearchResultsView.CloseInstance();
        }


        protected override void Dispose(bool disposing)
        {
            if (ActiveInstance == this)
                ActiveInstance = null;
            base.Dispose(disposing);
        }
    }
}
