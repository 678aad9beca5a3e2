using System;
using System.Collections.Generic;

namespace lorriRo
{
	public partial class GPS
	{
		/// <summary>
		/// Replays a list of track points (a past flight trail, or the points of the flight plan
		/// for the simulator) through GPS.RegisterUpdate. DemoController's loop calls Update on
		/// every pass; SpeedScalar is the replay rate (1 is real time, 0 pauses, negative runs
		/// backwards).
		/// </summary>
		public class PlaybackManager
		{
			private readonly GPS _gps;
			private List<TrackPoint> _points;
			private bool _interpolate;

			/// <summary>
			/// Position of the replay, in milliseconds of track time.
			/// </summary>
			private double _playbackMsec;
			private int _lastTickCount;
			private double _lastShownScalar = double.NaN;

			public IntegerFloats.Scalar4 SpeedScalar = new IntegerFloats.Scalar4 { Value = 1 };

			/// <summary>
			/// Shows the replay rate, e.g. "2x", on the simulation controls.
			/// </summary>
			public Action<string> TextSetter { get; set; }

			public bool IsActive { get; private set; }

			public PlaybackManager(GPS gps)
			{
				_gps = gps;
			}

			/// <summary>
			/// Starts at the first point. With interpolate (sparse plan points) positions are
			/// blended between points; without (a recorded trail) each point is taken as reached.
			/// </summary>
			public void Start(List<TrackPoint> points, bool interpolate)
			{
				if (points == null || points.Count == 0)
					return;

				_points = new List<TrackPoint>(points);
				_interpolate = interpolate;
				_playbackMsec = _points[0].MsecOffset;
				_lastTickCount = Environment.TickCount;
				_lastShownScalar = double.NaN;
				IsActive = true;

				Log.Info("GPS.Playback.Start() - {0} points, {1} s", _points.Count, (_points[_points.Count - 1].MsecOffset - _points[0].MsecOffset) / 1000);
			}

			public void Stop()
			{
				if (IsActive)
					Log.Info("GPS.Playback.Stop() - at {0} s", (int)(_playbackMsec / 1000));

				IsActive = false;
				_points = null;
			}

			/// <summary>
			/// Moves the replay on by the real time since the last call times SpeedScalar and
			/// reports the position there. Past either end of the track the replay stops.
			/// </summary>
			public void Update()
			{
				var points = _points;
				if (!IsActive || points == null)
					return;

				int tickCount = Environment.TickCount;
				int elapsed = tickCount - _lastTickCount;
				_lastTickCount = tickCount;

				double scalar = SpeedScalar.Value;
				if (scalar != _lastShownScalar)
				{
					_lastShownScalar = scalar;
					TextSetter?.Invoke(scalar == 0 ? "Paused" : scalar.ToString("0.##") + "x");
				}

				_playbackMsec += elapsed * scalar;

				int last = points.Count - 1;
				if (_playbackMsec > points[last].MsecOffset || _playbackMsec < points[0].MsecOffset)
				{
					var end = _playbackMsec < points[0].MsecOffset ? points[0] : points[last];
					_gps.RegisterUpdate(end.Location, end.Altitude, end.Speed, end.Course.IsValid ? end.Course : (Angle?)null, false, "Playback");
					Stop();
					return;
				}

				// The point reached last, and the next one.
				int index = 0;
				while (index < last && points[index + 1].MsecOffset <= _playbackMsec)
					index++;

				var from = points[index];
				var to = points[Math.Min(index + 1, last)];

				var location = from.Location;
				var altitude = from.Altitude;
				var course = from.Course;

				if (_interpolate && to != from && to.MsecOffset > from.MsecOffset)
				{
					double amount = (_playbackMsec - from.MsecOffset) / (to.MsecOffset - from.MsecOffset);
					location = Coordinate.Lerp(from.Location, to.Location, amount);

					if (from.Altitude.IsValid && to.Altitude.IsValid)
						altitude = lorriRo.Altitude.FromFeet(from.Altitude.Feet + (int)Math.Round((to.Altitude.Feet - from.Altitude.Feet) * amount));

					if (!course.IsValid)
						course = Utilities.Geo.FindCourse(from.Location, to.Location);
				}

				_gps.RegisterUpdate(location, altitude, from.Speed, course.IsValid ? course : (Angle?)null, false, "Playback");
			}
		}
	}
}
