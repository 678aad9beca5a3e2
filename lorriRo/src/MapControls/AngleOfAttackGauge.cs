/*
 * Draws an angle-of-attack indicator as a column of nine colored bars, red at the top, yellow in
 * the middle and green below, with a needle whose height follows the square root of the value.
 * Initialization builds the shared brush arrays once, takes the gauge size from the bar-size table
 * and loads a needle image and mask whose file names carry the current width. Each render repaints
 * the background, lights the bars below the needle, draws the needle and overlays a red X when no
 * angle of attack is available.
 */
using System;
using System.Drawing;
using SkiaSharp;

namespace lorriRo.MapControls
{
    public class AngleOfAttackGauge : InstrumentControl
    {
        public override string InstrumentName => "Angle of Attack";

        /// <summary>
        /// Thirteen selectable sizes indexed by Info.Size, so MaxSize is 12. The widths fall into
        /// three groups, and each width is part of a needle image file name.
        /// </summary>
        private static Size[] s_BarSizes = { new Size(ThinWidth, 120), new Size(ThinWidth, 147), new Size(ThinWidth, 174), new Size(ThinWidth, 210), new Size(ThinWidth, 246),
                                            new Size(MedWidth, 200), new Size(MedWidth, 250), new Size(MedWidth, 300), new Size(MedWidth, 320),
                                            new Size(FatWidth, 200), new Size(FatWidth, 250), new Size(FatWidth, 300), new Size(FatWidth, 320)};
        private const int ThinWidth = 54;
        private const int MedWidth = 80;
        private const int FatWidth = 130;

        public override string LabelText => "AOA";

        public Size BarSize = new Size(50, 100);

        private static SKPaint _bgFillPaint = new SKPaint {Style = SKPaintStyle.Fill, Color = SKColors.Black};
        private static SKPaint _outlinePaint = new SKPaint {FilterQuality = SKFilterQuality.Low, Color = SKColors.LightGray, Style = SKPaintStyle.Stroke, StrokeWidth = 1};

		private static AlphaBitmap s_NeedleImage;
		private static int s_NeedleImageHalfHeight;
        private int _lastWidth;

        private SKPaint _xOutLine = new SKPaint {Style = SKPaintStyle.Stroke, StrokeWidth = 5, Color = SKColors.Black};
        private SKPaint _xInnerLine = new SKPaint {Style = SKPaintStyle.Stroke, StrokeWidth = 3, Color = SKColors.Red};

		const double PowFactor = 2;
		int _simVal;

		public System.Drawing.Size[] BarSizes => s_BarSizes;
		public override int MaxSize => s_BarSizes.Length - 1;

		string _GetImagePath()
		{
			return __GetImagePath("");
		}
		string _GetMaskPath()
		{
			return __GetImagePath("_Mask");
		}
		/// <summary>
		/// Builds names such as AoaNeedle54.png and AoaNeedle54_Mask.png from the current width.
		/// </summary>
		string __GetImagePath(string finalSuffix)
		{
			return Constants.ImagesDir + "Instruments/AoaNeedle" + Size.Width + finalSuffix + ".png";
		}

		#region Public Methods
		public override void InitializeControl()
		{
			if (s_Colors == null)
			{
				var redA = iBrush.Create(new iColor(iColors.Red_Dark, iColors.Red_Darker));
				var yellowA = iBrush.Create(new iColor(iColors.Yellow_Dark, iColors.Yellow_Darker));
				var greenA = iBrush.Create(new iColor(iColors.Green_Dim, iColors.Green_Dark));
				s_Colors = new iBrush[] { redA, redA, yellowA, yellowA, yellowA, greenA, greenA, greenA, greenA };
				var redB = iBrush.Create(new iColor(iColors.Red, iColors.Red));
				var yellowB = iBrush.Create(new iColor(iColors.Yellow, iColors.Yellow_Dim));
				var greenB = iBrush.Create(new iColor(iColors.Green_Brightest, iColors.Green_Brighter1));
				s_ColorsBright = new iBrush[] { redB, redB, yellowB, yellowB, yellowB, greenB, greenB, greenB, greenB };

			}

            IsRenderedDirectToScreen = true;
            SupportsOpacity = false;

			BarSize = BarSizes[Info.Size];
			_size = new Size(BarSize.Width, BarSize.Height);
            ForcedRefreshMills = 125;
            SetupImages();
        }

        private void SetupImages()
        {
            // The needle image is static and shared, so it is reloaded, and the old one disposed,
            // whenever this gauge's width differs from the width it last loaded for.
            if(s_NeedleImage == null || _lastWidth != Size.Width)
            {
                _lastWidth = Size.Width;
                if(s_NeedleImage != null)
                    s_NeedleImage.Dispose();

                s_NeedleImage = new AlphaBitmap(_GetImagePath(), _GetMaskPath());
                s_NeedleImageHalfHeight = s_NeedleImage.Height / 2;

                s_NeedleImage?.Bitmap?.EnsureSKImage();
            }
        }

