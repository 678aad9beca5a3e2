/*
 * Creates and loads the program's bitmaps and wraps raw pixel buffers for SkiaSharp. Each Create
 * overload, and LoadFromFile on a successful load, builds a Bitmap and passes it to OnCreated,
 * which checks the Skia backing and locks the pixels. Exceptions are logged and answered with a
 * fallback image rather than thrown. LoadFromFile keeps a path-keyed cache for files outside the
 * data directory and adds their pixel counts to FilebasedCacheSize. Bitbank describes an unmanaged
 * pixel buffer whose pitch comes from the global pixel format, and BitbankRef builds an SKBitmap
 * and SKImage over that buffer and rebuilds them when its address or size changes.
 */
using lorriRo.Core;

namespace lorriRo
{
    using SkiaSharp;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using PixelFormat = System.Drawing.Imaging.PixelFormat;
    using static lorriRo.Utilities;
    using Point = System.Drawing.Point;
    using Rectangle = System.Drawing.Rectangle;
    using RectangleF = System.Drawing.RectangleF;
    using Size = System.Drawing.Size;

    public static class Bitmaps
    {
        /// <summary>
        /// Built on the first failed stream load and then shared, so every later failure returns
        /// this same 300×100 instance.
        /// </summary>
        private static Bitmap s_FailedImage;
        /// <summary>
        /// Running total of width × height over the bitmaps added to the file cache; a 640×480
        /// image adds 307,200. LoadFromFile only adds to it and never reduces it.
        /// </summary>
        public static int FilebasedCacheSize;

        /// <summary>
        /// These defaults describe 32-bit ARGB. A Bitbank copies PixelFormatByteSize into its pitch
        /// and PixelFormatBitSize into BitsPerPixel when it is constructed, so later changes reach
        /// only banks built afterwards.
        /// </summary>
        public static PixelFormat PixelFormat { get; private set; } = PixelFormat.Format32bppArgb;
        public static int PixelFormatBitSize { get; private set; } = 32;
        public static int PixelFormatByteSize { get; private set; } = 4; // 32/8

        /// <param name="bpp">bits per pixel</param>
        public static void SetPixelFormat(PixelFormat pixelFormat, int bpp)
        {
            PixelFormat = pixelFormat;
            PixelFormatBitSize = bpp;
        }

        /// <summary>
        /// Decodes an image from a stream, passing isJpg through to the Bitmap constructor. On any
        /// exception it forces a garbage collection and returns the shared placeholder, so callers
        /// never get null but may get an image that other failed loads also hold.
        /// </summary>
        public static Bitmap Create(string name, Stream stream, bool isJpg)
        {
            Bitmap result;

            try
            {
                int tickCount = Environment.TickCount;
                result = new Bitmap(name, stream, isJpg);
                OnCreated(name, result, tickCount, null);
            }
            catch (Exception ex)
            {
                Log.Error("Bitmaps.Create() - failed with exception: {0}, {1}, {2}, {3}", stream, name, isJpg, ex);
                GC.Collect();
                result = _GetFailedImage();
            };

            return result;
        }

        /// <summary>
        /// Draws the caption only once, into a rectangle that starts 35 pixels down; every later
        /// call reuses the same bitmap.
        /// </summary>
        private static Bitmap _GetFailedImage()
        {
            if (s_FailedImage == null)
            {
                s_FailedImage = new Bitmap(300, 100);
                iFont.Drawing.DrawText("Image Load Failed", iFonts.Tahoma18, s_FailedImage, iColors.Gray_Light, new Rectangle(0, 35, 300, 100), true, 1f);
            }
            return s_FailedImage;
        }

        /// <summary>
        /// Allocates a blank bitmap. If construction throws, the error is logged and a 1×1 bitmap
        /// is returned instead, which is not passed through OnCreated.
        /// </summary>
        public static Bitmap Create(string name, int width, int height)
        {
            Bitmap result;

            try
            {
                int tickCount = Environment.TickCount;
                result = new Bitmap(width, height);
                OnCreated(name, result, tickCount, null);
            }
            catch (Exception ex)
            {
                Log.Error("Bitmaps.Create() - failed with exception: {0}x{1}, {2}", width, height, ex);
                result = new Bitmap(1, 1);
            };
            return result;
        }

