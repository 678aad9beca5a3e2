/*
 * Wraps SkiaSharp drawing behind a System.Drawing-style Graphics API for this program's Bitmap
 * type, sending each call either to a CPU canvas over the bitmap's pixels or to the bitmap's GL
 * surface canvas. FromImage keeps one Graphics per Bitmap: it reuses a live instance and raises
 * its reference count, or builds a new one, which registers itself on the bitmap. Every draw goes
 * through the _sgraphics getter, which picks GL or CPU from the bitmap's clean flags. Image paints
 * are static and shared by all instances, so calls lock them while changing their colour. Dispose
 * counts references down and frees the CPU canvas before the next render.
 */
using lorriRo;
using lorriRo.SKExtensions;
using SkiaSharp;
using System.Diagnostics;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Color = System.Drawing.Color;
using ColorMatrix = System.Drawing.Imaging.ColorMatrix;
using GraphicsUnit = System.Drawing.GraphicsUnit;
using System;


public class Graphics : IDisposable
{
    /// <summary>
    /// Public constant; nothing in this class reads it.
    /// </summary>
    public const bool UseSkia = true;

    /// <summary>
    /// CPU canvas built by FromImage over the bitmap's SKBitmap; freed only by the deferred
    /// _Dispose.
    /// </summary>
    SKCanvas __sgraphics;
    /// <summary>
    /// Lazily built wrapper around GLCanvas; see iGLCanvas.
    /// </summary>
    iSKCanvas _iGLCanvas;
    /// <summary>
    /// Canvas of _glSurface, or null when the bitmap had no GL surface at construction and
    /// _OnBitmapGetsGL has not run since.
    /// </summary>
    SKCanvas _glGraphics;
    SKSurface _glSurface;
    bool _usesGL;
    /// <summary>
    /// Lazily built wrapper around Canvas; see iCanvas.
    /// </summary>
    iSKCanvas _iCanvas;

    /// <summary>
    /// Bitmap this instance draws into; the constructor registers this instance on it with
    /// SetGraphics.
    /// </summary>
    internal Bitmap _srcBitmap;

    private const bool EnableAlphaTypeChecks = false;

    /// <summary>
    /// When set, Dispose logs a coding error and does nothing, and FromImage hands the instance out
    /// again without raising RefCount.
    /// </summary>
    public bool NeverDispose;

    /// <summary>
    /// Reads _sgraphics, so it can run the getter's clean-up path. In GL mode the text shows the
    /// low 16 bits of the surface and canvas handles in hex; a handle of 0x1234ABCD shows as ABCD.
    /// </summary>
    public override string ToString()
    {
        if (_sgraphics == _glGraphics)
        {
            String glSurfaceID = "#" + (_glSurface.Handle.ToInt64() & 0xFFFF).ToString("X");
            String glGCanvasID = (_glGraphics.Handle.ToInt64() & 0xFFFF).ToString("X");
            return "Graphics[GLSurface]" + glSurfaceID + " : " + glGCanvasID;
        }
        return "Graphics[Bitmap]";
    }

    /// <summary>
    /// Binds to the GL surface the bitmap now holds. From here on, IsGLMode and therefore
    /// _sgraphics follow the bitmap's GL clean flag.
    /// </summary>
    public void _OnBitmapGetsGL()
    {
        _glSurface = _srcBitmap.__GLSurface;
        _glGraphics = _glSurface.Canvas;
        _usesGL = true;
    }

