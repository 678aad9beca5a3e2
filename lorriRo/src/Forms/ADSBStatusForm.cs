/*
 * Shows an ADS-B control panel dialog with the active ADS-B device and its status text. For
 * Skyguard transceivers it also shows the N-number, transponder code and squawk code, and it lets
 * the user send IDENT or change the squawk. Construction picks one of two layouts. After that,
 * both the showing hook and a one-second timer call BindForm, which reads the controller state on
 * each pass and colors the squawk box. The squawk and IDENT actions are static, so they run even
 * when the dialog is not shown, and they reach it through Instance only while it is visible. Every
 * transceiver update goes through UpdateTransceiverAndWaitTilDone, which pauses refresh and
 * drawing around the call and then rebinds.
 */
using System;
using System.Drawing;

using lorriRo.Controls;
using lorriRo.SerialDevices;

namespace lorriRo.Forms
{
    class ADSBStatusForm : iForm
    {
        /// <summary>
        /// Shared background brushes that BindForm assigns to the squawk box: green for 1200/1201,
        /// red for reserved or malformed codes, and blue for any other four-character code.
        /// </summary>
        static iBrush s_GreenBG = iBrush.Create(new iColor((Color)iColor.FromArgb(128, 255, 128, 255), (Color)iColor.FromArgb(96, 192, 96, 255)));
        static iBrush s_RedBG = iBrush.Create(new iColor((Color)iColor.FromArgb(255, 128, 128, 255), (Color)iColor.FromArgb(192, 96, 96, 255)));
        static iBrush s_BlueBG = iBrush.Create(new iColor((Color)iColor.FromArgb(128, 255, 255, 255), (Color)iColor.FromArgb(96, 192, 192, 255)));

        /// <summary>
        /// The constructor sets this to the newest form, and _OnClosed clears it only if it still
        /// points to that form, so closing an older instance never drops a newer one. Static
        /// members read it through _ActiveForm.
        /// </summary>
        public static ADSBStatusForm Instance { get; private set; }

        iButton
            _btnWifiSetup,
            _btnTransmitterConfig,
            _btnSquawk,
            _btnIdent;

        iTextBox
            _txtDeviceType,
            _txtStatus;

        ITimer
            _timerRefreshBindings;

        iLabel
            _lblTransmitterStatus;

        iTextBox
            _txtSquawk,
            _txtTransponder,
            _txtNNumber;

        iButton
            _btnClose;

        /// <summary>
        /// Parse cache for the squawk box: BindForm calls int.Parse only when the displayed text
        /// differs from _lastSquawkText, and otherwise reuses this value.
        /// </summary>
        int
            _lastSquawkValue;

        /// <summary>
        /// Starts as a sentinel that differs from every initial box text, so the first enabled bind
        /// parses.
        /// </summary>
        string
            _lastSquawkText = "<_NONE_>";

