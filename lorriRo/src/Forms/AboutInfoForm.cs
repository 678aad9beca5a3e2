/*
 * Builds a modal dialog that shows version, device and subscription details plus a list of
 * clickable contact and support lines, and two buttons below them. The constructor sizes the form
 * to the screen, asks _GetMainText for the lines and a text-to-handler map, and lays each line out
 * as a label inside a scrolling panel. Any line found in that map becomes a link wired to its
 * handler. The debug-panel link runs a challenge and response: _GetPC turns three random digits
 * into a four-digit passcode and a displayed challenge string, and the typed code must match
 * before DebugForm is shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using lorriRo.Application;
using lorriRo.Controls;
using lorriRo.Licensing;


namespace lorriRo.Forms
    {
    internal class AboutInfoForm : iForm
        {
        public iButton BtnWhatsNew;
        public iButton BtnClose;

        /// <summary>
        /// All layout and wiring happens in OnConstruct, so the buttons and labels exist as soon as
        /// the constructor returns.
        /// </summary>
        public AboutInfoForm(IForm owner) : base(owner)
            {
            OnConstruct();
            }

        private void OnConstruct()
            {
            // Base width is 620 with enlarged fonts or 550 otherwise; a compact portrait screen
            // overrides both with 470.
            Int32 formWidth = iFonts.IsLayoutEnlarged ? 620 : 550;
            if (Constants.IsCompactLayout && Constants.IsPortraitMode)
                {
                formWidth = 470;
                }

            Int32 formHeight = 460;      // This is just a placeholder.  We cannot know the final hgt until after we have constructed the actual text.

            Int32 margin = 5;
            Single lineHeightMult = 1.2f;

            // Leaves the margin on both sides plus 2 pixels, e.g. 550 - 10 - 2 = 538.
            Int32 desiredWidth = formWidth - (2 * margin) - 2;

            iFont itemFont = iFonts.GetSizedFont(iFonts.Tahoma14);
            iFont clickableItemFont = iFonts.GetSizedFont(iFonts.Tahoma13Underlined);
            // With desiredWidth 538, labels get 538 - 42 - 10 = 486 pixels of text width.
            Int32 textWidth = desiredWidth - 42 - 10;       // 42 is a magic number for scroll bar width.

            Int32 targetMsgHgt = iFonts.IsLayoutEnlarged ? 420 : 350;
            Int32 maxMsgHgt = iFonts.IsLayoutEnlarged ? 420 : 350;
            // Target and cap start equal, so only the compact landscape case (cap 340) can lower
            // the message height.
            if (Constants.IsCompactLayout && Constants.IsLandscapeMode)
                {
                maxMsgHgt = 340;
                }
            if (targetMsgHgt > maxMsgHgt)
                {
                targetMsgHgt = maxMsgHgt;
                }

            // The form is the message area plus title bar, a 20-pixel gap and one button row. If
            // that is taller than the screen, the excess comes off the message area. For example,
            // with a 350 message area, a 30 title bar and 40 buttons, the form is 440; on a 400
            // screen it is clamped to 400 and the message area drops to 310.
            formHeight = targetMsgHgt + TitlebarHeight + 20 + iButton.StandardHeight;
            Int32 deltaForHeight = formHeight - Constants.Height;
            if (deltaForHeight > 0)
                {
                formHeight = Constants.Height;
                targetMsgHgt -= deltaForHeight;
                }

            ConfigureMoveableDialog(0, 0, formWidth, formHeight, "Version and Contact Information", false);
            CenterDialog();

            Int32 msgX = margin;
            Int32 msgY = _titleBar.Bottom + 2;

            // Main panel is also a Scroll Panel.
            MainScrollPanel = new ScrollablePanel(this, msgX - 1, msgY, desiredWidth, targetMsgHgt, false, true);

            // Restarts at 5 because the labels are added to the scroll panel, not placed directly
            // on the form.
            msgY = 5;
            Dictionary<String, Action<iControl, Point>> clickables;
            // Lines are matched to handlers by their exact text. Two identical clickable lines
            // would make the Dictionary.Add in AddToClickables throw.
            List<String> lines = this._GetMainText(out clickables);
            foreach (String line in lines)
                {
                Boolean isClickable = false;
                iFont font = itemFont;
                iColor fontBrush = iColors.UI.MessageBoxText;
                Action<iControl, Point> clkAction;
                // A clickable line gets a link font and colour, plus 10 extra pixels above it to
                // separate it from the text before.
                if (clickables.TryGetValue(line, out clkAction))
                    {
                    isClickable = true;
                    font = clickableItemFont;
                    fontBrush = iColors.UI.TextLink;
                    msgY += 10;
                    }
                // Measuring with the fixed text width and 1.2 line spacing gives the wrapped
                // height, so each label is exactly as tall as its text.
                Size newSize = font.MeasureText(line, textWidth, lineHeightMult);
                iLabel linkLabel = new iLabel(line, new Rectangle(margin, msgY, textWidth, newSize.Height), 0,  // max bounds
                        font, null, fontBrush);
                MainScrollPanel.AddDrawnControl(linkLabel);

                linkLabel.TextLineSpacing = lineHeightMult;
                linkLabel.IsTextVerticallyCentered = false;

                linkLabel.TextIndent = 0;
                linkLabel.IsTextFittingDisabled = true;

                linkLabel.RightTextPad = 0;

                // Each next label starts 10 pixels below the previous one; links add another 5
                // below themselves.
                msgY = linkLabel.Bottom + 10;
                if (isClickable)
                    {
                    linkLabel.IsLink = isClickable;
                    linkLabel.Click += clkAction;
                    msgY += 5;
                    }
                }
            // Goes back to form coordinates: the buttons sit 7 pixels under the scroll panel.
            msgY = MainScrollPanel.Bottom + 7;

            Int32 buttonWidth = 180;
            // Centres two 180-pixel buttons with a 20-pixel gap, e.g. Width 550 gives (550 - 360 -
            // 20) / 2 = 85 for the first and 85 + 180 + 20 = 285 for the second.
            Int32 buttonLeft = (Width - (buttonWidth * 2) - 20) / 2;

            // Text has changed... center the buttons.
            BtnWhatsNew = AddButton("What's New?", buttonLeft, msgY, buttonWidth);
            BtnWhatsNew.Click += BtnWhatsNew_Click;
            buttonLeft = BtnWhatsNew.Right + 20;

            BtnClose = AddButton("Close", buttonLeft, msgY, buttonWidth);
            BtnClose.Click += new Action<iControl, Point>(BtnClose_Click);
            _OnConstruct();
            }

        private void BtnClose_Click(iControl ctrl, Point mouseLoc)
            {
            Close();
            }

        /// <summary>
        /// Closes this dialog before opening the What's New view.
        /// </summary>
        private void BtnWhatsNew_Click(iControl ctrl, Point mouseLoc)
            {
            Close();
            WhatsNewHandler.ShowWhatsNew(true);
            }

        /// <summary>
        /// The three seeds are single digits, so s100, s10 and s1 recover them as given. For
        /// example, seeds 4,7,2 give seedInt 472 and digits 1, 9, 6 and 3, so pc = 1963. The
        /// challenge string wraps seedInt in pc % 9 and pc % 8: 1963 % 9 = 1 and 1963 % 8 = 3,
        /// giving "14723". The result can be below 1000, so callers compare it as a four-digit
        /// zero-padded string.
        /// </summary>
        private Int32 _GetPC(Int32 seed100, Int32 seed10, Int32 seed1, out String seedStr)
            {
            Int32 seedInt = (seed100 * 100) + (seed10 * 10) + seed1;      // this is to increase the chances of the result not having duplicate values.

            Int32 s100 = ((seedInt / 100) % 10);
            Int32 s10 = ((seedInt / 10) % 10);
            Int32 s1 = seedInt % 10;

            Int32 pc100 = (s10 + s100) % 10;
            Int32 pc10 = (s1 + s10) % 10;
            Int32 pc1 = (s1 + s100) % 10;
            Int32 pc1000 = (s1 + s10 + s100) % 10;

            Int32 pc = (pc100 * 1000) + (pc10 * 100) + (pc1 * 10) + pc1000;

            Int32 prefix = pc % 9;
            Int32 suffix = pc % 8;
            seedStr = prefix.ToString() + seedInt.ToString() + suffix.ToString();
            return pc;
            }
        /// <summary>
        /// The dialog closes before the browser opens; the same order holds in the other link
        /// handlers.
        /// </summary>
        private void websiteLink_Click(iControl ctrl, Point mouseLoc)
            {
            Close();
            iBrowser.OpenBrowser("https://www.flight-planner.example");
            }
        private void forumsLink_Click(iControl ctrl, Point mouseLoc)
            {
            Close();
            iBrowser.OpenBrowser("https://mellenor.community.forum/");
            }
        private void facebookLink_Click(iControl ctrl, Point mouseLoc)
            {
            Close();
            iBrowser.OpenBrowser("https://www.facebook.com/groups/mellenor");
            }
        /// <summary>
        /// Cancelling the text entry leaves this dialog open. Only a confirmed message closes it
        /// and is sent.
        /// </summary>
        private void supportEmailLink_Click(iControl ctrl, Point mouseLoc)
            {
            Boolean isCanceled;
            String text = KeyboardForm.GetInput(this, "Message to Support staff", null, "", 5, false, 1000, KeyboardMode.MultiLineText, out isCanceled);

            if (isCanceled == false)
                {
                Close();
                _SendTextToSupport(text);
                }
            }

        /// <summary>
        /// Send failures can surface two ways: through the callback handed to SendEmail, or through
        /// an exception that is logged and then reported with an empty reason.
        /// </summary>
        private static void _SendTextToSupport(String text)
            {
            try
                {
                lorriRo.Application.Emailer.SendEmail("iFlyEFB Support Request", "support@mellenor.com", text,null, _TellUser_EmailToSupportFailed);
                }
            catch (Exception ex)
                {
                Log.Error("supportEmailLink_Click() - failed with exception: {0}", ex);
                _TellUser_EmailToSupportFailed("");
                }
            }

        /// <summary>
        /// The reason string is inserted directly after the fixed sentence, so callers pass any
        /// leading spacing themselves.
        /// </summary>
        private static void _TellUser_EmailToSupportFailed(String reasonStr)
            {
            iMessageBox.ShowModal(null, "iFly failed to send email." + reasonStr + "\nPlease use an email app to send message to\n support@mellenor.com",
                "Email to Support failed",
                iMessageBox.Buttons.OK);
            }

        /// <summary>
        /// Choosing Cancel in the first prompt returns with the about dialog still open. Past that
        /// point it is closed before the code is asked for.
        /// </summary>
        private void supportPanelLink_Click(iControl ctrl, Point mouseLoc)
            {
            lorriRo.iDialogResult dr = iMessageBox.ShowModal(null, "The Support Panel allows iFly support staff to better assist you.  If you have been requested to open this panel, iFly's support representative will provide you with the unlock code.",
                "Support Panel - Unlock Code",
                iMessageBox.Buttons.OKCancel, "Proceed", "Cancel");
            if (dr == iDialogResult.Cancel)
                {
                return;
                }

            Close();
            Random rnd = new Random();
            // Random.Next(2, 9) excludes 9, so each seed is 2 through 8. The loops keep all three
            // distinct.
            Int32 s1 = rnd.Next(2, 9);
            Int32 s2 = rnd.Next(2, 9);
            while (s2 == s1)
                {
                s2 = rnd.Next(2, 9);
                }
            Int32 s3 = rnd.Next(2, 9);
            while ((s3 == s1) || (s3 == s2))
                {
                s3 = rnd.Next(2, 9);
                }

            String seedStr;
            // Seeds are passed in reverse order, so s3 becomes the hundreds digit.
            Int32 pc = _GetPC(s3, s2, s1, out seedStr);

            // Forget having the extra numbers.  When saying it to the phone tech they are likely to just type in the number.
            String code = KeyboardNumericForm.GetInput(null,
                seedStr + " : Enter Code",
                null,
                null,
                false,
                false, 1, 6);

            if (String.IsNullOrEmpty(code) == true)
                return;

            // Restores the leading zeros a typed number loses, e.g. "963" becomes "0963" to match
            // pc.ToString("0000") for pc 963.
            while (code.Length < 4)
                {
                code = "0" + code;
                }

            String pcStr = pc.ToString("0000");
            if (code == pcStr)
                {
                DebugForm f = new DebugForm(null);
                // Showing the debug form is deferred to the map's next tick instead of happening
                // inside this click handler.
                CurrentState.AviationMap.ExecuteOnNextTick(() => f.Show());
                }
 else
                {
                Utilities.ThreadSleep(5000);        // Slow them down on brute forcing it.
                iMessageBox.ShowModal(null, "Access to support Panel was denied.  This panel can only be opened using the passcode"
                                            + " supplied to you by iFly's support specialists.",
                                            "Access Denied - Support Code Incorrect", iMessageBox.Buttons.OK);
                }
            }

        /// <summary>
        /// Returns the display lines in order. Each clickable line is also registered with its
        /// handler in clickables, keyed by the same text.
        /// </summary>
        private List<String> _GetMainText(out Dictionary<String, Action<iControl, Point>> clickables)
            {
            List<String> texty = new List<string>();
            clickables = new Dictionary<string, Action<iControl, Point>>();

            texty.Add(_BuildFirstText());

            texty.Add("Copyright 2024 MelleNor, LLC");

            texty.Add(this.AddToClickables("iFly website", this.websiteLink_Click, clickables));
            texty.Add(this.AddToClickables("MelleNor forums", this.forumsLink_Click, clickables));
            texty.Add(this.AddToClickables("Email Support: support@mellenor.com", this.supportEmailLink_Click, clickables));
            texty.Add(this.AddToClickables("MelleNor Facebook Group", this.facebookLink_Click, clickables));
            texty.Add(this.AddToClickables("Open Debug Panel (Requires Unlock Code)", this.supportPanelLink_Click, clickables));
            return texty;
            }
        
        /// <summary>
        /// The first block has three or four lines: version with release date, device ID,
        /// subscription name with time until expiry (or a no-subscription line), and a notice when
        /// the subscription is not valid for this device.
        /// </summary>
        private static String _BuildFirstText()
            {
            StringBuilder s = new StringBuilder();
            String strV = Constants.InitializeSoftwareVersion();
            String did;
            did = DeviceInfo.GetLocalDeviceID();

            // An ID of the form "X;" followed by 16 characters is regrouped for reading, e.g.
            // "A;0123456789ABCDEF" becomes "A-0123-4567-89AB-CDEF". Any other shape is shown
            // unchanged.
            String[] Fr = did.Split(';');
            if (Fr.Length == 2)
                {
                if (Fr[1].Length == 16)
                    {
                    String er = Fr[1];
                    did = Fr[0] + "-" + er.Substring(0, 4) + "-" + er.Substring(4, 4) + "-" + er.Substring(8, 4) + "-" + er.Substring(12, 4);
                    }
                }

            String subTypeStr = "";
            Boolean isSubValid = false;
            Subscription sb = License.Instance.Subscription;
            if (sb == null)
                {
                subTypeStr = "No Subscription.";
                }
            else
                {
                String subName = sb.GetFullName();

                String expDayDiff;
                expDayDiff = sb.BaseSubscription.TimeTilExpirationDisplay;
                subTypeStr = subName + " (" + expDayDiff + ")";
                // isSubValid holds the negation of IsValidForThisDevice, so true here triggers the
                // not-valid notice below.
                isSubValid = !sb.IsValidForThisDevice;
                }

            s.AppendLine("iFly Version: " + strV + "  (" + Constants.SoftwareReleaseDate + ")");
            s.AppendLine("Device ID: " + did);
            s.AppendLine(subTypeStr);
            if (isSubValid)
                {
                s.AppendLine("[Subscription is not valid for this device.]");
                }

            return (s.ToString());
            }
        /// <summary>
        /// Registers the handler under the message text and returns that same text, so the call can
        /// sit inline in a list Add.
        /// </summary>
        private String AddToClickables(String msg, Action<iControl, Point> clickHandler, Dictionary<String, Action<iControl, Point>> clickables)
            {
            clickables.Add(msg, clickHandler);
            return msg;
            }
        /// <summary>
        /// With no What's New text only Close is centred. Otherwise both buttons shrink by 8% per
        /// pass until the left margin is at least 10 pixels, then Close is placed 20 pixels right
        /// of What's New.
        /// </summary>
        private void _LayoutButtons()
            {
            Int32 halfWidth;
            if (BtnWhatsNew == null || String.IsNullOrEmpty(BtnWhatsNew.Text) == true)
                {
                halfWidth = (Width - BtnClose.Width) / 2;
                BtnClose.Left = halfWidth;
                return;
                }

            halfWidth = (Width - BtnWhatsNew.Width - BtnClose.Width - 20 /* Gap */) / 2;
            while (halfWidth < 10)
                {
                BtnWhatsNew.Width = (Int32)Math.Round(BtnWhatsNew.Width * 0.92f);
                BtnClose.Width = (Int32)Math.Round(BtnClose.Width * 0.92f);
                halfWidth = (Width - BtnWhatsNew.Width - BtnClose.Width - 20) / 2;
                }
            BtnWhatsNew.Left = halfWidth;
            halfWidth = BtnWhatsNew.Right + 20;
            BtnClose.Left = halfWidth;
            }
        /// <summary>
        /// Buttons only grow, to the measured text width plus 10; an already wider button keeps its
        /// width.
        /// </summary>
        private void _SetButtonText(iButton btn, String text)
            {
            Size size = btn.ScaledFont.MeasureText(text);
            Int32 minWidth = size.Width + 10;
            if (btn.Width < minWidth)
                {
                btn.Width = minWidth;
                }
            btn.Text = text;
            }

        /// <summary>
        /// After closing, a visible alerts form is raised to the top so it stays in front.
        /// </summary>
        protected override void _OnClosed()
            {
            base._OnClosed();
            if (AlertsForm.ActiveInstance != null)
                {
                if (AlertsForm.ActiveInstance.Visible == true)
                    AlertsForm.ActiveInstance.TopMost = true;
                }
            }
        }
    }
