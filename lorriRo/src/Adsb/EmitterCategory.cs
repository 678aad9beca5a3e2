namespace lorriRo.Adsb
{
	/// <summary>
	/// Emitter category of a traffic report (GDL 90 traffic report byte 18).
	/// </summary>
	public enum EmitterCategory : byte
	{
		NoAircraftTypeInformation = 0,
		Light = 1,
		Small = 2,
		Large = 3,
		HighVortexLarge = 4,
		Heavy = 5,
		HighlyManeuverable = 6,
		Rotorcraft = 7,
		Glider = 9,
		LighterThanAir = 10,
		Parachutist = 11,
		Ultralight = 12,
		UnmannedAerialVehicle = 14,
		SpaceVehicle = 15,
		SurfaceEmergencyVehicle = 17,
		SurfaceServiceVehicle = 18,
		PointObstacle = 19,
		ClusterObstacle = 20,
		LineObstacle = 21,
	}
}
