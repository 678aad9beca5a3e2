/*
 * A button whose face is painted by a caller-supplied callback. The iButton base drawing runs only
 * while the button is enabled, or when ShowOutlineWhenDisabled is set. The callback then runs on
 * every draw and receives the control's top-left corner in drawing coordinates.
 */
namespace lorriRo.Controls
{
  using System;
  using System.Drawing;
  using Microsoft.Maui.Graphics;
  using static lorriRo.AviationMap;


  
    ///===========================================================================
    /// <summary>iDynamicImageButton is a control that calls a Draw method to draw the text
    /// in a dynamic fashion.
    /// </summary>
    ///===========================================================================
    internal class iDynamicImageButton : iButton
    {
        #region iDynamicImageButton

        public Action<iControl, Graphics, Bitmap, System.Drawing.Point> DrawMethod;
        public Boolean ShowOutlineWhenDisabled = false;

        public iDynamicImageButton(System.Drawing.Rectangle rect, iBrush backgroundBrush,
          Action<iControl, Graphics, Bitmap, System.Drawing.Point> drawMethod)
          : base(null, rect)
        {
            this.DrawMethod = drawMethod;
            // Init runs after the iButton constructor, so the values it assigns are the ones in
            // effect: text, frame, font (iFonts.UI.Control when null), background brush and text
            // color.
            this.Init((string)null, null, rect, backgroundBrush, null);
        }

        protected override void OnDraw(Graphics g, Bitmap bitmap, Int32 x, Int32 y)
        {
            if(this.Enabled || this.ShowOutlineWhenDisabled)
            {
                base.OnDraw(g, bitmap, x, y);
            }
            // Offsetting Left and Top by x and y gives the callback the same translation that the
            // base draw receives.
            System.Drawing.Point pt = new System.Drawing.Point(this.Left + x, this.Top + y);
            DrawMethod(this, g, bitmap, pt);
        }
        #endregion iDynamicImageButton

        public void Invalidate()
        {
        }
    }
}
