/*
 * Wraps a SkiaSharp CPU bitmap and an optional GPU surface behind a System.Drawing-style Bitmap
 * API, and uses dirty flags to track which of the two copies holds current pixels. Reading the CPU
 * bitmap through _sbitmap runs EnsureBitmapClean, which reads GPU pixels back when the CPU copy is
 * stale. Asking for the surface runs EnsureGLClean, which creates the surface if needed and draws
 * the CPU pixels onto it. Pixel locks hand out BitmapData objects that reference-count rectangular
 * regions under one root. Disposal is queued to run before the next render, and static loaders
 * decode files and streams into a chosen alpha type.
 */
using lorriRo;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace lorriRo
{
    /// <summary>
    /// Every constructor and method here has an empty body, so creating, playing or stopping a
    /// player has no effect.
    /// </summary>
    public class SoundPlayer
    {
        public SoundPlayer(string filename)
        {
        }

        public SoundPlayer(Stream stream)
        {
        }

        public void Play()
        {
        }
        public void Stop()
        {
        }
    }
}

//! This class is a stitching together of lorriRo._bitmap and System.Drawing.Bitmap
public class Bitmap : IBitmap, IDisposable
{
    /// <summary>
    /// Cached immutable image built from the CPU bitmap by EnsureSKImage. A refresh replaces it and
    /// disposes the previous image.
    /// </summary>
    internal SkiaSharp.SKImage _skImage;
    public byte SkImageDirtyCount;
    private const string NULL = "NULL";
    /// <summary>
    /// A non-null value means the cached SKImage counts as stale, and IsImageDirty reads it. It
    /// starts non-null, so a new bitmap counts as dirty until EnsureSKImage first builds an image.
    /// </summary>
    internal string _skImageReason = "NULL";
    public readonly object LockWait = new object();
    public bool IsDirty;

    /// <summary>
    /// Rebuilds only when refresh is true, or when no image exists yet and a CPU bitmap is present.
    /// A dirty reason alone does not cause a rebuild while an image is cached. The new image is
    /// built before the old one is disposed, and then the reason is cleared.
    /// </summary>
    public SkiaSharp.SKImage EnsureSKImage(bool refresh = false)
    {
        if (refresh || (_skImage == null && _sbitmap != null))
        {
            var d = _skImage;
            // Reading _sbitmap goes through EnsureBitmapClean, so GPU pixels may be copied back to
            // the CPU bitmap before the image is built.
            _skImage = SkiaSharp.SKImage.FromBitmap(_sbitmap);
            d?.Dispose();
            MarkImageClean();
        }
        return _skImage;
    }

    public bool IsExpectedToStayClean { get => false; set { } }

    public bool IsImageDirty => _skImageReason != null;

    public void MarkImageDirty(string reason)
    {
        // _dirtyCount is a byte, so it wraps to 0 after 255 marks.
        _dirtyCount++;
        _skImageReason = reason;
    }

    public void MarkImageClean()
    {
        _skImageReason = null;
    }

    //! Our Skia bitmap
    internal SkiaSharp.SKBitmap ___sbitmap;
    private bool  _isSBitmapDirty;     //!< Is our bitmap dirty (GL is not dirty)

    // For faster access
    private ushort _width;
    /// <summary>
    /// Width and height are cached as ushort by the __sbitmap setter, so a dimension above 65535 is
    /// truncated by the cast.
    /// </summary>
    private ushort _height;
    /// <summary>
    /// GPU surface created lazily by _CreateGL. It is null until EnsureGLClean or a CreateGL
    /// factory makes one.
    /// </summary>
    internal SkiaSharp.SKSurface __GLSurface;
    /// <summary>
    /// Incremented once per copy in _DoGLSwap and set back to zero by ResetContextSwapCount.
    /// </summary>
    internal int _ContextSwapCount;
    private bool _isDisposed;
    private byte _dirtyCount;

    /// <summary>
    /// The lock counts as held while application time is before this value. _GetLock sets it 4000
    /// ms ahead, and ReleaseLock resets it to Zero once no reasons remain.
    /// </summary>
    private lorriRo.Time _glLockExpiration;
    /// <summary>
    /// Distinct reasons currently holding the lock. Its size is the lock count used by ReleaseLock.
    /// </summary>
    private List<object> _glLockReasons;
    
    //! Returns true if okay to continue
    public bool GetLock(object reason)
    {
        // Runs _GetLock through Lock.Execute, guarded by the LockWait object, and returns whatever
        // Execute reports.
        return lorriRo.Lock.Execute(LockWait, "Bitmap.GetLock", 40, () => 
        {
            _GetLock(reason);
        });
        
        // As this is a GL object - no thread contention is allowed, but it can be locked.....
    }

    private void _GetLock(object reason)
    {
        // Yields with a zero sleep until an earlier holder's lock ends, either because every
        // reason was released or because its expiry time passed.
        while (IsLockedGL)
        {
            lorriRo.Utilities.ThreadSleep(0);
        }

        _glLockExpiration = lorriRo.Time.ApplicationTime + lorriRo.Time.FromMilliseconds(4000); // Enough time for the GL to expire?

        if (_glLockReasons == null)
            _glLockReasons = new List<object>();
        // A duplicate reason is stored only once, so a single release with that reason removes it.
        if (!_glLockReasons.Contains(reason))
            _glLockReasons.Add(reason);
    }

