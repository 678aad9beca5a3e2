/*
 * Holds the data that places one instrument on screen (its type, position, size, color and a
 * free-form configuration string), plus named groups of such entries. Static defaults build fresh
 * layout lists for the panel, basic and extended views, picking coordinates by the landscape or
 * portrait flags in Constants. AllInstruments builds one entry per selectable type, sorted by
 * display name. Entries are XML-serialized with the type stored as its enum name. Groups are
 * copied with Clone and compared with IsEquivalentTo, which matches entries by type and compares
 * size, position and color.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

using static lorriRo.Utilities;

namespace lorriRo.MapControls
{
	/// <summary>
	/// A named set of instrument entries. Clone copies a null InstrumentInfos as null, while
	/// GetInstrument and IsEquivalentTo read the list directly and throw NullReferenceException on
	/// it.
	/// </summary>
	public class InstrumentGroup
	{
		public string Name { get; set; }

		private List<InstrumentInfo> _instrumentInfos;
		public List<InstrumentInfo> InstrumentInfos
		{

			get { return _instrumentInfos; }
			set { _instrumentInfos = value; }
		}

		public override string ToString()
		{
			// String conversion shows the group's name; a null Name gives null.
			return Name;
		}

		/// <summary>
		/// Linear search that returns the first entry of the given type, or null when none matches;
		/// when a type appears more than once, the later entries are never returned.
		/// </summary>
		public InstrumentInfo GetInstrument(InstrumentType type)
		{
			foreach (InstrumentInfo info in InstrumentInfos)
			{
				if (info.Type == type)
				{
					return info;
				}
			}

			return null;
		}

		/// <summary>
		/// Deep copy: the list is rebuilt in the same order with matching capacity and each entry
		/// is cloned, so editing the clone's list or entries leaves this group untouched.
		/// </summary>
		public InstrumentGroup Clone()
		{
			var clone = new InstrumentGroup();
			clone.Name = Name;

			if (InstrumentInfos != null)
			{
				clone.InstrumentInfos = new List<InstrumentInfo>(InstrumentInfos.Count);
				foreach (var info in InstrumentInfos)
				{
					var infoClone = info.Clone();
					clone.InstrumentInfos.Add(infoClone);
				}
			}
			return clone;
		}

		/// <summary>
		/// Groups count as equivalent when their counts are equal and every entry here finds an
		/// entry of the same type there with equal Size, X, Y and Color; Name and Configuration are
		/// not compared. The check runs one way and uses the first match, so duplicate types all
		/// compare against the same entry. For example, if this group holds Speed at (0,0) twice
		/// and the other holds Speed at (0,0) plus Course, the result is true.
		/// </summary>
		public bool IsEquivalentTo(InstrumentGroup group)
		{
			if (group.InstrumentInfos.Count != InstrumentInfos.Count)
			{
				return false;
			}

			foreach (var info in InstrumentInfos)
			{
				var groupInfo = group.GetInstrument(info.Type);
				if (groupInfo == null)
				{
					return false;
				}

				// Any one differing property makes the groups differ; all four must match for the
				// loop to go on.
				if (info.Size != groupInfo.Size || info.X != groupInfo.X || info.Y != groupInfo.Y || info.Color != groupInfo.Color)
				{
					return false;
				}
			}

			return true;
		}
	}

	public class InstrumentInfo
	{
		/// <summary>
		/// Builds the instrument panel layout: one gauge at Size 2 at a fixed offset, four more
		/// gauges at the left/right and top/bottom positions, five text instruments and a vertical
		/// profile, 11 entries in all. The flag picks the Size 2 gauge. With the flag,
		/// ArtificialHorizon takes that slot and HSI sits bottom-left at Size 1; without it, HSI
		/// takes that slot and TurnRateIndicator sits bottom-left. Example, landscape with the
		/// flag: ArtificialHorizon at (332,82) Size 2, Speedometer (139,82), Altimeter (581,82),
		/// HSI (139,216), VerticalSpeedometer (581,216).
		/// </summary>
		public static List<InstrumentInfo> GetPanelInstrumentsDefaults(bool withArtificalHorizon)
		{
			var list = new List<InstrumentInfo>();

			const int LAND_LEFT = 139, LAND_RIGHT = 581, LAND_TOP = 82, LAND_BOTTOM = 216;
			const int PORTRAIT_LEFT = 0, PORTRAIT_RIGHT = 260, PORTRAIT_TOP = 196, PORTRAIT_BOTTOM = 444;

			int left = LAND_LEFT;
			int right = LAND_RIGHT;
			int top = LAND_TOP;
			int bottom = LAND_BOTTOM;

			// Gauge positions switch on IsPortraitMode, while the text instruments and the profile
			// below switch on IsLandscapeMode.
			if (Constants.IsPortraitMode)
			{
				left = PORTRAIT_LEFT;
				right = PORTRAIT_RIGHT;
				top = PORTRAIT_TOP;
				bottom = PORTRAIT_BOTTOM;
			}

			const int LAND_DEFAULTS_OFFSET_X = 332, PORTRAIT_DEFAULTS_OFFSET_X = 100;
			const int LAND_DEFAULTS_OFFSET_Y = 82, PORTRAIT_DEFAULTS_OFFSET_Y = 196;
			int defaultsPosX = LAND_DEFAULTS_OFFSET_X;
			int defaultsPosY = LAND_DEFAULTS_OFFSET_Y;
			if (Constants.IsPortraitMode)
			{
				defaultsPosX = PORTRAIT_DEFAULTS_OFFSET_X;
				defaultsPosY = PORTRAIT_DEFAULTS_OFFSET_Y;
			}

			InstrumentInfo info = null;
			if (withArtificalHorizon)
				info = new InstrumentInfo(InstrumentType.ArtificialHorizon, defaultsPosX, defaultsPosY);
			else
				info = new InstrumentInfo(InstrumentType.HSI, defaultsPosX, defaultsPosY);
			// Size is set after construction because the constructor leaves it at 0 for every type
			// but TrafficInstrument.
			info.Size = 2;
			list.Add(info);

			// Speed and altimeter sit at the top row of the left and right columns; the bottom
			// gauges sit at the shared bottom row.
			list.Add(new InstrumentInfo(InstrumentType.Speedometer, left, top));
			list.Add(new InstrumentInfo(InstrumentType.Altimeter, right, top));
			// HSI appears exactly once: as the Size 2 gauge when the flag is false, or here at the
			// bottom-left when it is true.
			if (withArtificalHorizon)
				info = new InstrumentInfo(InstrumentType.HSI, left, bottom);
			else
				info = new InstrumentInfo(InstrumentType.TurnRateIndicator, left, bottom);
			info.Size = 1;
			list.Add(info);

			list.Add(new InstrumentInfo(InstrumentType.VerticalSpeedometer, right, bottom));

			const int LAND_PROFILE_X = 344, PORTRAIT_PROFILE_X = 78;
			const int LAND_PROFILE_Y = 422, PORTRAIT_PROFILE_Y = 672;
			// Built with the landscape values, patched in the portrait branch to (78,672) at Size
			// 2, and added last in both layouts.
			var profileInfo = new InstrumentInfo(InstrumentType.VerticalProfile, LAND_PROFILE_X, LAND_PROFILE_Y);
			profileInfo.Size = 3;

			if (Constants.IsLandscapeMode)
			{
				// Landscape places the text instruments near the origin and at x 392 and 472;
				// portrait stacks them in one column at x 400, 40 apart, from y 216 to 376.
				list.Add(new InstrumentInfo(InstrumentType.Course, 0, 0));
				list.Add(new InstrumentInfo(InstrumentType.Bearing, 80, 0));
				list.Add(new InstrumentInfo(InstrumentType.Turn, 0, 40));
				list.Add(new InstrumentInfo(InstrumentType.XTE, 392, 0));
				list.Add(new InstrumentInfo(InstrumentType.ETEFinal, 472, 0));
			}
			else
			{
				list.Add(new InstrumentInfo(InstrumentType.Course, 400, 216));
				list.Add(new InstrumentInfo(InstrumentType.Bearing, 400, 256));
				list.Add(new InstrumentInfo(InstrumentType.Turn, 400, 296));
				list.Add(new InstrumentInfo(InstrumentType.XTE, 400, 336));
				list.Add(new InstrumentInfo(InstrumentType.ETEFinal, 400, 376));

				profileInfo.Size = 2;
				profileInfo.X = PORTRAIT_PROFILE_X;
				profileInfo.Y = PORTRAIT_PROFILE_Y;
			}

			list.Add(profileInfo);

			return list;
		}

		/// <summary>
		/// Returns a new list on every read, so callers may modify it freely. Both course tape
		/// entries (same position, Green) are added only when AviationMap.Instance is not in
		/// instrument panel mode. Landscape yields 9 entries plus the tapes, portrait 7 plus the
		/// tapes.
		/// </summary>
		public static List<InstrumentInfo> BasicInstrumentsDefaults
		{
			get
			{
				var list = new List<InstrumentInfo>();
				if (Constants.IsLandscapeMode)
				{
					if (!AviationMap.Instance.IsInstrumentPanelMode)
					{
						list.Add(new InstrumentInfo(InstrumentType.CourseTape, 150, 0, InstrumentColor.Green));
						list.Add(new InstrumentInfo(InstrumentType.NewCourseTape, 150, 0, InstrumentColor.Green));
					}
					list.Add(new InstrumentInfo(InstrumentType.Speed, 0, 0));
					list.Add(new InstrumentInfo(InstrumentType.Course, 80, 0));
					list.Add(new InstrumentInfo(InstrumentType.Altitude, 0, 40));
					list.Add(new InstrumentInfo(InstrumentType.FixQuality, 0, 80));

					list.Add(new InstrumentInfo(InstrumentType.Bearing, 640, 0));
					list.Add(new InstrumentInfo(InstrumentType.Turn, 720, 0));
					list.Add(new InstrumentInfo(InstrumentType.XTE, 720, 40));
					list.Add(new InstrumentInfo(InstrumentType.VMG, 720, 80));
					list.Add(new InstrumentInfo(InstrumentType.ETEFinal, 720, 130));
				}
				else
				{
					// Portrait Mode
					if (!AviationMap.Instance.IsInstrumentPanelMode)
					{
						list.Add(new InstrumentInfo(InstrumentType.CourseTape, -10, 0, InstrumentColor.Green));
						list.Add(new InstrumentInfo(InstrumentType.NewCourseTape, -10, 0, InstrumentColor.Green));
					}
					list.Add(new InstrumentInfo(InstrumentType.Speed, 0, 0));
					list.Add(new InstrumentInfo(InstrumentType.FixQuality, 0, 40));

					list.Add(new InstrumentInfo(InstrumentType.Bearing, 240, 0));
					list.Add(new InstrumentInfo(InstrumentType.XTE, 320, 0));
					list.Add(new InstrumentInfo(InstrumentType.ETEFinal, 400, 0));
					list.Add(new InstrumentInfo(InstrumentType.Altitude, 80, 0));
					list.Add(new InstrumentInfo(InstrumentType.Course, 160, 0));
				}
				return list;
			}
		}

		/// <summary>
		/// Landscape starts from a copy of BasicInstrumentsDefaults and appends eight entries, so
		/// changes to the basic landscape list carry over. Portrait builds its own 18 entries, plus
		/// the optional tapes, from scratch, so it has to be edited separately.
		/// </summary>
		public static List<InstrumentInfo> ExtendedInstrumentsDefaults
		{
			get
			{
				List<InstrumentInfo> list;
				if (Constants.IsLandscapeMode)
				{
					list = new List<InstrumentInfo>(BasicInstrumentsDefaults);

					list.Add(new InstrumentInfo(InstrumentType.FlightTime, 0, 90));
					list.Add(new InstrumentInfo(InstrumentType.Time, 0, 130));

					list.Add(new InstrumentInfo(InstrumentType.DistFinal, 720, 170));
					list.Add(new InstrumentInfo(InstrumentType.ETEWaypoint, 720, 220));
					list.Add(new InstrumentInfo(InstrumentType.DistWaypoint, 720, 260));

					list.Add(new InstrumentInfo(InstrumentType.VerticalSpeedToTarget, 560, 0, InstrumentColor.Yellow));
					list.Add(new InstrumentInfo(InstrumentType.VerticalSpeed, 160, 0));

					var profileInfo = new InstrumentInfo(InstrumentType.VerticalProfile, 220, 430);
					profileInfo.Size = 3;
					list.Add(profileInfo);
				}
				else
				{
					// Portrait Mode

					list = new List<InstrumentInfo>();

					if (!AviationMap.Instance.IsInstrumentPanelMode)
					{
						list.Add(new InstrumentInfo(InstrumentType.CourseTape, -10, 0, InstrumentColor.Green));
						list.Add(new InstrumentInfo(InstrumentType.NewCourseTape, -10, 0, InstrumentColor.Green));
					}
					list.Add(new InstrumentInfo(InstrumentType.Speed, 0, 24));

					list.Add(new InstrumentInfo(InstrumentType.FixQuality, 0, 104));
					list.Add(new InstrumentInfo(InstrumentType.Altitude, 80, 24));

					// In portrait the vertical profile is Size 1 at (160,24), unlike Size 3 in
					// landscape.
					var info = new InstrumentInfo(InstrumentType.VerticalProfile, 160, 24);
					info.Size = 1;
					list.Add(info);

					list.Add(new InstrumentInfo(InstrumentType.FlightTime, 320, 24));
					list.Add(new InstrumentInfo(InstrumentType.Time, 400, 24));

					list.Add(new InstrumentInfo(InstrumentType.Final, 240, 64, InstrumentColor.White));
					list.Add(new InstrumentInfo(InstrumentType.ETEFinal, 320, 64, InstrumentColor.White));
					list.Add(new InstrumentInfo(InstrumentType.DistFinal, 400, 64, InstrumentColor.White));

					list.Add(new InstrumentInfo(InstrumentType.VerticalSpeedToTarget, 80, 104, InstrumentColor.Yellow));
					list.Add(new InstrumentInfo(InstrumentType.VerticalSpeed, 0, 104));

					list.Add(new InstrumentInfo(InstrumentType.Waypoint, 240, 104, InstrumentColor.Green));
					list.Add(new InstrumentInfo(InstrumentType.ETEWaypoint, 320, 104, InstrumentColor.Green));
					list.Add(new InstrumentInfo(InstrumentType.DistWaypoint, 400, 104, InstrumentColor.Green));

					list.Add(new InstrumentInfo(InstrumentType.Bearing, 160, 64, InstrumentColor.Yellow));
					list.Add(new InstrumentInfo(InstrumentType.Course, 0, 64));

					list.Add(new InstrumentInfo(InstrumentType.XTE, 80, 64));
					list.Add(new InstrumentInfo(InstrumentType.Turn, 160, 104, InstrumentColor.Yellow));
				}

				return list;
			}
		}

		/// <summary>
		/// Builds the catalog of selectable instruments: one entry at (0,0) per type, with the
		/// default size and color except TrafficInstrument, which the constructor gives Size 3.
		/// BatteryLevel is added only when Constants.HasBattery is set. The EFIS types are added
		/// only when EFIS is enabled: the three tapes when it is active, View3D otherwise.
		/// TrafficStatus is not in the list. A new list is built on every read.
		/// </summary>
		public static List<InstrumentInfo> AllInstruments
		{
			get
			{
				var allTypes = new List<InstrumentType>(new InstrumentType[]
			                                        {
			                                        	InstrumentType.Altitude,
			                                        	InstrumentType.FlightTime,
			                                        	InstrumentType.Course,
			                                        	InstrumentType.Speed,
			                                        	InstrumentType.FixQuality,

			                                        	InstrumentType.Bearing,
			                                        	InstrumentType.BearingFinal,
			                                        	InstrumentType.Turn,
			                                        	InstrumentType.TurnTimer,
			                                        	InstrumentType.XTE,
			                                        	InstrumentType.VMG,

			                                        	InstrumentType.CourseTape,
			                                        	InstrumentType.NewCourseTape,

			                                        	InstrumentType.ETAFinal,
			                                        	InstrumentType.ETAWaypoint,
			                                        	InstrumentType.ETEFinal,
			                                        	InstrumentType.ETEWaypoint,
			                                        	InstrumentType.DistFinal,
			                                        	InstrumentType.DistWaypoint,

			                                        	InstrumentType.Time,
			                                        	InstrumentType.ZuluTime,

			                                        	InstrumentType.Waypoint,
			                                        	InstrumentType.Final,

			                                        	InstrumentType.VerticalSpeedToTarget,
			                                        	InstrumentType.VerticalSpeed,
			                                        	InstrumentType.VerticalProfile,

			                                        	InstrumentType.Speedometer,
			                                        	InstrumentType.VerticalSpeedometer,
			                                        	InstrumentType.Altimeter,
			                                        	InstrumentType.TurnRateIndicator,
			                                        	InstrumentType.HSI,
					                                    InstrumentType.CDI,
						                                InstrumentType.ArtificialHorizon,
			                                        	InstrumentType.AltitudeAGL,
			                                        	InstrumentType.AdsbStatus,
			                                        	InstrumentType.TrafficInstrument,
								InstrumentType.AltSetting,
								InstrumentType.PressureAlt,
								InstrumentType.TargetAltitude,
								InstrumentType.CurrentLocation,

								InstrumentType.Timer1,
								InstrumentType.Timer2,
								InstrumentType.Timer3,
								InstrumentType.Timer4,
								InstrumentType.Timer5,

								InstrumentType.AngleOfAttack,
								InstrumentType.AirTemp,
								InstrumentType.VerticalSpeedPressure,
								InstrumentType.GroundSpeed,
								InstrumentType.GLoad,
								InstrumentType.MangeticHeading,
								InstrumentType.Slip,
								InstrumentType.IndicatedAirspeed
			                                        });

				if (Constants.HasBattery)
				{
					allTypes.Add(InstrumentType.BatteryLevel);
				}

				if (EFIS.Instance.IsEnabled)
				{
					allTypes.Add(InstrumentType.EfisToggle);
					if (EFIS.Instance.IsActive)
					{
						allTypes.Add(InstrumentType.GrndSpdTape);
						allTypes.Add(InstrumentType.AltitudeTape);
						allTypes.Add(InstrumentType.VertSpdTape);
					}
					else
					{
						allTypes.Add(InstrumentType.View3D);
					}
				}

				var allInfos = new List<InstrumentInfo>();

				foreach (var type in allTypes)
				{
					// The constructor is used rather than the Type setter, so CDI stays CDI here;
					// since GetNiceName has no case for it, it shows as its enum name "CDI".
					allInfos.Add(new InstrumentInfo(type, 0, 0));
				}

				// Sorting by NiceName means the timer entries sort by their current binding names;
				// List.Sort is not stable, so entries with equal names come out in no fixed order.
				allInfos.Sort(InstrumentComparer);

				return allInfos;
			}
		}

		/// <summary>
		/// Orders entries with string.CompareTo, which is a culture-sensitive comparison under the
		/// current culture.
		/// </summary>
		private static int InstrumentComparer(InstrumentInfo first, InstrumentInfo second)
		{
			return first.NiceName.CompareTo(second.NiceName);
		}

		/// <summary>
		/// Free-form per-instrument settings; as a public field it is XML-serialized and copied by
		/// Clone, but IsEquivalentTo ignores it.
		/// </summary>
		public string Configuration;

		/// <summary>
		/// XmlSerializer requires a parameterless constructor; this one leaves type, size, position
		/// and color at their zero values.
		/// </summary>
		public InstrumentInfo()
		{
		}

		/// <summary>
		/// Writes _type directly, bypassing the CDI-to-HSI mapping in the Type setter. Size stays 0
		/// except for TrafficInstrument, which starts at 3.
		/// </summary>
		public InstrumentInfo(InstrumentType type, int x, int y)
		{
			_type = type;
			_x = x;
			_y = y;

			if (type == InstrumentType.TrafficInstrument)
			{
				_size = 3;
			}
		}

		public InstrumentInfo(InstrumentType type, int x, int y, InstrumentColor color)
			: this(type, x, y)
		{
			_color = color;
		}

		private InstrumentType _type;
		/// <summary>
		/// Excluded from XML, where TypeName carries the type instead. Assigning CDI stores HSI,
		/// but the constructors and the TypeName setter write _type without this mapping.
		/// </summary>
		[XmlIgnore]
		public InstrumentType Type
		{
			get { return _type; }
			set 
			{
				if (value == InstrumentType.CDI)
					value = InstrumentType.HSI;
				_type = value; 
			}
		}

		/// <summary>
		/// Serialized as the element "Type" holding the enum name, for example "HSI"; the setter
		/// parses the name straight into _type.
		/// </summary>
		[XmlElement("Type")]
		public string TypeName
		{
			get { return _type.ToString(); }
			set { _type = Utilities.Enums.Parse<InstrumentType>(value); }
		}

		/// <summary>
		/// Plain integer with no range check; the defaults here use 0, 1, 2 and 3.
		/// </summary>
		private int _size;
		public int Size
		{
			get { return _size; }
			set { _size = value; }
		}

		/// <summary>
		/// Stays at the enum's zero value unless the four-argument constructor or the setter
		/// changes it.
		/// </summary>
		private InstrumentColor _color;
		public InstrumentColor Color
		{
			get { return _color; }
			set { _color = value; }
		}


		private int _x;
		public int X
		{
			get { return _x; }
			set { _x = value; }
		}

		private int _y;
		public int Y
		{
			get { return _y; }
			set { _y = value; }
		}

		/// <summary>
		/// Not serialized; computed from Type on every read.
		/// </summary>
		[XmlIgnore]
		public string NiceName
		{
			get
			{
				return GetNiceName(Type);
			}
		}

		/// <summary>
		/// Maps each type to its display text; types without a case, such as CDI, return the enum
		/// name unchanged. Timer1 to Timer5 get a name that depends on their current binding, so
		/// the result can change between calls.
		/// </summary>
		public static string GetNiceName(InstrumentType instType)
		{
			switch (instType)
			{
				case InstrumentType.Altitude: return "Altitude MSL";
				case InstrumentType.PressureAlt: return "Altimeter (Indicated Altitude)";
				case InstrumentType.AltSetting: return "Altimeter Setting";
				case InstrumentType.TargetAltitude: return "Target Altitude";
				case InstrumentType.Bearing: return "Bearing";
				case InstrumentType.BearingFinal: return "Bearing Final";
				case InstrumentType.Course: return "Track";
				case InstrumentType.CourseTape: return "Course Tape";
				case InstrumentType.NewCourseTape: return "New Course Tape";
				case InstrumentType.DistFinal: return "Distance Final";
				case InstrumentType.DistWaypoint: return "Distance Current Waypoint";
				case InstrumentType.ETAFinal: return "ETA Final";
				case InstrumentType.ETAWaypoint: return "ETA Current Waypoint";
				case InstrumentType.ETEFinal: return "ETE Final";
				case InstrumentType.ETEWaypoint: return "ETE Current Waypoint";
				case InstrumentType.FlightTime: return "Flight Duration";
				case InstrumentType.Speed: return "Speed";
				case InstrumentType.FixQuality: return "GPS Status";
				case InstrumentType.CurrentLocation: return "Current Location";
				case InstrumentType.Time: return "Current Time";
				case InstrumentType.ZuluTime: return "Zulu Time";
				case InstrumentType.Turn: return "Turn";
				case InstrumentType.TurnTimer: return "Turn Timer";
				case InstrumentType.VMG: return "Velocity Made Good";
				case InstrumentType.XTE: return "XTE - Cross-Track Error";

				case InstrumentType.Final: return "Name Final";
				case InstrumentType.Waypoint: return "Name Current Waypoint";

				case InstrumentType.VerticalSpeedToTarget: return "Vertical Speed To Target (VST)";
				case InstrumentType.VerticalSpeed: return "Vertical Speed";
				case InstrumentType.VerticalProfile: return "Vertical Profile";

				case InstrumentType.VerticalSpeedometer: return "Vertical Speed (gauge)";
				case InstrumentType.Speedometer: return "Ground Speed (gauge)";
				case InstrumentType.TurnRateIndicator: return "Turn Rate Indicator (gauge)";
				case InstrumentType.ArtificialHorizon: return "Artificial Horizon (gauge)";
				case InstrumentType.HSI: return "Horizontal Situation Indicator (HSI gauge)";
				case InstrumentType.Altimeter: return "Altimeter (gauge)";
				case InstrumentType.AltitudeAGL: return "Altitude AGL";
				case InstrumentType.AdsbStatus: return "ADSB Status";
				case InstrumentType.TrafficInstrument: return "Traffic Radar";
				case InstrumentType.TrafficStatus: return "Traffic Status";
				case InstrumentType.View3D: return "3D View";
				case InstrumentType.EfisToggle: return "EFIS Toggle";
				case InstrumentType.BatteryLevel: return "Battery Level";
				case InstrumentType.Timer1:
				case InstrumentType.Timer2:
				case InstrumentType.Timer3:
				case InstrumentType.Timer4:
				case InstrumentType.Timer5:
					return _GetTimerName(instType);
				case InstrumentType.GrndSpdTape: return "Ground Speed Tape";
				case InstrumentType.AltitudeTape: return "Altitude Tape";
				case InstrumentType.VertSpdTape: return "Vertical Speed Tape";

				case InstrumentType.AngleOfAttack: return "Angle of Attack";
				case InstrumentType.AirTemp: return "Air Temp";
				case InstrumentType.VerticalSpeedPressure: return "Vertical Speed (Pressure)";
				case InstrumentType.GroundSpeed: return "Ground Speed";
				case InstrumentType.GLoad: return "G-Load";
				case InstrumentType.MangeticHeading: return "Magnetic Heading";
				case InstrumentType.Slip: return "Slip";
				case InstrumentType.IndicatedAirspeed: return "Indicated Airspeed";
			}

			return instType.ToString();
		}

		private static string _GetTimerName(InstrumentType instType)
		{
			// The offset from Timer1 serves both as the StaticBindings slot and as the displayed
			// number, so Timer1 to Timer5 must sit at consecutive enum values starting at Timer1.
			// Example: an offset of 2 gives "Timer #3", or "Timer #3 (name)" when slot 2 holds a
			// timer.
			var index = (int) instType - (int) InstrumentType.Timer1;
			var timerNumber = index + 1;
			var timer = iTimer.Instrument.StaticBindings[index];

			return timer != null ?
				"Timer #" + timerNumber + " (" + timer.Name + ")" :
				"Timer #" + timerNumber;
		}

		/// <summary>
		/// Uses the display name, so converting an entry to a string shows NiceName.
		/// </summary>
		public override string ToString()
		{
			return NiceName;
		}

		/// <summary>
		/// Shallow field copy; every field is a value type or an immutable string, so the copy
		/// shares nothing mutable with its source.
		/// </summary>
		public InstrumentInfo Clone()
		{
			return (InstrumentInfo) MemberwiseClone();
		}
	}
}
