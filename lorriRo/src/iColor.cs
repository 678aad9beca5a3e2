/*
 * Models a colour with a day value and a night value, and resolves the current one from
 * CurrentState.IsNightMode whenever it is converted or read. Instances are registered by name in
 * s_AllColors. Named colours go in through Create, and anonymous ones go in under a key built from
 * both ARGB values, so GetOrCreate and the public constructors can find earlier colours again.
 * Static helpers derive paled and darkened variants channel by channel, and the implicit
 * conversion from System.Drawing.Color keeps its own cache.
 */
using System;
using System.Collections.Generic;

namespace lorriRo
{
    using SkiaSharp;

    public class iColor
    {
        /// <summary>
        /// Must be declared before DefaultColor, because static initializers run in textual order
        /// and Create writes into this registry.
        /// </summary>
        private static Dictionary<string, iColor> s_AllColors = new Dictionary<string, iColor>();
        public readonly string Name;
        public readonly System.Drawing.Color DayColor;
        public readonly System.Drawing.Color NightColor;

        /// <summary>
        /// Magenta fallback that Get returns for unknown names.
        /// </summary>
        public static iColor DefaultColor = iColor.Create("_DEFAULT_", System.Drawing.Color.Magenta);
        private const int WhiteI = 255;

        /// <summary>
        /// Keeps the alpha channel, unlike SKCurrentColor below.
        /// </summary>
        public static implicit operator SKColor(iColor c)
        {
            var color = c.CurrentColor;
            return new SKColor(color.R, color.G, color.B, color.A);
        }

        /// <summary>
        /// Clamps to 0..1, scales to 0..255 and rounds half to even. For example, 0.5 gives 127.5,
        /// which becomes 128, and 1.7 is clamped to 255.
        /// </summary>
        private static int _ConvertNormalizedToByte(double normVal)
        {
            normVal = MathUtil.Clamp(normVal, 0d, 1d);
            return (int)Math.Round(normVal * 255d);
        }

        public System.Drawing.Color CurrentColor
        {
            get
            {
                var returnValue = CurrentState.IsNightMode ?
                    NightColor :
                    DayColor;
                return returnValue;
            }
        }

        /// <summary>
        /// Built from RGB only, so the result is fully opaque whatever the source alpha.
        /// </summary>
        public SKColor SKCurrentColor
        {
            get
            {
                var color = CurrentColor;
                return new SKColor(color.R, color.G, color.B);
            }
        }

        public SKColor SKDayColor
        {
            get
            {
                var color = DayColor;
                return new SKColor(color.R, color.G, color.B);
            }
        }

        public SKColor SKNightColor
        {
            get
            {
                var color = NightColor;
                return new SKColor(color.R, color.G, color.B);
            }
        }

        /// <summary>
        /// Uses System.Drawing equality, which also compares the name and known-colour state, so
        /// Color.Red and Color.FromArgb(255, 0, 0) count as different.
        /// </summary>
        public bool HasOnlyOneColor
        {
            get
            {
                return DayColor == NightColor;
            }
        }

        /// <summary>
        /// Never returns null: an unknown name is logged and answered with DefaultColor.
        /// </summary>
        public static iColor Get(string name)
        {
            if (!s_AllColors.TryGetValue(name, out iColor color))
            {
                Log.CodingError("iColor.Get() - color not found: {0}", name);
                color = DefaultColor;
            };
            return color;
        }

        public static iColor GetOrCreate(System.Drawing.Color singleColor)
        {
            return GetOrCreate(singleColor, singleColor);
        }

        /// <summary>
        /// Example: opaque white for both colours gives the key "#-1:-1", because ToArgb puts alpha
        /// in the high byte.
        /// </summary>
        public static iColor GetOrCreate(System.Drawing.Color dayColor, System.Drawing.Color nightColor)
        {
            string name = _GetHashName(dayColor, nightColor);
            if (s_AllColors.TryGetValue(name, out iColor color))
            {
                return color;
            }
            else
                return Create(name, dayColor, nightColor);
        }

        public static iColor Create(string name, System.Drawing.Color singleColor)
        {
            return Create(name, singleColor, singleColor);
        }

        /// <summary>
        /// If the name is already registered, the existing colour is returned even when its values
        /// differ.
        /// </summary>
        public static iColor Create(string name, System.Drawing.Color dayColor, System.Drawing.Color nightColor)
        {
            if (s_AllColors.TryGetValue(name, out iColor color))
            {
                Log.CodingError("iColor.Create() - duplicate found: {0}", name);
                return color;
            };
            var rc = new iColor(name, dayColor, nightColor);
            s_AllColors[name] = rc;
            return rc;
        }

        private static string _GetHashName(System.Drawing.Color dayColor, System.Drawing.Color nightColor)
        {
            return "#" + dayColor.ToArgb().ToString() + ":" + nightColor.ToArgb().ToString();
        }

        private iColor(string name, System.Drawing.Color dayColor, System.Drawing.Color nightColor)
        {
            Name = name;
            DayColor = dayColor;
            NightColor = nightColor;
        }

