// The sample's geographic data for the area of its three airports (PAO, SQL, HWD), in the program's
// formats: with its own writers where it has them (shapes, navaid stubs, elevation sectors, version
// data), else in the layout its readers read (sector trees, elevation files, the state table, the
// reporting stations):
//   data/Navaids.STR                       the navaid layer's stubs of the sample's navaids
//   data/Obstructions_Highest..Lowest.STR  the obstruction database's five levels: a tall tower on the ridge, a short one by the bay at PAO
//   data/Shapes/AirspaceB|C|D.str          airspace shapes: one class D around SQL (B and C empty); the special-use airspace's
//     Warning|MOA|Alert|Restricted|ProhibitedAirspaces.str, data/Sua.DB: one restricted area between HWD and OAK, the rest empty
//   data/WeatherReportingStations.bin      PAO, SQL, HWD (3- and 4-letter codes)
//   data/tfrstadium.str                    the stadium TFR layer's tree (no stadiums)
//   data/AirportsHiRez.DB                  the hi-rez airports (the sample's airports)
//   data/_version.bin, staticdata/_version.bin   the data's dates (as _version.txt has them)
//   staticdata/Elevations/ElevationMap2-U0..6.bin   one region a level around the airports: flat
//                                          ground with one ridge between PAO and HWD
//   staticdata/Hydro/Hydro2_L0..5.str      the water layer's trees (no water)
//   staticdata/Hydro/Rivers_L0..3.str      the rivers layer's trees: one creek running to the bay shore at PAO
//   staticdata/Hydro/NALandOutline.str     the land outline: the bay's west shore from PAO past SQL
//   staticdata/Hydro/HB0..31.str           Real Plan's water, a 1000 ft step a file: the open bay north of the ridge beyond gliding reach of land
//   staticdata/Roads/Roads_High|Med|Low|VeryLow.str   the roads layer's trees: one highway along the bay past PAO and SQL
//   staticdata/States/States.str           the state boundaries: California's, one coarse line
//   meta/resources/StatesConfig.bin        the state table (California); the seed copies meta/ to _meta/
//   data/ADSBRequired.str                  Real Plan's ADS-B-required areas: one circle between the ridge and HWD
// The seed (lorriRo/Assets/Resources/Required) is a copy of rel/data, rel/staticdata and rel/meta.
using System;
using System.Collections.Generic;
using System.IO;
using lorriRo;
using lorriRo.Data;
using lorriRo.Elevations;

namespace Servers
{
	public static class SampleGeography
	{
		/// <summary>The centre of the elevation files' area.</summary>
		public const double CentreLat = 37.56, CentreLon = -122.12;
		/// <summary>
		/// The ridge: 6000 ft high, east-west between PAO (south) and HWD (north), its edges on the sample grid of levels
		/// 0-3 (2' and 6' from the centre), so those levels hold it whole; the ground elsewhere at sea level.
		/// </summary>
		public const short Ground = 0, Ridge = 6000;
		public const double RidgeSouth = CentreLat - 1.0 / 30, RidgeNorth = CentreLat + 1.0 / 30, RidgeWest = CentreLon - 0.1, RidgeEast = CentreLon + 0.1;

		public static short Height(double lat, double lon) => lat >= RidgeSouth && lat < RidgeNorth && lon >= RidgeWest && lon < RidgeEast ? Ridge : Ground;

