namespace lorriRo
{
	/// <summary>
	/// The interaction state a control is drawn in; each has its own style in a UIStyle_Set.
	/// </summary>
	public enum UIMode
	{
		Normal,
		Disabled,
		Hovered,
		Focused,
		Pressed,
	}
}
