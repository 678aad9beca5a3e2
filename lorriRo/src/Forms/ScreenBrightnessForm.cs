/*
 * Runs a small movable dialog that steps the global screen brightness up or down in 10% steps and
 * switches between day and night mode. Only one copy exists at a time: ShowForm creates one only
 * while Instance is null, and _OnClosing clears Instance and saves the form's position so the next
 * one reopens there. Each brightness click changes UI.Instance.ScreenBrightness and then refreshes
 * the title. A negative brightness is shown as "Default". A 700 ms timer also refreshes the title
 * and redraws, so changes made elsewhere show up here.
 */
using System;
using System.Drawing;
using lorriRo.Controls;

namespace lorriRo.Forms
{
    class ScreenBrightnessForm : iForm
    {
        public static ScreenBrightnessForm  Instance { get; private set; }

        /// <summary>
        /// Position of the last closed form, used instead of the default corner when the form is
        /// rebuilt.
        /// </summary>
        static Point?                       s_LastFormLocation   = null;

        public static void ShowForm()
        {
            if (Instance == null)
            {
                Instance = new ScreenBrightnessForm();
                Instance.Show();
            }
        }

        private ScreenBrightnessForm()
            : base(false)
        {
            OnConstruct();
            // Refreshes every 700 ms so the title keeps up with brightness changes made outside
            // this form.
            AddTimer(true, 700, _timerTick);
        }

        void _timerTick(object sender, EventArgs args)
        {
           _RefreshForm(true);
        }
        
        protected override void _OnClosing()
        {
            base._OnClosing();
            Instance = null;
            // Saved here so a form reopened by the day/night toggle appears where this one was.
            s_LastFormLocation = Location;
        }
        
        private void OnConstruct()
        {
            const int c0 = 6;
            const int c2 = 6;

            int         d0 = c0;

            int         width = 336;
            int         height = TitlebarHeight + iButton.StandardHeight + 16;

            // The default position is the bottom-right corner of the screen with a 2-pixel margin.
            int         xCurr = Constants.Width  - 2 - width;
            int         yCurr = Constants.Height - 2 - height;

            if (s_LastFormLocation != null)
            {
                xCurr = ((Point)s_LastFormLocation).X;
                yCurr = ((Point)s_LastFormLocation).Y;
            }

            ConfigureMoveableDialog(xCurr, yCurr, width, height, "Screen Brightness (100%)");

            int     btnStartingYOffset = _titleBar.Bottom + 3;
            // Three buttons share the width, for example (336 - 2 * 12) / 3 = 104, placed at x 6,
            // 116 and 226; the last is one pixel wider and ends at 331.
            int     buttonWidth = (Width - 2 * (c0 + c2)) / 3;

            iButton btn = AddButton("Brighten\nScreen", d0, btnStartingYOffset, buttonWidth, _btnBrighten_Click);
                    btn.Height += 6;
            d0 += buttonWidth + c2;

            iButton brightIV = AddButton("Darken\nScreen", d0, btnStartingYOffset, buttonWidth, _btnDarken_Click);
                    brightIV.Height += 6;
            d0 += buttonWidth + c2;

            // The label offers the opposite of the current mode, and the toggle rebuilds the form
            // so the label stays correct.
            string txt = CurrentState.IsNightMode ? "Day\nMode" : "Night\nMode";
            iButton daynightIV = AddButton(txt, d0, btnStartingYOffset, buttonWidth + 1, _btnToggleDayNightMode_Click);
            daynightIV.Highlighted = true;
            daynightIV.Height += 6;

            SetFontDependencies(btn, brightIV, daynightIV);
            
            _RefreshForm(false);
            _OnConstruct();
        }

        void _RefreshForm(bool forceRefresh)
        {
            // Negative brightness means the default setting, so the title reads "Default" rather
            // than a percentage.
            string  txt = (UI.Instance.ScreenBrightness >= 0) ? UI.Instance.ScreenBrightness + "%" : "Default";
            string  titleText = "Screen Brightness (" + txt + ")";

            // The text is assigned only when it changes, because the timer calls this every 700
            // ms.
            if (titleText != _titleBar.Text)
            {
                _titleBar.Text = titleText;
            }

            if (forceRefresh)
                DrawnPanel.Draw("Refresh");
        }

        void _btnBrighten_Click(iControl btn, Point mouseLoc)
        {
            // Cycles from default to 100, from 100 or more back to default, and otherwise adds 10,
            // so the sequence 0, 10 … 100 wraps to -1.
            if (UI.Instance.ScreenBrightness < 0)
            {
                UI.Instance.ScreenBrightness = 100;
            }
            else if (UI.Instance.ScreenBrightness >= 100)
            {
                UI.Instance.ScreenBrightness = -1;
            }
            else
            {
                UI.Instance.ScreenBrightness += 10;
            }

            // Pauses briefly and processes pending events before redrawing the new title.
            Utilities.ThreadSleep(40);
            Platform.Instance.DoEvents("BrightenScreen-Click");
            _RefreshForm(true);

        }

        void _btnDarken_Click(iControl btn, Point mouseLoc)
        {
            // Cycles from default to 90 and from 0 to default, otherwise subtracts 10, so 100 goes
            // to 90, 80 … 0 and then to -1.
            if (UI.Instance.ScreenBrightness < 0)
            {
                UI.Instance.ScreenBrightness = 90;
            }
            else if (UI.Instance.ScreenBrightness == 0)
            {
                UI.Instance.ScreenBrightness = -1;
            }
            else
            {
                UI.Instance.ScreenBrightness -= 10;
            }
            Utilities.ThreadSleep(40);
            Platform.Instance.DoEvents("DarkenScreen-Click");
            _RefreshForm(true);

        }

        void _btnToggleDayNightMode_Click(iControl btn, Point mouseLoc)
        {
            // Closing first clears Instance through _OnClosing, so the ShowForm call below builds
            // a fresh form with the new label.
            Close();
            CurrentState.IsNightMode = !CurrentState.IsNightMode;
            ScreenBrightnessForm.ShowForm();
        }
    }
}
