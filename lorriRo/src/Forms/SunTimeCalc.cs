using System;

namespace lorriRo.Forms
{
	/// <summary>
	/// Sunrise and sunset for a place and day, by the usual solar position equations (mean
	/// anomaly, equation of center, declination, hour angle of the sun 0.833 degrees below the
	/// horizon, lowered further by the dip of the horizon seen from the elevation).
	/// </summary>
	public static class SunTimeCalc
	{
		private const double JulianDay2000 = 2451545.0;
		private static readonly DateTime s_J2000Utc = new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// Returns the sunrise and sunset of the day of <paramref name="date"/> at <paramref name="location"/>,
		/// in the kind of time <paramref name="date"/> is in (local unless it is UTC). Where the sun
		/// does not rise or set that day, both are noon (sun always up) or midnight (always down).
		/// </summary>
		/// <param name="location">The place.</param>
		/// <param name="elevationFeet">Elevation of the place above sea level, in feet.</param>
		/// <param name="date">Any time of the wanted day.</param>
		public static (DateTime sunrise, DateTime sunset) CalculateSunriseSunset(Coordinate location, int elevationFeet, DateTime date)
		{
			bool isUtc = date.Kind == DateTimeKind.Utc;
			double latitude = location.Latitude.Degrees;
			double longitudeWest = -location.Longitude.Degrees;

			// Days since J2000 of the local noon of the wanted day.
			DateTime dayUtc = new DateTime(date.Year, date.Month, date.Day, 12, 0, 0, DateTimeKind.Utc);
			double n = Math.Round((dayUtc - s_J2000Utc).TotalDays);
			double meanSolarNoon = n + longitudeWest / 360.0;
			double meanAnomaly = Normalize360(357.5291 + 0.98560028 * meanSolarNoon);
			double mRad = meanAnomaly * MathUtil.RadiansPerDegree;
			double center = 1.9148 * Math.Sin(mRad) + 0.0200 * Math.Sin(2 * mRad) + 0.0003 * Math.Sin(3 * mRad);
			double eclipticLongitude = Normalize360(meanAnomaly + center + 180 + 102.9372);
			double lambdaRad = eclipticLongitude * MathUtil.RadiansPerDegree;
			double transit = JulianDay2000 + meanSolarNoon + 0.0053 * Math.Sin(mRad) - 0.0069 * Math.Sin(2 * lambdaRad);
			double sinDeclination = Math.Sin(lambdaRad) * Math.Sin(23.4397 * MathUtil.RadiansPerDegree);
			double cosDeclination = Math.Cos(Math.Asin(sinDeclination));

			double elevationMeters = Math.Max(0, elevationFeet) * Distance.MetersPerFoot;
			double altitudeOfSun = -0.833 - 2.076 * Math.Sqrt(elevationMeters) / 60.0;
			double latRad = latitude * MathUtil.RadiansPerDegree;
			double cosHourAngle = (Math.Sin(altitudeOfSun * MathUtil.RadiansPerDegree) - Math.Sin(latRad) * sinDeclination)
				/ (Math.Cos(latRad) * cosDeclination);

			DateTime transitUtc = _FromJulian(transit);
			DateTime sunrise, sunset;
			if (cosHourAngle < -1)
			{
				sunrise = sunset = transitUtc; // sun stays up
			}
			else if (cosHourAngle > 1)
			{
				sunrise = sunset = transitUtc.AddHours(12); // sun stays down
			}
			else
			{
				double hourAngleDays = Math.Acos(cosHourAngle) * MathUtil.DegreesPerRadian / 360.0;
				sunrise = _FromJulian(transit - hourAngleDays);
				sunset = _FromJulian(transit + hourAngleDays);
			}

			if (!isUtc)
			{
				sunrise = sunrise.ToLocalTime();
				sunset = sunset.ToLocalTime();
			}
			return (sunrise, sunset);
		}

		private static double Normalize360(double degrees)
		{
			degrees %= 360.0;
			return degrees < 0 ? degrees + 360.0 : degrees;
		}

		private static DateTime _FromJulian(double julianDay)
		{
			return s_J2000Utc.AddDays(julianDay - JulianDay2000);
		}
	}
}
