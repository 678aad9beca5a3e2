namespace lorriRo.SerialDevices
{
	/// <summary>
	/// A port carried over Bluetooth; the controllers keep it apart from the other ports because it
	/// is not found by scanning and is not released to other controllers.
	/// </summary>
	public interface ISmartSerialPortBlueTooth : ISmartSerialPort
	{
	}
}