		/// <summary>Writes the data files under rel/ (data/, staticdata/, meta/); the data folder's files the manifest lists.</summary>
		public static List<string> Write(string releaseFolder, Manifest.VersionData version)
		{
			string data = Path.Combine(releaseFolder, "data"), statics = Path.Combine(releaseFolder, "staticdata");
			Directory.CreateDirectory(Path.Combine(data, "Shapes"));
			var files = new List<string>
			{
				_WriteNavaidStubs(Path.Combine(data, "Navaids.STR")),
				_WriteReportingStations(Path.Combine(data, "WeatherReportingStations.bin")),
			};
			_WriteAirspaces(Path.Combine(data, "Shapes") + "/");
			_WriteStadiums(Path.Combine(data, "tfrstadium.str"));
			WriteElevations(Path.Combine(statics, "Elevations") + "/");
			Directory.CreateDirectory(Path.Combine(statics, "Hydro"));
			for (int level = 0; level < 6; level++)
				WriteTree(Path.Combine(statics, "Hydro", "Hydro2_L" + level + ".str"), GeoShape.Database.GetCurrentSerializationFormat(GeoShape.Hydro.GetConstructorMethod()),
					new GeoShape.Database.GeoShapeSerializer(2, GeoShape.Hydro.GetConstructorMethod(), false), new List<GeoShape>());
			_WriteRiversAndShore(Path.Combine(statics, "Hydro") + "/");
			_WriteWaterBlobs(Path.Combine(statics, "Hydro") + "/");
			_WriteRoadsAndStates(statics + "/");
			_WriteObstructions(data + "/");
			_WriteAdsbRequired(Path.Combine(data, "ADSBRequired.str"));
			version.SerializeToPath(data + "/");
			version.SerializeToPath(statics + "/");
			File.WriteAllText(Path.Combine(statics, "_version.txt"), File.ReadAllText(Path.Combine(data, "_version.txt")));
			_WriteStateTable(Path.Combine(releaseFolder, "meta", "resources") + "/");
			return files;
		}

		#region Sector trees (read by SectorTree.Enable/PrepareForUse and Sector.Deserialize)

		/// <summary>
		/// A sector tree of one top sector holding every item as its local content (each in all 16 sub-sectors, so any
		/// search that meets the item's box finds it): format, bounds (from the settings' minimum corner, where sectors
		/// start, to 40N 120W: the tree squares them to 136.5 degrees, over North America), settings, the database's own
		/// data (if it has any), the header table's position, the top sector, the header table (one header: the top sector's).
		/// </summary>
		public static string WriteTree<T>(string path, ushort format, ISerializer<T> serializer, List<T> items, IDataSerializer data = null) where T : IHasBoundingRegion, IHasByteSize, IDisposable, IIsDisposed
		{
			using var w = new BinaryWriter(File.Create(path));
			w.Write(format);
			new GeoRectangle(GeoRectangle.FullBoundingArea.MinCoordinate, Coordinate.FromDegrees(40.0, -120.0)).Serialize(w);
			SectorTreeSettings.DefaultSingleResolution.Serialize(w);
			data?.Serialize(w);
			long pointer = w.BaseStream.Position;
			w.Write(0u);
			uint top = (uint)w.BaseStream.Position;
			w.Write((ushort)0); w.Write(0u);                      // no sub-sectors
			w.Write((ushort)items.Count);
			foreach (T item in items)
			{
				w.Write((ushort)0xFFFF); w.Write((ushort)0);       // in every sub-sector, not a duplicate
				serializer.Serialize(item, w);
			}
			w.Write((ushort)0);                                  // no large items
			uint headers = (uint)w.BaseStream.Position;
			w.Write(1); new Sector<T>.HeaderRecord(0, top).Serialize(w);
			w.BaseStream.Position = pointer;
			w.Write(headers);
			return path;
		}

		private static string _WriteNavaidStubs(string path)
		{
			var stubs = new List<NavDB.NavaidStub>
			{
				new NavDB.NavaidStub { ID = "SFO", TypeCode = NavaidType.VORTAC, Location = Coordinate.FromDegrees(37.619, -122.374) },
				new NavDB.NavaidStub { ID = "OSI", TypeCode = NavaidType.VORTAC, Location = Coordinate.FromDegrees(37.392, -122.281) },
				new NavDB.NavaidStub { ID = "OAK", TypeCode = NavaidType.VORTAC, Location = Coordinate.FromDegrees(37.726, -122.224) },
			};
			return WriteTree(path, 1, new NavDB.NavaidStub.SectorSerializer(), stubs);
		}

