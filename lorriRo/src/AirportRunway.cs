/*
 * Models an airport runway as a pair of end records, writes and reads it in a compact binary
 * layout, and judges which runway direction the current aircraft is approaching, crossing or
 * leaving. AirportRunway holds data shared by both ends and two RunwayEndInfo objects. Its
 * BaseDirection and ReciprocalDirection properties lazily build a pair of DirectionalRunway views
 * that project the runway onto a line extended beyond both ends. Each DirectionalRunway owns a
 * lazily created RunwayCandidateResult, whose Update reads CurrentState.Aircraft, places it along
 * that line and rates proximity, bearing, heading and glide slope to settle a CandidatePhase.
 * Serialize and Deserialize must keep the same field order, and end coordinates are stored as
 * offsets from the airport location.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace lorriRo
{
	public class AirportRunway
	{
		/// <summary>
		/// Both end objects are created in the constructor and never replaced. Deserialize fills
		/// them through nested object initializers, which assign into these existing instances
		/// rather than creating new ones, so the readonly fields still allow it.
		/// </summary>
		public readonly RunwayEndInfo BaseEnd;
		public readonly RunwayEndInfo ReciprocalEnd;

		public string AirportCode;
		public string RunwayIDPair;
		public Distance Length;
		public Distance Width;
		public Airport.Surface_Type SurfaceType1;
		public Airport.Surface_Type SurfaceType2;
		public Airport.Surface_Condition SurfaceCondition;
		public Airport.Surface_Treatment SurfaceTreatment;
		public string PavementClassification;
		public Airport.Light_Intensity LightIntensity;

		/// <summary>
		/// Neither HeadwindRating nor IsRunwayEstimated is written by Serialize, so both fall back
		/// to their defaults after a round trip.
		/// </summary>
		public int HeadwindRating;

		public bool IsRunwayEstimated = false;


		/// <summary>
		/// Writes the runway in a fixed order that Deserialize reads back field by field; any
		/// added, removed or reordered write must be matched there, or every later field is
		/// misread. Length and width are narrowed to UInt16 feet and end measurements to Int16, so
		/// values outside those ranges do not survive the round trip. airportLoc is the origin for
		/// the relative coordinate encoding and must be the same location Deserialize takes from
		/// the airport header.
		/// </summary>
		public void Serialize(BinaryWriter writer, Coordinate airportLoc)
		{
			writer.Write(AirportCode);
			writer.Write(RunwayIDPair);
			writer.Write((UInt16)Length.Feet);
			writer.Write((UInt16)Width.Feet);
			writer.Write((byte) SurfaceType1);
			writer.Write((byte) SurfaceType2);
			writer.Write((byte) SurfaceCondition);
			writer.Write((byte) SurfaceTreatment);
			writer.Write(PavementClassification);
			writer.Write((byte) LightIntensity);

			{
				// The base-end block and the reciprocal-end block below share the same layout;
				// Bool3 values and enums are each stored as a single byte.
				writer.Write(BaseEnd.ID);
				writer.Write(BaseEnd.TrueAlignment);
				writer.Write((byte)BaseEnd.ILSType);
				writer.Write((byte)BaseEnd.HasRightTraffic);
				writer.Write(BaseEnd.MarkingsType);
				writer.Write(BaseEnd.MarkingsCondition);
				writer.Write((Int16) BaseEnd.Elevation);
				writer.Write((Int16) BaseEnd.ThresholdCrossingHeight);
				writer.Write((Int16) BaseEnd.ThresholdLength);
				writer.Write((Int16) BaseEnd.TouchdownElevation);
				writer.Write(BaseEnd.VisualGlideSlopeIndicators);
				writer.Write(BaseEnd.VisualRangeEquipment);
				writer.Write((byte)BaseEnd.HasVisibilityEquipment);
				writer.Write(BaseEnd.ApproachLightSystem);
				writer.Write((byte)BaseEnd.HasEndIDLights);
				writer.Write((byte)BaseEnd.HasCenterlineLights);
				writer.Write((byte)BaseEnd.HasTouchdownLights);
				writer.Write(BaseEnd.ControllingObjectDescription);
				writer.Write(BaseEnd.ControllingObjectMarklighted);
				writer.Write(BaseEnd.ControllingObjectCategory);
				writer.Write((Int16)BaseEnd.ControllingObjectClearanceSlope);
				writer.Write((Int16)BaseEnd.ControllingObjectHeight);
				writer.Write((Int16)BaseEnd.ControllingObjectDistanceFromRunway);
				writer.Write((Int16)BaseEnd.ControllingObjectCenterlineOffset);
				writer.Write((Int16)BaseEnd.EndGradient);
				// The three coordinates come last for each end, each as two Int16 offsets from
				// airportLoc.
				_SerializeCoordinate(BaseEnd.Location, airportLoc, writer);
				_SerializeCoordinate(BaseEnd.Threshold, airportLoc, writer);
				_SerializeCoordinate(BaseEnd.Touchdown, airportLoc, writer);
			}

			{
				writer.Write(ReciprocalEnd.ID);
				writer.Write(ReciprocalEnd.TrueAlignment);
				writer.Write((byte)ReciprocalEnd.ILSType);
				writer.Write((byte)ReciprocalEnd.HasRightTraffic);
				writer.Write(ReciprocalEnd.MarkingsType);
				writer.Write(ReciprocalEnd.MarkingsCondition);
				writer.Write((Int16)ReciprocalEnd.Elevation);
				writer.Write((Int16)ReciprocalEnd.ThresholdCrossingHeight);
				writer.Write((Int16)ReciprocalEnd.ThresholdLength);
				writer.Write((Int16)ReciprocalEnd.TouchdownElevation);
				writer.Write(ReciprocalEnd.VisualGlideSlopeIndicators);
				writer.Write(ReciprocalEnd.VisualRangeEquipment);
				writer.Write((byte)ReciprocalEnd.HasVisibilityEquipment);
				writer.Write(ReciprocalEnd.ApproachLightSystem);
				writer.Write((byte)ReciprocalEnd.HasEndIDLights);
				writer.Write((byte)ReciprocalEnd.HasCenterlineLights);
				writer.Write((byte)ReciprocalEnd.HasTouchdownLights);
				writer.Write(ReciprocalEnd.ControllingObjectDescription);
				writer.Write(ReciprocalEnd.ControllingObjectMarklighted);
				writer.Write(ReciprocalEnd.ControllingObjectCategory);
				writer.Write((Int16)ReciprocalEnd.ControllingObjectClearanceSlope);
				writer.Write((Int16)ReciprocalEnd.ControllingObjectHeight);
				writer.Write((Int16)ReciprocalEnd.ControllingObjectDistanceFromRunway);
				writer.Write((Int16)ReciprocalEnd.ControllingObjectCenterlineOffset);
				writer.Write((Int16)ReciprocalEnd.EndGradient);
				_SerializeCoordinate(ReciprocalEnd.Location, airportLoc, writer);
				_SerializeCoordinate(ReciprocalEnd.Threshold, airportLoc, writer);
				_SerializeCoordinate(ReciprocalEnd.Touchdown, airportLoc, writer);
			}
		}
		/// <summary>
		/// Encodes a coordinate as latitude and longitude offsets from the airport, each shifted
		/// right by 5, so one stored step is 32 base units. For example, a latitude 3,200 base
		/// units north of the airport is stored as 100 and read back as 3,200, while 3,210 is also
		/// stored as 100 and loses the remaining 10. The shift floors negative offsets, so -3,210
		/// becomes -101 and reads back as -3,232.
		/// </summary>
		private void _SerializeCoordinate(Coordinate coord, Coordinate airportLoc, BinaryWriter writer)
		{
			// A missing point or a missing airport origin is written as two Int16.MinValue
			// markers, so the reader can return Coordinate.Null. A real offset pair that encodes
			// to those same two values is also read back as null.
			if (coord.IsNull || airportLoc.IsNull)
			{
				Int16 encodedValue = Int16.MinValue;
				writer.Write(encodedValue);
				writer.Write(encodedValue);
				return;
			}

			int deltaLat = coord.Latitude.BaseUnits - airportLoc.Latitude.BaseUnits; // always smallish so this will never overflow
			Int16 serializedLat = (Int16)(deltaLat >> 5);
			writer.Write(serializedLat);

			int deltaLon = coord.Longitude.BaseUnits - airportLoc.Longitude.BaseUnits;
			Int16 serializedLon = (Int16)(deltaLon >> 5);
			writer.Write(serializedLon);
		}

		/// <summary>
		/// Reverses _SerializeCoordinate. It reads both Int16 values first, so the stream position
		/// advances even when the result is null, then shifts each value left by 5 and adds it to
		/// the airport's base units.
		/// </summary>
		private static Coordinate _DeserializeCoordinate(Coordinate airportLoc, BinaryReader reader)
		{
			Int16 serializedLat = reader.ReadInt16();
			Int16 serializedLon = reader.ReadInt16();

			if (airportLoc.IsNull || (serializedLat == Int16.MinValue && serializedLon == Int16.MinValue))
				return Coordinate.Null;

			int deltaLat = serializedLat << 5;
			int reconstitutedLat = airportLoc.Latitude.BaseUnits + deltaLat;

			int deltaLon = serializedLon << 5;
			int reconstitutedLon = airportLoc.Longitude.BaseUnits + deltaLon;

			return Coordinate.FromBaseUnits(reconstitutedLat, reconstitutedLon);
		}


		/// <summary>
		/// Rebuilds a runway from the layout Serialize writes. C# evaluates object-initializer
		/// members in textual order, so each reader call here runs in the same sequence as the
		/// matching write. The airport header's Location must be the origin the writer used, or
		/// every stored end coordinate shifts.
		/// </summary>
		public static AirportRunway Deserialize(Airport.Header airport, BinaryReader reader)
		{
			var airportLoc = airport.Location;

			var runway = new AirportRunway(airport)
			{
				AirportCode = reader.ReadString(),
				RunwayIDPair = reader.ReadString(),
				Length = Distance.FromFeet(reader.ReadUInt16()),
				Width = Distance.FromFeet(reader.ReadUInt16()),
				SurfaceType1 = (Airport.Surface_Type)reader.ReadByte(),
				SurfaceType2 = (Airport.Surface_Type)reader.ReadByte(),
				SurfaceCondition = (Airport.Surface_Condition)reader.ReadByte(),
				SurfaceTreatment = (Airport.Surface_Treatment)reader.ReadByte(),
				PavementClassification = reader.ReadString(),
				LightIntensity = (Airport.Light_Intensity)reader.ReadByte(),
				
				BaseEnd =
					{
						ID = reader.ReadString(),
						TrueAlignment = reader.ReadString(),
						ILSType = (Airport.ILS_Type)reader.ReadByte(),
						HasRightTraffic = (Bool3)reader.ReadByte(),
						MarkingsType = reader.ReadString(),
						MarkingsCondition = reader.ReadString(),
						Elevation = reader.ReadInt16(),
						ThresholdCrossingHeight = reader.ReadInt16(),
						ThresholdLength = reader.ReadInt16(),
						TouchdownElevation = reader.ReadInt16(),
						VisualGlideSlopeIndicators = reader.ReadString(),
						VisualRangeEquipment = reader.ReadString(),
						HasVisibilityEquipment = (Bool3)reader.ReadByte(),
						ApproachLightSystem = reader.ReadString(),
						HasEndIDLights = (Bool3)reader.ReadByte(),
						HasCenterlineLights = (Bool3)reader.ReadByte(),
						HasTouchdownLights = (Bool3)reader.ReadByte(),
						ControllingObjectDescription = reader.ReadString(),
						ControllingObjectMarklighted = reader.ReadString(),
						ControllingObjectCategory = reader.ReadString(),
						ControllingObjectClearanceSlope = reader.ReadInt16(),
						ControllingObjectHeight = reader.ReadInt16(),
						ControllingObjectDistanceFromRunway = reader.ReadInt16(),
						ControllingObjectCenterlineOffset = reader.ReadInt16(),
						EndGradient = reader.ReadInt16(),
						Location = _DeserializeCoordinate(airportLoc, reader),
						Threshold = _DeserializeCoordinate(airportLoc, reader),
						Touchdown = _DeserializeCoordinate(airportLoc, reader)
					},
					

				ReciprocalEnd =
					{
						ID = reader.ReadString(),
						TrueAlignment = reader.ReadString(),
						ILSType = (Airport.ILS_Type)reader.ReadByte(),
						HasRightTraffic = (Bool3)reader.ReadByte(),
						MarkingsType = reader.ReadString(),
						MarkingsCondition = reader.ReadString(),
						Elevation = reader.ReadInt16(),
						ThresholdCrossingHeight = reader.ReadInt16(),
						ThresholdLength = reader.ReadInt16(),
						TouchdownElevation = reader.ReadInt16(),
						VisualGlideSlopeIndicators = reader.ReadString(),
						VisualRangeEquipment = reader.ReadString(),
						HasVisibilityEquipment = (Bool3)reader.ReadByte(),
						ApproachLightSystem = reader.ReadString(),
						HasEndIDLights = (Bool3)reader.ReadByte(),
						HasCenterlineLights = (Bool3)reader.ReadByte(),
						HasTouchdownLights = (Bool3)reader.ReadByte(),
						ControllingObjectDescription = reader.ReadString(),
						ControllingObjectMarklighted = reader.ReadString(),
						ControllingObjectCategory = reader.ReadString(),
						ControllingObjectClearanceSlope = reader.ReadInt16(),
						ControllingObjectHeight = reader.ReadInt16(),
						ControllingObjectDistanceFromRunway = reader.ReadInt16(),
						ControllingObjectCenterlineOffset = reader.ReadInt16(),
						EndGradient = reader.ReadInt16(),
						Location = _DeserializeCoordinate(airportLoc, reader),
						Threshold = _DeserializeCoordinate(airportLoc, reader),
						Touchdown = _DeserializeCoordinate(airportLoc, reader)
					}
			};

			// Reading BaseDirection inside _DetermineHelipad builds the DirectionalRunway pair
			// here, so the end coordinates must already be filled in at this point.
			runway._DetermineHelipad();
			return runway;
		}

		/// <summary>
		/// Distance that each end is extended outward when the directional runways are built; a
		/// change only takes effect after ResetDirectionalRunways.
		/// </summary>
		public Distance ExtendedRunwayLength = DefaultExtendedRunwayLength;

		public AirportRunway(Airport.Header airportInfo)
		{	
			BaseEnd = new RunwayEndInfo(this, airportInfo); 
			ReciprocalEnd = new RunwayEndInfo(this, airportInfo);
		}

		public override string ToString()
		{
			return "Runway[" + BaseEnd.ID + " -> " + ReciprocalEnd.ID + "]";
		}


		/// <summary>
		/// True only for runways longer than 100 ft; a runway of exactly 100 ft is not extendable.
		/// </summary>
		public bool CanBeExtended
		{
			get {return Length.Feet > 100;}
		}


		/// <summary>
		/// Within this class it is set only by _DetermineHelipad during Deserialize, so a runway
		/// created through the constructor alone stays false.
		/// </summary>
		public bool IsHeliPad { get; private set; }

		/// <summary>
		/// Marks the runway as a helipad when the base end ID begins with "H" and the reciprocal
		/// end ID is null or empty, as for a single-ended "H1".
		/// </summary>
		private void _DetermineHelipad()
		{
			if (BaseDirection != null  &&  BaseDirection.ID.StartsWith("H")  &&  string.IsNullOrEmpty(ReciprocalDirection.ID))
				IsHeliPad = true;
		}

		/// <summary>
		/// Cached pair built together by _ConstructDirectionalRunways; a null in either field makes
		/// the matching getter rebuild both.
		/// </summary>
		private DirectionalRunway _baseDirection;
		private DirectionalRunway _reciprocalDirection;
		/// <summary>
		/// Drops the cached directional pair, so the next BaseDirection or ReciprocalDirection
		/// access rebuilds it from the current end coordinates, length, width and
		/// ExtendedRunwayLength. Candidate state held by the old DirectionalRunway objects is
		/// discarded with them.
		/// </summary>
		public void ResetDirectionalRunways()
		{
			_baseDirection = null;
			_reciprocalDirection = null;
		}

		public DirectionalRunway BaseDirection
		{
			get
			{ 
				if (_baseDirection == null)
					_ConstructDirectionalRunways();
				return _baseDirection;
			}
		}

		public DirectionalRunway ReciprocalDirection
		{
			get
			{
				if (_reciprocalDirection == null)
					_ConstructDirectionalRunways();
				return _reciprocalDirection;
			}
		}

		private void _ConstructDirectionalRunways()
		{
			DirectionalRunway.CreatePair(this, out _baseDirection, out _reciprocalDirection);
		}

		/// <summary>
		/// Maps a surface enum value to display text; any value without a case, including a value
		/// cast from an unexpected stored byte, shows as "Unknown".
		/// </summary>
		private string RunwayTypeText_internal(Airport.Surface_Type value)
		{
			switch (value)
			{
				case Airport.Surface_Type.Asphalt: return "Asphalt";
				case Airport.Surface_Type.Brick: return "Brick";
				case Airport.Surface_Type.Clay: return "Clay";
				case Airport.Surface_Type.Concrete: return "Concrete";
				case Airport.Surface_Type.CompositeLessThan50PercentPerm: return "Composite - less than 50 percent permanent";
				case Airport.Surface_Type.CompositeMoreThan50PercentPerm: return "Composite - more than 50 percent permanent";
				case Airport.Surface_Type.Dirt: return "Dirt";
				case Airport.Surface_Type.Gravel: return "Gravel";
				case Airport.Surface_Type.Ice: return "Ice";
				case Airport.Surface_Type.LandingMats: return "Landing Mats";
				case Airport.Surface_Type.Macadam: return "Macadam";
				case Airport.Surface_Type.OTHER: return "Unusual";
				case Airport.Surface_Type.Sand: return "Sand";
				case Airport.Surface_Type.Snow: return "Snow";
				case Airport.Surface_Type.SoftNonPerm: return "Soft - non permanent";
				case Airport.Surface_Type.Tar: return "Tar";
				case Airport.Surface_Type.Treated: return "Treated";
				case Airport.Surface_Type.Turf: return "Turf";
				case Airport.Surface_Type.Unknown: return "Unknown";
				case Airport.Surface_Type.Water: return "Water";
				default: return "Unknown";
			}
		}

		/// <summary>
		/// Joins both surface types with a slash, so Asphalt plus Turf gives "Asphalt/Turf". The
		/// second type is left out when it equals the enum's default value or repeats the first
		/// type.
		/// </summary>
		public string RunwayTypeText
		{
			get
			{
				string text = RunwayTypeText_internal(SurfaceType1);
				if (SurfaceType2 != default(Airport.Surface_Type)  &&  SurfaceType2 != SurfaceType1)
					text = text + "/" + RunwayTypeText_internal(SurfaceType2);
				return text;
			}
		}

		/// <summary>
		/// Any intensity not listed, such as one cast from an unexpected stored byte, shows as
		/// "Unknown".
		/// </summary>
		public string EdgeLightingText
		{
			get
			{
				switch (LightIntensity)
				{
					case Airport.Light_Intensity.HIGH: return "High intensity";
					case Airport.Light_Intensity.LOW: return "Low intensity";
					case Airport.Light_Intensity.MED: return "Medium intensity";
					case Airport.Light_Intensity.NONE: return "None";
					case Airport.Light_Intensity.NSTD: return "Non-standard";
					default: return "Unknown";
				}
			}
		}

		public string RunwayConditionText
		{
			get
			{
				switch (SurfaceCondition)
				{
					case Airport.Surface_Condition.Fair: return "Fair";
					case Airport.Surface_Condition.Good: return "Good";
					case Airport.Surface_Condition.Poor: return "Poor";
					default: return "Unknown";
				}
			}
		}

		/// <summary>
		/// Fallback for end IDs that are compass letters rather than numbers. The match ignores
		/// case, so "NE" and "ne" both give 45°, and any unrecognised ID keeps the bearing that was
		/// passed in.
		/// </summary>
		private static Angle _ParseNSEWBearing(string id, Angle bearing)
		{
			switch (id.ToLower())
			{
				case "e": return Angle.FromDegrees(90);
				case "w": return Angle.FromDegrees(270);
				case "n": return Angle.FromDegrees(0);
				case "s": return Angle.FromDegrees(180);
				case "ne": return Angle.FromDegrees(45);
				case "se": return Angle.FromDegrees(135);
				case "nw": return Angle.FromDegrees(315);
				case "sw": return Angle.FromDegrees(225);
				default: return bearing;
			}
		}

		/// <summary>
		/// Places both ends of a runway whose end coordinates are unknown, half of length on either
		/// side of centerPoint along the reciprocal end's heading. With ID "27" and magnetic
		/// variation ignored, the bearing is 270°, so baseEnd lands half the length west of the
		/// centre and reciprocalEnd half the length east. A valid magnetic variation is added to
		/// the bearing before the ends are projected.
		/// </summary>
		public static void GuessRunwayEndPoints(Coordinate centerPoint, string reciprocalEndID, Distance length, out Coordinate baseEnd, out Coordinate reciprocalEnd, bool ignoreMagVar)
		{
			Angle magneticVariation = ignoreMagVar ? Angle.Zero : Utilities.Geo.Variation(centerPoint);
			// Val reads the leading number of the ID, so "27L" gives 27 and therefore 270°. An ID
			// with no leading digits yields 0 and is then tried as a compass letter.
			Angle bearing = Angle.FromDegrees(Microsoft.VisualBasic.Conversion.Val(reciprocalEndID) * 10d);
			if (bearing._BaseUnits == 0)
				bearing = _ParseNSEWBearing(reciprocalEndID, bearing);

			if (magneticVariation.IsValid)
				bearing += magneticVariation;
			bearing.Normalize();

			Distance halfLength = Distance.FromFeet(length.Feet / 2);
			baseEnd = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(centerPoint, halfLength, bearing);
			// The opposite end lies on the same bearing turned by 180°.
			bearing.Degrees += 180;
			reciprocalEnd = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(centerPoint, halfLength, bearing);
		}

		/// <summary>
		/// Soft covers the listed loose surfaces, including both composite kinds. Water, frozen
		/// surfaces and Unknown each have their own class, and every other type, such as asphalt or
		/// concrete, is Hard.
		/// </summary>
		public static Airport.Surface_Class GetRunwaySurfaceClass(Airport.Surface_Type st)
		{
			switch (st)
			{
				case Airport.Surface_Type.Gravel:
				case Airport.Surface_Type.Turf:
				case Airport.Surface_Type.Dirt:
				case Airport.Surface_Type.SoftNonPerm:
				case Airport.Surface_Type.CompositeMoreThan50PercentPerm:
				case Airport.Surface_Type.CompositeLessThan50PercentPerm:
				case Airport.Surface_Type.Clay:
				case Airport.Surface_Type.Sand:
					return Airport.Surface_Class.Soft;

				case Airport.Surface_Type.Water:
					return Airport.Surface_Class.Water;

				case Airport.Surface_Type.Snow:
				case Airport.Surface_Type.Ice:
					return Airport.Surface_Class.Frozen;

				case Airport.Surface_Type.Unknown:
					return Airport.Surface_Class._Uknown;

				default:
					return Airport.Surface_Class.Hard;
			}
		}

		/// <summary>
		/// Default copied into each runway's ExtendedRunwayLength when the runway is constructed;
		/// changing it affects only runways created afterwards.
		/// </summary>
		public static Distance DefaultExtendedRunwayLength = Distance.FromNauticalMiles(5);

		/// <summary>
		/// Tracks how the current aircraft relates to one DirectionalRunway. Each Update reruns the
		/// analysis, rates proximity, bearing, heading and glide slope, and settles ResolvedPhase,
		/// while PreviousPhase keeps the last different phase.
		/// </summary>
		public class RunwayCandidateResult
		{
			public readonly DirectionalRunway Runway;

			public static Time ExpirationInterval = Time.FromSeconds(60);
			/// <summary>
			/// Starts at Time.MinimumValue, so the first Update with any later expiration threshold
			/// resets the phase to Unknown.
			/// </summary>
			public Time TimeOfLastUpdate = Time.MinimumValue;

		    // Takeoff / Landing Candidate Selection

			public CandidatePhase ResolvedPhase;
			public CandidatePhase PreviousPhase;
			public bool WasResolutionChangedOnLastUpdate;

			/// <summary>
			/// Refreshed from CurrentState.Aircraft at the start of every _Update; the initializer
			/// only supplies a value before the first update.
			/// </summary>
			public Data.AircraftState _airplane = CurrentState.Aircraft;
			public Altitude RelativeAltitude;

			public ProximityResults Proximity;
			public BearingAlignmentResults BearingAlignment;
			public GlideSlopeAlignmentResults GlideSlopeAlignment;
			public HeadingAlignmentResults LandingHeadingAlignment;
			public HeadingAlignmentResults TakeoffHeadingAlignment;

			/// <summary>
			/// Per-pass scratch values: the nearest point on the extended centre line, the squared
			/// distance to that point in coordinate units (-1 means not yet computed this pass),
			/// and the aircraft's position along the line as a normalized fraction.
			/// </summary>
			private Coordinate _closestPathPoint;
			private Int64 _distanceFromPathUnitsSquared;
			private Distance _distanceFromPath;
			private IntegerFloats.Scalar10 _projectedPathLocation;
			private Distance _projectedDistFromThreshold;

			/// <summary>
			/// Lateral limit used over the runway. Change it through AdjustThresholds, so that the
			/// two squared limits below stay in step with it.
			/// </summary>
			public static Distance DistanceFromPathToleranceOverRunway = Distance.FromFeet(200);
			public static Int64 MaxDistanceFromPathOvertopRunway_UnitsSquared;
			public static Int64 MaxDistanceFromPathAtRunwayEnd_UnitsSquared;
			public static Distance MaxCandidateDistance = Distance.FromNauticalMiles(10);

			public RunwayCandidateResult(DirectionalRunway runway)
			{
				this.Runway = runway;
			}

			/// <summary>
			/// Static field initializers run before this body, so the 200 ft default is already set
			/// when the squared limits are derived from it.
			/// </summary>
			static RunwayCandidateResult()
			{
				AdjustThresholds(DistanceFromPathToleranceOverRunway);
			}

			/// <summary>
			/// Converts a lateral tolerance into squared coordinate units, so candidates can be
			/// compared against squared distances without a square root. 100 ft is added first, so
			/// the 200 ft default gives a 300 ft limit over the runway. The at-end limit doubles
			/// the squared value, which is about 1.41 times the linear distance, so 300 ft becomes
			/// roughly 424 ft.
			/// </summary>
			public static void AdjustThresholds(Distance distanceFromPathTolerance)
			{
				DistanceFromPathToleranceOverRunway = distanceFromPathTolerance;
				long extendedDistance = Distance.FromFeet(DistanceFromPathToleranceOverRunway.Feet + 100).Feet;
				long distanceInBaseUnits = (long)(extendedDistance / Utilities.Geo.FeetPerCoordinateBaseUnit);
				MaxDistanceFromPathOvertopRunway_UnitsSquared =	distanceInBaseUnits *	distanceInBaseUnits;
				MaxDistanceFromPathAtRunwayEnd_UnitsSquared = 2 * MaxDistanceFromPathOvertopRunway_UnitsSquared;
			}

			public override string ToString()
			{ 
				return "Candidate = " + Runway.ToString() + " Ratings = [" + Proximity.Rating + ", " + BearingAlignment.Rating + ", " + TakeoffHeadingAlignment.Rating + "/" + LandingHeadingAlignment.Rating + ", " + GlideSlopeAlignment.Rating + "]";
			}

			/// <summary>
			/// Only Approaching, Overtop and Departing count, because they are the values declared
			/// after NotAssociated.
			/// </summary>
			public bool IsCandidate => (ResolvedPhase > CandidatePhase.NotAssociated);

			/// <summary>
			/// Call once per cycle with the oldest time still considered fresh; a result last
			/// updated before that time is reset to Unknown, so a stale phase is not carried
			/// forward. The analysis then runs, and if it yields a candidate while
			/// WasResolutionChangedOnLastUpdate is set, it is repeated to test for stability.
			/// Returns whether the runway is a candidate after all of that.
			/// </summary>
			public Boolean Update(Time expirationThreshold)
			{
				if (expirationThreshold > TimeOfLastUpdate)
				{
					_SetResolvedPhase(CandidatePhase.Unknown);
				}

                if (_Update())
                {
					if (WasResolutionChangedOnLastUpdate)
	                    _DetermineIfResolutionIsUnstable();
                }

                TimeOfLastUpdate = Time.ApplicationTime;

				return IsCandidate;
			}


			/// <summary>
			/// Declaration order matters, because IsCandidate treats every value after
			/// NotAssociated as a candidate.
			/// </summary>
			public enum CandidatePhase
			{
				Unknown,
				NotAssociated,
				Approaching,
				Overtop,
				Departing,
			}


            /// <summary>
            /// Reruns the analysis up to three more times while each run still yields a candidate,
            /// recording each new phase after the previous and resolved ones. A run that yields no
            /// candidate ends the loop and keeps that result. If the third rerun still yields a
            /// candidate, a warning lists the first three recorded phases and the phase is forced
            /// back to Unknown.
            /// </summary>
            private void _DetermineIfResolutionIsUnstable()
            {
	            bool isResolutionUnstable = true;
				var results = new List<CandidatePhase>();
				results.Add(PreviousPhase);		// previous
                results.Add(ResolvedPhase);		// last

                int tries = 0;
				while (isResolutionUnstable  &&  tries < 3)
	            {
					tries += 1;
					isResolutionUnstable = _Update();
		            if (isResolutionUnstable)
		            {	
			            results.Add(ResolvedPhase);			// new
					}
				}

                if (isResolutionUnstable)
                {
	                Log.WarnLimited("RunwayCandidateResult.Update() - produced Unstable result!: {0} <==> {1} <==> {2}", results[0], results[1], results[2]);
                    _SetResolvedPhase(CandidatePhase.Unknown);
                }
			}


			/// <summary>
			/// Values are weights ordered from farthest to nearest, so code compares ratings with
			/// &lt; and &gt;. _Undefined sits below all of them and marks a rating not yet computed
			/// in this pass.
			/// </summary>
			public enum ProximityRating
			{
				_Undefined		= -1,
				TooFar		= 0,
		        Far			= 1,
		        Medium		= 2,
		        Near		= 4,
		        Nearest		= 8
			}

			public struct ProximityResults
	        {
				public ProximityRating Rating;

				public Distance DistanceFromThreshold;
				public Boolean IsGettingCloser;
				public  Distance PreviousDistance;

		        public static Distance FarDistanceThreshold = Distance.FromNauticalMiles(10);
		        public static Distance MediumDistanceThreshold = Distance.FromNauticalMiles(2);
		        public static Distance NearDistanceThreshold = Distance.FromNauticalMiles(1);
		       public  static Distance NearestDistanceThreshold = Distance.FromNauticalMiles(0.5);

		        public override string ToString()
		        {
			        return "Proximity[" + DistanceFromThreshold.ToString() + " = " + Rating + "]";
		        }

	            /// <summary>
	            /// Records the new straight-line distance and buckets it: over 10 nm is TooFar,
	            /// over 2 nm Far, over 1 nm Medium, over 0.5 nm Near, and otherwise Nearest. Each
	            /// bound is exclusive, so both 1.5 nm and exactly 2 nm rate Medium. IsGettingCloser
	            /// compares against the value from the previous update, which is the default
	            /// Distance on the first call.
	            /// </summary>
	            public void Update(Distance newDistance)
		        {
			        IsGettingCloser = (newDistance < DistanceFromThreshold);
			        PreviousDistance = DistanceFromThreshold;
			        DistanceFromThreshold = newDistance;

			        if (DistanceFromThreshold > FarDistanceThreshold)
			        {
				        Rating = ProximityRating.TooFar;
				        return;
					}

			        if (DistanceFromThreshold > MediumDistanceThreshold)
			        {
				        Rating = ProximityRating.Far;
				        return;
			        }

                    if (DistanceFromThreshold > NearDistanceThreshold)
			        {
				        Rating = ProximityRating.Medium;
				        return;
			        }

                    if (DistanceFromThreshold > NearestDistanceThreshold)
			        {
				        Rating = ProximityRating.Near;
				        return;
			        }

			        Rating = ProximityRating.Nearest;
		        }
		    }

			/// <summary>
			/// Same weighting scheme as ProximityRating, from Worst to Best; comparisons such as
			/// &gt;= minHeadingRating depend on these numeric values.
			/// </summary>
			public enum AlignmentRating
			{
				_Undefined = -1,
				Worst = 0,
				Bad = 1,
				Medium = 2,
				Good = 4,
				Best = 8
			}


			public struct BearingAlignmentResults
			{
				public AlignmentRating Rating;

				public IntegerFloats.Scalar14 Alignment;
	            public Angle Skew;
	            public Boolean IsImproving;
				public IntegerFloats.Scalar14 PreviousAlignment;

                public static IntegerFloats.Scalar14 LowBearingAlignmentThreshold = new IntegerFloats.Scalar14 { Value = 0.8660254};             // cos(30)
				public static IntegerFloats.Scalar14 MediumBearingAlignmentThreshold = new IntegerFloats.Scalar14 { Value = 0.98}; // cos(11.5) 
                public static IntegerFloats.Scalar14 HighBearingAlignmentThreshold = new IntegerFloats.Scalar14 { Value = 0.99};   // cos(8)
                public static Angle GoodBearingSkewThreshold = Angle.FromDegrees(7.0);
                public static Angle BestBearingSkewThreshold = Angle.FromDegrees(3.5);


			    public override string ToString()
			    { 
				    return "BearingAlignment[" + Skew + " = " + Rating + "]";
			    }

				/// <summary>
				/// newAlignment is the cosine of the angle between the aircraft's line to the
				/// threshold and the centre line, as computed by the caller. Above cos 30° (about
				/// 0.866), the rating comes from the absolute angle between the course from the
				/// aircraft to runwayApex and the runway course: under 3.5° is Best, under 7° Good,
				/// and otherwise Medium. At or below cos 30°, the rating is Bad and Skew is pinned
				/// to 30°.
				/// </summary>
				public void Update(IntegerFloats.Scalar14 newAlignment, Coordinate airplaneLoc, Coordinate runwayApex, Angle runwayCourse)
		        {
			        Int32 change = newAlignment._Units - Alignment._Units;
			        PreviousAlignment = Alignment;
			        IsImproving = change > 0;
			        Alignment = newAlignment;

			        if (Alignment._Units > LowBearingAlignmentThreshold._Units)
			        {
						Distance distanceToApex;
						Angle courseToApex;
						Utilities.Geo.FindDistanceCourse(airplaneLoc, runwayApex, out distanceToApex, out courseToApex);
				        Skew = (courseToApex - runwayCourse);
						Skew.Normalize();
						// Skew is made non-negative after normalising, so offsets to the left and
						// to the right rate alike.
						if (Skew._BaseUnits < 0)
							Skew._BaseUnits *= -1;

						if (Skew < BestBearingSkewThreshold)
						{
							Rating = AlignmentRating.Best;
							return;
						}
				        if (Skew < GoodBearingSkewThreshold)
				        {
					        Rating = AlignmentRating.Good;
					        return;
				        }
					    Rating = AlignmentRating.Medium;
						return;
			        }

					Rating = AlignmentRating.Bad;
					Skew = Angle.FromDegrees(30);
		        }
	        }

			public struct GlideSlopeAlignmentResults
			{
				public AlignmentRating Rating;

				public IntegerFloats.Scalar10 CurrentGlideSlope;
                public static IntegerFloats.Scalar10 HighGlideSlopeSkewThreshold =		new IntegerFloats.Scalar10 { Value = 0.100 };
                public static IntegerFloats.Scalar10 MediumGlideSlopeSkewThreshold =		new IntegerFloats.Scalar10 { Value = 0.070 };
                public static IntegerFloats.Scalar10 LowGlideSlopeSkewThreshold =			new IntegerFloats.Scalar10 { Value = 0.050 };
                public static IntegerFloats.Scalar10 LowestGlideSlopeSkewThreshold =		new IntegerFloats.Scalar10 { Value = 0.035 };
                public static IntegerFloats.Scalar10 MaxGlideAngleToRunwayEnd =			new IntegerFloats.Scalar10 { Value = 0.120 };
                
                public IntegerFloats.Scalar10 GlideSlopeRequiredForRunwayEnd;

	            public IntegerFloats.Scalar10 Skew;
	            public IntegerFloats.Scalar10 PreviousSkew;
	            public Boolean IsImproving;


			    public override string ToString()
			    { 
				    return "GlideSlope[" + Skew + " = " + Rating + "]";
			    }

				/// <summary>
				/// Skew is how far the aircraft's current glide slope exceeds the value needed to
				/// reach the far runway end, with any shortfall clamped to zero. Above 0.100 is
				/// Worst, above 0.070 Bad, above 0.050 Medium, above 0.035 Good, and otherwise
				/// Best. For example, a required value of -0.05 and a current value of 0.03 give a
				/// skew of 0.08, which rates Bad.
				/// </summary>
				public void Update(IntegerFloats.Scalar10 currentSlideSlope, IntegerFloats.Scalar10 glideSlopeToRunwayEnd)
		        {
					CurrentGlideSlope = currentSlideSlope;
					GlideSlopeRequiredForRunwayEnd = glideSlopeToRunwayEnd;

					var glideSlopeSkew = new IntegerFloats.Scalar10 { _Units = (currentSlideSlope._Units - glideSlopeToRunwayEnd._Units) };
					if (glideSlopeSkew._Units < 0)
						glideSlopeSkew._Units = 0;

					IsImproving = (glideSlopeSkew._Units < PreviousSkew._Units);
					PreviousSkew = Skew;
					Skew = glideSlopeSkew;

			        if (Skew._Units > HighGlideSlopeSkewThreshold._Units)
			        {
				        Rating = AlignmentRating.Worst;
				        return;
			        }

			        if (Skew._Units > MediumGlideSlopeSkewThreshold._Units)
			        {
				        Rating = AlignmentRating.Bad;
				        return;
			        }

			        if (Skew._Units > LowGlideSlopeSkewThreshold._Units)
			        {
				        Rating = AlignmentRating.Medium;
				        return;
			        }

			        if (Skew._Units > LowestGlideSlopeSkewThreshold._Units)
			        {
				        Rating = AlignmentRating.Good;
				        return;
			        }
					
			        Rating = AlignmentRating.Best;
		        }
	        }


			public struct HeadingAlignmentResults
			{
				public AlignmentRating Rating;

				public Angle Skew;

				public Angle PreviousSkew;
				public Boolean IsImproving;

				public static Angle HighHeadingSkewThreshold = Angle.FromDegrees(25.0);
				public static Angle MediumHeadingSkewThreshold = Angle.FromDegrees(15.0);
				public static Angle LowHeadingSkewThreshold = Angle.FromDegrees(10.0);
				public static Angle LowestHeadingSkewThreshold = Angle.FromDegrees(5.0);


			    public override string ToString()
			    { 
				    return "HeadingAlignment[" + Skew + " = " + Rating + "]";
			    }

				/// <summary>
				/// Callers pass a non-negative angle. Over 25° is Worst, over 15° Bad, over 10°
				/// Medium, over 5° Good, and otherwise Best, so 12° rates Medium and exactly 5°
				/// rates Best. IsImproving is true when the skew has shrunk since the previous
				/// update.
				/// </summary>
				public void Update(Angle newSkew)
				{
					Angle changeInSkew = Angle.FromBaseUnits(newSkew.BaseUnits - Skew.BaseUnits);
					IsImproving = changeInSkew.BaseUnits < 0;

					Skew = newSkew;

					if (Skew > HighHeadingSkewThreshold) 
					{
						Rating = AlignmentRating.Worst;
						return;
					}

					if (Skew > MediumHeadingSkewThreshold) 
					{
						Rating = AlignmentRating.Bad;
						return;
					}
					
					if (Skew > LowHeadingSkewThreshold) 
					{
						Rating = AlignmentRating.Medium;
						return;
					}
					
					if (Skew > LowestHeadingSkewThreshold) 
					{
						Rating = AlignmentRating.Good;
						return;
					}

					Rating = AlignmentRating.Best;
				}
			}


			/// <summary>
			/// Marks every rating undefined at the start of each pass. The helpers below compute a
			/// rating only while it is still undefined, so each rating is computed at most once per
			/// pass, even when several analysis branches ask for it.
			/// </summary>
			private void _Reset()
			{
				Proximity.Rating = ProximityRating._Undefined;
				BearingAlignment.Rating = AlignmentRating._Undefined;
				LandingHeadingAlignment.Rating = AlignmentRating._Undefined;
				TakeoffHeadingAlignment.Rating = AlignmentRating._Undefined;
				GlideSlopeAlignment.Rating = AlignmentRating._Undefined;
				_distanceFromPathUnitsSquared = -1;
			}

	        /// <summary>
	        /// One full evaluation: reads the current aircraft, takes its altitude above the
	        /// starting end's elevation, projects its position onto the extended centre line,
	        /// measures the squared lateral distance, and classifies the phase. Returns whether the
	        /// new phase is a candidate.
	        /// </summary>
	        private Boolean _Update()
	        {
		        _Reset();

				_airplane = CurrentState.Aircraft;
				RelativeAltitude = Altitude.FromFeet(_airplane.Altitude.Feet - Runway.StartingEnd.Elevation);

                // The returned fraction is compared with the normalized runway start and end built
                // in CreatePair, where the runway occupies the middle of the extended line.
                _projectedPathLocation = Runway.DFL.FindNormalizedDistanceFromStartLocation(_airplane.Location, out _closestPathPoint);

				_FindDistanceFromPath_UnitsSquared();

				CandidatePhase newPhase = _Analyze();

				if (newPhase != ResolvedPhase)
					_SetResolvedPhase(newPhase);

				TimeOfLastUpdate = Time.ApplicationTime;

				return IsCandidate;
	        }

			/// <summary>
			/// Splits the extended line into three zones. With a 6,000 ft runway and the 5 nm
			/// extension (about 30,380 ft on each side), the line is about 66,760 ft long, the
			/// runway spans roughly 0.455 to 0.545, and the 0.5 nm visual margin moves the first
			/// bound to about 0.41. Positions before that bound get the approach analysis,
			/// positions up to the runway end get the overtop analysis, and anything past the end
			/// is not associated with this direction.
			/// </summary>
			private CandidatePhase _Analyze()
			{
				if (_projectedPathLocation._Units < Runway.NormalizedDistanceToRunwayVisualStart._Units)
				{
					return _Analyze_BeyondRunwayThreshold();
				}

				if (_projectedPathLocation._Units < Runway.NormalizedDistanceToRunwayEnd._Units)
				{
					return _Analyze_OvertopRunway();
				}

				return CandidatePhase.NotAssociated;
			}

			/// <summary>
			/// The looser at-end limit applies everywhere in this zone, and the tighter overtop
			/// limit applies only once past the runway start, so the stretch between the visual
			/// start and the runway start uses the looser limit. Bearing, glide slope and proximity
			/// are set to fixed values, because only heading is judged here.
			/// </summary>
			private CandidatePhase _Analyze_OvertopRunway()
			{
				if (_distanceFromPathUnitsSquared > MaxDistanceFromPathAtRunwayEnd_UnitsSquared)
				{
                    return CandidatePhase.NotAssociated;
				}

				if ((_projectedPathLocation._Units > Runway.NormalizedDistanceToRunwayStart._Units) && (_distanceFromPathUnitsSquared > MaxDistanceFromPathOvertopRunway_UnitsSquared))
				{
					return CandidatePhase.NotAssociated;
				}

                BearingAlignment.Rating = AlignmentRating.Good;
                GlideSlopeAlignment.Rating = AlignmentRating.Good;
				Proximity.Rating = ProximityRating.Nearest;

				_UpdateHeadingAlignment();
				// The aircraft must line up with at least one of the two directions. In
				// Takeoff_Low, any landing-direction heading better than Worst rejects, and in
				// Landing_Low, any takeoff-direction heading better than Worst rejects.
				if ((LandingHeadingAlignment.Rating == AlignmentRating.Worst) && (TakeoffHeadingAlignment.Rating == AlignmentRating.Worst))
				{
					return CandidatePhase.NotAssociated;
				}
				if ((_airplane.FlightPhase == FlightPhase.Takeoff_Low) && (LandingHeadingAlignment.Rating > AlignmentRating.Worst))
				{
					return CandidatePhase.NotAssociated;
				}
				if ((_airplane.FlightPhase == FlightPhase.Landing_Low) && (TakeoffHeadingAlignment.Rating > AlignmentRating.Worst))
				{
					return CandidatePhase.NotAssociated;
				}

				return CandidatePhase.Overtop;
			}


			/// <summary>
			/// Judges an aircraft before the runway. Thresholds are relaxed once the phase is
			/// already Approaching: bearing needs Good instead of Best, glide slope needs Bad
			/// instead of Medium, and any landing heading passes. Because every computed landing
			/// heading rates at least Worst, an aircraft that was already approaching never reaches
			/// the Departing branch.
			/// </summary>
			private CandidatePhase _Analyze_BeyondRunwayThreshold()
			{
				Boolean wasApproaching = (ResolvedPhase == CandidatePhase.Approaching);

				_FindDistanceFromPath();
				_UpateProximityResult();

				if (Proximity.Rating <= ProximityRating.TooFar)
				{
					return CandidatePhase.NotAssociated;
				}

				// The along-line distance must be at least three quarters of the straight-line
				// distance, which is roughly within 41° of the centre line. For example, a
				// straight-line distance of 4,000 ft gives a 3,000 ft tolerance, so a projected
				// 2,800 ft is rejected.
				Distance tollerance = Distance.FromFeet(Proximity.DistanceFromThreshold.Feet - (Proximity.DistanceFromThreshold.Feet / 4));
				if (_projectedDistFromThreshold < tollerance)	// must be near the runway now (if craft is getting closer and closer to the runway)
				{
					BearingAlignment.Rating = AlignmentRating.Worst;

					return CandidatePhase.NotAssociated;
				}

				_UpdateBearingAlignment();
				AlignmentRating minBearingRating = (wasApproaching ? AlignmentRating.Good : AlignmentRating.Best);
				if (BearingAlignment.Rating < minBearingRating)
				{
					return CandidatePhase.NotAssociated;
				}

				_UpdateHeadingAlignment();
				AlignmentRating minHeadingRating = (wasApproaching ? AlignmentRating.Worst : AlignmentRating.Medium);
				if (LandingHeadingAlignment.Rating >= minHeadingRating)
				{
					// probably going to end up being an approach...
					_UpdateGlideSlopeAlignment();
					AlignmentRating minGlideRating = (wasApproaching ? AlignmentRating.Bad : AlignmentRating.Medium);
					if (GlideSlopeAlignment.Rating < minGlideRating)
					{
						return CandidatePhase.NotAssociated;
					}

					return CandidatePhase.Approaching;
				}

				// Departing needs a takeoff heading strictly better than the minimum, so when the
				// aircraft was not already approaching, only Good or Best qualifies.
				if (TakeoffHeadingAlignment.Rating > minHeadingRating)
				{
					return CandidatePhase.Departing;
				}

				return CandidatePhase.NotAssociated;
			}

			private void _FindDistanceFromPath_UnitsSquared()
			{
				_distanceFromPathUnitsSquared = Utilities.Geo.FindDistance_SquaredUnits(_airplane.Location, _closestPathPoint);
			}

			/// <summary>
			/// Converts the squared lateral distance into a distance from the runway edge: half the
			/// width is subtracted, and a position inside the edges gives 0.
			/// </summary>
			private void _FindDistanceFromPath()
			{
				if (_distanceFromPathUnitsSquared < 0) _FindDistanceFromPath_UnitsSquared();
				_distanceFromPath = Utilities.Geo.Convert_DistanceSquaredUnits_ToDistance(_distanceFromPathUnitsSquared);
				_distanceFromPath -= Runway.HalfWidth;
				if (_distanceFromPath.Feet < 0)
					_distanceFromPath.Feet = 0;
			}

			/// <summary>
			/// Fills Proximity once per pass. _projectedDistFromThreshold is the along-line
			/// distance back to the runway start, converted from normalized units using
			/// DistancePerNormalizedUnit in quarter feet. The rating itself uses the straight
			/// surface distance to StartLocation.
			/// </summary>
			private void _UpateProximityResult()
			{
				if (Proximity.Rating != ProximityRating._Undefined) return;

				var distanceFromThresholdUnits = new IntegerFloats.Scalar10 { _Units = Runway.NormalizedDistanceToRunwayStart._Units - _projectedPathLocation._Units };

				_projectedDistFromThreshold = Distance.FromQuarterFeet(Runway.DistancePerNormalizedUnit.QuarterFeet * distanceFromThresholdUnits._Units);
				Distance surfaceDistance = Utilities.Geo.FindDistance(_airplane.Location, Runway.StartLocation, false);
				Proximity.Update(surfaceDistance);
			}

			/// <summary>
			/// The landing skew is the absolute angle between the aircraft's course and this
			/// direction's true angle. A course 5° off rates Best, since only more than 5° drops to
			/// Good, and the takeoff rating is then set to Worst without being computed. Only when
			/// the landing rating is Worst is the skew turned by 180° and rated as the takeoff
			/// alignment.
			/// </summary>
			private void _UpdateHeadingAlignment()
			{
				if (LandingHeadingAlignment.Rating != AlignmentRating._Undefined) return;

				// The skew is normalized before the absolute value is taken, so courses on either
				// side of north compare correctly.
				Angle skew = (_airplane.Course - Runway.TrueAngle);
				skew.Normalize();
				if (skew._BaseUnits < 0)
					skew._BaseUnits *= -1;
				LandingHeadingAlignment.Update(skew);

                if (LandingHeadingAlignment.Rating > AlignmentRating.Worst)
                {
                    TakeoffHeadingAlignment.Rating = AlignmentRating.Worst;                 // takeoff is the reciprocal of landing, and thus is by definition a bad heading if landing is a good heading
					return;
				}


				Angle reciprocalSkew = skew + Angle.FromDegrees(180);
				reciprocalSkew.Normalize();
				if (reciprocalSkew._BaseUnits < 0)
					reciprocalSkew._BaseUnits *= -1;
				TakeoffHeadingAlignment.Update(reciprocalSkew);
			}

            /// <summary>
            /// Uses the ratio of along-line distance to straight-line distance as the alignment
            /// cosine. For example, 3,900 ft over 4,000 ft gives 0.975, which clears cos 30°, so
            /// the skew toward ExtendedAngleApex decides the rating. Both distances come from
            /// _UpateProximityResult, which must have run earlier in this pass.
            /// </summary>
            private void _UpdateBearingAlignment()
			{
				if (BearingAlignment.Rating != AlignmentRating._Undefined) return;

				if (LandingHeadingAlignment.Rating == AlignmentRating._Undefined)	// too expensive to do just to determine this... but it sure is nice to only consider the runway in a single direction
					_UpdateHeadingAlignment(); 

				IntegerFloats.Scalar14 alignment = new IntegerFloats.Scalar14 { _Units = _projectedDistFromThreshold.Feet * IntegerFloats.Scalar14._UnitsPerOne / Proximity.DistanceFromThreshold.Feet };

				BearingAlignment.Update(alignment, _airplane.Location, Runway.ExtendedAngleApex, Runway.TrueAngle);

			}

			/// <summary>
			/// Measures the distance still to cover to the far runway end and derives the slope
			/// needed to lose RelativeAltitude over it; 600 ft above the starting end with 12,000
			/// ft to go gives -0.05. The aircraft's reported GlideSlope is then rated against that
			/// value.
			/// </summary>
			private void _UpdateGlideSlopeAlignment()
			{
				if (GlideSlopeAlignment.Rating != AlignmentRating._Undefined) return;

				var touchdownDistUnits = new IntegerFloats.Scalar10 {_Units = Runway.NormalizedDistanceToRunwayEnd._Units - _projectedPathLocation._Units };
				Distance touchdownDist = Distance.FromQuarterFeet(Runway.DistancePerNormalizedUnit.QuarterFeet * touchdownDistUnits._Units);

				IntegerFloats.Scalar10 airplaneGlideSlope = new IntegerFloats.Scalar10 { _Units = -RelativeAltitude.Feet * IntegerFloats.Scalar10._UnitsPerOne / touchdownDist.Feet };
				GlideSlopeAlignment.Update(_airplane.GlideSlope, airplaneGlideSlope);
			}


			/// <summary>
			/// PreviousPhase changes only when the phase actually changes, so it always holds the
			/// last different phase.
			/// </summary>
			private void _SetResolvedPhase(CandidatePhase  newPhase)
			{
				if (ResolvedPhase != newPhase)
				{
					PreviousPhase = ResolvedPhase;
					ResolvedPhase = newPhase;
				}
			}
		}

		public enum RunwayDirection :byte
		{
			BaseToReciprocal,
			ReciprocalToBase
		}


		/// <summary>
		/// One landing direction of a runway, with geometry fixed at construction; the pair must be
		/// rebuilt through ResetDirectionalRunways to reflect changed runway data.
		/// </summary>
		public class DirectionalRunway
		{
			public bool IsCurrentlyVisibleOnMap;

            public readonly string ID;
			public readonly AirportRunway Runway;
			public readonly RunwayDirection Direction;

			/// <summary>
			/// Bearing from this direction's start point to the opposite direction's start point.
			/// </summary>
			public readonly Angle TrueAngle;
			/// <summary>
			/// The threshold when both ends have one, otherwise the end location.
			/// </summary>
			public readonly Coordinate StartLocation;

			public readonly Coordinate ExtendedAngleApex;

			public readonly MathUtil.DistanceFromLineCalculator DFL;

			public readonly IntegerFloats.Scalar10 NormalizedDistanceToRunwayStart;
			public readonly IntegerFloats.Scalar10 NormalizedDistanceToRunwayEnd;
			/// <summary>
			/// The visual bounds widen the runway span by VisualDistance on each side, in
			/// normalized units.
			/// </summary>
			public readonly IntegerFloats.Scalar10 NormalizedDistanceToRunwayVisualStart;
			public readonly IntegerFloats.Scalar10 NormalizedDistanceToRunwayVisualEnd;
			public readonly Distance DistancePerNormalizedUnit;
			public readonly Distance HalfWidth;

			public readonly Bool3 HasRightTraffic;

			public static Distance VisualDistance = Distance.FromNauticalMiles(0.5);

			/// <summary>
			/// Builds both directions from one shared line, so their normalized values match.
			/// Thresholds serve as start points when both ends have one; otherwise both end
			/// locations are used. Each start is pushed outward by ExtendedRunwayLength, and the
			/// total used for normalizing is runway.Length plus two extensions, not the measured
			/// distance between the starts. The reciprocal direction uses the inverse of the base
			/// line with the same normalized values.
			/// </summary>
			public static void CreatePair(AirportRunway runway, out DirectionalRunway baseRunway, out DirectionalRunway reciprocalRunway)
			{
				var baseStart = runway.BaseEnd.Threshold;
				var reciprocalStart = runway.ReciprocalEnd.Threshold;

				if (baseStart.IsNull || reciprocalStart.IsNull)
				{
					baseStart = runway.BaseEnd.Location;
					reciprocalStart = runway.ReciprocalEnd.Location;
				}

				Angle baseBearing_degrees;
				Distance dummy;
				Utilities.Geo.FindDistanceCourse(baseStart, reciprocalStart, out dummy, out baseBearing_degrees);
				Angle reciprocalBearing_degrees = baseBearing_degrees;
				reciprocalBearing_degrees.AddDegrees(180);

				Coordinate baseStartWithExtension = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(baseStart, runway.ExtendedRunwayLength, reciprocalBearing_degrees);
				Coordinate reciprocalStartWithExtension = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(reciprocalStart, runway.ExtendedRunwayLength, baseBearing_degrees);

				Distance extendedRunwayLength = runway.Length + runway.ExtendedRunwayLength + runway.ExtendedRunwayLength;

				// Example: a 5 nm extension (about 30,380 ft) on a 6,000 ft runway gives a total
				// of about 66,760 ft and a normalized start of about 0.455. The end is 1 minus
				// that, about 0.545, which keeps the two margins equal.
				double normalizedRunwayStart_unitsDouble = runway.ExtendedRunwayLength.FeetDouble / extendedRunwayLength.Feet;
				IntegerFloats.Scalar10 normalizedRunwayStart = new IntegerFloats.Scalar10 { Value = normalizedRunwayStart_unitsDouble };
				int normalizedRunwayEnd_units = IntegerFloats.Scalar10._UnitsPerOne - normalizedRunwayStart._Units;
				IntegerFloats.Scalar10 normalizedRunwayEnd = new IntegerFloats.Scalar10 { _Units = normalizedRunwayEnd_units };

				// Feet per normalized unit, computed in quarter feet with half a unit added before
				// dividing, so the result rounds to the nearest value.
				Distance distPerNormalizedUnit = Distance.FromQuarterFeet((extendedRunwayLength.QuarterFeet + (IntegerFloats.Scalar10._UnitsPerOne / 2)) / IntegerFloats.Scalar10._UnitsPerOne);
				IntegerFloats.Scalar10 normalizedVisualDistance = new IntegerFloats.Scalar10 { _Units = (VisualDistance._QuarterFeet * IntegerFloats.Scalar10._UnitsPerOne) / extendedRunwayLength._QuarterFeet };
				Distance halfWidth = Distance.FromQuarterFeet(runway.Width.QuarterFeet / 2);

				var baseDFL = new MathUtil.DistanceFromLineCalculator(baseStartWithExtension, reciprocalStartWithExtension, Coordinate1.FromMinutes(10), true);
				var reciprocalDFL = MathUtil.DistanceFromLineCalculator.InverseOf(baseDFL);

				baseRunway = new DirectionalRunway(runway, RunwayDirection.BaseToReciprocal, runway.BaseEnd.ID, baseBearing_degrees, baseStart, baseDFL, normalizedRunwayStart, normalizedRunwayEnd, distPerNormalizedUnit, halfWidth, normalizedVisualDistance, runway.BaseEnd.HasRightTraffic);
				reciprocalRunway = new DirectionalRunway(runway, RunwayDirection.ReciprocalToBase, runway.ReciprocalEnd.ID, reciprocalBearing_degrees, reciprocalStart, reciprocalDFL, normalizedRunwayStart, normalizedRunwayEnd, distPerNormalizedUnit, halfWidth, normalizedVisualDistance, runway.ReciprocalEnd.HasRightTraffic);
			}

			private DirectionalRunway(AirportRunway runway, RunwayDirection direction, string id, Angle trueAngle, Coordinate startLocation, MathUtil.DistanceFromLineCalculator dfl, IntegerFloats.Scalar10 normalizedDistanceToRunwayStart, IntegerFloats.Scalar10 normalizedDistanceToRunwayEnd, Distance distPerNormalizedUnit, Distance halfWidth, IntegerFloats.Scalar10 normalizedVisualDistance, Bool3 hasRightTraffic)
			{
				Runway = runway;
				Direction = direction;
				ID = id;
				TrueAngle = trueAngle;
				StartLocation = startLocation;
				DFL = dfl;
				NormalizedDistanceToRunwayStart = normalizedDistanceToRunwayStart;
				NormalizedDistanceToRunwayEnd = normalizedDistanceToRunwayEnd;
				NormalizedDistanceToRunwayVisualStart = NormalizedDistanceToRunwayStart;
				NormalizedDistanceToRunwayVisualStart._Units -= normalizedVisualDistance._Units;
				NormalizedDistanceToRunwayVisualEnd = NormalizedDistanceToRunwayEnd;
				NormalizedDistanceToRunwayVisualEnd._Units += normalizedVisualDistance._Units;
				DistancePerNormalizedUnit = distPerNormalizedUnit;
				HalfWidth = halfWidth;

				// The apex lies twenty half-widths (ten runway widths) past the start along the
				// true angle, so for a 150 ft wide runway it is 1,500 ft in. Bearing skew is
				// measured toward this point.
				Distance extensionFactor = Distance.FromQuarterFeet(halfWidth._QuarterFeet * 10 * 2);
				ExtendedAngleApex = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(startLocation, extensionFactor, trueAngle);

				HasRightTraffic = hasRightTraffic;
			}


			public override string ToString()
			{
				return "Runway(" + ID + ", " + TrueAngle + ", " + StartLocation + ")";
			}

			/// <summary>
			/// Any direction value other than BaseToReciprocal maps to the reciprocal end.
			/// </summary>
			public RunwayEndInfo StartingEnd
			{
				get
				{
					switch (Direction)
					{
						case RunwayDirection.BaseToReciprocal:
							return Runway.BaseEnd;

						case RunwayDirection.ReciprocalToBase:
						default:
							return Runway.ReciprocalEnd;
					}
				}
			}

			public RunwayEndInfo OppositeEnd
			{
				get
				{
					switch (Direction)
					{
						case RunwayDirection.BaseToReciprocal:
							return Runway.ReciprocalEnd;

						case RunwayDirection.ReciprocalToBase:
						default:
							return Runway.BaseEnd;
					}
				}
			}

			/// <summary>
			/// Returns DFL's start point; for the base direction, that is the point
			/// ExtendedRunwayLength behind its start.
			/// </summary>
			public Coordinate ExtendedRunwayStart
			{
				get { return DFL.LineStart; }
			}
			
			/// <summary>
			/// Created on first access and kept until ClearCandidateResult, so phase history
			/// carries over between updates.
			/// </summary>
			public RunwayCandidateResult CandidateResult
			{
				get
				{
					if (_candidateResult == null)
					{
						_candidateResult = new RunwayCandidateResult(this);
					}
					return _candidateResult;
				}
			}

			/// <summary>
			/// The next CandidateResult access then starts over with no phase history.
			/// </summary>
			public void ClearCandidateResult()
			{
				_candidateResult = null;
			}

            public RunwayCandidateResult _candidateResult;

            public bool IsHighlighted { get; internal set; }

            /// <summary>
            /// Compares by value rather than by reference: ID, true angle, start location and
            /// airport code must all match. A pair rebuilt from unchanged data therefore compares
            /// equal to the old one.
            /// </summary>
            public bool IsEqualTo(DirectionalRunway dr)
            {
                if(ID == dr.ID && TrueAngle == dr.TrueAngle && StartLocation.IsEqualTo(dr.StartLocation) && Runway.AirportCode == dr.Runway.AirportCode)
                {
                    return true;
                }
                return false;
            }
        }


	    /// <summary>
	    /// Lighter runway summary with two separate binary layouts, BinSerialize/BinDeserialize and
	    /// Serialize/Deserialize; data written by one pair must be read by the same pair.
	    /// </summary>
	    public class Info : Utilities.IBinSerializable, IHasByteSize
	    {
		    public Coordinate ReciprocalEndRunwayStart;
		    public Coordinate BaseEndRunwayStart;
		    public Distance Length;
		    public Distance Width;
		    public string ReciprocalEndID;
		    public string BaseEndID;

		    /// <summary>
		    /// Estimates size as 24 bytes for the fixed fields plus the size of both ID strings.
		    /// </summary>
		    Int64 IHasByteSize.GetByteSize()
		    {
				return ByteSize.CalculateSize(this
									 , 24
									 + ByteSize.OfString(this.ReciprocalEndID)
									 + ByteSize.OfString(this.BaseEndID));
		    }

		    /// <summary>
		    /// Reads a presence flag before each coordinate and leaves an absent coordinate as
		    /// Coordinate.Null, then reads Int32 length and width in feet and the two IDs.
		    /// </summary>
		    public void BinDeserialize(BinaryReader reader)
		    {
			    if (reader.ReadBoolean())
			    {
					this.ReciprocalEndRunwayStart = Coordinate.Null;
					ReciprocalEndRunwayStart.BinDeserialize(reader);
			    }
			    else
				    this.ReciprocalEndRunwayStart = Coordinate.Null;

			    if (reader.ReadBoolean())
			    {
					this.BaseEndRunwayStart = Coordinate.Null;
					BaseEndRunwayStart.BinDeserialize(reader);
			    }
			    else
				    this.BaseEndRunwayStart = Coordinate.Null;

			    this.Length = Distance.FromFeet(reader.ReadInt32());
			    this.Width = Distance.FromFeet(reader.ReadInt32());
			    this.ReciprocalEndID = reader.ReadString();
			    this.BaseEndID = reader.ReadString();
		    }


		    /// <summary>
		    /// BinDeserialize reads the length and width written here back as Int32 values, in this
		    /// order.
		    /// </summary>
		    public void BinSerialize(BinaryWriter writer)
		    {
				Utilities.BinSerializer.AddObject(this.ReciprocalEndRunwayStart, writer);
				Utilities.BinSerializer.AddObject(this.BaseEndRunwayStart, writer);
			    writer.Write(this.Length.Feet);
			    writer.Write(this.Width.Feet);
			    writer.Write(this.ReciprocalEndID);
			    writer.Write(this.BaseEndID);
		    }

		    /// <summary>
		    /// One flag covers both coordinates: when it is set, both are read, even if only one
		    /// was valid when written. Length and width are UInt16 feet.
		    /// </summary>
		    public static Info Deserialize(BinaryReader reader)
		    {
			    Info info = new AirportRunway.Info();

			    bool hasData = reader.ReadBoolean();
			    if (hasData)
			    {
				    info.ReciprocalEndRunwayStart = Coordinate.FromDeserialization(reader);
				    info.BaseEndRunwayStart = Coordinate.FromDeserialization(reader);
			    }
			    else
			    {
				    info.ReciprocalEndRunwayStart = Coordinate.Null;
				    info.BaseEndRunwayStart = Coordinate.Null;
			    }
			    info.Length = Distance.FromFeet(reader.ReadUInt16());
			    info.Width = Distance.FromFeet(reader.ReadUInt16());
			    info.ReciprocalEndID = reader.ReadString();
			    info.BaseEndID = reader.ReadString();

			    return info;
		    }

		    public void Serialize(BinaryWriter writer)
		    {
			    // Both coordinates are written if either one is valid, because the reader takes
			    // them as a pair. Length and width are clamped to 0..65,535 ft, so 70,000 ft is
			    // stored as 65,535.
			    bool hasData = ReciprocalEndRunwayStart.IsValid || BaseEndRunwayStart.IsValid;
			    writer.Write(hasData);
			    if (hasData)
			    {
				    ReciprocalEndRunwayStart.SerializeBaseUnits(writer);
				    BaseEndRunwayStart.SerializeBaseUnits(writer);
			    }

			    UInt16 length = (UInt16)MathUtil.Clamp(Length.Feet, 0, UInt16.MaxValue);
			    UInt16 width = (UInt16)MathUtil.Clamp(Width.Feet, 0, UInt16.MaxValue);
			    writer.Write(length);
			    writer.Write(width);
			    writer.Write(ReciprocalEndID);
			    writer.Write(BaseEndID);
			}
	    }


		/// <summary>
		/// Data for one runway end; its fields match the end blocks written by
		/// AirportRunway.Serialize, and the text helpers turn stored codes into display strings.
		/// </summary>
		public class RunwayEndInfo
		{
			/// <summary>
			/// Shared by every instance; ControllingObjectText clears it and builds its text inside
			/// Lock.Execute on this same object.
			/// </summary>
			private static StringBuilder s_TextBuilder = new StringBuilder();

			public AirportRunway RunwayInfo;
			public Airport.Header AirportInfo;
			

			public Coordinate Location;
			public Coordinate Touchdown;
			public Coordinate Threshold;

			public string ID;
			public string TrueAlignment;
			public Airport.ILS_Type ILSType;
			public Bool3 HasRightTraffic;

			public string MarkingsType;
			public string MarkingsCondition;
			public int Elevation;

			public int ThresholdCrossingHeight;
			public int ThresholdLength;
			public int TouchdownElevation;

			public string VisualGlideSlopeIndicators;
			public string VisualRangeEquipment;
			public Bool3 HasVisibilityEquipment;
			public string ApproachLightSystem;
			public Bool3 HasEndIDLights;
			public Bool3 HasCenterlineLights;
			public Bool3 HasTouchdownLights;

			public string ControllingObjectDescription;
			public string ControllingObjectMarklighted;
			public string ControllingObjectCategory;
			public int ControllingObjectClearanceSlope;
			public int ControllingObjectHeight;
			public int ControllingObjectDistanceFromRunway;
			public int ControllingObjectCenterlineOffset;

			public int EndGradient;

			public RunwayEndInfo(AirportRunway runwayInfo, Airport.Header airportInfo)
			{
				this.RunwayInfo = runwayInfo;
				this.AirportInfo = airportInfo;
			}

		    public override string ToString()
		    {
			    return "End<" + this.ID + ", " + Location + ">";
		    }

		    private string _GetMarkingsTypeText()
			{
				switch(MarkingsType){
					case "PIR": return "Precision";
					case "NPI": return "Non-precision";
					case "BSC": return "Basic";
					case "NRS": return "Numbers Only";
					case "NSTD": return "Non-standard";
					case "BUOY": return "Bouys";
					case "STOL": return "STOL";
					case "NONE": return "None";
					default: return "Unknown";
				}
			}


			private string _GetMarkingsConditionText()
			{
				switch(MarkingsCondition){
				case "G": return ", good cond.";
				case "F": return ", fair cond.";
				case "P": return ", poor cond.";
				default: return "";
				}
			}

			/// <summary>
			/// Joins the type and condition texts, so "PIR" and "G" give "Precision, good cond.";
			/// an unknown condition adds nothing.
			/// </summary>
			public string MarkingsText()
			{
				return _GetMarkingsTypeText() + _GetMarkingsConditionText();
			}


			/// <summary>
			/// Zero or negative lengths show as "None"; any other value is shown in feet, such as
			/// "300 ft".
			/// </summary>
			public string ThresholdLengthStr
			{  
				get
				{
					if (ThresholdLength <= 0) 
						return "None"; 
					
					return ThresholdLength + " ft";
				}
			}

			/// <summary>
			/// Builds a sentence about the controlling obstacle, or "None" when the description is
			/// empty or the height is 0. For example, TREES, 50 ft high, 1,200 ft out, offset -200,
			/// slope 20 and "ML" give "Trees: 50 ft high, 1,200 ft from runway end, 200 ft to the
			/// left (on approach).Clearance slope is 20:1. Object is marked and lighted." The
			/// result is copied out of the shared builder inside the locked block.
			/// </summary>
			public string ControllingObjectText()
			{
				string result = "";
				Lock.Execute(s_TextBuilder
							, "AirportRW.ControllingObjectText"
							, () => {
								var textBuilder = s_TextBuilder;
								textBuilder.Length = 0;

								if (ControllingObjectDescription == string.Empty  ||  ControllingObjectHeight == 0)
								{
								    textBuilder.Append("None");
								}
								else
								{
									textBuilder.Append( GetControllingObjectDescriptionText(ControllingObjectDescription)+ ": " );
									textBuilder.Append( ControllingObjectHeight + " ft high, "  );
									textBuilder.Append( ControllingObjectDistanceFromRunway.ToString("#,###") + " ft from runway end, "  );

									if (ControllingObjectCenterlineOffset == 0)
									{
										textBuilder.Append("on the centerline.");
									}
									else
									{
										// Negative offsets are to the left and positive offsets to
										// the right. The "#,###" format prints nothing for a zero
										// distance, and its group separator follows the current
										// culture.
										textBuilder.Append(Math.Abs(ControllingObjectCenterlineOffset).ToString("#,###") + " ft to the ");
										textBuilder.Append(ControllingObjectCenterlineOffset < 0 ? "left" : "right");
										textBuilder.Append(" (on approach).");
									}

									textBuilder.Append("Clearance slope is " + ControllingObjectClearanceSlope + ":1. ");

									switch (ControllingObjectMarklighted)
									{
										case "M": textBuilder.Append("Object is marked (but not lighted)."); break;
										case "L": textBuilder.Append("Object is lighted."); break;
										case "ML": textBuilder.Append("Object is marked and lighted."); break;
										default: textBuilder.Append("Object is not marked or lighted."); break;
									}
				                }

								result = textBuilder.ToString();
							}
							, 300);
				return result;
			}
			
			private string _GetControllingObjectMarklightedText()
			{
				switch(ControllingObjectMarklighted){
				case "M": return "Object is marked (but not lighted).";
				case "L": return "Object is lighted.";
				case "ML": return "Object is marked and lighted.";

			    default: return "Object is not marked or lighted.";
				}
			}

			/// <summary>
			/// Unrecognised codes are returned unchanged, so the raw value is still shown.
			/// </summary>
			public string GetControllingObjectDescriptionText(string raw){
				switch(raw){
				case "BLDGS": return "Buildings";
				case "ANT": return "Antenna";
				case "RR": return "Rail Road";
				case "TOWER": return "Tower";
				case "GND": return "Ground";
				case "BRUSH": return "Bush";
				case "PLINES": return "Power Lines";
				case "HILL": return "Hill";
				case "POLE": return "Pole";
				case "BLDG": return "Building";
				case "FENCE": return "Fence";
				case "TREE": return "Tree";
				case "ROAD": return "Road";
				case "PLINE": return "Power Line";
				case "TREES": return "Trees";
				default: return raw;
				}
			}

			/// <summary>
			/// An empty code means no indicators and shows "None"; a null or unrecognised code
			/// shows "Unknown".
			/// </summary>
			public string VisualGlideSlopeText()
			{
				switch(VisualGlideSlopeIndicators){
					case "V4L": 	return "4 box VASI, left side";
					case "VAS": 	return "non-specific VASI";
					case "P4R": 	return "4 light PAPI, right side";
					case "S2R": 	return "2 box SAVASI, right side";
					case "V6R": 	return "6 box VASI, right side";
					case "V2R": 	return "2 box VASI, right side";
					case "P2R": 	return "2 light PAPI, right side";
					case "TRIR": 	return "Tri-color VASI, right side";
					case "PSIL": 	return "Pulsating/steady VASI, left side";
					case "V12": 	return "12 box VASI, both sides";
					case "PNIR": 	return "Panel system, right side, may not be lighted";
					case "NSTD": 	return "Non-standard VASI system";
					case "V6L": 	return "6 box VASI, left side";
					case "P2L": 	return "2 light PAPI, left side";
					case "TRIL": 	return "Tri-color VASI, left side";
					case "PSIR": 	return "Pulsating/steady VASI, right side";
					case "PNIL": 	return "Panel system, left side, may not be lighted";
					case "PVT": 	return "Private use only system";
					case "V4R": 	return "4 box VASI, right side";
					case "P4L": 	return "4 light PAPI, left side";
					case "S2L": 	return "2 box SAVASI, left side";
					case "V2L": 	return "2 box VASI, left side";
					case "": 		return "None";
					default: 		return "Unknown"; 
				}
			}

			/// <summary>
			/// Unlisted values give a lowercase "unknown".
			/// </summary>
			public string ILSTypeText()
			{
			    switch (ILSType)
			    {
			        case Airport.ILS_Type.ILS: return "ILS";
			        case Airport.ILS_Type.ILS_DME: return "ILS with DME";
			        case Airport.ILS_Type.ISMLS: return "ISMLS";
			        case Airport.ILS_Type.LDA: return "LDA";
			        case Airport.ILS_Type.LDA_DME: return "LDA with DME";
			        case Airport.ILS_Type.LOC_DME: return "Localizer with DME";
			        case Airport.ILS_Type.LOC_GS: return "Localizer with glide slope";
			        case Airport.ILS_Type.LOCALIZER: return "Localizer";
			        case Airport.ILS_Type.MLS: return "MLS";
			        case Airport.ILS_Type.None: return "None";
			        case Airport.ILS_Type.SDF: return "SDF";
			        case Airport.ILS_Type.SDF_DME: return "SDF with DME";
			        default: return "unknown";
			    }
			}
		}



		//
		// Category
		//

		public struct RunwayLength
		{
			/// <summary>
			/// Order is significant, because ToCategory casts the index of the first bound that
			/// fits to this enum.
			/// </summary>
			public enum Category :byte
			{
				Short,
				Medium,
				Long,
				Longest
			}
			/// <summary>
			/// Loops run from 0 to this value inclusive, so each bound table needs four entries.
			/// </summary>
			public const int MaxCategoryIndex = (int)Category.Longest;

			public Distance Value;

			public const int LongRunwayLength = 8070;

			public RunwayLength(Distance val)
			{ Value = val; }

			public override string ToString()
			{
				return "Runway Length["+Value.Feet+"ft]";
			}

			/// <summary>
			/// Upper bounds in feet for each category; the last bound is 9,999,999 ft.
			/// </summary>
			private static readonly RunwayLength[] s_CategoryLengths = new RunwayLength[]{
																	new RunwayLength(Distance.FromFeet(  1500)),
																	new RunwayLength(Distance.FromFeet(  2500)),
																	new RunwayLength(Distance.FromFeet(  4000)),
																	new RunwayLength(Distance.FromFeet(9999999))};

			private static readonly RunwayLength[] s_CategoryLengths_Heliports = new RunwayLength[]{
																	new RunwayLength(Distance.FromFeet(150)),
																	new RunwayLength(Distance.FromFeet(500)),
																	new RunwayLength(Distance.FromFeet(1500)),
																	new RunwayLength(Distance.FromFeet(9999999))};

			private static String[] s_CategoryDescriptions;
			private static String[] s_CategoryDescriptions_Heliports;

			/// <summary>
			/// Both description tables are built once here from the bound arrays, which are already
			/// set because static field initializers run before this body.
			/// </summary>
			static RunwayLength()
			{
				_SetCategoryDescriptions(s_CategoryLengths, ref s_CategoryDescriptions);
				_SetCategoryDescriptions(s_CategoryLengths_Heliports, ref s_CategoryDescriptions_Heliports);
			}

			/// <summary>
			/// Builds range labels from consecutive bounds, starting at 0 and then one foot above
			/// the previous bound. For runways this gives "0 .. 1500ft", "1501 .. 2500ft", "2501 ..
			/// 4000ft" and "4001 .. 9999999ft".
			/// </summary>
			private static void _SetCategoryDescriptions(RunwayLength[] lengths, ref String[] descriptions)
			{
				Int32 prevVal = 0;
				descriptions = new string[MaxCategoryIndex + 1];
				for (int i = 0; i <= MaxCategoryIndex; ++i)
				{
					RunwayLength cat = lengths[i];
					Int32 catVal = cat.Value.Feet;
					String valStr = prevVal + " .. " + catVal + "ft";
					descriptions[i] = valStr;
					prevVal = catVal + 1;
				}
			}

			/// <summary>
			/// Picks the first category whose bound is at least the length, comparing in quarter
			/// feet. A 3,000 ft runway is Long, and a 300 ft heliport pad is Medium. Lengths past
			/// the last bound also return Longest.
			/// </summary>
			public Category ToCategory(Boolean isHeliport)
			{
				var runwayLengthVal = Value._QuarterFeet;
				RunwayLength[] lengths = (isHeliport) ? s_CategoryLengths_Heliports : s_CategoryLengths;
				for (int i = 0; i <= MaxCategoryIndex; ++i)
				{
					RunwayLength cat = lengths[i];
					if (runwayLengthVal <= cat.Value._QuarterFeet)
						return (Category)((byte)i);
				}

				return Category.Longest;
			}

			/// <summary>
			/// Returns the category's upper bound; for example, Medium for a runway gives 2,500 ft.
			/// </summary>
			public static RunwayLength FromCategory(Category category, Boolean isHeliport)
			{
				int ci = (int)((byte)category);
				return (isHeliport == false) ? s_CategoryLengths[ci] : s_CategoryLengths_Heliports[ci];
			}

			/// <summary>
			/// Returns the label built in the static constructor for that category from the runway
			/// or heliport table.
			/// </summary>
			public static string GetCategoryDescription(Category category, Boolean isHeliport)
			{
				return (isHeliport == false) ? s_CategoryDescriptions[(int)((byte)category)] : s_CategoryDescriptions_Heliports[(int)((byte)category)];
			}
		}
	}
}
