/*
 * Shows the health of the ADS-B receiver link as a panel of text rows, most of them paired with a
 * pass, fail or animated waiting icon. The constructor lays out the rows and starts a 250 ms
 * timer. Each tick reads the shared counters in AdsbDevice.S and the AdsbController connection
 * state, and runs a chain of tests that each turn those values into a TestResultENUM. Each test
 * hands its result and text to UpdateRow, which touches a control only when its content differs
 * and then sets _isDirty. The heartbeat test runs first because the GPS, tower, traffic and
 * weather tests read its result. The Options menu can change the selected wireless device, which
 * saves the setting and reinitializes the ADS-B controller.
 */
using lorriRo.SerialDevices;
using lorriRo.Adsb.Messages;
using lorriRo.Application;
using lorriRo.Adsb;
using static lorriRo.Adsb.AdsbDevice;
using lorriRo.Controls;
using IControl = lorriRo.Controls.iControl;
using Iflysettings = lorriRo.Application.Settings;

using Panel = lorriRo.Controls.iPanel;
using Label = lorriRo.Controls.iLabel;
using PictureBox = lorriRo.Controls.iPictureBox;
using Button = lorriRo.Controls.iButton;
using System;
using System.Drawing;

namespace lorriRo.Forms
{                                                                           
    /// <summary>
    /// Show Health of the ADSB Traffic System
    /// </summary>
    internal class ADSBDevicesForm : iForm
    {
        /// <summary>
        /// Shared by every instance and loaded once, by the first constructor that finds _iconPass
        /// still null.
        /// </summary>
        private static Bitmap _iconPass;
        private static Bitmap _iconFail;
        /// <summary>
        /// Three frames of the waiting animation; UpdateRow picks one by the current second modulo
        /// 3.
        /// </summary>
        private static Bitmap[] _iconWait;

        #region Instance

        /// <summary>
        /// Set whenever a row's icon or text changes; UpdateStatusText draws the panel once and
        /// clears it. It starts true so the first tick draws.
        /// </summary>
        private bool _isDirty = true;
        /// <summary>
        /// MaxValue means the ghost rate clock has not started. GhostTest sets it to the current
        /// time on its first connected run, and it is never moved again.
        /// </summary>
        private DateTime _ghostCounterStart = DateTime.MaxValue;

