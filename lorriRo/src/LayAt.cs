namespace lorriRo
{
	/// <summary>
	/// Where LayoutManager places the next control: below the previous row, to the right of the
	/// previous control, or where the control already is.
	/// </summary>
	public enum LayAt
	{
		NextDown,
		NextRight,
		Special,
	}
}
