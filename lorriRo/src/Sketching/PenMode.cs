namespace lorriRo.Sketching
{
	/// <summary>
	/// What a touch on the sketch does; _Off while panning.
	/// </summary>
	public enum PenMode
	{
		Pen,
		Highlighter,
		Eraser,
		_Off,
	}
}
