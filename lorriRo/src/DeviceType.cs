namespace lorriRo
{
	/// <summary>
	/// What kind of device this program runs on (Constants.LocalDeviceType), and what kind of
	/// device an attached-device controller drives (ISerialDeviceController.DeviceType).
	/// </summary>
	public enum DeviceType
	{
		Unknown = 0,
		Android,
		iFly520,
		iFly700,
		iFly720,
		iFly740,
		lorriRo520 = iFly520,
		lorriRo700 = iFly700,
		lorriRo720 = iFly720,

		Simulator = 100,
		Adsb,
		GPS,
		Gyro,
		Nmea,
	}
}