    public bool ReleaseLock(object reason, bool all = false)
    {
        // Nothing is held, so this returns true at once without touching the expiry.
        if (_glLockCount == 0)
            return true;

        if (all)
            _glLockReasons.Clear();
        else
            _glLockReasons.Remove(reason);

        // Example: with reasons {A, B}, releasing A leaves B and keeps the expiry, so the method
        // returns true while inside the window. Releasing B then empties the list, resets the
        // expiry and returns false.
        if (_glLockReasons.Count == 0)
            _glLockExpiration = lorriRo.Time.Zero;
        return IsLockedGL;
        // As this is a GL object - no thread contention is allowed, but it can be locked.....
    }

    public bool IsLockedGL => lorriRo.Time.ApplicationTime < _glLockExpiration;
    private int _glLockCount => _glLockReasons?.Count ?? 0;

    public const SkiaSharp.SKColorType SKColorFormat = SkiaSharp.SKColorType.Rgba8888;
    public const bool UseSkia = true;

    public static bool IsGLThread => lorriRo.SKGLRenderer.IsGLThread;
    /// <summary>
    /// True when this bitmap is not GL-only or when running on the GL thread. IsWrongThread is its
    /// negation, and OnDispose uses it.
    /// </summary>
    private bool CheckThread => !IsGLOnly || lorriRo.SKGLRenderer.IsGLThread;
    private bool IsWrongThread => IsGLOnly && !lorriRo.SKGLRenderer.IsGLThread;

    private void _AssertGL(string reason, string subReason = null)
    {
        // Logs whenever the caller is off the GL thread, whatever IsGLOnly is. _AssertThread logs
        // only for GL-only bitmaps.
        if (IsGLThread)
            return;

        if (subReason != null)
            reason += " - " + subReason;
        lorriRo.Log.AssertP(false, "SKBM-Not GL Thread!: {0}, {1}, {2}", IsGLOnly, Name, reason);
    }

    private void _AssertThread(string reason)
    {
        if (IsGLOnly && !IsGLThread)
            lorriRo.Log.AssertP(false, "SKBM-Not GL Thread2!: {0}, {1}", Name, reason);
    }




    private void _InvokeGL(string reason, Action action)
    {
        // Queues the action on the renderer so that it runs before the next render.
        lorriRo.SKGLRenderer.ExecuteBeforeNextRender(reason, action);
    }

    //! The context for this
    public static SkiaSharp.GRContext GRContext { get; set; }

    //! Create a copy from a Bitmap
    public static Bitmap CreateGL(SkiaSharp.GRContext glContext, Bitmap bitmap, SkiaSharp.SKAlphaType alphaType = SkiaSharp.SKAlphaType.Unpremul)
    {
        // The pixels are copied, so the new Bitmap owns separate CPU memory. It then gets a GL
        // surface of the source's size.
        var r = new Bitmap(bitmap.CloneSBitmap());
        r._CreateGL("CreateFromBitmap", bitmap.Width, bitmap.Height, glContext, alphaType);
        return r;
    }

    //! Create a bitmap, meant for GL purposes only - It uses dest alpha type
    public static Bitmap CreateGL(string reason, int width, int height, SkiaSharp.GRContext glContext = null, SkiaSharp.SKAlphaType alphaType = SkiaSharp.SKAlphaType.Unpremul)
    {
        // The CPU bitmap always uses DstAlphaType here. The alphaType argument is only passed on
        // to _CreateGL.
        var r = new Bitmap(width, height, lorriRo.Bitmaps.PixelFormat, DstAlphaType);
        r._CreateGL(reason, width, height, glContext, alphaType);
        return r;
    }

    //! Meant to do a soft reset of the GL
    public void RefreshGL()
    {
        _CreateGL("RefreshGL", Width, Height, GRContext, AlphaType);
    }

    private bool _CreateGL(string reason, int width, int height, SkiaSharp.GRContext glContext, SkiaSharp.SKAlphaType alphaType = SkiaSharp.SKAlphaType.Unpremul)
    {
        // Once set, this makes _AssertThread and OnDispose require the GL thread for this bitmap.
        IsGLOnly = true;
        _AssertGL(nameof(_CreateGL), reason);

        // The surface is requested as Unpremul, which CreateSurface turns into Premul. Marking GL
        // clean right after means the new surface counts as current.
        __GLSurface = CreateSurface(reason, width, height, glContext, SkiaSharp.SKAlphaType.Unpremul);
        _isGLDirty = false;
        return __GLSurface != null;
    }

    public static SkiaSharp.SKSurface CreateSurface(string reason, int width, int height, 
        SkiaSharp.GRContext glContext = null, SkiaSharp.SKAlphaType alphaType = SkiaSharp.SKAlphaType.Unpremul)
    {
        // Picks a context. A given context becomes the shared GRContext if none is set yet, and
        // without a given context the shared one is used. With neither, the method logs and
        // returns null.
        if (glContext != null)
        {
            if (GRContext == null && glContext != null)
            {
                GRContext = glContext;
                lorriRo.Log.Warn("SKBitmap." + nameof(CreateSurface) + "() - Set GRContext: {0}, {1}x{2}, {3}", reason, width, height, alphaType);
            }
        }
        else
            glContext = GRContext;

        if (glContext == null)
        {
            lorriRo.Log.CodingError($"_CreateGL - no context yet!: {reason}, {width}x{height}, {alphaType}");
            return null;
        }


        // Example: an Unpremul request yields a Premul surface, while Premul and Opaque requests
        // pass through unchanged.
        if (alphaType == SkiaSharp.SKAlphaType.Unpremul)
            alphaType = SkiaSharp.SKAlphaType.Premul;

        var imageInfo = new SkiaSharp.SKImageInfo(width, height, SKColorFormat, alphaType);

        // The surface is created on the static GRContext, with false as the budgeted flag.
        return SkiaSharp.SKSurface.Create(GRContext, false, imageInfo);
    }

