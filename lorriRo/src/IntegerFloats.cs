using System;

namespace lorriRo
{
	/// <summary>
	/// Fixed-point numbers kept in an int: ScalarN holds the value times 2^N in <c>_Units</c>, so
	/// integer code can add, compare and shift them, and <c>Value</c> reads or sets them as a double
	/// (setting rounds to the nearest unit).
	/// </summary>
	public static class IntegerFloats
	{
		/// <summary>A fixed-point number with 3 fraction bits (8 units to one).</summary>
		[Serializable]
		public struct Scalar3
		{
			public const int UnitBits = 3;
			public const int _UnitsPerOne = 1 << UnitBits;
			private const double OnePerUnit = 1.0 / _UnitsPerOne;

			/// <summary>The raw value times 2^UnitBits.</summary>
			public int _Units;

			public Scalar3(int units)
			{
				_Units = units;
			}

			public double Value
			{
				get { return _Units * OnePerUnit; }
				set { _Units = (int)Math.Round(value * _UnitsPerOne); }
			}

			public override string ToString()
			{
				return Value.ToString();
			}
		}

		/// <summary>A fixed-point number with 4 fraction bits (16 units to one).</summary>
		[Serializable]
		public struct Scalar4
		{
			public const int UnitBits = 4;
			public const int _UnitsPerOne = 1 << UnitBits;
			private const double OnePerUnit = 1.0 / _UnitsPerOne;

			/// <summary>The raw value times 2^UnitBits.</summary>
			public int _Units;

			public Scalar4(int units)
			{
				_Units = units;
			}

			public double Value
			{
				get { return _Units * OnePerUnit; }
				set { _Units = (int)Math.Round(value * _UnitsPerOne); }
			}

			public override string ToString()
			{
				return Value.ToString();
			}
		}

		/// <summary>A fixed-point number with 6 fraction bits (64 units to one).</summary>
		[Serializable]
		public struct Scalar6
		{
			public const int UnitBits = 6;
			public const int _UnitsPerOne = 1 << UnitBits;
			private const double OnePerUnit = 1.0 / _UnitsPerOne;

			/// <summary>The raw value times 2^UnitBits.</summary>
			public int _Units;

			public Scalar6(int units)
			{
				_Units = units;
			}

			public double Value
			{
				get { return _Units * OnePerUnit; }
				set { _Units = (int)Math.Round(value * _UnitsPerOne); }
			}

			public override string ToString()
			{
				return Value.ToString();
			}
		}

		/// <summary>A fixed-point number with 8 fraction bits (256 units to one).</summary>
		[Serializable]
		public struct Scalar8
		{
			public const int UnitBits = 8;
			public const int _UnitsPerOne = 1 << UnitBits;
			private const double OnePerUnit = 1.0 / _UnitsPerOne;

			/// <summary>The raw value times 2^UnitBits.</summary>
			public int _Units;

			public Scalar8(int units)
			{
				_Units = units;
			}

			public double Value
			{
				get { return _Units * OnePerUnit; }
				set { _Units = (int)Math.Round(value * _UnitsPerOne); }
			}

			public override string ToString()
			{
				return Value.ToString();
			}
		}

		/// <summary>A fixed-point number with 10 fraction bits (1024 units to one).</summary>
		[Serializable]
		public struct Scalar10
		{
			public const int UnitBits = 10;
			public const int _UnitsPerOne = 1 << UnitBits;
			private const double OnePerUnit = 1.0 / _UnitsPerOne;

			/// <summary>The raw value times 2^UnitBits.</summary>
			public int _Units;

			public Scalar10(int units)
			{
				_Units = units;
			}

			public double Value
			{
				get { return _Units * OnePerUnit; }
				set { _Units = (int)Math.Round(value * _UnitsPerOne); }
			}

			public override string ToString()
			{
				return Value.ToString();
			}
		}

		/// <summary>A fixed-point number with 12 fraction bits (4096 units to one).</summary>
		[Serializable]
		public struct Scalar12
		{
			public const int UnitBits = 12;
			public const int _UnitsPerOne = 1 << UnitBits;
			private const double OnePerUnit = 1.0 / _UnitsPerOne;

			/// <summary>The raw value times 2^UnitBits.</summary>
			public int _Units;

			public Scalar12(int units)
			{
				_Units = units;
			}

			public double Value
			{
				get { return _Units * OnePerUnit; }
				set { _Units = (int)Math.Round(value * _UnitsPerOne); }
			}

			public override string ToString()
			{
				return Value.ToString();
			}
		}

		/// <summary>A fixed-point number with 14 fraction bits (16384 units to one).</summary>
		[Serializable]
		public struct Scalar14
		{
			public const int UnitBits = 14;
			public const int _UnitsPerOne = 1 << UnitBits;
			private const double OnePerUnit = 1.0 / _UnitsPerOne;

			/// <summary>The raw value times 2^UnitBits.</summary>
			public int _Units;

			public Scalar14(int units)
			{
				_Units = units;
			}

			public double Value
			{
				get { return _Units * OnePerUnit; }
				set { _Units = (int)Math.Round(value * _UnitsPerOne); }
			}

			public override string ToString()
			{
				return Value.ToString();
			}
		}

		/// <summary>A fixed-point number with 16 fraction bits (65536 units to one).</summary>
		[Serializable]
		public struct Scalar16
		{
			public const int UnitBits = 16;
			public const int _UnitsPerOne = 1 << UnitBits;
			private const double OnePerUnit = 1.0 / _UnitsPerOne;

			/// <summary>The raw value times 2^UnitBits.</summary>
			public int _Units;

			public Scalar16(int units)
			{
				_Units = units;
			}

			public double Value
			{
				get { return _Units * OnePerUnit; }
				set { _Units = (int)Math.Round(value * _UnitsPerOne); }
			}

			public override string ToString()
			{
				return Value.ToString();
			}
		}
	}
}
