using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;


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
	public partial class Sector<T> where T : IHasBoundingRegion, IHasByteSize, IDisposable, IIsDisposed
	{
		// Common view of small and large item entries.
		public interface IItemEntry
		{
			/// <summary>
			/// The item this entry refers to; for a large item it stays null until the item is
			/// loaded from the stream.
			/// </summary>
			T Item { get; }
			bool IsDuplicate { get; }
			ushort DuplicateID { get; }
		}


		// A simple item-found result
		public struct ItemEntry : IItemEntry
		{
			public T Item;
			public ushort SubSectorMask; // Holds the SubSector(s) where the Item resides at the Sector's level.

			/// <summary>
			/// Zero means the item is stored in only one cell; any other value is shared by every
			/// copy of the item across the tree and is the key used to skip repeats.
			/// </summary>
			public ushort DuplicateID; // This value (generally 1..n) identifies, within this SectorTree, every instance of an item.

			T IItemEntry.Item { get { return Item; } }

			// Quick test whether this item-reference represents a duplicated item (stored in multiple index cells):
			public bool IsDuplicate { get { return DuplicateID > 0; } }

			ushort IItemEntry.DuplicateID { get { return DuplicateID; } }


			public override string ToString()
			{
				// Treats a null item the same as a disposed one, since "?." yields null and null
				// is not false.
				if (Item?.IsDisposed != false)
				{
					if (IsDuplicate)
						return "#!!!!DUP-DISPOSED###[" + DuplicateID + "], Mask=" + new Sector<T>.SubSectorMask(SubSectorMask) + ", Item=" + Item;
					else
						return "###DISPOSED###[" + DuplicateID + "], Mask=" + new Sector<T>.SubSectorMask(SubSectorMask) + ", Item=" + Item;
				}

				if (IsDuplicate)
					return "!DUPlicateItem[" + DuplicateID + "], Mask=" + new Sector<T>.SubSectorMask(SubSectorMask) + ", Item=" + Item;
				else
					return "Item[" + DuplicateID + "], Mask=" + new Sector<T>.SubSectorMask(SubSectorMask) + ", Item=" + Item;
			}
		}

		// A large-item-found result
		public struct LargeItemEntry : IItemEntry
		{
			public T Item;
			public ushort SubSectorMask; // Holds the SubSector(s) where the Item resides at the Sector's level.

			public ushort DuplicateID; // This value (generally 1..n) identifies, within this SectorTree, every instance of an item.

			// Serialization data:
			public uint DataPosition; // Used when (lazy-loading) the large-item content for Sector and individual sub-Sectors.
			/// <summary>
			/// Kept in the header so a search can test intersection before loading the item; it is
			/// compared with localized search areas, so it is held in the same localized
			/// coordinates.
			/// </summary>
			public GeoRectangle BoundingArea; // Large-items are those too large to fit in a Sub-Sector; but they are still placed in the span of one or more leaf-node Sectors.

			// Number of bytes required to serialize a LargeItemEntry:
			public const int SerializedByteSize = 24;


			T IItemEntry.Item { get { return Item; } }

			public bool IsDuplicate { get { return DuplicateID > 0; } }

			ushort IItemEntry.DuplicateID { get { return DuplicateID; } }


			public override string ToString()
			{
				if (Item?.IsDisposed != false)
				{
					if (IsDuplicate)
						return "#!!!!DUP-LARGE-DISPOSED###[" + DuplicateID + "], Mask=" + new Sector<T>.SubSectorMask(SubSectorMask) + ", Item=" + Item;
					else
						return "###LARGE-DISPOSED###[" + DuplicateID + "], Mask=" + new Sector<T>.SubSectorMask(SubSectorMask) + ", Item=" + Item;
				}

				if (IsDuplicate)
					return "DUP-Large'" + DuplicateID + "'[Pos=" + DataPosition + ", Area=" + BoundingArea + "] : " + ((Item != null) ? Item.ToString() : "<NotLoaded>");
				return "LargeItem[Pos=" + DataPosition + ", Area=" + BoundingArea + "] : " + ((Item != null) ? Item.ToString() : "<NotLoaded>");
			}


			/// <summary>
			/// Reads only the entry header; Item is left null and is loaded later from
			/// DataPosition.
			/// </summary>
			internal static LargeItemEntry Deserialize(BinaryReader reader)
			{
				var msk = reader.ReadUInt16();
				var did = reader.ReadUInt16();
				var pos = reader.ReadUInt32();
				var area = GeoRectangle.Deserialize(reader);

				return new LargeItemEntry {SubSectorMask = msk, DuplicateID = did, DataPosition = pos, BoundingArea = area};
			}

			internal void Serialize(BinaryWriter writer)
			{
				writer.Write(SubSectorMask);
				writer.Write(DuplicateID);
				writer.Write(DataPosition);
				BoundingArea.Serialize(writer);
			}
		}


		/// <summary>
		/// Every method carries [Conditional], so calls to it compile away unless
		/// GATHER_SEARCH_STATISTICS is defined, and their arguments are not evaluated either.
		/// </summary>
		public struct SearchStatistics
		{
			/// <summary>
			/// FOR INTERNAL USE ONLY
			/// </summary>
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void SetTimeElapsed(int timeElapsed)
			{
			}

			/// <summary>
			/// FOR INTERNAL USE ONLY
			/// </summary>
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementSubSectorsFull()
			{
			}

			/// <summary>
			/// FOR INTERNAL USE ONLY
			/// </summary>
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementSubSectorsPartial()
			{
			}

			/// <summary>
			/// FOR INTERNAL USE ONLY
			/// </summary>
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementSectorsLoaded()
			{
			}

			/// <summary>
			/// FOR INTERNAL USE ONLY
			/// </summary>
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void OnBeforeBytesLoaded(BinaryReader reader)
			{
			}

			/// <summary>
			/// FOR INTERNAL USE ONLY
			/// </summary>
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void CalculateBytesLoaded(BinaryReader reader, uint additionalBytes, uint largeItemCount)
			{
			}

			/// <summary>
			/// FOR INTERNAL USE ONLY
			/// </summary>
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementLargeItemsSkipped(BinaryReader reader, uint itemCount)
			{
			}

			/// <summary>
			/// FOR INTERNAL USE ONLY
			/// </summary>
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementPositionsPerformed()
			{
			}

			/// <summary>
			/// FOR INTERNAL USE ONLY
			/// </summary>
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementDuplicateLoadsSkippedSmall()
			{
			}

			/// <summary>
			/// FOR INTERNAL USE ONLY
			/// </summary>
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementDuplicateLoadsSkippedLarge()
			{
			}

			/// <summary>
			/// FOR INTERNAL USE ONLY
			/// </summary>
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementDuplicateSearchSkipped()
			{
			}

			/// <summary>
			/// FOR INTERNAL USE ONLY
			/// </summary>
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementItemsLoaded(int amount)
			{
			}

			/// <summary>
			/// FOR INTERNAL USE ONLY
			/// </summary>
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementItemsReturned(int amount)
			{
			}

			/// <summary>
			/// FOR INTERNAL USE ONLY
			/// </summary>
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementItemBitMaskFullMatches()
			{
			}

			/// <summary>
			/// FOR INTERNAL USE ONLY
			/// </summary>
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementItemBitMaskExclusions()
			{
			}

			/// <summary>
			/// FOR INTERNAL USE ONLY
			/// </summary>
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementItemBoundsChecksPositive()
			{
			}

			/// <summary>
			/// FOR INTERNAL USE ONLY
			/// </summary>
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementItemBoundsChecksNegative()
			{
			}
		}


		/// <summary>
		/// Tracks ... 'flags' (true/false values) -- accessible via nested hierarchy of arrays using 16-bit values.
		/// </summary>
		public class DuplicateFlags
		{
			// 16 x 16*16...:
			public ushort[][][] Flags;


			public DuplicateFlags()
			{
				Clear();
			}

			/// <summary>
			/// Splits the 16-bit ID into four 4-bit digits: two select nested arrays, one selects a
			/// ushort, and the last selects a bit. For ID 0x1234 that is array 1, array 2, word 3,
			/// bit 4.
			/// </summary>
			public bool IsIncluded(ushort duplicateID)
			{
				// NOTE: We could make all this bit shifting *much* more efficient if we only used zero-based (duh!) IDs (and 256 levels max):

				int index0 = duplicateID >> 12;
				// Sub-arrays are only created by Add, so a missing branch means no ID under it was
				// added.
				var subArray0 = Flags[index0];
				if (subArray0 == null)
					return false;

				int index1 = (duplicateID >> 8) & 15;
				var subArray1 = subArray0[index1];
				if (subArray1 == null)
					return false;

				int index2 = (duplicateID >> 4) & 15;
				ushort value = subArray1[index2];

				int findBit = 1 << (duplicateID & 15);
				return (value & findBit) != 0;
			}


			public void Clear()
			{
				// Replaces the whole tree of arrays instead of clearing bits, so memory from a
				// previous search is released.
				this.Flags = new ushort[GridCount][][];
			}


			/// <summary>
			/// Creates the nested arrays lazily, so a search that meets few duplicates allocates
			/// only a few small arrays.
			/// </summary>
			public void Add(ushort duplicateID)
			{
				int index0 = (duplicateID) >> 12; // Same with or without parentheses.
				var subArray0 = this.Flags[index0];
				if (subArray0 == null)
				{
					subArray0 = new ushort[GridCount][];
					this.Flags[index0] = subArray0;
				}

				int index1 = (duplicateID >> 8) & 15;
				var subArray1 = subArray0[index1];
				if (subArray1 == null)
				{
					subArray1 = new ushort[GridCount];
					subArray0[index1] = subArray1;
				}

				int index2 = (duplicateID >> 4) & 15;
				ushort value = subArray1[index2];

				int setBit = 1 << (duplicateID & 15);
				value |= (ushort) setBit;
				subArray1[index2] = value;
			}
		}


		// Compact data structure that references a single Index of Sector _HeaderRecords, and the count of them within that index.
		public struct HeaderRecordSet
		{
			/// <summary>
			/// Packs a 5-bit count and a 27-bit start index into one uint, so the count may be at
			/// most 31 and the index less than 134,217,728.
			/// </summary>
			private uint _rawValue;

			public int Count
			{
				// Bits: [27]....[31]
				get { return (int) (_rawValue >> 27); }
			}

			public int Index
			{
				// Bits: [0]....[26]
				get { return (int) (_rawValue & 0x07FFFFFF); }
			}


			/// <summary>
			/// Uses + instead of |, so an index that overflows 27 bits would spill into the count
			/// bits. For example, count 3 and index 10 give a raw value of 0x1800000A.
			/// </summary>
			public HeaderRecordSet(uint count, uint index) : this((count << 27) + index)
			{
			}

			private HeaderRecordSet(uint rawValue)
			{
				_rawValue = rawValue;
			}


			public override string ToString()
			{
				return "HdrSet[" + Index + "+" + Count + "]";
			}


			public void Serialize(BinaryWriter writer)
			{

				writer.Write(_rawValue);
			}

			public static HeaderRecordSet Deserialize(BinaryReader reader)
			{
				uint fieldValue = reader.ReadUInt32();
				return new HeaderRecordSet(fieldValue);
			}


			/// <summary>
			/// The offset counts only sub-Sectors that hold content, not their 4x4 grid position.
			/// </summary>
			public HeaderRecord GetRecord(int subSectorOffset, HeaderRecord[] records)
			{
				int subSectorIndex = Index + subSectorOffset;
				return records[subSectorIndex];
			}

			public IEnumerable<HeaderRecord> GetRecords(HeaderRecord[] records)
			{
				return new HeaderRecordEnumerable(records, Index, Count);
			}


			private class HeaderRecordEnumerable : IEnumerable<HeaderRecord>
			{
				public HeaderRecord[] Records;
				public int StartIndex;
				public int EndIndex;

				public HeaderRecordEnumerable(HeaderRecord[] records, int startIndex, int count)
				{
					Records = records;
					StartIndex = startIndex;
					// EndIndex is inclusive; a count of zero makes EndIndex one below StartIndex,
					// so the loop yields nothing.
					EndIndex = startIndex + count - 1;
				}

				IEnumerator<HeaderRecord> IEnumerable<HeaderRecord>.GetEnumerator()
				{
					for (int index = StartIndex; index <= EndIndex; index++)
					{
						HeaderRecord rec = Records[index];
						yield return rec;
					}
				}

				IEnumerator IEnumerable.GetEnumerator()
				{
					return ((IEnumerable<HeaderRecord>)this).GetEnumerator();
				}
			}
		}


		// Serialization-only sector-record definition:
		public struct HeaderRecord
		{
			// Sector's SubSectorIndex is stored in the left-most bits of the field:
			private const uint MaskDataPosition = 0x0FFFFFFF;
			/// <summary>
			/// The top 4 bits hold the grid index (0..15) and the low 28 bits hold the stream
			/// position, so positions are limited to 268,435,455 bytes.
			/// </summary>
			private const int BitShiftsSectorIndex = 28;

			private uint _rawValue;


			// Accessors:
			public uint SubSectorIndex { get { return _rawValue >> BitShiftsSectorIndex; } }
			public uint DataPosition { get { return _rawValue & MaskDataPosition; } }


			public HeaderRecord(byte subSectorIndex, uint dataPosition)
			{
				// Both parts are masked, so out-of-range inputs are silently truncated instead of
				// rejected.
				_rawValue = (uint) ((subSectorIndex & 15) << BitShiftsSectorIndex) + (dataPosition & MaskDataPosition);
			}

			public override string ToString()
			{
				return "Hdr[" + this.SubSectorIndex + ", " + this.DataPosition + "]";
			}

			private HeaderRecord(uint rawValue)
			{
				_rawValue = rawValue;
			}


			public void Serialize(BinaryWriter writer)
			{
				writer.Write(_rawValue);
			}

			public static HeaderRecord Deserialize(BinaryReader reader)
			{
				var fieldValue = reader.ReadUInt32();
				return new HeaderRecord(fieldValue);
			}


			/// <summary>
			/// Follows a uint pointer to the header table, reads it, and then restores the reader
			/// to just after the pointer, so the caller's sequential reads can continue.
			/// </summary>
			internal static HeaderRecord[] _LoadHeaderRecords(BinaryReader reader, string name)
			{
				uint hrPos = reader.ReadUInt32();
				long origPosition = reader.BaseStream.Position;
				reader.BaseStream.Position = hrPos;
				int headerCount = reader.ReadInt32();

				var bytesToLoad = headerCount*4;
				// The byte count is added before the limit check, so it is counted even when the
				// load is rejected.
				Platform.Memory.SectorHeaderBytes += bytesToLoad;

				// Values above this limit are rejected and the method returns null, so callers
				// must handle a missing header table.
				if (headerCount > 7000000)
				{
					// 5,221,709 headers is what we got with File-Regions default settings (as of June 2014).
					Log.Error("Sector.LoadHdrRecs() - too many!: {0}, {1}", name, headerCount);
					return null;
				}


				var records = new HeaderRecord[headerCount];

				byte[] _tempBytes;
				var rawStream = Utilities.MemoryStreams.GetShared("SecTree-ReadHeaders", name, reader.BaseStream, bytesToLoad, false, out _tempBytes);
				// The shared helper may return the original stream, which must not be disposed
				// here because it belongs to the caller.
				var isStillReader = (rawStream == reader.BaseStream);
				try
				{
					BinaryReader readHeaderRecords = isStillReader ? reader : new BinaryReader(rawStream);

					for (int index = 0; index < headerCount; index++)
					{
						uint fieldValue = readHeaderRecords.ReadUInt32();
						records[index] = new HeaderRecord(fieldValue);
					}
				}
				finally
				{
					if (!isStillReader)
						rawStream.Dispose();
				}

				reader.BaseStream.Position = origPosition;
				return records;
			}


			/// <summary>
			/// Writes the count followed by the records, matching the layout that
			/// _LoadHeaderRecords expects at the position it is given.
			/// </summary>
			internal static void _SaveHeaderRecords(BinaryWriter writer, HeaderRecord[] headers)
			{
				writer.Write(headers.Length);
				foreach (var hdr in headers)
					hdr.Serialize(writer);
			}
		}


		private class SectorEnumerable : IEnumerable<T>
		{
			private Sector<T> _sector;
			private IDictionary<ushort, bool> _duplicatesFound;
			private bool _includeSmallItems, _includeLargeItems;

			public SectorEnumerable(Sector<T> sector, IDictionary<ushort, bool> duplicatesFound, bool includeSmallItems, bool includeLargeItems)
			{
				_sector = sector;
				_duplicatesFound = duplicatesFound;
				_includeSmallItems = includeSmallItems;
				_includeLargeItems = includeLargeItems;
			}


			/// <summary>
			/// Duplicates are filtered only among small items. Large items are yielded only if they
			/// are already loaded, and this method never reads the stream.
			/// </summary>
			public IEnumerator<T> GetEnumerator()
			{
				if (_includeSmallItems)
				{
					for (int index = 0; index < _sector.LocalContentCount; index++)
					{
						ItemEntry item = _sector._localContents[index];

						if (item.IsDuplicate)
						{
							// The dictionary is passed down to nested sub-Sectors, so a duplicate
							// is yielded only once across the whole enumeration.
							if (_duplicatesFound.ContainsKey(item.DuplicateID))
								continue;
							_duplicatesFound.Add(item.DuplicateID, true);
						}

						yield return item.Item;
					}
				}

				if (_includeLargeItems && _sector._largeContents != null)
				{
					var largeItems = _sector._largeContents;

					for (int index = 0; index < largeItems.Length; index++)
					{
						LargeItemEntry item = largeItems[index];
						if (item.Item != null)
							yield return item.Item;
					}
				}


				var subSectors = _sector._subSectors;
				if (subSectors != null)
				{
					for (int index = 0; index < subSectors.Length; index++)
					{
						var subSector = subSectors[index];
						if (subSector != null)
						{
							// The nested enumeration shares this dictionary, so duplicates are
							// shared across sub-Sector boundaries here.
							foreach (T content in new SectorEnumerable(subSector, _duplicatesFound, _includeSmallItems, _includeLargeItems))
								yield return content;
						}
					}
				}
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return ((IEnumerable<T>)this).GetEnumerator();
			}
		}


		// Indicates whether a Sector was Found in the search's potentially-returned bounds (since item retrieval is Sector-grid-limited).
		public class SectorResults
		{
			public List<Sector<T>> FullParentSectorsFound = new List<Sector<T>>();
			/// <summary>
			/// Partial parents keep the search mask they were found with, so their local content
			/// can later be filtered by sub-Sector bits.
			/// </summary>
			public SectorFoundList PartialParentSectorsFound = new SectorFoundList();

			public List<Sector<T>> FullLeafSectorsFound = new List<Sector<T>>();
			public List<Sector<T>> PartialLeafSectorsFound = new List<Sector<T>>();


			/// <summary>
			/// FOR INTERNAL USE ONLY
			/// </summary>
			public class SectorFoundList : List<SectorFound>
			{
				public void Add(Sector<T> sector, SubSectorMask searchMask)
				{
					var item = new SectorFound(sector, searchMask);
					this.Add(item);
				}
			}

			public class SectorFound
			{
				public Sector<T> Sector;
				public SubSectorMask LocalSearchMask;

				public SectorFound(Sector<T> sector, SubSectorMask mask)
				{
					this.Sector = sector;
					this.LocalSearchMask = mask;
				}
			}
		}


		// Collected _ItemEntries, with metadata about what was returned.
		public class SearchResult
		{
			public List<T> ItemsFound;
			/// <summary>
			/// Must start empty for each search; reusing a SearchResult would hide duplicates that
			/// the earlier search already returned.
			/// </summary>
			public readonly DuplicateFlags DuplicatesFound; // Used only as temp/scratch variable.

			public SearchResult(List<T> itemsFound)
			{
				this.ItemsFound = itemsFound;
				this.DuplicatesFound = new DuplicateFlags();
			}


			/// <summary>
			/// Adds up the sizes on each access; the total is not cached.
			/// </summary>
			public long ByteSize
			{
				get
				{
					long totalBytes = 0;
					foreach (var item in this.ItemsFound)
						totalBytes += item.GetByteSize();
					return totalBytes;
				}
			}
		}
	}
}
