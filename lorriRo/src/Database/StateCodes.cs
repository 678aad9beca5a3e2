/*
 * StateCodes holds either a single state index or a slot in a shared static table of state-index
 * arrays, together with the region index that was current when it was made. AddCluster stores
 * arrays of two or more states in that table and returns a value that points at the slot.
 * Contains, GetStates and StateIndices then resolve the value through the table. ResetData must
 * run before clusters are added, because it reserves slot zero, which the default Null value
 * points at.
 */
using System.Collections.Generic;
using System.Text;

using lorriRo.Updating;
using static lorriRo.Utilities;

namespace lorriRo.Database
{
	/// <summary>
	/// StateCodes is either empty or a mask to a cluster of StateCode values.
	/// </summary>
	public partial struct StateCodes
	{
		private static List<byte[]> s_ClusterIndices = new List<byte[]>();
		/// <summary>
		/// Holds a state index when _isSingular is set, and a slot in s_ClusterIndices otherwise.
		/// </summary>
		private ushort _index;
		private byte   _regionIndex;
		private bool   _isSingular;

		/// <summary>
		/// Only _index is checked here, so a singular value for state index zero also reads as
		/// null.
		/// </summary>
		public bool IsNull { get { return _index == 0; } }
		public bool IsSingleState { get { return _isSingular; } }
		public bool IsMultiState { get { return !_isSingular; } }

		public override string ToString ()
		{
			if (this.IsNull) return "Codes[<NULL>]";
			
			if (this._isSingular)
			{
				var id = StateCode.GetID (_index, this._regionIndex);
				return "Codes[" + id + "]";
			}

			return "Codes["
				 + "#" + (StateCount.ToString())
				 + "]";
		}

		public bool Contains (StateCode code)
		{
			return this.Contains ((byte)code.Index);
		}
		public bool Contains (byte stateIndex)
		{
			// A singular value compares the state index directly; a cluster is scanned linearly
			// through its stored array.
			if (this._isSingular) return this._index == stateIndex;
			foreach (var index in s_ClusterIndices [_index])
				if (index == stateIndex) return true;
			return false;
		}

		public IEnumerable<StateCode> GetStates()
		{
			if (this.IsSingleState)
			{
				yield return StateCode.Get (_index, _regionIndex);
			}
			else
			{
				var stateIndices = s_ClusterIndices[_index];
				foreach (var si in stateIndices)
					yield return StateCode.Get (si, _regionIndex);
			}
		}

		public IEnumerable<byte> StateIndices
		{
			get
			{
				if (this.IsSingleState)
				{
					yield return (byte)_index;
				}
				else
				{
					var stateIndices = s_ClusterIndices[_index];
					foreach (var si in stateIndices)
						yield return si;
				}
			}
		}

		public int StateCount
		{
			get { return s_ClusterIndices [_index].Length; }
		}

		//────────────────────────────────────────────────────────────────────────────
		/// This is called before (re-) initializing any search filters.
		public static void ResetData ()
		{
			s_ClusterIndices.Clear ();
			// This placeholder fills slot zero, so the first real cluster gets slot one and an
			// index of zero keeps meaning the null state.
			s_ClusterIndices.Add (null);	// null since array index zero is for "NULL State"
		}

		public static StateCodes Null = new StateCodes ();

		//────────────────────────────────────────────────────────────────────────────
		/// For states/provinces/states & province/regional codes
		public static StateCodes CreateSingular (byte stateIndex)
		{
			// The region is taken from StateCode.CurrentRegionIndex at creation time, so it does
			// not follow later region switches.
			return new StateCodes() { _isSingular = true, _index = stateIndex, _regionIndex = (byte)StateCode.CurrentRegionIndex };
		}
		//────────────────────────────────────────────────────────────────────────────

		/// For states/provinces/states & province/regional codes
		public static StateCodes AddCluster (byte[] indices)
		{
			// A one-element array is not stored in the table. For example, {5} becomes a singular
			// value with index 5, while {3, 7} right after ResetData is stored at slot 1.
			if (indices.Length == 1)
			{
				var stateIndex = indices [0];
				return new StateCodes () { _isSingular = true, _index = stateIndex, _regionIndex = (byte)StateCode.CurrentRegionIndex };
			}
			else
			{
				// The slot is the table count taken before the array is added.
				ushort index = (ushort)s_ClusterIndices.Count;
				s_ClusterIndices.Add (indices);
				return new StateCodes () { _isSingular = false, _index = index, _regionIndex = (byte)StateCode.CurrentRegionIndex };
			}
		}

		private static StringBuilder _SB = new StringBuilder();
	}
}
