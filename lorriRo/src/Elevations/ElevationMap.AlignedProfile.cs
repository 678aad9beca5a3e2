using System;

namespace lorriRo.Elevations;

public partial class ElevationMap
{
	/// <summary>
	/// Levels of detail by the spacing of their samples: level 0 holds a sample every 8192 base
	/// units, which is 15 arc seconds.
	/// </summary>
	public static class Resolution
	{
		public const int ArcSecond15 = 0;
	}

	/// <summary>
	/// Fills elevations (feet) for an area already aligned to the sample grid: entry [lt, lg] is
	/// the sample lt rows north and lg columns east of the area's minimum corner. A new array is
	/// made when there is none, when it is too small, or, with allocateExactSize, when its size
	/// differs. Fails when the area is not inside the database coverage.
	/// </summary>
	private bool _GetAlignedAreaProfileP2000(ref GeoRectangle area, GeoAreaArraySize gridDimensions, bool allocateExactSize, ref Int16[,] elevations)
	{
		return _FillAlignedSamples(area, gridDimensions, allocateExactSize, ref elevations, out _, out _);
	}

	/// <summary>
	/// As _GetAlignedAreaProfileP2000 with an array of the exact size, also giving the lowest and
	/// highest elevation of the area.
	/// </summary>
	private bool _GetAlignedAreaProfile_FAST(ref GeoRectangle area, GeoAreaArraySize gridDimensions, ref Int16[,] elevations, out Int16 minElev, out Int16 maxElev)
	{
		return _FillAlignedSamples(area, gridDimensions, true, ref elevations, out minElev, out maxElev);
	}

	private bool _FillAlignedSamples(GeoRectangle area, GeoAreaArraySize gridDimensions, bool allocateExactSize, ref Int16[,] elevations, out Int16 minElev, out Int16 maxElev)
	{
		minElev = 0;
		maxElev = 0;
		int ltDim = gridDimensions.LatitudeDimension, lgDim = gridDimensions.LongitudeDimension;
		if (ltDim <= 0 || lgDim <= 0 || !_databaseCoverageArea.Encloses(area))
			return false;

		bool sizeDiffers = elevations == null || elevations.GetLength(0) != ltDim || elevations.GetLength(1) != lgDim;
		bool tooSmall = elevations == null || elevations.GetLength(0) < ltDim || elevations.GetLength(1) < lgDim;
		if (tooSmall || (allocateExactSize && sizeDiffers))
			elevations = new Int16[ltDim, lgDim];

		Int16 min = Int16.MaxValue, max = Int16.MinValue;
		int spacing = CoordinateBaseUnitsPerSampleSpacing;
		int ltOffset = area.MinCoordinate.Latitude.BaseUnits - _MinCoordLtBaseUnits;
		int lgOffset = area.MinCoordinate.Longitude.BaseUnits - _MinCoordLgBaseUnits;
		lock (DataLock)
		{
			for (int lt = 0; lt < ltDim; lt++)
			{
				int ltBaseUnits = Math.Min(_MaxLtBaseUnits - 1, ltOffset + lt * spacing);
				for (int lg = 0; lg < lgDim; lg++)
				{
					int lgBaseUnits = Math.Min(_MaxLgBaseUnits - 1, lgOffset + lg * spacing);
					Int16 feet = (Int16)_GetElevation(ltBaseUnits, lgBaseUnits)._Feet;
					elevations[lt, lg] = feet;
					if (feet < min) min = feet;
					if (feet > max) max = feet;
				}
			}
		}
		minElev = min;
		maxElev = max;
		return true;
	}
}
