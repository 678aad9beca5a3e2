// The sample's weather, NOTAMs, winds aloft, radar and FBO / fuel-price data, written with the
// program's own parsers and writers (its METAR and TAF parsers, its data-file writer, its fuel-price
// packer, the sector-tree layout its reader reads), timed from the moment it is written, in the
// weather folder (wx/) where the program's weather update (Updating/Updater.cs) and its layers
// fetch them through Get.aspx:
//   wx/WxData/{weather|fboinfo|airportnotams}version.txt   the versions the updater compares
//   wx/wxdata/weather.zip         Metars.DB, TAF.DB, winds.str, tfrs.str, METs.bin and weatherversion.txt  -> wxdata/weather/
//   wx/wxdata/fboinfo.zip         FBO.DB, FuelPrices.DB, FuelPrices_{100LL|JetA}_<level>.STR, fboinfoversion.txt
//   wx/wxdata/airportnotams.zip   AirportNotams.DB and airportnotamsversion.txt
//   wx/wxdata/Winds/index.txt     the winds-aloft index, and Conus.zip with one region file (*.WindDB)
//   wx/wxdata/Clouds/index.txt    the cloud-forecast index, and Conus.zip with one region file (*.CloudDB)
//   wx/wxdata/Radar/imageindex.txt and Radar/Conus/Conus_<yyyyMMdd_HHmm>.pix.zip: one radar frame
//   wx/metars.txt, wx/tafs.txt    the raw reports (the METAR feed and the filing service read them)
// METARs and TAFs for PAO and SQL (VFR) and HWD (IFR), a TFR over Moffett Field, an AIRMET for IFR over HWD, NOTAMs for PAO, FBOs at PAO and SQL.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using lorriRo;
using lorriRo.Adsb;
using lorriRo.Data;

namespace Servers
{
	public static class SampleWeather
	{
		private static readonly (string icao, double lat, double lon)[] s_Stations =
		{
			("KPAO", 37.4611, -122.1150), ("KSQL", 37.5119, -122.2495), ("KHWD", 37.6589, -122.1217),
		};

		/// <summary>Writes the weather part of the sample into folder (the data server's folder).</summary>
		public static void Write(string folder)
		{
			DateTime now = DateTime.UtcNow;
			string version = now.ToString("yyyyMMddHHmm");
			string wx = Path.Combine(folder, SampleData.WeatherFolder);
			string wxdata = Path.Combine(wx, "wxdata");
			string work = Directory.CreateTempSubdirectory("samplewx").FullName + "/";
			Directory.CreateDirectory(Path.Combine(wx, "WxData"));
			Directory.CreateDirectory(wxdata);
			try
			{
				DateTime obs = new DateTime(now.Year, now.Month, now.Day, now.Hour, 53, 0, DateTimeKind.Utc).AddHours(now.Minute < 53 ? -1 : 0);
				string t = obs.ToString("ddHHmm") + "Z";
				var metars = new[]
				{
					"KPAO " + t + " 32008KT 10SM FEW030 18/08 A3002",
					"KSQL " + t + " 30010KT 10SM SCT045 17/07 A3001",
					"KHWD " + t + " 27005KT 2SM BR OVC006 14/12 A3000",
				};
				DateTime from = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
				string issued = from.ToString("ddHH") + "30Z " + from.ToString("ddHH") + "/" + from.AddHours(24).ToString("ddHH");
				string fm1 = " FM" + from.AddHours(6).ToString("ddHH") + "00", fm2 = " FM" + from.AddHours(14).ToString("ddHH") + "00";
				var tafs = new[]
				{
					"TAF KPAO " + issued + " 32008KT P6SM FEW030" + fm1 + " 30012KT P6SM SCT025" + fm2 + " VRB03KT 5SM BR BKN012",
					"TAF KSQL " + issued + " 30010KT P6SM SCT045" + fm1 + " 29012KT P6SM SCT030" + fm2 + " VRB03KT 4SM BR OVC009",
					"TAF KHWD " + issued + " 27005KT 2SM BR OVC006" + fm1 + " 28010KT 4SM HZ BKN010" + fm2 + " 27008KT P6SM SCT020",
				};
				File.WriteAllLines(Path.Combine(wx, "metars.txt"), metars);
				File.WriteAllLines(Path.Combine(wx, "tafs.txt"), tafs);

				_Zip(Path.Combine(wxdata, "weather.zip"), _WriteMets(_WriteTfrs(_WriteWeather(work + "weather/", Path.Combine(folder, SampleData.ReleaseFolder, SampleData.GroupID, "Airports4H.DB"), metars, tafs, version), now), now));
				_Zip(Path.Combine(wxdata, "fboinfo.zip"), _WriteFbo(work + "fboinfo/", version));
				_Zip(Path.Combine(wxdata, "airportnotams.zip"), _WriteNotams(work + "airportnotams/", now, version));
				foreach (string type in new[] { "weather", "fboinfo", "airportnotams" })
					File.WriteAllText(Path.Combine(wx, "WxData", type + "version.txt"), version + "\n");

				_WriteWinds(Path.Combine(wxdata, "Winds"), work + "winds/", from);
				_WriteClouds(Path.Combine(wxdata, "Clouds"), work + "clouds/", from);
				_WriteRadar(Path.Combine(wxdata, "Radar"), work + "radar/", obs);
			}
			finally
			{
				Directory.Delete(work, true);
			}
		}

