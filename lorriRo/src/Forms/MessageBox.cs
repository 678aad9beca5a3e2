/*
 * Replaces the standard message box with dialogs built as movable iForm windows, either modal
 * (ShowModal, which returns the pressed button's iDialogResult) or modeless (Show, which returns
 * None at once). In 3D HUD mode both paths skip the dialog: ShowModal answers Yes for YesNo and OK
 * for everything else, and Show only logs. OnConstruct sizes the dialog to the measured message
 * text, places it, and lays out one to three centered buttons. Each button carries the
 * DialogResult it returns. Two static one-shot requests on iMessageBox, NextLocation and
 * HighlightButtonIndex, are consumed and reset the first time a dialog is built.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;

using lorriRo.Controls;
using lorriRo.Forms;


using iMessageBox = lorriRo.iMessageBox;
using iDialogResult = lorriRo.iDialogResult;


namespace lorriRo.Forms 
{
    // message box replacement for lightweight modeless form environment
    //
    class MessageBox : iForm
    {
        // Optional, user-defined button overlays:
        //
        public iButton Button0;                 // returns DialogResult.Cancel
        /// <summary>
        /// Button1 is left null when only one button is shown; _OnShowing relies on this to pick
        /// the default button.
        /// </summary>
        public iButton Button1;                 // returns DialogResult.Cancel or .No
        public iButton Button2;                 // returns DialogResult.OK or .Yes

        // Optional caption overrides for the buttons:
        //
        public string? Text0;
        public string? Text1;
        public string? Text2;


        // ************************ Static Factory Methods **************************

        public static iDialogResult ShowModal(IForm parentForm, string text, string caption, iMessageBox.Buttons buttons)
        {
            return ShowModal(parentForm, text, caption, buttons, iMessageBox.Location.Center);
        }

        // additional method with preferred placement of modal message box :
        //
        public static iDialogResult ShowModal(IForm owner, string text, string caption, iMessageBox.Buttons buttons, iMessageBox.Location preferredLocation)
        {
            return _ShowModal(owner, text, caption, buttons, preferredLocation);
        }

        /// <summary>
        /// Shared body of the overloads without custom captions; unlike the caption overload it
        /// does not check for the main thread.
        /// </summary>
        static iDialogResult _ShowModal(IForm owner, string text, string caption, iMessageBox.Buttons buttons, iMessageBox.Location preferredLocation)
        {
            if (Constants.Is3dHudMode)
            {
                Log.Info("MsgBox.ShowModal(): 3D HUD MODE DETECTED, SUPRESSING MODAL FORM: '{0}', {1}", caption, text);

                // Prevent us from being stuck on "next alert suppressed"...
                //
                if (buttons == iMessageBox.Buttons.YesNo)
                {
                    return iDialogResult.Yes;
                }

                return iDialogResult.OK;
            }

            var dlg = new MessageBox(owner, text, caption, buttons, preferredLocation);
            dlg.OnConstruct();
            return ShowDialog(dlg);
        }

        // extension with custom button captions :
        //
        public static iDialogResult ShowModal(IForm owner, string text, string caption,
                    iMessageBox.Buttons buttons, iMessageBox.Location preferredLocation, string? button1Text, string? button2Text, string? button0Text = null)
        {
            // Off the UI thread the whole call, including this check, is re-run inside a
            // main-thread callback. The callback stores its result in invokedResult, which stays
            // None unless the callback has run before the return below.
            if (CurrentState.IsMainThread == false)
            {
                Log.Info("MsgBox.ShowModal() - from non-UI thread: {0}, {1}", Thread.CurrentThread.Name, caption);
                iDialogResult invokedResult = iDialogResult.None;

                lorriRo.AviationMap.Instance.InvokeOnMainThread("MsgBox.ShowModal: " + caption, () =>
                {
                    invokedResult = MessageBox.ShowModal(owner, text, caption, buttons, preferredLocation, button1Text, button2Text, button0Text);
                });

                return invokedResult;
            }

            if (Constants.Is3dHudMode)
            {
                Log.Info("MsgBox.ShowModal(): 3D HUD MODE DETECTED, SUPRESSING MODAL FORM: '{0}', {1}", caption, text);

                // Prevent us from being stuck on "next alert suppressed"...
                //
                if (buttons == iMessageBox.Buttons.YesNo)
                {
                    return iDialogResult.Yes;
                }

                return iDialogResult.OK;
            }

            // The parameter names and fields cross over: button1Text captions Button2 (OK/Yes),
            // button2Text captions Button1 (Cancel/No), and button0Text captions Button0.
            var dlg = new MessageBox(owner, text, caption, buttons, preferredLocation)
            {
                Text2 = button1Text,
                Text1 = button2Text,
                Text0 = button0Text,
            };
            dlg.OnConstruct();
            return ShowDialog(dlg);
        }

        private static iDialogResult ShowDialog(MessageBox frm)
        {
            // Set just before ShowDialog on every modal path in this class.
            frm.OverridesModal = true;

            return frm.ShowDialog();
        }

        // additional method with preferred placement of modal message box :
        //
        public static iDialogResult Show(IForm owner, string text, string caption, iMessageBox.Buttons buttons, iMessageBox.Location preferredLocation)
        {
            // The modeless path never calls OnConstruct itself; _OnShowing builds the layout when
            // the form first shows.
            if (CurrentState.IsMainThread)
            {
                if (Constants.Is3dHudMode)
                {
                    Log.Info("iDialogResult.Show(): 3D HUD MODE DETECTED, SUPRESSING MESSAGE: '{0}', {1}", caption, text);
                }
                else
                {
                    var frm = new MessageBox(owner, text, caption, buttons, preferredLocation);
                    frm.Show();
                }
            }
            else
            {
                CurrentState.AviationMap.ExecuteOnMainThread(() =>
                {
                    MessageBox.Show(owner, text, caption, buttons, preferredLocation);
                });
            }

            // Show never waits for a button, so callers always receive None whether or not a
            // dialog appears.
            return iDialogResult.None;
        }

        public static void Show(IForm owner, string text, string caption, iMessageBox.Buttons buttons)
        {
            MessageBox.Show(owner, text, caption, buttons, iMessageBox.Location.Center);

        }


        public string CaptionText { get; private set; } = null!;
        public string MessageText { get; private set; } = null!;
        public iMessageBox.Buttons Buttons { get; private set; }
        public iMessageBox.Location PreferredLocation { get; private set; }


        public MessageBox(IForm owner, string text, string caption, iMessageBox.Buttons buttons, iMessageBox.Location preferredLocation)
            : base(owner)
        {
            MessageText = text;
            CaptionText = caption;
            Buttons = buttons;
            PreferredLocation = preferredLocation;
        }

        protected override bool _OnShowing()
        {
            // MainScrollPanel is created only in OnConstruct, so null means the layout has not
            // been built yet (the Show path).
            if (MainScrollPanel == null)
            {
                OnConstruct();
            }

            // Only an OK-only dialog with no Text1 override leaves Button1 null; its single button
            // becomes the default.
            if (Button1 == null) {
                // for lone button option, make it the active default button
                //
                Button2.Highlighted = true;
            }

            return base._OnShowing();
        }

        /// <summary>
        /// Must run exactly once before showing, because it creates the scroll panel and adds the
        /// buttons.
        /// </summary>
        private void OnConstruct()
        {
            // Device Preset based constraints:
            //
            int maxWidth = iFonts.IsLayoutEnlarged ? 620 : 550;
            if (Constants.IsCompactLayout && Constants.IsPortraitMode)
            {
                maxWidth = 470;
            }

            int maxHeight = iFonts.IsLayoutEnlarged ? 400 : 365;
            int maxPanelHeight = iFonts.IsLayoutEnlarged ? 420 : 350;

            // Formatting constraints:
            //
            int textIndent = 5;
            float textLeading = 1.2f;

            // Estimate dialog based on caption, message & buttons content...

            iFont font = iFonts.GetSizedFont(iFonts.Tahoma14);
            // One pixel is reserved beyond the indent; the label inside is narrower still, by 9
            // plus the indent.
            int textAreaWidth = maxWidth - (textIndent + 1);        // account for scrollbar too...
            Size textSize = font.MeasureText(MessageText, textAreaWidth - 9 - textIndent, textLeading);
            // One extra line height is added so the last wrapped line is not clipped.
            textSize.Height += font.MeasureText("X").Height;

            int panelHeight = textSize.Height + 15;

            if (Constants.IsCompactLayout && Constants.IsLandscapeMode)
            {
                maxPanelHeight = 340;
            }

            // Long messages are clamped here and scroll inside MainScrollPanel instead of growing
            // the dialog.
            if (panelHeight > maxPanelHeight)
            {
                panelHeight = maxPanelHeight;
            }

            // The earlier maxHeight presets are discarded; the height is rebuilt from the panel,
            // title bar, a 20-pixel margin and one button row.
            maxHeight = panelHeight + TitlebarHeight + /* buttons - ok button goes in panel */ 20 + iButton.StandardHeight;

            // If the dialog would be taller than the screen, the panel gives up the excess. For
            // example, a computed 500 on a 480-high screen sets the height to 480 and cuts 20 from
            // the panel.
            int adjustment = maxHeight - Constants.Height;
            if (adjustment > 0)
            {
                maxHeight = Constants.Height;
                panelHeight -= adjustment;
            }

            if (string.IsNullOrEmpty(CaptionText))
            {
                CaptionText = "Message";
            }

            // totally arbitrary conventions:
            //
            ConfigureMoveableDialog(0, 0, maxWidth, maxHeight, CaptionText, false);

            // One-shot placement override: it wins over the caller's preferredLocation and is
            // cleared so only this dialog uses it.
            if (iMessageBox.NextLocation.HasValue)
            {
                PreferredLocation = iMessageBox.NextLocation.Value;
                iMessageBox.NextLocation = null;
            }

            // Only Center is acted on here; other locations keep the 0,0 origin passed to
            // ConfigureMoveableDialog.
            if (PreferredLocation == iMessageBox.Location.Center)
            {
                CenterDialog();
            }

            int x = textIndent;
            int y = _titleBar.Bottom + 2;

            int contentButtonGap = 7;
            int buttonPanelHeight = iButton.StandardHeight + contentButtonGap;

            // The scroll panel starts one pixel left of the text indent and directly under the
            // title bar.
            MainScrollPanel = new ScrollablePanel(this, x - 1, y, textAreaWidth, panelHeight, true, true);
            iControl textLabel = MainScrollPanel.AddDrawnControl(new iLabel(MessageText, new Rectangle(5, 5, width: textAreaWidth - 9 - textIndent, textSize.Height), 0, font, null, iColors.UI.MessageBoxText));

            textLabel.TextLineSpacing = textLeading;
            textLabel.IsTextVerticallyCentered = false;
            textLabel.TextIndent = 0;       // must overrride default for DrawStringFit...
            textLabel.IsTextFittingDisabled = true;
            textLabel.RightTextPad = 0;

            y = MainScrollPanel.Bottom + contentButtonGap;

            // Button configuration switch for *.YesNo etc.  (ignoring .OkCancel for now)
            //
            string? buttonLabel0 = null, buttonLabel1 = "CANCEL", buttonLabel2 = "OK";
            iDialogResult result0 = iDialogResult.Cancel, result1 = iDialogResult.Cancel, result2 = iDialogResult.OK;

            if (Buttons == iMessageBox.Buttons.OK)
            {
                buttonLabel1 = null;
            }
            else if (Buttons == iMessageBox.Buttons.YesNo)
            {
                buttonLabel1 = "NO";
                result1 = iDialogResult.No;
                buttonLabel2 = "YES";
                result2 = iDialogResult.Yes;
            }
            else if (Buttons == iMessageBox.Buttons.YesNoCancel)
            {
                buttonLabel0 = "Cancel";
                buttonLabel1 = "NO";
                result1 = iDialogResult.No;
                buttonLabel2 = "YES";
                result2 = iDialogResult.Yes;
            }

            // On-demand string overloads for nonstandard buttons:
            //
            buttonLabel0 = Text0 ?? buttonLabel0;
            buttonLabel1 = Text1 ?? buttonLabel1;
            buttonLabel2 = Text2 ?? buttonLabel2;

            // Compute layout for variable width buttons:
            //
            int nButtons = buttonLabel1 == null ? 1 : (buttonLabel0 == null) ? 2 : 3;
            int buttonWidth = (nButtons == 2) ? 205 : (nButtons == 1) ? 250 : 145;
            // Extra width over a 480-pixel dialog is spread over the buttons, at most 40 each. For
            // example, with Width 550: gap (550-480)/3 = 23, so two buttons become 228 wide. The
            // area is 471 wide and starts at x = 39.
            int buttonGap = (Width - 480) / 3;
            buttonGap = Math.Min(40, buttonGap);
            buttonWidth += buttonGap;

            int interButtonGap = 15;

            // end margins:
            //
            int minSide = 2;

            // Make adjustments to fit cramped screens:
            //
            int totalButtonWidth = CalcAreaWidth(nButtons, buttonWidth, interButtonGap);
            // Narrow screens shrink button width and spacing together by 8% per pass until the row
            // fits within 2-pixel side margins.
            while (totalButtonWidth > (Width - (minSide * 2)))
            {
                // downward adjustment proportional to relative excess:
                //
                buttonWidth = (int)(buttonWidth * 0.92);
                interButtonGap = (int)(interButtonGap * 0.92);

                totalButtonWidth = CalcAreaWidth(nButtons, buttonWidth, interButtonGap);
            }

            // center the buttons:
            //
            x = (Width - totalButtonWidth) / 2;

            // Buttons are placed left to right in the order 0, 1, 2, so OK/Yes is always
            // rightmost.
            if (buttonLabel0 != null)
            {
                Button0 = AddButton(buttonLabel0, x, y, buttonWidth, null);
                Button0.DialogResult = result0;
                x = Button0.Right + interButtonGap;
            }

            if (buttonLabel1 != null)
            {
                Button1 = AddButton(buttonLabel1, x, y, buttonWidth, null);
                Button1.DialogResult = result1;
                x = Button1.Right + interButtonGap;
            }

            Button2 = AddButton(buttonLabel2, x, y, buttonWidth, null);
            Button2.DialogResult = result2;

            // Button0 and Button1 may be null here.
            iControl.SetFontDependencies(Button2, Button1, Button0);

            // one-shot highlight request, reset after use:
            //
            int buttonIndex = iMessageBox.HighlightButtonIndex;
            iMessageBox.HighlightButtonIndex = -1;

            switch (buttonIndex) { 
                case 0:
                    if (Button0 != null)
                    {
                        Button0.Highlighted = true;
                    }
                    break;
                case 1:
                    if (Button1 != null)
                    {
                        Button1.Highlighted = true;
                    }
                    break;
                case 2:
                    if (Button2 != null)
                    {
                        Button2.Highlighted = true;
                    }
                    break;
            }

            _OnConstruct();
        }

        /// <summary>
        /// Total row width for n buttons and the gaps between them, with no trailing gap. For
        /// example, 3 buttons of 145 with gap 15 give 3*160-15 = 465.
        /// </summary>
        private static int CalcAreaWidth(int nButtons, int buttonWidth, int buttonGap)
        {
            return (nButtons * (buttonWidth + buttonGap)) - buttonGap;
        }

        /// <summary>
        /// After any message box closes, a visible alerts form is raised back to topmost.
        /// </summary>
        protected override void _OnClosed()
        {
            base._OnClosed();

            // For consistency, make sure the FlightAlert Dialog isn't suppressed when iMessageBox is active:
            //
            if (AlertsForm.ActiveInstance != null && AlertsForm.ActiveInstance.Visible)
            {
                AlertsForm.ActiveInstance.TopMost = true;
            }
        }
    }	// class MessageBox
}
