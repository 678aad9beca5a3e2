namespace lorriRo.Sketching
{
	/// <summary>
	/// Kind of a sketch command; written as one byte before each saved command.
	/// </summary>
	public enum SketchCommandType : byte
	{
		Lines = 0,
		Image = 1,
		Rectangle = 2,
		Text = 3,
		Erase = 4,
		Clear = 5,
	}
}
