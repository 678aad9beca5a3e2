// A small chart set for the sample area (the three airports near Palo Alto), in the formats the
// program reads, served the way it streams charts on a device without downloaded data
// (StreamingManager: the release file, then rel/__stream/<path> as it asks):
//   rel/RELEASE.txt                          the release folder the streaming path uses, until its expiry
//   rel/__stream/_gtj/gtj.zip, _crc.bin      the chart descriptions (vfrsec/Sec_SanFrancisco.gtj, read by
//                                            ChartInfoM.LoadFromFile) and their CRC (the program's iCRC writer)
//   rel/__stream/vfrsec/Sec_SanFrancisco/    the chart's tiles: one file a 2 x 2 block of 256-pixel JPEG tiles
//                                            per zoom level, named and indexed as TileLayer2.BitmapCache reads
//                                            them (five Int32 offsets, then the tiles); _crc.bin for the cache check
//   rel/staticdata/CompositeMaps/WacComp_US.gtj, .dat, .fil2   the VFR composite (TileLayer2's last VFR list, which
//                                            it requires): the chart's picture at a coarser scale, a local chart as
//                                            CondoFile.BinFileIndex reads it (the tiles in the .dat, the .fil2 their
//                                            keys and offsets); the program finds it where the seed puts it
//   rel/__stream/diagrams/CA/A_CA.six, A_CA-PAO.dat   PAO's airport diagram (CondoFile.SearchableIndex2.Build)
//   rel/__stream/plates/CA/P_CA.six, P_CA-PAO.dat      one PAO plate, which only an IFR licence lists
//   rel/__stream/realviews/CA/I_CA.six, I_CA-PAO.dat   PAO's RealView image, a JPEG named as ImageLayer.DecodeLatLon
//                                            reads it ("pao_<metres a pixel>_<lat><lon>", radians)
//   rel/data/Legends/VfrLegends.fil, .dat    the VFR legends as CondoFile.TextFileIndex reads them ("name,offset,
//                                            length" lines over the PNGs); the program finds them in its data
//                                            folder, where the seed (Resources/Required) puts them
// The images are drawn here from the sample's places (airports, navaids, fixes, runway ends).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using lorriRo;
using SkiaSharp;

namespace Servers
{
	public static class SampleCharts
	{
		public const string StreamFolder = "__stream/";
		public const string ChartName = "Sec_SanFrancisco";
		public const int ChartSize = 2048;                           // pixels at full size, square
		public static readonly double[] ZoomFactors = { 1, 0.5, 0.25 };
		public const string CompositeName = "WacComp_US";           // the name AppLogic's patch of the composites keeps
		public const int CompositeSize = 256;                        // an eighth of the chart's
		public static readonly double[] CompositeZoomFactors = { 1, 0.5 };
		public const double North = 37.95, West = -122.6, South = 37.15;
		// The renderer steps rows by the columns' screen size in the map's Mercator projection (TileLayer2._RenderChart):
		// the chart's pixels are square there when its longitude span is as long as its latitude span's Mercator height.
		public static readonly double East = West + (_MercatorY(North) - _MercatorY(South)) / MapProjection.R_MAJOR * MapProjection.RAD2Deg;

		private static readonly (string id, double lat, double lon)[] s_Airports =
			{ ("PAO", 37.4611, -122.1150), ("SQL", 37.5119, -122.2495), ("HWD", 37.6589, -122.1217) };
		private static readonly (string id, double lat, double lon)[] s_Navaids =
			{ ("SFO", 37.619, -122.374), ("OSI", 37.392, -122.281), ("OAK", 37.726, -122.224) };
		private static readonly (string id, double lat, double lon)[] s_Fixes =
			{ ("ARCHI", 37.490, -121.876), ("SUNOL", 37.600, -121.900), ("MENLO", 37.464, -122.154) };
		// The bay's shore, roughly, and the coast.
		private static readonly (double lat, double lon)[] s_Bay =
			{ (37.44, -122.08), (37.47, -122.13), (37.53, -122.22), (37.60, -122.30), (37.66, -122.37), (37.73, -122.38),
			  (37.81, -122.40), (37.87, -122.45), (37.95, -122.42), (37.95, -122.33), (37.80, -122.28), (37.71, -122.20),
			  (37.62, -122.14), (37.52, -122.05), (37.45, -121.97) };
		private static readonly (double lat, double lon)[] s_Ocean =
			{ (37.95, -122.6), (37.95, -122.50), (37.78, -122.51), (37.60, -122.50), (37.45, -122.44), (37.30, -122.40),
			  (37.15, -122.36), (37.15, -122.6) };

