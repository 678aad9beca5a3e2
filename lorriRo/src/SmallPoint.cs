using System.Drawing;

namespace lorriRo
{
	/// <summary>
	/// A screen position kept in two shorts, small enough to live in every weather station
	/// record. (0,0) means "not placed on the screen".
	/// </summary>
	public struct SmallPoint
	{
		public short X;
		public short Y;

		/// <summary>
		/// Stores the screen position in <paramref name="point"/>. Returns false, leaving the
		/// point unplaced (0,0), when the position lies beyond what a short holds, which is far
		/// outside any screen.
		/// </summary>
		public static bool Create(int x, int y, ref SmallPoint point)
		{
			if (x < short.MinValue || x > short.MaxValue || y < short.MinValue || y > short.MaxValue)
			{
				point = default(SmallPoint);
				return false;
			}
			point.X = (short)x;
			point.Y = (short)y;
			return true;
		}

		public static explicit operator Point(SmallPoint point)
		{
			return new Point(point.X, point.Y);
		}

		public override string ToString()
		{
			return "(" + X + ", " + Y + ")";
		}
	}
}