    public PixelFormat PixelFormat => lorriRo.Bitmaps.PixelFormat;
    /// <summary>
    /// Reads the raw CPU bitmap, so no GPU readback is triggered.
    /// </summary>
    public Size Size => new Size(__sbitmap.Width, __sbitmap.Height);

    internal void _OnBitmapCreated()
    {
        var b = __sbitmap;
        // Counts allocated pixels in units of 1024. For example, 1920x1080 is 2,073,600 pixels,
        // and shifted right by 10 that gives 2025.
        BitmapPixelsAllocated += (b.Width * b.Height) >> 10;
        BitmapsCreated++;
    }

    internal lorriRo.iSKCanvas GetiCanvas()
    {
        return GetGraphics().iCanvas;
    }

    internal SkiaSharp.SKCanvas GetCanvas()
    {
        return GetGraphics().Canvas;
    }

    internal Graphics GetGraphics()
    {
        // One Graphics is created on first use and cached. SetGraphics and OnDispose replace it or
        // release it.
        if (__G == null)
        {
            __G = Graphics.FromImage(this);
        }

        return __G;
    }

    internal void SetGraphics(Graphics g)
    {
        // Setting the same instance again is ignored, so the current Graphics is not disposed
        // while still in use.
        if (__G == g)
            return;
        var d = __G;
        __G = g;
        d?.Dispose();
    }

    internal Graphics __G;

    /// <summary>
    /// Read from the raw CPU bitmap without syncing it.
    /// </summary>
    internal SkiaSharp.SKAlphaType AlphaType => __sbitmap.Info.AlphaType;

    public bool IsGLOnly { get; private set; }

    public SkiaSharp.SKBitmap SKBitmap => _sbitmap;

    /// <summary>
    /// Every read runs EnsureBitmapClean. So SKBitmap, EnsureSKImage and BitmapData construction
    /// can trigger a GPU-to-CPU copy, which must happen on the GL thread.
    /// </summary>
    internal SkiaSharp.SKBitmap _sbitmap => EnsureBitmapClean("GetBitmap");

    internal void MarkGLDirty()
    {
        // Runs EnsureBitmapClean, which flags the GL side dirty and pulls GPU pixels into the CPU
        // bitmap when the CPU copy is stale. BitmapData.Scan0 calls this before handing out its
        // pointer.
        EnsureBitmapClean("MarkGLDirty-CleanCPU");
    }

    public bool IsBitmapClean =>  !_isSBitmapDirty;

    //! Attempts to update the SKBitmap if need be.. 
    public SkiaSharp.SKBitmap EnsureBitmapClean(string reason, bool ignoreLockError = false)
    {
        bool lockFailed = false;
        try
        {
            // When GL is not already marked dirty, this is logged and then the flag is set,
            // because CPU access is about to change the pixels.
            if (!_isGLDirty)
            {
                lorriRo.Log.CodingError("SKBitmap.{0}() - made GL dirty!: {1}, {2}", nameof(EnsureBitmapClean), reason, this);
                _isGLDirty = true;
            }

            if (_isSBitmapDirty)
            {
                // With isGL false, the swap leaves the CPU copy clean and the GL side dirty.
                _DoGLSwap(reason, false, _CopyGLToBitmap, ignoreLockError);
            }
        }
        finally
        {
            if (lockFailed)
                ReleaseLock(nameof(EnsureBitmapClean));
        }
        return __sbitmap;
    }

    // Copy __GLSurface => __sbitmap
    private void _CopyGLToBitmap()
    {
        // Reads surface pixels straight into the CPU bitmap's memory, converting to that bitmap's
        // alpha type. The row size is Width*4 for Rgba8888, so a 100-pixel-wide bitmap uses 400
        // bytes per row.
        _AssertGL(nameof(_CopyGLToBitmap) + "()", Name);
        var ptrDest = __sbitmap.GetPixels();
        var imageInfo = new SkiaSharp.SKImageInfo(Width, Height, SKColorFormat, __sbitmap.Info.AlphaType);
        __GLSurface.ReadPixels(imageInfo, ptrDest, __sbitmap.Width * 4, 0, 0);
    }

    /// <summary>
    /// Raw accessor that never syncs. Assigning null keeps the old cached width and height, which
    /// OnDispose relies on when it clears the field.
    /// </summary>
    internal SkiaSharp.SKBitmap __sbitmap
    {
        get { return ___sbitmap; }
        set
        {
            ___sbitmap = value;
            if (value != null)
            {
                _width = (ushort)value.Width;
                _height = (ushort)value.Height;
            }
        }
    }

    //! Get us a GL surface to work with
    internal SkiaSharp.SKSurface _GLSurface => EnsureGLClean("GetGLSurface");

    //! For external invocation to make us dirty
    internal void MarkBitmapDirty()
    {
        // Runs EnsureGLClean with a swap. It creates the surface if needed, copies CPU pixels up,
        // and marks the CPU copy stale.
        EnsureGLClean("MarkBitmapDirty-GLClean", true);
    }

    public bool IsGLClean => !_isGLDirty;

