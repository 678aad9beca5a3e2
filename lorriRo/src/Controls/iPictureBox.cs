namespace lorriRo.Controls
{
	using System.Drawing;

	/// <summary>
	/// Draws either an AlphaBitmap or a plain bitmap at its natural size, not scaled to the frame.
	/// </summary>
	class iPictureBox : iControl
	{
		public iPen BorderPen;
		public Angle ImageRotation = Angle.Zero;

		public Bitmap Image;
		public AlphaBitmap AlphaBitmap;

		public Point RotationOrigin;


    // if you do not want to use AlphaBitmaps, the Image parm is a bitmap that may have transparency
    public iPictureBox(Rectangle rect, iBrush bkgnd = null, Bitmap image = null, AlphaBitmap alphaImage = null)
    {
        Init(null, null, rect, bkgnd, null);
		this.Image = image;
		this.AlphaBitmap = alphaImage;
    }

    protected override void OnDraw(Graphics g, Bitmap bitmap, int x, int y)
    {
        LocationOffset = new Point(x, y);
        var frame = new Rectangle(Frame.X + x, Frame.Y + y, Frame.Width, Frame.Height);
        if (BackgroundBrush != null)
        {
            g.FillRectangle(BackgroundBrush, frame);
        }
		// When both images are set, only the AlphaBitmap is drawn.
		if(this.AlphaBitmap != null)
		{
			ImageUtility.DrawImage(this.AlphaBitmap, bitmap, g, new Rectangle(this.Left + x, this.Top + y, this.AlphaBitmap.Width, this.AlphaBitmap.Height));
		}
		else
		if (this.Image != null)
		{
			g.DrawImage(this.Image, this.Left + x, this.Top + y, this.Image.Width, this.Image.Height, true);

		}

        base.OnDraw(g, bitmap, x, y);   // this draws already added control children on top
        if (BorderPen != null)
            g.DrawRectangle(BorderPen, frame);
    }

    public void Invalidate()
	{
	}

	}
}
