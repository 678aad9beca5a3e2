/*
 * Shows a full-size list of checkboxes, one per option, in a scrolling panel with a row of
 * equal-width buttons beneath it. Selection state lives in the caller's bool array. That array
 * seeds the checkboxes at construction and is written back from them in _OnClosing. Because the
 * array keeps its old values until then, Revert and Cancel can restore the checkboxes from it.
 * Callers can follow individual toggles through SelectionToggled and clears through
 * AllSelectionsCleared.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo.Controls;

namespace lorriRo.Forms
{
    internal class CheckBoxListForm : iForm
    {
        public static iPen ForecolorPen = new iPen(new iColor(iColors.Black, iColor.FromGreyscale(200)));
        public static iColor BackgroundColor = new iColor(iColors.White, iColors.Black);

        public string Caption;
        public string[] OptionList;
        /// <summary>
        /// This is the caller's array, held by reference. It needs at least as many entries as
        /// OptionList, because construction and closing both index it in step with the options.
        /// </summary>
        public bool[] SelectionList;
        public List<iCheckBox> CheckBoxes;
        public bool AllowSelectAll;
        public string ExtraButtonText;
        public Action<iControl, Point> ExtraButtonClickMethod;

        readonly string _actionText;

        protected iButton
            BtnClearAll, BtnDone, BtnCancel, BtnRevert, BtnExtra;

        /// <summary>
        /// The handler gets the checkbox's position in OptionList, its text and its new checked
        /// state.
        /// </summary>
        public Action<CheckBoxListForm, int /*cbIndex*/, string /*cbText*/, bool /*checked*/> SelectionToggled;
        public Action AllSelectionsCleared;

        public void RevertChanges()
        {
            _RevertChanges();
        }

        public CheckBoxListForm(IForm owner, string caption, string[] optionList, bool[] selections)
            : this(owner, caption, null, false, optionList, selections) { }

        public CheckBoxListForm(
            IForm owner, string caption, string actionText, bool allowSelectAll, string[] optionList, bool[] selections)
            : this(owner, caption, actionText, allowSelectAll, optionList, selections, null, null)
        { }

        public CheckBoxListForm(
            IForm owner, string caption, string actionText, bool allowSelectAll,
            string[] optionList, bool[] selections, string extraButtonText, Action<iControl, Point> extraClickMethod)
            : base(owner, true)
        {
            Caption = caption;
            _actionText = actionText;
            // A null or empty action text falls back to "Done" as the confirm button's label.
            if (string.IsNullOrEmpty(_actionText)) _actionText = "Done";
            this.AllowSelectAll = allowSelectAll;
            OptionList = optionList;
            SelectionList = selections;
            CheckBoxes = new List<iCheckBox>(this.OptionList.Length);

            this.ExtraButtonText = extraButtonText;
            this.ExtraButtonClickMethod = extraClickMethod;

            OnConstruct();
        }

        protected void OnConstruct()
        {
            SetFullSizeFrame(0);

            // There are always four buttons: Revert or Select All, Clear All, Cancel and the
            // confirm button. The extra button makes five.
            int numButtons = ExtraButtonText == null ? 4 : 5;
            const int spacing = 7;
            const int space = 3;
            int x = spacing;
            int y = 10;

            // Splits the width left after numButtons + 1 gaps. For example, a width of 480 with 4
            // buttons gives (480 - 35) / 4 = 111, so each button starts 118 pixels after the
            // previous one.
            int buttonWidth = (this.Width - (numButtons + 1) * spacing) / numButtons;
            int buttonInc = buttonWidth + spacing;

            this.AddControl<iLabel>(new iLabel(Caption, new Rectangle(x, y - space, Width - 2 * x, 30), 0, iFonts.Tahoma14Bold));
            y += 30;

            // In compact landscape layout the list gets 28 more pixels of height.
            int listHeight = Constants.IsCompactLayout && Constants.IsLandscapeMode ? Height - 112 : Height - 140;
            MainScrollPanel = new ScrollablePanel(this, 2, 42, Width - 4, listHeight, false, true);

            int iSelection = 0;
            int iCb = 0;
            foreach (string option in OptionList)
            {
                iCheckBox cb = MainScrollPanel.AddControl(new iCheckBox(option, new Rectangle(0, iCb, 
                    MainScrollPanel.Width - 10, iButton.StandardHeight)));
                CheckBoxes.Add(cb);
                bool sel = SelectionList[iSelection++];
                cb.Checked = sel;
                // The next checkbox starts 5 pixels below this one.
                iCb = cb.Bottom + 5;

                cb.CheckedChanged += cb_CheckedChanged;
            }

            y = MainScrollPanel.Bottom + 10;

            if (ExtraButtonText != null)
            {
                BtnExtra = AddButton(ExtraButtonText, x, y, buttonWidth, ExtraButtonClickMethod);
                x += buttonInc;
            }

            // Select All takes Revert's slot and is stored in BtnRevert, so that field holds
            // whichever button was created.
            if (AllowSelectAll)
                BtnRevert = AddButton("Select All", x, y, buttonWidth, BtnSelectAll_Click);
            else
                BtnRevert = AddButton("Revert", x, y, buttonWidth, BtnRevert_Click);
            x += buttonInc;
            BtnClearAll = AddButton("Clear All", x, y, buttonWidth, BtnClearAll_Click);
            x += buttonInc;
            BtnCancel = AddButton("Cancel", x, y, buttonWidth, BtnCancel_Click);
            x += buttonInc;
            BtnDone = AddButton(_actionText, x, y, buttonWidth, BtnDone_Click);
			BtnDone.Highlighted = true;

			iControl.SetFontDependencies(new iControl[] { BtnRevert, BtnClearAll });

			_OnConstruct();
        }

        private void cb_CheckedChanged(iCheckBox cb)
        {
            // The list index matches the option's position, since checkboxes were added in
            // OptionList order.
            int indexNum = CheckBoxes.IndexOf(cb);
            if (SelectionToggled != null) SelectionToggled(this, indexNum, cb.Text, cb.Checked);
        }

        protected override void _OnClosing()
        {
            // Copies each checkbox state into the caller's array by position, whether the form
            // closes through the confirm button or through Cancel. Cancel restores the checkboxes
            // first, so the array comes out unchanged.
            int iCb = 0;
            foreach (string s in OptionList)
            {
                iCheckBox cb = CheckBoxes[iCb];
                SelectionList[iCb++] = cb.Checked;
            }

            base._OnClosing();
        }

        private void BtnRevert_Click(iControl ctrl, Point mouseLoc)
        {
            _RevertChanges();
        }

        private void _RevertChanges()
        {
            // Clearing first means AllSelectionsCleared fires on every revert and cancel, before
            // the saved states are reapplied.
            _ClearSelections();
            for (int i = 0; i < CheckBoxes.Count; i++)
                CheckBoxes[i].Checked = SelectionList[i];
            // Redraws the panel so the restored states show at once.
            MainScrollPanel.Draw("RevertSelection");
        }

        void _ClearSelections()
        {
            foreach (iCheckBox cb in CheckBoxes)
                cb.Checked = false;

            if (AllSelectionsCleared != null) AllSelectionsCleared();
        }

        private void BtnClearAll_Click(iControl ctrl, Point mouseLoc)
        {
            _ClearSelections();
        }

        private void BtnSelectAll_Click(iControl ctrl, Point mouseLoc)
        {
            // Unlike Clear All, this raises no form-level notification.
            foreach (iCheckBox cb in CheckBoxes)
                cb.Checked = true;
        }

        private void BtnCancel_Click(iControl ctrl, Point mouseLoc)
        {
            _RevertChanges();
            // Closing still runs _OnClosing, which writes the just-restored states back, so the
            // caller's selections are unchanged.
            Close();
        }

        private void BtnDone_Click(iControl ctrl, Point mouseLoc)
        {
            Close();
        }

        protected override bool _OnShowing()
        {
            CurrentState.AppForm.CenterAndMaximizeChildForm(this);
            base._OnShowing();
            return true;
        }
    }
}
