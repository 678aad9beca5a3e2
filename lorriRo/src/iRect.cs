/*
 * Thin helpers that build SkiaSharp rectangles either from a position and size or from left, top,
 * right and bottom edges.
 */
using SkiaSharp;

namespace lorriRo
{
    public static class iRect
    {
        /// <summary>
        /// The integer arguments are widened to float by the call.
        /// </summary>
        public static SKRect Create(int left, int top, int width, int height)
        {
            return SKRect.Create(left, top, width, height);
        }

        public static SKRect Create(float left, float top, float width, float height)
        {
            return SKRect.Create(left, top, width, height);
        }

        public static SKRect CreateLTRB(float left, float top, float right, float btm)
        {
            return new SKRect(left, top, right, btm);
        }
    }
}
