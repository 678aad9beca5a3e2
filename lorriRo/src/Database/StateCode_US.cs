// Content Files sub-Location: "Database/Source/StateCode_US.cs"

using System;
using System.Collections.Generic;

using static lorriRo.Utilities;
using Coordinate = lorriRo.Coordinate;

namespace lorriRo.Database 
{
	/// <summary>
	/// Stateless utilities which keep track of all registered StateCode and StateDef pairs, as well as
	/// their selection and clustering masks.
	/// </summary>
	public partial struct StateCode
	{
		/// <summary>
		/// A region's position in s_RegionIDs is its region index. The inner list at that same
		/// position in s_RegionStateIDs holds the region's state IDs, and each ID's position there
		/// is the state index stored in a StateCode's low byte.
		/// </summary>
		private static List<string>                     s_RegionIDs = new List<string>();
		private static List<List<string>>               s_RegionStateIDs = new List<List<string>>();
		private static Dictionary<int, StateCode[]>     s_Clusters = new Dictionary<int, StateCode[]>();
		/// <summary>
		/// Keyed by the full encoded value (region, both ID characters and index), so only a
		/// StateCode encoded the same way as at registration finds its StateDef.
		/// </summary>
		private static Dictionary<int, StateDef>        s_StateDefs = new Dictionary<int, StateDef>();
		private static List<bool []>                    _stateSelections = new List<bool[]> ();

		static StateCode()
		{
			// Region "US" is registered at index 0, which is the default CurrentRegionIndex, so
			// region 0 has a state list before any lookup.
			_AddRegion ("US");
		}
		
		private static void _AddRegion (string id)
		{
			s_RegionIDs.Add (id);
			s_RegionStateIDs.Add (new List<string> ());
		}

		public static IEnumerable<StateCode> GetAll()
		{
			return _GetAll (CurrentRegionIndex);
		}

		public static IEnumerable<StateCode> GetAll (string region)
		{
			return _GetAll (GetRegionIndex (region));
		}

		/// <summary>
		/// Indices come from list position, which matches the index the private constructor
		/// assigned when it appended the ID.
		/// </summary>
		private static IEnumerable<StateCode> _GetAll (int regionIndex)	// Enumerate
		{
			var ids = s_RegionStateIDs [regionIndex];
			int index = 0;
			foreach (var id in ids)
			{
				yield return new StateCode { _EncodedValue = _Encode (id, index, regionIndex) };
				++index;
			}
		}

		/// <summary>
		/// Every member is mapped to the same shared array, so Cluster on any member returns the
		/// whole group; adding a code again replaces its earlier cluster.
		/// </summary>
		public static void AddCluster (params StateCode[] codes)
		{
			foreach (var code in codes)
			{
				var key = code._EncodedValue;
				s_Clusters [key] = codes;
			}
		}

		//────────────────────────────────────────────────────────────────────────────

		public static bool[] StateSelections
		{
			get { return _stateSelections [CurrentRegionIndex]; }
		}

		public static bool[] GetStateSelections (int regionIndex)
		{
			return _stateSelections [regionIndex];
		}

		/// <summary>
		/// The list is padded with nulls up to regionIndex so the slot can be assigned. The array
		/// is sized to the region's current state count, so it must be rebuilt after more states
		/// are created.
		/// </summary>
		public static void SetStateSelections (int regionIndex)
		{
			var codes = GetStates (regionIndex);
			int count = codes.Count;
			while (_stateSelections.Count <= regionIndex) _stateSelections.Add (null);
			_stateSelections[regionIndex] = new bool[count];
		}
	}
}