        /// <summary>
        /// Follows the same fallback rule with an explicit format and alpha type; the 1×1
        /// replacement keeps both.
        /// </summary>
        public static Bitmap Create(string name, int width, int height, PixelFormat format, SKAlphaType alphaType)
        {
            Bitmap result;
            try
            {
                int tickCount = Environment.TickCount;
                result = new Bitmap(width, height, format, alphaType);
                OnCreated(name, result, tickCount, null);
            }
            catch (Exception ex)
            {
                Log.Error("Bitmaps.Create() - failed with exception: {0}x{1}, {2}, {3}", width, height, format, ex);
                result = new Bitmap(1, 1, format, alphaType);
            };
            return result;
        }
        /// <summary>
        /// This is the opacity variant; its 1×1 replacement keeps both the format and the opacity
        /// flag.
        /// </summary>
        public static Bitmap Create(string name, int width, int height, PixelFormat format, bool isOpaque = false)
        {
            Bitmap result;
            try
            {
                int tickCount = Environment.TickCount;
                result = new Bitmap(width, height, format, isOpaque);
                OnCreated(name, result, tickCount, null);
            }
            catch (Exception ex)
            {
                Log.Error("Bitmaps.Create() - failed with exception: {0}x{1}, {2}, {3}", width, height, format, ex);
                result = new Bitmap(1, 1, format, isOpaque);
            };
            return result;
        }

        /// <summary>
        /// Loads with the global pixel format. The two 8s only size the blank bitmap that is used
        /// if loading throws.
        /// </summary>
        public static Bitmap LoadFromFile(string filename)
        {
            return LoadFromFile(filename, PixelFormat, 8, 8);
        }

        /// <summary>
        /// Returns a cached, freshly loaded or placeholder bitmap, or null when the file does not
        /// exist. Note the parameter order: height comes before width, while the fallback is built
        /// as width × height.
        /// </summary>
        public static Bitmap LoadFromFile(string filename, PixelFormat format, int height, int width)
        {
            // True means the path lies outside the data directory, and only such paths are read
            // from and written to s_BitmapsFromFile. Files in the data directory are decoded again
            // on every call.
            bool wontCache = !filename.StartsWith(Constants.DataDir);
            Bitmap result = null;
            if (wontCache)
            {
                if (s_BitmapsFromFile.TryGetValue(filename, out result))
                {
                    bool resultIsOkay = false;
                    try
                    {
                        // A cached entry counts as usable only if it has a Skia backing and a
                        // known alpha type. Reading these on a disposed bitmap can throw, which
                        // leaves the entry marked unusable.
                        resultIsOkay = result != null && result.__sbitmap != null && result.AlphaType != SKAlphaType.Unknown;
                    }
                    catch
                    {
                        Log.CodingError("Disposed of Bitmap that was cached: {0}", filename);
                    };

                    // Unusable entries are dropped so the path is reloaded below, and the Add
                    // further down then finds no existing key.
                    if (!resultIsOkay && s_BitmapsFromFile.ContainsKey(filename))
                    {
                        s_BitmapsFromFile.Remove(filename);
                        result = null;
                    }
                }
            };
            if (result == null)
            {
                try
                {
                    // A missing file leaves result null, so nothing is cached and the caller gets
                    // null rather than a placeholder.
                    if (!Paths.FileExists(filename))
                    {
                        Log.Error("Bitmaps.LoadFromFile() - failed, file not found: {0}", filename);
                    }
                    else
                    {
                        int tickCount = Environment.TickCount;
                        // Files under the user directory are decoded from an opened stream. The
                        // .jpg test is case-sensitive, so a file ending in .JPG passes false.
                        if (filename.StartsWith(Constants.UserDir))
                        {
                            using (FileStream fileStream = new FileStream(filename, FileMode.Open))
                            {
                                bool isJpg = filename.EndsWith(".jpg");
                                result = new Bitmap(filename, fileStream, isJpg);
                            }
                        }
                        else
                        {
                            result = new Bitmap(filename, true);
                        };
                        // Only the file name, not the full path, is passed on as the bitmap's
                        // name.
                        OnCreated(Path.GetFileName(filename), result, tickCount, filename);
                    };
                }
                catch (Exception ex)
                {
                    Log.Error("Bitmaps.LoadFromFile() - failed with exception: {0}, {1}, {2}, {3}, {4}", filename, format, height, width, ex);

                    // A decode failure yields a blank, non-opaque bitmap of the requested size and
                    // format. For paths outside the data directory this blank bitmap is cached
                    // like a real one, so later calls return it while it stays usable.
                    result = new Bitmap(width, height, format, false);
                };
                if (wontCache && result != null)
                {
                    s_BitmapsFromFile.Add(filename, result);

                    // Example: a 200×100 image adds 20,000 to FilebasedCacheSize.
                    int pixelCount = result.Height * result.Width;
                    FilebasedCacheSize += pixelCount;
                }
            }
            return result;
        }

