namespace lorriRo.SerialDevices
{
	/// <summary>
	/// Decides from a sample read off a port whether a controller can use that port.
	/// </summary>
	public interface ISerialPortRule
	{
		int RequiredBaud { get; }
		int RequiredDataBits { get; }
		System.IO.Ports.Parity RequiredParity { get; }
		System.IO.Ports.StopBits RequiredStopBits { get; }

		bool CanHandle(SerialPortSample sample);
	}
}
