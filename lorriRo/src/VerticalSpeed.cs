using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace lorriRo
{
	/// <summary>Measured in Feet Per Minute as an integer</summary>
	public struct VerticalSpeed
	{
		/// <summary>Feet Per Minute as an integer.</summary>
		[System.Xml.Serialization.XmlAttribute("fpm")]
		public int _FPM;

		/// <summary>Conversion factor for converting feet per minute to knots angle (assuming a fixed speed for 1 minute).</summary>
		public const double KnotsPerFpm = 0.009874730014389505207169709866798;
		/// <summary>Conversion factor for converting a knot angle (assuming a fixed speed for 1 minute) to feet per minute.</summary>
		public const double FpmPerKnot = 101.2685915;
		/// <summary>Conversion factor for converting a knot angle (assuming a fixed speed for 1 minute) to feet per minute.</summary>
		public const float FpmPerKnotF = 101.2685915f;

		/// <summary>The null value (NaN) for a FPM value.</summary>
		private const int NullValue = int.MinValue;
		/// <summary>The maximum allowed FPM value.</summary>
		public const int MaxFPM = int.MaxValue;
		/// <summary>The min allowed FPM value.</summary>
		public const int MinFPM = -int.MaxValue;

		/// <summary>Accessor for <see cref="_FPM"/>.</summary>
		public int FPM
		{
			get
			{
				return _FPM;
			}
			set
			{
				// No range check: setting int.MinValue turns this value into Null.
				_FPM = value;
			}
		}

		private VerticalSpeed(int feetPerMinute)
		{
			_FPM = feetPerMinute;
		}

		public override string ToString()
		{
			if (_FPM == NullValue)
			{
				// Null prints distinctly so it is not mistaken for a real reading of int.MinValue.
				return $"FPM<Null>";
			}
			else
			{
				return $"FPM({_FPM.ToString()})"; ;
			}
		}

		/// <summary>Gets if this VerticalSpeed has the null value.</summary>
		public bool IsNull
		{
			get
			{
				// MinFPM is -int.MaxValue so that int.MinValue stays free as the null sentinel.
				return _FPM == NullValue;
			}
		}

		/// <summary>Gets if this VerticalSpeed has a valid (non-null value).</summary>
		public bool IsValid
		{
			get
			{
				return _FPM != NullValue;
			}
		}

		public Distance ToDistancePerMinute()
		{
			// Quarter feet per minute: 500 fpm gives 2000. Values beyond about int.MaxValue / 4
			// overflow, and Null gives Distance.Null.
			if (IsNull)
			{
				return Distance.Null;
			}
			return Distance.FromQuarterFeet(FPM * 4); // quarter feet
		}

		public Distance ToDistancePerHour()
		{
			// Scales by 240 for an hour: 500 fpm gives 120000 quarter feet. Overflow starts near
			// 8.9 million fpm.
			if (IsNull)
			{
				return Distance.Null;
			}
			return Distance.FromQuarterFeet(FPM * 4 * 60); // quarter feet
		}

		public static VerticalSpeed FromFPM(int feetPerMinute)
		{
			return new VerticalSpeed(feetPerMinute);
		}

		public static VerticalSpeed operator *(VerticalSpeed left, int scalar)
		{
			// Null is not propagated; multiplying the sentinel yields an ordinary number, and
			// results may wrap on overflow.
			return new VerticalSpeed(left._FPM * scalar);
		}

		public static VerticalSpeed operator +(VerticalSpeed left, VerticalSpeed right)
		{
			// Sums are unchecked, so adding anything to Null gives a value that no longer reads as
			// null.
			return new VerticalSpeed(left._FPM + right._FPM);
		}

		public static VerticalSpeed operator -(VerticalSpeed left, VerticalSpeed right)
		{
			return new VerticalSpeed(left._FPM - right._FPM);
		}

		public static bool operator >(VerticalSpeed left, VerticalSpeed right)
		{
			// Null holds int.MinValue, so it orders below every valid speed in all four
			// comparisons.
			return left._FPM > right._FPM;
		}

		public static bool operator <(VerticalSpeed left, VerticalSpeed right)
		{
			return left._FPM < right._FPM;
		}

		public static bool operator >=(VerticalSpeed left, VerticalSpeed right)
		{
			return left._FPM >= right._FPM;
		}

		public static bool operator <=(VerticalSpeed left, VerticalSpeed right)
		{
			return left._FPM <= right._FPM;
		}

		/// <summary>Checks whether any of the passed in values are the null value and warns about it in Debug mode.</summary>
		[Conditional("DEBUG")]
		private static void ErrorOnNull(VerticalSpeed a1, VerticalSpeed a2)
		{
			// This ConditionalAttribute is here so there are no performance concerns when in RELEASE mode.
			if (a1.IsNull || a2.IsNull)
			{
				// Only logs; the operators above never call this, so nothing stops null
				// arithmetic.
				Log.Warn("Operator made using Null 'VerticalSpeed', not allowed: {0}, {1}", a1, a2);
			}
		}

		/// <summary>The null value: vertical speed is undefined (as from an empty, never entered field).</summary>
		public static readonly VerticalSpeed Null = new VerticalSpeed(NullValue);
		/// <summary>Zero speed.</summary>
		public static readonly VerticalSpeed Zero = new VerticalSpeed(0);

		/// <summary>Provides the hash code of this object for C# dictionaries.</summary>
		/// <returns>An integer hash code.</returns>
		public override int GetHashCode() { return _FPM; }

		/// <summary>Determines whether the specified object is equal to the current object.</summary>
		/// <param name="obj">The object to compare with the current object. </param>
		/// <returns>true if the specified object is equal to the current object; otherwise, false.</returns>
		public override bool Equals(object obj)
		{
			if (obj == null || !(obj is VerticalSpeed))
			{
				return false;
			}
			VerticalSpeed objVerticalSpeed = (VerticalSpeed)obj;
			return (this._FPM == objVerticalSpeed._FPM);
		}
		public static bool operator ==(VerticalSpeed left, VerticalSpeed right)
		{
			return (left._FPM == right._FPM);
		}
		public static bool operator !=(VerticalSpeed left, VerticalSpeed right)
		{
			return (left._FPM != right._FPM);
		}
		/// <summary>Equality operator that works on nullable types</summary>
		public static bool operator ==(VerticalSpeed? lhs, VerticalSpeed? rhs)
		{
			if (lhs.HasValue)
			{
				if (rhs.HasValue)
				{
					return lhs.Value._FPM == rhs.Value._FPM;
				}
				else
				{
					// A present value equals an absent one only when it holds the null sentinel,
					// so a nullable with no value and Null compare equal.
					return lhs.Value.IsNull;
				}
			}
			else
			{
				if (rhs.HasValue)
				{
					return rhs.Value.IsNull;
				}
				else
				{
					// Both absent counts as equal, so Null == Null is true here, unlike NaN.
					return true; // (both Null, so these are 'equal' (but not like NaN!))
				}
			}
		}
		/// <summary>Inequality operator that works on nullable types</summary>
		public static bool operator !=(VerticalSpeed? lhs, VerticalSpeed? rhs)
		{
			return !(lhs == rhs);
		}
	}
}
