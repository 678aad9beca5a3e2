/*
 * Abstract base for elevation maps that fit a geographic coverage rectangle onto a grid of height
 * samples at a chosen level of detail. The constructor fixes the sample spacing in coordinate base
 * units as a power of two that grows with the level of detail. A subclass then calls
 * SetAreaAndArraySize to record the coverage area and array dimensions and to derive spacing,
 * half-spacing, reciprocal and bound values. Until that call, the bound and dimension fields keep
 * their initial defaults. That call also checks the spacing implied by area and array size against
 * the level-of-detail spacing, and below level 5 it flags the database as corrupted on a mismatch.
 */
using System;
using System.Collections.Concurrent;

namespace lorriRo.Elevations
{
    public abstract class BaseElevationMap : IElevationMap
    {
        protected Coordinate _halfSampleSpacing;

        /// <summary>
        /// Set once in the constructor; a sample count shifted left by it gives base units, as
        /// SetAreaAndArraySize does for the array dimensions.
        /// </summary>
        public int CoordinateBaseUnitBitShiftsToSampleIndex;

        public const int BaseCoordinateBaseUnitBitShiftsToSampleIndex = 13; //Notes: This should be set based on the size of the grid (reference this.ActualCoordinatesPerSamplePoint)
        /// <summary>
        /// 1 &lt;&lt; 13 gives 8192 base units per sample at level of detail zero.
        /// </summary>
        public const int BaseCoordinateBaseUnitsPerSampleIndex = 1 << BaseCoordinateBaseUnitBitShiftsToSampleIndex;

        protected double _heightSampleSpacingInverseLatitude;
        protected double _heightSampleSpacingInverseLongitude;

        protected GeoRectangle _databaseCoverageArea;
        protected GeoAreaArraySize _databaseCoverageAreaSampleArraySize;

        protected int _databaseCoverageLtDimension = 0x2A00; //Default value in case someone doesn't set one
        protected int _databaseCoverageLgDimension = 0x5400; //Default value in case someone doesn't set one

        protected int _MaxLtBaseUnits;
        protected int _MaxLgBaseUnits;

        public abstract int GetCurrentMemoryUsageInBytes();

        /// <summary>
        /// Initial bounds, each written as a whole number of samples shifted by the base shift;
        /// SetAreaAndArraySize replaces all four with the converted coverage corners.
        /// </summary>
        internal int _MinCoordLtBaseUnits = BaseCoordinateBaseUnitsPerSampleIndex;

        internal int _MinCoordLgBaseUnits = -(43201 << BaseCoordinateBaseUnitBitShiftsToSampleIndex);
        protected int _MaxCoordLtBaseUnits = 21505 << BaseCoordinateBaseUnitBitShiftsToSampleIndex;
        protected int _MaxCoordLgBaseUnits = -(193 << BaseCoordinateBaseUnitBitShiftsToSampleIndex);

        //NOTE: Set this so the LOCKING system is locking a smaller set of objects
        public readonly object DataLock = new object();

        protected BaseElevationMap(int levelOfDetail, bool isFiltered)
        {
            LevelOfDetail = levelOfDetail;
            IsFiltered = isFiltered;
            // Each extra level of detail doubles the spacing: LOD 0 gives shift 13 and 8192 base
            // units per sample, and LOD 2 gives shift 15 and 32768.
            CoordinateBaseUnitBitShiftsToSampleIndex = BaseCoordinateBaseUnitBitShiftsToSampleIndex + levelOfDetail;
            CoordinateBaseUnitsPerSampleSpacing = (1 << CoordinateBaseUnitBitShiftsToSampleIndex);
        }

