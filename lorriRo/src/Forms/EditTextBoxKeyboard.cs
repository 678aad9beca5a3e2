/*
 * Shows a modal editor for a source text box, made of a label, an edit field, Clear, Undo and Done
 * buttons, and an on-screen keyboard. The static ShowDialog lets only one editor open at a time,
 * builds the form and returns its result, or Cancel if an editor is already open or an exception
 * is thrown. Keyboard typing is copied into the edit field. Each edit of the field is written
 * straight into the source box and reported to the caller's handler with false. Closing reports
 * once more with true, after a close without OK has reset the field and keyboard to the original
 * text.
 */
using System;
using System.Drawing;
using System.Linq;
using lorriRo.Controls;

namespace lorriRo.Forms
{
  class EditTextBoxKeyboard : iForm
  {
    static bool s_IsShowingInstance = false;

    public static iDialogResult ShowDialog(IForm parent, string labelText, iTextBox tb, Action<iControl, bool> textChangedHandler)
    {
      // The flag is static, so it covers every instance: a second call returns Cancel while an
      // editor is still open.
      if (s_IsShowingInstance) { return iDialogResult.Cancel; }
      s_IsShowingInstance = true;

      try
      {
        EditTextBoxKeyboard form = new EditTextBoxKeyboard(parent, labelText, tb, textChangedHandler);
        return form.ShowDialog();
      }
      catch (Exception ex)
      {
        Log.Error("EditTextBoxKeyboard.ShowDialog() - failed: {0}, {1}", labelText, ex);
      }
      finally
      {
        // Cleared in finally so that a thrown exception cannot leave the guard set and block every
        // later dialog.
        s_IsShowingInstance = false;
      }
      // Reached only after an exception was caught and logged.
      return iDialogResult.Cancel;
    }

    static iColor TextColor = iColors.UI.LabelText;
    static iColor BackgroundColor = new iColor(iColors.White, iColors.Black);

    static iPen ForecolorPen = new iPen(new iColor(iColors.Black, (System.Drawing.Color)iColor.FromGreyscale(200)));
    static iColor SearchTextColor = new iColor(iColors.Blue_Darker, iColors.Blue_Pale);


    iTextBox TxtMainField;
    iButton BtnClear;
    iButton BtnCancel;
    iButton BtnDone;

    /// <summary>
    /// Baseline for Undo, for a close without OK, and for deciding whether Undo is enabled.
    /// </summary>
    string _originalText = null;
    string _lblText = null;
    iTextBox _srcTextBox = null;

    Action<iControl, bool> _textChangedHandler = null;

    protected EditTextBoxKeyboard(IForm owner, string labelText, iTextBox tb, Action<iControl, bool> textChangedHandler)
      : base(owner, true)
    {
      this._lblText = labelText;
      this._srcTextBox = tb;
      this._originalText = tb.Text;
      // In numeric keyboard modes, everything from the first space on is dropped: "12 kg" becomes
      // "12". Because the test is fi > 0, text that starts with a space is kept whole.
      if (tb.KeyboardMode.IsNumeric)
      {
        int fi = _originalText.IndexOf(' ');
        if (fi > 0)
        {
          _originalText = _originalText.Substring(0, fi);
        }
      }
      this._textChangedHandler = textChangedHandler;


      OnConstruct();
    }

    public string EditedText
    {
      get { return _keyboardControl.TypedText; }
      set { _keyboardControl.TypedText = value; }
    }

