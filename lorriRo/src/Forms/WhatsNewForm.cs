/*
 * Builds a movable dialog that shows release notes in a scrollable label, with an OK button and,
 * for a new version, a Read Later button as well. On a new version, OK records the version as
 * accepted in persisted state, while Read Later only closes. When the dialog closes, a visible
 * alerts form is brought back to the top.
 */
using System;
using System.Drawing;
using lorriRo.Controls;

namespace lorriRo.Forms
{
    class WhatsNewForm : iForm
    {
        public bool IsNewVersion;
        public string Version;
        public string VersionText;

        public iButton BtnReadLater;
        public iButton BtnOK;

        public WhatsNewForm(bool isNewVersion, string version, string versionText):base(null)
        {
            IsNewVersion = isNewVersion;
            Version = version;
            VersionText = versionText;
            OnConstruct();
        }

        void OnConstruct()
        {
            // In compact layout the dialog is narrower in portrait and shorter in landscape.
            int dialogWidth = Constants.IsCompactLayout && Constants.IsPortraitMode ? 470 : 620;
            int dialogHeight = Constants.IsCompactLayout && Constants.IsLandscapeMode ? 460 : 600;

            int pad = 5;
            float lineSpacing = 1.2f;
            int msgsWidth = dialogWidth - pad - 2;

            iFont messageFont = iFonts.GetSizedFont(iFonts.Tahoma14);
            iFont linkFont = iFonts.GetSizedFont(iFonts.Tahoma13Underlined);
            int msgWidth = msgsWidth - (9 + 10);

            // The scroll panel gets the dialog height minus the title bar, four paddings and one
            // button row.
            int msgsHeight = dialogHeight - TitlebarHeight - (4 * pad) - iButton.StandardHeight;

            ConfigureMoveableDialog(0, 0, dialogWidth, dialogHeight, "What's New in this Version?", false);
            CenterDialog();

            int x;
            x = pad;
            int buttonWidth = 180;

            int y = _titleBar.Bottom + 2;
            int buttonHeight = iButton.StandardHeight;

            var mf = messageFont;
            var msgSize = mf.MeasureText(VersionText, msgWidth, lineSpacing);
            // One extra line height is added below the measured text so the label does not end
            // flush with its last line.
            msgSize.Height += mf.MeasureText("X").Height; //Measure some empty space to pad the text
            
            MainScrollPanel = new ScrollablePanel(this, x-1, y, msgsWidth, msgsHeight, true);

            var mlabel = MainScrollPanel.AddDrawnControl(new iLabel(VersionText, new Rectangle(5, 5, msgWidth, msgSize.Height), 0, messageFont, null, iColors.UI.MessageBoxText));
            mlabel.TextLineSpacing = lineSpacing;
            mlabel.IsTextVerticallyCentered = false;
            mlabel.TextIndent = 0;
            mlabel.IsTextFittingDisabled = true;
            mlabel.RightTextPad = 0;

            y = MainScrollPanel.Bottom + 7;

            if (IsNewVersion)
            {
                // Centres two buttons with a 20-pixel gap: at width 620 with 180-pixel buttons, x
                // = (620 - 360 - 20) / 2 = 120.
                x = (Width - 2 * buttonWidth - 20) / 2;
                BtnReadLater = AddButton("Read this Later", x, y, buttonWidth);
                BtnReadLater.Click += BtnReadLater_Click;
                x = BtnReadLater.Right + 20;
            }
            else
            {
                x = (Width - buttonWidth) / 2;
            }

            BtnOK = AddButton("OK", x, y, buttonWidth);
            BtnOK.Click += BtnOK_Click;

            // Runs only after every control has been added.
            _OnConstruct();
        }

        void BtnOK_Click(iControl ctrl, Point mouseLoc)
        {
            // Only a new version is recorded, so dismissing with Read Later leaves
            // LastAcceptedSoftwareVersion as it was.
            if (IsNewVersion)
            {
                CurrentState.PersistentState2.LastAcceptedSoftwareVersion = Version;
                CurrentState.PersistentState2.Save();
            }
            Close();
        }

        void BtnReadLater_Click(iControl ctrl, Point mouseLoc)
        {
            Close();
        }

        protected override void _OnClosed()
        {
            base._OnClosed();
            // The base close runs first, and the alerts form is raised only if it exists and is
            // visible.
            if (AlertsForm.ActiveInstance != null && AlertsForm.ActiveInstance.Visible)
            {
                AlertsForm.ActiveInstance.TopMost = true;
            }
        }
    }
}
