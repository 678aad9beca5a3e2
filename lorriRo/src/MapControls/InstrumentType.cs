namespace lorriRo.MapControls
{
	/// <summary>
	/// The instruments a user can place on the map or the instrument panel. Saved layouts store
	/// the name (InstrumentInfo.TypeName), not the number. None holds a slot without a control.
	/// </summary>
	public enum InstrumentType
	{
		None,

		Altitude,
		AltitudeAGL,
		FlightTime,
		Course,
		Speed,
		FixQuality,
		Bearing,
		BearingFinal,
		Turn,
		TurnTimer,
		XTE,
		VMG,
		CourseTape,
		NewCourseTape,
		ETAFinal,
		ETAWaypoint,
		ETEFinal,
		ETEWaypoint,
		Waypoint,
		Final,
		DistFinal,
		DistWaypoint,
		Time,
		ZuluTime,
		VerticalSpeedToTarget,

		// EFIS-only
		VerticalSpeed,
		VerticalProfile,
		Speedometer,
		Altimeter,
		TurnRateIndicator,
		VerticalSpeedometer,
		CDI,
		HSI,
		ArtificialHorizon,
		AdsbStatus,
		TrafficInstrument,
		TrafficStatus,
		AltSetting,
		PressureAlt,
		TargetAltitude,
		CurrentLocation,
		Timer1,
		Timer2,
		Timer3,
		Timer4,
		Timer5,
		BatteryLevel,

		// EFIS-combined-only
		GrndSpdTape,
		AltitudeTape,
		VertSpdTape,
		AngleOfAttack,
		AirTemp,
		View3D,
		EfisToggle,

		// Newer/compounding gauges
		GroundSpeed,
		VerticalSpeedPressure,
		GLoad,
		MangeticHeading,
		Slip,
		IndicatedAirspeed,
	}
}