        protected virtual void SetAreaAndArraySize(GeoRect fullCoverageArea, GeoAreaArraySize sampleArraySize, bool addHalfSampleOffset)
        {
            _databaseCoverageAreaSampleArraySize = sampleArraySize;

            //These are only for convenience/readability in the local code
            _databaseCoverageLtDimension = sampleArraySize.LatitudeDimension;
            _databaseCoverageLgDimension = sampleArraySize.LongitudeDimension;

            // Example: 0x2A00 (10752) rows at shift 13 gives 10752 << 13 = 88,080,384 base units.
            _MaxLtBaseUnits = (_databaseCoverageLtDimension << CoordinateBaseUnitBitShiftsToSampleIndex);
            _MaxLgBaseUnits = (_databaseCoverageLgDimension << CoordinateBaseUnitBitShiftsToSampleIndex);

            // The spacing implied by area and array size, converted to base units, must match in
            // both axes and equal the spacing fixed by the level of detail. A mismatch is logged,
            // but the method still goes on to set every other field.
            var sampleSpacing = FindSampleSpacing(fullCoverageArea, _databaseCoverageAreaSampleArraySize);
            HeightSampleSpacing = sampleSpacing;
            int heightSampleSpacingLatBaseUnits = Coordinate1.FromRadians(sampleSpacing.Latitude).BaseUnits;
            int heightSampleSpacingLonBaseUnits = Coordinate1.FromRadians(sampleSpacing.Longitude).BaseUnits;
            if (heightSampleSpacingLatBaseUnits != heightSampleSpacingLonBaseUnits || heightSampleSpacingLatBaseUnits != SampleSpacing.Latitude.BaseUnits)
            {
                // Below LOD 5 a mismatch marks the geographic database as corrupted in persisted
                // state and saves it at once; LOD 5 and above only log a warning.
                if (LevelOfDetail < 5)
                {
                    Log.Critical("Sample Spacing for database is inconsistent with expected value. Critical Failure!: {0} != {1} base units", SampleSpacing.Latitude.BaseUnits, heightSampleSpacingLatBaseUnits);

                    CurrentState.PersistentState2.IsGeographicDatabaseCorrupted = true;
                    CurrentState.PersistentState2.Save();
                }
                else
                {
                    Log.Warn("ElevationMap.LOD5/6 still has a mismatch issue -- but it doesn't seem to be causing us any issues (nothing detected yet).");
                }
            }

            _halfHeightSampleSpacing = new GeoCoordinate(0.5 * sampleSpacing.Latitude, 0.5 * sampleSpacing.Longitude);
            _halfSampleSpacing = Coordinate.FromRadians(_halfHeightSampleSpacing.Latitude, _halfHeightSampleSpacing.Longitude);
            // These reciprocals let a radian offset be turned into a sample count by multiplying
            // instead of dividing.
            _heightSampleSpacingInverseLatitude = 1.0 / sampleSpacing.Latitude;
            _heightSampleSpacingInverseLongitude = 1.0 / sampleSpacing.Longitude;

            DatabaseCoverageArea = fullCoverageArea;
            // The coverage corners are converted to Coordinate form, and their base units
            // overwrite the default bounds from the field initialisers.
            Coordinate min = Coordinate.FromRadians(fullCoverageArea.MinCoordinate.Latitude, fullCoverageArea.MinCoordinate.Longitude);
            Coordinate max = Coordinate.FromRadians(fullCoverageArea.MaxCoordinate.Latitude, fullCoverageArea.MaxCoordinate.Longitude);
            _databaseCoverageArea = new GeoRectangle(min, max);
            _MinCoordLtBaseUnits = min.Latitude.BaseUnits;
            _MaxCoordLtBaseUnits = max.Latitude.BaseUnits;
            _MinCoordLgBaseUnits = min.Longitude.BaseUnits;
            _MaxCoordLgBaseUnits = max.Longitude.BaseUnits;
        }

        /// <summary>
        /// Divides the area's span on each axis by that axis's sample count; for example, a
        /// latitude span of 0.2 rad over 200 samples gives 0.001 rad.
        /// </summary>
        public static GeoCoordinate FindSampleSpacing(GeoRect coverageArea, GeoAreaArraySize sampleArraySize)
        {
            //Find the size of the indivitual sample spacing based upon the pattern of RxG
            var latTime = coverageArea.Span;
            return new GeoCoordinate(latTime.Latitude / sampleArraySize.LatitudeDimension, latTime.Longitude / sampleArraySize.LongitudeDimension);
        }

        public GeoCoordinate HeightSampleSpacing { get; private set; }

        /// <summary>
        /// Rebuilt on each read from the level-of-detail spacing, with the same value on both axes;
        /// SetAreaAndArraySize checks the derived spacing against it.
        /// </summary>
        public Coordinate SampleSpacing { get { return Coordinate.FromBaseUnits(CoordinateBaseUnitsPerSampleSpacing, CoordinateBaseUnitsPerSampleSpacing); } }

        public bool IsLoadingScope { get; protected set; }
        protected GeoCoordinate _halfHeightSampleSpacing { get; private set; }

        public int CoordinateBaseUnitsPerSampleSpacing { get; private set; }
        public GeoRect DatabaseCoverageArea { get; protected set; }

        public int LevelOfDetail { get; protected set; }

        public bool IsFiltered { get; protected set; }

        //
        // IElevationMap objects
        //
        public abstract Altitude GetElevation(Coordinate coord);
    }
}