		/// <summary>
		/// Class D around SQL (a 4 NM circle, surface to 1500 ft MSL), crossed by a PAO-SQL route; no class B or C. The special-use
		/// airspace: one restricted area, R-2599 (surface to 4000 ft MSL), a square of some 2 NM half-way from HWD to the OAK
		/// VORTAC, crossed by a HWD-OAK route but by none between the sample's airports, with its description in data/Sua.DB (the
		/// navigation data's SUA file, which Check Airspaces and a tap's information read by its ID); no warning, MOA, alert or
		/// prohibited area.
		/// </summary>
		private static void _WriteAirspaces(string folder)
		{
			var classD = new Airspace
			{
				Name = "SAN CARLOS CLASS D", LowAltitudeType = Airspace.AltitudeType.Surface,
				HighAltitude = Altitude.FromFeet(1500), HighAltitudeType = Airspace.AltitudeType.SpecifiedInFeetMSL,
			};
			classD.AddPart(new GeoShape.Part { Points = Circle(Coordinate.FromDegrees(37.5119, -122.2495), 4) });
			classD.CalcMBR();
			ushort format = GeoShape.Database.GetCurrentSerializationFormat(Airspace.ConstructorMethod);
			var serializer = new GeoShape.Database.GeoShapeSerializer(format, Airspace.ConstructorMethod, true);
			WriteTree(folder + "AirspaceB.str", format, serializer, new List<GeoShape>());
			WriteTree(folder + "AirspaceC.str", format, serializer, new List<GeoShape>());
			WriteTree(folder + "AirspaceD.str", format, serializer, new List<GeoShape> { classD });

			var restricted = new Airspace.SUA
			{
				Name = "R-2599", ID = 2599, LowAltitudeType = Airspace.AltitudeType.Surface,
				HighAltitude = Altitude.FromFeet(4000), HighAltitudeType = Airspace.AltitudeType.SpecifiedInFeetMSL,
			};
			restricted.AddPart(new GeoShape.Part { Points = new[] { Coordinate.FromDegrees(37.680, -122.190), Coordinate.FromDegrees(37.705, -122.190),
				Coordinate.FromDegrees(37.705, -122.155), Coordinate.FromDegrees(37.680, -122.155), Coordinate.FromDegrees(37.680, -122.190) } });
			restricted.CalcMBR();
			format = GeoShape.Database.GetCurrentSerializationFormat(Airspace.SUA.ConstructorMethod);
			serializer = new GeoShape.Database.GeoShapeSerializer(format, Airspace.SUA.ConstructorMethod, true);
			foreach (string type in new[] { "Warning", "MOA", "Alert", "Prohibited" })
				WriteTree(folder + type + "Airspaces.str", format, serializer, new List<GeoShape>());
			WriteTree(folder + "RestrictedAirspaces.str", format, serializer, new List<GeoShape> { restricted });
			DataFile<NavDB.SuaInfo.Header, NavDB.SuaInfo>.CreateFromData(folder + "../Sua.DB", new NavDB.SuaInfo.Header.Serializer(), NavDB.SuaInfo.DataFileFormatVersion, null,
				new List<NavDB.SuaInfo> { new NavDB.SuaInfo { ID = restricted.ID, AirspaceType = "Restricted", Name = restricted.Name, TimesOfUseText = "Continuous",
					AltitudeText = "Surface to 4000 ft MSL", ExclusionText = "", Remarks = "" } }, false);
		}

		/// <summary>A closed circle of radius nm round centre, a point every 10 degrees.</summary>
		public static Coordinate[] Circle(Coordinate centre, double nm)
		{
			var points = new Coordinate[37];
			for (int i = 0; i <= 36; i++)
				points[i] = Utilities.Geo.FindCoordinateAtDistanceAndBearing(centre, Distance.FromNauticalMiles(nm), Angle.FromDegrees(i * 10 % 360));
			return points;
		}

		/// <summary>
		/// The rivers layer's four levels (one creek from the hills south-west of PAO to the shore by PAO) and the land
		/// outline (the bay's west shore from south-east of PAO past SQL to San Mateo), lines without names as the layers read them.
		/// </summary>
		private static void _WriteRiversAndShore(string folder)
		{
			ushort format = GeoShape.Database.GetCurrentSerializationFormat(GeoShape.ConstructorMethod);
			var serializer = new GeoShape.Database.GeoShapeSerializer(format, GeoShape.ConstructorMethod, false);
			for (int level = 0; level < 4; level++)
				WriteTree(folder + "Rivers_L" + level + ".str", format, serializer, new List<GeoShape> { _Line(37.40, -122.21, 37.43, -122.17, 37.45, -122.14, 37.465, -122.11) });
			WriteTree(folder + "NALandOutline.str", format, serializer,
				new List<GeoShape> { _Line(37.42, -122.05, 37.465, -122.11, 37.49, -122.18, 37.52, -122.235, 37.56, -122.28, 37.60, -122.32) });
		}

