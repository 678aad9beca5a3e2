using System;
using System.Collections.Generic;
using System.IO;

using static lorriRo.Utilities;

namespace lorriRo
{
	/// <summary>
	/// A latitude/longitude aligned rectangle on the Earth, kept as its south-west (Min) and
	/// north-east (Max) corners in <see cref="Coordinate"/> base units. A Max longitude below the
	/// Min longitude means the rectangle crosses the 180 degree line (its width "appears
	/// negative"); every test here takes that into account except the _NoShift/_NoCheck forms,
	/// which compare plain numbers for rectangles already shifted with
	/// <see cref="ShiftAreaToPositive"/>. The empty (Null) rectangle has both corners at 0,0.
	/// <see cref="Elevations.GeoRect"/> is the radian form used by the elevation code.
	/// </summary>
	[Serializable]
	public struct GeoRectangle : IBinSerializable
	{
		public Coordinate MinCoordinate;
		public Coordinate MaxCoordinate;

		/// <summary>Two Coordinates of 8 bytes each, as Serialize writes them.</summary>
		public const int SerializedByteSize = 2 * Coordinate.SerializedByteSize;

		private const int BaseUnitsPer360 = Coordinate1.BaseUnitsPer360Degrees;
		private const int BaseUnitsPer180 = Coordinate1.BaseUnitsPer180Degrees;
		private const int BaseUnitsPer90 = Coordinate1.BaseUnitsPer90Degrees;

		/// <summary>Flags telling on which sides of a rectangle a coordinate lies outside it.</summary>
		[Flags]
		public enum OutOfBoundsFlags : byte
		{
			_None = 0,
			/// <summary>South of the rectangle.</summary>
			Below = 1,
			/// <summary>North of the rectangle.</summary>
			Above = 2,
			/// <summary>West of the rectangle.</summary>
			Left = 4,
			/// <summary>East of the rectangle.</summary>
			Right = 8,
		}

		#region Constructors
		/// <summary>A rectangle from its south-west and north-east corners, taken as given.</summary>
		public GeoRectangle(Coordinate minCoordinate, Coordinate maxCoordinate)
		{
			MinCoordinate = minCoordinate;
			MaxCoordinate = maxCoordinate;
		}

		/// <summary>The square around <paramref name="center"/> reaching <paramref name="radius"/> north, south, east and west.</summary>
		public GeoRectangle(Coordinate center, Distance radius)
		{
			Coordinate extents = new Coordinate(Coordinate1.FromDistanceLatitude(radius),
				Coordinate1.FromDistanceLongitude(radius, center.Latitude));
			this = FromCenterExtents(center, extents);
		}

		/// <summary>The smallest rectangle holding all the points (it may cross the 180 degree line).</summary>
		public GeoRectangle(params Coordinate[] points)
			: this(points, true)
		{
		}

		/// <summary>The smallest rectangle holding all the points (it may cross the 180 degree line).</summary>
		public GeoRectangle(IEnumerable<Coordinate> points)
			: this(points, true)
		{
		}

		/// <summary>
		/// The rectangle holding all the points: with <paramref name="allowCrossing180"/> the
		/// narrower of the plain box and the box across the 180 degree line, otherwise the plain
		/// box of the smallest and largest longitudes.
		/// </summary>
		public GeoRectangle(IEnumerable<Coordinate> points, bool allowCrossing180)
		{
			int minLt = int.MaxValue, maxLt = int.MinValue;
			int minLg = int.MaxValue, maxLg = int.MinValue;
			int minLgPos = int.MaxValue, maxLgPos = int.MinValue;
			bool any = false;
			foreach (Coordinate point in points)
			{
				any = true;
				int lt = point.Latitude.BaseUnits;
				int lg = point.Longitude.BaseUnits;
				if (lt < minLt) minLt = lt;
				if (lt > maxLt) maxLt = lt;
				if (lg < minLg) minLg = lg;
				if (lg > maxLg) maxLg = lg;
				int lgPos = lg < 0 ? lg + BaseUnitsPer360 : lg;
				if (lgPos < minLgPos) minLgPos = lgPos;
				if (lgPos > maxLgPos) maxLgPos = lgPos;
			}
			if (!any)
			{
				this = Null;
				return;
			}
			if (allowCrossing180 && (long)maxLgPos - minLgPos < (long)maxLg - minLg)
			{
				minLg = minLgPos > BaseUnitsPer180 ? minLgPos - BaseUnitsPer360 : minLgPos;
				maxLg = maxLgPos > BaseUnitsPer180 ? maxLgPos - BaseUnitsPer360 : maxLgPos;
			}
			MinCoordinate = Coordinate.FromBaseUnits_DontNormalize(minLt, minLg);
			MaxCoordinate = Coordinate.FromBaseUnits_DontNormalize(maxLt, maxLg);
		}

