/*
 * Runs a modal keypad dialog that edits one WBProfile.IMoment in place. EditMoment builds the
 * form, blocks on ShowDialog and turns the dialog result into its return value. BtnDone_Click
 * writes the parsed values into the moment and closes with OK; Delete closes with Abort, and
 * EditMoment then clears the moment. SetFocus decides which of the two text boxes receives
 * keyboard input, and focus changes update the Next/Done label.
 */
using System;
using System.Drawing;
using System.Collections.Generic;

using lorriRo.Controls;

namespace lorriRo.Forms
{
   /// <summary>
   /// Modal keypad dialog for one moment: either a weight or a lateral CG value, plus its arm.
   /// </summary>
   class WBProfileMomentForm : iForm
   {
      /// <summary>
      /// Created once and shared by the display panels of every instance.
      /// </summary>
      static iBrush s_PanelBackgroundBrush = iBrush.Create (new iColor (iColors.Gray_Lighter2, iColors.Gray_Darker));

      /// <summary>
      /// The caller's object, not a copy: changes made by BtnDone_Click and the MakeNull in
      /// EditMoment are what the caller sees.
      /// </summary>
      WBProfile.IMoment _moment;
      bool _isNew = false;
      /// <summary>
      /// Chooses which value the first row edits, and skips the minimum-weight check when set.
      /// </summary>
      bool _isLatCgLimit = false;

      iPanel TopPanel;
      iButton BtnDelete, BtnCancel, BtnDone;
      iTextBox _tbWeight, _tbArmCG;

      // modal:
      public static bool EditMoment (string prompt, WBProfile.IMoment moment, bool isNew, bool isLatCGLimit = false)
      {
         WBProfileMomentForm f = new WBProfileMomentForm (null, prompt, moment, isNew, isLatCGLimit);
         // Blocks until the form closes, then returns the iDialogResult set by whichever button
         // handler closed it.
         var result = f.ShowDialog ();

         if (result == iDialogResult.Cancel)
            return false;

         // Abort is set only by BtnDelete_Click. The moment is cleared after the dialog has
         // closed, and true is returned just as it is for OK.
         if (result == iDialogResult.Abort)
            f._moment.MakeNull();

         return true;
      }

      /// <summary>
      /// Filled by _AddEditRow in creation order: the weight or lateral CG box at index 0, then the
      /// arm box.
      /// </summary>
      public List<iTextBox> AllBoxes = new List<iTextBox>();
      protected WBProfileMomentForm (IForm owner, string prompt, WBProfile.IMoment moment, bool isNew, bool isLatCGLimit) : base (owner, true)
      {
         _moment = moment;
         _isNew = isNew;
         _isLatCgLimit = isLatCGLimit;

         if (String.IsNullOrEmpty(prompt))
            prompt = "Edit WB Moment";
         OnConstruct (prompt);
      }

