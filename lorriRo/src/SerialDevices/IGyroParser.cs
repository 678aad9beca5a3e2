namespace lorriRo.SerialDevices
{
	/// <summary>
	/// Reads pitch and roll (whole degrees) out of one AHRS device's text lines or binary data.
	/// Both methods return false, with pitch and roll 0, when the input is not that device's.
	/// </summary>
	public interface IGyroParser
	{
		string Name { get; }
		bool Parse(string line, out int pitch, out int roll);
		bool ParseBytes(byte[] data, out int pitch, out int roll);
	}
}
