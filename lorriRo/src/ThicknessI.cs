namespace lorriRo
{
	/// <summary>Widths of the four sides of a frame (margins, padding), in whole pixels.</summary>
	public struct ThicknessI
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;

		public ThicknessI(int left, int top, int right, int bottom)
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}

		public override string ToString()
		{
			return "(" + Left + ", " + Top + ", " + Right + ", " + Bottom + ")";
		}
	}
}