		/// <summary>
		/// Real Plan's water blobs (RealPlan.Hydro: HB0-HB31, one a 1000 ft step), closed shapes without names: the open bay north
		/// of the ridge (east of the shore's end, south of OAK, west of R-2599) where it is beyond gliding reach of land (1 NM a
		/// 1000 ft) from the step's floor: the whole of it at HB0, 1 NM less on every side each step up, none from HB3.
		/// </summary>
		private static void _WriteWaterBlobs(string folder)
		{
			ushort format = GeoShape.Database.GetCurrentSerializationFormat(GeoShape.ConstructorMethod);
			var serializer = new GeoShape.Database.GeoShapeSerializer(format, GeoShape.ConstructorMethod, false);
			for (int step = 0; step < 32; step++)
			{
				double south = RidgeNorth + step / 60.0, north = 37.72 - step / 60.0, west = -122.31 + step / 47.5, east = -122.19 - step / 47.5;
				WriteTree(folder + "HB" + step + ".str", format, serializer, south < north && west < east
					? new List<GeoShape> { _Line(south, west, north, west, north, east, south, east, south, west) } : new List<GeoShape>());
			}
		}

		/// <summary>
		/// The roads layer's four levels (one highway along the bay's west side, south-west of PAO and west of SQL, from
		/// Mountain View to SFO) and the state boundaries (California's, one coarse closed line round the state by its
		/// coast, the Mexican border, the Colorado River and the Nevada and Oregon lines), lines without names as the
		/// roads layer, the 3D view and the states layer read them.
		/// </summary>
		private static void _WriteRoadsAndStates(string folder)
		{
			ushort format = GeoShape.Database.GetCurrentSerializationFormat(GeoShape.ConstructorMethod);
			var serializer = new GeoShape.Database.GeoShapeSerializer(format, GeoShape.ConstructorMethod, false);
			Directory.CreateDirectory(folder + "Roads");
			foreach (string level in new[] { "High", "Med", "Low", "VeryLow" })
				WriteTree(folder + "Roads/Roads_" + level + ".str", format, serializer,
					new List<GeoShape> { _Line(37.40, -122.07, 37.452, -122.125, 37.48, -122.19, 37.51, -122.258, 37.55, -122.29, 37.62, -122.39) });
			Directory.CreateDirectory(folder + "States");
			WriteTree(folder + "States/States.str", format, serializer, new List<GeoShape> { _Line(42.0, -124.2, 40.44, -124.4, 38.0, -123.0,
				37.81, -122.51, 37.46, -122.45, 36.95, -122.05, 36.6, -121.9, 34.45, -120.47, 34.0, -118.5, 32.53, -117.12, 32.72, -114.72,
				35.0, -114.63, 39.0, -120.0, 42.0, -120.0, 42.0, -124.2) });
		}

		private static GeoShape _Line(params double[] latLons)
		{
			var points = new Coordinate[latLons.Length / 2];
			for (int i = 0; i < points.Length; i++)
				points[i] = Coordinate.FromDegrees(latLons[2 * i], latLons[2 * i + 1]);
			GeoShape shape = GeoShape.ConstructorMethod();
			shape.AddPart(new GeoShape.Part { Points = points });
			shape.CalcMBR();
			return shape;
		}