		/// <summary>Writes the charts into the data server's folder.</summary>
		public static void Write(string folder)
		{
			string rel = Path.Combine(folder, SampleData.ReleaseFolder);
			string stream = Path.Combine(rel, StreamFolder);
			// StreamingManager._GetCurrentReleasePath: "yyyy-MM-dd HH:mm" it holds until, then the folder.
			File.WriteAllText(Path.Combine(rel, "RELEASE.txt"), "2099-12-31 00:00\n" + SampleData.ReleaseFolder + "\n");
			_WriteChart(stream);
			_WriteComposite(Path.Combine(rel, "staticdata", "CompositeMaps"));
			_WriteDiagram(Path.Combine(stream, "diagrams", "CA"), "A_", "pao_apd_n_00375ad_airport diagram.pdf", "AIRPORT DIAGRAM");
			// A plate beside it, which the program lists only with an IFR licence (AirportCharts).
			_WriteDiagram(Path.Combine(stream, "plates", "CA"), "P_", "pao_iap_n_00375r31_rnav (gps) rwy 31.pdf", "RNAV (GPS) RWY 31");
			_WriteRealView(Path.Combine(stream, "realviews", "CA"));
			_WriteLegends(Path.Combine(rel, SampleData.GroupID, "Legends"));
		}

		#region The VFR chart (TileLayer2, ChartInfoM)

		private static void _WriteChart(string stream)
		{
			string tiles = Path.Combine(stream, "vfrsec", ChartName);
			Directory.CreateDirectory(tiles);
			using (var chart = _DrawChart())
			{
				for (int level = 0; level < ZoomFactors.Length; level++)
				{
					int size = (int)Math.Round(ChartSize * ZoomFactors[level]);
					using var scaled = _Scaled(chart, size);
					int count = (size + 255) / 256;
					// A cache file holds the tiles (col, row), (col, row + 1), (col + 1, row), (col + 1, row + 1)
					// of an even col and row, as BitmapCache.GetCacheFilename numbers them.
					for (int col = 0; col < count; col += 2)
						for (int row = 0; row < count; row += 2)
						{
							var parts = new List<byte[]>();
							foreach (var (c, r) in new[] { (col, row), (col, row + 1), (col + 1, row), (col + 1, row + 1) })
								parts.Add(c < count && r < count ? _Tile(scaled, c, r) : new byte[0]);
							string name = (level + 1).ToString("x") + col.ToString("x2") + row.ToString("x2");
							using var w = new BinaryWriter(File.Create(Path.Combine(tiles, name)));
							int offset = 5 * sizeof(int);
							w.Write(offset);
							foreach (var part in parts)
								w.Write(offset += part.Length);
							foreach (var part in parts)
								w.Write(part);
						}
				}
			}
			iCRC.GetStringCRC(ChartName + ChartSize).SerializeToPath(tiles);

			string gtj = _Gtj("Sec_San Francisco", ChartSize, ZoomFactors);
			string gtjFolder = Path.Combine(stream, "_gtj");
			Directory.CreateDirectory(gtjFolder);
			string zipPath = Path.Combine(gtjFolder, "gtj.zip");
			File.Delete(zipPath);
			using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
			using (var writer = new StreamWriter(zip.CreateEntry("vfrsec/" + ChartName + ".gtj").Open()))
				writer.Write(gtj);
			iCRC.GetFileCRC(zipPath).SerializeToPath(gtjFolder);
		}