		public override bool Render()
		{
			if (CurrentState.Aircraft.AngleOfAttack.HasValue)
				return _Render(CurrentState.Aircraft.AngleOfAttack.Value, true);
			// With no angle of attack the needle sits at zero, and the invalid flag adds the red
			// X.
			return _Render(0, false);
		}
		protected bool _Render(int val, bool isValid)
		{
			string needleText = isValid ? val.ToString() : "";

			bool isChanged = false;
			var cr = (SKCanvas) ScreenPixels;

			int y = Location.Y;
			int x = Location.X;

			if (Size.Width != _lastWidth)
				SetupImages();

            cr.DrawRect(iRect.Create(x, y, Size.Width, Size.Height), _bgFillPaint);

			// Nine equal rows fit into the height minus 18 pixels. For example, height 120 gives
			// rows of 11 px, 8 px bars and 99 px of needle travel.
			int rh = (Size.Height - 18) / 9;
			int barHeight = rh - 3;

			int padding = 3;

			int rw = Size.Width - (2 * padding);
			int rx = x + padding;
			int ry = y + 3;

			iBrush[] _colors;
			SKRect rect;

			// The square root spreads out small values: 25 maps to 0.5, so with 99 px of travel
			// the needle center lands 50 px below the top, and 100 puts it at the top.
			float compressedPixelValue = (float) (Math.Pow(val * 0.01f, 0.5));  // have to apply power factor before converting to screen values
			
			int h = 9 * rh;
			int needleTop = y - s_NeedleImageHalfHeight + h - (int) (compressedPixelValue * h);

			// limit to boundaries so we don't go outside box
			int boundary = y - 2;
			// Values that would push the needle higher are held with the needle image's top 2 px
			// above the gauge.
			if(needleTop < boundary)
				needleTop = boundary;

			int centerNeedlePixel = needleTop + s_NeedleImageHalfHeight;

			for (int i = 0; i < 9; ++i)
			{
				// A bar lights, using the bright brushes at full size, when its lower part lies
				// below the needle center; otherwise it is dimmed and inset by 1 px. At height 120
				// with a value of 25, bars 4 to 8 light.
				if (ry + barHeight - 2 > centerNeedlePixel)
				{
					_colors = s_ColorsBright;
					rect = iRect.Create(rx, ry, rw, barHeight);
				}
				else
				{
					_colors = s_Colors;
					rect = iRect.Create(rx + 1, ry + 1, rw - 2, barHeight - 2);
				}

				cr.DrawRect(rect, _colors[i].CurrentBrush.Paint);
				ry += rh;
			}

			cr.DrawImage(s_NeedleImage.Bitmap._skImage, x + 2, needleTop, ImageUtility.s_blitPaint);

			if (!isValid)
			{
				// Draw the X
				var begin = new SKPoint(Location.X + 4, Location.Y + 4);
				var end = new SKPoint(Location.X + Size.Width - 4, Location.Y + Size.Height - 4);
				var begin2 = new SKPoint(Location.X + Size.Width - 4, Location.Y + 4);
				var end2 = new SKPoint(Location.X + 4, Location.Y + Size.Height - 4);
				// The wide black strokes go first so the thinner red ones drawn over them appear
				// outlined.
				cr.DrawLine(begin, end, _xOutLine);
				cr.DrawLine(begin2, end2, _xOutLine);
				cr.DrawLine(begin, end, _xInnerLine);
				cr.DrawLine(begin2, end2, _xInnerLine);
			}
            // The label is drawn on the map's merged canvas rather than on ScreenPixels.
            iFont.Drawing.DrawText("AOA", iFonts.Tahoma11Bold, (SKCanvas)AviationMap.Instance.ImageManager.MergedCanvas,
                iColors.Gray_Lighter3, new Rectangle(x, y + BarSize.Height - 17, Size.Width - 4, 20), true, 1);
            
            if (IsSelected)
                _DrawSelectedOutline((SKCanvas) ScreenPixels);
            else
			{
				var pt = LocationSK;
				ScreenPixels.DrawRect(iRect.Create(pt.X, pt.Y, Size.Width, Size.Height), _outlinePaint);
			}

			return isChanged;
		}
		private static iBrush[] s_Colors;
        private static iBrush[] s_ColorsBright;

		public override void GetInstrumentText(ref string text, ref string subText)
		{
            GetSpeedText(CurrentState.Gps.Speed, ref text, ref subText);
		}

        public override bool IsRelevant => true;

        #endregion
    }
}
