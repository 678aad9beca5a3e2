using System;

namespace lorriRo
{
	/// <summary>
	/// Winds aloft forecast: a grid of winds per forecast hour and altitude level, downloaded in
	/// regions (see Database, Region). Clouds keeps its forecast the same way and shares the query
	/// time with it.
	/// </summary>
	public partial class Winds
	{
		/// <summary>
		/// One wind: the direction it blows from and its speed in whole knots. Route planning adds
		/// a speed change per 4096 ft of altitude away from the level (SpeedDelta*_per4Kft) so it
		/// can use the wind between two levels. Speeds of 255 kt or more mark a missing value.
		/// </summary>
		public struct Wind
		{
			private const byte NullSpeed = 255;

			private Angle _direction;
			private byte _speed;

			public sbyte SpeedDeltaUp_per4Kft;
			public sbyte SpeedDeltaDown_per4Kft;

			public static readonly Wind Null = new Wind { _speed = NullSpeed, _direction = Angle.Zero };
			public static readonly Wind Zero = new Wind { _speed = 0, _direction = Angle.Zero };

			/// <summary>
			/// A wind from its east and north components (the way it blows, in knots times scale),
			/// for instance an average of several winds taken as vectors.
			/// </summary>
			public Wind(float east, float north, int scale)
			{
				SpeedDeltaUp_per4Kft = 0;
				SpeedDeltaDown_per4Kft = 0;
				double knots = Math.Sqrt(east * east + north * north) / scale;
				_speed = (byte)Math.Min(NullSpeed - 1, (int)Math.Round(knots));
				// The wind comes from the direction opposite to where it blows.
				double fromDeg = Math.Atan2(-east, -north) * 180.0 / Math.PI;
				if (fromDeg < 0) fromDeg += 360;
				_direction = Angle.FromDegrees(fromDeg);
			}

			/// <summary>A wind from its stored bytes: direction in 360/256 degree steps, speed in knots.</summary>
			public Wind(byte encodedDirection, byte encodedSpeed)
			{
				SpeedDeltaUp_per4Kft = 0;
				SpeedDeltaDown_per4Kft = 0;
				_speed = encodedSpeed;
				_direction = Angle.FromDegrees(encodedDirection * 360.0 / 256.0);
			}

			public bool IsNull => _speed == NullSpeed;

			/// <summary>Where the wind blows from.</summary>
			public Angle Direction => IsNull ? Angle.Null : _direction;

			/// <summary>Speed in knots, as stored.</summary>
			public int EncodedSpeed => _speed;

			public Speed Speed => Speed.FromKnots(IsNull ? 0 : (int)_speed);

			public override string ToString()
			{
				return IsNull ? "Wind[null]" : "Wind[" + _direction.Degrees360 + "@" + _speed + "]";
			}
		}
	}
}