    // Can be from the Backbuffer-Db _solidbuffer.Canvas,
    // or the SKGL surface-canvas.
    internal SKCanvas _sgraphics
    {
        // Picks the target for every draw call in this class. GL mode needs a GL canvas and a
        // GL-clean bitmap. Otherwise the CPU canvas is returned, and if the bitmap's CPU side is
        // not clean the getter logs a coding error and brings it up to date with EnsureBitmapClean
        // first, so the drawing lands on current pixels.
        get
        {
            if (IsGLMode)
            {
                // Precondition at the caller to ensure canvas initialized already.
                if (!_srcBitmap.IsGLClean)
                {
                    Log.CodingError("_sgraphics swapping to GL context at inappropriate time");
                    _srcBitmap.EnsureGLClean("GetGraphics-GL");
                }
                return _glGraphics;
            }
            else
            {
                if (!_srcBitmap.IsBitmapClean)
                {
                    Log.CodingError("_sgraphics swapping to Bitmap context at inappropriate time");
                    _srcBitmap.EnsureBitmapClean("GetGraphics-CPU");
                }
                return __sgraphics;
            }
        }
    }

    /// <summary>
    /// True only while a GL canvas exists and the bitmap reports its GL side clean, so the same
    /// instance can move between modes as the bitmap's flags change.
    /// </summary>
    public bool IsGLMode => _glGraphics != null && _srcBitmap.IsGLClean;

    public SKCanvas GLCanvas => _glGraphics;

    /// <summary>
    /// Built on first access with the IsGLMode value at that moment and kept afterwards.
    /// </summary>
    internal iSKCanvas iGLCanvas => _iGLCanvas ?? (_iGLCanvas = new iSKCanvas(GLCanvas, IsGLMode));

    internal SKCanvas Canvas => _sgraphics;

    /// <summary>
    /// Like iGLCanvas, but wraps whichever canvas _sgraphics returned on first access.
    /// </summary>
    internal iSKCanvas iCanvas => _iCanvas ?? (_iCanvas = new iSKCanvas(Canvas, IsGLMode));

    /// <summary>
    /// Returns the bitmap's registered Graphics when it is still live, adding one reference unless
    /// it is marked NeverDispose. A registered but disposed instance is unhooked, and a new one is
    /// built from a fresh CPU canvas and the bitmap's current GL surface, if any.
    /// </summary>
    public static Graphics FromImage(Bitmap b)
    {
        if (b.__G != null)
        {
            if (b.__G.IsDisposed)
            {
                // Some has disposed of this Graphics, since the Bitmap referencing it.
                // (But who? - too late to know.)
                // So we throw away former native (SKA) data, since the current Graphics
                // instance object no longer exists.
                b.SetGraphics(null);
            }
            else
            {
                if (b.__G.NeverDispose)
                {
                    Log.CodingError("Graphics.Dispose() attempted on one that should never be disposed.");
                }
                else
                {
                    // This is necessary since we never dispose Images that are themselves
                    // bound to Graphics (FromImage), nor use `using()` contexts, so there
                    // are scenarios where we really cannot just pick the stale item without
                    // any increment-recount.  (Those cases needing reference addref etc.)
                    b.__G.RefCount++;
                }
                // Each caller that gets this shared instance must Dispose it once, or the count
                // never reaches zero.
                return b.__G;
            }
        }
        return new Graphics(
                skCanvas: new SKCanvas(b.__sbitmap),
                glSurface: b.__GLSurface,
                srcBitmap: b);
    }

    /// <summary>
    /// Starts with one reference for the creator; glSurface may be null, which leaves the instance
    /// in CPU mode.
    /// </summary>
    public Graphics(SKCanvas skCanvas, SKSurface glSurface, Bitmap srcBitmap)
    {
        RefCount = 1;

        _srcBitmap = srcBitmap;

        // Needed for png-tile overlay images, such as Weather loads.
        __sgraphics = skCanvas;
        _glSurface = glSurface;
        _glGraphics = glSurface?.Canvas;
        _usesGL = _glGraphics != null;

        // Registration is what lets later FromImage calls on the same bitmap find and reuse this
        // instance.
        srcBitmap.SetGraphics(this);
    }

    public int RefCount { get; private set; }

    //# {{{ SetClipRegion ()
    public void SetClipRegion(Rectangle area)
    {
        _SetClipRegion(area);
        _sgraphics.Save();
        _sgraphics.ClipRect(area.ToSK());
    }
    void _SetClipRegion(Rectangle area)
    {
    }
    //# }}}

