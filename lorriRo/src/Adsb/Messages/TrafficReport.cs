using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using lorriRo.Alerting;
using lorriRo.Application;
using SkiaSharp;

namespace lorriRo.Adsb.Messages
{
	/// <summary>
	/// One other aircraft (or vehicle) a receiver reports. Reports are kept in ExistingReports by
	/// participant address: a new message about the same address updates the same object, so the
	/// map, radar and alerts keep their state (tracking, selection, ghost counts) across updates.
	/// ReportedLocation/ReportedAltitude are what was last received; Location/Altitude are what
	/// the map dead-reckons from them between reports.
	/// GDL 90 traffic report layout (28 bytes with the ID): 1 alert status (high nibble) and
	/// address type; 2-4 address; 5-7 latitude and 8-10 longitude (24-bit signed, 180/2^23 degree
	/// steps); 11-12 pressure altitude (12 bits, 25 ft steps from -1000 ft, 0xFFF = invalid) and
	/// misc (bit 3 airborne, bits 0-1 track type); 13 NIC/NACp; 14-16 horizontal velocity (12 bits,
	/// knots, 0xFFF = unavailable) and vertical velocity (12-bit signed, 64 fpm steps, 0x800 =
	/// unavailable); 17 track in 360/256 degree steps; 18 emitter category; 19-26 call sign;
	/// 27 emergency/priority code (high nibble).
	/// </summary>
	public class TrafficReport : IMessage
	{
		public enum AlertStateEnum
		{
			NoFactor,
			Near,
			Danger,
		}

		/// <summary>The severities the traffic instruments test a report against.</summary>
		public static class AlertSeverities
		{
			/// <summary>Close enough to show, not enough to alert.</summary>
			public static readonly AlertSeverity Proximate = AlertSeverity.Inform;
			/// <summary>A possible conflict: the alert is real from here up.</summary>
			public static readonly AlertSeverity PossPhase2 = AlertSeverity.Warning;
		}

		private const int MessageLength = 28;

		#region Static state

		/// <summary>Every report heard, by participant address. Lock it while changing it.</summary>
		public static Dictionary<uint, TrafficReport> ExistingReports { get; } = new Dictionary<uint, TrafficReport>();

		/// <summary>Reports whose position jumped too far between two messages (for the log).</summary>
		public static List<string> Hiccups { get; } = new List<string>();
		/// <summary>Traffic heard for the first time since the last log pass.</summary>
		public static List<string> NewTraffic { get; } = new List<string>();

		/// <summary>The report the context options show.</summary>
		public static TrafficReport SelectedReport { get; set; }
		/// <summary>The report last picked on the map, radar or alert list.</summary>
		public static TrafficReport LastSelectedReport { get; set; }
		public static bool IsSelectedReportOnScreen { get; set; }
		/// <summary>The outline where the selected report was last drawn (at least 5 points).</summary>
		public static SKPoint[] SelectedReportOutline { get; } = new SKPoint[5];
		public static Coordinate LastRenderedMapCoordinate { get; set; }
		public static int LastRenderedMapScale { get; set; }

		/// <summary>
		/// Vertical clearance of each VisibilityRange: traffic farther above or below than this is
		/// outside that range. Unlimited has none.
		/// </summary>
		public static Dictionary<VisibilityRange, Altitude> AltRanges { get; } = new Dictionary<VisibilityRange, Altitude>
		{
			{ VisibilityRange.Nearest, Altitude.FromFeet(1000) },
			{ VisibilityRange.Near, Altitude.FromFeet(2000) },
			{ VisibilityRange.Moderate, Altitude.FromFeet(3500) },
			{ VisibilityRange.Far, Altitude.FromFeet(6000) },
			{ VisibilityRange.Unlimited, Altitude.FromFeet(100000) },
		};
		/// <summary>Horizontal distance of each VisibilityRange, in nautical miles.</summary>
		private static readonly Dictionary<VisibilityRange, int> s_DistRangesNM = new Dictionary<VisibilityRange, int>
		{
			{ VisibilityRange.Nearest, 2 },
			{ VisibilityRange.Near, 5 },
			{ VisibilityRange.Moderate, 10 },
			{ VisibilityRange.Far, 20 },
		};

