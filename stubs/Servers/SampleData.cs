// A small sample of the data server's folder, written on demand with the program's own writers
// (its data-file writer for the navigation databases, its version and CRC writers for the
// manifest), so no binary files are kept and the formats always match the program:
//   Main/latest.txt                 the release sub-folder, then the data server ({this}: this server)
//   WxData/latest.txt               the same for weather (wx/; the program waits for it on first start)
//   rel/_manifest/Manifest.bin      the manifest (also ifrManifest.bin): one mandatory group "data"
//   rel/data/*.DB                   a few airports (runways, frequencies; also as the hi-rez airports), navaids, fixes, an airway
//   rel/data, staticdata, meta      the geographic data of the airports' area (SampleGeography.cs); the seed
//                                   lorriRo/Assets/Resources/Required is a copy of these three folders
//   geocode/addresses.txt           the addresses the geocoding stand-in answers (GeocodingService)
// The console writes it with: Servers --sample <folder>.
using System;
using System.Collections.Generic;
using System.IO;
using lorriRo;
using lorriRo.Data;
using lorriRo.Updating;

namespace Servers
{
	public static class SampleData
	{
		public const string ReleaseFolder = "rel/";
		public const string GroupID = "data";
		public const string WeatherFolder = "wx/";

		/// <summary>Writes the sample into folder (made if missing).</summary>
		public static void Write(string folder)
		{
			// The program's string store takes its memory from the platform, as it does once the app has started.
			Constants.AutoInitializeDataFiles = false;
			if (Platform.Instance == null)
				Platform.Instance = new lorriRo.Platforms.Platform_Droid();
			NavDB.StaticString.Initialize();

			string dataDir = Path.Combine(folder, ReleaseFolder, GroupID);
			Directory.CreateDirectory(dataDir);
			SampleCharts.Write(folder);
			Directory.CreateDirectory(Path.Combine(folder, "Main"));
			File.WriteAllText(Path.Combine(folder, "Main", "latest.txt"), ReleaseFolder + "\n" + StandInServers.ThisServer + "\n");
			Directory.CreateDirectory(Path.Combine(folder, "WxData"));
			File.WriteAllText(Path.Combine(folder, "WxData", "latest.txt"), WeatherFolder + "\n" + StandInServers.ThisServer + "\n");
			GeocodingService.WriteSample(folder);

			var files = new List<string>();
			files.Add(_WriteAirports(Path.Combine(dataDir, "Airports4H.DB")));
			files.Add(_WriteNavaids(Path.Combine(dataDir, "Navaids2.DB")));
			files.Add(_WriteFixes(Path.Combine(dataDir, "Fixes2.DB")));
			files.Add(_WriteAirways(Path.Combine(dataDir, "airways2.DB")));
			files.Add(_WriteAirports(Path.Combine(dataDir, "AirportsHiRez.DB")));
			// The data's version (one 28-day cycle, long expired), then the geographic data (SampleGeography).
			new Manifest.VersionData { DataVersion = new String5("1"), ActivationDate = new CoarseDate(2026, 1, 22), ExpirationDate = new CoarseDate(2026, 2, 19) }.SerializeToText(dataDir + "/");
			files.AddRange(SampleGeography.Write(Path.Combine(folder, ReleaseFolder), Manifest.VersionData.DeserializeFromText(dataDir + "/")));

			string manifestDir = Path.Combine(folder, ReleaseFolder, "_manifest");
			Directory.CreateDirectory(manifestDir);
			byte[] manifest = _Manifest(files);
			File.WriteAllBytes(Path.Combine(manifestDir, "Manifest.bin"), manifest);
			File.WriteAllBytes(Path.Combine(manifestDir, "ifrManifest.bin"), manifest);
			SampleWeather.Write(folder);
			_WriteProductionVersions(folder);
		}

		#region Manifest (read by Manifest.Load, ComponentGroup.Deserialize, Regional.Component.Deserialize)

		private static byte[] _Manifest(List<string> files)
		{
			var version = new Manifest.VersionData
			{
				DataVersion = new String5("1"),
				ActivationDate = new CoarseDate(2026, 1, 1),
				ExpirationDate = new CoarseDate(2099, 12, 31),
			};
			var bytes = new MemoryStream();
			var w = new BinaryWriter(bytes);
			w.Write(Manifest.CurrentFormatVersion); w.Write("US"); w.Write(version.ActivationDate.CodedValue);
			w.Write(ReleaseFolder); w.Write(ReleaseFolder);
			new String5().Serialize(w);                                             // no meta version
			w.Write(1);                                                             // one group
			w.Write("Navigation Data"); w.Write(""); w.Write(GroupID);
			w.Write((byte)Manifest.OptionMode.Mandatory); w.Write((byte)Manifest.LocalityMode.Regional);
			w.Write((ushort)LicenseRequirements._None);
			version.Serialize(w);
			w.Write(true);
			w.Write("*"); w.Write(""); w.Write(files.Count);                        // main folder: any file, no prefix
			foreach (string path in files)
			{
				iCRC crc = iCRC.GetFileCRC(path);
				w.Write((byte)ComponentReleaseState.CurrentReleaseMax);
				w.Write(Path.GetFileName(path)); crc.Serialize(w);                  // component: its file's name (as the local index keys it), CRC
				w.Write(1);                                                         // its one file
				w.Write(Path.GetFileName(path)); w.Write((int)new FileInfo(path).Length); crc.Serialize(w);
			}
			w.Write(false);                                                         // no sub-folders
			w.Flush();
			return bytes.ToArray();
		}

