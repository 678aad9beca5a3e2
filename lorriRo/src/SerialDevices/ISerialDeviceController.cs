using System.Collections.Generic;

namespace lorriRo.SerialDevices
{
	/// <summary>
	/// A controller for one kind of attached device (ADS-B receiver, GPS, AHRS, NMEA output,
	/// simulator feed). SerialDeviceControllerMediator offers it ports that match its rules.
	/// </summary>
	public interface ISerialDeviceController
	{
		/// <summary>The controller that gets every port no other controller claims.</summary>
		bool IsDefaultController { get; }

		IEnumerable<ISerialPortRule> GetRules();
		void HandlePort(ISmartSerialPort serialPort);
		void OnSystemReadyForData();
		string GetStatusText();
	}
}
