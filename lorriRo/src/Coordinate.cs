/*
 * Represents a geographic position as a pair of Coordinate1 values held in integer base units, at
 * 32768 base units to a minute of arc. It offers construction from degrees, minutes, DMS, radians
 * and strings, plus proximity and distance math, text formatting and three serialized forms. Most
 * arithmetic works directly on the raw base-unit integers, while the trigonometric routines go
 * through Coordinate1, MathUtil.TrigMath and Geo. Equality, hashing and the null tests all compare
 * base units exactly, and the all-zero value doubles as Null. Nested types add a whole-minute form
 * stored in shorts, a box over that form, a class wrapper for sharing one position by reference,
 * and a double-precision base-unit form that converts implicitly both ways.
 */
using System;
using System.IO;
using System.Numerics;
using System.Text;
using System.Xml.Serialization;

using static lorriRo.Utilities;

namespace lorriRo
{
	/// <summary>
	/// Stores a Latitude/Longitude pair in base units.
	/// </summary>
	[Serializable]
	public struct Coordinate : IBinSerializable, IHasLocation
	{
		/// <summary>
		/// Hidden from XML serialization along with Longitude; both axes travel together in the
		/// BaseUnitsLtLg attribute instead.
		/// </summary>
		[XmlIgnore]
		public Coordinate1 Latitude;

		[XmlIgnore]
		public Coordinate1 Longitude;

		/// <summary>
		/// The default struct, with both axes at zero base units. A real point at base units (0,0)
		/// cannot be told apart from Null by IsNull, IsValid or equality.
		/// </summary>
		public static readonly Coordinate Null = new Coordinate();

		/// <summary>
		/// Two Int32 values, latitude then longitude, as written by SerializeBaseUnits and read by
		/// FromDeserialization; SerializedByteSize carries the same count.
		/// </summary>
		public const int ByteSize = 8;

		public const int RadiusOfEarthInMeters = 6378100;
		public const double RadiusOfEarthInFeet = 20925524.96619;
		public const int SerializedByteSize = 8;

		public Coordinate(Coordinate1 latitude, Coordinate1 longitude)
		{
			Latitude = latitude;
			Longitude = longitude;
		}

		public static Coordinate FromBaseUnits(int ltBaseUnits, int lgBaseUnits)
		{ return new Coordinate(Coordinate1.FromBaseUnits(ltBaseUnits), Coordinate1.FromBaseUnits(lgBaseUnits)); }

		public override string ToString()
		{ return "(" + Latitude.ToString() + " Lt, " + Longitude.ToString() + " Lg)"; }

		#region IHasLocation Members

		/// <summary>
		/// Returns a copy of this struct, since Coordinate is a value type.
		/// </summary>
		Coordinate IHasLocation.Location
		{
			[System.Diagnostics.DebuggerStepThrough]
			get { return this; }
		}

		/// <summary>
		/// Exact negation of IsNull: any nonzero base unit on either axis counts as valid.
		/// </summary>
		public bool IsValid
		{ get { return Latitude.BaseUnits != 0 || Longitude.BaseUnits != 0; } }

		public bool IsNull
		{ get { return Latitude.BaseUnits == 0 && Longitude.BaseUnits == 0; } }

		/// <summary>
		/// XML form "lat|lon" in raw base units, for example "1150976|-3162112".
		/// </summary>
		[XmlAttribute("LtLgUnits")]
		public string BaseUnitsLtLg
		{
			get { return Latitude.BaseUnits.ToString() + "|" + Longitude.BaseUnits.ToString(); }
			set
			{
				// Parse failures are logged, not thrown. If the latitude parses but the longitude
				// part fails, the new latitude stays assigned beside the old longitude.
				try
				{
					string[] units = value.Split('|');
					Latitude = Coordinate1.FromBaseUnits(int.Parse(units[0]));
					Longitude = Coordinate1.FromBaseUnits(int.Parse(units[1]));
				}
				catch(Exception ex)
				{
					Log.Warn("Coordinate.BaseUnitsLtLg() - exception: {0}, {1}", value, ex);
				}
			}
		}
		#endregion

		/// <summary>
		/// Box test on raw base-unit differences, inclusive at both ends. Example: maxBU 100 with
		/// points 100 units apart in longitude passes; 101 apart fails. Longitude is checked first
		/// so the latitude subtraction is skipped on an early miss.
		/// </summary>
		public bool IsNearTo(Coordinate otherPoint, int maxBU)
		{
			int t = otherPoint.Longitude.BaseUnits - this.Longitude.BaseUnits;
			if(t < -maxBU || t > maxBU) return false; // Save the expense of finding latitude distance

			t = otherPoint.Latitude.BaseUnits - this.Latitude.BaseUnits;
			if(t < -maxBU || t > maxBU) return false;

			return true;
		}

