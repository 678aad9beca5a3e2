/*
 * Defines fill sources that paint a rectangle with a solid brush, a vertical gradient written into
 * the target bitmap, or an image. Callers pick the kind through the overloaded Create factories;
 * each subclass sets its RichType and overrides only the accessor for its own data, so the base
 * accessors return transparent defaults or null for the kinds that lack that data.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace lorriRo
{
    public abstract class iRichBrush
    {
        /// <summary>
        /// Subclasses use one target or the other: the gradient writes into targetBitmap directly,
        /// while the solid and image brushes draw through g.
        /// </summary>
        public abstract void Draw(Graphics g, Bitmap targetBitmap, System.Drawing.Rectangle bounds);

        public enum RichType
        {
            SolidColor = 0,
            VerticalGradient = 1,
            Image,
        };

        public static iRichBrush Create(iColor color)
        {
            return new iSolidColorBrush(color);
        }

        public static iRichBrush Create(lorriRo.iBrush brush)
        {
            return new iSolidColorBrush(brush);
        }

        public static iRichBrush Create(iGradientColor gradColor)
        {

            return new iVerticalGradientBrush(gradColor);
        }

        /// <summary>
        /// A null image is logged as a coding error but not rejected, so the brush is still created
        /// with a null Image.
        /// </summary>
        public static iRichBrush Create(Bitmap image)
        {
            if (image == null)
            {
                lorriRo.Log.CodingError("RichBrush - missing Image");
            }

            return new iImageBrush(image);
        }

        protected iRichBrush(RichType rType)
        {
            RType = rType;
        }

        public RichType RType { get; private set; }

        /// <summary>
        /// These defaults stand in for kinds that do not carry this data; check RType before
        /// relying on a value.
        /// </summary>
        public virtual iColor Color
        {
            get { return lorriRo.iColors.DefaultTransparent; }
        }
        public virtual lorriRo.iBrush Brush
        {
            get { return lorriRo.iBrush.DefaultTransparent; }
        }

        public virtual iGradientColor GradientColor
        {
            get { return null; }
        }

        public virtual Bitmap Image
        {
            get { return null; }
        }
    }

    public class iSolidColorBrush : iRichBrush
    {
        private iColor _Color;
        private iBrush _Brush;

        public iSolidColorBrush(iColor color) : base(RichType.SolidColor)
        {
            this._Color = color;
            this._Brush = lorriRo.iBrush.Create(color);
        }

        /// <summary>
        /// A null brush falls back to both transparent defaults; a brush whose FindColor returns
        /// null is kept but reports the transparent color.
        /// </summary>
        public iSolidColorBrush(lorriRo.iBrush brush) : base(RichType.SolidColor)
        {
            if (brush == null)
            {
                this._Color = lorriRo.iColors.DefaultTransparent;
                this._Brush = lorriRo.iBrush.DefaultTransparent;
            }
            else
            {
                this._Color = brush.FindColor() ?? lorriRo.iColors.DefaultTransparent;
                this._Brush = brush;
            }
        }

        public override iColor Color
        {
            get { return _Color; }
        }
        public override lorriRo.iBrush Brush
        {
            get { return _Brush; }
        }
        /// <summary>
        /// Ignores targetBitmap and fills the bounds through g.
        /// </summary>
        public override void Draw(Graphics g, Bitmap targetBitmap, Rectangle bounds)
        {
            g.FillRectangle(Brush, bounds);
        }
    }

    public class iVerticalGradientBrush : iRichBrush
    {
        private iGradientColor _GradientColor;

        public iVerticalGradientBrush(iGradientColor color) : base(RichType.VerticalGradient)
        {
            this._GradientColor = color;
        }

        public override iGradientColor GradientColor
        {
            get { return _GradientColor; }
        }
        /// <summary>
        /// Ignores g and fills the bounds of targetBitmap through ImageUtility.
        /// </summary>
        public override void Draw(Graphics g, Bitmap targetBitmap, Rectangle bounds)
        {
            ImageUtility.GradientFill(targetBitmap, bounds, GradientColor);
        }
    }

    public class iImageBrush : iRichBrush
    {
        private Bitmap _Image;

        public iImageBrush(Bitmap image) : base(RichType.Image)
        {
            this._Image = image;
        }

        public override Bitmap Image
        {
            get { return _Image; }
        }
        /// <summary>
        /// Ignores targetBitmap and draws the image into bounds through g.
        /// </summary>
        public override void Draw(Graphics g, Bitmap targetBitmap, Rectangle bounds)
        {
            g.DrawImage(Image, bounds, true);
        }
    }
}