		/// <summary>
		/// The obstruction database's five levels (Obstruction.Database), each with the same two towers, as its importer
		/// encodes them (MSL with the altitude error added, in 20 ft steps): a 1000 ft tower on the ridge north of PAO (7000 ft
		/// MSL) and a 200 ft one on the bay shore east of PAO; the type names (the database's own data) lead each file.
		/// </summary>
		private static void _WriteObstructions(string folder)
		{
			Obstruction.ObstructionType.ClearTypes();
			Obstruction.ObstructionType.NameList.Add("TOWER");
			var towers = new List<Obstruction>();
			foreach (var (lat, lon, agl, msl) in new[] { (37.54, -122.08, 1000, 7000), (37.468, -122.105, 200, 200) })
				towers.Add(new Obstruction(Coordinate.FromDegrees(lat, lon), 1, (ushort)Obstruction.ConvertElevationToMSLEncoded(msl + Obstruction.AltitudeTolerances[2]),
					Altitude.FromFeet(agl), Obstruction.LightingTypeCode.R, Obstruction.MarkingTypeCode.P, true, 1, 0, 2));
			var serializer = new Obstruction.Database.ObstructionSerializer();
			foreach (var level in Enum.GetNames(typeof(Obstruction.Database.DetailLevel)))
				WriteTree(folder + "Obstructions_" + level + ".STR", serializer.SerializationFormat, serializer, towers, Obstruction.Database.Instance);
		}

		/// <summary>
		/// Real Plan's ADS-B-required areas (shapes without names or altitudes), which it goes round when "ADSB Equipped" is
		/// unticked: one circle of 1.5 NM between the ridge's north-east corner and HWD, on the last leg of the PAO-HWD route
		/// round the ridge's east end (past the climb out of PAO, whose ramps check shapes by their ceilings, which these lack).
		/// </summary>
		public const double AdsbLat = 37.629, AdsbLon = -122.056, AdsbNm = 1.5;

		private static void _WriteAdsbRequired(string path)
		{
			GeoShape area = GeoShape.ConstructorMethod();
			area.AddPart(new GeoShape.Part { Points = Circle(Coordinate.FromDegrees(AdsbLat, AdsbLon), AdsbNm) });
			area.CalcMBR();
			ushort format = GeoShape.Database.GetCurrentSerializationFormat(GeoShape.ConstructorMethod);
			WriteTree(path, format, new GeoShape.Database.GeoShapeSerializer(format, GeoShape.ConstructorMethod, false), new List<GeoShape> { area });
		}

		#endregion

		#region Elevations (read by ElevationMap._AttachToDataFileReader and ElevationRegion.ReadFromStream)

		/// <summary>
		/// The elevation files of every level the code opens (0-6): one region of 256 x 256 samples, centred on the sample
		/// area, spaced as the level's reader expects (15" at level 0, doubling each level). Sectors of one height are the
		/// program's constant sectors, the others its 16-bit sectors.
		/// </summary>
		public static void WriteElevations(string folder)
		{
			Directory.CreateDirectory(folder);
			for (int level = 0; level < ElevationService.DetailLevelCount; level++)
			{
				double spacing = (1 << level) / 240.0, rad = Math.PI / 180;
				double minLat = CentreLat - 128 * spacing, minLon = CentreLon - 128 * spacing;
				var samples = new short[256, 256];
				for (int lt = 0; lt < 256; lt++)
					for (int lg = 0; lg < 256; lg++)
						samples[lt, lg] = Height(minLat + (lt + 0.5) * spacing, minLon + (lg + 0.5) * spacing);

				var constants = new List<ElevationSector.Sector_0_Bits>();
				var varied = new List<ElevationSector.Sector_16_Bits>();
				var descriptions = new List<(ElevationSector.BitCount, ushort)>();
				var data = new byte[256 * ElevationSector.Sector_16_Bits.ByteCount];
				int offset = 0;
				for (int i = 0; i < 256; i++)
				{
					int lt0 = (i >> 4) << 4, lg0 = (i & 15) << 4;
					short low = short.MaxValue, high = short.MinValue;
					for (int lt = lt0; lt < lt0 + 16; lt++)
						for (int lg = lg0; lg < lg0 + 16; lg++)
						{
							low = Math.Min(low, samples[lt, lg]);
							high = Math.Max(high, samples[lt, lg]);
						}
					if (low == high)
					{
						int index = constants.FindIndex(s => s.ConstantElevation == low);
						if (index < 0)
						{
							index = constants.Count;
							constants.Add(new ElevationSector.Sector_0_Bits(low));
						}
						descriptions.Add((ElevationSector.BitCount.Zero, (ushort)index));
					}
					else
					{
						descriptions.Add((ElevationSector.BitCount.Sixteen, (ushort)varied.Count));
						varied.Add(new ElevationSector.Sector_16_Bits(lt0, lg0, Altitude.FromFeet(low), Altitude.FromFeet(high), samples, data, ref offset));
					}
				}

				using var w = new BinaryWriter(File.Create(folder + ElevationMap.GetSavedFilename(level, false)));
				w.Write(minLat * rad); w.Write(minLon * rad); w.Write((minLat + 256 * spacing) * rad); w.Write((minLon + 256 * spacing) * rad);
				w.Write(256); w.Write(256);                   // samples: one region
				w.Write((int)w.BaseStream.Position + 4);      // where the region starts: right after this offset
				int count = 0;
				foreach (var (bits, index) in descriptions)
				{
					w.Write((byte)bits);
					w.Write(index);
					count += 3;
				}
				count += ElevationSector.Sector_0_Bits.WriteArray(constants.ToArray(), w);
				count += ElevationSector.Sector_4_Bits.WriteArray(Array.Empty<ElevationSector.Sector_4_Bits>(), w);
				count += ElevationSector.Sector_8_Bits.WriteArray(Array.Empty<ElevationSector.Sector_8_Bits>(), w);
				count += ElevationSector.Sector_16_Bits.WriteArray(varied.ToArray(), w);
				w.Write(offset); w.Write(data, 0, offset); count += 4 + offset;
				w.Write(count + 4);                           // the region's byte count, itself included
			}
		}

