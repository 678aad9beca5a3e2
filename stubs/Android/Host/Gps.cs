// Part of the Android host stand-in (namespace AndroidHost): the tablet's own GPS receiver. A device
// started with one (Present, set by the host before the start) has a "gps" location provider; once
// it has a fix (Fix, given by the host), it hands that fix to every listener that asked the
// LocationManager for updates, once a second on the main thread, as Android's GPS provider does.
using Android.Locations;

namespace AndroidHost
{
	public static class Gps
	{
		/// <summary>The device has a GPS receiver (its location provider is "gps").</summary>
		public static bool Present;

		static readonly List<ILocationListener> s_listeners = new List<ILocationListener>();
		static Location s_fix;
		static Timer s_timer;

		/// <summary>The receiver's fix from now on: degrees, feet above sea level, true track, knots.</summary>
		public static void Fix(double latitude, double longitude, double altitudeFeet, double track, double knots)
		{
			lock (s_listeners)
			{
				s_fix = new Location(LocationManager.GpsProvider)
				{
					Latitude = latitude, Longitude = longitude, Altitude = altitudeFeet * 0.3048, HasAltitude = true,
					Speed = (float)(knots / 1.9438445), HasSpeed = true, Bearing = (float)track, HasBearing = true,
					Accuracy = 5f, HasAccuracy = true,
				};
				if (s_timer == null)
					s_timer = new Timer(_ => _Deliver(), null, 0, 1000);
			}
		}

		internal static void Add(ILocationListener listener)
		{
			lock (s_listeners)
				if (!s_listeners.Contains(listener))
					s_listeners.Add(listener);
		}

		internal static void Remove(ILocationListener listener)
		{
			lock (s_listeners)
				s_listeners.Remove(listener);
		}

		static void _Deliver()
		{
			Location fix;
			ILocationListener[] listeners;
			lock (s_listeners)
			{
				if (s_fix == null)
					return;
				fix = new Location(s_fix.Provider)
				{
					Latitude = s_fix.Latitude, Longitude = s_fix.Longitude, Altitude = s_fix.Altitude, HasAltitude = true,
					Speed = s_fix.Speed, HasSpeed = true, Bearing = s_fix.Bearing, HasBearing = true,
					Accuracy = s_fix.Accuracy, HasAccuracy = true, Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
				};
				listeners = s_listeners.ToArray();
			}
			foreach (var listener in listeners)
				UiLooper.Post(() => listener.OnLocationChanged(fix));
		}
	}
}
