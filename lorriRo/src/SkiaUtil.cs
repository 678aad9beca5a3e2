/*
 * Wraps an SKCanvas together with a GL-mode flag and forwards drawing, clipping and transform
 * calls straight to it. Before drawing a Bitmap, the wrapper regenerates that bitmap's SKImage if
 * it is marked dirty, so the draw uses current pixels. An implicit conversion lets an iSKCanvas be
 * passed wherever an SKCanvas is expected. SKUtil passes SkSL source and uniforms through to
 * SkiaSharp's runtime-effect API.
 */
using System.Diagnostics;
using SkiaSharp;

namespace lorriRo
{
    /// <summary>
    /// Tiny wrapper around SKCanvas. Helps us switch rendering methods with small change and maybe add debugging
    /// <para>Key influence: https://github.com/mono/SkiaSharp/issues/2174</para>
    /// </summary>
    public class iSKCanvas
    {
        /// <summary>
        /// The Conditional attribute strips calls to this method from non-DEBUG builds. In GL mode,
        /// it logs when the caller is not the GL thread during rendering.
        /// </summary>
        [Conditional("DEBUG")]
        void _ValidateGLThread()
        {
            if (IsGLMode && !SKGLRenderer.IsGLThreadAndRenderingNow)
                Log.ErrorLimited("GL SKIA Op by non-GL Thread!");
        }

        public static void DrawPoints(iSKCanvas sc, SKPoint[] points, SKPaint paint)
        {
            _DrawPoints(sc._SKCanvas, points, paint);
        }
        /// <summary>
        /// AddPoly with false builds an open polyline, so the last point is not joined back to the
        /// first.
        /// </summary>
        public static void _DrawPoints(SKCanvas c, SKPoint[] points, SKPaint paint)
        {
            using var path = new SKPath();
            path.AddPoly(points, false); // Arrow heads need false
            c.DrawPath(path, paint);
        }

        /// <summary>
        /// The closed variant adds a segment from the last point back to the first, which gives a
        /// polygon outline or fill.
        /// </summary>
        public static void DrawPointsClosed(SKCanvas c, SKPoint[] points, SKPaint paint)
        {
            using var path = new SKPath();
            path.AddPoly(points, true);
            c.DrawPath(path, paint);
        }

        /// <summary>
        /// Both sizes come from the device clip bounds, so after ClipRect they report the clipped
        /// area rather than the whole surface.
        /// </summary>
        public int Height() => _SKCanvas.DeviceClipBounds.Height;
        public int Width() => _SKCanvas.DeviceClipBounds.Width;

        internal readonly SKCanvas _SKCanvas;

        public readonly bool IsGLMode;

        public iSKCanvas(SKCanvas skCanvas, bool isGLMode)
        {
            _SKCanvas = skCanvas;
            IsGLMode = isGLMode;
        }

        public static implicit operator SKCanvas(iSKCanvas iCanvas) => iCanvas._SKCanvas;

        /// <summary>
        /// Returns true only for a non-null bitmap flagged dirty, after rebuilding its SKImage; a
        /// null or clean bitmap is left as is and returns false.
        /// </summary>
        bool _EnsureCleanImage(Bitmap bitmap)
        {
            if (bitmap?.IsImageDirty == true)
            {
                bitmap.EnsureSKImage(true);
                return true;
            }
            return false;
        }

        byte _cleanCount;

        /// <summary>
        /// Intersect can only shrink the clip, so wrap it in Save and Restore to widen it again.
        /// </summary>
        public void ClipRect(SKRect rect) => _SKCanvas.ClipRect(rect, SKClipOperation.Intersect);

        public void Save() => _SKCanvas.Save();
        public void Restore() => _SKCanvas.Restore();
        public SKRectI DeviceClipBounds => _SKCanvas.DeviceClipBounds;

        public void Translate(float dx, float dy) => _SKCanvas.Translate(dx, dy);
        public void Scale(float scale) => _SKCanvas.Scale(scale);
        public void RotateRadians(float radians) => _SKCanvas.RotateRadians(radians);
        public void ResetMatrix() => _SKCanvas.ResetMatrix();
        public void Clear(SKColor color) => _SKCanvas.Clear(color);

        public void DrawSurface(SKSurface s, SKPoint p, SKPaint paint) => _SKCanvas.DrawSurface(s, p, paint);
        public void DrawSurface(SKSurface s, float x, float y, SKPaint paint) => _SKCanvas.DrawSurface(s, x, y, paint);

        public void DrawBitmap(Bitmap bitmap, SKRect source, SKRect dest, SKPaint paint = null)
        {
            // Refreshing first keeps a stale _skImage from being drawn after the bitmap's pixels
            // changed.
            _EnsureCleanImage(bitmap);
            _SKCanvas.DrawImage(bitmap._skImage, source, dest, paint);
        }
        public void DrawBitmap(Bitmap bitmap, SKRect dest, SKPaint paint = null)
        {
            _EnsureCleanImage(bitmap);
            _SKCanvas.DrawImage(bitmap._skImage, dest, paint);
        }

        public void DrawSKBitmap(SKBitmap skbitmap, SKRect dest, SKPaint paint = null)
        {
            _SKCanvas.DrawBitmap(skbitmap, dest, paint);
        }

        public void DrawBitmap(Bitmap bitmap, float x, float y, SKPaint paint = null)
        {
            // A null bitmap draws nothing here.
            if (bitmap == null)
                return;
            _EnsureCleanImage(bitmap);
            _SKCanvas.DrawImage(bitmap._skImage, x, y, paint);
        }

        public void DrawBitmap(Bitmap bitmap, SKPoint p, SKPaint paint = null)
        {
            // Delegates to the x/y overload, so it gets the same null check.
            DrawBitmap(bitmap, p.X, p.Y, paint);
        }

        public void DrawLine(SKPoint p1, SKPoint p2, SKPaint paint = null) => _SKCanvas.DrawLine(p1, p2, paint);
        public void DrawRect(SKRect rect, SKPaint paint = null) => _SKCanvas.DrawRect(rect, paint);
        public void DrawPath(SKPath path, SKPaint paint)
        {
            _SKCanvas.DrawPath(path, paint);
        }
    }

    public static class SKUtil
    {
        public static SKRuntimeEffect CreateShader(string sksl, out string errors)
        {
            // Any SkSL compile messages come back through errors.
            return SKRuntimeEffect.Create(sksl, out errors);
        }

        public static SKShader ToShader(SKRuntimeEffect effect, bool someFlag, SKRuntimeEffectUniforms uniforms, SKRuntimeEffectChildren children)
        {
            return effect.ToShader(someFlag, uniforms, children);
        }
    }
}
