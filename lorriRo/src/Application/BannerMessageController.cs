/*
 * Drives one banner text control that takes turns between a GPS signal alert and short-lived
 * streaming or download progress messages. Callers hand in text through SetStreamingMessage and
 * SetDownloadMessage. Update runs on the next tick, and again every 250 ms while a data message
 * exists, and calls _Update. _Update flips turns on a timer, drops expired messages, picks colours
 * and flickers the border. _UpdateGpsMessage passes back the GPS text and styling through ref
 * parameters. A click on the banner on the ground offers either data update details or hiding the
 * GPS warning, and a hide blocks unhiding for five minutes.
 */
using System;
using System.Drawing;

namespace lorriRo.Application
{
    using lorriRo.Licensing;
    using lorriRo.MapControls;

    public class BannerMessageController
    {
        public enum GpsAlertMode
        {
            NoAlert,
            WeakSignal,
            NoSignal
        }
        public enum Mode
        {
                NoMsg,
                Streaming,
                Downloading,
                GpsAlert
            };

        public GpsAlertMode GpsMode = GpsAlertMode.NoAlert;
        /// <summary>
        /// A non-null StreamMsg counts as an active streaming message; _Update sets it back to null
        /// once ApplicationTime passes StreamMsgTimeout.
        /// </summary>
        public string StreamMsg;
        public Time StreamMsgTimeout = Time.Zero;
        /// <summary>
        /// Same rule as StreamMsg, using DownloadMsgTimeout.
        /// </summary>
        public string DownloadMsg;
        public Time DownloadMsgTimeout = Time.Zero;

        public bool HasGpsAlert { get { return GpsMode != GpsAlertMode.NoAlert; } }
        public bool HasStreamingMsg { get { return StreamMsg != null; } }
        public bool HasDownloadMsg { get { return DownloadMsg != null; } }

        /// <summary>
        /// Deadline after which _Update flips between the GPS turn and the data turn; setting it to
        /// Zero forces a flip on the next _Update.
        /// </summary>
        private Time _timeToToggleMessage = Time.Zero;
        /// <summary>
        /// True while the current turn belongs to the GPS alert rather than to a streaming or
        /// download message.
        /// </summary>
        private bool _isShowingGpsMsg = false;
        public TextControl Control;

        private bool _isHidden = false;
        private Time _earliestTimeToUnhide = Time.Zero;

        /// <summary>
        /// Setting true stores an unhide time five minutes ahead, and setting false before that
        /// time is ignored, so a hidden GPS warning stays hidden at least five minutes even when
        /// _Update tries to clear it.
        /// </summary>
        public bool IsHidden
        {
            get { return _isHidden; }
            set
            {
                if (_isHidden == value) return;
                if (!value && Time.ApplicationTime < _earliestTimeToUnhide) return;
                if (value)
                {
                    _earliestTimeToUnhide = Time.ApplicationTime + Time.FromMinutes(5);
                }
                _isHidden = value;
            }
        }

        private iColor _textColorOn = new iColor(iColors.White, iColors.Gray_Light);
        private iColor _textColorOff = new iColor(iColors.Gray_Lighter2, iColors.Gray_MedLight);
        private bool _isFlickerOn = false;
        private Time _earliestTimeForNextFlicker = Time.Zero;
        private iColor _textOutlineFlickerOn = iColors.Black;
        /// <summary>
        /// While true, _UpdateGpsMessage reapplies GPS text and styling even if the text is
        /// unchanged; _Update clears it after each pass that shows a message.
        /// </summary>
        public bool IsMessageDirty = true;
        private iPen _outline_NoSignal = new iPen(new iColor(iColors.Gray_Darker2, iColors.Gray_Light));
        private iPen _outline_WeakSignal = new iPen(new iColor(iColors.Gray_Darker, iColors.Gray_Lighter2));
        private const string GPS_WEAK_LOCK_TEXT = "Weak GPS Signal";
        private const string GPS_NO_LOCK_TEXT = "No GPS Position Lock";
        private const string GPS_INSTRCONFIG_TEXT = "GPS Alerts Show Here...";
        /// <summary>
        /// _GetDots cycles this through 0..3; starting at 1 makes the first suffix three dots.
        /// </summary>
        private int _progressDotCount = 1;