        public ADSBStatusForm(IForm owner)
        : base(owner, true)
        {
            // Assigned before the controls are built, so static helpers can find this form as soon
            // as it becomes visible.
            Instance = this;

            OnConstruct();
        }
        /// <summary>
        /// Covers a form that is collected without being closed; _OnClosed also calls _Dispose on
        /// the normal path.
        /// </summary>
        ~ADSBStatusForm()
        {
            _Dispose();
        }
        protected void OnConstruct()
        {
            // Compact landscape gets a wide, short layout with the status box in a right-hand
            // column; all other modes stack the sections vertically.
            if (Constants.IsCompactLayout && Constants.IsLandscapeMode)
                OnConstruct_CompactLandscape();
            else
                OnConstruct_Others();
        }
        protected void OnConstruct_Others()
        {
            this.ConfigureMoveableDialog(0, 0, 446, 620, "ADS-B Control Panel");

            int labelX = 5;
            int labelW = 100;
            // Worked layout: controlX = 5 + 100 + 5 = 110 and twoColX = 110 + 140 + 20 = 270, so
            // the Setup button (at 265) sits to the right of the 140-wide N-number box.
            int controlX = labelX + labelW + 5;
            int controlW = 320;
            int twoColControlW = 140;
            int twoColX = controlX + twoColControlW + 20;
            int twoColButtonW = 155;
            int y = 5 + _titleBar.Bottom;
            int controlH = iButton.StandardHeight;

            this.AddControl(new iLabel("Device", new Rectangle(labelX + 5, y, labelW, controlH), 0,
                iFonts.Tahoma14));
            _txtDeviceType = this.AddControl(new iTextBox("SkyGuardTWX", new Rectangle(controlX, y, controlW, controlH), 5, iFonts.Tahoma14));
            y = _txtDeviceType.Bottom + 5;
            this.AddControl(new iLabel("Status", new Rectangle(labelX + 5, y, labelW, controlH), 0,
                iFonts.Tahoma14));
            _txtStatus = this.AddControl(new iTextBox("Connected, Receiving Data", new Rectangle(controlX, y, controlW, 220), 5, iFonts.Tahoma14));

            ///////////////////////////
            y = _txtStatus.Bottom + 5;
            var panel = this.AddControl(new iPanel(new Rectangle(5, y, this.Width - 10, 215), iBrush.Create(new iColor(iColors.Gray_Lighter2, iColors.Gray_Darker3))));
            panel.BorderPen = new iPen(new iColor(iColors.Black, iColors.Gray_Lighter), 2f);
            const int labelH = 35;
            const int controlSpacingH = 40;
            controlX -= 5; // to make box bigger

            // Controls added to the panel use coordinates relative to the panel, so y restarts at
            // 0.
            y = 0;
            _lblTransmitterStatus = panel.AddControl(new iLabel("ADS-B Transmitter (n/a)", new Rectangle(labelX, y, panel.Width - 20, labelH), 0, iFonts.Tahoma16Bold));
            _lblTransmitterStatus.IsTextCentered = true;
            y += controlSpacingH;

            var label2 = panel.AddControl(new iLabel("N-Number", new Rectangle(labelX, y, labelW, labelH), 0, iFonts.Tahoma14));
            _txtNNumber = panel.AddControl(new iTextBox("No", new Rectangle(controlX, y, twoColControlW, labelH), 5, iFonts.Tahoma14));
            _btnTransmitterConfig = panel.AddButton(new iButton("Setup", twoColX - 5, y + 12, twoColButtonW, btnSetup_Click));
            y += controlSpacingH;

            var label3 = panel.AddControl(new iLabel("Transpnder", new Rectangle(labelX, y, labelW, labelH), 0, iFonts.Tahoma14));
            _txtTransponder = panel.AddControl(new iTextBox("No", new Rectangle(controlX, y, twoColControlW, labelH), 5, iFonts.Tahoma14));
            y += controlSpacingH;

            var label4 = panel.AddControl(new iLabel("Squawk", new Rectangle(labelX, y, labelW, labelH), 0, iFonts.Tahoma14));
            _txtSquawk = panel.AddControl(new iTextBox("1200", new Rectangle(controlX, y, controlW, labelH), 5, iFonts.Tahoma24Bold));

            iControl.SetFontDependencies(new[] { label2, label3, label4 });

            y = _txtSquawk.Bottom + 7;
            // With a 446-wide dialog the panel is 436 wide, so each button is (436 - 40) / 2 = 198
            // and SET SQUAWK starts at 5 + 198 + 20 = 223; the WiFi and Close buttons below reuse
            // this width.
            int squawkButtonW = (panel.Width - 40) / 2;
            _btnIdent = panel.AddButton(new iButton("SEND IDENT", labelX, y, squawkButtonW, btnIdent_Click));
            _btnIdent.Height -= 5;
            _btnSquawk = panel.AddButton(new iButton("SET SQUAWK", labelX + squawkButtonW + 20, y, squawkButtonW, btnSquawk_Click));
            _btnSquawk.Height -= 5;
            ///////////////////////////

            y = panel.Bottom + 10;
            controlX += 5;
            _btnWifiSetup = this.AddButton("WiFi Setup", labelX + 5, y, squawkButtonW, butWifiSetup_Click);
            // Disabled here; BindForm resets its visibility on every pass from
            // Constants.IsNetworkCapable.
            _btnWifiSetup.Enabled = false;
            _btnClose = this.AddButton("Close", _btnWifiSetup.Right + 20, y, squawkButtonW, butClose_Click);
            _btnClose.DialogResult = iDialogResult.OK;
            _btnClose.Highlighted = true;               // show close as yellow to make user aware there's no need to min


            iControl.SetFontDependencies(new[] { _btnTransmitterConfig, _btnIdent, _btnSquawk, _btnWifiSetup, _btnClose });

            // Refreshes the bindings every 1000 ms until _Dispose stops it; the tick skips itself
            // while another modal form is on top.
            _timerRefreshBindings = AddTimer(enabled: true, msecInterval: 1000, tickMethod: this.timerRefreshBindings_Tick);

            _OnConstruct();
        }
        protected void OnConstruct_CompactLandscape()
        {
            this.ConfigureMoveableDialog(0, 0, 640, 430, "ADS-B Control Panel");

            int labelX = 5;
            int labelW = 100;
            // controlX = 5 + 100 + 10 = 115, which becomes 110 inside the panel after the
            // adjustment below.
            int controlX = labelX + labelW + 10;
            int controlW = 300;
            int twoColControlW = 110;
            int y = 5 + _titleBar.Bottom;
            int spacingH = 55;
            int controlH = iButton.StandardHeight;

            var label = this.AddControl(new iLabel("Device", new Rectangle(labelX, y, labelW, controlH), 0,
                iFonts.Tahoma14));
            y += controlH;
            _txtDeviceType = this.AddControl(new iTextBox("SkyGuardTWX", new Rectangle(labelX, y, controlW, controlH), 5, iFonts.Tahoma14));

            // The status column starts just right of the 300-wide device box (x = 310 when Right
            // is X + Width), and its width Width - x - 5 runs it to the dialog's right edge.
            int x = _txtDeviceType.Right + 5;
            y = _titleBar.Bottom + 5;
            label = this.AddControl(new iLabel("Status", new Rectangle(x, y, Width - x - 5, controlH), 0,
                iFonts.Tahoma14));
            y += controlH;
            // The height Height - y - 10 stretches the status box to just above the dialog's
            // bottom edge.
            _txtStatus = this.AddControl(new iTextBox("Connected, Receiving Data", new Rectangle(x, y, Width - x - 5, Height - y - 10), 5, iFonts.Tahoma14));

            /////////////////////
            x = labelX;
            y = _txtDeviceType.Bottom + 10;
            // The panel matches the device box width (300) and sits 10 px below it.
            var panel = this.AddControl(new iPanel(new Rectangle(x, y, controlW, 225), iBrush.Create(new iColor(iColors.Gray_Lighter2, iColors.Gray_Darker3))));
            panel.BorderPen = new iPen(new iColor(iColors.Black, iColors.Gray_Lighter), 2f);
            const int labelH = 35;
            const int controlSpacingH = 40;
            controlX -= 5; // to make box bigger

            y = 0;
            _lblTransmitterStatus = panel.AddControl(new iLabel("ADS-B Transmitter (n/a)", new Rectangle(labelX, y, panel.Width - 20, labelH), 0, iFonts.Tahoma16Bold));
            _lblTransmitterStatus.IsTextCentered = true;
            y += controlSpacingH;

            var label2 = panel.AddControl(new iLabel("N-Number", new Rectangle(labelX, y, labelW, labelH), 0, iFonts.Tahoma14));
            _txtNNumber = panel.AddControl(new iTextBox("No", new Rectangle(controlX, y, twoColControlW, labelH), 5, iFonts.Tahoma14));
            x = _txtNNumber.Right + 5;
            // The Setup button fills the rest of the row: x = 110 + 110 + 5 = 225, width = 300 -
            // 225 - 5 = 70.
            _btnTransmitterConfig = panel.AddButton(new iButton("Setup", x, y, panel.Width - x - 5, btnSetup_Click));
            y += controlSpacingH;

            var label3 = panel.AddControl(new iLabel("Transponder", new Rectangle(labelX, y, labelW, labelH), 0, iFonts.Tahoma14));
            _txtTransponder = panel.AddControl(new iTextBox("No", new Rectangle(controlX, y, twoColControlW, labelH), 5, iFonts.Tahoma14));
            y += controlSpacingH;

            var label4 = panel.AddControl(new iLabel("Squawk", new Rectangle(labelX, y, labelW, controlH), 0, iFonts.Tahoma14));
            _txtSquawk = panel.AddControl(new iTextBox("1200", new Rectangle(controlX, y, panel.Width - controlX - 5, controlH), 5, iFonts.Tahoma24Bold));

            y += spacingH;
            // (300 - 40) / 2 = 130 per button, so SET SQUAWK starts at 5 + 130 + 20 = 155.
            int squawkButtonW = (panel.Width - 40) / 2;
            _btnIdent = panel.AddButton(new iButton("SEND IDENT", labelX, y, squawkButtonW, btnIdent_Click));
            _btnSquawk = panel.AddButton(new iButton("SET SQUAWK", labelX + squawkButtonW + 20, y, squawkButtonW, btnSquawk_Click));
            /////////////////

            y = panel.Bottom + 10;
            controlX += 5;
            _btnWifiSetup = this.AddButton("WiFi Setup", labelX + 5, y, squawkButtonW, butWifiSetup_Click);
            _btnWifiSetup.Enabled = false;
            _btnClose = this.AddButton("Close", _btnWifiSetup.Right + 20, y, squawkButtonW, butClose_Click);
            _btnClose.DialogResult = iDialogResult.OK;
            _btnClose.Highlighted = true;               // show close as yellow to make user aware there's no need to min

            _timerRefreshBindings = AddTimer(enabled: true, msecInterval: 1000, tickMethod: this.timerRefreshBindings_Tick);

            _OnConstruct();
        }

