using System.Drawing;
using SkiaSharp;
using Xunit;

namespace lorriRo.Tests
{
    // The toolkit's rules that need no Android window: menu and button icons take their
    // transparency from a mask or a key colour, and the font size steps stay within the sizes the
    // font tables hold.
    public class UiToolkitTests
    {
        static Bitmap Image(params Color[] pixels)
        {
            var b = new Bitmap(pixels.Length, 1, Bitmaps.PixelFormat, SKAlphaType.Unpremul);
            for (int x = 0; x < pixels.Length; x++)
                b.SetPixel(x, 0, pixels[x]);
            return b;
        }

        [Fact]
        public void IconMaskBecomesTheAlphaOfEachPixel()
        {
            var colour = Color.FromArgb(255, 10, 20, 30);
            var image = Image(colour, colour, colour);
            var mask = Image(Color.FromArgb(255, 0, 0, 0), Color.FromArgb(255, 128, 128, 128), Color.FromArgb(255, 255, 255, 255));

            SKBitmap drawn = new AlphaBitmap("mask-test", image, mask).SKBitmap;

            Assert.Equal(0, drawn.GetPixel(0, 0).Alpha);
            Assert.Equal(128, drawn.GetPixel(1, 0).Alpha);
            Assert.Equal(255, drawn.GetPixel(2, 0).Alpha);
            // The colour itself is left alone.
            Assert.Equal(new SKColor(10, 20, 30, 255), drawn.GetPixel(2, 0));
        }

        [Fact]
        public void IconWithoutMaskMakesItsKeyColourTransparent()
        {
            Color key = iColors.DefaultTransparent;
            var image = Image(Color.FromArgb(255, key.R, key.G, key.B), Color.FromArgb(255, 200, 0, 0));

            SKBitmap drawn = new AlphaBitmap("key-test", image).SKBitmap;

            Assert.Equal(0, drawn.GetPixel(0, 0).Alpha);
            Assert.Equal(255, drawn.GetPixel(1, 0).Alpha);
        }

        [Fact]
        public void PixelBufferGivesItsImageOnTheFirstRequest()
        {
            // A buffer of two pixels, as the airport pictures hold theirs: the first request for its
            // image makes one, with the buffer's pixels.
            IntPtr pixels = System.Runtime.InteropServices.Marshal.AllocHGlobal(8);
            try
            {
                System.Runtime.InteropServices.Marshal.Copy(new byte[] { 10, 20, 30, 255, 40, 50, 60, 255 }, 0, pixels, 8);
                var bank = new Bitmaps.Bitbank { pBits = pixels, Width = 2, Height = 1, Pitch = 8, BitsPerPixel = 32 };

                SKImage image = new Bitmaps.BitbankRef(bank).GetSKImage();

                Assert.NotNull(image);
                Assert.Equal(2, image.Width);
                using var drawn = SKBitmap.FromImage(image);
                Assert.Equal(new SKColor(40, 50, 60, 255), drawn.GetPixel(1, 0));
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pixels);
            }
        }

        // A box without a limit of its own, focused after a limited one, takes typing past the old limit.
        [Fact]
        public void KeyboardDropsTheLimitOfTheBoxFocusedBefore()
        {
            TestSetup.StartApp();
            var uiBefore = UI.Instance;
            UI.Initialize();
            try
            {
                var keyboard = Controls.Keyboard.Create(new Rectangle(0, 0, 245, 100), 4);
                keyboard.FocusedTextBox = new Controls.iTextBox("", new Rectangle(0, 0, 100, 30), 5, iFonts.Tahoma16) { MaxCharacters = 2 };
                keyboard.FocusedTextBox = new Controls.iTextBox("", new Rectangle(0, 0, 100, 30), 5, iFonts.Tahoma16) { MaxCharacters = 0 };
                Assert.Equal("abc", keyboard.ApplyKeypress("ab", 'c'));
            }
            finally
            {
                typeof(UI).GetProperty(nameof(UI.Instance)).SetValue(null, uiBefore);
            }
        }

        [Fact]
        public void FontSizeStepsStopAtTheLargestAndSmallestSizes()
        {
            FontSizeRating before = Fonts.UserSelectedSize;
            try
            {
                Fonts.UserSelectedSize = FontSizeRating.Larger;
                Assert.True(Fonts.AdjustUserSelectedSize(+1));
                Assert.Equal(FontSizeRating.Largest, Fonts.UserSelectedSize);
                Assert.False(Fonts.AdjustUserSelectedSize(+3));
                Assert.Equal(FontSizeRating.Largest, Fonts.UserSelectedSize);

                // One step down from Normal is the size between Small and Normal.
                Fonts.UserSelectedSize = FontSizeRating.Normal;
                Assert.True(Fonts.AdjustUserSelectedSize(-1));
                Assert.Equal(FontSizeRating.NormalSmall, Fonts.UserSelectedSize);

                Fonts.UserSelectedSize = Fonts.SmallestFontSize;
                Assert.False(Fonts.AdjustUserSelectedSize(-1));
                Assert.Equal(Fonts.SmallestFontSize, Fonts.UserSelectedSize);
            }
            finally
            {
                Fonts.UserSelectedSize = before;
            }
        }
    }
}
