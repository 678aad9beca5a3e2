using lorriRo.Updating;
using System;
using System.Collections.Generic;
using System.Drawing;

using static lorriRo.Utilities;
using Log = lorriRo.Log;

namespace lorriRo.Database
{
	/// <summary>
	/// StateCode currently isn't very optimal, becuase it's really a redundant reference that
	/// is resolved for each entity that uses it; but since there are many attributes (which
	/// are hierarchically cleaner to represent that way), updates are just easier too.
	/// </summary>
	public partial struct StateCode
	{
		/// The encoded 32-bit int value of the state code, which includes
		/// the region index, two char id, and state table index.
		public  int     _EncodedValue;
		/// <summary>
		/// Low byte holds the state table index; index zero is reserved for the null state, so
		/// IsNull and IsValid test only this byte.
		/// </summary>
		public  int		Index				{ get { return  this._EncodedValue & 0xFF; } }
		public  bool    IsNull				{ get { return (this._EncodedValue & 0xFF) == 0; } }
		public  bool    IsValid				{ get { return (this._EncodedValue & 0xFF) > 0; } }
		/// <summary>
		/// Bits 16-23 and 8-15 hold the two id characters, so only ids whose characters fit in one
		/// byte round-trip intact.
		/// </summary>
		public  string  ID					{ get { return "" + (char)((this._EncodedValue >> 16) & 0xFF) + (char)((this._EncodedValue >> 8) & 0xFF); } }
		/// <summary>
		/// Lookups by the full encoded value only find states registered through the StateDef
		/// constructor; a code built for an unregistered id throws here.
		/// </summary>
		public  string  Name				{ get { return s_StateDefs [this._EncodedValue].Name; } }
		public  byte    RegionIndex			{ get { return (byte)(this._EncodedValue >> 24); } }
		/// <summary>
		/// Region sits in the top byte, so region indexes above 127 make the shift negative and the
		/// list lookup throws.
		/// </summary>
		public  string	Region				{ get { return s_RegionIDs[(this._EncodedValue >> 24)]; } }

		public  Coordinate.CoarseArea         GeoArea             { get { return s_StateDefs [this._EncodedValue].GeoArea; } }
		public  Coordinate.CoarseCoordinate   GeoCenter           { get { return s_StateDefs [this._EncodedValue].GeoCenter; } }
		public  SmallRect                     ScreenArea          { get { return s_StateDefs [this._EncodedValue].ScreenArea; } }
		public  Color                         MaskColor           { get { return s_StateDefs [this._EncodedValue].MaskColor; } }
		public  StateCode[]                   Cluster
		{
			get
			{
				StateCode[] cluster;
				// Returns null when this state belongs to no cluster.
				s_Clusters.TryGetValue (this._EncodedValue, out cluster);
				return cluster;
			}
		}

		public override string ToString ()
		{
			return (this.Index == 0) ? "State<NULL>" : "State#" + this.Index + "[" + this.ID + " - " + this.Name + "]";
		}
		
		//────────────────────────────────────────────────────────────────────────────

		private static int _Encode(string id, int stateIndex, int regionIndex)
		{
			// A missing or wrong-length id is logged and replaced with "--" so the shift below
			// never reads past the string.
			if ((id == null) || id.Length != 2)
			{
				Log.Error ("Invalid State Code: {0}", id);
				id = "--";
			}
			// Example: region 0, id "WA", index 5 gives ('W' << 16) | ('A' << 8) | 5. stateIndex
			// is not masked, so values above 255 spill into the id bits.
			return (regionIndex << 24) | (id [0] << 16) | (id [1] << 8) | stateIndex;
		}

		public static StateCode Null = new StateCode () { _EncodedValue = _Encode ("--", 0, 0) };

		public static int CurrentRegionIndex = 0;

		public static StateCode Get(int index) { return Get (index, CurrentRegionIndex); }
		public static StateCode Get (int stateIndex, int regionIndex)
		{
			// Throws if either index is outside the registered tables, since GetID indexes the
			// lists directly.
			StateCode state = new StateCode();
			var id = GetID (stateIndex, regionIndex);
			state._EncodedValue = _Encode (id, stateIndex, regionIndex);
			return state;
		}
		public static string GetID (int stateIndex, int regionIndex)
		{
			return s_RegionStateIDs[regionIndex][stateIndex];
		}

		public static StateCode Get(string id)
		{
			return _Get (id, CurrentRegionIndex);
		}
		public static StateCode Get (string stateID, string regionID)
		{
			int regionIndex = GetRegionIndex (regionID);
			return _Get (stateID, regionIndex);
		}

