using System;
#if __IOS__
using UIKit;
#endif
using System.Drawing;
using SkiaSharp;

namespace lorriRo.MapControls
{
    public abstract class BaseGauge : InstrumentControl
    {
        public InstrumentType Type { get; private set; }
        public override String InstrumentName
        {
            get { return this.Type.ToString(); }
        }

        public override String LabelText
        {
            get { return ""; }
        }
        public override void GetInstrumentText(ref String text, ref String subText)
        {
        }

        /// <summary>
        ///  Probably not a big enough deal to check this frequently !!
        /// </summary>
        public override bool IsRelevant
        {
            get { return true; }
        }

        protected AlphaBitmap _backImage;
        protected string _backImageName;
        protected bool _bgImageHasTransparency = true;

        static SKPoint[] s_Locations;

        protected int _radiusSquared;
        protected SKPoint _centerpoint;


        public BaseGauge(String backImageName, InstrumentType type)
        {
            _backImageName = backImageName;
            this.Type = type;

            _forcedRefreshMills = 0;
            IsRenderedDirectToScreen = true;
            SupportsOpacity = false;
        }


        public override void InitializeControl()
        {
            if (_backImageName != null)
            {
                _backImage = LoadImage(_backImageName);
                if (_backImage != null)
                {
                    Size = new System.Drawing.Size(_backImage.Width, _backImage.Height);
                }
            }
            OnInitialize();

            int radius = Math.Max(Size.Height, Size.Width) / 2;
            _radiusSquared = radius * radius;

            // since we're not going to move during an update, only recalc once!
            _FindCenterPoint();
        }

        void _FindCenterPoint()
        {
            _centerpoint = new SKPoint()
            {
                X = (float)(Location.X + (Size.Width >> 1)),
                Y = (float)(Location.Y + (Size.Height >> 1))
            };
        }

        protected override void OnLocationChanged()
        {
            _FindCenterPoint();
            base.OnLocationChanged();
        }

        protected abstract void OnInitialize();

        public override void OnClick(String reason, MapControl mapControl, int x, int y)
        {
        }

        public override bool IsClickArea(int x, int y)
        {
            int xOfs = x - (int)_centerpoint.X;
            int yOfs = y - (int)_centerpoint.Y;            
            return ((xOfs * xOfs) + (yOfs * yOfs)) < _radiusSquared;
        }

        public override void OnMouseDown(MapControl mapControl, int X, int Y)
        {
            base.OnMouseDown(mapControl, X, Y);
        }

        public override bool Render()
        {
            OnBeforeRender();

            if (_backImage != null)
            {
                if (_bgImageHasTransparency)
                {
                    _backImage.TransparentColor = InstrDefaultTransparentColor;
                }
                ScreenPixels.DrawBitmap(_backImage.Bitmap, Location.X, Location.Y, _imgPaint);
            }
            OnRender();

            base._DrawSelectedOutline((SKCanvas)ScreenPixels);
            return true;
        }

        protected virtual void OnBeforeRender()
        {
        }

        protected virtual void OnRender()
        {
        }

        static SKPaint _imgPaint = new SKPaint() { FilterQuality = SKFilterQuality.Low };

        protected static AlphaBitmap LoadImage(string imageName)
        {
            string filePath = Constants.ImagesDir + "Instruments/" + imageName + ".png";
            return new AlphaBitmap(filePath);
        }

        protected class RotatableImage
        {
            public Bitmap Source;
            public RotatableImage(Bitmap source)
            {
                this.Source = source;
            }
        }

        protected static System.Drawing.Color InstrDefaultTransparentColor = System.Drawing.Color.FromArgb(255, 255, 255, 0);
        protected void RotateImage(AlphaBitmap srcImg, double angleR, iSKCanvas screenData, float srcCenterX, float srcCenterY,
            float destX, float destY, bool clipIt = false)
        {
            destX += 10f;
            destY += 10f;
            RotateImage(srcImg, angleR, screenData, srcCenterX, srcCenterY, destX, destY,
                Location.X + 20, Location.Y + 20, 180, 180, clipIt);
        }

        protected void RotateImage(AlphaBitmap srcImg, double angleR, iSKCanvas screenData, float srcCenterX, float srcCenterY,
            float destX, float destY,
            float destStartX, float destStartY, float destWidth, float destHeight,
            bool clipIt = false)
        {
            srcImg.TransparentColor = InstrDefaultTransparentColor;
            float xtra = Location.X + destWidth - ScreenPixels.Width(); // it goes too far off the right edge
            if (xtra > 0)
            {
                destWidth -= xtra;
            }

            float ytra = Location.Y + destHeight - ScreenPixels.Height(); // it goes too far off the bottom edge
            if (ytra > 0)
            {
                destHeight -= ytra;
            }

            double sinA = Math.Sin(angleR);
            double cosA = Math.Cos(angleR);
            float pointX = (float)(cosA * srcCenterX - sinA * srcCenterY);
            float pointY = (float)(cosA * srcCenterY + sinA * srcCenterX);
            try
            {
                if (clipIt)
                {
                    screenData.Save();
                    screenData.ClipRect(iRect.Create(destStartX, destStartY, destWidth, destHeight));
                }
                screenData.Translate(destStartX + destX - pointX, destStartY - pointY + destY);
                if (angleR != 0)
                {
                    screenData.RotateRadians((float)angleR);
                }
                screenData.DrawBitmap(srcImg.Bitmap, 0, 0, _imgPaint);
            }
            catch (Exception ee)
            {
                Log.ErrorLimited("BaseGauge.RotateImg() - failed: {0}, {1}, {2}", screenData, srcImg, ee);
            }
            finally
            {
                if (clipIt)
                {
                    screenData.Restore();
                }
                else
                {
                    screenData.ResetMatrix();
                }
            }
        }
    }
}
