/*
 * Converts between geographic coordinates and screen pixels with an ellipsoidal Mercator
 * projection that is offset to a map center, scaled and optionally rotated. All view state lives
 * in the mutable _Fields struct F. The Mark methods queue new values in NextMapParameters and set
 * IsDirty. Each conversion call first runs PreComputeNext, which turns the queued values into
 * cached trig terms, center meters and scale factors. Screen conversions use either the exact
 * meters path in _Fields or FastMath, which interpolates sampled screen points in Scalar14 fixed
 * point. View bounds are computed lazily under a lock shared by all instances.
 */
using System;
using System.Collections.Generic;
using lorriRo.Forms;

namespace lorriRo
{
    /// <summary>
    /// Each instance owns one _Fields value and, only if fast math is enabled, one FastMath helper
    /// bound back to it. The private constructor is reached through the two public constructors,
    /// which leave fast math off, and through CreateMainMapWithFastMath, which turns it on.
    /// </summary>
    public class MapProjection
    {
        /// <summary>
        /// Default pixels per meter. SetDimensions writes it into MapParameters and the
        /// five-argument PreCompute overload passes it on; _Fields multiplies it by PlanetRadius to
        /// get the planet radius in pixels.
        /// </summary>
        public const double PixelsPerMeter = 3272;
        
        public readonly string Name;
        /// <summary>
        /// Created only when fast math is enabled and null otherwise; CoordToScreenXY, CopyTo and
        /// _Fields check UsesFastMath before using it.
        /// </summary>
        internal readonly FastMath _fast;
        /// <summary>
        /// When not null, _PrepareFastMath passes each newly prepared sample area to it so it can
        /// build comparison grids.
        /// </summary>
        internal readonly Test _test;
        public readonly int ID;
        /// <summary>
        /// Incremented on the target projection each time CopyTo copies fields into it.
        /// </summary>
        public int Iteration;
        public int ChildCount;        
        public readonly bool UsesFastMath;
        /// <summary>
        /// Counts CopyTo calls across all instances.
        /// </summary>
        static int s_CopiesMade;

        public const double R_MAJOR = 6378137.0;
        /// <summary>
        /// ECCENT and COM feed the ellipsoid correction factor ((1 − ECCENT·sin φ)/(1 + ECCENT·sin
        /// φ))^COM, which is used by both LatLonToMeters and MetersToLatLon.
        /// </summary>
        public const double ECCENT = 0.08181919092890692;
        public const double COM = 0.04090959546445346;
        public const double DEG2RAD = 0.017453292519943295;
        public const double RAD2Deg = 57.29577951308232;
        public const double PI_2 = 1.5707963267948966;

        /// <summary>
        /// These properties read straight from F, so they reflect the last PreCompute and are stale
        /// while IsDirty is set. The conversion methods below refresh first; these properties do
        /// not.
        /// </summary>
        public int PreComputeIndex => F.PreComputeIndex;
        public bool IsDirty => F.IsDirty;
        public long FifthPixelSizeSquared => F.FifthPixelSizeSquared;
        public double PixelSizeLg_BU => F.PixelSizeLg_BU;
        public double PixelSizeLt_BU => F.PixelSizeLt_BU;
        public bool RequiresPreciseScreenXY => F.RequiresPreciseScreenXY;
        public Angle Rotation => F.Rotation;
        public double CurrentScaleFactor => F.CurrentScaleFactor;
        public double MaxMapScale => F.MaxMapScale;
        public int MapScale=> F.MapScale;
        public Coordinate MapCenter=> F.MapCenter;
        public GeoRectangle ExtendedGeoMbr => F.ViewBounds.ExtendedGeoMbr;

        /// <summary>
        /// Each overload passes this projection to F, so F can reach the FastMath helper and raise
        /// ScaleChanged.
        /// </summary>
        public void PreComputeNext() => F.PreComputeNext(this);
        public void PreCompute(Angle rotation) => F.PreCompute(this, rotation);
        public void PreCompute(double scale) => F.PreCompute(this, scale);

        public void PreCompute(
            int zoomLevel, 
            Coordinate center, 
            double scale, 
            Angle rotation) 
                => F.PreCompute(this, zoomLevel, center, scale, rotation);
        
        public void PreCompute(
            int zoomLevel, 
            Coordinate center, 
            int width, 
            int height, 
            double pixelsPerMeter,
            double scale, 
            Angle rotation) 
                => F.PreCompute(this, zoomLevel, center, width, height, pixelsPerMeter, scale, rotation);
        
        /// <summary>
        /// Takes the exact path when fast math is off or when the last PreCompute set
        /// RequiresPreciseScreenXY (unfudged scale below 12000). Otherwise it uses FastMath, which
        /// itself falls back to the exact path until it has been prepared.
        /// </summary>
        public void CoordToScreenXY(Coordinate coord, out int x, out int y, bool allowPrecise)
        {
            // Applies any queued center, scale, rotation or zoom before converting; without this
            // the result would use the previous view.
            if (this.IsDirty)
                this.PreComputeNext();

            if (!this.UsesFastMath || this.RequiresPreciseScreenXY)
            {
                F.CoordToScreenXY_Precise(coord, out x, out y);
                return;
            }

            _fast.FastCoordToScreenXY(coord, out x, out y);
        }

        public void CoordToScreenXY(Coordinate coord, out int x, out int y)
        {
            if (this.IsDirty)
                this.PreComputeNext();

            if (!this.UsesFastMath || this.RequiresPreciseScreenXY)
            {
                F.CoordToScreenXY_Precise(coord, out x, out y);
                return;
            }

            _fast.FastCoordToScreenXY(coord, out x, out y);
        }

        /// <summary>
        /// The precise overloads skip FastMath entirely and differ only in output type: float
        /// pixels, int pixels, or Scalar14 with 14 fraction bits.
        /// </summary>
        public void CoordToScreenXY_Precise(Coordinate coord, out float x, out float y)
        {
            if (this.IsDirty)
                this.PreComputeNext();

            F.CoordToScreenXY_PreciseF(coord, out x, out y);
        }

        public void CoordToScreenXY_Precise(Coordinate coord, out int x, out int y)
        {
            if (this.IsDirty)
                this.PreComputeNext();

            F.CoordToScreenXY_Precise(coord, out x, out y);
        }

        public void CoordToScreenXY_PreciseF(Coordinate coord, out float x, out float y)
        {
            if (this.IsDirty)
                this.PreComputeNext();

            F.CoordToScreenXY_PreciseF(coord, out x, out y);
        }
        
        public void CoordToScreenXY_Precise(Coordinate coord, out IntegerFloats.Scalar14 x, out IntegerFloats.Scalar14 y)
        {
            if (this.IsDirty)
                this.PreComputeNext();

            F.CoordToScreenXY_Precise(coord, out x, out y);
        }
        
        /// <summary>
        /// The inverse always goes through the exact meters path and MetersToLatLon; there is no
        /// fast inverse.
        /// </summary>
        public Coordinate ScreenXYToCoord(double x, double y)
        {
            if (this.IsDirty)
                this.PreComputeNext();

            return F.ScreenXYToCoord(x, y);
        }
        
        /// <summary>
        /// Same inverse math as ScreenXYToCoord, but computed through a double-precision coordinate
        /// that _Fields converts back to Coordinate.
        /// </summary>
        public Coordinate ScreenXYToCoord_PreciseD(double x, double y)
        {
            if (this.IsDirty)
                this.PreComputeNext();

            return F.ScreenXYToCoord_PreciseD(x, y);
        }
        
        public void ScreenXYToCoord_PreciseD(double x, double y, out Coordinate.Double coordD)
        {
            if (this.IsDirty)
                this.PreComputeNext();

            F.ScreenXYToCoord_PreciseD(x, y, out coordD);
        }

        /// <summary>
        /// Given a latitude and longitude (both in RADIANS) calculate their Mercator projection coordinates.
        /// See link:
        /// https://en.wikipedia.org/wiki/Mercator_projection#Derivation_of_the_Mercator_projection
        /// </summary>
        static void LatLonToMeters(double latR, double lonR, out double xMeters, out double yMeters)
        {
            // x depends only on longitude and y only on latitude. This separation lets FastMath
            // add a latitude term and a longitude term independently.
            xMeters = lonR * 6378136.999112156;
        
            double phi = System.Math.Sin(latR);
            double initial = ECCENT * phi;
            double yFactor = System.Math.Pow((1.0 - initial) / (1.0 + initial), COM);

            // tan(π/4 − lat/2) is below 1 north of the equator, so the negated log makes y
            // positive northward. At latitude 0 the tan is 1 and yFactor is 1, so y is 0.
            double tan = System.Math.Tan(.5 * (PI_2 - latR));
            yMeters = -EarthDimensions.wgs84_earthEquatorialRadiusMeters * System.Math.Log(tan / yFactor);
        }
        
        static void LatLonToMeters(Coordinate.Double coord, out double xMeters, out double yMeters) 
            => LatLonToMeters(coord.LatRad, coord.LonRad, out xMeters, out yMeters);