		/// <summary>Zips the files of dir (flat) into zipPath.</summary>
		private static void _Zip(string zipPath, string dir)
		{
			File.Delete(zipPath);
			using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
			foreach (string file in Directory.GetFiles(dir))
				zip.CreateEntryFromFile(file, Path.GetFileName(file));
		}

		#region METARs and TAFs (Weather.Metar.Parse, Weather.Taf.Parser, Metars.DB / TAF.DB)

		private static string _WriteWeather(string dir, string airportsPath, string[] metars, string[] tafs, string version)
		{
			Directory.CreateDirectory(dir);
			// The TAF parser finds each station's place in the reporting-stations table of the
			// data folder (Weather.ReportingStationsKludge); the table for these three stations
			// is written beside the files for the parse only.
			string oldDataDir = Constants.DataDir;
			string stations = dir + "stations/";
			Directory.CreateDirectory(stations);
			using (var w = new BinaryWriter(File.Create(stations + "WeatherReportingStations.bin")))
			{
				foreach (int length in new[] { 3, 4 })
				{
					w.Write(s_Stations.Length);
					foreach (var (icao, lat, lon) in s_Stations)
					{
						w.Write(new String5(length == 4 ? icao : icao.Substring(1)).EncodedValue);
						Coordinate.FromDegrees(lat, lon).SerializeBaseUnits(w);
					}
				}
			}
			Constants.DataDir = stations;
			// The METAR details read the airport (its elevation): the sample's airports, opened for the parse.
			var airports = (Airport.DataFile, Airport.DataFilePath);
			Airport.DataFile = null;
			Airport.DataFilePath = airportsPath;
			Airport.Initialize(true);
			try
			{
				var metarItems = new List<Weather.Metar>();
				for (int i = 0; i < metars.Length; i++)
				{
					var metar = new Weather.Metar();
					if (!metar.Parse(metars[i]))
						throw new InvalidOperationException("METAR not parsed: " + metars[i]);
					metar.ParseDetails();
					metar.Location = Coordinate.FromDegrees(s_Stations[i].lat, s_Stations[i].lon);
					metar.LOD = 5;                                              // shown at every zoom the layer searches
					metarItems.Add(metar);
				}
				DataFile<Weather.Metar.Stub, Weather.Metar>.CreateFromData(dir + "Metars.DB", new Weather.Metar.Stub.Serializer(), Weather.Metar.DataFileFormatVersion, null, metarItems, false);

				var parser = new Weather.Taf.Parser();
				var tafItems = new List<Weather.Taf>();
				foreach (string text in tafs)
				{
					var taf = parser.Parse(text) ?? throw new InvalidOperationException("TAF not parsed: " + text);
					taf.PostedDate_UTC = Time.CoarseUtcNow;
					tafItems.Add(taf);
				}
				DataFile<Weather.Taf.Stub, Weather.Taf>.CreateFromData(dir + "TAF.DB", new Weather.Taf.Stub.Serializer(), Weather.Taf.DataFileFormatVersion, null, tafItems, false, -1);
			}
			finally
			{
				Constants.DataDir = oldDataDir;
				(Airport.DataFile, Airport.DataFilePath) = airports;
				Directory.Delete(stations, true);
			}
			// The winds-aloft forecasts of two stations, as the forecast text gives them (3000 ft up to 39000 ft).
			var windsParser = new Weather.WindsAloft.Parser();
			var winds = new List<Weather.WindsAloft>();
			foreach (var (text, lat, lon) in new[] { ("SFO 3525 1935+12 2545+06 2655-01 2765-14 2775-26 277941 278052 278761", 37.619, -122.375),
				("SJC 3420 2030+13 2440+07 2650-01 2760-14 2770-26 277541 278052 278561", 37.363, -121.929) })
			{
				var w = windsParser.ParseFromWeb(text, Time.UtcNow);
				w.Location = Coordinate.FromDegrees(lat, lon);
				winds.Add(w);
			}
			var serializer = new Weather.WindsAloft.SectorSerializer();
			SampleGeography.WriteTree(dir + "winds.str", serializer.SerializationFormat, serializer, winds);
			File.WriteAllText(dir + "weatherversion.txt", version + "\n");
			return dir;
		}