      protected void OnConstruct (string prompt)
      {
         bool isCompactPortrait = Constants.IsCompactLayout && Constants.IsPortraitMode;
         bool isCompactHeight = Constants.Height < 550;

         // keyboard (h/w set below)...
         int w = 420;
         // The row count of 5 must match the 5 passed to Keyboard.Create below, or the keyboard
         // will not fit the space reserved for it.
         int kbHeight = lorriRo.Controls.Keyboard.CalculateHeight (5);

         // panel (w/x/y set below)...
         int h = isCompactHeight ? 245 : 350;
         // The form height is the fixed content height plus the 5-row keyboard.
         h += kbHeight;    // add keyboard height

         if (!Constants.IsCompactLayout && Constants.IsPortraitMode && iFonts.IsLayoutEnlarged)
            h -= 50;

         int padding = 10;
         // Anchors the dialog 10 pixels above the bottom of the screen.
         int pxY = Constants.Height - h - padding;

         // form w/h...
         int frmWidth = w;
         int frmHeight = h;


         int framePadding = 2;
         if (isCompactPortrait)
            framePadding = 0;


         // CONSTRUCT FORM:
         this.ConfigureMoveableDialog (framePadding, pxY, frmWidth, frmHeight, prompt);

         int pnlX, pnlY;
         int pnlWidth, pnlHeight;

         // keyboard...
         pnlX = padding;
         pnlY = 10;
         pnlWidth = 200;
         pnlHeight = iButton.StandardHeight;

         pnlY = _titleBar.Bottom + (isCompactHeight ? 2 : 4);
         pnlWidth = 160;

         var drawingAreaWidth = Width;

         TopPanel = _AddDisplayPanel (pnlX, pnlY);

         pnlY = TopPanel.Bottom + (isCompactHeight ? 2 : 4);
         // Inset from both sides. For the 420-pixel form it starts at x=24 and is 420-40=380
         // pixels wide.
         _keyboardControl = this.AddControl (Keyboard.Create (new Rectangle (padding * 2 + 4, pnlY, w - 4 * padding, kbHeight), 5, iBrush.Create (iColors.UI.PanelBackground)));
         _keyboardControl.MaxLength = 10;
         _keyboardControl.Configure (KeyboardMode.Numeric_Decimal);
         // Each focus change re-checks whether the button should read "Done".
         _keyboardControl.FocusedTextBoxChanged += _keyboardControl_FocusedTextBoxChanged;

         pnlX = padding;
         pnlY = _keyboardControl.Bottom + 10;
         drawingAreaWidth = Width;
         // Three equal buttons with 10-pixel gaps, so each is (420-40)/3 = 126 pixels wide.
         pnlWidth = (w - 4 * padding) / 3;

         // controls...
         int heightDelta = (isCompactHeight ? 0 : padding);
         BtnDelete = AddButton ("Delete", pnlX, pnlY, pnlWidth, BtnDelete_Click);
         BtnDelete.Height += heightDelta;
         // A new moment has nothing to delete, so Abort cannot be chosen from it.
         if (_isNew)
            BtnDelete.Visible = false;

         pnlX = BtnDelete.Right + padding;
         BtnCancel = AddButton ("Cancel", pnlX, pnlY, pnlWidth, BtnCancel_Click);
         BtnCancel.Height += heightDelta;
         // AddButton has already registered this handler, so each click runs BtnCancel_Click
         // twice.
         BtnCancel.Click += BtnCancel_Click;

         pnlX = BtnCancel.Right + padding;
         // Starts as "Next". BtnDone_Click treats "Next" with focus on the first row as a move to
         // the arm field, not a save.
         BtnDone = AddButton ("Next", pnlX, pnlY, pnlWidth, BtnDone_Click);
         BtnDone.Height += heightDelta;
         BtnDone.Highlighted = true;

         SetFontDependencies (BtnDelete, BtnCancel, BtnDone);
         _OnConstruct ();

         // Passes a non-null box, so the full focus path runs and the keyboard is routed to the
         // first row.
         SetFocus (_tbWeight);
      }

      private void _keyboardControl_FocusedTextBoxChanged (lorriRo.Controls.Keyboard kb)
      {
         _EvaluateBtnDoneText ();
      }

      /// <summary>
      /// Once the weight has text and focus moves to the arm field, the button becomes "Done" and
      /// never goes back to "Next".
      /// </summary>
      private void _EvaluateBtnDoneText ()
      {
         if (this._keyboardControl.FocusedTextBox == this._tbArmCG && !String.IsNullOrEmpty (this._tbWeight.Text))
         {
            this._tbWeight.HighlightedText_Count = 0;
            this.BtnDone.Text = "Done";
         }
         else if (this._keyboardControl.FocusedTextBox == this._tbWeight)
            this._tbArmCG.HighlightedText_Count = 0;
      }

      iPanel _AddDisplayPanel (int pnlX, int pnlY)
      {
         // Spans the form width minus 10 pixels on each side, matching the padding used for its x
         // position.
         int pxWidth = Width - 20;

         int pxHeight = Constants.IsCompactLayout ? 130 : 150;

         iPanel pnl = this.AddControl (new iPanel (new Rectangle (pnlX, pnlY, pxWidth, pxHeight), s_PanelBackgroundBrush));
         pnl.BorderPen = iPens.Black_Width2;

         int x = 5, y = 20;
         if (_isLatCgLimit)
         {
            // In lateral CG mode the first row edits WeightF1000 with distance units, not a
            // weight.
            this._tbWeight = _AddEditRow(pnl, x, y, "Lat CG", _moment.WeightF1000);
            this._tbWeight.DisplayUnits = WBProfile.DistUnits;
         }
         else
         {
            this._tbWeight = _AddEditRow(pnl, x, y, "Weight", _moment.Weight);
            this._tbWeight.DisplayUnits = WBProfile.WeightUnits;
         }

         y = _tbWeight.Bottom + 15;
         _tbArmCG = _AddEditRow (pnl, x, y, "CG (Arm)", _moment.Arm);
         // Only the arm may be negative. The first row uses plain decimal entry.
         _tbArmCG.KeyboardMode = KeyboardMode.Numeric_NegativeDecimal;
         _tbArmCG.DisplayUnits = WBProfile.DistUnits;
         return pnl;
      }

