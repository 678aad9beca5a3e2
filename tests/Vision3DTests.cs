/*
 * Tests EfisSettings.Load by writing a settings file into a fresh temp directory, pointing the
 * shared AppLogic.PublicUserDir at it, then checking the parsed values. Each test restores that
 * global, and the culture, in finally so other tests see the old state.
 */
using System.Globalization;
using System.IO;
using lorriRo.Application;
using lorriRo.Vision3D;
using Xunit;

namespace lorriRo.Tests
{
    public class Vision3DTests
    {
        [Fact]
        public void EfisSettingsFileIsReadLineByLineAndClamped()
        {
            // The random name keeps runs apart; the trailing slash is needed because the file name
            // is appended by plain concatenation.
            string dir = Path.Combine(Path.GetTempPath(), "efis-" + Path.GetRandomFileName()) + "/";
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + "EfisSettings.txt",
                "// 3D view settings\n" +
                "MaxViewDistance = 500\n" +            // below the 10000 minimum
                "TerrainArraySize = 9 // 9x9 tiles\n" +
                "WaterColors = 0.1,0.2,0.3 | 0.4,0.5,0.6\n" +
                "SkyColor = 0,0,1 = 2\n" +             // two '=': the line is skipped
                "FOV = 5\n");
            // PublicUserDir is static, so the original is saved and restored even when an
            // assertion fails.
            string old = AppLogic.PublicUserDir;
            try
            {
                AppLogic.PublicUserDir = dir;
                var es = EfisSettings.Load();

                Assert.True(es.FileExists);
                // 500 is raised to the 10000 minimum.
                Assert.Equal(10000, es.MaxViewDistance);
                Assert.Equal(9, es.TerrainArraySize);
                // The '|' separator yields two colours; the second one's Z is 0.6.
                Assert.Equal(2, es.WaterColors.Length);
                Assert.Equal(0.6f, es.WaterColors[1].Z, 3);
                // The skipped line leaves SkyColor at its default, whose Z is expected to be 0.55.
                Assert.Equal(0.55f, es.SkyColor.Z, 3);
                // An FOV of 5 is expected to read back as 10 degrees.
                Assert.Equal(10.0, es.FOV.DegreesD, 3);
            }
            finally
            {
                AppLogic.PublicUserDir = old;
            }
        }

        [Fact]
        public void EfisShaderColoursKeepTheirDecimalPointUnderACommaLocale()
        {
            string dir = Path.Combine(Path.GetTempPath(), "efis-" + Path.GetRandomFileName()) + "/";
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + "EfisSettings.txt", "TerrainColors = 0.1,0.2,0.3\n");
            string old = AppLogic.PublicUserDir;
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                AppLogic.PublicUserDir = dir;
                // de-DE uses a comma as its decimal separator, so a culture-dependent formatter
                // would change the output.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                // Each colour is expected with two decimals and '.' as the point.
                Assert.Equal(new[] { "0.10,0.20,0.30" }, EfisSettings.Load().TerrainColors);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                AppLogic.PublicUserDir = old;
            }
        }
    }
}
