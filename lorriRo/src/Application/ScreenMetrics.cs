/*
 * Holds the screen's pixel density, pixels per inch and pixel area, and derives the rest from
 * them: sizes in pixels, dips and inches, their inverses, aspect ratio, diagonal and two scaling
 * factors. Initialize sets density and pixels per inch before it calls SetScreenAreaPixels, which
 * does the derivation and then raises ScreenAreaUpdated. Until then, the property initializers
 * supply a 1000-by-1000-pixel screen at 100 pixels per inch. The ToPixels methods convert dips
 * back to pixels with the same density.
 */
using static lorriRo.Utilities;
using System;

using SkiaSharp;

namespace lorriRo.Application
{
    public class ScreenMetrics
    {
        public static ScreenMetrics CreateDefault()
        {
            var relv = new ScreenMetrics();
            relv.Initialize(1, 160, 0, 0, Constants.Width, Constants.Height);
            return relv;
        }

        public float PixelDensity { get; private set; } = 1;

		public float InvPixelDensity { get; private set; } = 1;

		public float PixelsPerInch { get; private set; } = 100;

		public SKRectI iScreenAreaPixels { get; private set; } = new SKRectI(0, 0, 1000, 1000);

		public SKSizeI iScreenSizePixels { get; private set; } = new SKSizeI(1000, 1000);

		public SKSize InvScreenSizePixels { get; private set; } = new SKSize(0.001f, 0.001f);

		public float ScreenDiagonalPixels { get; private set; } = 1414f;

		public SKSizeI ScreenSizeDips { get; private set; } = new SKSizeI(1000, 1000);
		
		public SKPoint ScreenSizeInches { get; private set; } = new SKPoint(10, 10);

		public SKPoint InvScreenSizeInches { get; private set; } = new SKPoint(0.1f, 0.1f);

		public float ScreenDiagonalInches { get; private set; } = 14.2f;

		///
		/// Computed from Size Diagonal
		/// For iPhone 5 = 568 px height: Camera Y Factor = 0.97  i.e. it means when rotated the pitch value changes at about that rate.
		///

		public float CamYFactor { get; private set; } = 1;
		
		public float InvScreenDiagonalInches { get; private set; } = 0.07042254f;

		public float AspectRatio { get; private set; } = 1;

		public float InvAspectRatio { get; private set; } = 1;

		
		public float ReadabilityScalar { get; private set; } = 1;

		public float ReadabilityDensityFactor { get; private set; } = 1;
        
        public event Action<ScreenMetrics> ScreenAreaUpdated;

        /// <summary>
        /// Density and pixels per inch must be set before SetScreenAreaPixels runs, because it
        /// divides by both.
        /// </summary>
        public void Initialize(float pixelDensityFactor, float pixelsPerInch, int left, int top, int right, int bottom)
        {
            PixelDensity = pixelDensityFactor;
            InvPixelDensity = 1f / pixelDensityFactor;
            PixelsPerInch = pixelsPerInch;
            SetScreenAreaPixels(left, top, right, bottom);
        }

        /// <summary>
        /// For example, 1600 by 1000 pixels at density 1 and 160 ppi gives 10 by 6.25 inches, a
        /// diagonal of about 11.79 inches and an aspect ratio of 1.6.
        /// </summary>
        public virtual void SetScreenAreaPixels(int left, int top, int right, int bottom)
        {
			var w_pixs = right - left;
			var h_pixs = bottom - top;

			iScreenSizePixels = new SKSizeI(w_pixs, h_pixs);
			// A zero width or height gives infinite inverses here, since this is float division.
			InvScreenSizePixels = new SKSize(1f / w_pixs, 1f / h_pixs);
			ScreenDiagonalPixels = (float)Math.Sqrt(w_pixs * w_pixs + h_pixs * h_pixs);

			// For example, 1170 pixels at density 3 gives 390 dips.
			ScreenSizeDips = new SKSizeI((int)Math.Round(w_pixs * InvPixelDensity), (int)Math.Round(h_pixs * InvPixelDensity));

			iScreenAreaPixels = new SKRectI(left, top, right, bottom);

			ScreenSizeInches = new SKPoint(w_pixs / PixelsPerInch, h_pixs / PixelsPerInch);
			InvScreenSizeInches = new SKPoint(1f / ScreenSizeInches.X, 1f / ScreenSizeInches.Y);
			// The small added constant keeps a zero height from dividing by zero.
			AspectRatio = ScreenSizeInches.X / (ScreenSizeInches.Y + 0.0001f);
			InvAspectRatio = ScreenSizeInches.Y / (ScreenSizeInches.X + 0.0001f);
			ScreenDiagonalInches = ScreenSizeInches.Length;	
			InvScreenDiagonalInches = 1f / ScreenDiagonalInches;	
			
			// In the 1600-by-1000 example this is 7 / 11.79 × √1.6 ≈ 0.75.
			CamYFactor = 7 * InvScreenDiagonalInches * (float)Math.Sqrt(AspectRatio);

            // Square root of the diagonal over 10 inches: an 11.79-inch diagonal gives about
            // 1.086.
            ReadabilityScalar = (float)Math.Pow(ScreenDiagonalInches / 10f, 0.5);
            ReadabilityDensityFactor = PixelDensity * ReadabilityScalar;

            // Handler exceptions are logged and not rethrown, but a throwing handler stops any
            // handlers subscribed after it.
            if (ScreenAreaUpdated != null)
            {
                try
                {
                    ScreenAreaUpdated.Invoke(this);
                }
                catch (Exception ex)
                {
                    Log.Error($"Exception with {nameof(ScreenAreaUpdated)} handler: {ex}");
                }
            }
        }

        /// <summary>
        /// Math.Round rounds midpoints to even, so 1.25 dips at density 2 gives 2.5, which rounds
        /// to 2.
        /// </summary>
        public SKSizeI ToPixelSize(double dipsWidth, double dipsHeight)
        {
            return new SKSizeI((int)Math.Round(dipsWidth * PixelDensity), (int)Math.Round(dipsHeight * PixelDensity));
        }

        public SKSizeI ToPixelSize(float dipsWidth, float dipsHeight)
        {
            return new SKSizeI((int)Math.Round(dipsWidth * PixelDensity), (int)Math.Round(dipsHeight * PixelDensity));
        }

        public int ToPixels(double dips)
        {
            return (int)Math.Round(dips * PixelDensity);
        }

        public int ToPixels(float dips)
        {
            return (int)Math.Round(dips * PixelDensity);
        }
    }
}
