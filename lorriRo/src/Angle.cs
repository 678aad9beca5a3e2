using System;
using System.Diagnostics;
using static lorriRo.MathUtil;

namespace lorriRo
{
	/// <summary>
	/// A direction or turn in base units of 1/16 degree (5760 to the circle, 1440 for a right
	/// angle), as the navigation data keeps courses in a ushort. Normalized values lie in
	/// [-180, +180) degrees like <see cref="Coordinate1"/>; the raw operators do not normalize.
	/// </summary>
	[Serializable]
	public struct Angle
	{
		#region Conversion Constants
		public const int BaseUnitsPerDegree = 16;
		public const int BaseUnitsPer90Degrees = 90 * BaseUnitsPerDegree;
		public const int BaseUnitsPer180Degrees = 180 * BaseUnitsPerDegree;
		public const int BaseUnitsPer360Degrees = 360 * BaseUnitsPerDegree;
		public const double DegreesPerBaseUnit = 1.0 / BaseUnitsPerDegree;
		public const double RadiansPerBaseUnit = Math.PI / BaseUnitsPer180Degrees;
		public const double BaseUnitsPerRadian = BaseUnitsPer180Degrees / Math.PI;

		/// <summary>Coordinate1 base units per Angle base unit (1966080 / 16), for the fixed-point trig tables.</summary>
		private const int CoordinateBaseUnitsPerBaseUnit = Coordinate1.BaseUnitsPerDegree / BaseUnitsPerDegree;

		/// <summary>int.MinValue is reserved to mean "no angle".</summary>
		private const int NullValue = int.MinValue;
		#endregion

		/// <summary>The raw base unit (1/16 degree) value of the angle.</summary>
		[System.Xml.Serialization.XmlAttribute("bu")]
		public int _BaseUnits;

		private Angle(int baseUnits)
		{
			_BaseUnits = baseUnits;
		}

		#region Accessors
		[System.Xml.Serialization.XmlIgnore]
		public int BaseUnits
		{
			get { return _BaseUnits; }
			set { _BaseUnits = value; }
		}

		/// <summary>Whole degrees, rounded to the nearest degree. Setting does not normalize.</summary>
		[System.Xml.Serialization.XmlIgnore]
		public int Degrees
		{
			get { return (int)Math.Round(_BaseUnits * DegreesPerBaseUnit, MidpointRounding.AwayFromZero); }
			set { _BaseUnits = value * BaseUnitsPerDegree; }
		}

		/// <summary>Degrees with the fraction. Setting rounds to the nearest base unit and does not normalize.</summary>
		[System.Xml.Serialization.XmlIgnore]
		public double DegreesD
		{
			get { return _BaseUnits * DegreesPerBaseUnit; }
			set { _BaseUnits = (int)Math.Round(value * BaseUnitsPerDegree); }
		}

		/// <summary>Whole degrees as a compass shows them, 0 to 359 (359.5 and up rounds to 0).</summary>
		public int Degrees360
		{
			get
			{
				int degrees = (int)Math.Round(Degrees360D, MidpointRounding.AwayFromZero);
				return degrees >= 360 ? degrees - 360 : degrees;
			}
		}

		/// <summary>Degrees in [0, 360).</summary>
		public double Degrees360D
		{
			get
			{
				int units = _BaseUnits % BaseUnitsPer360Degrees;
				if (units < 0) units += BaseUnitsPer360Degrees;
				return units * DegreesPerBaseUnit;
			}
		}

		public bool IsNull { get { return _BaseUnits == NullValue; } }
		public bool IsValid { get { return _BaseUnits != NullValue; } }
		public bool IsZero { get { return _BaseUnits == 0; } }
		public bool IsNotZero { get { return _BaseUnits != 0; } }
		#endregion

		#region Creation
		/// <summary>Create an angle from base units, normalized into [-180, +180) degrees.</summary>
		public static Angle FromBaseUnits(int baseUnits)
		{
			baseUnits %= BaseUnitsPer360Degrees;
			if (baseUnits >= BaseUnitsPer180Degrees)
				baseUnits -= BaseUnitsPer360Degrees;
			else if (baseUnits < -BaseUnitsPer180Degrees)
				baseUnits += BaseUnitsPer360Degrees;
			return new Angle(baseUnits);
		}

		public static Angle FromDegrees(int degrees)
		{
			return FromBaseUnits((degrees % 360) * BaseUnitsPerDegree);
		}

		/// <summary>Rounds to the nearest base unit (1/16 degree).</summary>
		public static Angle FromDegrees(double degrees)
		{
			return FromBaseUnits((int)Math.Round((degrees % 360.0) * BaseUnitsPerDegree));
		}

		/// <summary>Rounds to the nearest base unit (1/16 degree).</summary>
		public static Angle FromRadians(double radians)
		{
			return FromBaseUnits((int)Math.Round((radians % TwoPi) * BaseUnitsPerRadian));
		}