    //# {{{ ClearClipRegion ()
    public void ClearClipRegion()
    {
        _sgraphics.Restore();
    }

    /// <summary>
    /// Paint shared by every instance for image draws. Its Color alpha carries the opacity, and
    /// callers lock it while they change the colour and put it back to black.
    /// </summary>
    static SKPaint _drawImagePaint = new SKPaint() {
        BlendMode = SKBlendMode.SrcOver,
        FilterQuality = SKFilterQuality.Low,
    };

    /// <summary>
    /// Same as _drawImagePaint but without filtering, for exact pixel copies.
    /// </summary>
    static SKPaint _drawImagePaint_NoFilter = new SKPaint() {
        BlendMode = SKBlendMode.SrcOver,
        FilterQuality = SKFilterQuality.None,
    };

    /// <summary>
    /// Applies a gray Darken colour filter, masked with DstIn, drawn with SrcATop.
    /// </summary>
    static SKPaint _drawImagePaintDarken = new SKPaint() {
        IsAntialias = true,
        BlendMode = SKBlendMode.SrcATop,
        FilterQuality = SKFilterQuality.Low,
        // Maybe look into how this affects color mixing?
        ImageFilter = SKImageFilter.CreateBlendMode(SKBlendMode.DstIn,
            SKImageFilter.CreateColorFilter(
                SKColorFilter.CreateBlendMode(SKColors.Gray, SKBlendMode.Darken))),
    };

    public void DrawImage(SKBitmap sourceBitmap, Point destOrigin, float angleRad, float zoomFactor, uint opacity100)
    {
        DrawImage(sourceBitmap, destOrigin.ToSK(), angleRad, zoomFactor, opacity100);
    }

    public void DrawImage(SKBitmap sourceBitmap, SKPoint destOrigin, float angleRad, float zoomFactor, uint opacity100)
    {
        // Wraps the bitmap in an SKImage and uses the centred, zoomed draw below.
        DrawImage(SKImage.FromBitmap(sourceBitmap), destOrigin, angleRad, zoomFactor, opacity100);
    }

    /// <summary>
    /// Draws srcImg centred on destOrigin, scaled by zoomFactor and rotated by angleRad around that
    /// origin. A 200x100 image at zoom 2 and origin (300,200) gives halfZoomed 1, dw2 200, dh2 100,
    /// so the destination is (100,100)-(500,300).
    /// </summary>
    public void DrawImage(SKImage srcImg, SKPoint destOrigin, float angleRad, float zoomFactor, uint opacity100)
    {
        bool willRotate = angleRad != 0;
        bool willOpacify = opacity100 < 100;
        lock (_drawImagePaint) {
            try
            {
                // Opacity is given as 0-100; 50 becomes 50*2.55=127.5 and is cast down to 127.
                // Values below 5 draw nothing. 100 and above leave the paint opaque.
                if (willOpacify == true)
                {
                    if (opacity100 < 5)
                    {
                        return;
                    }
                    byte opacity255 = (byte)((float)opacity100 * 2.55f);
                    _drawImagePaint.Color = new SKColor(0, 0, 0, opacity255);
                }
                if (willRotate == true)
                {
                    _sgraphics.RotateRadians(angleRad, destOrigin.X, destOrigin.Y);
                }
                var sourceImgRect = iRect.CreateLTRB(0, 0, srcImg.Width, srcImg.Height);
                float halfZoomed = 0.5f * zoomFactor;
                float dw2 = halfZoomed * sourceImgRect.Width;
                float dh2 = halfZoomed * sourceImgRect.Height;
                var l = destOrigin.X - dw2;
                var t = destOrigin.Y - dh2;
                var r = destOrigin.X + dw2;
                var b = destOrigin.Y + dh2;
                var destRect = iRect.CreateLTRB(l, t, r, b);
                _sgraphics.DrawImage(srcImg, sourceImgRect, destRect, _drawImagePaint);
            }
            finally
            {
                // Runs on every exit, including the early return, so the shared paint always goes
                // back to opaque black.
                if (willOpacify == true)
                {
                    _drawImagePaint.Color = SKColors.Black;
                }
                if (willRotate == true)
                {
                    // ResetMatrix sets the identity, so any transform the canvas had before this
                    // call is cleared too, not only the rotation.
                    _sgraphics.ResetMatrix(); // Degenerate from SetMatrix(), but not Rotate().
                }
            }
        }
    }

