namespace lorriRo.Data
{
	/// <summary>
	/// The own ship as the instruments, layers and alerts read it: position and motion from the
	/// GPS and the map's airplane (AppLogic._UpdateCurrentProjectionAirplaneState), air data and
	/// attitude from an AHRS or ADS-B receiver. Readings a source never sent stay null.
	/// </summary>
	public class AircraftState
	{
		public static readonly AircraftState Current = new AircraftState();

		#region Position and Motion

		public Coordinate Location = Coordinate.Null;

		/// <summary>
		/// The point 3 minutes ahead along the course, or the location when slow.
		/// </summary>
		public Coordinate LookAhead = Coordinate.Null;

		public Altitude Altitude = Altitude.Null;
		public Altitude Altitude_Displayed = Altitude.Null;

		/// <summary>
		/// Error band of the GPS altitude.
		/// </summary>
		public Altitude Altitude_Error = Altitude.Null;

		public Altitude AGL = Altitude.Null;
		public Altitude AGL_Displayed = Altitude.Null;
		public Altitude AGL_Error = Altitude.Null;

		/// <summary>
		/// Lowest height above terrain expected within MinAGL_ProjectionTime.
		/// </summary>
		public Altitude MinAGL_Projected = Altitude.Null;
		public Time MinAGL_ProjectionTime = Time.FromSeconds(30);

		/// <summary>
		/// Ground speed.
		/// </summary>
		public Speed Speed = Speed.Zero;

		/// <summary>
		/// True course over the ground.
		/// </summary>
		public Angle Course = Angle.Zero;

		public VerticalSpeed VerticalSpeed = VerticalSpeed.Zero;

		/// <summary>
		/// Climb gradient: vertical speed over distance per minute, in 1/1024 units.
		/// </summary>
		public IntegerFloats.Scalar10 GlideSlope;

		public FlightPhase FlightPhase = FlightPhase.Unknown;

		/// <summary>
		/// Turn rate in degrees per minute, measured over LastTurnRateUpdateTime windows.
		/// </summary>
		public int TurnRateDPM;
		public Time LastTurnRateUpdateTime = Time.Null;
		public Angle LastTurnRateCourseReading = Angle.Null;

		#endregion

		#region Air Data and Attitude

		/// <summary>
		/// Null again when no reading has come for 5 seconds.
		/// </summary>
		public Speed? IndicatedAirspeed
		{
			get { return Time.ApplicationTime < _indicatedAirspeedTime + Time.FromSeconds(5) ? _indicatedAirspeed : null; }
			set { _indicatedAirspeed = value; _indicatedAirspeedTime = Time.ApplicationTime; }
		}
		private Speed? _indicatedAirspeed;
		private Time _indicatedAirspeedTime;

		public Altitude? PressureAltitude;
		public VerticalSpeed VerticalAirspeedPressure = VerticalSpeed.Null;

		/// <summary>
		/// Degrees.
		/// </summary>
		public int? MagneticHeading;
		public int? Slip;
		public int TurnRateDegPerSecViaADSB;

		/// <summary>
		/// Degrees.
		/// </summary>
		public byte? AngleOfAttack;

		/// <summary>
		/// As sent by the receiver.
		/// </summary>
		public int? OutsideAirTemperature;

		public float? MaxGLoad { get; private set; }
		public float? MinGLoad { get; private set; }

		/// <summary>
		/// Each reading also widens MaxGLoad and MinGLoad.
		/// </summary>
		public float? GLoad
		{
			get { return _gLoad; }
			set
			{
				_gLoad = value;

				if (value.HasValue)
				{
					if (!MaxGLoad.HasValue || value.Value > MaxGLoad.Value) MaxGLoad = value;
					if (!MinGLoad.HasValue || value.Value < MinGLoad.Value) MinGLoad = value;
				}
			}
		}
		private float? _gLoad;

		#endregion
	}
}
