/*
 * Defines the small data types that map rendering passes around: queued labels, per-layer timings,
 * color palettes, view bounds, and the enums for label importance, label size, orientation and
 * projection. GreatCirclePath computes points between two coordinates. Short spans are
 * interpolated linearly in coordinate base units. Longer spans use spherical interpolation built
 * from unit vectors prepared in Initialize. FindPoint and FindPoints both rely on the state
 * Initialize leaves behind, so it must run first, which the constructor does.
 */
using System;

namespace lorriRo
{
    public partial class Map : System.IDisposable
    {
        /// <summary>
        /// One label queued by Map.AddLabel, waiting to be drawn together with the others by
        /// Map.PurgeLabels.
        /// </summary>
        public class Label
        {
            public string Text;

            public Coordinate GeoLocation;

            public Coordinate GeoLocation2;

            public Map.LabelImportance Importance;

            public bool RepeatLabel;

            public bool RepeatIdenticalLabels = true;

            internal iBrush DrawBrush;

            internal iBrush BackgroundBrush;

            internal iPen BorderPen;

            public Map.LabelSize Size;
        }
        /// <summary>
        /// The timing of one layer's render. ToString gives, for example, "Roads = 12 msec".
        /// </summary>
        public class LayerResult
        {
            public override string ToString()
            {
                return LayerName + " = " + this.Milliseconds.ToString() + " msec";
            }
            public string LayerName;
            public int Milliseconds;
        }

        /// <summary>
        /// The default palette takes every color from iColors.Map. The constructor also builds
        /// brushes for the land and tile background colors.
        /// </summary>
        public class Palette
        {
            public static Map.Palette CreateDefault()
            {
                return new Map.Palette(iColors.Map.Land, iColors.Map.Water, iColors.Map.AirportText, iColors.Map.AirportTextOutline, iColors.Map.TileBackground, iColors.Map.TileBackgroundText, iColors.Map.Land_Uncolored);
            }
            public Palette(iColor landColor, iColor waterColor, iColor airportTextColor, iColor airportTextOutlineColor, iColor tileBackgroundColor, iColor tileBackgroundTextColor, iColor uncoloredLand)
            {
                this.LandColor = landColor;
                this.WaterColor = waterColor;
                this.AirportTextColor = airportTextColor;
                this.AirportTextOutlineColor = airportTextOutlineColor;
                this.TileBackgroundColor = tileBackgroundColor;
                this.TileBackgroundTextColor = tileBackgroundTextColor;
                this.LandBrush = iBrush.Create(landColor);
                this.TileBackgroundBrush = iBrush.Create(tileBackgroundColor);
                this.LandColor_Uncolored = uncoloredLand;
            }
            public iColor LandColor;

            public iColor LandColor_Uncolored;

            public iColor WaterColor;

            public iColor AirportTextColor;

            public iColor AirportTextOutlineColor;

            public iColor TileBackgroundColor;

            public iColor TileBackgroundTextColor;

            internal iBrush LandBrush;

            internal iBrush TileBackgroundBrush;
        }

        /// <summary>
        /// The geographic extent of the current view. RenderInfo reads all of its values through
        /// its Bounds field.
        /// </summary>
        public struct ViewBounds
        {
            public GeoPoly4 GeoPoly;

            public GeoRectangle ExtendedGeoMbr;

            public Distance DiagonalSpan;

            public Distance ScreenWidth;

            public Distance ScreenHeight;

            public Distance MinimumDimension;

            public Distance MinimumAirportDiagramDiameterToShow;

            public Distance MinimumAirportImageDiameterToShow;

            /// <summary>
            /// Returns default, so every field starts zeroed or empty until a projection fills it
            /// in.
            /// </summary>
            public static Map.ViewBounds Create()
            {
                return default(Map.ViewBounds);
            }
        }

        public enum LabelImportance
        {
            Mandatory,
            High,
            Medium,
            Low,
        }

        public enum LabelSize
        {
            Small,
            Normal,
            Large,
        }

        public delegate void MapChangedEventHandler();

        public enum OrientationMode
        {
            NorthUp,
            TrackUp,
            Custom,
        }

        public enum ProjectionType
        {
            Mercator,
            Lambert,
            Mercator2,
        }

        /// <summary>
        /// Holds everything needed to find points along the path between two coordinates. The
        /// _x/_y/_z fields are unit vectors, and they are only set when the spherical branch of
        /// Initialize runs.
        /// </summary>
        public class GreatCirclePath
        {
            public Coordinate StartPoint{
                get; private set;
            }
            public Coordinate EndPoint{
                get; private set;
            }
            public Coordinate1 AngularDistance{
                get; private set;
            }
            public bool UseLinearInterpolation{
                get; private set;
            }
            private double _x1;
            private double _y1;
            private double _z1;
            private double _x2;
            private double _y2;
            private double _z2;
            private double _x3;
            private double _y3;
            private double _z3;
            public Coordinate EndPointOffset
            {
                get; private set;
            }

            public GreatCirclePath(Coordinate startPoint, Coordinate endPoint)
            {
                this.Initialize(startPoint, endPoint);
            }

