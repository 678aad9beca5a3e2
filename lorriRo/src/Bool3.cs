namespace lorriRo
{
	/// <summary>A yes/no answer that may not be known.</summary>
	public enum Bool3 : byte
	{
		Unknown = 0,
		Yes = 1,
		No = 2,
	}
}
