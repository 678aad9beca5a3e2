/*
 * Collects an aircraft-type search string through a text box and an on-screen keyboard, runs the
 * match and keeps the resulting list in SearchResults. The text box and the keyboard copy each
 * other's text through two change handlers, so SearchText, which reads the keyboard, matches what
 * the box shows. The Search button and the keyboard's done key both go through _DoSearch, which
 * checks the length, offers to refine a capped result, appends an 'Other' entry and closes with
 * OK. Cancel puts back the starting text and closes with Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

using iControl = lorriRo.Controls.iControl;
using Keyboard = lorriRo.Controls.Keyboard;
using iTextBox = lorriRo.Controls.iTextBox;
using iButton = lorriRo.Controls.iButton;
using iLabel = lorriRo.Controls.iLabel;

namespace lorriRo.Forms
{
  internal class AircraftTypeSearchForm : iForm
  {
    private readonly string _originalText;
    private   iTextBox    TxtMainField;
    private   iButton   BtnClear;
    private   iButton   BtnCancel;
    private   iButton   BtnSearch;
    public List<FlightPlan.AircraftType.Info> SearchResults;

    /// <summary>
    /// Builds a new form on every call; no instance is kept or reused.
    /// </summary>
    public static AircraftTypeSearchForm GetOrCreate(IForm parent, string defaultText)
    {
      return new AircraftTypeSearchForm(parent, defaultText);
    }

    protected AircraftTypeSearchForm(IForm owner, string defaultText)
      : base(owner, true)
    {
      // Must be set before OnConstruct, which puts this text in the text box; Cancel later
      // restores it.
      _originalText = defaultText;
      OnConstruct();
    }

    public string SearchText
    {
      // Reads the keyboard rather than the text box; this only holds because the two handlers
      // below keep them equal.
      get => _keyboardControl.TypedText;
      set => _keyboardControl.TypedText = value;
    }

    protected void OnConstruct()
    {
      int kbHeight = Keyboard.CalculateHeight(5);
      // Height is a fixed 130 pixels, plus one button row, plus a keyboard sized for 5 rows.
      int formHeight = 130 + iButton.StandardHeight + kbHeight;
      this.SetBottomAlignedFrame(formHeight, "Search for Aircraft Type");
      this.AddCloseButton();

      int lhsX = 5;
      int x = lhsX;
      int y  = _titleBar.Bottom + 10;

      var lblEnter = this.AddControl(new lorriRo.Controls.iLabel("Search:", new Rectangle(lhsX+5, y, 120, iButton.StandardHeight), iLabel.AutoSizeOption.None, iFonts.Tahoma12Bold, null, iColors.UI.LabelText));
      iFont txtFont = iFonts.Tahoma16Bold;
      x = lblEnter.Right + 10;
      // The text box takes all width right of the label, less a 10 pixel right margin.
      int txtW = Width - x - 10;
      TxtMainField = this.AddControl(new iTextBox(_originalText, new Rectangle(x, y, txtW, lblEnter.Height), 5, txtFont));
      TxtMainField.TextColor = SearchTextColor;
      TxtMainField.AllowLowercase = false;
      TxtMainField.DisplayTextForDoneKey = "Search";
      TxtMainField.TextChanged += OnMainTextEdited;
      y += TxtMainField.Height + 7;
      iFont btnFont = iFonts.Tahoma13Bold;
      BtnClear = this.AddControl(new iButton("Clear", lblEnter.Left, y, lblEnter.Width) );
      BtnClear.Click += BtnClear_Click;

      // Cancel and Search split the text box width with a 10 pixel gap, e.g. a 300 pixel box gives
      // two 145 pixel buttons.
      int btnW = (TxtMainField.Width-10) / 2;
      x = TxtMainField.Left;
      BtnCancel  = this.AddControl(new iButton("Cancel", x, y, btnW) );
      BtnCancel.Click += BtnCancel_Click;
      x = BtnCancel.Right + 10;
      BtnSearch = this.AddControl(new iButton("Search", x, y, btnW) { Highlighted=true } );
      BtnSearch.Click += BtnSearch_Click;

      // --- The Keyboard ---
      AddKeyboardControl(TxtMainField);
      _keyboardControl.TypedTextChanged += Keyboard_Control1_TypedTextChanged;
      _keyboardControl.FocusedTextBox = TxtMainField;
      _keyboardControl.OnDoneKey += OnDoneButton_Click;

      // Runs only after every control and keyboard handler is in place.
      _OnConstruct();
    }

    void Keyboard_Control1_TypedTextChanged()
    {
      TxtMainField.Text = _keyboardControl.TypedText;
    }

    void OnMainTextEdited(iControl ctrl)
    {
      _keyboardControl.TypedText = ctrl.Text;
    }

    void BtnClear_Click(iControl ctrl, Point mouseLoc)
    {
      // Both sides are cleared so neither change handler copies the old text back into the other.
      _keyboardControl.TypedText = "";
      TxtMainField.Text = "";
      DrawnPanel.Draw( "SearchTextCleared");
    }

    void BtnCancel_Click(iControl ctrl, Point mouseLoc)
    {
      // The starting text goes back into both the keyboard and the box before closing.
      _keyboardControl.TypedText = _originalText;
      TxtMainField.Text = _originalText;
      this.iDialogResult = iDialogResult.Cancel;
      this.Close();
    }

    void BtnSearch_Click(iControl ctrl, Point mouseLoc)
    {
      _DoSearch();
    }

    void _DoSearch()
    { 
      // A one-character entry such as "A" shows the message and leaves the form open for more
      // typing.
      if ( SearchText.Length < 2)
      {
        iMessageBox.ShowModal(null, "You must type at least two-characters for the search string.", "Search String too Short", iMessageBox.Buttons.OK);
        return;
      }
      bool showingSome;
      // showingSome comes back true when the match list was cut to its cap, which the message
      // below gives as 100.
      this.SearchResults = FlightPlan.AircraftType.FindMatches( SearchText, out showingSome );
      if ( showingSome)
      { 
        var iDialogResult = iMessageBox.ShowModal(null, "Your search string produced more than 100 results, but only the first 100 results will be shown to you.\n\nWould you like to modify your search string to produce fewer results?", "Too many results - Limited to 100", iMessageBox.Buttons.YesNo, "Yes, Modify Search", "No, Show Results");
        // Choosing Yes returns with the form still open so the string can be edited; SearchResults
        // already holds the capped list at that point.
        if ( iDialogResult == iDialogResult.Yes)
          return;
      }

      // Add an 'Other' string.
      var info = new FlightPlan.AircraftType.Info( SearchText, "", "Other / Not Listed", "ZZZ");
      // The 'Other' entry carries the typed text and is added after any capping, so the list can
      // hold one more item than the cap.
      SearchResults.Add( info );

      this.iDialogResult = iDialogResult.OK;
      this.Close();
    }

    void OnDoneButton_Click(Keyboard kb)
    {
      _DoSearch();
    }

    protected override bool _OnShowing()
    { 
      CurrentState.AppForm.CenterAndMaximizeChildForm(this);
      return base._OnShowing();
    }

    protected override void OnControlClick(iControl control, int mouseX, int mouseY)
    {
      base.OnControlClick (control, mouseX, mouseY);
      // Redraws only while visible, since a click here may have closed the form.
      if (this.Visible)
        DrawnPanel.Draw( "Details Updated");  
    }

    /// <summary>
    /// Text colour pair for the search field, shared by all instances.
    /// </summary>
    static iColor SearchTextColor = new iColor( iColors.Blue_Darker, iColors.Blue_Pale );

  }
}