    /// <param name="useFilter">Pass false for exact 1-to-1 raster, e.g., in OpenGL for history-lines.</param>
    public void DrawSurfaceGL(SKSurface sourceSurface, SKSizeI surfaceSize,
        Point destOrigin, float angleRad, float zoomFactor, uint opacity100, bool useFilter = true)
    {
        DrawSurfaceGL(sourceSurface, surfaceSize, destOrigin.ToSK(), angleRad, zoomFactor, opacity100, useFilter);
    }

    /// <summary>
    /// Draws a whole surface onto GLCanvas, not _sgraphics, centred on destOrigin with the same
    /// zoom and opacity rules as DrawImage. Here the rectangle is reached by moving the matrix and
    /// drawing at (0,0). With no try/finally, the early return below comes before any change to the
    /// matrix or paint.
    /// </summary>
    public void DrawSurfaceGL(SKSurface sourceSurface, SKSizeI surfaceSize,
        SKPoint destOrigin, float angleRad, float zoomFactor, uint opacity100, bool useFilter = true)
    {
        bool willRotate = angleRad != 0;
        bool willOpacify = opacity100 < 100;
        // The paint that gets chosen is also the lock object, so filtered and unfiltered draws do
        // not block each other.
        SKPaint dip = useFilter ? _drawImagePaint : _drawImagePaint_NoFilter;
        lock (dip) {
            if (willOpacify == true)
            {
                if (opacity100 < 5)
                {
                    return;
                }
                byte opacity255 = (byte)((float)opacity100 * 2.55f);
                dip.Color = new SKColor(0, 0, 0, opacity255);
            }
            var can = GLCanvas;
            var sourceImgRect = iRect.CreateLTRB(0, 0, surfaceSize.Width, surfaceSize.Height);
            float halfZoomed = 0.5f * zoomFactor;
            float dw2 = halfZoomed * sourceImgRect.Width;
            float dh2 = halfZoomed * sourceImgRect.Height;
            var l = destOrigin.X - dw2;
            var t = destOrigin.Y - dh2;
            var r = destOrigin.X + dw2;
            var b = destOrigin.Y + dh2;
            var destRect = iRect.CreateLTRB(l, t, r, b);
            // We don't want scaling to alter our matrix for rotation, so we:
            //   * Translate first.
            //   * Scale last.
            if (willRotate == false)
            {
                can.Translate(l, t);
            }
            else
            {
                can.RotateRadians(angleRad, destOrigin.X, destOrigin.Y);
                can.Translate(l, t);
            }
            // Scale comes after translate, so the surface's own (0,0) lands on (l,t) and it spans
            // zoomFactor times its size. Scaling first would also scale the offset.
            can.Scale(zoomFactor);

            can.DrawSurface(sourceSurface, 0, 0, dip);

            if (willOpacify == true)
            {
                dip.Color = SKColors.Black;
            }
            // Resets the matrix to identity, clearing the rotation, translation and scale set
            // above.
            can.ResetMatrix();
        }
    }