    //! This guy ensures we're glClean, and GL is going to be needed, regardless of actual doSwap value
    internal SkiaSharp.SKSurface EnsureGLClean(string reason, bool doSwap = true, bool ignoreLockError = false)
    {
        bool lockFailed = false;
        try
        {
            // A missing surface is created first. Without a context the result is null and no
            // flags change. Any existing Graphics is then told that a surface now exists.
            if (__GLSurface == null)
            {
                if (!_CreateGL("EnsureGLClean", Width, Height, GRContext))
                    return null;
                __G?._OnBitmapGetsGL();
            }

            if (!_isSBitmapDirty)   // If it's dirty doesn't matter if you need it - no sense in doing this again
            {
                // The caller is taken to be drawing on the GPU, so the CPU copy is marked stale
                // even when no copy happens.
                _isSBitmapDirty = true;
            }

            if (_isGLDirty)
            {

                // With doSwap false, the GL side is declared clean without copying the CPU pixels.
                if (doSwap)
                {
                    _DoGLSwap(reason, true, _CopyBitmapToGL, ignoreLockError);
                }
                else
                    _isGLDirty = false;
            }
        }
        finally
        {
            if (lockFailed)
                ReleaseLock(nameof(EnsureGLClean));
        }
        return __GLSurface;
    }

    // Copy __sbitmap to __GLSurface
    private void _CopyBitmapToGL()
    {
        // Draws the CPU bitmap at the origin onto the surface canvas. This must run on the GL
        // thread.
        _AssertGL(nameof(_CopyBitmapToGL) + "()", Name);
        __GLSurface.Canvas.DrawBitmap(__sbitmap, 0, 0);
    }

    internal void ResetContextSwapCount()
    {
        _ContextSwapCount = 0;
    }

    internal void _DoGLSwap(string reason, bool isGL, Action copyMethod, bool ignoreLockError = false)
    {
        // Asserts the GL thread and logs if the bitmap is locked, unless ignoreLockError is set.
        // It then runs the copy and counts it.
        _AssertGL("_DoGLSwap()- can only be done on GL Thread.", reason);

        if (IsLockedGL && !ignoreLockError)
            lorriRo.Log.CodingError("_DoGLSwap() - should not be called on a locked bitmap");
        copyMethod();
        _ContextSwapCount++;
        if (_ContextSwapCount > 0)
        {
            lorriRo.Log.CodingError("SKBitmap.GLSwaps - not allowed: {0}, {1}", reason, this);
        }
        // After any swap exactly one side is stale. isGL true leaves the GPU copy current and the
        // CPU copy stale, and isGL false does the reverse.
        _isGLDirty = !isGL;
        _isSBitmapDirty = isGL;
    }

    #region Dimensions
    //! visible height
    public int Height => _height;

    //! visible width
    public int Width => _width;

    #endregion

    #region PixelLock

    /// <summary>
    /// Starts true because a new bitmap has no current GPU content, so the first EnsureGLClean
    /// copies the CPU pixels up.
    /// </summary>
    private bool _isGLDirty = true;

    /// <summary>
    /// Each constructor that chains to the private name constructor replaces this value with a
    /// sequence number starting at 1.
    /// </summary>
    public readonly int DebugID = -2;

    /// <summary>
    /// Net count of LockPixels calls minus UnlockPixels calls.
    /// </summary>
    protected int _lockCount;

    private void _UnlockBits()
    {
        try
        {
            // Clears the lock data and pointer only once the count is at or below zero and a lock
            // exists. Otherwise it clamps a negative count to zero and logs. Exceptions are logged
            // and swallowed.
            if (_lockCount <= 0 && _lockedBits != null)
            {
                _lockedBits = null;
                _lockPixels = IntPtr.Zero;
            }
            else
            {
                if (_lockCount < 0)
                    _lockCount = 0;
                lorriRo.Log.CodingError("Bitmap._UnlockBits() - wasn't Locked");
            }
        }
        catch (Exception e)
        {
            lorriRo.Log.ErrorLimited("Bitmap._UnlockBits() - exception: {0}", e);
        }
    }


    public void UnlockPixels()
    {
        UnlockPixels(new Rectangle(0, 0, Width, Height));
    }


    public void UnlockPixels(Rectangle rect)
    {
        try
        {
            _AssertThread(nameof(UnlockPixels));

            // Example: two full-rect locks give the root a reference count of 2. The first unlock
            // drops it to 1, RemoveRef returns false and the lock stays. The second unlock reaches
            // 0, so _UnlockBits clears the lock.
            _lockCount--;
            if (_lockedBits != null && !_lockedBits.RemoveRef(rect))
                return;
            _UnlockBits();
        }
        catch
        {
            // Does nothing... done to make things stable
        }
    }

    //! Allows for locking and unlocking.. Warning, drawing operations are slow on GL based systems while not in locked mode
    public IntPtr LockBits()
    {
        return LockPixels();
    }

    public IntPtr LockPixels()
    {
        return LockPixels(new Rectangle(0, 0, Width, Height));
    }
    protected IntPtr _lockPixels = IntPtr.Zero;
    public IntPtr LockPixels(Rectangle rect)
    {
        try
        {
            _AssertThread(nameof(LockPixels));

            // The first lock creates the root BitmapData and caches its Scan0. Reading Scan0 runs
            // MarkGLDirty, so the CPU pixels are current before use.
            _lockCount++;
            if (_lockedBits == null)
            {
                _lockedBits = new BitmapData(this, rect);
                _lockPixels = _lockedBits.Scan0;
                _lastLockBits = _lockedBits;
            }
            else
            {
                // Later locks add a reference to a matching region or create a child. The pointer
                // returned stays the root's, and only _lastLockBits points at the region object.
                _lastLockBits = _lockedBits.AddRef(rect);
            }
        }
        catch
        {
            // Does not much - made to be stable
        }
        // Exceptions are swallowed, so a failed first lock returns IntPtr.Zero.
        return _lockPixels;
    }
    #endregion