		/// <summary>The rectangle holding all the rectangles.</summary>
		public GeoRectangle(IEnumerable<GeoRectangle> areas)
		{
			this = Null;
			foreach (GeoRectangle area in areas)
				ExtendIfNeeded(area);
		}
		#endregion

		#region Static values and creators
		public static readonly GeoRectangle Null = new GeoRectangle();

		/// <summary>The whole Earth, the area every data set lies in.</summary>
		public static readonly GeoRectangle FullBoundingArea = new GeoRectangle(
			Coordinate.FromBaseUnits_DontNormalize(-BaseUnitsPer90, -BaseUnitsPer180),
			Coordinate.FromBaseUnits_DontNormalize(BaseUnitsPer90, BaseUnitsPer180 - 1));

		public static GeoRectangle FromPoints(params Coordinate[] points)
		{
			return new GeoRectangle(points, true);
		}

		public static GeoRectangle FromPoints(IEnumerable<Coordinate> points)
		{
			return new GeoRectangle(points, true);
		}

		public static GeoRectangle FromPoints(IEnumerable<IHasLocation> points)
		{
			return new GeoRectangle(points.Select(point => point.Location), true);
		}

		/// <summary>
		/// The rectangle of two points going the short way round in longitude, with Max longitude
		/// never below Min (it may pass +180 degrees unnormalized), for use with the _NoShift tests.
		/// </summary>
		public static GeoRectangle FromTwoPointsPositive(Coordinate point1, Coordinate point2)
		{
			int minLt = Math.Min(point1.Latitude.BaseUnits, point2.Latitude.BaseUnits);
			int maxLt = Math.Max(point1.Latitude.BaseUnits, point2.Latitude.BaseUnits);
			int lgDifference = Coordinate1.FindShortestLongitudeBaseUnitDifference(point1.Longitude, point2.Longitude);
			int minLg = lgDifference >= 0 ? point1.Longitude.BaseUnits : point2.Longitude.BaseUnits;
			int maxLg = minLg + Math.Abs(lgDifference);
			return new GeoRectangle(Coordinate.FromBaseUnits_DontNormalize(minLt, minLg), Coordinate.FromBaseUnits_DontNormalize(maxLt, maxLg));
		}

		/// <summary>The rectangle of the given height and width (in base units) centred on <paramref name="center"/>.</summary>
		public static GeoRectangle FromCenterAndSize(Coordinate center, Coordinate size)
		{
			Coordinate half = Coordinate.FromBaseUnits_DontNormalize(size.Latitude.BaseUnits / 2, size.Longitude.BaseUnits / 2);
			return FromCenterExtents(center, half);
		}

		/// <summary>The rectangle reaching <paramref name="extents"/> (half height, half width) each way from <paramref name="center"/>.</summary>
		public static GeoRectangle FromCenterExtents(Coordinate center, Coordinate extents)
		{
			int minLt = _ClampLatitude((long)center.Latitude.BaseUnits - extents.Latitude.BaseUnits);
			int maxLt = _ClampLatitude((long)center.Latitude.BaseUnits + extents.Latitude.BaseUnits);
			long width = 2L * extents.Longitude.BaseUnits;
			if (width >= BaseUnitsPer360)
				return new GeoRectangle(Coordinate.FromBaseUnits_DontNormalize(minLt, FullBoundingArea.MinCoordinate.Longitude.BaseUnits),
					Coordinate.FromBaseUnits_DontNormalize(maxLt, FullBoundingArea.MaxCoordinate.Longitude.BaseUnits));
			Coordinate1 minLg = Coordinate1.FromBaseUnits((long)center.Longitude.BaseUnits - extents.Longitude.BaseUnits);
			Coordinate1 maxLg = Coordinate1.FromBaseUnits((long)center.Longitude.BaseUnits + extents.Longitude.BaseUnits);
			return new GeoRectangle(new Coordinate(Coordinate1.FromBaseUnits_DontNormalize(minLt), minLg),
				new Coordinate(Coordinate1.FromBaseUnits_DontNormalize(maxLt), maxLg));
		}

