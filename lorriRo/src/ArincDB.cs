/*
 * Reads airport procedures (approaches, departures, arrivals) and airway definitions from two
 * binary data files, caches them per airport, and turns a chosen path into waypoints in a
 * FlightPlan route. A Procedure holds a common path plus two keyed transition tiers. GetPath and
 * GetAllPaths combine one entry from each tier into a ProcedurePath.Set, and _FindShortestPath
 * scores every set against the route. Loading runs Set.LoadToFlightPlan, then
 * Procedure.LoadToFlightPlan, then a LoadedProcedure subclass, which inserts the waypoints and
 * later keeps its list in step with route edits. Airway headers keep their path offsets in one
 * shared static buffer, which is reset whenever the airway file is re-enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;

using lorriRo.Data;
using static lorriRo.Charts;
using File = System.IO.File;
using MathUtil = lorriRo.MathUtil;

namespace lorriRo
{
	/// <summary>
	/// Mostly static: the data file, the two per-airport caches and the loading guard are shared by
	/// every caller. Only the one-entry chart memo used by GetProcedureForChart lives on an
	/// instance.
	/// </summary>
	public class ArincDB
	{
		/// <summary>
		/// Shared instance. The memo fields _lastChartForProc and _lastProc belong to it, so
		/// callers that go through Instance share one memo.
		/// </summary>
		public static ArincDB Instance = new ArincDB();

		/// <summary>
		/// Expected format version, passed to the DataFile constructor when the procedure file is
		/// opened.
		/// </summary>
		public static int DataFileFormatVersion = 1007;
		/// <summary>
		/// Path of the procedure database. The file only needs to exist for DataFile to open it
		/// lazily.
		/// </summary>
		public static readonly string DatabaseFilepath = Constants.DataDir + "arinc6.DB";

		/// <summary>
		/// Opened on first use by the DataFile property and then kept for the life of the process.
		/// </summary>
		public static DataFile<AirportProcedures.Header, AirportProcedures>	s_DataFile;
		public static DataFile<AirportProcedures.Header, AirportProcedures>	DataFile
		{get
		{
			// When the file is missing nothing is cached, so the property returns null and checks
			// for the file again on the next access. _GetProceduresIndexForAirport treats null as
			// "no procedures".
			if ((s_DataFile == null) && File.Exists(DatabaseFilepath))
			{
				s_DataFile = new DataFile<AirportProcedures.Header, AirportProcedures>(DatabaseFilepath, new AirportProcedures.Header.Serializer(), null, DataFileFormatVersion, true);
				s_DataFile.Uses4CharacterID = true;
				// Replaced by the version found in the opened file, so after the first open it can
				// differ from DataFileFormatVersion.
				CurrentFormatVersion = s_DataFile.FormatVersion;
			}
			return (s_DataFile);
		}}

		public static int CurrentFormatVersion = 1007;

		/// <summary>
		/// One-entry memo for GetProcedureForChart, compared by reference. A null _lastProc is also
		/// remembered, so a failed chart is not looked up again until a different chart is asked
		/// for.
		/// </summary>
		FileSet				_lastChartForProc;
		IProcedure			_lastProc;

		static Dictionary<string, int>	s_NumericSuffixes;
		/// <summary>
		/// Set by a LoadedProcedure while it loads, unloads or unassigns, and cleared in finally
		/// blocks. While it is non-null, OnFlightPlanModified returns at once and UnAssign on the
		/// same object does nothing.
		/// </summary>
		protected static ILoadedProcedure	s_LoadingProcedureInProgress;

		/// <summary>
		/// Both caches are keyed by the packed AirportCode value. ProcedureCache holds at most 7
		/// airports. ProcIndexCache is never trimmed and also keeps -1 for airports with no entry.
		/// </summary>
		public static Dictionary<uint, AirportProcedures>	ProcedureCache = new Dictionary<uint, AirportProcedures>();
		public static Dictionary<uint, int>	ProcIndexCache = new Dictionary<uint, int>();

		/// <summary>
		/// Returns a floor for climb or descent rate in feet per minute. Through speedFPM it also
		/// gives the horizontal speed in feet per minute; _FindDynamicCoordinate_CA uses both
		/// numbers.
		/// </summary>
		public static int FindMinVertSpeedFPM(Speed speed, out int speedFPM)
		{
			speedFPM = speed.ToDistancePerMinute().Feet;
			// The minimum vertical speed is this fixed fraction (about 8.7%) of the horizontal
			// feet per minute. At 90 kt (about 9,115 ft/min) that is about 797 fpm.
			return ((int)(speedFPM * 0.08748866352592401));
		}

		/// <summary>
		/// True only when a header for this airport exists in the data file. When the file is
		/// absent the index is -1, so the result is false.
		/// </summary>
		public bool DoesChartHaveProcedures(FileSet chart)
		{
			int index = _GetProceduresIndexForAirport(chart.Airport);
			return (index >= 0);
		}

		/// <summary>
		/// Resolves a chart to its procedure through the airport's procedure set, then
		/// GetProcedureForChartByName. A chart with no match gets a cached empty placeholder, not
		/// null. Null comes back only when the chart is null or the airport has no procedure set.
		/// </summary>
		public IProcedure GetProcedureForChart(FileSet chart)
		{
			if (chart == null)
			{
				return(null);
			}
			// The memo is refreshed only when a different chart object arrives. Asking again with
			// the same chart returns the stored result, even if that result was null.
			if (chart != _lastChartForProc)
			{
				var procs = GetProceduresForAirport(chart.Airport);
				if (procs == null)
				{
					Log.WarnLimited("GetProcForChart() - no procs found: {0}", chart);
					_lastProc = null;
				}
				else
				{
					_lastProc = procs.GetProcedureForChartByName(chart);
					if (_lastProc == null)
					{
						Log.WarnLimited("GetProcForChart() - proc not found: {0}", chart);
					}
				}
				// Recorded after both the success and the failure branch, so a failing chart is
				// not retried until another chart is asked for.
				_lastChartForProc = chart;
			}
			return(_lastProc);
		}

		public AirportProcedures GetProceduresForChartAirport(FileSet plate, FlightPlan fp)
		{
			// Load is called first so that plate.Airport is filled in before it is read.
			plate.Load();
			return (GetProceduresForAirport(plate.Airport));
		}

		/// <summary>
		/// Cache first, then the header index, then deserialization of the record. Unknown airports
		/// get an empty set tagged with the upper-cased ICAO code. An exception logs and returns a
		/// fresh empty set that is not cached, so the next call tries again.
		/// </summary>
		public AirportProcedures GetProceduresForAirport(lorriRo.Airport.Header apt)
		{
			try
			{
				AirportProcedures aptData;
				// Keyed by the packed airport code, not by the ICAO string, so two airports that
				// share an ICAO code still get separate entries.
				if (!ProcedureCache.TryGetValue(apt.AirportCode._value, out aptData))
				{
					int index = _GetProceduresIndexForAirport(apt);
					if (index < 0)
					{
						// With no database entry, an empty procedure set keyed by ICAO is cached,
						// so unknown airports still answer without a file lookup.
						var icaoID = apt.MoreInfo.ICAO_Code;
						// A code longer than 5 characters can't become a String5. Null is returned
						// and nothing is added to ProcedureCache, although ProcIndexCache already
						// holds -1 for this airport.
						if ((icaoID == null) || (icaoID.Length > 5))
						{
							return (null);
						}
						aptData = new AirportProcedures
						{
							AirportID_ICAO = (String5)apt.MoreInfo.ICAO_Code.ToUpper()
						};
					}
					else
					{
						// The index comes from a backward scan of Headers. DeserializeItem reads
						// the full record at that header's position.
						var hdr = DataFile.Headers[index];
						aptData = DataFile.DeserializeItem(hdr);
					}
					// A small cache: once it reaches 7 airports it is cleared entirely, not
					// trimmed.
					if (ProcedureCache.Count >= 7)
					{
						// Example: with 7 airports cached, asking for an 8th empties the cache, so
						// only the new airport remains.
						ProcedureCache.Clear();
					}
					// Add cannot throw on a duplicate here, because TryGetValue has just missed
					// for this key.
					ProcedureCache.Add(apt.AirportCode._value, aptData);
				}
				return(aptData);
			}
			catch (Exception ex)
			{
				Log.Error("Arinc.GetProcsForApt() - exception: {0}, {1}", apt, ex);
				return (new AirportProcedures
				{
					AirportID_ICAO = (String5)(apt.MoreInfo.ICAO_Code ?? string.Empty).ToUpper()
				});
			}
		}
		/// <summary>
		/// Memoizing wrapper around the linear header scan. A missing data file returns -1 without
		/// caching, so the airport is scanned once the file appears.
		/// </summary>
		int _GetProceduresIndexForAirport(lorriRo.Airport.Header apt)
		{
			if (DataFile == null)
			{
				return (-1);
			}
			int index;
			if (!ProcIndexCache.TryGetValue(apt.AirportCode._value, out index))
			{
				index = __GetProceduresIndexForAirport(apt);
				// Misses are cached as -1 too, so the linear scan runs once per airport.
				ProcIndexCache.Add(apt.AirportCode._value, index);
			}
			return(index);

		}

		static int s_InvalidAptCodeCount = 0;
		/// <summary>
		/// Packs the ICAO code (or the FAA code when there is no ICAO code) and the FAA code into
		/// 32-bit IDs and compares each header against both.
		/// </summary>
		int __GetProceduresIndexForAirport(lorriRo.Airport.Header apt)
		{
			var icaoID = apt.MoreInfo.ICAO_Code;
			var faaID = apt.AirportCode.StringValue;
			var len = icaoID?.Length ?? 0;
			// Codes longer than 4 characters can't be packed into the 32-bit ID and are counted as
			// invalid.
			if (faaID.Length > 4)
			{
				s_InvalidAptCodeCount++;
				return (-1);
			}
			// Example: with no ICAO code, idCode and faaCode are packed from the same FAA string,
			// so both tests in the loop compare the same value.
			var idCode = NavDB.StaticString.ConvertString4ToUint32(icaoID ?? faaID);
			var faaCode = NavDB.StaticString.ConvertString4ToUint32(apt.AirportCode.StringValue);

			// The scan runs from the end, so a later header wins when IDs repeat; either the ICAO
			// or the FAA code may match.
			for (int i = DataFile.Headers.Count - 1; i >= 0; i--)
			{
				var hdr = DataFile.Headers[i];
				if (hdr.IdCode == idCode)
					return (i);
				if (hdr.IdCode == faaCode)
					return(i);
			}
			return (-1);
		}

		/// <summary>
		/// Base name of a plate's FAA file, compared with Procedure.PlateName.
		/// </summary>
		public static string GetPlateBaseName(FileSet plate)
		{
			return (GetBaseName(plate.FaaFilename));
		}

		public static string GetBaseName(string chartName)
		{
			// "abc_2.pdf" gives "abc": the extension and anything after the first underscore are
			// removed, and the result is lower-case.
			int dot = chartName.IndexOf('.');
			string name;
			// dot > 0 and not >= 0, so a name starting with '.' keeps the whole string, e.g.
			// ".abc" stays ".abc".
			if (dot > 0)
				name = chartName.Substring(0, dot).ToLower();
			else
				name = chartName.ToLower();
			int underscore = name.IndexOf('_');
			string result;
			if (underscore < 0)
				result = name;
			else
				result = name.Substring(0, underscore);
			return(result);
		}

		/// <summary>
		/// Numbers the given suffixes 1, 2, 3… in argument order. Dictionary.Add throws if a suffix
		/// is already present.
		/// </summary>
		static void _AddNumericSuffixes(params string[] suffixes)
		{
			int value = 1;
			foreach (var suffix in suffixes)
			{
				s_NumericSuffixes.Add(suffix, value++);
			}
		}

		/// <summary>
		/// Creates one route waypoint for element p, gives it an altitude from p and prevEl, tags
		/// it with its procedure, inserts it at index and advances index. When creation fails,
		/// nothing is inserted, index does not move and null is returned.
		/// </summary>
		public static Waypoint InsertWaypointToFlightPlan(IProcedurePath path, ProcedureElement p, FlightPlan fp, ref int index, List<Waypoint> waypoints, ILoadedProcedure loadedProc, ProcedureElement prevEl)
		{
			// Requires index ≥ 1; the new waypoint is chained after the route point just before
			// the insert position.
			var prevWP = fp.Route[index - 1];
			// CreateWaypoint builds the point on fp.Route, so SetWaypointTargetAltitude can
			// already see the plan's IsIgnoringAllAltitudes flag through wp.Route.Plan.
			var wp = p.CreateWaypoint(path, fp, prevWP);
			if (wp != null)
			{
				p.SetWaypointTargetAltitude(wp, prevEl);
				wp.ProcedureElement = p;
				// The sequence number recorded here is the offset value _LoadSubpathToFlightPlan
				// wrote into p. Custom-path matching in LoadedProcedure.LoadToFlightPlan compares
				// against it.
				wp.ProcedureElementSeqNumber = p.SequenceNumber;
				wp.ProcedureOwner = loadedProc;
				_InsertWaypoint(wp, fp, ref index, waypoints, loadedProc);
			}
			return (wp);
		}

		/// <summary>
		/// Adds wp both to the caller's waypoint list and to the route. Advancing index keeps a run
		/// of inserts in element order.
		/// </summary>
		protected static void _InsertWaypoint(Waypoint wp, FlightPlan fp, ref int index, List<Waypoint> waypoints, ILoadedProcedure loadedProc)
		{
			if (wp != null)
			{
				waypoints.Add(wp);
				fp.Route.Insert(index, wp);
				index++;
			}
		}

		/// <summary>
		/// One airport's procedure record, read from and written to the data file. Every Approach,
		/// Departure and Arrival holds a back-reference to it, through which path sets reach
		/// Runways when they place runway waypoints.
		/// </summary>
		public class AirportProcedures : IDataFileItem<AirportProcedures.Header, AirportProcedures>
		{
			public String5					AirportID_ICAO;
			public List<Approach>			Approaches = new List<Approach>();
			public List<Departure>			Departures = new List<Departure>();
			public List<Arrival>			Arrivals = new List<Arrival>();
			public List<ProcedureLink>		Links = new List<ProcedureLink>();
			/// <summary>
			/// Keyed by the runway ID as a string. ProcedureElement.CreateWaypoint looks runway
			/// elements up here by FixID.
			/// </summary>
			public Dictionary<string, ArincRunway>	Runways = new Dictionary<string, ArincRunway>();

			/// <summary>
			/// Lazy; any chart type other than Approach, Departure or STAR yields nothing.
			/// </summary>
			public IEnumerable<IProcedure> GetProcedures(Charts.Type chartType)
			{
				switch (chartType)
				{
				case Charts.Type.Approach:
					{
						foreach (var appr in Approaches)
						{
							yield return (appr);
						}
						break;
					}
				case Charts.Type.Departure:
					{
						foreach (var dept in Departures)
						{
							yield return (dept);
						}
						break;
					}
				case Charts.Type.STAR:
					{
						foreach (var star in Arrivals)
						{
							yield return (star);
						}
						break;
					}
				}
			}
			/// <summary>
			/// Returns 0 for chart types that have no procedure list.
			/// </summary>
			public int GetProceduresCount(Charts.Type chartType)
			{
				switch (chartType)
				{
				case Charts.Type.Approach:
					{
						return (Approaches.Count);
					}
				case Charts.Type.Departure:
					{
						return (Departures.Count);
					}
				case Charts.Type.STAR:
					{
						return (Arrivals.Count);
					}
				}
				return (0);
			}
			/// <summary>
			/// Yields approaches, then departures, then arrivals.
			/// </summary>
			public IEnumerable<IProcedure> AllProcedures()
			{
				foreach (var appr in Approaches)
				{
					yield return (appr);
				}
				foreach (var dept in Departures)
				{
					yield return (dept);
				}
				foreach (var star in Arrivals)
				{
					yield return (star);
				}
			}

			/// <summary>
			/// Finds the procedure whose PlateName is the chart's base name, or lists it in a
			/// '|'-led form such as "|abc|abd". A chart that fails to load gives null. A chart with
			/// no match gets a cached empty placeholder of the matching procedure type.
			/// </summary>
			public IProcedure GetProcedureForChartByName(FileSet chart)
			{
				chart.Load();
				if (!chart.IsLoaded)
				{
					Log.WarnLimited("ArincDB.GetProcForChart() - chart failed to load: {0}", chart);
					return (null);
				}
				var chartBaseName = ArincDB.GetPlateBaseName(chart);
				var procs = GetProcedures(chart.ChartType);
				foreach (var proc in procs)
				{
					// Procedures without a plate name can never match, so they are skipped before
					// the first character of the name is read.
					if ((proc.PlateName == null) || (proc.PlateName == ""))
					{
						continue;
					}
					if (proc.PlateName == chartBaseName)
					{
						// Side effect: the matched procedure's Plate is set to this chart, so
						// Plate reflects the most recent chart matched to it.
						proc.Plate = chart;
						return (proc);
					}
					else if (proc.PlateName[0] == '|')
					{
						// Example: PlateName "|abc|abd" gives ["abc", "abd"], so the chart base
						// name "abd" matches the second entry.
						var dupNames = proc.PlateName.Substring(1).Split('|');
						foreach (var dupName in dupNames)
						{
							if (dupName == chartBaseName)
							{
								proc.Plate = chart;
								return (proc);
							}
						}
					}
				}
				IProcedure emptyProc;
				// A placeholder procedure is cached per chart, so repeated lookups return the same
				// empty instance.
				if (!_emptyProcs.TryGetValue(chart.UniqueID, out emptyProc))
				{
					emptyProc = _CreateEmptyProcedure(chart);
					emptyProc.AirportId = (String5)chart.AirportCode;
					emptyProc.ID = "---";
					emptyProc.IsEmpty = true;
					emptyProc.Plate = chart;
					emptyProc.PlateName = chart.FaaFilename;
					_emptyProcs.Add(chart.UniqueID, emptyProc);
				}
				return (emptyProc);
			}
			/// <summary>
			/// STAR gives an Arrival and Approach gives an Approach; every other chart type gives a
			/// Departure.
			/// </summary>
			private IProcedure _CreateEmptyProcedure(FileSet plate)
			{
				var chartType = plate.ChartType;
				switch (chartType)
				{
				case Charts.Type.STAR:
					return new Arrival(this);
				case Charts.Type.Approach:
					return new Approach(this);
				}
				return new Departure(this);
			}

			/// <summary>
			/// Layout: ICAO code, then count and items for approaches, departures and arrivals,
			/// then runways. Runway keys are not written; Deserialize rebuilds them from each
			/// runway's ID. Links are never written.
			/// </summary>
			public void Serialize(BinaryWriter writer)
			{
				writer.Write(AirportID_ICAO.EncodedValue);

				var count = Approaches.Count;
				writer.Write(count);
				foreach (var appr in Approaches)
				{
					appr.Serialize(writer);
				}

				count = Departures.Count;
				writer.Write(count);
				foreach (var dept in Departures)
				{
					dept.Serialize(writer);
				}

				count = Arrivals.Count;
				writer.Write(count);
				foreach (var star in Arrivals)
				{
					star.Serialize(writer);
				}

				count = Runways.Count;
				writer.Write(count);
				foreach (var kv in Runways)
				{
					kv.Value.Serialize(writer);
				}
			}
			/// <summary>
			/// The read order must match Serialize exactly: ICAO, approaches, departures, arrivals,
			/// runways. Links are not stored.
			/// </summary>
			public static AirportProcedures Deserialize(BinaryReader reader)
			{
				// Each procedure is built with `result` as its owner before its own Deserialize
				// runs, so element and path code can reach Runways through it.
				var result = new AirportProcedures();

				result.AirportID_ICAO.EncodedValue = reader.ReadUInt32();

				var count = reader.ReadInt32();
				result.Approaches.Capacity = count;
				for (int i = 0; i < count; i++)
				{
					// Approach.Deserialize also reads the missed path through OnDeserialize, so
					// the next read lands on the next approach.
					var appr = new Approach(result);
					appr.Deserialize(reader, Approach.ApproachElement.Create, Approach.ApproachPath.Create);
					result.Approaches.Add(appr);
				}

				count = reader.ReadInt32();
				result.Departures.Capacity = count;
				for (int i = 0; i < count; i++)
				{
					var dept = new Departure(result);
					dept.Deserialize(reader, Departure.DepartureElement.Create, Departure.DeparturePath.Create);
					result.Departures.Add(dept);
				}

				count = reader.ReadInt32();
				result.Arrivals.Capacity = count;
				for (int i = 0; i < count; i++)
				{
					var star = new Arrival(result);
					star.Deserialize(reader, Arrival.ArrivalElement.Create, Arrival.ArrivalPath.Create);
					result.Arrivals.Add(star);
				}

				count = reader.ReadInt32();
				// The runway dictionary is replaced by one sized for count.
				result.Runways = new Dictionary<string, ArincRunway>(count);
				for (int i = 0; i < count; i++)
				{
					var arincRw = ArincRunway.Deserialize(reader);
					// Runway IDs must be unique or Add throws.
					result.Runways.Add((string)arincRw.ID, arincRw);
				}

				return (result);
			}

			/// <summary>
			/// Only the ID is filled in; FilePosition stays 0 here.
			/// </summary>
			AirportProcedures.Header IDataFileItem<AirportProcedures.Header, AirportProcedures>.CreateHeader()
			{
				var hdr = new AirportProcedures.Header
				{
					ID = AirportID_ICAO.Value,
				};
				return (hdr);
			}

			/// <summary>
			/// Returns None for every input, so text searches never match procedure records.
			/// </summary>
			lorriRo.Data.ResultMatchType IDataFileItem<AirportProcedures.Header, AirportProcedures>.IsTextMatch(byte[] searchText, bool idOnly, lorriRo.Data.ResultMatchType hdrMatchResult)
			{
				return (ResultMatchType.None);
			}

			Coordinate IDataFileItem<AirportProcedures.Header, AirportProcedures>.Location
			{
				get { return (Coordinate.Null); }
			}

			/// <summary>
			/// Fixed 8-byte index entry: the packed ID and the record's file position, written in
			/// that order. GetByteSize reports the same 8 bytes.
			/// </summary>
			public class Header : IDataFileHeader<Header, AirportProcedures>, IHasByteSize, IHasBoundingRegion
			{
				public uint IdCode;
				public string ID
				{
					// Getting and setting go through the 4-character packing, so an ID longer than
					// the packing can hold cannot come back unchanged.
					get { return (NavDB.StaticString.ConvertUint32ToString(IdCode)); }
					set { IdCode = NavDB.StaticString.ConvertString4ToUint32(value); }
				}
				public int FilePosition { get; set; }

				public ResultMatchType IsTextMatch(byte[] searchText, bool idOnly)
				{
					return (ResultMatchType.None);
				}

				public bool IsExactIdMatch(uint idCode)
				{
					return (idCode == IdCode);
				}

				public Coordinate Location
				{
					get { return (Coordinate.Null); }
				}

				public int IdLength
				{
					get { return (ID.Length); }
				}

				/// <summary>
				/// Every data version is read by the same AirportProcedures.Deserialize.
				/// </summary>
				public AirportProcedures DeserializeItem(int dataVersion, System.IO.BinaryReader reader)
				{
					return (AirportProcedures.Deserialize(reader));
				}
				public void Serialize(System.IO.BinaryWriter writer)
				{
					writer.Write(IdCode);
					writer.Write(FilePosition);
				}
				/// <summary>
				/// Reads exactly the two fields Serialize writes, in the same order.
				/// </summary>
				public static AirportProcedures.Header Deserialize(System.IO.BinaryReader reader)
				{
					var result = new AirportProcedures.Header
					{
						IdCode = reader.ReadUInt32(),
						FilePosition = reader.ReadInt32(),
					};
					return (result);
				}

				long IHasByteSize.GetByteSize()
				{
					return (8L);
				}

				GeoRectangle IHasBoundingRegion.GetBoundingRegion()
				{
					return (GeoRectangle.Null);
				}

				/// <summary>
				/// Adapter that the DataFile constructor takes; it passes header reads and writes
				/// through to Header.
				/// </summary>
				public class Serializer : ISerializer<AirportProcedures.Header>
				{
					public ushort SerializationFormat
					{
						get { return (_serializationFormat); }
						set { _serializationFormat = value; }
					}
					public System.IO.BinaryReader Reader
					{
						get;
						set;
					}
					ushort _serializationFormat = 1;
					public AirportProcedures.Header Deserialize(System.IO.BinaryReader reader)
					{
						return (AirportProcedures.Header.Deserialize(reader));
					}
					public void Serialize(AirportProcedures.Header hdr, System.IO.BinaryWriter writer)
					{
						hdr.Serialize(writer);
					}
				}
			}

			/// <summary>
			/// Kept per AirportProcedures object. When ProcedureCache drops this object, a later
			/// lookup builds new placeholders.
			/// </summary>
			readonly Dictionary<string, IProcedure> _emptyProcs = new Dictionary<string, IProcedure>();
		}

		/// <summary>
		/// One procedure: a common path plus optional first-tier (Transitions1) and second-tier
		/// (Transitions2) transitions. T is the element type, and _pathConstructor builds the
		/// matching path subclass, so each subclass supplies both through its constructor.
		/// </summary>
		public abstract class Procedure<T> : IProcedure where T : ProcedureElement
		{
			FileSet	_plate;
			String5	_airportId;

			public String5	CycleDate;
			public AirportProcedures	Procedures;

			/// <summary>
			/// Transitions1 holds paths flown before the common path, and Transitions2 those after
			/// it; GetTransitionList picks between them by PrecedesCommonPath. A null dictionary
			/// means the tier is absent, and PathCount counts it as 1.
			/// </summary>
			public Dictionary<String5, ProcedurePath<T>>	Transitions1;
			public Dictionary<String5, ProcedurePath<T>>	Transitions2;
			public ProcedurePath<T>		CommonPath;

			/// <summary>
			/// Static per closed generic type, so TransitionList&lt;T1&gt;.ToString shares it with
			/// every procedure of the same element type.
			/// </summary>
			static StringBuilder _sb = new StringBuilder();

			/// <summary>
			/// FinalID names the common path and MissedID the approach missed path. Neither is
			/// serialized; both are passed back in when the paths are read.
			/// </summary>
			protected static String5	FinalID = new String5("FINAL");
			protected static String5	MissedID = new String5("MISS");

			public abstract Charts.Type PlateType { get; }
			public abstract ArincDB.PathType PathType { get; }
			public abstract int GetFirstInsertIndex(FlightPlan fp, Waypoint aptWP);
			public abstract IProcedurePathSet FindShortestPath(FlightPlan fp, Waypoint aptWP, string preferredTransition);
			protected abstract ILoadedProcedure OnLoadToFlightPlan(FlightPlan fp, ProcedurePath<T>.Set path, Waypoint airportWP, Waypoint.WaypointTypeInfo.AirportWaypointInfo aptInfo, bool unloadIt);

			public string PlateName { get; set;}

			public bool IsEmpty { get; set; }

			public FileSet	Plate
			{
				get {return (_plate);}
				set
				{
					_plate = value;
				}
			}
			public String5	AirportId
			{
				get {return (_airportId);}
				set
				{
					_airportId = value;
				}
			}

			public string ID { get; set; }

			/// <summary>
			/// Finds the route's waypoint for this procedure's airport. It is null when the plan
			/// doesn't contain that airport.
			/// </summary>
			public Waypoint GetAirportWaypoint(FlightPlan fp)
			{
				return (fp.FindAirportWaypoint(_airportId.Value));
			}

			/// <summary>
			/// For arrivals and approaches, finds the first procedural waypoint that has its own
			/// positive altitude and a valid target. If that target is above the take-off altitude,
			/// the first waypoint is raised to it. Example: take-off 500 ft, first such target
			/// 4,000 ft, first waypoint at 3,000 ft → it becomes 4,000 ft.
			/// </summary>
			public virtual void OnReasonableAltitudeSet(FlightPlan fp, ILoadedProcedure lp)
			{
				if (this.PlateType == Charts.Type.Departure)
				{
					return;
				}
				if ((lp == null) || (lp.Waypoints.Count < 2))
				{
					return;
				}
				var plateType = this.PlateType;
				var apt = GetAirportWaypoint(fp);
				if (apt == null)
				{
					return;
				}
				var takeOffLoc = apt.PreviousTakeOffLocation;
				if (takeOffLoc == null)
				{
					// Without an earlier take-off point, the plan's first waypoint stands in for
					// the take-off altitude.
					takeOffLoc = fp.Route.FirstWaypoint;
				}
				var takeOffAlt = takeOffLoc._TargetAltitudeSet;
				Waypoint maxUsedWP = null;
				foreach (var wp in lp.Waypoints)
				{
					// Runways and points without an element have no procedural altitude to take
					// part in the search.
					if (wp.IsProceduralRunway || (wp.ProcedureElement == null))
					{
						continue;
					}
					if (wp.ProcedureElement._DefaultAltitude.Feet <= 0)
					{
						continue;
					}
					// The loop stops at the first qualifying waypoint, so later and higher targets
					// are never compared.
					if (wp._TargetAltitudeSet.IsValid)
					{
						maxUsedWP = wp;
						break;
					}
				}
				if (maxUsedWP != null)
				{
					if (takeOffAlt.IsNull || (maxUsedWP._TargetAltitudeSet.Feet > takeOffAlt.Feet))
					{
						var firstWP = lp.Waypoints[0];
						// For arrivals and approaches, the first waypoint is raised to the first
						// valid procedural target altitude when that is above the take-off
						// altitude.
						if (firstWP._TargetAltitudeSet.IsNull || (firstWP._TargetAltitudeSet.Feet < maxUsedWP._TargetAltitudeSet.Feet))
						{
							firstWP.TargetAltitude = maxUsedWP._TargetAltitudeSet;
						}
					}
				}
			}


			#region Search

			/// <summary>
			/// Creates the dictionary on demand, so code adding transitions never has to test for
			/// null.
			/// </summary>
			protected Dictionary<String5, ProcedurePath<T>> _GetTransitions1()
			{
				if (Transitions1 == null)
				{
					Transitions1 = new Dictionary<String5, ProcedurePath<T>>();
				}
				return (Transitions1);
			}
			protected Dictionary<String5, ProcedurePath<T>> _GetTransitions2()
			{
				if (Transitions2 == null)
				{
					Transitions2 = new Dictionary<String5, ProcedurePath<T>>();
				}
				return (Transitions2);
			}

			/// <summary>
			/// Builds an ID from the first key of each tier and resolves it with GetPath, e.g.
			/// "ABC" and "XYZ" give "ABC.XYZ". When PathCount is 0 (a tier dictionary exists but is
			/// empty) a "---" set holding only the common path is returned.
			/// </summary>
			public IProcedurePathSet	FirstPath
			{
				get
				{
					if (this.PathCount > 0)
					{
						var id = "";
						if ((Transitions1 != null) && (Transitions1.Count > 0))
						{
							id = Transitions1.Keys.First().Value;
							if ((Transitions2 != null) && (Transitions2.Count > 0))
							{
								id += "." + Transitions2.Keys.First().Value;
							}
						}
						else if ((Transitions2 != null) && (Transitions2.Count > 0))
						{
							id = Transitions2.Keys.First().Value;
						}
						return (GetPath(id));
					}
					return (new ProcedurePath<T>.Set("---", this, null, this.CommonPath, null));
				}
			}

			/// <summary>
			/// True when both tiers exist, even when one of them is empty.
			/// </summary>
			public bool HasMultiTransitions
			{
				get { return ((this.Transitions1 != null) && (this.Transitions2 != null)); }
			}

			public IEnumerable<String5> GetTransition1IDS()
			{
				if (Transitions1 != null)
				{
					foreach (var kv in Transitions1)
					{
						yield
							return (kv.Key);
					}
				}
			}
			public IEnumerable<String5> GetTransition2IDS()
			{
				if (Transitions2 != null)
				{
					foreach (var kv in Transitions2)
					{
						yield
							return (kv.Key);
					}
				}
			}
			/// <summary>
			/// Lists path IDs in the same order as GetAllPaths for one or two tiers, adding "
			/// (IAF)" only to single-tier paths that start at an IAF. When no tier exists it yields
			/// nothing, while GetAllPaths yields "---".
			/// </summary>
			public IEnumerable<string> GetAllPathIDs(bool withSuffix)
			{
				var list1 = Transitions1;
				var list2 = Transitions2;
				if (list1 != null)
				{
					if (list2 == null)
					{
						foreach (var kv1 in list1.Values)
						{
							if (withSuffix && kv1.StartsWithIAF)
							{
								yield
									return (kv1.FullID + " (IAF)");
							}
							else
							{
								yield
									return (kv1.FullID);
							}
						}
					}
					else
					{
						foreach (var kv1 in list1.Values)
						{
							foreach (var kv2 in list2.Values)
							{
								yield
									return (kv1.FullID + "." + kv2.FullID);
							}
						}
					}
				}
				else if (list2 != null)
				{
					foreach (var kv2 in list2.Values)
					{
						yield
							return (kv2.FullID);
					}
				}
			}

			/// <summary>
			/// Every path set this procedure offers. Single tier: one set per transition, with the
			/// transition dropped when it only repeats the common path. Two tiers: the cross
			/// product. No tiers: one "---" common-only set.
			/// </summary>
			public IEnumerable<IProcedurePathSet>	GetAllPaths()
			{
				var list1 = Transitions1;
				var list2 = Transitions2;
				if (list1 != null)
				{
					if (list2 == null)
					{
						foreach (var kv in list1.Values)
						{
							ProcedurePath<T> trans1 = kv;
							ProcedurePath<T> comm1 = this.CommonPath;
							// A transition that only repeats the start of the common path is
							// dropped, so its fixes aren't loaded twice.
							if ((comm1 != null) && (comm1.FirstWaypointID.EncodedValue == kv.FirstWaypointID.EncodedValue))
							{
								if (kv.WaypointCount == 1)
								{
									trans1 = null;
								}
								else if (kv.WaypointCount <= comm1.WaypointCount)
								{
									// Example: common path A-B-C. Transition A-B is dropped when
									// its B is equivalent to the common B; transition A-X is kept.
									// A transition longer than the common path is always kept.
									bool mustIgnore = true;
									for (int i = 1; i < kv.WaypointCount; i++)
									{
										// Starts at 1 because element 0 already matched through
										// FirstWaypointID.
										mustIgnore &= kv.Waypoints[i].IsEquivalent(comm1.Waypoints[i]);
									}
									if (mustIgnore)
									{
										trans1 = null;
									}
								}
							}
							// The set keeps the transition's FullID even when trans1 was dropped,
							// so the path is still listed under its transition name.
							var set = new ProcedurePath<T>.Set(
									kv.FullID,
									this,
									trans1,
									comm1,
									null
									);
							yield
								return (set);
						}
					}
					else
					{
						// For departures with several runway transitions, runway-less sets
						// ("---.X") are offered first.
						if (this.PlateType == Charts.Type.Departure)
						{
							if (list1.Count > 1)
							{
								foreach (var kv2 in list2.Values)
								{
									var set = new ProcedurePath<T>.Set("---." + kv2.FullID, this, null, this.CommonPath, kv2);
									yield
										return (set);
								}
							}
						}
						// Every first-tier transition is paired with every second-tier transition,
						// e.g. 2 × 3 gives 6 sets named "A.B".
						foreach (var kv1 in list1.Values)
						{
							foreach (var kv2 in list2.Values)
							{
								var set = new ProcedurePath<T>.Set(kv1.FullID + "." + kv2.FullID, this, kv1, this.CommonPath, kv2);
								yield
									return (set);
							}
						}
					}
				}
				else if (list2 != null)
				{
					foreach (var kv2 in list2.Values)
					{
						var set = new ProcedurePath<T>.Set(kv2.FullID, this, null, this.CommonPath, kv2);
						yield
							return(set);
					}
				}
				else
				{
					yield
						return(new ProcedurePath<T>.Set("---", this, null, this.CommonPath, null));
				}
			}

			public int PathCount
			{
				// The number of combinations: absent lists count as 1, e.g. 3 runway × 4 enroute
				// transitions = 12 paths.
				get { return (((Transitions1 != null) ? Transitions1.Count : 1) * ((Transitions2 != null) ? Transitions2.Count : 1)); }
			}

			IProcedurePath IProcedure.CommonPath
			{
				get { return (CommonPath); }
			}

			/// <summary>
			/// For approaches, the common path's last element; for departures and arrivals, the
			/// last element of FirstPath.
			/// </summary>
			public ProcedureElement	CrucialElement
			{
				get
				{
					var plateType = this.PlateType;
					if (plateType == Charts.Type.Approach)
					{
						return (this.CommonPath.LastWaypoint);
					}
					return (this.FirstPath.LastWaypoint);
				}
			}

			/// <summary>
			/// Picks the path set that best continues the route at wpIndex. Score = distance from
			/// that route point to the set's entry (the last element for departures) plus the set's
			/// own length. Common-only sets get a near-maximum score and a preferred transition
			/// gets a quarter score. A bad index or a single combination returns FirstPath.
			/// </summary>
			protected IProcedurePathSet _FindShortestPath(FlightPlan fp, int wpIndex, string preferredTransition)
			{
				if ((wpIndex < 0) || (wpIndex >= fp.Route.Count) || (this.PathCount == 1))
				{
					return (this.FirstPath);
				}
				IProcedurePathSet result = null;
				var orgWP = fp.Route[wpIndex];
				var target = orgWP.Location;
				var minDist = Distance.MaxValue;
				var prevWP = orgWP;
				if (preferredTransition != null)
				{
					var periodIndex = preferredTransition.IndexOf('.');
					// A transition prefix is cut at the dot only when it is at least 3 characters
					// long.
					if (periodIndex >= 3)
					{
						preferredTransition = preferredTransition.Substring(0, periodIndex);
					}
				}
				foreach (var set in this.GetAllPaths())
				{
					var elem = (this.PlateType == Charts.Type.Departure) ? set.LastWaypoint : set.FirstWaypoint;
					// CreateWaypoint also links the candidate after prevWP by setting
					// prevWP.NextWaypoint.
					var pr0 = elem.CreateWaypoint(set, fp, prevWP);
					// When the entry element can't be placed, the gap counts as zero and only the
					// length is scored.
					var diff = (pr0 != null) ? Utilities.Geo.FindDistance(target, pr0.Location) : Distance.Zero;
					// CalculateLength moves prevWP to the last point it created.
					var length = set.CalculateLength(fp, ref prevWP);
					var addedDist = diff + length;
					if ((set.FullID == "ALL") || (set.IsCommon))
					{
						// Sets made only of a common path are pushed to the end, so they are
						// chosen only when nothing else exists.
						addedDist.Feet = Distance.MaxValue.Feet - 1;		// favor SIDS/STARs
					}
					if ((preferredTransition != null) && set.FullID.StartsWith(preferredTransition))
					{
						// A shift of 2 quarters the score, strongly favoring the preferred
						// transition.
						addedDist.Feet >>= 2;		// favor preferred transition
					}
					// Strict less-than: on a tie the set seen first is kept.
					if (addedDist < minDist)
					{
						minDist = addedDist;
						result = set;
					}
					// The next set is measured from this candidate's first created point; the
					// chaining is kept as it is.
					prevWP = pr0;
				}
				// Reached only when GetAllPaths yields nothing, which happens when a tier
				// dictionary exists but is empty.
				if (result == null)
				{
					result = new ProcedurePath<T>.Set("---", this, null, this.CommonPath, null);
				}
				return (result);
			}

			/// <summary>
			/// An EncodedValue of 0 marks a missing part. Example: ("ABC", empty) resolves "ABC",
			/// and (empty, "XYZ") resolves "XYZ".
			/// </summary>
			public IProcedurePathSet	GetPath(String5 tran1, String5 tran2)
			{
				if (tran1.EncodedValue != 0)
				{
					if (tran2.EncodedValue != 0)
					{
						return (GetPath(tran1.Value + "." + tran2.Value));
					}
					return (GetPath(tran1.Value));
				}
				if (tran2.EncodedValue != 0)
				{
					return (GetPath(tran2.Value));
				}
				return (GetPath(""));
			}
			/// <summary>
			/// Splits a path ID at its first '.'. Example: "ABC.XYZ" gives id1 "ABC", id2 "XYZ" and
			/// true; "ABC" gives id1 "ABC" and false; "" leaves both empty.
			/// </summary>
			public bool	GetPathTransitions(string pathID, out String5 id1, out String5 id2)
			{
				var plusIndex = pathID.IndexOf('(');
				// "ABC (IAF)" is cut to "ABC" by removing the suffix and the space before it.
				if (plusIndex > 2)
				{
					pathID = pathID.Substring(0, plusIndex-1);
				}
				id1 = (String5)string.Empty;
				id2 = (String5)string.Empty;
				if (!string.IsNullOrEmpty(pathID))
				{
					var dotIndex = pathID.IndexOf('.');
					if (dotIndex >= 0)
					{
						id1 = (String5)pathID.Substring(0, dotIndex);
						id2 = (String5)pathID.Substring(dotIndex + 1);
						return (true);
					}
					id1 = (String5)pathID;
				}
				return (false);
			}
			/// <summary>
			/// Resolves a path ID such as "ABC", "ABC.XYZ" or "ABC (IAF)" to a set. A dotted ID
			/// looks each part up in its own tier, and a plain ID tries Transitions1 first, then
			/// Transitions2. Missing parts are left null, so an unknown ID still gives a set with
			/// just the common path.
			/// </summary>
			public IProcedurePathSet	GetPath(string pathID)
			{
				var plusIndex = pathID.IndexOf('(');
				if (plusIndex > 2)
				{
					pathID = pathID.Substring(0, plusIndex-1);
				}
				// An empty placeholder procedure has no transitions, so one empty path is built
				// once and reused for every ID.
				if (this.IsEmpty)
				{
					if (this._emptyPath == null)
					{
						this._emptyPath = _CreateEmptyPath();
					}
					return (this._emptyPath);
				}
				ProcedurePath<T> t1 = null;
				ProcedurePath<T> t2 = null;
				if (!string.IsNullOrEmpty(pathID))
				{
					String5 id1, id2;
					if (GetPathTransitions(pathID, out id1, out id2))
					{
						if (Transitions1 != null)
						{
							// Example: "---.XYZ" finds no "---" in Transitions1, so t1 stays null
							// and only XYZ is looked up.
							Transitions1.TryGetValue(id1, out t1);
						}
						if (Transitions2 != null)
						{
							Transitions2.TryGetValue(id2, out t2);
						}
					}
					else
					{
						if (Transitions1 != null)
						{
							Transitions1.TryGetValue((String5)pathID, out t1);
						}
						if (Transitions2 != null)
						{
							if (t1 == null)
							{
								Transitions2.TryGetValue((String5)pathID, out t2);
							}
							else if (Transitions2.Count > 0)
							{
								// A single ID that matches a Transitions1 entry is paired with the
								// first Transitions2 key, so the path keeps going.
								id2 = Transitions2.Keys.FirstOrDefault();
								// Compares with the String5 made from a null string, which is what
								// FirstOrDefault yields for an empty key list.
								if (id2 != (String5)(string)null)
								{
									Transitions2.TryGetValue(id2, out t2);
									// The ID is rewritten to the two-part form, so the set's
									// FullID names both transitions.
									pathID = (string)id1 + "." + (string)id2;
								}
							}
						}
					}
				}
				var com = this.CommonPath;
				// When a transition stands for the common path, the common path is left out so its
				// fixes aren't repeated.
				if ((t1 != null) && t1.IsCommon || (t2 != null) && t2.IsCommon)
				{
					// && binds tighter than ||, so this runs when either transition is marked
					// IsCommon.
					com = null;
				}
				// The set keeps the caller's pathID even when a lookup failed, so FullID can name
				// a transition that the set does not hold.
				var set = new ProcedurePath<T>.Set(
						pathID,
						this,
						t1,
						com,
						t2
						);
				return (set);
			}

			IProcedurePathSet	_emptyPath;
			/// <summary>
			/// The chart type picks the element type. `this as` yields null when the runtime type
			/// doesn't match the plate type.
			/// </summary>
			IProcedurePathSet	_CreateEmptyPath()
			{
				var chartType = this.PlateType;
				switch (chartType)
				{
				case Charts.Type.STAR:
					return new ProcedurePath<ArincDB.Arrival.ArrivalElement>.Set("---", this as ArincDB.Arrival,
						null, new ArincDB.Arrival.ArrivalPath((String5)"---", this as ArincDB.Arrival), null);
				case Charts.Type.Approach:
					return new ProcedurePath<ArincDB.Approach.ApproachElement>.Set("---", this as ArincDB.Approach,
						null, new ArincDB.Approach.ApproachPath((String5)"---", this as ArincDB.Approach), null);
				default:
					return new ProcedurePath<ArincDB.Departure.DepartureElement>.Set("---", this as ArincDB.Departure,
						null, new ArincDB.Departure.DeparturePath((String5)"---", this as ArincDB.Departure), null);
				}
			}
			#endregion

			/// <summary>
			/// The base constructor always creates a common path with a new empty list through
			/// pathConstructor; Departure then replaces it.
			/// </summary>
			public Procedure(AirportProcedures procs, Func<String5, Procedure<T>, List<T>, ProcedurePath<T>> pathConstructor)
			{
				this.Procedures = procs;
				_pathConstructor = pathConstructor;
				this.CommonPath = pathConstructor(FinalID, this, null);
			}

			public override string ToString()
			{
				_sb.Length = 0;
				// The two transition counts are written without a separator, e.g. 2 and 3 print as
				// "23".
				return (PlateType.ToString() + "[" + (string)_airportId + ", " + ID + ", " + ((Transitions1 != null) ? Transitions1.Count : 0).ToString() + ((Transitions2 != null) ? Transitions2.Count : 0) + ", " + this.CommonPath.Waypoints.Count.ToString() + ", " + this.PlateName + "]" + ((this.IsEmpty == true) ? "-EMPTY" : ""));
			}

			public ILoadedProcedure LoadToFlightPlan(FlightPlan fp, ProcedurePath<T>.Set path)
			{
				// Competing procedures on the same plate are removed before the new one is loaded.
				fp.UnAssignCompetingProcedure(this.Plate, true);

				return (this._LoadToFlightPlan(fp, path));
			}

			/// <summary>
			/// Finds the airport waypoint that will take the procedure, appending one when the
			/// airport isn't in the plan. It then clears competing procedures, runs the subclass
			/// load and, on success, records the procedure and path on the chart, pins the plate
			/// and saves the plan.
			/// </summary>
			ILoadedProcedure _LoadToFlightPlan(FlightPlan fp, ProcedurePath<T>.Set path)
			{
				CurrentState.App.MissedFix = null;

				var existingAptWP = fp.FindWaypointToLoadProcedure(path.Plate);
				bool wasAptWPloaded = false;
				// When no waypoint is free to take the procedure, the one already holding a loaded
				// procedure is reused; the subclass unloads the old procedure.
				if (existingAptWP == null)
				{
					wasAptWPloaded = true;
					existingAptWP = fp.FindWaypointWithAlreadyLoadedProcedure(path.Plate);
				}
				if (existingAptWP == null)
				{
					// With no airport in the plan, a procedural airport waypoint is appended.
					var apt = NavDB.Find.AirportByCode(_airportId.Value);
					if (apt.IsValid)
					{
						var wp = Waypoint.CreateProcedural(fp.Route);
						wp.AssociateToAirport(apt);
						fp.AppendRoutePoint(wp, true);
						existingAptWP = wp;
					}
				}
				if (existingAptWP != null)
				{
					// Marked as no longer a real plan point once a procedure is loaded onto it.
					if (existingAptWP.IsRealPlanPoint)
					{
						existingAptWP.IsRealPlanPoint = false;
					}
					// The custom path is read before competing procedures are cleared, then
					// written back.
					var customPath = fp.GetCustomProcPath(path.Plate);
					fp.ClearCompetingProceduresForAirport(path.Plate);
					var aptWPinfo = existingAptWP.TypeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo;
					var plateType = this.PlateType;
					if (aptWPinfo != null)
					{
						fp.SetCustomProcPath(path.Plate, customPath);
						// When wasAptWPloaded is true, each subclass shown here only clears its
						// slot and returns null, so nothing after this is recorded.
						var result = OnLoadToFlightPlan(fp, path, existingAptWP, aptWPinfo, wasAptWPloaded);
						if (result != null)
						{
							// Indices are rebuilt right after the load, before the chart records
							// the loaded procedure and the plan is saved.
							fp.Route.SetCorrectIndices();
							var chart = path.Plate;
							chart.SetLoadedProcedureID(fp, path.Procedure.ID);
							chart.SetLoadedPathID(fp, path.FullID);
							chart.SetLoadedProcedure(fp, path.Procedure);
							fp.SetPlatePinning(true, chart, false, false);
							fp.SaveActive();

							return (result);
						}
					}
				}
				return (null);
			}

			/// <summary>
			/// Layout: plate name, airport, ID, cycle date, common path, Transitions1,
			/// Transitions2, then OnSerialize extras (the approach missed path). Deserialize must
			/// read in exactly this order.
			/// </summary>
			public void Serialize(BinaryWriter writer)
			{
				writer.Write(this.PlateName ?? "");
				writer.Write(_airportId.EncodedValue);
				writer.Write(this.ID);
				writer.Write(this.CycleDate.EncodedValue);
				_SerializeProcedurePath(writer, this.CommonPath);
				_SerializeTransitions(writer, this.Transitions1);
				_SerializeTransitions(writer, this.Transitions2);
				this.OnSerialize(writer);
			}
			/// <summary>
			/// A null tier is written as count 0 and comes back null, because the reader only
			/// creates the dictionary when the count is positive.
			/// </summary>
			void _SerializeTransitions(BinaryWriter writer, Dictionary<String5, ProcedurePath<T>> transitions)
			{
				if (transitions != null)
				{
					var count = transitions.Count;
					writer.Write(count);
					foreach (var kv in transitions)
					{
						writer.Write(kv.Key.EncodedValue);
						_SerializeProcedurePath(writer, kv.Value);
					}
				}
				else
				{
					writer.Write(0);
				}
			}
			protected virtual void OnSerialize(BinaryWriter writer)
			{
			}

			/// <summary>
			/// Reads one tier. Each transition's last element gets finalNextElement as its
			/// NextElement, which links the tiers to the common path.
			/// </summary>
			void _DeserializeTransitionList(BinaryReader reader, Func<T> elementConstructor, 
				ref Dictionary<String5, ProcedurePath<T>> transitions, ProcedureElement finalNextElement)
			{
				if (transitions != null)
				{
					Log.WarnLimited("NON-NULL Transitions while deserializing procedure: {0}, {1}, {2}",
						this.ID, this.PlateName, this.PlateType);
				}
				var transitionCount = reader.ReadInt32();
				if (transitionCount > 0)
				{
					// Capacity transitionCount + 1 leaves room for the IAF entry added after deserialization.
					transitions = new Dictionary<String5, ProcedurePath<T>>(transitionCount + 1);
					for (int i = 0; i < transitionCount; i++)
					{
						var id = new String5(reader.ReadUInt32());
						var path = _DeserializeProcedurePath(id, this, reader, elementConstructor, finalNextElement);
						transitions.Add(id, path);
					}
				}
			}

			/// <summary>
			/// Reads the fields Serialize wrote, in the same order. The common path is read first
			/// so its first element is ready to be linked from the Transitions1 paths. For
			/// approaches it may add an IAF-named entry. The subclass extras come last.
			/// </summary>
			public void Deserialize(BinaryReader reader, Func<T> elementConstructor, Func<String5, Procedure<T>, List<T>, ProcedurePath<T>> pathConstructor)
			{
				this.PlateName = reader.ReadString();
				_airportId.EncodedValue = reader.ReadUInt32();
				this.ID = reader.ReadString();
				this.CycleDate.EncodedValue = reader.ReadUInt32();
				this.CommonPath = _DeserializeProcedurePath(FinalID, this, reader, elementConstructor, null);
				// The last element of each first-tier transition is linked forward to the first
				// common-path element.
				var nextEl = this.CommonPath.FirstWaypoint;
				_DeserializeTransitionList(reader, elementConstructor, ref this.Transitions1, nextEl);
				// Transitions2 paths end with a null NextElement; nothing is linked after them.
				_DeserializeTransitionList(reader, elementConstructor, ref this.Transitions2, null);
				if ((this.PlateType == Charts.Type.Approach) && (this.CommonPath.Waypoints.Count > 0))
				{
					var firstEl = this.CommonPath.FirstWaypoint;
					if ((firstEl != null) && firstEl.IsIAF)
					{
						var id = this.CommonPath.FirstWaypointID;
						// For approaches starting at an IAF, the common path is also offered as
						// its own transition under the IAF's name.
						if ((id.Length > 1) && !_GetTransitions1().ContainsKey(id))
						{
							// The new path gets the common path's own list object, so any element
							// added to one shows in the other.
							var path = pathConstructor(id, this, this.CommonPath.Waypoints);
							path.IsCommon = true;
							this.Transitions1.Add(id, path);
						}
					}
				}
				// Approach reads its missed path here, so it must stay the last read.
				this.OnDeserialize(reader);
			}

			protected virtual void OnDeserialize(BinaryReader reader)
			{
			}

			/// <summary>
			/// Only the element count and the elements are written. The path ID comes from the
			/// dictionary key, or from FinalID or MissedID, when read back.
			/// </summary>
			protected void _SerializeProcedurePath(BinaryWriter writer, ProcedurePath<T> entry)
			{
				var points = entry.Waypoints;
				var count = points.Count;
				writer.Write(count);
				foreach (var point in points)
				{
					point.Serialize(writer);
				}
			}

			/// <summary>
			/// Reads pointCount elements, links each to its neighbours, stamps the airport location
			/// (looked up once per path) and wraps them with _pathConstructor. Example: transition
			/// A-B read with finalNextElement C gives B.NextElement = C, while C.PreviousElement
			/// stays null.
			/// </summary>
			protected ProcedurePath<T>	_DeserializeProcedurePath(
				String5 id, Procedure<T> proc, BinaryReader reader, Func<T> elementConstructor, ProcedureElement finalNextElement)
			{
				var pointCount = reader.ReadInt32();
				var points = new List<T>(pointCount);
				T prevPoint = null;
				var apt = NavDB.Find.AirportByCode((string)proc.AirportId);
				var aptLoc = apt.Location;
				for (int i = 0; i < pointCount; i++)
				{
					var point = elementConstructor();
					point.Deserialize(reader);
					point.AirportLocation = aptLoc;
					point.PreviousElement = prevPoint;
					points.Add(point);
					if (prevPoint != null)
					{
						prevPoint.NextElement = point;
					}
					prevPoint = point;
				}
				if (prevPoint != null)
				{
					prevPoint.NextElement = finalNextElement;
				}
				// The stored _pathConstructor is used here, not the pathConstructor passed to
				// Deserialize.
				return (_pathConstructor(id, proc, points));
			}

			public Func<String5, Procedure<T>, List<T>, ProcedurePath<T>>	_pathConstructor;

			/// <summary>
			/// Elements that precede the common path go to Transitions1, and the rest to
			/// Transitions2.
			/// </summary>
			public Dictionary<String5, ProcedurePath<T>>	GetTransitionList(T e)
			{
				if (e.PrecedesCommonPath)
					return (_GetTransitions1());
				return (_GetTransitions2());
			}
			public virtual void AddCommonElement(T e)
			{
				this.CommonPath.Waypoints.Add(e);
			}

			/// <summary>
			/// Display helper for a path. Example: Name "ABC" with A, B, C gives
			/// "ABC[A-&gt;B-&gt;C]"; with no Name, "Trans[A-&gt;B-&gt;C]".
			/// </summary>
			public class TransitionList<T1> where T1 : ProcedureElement
			{
				public string	 Name;
				public ProcedurePath<T1>	Path;
				public override string ToString()
				{
					_sb.Length = 0;
					foreach (var point in Path.Waypoints)
					{
						if (_sb.Length > 0)
						{
							_sb.Append("->");
						}
						_sb.Append((string)point.FixID);
					}
					if (Name != null)
					{
						return (Name + "[" + _sb.ToString() + "]");
					}
					return ("Trans[" + _sb.ToString() + "]");
				}
			}
		}

		/// <summary>
		/// Approach procedure. Besides the common path it keeps a missed-approach path, which is
		/// serialized after the transitions and filled by AddCommonElement.
		/// </summary>
		public class Approach : Procedure<Approach.ApproachElement>
		{
			public ApproachPath	Missed;

			public Approach(AirportProcedures procs)
				: base(procs, ApproachPath.Create)
			{
				this.Missed = new ApproachPath(MissedID, this);
			}

			public override Charts.Type PlateType
			{
				get { return (Charts.Type.Approach); }
			}

			public override ArincDB.PathType PathType
			{
				get { return (ArincDB.PathType.Approach); }
			}

			/// <summary>
			/// A new wrapper on each call. Its Name is null, so ToString prints "Trans[...]".
			/// </summary>
			public Procedure<ApproachElement>.TransitionList<ApproachElement> MissedList
			{
				get { return (new Procedure<ApproachElement>.TransitionList<ApproachElement> { Path = this.Missed }); }
			}

			protected override void OnSerialize(BinaryWriter writer)
			{
				base.OnSerialize(writer);
				_SerializeProcedurePath(writer, this.Missed);
			}

			protected override void OnDeserialize(BinaryReader reader)
			{
				base.OnDeserialize(reader);

				// The stored constructor builds an ApproachPath here, so the cast succeeds.
				this.Missed = _DeserializeProcedurePath(MissedID, this, reader, ApproachElement.Create, null) as ApproachPath;
			}

			/// <summary>
			/// Unloads any previous approach on this airport, then creates, stores and loads the
			/// new one. A route holding only the airport first gets the aircraft's position at
			/// index 0, so there is a point before the airport to insert after.
			/// </summary>
			protected override ILoadedProcedure OnLoadToFlightPlan(FlightPlan fp, ProcedurePath<ApproachElement>.Set path, Waypoint airportWP, Waypoint.WaypointTypeInfo.AirportWaypointInfo aptInfo, bool unloadIt)
			{
				if (unloadIt)
				{
					aptInfo.LoadedApproach = null;
					return (null);
				}
				if (fp.Route.Count == 1)
				{
					var planeWP = new Waypoint(fp.Route, CurrentState.Aircraft.Location);
					fp.Route.Insert(0, planeWP);
				}

				if (aptInfo.LoadedApproach != null)
				{
					aptInfo.LoadedApproach.UnloadFromFlightPlan("OnLoadFPApp", false);
				}

				var result = new LoadedApproach(airportWP, path, fp);
				aptInfo.LoadedApproach = result;
				result.LoadToFlightPlan();
				return (result);
			}

			/// <summary>
			/// Waypoint.Index is one above the route position, so Index - 1 is the airport's own
			/// slot; inserting there puts the approach in front of it. Example: airport Index 4 →
			/// insert at route position 3.
			/// </summary>
			public override int GetFirstInsertIndex(FlightPlan fp, Waypoint aptWP)
			{
				if (aptWP == null)
				{
					return (-1);
				}
				// An approach can't go in front of the route's first waypoint unless that is the
				// only point.
				if ((aptWP.Index == 1) && (fp.Route.Count > 1))
				{
					Log.Warn("Can't load Approach for 1st waypoint in Route: {0}", aptWP);
					return (-1);
				}
				return (aptWP.Index - 1);
			}

			public static Procedure<ApproachElement> Create()
			{
				return (new Approach(null));
			}

			public override void AddCommonElement(ApproachElement e)
			{
				// Once the first missed-approach element is seen, every later element goes to the
				// missed path.
				if ((this.Missed.Waypoints.Count > 0) || e.IsFirstMissedWaypoint)
				{
					this.Missed.Waypoints.Add(e);
					return;
				}
				base.AddCommonElement(e);
			}

			public override IProcedurePathSet FindShortestPath(FlightPlan fp, Waypoint aptWP, string preferredTransition)
			{
				int index = GetFirstInsertIndex(fp, aptWP);

				// The search starts from the waypoint before the insert point.
				return _FindShortestPath(fp, index - 1, preferredTransition);
			}

			public class ApproachPath : ProcedurePath<ApproachElement>
			{
				public Approach	Approach;
				public override Charts.Type PlateType
				{ get { return (Charts.Type.Approach); } }
				/// <summary>
				/// Factory that matches the path constructor signature Procedure&lt;T&gt; takes.
				/// </summary>
				public static ProcedurePath<ApproachElement> Create(String5 id, Procedure<ApproachElement> approach, List<ApproachElement> elements)
				{
					return(new ApproachPath(id, approach as Approach, elements));
				}
				public ApproachPath(String5 id, Approach approach)
					: this(id, approach, null)
				{
				}
				public ApproachPath(String5 id, Approach approach, List<ApproachElement> path)
					: base(id, approach, path)
				{
					this.Approach = approach;
				}

				public override bool StartsWithIAF
				{
					get
					{
						var first = this.FirstWaypoint;
						if ((first != null) && first.IsIAF)
						{
							return (true);
						}
						return (false);
					}
				}
			}

			public class ApproachElement : ProcedureElement
			{
				public override Charts.Type PlateType
				{ get	{ return (Charts.Type.Approach); } }
				public static ApproachElement Create()
				{
					return(new ApproachElement());
				}

				/// <summary>
				/// Elements with these route types, or with a blank or "ALL" transition ID, belong
				/// to the common path.
				/// </summary>
				public override bool IsPartOfCommonPath
				{get
				{
					if ((this.RouteType == 'I')
						|| (this.RouteType == 'L')
						|| (this.RouteType == 'P')
						|| (this.RouteType == 'R')
						|| (this.RouteType == 'J')
						)
					{
						return (true);
					}
					if (this.TransitionIdentifier.EncodedValue == 0)
					{
						return (true);
					}
					if (this.TransitionIdentifier.Value == "ALL")
					{
						return (true);
					}
					return (false);
				}}
				/// <summary>
				/// Always true, so every approach transition goes to Transitions1 and comes before
				/// the common path.
				/// </summary>
				public override bool PrecedesCommonPath
				{ get {return (true);}}

				/// <summary>
				/// The third description-code character 'M' marks the first leg of the missed
				/// approach.
				/// </summary>
				public override bool IsFirstMissedWaypoint
				{get	{ return (this.WaypointDescriptionCode[2] == 'M'); }}

				/// <summary>
				/// Joins the four decoded code characters with '|'. Any character a decoder doesn't
				/// list throws.
				/// </summary>
				public override string WaypointDescription
				{get {
					return (WaypointDescription0 + "|" + WaypointDescription1 + "|" + WaypointDescription2 + "|" + WaypointDescription3);
				}}

				/// <summary>
				/// True only when the first code character is 'E' and the fourth is 'F'.
				/// </summary>
				public override bool IsFAF
				{get
				{
					return ((this.WaypointDescriptionCode[3] == 'F') && (this.WaypointDescriptionCode[0] == 'E'));
				}}

				/// <summary>
				/// The first character must be 'E', 'V' or 'N', and the fourth 'A', 'C' or 'D',
				/// which WaypointDescription3 decodes as the three initial kinds.
				/// </summary>
				public override bool IsIAF
				{get
				{
					switch (this.WaypointDescriptionCode[0])
					{
					case 'E':
					case 'V':
					case 'N':
						switch (this.WaypointDescriptionCode[3])
						{
						case 'C':
						case 'D':
						case 'A':
							return (true);
						}
						break;
					}
					return (false);
				}}

				/// <summary>
				/// Decodes the first code character. '.' and ' ' give an empty string, and any
				/// other unknown character throws.
				/// </summary>
				public string WaypointDescription0
				{ get {
					var first = this.WaypointDescriptionCode[0];
					switch (first)
					{
					case 'E': return ("Essential");
					case 'R': return ("Non-Essential");
					case 'T': return ("Transition Essential");
					case 'A': return ("Airport");
					case 'G': return ("Runway");
					case 'H': return ("Heliport");
					case 'P': return ("Phantom");
					case 'V': return ("VHF");
					case 'N': return ("NDB");
					case 'F': return ("Off Airway");
					case '.':
					case ' ': return ("");
					default: throw new Exception("Not recognized");
					}
				}}

				public string WaypointDescription1
				{ get {
					switch (this.WaypointDescriptionCode[1])
					{
					case 'Y': return("Flyover");
					case 'B': return("Flyover-Ending");
					case 'E': return("Ending");
					case 'U': return("Uncharted-Intersection");
					case '.':
					case ' ': return ("");
					default: throw new Exception("Not recognized");
					}
				}}
				/// <summary>
				/// 'Y' and 'B' are the two second-character codes decoded as flyover kinds.
				/// </summary>
				public override bool IsFlyOver
				{get
				{
					var second = this.WaypointDescriptionCode[1];
					return ((second == 'Y') || (second == 'B'));
				}}

				public string WaypointDescription2
				{ get {
					var third = this.WaypointDescriptionCode[2];
					switch (third)
					{
					case 'B': return("Unanmed-Stepdown-Before");
					case 'A': return("Unnamed-Stepdown-After");
					case 'S': return("Named-Stepdown");
					case 'P': return("Path-Point-Fix");
					case 'C': return("ATC-Compulsory");
					case 'M': return("Missed-Approach-First-Leg");
					case 'G': return("Oceanic Gateway");
					case '.':
					case ' ': return ("");
					default: throw new Exception("Not recognized");
					}
				}}

				public string WaypointDescription3
				{ get {
					var forth = this.WaypointDescriptionCode[3];
					switch (forth)
					{
					case 'A': return("Initial");
					case 'B': return("Intermediate");
					case 'I': return("Final-Course");
					case 'F': return("Published-Final");
					case 'M': return("Published-Missed");
					case 'C': return("Initial-Holding");
					case 'D': return("Initial-FinalCourse");
					case 'E': return("Final-EndPoint");
					case 'H': return("Holding");
					case '.':
					case ' ': return ("");
					default: throw new Exception("Not recognized");
					}
				}}
			}
		}

		#region Departures
		///------------------------------------------------------

		public class Departure : Procedure<Departure.DepartureElement>
		{
			public override Charts.Type PlateType
			{
				get { return (Charts.Type.Departure); }
			}

			public override ArincDB.PathType PathType
			{
				get { return (ArincDB.PathType.Departure); }
			}


			/// <summary>
			/// Replaces the common path made by the base constructor with a DeparturePath that
			/// starts with an empty list.
			/// </summary>
			public Departure(AirportProcedures procs)
				: base(procs, DeparturePath.Create)
			{
				this.CommonPath = new DeparturePath(Procedure<DepartureElement>.FinalID, this);
			}

			/// <summary>
			/// Departures skip the base altitude raise and instead smooth altitude reversals
			/// between the airport and the loaded waypoints.
			/// </summary>
			public override void OnReasonableAltitudeSet(FlightPlan fp, ILoadedProcedure lp)
			{
				var aptWP = this.GetAirportWaypoint(fp);
				if (aptWP == null)
				{
					return;
				}
				fp.RemoveVerticalZigZags(aptWP, lp.Waypoints);
			}


			/// <summary>
			/// Unlike approaches and arrivals, no aircraft-position point is added, because the
			/// departure is inserted after the airport.
			/// </summary>
			protected override ILoadedProcedure OnLoadToFlightPlan(FlightPlan fp, ProcedurePath<DepartureElement>.Set path, Waypoint airportWP, Waypoint.WaypointTypeInfo.AirportWaypointInfo aptInfo, bool unloadIt)
			{
				if (unloadIt)
				{
					aptInfo.LoadedDeparture = null;
					return (null);
				}
				if (aptInfo.LoadedDeparture != null)
				{
					aptInfo.LoadedDeparture.UnloadFromFlightPlan("OnLoadFPDept", true);
				}

				var result = new LoadedDeparture(airportWP, path, fp);
				aptInfo.LoadedDeparture = result;
				result.LoadToFlightPlan();
				return (result);
			}

			/// <summary>
			/// As a route position, Index is the slot right after the airport, e.g. Index 1 →
			/// insert at position 1.
			/// </summary>
			public override int GetFirstInsertIndex(FlightPlan fp, Waypoint aptWP)
			{
				return (aptWP.Index);
			}

			public override IProcedurePathSet FindShortestPath(FlightPlan fp, Waypoint aptWP, string preferredTransition)
			{
				// Take-off end points are removed first so the insert index doesn't count them.
				fp.Route._RemoveTakeOffEndPoints();
				int index = GetFirstInsertIndex(fp, aptWP);
				return _FindShortestPath(fp, index, preferredTransition);
			}

			public static Procedure<DepartureElement> Create()
			{
				return (new Departure(null));
			}

			/// ---------------------------------------------------------------
			public class DeparturePath : ProcedurePath<DepartureElement>
			{
				public Departure	Departure;
				public override Charts.Type PlateType
				{ get { return (Charts.Type.Departure); } }
				public static ProcedurePath<DepartureElement> Create(String5 id, Procedure<DepartureElement> departure, List<DepartureElement> elements)
				{
					return (new DeparturePath(id, departure as Departure, elements));
				}
				public DeparturePath(String5 id, Departure departure)
					: this(id, departure, new List<DepartureElement>())
				{
				}
				public DeparturePath(String5 id, Departure departure, List<DepartureElement> path)
					: base(id, departure, path)
				{
					this.Departure = departure;
				}
			}

			public class DepartureElement : ProcedureElement
			{
				public override Charts.Type PlateType
				{ get	{ return (Charts.Type.Departure); } }
				public override bool IsPartOfCommonPath
				{get
				{
					if ((this.RouteType == '2')
						|| (this.RouteType == '5')
						|| (this.RouteType == 'M')
						)
					{
						return (true);
					}
					if (this.TransitionIdentifier.EncodedValue == 0)
					{
						return (true);
					}
					if (this.TransitionIdentifier.Value == "ALL")
					{
						return (true);
					}
					return (false);
				}}
				/// <summary>
				/// Route types '3', '6', 'S' and 'V' mark legs flown after the common path
				/// (Transitions2); every other type goes before it.
				/// </summary>
				public override bool PrecedesCommonPath
				{ get
				{
					if ((this.RouteType == '3') || (this.RouteType == '6') || (this.RouteType == 'S')
					 || (this.RouteType == 'V'))
					{
						return (false);
					}
					return (true);
				}}
				public static DepartureElement Create()
				{
					return(new DepartureElement());
				}

				/// <summary>
				/// A runway element is named after its transition ID, e.g. "Runway (RW27)" for the
				/// ID "RW27".
				/// </summary>
				public override string GetName()
				{
					if (this.IsRunway)
					{
						return ("Runway (" + TransitionIdentifier.Value + ")");
					}
					return (base.GetName());
				}
			}
		}
		#endregion

		///------------------------------------------

		public class Arrival : Procedure<Arrival.ArrivalElement>
		{
			public override Charts.Type PlateType
			{
				get { return ( Charts.Type.STAR); }
			}

			public override ArincDB.PathType PathType
			{
				get { return (ArincDB.PathType.STAR); }
			}


			/// <summary>
			/// Keeps the common path the base constructor builds through ArrivalPath.Create, whose
			/// list starts empty.
			/// </summary>
			public Arrival(AirportProcedures procs)
				: base(procs, ArrivalPath.Create)
			{
			}

			/// <summary>
			/// Same steps as the approach load: a lone airport gets the aircraft point first, then
			/// the old arrival is unloaded.
			/// </summary>
			protected override ILoadedProcedure OnLoadToFlightPlan(FlightPlan fp, ProcedurePath<ArrivalElement>.Set path, Waypoint airportWP, Waypoint.WaypointTypeInfo.AirportWaypointInfo aptInfo, bool unloadIt)
			{
				if (unloadIt)
				{
					aptInfo.LoadedArrival = null;
					return (null);
				}
				if (fp.Route.Count == 1)
				{
					var planeWP = new Waypoint(fp.Route, CurrentState.Aircraft.Location);
					fp.Route.Insert(0, planeWP);
				}

				if (aptInfo.LoadedArrival != null)
				{
					aptInfo.LoadedArrival.UnloadFromFlightPlan("OnLoadFPStar", true);
				}

				var result = new LoadedArrival(airportWP, path, fp);
				aptInfo.LoadedArrival = result;
				result.LoadToFlightPlan();
				return (result);
			}

			/// <summary>
			/// Example: route P0, X, A1, A2, Apt with A1 and A2 owned by an approach; Apt.Index 5.
			/// Start at 4; position 3 (A2) and position 2 (A1) are approach points, so the index
			/// becomes 2; position 1 (X) stops the loop. The arrival goes in before A1.
			/// </summary>
			public override int GetFirstInsertIndex(FlightPlan fp, Waypoint aptWP)
			{
				if ((aptWP.Index == 1) && (fp.Route.Count > 1))
				{
					Log.Warn("Can't load Arrival for 1st waypoint in Route: {0}", aptWP);
					return (-1);
				}
				var arrivalInsertIndex = aptWP.Index - 1;
				// Steps back past waypoints owned by an approach, so the arrival goes in before
				// the loaded approach.
				for (int i = arrivalInsertIndex; i > 0; i--)		// find insert index below any previously loaded approach
				{
					var wp = fp.Route[i-1];
					if ((wp.ProcedureOwner == null) || (wp.ProcedureOwner.PlateType != Charts.Type.Approach))
					{
						break;
					}
					arrivalInsertIndex = i - 1;
				}
				return (arrivalInsertIndex);
			}

			public override IProcedurePathSet FindShortestPath(FlightPlan fp, Waypoint aptWP, string preferredTransition)
			{
				int index = GetFirstInsertIndex(fp, aptWP);

				return _FindShortestPath(fp, index - 1, preferredTransition);
			}

			public static Procedure<ArrivalElement> Create()
			{
				return (new Arrival(null));
			}


			/// ---------------------------------------------------------------
			public class ArrivalPath : ProcedurePath<ArrivalElement>
			{
				public Arrival	Arrival;
				public override Charts.Type PlateType
				{ get { return (Charts.Type.STAR); } }
				public static ProcedurePath<ArrivalElement> Create(String5 id, Procedure<ArrivalElement> arrival, List<ArrivalElement> elements)
				{
					return (new ArrivalPath(id, arrival as Arrival, elements));
				}
				public ArrivalPath(String5 id, Arrival arrival)
					: this(id, arrival, new List<ArrivalElement>())
				{
				}
				public ArrivalPath(String5 id, Arrival arrival, List<ArrivalElement> path)
					: base(id, arrival, path)
				{
					this.Arrival = arrival;
				}
			}

			public class ArrivalElement : ProcedureElement
			{
				public override Charts.Type PlateType
				{ get	{ return (Charts.Type.STAR);  } }
				public override bool IsPartOfCommonPath
				{get
				{
					if ((this.RouteType == '2')
						|| (this.RouteType == '5')
						|| (this.RouteType == '8')
						|| (this.RouteType == 'M')
						)
					{
						return (true);
					}
					if (this.TransitionIdentifier.EncodedValue == 0)
					{
						return (true);
					}
					if (this.TransitionIdentifier.Value == "ALL")
					{
						return (true);
					}
					return (false);
				}}
				/// <summary>
				/// Route types '3', '6', '9' and 'S' put the element after the common path
				/// (Transitions2).
				/// </summary>
				public override bool PrecedesCommonPath
				{ get
				{
					if ((this.RouteType == '3')
						|| (this.RouteType == '6')
						|| (this.RouteType == '9')
						|| (this.RouteType == 'S')
						)
					{
						return (false);
					}
					return (true);
				}}
				public static ArrivalElement Create()
				{
					return(new ArrivalElement());
				}
			}
		}

		/// ---------------------------------------------------------------
		public enum PathAndTermination : byte
		{
			_None = 0,
			PI = 0x14,
			HA = 0x15,      // HA-HF-HM legs are used in helicopter procedures
			HF = 0x16,
			HM = 0x17,
			IF = 1,
			TF = 0x02,
			CF = 0x03,
			DF = 0x04,
			FA = 0x05,
			FC = 0x06,
			FD = 0x07,
			FM = 0x08,
			CA = 0x09,
			CD = 0x0A,
			CI = 0x0B,
			CR = 0x0C,
			RF = 0x0D,      // Radius Arc
			AF = 0x0E,      // Arc to Fix
			VA = 0x0F,
			VD = 0x10,
			VI = 0x11,
			VM = 0x12,
			VR = 0x13,
		}

		/// <summary>
		/// Stored as a byte in the data file. E counts as unspecified for IsTurnDirectionSpecified.
		/// </summary>
		public enum TurnDirection : byte
		{
			_None = 0,
			L = 0x01,
			R = 0x02,
			E = 0x03,		// either
		}

		public class ProcedurePathSet : Dictionary<String5, IProcedurePath>
		{
			public IEnumerable<IProcedurePath> GetAll()
			{
				foreach (var path in this.Values)
				{
					yield return (path);
				}
			}
			/// <summary>
			/// Returns null when the ID is absent.
			/// </summary>
			public IProcedurePath Get(String5 pathID)
			{
				IProcedurePath result;
				this.TryGetValue(pathID, out result);
				return (result);
			}
		}

		public interface IProcedurePath
		{
			IProcedure Procedure { get; }
			FileSet		Plate { get; }
			Charts.Type PlateType { get; }

			String5		ID { get; }
			string		FullID { get; }
			string		TransitionID1 { get; }
			string		TransitionID2 { get; }
			IEnumerable<ProcedureElement> Waypoints { get; }
			ProcedureElement FirstWaypoint { get; }
			ProcedureElement LastWaypoint { get; }
			Distance	CalculateLength(FlightPlan fp, ref Waypoint prevWP);
			int WaypointCount { get; }

			Dictionary<string, ArincRunway>	GetRunways();
			String5		FirstWaypointID { get; }
			bool		IsCommon { get; }
		}

		/// <summary>
		/// An ordered list of elements under one ID. Instances are transitions, the common path or
		/// the missed path. Sets combine up to three of them.
		/// </summary>
		public abstract class ProcedurePath<T> : IProcedurePath where T : ProcedureElement
		{
			public String5	ID { get; private set; }
			public string	FullID
			{ get {return (this.ID.Value);} }
			/// <summary>
			/// A single path reports its own ID as the first transition and no second one.
			/// </summary>
			public string	TransitionID1
			{ get { return (this.FullID); } }
			public string	TransitionID2
			{ get { return (null); } }
			public List<T> Waypoints { get; private set; }
			public Procedure<T>		Procedure;
			IProcedure IProcedurePath.Procedure
			{ get { return (this.Procedure); } }
			public abstract Charts.Type PlateType { get; }
			public FileSet	Plate {get {return (this.Procedure.Plate);}}
			public bool IsCommon { get; set; }
			public bool	IsEmpty
			{ get {return (this.Waypoints.Count == 0);} }

			public ProcedurePath(String5 id, Procedure<T> proc)
				: this(id, proc, new List<T>())
			{
			}
			protected ProcedurePath(String5 id, Procedure<T> proc, List<T> path)
			{
				ID = id;
				this.Procedure = proc;
				this.Waypoints = path ?? new List<T>();
			}

			public override string ToString()
			{
				return ("Path[" + PlateType.ToString() + ", " + (string)this.Procedure.AirportId + "." + this.Procedure.ID + "." + (string)ID + ", " + Waypoints.Count.ToString() + "]");
			}

			/// <summary>
			/// Shallow copy with its own list, so elements are shared but adding or removing them
			/// doesn't touch the source.
			/// </summary>
			public virtual ProcedurePath<T> Clone(String5 newID)
			{
				var newPath = this.MemberwiseClone() as ProcedurePath<T>;
				newPath.ID = newID;
				newPath.Waypoints = new List<T>(this.WaypointCount + 1);
				newPath.Waypoints.AddRange(this.Waypoints);
				return (newPath);
			}

			/// <summary>
			/// Uses the first element's FixID when it has more than one character, else its
			/// transition identifier; an empty path gives String5.Empty.
			/// </summary>
			public String5 FirstWaypointID
			{get
			{
				if (this.Waypoints.Count == 0)
				{
					return (String5.Empty);
				}
				var wp = this.Waypoints[0];
				if (wp.FixID.Length > 1)
				{
					return ((String5)wp.FixID.Value);
				}
				return ((String5)this.Waypoints[0].TransitionIdentifier.Value);
			}}
			public virtual bool StartsWithIAF
			{
				get { return (false); }
			}
			public ProcedureElement FirstWaypoint
			{ get {
				return ((this.Waypoints.Count > 0) ? this.Waypoints[0] : default(T));
			}}
			public ProcedureElement LastWaypoint
			{ get {
				return ((this.Waypoints.Count > 0) ? this.Waypoints[this.Waypoints.Count - 1] : default(T));
			}}
			/// <summary>
			/// Walks forward to the first element that can be placed, then sums the leg lengths
			/// between successive placed points. Example: three points 10 NM apart give 20 NM. The
			/// leg from the incoming prevWP is not counted, and prevWP ends at the last point
			/// placed.
			/// </summary>
			public Distance CalculateLength(FlightPlan fp, ref Waypoint prevWP)
			{
				if (this.WaypointCount == 0)
				{
					return (Distance.Zero);
				}
				Distance length = Distance.Zero;
				Waypoint prevWP0 = null;
				int index = 0;
				do
				{
					prevWP0 = this.Waypoints[index++].CreateWaypoint(this, fp, prevWP);
				} while ((prevWP0 == null) && (index < this.Waypoints.Count));
				if (prevWP0 != null)
				{
					for (int i = 1; i < this.Waypoints.Count; i++)
					{
						var wp = this.Waypoints[i].CreateWaypoint(this, fp, prevWP0);
						if (wp != null)
						{
							if (prevWP0 != null)
							{
								Distance legLen = Utilities.Geo.FindDistance(prevWP0.Location, wp.Location);
								length += legLen;
							}
							prevWP0 = wp;
						}
					}
				}
				prevWP = prevWP0;
				return (length);
			}


			IEnumerable<ProcedureElement> IProcedurePath.Waypoints
			{
				get
				{
					foreach (var wp in this.Waypoints)
					{
						yield
							return(wp);
					}
				}
			}

			public int WaypointCount
			{
				get
				{
					return (this.Waypoints.Count);
				}
			}

			/// <summary>
			/// All paths of one airport share its runway dictionary.
			/// </summary>
			public Dictionary<string, ArincRunway> GetRunways()
			{
				return (this.Procedure.Procedures.Runways);
			}



			/// ---------------------------------------------------------
			public class Set : IProcedurePathSet
			{
				public Procedure<T>		Procedure;
				public ProcedurePath<T>	Transition1;
				public ProcedurePath<T>	Common;
				public ProcedurePath<T>	Transition2;
				string	fullID;
				public string FullID
				{get	{ return (fullID); } set	{ this.fullID = value; } }
				public String5	ID
				{ get {return (String5.Empty);} }
				IProcedure IProcedurePath.Procedure
				{ get {return (this.Procedure);} }
				public FileSet	Plate {get {return (this.Procedure.Plate);}}
				/// <summary>
				/// Taken from the plate attached to the procedure, not from the procedure's own
				/// PlateType.
				/// </summary>
				public Charts.Type PlateType { get { return(this.Plate.ChartType); } }
				public string	TransitionID1
				{ get { return ((this.Transition1 != null) ? (string)this.Transition1.ID : null); } }
				public string	TransitionID2
				{ get { return ((this.Transition2 != null) ? (string)this.Transition2.ID : null); } }
				public Set(string fullID, Procedure<T> proc, ProcedurePath<T> transition1, ProcedurePath<T> common, ProcedurePath<T> transition2)
				{
					this.FullID = fullID;
					this.Procedure = proc;
					this.Transition1 = transition1;
					this.Common = common;
					this.Transition2 = transition2;
				}

				public override string ToString()
				{
					return ("PathSet[" + this.FullID + ", " + this.Procedure?.ToString() + ", " + this.WaypointCount.ToString() + "]");
				}

				/// <summary>
				/// Sum of the three parts' element counts; null parts count 0.
				/// </summary>
				public int WaypointCount
				{
					get
					{
						return (((this.Transition1 != null) ? this.Transition1.WaypointCount : 0) 
							+ ((this.Common != null) ? this.Common.WaypointCount : 0) 
							+ ((this.Transition2 != null) ? this.Transition2.WaypointCount: 0));
					}
				}
				/// <summary>
				/// A new list on each read, so changing it doesn't alter the paths.
				/// </summary>
				public List<ProcedureElement> _WaypointList
				{
					get
					{
						return (new List<ProcedureElement>(this.Waypoints));
					}
				}
				public IEnumerable<ProcedureElement> Waypoints
				{ get
				{
					if (this.Transition1 != null)
					{
						foreach (var wp in this.Transition1.Waypoints)
						{
							yield
								return(wp);
						}
					}
					if (this.Common != null)
					{
						foreach (var wp in this.Common.Waypoints)
						{
							yield
								return(wp);
						}
					}
					if (this.Transition2 != null)
					{
						foreach (var wp in this.Transition2.Waypoints)
						{
							yield
								return(wp);
						}
					}
				}}
				public ProcedureElement FirstWaypoint
				{ get {
					foreach (var el in Waypoints)
					{
						return (el);	// first one returned will complete the outer iteration
					}
					return (null);
				}}
				/// <summary>
				/// Walks the whole sequence, so its cost grows with the path length.
				/// </summary>
				public ProcedureElement LastWaypoint
				{ get {
					ProcedureElement result = null;
					foreach (var el in Waypoints)
					{
						result = el;
					}
					return (result);
				}}

				/// <summary>
				/// prevWP is threaded through the parts, so each part continues from where the last
				/// one ended.
				/// </summary>
				public Distance CalculateLength(FlightPlan fp, ref Waypoint prevWP)
				{
					Distance result = Distance.Zero;
					if (this.Transition1 != null)
					{
						result += this.Transition1.CalculateLength(fp, ref prevWP);
					}
					if (this.Common != null)
					{
						result += this.Common.CalculateLength(fp, ref prevWP);
					}
					if (this.Transition2 != null)
					{
						result += this.Transition2.CalculateLength(fp, ref prevWP);
					}
					return (result);
				}

				public Dictionary<string, ArincRunway> GetRunways()
				{
					return (this.Procedure.Procedures.Runways);
				}

				/// <summary>
				/// IsLoadingProcedureNow stays set during the load and is cleared even when an
				/// exception is thrown. The altitude pass and the change event run only when a
				/// loaded procedure comes back.
				/// </summary>
				public ILoadedProcedure	LoadToFlightPlan(FlightPlan fp)
				{
					fp.IsLoadingProcedureNow = true;
					try
					{
						var lp = this.Procedure.LoadToFlightPlan(fp, this);
						if (lp != null)
						{
							this.Procedure.OnReasonableAltitudeSet(fp, lp);
							fp.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.ProcedureToggled, null));
						}
						return (lp);
					}
					finally
					{
						fp.IsLoadingProcedureNow = false;
					}
				}

				public String5 FirstWaypointID
				{get
				{
					var wp = this.FirstWaypoint;
					if (wp == null)
					{
						return (String5.Empty);
					}
					if (wp.FixID.Length > 1)
					{
						return ((String5)wp.FixID.Value);
					}
					return ((String5)wp.TransitionIdentifier.Value);
				}}

				/// <summary>
				/// True only for a set that holds just the common path; _FindShortestPath pushes
				/// such sets to the end.
				/// </summary>
				public bool IsCommon
				{ get {
					return ((this.Transition1 == null) && (this.Transition2 == null) && (this.Common != null));
				}}
			}
		}

		public interface IProcedurePathSet : IProcedurePath
		{
			ILoadedProcedure	LoadToFlightPlan(FlightPlan fp);
		}

		/// --------------------
		public interface IProcedure
		{
			string		PlateName { get; set;}
			String5		AirportId { get; set;}
			string		ID { get; set;}
			Charts.Type PlateType { get; }
			FileSet		Plate {get; set;}
			IProcedurePathSet GetPath(string pathID);
			IProcedurePathSet GetPath(String5 tran1, String5 tran2);
			bool GetPathTransitions(string pathID, out String5 id1, out String5 id2);
			IEnumerable<IProcedurePathSet>	GetAllPaths();
			IEnumerable<string> GetAllPathIDs(bool withSuffix);
			IEnumerable<String5>	GetTransition1IDS();
			IEnumerable<String5>	GetTransition2IDS();
			IProcedurePathSet FirstPath { get; }
			int	PathCount { get; }
			bool HasMultiTransitions {get;}
			ArincDB.IProcedurePath CommonPath { get; }
			IProcedurePathSet FindShortestPath(FlightPlan fp, Waypoint aptWP, string preferredTransition);
			ProcedureElement	CrucialElement
			{ get; }
			bool IsEmpty { get; set; }
			void OnReasonableAltitudeSet(FlightPlan fp, ILoadedProcedure lp);		// may modify Waypoint altitudes post-normalization
		}

		/// --------------------
		public interface IPathElement
		{
			Altitude GetMinimumAltitude();
			Altitude GetMaximumAltitude();
			Charts.Type PlateType { get; }
			bool IsRunway { get; }
			bool SpecifiesAltitude { get; }
			Altitude _DefaultAltitude { get; }
			bool SpecifiesMinAltitude { get; }
			bool SpecifiesMaxAltitude { get; }
		}

		/// ------------------
		public abstract class ProcedureElement : IPathElement
		{
			/// <summary>
			/// 0xFFFF means no course, and Angle.Null is returned.
			/// </summary>
			public ushort			_trueCourseBU = 0xFFFF;
			public ushort			_magCourseBU = 0xFFFF;
			/// <summary>
			/// Filled by _DeserializeProcedurePath. They link only within a path, except that a
			/// Transitions1 path's last element points forward to the common path's first.
			/// </summary>
			public ProcedureElement	PreviousElement;
			public ProcedureElement	NextElement;
			public Coordinate		AirportLocation; 
			public Coordinate		ReferenceNavaidLocation = Coordinate.Null;   // this is the lat/lon for the heading value 
			public abstract Charts.Type PlateType { get; }
			public char				RouteType;
			public String5			TransitionIdentifier;
			public ushort			SequenceNumber;
			public String5			FixID;					// codename for fix of this leg
			public String5			WaypointDescriptionCode;
			public TurnDirection	TurnDirection;		// L Counter-Clockwise  R Clockwise

			/// <summary>
			/// The raw reference point from the file and the NavDB object built from it. Setting
			/// RefPointARINC clears the cached object.
			/// </summary>
			ArincDB.ArincWaypoint _refPointARINC;
			NavDB.IReferencePoint _refPointCache;
			public String5			ReferenceNavaidID;   // this is the name for the heading value
			public char				AltitudeDescription;
			public char				ATCIndicator;
			ArincDB.PathAndTermination	_pathAndTermination;
			public ushort			_altitude1Plus1000;
			/// <summary>
			/// Altitudes are stored +1000 ft so negative values down to -1000 fit in a ushort.
			/// </summary>
			public ushort			_altitude2Plus1000;
			public ushort			_transitionAltitudePlus1000;
			public short			VerticalAngle;
			public String5			CenterFixorTAAProcedureTurnIndicator;
			public abstract bool IsPartOfCommonPath { get; }
			public abstract bool PrecedesCommonPath { get; }

			/// <summary>
			/// Null when there is no reference point, or when its type builds no NavDB object.
			/// </summary>
			public Coordinate FixLocation
			{ get {
				var rp = this.RefPoint;
				if (rp == null)
				{
					return (Coordinate.Null);
				}
				return (rp.Location);
			}}
			public ArincDB.ArincWaypoint RefPointARINC
			{
				get { return (_refPointARINC); }
				set { _refPointARINC = value; _refPointCache = null; }
			}
			/// <summary>
			/// Only Fix, NDBNavaid and VHFNavaid type codes build an object; any other type leaves
			/// the result null.
			/// </summary>
			public NavDB.IReferencePoint	RefPoint
			{ get
			{
				// Built lazily from the ARINC reference and cached until RefPointARINC is set
				// again.
				if ((_refPointCache == null) && (_refPointARINC != null))
				{
					if (_refPointARINC.TypeCode == ArincDB.ArincWaypoint.ArincWaypointTypeCode.Fix)
					{
						var fix = new NavDB.FixInfo();
						fix.FixName = (String5)this._refPointARINC.ID;
						fix.Location = _refPointARINC.Location;
						_refPointCache = fix;
					}
					else if ((_refPointARINC.TypeCode == ArincDB.ArincWaypoint.ArincWaypointTypeCode.NDBNavaid)
						|| (_refPointARINC.TypeCode == ArincDB.ArincWaypoint.ArincWaypointTypeCode.VHFNavaid))
					{
						var navaid = new NavDB.NavaidInfo();
						navaid.Name = _refPointARINC.Name;
						navaid.TypeCodeStr = _refPointARINC.TypeCode.ToString();
						var typeCode0 = navaid.TypeCode;
						navaid.Location = _refPointARINC.Location;
						navaid.FacilityId = _refPointARINC.ID;
						navaid.LocationID = _refPointARINC.ID;
						navaid.MagneticVariation = (string)_refPointARINC.DynamicMagneticVariation;
						_refPointCache = navaid;
					}
				}
				return(_refPointCache);
			}}
			/// <summary>
			/// Rejects only navaids whose type string is "VOT".
			/// </summary>
			static bool _FilterVOT(NavDB.NavaidInfo na)
			{
				if (na.TypeCodeStr == "VOT")
				{
					return (false);
				}
				return (true);
			}

			/// <summary>
			/// Only this element's FixID picks the branch. An element without one can still match
			/// an element that has a FixID, when all the compared fields agree.
			/// </summary>
			public bool IsEquivalent(ProcedureElement other)
			{
				// Elements with a fix match on the fix ID alone; elements without one compare leg
				// type, description, altitude and course.
				if (this.FixID.EncodedValue != 0)
				{
					return (this.FixID.EncodedValue == other.FixID.EncodedValue);
				}
				if ((this.RouteType == other.RouteType)
						&& (this.WaypointDescriptionCode.EncodedValue == other.WaypointDescriptionCode.EncodedValue)
						&& (this._DefaultAltitude == other._DefaultAltitude)
						&& (this.PathAndTermination == other.PathAndTermination)
						&& (this.MagneticCourse == other.MagneticCourse)
					)
				{
					return (true);
				}
				return(false);
			}

			/// <summary>
			/// Only L and R count; E (either) and _None do not.
			/// </summary>
			public bool IsTurnDirectionSpecified
			{ get {
				return (this.TurnDirection == ArincDB.TurnDirection.R || this.TurnDirection == ArincDB.TurnDirection.L);
			}}

			/// <summary>
			/// 0xFFFF means no course and gives Angle.Null; any other value converts from base
			/// units.
			/// </summary>
			public Angle	TrueCourse
			{ get { return (_trueCourseBU != 0xFFFF) ? Angle.FromBaseUnits(_trueCourseBU) : Angle.Null; } }
			public Angle	MagneticCourse
			{ get { return (_magCourseBU != 0xFFFF) ? Angle.FromBaseUnits(_magCourseBU) : Angle.Null; } }
			public virtual bool	IsFlyOver
			{ get { return (false); } }
			/// <summary>
			/// Sets a leg-type label for dynamic legs and returns true. Points with a fixed
			/// position (IF, CF, DF, _None) return false and leave displayName unchanged. Example:
			/// CA with a 1,500 ft altitude gives "CA (1500')".
			/// </summary>
			public bool GetWaypointDisplayName(Waypoint waypoint, ref string displayName)
			{
				switch (this.PathAndTermination)
				{
				case ArincDB.PathAndTermination.FA:
				case ArincDB.PathAndTermination.CA:
				case ArincDB.PathAndTermination.VA:
					if (this.SpecifiesAltitude)
					{
						displayName = this.PathAndTermination.ToString() + " (" + this.DefaultAltitude.Feet.ToString() + "')";
					}
					else
					{
						displayName = this.PathAndTermination.ToString();
					}
					return (true);
				case ArincDB.PathAndTermination.FM:
				case ArincDB.PathAndTermination.VM:
					displayName = this.PathAndTermination.ToString();
					return (true);
				case ArincDB.PathAndTermination.CI:
				case ArincDB.PathAndTermination.VI:
				case ArincDB.PathAndTermination.VR:
					displayName = this.PathAndTermination.ToString() + " (" + this.MagneticCourse.Degrees360.ToString() + "°)";
					return (true);
				case ArincDB.PathAndTermination._None:
					return (false);
				case ArincDB.PathAndTermination.IF:
				case ArincDB.PathAndTermination.CF:
				case ArincDB.PathAndTermination.DF:
					return (false);
				case ArincDB.PathAndTermination.PI:
					string turnDir = this.TurnDirection == ArincDB.TurnDirection.R ? " (Right)" : this.TurnDirection == ArincDB.TurnDirection.L ? " (Left)" : "";
					displayName = "PT" + turnDir;
					return (true);
				case ArincDB.PathAndTermination.FD:
				case ArincDB.PathAndTermination.CD:
				case ArincDB.PathAndTermination.VD:
					// _dmeDist10 is filled only after _GetDistance_VD_Kludge runs, so before that
					// the label is just "DME".
					if (this._dmeDist10 > 0)
					{
						displayName = "DME " + ((double)this._dmeDist10 * 0.1).ToString("#0.#");
					}
					else
					{
						displayName = "DME";
					}
					return (true);
				}
				return (false);
			}


			/// <summary>
			/// Tenths of a nautical mile, cached for the display label, e.g. 130 is 13.0 NM.
			/// </summary>
			ushort	_dmeDist10;
			/// <summary>
			/// Every assignment also refreshes HasDynamicLocation, including the one in
			/// Deserialize.
			/// </summary>
			public ArincDB.PathAndTermination PathAndTermination
			{ get
			{
				return (_pathAndTermination);
			}
			set
			{
				this._pathAndTermination = value;
				this.HasDynamicLocation = _IsPathTermDynamic(_pathAndTermination);
			}}
			/// <summary>
			/// These leg types end at a computed position rather than at a stored point.
			/// </summary>
			bool _IsPathTermDynamic(ArincDB.PathAndTermination pt)
			{
				switch (pt)
				{
				case ArincDB.PathAndTermination.FA:
				case ArincDB.PathAndTermination.FD:
				case ArincDB.PathAndTermination.FM:
				case ArincDB.PathAndTermination.CA:
				case ArincDB.PathAndTermination.CD:
				case ArincDB.PathAndTermination.CI:
				case ArincDB.PathAndTermination.VA:
				case ArincDB.PathAndTermination.VD:
				case ArincDB.PathAndTermination.VI:
				case ArincDB.PathAndTermination.VM:
				case ArincDB.PathAndTermination.VR:
				case ArincDB.PathAndTermination.PI:
					return (true);
				}
				return (false);
			}
			public bool IsSupported(Waypoint wp)
			{
				return (true);
			}
			/// <summary>
			/// Sets the waypoint's target altitude from this leg and returns true when it did. A
			/// plan that ignores all altitudes, or an altitude that isn't positive, returns false
			/// and leaves the target unchanged.
			/// </summary>
			public bool SetWaypointTargetAltitude(Waypoint wp, ProcedureElement prevEl)
			{
				if ((wp.Route != null) && (wp.Route.Plan != null) && (wp.Route.Plan.IsIgnoringAllAltitudes))
				{
					return (false);
				}
				var legAlt = this._DefaultAltitude;
				if (prevEl != null)
				{
					if (this.PlateType == Charts.Type.Departure)
					{
						if (legAlt.IsNull || (legAlt.Feet <= 0))
						{
							if (!wp.IsExpectedAltitudePartOfAscentOrDescent)
							{
								var prevAlt = prevEl.GetInheritedAltitude();
								if (prevAlt.IsValid && (prevAlt.Feet > 0))
								{
									// With no altitude of its own, a departure leg whose inherited
									// altitude is under 700 ft above ground is raised to ground +
									// 700 ft.
									var extAlt = lorriRo.Elevations.ElevationService.Instance.GetElevation(1, true, wp.Location);
									var maxDep = Altitude.FromFeet(extAlt.Feet + 700);
									if ((prevAlt.Feet < maxDep.Feet) && (legAlt > wp._TargetAltitudeSet) && (legAlt > wp.ExpectedAltitude))
									{
										legAlt = maxDep;
									}
								}
							}
						}
					}
				}
				if (legAlt.IsValid && (legAlt.Feet > 0))
				{
					wp.TargetAltitude = legAlt;
					return (true);
				}
				return (false);
			}

			/// <summary>
			/// Uses DefaultAltitude, which inherits from neighbours, so an element with no altitude
			/// of its own can still report true.
			/// </summary>
			public bool SpecifiesAltitude
			{ get
			{
				if (this.DefaultAltitude.IsPositive)
					return (true);
				return (false);
			}}

			public Altitude DefaultNextWaypointAltitude
			{ get
			{
				if (this.AltitudeDescription == '+')
				{
					// Rounded up to the next 500 ft step above an at-or-above altitude, e.g. 2,300
					// gives 3,000 and 2,000 gives 2,500.
					return (Altitude.FromFeet((this.Altitude1.Feet + 999)/500*500));
				}
				return (Altitude.Null);
			}}

			/// <summary>
			/// Own altitude if positive; otherwise inherited recursively from earlier elements back
			/// to a runway or the path start. That value is blended with the next element's own
			/// altitude, but no element beyond the next is read.
			/// </summary>
			public Altitude	DefaultAltitude
			{ get
			{
				var result = this._DefaultAltitude;
				if (result.IsPositive)
					return (result);
				// A runway, or the first element, breaks the inheritance chain.
				if ((this.PreviousElement == null) || this.PreviousElement.IsRunway)
					return (Altitude.Null);
				result = this.PreviousElement.DefaultAltitude;
				if (this.NextElement != null)
				{
					var nextAlt = this.NextElement._DefaultAltitude;
					if (nextAlt.IsValid && (nextAlt.Feet > 0))
					{
						if (result.IsPositive)
						{
							// Between known altitudes the midpoint is used, e.g. 3,000 and 5,000
							// give 4,000.
							result = Altitude.FromFeet((result.Feet + nextAlt.Feet) / 2);
						}
						else
						{
							result = nextAlt;
						}
					}
				}
				return (result);
			}}
		
			/// <summary>
			/// Maps the altitude description character to one working altitude. 'C' uses Altitude2,
			/// '-' uses Altitude1 minus 500, and every other listed code uses Altitude1. Unknown
			/// codes are logged and also use Altitude1.
			/// </summary>
			public Altitude	_DefaultAltitude
			{get	{
				switch (this.AltitudeDescription)
				{
				case 'B':
					return(this.Altitude1);
				case '+':
					return(this.Altitude1);
				case '-':
					// An at-or-below altitude is treated as 500 ft under its limit.
					return(Altitude.FromFeet(this.Altitude1.Feet - 500));
				case 'C':
					return(Altitude.FromFeet(this.Altitude2.Feet));
				case 'H':
				case 'V':
				case 'J':
					return(this.Altitude1);
				case 'I':
				case 'G':
					return(this.Altitude1);
				case '\0':
				case ' ':
				case '@':
					return (this.Altitude1);
				}
				Log.WarnLimited("Unsupported Procedure Altitude type: {0}", this.AltitudeDescription);
				return(this.Altitude1);
			}}
			/// <summary>
			/// True only when Altitude2 is positive and the description is one of the listed codes.
			/// GetMaximumAltitude then returns Altitude1, except for 'C'.
			/// </summary>
			public bool	SpecifiesMaxAltitude
			{ get {
				if (this.Altitude2.Feet <= 0)
				{
					return (false);
				}
				switch (this.AltitudeDescription)
				{
				case '\0':
				case ' ':
				case '-':
				case '@':
				case 'B':
					return (true);
				default:
					return (false);
				}
			}}
			/// <summary>
			/// True when Altitude1 is positive and the description is one of the codes that carry a
			/// lower limit.
			/// </summary>
			public bool	SpecifiesMinAltitude
			{ get
			{
				if (this.Altitude1.Feet <= 0)
				{
					return (false);
				}
				switch (this.AltitudeDescription)
				{
				case '\0':
				case ' ':
				case '+':
				case '@':
				case 'B':
				case 'C':
				case 'H':
				case 'V':
				case 'J':
					return (true);
				default:
					return (false);
				}
			}}
			/// <summary>
			/// Walks back through previous elements until one has a positive DefaultAltitude; stops
			/// with Null at a runway or the path start.
			/// </summary>
			public Altitude	GetInheritedAltitude()
			{
				if (this.DefaultAltitude.IsPositive)
				{
					return(this.DefaultAltitude);
				}
				if (this.PreviousElement == null)
				{
					return (Altitude.Null);
				}
				if (this.PreviousElement.IsRunway)
				{
					return (Altitude.Null);
				}
				return(this.PreviousElement.GetInheritedAltitude());
			}
			/// <summary>
			/// For 'B' the second altitude is taken as the minimum, for other codes the first. With
			/// no minimum of its own the element asks its predecessor, and this walk does not stop
			/// at runways.
			/// </summary>
			public Altitude	GetMinimumAltitude()
			{
				if (this.SpecifiesMinAltitude)
				{
					if (this.Altitude1.Feet > 0)
					{
						if (this.AltitudeDescription != 'B')
						{
							return(this.Altitude1);
						}
						else
						{
							return(this.Altitude2);
						}
					}
				}
				if (this.PreviousElement != null)
				{
					return(this.PreviousElement.GetMinimumAltitude());
				}
				return(Altitude.Null);
			}
			/// <summary>
			/// Checked in order: last departure leg (no limit), runway, explicit maximum, approach
			/// own altitude, then the predecessor. Reaching the path start gives MaximumAltitude.
			/// </summary>
			public Altitude	GetMaximumAltitude()
			{
				// The last leg of a departure has no ceiling.
				if ((this.PlateType == Charts.Type.Departure) && (this.NextElement == null))
				{
					return (Altitude.MaximumAltitude);
				}
				if (IsRunway)
				{
					return(DefaultAltitude);
				}
				if (this.SpecifiesMaxAltitude)
				{
					if (this.AltitudeDescription != 'C')
					{
						return(this.Altitude1);
					}
					else
					{
						return(this.Altitude2);
					}
				}
				if (this.PlateType == Charts.Type.Approach)
				{
					var waypointAlt = this._DefaultAltitude;
					if (waypointAlt.Feet > 0)
					{
						return (waypointAlt);
					}
				}
				if ((this.PreviousElement != null) && !this.PreviousElement.IsRunway)
				{
					return(this.PreviousElement.GetMaximumAltitude());
				}
				return(Altitude.MaximumAltitude);
			}
			/// <summary>
			/// Stored value minus 1000, e.g. stored 4,000 reads as 3,000 ft; the setter adds the
			/// 1,000 back.
			/// </summary>
			public Altitude Altitude1
			{
				get { return (Altitude.FromFeet(this._altitude1Plus1000 - 1000)); }
				set { this._altitude1Plus1000 = (ushort)(value.Feet + 1000); }
			}
			public Altitude Altitude2
			{
				get { return (Altitude.FromFeet(this._altitude2Plus1000 - 1000)); }
			}
			public Altitude TransitionAltitude
			{
				get { return (Altitude.FromFeet(this._transitionAltitudePlus1000 - 1000)); }
			}

			/// <summary>
			/// A first description character of 'G' marks a runway element.
			/// </summary>
			public virtual bool IsRunway { get { return (WaypointDescriptionCode[0] == 'G'); } }
			public virtual bool IsFirstMissedWaypoint { get { return (false); } }
			public virtual bool IsFAF { get { return (false); } }
			public virtual bool IsIAF { get { return (false); } }

			/// <summary>
			/// Runways show as "Runway (ID)", dynamic legs as "Dynamic", and all others show their
			/// FixID.
			/// </summary>
			public virtual string GetName()
			{
				if (this.IsRunway)
				{
					return ("Runway (" + FixID.Value + ")");
				}
				if (this.HasDynamicLocation)
				{
					return("Dynamic");
				}
				return((string)FixID);
			}

			public bool HasDynamicLocation { get; private set; }

			/// <summary>
			/// Builds the route point for this element. Runways come from the path's runway table,
			/// dynamic legs start on the previous point, and others come from the reference point.
			/// A created point is linked after prevWP; a failure is logged and returns null.
			/// </summary>
			public Waypoint CreateWaypoint(IProcedurePath path, FlightPlan fp, Waypoint prevWP)
			{
				Waypoint wp = null;
				if (this.IsRunway)
				{
					var id = this.FixID.Value;
					var rwDict = path.GetRunways();
					ArincRunway rw;
					if (rwDict.TryGetValue(id, out rw))
					{
						wp = Waypoint.CreateProcedural(fp.Route, rw.Location);
						wp.IsGrounded = true;
						// Runway points sit on the ground, so their target is the ground
						// elevation.
						wp.TargetAltitude = wp.GroundElevation;
						var fullName = (this.PlateType == Charts.Type.Departure) ? this.TransitionIdentifier.Value : this.FixID.Value;
						wp.ConfigureAsNamedPoint(this.GetName(), fullName, rw.Location);
					}
					else
					{
						Log.Error("Can't find Runway Waypoint for Approach: {0}", id);
					}
				}
				else if (this.HasDynamicLocation)
				{
					// A dynamic leg can't be placed without a previous point, so it yields null
					// here.
					if (prevWP != null)
					{
						// Dynamic legs start at the previous location; their real position is
						// worked out later.
						wp = Waypoint.CreateProcedural(fp.Route, prevWP.Location);
						wp.IsProceduralInterimPoint = true;
					}
				}
				else if (this.FixID.EncodedValue != 0)						// some skip this to avoid loading VORTAC
				{
					var refPt = this.RefPoint;
					var fixInfo = refPt as NavDB.FixInfo;
					if (fixInfo != null)
					{
						wp = Waypoint.CreateProcedural(fp.Route, fixInfo.Location);
						wp.AssociateToFix(fixInfo);
					}
					else
					{
						var navInfo = refPt as NavDB.NavaidInfo;
						if (navInfo != null)
						{
							wp = Waypoint.CreateProcedural(fp.Route, navInfo.Location);
							wp.AssociateToNavaid(navInfo);
						}
						else
						{
							Log.Assert(this.FixID.Value != path.Procedure.AirportId.Value, "Procedure fix is the airport itself: {0}", this.FixID);
						}
					}
				}
				if (wp == null)
				{
					Log.WarnLimited("Arinc.ProcEl.CreateWaypoint() - failed: {0}", this);
				}
				else
				{
					if (prevWP != null)
					{
						prevWP.NextWaypoint = wp;
					}
					wp.PreviousWaypoint = prevWP;
				}
				return (wp);
			}

			/// <summary> Find Dynamic Location. </summary>
			public bool FindDynamicCoordinate(Waypoint wp, AircraftProfile acp, Distance distSinceTakeOff, Altitude takeOffAlt, WaypointList wpList, ref int listIndex)
			{
				// A customized location is kept as it is and counts as valid.
				if (wp.IsProceduralLocationCustomized)
				{
					wp.IsDynamicLocationValid = true;
					return (true);
				}
				Distance distFromPrevWP;
				var dynLoc = this._FindDynamicCoordinate(wp, acp, distSinceTakeOff, takeOffAlt, out distFromPrevWP, wpList, ref listIndex);
				wp.IsDynamicLocationValid = dynLoc.IsValid;
				// On failure the point collapses onto the previous waypoint with zero leg
				// distance.
				if (dynLoc.IsNull)
				{
					if (wp.PreviousWaypoint != null)
					{
						wp.DistanceFromPreviousWaypoint = Distance.Zero;
						wp.Location = wp.PreviousWaypoint.Location;
					}
					return (false);
				}
				wp.DistanceFromPreviousWaypoint = distFromPrevWP;
				wp.Location = dynLoc;
				return (true);
			}
			/// <summary>
			/// Dispatches on the leg type: altitude-terminated and manual legs share the climb
			/// routine, intercept and radial legs the intercept routine, PI the procedure-turn
			/// builder and DME legs the arc routine. Other types give Null.
			/// </summary>
			public Coordinate _FindDynamicCoordinate(Waypoint wp, AircraftProfile acp, Distance distSinceTakeOff, Altitude takeOffAlt, out Distance distFromPrevWP, WaypointList wpList, ref int listIndex)
			{
				switch (this.PathAndTermination)
				{
				case ArincDB.PathAndTermination.FA:
				case ArincDB.PathAndTermination.CA:
				case ArincDB.PathAndTermination.VA:
					return(this._FindDynamicCoordinate_CA(wp, acp, distSinceTakeOff, takeOffAlt, Distance.Null, out distFromPrevWP));
				case ArincDB.PathAndTermination.FM:
				case ArincDB.PathAndTermination.VM:
					// FM/VM legs run a fixed distance of cruise knots × 40 ft, e.g. 120 kt gives
					// 4,800 ft.
					return(this._FindDynamicCoordinate_CA(wp, acp, distSinceTakeOff, takeOffAlt, Distance.FromFeet(AircraftProfile.Current.CruiseSpeedKnots * 40), out distFromPrevWP));
				case ArincDB.PathAndTermination.CI:
				case ArincDB.PathAndTermination.VI:
					return (this._FindDynamicCoordinate_VI(wp, acp, distSinceTakeOff, takeOffAlt, out distFromPrevWP));
				case ArincDB.PathAndTermination.VR:
					return (this._FindDynamicCoordinate_VI(wp, acp, distSinceTakeOff, takeOffAlt, out distFromPrevWP));
				case ArincDB.PathAndTermination.PI:
					return (this._FindDynamicCoordinate_PI(wp, acp, distSinceTakeOff, takeOffAlt, out distFromPrevWP, wpList, ref listIndex));
				case ArincDB.PathAndTermination.FD:
				case ArincDB.PathAndTermination.CD:
				case ArincDB.PathAndTermination.VD:
					return (this._FindDynamicCoordinate_VD(wp, acp, distSinceTakeOff, takeOffAlt, out distFromPrevWP));
				}
				distFromPrevWP = Distance.Zero;
				return (Coordinate.Null);
			}

			/// <summary>
			/// Builds a procedure turn: entry point A is placed back from the next point along its
			/// reversed inbound course. Outbound point B, the turn end and closing point E are
			/// inserted as pseudo waypoints after the caller's position. A is returned. Example:
			/// 120 kt gives a 2 NM outbound leg.
			/// </summary>
			private Coordinate _FindDynamicCoordinate_PI(Waypoint wp, AircraftProfile acp, Distance distSinceTakeOff, Altitude takeOffAlt, out Distance distFromPrevWP, WaypointList wpList, ref int listIndex)
			{
				var nextEl = this.NextElement;
				if (nextEl != null)
				{
					// The procedure-turn entry point is placed 3 NM before the next fix, or 2 NM
					// when that fix is an IF and the fix after it is used instead.
					var distV = 3;
					// With an IF next, the point after it gives the position and course, and the
					// entry sits 2 NM out.
					if (nextEl.PathAndTermination == ArincDB.PathAndTermination.IF)
					{
						distV = 2;
						nextEl = nextEl.NextElement;
					}
					var distVCoord = nextEl.FixLocation;
					var distVTrueCrs = nextEl.TrueCourse;
					if (distVCoord.IsValid && distVTrueCrs.IsValid)
					{
						// Adding 2880 base units reverses the course; the VD code uses 1440 for
						// the same purpose, so the two sites assume different base-unit scales.
						var revTrueCoord = Angle.FromBaseUnits(distVTrueCrs.BaseUnits + 2880);
						var dist_A = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(distVCoord, Distance.FromNauticalMiles(distV), revTrueCoord);
						distFromPrevWP = Utilities.Geo.FindDistance(dist_A, wp.Location);
						wp.Location = dist_A;
						wp.DistanceFromPreviousWaypoint = distFromPrevWP;
						var speedKnots = acp.CruiseSpeedKnots;
						if (speedKnots > 200)
						{
							speedKnots = 200;
						}
						// One minute of flight at cruise speed, capped at 200 kt, so the outbound
						// leg is at most about 3.3 NM.
						var distB = Distance.FromNauticalMiles(speedKnots * (1.0/60));
						var dist_B = Utilities.Geo.FindCoordinateAtDistanceAndBearing(dist_A, distB, this.TrueCourse);
						_InsertPseudoWP(dist_B, wp.ProcedureOwner, wpList, ref listIndex);
						var turnDir = (this.TurnDirection == ArincDB.TurnDirection.R);
						// A 90-degree turn written as 16 × 90 base units, with the sign set by the
						// turn direction.
						var e2coordAngleIncr = 16 * (turnDir ? 90 : -90);
						var distC = acp.FindTurnDiameter();
						// Half the turn diameter, i.e. the turn radius stored with the turn end
						// point.
						var distD = Distance.FromFeet(distC.Feet >> 1);
						var e2coordAngle0 = Angle.FromBaseUnits(this.TrueCourse.BaseUnits + e2coordAngleIncr);
						var e2CCenterCoordAngle = Angle.FromBaseUnits(e2coordAngle0.BaseUnits + e2coordAngleIncr);
						var e2Intersect = Utilities.Geo.FindCoordinateAtDistanceAndBearing(dist_B, distC, e2coordAngle0);
						var e2LegWp = _InsertPseudoWP(e2Intersect, wp.ProcedureOwner, wpList, ref listIndex);
						// The turn centre is the midpoint of B and the turn end, averaged in base
						// units.
						var e2Center = Coordinate.FromBaseUnits((dist_B.Latitude.BaseUnits + e2Intersect.Latitude.BaseUnits)/2, (dist_B.Longitude.BaseUnits + e2Intersect.Longitude.BaseUnits)/2);
						e2LegWp.IsTurnEndPoint = true;
						e2LegWp.TurnConfig = new Waypoint.TurnInfo(e2Center, distD, turnDir, this.TrueCourse, e2CCenterCoordAngle, dist_B);
				
						// The turn diameter times √2 sets where the closing pseudo-waypoint goes,
						// behind the entry point on the reversed course.
						var distE = Distance.FromQuarterFeet((int)(distC._QuarterFeet*1.4142135623730951));
						var dist_E = Utilities.Geo.FindCoordinateAtDistanceAndBearing(dist_A, distE, revTrueCoord);
						_InsertPseudoWP(dist_E, wp.ProcedureOwner, wpList, ref listIndex);

						return (dist_A);
					}
				}
				// On failure the waypoint keeps its current location and leg distance.
				Log.WarnLimited("_FindDynCoord_PI() - failed: {0}, {1}, {2}", wp, distSinceTakeOff, takeOffAlt);
				distFromPrevWP = wp.DistanceFromPreviousWaypoint;
				return (wp.Location);
			}

			/// <summary>
			/// Inserts an interim waypoint straight into the list and advances listIndex, so the PI
			/// points end up in order after the caller's position.
			/// </summary>
			Waypoint _InsertPseudoWP(Coordinate loc, ILoadedProcedure lp, WaypointList wpList, ref int listIndex)
			{
				var result = new Waypoint(wpList, loc);
				result.IsProceduralInsertion = true;
				result.IsProceduralInterimPoint = true;
				result.IsDynamicLocationValid = true;
				result.ProcedureOwner = lp;
				wpList.BaseInsert(listIndex, result);
				listIndex++;
				return (result);
			}

			Distance _GetDistance_VD_Kludge(Waypoint wp)
			{
				// The tenths-of-a-mile value is cached in _dmeDist10 so GetWaypointDisplayName can
				// show it, e.g. 130 shows as "DME 13".
				this._dmeDist10 = __GetDistance_VD_Kludge(wp);
				return (Distance.FromNauticalMiles(this._dmeDist10 * 0.1));
			}

			/// <summary>
			/// Returns the DME distance in tenths of a nautical mile, e.g. 40 means 4.0 NM. Without
			/// a procedure owner it returns 3.0 NM.
			/// </summary>
			ushort __GetDistance_VD_Kludge(Waypoint wp)
			{
				if ((wp != null) && (wp.ProcedureOwner != null))
				{
					var apt = wp.ProcedureOwner.Procedure.AirportId.Value;
					// Checked in order: CD legs, FD legs, the per-airport table, then 40 (4.0 NM)
					// for any other airport.
					if (this.PathAndTermination == ArincDB.PathAndTermination.CD)
					{
						if (apt == "KVNY")
						{
							return (15);
						}
						return (130);
					}
					if (this.PathAndTermination == ArincDB.PathAndTermination.FD)
					{
						return (40);
					}
					switch (apt)
					{
					case "KGCN":
					case "KLAS":
					case "KLAX":
						return (30);
					case "KRIC":
						return (70);
					case "KRSW":
						return (23);
					case "KSAF":
						return (80);
					case "KSAN":
						return (190);
					case "KSFO":
						return (60);
					case "KSJC":
						return (18);
					case "KSNA":
						return (10);
					case "KSZT":
						return (100);
					case "KVNY":
						return (22);
					case "KPHX":
						if (this.TransitionIdentifier.Value.StartsWith("RW2"))
						{
							var crs = this.MagneticCourse.Degrees360;
							if (crs < 100)
							{
								return (40);
							}
							if (crs <= 250)
							{
								return (130);
							}
							return (90);
						}
						return (40);
					case "KTEB":
						if (this.TransitionIdentifier.Value.StartsWith("RW2"))
						{
							return (45);
						}
						return (23);
					default:
						return (40);
					}
				}
				return (30);
			}
			

			/// <summary>
			/// Intersects the leg's course from the previous point with a line through the
			/// reference navaid on oppCourse, then uses the navaid's DME radius to pick where the
			/// leg ends. Without a reference navaid the leg is 1 NM long.
			/// </summary>
			Coordinate _FindDynamicCoordinate_VD(Waypoint wp, AircraftProfile acp, Distance distSinceTakeOff, Altitude takeOffAlt, out Distance distFromPrevWP)
			{
				distFromPrevWP = Distance.Zero;
				var refPtCoord = Coordinate.Null;
				refPtCoord = this.ReferenceNavaidLocation;
				if (refPtCoord.IsNull)
				{
					var courseTrue = this.TrueCourse;
					if (courseTrue.IsNull)
						return (Coordinate.Null);
					// With no reference navaid the leg end is placed 1 NM ahead of the waypoint.
					distFromPrevWP = Distance.FromNauticalMiles(1);
					return (Utilities.Geo.FindCoordinateAtDistanceAndBearing(wp.Location, distFromPrevWP, this.MagneticCourse));
				}
				var oppCourse = Angle.FromBaseUnits(this.TrueCourse.BaseUnits + 1440);
				var prevWP = wp.PreviousWaypoint;
				var finalCoord = Coordinate.Null;
				var intersectCoord = Utilities.Geo.FindRouteIntersect(prevWP.Location, this.TrueCourse, refPtCoord, oppCourse);
				var intersectDist = Utilities.Geo.FindDistance(refPtCoord, intersectCoord);
				var radius32 = this._GetDistance_VD_Kludge(wp);
				// A DME arc of this radius around the reference navaid ends the leg; >> 5 turns
				// feet into 32-foot units for the integer math below.
				var maxDist32 = radius32.Feet >> 5;
				var intDist32 = intersectDist.Feet >> 5;
				if (intDist32 < maxDist32)
				{
					// Chord half-length from the circle's center offset: sqrt(r² − d²). The values
					// are kept in 32-foot units so the squares stay inside int range; with r = 13
					// NM (about 79,000 ft, 2,468 units) the square is about 6.1 million.
					var halfLen32 = (int)Math.Sqrt(maxDist32*maxDist32 - intDist32*intDist32) << 5;
					Distance halfLen = Distance.FromFeet(halfLen32);
					var distToVortac = Utilities.Geo.FindDistance(prevWP.Location, refPtCoord);
					// When the previous waypoint is already inside the DME circle, the leg moves
					// outward along the course; otherwise it meets the near side of the circle, so
					// it steps back by the half-chord.
					var moveAngle = (distToVortac.Feet < radius32.Feet) ? this.TrueCourse : Angle.FromBaseUnits(this.TrueCourse.BaseUnits + 2880);
					finalCoord = Utilities.Geo.FindCoordinateAtDistanceAndBearing(intersectCoord, halfLen, moveAngle);
				}
				else
				{
					// When the intersection is already at or beyond the radius it is used as the
					// end point directly.
					finalCoord = intersectCoord;
				}
				distFromPrevWP = Utilities.Geo.FindDistance(prevWP.Location, finalCoord);
				return (finalCoord);
			}

			/// <summary>
			/// Intercept leg: flies this leg's course from the previous point until it meets the
			/// next procedural point's inbound course (VR: a course through the reference navaid),
			/// then shortens it by the turn anticipation. Any failure or exception gives Null.
			/// </summary>
			Coordinate _FindDynamicCoordinate_VI(Waypoint wp, AircraftProfile acp, Distance distSinceTakeOff, Altitude takeOffAlt, out Distance distFromPrevWP)
			{
				distFromPrevWP = Distance.Zero;
				try
				{
					if (wp.NextWaypoint == null)
					{
						return (Coordinate.Null);
					}
					var prevWP = wp.PreviousWaypoint;
					var idx = wp.Index;
					Waypoint nextWP = null;
					// Walks forward to the next route point that carries a procedure element. The
					// loop test uses wp.Index rather than idx, so the stop relies on the
					// null/element check.
					while (wp.Index < wp.Route.Count)
					{
						// idx starts at wp.Index, which as a route position is the point right
						// after wp.
						nextWP = wp.Route[idx];
						if ((nextWP == null) || (nextWP.ProcedureElement != null))
						{
							break;
						}
						idx++;
					}
					if ((prevWP == null) || (nextWP == null))
					{
						return (Coordinate.Null);
					}
					var nextProcEl = nextWP.ProcedureElement;
					if (nextProcEl == null)
					{
						return (Coordinate.Null);
					}
					var course1 = this.TrueCourse;
					// Reverse of the first course, normalized into 0–360 degrees.
					var revCourse1 = Angle.FromDegrees(course1.Degrees360D + 180);
					revCourse1.Normalize();
					var course2 = nextProcEl.TrueCourse;
					if (course2.IsNull)
					{
						return (Coordinate.Null);
					}
					course2.Normalize();
					var revCourse2 = course2;
					revCourse2.BaseUnits += 2880;
					revCourse2.Normalize();
					var insertWP0 = false;
					Coordinate intersectCoord0 = Coordinate.Null;
					Coordinate fixLocation0 = Coordinate.Null;
					fixLocation0 = this.ReferenceNavaidLocation;
					if ((this.PathAndTermination == ArincDB.PathAndTermination.VR) && fixLocation0.IsValid)
					{
						// VR intersects with course2 through the reference navaid itself, not the
						// reversed course.
						intersectCoord0 = Utilities.Geo.FindRouteIntersect(prevWP.Location, this.TrueCourse, fixLocation0, course2);
					}
					else if (nextWP.HasDynamicLocation)
					{
						if (nextProcEl.PathAndTermination == ArincDB.PathAndTermination.FA)
						{
							// When the next point is a dynamic FA leg, its reference navaid stands
							// in for its position.
							var navaid = nextProcEl.RefPoint;
							if (navaid != null)
							{
								intersectCoord0 = Utilities.Geo.FindRouteIntersect(prevWP.Location, TrueCourse, navaid.Location, revCourse2);
							}
						}
					}
					else
					{
						intersectCoord0 = Utilities.Geo.FindRouteIntersect(prevWP.Location, this.TrueCourse, nextWP.Location, revCourse2);
					}
					if (intersectCoord0.IsNull)
					{
						return (Coordinate.Null);
					}
					// Except for VR, the intersection is pulled back onto the inbound course of
					// the next fix at the same distance.
					if (this.PathAndTermination != ArincDB.PathAndTermination.VR)
					{
						var intWPdist = Utilities.Geo.FindDistance(intersectCoord0, nextWP.Location);
						intersectCoord0 = Utilities.Geo.FindCoordinateAtDistanceAndBearing(nextWP.Location, intWPdist, revCourse2);
					}
					// Half the course change sets how much of the turn is cut off. For example, a
					// 90° change with a 1 NM radius takes tan(45°) × 1 NM = 1 NM off the leg.
					var angleBetweenCourses = Angle.FromDegrees(Math.Abs(course2.Degrees - course1.Degrees) / 2);
					var turnRadius = acp.FindTurnRadius();
					var turnCordLength = Distance.FromFeet(Math.Abs((int)(Math.Tan(angleBetweenCourses.InRadians()) * turnRadius.Feet)));
					distFromPrevWP = Utilities.Geo.FindDistance(intersectCoord0, prevWP.Location);
					distFromPrevWP.Feet -= turnCordLength.Feet;
					var result = Utilities.Geo.FindCoordinateAtDistanceAndBearing(prevWP.Location, distFromPrevWP, course1);
					if (insertWP0)
					{
						wp.IsNextTurnDirectionReversed = true;
					}
					return (result);
				}
				catch (Exception ex)
				{
					Log.Error("FindDynCoord_VI() - exception: {0}, {1}", this, ex);
				}
				return (Coordinate.Null);
			}

			/// <summary>
			/// Altitude-terminated leg: its length is the ground distance needed to climb altDiff
			/// at the profile's rate and speed. FM/VM pass setDist as a fixed length. Departures
			/// measure from takeOffAlt and subtract the distance flown since take-off.
			/// </summary>
			Coordinate _FindDynamicCoordinate_CA(Waypoint wp, AircraftProfile acp, Distance distSinceTakeOff, Altitude takeOffAlt, Distance setDist, out Distance distFromPrevWP)
			{
				var setDistValid = setDist.IsValid;
				distFromPrevWP = Distance.Zero;
				var prevWP = wp.PreviousWaypoint;
				// Only the first leg after a runway gets the sharp-turn reduction below.
				var isFirstLoc = (prevWP != null) && (prevWP.IsProceduralRunway);
				if (prevWP == null)
					return (Coordinate.Null);
				var altDiff = 0;
				var isDeparture = (this.PlateType == Charts.Type.Departure);
				var prevAlt = isDeparture ? takeOffAlt : prevWP.ExpectedAltitude;
				if (setDistValid)
				{
					// FM/VM legs use a fixed distance, so only a 700 ft nominal climb feeds the
					// speed and wind sums.
					altDiff = 700;
				}
				else if (prevAlt.IsValid)
				{
					var defAlt = this.DefaultAltitude;
					if (defAlt.IsPositive)
					{
						// Example: DefaultAltitude 3,000 ft after 1,000 ft gives altDiff 2,000.
						altDiff = this.DefaultAltitude.Feet - prevAlt.Feet;
					}
				}
				var climbRate = (altDiff >= 0) ? acp.ClimbRateFPM : acp.DescentRateFPM;
				// altDiff is never negative after this line, so the later tests on altDiff >= 0
				// always pick the climb speed.
				altDiff = Math.Abs(altDiff);
				var climbSpeed = Speed.FromKnots((altDiff >= 0) ? acp.ClimbSpeedKnots : acp.DescendSpeedKnots);
				int minHorzSpeed;
				var minVertSpeed = FindMinVertSpeedFPM(climbSpeed, out minHorzSpeed);
				// The climb rate is raised to the floor from FindMinVertSpeedFPM, which keeps the
				// computed leg length bounded.
				if (climbRate < minVertSpeed)
				{
					climbRate = minVertSpeed;
				}
				if (isFirstLoc && (this.NextElement != null))
				{
					var turnAngle = this.MagneticCourse;
					if (turnAngle.IsValid)
					{
						turnAngle = this.NextElement.MagneticCourse;
						if (turnAngle.IsValid)
						{
							var turnAngle0 = this.MagneticCourse.BaseUnits - this.NextElement.MagneticCourse.BaseUnits;
							var turnAngle1 = Angle.FromBaseUnits(turnAngle0);
							var turnAngleDeg = Math.Abs(turnAngle1.Degrees);
							if (turnAngleDeg > 20)
							{
								// For turns sharper than 20°, the climb distance is cut by 3/8 of
								// a percent per degree over 20, with a floor of 100 ft. For
								// example, 100° gives adj = 30, which keeps 70%.
								var adj = ((turnAngleDeg - 20) * 3) >> 3;
								altDiff = altDiff * (100 - adj) / 100;
								if (altDiff < 100)
								{
									altDiff = 100;
								}
							}
						}
					}
				}
				// Horizontal distance needed to climb altDiff: time (altDiff / rate, in minutes) ×
				// ground feet per minute. For example, 1,000 ft at 500 fpm and 9,000 ft/min gives
				// 18,000 ft.
				var distInAlt = Distance.FromFeet((double)altDiff / (double)climbRate * minHorzSpeed);
				if (isDeparture)
				{
					// Example: 18,000 ft needed with 5,000 ft already flown since take-off leaves
					// 13,000 ft.
					distInAlt -= distSinceTakeOff;
				}
				wp.DistanceFromPreviousWaypoint = distInAlt;
				var distCoord = this.TrueCourse;
				var maxLegDist = distSinceTakeOff + distInAlt;
				// Wind correction applies only to departures with a computed distance, a known
				// take-off point and a leg over 100 ft.
				if (isDeparture && !setDistValid && (wp.PreviousTakeOffLocation != null) && (distInAlt.Feet > 100))
				{
					var tgtLocWPs = wp.Route;
					long avgWindSum = 0;
					var windLegDist = Distance.Zero;
					// calculate winds for distance between procedure start and distInAlt
					if (Winds.Database.IsReadyForUse)
					{
						var estimateWP = wp.PreviousTakeOffLocation.NextWaypoint;
						var winDB = Winds.Database.Instance;
						var md = winDB.MetaData;
						while ((estimateWP != null) && (wp.NextWaypoint != null))
						{
							if (!estimateWP.IsProceduralRunway)
							{
								if (estimateWP.DistanceFromPreviousWaypoint.IsValid)
								{
									// Each leg is sampled for wind at its midpoint, and the second
									// half is added after sampling.
									var halfDistFromPrev = (estimateWP.DistanceFromPreviousWaypoint.Feet >> 1);
									windLegDist.Feet += halfDistFromPrev;
									var windIndex = tgtLocWPs.GetWindSampleIndex(windLegDist, 0);
									if (windIndex < 0)
									{
										break;
									}
									var winds = tgtLocWPs.Winds[windIndex];
									if (winds == null)
									{
										break;
									}
									// The fraction of the total climb distance reached at this
									// sample, used to estimate the altitude there.
									var distRatio = windLegDist.Feet / maxLegDist.FeetDouble;
									var altAtWind = Altitude.FromFeet(takeOffAlt.Feet + (int)(altDiff * distRatio));
									var estAlt = takeOffAlt + altAtWind;
									var altIndex = md.FindAltIndex(estAlt.Feet);
									int legWind;
									if (estimateWP.BearingFromPreviousWaypoint.HasValue)
									{
										winds.CalculateTailWind(altIndex, 0, climbSpeed.Knots, estimateWP.BearingFromPreviousWaypoint.Value, out legWind);
									}
									else
									{
										winds.CalculateTailWind(altIndex, 0, climbSpeed.Knots, winds.RouteCourse, out legWind);
									}
									avgWindSum += legWind * estimateWP.DistanceFromPreviousWaypoint.Feet;
									windLegDist.Feet += halfDistFromPrev;		// half during/half after
								}
							}
							// The walk stops once it reaches this waypoint, so only legs up to it
							// are sampled.
							if (estimateWP == wp)
							{
								break;
							}
							estimateWP = estimateWP.NextWaypoint;
						}
					}
					if (avgWindSum != 0)
					{
						// Average tailwind weighted by leg distance, plus 3 kt, added to the climb
						// ground speed before the distance is recomputed.
						var avgWind = 3 + (int)(avgWindSum / windLegDist.Feet);		// # knots
						climbSpeed.Knots += avgWind;
						minHorzSpeed = climbSpeed.ToDistancePerMinute().Feet;
						distInAlt = Distance.FromFeet((double)altDiff / (double)climbRate * minHorzSpeed);
						if (isDeparture)
						{
							distInAlt -= distSinceTakeOff;
						}
					}
				}
				// FM/VM legs use the fixed distance here, whatever the climb sums gave.
				if (setDistValid)
				{
					distInAlt = setDist;
				}
				// Legs are never shorter than 100 ft, so the dynamic point never sits on the
				// previous waypoint.
				if (distInAlt.Feet < 100)
				{
					distInAlt.Feet = 100;
				}
				distFromPrevWP = distInAlt;
				
				return (Utilities.Geo.FindCoordinateAtDistanceAndBearing(prevWP.Location, distInAlt, distCoord));
			}

			public override string ToString()
			{
				var defAlt = this.DefaultAltitude;
				if (defAlt.IsPositive)
				{
					return ("Waypoint[" + (string)FixID + ", " + defAlt.Feet.ToString() + ", " + this.PathAndTermination.ToString() + ", (" + this.WaypointDescription + ")']");
				}
				return ("Waypoint[" + (string)FixID + ", " + this.PathAndTermination.ToString() + ", (" + this.WaypointDescription + ")']");
			}

			public virtual string WaypointDescription
			{ get { return (WaypointDescriptionCode.Value); } }


			/// <summary>
			/// Reads each field in the order Serialize writes it. The PathAndTermination setter
			/// refreshes HasDynamicLocation. An optional reference point follows a boolean flag.
			/// </summary>
			public virtual void Deserialize(BinaryReader reader)
			{
				this.RouteType = (char)reader.ReadByte();
				this.TransitionIdentifier.EncodedValue = reader.ReadUInt32();
				this.SequenceNumber = reader.ReadUInt16();
				this.FixID.EncodedValue = reader.ReadUInt32();
				this.WaypointDescriptionCode.EncodedValue = reader.ReadUInt32();
				this.TurnDirection = (ArincDB.TurnDirection)reader.ReadByte();
				this.PathAndTermination = (ArincDB.PathAndTermination)reader.ReadByte();
				this.ReferenceNavaidID = (String5)reader.ReadString();
				this.ReferenceNavaidLocation = Coordinate.FromDeserialization(reader);
				this._trueCourseBU = reader.ReadUInt16();
				this._magCourseBU = reader.ReadUInt16();
				this.AltitudeDescription = (char)reader.ReadByte();
				this.ATCIndicator = (char)reader.ReadByte();
				this._altitude1Plus1000 = reader.ReadUInt16();
				this._altitude2Plus1000 = reader.ReadUInt16();
				this._transitionAltitudePlus1000 = reader.ReadUInt16();
				this.VerticalAngle = reader.ReadInt16();
				this.CenterFixorTAAProcedureTurnIndicator.EncodedValue = reader.ReadUInt32();

				var hasFixRef = reader.ReadBoolean();
				if (hasFixRef)
				{
					// Assigned to the field directly, so no cached NavDB object is cleared;
					// RefPoint builds one on first use.
					_refPointARINC = new ArincWaypoint();
					_refPointARINC.DynamicMagneticVariation = (String5)reader.ReadString();
					_refPointARINC.ID = reader.ReadString();
					_refPointARINC.IsMilitary = reader.ReadBoolean();
					_refPointARINC.Location = Coordinate.FromDeserialization(reader);
					_refPointARINC.Name = reader.ReadString();
					_refPointARINC.RegionCode = (String5)reader.ReadString();
					_refPointARINC.Type = (String5)reader.ReadString();
					_refPointARINC.Usage = (ArincWaypointUsage)reader.ReadByte();
					_refPointARINC.UsageCode = (String5)reader.ReadString();
					_refPointARINC.TypeCode = (ArincDB.ArincWaypoint.ArincWaypointTypeCode)reader.ReadInt32();
				}
			}
			/// <summary>
			/// Must stay field-for-field in step with Deserialize.
			/// </summary>
			public virtual void Serialize(BinaryWriter writer)
			{
				writer.Write((byte)this.RouteType);
				writer.Write(this.TransitionIdentifier.EncodedValue);
				writer.Write(this.SequenceNumber);
				writer.Write(this.FixID.EncodedValue);
				writer.Write(this.WaypointDescriptionCode.EncodedValue);
				writer.Write((byte)this.TurnDirection);
				writer.Write((byte)this.PathAndTermination);
				writer.Write((string)this.ReferenceNavaidID);
				this.ReferenceNavaidLocation.SerializeBaseUnits(writer);
				writer.Write(this._trueCourseBU);
				writer.Write(this._magCourseBU);
				writer.Write((byte)this.AltitudeDescription);
				writer.Write((byte)this.ATCIndicator);
				writer.Write(this._altitude1Plus1000);
				writer.Write(this._altitude2Plus1000);
				writer.Write(this._transitionAltitudePlus1000);
				writer.Write(this.VerticalAngle);
				writer.Write(this.CenterFixorTAAProcedureTurnIndicator.EncodedValue);

				if (this._refPointARINC == null)
				{
					writer.Write(false);
				}
				else
				{
					writer.Write(true);
					writer.Write((string)this._refPointARINC.DynamicMagneticVariation);
					writer.Write(this._refPointARINC.ID);
					writer.Write(this._refPointARINC.IsMilitary);
					this._refPointARINC.Location.SerializeBaseUnits(writer);
					writer.Write(this._refPointARINC.Name);
					writer.Write((string)this._refPointARINC.RegionCode);
					writer.Write((string)this._refPointARINC.Type);
					writer.Write((byte)this._refPointARINC.Usage);
					writer.Write((string)this._refPointARINC.UsageCode);
					writer.Write((int)this._refPointARINC.TypeCode);
				}
			}
		}
		/// ----------------------------
		public class ProcedureLink
		{
			string _procID;

			public string ProcedureID 
			{
				get { return _procID; }
				set { _procID = value; }
			}
			public string FaaName;
			public Charts.Type ChartType;

			public override string ToString()
			{
				return ("Link[" + ProcedureID + ", " + FaaName + ", " + ChartType.ToString() + "]");
			}
			public void Serialize(BinaryWriter writer)
			{
				writer.Write(FaaName);
				writer.Write((byte)ChartType);
				writer.Write(ProcedureID);
			}
			public static ProcedureLink Deserialize(BinaryReader reader)
			{
				var result = new ProcedureLink();
				result.FaaName = reader.ReadString();
				result.ChartType = (Charts.Type)reader.ReadByte();
				result.ProcedureID = reader.ReadString();
				// Long procedure IDs are cut at the first dash; those without a dash are counted.
				if (result.ProcedureID.Length > 5)
				{
					var dashIdx = result.ProcedureID.IndexOf('-');
					if (dashIdx > 0)
					{
						result.ProcedureID = result.ProcedureID.Substring(0, dashIdx);
					}
					else
					{
						ProcedureLink.LongIDCount++;
					}
				}
				return (result);
			}
			public static int LongIDCount;
		}

		/// ---------------------
		public class ArincRunway
		{
			public String5	ID;
			public Coordinate Location;
			public string AirportID;

			public override string ToString()
			{
				return ("Runway[" + (string)this.ID + ", " + Location.ToString() + "]");
			}

			public static ArincRunway Deserialize(BinaryReader reader)
			{
				var rw = new ArincRunway();
				rw.ID.EncodedValue = reader.ReadUInt32();
				rw.Location = Coordinate.FromDeserialization(reader);
				return (rw);
			}
			public void Serialize(BinaryWriter writer)
			{
				writer.Write(this.ID.EncodedValue);
				this.Location.SerializeBaseUnits(writer);
			}
		}


		#region Arinc Fixes
		/// ---------------------
		public class ArincWaypoint
		{
			public string ID;
			public string Name;
			public Coordinate Location;
			public ArincWaypointUsage Usage;       
			public bool IsMilitary;             
			public String5 Type;           
			public String5 UsageCode;       
			public String5 DynamicMagneticVariation;
			public ArincWaypointTypeCode TypeCode;     
			public String5 RegionCode;     
			public string _arincRawText;
			public override string ToString()
			{
				return ("Waypoint[" + this.ID + ", (" + (string)this.Type + "), (" + (string)this.UsageCode + "), " + this.Location.ToString() + "]");
			}
			/// <summary>
			/// Written as an Int32 in element records, so the member order fixes the stored values.
			/// </summary>
			public enum ArincWaypointTypeCode
			{
				None,
				Fix,
				NDBNavaid,
				VHFNavaid,
				Localizer,
			}
		}

		/// ---------------------
		[Flags]
		public enum ArincWaypointUsage : byte
		{
			TerminalUse = 0,
			LoAltAirway = 1,
			HiAltAirway = 2,
			BothHiLoAirway = 3,
			Rnav = 4,
			RnavLo = 5,
			RnavHi = 6,
			RnavBoth = 7,
		}

		/// ---------------------
		public class ArincWaypointType
		{
			public string Code;

			public ArincWaypointType(string code)
			{
				this.Code = code;
			}

			public bool IsNamedIntersection
			{
				get { return (Code[0] == 'R'); }
			}

			public bool IsRnavWaypoint
			{
				get { return (Code[0] == 'W'); }
			}

			public bool IsCombine
			{
				get { return (Code[0] == 'C'); }
			}

			public string Col1Result
			{ get {
				switch (this.Code[0])
				{
				case ' ':
					return ("<Empty>");
				case 'C':
					return("Combined Named Intersection and RNAV");
				case 'I':
					return("Unamed Charted Intersection");
				case 'N':
					return("NDB");
				case 'R':
					return("Named Intersection");
				case 'U':
					return ("Uncharted Intersection");
				case 'V':
					return("VFR Waypoint");
				case 'W':
					return("RNAV");
				}
				return ("<Uknown>");
			}}
			public string Col2Result
			{ get{
				switch (this.Code[1])
				{
				case ' ':
					return ("<Empty>");
				case 'V':
					return("Lt/Lg Intersection, Full Degree Lt");
				case 'W':
					return("Lt/Lg Intersection, Half Degree Lt");
				}
				return ("<Uknown>");
			}}
		}

		/// ---------------------
		public class ArincWaypointUsageDecoder
		{
			public string Code;

			public ArincWaypointUsage Usage
			{
				get
				{
					var prefix = (Code[0] == 'R') ? ArincWaypointUsage.Rnav : ArincWaypointUsage.TerminalUse;
					var suffix = this.DescriptionSuffix;
					return (prefix | suffix);
				}
			}

			public ArincWaypointUsageDecoder(string code)
			{
				this.Code = code;
			}

			public bool IsNamedIntersection
			{
				get { return (Code[0] == 'R'); }
			}

			public bool IsRnavWaypoint
			{
				get { return (Code[0] == 'W'); }
			}

			public bool IsCombine
			{
				get { return (Code[0] == 'C'); }
			}

			public string Description
			{ get
			{
				if (this.Code == "  ")
				{
					return ("Terminal Use");
				}
				var prefix = this.DescriptionPrefix;
				var suffix = this.DescriptionSuffix;
				if ((prefix != "") && (suffix != 0))
				{
					return (prefix + "-" + suffix.ToString());
				}
				// Reached when either part is empty or zero, e.g. " H" gives "HiAltAirway" and "R
				// " gives "RNAVTerminalUse".
				return (prefix + suffix.ToString());
			}}
			public string DescriptionPrefix
			{ get
			{
				switch (this.Code[0])
				{
				case ' ':
					return ("");
				case 'R':
					return ("RNAV");
				default:
					return ("<Uknown>");
				}
			}}
			public ArincWaypointUsage DescriptionSuffix
			{ get
			{
				switch (this.Code[1])
				{
				case ' ':
					return (ArincWaypointUsage.TerminalUse);
				case 'L':
					return (ArincWaypointUsage.LoAltAirway);
				case 'H':
					return (ArincWaypointUsage.HiAltAirway);
				case 'B':
					return (ArincWaypointUsage.BothHiLoAirway);
				default:
					return (ArincWaypointUsage.TerminalUse);
				}
			}}
			public string Col2Result
			{ get{
				switch (this.Code[1])
				{
				case ' ':
					return ("<Empty>");
				case 'V':
					return("Lt/Lg Intersection, Full Degree Lt");
				case 'W':
					return("Lt/Lg Intersection, Half Degree Lt");
				}
				return ("<Uknown>");
			}}
		}
		#endregion

		/// ---------------------
		#region Airways
		///
        public class Airway : ILoadedRoutePath
        {
			public static int CurrentFormatVersion = 1006;
			public static int DataFileFormatVersion = 1006;
			public static readonly string	DatabaseFilepathOld = Constants.DataDir + "airways.DB";
			/// <summary>
			/// Not readonly: the DataFile getter switches it to the old file name when the new file
			/// is missing.
			/// </summary>
			public static string	DatabaseFilepath = Constants.DataDir + "airways2.DB";
			public static DataFile<AirwayDef.Header, AirwayDef>	s_DataFile;
			public AirwayDef	Definition;
			public int ExitIndex;

			/// <summary>
			/// The definition is read from the file at construction. It can be null, which is
			/// logged, and FindIndexOfWaypointID then returns -1.
			/// </summary>
			public Airway(FlightPlan fp, AirwayDef.Header hdr)
			{
				this.FlightPlan = fp;
				this.Definition = DataFile.DeserializeItem(hdr);
				if (this.Definition == null)
				{
					Log.WarnLimited("Airway Definition Failed to Deserialize: {0}", hdr);
				}
			}
			/// <summary>
			/// Opens the airway file once. The second null test inside the lock keeps a concurrent
			/// caller from creating a second DataFile.
			/// </summary>
			public static DataFile<AirwayDef.Header, AirwayDef>	DataFile
			{get
			{
				if (s_DataFile == null)
				{
					if (!File.Exists(DatabaseFilepath))
					{
						DatabaseFilepath = DatabaseFilepathOld;
					}
					if (File.Exists(DatabaseFilepath))
					{
						lock (DatabaseFilepath)
						{
							if (s_DataFile == null)
							{
								s_DataFile = new DataFile<AirwayDef.Header, AirwayDef>(DatabaseFilepath, new AirwayDef.Header.Serializer(), null, DataFileFormatVersion, true);
								s_DataFile.OnEnable += S_DataFile_OnEnable;
								CurrentFormatVersion = s_DataFile.FormatVersion;
							}
						}
					}
				}
				return (s_DataFile);
			}}

			/// <summary>
			/// Header path offsets live in a static buffer, so it is reset whenever the file is
			/// enabled again.
			/// </summary>
			private static void S_DataFile_OnEnable()
			{
				AirwayDef.Header.ResetBuffer();
			}

			public string ShortName
			{ get {return (this.ID.Value);} }

            public String5	ID
            { get
            {
                return(Definition.ID);
            }}

			/// <summary>
			/// With entry and exit equal (including both -1) this counts as forward.
			/// </summary>
			public bool	IsForwardPath
			{
				get {return (this.ExitIndex >= this.EntryIndex);}
			}

			public ArincDB.PathType	PathType
			{
				get { return (ArincDB.PathType.Airway); }
			}

			public Waypoint	Airport
			{
				get { return (null); }
			}

			public override string ToString()
			{
				if (Definition.DupIndex == 0)
				{
					return ("Airway[" + (string)ID + ", " + EntryIndex.ToString() + " -> " + ExitIndex.ToString() + "]");
				}
				return ("Airway[" + (string)ID + "-" + Definition.DupIndex.ToString() + ", " + EntryIndex.ToString() + " -> " + ExitIndex.ToString() + "]");
			}

            /// <summary>
            /// Assigning a new waypoint recomputes EntryIndex from its short name (-1 when it is
            /// not on the airway); assigning null keeps the old index.
            /// </summary>
            public Waypoint    FirstWaypoint
            {get {return(_firstWaypoint);}
                set
                {
                    if (_firstWaypoint != value)
                    {
                        _firstWaypoint = value;
                        if (_firstWaypoint != null)
                            EntryIndex = FindIndexOfWaypointID(_firstWaypoint.ObjectShortName);
                    }
                }
            }
            Waypoint _firstWaypoint;

            public Waypoint LastWaypoint
            {
                get { return (_lastWaypoint); }
                set
                {
                    if (_lastWaypoint != value)
                    {
                        _lastWaypoint = value;
                        if (_lastWaypoint != null)
                            ExitIndex = FindIndexOfWaypointID(_lastWaypoint.ObjectShortName);
                    }
                }
            }

			/// <summary>
			/// Returns the first definition index whose ID matches; unlike AirwayDef.FindIdIndex it
			/// doesn't check the location.
			/// </summary>
			public int FindIndexOfWaypointID(string wpID)
			{
                if ((wpID == null) || (wpID.Length > 5))
                {
                    return (-1);
                }
                if (Definition != null)
                {
                    var id = new String5(wpID);
                    var index = 0;
                    foreach (var wp in Definition.WaypointDefs)
                    {
                        if (wp.ID.EncodedValue == id.EncodedValue)
                        {
                            return (index);
                        }
                        index++;
                    }
                }
                else
                {
                    Log.WarnLimited("_FindIndexOfWaypointID() - NULL Airway Definition: {0}", wpID);
                }

                return (-1);
            }
            Waypoint _lastWaypoint;
            
            public bool IsEmpty
            {get { return (false); }}

            public System.Collections.Generic.List<Waypoint> Waypoints
            { get; set; }

            public int WaypointCount
            { get {return (this.Waypoints.Count);}}

            public FlightPlan FlightPlan
            { get; set; }

			public int			EntryIndex = -1;

			// returns true if there are any waypoints with custom location (due to ARINC/FAA-NFDC offsets)
			public bool IsCustomPath()
			{
				// A path without valid ends counts as custom, so callers won't treat it as the
				// default path.
				if ((this.FirstWaypoint == null) || (this.LastWaypoint == null) || (this.EntryIndex < 0) || (this.ExitIndex < 0))
				{
					return (true);
				}
				// Route positions are Index - 1. The do-while's continue for pseudo waypoints
				// moves the route position forward but not the airway index.
				var routeIndex = this.FirstWaypoint.Index - 1;
				var airwayEntryIndex = this.EntryIndex;
				int indexDelta = this.IsForwardPath ? 1 : -1;
				Waypoint wp;
				do
				{
					wp = this.FlightPlan.Route[routeIndex++];
					if (wp == null)
					{
						return (true);
					}
					if (wp.IsPseudoWaypoint)
					{
						continue;
					}
					// The airway definition and the route are walked together from entry to exit;
					// pseudo-waypoints are skipped.
					var airwayEl = this.Definition.WaypointDefs[airwayEntryIndex];
					if ((wp.ObjectShortName != airwayEl.ID.Value) || (wp.Location != airwayEl.Location))
					{
						var dist = Utilities.Geo.FindDistance_SquaredUnits(airwayEl.Location, wp.Location);
						// Beyond this squared-units threshold a waypoint with the same ID no
						// longer counts as the airway fix.
						if (dist > 107374182400L)
						{
							return (true);
						}
					}
					if (airwayEntryIndex == this.ExitIndex)
					{
						break;
					}
					airwayEntryIndex += indexDelta;
				} while (wp != null);
				return (false);
			}
			/// <summary>
			/// Rebuilds the segment from the previous real waypoint with default entry and exit
			/// choices; nothing happens when the airway isn't loaded or has no previous point.
			/// </summary>
			public void ReloadWithDefaultPath(bool keepExit = false)
			{
				if (this.IsLoadedToFlightPlan && (this.FirstWaypoint != null))
				{
					this.FlightPlan.Route._RemoveTakeOffEndPoints(false);
					var prevWP = this.FirstWaypoint.PreviousRealWaypoint;
					if (prevWP != null)
					{
						this.UnloadFromFlightPlan("Reloading", true);
						// Unloading can restore take-off end points, so they are removed again
						// before indices are rebuilt.
						this.FlightPlan.Route._RemoveTakeOffEndPoints(false);						// in case that remove deleted them
						this.FlightPlan.Route.SetCorrectIndices();
						// As a route position, prevWP.Index is the slot right after prevWP, so the
						// airway is loaded back there.
						var index = prevWP.Index;
						var custLen = -1;
						this.LoadToFlightPlan(ref index, -1, -1, custLen, true);
					}
				}
			}
			/// <summary>
			/// Route edits made by procedure loading or by a route load don't extend the airway.
			/// </summary>
			public bool OnInsertAdjacentWaypoint(Waypoint wp, bool duplicateEndPoint)
			{
				if (this.FlightPlan.IsLoadingProcedureNow || this.FlightPlan.Route.IsLoadingInProgress)
				{
					return (false);
				}
				return (this.ExtendToWaypoint(wp, duplicateEndPoint));
			}

			/// <summary>
			/// Grows the segment to wp when wp's ID and location match a definition point beyond
			/// the current entry or exit. Example, forward path entry 3 exit 6: a new point at
			/// definition index 1 inserts definition 2 after it, and wp becomes the entry.
			/// </summary>
			public bool	ExtendToWaypoint(Waypoint wp, bool duplicateEndPoint)
			{
				int wpIndex = wp.Index - 1;
				var newIndex = this.Definition.FindIdIndex(wp.ObjectShortName, wp.Location);
				if (newIndex < 0)
				{
					// With a single-point segment and wp unknown to the airway, a point at either
					// end of the route triggers a reload with default entry and exit.
					if (this.EntryIndex == this.ExitIndex)
					{
						if ((wpIndex == 0) || (wpIndex == (this.FlightPlan.Route.Count - 1)))
						{
							if (!(this.FlightPlan.IsLoadingProcedureNow || this.FlightPlan.Route.IsLoadingInProgress))
							{
								ReloadWithDefaultPath(false);							// get the path synchronized again
							}
						}
					}
					return (false);
				}
				var wpOrg = wp.AirwayOwner;
				bool isForwardPath = this.IsForwardPath;
				// With one entry/exit point the direction is unknown, so it is inferred from which
				// side of the airway the new waypoint lies.
				if (this.EntryIndex == this.ExitIndex)
				{						// determine direction based on fpIndex
					{
						if (wp.Index < this.FirstWaypoint.Index)
						{
							isForwardPath = newIndex < this.EntryIndex;
						}
						else
						{
							isForwardPath = newIndex > this.EntryIndex;
						}
					}
				}
				if (isForwardPath)
				{
					if (newIndex < this.EntryIndex)
					{
						// Without duplicating the end point, the new fix itself is not inserted
						// again; the step moves one toward the current entry.
						if (!duplicateEndPoint)
							newIndex++;
						++wpIndex;
						wp = this.LoadToFlightPlan(wp, ref wpIndex, 1, newIndex, (this.EntryIndex - newIndex), 1, true, "Entry");
						return (wp != null);
					}
					else if (newIndex > this.ExitIndex)
					{
						if (!duplicateEndPoint)
							--newIndex;
						// insertIncr 0 inserts each point at the same slot, so the descending run
						// ends up in ascending route order before wp.
						wp = this.LoadToFlightPlan(wp, ref wpIndex, 0, newIndex, (newIndex - this.ExitIndex), -1, true, "Exit");
						return (wp != null);
					}
				}
				else
				{
					if (newIndex > this.EntryIndex)
					{
						if (!duplicateEndPoint)
							--newIndex;
						++wpIndex;
						wp = this.LoadToFlightPlan(wp, ref wpIndex, 1, newIndex, (newIndex - EntryIndex), -1, true, "Entry");
						return (wp != null);
					}
					else if (newIndex < this.ExitIndex)
					{
						if (!duplicateEndPoint)
							newIndex++;
						wp = this.LoadToFlightPlan(wp, ref wpIndex, 0, newIndex, (this.ExitIndex - newIndex), 1, true, "Exit");
						return (wp != null);
					}
				}
				return (false);
			}

			/// <summary>
			/// Removes airway-owned points and take-off end points going backward from just before
			/// wp, then makes wp the entry.
			/// </summary>
			public void SetLaterEntry(Waypoint wp)
			{
                for (int i = wp.Index-2; i >= 0; i--)
                {
                    var el = this.FlightPlan.Route[i];
                    if ((el == null) || (!el.IsTakeOffEndPoint && (el.AirwayOwner != this)))
                    {
                        break;
                    }
                    this.FlightPlan.Route.BaseRemoveAt(i);
                }
				this.FirstWaypoint = wp;
				this.FlightPlan.Route.UpdateRouteData();
			}
            /// <summary>
            /// Removes airway-owned points after wp; removing at the same index pulls the next
            /// point into that slot.
            /// </summary>
            public void SetEarlierExit(Waypoint wp)
			{
				var index = wp.Index;
				while (true)
				{
					var el = this.FlightPlan.Route[index];
					if ((el == null) || (el.AirwayOwner != this))
					{
						break;
					}
					this.FlightPlan.Route.BaseRemoveAt(index);
				}
				this.LastWaypoint = wp;
				this.FlightPlan.Route.UpdateRouteData();
			}

			/// <summary>
			/// Chooses entry and exit indices. Nearest definition point to the start (coarse
			/// minutes squared, exact name within 2 scores -1) and to the target; then the entry
			/// slides forward and the exit back while that shortens the trip; finally requiredIndex
			/// clamps the result.
			/// </summary>
			public void	FindDefaultPath(Waypoint startingWP, Waypoint targetWP, int entryIndex, int requiredIndex)
			{
				if ((startingWP == null) && (targetWP == null) || (this.Definition.WaypointDefs.Length == 0))
				{
					return;
				}
				const int invalid = int.MaxValue >> 1;
				int coordMinSqrDist = invalid;
				bool pathAdjusted = (entryIndex >= 0);
				bool customTargets = (requiredIndex >= 0);
				if ((startingWP != null) && (entryIndex < 0))
				{
					var startCoarse = new Coordinate.CoarseCoordinate(startingWP.Location);
					int defIdx = 0;
					foreach (var def in this.Definition.WaypointDefs)
					{
						int sqrMinDist = startCoarse.FindMinutesSquaredTo(def.Location);
						if (sqrMinDist <= 2)
						{
							if (def.ID.Value == startingWP.ObjectShortName)
							{
								// A matching ID within about 1.4 minutes scores -1, so an
								// exact-name hit beats any merely nearby fix.
								sqrMinDist = -1;
							}
						}
						if (sqrMinDist <= coordMinSqrDist)
						{
							coordMinSqrDist = sqrMinDist;
							entryIndex = defIdx;
						}
						else if (sqrMinDist > (coordMinSqrDist*3 >> 1))
						{
							break;
						}
						defIdx++;
					}
				}
				if (requiredIndex < 0)
				{
					requiredIndex = entryIndex;
				}
				int exitIndex = requiredIndex;
				if (targetWP != null)
				{
					int targetMinSqrDist = invalid;
					var targetCoarse = new Coordinate.CoarseCoordinate(targetWP.Location);
					int defIdx = 0;
					foreach (var def in this.Definition.WaypointDefs)
					{
						int sqrMinDist = targetCoarse.FindMinutesSquaredTo(def.Location);
						if (sqrMinDist <= 2)
						{
							if (def.ID.Value == targetWP.ObjectShortName)
							{
								sqrMinDist = -1;
							}
						}
						if (sqrMinDist <= targetMinSqrDist)
						{
							// On a distance tie, the exit is moved only while it still lies before
							// the entry.
							if ((sqrMinDist < targetMinSqrDist) || (exitIndex < entryIndex))
							{
								targetMinSqrDist = sqrMinDist;
								exitIndex = defIdx;
							}
						}
						else if (sqrMinDist > (targetMinSqrDist*3 >> 1))
						{
							break;
						}
						defIdx++;
					}
				}
				if (entryIndex < 0)
				{
					entryIndex = exitIndex;
				}
				if (exitIndex < 0)
				{
					exitIndex = entryIndex;
				}
				this.EntryIndex = entryIndex;
				this.ExitIndex = exitIndex;
				if ((startingWP != null) && (targetWP != null))
				{
					if (this.EntryIndex != this.ExitIndex)
					{
						var exitForward = this.IsForwardPath;
						int exitIndexDelta = exitForward ? 1 : -1;
						var defEntryLoc = this.Definition.WaypointDefs[this.EntryIndex].Location;
						Distance defEntryDist = Utilities.Geo.FindDistance(startingWP.Location, defEntryLoc);
						// Candidates more than twice as far from the start as the current entry
						// end the forward slide.
						var defEntryLimitDist = Distance.FromFeet(defEntryDist.Feet * 2);
						if (!pathAdjusted)
						{
							var sum = Distance.Zero;
							while (true)
							{
								var candIndex = this.EntryIndex + exitIndexDelta;
								if ((candIndex < 0) || (candIndex >= this.Definition.WaypointDefs.Length))
								{
									break;
								}
								var cand = this.Definition.WaypointDefs[candIndex];
								var candStrtDist = Utilities.Geo.FindDistance(startingWP.Location, cand.Location);
								sum.Feet += (Utilities.Geo.FindDistance(defEntryLoc, cand.Location)).Feet;
								var minDist = defEntryDist + sum;
								// A candidate replaces the entry when it lies closer than 14/16 of
								// the route distance through the current entry, so an entry
								// further along the airway is preferred when it is roughly on the
								// way.
								if (candStrtDist.Feet < (minDist.Feet*14 >> 4))
								{
									defEntryDist = candStrtDist;
									sum = Distance.Zero;
									if (requiredIndex == this.EntryIndex)
									{
										requiredIndex = candIndex;
									}
									this.EntryIndex = candIndex;
									defEntryLoc = this.Definition.WaypointDefs[this.EntryIndex].Location;
									if (this.ExitIndex != this.EntryIndex)
									{
										continue;
									}
									break;
								}
								if (candStrtDist.Feet > defEntryLimitDist.Feet)
								{
									break;
								}
							}
						}
						var defExitLoc = this.Definition.WaypointDefs[this.ExitIndex].Location;
						defEntryDist = Utilities.Geo.FindDistance(targetWP.Location, defExitLoc);
						while (true)
						{
							var candIndex = this.ExitIndex - exitIndexDelta;
							if ((candIndex < 0) || (candIndex >= this.Definition.WaypointDefs.Length))
							{
								break;
							}
							var cand = this.Definition.WaypointDefs[candIndex];
							var candStrtDist = Utilities.Geo.FindDistance(targetWP.Location, cand.Location);
							var candDefExitDist = Utilities.Geo.FindDistance(defExitLoc, cand.Location);

							var minDist = defEntryDist + candDefExitDist;
							// The exit moves back toward the entry while the candidate is closer
							// to the target, or under 3/4 of the distance through the current
							// exit.
							if (!(candStrtDist < defEntryDist) && (candStrtDist.Feet >= (minDist.Feet*3 >> 2)))
							{
								break;
							}
							/// update
							defEntryDist = candStrtDist;
							this.ExitIndex = candIndex;
							defExitLoc = this.Definition.WaypointDefs[this.ExitIndex].Location;
							if (this.ExitIndex == this.EntryIndex)
							{
								break;
							}
						}
					}
				}
				// When a required index was given, it decides the travel direction; the exit then
				// extends to it, and the entry is clamped so the path does not reverse.
				if ((customTargets && (requiredIndex != this.EntryIndex) ? requiredIndex : this.ExitIndex) >= this.EntryIndex)
				{
					if (this.ExitIndex < requiredIndex)
					{
						this.ExitIndex = requiredIndex;
					}
					if (this.EntryIndex > this.ExitIndex)
					{
						this.EntryIndex = this.ExitIndex;
					}
				}
				else
				{
					if (this.ExitIndex > requiredIndex)
					{
						this.ExitIndex = requiredIndex;
					}
					if (this.EntryIndex < this.ExitIndex)
					{
						this.EntryIndex = this.ExitIndex;
					}
				}
			}

            /// <summary>
            /// Loads the default segment with the route point before fpInsertIndex as start and the
            /// point at it as target.
            /// </summary>
            public void LoadToFlightPlan(ref int fpInsertIndex, bool setDefaultAltitude = true)
            {
                this.LoadToFlightPlan(ref fpInsertIndex, -1, -1, -1, setDefaultAltitude);
            }
            public void LoadToFlightPlan(ref int fpInsertIndex, int fpTargetIndex, int entryIndex, int requiredIndex, bool setDefaultAltitude = true)
            {
                if (fpTargetIndex == -1)
                {
                    fpTargetIndex = fpInsertIndex;
                }
                this.FlightPlan.Route._RemoveTakeOffEndPoints(false);
                // fpInsertIndex - 1 is the route point before the insert slot; fpTargetIndex is
                // the point at it.
                this.FindDefaultPath(this.FlightPlan.Route[fpInsertIndex - 1], this.FlightPlan.Route[fpTargetIndex], entryIndex, requiredIndex);
				if ((this.EntryIndex < 0) || (this.ExitIndex < 0))
				{
					Log.WarnLimited("Airway.LoadToFlightPlan() - failed to find Default Path: {0}, {1}, {2}, {3}, {4}", fpInsertIndex, fpTargetIndex, entryIndex, requiredIndex, this);
					return;
				}
                // Example: entry 5 exit 2 gives direction -1 and count 4, loading definitions 5,
                // 4, 3, 2.
                var d = (this.ExitIndex >= this.EntryIndex) ? 1 : -1;
                var count = Math.Abs(this.ExitIndex - this.EntryIndex) + 1;
                int defIndex = this.EntryIndex;
                // Clearing both first lets the loop below set _firstWaypoint to the first point it
                // creates.
                this.FirstWaypoint = null;
                this.LastWaypoint = null;
                // The waypoint's index is advanced on each insert; a waypoint whose location can't
                // be resolved is dropped and does not move the index.
                this._lastWaypoint = this.LoadToFlightPlan(ref fpInsertIndex, 1, defIndex, count, d);
                if (setDefaultAltitude)
                {
                    this.FlightPlan.EnsureReasonableAltitude(true);
                }
            }
            public Waypoint LoadToFlightPlan(ref int insertIndex, int insertIncr, int defIndex, int count, int defIncr)
            {
                return (LoadToFlightPlan(null, ref insertIndex, insertIncr, defIndex, count, defIncr, false, null));
            }
            /// <summary>
            /// Returns the last waypoint inserted.
            /// If the count is zero, then the last point inserted will be the start waypoint.
            /// If the count is zero and the start waypoint was null, then the result will also be null.
            /// The get the entry/exit waypoints, check the FirstWaypoint and LastWaypoint properties.
            /// </summary>
            public Waypoint LoadToFlightPlan(Waypoint startWP, ref int insertIndex, int insertIncr, int defIndex, int count, int defIncr, bool promptUser, string entryOrExit)
            {
                if (promptUser && (count > 0) && (startWP != null) && (entryOrExit != null))
                {
                    var dlgResult = iMessageBox.ShowModal(null,
                                                          "Do you want to set the " + entryOrExit + " of Airway '" + (string)this.ID +
                                                          "' to '" + startWP.ObjectShortName + "'?",
                                                          "Extend Airway " + entryOrExit + "?",
                                                          iMessageBox.Buttons.YesNo);
                    if (dlgResult == iDialogResult.No)
                    {
                        return (null);
                    }
                }
                var result = startWP;
                for (int i = 0; i < count; i++)
                {
                    AirwayWaypointDef wpDef = this.Definition.WaypointDefs[defIndex];
                    defIndex += defIncr;
                    var wp = new Waypoint(this.FlightPlan.Route);
                    result = wp;
                    wp.PathOwner = this;
                    wp.AirwayWaypoint = wpDef;
                    if (_firstWaypoint == null)
                    {
                        _firstWaypoint = wp;
                    }
                    var wpid = wpDef.ID.Value;
                    var fi = NavDB.Find.FixByName(wpid);
                    if (fi != null)
                    {
                        wp.AssociateToFix(fi);
                    }
                    else
                    {
                        var na = NavDB.Find.NavaidById(wpid);
                        if (na != null)
                        {
                            wp.AssociateToNavaid(na);
                        }
                        else
                        {
                            Log.WarnLimited("Airway.LoadToFlightPlan() - failed to find waypoint for Airway: {0}, {1}", wpid, this.ShortName);
                        }
                    }
                    // Only points whose location resolved are inserted; the others are dropped.
                    if (wp.Location.IsValid)
                    {
                        this.FlightPlan.Route.BaseInsert(insertIndex, wp);
                        insertIndex += insertIncr;
                    }
                }
                if (count > 0)
                {
                    this.FlightPlan.Route.UpdateRouteData();
                }
                if (startWP != null)
                {
                    // When startWP belongs to another airway, the adjacent real waypoint becomes
                    // the new entry or exit.
                    var wp = ((startWP.AirwayOwner == null) || (startWP.AirwayOwner == this)) ? startWP : ((entryOrExit == "Exit") ? startWP.PreviousRealWaypoint : startWP.NextRealWaypoint);
                    if (entryOrExit == "Exit")
                    {
                        this.LastWaypoint = wp;
                    }
                    else
                    {
                        this.FirstWaypoint = wp;
                    }
                    wp.PathOwner = this;
                    result = wp;
                }
                _RemoveAdjacentDuplicate(this.FirstWaypoint, true);
                _RemoveAdjacentDuplicate(this.LastWaypoint, false);
                return (result);
            }
            void _RemoveAdjacentDuplicate(Waypoint airwayWP, bool usePrev)
            {
                if (airwayWP == null)
                {
                    return;
                }
                var wp = usePrev ? airwayWP.PreviousRealWaypoint : airwayWP.NextRealWaypoint;
                // A plain user waypoint next to the airway end with the same name and location is
                // removed as a duplicate.
                if ((wp != null) && (wp.Index > 0) && (wp.PathOwner == null)
                    && (wp.ObjectShortName == airwayWP.ObjectShortName)
                    && (wp.Location == airwayWP.Location))
                {       // found a substiture airway entry fix.  remove this one.  airway entry fix is more relevant.
                    this.FlightPlan.Route.RemoveAt(wp.Index - 1);
                }
            }
            /// <summary>
            /// Loaded means the segment has an entry waypoint.
            /// </summary>
            public bool IsLoadedToFlightPlan
            {
                get { return (this.FirstWaypoint != null); }
            }
            /// <summary>
            /// The parameterless ILoadedRoutePath form does nothing and returns false; airways load
            /// through the indexed overloads.
            /// </summary>
            public bool LoadToFlightPlan()
            {
                return (false);
            }
			public void UnloadFromFlightPlan(string reason, bool updateRoute)
			{
				UnloadFromFlightPlan(reason, this.FirstWaypoint, null, updateRoute);
			}
            /// <summary>
            /// Removes this airway's points from firstWaypointToRemove through LastWaypoint. On a
            /// partial removal the airway point just before it becomes the new exit.
            /// </summary>
            public void UnloadFromFlightPlan(string reason, Waypoint firstWaypointToRemove, AirwayDef.Header unloadToIntersection, bool updateRoute = true)
            {
                if (this.IsLoadedToFlightPlan)
                {
                    if (firstWaypointToRemove != null)
                    {
                        Waypoint lastWP = null;
                        var first = firstWaypointToRemove;
                        var wp = first;
                        var newLastWP = (wp == this.FirstWaypoint) ? null : wp.PreviousRealWaypoint;
                        if ((newLastWP != null) && (newLastWP.AirwayOwner != this))
                        {
                            newLastWP = null;
                        }
                        // Route indices are 1 less than Waypoint.Index. Removing at the index
                        // leaves it in place, so it only advances over waypoints this airway
                        // doesn't own.
                        int index = wp.Index - 1;
                        while (wp != null)
                        {
                            if (wp == lastWP)
                            {
                                break;
                            }
							if ((wp.AirwayOwner == this) && (this.FlightPlan.Route[index] == wp))
							{
								this.FlightPlan.Route.BaseRemoveAt(index);
							}
							else
							{
								index++;
							}
							if (wp == this.LastWaypoint)
							{
								break;
							}
                            wp = this.FlightPlan.Route[index];
                        }
                        if (firstWaypointToRemove == this.FirstWaypoint)
                        {
                            this.FirstWaypoint = null;
                        }
                        this.LastWaypoint = newLastWP;
                        this.FlightPlan.Route.UpdateRouteData();
                    }
                }
            }
            public void UnAssign(string reason, bool updateRoute)
            {
                this.UnloadFromFlightPlan("Unassign", updateRoute);
            }
            public void OnLoadingComplete(FlightPlan fp)
            {
			}
			public void OnFlightPlanModified()
			{
			}
		}

        /// <summary>
        /// One airway as stored in the data file: ID, bounds, duplicate number and the ordered
        /// point list. CreateHeader packs its path into coarse offsets for the index.
        /// </summary>
        public class AirwayDef : IDataFileItem<AirwayDef.Header, AirwayDef>
        {
            public String5 ID;
            public GeoRectangle Bounds;
            public byte DupIndex;
            public AirwayWaypointDef[] WaypointDefs;

			public AirwayDef()
            {
            }
            
            public AirwayDef(String5 id, System.Collections.Generic.List<AirwayWaypointDef> waypoints)
            {
                ID = id;
                WaypointDefs = waypoints.ToArray();
                this.EnsureBounds();
            }

			// returns negative if not found
			public int FindIdIndex(string wpID, Coordinate loc)
			{
				if (wpID.Length > 5)
				{
					return (-1);
				}
				var id = new String5(wpID);
				var index = 0;
				foreach (var wp in WaypointDefs)
				{
					if (wp.ID.EncodedValue == id.EncodedValue)
					{
						if (wp.Location == loc)
						{
							return (index);
						}
						var dist = Utilities.Geo.FindDistance_SquaredUnits(wp.Location, loc);
						if (dist < 107374182400L)
						{
							return (index);
						}
						return (-1);
					}
					index++;
				}
				return (-1);
			}
							
            /// <summary>
            /// Pads the box by 40 minutes of latitude and 40/cos(max latitude) minutes of
            /// longitude, with the cosine floored at 0.4. Example: at 60° the longitude margin is
            /// 80 minutes; above about 66° it stays at 100.
            /// </summary>
            public void EnsureBounds()
            {
                if (Bounds.GetHeight().BaseUnits > 0)
                {
                    return;
                }
				if (this.WaypointDefs.Length == 0)
				{
					return;
				}
                var coords = new System.Collections.Generic.List<Coordinate>(this.WaypointDefs.Length);
                foreach (var def in this.WaypointDefs)
                {
                    coords.Add(def.Location);
                }
                var bounds = new GeoRectangle(coords, false);
                var maxLat = bounds.MaxCoordinate.Latitude;
                double lenedCos = maxLat.CosOf();
				if (lenedCos < 0.4)
				{
					lenedCos = 0.4;
				}
                Coordinate1 lenLong = Coordinate1.FromBaseUnits((int)(BoundsMargin.BaseUnits / lenedCos));
                bounds.MinCoordinate.Latitude.BaseUnits -= BoundsMargin.BaseUnits;
                bounds.MinCoordinate.Longitude.BaseUnits -= lenLong.BaseUnits;
                bounds.MaxCoordinate.Latitude.BaseUnits += BoundsMargin.BaseUnits;
                bounds.MaxCoordinate.Longitude.BaseUnits += lenLong.BaseUnits;
                Bounds = bounds;
            }
			private static readonly Coordinate1 BoundsMargin = Coordinate1.FromMinutes(40);

			private byte[] _FindPathOffsets(out int scaleFactor)
			{
				scaleFactor = 1;
				while (true)
				{
					bool wasWithinLimits;
					var result = __FindPathOffsets(scaleFactor, out wasWithinLimits);
					// The scale doubles until each per-point offset fits in a signed byte, at most
					// ×4. Past that, offsets are clamped.
					if (wasWithinLimits || (scaleFactor >= 4))
					{
						return(result);
					}
					scaleFactor *= 2;
				}
			}
			/// <summary>
			/// Two signed bytes per hop after the first point. Each offset is taken from the
			/// reconstructed position, not the exact one, so rounding never builds up. Example,
			/// scale 1: latitudes 0, 50, 120 minutes give 50 and 70.
			/// </summary>
			private byte[] __FindPathOffsets(int scaleFactor, out bool wasWithinLimits)
			{
				wasWithinLimits = true;
				double scaleDiv0 = 1.0/(double)scaleFactor;
				if (this.WaypointDefs.Length == 0)
				{
					return (new byte[0]);
				}
				var prevLoc = new Coordinate.CoarseCoordinate(this.WaypointDefs[0].Location);
				var offsets = new byte[(this.WaypointDefs.Length-1) * 2];
				int ltMinsSum = 0;
				int lgMinsSum = 0;
				int offIdx = -2;
			    var fl = prevLoc.GetCoord();
				foreach (var def in this.WaypointDefs)
				{
					if (offIdx >= 0)
					{
						var wpLoc = new Coordinate.CoarseCoordinate(def.Location);
						var wpLT = wpLoc.LtMinutes - prevLoc.LtMinutes;
						// Offsets are relative to the running reconstructed sum, so rounding
						// errors don't build up along the path.
						var ltOff = wpLT - ltMinsSum;
						var wpLG = wpLoc.LgMinutes - prevLoc.LgMinutes - lgMinsSum;
						var max = (127 * scaleFactor);
						if ((Math.Abs(ltOff) > max) || (Math.Abs(wpLG) > max))
						{
							wasWithinLimits = false;
							ltOff = MathUtil.Clamp(ltOff, -max, max);
							wpLG = MathUtil.Clamp(wpLG, -max, max);
						}
						var ltOff0 = (int)Math.Round(ltOff * scaleDiv0);
						var lgOff0 = (int)Math.Round(wpLG * scaleDiv0);
						offsets[offIdx] = (byte)ltOff0;
						offsets[offIdx + 1] = (byte)lgOff0;
						var ltDelta = ltOff0 * scaleFactor;
						var lgDelta = lgOff0 * scaleFactor;
						wpLT = ltMinsSum + ltDelta;
						wpLG = lgMinsSum + lgDelta;
						ltMinsSum = wpLT;
						lgMinsSum = wpLG;
					}
					offIdx += 2;
				}
				return (offsets.ToArray());
			}
			
			public override string ToString()
			{
				return ("Airway[" + (string)ID + "-" + DupIndex.ToString() + ", " + this.WaypointDefs.Count().ToString() + ", " + this.Bounds.ToString() + "]");
			}


#region Serialization
			/// <summary>
			/// Reads only the point list; ID, bounds and DupIndex come from the header in
			/// DeserializeItem.
			/// </summary>
			public void	Deserialize(BinaryReader reader)
			{
				var count = reader.ReadInt32();
				this.WaypointDefs = new AirwayWaypointDef[count];
                for (int i = 0; i < count; i++)
                {
                    var wp = AirwayWaypointDef.Deserialize(reader);
                    this.WaypointDefs[i] = wp;
                }
            }

            public void Serialize(BinaryWriter writer)
            {
                var count = this.WaypointDefs.Length;
                writer.Write(count);
                foreach (var wp in this.WaypointDefs)
                {
                    wp.Serialize(writer);
                }
            }

			/// <summary>
			/// FilePosition is not set here.
			/// </summary>
			public AirwayDef.Header	CreateHeader()
			{
				int scaleFactor;
				var offsets = this._FindPathOffsets(out scaleFactor);
				var firstLoc = (this.WaypointDefs.Length == 0) ? default(Coordinate.CoarseCoordinate) : (new Coordinate.CoarseCoordinate(this.WaypointDefs[0].Location));
				var result = new AirwayDef.Header
				{
					ID = this.ID,
					Bounds = this.Bounds,
					DupIndex = this.DupIndex,
					ScaleFactor = (byte)scaleFactor,
				};
				result.FirstLoc = firstLoc;
				result.SetPathOffsets(offsets);
				return (result);
			}

			public ResultMatchType IsTextMatch(byte[] searchText, bool idOnly, ResultMatchType hdrMatchResult)
            {
                var result = ResultMatchType.None;
                if (idOnly)
                {
                    if (this.ID.Matches(searchText))
                    {
                        result = ResultMatchType.Exact;
                    }
                }
                else
                {
                    bool exact;
                    if (this.ID.PartiallyMatches(searchText, out exact))
                    {
                        result = ResultMatchType.Partial;
                    }
                }
                return (result);
            }

            public ResultMatchType IsTextMatch(string searchText, bool idOnly, ResultMatchType hdrMatchResult)
            {
                var result = ResultMatchType.None;
                if (idOnly)
                {
                    if (new String5(searchText) == this.ID)
                    {
                        result = ResultMatchType.Exact;
                    }
                }
                else
                {
                    var matchType = Utilities.MatchText(searchText, true, this.ID.Value);
                    if (matchType != ResultMatchType.None)
                    {
                        result = ResultMatchType.Partial;
                    }
                }
                return (result);
            }

            Coordinate IDataFileItem<AirwayDef.Header, AirwayDef>.Location
            { get { return (this.Bounds.GetCenter()); } }


            /// <summary>
            /// Compact index entry for an airway: ID, coarse bounds, first location and per-hop
            /// offsets. The offsets sit in the shared static s_PathBuffer, and the header keeps
            /// only their start and length.
            /// </summary>
            public class Header : IDataFileHeader<Header, AirwayDef>, IHasBoundingRegion, IHasByteSize
            {
                public String5 ID;
                public Coordinate.CoarseArea CoarseBounds;
                public int FilePosition { get; set; }
				/// <summary>
				/// One byte holds both: DupIndex in the high nibble, ScaleFactor in the low one,
				/// e.g. duplicate 2 with scale 4 is 0x24. Values over 15 don't fit.
				/// </summary>
				public byte DupIndex
				{get {return (byte)(_scaleDupIndex >> 4);}set {this._scaleDupIndex = (byte)((this._scaleDupIndex&0xF) | (value << 4));}}
				public byte ScaleFactor
				{get {return (byte)(_scaleDupIndex & 0xF);}set {this._scaleDupIndex = (byte)((this._scaleDupIndex&~0xF) | value);}}
                public Coordinate.CoarseCoordinate FirstLoc;
				private ushort _pathStartIndex;
				/// <summary>
				/// Hop count, so at most 255 hops (510 offset bytes) per airway.
				/// </summary>
				private byte _pathLength;
				private byte _scaleDupIndex;
				private static int s_MaxOffsetLen = 0;
				private static String5 s_LastDeserializedID;
				private static int s_IdDupIndex = 0;
				/// <summary>
				/// Headers store only a start index into this static buffer; ResetBuffer must run
				/// when the data file is re-enabled, so stale indices are not reused.
				/// </summary>
				private static byte[] s_PathBuffer = new byte[500 * 2 * 40];
				/// <summary>
				/// Next free byte in s_PathBuffer; ResetBuffer sets it back to 0.
				/// </summary>
				private static int s_NextPathBufferIndex = 0;


				public static void ResetBuffer()
				{
					s_NextPathBufferIndex = 0;
				}

                public GeoRectangle Bounds
                {
                    get
                    { return (this.CoarseBounds.GetArea()); }
                    set
                    {
                        this.CoarseBounds.MinCoordinate = new Coordinate.CoarseCoordinate(value.MinCoordinate);
                        this.CoarseBounds.MaxCoordinate = new Coordinate.CoarseCoordinate(value.MaxCoordinate);
                    }
                }

				public byte GetPathOffset(int index)
				{
					return (s_PathBuffer[this._pathStartIndex + index]);
				}
				/// <summary>
				/// Returns a copy of this header's offset bytes from the shared buffer.
				/// </summary>
				public byte[] GetPathOffsets()
				{
					int len = this._pathLength * 2;
					var result = new byte[len];
					Array.Copy(s_PathBuffer, this._pathStartIndex, result, 0, len);
					return (result);
				}
				/// <summary>
				/// Appends the offsets to the shared buffer and records where they start.
				/// </summary>
				public void SetPathOffsets(byte[] offsets)
				{
					var offLen = offsets.Length;
					this._pathStartIndex = (ushort)s_NextPathBufferIndex;
					this._pathLength = (byte)(offLen>>1);
					int newNextPathIndex = s_NextPathBufferIndex + offLen;
					// The shared buffer grows once to 0xFFF0 bytes. _pathStartIndex is a ushort,
					// so offsets past 65535 can't be addressed.
					if ((newNextPathIndex + offLen) >= s_PathBuffer.Length)
					{
						var bufOld = s_PathBuffer;
						s_PathBuffer = new byte[0xFFF0];
						Array.Copy(bufOld, s_PathBuffer, bufOld.Length);
					}
					Array.Copy(offsets, 0, s_PathBuffer, s_NextPathBufferIndex, offLen);
					s_NextPathBufferIndex = newNextPathIndex;
				}

				public override string ToString()
				{
					if (this.DupIndex == 0)
					{
						return ("Airway[" + (string)ID + ", " + this._pathLength.ToString() + ", " + this.CoarseBounds.ToString() + "]");
					}
					return ("Airway[" + (string)ID + "-" + DupIndex.ToString() + ", " + this._pathLength.ToString() + ", " + this.CoarseBounds.ToString() + "]");
				}

				public IEnumerable<Coordinate.CoarseCoordinate>	PathLocations()
				{
					var coord = this.FirstLoc;
					yield
						return(coord);
					int arrayLength = this._pathLength * 2;
					int ndx = 0;
					int scaleFactor = this.ScaleFactor;
					while (ndx < arrayLength)
					{
						// Offsets are signed bytes scaled by ScaleFactor; the coordinates are
						// rebuilt by adding them up from FirstLoc.
						int deltaLT = scaleFactor * (sbyte)s_PathBuffer[this._pathStartIndex + ndx];
						int deltaLG = scaleFactor * (sbyte)s_PathBuffer[this._pathStartIndex + (++ndx)];
						++ndx;
						coord.LtMinutes = (short)(coord.LtMinutes + deltaLT);
						coord.LgMinutes = (short)(coord.LgMinutes + deltaLG);
						yield
							return(coord);
					}
				}

				// returns approx nautical miles of path
				public int	FindApproxNauticalMilesOfPath(Coordinate.CoarseCoordinate startLoc, Coordinate.CoarseCoordinate targetLoc, int entryIndex, int exitIndex, out int relevance, bool amplifyDirectPath)
				{
					var coords = this.PathLocations().ToArray();
					var prevCoord = coords[entryIndex];
					int entryNM = startLoc.IsNull ? 0 : prevCoord.FindApproxNauticalMilesTo(startLoc);
					int incr = (exitIndex >= entryIndex) ? 1 : -1;
					int index = entryIndex;
					int pathLen = 0;
					while (index != exitIndex)
					{
						index += incr;
						var coord = coords[index];
						pathLen += prevCoord.FindApproxNauticalMilesTo(coord);
						prevCoord = coord;
					}
					int exitNM = targetLoc.IsNull ? 0 : prevCoord.FindApproxNauticalMilesTo(targetLoc);
					int lenNM = 1+entryNM + pathLen + exitNM;
					int stlFactor = startLoc.FindApproxNauticalMilesTo(targetLoc);
					// Relevance grows with the straight-line distance relative to the detours on
					// entry and exit, with a 12 NM bias so it never divides by zero.
					int relevance10 = 10 * stlFactor / (12 + entryNM + exitNM);
					int stl = (100 * stlFactor) / lenNM;
					int stl2 = (stl * stl) / 100;
					int stl4 = (stl2 * stl2) / 100;
					int pathRelevance10 = 10*pathLen / (12 + entryNM + exitNM);
					int startEntryRelevance = startLoc.IsNull ? 0 : (1200/(entryNM+12));
					relevance = relevance10 * stl4 * pathRelevance10 + startEntryRelevance;
					if (amplifyDirectPath)
					{
						// A path within about 1% of direct (129/128) and with little detour is
						// scored ×20.
						if ((lenNM < ((stlFactor*129)>>7)) || ((lenNM - stlFactor) < this.ScaleFactor+3))
						{
							if ((entryNM + exitNM) <= (pathLen >> 2))
							{
								relevance *= 20;
							}
						}
						else
						{
							relevance *= 2;
							// For a one-hop path, the score grows when the target lies near the
							// hop's course line; the factor is capped at 10.
							if (Math.Abs(exitIndex - entryIndex) == 1)
							{
								var entry = coords[entryIndex].GetCoord();
								var exit = coords[exitIndex].GetCoord();
								var pathCourse = Utilities.Geo.FindCourse(entry, exit);
								var stlDist = Utilities.Geo.FindDistance(entry, targetLoc.GetCoord());
								var stlOffCourse = Utilities.Geo.FindCoordinateAtDistanceAndBearing(entry, stlDist, pathCourse);
								var courseDist = Utilities.Geo.FindDistance(targetLoc.GetCoord(), stlOffCourse);
								var adjustment = stlDist.Feet / (1+ 2*courseDist.Feet);
								if (adjustment > 1)
								{
									if (adjustment > 10)
									{
										adjustment = 10;
									}
									relevance *= adjustment;
								}
							}
						}
					}
					return (lenNM);
				}
				/// <summary>
				/// The first point at the smallest distance wins ties.
				/// </summary>
				public int	FindClosestWaypointIndex(Coordinate.CoarseCoordinate loc, out int distClosestNM, out Coordinate.CoarseCoordinate wpLoc)
				{
					int entryIndex = 0;
					int closestIndex = -1;
					int closestNM = Int32.MaxValue;
					wpLoc = default(Coordinate.CoarseCoordinate);
					foreach (var cc in this.PathLocations())
					{
						var dist = cc.FindApproxNauticalMilesTo(loc);
						if (dist < closestNM)
						{
							closestNM = dist;
							closestIndex = entryIndex;
							wpLoc = cc;
						}
						entryIndex++;
					}
					distClosestNM = closestNM;
					return (closestIndex);
				}

				/// <summary>
				/// Coarse version of Airway.FindDefaultPath, measured in approximate NM on the
				/// decoded header path. It returns false when both locations are missing or the
				/// airway has no hops.
				/// </summary>
				public bool	FindDefaultPath(Coordinate.CoarseCoordinate startLoc, Coordinate.CoarseCoordinate targetLoc, out int EntryIndex, out int ExitIndex)
				{
					const int invalid = Int32.MaxValue;
					if ((startLoc.IsNull && targetLoc.IsNull) || (this._pathLength == 0))
					{
						EntryIndex = ExitIndex = 0;
						return (false);
					}
					int adjustedIndex = -1;
					int coordMinSqrDist = invalid;
					int entryIndex = -1;
					int exitIndex = -1;
					Coordinate.CoarseCoordinate startCoarse;
					var wps = this.PathLocations().ToArray();
					if (startLoc.IsValid)
					{
						startCoarse = startLoc;
						int defIdx = 0;
						foreach (var wp in wps)
						{
							int sqrMinDist = startCoarse.FindMinutesSquaredTo(wp);
							if (sqrMinDist <= coordMinSqrDist)
							{
								coordMinSqrDist = sqrMinDist;
								entryIndex = defIdx;
							}
							else if (sqrMinDist > (coordMinSqrDist*3 >> 1))
							{
								break;
							}
							defIdx++;
						}
						adjustedIndex = entryIndex;
					}
					if (targetLoc.IsValid)
					{
						int targetMinSqrDist = invalid;
						startCoarse = targetLoc;
						int defIdx = 0;
						foreach (var wp in wps)
						{
							int sqrMinDist = startCoarse.FindMinutesSquaredTo(wp);
							if (sqrMinDist <= targetMinSqrDist)
							{
								// On a tie the exit is still moved while it lies before the entry.
								if ((sqrMinDist < targetMinSqrDist) || (adjustedIndex < entryIndex))
								{
									targetMinSqrDist = sqrMinDist;
									adjustedIndex = defIdx;
								}
							}
							else if (sqrMinDist > (targetMinSqrDist*3 >> 1))
							{
								break;
							}
							defIdx++;
						}
					}
					if (entryIndex < 0)
					{
						entryIndex = adjustedIndex;
					}
					if (adjustedIndex < 0)
					{
						adjustedIndex = entryIndex;
					}
					EntryIndex = entryIndex;
					ExitIndex = adjustedIndex;
					if (startLoc.IsValid && targetLoc.IsValid)
					{
						int exitDelta = (ExitIndex >= EntryIndex) ? 1 : -1;
						var defEntryLoc = wps[EntryIndex];
						var defEntryApproxDist = startLoc.FindApproxNauticalMilesTo(defEntryLoc);
						while (true)
						{
							var candIndex = EntryIndex + exitDelta;
							if ((candIndex < 0) || (candIndex >= wps.Length))
							{
								break;
							}
							var cand = wps[candIndex];
							var candApproxDistToStart = startLoc.FindApproxNauticalMilesTo(cand);
							var candApproxDistToDefEntry = defEntryLoc.FindApproxNauticalMilesTo(cand);
							
							var maxDist = defEntryApproxDist + candApproxDistToDefEntry;
							// The entry moves forward until a candidate is no shorter than 3/4 of
							// the distance through the current entry.
							if (candApproxDistToStart >= maxDist*3/4)
							{
								break;
							}
							/// update
							defEntryApproxDist = candApproxDistToStart;
							EntryIndex = candIndex;
							defEntryLoc = wps[EntryIndex];
						}
						var defExitLoc = wps[ExitIndex];
						do
						{
							defEntryApproxDist = targetLoc.FindApproxNauticalMilesTo(defExitLoc);
							var candIndex = ExitIndex - exitDelta;
							if ((candIndex < 0) || (candIndex >= wps.Length))
							{
								break;
							}
							var cand = wps[candIndex];
							var candApproxDistToTarget = targetLoc.FindApproxNauticalMilesTo(cand);
							var candApproxDistToDefExit = defExitLoc.FindApproxNauticalMilesTo(cand);

							var maxDist = defEntryApproxDist + candApproxDistToDefExit;
							// The exit moves toward the entry unless the candidate is both farther
							// than the current exit plus a quarter-step margin and at least 3/4 of
							// the way-through distance.
							if ((candApproxDistToTarget > (defEntryApproxDist + (candApproxDistToDefExit+3)/4)) && (candApproxDistToTarget >= maxDist*3/4))
							{
								break;
							}
							/// update
							defEntryApproxDist = candApproxDistToTarget;
							ExitIndex = candIndex;
							defExitLoc = wps[ExitIndex];
						}
						while (ExitIndex != EntryIndex);
					}
					return (true);
				}

				/// <summary>
				/// DupIndex is not written; Deserialize rebuilds it from the order of IDs in the
				/// file.
				/// </summary>
				public void Serialize(BinaryWriter writer)
				{
					writer.Write(this.ID.EncodedValue);
					writer.Write(this.FilePosition);
					this.Bounds.Serialize(writer);
					this.FirstLoc.Serialize(writer);
					writer.Write(this.ScaleFactor);
					writer.Write((ushort)(this._pathLength * 2));
					writer.Write(this.GetPathOffsets());
				}
				public static AirwayDef.Header Deserialize(BinaryReader reader)
				{
					var result = new AirwayDef.Header();
					result.ID.EncodedValue = reader.ReadUInt32();
					// Consecutive headers with the same ID get growing DupIndex values. This
					// depends on the file order and on static state kept across calls.
					if (result.ID.EncodedValue == s_LastDeserializedID.EncodedValue)
					{
						s_IdDupIndex++;
						result.DupIndex = (byte)s_IdDupIndex;
					}
					else
					{
						s_IdDupIndex = 0;
						s_LastDeserializedID = result.ID;
					}
					result.FilePosition = reader.ReadInt32();
					result.Bounds = GeoRectangle.Deserialize(reader);
					result.FirstLoc = Coordinate.CoarseCoordinate.Deserialize(reader);
					// The ScaleFactor setter keeps the DupIndex bits already set above.
					result.ScaleFactor = reader.ReadByte();
					int len = (int)reader.ReadUInt16();
					var offsets = reader.ReadBytes(len);
					result.SetPathOffsets(offsets);
					return (result);
				}

				/// <summary>
				/// The item takes ID, bounds and DupIndex from the header; only the points come
				/// from the record.
				/// </summary>
				AirwayDef	IDataFileHeader<Header, AirwayDef>.DeserializeItem(int dataVersion, System.IO.BinaryReader reader)
				{
					var result = new AirwayDef();
					result.ID = this.ID;
					result.Bounds = this.Bounds;
					result.DupIndex = this.DupIndex;
					result.Deserialize(reader);
					return (result);
				}
				/// <summary>
				/// Exact or partial match on the airway ID, from PartiallyMatches' exact flag.
				/// </summary>
				public ResultMatchType	IsTextMatch(byte[] searchText, bool idOnly)
				{
					var result = ResultMatchType.None;
					bool exact;
					if (this.ID.PartiallyMatches(searchText, out exact))
					{
						if (!exact)
						{
							result = ResultMatchType.Partial;
						}
						else
						{
							result = ResultMatchType.Exact;
						}
					}
					return (result);
				}
				/// <summary>
				/// Returns false for every code, so airways are never found by exact ID-code
				/// lookup.
				/// </summary>
				bool IDataFileHeader<Header, AirwayDef>.IsExactIdMatch(uint idCode)
				{
					return (false);
				}

				Coordinate IDataFileHeader<Header, AirwayDef>.Location
				{ get { return (this.Bounds.GetCenter()); } }

				int IDataFileHeader<Header, AirwayDef>.IdLength
				{ get { return (this.ID.Length); } }

				GeoRectangle IHasBoundingRegion.GetBoundingRegion()
				{
					return (this.Bounds);
				}

				/// <summary>
				/// Fixed size estimate reported to the data file.
				/// </summary>
				long IHasByteSize.GetByteSize()
				{
					return (24);
				}

				public class Serializer : ISerializer<AirwayDef.Header>
				{
					public ushort SerializationFormat
					{
						get { return (this._serializationFormat); }
						set { this._serializationFormat = value; }
					}
					public System.IO.BinaryReader Reader
					{
						get;
						set;
					}
					ushort _serializationFormat = 1;
 
					public AirwayDef.Header Deserialize(System.IO.BinaryReader reader)
					{
						return (AirwayDef.Header.Deserialize(reader));
					}

					public void Serialize(AirwayDef.Header hdr, System.IO.BinaryWriter writer)
					{
						hdr.Serialize(writer);
					}
				}
			}

#endregion
            /// <summary>
            /// Search hit for an airway, with entry and required indices for loading and a
            /// relevance score. Comparer sorts higher relevance first.
            /// </summary>
            public class SearchResult : NavDB.GeoSearchable
            {
                public int Relevance
                {
                    get
                    {
						// A stored relevance of 0 is treated as unset and recomputed on each read.
						if (this._relevance == 0)
						{
							// Default relevance falls off with distance in roughly 1,000-foot
							// steps (>> 10), e.g. 1,000,000 at 0 and about 1,000 at 1 million ft.
							this.Relevance = 1000000 / (1 + (this.DistanceDirectionTo.Distance.Feet>>10));
						}
                        return this._relevance;
                    }
                    set { this._relevance = value; }
                }
                private int _relevance;
                public int EntryIndex = -1;
                public int RequiredIndex = -1;
                private AirwayDef.Header _airway;
                public override string ToString()
                {
                    return base.ToString() + "(" + this.EntryIndex + ", #" + this.Relevance + ")";
                }
                public SearchResult(AirwayDef.Header airway, DistanceBearing db)
                {
                    this._airway = airway;
                    this.DistanceDirectionTo = db;
                }
                public AirwayDef.Header Airway
                { get { return this._airway; } set { this._airway = value; } }
				public override string ObjectName => _airway.ID.Value;

				public override bool ObjectNameMatches(string name)
				{
					return (this._airway.ID.Matches(name));
				}

				public override string ObjectCity => "";
				public override string ObjectState => "";
				public override string ObjectType => "Airway";
				public override string ObjectCode => _airway.ID.Value;

				public override bool ObjectCodeMatches(string code)
				{
					return (this._airway.ID.Matches(code));
				}

				public override Coordinate ObjectLocation => this._airway.Bounds.GetCenter();

				public class Comparer : System.Collections.Generic.IComparer<SearchResult>
                {
                    public static Comparer Instance = new Comparer();
                    /// <summary>
                    /// Arguments are compared in reverse, so higher relevance sorts first.
                    /// </summary>
                    public int Compare(SearchResult r1, SearchResult r2)
                    {
                        return (r2.Relevance.CompareTo(r1.Relevance));
                    }
                }
            }
		}

		/// <summary>
		/// One airway point: ID, location and altitude limits. _alt2 holds either a second minimum
		/// (below 0x8000) or a maximum with the 0x8000 bit set.
		/// </summary>
		public struct AirwayWaypointDef
		{
			public String5 ID;
			public Coordinate Location;
			public	bool SpecifiesAltitude
			{ get {
				if ((this._minAlt != 0) || (this._alt2 != 0))
				{
					return (true);
				}
				return (false);
			}}
			private ushort	_minAlt;
			private	ushort	_alt2;

			private const	ushort	HasMaxAltMask = 0x8000;
			private int		_minAlt2
			{ get {
				// Values below the 0x8000 flag are a second minimum altitude; with the flag set,
				// the low 15 bits are the maximum.
				if (this._alt2 < HasMaxAltMask)
				{
					return (this._alt2);
				}
				return (0);
			}}
			private int		_maxAlt
			{ get {
				if (this._alt2 >= HasMaxAltMask)
				{
					return (this._alt2 & ~HasMaxAltMask);
				}
				return (0);
			}}

			/// <summary>
			/// minAlt2 wins over maxAlt. maxAlt is stored as given, so it reads back as a maximum
			/// only when it already has the 0x8000 bit, e.g. 0x8000 | 18000 gives MaxAltitude
			/// 18,000 ft.
			/// </summary>
			public AirwayWaypointDef(String5 id, Coordinate loc, ushort minAlt, ushort minAlt2, ushort maxAlt)
			{
				ID = id;
				this.Location = loc;
				this._minAlt = minAlt;
				if (minAlt2 > 0)
				{
					this._alt2 = minAlt2;
				}
				else
				{
					this._alt2 = maxAlt;
				}
			}
			public Altitude	MinAltitude
			{get
			{
				if (_minAlt != 0)
				{
					return (Altitude.FromFeet(_minAlt));
				}
				return (Altitude.Null);
			}}
			/// <summary>
			/// Falls back to the first minimum when no second one is stored.
			/// </summary>
			public Altitude	MinAltitude2
			{get
			{
				if (_minAlt2 != 0)
				{
					return (Altitude.FromFeet(_minAlt2));
				}
				return (this.MinAltitude);
			}}
			public Altitude	MaxAltitude
			{ get {
				if (this._maxAlt != 0)
				{
					return (Altitude.FromFeet(_maxAlt));
				}
				return (Altitude.Null);
			}}
			public override string ToString()
			{
				if ((_minAlt == 0) && (_maxAlt == 0))
				{
					return ("WP[" + (string)this.ID + ", " + this.Location.ToString() + ", ---]");
				}
				if (_minAlt2 != 0)
				{
					return ("WP[" + (string)this.ID + ", " + this.Location.ToString() + ", " + this.MinAltitude.ToString() + " / " + this.MinAltitude2.ToString() + "]");
				}
				if (_maxAlt != 0)
				{
					return ("WP[" + (string)this.ID + ", " + this.Location.ToString() + ", " + this.MinAltitude.ToString() + " => " + this.MaxAltitude.ToString() + "]");
				}
				return ("WP[" + (string)this.ID + ", " + this.Location.ToString() + ", " + this.MinAltitude.ToString() + "]");
			}

			public void Serialize(BinaryWriter writer)
			{
				writer.Write(ID.EncodedValue);
				Location.SerializeBaseUnits(writer);
				writer.Write(this._minAlt);
				writer.Write(this._alt2);
			}
			public static AirwayWaypointDef Deserialize(BinaryReader reader)
			{
				var wp = new AirwayWaypointDef();
				wp.ID.EncodedValue = reader.ReadUInt32();
				wp.Location = Coordinate.FromDeserialization(reader);
				wp._minAlt = reader.ReadUInt16();
				wp._alt2 = reader.ReadUInt16();
				return (wp);
			}
		}

		/// <summary>
		/// Altitude view of an airway point for one direction of travel.
		/// </summary>
		public struct AirwayElement : IPathElement
		{
			public AirwayWaypointDef Waypoint;
			public bool IsForwardPath;
			public Charts.Type PlateType
            {get
            {
				return (Charts.Type.Unknown);
			}}
			public bool	IsRunway
			{get {return (false);}}
			public Altitude GetMinimumAltitude()
			{
				if (this.IsForwardPath)
                {
                    return (Waypoint.MinAltitude);
                }
                // In the reverse direction the second minimum applies, falling back to the first.
                return (Waypoint.MinAltitude2);
            }
			public Altitude GetMaximumAltitude()
            {
                return (Waypoint.MaxAltitude);
            }
			public Altitude	_DefaultAltitude
            {get {
                return (GetMinimumAltitude());
            }}

            public bool	SpecifiesMinAltitude
            { get
			{   return(GetMinimumAltitude().IsValid);}}
            public bool	SpecifiesMaxAltitude
			{ get 
            {   return(GetMaximumAltitude().IsValid);}}
			
			public bool SpecifiesAltitude
			{ get { return (Waypoint.SpecifiesAltitude); } }
		}

        #endregion

		public interface ILoadedRoutePath : IRoutePath
		{
			FlightPlan				FlightPlan { get; }
			List<Waypoint>			Waypoints { get; }
			bool	LoadToFlightPlan();
			void	UnloadFromFlightPlan(string reason, bool updateRoute);
			void	OnLoadingComplete(FlightPlan fp);
			void	OnFlightPlanModified();
		}

		/// ----------------
		public interface ILoadedProcedure : ILoadedRoutePath
		{
			Charts.FileSet				Plate {get;}
			Charts.Type					PlateType { get; }
			IProcedure					Procedure { get; }
			IProcedurePathSet			Path { get; }
			int							VerticalRateFPM { get; set; }
			bool						IsCustomized();
		}

		/// <summary>
		/// A procedure path placed into a flight plan. It owns the route waypoints it inserted,
		/// replays a saved custom version of them, and rebuilds its list after route edits
		/// (OnFlightPlanModified) so it can tell whether the user changed it.
		/// </summary>
		public abstract class LoadedProcedure<T> : ILoadedProcedure where T : ProcedureElement
		{
			List<Waypoint>	_waypoints;

			public string ShortName
			{ get {return (this.Procedure.ID);} }

			public FlightPlan FlightPlan
			{ get; private set; }

			public Waypoint Airport
			{ get; private set; }
			public ProcedurePath<T>.Set	Path
			{get;private set;}
			ArincDB.IProcedurePathSet ILoadedProcedure.Path
			{get {return (this.Path);}}
			
			public ArincDB.IProcedure	Procedure
			{ get { return (this.Path.Procedure); } }
			
			public int VerticalRateFPM
			{get; set;}

			public bool IsEmpty
			{ get {return (this.Path.Procedure.IsEmpty); } }

			public FileSet Plate
			{ get	{ return	(this.Path.Procedure.Plate); } }

			/// <summary>
			/// A path with no elements also counts as loaded.
			/// </summary>
			public bool	IsLoadedToFlightPlan
			{ get	{return(_waypoints.Count > 0 || this.Path.WaypointCount == 0);} }

			public List<Waypoint>	Waypoints
			{get
			{
				return(_waypoints);
			}}
			public int WaypointCount
			{ get {return (_waypoints.Count);} }
			public Waypoint	   FirstWaypoint
			{ get { return ((_waypoints != null) && (_waypoints.Count > 0)) ? _waypoints[0] : null; } }
			public Waypoint	   LastWaypoint
			{ get { return ((_waypoints != null) && (_waypoints.Count > 0)) ? _waypoints[_waypoints.Count-1] : null; } }

			public abstract Charts.Type PlateType { get; }

			public abstract PathType PathType { get; }

			/// <summary>
			/// FlightPlan is taken from the airport waypoint's route.
			/// </summary>
			public LoadedProcedure(Waypoint airport, ProcedurePath<T>.Set path, FlightPlan fp)
			{
				this.Airport = airport;
				this.FlightPlan = airport.Route.Plan;
				this.Path = path;
				this._waypoints = new List<Waypoint>();
			}

			public override string ToString()
			{
				return ("Loaded" + PlateType.ToString() + "[" + Path?.ToString() + "]");
			}
			public void UnloadFromFlightPlan(string reason, bool updateRoute)
			{
				try
				{
					// Marks this procedure busy so the re-entrant OnFlightPlanModified and
					// UnAssign calls do nothing meanwhile.
					ArincDB.s_LoadingProcedureInProgress = this;
			        var _fp = this.Airport.Route.Plan;
        			if (_waypoints.Count == 0)
					{
						return;
					}
					_fp.Route.SetCorrectIndices();
		            // Removed from the end so the indices of earlier waypoints don't shift.
		            for (int i = this._waypoints.Count - 1; i >= 0; i--)
		            {
						// The bound check guards against the list shrinking while points are
						// removed.
						if (i < this._waypoints.Count)
						{
							var wp = this._waypoints[i];
							_fp.Route.BaseRemove(wp);
						}
		            }
					this._waypoints.Clear();
					if (updateRoute)
					{
						_fp.Route.UpdateRouteData();
					}
					else
					{
						_fp.Route.SetCorrectIndices();
					}
				}
				finally
				{
					ArincDB.s_LoadingProcedureInProgress = null;
					this.OnFlightPlanModified();
				}
			}
            public void UnAssign(string reason, bool updateRoute)
            {
                if (this == ArincDB.s_LoadingProcedureInProgress)
                {
                    return;
                }
            	try
            	{
            		ArincDB.s_LoadingProcedureInProgress = this;
            		UnloadFromFlightPlan("UnAssign", updateRoute);
            		// Set again because UnloadFromFlightPlan clears it in its finally block.
            		ArincDB.s_LoadingProcedureInProgress = this;
            		this.OnUnassign();
		            var fp = this.Airport.Route.Plan;
		            fp.RemoveProcedure(Plate);
					fp.Route.SetCorrectIndices();
            	}
            	finally
            	{
            		ArincDB.s_LoadingProcedureInProgress = null;
					this.OnFlightPlanModified();
            	}
            }
            protected abstract void OnUnassign();

			/// <summary>
			/// Matches in order: element sequence number, then fix name, then navaid short name,
			/// then runway name; the first hit across the given paths wins.
			/// </summary>
			private ArincDB.ProcedureElement _MatchWaypointToProcElement(Waypoint wp, params ArincDB.IProcedurePath[] paths)
			{
				var wpFixInfo = wp.TypeInfo as Waypoint.WaypointTypeInfo.FixWaypointInfo;
				var wpNavaidInfo = wp.TypeInfo as Waypoint.WaypointTypeInfo.NavaidWaypointInfo;

				foreach (var path in paths)
				{
					foreach (var prEl in path.Waypoints)
					{
						if (wp.ProcedureElement != null && wp.ProcedureElement.SequenceNumber == prEl.SequenceNumber)
						{
							return prEl;
						}
						else if (wpFixInfo != null && wpFixInfo.Fix.FixName == prEl.FixID)
						{
							return prEl;
						}
						else if (wpNavaidInfo != null)
						{
							if ((String5)wp.ObjectShortName == prEl.FixID)
							{
								return prEl;
							}
						}
						else if (prEl.IsRunway && wp.UniqueID == prEl.GetName())
						{
							return prEl;
						}
					}
				}
				return null;
			}

			/// <summary>
			/// Inserts the set's parts in order at the procedure's insert index, snapshots the
			/// default save string, then replays any saved custom path: matching points take custom
			/// positions and altitudes, user points are inserted, unmatched procedure points are
			/// removed. Returns false when a point can't take this procedure, it is already loaded
			/// or no insert index exists.
			/// </summary>
			public bool	LoadToFlightPlan()
			{
				if ((this.Airport == null) || !this.Airport.CanProcedureBeLoaded(this.PlateType))
				{
					return (false);
				}
				CurrentState.App.AlwaysShowPlateOptions = true;
				var fp = this.Airport.Route.Plan;
				fp.Route._RemoveTakeOffEndPoints();
				bool result = false;
		        try
		        {
		        	if (_waypoints.Count > 0)
		        	{
			            return(false);
			        }
			        ArincDB.s_LoadingProcedureInProgress = this;
					this.Airport.Route.IsLoadingInProgress = true;
					// The procedure subclass chooses the slot, e.g. before the airport for
					// approaches and after it for departures.
					var index = this.GetFirstInsertIndex(fp, Airport); 
			        var oldEndIndex = index;
			        if (index < 0)
			        {
			        	return(false);
			        }
			        var customPath = fp.GetCustomProcPath(this.Plate);

			        String5 lastFixID = new String5();
			        bool hasTransition1 = (this.Path.Transition1 != null);
			        if (hasTransition1)
			        {
			            // Sequence numbers get an offset per sub-path (10000, 20000, 30000), so
			            // custom waypoints can be matched back to their sub-path.
			            result |= _LoadSubpathToFlightPlan(this.Path.Transition1, fp, 1 * 10000, ref index, ref lastFixID, false, hasTransition1);
			        }

					if (this.Path.Common != null)
					{
    			        result |= _LoadSubpathToFlightPlan(this.Path.Common, fp, 2 * 10000, ref index, ref lastFixID, true, hasTransition1);
			        }

			        if (this.Path.Transition2 != null)
			        {
			            result |= _LoadSubpathToFlightPlan(this.Path.Transition2, fp, 3 * 10000, ref index, ref lastFixID, false, hasTransition1);
			        }

        			var newCount = fp.Route.Count;
					_FixStartAlt();
			        // Snapshot of the default points, later compared with the current ones to
			        // decide whether the path was customized.
			        this.DefaultWaypointSaveString = FlightPlan.ToSaveString(this.FlightPlan, this._waypoints, 0, true, false);
					fp.Route.SetCorrectIndices();
					fp.Route.RemoveUnnecessaryTargetAltitudes(false);
	
					this.WasCustomizedOnLoad = !string.IsNullOrEmpty(customPath);
					if (this.WasCustomizedOnLoad)
					{
						var fpCust = new FlightPlan();
						fpCust.Route.IsTempPlan = true;
						fpCust.ProcessInstructions(customPath);
						fpCust.Route._RemoveTakeOffEndPoints();
			            var proceduralPath = this.Path.Procedure.CommonPath;
						index = oldEndIndex;
						var routeWP = fp.Route[index];
						int custIdx = -1;
						// Walks the saved points in order; index follows the route from where the
						// procedure starts.
						foreach (var cwp in fpCust.Route)
						{
							custIdx++;
							cwp.SetProcedureOwner(this);
							// Route waypoints of this procedure are matched to the saved custom
							// waypoints; unmatched ones are removed and user-added ones (seq 0)
							// are inserted.
							for (;;)
							{
								routeWP = fp.Route[index];
								if (routeWP == null)
								{
									break;
								}
								var procaEl = routeWP.ProcedureElement;
								if ((procaEl != null) && (procaEl.SequenceNumber == cwp.ProcedureElementSeqNumber))
								{
									cwp.ProcedureElement = procaEl;
									if (cwp.Type == Waypoint.WaypointType.Geo)
									{
										if (cwp.Location.IsValid)
										{
											var dist = cwp.Location.FindDistance(routeWP.Location);
											// Moves over 600 ft are applied; smaller ones keep the
											// database location.
											if (dist.Feet > 600)
											{
												// Example: a custom point moved 800 ft replaces the
												// database location; one moved 400 ft doesn't.
												routeWP.AssociateToCoordinate(cwp.Location);
											}
										}
									}
									if (!cwp._TargetAltitudeSet.IsValid)
									{
										break;
									}
									routeWP.TargetAltitude = cwp._TargetAltitudeSet;
									break;
								}
								if (cwp.ProcedureElementSeqNumber == 0)
								{
									cwp.SetRoute(fp.Route);
									fp.Route.BaseInsert(index, cwp);
									_waypoints.Insert(custIdx, cwp);
									break;
								}
								// Stops when the route point no longer belongs to this plate and
								// procedure type, or the route end is reached.
								if ((routeWP.ProcedureOwner == null) || (routeWP.ProcedureOwner.Plate.UniqueID != this.Procedure.Plate.UniqueID) || (routeWP.ProcedureOwner.PlateType != this.Procedure.PlateType) || (index >= fp.Route.Count))
								{
									break;
								}
								fp.Route.BaseRemoveAt(index);
							}
			                index++;
						}
				        routeWP = fp.Route[index];
				        // Procedure waypoints left after the custom list ends are removed.
				        while ((routeWP != null) && (routeWP.ProcedureElement != null) && (routeWP.ProcedureOwner == this))
				        {
							fp.Route.BaseRemoveAt(index);
				            routeWP = fp.Route[index];
				        }
			        }
			        result = true;
		        }
		        finally
		        {
					this.Airport.Route.IsLoadingInProgress = false;
			        ArincDB.s_LoadingProcedureInProgress = null;
		        }
		        return (result);
			}

	        /// <summary>
	        /// Inserts one sub-path, adding seqOffset to each element's sequence number. Example:
	        /// element 5 in the common path becomes 20005; a second load reduces 20005 to 5 and
	        /// again makes 20005. Returns true when anything was inserted.
	        /// </summary>
	        bool _LoadSubpathToFlightPlan(ArincDB.IProcedurePath subpath, FlightPlan fp, ushort seqOffset, ref int index, ref String5 lastFixID, bool isCommon, bool hasTransition1)
	        {
	            var result = false;
	            ProcedureElement prevEl = null;
				// When an approach has an entry transition, the common path's leading IF legs
				// repeat its end and are skipped.
				var removeApproachCommonIAF = (isCommon && hasTransition1) && (this.PlateType == Charts.Type.Approach);
				foreach (var arinEl in subpath.Waypoints)
	            {
					if (removeApproachCommonIAF)
					{
						if (arinEl.PathAndTermination == PathAndTermination.IF)
						{
							continue;
						}
						removeApproachCommonIAF = false;
					}
					// A repeated consecutive fix is loaded once, except for dynamic legs.
					if ((arinEl.FixID.EncodedValue == 0) || (lastFixID.EncodedValue != arinEl.FixID.EncodedValue) || arinEl.HasDynamicLocation)
					{
						// Reduced modulo 10000 first, so loading again doesn't stack offsets.
						if (arinEl.SequenceNumber >= 10000)
						{
							arinEl.SequenceNumber = (ushort)(arinEl.SequenceNumber % 10000);
						}
						arinEl.SequenceNumber += seqOffset;
						result = true;
						// After a dynamic leg the last ID is cleared, so a following point with a
						// repeated ID is still loaded.
						lastFixID = arinEl.HasDynamicLocation ? String5.Empty : arinEl.FixID;
						this._InsertWaypoint(arinEl, fp, ref index, prevEl);
						prevEl = arinEl;
					}
				}
				return(result);
			}

			protected int GetFirstInsertIndex(FlightPlan fp, Waypoint aptWP)
			{
				return (this.Path.Procedure.GetFirstInsertIndex(fp, aptWP));
			}

	        protected void _InsertWaypoint(ProcedureElement p, FlightPlan fp, ref int index, ProcedureElement prevEl)
	        {
				ArincDB.InsertWaypointToFlightPlan(this.Path, p, fp, ref index, this._waypoints, this, prevEl);
	        }

			public string	DefaultWaypointSaveString
			{get; private set;}

			public bool	WasCustomizedOnLoad
			{get;	private set;}

			/// <summary>
			/// Same as the default save string: any stored custom path is cleared. Different from
			/// both the default and the stored custom path: the current state is stored as custom.
			/// </summary>
			void _DetermineIsCustomized()
			{
				var currentFlightPlanStr = FlightPlan.ToSaveString(this.FlightPlan, this.Waypoints, 0, true, false);
				var currentCustomStr = this.FlightPlan.GetCustomProcPath(this.Plate);
				if (currentFlightPlanStr == this.DefaultWaypointSaveString)
				{
					if (!string.IsNullOrEmpty(currentCustomStr))
					{
						this.FlightPlan.SetCustomProcPath(this.Plate, "");
					}
				}
				else if (currentFlightPlanStr != currentCustomStr)
				{
					// While altitudes are being normalized, changes become the new default instead
					// of a customization.
					if (!this.FlightPlan.IsEnsuringReasonableAltitudeNow || (this.FlightPlan.GetCustomProcPath(this.Plate) != ""))
					{
						this.FlightPlan.SetCustomProcPath(this.Plate, currentFlightPlanStr);
					}
					else
					{
						this.DefaultWaypointSaveString = currentFlightPlanStr;
					}
				}
			}

			public bool	IsCustomized()
			{
				var customPath = this.FlightPlan.GetCustomProcPath(this.Plate);
				return (!string.IsNullOrEmpty(customPath));
			}

			/// <summary>
			/// Compares the loaded points' names with the path's named points, skipping dynamic
			/// legs, runways, pseudo points and repeats. Approaches always report false and an
			/// empty list reports true. Example: path A, B, C with route A, B, X → true.
			/// </summary>
			public bool	IsCustomPath()
			{
				if (this.PlateType == Charts.Type.Approach)
				{
					return (false);
				}
				if (this.Waypoints.Count == 0)
				{
					return (true);
				}
				var procaPathList = new List<ArincDB.ProcedureElement>(this.Path.WaypointCount);
				String5 lastFixID = default(String5);
				foreach (var procaEl in this.Path.Waypoints)
				{
					if (procaEl.HasDynamicLocation || (procaEl.FixID.EncodedValue == 0) || procaEl.IsRunway || (procaEl.FixID.EncodedValue == lastFixID.EncodedValue))
					{
						continue;
					}
					lastFixID = procaEl.FixID;
					procaPathList.Add(procaEl);
				}
				int index = 0;
				string lastWPID = null;
				foreach (var wp in this.Waypoints)
				{
					// Consecutive repeats of a name are ignored, matching the fix-list dedup
					// above.
					if (wp.ObjectShortName == lastWPID)
					{
						continue;
					}
					if (wp.IsPseudoWaypoint || wp.HasDynamicLocation || wp.IsProceduralRunway)
					{
						continue;
					}
					if (index >= procaPathList.Count)
					{
						return (true);
					}
					var procaEl = procaPathList[index];
					if (wp.ObjectShortName != procaEl.FixID.Value)
					{
						return (true);
					}
					lastWPID = wp.ObjectShortName;
					index++;
				}
				if (index != procaPathList.Count)
				{
					return (true);
				}
				return (false);
			}
			/// <summary>
			/// A path not customized at load takes its current points as the default and clears any
			/// stored custom path.
			/// </summary>
			public void OnLoadingComplete(FlightPlan fp)
			{
				if (!this.WasCustomizedOnLoad)
				{
					var currentFlightPlanStr = FlightPlan.ToSaveString(this.FlightPlan, this.Waypoints, 0, true, false);
					if (currentFlightPlanStr != this.DefaultWaypointSaveString)
					{
						DefaultWaypointSaveString = currentFlightPlanStr;
					}
					fp.SetCustomProcPath(this.Plate, "");
				}
			}
			/// <summary>
			/// Rebuilds the owned list from the route range between its lowest and highest
			/// waypoints, clamped by procedure type, then re-checks the start altitude and
			/// customization. It returns early during loads and unloads, and logs any exception
			/// instead of throwing.
			/// </summary>
			public void OnFlightPlanModified()
			{
				if ((ArincDB.s_LoadingProcedureInProgress != null) || this.FlightPlan.Route.IsLoadingInProgress)
				{
					return;
				}
		        try
				{
					if (this.Waypoints.Count == 0)
					{
    					return;
					}
					int minIndex = this.FlightPlan.Route.Count;
					int maxIndex = (-1);
					foreach (var wp in this.Waypoints)
					{
						int index = this.FlightPlan.Route.IndexOf(wp);
						if (index >= 0)
						{
							if (index < minIndex)
							{
								minIndex = index;
							}
							if (index > maxIndex)
							{
								maxIndex = index;
							}
						}
					}
					if (maxIndex < 0)
					{
						return;
					}
					var plateType = this.Path.Procedure.PlateType;
					if (plateType == Charts.Type.Approach)
					{
						// The range is clamped to before the airport (and before a loaded
						// approach, for arrivals) so waypoints that belong to other procedures are
						// not taken over.
						if (maxIndex > (this.Airport.Index - 2))
						{
							maxIndex = this.Airport.Index - 2;
						}
					}
					else if (plateType == Charts.Type.STAR)
					{
						var aptInfo = this.Airport.AirportTypeInfo;
						if ((aptInfo.LoadedApproach != null) && aptInfo.LoadedApproach.IsLoadedToFlightPlan
						    && (aptInfo.LoadedApproach.Waypoints.Count > 0))
						{
							int wpIndex = 0;
							while (wpIndex < aptInfo.LoadedApproach.Waypoints.Count)
							{
								var approachWP = aptInfo.LoadedApproach.Waypoints[wpIndex++];
								int approachIndex = this.FlightPlan.Route.IndexOf(approachWP);
								if (approachIndex >= 0)
								{
									if (maxIndex < approachIndex)
									{
										break;
									}
									// The arrival range ends just before the first approach point
									// found on the route, when that point lies at or before
									// maxIndex.
									maxIndex = approachIndex-1;
									break;
								}
							}
						}
						else
						{
							if (maxIndex > (this.Airport.Index-2))
							{
								maxIndex = this.Airport.Index-2;
							}
						}
					}
					else if (plateType == Charts.Type.Departure)
					{
						// Departure points can't come before the airport's route slot.
						if (minIndex < this.Airport.Index)
						{
							minIndex = this.Airport.Index;
						}
					}
					else
					{
						return;
					}
					if (minIndex < 0)
					{
						Log.Error("LoadedProc.OnFlightPlanModified() - minIndex < 0: {0}, {1}", minIndex, this);
						return;
					}
					// Owned points are re-collected from the range, so any point added there joins
					// the procedure.
					this.Waypoints.Clear();
					for (int index = minIndex; index <= maxIndex; index++)
					{
						var wp = this.FlightPlan.Route[index];
						// Take-off end points and airport points never join; points owned by a
						// procedure with a different ID are left to it.
						if (wp.IsTakeOffEndPoint || wp.HasAssociatedAirport)
						{
							continue;
						}
						if ((wp.ProcedureOwner != null) && (wp.ProcedureOwner.Procedure.ID != this.Procedure.ID))
						{
							continue;
						}
						wp.SetProcedureOwner(this);
						this.Waypoints.Add(wp);
					}
					this._FixStartAlt();
					_DetermineIsCustomized();
				}
				catch (Exception ex)
				{
					Log.Error("LP.OnFlightPlanModified() - failed: {0}", ex);
				}
			}
			void _FixStartAlt()
			{
				if (this.PathType == PathType.STAR || PathType == PathType.Approach)
				{
					if (_waypoints.Count > 1)
					{
						// For arrivals and approaches an empty first altitude takes the second
						// waypoint's target.
						if (this.FirstWaypoint.TargetAltitude.IsNull)
						{
							var gw = _waypoints[1];
							if (gw.TargetAltitude.IsValid)
							{
								this.FirstWaypoint.TargetAltitude = gw.TargetAltitude;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Loaded approach. Unassigning clears the airport's approach slot only while it still
		/// points to this object.
		/// </summary>
		public class LoadedApproach : LoadedProcedure<Approach.ApproachElement>
		{
			public override Charts.Type PlateType { get { return (Charts.Type.Approach); } }
			public override PathType PathType { get { return (PathType.Approach); } }

			public LoadedApproach(Waypoint airport, ProcedurePath<Approach.ApproachElement>.Set path, FlightPlan fp)
				: base(airport, path, fp)
			{
			}
			protected override void OnUnassign()
			{
				var apInfo = this.Airport.TypeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo;
				if (apInfo != null)
				{
					if (apInfo.LoadedApproach == this)
					{
						apInfo.LoadedApproach = null;
					}
				}
			}
		}
		/// <summary>
		/// Loaded departure. Unassigning clears the airport's departure slot only while it still
		/// points to this object.
		/// </summary>
		public class LoadedDeparture : LoadedProcedure<Departure.DepartureElement>
		{
			public override Charts.Type PlateType { get { return (Charts.Type.Departure); } }
			public override PathType PathType { get { return (PathType.Departure); } }

			public LoadedDeparture(Waypoint airport, ProcedurePath<Departure.DepartureElement>.Set path, FlightPlan fp)
				: base(airport, path, fp)
			{
			}
			protected override void OnUnassign()
			{
				var apInfo = this.Airport.TypeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo;
				if (apInfo != null)
				{
					if (apInfo.LoadedDeparture == this)
					{
						apInfo.LoadedDeparture = null;
					}
				}
			}
		}
		/// <summary>
		/// Loaded arrival. Unassigning clears the airport's arrival slot only while it still points
		/// to this object.
		/// </summary>
		public class LoadedArrival : LoadedProcedure<Arrival.ArrivalElement>
		{
			public override Charts.Type PlateType { get { return (Charts.Type.STAR); } }
			public override PathType PathType { get { return (PathType.STAR); } }

			public LoadedArrival(Waypoint airport, ProcedurePath<Arrival.ArrivalElement>.Set path, FlightPlan fp)
				: base(airport, path, fp)
			{
			}
			protected override void OnUnassign()
			{
				var apInfo = this.Airport.TypeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo;
				if (apInfo != null)
				{
					if (apInfo.LoadedArrival == this)
					{
						apInfo.LoadedArrival = null;
					}
				}
			}
		}

		/// <summary>
		/// Byte values identify the path kind; _FixStartAlt treats STAR and Approach alike.
		/// </summary>
		public enum PathType : byte
		{
			_None = 0,
			STAR = 1,
			Approach = 0x02,
			Departure = 0x03,
			Airway = 0x04,
			RealPlan = 0x05,
		}
    }
}