    private BitmapData _lockedBits;
    private BitmapData _lastLockBits;

    public readonly string Name;

    public bool StayLocked;

    public bool IsDisposed { get; private set; }

    public void Dispose()
    {
        // Disposal is flagged at once, but the resources are released by OnDispose, which is
        // queued to run before the next render.
        IsDisposed = true;
        lorriRo.SKGLRenderer.ExecuteBeforeNextRender("Bitmap.Dispose", OnDispose);
    }

    protected virtual void OnDispose()
    {
        // A GL-only bitmap reached off the GL thread logs and requeues itself instead of releasing
        // its resources.
        if (IsWrongThread)
        {
            lorriRo.Log.CodingError("Failed Assertion: Attempted to dispose of GL Bitmap on wrong thread, fixed: {0}", Name);
            _InvokeGL(nameof(OnDispose), OnDispose);
            return;
        }
        try
        {
            // Releases the Graphics, the CPU bitmap and the surface in that order. Any exception
            // is logged, and the bitmap is still marked disposed afterwards.
            __G?.Dispose();
            __G = null;
            __sbitmap?.Dispose();
            __GLSurface?.Dispose();
        }
        catch (Exception e)
        {
            lorriRo.Log.Warn("Exception occurred for Bitmap.Dispose(): {0}", e);
        }
        _isDisposed = true;
        // The setter ignores null, so Width and Height keep their last values after disposal.
        __sbitmap = null;
    }

    /// <summary>
    /// IsDisposed becomes true when disposal is requested, while this one becomes true only after
    /// OnDispose has run.
    /// </summary>
    public bool IsDiposed => _isDisposed;

    #region Constructors

    internal static SkiaSharp.SKBitmap _CreateSKBitmap(int width, int height, SkiaSharp.SKAlphaType alphaType)
    {
        return new SkiaSharp.SKBitmap(width, height, SKColorFormat, alphaType);
    }

    internal static SkiaSharp.SKBitmap _CreateDestSKBitmap(int width, int height, bool isOpaque = false)
    {
        // isOpaque selects Opaque. Otherwise the bitmap uses DstAlphaType, which defaults to
        // Premul.
        return new SkiaSharp.SKBitmap(width, height, SKColorFormat, isOpaque ? SkiaSharp.SKAlphaType.Opaque : DstAlphaType);
    }

    ~Bitmap()
    {
        // Only queues disposal. The release itself still runs later through the render queue.
        if (!IsDisposed)
            Dispose();
    }

    private static int s_NextID = 1;
    private Bitmap(string name)
    {
        Name = name;
        // IDs start at 1 and increase by one for each bitmap built through this constructor.
        DebugID = s_NextID++;
    }
    public Bitmap(Stream stream) : this(stream.Length.ToString())
    {
        // The name is the stream length as text. Decoding uses DstAlphaType, because isSrc
        // defaults to false.
        __sbitmap = SKDecode(stream);
        _OnBitmapCreated();
    }

    public Bitmap(string name, byte[] bytes) : this(name)
    {
        {
            try
            {
                // Uses Skia's default decode rather than the alpha-type path. A null result or an
                // exception is logged and leaves __sbitmap null, and the allocation counters are
                // not updated.
                __sbitmap = SkiaSharp.SKBitmap.Decode(bytes);
                if (__sbitmap == null)
                    lorriRo.Log.Error("SKBitmap.IsJPG - failed to decode: {0}, {1}", bytes.Length, name);
            }
            catch (Exception e)
            {
                lorriRo.Log.Error("SKBitmap.Bytes - Exception on decode: {0}, {1}, {2}", bytes.Length, name, e);
            }
        }
    }

    public Bitmap(string name, Stream stream, bool isJpg) : this(name)
    {
        {
            try
            {
                // Decodes with SrcAlphaType. isJpg appears only in the log messages.
                __sbitmap = SKDecode(stream, true);
                if (__sbitmap == null)
                    lorriRo.Log.Error("SKBitmap.IsJPG - failed to decode: {0}, {1}", isJpg, name);
            }
            catch (Exception e)
            {
                lorriRo.Log.Error("SKBitmap.IsJPG - Exception on decode: {0}, {1}, {2}", isJpg, name, e);
            }
        }
        _OnBitmapCreated();
    }

    //! Create a new bitmap
    public Bitmap(int width, int height) : this(width.ToString() + "x" + height.ToString())
    {
        // The name has the form "WxH", and the bitmap uses DstAlphaType.
        __sbitmap = _CreateDestSKBitmap(width, height);
    }

    public Bitmap(int width, int height, bool isOpaque) : this(width, height, lorriRo.Bitmaps.PixelFormat, isOpaque)
    {
    }


    //! Allow to create from internal Pixel format. 
    public Bitmap(int width, int height, PixelFormat pixelFormat, bool isOpaque = false) : this(width, height, pixelFormat, isOpaque ? SkiaSharp.SKAlphaType.Opaque : DstAlphaType)
    {
    }