		private static int _ClampLatitude(long baseUnits)
		{
			if (baseUnits > BaseUnitsPer90) return BaseUnitsPer90;
			if (baseUnits < -BaseUnitsPer90) return -BaseUnitsPer90;
			return (int)baseUnits;
		}
		#endregion

		#region Size and corners
		public bool IsNull
		{
			get { return MinCoordinate.IsNull && MaxCoordinate.IsNull; }
		}

		/// <summary>True when the Max longitude lies below the Min one: the rectangle crosses the 180 degree line.</summary>
		public bool WidthAppearsNegative
		{
			get { return MaxCoordinate.Longitude.BaseUnits < MinCoordinate.Longitude.BaseUnits; }
		}

		/// <summary>The Min and Max longitudes with Max moved a full turn up when the rectangle crosses the 180 degree line.</summary>
		private void _GetShiftedLongitudes(out long minLg, out long maxLg)
		{
			minLg = MinCoordinate.Longitude.BaseUnits;
			maxLg = MaxCoordinate.Longitude.BaseUnits;
			if (maxLg < minLg)
				maxLg += BaseUnitsPer360;
		}

		/// <summary>A longitude moved into the same turn as the shifted Min/Max longitudes.</summary>
		private long _ShiftLongitude(int longitude, long minLg)
		{
			long lg = longitude;
			while (lg < minLg)
				lg += BaseUnitsPer360;
			while (lg - BaseUnitsPer360 >= minLg)
				lg -= BaseUnitsPer360;
			return lg;
		}

		/// <summary>Width in base units of longitude (never negative for a rectangle crossing the 180 degree line).</summary>
		public Coordinate1 GetWidth()
		{
			long minLg, maxLg;
			_GetShiftedLongitudes(out minLg, out maxLg);
			return Coordinate1.FromBaseUnits_DontNormalize((int)(maxLg - minLg));
		}

		/// <summary>Height in base units of latitude.</summary>
		public Coordinate1 GetHeight()
		{
			return Coordinate1.FromBaseUnits_DontNormalize(MaxCoordinate.Latitude.BaseUnits - MinCoordinate.Latitude.BaseUnits);
		}

		/// <summary>Height and width in base units, not normalized.</summary>
		public Coordinate GetSize()
		{
			return new Coordinate(GetHeight(), GetWidth());
		}

		public Coordinate1 GetDiagonalLength()
		{
			double height = GetHeight().BaseUnits;
			double width = GetWidth().BaseUnits;
			return Coordinate1.FromBaseUnits_DontNormalize((int)Math.Round(Math.Sqrt(height * height + width * width)));
		}

		/// <summary>Width times height in square base units.</summary>
		public float AreaBaseUnits()
		{
			return (float)GetWidth().BaseUnits * GetHeight().BaseUnits;
		}

		/// <summary>True when the rectangle has no area (no width or no height).</summary>
		public bool IsZeroSize()
		{
			return GetWidth().BaseUnits == 0 || GetHeight().BaseUnits == 0;
		}

		public Coordinate GetCenter()
		{
			long minLg, maxLg;
			_GetShiftedLongitudes(out minLg, out maxLg);
			int lt = (int)(((long)MinCoordinate.Latitude.BaseUnits + MaxCoordinate.Latitude.BaseUnits) / 2);
			return new Coordinate(Coordinate1.FromBaseUnits_DontNormalize(lt), Coordinate1.FromBaseUnits((minLg + maxLg) / 2));
		}

