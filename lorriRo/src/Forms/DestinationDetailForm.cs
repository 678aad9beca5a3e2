/*
 * Shows one destination in a window owned by the destinations list, either compact (covering the
 * list form's frame) or expanded (full size, with comments). OpenForm keeps at most one instance
 * alive by closing the previous one first, and switching modes or moving to another destination
 * goes back through OpenForm. All scroll-panel content is built in _UpdateMainScrollPanel, which
 * clears and rebuilds everything. RefreshForm reruns it on the next tick when a server sync
 * reports a change to this destination, or after a new comment has been synced. The sync
 * subscription lasts from _OnShown to _OnClosing, and _isEnabled is true only in that span.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using lorriRo.Application;
using lorriRo.Controls;
using lorriRo.Data;
using static lorriRo.Controls.iButton;
using static lorriRo.Data.Destination.Group.NameFlags;

namespace lorriRo.Forms
{
  internal class DestinationDetailForm : iForm
  {
    public static readonly iBrush S_TitleBarBackBrush = iBrush.Create(Color.FromArgb(0, 32, 64));
    public static readonly iColor OceanTealColor = iColor.FromRgb2(16, 112, 128, 0.7f, 255, 0);
    public static readonly iBrush OceanTealBackgroundBrush = iBrush.Create(OceanTealColor);
    /// <summary>
    /// A paler variant of the teal, used behind data text, the description and comment boxes.
    /// </summary>
    public static readonly iColor DataBackgroundColor = iColor.ApplyPale(OceanTealColor, 0.75f);
    public static readonly iBrush DataBackground = iBrush.Create(DataBackgroundColor);
    static readonly iFont CompactDescriptionFont = iFonts.Tahoma11;
    static readonly iFont EnlargedDescriptionFont = iFonts.Tahoma12;
    static readonly iFont CommentFont = iFonts.Tahoma11;
    static readonly iColor CommentInfoTextColor = iColors.Blue;
    public static readonly UIStyle LabelStyle = new UIStyle(iFonts.Tahoma10, iColors.UI.InfoForms.LabelText);
    static UIStyle DataStyle = new UIStyle(iFonts.Tahoma11, iColors.UI.InfoForms.DataText, DataBackground);

    /// <summary>
    /// The expanded view uses the 12-point description font and the compact view the 11-point one.
    /// </summary>
    iFont DescriptionFont => _IsExpanded ? EnlargedDescriptionFont : CompactDescriptionFont;

    public static void OpenForm(DestinationsForm owner, Destination dst, int index, int count, bool isExpanded = false)
    {
      // Closing the current window before building the new one keeps ActiveInstance as the only
      // detail window.
      ActiveInstance?.Close();
      ActiveInstance = new(owner, dst, index, count, isExpanded);
      ActiveInstance.Show();
    }
    private static DestinationDetailForm ActiveInstance;

    DestinationDetailForm(DestinationsForm owner, Destination dst, int index, int count, bool isExpanded)
      : base(owner, false)
    {
      _Destination = dst;
      _Index = index;
      _Count = count;
      _IsExpanded = isExpanded;
      OnConstruct();
    }

    /// <summary>
    /// Builds a fresh form for the same destination and list position, because the frame and layout
    /// depend on _IsExpanded and are fixed when the form is constructed.
    /// </summary>
    private void Reopen(bool isExpanded) => OpenForm(_DestinationsForm, _Destination, _Index, _Count, isExpanded);

    protected override void _OnShown()
    {
      base._OnShown();
      _isEnabled = true;
      // Paired with the unsubscribe in _OnClosing, so a closed form stops receiving sync
      // callbacks.
      Destination.ClientServer.ServerSyncEvent += OnServerSyncEvent;
    }

    /// <summary>
    /// Ignores syncs that did not advance the update version. A null UpdatedDestinations list
    /// counts as a possible change to every destination and triggers a refresh.
    /// </summary>
    void OnServerSyncEvent(Destination.ClientServer.ResultClass result)
    {
      if (!_isEnabled)
        return;
      if (result.ResultUpdateVersion > result.InitialUpdateVersion)
      {
        if (result.UpdatedDestinations==null || result.UpdatedDestinations.Any(it => it.DestinationID == _Destination.DestinationID))
          RefreshForm();
      }
    }

    protected override void _OnClosing()
    {
      _isEnabled = false;
      Destination.ClientServer.ServerSyncEvent -= OnServerSyncEvent;
      base._OnClosing();
    }

    /// <summary>
    /// Active only while shown and not closing, and only if this form is still the single current
    /// instance.
    /// </summary>
    public override bool IsActive => _isEnabled && ActiveInstance==this && !IsClosing;

    private Destination _Destination;
    private int _Index;
    private int _Count;
    private bool _IsExpanded;
    private bool _isEnabled;
    bool _isWide => _IsExpanded && !(Constants.ScreenWidth < 800);      // does our screen fit 
    int _nextButtonWidth => _isWide ? 90 : 60;                          // label for these buttons differentiates Prev/Next

    DestinationsForm _DestinationsForm => (DestinationsForm)Owner;

    void OnConstruct()
    {
      _noTitleBarCloseButton = false;
      if (_IsExpanded)
        SetFullSizeFrame();
      else
        PrepSmallView();

      _CreateTopRow();
      int y = _titleBar.Bottom + 2;

      AddCloseButton();

      // The scroll panel starts a button gap below the close button.
      y = LastControl.Bottom + _buttonGap;
      int btnHeight = iButton.StandardHeight;
      // The panel's height leaves 8 pixels plus one button height below it for the bottom button
      // row.
      _AddMainScrollPanel(y, btnHeight);
      _OnConstruct();
    }

    protected override void _OnConstruct(params object[] subviews)
    {
      base._OnConstruct(subviews);
    }

    /// <summary>
    /// In compact mode the detail window exactly covers the owner list form's location and size.
    /// </summary>
    private void PrepSmallView() // called when created, before style is applied
    {
      var loc = _DestinationsForm.Location;
      var size = _DestinationsForm.Size;
      SetFrame(loc.X, loc.Y, size.Width, size.Height);
    }

    const int _buttonHeight = 40;
    const int _labelHeight= 24;
    const int _buttonGap = 4;

    void _CreateTopRow()
    {
      TitleBarBackground = S_TitleBarBackBrush;
      NoDrag = true;

      // _Index is zero-based, so the title shows a 1-based position, e.g. index 0 of 12 shows
      // "(1/12)".
      TitlebarText = $"{_Destination.Name} ({_Index + 1}/{_Count})";
      _titleLabel.Font = iFonts.Tahoma11Bold;
    }

    private List<iControl> _bottomButtons = new();

    void _AddMainScrollPanel(int y, int btnHeight)
    {
      MainScrollPanel = new(this, 2, y, Width - 4, Height - y - 8 - btnHeight, true, true);
      MainScrollPanel.AllowInitialVelocityForMissingScrollbar = false;
      _UpdateMainScrollPanel();
    }

    void _UpdateMainScrollPanel()
    {
      // Because each refresh rebuilds the panel from scratch, old controls are cleared before the
      // full-size gradient background is added again.
      MainScrollPanel.DrawnControls?.Clear();
      AddMainBackgroundGradient(MainScrollPanel);

      bool isPortrait = Constants.IsPortraitMode;
      bool splitHorizontally = _IsExpanded && !isPortrait;
      const int WIDEMAXW = 700;                  // max width of the data column
      int pad = 8;                               // vert padding
      int y = pad;

      int wideEdgePad = 4;
      int wideW = MainScrollPanel.Width - 2 * wideEdgePad;
      // Extra width beyond 800 is split so that a quarter of it goes to each margin. For example,
      // with a panel width of 1208, wideW is 1200 and remWidth is 400, so the pad grows to 104 and
      // wideW drops to 1000. dataW then becomes 700, which re-centres the pad at (1208-700)/2 =
      // 254.
      var remWidth = wideW - 800;
      if (remWidth > 0)
      {
        int part = remWidth / 4;
        wideEdgePad += part;
        wideW -= 2 * part;
      }

      int dataW = System.Math.Min(WIDEMAXW, wideW);
      if (wideW > WIDEMAXW)
        wideEdgePad = (MainScrollPanel.Width - dataW) / 2;   // center the data column

      int x0 = wideEdgePad;
      int x1 = MainScrollPanel.Width - x0;
      // When true, the Prev/Next pair is moved down onto the airport/phone row instead of the top
      // row.
      bool collapsedWithPortraitMode = isPortrait && _IsExpanded;

      int labelW = 80;
      // Right-justified captions end 10 pixels left of the data column when the margin is wide
      // enough; otherwise they start at x=4. With a pad of 254 this gives 4+164 = 168.
      int labelX = 4 + System.Math.Max(0, wideEdgePad - 4 - 6 - labelW);
      const int picW = 300;
      int picX = splitHorizontally ? x1 - picW : wideEdgePad;
      int descX = wideEdgePad;
      if (splitHorizontally)
        dataW = System.Math.Min(dataW, picX - 6 - descX);

      _AddLabel("Type:", labelX, y, labelW, LabelStyle, true);
      
      var dstIcons = DestinationsForm.ToIcons(_Destination.GroupNameFlags, Destination.Group.NameFlags._None);
      // In compact mode the icon bar is narrowed to leave room for the Prev/Next buttons at the
      // top right.
      var iconsBarW = dataW - (_IsExpanded ? 0 : wideEdgePad + 2*_nextButtonWidth + 12);
      var iconsBarH = _IsExpanded ? 70 : 50;
      var iconsBarTextLoc = _IsExpanded ? iIconsBar.TextLocation.Below : iIconsBar.TextLocation.None;
      y = MainScrollPanel.AddControl(iIconsBar.New(dstIcons, new(wideEdgePad, y, iconsBarW, iconsBarH), iconsBarTextLoc)).Bottom + 6;

      y += 6;   // slightly lower
      iControl lastForAirportCode = _AddLabelPair("Airport:", _Destination.AirportCode, labelX, y, 6, labelW, 60);
      // The distance row is positioned under the airport row before the phone entry is added
      // beside it.
      int distanceY = lastForAirportCode.Bottom + 6;

      iControl lastLinePair = lastForAirportCode;
      if (!string.IsNullOrEmpty(_Destination.Phone))
      {
        int phoneX = lastLinePair.Right + 6;
        // The phone box is capped at 300 pixels. When the Prev/Next pair shares this row, it must
        // end 12 pixels before their left edge.
        int w = System.Math.Min((collapsedWithPortraitMode ? _LeftXOfPrevNextButtons(x0, _buttonGap) - 12 : x1) - phoneX, 300);    // don't overlap buttons + pad
        // If sharing the row leaves the phone less than 220 pixels, the flag is cleared so the
        // buttons go back to the top row and the phone can run to x1.
        if (collapsedWithPortraitMode && w < 220)
        {
          collapsedWithPortraitMode = false;
          w = System.Math.Min(x1 - phoneX, 300);
        }
        // With the subtract flag set, w covers caption plus value, so a 300-pixel pair leaves
        // 300-(60+6) = 234 for the phone button.
        lastLinePair = _AddLabelPair("Phone:", _Destination.Phone, phoneX, y, 6, 60, w, true, true);
        lastLinePair.Click += PhoneNumber_Click;
      }

      int maxY = lastLinePair.Bottom;

      // Previous/Next buttons
      int buttonsY = pad + (collapsedWithPortraitMode ? iconsBarH + 12 : 0);
      _AddPreviousNextButtons(buttonsY, wideEdgePad);

      lastLinePair = _AddLabelPair("Distance:", DestinationsForm.DistanceString(_Destination), labelX, distanceY, 6, labelW, 60);
      // The phone button is 40 pixels high against 24 for labels, so the next rows start below
      // whichever of the two rows ends lower.
      maxY = System.Math.Max(maxY, lastLinePair.Bottom);
      
      y = maxY + 6;
      var url = _Destination.Website;
      if (!string.IsNullOrEmpty(url))
      {
        // With isButton set, _AddLabelPair returns an iButton, which makes the cast below
        // non-null.
        lastLinePair = _AddLabelPair("Website:", url, labelX, y, 6, labelW, x1 - labelX, true, true);
        lastLinePair.IsClickable = true;
        lastLinePair.Click += WebUrl_Click; 
        (lastLinePair as iButton).Highlighted = true;
        y = lastLinePair.Bottom + 6;
      }

      if (Utilities.IsValidDate(_Destination.CreatedDate))
      {
        lastLinePair = _AddLabelPair("Updated:", _Destination.CreatedDate.ToShortDateString(), labelX, y, 6, labelW, 120);
        y = lastLinePair.Bottom + 6;
      }

      y += 6;

      // desc
      const int picH = 200;
      var desc = _Destination.Description;
      // Measured height plus 12, on top of the 10 already added by _CalcTextBoxHeight.
      var descH = _CalcTextBoxHeight(desc, DescriptionFont, dataW) + 12;
      if (splitHorizontally)
        descH = System.Math.Max(descH, picH);

      var descTB = MainScrollPanel.AddControl(new iTextBox(desc, new(descX, y, dataW, descH), 4, DescriptionFont));
      descTB.IsTextVerticallyCentered = false;
      descTB.BackgroundBrush = DataBackground;
      descTB.OutlinePen = null;
      var uY = y;
      // Without the split, the picture goes below the description at the left pad instead of at
      // the right edge.
      if (!splitHorizontally)
        uY = descTB.Bottom + 6;
      var bkImage = LoadBitmap(picW, picH);
      var bkBrush = iBrushes.Gray_Dim;
      var descr = MainScrollPanel.AddControl(new iPictureBox(new(picX, uY, picW, picH), bkBrush, bkImage));

      y = System.Math.Max(descTB.Bottom, descr.Bottom) + 6;

      if (_IsExpanded)
        y = _AddExpandedControls(4, y, wideW) + 6;

      // The bottom buttons use form coordinates, just below the scroll panel, not scroll-content
      // coordinates.
      y = MainScrollPanel.Bottom + 3;     // bottom buttons, below the scroll panel

      // The width is divided into three slots after subtracting 40; for example, a 480-pixel form
      // gives 146 per slot.
      int btnWidth = (Width - _buttonHeight) / 3;
      int x = 10;
      _AddBottomButton("Close", ref x, y, btnWidth, 10, false, _HandleButton_Close);
      // Reserves a slot between Close and the expand toggle by calling the shared helper with no
      // text or handler.
      _SkipBottomButton(ref x, btnWidth, 10);
      if (_IsExpanded)
        _AddBottomButton("<< Collapse", ref x, y, btnWidth, 10, true, _HandleButton_ShowLess);
      else
        _AddBottomButton("Expand >>", ref x, y, btnWidth, 10, true, _HandleButton_Details);

      iControl.SetFontDependencies(_bottomButtons);

      MainScrollPanel.Draw("_UpdateMSP");
    }

    private void PhoneNumber_Click(iControl btn, Point mouseLoc)
    {
      if (MessageBox.ShowModal(this, "Call this phone number?", "", iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
        AirportInfoDisplay.DialPhoneButton_Clicked(btn, mouseLoc);
    }

    /// <summary>
    /// Left edge of the Prev/Next pair aligned to the right: two button widths, one gap and the
    /// right pad are subtracted from the panel width.
    /// </summary>
    int _LeftXOfPrevNextButtons(int rightPad, int buttonGap) => MainScrollPanel.Width - (2 * _nextButtonWidth + buttonGap + rightPad);

    private void WebUrl_Click(iControl ctrl, Point mouseLoc)
    {
      iBrowser.OpenBrowser(_Destination.Website);
    }

    public static Bitmap LoadBitmap(int picW, int picH)
    {
      return null;
    }

    public static void AddMainBackgroundGradient(ScrollablePanel mainPanel)
    {
      var mainComSize = new Size(mainPanel.Width, mainPanel.Height);
      var frame = new Rectangle(default, mainComSize);
      var p = mainPanel.AddControl(new iPanel(frame, OceanTealBackgroundBrush));
      p.BGGradient = new iGradientColor("OceanTeal", OceanTealColor, 0.3f, 0.3f);
      p.BGUsesGradient = true;
    }

    /// <summary>
    /// Lists each comment with non-empty cleaned text, followed by a New Comment button and a
    /// second Prev/Next pair on the same row. Returns the button's bottom edge.
    /// </summary>
    private int _AddExpandedControls(int widePad, int y, int wideW)
    {
      iControl lastThing = null;

      y += 10;
      // Comments are loaded on demand, before HasComments and AllComments are read.
      _Destination.EnsureCommentsLoaded();
      if (_Destination.HasComments)
      {
        y = _AddLabel("Comments:", widePad, y, 100, LabelStyle).Bottom + _buttonGap;
        foreach (var aComment in _Destination.AllComments())
        {
          if (!string.IsNullOrEmpty(aComment.CleanText))
            lastThing = _AddCommentRow(aComment, widePad, ref y, wideW);
        }
      }
      // When no comment row was added, the button goes right below the caption, or directly at y
      // if there are no comments.
      if (lastThing != null)
        y = lastThing.Bottom + 10;
      lastThing = MainScrollPanel.AddControl(new iButton("New Comment", widePad, y, 100, _NewCommentClick));
      _AddPreviousNextButtons(y, widePad);
      return lastThing.Bottom;
    }

    /// <summary>
    /// Adds the comment text box and a blue date and user line below it, advancing y past both plus
    /// 5. It returns the info line so the caller can position the next item below it.
    /// </summary>
    private iControl _AddCommentRow(Destination.Comment comment, int widePad, ref int y, int wideW)
    {
      var s = comment.CleanText;
      var h = _CalcTextBoxHeight(s, CommentFont, wideW - 10) + 12;
      var tb = MainScrollPanel.AddControl(new iTextBox(s, new(widePad, y, wideW, h), 0, CommentFont));
      tb.BackgroundBrush = DataBackground;
      tb.OutlinePen = null;
      y = tb.Bottom;

      s = $"{comment.CreatedDate.ToShortDateString()}, User#{comment.UserID}";
      tb = MainScrollPanel.AddControl(new iTextBox(s, new(widePad, y, wideW, 30), 0, CommentFont));
      tb.TextColor = CommentInfoTextColor;
      tb.BackgroundBrush = DataBackground;
      tb.OutlinePen = null;
      y = tb.Bottom + 5;
      return tb;
    }

    /// <summary>
    /// Measures wrapped text at maxWidth with the size-adjusted font and adds 10 pixels.
    /// </summary>
    static int _CalcTextBoxHeight(string text, iFont font, int maxWidth) => iFonts.GetSizedFont(font).MeasureText(text, maxWidth).Height + 10;

    private void _NewCommentClick(iControl btn, Point mouseLoc)
    {
      // A canceled keyboard input leaves the destination unchanged.
      var txt = KeyboardForm.GetInput(this, "Comment", null, "", 5, false, 1000, KeyboardMode.MultiLineText, out bool canceled);
      if (!canceled)
      {
        var comment = Destination.Comment.CreateNewComment(txt);
        _Destination.AddComment(comment);
        // A server sync is started only when saving the local record returns a destination, and
        // the form is refreshed once that sync completes.
        var destination = Destination.ClientServer.SaveLocalCommentRecord(comment);
        if (destination != null)
        {
          Destination.ClientServer.SyncManager.It.ServerSync(true, result =>
          {
            RefreshForm();
          });
        }
      }
    }

    private void RefreshForm()
    {
      // The rebuild is deferred to the next tick, so callers such as sync callbacks only schedule
      // it.
      Platform.Instance.ExecuteOnNextTick(_UpdateMainScrollPanel);
    }

    iLabel _lastStaticLabel;

    /// <summary>
    /// Adds a right-justified caption followed, one gap to its right, by either a data label or an
    /// iButton of button height, and returns the value control. When subtract is set, text2Width
    /// counts as the width of the whole pair.
    /// </summary>
    iControl _AddLabelPair(string text1, string text2, int x, int y, int xGap, int text1Width, int text2Width,
                           bool subtractText1FromText2Width = false, bool isButton = false)
    {
      _lastStaticLabel = _AddLabel(text1, x, y, text1Width, LabelStyle, true);

      if (subtractText1FromText2Width)
        text2Width -= (text1Width + xGap);
      int x2 = _lastStaticLabel.Right + xGap;

      iControl label = null;
      if (isButton)
      {
        label = MainScrollPanel.AddControl(new iButton(text2, new(x2, y, text2Width, _buttonHeight)));
        label.Font = DataStyle.Font;
      }
      else
        label = _AddLabel(text2, x2, y, text2Width, DataStyle);
      return label;
    }

    iLabel _AddLabel(string text, int x, int y, int textWidth, UIStyle style, bool rightJustify = false)
    {
      // Every label has the fixed 24-pixel label height, whatever the style's font.
      var label = MainScrollPanel.AddControl(new iLabel(text, new(x, y, textWidth, _labelHeight), 4, style));
      label.IsTextRightAligned = rightJustify;
      label.RightPad = 0;
      label.BorderPen = null;
      return label;
    }

    /// <summary>
    /// Places Prev and Next at the right edge of the panel; for example, with a 600-pixel panel,
    /// 60-pixel buttons, a gap of 4 and a pad of 10, Prev spans 466 to 526 and Next starts at 530.
    /// Both handlers pass _IsExpanded so the owner keeps the current mode.
    /// </summary>
    iControl _AddPreviousNextButtons(int y, int rightPad)
    {
      int x = _LeftXOfPrevNextButtons(rightPad, _buttonGap);
      var (prevLabel, nextLabel) = _isWide ? ("< Prev", "Next >") : ("Prev", "Next");
      var prevButton = MainScrollPanel.AddControl(new iButton(prevLabel, x, y, _nextButtonWidth, (n, m) => _DestinationsForm.PreviousButtonClick(n, m, _IsExpanded)));
      MainScrollPanel.AddControl(new iButton(nextLabel, prevButton.Right + _buttonGap, y, _nextButtonWidth, (n, m) => _DestinationsForm.NextButtonClick(n, m, _IsExpanded)));
      return prevButton;
    }

    void _HandleButton_Close(iControl btn, Point mouseLoc)
    {
      Close();
    }

    /// <summary>
    /// Reopen closes this form, so it runs on the next tick rather than inside the current click
    /// handler.
    /// </summary>
    void _HandleButton_Details(iControl btn, Point mouseLoc)
    {
      Platform.Instance.ExecuteOnNextTick(() => Reopen(isExpanded: true));
    }

    void _HandleButton_ShowLess(iControl ctrl, Point mouseLoc)
    {
      Platform.Instance.ExecuteOnNextTick(() => Reopen(isExpanded: false));
    }

    void _SkipBottomButton(ref int x, int btnWidth, int xSpc) 
      => _AddBottomButton(null, ref x, 0, btnWidth, xSpc, false, null);

    /// <summary>
    /// Delegates to the shared helper on EditDestinationForm, passing this form's AddButton. Only
    /// non-null results are tracked in _bottomButtons.
    /// </summary>
    iButton _AddBottomButton(string text, ref int x, int y, int btnWidth, int xSpc, 
                             bool isHighlighted, Action<iControl, Point> clickHandler)
    {
      var btn = EditDestinationForm.S_AddBottomButton(text, ref x, y, btnWidth, xSpc, isHighlighted, clickHandler, new AddButtonDeleg(AddButton));
      if (btn != null)
        _bottomButtons.Add(btn);

      return btn;
    }
  }
}