		#endregion

		#region TFRs (Airspace.TFR, tfrs.str: the TFR layer's tree, its dates read by Airspace.TFR.ParseDatesIfNeeded)

		/// <summary>
		/// One TFR, a 3 NM circle round Moffett Field (south-east of PAO, clear of the PAO-SQL, PAO-HWD and SQL-HWD
		/// lines), surface to 3000 ft, active from the start of the day the sample is written to the end of the next.
		/// </summary>
		private static string _WriteTfrs(string dir, DateTime now)
		{
			var tfr = new Airspace.TFR
			{
				Name = "FDC " + now.Year % 10 + "/1234 ZOA CA MOFFETT FIELD", ID = 1234, LowAltitudeType = Airspace.AltitudeType.Surface,
				HighAltitude = Altitude.FromFeet(3000), HighAltitudeType = Airspace.AltitudeType.SpecifiedInFeetMSL,
				Active = FormattableString.Invariant($"{now.Date:MM/dd/yy HH:mm}Z - {now.Date.AddDays(2):MM/dd/yy HH:mm}Z"),    // "MM/DD/YY HH" at 0 and 18
			};
			tfr.AddPart(new GeoShape.Part { Points = SampleGeography.Circle(Coordinate.FromDegrees(37.4161, -122.0491), 3) });
			tfr.CalcMBR();
			ushort format = GeoShape.Database.GetCurrentSerializationFormat(Airspace.TFR.ConstructorMethod);
			SampleGeography.WriteTree(dir + "tfrs.str", format, new GeoShape.Database.GeoShapeSerializer(format, Airspace.TFR.ConstructorMethod, true), new List<GeoShape> { tfr });
			return dir;
		}

		#endregion

		#region AIRMET/SIGMETs (MET.MetShape, METs.bin: MET.Suas.SaveMets, read by MET.Suas.LoadMets)

		/// <summary>
		/// One AIRMET for IFR, a box of about 11 by 10 NM round HWD (north of SQL, PAO and the TFR), surface to 8000 ft,
		/// valid as the TFR is, from the start of the day the sample is written to the end of the next.
		/// </summary>
		private static string _WriteMets(string dir, DateTime now)
		{
			var met = new MET.MetShape
			{
				ID = 1, MetClass = MET.ClassTypes.IFR, Condition = "IFR", MinMSL = Altitude.FromFeet(0), MaxMSL = Altitude.FromFeet(8000),
				StartTime = new CoarseDate(now.Date), EndTime = new CoarseDate(now.Date.AddDays(2)),
				RawText = System.Text.Encoding.ASCII.GetBytes("AIRMET SIERRA FOR IFR VALID UNTIL " + now.Date.AddDays(2).ToString("ddHHmm") + "Z\nAIRMET IFR...CA\nCIG BLW 010/VIS BLW 3SM BR."),
			};
			met.AddPart(new GeoShape.Part { Points = new[] { Coordinate.FromDegrees(37.75, -122.22), Coordinate.FromDegrees(37.75, -122.02),
				Coordinate.FromDegrees(37.57, -122.02), Coordinate.FromDegrees(37.57, -122.22), Coordinate.FromDegrees(37.75, -122.22) } });
			met.CalcMBR();
			MET.Suas.SaveMets(dir + "METs.bin", new List<MET.MetShape> { met });
			return dir;
		}

		#endregion

		#region Airport NOTAMs (AirportNOTAM.AptNotamList, AirportNotams.DB)