        public static List<string> LoadingRecord = new List<string>();
        public static long TotalTime = 0;
        public static int LoadCount = 0;
        public static long TotalBytesLoaded = 0;
        public static long TotalBytes = 0;
        public static long TotalPixels = 0;
        public static SortedDictionary<int, string> SortedLoadingRecords = new SortedDictionary<int, string>();

        /// <summary>
        /// Every creation path shares this check. It logs when the Skia backing is missing, and for
        /// a bitmap with a non-zero area it reads the bottom-right pixel before locking the pixels.
        /// </summary>
        private static void OnCreated(string name, Bitmap bitmap, int startTickCount, string filename)
        {
            if (bitmap.__sbitmap == null)
            {
                Log.CodingError("Bitmaps.OnCreated() - Bitmap-SKBitmap not created: {0}", name);
            };
            // A zero area, such as 0×50, skips the pixel read, which would otherwise ask for the
            // pixel at column −1.
            if (bitmap.Height * bitmap.Width > 0)
            {
                bitmap.GetPixel(bitmap.Width - 1, bitmap.Height - 1);
                bitmap.LockPixels();
            };
        }

        /// <summary>
        /// Keyed by the path string exactly as passed, so two spellings of the same file are cached
        /// separately.
        /// </summary>
        private static Dictionary<string, Bitmap> s_BitmapsFromFile = new Dictionary<string, Bitmap>();

        /// <summary>
        /// Reference wrapper around a Bitbank value that caches an SKBitmap over the bank's pixels
        /// and an SKImage built from that bitmap. Because Bitbank is a struct, the field holds this
        /// object's own copy, and the forwarding properties below read and write that copy.
        /// </summary>
        public class BitbankRef
        {
            public Bitbank Bitbank;

            private SKBitmap _SKBitmap;
            private SKImage _SKImage;
            /// <summary>
            /// Holds the address and size the current _SKBitmap was built for; GetSKBitmap compares
            /// them with the bank to decide whether to rebuild.
            /// </summary>
            private IntPtr _skAddr;
            private SKSizeI _skSize;
            /// <summary>
            /// Reads true for any alpha type other than Premul. Setting it to true selects
            /// Unpremul, and false selects Premul.
            /// </summary>
            public bool IsSrcImg { get => IsSrcImg_Get(); set => IsSrcImg_Set(value); }
            /// <summary>
            /// Takes effect when the SKBitmap is next built. Changing it alone does not trigger a
            /// rebuild; only a change of buffer address or size does.
            /// </summary>
            public SKAlphaType AlphaType = SKAlphaType.Premul;

            /// <summary>
            /// Starts true so the first GetSKImage builds an image, and GetSKBitmap sets it again
            /// whenever it rebuilds the bitmap.
            /// </summary>
            private bool _isImageDirty = true;
            public BitbankRef(Bitbank bb)
            {
                Bitbank = bb;
            }

            public BitbankRef()
            {
            }

            #region Access via generated properties (for convenience)

            /// <summary>
            /// Each property goes straight to the embedded bank, so assigning pBits, Width or
            /// Height here is what a later GetSKBitmap sees as a change.
            /// </summary>
            public IntPtr pBits { get => Bitbank.pBits; set => Bitbank.pBits = value; }
            public int BitsPerPixel { get => Bitbank.BitsPerPixel; set => Bitbank.BitsPerPixel = value; }
            public int Pitch { get => Bitbank.Pitch; set => Bitbank.Pitch = value; }
            public int Width { get => Bitbank.Width; set => Bitbank.Width = value; }
            public int Height { get => Bitbank.Height; set => Bitbank.Height = value; }

            #endregion

            private bool IsSrcImg_Get() => AlphaType != SKAlphaType.Premul;

            private void IsSrcImg_Set(bool value)
            {
                if (value)
                    AlphaType = SKAlphaType.Unpremul;
                else
                    AlphaType = SKAlphaType.Premul;
            }

            /// <summary>
            /// Rebuilds the image only while the dirty flag is set: it disposes the old image and
            /// wraps the current SKBitmap. It does not compare the buffer itself, so after the
            /// bank's address or size changes, call GetSKBitmap first or the old image comes back.
            /// A null bitmap, as for a bank with no buffer, yields a null image.
            /// </summary>
            public SKImage GetSKImage()
            {
                if (_isImageDirty)
                {
                    try
                    {
                        // The flag is cleared before GetSKBitmap runs, so a rebuild inside that
                        // call sets it again and the next call builds the image once more.
                        _isImageDirty = false;
                        _SKImage?.Dispose();

                        var bitmap = GetSKBitmap();
                        _SKImage = bitmap == null ? null : SKImage.FromBitmap(bitmap);
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorLimited("Bitbank.GetSKImage.Get() - failed: {0}x{1}, {2}", Width, Height, ex);
                    }
                };
                return _SKImage;
            }