        /// <summary>
        /// Integer variant used by the int, float and Scalar14 screen conversions and for the
        /// center in _PreCompute. Longitude is base units times a fixed meters-per-unit factor,
        /// latitude uses the angle's own SinOf and Radians, and both results are rounded to whole
        /// meters before any scaling.
        /// </summary>
        static void LatLonToMeters(Coordinate coord, out int xMeters, out int yMeters)
        {
            // equatorial meters per longitude base unit
            xMeters = (int) System.Math.Round(coord.Longitude.BaseUnits * 0.05662002103712757);
            double phi = coord.Latitude.SinOf();
            double initial = ECCENT * phi;
            double yFactor = System.Math.Pow((1.0 - initial) / (1.0 + initial), COM);

            double tan = System.Math.Tan(.5 * (PI_2 - coord.Latitude.Radians));
            yMeters = (int) System.Math.Round(-EarthDimensions.wgs84_earthEquatorialRadiusMeters * System.Math.Log(tan / yFactor));
        }

        /// <summary>
        /// N.B.: Latitude comes back in RADIANS
        /// </summary>
        static void MetersToLatLon(double xMeters, double yMeters, out double latR, out double lonR, 
            double accuracy = .0000001, int maxIterations = 15)
        {
            // Longitude is linear in x. Latitude has no closed form on the ellipsoid, so it starts
            // from the spherical inverse π/2 − 2·atan(e^(−y/R)) and is refined by fixed-point
            // iteration. The loop stops once a correction is no larger than accuracy or after
            // maxIterations passes; in the second case the last estimate is returned as is.
            lonR = 1.5678559431056452e-07 * xMeters;

            double tan = System.Math.Exp(-yMeters / EarthDimensions.wgs84_earthEquatorialRadiusMeters);
            var initialAngle = PI_2 - (2.0 * System.Math.Atan(tan));
            double angleOffset = 1.0;

            for (int i = 0; System.Math.Abs(angleOffset) > accuracy && i < maxIterations; i++)
            {
                var phi = ECCENT * System.Math.Sin(initialAngle);
                angleOffset = PI_2 - (2.0 * System.Math.Atan(tan * System.Math.Pow((1 - phi) / (1 + phi), 
                    COM))) - initialAngle;
                initialAngle += angleOffset;
            }

            latR = initialAngle;
        }
        
        /// <summary>
        /// Projects coord, steps 100 pixels along screen x and converts back. The squared base-unit
        /// distance times 1/10000 = (1/100)² is the squared size of one pixel. A non-positive
        /// MapScale returns the fixed value 10000 instead.
        /// </summary>
        public long ApproxPixelSizeSquaredBU(Coordinate coord)
        {
            if (MapScale <= 0)
                return 10000;
            
            CoordToScreenXY(coord, out var x, out var y);
            var p2 = ScreenXYToCoord(x + 100, y);
            return (long) (p2.FindDeltaSquared(coord) * .0001);
        }
        
        public Map Map => Map.Instance;
       
        /// <summary>
        /// Mutable struct holding all view state. Methods called through this field change it in
        /// place, but SetFields replaces it wholesale, and a copy read out of it (as FastMath.F
        /// returns) does not write back.
        /// </summary>
        public _Fields F = _Fields.Create();

        /// <summary>
        /// IDs come from a static counter, so each instance takes the next number. Dimensions are
        /// set here, but FastMath is only created here; its tables are built later by PreCompute or
        /// CopyTo.
        /// </summary>
        MapProjection(string name, int width, int height, bool enableFastMath)
        {
            Name = name;
            ID = s_NextID++;
            F.SetDimensions(width, height);
            this.UsesFastMath = enableFastMath;
            if (enableFastMath)
                _fast = new FastMath(this);
        }

        public override string ToString()
        {
            return $"{(UsesFastMath ? "+++" : "")}Proj[{Name}] = {F.MapScale}, {MapCenter}, {Rotation}";
        }
        
        public void SetFields(_Fields f) => F = f;
        
        /// <summary>
        /// The Mark methods only record the new value in NextMapParameters and raise IsDirty.
        /// Nothing is recomputed until the next conversion or an explicit PreComputeNext, so
        /// several marks in a row are applied together.
        /// </summary>
        public void MarkScaleDirty(double scale)
        {
            _MarkDirty("Scaled", () => F.NextMapParameters.Scale = scale);
        }

        public void MarkCenterDirty(Coordinate ctrPos)
        {
            _MarkDirty("Panned", () => F.NextMapParameters.Center = ctrPos);
        }

        public void MarkRotationDirty(Angle rot)
        {
            _MarkDirty("Rotated", () => F.NextMapParameters.Rotation = rot);
        }

        public void MarkZoomDirty(int zoomLevel)
        {
            _MarkDirty("Zoomed", () => F.NextMapParameters.ZoomLevel = zoomLevel);
        }

        void _MarkDirty(string reason, Action action)
        {
            if (!this.F.IsDirty)
                this.F.IsDirty = true;
            action();
        }

        /// <summary>
        /// Reads the applied parameters, not the queued ones, so it lags a MarkZoomDirty until the
        /// next PreCompute.
        /// </summary>
        public int MapZoomLevel => F.MapParameters.ZoomLevel;

        /// <summary>
        /// Called from _Fields.PreCompute when the scale moves by more than 2% in either direction.
        /// </summary>
        void _RaiseScaleChange()
        {
            ScaleChanged?.Invoke(this);
        }

        /// <summary>
        /// Rounds the per-pixel base-unit sizes to whole base units, latitude first.
        /// </summary>
        public Coordinate PixelSize
            => Coordinate.FromBaseUnits((int) System.Math.Round(PixelSizeLt_BU), 
                (int) System.Math.Round(PixelSizeLg_BU));
        
        /// <summary>
        /// Base-unit length of a (dx, dy) pixel step divided by its pixel length. Example: dx 3, dy
        /// 4, Lg 10, Lt 20 gives 30² + 80² = 7300 over 25, and sqrt(292) ≈ 17.09. dx = dy = 0
        /// divides zero by zero.
        /// </summary>
        public double CalcPixelSizeBU(int dx, int dy)
        {
            double dy_Lat = dy * PixelSizeLt_BU;
            double dx_Lon = dx * PixelSizeLg_BU;
            
            double distSquaredBu = dy_Lat * dy_Lat + dx_Lon * dx_Lon;
            double denom = dy * dy + dx * dx;
            return System.Math.Sqrt(distSquaredBu / denom);
        }
       
        /// <summary>
        /// Brings this projection up to date first. Then, under the shared bounds lock, it forces
        /// the lazy ViewBounds and assigns the whole field struct to p, so the target receives
        /// computed bounds.
        /// </summary>
        public void CopyTo(MapProjection p)
        {
            s_CopiesMade++;
            if (IsDirty)
                this.PreComputeNext();
            
            lock (s_GlobalBoundsLock)
            {
                this.F._EnsureViewBounds();
                p.SetFields(F);
            }
            
            // The target's FastMath tables were built for its old fields, so they are rebuilt from
            // the copied ones. This is skipped when MapScale is zero or less.
            if (p.UsesFastMath && p.MapScale > 0)
                p._fast._PrepareFastMath();

            p.Iteration++;
        }
        /// <summary>
        /// Static, so subscribers hear scale changes from every projection and receive the changed
        /// projection as the argument.
        /// </summary>
        public static event Action<MapProjection> ScaleChanged;
        
        /// <summary>
        /// Shared by every instance. It serialises view-bound calculation and the field hand-off in
        /// CopyTo.
        /// </summary>
        static object s_GlobalBoundsLock = new object();
        static int s_NextID = 0;
        static int s_MaxChildCount = 0;
        public static MapProjection CreateMainMapWithFastMath(string name) =>
            new MapProjection(name, Constants.Width, Constants.Height, enableFastMath: true);

        public MapProjection(string name) : this(name, 
            Constants.Width, Constants.Height, enableFastMath: false) { }
        
        public MapProjection(string name, int width, int height) : this(name, 
            width, height, enableFastMath: false) { }
        
        /// <summary>
        /// Approximates coordinate-to-screen conversion without trig or logs. Screen position is an
        /// affine function of Mercator meters, and x meters depend only on longitude while y meters
        /// depend only on latitude. So a pixel is a latitude term plus a longitude term. The
        /// latitude term is nonlinear, so it is sampled at power-of-two base-unit steps along one
        /// column and interpolated; the longitude term uses one linear rate.
        /// </summary>
        public class FastMath
        {
            public readonly MapProjection P;
            bool _isFastMathPrepared;
            public int SampleCount;
            PointI _originPt;
            Coordinate _originCoord;
            
            /// <summary>
            /// Step between samples in base units. It is always positive and equal to
            /// 2^SampleSpacingPow2, so block indices can be found by shifting.
            /// </summary>
            public Coordinate1 SampleSpacing;
            public int SampleSpacingPow2;
            /// <summary>
            /// Equals SampleSpacingPow2 − 10; offsets inside a block are shifted down to about 10
            /// bits before being multiplied by a rate.
            /// </summary>
            int BlockOffsetBUShift;
            /// <summary>
            /// Equals _rateBitShifts − BlockOffsetBUShift. Shifting by it undoes both the rate
            /// scaling and the offset shift, so products come out in Scalar14 pixel units.
            /// </summary>
            int PixelResultShift;
            
