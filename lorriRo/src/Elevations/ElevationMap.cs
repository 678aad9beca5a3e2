using lorriRo.Data;

namespace lorriRo.Elevations;

/*
 * Key Dependencies:
 * ElevationRating.cs
 * ElevationSector.cs
 * ElevationRegion.cs
 * ElevationSuperRegion.cs
 */

/// <summary>
/// An elevation profile that enables querying elevations for x1, y1 : x2, y2 areas. (The two coordinates are the southwest and northeast corners.)
/// </summary>
public partial class ElevationMap : BaseElevationMap, IElevationMap, IFileResourceUser
{
	public static bool DataCorruptionDetected = false;


	public static Altitude RequiredElevationResolution = Altitude.FromFeet(50);

	/// <summary>
	/// Indexed by level of detail, so the level must be in 0..6; a larger value throws
	/// IndexOutOfRangeException in the constructor.
	/// </summary>
	private static int[] s_SuperRegionDimensionBitShifts = new int[] { 3, 2, 1, 0, 0, 0, 0 };
	/// <summary>
	/// Longitude grid dimension is always twice this value. Example: level 4 gives a 4 x 8
	/// super-region grid of single regions.
	/// </summary>
	private static int[] s_SuperRegionGridLtDimensions = new int[] { 8, 8, 8, 8, 4, 2, 1 };
	private static int DuplicateReads = 0, CacheHits = 0, CacheMisses = 0;
	public static int LoadRegionCount = 0;
	private static string s_DataFolder;
	public static string DataFolder
	{
		get
		{
			if (s_DataFolder == null)
			{
                if (Constants.StaticDataDir == null)
                {
                    try
                    {
						throw new Exception("ElevationMap.DataFolder.Get() - called before StaticDataDir was initialized.");
                    }
                    catch(Exception e)
                    {
						Log.Error("ElevationMap.DataFolder.Get() - called too soon: {0}", e);
                    }
                }
				s_DataFolder = Constants.StaticDataDir + "Elevations/";
            }
			return s_DataFolder;
		}
	}

	/// <summary>
	/// One entry per level of detail, so DoesDataFileExist accepts levels 0..9 only. A missing file
	/// is not checked again until DoesNotExistUntil passes.
	/// </summary>
	private static (Time DoesNotExistUntil, bool Exists, int LogLimit)[] s_DataFilesFound = new (Time DoesNotExistUntil, bool Exists, int LogLimit)[10];

	private System.IO.FileStream _dataFile;
	private System.IO.BinaryReader _dataReader;

	private int _superRegionDimensionBitShift;
	private int
		_superRegionDimension,
		_superRegionSubIndexMask,
		_superRegionGridLtDimension,
		_superRegionGridLgDimension,
		_superRegionSampleIndexBitShift;


	// SuperRegions (008x016)
	internal ElevationSuperRegion[,] SuperRegions;
	private System.Drawing.Size SuperRegionsDim;
	/// <summary>Byte offset in the data file of each region (256 x 256 sample points)</summary>
	internal int[,] RegionByteOffsetInDataFile;
	private System.Drawing.Size RegionByteOffsetInDataFileDim;
	private ByteCount _totalBytesLoaded;

	/// <summary>
	/// Gets the size of the full-coverage region array in which each element represents a 256 * 256 block of elevation samples.
	/// </summary>
	public GeoAreaArraySize FullCoverageRegionArraySize
	{
		get;
		private set;
	}

	/// <summary>
	/// Starts at Int32.MinValue so the first lookup can never match the one-entry cache in
	/// _GetElevation.
	/// </summary>
	private int _lastLtIndex = Int32.MinValue;
	private int _lastLgIndex = Int32.MinValue;
	private int _lastLtSuperIndex = Int32.MinValue;
	private int _lastLgSuperIndex = Int32.MinValue;
	private int _lastLtRegionIndex = Int32.MinValue;
	private int _lastLgRegionIndex = Int32.MinValue;
	/// <summary>
	/// Holds the elevation returned for _lastLtIndex/_lastLgIndex, so repeated reads of the same
	/// sample skip the region lookup.
	/// </summary>
	private Altitude _lastAltitude;
	private ElevationRegion _lastRegion;
	/// <summary>
	/// Thread and reason of the last change to _lastRegion, recorded by _OnSetLastRegion,
	/// _OnClearLastRegion and _SetLastRegion.
	/// </summary>
	System.Threading.Thread _lastRegionThread;
	private string _lastRegionReason;
	public FileResource DataFile;

	/// <summary>
	/// Derives the super-region grid from the level of detail. Example: level 0 has shift 3, so
	/// each super region holds 8 x 8 regions, the grid is 8 x 16 super regions, and the
	/// sample-to-super-region shift is 8 + 3 = 11.
	/// </summary>
	private ElevationMap(int levelOfDetail, bool isFiltered)
		: base(levelOfDetail, isFiltered)
	{
		_superRegionDimensionBitShift = s_SuperRegionDimensionBitShifts[levelOfDetail];
		_superRegionDimension = 1 << _superRegionDimensionBitShift;
		_superRegionSubIndexMask = _superRegionDimension - 1;
		_superRegionGridLtDimension = s_SuperRegionGridLtDimensions[levelOfDetail];
		_superRegionGridLgDimension = 2 * _superRegionGridLtDimension;
		_superRegionSampleIndexBitShift = 8 + _superRegionDimensionBitShift;
	}

	public void Dispose()
	{
		try
		{
			if (DataFile != null)
			{
				DataFile.RemoveUser(this);
			}
			IsDisposed = true;
		}
		catch
		{
		}
	}

	public bool IsDisposed { get; private set; }

	public override string ToString()
	{
		return "ElevationMap["
			+ (LevelOfDetail == 0 ? "Hi-Res" : "Lo-Res#" + LevelOfDetail.ToString())
			+ ", " + (IsFiltered ? "Filtered" : "Non-Filtered")
			+ ", " + DatabaseCoverageArea.ToString()
			+ "]";
	}


	/// <summary>
	/// Gets the total memory usage of all the elevation data in the map
	/// </summary>
	public ByteCount TotalBytesLoaded
	{
		get { return _totalBytesLoaded; }
	}



	/// <summary>
	/// Removes all elevation regions that have not been used since the specified time.
	/// </summary>
	public ByteCount CleanCache(Time timeThreshold)
	{
		ByteCount totalDataBytesLoaded = default(ByteCount);
		int totalRegionsLoaded = 0;
		Lock.Execute(DataLock, "ElevMap.CleanCache", delegate
		{
			for (int ltIndex = 0; ltIndex < _superRegionGridLtDimension; ltIndex++)
			{
				for (int lgIndex = 0; lgIndex < _superRegionGridLgDimension; lgIndex++)
				{
					ElevationSuperRegion superRegion = SuperRegions[ltIndex, lgIndex];
					if (superRegion != null)
					{
						int superRegionRegionCount = 0;
						for (int subLtIndex = 0; subLtIndex < _superRegionDimension; subLtIndex++)
						{
							for (int subLgIndex = 0; subLgIndex < _superRegionDimension; subLgIndex++)
							{
								ElevationRegion region = superRegion.Regions[subLtIndex, subLgIndex];
								if (region != null)
								{
									if (region.LastAccessTime < timeThreshold)
									{
										superRegion.Regions[subLtIndex, subLgIndex] = null;
									}
									else
									{
										superRegionRegionCount++;
										totalDataBytesLoaded.Bytes += region.DataBytes.Length;
									}
								}
							}
						}
						totalRegionsLoaded += superRegionRegionCount;
					}
				}
			}
		}, 300);
		_totalBytesLoaded = totalDataBytesLoaded;
		TotalRegionsLoaded = totalRegionsLoaded;
		return TotalBytesLoaded;
	}

	/// <summary>
	/// The number of elevation regions (0.25 x 0.25 degree chunks) currently loaded to the database.
	/// </summary>
	public int TotalRegionsLoaded
	{
		get;
		private set;
	}


	public Altitude GetElevation_NoLock_16(Coordinate coord)
	{
		int ltBaseUnits = coord.Latitude.BaseUnits - _MinCoordLtBaseUnits;
		int lgBaseUnits = coord.Longitude.BaseUnits - _MinCoordLgBaseUnits;
		// Offsets are taken from the coverage minimum, so a negative offset means south or west of
		// the coverage and a value at or past the maximum means north or east of it.
		if ((ltBaseUnits < 0) || (ltBaseUnits >= _MaxLtBaseUnits) || (lgBaseUnits < 0) || (lgBaseUnits >= _MaxLgBaseUnits))
		{
			Log.WarnLimited("Coordinate is out of scope!: {0}, Max:({1}, {2}), LOD={3}, Filtered={4}",
				coord, _MaxLtBaseUnits, _MaxLgBaseUnits, LevelOfDetail, IsFiltered);
			return Altitude.Zero;
		}


		Altitude elevation = _GetElevation(ltBaseUnits, lgBaseUnits);
		// Rounds up to a multiple of 16 feet: (f + 15) >> 4 << 4. Example: 1001 becomes 1008 and
		// 1008 stays 1008. Negative values also round toward +infinity because the shift is
		// arithmetic.
		elevation.Feet = (elevation.Feet + 15) >> 4 << 4;

		// This narrower range is applied after rounding; values outside it read as 0 feet, as in
		// _GetElevationFromIndex.
		if ((elevation.Feet > 30000) || (elevation.Feet < -1400))
		{
			elevation.Feet = 0;
		}

		
		return elevation;
	}

