/*
 * Wraps a StateCode for screen use: it forwards the code's name and areas, holds a mask colour and
 * a data state, and keeps a dirty flag that selection changes set. Selection itself is stored in
 * the shared StateCode.StateSelections array by index, so StateDef objects with the same
 * Code.Index see the same value. MergeStatuses packs a current and a preview state into one
 * MapDataStates value.
 */
using lorriRo.Database;
using System;
using lorriRo.Updating;
using lorriRo.Database;

namespace lorriRo.Forms
{
    class StateDef
    {
        public static MapDataStates MergeStatuses(MapDataState current, MapDataState preview)
        {
            // Current occupies the low two bits and preview is shifted up two places: current 1
            // and preview 2 give 1 | 8 = 9. A current value above 3 overlaps preview's bits.
            return (MapDataStates)(byte)((byte)current | ((byte)preview << 2));
        }

        public StateCode Code;
        public StateCode.SmallRect BoundingBox { get { return Code.ScreenArea; } }
        public Coordinate.CoarseArea GeoRectangle { get { return Code.GeoArea; } }
        public Coordinate.CoarseCoordinate GeoCenter { get { return Code.GeoCenter; } }
        public string StateName { get { return Code.Name;  } }

        /// <summary>
        /// Copied from the code at construction, so later changes here do not affect the StateCode.
        /// </summary>
        public System.Drawing.Color MaskColor;
        /// <summary>
        /// Selection lives in the shared StateCode.StateSelections array indexed by Code.Index, not
        /// in this object. Setting it either way marks DataState dirty.
        /// </summary>
        public bool IsSelected
        {
            get { return StateCode.StateSelections[Code.Index]; }
            set 
            {
                StateCode.StateSelections[Code.Index] = value; 
                IsDataStateDirty = true; 
            }
        }
        public MapDataStates DataState;
        /// <summary>
        /// Starts true, so a new StateDef counts as dirty until something clears the flag.
        /// </summary>
        public bool IsDataStateDirty = true;

        public StateDef(StateCode code)
        {
            this.Code = code;
            MaskColor = code.MaskColor;
        }

        public override string ToString()
        {
            return "State[" + Code.ID + ", " + IsSelected.ToString() + ", " + this.DataState.ToString() + "]";
        }

        /// <summary>
        /// Converts location to a coarse coordinate and tests it against the state's coarse
        /// geographic area.
        /// </summary>
        public bool PtInRect(Coordinate location)
        {
            Coordinate.CoarseCoordinate pt = new Coordinate.CoarseCoordinate(location);
            return (Code.GeoArea.ContainsCoord(pt));
        }

    }
}