		/// <summary>Text of each range's vertical clearance, indexed by (int)VisibilityRange.</summary>
		public static string[] AltRangesDisplay { get; } = _MakeDisplay(r => r == VisibilityRange.Unlimited ? "" : "±" + AltRanges[r].Feet + " ft");
		/// <summary>Text of each range's distance, indexed by (int)VisibilityRange.</summary>
		public static string[] DistRangesDisplay { get; } = _MakeDisplay(r => s_DistRangesNM.TryGetValue(r, out int nm) ? nm + " nm" : "");

		private static string[] _MakeDisplay(Func<VisibilityRange, string> text)
		{
			var values = (VisibilityRange[])Enum.GetValues(typeof(VisibilityRange));
			int max = 0;
			foreach (var v in values) max = Math.Max(max, (int)v);
			var result = new string[max + 1];
			foreach (var v in values) result[(int)v] = text(v);
			return result;
		}

		#endregion

		#region Reported values

		public MessageType MessageType => MessageType.TrafficReport;

		public TrafficReportIdentifier ID { get; set; }
		public int ReportID => (int)ID.Address;
		/// <summary>Alerts match reports by this, so a replaced report object keeps its alert.</summary>
		public uint AlertKey => ID._RawValue;

		public string CallSign { get; set; } = "";
		public EmitterCategory EmitterCategory { get; set; }
		public EmergencyPriorityCode EmergencyPriorityCode { get; set; }

		public bool IsAirborne { get; private set; } = true;
		public bool IsOnGround => !IsAirborne;

		public Coordinate ReportedLocation { get; set; }
		/// <summary>Where the map draws the traffic: ReportedLocation moved along by dead reckoning.</summary>
		public Coordinate Location { get; set; }

		private Altitude _reportedAltitude = Altitude.Null;
		private Altitude _projectedChange = Altitude.Null;
		/// <summary>The altitude received (after the ownship pressure-altitude offset).</summary>
		public Altitude ReportedAltitude
		{
			get { return _reportedAltitude; }
			set { _reportedAltitude = value; _projectedChange = Altitude.Null; }
		}
		public bool IsAltitudeValid { get; set; }
		/// <summary>ReportedAltitude plus the change projected since it was received.</summary>
		public Altitude Altitude
		{
			get
			{
				if (!IsAltitudeValid || _reportedAltitude.IsNull)
					return Altitude.Null;
				if (_projectedChange.IsNull)
					return _reportedAltitude;
				return Altitude.FromFeet(_reportedAltitude.Feet + _projectedChange.Feet);
			}
		}

		public Angle Heading { get; set; }
		public ushort HorizontalVelocityKnots { get; set; }
		public bool IsHorizontalVelocityAvailable { get; set; }
		public VerticalSpeed VerticalVelocityFeetPerMinute { get; set; }
		public bool IsVerticalVelocityAvailable { get; set; }

		/// <summary>Not moving: too slow to have a direction worth drawing.</summary>
		public bool IsStationary => IsHorizontalVelocityAvailable ? HorizontalVelocityKnots <= 2 : IsOnGround;

		public Time DecodedTime { get; private set; } = Time.Null;
		/// <summary>How many messages have been decoded for this traffic.</summary>
		public int UpdateCounter { get; set; }

		#endregion

		#region Derived and display state

		/// <summary>Distance from the own ship, at the last decode or alert update.</summary>
		public Distance Distance { get; set; }
		/// <summary>Bearing to the traffic relative to the own course (0 = straight ahead).</summary>
		public Angle RelativeCourse { get; private set; }

		public AlertStateEnum AlertState { get; set; }
		public AlertSeverity AlertSeverity { get; private set; } = AlertSeverity.Ignore;