		private static string _WriteNotams(string dir, DateTime now, string version)
		{
			Directory.CreateDirectory(dir);
			var pao = new AirportNOTAM.AptNotamList { AirportID = "KPAO" };
			foreach (var (id, text) in new[]
			{
				("!PAO " + now.ToString("MM") + "/012", "PAO RWY 13/31 CLSD 0400-1300 DLY"),
				("!PAO " + now.ToString("MM") + "/015", "PAO TWY Z CLSD BTN TWY C AND RWY 31"),
				("!PAO " + now.ToString("MM") + "/019", "PAO OBST CRANE (ASN 2026-AWP-1234) 37-27-30N 122-06-50W 180FT AGL FLAGGED AND LGTD"),
			})
				pao.Notams.Add(new AirportNOTAM.AptNotam { airportCode = "KPAO", NotamID = id, NotamText = text, CreatedDate = now.AddDays(-2), UpdateDate = now.AddDays(-1) });
			DataFile<AirportNOTAM.AptNotamHeader, AirportNOTAM.AptNotamList>.CreateFromData(dir + "AirportNotams.DB", new AirportNOTAM.AptNotamHeader.Serializer(), AirportNOTAM.DataFileFormatVersion, null,
				new List<AirportNOTAM.AptNotamList> { pao }, true);
			File.WriteAllText(dir + "airportnotamsversion.txt", version + "\n");
			return dir;
		}

		#endregion

		#region FBOs and fuel prices (FBO.Info, FBO.FuelPriceHeader.AddPriceToData, FBO.MapData's sector trees)

		private static FBO.Info _Fbo(string airport, string name, string phone, string brand, byte rating50)
		{
			return new FBO.Info
			{
				AirportID = airport, FBOCompanyName = name, FBOManager = "", FBOPhoneNumber = phone, Unicom = "122.950", Arinc = "",
				FBORating50 = rating50, FuelBrand = brand, PilotLounge = true, Restrooms = true, Tiedown = true, Hangars = true, CourtesyCar = true,
			};
		}

		private static string _WriteFbo(string dir, string version)
		{
			Directory.CreateDirectory(dir);
			var pao = _Fbo("PAO", "Rossi Aircraft", "650-555-0123", "Phillips 66", 40);
			pao.AppendFBO(_Fbo("PAO", "Palo Alto Self Serve", "650-555-0145", "Shell", 30));
			var sql = _Fbo("SQL", "Rabbit Aviation", "650-555-0167", "Chevron", 35);
			DataFile<FBO.Header, FBO.Info>.CreateFromData(dir + "FBO.DB", new FBO.Header.Serializer(), FBO.DataFileFormatVersion, new FBO.Info.FboCustomData(),
				new List<FBO.Info> { pao, sql }, false);

			// The prices of each FBO, in cents, in the order of the airport's FBO chain.
			var prices = new[]
			{
				("PAO", 37.4611, -122.1150, new[] { new FBO.FuelPrice { TypesAvailable = FBO.FuelType.Full100LL | FBO.FuelType.FullJETA, Full100LL = 789, FullJETA = 712 },
				                                   new FBO.FuelPrice { TypesAvailable = FBO.FuelType.Self100LL, Self100LL = 699 } }),
				("SQL", 37.5119, -122.2495, new[] { new FBO.FuelPrice { TypesAvailable = FBO.FuelType.Full100LL | FBO.FuelType.FullJETA, Full100LL = 815, FullJETA = 735, AdditionalDaysOld = 3 } }),
			};
			var headers = new List<FBO.FuelPriceHeader>();
			foreach (var (airport, _, _, list) in prices)
				headers.Add(FBO.FuelPriceHeader.AddPriceToData(NavDB.StaticString.ConvertString4ToUint32(airport), new List<FBO.FuelPrice>(list)));
			DataFile<FBO.FuelPriceHeader, FBO.FuelPriceHeader>.CreateFromData(dir + "FuelPrices.DB", new FBO.FuelPriceHeader.Serializer(), FBO.FuelPrice.DataFileFormatVersion, new FBO.FuelPriceHeader.PriceData(), headers, false);

			// The map's price trees: each airport's lowest price of the fuel, ranked cheapest first.
			foreach (string fuel in new[] { "100LL", "JetA" })
			{
				var shown = new List<FBO.DisplayedPrice>();
				foreach (var (airport, lat, lon, list) in prices)
				{
					int best = int.MaxValue;
					foreach (var p in list)
						foreach (int cents in fuel == "JetA" ? new int[] { p.FullJETA, p.SelfJETA } : new int[] { p.Full100LL, p.Self100LL })
							if (cents > 0 && cents < best)
								best = cents;
					if (best != int.MaxValue)
						shown.Add(new FBO.DisplayedPrice { _AirportID = NavDB.StaticString.ConvertString4ToUint32(airport), Price = best, Location = Coordinate.FromDegrees(lat, lon) });
				}
				shown.Sort((a, b) => a.Price.CompareTo(b.Price));
				for (int i = 0; i < shown.Count; i++)
				{
					var p = shown[i];
					p.Ranking = i == 0 ? 0 : 2;
					shown[i] = p;
				}
				var serializer = new FBO.MapData.DisplayedPriceSerializer();
				foreach (FBO.MapData.DetailLevel level in Enum.GetValues(typeof(FBO.MapData.DetailLevel)))
					SampleGeography.WriteTree(dir + "FuelPrices_" + fuel + "_" + level + ".STR", serializer.SerializationFormat, serializer, shown);
			}
			File.WriteAllText(dir + "fboinfoversion.txt", version + "\n");
			return dir;
		}

