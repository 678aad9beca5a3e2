/*
 * Snapshots an airspace's name, altitude limits, comparable name and bounding box under a key,
 * then widens that snapshot as more airspaces are merged in. Every metadata result is kept in
 * arrival order. Entries are equivalent when their keys match, so grouping by equivalence merges
 * by key, not by geometry.
 */
using System.Collections.Generic;

namespace lorriRo.Forms
{
    public class AirspaceCheckEntry : GeoShape.IAirspace, IEquivalence
    {
        public string Name { get; private set; }
        public string Key { get; private set; }
        /// <summary>
        /// Returns null only when MetaDatas is empty. The constructor always adds one item, but the
        /// list is public.
        /// </summary>
        public lorriRo.Data.MetaDataResult FirstMetaData { get { return (MetaDatas.Count > 0) ? MetaDatas[0] : null; } }
        public lorriRo.Data.MetaDataResult LastMetaData { get { return (MetaDatas.Count > 0) ? MetaDatas[MetaDatas.Count - 1] : null; } }
        public List<lorriRo.Data.MetaDataResult> MetaDatas = new List<lorriRo.Data.MetaDataResult>();

        public Altitude LowAltitude
        {
            get;
            set;
        }
        public Airspace.AltitudeType LowAltitudeType
        {
            get;
            set;
        }
        public Altitude HighAltitude
        {
            get;
            set;
        }
        public Airspace.AltitudeType HighAltitudeType
        {
            get;
            set;
        }
        public string ComparableName
        {
            get;
            set;
        }
        public GeoRectangle Box
        {
            get;
            set;
        }


        public AirspaceCheckEntry(string key, GeoShape.IAirspace airspace, lorriRo.Data.MetaDataResult metaData)
        {
            this.Name = airspace.Name;
            this.Key = key;
            this.LowAltitude = airspace.LowAltitude;
            this.LowAltitudeType = airspace.LowAltitudeType;
            this.HighAltitude = airspace.HighAltitude;
            this.HighAltitudeType = airspace.HighAltitudeType;
            this.ComparableName = airspace.ComparableName;

            // CalcMBR is called on the source before its Box is copied, so the copied box is the
            // one it has just computed.
            airspace.CalcMBR();
            this.Box = airspace.Box;

            this.MetaDatas.Add(metaData);
        }


        public void MergeAirspace(GeoShape.IAirspace airspace, lorriRo.Data.MetaDataResult metaData)
        {
            // A surface floor on any merged airspace switches the floor type to Surface and leaves
            // LowAltitude unchanged.
            if (airspace.LowAltitudeType == Airspace.AltitudeType.Surface)
            {
                this.LowAltitudeType = Airspace.AltitudeType.Surface;
            }
            else if(airspace.LowAltitude.IsValid)
            {
                // When both floors are valid the lower one wins, e.g. 1000 and 500 give 500.
                if (this.LowAltitude.IsValid && airspace.LowAltitude < this.LowAltitude)
                {
                    this.LowAltitude = airspace.LowAltitude;
                }
            }

            if (airspace.HighAltitude.IsValid)
            {
                // When both ceilings are valid the higher one wins, e.g. 5000 and 8000 give 8000.
                // HighAltitudeType is not changed.
                if (this.HighAltitude.IsValid && airspace.HighAltitude > this.HighAltitude)
                {
                    this.HighAltitude = airspace.HighAltitude;
                }
            }

            airspace.CalcMBR();
            // Building the box from both rectangles' corner points makes it cover the old box and
            // the merged airspace's box.
            this.Box = new GeoRectangle(new Coordinate[] { this.Box.MinCoordinate, this.Box.MaxCoordinate, airspace.Box.MinCoordinate, airspace.Box.MaxCoordinate });


            this.MetaDatas.Add(metaData);
        }


        /// <summary>
        /// Left empty because Box is assigned by the constructor and by MergeAirspace.
        /// </summary>
        void GeoShape.IAirspace.CalcMBR()
        {
        }

        /// <summary>
        /// Two entries match if they are the same object or share a Key. Any other non-null
        /// IEquivalence decides the comparison itself, and null never matches.
        /// </summary>
        bool IEquivalence.IsEquivalentTo(IEquivalence otherItem)
        {
            AirspaceCheckEntry otherEntry = otherItem as AirspaceCheckEntry;
            if (otherEntry != null)
            {
                return ReferenceEquals(otherEntry, this) || otherEntry.Key == this.Key;
            }
            return (otherItem == null) ? false : otherItem.IsEquivalentTo(this);
        }
    }
}