            /// <summary>
            /// Rebuilds when pBits, Width or Height differ from the recorded values. Example: on
            /// BitbankRef.Null all three are zero and match the defaults, so nothing is built and
            /// null is returned. Once the bank gets a 64×64 buffer, the old bitmap is disposed and
            /// a new one is installed over the new address.
            /// </summary>
            public SKBitmap GetSKBitmap()
            {
                if (pBits != _skAddr || Width != _skSize.Width || Height != _skSize.Height)
                {
                    // Dispose of previous _SKBitmaps:
                    try
                    {
                        // The new address and size are recorded before the rebuild, so if
                        // ConfigureSKBitmap throws, the same address and size are not retried and
                        // null is returned until they change.
                        _isImageDirty = true;
                        _skAddr = pBits;
                        _skSize = new SKSizeI(Width, Height);

                        _SKBitmap?.Dispose();
                        _SKBitmap = null;

                        // The old bitmap was disposed above, so a new bitmap is created here.
                        _SKBitmap = Bitbank.ConfigureSKBitmap(_SKBitmap, AlphaType);
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorLimited("Bitbank.SKBitmap.Get() - failed: {0}x{1}, {2}", Width, Height, ex);
                    }
                };
                return _SKBitmap;
            }

            /// <summary>
            /// Shared instance over a default bank with a zero address; both its GetSKBitmap and
            /// its GetSKImage return null.
            /// </summary>
            public static readonly BitbankRef Null = new BitbankRef();
        }

        /// <summary>
        /// Support structure that wraps used pixel buffers
        /// </summary>
        public struct Bitbank
        {
            /// <summary>
            /// Start of the unmanaged pixel memory; IntPtr.Zero means there is no buffer, which is
            /// what IsNull tests.
            /// </summary>
            public IntPtr pBits;
            /// <summary>
            /// Bytes per row. The constructor sets it to width × PixelFormatByteSize, and
            /// Deallocate frees Height × Pitch bytes.
            /// </summary>
            public int Pitch;
            public int Width;
            public int Height;
            public int BitsPerPixel;

            /// <summary>
            /// Allocated somewhere else. If true, user is responsible for deallocation.
            /// </summary>
            public bool IsSharedBuffer;

            /// <summary>
            /// Set only by the constructor, to Pitch × height; Allocate does not update it.
            /// </summary>
            public int ActualAllocationSize;

            public bool IsNull
            {
                get { return pBits == System.IntPtr.Zero; }
            }

            /// <summary>
            /// Compares only the address and the dimensions; pitch, bits per pixel and ownership
            /// are ignored.
            /// </summary>
            public bool IsEqualTo(Bitbank b)
            {
                return pBits == b.pBits && Width == b.Width && Height == b.Height;
            }

            public SKBitmap ConfigureSKBitmap(SKBitmap skBitmap, SKAlphaType alphaType = SKAlphaType.Premul)
            {
                return ConfigureSKBitmap(skBitmap, new SKSizeI(Width, Height), alphaType);
            }

            /// <summary>
            /// Points an SKBitmap at this bank's memory without copying it. A bitmap already over
            /// pBits with the requested size is returned as is. Otherwise, if there is a buffer, a
            /// bitmap is created when the argument is null and the pixels are installed as Rgba8888
            /// with the given alpha type. With no buffer the argument comes back unchanged, and it
            /// may be null.
            /// </summary>
            public SKBitmap ConfigureSKBitmap(SKBitmap skBitmap, SKSizeI dim, SKAlphaType alphaType = SKAlphaType.Premul) 
            {
                int height = dim.Height, width = dim.Width;
                if (skBitmap != null && pBits == skBitmap.GetPixels() && skBitmap.Width == width && skBitmap.Height == height)
                    return skBitmap;
                try
                {
                    if (pBits != IntPtr.Zero)
                    {
                        skBitmap ??= Bitmap._CreateDestSKBitmap(0, 0, false);
                        // The row stride comes from the image info, which is width × 4 bytes for
                        // Rgba8888, not from Pitch. The color type is fixed whatever
                        // Bitmaps.PixelFormat says.
                        skBitmap.InstallPixels(
                            new SKImageInfo(width, height, SKColorType.Rgba8888, alphaType),
                            pBits
                        );
                    }
                }
                catch (Exception ex)
                {
                    Log.ErrorLimited("Bitbank.SKBitmap.Get() - failed: {0}x{1}, {2}", width, height, ex);
                }
                return skBitmap;
            }

