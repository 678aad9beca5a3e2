using System;
using System.IO;

namespace lorriRo.Elevations
{
  /// <summary>
  /// Single shared instance that holds one map slot per detail level (0 to 6) along with the
  /// cache-cleaning state for all of them.
  /// </summary>
  public class ElevationService
  {
    public static readonly ElevationService Instance = new ElevationService();

    public const int DetailLevelCount = 7; // 0 -> 6
    public const int MaxDetailLevel = DetailLevelCount - 1;

    ElevationMap[] _mapArray = new ElevationMap[DetailLevelCount]; // 0 -> 6
    bool[] _mapsLoaded = new bool[DetailLevelCount];
    Time _timeToCheckForInvalidMaps;

    public void ResetMaps() { _mapsLoaded = new bool[DetailLevelCount]; }

    public ElevationMap GetOrCreateMap(int detailLevel, bool isFiltered = false)
    {
      // Out-of-range levels are clamped rather than rejected, so callers can pass a computed level
      // without checking it first.
      if (detailLevel < 0)
          detailLevel = 0;
      if (detailLevel >= DetailLevelCount)
          detailLevel = MaxDetailLevel;
      var map = _GetOrCreateMap(detailLevel, isFiltered);
      // A missing map falls back to the next coarser level, but only while the level is below 4. A
      // request for level 0 can climb to level 4 at most, and levels 4 to 6 return null when their
      // map is absent.
      if (map == null && detailLevel < 4)
          return GetOrCreateMap(detailLevel + 1, isFiltered);
      return map;
    }

    private ElevationMap _GetOrCreateMap(int detailLevel, bool isFiltered)
    {
      var map = _mapArray[detailLevel];
      // A slot whose map reports a different level is treated the same as an empty slot.
      if (map == null || map.LevelOfDetail != detailLevel)    // for the Android Cache expect the map to be cleared since it could have it's cache bytes purged
      {
        // This timer is shared by every level, so at most one level is invalidated and reloaded
        // per 2-second window. Other levels keep their current entry, even a null one, until a
        // later window.
        if (Time.ApplicationTime > _timeToCheckForInvalidMaps)
        {
          _timeToCheckForInvalidMaps = Time.ApplicationTime + Time.FromSeconds(2);
          map = null;
          _mapsLoaded[detailLevel] = false;
        }
      }

      if (map == null && !_mapsLoaded[detailLevel])
      {
        // The flag is set before loading, so a load that returns null is not retried on every
        // call. It is retried only after the invalidation above clears the flag.
        _mapsLoaded[detailLevel] = true;
        map = ElevationMap.LoadFromDisk(detailLevel, isFiltered);
        _mapArray[detailLevel] = map;
      }
      return map;
    }

    public ByteCount TotalBytesLoaded { get; private set; }

    /// <summary>
    /// If there is just regular Elevation data available, it will be all detail levels other than the "9x" folder
    /// </summary>
    public bool IsElevationDataAvailable()
    {
      // A true result is cached for good. A false result is re-checked at most every 3 seconds. A
      // null result means no check has finished yet.
      if (s_IsElevationDataAvailable == null || (s_IsElevationDataAvailable == false && Time.ApplicationTime > s_TimeToCheckForElevationData))
      {
        var isTryingForFirstTime = s_IsElevationDataAvailable == null;

        var elevationDataDir = Constants.StaticDataDir + "Elevations/";

        // This path returns without caching anything, so while the folder is missing every call
        // checks the directory again.
        if (Directory.Exists(elevationDataDir) == false)
            return false; // there is no Elevations folder and therefore no elevation data available

        // just for a sanity check, make sure at least the first file is present:
        var elevationFile = elevationDataDir + "ElevationMap2-U0.bin";
        if (Utilities.Paths.FileExists(elevationFile) == false)
        {
          // The warning is logged only on the first check, so the 3-second retries do not flood
          // the log.
          if (isTryingForFirstTime)
            Log.Warn("Elevation Data MISSING!!!! : {0}", elevationFile);

          s_TimeToCheckForElevationData = Time.ApplicationTime + Time.FromSeconds(3);
          s_IsElevationDataAvailable = false;
        }
        else
          s_IsElevationDataAvailable = true;
      }
      return s_IsElevationDataAvailable.Value;
    }
    static bool? s_IsElevationDataAvailable;
    static Time s_TimeToCheckForElevationData;

