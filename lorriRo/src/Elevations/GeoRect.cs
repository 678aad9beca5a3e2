using System;

namespace lorriRo.Elevations {
	/// <summary>
	/// Structure defining a rectangle on a surface of the Earth.
	/// Stored internally as max and min coordinates.
	/// </summary>
	[Serializable]
	public struct GeoRect {

		/// <summary>
		/// The two-coordinate constructor keeps Min at or below Max in each component. The radian
		/// constructor and direct field writes do not.
		/// </summary>
		public GeoCoordinate MinCoordinate;
		public GeoCoordinate MaxCoordinate;


		/// <summary>
		/// Span of radians of latitude covered by this rectangle.
		/// </summary>
		public double LatitudeSpan {
			get {
				return this.MaxCoordinate.Latitude - this.MinCoordinate.Latitude;
			}
		}


		/// <summary>
		/// Span of radians of longitude covered by this rectangle.
		/// </summary>
		public double LongitudeSpan {
			get {
				return this.MaxCoordinate.Longitude - this.MinCoordinate.Longitude;
			}
		}

		/// <summary>
		/// GeoCoordinate with latitude, longitude representing range of coordinates covered
		/// by this rectangle.
		/// </summary>
		public GeoCoordinate Span {
			get {
				return new GeoCoordinate(this.LatitudeSpan, this.LongitudeSpan);
			}
		}
		
		
		/// <summary>
		/// Creates rect representing Bounding Box for given two coordinates.
		/// </summary>
		public GeoRect(GeoCoordinate coord1, GeoCoordinate coord2) {
			// representation conversions
			double minLg = Math.Min(coord1.Longitude, coord2.Longitude);
			// Min and max are taken per component, so any two opposite corners in any order give
			// the same rectangle.
			double maxLg = Math.Max(coord1.Longitude, coord2.Longitude);
			double minLt = Math.Min(coord1.Latitude, coord2.Latitude);
			double maxLt = Math.Max(coord1.Latitude, coord2.Latitude);
			
			// constuct rectangle
			this.MinCoordinate = new GeoCoordinate(minLt, minLg);
			this.MaxCoordinate = new GeoCoordinate(maxLt, maxLg);
		}

		/// <summary>
		/// Creates rect representing values given in radians
		/// </summary>
		public GeoRect(double minLg, double minLt, double maxLg, double maxLt) {
			// Arguments come longitude first, while GeoCoordinate takes latitude first. Nothing is
			// reordered here, so a min above a max gives negative spans.
			this.MinCoordinate = new GeoCoordinate(minLt, minLg);
			this.MaxCoordinate = new GeoCoordinate(maxLt, maxLg);
		}

		
		public override string ToString() {
			return "Rect[(Min:" + this.MinCoordinate.ToString() + "), (Max:" + this.MaxCoordinate.ToString() + ")]";
		}
		
		
		/// <summary>
		/// Creates rect based on two end coordinates - lower left and upper right - from:
		/// - bottom left coordinate of the rect and
		/// - size of the rect
		/// </summary>
		public static GeoRect Create(GeoCoordinate minCoord, GeoCoordinate size) {
			// A negative size still yields a valid rectangle because the corner constructor sorts
			// the components.
			GeoCoordinate maxCoord = minCoord + size;
			return new GeoRect(minCoord, maxCoord);
		}

		/// <summary>
		/// Convert from GeoRectangle.
		/// </summary>
		public static GeoRect FromGeoRectangle(GeoRectangle geoRect) {
			// Values are passed longitude first to match the radian constructor's parameter order.
			return new GeoRect(geoRect.MinCoordinate.Longitude.Radians, geoRect.MinCoordinate.Latitude.Radians, geoRect.MaxCoordinate.Longitude.Radians, geoRect.MaxCoordinate.Latitude.Radians);
		}

		/// <summary>
		/// Returns diagonal span of this rectangle in radians
		/// </summary>
		public double DiagonalSpan {
			get {
				double lg = this.LongitudeSpan;
				double lt = this.LatitudeSpan;
				// Planar diagonal in radians with no cosine-of-latitude scaling. Spans of 0.03 and
				// 0.04 give 0.05.
				return Math.Sqrt(lg*lg + lt*lt);
			}
		}
		
		
		/// <summary>
		/// Determines if coord is contained within this rectangle.
		/// </summary>
		public bool Contains(GeoCoordinate coord) {
			// Bounds are inclusive. Longitude is compared as a plain number, with no wrap across
			// ±180°.
			return coord.Longitude >= this.MinCoordinate.Longitude
				&& coord.Longitude <= this.MaxCoordinate.Longitude
				&& coord.Latitude >= this.MinCoordinate.Latitude
				&& coord.Latitude <= this.MaxCoordinate.Latitude;
		}

		
		/// <summary>
		/// Determines if area is contained within this rectangle.
		/// </summary>
		public bool Contains(GeoRect area) {
			// Checking both corners is enough because the rectangle is axis-aligned in latitude
			// and longitude.
			return this.Contains(area.MinCoordinate) && this.Contains(area.MaxCoordinate);
		}
		
		
		#region Operators
		
		
		public static bool operator !=(GeoRect rect1, GeoRect rect2) {
			return !(rect1 == rect2);
		}
		
		
		public static bool operator ==(GeoRect rect1, GeoRect rect2) {
			return rect1.MinCoordinate == rect2.MinCoordinate && rect1.MaxCoordinate == rect2.MaxCoordinate;
		}
		
		
		public override int GetHashCode() {
			return this.MinCoordinate.GetHashCode() ^ this.MaxCoordinate.GetHashCode();
		}
		
		
		public override bool Equals(object obj) {
			if (obj is GeoRect) {
				GeoRect geoRect = (GeoRect)obj;
				return this == geoRect;
			} else {
				return false;
			}
		}
		
		
		#endregion
	}
	
}