		/// <summary>The closest band of each kind the traffic falls in (Unlimited when it is in none).</summary>
		public VisibilityRange RangeAltitude { get; private set; } = VisibilityRange.Unlimited;
		public VisibilityRange RangeDistance { get; private set; } = VisibilityRange.Unlimited;

		/// <summary>
		/// Greater than 0 while this looks like our own ADS-B Out heard back: at the own position
		/// and altitude, moving the same way.
		/// </summary>
		public int GhostDetectCounter { get; private set; }

		public bool IsBeingTracked { get; set; }
		public bool IsStale { get; set; }
		public bool IsAltitudeOutOfRange { get; set; }
		public bool IsFlashOn { get; set; }

		public int PixelsFromClickPoint { get; set; }
		public Point LastRenderedScreenPosition { get; set; } = new Point(-999, -999);
		public Point RadarPosition { get; set; }
		public Pen LastRenderedPen { get; set; }

		#endregion

		#region Decoding

		/// <summary>
		/// Decodes a traffic report message and merges it into ExistingReports. Returns the report,
		/// or null when the message is too short or has no valid position.
		/// </summary>
		public static TrafficReport Deserialize(byte[] msg)
		{
			if (msg == null || msg.Length < MessageLength)
			{
				Log.WarnLimited("TrafficReport.Deserialize() - short message: {0}", msg?.Length ?? 0);
				return null;
			}

			var id = new TrafficReportIdentifier((uint)((msg[2] << 16) | (msg[3] << 8) | msg[4]), (AddressType)(msg[1] & 0x0F));

			int lat24 = _SignExtend24((msg[5] << 16) | (msg[6] << 8) | msg[7]);
			int lon24 = _SignExtend24((msg[8] << 16) | (msg[9] << 8) | msg[10]);
			double latDeg = lat24 * 180.0 / 8388608.0;
			double lonDeg = lon24 * 180.0 / 8388608.0;
			// A report with no position fix sends all zeros.
			if (lat24 == 0 && lon24 == 0)
				return null;

			TrafficReport report = _GetOrCreate(id);
			lock (report)
			{
				var location = Coordinate.FromDegrees(latDeg, lonDeg);
				report._CheckForHiccup(location);
				report.ReportedLocation = location;
				report.Location = location;

				int altCode = (msg[11] << 4) | (msg[12] >> 4);
				byte misc = (byte)(msg[12] & 0x0F);
				report.IsAirborne = (misc & 0x08) != 0;
				if (altCode == 0xFFF)
				{
					report.IsAltitudeValid = false;
					report.ReportedAltitude = Altitude.Null;
				}
				else
				{
					int feet = altCode * 25 - 1000;
					// Pressure altitude is shown on the own ship's scale (geometric or indicated).
					var offset = OwnshipReport.Current.TrafficPAOffset;
					if (offset.IsValid)
						feet += offset.Feet;
					report.ReportedAltitude = Altitude.FromFeet(feet);
					report.IsAltitudeValid = true;
				}

				int hVel = (msg[14] << 4) | (msg[15] >> 4);
				report.IsHorizontalVelocityAvailable = hVel != 0xFFF;
				report.HorizontalVelocityKnots = (ushort)(report.IsHorizontalVelocityAvailable ? hVel : 0);

				int vVel = ((msg[15] & 0x0F) << 8) | msg[16];
				report.IsVerticalVelocityAvailable = vVel != 0x800;
				if (report.IsVerticalVelocityAvailable)
				{
					if ((vVel & 0x800) != 0)
						vVel -= 0x1000;
					report.VerticalVelocityFeetPerMinute = VerticalSpeed.FromFPM(vVel * 64);
				}
				else
				{
					report.VerticalVelocityFeetPerMinute = VerticalSpeed.Null;
				}

				// Track type 0 means the track byte is not valid; the last heading is kept then.
				if ((misc & 0x03) != 0)
					report.Heading = Angle.FromDegrees(msg[17] * 1.40625);

				report.EmitterCategory = (EmitterCategory)msg[18];
				report.CallSign = Encoding.ASCII.GetString(msg, 19, 8).Trim(' ', '\0');
				report.EmergencyPriorityCode = (EmergencyPriorityCode)(msg[27] >> 4);

				report.OnDecoded(true);
				report.UpdateCounter++;
			}
			return report;
		}