		#endregion

		#region Navigation data (the program's data-file writer)

		private static readonly DateTime s_Effective = new DateTime(2026, 1, 1);

		/// <summary>Fills the string fields left null with "": the writers write every one.</summary>
		private static T _Blank<T>(T record)
		{
			foreach (var field in typeof(T).GetFields())
				if (field.FieldType == typeof(string) && field.GetValue(record) == null)
					field.SetValue(record, "");
			return record;
		}

		private static AirportRunway _Runway(Airport.Details apt, string baseID, string recipID, int lengthFt, int widthFt, double lat1, double lon1, double lat2, double lon2)
		{
			var rwy = _Blank(new AirportRunway(Airport.Header.Null)
			{
				AirportCode = apt.AirportCode, RunwayIDPair = baseID + "/" + recipID,
				Length = Distance.FromFeet(lengthFt), Width = Distance.FromFeet(widthFt),
			});
			foreach (var (end, id, lat, lon) in new[] { (rwy.BaseEnd, baseID, lat1, lon1), (rwy.ReciprocalEnd, recipID, lat2, lon2) })
			{
				_Blank(end);
				end.ID = id;
				end.Elevation = apt.Elevation;
				end.Location = end.Threshold = end.Touchdown = Coordinate.FromDegrees(lat, lon);
			}
			return rwy;
		}

		private static Airport.Details _Airport(string code, string icao, string name, string city, double lat, double lon, int elevation, string ctaf,
			params (string name, string freq)[] comms)
		{
			var apt = _Blank(new Airport.Details(Airport.Header.Null)
			{
				AirportCode = code, ICAO_Code = icao, AirportName = name, City = city, State = "CA", County = "",
				AirportType = Airport.Type.AIRPORT, IsPublic = true, Elevation = elevation, Location = Coordinate.FromDegrees(lat, lon),
				ClosestWeatherLocation = Coordinate.FromDegrees(lat, lon), CTAFFrequency = ctaf, UnicomFrequencies = "122.950",
				ActivationDateTicks = s_Effective.Ticks,
				HasRealviewImage = false, HasDiagram = false, HasPlates = false,     // the sample's charts are PAO's (below)
			});
			foreach (var (commName, freq) in comms)
				apt.Communications.Add(new Airport.CommInfo { Name = commName, Frequencies = { freq } });
			return apt;
		}

		private static string _WriteAirports(string path)
		{
			var pao = _Airport("PAO", "KPAO", "PALO ALTO", "PALO ALTO", 37.4611, -122.1150, 7, "118.600", ("TWR", "118.600"), ("GND", "125.000"), ("ATIS", "135.275"));
			pao.Runways.Add(_Runway(pao, "13", "31", 2443, 70, 37.4654, -122.1190, 37.4571, -122.1111));
			pao.HasDiagram = pao.HasRealviewImage = true;                         // SampleCharts: its diagram and RealView image
			var sql = _Airport("SQL", "KSQL", "SAN CARLOS", "SAN CARLOS", 37.5119, -122.2495, 5, "119.000", ("TWR", "119.000"), ("GND", "121.600"), ("ATIS", "125.900"));
			sql.Runways.Add(_Runway(sql, "12", "30", 2621, 75, 37.5152, -122.2541, 37.5085, -122.2449));
			var hwd = _Airport("HWD", "KHWD", "HAYWARD EXECUTIVE", "HAYWARD", 37.6589, -122.1217, 52, "120.200", ("TWR", "120.200"), ("GND", "121.400"), ("ATIS", "126.700"));
			hwd.Runways.Add(_Runway(hwd, "10R", "28L", 5694, 150, 37.6612, -122.1318, 37.6577, -122.1113));
			hwd.Runways.Add(_Runway(hwd, "10L", "28R", 3107, 75, 37.6634, -122.1287, 37.6615, -122.1178));
			var items = new List<Airport.Details> { pao, sql, hwd };
			// The ICAO code table is the file's custom data (the reader passes Airport.ICAO_Codes): each
			// code with the index of its header, the headers being written in the items' order.
			var icaoCodes = new Airport.ICAO_CodesTable(items.ConvertAll(a => a.ICAO_Code), items.ConvertAll(a => items.IndexOf(a)));
			DataFile<Airport.Header, Airport.Details>.CreateFromData(path, new Airport.Header.Serializer(), Airport.DataFileFormatVersion, icaoCodes, items, true);
			return path;
		}

