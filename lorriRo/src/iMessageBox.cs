/*
 * Static front end for message boxes. Each ShowModal overload logs the request, passes it to
 * UI.Instance and returns the result, or iDialogResult.None if the call throws. The Show overloads
 * do the same without a result and swallow every exception. Static fields hold shared settings
 * such as the highlighted button index, which the Highlight methods write.
 */
using System;
using SkiaSharp;
using lorriRo.SKExtensions;

namespace lorriRo
{
    public class iMessageBox
    {
        public enum Buttons
        {
            OK,
            OKCancel,
            YesNo,
            YesNoCancel,
        }

        public enum Location
        {
            Center,
            TopLeft,
        }
        
        /// <summary>
        /// Sentinel meaning that no button is highlighted; HighlightButtonIndex starts with this
        /// value.
        /// </summary>
        public const int NO_HIGHLIGHT_BUTTON_INDEX = -1;
        public static int ModalBoxesShown = 1;

        public static int HighlightButtonIndex = NO_HIGHLIGHT_BUTTON_INDEX; // no highlight

        public static Location? NextLocation = null;


        public static iDialogResult ShowModal(IForm parent, string msg, string caption = "")
        {
            // With no caption given, the caption is empty and the box has only an OK button.
            return ShowModal(parent, msg, caption, Buttons.OK);
        }

        public static iDialogResult ShowModal(IForm parent, string msg, string caption, Buttons buttons)
        {
            // If the UI is not ready, the same call is retried after 3 seconds and None is
            // returned at once, so the caller never receives the later answer.
            if (!CurrentState.IsUIInitialized) {
                Log.Warn("MsgBox.ShowModal() - called before Rendering was started, this is not allowed: {0}, {1}", caption, msg);
                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(3), () => { ShowModal(parent, msg, caption, buttons); });
                return iDialogResult.None;
            }
            try {
                Log.Info("MsgBox.ShowModal(): '{0}', {1}", caption, msg);
                iDialogResult r = UI.Instance.MessageBox_ShowModal(parent, msg, caption, buttons, Location.Center);
                Log.Info("iMessageBox.ShowModal()-DONE!!!: {0}, Caption = {1}," + Environment.NewLine + "Msg = {2}", r, caption, msg);
                return r;
            } catch {
                return iDialogResult.None;
            }
        }

        public static iDialogResult ShowModal(IForm parent, string msg, string caption, Buttons buttons, Location loc)
        {
            // This overload has no UI-ready check and uses the location it is given instead of
            // Center.
            try {
                Log.Info("MsgBox.ShowModal(): '{0}', {1}", caption, msg);
                iDialogResult r = UI.Instance.MessageBox_ShowModal(parent, msg, caption, buttons, loc);
                Log.Info("iMessageBox.ShowModal(): {0}, Caption = {1}," + Environment.NewLine + "Msg = {2}", r, caption, msg);
                return r;
            } catch {
                return iDialogResult.None;
            }
        }

        public static iDialogResult ShowModal(IForm parent, string msg, string caption, Buttons buttons, string button1Text, string button2Text = null, string button0Text = null)
        {
            // Empty strings become null, so an empty argument and an omitted one mean the same
            // thing: no custom text for that button.
            if (button2Text == "") button2Text = null;
            if (button0Text == "") button0Text = null;

            try {
                Log.Info("MsgBox.ShowModal(): '{0}', {1}", caption, msg);
                // Always centered; the custom texts are passed in the order button1, button2,
                // button0.
                iDialogResult r = UI.Instance.MessageBox_ShowModal(parent, msg, caption, buttons, Location.Center, button1Text, button2Text, button0Text);
                Log.Info("iMessageBox.ShowModal(): {0}, Caption = {1}," + Environment.NewLine + "Msg = {2}", r, caption, msg);
                return r;
            } catch (Exception exc) {
                // Unlike the other ShowModal overloads, this one logs the exception before
                // returning None.
                Log.Error("MsgBox.ShowModal() - failed with exception: {0}, \n{1}", caption, exc);
                return iDialogResult.None;
            }
        }

        /// <summary>
        /// A Yes/No box with its own captions: yesText goes on the confirm button (the answer
        /// Yes) and noText on the other one (No).
        /// </summary>
        public static iDialogResult ShowModal(IForm parent, string msg, string caption, Buttons buttons, string yesText, string noText)
        {
            // Passes yesText as button1Text and noText as button2Text, with no third button text.
            return ShowModal(parent, msg, caption, buttons, yesText, noText, null);
        }

        public static void HighlightConfirmButton()
        {
            // Confirm is index 2 and cancel is index 1; the value stays set until changed, and
            // nothing here resets it to NO_HIGHLIGHT_BUTTON_INDEX.
            HighlightButtonIndex = 2;
        }

        public static void HighlightCancelButton()
        {
            HighlightButtonIndex = 1;
        }

        public static void HighlightButton(int index)
        {
            HighlightButtonIndex = index;
        }

        
        public static void Show(string msg)
        {
            try {
                Log.Info("iMessageBox.Show() Alert: {0}", msg);
                // Uses the application form as the parent, with an "Alert" caption and an OK
                // button; failures are swallowed here as well as in the inner call.
                Show(CurrentState.AppForm, msg, "Alert", Buttons.OK);
            } catch {
            }
        }

        public static void Show(IForm parent, string msg, string caption, Buttons buttons)
        {
            try {
                Log.Info("iMessageBox.Show(): Buttons = {0}, Caption = {1}," + Environment.NewLine + "Msg = {2}", buttons, caption, msg);
                // No result is returned, and any exception is dropped without logging.
                UI.Instance.MessageBox_Show(parent, msg, caption, buttons);
            } catch {
            }
        }

        public static void Show(IForm parent, string msg, string caption, Buttons buttons, Location loc)
        {
            try {
                Log.Info("iMessageBox.Show(): Buttons = {0}, Caption = {1}," + Environment.NewLine + "Msg = {2}", buttons, caption, msg);
                // The same as the overload above, except that the box is placed at the given
                // location.
                UI.Instance.MessageBox_Show(parent, msg, caption, buttons, loc);
            } catch {
            }
        }
    }
}
