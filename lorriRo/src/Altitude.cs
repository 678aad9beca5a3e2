using System;
using System.Diagnostics;

namespace lorriRo
{
	/// <summary>Height above mean sea level (or above ground, as the caller says), measured in whole feet as an integer.</summary>
	[Serializable]
	public struct Altitude
	{
		/// <summary>Whole feet. Stored and serialized as an Int32.</summary>
		[System.Xml.Serialization.XmlAttribute("ft")]
		public int _Feet;

		/// <summary>The null value (no altitude known) for a feet value.</summary>
		private const int NullValue = int.MinValue;
		/// <summary>The maximum allowed feet value; also stands for "no upper limit".</summary>
		public const int MaxFeet = int.MaxValue;
		/// <summary>The min allowed feet value; also stands for "ground level / no lower limit". int.MinValue stays free as the null sentinel.</summary>
		public const int MinFeet = -int.MaxValue;

		public const double MetersPerFoot = Distance.MetersPerFoot;
		public const double FeetPerMeter = Distance.FeetPerMeter;

		private Altitude(int feet)
		{
			_Feet = feet;
		}

		#region Accessors
		/// <summary>Accessor for <see cref="_Feet"/>.</summary>
		[System.Xml.Serialization.XmlIgnore]
		public int Feet
		{
			get { return _Feet; }
			set { _Feet = value; }
		}

		/// <summary>Feet as a float.</summary>
		public float FeetF
		{
			get { return _Feet; }
		}

		/// <summary>Feet clamped into the short range, the form the terrain files keep elevations in.</summary>
		public short FeetShort
		{
			get
			{
				if (_Feet > short.MaxValue) return short.MaxValue;
				if (_Feet < short.MinValue) return short.MinValue;
				return (short)_Feet;
			}
		}

		public double InMeters
		{
			get { return _Feet * MetersPerFoot; }
		}

		/// <summary>Gets if this Altitude has the null value.</summary>
		public bool IsNull
		{
			get { return _Feet == NullValue; }
		}

		/// <summary>Gets if this Altitude has a valid (non-null value).</summary>
		public bool IsValid
		{
			get { return _Feet != NullValue; }
		}

		/// <summary>True for a valid altitude above zero feet.</summary>
		public bool IsPositive
		{
			get { return _Feet > 0; }
		}
		#endregion

		#region Creation
		public static Altitude FromFeet(int feet)
		{
			return new Altitude(feet);
		}

		/// <summary>Rounds to the nearest foot.</summary>
		public static Altitude FromFeet(double feet)
		{
			return new Altitude((int)Math.Round(feet));
		}

		/// <summary>Rounds to the nearest foot.</summary>
		public static Altitude FromMeters(double meters)
		{
			return new Altitude((int)Math.Round(meters * FeetPerMeter));
		}

		/// <summary>The null value: altitude is undefined (as from an empty, never entered field).</summary>
		public static readonly Altitude Null = new Altitude(NullValue);
		/// <summary>Zero feet.</summary>
		public static readonly Altitude Zero = new Altitude(0);
		/// <summary>The lowest altitude there is (ground level for airspace floors, start value for a search of the maximum).</summary>
		public static readonly Altitude MinimumAltitude = new Altitude(MinFeet);
		/// <summary>The highest altitude there is (no upper limit, start value for a search of the minimum).</summary>
		public static readonly Altitude MaximumAltitude = new Altitude(MaxFeet);
		#endregion

		#region Rounding
		/// <summary>Rounds this altitude to the nearest multiple of <paramref name="precision"/> (halves away from zero) and returns the result.</summary>
		public Altitude Round(Altitude precision)
		{
			if (IsValid && precision._Feet > 0)
				_Feet = precision._Feet * (int)Math.Round((double)_Feet / precision._Feet, MidpointRounding.AwayFromZero);
			return this;
		}

		/// <summary>Rounds this altitude up to the next multiple of <paramref name="precision"/> and returns the result.</summary>
		public Altitude RoundUp(Altitude precision)
		{
			if (IsValid && precision._Feet > 0)
				_Feet = precision._Feet * (int)Math.Ceiling((double)_Feet / precision._Feet);
			return this;
		}

		/// <summary>Rounds this altitude down to the multiple of <paramref name="precision"/> below it and returns the result.</summary>
		public Altitude RoundDown(Altitude precision)
		{
			if (IsValid && precision._Feet > 0)
				_Feet = precision._Feet * (int)Math.Floor((double)_Feet / precision._Feet);
			return this;
		}
		#endregion

		#region Display
		/// <summary>Feet rounded to <paramref name="roundingFactor"/> feet (0 or 1: whole feet), with " ft".</summary>
		public string DisplayString(int roundingFactor)
		{
			return MathUtil.GetDisplayString(_Feet, roundingFactor, " ft");
		}

		/// <summary>The altitude as a pilot reads it: "Unknown" for null, thousands separated, with " ft".</summary>
		public string ToPrettyString()
		{
			if (IsNull)
				return "Unknown";
			return _Feet.ToString("#,##0") + " ft";
		}

		public override string ToString()
		{
			if (IsNull)
			{
				// Null prints distinctly so it is not mistaken for a real reading of int.MinValue.
				return "Alt<Null>";
			}
			return _Feet.ToString() + " ft";
		}
		#endregion

		#region Operators
		public static Altitude operator +(Altitude left, Altitude right)
		{
			ErrorOnNull(left, right);
			return new Altitude(left._Feet + right._Feet);
		}

		public static Altitude operator -(Altitude left, Altitude right)
		{
			ErrorOnNull(left, right);
			return new Altitude(left._Feet - right._Feet);
		}

		public static bool operator >(Altitude left, Altitude right)
		{
			return left._Feet > right._Feet;
		}

		public static bool operator <(Altitude left, Altitude right)
		{
			return left._Feet < right._Feet;
		}

		public static bool operator >=(Altitude left, Altitude right)
		{
			return left._Feet >= right._Feet;
		}

		public static bool operator <=(Altitude left, Altitude right)
		{
			return left._Feet <= right._Feet;
		}

		public static bool operator ==(Altitude left, Altitude right)
		{
			return left._Feet == right._Feet;
		}

		public static bool operator !=(Altitude left, Altitude right)
		{
			return left._Feet != right._Feet;
		}

		/// <summary>Checks whether any of the passed in values are the null value and warns about it in Debug mode.</summary>
		[Conditional("DEBUG")]
		private static void ErrorOnNull(Altitude a1, Altitude a2)
		{
			if (a1.IsNull || a2.IsNull)
			{
				Log.Warn("Operator made using Null 'Altitude', not allowed: {0}, {1}", a1, a2);
			}
		}

		public override int GetHashCode() { return _Feet; }

		public override bool Equals(object obj)
		{
			if (obj == null || !(obj is Altitude))
			{
				return false;
			}
			return _Feet == ((Altitude)obj)._Feet;
		}
		#endregion
	}
}