        protected override void _OnShown()
        {
            base._OnShown();
        }
        protected override bool _OnShowing()
        {
            base._OnShowing();

            // Binds before the form appears, so it doesn't show the placeholder texts until the
            // first timer tick a second later.
            BindForm();

            return true;
        }
        protected override void _OnClosing()
        {
            base._OnClosing();
        }
        protected override void _OnClosed()
        {
            // Cleared only when it still refers to this form, so static helpers stop targeting a
            // closed dialog.
            if (Instance == this)
                Instance = null;
            Log.Info("SkyGuardTWX-StatusForm Closed.");
            base._OnClosed();
            _Dispose();
        }
        void _Dispose()
        {
            if (_timerRefreshBindings != null)
            {
                // Disabled before disposal so no further tick runs BindForm on the closing form.
                _timerRefreshBindings.Enabled = false;
                _timerRefreshBindings.Dispose();
            }
        }

        void _SetTransmitterStatus(string txt)
        {
            // For example, " ON" yields "ADS-B Transmitter -  ON" with two spaces, because the
            // caller's argument carries its own leading space.
            _lblTransmitterStatus.Text = "ADS-B Transmitter - " + txt;
        }

        void BindForm()
        {
            // Any exception while binding is logged and swallowed, and DrawnPanel.Draw below still
            // runs, so the form keeps redrawing after a failed pass.
            try
            {
                var adsbController = lorriRo.SerialDevices.AdsbController.GetActiveDevice();
                _btnWifiSetup.Visible = Constants.IsNetworkCapable;

                // With no active device, every field shows a placeholder and the transceiver
                // buttons are disabled; because SET SQUAWK is then disabled, the squawk box falls
                // back to the default brush below.
                if (adsbController == null)
                {
                    _txtDeviceType.Text = "(ADSB device not connected)";
                    _txtStatus.Text = "";
                    _SetTransmitterStatus("N/a");
                    _txtNNumber.Text = "N/a";
                    _txtTransponder.Text = "N/a";
                    _txtSquawk.Text = "N/a";
                    _btnIdent.Enabled = false;
                    _btnSquawk.Enabled = false;
                    _btnTransmitterConfig.Enabled = false;
                }
                else
                {
                    _txtDeviceType.Text = adsbController.ToString();
                    _txtStatus.Text = adsbController.GetStatusText();
                    if (adsbController._adsbDevice.IsSkyguard)
                    {
                        var currentState = SerialDevices.SkyGuardTWXController.CurrentTransceiverState;
                        // An empty squawk code is treated as the transceiver state not yet being
                        // filled in, so the fields show "initializing" and the actions stay
                        // disabled.
                        if (string.IsNullOrEmpty(currentState.SquawkCode))
                        {
                            _txtNNumber.Text = "initializing";
                            _txtTransponder.Text = "initializing";
                            _txtSquawk.Text = "init";
                            _SetTransmitterStatus("initializing");
                            _btnIdent.Enabled = false;
                            _btnSquawk.Enabled = false;
                            _btnTransmitterConfig.Enabled = false;
                        }
                        else
                        {
                            _btnIdent.Enabled = true;
                            _btnSquawk.Enabled = true;
                            _btnTransmitterConfig.Enabled = true;
                            _txtNNumber.Text = currentState.NNumber;
                            _txtTransponder.Text = currentState.TransponderCode;
                            _txtSquawk.Text = currentState.SquawkCode;
                            // SendIdent stores a DateTime in Tag. Until that time passes, the code
                            // is shown wrapped, e.g. "**1200**"; after that the plain text
                            // returns, even though Tag is never cleared.
                            if (_txtSquawk.Tag != null)
                            {
                                DateTime whenIdentDone = (DateTime)_txtSquawk.Tag;
                                if (Time.Now < whenIdentDone)
                                    _txtSquawk.Text = "**" + _txtSquawk.Text + "**";
                            }

                            if (currentState.TransmitterEnabled)
                                _SetTransmitterStatus(" ON");
                            else
                                _SetTransmitterStatus(" OFF");
                        }
                    }
                    else
                    {
                        // A non-Skyguard device leaves the squawk box text as it was and disables
                        // the transceiver buttons, so no coloring happens below.
                        _SetTransmitterStatus("n/a");
                        _txtNNumber.Text = "n/a";
                        _txtTransponder.Text = "n/a";
                        _btnIdent.Enabled = false;
                        _btnSquawk.Enabled = false;
                        _btnTransmitterConfig.Enabled = false;
                    }
                }


                // Coloring applies only when SET SQUAWK is enabled, which happens only in the
                // Skyguard branch once a squawk code is present.
                if (_btnSquawk.Enabled)
                {
                    int squawkValue = 0;
                    try
                    {
                        // _lastSquawkText is updated before parsing. A text that fails to parse is
                        // therefore logged once, and later ticks with the same text reuse the
                        // _lastSquawkValue of 0 without logging again.
                        if (_txtSquawk.Text != _lastSquawkText)
                        {
                            _lastSquawkText = _txtSquawk.Text;
                            _lastSquawkValue = int.Parse(_lastSquawkText);
                        }
                        squawkValue = _lastSquawkValue;
                    }
                    catch(Exception)
                    {
                        Log.Error("ADSBStatusForm.BindForm() - failed to parse SQUAWK Text: {0}", _lastSquawkText);
                        _lastSquawkValue = 0;
                    }
                    // Examples: 1200 gives green; 7700 is reserved and gives red; 2345 is not
                    // reserved and has four characters, so it gives blue; "**2345**" fails to
                    // parse, leaves 0, and IsReservedCode(0) makes it red.
                    if (squawkValue == 1200 || squawkValue == 1201)
                        _txtSquawk.BackgroundBrush = s_GreenBG;
                    else if (IsReservedCode(squawkValue))
                        _txtSquawk.BackgroundBrush = s_RedBG;
                    else if (_txtSquawk.Text.Length == 4)
                        _txtSquawk.BackgroundBrush = s_BlueBG;
                    else
                        _txtSquawk.BackgroundBrush = s_RedBG;
               }
               else
               {
                    _txtSquawk.BackgroundBrush = iTextBox.DefaultBackgroundBrush;
               }
            }
            catch (Exception exc)
            {
                Log.Error("ADSBSetupForm.BindForm() - failed with exception: {0}", exc);
            }

            // Redraws after every bind attempt, including ones that threw.
            DrawnPanel.Draw("Update Form");
        }

