/*
 * Holds a bitmap together with an optional per-pixel alpha mask, stored as a byte array indexed
 * [y, x]. The mask comes from a "_mask.png" image or from a cached ".bin" file and is written into
 * the alpha byte of the bitmap's own pixels. Construction goes through OnConstruct, which loads
 * the image when none is given, gives the instance an id and a short name, and registers the
 * bitmap in a static table. A second instance wrapping the same bitmap is marked shared, and then
 * neither instance owns it. Reading Bitmap or SKBitmap reloads a dropped image, applies the mask
 * once per dirty flag and, in night mode, hands out a darkened copy. The nested BitmapPixels type
 * holds raw pixel memory and blends or copies it into locked BitmapData with clipping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;

using SkiaSharp;

using Debug = System.Diagnostics.Debug;
using static lorriRo.Utilities;


namespace lorriRo
{
	public partial class AlphaBitmap : IDisposable, lorriRo.IBitmap
	{
		/// <summary>
		/// Only owning instances are added to ActiveBitmaps, under their id, with the text ToString
		/// gave at construction. Dispose moves an id into DisposedBitmaps.
		/// </summary>
		public static Dictionary<int, string> ActiveBitmaps = new Dictionary<int, string>();
		public static Dictionary<int, string> DisposedBitmaps = new Dictionary<int, string>();
		/// <summary>
		/// Sum of Width*Height over owned bitmaps. OnConstruct adds to it only for a bitmap not yet
		/// registered, and Dispose subtracts only when the instance owns its bitmap.
		/// </summary>
		public static int ActivePixelCount = 0;

		private bool _isDirtyingExpected;
		/// <summary>
		/// Setting true also clears IsExpectedToStayClean on the current bitmap and night bitmap.
		/// The __bitmap and NightModeBitmap setters do the same for bitmaps assigned later. Setting
		/// false restores nothing.
		/// </summary>
		public bool IsDirtyingExpected
		{
			get { return _isDirtyingExpected; }
			set
			{
				_isDirtyingExpected = value;
				if (value)
				{
					if (__bitmap != null)
					{
						__bitmap.IsExpectedToStayClean = false;
					}
					if (NightModeBitmap != null)
					{
						NightModeBitmap.IsExpectedToStayClean = false;
					}
				}
			}
		}



		public int Height;
		public int Width;
		/// <summary>
		/// Starts true so the first night-mode read builds the darkened copy. CopyFrom sets it
		/// again after drawing.
		/// </summary>
		private bool _isNightModeBitmapDirty = true;

		public bool UsesNightModeBitmap = false;
		private Bitmap _nightModeBitmap;
		public Bitmap NightModeBitmap
		{
			get { return _nightModeBitmap; }
			set
			{
				_nightModeBitmap = value;
				if (IsDirtyingExpected && value != null)
				{
					value.IsExpectedToStayClean = false;
				}
			}
		}


		/// <summary>
		/// Example: "a/UI/b.png" looks for "a/UI/b_mask.png", then "a/b_mask.png". Replace changes
		/// every ".png" and "/UI/" in the path, not only the last. Without either mask file, the
		/// image is loaded alone and DrawWithTransparency takes the flag's value.
		/// </summary>
		public static AlphaBitmap CreateWithMask(string filepath, bool noMaskDoDrawWithTransparency = false)
		{
			string maskFilepath = filepath.Replace(".png", "_mask.png");
			AlphaBitmap retval;
			if (File.Exists(maskFilepath))
			{
				retval = new AlphaBitmap(filepath, maskFilepath);
			}
			else
			{
				string altFilepath = maskFilepath.Replace("/UI/", "/");
				if ((altFilepath != maskFilepath) && (File.Exists(altFilepath)))
				{
					Log.CodingError("ABM.CreateWithMask() - using Sep Mask: {0}, {1}", noMaskDoDrawWithTransparency, filepath);
					retval = new AlphaBitmap(filepath, altFilepath);
				}
				else
				{
					retval = new AlphaBitmap(filepath, !noMaskDoDrawWithTransparency);
					retval.DrawWithTransparency = noMaskDoDrawWithTransparency;
				}
			}

			return retval;
		}
		public string Name { get; private set; }
		public string Filename { get; private set; }
		/// <summary>
		/// Creates a blank unpremultiplied bitmap of the given size and wraps it like any given
		/// image.
		/// </summary>
		public AlphaBitmap(string name, int width, int height, bool forceNoBitmapOwnership = false) : 
			this(name, 
				lorriRo.Bitmaps.Create(name, width, height, lorriRo.Bitmaps.PixelFormat, SKAlphaType.Unpremul),
				forceNoBitmapOwnership)
		{

		}
		/// <summary>
		/// Checks only the stored bitmap and does not trigger the reload that the Bitmap getter
		/// performs.
		/// </summary>
		public bool HasBitmap { get { return _bitmap != null; } }
		public bool DrawWithTransparency { get; set; }
		/// <summary>
		/// EnsureAlphaApplied acts once for each time this flag becomes true, and __CreateSKBitmap
		/// sets it. When IsSKBitmapAlphaNeedsUpdating is false, clearing the flag only marks the
		/// image dirty and leaves the alpha bytes unchanged.
		/// </summary>
		public bool IsSKBitmapAlphaDirty = true;
		public bool IsSKBitmapAlphaNeedsUpdating = true;
		public AlphaBitmap(string name, Bitmap image, bool forceNoBitmapOwnership = false)
		{
			OnConstruct(name, forceNoBitmapOwnership, image, iColors.DefaultTransparent);
		}
		/// <summary>
		/// No transparent color is passed here, so TransparentColor is not set. The mask then
		/// replaces colour-key transparency.
		/// </summary>
		public AlphaBitmap(string name, Bitmap image, Bitmap maskImage, bool forceNoBitmapOwnership = false)
		{
			OnConstruct(name, forceNoBitmapOwnership, image, null);
			LoadImageMask(maskImage);
		}
		public AlphaBitmap(string filename) : this(filename, true)
		{
		}
		/// <summary>
		/// Passing no bitmap makes OnConstruct load the file at filename and remember that it came
		/// from a file.
		/// </summary>
		public AlphaBitmap(string filename, bool useBin, bool forceNoBitmapOwnership = false)
		{
			OnConstruct(filename, forceNoBitmapOwnership, null, iColors.DefaultTransparent);
		}
		public AlphaBitmap(string name, Bitmap image, string maskFilename, bool forceNoBitmapOwnership = false)
		{
			OnConstruct(name, forceNoBitmapOwnership, image, null);
			LoadImageMask(maskFilename);
		}
		/// <summary>
		/// Chains to the (string, bool, bool) constructor, which loads the image, and then loads
		/// the mask whose size _OnLoadImageMask checks.
		/// </summary>
		public AlphaBitmap(string filename, string maskFilename, bool forceNoBitmapOwnership = false) : this(filename, forceNoBitmapOwnership, false)
		{
			LoadImageMask(maskFilename);
		}
		/// <summary>
		/// A mask is kept only if it has Height rows (dimension 0) and Width columns (dimension 1).
		/// For example, a 64-wide, 32-high bitmap needs byte[32, 64]. A null mask also passes
		/// through here and is logged.
		/// </summary>
		private void _OnLoadImageMask()
		{
			if ((_alphaFactors == null) ||
				(_alphaFactors.GetLength(1) != Width) ||
				(_alphaFactors.GetLength(0) != Height)
			)
			{
				Log.Error("Mask-bitmap does not match bitmap size: {0} != {1}x{2}, {3}", _alphaFactors, Height, Width, this);
				_alphaFactors = null;
			}
		}
		/// <summary>
		/// Size is printed height first. For example, a 20-high, 40-wide bitmap reads "20x40 =&gt;
		/// 800".
		/// </summary>
		public override string ToString()
		{
			string sMasked = (_alphaFactors != null) ? "(MASKED)" : "";
			try
			{
				string s = null;

				if (_bitmap == null)
				{
					s = "<---->Bitmap<Disposed>[" + Name + "]" + sMasked;
				}
				else
				{
					s = "<bmap>Bitmap['" + Name + "' = " + Height + "x" + Width + " => " + (Height * Width) + "]" + sMasked;
				}
				return s;
			}
			catch
			{
				return "<#err>Bitmap<Disposed>[" + Name + "]" + sMasked;
			}
		}
		/// <summary>
		/// A null or empty name leaves the current mask alone. Otherwise the mask is replaced,
		/// possibly by null when the file can't be read.
		/// </summary>
		public void LoadImageMask(string maskFilename)
		{
			if (!String.IsNullOrEmpty(maskFilename))
			{
				_alphaFactors = LoadImageMaskFromFile(maskFilename);
				if (_alphaFactors == null)
				{
					Log.WarnLimited("AlphaBitmap.Mask - NULL, file not found?: {0}", maskFilename);
				}
				_OnLoadImageMask();
			}
		}
		/// <summary>
		/// Has no null guard. A null bitmap gives a null mask, which _OnLoadImageMask then logs.
		/// </summary>
		public void LoadImageMask(Bitmap maskBitmap)
		{
			_alphaFactors = LoadImageMaskFromBitmap(maskBitmap);
			_OnLoadImageMask();
		}
		/// <summary>
		/// The file flag changes only when a value is passed. Dispose passes none, so after
		/// disposal the Bitmap getter still sees the flag and reloads from Filename.
		/// </summary>
		private void _SetBitmap(string reason, Bitmap bitmap, bool? wasLoadedFromFilename = null)
		{
			if (bitmap == null && __bitmap == null)
			{
				Log.InfoLimited("ABM.Bitmap.Set() - to null: {0}, {1}, {2}", reason, ownsBitmap, Name);
			}
			if (wasLoadedFromFilename.HasValue)
			{
				this.wasLoadedFromFilename = wasLoadedFromFilename.Value;
			}
			__bitmap = bitmap;
		}

		private bool wasLoadedFromFilename;
		/// <summary>
		/// Order matters: the image is reloaded first, then the mask is applied, then the night
		/// copy is chosen. EnsureAlphaApplied reads this getter again, and the recursion stops only
		/// because it clears its dirty flag before doing so.
		/// </summary>
		public Bitmap Bitmap
		{
			get
			{
				if ((__bitmap == null) && wasLoadedFromFilename)
				{
					Bitmap bi = lorriRo.Bitmaps.LoadFromFile(Filename);
					_SetBitmap("Bitmap.Get()" + Name, bi, true);
				}
				EnsureAlphaApplied();

				if (UsesNightModeBitmap && CurrentState.IsNightMode)
				{
					if (_isNightModeBitmapDirty)
					{
						_UpdateNightModeBitmap();
					}
					return NightModeBitmap;
				}
				return __bitmap;
			}
		}
		/// <summary>
		/// Read-only alias of __bitmap, used where the reload and night-mode logic of Bitmap must
		/// be skipped.
		/// </summary>
		private Bitmap _bitmap
		{
			get { return __bitmap; }
		}
		/// <summary>
		/// Every assignment passes the dirtying flag on to the new bitmap. Errors here are logged
		/// rather than thrown.
		/// </summary>
		private Bitmap __bitmap
		{
			get { return _bitmap2; }
			set
			{
				try
				{
					_bitmap2 = value;
					if (IsDirtyingExpected && value != null)
					{
						value.IsExpectedToStayClean = false;
					}
				}
				catch (Exception ex)
				{
					Log.Error("ABM.__bitmap.Set() - failed: {0}, {1}x{2}, {3}", Name, Width, Height, ex);
				}
			}
		}
		private Bitmap _bitmap2;

		private const SKAlphaType AlphaType = SKAlphaType.Unpremul;

		/// <summary>
		/// Once set, the SKBitmap getter returns this cached object without rebuilding it.
		/// </summary>
		private SKBitmap _skBitmap;

		/// <summary>
		/// With DrawWithTransparency set, the night bitmap is the base bitmap itself. The dirty
		/// flag then stays true, so every night-mode read repeats this assignment. Otherwise the
		/// copy is allocated once at the base size and alpha type and redrawn only while dirty.
		/// </summary>
		private void _UpdateNightModeBitmap()
		{
			Log.InfoLimited("ABM._UpdateNightModeBitmap(): {0}", this);

			if (DrawWithTransparency)
			{
				NightModeBitmap = __bitmap;
				return;
			}

			if (!_isNightModeBitmapDirty) { return; }

			_isNightModeBitmapDirty = false;
			if (NightModeBitmap == null)
			{
				NightModeBitmap = new Bitmap(__bitmap.Width, __bitmap.Height, lorriRo.Bitmaps.PixelFormat, __bitmap._sbitmap.AlphaType);
			}

			ImageUtility.DarkenImage(__bitmap._sbitmap, NightModeBitmap._sbitmap, 160);

			if (NightModeBitmap == null)
			{
				NightModeBitmap = __bitmap;
			}
		}

		/// <summary>
		/// The first read takes the wrapped bitmap's own SKBitmap (see __CreateSKBitmap), stores it
		/// back on the bitmap and marks the bitmap dirty. Premultiplied alpha is logged, because
		/// the mask writes assume straight alpha.
		/// </summary>
		public SKBitmap SKBitmap
		{
			get
			{
				if (null == this._skBitmap)
				{
					_skBitmap = _CreateSKBitmap();

					var bitmap = this.Bitmap;
					if (bitmap != null)
					{
						bitmap.__sbitmap = _skBitmap;
						bitmap.MarkImageDirty("SKBitmap-Updated");
					}

					if (_skBitmap.AlphaType == SKAlphaType.Premul)
					{
						Log.CodingError("Wrong Alpha Type for ABM.SKBitmap: {0}", this.Name);
					}
				}

				EnsureAlphaApplied();
				return _skBitmap;
			}
		}
		/// <summary>
		/// The flag is cleared before the refresh, so the nested Bitmap read below cannot re-enter
		/// this work.
		/// </summary>
		public void EnsureAlphaApplied()
		{
			if (IsSKBitmapAlphaDirty)
			{
				IsSKBitmapAlphaDirty = false;
				if (IsSKBitmapAlphaNeedsUpdating)
				{
					_RefreshSKBitmapAlphaChannel();
				}
				this.Bitmap?.MarkImageDirty("SKBitmap-Updated");
			}
		}
		/// <summary>
		/// Writes the mask into the alpha byte of every pixel of the SKBitmap, which is the
		/// bitmap's own pixels (the first refresh runs before the SKBitmap is kept, so the
		/// bitmap's pixels are taken directly). Without a mask, pixels of TransparentColor
		/// (compared on red, green and blue) become fully transparent when UsesTransparentColor
		/// is set, and other pixels keep their alpha.
		/// </summary>
		private unsafe void _RefreshSKBitmapAlphaChannel()
		{
			// Before _skBitmap is cached, this falls back to the bitmap's own pixels. Only 4-byte
			// pixels are handled.
			SKBitmap sk = _skBitmap ?? __bitmap?._sbitmap;
			if (sk == null || sk.BytesPerPixel != 4)
				return;
			byte[,] factors = _alphaFactors;
			// Nothing is changed when there is no mask and colour-key transparency is off.
			if (factors == null && !UsesTransparentColor)
				return;
			byte* pixels = (byte*)sk.GetPixels();
			if (pixels == null)
				return;

			int rowBytes = sk.RowBytes;
			int height = sk.Height;
			int width = sk.Width;
			if (factors != null)
			{
				// A smaller mask limits the loop. For example, a 100-wide, 50-high bitmap with a
				// byte[40, 80] mask has only its top-left 80x40 pixels rewritten.
				height = Math.Min(height, factors.GetLength(0));
				width = Math.Min(width, factors.GetLength(1));
			}
			// Bgra8888 keeps blue first; Rgba8888 keeps red first. Alpha is the fourth byte in both.
			bool isBgra = sk.ColorType == SKColorType.Bgra8888;
			Color key = TransparentColor;
			for (int y = 0; y < height; y++)
			{
				// Each row starts at y*RowBytes, because rows may be padded past width*4 bytes.
				byte* p = pixels + (y * rowBytes);
				for (int x = 0; x < width; x++, p += 4)
				{
					if (factors != null)
					{
						p[3] = factors[y, x];
					}
					else
					{
						byte r = isBgra ? p[2] : p[0];
						byte b = isBgra ? p[0] : p[2];
						// Matching pixels are only ever set to alpha 0 here. Pixels made
						// transparent by an earlier colour key keep alpha 0.
						if (r == key.R && p[1] == key.G && b == key.B)
							p[3] = 0;
					}
				}
			}
			// Tells Skia the pixel memory changed so it does not keep using an older version.
			sk.NotifyPixelsChanged();
		}

		private SKBitmap _CreateSKBitmap()
		{
			_skBitmap = __CreateSKBitmap();
			return _skBitmap;
		}
		/// <summary>
		/// Sets the alpha-dirty flag so the next EnsureAlphaApplied writes the mask into the pixels
		/// this returns. Without a bitmap, a blank Width x Height unpremultiplied SKBitmap is
		/// created instead.
		/// </summary>
		private SKBitmap __CreateSKBitmap()
		{
			IsSKBitmapAlphaDirty = true;
			if (this.Bitmap != null)
			{
				if (this.Bitmap._sbitmap.AlphaType == SKAlphaType.Premul)
				{
					Log.CodingError("ABM.__CreateSKBitmap, back AlphaType: {0}, {1}", this.Bitmap._sbitmap.AlphaType, this.Name);
				}
				return this.Bitmap._sbitmap;
			}
			Log.CodingError("ABM.__CreateSKBitmap() - failed: {0}", Name);
			return Bitmap._CreateSKBitmap(Width, Height, AlphaType);
		}

		/// <summary>
		/// _RefreshSKBitmapAlphaChannel compares this only on red, green and blue.
		/// EnsureAlphaFactorsExist compares whole Color values with ==.
		/// </summary>
		public Color TransparentColor { get; set; }
		public bool UsesTransparentColor = true;

		public byte MaxAlpha;

		/// <summary>
		/// Indexed [y, x]. The public setter skips the size check done by _OnLoadImageMask.
		/// </summary>
		private byte[,] _alphaFactors;
		public byte[,] AlphaFactors
		{
			get { return _alphaFactors; }
			set { _alphaFactors = value; }
		}

		/// <summary>
		/// Runs the same Dispose path if the object was never disposed explicitly.
		/// </summary>
		~AlphaBitmap()
		{
			if (!_isDisposed)
			{
				Dispose();
			}
		}
		private int _id;
		private bool _isDisposed;
		/// <summary>
		/// Maps each registered bitmap to the first instance that wrapped it. OnConstruct uses it
		/// to detect sharing, and Dispose removes the entry when the owner releases the bitmap.
		/// </summary>
		private static Dictionary<Bitmap, AlphaBitmap> Bitmaps = new Dictionary<Bitmap, AlphaBitmap>();
		private static int s_NextID = 1;

		/// <summary>
		/// The bitmap is stored before the name is shortened, so Filename keeps the full path. The
		/// name becomes the part after the last '/' plus "#id", for example "dial.png#7".
		/// </summary>
		private void OnConstruct(string name, bool forceNoBitmapOwnership, Bitmap bitmap = null, Color? transColor = null)
		{
			if (transColor != null) { TransparentColor = transColor.Value; }

			bool needLoad = (bitmap == null);
			if (needLoad)
			{
				Filename = name;
				bitmap = lorriRo.Bitmaps.LoadFromFile(name);
			}

			_SetBitmap("OnConstruct" + name, bitmap, needLoad);

			Paths.FixPath(ref name);

			int idx = name.LastIndexOf('/');
			if (idx >= 0)
			{
				name = name.Substring(idx + 1);
			}

			// A second call would re-register the bitmap and take a new id, so it stops here.
			if (_id > 0)
			{
				Log.Error("AlphaBitmap.OnConstruct() - called more than once: {0}", name);
				return;
			}
			_id = s_NextID++;
			Name = name + "#" + _id;

			if (_bitmap != null)
			{
				Height = _bitmap.Height;
				Width = _bitmap.Width;
				// Sharing example: the first wrapper of a bitmap gets id 3 and owns it. A second
				// wrapper becomes "<SHARED>name#4", takes id 3, and both lose ownership. The
				// second wrapper adds nothing to ActivePixelCount or ActiveBitmaps.
				if (Bitmaps.ContainsKey(_bitmap))
				{
					Name = "<SHARED>" + Name;
					AlphaBitmap orig = Bitmaps[_bitmap];
					orig.ownsBitmap = false;
					this._id = orig._id;

					this.ownsBitmap = false;
				}
				else
				{
					int pc = _bitmap.Height * _bitmap.Width;
					ActivePixelCount += pc;
					Bitmaps.Add(_bitmap, this);
					ownsBitmap = !forceNoBitmapOwnership;

					ActiveBitmaps.Add(_id, this.ToString());
				}
			}
		}
		/// <summary>
		/// Repeated calls return at once. The release runs only if the id is not yet in
		/// DisposedBitmaps. Only the owner disposes the bitmap and subtracts its pixels, but every
		/// instance drops its reference. Exceptions are logged rather than thrown.
		/// </summary>
		public void Dispose()
		{
			try
			{
				if (_isDisposed) return;
				_isDisposed = true;

				if (ActiveBitmaps.ContainsKey(_id))
				{
					ActiveBitmaps.Remove(_id);
				}
				if (!DisposedBitmaps.ContainsKey(_id))
				{
					// for debugging/tracing
					DisposedBitmaps.Add(_id, Name);
					if (_bitmap != null)
					{
						if (ownsBitmap)
						{
							int pc = Height * Width;
							ActivePixelCount -= pc;

							_bitmap.Dispose();
							if (Bitmaps.ContainsKey(_bitmap))
							{
								Bitmaps.Remove(_bitmap);
							}
						}
						_SetBitmap("Dispose", null);
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("AlphaBitmap.Dispose() - failed with exception: {0}, {1}", Name, ex);
			}
		}

		/// <summary>
		/// Set in OnConstruct. Cleared on both instances when a second one wraps the same bitmap.
		/// </summary>
		private bool ownsBitmap;

		/// <summary>
		/// A packed block of Width*Height pixels, BytesPerPixel each with no row padding, from
		/// Platform.MemoryManager. The blend and copy routines step through it as 32-bit values.
		/// </summary>
		public class BitmapPixels
		{
			/// <summary>
			/// Written as the first int of each mask ".bin" file. LoadAlphaMask rejects files with
			/// any other value.
			/// </summary>
			public const int FileFormatVersion = 2;

			public IntPtr PixelsPtr;
			public int Height;
			public int Width;

			public static int BytesPerPixel 
			{ 
				get
				{ 
					return lorriRo.Bitmaps.PixelFormatByteSize; 
				} 
			}
			public int PixelCount { get { return Height * Width; } }

			public BitmapPixels()
			{

			}
			/// <summary>
			/// If allocation throws, the error is logged and PixelsPtr stays zero.
			/// </summary>
			public BitmapPixels(int width, int height)
			{
				Width = width;
				Height = height;
				int size = BytesPerPixel * height * width;
				try
				{
					PixelsPtr = Platform.MemoryManager.AllocatePermanent(size, "AlphaBMPix.New");
				}
				catch (Exception ex)
				{
					Log.Error("BitmapPixels.Construct() - failed: {0} x {1}, {2}", width, height, ex);
				}
			}

			public static Dictionary<string, BitmapPixels> _bitmapCache = new Dictionary<string, BitmapPixels>();
			public static int TotalLoadingTimeMsec = 0;

			/// <summary>
			/// The end coordinates are inclusive: a 10-wide source gives srcEndX 9.
			/// </summary>
			public virtual void BlendToBitmap(BitmapData bData, int srcStartX, int srcStartY, int destStartX, int destStartY,
				int masterAlpha,
				byte[,] alphaFactors)
			{
				// Assemble parameters for the full-range call, then call it
				int srcEndX = Width - 1;
				int srcEndY = Height - 1;
				this.BlendToBitmap(bData, srcStartX, srcEndX, srcStartY, srcEndY, destStartX, destStartY, masterAlpha, alphaFactors);
			}
			/// <summary>
			/// Clips the source range to the destination. srcRowIncrement is the number of source
			/// pixels to skip after each row. Example: a 10-wide source with destStartX -3 starts
			/// at srcStartX 3, with an increment of 3. A destination 5 wide then trims 2 more at
			/// the end, giving srcEndX 7 and an increment of 5, so each 5-pixel row plus 5 spans
			/// 10.
			/// </summary>
			public virtual void BlendToBitmap(BitmapData bData, int srcStartX, int srcEndX, int srcStartY, int srcEndY,
				int destStartX, int destStartY,
				int masterAlpha,
				byte[,] alphaFactors)
			{
				int srcRowIncrement = Width - 1 - srcEndX + srcStartX;

				if (destStartX < 0)
				{
					srcStartX += -destStartX;
					srcRowIncrement = Width - 1 - srcEndX + srcStartX;
					destStartX = 0;
				}
				if (destStartY < 0)
				{
					srcStartY += -destStartY;
					destStartY = 0;
				}

				int destEndX = destStartX + (srcEndX - srcStartX);
				int destEndY = destStartY + (srcEndY - srcStartY);

				if (destEndX >= bData.Width)
				{
					int trimEnd = ((destEndX - bData.Width) + 1);
					srcEndX -= trimEnd;
					destEndX -= trimEnd;
					srcRowIncrement += trimEnd;
				}
				if (destEndY >= bData.Height)
				{
					int trimDownEnd = ((destEndY - bData.Height) + 1);
					srcEndY -= trimDownEnd;
					destEndY -= trimDownEnd;
				}

				int destWidth = 1 + destEndX - destStartX;
				int destHeight = 1 + destEndY - destStartY;

				if (destHeight > 0 && destWidth > 0 && masterAlpha > 0)
				{
					int dwidth = bData.Width;

					// The destination row length in pixels comes from Stride, so padded rows are
					// skipped. destWidestExtra is the number of pixels left over after each drawn
					// row.
					int stride = bData.Stride / lorriRo.Bitmaps.PixelFormatByteSize;
					if (stride != dwidth)
					{
						dwidth = stride;
					}

					int destWidestExtra = dwidth - destWidth;
					int destIndexStart = destStartX + (dwidth * destStartY);

					// No mask with masterAlpha below 255 uses a uniform blend, and 255 or above
					// uses a straight copy. With a mask, the blend is per pixel. A masterAlpha of
					// 0 or less draws nothing.
					if (alphaFactors == null)
					{
						if (masterAlpha < 255)
						{
							_BlendToBitmap(bData, srcStartX, srcEndX, srcStartY, srcEndY, srcRowIncrement, destStartX, destStartY, destWidestExtra, masterAlpha);
						}
						else
						{
							_CopyToBitmap(bData, srcStartX, srcEndX, srcStartY, srcEndY, srcRowIncrement, destIndexStart, destWidestExtra);
						}

					}
					else
					{
						this._BlendToBitmap(bData, srcStartX, srcEndX, srcStartY, srcEndY, srcRowIncrement, destStartX, destStartY, destWidestExtra, masterAlpha, alphaFactors);
					}
				}
			}
			/// <summary>
			/// The mask is indexed with source coordinates, so it must match the source pixel size.
			/// Example: mask 200 with masterAlpha 128 gives (200*128)&gt;&gt;8 = 100. Bytes 0 to 2
			/// are blended, and the result's top byte is forced to 0xFF.
			/// </summary>
			protected unsafe void _BlendToBitmap(BitmapData bData, int srcStartX, int srcEndX, int srcStartY, int srcEndY,
				int srcRowIncrement, int destStartX, int destStartY, int destRowIncrement,
				int masterAlpha,
				byte[,] alphaFactors)
			{
				uint* dPixel = (uint*)bData.Scan0.ToPointer();
				uint* sPixel = (uint*)this.PixelsPtr;

				// NOTE: Pointer (exact same via uints) arithmetic 
				dPixel += destStartX + bData.Width * destStartY;
				sPixel += srcStartX + this.Width * srcStartY;

				for (int y = srcStartY; y <= srcEndY; y++)
				{
					for (int x = srcStartX; x <= srcEndX; x++)
					{
						int alpha = alphaFactors[y, x];
						if (alpha != 0)
						{
							uint sourcePixel = *sPixel;

							// The master alpha is multiplied in. Shifting by 8 gives a division by 256, which is a tad faster
							// than division by 255.
							if (masterAlpha != 256) { alpha = (alpha * masterAlpha) >> 8; }

							if (alpha != 0)
							{
								// Special cases for all opaque or all transparent. Safe to skip calculations for all
								// transparent cases.
								if (alpha == 255)
								{
									*dPixel = sourcePixel;
								}
								else
								{
									uint destinationPixel = *dPixel;
									// Example: source red 200, destination red 0, alpha 128 gives
									// (200*128 + 0*127)>>8 = 100. Because of the >>8, white on
									// white at alpha 128 gives 254, not 255.
									uint oneOverAlpha = (uint)(255 - alpha);
									uint s_B = (sourcePixel >> 16) & 0xFF;
									uint s_G = (sourcePixel >> 8) & 0xFF;
									uint s_R = sourcePixel & 0xFF;

									uint d_B = (destinationPixel >> 16) & 0xFF;
									uint d_G = (destinationPixel >> 8) & 0xFF;
									uint d_R = destinationPixel & 0xFF;

									uint b = (uint)((s_B * alpha + d_B * oneOverAlpha) >> 8);
									uint g = (uint)((s_G * alpha + d_G * oneOverAlpha) >> 8);
									uint r = (uint)((s_R * alpha + d_R * oneOverAlpha) >> 8);

									uint retval = (b << 16)
										| (g << 8)
										| (r)
										| 0xFF000000;

									*dPixel = retval;
								}
							}
						}
						dPixel++;
						sPixel++;
					}
					sPixel += srcRowIncrement;
					dPixel += destRowIncrement;
				}
			}

			/// <summary>
			/// Copies whole 32-bit pixels, including the source's top byte, unlike the blend paths,
			/// which force it to 0xFF.
			/// </summary>
			protected unsafe void _CopyToBitmap(BitmapData bData, int srcStartX, int srcEndX, int srcStartY, int srcEndY,
				int srcRowIncrement, int destIndexStart, int destRowIncrement)
			{
				uint* dPixel = (uint*)bData.Scan0.ToPointer();
				uint* sPixel = (uint*)this.PixelsPtr;

				sPixel += srcStartX + this.Width * srcStartY;
				dPixel += destIndexStart;

				for (int y = srcStartY; y <= srcEndY; y++)
				{
					for (int x = srcStartX; x <= srcEndX; x++)
					{
						uint pixel = *sPixel;
						*dPixel = pixel;

						dPixel++;
						sPixel++;
					}
					sPixel += srcRowIncrement;
					dPixel += destRowIncrement;
				}
			}

			/// <summary>
			/// Blends every pixel with the same factor through BlendPixel.
			/// </summary>
			protected virtual unsafe void _BlendToBitmap(BitmapData bData, int srcStartX, int srcEndX, int srcStartY, int srcEndY,
					int srcRowIncrement, int destStartX, int destStartY, int destRowIncrement,
					int alphaFactor)
			{
				uint* dPixel = (uint*)bData.Scan0.ToPointer();
				uint* sPixel = (uint*)this.PixelsPtr;

				dPixel += destStartX + bData.Width * destStartY;
				sPixel += srcStartX + this.Width * srcStartY;

				for (int y = srcStartY; y <= srcEndY; y++)
				{
					for (int x = srcStartX; x <= srcEndX; x++)
					{
						// NOTE: PIXELS BEING HANDLED AS UINTS FOR SPEED (e.g. when the bitmaps don't need to be scaled)
						uint sourcePixel = *sPixel;
						uint destinationPixel = *dPixel;

						uint pixel = BlendPixel(sourcePixel, destinationPixel, alphaFactor);
						*dPixel = pixel;

						dPixel++;
						sPixel++;
					}
					sPixel += srcRowIncrement;
					dPixel += destRowIncrement;
				}
			}
			/// <summary>
			/// Mixes the three low bytes and sets the top byte to 0xFF. Example: factor 64, source
			/// 255, destination 0 gives (255*64)&gt;&gt;8 = 63.
			/// </summary>
			protected uint BlendPixel(uint srcPixel, uint destPixel, int alphaFactor)
			{
				uint oneOverAlpha = (uint)(255 - alphaFactor);

				uint s_B = (srcPixel >> 16) & 0xFF;
				uint s_G = (srcPixel >> 8) & 0xFF;
				uint s_R = srcPixel & 0xFF;

				uint d_B = (destPixel >> 16) & 0xFF;
				uint d_G = (destPixel >> 8) & 0xFF;
				uint d_R = destPixel & 0xFF;

				uint b = (uint)((s_B * alphaFactor + d_B * oneOverAlpha) >> 8);
				uint g = (uint)((s_G * alphaFactor + d_G * oneOverAlpha) >> 8);
				uint r = (uint)((s_R * alphaFactor + d_R * oneOverAlpha) >> 8);

				uint retval = (b << 16)
					| (g << 8)
					| (r)
					| 0xFF000000;
				return retval;
			}
		
			/// <summary>
			/// Copies Height*Width*PixelFormatByteSize bytes as one block, so it relies on the new
			/// bitmap's rows being packed.
			/// </summary>
			public Bitmap GenerateBitmap(string name)
			{
				// This really should only be used when converting bitmaps to a "dumped"-images format
				var bitmapGenerated =  new Bitmap(Width, Height, lorriRo.Bitmaps.PixelFormat, SKAlphaType.Unpremul);

				try
				{
					uint byteCount = (uint)(lorriRo.Bitmaps.PixelFormatByteSize * Height * Width);
					Platform.Instance.MemoryCopy(bitmapGenerated._sbitmap.GetPixels(), PixelsPtr, byteCount);
				}
				catch (Exception ex)
				{
					Log.Error("GenerateBitmap() - failed: {0}, {1}", this, ex);
				}
				return bitmapGenerated;
			}
			public void Save(string filename)
			{
			}


			/// <summary>
			/// Locks the bitmap read-only in the shared pixel format. A single block copy is used
			/// only when the stride equals width*bytes and the formats match. Otherwise pixels are
			/// copied one by one, skipping each row's padding. Example: 10 pixels wide at 4 bytes
			/// with stride 48 skips (48-40)/4 = 2 pixels. The finally block unlocks the bitmap on
			/// both return paths.
			/// </summary>
			public static BitmapPixels CreateDataFromBitmap(Bitmap bitmap)
			{
				BitmapData bmpData = null;
				int size = BytesPerPixel * bitmap.Height * bitmap.Width;

				try
				{
					bmpData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
						ImageLockMode.ReadOnly,
						lorriRo.Bitmaps.PixelFormat
						);
					int xImageWidth = bmpData.Stride;
					unsafe
					{
						IntPtr sptr = (System.IntPtr)(bmpData.Scan0.ToPointer());

						IntPtr dptr = Platform.MemoryManager.AllocatePermanent(size, "AlphaBM.CreateFromBM");

						if ((xImageWidth == (bitmap.Width * BytesPerPixel)) && (bitmap.PixelFormat == lorriRo.Bitmaps.PixelFormat))
						{
							Platform.Instance.MemoryCopy(dptr, sptr, (uint)size);
						}
						else
						{
							int sNextRowOffset = (xImageWidth - (BytesPerPixel * bitmap.Width)) / BytesPerPixel;

							uint* src = (uint*)sptr;
							uint* dest = (uint*)dptr;
							for (int y = 0; y < bitmap.Height; ++y)
							{
								for (int x = 0; x < bitmap.Width; ++x)
								{
									uint pixel = *src;
									*dest = pixel;

									++dest;
									++src;
								}
								src += sNextRowOffset;
							}
						}
						return new BitmapPixels
						{
							Height = bitmap.Height,
							Width = bitmap.Width,
							PixelsPtr = dptr
						};
					}
				}
				catch (Exception ex)
				{
					Log.Error("CreateDataFromBitmap() - exception: {0}, {1}", bitmap, ex);
					return null;
				}
				finally
				{
					if (bmpData != null) { bitmap.UnlockBits(bmpData); }
				}
			}
			/// <summary>
			/// Packs red into byte 0, green into byte 1 and blue into byte 2, with the top byte
			/// 0xFF: the layout the blend routines read. Example: R 0x12, G 0x34, B 0x56 gives
			/// 0xFF563412.
			/// </summary>
			public static uint ConvertColorToRgb565(Color c)
			{
				uint r = c.R;
				uint g = c.G;
				uint b = c.B;

				uint color = (b << 16) | (g << 8) | r |
							 0xFF000000;
				return color;
			}
			/// <summary>
			/// Reverses ConvertColorToRgb565. 0xFF563412 gives R 0x12, G 0x34, B 0x56. The value
			/// 0xFFFF alone returns iColors.White instead of being decoded byte by byte.
			/// </summary>
			public static Color ConvertColor565ToColor(uint c565)
			{
				if (c565 == 0xFFFF) { return iColors.White; }
				return Color.FromArgb((int)(c565 & 0xFF), (int)((c565 >> 8) & 0xFF), (int)((c565 >> 16) & 0xFF));
			}
		}
	
		/// <summary>
		/// Acts only when no mask exists. A new array is all zero, so defaultOpacity 0 leaves every
		/// pixel transparent, as does a missing bitmap when building from the transparent colour.
		/// </summary>
		public void EnsureAlphaFactorsExist(bool createFromTransparentColor, byte defaultOpacity)
		{
			if (_alphaFactors == null)
			{
				_alphaFactors = new byte[Height, Width];
				if (defaultOpacity != 0)
				{
					if (createFromTransparentColor)
					{
						var index = 0;
						if (_bitmap != null)
						{
							for (int y = 0; y < Height; y++)
							{
								for (int x = 0; x < Width; x++)
								{
									byte alpha = (_bitmap.GetPixel(x, y) == TransparentColor) ? (byte)0 : defaultOpacity;
									_alphaFactors[y, x] = alpha;
									index += 1;
								}
							}
						}
					}
					else
					{
						for (int y = 0; y < Height; y++)
						{
							for (int x = 0; x < Width; x++)
							{
								_alphaFactors[y, x] = defaultOpacity;
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Reading Bitmap first triggers any reload and the alpha pass. Drawing then goes to the
		/// base bitmap, not the night copy. Mask changes here don't set IsSKBitmapAlphaDirty, so
		/// they reach pixel alpha only when that flag is next set.
		/// </summary>
		public void CopyFrom(AlphaBitmap sourceMap, int x, int y, int width, int height)
		{
			var bmp = Bitmap;
			bmp = __bitmap;
			_isNightModeBitmapDirty = true;
			if (bmp == null)
			{
				Log.CodingError("ABM.CopyFrom() - no local Bitmap: {0}", this.Name);
			}
			else
			{
				using (var graphics = Graphics.FromImage(bmp))
				{
					graphics.DrawImage(sourceMap.Bitmap,
						0, 0,
						new Rectangle(x, y, width, height), System.Drawing.GraphicsUnit.Pixel, true);
				}
			}
			// The mask is copied from the source rectangle at (x, y). A new mask is sized to the
			// bitmap and starts fully opaque, and an existing one keeps its own size.
			if (sourceMap._alphaFactors != null)
			{
				// The source mask must cover x..x+width by y..y+height, and this mask must be at
				// least width by height. Otherwise indexing throws. Masks loaded from a file share
				// one cached array, so writes here reach every instance that loaded the same mask
				// file.
				if (_alphaFactors == null)
				{
					EnsureAlphaFactorsExist(false, 255);
				}
				for (int yy = 0; yy < height; yy++)
				{
					for (int xx = 0; xx < width; xx++)
					{
						byte alphaFactor = sourceMap._alphaFactors[yy + y, xx + x];
						this._alphaFactors[yy, xx] = alphaFactor;
					}
				}
			}
			else if (_alphaFactors != null)
			{
				for (int yy = 0; yy < height; yy++)
				{
					for (int xx = 0; xx < width; xx++)
					{
						byte alphaFactor = 255;
						this._alphaFactors[yy, xx] = alphaFactor;
					}
				}
			}
		}

		/// <summary>
		/// Processes every PNG in the Instruments images folder.
		/// </summary>
		public static void RebuildBinFiles()
		{
			string[] imageFiles = Directory.GetFiles(Constants.ImagesDir + "Instruments/", "*.png");
			_RebuildBinFiles(imageFiles);
		}
		/// <summary>
		/// "dial.png" maps to "dial.png.bin", and "dial.png.bin" maps back to "dial.png". Mask
		/// images are decoded and their ".bin" rewritten. For other images the old ".bin" is
		/// deleted and the image is loaded through a constructor, and the instance is then
		/// discarded.
		/// </summary>
		private static void _RebuildBinFiles(string[] imageFiles)
		{
			foreach (string file in imageFiles)
			{
				string ourBinFile = null;
				string shouldBeingPath = null;
				if (file.EndsWith(".bin"))
				{
					ourBinFile = file;
					shouldBeingPath = file.Replace(".bin", "");
				}
				else
				{
					ourBinFile = file + ".bin";
					shouldBeingPath = file;
				}
				if (file.Contains("_mask."))
				{
					var alphaFactors = LoadImageMaskFromBitmap(new Bitmap(shouldBeingPath, true));
					SaveAlphaMask(shouldBeingPath, alphaFactors);
				}
				else
				{
					if (Paths.FileExists(ourBinFile))
					{
						File.Delete(ourBinFile);
					}
					new AlphaBitmap(shouldBeingPath);
				}
			}
		}

		/// <summary>
		/// Keyed by mask file name. A null result is cached too, so a missing or failed mask is not
		/// retried.
		/// </summary>
		private static Dictionary<string, byte[,]> _alphaFactorsCache = new Dictionary<string, byte[,]>();

		/// <summary>
		/// Order: cache, then the ".bin" file, then decoding the image. A decoded mask is saved as
		/// ".bin" for later loads.
		/// </summary>
		private static byte[,] LoadImageMaskFromFile(string maskFilename)
		{
			if (_alphaFactorsCache.ContainsKey(maskFilename))
			{
				return _alphaFactorsCache[maskFilename];
			}

			var alphaFactors = AlphaBitmap.LoadAlphaMask(maskFilename);

			if (alphaFactors == null)
			{
				try
				{
					var bitmap = lorriRo.Bitmaps.LoadFromFile(maskFilename);
					alphaFactors = AlphaBitmap.LoadImageMaskFromBitmap(bitmap);

					AlphaBitmap.SaveAlphaMask(maskFilename, alphaFactors);
					if (bitmap != null) { bitmap.Dispose(); }
				}
				catch (Exception ex)
				{
					Log.Error("LoadImageMaskFromFile() - failed: {0}, {1}", maskFilename, ex);
				}
			}
			_alphaFactorsCache.Add(maskFilename, alphaFactors);
			return alphaFactors;
		}
		/// <summary>
		/// Reads "&lt;filename&gt;.bin": an int version, an int height, an int width, then
		/// height*width bytes row by row. Any other version, a missing file or an error returns
		/// null.
		/// </summary>
		public static byte[,] LoadAlphaMask(string filename)
		{
			Stream fs = null;
			try
			{
				filename += ".bin";
				if (!Paths.FileExists(filename))
				{
					return null;
				}
				fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.None);
				byte[] data;
				var sharedFS = MemoryStreams.GetShared("LoadAlphaMask", filename, fs, (int)fs.Length, false, out data);
				// If a different stream comes back, the file stream is closed and the returned
				// stream is read instead.
				if (sharedFS != fs) { fs.Close(); fs = sharedFS; }

				BinaryReader r = new BinaryReader(fs);
				if (r.ReadInt32() != AlphaBitmap.BitmapPixels.FileFormatVersion) { return null; }

				int height = r.ReadInt32();
				int width = r.ReadInt32();

				byte[,] alpha = new byte[height, width];
				for (int y = 0; y < height; y++)
				{
					for (int x = 0; x < width; x++)
					{
						alpha[y, x] = r.ReadByte();
					}
				}
				r.Close();

				return alpha;
			}
			catch (Exception ex)
			{
				Log.Error("AlphaBitmap.LoadAlphaMask() - failed: {0}, {1}", filename, ex);
				return null;
			}
			finally
			{
				try { if (fs != null) { fs.Close(); } } catch { }
			}
		}
		/// <summary>
		/// Writes the layout LoadAlphaMask reads, replacing any existing ".bin". A null mask writes
		/// nothing.
		/// </summary>
		public static void SaveAlphaMask(string filename, byte[,] alphaFactors)
		{
			if (alphaFactors == null) { return; }
			Paths.EnsureDirectoryExistsForFilePath(filename);
			filename += ".bin";
			var fs = new FileStream(filename, FileMode.Create);
			BinaryWriter w = new BinaryWriter(fs);
			w.Write(AlphaBitmap.BitmapPixels.FileFormatVersion);

			int height = alphaFactors.GetLength(0);
			int width = alphaFactors.GetLength(1);
			w.Write(height);
			w.Write(width);

			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					byte value = alphaFactors[y, x];
					w.Write(value);
				}
			}
			w.Close();
			fs.Close();
		}
		/// <summary>
		/// Allocates [Height, Width] and fills it from the image's pixel data.
		/// </summary>
		public static byte[,] LoadImageMaskFromBitmap(Bitmap alphaBitmap)
		{
			if (alphaBitmap == null) { return null; }
			var alphaFactors = new byte[alphaBitmap.Height, alphaBitmap.Width];

			AlphaBitmap.LoadImageMaskFromBitmap(alphaBitmap, alphaFactors);

			return alphaFactors;
		}
		/// <summary>
		/// One byte per pixel is read as gray. Any other size takes the 32-bit path.
		/// </summary>
		public static void LoadImageMaskFromBitmap(Bitmap alphaBitmap, byte[,] alphaFactors)
		{
			if (alphaBitmap._sbitmap.Info.BytesPerPixel == 1)
			{
				LoadImageMaskFromBitmap_Gray8(alphaBitmap, alphaFactors);
			}
			else
			{
				LoadImageMaskFromBitmap_BGR8888(alphaBitmap, alphaFactors);
			}
		}
		/// <summary>
		/// Takes the low byte of each 32-bit pixel, read as consecutive Width*Height values. A gray
		/// mask image has equal channels, so that byte is its gray level.
		/// </summary>
		public unsafe static void LoadImageMaskFromBitmap_BGR8888(Bitmap alphaBitmap, byte[,] alphaFactors)
		{
			uint* pixelsPtr = (uint*)alphaBitmap._sbitmap.GetPixels();

			int index = 0;
			int yBmp = alphaBitmap.Height;
			int xBmp = alphaBitmap.Width;
			for (int y = 0; y < yBmp; y++)
			{
				for (int x = 0; x < xBmp; x++)
				{
					byte alpha = (byte)(pixelsPtr[index] & 0xFF);

					alphaFactors[y, x] = alpha;

					index += 1;
				}
			}
		}

		/// <summary>
		/// Reads one byte per pixel as consecutive Width*Height bytes.
		/// </summary>
		public unsafe static void LoadImageMaskFromBitmap_Gray8(Bitmap alphaBitmap, byte[,] alphaFactors)
		{
			byte* pixelsPtr = (byte*)alphaBitmap._sbitmap.GetPixels();

			int index = 0;
			int yBmp = alphaBitmap.Height;
			int xBmp = alphaBitmap.Width;
			for (int y = 0; y < yBmp; y++)
			{
				for (int x = 0; x < xBmp; x++)
				{
					byte alpha = pixelsPtr[index];

					alphaFactors[y, x] = alpha;

					index += 1;
				}
			}
		}

	
		/// <summary>
		/// Draws the image with its alpha applied (the darkened copy in night mode), top left at
		/// atLoc, scaled by scale, or stretched to resizeSize.X by resizeSize.Y pixels when given.
		/// The image is drawn upright; the callers draw icons that do not turn with the map.
		/// </summary>
		private void _PaintV2__Basic(SKCanvas gn, System.Drawing.Point atLoc, bool canRotate, float scale, Point? resizeSize)
		{
			if (gn == null)
				return;
			// Reading Bitmap applies the mask and night mode before drawing.
			Bitmap bitmap = this.Bitmap;
			SKBitmap src = bitmap?._sbitmap;
			if (src == null)
				return;

			// Example: Width 40 and Height 20 at scale 1.5 draw 60x30. A resizeSize of (100, 50)
			// draws 100x50 and ignores scale.
			float width = resizeSize.HasValue ? resizeSize.Value.X : Width * scale;
			float height = resizeSize.HasValue ? resizeSize.Value.Y : Height * scale;
			gn.DrawBitmap(src, SKRect.Create(atLoc.X, atLoc.Y, width, height));
		}

		/// <summary>
		/// Passes straight through to _PaintV2__Basic with the same arguments.
		/// </summary>
		public void Paint(SKCanvas gn, System.Drawing.Point atLoc, bool canRotate, float scale, Point? resizeSize = null)
		{
			_PaintV2__Basic(gn, atLoc, canRotate, scale, resizeSize);
		}
	}

}
