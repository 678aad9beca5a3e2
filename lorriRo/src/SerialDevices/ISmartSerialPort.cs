using System;
using System.IO.Ports;

namespace lorriRo.SerialDevices
{
	/// <summary>
	/// A data link to a device, whatever carries it (USB serial, UDP, Bluetooth, TCP, a file being
	/// played back). Ports that have no line settings (UDP, Bluetooth) throw NotSupportedException
	/// from the settings members.
	/// </summary>
	public interface ISmartSerialPort : IDisposable
	{
		string Name { get; }
		string PortName { get; }
		string Tag { get; set; }
		bool IsUDP { get; }
		bool IsOpen { get; }
		int ErrorCount { get; }
		Application.Settings.Wifi.Brand Brand { get; }

		int BaudRate { get; }
		int MaxBaud { get; }
		int DataBits { get; }
		Parity Parity { get; }
		StopBits StopBits { get; }
		bool DtrEnable { set; }

		void Open(int baudRate, Parity parity, int dataBits, StopBits stopBits);
		void Close();
		void OnDetectionComplete();

		/// <summary>Listens for one batch of data and hands it to callback (used while detecting what is on the port).</summary>
		void ListenOnce(string reason, Action<byte[]> callback);

		int BytesToRead();
		byte[] ReadExistingBytes();
		string ReadExisting();
		string ReadLine();

		void Write(string line);
		void WriteLine(string line);
		void WriteLines(string[] lines);
		void WriteBytes(byte[] bytes);
	}
}