    /// <summary>
    /// A null bitmap returns without drawing. The whole source bitmap is stretched into the given
    /// rectangle.
    /// </summary>
    public void DrawImage(Bitmap sourceBitmap, int x, int y, int width, int height, bool doAssertion = true)
    {
        if (sourceBitmap == null)
            return;

        SKRect destRect = iRect.Create(x, y, width, height);

        // Does this need locked-access?  Strange to see paint properties mutating..
        lock (_drawImagePaint) {
            _sgraphics.DrawBitmap(sourceBitmap._sbitmap, destRect, _drawImagePaint);
        }
    }

    public void DrawImage(Bitmap b, Rectangle destRect, bool doAssertion = true)
    {
        DrawImage(b, destRect.X, destRect.Y, destRect.Width, destRect.Height, doAssertion: doAssertion);
    }

    /// <summary>
    /// Copies srcRect from the bitmap at its original size to (x,y); units is not used.
    /// </summary>
    public void DrawImage(Bitmap b, int x, int y, Rectangle srcRect, GraphicsUnit units, bool doAssertion = true)
    {
        if (b == null)
        {
            Log.CodingError("SKGpx.DrawImage() - null bitmap");
        }
        lock (_drawImagePaint) {
            _sgraphics.DrawBitmap(b._sbitmap, srcRect.ToSK(), iRect.Create(x, y, srcRect.Width, srcRect.Height), _drawImagePaint);
        }
    }

    /// <summary>
    /// Draws the bitmap unscaled with its top-left corner at (x,y).
    /// </summary>
    public void DrawImage(Bitmap b, int x, int y, bool doAssertion = true)
    {
        lock (_drawImagePaint) {
            var paint = _drawImagePaint;
            _sgraphics.DrawBitmap(b._sbitmap, new SKPoint(x, y), paint);
        }
    }

    public void DrawImage(Bitmap b, Rectangle destRect, Rectangle srcRect, GraphicsUnit units, bool doAssertion = true)
    {
        lock (_drawImagePaint) {
            _sgraphics.DrawBitmap(b._sbitmap, srcRect.ToSK(), destRect.ToSK(), _drawImagePaint);
        }
    }

    public void DrawRectangle(iPen._Pen pen, int x, int y, int width, int height)
    {
        _sgraphics.DrawRect(x, y, width, height, pen.Paint);
    }

    public void DrawRectangle(iPen._Pen pen, Rectangle rect)
    {
        _sgraphics.DrawRect(rect.ToSK(), pen.Paint);
    }

    public void DrawRectangle(iPen._Pen pen, SKRect rect)
    {
        _sgraphics.DrawRect(rect, pen.Paint);
    }

    public void FillRectangle(iBrush._SolidBrushStub brush, Rectangle rect)
    {
        _sgraphics.DrawRect(rect.ToSK(), brush.Paint);
    }

    public void FillRectangle(iBrush._SolidBrushStub brush, SKRect rect)
    {
        _sgraphics.DrawRect(rect, brush.Paint);
    }

    public void FillRectangle(iBrush._SolidBrushStub brush, int x, int y, int width, int height)
    {
        _sgraphics.DrawRect(x, y, width, height, brush.Paint);
    }

    /// <summary>
    /// Converts a bounding box to centre and radii with integer halving, so odd sizes lose half a
    /// pixel: width 5 at x 10 gives radius 2 and centre 12.
    /// </summary>
    public void FillEllipse(iBrush._SolidBrushStub brush, int x, int y, int width, int height)
    {
        int r0x = width >> 1;
        int r0y = height >> 1;
        var x0 = x + r0x;
        var y0 = y + r0y;
        _sgraphics.DrawOval(x0, y0, r0x, r0y, brush.Paint);
    }

    /// <summary>
    /// Float version of the box-to-centre conversion; width 5 at x 10 gives radius 2.5 and centre
    /// 12.5.
    /// </summary>
    public void FillEllipse(iBrush._SolidBrushStub brush, float x, float y, float width, float height)
    {
        float r0x = 0.5f * width;
        float r0y = 0.5f * height;
        var x0 = x + r0x;
        var y0 = y + r0y;
        _sgraphics.DrawOval(x0, y0, r0x, r0y, brush.Paint);
    }