        private iColor _weakSignalBackColor = new iColor(iColors.Gray, iColors.Gray_Dark);
        private iColor _noSignalBackColor = new iColor(iColors.Red, iColors.Red_Dark);
        private iColor _instConfigBackColor = new iColor(iColors.Gray_Dark, iColors.Gray_Darker);
        private iColor _downloadBackColor = new iColor(iColors.Blue_Dark, iColors.Blue_Darker);
        private iColor _streamBackColor = new iColor(iColors.Green_Dark, iColors.Green_Darker);

        
        /// <summary>
        /// The control starts invisible and is sized larger for the enlarged layout; clicks are
        /// routed to GpsErrorMessage_Click.
        /// </summary>
        public BannerMessageController()
        {
            Control = new TextControl();
            Control.Font = iFonts.Tahoma12Bold;
            Control.BorderPen = _outline_WeakSignal;
            Control.ForeColor = _textColorOn;
            Control.BackColor = _noSignalBackColor;
            Control.Clickable = true;
            Control.Click += new MapControl.ClickEventHandler(GpsErrorMessage_Click);
            if (iFonts.IsLayoutEnlarged)
            {
                Control.Size = new System.Drawing.Size(220, 35);
            }
            else
            {
                Control.Size = new System.Drawing.Size(200, 30);
            }
            Control.Visible = false;
        }

        /// <summary>
        /// Each non-null call pushes the streaming timeout to three seconds from now, so the
        /// message stays up only while callers keep calling. A repeated identical text only extends
        /// the timeout and schedules nothing.
        /// </summary>
        public void SetStreamingMessage(string msg)
        {
            bool isChanged = (msg != StreamMsg);
            StreamMsg = msg;

            if (msg != null)
            {
                StreamMsgTimeout = Time.ApplicationTime + Time.FromSeconds(3);
                if (_isShowingGpsMsg)
                {
                    // A Zero toggle time makes the next _Update flip at once from the GPS turn to
                    // the stream.
                    _timeToToggleMessage = Time.Zero;
                    Platform.Instance.ExecuteOnNextTick( Update );
                }
                else if (isChanged)
                {
                    
                    // New text while the data turn is active holds that turn for 1.2 s before the
                    // next flip.
                    _timeToToggleMessage = Time.ApplicationTime + Time.FromMilliseconds(1200);
                    Platform.Instance.ExecuteOnNextTick( Update );
                }
            }
            else
            {
                // A null clears the message; Update is scheduled only when this actually changed
                // the text.
                StreamMsgTimeout = Time.Zero;
                if (isChanged)
                {
                    Platform.Instance.ExecuteOnNextTick( Update );
                }
            }
        }

        /// <summary>
        /// Unlike SetStreamingMessage, this schedules no Update and sets a seven-second timeout
        /// even for null. A null still clears the message at once, because HasDownloadMsg checks
        /// only the text.
        /// </summary>
        public void SetDownloadMessage(string msg)
        {
            DownloadMsg = msg;
            DownloadMsgTimeout = Time.ApplicationTime + Time.FromSeconds(7);
        }

        /// <summary>
        /// Exceptions from _Update are only logged as warnings. Afterwards, while any data message
        /// exists, one delayed Update is queued 250 ms out. _isUpdateQueued keeps next-tick and
        /// delayed calls from stacking several delayed chains.
        /// </summary>
        internal void Update()
        {
            try
            {
                _Update();
            }
            catch (Exception e)
            {
                Log.Warn("BannerMessageController.Update() - exception: {0}", e.Message);
            }

            if (!_isUpdateQueued)
            {
                if (HasDownloadMsg || HasStreamingMsg)
                {
                    _isUpdateQueued = true;
                    Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(250), _QueueUpdate);
                }
            }
        }
        private bool _isUpdateQueued = false;
        /// <summary>
        /// The flag is cleared before calling Update so that Update can queue the next 250 ms
        /// round.
        /// </summary>
        private void _QueueUpdate()
        {
            _isUpdateQueued = false;
            Update();
        }

        /// <summary>
        /// Used as the control's suffix for data messages, it animates the text: the count goes 2,
        /// 3, 0, 1, giving "...", "....", ".", "..".
        /// </summary>
        private string _GetDots()
        {
            _progressDotCount = (_progressDotCount + 1) % 4;
            return ("......").Substring(0, 1 + _progressDotCount);
        }

