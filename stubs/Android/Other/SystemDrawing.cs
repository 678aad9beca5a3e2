// Stand-in for the System.Drawing names that .NET forwards to System.Drawing.Common (which is
// Windows-only and clashes with the program's own Brush/Font/Pen): only the names the program uses.
namespace System.Drawing
{
	[Flags]
	public enum FontStyle { Regular = 0, Bold = 1, Italic = 2, Underline = 4, Strikeout = 8 }

	public enum GraphicsUnit { World = 0, Display = 1, Pixel = 2, Point = 3, Inch = 4, Document = 5, Millimeter = 6 }

	public sealed class FontFamily
	{
		public FontFamily(string name) { Name = name; }
		public string Name { get; }
		public override string ToString() => "[FontFamily: Name=" + Name + "]";
	}
}

namespace System.Drawing.Drawing2D
{
	public enum DashStyle { Solid = 0, Dash = 1, Dot = 2, DashDot = 3, DashDotDot = 4, Custom = 5 }
}

namespace System.Drawing.Imaging
{
	public enum ImageLockMode { ReadOnly = 1, WriteOnly = 2, ReadWrite = 3, UserInputBuffer = 4 }

	public enum PixelFormat
	{
		Undefined = 0,
		Format24bppRgb = 137224,
		Format32bppRgb = 139273,
		Format32bppPArgb = 925707,
		Format32bppArgb = 2498570,
	}

	public sealed class ImageFormat
	{
		readonly string _name;

		ImageFormat(string name) { _name = name; }

		public static ImageFormat Png { get; } = new ImageFormat("Png");
		public static ImageFormat Jpeg { get; } = new ImageFormat("Jpeg");
		public static ImageFormat Bmp { get; } = new ImageFormat("Bmp");

		public override string ToString() => _name;
	}

	public sealed class ColorMatrix
	{
	}
}