            double _lgRateY;
            double _lgRateX;
            
            IntegerFloats.Scalar14 _lgRateYI;
            IntegerFloats.Scalar14 _lgRateXI;
            double _lastScale;
            int _rateBitShifts;
            double _rateMultiplierInv;
            
            /// <summary>
            /// Precise Scalar14 screen points, one SampleSpacing apart in latitude. Index 0 is at
            /// the north edge of the sample area and index SampleCount is at its bottom-left
            /// origin.
            /// </summary>
            public List<PointI> ScreenPointSamples = new List<PointI>();
            /// <summary>
            /// _ltAxis[k] holds the sample k blocks north of the origin. The matching entries of
            /// _ltRatesXI_s14 and _ltRatesYI_s14 hold the scaled Scalar14 rates per latitude base
            /// unit for the block starting there.
            /// </summary>
            PointI[] _ltAxis = new PointI[1];
            int[] _ltRatesXI_s14 = new int[1];
            int[] _ltRatesYI_s14 = new int[1];
            List<double> _ltRatesX = new List<double>();
            List<double> _ltRatesY = new List<double>();
            
            /// <summary>
            /// Screen displacement for one block: northward beyond the top sample, southward beyond
            /// the bottom sample, and eastward in longitude. They are used to extrapolate outside
            /// the sampled range.
            /// </summary>
            PointI BlockSpanNorth;
            PointI BlockSpanSouth;
            PointI BlockSpanEastWest;
            
            /// <summary>
            /// Bounds on the longitude block index, clamped in FastCoordToScreenXY_Unchecked.
            /// </summary>
            int MaxLgIndex;
            int MinLgIndex;
            int MaxBlockSpan;
            int MaxBlockSpanPow2;
            
            public FastMath(MapProjection projection)
            {
                this.P = projection;
            }

            public void Invalidate()
            {
                _isFastMathPrepared = false;
            }

            public _Fields F => P.F;

            public bool IsPrepared => _isFastMathPrepared;
            
            /// <summary>
            /// Until _PrepareFastMath has run, or after Invalidate, this uses the exact path, which
            /// is slower but gives exact results.
            /// </summary>
            public void FastCoordToScreenXY(Coordinate coord, out int x, out int y)
            {
                if (_isFastMathPrepared)
                {
                    FastCoordToScreenXY_Unchecked(coord, out x, out y);
                    return;
                }
                F.CoordToScreenXY_Precise(coord, out x, out y);
            }
            
            public void FastCoordToScreenXY_Unchecked(
                Coordinate coord,
                out int x, out int y)
            {
                // Offsets from the bottom-left origin in base units; coordinates west or south of
                // it give negative deltas.
                var latDelta = coord.Latitude.BaseUnits - _originCoord.Latitude.BaseUnits;
                var lonDelta = coord.Longitude.BaseUnits - _originCoord.Longitude.BaseUnits;

                // Arithmetic shift floors, so a delta of −1 gives block −1 rather than 0, and the
                // remainder computed below stays in [0, SampleSpacing).
                var lgIndex = latDelta >> SampleSpacingPow2;
                
                var axisIndex = lgIndex;
                PointI ltMinPt;
                // North of the last sample, it starts from the top sample and adds one
                // BlockSpanNorth per extra block, a linear extrapolation using the northernmost
                // spacing. Example: with SampleCount 50 and lgIndex 53, it uses _ltAxis[49] plus 4
                // steps.
                if (lgIndex >= SampleCount)
                {
                    axisIndex = SampleCount - 1;
                    ltMinPt = _ltAxis[axisIndex];
                    var extra = (lgIndex - axisIndex);
                    ltMinPt.Y._Units += extra * BlockSpanNorth.Y._Units;
                    ltMinPt.X._Units += extra * BlockSpanNorth.X._Units;
                }
                else if (lgIndex < 0)
                {
                    // South of the origin lgIndex is negative, so subtracting lgIndex ×
                    // BlockSpanSouth adds |lgIndex| southward steps to _ltAxis[0].
                    axisIndex = 0;
                    ltMinPt = _ltAxis[axisIndex];
                    ltMinPt.Y._Units -= lgIndex * BlockSpanSouth.Y._Units;
                    ltMinPt.X._Units -= lgIndex * BlockSpanSouth.X._Units;
                }
                else
                {
                    ltMinPt = _ltAxis[axisIndex];
                }

                // latDelta becomes the offset inside its own block.
                latDelta -= lgIndex * SampleSpacing.BaseUnits;

                // Longitude uses one east-west block span everywhere, so no per-column table is
                // needed. The index is clamped to the bounds set in _CalculateRates.
                var ltIndex = lonDelta >> SampleSpacingPow2;
                if (ltIndex > MaxLgIndex)
                    ltIndex = MaxLgIndex;
                if (ltIndex < MinLgIndex)
                    ltIndex = MinLgIndex;

                ltMinPt.Y._Units += ltIndex * BlockSpanEastWest.Y._Units;
                ltMinPt.X._Units += ltIndex * BlockSpanEastWest.X._Units;
                lonDelta -= ltIndex * SampleSpacing.BaseUnits;
                
                // Dropping BlockOffsetBUShift bits keeps the in-block offset near 10 bits.
                // Example: spacing 2^11 with shift 1 leaves offsets below 1024, so a rate under
                // about 65000 Scalar14 units times the offset stays near 6.6e7, well inside int.
                latDelta >>= BlockOffsetBUShift;
                lonDelta >>= BlockOffsetBUShift;
                
                // The Scalar14 rate was pre-multiplied by 2^_rateBitShifts and the offset divided
                // by 2^BlockOffsetBUShift, so shifting by their difference yields the pixel change
                // in Scalar14 units.
                int ltPixelDeltaX = _ltRatesXI_s14[axisIndex] * latDelta >> PixelResultShift;
                int ltPixelDeltaY = _ltRatesYI_s14[axisIndex] * latDelta >> PixelResultShift;
                int lgPixelDeltaX = _lgRateXI._Units * lonDelta >> PixelResultShift;
                int lgPixelDeltaY = _lgRateYI._Units * lonDelta >> PixelResultShift;
                
                // Addition binds tighter than >>, so adding 8192 (half of 2^14) before dropping
                // the 14 fraction bits rounds to the nearest pixel. Example: 5.5 px = 90112 units,
                // and (90112 + 8192) >> 14 = 6.
                x = ltMinPt.X._Units + ltPixelDeltaX + lgPixelDeltaX + 8192 >> 14;
                y = ltMinPt.Y._Units + ltPixelDeltaY + lgPixelDeltaY + 8192 >> 14;
            }

            /// <summary>
            /// Order matters: _FindGeoRectangle sets SampleCount and the spacing, the loop fills
            /// ScreenPointSamples, and _CalculateRates reads both. The prepared flag is raised only
            /// after all three steps.
            /// </summary>
            internal void _PrepareFastMath()
            {
                lock (this)
                {
                    var area = _FindGeoRectangle();
                    var initialCoord = area.TopLeftPoint;
                    
                    ScreenPointSamples.Clear();

                    // Takes SampleCount + 1 points, walking south one SampleSpacing at a time from
                    // the top-left corner, so the last point lands on the bottom-left origin.
                    for (int i = 0; i <= SampleCount; i++)
                    {
                        F.CoordToScreenXY_Precise(initialCoord, out IntegerFloats.Scalar14 x, out IntegerFloats.Scalar14 y);
                        ScreenPointSamples.Add(new PointI(x, y));
                        initialCoord.Latitude -= SampleSpacing;
                    }

                    _originPt = ScreenPointSamples[SampleCount];
                    _originCoord = area.BottomLeftPoint;
                    
                    _CalculateRates(area);

                    if (P._test != null)
                    {
                        var isNewScale = F._scale != _lastScale;
                        P._test.CreateTestGrids(isNewScale, area);
                    }
                    
                    _lastScale = F._scale;
                    _isFastMathPrepared = true;
                }
            }