        private void _Update()
        {
            // When the deadline passes, the turn flips. With no data message, the GPS keeps the
            // turn. A GPS turn then lasts 700 ms and a data turn 2000 ms; for example, at 10.0 s a
            // flip to data sets the next flip after 12.0 s.
            if (Time.ApplicationTime > _timeToToggleMessage)
            {
                _isShowingGpsMsg = !_isShowingGpsMsg;
                if (!_isShowingGpsMsg && !HasStreamingMsg && !HasDownloadMsg)
                {
                    _isShowingGpsMsg = true;
                }

                Time timeOut = _isShowingGpsMsg ? Time.FromMilliseconds(700) : Time.FromMilliseconds(2000);
                _timeToToggleMessage = Time.ApplicationTime + timeOut;
            }

            // A streaming message or a user hide takes the turn away from GPS after the timing
            // step. Streaming therefore always preempts the GPS alert, while a download message
            // waits for its turn.
            if (_isShowingGpsMsg)
            {
                if (HasStreamingMsg || IsHidden)
                {
                    _isShowingGpsMsg = false;
                }
            }

            string msg = null;
            bool isMsgHidden = false;
            bool isChanged = false;

            // The banner is suppressed while the plate browser is showing or any sketch mode is
            // on.
            if (!isMsgHidden)
            {
                isMsgHidden = UI.Instance.IsPlateBrowserShowing || SketchModeManager.Instance.Mode != SketchMode.Off;
            }

            // A null msg from _UpdateGpsMessage means no GPS condition applies, so the data
            // messages get this pass instead.
            if (_isShowingGpsMsg)
            {
                _UpdateGpsMessage(ref msg, ref isMsgHidden, ref isChanged);
                isMsgHidden |= IsHidden;
                if (msg == null)
                {
                    _isShowingGpsMsg = false;
                }
            }

            // Expired messages are cleared instead of shown. Streaming text wins over download
            // text in the same pass.
            if (!_isShowingGpsMsg)
            {
                if (StreamMsg != null)
                {
                    if (Time.ApplicationTime > StreamMsgTimeout)
                    {
                        StreamMsg = null;
                    }
                    else
                    {
                        msg = StreamMsg;
                        Control.BackColor = _streamBackColor;
                    }
                }

                if (msg == null && HasDownloadMsg)
                {
                    if (Time.ApplicationTime > DownloadMsgTimeout)
                    {
                        DownloadMsg = null;
                    }
                    else
                    {
                        msg = DownloadMsg;
                        Control.BackColor = _downloadBackColor;
                    }
                }
            }

            // Any active data message lifts the plate browser or sketch suppression, even when msg
            // came from the GPS alert.
            if (isMsgHidden)
            {
                if (HasDownloadMsg || HasStreamingMsg)
                {
                    isMsgHidden = false; // Can't hide important messages.
                }
            }

            if (msg != null)
            {
                bool needsRedraw = false;
                // While a data message exists, every pass counts as changed, so the dot suffix
                // advances and the image is rebuilt on each Update.
                isChanged |= (msg != Control.Text || HasStreamingMsg || HasDownloadMsg);
                if (isChanged)
                {
                    needsRedraw = true;

                    Control.Text = msg;
                    // GPS text is centered and has no suffix. Data text is not centered and gets
                    // the _GetDots suffix.
                    Control.IsTextCentered = _isShowingGpsMsg;
                    if (_isShowingGpsMsg)
                    {
                        Control.GetSuffixMethod = null;
                    }
                    else if (Control.GetSuffixMethod == null)
                    {
                        Control.GetSuffixMethod = _GetDots;
                    }
                }

                // In flight the banner is never suppressed once it has a message.
                if (isMsgHidden && FlightPhaseManager.Instance.IsInFlight)
                {
                    isMsgHidden = false;
                }

                if (needsRedraw)
                {
                    CurrentState.AviationMap.BringMapControlToFront(Control);
                }

                // The flicker toggles at most every 700 ms between a 4-wide border with outlined
                // bright text and a 1-wide border with dimmer text. The check compares the
                // Milliseconds values of the two times.
                if (!isMsgHidden && Control.BorderPen != null && Time.ApplicationTime.Milliseconds > _earliestTimeForNextFlicker.Milliseconds)
                {
                    _earliestTimeForNextFlicker = Time.ApplicationTime + Time.FromMilliseconds(700);
                    _isFlickerOn = !_isFlickerOn;
                    Control.BorderPen.Width = _isFlickerOn ? 4 : 1;
                    Control.TextOutlineColor = _isFlickerOn ? _textOutlineFlickerOn : null;
                    Control.ForeColor = _isFlickerOn ? _textColorOn : _textColorOff;

                    isChanged = true;
                }

                IsMessageDirty = false;
                // The banner is hidden while the map's mouse is down.
                Control.Visible = !isMsgHidden && !AviationMap.Instance.IsMouseDown;
                Control.Clickable = !CurrentState.InstConfigMode;
                // Copying the current colours to the pressed colours keeps the banner looking the
                // same while it is pressed.
                Control.MouseDownBackColor = Control.BackColor;
                Control.MouseDownForeColor = Control.ForeColor;
                if (isChanged)
                {
                    Control.GenerateMessageImage();
                    Control.IsDirty = true;
                    // This is to force a redraw, only works for AviationMap control
                    Control.Container.ImageManager.SetDirty("FlickerNoGPS");
                    AviationMap.Instance.IsMapControlOrderDirty = true;
                }
            }
            else
            {
                // With nothing to show, the banner is hidden. Outside quick-draw mode a hide is
                // also lifted, although the IsHidden setter ignores this until its five-minute
                // lock expires.
                if (!CurrentState.AviationMap.QuickDrawMode)
                {
                    IsHidden = false;
                }
                Control.Visible = false;
            }
        }

