/*
 * Pairs a day and a night solid fill and chooses between them from CurrentState.IsNightMode each
 * time a colour, paint or brush is read, so one iBrush follows mode switches without being
 * rebuilt. Create caches iBrushes by System.Drawing colour or by iColor instance. Each
 * _SolidBrushStub is cached per colour, so brushes of the same colour share one SKPaint and one
 * SolidBrush. Implicit conversions let an iBrush or a stub be passed wherever an SKPaint or
 * SolidBrush is expected.
 */
using System.Collections.Generic;
using System.Linq;
using Platform = lorriRo.Platform;

namespace lorriRo
{
    using SkiaSharp;

    public class iBrush
    {
        /// <summary>
        /// Holds one stub per distinct Color, so changing a stub's Paint changes it for every brush
        /// that shares that colour.
        /// </summary>
        private static Dictionary<System.Drawing.Color, _SolidBrushStub> s_SolidBrushes = new Dictionary<System.Drawing.Color, _SolidBrushStub>();

        public readonly _SolidBrushStub DayBrush;
        public readonly _SolidBrushStub NightBrush;

        /// <summary>
        /// Only used to create default brush.
        /// </summary>
        public static iBrush DefaultTransparent = new iBrush(iColors.DefaultTransparent);

        /// <summary>
        /// The paint is resolved at conversion time, so one taken before a mode switch keeps the
        /// old colour.
        /// </summary>
        public static implicit operator SKPaint(iBrush brush)
        {
            return brush.CurrentBrush.Paint;
        }

        public static implicit operator System.Drawing.SolidBrush(iBrush b)
        {
            return b.CurrentBrush.SDBrush;
        }

        public System.Drawing.Color CurrentColor
        {
            get
            {
                var returnValue = CurrentState.IsNightMode ?
                    NightBrush.Color :
                    DayBrush.Color;
                return returnValue;
            }
        }

        /// <summary>
        /// The paint to fill with: the current (day or night) one when followNightMode is set,
        /// else always the day one.
        /// </summary>
        public _SolidBrushStub ToGraphicsBrush(bool followNightMode = true)
        {
            return followNightMode ? CurrentBrush : DayBrush;
        }

        public _SolidBrushStub CurrentBrush
        {
            get
            {
                return CurrentState.IsNightMode ?
                    NightBrush :
                    DayBrush;
            }
        }

        /// <summary>
        /// Unlike iColor.SKCurrentColor, this keeps the alpha channel.
        /// </summary>
        public SKColor GetCurrentSKColor()
        {
            var color = CurrentColor;
            return new SKColor(color.R, color.G, color.B, color.A);
        }

        private static Dictionary<System.Drawing.Color, iBrush> s_BrushesOne = new Dictionary<System.Drawing.Color, iBrush>();
        private static Dictionary<iColor, iBrush> s_BrushesTwo = new Dictionary<iColor, iBrush>();

        /// <summary>
        /// Not cached: each call makes a new iBrush, over a cached iColor and cached stubs. It is
        /// also not added to s_BrushesTwo, so FindColor on it returns null.
        /// </summary>
        public static iBrush Create(System.Drawing.Color dayColor, System.Drawing.Color nightColor)
        {
            return new iBrush(iColor.GetOrCreate(dayColor, nightColor));
        }

        public static iBrush Create(System.Drawing.Color color)
        {
            if (!s_BrushesOne.TryGetValue(color, out iBrush returnValue))
            {
                returnValue = new iBrush(color);
                s_BrushesOne.Add(color, returnValue);
            };
            return returnValue;
        }

        /// <summary>
        /// Keyed by the iColor reference, because iColor does not override equality. Two iColor
        /// objects with equal colours therefore get separate iBrushes, which still share stubs.
        /// </summary>
        public static iBrush Create(iColor color)
        {
            if (!s_BrushesTwo.TryGetValue(color, out iBrush rc))
            {
                rc = new iBrush(color);
                s_BrushesTwo[color] = rc;
            };
            return rc;
        }

        private iBrush(System.Drawing.Color color)
        {
            DayBrush = GetOrCreateBrush(color);
            NightBrush = DayBrush;
        }

        /// <summary>
        /// When the day and night colours are equal, both sides use a single stub.
        /// </summary>
        private iBrush(iColor color)
        {
            DayBrush = GetOrCreateBrush(color.DayColor);
            if (color.HasOnlyOneColor)
                NightBrush = DayBrush;
            else
                NightBrush = GetOrCreateBrush(color.NightColor);
        }

        public override string ToString()
        {
            // Stubs are cached per colour, so two different references mean two different colours.
            if (DayBrush != NightBrush)
            {
                return "Brush[" + DayBrush.Color.ToString() + ", " + NightBrush.Color.ToString() + "]";
            }
            return "Brush[" + DayBrush.Color.ToString() + "]";
        }

        private _SolidBrushStub GetOrCreateBrush(System.Drawing.Color color)
        {
            if (!s_SolidBrushes.TryGetValue(color, out _SolidBrushStub ssb))
            {
                ssb = new _SolidBrushStub(color);
                s_SolidBrushes[color] = ssb;
            }
            return ssb;
        }

        /// <summary>
        /// Searches s_BrushesTwo linearly and returns null for brushes that were not made by
        /// Create(iColor).
        /// </summary>
        public iColor FindColor()
        {
            var x = s_BrushesTwo.FirstOrDefault(x => x.Value == this);
            return x.Key;
        }

        public class _SolidBrushStub
        {
            public System.Drawing.Color Color;
            public SKPaint Paint;
            public SKColor SKColor;
            public System.Drawing.SolidBrush SDBrush;

            public _SolidBrushStub(System.Drawing.Color color)
            {
                Color = color;

                SKColor = new SKColor(color.R, color.G, color.B, color.A);
                Paint = new SKPaint();
                Paint.Color = SKColor;
                Paint.Style = SKPaintStyle.Fill;
                Paint.IsAntialias = true;
                // Translucent colours, such as alpha 128, draw with SrcATop blending; opaque
                // colours keep the paint's default blend mode.
                if (color.A < 255)
                {
                    Paint.BlendMode = SKBlendMode.SrcATop;
                }

                SDBrush = new System.Drawing.SolidBrush(color);
            }

            public static implicit operator _SolidBrushStub(iBrush b)
            {
                return b.CurrentBrush;
            }

            public static implicit operator System.Drawing.SolidBrush(_SolidBrushStub sb)
            {
                return sb.SDBrush;
            }

            public static implicit operator SKPaint(_SolidBrushStub sb)
            {
                return sb.Paint;
            }
        }
    }
}