	/// <summary>
	/// Caller must hold DataLock; this reads and writes the per-map cache fields without locking.
	/// </summary>
	public Altitude GetElevation_NoLock(Coordinate coord)
	{
		int ltBaseUnits = coord.Latitude.BaseUnits - _MinCoordLtBaseUnits;
		int lgBaseUnits = coord.Longitude.BaseUnits - _MinCoordLgBaseUnits;
		if ((ltBaseUnits < 0) || (ltBaseUnits >= _MaxLtBaseUnits) || (lgBaseUnits < 0) || (lgBaseUnits >= _MaxLgBaseUnits))
		{
			Log.WarnLimited("Coordinate is out of scope!: {0}, Max:({1}, {2}), LOD={3}, Filtered={4}",
				coord, _MaxLtBaseUnits, _MaxLgBaseUnits, LevelOfDetail, IsFiltered);
				return Altitude.Zero;
		}

		return _GetElevation(ltBaseUnits, lgBaseUnits);
	}


	public override Altitude GetElevation(Coordinate coord)
	{
		Altitude alt = Altitude.Zero;
		lock (DataLock)
		{
			alt = GetElevation_NoLock(coord);
		}
		return alt;
	}

	public Altitude GetElevation_16(Coordinate coord)
	{
		Altitude alt = Altitude.Zero;
		lock (DataLock)
		{
			alt = GetElevation_NoLock_16(coord);
		}
		return alt;
	}


	/// <summary>
	/// For more optimized processing of sectorized elevation profile checking, where coords are gathered relatively sequentially along longitudinal lines.
	/// This is useful when ElevationMap.RequiredElevationResolution (and respective LOD) is quite high.
	/// </summary>
	internal Int16 _GetNextLgElevation_FAST(int ltBaseUnits, int lgBaseUnits)
	{
		int ltIndex = ltBaseUnits >> CoordinateBaseUnitBitShiftsToSampleIndex;
		int lgIndex = lgBaseUnits >> CoordinateBaseUnitBitShiftsToSampleIndex;
		Int16 elevation;

		// Compares only the longitude region index, so this path assumes latitude, super region
		// and _lastRegion are unchanged since the last full _GetElevation call. It fits only
		// sequential longitude sweeps along a single row.
		if (((lgIndex >> 8) & _superRegionSubIndexMask) == _lastLgRegionIndex)
		{   // Use the cached region.
			elevation = _lastRegion.GetElevationAtRelativeIndex(ltIndex & 0xFF, lgIndex & 0xFF);
		}
		else
		{   // We've begun a new RLg region
			elevation = (Int16)_GetElevation(ltBaseUnits, lgBaseUnits).Feet;
		}

		// Same plausibility range as _GetElevation; out-of-range raw samples read as 0 feet.
		if (elevation < -399 || elevation > 32000)
		{
			elevation = (0);
		}
		return elevation;
	}




	/// <summary>
	/// Inputs are base units relative to the coverage minimum. Reads go through three caches in
	/// this order: the last sample, then the last region, then the super region grid with loading
	/// from disk. All of them mutate instance fields, so callers must hold DataLock.
	/// </summary>
	internal Altitude _GetElevation(int ltBaseUnits, int lgBaseUnits)
	{
		int ltIndex = ltBaseUnits >> CoordinateBaseUnitBitShiftsToSampleIndex;
		int lgIndex = lgBaseUnits >> CoordinateBaseUnitBitShiftsToSampleIndex;
		// The same sample index returns the stored altitude without touching LastAccessTime, so a
		// region read only this way can still be evicted by CleanCache.
		if (ltIndex == _lastLtIndex && lgIndex == _lastLgIndex)
		{
			DuplicateReads++;
			return _lastAltitude;
		}

		_lastLtIndex = ltIndex;
		_lastLgIndex = lgIndex;
		_lastAltitude = Altitude.Zero;

		int ltSuperIndex = ltIndex >> _superRegionSampleIndexBitShift;
		int lgSuperIndex = lgIndex >> _superRegionSampleIndexBitShift;
		int ltRegionIndex = (ltIndex >> 8) & _superRegionSubIndexMask;
		int lgRegionIndex = (lgIndex >> 8) & _superRegionSubIndexMask;


		ElevationSuperRegion superRegion;
		Int16 elevation;
		// All four indices must match. Region indices are masked to within-super-region positions,
		// so the super indices are needed to tell apart regions at the same position in different
		// super regions.
		if (ltRegionIndex == _lastLtRegionIndex && lgRegionIndex == _lastLgRegionIndex && ltSuperIndex == _lastLtSuperIndex && lgSuperIndex == _lastLgSuperIndex)
		{	// Use the cached region.
			// A failed load earlier leaves _lastRegion null while the indices still match, so
			// later reads in that region return 0 without trying to load again.
			if (_lastRegion == null)
			{
				return Altitude.Zero;
			}
			CacheHits++;
			elevation = _lastRegion.GetElevationAtRelativeIndex(ltIndex & 0xFF, lgIndex & 0xFF);
		}
		else
		{   // We've begun a new super region
			// These are fixed 8 x 16 limits rather than the per-level grid dimensions, and
			// negative indices are not rejected here. Callers keep offsets non-negative through
			// the scope checks.
			if (ltSuperIndex >= 8 || lgSuperIndex >= 16)
			{
				return Altitude.Zero;
			}
			CacheMisses++;
			// The region indices are stored before the load attempt, so a failed load is
			// remembered and is not retried until another region is visited.
			_lastLtRegionIndex = ltRegionIndex;
			_lastLgRegionIndex = lgRegionIndex;
			_lastLtSuperIndex = ltSuperIndex;
			_lastLgSuperIndex = lgSuperIndex;
			superRegion = SuperRegions[ltSuperIndex, lgSuperIndex];

			// If the super-region is missing then create it!
			if (superRegion == null)
			{   // Create a new super region
				superRegion = new ElevationSuperRegion(_superRegionDimensionBitShift);
				SuperRegions[ltSuperIndex, lgSuperIndex] = superRegion;
			}
			_OnSetLastRegion("GetElev", superRegion.Regions[ltRegionIndex, lgRegionIndex]);

			// If there is no region then load one
			if (_lastRegion == null)
			{
				_OnSetLastRegion("GetElev-Load", LoadRegion(superRegion, ltIndex, lgIndex));

				if (_lastRegion == null)
				{   // Region could not be loaded.
					return Altitude.Zero;
				}
			}
			else
			{   // Remember/Update the last access time for this region
				_lastRegion.LastAccessTime = Time.ApplicationTime;
			}

			elevation = _lastRegion.GetElevationAtRelativeIndex(ltIndex & 0xFF, lgIndex & 0xFF);
		}


		// Raw samples outside -399..32000 feet are treated as invalid data and read as 0.
		if (elevation < -399 || elevation > 32000)
		{
			elevation = (0);
		}

		_lastAltitude = Altitude.FromFeet(elevation);

		return _lastAltitude;
	}


