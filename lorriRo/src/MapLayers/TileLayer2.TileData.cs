/*
 * Manages one tile's pixel memory block: its block number, a Bitbank header pointing at the block,
 * and an SKBitmap built on demand over the same pixels. CreateAndAttach makes a block for a cache
 * tile and CreateSpecial makes one for a placeholder tile. After that the block passes from item
 * to item through SetOwner, which also registers the new owner with the item cache. Configure
 * records the decoded size after each decode, and the SKBitmap is reconfigured on its next read
 * when the size has changed.
 */
using System;
using SkiaSharp;

namespace lorriRo.MapLayers
{
    public partial class TileLayer2
    {
        public class TileData
        {
            /// <summary>
            /// Stays -1 until the constructor runs; the same number indexes the memory manager's
            /// blocks and the item cache's slot array.
            /// </summary>
            public int BitmapBlockNum { get; private set; } = -1;

            /// <summary>
            /// LoadingTile is set to either LoadingTileNormal or LoadingTileDisabled, depending on
            /// connectivity.
            /// </summary>
            public static BitmapCache.Item LoadingTile;
            public static BitmapCache.Item EmptyTile;
            public static BitmapCache.Item LoadingTileNormal;
            public static BitmapCache.Item LoadingTileDisabled;
            public static bool AreLoadingTilesNightMode;

            Bitmaps.Bitbank _Image;
            private SKBitmap _skKBitmap;
            public int Width { get { return _Image.Width; } }
            public int Height { get { return _Image.Height; } }

            /// <summary>
            /// The data object is its own lock, so an item locking LockObj and SetOwner locking
            /// here use the same monitor.
            /// </summary>
            public object LockObj { get { return this; } }
            public Bitmaps.Bitbank Image { get { return _Image; } }
            public IntPtr PixPtr { get { return _Image.pBits; } }

            private bool _isSKBitampDirty = true;
            public SKImage SKImage;

            /// <summary>
            /// The SKBitmap is reset only when the size changes; the pixel memory is the same
            /// block.
            /// </summary>
            public void Configure(int width, int height, int pitch)
            {
                _Image.Width = width;
                _Image.Height = height;
                _Image.Pitch = pitch;

                // If the bitmap was already dirty, reading it here reconfigures it from the new
                // size, and the comparison then finds no change.
                SKBitmap sk = SKBitmap;
                _isSKBitampDirty |= sk.Width != width || sk.Height != height;
            }

            public SKBitmap SKBitmap
            {
                get
                {
                    if ( _skKBitmap == null)
                    {
                        // Created with zero size; the first dirty read configures it from _Image.
                        _skKBitmap = Bitmap._CreateDestSKBitmap(0, 0, false);
                    }

                    if (_isSKBitampDirty)
                    {
                        _isSKBitampDirty = false;
                        _Image.ConfigureSKBitmap(_skKBitmap, SKAlphaType.Opaque);
                    }

                    return _skKBitmap;
                }
            }

            public static TileData CreateSpecial(BitmapCache.Item owner, int blockNum, Bitmaps.Bitbank bb)
            {
                TileData td = new TileData(owner, blockNum, bb, null);
                // Special tiles count as loaded at once and are never registered, because a null
                // cache is passed.
                owner.Status = BCI_Status.Loaded;
                return td;
            }

            public static TileData CreateAndAttach(BitmapCache.Item owner, int blockNum, BitmapCache.ItemCache loadedCache)
            {
                Bitmaps.Bitbank bb = default(Bitmaps.Bitbank);
                bb.BitsPerPixel = Bitmaps.PixelFormatBitSize;
                // The pixel pointer is the fixed memory block, so decoding writes in place.
                bb.pBits = BitmapCache.GetBlockPointer(blockNum);

                TileData td = new TileData(owner, blockNum, bb, loadedCache);

                return td;
            }

            private TileData(BitmapCache.Item owner, int blockNum, Bitmaps.Bitbank bb, BitmapCache.ItemCache loadedCache)
            {
                BitmapBlockNum = blockNum;
                _Image = bb;
                // SetOwner runs last, so the owner receives a block whose number and image are
                // already set.
                SetOwner(owner, loadedCache);
            }

            public override string ToString()
            {
                if (_Image.pBits == IntPtr.Zero)
                    return "TD<NULL>";

                return "TD[" + Width.ToString() + " x " + Height.ToString() + "]";
            }

            public BitmapCache.Item Owner { get; private set; }

            /// <summary>
            /// Ownership and registration happen under the data lock so the block never has two
            /// owners in the cache.
            /// </summary>
            public void SetOwner(BitmapCache.Item newOwner, BitmapCache.ItemCache loadedCache)
            {
                lock (LockObj)
                {
                    var curOwner = Owner;
                    Owner = newOwner;
                    newOwner.SetTileDataAndRegisterBCI(curOwner, this, loadedCache);
                }
            }
        }
    }
}