		#endregion

		#region Winds aloft (Winds.Database: index.txt and a zip of region files, as Winds.Region reads them)

		private static void _WriteWinds(string serverDir, string dir, DateTime stamp)
		{
			Directory.CreateDirectory(serverDir);
			Directory.CreateDirectory(dir);
			// One region 36N-39N, 124W-121W, a cell every quarter degree; forecasts every 3 hours
			// for a day: a northerly at 3000 ft, a southerly at 6000 ft, westerlies above, stronger
			// with height.
			int[] hours = { 0, 3, 6, 9, 12, 15, 18, 21, 24 };
			int[] levels = { 3000, 6000, 9000, 12000, 18000, 24000 };
			int[] from = { 350, 190, 250, 260, 270, 270 };
			int[] knots = { 25, 35, 45, 55, 65, 75 };
			var res = Coordinate1.FromDegrees(0.25);
			const short n = 13;
			using (var w = new BinaryWriter(File.Create(dir + "Conus_36N124W3X3.WindDB")))
			{
				w.Write(Winds.Region.NewestDataFormat); w.Write(Winds.Region.OldestCompatDataFormat);
				w.Write(stamp.Ticks);
				w.Write(Coordinate1.FromDegrees(36.0).BaseUnits); w.Write(Coordinate1.FromDegrees(-124.0).BaseUnits); w.Write(res.BaseUnits);
				w.Write(n); w.Write(n);
				w.Write((byte)hours.Length);
				foreach (int h in hours) w.Write((sbyte)h);
				w.Write((byte)levels.Length);
				foreach (int ft in levels) w.Write((ushort)ft);
				foreach (int h in hours)
					for (int a = 0; a < levels.Length; a++)
						for (int cell = 0; cell < n * n; cell++)
						{
							w.Write((byte)Math.Round((from[a] + h) % 360 * 256.0 / 360.0));    // veering a degree an hour
							w.Write((byte)knots[a]);
						}
			}
			_Zip(Path.Combine(serverDir, "Conus.zip"), dir);
			File.WriteAllText(Path.Combine(serverDir, "index.txt"), "2001\n" + stamp.ToString("yyyyMMddHH") + "\n1\nConus:ALWAYS\n");
		}

		#endregion

		#region Cloud forecast (Clouds.Database: index.txt and a zip of region files, as Clouds.Region reads them)