	/// <summary>
	/// Gets the elevations at evenly spaced points along the line between two coordinates.
	/// </summary>
	/// <param name="elevations">If the passed in elevation[] array is null or not long enough, a new array is allocated and the 'ref' value is replaced with it.</param>
	public bool GetLinearProfile(Coordinate coord1, Coordinate coord2, int numPoints, ref Altitude[] elevations)
	{
		// Validate the desired coverage
		GeoRectangle desiredArea = new GeoRectangle(new[] { coord1, coord2 });
		// Rejects profiles that reach outside the loaded coverage without filling anything; the
		// caller's array is left untouched.
		if (!_databaseCoverageArea.Encloses(desiredArea))
		{
			return false;
		}

		// A larger array than needed is reused as is; only the first numPoints entries are
		// written.
		if (elevations == null || elevations.Length < numPoints)
		{
			elevations = new Altitude[numPoints];
		}
		Altitude[] elev = elevations;

		Lock.Execute(DataLock, "ElevMap.GetLinearProfile", delegate
		{
			try
			{
				Coordinate1 profLg = Coordinate1.FromBaseUnits(coord2.Longitude.BaseUnits - coord1.Longitude.BaseUnits);
				Coordinate1 profLt = Coordinate1.FromBaseUnits(coord2.Latitude.BaseUnits - coord1.Latitude.BaseUnits);
				// Spacing divides by numPoints - 1 so that the first and last points land on
				// coord1 and coord2. With a single point the spacing is the full span, but only
				// index 0 is read.
				double divisor = (numPoints > 1 ? (1d / (numPoints - 1)) : 1d);
				IntegerFloats.Scalar4 profSpacingLg = new IntegerFloats.Scalar4 { Value = (double)profLg.BaseUnits * divisor };
				IntegerFloats.Scalar4 profSpacingLt = new IntegerFloats.Scalar4 { Value = (double)profLt.BaseUnits * divisor };

				int ltOffset = coord1.Latitude.BaseUnits - _MinCoordLtBaseUnits;
				int lgOffset = coord1.Longitude.BaseUnits - _MinCoordLgBaseUnits;
				for (int coordNum = 0; coordNum < numPoints; coordNum++)
				{
					// Scalar4 keeps 4 fractional bits, so multiplying then shifting by 4 gives
					// whole base units. Example: a spacing of 10.5 units is stored as 168, and
					// point 3 lands at 3 * 168 >> 4 = 31 units.
					int ltBaseUnits = ltOffset + (coordNum * profSpacingLt._Units >> 4);
					int lgBaseUnits = lgOffset + (coordNum * profSpacingLg._Units >> 4);
					elev[coordNum] = _GetElevation(ltBaseUnits, lgBaseUnits);
				}
			}
			catch (Exception e)
			{
				Log.Error("Exception thrown on GetLinearProfile() method: {0} => {1}, {2}\nException:{3}",
					coord1, coord2, numPoints, e);
			}
		}, 2000);

		// Returns true even when an exception was caught inside the lock; the entries may then be
		// only partly filled.
		return true;
	}



	/// <summary>
	/// Returns a clone of the specified area, but with latitude and longitude coordinates aligned to integral sample counts.<br/>
	/// The 'gridDimensions' sample arrays are also updated accordingly.
	/// </summary>
	/// <param name="area">Area to be aligned.</param>
	/// <param name="gridDimensions">The area in degrees x sample spacing = desired data dimensions.</param>
	public GeoRectangle AlignAreaToSampleGrid(GeoRectangle area, ref GeoAreaArraySize gridDimensions, bool doPaddingAndMin = true)
	{
		// Each sample spans 1 << shiftBy base units, so the shifts below snap coordinates to
		// sample boundaries.
		int shiftBy = CoordinateBaseUnitBitShiftsToSampleIndex;

		Coordinate minCoord = area.MinCoordinate;
		Coordinate maxCoord = area.MaxCoordinate;
		// The minimum is truncated down to a sample boundary and not normalized, which keeps it
		// aligned even if later borders push it past a wrap point.
		minCoord = Coordinate.FromBaseUnits_DontNormalize(
			minCoord.Latitude.BaseUnits >> shiftBy << shiftBy,
			minCoord.Longitude.BaseUnits >> shiftBy << shiftBy
			);

		int offsetWhenNotAligned = CoordinateBaseUnitsPerSampleSpacing - 1; // add this if not aligned below, and SHR by Log2BaseUnits... *else: (X >> Log2BaseUnits << Log2BaseUnits)
		// Adding spacing - 1 before truncating rounds the maximum up to the next sample boundary.
		// Example with shiftBy 4: 33 becomes (33 + 15) >> 4 << 4 = 48.
		maxCoord = Coordinate.FromBaseUnits(
			( maxCoord.Latitude.BaseUnits + offsetWhenNotAligned) >> shiftBy << shiftBy,
			( maxCoord.Longitude.BaseUnits + offsetWhenNotAligned) >> shiftBy << shiftBy
			);

		int latDimCurrDif = (maxCoord.Latitude.BaseUnits - minCoord.Latitude.BaseUnits)    >> shiftBy;
		int lngDimCurrDif = (maxCoord.Longitude.BaseUnits - minCoord.Longitude.BaseUnits)  >> shiftBy;

		int latDimReqDif = (gridDimensions.LatitudeDimension - latDimCurrDif);
		int lngDimReqDif = (gridDimensions.LongitudeDimension -lngDimCurrDif);

		// Generously approximate the number of elevation regions (256 x 256 samples) that cross or match the longitude boundary
		int regLgDimEst = 2 + (lngDimCurrDif >> 6);
		// Adds one extra region per shift bit beyond 14, covering coarser sampling.
		int above60 = shiftBy - 14;
		if (above60 > 0)
		{
			regLgDimEst += above60;
		}

		// Make it a multiple of 4 so we don't screw up alignment in another dimension when we add a multiple of 4 samples because elevation sampling is inflated by 4 samples in each direction.
		regLgDimEst = (regLgDimEst + 3) >> 2 << 2;

		GeoRectangle areaCloned;
		if (latDimReqDif != 0 || lngDimReqDif != 0)
		{
			// Small non-negative shortfalls, less than the estimate in both axes, are met by
			// growing only the maximum corner, so the caller's requested dimensions are kept
			// exactly.
			if (((latDimReqDif >= 0) && (latDimReqDif < regLgDimEst)) && ((lngDimReqDif >= 0) && (lngDimReqDif < regLgDimEst)))
			{   // Just increase the maxCoord to match this side
				maxCoord.Latitude.BaseUnits += latDimReqDif * CoordinateBaseUnitsPerSampleSpacing;
				maxCoord.Longitude.BaseUnits += lngDimReqDif * CoordinateBaseUnitsPerSampleSpacing;
				latDimCurrDif = gridDimensions.LatitudeDimension;
				lngDimCurrDif = gridDimensions.LongitudeDimension;
			}
			else if (doPaddingAndMin)
			{   // Add a border of samples on each side
				// and increase the coordinates to match
				int border = regLgDimEst >> 2;
				int borderDbl = border * 2;
				latDimCurrDif += borderDbl;
				lngDimCurrDif += borderDbl;
				minCoord.Latitude.BaseUnits -= border * CoordinateBaseUnitsPerSampleSpacing;
				minCoord.Longitude.BaseUnits -= border * CoordinateBaseUnitsPerSampleSpacing;
				maxCoord.Latitude.BaseUnits += border * CoordinateBaseUnitsPerSampleSpacing;
				maxCoord.Longitude.BaseUnits += border * CoordinateBaseUnitsPerSampleSpacing;
			}
		}
		areaCloned = new GeoRectangle(minCoord, maxCoord);

		if (doPaddingAndMin)
		{
			// Each dimension grows by whole multiples of its own size until both reach at least
			// 40. A dimension of 0 never grows, so this loop does not end if only one axis is 0
			// and the other is below 40.
			if (latDimCurrDif < 16 || lngDimCurrDif < 16)
			{   // padding created smaller than a region
				int latBdOfs = latDimCurrDif;
				int lngBdOfs = lngDimCurrDif;
				while (latDimCurrDif < 40 || lngDimCurrDif < 40)
				{
					latDimCurrDif += latBdOfs;
					lngDimCurrDif += lngBdOfs;
				}
			}
		}


		// The caller's dimensions are replaced only when they differ, and areaCloned keeps the
		// padded corners. After the tiny-area growth step, the dimensions can be larger than the
		// rectangle's sample count.
		if (latDimCurrDif != gridDimensions.LatitudeDimension || lngDimCurrDif != gridDimensions.LongitudeDimension)
		{
			gridDimensions = new GeoAreaArraySize(latDimCurrDif, lngDimCurrDif);
		}
		return areaCloned;
	}

	/// <summary>
	/// Fails when alignment would change the caller's grid, because the elevations array was sized
	/// for the original dimensions.
	/// </summary>
	public bool GetAlignedAreaProfileSamplesP2000(ref GeoRectangle area, GeoRectangle lastArea, bool allocateExactSize, GeoAreaArraySize gridDimensions, Int16[,] elevations)
	{
		GeoAreaArraySize newGridDim = gridDimensions;
		area = AlignAreaToSampleGrid(area, ref newGridDim);
		if (newGridDim.LongitudeDimension != gridDimensions.LongitudeDimension ||
			newGridDim.LatitudeDimension != gridDimensions.LatitudeDimension)
		{
			return false;
		}
		return _GetAlignedAreaProfileP2000(ref area, newGridDim, allocateExactSize, ref elevations);
	}

