

namespace lorriRo.Data
{
	// A composite or leaf-node _Sector in a _SectorTree.
	// Most of the complexity of the Sector class (which is somewhat of a misnomer, since it also stores items/content directly) is related to serialization and deserialization.
	//
	// SECTOR HEADERS:
	// In a serialized file/stream, Sector header records are stored at the end of the stream.
	// These header records contain basic properties of Sectors, plus they define Sub-Sector headers arrays so that content search (at record retrieval time) is configurable.
	// For example, the default configuration for a SectorTree tracking Fly Regions would have 54,352 Sector header records, organized as follows:
	//		- The top level (#1) Sector contains a set of 16 Sector header records.
	//				- Only 12 are actually in use: 4 are empty since no content covers those sub-areas.
	//				- Approx 256 KB of memory for header records.
	//		- There are 16 level #2 Sectors, one for each level #1 header ('6.3 x 4.2 degrees' in size).
	//				- Each level #2 Sector has between 1 and 16 level #2 headers -- approximately 53 used on average.
	//				- Approx 3.3 MB of memory for header records.
	//		- There are 848 level #3 Sectors, &lt;i&gt;typically&lt;/i&gt; one for each level #2 header.
	//				- Each level #3 Sector has between 1 and 16 level #3 headers -- approximately 4.34 used on average.
	//				- Approx 14.8 MB of memory for header records.
	//		- There are 53,472 level #4 Sectors, one for each level #3 header ('0.8 x 0.525 degrees' in size).
	//				- Each level #4 Sector has between 1 and 16 level #4 headers -- approximately 10.5 used on average.
	//				- Approx 14.8 MB of memory for header records.
	// These header counts are guaranteed and not subject to minor configuration changes.
	// However, the total amount of memory consumed by Sector header records is &lt;i&gt;very roughly&lt;/i&gt; 90 KB per MB of content.
	//		- This is a '.0088' ratio: consumed_sector_header_byte_count = actual_content_byte_count/113.387.
	// The above counts and our average empirical result of ~90KB/MB account of headers-in-use &lt;i&gt;and&lt;/i&gt; empty (free) headers-available.
	// 
	public partial class Sector<T>
	{
		// Finds the sub-Sectors that the search area touches (Partial) and those it covers completely (Full).
		private SubSectorMask _FindSearchAreaSubSectorMask(ref GeoRectangle area)
		{
			// An area crossing the date line is shifted by a full circle (360 degrees in base units):
			if (area.MinCoordinate.Longitude.BaseUnits > area.MaxCoordinate.Longitude.BaseUnits)
				area.MinCoordinate.Longitude.BaseUnits -= Coordinate1.BaseUnitsPer360Degrees;

			// Shifting by the sub-Sector size turns coordinates into global grid cells, and
			// subtracting the sector origin makes them 0..3 when inside. Cells outside the range
			// can go negative or above 3.
			int minLt = (area.MinCoordinate.Latitude.BaseUnits >> BitShiftSubSectorIndex) - _minLtIndex;
			int minLg = (area.MinCoordinate.Longitude.BaseUnits >> BitShiftSubSectorIndex) - _minLgIndex;
			int maxLt = (area.MaxCoordinate.Latitude.BaseUnits >> BitShiftSubSectorIndex) - _minLtIndex;
			int maxLg = (area.MaxCoordinate.Longitude.BaseUnits >> BitShiftSubSectorIndex) - _minLgIndex;

			// The inner bounds are the sub-Sectors that lie completely inside the area:
			int innerMinLt = minLt + 1;
			int innerMinLg = minLg + 1;
			int innerMaxLt = maxLt - 1;
			int innerMaxLg = maxLg - 1;

			if (minLt < 0)
			{
				if (maxLt < 0)
					return SubSectorMask.Zero;
				minLt = 0;
				// Once the area reaches past an edge, the edge cell is wholly covered on that
				// side, so the inner bound can move to the edge.
				innerMinLt = 0;
			}
			if (minLg < 0)
			{
				if (maxLg < 0)
					return SubSectorMask.Zero;
				minLg = 0;
				innerMinLg = 0;
			}
			if (maxLt > MaxIndex1)
			{
				if (minLt > MaxIndex1)
					return SubSectorMask.Zero;
				maxLt = MaxIndex1;
				innerMaxLt = MaxIndex1;
			}
			if (maxLg > MaxIndex1)
			{
				if (minLg > MaxIndex1)
					return SubSectorMask.Zero;
				maxLg = MaxIndex1;
				innerMaxLg = MaxIndex1;
			}

			// MinBoundsMasks[min] & MaxBoundsMasks[max] is the rectangle of cells between the two
			// corners. For example, corners (1,1) and (2,2) give bits 5, 6, 9 and 10, which is
			// 0x0660.
			int minIndex = (minLt << 2) + minLg;
			int maxIndex = (maxLt << 2) + maxLg;
			ushort partialMask = (ushort)(MinBoundsMasks[minIndex] & MaxBoundsMasks[maxIndex]);

			ushort fullMask = 0;
			// An area spanning fewer than three cells in a direction has no inner cells, so Full
			// stays zero.
			if (innerMaxLt >= innerMinLt && innerMaxLg >= innerMinLg)
			{
				int innerMinIndex = (innerMinLt << 2) + innerMinLg;
				int innerMaxIndex = (innerMaxLt << 2) + innerMaxLg;
				fullMask = (ushort)(MinBoundsMasks[innerMinIndex] & MaxBoundsMasks[innerMaxIndex]);
			}

			return new SubSectorMask(partialMask, fullMask);
		}


