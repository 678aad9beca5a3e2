
/*
 * Stores one node of a 4x4 spatial grid tree and handles adding items, growing and trimming
 * storage, unloading, keep-loaded marking, and content counts and byte sizes. Each of the 16
 * sub-Sector cells is one bit of a ushort, and an item's cells are found by ANDing two static
 * bound tables built once in the static constructor. _subSectors is indexed by content rank,
 * meaning the position of a cell's bit among the set bits of _subSectorContentMask, not by grid
 * index. MarkLoadedSectorsInArea and MarkAllLoadedSectors set _keepLoaded, and
 * UnloadExpiredSectors reads it later, so marking must come before the expire pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace lorriRo.Data
{
	public partial class Sector<T>
	{
		private byte _subSectorIndex;
		/// <summary>
		/// Log2 of one sub-Sector's span in base units. The constructor sets it to the full span
		/// shift minus 2 because each axis has 4 = 2^2 cells: a full shift of 10 (1024 units) gives
		/// 8 (256 units per cell).
		/// </summary>
		public readonly byte BitShiftSubSectorIndex;
		private ushort _subSectorContentMask; // One bit per sub-Sector that holds content.
		private ushort _subSectorsLoadedMask; // One bit per sub-Sector that is loaded.
		/// <summary>
		/// Minimum coordinate divided by the sub-Sector span. Subtracting it from an area's shifted
		/// coordinate gives a 0-based grid column or row.
		/// </summary>
		private int _minLtIndex;
		private int _minLgIndex;
		/// <summary>
		/// Only the first LocalContentCount slots are valid; any slack slots after them hold a null
		/// Item.
		/// </summary>
		private ItemEntry[] _localContents;
		private LargeItemEntry[] _largeContents;
		/// <summary>
		/// A slot holds null while that sub-Sector is unloaded; the slot number is the content
		/// rank, not the grid index.
		/// </summary>
		private Sector<T>[] _subSectors;
		private HeaderRecordSet _subSectorHeaders;
		internal bool _keepLoaded;
		public static SearchStatistics SearchStats;

		/// <summary>
		/// GridSize is the cells per axis, GridCount the total cells, and MaxIndex1 the highest
		/// index on one axis.
		/// </summary>
		private const int GridSize = 4;
		private const int GridCount = 16;
		private const int MaxIndex1 = 3;

		/// <summary>
		/// For cell index i, MinBoundsMasks holds every cell at or beyond i on both axes and
		/// MaxBoundsMasks every cell at or before it; ANDing min[a] with max[b] gives the rectangle
		/// of cells from a to b.
		/// </summary>
		private static int[] MinBoundsMasks;
		private static int[] MaxBoundsMasks;


		public SubSectorIndex LocalSectorIndex
		{
			get { return new SubSectorIndex(_subSectorIndex); }
			set { _subSectorIndex = value.Index; }
		}

		public Coordinate1 SubSectorSize
		{
			get { return Coordinate1.FromDegrees((1 << BitShiftSubSectorIndex) * Coordinate1.DegreesPerBaseUnit); }
		}

		public Coordinate1 Size
		{
			get { return Coordinate1.FromBaseUnits(SubSectorSize.BaseUnits * GridSize); }
		}

		public Coordinate GetCenter(Coordinate baseOffset)
		{
			// Twice the sub-Sector span, which is half the 4-cell Sector span: with a shift of 8
			// this is 512, half of 1024.
			int halfSize = 1 << (BitShiftSubSectorIndex + 1);
			Coordinate center = MinimumCoordinate + baseOffset;
			center.Latitude.BaseUnits += halfSize;
			center.Longitude.BaseUnits += halfSize;
			return center;
		}

		public Coordinate MinimumCoordinate
		{
			// Shifting back multiplies the stored indices by the span, so the result is aligned to
			// a sub-Sector boundary; low bits of the constructor's minCoordinate are lost.
			get { return Coordinate.FromBaseUnits(_minLtIndex << BitShiftSubSectorIndex, _minLgIndex << BitShiftSubSectorIndex); }
		}

		public int LocalContentCount { get; private set; }

		public int LocalLargeItemCount
		{
			get { return _largeContents == null ? 0 : _largeContents.Length; }
		}

		public ItemEntry[] LocalContents { get { return _localContents; } }

		public LargeItemEntry[] LargeContents { get { return _largeContents; } }

		public bool AreAnySubSectorsLoaded { get { return _subSectors != null; } }

		public int SubSectorCount { get { return _subSectorHeaders.Count; } }

		public bool AreAllSubSectorsLoaded { get { return _subSectorContentMask == _subSectorsLoadedMask; } }


		public Sector(Sector<T> parent, byte subSectorIndex, byte fullSpanBaseUnitBitShift, Coordinate minCoordinate)
			: this(parent, subSectorIndex, fullSpanBaseUnitBitShift, minCoordinate, 0)
		{
		}

		public Sector(Sector<T> parent, byte subSectorIndex, byte fullSpanBaseUnitBitShift, Coordinate minCoordinate, int initialLocalContentCapacity)
		{
			_subSectorIndex = subSectorIndex;
			BitShiftSubSectorIndex = (byte)(fullSpanBaseUnitBitShift - 2);
			_minLtIndex = minCoordinate.Latitude.BaseUnits >> BitShiftSubSectorIndex;
			_minLgIndex = minCoordinate.Longitude.BaseUnits >> BitShiftSubSectorIndex;

			if (initialLocalContentCapacity > 0)
				_localContents = new ItemEntry[initialLocalContentCapacity];
		}

		static Sector()
		{
			// Statics are per closed generic type, so each T gets its own copy of the bound
			// tables.
			SetMinMaxBoundsBitMasks();
		}


		public override string ToString()
		{
			// Prints the grid index, the local item count, and the sub-Sector header count.
			return LocalSectorIndex + "[" + LocalContentCount + ", " + SubSectorCount + "]";
		}


		public void Add(T item, SectorTree<T> tree)
		{
			// Duplicate ID 0 marks the entry as not a duplicate, since IsDuplicate tests
			// DuplicateID > 0.
			Add(item, 0, tree);
		}

		private void Add(T item, ushort duplicateID, SectorTree<T> tree)
		{
			var area = item.GetBoundingRegion();
			// Moves the region into the tree-relative frame that _minLtIndex and _minLgIndex use,
			// so the shifts below line up with this Sector's grid.
			GeoRectangle.AdjustAreaToLocalizedCoordinates(ref area, tree.Settings.MinCoordinate);

			ushort mask = _FindLocalContentSubSectorMask(ref area);
			// A mask of 0 means the area misses this Sector on at least one axis, so the item is
			// logged and not stored.
			if (mask == 0)
			{
				Log.Error("Sector.Add() - called for item that is out-of-bounds: {0} => {1}, {2}, {3}", item.GetBoundingRegion(), area, item, this);
				return;
			}

			// The count is raised before the capacity check. On growth the array gets
			// SplitMaxCountLocalContent extra slots so later adds need not reallocate; Trim
			// shrinks it again.
			LocalContentCount++;
			if (_localContents == null || LocalContentCount > _localContents.Length)
				_RecreateLocalContentArrays(LocalContentCount + tree.Settings.SplitMaxCountLocalContent);

			_localContents[LocalContentCount - 1] = new ItemEntry { Item = item, SubSectorMask = mask, DuplicateID = duplicateID };
		}


		// Duplicates are handed over to the caller (unless unloading everything), since other Sectors may still reference them.
		private void _DisposeItem(IItemEntry item, bool unloadAll, Dictionary<ushort, T> duplicateItems)
		{
			// Unloaded large items and unused slack slots have a null Item, so there is nothing to
			// dispose.
			if (item.Item == null)
				return;

			if (!unloadAll && item.IsDuplicate)
			{
				// Several entries with the same ID overwrite one dictionary slot, so the shared
				// item is passed on once. The dictionary must be non-null whenever unloadAll is
				// false and duplicates exist.
				duplicateItems[item.DuplicateID] = item.Item;
				return;
			}

			item.Item.Dispose();
		}

		public int Unload(bool unloadAll, Dictionary<ushort, T> duplicateItems = null)
		{
			// Counts this Sector itself; loaded descendants are added by the recursion below.
			int numSectorsUnloaded = 1;

			if (_localContents != null)
			{
				foreach (var entry in _localContents)
					_DisposeItem(entry, unloadAll, duplicateItems);
				_localContents = null;
			}

			if (_largeContents != null)
			{
				foreach (var entry in _largeContents)
					_DisposeItem(entry, unloadAll, duplicateItems);
				_largeContents = null;
			}

			LocalContentCount = 0;

			_ForEachLoadedSubSector(subSector => numSectorsUnloaded += subSector.Unload(unloadAll, duplicateItems));
			_subSectors = null;
			// Clears the loaded bits but keeps _subSectorContentMask, so unloaded sub-Sectors can
			// be read back in later through their headers.
			_subSectorsLoadedMask = 0;

			return numSectorsUnloaded;
		}


		public void Trim()
		{
			_TrimLocal();
			_ForEachLoadedSubSector(subSector => subSector.Trim());
		}

		private void _TrimLocal()
		{
			if (_localContents != null && _localContents.Length > LocalContentCount)
				_RecreateLocalContentArrays(LocalContentCount);
		}

		private void _RecreateLocalContentArrays(int newSize)
		{
			var oldContents = _localContents;
			// A size of 0 leaves the array null. When shrinking, copyCount cuts off the trailing
			// entries.
			_localContents = newSize > 0 ? new ItemEntry[newSize] : null;

			int oldSize = oldContents != null ? oldContents.Length : 0;
			if (oldSize > 0 && newSize > 0)
			{
				int copyCount = oldSize < newSize ? oldSize : newSize;
				Array.Copy(oldContents, _localContents, copyCount);
			}
		}


		private bool _FindLocalContentSubSectorIndices(ref GeoRectangle area, out int minSectorIndex, out int maxSectorIndex)
		{
			// Results are grid coordinates relative to this Sector and may fall below 0 or above
			// 3. With a shift of 8 and _minLtIndex 4, a latitude of 900 gives 3 - 4 = -1, which is
			// clamped to 0.
			int minLt = (area.MinCoordinate.Latitude.BaseUnits >> BitShiftSubSectorIndex) - _minLtIndex;
			int minLg = (area.MinCoordinate.Longitude.BaseUnits >> BitShiftSubSectorIndex) - _minLgIndex;
			int maxLt = (area.MaxCoordinate.Latitude.BaseUnits >> BitShiftSubSectorIndex) - _minLtIndex;
			int maxLg = (area.MaxCoordinate.Longitude.BaseUnits >> BitShiftSubSectorIndex) - _minLgIndex;

			// Both sides are clamped per axis, so an item that overflows on both sides stays
			// within the grid.
			if (minLt < 0)
				minLt = 0;
			if (maxLt > MaxIndex1)
				maxLt = MaxIndex1;

			if (minLg < 0)
				minLg = 0;
			if (maxLg > MaxIndex1)
				maxLg = MaxIndex1;

			// A cell index is lt*4 + lg, the same layout SubSectorIndex uses.
			minSectorIndex = (minLt << 2) + minLg;
			maxSectorIndex = (maxLt << 2) + maxLg;
			// False when clamping leaves an empty range. minLt 5 and maxLt 6 give maxLt clamped to
			// 3, which is below 5, so the area is fully outside on that axis.
			return maxLt >= minLt && maxLg >= minLg;
		}

		private ushort _FindLocalContentSubSectorMask(ref GeoRectangle area)
		{
			int minSectorIndex, maxSectorIndex;
			return _FindLocalContentSubSectorMask(ref area, out minSectorIndex, out maxSectorIndex);
		}

		private ushort _FindLocalContentSubSectorMask(ref GeoRectangle area, out int minSectorIndex, out int maxSectorIndex)
		{
			if (!_FindLocalContentSubSectorIndices(ref area, out minSectorIndex, out maxSectorIndex))
				return 0;

			if (maxSectorIndex < 0 || minSectorIndex > GridCount - 1)
				return 0;

			if (maxSectorIndex > GridCount - 1)
				maxSectorIndex = GridCount - 1;
			if (minSectorIndex < 0)
				minSectorIndex = 0;

			// Example: min index 5 (lt 1, lg 1) and max index 10 (lt 2, lg 2) AND to bits 5, 6, 9
			// and 10.
			return (ushort)(MinBoundsMasks[minSectorIndex] & MaxBoundsMasks[maxSectorIndex]);
		}


		private void _ForEachLoadedSubSector(Action<Sector<T>> method)
		{
			if (_subSectors == null)
				return;

			foreach (var subSector in _subSectors)
			{
				if (subSector != null)
					method(subSector);
			}
		}


		public int MarkLoadedSectorsInArea(ref GeoRectangle searchArea)
		{
			var searchMask = _FindSearchAreaSubSectorMask(ref searchArea);
			// No touched cell means the area misses this Sector, so nothing below it is marked
			// either.
			if (searchMask.Partial == 0)
				return 0;

			// Counts this Sector only the first time it is marked.
			int numSectorsMarked = !_keepLoaded ? 1 : 0;
			_keepLoaded = true;

			if ((_subSectorsLoadedMask & searchMask.Partial) != 0)
			{
				int subContentIndex = -1;
				for (int bitIndex = 0; bitIndex < GridCount; bitIndex++)
				{
					int bit = 1 << bitIndex;
					// No loaded bit exists above this one, so the loop ends early.
					if (bit > _subSectorsLoadedMask)
						break;
					// Cells without content have no storage slot, so they are skipped before the
					// rank is advanced.
					if ((_subSectorContentMask & bit) == 0)
						continue;

					subContentIndex++;
					// The rank was already advanced for unloaded or untouched content cells, which
					// keeps later slots aligned.
					if ((_subSectorsLoadedMask & bit) == 0 || (bit & searchMask.Partial) == 0)
						continue;

					var subSector = _subSectors[subContentIndex];
					if (subSector == null)
						continue;

					// Fully covered cells are marked wholesale without another area test.
					if ((bit & searchMask.Full) != 0)
						numSectorsMarked += subSector.MarkAllLoadedSectors(true);
					else
						numSectorsMarked += subSector.MarkLoadedSectorsInArea(ref searchArea);
				}
			}

			return numSectorsMarked;
		}

		public int MarkAllLoadedSectors(bool keepIt)
		{
			// Returns 1 unless the Sector was already kept and stays kept, so clearing the flag
			// always counts this Sector.
			int numSectorsMarked = keepIt && _keepLoaded ? 0 : 1;
			_keepLoaded = keepIt;

			_ForEachLoadedSubSector(subSector =>
			{
				subSector._keepLoaded = keepIt;
				numSectorsMarked += subSector.MarkAllLoadedSectors(keepIt);
			});

			return numSectorsMarked;
		}

		public int UnloadExpiredSectors(Dictionary<ushort, T> duplicateItems)
		{
			// A Sector that was not marked unloads its whole subtree; its parent then sees
			// _keepLoaded false and drops it.
			if (!_keepLoaded)
				return Unload(false, duplicateItems);

			int numSectorsUnloaded = 0;
			if (_subSectors != null)
			{
				for (int index = 0; index < _subSectors.Length; index++)
				{
					var subSector = _subSectors[index];
					if (subSector == null)
						continue;

					numSectorsUnloaded += subSector.UnloadExpiredSectors(duplicateItems);
					if (!subSector._keepLoaded)
					{
						// The loaded mask is cleared by the child's own grid bit, while the array
						// slot is cleared by its content rank.
						int clearMask = ~subSector.LocalSectorIndex.SubSectorMaskValue;
						_subSectorsLoadedMask = (ushort)(_subSectorsLoadedMask & clearMask);
						_subSectors[index] = null;
					}
				}

				// Nulling the array makes AreAnySubSectorsLoaded false once no sub-Sector remains.
				if (_subSectorsLoadedMask == 0)
					_subSectors = null;
			}

			return numSectorsUnloaded;
		}

		public void RemoveLoadedDuplicatesFromList(Dictionary<ushort, T> duplicateItems)
		{
			// Only descendants are checked, not this Sector's own entries. Afterwards the
			// dictionary holds only duplicates that no loaded descendant still references.
			if (duplicateItems.Count == 0 || _subSectors == null)
				return;

			foreach (var subSector in _subSectors)
			{
				if (subSector == null)
					continue;

				if (subSector.LocalContents != null)
				{
					foreach (var entry in subSector.LocalContents)
					{
						if (entry.IsDuplicate && duplicateItems.ContainsKey(entry.DuplicateID))
							duplicateItems.Remove(entry.DuplicateID);
					}
				}

				if (subSector.LargeContents != null)
				{
					foreach (var entry in subSector.LargeContents)
					{
						if (entry.IsDuplicate && duplicateItems.ContainsKey(entry.DuplicateID))
							duplicateItems.Remove(entry.DuplicateID);
					}
				}

				subSector.RemoveLoadedDuplicatesFromList(duplicateItems);
			}
		}


		public IEnumerable<T> EnumerateAllContent(bool includeSmallItems, bool includeLargeItems)
		{
			// A new dictionary per call means each duplicate is yielded once per enumeration.
			return new SectorEnumerable(this, new Dictionary<ushort, bool>(), includeSmallItems, includeLargeItems);
		}

		public long GetLoadedContentByteSize(bool includedSmallItems, bool includeLargeItems)
		{
			long totalBytes = 0;
			foreach (var item in EnumerateAllContent(includedSmallItems, includeLargeItems))
				totalBytes += item.GetByteSize();
			return totalBytes;
		}

		public int GetNonLoadedLargeItemCount()
		{
			int count = 0;

			if (_largeContents != null)
			{
				foreach (var entry in _largeContents)
				{
					// A null Item is a large item whose content has not been read from the stream
					// yet.
					if (entry.Item == null)
						count++;
				}
			}

			if (_subSectors != null)
			{
				foreach (var subSector in _subSectors)
				{
					if (subSector != null)
						count += subSector.GetNonLoadedLargeItemCount();
				}
			}

			return count;
		}

		public long GetLocalContentByteSize()
		{
			long totalBytes = 0;
			// Stops at LocalContentCount so that null slack slots are never touched.
			for (int index = 0; index < LocalContentCount; index++)
				totalBytes += _localContents[index].Item.GetByteSize();

			totalBytes += GetLocalLargeContentByteSize();
			return totalBytes;
		}

		public long GetLocalLargeContentByteSize()
		{
			long totalBytes = 0;
			if (_largeContents != null)
			{
				foreach (var entry in _largeContents)
				{
					if (entry.Item != null)
						totalBytes += entry.Item.GetByteSize();
				}
			}
			return totalBytes;
		}

		public int GetLoadedItemCount()
		{
			int sectorCount, itemCount, largeItemCount;
			GetLoadedContentCounts(out sectorCount, out itemCount, out largeItemCount);
			return itemCount + largeItemCount;
		}

		public int GetLocalLargeItemCount()
		{
			int count = 0;
			if (_largeContents != null)
			{
				foreach (var entry in _largeContents)
				{
					if (entry.Item != null)
						count++;
				}
			}
			return count;
		}

		public int GetLoadedLargeItemCount()
		{
			int sectorCount, itemCount, largeItemCount;
			GetLoadedContentCounts(out sectorCount, out itemCount, out largeItemCount);
			return largeItemCount;
		}

		public int GetLoadedSectorCount()
		{
			int sectorCount, itemCount, largeItemCount;
			GetLoadedContentCounts(out sectorCount, out itemCount, out largeItemCount);
			return sectorCount;
		}

		public void GetLoadedContentCounts(out int sectorCount, out int itemCount, out int largeItemCount)
		{
			sectorCount = 0;
			itemCount = 0;
			largeItemCount = 0;
			_GetContentCounts(ref sectorCount, ref itemCount, ref largeItemCount);
		}

		private void _GetContentCounts(ref int sectorCount, ref int itemCount, ref int largeItemCount)
		{
			// Small items are counted by LocalContentCount; large items are counted only when
			// loaded.
			itemCount += LocalContentCount;

			if (_largeContents != null)
			{
				foreach (var entry in _largeContents)
				{
					if (entry.Item != null)
						largeItemCount++;
				}
			}

			// Each loaded Sector in the subtree adds one.
			sectorCount++;

			if (_subSectors != null)
			{
				foreach (var subSector in _subSectors)
				{
					if (subSector != null)
						subSector._GetContentCounts(ref sectorCount, ref itemCount, ref largeItemCount);
				}
			}
		}


		// For every sub-Sector index: the mask of all sub-Sectors at or beyond it (Min), and at or before it (Max).
		private static void SetMinMaxBoundsBitMasks()
		{
			MinBoundsMasks = new int[GridCount];
			MaxBoundsMasks = new int[GridCount];

			for (ushort lt = 0; lt <= MaxIndex1; lt++)
			{
				int index = lt * GridSize;
				for (ushort lg = 0; lg <= MaxIndex1; lg++)
				{
					int mask = 0;
					// Example: index 5 (1,1) gives the 9 cells with lt ≥ 1 and lg ≥ 1 for Min, and
					// the cells 0, 1, 4 and 5 for Max.
					for (ushort ltFrom = lt; ltFrom <= MaxIndex1; ltFrom++)
					{
						for (ushort lgFrom = lg; lgFrom <= MaxIndex1; lgFrom++)
							mask |= new SubSectorIndex(ltFrom, lgFrom).SubSectorMaskValue;
					}
					MinBoundsMasks[index] = mask;

					mask = 0;
					for (ushort ltTo = 0; ltTo <= lt; ltTo++)
					{
						for (ushort lgTo = 0; lgTo <= lg; lgTo++)
							mask |= new SubSectorIndex(ltTo, lgTo).SubSectorMaskValue;
					}
					MaxBoundsMasks[index] = mask;

					index++;
				}
			}
		}
	}
}