    public Bitmap(int width, int height, PixelFormat pixelFormat, SkiaSharp.SKAlphaType alphaType) : this(width.ToString() + "x" + height.ToString()+ ":" + alphaType)
    {
        // Only the configured format or Format32bppArgb is accepted. Any other format is logged
        // and falls back to a DstAlphaType bitmap, and the requested alphaType is not used. The
        // name includes the alpha type, for example "64x32:Premul".
        if (pixelFormat == lorriRo.Bitmaps.PixelFormat || pixelFormat == PixelFormat.Format32bppArgb)
        {
            __sbitmap = _CreateSKBitmap(width, height, alphaType);
        }
        else
        {
            lorriRo.Log.CodingError("SKBitmap. construct() - with unsupported Pixelformat!!!");
            __sbitmap = _CreateDestSKBitmap(width, height);
            _OnBitmapCreated();
            return;
        }
    }

    //! Here's the factory, makes due with what I already know
    public Bitmap(string filepath, bool isSrc = true) : this(filepath, isSrc ? SrcAlphaType : DstAlphaType)
    {
    }

    //! Here's the factory, makes due with what I already know
    public Bitmap(string filepath, SkiaSharp.SKAlphaType alphaType) : this(filepath)
    {
        // The name is the path. A missing or undecodable file leaves __sbitmap null, because
        // LoadBitmapFromFile logs and returns null.
        __sbitmap = LoadBitmapFromFile(filepath, alphaType);
    }

    public static int BitmapsCreated = 0;
    public static int BitmapPixelsAllocated = 0;

    public Color GetPixel(int x, int y)
    {
        // Reads the raw CPU bitmap, with no GPU readback, and reorders the channels into a Color.
        var c = __sbitmap.GetPixel(x, y);
        return Color.FromArgb(c.Alpha, c.Red, c.Green, c.Blue);
    }

    public BitmapData LockBits(Rectangle rect, ImageLockMode mode, PixelFormat format)
    {
        // The mode and format arguments are not used. The returned object is the region-specific
        // BitmapData for rect.
        LockPixels(rect);
        return _lastLockBits;
    }

    public void UnlockBits(BitmapData data)
    {
        // A null data argument unlocks the full bitmap rectangle.
        if (data != null)
            UnlockPixels(data.Rect);
        else
            UnlockPixels();
    }

    public void SetPixel(int x, int y, Color c)
    {
        // Writes the raw CPU bitmap and changes no dirty flags.
        __sbitmap.SetPixel(x, y, new SkiaSharp.SKColor(c.R, c.G, c.B, c.A));
    }

     public void Save(string filename, ImageFormat format)
    {
        // The format argument is not used, and the output is always PNG.
        SaveSKBitampToPNG(__sbitmap, filename);
    }

    public static void SaveSKBitampToPNG(SkiaSharp.SKBitmap skbm, string filename)
    {
        // FileMode.Create makes a new file or truncates an existing one.
        System.IO.Stream s = new System.IO.FileStream(filename, System.IO.FileMode.Create, System.IO.FileAccess.Write);
        skbm.Encode(s, SkiaSharp.SKEncodedImageFormat.Png, 100);
        s.Close();
    }

    //! Useful to create a new image based off one we know exists
    public Bitmap(SkiaSharp.SKBitmap b) : this("SK:" + b.Width.ToString() + "x" + b.Height.ToString())
    {
        // Wraps the given SKBitmap without copying it. This Bitmap then disposes it in OnDispose.
        __sbitmap = b;
    }

    public Bitmap Clone()
    {
        return new Bitmap(CloneSBitmap());
    }

    public SkiaSharp.SKBitmap CloneSBitmap()
    {
        // Makes a deep pixel copy and throws if Copy returns null.
        var r = __sbitmap.Copy();
        if (r == null)
        {
            throw new Exception("failed to clone image");
        }

        return r;
    }

    public static int GetPixelFormatSize(PixelFormat format)
    {
        // Returns the configured bit size whatever format is passed.
        return lorriRo.Bitmaps.PixelFormatBitSize;
    }

    /// <summary>
    /// Replaceable delegates for the stream loaders. The defaults are _DefaultImageLoader and
    /// _DefaultPixelsLoader.
    /// </summary>
    public static Func<Stream, SkiaSharp.SKBitmap> LoadImageFromStream = _DefaultImageLoader;
    public static Func<Stream, lorriRo.Bitmaps.Bitbank, bool> LoadPixelsFromStream = _DefaultPixelsLoader;

    // Uses SrcAlpha unless stated otherwise.
    public static SkiaSharp.SKBitmap SKDecode(Stream stream, bool isSrc = false)
    {
        // With isSrc false, the default, the stream decodes as DstAlphaType.
        return SKDecode(stream, isSrc ? SrcAlphaType : DstAlphaType);
    }

    public static SkiaSharp.SKBitmap SKDecode(Stream stream, SkiaSharp.SKAlphaType alphaType)
    {
        // Returns null after logging when no codec can be made for the stream.
        var codec = SkiaSharp.SKCodec.Create(stream);
        if (codec == null)
        {
            lorriRo.Log.Error("Bitmap.SKDecode() - can't decode file");
            return null;
        }
        var imageInfo = codec.Info;
        // Dropping the colour space and forcing the requested alpha type makes the decoder output
        // pixels in that alpha type without a colour-space conversion.
        imageInfo.ColorSpace = null;
        if (imageInfo.AlphaType != alphaType)
            imageInfo.AlphaType = alphaType;

        return SkiaSharp.SKBitmap.Decode(codec, imageInfo);
    }