            /// <summary>
            /// Nothing is recomputed when both endpoints match the ones already stored, compared
            /// field by field in base units. This also holds for a new instance, whose stored
            /// endpoints start at their default values.
            /// </summary>
            public void Initialize(Coordinate startPoint, Coordinate endPoint)
            {
                if (this.StartPoint.Latitude.BaseUnits == startPoint.Latitude.BaseUnits
                    && this.StartPoint.Longitude.BaseUnits == startPoint.Longitude.BaseUnits
                    && this.EndPoint.Latitude.BaseUnits == endPoint.Latitude.BaseUnits
                    && this.EndPoint.Longitude.BaseUnits == endPoint.Longitude.BaseUnits)
                {
                    return;     /// Already initialized
                }

                this.StartPoint = startPoint;
                this.EndPoint = endPoint;
                // The offset is the end point minus the start point, per axis, in base units. The
                // linear branch interpolates along it.
                this.EndPointOffset = Coordinate.FromBaseUnits(this.EndPoint.Latitude.BaseUnits - this.StartPoint.Latitude.BaseUnits, this.EndPoint.Longitude.BaseUnits - this.StartPoint.Longitude.BaseUnits);
                Coordinate coordinate = this.EndPointOffset;

                const int ANTIMERIDIONAL_SIZE = 327680;
                // If both offsets are below 327680 base units, the path is treated as a straight
                // line in base-unit space and no trigonometry is done.
                if ((Math.Abs(coordinate.Latitude.BaseUnits) < ANTIMERIDIONAL_SIZE) && (Math.Abs(coordinate.Longitude.BaseUnits) < ANTIMERIDIONAL_SIZE))
                {
                    this.UseLinearInterpolation = true;
                    var deltaLatUnits = coordinate.Latitude.BaseUnits;
                    var deltaLonUnits = coordinate.Longitude.BaseUnits;
                    // The squares are computed in long so large offsets cannot overflow int. For
                    // example, offsets of 3000 and 4000 give sqrt(25,000,000) = 5000 as the
                    // AngularDistance.
                    long x3 = (deltaLatUnits * (long)deltaLatUnits) + (deltaLonUnits * (long)deltaLonUnits);
                    this.AngularDistance = Coordinate1.FromBaseUnits((int)Math.Sqrt(x3));
                    return;
                }
                else
                {
                    this.UseLinearInterpolation = false;
                }


                Coordinate1 startPointLon = this.StartPoint.Longitude;
                Coordinate1 startPointLat = this.StartPoint.Latitude;
                Coordinate1 endPointLon = this.EndPoint.Longitude;
                Coordinate1 endPointLat = this.EndPoint.Latitude;
                // Builds the start point's unit vector: x = cos(lon)·cos(lat), y =
                // sin(lon)·cos(lat), z = sin(lat). The local names are used as they stand, but the
                // first argument here is the longitude.
                double cosLat0 = MathUtil.TrigMath.CosOf(startPointLon);
                double cosLon0 = MathUtil.TrigMath.CosOf(startPointLat);
                double sinLat0 = MathUtil.TrigMath.SinOf(startPointLon);
                double sinLon0 = MathUtil.TrigMath.SinOf(startPointLat);
                this._x1 = cosLat0 * cosLon0;
                this._y1 = sinLat0 * cosLon0;
                this._z1 = sinLon0;
                double cosLat1 = MathUtil.TrigMath.CosOf(endPointLon);
                double cosLon1 = MathUtil.TrigMath.CosOf(endPointLat);
                double sinLat1 = MathUtil.TrigMath.SinOf(endPointLon);
                double sinLon1 = MathUtil.TrigMath.SinOf(endPointLat);
                this._x2 = cosLat1 * cosLon1;
                this._y2 = sinLat1 * cosLon1;
                this._z2 = sinLon1;
                // The dot product of the two unit vectors is the cosine of the central angle
                // between them. Rounding can push it slightly outside [-1, 1], where Math.Acos
                // returns NaN.
                double dot = (this._x1 * this._x2) + (this._y1 * this._y2) + (this._z1 * this._z2);
                var phi = Math.Acos(dot);
                this.AngularDistance = Coordinate1.FromRadians(phi);
                // An int.MinValue result means the angle could not be converted. In that case, the
                // sign of the out-of-range dot product decides which fixed angle replaces it.
                if (this.AngularDistance.BaseUnits == int.MinValue)
                {
                    if (dot > 1)
                        this.AngularDistance = Coordinate1.FromBaseUnits(64);  /// 1e-6 radians
                    else if (dot < -1)
                        this.AngularDistance = Coordinate1.FromBaseUnits(353894336);  /// 2Pi-(1e-6)
                }
                double cosphi = MathUtil.TrigMath.CosOf(this.AngularDistance);
                double sinphi = MathUtil.TrigMath.SinOf(this.AngularDistance);

                // v3 = (v2 − v1·cosφ)/sinφ is the unit vector perpendicular to the start vector,
                // lying in the plane of the path. Any point along the path is then v1·cos t +
                // v3·sin t.
                double sinomg = 1 / sinphi;
                this._x3 = (this._x2 - (this._x1 * cosphi)) * sinomg;
                this._y3 = (this._y2 - (this._y1 * cosphi)) * sinomg;
                this._z3 = (this._z2 - (this._z1 * cosphi)) * sinomg;
            }