        /// <summary>
        /// Set when the form is shown. It is cleared on close only if it still points at this form,
        /// so an older form closing does not wipe a newer one.
        /// </summary>
        public static ADSBDevicesForm Instance { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Builds the controls first and loads the shared icons afterwards, so icon loading does
        /// not depend on layout.
        /// </summary>
        public ADSBDevicesForm(IForm owner)
            : base(false)
        {
            Owner = owner;

            OnConstruct();

            // Load static images:
            if (_iconPass == null)
            {
                _iconPass = _LoadImage("Pass.png");
                _iconFail = _LoadImage("Fail.png");
                _iconWait = new Bitmap[3];
                _iconWait[0] = _LoadImage("Wait1.png");
                _iconWait[1] = _LoadImage("Wait2.png");
                _iconWait[2] = _LoadImage("Wait3.png");

            }
        }

        /// <summary>
        /// Gets the relative path the specified image file stored in assets/images folder.
        /// </summary>
        /// <param name="name">The file name, including extension.</param>
        private static Bitmap _LoadImage(string name)
        {
            // This is plain concatenation, so the result is only a valid path if
            // Constants.ImagesDir ends with a separator.
            string path = Constants.ImagesDir + name;
            try
            {
                return Bitmaps.LoadFromFile(path);
            }
            catch (Exception e)
            {
                Log.Error("ADSBDevicesForm._LoadImage({0}) - failed with exception: {1}, {2}", name, path, e);

                // On any load failure the error is logged and a 42x42 bitmap made from the name is
                // returned, so every icon slot is filled with a non-null image.
                return Bitmaps.Create(name, 42, 42);
            }
        }
        #endregion

        #region UI Construction

        protected static UIStyle HeaderIdStyle = new UIStyle(iFonts.Tahoma16Bold, iColors.UI.InfoForms.HeaderText, iBrush.Create(iColors.UI.InfoForms.HeaderBackground), null);
        protected static UIStyle HeaderStyle = new UIStyle(iFonts.Tahoma16Bold, iColors.UI.InfoForms.DataText, iBrush.Create(iColors.UI.InfoForms.DataBackground), null);
        protected static UIStyle LabelStyle = new UIStyle(iFonts.Tahoma13, iColors.UI.InfoForms.LabelText, iBrush.Create(iColors.UI.InfoForms.LabelBackground), null);
        protected static UIStyle ValueStyle = new UIStyle(iFonts.Tahoma14Bold, iColors.UI.InfoForms.DataText, iBrush.Create(iColors.UI.InfoForms.DataBackground), null);

        private Panel _pnl;
        private Label _lblSelectedDevice;        
        private Label _lblStatus;
        private PictureBox _picheartbeat;
        private PictureBox _picGPS;
        private PictureBox _picTower;
        private PictureBox _picTraffic;
        private PictureBox _picWeather;
        private PictureBox _picCRC;
        private PictureBox _picException;
        private PictureBox _picAdsbOut;

        private Label _lblHeartbeats;
        private Label _lblGPS;
        private Label _lblTower;
        private Label _lblTraffic;
        private Label _lblWeather;
        private Label _lblCRC;
        private Label _lblException;
        private Label _lblAdsbOut;


        /// <summary>
        /// Result of this tick's heartbeat test. GpsTest, TowerTest, TrafficTest and WxTest use it
        /// to choose between Nothing and Waiting, so it must be set before they run.
        /// </summary>
        private TestResultENUM _HeartBeatResult;

        /// <summary>
        /// Stacks rows 35 px apart using lblY. Traced: Selected sits at 0 and Status at 35. A 17 px
        /// gap follows, so Heartbeat is at 87, GPS at 122, Tower at 157, Traffic at 192, FIS-B at
        /// 227, CRC at 262, Data Test at 297 and Ownship at 332.
        /// </summary>
        private void OnConstruct()
        {
            // The compact layout uses a dialog 20 px shorter; the width is fixed at 460.
            int dialogHeight = Constants.IsCompactLayout ? 480 : 500;

            // Create the form:
            ConfigureMoveableDialog(0, 0, 460, dialogHeight, "ADSB Status");
            CenterDialog();


            int panelWidth = Width - 20;

            // The panel fills the space between the title bar and the button row, starting at x 9
            // with a width of Width - 19.
            _pnl = AddControl(new Panel(new Rectangle(9, _titleBar.Bottom + 4, panelWidth + 1, this.Height - _titleBar.Height - Button.StandardHeight - 15)));
            _pnl.BorderPen = iPens.Black;
            _pnl.BorderPen = null;

            AddButton("Options", 10, Height - Button.StandardHeight - 10, 160, new Action<IControl, Point>(btnOptions_Click));
            AddButton("Close", Width - 130, Height - Button.StandardHeight - 10, 120, new Action<IControl, Point>(btnClose_Click));


            const int labelWid = 110;
            const int labelHei = 35;

            // Icons fill a 45 px column at the left edge of each row, and the row's label starts
            // right after that column.
            int iconWid = 45;

            int lblWid = _pnl.Width - iconWid - 5;

            int lblY = 0;
            _pnl.AddLabel(new Label("Selected:", new Rectangle(0, lblY, labelWid, labelHei), 5, iFonts.Tahoma14));
            _lblSelectedDevice = new Label("", new Rectangle(labelWid + 5, lblY, _pnl.Width - labelWid - 10, labelHei), 5, iFonts.Tahoma14Bold);
            _pnl.AddLabel(_lblSelectedDevice);
            lblY += labelHei;

            _pnl.AddLabel(new Label("Status:", new Rectangle(0, lblY, labelWid, labelHei), 5, iFonts.Tahoma14));
            _lblStatus = new Label("", new Rectangle(labelWid + 5, lblY, _pnl.Width - labelWid - 10, labelHei), 5, iFonts.Tahoma14Bold);
            _pnl.AddControl(_lblStatus);
            lblY += labelHei;


            // Integer division, so the gap before the test rows is 17 px.
            lblY += labelHei/2;
            _lblHeartbeats = _pnl.AddLabel(new Label("Heartbeat",new Rectangle(iconWid, lblY, lblWid, labelHei), 5, iFonts.Tahoma14));
            _picheartbeat = new PictureBox(new Rectangle(0, lblY, iconWid, labelHei));
            _pnl.AddControl(_picheartbeat);
            lblY += labelHei;


            _lblGPS = _pnl.AddLabel(new Label("GPS Updates", new Rectangle(iconWid, lblY, lblWid, labelHei), 5, iFonts.Tahoma14));
            _picGPS = new PictureBox(new Rectangle(0, lblY, iconWid, labelHei));
            _pnl.AddControl(_picGPS);
            lblY += labelHei;

            _lblTower = _pnl.AddLabel(new Label("Receiving Tower", new Rectangle(iconWid, lblY, lblWid, labelHei), 5, iFonts.Tahoma14));
            _picTower = new PictureBox(new Rectangle(0, lblY, iconWid, labelHei));
            _pnl.AddControl(_picTower);
            lblY += labelHei;

            _lblTraffic = _pnl.AddLabel(new Label("TIS-B (traffic)", new Rectangle(iconWid, lblY, lblWid, labelHei), 5, iFonts.Tahoma14));
            _picTraffic = new PictureBox(new Rectangle(0, lblY, iconWid, labelHei));
            _pnl.AddControl(_picTraffic);
            lblY += labelHei;

            _lblWeather = _pnl.AddLabel(new Label("FIS-B (wx/notams/etc)", new Rectangle(iconWid, lblY, lblWid, labelHei), 5, iFonts.Tahoma14));
            _picWeather = new PictureBox(new Rectangle(0, lblY, iconWid, labelHei));
            _pnl.AddControl(_picWeather);
            lblY += labelHei;

            _lblCRC = _pnl.AddLabel(new Label("CRC Error Tests", new Rectangle(iconWid, lblY, lblWid, labelHei), 5, iFonts.Tahoma14));
            _picCRC = new PictureBox(new Rectangle(0, lblY, iconWid, labelHei));
            _pnl.AddControl(_picCRC);
            lblY += labelHei;

            _lblException = _pnl.AddLabel(new Label("Data Test", new Rectangle(iconWid, lblY, lblWid, labelHei), 5, iFonts.Tahoma14));
            _picException = new PictureBox(new Rectangle(0, lblY, iconWid, labelHei));
            _pnl.AddControl(_picException);
            lblY += labelHei;

            _lblAdsbOut = _pnl.AddLabel(new Label("Ownship", new Rectangle(iconWid, lblY, lblWid, labelHei), 5, iFonts.Tahoma14));
            _picAdsbOut = new PictureBox(new Rectangle(0, lblY, iconWid, labelHei));
            _pnl.AddControl(_picAdsbOut);


            // Add a timer to refresh stuff.
            AddTimer(true, 250, _timer_RefreshForm);



            // Called after every control and the timer exist.
            _OnConstruct();
        }

        protected  override void _OnClosed()
        {
            if (ReferenceEquals(Instance, this))
                Instance = null;

            base._OnClosed();
        }

        /// <summary>
        /// The most recently shown form becomes the static Instance.
        /// </summary>
        protected override void _OnShown()
        {
            Instance = this;
            base._OnShown();
        }

        /// <summary>
        /// Runs every 250 ms, so a test result can change the display up to four times a second.
        /// </summary>
        void _timer_RefreshForm(object sender, EventArgs e)
        {
            UpdateStatusText();
        }


        /// <summary>
        /// Update the labels & icons
        /// </summary>
        private void UpdateStatusText()
        {
            // Text-only row: with no picture box passed, the Nothing result only updates the
            // label.
            UpdateRow(null, _lblSelectedDevice, TestResultENUM.Nothing, Iflysettings.Wifi.GetBrandText(CurrentState.Settings.SelectedWifiDevice));

            UpdateConnectedStatus();

            
            // Stored before the other tests run, because they read it.
            _HeartBeatResult = HeartbeatTest();

            // ********************************************************************
            // Update all the icons & counters:
            // ********************************************************************
            ADSBStats frmData = AdsbDevice.S;

            // The label text is assigned inside the argument list. By the time UpdateRow compares,
            // the label already equals the message, so a change in this text alone does not set
            // _isDirty.
            UpdateRow(_picheartbeat, _lblHeartbeats, _HeartBeatResult, _lblHeartbeats.Text = "Heartbeats [" + frmData.HeartbeatCount + "]");

            GpsTest();
            TowerTest();
            TrafficTest();
            WxTest();
            CrcTest();
            ExceptionTest();
            GhostTest();


            bool isConnected = AdsbController.Instance.ConnectionStatus != AdsbController.ConnectionStatusENUM.NotConnected;

            // Draws at most once per tick, after every row has been updated.
            if (_isDirty)
            {
                DrawnPanel.Draw("Refresh");
                _isDirty = false;
            }

        }

        /// <summary>
        /// Shows Nothing while not connected. It stays Waiting until at least 10 messages or 2
        /// exceptions arrive, then fails when exceptions exceed 5% of messages. For example, 3
        /// exceptions in 40 messages is 7.5%, a fail, while 2 in 50 is 4%, a pass.
        /// </summary>
        private void ExceptionTest()
        {
             TestResultENUM pass = TestResultENUM.Waiting;

            if (AdsbController.Instance.ConnectionStatus == AdsbController.ConnectionStatusENUM.NotConnected)
                pass = TestResultENUM.Nothing;
            else if(AdsbDevice.S.MessagesReceived >= 10 || AdsbDevice.S.ExceptionCount >= 2)
            {
                // With zero exceptions the ratio is taken as 0 without dividing.
                double percent =  (AdsbDevice.S.ExceptionCount>0) ? ((double)AdsbDevice.S.ExceptionCount / AdsbDevice.S.MessagesReceived) : 0;

                    if(percent > 0.05)
                    pass =  TestResultENUM.Fail;
                else 
                    pass =  TestResultENUM.Pass;
            }


            ADSBStats stats = AdsbDevice.S;
            // Shows throughput along with exceptions over total messages received.
            UpdateRow(_picException, _lblException, pass, "Data Test [" + stats.CurrentBps + " Bps, Msgs = " + stats.ExceptionCount + "/" + stats.MessagesReceived + "]");

        }

        /// <summary>
        /// Check for Ghost Target of our selected tail number
        /// </summary>
        private void GhostTest()
        {
            // Stays Waiting while connected until some traffic report has a positive
            // GhostDetectCounter, then passes. The result and text go to the Ownship row, not a
            // separate ghost row.
            TestResultENUM pass = TestResultENUM.Waiting;

            int cnt = 0;
 
            if (AdsbController.Instance.ConnectionStatus == AdsbController.ConnectionStatusENUM.NotConnected)
                pass = TestResultENUM.Nothing;
            else
            {
                // Starts the rate clock once, on the first connected run.
                if (_ghostCounterStart == DateTime.MaxValue)
                    _ghostCounterStart = DateTime.Now;

                if (AdsbDevice.ActiveInstance != null && AdsbDevice.ActiveInstance.Traffic != null)
                {
                    foreach (TrafficReport tr in AdsbDevice.ActiveInstance.Traffic.Values)
                    {
                        if (tr.GhostDetectCounter > 0)
                        {
                            string id = AircraftProfile.Current.AircraftID;

                            // A report counts as ownship only if its call sign matches the
                            // aircraft ID ignoring case and is at least 5 characters long.
                            // _ghostCounter grows by one for each match on each tick and is only
                            // ever incremented.
                            if (tr.CallSign.Length >= 5 && tr.CallSign.Length == id.Length && 
                                tr.CallSign.Equals(id, StringComparison.OrdinalIgnoreCase))
                                _ghostCounter++;

                            pass = TestResultENUM.Pass;
                            // cnt counts every report with a ghost detection this tick, whether or
                            // not it matches our ID.
                            cnt++;
                        }
                    }
                }
            }


            string  text = "Ghost Traffic [" + cnt;
            // Before the clock starts, _ghostCounterStart is MaxValue, so minutes is negative and
            // the rate check is skipped. Example: 40 matches over 2 minutes is 20 per minute,
            // which is above 15 and adds the ADSB Out note. At four ticks a second, one steadily
            // matching report adds about 240 per minute.
            double minutes = (DateTime.Now - _ghostCounterStart).TotalMinutes;
            if (minutes > 0 && (int)(_ghostCounter / minutes) > 15)
                text += " ADSB Out Detected";
            text += "]";


            UpdateRow(_picAdsbOut, _lblAdsbOut, pass, text);
        }

        /// <summary>
        /// Running total of ghost reports matching our aircraft ID, counted since the rate clock
        /// started.
        /// </summary>
        private int _ghostCounter;

        /// <summary>
        /// Stays Waiting until 40 CRC checks have been counted, then fails when more than 5% were
        /// bad. For example, 3 bad out of 50 is 6%, a fail; 2 out of 50 is 4%, a pass.
        /// </summary>
        private void CrcTest()
        {
            TestResultENUM pass;

            if (AdsbController.Instance.ConnectionStatus == AdsbController.ConnectionStatusENUM.NotConnected)
                pass = TestResultENUM.Nothing;
            else
            {
                int total = AdsbDevice.S.BadCRC + AdsbDevice.S.GoodCRC;
                double percent = (total > 0) ? ((double)AdsbDevice.S.BadCRC / total) : 0;

                if (total < 40)
                    pass = TestResultENUM.Waiting;
                else if (percent > 0.05)
                    pass =  TestResultENUM.Fail;
                else 
                    pass =  TestResultENUM.Pass;
            }


            ADSBStats stats = AdsbDevice.S;
            UpdateRow(_picCRC, _lblCRC, pass, "CRC Error Tests [" + (stats.BadCRC + stats.GoodCRC) + "]");
        }

        private void WxTest()
        {
            ADSBStats stats = AdsbDevice.S;
            // Adds the FIS-B product counters into one total; any nonzero total passes.
            int count = stats.PirepUpdates + stats.TfrUpdates + stats.NOTAMCount + +stats.MetarUpdates + stats.MetarUpdates + stats.TafUpdates + stats.WindUpdates + stats._nexradMsgCount;

            TestResultENUM result;

            // This rule is shared with the traffic and tower tests. Any received data passes.
            // Without a passing heartbeat there is no live stream to wait on, so the row shows
            // Nothing; otherwise it shows Waiting.
            if (count > 0)
                result = TestResultENUM.Pass;
            else if (_HeartBeatResult != TestResultENUM.Pass)
                result = TestResultENUM.Nothing;
            else
                result = TestResultENUM.Waiting;


            string text = "FIS-B (wx/notams/etc) [" + count + "]";
            UpdateRow(_picWeather, _lblWeather, result, text);
        }

        private void TrafficTest()
        {
            TestResultENUM result;

            if (AdsbDevice.S._trafficUpdates > 0)
                result = TestResultENUM.Pass;
            else if (_HeartBeatResult != TestResultENUM.Pass)
                result = TestResultENUM.Nothing;
            else
                result = TestResultENUM.Waiting;



            ADSBStats stats = AdsbDevice.S;
            UpdateRow(_picTraffic, _lblTraffic, result, "TIS-B (traffic) [" + stats._trafficUpdates + "]");
        }

        private void TowerTest()
        {
            TestResultENUM result;

            // Uses the static TowerCount on AdsbDevice rather than a field of the stats object.
            if (AdsbDevice.TowerCount > 0)
                result = TestResultENUM.Pass;
            else if (_HeartBeatResult != TestResultENUM.Pass)
                result = TestResultENUM.Nothing;
            else
                result = TestResultENUM.Waiting;

            UpdateRow(_picTower, _lblTower, result, "Receiving Tower (Count = " + AdsbDevice.TowerCount + ")");
        }

        /// <summary>
        /// Defaults to Fail. A pass needs both ownship updates and a valid current location.
        /// Without a heartbeat the row shows Nothing. Otherwise it waits for up to 300 s after the
        /// last stats reset and then fails.
        /// </summary>
        private void GpsTest()
        {
            TestResultENUM result = TestResultENUM.Fail;

            if (AdsbDevice.S._ownshipUpdates > 0 && OwnshipReport.Current.Location.IsValid)
                result = TestResultENUM.Pass;
            else if (_HeartBeatResult != TestResultENUM.Pass)
                result = TestResultENUM.Nothing;
            else if (SecondsSinceLastReset() < 300)
                result = TestResultENUM.Waiting;

            ADSBStats stats = AdsbDevice.S;
            // Like the heartbeat row, the text is written to the label inside the argument list.
            UpdateRow(_picGPS, _lblGPS, result, _lblGPS.Text = "GPS Updates [" + stats._ownshipUpdates + "]");
        }

        /// <summary>
        /// Measured from AdsbDevice.S.LastReset, so it restarts whenever the stats are reset.
        /// </summary>
        private double SecondsSinceLastReset()
        {
            return ((DateTime.Now - AdsbDevice.S.LastReset).TotalSeconds);
        }

        /// <summary>
        /// Checks run in order. Any heartbeat passes, even with no device selected. If none has
        /// arrived, device None gives Nothing and a missing connection gives Waiting. A connected
        /// device gets a 10 s grace after the last reset, and after that the test fails.
        /// </summary>
        private TestResultENUM HeartbeatTest()
        {
            if (AdsbDevice.S.HeartbeatCount > 0)
                return TestResultENUM.Pass;

            if(CurrentState.Settings.SelectedWifiDevice == Iflysettings.Wifi.Brand.None)
                return TestResultENUM.Nothing;

            if(AdsbController.Instance.ConnectionStatus == AdsbController.ConnectionStatusENUM.NotConnected)
                return TestResultENUM.Waiting;
                
            if(AdsbController.Instance.ConnectionStatus != AdsbController.ConnectionStatusENUM.NotConnected)
            {
                // Give it 10 seconds since the last reset, before we take action:
                if (SecondsSinceLastReset() < 10)
                    return TestResultENUM.Waiting;
            }

            return TestResultENUM.Fail;
        }

        /// <summary>
        /// Sets _isDirty on every call, whether or not the status text changed.
        /// </summary>
        private void UpdateConnectedStatus()
        {
            string status = "";
            // "Not Connected" only when the user chose no device; a chosen device that has not
            // connected yet reads "Waiting for Device".
            if(AdsbController.Instance.ConnectionStatus == AdsbController.ConnectionStatusENUM.NotConnected)
            {
                if(CurrentState.Settings.SelectedWifiDevice == Iflysettings.Wifi.Brand.None)
                    status = "Not Connected";
                else
                    status = "Waiting for Device";
            }
            else
            {
                // Shows the type the device reports it connected as, which can differ from the
                // selected brand, for example under auto-detect.
                status = "Connected to " + Iflysettings.Wifi.GetBrandText(AdsbController.Instance._adsbDevice.ConnectedAdsbType);
            }

            UpdateRow(null, _lblStatus, TestResultENUM.Nothing, status);
            _isDirty = true;
        }
        /// <summary>
        /// Pass null for pic on text-only rows. Icons are compared by reference to the shared
        /// bitmaps, so reassigning the same image does not set _isDirty.
        /// </summary>
        private void UpdateRow(PictureBox pic, Label lbl, TestResultENUM pass, string message)
        {
            if (pic != null)
            {
                if (pass == TestResultENUM.Pass && !ReferenceEquals(pic.Image, _iconPass))
                {
                    pic.Image = _iconPass;
                    _isDirty = true;
                }
                else if (pass == TestResultENUM.Fail && !ReferenceEquals(pic.Image, _iconFail))
                {
                    pic.Image = _iconFail;
                    _isDirty = true;
                }
                else if (pass == TestResultENUM.Waiting)
                {
                    // The frame follows the wall-clock second, for example second 7 gives frame 1.
                    // A waiting icon therefore changes, and marks the form dirty, about once a
                    // second.
                    int idx = Time.Now.Second % 3;
                    if(!ReferenceEquals(pic.Image, _iconWait[idx]))
                    {
                        pic.Image = _iconWait[idx];
                        _isDirty = true;
                    }
 
                        
                }
                else if (pass == TestResultENUM.Nothing)
                {
                    if (pic.Image != null)
                    {
                        pic.Image = null;
                        _isDirty = true;
                    }
                }

            }

            if (lbl != null)
            {
                // Only a real text change marks the form dirty.
                if (lbl.Text != message)
                {
                    lbl.Text = message;
                    _isDirty = true;
                }
            }
        }

        #endregion
        
        #region UI Events
        private void btnOptions_Click(IControl btn, Point clickPoint)
        {
            // The menu opens at the current mouse position, with this form as its owner.
            PopupMenu menu = new PopupMenu("Wireless Device Options", Coordinate.Null, Platform.Instance.MousePosition, this);


            menu.AddItem("Change Selected Device", "ADSB.png", btnChange_Click, null);
            // Draws attention to device selection while nothing is connected.
            if (AdsbController.Instance.ConnectionStatus == AdsbController.ConnectionStatusENUM.NotConnected)
                menu.HighlightLastItem();

            menu.AddItem("Reset / Reconnect", "RotateLeft.png", btnResetConnection_Click);

            bool isPlayback = AdsbDevice.Playback != null;

            menu.AddItem("Show Detailed Form", null, ShowConnectedDevicesForm);

            // Logger toggling is hidden during playback, detected by AdsbDevice.Playback being
            // non-null.
            if (!isPlayback)
                menu.AddItem("Enable ADS-B Logger", menu.CheckImage(AdsbDevice.IsRawDataLoggingEnabled), _ToggleAdsbLogging);

            AvidyneController.MenuOptions.AddAvidyneOption(menu, this);

            menu.Show();
        }

         
        /// <summary>
        /// Closes this dialog first, then opens the detailed form through UI with the main app form
        /// as parent instead of this one.
        /// </summary>
        private void ShowConnectedDevicesForm(Coordinate coord, Point point, object tag)
        {
            Close();

            // Re-open via this method so the parent is correct
            UI.Instance.ConnectedDevicesForm_Show(CurrentState.AppForm);
        }


        private void btnChange_Click(Coordinate coord, Point mouseLoc, object tag)
        {
            // Go though the wifi connection options
            PopupMenu menu = new PopupMenu("Select Wireless Device", Coordinate.Null, Platform.Instance.MousePosition, this);
           
            _AddDeviceOption(menu, Iflysettings.Wifi.Brand.None, "None (ADS-B Off)");
            _AddDeviceOption(menu, Iflysettings.Wifi.Brand.AutoDetect, "AUTO-DETECT (Recommended)");
            // Highlights the auto-detect entry, the item just added, as the recommended choice.
            menu.HighlightLastItem();

            _AddDeviceOption(menu, Iflysettings.Wifi.Brand.Stratux);
            _AddDeviceOption(menu, Iflysettings.Wifi.Brand.StratusIII);


            _AddDeviceOption(menu, Iflysettings.Wifi.Brand.Avidyne5xx);

            _AddDeviceOption(menu, Iflysettings.Wifi.Brand.Clarity);

#pragma warning disable CS0612 // Type or member is obsolete
            _AddDeviceOption(menu, Iflysettings.Wifi.Brand.Dual_XGPS);
#pragma warning restore CS0612 // Type or member is obsolete

            _AddDeviceOption(menu, Iflysettings.Wifi.Brand.FreeFlight);
            _AddDeviceOption(menu, Iflysettings.Wifi.Brand.Levil_AHRS);
            _AddDeviceOption(menu, Iflysettings.Wifi.Brand.iLevil);
            _AddDeviceOption(menu, Iflysettings.Wifi.Brand.NavWorx);
            _AddDeviceOption(menu, Iflysettings.Wifi.Brand.Pathfinder);
            _AddDeviceOption(menu, Iflysettings.Wifi.Brand.SkyRadar);
            _AddDeviceOption(menu, Iflysettings.Wifi.Brand.Stratus_Beta);
            _AddDeviceOption(menu, Iflysettings.Wifi.Brand.SkyGuardTWX_VisionPro_Transceiver);
            _AddDeviceOption(menu, Iflysettings.Wifi.Brand.SkyGuardTWX_Receiver);
            _AddDeviceOption(menu, Iflysettings.Wifi.Brand.LynxL3);
            _AddDeviceOption(menu, Iflysettings.Wifi.Brand.Dynon_SkyView);
            menu.Show();
        }

   
        private void btnResetConnection_Click(Coordinate coord, Point mouseLoc, object tag)
        {
            // Restarts the connection of the controller's current device with a reason string; no
            // settings change.
            AdsbController.Instance._adsbDevice.RestartConnection("Restart Clicked");
        }

        private void btnClose_Click(IControl btn, Point clickPoint)
        {
            Close();
        }

        private void _ToggleAdsbLogging(Coordinate coord, Point mouseLoc, object tag)
        {
            // Flips raw logging to the opposite of its current state.
            AdsbDevice.ToggleAdsbLogging(!AdsbDevice.IsRawDataLoggingEnabled);
        }

        /// <summary>
        /// Labels the entry with the brand's display text.
        /// </summary>
        private void _AddDeviceOption(PopupMenu menu, Iflysettings.Wifi.Brand brand)
        {
            String text = Iflysettings.Wifi.GetBrandText(brand);
            _AddDeviceOption(menu, brand, text);
        }
        private void _AddDeviceOption(PopupMenu menu, Iflysettings.Wifi.Brand brand, string text)
        {
            // The radio mark is set only on the entry that matches the saved selection.
            string image = MainMenuController.RadioImage(CurrentState.Settings.SelectedWifiDevice == brand);
            menu.AddItem(text, image, brand, SelectWifiDevice);
        }

        private void SelectWifiDevice(Coordinate clickCoord, Point clickPoint, Iflysettings.Wifi.Brand device)
        {
            _SetWifiDevice(device, this);
        }

        /// <summary>
        /// Does nothing when the chosen device is already selected. Otherwise it saves the new
        /// choice, releases the ADS-B port and asks the mediator to reinitialize the controller, in
        /// that order.
        /// </summary>
        private static void _SetWifiDevice(Iflysettings.Wifi.Brand device, ADSBDevicesForm frm)
        {
            if (device != CurrentState.Settings.SelectedWifiDevice)
            {
                Log.Info("SelectWifiDevice() - ReInitializing Wifi Port: {0}, {1}", CurrentState.Settings.SelectedWifiDevice, device);
                CurrentState.Settings.SelectedWifiDevice = device;
                CurrentState.Settings.Save();

                AdsbController.Instance.ReleasePort("SelectWifiDevice");
                SerialDevices.SerialDeviceControllerMediator.Instance.ReinitializeController(AdsbController.Instance);

                if (lorriRo.Adsb.AvidyneController.IsAvidyne(device))
                {
                    // Shows the Avidyne help on the next tick, after the menu callback has
                    // returned.
                    Platform.Instance.ExecuteOnNextTick(() =>
                    {
                        AvidyneController.MenuOptions.ShowHelp(frm);
                    });
                }
            }
        }

        #endregion
    }
}