            /// <summary>
            /// Chooses the sampled area and spacing. It starts from the current screen's geographic
            /// box and picks a spacing near 1/45 of its height (1/60 at zoom 21 and above), rounded
            /// up to a power of two. It then takes a latitude range of twice the height north and
            /// south of center, snapped to whole blocks, with one block of longitude margin on each
            /// side.
            /// </summary>
            GeoRectangle _FindGeoRectangle()
            {
                var f = F;
                var ul = f.ScreenXYToCoord(0, 0);
                var ur = f.ScreenXYToCoord(f._screenWidth, 0);
                var ll = f.ScreenXYToCoord(0, f._screenHeight);
                var lr = f.ScreenXYToCoord(f._screenWidth, f._screenHeight);

                var area = new GeoRectangle(new []{ul, ur, ll, lr});

                // If the box's west edge lies east of its east edge, the west edge is moved down
                // one full turn until min ≤ max.
                while (area.MinCoordinate.Longitude.BaseUnits > area.MaxCoordinate.Longitude.BaseUnits)
                    area.MinCoordinate.Longitude.BaseUnits -= Coordinate1.BaseUnitsPer360Degrees;
                
                var center = area.GetCenter();
                var wid = area.GetWidth();
                var hgt = area.GetHeight();
                
                int resolution = 
                        f._zoomLevel >= 21 ? 60 :
                        45;                
                
                // Example: a height of 90000 base units at zoom 10 gives 2000, which rounds up to
                // 2048 = 2^11. SampleSpacingPow2 is then 11 and BlockOffsetBUShift is 1.
                var sampleSpacing = Coordinate1.FromBaseUnits(hgt.BaseUnits / resolution);

                int nPixPerSample = 1;
                this.SampleSpacingPow2 = 0;
                while (nPixPerSample < sampleSpacing.BaseUnits)
                {
                    nPixPerSample <<= 1;
                    SampleSpacingPow2++;
                }
                
                sampleSpacing = Coordinate1.FromBaseUnits(-nPixPerSample);
                const int precision = 10;
                
                BlockOffsetBUShift = this.SampleSpacingPow2 - precision;

                var heightBU = hgt.BaseUnits;
                int extraHeight = 2 * heightBU;
                var extendedNorth = Coordinate1.FromBaseUnits_DontNormalize(center.Latitude.BaseUnits + extraHeight);
                var extendedSouth = Coordinate1.FromBaseUnits_DontNormalize(center.Latitude.BaseUnits - extraHeight);
                
                // The north edge is padded by 3 extra blocks and the south edge by 1. Integer
                // division truncates toward zero, so the snapping direction depends on the sign of
                // the latitude.
                var counterNorth = 3 + extendedNorth.BaseUnits / nPixPerSample;
                extendedNorth = Coordinate1.FromBaseUnits_DontNormalize(nPixPerSample * counterNorth);
                
                var counterSouth = -1 + extendedSouth.BaseUnits / nPixPerSample;
                extendedSouth = Coordinate1.FromBaseUnits_DontNormalize(nPixPerSample * counterSouth);

                // The shift floors each longitude to a block boundary, and the box is then widened
                // by one block to the west and one to the east.
                var minLon = 
                    Coordinate1.FromBaseUnits_DontNormalize(-nPixPerSample + 
                                                            (nPixPerSample * (area.BottomLeftPoint.Longitude.BaseUnits >> SampleSpacingPow2)));

                var maxLon = 
                    Coordinate1.FromBaseUnits_DontNormalize(nPixPerSample + 
                                                            (nPixPerSample * (area.BottomRightPoint.Longitude.BaseUnits >> SampleSpacingPow2)));
                
                // Limits the sampled latitude range to lie between the values FromDegrees gives
                // for 80 and 5. The counters are moved in step with the edges so SampleCount still
                // matches.
                var oneCycle = Coordinate1.FromDegrees(80, true);
                while (extendedNorth.BaseUnits > oneCycle.BaseUnits)
                {
                    counterNorth--;
                    extendedNorth.BaseUnits = extendedNorth.BaseUnits - nPixPerSample;
                }
                
                var stdSampleOriginLat = Coordinate1.FromDegrees(5, true); 
                while (extendedSouth.BaseUnits < stdSampleOriginLat.BaseUnits)
                {
                    counterSouth++;
                    extendedSouth.BaseUnits = extendedSouth.BaseUnits + nPixPerSample;
                }
                area.MinCoordinate = new Coordinate(extendedSouth, minLon);
                area.MaxCoordinate = new Coordinate(extendedNorth, maxLon);

                // SampleCount is the number of blocks between the snapped edges; SampleSpacing is
                // made positive again.
                SampleCount = counterNorth - counterSouth;
                this.SampleSpacing = Coordinate1.FromBaseUnits(-sampleSpacing.BaseUnits);
            
                return area;
            }

            /// <summary>
            /// Grows the array to at least SampleCount entries. It never shrinks the array, and old
            /// contents are dropped when it grows.
            /// </summary>
            void _EnsureSampleArraysCreated<T>(ref T[] array)
            {
                if (array.Length < SampleCount)
                    array = new T[SampleCount];
            }
            
            /// <summary>
            /// Derives screen rates from the samples: one longitude rate from the top edge's
            /// left-to-right displacement, and one latitude rate per block from neighbouring
            /// samples. All rates are then scaled by a common power of two until the largest is at
            /// least 1.98 (ending below about 3.97) and stored as Scalar14 ints. Rates already at
            /// or above 1.98 are left unscaled.
            /// </summary>
            void _CalculateRates(GeoRectangle area)
            {
                var lgSpan = area.GetWidth();
                
                // Here the variable named south is ScreenPointSamples[0], the top-left sample, and
                // north is the top-right corner, so dx and dy span the full width at the top
                // latitude.
                var south = ScreenPointSamples[0];
                PointI north;
                F.CoordToScreenXY_Precise(area.TopRightPoint, out north.X, out north.Y); 
                var dy = new IntegerFloats.Scalar14(north.Y._Units - south.Y._Units);
                var dx = new IntegerFloats.Scalar14(north.X._Units - south.X._Units);

                _lgRateY = (double) dy.Value / lgSpan.BaseUnits;
                _lgRateX = (double) dx.Value / lgSpan.BaseUnits;
                
                // divisor is the width in blocks, and BlockSpanEastWest is the displacement per
                // block, truncated by the integer division.
                int divisor = lgSpan.BaseUnits >> SampleSpacingPow2;
                dy._Units /= divisor;
                dx._Units /= divisor;
                BlockSpanEastWest = new PointI( dx, dy);

                // When the east-west span has no y component, the index bound is int.MaxValue /
                // (2·dx), made positive and at least 1000, so the x product stays within half the
                // int range. Otherwise a fixed 100000 is used.
                if (dy._Units == 0 && dx._Units != 0)
                {
                    MaxLgIndex = int.MaxValue / (2 * dx._Units);
                    if (MaxLgIndex < 0)
                        MaxLgIndex = -MaxLgIndex;
                    if (MaxLgIndex < 1000)
                        MaxLgIndex = 1000;
                }
                else
                {
                    MaxLgIndex = 100000;
                }
                MinLgIndex = -MaxLgIndex;

                if (_ltAxis.Length < SampleCount)
                    _ltAxis = new PointI[SampleCount];
                
                this._EnsureSampleArraysCreated(ref _ltAxis);
                this._EnsureSampleArraysCreated(ref _ltRatesXI_s14);
                this._EnsureSampleArraysCreated(ref _ltRatesYI_s14);
                _ltRatesX.Clear();
                _ltRatesY.Clear();
                
                double sampleMultiplier = 1.0 / SampleSpacing.BaseUnits;
                
                int ltIndex = 0;
                // Walks from the origin (index SampleCount) northward, so _ltAxis[0] is the
                // origin. Each rate is the screen change per latitude base unit between a sample
                // and the next one north.
                for (int i = SampleCount; i > 0; i--)
                {
                    south = ScreenPointSamples[i];
                    north = ScreenPointSamples[i - 1];
                    dy = new IntegerFloats.Scalar14(north.Y._Units - south.Y._Units);
                    dx = new IntegerFloats.Scalar14(north.X._Units - south.X._Units);

                    _ltAxis[ltIndex++] = south;

                    var d = dy.Value * sampleMultiplier;
                    var r = dx.Value * sampleMultiplier;
                    
                    _ltRatesY.Add(d);
                    _ltRatesX.Add(r);
                }

                // One-block offsets at each end of the column: southward from the second-lowest
                // sample and northward from the second-highest.
                BlockSpanSouth = ScreenPointSamples[SampleCount - 1].FindOffsetTo(ScreenPointSamples[SampleCount]);
                BlockSpanNorth = ScreenPointSamples[1].FindOffsetTo(ScreenPointSamples[0]);
                // The largest one-block displacement in pixels, and the smallest power-of-two
                // exponent that covers it.
                MaxBlockSpan = (int) System.Math.Ceiling( _FindMax(BlockSpanNorth.X, BlockSpanNorth.Y, 
                    BlockSpanSouth.X, BlockSpanSouth.Y, BlockSpanEastWest.X, BlockSpanEastWest.Y).Value);
                
                MaxBlockSpanPow2 = 0;
                int maxBlockSpanTemp = 1;
                while (maxBlockSpanTemp < MaxBlockSpan)
                {
                    maxBlockSpanTemp *= 2;
                    MaxBlockSpanPow2++;
                }
                
                // The 1e-15 floor keeps the scaling loops finite when every rate is zero.
                double max =  
                    _FindMax(1e-15, _ltRatesY[0], _ltRatesY[SampleCount - 1], 
                        _ltRatesX[0], _ltRatesX[SampleCount - 1], 
                        _lgRateX, _lgRateY);

                double multiplier = 1;
                _rateBitShifts = 0;
                // Example: max 0.05 × 16 = 0.8 (4 shifts), × 2 = 1.6, × 2 = 3.2, giving 6 shifts
                // and a multiplier of 64.
                while (max < .248)
                {
                    _rateBitShifts += 4;
                    max *= 16;
                    multiplier *= 16;
                }
                
                while (max < 1.98)
                {
                    _rateBitShifts += 1;
                    max *= 2;
                    multiplier *= 2;
                }
                
                _rateMultiplierInv = 1.0 / multiplier;

                PixelResultShift = _rateBitShifts - BlockOffsetBUShift;
                
                _lgRateX *= multiplier;
                _lgRateY *= multiplier;
                // The (int) cast truncates toward zero.
                _lgRateXI = new IntegerFloats.Scalar14((int)(_lgRateX * 16384.0));
                _lgRateYI = new IntegerFloats.Scalar14((int)(_lgRateY * 16384.0));

                for (int i = 0; i < SampleCount; i++)
                {
                    var dy_ = _ltRatesY[i];
                    dy_ *= multiplier;
                    _ltRatesY[i] = dy_;
                    
                    var dx_ = _ltRatesX[i];
                    dx_ *= multiplier;
                    _ltRatesX[i] = dx_;

                    var yI_s14 = new IntegerFloats.Scalar14((int) (dy_ * 16384.0));
                    var xI_s14 = new IntegerFloats.Scalar14((int) (dx_ * 16384.0));
                    _ltRatesYI_s14[i] = yI_s14._Units;
                    _ltRatesXI_s14[i] = xI_s14._Units;
                }
            }
            
