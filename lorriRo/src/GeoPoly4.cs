/*
 * Holds four corner coordinates, plus a bounding rectangle built from them at construction, and
 * tests whether a point lies inside the four-sided shape. The containment test first rejects
 * points outside the rectangle. It then casts a probe segment from the point and counts how many
 * of the four edges it crosses.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace lorriRo
{
    [StructLayout(LayoutKind.Sequential)]
    public struct GeoPoly4
    {
        public GeoRectangle GeoMbr;

        private Coordinate _c1;
        private Coordinate _c2;
        private Coordinate _c3;
        private Coordinate _c4;

        private const int PointCount = 4;
        private const int FinalIndex = PointCount - 1;

        /// <summary>
        /// Indexes 0 to 2 return the first three corners; any other index, including negatives or
        /// values above 3, returns the fourth.
        /// </summary>
        public Coordinate this[int index] => index == 0 ? this._c1 : index == 1 ? this._c2 : index == 2 ? this._c3 : this._c4;

        public IEnumerable<Coordinate> GetCoords ()
        {
            yield return _c1;
            yield return _c2;
            yield return _c3;
            yield return _c4;
        }
        
        public string ToDisplayString() { return $"POLY4[{_c1} : {_c2} : {_c3} : {_c4} :=> {GeoMbr}]"; }

        public override string ToString() { return "Poly4[" + GeoMbr.GetSize() + "]"; }

        public GeoPoly4 (Coordinate c1, Coordinate c2, Coordinate c3, Coordinate c4)
        {
            // Assigning a default instance first sets every field, including GeoMbr, so the struct
            // can be read through GetCoords before GeoMbr itself is assigned.
            this = new GeoPoly4(); // clear everything

            this._c1 = c1;
            this._c2 = c2;
            this._c3 = c3;
            this._c4 = c4;

            this.GeoMbr = new GeoRectangle (this.GetCoords(), true);
        }

        public bool ContainsGeoPoint (Coordinate testPoint) => ContainsGeoPoint (testPoint, GeoMbr, this);
        /// <summary>
        /// When the rectangle IsNull, the rectangle check is skipped and the edge count alone
        /// decides.
        /// </summary>
        public static bool ContainsGeoPoint (Coordinate testPoint, GeoRectangle geoMBR, GeoPoly4 poly4)
        {
            if (geoMBR.IsNull || geoMBR.ContainsCoord (testPoint))
            {
                // Cast ray North from point - see how many edges of poly4 that ray hits

                Coordinate probeEnd = testPoint;
                // The probe length is the rectangle's latitude span. Example: with a span of 500
                // and a point at latitude 100, the probe ends at -400; at latitude -100 the sign
                // flips and the probe ends at 400.
                int latBaseUnits = geoMBR.MaxCoordinate.Latitude.BaseUnits - geoMBR.MinCoordinate.Latitude.BaseUnits;
                if (testPoint.Latitude.BaseUnits < 0)
                    latBaseUnits = -latBaseUnits;

                probeEnd.Latitude.BaseUnits -= latBaseUnits; // subtract, because probing Northward...

                int intersectionCount = 0;
                // Each edge runs from corner ndx to the next corner, and corner 3 wraps back to
                // corner 0.
                for (int ndx = 0; ndx < PointCount; ++ndx)
                {
                    Coordinate c1 = poly4[ndx];
                    Coordinate c2;
                    if (ndx == FinalIndex)
                        c2 = poly4[0];
                    else
                        c2 = poly4[ndx + 1];
                    if (Utilities.Geo.HasIntersection(testPoint, probeEnd, c1, c2))
                        intersectionCount++;
                }

                // Odd intersections are a hit (first hit starts polygon, second hit stops it, third starts it again...

                return (intersectionCount % 2 == 1);
            }

            return false;
        }
    }
}
