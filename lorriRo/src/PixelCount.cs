using System;

namespace lorriRo
{
	/// <summary>
	/// A distance on the screen in whole pixels, used as the reach of a touch when searching the
	/// map for the objects near a finger (Near &lt; Standard &lt; AboveStandard &lt; Far &lt; Farther).
	/// </summary>
	public struct PixelCount
	{
		/// <summary>Whole pixels.</summary>
		public int Value;

		public PixelCount(int pixels)
		{
			Value = pixels;
		}

		/// <summary>Rounds to the nearest pixel.</summary>
		public PixelCount(double pixels)
		{
			Value = (int)Math.Round(pixels);
		}

		public static readonly PixelCount Zero = new PixelCount(0);
		/// <summary>A touch right on the object.</summary>
		public static readonly PixelCount Near = new PixelCount(20);
		/// <summary>The usual reach of a fingertip.</summary>
		public static readonly PixelCount Standard = new PixelCount(40);
		public static readonly PixelCount AboveStandard = new PixelCount(55);
		public static readonly PixelCount Far = new PixelCount(70);
		public static readonly PixelCount Farther = new PixelCount(100);
		public static readonly PixelCount MaxValue = new PixelCount(int.MaxValue);

		public override string ToString()
		{
			return Value.ToString() + " px";
		}
	}
}
