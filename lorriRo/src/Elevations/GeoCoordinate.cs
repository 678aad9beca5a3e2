/*
 * Holds a point on the Earth as latitude and longitude in radians, with degree views and
 * constructors that convert on the way in and out. ToString splits each angle into degrees,
 * minutes and seconds and also prints the decimal degrees. Equality, hashing, addition and
 * subtraction all work component by component on the raw radian values. GetArcDistanceTo builds on
 * subtraction and addition to turn the angular difference between two points into metres.
 */
using System;

namespace lorriRo.Elevations {
	/// <summary>
	/// Geographical coordinate. Stored internally in radians.
	/// </summary>
	[Serializable]
	public struct GeoCoordinate {
		/// <summary>
		/// Multiply to convert an arc measure in degrees to
		/// the same measure in radians.
		/// This constant is 2 * PI / 360.
		/// </summary>
		public static readonly double RadiansPerDegree = Math.PI / 180.0;
		/// <summary>
		/// Multiply to convert an arc measure in radians to
		/// the same measure in degrees.
		/// This constant is 360 / (2 * PI).
		/// </summary>
		public static readonly double DegreesPerRadian = 180.0 / Math.PI;

		/// <summary>
		/// Mean radius in metres that GetArcDistanceTo multiplies radian differences by to get arc
		/// lengths.
		/// </summary>
		public static readonly double RadiusOfEarthInMeters = 6378100;
		/// <summary>
		/// The same radius in feet, found by multiplying metres by the feet-per-metre factor.
		/// </summary>
		public static readonly double RadiusOfEarthInFeet = RadiusOfEarthInMeters * 3.2808399;


		public double Latitude;		// in radians
		public double Longitude;	// in radians


		public Coordinate ToCoord() {
			return Coordinate.FromRadians(this.Latitude, this.Longitude);
		}


		public double LatitudeDegrees {
			get {
				return this.Latitude * GeoCoordinate.DegreesPerRadian;
			}
			set {
				this.Latitude = value * GeoCoordinate.RadiansPerDegree;
			}
		}


		public double LongitudeDegrees {
			get {
				return this.Longitude * GeoCoordinate.DegreesPerRadian;
			}
			set {
				this.Longitude = value * GeoCoordinate.RadiansPerDegree;
			}
		}


		/// <summary>
		/// Initializes a new instance of GeoCoordinate using values in radians.
		/// </summary>
		public GeoCoordinate(double latitude, double longitude) {
			this.Latitude = latitude;
			this.Longitude = longitude;
		}

		/// <summary>
		/// Creates geo coordinate: latitudeDeg, longitudeDeg are in Degrees.
		/// </summary>
		public static GeoCoordinate FromDegrees(double latitudeDeg, double longitudeDeg) {
			return new GeoCoordinate(latitudeDeg * GeoCoordinate.RadiansPerDegree, longitudeDeg * GeoCoordinate.RadiansPerDegree);
		}

		/// <summary>
		/// Each part is added to the degrees, so 10°30'36" becomes 10 + 30/60 + 36/3600 = 10.51
		/// degrees before conversion to radians.
		/// </summary>
		public static GeoCoordinate FromDegrees(int latitudeDeg, int ltMinutes, double ltSeconds, int longitudeDeg, int lgMinutes, double lgSeconds) {
			double lt = (double)latitudeDeg + (double)ltMinutes / 60.0 + ltSeconds / 3600.0;
			double lg = (double)longitudeDeg + (double)lgMinutes / 60.0 + lgSeconds / 3600.0;

			return new GeoCoordinate(lt * GeoCoordinate.RadiansPerDegree, lg * GeoCoordinate.RadiansPerDegree);
		}