		private static void _WriteComposite(string folder)
		{
			Directory.CreateDirectory(folder);
			// The tiles in the order of their keys (BinFileIndex.GetKeyValue of the renderer's names: level, column, row),
			// so the offsets rise; a last key marks the end, which gives the last tile its length (BinFileIndex.GetInfo).
			var index = new List<(uint key, int offset)>();
			using (var chart = _DrawChart())
			using (var dat = File.Create(Path.Combine(folder, CompositeName + ".dat")))
			{
				for (int level = 0; level < CompositeZoomFactors.Length; level++)
				{
					int size = (int)Math.Round(CompositeSize * CompositeZoomFactors[level]);
					using var scaled = _Scaled(chart, size);
					for (int col = 0; col < (size + 255) / 256; col++)
						for (int row = 0; row < (size + 255) / 256; row++)
						{
							index.Add((CondoFile.BinFileIndex.GetKeyValue((level + 1).ToString("x") + col.ToString("x2") + row.ToString("x2")), (int)dat.Position));
							dat.Write(_Tile(scaled, col, row));
						}
				}
				index.Add((uint.MaxValue, (int)dat.Position));
			}
			using (var fil2 = new BinaryWriter(File.Create(Path.Combine(folder, CompositeName + ".fil2"))))
			{
				fil2.Write(index.Count);
				foreach (var (key, offset) in index)
				{
					fil2.Write(key);
					fil2.Write(offset);
				}
			}
			File.WriteAllText(Path.Combine(folder, CompositeName + ".gtj"), _Gtj(CompositeName, CompositeSize, CompositeZoomFactors));
		}

		/// <summary>A chart's description, line by line as ChartInfoM.LoadFromFile reads it.</summary>
		private static string _Gtj(string name, int size, double[] zoomFactors)
		{
			return FormattableString.Invariant($"{name}\n{size}\n{size}\n{_MetersPerDegreeLat() * (North - South) / size:0.###}\n")
				+ FormattableString.Invariant($"{North}\n{West}\n{South}\n{East}\n{(North + South) / 2}\n{(West + East) / 2}\n01/01/2026\n12/31/2099\n1\n")
				+ string.Join(",", Array.ConvertAll(zoomFactors, f => f.ToString(System.Globalization.CultureInfo.InvariantCulture))) + "\n";
		}

		private static SKImage _Scaled(SKImage chart, int size)
		{
			using var surface = SKSurface.Create(new SKImageInfo(size, size, SKColorType.Rgba8888, SKAlphaType.Opaque));
			surface.Canvas.DrawImage(chart, SKRect.Create(size, size), new SKSamplingOptions(SKCubicResampler.Mitchell));
			return surface.Snapshot();
		}

		private static double _MetersPerDegreeLat() { return 1852.0 * 60; }

		private static byte[] _Tile(SKImage image, int col, int row)
		{
			using var tile = image.Subset(SKRectI.Create(col * 256, row * 256, Math.Min(256, image.Width - col * 256), Math.Min(256, image.Height - row * 256)));
			using var data = tile.Encode(SKEncodedImageFormat.Jpeg, 85);
			return data.ToArray();
		}

		private static SKPoint _Pixel(double lat, double lon)
		{
			// Columns are even steps of longitude, rows of the map's Mercator y (the renderer's tile steps).
			return new SKPoint((float)((lon - West) / (East - West) * ChartSize), (float)((_MercatorY(North) - _MercatorY(lat)) / (_MercatorY(North) - _MercatorY(South)) * ChartSize));
		}

		/// <summary>The map's Mercator y in metres (MapProjection.LatLonToMeters).</summary>
		private static double _MercatorY(double lat)
		{
			double latR = lat * MapProjection.DEG2RAD, initial = MapProjection.ECCENT * Math.Sin(latR);
			return -MapProjection.R_MAJOR * Math.Log(Math.Tan(.5 * (MapProjection.PI_2 - latR)) / Math.Pow((1.0 - initial) / (1.0 + initial), MapProjection.COM));
		}

		private static SKPath _Shape((double lat, double lon)[] points)
		{
			var path = new SKPath();
			path.MoveTo(_Pixel(points[0].lat, points[0].lon));
			for (int i = 1; i < points.Length; i++)
				path.LineTo(_Pixel(points[i].lat, points[i].lon));
			path.Close();
			return path;
		}