    protected void OnConstruct()
    {
      // Height is 130 plus the source box height plus Keyboard.CalculateHeight(5). Numeric modes
      // use a 400-wide frame, and other modes use Constants.Width.
      int kbH = Keyboard.CalculateHeight(5);
      int formHeight = 130 + _srcTextBox.Height + kbH;
      int formW = _srcTextBox.KeyboardMode.IsNumeric ? 400 : Constants.Width;

      base.SetBottomAlignedFrame(formHeight, "Edit : " + _lblText, formW);

      this.AddCloseButton();

      int x = 5;
      int W;
      int x2 = x;
      int y = this._titleBar.Bottom + 10;
      int H = this._srcTextBox.Height;


      int lbly = y;
      int lblH = H;

      // A label that contains a space gets a box 15 taller and moved up 7, so it stays roughly
      // centred on the field.
      if (_lblText.Contains(" "))
      {
        lblH += 15;
        lbly -= 7;
      }

      var LblName = this.AddControl<iLabel>(new iLabel(_lblText,
        new Rectangle(x + 5, lbly, 120, lblH), 0, iFonts.Tahoma12Bold, null, TextColor));
      LblName.IsTextVerticallyCentered = true;

      var font = iFonts.Tahoma16Bold;
      x2 = LblName.Right + 10;
      // The field fills the width to the right of the label, less a 10 margin.
      W = this.Width - x2 - 10;

      TxtMainField = this.AddControl<iTextBox>(new iTextBox(_originalText,
        new Rectangle(x2, y, W, H), 5,
        font));
      TxtMainField.TextColor = SearchTextColor;
      // Copies the source box's input rules so the field accepts the same text; Tag points back at
      // the source box.
      TxtMainField.AllowLowercase = _srcTextBox.AllowLowercase;
      TxtMainField.IsFirstLetterAlwaysCapitalized = _srcTextBox.IsFirstLetterAlwaysCapitalized;
      TxtMainField.DisplayUnits = _srcTextBox.DisplayUnits;
      TxtMainField.MaxCharacters = _srcTextBox.MaxCharacters;
      TxtMainField.KeyboardMode = _srcTextBox.KeyboardMode;
      TxtMainField.Tag = _srcTextBox;
      TxtMainField.DisplayTextForDoneKey = "Done";
      TxtMainField.TextChanged += OnMainTextEdited;
      y += TxtMainField.Height + 7;

      var bf = iFonts.Tahoma13Bold;
      this.BtnClear = this.AddControl<iButton>(new iButton("Clear", LblName.Left, y, LblName.Width));
      BtnClear.Click += BtnClear_Click;

      // Undo and Done split the field width with a 10 gap between them: a 310-wide field gives two
      // 150-wide buttons.
      W = (TxtMainField.Width - 10) / 2;
      x2 = TxtMainField.Left;
      this.BtnCancel = this.AddControl<iButton>(new iButton("Undo", x2, y, W));
      BtnCancel.Click += BtnUndo_Click;
      // Starts disabled because the text still equals the original; OnMainTextEdited turns it on.
      BtnCancel.Enabled = false;

      x2 = BtnCancel.Right + 10;
      this.BtnDone = this.AddControl<iButton>(new iButton("Done", x2, y, W));
      BtnDone.Highlighted = true;
      BtnDone.Click += BtnDone_Click;

      /// keyboard!
      AddKeyboardControl(TxtMainField);
      _keyboardControl.TypedTextChanged += Keyboard_Control1_TypedTextChanged;
      _keyboardControl.FocusedTextBox = TxtMainField;
      _keyboardControl.OnDoneKey += OnDoneButton_Click;

      // Called last, once every control and keyboard hook-up exists.
      this._OnConstruct();
    }

    private void Keyboard_Control1_TypedTextChanged()
    {
      this.TxtMainField.Text = _keyboardControl.TypedText;
    }

    void OnMainTextEdited(iControl ctrl)
    {
      // The handler is called with false for each intermediate edit. The keyboard is then synced
      // back to the field text.
      _textChangedHandler(ctrl, false);

      _srcTextBox.Text = TxtMainField.Text;
      _srcTextBox.DisplayUnits = TxtMainField.DisplayUnits;

      _keyboardControl.TypedText = ctrl.Text;

      // Undo stays enabled only while the text differs from the original. The form is redrawn only
      // when that state flips.
      bool isCanceled = ctrl.Text == this._originalText;

      if (BtnCancel.Enabled != !isCanceled)
      {
        BtnCancel.Enabled = !isCanceled;
        this._RefreshForm();
      }
    }

    protected void _RefreshForm()
    {
      this.DrawnPanel.Draw("_RefreshForm");
      this.Refresh();
    }



    private void BtnClear_Click(iControl ctrl, System.Drawing.Point mouseLoc)
    {
      // Clears the keyboard buffer and the field together so they stay in step.
      this._keyboardControl.TypedText = "";
      this.TxtMainField.Text = "";
      this.DrawnPanel.Draw("TextCleared");
    }

    private void BtnUndo_Click(iControl ctrl, Point mouseLoc)
    {
      this._keyboardControl.TypedText = _originalText;
      this.TxtMainField.Text = _originalText;
    }

    private void BtnDone_Click(iControl ctrl, Point mouseLoc)
    {
      // The Done button and the keyboard Done key both set OK before closing, and _OnClosing
      // checks this.
      iDialogResult = iDialogResult.OK;
      this.Close();
    }

    private void OnDoneButton_Click(Keyboard kb)
    {
      iDialogResult = iDialogResult.OK;
      this.Close();
    }

    protected override void _OnClosing()
    {
      // Any close other than OK, such as the close button, reverts the keyboard and field to the
      // original text.
      if (this.iDialogResult != iDialogResult.OK)
      {
        this._keyboardControl.TypedText = _originalText;
        this.TxtMainField.Text = _originalText;
      }

      // The handler is always called with true on close, after any revert and before the base
      // closing logic.
      _textChangedHandler(TxtMainField, true);

      base._OnClosing();
    }

    protected override void _OnClosed()
      => base._OnClosed();
    protected override bool _OnShowing()
      => base._OnShowing();

    protected override void OnControlClick(iControl control, int mouseX, int mouseY)
    {
      base.OnControlClick(control, mouseX, mouseY);

      // Redraws after each control click, but only while the form is visible.
      if (Visible)
        this.DrawnPanel.Draw("Details Updated");
    }
  }


}
