/*
 * Collects hit-test results from map layers. Each MetaDataResult pairs one item with its layer and
 * an optional intersection point and waypoint, a List groups the results from one VectorLayer, and
 * a ListSet gathers the non-empty lists across layers. The static GetMetaData methods walk the
 * given layers from last to first, optionally skip disabled ones, and query each layer by area or
 * by a distance-from-line calculator. The ListSet they return can be enumerated as one flat
 * sequence of results.
 */
using System;
using System.Collections.Generic;

namespace lorriRo.Data { 
    public class MetaDataResult {

        public IHasBoundingRegion Item;
        public Map.VectorLayer Layer;
        /// <summary>
        /// Null when Item is not a GeoShape.
        /// </summary>
        public GeoShape Shape { get { return Item as GeoShape; } }
        public Coordinate IntersectionPoint;

        public Waypoint PreviousWaypoint;

        public override string ToString() {
            // Throws if Item is null.
            return "Meta("+Item.ToString()+")";
        }

        public class List : IEnumerable<MetaDataResult> {
            public Map.VectorLayer Layer;
            /// <summary>
            /// Read through Layer on each call, so it throws if the list was built with a null
            /// layer.
            /// </summary>
            public GeoShape.Type ShapeType { get {  return Layer.ShapeType; } }

            public List<MetaDataResult> Results = new List<MetaDataResult>();

            public List(Map.VectorLayer layer) { 
                this.Layer = layer;
            }

            public void AddResult(MetaDataResult result) {
                // Overwrites the result's Layer, so every result in the list points at the list's
                // own layer.
                result.Layer = this.Layer;
                this.Results.Add(result);
            }

            public int Count { get { return Results.Count; } }

            public override string ToString() {
                return "MetaResults["+this.Count+", "+this.ShapeType.ToString()+", "+this.Layer+"]";
            }

            // Implementation for the GetEnumerator method.
            public IEnumerator<MetaDataResult> GetEnumerator()
            {
                // Deferred: a change to Results during enumeration will throw from List's own
                // enumerator.
                foreach (MetaDataResult i in Results)
                    yield return i;
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

        }//------------------

        public class ListSet : IEnumerable<MetaDataResult> {

            /// <summary>
            /// Holds only non-empty lists, in the order they were added.
            /// </summary>
            public List<List> ResultsSet = new List<List>();
            public void AddResultList(List list) {
                // Null and empty lists are dropped, so ResultsSet.Count counts only lists that
                // contain something.
                if (list != null && list.Count > 0) { 
                    this.ResultsSet.Add(list);
                }
            }

            /// <summary>
            /// Sums the sizes of the kept lists; an empty set gives 0.
            /// </summary>
            public int GetResultCount() {
                int count = 0;
                foreach(var rs in this.ResultsSet) { 
                    count += rs.Count;
                }
                return count;
            }

            /// <summary>
            /// Lazy, and yields the same sequence as GetEnumerator: list by list, in insertion
            /// order.
            /// </summary>
            public IEnumerable<MetaDataResult> ToFlatList() {
                foreach (List list in this.ResultsSet) {
                    foreach (MetaDataResult result in list.Results) {
                        yield return result;
                    }
                }        
            }

            public override string ToString() {
                return "MetaResults["+this.ResultsSet.Count+" : "+GetResultCount()+"]";
            }

            // Implementation for the GetEnumerator method.
            public IEnumerator<MetaDataResult> GetEnumerator()
            {
                foreach (List list in this.ResultsSet) {
                    foreach (MetaDataResult result in list.Results) {
                        yield return result;
                    }
                }
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            public static ListSet GetMetaData(Coordinate point, bool enabledOnly, List<AviationMap.IClickableLayer> layers) {
                // A point query is a zero-size rectangle with both corners at that point.
                return GetMetaData(new GeoRectangle(point, point), enabledOnly, layers);
            }

            public static ListSet GetMetaData(GeoRectangle area, bool enabledOnly, List<AviationMap.IClickableLayer> layers) {
                var set = new ListSet();
                // Walks from the end, so the results of the last layer in the list come first in
                // the set.
                for (int i = layers.Count - 1; i >= 0; i--) {
                    var layer = layers[i];
                    if (!enabledOnly || layer.Enabled) {
                        List list = layer.GetMetaData(area);
                        set.AddResultList(list);
                    }
                }
                return set;
            }

            public static ListSet GetMetaData(MathUtil.DistanceFromLineCalculator dfl, List<AviationMap.IClickableLayer> layers) {
                // This overload includes disabled layers.
                return GetMetaData(dfl, false, layers);
            }

            public static ListSet GetMetaData(MathUtil.DistanceFromLineCalculator dfl, bool enabledOnly, List<AviationMap.IClickableLayer> layers) {
                var set = new ListSet();
                for (int i = layers.Count - 1; i >= 0; i--) {
                    var layer = layers[i];
                    if (!enabledOnly || layer.Enabled) {
                        List list = layer.GetMetaData(dfl);
                        // Empty lists are filtered here and again in AddResultList, which also
                        // drops null.
                        if (list.Count > 0) {
                            set.AddResultList(list);
                        }
                    }
                }
                return set;
            }

        }//-----------------------
    }
}