		/// <summary>
		/// Same box test as the overload above, with separate latitude and longitude limits.
		/// </summary>
		public bool IsNearTo(Coordinate otherPoint, int maxLtBU, int maxLgBU)
		{
			int t = otherPoint.Longitude.BaseUnits - this.Longitude.BaseUnits;
			if(t < -maxLgBU || t > maxLgBU) return false; // Save the expense of finding latitude distance

			t = otherPoint.Latitude.BaseUnits - this.Latitude.BaseUnits;
			if(t < -maxLtBU || t > maxLtBU) return false;

			return true;
		}

		/// <summary>
		/// Returns 1-based index of the first point within range, or -1
		/// </summary>
		public int IsNearTo(int maxLtBU, int maxLgBU, params Coordinate[] otherPoints)
		{
			// Counted before the tests, so the returned position is 1-based; an empty list, or no
			// match, falls through to -1.
			int otherCount = 0;
			foreach(Coordinate c in otherPoints)
			{
				Coordinate other = c;
				++otherCount;

				int t = other.Longitude.BaseUnits - this.Longitude.BaseUnits;
				if(t < -maxLgBU || t > maxLgBU) continue; // Save the expense of finding latitude distance

				t = other.Latitude.BaseUnits - this.Latitude.BaseUnits;
				if(t < -maxLtBU || t > maxLtBU) continue;

				return otherCount;
			}
			return -1;
		}

		public Distance FindDistance(Coordinate otherPoint)
		{ return Geo.FindDistance(this, otherPoint, true); }

		public Coordinate FindCoordinateAtDistanceAndBearing(Distance distance, Angle bearing)
		{ return Geo.FindCoordinateAtDistanceAndBearing(this, distance, bearing); }

		/// <summary>
		/// Treats the two base-unit values as a plane vector and scales it to length 1. Example:
		/// (3, 4) gives (0.6, 0.8). For Null the length is 0, so 1/t is infinity and both results
		/// come out NaN.
		/// </summary>
		public (double, double) GetNormalizeToOne()
		{
			double latBU = Latitude.BaseUnits;
			double lonBU = Longitude.BaseUnits;
			double t = Math.Sqrt(latBU * latBU + lonBU * lonBU);
			double tInv = 1 / t;
			double normLt = latBU * tInv;
			double normLg = lonBU * tInv;
			return ValueTuple.Create(normLt, normLg);
		}

		/// <summary>
		/// Returns the square of the distance between the two coordinates, in whatever units the coordinates are in
		/// </summary>
		public long FindDeltaSquared(Coordinate to)
		{
			// The differences are stored in long, so the squares and their sum are computed in 64
			// bits rather than int.
			long dLt = to.Latitude.BaseUnits - Latitude.BaseUnits;
			long dLg = to.Longitude.BaseUnits - Longitude.BaseUnits;
			return dLt * dLt + dLg * dLg;
		}

		public double CosLatitude
		{ get { return Latitude.CosOf(); } }

		/// <summary>
		/// Returns the square of the distance to the NM precision and the cosLatitude parameter
		/// </summary>
		/// <param name="to"></param>
		/// <param name="cosLt">This value is possibly shared with other computations and is for speed optimization</param>
		public double FindApproxNauticalMilesSquaredAtLatitude(Coordinate to, double cosLt)
		{
			// Flat approximation: the longitude difference is shrunk by the cosine of latitude,
			// and dividing by 32768 squared turns base units into minutes squared. Example: 32768
			// base units due north gives 1.0. Callers can pass CosLatitude from one point for many
			// comparisons.
			double dY = to.Latitude.BaseUnits - Latitude.BaseUnits;
			double dX = cosLt * (to.Longitude.BaseUnits - Longitude.BaseUnits);
			return (dY * dY + dX * dX) / (32768.0 * 32768.0); // 32768 base units to the minute of arc
		}

		public string GetUniqueID()
		{
			// Arithmetic shifts group base units into cells of 128, flooring toward minus
			// infinity. Example: latitude 300 gives 2 and -1 gives -1, so nearby points share a
			// key such as "2_-1".
			int squareLt = (Latitude.BaseUnits >> 7);    // 7 bits = 128
			int squareLg = (Longitude.BaseUnits >> 7);
			var sb = new StringBuilder(squareLt.ToString());
			sb.Append("_");
			sb.Append(squareLg);
			return sb.ToString();
		}

		/// <summary>
		/// Averages raw base units per axis in int, with integer division truncating toward zero.
		/// Example: latitudes 10 and 13 give 11.
		/// </summary>
		public static Coordinate FindMidPoint(Coordinate coord1, Coordinate coord2)
		{ return Coordinate.FromBaseUnits((coord1.Latitude.BaseUnits + coord2.Latitude.BaseUnits) / 2, (coord1.Longitude.BaseUnits + coord2.Longitude.BaseUnits) / 2); }

