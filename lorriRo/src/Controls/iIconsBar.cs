/*
 * A panel that lays out a row of icon images left to right, each with an optional label beside or
 * below it. When the bar is clickable, a full-size iButton is also kept among its children to
 * receive click handlers. New builds the bar and then calls UpdateIcons. UpdateIcons clears the
 * children, re-adds the button first and then places the icons, stopping at the first icon that no
 * longer fits the width.
 */
namespace lorriRo.Controls
{
  using System;
  using System.Collections.Generic;
  using System.Drawing;
  using Microsoft.Maui.Graphics;
  using Microsoft.Maui.Graphics;

  using static lorriRo.Data.Destination;

  /// <summary>
  /// This is a wrapper panel for displaying icons with text.
  /// It might be a misnomer now as the icons and bevels could be
  /// stored in a separate icon render layer.
  /// </summary>
  internal class iIconsBar : iPanel
  {

    #region Enums

    public enum TextLocation { None, Right, Below };

    #endregion

    #region Fields

    private static iBrush S_Background = lorriRo.Forms.DestinationDetailForm.DataBackground;

    public static readonly UIStyle LabelStyle = new UIStyle(iFonts.Tahoma14,
      iColors.UI.InfoForms.LabelText
      );

    private TextLocation _textLocation;

    private iControl _button;

    #endregion

    #region Public Members

    public Int32 MaxNIcons;

    public static iIconsBar New(List<IconDef> icons, Rectangle rect, TextLocation textLocation, Boolean isClickable = false)
    {
      const Int32 xGap = 3;
      const Int32 yGap = 2;
      iIconsBar pnl = new iIconsBar( rect, textLocation, isClickable, xGap, yGap)
      {
        BackgroundBrush = iIconsBar.S_Background
      };

      pnl.UpdateIcons(icons);
      return pnl;
    }

    private iIconsBar(Rectangle rect, TextLocation textLocation, Boolean isClickable,
      Int32 xGap = 3, Int32 yGap = 2) : base(rect, null)
    {
      _textLocation = textLocation;
      this.XGap = xGap;
      this.YGap = yGap;
      this.MaxNIcons = 6;
      this.IsClickable = isClickable;
      // The button covers the whole panel at panel-relative 0,0 and exists only when the bar is
      // clickable.
      if(isClickable)
      {
        _button = new iButton("", new Rectangle(0, 0, this.Width, this.Height));
      }
      if(_button != null)
      {
        _button.IsClickable = this.IsClickable;
      }
      this.BorderPen = iPens.Gray_Light;
    }

    public List<IconDef> Icons
    {
      get;
      private set;
    }

    public Int32 XGap
    {
      get;
      private set;
    }

    public Int32 YGap
    {
      get;
      private set;
    }

    /// <summary>
    /// Click handlers go to the inner button rather than the panel's own Click event; with no
    /// button, the handler is not attached anywhere.
    /// </summary>
    public override void SetClick(Action<iControl, System.Drawing.Point> clickAction)
    {
      if(_button != null)
      {
        _button.Click += clickAction;
      }
    }

    public void UpdateIcons(List<IconDef> icons)
    {
      this.Icons = icons;
      // Clearing the drawn controls also removes the button, which is why it is added back before
      // the icons.
      this.EnsureDrawnControls().Clear();
      if(_button != null)
      {
        this.AddControl(_button);
      }
      this.AddIcons(this.Icons, 8, 2, this.Height, this.MaxNIcons, _textLocation);
    }

    /// <summary>
    /// Returns x advanced by the width reserved for maxNIcons slots of 39 pixels (a 36-pixel icon
    /// plus a 3-pixel gap, minus the trailing gap) plus 4, regardless of how many icons were
    /// actually placed. For example, maxNIcons 6 gives 6*39-3 = 231, so a start of 8 returns 243.
    /// </summary>
    private Int32 AddIcons(List<IconDef> icons, Int32 x, Int32 y, Int32 parentH, Int32 maxNIcons, TextLocation textLocation)
    {
      Boolean isText = textLocation != TextLocation.None;
      Boolean isTextBelow = textLocation == TextLocation.Below;

      Int32 x0 = x;
      Int32 prevRight = x;
      Int32 maxW = this.Width;
      // The icon's vertical inset is 4 pixels when labels are shown and 5 when they are not.
      Int32 cpos = isText ? 4 : 5;
      Int32 nIcons = 0;
      Int32 yT = y + cpos;  // yPos of the Icon
      // Labels below an icon start 36 pixels (the icon height) plus 2 under the icon's top edge.
      Int32 yL = isTextBelow
        ? yT + 36 + 2  // yPos of the Label
        : yT;
      Int32 lineH = isTextBelow
        ? LabelStyle.Font.LineHeight
        : 36;

      foreach(IconDef icon in icons)
      {
        // yOfs is added to the icon's x position: 10 pixels when labels are shown, otherwise 0.
        Int32 yOfs = (isText ? 10 : 0);
        String text = icon.Basename;
        Int32 lw = isText ? LabelStyle.Font.MeasureText(text).Width : 0;
        Int32 right = x0 + 36;
        Int32 xText = 0;
        // Worked example: a 50-wide label gives right = x0+56, xText 3 and yOfs 10. A 90-wide
        // label gives right = x0+90, xText 0 and overhang 54, so yOfs is 27, which centres the
        // 36-pixel icon under the label (27+36+27 = 90).
        if(isTextBelow)
        {
          lw = LabelStyle.Font.MeasureText(text).Width;
          right = Math.Max(right + 2 * yOfs, x0 + lw);
          xText = Math.Max(0, right - x0 - lw) / 2;
          {
            Int32 overhang = Math.Max(0, lw - 36);
            yOfs = Math.Max(yOfs, overhang / 2);
          }
        }

        // Only this computed right edge is tested against the panel width, and the loop stops
        // there, so later icons are skipped even if they are narrower.
        if(right >= maxW)
        {
          break;
        }
        this.AddControl(new iPictureBox(new Rectangle(x0 + yOfs, y + cpos, 36, 36), null, icon.Image, null));
        prevRight = right + 3;

        if(isText)
        {
          Int32 xL = isTextBelow
            ? x0 + xText
            : prevRight;
          iLabel lbl = this.AddControl(new iLabel(text,
            new Rectangle(xL, yL, lw + 5, lineH),
            0,
            LabelStyle));
          // When a label is shown, the next icon starts 5 pixels past the label's right edge, or 3
          // past the icon if that is further.
          prevRight = Math.Max(prevRight, lbl.Right + 5);
        }
        x0 = prevRight;
        nIcons++;
      }
      Int32 maxW2 = maxNIcons * 39 - 3;
      x += maxW2 + 4;
      return x;
    }

    #endregion

  }
}
