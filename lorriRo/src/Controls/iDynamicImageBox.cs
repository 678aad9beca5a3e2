namespace lorriRo.Controls
{
  using System;
  using System.Drawing;
  using Microsoft.Maui.Graphics;
  using static lorriRo.AviationMap;


  
    ///===========================================================================
    /// <summary>iDynamicImageBox is a control that calls a Draw method to draw the text
    /// in a dynamic fashion.
    /// </summary>
    ///===========================================================================
    internal class iDynamicImageBox : iControl
  {
    #region iDynamicImageBox
    public Action<iControl, Graphics, Bitmap, System.Drawing.Point> DrawMethod;
    public iDynamicImageBox(System.Drawing.Rectangle rect, iBrush backgroundBrush,
      Action<iControl, Graphics, Bitmap, System.Drawing.Point> drawMethod)
    {
      this.DrawMethod = drawMethod;
      // The background comes from the plain brush; text, font and colour get the defaults.
      this.Init((string)null, null, rect, backgroundBrush, null);
    }

    /// <summary>A box with no background of its own; drawCallback draws all of it.</summary>
    public iDynamicImageBox(System.Drawing.Rectangle rect,
      Action<iControl, Graphics, Bitmap, System.Drawing.Point> drawCallback)
      : this(rect, null, drawCallback)
    {
    }

    protected override void OnDraw(Graphics g, Bitmap bitmap, Int32 x, Int32 y)
    {
      base.OnDraw(g, bitmap, x, y);
      System.Drawing.Point pt = new System.Drawing.Point(this.Left + x, this.Top + y);

      // Need to do drawing of background outside of DrawMethod so that Cloud Layer won't have the fill
      if(this.BackgroundBrush != null)
      {
        System.Drawing.Rectangle destRect =
          new System.Drawing.Rectangle(pt.X, pt.Y, this._frame.Width, this._frame.Height);
        g.FillRectangle(this.BackgroundBrush, destRect);
      }
      if(DrawMethod != null)
      {
        DrawMethod(this, g, bitmap, pt);
      }
    }
    #endregion iDynamicImageBox

    public void Invalidate()
    {
    }
  }
}
