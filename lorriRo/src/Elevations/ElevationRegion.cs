/*
 * Holds terrain elevations for one square region of a gridded elevation database: 256 by 256
 * samples split into 16 by 16 sectors of 16 by 16 samples each, with each sector stored at 0, 4, 8
 * or 16 bits. ReadFromStream must run before any lookup, because it fills the sector descriptions,
 * the four per-width sector arrays and the DataBytes buffer that sectors read from. A sector
 * description maps a sector position to a bit width and an index into the array of that width.
 * Lookups turn a region-relative sample index into a sector and an offset inside it. They remember
 * the last sector used, so runs of nearby lookups skip the description step.
 */
using System;
using System.IO;
using System.Linq;


namespace lorriRo.Elevations
{
	/// <summary>
	/// Pairs the number of rows along latitude with the number of columns along longitude of a
	/// grid.
	/// </summary>
	[Serializable]
	public struct GeoAreaArraySize
	{
		public int	LatitudeDimension, LongitudeDimension;
		
		public GeoAreaArraySize (int latitudeDimension, int longitudeDimension)
		{
			LatitudeDimension = latitudeDimension;
			LongitudeDimension = longitudeDimension;
		}
		
		public override string ToString ()
		{
			return "Size[" + LatitudeDimension + ", " + LongitudeDimension + "]";
		}
	}
	
	/// <summary>
	/// A row and column position in a sample grid, latitude first.
	/// </summary>
	[Serializable]
	public struct GeoCoordIndex
	{
		public int	LatitudeIndex, LongitudeIndex;
		
		public GeoCoordIndex (int latitudeIndex, int longitudeIndex)
		{
			LatitudeIndex = latitudeIndex;
			LongitudeIndex = longitudeIndex;
		}
		
		public override string ToString ()
		{
			return "CoordIndex[" + LatitudeIndex + ", " + LongitudeIndex + "]";
			
		}
	}
	
	/// <summary>
	/// Square grid of regions whose side is a power of two; for example a shift of 3 gives 8 by 8
	/// slots, all null until regions are assigned.
	/// </summary>
	public class ElevationSuperRegion
	{
		public ElevationRegion[,]	Regions;
		
		public ElevationSuperRegion (int dimensionBitShift)
		{
			int size = 1 << dimensionBitShift;
			
			Regions = new ElevationRegion[size, size];
		}
	}
	
	public class ElevationRegion
	{
		public int LatitudeRegionIndex {
			get;
			private set;
		}
		
		public int LongitudeRegionIndex {
			get;
			private set;
		}
		
		public GeoRect CoverageArea {
			get;
			private set;
		}
		
		/// <summary>
		/// Region-relative index zero maps here: each region index is shifted left by 8, so region
		/// (3, 5) starts at sample (768, 1280).
		/// </summary>
		public GeoCoordIndex MinCoordinateIndex {
			get;
			private set;
		}
		
		/// <summary>
		/// Inclusive last sample, 255 past the minimum, so (1023, 1535) for region (3, 5).
		/// </summary>
		public GeoCoordIndex MaxCoordinateIndex {
			get;
			private set;
		}
		
		/// <summary>
		/// Indexed [latitude sector, longitude sector], each from 0 to 15; filled by
		/// ReadFromStream.
		/// </summary>
		public ElevationSectorDescription[,]	SectorDescriptions;
		
		internal ElevationSector.Sector_0_Bits[]	Sectors_0_Bits;
		internal ElevationSector.Sector_4_Bits[]	Sectors_4_Bits;
		internal ElevationSector.Sector_8_Bits[]	Sectors_8_Bits;
		internal ElevationSector.Sector_16_Bits[]	Sectors_16_Bits;
		
		/// <summary>
		/// Sample bytes shared by all sectors of the region; every GetElevation call is handed this
		/// buffer.
		/// </summary>
		internal byte[]	DataBytes;

		internal Time	LastAccessTime;
		
		public int SerializedByteLength {
			get;
			private set;
		}
		
		/// <summary>
		/// A region sample index splits into 4 high bits for the sector and 4 low bits within it, 8
		/// bits in all: 256 samples and 16 sectors per side.
		/// </summary>
		public const int	RegionToSectorIndexBitShift = 4;	// 16 per region
		public const int	RegionSectorDimension = 1 << RegionToSectorIndexBitShift;
		public const int	SampleIndexBitShift = 8;
		public const int	RegionSampleDimension = 1 << SampleIndexBitShift;
		public const int	RegionSampleIndexMask = RegionSampleDimension - 1;
		