	private unsafe int _GetElevationRowFromSectorP2000(ElevationSector.ISector sector, int ltIndex, ref int lgIndex, ref Int16* elevPtr, ref int maxRead)
	{
		// Calculate how many of the data points will come from the elevation sector (S) and
		// How many data points come from the Ocean (O).
		//
		//   ELEVATION_SECTOR (S)
		// |-------------[a]-[b]-|-- OCEAN (O) ------------|
		//                [ REQUESTED ROW (R) ]
		//

		// [a] tells us the remainder from the elevation sector's latitude sample interval.
		// It is also the latitude sample index into the Sector.

		// [b] tells us the x,y sample offset into the Sector where R begins.
		// Offset should have bounds, 0 <= offset <= 15. 

		// If there is no sector, add only the Ocean for this latitude. The Ocean is values of -2000.

		int ltOffset = ltIndex & 15;
		// Sectors are 16 x 16 samples; the low 4 bits give the position within the sector.
		int lgOffset = lgIndex & 15;

		// Find the number of points in the row data that we should pull from this sector.
		int count = 16 - lgOffset;

		// Bind to the max read count if needed.
		if (count > maxRead) count = maxRead;

		// A missing sector is filled with -2000 as the ocean marker, unlike the 0 used in
		// _GetElevationRowFromSector.
		if (sector == null)
		{	// Add ocean data
			for (int i = 0; i < count; i++)
			{
				elevPtr[i] = -2000;
			}
			elevPtr = elevPtr + count;
		}
		else
		{	// Add sector data
			// The sector reads from _lastRegion's bytes, so _lastRegion must be the region holding
			// this sector before the call.
			Byte[] regionData = _lastRegion.DataBytes;
			sector.GetElevationRowP2000(ltOffset, lgOffset, count, regionData, ref elevPtr);
		}

		// Bind values to this row and reset for the next if needed.
		lgIndex += count;

		maxRead -= count;

		return count;
	}


	private void _OnSetLastRegion(string reason, ElevationRegion newLastRegion)
	{
		_lastRegionReason = reason;
		_lastRegionThread = System.Threading.Thread.CurrentThread;
		_lastRegion = newLastRegion;
	}

	private void _OnClearLastRegion(string reason)
	{
		_lastRegionReason = reason;
		_lastRegionThread = System.Threading.Thread.CurrentThread;
		_lastRegion = null;
	}

	/// <summary>
	/// Takes full sample indices. Unlike _GetElevation, the stored region indices here are not
	/// masked, while _GetElevation stores masked ones, so the two caches must not be mixed without
	/// re-setting.
	/// </summary>
	private void _SetLastRegion(string reason, int ltIndex, int lgIndex)
	{

		_lastRegionReason = reason;
		_lastRegionThread = System.Threading.Thread.CurrentThread;

		ElevationSuperRegion superRegion;
		ElevationRegion region;


		int ltRegionIndex = ltIndex >> 8;
		int lgRegionIndex = lgIndex >> 8;

		_lastLtRegionIndex = ltRegionIndex;
		_lastLgRegionIndex = lgRegionIndex;


		int ltSuperIndex = ltRegionIndex >> _superRegionDimensionBitShift;
		int lgSuperIndex = lgRegionIndex >> _superRegionDimensionBitShift;
		int subLtRegionIndex = ltRegionIndex & _superRegionSubIndexMask;
		int subLgRegionIndex = lgRegionIndex & _superRegionSubIndexMask;

		// Out-of-grid and negative indices leave _lastRegion null. The region indices were already
		// stored, so _GetElevationFromUncheckedIndex will treat this position as cached.
		if (ltSuperIndex >= _superRegionGridLtDimension || lgSuperIndex >= _superRegionGridLgDimension || ltSuperIndex < 0 || lgSuperIndex < 0)
		{
			_lastRegion = null;
			return;
		}

		superRegion = SuperRegions[ltSuperIndex, lgSuperIndex];
		if (superRegion == null)
		{   // Create a new super region
			superRegion = new ElevationSuperRegion(_superRegionDimensionBitShift);
			SuperRegions[ltSuperIndex, lgSuperIndex] = superRegion;
		}

		region = superRegion.Regions[subLtRegionIndex, subLgRegionIndex];
		if (region == null)
		{   // We must load the region into memory. 
			region = LoadRegion(superRegion, ltIndex, lgIndex);
			if (region == null)
			{   // Elevation not found.
				_lastRegion = null;
				return;
			}
		}
		else
		{
			region.LastAccessTime = Time.ApplicationTime;
		}

		_lastRegion = region;
	}

	/// <summary>
	/// Assumes _lastRegion matches _lastLtRegionIndex/_lastLgRegionIndex as full region indices. A
	/// hit with a null _lastRegion throws NullReferenceException.
	/// </summary>
	internal Int16 _GetElevationFromUncheckedIndex(int ltIndex, int lgIndex)
	{
		ElevationRegion region = _lastRegion;

		int ltRegionIndex = ltIndex>>8;
		int lgRegionIndex = lgIndex>>8;

		Int16 elevation;
		// Only 256-sample region indices are compared; no super-region check is needed because
		// these are unmasked indices.
		if (ltRegionIndex == _lastLtRegionIndex && lgRegionIndex == _lastLgRegionIndex)
		{	// Use the cached region.
			CacheHits++;
			elevation = region.GetElevationAtRelativeIndex(ltIndex & 0xFF, lgIndex & 0xFF);
		}
		else
		{   // We've begun a new super region
			_lastLtRegionIndex = ltRegionIndex;
			_lastLgRegionIndex = lgRegionIndex;

			int ltSuperRegionIndex = ltRegionIndex >> _superRegionDimensionBitShift;
			int lgSuperRegionIndex = lgRegionIndex >> _superRegionDimensionBitShift;
			int subLtRegionIndex = ltRegionIndex & _superRegionSubIndexMask;
			int subLgRegionIndex = lgRegionIndex & _superRegionSubIndexMask;

			if (ltSuperRegionIndex >= _superRegionGridLtDimension || lgSuperRegionIndex >= _superRegionGridLgDimension || ltSuperRegionIndex < 0 || lgSuperRegionIndex < 0)
			{
				_lastAltitude = Altitude.Zero; 
				return 0;
			}
			ElevationSuperRegion superRegion;
			CacheMisses++;
			superRegion = SuperRegions[ltSuperRegionIndex, lgSuperRegionIndex];

			// If the super-region is missing then create it!
			if (superRegion == null)
			{   // Create a new super region
				superRegion = new ElevationSuperRegion(_superRegionDimensionBitShift);
				SuperRegions[ltSuperRegionIndex, lgSuperRegionIndex] = superRegion;
			}
			region = superRegion.Regions[subLtRegionIndex, subLgRegionIndex];

			// If there is no region then load one
			if (region == null)
			{
				region = LoadRegion(superRegion, ltIndex, lgIndex);
				if (region == null)
				{   // Elevation not found.
					_lastAltitude = Altitude.Zero;
					_OnClearLastRegion("GetElevFromUncheckedIndex-clear");
					return 0;
				}
			}
			else
			{
				// Remember/Update the last access time for this region
				region.LastAccessTime = Time.ApplicationTime;
			}

			_OnSetLastRegion("GetElevFromUncheckedIndex", region);

			elevation = region.GetElevationAtRelativeIndex(ltIndex & 0xFF, lgIndex & 0xFF);
		}

		return (elevation);
	}

	public bool GetAreaProfileSamples(ref GeoRectangle area, GeoRectangle lastArea, ref GeoAreaArraySize gridDimensions, ref Int16[,] elevations)
	{
		// Validate the desired coverage
		if (!_databaseCoverageArea.Encloses(area) || (gridDimensions.LatitudeDimension < 2 || gridDimensions.LongitudeDimension < 2))
		{   // Crop the area instead to the same size as considered by the area in GetAreaProfile()
			if (!area.CropTo(_databaseCoverageArea))
			{	// Area does not enclose the database
				return false;
			}
		}
		area = AlignAreaToSampleGrid(area, ref gridDimensions);

		// An unchanged aligned area returns true without writing the elevations, so the caller's
		// previous array stays valid.
		if (area.IsEqualTo(lastArea))
		{   // Profile would be the same, so just ignore
			return true;
		}

		return GetAreaProfile(ref area, gridDimensions, ref elevations);
	}