            public Coordinate FindPoint(double lerpAmount)
            {
                // The fraction scales the total angle: with AngularDistance 5000, a lerpAmount of
                // 0.5 gives phi 2500. 0 returns the start point, and 1 returns the end point
                // through the exact match below.
                var phi = Coordinate1.FromBaseUnits((int)(this.AngularDistance.BaseUnits * lerpAmount));
                return this.FindPoint(phi);

            }
            public Coordinate FindPoint(Coordinate1 phi)
            {
                // Exact endpoint matches return the stored coordinates, so the ends are never
                // changed by rounding.
                if (phi.BaseUnits == 0)
                {
                    return this.StartPoint;
                }
                else if (phi.BaseUnits == this.AngularDistance.BaseUnits)
                {
                    return this.EndPoint;
                }

                if (this.UseLinearInterpolation)
                {
                    return this._FindPoint_Linear(phi);
                }
                double cosphi = MathUtil.TrigMath.CosOf(phi);
                double sinphi = MathUtil.TrigMath.SinOf(phi);
                // Rebuilds the point at angle phi. Latitude is asin(z) and longitude is atan2(y,
                // x), both in radians.
                double x = (this._x1 * cosphi) + (this._x3 * sinphi);
                double y = (this._y1 * cosphi) + (this._y3 * sinphi);
                double lat = Math.Asin((this._z1 * cosphi) + (this._z3 * sinphi));
                double lon = Math.Atan2(y, x);
                return Coordinate.FromRadians(lat, lon);
            }

            private Coordinate _FindPoint_Linear(Coordinate1 phi)
            {
                if (this.AngularDistance.BaseUnits == 0)
                {
                    return this.StartPoint;
                }
                // relative is a 12-bit fixed-point fraction of the path. For phi 2500 of 5000, it
                // is 2500·4096/5000 = 2048, so a latitude offset of 3000 contributes 3000·2048 >>
                // 12 = 1500.
                var relative = new IntegerFloats.Scalar12() { _Units = ((phi.BaseUnits << 12) / this.AngularDistance.BaseUnits) };
                int lat1 = this.StartPoint.Latitude.BaseUnits + (int)(((long)this.EndPointOffset.Latitude.BaseUnits * (long)relative._Units) >> 12);
                int lon1 = this.StartPoint.Longitude.BaseUnits + (int)(((long)this.EndPointOffset.Longitude.BaseUnits * (long)relative._Units) >> 12);
                return Coordinate.FromBaseUnits(lat1, lon1);
            }

            /// <summary>
            /// When steps is 1 or less, only the midpoint is yielded. Otherwise steps points are
            /// yielded, or steps − 1 when the first point is skipped.
            /// </summary>
            public IEnumerable<Coordinate> FindPoints(int steps, bool skipFirstPoint)
            {
                if (steps <= 1)
                {
                    yield return FindPoint(Coordinate1.FromBaseUnits(this.AngularDistance.BaseUnits >> 1));
                    yield break;
                }

                var useLinear = this.UseLinearInterpolation;
                double x = 0;
                double y = 0;
                double lon = 0;
                // The increment uses integer division, so the last phi can fall short of
                // AngularDistance. For example, distance 5000 with 4 steps gives an increment of
                // 1666 and phis 0, 1666, 3332 and 4998. The last point is then computed rather
                // than returned as EndPoint.
                var phiIncrement = Coordinate1.FromBaseUnits(this.AngularDistance.BaseUnits / (steps - 1));
                var startPoint = skipFirstPoint ? 1 : 0;
                Coordinate1 phi = Coordinate1.FromBaseUnits(startPoint * phiIncrement.BaseUnits);
                var actualStepCount = 0;
                for (int i = startPoint; i < steps; i++)
                {
                    Coordinate point;
                    if (phi.BaseUnits == 0)
                    {
                        point = this.StartPoint;
                    }
                    else if (phi.BaseUnits == AngularDistance.BaseUnits)
                    {
                        point = this.EndPoint;
                    }
                    else if (useLinear)
                    {
                        point = _FindPoint_Linear(phi);
                    }
                    else
                    {
                        var cosphi = MathUtil.TrigMath.CosOf(phi);
                        var sinphi = MathUtil.TrigMath.SinOf(phi);
                        x = (this._x1 * cosphi) + (this._x3 * sinphi);
                        y = (this._y1 * cosphi) + (this._y3 * sinphi);
                        var lat = Math.Asin((this._z1 * cosphi) + (this._z3 * sinphi));
                        lon = Math.Atan2(y, x);
                        point = Coordinate.FromRadians(lat, lon);
                    }
                    actualStepCount++;
                    yield return point;
                    phi.BaseUnits += phiIncrement.BaseUnits;
                }
            }
        }
    }
}