        /// <summary>
        /// In 3D HUD mode or with GarbeTro enabled, this returns leaving msg null. Otherwise, in
        /// instrument config mode or on a signal problem outside quick-draw mode, msg starts as the
        /// current text. The checks then run in order: weak signal with a fix, no fix, instrument
        /// config. Each one restyles only if the text differs or IsMessageDirty is set.
        /// </summary>
        private void _UpdateGpsMessage(ref string msg, ref bool isMsgHidden, ref bool isChanged)
        {
            if (Constants.Is3dHudMode 
				 || License.Modes.GarbeTro.IsEnabled) 
			{
				return;
			}

            if (CurrentState.InstConfigMode || (CurrentState.Gps.SignalProblem && !CurrentState.AviationMap.QuickDrawMode))
            {
                msg = Control.Text;

                if (CurrentState.Gps.HasFix && CurrentState.Gps.SignalProblem)
                {
                    if (Control.Text != GPS_WEAK_LOCK_TEXT || IsMessageDirty)
                    {
                        msg = GPS_WEAK_LOCK_TEXT;
                        Control.BackColor = _weakSignalBackColor;
                        Control.ForeColor = _textColorOn;
                        Control.BorderPen = _outline_WeakSignal;
                        isChanged = true;
                        isMsgHidden = false;
                        return;
                    }
                }

                if (!CurrentState.Gps.HasFix)
                {
                    if (Control.Text != GPS_NO_LOCK_TEXT || IsMessageDirty)
                    {
                        // On losing the fix while at Taxi or an earlier phase, and when the flight
                        // plan doesn't default the course to its target waypoint, the airplane
                        // course is reset to zero.
                        if (AviationMap.Instance != null && FlightPhaseManager.Instance.CurrentPhase <= FlightPhase.Taxi && !CurrentState.FlightPlan.ShouldDefaultCourseToTargetWaypoint())
                        {
                            AviationMap.Instance.AirplaneCourse = Angle.Zero;
                        }
                        msg = GPS_NO_LOCK_TEXT;
                        Control.BackColor = _noSignalBackColor;
                        Control.ForeColor = _textColorOn;
                        Control.BorderPen = _outline_NoSignal;
                        isChanged = true;
                        isMsgHidden = false;
                        return;
                    }
                }

                if (CurrentState.InstConfigMode)
                {
                    if (Control.Text != GPS_INSTRCONFIG_TEXT || IsMessageDirty)
                    {
                        msg = GPS_INSTRCONFIG_TEXT;
                        Control.BackColor = _instConfigBackColor;
                        Control.ForeColor = _textColorOn;
                        Control.BorderPen = _outline_WeakSignal;
                        isChanged = true;
                        isMsgHidden = false;
                    }
                }
            }
        }

        /// <summary>
        /// Clicks are ignored in flight. On the ground, an active data message offers the update
        /// details; otherwise the menu offers to hide the GPS warning.
        /// </summary>
        private void GpsErrorMessage_Click(MapControl mapControl)
        {
            if (!FlightPhaseManager.Instance.IsInFlight)
            {
                if (HasDownloadMsg || HasStreamingMsg)
                {
                    PopupMenu menu = new PopupMenu("Data Update Option", Coordinate.Null, Platform.Instance.AbsMousePosition, null);
                    menu.AddItem("View Data Update Details", "Check", _SelectDataUpdats, null);
                    menu.HighlightLastItem();
                    menu.Show();
                }
                else
                {
                    PopupMenu menu = new PopupMenu("Hide GPS Warning Option", Coordinate.Null, Platform.Instance.AbsMousePosition, null);
                    menu.AddItem("Hide GPS Warning Message", "Hide", _HideGpsErrorMessage, null);
                    menu.HighlightLastItem();
                    menu.Show();
                }
            }
        }

        /// <summary>
        /// Starts IsHidden's five-minute lock, then asks the app to recompute component visibility.
        /// </summary>
        private void _HideGpsErrorMessage(Coordinate coord, System.Drawing.Point point, object tag) 
        {
            IsHidden = true;
            CurrentState.App.SetComponentVisibility();
        }
        /// <summary>
        /// Opening the updates view is deferred to the next tick instead of running inside the menu
        /// callback.
        /// </summary>
        private void _SelectDataUpdats(Coordinate coord, System.Drawing.Point point, object tag)
        {
            Platform.Instance.ExecuteOnNextTick(() =>
            {
                UI.Instance.SelectUpdates();
            });
        }

    }
}
