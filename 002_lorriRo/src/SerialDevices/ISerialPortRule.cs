namespace lorriRo.SerialDevices
{
	/// <summary>
	/// Decides from a sample read off a port whether a controller can use that port.
	/// </summary>
	public interface ISerialPortRule
	{
		bool CanHandle(SerialPortSample sample);
	}
}