		/// <summary>
		/// Splits the separation into a north-south part in feet and an east-west part in meters.
		/// The local named ltDelta holds the longitude difference and lgDelta holds the absolute
		/// latitude difference.
		/// </summary>
		public static void GetArcDistanceTo(Coordinate coord1, Coordinate coord2, out Distance latitudeDistance, out Distance longitudeDistance)
		{
			Coordinate1 ltDelta = Coordinate1.FindShortestLongitudeDifference(coord1.Longitude, coord2.Longitude);
			Coordinate1 lgDelta = Coordinate1.FromBaseUnits_DontNormalize(coord2.Latitude.BaseUnits - coord1.Latitude.BaseUnits);
			if(lgDelta.BaseUnits < 0) lgDelta.BaseUnits *= -1;

			// Fixed-point scaling of the latitude difference. Example: one minute is 32768 base
			// units; shifting right by 10 gives 32, times 6087 gives 194784, and shifting right by
			// 5 gives 6087 feet. The shifts drop the low 10 bits first, so changes below 1024 base
			// units are lost.
			int feet = (6087 * (lgDelta.BaseUnits >> 10)) >> 5;
			latitudeDistance = Distance.FromFeet(feet);

			// Builds an offset of half the signed latitude difference. Adding it to coord1 gives
			// the mid latitude, whose cosine scales the longitude arc: radians times
			// RadiusOfEarthInMeters times cosine.
			Coordinate midpointLatitude = Coordinate.FromBaseUnits((coord2.Latitude.BaseUnits - coord1.Latitude.BaseUnits) >> 1, ltDelta.BaseUnits >> 1); // Signed half of the latitude difference
			double cosLat = MathUtil.TrigMath.CosOf((coord1 + midpointLatitude).Latitude);
			double lgMeters = ltDelta.Radians * Coordinate.RadiusOfEarthInMeters * cosLat;

			longitudeDistance = Distance.FromMeters(lgMeters);
		}

		public static Distance FindDistanceTo(Coordinate coord1, Coordinate coord2)
		{
			// The differences are halved before taking sines, as the haversine formula needs sine
			// of half of each angle.
			Coordinate1 deltaLt = Coordinate1.FromBaseUnits((coord1.Latitude.BaseUnits - coord2.Latitude.BaseUnits) >> 1);
			Coordinate1 deltaLg = Coordinate1.FromBaseUnits((coord1.Longitude.BaseUnits - coord2.Longitude.BaseUnits) >> 1);

			double sinDeltaLat = MathUtil.TrigMath.SinOf(deltaLt);
			double sinDeltaLon = MathUtil.TrigMath.SinOf(deltaLg);

			double cosLt1 = MathUtil.TrigMath.CosOf(coord1.Latitude);
			double cosLt2 = MathUtil.TrigMath.CosOf(coord2.Latitude);

			// Haversine great-circle angle in radians, converted to minutes of arc by 10800/π (180
			// degrees times 60 minutes), at one nautical mile per minute.
			double distanceNM = 2 * (10800 / Math.PI) *
					Math.Asin(Math.Sqrt(sinDeltaLat * sinDeltaLat +
					cosLt1 * cosLt2 * (sinDeltaLon * sinDeltaLon)));

			return Distance.FromNauticalMiles(distanceNM);
		}

		public void Normalize()
		{
			Latitude.Normalize();
			Longitude.Normalize();
		}

		/// <summary>
		/// Same exact base-unit comparison as == and Equals.
		/// </summary>
		public bool IsEqualTo(Coordinate other)
		{ return Latitude.BaseUnits == other.Latitude.BaseUnits && Longitude.BaseUnits == other.Longitude.BaseUnits; }

		public static Coordinate FromBaseUnits_DontNormalize(int ltBaseUnits, int lgBaseUnits)
		{ return new Coordinate(Coordinate1.FromBaseUnits_DontNormalize(ltBaseUnits), Coordinate1.FromBaseUnits_DontNormalize(lgBaseUnits)); }

		public static Coordinate FromDegrees(double latitudeDegrees, double longitudeDegrees)
		{
			Coordinate1 latitude = Coordinate1.FromDegrees(latitudeDegrees);
			Coordinate1 longitude = Coordinate1.FromDegrees(longitudeDegrees);
			return new Coordinate(latitude, longitude);
		}

		public static Coordinate FromDMS(int ltDeg, int ltMin, int ltSec, int lgDeg, int lgMin, int lgSec)
		{ return new Coordinate(Coordinate1.FromDMS(ltDeg, ltMin, ltSec), Coordinate1.FromDMS(lgDeg, lgMin, lgSec)); }

		public static Coordinate FromMinutes(int ltMin, int lgMin)
		{
			Coordinate1 lt = Coordinate1.FromMinutes(ltMin);
			Coordinate1 lg = Coordinate1.FromMinutes(lgMin);
			return new Coordinate(lt, lg);
		}