            /// <summary>
            /// Largest absolute value among the arguments, never below minMax.
            /// </summary>
            double _FindMax(double minMax, params double[] vals)
            {
                double max = minMax;
                double t;
                foreach (var val in vals)
                {
                    t = System.Math.Abs(val);
                    if (t > max)
                        max = t;
                }

                return max;
            }

            /// <summary>
            /// Largest absolute Scalar14 magnitude among the arguments, or 0 when there are none.
            /// </summary>
            IntegerFloats.Scalar14 _FindMax(params IntegerFloats.Scalar14[] vals)
            {
                int max = 0;
                int t;
                foreach (var val in vals)
                {
                    t = System.Math.Abs(val._Units);
                    if (t > max)
                        max = t;
                }

                return new IntegerFloats.Scalar14(max);
            }
        }
        
        /// <summary>
        /// Screen point whose coordinates are both in Scalar14 fixed point.
        /// </summary>
        public struct PointI
        {
            public IntegerFloats.Scalar14 X;
            public IntegerFloats.Scalar14 Y;

            public PointI(IntegerFloats.Scalar14 x, IntegerFloats.Scalar14 y)
            {
                X = x;
                Y = y;
            }

            /// <summary>
            /// Returns p2 minus this point, component by component.
            /// </summary>
            public PointI FindOffsetTo(PointI p2)
            {
                var xx = new IntegerFloats.Scalar14(p2.X._Units - X._Units);
                var yy = new IntegerFloats.Scalar14(p2.Y._Units - Y._Units);

                return new PointI(xx, yy);
            }

            public override string ToString()
            {
                return "Point(" + $"{X.Value:0.0000}" + ", " + $"{Y.Value:0.0000}" + ")";
            }
        }
        
        /// <summary>
        /// Diagnostic for FastMath. It fills one grid with fast results and one with precise
        /// results over the sampled area, and times repeated conversions of the aviation map
        /// center. It logs the timings and shows them in a message two seconds later.
        /// </summary>
        public class Test
        {
            public PointI[,] GridFast;
            public PointI[,] GridPrecise;
            public MapProjection P;
            FastMath _fast;
            int _rowCount;
            int _colCount;
            GeoRectangle _area;
            int _sampleCount;
            Coordinate1 _ltSpacing;

            public Test(MapProjection proj)
            {
                P = proj;
                _fast = proj._fast;
            }

            public void CreateTestGrids(bool updateArea, GeoRectangle newArea)
            {
                // The area, spacing and sample count are captured only on a new scale; other calls
                // reuse the previous area with the current FastMath tables.
                if (updateArea)
                {
                    _area = newArea;
                    _ltSpacing = _fast.SampleSpacing;
                    _sampleCount = _fast.SampleCount;
                }
                
                var wid = _area.GetWidth();
                var hgt = _area.GetHeight();

                var lonS = _area.TopLeftPoint.Longitude;
                var latS = _area.TopLeftPoint.Latitude;
                
                var dLg = _ltSpacing;
                var dLt = Coordinate1.FromBaseUnits(-_ltSpacing.BaseUnits);

                _rowCount = _sampleCount;
                _colCount = wid.BaseUnits / dLg.BaseUnits;
                
                Coordinate origin = new Coordinate(latS, lonS);
                // Moves the grid origin half a spacing (2/4) south and east, so points fall
                // mid-block instead of on sample lines.
                origin.Latitude.BaseUnits += dLt.BaseUnits * 2 / 4;
                origin.Longitude.BaseUnits += dLg.BaseUnits * 2 / 4;
                
                string msg =
                    _CreateGrid(ref GridFast, origin, dLt, dLg, false);
                
                msg += ", " + _CreateGrid(ref GridPrecise, origin, dLt, dLg, true);
                if (msg.Length > 5)
                {
                    Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), 
                        () => CurrentState.App.MessageControl.AddMessage(msg, iMessageBoxIcon.Information, 4));
                }
            }
            