		/// <summary>
		/// Decodes a raw 1090 MHz extended squitter (the message ID, then the squitter bytes) with
		/// the squitter processor, which pairs the even and odd position messages; once it has a
		/// position the traffic is merged into ExistingReports.
		/// </summary>
		public static void DeserializeRawSquitter(byte[] msg)
		{
			var info = SquitterProcessor.Instance.ProcessTrafficMessage(msg);
			if (info == null || !info.IsValid || (info.Latitude == 0 && info.Longitude == 0))
				return;

			var id = new TrafficReportIdentifier((uint)info.ID & 0x00FFFFFF, AddressType.ExtendedSquitterMessage);
			TrafficReport report = _GetOrCreate(id);
			lock (report)
			{
				var location = Coordinate.FromDegrees(info.Latitude, info.Longitude);
				report._CheckForHiccup(location);
				report.ReportedLocation = location;
				report.Location = location;
				report.IsAirborne = true;
				if (info.Altitude.HasValue)
				{
					report.ReportedAltitude = Altitude.FromFeet(info.Altitude.Value);
					report.IsAltitudeValid = true;
				}
				if (!info.LastVelocityUpdateTime.IsNull)
				{
					report.HorizontalVelocityKnots = (ushort)Math.Max(0, info.Airspeed);
					report.IsHorizontalVelocityAvailable = true;
					report.Heading = Angle.FromDegrees(info.Heading);
					report.VerticalVelocityFeetPerMinute = VerticalSpeed.FromFPM(info.VerticalSpeed);
					report.IsVerticalVelocityAvailable = true;
				}
				report.OnDecoded(true);
				report.UpdateCounter++;
			}
		}

		private static int _SignExtend24(int value)
		{
			return (value & 0x800000) != 0 ? value - 0x1000000 : value;
		}

		private static TrafficReport _GetOrCreate(TrafficReportIdentifier id)
		{
			lock (ExistingReports)
			{
				if (ExistingReports.TryGetValue(id.Address, out var existing))
				{
					existing.ID = id;
					return existing;
				}
				var report = new TrafficReport { ID = id };
				ExistingReports[id.Address] = report;
				lock (NewTraffic)
					NewTraffic.Add(id.ToString());
				return report;
			}
		}

		/// <summary>
		/// Logs a report that moved farther since its last message than 600 knots allow (plus a
		/// mile), which is a receiver mixing up two targets.
		/// </summary>
		private void _CheckForHiccup(Coordinate newLocation)
		{
			if (DecodedTime.IsNull || ReportedLocation.IsNull)
				return;
			double hours = Math.Max((Time.ApplicationTime - DecodedTime).Milliseconds, 1000) / 3600000.0;
			var moved = Utilities.Geo.FindDistance(ReportedLocation, newLocation, false);
			if (moved.Feet > Distance.FromNauticalMiles(600 * hours + 1).Feet)
			{
				lock (Hiccups)
					Hiccups.Add(ID + ":" + CallSign + " " + moved.ToStringNM(1, false));
			}
		}

		/// <summary>
		/// Called once a report's values are set: stamps it, works out where it is from the own
		/// ship, counts it toward ghost detection and, with updateAlert, its alert state.
		/// </summary>
		public void OnDecoded(bool updateAlert)
		{
			DecodedTime = Time.ApplicationTime;
			_UpdateRelativePosition();
			// Traffic can arrive before the settings are loaded; it is then only stored.
			if (CurrentState.Settings == null)
				return;
			_UpdateGhostDetection();
			if (updateAlert)
				UpdateAlertStatus(false);
		}

