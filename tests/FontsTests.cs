using System.Drawing;
using Xunit;

namespace lorriRo.Tests
{
    // The program draws its UI text with the bitmap fonts shipped in the APK assets
    // (Resources/Fonts/<id>.fnt + <id>_0.png); without them the first font request recurses
    // through _GetNextSmallestFont until the stack overflows.
    public class FontsTests
    {
        [Fact]
        public void ShippedFontLoadsItsGlyphsAndMeasuresText()
        {
            Constants.ResourcesDir ??= Path.Combine(AppContext.BaseDirectory, "Assets", "Resources") + "/";
            Constants.FontsDir = Path.Combine(AppContext.BaseDirectory, "Assets", "Resources", "Fonts") + "/";
            // Bitmaps.LoadFromFile compares the atlas path with the data and user folders.
            // A new folder: one named after the process id may hold what an earlier run of that id left.
            Constants.DataDir ??= Directory.CreateTempSubdirectory("fontsdata").FullName + "/";
            Constants.UserDir ??= Constants.DataDir + "User/";

            iFont font = iFont.Loading.LoadFromFile("Tahoma", 16, FontStyle.Bold | FontStyle.Underline);

            Assert.NotNull(font);
            Assert.True(font.IsLoaded);
            // Text is drawn with the typeface iFont loads from Fonts/Tahoma-Bold.TTF for a bold font (null without it).
            Assert.True(font.Paint.Typeface?.IsBold == true);
            Assert.True(font.LineHeight > font.BaseHeight && font.BaseHeight > 0);
            // 'W' is wider than 'i', and its atlas pixels were read: some are lit.
            iFont.Character w = font['W'];
            Assert.True(w.XAdvance > font['i'].XAdvance);
            Assert.Contains(Enumerable.Range(0, w.Width * w.Height), p => w.GetPixelIntensity_4bpp(p % w.Width, p / w.Width, font) > 0);
            Assert.Equal('°', font['°'].Char);

            Size size = font.MeasureText("N 12°");
            Assert.True(size.Width > 0 && size.Height > 0);

            // An italic label (Tahoma10Italic) asks for the italic font of each size it is given
            // (iControl.ScaledFont): the Large, Very Large and Extra Large text sizes scale it to
            // 12, 16 and 20, and text fitting steps down from there through the sizes iFonts has.
            foreach (int italicSize in new[] { 9, 11, 12, 13, 14, 16, 18, 20 })
                Assert.True(iFont.Loading.LoadFromFile("Tahoma", italicSize, FontStyle.Italic)?.IsLoaded == true, "Tahoma_" + italicSize + "i");
            // At the Smallest text size a bold label gets plain Tahoma 8, and ScaledFont asks again with the
            // label's own style (the flight plan form's underlined bold "VFR Plan:").
            Assert.True(iFont.Loading.LoadFromFile("Tahoma", 8, FontStyle.Bold | FontStyle.Underline)?.IsLoaded == true, "Tahoma_8b");
        }

        [Fact]
        public void AnItalicLabelFittedToItsWidthStaysItalic()
        {
            TestSetup.StartApp();
            // Text fitting (iControl) steps a label too wide for its box down through iFonts' sizes, in the label's style.
            iFont smaller = iFonts.GetNextSizeDown(iFonts.GetFont(12, FontStyle.Italic));
            Assert.Equal(FontStyle.Italic, smaller.Style);
            Assert.Equal(11f, smaller.Size);
        }
    }
}
