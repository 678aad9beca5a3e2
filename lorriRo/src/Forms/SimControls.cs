/*
 * Provides the simulator's small control pad: six press-and-hold image buttons step speed,
 * vertical speed and track, and the title bar and label show the result. Pressing a button stops
 * map rendering and starts a 150 ms timer. Both the press and each tick call UpdateChangeHandlers,
 * which routes the held button to one of three UserChangeHandler instances. Each handler reads the
 * current value through its getter and picks a step that grows while the button stays down or is
 * pressed again quickly in the same direction. It then rounds the result and writes it back
 * through a setter that updates demo controller state and the labels.
 */
#pragma warning disable IDE1006 // Naming Styles

using System;
using System.Drawing;
using lorriRo.Controls;

namespace lorriRo.Forms {
    class SimControls: iForm {
        public static SimControls Instance { get; private set; }

        private static float[]    _knotsTable;
        private static float[]    _turnTable;
        private static float[]    _fpmTable;

        /// <summary>
        /// Each increment table is indexed by how far a change has accelerated: index 0 is the
        /// first step, and repeated steps move toward the last entry. The freeze-up handler is
        /// subscribed once for the process.
        /// </summary>
        static SimControls() {
            _knotsTable = new float[] {1, 1, 2, 5, 5, 10, 10, 10, 10, 50, 50, 50, 100, 100, 100, 100, 200,200,200, 300, 500, 500, 500, 500, 500, 1000};
            _turnTable  = new float[] {0.25f, 0.25f, 0.5f, 1, 1, 2, 5};
            _fpmTable   = new float[] {50, 50, 100, 100, 100, 200, 300, 500, 500, 1000};
            UI.UI_Freezeup += _OnUIFreezeup;
        }

        /// <summary>
        /// Releases any held button so the timer stops and map rendering resumes.
        /// </summary>
        private static void _OnUIFreezeup() {
            if(Instance != null && Instance._selectedButton != null) {
                Instance.SetState(null);
            }
        }

        public SimControls(): base(false) {
            OnConstruct();
        }

        iImageButton PicSpeedUp;
        iImageButton PicSpeedDn;
        iImageButton PicAltDn;
        iImageButton PicAltUp;
        iImageButton PicTrackL;
        iImageButton PicTrackR;

        iLabel      Label1;
        ITimer     Timer1;

        Time        _doubleClickTimeout;

        private void OnConstruct() {
            // The 150 ms timer is enabled only while a button is held.
            Timer1     = new lorriRo.Application.Timer("SimControls", 150, timer1_Tick);

            bool largeFonts = iFonts.IsLayoutEnlarged;

            int pad      = 5;
            int hpad     = largeFonts ? 4 : 0;
            int xpad     = largeFonts ? 12 : 0;

            int wBtn     = 50;
            int hBtnPad  = 41;
            int hText    = 40;
            int hSliderPad = 50;
            // With normal fonts the form is 2 * (50 + 5) = 110 wide; the enlarged layout adds 12
            // plus 2 * 4, giving 130.
            int w        = 2*(wBtn+pad) + xpad + 2*hpad;

            int h        = 221 + xpad + 2*hpad;
            if(Constants.IsCompactLayout) h -= 5;
            // Placed 180 pixels above the bottom, but the top is capped at 400.
            int y        = Constants.Height-180-h;
            if(y > 400) y = 400;
            int x        = Constants.Width-w-2;

            ConfigureMoveableDialog(x, y, w, h, "Simulation", false);

            DrawnPanel.BackColor = iColor.FromArgb(212, 212, 212, 255);

            int yPos     = _titleBar.Bottom+2 + hpad;

            _titleBar.IsClickable = true;
            _titleBar.Click      += _titleBar_Click;

            int xPos     = pad + hpad;

            PicSpeedUp   = _AddImageButton("SpeedUp",  xPos,                             yPos);
            PicAltUp     = _AddImageButton("AltUp",    xPos + wBtn + xpad,               yPos);
            yPos        += hBtnPad;

            PicSpeedDn   = _AddImageButton("SpeedDn",  xPos,                             yPos);
            PicAltDn     = _AddImageButton("AltDn",    xPos + wBtn + xpad,               yPos);
            // The track buttons sit side by side without the extra gap, shifted right by half of
            // it so they stay centered under the pair above.
            xPos        += xpad/2;
            yPos        += hBtnPad + xpad;

            PicTrackL    = _AddImageButton("TrackL",   xPos,                           yPos);
            PicTrackR    = _AddImageButton("TrackR",   xPos + wBtn,                    yPos);

            yPos        += hSliderPad + hpad;
            xPos         = 2;
            Label1       = AddControl(new iLabel("0 kt", new Rectangle(xPos, yPos, Width-2*xPos, hText-2), 5, iFonts.Tahoma14Bold, iBrushes.Gray_Light, iColors.Black));

            _speedChanger = new UserChangeHandler(0, _GetSpeed, _ChangeSpeed, _knotsTable);
                                  
            // The starting course comes from the active route line's course, then the route line's
            // own course, then the bearing to the target waypoint, and falls back to zero. It is
            // written to persistent state and to the GPS heading.
            Angle course    = CurrentState.PersistentState.CurrentCourse;
            if(CurrentState.FlightData.CurrentRouteLine != null) {
                course = CurrentState.FlightData.CurrentRouteLineCourse;
                if(course.IsNull) course = CurrentState.FlightData.CurrentRouteLine.Course;
            }
            else if(CurrentState.FlightPlan.CurrentTargetWaypoint != null) {
                course = Utilities.Geo.FindCourse(CurrentState.PersistentState.CurrentLocation, CurrentState.FlightPlan.CurrentTargetWaypoint.Location);
            }
            if(course.IsNull) course        = Angle.Zero;
            CurrentState.PersistentState.CurrentCourse = course;
            _lastCourse     = course;
            CurrentState.Gps._lastHeading   = course;

            // PauseAtZero is off for track, so holding a turn button keeps stepping through north
            // instead of pausing at 0.
            _trackChanger = new UserChangeHandler(course.Degrees360, _GetTrack, _ChangeTrack, _turnTable);
            _trackChanger.PauseAtZero=false;

            _vsChanger     = new UserChangeHandler(0, _GetVerticalSpeed, _ChangeVerticalSpeed, _fpmTable);

            _OnConstruct();
        }