        public iColor(System.Drawing.Color singleColor)
            : this(singleColor, singleColor)
        {
        }

        /// <summary>
        /// The constructor creates anonymous iColor. Really only used when mixing colors.
        /// </summary>
        /// <param name="dayColor"></param>
        /// <param name="nightColor"></param>
        public iColor(System.Drawing.Color dayColor, System.Drawing.Color nightColor) : this("_NoName_", dayColor, nightColor)
        {
            // The chained constructor sets Name to "_NoName_", and these lines overwrite it with
            // the hash key. Each call returns a new object, but only the first one with a given
            // key is registered, so GetOrCreate returns that earlier object rather than this one.
            DayColor = dayColor;
            NightColor = nightColor;
            Name = _GetHashName(dayColor, nightColor);
            if (!s_AllColors.TryGetValue(Name, out iColor _))
            {
                s_AllColors[Name] = this;
            }
        }
        public override string ToString()
        {
            if (DayColor != NightColor)
            {
                return "Color[" + DayColor.ToString() + ", " + NightColor.ToString() + "]";
            }
            return "Color[" + DayColor.ToString() + "]";
        }

        public static implicit operator System.Drawing.Color(iColor c)
        {
            // Makes the same choice as CurrentColor and keeps the alpha channel.
            return CurrentState.IsNightMode ? c.NightColor : c.DayColor;
        }
        /// <summary>
        /// If you get back alpha different than brightness, use
        /// iColor(..).Create()
        /// </summary>
        /// <param name="brightness"></param>
        /// <returns></returns>
        public static iColor FromGreyscale(int brightness)
        {
            return FromGreyscale(brightness, brightness);
        }
        /// <summary>
        /// Both greys are fully opaque; for example, FromGreyscale(200, 60) gives RGB 200,200,200
        /// by day and 60,60,60 by night.
        /// </summary>
        public static iColor FromGreyscale(int day, int night)
        {
            var dayColor = System.Drawing.Color.FromArgb(day, day, day);
            var nightColor = System.Drawing.Color.FromArgb(night, night, night);
            return new iColor(dayColor, nightColor);
        }

        /// <summary>
        /// The arguments are reordered for Color.FromArgb, which takes alpha first and rejects
        /// values outside 0..255.
        /// </summary>
        public static iColor FromArgb(int r, int g, int b, int a = 255)
        {
            var temp = System.Drawing.Color.FromArgb(a, r, g, b);
            return new iColor(temp);
        }

        /// <summary>
        /// The day colour is the paled colour, and the night colour is that result scaled by dark.
        /// Example with r=200, pale=0.25 and dark=0.5: day is 200×0.75 + 255×0.25 = 213.75, which
        /// rounds to 214, and night is 214×0.5 = 107. A dark above 1 can push a channel past 255,
        /// which Color.FromArgb rejects.
        /// </summary>
        public static iColor FromRgb2(int r, int g, int b, float dark, int a = 255, float pale = 0)
        {
            var t1 = RgbPale(r, g, b, pale, a);
            var t2 = RgbMulI(t1.R, t1.G, t1.B, dark, a);
            return new iColor(t1, t2);
        }

        /// <summary>
        /// Pales the day and night colours alike and keeps each one's alpha.
        /// </summary>
        public static iColor ApplyPale(iColor c, float pale)
        {
            return new iColor(RgbPale1(c.DayColor, pale), RgbPale1(c.NightColor, pale));
        }

        public static System.Drawing.Color RgbPale1(System.Drawing.Color c, float pale)
        {
            return RgbPale(c.R, c.G, c.B, pale, c.A);
        }

        private static System.Drawing.Color RgbMulI(int r, int g, int b, float f, int a = 255)
        {
            return System.Drawing.Color.FromArgb(a, MulI(r, f), MulI(g, f), MulI(b, f));
        }

        private static int MulI(int r, float darkFrac)
        {
            return (int)Math.Round((r * darkFrac));
        }

        /// <summary>
        /// pale = 0.25 => 25% mixture of pale
        /// </summary>
        private static System.Drawing.Color RgbPale(int r, int g, int b, float pale, int a = 255)
        {
            return System.Drawing.Color.FromArgb(a, PaleI(r, pale), PaleI(g, pale), PaleI(b, pale));
        }
        /// <summary>
        /// Blends linearly toward 255: a pale of 0 leaves the channel unchanged, and a pale of 1
        /// gives 255.
        /// </summary>
        private static int PaleI(int r, float pale)
        {
            return (int)Math.Round((double)(r * (1f - pale) + (float)WhiteI * pale));
        }

        /// <summary>
        /// Serves only the implicit conversion. When a new entry's key is new, the public
        /// constructor also registers it in s_AllColors.
        /// </summary>
        private static Dictionary<System.Drawing.Color, iColor> s_Colors = new Dictionary<System.Drawing.Color, iColor>();

        public static implicit operator iColor(System.Drawing.Color color)
        {
            if (!s_Colors.TryGetValue(color, out iColor returnValue))
            {
                returnValue = new iColor(color);
                s_Colors.Add(color, returnValue);
            }
            return returnValue;
        }
    }
}
