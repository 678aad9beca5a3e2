/*
 * Wraps a pair of pens, one for day mode and one for night mode, each holding a System.Drawing pen
 * and a SkiaSharp paint with the same color and width. CurrentPen and the implicit conversions
 * pick the day or night pen from CurrentState.IsNightMode at the moment of the call. Scaled copies
 * are built on demand and cached in a static table keyed by PenID, with one ScaledPens entry per
 * color pair and width and one derived pen per scale. The dips pen is the copy scaled by the
 * screen pixel density, and it points at itself so it is not scaled again.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace lorriRo
{
    public class iPen
    {
        /// <summary>
        /// Scales by the screen pixel density; a pen that already has a dips pen is logged as a
        /// coding error and its existing dips pen is returned instead of being scaled again.
        /// </summary>
        public static iPen GetDipsPen(iPen pen)
        {
            if (pen._dips != null)
            {
                Log.CodingError("iPen.GetDipsPen() for pen already with Dips Pen: {0}", pen);
                return pen._dips;
            }

            return _GetScaledPen(pen, Constants.ScreenMetrics.PixelDensity, true);
        }

        public static iPen GetScaledPen(iPen pen, float scale)
        {
            return _GetScaledPen(pen, scale, false);
        }

        /// <summary>
        /// Shared by both public entry points; isDips makes the result its own dips pen, so a later
        /// Dips lookup on it returns it unchanged.
        /// </summary>
        private static iPen _GetScaledPen(iPen pen, float scale, bool isDips)
        {
            // A scale of 1 returns the same object without caching, so on a density-1 screen
            // GetDipsPen yields the pen itself and Dips stores it as its own dips pen.
            if (scale == 1)
            {
                return pen;
            }

            ScaledPens scaledPens;
            // Pens with equal colors and width share one entry, whose BasePen is whichever pen
            // reached here first.
            if (!s_ScaledPens.TryGetValue(pen.PenID, out scaledPens))
            {
                scaledPens = new ScaledPens(pen);
                s_ScaledPens[pen.PenID] = scaledPens;
            }

            iPen scaledPen = scaledPens.GetPen(scale);
            // Only the first dips request sets this; IsDips stays false on the scaled pen because
            // only the constructor sets it.
            if (isDips && scaledPen._dips == null)
            {
                scaledPen._dips = scaledPen;
            }

            return scaledPen;
        }

        // This is a combination of Dictionary<float,Pen> and Pen.BasePen, so that
        // we keep the garbage collector happier
        public class ScaledPens
        {
            public iPen BasePen;
            private float _baseScale;
            public Dictionary<float, iPen> Table = new Dictionary<float, iPen>();

            public ScaledPens(iPen basePen, float baseScale = 1)
            {
                BasePen = basePen;
                _baseScale = baseScale;
            }

            /// <summary>
            /// Example: base width 2, base scale 1, scale 1.5 gives widthScale 1.5 and a new pen of
            /// width 3, which is stored so the next request for 1.5 returns the same object. Only
            /// the colors and width carry over, not DashStyle.
            /// </summary>
            public iPen GetPen(float scale)
            {
                if (scale == _baseScale)
                {
                    return BasePen;
                }

                iPen pen;
                if (!Table.TryGetValue(scale, out pen))
                {
                    float widthScale = scale / _baseScale;
                    pen = new iPen(iColor.GetOrCreate(BasePen.DayPen.Color, BasePen.NightPen.Color), BasePen.Width * widthScale);

                    Table[scale] = pen;
                }

                return pen;
            }
        }
        /// <summary>
        /// Process-wide cache with no removal, so every scaled pen created stays referenced here.
        /// </summary>
        private static Dictionary<string, ScaledPens> s_ScaledPens = new Dictionary<string, ScaledPens>();

        /// <summary>
        /// Null until first requested, except on pens built with isDips or handed out as dips pens,
        /// which point at themselves.
        /// </summary>
        private iPen _dips;

        public readonly _Pen DayPen;
        public readonly _Pen NightPen;
        private float _width;
        public System.Drawing.Drawing2D.DashStyle DashStyle;
        public readonly bool IsDips;

        public iPen Dips
        {
            get
            {
                if (_dips == null)
                {
                    _dips = iPen.GetDipsPen(this);
                }

                return _dips;
            }
        }

        /// <summary>
        /// These conversions read CurrentPen at call time, so a value converted before a mode
        /// switch keeps the old mode's pen.
        /// </summary>
        public static implicit operator SkiaSharp.SKPaint(iPen p)
        {
            return p.CurrentPen.Paint;
        }
        public static implicit operator _Pen(iPen p)
        {
            return p.CurrentPen;
        }

        public static implicit operator Pen(iPen p)
        {
            return p.CurrentPen.SDPen;
        }

        /// <summary>
        /// The setter pushes the width into both pens' GDI and Skia objects; PenID is computed only
        /// in the constructor, so the scaled-pen cache stays keyed to the original width.
        /// </summary>
        public float Width
        {
            get
            {
                return _width;
            }
            set
            {
                _width = value;
                DayPen.Width = value;
                NightPen.Width = value;
            }
        }

        public SkiaSharp.SKPaint Paint
        {
            get
            {
                return CurrentPen.Paint;
            }
        }

        public System.Drawing.Color CurrentColor
        {
            get
            {
                if (!CurrentState.IsNightMode)
                {
                    return DayPen.Color;
                }
                else
                {
                    return NightPen.Color;
                }
            }
        }

        /// <summary>The pen for the current day or night mode.</summary>
        public _Pen ToGraphicsPen()
        {
            return CurrentPen;
        }

        public _Pen CurrentPen
        {
            get
            {
                if (!CurrentState.IsNightMode)
                {
                    return DayPen;
                }
                else
                {
                    return NightPen;
                }
            }
        }

        public iPen(System.Drawing.Color colorDay, System.Drawing.Color colorNight, float width, bool isDips = false) : this(new lorriRo.iColor(colorDay, colorNight), width, isDips)
        {
        }

        public iPen(iColor color) : this(color, 1)
        {
        }

        public iPen(iColor color, float width, bool isDips = false)
        {
            this.IsDips = isDips;
            _width = width;

            DayPen = new _Pen(color.DayColor, width);

            // With a single color both modes share one _Pen instance, which ToString detects by
            // reference comparison.
            if (color.HasOnlyOneColor)
            {
                NightPen = DayPen;
            }
            else
            {
                NightPen = new _Pen(color.NightColor, width);
            }

            // Must run after both pens exist, because the ID reads their colors.
            _SetPenID();

            if (isDips)
            {
                _dips = this;
            }
        }

        private void _SetPenID()
        {
		// The ID joins the day ARGB value, the night ARGB value and the width with colons, so
		// equal colors and width give equal IDs.
		PenID = DayPen.Color.ToArgb() + ":" + NightPen.Color.ToArgb() + ":" + Width;
        }
        public string PenID { get; private set; }

        public override string ToString()
        {
            // Compares references, so separate day and night pens that hold equal colors still
            // print both colors.
            if (DayPen != NightPen)
            {
                return "Pen" + Width.ToString() + "[" + DayPen.Color.ToString() + ", " + NightPen.Color.ToString() + "]";
            }
            else
            {
                return "Pen" + Width.ToString() + "[" + DayPen.Color.ToString() + "]";
            }
        }

        /// <summary>
        /// Copies colors and width only; DashStyle is not copied and the copy is built as a
        /// non-dips pen.
        /// </summary>
        public iPen Clone()
        {
            return new iPen(lorriRo.iColor.GetOrCreate(this.DayPen.Color, this.NightPen.Color), this.Width);
        }

        /// <summary>
        /// Holds one color in both GDI and Skia forms; the Skia paint strokes, antialiases and
        /// blends source-over.
        /// </summary>
        public class _Pen
        {
            public System.Drawing.Color Color;
            private float _Width;
            public SkiaSharp.SKPaint Paint;
            public SkiaSharp.SKColor SKColor;
            public System.Drawing.Pen SDPen;

            public float Width { get { return _Width;  } set { _Width = value; Paint.StrokeWidth = value; SDPen.Width = value; } }

            public _Pen(System.Drawing.Color color, float width)
            {
                Paint = new SkiaSharp.SKPaint();
                SKColor = new SkiaSharp.SKColor(color.R, color.G, color.B, color.A);
                Paint.Color = SKColor;
                Paint.IsStroke = true;
                Paint.BlendMode = SkiaSharp.SKBlendMode.SrcOver;
                Paint.IsAntialias = true;

                SDPen = new System.Drawing.Pen(color, width);
                
                Color = color;
                // Assigned last through the property, whose setter writes into Paint and SDPen, so
                // both must already exist at this point.
                Width = width;
            }
            public static implicit operator Pen(_Pen p)
            {
                return p.SDPen;
            }
            public static implicit operator SkiaSharp.SKPaint(_Pen p)
            {
                return p.Paint;
            }
        }
    }
}