		public static Coordinate FromDegrees(int latitudeDegrees, int longitudeDegrees, bool normalize = true)
		{
			Coordinate1 latitude = Coordinate1.FromDegrees(latitudeDegrees, normalize);
			Coordinate1 longitude = Coordinate1.FromDegrees(longitudeDegrees, normalize);
			return new Coordinate(latitude, longitude);
		}

		public static Coordinate FromRadians(double latitudeR, double longitudeR)
		{
			Coordinate1 ltRad = Coordinate1.FromRadians(latitudeR);
			Coordinate1 lgRad = Coordinate1.FromRadians(longitudeR);
			return new Coordinate(ltRad, lgRad);
		}

		public static Coordinate FromRadians_DontNormalize(double latitudeR, double longitudeR)
		{
			Coordinate1 ltRad = Coordinate1.FromRadians_DontNormalize(latitudeR);
			Coordinate1 lgRad = Coordinate1.FromRadians_DontNormalize(longitudeR);
			return new Coordinate(ltRad, lgRad);
		}

		/// <summary>
		/// Internal twin of FromRadians with an identical body.
		/// </summary>
		internal static Coordinate _FromRadians(double latitudeR, double longitudeR)
		{
			Coordinate1 ltRad = Coordinate1.FromRadians(latitudeR);
			Coordinate1 lgRad = Coordinate1.FromRadians(longitudeR);
			return new Coordinate(ltRad, lgRad);
		}

		public static Coordinate FromRadiansString(string latLonRadiansStr)
		{
			string[] coordRadians = latLonRadiansStr.Split(new char[] { ',' });
			// GetUpperBound(0) equals 1 only when the split produced exactly two parts, so
			// "lat,lon" with no extra commas is required.
			if(coordRadians.GetUpperBound(0) != 1)
			{
				Log.Error("Coorinate.FromRadiansString() - Invalid string format: {0}", latLonRadiansStr);
				return Null;
			}

			try
			{
				// Parsed with CurrentState.Culture, so the decimal separator follows that setting
				// rather than the invariant culture.
				double latitude = double.Parse(coordRadians[0], CurrentState.Culture);
				double longitude = double.Parse(coordRadians[1], CurrentState.Culture);
				// Any positive longitude is shifted down by one full turn, so for example 1.0
				// radian is stored as 1.0 − 2π.
				if(longitude > 0) longitude -= 2 * Math.PI;
				return Coordinate.FromRadians(latitude, longitude);
			}
			catch(Exception ex)
			{
				Log.Error("GeoPoint() constructor, failed to convert string value: {0}, {1}", latLonRadiansStr, ex);
				return Null;
			}
		}

		/// <summary>
		/// Interpolates each axis from start by amount times the difference, rounded to whole base
		/// units. Latitude uses plain subtraction, while the longitude step comes from
		/// FindShortestLongitudeBaseUnitDifference. Example: amount 0.5 with latitudes 0 and 101
		/// adds round(50.5), which is 50 under Math.Round's default to-even rounding.
		/// </summary>
		public static Coordinate Lerp(Coordinate start, Coordinate end, double amount)
		{
			int ltDelta = (int)Math.Round(amount * (end.Latitude.BaseUnits - start.Latitude.BaseUnits));
			int singleLgDelta = Coordinate1.FindShortestLongitudeBaseUnitDifference(start.Longitude, end.Longitude);
			int lgDelta = (int)Math.Round(amount * singleLgDelta);
			return Coordinate.FromBaseUnits(start.Latitude.BaseUnits + ltDelta, start.Longitude.BaseUnits + lgDelta);
		}

		/// <summary>
		/// Reads the two Int32 base-unit values written by SerializeBaseUnits, latitude first. This
		/// is not the reader for BinSerialize, which writes doubles.
		/// </summary>
		public static Coordinate FromDeserialization(BinaryReader reader)
		{
			Coordinate1 lt = Coordinate1.FromBaseUnits(reader.ReadInt32());
			Coordinate1 lg = Coordinate1.FromBaseUnits(reader.ReadInt32());
			return new Coordinate(lt, lg);
		}

		public string ToSerializedString()
		{ return Latitude.BaseUnits.ToString() + "," + Longitude.BaseUnits.ToString(); }

		/// <summary>
		/// Reads the "lat,lon" base-unit form written by ToSerializedString; a missing part or bad
		/// number is logged and yields Null.
		/// </summary>
		public static Coordinate FromSerializedString(string data)
		{
			try
			{
				string[] pieces = data.Split(',');
				int ltBaseUnits = int.Parse(pieces[0]);
				int lgBaseUnits = int.Parse(pieces[1]);

				return new Coordinate(Coordinate1.FromBaseUnits(ltBaseUnits), Coordinate1.FromBaseUnits(lgBaseUnits));
			}
			catch(Exception ex)
			{
				Log.Error("Coordinate.FromSerializedString() - failed: {0}, {1}", data, ex);
				return Null;
			}
		}