        /// <summary>
        /// Each test returns true as soon as it matches, so the order of the tests never changes
        /// the result; any code outside every range, such as 2345, falls through to false.
        /// </summary>
        bool IsReservedCode(int code)
        {
            if (code == 0) return true;       // no code yet
            if (code == 7700) return true;       // Emergency
            if (code == 7600) return true;       // Comm
            if (code == 7500) return true;       // Hijack

            if (code >= 1202 && code <= 1272) return true;       // IFR codes

            if (code == 1255) return true;       // fire wildland-fire-management
            if (code >= 1273 && code <= 1275) return true;       // government use
            if (code == 1276) return true;       // MEDEVAC
            if (code == 1277) return true;       // search & rescue

            if (code == 4400) return true;       // Test-alert
            if (code >= 4401 && code <= 4433) return true;       // aircraft w/o tmasponders

            if (code >= 4466 && code <= 4477) return true;       // red cross aircraft
            if (code >= 4434 && code <= 4437) return true;       // Speed sensors/GPS altitude - rotorcraft operating above 1,200ASL or above 140 knots true airspeed when operating at or below 1,200 ASL
            if (code >= 4440 && code <= 4441) return true;       // operation security
            if (code >= 4442 && code <= 4446) return true;       // Government (Homeland Security)
            if (code >= 4447 && code <= 4452) return true;       // Government (Defense Dept)
            if (code == 4453)                 return true;       // US Department of State
            if (code >= 4454 && code <= 4465) return true;       // government use

            if (code >= 5100 && code <= 5300) return true;       // FAA Assigned Helicopter codes
            if (code == 5000) return true;       // SATCOM RESERVED

            if (code == 5400) return true;       // not assigned
            if (code == 6100) return true;       // not assigned
            if (code == 6400) return true;       // not assigned

            if (code >= 7501 && code <= 7577) return true;       // Unlawful Interference
            if (code >= 5061 && code <= 5062) return true;       // Aeronautical Flight Test
            if (code == 5100) return true;       // SKYGUARD RESERVED
            if (code == 5200) return true;       // METRO SANTIAGO ITINERARY

            if (code >= 7601 && code <= 7607) return true;       // Unlawful Interference
            if (code >= 7701 && code <= 7707) return true;       // Unlawful Interference
            if (code == 7777) return true;       // Military interceptors
            return false;
        }