		private static void _WriteClouds(string serverDir, string dir, DateTime stamp)
		{
			Directory.CreateDirectory(serverDir);
			Directory.CreateDirectory(dir);
			// One region 36N-39N, 124W-120W, a cell every quarter degree; forecasts every 3 hours
			// for a day: few clouds, 10 miles, but an overcast at 600 ft and 2 miles of mist within
			// about 20 nm of HWD, drifting a cell east every 3 hours.
			int[] hours = { 0, 3, 6, 9, 12, 15, 18, 21, 24 };
			var area = new GeoRectangle(Coordinate.FromDegrees(36.0, -124.0), Coordinate.FromDegrees(39.0, -120.0));
			var res = Coordinate1.FromDegrees(0.25);
			const int nLt = 13, nLg = 17;
			byte ceiling600 = (byte)Array.FindIndex(Clouds.Region.CeilingByteToFt, ft => ft >= 600), ceilingNone = 255;
			using (var w = new BinaryWriter(File.Create(dir + "Conus_36N124W4X3.CloudDB")))
			{
				Clouds.Region.SerializeHeader(w, stamp, hours.Length);
				for (int i = 0; i < hours.Length; i++)
					new Clouds.MetaData { Coverage = area, CenterCoord = Coordinate.FromDegrees(37.5, -122.0), Resolution = res, HoursAhead = (byte)hours[i],
						DataStartPosition = i * nLt * nLg * Clouds.Cloud.SerializedByteSize }.Serialize(w);
				for (int i = 0; i < hours.Length; i++)
					for (int lt = 0; lt < nLt; lt++)
						for (int lg = 0; lg < nLg; lg++)
						{
							double dLat = 36.0 + lt * 0.25 - 37.6589, dLon = (-124.0 + lg * 0.25 - (-122.1217 + i * 0.25)) * 0.79;
							bool deck = dLat * dLat + dLon * dLon < 0.35 * 0.35;
							var cloud = new Clouds.Cloud { VisibilityMeters = deck ? 3200 : 16000, _cloudCeiling = deck ? ceiling600 : ceilingNone, TotalCoverage = deck ? 100 : 10 };
							if (deck)
								foreach (int layer in new[] { 14, 15 })
									cloud.SetLayerValue(layer, new Clouds.CloudLayerEntry { _Coverage256 = 0b1110_0000 });
							cloud.Serialize(w);
						}
			}
			_Zip(Path.Combine(serverDir, "Conus.zip"), dir);
			File.WriteAllText(Path.Combine(serverDir, "index.txt"), "1001\n" + stamp.ToString("yyyyMMddHH") + "\n1\nConus:ALWAYS\n");
		}

		#endregion

		#region Radar (Radar.Client's imageindex.txt, Radar.BinImage's run-length .pix frame)

		private static void _WriteRadar(string serverDir, string dir, DateTime frameTime)
		{
			string suffix = frameTime.ToString("yyyyMMdd_HHmm");
			Directory.CreateDirectory(Path.Combine(serverDir, "Conus"));
			Directory.CreateDirectory(dir);
			// The frame covers 36N-39N, 124W-120W at 400 x 300 pixels: clear but for a storm
			// cell of rings (green, yellow, red) south-east of Palo Alto.
			const int width = 400, height = 300;
			double minLat = 36.0, maxLat = 39.0, minLon = -124.0, maxLon = -120.0;
			int cx = (int)((-121.95 - minLon) / (maxLon - minLon) * width), cy = (int)((maxLat - 37.30) / (maxLat - minLat) * height);
			int[] palette = { 0, _Palette(0x00, 0xC0, 0x00), _Palette(0xFF, 0xE0, 0x00), _Palette(0xE0, 0x00, 0x00) };
			var buffer = new List<byte>();
			int runIndex = -1, runLength = 0;
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					double d = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy) * 1.5);
					int index = d < 8 ? 3 : d < 16 ? 2 : d < 28 ? 1 : 0;
					if (index == runIndex && runLength < 256)
						runLength++;
					else
					{
						if (runLength > 0) { buffer.Add((byte)(runLength - 1)); buffer.Add((byte)runIndex); }
						runIndex = index; runLength = 1;
					}
				}
			buffer.Add((byte)(runLength - 1)); buffer.Add((byte)runIndex);
			string file = "Conus_" + suffix + ".pix";
			using (var w = new BinaryWriter(File.Create(dir + file)))
			{
				w.Write(Radar.BinImage.FormatVersion);
				w.Write(width); w.Write(height);
				w.Write(palette.Length);
				foreach (int argb in palette) w.Write(argb);
				w.Write(buffer.Count);
				w.Write(buffer.ToArray());
			}
			_Zip(Path.Combine(serverDir, "Conus", file + ".zip"), dir);
			File.WriteAllText(Path.Combine(serverDir, "imageindex.txt"),
				FormattableString.Invariant($"1\nConus|1.0|{minLat},{minLon}|{maxLat},{maxLon}|{suffix},|\n"));
		}

		/// <summary>A palette entry as BinImage reads it: ARGB (Radar.Color32: blue in the low byte, then green, red, alpha).</summary>
		private static int _Palette(int red, int green, int blue)
		{
			return new Radar.Color32 { Alpha = 0xFF, Red = (byte)red, Green = (byte)green, Blue = (byte)blue }.ARGB;
		}

		#endregion
	}
}