		static private byte[]	s_MemoryStream;
		
		/// <summary>
		/// Reads 256 three-byte descriptions in row-major order, then the four sector arrays, then
		/// a length-prefixed byte block, tallying the expected byte size as it goes. The tally
		/// assumes a 4-byte count before each array and 2, 12, 12 and 8 bytes per 0, 4, 8 and 16
		/// bit sector. It is checked against a trailing count stored after the data, and the tally
		/// is returned.
		/// </summary>
		internal int	ReadFromStream (System.IO.BinaryReader reader)
		{
			int	ct = 0;
			
			for (int ltSector = 0; ltSector < RegionSectorDimension; ltSector++)
				for (int lgSector = 0; lgSector < RegionSectorDimension; lgSector++)
				{
					ElevationSector.BitCount	bitCount = (ElevationSector.BitCount)reader.ReadByte ();
					ushort						sectorIndex = reader.ReadUInt16 ();
					
					ElevationSectorDescription	desc = new ElevationSectorDescription (bitCount, sectorIndex);
					
					SectorDescriptions[ltSector, lgSector] = desc;
					ct+= 3;
				}
			
			// Read in the sectors, one type at a time.
			Sectors_0_Bits = ElevationSector.Sector_0_Bits.ReadArray (reader);
			Sectors_4_Bits = ElevationSector.Sector_4_Bits.ReadArray (reader);
			Sectors_8_Bits = ElevationSector.Sector_8_Bits.ReadArray (reader);
			Sectors_16_Bits = ElevationSector.Sector_16_Bits.ReadArray (reader);
			
			ct+= 4 + Sectors_0_Bits.Length * (2);
			ct+= 4 + Sectors_4_Bits.Length * (3 * 4);
			ct+= 4 + Sectors_8_Bits.Length * (3 * 4);
			ct+= 4 + Sectors_16_Bits.Length * (2 * 4);
			
			// Read the data bytes array.
			int byteCount = reader.ReadInt32 ();
			DataBytes = reader.ReadBytes (byteCount);
			
			ct+= 4 + byteCount;
			
			// Read the trailing byte count.
			int trailingByteCount = reader.ReadInt32 ();
			
			ct+= 4;
			
			// On a mismatch the data read so far is kept. Only the first detection persists the
			// corrupted flag, and the user is prompted only if a map is being rendered, after a 2
			// second delay.
			if (ct != trailingByteCount)
			{
				Log.ErrorLimited ("ElevationRegion.ReadFromStream() - byte count mismatch!  Data is corrupted.  You may need to recompile the Elevation Map files: {0} != {1}, {2}", ct, trailingByteCount, this);
				
				if (ElevationMap.DataCorruptionDetected == false)
				{
					ElevationMap.DataCorruptionDetected = true;
					CurrentState.PersistentState2.IsGeographicDatabaseCorrupted = true;
					CurrentState.PersistentState2.Save ();
			
					if (CurrentState.AviationMap.RenderGisMapCount > 0)
					{
						Platform.Instance.ExecuteDelayedAction (Time.FromSeconds (2), () =>
						{
							if (iMessageBox.ShowModal ((IForm)null, "The terrain elevation database on this device appears to be corrupted.  Please 'Check for Updates' to re-download this database again.\n\nIf you are connected to WiFi or high speed internet, you can do this now.  Would you like to do this now?", "Terrain Elevation Database Corrupted", iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
							{
								UI.Instance.SelectUpdates ();
							}
						});
					}
				}
			}
			
			return (ct);
		}
		
		public override string ToString ()
		{
			return "Region[" + CoverageArea + ", (" + LatitudeRegionIndex + ", " + LongitudeRegionIndex + ")]";
		}
				
		/// <summary>
		/// Both start at int.MinValue so no real sector index matches them, and the first lookup
		/// always loads a sector.
		/// </summary>
		private int _lastLtSectorIndex = int.MinValue, _lastLgSectorIndex = int.MinValue;
		
		public ElevationRegion (ElevationMap map, int ltRegionIndex, int lgRegionIndex)
		{
			LatitudeRegionIndex = ltRegionIndex;
			LongitudeRegionIndex = lgRegionIndex;
			
			this.MinCoordinateIndex = new GeoCoordIndex (LatitudeRegionIndex << SampleIndexBitShift, LongitudeRegionIndex << SampleIndexBitShift);
			this.MaxCoordinateIndex = new GeoCoordIndex (MinCoordinateIndex.LatitudeIndex + RegionSampleDimension - 1, MinCoordinateIndex.LongitudeIndex + RegionSampleDimension - 1);
			
			// Each corner is the database minimum plus sample index times spacing, so the max
			// corner is the last sample itself, not one spacing past it.
			GeoCoordinate	minRelativeCoord = new GeoCoordinate (map.HeightSampleSpacing.Latitude * MinCoordinateIndex.LatitudeIndex, map.HeightSampleSpacing.Longitude * MinCoordinateIndex.LongitudeIndex);	
			GeoCoordinate	minCoordinate = map.DatabaseCoverageArea.MinCoordinate + minRelativeCoord;
			
			GeoCoordinate	maxRelativeCoord = new GeoCoordinate (map.HeightSampleSpacing.Latitude * MaxCoordinateIndex.LatitudeIndex, map.HeightSampleSpacing.Longitude * MaxCoordinateIndex.LongitudeIndex);	
			GeoCoordinate	maxCoordinate = map.DatabaseCoverageArea.MinCoordinate + maxRelativeCoord;
			
			this.CoverageArea = new GeoRect (minCoordinate, maxCoordinate);
						
			SectorDescriptions = new ElevationSectorDescription[RegionSectorDimension, RegionSectorDimension];
			
			LastAccessTime = Time.ApplicationTime;
		}
		
		public short GetElevationAtRelativeIndex (GeoCoordIndex relativeCoordIndex)
		{
			return (GetElevationAtRelativeIndex (relativeCoordIndex.LatitudeIndex, relativeCoordIndex.LongitudeIndex));
		}
		
		/// <summary>
		/// Indices are relative to the region, 0 to 255, and are not masked. Example (37, 200):
		/// sector (2, 12), offset (5, 8).
		/// </summary>
		public short GetElevationAtRelativeIndex (int ltIndex, int lgIndex)
		{
			int		ltSectorIndex = ltIndex >> RegionToSectorIndexBitShift, ltSectorIndexRemainder = ltIndex & (RegionSectorDimension - 1);
			int		lgSectorIndex = lgIndex >> RegionToSectorIndexBitShift, lgSectorIndexRemainder = lgIndex & (RegionSectorDimension - 1);
		
			if ((ltSectorIndex == _lastLtSectorIndex) && (lgSectorIndex == _lastLgSectorIndex))
			{
				// The hit and miss counters are static, so they total across all regions.
				_sectorCacheHits++;
				
				// Same sector, just get the elevation from the cached sector.
				return (_lastSector.GetElevation (ltSectorIndexRemainder, lgSectorIndexRemainder, DataBytes));
			}
			
			_sectorCacheMisses++;
			
			// We need to access a different sector than the last access, first we must get the sector instance.
			_SetLastSector (ltSectorIndex, lgSectorIndex);
			
			// Then get the elevation from the new sector instance.
			return (_lastSector.GetElevation (ltSectorIndexRemainder, lgSectorIndexRemainder, DataBytes));
		}
				
		/// <summary>
		/// The array must be at least 256 by 256. Sector (i, j) fills rows 16i to 16i+15 and
		/// columns 16j to 16j+15, reading each sector directly without touching the last-sector
		/// cache.
		/// </summary>
		public void FillElevationsForEntireCoverage (short[,] elevations)
		{
			int	baseLtIndex = 0;
			
			// For each sector in this region...
			for (int ltSectorIndex = 0; ltSectorIndex < RegionSectorDimension; ltSectorIndex++)
			{
				int	baseLgIndex = 0;
				
				for (int lgSectorIndex = 0; lgSectorIndex < RegionSectorDimension; lgSectorIndex++)
				{
					
					ElevationSectorDescription	sectorDescription = SectorDescriptions[ltSectorIndex, lgSectorIndex];
					ElevationSector.ISector		sector;
					
					// Any bit count other than Four, Eight or Zero is read from the 16-bit array,
					// the same selection _SetLastSector makes.
					if (sectorDescription.BitCount == ElevationSector.BitCount.Four)
						sector = Sectors_4_Bits[sectorDescription.SectorIndex];
					else if (sectorDescription.BitCount == ElevationSector.BitCount.Eight)
						sector = Sectors_8_Bits[sectorDescription.SectorIndex];
					else if (sectorDescription.BitCount == ElevationSector.BitCount.Zero)
						sector = Sectors_0_Bits[sectorDescription.SectorIndex];
					else
						sector = Sectors_16_Bits[sectorDescription.SectorIndex];
				
					int	baseIndex = baseLtIndex;
					
					for (int ltIndex = 0; ltIndex < RegionSectorDimension; ltIndex++)
					{
						int	curLgBaseIndex = baseLgIndex;
						
						for (int lgIndex = 0; lgIndex < RegionSectorDimension; lgIndex++)
						{
							elevations[baseIndex, curLgBaseIndex++] = sector.GetElevation (ltIndex, lgIndex, DataBytes);
						}
						
						baseIndex++;
					}
					
					baseLgIndex+= RegionSectorDimension;
				}
			
				baseLtIndex+= RegionSectorDimension;
			}
			
		}
		
		public ElevationSector.ISector GetSectorAtRelativeIndex (int ltIndex, int lgIndex)
		{
			// Unlike GetElevationAtRelativeIndex, only the low 8 bits count here, so an index of
			// 1000 becomes 232 and falls in sector 14.
			int		ltSectorIndex = (ltIndex & RegionSampleIndexMask) >> RegionToSectorIndexBitShift;
			int		lgSectorIndex = (lgIndex & RegionSampleIndexMask) >> RegionToSectorIndexBitShift;
			
			if ((ltSectorIndex != _lastLtSectorIndex) || (lgSectorIndex != _lastLgSectorIndex))
			{
				// We need to access a different sector than the last access, first we must get the sector instance.
				_SetLastSector (ltSectorIndex, lgSectorIndex);
			}
			
			return (_lastSector);
		}
		
		private ElevationSector.ISector	_lastSector;
		
		/// <summary>
		/// Updates the cached position and sector together; both lookup methods rely on the two
		/// matching.
		/// </summary>
		private void _SetLastSector (int ltSectorIndex, int lgSectorIndex)
		{
			_lastLtSectorIndex = ltSectorIndex;
			_lastLgSectorIndex = lgSectorIndex;
			
			ElevationSectorDescription	sectorDescription = SectorDescriptions[ltSectorIndex, lgSectorIndex];
			
			if (sectorDescription.BitCount == ElevationSector.BitCount.Four)
				_lastSector = Sectors_4_Bits[sectorDescription.SectorIndex];
			else if (sectorDescription.BitCount == ElevationSector.BitCount.Eight)
				_lastSector = Sectors_8_Bits[sectorDescription.SectorIndex];
			else if (sectorDescription.BitCount == ElevationSector.BitCount.Zero)	// Constant
				_lastSector = Sectors_0_Bits[sectorDescription.SectorIndex];
			else
				_lastSector = Sectors_16_Bits[sectorDescription.SectorIndex];
		}
		
		static private int	_sectorCacheHits = 0, _sectorCacheMisses = 0;

		/// <summary>
		/// Returns zero before ReadFromStream has set DataBytes. Otherwise it sums the byte block
		/// and per-sector sizes of 8, 12, 12 and 4 bytes for 16, 8, 4 and 0 bits.
		/// </summary>
		public int GetSizeInBytes ()
		{
			if (DataBytes == null)
				return (0);
			
			return (this.DataBytes.Length + 8 * Sectors_16_Bits.Length + 12 * Sectors_8_Bits.Length + 12 * Sectors_4_Bits.Length + 4 * this.Sectors_0_Bits.Length);
		}
	}
	
	/// <summary>
	/// Locates one sector: BitCount picks the sector array and SectorIndex the entry in it.
	/// </summary>
	public struct ElevationSectorDescription
	{
		public ElevationSector.BitCount BitCount;
		public ushort SectorIndex;
		
		public ElevationSectorDescription (ElevationSector.BitCount bitCount, ushort sectorIndex)
		{
			BitCount = bitCount;
			SectorIndex = sectorIndex;
		}
		
		public override string ToString ()
		{
			return "Sector[" + BitCount + " bits, " + SectorIndex + "]";
		}
		
	}
}