        void butWifiSetup_Click(iControl btn, Point mouseLoc)
        {
        }

        void butClose_Click(iControl btn, Point mouseLoc)
        {
            // Closing leads to _OnClosed, which clears Instance and stops the refresh timer.
            this.iDialogResult = iDialogResult.OK;
            this.Close();
        }

        void btnSetup_Click(iControl btn, Point mouseLoc)
        {
            // While this dialog is modal, the timer tick skips binding, so the explicit BindForm
            // afterwards picks up any change at once.
            ADSBSetupForm adsbSetup = new ADSBSetupForm(owner: this);
            adsbSetup.ShowDialog();
            BindForm();
        }

        public static void UserSetSquawk()
        {
            // The owner is _ActiveForm, which is null when the status dialog isn't visible. Each
            // preset item's integer tag is the squawk code handed to SetSquawk, and Manual Entry
            // routes to _EnterSquawkCodeManually.
            var popup = new PopupMenu("Set ADSB Squawk Code", Coordinate.Null, Platform.Instance.MousePosition, _ActiveForm);
            popup.AddItem("VFR (1200)", Constants.ImagesDir + "ADSB.png", 1200, SetSquawk);
            popup.AddItem("Glider/LAX VFR (1201)", Constants.ImagesDir + "ADSB.png", 1201, SetSquawk);
            popup.AddItem("Emergency (7700)", Constants.ImagesDir + "ADSB.png", 7700, SetSquawk);
            popup.AddItem("Radio Failure (7600)", Constants.ImagesDir + "ADSB.png", 7600, SetSquawk);
            popup.AddItem("Hijack (7500)", Constants.ImagesDir + "ADSB.png", 7500, SetSquawk);
            popup.AddItem("Search & Rescue (1277)", Constants.ImagesDir + "ADSB.png", 1277, SetSquawk);
            popup.AddItem("Manual Entry", null, _EnterSquawkCodeManually);
            popup.HighlightLastItem();
            popup.Show();
        }