		public void SerializeBaseUnits(BinaryWriter writer)
		{
			writer.Write(Latitude.BaseUnits);
			writer.Write(Longitude.BaseUnits);
		}

		/// <summary>
		/// Adds or subtracts base units per axis in int, then builds the result through
		/// FromBaseUnits.
		/// </summary>
		public static Coordinate operator +(Coordinate left, Coordinate right)
		{ return Coordinate.FromBaseUnits(left.Latitude.BaseUnits + right.Latitude.BaseUnits, left.Longitude.BaseUnits + right.Longitude.BaseUnits); }

		public static Coordinate operator -(Coordinate left, Coordinate right)
		{ return Coordinate.FromBaseUnits(left.Latitude.BaseUnits - right.Latitude.BaseUnits, left.Longitude.BaseUnits - right.Longitude.BaseUnits); }

		public override bool Equals(object obj)
		{
			if(obj == null) return false;

			if(obj is Coordinate)
			{
				Coordinate oAs = (Coordinate)obj;
				return oAs.Latitude.BaseUnits == Latitude.BaseUnits && oAs.Longitude.BaseUnits == Longitude.BaseUnits;
			}
			else
				return false;
		}

		/// <summary>
		/// Equal coordinates get equal hashes, but XOR also makes (a, b) and (b, a) collide, as do
		/// all points with equal latitude and longitude base units.
		/// </summary>
		public override int GetHashCode()
		{ return Latitude.BaseUnits ^ Longitude.BaseUnits; }

		static public bool operator ==(Coordinate lhs, Coordinate rhs)
		{ return lhs.Latitude.BaseUnits == rhs.Latitude.BaseUnits && lhs.Longitude.BaseUnits == rhs.Longitude.BaseUnits; }

		/// <summary>
		/// Logical negation of ==.
		/// </summary>
		static public bool operator !=(Coordinate lhs, Coordinate rhs)
		{ return lhs.Latitude.BaseUnits != rhs.Latitude.BaseUnits || !(lhs.Longitude.BaseUnits == rhs.Longitude.BaseUnits); }

		/// <summary>
		/// DegreesToDm drops the sign, so this form carries no hemisphere. Example: 35.11 gives
		/// "35° 6.6000'".
		/// </summary>
		public string ToDecimalMinutesString()
		{
			int d = 0; double m = 0;
			DegreesToDm(Latitude.Degrees, ref d, ref m);
			string radString = d.ToString("#0") + "° " + m.ToString("#0.0000") + "', ";
			DegreesToDm(Longitude.Degrees, ref d, ref m);
			return radString + d.ToString("#0") + "° " + m.ToString("#0.0000") + "'";
		}

		public string ToDecimalString()
		{ return Latitude.Degrees.ToString("#0.00000000") + ", " + Longitude.Degrees.ToString("#0.00000000"); }

		public string ToDecimalString(string format)
		{ return Latitude.Degrees.ToString(format) + ", " + Longitude.Degrees.ToString(format); }

		public string ToDmsString()
		{ return ToLatDmsString() + ", " + ToLonDmsString(); }

		public string ToMinutesStringNoSpaces(int minutesDecimals)
		{ return ToLatMinutesStringNoSpaces(minutesDecimals) + ", " + ToLonMinutesStringNoSpaces(minutesDecimals); }

		/// <summary>
		/// Same as ToDmsString()
		/// </summary>
		public string FullDmsString
		{ get { return ToDmsString(); } }

		public string ToLatDmsString(string secondsFormat = "00", bool includeUnits = true)
		{
			int degrees = 0;
			int minutes = 0;
			// Zero base units count as N; the same rule gives E for longitude below.
			string unit = (Latitude.BaseUnits < 0) ? "S" : "N";
			double seconds = 0;
			DegreesToDms(Latitude.Degrees, ref degrees, ref minutes, ref seconds);

			// Without the clamp, a seconds value like 59.9 could print as "60" under the default
			// "00" format.
			if(seconds > 59) seconds = 59; // roundoff artifacts
			if(includeUnits)
				return degrees.ToString() + "°" + minutes.ToString("00") + "'" + seconds.ToString(secondsFormat) + "\"" + unit;
			else
				return degrees.ToString("00") + minutes.ToString("00") + seconds.ToString(secondsFormat) + unit;
		}

		/// <summary>
		/// Minutes are rounded to minutesDecimals, and the degrees are carried when rounding
		/// reaches 60.
		/// </summary>
		public string ToLatMinutesStringNoSpaces(int minutesDecimals)
		{
			int degrees = 0;
			string unit = (Latitude.BaseUnits < 0) ? "S" : "N";
			double minutes = 0;

			string minutesFormat = DegreesToDmRounded(Latitude.Degrees, ref degrees, ref minutes, minutesDecimals);
			return degrees.ToString() + "°" + minutes.ToString(minutesFormat) + "'" + unit;
		}

