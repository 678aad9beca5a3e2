// Stand-in for Android.Graphics and Android.Graphics.Drawables of Mono.Android: only the members the
// program calls. Bitmap and Canvas are backed by SkiaSharp.
using SkiaSharp;

namespace Android.Graphics
{
	public class Rect : Java.Lang.Object
	{
		public Rect() { }
		public Rect(int left, int top, int right, int bottom) { Set(left, top, right, bottom); }
		/// <summary>
		/// A null rectangle throws NullReferenceException in this stub, unlike Android, whose copy
		/// constructor gives an all-zero rectangle.
		/// </summary>
		public Rect(Rect r) { Set(r.Left, r.Top, r.Right, r.Bottom); }

		public int Left { get; set; }
		public int Top { get; set; }
		public int Right { get; set; }
		public int Bottom { get; set; }

		public int Width() => Right - Left;
		public int Height() => Bottom - Top;
		public bool Contains(int x, int y) => x >= Left && x < Right && y >= Top && y < Bottom;

		public void Set(int left, int top, int right, int bottom)
		{
			Left = left; Top = top; Right = right; Bottom = bottom;
		}

		public override string ToString() => $"Rect({Left}, {Top} - {Right}, {Bottom})";
	}

	public class Point : Java.Lang.Object
	{
		public Point() { }
		public Point(int x, int y) { X = x; Y = y; }

		public int X { get; set; }
		public int Y { get; set; }
	}

	/// <summary>An ARGB colour.</summary>
	public struct Color
	{
		readonly uint _argb;

		public Color(int argb) { _argb = (uint)argb; }
		public Color(byte r, byte g, byte b) : this(r, g, b, 255) { }
		public Color(int r, int g, int b) : this((byte)r, (byte)g, (byte)b, 255) { }
		public Color(byte r, byte g, byte b, byte a) { _argb = ((uint)a << 24) | ((uint)r << 16) | ((uint)g << 8) | b; }

		public byte A => (byte)(_argb >> 24);
		public byte R => (byte)(_argb >> 16);
		public byte G => (byte)(_argb >> 8);
		public byte B => (byte)_argb;
		public int ToArgb() => (int)_argb;

		public static Color Argb(int alpha, int red, int green, int blue) => new Color((byte)red, (byte)green, (byte)blue, (byte)alpha);
		public static Color Rgb(int red, int green, int blue) => Argb(255, red, green, blue);

		public static Color Transparent => new Color(0);
		public static Color Black => Rgb(0, 0, 0);
		public static Color White => Rgb(255, 255, 255);

		public static implicit operator int(Color c) => (int)c._argb;

		internal SKColor ToSK() => new SKColor(R, G, B, A);
	}

	public class Bitmap : Java.Lang.Object
	{
		internal SKBitmap SK { get; }

		Bitmap(SKBitmap sk) { SK = sk; }

		public int Width => SK.Width;
		public int Height => SK.Height;

		public static Bitmap CreateBitmap(int width, int height, Config config)
		{
			return new Bitmap(new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul)));
		}

		/// <summary>The pixels (RGBA, premultiplied), held until UnlockPixels.</summary>
		public IntPtr LockPixels() => SK.GetPixels();
		public void UnlockPixels() { }

		public bool Compress(CompressFormat format, int quality, System.IO.Stream stream)
		{
			var f = format == CompressFormat.Png ? SKEncodedImageFormat.Png : format == CompressFormat.Webp ? SKEncodedImageFormat.Webp : SKEncodedImageFormat.Jpeg;
			using (var data = SK.Encode(f, quality))
			{
				if (data == null)
					return false;
				data.SaveTo(stream);
			}
			return true;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				SK.Dispose();
		}

		public sealed class Config : Java.Lang.Object
		{
			Config() { }
			public static Config Argb8888 { get; } = new Config();
		}

		public enum CompressFormat { Jpeg, Png, Webp }
	}

	public class Canvas : Java.Lang.Object
	{
		internal SKCanvas SK { get; }

		public Canvas(Bitmap bitmap) { SK = new SKCanvas(bitmap.SK); }
		internal Canvas(SKCanvas canvas) { SK = canvas; }

		public void DrawColor(Color color) => SK.DrawColor(color.ToSK());

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				SK.Flush();
		}
	}

	public class Paint : Java.Lang.Object
	{
		public Paint() { }
		/// <summary>
		/// A new paint's colour is default(Color), which is transparent (0) in this stub, unlike
		/// Android, where a new Paint is opaque black.
		/// </summary>
		public Color Color { get; set; }
	}
}

namespace Android.Graphics.Drawables
{
	public abstract class Drawable : Java.Lang.Object
	{
		internal virtual Color? FillColor => null;
	}

	public class ColorDrawable : Drawable
	{
		public ColorDrawable(Color color) { Color = color; }
		public Color Color { get; set; }
		internal override Color? FillColor => Color;
	}
}