		private static NavDB.NavaidInfo _Navaid(string id, string name, string city, double lat, double lon, string type, string frequency)
		{
			var navaid = _Blank(new NavDB.NavaidInfo
			{
				FacilityId = id, Name = name, City = city, Location = Coordinate.FromDegrees(lat, lon), uniqueId = id + "-" + city,
				TypeCodeStr = type, EffectiveDate = s_Effective, State = "CA", RadioCallName = name, Frequency = frequency,
			});
			navaid.LocationID = navaid.Location.GetUniqueID();
			return navaid;
		}

		private static string _WriteNavaids(string path)
		{
			var items = new List<NavDB.NavaidInfo>
			{
				_Navaid("SFO", "SAN FRANCISCO", "SAN FRANCISCO", 37.619, -122.374, "VORTAC", "115.80"),
				_Navaid("OSI", "WOODSIDE", "WOODSIDE", 37.392, -122.281, "VORTAC", "113.90"),
				_Navaid("OAK", "OAKLAND", "OAKLAND", 37.726, -122.224, "VORTAC", "116.80"),
			};
			DataFile<NavDB.NavaidInfo.Header, NavDB.NavaidInfo>.CreateFromData(path, new NavDB.NavaidInfo.Header.Serializer(), NavDB.NavaidInfo.DataFileFormatVersion, null, items, false);
			return path;
		}

		private static string _WriteFixes(string path)
		{
			var items = new List<NavDB.FixInfo>
			{
				new NavDB.FixInfo { FixName = (String5)"ARCHI", Location = Coordinate.FromDegrees(37.490, -121.876) },
				new NavDB.FixInfo { FixName = (String5)"SUNOL", Location = Coordinate.FromDegrees(37.600, -121.900) },
				new NavDB.FixInfo { FixName = (String5)"MENLO", Location = Coordinate.FromDegrees(37.464, -122.154) },
			};
			DataFile<NavDB.FixInfo.Header, NavDB.FixInfo>.CreateFromData(path, new NavDB.FixInfo.Header.Serializer(), NavDB.FixInfo.DataFileFormatVersion, null, items, false);
			return path;
		}

		/// <summary>
		/// One victor airway, V87: OSI, MENLO, OAK at the navaid's and the fix's locations (a plan's airway legs look its
		/// points up by these IDs), with minimum altitudes (the leg MENLO-OAK crosses the ridge, SampleGeography).
		/// </summary>
		private static string _WriteAirways(string path)
		{
			var items = new List<ArincDB.AirwayDef>
			{
				new ArincDB.AirwayDef("V87", new List<ArincDB.AirwayWaypointDef>
				{
					new ArincDB.AirwayWaypointDef("OSI", Coordinate.FromDegrees(37.392, -122.281), 3000, 0, 0),
					new ArincDB.AirwayWaypointDef("MENLO", Coordinate.FromDegrees(37.464, -122.154), 8000, 0, 0),
					new ArincDB.AirwayWaypointDef("OAK", Coordinate.FromDegrees(37.726, -122.224), 8000, 0, 0),
				}),
			};
			DataFile<ArincDB.AirwayDef.Header, ArincDB.AirwayDef>.CreateFromData(path, new ArincDB.AirwayDef.Header.Serializer(), ArincDB.Airway.DataFileFormatVersion, null, items, true);
			return path;
		}

		#endregion

		/// <summary>
		/// CurrentProductionVersions.txt, which the new-version check reads (AppLogic._ReadLatestVersions):
		/// five "name:value" lines, the data version first, the software version fourth as
		/// Constants.InitializeSoftwareVersion packs it: the program's own (its softwareversion.droid.txt),
		/// so no newer one is offered.
		/// </summary>
		private static void _WriteProductionVersions(string folder)
		{
			string asset = Path.Combine(AppContext.BaseDirectory, "Assets", "softwareversion.droid.txt");
			string[] parts;
			using (var reader = File.OpenText(asset))
				parts = Constants.ReadSoftwareVersionNumber(asset, reader, out _).Split('.');
			int software = int.Parse(parts[0]) * 1000000 + int.Parse(parts[1]) * 1000 + int.Parse(parts[2]);
			File.WriteAllText(Path.Combine(folder, "CurrentProductionVersions.txt"), "Data:1\nUnused:0\nUnused:0\nSoftware:" + software + "\nUnused:0\n");
		}
	}
}
