/*
 * A container control that paints its frame with either a state-chosen gradient or a flat brush,
 * lets the base class draw its child controls on top, and finally outlines the frame with
 * BorderPen when one is set.
 */
namespace lorriRo.Controls
{
    using System.Drawing;

    class iPanel:iContainerControl
    {
        public iPen BorderPen;

        public iPanel(Rectangle rect, iBrush backgroundBrush = null)
        {
            Init(null, null, rect, backgroundBrush, null);
        }

        public iPanel(int x, int y, int width, int height, iBrush backgroundBrush = null)
            : this(new Rectangle(x, y, width, height), backgroundBrush)
        {
        }

        /// <summary> Useful for debugging </summary>
        public override string ToString()
        {
            // DrawnControls may be null before any child is added, so the count falls back to 0.
            return "iPanel[" + Name + ", Children = " + (((DrawnControls != null)) ? DrawnControls.Count : 0) + "]";
        }

    protected override void OnDraw(Graphics g, Bitmap targetBitmap, int x, int y)
    {
        LocationOffset = new Point(x, y);
        // Frame is relative to the parent; adding the offset gives the rectangle in targetBitmap
        // coordinates.
        Rectangle frame = new Rectangle(Frame.X + x, Frame.Y + y, Frame.Width, Frame.Height);

        if (BGUsesGradient && (BGGradient != null))
        {
            iGradientColor gradColor = BGGradient;
            // Disabled is checked before pressed, and pressed before highlighted, so a disabled
            // panel never shows the pressed gradient.
            if (! Enabled)
                gradColor = BGDisabledGradient;
            else if (IsMouseDownAndQualified())
                gradColor = BGPressedGradient;
            else if (Highlighted)
                gradColor = BGHighlightGradient;
            ImageUtility.GradientFill(targetBitmap, frame, gradColor);
        }
        else if (BackgroundBrush != null)
        {
            g.FillRectangle(BackgroundBrush, frame);
        }

        // Children are drawn before the border so the outline stays visible over them.
        base.OnDraw(g, targetBitmap, x, y);

        if (BorderPen != null)
            g.DrawRectangle(BorderPen, frame);
    }
    }
}