		public string ToLonDmsString(string secondsFormat = "00", bool includeUnits = true)
		{
			int degrees = 0;
			int minutes = 0;
			string unit = (Longitude.BaseUnits < 0) ? "W" : "E";
			double seconds = 0;
			DegreesToDms(Longitude.Degrees, ref degrees, ref minutes, ref seconds);

			if(includeUnits)
				return degrees.ToString() + "°" + minutes.ToString("00") + "'" + seconds.ToString(secondsFormat) + "\"" + unit;
			else
				return degrees.ToString("000") + minutes.ToString("00") + seconds.ToString(secondsFormat) + unit;
		}

		public string ToLonMinutesStringNoSpaces(int minutesDecimals)
		{
			int degrees = 0;
			string unit = (Longitude.BaseUnits < 0) ? "W" : "E";
			double minutes = 0;

			string minutesFormat = DegreesToDmRounded(Longitude.Degrees, ref degrees, ref minutes, minutesDecimals);
			return degrees.ToString() + "°" + minutes.ToString(minutesFormat) + "'" + unit;
		}

		/// <summary>
		/// NMEA-style "ddmm.mmmm,N,dddmm.mmmm,W", degrees zero-padded to 2 and 3 digits. Example:
		/// 35.11, -96.48 gives "3506.6000,N,09628.8000,W".
		/// </summary>
		public string ToNMEAString()
		{
			int degrees = 0;
			int minutes = 0;
			double seconds = 0;
			string latUnit = (Latitude.BaseUnits < 0) ? "S" : "N";
			string lonUnit = (Longitude.BaseUnits < 0) ? "W" : "E";

			DegreesToDms(Latitude.Degrees, ref degrees, ref minutes, ref seconds);
			double fractuionalMinutes = minutes + seconds / 60;

			string ltStr = degrees.ToString("00") + fractuionalMinutes.ToString("00.0000") + "," + latUnit + ",";

			DegreesToDms(Longitude.Degrees, ref degrees, ref minutes, ref seconds);
			fractuionalMinutes = minutes + seconds / 60;

			return ltStr + degrees.ToString("000") + fractuionalMinutes.ToString("00.0000") + "," + lonUnit;
		}

		public string ToSmallString()
		{ return Latitude.Degrees.ToString("#0.00") + "/" + Longitude.Degrees.ToString("#0.00"); }

		private void DegreesToDm(double decimalDegrees, ref int degrees, ref double minutes)
		{
			decimalDegrees = Math.Abs(decimalDegrees);
			degrees = (int)Math.Round(Math.Floor(decimalDegrees));
			minutes = (decimalDegrees - degrees) * 60;
		}

		/// <summary>
		/// Splits absolute degrees into whole degrees and rounded minutes, carrying into degrees
		/// when rounding reaches 60. Example with 2 decimals: 35.99999 gives 59.9994 minutes, which
		/// rounds to 60.00 and becomes 36 degrees, 0 minutes. The returned format string matches
		/// the decimals.
		/// </summary>
		private string DegreesToDmRounded(double decimalDegrees, ref int degrees, ref double minutes, int minutesDecimals)
		{
			decimalDegrees = Math.Abs(decimalDegrees);
			degrees = (int)Math.Round(Math.Floor(decimalDegrees));
			minutes = (decimalDegrees - degrees) * 60;
			minutes = Math.Round(minutes, minutesDecimals);
			if(Math.Abs(minutes) >= 60)
			{
				minutes -= 60;
				degrees += 1;
			}

			// The clamp runs after Math.Round, so it only shapes the format string. The length is
			// 2 for zero decimals, giving "00", otherwise 3 plus the decimals, giving for example
			// "00.00" for 2.
			if(minutesDecimals > 8 || minutesDecimals < 0) minutesDecimals = 8;
			int formatStrLen = minutesDecimals == 0 ? 2 : 3 + minutesDecimals;
			return "00.00000000".Substring(0, formatStrLen);
		}

		/// <summary>
		/// The minutes passed in are overwritten by DegreesToDm, so only the output matters.
		/// Example: 35.11 degrees gives 35 and round(6.6), which is 7.
		/// </summary>
		public void GetLatitudeDMRounded(ref int degrees, ref int minutes)
		{
			double dmm = Latitude.Degrees;
			double latMm = minutes;
			DegreesToDm(dmm, ref degrees, ref latMm);
			minutes = (int)Math.Round(latMm);
			if(minutes >= 60) { minutes -= 60; degrees += 1; }
		}

		public void GetLongitudeDMRounded(ref int degrees, ref int minutes)
		{
			double dmm = Longitude.Degrees;
			double latMm = minutes;
			DegreesToDm(dmm, ref degrees, ref latMm);
			minutes = (int)Math.Round(latMm);
			if(minutes >= 60) { minutes -= 60; degrees += 1; }
		}

