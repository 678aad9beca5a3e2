using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace lorriRo
{
	public partial class Winds
	{
		/// <summary>
		/// The layout of one region's forecast: its grid, its forecast hours and its altitude levels.
		/// </summary>
		public class MetaData
		{
			public Coordinate1 MinLatitude;
			public Coordinate1 MinLongitude;
			public Coordinate1 Resolution;
			public int NLt;
			public int NLg;

			/// <summary>Hours of each forecast slice after the database time stamp, ascending.</summary>
			public List<int> RelativeHoursAhead { get; } = new List<int>();
			/// <summary>The altitude levels, in feet, ascending.</summary>
			public List<int> AltitudesFeet { get; } = new List<int>();

			/// <summary>The index of the altitude level nearest to feet.</summary>
			public int FindAltIndex(int feet)
			{
				int best = 0;
				for (int i = 1; i < AltitudesFeet.Count; i++)
				{
					if (Math.Abs(AltitudesFeet[i] - feet) < Math.Abs(AltitudesFeet[best] - feet))
						best = i;
				}
				return best;
			}

			/// <summary>The index of the forecast slice nearest to hoursAhead (hours after the database time stamp).</summary>
			public int FindClosestTimeIndexRelativeToLocalUTC(int hoursAhead)
			{
				int best = 0;
				for (int i = 1; i < RelativeHoursAhead.Count; i++)
				{
					if (Math.Abs(RelativeHoursAhead[i] - hoursAhead) < Math.Abs(RelativeHoursAhead[best] - hoursAhead))
						best = i;
				}
				return best;
			}

			/// <summary>
			/// Reads the layout: grid origin and resolution (Coordinate1 base units), grid size, the
			/// forecast hours (signed bytes) and the altitude levels (feet, unsigned 16 bits).
			/// </summary>
			public static MetaData Deserialize(BinaryReader reader)
			{
				var m = new MetaData();
				m.MinLatitude = Coordinate1.FromBaseUnits(reader.ReadInt32());
				m.MinLongitude = Coordinate1.FromBaseUnits(reader.ReadInt32());
				m.Resolution = Coordinate1.FromBaseUnits(reader.ReadInt32());
				m.NLt = reader.ReadInt16();
				m.NLg = reader.ReadInt16();
				int times = reader.ReadByte();
				for (int i = 0; i < times; i++)
					m.RelativeHoursAhead.Add(reader.ReadSByte());
				int alts = reader.ReadByte();
				for (int i = 0; i < alts; i++)
					m.AltitudesFeet.Add(reader.ReadUInt16());
				return m;
			}
		}

		/// <summary>
		/// One downloaded region file (*.WindDB, named like "30N100W10X10.WindDB" after its area).
		/// After a header (format, compatible format, database time in UTC ticks) and the MetaData,
		/// it holds one grid per forecast hour and altitude level, hour by hour, level by level,
		/// row by row from the south-west: 2 bytes a cell, the direction in 360/256 degree steps
		/// and the speed in knots (255 = no data). The whole file is read into memory; the cache is
		/// the grid of one hour and level.
		/// </summary>
		public class Region : IDisposable
		{
			public const int NewestDataFormat = 2001;
			public const int OldestCompatDataFormat = 2001;
			private const int BytesPerRecord = 2;

			public string Filename;
			public string Filepath;
			public GeoRectangle Area;
			public DateTime DbDateTimeUTC = DateTime.MinValue;
			public MetaData MetaData { get; private set; }
			public bool IsCorrupted { get; private set; }

			private byte[] _data;
			private int _gridBytes;
			private int _cacheOffset = -1;
			private int _cacheTimeIndex = int.MinValue;
			private int _cacheAltIndex = int.MinValue;

			public Region(string filepath)
			{
				Filepath = filepath;
				Filename = Path.GetFileName(filepath);
				try
				{
					using (var reader = new BinaryReader(new FileStream(filepath, FileMode.Open, FileAccess.Read)))
					{
						int format = reader.ReadInt32();
						int formatCompat = reader.ReadInt32();
						if (formatCompat > NewestDataFormat || formatCompat < OldestCompatDataFormat)
						{
							Log.ErrorLimited("Winds.Region - not compatible format: {0}/{1} vs. {2}", format, formatCompat, NewestDataFormat);
							IsCorrupted = true;
							return;
						}
						DbDateTimeUTC = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
						MetaData = MetaData.Deserialize(reader);
						_gridBytes = BytesPerRecord * MetaData.NLt * MetaData.NLg;
						int expected = _gridBytes * MetaData.RelativeHoursAhead.Count * MetaData.AltitudesFeet.Count;
						_data = reader.ReadBytes(expected);
						if (_data.Length != expected || MetaData.AltitudesFeet.Count == 0 || MetaData.RelativeHoursAhead.Count == 0
							|| MetaData.Resolution.BaseUnits <= 0 || MetaData.NLt <= 0 || MetaData.NLg <= 0)
						{
							Log.ErrorLimited("Winds.Region - short or empty file: {0}, {1} != {2}", Filename, _data.Length, expected);
							IsCorrupted = true;
							return;
						}
					}
					if (!_FilenameToGeorect(Filename, out Area))
						Area = new GeoRectangle(new Coordinate(MetaData.MinLatitude, MetaData.MinLongitude),
							new Coordinate(Coordinate1.FromBaseUnits(MetaData.MinLatitude.BaseUnits + MetaData.Resolution.BaseUnits * (MetaData.NLt - 1)),
								Coordinate1.FromBaseUnits(MetaData.MinLongitude.BaseUnits + MetaData.Resolution.BaseUnits * (MetaData.NLg - 1))));
				}
				catch (Exception e)
				{
					Log.Error("Winds.Region() - failed: {0}, {1}", filepath, e);
					IsCorrupted = true;
				}
			}

			public override string ToString()
			{
				return $"WindsRegion[{Filename}]";
			}

			public void Dispose()
			{
				_data = null;
			}

			private static bool _FilenameToGeorect(string filename, out GeoRectangle area)
			{
				area = GeoRectangle.Null;
				Match match = Regex.Match(filename.ToUpper(), @"(?<lat>\d+)(?<latNS>N|S)(?<lon>\d+)(?<lonEW>E|W)(?<width>\d+)X(?<height>\d+).*");
				if (!match.Success)
					return false;
				int lat = int.Parse(match.Groups["lat"].Value);
				if (match.Groups["latNS"].Value == "S") lat = -lat;
				int lon = int.Parse(match.Groups["lon"].Value);
				if (match.Groups["lonEW"].Value == "W") lon = -lon;
				int width = int.Parse(match.Groups["width"].Value);
				int height = int.Parse(match.Groups["height"].Value);
				area = new GeoRectangle(Coordinate.FromDegrees(lat, lon), Coordinate.FromDegrees(lat + height, lon + width));
				return true;
			}

			/// <summary>The grid cell nearest to loc (may lie outside the grid).</summary>
			public void FindLatLonIndex(ref Coordinate loc, out short ltIndex, out short lgIndex)
			{
				double inv = 1.0 / MetaData.Resolution.BaseUnits;
				ltIndex = (short)Math.Round((loc.Latitude.BaseUnits - MetaData.MinLatitude.BaseUnits) * inv);
				lgIndex = (short)Math.Round((loc.Longitude.BaseUnits - MetaData.MinLongitude.BaseUnits) * inv);
			}

			/// <summary>Makes the grid of forecast slice timeIndex at the level nearest to altitude the cached one.</summary>
			public bool EnsureCache(int timeIndex, Altitude altitude)
			{
				if (_data == null || MetaData == null)
					return false;
				int altIndex = MetaData.FindAltIndex(altitude.Feet);
				if (timeIndex == _cacheTimeIndex && altIndex == _cacheAltIndex)
					return true;
				_LoadCache(timeIndex, altitude);
				return _cacheOffset >= 0;
			}

			public void _LoadCache(int timeIndex, Altitude altitude)
			{
				int altIndex = MetaData.FindAltIndex(altitude.Feet);
				if (timeIndex < 0 || timeIndex >= MetaData.RelativeHoursAhead.Count)
				{
					_cacheOffset = -1;
					return;
				}
				_cacheTimeIndex = timeIndex;
				_cacheAltIndex = altIndex;
				_cacheOffset = _gridBytes * (timeIndex * MetaData.AltitudesFeet.Count + altIndex);
			}

			/// <summary>The wind of a grid cell of the cached grid; Wind.Null outside the grid or without a cache.</summary>
			public Wind GetData_Fast(short ltIndex, short lgIndex)
			{
				return _GetCell(_cacheOffset, ltIndex, lgIndex);
			}

			private Wind _GetCell(int gridOffset, int ltIndex, int lgIndex)
			{
				if (gridOffset < 0 || ltIndex < 0 || lgIndex < 0 || ltIndex >= MetaData.NLt || lgIndex >= MetaData.NLg)
					return Wind.Null;
				int pos = gridOffset + (ltIndex * MetaData.NLg + lgIndex) * BytesPerRecord;
				return new Wind(_data[pos], _data[pos + 1]);
			}

			/// <summary>
			/// The wind at loc and altitude for forecast slice timeIndex: the nearest grid cell, with
			/// the wind taken linearly (as a vector) between the two levels around altitude. Below the
			/// lowest or above the highest level that level's wind is used.
			/// </summary>
			public Wind GetData(int timeIndex, Altitude altitude, Coordinate loc)
			{
				if (_data == null || timeIndex < 0 || timeIndex >= MetaData.RelativeHoursAhead.Count)
					return Wind.Null;
				FindLatLonIndex(ref loc, out short lt, out short lg);
				return _GetInterpolated(timeIndex, altitude.Feet, lt, lg);
			}

			/// <summary>Like GetData, but from the nearest grid cell within 2 cells that has data.</summary>
			public Wind GetNearData(int timeIndex, Altitude altitude, Coordinate loc)
			{
				if (_data == null || timeIndex < 0 || timeIndex >= MetaData.RelativeHoursAhead.Count)
					return Wind.Null;
				FindLatLonIndex(ref loc, out short lt, out short lg);
				for (int ring = 0; ring <= 2; ring++)
				{
					for (int dLt = -ring; dLt <= ring; dLt++)
					{
						for (int dLg = -ring; dLg <= ring; dLg++)
						{
							if (Math.Max(Math.Abs(dLt), Math.Abs(dLg)) != ring)
								continue;
							var wind = _GetInterpolated(timeIndex, altitude.Feet, lt + dLt, lg + dLg);
							if (!wind.IsNull)
								return wind;
						}
					}
				}
				return Wind.Null;
			}

			private Wind _GetInterpolated(int timeIndex, int feet, int lt, int lg)
			{
				var alts = MetaData.AltitudesFeet;
				int timeBase = timeIndex * alts.Count;
				if (feet <= alts[0])
					return _GetCell(_gridBytes * timeBase, lt, lg);
				if (feet >= alts[alts.Count - 1])
					return _GetCell(_gridBytes * (timeBase + alts.Count - 1), lt, lg);
				int upper = 1;
				while (alts[upper] < feet)
					upper++;
				var lowWind = _GetCell(_gridBytes * (timeBase + upper - 1), lt, lg);
				var highWind = _GetCell(_gridBytes * (timeBase + upper), lt, lg);
				if (lowWind.IsNull || highWind.IsNull)
					return lowWind.IsNull ? highWind : lowWind;
				double ratio = (double)(feet - alts[upper - 1]) / (alts[upper] - alts[upper - 1]);
				// Blown-toward components of each wind, mixed by the ratio.
				double lowRad = lowWind.Direction.Degrees360D * Math.PI / 180.0;
				double highRad = highWind.Direction.Degrees360D * Math.PI / 180.0;
				double east = -((1 - ratio) * lowWind.EncodedSpeed * Math.Sin(lowRad) + ratio * highWind.EncodedSpeed * Math.Sin(highRad));
				double north = -((1 - ratio) * lowWind.EncodedSpeed * Math.Cos(lowRad) + ratio * highWind.EncodedSpeed * Math.Cos(highRad));
				return new Wind((float)east, (float)north, 1);
			}
		}
	}
}
