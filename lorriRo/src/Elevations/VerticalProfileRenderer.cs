/*
 * Renders a vertical profile image of a route: sky, airspace blocks, terrain columns coloured by
 * clearance, obstruction lines and altitude grid labels. The constructor fixes the horizontal
 * scale from the image size and the constant 200 samples. _ProcessTerrain then picks a damped
 * altitude range, derives the vertical and distance scales, and turns the route's elevation
 * samples into pixel columns. Render draws in a fixed order onto a bitmap shared by every renderer
 * of the same size. The FindX and FindY methods convert distances and altitudes with fixed-point
 * shifts that all depend on those scales.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo.Elevations;

namespace lorriRo.Elevations
{
    partial class VerticalProfileRenderer
    {
        #region Configuration
        /// <summary>
        /// Control size choices per layout; the tablet list has eight entries and the compact list
        /// seven.
        /// </summary>
        internal static Size[] ControlSizes => Constants.IsCompactLayout ? _compactControlSizes : _tabletControlSizes;
        private static readonly Size[] _tabletControlSizes = new Size[]
        {
            new Size {Width = 80, Height = 40}, //small
            new Size {Width = 160, Height = 40}, //small-wide
            new Size {Width = 130, Height = 50}, //med-short
            new Size {Width = 260, Height = 50}, //med-short-wide
            new Size {Width = 160, Height = 80}, //tall
            new Size {Width = 160, Height = 120}, //very tall
            new Size {Width = 240, Height = 120}, //very tall wide
            new Size {Width = 400, Height = 120}, //very tall sup wide
        };

        private static readonly Size[] _compactControlSizes = new Size[]
        {
            new Size {Width = 80, Height = 40}, //small
            new Size {Width = 160, Height = 40}, //small-wide
            new Size {Width = 120, Height = 50}, //med-short
            new Size {Width = 240, Height = 50}, //med-short-wide
            new Size {Width = 160, Height = 80}, //tall
            new Size {Width = 180, Height = 75}, //tall-superw
            new Size {Width = 240, Height = 80}, //tall sup wide
        };

        /// <summary>
        /// Indexed by SizeRating ordinal: true for Small, SmallWide and Medium.
        /// </summary>
        private static bool[] s_IsTiny = { true, true, true, false, false, false, false, false };

        /// <summary>
        /// Bitmaps are cached by pixel size, so renderers of equal size draw into the same bitmap.
        /// </summary>
        private static Dictionary<Size, AlphaBitmap> s_Bitmaps = new Dictionary<Size, AlphaBitmap>();
        #endregion

        /// <summary>
        /// The order matters: the renderers compare ratings by ordinal, for example &gt;=
        /// VeryTallWide or &lt;= Medium.
        /// </summary>
        public enum SizeRatingType
        {
            Small, SmallWide, Medium, MediumWide, SmallTallWide, TallWide, VeryTallWide, VeryTallSuperWide,
            FullForm
        }

        public struct TerrainElevation
        {
            public short MaxElevationPixels;
            public short SafeElevationPixels;
        }

        public bool IsFullForm => SizeRating == SizeRatingType.FullForm;
        public bool IsTiny => s_IsTiny[(int)SizeRating];

        public readonly Size Size; //Size of the final image in px.

        /// <summary>
        /// Width is the screen width capped at 800, or at 1000 when larger is allowed, minus 10;
        /// height is 320. A 1280 px screen with allowLarger gives 990 by 320.
        /// </summary>
        public static Size GetFullSize(bool allowLarger)
        {
            var maxWidth = allowLarger ? 1000 : 800;
            var width = Constants.Width < maxWidth ? Constants.Width : maxWidth;
            var height = 320;
            var w = width - 10;
            return new Size(w,height);
        }

        /// <summary>
        /// An entry whose Bitmap is null is discarded and replaced; the new bitmap is named after
        /// this renderer's rating but serves every later renderer of the same size.
        /// </summary>
        private AlphaBitmap _GetOrCreateBitMap()
        {
            AlphaBitmap bmp;
            if(s_Bitmaps.TryGetValue(Size,out bmp) && bmp.Bitmap == null)
            {
                s_Bitmaps.Remove(Size);
                bmp = null;
            }
            if (bmp == null)
            {
                bmp = new AlphaBitmap("VerticalProfile-Renderer-" + SizeRating.ToString(), Size.Width, Size.Height, true);
                s_Bitmaps.Add(Size, bmp);
            }
            return bmp;
        }

        /// <summary>
        /// Both scales are set in _ProcessTerrain, so coordinate lookups need at least one full
        /// Render first.
        /// </summary>
        internal IntegerFloats.Scalar16 _yPixelsPerFoot;
        private IntegerFloats.Scalar16 _xPixelsPerKFt;

        public Altitude MaxElevation = Altitude.FromFeet(500);
        public Altitude MinElevation = Altitude.FromFeet(0);
        public Altitude ElevationSpan = Altitude.FromFeet(500);
        public int PaddingSampleCount = RouteData.DefaultPaddingSampleCount;
        /// <summary>
        /// Per-sample horizontal scale, read back with &gt;&gt; 8; _samplesPerPixel is its inverse,
        /// read back with &gt;&gt; 16.
        /// </summary>
        internal IntegerFloats.Scalar8 _pixelsPerSample;
        internal IntegerFloats.Scalar16 _samplesPerPixel;

        private iColor _safeColor = new iColor(iColors.Green, iColors.Green_Dark);
        private iColor _warningColor = new iColor(iColors.Yellow, iColors.Yellow_Dark);
        private iColor _criticalColor = new iColor(iColors.Red, iColors.Red_Dark);
        private iPen _debugPenAirspaceOutline = new iPen(iColors.White, 1.2f, false);

        private iColor _altitudeLabelColor = new iColor(iColors.White, iColors.Gray);

        private const int SampleCount = 200;
        private List<ImageUtility.VertProf.ProfileLineSample> _terrainElevations;
        public SizeRatingType SizeRating;
        public readonly RouteData Data;
        public Bitmap FinalImage;
        public Graphics FinalG;
        public AlphaBitmap FinalAlphaImage;

        /// <summary>
        /// Last rounded and raw range bounds, kept between renders to damp changes of the vertical
        /// scale.
        /// </summary>
        public Altitude LastMaxElevation;
        public Altitude LastMinElevation;
        public Altitude LastMaxElevationUnRounded;
        public Altitude LastMinElevationUnRounded;

        public int LeftMarginPixels {get; private set;}
        public int LeftMarginPixels_ZeroDistance {get; private set;}
        public int XMax;
        public Distance GraphWidthDistance;
        public double InverseGraphWidthDistanceNM;
        /// <summary>
        /// Lowest top altitude the graph uses before high terrain raises it.
        /// </summary>
        public Altitude MinMaxElevation = Altitude.FromFeet(11000);
        public readonly CurrentProjectionRenderer CurrentProjection;
        private static VerticalProfileRenderer s_FlightPlanRenderer;
        public Action<string> RefreshForm;

        public bool IsAlwaysRendered;
        private bool _wasLastRenderNightMode;

        private List<Point> _aglPoints;

        public bool KeepLastMinMaxElevations;

        public LayerSelection Layers;
        public WeatherRenderer WeatherR;

        //----------
        public VerticalProfileRenderer(RouteData.RouteType routeType, Size size, SizeRatingType sizeRating, int sidePixelMargin = 0)
        {
            this.Data = RouteData.GetExisting(routeType, SampleCount);

            SizeRating = sizeRating;
            // The side margin is removed on both sides: a width of 990 with a margin of 10 gives
            // XMax 969.
            this.XMax = size.Width - 1 - sidePixelMargin - sidePixelMargin;
            this.Size = size;
            this.LeftMarginPixels = sidePixelMargin;
            this.FinalAlphaImage = _GetOrCreateBitMap();
            this.FinalImage = FinalAlphaImage.Bitmap;
            this.FinalG = Graphics.FromImage(FinalImage);

            double pixelsPerSample = this.XMax / (double)SampleCount;
            _pixelsPerSample = new IntegerFloats.Scalar8 { Value = pixelsPerSample };
            _samplesPerPixel = new IntegerFloats.Scalar16 { Value = 1.0 / pixelsPerSample };
            // One unit less keeps pixel-to-sample lookups below SampleCount at the right edge:
            // with XMax 969, pixel 969 maps to index 199 instead of 200.
            _samplesPerPixel._Units -= 1;

            _terrainElevations = new List<ImageUtility.VertProf.ProfileLineSample>(SampleCount);

            if (routeType == RouteData.RouteType.CurrentProjection)
            {
                // Only the current-projection route gets the aircraft overlay; CurrentProjection
                // stays null otherwise.
                CurrentProjection = new CurrentProjectionRenderer(this);
            }

            WeatherR = new WeatherRenderer(this);
            Layers = new LayerSelection(this);
        }

        public static VerticalProfileRenderer GetFlightPlanRenderer(Action<string> refreshForm = null)
        {
            // A single full-size flight-plan renderer with a 10 px margin is created lazily and
            // marked as always rendered; a null refreshForm keeps the callback already set.
            if (s_FlightPlanRenderer == null)
            {
                Size s = GetFullSize(allowLarger: true);
                s_FlightPlanRenderer = new VerticalProfileRenderer(RouteData.RouteType.FlightPlan, s, SizeRatingType.FullForm, 10);
                s_FlightPlanRenderer.IsAlwaysRendered = true;
            }
            if (refreshForm != null)
                s_FlightPlanRenderer.RefreshForm = refreshForm;

            return s_FlightPlanRenderer;
        }

        public void RenderSky()
        {
            var r = new Rectangle(0, 0, FinalImage.Width, FinalImage.Height);
            var bottom = iColors.VerticalProfile.SkyBottom;
            ImageUtility.GradientFill(this.FinalImage, r, iColors.VerticalProfile.SkyTop, bottom);
        }

        /// <summary>
        /// Rendering is allowed while the map renders, or at any time for always-rendered instances
        /// such as the flight-plan renderer.
        /// </summary>
        public bool CanRenderNow => CurrentState.AviationMap.IsRendering || IsAlwaysRendered;

        public void Render(bool showAltLabels, bool isQuick, bool renderSky = true)
        {
            bool showBCD = Layers.IsShown_BCDs, showSuas = Layers.IsShown_Suas;

            // The alert thresholds are copied into the static RouteData fields before terrain is
            // processed and coloured.
            RouteData.AltitudeBufferWarn = CurrentState.Settings.Alerts.Cruise.Terrain.AglWarnThreshold;
            RouteData.AltitudeBufferInform = CurrentState.Settings.Alerts.Cruise.Terrain.AglInformThreshold;

            // Pixel x where distance zero lies, after the padding samples: 10 padding samples at
            // about 1.995 px each give 19.
            this.LeftMarginPixels_ZeroDistance = (PaddingSampleCount * _pixelsPerSample._Units) >> 8;

            // A quick render skips terrain processing and reuses the scales and columns from the
            // last full render.
            if (!isQuick)
            {
                if (!_ProcessTerrain())
                    return;
            }

            if(renderSky)
                RenderSky();

            // Each layer paints over the previous one, so terrain covers the lower parts of
            // airspaces and obstruction lines sit on top of terrain.
            _RenderAirspaces(showBCD, showSuas);
            _RenderTerrain();
            _RenderObstructions();

            if (showAltLabels)
                RenderLabels();
        }

        /// <summary>
        /// Returns false, and Render then draws nothing, when the data does not update, the
        /// altitude span is not positive or the covered distance is zero.
        /// </summary>
        private bool _ProcessTerrain()
        {
            if (!this.Data.Update())
                return false;

            int height = this.Size.Height;
            this._CalculateMinMaxElevation();
            if (this.ElevationSpan.Feet <= 0)
                return false;

            double yPixelsPerFoot = height / (double)this.ElevationSpan.Feet;
            _yPixelsPerFoot = new IntegerFloats.Scalar16 { Value = yPixelsPerFoot };

            // Pixel height of 60 ft rounded to nearest (32768 is half of 1 << 16), plus one: at
            // 0.012 px/ft, 0.72 rounds to 1, giving 2.
            int safeColorOffsetPixels = 1 + ((32768 + (_yPixelsPerFoot._Units * 60)) >> 16);

            this.GraphWidthDistance = Data.DistanceCovered;
            if (GraphWidthDistance.Feet <= 0)
                return false;

            this.InverseGraphWidthDistanceNM = 1 / this.GraphWidthDistance.InNauticalMiles;
            // Distance is taken in units of 1024 ft (>> 10) so the Scalar16 division stays within
            // int; routes shorter than 1024 ft are treated as one unit long.
            _xPixelsPerKFt = new IntegerFloats.Scalar16 { _Units = (this.XMax << 16) / Math.Max(1, GraphWidthDistance.Feet >> 10) };

            this._terrainElevations.Clear();

            var isThresholdVariable = Data.AreThresholdsVariable;
            var sampleCount = Data.SampleCount;
            // A mismatch is logged, but processing continues with the data's own count.
            if (sampleCount != SampleCount)
                Log.Error("SampleCount mismatch -- not allowed!: {0} != {1}", sampleCount, SampleCount);

            var elvs = Data.Elevations;
            short[] maxElevs = elvs.MaxElevations;

            Altitude elvThreshold; Altitude warnThreshold;
            // The thresholds of sample 0 serve every sample unless the data reports variable
            // thresholds.
            Data.GetElevationThresholds(0, out elvThreshold, out warnThreshold);
            // safeMax is the pixel row of the warning threshold moved down by the offset and
            // clamped to the last row.
            int safeMax = this.FindY(warnThreshold) + safeColorOffsetPixels;
            if (safeMax >= height)
                safeMax = height - 1;

            var lastPos = new ImageUtility.VertProf.ProfileLineSample();
            for (int i = 0; i < sampleCount; i++)
            {
                if(isThresholdVariable)
                {
                    Data.GetElevationThresholds(i, out elvThreshold, out warnThreshold);
                    safeMax = this.FindY(warnThreshold) + safeColorOffsetPixels;
                    if (safeMax >= height)
                        safeMax = height - 1;
                }

                var elev = Altitude.FromFeet(maxElevs[i]);
                int elevY = this.FindY(elev);

                // Right edge of sample i's column: at about 1.995 px per sample, sample 0 ends at
                // pixel 1 and sample 199 at 398, capped at XMax.
                int pixelNumber = ((i + 1) * _pixelsPerSample._Units) >> 8;
                if (pixelNumber > this.XMax)
                    pixelNumber = this.XMax;

                lastPos = new ImageUtility.VertProf.ProfileLineSample(pixelNumber, elevY, safeMax);
                this._terrainElevations.Add(lastPos);
            }

            // Repeats the last sample at XMax when rounding leaves it short of the right edge, so
            // terrain reaches the edge.
            if (lastPos.X < this.XMax)
            {
                lastPos.X = this.XMax;
                this._terrainElevations.Add(lastPos);
            }

            return true;
        }

        /// <summary>
        /// Multiplies each channel and builds a colour from the results; factors below 1 darken, as
        /// 0.7 does for the dark safe shade.
        /// </summary>
        private ImageUtility.Color565 _ScaleColor(ImageUtility.Color565 c, double factor)
        {
            int r = (int)(c.R * factor);
            int g = (int)(c.G * factor);
            int b = (int)(c.B * factor);
            return ImageUtility.Color565.FromRGB565Values(r, g, b);
        }

        private void _RenderTerrain()
        {
            var safeColor = ImageUtility.Color565.FromColor(_safeColor);
            var safeColorBlack = _ScaleColor(safeColor, 0.7);
            var warningColor = ImageUtility.Color565.FromColor(_warningColor);
            var criticalColor = ImageUtility.Color565.FromColor(_criticalColor);
            var criticalColorBlack = _ScaleColor(criticalColor, 0.8);

            //Terrain thresholds are precalculated for the 0.. Here, we need to add the inform threshid to that.
            var bufferGap = RouteData.AltitudeBufferInform - RouteData.AltitudeBufferWarn;
            // Gap between the inform and warn buffers in pixels, rounded: 500 ft at 0.012 px/ft
            // gives 6.
            int safeThreshold = (int)((_yPixelsPerFoot.Value * bufferGap.Feet) + 0.5);

            ImageUtility.VertProf.DrawVerticalProfileLines(this.FinalImage,
                safeColorBlack, safeColor, warningColor,
                criticalColor, criticalColorBlack, this._terrainElevations, safeThreshold, LeftMarginPixels);
        }

        public void RenderLabels()
        {
            var grayPen = CurrentState.IsNightMode ? iPens.DarkGray : iPens.Gray;

            // Half the label height centres each grid label on its line.
            var textHeightOffset = _AltitudeLabelHeight / 2;
            var xStart = 0;
            var xEnd = this.Size.Width - 1;

            var elev = MinElevation;
            // Grid lines start from no lower than 0 ft.
            if(elev.Feet < 0)
                elev.Feet = 0;

            // The top altitude gets its label at y 0 and a line at y 1.
            DrawAltitudeLabel(MaxElevation, 0);

            FinalG.DrawLine(grayPen, xStart, 1, xEnd, 1);

            // Grid spacing is about 14% of the span, snapped to 1000, 2000 or the next whole
            // thousand: a 5000 ft span gives 1000, 10000 gives 2000 and 20000 gives 3000.
            var v = this.ElevationSpan.Feet / 500;
            if (v > 0)
            {
                var thousands = 70 * v;
                if (thousands <= 1100)
                    thousands = 1000;
                else if (thousands <= 2200)
                    thousands = 2000;
                else
                {
                    var over10K = 1 + (thousands / 1000);
                    thousands = 1000 * over10K;
                }

                var i = Altitude.FromFeet(elev.Feet + thousands);
                // Spacing is at least 1000 here, so a start that is off the thousands grid moves
                // up 500 ft: a minimum of 500 with 1000 spacing starts at 1500, which moves to
                // 2000.
                if (thousands > 500)
                {
                    if (i.Feet % 1000 != 0)
                    {
                        i.Feet += 500;
                    }
                }
                // Lines stop 0.6 of a spacing below the top, so the last one stays clear of the
                // top label.
                var highestI = Altitude.FromFeet(MaxElevation.Feet - (int)(thousands * 0.6));
                for (; i <= highestI; i.Feet += thousands)
                {
                    if (i.Feet > 0)
                    {
                        int y = FindY(i);
                        FinalG.DrawLine(grayPen, xStart, y, xEnd, y);
                        DrawAltitudeLabel(i, y - textHeightOffset);
                    }
                }
            }
        }

        //----------------------------
        #region Airspaces

        //--------------------
        private void _RenderAirspaces(bool showBCD, bool showSuas)
        {
            var g = this.FinalG;
            var size = this.Size;
            int totalWidthPx = this.XMax;
            int xOffsetPx = this.LeftMarginPixels;
            int lastHeightPx = size.Height;

            // With BCDs hidden, types up to Alert are skipped; with SUAs hidden, types after Alert
            // are skipped except TFR and TFRStadium.
            bool skip1 = !showBCD, skip2 = !showSuas;

            foreach (var entry in Data.Airspaces.List)
            {
                if (!entry.IsVisible)
                    continue;
                if (skip1 && (entry.AirspaceType <= AirspaceType.Alert))
                    continue;
                if (skip2 && (entry.AirspaceType > AirspaceType.Alert) && (entry.AirspaceType != AirspaceType.TFR)
                    && entry.AirspaceType != AirspaceType.TFRStadium)
                    continue;

                // Airspace with either bound in feet AGL follows the terrain, so it is drawn as a
                // polygon instead of a rectangle.
                if (entry.HighAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL ||
                    entry.LowAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL)
                {
                    _DrawAGLAirspace(entry);
                    continue;
                }

                int topY = 0; //If not specified in feet MSL, then extends to max
                if ((entry.HighAltitudeType & Airspace.AltitudeType.SpecifiedInFeet) != 0)
                {
                    topY = this.FindY(entry.MaxMSL);
                }

                // FindY returns -9999 above 99999 ft; that value is clamped to the top row here.
                if (topY < 0)
                    topY = 0;
                int bottomY = lastHeightPx - 1; //If not specified in feet MSL, then extends to bottom
                if ((entry.LowAltitudeType & Airspace.AltitudeType.SpecifiedInFeet) != 0)
                    bottomY = this.FindY(entry.LowAltitude);

                foreach (var crossSection in entry.Intersections)
                {
                    var pair = crossSection;
                    // Normalized distances run 0 to 1024 across XMax, and the block is widened 2
                    // px left and 1 px right. With XMax 969, margin 10, entry 512 and exit 768,
                    // the block starts at x 492 with width 245.
                    int xStart = -2 + xOffsetPx + ((pair.NormalizedEntryDistance._Units * totalWidthPx) >> 10);
                    int xEnd = 1 + ((pair.NormalizedExitDistance._Units * totalWidthPx) >> 10);
                    // xEnd is capped at XMax before the margin is added back in the width.
                    if (xEnd >= totalWidthPx)
                        xEnd = totalWidthPx;
                    int width = (xOffsetPx + xEnd) - xStart;
                    int height = bottomY - topY;

                    g.FillRectangle(entry.Brush, xStart, topY, width, height);
                }
            }
        }

        private void _DrawAGLAirspace(RouteData.AirspaceQuery.AirspaceEntry entry)
        {
            // The point list is allocated once and reused for every cross-section.
            if (this._aglPoints == null)
                this._aglPoints = new List<System.Drawing.Point>(402);

            int maxIdx = this._terrainElevations.Count - 1;

            foreach (var crossSection in entry.Intersections)
            {
                var pair = crossSection;

                var normEntryDist = pair.NormalizedEntryDistance;
                // Distances are clamped to 0..1024 and mapped onto terrain column indices: 512
                // with 201 columns (maxIdx 200) gives 100.
                normEntryDist._Units = MathUtil.Clamp(normEntryDist._Units, 0, 1024);
                var normExitDist = pair.NormalizedExitDistance;
                normExitDist._Units = MathUtil.Clamp(normExitDist._Units, 0, 1024);

                int entryIdx = normEntryDist._Units * maxIdx >> 10;
                int exitIdx = normExitDist._Units * maxIdx >> 10;
                int len = exitIdx - entryIdx + 1;
                // This is a return, not a continue, so a cross-section spanning fewer than two
                // columns also ends drawing of the entry's later cross-sections.
                if (len < 2)
                    return; //early abort!

                bool isAGLAbove = entry.HighAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL;
                // A low AGL bound under 50 ft is treated as reaching the bottom of the image.
                bool isAGLBelow = entry.LowAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL && entry.LowAltitude.Feet >= 50;
                var curSampleIdx = entryIdx;

                // AGL heights are converted as thicknesses, without the MinElevation offset, and
                // subtracted from each column's terrain row to lift the edge above the ground.
                int topY_15MSL = (entry.HighAltitude.Feet * _yPixelsPerFoot._Units) >> 16;

                this._aglPoints.Clear();
                // The top edge runs left to right, along the raised terrain or flat at the MSL
                // top, and the bottom edge returns right to left, so the points form one closed
                // outline.
                if (isAGLAbove)
                {
                    for (int idx = 0; idx < len; idx++)
                    {
                        var sample = _terrainElevations[ curSampleIdx];
                        int sampX = sample.X;
                        int sampY = sample.MaxY - topY_15MSL;
                        var pt = new Point(sampX, sampY);
                        this._aglPoints.Add(pt);
                        curSampleIdx++;
                    }
                } else
                {
                    int topY_MSL = FindY(entry.MaxMSL);
                    var entrySample = _terrainElevations[entryIdx];
                    this._aglPoints.Add(new Point(entrySample.X, topY_MSL));
                    var exitSample = _terrainElevations[exitIdx];
                    this._aglPoints.Add(new Point(exitSample.X, topY_MSL));
                }

                if (isAGLBelow)
                {
                    int botY_15MSL = (entry.LowAltitude.Feet * _yPixelsPerFoot._Units) >> 16;
                    curSampleIdx = exitIdx; //backwards
                    for (int idx = len - 1; idx >= 0; idx--)
                    {
                        var sample = _terrainElevations[ curSampleIdx];
                        int sampX = sample.X;
                        int sampY = sample.MaxY - botY_15MSL;
                        var pt = new Point(sampX, sampY);
                        this._aglPoints.Add(pt);
                        curSampleIdx--;
                    }
                } else
                {
                    // Without an AGL floor, the bottom edge is the last image row.
                    int botY_MSL = this.Size.Height - 1;
                    var exitSample = _terrainElevations[exitIdx];
                    this._aglPoints.Add(new Point(exitSample.X, botY_MSL));
                    var entrySample = _terrainElevations[entryIdx];
                    this._aglPoints.Add(new Point(entrySample.X, botY_MSL));
                }

                FinalG.FillPolygon(entry.Brush, this._aglPoints.ToArray());
            }
        }

        #endregion

        #region Render Obstructions

        private void _RenderObstructions()
        {
            var obsv = this.Data.Obstructions;
            Graphics g = this.FinalG;
            System.Drawing.Point[] points = new System.Drawing.Point[2];

            iPen pen = iPens.Black;
            iPen redPen = iPens.Red_Width3;

            Altitude warnThreshold, elvThreshold;
            // The thresholds of sample 0 apply to every obstruction unless thresholds vary per
            // sample.
            Data.GetElevationThresholds(0, out elvThreshold, out warnThreshold);
            var isThresholdVariable = Data.AreThresholdsVariable;

            int left = this.LeftMarginPixels;
            int maxW = this.XMax;

            if (this.IsFullForm)
            {
                pen = iPens.Black_Width2;
                redPen = iPens.Red_Width4;
            }

            foreach (var obs in obsv.FilteredList)
            {
                var dist = obs.NormalizedDistanceFromStart;
                // Normalized distance 0..1024 becomes a pixel offset, then a sample index through
                // _samplesPerPixel; obstructions mapped outside the samples are skipped.
                int distPx = (dist._Units * maxW) >> 10;
                int x, sampleIdx;

                if(isThresholdVariable)
                {
                    sampleIdx = (distPx * _samplesPerPixel._Units) >> 16;
                    if (sampleIdx >= Data.SampleCount || sampleIdx < 0)
                        continue;
                    Data.GetElevationThresholds(sampleIdx, out elvThreshold, out warnThreshold);
                }

                x = left + distPx;

                var obstruction = obs.Obstruction;
                var top_MSL = obstruction.MSL_Max;
                var top_Y = this.FindY(top_MSL);
                // An obstruction topping the elevation threshold gets a thick red line first, and
                // the thinner black line drawn over it leaves red edges.
                bool needsRed = top_MSL > elvThreshold;

                var bottom_MSL = obs.MSL_Base;
                var bottom_Y = this.FindY(bottom_MSL);
                points[0] = new Point(x, bottom_Y);
                points[1] = new Point(x, top_Y);

                if (needsRed)
                    g.DrawLines(redPen, points);
                g.DrawLines(pen, points);
            }
        }

        #endregion

        /// <summary>
        /// The FindX overloads map distance in 1024 ft units, sample numbers, or normalized 0..1024
        /// distances to pixel columns, all offset by LeftMarginPixels.
        /// </summary>
        public int FindX(Distance distFromStart)
        {
            var f = distFromStart.Feet >> 10;
            return LeftMarginPixels + ((f * _xPixelsPerKFt._Units) >> 16);
        }

        public int FindX(int sampleNumber)
        {
            return LeftMarginPixels + ((sampleNumber * _pixelsPerSample._Units) >> 8);
        }

        /// <summary>
        /// Normalized distance from start (0 to 1024)
        /// </summary>
        public int FindX(IntegerFloats.Scalar10 normalizedDistFromStart)
        {
            return LeftMarginPixels + ((XMax * normalizedDistFromStart._Units) >> 10);
        }


        /// <summary>
        /// Altitudes above 99999 ft return -9999, at or below -9999 ft the bottom row, and the rest
        /// is clamped to 0..height-1. With height 120, minimum 0 and 0.012 px/ft (786 units), 5000
        /// ft gives 3930000 &gt;&gt; 16 = 59, so row 61.
        /// </summary>
        public int FindY(Altitude elevation)
        {
            if (elevation._Feet > 99999)
                return -9999;

            var height = this.Size.Height;
            if (elevation._Feet <= -9999)
                return height - 1;

            var elevPx = ((elevation.Feet - MinElevation.Feet) * this._yPixelsPerFoot._Units) >> 16;
            var pixel = height - elevPx;
            if (pixel >= height)
                pixel = height - 1;
            else if (pixel < 0)
                pixel = 0;

            return pixel;
        }

        /// <summary>
        /// A height difference in pixels, with no offset or clamping.
        /// </summary>
        public int FindThicknessY(Altitude thickness)
        {
            return thickness.Feet * this._yPixelsPerFoot._Units >> 16;
        }

        /// <summary>
        /// Inverse of FindY using the exact double scale: row 60 at height 120 and 0.012 px/ft
        /// gives 5000 ft above MinElevation.
        /// </summary>
        public Altitude FindAltitude(int yPos)
        {
            return Altitude.FromFeet((int)((this.Size.Height - yPos) / this._yPixelsPerFoot.Value) + MinElevation.Feet);
        }

        /// <summary>
        /// Same mapping as FindY without clamping, so results can fall above or below the image.
        /// </summary>
        public int FindY_NotClamped(Altitude elevation)
        {
            if (elevation._Feet == 214748364)
                return -9999;

            var height = this.Size.Height;
            var elevPx = ((elevation.Feet - MinElevation.Feet) * this._yPixelsPerFoot._Units) >> 16;
            return height - elevPx;
        }

        //----------------------------- Altitude Labels

        private int _AltitudeLabelWidth => iFonts.IsLayoutEnlarged ? 82 : 69;
        private int _AltitudeLabelHeight => iFonts.IsLayoutEnlarged ? 23 : 20;

        public void DrawAltitudeLabel(Altitude altitude, int y)
        {
            if (altitude.Feet <= 0)
                return;

            // Labels go on the right edge for ratings up to Medium and on the left otherwise.
            int x = SizeRating <= SizeRatingType.Medium ? Size.Width - _AltitudeLabelWidth : 0;
            var font = iFonts.IsLayoutEnlarged ? iFonts.Tahoma14Bold : iFonts.Tahoma14Bold;
            // Thousands are truncated: 12500 ft reads 12K.
            string text = (altitude.Feet / 1000).ToString() + "K";
            _DrawTextLabel(text, font, FinalImage, _altitudeLabelColor, x, y);
        }

        protected void _DrawTextLabel(string text, iFont font, Bitmap img, iColor color, int x, int y)
        {
            iFont.Drawing.DrawTextOutlined(text, font, img, color, iColors.Black, x, y, 2, 1.0f, false);
        }

        //--------------------
        private void _CalculateMinMaxElevation()
        {
            // When set, the range from the previous render is kept unchanged.
            if (this.KeepLastMinMaxElevations)
                return;

            // The top starts at MinMaxElevation and is raised only when the data's highest point
            // comes within 2700 ft of it, then to that point plus 3000 ft: a data maximum of 9000
            // with the 11000 default gives 12000.
            this.MaxElevation = this.MinMaxElevation;

            Altitude zero = Altitude.FromFeet(MaxElevation.Feet - 2700);
            if (Data.MaxElevation > zero)
                this.MaxElevation = Data.MaxElevation + Altitude.FromFeet(3000);

            this.MinElevation = Data.MinElevation;

            var rawMaxAlt = this.MaxElevation;
            var rawMinAlt = this.MinElevation;
            Altitude gridSnap = Altitude.FromFeet(1000);

            // Each bound moves 1000 ft outward and is rounded to the 1000 ft grid.
            this.MaxElevation += gridSnap;
            this.MaxElevation.Round(gridSnap);

            this.MinElevation -= gridSnap;
            this.MinElevation.Round(gridSnap);

            const int FOOT_DAMP_TILL_ADVANCE = 500;
            // A new top is taken when it grows, or when the raw top fell more than 500 ft below
            // the raw value stored at the last accepted change; otherwise the old top stays.
            // Stored 9200 then raw 8900 keeps the old top, raw 8600 takes the new one.
            if (this.MaxElevation != this.LastMaxElevation)
            {
                var diff = rawMaxAlt - this.LastMaxElevationUnRounded;
                if(this.MaxElevation > this.LastMaxElevation || diff.Feet < -FOOT_DAMP_TILL_ADVANCE)
                {
                    this.LastMaxElevationUnRounded = rawMaxAlt;
                } else
                {
                    //don't allow this, it's damping it
                    this.MaxElevation = this.LastMaxElevation;
                }
            }

            // The bottom mirrors this: it is taken when it drops, or when the raw bottom rose more
            // than 500 ft.
            if (this.MinElevation != this.LastMinElevation)
            {
                var diff = rawMinAlt - this.LastMinElevationUnRounded;
                if(this.MinElevation < this.LastMinElevation || diff.Feet > FOOT_DAMP_TILL_ADVANCE)
                {
                    this.LastMinElevationUnRounded = rawMinAlt;
                } else
                {
                    this.MinElevation = this.LastMinElevation;
                }
            }

            // The span and the Last bounds are set from the final, possibly damped, values.
            this.ElevationSpan = this.MaxElevation - this.MinElevation;
            this.LastMaxElevation = this.MaxElevation;
            this.LastMinElevation = this.MinElevation;
        }
    }
}