        /// <summary>
        /// The first click arms a 250 ms window. A second click inside it hides the pad for 600
        /// seconds, suspends demo expiration for the same period, and hides dialogs for 10 seconds.
        /// A second click after the window only disarms it, so the click after that starts a new
        /// window.
        /// </summary>
        private void _titleBar_Click(iControl arg1, Point arg2) {
            if(_doubleClickTimeout.Milliseconds == 0) {
                _doubleClickTimeout = Time.ApplicationTime+Time.FromMilliseconds(250);
                return;
            }

            if(Time.ApplicationTime < _doubleClickTimeout) {
                DemoController.SuspendDemoExpiration = Time.ApplicationTime + Time.FromSeconds(600);
                Visible = false;

                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(600), delegate { Visible = true; });

                UI.InvokeFromUI("StartDemoMode", delegate{
                    IsDialogVisible = false;
                });
                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(10), delegate{
                    UI.InvokeFromUI("EndDemoMode", delegate{
                        IsDialogVisible = true;
                    });
                });
            }

            _doubleClickTimeout = Time.Zero;
        }

        /// <summary>
        /// IncrementValue plays a click for every applied step, so the button's own click sound is
        /// off.
        /// </summary>
        private iImageButton _AddImageButton(string imageName, int x, int y) {
            string       imageDir = imageName + ".png";
            iImageButton button   = new iImageButton(imageName, imageDir, x, y);
            button.IsClickSoundEnabled = false;
            button.MouseDown      += btn_MouseDown;
            button.MouseUp        += btn_MouseUp;

            AddControl(button);
            return button;
        }

        protected override void _OnClosing() {
            Instance  = null;
            base._OnClosing();
        }

        protected override void _OnClosed() {
            // Restarts map rendering on close, matching the StopRendering done while a button is
            // held.
            CurrentState.AviationMap.StartRendering(this, "SimControl-Closed");
            base._OnClosed();
        }

        private void btn_MouseDown(iControl btn, Point mousePoc) {
            SetState(btn);
        }

        private void btn_MouseUp(iControl btn, Point mousePoc) {
            SetState(null);
        }
        
        /// <summary>
        /// Zeroes speed and vertical speed but leaves track alone; nothing happens while
        /// _speedChanger is unset.
        /// </summary>
        public void Reset() {
            if(_speedChanger != null) {
                _speedChanger.SetValue(0);
                _vsChanger.SetValue(0);
            }
        }

        /// <summary>
        /// Each tick refreshes application time so the repeat and expiration deadlines compare
        /// against the present, then steps the held button. If the button was released, the timer
        /// stops and rendering resumes.
        /// </summary>
        private void timer1_Tick(object sender, System.EventArgs e) {
            Time.UpdateApplicationTime();
            UpdateChangeHandlers();
            if(_selectedButton == null) {
                Timer1.Enabled = false;
                CurrentState.AviationMap.StartRendering(this, "SimControl-ButtonReleased1");
            }
        }

        protected override void _OnShown() {
            Instance = this;
            base._OnShown();
        }

        /// <summary>
        /// _lastSelectedButton lets UpdateChangeHandlers tell a fresh press from a held one.
        /// </summary>
        iImageButton         _selectedButton;
        iImageButton         _lastSelectedButton;

        /// <summary>
        /// Controls that are not image buttons become null and count as a release. Calling
        /// UpdateChangeHandlers here applies the first step at once on press, before the timer's
        /// first tick; on release it resets _lastSelectedButton so the next press counts as fresh.
        /// </summary>
        private void SetState(iControl selectedBox) {
            _selectedButton = selectedBox as iImageButton;
            UpdateChangeHandlers();

            if(_selectedButton != null) {
                CurrentState.AviationMap.StopRendering(this, "SimControl-ButtonDown");
                Time.UpdateApplicationTime();
                Timer1.Enabled = true;
            }
            else {
                Timer1.Enabled = false;
                CurrentState.AviationMap.StartRendering(this, "SimControl-ButtonReleased2");
            }
        }

        /// <summary>
        /// Installed as the playback manager's text setter, so during playback the label shows the
        /// manager's text and the title reads Playback.
        /// </summary>
        private void _SetText(string text) {
            Label1.Text   = text;
            _titleBar.Text  = "Playback";
            DrawnPanel.Draw("TextSet");
        }

        UserChangeHandler _speedChanger;
        UserChangeHandler _trackChanger;
        UserChangeHandler _vsChanger;

        /// <summary>
        /// Turns repeated button steps into accelerating changes of one value that is stored
        /// elsewhere and reached through getter and setter delegates.
        /// </summary>
        class UserChangeHandler {
            /// <summary>
            /// A same-direction press within 700 ms of the last change keeps accelerating. A held
            /// button repeats first after 500 ms, then every 250 ms.
            /// </summary>
            static public Time       ExpirationDuration  = Time.FromMilliseconds(700);
            static public Time       FirstRepeatDelay    = Time.FromMilliseconds(500);
            static public Time       FastRepeatInterval  = Time.FromMilliseconds(250);

            public        float      Value;
            private readonly Func<float, float>    _ValueSetter;
            private readonly Func<float>           _ValueGetter;
            public        bool       WasLastChangePositive;
            public        int        ChangeIncrementIndex;
            public        Time       ChangeExpirationTime = Time.MinimumValue;
            public        Time       NextRepeatTime       = Time.MaximumValue;
            public        float[]    IncrementTable;
            public        bool       PauseAtZero          = true;

            public UserChangeHandler(int initialValue, Func<float> valueGetter, Func<float, float> valueSetter, float[] incrementTable) {
                _ValueGetter = valueGetter;
                _ValueSetter = valueSetter;
                SetValue(initialValue);
                IncrementTable  = incrementTable;
            }

            /// <summary>
            /// The setter may adjust the value, as track does when it wraps, so Value keeps what
            /// the setter returned.
            /// </summary>
            public float SetValue(float newValue) {
                Value = _ValueSetter(newValue);
                return Value;
            }

            /// <summary>
            /// Returns the signed step it applied, or 0 when a held button's repeat time has not
            /// yet come.
            /// </summary>
            public float IncrementValue(bool isPositive, bool isStillDown) {
                if(_ValueGetter != null) Value = _ValueGetter();

                bool      accelerate = false;
                if(isStillDown) {
                    if(Time.ApplicationTime < NextRepeatTime)  return 0;
                    accelerate = true;
                }

                // A quick press again in the same direction accelerates even though it is a fresh
                // press.
                if(isPositive == WasLastChangePositive && Time.ApplicationTime < ChangeExpirationTime) accelerate = true;

                if(accelerate) {
                    ChangeIncrementIndex ++;
                    // The index stops at the last table entry, so the largest step repeats from
                    // then on.
                    if(ChangeIncrementIndex >= IncrementTable.Length) ChangeIncrementIndex = IncrementTable.Length-1;
                    NextRepeatTime     = Time.ApplicationTime+FastRepeatInterval;
                }
                else {
                    ChangeIncrementIndex    = 0;
                    NextRepeatTime          = Time.ApplicationTime+FirstRepeatDelay;
                }

                float    value    = IncrementTable[ChangeIncrementIndex];

                // Large steps are kept below half the current magnitude. With speed 60 and index 9
                // (step 50), half is 30, so the index falls to 8 (step 10). Steps of 10 or less,
                // and indices 0 and 1, are never limited.
                float   curValue    = 0.5f * Math.Abs(Value);
                if(value > 10 && value >= curValue && ChangeIncrementIndex > 1) {
                    while(ChangeIncrementIndex > 0 && IncrementTable[ChangeIncrementIndex] >= curValue) {
                        ChangeIncrementIndex--;
                    }
                    value = IncrementTable[ChangeIncrementIndex];
                }

                // Results snap to a multiple of the step, with 2 widened to 5 and fractional steps
                // not rounded. If snapping would give back the current value, the unrounded sum is
                // kept: speed 50 plus step 2 gives 52, which rounds back to 50, so 52 stands.
                int      roundTo  = value >= 1.0f ? (int)Math.Round(value) : 0;
                if(roundTo == 2) roundTo = 5;

                if(!isPositive) value *= -1;

                ChangeExpirationTime= Time.ApplicationTime+ExpirationDuration;
                WasLastChangePositive= isPositive;

                float origValue = Value;
                float newValue  = Value + value;

                if(roundTo >= 1) {
                    int newPlusRound   = (int)Math.Round(((double)newValue)/roundTo);
                    int newValueRounded= roundTo * newPlusRound;

                    if(newValueRounded != Value) newValue = newValueRounded;
                }

                // A step that crosses zero lands on zero instead, so vertical speed 100 minus 200
                // becomes 0 rather than -100.
                if(origValue * newValue < 0) {
                    newValue    = 0;
                }

                Platform.Instance.PlayClick();
                SetValue(newValue);
                // With PauseAtZero, reaching or crossing zero sets the index to -1 and waits the
                // first-repeat delay. The value holds at zero, and the next accelerated step
                // restarts at index 0.
                if(PauseAtZero) {
                    if(origValue*Value < 0 || Value == 0) {
                        ChangeIncrementIndex = -1;
                        NextRepeatTime       = Time.ApplicationTime+FirstRepeatDelay;
                    }
                }

                return value;
            }
        }

        private void UpdateChangeHandlers() {
            // Runs under a lock on this form because both button events and the timer tick call
            // it.
            Lock.Execute(this, "SimControls.UpdateChangeHandlers", delegate {
                // The held button differs from the last one seen only on the first call after a
                // press; later calls count as held and follow repeat timing.
                bool isFirstDown      = _selectedButton != null && _selectedButton !=_lastSelectedButton;
                _lastSelectedButton   = _selectedButton;

                if(_selectedButton == PicTrackL || _selectedButton == PicTrackR) {
                    bool isPositive     = _selectedButton == PicTrackR;
                    _trackChanger.IncrementValue(isPositive, !isFirstDown);

                    // Track changes flag the map as changed so it redraws with the new course.
                    CurrentState.AviationMap.SetMapChanged("SIM.TrackChanged");
                }
                else if(_selectedButton == PicSpeedDn || _selectedButton == PicSpeedUp) {
                    bool isPositive    = _selectedButton == PicSpeedUp;
                    _speedChanger.IncrementValue(isPositive, !isFirstDown);
                }
                else if(_selectedButton == PicAltDn || _selectedButton == PicAltUp) {
                    bool isPositive     = _selectedButton == PicAltUp;
                    _vsChanger.IncrementValue(isPositive, !isFirstDown);
                }

                if(_selectedButton != null) DrawnPanel.Draw("UpdateSimState");

            }, 300 /* Wait 0.3 sec */);
        }

        /// <summary>
        /// In magnetic mode, the title shows the given magnetic course with m and the label shows
        /// the demo course marked (true); otherwise both show the course with t.
        /// </summary>
        private void _UpdateCourse(Angle course) {
                _lastCourse = course;
                string crsText = Utilities.Geo.NiceDirection2(course, Coordinate.Null, false);
                _titleBar.Text = crsText + (CurrentState.Settings.MagneticBearings ? "m" : "t");
                if(CurrentState.Settings.MagneticBearings) {
                    Label1.Text = Utilities.Geo.NiceDirection(DemoController.DemoCourse, Coordinate.Null, false) + "(true)";
                }
                else {
                    Label1.Text = _titleBar.Text;
                }
                DrawnPanel.Draw("CourseUpdated");
        }

        /// <summary>
        /// Refreshes the display only when the course has changed; in magnetic mode the persistent
        /// course is converted before the comparison.
        /// </summary>
        private void _checkCourse() {
            if(Instance == null) return;
            if(Time.ApplicationTime < _earliestUpdate) return;

            Angle crs      = CurrentState.PersistentState.CurrentCourse;
            if(CurrentState.Settings.MagneticBearings) crs = Utilities.Geo.ConvertTrueToMagnetic(crs, CurrentState.PersistentState.CurrentLocation);
            if(crs != _lastCourse) _UpdateCourse(crs);
        }

        private float    _GetSpeed() {return DemoController.DemoSpeed.Knots;}

        /// <summary>
        /// During GPS playback the speed buttons scale playback speed instead of the demo speed,
        /// and newValue is returned unchanged. Going down from 16 units halves to 8, while from 12
        /// it halves to 6 and then drops to 0.
        /// </summary>
        private float _ChangeSpeed(float newValue) {
            Obstruction.Layer.Instance.IsQueryDirty = true;
            GPS.PlaybackManager manager = CurrentState.Gps.Playback;
            bool isPositive = _selectedButton == PicSpeedUp;
            if(manager.IsActive) {
                if(isPositive) {
                    if(manager.SpeedScalar._Units >= 16)   manager.SpeedScalar._Units *= 2;
                    else                                   manager.SpeedScalar.Value = 1;
                }
                else {
                    if(manager.SpeedScalar._Units == 0)    manager.SpeedScalar._Units = -16;
                    else if(manager.SpeedScalar._Units < 0)manager.SpeedScalar._Units *= 2;
                    else if(manager.SpeedScalar._Units > 16) manager.SpeedScalar.Value  = 1;
                    else { manager.SpeedScalar._Units /= 2; if(manager.SpeedScalar._Units < 8) manager.SpeedScalar._Units = 0; }
                }

                if(manager.TextSetter == null) manager.TextSetter = _SetText;
            }
            else {
                // Without playback, the value becomes the demo speed and both labels show it in
                // whole knots, so 52.4 shows 52 kt.
                DemoController.DemoSpeed = Speed.FromKnots(newValue);
                Label1.Text  = DemoController.DemoSpeed.Knots.ToString("#0") + " kt";
                _titleBar.Text = Label1.Text;
            }

            return newValue;
        }

        private float    _GetTrack() {return (float)DemoController.DemoCourse.Degrees360D; }

        /// <summary>
        /// Wraps one turn into range, so -5 becomes 355 and 365 becomes 5.
        /// </summary>
        private float _ChangeTrack(float newValue) {
            if(newValue < 0     ) newValue += 360;
            if(newValue > 360   ) newValue -= 360;

            // The demo course is always stored as true; only the displayed course is converted in
            // magnetic mode.
            if(!CurrentState.Settings.MagneticBearings) {
                DemoController.DemoCourse = Angle.FromDegrees(newValue);
                _UpdateCourse(DemoController.DemoCourse);
            }
            else {
                DemoController.DemoCourse = Angle.FromDegrees(newValue);
                Angle    _NewMagCourse = Utilities.Geo.ConvertTrueToMagnetic(DemoController.DemoCourse, CurrentState.PersistentState.CurrentLocation);
                _UpdateCourse(_NewMagCourse);
            }

            return newValue;
        }

        private float    _GetVerticalSpeed() {return (float)DemoController.SimControlsAltitudeFPM; }

        /// <summary>
        /// Vertical speed goes straight to the demo controller, and both labels show it as whole
        /// feet per minute.
        /// </summary>
        private float _ChangeVerticalSpeed(float newValue) {
            DemoController.SimControlsAltitudeFPM = newValue;
            Label1.Text  = DemoController.SimControlsAltitudeFPM.ToString("#0") + " fpm";
            _titleBar.Text = Label1.Text;
            return newValue;
        }

        Angle       _lastCourse;
        Time        _earliestUpdate;
    }
}