		public Coordinate BottomLeftPoint { get { return MinCoordinate; } }
		public Coordinate TopRightPoint { get { return MaxCoordinate; } }
		public Coordinate TopLeftPoint { get { return new Coordinate(MaxCoordinate.Latitude, MinCoordinate.Longitude); } }
		public Coordinate BottomRightPoint { get { return new Coordinate(MinCoordinate.Latitude, MaxCoordinate.Longitude); } }

		/// <summary>Fills the four corners going round the rectangle: bottom left, bottom right, top right, top left.</summary>
		public void GetCorners(ref Coordinate[] corners)
		{
			if (corners == null || corners.Length < 4)
				corners = new Coordinate[4];
			corners[0] = BottomLeftPoint;
			corners[1] = BottomRightPoint;
			corners[2] = TopRightPoint;
			corners[3] = TopLeftPoint;
		}

		/// <summary>The middle points of the four sides: bottom, right, top, left.</summary>
		public IEnumerable<Coordinate> GetSidePoints()
		{
			Coordinate center = GetCenter();
			yield return new Coordinate(MinCoordinate.Latitude, center.Longitude);
			yield return new Coordinate(center.Latitude, MaxCoordinate.Longitude);
			yield return new Coordinate(MaxCoordinate.Latitude, center.Longitude);
			yield return new Coordinate(center.Latitude, MinCoordinate.Longitude);
		}
		#endregion

		#region Containment and intersection
		/// <summary>True when the coordinate lies inside or on the edge of the rectangle.</summary>
		public bool ContainsCoord(Coordinate coord)
		{
			int lt = coord.Latitude.BaseUnits;
			if (lt < MinCoordinate.Latitude.BaseUnits || lt > MaxCoordinate.Latitude.BaseUnits)
				return false;
			int lg = coord.Longitude.BaseUnits;
			if (WidthAppearsNegative)
				return lg >= MinCoordinate.Longitude.BaseUnits || lg <= MaxCoordinate.Longitude.BaseUnits;
			return lg >= MinCoordinate.Longitude.BaseUnits && lg <= MaxCoordinate.Longitude.BaseUnits;
		}

		/// <summary>As <see cref="ContainsCoord(Coordinate)"/>, also telling on which sides a coordinate outside lies.</summary>
		public bool ContainsCoord(Coordinate coord, out OutOfBoundsFlags flags)
		{
			flags = OutOfBoundsFlags._None;
			int lt = coord.Latitude.BaseUnits;
			if (lt < MinCoordinate.Latitude.BaseUnits)
				flags |= OutOfBoundsFlags.Below;
			else if (lt > MaxCoordinate.Latitude.BaseUnits)
				flags |= OutOfBoundsFlags.Above;

			long minLg, maxLg;
			_GetShiftedLongitudes(out minLg, out maxLg);
			long lg = _ShiftLongitude(coord.Longitude.BaseUnits, minLg);
			if (lg > maxLg)
			{
				// Outside in longitude: it lies on the side it is nearer to going round.
				if (lg - maxLg <= minLg + BaseUnitsPer360 - lg)
					flags |= OutOfBoundsFlags.Right;
				else
					flags |= OutOfBoundsFlags.Left;
			}
			return flags == OutOfBoundsFlags._None;
		}

		/// <summary>Containment by plain comparison of the numbers, for rectangles that do not cross the 180 degree line.</summary>
		public bool ContainsCoord_NoCheck(Coordinate coord)
		{
			return coord.Latitude.BaseUnits >= MinCoordinate.Latitude.BaseUnits
				&& coord.Latitude.BaseUnits <= MaxCoordinate.Latitude.BaseUnits
				&& coord.Longitude.BaseUnits >= MinCoordinate.Longitude.BaseUnits
				&& coord.Longitude.BaseUnits <= MaxCoordinate.Longitude.BaseUnits;
		}

		/// <summary>True when <paramref name="area"/> lies wholly inside this rectangle (edges included).</summary>
		public bool Contains(GeoRectangle area)
		{
			if (area.MinCoordinate.Latitude.BaseUnits < MinCoordinate.Latitude.BaseUnits
				|| area.MaxCoordinate.Latitude.BaseUnits > MaxCoordinate.Latitude.BaseUnits)
				return false;
			long minLg, maxLg;
			_GetShiftedLongitudes(out minLg, out maxLg);
			long areaMinLg = _ShiftLongitude(area.MinCoordinate.Longitude.BaseUnits, minLg);
			long areaMaxLg = areaMinLg + area.GetWidth().BaseUnits;
			return areaMaxLg <= maxLg;
		}

