using System;

namespace lorriRo.SerialDevices
{
	/// <summary>
	/// Raised by a GPS connection holder each time a usable sentence arrives on its port.
	/// </summary>
	public delegate void DataArrived(GpsConnectionHolder sender, EventArgs e);
}
