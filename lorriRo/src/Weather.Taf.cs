/*
 * Defines the compact record types for weather reports and forecasts: a METAR stub packed into a
 * fixed binary header, a TAF with its list of forecast changes, and helpers for visibility,
 * relative times and station locations. A TAF is read from its change list and raw text, then
 * Finishup copies the first change's valid period onto it. ToStub samples GetChange at half-hour
 * steps to build a stub holding a flight-rules series. A Metar stub either points into a data file
 * by position or, when that position is zero, is resolved from the shared MetarUpdates dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using lorriRo.Data;

using static lorriRo.NavDB;


namespace lorriRo
{
	public partial class Weather
	{

		#region Support Types

		public partial class Metar : IDataFileItem<Metar.Stub, Metar>
		{
			public enum ReportModifier { Normal, Automatic, Corrected };
			public enum DistanceUnit { Miles, NauticalMiles, Meters, Kilometers };

			/// <summary>
			/// Coverage amounts as used by Cloud.FR, where only BKN and OVC affect flight rules.
			/// </summary>
			public enum CloudCoverage { FEW, SCT, BKN, OVC };

			public partial class Cloud
			{
				public enum CloudModifier { None, Cumulonimbus, ToweringCumulus };

				/// <summary>
				/// Derives a flight-rules category from this layer alone, graded by height above
				/// ground for broken or overcast layers. For example, BKN at 2500 ft is below 3000
				/// but not below 1000, so it gives MVFR, while FEW or SCT at any height gives VFR.
				/// </summary>
				public FRType FR
				{
					get
					{
						if ((Coverage == CloudCoverage.OVC) | (Coverage == CloudCoverage.BKN))
						{
							if (AGL >= 3000)
							{
								return FRType.VFR;
							}
							if (AGL >= 1000)
							{
								return FRType.MVFR;
							}
							if (AGL >= 500)
							{
								return FRType.IFR;
							}

							return FRType.LIFR;
						}

						// Few, Scattered clouds don't effect the FR-type of a METAR/TAF
						return FRType.VFR;
					}
				}

				public override string ToString()
				{
					return DisplayString(false);
				}

				/// <summary>
				/// With useAbbrev, the height is rounded to the nearest hundred feet and printed as
				/// three digits after the coverage code, so OVC at 2450 ft gives (2450+50)/100 = 25
				/// and "OVC025". Otherwise the coverage, any modifier and a formatted altitude are
				/// spelled out in words.
				/// </summary>
				public string DisplayString(bool useAbbrev)
				{
					if (useAbbrev)
					{
						int nearest100 = (AGL + 50) / 100;

						return Coverage.ToString() + nearest100.ToString("000");
					}
					else
					{
						// Starts as null; string concatenation treats null as empty, so the first
						// += yields just the coverage word.
						string cloud = null;

						switch (Coverage)
						{
							case CloudCoverage.BKN:
								cloud += "Broken";
								break;
							case CloudCoverage.FEW:
								cloud += "Few";
								break;
							case CloudCoverage.OVC:
								cloud += "Overcast";
								break;
							case CloudCoverage.SCT:
								cloud += "Scattered";
								break;
						}

						switch (Modifier)
						{
							case CloudModifier.Cumulonimbus:
								cloud += " Cumulonimbus";
								break;
							case CloudModifier.ToweringCumulus:
								cloud += " Towering Cumulus";
								break;
						}

						Altitude alt = Altitude.FromFeet(AGL);
						string val = alt.ToPrettyString();
						cloud += " " + val;
						return cloud;
					}
				}
			}

			/// <summary>
			/// Fixed-size index header for one METAR, written and read field by field by the nested
			/// Serializer. It carries summary fields so they can be used without reading the full
			/// record, and it locates that record by file position.
			/// </summary>
			public struct Stub : IDataFileHeader<Stub , Weather.Metar>, IHasByteSize, IHasBoundingRegion
			{
				#region Properties and Fields

				public String5 AirportID;
				public CoarseDate ReportedDate_UTC;
				public Coordinate Location;

				/// <summary>
				/// Summary copies of the report's flight rules and wind, readable without loading
				/// the full Metar.
				/// </summary>
				public FRType FR;
				public byte WindSpeed;
				public byte GustSpeed;
				private byte _windDir2;	// In 2-degree units

				/// <summary>
				/// Angle base units per 2 degrees and the matching shift, used to pack WindDir into
				/// one byte.
				/// </summary>
				const int BaseUnitsPer2Degrees = 32;
				const int BaseUnitTo2DegreesBitShifts = 5;	// 2^5 = 32

				private uint _filePosAndLOD;	// High 4 bits hold LOD; last 28 bits hold Position 

				/// <summary>
				/// The all-ones 28-bit value is reserved as the "no position" sentinel, so real
				/// positions run from 0 to MaxFilePosition - 1.
				/// </summary>
				public const uint FilePostionMask = 0x0FFFFFFF;
				public const uint MaxFilePosition = (1 << 28) - 1;	// 268,435,455 which is larger than 200MB.
				public SmallPoint tempPoint;

				#endregion

				#region System and Overrides

				/// <summary>
				/// All-zero stub; its AirportID encodes to 0, so IsNull is true for it.
				/// </summary>
				public static readonly Stub Null = new Stub();

				public override string ToString()
				{
					return "Metar[" + AirportID.Value + ", " + FR.ToString() + ":" + LOD.ToString() + ", " + ReportedDate_UTC.ToString() + "]";
				}

				#endregion

				#region Flags

				/// <summary>
				/// IsValid and IsNull are complements driven only by the encoded airport ID.
				/// </summary>
				public bool IsValid
				{ 
					get
					{
						return AirportID.EncodedValue > 0;
					}
				}

				public bool IsNull
				{ 
					get
					{
						return (AirportID.EncodedValue == 0);
					}
				}

				public bool HasFilePosition
				{
					get
					{
						// If we're less than the max, we have a valid file position marker.
						return ((_filePosAndLOD & FilePostionMask) < MaxFilePosition);
					}
				}

				/// <summary>
				/// The getter maps the sentinel back to -1. The setter maps any negative value to
				/// the sentinel and keeps the upper four LOD bits, so setting 1000 when LOD is 3
				/// stores 0x30000000 + 1000.
				/// </summary>
				public int FilePosition
				{
					get
					{
						uint encodedPos = _filePosAndLOD & FilePostionMask;
						if (encodedPos == MaxFilePosition) // sentinel
							return -1;
						return (int)encodedPos;
					}
					set
					{
						if (value < 0)
							value = (int)MaxFilePosition;

						uint position = (uint)value;
						uint new_filePosAndLOD = (_filePosAndLOD & 0xf0000000 /* upper 4 bits */) + (position & FilePostionMask);

						_filePosAndLOD = new_filePosAndLOD;

						// Reads the position back to confirm it survived masking; a value needing
						// more than 28 bits is truncated and logged as critical.
						if ((FilePosition != position) && (position != MaxFilePosition))
							Log.Critical("Metar.FilePosition.Set() - logic error!");
					}
				}

				/// <summary>
				/// Level of detail lives in the top four bits, and the setter shifts value left by
				/// 28, so only its low four bits survive: 18 is stored and read back as 2.
				/// </summary>
				public uint LOD
				{
					get
					{
						return _filePosAndLOD >> 28;
					}
					set
					{
						_filePosAndLOD = (_filePosAndLOD & 0x0FFFFFFF) | (value << 28);
					}
				}

				#endregion

				/// <summary>
				/// Stored in one byte as 2-degree steps, with 255 as the null marker. The setter
				/// first normalises negative base units by adding full turns, then shifts right by
				/// 5, truncating, so 33 base units store as 1 and read back as 32.
				/// </summary>
				public Angle WindDir
				{
					get
					{
						if (_windDir2 == 255)
							return Angle.Null;
						else
							return new Angle { BaseUnits = _windDir2 << BaseUnitTo2DegreesBitShifts };
					}
					set
					{
						if (value.IsNull)
						{
							_windDir2 = 255;
						}
						else
						{
							int baseUnits = value.BaseUnits;
							while (baseUnits < 0)
							{
								baseUnits += Angle.BaseUnitsPer360Degrees;
							}

							// We're storing the wind direction in 2-degree increments
							// In base units, 2 degrees == 32 units, so we'll just truncate the value

							_windDir2 = (byte)(baseUnits >> BaseUnitTo2DegreesBitShifts);
						}
					}
				}

				public int IdLength { get { return AirportID.Length; } }
				/// <summary>
				/// Exact matching compares the encoded 4-byte airport codes directly.
				/// </summary>
				bool IDataFileHeader<Stub, Metar>.IsExactIdMatch(uint idCode) { return idCode == AirportID.EncodedValue; }

				long IHasByteSize.GetByteSize() { return ByteSize.CalculateSize(this, 28); }

				#region Serialization

				/// <summary>
				/// A single station gives a degenerate rectangle whose minimum and maximum are the
				/// same location.
				/// </summary>
				public GeoRectangle GetBoundingRegion()
				{
					return new GeoRectangle { MinCoordinate = Location, MaxCoordinate = Location };
				}

				/// <summary>
				/// This order must match HeaderDeserialize exactly: packed position and LOD,
				/// airport code, date, location, then single bytes for flight rules, wind speed,
				/// gust and direction.
				/// </summary>
				private void HeaderSerialize(BinaryWriter writer)
				{
					writer.Write(_filePosAndLOD);
					writer.Write(AirportID.EncodedValue);
					writer.Write(ReportedDate_UTC.CodedValue);

					Location.SerializeBaseUnits(writer);

					writer.Write((byte)FR);
					writer.Write(WindSpeed);
					writer.Write(GustSpeed);
					writer.Write(_windDir2);
				}

				/// <summary>
				/// Reads back in HeaderSerialize's order. _filePosAndLOD is restored raw, so LOD
				/// and the position sentinel come back unchanged.
				/// </summary>
				private static Stub HeaderDeserialize(BinaryReader reader)
				{
					Stub hdr = new Stub();

					hdr._filePosAndLOD = reader.ReadUInt32();
					hdr.AirportID.EncodedValue = reader.ReadUInt32();
					hdr.ReportedDate_UTC.CodedValue = reader.ReadUInt32();

					hdr.Location = Coordinate.FromDeserialization(reader);

					hdr.FR = (FRType)reader.ReadByte();
					hdr.WindSpeed = reader.ReadByte();
					hdr.GustSpeed = reader.ReadByte();
					hdr._windDir2 = reader.ReadByte();

					return hdr;
				}

				/// <summary>
				/// A file position of 0 marks a stub whose body was never written, so the full
				/// report comes from MetarUpdates and a missing entry is logged and yields null.
				/// Otherwise a new Metar is seeded with the stub's ID and date and reads the rest
				/// itself. This method does not seek, so the reader must already be at the record.
				/// </summary>
				public Metar DeserializeItem(int dataVersion, BinaryReader reader)
				{
					if (FilePosition == 0)
					{
						// Never serialized, we'll have to look it up.
						Metar item;
						if (MetarUpdates.TryGetValue(AirportID, out item))
							return item;	// done!

						Log.ErrorLimited("Metar.DeserializeItem() - failed to find Update: {0}", AirportID);
						return null;
					}

					var metar = new Metar { AirportID = AirportID, ReportedDate_UTC = ReportedDate_UTC };
					metar.Deserialize(reader);
					return metar;
				}

				Coordinate IDataFileHeader<Stub, Metar>.Location { get { return Location; } }
				/// <summary>
				/// Text search is rejected for METARs; lookups go through IsExactIdMatch.
				/// </summary>
				ResultMatchType IDataFileHeader<Stub, Metar>.IsTextMatch(byte[] searchText, bool idOnly)
				{
					throw new NotSupportedException("Metars should only be searched via ExactIdMatch.");
				}


				/// <summary>
				/// Adapter the data file uses to read and write Stub headers, delegating to the
				/// private header methods.
				/// </summary>
				public class Serializer : ISerializer<Stub>
				{
					public System.IO.BinaryReader Reader { get; set; }

					private ushort _serializationFormat = 1;
					public ushort SerializationFormat { get { return _serializationFormat; } set { _serializationFormat = value; } }

					public Metar.Stub Deserialize(BinaryReader reader)
					{
						return HeaderDeserialize(reader);
					}

					public void Serialize(Metar.Stub metar, BinaryWriter writer)
					{
						metar.HeaderSerialize(writer);
					}
				}

				#endregion

				/// <summary>
				/// Shared, mutable map from airport ID to full reports, consulted by
				/// DeserializeItem for stubs without a file position.
				/// </summary>
				public static Dictionary<String5, Metar> MetarUpdates = new Dictionary<String5, Metar>();
			};

			#endregion


		}

		/// <summary>
		/// Static lookup from station codes to coordinates. It keeps two parallel code/location
		/// table pairs, one for 3-character codes and one for 4-character codes, loaded from a
		/// binary file on first use.
		/// </summary>
		public class ReportingStationsKludge
		{
			public struct Entry {

				public String5	Name;			// file-order index (only used for verification)
				public Coordinate	Location;

				public override string ToString() { return "Entry[" + Name.Value + " @ " + Location.ToString() + "]"; }
			};

			private static string EntriesFilePath = (Constants.DataDir + "WeatherReportingStations.bin");

			private static uint[] s_EntryCodes3 = null;
			private static Coordinate[] s_EntryLocations3 = null;
			private static uint[] s_EntryCodes4 = null;
			private static Coordinate[] s_EntryLocations4 = null;

			/// <summary>
			/// Accepts only 4-character codes. The code is encoded like a String5 ID and found by
			/// linear scan of the 4-character table, giving Coordinate.Null when absent. Loading is
			/// triggered by the 3-character array being null because _LoadEntries fills both tables
			/// together.
			/// </summary>
			public static Coordinate GetLocation4(string code)
			{
				if (code.Length != 4)
					return Coordinate.Null;

				if (s_EntryCodes3 == null)
					_LoadEntries();

				uint c = (new String5 (code)).EncodedValue;

				int n = 0;

				foreach (uint code4 in s_EntryCodes4)
				{
					if (code4 == c)
						return s_EntryLocations4[n];
					n++;
				}

				return Coordinate.Null;
			}

			/// <summary>
			/// Accepts a 3-character code, or a 4-character one starting with K, P or C, whose
			/// first letter is stripped before the lookup. Any other 4-character code returns
			/// Coordinate.Null. Codes of other lengths reach the scan unchanged.
			/// </summary>
			public static Coordinate GetLocation3(string code)
			{
				if (s_EntryCodes3 == null)
					_LoadEntries();

				bool hasPOrCPrefix = false;
				char first = '\0';

				if (code.Length == 4)
				{
					first = code[0];

					if ((first == 'K') || (first == 'P') || (first == 'C'))
					{
						// K is accepted without further checks; a P or C prefix triggers the
						// latitude tests on the match below.
						hasPOrCPrefix = (first != 'K');

						code = code.Substring(1, 3);
					}
					else
					{
						return Coordinate.Null;
					}
				}

				uint c = (new String5(code)).EncodedValue;

				int n = 0;

				n = 0;

				foreach (uint code3 in s_EntryCodes3)
				{
					if (code3 == c)
					{
						Coordinate rootCoord = s_EntryLocations3[n];

						// For C, the match is rejected when its latitude in base units is below a
						// fixed threshold. For P, it is rejected when the latitude lies strictly
						// between two fixed thresholds. The first matching entry decides the
						// result either way, because the scan does not continue after a rejection.
						if (hasPOrCPrefix)
						{
							if (first == 'C')
							{
								if (rootCoord.Latitude.BaseUnits < (82575360))
								{
									return Coordinate.Null;
								}
							}
							else if ((rootCoord.Latitude.BaseUnits < (98304000)) && (rootCoord.Latitude.BaseUnits > 49152000))
							{
								return Coordinate.Null;
							}
						}

						return rootCoord;

					}

					n++;
				}

				return Coordinate.Null;
			}

			/// <summary>
			/// File layout is an Int32 count, then that many pairs of a UInt32 code and a
			/// serialized coordinate for the 3-character table, then the same again for the
			/// 4-character table. A missing file throws from the FileStream constructor before any
			/// array is assigned, so the next lookup tries the load again.
			/// </summary>
			private static void _LoadEntries()
			{
				using (FileStream s = new FileStream(EntriesFilePath, FileMode.Open))
				{
					using (BinaryReader r = new BinaryReader(s))
					{
						int n = r.ReadInt32();

						s_EntryCodes3 = new uint[n];
						s_EntryLocations3 = new Coordinate[n];

						for (int i=0; i<n; i++)
						{
							s_EntryCodes3[i] = r.ReadUInt32();
							s_EntryLocations3[i] = Coordinate.FromDeserialization(r);
						}

						n = r.ReadInt32();

						s_EntryCodes4 = new uint[n];
						s_EntryLocations4 = new Coordinate[n];

						for (int i = 0; i < n; i++)
						{
							s_EntryCodes4[i] = r.ReadUInt32();
							s_EntryLocations4[i] = Coordinate.FromDeserialization(r);
						}

						r.Close();
					}

					s.Close();
				}
			}


		};


		#region RelativeDateTime

		/// <summary>
		/// Stores a time as whole minutes from a per-process baseline in one int, with int.MinValue
		/// reserved as the null marker. Setting Value rounds to the nearest minute, so 10:00:40 is
		/// kept as 10:01.
		/// </summary>
		public struct RelativeDateTime
		{
			const int NullFlag = int.MinValue;

			int _minutesOffset;

			public bool IsNull { get { return _minutesOffset == NullFlag; } }
			public bool HasValue { get { return _minutesOffset != NullFlag; } }
			public DateTime Value { get { var t = BaselineTime; t = t.AddMinutes(_minutesOffset); return t; } set { var ts = value - BaselineTime; _minutesOffset = (int)Math.Round(ts.TotalMinutes); } }

			/// <summary>
			/// A default-constructed value has offset 0, meaning the baseline itself rather than
			/// null; Null gets the flag in the static constructor.
			/// </summary>
			public static RelativeDateTime Null;

			static readonly DateTime BaselineTime;
			/// <summary>
			/// The baseline is the current time snapped to a whole minute counted from the start of
			/// 2012, so stored offsets land on minute boundaries.
			/// </summary>
			static RelativeDateTime()
			{
				Null._minutesOffset = NullFlag;

				DateTime baseline1 = Time.Now;
				DateTime baseline2 = new DateTime(2012, 1, 1);	// Start of 2012
				var ts = baseline1 - baseline2;
				var rts = (int)Math.Round(ts.TotalMinutes);
				BaselineTime = baseline2.AddMinutes(rts);
			}

			public static RelativeDateTime Create(DateTime dateTime)
			{
				var t = new RelativeDateTime();
				t.Value = dateTime;
				return t;
			}

			/// <summary>
			/// A missing date maps to Null rather than to the baseline.
			/// </summary>
			public static RelativeDateTime Create(DateTime? dateTime)
			{
				if (!dateTime.HasValue)
					return Null;

				var t = new RelativeDateTime();
				t.Value = dateTime.Value;
				return t;
			}

			public DateTime? ToNullableDate() { DateTime? d = null; if (HasValue) d = Value; return d; }
		}

		#endregion

		public partial class Taf : IDataFileItem<Taf.Stub ,Taf>, IHasByteSize, IHasBoundingRegion
		{
			public String5 AirportID;
			/// <summary>
			/// Forecast groups in report order; GetChange walks them in this order, letting later
			/// applicable groups replace earlier ones.
			/// </summary>
			public Change[] Changes;
			public CoarseDate PostedDate_UTC;
			public Coordinate Location;

			#region Older

			/// <summary>
			/// Filled from the first change by Finishup; ValidEnd_UTC bounds every lookup in
			/// GetChange.
			/// </summary>
			public CoarseDate ValidStart_UTC;
			public CoarseDate ValidEnd_UTC;

			#region Change interpreter

			/// <summary>
			/// Cached by ActiveChange and recomputed at most once per minute of run time.
			/// </summary>
			private Change _ActiveChange;

			#endregion

			#endregion

			#region Object lifecycle

			Coordinate IDataFileItem<Taf.Stub, Taf>.Location { get { return Location; } }

			public Taf.Stub ToStub ()
			{
				return ToStub(false);
			}

			#region Stub-ification (update when cycling TafUpdatesQueue)
			/// <summary>
			/// Built on the first ToStub call and then reused. A zero airport code marks it as not
			/// yet built, so later edits to this TAF do not change an existing stub.
			/// </summary>
			Stub _stub;
			/// <summary>
			/// Samples the forecast every 30 minutes for 100 slots (50 hours), starting 15 minutes
			/// after the valid start. Each slot's flight rules go into the shared s_FRs buffer,
			/// which is then passed to the stub through SetFRs. Fast mode evaluates only CvgMinVis
			/// slots, and from slot 12 on, each result fills two slots; the remaining slots take
			/// the last value. Expects ValidStart_UTC to be set, as Finishup does.
			/// </summary>
			public Taf.Stub ToStub(bool fast)
			{
				if (_stub.AirportID.EncodedValue == 0)
				{
					_stub = new Stub();

					_stub.AirportID = this.AirportID;
					_stub.Location = Location;
					_stub.StartTimeUTC = this.ValidStart_UTC;
					_stub.EndTimeUTC = this.ValidEnd_UTC;
					_stub.PostedDate_UTC = this.PostedDate_UTC;

					// Add 15-minutes so the display appears to swap halfway through the update.
					// This might be useful just in case something weird happens, and we get the
					// current forecast status from a display when the time is exactly one of the
					// FR changes.
					var dt = this.ValidStart_UTC.ToNullableDate().Value + TimeSpan.FromMinutes(15);

					bool clampedToEnd = false;
					var lastFR = FRType.UNKNOWN;

					var n = fast ? CvgMinVis : 100;

					for (int i = 0; i < n; i++)
					{
						// Slot i is start + 15 + 30*i minutes, so slot 2 is 75 minutes after the
						// valid start.
						var ixDt = dt + TimeSpan.FromMinutes(30 * i);
						var ixCdt = new CoarseDate(ixDt);

						// Was this the first one to violate our VALID period?  Then we should've
						// stopped last time, but at least use this exact time in case we're short
						// a few minutes.
						if (ixCdt.CodedValue > ValidEnd_UTC.CodedValue && !clampedToEnd)
						{
							clampedToEnd = true;
							ixCdt = ValidEnd_UTC;
						}

						// Slots beyond ValidEnd_UTC make GetChange return null, and those slots
						// record UNKNOWN.
						Change change = GetChange(ixCdt);
						var fr = (change != null) ? change.FR : FRType.UNKNOWN;

						s_FRs[i] = fr;

						// In fast mode, FR-type every other slot after the first 12.
						if (fast && i >= 12)
						{
							// Skipping the next index means later evaluations step by an hour,
							// since ixDt is computed from i; the skipped slot copies the same
							// value.
							i++;	// next cycle
							s_FRs[i] = fr;
						}

						lastFR = fr;
					}

					// Fast is more of a sampling for Coverage.  It is helpful when blasting lots of airports.
					if (fast)
					{
						for (int i = n; i < 100; i++)
						{
							s_FRs[i] = lastFR;
						}
					}

					_stub.SetFRs(s_FRs);
				}

				return _stub;
			}
			#endregion

			public override string ToString()
			{
				return "Taf[" + (String)this.AirportID + ", " + Changes.Length.ToString() + "]";
			}

			public Taf.Stub CreateHeader()
			{
				return ToStub();
			}

			/// <summary>
			/// Matches only when the whole search text, encoded as a String5, equals the airport
			/// ID; the outcome depends on the ID alone.
			/// </summary>
			public ResultMatchType IsTextMatch(byte[] searchText, bool idOnly, ResultMatchType hdrMatchResult)
			{
				var s = new String5 ( StaticString.ConvertBytesToString ( searchText ) );
				if (s == AirportID)
					return ResultMatchType.Exact;

				return ResultMatchType.None;
			}

			/// <summary>
			/// Run-time minute after which ActiveChange recomputes. It is set to -1 so the
			/// comparison there passes for any non-negative minute count.
			/// </summary>
			int _nextCheckMinutes = -1;

			public void InvalidateActiveChange()
			{
				_nextCheckMinutes = -1;
			}

			/// <summary>
			/// Format version passed to DataFile both when creating and when opening the TAF file.
			/// </summary>
			public static int DataFileFormatVersion = 1001;
			/// <summary>
			/// Guards the lazy creation of s_TafData in Data.
			/// </summary>
			static object s_DataLock = new object();

			/// <summary>
			/// Stored as ASCII bytes, so setting text with non-ASCII characters replaces them.
			/// </summary>
			public string RawTaf { get { return Encoding.ASCII.GetString(_rawTaf, 0, _rawTaf.Length); } set { _rawTaf = Encoding.ASCII.GetBytes(value); } }

			/// <summary>
			/// Text that already contains CRLF is returned as is. Otherwise a line break is
			/// inserted before each BECMG, TEMPO, AMDS and AMD group, and before any " FM", which
			/// has no trailing space so it also matches FM followed by a time.
			/// </summary>
			public string RawTafDelimited
			{
				get
				{
					string s = RawTaf;

					if (!s.Contains ( "\r\n" ))
					{
						s = s.Replace(" BECMG ", "\r\n BECMG ")
							.Replace(" TEMPO ", "\r\n TEMPO ")
							.Replace(" AMDS ", "\r\n AMDS ")
							.Replace(" AMD ", "\r\n AMD ")
							.Replace(" FM", "\r\n FM");
					}

					return s;
				}
			}

			/// <summary>
			/// Adds the fixed field sizes named inline to the owned size of each Change and the raw
			/// text length.
			/// </summary>
			long IHasByteSize.GetByteSize()
			{
				return ByteSize.CalculateSize(this, 
					 4 // structure
					 + ByteSize.OfListOwned(Changes, true)
					 + 8 + 12 // Coordinate
					 + 4 /* ValidStart */ + 4 /* ValidEnd */ + 4 /* PostedDate */
					 + 12	// ReferenceFRType
					 + _rawTaf.Length
					 );
			}

			GeoRectangle IHasBoundingRegion.GetBoundingRegion() { return new GeoRectangle(Location, Location); }
			#endregion

			#region Functions

			/// <summary>
			/// Uses the manual forecast time when one is set, otherwise the current UTC time, and
			/// caches the result. A change of manual time is therefore seen only once the cache
			/// expires, unless InvalidateActiveChange is called first.
			/// </summary>
			public Change ActiveChange
			{
				get
				{
					if (Time.MinutesSinceStartup > _nextCheckMinutes)
					{
						if(Weather.IsManualForecastTime)
						{
							_ActiveChange = GetChange(new CoarseDate(Weather.ForecastTimeUTC));
						}
						else
						{
							_ActiveChange = GetChange(Time.CoarseUtcNow);
						}

						_nextCheckMinutes = Time.MinutesSinceStartup + 1;
					}

					return _ActiveChange;
				}
			}

			/// <summary>
			/// Reads the flight rules from the stub, which is built once (see _stub), rather than
			/// from ActiveChange.
			/// </summary>
			public FRType ActiveFR
			{
				get
				{
					var stub = ToStub();
					return stub.ActiveFR;
				}
			}

			/// <summary>
			/// Returns empty when there are no changes. The local day of the first change's start
			/// is passed to every change's formatter. Changes are separated by a blank line,
			/// because AppendLine already ends each one and an extra AppendLine is added before the
			/// next.
			/// </summary>
			public string ToNiceString()
			{
				var s = new StringBuilder();
				Boolean isFirst = true;

				if (Changes.Length == 0)
					return "";

				int d;
				d = Changes[0].ValidStart_UTC.ToDateTime().ToLocalTime().Day;

				foreach (Change change in Changes)
				{
					if (isFirst)
					{
						isFirst = false;
					}
					else
					{
						s.AppendLine();
					}
					s.AppendLine(change.ToNiceString(d, true, true));
				}

				return s.ToString();
			}


			#endregion

			// Other stuff

			private byte[] _rawTaf;

			#region File I/O

			/// <summary>
			/// Creates an empty TAF file if none exists, then opens it once under s_DataLock,
			/// checking for null before and after taking the lock, so concurrent first reads share
			/// one DataFile instance.
			/// </summary>
			public static DataFile<Stub, Taf> Data
			{
				get
				{
					if ( !File.Exists ( TafsPath ) )
					{
						DataFile<Stub, Taf>.CreateFromData(TafsPath, new Stub.Serializer(), DataFileFormatVersion, null, new List<Taf>(), false, -1);
					}

					if ((s_TafData == null) && (File.Exists(TafsPath)))
					{
						lock (s_DataLock)
						{
							if ((s_TafData == null) && (File.Exists(Taf.TafsPath)))
							{
								// Root Data file
								s_TafData = new DataFile<Stub, Taf>(TafsPath, new Stub.Serializer(), null, DataFileFormatVersion, false, null, null, false);
								s_TafData.Uses4CharacterID = true;	// TAF's could opt-in/out of KPLN vs. ZZZ
							}
						}
					}

					return s_TafData;
				}
			}

			/// <summary>
			/// Copies the valid period from the first change and returns true when that change has
			/// both a start and an end. Returns false, leaving the period as it was, when Changes
			/// is null or empty or either end is missing.
			/// </summary>
			public bool Finishup ()
			{
				if ((Changes != null) && (Changes.Length > 0))
				{
					Change firstChange = Changes[0];
					if (firstChange.ValidStart_UTC.HasValue && firstChange.ValidEnd_UTC.HasValue)
					{
						this.ValidStart_UTC = firstChange.ValidStart_UTC;
						this.ValidEnd_UTC = firstChange.ValidEnd_UTC;
						return true;
					}
				}

				return false;
			}

			public static string TafsPath = Constants.WeatherDir + "TAF.DB";
			#endregion

			/// <summary>How many TAF objects were made (for memory diagnostics).</summary>
			private static int s_TafConstructedCount;

			public Taf()
			{
				s_TafConstructedCount++;
			}

			/// <summary>
			/// Walks all changes in order and keeps the last one that applies, returning null at or
			/// after ValidEnd_UTC or when none applies. An Initial change applies at any earlier
			/// time. A Temporary change applies inside its period, or from its start when it has no
			/// end. A Becoming change whose FR compares lower than the current one applies only
			/// after its period ends. Any other started change applies from its start, and a change
			/// without a start applies from FromDateTime_UTC.
			/// </summary>
			private Change GetChange(CoarseDate datetime_utc)
			{
				Change cur = null;

				if ( datetime_utc.CodedValue < ValidEnd_UTC.CodedValue)
				{
					foreach (Change c in Changes)
					{
						if (c.Kind == ChangeKind.Initial)
						{
							cur = c;
						}
						else if ( c.ValidStart_UTC.HasValue && datetime_utc.CodedValue >= c.ValidStart_UTC.CodedValue)
						{
							// Temporary changes apply during their period, Becoming are assumed to take affect
							// immediately after their period.

							// Note on duplicate TAFs: If the TAF has lots of duplicate forecasts compressed
							// into FM groupings, and not actually 'Becoming' then an early worse period
							// could hide a better forecast we should use.

							if (c.Kind == ChangeKind.Temporary)
							{
								// For example, with Initial then TEMPO 12Z-16Z, a query at 14Z
								// returns the TEMPO and one at 17Z returns the Initial.
								if (!c.ValidEnd_UTC.HasValue || (datetime_utc.CodedValue < c.ValidEnd_UTC.CodedValue))
									cur = c;
							}
							else if (c.Kind == ChangeKind.Becoming && c.ValidEnd_UTC.HasValue && cur != null && c.FR < cur.FR)
							{
								// Looong TAF, probably two forecasts in it hidden by lots of FM
								if (datetime_utc.CodedValue >= c.ValidEnd_UTC.CodedValue)
									cur = c;
							}
							else
								cur = c;
						}
						else if (c.FromDateTime_UTC.HasValue && datetime_utc.CodedValue >= c.FromDateTime_UTC.CodedValue)
						{
							cur = c;
						}
					}
				}

				return cur;
			}

			#region Serialization

			public static int DeserializeCount = 0;

			/// <summary>
			/// Shared 100-slot scratch buffer reused by every ToStub call.
			/// </summary>
			private static FRType[] s_FRs = new FRType[100];

			/// <summary>
			/// Writes a one-byte change count, each change, then a ushort length and the raw text
			/// bytes. The casts truncate counts above 255 changes or 65535 bytes, and Deserialize
			/// expects exactly this layout.
			/// </summary>
			public void Serialize(BinaryWriter writer)
			{
				writer.Write((byte)(Changes != null ? Changes.Length : 0));

				if (Changes != null)
				{
					foreach (Change c in Changes)
					{
						c.Serialize(writer);
					}
				}

				writer.Write((ushort)_rawTaf.Length);
				writer.Write(_rawTaf);
			}

			/// <summary>
			/// Reverses Serialize, then calls Finishup, because the valid period is not stored and
			/// must be rebuilt from the first change.
			/// </summary>
			public void Deserialize(BinaryReader reader)
			{
				DeserializeCount++;

				int numChanges = reader.ReadByte();
				if (numChanges >= 0)
				{
					Changes = new Change[numChanges];
					for (int i = 0; i < numChanges; i++)
					{
						Change ch = new Change();
						ch.Deserialize(reader);
						Changes[i] = ch;
					}
				}

				// The count variable is reused for the raw text length.
				numChanges = reader.ReadUInt16();
				_rawTaf = reader.ReadBytes(numChanges);

				Finishup();
			}

			protected static DataFile<Stub, Taf> s_TafData;

			/// <summary>
			/// One byte in twentieths of a mile, where 0 means no value and 255 means more than six
			/// miles; 30 reads as 1.5 mi.
			/// </summary>
			public struct Visibility
			{
				public byte Miles20;  // In 0.05-mile units.

				public double Miles { get { return (Miles20 * 0.05);} }
				public bool IsNull { get { return Miles20 == 0; } }
				public bool IsValid { get { return Miles20 != 0; } }

				public override string ToString()
				{
					return Display;
				}

				public string Display
				{
					get
					{
						if (Miles20 == 255)
							return "> " + 6 + " mi";

						if (Miles20 == 0)
							return "";

						return Miles.ToString("0.##") + " mi";
					}
				}


				public Visibility(byte miles20) { this.Miles20 = miles20; }

				/// <summary>
				/// Values above 12 miles return Max. Below 0.93 the value rounds to the nearest
				/// 1/20 mile, up to 4 to the nearest quarter, and otherwise to the nearest half,
				/// all stored in twentieths. So 2.6 gives 5 × round(10.4) = 50 (2.5 mi), 7.3 gives
				/// 10 × round(14.6) = 150 (7.5 mi), and 0.02 rounds to 0, which reads as null.
				/// </summary>
				public static Visibility FromMiles(double miles)
				{
					if (miles > 12.0)
						return Max;

					byte m20;

					if (miles < 0.93)
					{
						m20 = (byte)Math.Round(miles * 20.0);
					}
					else if (miles <= 4.0)
					{
						m20 = (byte)(5D * Math.Round(miles * 4.0));
					}
					else // m in [ 4.0, 12.0 ]
					{
						m20 = (byte)(10D * Math.Round(miles * 2.0));
					}

					return new Visibility(m20);
				}
				
				public static Visibility Max = new Visibility(255);
			}

			#endregion

			#region Taf Change classes

			public partial class Change : IHasByteSize
			{
				public ChangeKind Kind;
				/// <summary>
				/// Uses Visibility's twentieths-of-a-mile encoding.
				/// </summary>
				private byte _vis20;
				public bool IsWindDirectionVariable;	// Why needed besides _windDir2 == 255 check?
				private TafWeather Weather1;
				private TafWeather Weather2;
				private TafWeather Weather3;
				/// <summary>
				/// GetChange consults FromDateTime_UTC only for changes without ValidStart_UTC.
				/// </summary>
				public CoarseDate FromDateTime_UTC;
				public CoarseDate ValidStart_UTC;
				public CoarseDate ValidEnd_UTC;
				public FRType FR;
				public static int ChangeCount;
				public bool HasNoSignificantWeather;

				#region Setters and Getters

				public Visibility Visibility { get { return new Visibility { Miles20 = _vis20 }; } set { _vis20 = value.Miles20; } }

				/// <summary>
				/// Setting goes through Visibility.FromMiles, so the stored value is rounded: 2.6
				/// reads back as 2.5.
				/// </summary>
				public double VisibilityMiles { get { Visibility v = new Visibility { Miles20 = _vis20 }; return v.Miles; } set { var v = Visibility.FromMiles(value); _vis20 = v.Miles20; } }

				/// <summary>
				/// 255 is the null marker for the byte-backed wind and probability fields, and
				/// short.MinValue is the null marker for the altimeter. Setting null stores the
				/// null marker.
				/// </summary>
				public int? WindGusts { get { if (_windGusts != 255) return _windGusts; else return null; } set { _windGusts = value.HasValue ? (byte)value.Value : (byte)255; } }

				public int? WindSpeed { get { if (_windSpeed != 255) return _windSpeed; else return null; } set { _windSpeed = value.HasValue ? (byte)value.Value : (byte)255; } }

				/// <summary>
				/// Stored in 2-degree steps, so odd directions lose a degree: 275 stores 137 and
				/// reads back as 274.
				/// </summary>
				public int? WindDirection { get { if (_windDir2 != 255) return 2 * (int)(_windDir2); else return null; } set { _windDir2 = value.HasValue ? (byte)(value.Value / 2) : (byte)255; } }

				public int? Altimeter { get { if (_altimeter != short.MinValue) return (int)_altimeter; else return null; } set { _altimeter = value.HasValue ? (short)value.Value : short.MinValue; } }

				public int? Probability { get { if (_probability != 255) return (int)_probability; else return null; } set { _probability = value.HasValue ? (byte)value.Value : (byte)255; } }

				/// <summary>
				/// Returns the first broken, overcast or vertical-visibility layer, and falls back
				/// to Cloud1 when there is none.
				/// </summary>
				public Cloud FirstSolidCloudLayer
				{
					get
					{
						foreach (var cloud in Clouds)
						{
							if (cloud.Amount == TafCloudAmount.Broken || cloud.Amount == TafCloudAmount.Overcast || cloud.Amount == TafCloudAmount.VerticalVisibility)
								return cloud;
						}

						return Cloud1;
					}
				}

				/// <summary>
				/// Stops at the first invalid slot, which matches the fill order of AddTemperature.
				/// </summary>
				public IEnumerable<Temperature> Temperatures
				{
					get
					{
						if (Temp1.IsValid)
						{
							yield return Temp1;

							if (Temp2.IsValid)
							{
								yield return Temp2;
							}
						}
					}
				}

				/// <summary>
				/// Fills the first null slot; a third temperature is logged and dropped.
				/// </summary>
				public void AddTemperature(Temperature c)
				{
					if (Temp1.IsNull)
					{
						Temp1 = c;
					}
					else if (Temp2.IsNull)
					{
						Temp2 = c;
					}
					else
					{
						Log.WarnLimited("TAF Change can only have up to 2 Temps: {0}, {1}", this, c);
					}
				}

				public int TemperatureCount
				{
					get
					{
						if (Temp1.IsNull)
						{
							return 0;
						}
						else if (Temp2.IsNull)
						{
							return 1;
						}
						else
						{
							return 2;
						}
					}
				}

				#endregion

				#region WeatherPhenomina

				/// <summary>
				/// A zero TafWeather marks an empty slot, and enumeration stops at the first empty
				/// one.
				/// </summary>
				public IEnumerable<TafWeather> WeatherPhenomena
				{
					get
					{
						if (Weather1 != 0)
						{
							yield return Weather1;
				
							if (Weather2 != 0)
							{
								yield return Weather2;

								if (Weather3 != 0)
								{
									yield return Weather3;
								}
							}
						}
					}
				}

				/// <summary>
				/// Fills the first empty slot in order; a fourth phenomenon is logged and dropped.
				/// </summary>
				public void AddWeatherPhenomena(TafWeather c)
				{
					if (Weather1 == 0)
					{
						Weather1 = c;
					}
					else if(Weather2 == 0)
					{
						Weather2 = c;
					}
					else if(Weather3 == 0)
					{
						Weather3 = c;
					}
					else
					{
						Log.WarnLimited("TAF Change only supports a max of 3 Weather descriptions: {0}, {1}", this, c);
					}
				}

				/// <summary> Count of valid wx-phenomina </summary>
				public int WeatherPhenomenaCount
				{
					get
					{
						if (Weather1 == 0)
						{
							return 0;
						}
						else if (Weather2 == 0)
						{
							return 1;
						}
						else
						{
							if (Weather3 == 0)
							{
								return 2;
							}
						}

						return 3;
					}
				}

				static Dictionary<TafWeather, string> s_Descriptors;
				static Dictionary<TafWeather, string> s_Conditions;
				#endregion

				#region Clouds

				/// <summary>
				/// The array is sized by CloudCount, but only non-empty descriptions are stored, so
				/// trailing entries stay null when a layer's description is empty.
				/// </summary>
				public string[] GetCloudDescriptions()
				{
					string[] c = new string[CloudCount];
					int ix = 0;

					foreach(var q in Clouds)
					{
						if(q.ToNiceString() != "")
						{
							c[ix++] = q.ToNiceString();
						}
					}

					return c;
				}

				/// <summary>
				/// Yields layers in slot order and stops at the first invalid one, relying on
				/// AddCloud filling slots in order.
				/// </summary>
				public IEnumerable<Cloud> Clouds
				{
					get
					{
						if (Cloud1.IsValid)
						{
							yield return Cloud1;

							if (Cloud2.IsValid)
							{
								yield return Cloud2;

								if (Cloud3.IsValid)
								{
									yield return Cloud3;

									if (Cloud4.IsValid)
									{
										yield return Cloud4;
									}
								}
							}
						}
					}
				}

				/// <summary>
				/// Puts the cloud in the first invalid slot; a fifth layer is logged and dropped.
				/// </summary>
				public void AddCloud(Cloud c)
				{
					if (Cloud1.IsValid)
					{
						if (Cloud2.IsValid)
						{
							if (Cloud3.IsValid)
							{
								if (Cloud4.IsValid)
								{
									Log.WarnLimited("TAF doesn't support more than 4 Cloud reports per change: {0}, {1}", this, c);
								}
								else
								{
									Cloud4 = c;
								}
							}
							else
							{
								Cloud3 = c;
							}
						}
						else
						{
							Cloud2 = c;
						}
					}
					else
					{
						Cloud1 = c;
					}
				}

				/// <summary>
				/// Counts leading valid slots, so it agrees with what Clouds yields.
				/// </summary>
				public int CloudCount
				{
					get
					{
						if (Cloud1.IsValid)
						{
							if (Cloud2.IsValid)
							{
								if (Cloud3.IsValid)
								{
									if (Cloud4.IsValid)
									{
										return 4;
									}
									else
									{
										return 3;
									}
								}
								else
								{
									return 2;
								}
							}
							else
							{
								return 1;
							}
						}
						else
						{
							return 0;
						}
					}
				}

				#endregion

				#region Serialization

				long IHasByteSize.GetByteSize()
				{
					return ByteSize.CalculateSize(this, 
						 28	// all constant types above
						   + 4 * Cloud.ByteSize
						   + 2 * Temperature.ByteSize
						   + 12 /* Timespans[3] */ );
				}
				#endregion
			}

			#endregion
		}
	}
}