		/// <summary>Same as <see cref="Contains(GeoRectangle)"/>.</summary>
		public bool Encloses(GeoRectangle area)
		{
			return Contains(area);
		}

		/// <summary>True when the two rectangles share any point (edges included).</summary>
		public bool Intersects(GeoRectangle other)
		{
			if (other.MaxCoordinate.Latitude.BaseUnits < MinCoordinate.Latitude.BaseUnits
				|| other.MinCoordinate.Latitude.BaseUnits > MaxCoordinate.Latitude.BaseUnits)
				return false;
			long minLg, maxLg, otherMinLg, otherMaxLg;
			_GetShiftedLongitudes(out minLg, out maxLg);
			other._GetShiftedLongitudes(out otherMinLg, out otherMaxLg);
			for (int turn = -1; turn <= 1; turn++)
			{
				long shift = (long)turn * BaseUnitsPer360;
				if (otherMinLg + shift <= maxLg && otherMaxLg + shift >= minLg)
					return true;
			}
			return false;
		}

		/// <summary>Intersection by plain comparison of the numbers, for rectangles shifted with <see cref="ShiftAreaToPositive"/>.</summary>
		public bool Intersects_NoShift(GeoRectangle other)
		{
			return other.MaxCoordinate.Latitude.BaseUnits >= MinCoordinate.Latitude.BaseUnits
				&& other.MinCoordinate.Latitude.BaseUnits <= MaxCoordinate.Latitude.BaseUnits
				&& other.MaxCoordinate.Longitude.BaseUnits >= MinCoordinate.Longitude.BaseUnits
				&& other.MinCoordinate.Longitude.BaseUnits <= MaxCoordinate.Longitude.BaseUnits;
		}

		/// <summary>The common part of two rectangles; false (and Null) when they do not meet.</summary>
		public static bool FindIntersection(GeoRectangle area1, GeoRectangle area2, out GeoRectangle intersection)
		{
			intersection = Null;
			if (!area1.Intersects(area2))
				return false;
			int minLt = Math.Max(area1.MinCoordinate.Latitude.BaseUnits, area2.MinCoordinate.Latitude.BaseUnits);
			int maxLt = Math.Min(area1.MaxCoordinate.Latitude.BaseUnits, area2.MaxCoordinate.Latitude.BaseUnits);
			long minLg1, maxLg1, minLg2, maxLg2;
			area1._GetShiftedLongitudes(out minLg1, out maxLg1);
			area2._GetShiftedLongitudes(out minLg2, out maxLg2);
			for (int turn = -1; turn <= 1; turn++)
			{
				long shift = (long)turn * BaseUnitsPer360;
				if (minLg2 + shift <= maxLg1 && maxLg2 + shift >= minLg1)
				{
					long minLg = Math.Max(minLg1, minLg2 + shift);
					long maxLg = Math.Min(maxLg1, maxLg2 + shift);
					intersection = new GeoRectangle(
						new Coordinate(Coordinate1.FromBaseUnits_DontNormalize(minLt), Coordinate1.FromBaseUnits(minLg)),
						new Coordinate(Coordinate1.FromBaseUnits_DontNormalize(maxLt), Coordinate1.FromBaseUnits(maxLg)));
					return true;
				}
			}
			return false;
		}

		/// <summary>The common part of two rectangles, or Null when they do not meet.</summary>
		public static GeoRectangle FindIntersection(GeoRectangle area1, GeoRectangle area2)
		{
			GeoRectangle intersection;
			FindIntersection(area1, area2, out intersection);
			return intersection;
		}

		/// <summary>Reduces this rectangle to its common part with <paramref name="bounds"/>; false (and unchanged) when they do not meet.</summary>
		public bool CropTo(GeoRectangle bounds)
		{
			GeoRectangle intersection;
			if (!FindIntersection(this, bounds, out intersection))
				return false;
			this = intersection;
			return true;
		}
		#endregion