        public static void SendIdent()
        {
            // Sends the current state unchanged, with the IDENT flag set. On success, the squawk
            // text is marked for 10 seconds through the Tag that BindForm checks.
            if (!UpdateTransceiverAndWaitTilDone(SkyGuardTWXController.CurrentTransceiverState, sendIdent: true, timeoutSeconds: 10))
                iMessageBox.ShowModal(_ActiveForm, "Error: Unable to send IDENT", "Error", iMessageBox.Buttons.OK);
            else if (_ActiveForm != null)
                _ActiveForm._txtSquawk.Tag = Time.Now.AddSeconds(10);           // display squawk code as **code** for next 10 seconds
            _InstanceBindForm();
        }
        static void SetSquawk(Coordinate coord, Point mouseLoc, int squawkCode)
        {
            // Edits the object returned by Copy() rather than CurrentTransceiverState itself, and
            // passes it to the controller.
            var state = SkyGuardTWXController.CurrentTransceiverState.Copy();
            state.SquawkCode = squawkCode.ToString();
            bool usrConfirmed = UpdateTransceiverAndWaitTilDone(state, sendIdent: false, timeoutSeconds: 10);
            // Same rule as _ActiveForm: the message box gets a null owner when the dialog isn't
            // visible.
            ADSBStatusForm activeForm = (Instance != null && Instance.Visible ? Instance : null);
            if (!usrConfirmed)
                iMessageBox.ShowModal(activeForm, "Error: Update message was not confirmed", "Error", iMessageBox.Buttons.OK);
            _InstanceBindForm();
        }
        /// <summary>
        /// A no-op when the dialog is hidden or closed; the static actions call it so an open
        /// dialog reflects their result immediately.
        /// </summary>
        static void _InstanceBindForm() { if (_ActiveForm != null) _ActiveForm.BindForm(); }
        static ADSBStatusForm _ActiveForm
        {
            get
            {
                // Yields Instance only while that form is visible, and null otherwise.
                return (Instance == null || !Instance.Visible ? null : Instance);
            }
        }

