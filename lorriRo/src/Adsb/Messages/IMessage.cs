namespace lorriRo.Adsb.Messages
{
	/// <summary>
	/// A decoded receiver message; MessageType is its message ID (the first byte of its frame).
	/// </summary>
	public interface IMessage
	{
		MessageType MessageType { get; }
	}
}