    public void FillEllipse(iBrush._SolidBrushStub brush, Rectangle rect)
    {
        _sgraphics.DrawOval(rect.ToSK(), brush.Paint);
    }

    public void DrawEllipse(iPen._Pen pen, Rectangle rect)
    {
        _sgraphics.DrawOval(rect.ToSK(), pen.Paint);
    }

    public void DrawEllipse(iPen._Pen pen, SKRect rect)
    {
        _sgraphics.DrawOval(rect, pen.Paint);
    }

    public void DrawFillEllipse(SKPaint paint, SKRect rect)
    {
        _sgraphics.DrawOval(rect, paint);
    }

    public void DrawEllipse(iPen._Pen pen, int x, int y, int width, int height)
    {
        int r0x = width >> 1;
        int r0y = height >> 1;
        var x0 = x + r0x;
        var y0 = y + r0y;
        _sgraphics.DrawOval(x0, y0, r0x, r0y, pen.Paint);
    }

    public void DrawEllipse(iPen._Pen pen, float x, float y, float width, float height)
    {
        float r0x = 0.5f * width;
        float r0y = 0.5f * height;
        var x0 = x + r0x;
        var y0 = y + r0y;
        _sgraphics.DrawOval(x0, y0, r0x, r0y, pen.Paint);
    }

    public void SKFillPolygon(iBrush._SolidBrushStub brush, SKPath path)
    {
        _sgraphics.DrawPath(path, brush.Paint);
    }

    /// <summary>
    /// Closes the point list through GetSKPts, and AddPoly is told not to close it again.
    /// </summary>
    public void FillPolygon(iBrush._SolidBrushStub brush, Point[] points)
    {
        using (var path = new SKPath())
        {
            path.AddPoly(GetSKPts(points, true), false);
            _sgraphics.DrawPath(path, brush.Paint);
        }
    }

    //# {{{ DrawLine ()
    /// <summary> Modern Native func </summary>
    internal void DrawLine(iPen._Pen pen, Point p1, Point p2)
    {
        _sgraphics.DrawLine(p1.X, p1.Y, p2.X, p2.Y, pen.Paint);
    }

    /// <summary> Classic GDI func </summary>
    public void DrawLine(iPen._Pen pen, int x1, int y1, int x2, int y2)
    {
        _sgraphics.DrawLine(x1, y1, x2, y2, pen.Paint);
    }

    static Time s_EarliestCheckWarning;

    /// <summary>
    /// Skips zero-length lines. The warning is logged at most once every 300 ms of application time
    /// across all instances, because s_EarliestCheckWarning is static.
    /// </summary>
    public void DrawLine_Checked(iPen._Pen pen, float x1, float y1, float x2, float y2)
    {
        if (x1 == x2 && y1 == y2)
        {
            // Ignore zero-length line.
            if (Time.ApplicationTime > s_EarliestCheckWarning)
            {
                s_EarliestCheckWarning = Time.ApplicationTime + Time.FromMilliseconds(300);	// Keep spam down.
                Log.Warn("Skip drawing zero-length line.");
            }
            return;
        }
        _sgraphics.DrawLine(x1, y1, x2, y2, pen.Paint);
    }

    public void DrawLine(iPen._Pen pen, float x1, float y1, float x2, float y2)
    {
        _sgraphics.DrawLine(x1, y1, x2, y2, pen.Paint);
    }

    public void DrawLines(SKPaint paint, SKPoint[] points, bool closePoly = false)
    {
        iSKCanvas._DrawPoints(_sgraphics, points, paint);
    }

    public void DrawLines(iPen._Pen pen, SKPoint[] points, bool closePoly = false)
    {
        iSKCanvas._DrawPoints(_sgraphics, points, pen.Paint);
    }

    public void DrawLines(iPen._Pen pen, Point[] points, bool closePoly = false)
    {
        iSKCanvas._DrawPoints(_sgraphics, GetSKPts(points, closePoly), pen.Paint);
    }

