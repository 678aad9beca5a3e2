
using System.Collections.Generic;
using System.Diagnostics;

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
		public enum DebugCheckReason
		{
			Balance,
			BalanceDup,
			BalanceLarge,
			Serialize,
			Deserialized,
			LoadLarge,
			LoadSmall,
			Found,
			FoundDup,
		}


		/// <summary>
		/// Calls to these methods compile away unless the matching conditional symbol is defined.
		/// </summary>
		[Conditional("SECTOR_DEBUG")]
		public static void DebugCheckItem(DebugCheckReason reason, T item, SectorTree<T> tree)
		{
		}

		[Conditional("GATHER_SEARCH_STATISTICS")]
		internal static void ResetSearchStats()
		{
		}

		[Conditional("GATHER_SEARCH_STATISTICS")]
		internal static void UpdateSearchStats(string treeName, SearchResult result, Time queryStartTime)
		{
		}


		// Used only for debug tracking/validation
		internal class SectorDescriptor
		{
			// Arguably should be an explicit, virtual code-level reference, but for debugging purposes...
			public Sector<T> Sector;

			// These are cached values that should NOT be time-dependant -- i.e. a specific Sector has constant content each time each exe run -- but why store pointers to free space?
			public string ContentSummary;

			public List<SectorDescriptor> SubDescriptors;

			/// <summary>
			/// Returns the sector's live array, which may be longer than LocalContentCount and have
			/// unused slots at the end.
			/// </summary>
			public ItemEntry[] LocalContents { get { return Sector.LocalContents; } }


			public SectorDescriptor(Sector<T> sector, string contentSummary)
			{
				this.Sector = sector;
				this.ContentSummary = contentSummary;
			}


			public override string ToString()
			{
				return ContentSummary;
			}
		}
	}
}