            public override string ToString()
            {
                if (IsNull)
                {
                    return "Bits[NULL]";
                }
                return "Bits[" + Width.ToString() + " x " + Height.ToString() + "]";
            }

            public Size Size
            {
                get
                {
                    return new Size(Width, Height);
                }
            }

            /// <summary>
            /// Allocates a fresh buffer that this bank owns. Example at 4 bytes per pixel: width
            /// 100 and height 50 give a Pitch of 400 and 20,000 bytes, requested under the label
            /// "new.Bitbank." plus reason.
            /// </summary>
            public Bitbank(string reason, int width, int height)
            {
                Width = width;
                Height = height;
                Pitch = width * Bitmaps.PixelFormatByteSize;
                BitsPerPixel = Bitmaps.PixelFormatBitSize;
                ActualAllocationSize = Pitch * height;
                pBits = Platform.MemoryManager.VirtualAllocAndLockWrap(ActualAllocationSize, "new.Bitbank." + reason);
                IsSharedBuffer = false;
            }

            /// <summary>
            /// Frees any current buffer, then requests PixelFormatByteSize × Width × Height bytes
            /// for the dimensions already set; Pitch and ActualAllocationSize are left as they
            /// were. On failure it logs, returns false and leaves pBits at zero. As a struct method
            /// it changes only the variable it is called on, so call it on the stored bank, not a
            /// copy.
            /// </summary>
            public bool Allocate(string reason)
            {
                Deallocate();

                int byteCount = (Bitmaps.PixelFormatByteSize * Width) * Height;
                try
                {
                    pBits = Platform.MemoryManager.VirtualAllocAndLockWrap(byteCount, reason);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.WarnLimited("Bitbank.Allocate() - failed: {0} x {1} = {2}, {3}", Width, Height, byteCount, ex.Message);
                    return false;
                }
            }
            /// <summary>
            /// Shared buffers are only detached: the pointer is cleared without being freed. Owned
            /// buffers are freed using Height × Pitch as the size. A zero pointer makes the call a
            /// no-op, so calling it twice does nothing more.
            /// </summary>
            public void Deallocate()
            {
                if (pBits != IntPtr.Zero)
                {
                    if (!IsSharedBuffer)
                    {
                        Platform.MemoryManager.DeAllocateMemBlock(pBits, Height * Pitch);
                    }
                    pBits = System.IntPtr.Zero;
                    _DeallocateSK();
                }
            }

            private void _DeallocateSK()
            {

            }

            /// <summary>
            /// Frees the buffer through the platform's VirtualFree and resets the whole bank to
            /// default, with a zero pointer and zero sizes, only if that call reports success.
            /// Unlike Deallocate, it does not look at IsSharedBuffer.
            /// </summary>
            public static void ReleaseBBbitmap(ref Bitbank bmp)
            {
                if (Platform.Instance.VirtualFree(bmp.pBits, 0, 32768))
                {
                    bmp._DeallocateSK();
                    bmp = default(Bitbank);
                }
            }

            /// <summary>
            /// Parameter block bundling source and destination banks and rectangles with colour,
            /// pattern and translucency values and a scratch area. As a value type holding two
            /// banks and a 2048-byte buffer, every copy of it moves all of that data.
            /// </summary>
            public struct BBgfx_dc
            {
                public Bitbank bmSrc;
                public Bitbank bmDest;
                public BBrect rSrc;
                public BBrect rDest;
                public uint ulColor;
                public uint ulColor2;
                public uint ulNewColor;
                public byte ucPattern;
                public byte ucTranslucency;
                public ScratchBuffer usTemp;

                /// <summary>
                /// The explicit Size reserves 2048 bytes; the single declared ushort is only the
                /// first element of that space.
                /// </summary>
                [StructLayout(LayoutKind.Sequential, Size = 2048), UnsafeValueType]
                public struct ScratchBuffer
                {
                    public ushort FixedElementField;
                }
            }

            /// <summary>
            /// Stores the rectangle as four edge coordinates rather than a position and a size.
            /// </summary>
            public struct BBrect
            {
                public int left;
                public int top;
                public int right;
                public int bottom;
            }
        }
    }
}