		private void _AddItemFoundToSearchResult(T item, SearchResult result, SectorTree<T> tree, bool isLarge)
		{
			if (item == null || item.IsDisposed)
				Log.CodingError("SectorTree-Result Disposed: {0}, {1}", tree, item);

			result.ItemsFound.Add(item);
		}


		public void GetSectors(int relativeDepth, ref GeoRectangle searchArea, SectorTree<T> tree, SectorResults results)
		{
			// A depth of zero is rejected, but negative values are not checked.
			if (relativeDepth == 0)
			{
				Log.Error("GetSectors() - called with 'relativeDepth < 1' -- not allowed: {0}, {1}", relativeDepth, this);
				return;
			}

			var searchMask = _FindSearchAreaSubSectorMask(ref searchArea);
			if (searchMask.Partial == 0)
				return;

			if (LocalContentCount > 0 || (_largeContents != null && _largeContents.Length != 0))
				results.PartialParentSectorsFound.Add(this, searchMask);

			if ((_subSectorContentMask & searchMask.Partial) == 0)
				return;

			int subContentIndex = -1;
			int childDepth = relativeDepth - 1;
			for (int bitIndex = 0; bitIndex < GridCount; bitIndex++)
			{
				int bit = 1 << bitIndex;
				// Bits are visited in ascending order, so once bit exceeds the mask no higher
				// content bits remain.
				if (bit > _subSectorContentMask)
					break;
				if ((_subSectorContentMask & bit) == 0)
					continue;

				// The offset is counted only over cells that hold content, so it matches the dense
				// order of the header records and of _subSectors.
				subContentIndex++;
				if ((bit & searchMask.Partial) == 0)
					continue;

				var header = _subSectorHeaders.GetRecord(subContentIndex, tree.Headers);
				bool isFull = (bit & searchMask.Full) != 0;
				EnsureSubSectorLoaded(subContentIndex, header, tree, isFull);

				var subSector = _subSectors[subContentIndex];
				// A fully covered child needs no further area tests, so all of its Sectors down to
				// the target depth are taken.
				if (isFull)
					subSector._GetAllSectors(childDepth, tree, results);
				else if (childDepth == 0)
					results.PartialLeafSectorsFound.Add(subSector);
				else
					subSector.GetSectors(childDepth, ref searchArea, tree, results);
			}
		}


		private void _GetAllSectors(int relativeDepth, SectorTree<T> tree, SectorResults results)
		{
			if (relativeDepth == 0)
			{
				results.FullLeafSectorsFound.Add(this);
				return;
			}

			EnsureAllSubSectorsAreLoaded(tree);
			// Trims the local array so later readers that iterate the whole array see no empty
			// slots.
			_TrimLocal();

			if (LocalContentCount > 0 || (_largeContents != null && _largeContents.Length != 0))
				results.FullParentSectorsFound.Add(this);

			int childDepth = relativeDepth - 1;
			_ForEachLoadedSubSector(subSector => subSector._GetAllSectors(childDepth, tree, results));
		}


		/// <summary>
		/// The area may be shifted for date-line crossing, and that change is passed by ref to the
		/// nested searches.
		/// </summary>
		public void Search(ref GeoRectangle searchArea, SearchResult result, SectorTree<T> tree)
		{
			var searchMask = _FindSearchAreaSubSectorMask(ref searchArea);
			Search(ref searchArea, result, tree, searchMask);
		}

