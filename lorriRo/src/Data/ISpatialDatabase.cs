using System;
using System.Collections.Generic;

namespace lorriRo.Data
{
    /// <summary>
    /// A store of shapes that can be searched by area, point or line (a sector tree, or a list of
    /// updates kept in memory).
    /// </summary>
    public interface ISpatialDatabase<T>
    {
        /// <summary> Whether a layer is showing this database now; inactive ones may drop their caches. </summary>
        bool IsActive { get; set; }

        /// <summary> Runs on every result list before it is returned. </summary>
        Action<List<T>> Filter { get; set; }

        void Search(MathUtil.DistanceFromLineCalculator dfl, ref List<T> bpItemsFound);

        void Search(Coordinate point, ref List<T> itemsFound);

        void Search(Coordinate point, Coordinate searchDistance, ref List<T> itemsFound);

        void Search(GeoRectangle searchArea, ref List<T> items);

        /// <summary> A database kept in memory is never corrupt. </summary>
        bool IsCorrupt => false;

        /// <summary> Changes when the data behind the database is replaced, so layers query again. </summary>
        int DataSourceVersion => 1;

        bool IsEnabled => IsActive;

        /// <summary> Tells the database which area is on screen, so it can keep that part loaded. </summary>
        void NotifySearchAreaActive(GeoRectangle area) { }
    }
}
