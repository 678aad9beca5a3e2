using System;

namespace lorriRo
{
	/// <summary>Horizontal speed, measured in whole knots as an integer.</summary>
	[Serializable]
	public struct Speed
	{
		/// <summary>Whole knots.</summary>
		[System.Xml.Serialization.XmlAttribute("kts")]
		public int _Knots;

		public Speed(int knots)
		{
			_Knots = knots;
		}

		/// <summary>Accessor for <see cref="_Knots"/>.</summary>
		[System.Xml.Serialization.XmlIgnore]
		public int Knots
		{
			get { return _Knots; }
			set { _Knots = value; }
		}

		public static Speed FromKnots(int knots)
		{
			return new Speed(knots);
		}

		/// <summary>Rounds to the nearest knot.</summary>
		public static Speed FromKnots(double knots)
		{
			return new Speed((int)Math.Round(knots));
		}

		/// <summary>Meters per second (1 knot = 1852 m per hour).</summary>
		public double InMetersPerSecond
		{
			get { return _Knots * MetersPerSecondPerKnot; }
		}

		public const double MetersPerSecondPerKnot = 1852.0 / 3600.0;

		/// <summary>The distance covered in one minute at this speed: knots * 6076.11549 / 60 feet.</summary>
		public Distance ToDistancePerMinute()
		{
			return Distance.FromFeet(_Knots * Distance.FeetPerNauticalMile / 60.0);
		}

		public static readonly Speed Zero = new Speed(0);

		public override string ToString()
		{
			return _Knots.ToString() + " kts";
		}
	}
}