	public bool GetAreaProfile(ref GeoRectangle profArea, GeoAreaArraySize gridDimensions, ref Int16[,] elevations)
	{
		// Validate the desired coverage
		if (!_databaseCoverageArea.Encloses(profArea) || (gridDimensions.LatitudeDimension < 2 || gridDimensions.LongitudeDimension < 2))
		{
			return false;
		}

		// The array must match exactly here, unlike GetAreaProfileThresholds, which accepts larger
		// arrays.
		if (elevations == null || elevations.GetLength(0) != gridDimensions.LatitudeDimension || elevations.GetLength(1) != gridDimensions.LongitudeDimension)
		{   // Funky check... but yea :)... we don't have to set the "Ref" values after this check
			elevations = new Int16[gridDimensions.LatitudeDimension, gridDimensions.LongitudeDimension];
		}
		Int16[,] elev = elevations;

		GeoRectangle provArea_copy = profArea;
		lock (DataLock)
		{
			Coordinate1 profLg = Coordinate1.FromBaseUnits(provArea_copy.MaxCoordinate.Longitude.BaseUnits - provArea_copy.MinCoordinate.Longitude.BaseUnits);
			Coordinate1 profLt = Coordinate1.FromBaseUnits(provArea_copy.MaxCoordinate.Latitude.BaseUnits - provArea_copy.MinCoordinate.Latitude.BaseUnits);
			// Divides by the dimension rather than the dimension - 1, so the last sample stops one
			// spacing short of the maximum corner.
			IntegerFloats.Scalar4 profSpacingLg = new IntegerFloats.Scalar4 { Value = (double)profLg.BaseUnits / gridDimensions.LongitudeDimension };
			IntegerFloats.Scalar4 profSpacingLt = new IntegerFloats.Scalar4 { Value = (double)profLt.BaseUnits / gridDimensions.LatitudeDimension };

			int ltOffset = provArea_copy.MinCoordinate.Latitude.BaseUnits - _MinCoordLtBaseUnits   ;
			int lgOffset = provArea_copy.MinCoordinate.Longitude.BaseUnits - _MinCoordLgBaseUnits ;
			for (int coordLtNum = 0; coordLtNum < gridDimensions.LatitudeDimension; coordLtNum++)
			{
				for (int coordLgNum = 0; coordLgNum < gridDimensions.LongitudeDimension; coordLgNum++)
				{
					int ltBaseUnits = ltOffset + (coordLtNum * profSpacingLt._Units >> 4);
					int lgBaseUnits = lgOffset + (coordLgNum * profSpacingLg._Units >> 4);
					Altitude elevation = _GetElevation(ltBaseUnits, lgBaseUnits);
					// Writes the raw feet field as Int16 without the 16-foot rounding.
					elev[coordLtNum, coordLgNum] = (Int16)elevation._Feet;
				}
			}
		}

		return true;
	}

	/// <param name="area">The area is realigned to the sample grid.</param>
	public bool GetAreaProfileSamples_FAST(ref GeoRectangle area, GeoRectangle lastArea, ref GeoAreaArraySize gridDimensions, ref Int16 [,] elevations, out Int16 minElev, out Int16 maxElev)
	{
		// No coverage check or padding is done before the fast path; doPaddingAndMin is false, so
		// only the small-shortfall alignment applies.
		area = AlignAreaToSampleGrid(area, ref gridDimensions, false);
		return _GetAlignedAreaProfile_FAST(ref area, gridDimensions, ref elevations, out minElev, out maxElev);
	}

	private unsafe int _GetElevationRowFromSector(ElevationSector.ISector sector, int ltIndex, ref int lgIndex, ref Int16* elevPtr, ref int maxRead, ref Int16 minElev, ref Int16 maxElev)
	{
		// Calculate how many of the data points will come from the elevation sector (S) and
		// How many data points come from the Ocean (O).
		//
		//   ELEVATION_SECTOR (S)
		// |-------------[a]-[b]-|-- OCEAN (O) ------------|
		//                [ REQUESTED ROW (R) ]
		//

		// [a] tells us the remainder from the elevation sector's latitude sample interval.
		// It is also the latitude sample index into the Sector.

		// [b] tells us the x,y sample offset into the Sector where R begins.
		// Offset should have bounds, 0 <= offset <= 15. 

		// If there is no sector, add only the Ocean for this latitude. The Ocean is values of 0.

		int ltOffset = ltIndex & 15;
		int lgOffset = lgIndex & 15;

		// Find the number of points in the row data that we should pull from this sector.
		int count = 16 - lgOffset;

		// Bind to the max read count if needed.
		if (count > maxRead) count = maxRead;

		// A missing sector is written as 0 here, so ocean reads as sea level in the fast area
		// profile.
		if (sector == null)
		{   // Add ocean data
			for (int i = 0; i < count; i++)
			{
				elevPtr[i] = 0;
			}
			elevPtr = elevPtr + count;
		}
		else
		{	// Add sector data
			// As in the P2000 variant, _lastRegion must already be the region that owns this
			// sector.
			Byte[] regionData = _lastRegion.DataBytes;
			// The sector updates minElev and maxElev for the values it writes; ocean fill leaves
			// them unchanged.
			sector.GetElevationRow(ltOffset, lgOffset, count, regionData, ref elevPtr, ref minElev, ref maxElev);
		}

		// Bind values to this row and reset for the next if needed.
		lgIndex += count;

		maxRead -= count;

		return count;
	}


	/// <summary>
	/// Each elevation is given a rating of ElevationRating.Low, Medium or High.
	/// </summary>
	public bool GetAreaProfileThresholds(GeoRectangle area, Altitude lowThreshold, Altitude highThreshold, GeoAreaArraySize gridDimensions, ref ElevationRating[,] elevationRatings)
	{
		// Validate the desired coverage
		if (!_databaseCoverageArea.Encloses(area))
		{
			return false;
		}

		// Reuses an array that is at least as large as needed in both dimensions; only the
		// top-left grid portion is written.
		if (elevationRatings == null || elevationRatings.GetLength(0) < gridDimensions.LatitudeDimension || elevationRatings.GetLength(1) < gridDimensions.LongitudeDimension)
		{   // Funky check... but yea :)... we don't have to set the "Ref" values after this check
			elevationRatings = new ElevationRating[gridDimensions.LatitudeDimension, gridDimensions.LongitudeDimension];
		}
		ElevationRating[,] elevRatings = elevationRatings;

		Lock.Execute(DataLock, "ElevMap.GetAreaProfileThresholds", delegate
		{
			int ltIdx = 0;
			int lgIdx = 0;
			try
			{
				Coordinate1 profLg = Coordinate1.FromBaseUnits(area.MaxCoordinate.Longitude.BaseUnits - area.MinCoordinate.Longitude.BaseUnits);
				Coordinate1 profLt = Coordinate1.FromBaseUnits(area.MaxCoordinate.Latitude.BaseUnits - area.MinCoordinate.Latitude.BaseUnits);
				// Divides by dimension - 1 so the last row and column hit the maximum corner. A
				// dimension of 1 divides by zero, giving an infinite spacing.
				IntegerFloats.Scalar4 profSpacingLg = new IntegerFloats.Scalar4 { Value = (double)profLg.BaseUnits / (gridDimensions.LongitudeDimension - 1) };
				IntegerFloats.Scalar4 profSpacingLt = new IntegerFloats.Scalar4 { Value = (double)profLt.BaseUnits / (gridDimensions.LatitudeDimension - 1) };

				int ltOffset = area.MinCoordinate.Latitude.BaseUnits - _MinCoordLtBaseUnits;
				int lgOffset = area.MinCoordinate.Longitude.BaseUnits - _MinCoordLgBaseUnits;
				int lowThreshFeet = lowThreshold.Feet;
				int highThreshFeet = highThreshold.Feet;
				ltIdx = 0;
				for (; ltIdx < gridDimensions.LatitudeDimension; ltIdx++)
				{
					lgIdx = 0;
					for (; lgIdx < gridDimensions.LongitudeDimension; lgIdx++)
					{
						int ltBaseUnits = ltOffset + (ltIdx * profSpacingLt._Units >> 4);
						int lgBaseUnits = lgOffset + (lgIdx * profSpacingLg._Units >> 4);
						int elevFeet = _GetElevation(ltBaseUnits, lgBaseUnits)._Feet;
						ElevationRating ele;
						// Low wins when the thresholds overlap: a value at or below low is Low
						// even if it is also at or above high.
						if (elevFeet <= lowThreshFeet)
						{
							ele = ElevationRating.Low;
						}
						else if (elevFeet >= highThreshFeet)
						{
							ele = ElevationRating.High;
						}
						else
						{
							ele = ElevationRating.Medium;
						}
						elevRatings[ltIdx, lgIdx] = ele;
					}
				}
			}
			catch (Exception e)
			{
				Log.Error("GetAreaProfileThresholds() - exception: {0} x {1} / {2} x {3}, {4}",
					gridDimensions.LatitudeDimension, gridDimensions.LongitudeDimension, ltIdx, lgIdx, e);
			}
		}, 300);
		return true;
	}



