/*
 * Packs colours into 16-bit RGB565 values and turns them back into 8-bit channels for
 * System.Drawing and SkiaSharp. Every factory ends in FromRGB565Values, which clamps each channel
 * and packs it. The R, G and B accessors unpack the bits, and r, g and b widen them back to
 * 0..255. The named palette is built once from 8-bit values through the same path, so each entry
 * is quantised like any other input.
 */
using System.Drawing;
using SkiaSharp;

namespace lorriRo
{
    public static partial class ImageUtility
    {
        /// <summary>
        /// A colour held as a 16-bit RGB565 value: R and B are 0..31, G is 0..63; r, g and b give
        /// the same channels widened to 0..255.
        /// </summary>
        public readonly struct Color565
        {
            public readonly ushort Value;

            private Color565(ushort value)
            {
                Value = value;
            }

            /// <summary>
            /// Bits 15..11 hold R, bits 10..5 hold G and bits 4..0 hold B; each accessor shifts its
            /// field down and masks it.
            /// </summary>
            public int R => (Value >> 11) & 0x1F;
            public int G => (Value >> 5) & 0x3F;
            public int B => Value & 0x1F;

            /// <summary>
            /// Widening copies the channel's top bits into the freed low bits, so 0 maps to 0 and
            /// the maximum maps to 255: R=31 gives 248|7=255, and G=63 gives 252|3=255.
            /// </summary>
            public int r => (R << 3) | (R >> 2);
            public int g => (G << 2) | (G >> 4);
            public int b => (B << 3) | (B >> 2);

            /// <summary>
            /// Channels out of range are clamped (R and B to 31, G to 63).
            /// </summary>
            public static Color565 FromRGB565Values(int r, int g, int b)
            {
                r = r < 0 ? 0 : (r > 31 ? 31 : r);
                g = g < 0 ? 0 : (g > 63 ? 63 : g);
                b = b < 0 ? 0 : (b > 31 ? 31 : b);
                // Example: (31, 63, 31) packs to 63488 + 2016 + 31 = 65535; because of the clamp,
                // no field can spill into its neighbour.
                return new Color565((ushort)((r << 11) | (g << 5) | b));
            }

            private static Color565 FromRGB(int r, int g, int b)
            {
                // Dropping low bits truncates rather than rounds, so a round trip is not exact:
                // (128,128,128) stores R=16, G=32, B=16, which widen back to 132, 130, 132.
                // Negative inputs stay negative after the shift and then clamp to 0.
                return FromRGB565Values(r >> 3, g >> 2, b >> 3);
            }

            public static Color565 FromColor(Color color)
            {
                return FromRGB(color.R, color.G, color.B);
            }

            /// <summary>
            /// Takes the colour as it is now (day or night).
            /// </summary>
            public static Color565 FromColor(iColor color)
            {
                return FromColor(color.CurrentColor);
            }

            /// <summary>
            /// From a 0xAARRGGBB value; alpha is dropped.
            /// </summary>
            public static Color565 FromARGB(int argb)
            {
                // Each byte is shifted down and masked, so the alpha byte never reaches the
                // result, even when it makes argb negative.
                return FromRGB((argb >> 16) & 0xFF, (argb >> 8) & 0xFF, argb & 0xFF);
            }

            public Color ToColor()
            {
                // This three-argument FromArgb yields an opaque colour (alpha 255).
                return Color.FromArgb(r, g, b);
            }

            public SKColor ToSKColor()
            {
                return new SKColor((byte)r, (byte)g, (byte)b);
            }

            public override string ToString()
            {
                // Shows the widened 0..255 values, not the packed bits.
                return "C565[" + r + "," + g + "," + b + "]";
            }

            /// <summary>
            /// These are initialised in declaration order when the type is first used, each going
            /// through the same truncation; for example, Orange's green 165 is stored as 41 and
            /// reads back as 166.
            /// </summary>
            public static readonly Color565 Black = FromRGB(0, 0, 0);
            public static readonly Color565 White = FromRGB(255, 255, 255);
            public static readonly Color565 LightestGray = FromRGB(224, 224, 224);
            public static readonly Color565 Gray = FromRGB(128, 128, 128);
            public static readonly Color565 DarkGray = FromRGB(64, 64, 64);
            public static readonly Color565 Red = FromRGB(255, 0, 0);
            public static readonly Color565 RedLight = FromRGB(255, 128, 128);
            public static readonly Color565 RedDark = FromRGB(160, 0, 0);
            public static readonly Color565 RedDim = FromRGB(96, 0, 0);
            public static readonly Color565 Orange = FromRGB(255, 165, 0);
            public static readonly Color565 OrangeDark = FromRGB(200, 100, 0);
            public static readonly Color565 Yellow = FromRGB(255, 255, 0);
            public static readonly Color565 YellowDark = FromRGB(160, 160, 0);
            public static readonly Color565 Green = FromRGB(0, 192, 0);
            public static readonly Color565 GreenDim = FromRGB(0, 96, 0);
            public static readonly Color565 GreenBrighter1 = FromRGB(0, 224, 0);
            public static readonly Color565 GreenBrighter2 = FromRGB(64, 255, 64);
            public static readonly Color565 GreenLighter2 = FromRGB(128, 255, 128);
            public static readonly Color565 BrightGreen = FromRGB(0, 255, 0);
            public static readonly Color565 Blue = FromRGB(0, 0, 255);
            public static readonly Color565 BlueDark = FromRGB(0, 0, 160);
            public static readonly Color565 BlueLight = FromRGB(128, 160, 255);
            public static readonly Color565 TealLight = FromRGB(96, 208, 208);
            public static readonly Color565 Purple = FromRGB(128, 0, 128);
            public static readonly Color565 PurpleLight = FromRGB(192, 128, 224);
            public static readonly Color565 MagentaLighter = FromRGB(255, 128, 255);
        }
    }
}