		private void _UpdateRelativePosition()
		{
			if (CurrentState.PersistentState == null)
				return;
			Coordinate myLocation = CurrentState.PersistentState.CurrentLocation;
			if (myLocation.IsNull || Location.IsNull)
				return;
			Distance distance;
			Angle course;
			Utilities.Geo.FindDistanceCourse(myLocation, Location, out distance, out course);
			Distance = distance;
			RelativeCourse = course - CurrentState.PersistentState.CurrentCourse;
		}

		/// <summary>
		/// Our own transmissions, relayed back, show up as traffic within a few hundred feet of us
		/// flying our course. Each such report counts up (to 10), each other one counts down.
		/// </summary>
		private void _UpdateGhostDetection()
		{
			if (!CurrentState.Settings.DetectGhostTraffic)
			{
				GhostDetectCounter = 0;
				return;
			}
			var own = CurrentState.Aircraft;
			bool isGhost = Distance.Feet < 1500
				&& own.Altitude.IsValid && Altitude.IsValid && Math.Abs(own.Altitude.Feet - Altitude.Feet) < 400;
			// A moving ghost also flies our course.
			if (isGhost && IsHorizontalVelocityAvailable && HorizontalVelocityKnots > 30)
				isGhost = Angle.AbsDifference(Heading, own.Course).Degrees < 20;
			if (isGhost)
				GhostDetectCounter = Math.Min(GhostDetectCounter + 1, 10);
			else if (GhostDetectCounter > 0)
				GhostDetectCounter--;
		}

		#endregion

		#region Display and alerting

		/// <summary>Moves Altitude by the change expected since the report arrived.</summary>
		public void SetProjectedAltitude(Altitude change)
		{
			_projectedChange = change;
		}

		/// <summary>
		/// Sorts the traffic into the closest distance and altitude bands it falls in, against the
		/// own position and altitude.
		/// </summary>
		public void ClassifyRange()
		{
			_UpdateRelativePosition();
			RangeDistance = VisibilityRange.Unlimited;
			foreach (var kvp in s_DistRangesNM)
			{
				if (Distance.Feet <= Distance.FromNauticalMiles(kvp.Value).Feet && (int)kvp.Key > (int)RangeDistance)
					RangeDistance = kvp.Key;
			}

			RangeAltitude = VisibilityRange.Unlimited;
			Altitude own = CurrentState.Aircraft.Altitude;
			if (!own.IsValid || !Altitude.IsValid)
				return;
			int separation = Math.Abs(own.Feet - Altitude.Feet);
			foreach (var kvp in AltRanges)
			{
				if (kvp.Key != VisibilityRange.Unlimited && separation <= kvp.Value.Feet && (int)kvp.Key > (int)RangeAltitude)
					RangeAltitude = kvp.Key;
			}
		}

		/// <summary>
		/// Works out the alert severity (and AlertState) the traffic alert rules give this report.
		/// A tracked report is never alerted on unless forced.
		/// </summary>
		public void UpdateAlertStatus(bool force)
		{
			_UpdateRelativePosition();
			if (IsBeingTracked && !force)
			{
				AlertSeverity = AlertSeverity.Ignore;
				AlertState = AlertStateEnum.NoFactor;
				return;
			}
			AlertSeverity = TrafficAlert.DetermineReportSeverity(this);
		}

		/// <summary>Makes report the selected traffic, whose information the map and radar show.</summary>
		public static void ShowTrafficInfo(TrafficReport report)
		{
			LastSelectedReport = report;
			if (SelectedReport != report)
			{
				SelectedReport = report;
				IsSelectedReportOnScreen = false;
			}
		}

		public override string ToString()
		{
			return "Traffic[" + ID + ", '" + CallSign + "', loc=" + ReportedLocation + ", alt=" + Altitude + "]";
		}

		#endregion
	}
}