	/// <summary>
	/// Marks each sample at or above the threshold as unsafe in the safety table.
	/// </summary>
	public bool SetUnsafeBlocks(
		GeoRectangle area,
		Altitude highThreshold,
		GeoAreaArraySize gridDimensions,
		Edges[,] safetyTable,
		Altitude safeThreshold,
		GeoRectangle[] safeAreas)
	{
		// Validate the desired coverage
		if (!_databaseCoverageArea.Encloses(area))
		{
			return false;
		}

		// Rewrites the caller's safeAreas in place to coordinate-relative base units. Calling
		// twice with the same array shifts them twice.
		for (int i = 0; i < safeAreas.Length; i++)
		{
			GeoRectangle sa = safeAreas[i];
			sa.MinCoordinate.Longitude.BaseUnits -= _MinCoordLgBaseUnits;
			sa.MaxCoordinate.Longitude.BaseUnits -= _MinCoordLgBaseUnits;
			sa.MinCoordinate.Latitude.BaseUnits -= _MinCoordLtBaseUnits;
			sa.MaxCoordinate.Latitude.BaseUnits -= _MinCoordLtBaseUnits;
			safeAreas[i] = sa;
		}

		Lock.Execute(DataLock, "ElevMap.SetUnsafeBlocks", delegate
		{
			Coordinate1 profLg = Coordinate1.FromBaseUnits(area.MaxCoordinate.Longitude.BaseUnits - area.MinCoordinate.Longitude.BaseUnits);
			Coordinate1 profLt = Coordinate1.FromBaseUnits(area.MaxCoordinate.Latitude.BaseUnits - area.MinCoordinate.Latitude.BaseUnits);
			// The Lg-named spacing is computed from the latitude span and used for latitude below,
			// and the reverse for longitude. The math pairs each span with its own axis despite
			// the swapped names.
			IntegerFloats.Scalar4 profSpacingLg = new IntegerFloats.Scalar4 { Value = (double)profLt.BaseUnits / (gridDimensions.LatitudeDimension - 1) };
			IntegerFloats.Scalar4 profSpacingLt = new IntegerFloats.Scalar4 { Value = (double)profLg.BaseUnits / (gridDimensions.LongitudeDimension - 1) };

			int ltOffset = area.MinCoordinate.Latitude.BaseUnits - _MinCoordLtBaseUnits;
			int lgOffset = area.MinCoordinate.Longitude.BaseUnits - _MinCoordLgBaseUnits;
			int highThreshFeet = highThreshold.Feet;
			for (int ltIdx = 0; ltIdx < gridDimensions.LatitudeDimension; ltIdx++)
			{
				for (int lgIdx = 0; lgIdx < gridDimensions.LongitudeDimension; lgIdx++)
				{
					// Products are computed in long so that a large index times the spacing cannot
					// overflow int before the shift.
					int ltBaseUnits = ltOffset + (int)(((long)ltIdx * (long)profSpacingLg._Units) >> 4);
					int lgBaseUnits = lgOffset + (int)(((long)lgIdx * (long)profSpacingLt._Units) >> 4);
					int elevationFeet = _GetElevation(ltBaseUnits, lgBaseUnits)._Feet;
					Edges safety;
					if (elevationFeet >= highThreshFeet)
					{
						safety = Edges.UnsafeUnprocessed;
					}
					else
					{
						safety = Edges._None;
					}

                    {   // Check safe areas
                        // The last matching safe area decides. Inside a safe area, safeThreshold
                        // replaces highThreshold both ways, marking or clearing the sample.
                        foreach (GeoRectangle ga in safeAreas)
                        {
                            GeoRectangle a = ga;
                            if (lgBaseUnits >= a.MinCoordinate.Longitude.BaseUnits && lgBaseUnits <= a.MaxCoordinate.Longitude.BaseUnits)
                            {
                                if (ltBaseUnits >= a.MinCoordinate.Latitude.BaseUnits && ltBaseUnits <= a.MaxCoordinate.Latitude.BaseUnits)
                                {
                                    safety = elevationFeet < safeThreshold.Feet ? Edges._None : Edges.UnsafeUnprocessed;
                                }
                            }
                        }
                    }

					safetyTable[ltIdx, lgIdx] = safety;
				}
			}
		}, 300);
		return true;
	}


	public bool GetMinMaxElevationInArea(GeoRectangle area, GeoAreaArraySize gridDimensions, out Altitude minAlt, out Altitude maxAlt)
	{
		// Starts inverted so the first sample sets both. If nothing is sampled the bounds stay
		// inverted, and that is reported as false.
		Altitude min = Altitude.MaximumAltitude;
		Altitude max = Altitude.MinimumAltitude;
		Lock.Execute(DataLock, "ElevMap.GetMinMaxElevationInArea", delegate
		{
			// Validate the desired coverage
			if (!_databaseCoverageArea.Encloses(area))
			{
				return;
			}

			{
				Coordinate1 profLg = Coordinate1.FromBaseUnits(area.MaxCoordinate.Longitude.BaseUnits - area.MinCoordinate.Longitude.BaseUnits);
				Coordinate1 profLt = Coordinate1.FromBaseUnits(area.MaxCoordinate.Latitude.BaseUnits - area.MinCoordinate.Latitude.BaseUnits);
				IntegerFloats.Scalar4 profSpacingLg = new IntegerFloats.Scalar4 { Value = (double)profLt.BaseUnits / (gridDimensions.LatitudeDimension - 1) };
				IntegerFloats.Scalar4 profSpacingLt = new IntegerFloats.Scalar4 { Value = (double)profLg.BaseUnits / (gridDimensions.LongitudeDimension - 1) };

				int ltOffset = area.MinCoordinate.Latitude.BaseUnits - _MinCoordLtBaseUnits;
				int lgOffset = area.MinCoordinate.Longitude.BaseUnits - _MinCoordLgBaseUnits;
				for (int ltIdx = 0; ltIdx < gridDimensions.LatitudeDimension; ltIdx++)
				{
					for (int lgIdx = 0; lgIdx < gridDimensions.LongitudeDimension; lgIdx++)
					{
						int ltBaseUnits = ltOffset + (ltIdx * profSpacingLg._Units >> 4);
						int lgBaseUnits = lgOffset + (lgIdx * profSpacingLt._Units >> 4);
						Altitude elevation = _GetElevation(ltBaseUnits, lgBaseUnits);

						if (elevation > max) max = elevation;
						if (elevation < min) min = elevation;
					}
				}
			}
		}, 300);

		minAlt = min;
		maxAlt = max;
		// Only max is checked for having moved. An area outside the coverage leaves it at
		// MinimumAltitude and returns false.
		if (max == Altitude.MinimumAltitude)
		{
			return false;
		}
		return true;
	}


	public static string GetSavedFilename(int levelOfDetail, bool isFiltered)
	{
		// The filter flag does not affect the name, so filtered and unfiltered maps at one level
		// share a file.
		return ("ElevationMap2-U") + levelOfDetail.ToString() + ".bin";
	}

	public Altitude GetInterpolatedElevation_16(Coordinate coord)
	{
		Altitude alt = GetInterpolatedElevation(coord);

		// Rounds up to a 16-foot multiple, as in GetElevation_NoLock_16.
		alt.Feet = (alt.Feet + 15) >> 4 << 4;
		return alt;
	}

	/// <summary>
	/// Does not take DataLock and can load regions, so callers must hold it. Out-of-range
	/// neighbours read as 0 and are blended in.
	/// </summary>
	public Altitude GetInterpolatedElevation(Coordinate coord)
	{
		int ltBaseUnits = coord.Latitude.BaseUnits - _MinCoordLtBaseUnits;
		int lgBaseUnits = coord.Longitude.BaseUnits - _MinCoordLgBaseUnits;

		int bitsToHiIndex = CoordinateBaseUnitBitShiftsToSampleIndex;

		/* The terms used in setting up our elevation map:
		 * 
		 * (1) RelativeBaseUnits = Relative to DatabaseCoverageArea, the actual N x M region over which the elevation database operates.
		 * 
		 *     Given Coordinate coord, calculations are performed as:
		 *     RelBaseUnits.Lt = coord.Latitude.BaseUnits - DatabaseCoverageArea.MinCoordinate.Latitude.BaseUnits
		 *     RelBaseUnits.Lg = coord.Longitude.BaseUnits - DatabaseCoverageArea.MinCoordinate.Longitude.BaseUnits
		 *     
		 *     Given RelUnits, and a [Coordinate]HeightSampleSpacing (e.g. (1 << 18) BaseUnits at Mid-Latitudes),
		 *     we can convert back to index coordinates in the data file.
		 *     FinalElevation[Lat/Lg]Index = RelativeBaseUnits[Lat/Lg] / HeightSampleSpacing[Lat/Lg].BaseUnits
		 * 
		 *     This can all be done in radians using floating points. For the sake of simplicity of math and be nice that the radian calculations
		 *     are always a fixed const factor of the base units, this is how it will be done.
		 *     
		 *     RelativeRadians = coord.Latitude.Radians  MINUS  DatabaseCoverageArea.MinCoordinate.Latitude.Radians
		 *     ...
		 */

		double
			elevLatRadiansDelta = (coord.Latitude.Radians - DatabaseCoverageArea.MinCoordinate.Latitude - _halfHeightSampleSpacing.Latitude) * _heightSampleSpacingInverseLatitude ,
			elevLongRadiansDelta = (coord.Longitude.Radians - DatabaseCoverageArea.MinCoordinate.Longitude - _halfHeightSampleSpacing.Longitude) * _heightSampleSpacingInverseLongitude;
		// Casting to int truncates toward zero, so for points just below the coverage a delta of
		// -0.4 gives sample 0 rather than -1.
		int
			lowerLatSample = (int)elevLatRadiansDelta,
			lowerLongSample = (int)elevLongRadiansDelta;
		double
			samplePartialLatRadians = (elevLatRadiansDelta - lowerLatSample),
			samplePartialLongRadians = (elevLongRadiansDelta - lowerLongSample);

		float
			upperLeft = _GetElevationFromIndex(lowerLatSample, lowerLongSample),
			upperRight = _GetElevationFromIndex(lowerLatSample, lowerLongSample + 1),
			lowerLeft = _GetElevationFromIndex(lowerLatSample + 1, lowerLongSample),
			lowerRight = _GetElevationFromIndex(lowerLatSample + 1, lowerLongSample + 1);

		// Blends along longitude for each latitude pair, then blends the two results along
		// latitude.
		double lerpLeft = (1.0f - samplePartialLongRadians) * lowerLeft + samplePartialLongRadians * lowerRight;
		double lerpRight = (1.0f - samplePartialLongRadians) * upperLeft + samplePartialLongRadians * upperRight;
		double lerp = (1.0f - samplePartialLatRadians) * lerpRight + samplePartialLatRadians * lerpLeft;

		return Altitude.FromFeet((int)lerp);
	}