		private static SKImage _DrawChart()
		{
			using var surface = SKSurface.Create(new SKImageInfo(ChartSize, ChartSize, SKColorType.Rgba8888, SKAlphaType.Opaque));
			var canvas = surface.Canvas;
			canvas.Clear(new SKColor(0xF2, 0xEC, 0xD8));                         // land
			using var water = new SKPaint { Color = new SKColor(0xB8, 0xD8, 0xEC), IsAntialias = true };
			using var shore = new SKPaint { Color = new SKColor(0x40, 0x70, 0xA0), IsStroke = true, StrokeWidth = 3, IsAntialias = true };
			foreach (var shape in new[] { s_Ocean, s_Bay })
			{
				using var path = _Shape(shape);
				canvas.DrawPath(path, water);
				canvas.DrawPath(path, shore);
			}

			// The graticule: a line every 10 minutes, ticks every minute.
			using var grid = new SKPaint { Color = new SKColor(0x30, 0x30, 0x30), StrokeWidth = 2, IsAntialias = true };
			using var text = new SKPaint { Color = new SKColor(0x20, 0x20, 0x20), IsAntialias = true };
			using var font = new SKFont(SKTypeface.Default, 30);
			for (int m = (int)Math.Ceiling(South * 60); m <= North * 60; m++)
			{
				var a = _Pixel(m / 60.0, West); var b = _Pixel(m / 60.0, East);
				if (m % 10 == 0)
				{
					canvas.DrawLine(a, b, grid);
					canvas.DrawText($"{m / 60}°{m % 60:00}'N", a.X + 8, a.Y - 8, font, text);
				}
				else
					for (int n = (int)Math.Ceiling(West * 6); n <= East * 6; n++)
					{
						var p = _Pixel(m / 60.0, n / 6.0);
						canvas.DrawLine(p.X - 8, p.Y, p.X + 8, p.Y, grid);
					}
			}
			for (int m = (int)Math.Ceiling(West * 60); m <= East * 60; m++)
			{
				var a = _Pixel(North, m / 60.0); var b = _Pixel(South, m / 60.0);
				if (m % 10 == 0)
				{
					canvas.DrawLine(a, b, grid);
					canvas.DrawText($"{-m / 60}°{-m % 60:00}'W", a.X + 8, a.Y + 36, font, text);
				}
			}

			// Airports (magenta, towered ones blue on real charts: blue here), navaids, fixes.
			using var airport = new SKPaint { Color = new SKColor(0x1E, 0x4C, 0xB0), IsStroke = true, StrokeWidth = 8, IsAntialias = true };
			using var navaid = new SKPaint { Color = new SKColor(0x2A, 0x60, 0xA8), IsStroke = true, StrokeWidth = 4, IsAntialias = true };
			using var fix = new SKPaint { Color = new SKColor(0x60, 0x20, 0x60), IsStroke = true, StrokeWidth = 4, IsAntialias = true };
			using var label = new SKPaint { Color = new SKColor(0x1E, 0x4C, 0xB0), IsAntialias = true };
			using var labelFont = new SKFont(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), 40);
			foreach (var (id, lat, lon) in s_Airports)
			{
				var p = _Pixel(lat, lon);
				canvas.DrawCircle(p, 28, airport);
				canvas.DrawText(id, p.X + 40, p.Y + 14, labelFont, label);
			}
			foreach (var (id, lat, lon) in s_Navaids)
			{
				var p = _Pixel(lat, lon);
				canvas.DrawCircle(p, 60, navaid);
				canvas.DrawRect(p.X - 12, p.Y - 12, 24, 24, navaid);
				canvas.DrawText(id, p.X + 66, p.Y - 40, labelFont, label);
			}
			foreach (var (id, lat, lon) in s_Fixes)
			{
				var p = _Pixel(lat, lon);
				using var tri = new SKPath();
				tri.MoveTo(p.X, p.Y - 18); tri.LineTo(p.X + 16, p.Y + 12); tri.LineTo(p.X - 16, p.Y + 12); tri.Close();
				canvas.DrawPath(tri, fix);
				canvas.DrawText(id, p.X + 22, p.Y + 12, font, text);
			}
			canvas.DrawText("SAN FRANCISCO SECTIONAL (SAMPLE)", 40, ChartSize - 40, labelFont, text);
			return surface.Snapshot();
		}

		#endregion

		#region PAO's airport diagram, a plate and its RealView image (CondoFile.SearchableIndex2)