        void btnSquawk_Click(iControl btn, Point mouseLoc)
        {
            UserSetSquawk();
        }

        static void _EnterSquawkCodeManually(Coordinate coord, Point mouseLoc, object tag)
        {
            EnterSquawkCodeManually();
        }
        public static void EnterSquawkCodeManually()
        {
            bool confirmed = false;
            // The loop repeats only after a wrong-length entry. A cancel, or any submitted 4-digit
            // code, ends it, whether or not the transceiver confirmed.
            while (!confirmed)
            {
                string squawk = SkyGuardTWXController.CurrentTransceiverState.SquawkCode.Trim();
                // An empty result is treated as a cancel.
                string newSquawk = KeyboardNumericForm.GetOctalInput(_ActiveForm, "Enter Squawk Code", null, "", 4, 4);

                if (newSquawk == "")        // cancelled?
                    confirmed = true;
                else if (newSquawk.Length != 4)
                    iMessageBox.ShowModal(_ActiveForm, "You must enter 4 digits, please try again", "Invalid Squawk Code", iMessageBox.Buttons.OK);
                else
                {
                    var state = SkyGuardTWXController.CurrentTransceiverState.Copy();
                    // The new code is applied to a copy of the current transceiver state and sent
                    // without IDENT; an unconfirmed update shows an error but still ends the loop.
                    state.SquawkCode = newSquawk;
                    bool usrConfirmed = UpdateTransceiverAndWaitTilDone(state, sendIdent: false, timeoutSeconds: 10);
                    if (!usrConfirmed)
                        iMessageBox.ShowModal(_ActiveForm, "Error: Update message was not confirmed", "Error", iMessageBox.Buttons.OK);
                    confirmed = true;
                }
            }
            // Rebinds after the loop so an open dialog shows the resulting code.
            _InstanceBindForm();
        }

        /// <summary>
        /// For IDENT, the controller call's result is not used and true is returned. For a squawk
        /// change, the controller's own result is returned, with useFallBackIfNeeded set. The wait
        /// cursor, the refresh timer and the drawn panel are paused for the whole call.
        /// </summary>
        static bool UpdateTransceiverAndWaitTilDone(lorriRo.SerialDevices.AdsbTransceiverState state, bool sendIdent, int timeoutSeconds)
        {
            try
            {
                Platform.Instance.SetWaitCursor(true);
                _EnableFormUpdate(false);
                if (sendIdent)
                {
                    SkyGuardTWXController.UpdateTransceiver(state, sendIdent: sendIdent, 3, useFallBackIfNeeded: false);
                    return true;
                }
                else
                    return SkyGuardTWXController.UpdateTransceiver(state, sendIdent: sendIdent, 5, useFallBackIfNeeded: true);
            }
            finally
            {
                // The finally block restores the cursor and refresh even when the controller
                // throws, so the dialog doesn't stay frozen.
                Platform.Instance.SetWaitCursor(false);
                // Rebinds while the timer and drawing are still paused, then re-enables them.
                _InstanceBindForm();
                _EnableFormUpdate(true);

            }
        }

        static void _EnableFormUpdate(bool enabled)
        {
            // When the dialog isn't visible there is nothing to pause, so the call does nothing.
            if (_ActiveForm!=null)
            {
                _ActiveForm._timerRefreshBindings.Enabled = enabled;
                _ActiveForm.DrawnPanel.Enabled = enabled;
            }
        }

        void btnIdent_Click(iControl btn, Point mouseLoc)
        {
            SendIdent();
        }

        void timerRefreshBindings_Tick(object sender, EventArgs e)
        {
            // Skips the refresh while another modal form, such as the setup dialog or a message
            // box, is current; binding runs when there is no modal form or when this form is the
            // modal one.
            if (iForm.CurrentModalForm != null && iForm.CurrentModalForm != this)
                return;
            BindForm();
        }
    }
}