		public void Search(ref GeoRectangle searchArea, SearchResult result, SectorTree<T> tree, SubSectorMask searchMask)
		{
			if (searchMask.Partial == 0)
				return;

			// Local content is searched before sub-Sectors, so a duplicate is first reported from
			// the highest level that holds it.
			_SearchLocalContent(ref searchArea, result, tree, searchMask);

			if ((_subSectorContentMask & searchMask.Partial) == 0)
				return;

			int subContentIndex = -1;
			for (int bitIndex = 0; bitIndex < GridCount; bitIndex++)
			{
				int bit = 1 << bitIndex;
				if (bit > _subSectorContentMask)
					break;
				if ((_subSectorContentMask & bit) == 0)
					continue;

				subContentIndex++;
				if ((bit & searchMask.Partial) == 0)
					continue;

				var header = _subSectorHeaders.GetRecord(subContentIndex, tree.Headers);
				bool isFull = (bit & searchMask.Full) != 0;
				EnsureSubSectorLoaded(subContentIndex, header, tree, isFull);

				var subSector = _subSectors[subContentIndex];
				if (isFull)
					subSector.GetAllContent(result, tree, true);
				else
					subSector.Search(ref searchArea, result, tree);
			}
		}


		internal void _SearchLocalContent(ref GeoRectangle searchArea, SearchResult result, SectorTree<T> tree, SubSectorMask searchMask)
		{
			var treeMinCoordinate = tree.Settings.MinCoordinate;

			int localCount = LocalContentCount;
			for (int index = 0; index < localCount; index++)
			{
				var entry = _localContents[index];
				ushort itemMask = entry.SubSectorMask;
				if ((searchMask.Partial & itemMask) == 0)
					continue;

				// Items not lying completely in fully-covered sub-Sectors need a bounds check:
				if ((searchMask.Full & itemMask) != itemMask)
				{
					var itemArea = entry.Item.GetBoundingRegion();
					// Item regions are stored in world coordinates and search areas in tree-local
					// coordinates, so the item region must be localized before comparing.
					GeoRectangle.AdjustAreaToLocalizedCoordinates(ref itemArea, treeMinCoordinate);
					if (!searchArea.Intersects(itemArea))
						continue;
				}

				if (entry.IsDuplicate)
				{
					// The duplicate is recorded only after the bounds test passes, so a copy that
					// lies outside the area does not hide a copy elsewhere that lies inside.
					if (result.DuplicatesFound.IsIncluded(entry.DuplicateID))
						continue;
					result.DuplicatesFound.Add(entry.DuplicateID);
				}

				_AddItemFoundToSearchResult(entry.Item, result, tree, false);
			}

			int largeCount = _largeContents != null ? _largeContents.Length : 0;
			for (int index = 0; index < largeCount; index++)
			{
				var entry = _largeContents[index];
				ushort itemMask = entry.SubSectorMask;
				if ((searchMask.Partial & itemMask) == 0)
					continue;

				// Large items use the stored header area, so the bounds test does not force a
				// load.
				if ((searchMask.Full & itemMask) != itemMask && !searchArea.Intersects(entry.BoundingArea))
					continue;

				if (entry.IsDuplicate)
				{
					if (result.DuplicatesFound.IsIncluded(entry.DuplicateID))
						continue;
					result.DuplicatesFound.Add(entry.DuplicateID);
				}

				// Loaded only after the duplicate check, so a repeated large item is never read
				// from the stream.
				if (entry.Item == null || entry.Item.IsDisposed)
					_LoadLargeItem(ref entry, index, tree, true);

				_AddItemFoundToSearchResult(entry.Item, result, tree, true);
			}
		}


		public void GetAllContent(SearchResult result, SectorTree<T> tree, bool getNestedContent)
		{
			EnsureAllSubSectorsAreLoaded(tree);
			// Trimming makes the foreach below see exactly LocalContentCount entries, with no
			// empty slots.
			_TrimLocal();

			if (LocalContentCount > 0)
			{
				foreach (var entry in _localContents)
				{
					if (entry.IsDuplicate)
					{
						if (result.DuplicatesFound.IsIncluded(entry.DuplicateID))
							continue;
						result.DuplicatesFound.Add(entry.DuplicateID);
					}

					_AddItemFoundToSearchResult(entry.Item, result, tree, false);
				}
			}

			if (_largeContents != null && _largeContents.Length != 0)
			{
				// Each load returns whether the stream was left untouched; the next load seeks
				// only then, and otherwise relies on large items being stored back to back.
				bool setPosition = true;
				for (int index = 0; index < _largeContents.Length; index++)
				{
					var entry = _largeContents[index];
					// Every large item is loaded, including duplicates that are then skipped.
					setPosition = _LoadLargeItem(ref entry, index, tree, setPosition);

					if (entry.IsDuplicate)
					{
						if (result.DuplicatesFound.IsIncluded(entry.DuplicateID))
							continue;
						result.DuplicatesFound.Add(entry.DuplicateID);
					}

					_AddItemFoundToSearchResult(entry.Item, result, tree, false);
				}
			}

			if (getNestedContent)
				_ForEachLoadedSubSector(subSector => subSector.GetAllContent(result, tree, getNestedContent));
		}
	}
}