    #region Cache Cleaning
    /// <summary>
    /// These ages are cutoffs passed to each map's CleanCache: 1 minute when aggressive, 5 minutes
    /// when normal. Cleaning runs at most once a minute in normal mode.
    /// </summary>
    static public Time AggressiveAgeThreshold = Time.FromMilliseconds(1*60*1000);
    static public Time NormalAgeThreshold = Time.FromMilliseconds(5*60000);
    static public Time CacheCleaningInterval = Time.FromMilliseconds(1*60000);
    public ByteCount AggressiveThresholdKB = ByteCount.FromMB(1);
    /// <summary>
    /// Once set, this overrides AggressiveThresholdKB for the tier choice below. It is set to twice
    /// the bytes still loaded after a cleaning pass.
    /// </summary>
    public ByteCount? AdjustedAggressiveThresholdBytes; // if this is not null, use this value rather than the const
    Time _timeForNextCacheCleaning = Time.Zero;
    Time _earliestTimeForNextCacheCleaning = Time.Zero;

    // CleanCaches is called by the ElevationThread every time it is done reading/writing to the Elevations Files, so this should get called fairly regularly
    public void CleanCaches()
    {
      // The tier depends on the threshold T. Below T, cleaning is normal and throttled. From T up
      // to 2T, it is aggressive. At 2T or more, it is aggressive and forced. With T = 1 MB and 1.5
      // MB loaded, the aggressive path runs. The maps' counts grow as regions load, so the total
      // is summed afresh here.
      var loadedByteCount = ByteCount.Zero;
      foreach (var map in _mapArray)
        if (map != null)
          loadedByteCount += map.TotalBytesLoaded;
      TotalBytesLoaded = loadedByteCount;
      var adjustedThreshold = AdjustedAggressiveThresholdBytes ?? AggressiveThresholdKB;
      var wasCleaned = false;
      if (TotalBytesLoaded < adjustedThreshold)
      { // Everything is normal: really, this is what usually happen when the app is running, we just go through here every so often and do nothing
        wasCleaned = _CleanCaches(isAggressive:false, isForced:false);
      }
      else if (TotalBytesLoaded.Bytes < 2 * adjustedThreshold.Bytes)
        wasCleaned = _CleanCaches(isAggressive:true, isForced:false); // we're getting aggressive
      else
        // We are really tight on memory: get rid of everything we can
        wasCleaned = _CleanCaches(isAggressive:true, isForced:true);

      // TotalBytesLoaded only drops when a pass actually ran, so the adjustment is skipped when
      // cleaning was throttled.
      if (wasCleaned)
      {
        // If there is an Override threshold, Double what we were getting rid of after CleanCaches() . If there's still more than the threshold, get rid of it.
        // If what we were unloading doubled is less than the threshold, don't try to unload anymore (and remove the adjustment after the adjustment has been properly done once)
        if (TotalBytesLoaded.Bytes < (adjustedThreshold.Bytes>>1)) // if we're below half of what the threashold is, say that's good for now, and set the adjustment to unload down to twice that
        {
          if (AdjustedAggressiveThresholdBytes != null)
          {
            // For example, with an override of 4 MB and 1.5 MB left, the new override is 3 MB. If
            // twice the remaining bytes is under the 1 MB default, the override is dropped.
            AdjustedAggressiveThresholdBytes = new ByteCount(TotalBytesLoaded.Bytes * 2);
            if (AdjustedAggressiveThresholdBytes < AggressiveThresholdKB)
              AdjustedAggressiveThresholdBytes = null; // This means we're back normal...
          }
        }
        else
          AdjustedAggressiveThresholdBytes = new ByteCount(TotalBytesLoaded.Bytes * 2);
      }
    }