    public void DrawLines(iPen._Pen pen, SKPoint[] points)
    {
        iSKCanvas._DrawPoints(_sgraphics, points, pen.Paint);
    }
    //# }}}

    public void SKDrawPolygon(iPen._Pen pen, SKPath path)
    {
        _sgraphics.DrawPath(path, (SKPaint)pen);
    }

    public void SKDrawPolygon(SKPaint paint, SKPath path)
    {
        _sgraphics.DrawPath(path, paint);
    }

    /// <summary>
    /// Converts without closing; DrawPointsClosed is left to close the outline.
    /// </summary>
    public void DrawPolygon(iPen._Pen pen, Point[] points)
    {
        // Existing/Reliable implementation:
        iSKCanvas.DrawPointsClosed(_sgraphics, GetSKPts(points), pen.Paint);
    }

    //# {{{ GetSKPts(..) : Array-convert
    public static SKPoint[] GetSKPts(Point[] points, bool closePoly = false)
    {
        if (closePoly && points.Length > 0 && points[points.Length-1] == points[0])
        {
            // Don't connect points twice.  :-)
            closePoly = false;
        }
        int len = points.Length;
        var skPoints = new SKPoint[len + (closePoly ? 1 : 0)];
        for (int i = 0; i < len; i++)
        {
            var npt = points[i];
            skPoints[i] = new SKPoint(npt.X, npt.Y);
        }
        if (closePoly)
        {
            skPoints[len] = skPoints[0];
        }
        return skPoints;
    }
    //# }}}

    [Conditional("DEBUG")]
    void _ValidateGLThread()
    {
        if (IsGLMode)
        {
            if (!SKGLRenderer.IsGLThreadAndRenderingNow)
            {
                Log.ErrorLimited("GL SKIA Op by non-GL Thread!");
            }
        }
    }

    public void Clear(Color c)
    {
        _sgraphics.Clear(c.ToSK());
    }

    public void Flush()
    {
        // The null check applies to the getter's result; the getter itself still runs its mode
        // checks.
        _sgraphics?.Flush();
    }

    //# {{{ IDisposable members
    public bool IsDisposed { get; private set; }

    //# {{{ Dispose(), IsDisposed
    public void Dispose()
    {
        Dispose(false);
    }

    /// <param name="forced">true=Unsafe release(reclaim) of reference</param>
    public void Dispose(bool forced)
    {
        if (NeverDispose)
        {
            Log.CodingError("Graphics.Dispose() attempted on one that should never be disposed.");
            return;
        }

        if (IsDisposed)
        {
            return;
        }

        // Decrement internal refCount;
        RefCount--;
        if (RefCount > 0 && forced == false)
        {
            return;
        }

        IsDisposed = true;
        // Unhooks only when the bitmap still points to this instance, so a newer Graphics on that
        // bitmap is left registered.
        if (_srcBitmap?.__G == this)
        {
            // Graphics object owns a Bitmap's Graphics reference.  We need to null that.
            _srcBitmap.SetGraphics(null);
        }
        // It's not clear that we hold any other managed objects or ref-counted-stuff that we
        // need to release, that we wouldn't resolve just using GC.  However, it's so much
        // easier to do this for memory-alloc concerns with native items.
        SKGLRenderer.ExecuteBeforeNextRender("Graphics.Dispose", _Dispose);
    }

    /// <summary>
    /// Frees only the CPU canvas; the GL surface and its canvas come from the bitmap and are not
    /// disposed here.
    /// </summary>
    void _Dispose()
    {
        __sgraphics?.Dispose();
        __sgraphics = null;
    }
    //# }}}

    void IDisposable.Dispose()
    {
        Dispose();
    }
    //# }}}

    public static GraphicsUnit GetNativeGraphicsUnit(GraphicsUnit gu)
    {
        return gu;
    }
}
