/*
 * Checks that iRect.Create turns left, top, width and height into an SKRect whose right and bottom
 * are 40 and 60.
 */
using SkiaSharp;
using Xunit;

namespace lorriRo.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void RectangleFromWidthAndHeightEndsWhereTheyReach()
        {
            SKRect r = iRect.Create(10, 20, 30, 40);
            Assert.Equal(new SKRect(10, 20, 40, 60), r);
        }
    }
}