		#endregion

		#region Reporting stations (read by Weather.ReportingStationsKludge._LoadEntries)

		private static string _WriteReportingStations(string path)
		{
			var stations = new (string id, double lat, double lon)[] { ("PAO", 37.4611, -122.1150), ("SQL", 37.5119, -122.2495), ("HWD", 37.6589, -122.1217) };
			using var w = new BinaryWriter(File.Create(path));
			foreach (string prefix in new[] { "", "K" })
			{
				w.Write(stations.Length);
				foreach (var (id, lat, lon) in stations)
				{
					w.Write(new String5(prefix + id).EncodedValue);
					Coordinate.FromDegrees(lat, lon).SerializeBaseUnits(w);
				}
			}
			return path;
		}

		#endregion

		#region Stadium TFRs (the TFR stadium layer's tree, read as airspaces)

		/// <summary>The stadium TFRs: none in the sample (an empty tree of airspaces with names).</summary>
		private static string _WriteStadiums(string path)
		{
			ushort format = GeoShape.Database.GetCurrentSerializationFormat(Airspace.ConstructorMethod);
			return WriteTree(path, format, new GeoShape.Database.GeoShapeSerializer(format, Airspace.ConstructorMethod, true), new List<GeoShape>());
		}

		#endregion

		#region State table (read by Updating.StateMappings.ReadBinStateMappings)

		/// <summary>The state definitions (index 0 the null state, then California), no clusters, no groups.</summary>
		private static void _WriteStateTable(string folder)
		{
			Directory.CreateDirectory(folder);
			using var w = new BinaryWriter(File.Create(folder + "StatesConfig.bin"));
			w.Write(1001);
			var states = new (string id, string name, short minLt, short minLg, short maxLt, short maxLg)[]
			{
				("--", "<None>", 0, 0, 0, 0),
				("CA", "California", 32 * 60 + 30, -124 * 60 - 30, 42 * 60, -114 * 60),
			};
			w.Write((byte)states.Length);
			foreach (var (id, name, minLt, minLg, maxLt, maxLg) in states)
			{
				w.Write(id); w.Write(name);
				foreach (short minutes in new[] { minLt, minLg, maxLt, maxLg })
					w.Write(minutes);
				for (int rect = 0; rect < 2; rect++)                   // screen areas (plain, fancy) on the selection map
					foreach (short v in new short[] { 10, 200, 110, 420 })
						w.Write(v);
				for (int colour = 0; colour < 2; colour++)             // mask colours (plain, fancy)
				{
					w.Write((byte)(id == "CA" ? 200 : 0)); w.Write((byte)0); w.Write((byte)0);
				}
				w.Write((byte)0);                                      // no exclusions
			}
			w.Write((byte)0); w.Write((byte)0);                        // no clusters (either layout)
			w.Write(0);                                                // no groups
		}

		#endregion
	}
}
