using System;
using System.Collections.Generic;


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
		// Loads a large item (from the duplicates cache or the stream); returns true when the stream was not read.
		private bool _LoadLargeItem(ref LargeItemEntry entry, int largeItemIndex, SectorTree<T> tree, bool setPosition)
		{
			// Returns true, meaning the stream was not read, so the next caller still seeks to its
			// own position.
			if (entry.Item != null)
				return true;

			bool foundLoaded = false;
			SectorTree<T>.DuplicateEntry duplicate;
			// A duplicate already loaded elsewhere is shared instead of being read again. Only the
			// entry copy changes here; it is written back to _largeContents below.
			if (entry.IsDuplicate && tree.DuplicatesLoaded.TryGetValue(entry.DuplicateID, out duplicate))
			{
				foundLoaded = true;
				entry.Item = duplicate.Item;
			}

			if (!foundLoaded)
			{
				var serializer = tree._serializer;
				var reader = serializer.Reader;
				if (setPosition)
					reader.BaseStream.Position = entry.DataPosition;

				entry.Item = serializer.Deserialize(reader);

				if (entry.IsDuplicate)
				{
					var area = entry.Item.GetBoundingRegion();
					GeoRectangle.AdjustAreaToLocalizedCoordinates(ref area, tree.Settings.MinCoordinate);
					var loaded = new SectorTree<T>.DuplicateEntry { Item = entry.Item, BoundingArea = area };
					// Dictionary.Add throws if the ID is already present; the TryGetValue above
					// guards the usual case.
					tree.DuplicatesLoaded.Add(entry.DuplicateID, loaded);
				}
			}

			_largeContents[largeItemIndex] = entry;
			return foundLoaded;
		}


		public void EnsureAllSubSectorsAreLoaded(SectorTree<T> tree)
		{
			// Loaded bits are always a subset of content bits, so the difference is zero exactly
			// when everything is loaded.
			if (_subSectorContentMask - _subSectorsLoadedMask <= 0)
				return;

			_EnsureSubSectorArrayExists();

			int subContentIndex = -1;
			foreach (var header in _subSectorHeaders.GetRecords(tree.Headers))
			{
				subContentIndex++;
				// Slots are indexed by content offset, the same order as the header records.
				if (_subSectors[subContentIndex] == null)
					_subSectors[subContentIndex] = _LoadSubSector(header, tree, true);
			}

			_subSectorsLoadedMask = _subSectorContentMask;
		}


		private Sector<T> EnsureSubSectorLoaded(int subContentIndex, HeaderRecord header, SectorTree<T> tree, bool getNestedContent)
		{
			var subSectorIndex = new SubSectorIndex((byte)header.SubSectorIndex);
			// Checks the grid bit; the lookup below uses subContentIndex, the same offset used
			// for storage.
			if ((subSectorIndex.SubSectorMask & _subSectorsLoadedMask) == 0)
				return LoadSubSector(subContentIndex, header, tree, getNestedContent);

			return _subSectors[subContentIndex];
		}


		private Sector<T> LoadSubSector(int subContentIndex, HeaderRecord header, SectorTree<T> tree, bool getNestedContent)
		{
			var subSectorIndex = new SubSectorIndex((byte)header.SubSectorIndex);
			var subSector = _LoadSubSector(header, tree, getNestedContent);

			// The mask is updated before the array is ensured; the array is sized to the header
			// count, so existing entries survive when the size already matches.
			_subSectorsLoadedMask |= subSectorIndex.SubSectorMaskValue;
			_EnsureSubSectorArrayExists();
			_subSectors[subContentIndex] = subSector;
			return subSector;
		}


		private Sector<T> _LoadSubSector(HeaderRecord header, SectorTree<T> tree, bool getNestedContent)
		{
			var subSectorIndex = new SubSectorIndex((byte)header.SubSectorIndex);
			var minCoordinate = _GetMinCoordForSubSector(subSectorIndex);

			var stream = tree._serializer.Reader.BaseStream;
			// Skips the seek when the stream is already at the position, which saves work on
			// sequential reads.
			if (stream.Position != header.DataPosition)
				stream.Position = header.DataPosition;

			return Deserialize(this, tree, header, BitShiftSubSectorIndex, minCoordinate, getNestedContent);
		}


		private Coordinate _GetMinCoordForSubSector(SubSectorIndex subSectorIndex)
		{
			int subSectorSpan = 1 << BitShiftSubSectorIndex;
			var latitude = Coordinate1.FromBaseUnits(MinimumCoordinate.Latitude.BaseUnits + subSectorIndex.LatitudeIndex * subSectorSpan);
			var longitude = Coordinate1.FromBaseUnits(MinimumCoordinate.Longitude.BaseUnits + subSectorIndex.LongitudeIndex * subSectorSpan);
			return new Coordinate(latitude, longitude);
		}


		public static Sector<T> Deserialize(Sector<T> parent, SectorTree<T> tree, HeaderRecord header, byte bitShiftBaseUnits, Coordinate minCoordinate, bool getNestedContent)
		{
			return _Deserialize(parent, tree, header, bitShiftBaseUnits, minCoordinate, getNestedContent, false);
		}


		private static Sector<T> _Deserialize(Sector<T> parent, SectorTree<T> tree, HeaderRecord header, byte bitShiftBaseUnits, Coordinate minCoordinate, bool getNestedContent, bool checkReaderPosition)
		{
			var reader = tree._serializer.Reader;

			// Field order: content mask, header set, local items, large item headers and then
			// large item bodies. This must match the writer byte for byte.
			var sector = new Sector<T>(parent, (byte)header.SubSectorIndex, bitShiftBaseUnits, minCoordinate);
			sector._subSectorContentMask = reader.ReadUInt16();
			sector._subSectorHeaders = HeaderRecordSet.Deserialize(reader);

			_DeserializeLocalContent(sector, tree, getNestedContent);

			if (getNestedContent)
			{
				var subHeaders = sector._subSectorHeaders;
				int subCount = subHeaders.Count;
				if (subCount > 0)
				{
					var subSectors = new List<Sector<T>>(subCount);
					var subSectorSize = sector.SubSectorSize;

					for (int offset = 0; offset < subCount; offset++)
					{
						var subHeader = tree.Headers[subHeaders.Index + offset];
						var subSectorIndex = new SubSectorIndex((byte)subHeader.SubSectorIndex);
						var latitude = Coordinate1.FromBaseUnits(minCoordinate.Latitude.BaseUnits + subSectorIndex.LatitudeIndex * subSectorSize.BaseUnits);
						var longitude = Coordinate1.FromBaseUnits(minCoordinate.Longitude.BaseUnits + subSectorIndex.LongitudeIndex * subSectorSize.BaseUnits);
						var subMinCoordinate = new Coordinate(latitude, longitude);

						// Each level down uses a grid a quarter the size, so the bit shift drops
						// by 2.
						var subSector = _Deserialize(sector, tree, subHeader, (byte)(bitShiftBaseUnits - 2), subMinCoordinate, true, false);
						subSectors.Add(subSector);
					}

					sector._subSectors = subSectors.ToArray();
					// A fully deserialized Sector has every sub-Sector loaded, so both masks are
					// set to match.
					sector._subSectorsLoadedMask = sector._subSectorContentMask;
				}
			}

			return sector;
		}


		private static void _DeserializeLocalContent(Sector<T> sector, SectorTree<T> tree, bool getNestedContent)
		{
			var serializer = tree._serializer;
			var reader = serializer.Reader;
			var duplicatesLoaded = tree.DuplicatesLoaded;

			int localCount = reader.ReadUInt16();
			if (localCount > 0)
			{
				sector._localContents = new ItemEntry[localCount];
				for (int index = 0; index < localCount; index++)
				{
					ushort subSectorMask = reader.ReadUInt16();
					ushort duplicateID = reader.ReadUInt16();
					T item;

					if (duplicateID != 0)
					{
						// The size is written only for duplicates, so a copy that is already
						// loaded can be skipped. ushort.MaxValue marks an item too large to skip
						// by size, so it is deserialized and then discarded.
						ushort itemByteSize = reader.ReadUInt16();
						SectorTree<T>.DuplicateEntry duplicate;
						if (duplicatesLoaded.TryGetValue(duplicateID, out duplicate))
						{
							// Already loaded elsewhere: skip over the serialized copy.
							item = duplicate.Item;
							if (itemByteSize == ushort.MaxValue)
								serializer.Deserialize(reader);
							else if (itemByteSize <= 1024)
								reader.ReadBytes(itemByteSize);
							else
								reader.BaseStream.Position += itemByteSize;
						}
						else
						{
							item = serializer.Deserialize(reader);
							var area = item.GetBoundingRegion();
							GeoRectangle.AdjustAreaToLocalizedCoordinates(ref area, tree.Settings.MinCoordinate);
							duplicate = new SectorTree<T>.DuplicateEntry { Item = item, BoundingArea = area };
							duplicatesLoaded.Add(duplicateID, duplicate);
						}
					}
					else
					{
						item = serializer.Deserialize(reader);
					}

					sector._localContents[index] = new ItemEntry { Item = item, SubSectorMask = subSectorMask, DuplicateID = duplicateID };
				}
				sector.LocalContentCount = (ushort)localCount;
			}

			ushort largeCount = reader.ReadUInt16();
			if (largeCount > 0)
			{
				sector._largeContents = new LargeItemEntry[largeCount];
				for (int index = 0; index < largeCount; index++)
					sector._largeContents[index] = LargeItemEntry.Deserialize(reader);
			}

			// The end position follows the large entry headers and is present only when large
			// items exist.
			uint largeContentEndPosition = largeCount > 0 ? reader.ReadUInt32() : 0;

			bool setPosition = true;
			if (getNestedContent)
			{
				// Starts with no seek because the large item bodies follow directly in the stream.
				setPosition = false;
				for (int index = 0; index < largeCount; index++)
				{
					var entry = sector._largeContents[index];
					setPosition = sector._LoadLargeItem(ref entry, index, tree, setPosition);
				}
			}

			// If any load was skipped, or nothing was loaded, the reader jumps past the large item
			// bodies.
			if (largeCount > 0 && setPosition)
				reader.BaseStream.Position = largeContentEndPosition;
		}


		private int _EnsureSubSectorArrayExists()
		{
			int count = _subSectorHeaders.Count;
			// Recreating the array on a size mismatch discards any sub-Sectors that were already
			// loaded.
			if (_subSectors == null || _subSectors.Length != count)
				_subSectors = new Sector<T>[count];
			return count;
		}
	}
}