		private static void _WriteDiagram(string folder, string prefix, string itemName, string heading)
		{
			// Runway 13/31 as the sample's navigation data has it.
			var (lat1, lon1, lat2, lon2) = (37.4654, -122.1190, 37.4571, -122.1111);
			const int w = 1000, h = 1300;
			byte[] png;
			using (var surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Opaque)))
			{
				var canvas = surface.Canvas;
				canvas.Clear(SKColors.White);
				double cosLat = Math.Cos(lat1 * Math.PI / 180);
				double midLat = (lat1 + lat2) / 2, midLon = (lon1 + lon2) / 2;
				double scale = 700 / Math.Max(Math.Abs(lat1 - lat2), Math.Abs(lon1 - lon2) * cosLat);
				SKPoint P(double lat, double lon) => new SKPoint((float)(w / 2 + (lon - midLon) * cosLat * scale), (float)(h / 2 - (lat - midLat) * scale));
				using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
				using var runway = new SKPaint { Color = SKColors.Black, StrokeWidth = 48, IsAntialias = true };
				using var taxi = new SKPaint { Color = new SKColor(0x90, 0x90, 0x90), StrokeWidth = 20, IsAntialias = true };
				using var title = new SKFont(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), 44);
				using var font = new SKFont(SKTypeface.Default, 34);
				SKPoint a = P(lat1, lon1), b = P(lat2, lon2);
				var side = new SKPoint((b.Y - a.Y) * 0.12f, -(b.X - a.X) * 0.12f);
				canvas.DrawLine(a + side, b + side, taxi);
				canvas.DrawLine(a, b, runway);
				canvas.DrawText("13", a.X - 70, a.Y - 30, title, ink);
				canvas.DrawText("31", b.X + 20, b.Y + 60, title, ink);
				canvas.DrawText("2443 X 70", (a.X + b.X) / 2 + 40, (a.Y + b.Y) / 2, font, ink);
				canvas.DrawText("PALO ALTO (PAO)", 40, 70, title, ink);
				canvas.DrawText(heading, 40, 120, font, ink);
				canvas.DrawText("ELEV 7   TWR 118.6   GND 125.0   ATIS 135.275", 40, h - 50, font, ink);
				using var image = surface.Snapshot();
				using var data = image.Encode(SKEncodedImageFormat.Png, 100);
				png = data.ToArray();
			}
			_WriteCondo(folder, prefix, itemName, png);
		}

		private static void _WriteRealView(string folder)
		{
			// A plain picture of PAO's runway 13/31 on a disc of grass, 1.5 m a pixel on the ground, the magenta around it
			// the layer makes transparent (ImageLayer.FixTransparentColor); the name's metres a pixel are the ground's
			// over cos(lat) (ImageLayer: scale = cos(lat) * metres a pixel).
			const double lat0 = 37.4611, lon0 = -122.1150, ground = 1.5;
			const int size = 1024;
			double cosLat = Math.Cos(lat0 * Math.PI / 180), perDegree = _MetersPerDegreeLat() / ground;
			SKPoint P(double lat, double lon) => new SKPoint((float)(size / 2 + (lon - lon0) * cosLat * perDegree), (float)(size / 2 - (lat - lat0) * perDegree));
			byte[] jpeg;
			using (var surface = SKSurface.Create(new SKImageInfo(size, size, SKColorType.Rgba8888, SKAlphaType.Opaque)))
			{
				var canvas = surface.Canvas;
				canvas.Clear(new SKColor(0xFF, 0x00, 0xFF));
				using var grass = new SKPaint { Color = new SKColor(0x6E, 0x8C, 0x50), IsAntialias = true };
				canvas.DrawCircle(size / 2, size / 2, size / 2 - 16, grass);
				using var runway = new SKPaint { Color = new SKColor(0x50, 0x50, 0x50), StrokeWidth = (float)(70 * 0.3048 / ground), IsAntialias = true };
				using var ink = new SKPaint { Color = SKColors.White, IsAntialias = true };
				using var font = new SKFont(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), 40);
				canvas.DrawLine(P(37.4654, -122.1190), P(37.4571, -122.1111), runway);
				canvas.DrawText("PAO REALVIEW (SAMPLE)", 240, 200, font, ink);
				using var image = surface.Snapshot();
				using var data = image.Encode(SKEncodedImageFormat.Jpeg, 100);
				jpeg = data.ToArray();
			}
			string Radians(double degrees) => (degrees < 0 ? "0" : "1") + Math.Abs(degrees * Math.PI / 180).ToString("0.0000000", System.Globalization.CultureInfo.InvariantCulture).Replace(".", "");
			_WriteCondo(folder, "I_", FormattableString.Invariant($"pao_{ground / cosLat:0.####}_") + Radians(lat0) + Radians(lon0), jpeg);
		}

		private static void _WriteCondo(string folder, string prefix, string itemName, byte[] bytes)
		{
			var header = new CondoFile.SearchableIndex2.DatHeader
			{
				FormatVersion = CondoFile.SearchableIndex2.FormatVersion, DataVersion = new String5("1"),
				StartDate = new CoarseDate(2026, 1, 1), ExpirationDate = new CoarseDate(2099, 12, 31),
			};
			var pao = new CondoFile.SearchableIndex2.AirportEntry
			{
				AirportCode = new String5("PAO"),
				// A chart's name as the chart lists parse it (Charts.FileSet.PopulateFromFilename): airport, type, flag, FAA name, title.
				DataItems = new[] { new CondoFile.SearchableIndex2.DataItemEntry { Name = itemName, Data = bytes } },
			};
			Directory.CreateDirectory(folder);
			CondoFile.SearchableIndex2.Build(header.DataVersion, folder, "CA", prefix, header, new List<CondoFile.SearchableIndex2.AirportEntry> { pao });
		}

		#endregion

		#region Legends (CondoFile.TextFileIndex)

		private static void _WriteLegends(string folder)
		{
			Directory.CreateDirectory(folder);
			// The chart's own legend, and the one all sectionals share (a key of up to 8 letters).
			var legends = new List<(string name, byte[] png)>
			{
				(ChartName + " - Airports", _Legend("AIRPORTS", ("Towered airport", 0), ("Non-towered airport", 1), ("VOR / VORTAC", 2), ("Fix", 3))),
				("Sec - Airspace", _Legend("AIRSPACE", ("Class B", 4), ("Class C", 5), ("Class D", 6))),
			};
			var index = new StringBuilder();
			using (var dat = File.Create(Path.Combine(folder, "VfrLegends.dat")))
				foreach (var (name, png) in legends)
				{
					index.Append(name + ".png," + dat.Position + "," + png.Length + "\n");
					dat.Write(png);
				}
			File.WriteAllText(Path.Combine(folder, "VfrLegends.fil"), index.ToString());
		}

		private static byte[] _Legend(string heading, params (string text, int symbol)[] rows)
		{
			int w = 900, h = 140 + rows.Length * 110;
			using var surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Opaque));
			var canvas = surface.Canvas;
			canvas.Clear(SKColors.White);
			using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
			using var blue = new SKPaint { Color = new SKColor(0x1E, 0x4C, 0xB0), IsStroke = true, StrokeWidth = 6, IsAntialias = true };
			using var magenta = new SKPaint { Color = new SKColor(0xB0, 0x20, 0x90), IsStroke = true, StrokeWidth = 6, IsAntialias = true };
			using var purple = new SKPaint { Color = new SKColor(0x60, 0x20, 0x60), IsStroke = true, StrokeWidth = 6, IsAntialias = true };
			using var title = new SKFont(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), 48);
			using var font = new SKFont(SKTypeface.Default, 38);
			canvas.DrawText(heading, 40, 80, title, ink);
			for (int i = 0; i < rows.Length; i++)
			{
				float y = 170 + i * 110;
				var paint = rows[i].symbol == 1 || rows[i].symbol >= 5 ? magenta : rows[i].symbol == 3 ? purple : blue;
				switch (rows[i].symbol)
				{
					case 0: case 1: canvas.DrawCircle(100, y - 12, 26, paint); break;
					case 2: canvas.DrawCircle(100, y - 12, 36, paint); canvas.DrawRect(90, y - 22, 20, 20, paint); break;
					case 3: canvas.DrawLine(80, y + 8, 100, y - 36, paint); canvas.DrawLine(100, y - 36, 120, y + 8, paint); canvas.DrawLine(80, y + 8, 120, y + 8, paint); break;
					default: canvas.DrawLine(50, y - 12, 150, y - 12, paint); break;
				}
				canvas.DrawText(rows[i].text, 200, y, font, ink);
			}
			using var image = surface.Snapshot();
			using var data = image.Encode(SKEncodedImageFormat.Png, 100);
			return data.ToArray();
		}

		#endregion
	}
}