	public Altitude GetInterpolatedElevation2(Coordinate coord)
	{
		int ltBaseUnits = coord.Latitude.BaseUnits - _MinCoordLtBaseUnits;
		int lgBaseUnits = coord.Longitude.BaseUnits - _MinCoordLgBaseUnits;

		int bitsToHiIndex = CoordinateBaseUnitBitShiftsToSampleIndex;

		GeoRectangle db = GeoRectangle.FullBoundingArea;

		double
			elevLatRadiansDelta = (coord.Latitude.Radians - DatabaseCoverageArea.MinCoordinate.Latitude - _halfHeightSampleSpacing.Latitude) * _heightSampleSpacingInverseLatitude,
			elevLongRadiansDelta = (coord.Longitude.Radians - DatabaseCoverageArea.MinCoordinate.Longitude - _halfHeightSampleSpacing.Longitude) * _heightSampleSpacingInverseLongitude;

		IntegerFloats.Scalar8 ltBaseUnitsReconstituted = new IntegerFloats.Scalar8(((coord.Latitude.BaseUnits - (1 << 12)) >> 5));
		IntegerFloats.Scalar8 lgBaseUnitsReconstituted = new IntegerFloats.Scalar8(((coord.Longitude.BaseUnits - (-Coordinate1.BaseUnitsPer180Degrees) - (1 << 12)) >> 5));

		double
			latDifference = System.Math.Abs(elevLatRadiansDelta - ltBaseUnitsReconstituted.Value),
			lngDifference = System.Math.Abs(elevLongRadiansDelta - lgBaseUnitsReconstituted.Value);


		int
			lowerLatSample = (int)elevLatRadiansDelta,
			lowerLongSample = (int)elevLongRadiansDelta;
		double
			samplePartialLatRadians = (elevLatRadiansDelta - lowerLatSample),
			samplePartialLongRadians = (elevLongRadiansDelta - lowerLongSample);

		IntegerFloats.Scalar8 relLtReconstituted = new IntegerFloats.Scalar8((ltBaseUnitsReconstituted._Units & 0xFF));
		IntegerFloats.Scalar8 relLgReconstituted = new IntegerFloats.Scalar8((lgBaseUnitsReconstituted._Units & 0xFF));

		latDifference = System.Math.Abs(samplePartialLatRadians - relLtReconstituted.Value);
		lngDifference = System.Math.Abs(samplePartialLongRadians - relLgReconstituted.Value);


		float
			upperLeft = _GetElevationFromIndex(lowerLatSample, lowerLongSample),
			upperRight = _GetElevationFromIndex(lowerLatSample, lowerLongSample + 1),
			lowerLeft = _GetElevationFromIndex(lowerLatSample + 1, lowerLongSample),
			lowerRight = _GetElevationFromIndex(lowerLatSample + 1, lowerLongSample + 1);

		double lerpLeft = (1.0f - samplePartialLongRadians) * lowerLeft + samplePartialLongRadians * lowerRight;
		double lerpRight = (1.0f - samplePartialLongRadians) * upperLeft + samplePartialLongRadians * upperRight;
		double lerp = (1.0f - samplePartialLatRadians) * lerpRight + samplePartialLatRadians * lerpLeft;

		return Altitude.FromFeet((int)lerp);
	}

	/// <summary>
	/// Uses the per-level super-region grid limits and does not update the one-entry caches used by
	/// _GetElevation.
	/// </summary>
	private Int16 _GetElevationFromIndex(int ltIndex, int lgIndex)
	{
		int ltSuperIndex = ltIndex >> _superRegionSampleIndexBitShift;
		int lgSuperIndex = lgIndex >> _superRegionSampleIndexBitShift;

		ElevationSuperRegion superRegion;

		if (ltSuperIndex >= _superRegionGridLtDimension || lgSuperIndex >= _superRegionGridLgDimension || ltSuperIndex < 0 || lgSuperIndex < 0)
		{
			return 0;
		}
		superRegion = SuperRegions[ltSuperIndex, lgSuperIndex];


		// If the super-region is missing then create it!
		if (superRegion == null)
		{   // Create a new super region
			superRegion = new ElevationSuperRegion(_superRegionDimensionBitShift);
			SuperRegions[ltSuperIndex, lgSuperIndex] = superRegion;
		}


		int ltRegionIndex = (ltIndex >> 8) & _superRegionSubIndexMask;
		int lgRegionIndex = (lgIndex >> 8) & _superRegionSubIndexMask;

		ElevationRegion region = superRegion.Regions[ltRegionIndex, lgRegionIndex];


		// If there is no region then load one

		if (region == null)
		{   // We must load the region into memory. 
			region = LoadRegion(superRegion, ltIndex, lgIndex);
			if (region == null)
			{   // Elevation not found.
				return 0;
			}
		}
		else
		{
			region.LastAccessTime = Time.ApplicationTime;
		}

		GeoCoordIndex coordRelativeElevationIndices = new GeoCoordIndex((ltIndex & 0xFF), (lgIndex & 0xFF));
		Int16 elevation = region.GetElevationAtRelativeIndex(coordRelativeElevationIndices);
		// Out-of-range samples read as 0, the same range as the rounded point lookup.
		if (elevation > 30000 || elevation < -1400)
		{
			elevation = (0);
		}

		return (elevation);
	}

	/// <summary>
	/// Sets the area over which we will do elevation profiling over as well as the resolution, 
	/// in terms of dimensions, for elevation profile storage.
	/// </summary>
	/// <param name="sampleArraySize"></param>
	protected override void SetAreaAndArraySize(GeoRect fullCoverageArea, GeoAreaArraySize sampleArraySize, bool addHalfSampleOffset)
	{
		// Rounds coverage down to whole 256-sample regions in each axis and trims the maximum
		// corner to match. Example: 700 latitude samples keeps 512, which is 2 regions; extra
		// samples beyond that are dropped.
		base.SetAreaAndArraySize(fullCoverageArea, sampleArraySize, addHalfSampleOffset);
		
		// Fix the starting and ending coordinates to make them multiples of 256 (i.e. 0x100 or 1 << ElevationRegion._dimensionBitShift)
		int latSamples = sampleArraySize.LatitudeDimension, lngSamples = sampleArraySize.LongitudeDimension;
		int latRegs = latSamples >> 8, lngRegs = lngSamples >> 8;
		int latSamplesExtra = latSamples - (latRegs << 8), lngSamplesExtra = lngSamples - (lngRegs << 8);
		if (latSamplesExtra > 0 || lngSamplesExtra > 0)
		{
			int latSamplesFixed = latRegs << 8, lngSamplesFixed = lngRegs << 8;
			double
				latDegs = (latSamplesFixed * HeightSampleSpacing.Latitude),
				lngDegs = (lngSamplesFixed * HeightSampleSpacing.Longitude);
			sampleArraySize = new GeoAreaArraySize(latSamplesFixed, lngSamplesFixed);
			GeoCoordinate maxRelBoundsRequired = new GeoCoordinate(latDegs, lngDegs);
			GeoCoordinate maxBoundsRequired = fullCoverageArea.MinCoordinate + maxRelBoundsRequired;
			Log.Warn("WARNING: SetAreaAndArraySize() - Truncated data from specified 'fullCoverageArea': {0} => {1}",
				fullCoverageArea.MaxCoordinate, maxBoundsRequired);
			fullCoverageArea.MaxCoordinate = maxBoundsRequired;

			// The base setup runs again with the trimmed area so that the coverage and sample
			// counts stay consistent.
			base.SetAreaAndArraySize(fullCoverageArea, sampleArraySize, addHalfSampleOffset);
		}

		// Create the super region array...
		SuperRegions = new ElevationSuperRegion[_superRegionGridLtDimension, _superRegionGridLgDimension];

		FullCoverageRegionArraySize = new GeoAreaArraySize(latRegs, lngRegs);
		// The offset table has one entry per whole region, matching the count read from the file
		// header in _AttachToDataFileReader.
		RegionByteOffsetInDataFile = new Int32[latRegs, lngRegs];
		RegionByteOffsetInDataFileDim = new System.Drawing.Size(lngRegs, latRegs);
	}