		public static readonly Angle Null = new Angle(NullValue);
		public static readonly Angle Zero = new Angle(0);
		public static readonly Angle RightAngle = new Angle(BaseUnitsPer90Degrees);
		public static readonly Angle StraightAngle = new Angle(BaseUnitsPer180Degrees);
		#endregion

		#region Methods
		/// <summary>Normalize the raw base units into [-180, +180] degrees (exactly +180 stands, as in Coordinate1).</summary>
		public void Normalize()
		{
			if (IsNull) return;
			_BaseUnits %= BaseUnitsPer360Degrees;
			if (_BaseUnits < -BaseUnitsPer180Degrees)
				_BaseUnits += BaseUnitsPer360Degrees;
			else if (_BaseUnits > BaseUnitsPer180Degrees)
				_BaseUnits -= BaseUnitsPer360Degrees;
		}

		/// <summary>Adds whole degrees to this angle, normalizes it, and returns the result.</summary>
		public Angle AddDegrees(int degrees)
		{
			_BaseUnits = FromBaseUnits(_BaseUnits + (degrees % 360) * BaseUnitsPerDegree)._BaseUnits;
			return this;
		}

		public Angle NegativeAngle()
		{
			return FromBaseUnits(-_BaseUnits);
		}

		public double InRadians()
		{
			return _BaseUnits * RadiansPerBaseUnit;
		}

		public float InRadiansF()
		{
			return (float)(_BaseUnits * RadiansPerBaseUnit);
		}

		public double SinOf()
		{
			return TrigMath.SinOf(_ToCoordinate1());
		}

		public double CosOf()
		{
			return TrigMath.CosOf(_ToCoordinate1());
		}

		/// <summary>Fixed-point sine scaled by 2^25.</summary>
		public int SinOf_s25()
		{
			return TrigMath.SinOf_s25(_ToCoordinate1());
		}

		/// <summary>Fixed-point cosine scaled by 2^25.</summary>
		public int CosOf_s25()
		{
			return TrigMath.CosOf_s25(_ToCoordinate1());
		}

		private Coordinate1 _ToCoordinate1()
		{
			int units = FromBaseUnits(_BaseUnits)._BaseUnits;
			return Coordinate1.FromBaseUnits_DontNormalize(units * CoordinateBaseUnitsPerBaseUnit);
		}

		/// <summary>The smaller angle between two directions, 0 to 180 degrees.</summary>
		public static Angle AbsDifference(Angle a1, Angle a2)
		{
			int difference = FromBaseUnits(a1._BaseUnits - a2._BaseUnits)._BaseUnits;
			return new Angle(Math.Abs(difference));
		}

		/// <summary>The smaller angle between this direction and another, in whole degrees, 0 to 180.</summary>
		public int CalcDegreeDiffAbs(Angle other)
		{
			return AbsDifference(this, other).Degrees;
		}

		/// <summary>The clock position of a relative bearing (0 degrees = 12 o'clock, 90 = 3 o'clock), rounded to the nearest hour.</summary>
		public string ToClockHour(bool includeOClock = true)
		{
			int hour = (int)Math.Round(Degrees360D / 30.0, MidpointRounding.AwayFromZero) % 12;
			if (hour == 0) hour = 12;
			return includeOClock ? hour.ToString() + " o'clock" : hour.ToString();
		}

		/// <summary>Compass form, three digits and the degree sign, for example "090°".</summary>
		public string ToDisplay360Deg()
		{
			return Degrees360.ToString("000") + "°";
		}

		public override string ToString()
		{
			if (IsNull) return "Angle<Null>";
			return DegreesD.ToString("0.0") + "°";
		}
		#endregion

		#region Operators
		public static Angle operator +(Angle left, Angle right)
		{
			// Raw int addition; the sum is not normalized, so a loop can count past a full turn.
			return new Angle(left._BaseUnits + right._BaseUnits);
		}

		public static Angle operator -(Angle left, Angle right)
		{
			return new Angle(left._BaseUnits - right._BaseUnits);
		}

		public static bool operator >(Angle left, Angle right)
		{
			return left._BaseUnits > right._BaseUnits;
		}

		public static bool operator <(Angle left, Angle right)
		{
			return left._BaseUnits < right._BaseUnits;
		}

		public static bool operator ==(Angle left, Angle right)
		{
			return left._BaseUnits == right._BaseUnits;
		}

		public static bool operator !=(Angle left, Angle right)
		{
			return left._BaseUnits != right._BaseUnits;
		}

		public override int GetHashCode() { return _BaseUnits; }

		public override bool Equals(object obj)
		{
			return obj is Angle && ((Angle)obj)._BaseUnits == _BaseUnits;
		}
		#endregion
	}
}