    bool _CleanCaches(bool isAggressive, bool isForced)
    {
      var now = Time.ApplicationTime;
      // Normal passes respect the one-minute interval. Every pass, aggressive ones included, also
      // respects the 7-second minimum gap below.
      if (!isAggressive && now < _timeForNextCacheCleaning)
        return false;
      if (now < _earliestTimeForNextCacheCleaning)
        return false;

      _earliestTimeForNextCacheCleaning = now + Time.FromMilliseconds(7 * 1000); // At the absolute very least, we make sure we wait 7 seconds before we clean one of these again...
      _timeForNextCacheCleaning = now + CacheCleaningInterval;

      var age = isAggressive ? AggressiveAgeThreshold : NormalAgeThreshold;
      // Cached entries older than now minus the chosen age are handed to each map to discard. The
      // sum of what each map reports replaces TotalBytesLoaded.
      var ageThreshold = Time.ApplicationTime - age;
      ByteCount totalByteCount = ByteCount.Zero;
      foreach (var map in _mapArray)
        if (map != null)
          totalByteCount += map.CleanCache(ageThreshold);

      TotalBytesLoaded = totalByteCount;
      return true;
    }

    #endregion // Cache Cleaning

    #region Detail Levels

    public int GetDetailLevelForSpacing(Distance sampleSpacing, int oversamplingPower)
    {
      bool _;
      return GetDetailLevelForSpacing(sampleSpacing, oversamplingPower, out _);
    }

    public int GetDetailLevelForSpacing(Distance sampleSpacing, int oversamplingPower, out bool isOverflowed)
    {
      const int maxDetailLevel = MaxDetailLevel;  //6
      // Each unit of divBits32 is 2^(11 - oversamplingPower) feet. oversamplingPower must be 9 or
      // less so that the shift on the next line is not negative.
      var metersBitShift = 11 - oversamplingPower; // we want (up to) 4x oversampling

      var valueForRounding = 1 << (metersBitShift - 2); // so that we're rounding 1/4 of the way to the next unit
      // For example, with oversamplingPower 2 and a spacing of 1000 ft, the shift is 9 and the
      // rounding term is 128. (1000 + 128) >> 9 gives 2, compare is 2 + 0 = 2, and one halving
      // gives detail level 1.
      var divBits32 = (sampleSpacing.Feet + valueForRounding) >> metersBitShift;
      var compare = divBits32 + (divBits32 >> 2); // multiply by 1.25 to try to 'oversample'.

      // Now divide by 2 using BitShifts and see how many times we hve to do that on Compare to get to 1
      var detailLevel = 0;
      isOverflowed = false;
      // The level counts how many halvings bring compare down to 1, capped at MaxDetailLevel (6).
      // A spacing that rounds to 0 or 1 unit gives level 0.
      for (;compare > 1 && detailLevel < maxDetailLevel;++detailLevel)
      {
        compare = compare>>1;
        if (detailLevel >= maxDetailLevel)
        {
          isOverflowed = true;
          break;
        }
      }

      return detailLevel;
    }

    #endregion // Detail Levels

    #region Known Elevations

    public Altitude GetElevation(int detailLevel, bool useFilteredData, Coordinate coord)
    {
      // This goes through the coarser-level fallback, so the map used may be coarser than
      // detailLevel.
      var map = GetOrCreateMap(detailLevel:detailLevel, isFiltered:useFilteredData);
      if (map == null)
      {
        Log.WarnLimited("ElevationService.GetElevation() - failed to find map: {0}, {1}", detailLevel, useFilteredData);
        // A missing map yields zero altitude rather than an exception. The warning goes through
        // the limited logger.
        return Altitude.Zero;
      }
      return map.GetElevation(coord);
    }

    #endregion // Known Elevations
  }
}