		#region Changing the rectangle
		/// <summary>Grows the rectangle (the Null one starts at the point) to take in the coordinate, on the side that needs the least growth.</summary>
		public void ExtendIfNeeded(Coordinate coord)
		{
			if (IsNull)
			{
				MinCoordinate = coord;
				MaxCoordinate = coord;
				return;
			}
			if (coord.Latitude.BaseUnits < MinCoordinate.Latitude.BaseUnits)
				MinCoordinate.Latitude = coord.Latitude;
			else if (coord.Latitude.BaseUnits > MaxCoordinate.Latitude.BaseUnits)
				MaxCoordinate.Latitude = coord.Latitude;

			long minLg, maxLg;
			_GetShiftedLongitudes(out minLg, out maxLg);
			long lg = _ShiftLongitude(coord.Longitude.BaseUnits, minLg);
			if (lg <= maxLg)
				return;
			long growEast = lg - maxLg;
			long growWest = minLg + BaseUnitsPer360 - lg;
			if (growEast <= growWest)
				MaxCoordinate.Longitude = coord.Longitude;
			else
				MinCoordinate.Longitude = coord.Longitude;
		}

		/// <summary>Grows the rectangle (the Null one becomes the area) to take in <paramref name="area"/>.</summary>
		public void ExtendIfNeeded(GeoRectangle area)
		{
			if (area.IsNull)
				return;
			if (IsNull)
			{
				this = area;
				return;
			}
			ExtendIfNeeded(area.MinCoordinate);
			ExtendIfNeeded(area.MaxCoordinate);
		}

		/// <summary>Moves every side outward by <paramref name="amount"/> (height, width in base units; negative shrinks). Latitudes stop at the poles.</summary>
		public void Expand(Coordinate amount)
		{
			long minLg, maxLg;
			_GetShiftedLongitudes(out minLg, out maxLg);
			int minLt = _ClampLatitude((long)MinCoordinate.Latitude.BaseUnits - amount.Latitude.BaseUnits);
			int maxLt = _ClampLatitude((long)MaxCoordinate.Latitude.BaseUnits + amount.Latitude.BaseUnits);
			minLg -= amount.Longitude.BaseUnits;
			maxLg += amount.Longitude.BaseUnits;
			MinCoordinate.Latitude = Coordinate1.FromBaseUnits_DontNormalize(minLt);
			MaxCoordinate.Latitude = Coordinate1.FromBaseUnits_DontNormalize(maxLt);
			if (maxLg - minLg >= BaseUnitsPer360)
			{
				MinCoordinate.Longitude = FullBoundingArea.MinCoordinate.Longitude;
				MaxCoordinate.Longitude = FullBoundingArea.MaxCoordinate.Longitude;
				return;
			}
			MinCoordinate.Longitude = Coordinate1.FromBaseUnits(minLg);
			MaxCoordinate.Longitude = Coordinate1.FromBaseUnits(maxLg);
		}

		/// <summary>For a rectangle crossing the 180 degree line, moves the Max longitude a full turn up (unnormalized) so plain comparisons work on it.</summary>
		public void ShiftAreaToPositive()
		{
			if (WidthAppearsNegative)
				MaxCoordinate.Longitude = Coordinate1.FromBaseUnits_DontNormalize(MaxCoordinate.Longitude.BaseUnits + BaseUnitsPer360);
		}

		/// <summary>Given the extreme longitudes as Min and Max, takes the shorter way round between them (a box over half the Earth wide becomes the box across the 180 degree line, and back).</summary>
		public void _EnsureSmallestBoundingRegion()
		{
			if (GetWidth().BaseUnits > BaseUnitsPer180)
			{
				Coordinate1 minLg = MinCoordinate.Longitude;
				MinCoordinate.Longitude = MaxCoordinate.Longitude;
				MaxCoordinate.Longitude = minLg;
			}
		}