		private void DegreesToDms(double decimalDegrees, ref int degrees, ref int minutes, ref double seconds)
		{
			decimalDegrees = Math.Abs(decimalDegrees);
			degrees = (int)Math.Round(Math.Floor(decimalDegrees));
			// Minutes are rounded to four places before flooring, so tiny float errors such as
			// 5.99999999 read as 6 minutes rather than 5 with about 60 seconds. Example: 35.11
			// gives 35, 6 and 36 seconds.
			double remMinutes = Math.Round((decimalDegrees - degrees) * 60, 4);
			minutes = (int)Math.Round(Math.Floor(remMinutes));
			seconds = (remMinutes - minutes) * 60;
		}

		/// <summary>
		/// Writes two doubles in radians, 16 bytes in all, unlike the 8-byte Int32 form; read back
		/// only with BinDeserialize.
		/// </summary>
		public void BinSerialize(BinaryWriter writer)
		{
			writer.Write(Latitude.Radians);
			writer.Write(Longitude.Radians);
		}

		public void BinDeserialize(BinaryReader reader)
		{
			Latitude = Coordinate1.FromRadians(reader.ReadDouble());
			Longitude = Coordinate1.FromRadians(reader.ReadDouble());
		}

		/// <summary>
		/// Stores approximate Latitude and Longitude as signed Minutes, formatted with short for Latitude then Longitude.
		/// </summary>
		public struct CoarseCoordinate : IHasLocation
		{
			/// <summary>
			/// Whole minutes of arc; one minute is 32768 base units, and the short range of ±32767
			/// minutes covers ±180 degrees (10800 minutes).
			/// </summary>
			public short LtMinutes;
			public short LgMinutes;

			public CoarseCoordinate(Coordinate coord)
			{
				// Adding 1 << 14, half a minute, before shifting by 15 rounds to the nearest
				// minute, with halves rounding up. Example: 49152 base units (1.5 minutes) gives
				// 2, and -16384 gives 0.
				LtMinutes = (short)((coord.Latitude.BaseUnits + (1 << 14)) >> 15);
				LgMinutes = (short)((coord.Longitude.BaseUnits + (1 << 14)) >> 15);
			}

			public bool IsValid
			{ get { return LgMinutes != 0 || LtMinutes != 0; } }

			public bool IsNull
			{ get { return LgMinutes == 0 && LtMinutes == 0; } }

			/// <summary>
			/// Latitude goes in the high 16 bits. The cast to ushort stops a negative longitude
			/// from sign-extending over them. Example: LtMinutes 1 and LgMinutes -1 give
			/// 0x0001FFFF.
			/// </summary>
			public int Hash
			{ get { return (LtMinutes << 16) | (ushort)LgMinutes; } }

			/// <summary>
			/// Scales minutes back to base units, so a round trip from Coordinate loses everything
			/// below one minute.
			/// </summary>
			public Coordinate GetCoord()
			{ return Coordinate.FromBaseUnits(LtMinutes << 15, LgMinutes << 15); }

			public void Serialize(BinaryWriter writer)
			{
				writer.Write(LtMinutes);
				writer.Write(LgMinutes);
			}

			public static CoarseCoordinate Deserialize(BinaryReader reader)
			{ return new CoarseCoordinate() { LtMinutes = reader.ReadInt16(), LgMinutes = reader.ReadInt16() }; }

			#region IHasLocation Members

			Coordinate IHasLocation.Location
			{
				[System.Diagnostics.DebuggerStepThrough]
				get { return this.GetCoord(); }
			}

			#endregion IHasLocation Members

			public Coordinate1 Latitude
			{
				get => Coordinate1.FromMinutes((int)LtMinutes);
				set => LtMinutes = (short)((value.BaseUnits + (1 << 14)) >> 15);
			}

			public Coordinate1 Longitude
			{
				get => Coordinate1.FromMinutes((int)LgMinutes);
				set => LgMinutes = (short)((value.BaseUnits + (1 << 14)) >> 15);
			}

			public int FindApproxNauticalMilesTo(CoarseCoordinate cc)
			{
				int dLt = cc.LtMinutes - LtMinutes; // No need to normalize if we have time so far away where one is 179 and other is -179
				// The two shifts remove 25 bits in all from CosOf_s25's result, so the longitude
				// difference is scaled by that result divided by 2^25. Only this point's latitude
				// is used, and the final distance is truncated to an int.
				int c = MathUtil.TrigMath.CosOf_s25(Coordinate1.FromMinutes((int)LtMinutes)) >> 15;
				int dLg = cc.LgMinutes - LgMinutes;
				dLg = (dLg * c) >> 10;
				return (int)Math.Sqrt(dLt * dLt + dLg * dLg);
			}

