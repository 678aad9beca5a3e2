
using System;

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
		/// <summary>
		/// A position in the 4x4 grid packed into 4 bits: latitude in bits 2..3 and longitude in
		/// bits 0..1. For example, latitude 2 and longitude 3 give index 11 and mask 0x0800.
		/// </summary>
		public struct SubSectorIndex
		{
			internal byte _Index;

			public byte Index { get { return _Index; } }

			public ushort LongitudeIndex { get { return (ushort)(_Index & 0x03); } } // binary '11' consistency
			public ushort LatitudeIndex { get { return (ushort)(_Index >> 2); } } // 2 vs ( 1<<2 ) for consistency


			/// <summary>
			/// Inputs are not range-checked; a longitude above 3 would carry into the latitude
			/// bits.
			/// </summary>
			public SubSectorIndex(ushort latitudeIndex, ushort longitudeIndex) : this((byte)((latitudeIndex << 2) + longitudeIndex))
			{
			}

			public SubSectorIndex(byte index)
			{
				this._Index = index;
			}


			public override string ToString()
			{
				return "SectorIndex(" + LatitudeIndex + ", " + LongitudeIndex + ")";
			}


			public int SubSectorMask
			{
				get
				{
					return (1 << _Index);
				}
			}

			public ushort SubSectorMaskValue
			{
				get
				{
					return (ushort)(1 << _Index);
				}
			}
		}


		// Holds the partially- and fully-covered Sub-Sector bits of a search area.
		public struct SubSectorMask
		{
			/// <summary>
			/// Full must always be a subset of Partial; IsIncluded and the search tests rely on
			/// that.
			/// </summary>
			public static readonly SubSectorMask Zero = new SubSectorMask(0, 0);

			public ushort Partial;
			public ushort Full;


			public SubSectorMask(uint maskValue) : this((ushort)(maskValue & 0xFFFF))
			{
			}

			/// <summary>
			/// With a single value, every included cell counts as fully covered.
			/// </summary>
			public SubSectorMask(ushort maskValue) : this(maskValue, maskValue)
			{
			}

			public SubSectorMask(ushort partialMaskValue, ushort fullMaskValue)
			{
				Partial = partialMaskValue;
				Full = fullMaskValue;
			}


			public override string ToString()
			{

				
				var br = Environment.NewLine;
				// The static counter is reset and then filled in while the string is built, so
				// concurrent calls to ToString can report wrong counts.
				s_TempInclusionCount = 0;
				return "Mask'" + Partial + ":" + Full + "'[" + br +
					"(" + _FindInclusion(0b0001) + ", " + _FindInclusion(0b0010) + ", " + _FindInclusion(0b0100) + ", " + _FindInclusion(0b1000) + ")" + br +
					"(" + _FindInclusion(0b0000_0000_0001_0000) + ", " + _FindInclusion(0b0000_0000_0010_0000) + ", " + _FindInclusion(0b0000_0000_0100_0000) + ", " + _FindInclusion(0b0000_0000_1000_0000) + ")" + br +
					"(" + _FindInclusion(0b0000_0001_0000_0000) + ", " + _FindInclusion(0b0000_0010_0000_0000) + ", " + _FindInclusion(0b0000_0100_0000_0000) + ", " + _FindInclusion(0b0000_1000_0000_0000) + ")" + br +
					"(" + _FindInclusion(0b0001_0000_0000_0000) + ", " + _FindInclusion(0b0010_0000_0000_0000) + ", " + _FindInclusion(0b0100_0000_0000_0000) + ", " + _FindInclusion(0b1000_0000_0000_0000) + ")" +
					"], Cnt=" + s_TempInclusionCount;
			}

			public int GetInclusionCount()
			{
				return MathUtil.FindBitCount(Partial);
			}

			public bool IsIncluded(SubSectorIndex index)
			{
				return (Partial & index.SubSectorMaskValue) != 0;
			}

			/// <summary>
			/// Returns X for a fully covered cell, ? for a partly covered one, and - for a cell
			/// that is not included.
			/// </summary>
			private string _FindInclusion(ushort bitmask)
			{
				if ((Partial & bitmask) != 0)
				{
					s_TempInclusionCount++;
					if ((Full & bitmask) == 0)
						return "?";
					return "X";
				}
				return "-";
			}

			private static int s_TempInclusionCount;
		}
	}
}