            string _CreateGrid(ref PointI [,] grid, Coordinate origin, Coordinate1 dLt, Coordinate1 dLg, 
                bool isPrecise)
            {
                // Reallocates only when the shape changes; rows and columns each include both end
                // points.
                if (grid == null || grid.GetLength(0) != _rowCount + 1 || grid.GetLength(1) != _colCount + 1)
                {
                    grid = new PointI[_rowCount + 1, _colCount + 1];
                }
                
                var la = origin.Latitude;
                
                int nRows = _rowCount;
                int nCols = _colCount;
                
                for (int r = 0; r <= nRows; r++)
                {
                    var lo = origin.Longitude;
                    for (int c = 0; c <= nCols; c++)
                    {
                        var coord = new Coordinate(la, lo);

                        if (isPrecise)
                        {
                            P.CoordToScreenXY_Precise(coord, out IntegerFloats.Scalar14 x, out IntegerFloats.Scalar14 y);
                            grid[r, c] = new PointI(x, y);
                        }
                        else
                        {
                            _fast.FastCoordToScreenXY(coord, out int x, out int y );
                            // Int pixels become Scalar14 by shifting left 14, so both grids use
                            // the same units.
                            grid[r, c] = new PointI(new IntegerFloats.Scalar14(x << 14), new IntegerFloats.Scalar14(y << 14));
                        }
                        
                        lo += dLg;
                    }

                    la += dLt;
                }

                var pc = CurrentState.AviationMap.CenterLocation;

                var n = 100000;
                if (isPrecise)
                    n = 2000;
                
                // TickCount is in milliseconds, so nanos = 1e6 × ms / n is nanoseconds per call.
                // Example: 50 ms over 100000 fast calls gives 500 ns.
                var t = Environment.TickCount;
                
                if (isPrecise)
                {
                    for (int i = 0; i < n; i++)
                        P.CoordToScreenXY_Precise(pc, out IntegerFloats.Scalar14 x_, out IntegerFloats.Scalar14 y_);
                }
                else
                {
                    for (int i = 0; i < n; i++)
                    {
                        _fast.FastCoordToScreenXY(pc, out var x, out var y);
                    }
                }
                
                long tDiff = Environment.TickCount - t;
                var nanos = (int) (1000000 * tDiff / n);
                Log.Info($"Mercator2.TestGrid Created: Precise={isPrecise}, ticks={tDiff}, points={n}, nsec={nanos}");
                return n >= 1000 ? $"{isPrecise}:{nanos}" : "";
            }
        }
        
        /// <summary>
        /// All per-view state as a value type, so assigning it (SetFields, CopyTo) copies every
        /// field at once. MapParameters holds the inputs the cached values were built from;
        /// NextMapParameters holds queued changes.
        /// </summary>
        public struct _Fields
        {
            public int Index;
            /// <summary>
            /// ushort counter that wraps to 0 after 65535 in C#'s default unchecked context.
            /// </summary>
            static ushort s_NextIndex;
            public int PreComputeIndex;
            public bool IsDirty;
            public long FifthPixelSizeSquared;
            public bool RequiresPreciseScreenXY;
            public PreComputeParams MapParameters;
            public PreComputeParams NextMapParameters;
            public int MapScale;
            public double _maxScale;
            public double MaxMapScale;
            public double PixelSizeLt_BU;
            public double PixelSizeLg_BU;
            public GeoRectangle ScreenArea;
            public GeoRectangle.Double ScreenAreaD;
            public bool IsMain;
            public double CurrentScaleFactor;

            /// <summary>
            /// Rotation and MapCenter are the applied values. _center, _scale and the fields that
            /// follow are the cached inputs and derived terms the conversions read.
            /// </summary>
            public Angle Rotation;
            public Coordinate MapCenter;
            
            public int _zoomLevel;
            public Coordinate _center;
            public double _centerLat;
            public double _centerLon;
            public double _scale;
            public double _scaleFactor;
            public double _scaleFactorInv;
            public double _centerX;
            public int _centerX_Rounded;
            public double _centerY;
            public int _centerY_Rounded;
            public int _centerMetersX;
            public int _centerMetersY;
            public double SinRotate, CosRotate, SinNegRotate, CosNegRotate;
    
            public IntegerFloats.Scalar14 _sinRotateI;
            public IntegerFloats.Scalar14 _cosRotateI;
            
            public double _worldWidth;
            public double _halfWorldWidth;
            public double _tanCtrLat, _asinh_of_tanCtrLat;
            public const double PlanetRadius = 6378137.0;
            public double _planetPixelRadius;
            public double _planetPixelCircumference;
            public int _screenWidth;
            public int _screenHeight;
            public Coordinate1 ctrLon_Coord;
            public double _minScale;
            public double _scaledRadius;
            public const double ScaleFudgeFactor = 3.3;
            static int s_NextPreComputeIndex;
            Map.ViewBounds _ViewBounds;
            bool _areViewBoundsClean;

            /// <summary>
            /// Both parameter snapshots start empty, each with a fresh ID.
            /// </summary>
            public static _Fields Create()
            {
                _Fields f;
                f = new _Fields();
                f.Index = s_NextIndex++;
                
                f.MapParameters = PreComputeParams.Create();
                f.NextMapParameters = PreComputeParams.Create();
                return f;
            }

            public static _Fields Create(int width, int height)
            {
                var f = Create();
                f.SetDimensions(width, height);
                return f;
            }
            
            public override string ToString()
            {
                if (this._areViewBoundsClean)
                    return $"PF#{Index}: {ViewBounds}";
                return $"PF#{Index}:<DIRTY!!!!> {ViewBounds}";
            }

            /// <summary>
            /// Resets to a fresh MapParameters that carries only the size and the default
            /// PixelsPerMeter, discarding any queued change. It also marks the bounds dirty so they
            /// are recomputed at the new size.
            /// </summary>
            public void SetDimensions(int width, int height)
            {
                _areViewBoundsDirty = true;
                _minScale = 1;
                _planetPixelRadius = PlanetRadius * PixelsPerMeter;
                _planetPixelCircumference = 2.0 * System.Math.PI * _planetPixelRadius;
                _screenWidth = width;
                _screenHeight = height;
                _centerX = width / 2;
                _centerY = height / 2;
        
                // _maxScale is the scale at which the whole planet circumference fits one screen
                // width.
                _maxScale = _planetPixelCircumference / _screenWidth;
                MaxMapScale = _maxScale / ScaleFudgeFactor;
                ScaledRadius = _planetPixelRadius / _maxScale;
                FifthPixelSizeSquared = 1;
                
                MapParameters = PreComputeParams.Create();
                MapParameters.Width = width;
                MapParameters.Height = height;
                MapParameters.PixelsPerMeter = PixelsPerMeter;
                NextMapParameters = MapParameters;
            }

            public double ScaledRadius
            {
                set => _scaledRadius = value;
            }

            /// <summary>
            /// Applies every queued value at once through the full PreCompute.
            /// </summary>
            public void PreComputeNext(MapProjection proj)
            {
                var p = NextMapParameters;
                PreCompute(proj, p.ZoomLevel, p.Center, p.Width, p.Height, p.PixelsPerMeter, p.Scale, p.Rotation);
            }

            public void PreCompute(MapProjection proj, Angle rotation)
            {
                var p = NextMapParameters;
                PreCompute(proj, p.ZoomLevel, p.Center, p.Width, p.Height, p.PixelsPerMeter, p.Scale, rotation);
            }
            
            public void PreCompute(MapProjection proj, double scale)
            {
                var p = NextMapParameters;
                PreCompute(proj, p.ZoomLevel, p.Center, p.Width, p.Height, p.PixelsPerMeter, scale, p.Rotation);
            }
            
            /// <summary>
            /// Keeps the queued width and height and passes the class-wide PixelsPerMeter.
            /// </summary>
            public void PreCompute(
                MapProjection proj, 
                int zoomLevel, 
                Coordinate center, 
                double scale, 
                Angle rotation)
            {
                var p = NextMapParameters;
                var ppm = p.PixelsPerMeter;
                
                if (scale != p.Scale)
                {
                    double fudge = p.Scale / scale;
                    ppm *= fudge;
                }
                ppm = PixelsPerMeter;
                PreCompute(proj, zoomLevel, center, p.Width, p.Height, ppm, scale, rotation);
            }

            public bool ValidateIsDirty(Coordinate center, double scale, Angle rotation)
            {
                var p = MapParameters;
                return rotation != p.Rotation 
                    && center != p.Center 
                    && scale != p.Scale;
            }

            public void PreCompute(
                MapProjection proj,
                int zoomLevel,
                Coordinate center,
                int width,
                int height,
                double pixelsPerMeter,
                double scale,
                Angle rotation)
            {
                var p = MapParameters;
                // If center, scale and rotation all match what is applied, nothing is recomputed,
                // so a change of only zoom, size or pixels per meter is not applied here. For a
                // positive scale, missing FastMath tables are built and IsDirty is cleared. With a
                // scale of zero or less the flag stays set, so each later conversion comes back
                // here.
                if (rotation == p.Rotation 
                    && center == p.Center 
                    && scale == p.Scale)
                {
                    if (scale > 0.0)
                    {
                        if (proj.UsesFastMath && !proj._fast.IsPrepared)
                        {
                            proj._fast._PrepareFastMath();
                        }
                        if (IsDirty)
                            IsDirty = false;
                    }

                    return;
                }
                
                // Applied and queued parameters are made identical, so PreComputeNext takes the
                // early exit until something is marked dirty again.
                MapParameters = PreComputeParams.Create();
                
                MapParameters.Scale = scale;
                MapParameters.Rotation = rotation;
                MapParameters.Center = center;
                MapParameters.Width = width;
                MapParameters.Height = height;
                MapParameters.ZoomLevel = zoomLevel;
                MapParameters.PixelsPerMeter = pixelsPerMeter;
                NextMapParameters = MapParameters;
                MapScale = (int) System.Math.Round(scale);
                
                // Read before _PreCompute overwrites it.
                var oldSf = proj.CurrentScaleFactor;
                
                var oldScale = _PreCompute(proj, zoomLevel, center, width, height, pixelsPerMeter, scale, rotation);
                // Example: old 66000 and new 69000 give a ratio of 0.957, which raises
                // ScaleChanged. A new scale below 1 forces sf to 1000, which always raises it.
                var sf = oldScale >= 1.0 ? oldSf / oldScale : 1000.0;
                if (sf < .98 || sf > 1.02)
                    proj._RaiseScaleChange();

                float x0, y0, x1, y1;
                // Corners are taken at width − 1 and height − 1 (the last pixel), whereas
                // _CalculateBounds uses width and height.
                var ul = this.ScreenXYToCoordRad(0, 0);
                var ur = this.ScreenXYToCoordRad(width - 1, 0);
                var ll = this.ScreenXYToCoordRad(0, height - 1);
                var lr = this.ScreenXYToCoordRad(width - 1, height - 1);
                ScreenArea = new GeoRectangle(new []{(Coordinate) ul, (Coordinate) ur, (Coordinate) ll, (Coordinate) lr});
                ScreenAreaD = GeoRectangle.Double.FromPoints(ul, ur, ll, lr);
                // Projecting the box's min and max corners back gives its pixel extent; base units
                // divided by pixels give PixelSizeLg_BU and PixelSizeLt_BU.
                this.CoordToScreenXY_PreciseD(ScreenAreaD.MinCoordinate, out x0, out y0);
                this.CoordToScreenXY_PreciseD(ScreenAreaD.MaxCoordinate, out x1, out y1);

                var screenWidthBU = System.Math.Abs(lr.LonBU - ul.LonBU);
                var screenHeightBU = System.Math.Abs(ul.LatBU - lr.LatBU);
                PixelSizeLg_BU = screenWidthBU / System.Math.Abs(x1 - x0);
                PixelSizeLt_BU = screenHeightBU / System.Math.Abs(y1 - y0);
                // 0.04 = (1/5)², so this is the squared length of a fifth of a pixel's diagonal in
                // base units.
                FifthPixelSizeSquared = (long)System.Math.Round(.04 * (PixelSizeLg_BU * PixelSizeLg_BU + PixelSizeLt_BU * PixelSizeLt_BU));
            }

            /// <summary>
            /// Stores the applied view and derives every cached term the conversions read. The
            /// scale is multiplied by ScaleFudgeFactor, clamped between _minScale and _maxScale,
            /// and turned into _scaleFactor, meters per pixel. The center becomes Mercator meters,
            /// and the rotation becomes sines and cosines in double and Scalar14. Returns the
            /// fudged scale.
            /// </summary>
            double _PreCompute(
                MapProjection proj, 
                int zoomLevel, 
                Coordinate center, 
                int width, 
                int height,
                double pixelsPerMeter, 
                double scale /*scale == resolution (units per pixel)*/, Angle rotation)
            {
                PreComputeIndex = s_NextPreComputeIndex++;
                IsDirty = false;
                _areViewBoundsDirty = true;
                MapCenter = center;
                // Tested on the unfudged scale; below 12000 the fast path is disabled for this
                // view.
                RequiresPreciseScreenXY = scale < 12000;
                
                scale *= ScaleFudgeFactor;
                bool isNewScale = false;
                
                // With fast math only, any change of center, scale or rotation from the last
                // applied values requests a FastMath rebuild at the end. The rebuild waits until
                // all cached terms below are updated, because sampling reads them.
                if (proj.UsesFastMath)
                {
                    if (center != _center || _scale != scale  || rotation != Rotation)
                    {
                        isNewScale = true;
                        
                    }
                }
                
                _zoomLevel = zoomLevel;
                _center = center;
                _centerLat = center.Latitude.Radians;
                _centerLon = center.Longitude.Radians;
                _screenWidth = width;
                _screenHeight = height;
                _scale = scale;
               
                double mapCenterLat = center.Latitude.Radians;
                
                ctrLon_Coord = Coordinate1.FromRadians(center.Longitude.Radians); 
                
                _planetPixelRadius = PlanetRadius * pixelsPerMeter;
                _planetPixelCircumference = 2.0 * System.Math.PI * _planetPixelRadius;

                /* 2147483647 = Math.Pow(2, 31) - 1;
                 * Int32.MaxInt = 2147483647; */
                _minScale = System.Math.Ceiling(_planetPixelCircumference / 2147483647);
                // _minScale keeps circumference / scale, the world width in pixels, within int
                // range; a value below 1 is raised to 1.
                if (_minScale < 1) 
                    _minScale = 1;
                if (scale < _minScale) 
                    scale = _minScale;
                
                // At _maxScale the whole circumference fits one screen width; if that is below
                // _minScale, the minimum wins.
                _maxScale = _planetPixelCircumference / width;

                if (_maxScale < _minScale) _maxScale = _minScale;
                if (scale > _maxScale) scale = _maxScale;
        
                MaxMapScale = _maxScale / ScaleFudgeFactor;
                ScaledRadius = _planetPixelRadius / scale;

                _worldWidth = _planetPixelCircumference / scale;
                _halfWorldWidth = _worldWidth / 2;
                _tanCtrLat = System.Math.Tan(mapCenterLat);
                _asinh_of_tanCtrLat = MathUtil.AsinH(_tanCtrLat);
                Rotation = rotation;
                SinRotate = rotation.SinOf();
                _sinRotateI = new IntegerFloats.Scalar14{Value = SinRotate};
                CosRotate = rotation.CosOf();
                _cosRotateI = new IntegerFloats.Scalar14{Value = CosRotate};
                var neg = rotation.NegativeAngle();
                SinNegRotate = neg.SinOf();
                CosNegRotate = neg.CosOf();
                
                _centerX = width / 2.0f;
                _centerX_Rounded = (int) System.Math.Round(_centerX);
                
                _centerY = height / 2.0f;
                _centerY_Rounded = (int) System.Math.Round(_centerY);
                // Example: scale 20000 becomes 66000 after the fudge factor, giving _scaleFactor
                // 6.6 meters per pixel and _scaleFactorInv about 0.1515 when no clamp applies.
                _scaleFactor = scale / 10000f;
                _scaleFactorInv = (_scaleFactor > 0.0) ? 1 / _scaleFactor : 1.0;
                MapProjection.LatLonToMeters(center, out _centerMetersX, out _centerMetersY);

                this.CurrentScaleFactor = _scale;

                // Needs a positive width, since FastMath sampling walks the screen rectangle.
                if (isNewScale && _screenWidth > 0)
                {
                    proj._fast.Invalidate();
                    proj._fast._PrepareFastMath();
                }

                return _scale;
            }
            
            /// <summary>
            /// Finds the scale that fits geoRect around its center. For each edge, the pixel
            /// distance from screen center divided by that edge's Mercator offset (longitude in
            /// radians, latitude as asinh(tan)) gives a pixels-per-radian radius. The smallest
            /// radius wins, marginFactor scales it, and scale = planet pixel radius / radius.
            /// Results go into _scaledRadius and _scale without touching MapParameters.
            /// </summary>
            public double FindScale(GeoRectangle geoRect, double marginFactor)
            {
                var lonDelta = wrap_longitude(geoRect.MinCoordinate.Longitude.Radians - geoRect.GetCenter().Longitude.Radians);
                // A zero west offset starts from double.MaxValue so the other edges decide.
                if (lonDelta == 0.0)
                    _scaledRadius = double.MaxValue;
                else
                    _scaledRadius = (0 - _centerX) / lonDelta;
                lonDelta = wrap_longitude(geoRect.MaxCoordinate.Longitude.Radians - geoRect.GetCenter().Longitude.Radians);
                if (lonDelta != 0.0)
                    _scaledRadius = System.Math.Min(_scaledRadius, (_screenWidth - _centerX) / lonDelta);
                _scaledRadius = System.Math.Min(_scaledRadius, (0 - _centerY) / -(MathUtil.AsinH(System.Math.Tan(geoRect.MaxCoordinate.Latitude.Radians)) - MathUtil.AsinH(System.Math.Tan(geoRect.GetCenter().Latitude.Radians))));
                _scaledRadius = System.Math.Min(_scaledRadius, (_screenHeight - _centerY) / -(MathUtil.AsinH(System.Math.Tan(geoRect.MinCoordinate.Latitude.Radians)) - MathUtil.AsinH(System.Math.Tan(geoRect.GetCenter().Latitude.Radians))));
                _scaledRadius *= marginFactor;
                _scale = _planetPixelRadius / _scaledRadius;

                return _scale;
            }
            
            public double wrap_longitude(double lon) => lon;
            
            /// <summary>
            /// Computed lazily and cached until _PreCompute or SetDimensions marks it dirty. The
            /// lock is the static one shared with CopyTo.
            /// </summary>
            public Map.ViewBounds ViewBounds
            {
                get
                {
                    lock (s_GlobalBoundsLock)
                    {
                        if (_areViewBoundsDirty)
                        {
                            _CalculateBounds();
                        }
        
                        return _ViewBounds;
                    }
                }
            }
            
            /// <summary>
            /// Double-checked: tests the flag without locking, then tests it again inside the lock
            /// before computing.
            /// </summary>
            public void _EnsureViewBounds()
            {
                if (_areViewBoundsDirty)
                {
                    lock (s_GlobalBoundsLock)
                    {
                        if (_areViewBoundsDirty)
                        {
                            _CalculateBounds();
                        }
                    }
                }
            }

            /// <summary>
            /// Stored inverted in _areViewBoundsClean, so a default-initialised struct starts
            /// dirty.
            /// </summary>
            bool _areViewBoundsDirty
            {
                get => !_areViewBoundsClean;
                set => _areViewBoundsClean = !value;
            }

            void _CalculateBounds()
            {
                _areViewBoundsDirty = false;
                var p = this.MapParameters;
                int width = p.Width, height = p.Height;
                var ul = ScreenXYToCoord(0, 0);
                var ur = ScreenXYToCoord(width, 0);
                var lr = ScreenXYToCoord(width, height);
                var ll = ScreenXYToCoord(0, height);
    
                Map.ViewBounds vb;
                vb = Map.ViewBounds.Create();
                vb.GeoPoly = new GeoPoly4(ul, ur, lr, ll);
                var geoMbr = vb.GeoPoly.GeoMbr;

                // The extended box pads the corners' bounding box by 32768 base units on every
                // side.
                var eGeoMbr = Coordinate.FromBaseUnits(geoMbr.MinCoordinate.Latitude.BaseUnits - 32768, geoMbr.MinCoordinate.Longitude.BaseUnits - 32768);
                var eGeoMbr2 = Coordinate.FromBaseUnits(geoMbr.MaxCoordinate.Latitude.BaseUnits + 32768, geoMbr.MaxCoordinate.Longitude.BaseUnits + 32768);

                vb.ExtendedGeoMbr = new GeoRectangle(eGeoMbr, eGeoMbr2);
                vb.DiagonalSpan = ul.FindDistance(lr);
                // Takes the width from the edge nearer the equator: the bottom edge when the left
                // side's midpoint is north of it, otherwise the top edge.
                if (Coordinate.FindMidPoint(ul, ll).Latitude.BaseUnits > 0)
                {
                    vb.ScreenWidth = ll.FindDistance(lr);
                }
                else
                {
                    vb.ScreenWidth = ul.FindDistance(ur);
                }
                vb.ScreenHeight = ul.FindDistance(ll);

                // MinimumDimension follows the comparison of the Constants width and height, not
                // this view's size.
                vb.MinimumDimension = Constants.Width < Constants.Height ? vb.ScreenWidth : vb.ScreenHeight;
                var prf = CurrentState.AviationMap.MapModeType == AviationMap.ModeType.Vector ? 160 : 120;
                
                // Shifting right by 8 divides by 256, so the thresholds are 62.5% of the minimum
                // dimension in vector mode and about 46.9% otherwise. Example: 10000 ft gives 6250
                // ft in vector mode.
                vb.MinimumAirportImageDiameterToShow = Distance.FromFeet((vb.MinimumDimension.Feet * prf) >> 8);
                vb.MinimumAirportDiagramDiameterToShow = Distance.FromFeet((vb.MinimumDimension.Feet * prf) >> 8);
                _ViewBounds = vb;                
            }
            
            /// <summary>
            /// Screen position is the center minus the meter offset scaled to pixels. East of
            /// center gives dxM &lt; 0 and a larger x; north gives dyM &lt; 0 and a smaller y. The
            /// rotated branch converts with an (int) cast, while the unrotated branch rounds.
            /// </summary>
            public void CoordToScreenXY_Precise(Coordinate coord, out int x, out int y)
            {
                int xM, yM;
                MapProjection.LatLonToMeters(coord, out xM, out yM);
                int dxM = this._centerMetersX - xM;
                int dyM = this._centerMetersY - yM;
                var dxB = dxM * _scaleFactorInv;
                var dyB = dyM * _scaleFactorInv;

                if (Rotation.IsNotZero)
                {
                    x = this._centerX_Rounded - (int) (CosRotate * dxB + SinRotate * dyB);
                    y = this._centerY_Rounded - (int) (SinRotate * dxB - CosRotate * dyB);
                    return;
                }
                
                x = (int)System.Math.Round(this._centerX - dxB);
                y = (int)System.Math.Round(this._centerY + dyB);
            }

            /// <summary>
            /// Same mapping using double meters from the double LatLonToMeters, so positions are
            /// not rounded to 1 m.
            /// </summary>
            public void CoordToScreenXY_PreciseD(Coordinate.Double coord, out float x, out float y)
            {
                double xM, yM;
                MapProjection.LatLonToMeters(coord, out xM, out yM);
                double dxM = this._centerMetersX - xM;
                double dyM = this._centerMetersY - yM;
                var dxB = dxM * _scaleFactorInv;
                var dyB = dyM * _scaleFactorInv;

                if (Rotation.IsNotZero)
                {
                    x = (float) (this._centerX - (CosRotate * dxB + SinRotate * dyB));
                    y = (float) (this._centerY - (SinRotate * dxB - CosRotate * dyB));
                    return;
                }
                
                x = (float) (this._centerX - dxB);
                y = (float) (this._centerY + dyB);
            }
            
            /// <summary>
            /// Float output from the integer-meter path, so it differs from
            /// CoordToScreenXY_PreciseD by the 1 m rounding.
            /// </summary>
            public void CoordToScreenXY_PreciseF(Coordinate coord, out float x, out float y)
            {
                MapProjection.LatLonToMeters(coord, out int xM, out int yM);
                var dxM = this._centerMetersX - xM;
                var dyM = this._centerMetersY - yM;
                var dxB = dxM * _scaleFactorInv;
                var dyB = dyM * _scaleFactorInv;

                if (Rotation.IsNotZero)
                {
                    x = (float) (this._centerX - (CosRotate * dxB + SinRotate * dyB));
                    y = (float) (this._centerY - (SinRotate * dxB - CosRotate * dyB));
                    return;
                }
                
                x = (float) (this._centerX - dxB);
                y = (float) (this._centerY + dyB);
            }

            /// <summary>
            /// Scalar14 output: the pixel position times 16384, rounded, so 14 fraction bits
            /// survive. FastMath samples and the Test grids use this form.
            /// </summary>
            public void CoordToScreenXY_Precise(Coordinate coord, out IntegerFloats.Scalar14 x, out IntegerFloats.Scalar14 y)
            {
                MapProjection.LatLonToMeters(coord, out int xM, out int yM);
                var dxM = this._centerMetersX - xM;
                var dyM = this._centerMetersY - yM;
                var dxB = dxM * _scaleFactorInv;
                var dyB = dyM * _scaleFactorInv;

                double xx, yy;
                if (Rotation.IsNotZero)
                {
                    xx = this._centerX - (CosRotate * dxB + SinRotate * dyB);
                    yy = this._centerY - (SinRotate * dxB - CosRotate * dyB);
                }
                else
                {
                    xx = this._centerX - dxB;
                    yy = this._centerY + dyB;
                }

                x = new IntegerFloats.Scalar14((int) System.Math.Round(xx * 16384.0)); 
                y = new IntegerFloats.Scalar14((int) System.Math.Round(yy * 16384.0));
            }

            /// <summary>
            /// Reverses CoordToScreenXY_Precise. It rotates the pixel back about the screen center
            /// by the negative angle, converts the offset to meters with _scaleFactor, and inverts
            /// Mercator iteratively to 1e-7 accuracy in at most 15 passes.
            /// </summary>
            public Coordinate ScreenXYToCoord(double x, double y)
            {
                if (this.Rotation.IsNotZero)
                {
                    var tempX = (double) (this._centerX + (this.CosNegRotate * (x - this._centerX) - SinNegRotate * (y - this._centerY)));
                    y = this._centerY + (int)(this.SinNegRotate * (x - this._centerX) + this.CosNegRotate * (y - this._centerY));
                    x = tempX;
                }
                var deltaX = (this._centerX - x) * this._scaleFactor;
                var deltaY = (this._centerY - y) * this._scaleFactor;
                var dxMeters = this._centerMetersX - deltaX;
                var dyMeters = this._centerMetersY + deltaY;

                double la, lo;
                MetersToLatLon(dxMeters, dyMeters, out la, out lo, 0.0000001, 15);
                
                return Coordinate.FromRadians(la, lo);
            }

            /// <summary>
            /// Same inverse, returned as Coordinate.Double; PreCompute uses it for the screen
            /// corners.
            /// </summary>
            public Coordinate.Double ScreenXYToCoordRad(double x, double y)
            {
                if (this.Rotation.IsNotZero)
                {
                    var tempX = (double) (this._centerX + (this.CosNegRotate * (x - this._centerX) - SinNegRotate * (y - this._centerY)));
                    y = this._centerY + (int)(this.SinNegRotate * (x - this._centerX) + this.CosNegRotate * (y - this._centerY));
                    x = tempX;
                }
                var deltaX = (this._centerX - x) * this._scaleFactor;
                var deltaY = (this._centerY - y) * this._scaleFactor;
                var dxMeters = this._centerMetersX - deltaX;
                var dyMeters = this._centerMetersY + deltaY;

                double la, lo;
                MetersToLatLon(dxMeters, dyMeters, out la, out lo, 0.0000001, 15);
                
                return Coordinate.Double.FromRadians(la, lo);
            }

            public Coordinate ScreenXYToCoord_PreciseD(double x, double y)
            {
                ScreenXYToCoord_PreciseD(x, y, out var coordD);
                return (Coordinate) coordD;
            }
            
            public void ScreenXYToCoord_PreciseD(double x, double y, out Coordinate.Double coordD)
            {
                if (this.Rotation.IsNotZero)
                {
                    var tempX = (double) (this._centerX + (this.CosNegRotate * (x - this._centerX) - SinNegRotate * (y - this._centerY)));
                    y = this._centerY + (int)(this.SinNegRotate * (x - this._centerX) + this.CosNegRotate * (y - this._centerY));
                    x = tempX;
                }
                var deltaX = (this._centerX - x) * this._scaleFactor;
                var deltaY = (this._centerY - y) * this._scaleFactor;
                var dxMeters = this._centerMetersX - deltaX;
                var dyMeters = this._centerMetersY + deltaY;

                double la, lo;
                MetersToLatLon(dxMeters, dyMeters, out la, out lo, 0.0000001, 15);
                coordD = Coordinate.Double.FromRadians(la, lo);
            }

            /// <summary>
            /// Snapshot of the inputs a view was built from; PreCompute compares its Center, Scale
            /// and Rotation to decide whether to rebuild.
            /// </summary>
            public struct PreComputeParams
            {
                static ushort s_NextID;
                ushort ID;
                short _ZoomLevel;

                public int ZoomLevel
                {
                    get => _ZoomLevel;
                    set
                    {
                        // Values beyond ±32767 throw, so −32768 is rejected even though it fits in
                        // a short.
                        if (System.Math.Abs(value) > 32767)
                            throw new Exception("RRRRRRRRRRR");
                        
                        _ZoomLevel = (short) MathUtil.Clamp(value, -32768, 32767);
                    }
                }

                public Coordinate Center;
                public double Scale;
                public Angle Rotation;
                public int Width, Height;
                public double PixelsPerMeter;

                /// <summary>
                /// The ID counter is a ushort and wraps after 65535; IDs appear only in ToString.
                /// </summary>
                public static PreComputeParams Create()
                {
                    PreComputeParams p;
                    p = new PreComputeParams();
                    p.ID = s_NextID++;
                    return p;
                }

                public override string ToString()
                {
                    return $"PCP#{ID}: {ZoomLevel}, ({Width},{Height}), {Center}";
                }
            }
        }

        /// <summary>
        /// Of these constants, LatLonToMeters and MetersToLatLon read only the equatorial radius.
        /// </summary>
        public class EarthDimensions
        {
            public const double wgs84_earthPolarRadiusMeters = 6356752.3142; // [matlab: semiminorAxis]
            public const double wgs84_earthEquatorialRadiusMeters = 6378137.0000; // [matlab: semimajorAxis]
            public const double wgs84_earthFlat = 0.003352810671831019; // [matlab: flattening]
            // Ref1: https://en.wikipedia.org/wiki/Earth_radius#Equatorial_radius
            // Ref1: https://en.wikipedia.org/wiki/Earth_radius#Polar_radius
    
            public const double wgs84_earthEquatorialCircumferenceMeters = 40075016.68557849; // [matlab: equatorialCircumferenceM]
            public const double wgs84_earthEquatorialCircumferenceKM = 40075.016685578485;
        }
    }
}