			public int FindMinutesSquaredTo(Coordinate c)
			{
				// Rounds c to minutes with the same rule as the constructor before differencing.
				int ltMin = (c.Latitude.BaseUnits + (1 << 14)) >> 15;
				int lgMin = (c.Longitude.BaseUnits + (1 << 14)) >> 15;

				int dLt = LtMinutes - ltMin;
				int dLg = LgMinutes - lgMin;

				return dLt * dLt + dLg * dLg;
			}

			public int FindMinutesSquaredTo(CoarseCoordinate cc)
			{
				int dLt = cc.LtMinutes - LtMinutes;
				int dLg = cc.LgMinutes - LgMinutes;
				return dLt * dLt + dLg * dLg;
			}

			public override string ToString()
			{ return GetCoord().ToString(); }
		}

		/// <summary>
		/// Box of two corners in whole minutes; a maximum longitude below the minimum marks a box
		/// that crosses ±180 degrees.
		/// </summary>
		public struct CoarseArea
		{
			public CoarseCoordinate MinCoordinate;
			public CoarseCoordinate MaxCoordinate;

			private const int MinutesPer360Degrees = 21600;

			public GeoRectangle GetArea()
			{ return new GeoRectangle(MinCoordinate.GetCoord(), MaxCoordinate.GetCoord()); }

			public CoarseCoordinate GetCenter()
			{
				// Plain average of the stored minutes per axis, truncated toward zero.
				short lg = (short)((MinCoordinate.LgMinutes + MaxCoordinate.LgMinutes) / 2);
				short lt = (short)((MinCoordinate.LtMinutes + MaxCoordinate.LtMinutes) / 2);
				return new CoarseCoordinate() { LgMinutes = lg, LtMinutes = lt };
			}

			public bool ContainsCoord(CoarseCoordinate coord)
			{
				CoarseArea area = this;

				// For a box across ±180 degrees, the max longitude and any point at or west of it
				// are moved up by 21600 minutes, one full turn. Example: min 10740 and max -10740
				// become min 10740 and max 10860; a point at -10770 becomes 10830 and is inside.
				// The changes apply only to local copies, and all bounds are inclusive.
				if(area.MaxCoordinate.LgMinutes < area.MinCoordinate.LgMinutes)
				{
					if(coord.LgMinutes <= area.MaxCoordinate.LgMinutes)
						coord.LgMinutes += Coordinate.CoarseArea.MinutesPer360Degrees;
					area.MaxCoordinate.LgMinutes += Coordinate.CoarseArea.MinutesPer360Degrees;
				}

				return coord.LtMinutes >= area.MinCoordinate.LtMinutes &&
						coord.LtMinutes <= area.MaxCoordinate.LtMinutes &&
						coord.LgMinutes >= area.MinCoordinate.LgMinutes &&
						coord.LgMinutes <= area.MaxCoordinate.LgMinutes;
			}

			public override string ToString()
			{ return "<CA>" + GetArea().ToString(); }
		}

		/// <summary>
		/// A class wrapper, so every holder of one instance sees the same Location, unlike copies
		/// of the struct.
		/// </summary>
		public class Reference
		{
			public Coordinate Location;

			public Reference(Coordinate location)
			{ Location = location; }

			/// <summary>
			/// Static and writable, shared by every user of Reference.
			/// </summary>
			public static Coordinate DefaultLocation = Coordinate.FromDegrees(35.11, -96.48);
		}

		/// <summary>
		/// Base units kept as doubles, so fractional base units survive interpolation or scaling
		/// until converted back.
		/// </summary>
		public struct Double
		{
			public double LatBU;
			public double LonBU;

			public double LatRad { get { return LatBU * Coordinate1.RadiansPerBaseUnit; } }
			public double LonRad { get { return LonBU * Coordinate1.RadiansPerBaseUnit; } }

			public double LatDeg { get { return LatBU * Coordinate1.DegreesPerBaseUnit; } }
			public double LonDeg { get { return LonBU * Coordinate1.DegreesPerBaseUnit; } }

			public Double(double latBU, double lonBU)
			{
				LatBU = latBU;
				LonBU = lonBU;
			}

			public static Double FromBaseUnits(double latBU, double lonBU)
			{ return new Double(latBU, lonBU); }

			public static Double FromRadians(double latRad, double lonRad)
			{ return new Double(Coordinate1.RadiansToBaseUnits(latRad), Coordinate1.RadiansToBaseUnits(lonRad)); }

			/// <summary>
			/// The (int) casts truncate toward zero, so 10.9 becomes 10 and -10.9 becomes -10; the
			/// reverse conversion below is exact.
			/// </summary>
			public static implicit operator Coordinate(Double c)
			{ return Coordinate.FromBaseUnits((int)c.LatBU, (int)c.LonBU); }

			public static implicit operator Double(Coordinate c)
			{ return new Double(c.Latitude.BaseUnits, c.Longitude.BaseUnits); }
		}
	}
}