    private static SkiaSharp.SKImageInfo _SKImageInfo(SkiaSharp.SKAlphaType alphaType)
    {
        return new SkiaSharp.SKImageInfo() { ColorType = SKColorFormat, AlphaType = alphaType};
    }

    /// <summary>
    /// Mutable static defaults. Changing them affects every later load that picks an alpha type by
    /// isSrc.
    /// </summary>
    public static SkiaSharp.SKAlphaType SrcAlphaType = SkiaSharp.SKAlphaType.Unpremul;
    public static SkiaSharp.SKAlphaType DstAlphaType = SkiaSharp.SKAlphaType.Premul;

    public static SkiaSharp.SKImage LoadImageFromFile(string path, bool isSrc = true)
    {
        try
        {
            var sk = LoadBitmapFromFile(path, isSrc);
            // Converts the decoded bitmap into an SKImage. A failed load or any exception yields
            // null.
            return sk != null ? SkiaSharp.SKImage.FromBitmap(sk) : null;
        }
        catch (Exception e)
        {
            lorriRo.Log.ErrorLimited("LoadImageFromFile() - exception: {0}, {1}", path, e);
            return null;
        }
    }

    public static SkiaSharp.SKBitmap LoadBitmapFromFile(string path, bool isSrc = true)
    {
        return LoadBitmapFromFile(path, isSrc ? SrcAlphaType : DstAlphaType);
    }

    public static SkiaSharp.SKBitmap SKDecode(string path, SkiaSharp.SKAlphaType alphaType = SkiaSharp.SKAlphaType.Unpremul)
    {
        // Loads from a file path and defaults to Unpremul.
        return LoadBitmapFromFile(path, alphaType);
    }


    public static SkiaSharp.SKBitmap LoadBitmapFromFile(string path, SkiaSharp.SKAlphaType alphaType)
    {
        try
        {
            // Opens the file read-only, and the stream is disposed after decoding. A missing file
            // or an I/O exception is logged and returns null.
            using (var sf = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                var result = SKDecode(sf, alphaType);
                if (result == null)
                    lorriRo.Log.Error("Bitmap.SKDecode() - can't decode file: {0}, {1}", path, alphaType);
                return result;
            }
        }
        catch (Exception e)
        {
            lorriRo.Log.ErrorLimited("LoadImageFromFile() - exception: {0}, {1}", path, e);
            return null;
        }
    }

    private static SkiaSharp.SKBitmap _DefaultImageLoader(Stream stream)
    {
        var isSrc = true;
        // The default image loader always decodes as SrcAlphaType.
        var result = SKDecode(stream, isSrc);
        if (result == null)
            lorriRo.Log.Warn("ImageLoader() - failed to decode stream.");
        return result;
    }

    private static bool _DefaultPixelsLoader(Stream srcData, lorriRo.Bitmaps.Bitbank destBB)
    {
        try
        {
            using (var codec = SkiaSharp.SKCodec.Create(srcData))
            {
                if (codec != null)
                {
                    var temp = codec.Info;
                    var info = new SkiaSharp.SKImageInfo(temp.Width, temp.Height, temp.ColorType, SkiaSharp.SKAlphaType.Opaque);
                    // Decodes straight into destBB.pBits, using the codec's own width, height and
                    // colour type but Opaque alpha. The caller's buffer must hold that many bytes.
                    codec.GetPixels(info, destBB.pBits);
                    return true;
                }
                else
                    lorriRo.Log.ErrorLimited("DefaultPixelLoader() - failed to create Codec from stream");
            }
        }
        catch (Exception e)
        {
            lorriRo.Log.ErrorLimited("_DefaultPixelsLoaded() - failed: {0}", e);
        }

        return false;
    }

    #endregion

    /// <summary>
    /// Shared paint with low filter quality.
    /// </summary>
    public static readonly SkiaSharp.SKPaint ImgPaint = new SkiaSharp.SKPaint() { FilterQuality = SkiaSharp.SKFilterQuality.Low };
    /// <summary>
    /// Static flag with false as its default.
    /// </summary>
    public static bool IsGLMode = false;    // Simple toggle for GL or CPU bitmaps at the query level
}

/// <summary>
/// Handle for a locked pixel region. A root and its child regions are keyed by rectangle in one
/// dictionary held by the root, and their reference counts add up to the lock's total.
/// </summary>
public class BitmapData
{
    public bool CanBeDisposed => RefCount <= 0;

    public int RefCount
    {
        get
        {
            // Example: a root with count 1 and children with counts 1 and 2 gives a total of 4.
            var result = Root._refCount;
            if (Children != null)
            {
                foreach (var child in Children.Values)
                {
                    result += child._refCount;
                }
            }
            return result;
        }
    }
    /// <summary>
    /// Construction counts as the first reference.
    /// </summary>
    private int _refCount = 1;
    #region Reference Counting

    //! Adds a reference, and make one of the roots
    internal BitmapData AddRef(Rectangle rect)
    {
        // Matches this node's own rectangle first and then the shared child map. A match gains a
        // reference, and otherwise a child with count 1 is created.
        var existing = _Find(rect);
        return existing != null ? existing._AddRef() : GetOrCreate(rect);
    }

    private BitmapData _AddRef()
    {
        _refCount++;
        return this;
    }