		/// <summary>Moves <paramref name="area"/> into the local base units of a tree whose corner is <paramref name="minCoordinate"/> (the corner becomes 0,0; the result is not normalized).</summary>
		public static void AdjustAreaToLocalizedCoordinates(ref GeoRectangle area, Coordinate minCoordinate)
		{
			int width = area.GetWidth().BaseUnits;
			int minLt = area.MinCoordinate.Latitude.BaseUnits - minCoordinate.Latitude.BaseUnits;
			int maxLt = area.MaxCoordinate.Latitude.BaseUnits - minCoordinate.Latitude.BaseUnits;
			long minLg = (long)area.MinCoordinate.Longitude.BaseUnits - minCoordinate.Longitude.BaseUnits;
			// An area west of the corner in plain numbers may lie east of it going round.
			if (minLg + width < 0)
				minLg += BaseUnitsPer360;
			area.MinCoordinate = Coordinate.FromBaseUnits_DontNormalize(minLt, (int)minLg);
			area.MaxCoordinate = Coordinate.FromBaseUnits_DontNormalize(maxLt, (int)(minLg + width));
		}
		#endregion

		#region Comparison
		public bool IsEqualTo(GeoRectangle other)
		{
			return MinCoordinate.IsEqualTo(other.MinCoordinate) && MaxCoordinate.IsEqualTo(other.MaxCoordinate);
		}

		public static bool operator ==(GeoRectangle left, GeoRectangle right)
		{
			return left.IsEqualTo(right);
		}

		public static bool operator !=(GeoRectangle left, GeoRectangle right)
		{
			return !left.IsEqualTo(right);
		}

		public override bool Equals(object obj)
		{
			return obj is GeoRectangle && IsEqualTo((GeoRectangle)obj);
		}

		public override int GetHashCode()
		{
			return MinCoordinate.GetHashCode() ^ (MaxCoordinate.GetHashCode() * 31);
		}

		public override string ToString()
		{
			return "[" + MinCoordinate.ToString() + " - " + MaxCoordinate.ToString() + "]";
		}
		#endregion

		#region Serialization
		/// <summary>Writes the two corners as Int32 base units, latitude then longitude, Min first (16 bytes).</summary>
		public void Serialize(BinaryWriter writer)
		{
			MinCoordinate.SerializeBaseUnits(writer);
			MaxCoordinate.SerializeBaseUnits(writer);
		}

		/// <summary>Reads the 16-byte form <see cref="Serialize"/> writes.</summary>
		public static GeoRectangle Deserialize(BinaryReader reader)
		{
			Coordinate min = Coordinate.FromDeserialization(reader);
			Coordinate max = Coordinate.FromDeserialization(reader);
			return new GeoRectangle(min, max);
		}

		/// <summary>Writes the two corners in the radian form of <see cref="Coordinate.BinSerialize"/> (32 bytes).</summary>
		public void BinSerialize(BinaryWriter writer)
		{
			MinCoordinate.BinSerialize(writer);
			MaxCoordinate.BinSerialize(writer);
		}

		public void BinDeserialize(BinaryReader reader)
		{
			MinCoordinate.BinDeserialize(reader);
			MaxCoordinate.BinDeserialize(reader);
		}
		#endregion

		/// <summary>A rectangle in base units kept as doubles (the unrounded screen area of the map projection).</summary>
		public struct Double
		{
			public Coordinate.Double MinCoordinate;
			public Coordinate.Double MaxCoordinate;

			public Double(Coordinate.Double minCoordinate, Coordinate.Double maxCoordinate)
			{
				MinCoordinate = minCoordinate;
				MaxCoordinate = maxCoordinate;
			}

			/// <summary>The plain box of the smallest and largest latitudes and longitudes of the points.</summary>
			public static Double FromPoints(params Coordinate.Double[] points)
			{
				double minLt = double.MaxValue, maxLt = double.MinValue;
				double minLg = double.MaxValue, maxLg = double.MinValue;
				foreach (Coordinate.Double point in points)
				{
					minLt = Math.Min(minLt, point.LatBU);
					maxLt = Math.Max(maxLt, point.LatBU);
					minLg = Math.Min(minLg, point.LonBU);
					maxLg = Math.Max(maxLg, point.LonBU);
				}
				return new Double(new Coordinate.Double(minLt, minLg), new Coordinate.Double(maxLt, maxLg));
			}
		}
	}
}