		/// <summary>
		/// Returns degrees,minutes,seconds AND latitude and longitude in decimal format.
		/// </summary>
		public override string ToString() {
			try {
				double dLatDeg = this.LatitudeDegrees;
				double dLonDeg = this.LongitudeDegrees;
				// The sign is kept apart because the integer degree part can be zero, as for -0.5
				// degrees, and zero carries no sign.
				string latSign = Math.Sign(dLatDeg) < 0 ? "-" : "";
				string lonSign = Math.Sign(dLonDeg) < 0 ? "-" : "";
				// The cast cuts toward zero, so -12.5 gives -12, and the absolute remainder of 0.5
				// becomes 30 minutes.
				int latDeg = (int)dLatDeg;
				int lonDeg = (int)dLonDeg;
				double dLatMin = 60.0 * Math.Abs(dLatDeg - latDeg);	// total minutes
				double dLonMin = 60.0 * Math.Abs(dLonDeg - lonDeg);	// total minutes
				int latMin = (int)dLatMin;
				int lonMin = (int)dLonMin;
				double dLatSec = Math.Round(60.0 * (dLatMin - latMin), 2);	// total seconds
				double dLonSec = Math.Round(60.0 * (dLonMin - lonMin), 2);	// total seconds

				// Rounding seconds to two decimals can produce 60, as when 59.996 rounds up, so
				// the overflow is carried into minutes and then into degrees.
				if (dLatSec >= 60.0) {
					dLatSec -= 60.0;
					++latMin;
					if (latMin >= 60) {
						latMin -= 60;
						++latDeg;
					}
				}
				if (dLonSec >= 60.0) {
					dLonSec -= 60.0;
					++lonMin;
					if (lonMin >= 60) {
						lonMin -= 60;
						++lonDeg;
					}
				}

				return "Coord[" + latSign + Math.Abs(latDeg) + "°" + latMin + "'" + dLatSec + "\", " + lonSign + Math.Abs(lonDeg) + "°" + lonMin + "'" + dLonSec + "\" => " +
					Math.Round(this.LatitudeDegrees, 7) + ", " + Math.Round(this.LongitudeDegrees, 7) + "]";

			} catch (Exception ex) {
				Log.Error("GeoCoordinate.ToString() - failed: {0}, {1}, {2}", this.Latitude, this.Longitude, ex);
				return "Coord[<ERROR>: " + this.Latitude + ", " + this.Longitude + "]";
			}
		}


		#region Operators


		public static bool operator !=(GeoCoordinate coord1, GeoCoordinate coord2) {
			return !(coord1 == coord2);
		}


		/// <summary>
		/// Compares the stored doubles exactly, with no tolerance, so two values reached by
		/// different arithmetic can compare unequal.
		/// </summary>
		public static bool operator ==(GeoCoordinate coord1, GeoCoordinate coord2) {
			return (coord1.Latitude == coord2.Latitude) && (coord1.Longitude == coord2.Longitude);
		}


		public override int GetHashCode() {
			return this.Latitude.GetHashCode() ^ this.Longitude.GetHashCode();
		}


		public override bool Equals(Object obj) {
			if (obj is GeoCoordinate) {
				GeoCoordinate geoCoord = (GeoCoordinate) obj;
				return this == geoCoord;
			} else {
				return false;
			}
		}


		/// <summary>
		/// Adds the components separately and does not wrap the result into any range, which lets
		/// GeoRect.Create add a size to a corner.
		/// </summary>
		public static GeoCoordinate operator +(GeoCoordinate left, GeoCoordinate right) {
			var latitude = left.Latitude + right.Latitude;
			var longitude = left.Longitude + right.Longitude;
			return new GeoCoordinate(latitude, longitude);
		}


		public static GeoCoordinate operator -(GeoCoordinate left, GeoCoordinate right) {
			var latitude = left.Latitude - right.Latitude;
			var longitude = left.Longitude - right.Longitude;
			return new GeoCoordinate(latitude, longitude);
		}
		
		
		/// <summary>
		/// Both outputs are signed, measured from coord1 toward coord2. Longitude is scaled by the
		/// cosine of the midpoint latitude: from 0° to 60° the midpoint is 30°, so each radian of
		/// longitude counts 0.866 of the radius.
		/// </summary>
		public static void GetArcDistanceTo(GeoCoordinate coord1, GeoCoordinate coord2, out double latitudeDistance, out double longitudeDistance) {
			GeoCoordinate diff = coord2 - coord1;
			latitudeDistance = diff.Latitude * GeoCoordinate.RadiusOfEarthInMeters;
			GeoCoordinate halfDiff = new GeoCoordinate(0.5 * diff.Latitude, 0.5 * diff.Longitude);
			double cos = Math.Cos((coord1 + halfDiff).Latitude);
			longitudeDistance = diff.Longitude * GeoCoordinate.RadiusOfEarthInMeters * cos;
		}
		
		
		#endregion
	}
}