    //! Removes our ref count, and if we're the last one in (ready for dispose() return true.. caller might want to remove this object)
    internal bool RemoveRef(Rectangle rect)
    {
        // An unknown rectangle is logged by _Find, and the result is then whether the total count
        // is already zero or less.
        var child = _Find(rect, true);
        return child?._RemoveRef() ?? RefCount <= 0;
    }

    private bool _RemoveRef()
    {
        _refCount--;
        // The node is still referenced, so the lock stays.
        if (_refCount > 0)
            return false;
        if (_refCount < 0)
        {
            _refCount = 0;
            lorriRo.Log.CodingError("SK" + nameof(BitmapData)+ " - Removed too many refs");
        }
        // A child reaching zero removes itself from the root's map and reports whether the whole
        // lock can go. Example: a root at 1 with one child at 1 drops the child, the total is 1,
        // and the result is false.
        return Root != this ? Root._RemoveChild(this) : CanBeDisposed;
    }

    private BitmapData _Find(Rectangle rect, bool mustFind = false)
    {
        // Rectangles compare by value, so an equal rectangle matches this node.
        if (rect == _rect)
            return this;
        BitmapData child = null;
        Children?.TryGetValue(rect, out child);
        // child may be null... at which point I'd look to root and just be done with it
        if (mustFind && child == null)
        {
            lorriRo.Log.CodingError("SK" + nameof(BitmapData) + ".Find() - not found");
        }
        return child;
    }

    private bool _RemoveChild(BitmapData child)
    {
        // Removes the child by its rectangle from the shared map, then reports whether the
        // remaining total has reached zero.
        Children?.Remove(child._rect);
        return CanBeDisposed;
    }

    //! Creates a new regional lock (root it back if there's multiple)
    public BitmapData GetOrCreate(Rectangle rect)
    {
        // A new child shares this node's bitmap and uses this node as its Root, and it is stored
        // in the shared map.
        var result = _Find(rect);
        if (result == null)
        {
            result = new BitmapData(_Bitmap, this, rect);
            Children[rect] = result;
        }
        return result;
    }

    #endregion
    /// <summary>
    /// A root points to itself.
    /// </summary>
    internal BitmapData Root;
    Dictionary<Rectangle, BitmapData> _Children;
    /// <summary>
    /// Resolved through Root, so every node in the lock sees the same map.
    /// </summary>
    internal Dictionary<Rectangle, BitmapData> Children => Root._Children;

    public const bool UseSkia = true;
    internal Bitmap _Bitmap;

    public PixelFormat PixelFormat => _Bitmap.PixelFormat;

    internal IntPtr _scan0;
    public IntPtr Scan0
    {
        get
        {
            // Each read pulls GPU pixels into CPU memory before the pointer is handed out. The
            // pointer itself was computed once at construction.
            _Bitmap.MarkGLDirty();
            return _scan0;
        }
    }
    private int _offset;

    /// <summary>
    /// Uses the full bitmap width, not the region width. For example, 100 pixels at 4 bytes each
    /// gives 400.
    /// </summary>
    public int Stride => Width * lorriRo.Bitmaps.PixelFormatByteSize; // 32 bits per pixel, asume skia for now

    public int Width => _Bitmap.Width;
    public int Height => _Bitmap.Height;

    public System.Drawing.Point Position => new System.Drawing.Point(_rect.Left, _rect.Top);

    internal Graphics GetGraphics()
    {
        return _Bitmap?.GetGraphics();
    }
    
    private Rectangle _rect;
    public Rectangle Rect => _rect;

    /// <summary>
    /// Compares the area's size with the whole bitmap's size, and its origin with this region's
    /// origin.
    /// </summary>
    public bool IsEquivalentArea(Rectangle area)
    {
        if (Width == area.Width && Height == area.Height)
        {
            var p = Position;
            if (area.X == p.X && area.Y == p.Y)
                return true;
        }
        return false;
    }


    public static int GetOffset(int xOffset, int yOffset, int stride)
    {
        // Example: x 3, y 2 with stride 400 and 4 bytes per pixel gives 2*400 + 3*4 = 812.
        return (yOffset * stride) + (xOffset * lorriRo.Bitmaps.PixelFormatByteSize); // 32 bitpixel
    }
    
    public BitmapData(Bitmap b) : this(b, new Rectangle(0, 0, b?.Width ?? 0, b?.Height ?? 0))
    { }

    /// <summary>
    /// The region runs from the offset to the bitmap's bottom-right corner.
    /// </summary>
    public BitmapData(Bitmap b, int xOffset, int yOffset) : this(b, new Rectangle(xOffset, yOffset, b.Width-xOffset, b.Height-yOffset))
    {
    }
    
    /// <summary>
    /// Passing this as its own root makes a root lock.
    /// </summary>
    public BitmapData(Bitmap b, Rectangle area)
    {
        _OnConstruct(b, this, area);
    }

    public BitmapData(Bitmap b, BitmapData root, Rectangle area)
    {
        _OnConstruct(b, root, area);
    }

    private void _OnConstruct(Bitmap b, BitmapData root, Rectangle area)
    {
        _Bitmap = b;
        Root = root;
        // Only a root allocates the child map, and children reach it through Root.
        if (root == this)
            _Children = new Dictionary<Rectangle, BitmapData>();

        _rect = area;
        _offset = GetOffset(area.Left, area.Top, Stride);
        // Reading _sbitmap runs EnsureBitmapClean. The region pointer is the pixel base plus the
        // byte offset of the area's top-left corner.
        _scan0 = new IntPtr(_Bitmap._sbitmap.GetPixels().ToInt64() + _offset);
    }
}