	/// <summary>
	/// Loads the elevation region holding the specified sample indices from the data file into the super region.
	/// Returns null when no data file is open.
	/// </summary>
	private ElevationRegion LoadRegion(ElevationSuperRegion superRegion, int ltIndex, int lgIndex)
	{
		if (_dataFile == null)
		{
			return null;
		}
		LoadRegionCount++;
		int ltRegionIndex = ltIndex >> 8;
		int lgRegionIndex = lgIndex >> 8;
		int subLtRegionIndex = ltRegionIndex & _superRegionSubIndexMask;
		int subLgRegionIndex = lgRegionIndex & _superRegionSubIndexMask;

		ElevationRegion region = null;
		// The region is checked again inside the lock, so two callers cannot load the same region
		// twice.
		lock (DataLock)
		{
			region = superRegion.Regions[subLtRegionIndex, subLgRegionIndex];
			if (region == null)
			{
				IsLoadingScope = true;
				try
				{
					region = new ElevationRegion(this, ltRegionIndex, lgRegionIndex);


					int dataByteOffset = 0;
					try
					{
						// An index outside the offset table falls back to region (0,0)'s offset,
						// so that region's data is returned for the requested position.
						dataByteOffset = RegionByteOffsetInDataFile[ltRegionIndex, lgRegionIndex];
					}
					catch (Exception)
					{   // Use the known good offset for (0,0)
						dataByteOffset = RegionByteOffsetInDataFile[0, 0];
					}

					// Seek and read share one stream, so they must stay inside DataLock together.
					_dataFile.Seek(dataByteOffset, System.IO.SeekOrigin.Begin);
					region.ReadFromStream(_dataReader);

					superRegion.Regions[subLtRegionIndex, subLgRegionIndex] = region;
					region.LastAccessTime = Time.ApplicationTime;
					TotalRegionsLoaded++;
					_totalBytesLoaded.Bytes += region.DataBytes.Length;
				}
				finally
				{
					IsLoadingScope = false;
				}
			}
		}

		return region;
	}


	private void _CloseDataReader()
	{
		try
		{
			if (_dataReader != null)
			{
				_dataReader.Close();
				_dataReader = null;
			}
			if (_dataFile != null)
			{
				_dataFile.Close();
				_dataFile.Dispose();
				_dataFile = null;
			}
		}
		catch
		{
		}
	}

	public void OnResourceUpdated()
	{
	}

	public bool IsEnabled
	{
		get { return _dataFile != null; }
	}
	/// <summary>
	/// Reloads the FileStream and BinaryReader.
	/// </summary>
	public void Enable()
	{
		if (_dataFile != null)
		{   // Already enabled.
			return;
		}
		Lock.ExecuteChecked(DataLock, "Enable", _AttachToDataFileReader);
	}
	/// <summary>
	/// Destroys the FileStream and BinaryReader.
	/// </summary>
	public void Disable()
	{
		Lock.ExecuteChecked(DataLock, "Disable", _CloseDataReader);
	}

	/// <summary>
	/// True = exists, False = does not exist, Null = insufficient data, check again later.
	/// </summary>
	public static bool? DoesDataFileExist(int levelOfDetail, bool isFiltered, bool notForced = true)
	{
		var doesNotExistUntil = s_DataFilesFound[levelOfDetail];
		if (doesNotExistUntil.Exists) return true;

		if (notForced && Time.ApplicationTime < doesNotExistUntil.DoesNotExistUntil)
		{
			return null;
		}
		if (Constants.StaticDataDir == null)
		{   // Initialization issue.
			Log.WarnLimited("DoesDataFileExist - called before Constants.Initialize()");
			Constants.EnsureInitialized("DoesDataFileExist()");
		}

		string filename = DataFolder + GetSavedFilename(levelOfDetail, isFiltered);
		bool exists = Utilities.Paths.FileExists(filename);
		if (exists)
		{
			s_DataFilesFound[levelOfDetail] = (Time.Zero, true, 0);
			return true;
		}
		else
		{
			// The decrement is applied to the tuple copy, and the new count is stored back below.
			// A warning is logged about once every 41 misses, and rechecks are spaced 2 seconds
			// apart.
			if (doesNotExistUntil.LogLimit-- <= 0)
			{   // Throw a log
				doesNotExistUntil.LogLimit = 40;
				Log.WarnLimited("ElevationMap.LoadFromDisk() - file not found: {0}, {1}, {2}", levelOfDetail, isFiltered, filename);
			}
			Time time = Time.ApplicationTime + Time.FromMilliseconds(2000);
			s_DataFilesFound[levelOfDetail] = (time, false, doesNotExistUntil.LogLimit);
			return false;
		}
	}



	private void _AttachToDataFileReader()
	{
		// Any earlier stream is closed first, so re-enabling never leaks a handle.
		_CloseDataReader();

		if (DataFile == null)
		{
			string filename = DataFolder + GetSavedFilename(LevelOfDetail, IsFiltered);
			DataFile = FileResource.GetOrCreateFileResource(filename, this);
        }

		if (Utilities.Paths.FileExists(DataFile.Filepath))
		{
			_dataFile = System.IO.File.OpenRead(DataFile.Filepath);
			_dataReader = new System.IO.BinaryReader(_dataFile);
			// The file header order is bounds, then array size, then one Int32 offset per region
			// in latitude-major order.
			GeoRect bounds = Serialization.Rectangle.Read(_dataReader);
			GeoAreaArraySize dimensions = Serialization.ArraySize.Read(_dataReader);

			// Offsets are read only after SetAreaAndArraySize, because that call sizes
			// RegionByteOffsetInDataFile.
			SetAreaAndArraySize(bounds, dimensions, false);

			// Reads the byte offsets for each region (rows haven't been loaded as of yet)
			for (int latIndex = 0; latIndex < FullCoverageRegionArraySize.LatitudeDimension; latIndex++)
			{
				for (int lngIndex = 0; lngIndex < FullCoverageRegionArraySize.LongitudeDimension; lngIndex++)
				{
					Int32 byteOffset = _dataReader.ReadInt32();
					RegionByteOffsetInDataFile[latIndex, lngIndex] = byteOffset;
				}
			}
		}
	}


	public static ElevationMap LoadFromDisk(int levelOfDetail, bool isFiltered)
	{
		bool? doesDataFileExist = DoesDataFileExist(levelOfDetail, isFiltered, true);
		// A null result means the file is in its recheck backoff; callers get null and should try
		// again later.
		if (!doesDataFileExist.HasValue) return null;
		if (!doesDataFileExist.Value)
		{
			return null;
		}

		ElevationMap elevMap = new ElevationMap(levelOfDetail, isFiltered);
		Lock.Execute(elevMap.DataLock, "LoadFromDisk",
			elevMap._AttachToDataFileReader, 300);
		// A file that vanished between the existence check and open leaves the map disabled, so it
		// is disposed and null is returned.
		if (!elevMap.IsEnabled)
		{
			elevMap.Dispose();
			return null;
		}
		return elevMap;
	}

	public override int GetCurrentMemoryUsageInBytes()
	{
		int[] lostMemory;
		return GetCurrentScopeSizeInBytes(out lostMemory);
	}

	public int GetCurrentScopeSizeInBytes(out int[] sectorTypeCounts)
	{
		// The fixed 64-byte header is counted even when no regions are loaded. sectorTypeCounts is
		// allocated but never filled here.
		int headerSize = 64;
		sectorTypeCounts = new int[4];
		int sizeInBytes = headerSize;
		if (SuperRegions == null) return sizeInBytes;

		var regionArray = SuperRegions;
		int ltRegUp = regionArray.GetUpperBound(0);
		int lgRegUp = regionArray.GetUpperBound(1);
		for (var ltRegIdx = regionArray.GetLowerBound(0); ltRegIdx <= ltRegUp; ltRegIdx++)
		{
			for (var lgRegIdx = regionArray.GetLowerBound(1); lgRegIdx <= lgRegUp; lgRegIdx++)
			{
				ElevationSuperRegion regionBeingMod = regionArray[ltRegIdx, lgRegIdx];
				if (regionBeingMod != null)
				{
					// traverse the super-region
					ElevationRegion[,] subArrayMod = regionBeingMod.Regions;
					int ltSubUp = subArrayMod.GetUpperBound(0);
					int lgSubUp = subArrayMod.GetUpperBound(1);
					for (var ltSubIdx = subArrayMod.GetLowerBound(0); ltSubIdx <= ltSubUp; ltSubIdx++)
					{
						for (var lgSubIdx = subArrayMod.GetLowerBound(1); lgSubIdx <= lgSubUp; lgSubIdx++)
						{
							ElevationRegion regionMod = subArrayMod[ltSubIdx, lgSubIdx];
							if (regionMod != null)
							{
								sizeInBytes += regionMod.GetSizeInBytes();
							}
						}
					}
				}
			}
		}

		return sizeInBytes;
	}
}