		private static StateCode _Get (string id, int regionIndex)
		{
			// An unknown id yields Null rather than an error.
			int stateIndex = s_RegionStateIDs [regionIndex].IndexOf (id);
			if (stateIndex < 0)
				return Null;

			var sc = new StateCode();
			sc._EncodedValue = _Encode (id, stateIndex, regionIndex);
			return sc;
		}

		//────────────────────────────────────────────────────────────────────────────

		public static int GetIndex (string id, int regionIndex)
		{
			return s_RegionStateIDs [regionIndex].IndexOf (id);
		}

		public static List<string> GetStates (string regionID)
		{
			return GetStates (GetRegionIndex (regionID));
		}

		public static List<string> GetStates()
		{
			return GetStates (CurrentRegionIndex);
		}

		public static List<string> GetStates (int regionIndex)
		{
			return s_RegionStateIDs [regionIndex];
		}

		public static int GetRegionIndex (string regionID)
		{
			// An unknown region is logged and falls back to region 0, so callers never see a
			// negative index.
			int regionIndex = s_RegionIDs.IndexOf (regionID);
			if (regionIndex < 0)
			{
				Log.Error ("StateCodes.Get() - region code not found: {0}", regionID);
				regionIndex = 0;
			}
			return regionIndex;
		}

		//────────────────────────────────────────────────────────────────────────────

		/// Utility function for creating new state codes and defining their StateDef.
		public static StateCode Create (string id, StateDef def)
		{
			return new StateCode (id, CurrentRegionIndex, def);
		}

		public static StateCode CreateFromIndex (byte index)
		{
			return _CreateFromIndex (CurrentRegionIndex, index);
		}

		public static StateCode CreateFromIndex (string regionID, byte index)
		{
			return _CreateFromIndex (GetRegionIndex(regionID), index);
		}

		private static StateCode _CreateFromIndex (int regionIndex, byte index)
		{
			var id = s_RegionStateIDs [regionIndex] [index];
			return new StateCode { _EncodedValue = _Encode (id, index, regionIndex) };
		}

		/// Utility constructor for creating new state codes and defining their StateDef, for internal
		/// use only (See external wrapper, StateCode.Create).
		/// This constructor will add the new state the the state tables.
		/// Note that this is an inexpensive high-frequency use struct; we keep the table as a quick lookup service instead.
		private StateCode(string id, int regionIndex, StateDef def)
		{
			// The next free slot in the region's list becomes the new state's index.
			int index = s_RegionStateIDs [regionIndex].Count;
			// Index 255 is the last value the low byte can hold; overflowing states are clamped to
			// it and then collide as duplicates.
			if (index >= 255)
			{
				Log.Error ("StateCode overflow for region - too many states: {0}, {1}, {2}", id, regionIndex, def.Name);
				index = 255;
			}
			// The count comes from regionIndex, but encoding and the list update use
			// CurrentRegionIndex, so both must be the same region.
			this._EncodedValue = _Encode (id, index, CurrentRegionIndex);
			// The id list and the def table are only grown together, keeping a state's list
			// position equal to its encoded index.
			if (!s_StateDefs.ContainsKey (this._EncodedValue))
			{
				s_StateDefs.Add (this._EncodedValue, def);	// (symbol state is growing quite large now)
				s_RegionStateIDs [CurrentRegionIndex].Add (id);
			}
			else Log.Error ("Duplicate StateCode!: {0}, {1}", id, def.Name);
		}

		//════════════════════════════════════════════════════════════════════════════

		public static bool operator == (StateCode sc1, StateCode sc2) { return sc1._EncodedValue == sc2._EncodedValue; }
		public static bool operator != (StateCode sc1, StateCode sc2) { return sc1._EncodedValue != sc2._EncodedValue; }
		/// <summary>
		/// Casts without a type check, so comparing with a non-StateCode throws.
		/// </summary>
		public override bool Equals (object obj) { return (((StateCode)obj)._EncodedValue == this._EncodedValue); }
		public override int GetHashCode () { return this._EncodedValue; }

		//════════════════════════════════════════════════════════════════════════════
		// Helper wrapper for State Code Attributes

		public class StateDef
		{
			public string                       Name;
			public Coordinate.CoarseArea		GeoArea;
			public Coordinate.CoarseCoordinate  GeoCenter;
			public SmallRect                    ScreenArea;
			public Color                        MaskColor;
			public ExclusionTypes               Exclusions;
		}
		
		public struct SmallRect
		{
			public short MinX, MinY, MaxX, MaxY;
			public Rectangle ToRectangle()
			{
				// Width and height are Max minus Min, so Max is expected to be at least Min.
				return new Rectangle (MinX, MinY, MaxX - MinX, MaxY - MinY);
			}
		}
	}
}