      private iTextBox _AddEditRow (iPanel panel, int x, int y, string label, float initValue)
      {
         Rectangle txtBounds;

         int rowHeight = iButton.StandardHeight;
         int hPadding = 5;

         txtBounds = new Rectangle(hPadding, y, 115, rowHeight - hPadding*2);
         iLabel lb = new iLabel (label, txtBounds, 0, iFonts.Tahoma14Bold);
         panel.AddControl (lb);

         x = lb.Right + hPadding;
         // Each box is 260 pixels wide and sits 5 pixels to the right of its 115-pixel label.
         iTextBox tb = new iTextBox (initValue.ToString (), new Rectangle (x, y, 260, rowHeight), 5, iFonts.Tahoma14Bold);
         tb.KeyboardMode = KeyboardMode.Numeric_Decimal;
         tb.IsClickable = true;
         // Tapping a box routes it through SetFocus, so the keyboard follows the tap.
         tb.Click += new Action<iControl, Point> (TxtBox_Click);
         panel.AddControl (tb);
         AllBoxes.Add (tb);
         return tb;
      }

      private void BtnDone_Click(iControl ctrl, Point mouseLoc)
      {
         // The first press of "Next" while on weight only moves focus to the arm field.
         if (BtnDone.Text == "Next" && _keyboardControl.FocusedTextBox == this._tbWeight)
         {
            SetFocus(_tbArmCG);
            return;
         }

         // Set before validation. If validation fails the form stays open, and a later Cancel or
         // Delete replaces this result.
         this.iDialogResult = iDialogResult.OK;

         float w;
         if (float.TryParse(_tbWeight.Text, out w))
         {
            // Rejects weights of 0.5 or less, because rounding would make them 0. Values above 0.5
            // round to at least 1, which matches the message.
            if (!_isLatCgLimit && w <= 0.5)
            {
               iMessageBox.ShowModal(this, "Weight must be at least one(1) " + WBProfile.WeightUnits + " to be valid.", "Invalid Weight Entered", iMessageBox.Buttons.OK);
               return;
            }

            float a;
            if (float.TryParse(_tbArmCG.Text, out a))
            {
               if (_isLatCgLimit)
                  _moment.WeightF1000 = w;
               else
                  _moment.Weight = (int)Math.Round(w);
               // The arm is stored exactly as parsed, and may be negative.
               _moment.Arm = a;

               Close();
               return;
            }
         }

         // Any parse failure leaves the dialog open after the message, with the moment
         // unchanged, so the user can correct the input.
         iMessageBox.ShowModal(this, "Something went wrong in parsing your inputs.   Please try again.", "Invalid Input", iMessageBox.Buttons.OK);
      }

      /// <summary>
      /// Returns false from EditMoment and leaves the moment untouched.
      /// </summary>
      private void BtnCancel_Click(iControl ctrl, Point mouseLoc)
      {
         this.iDialogResult = iDialogResult.Cancel;
         this.Close();
      }

      private void BtnDelete_Click(iControl ctrl, Point mouseLoc)
      {
         this.iDialogResult = iDialogResult.Abort;
         this.Close();
      }

      protected override bool _OnShowing ()
      {
         CurrentState.AppForm.CenterChildForm(this);
         
         // Passes the active instances of three other forms to CloseCompetingForms before this
         // dialog shows.
         iForm.CloseCompetingForms (SetFlightPlanAltitudesForm.ActiveInstance, VerticalFlightPlanForm.ActiveInstance,
            AirspaceCheckForm.ActiveInstance);

         BindFormData();
         return base._OnShowing ();
      }


      protected override void OnControlClick (iControl control, int mouseX, int mouseY)
      {
         base.OnControlClick (control, mouseX, mouseY);

         // Redraws after each control click, but only while the form is on screen.
         if (Visible)
            DrawnPanel.Draw ("Details Updated");
      }

      protected override void OnBindFormData ()
      {
         base.OnBindFormData ();
      }


      private void TxtBox_Click (iControl txtBox, Point mousePos)
      {
         SetFocus (txtBox as iTextBox);
      }

      public iTextBox FocusedBox = null;  // current selection box
      public void SetFocus (iTextBox focusBox)
      {
         // automatically apply first entry as default for focus...
         FocusedBox = focusBox ?? AllBoxes[0];
         Refresh ();

         if (focusBox != null)
         {
            // Clears every other box first, so that after _OnSetFocus exactly one box is marked
            // focused.
            foreach (iTextBox box in AllBoxes)
            {
               if (box != focusBox)
                  box.IsFocused = false;
            }
            _OnSetFocus ();
         }
      }

      protected void _OnSetFocus ()
      {
         if (FocusedBox != null)
         {
            FocusedBox.IsFocused = true;
            // Routes keypad input to this box. This keyboard property is also what
            // _EvaluateBtnDoneText and BtnDone_Click read.
            _keyboardControl.FocusedTextBox = FocusedBox;
         }
      }

      /// <summary>
      /// Only clears the focus flag. The keyboard keeps its current target box.
      /// </summary>
      public void OnLostFocus ()
      {
         if (FocusedBox != null)
         {
            FocusedBox.IsFocused = false;
         }
      }
   }
}
