/*
 * Writes terrain elevations into the alpha byte of each loaded tile's pixels. GenerateElevations
 * picks an elevation level of detail from the tile's geographic size and fetches a grid of samples
 * into the static s_Elevs array, which every call reuses. It then maps each pixel to a byte, 254
 * at the lowest elevation in the tile and falling toward 0 at the highest, storing the tile's
 * minimum and span on the item so the shader can decode them. Finally it marks the item so its
 * renderable is rebuilt.
 */
using System;

namespace lorriRo.MapLayers
{
    public partial class TileLayer2
    {
        public static class GenImg
        {
            /// <summary>
            /// Equals 1/258, that is 1/ImageDim.
            /// </summary>
            const double InvImageDim = 0.003875968992248062;
            const int ElevArrayDim = ImageDim;

            /// <summary>
            /// 8192 base units per elevation sample; the sample count below divides extents by it
            /// through &gt;&gt; 13.
            /// </summary>
            public const int BaseSampleSizeBU = 8192;
            public const int ElevationGridSize = 256;
            const int ElevationCoverageBU_0 = ElevationGridSize * BaseSampleSizeBU; // The starting coverage for level-of-detail 0.
            /// <summary>
            /// Shared sample grid filled by the elevation map and read by the pixel loops. Its
            /// ImageDim by ImageDim size is larger than the 256 by 256 cap applied to grids here.
            /// </summary>
            static short[,] s_Elevs = new short[ImageDim, ImageDim];

            public static int TilesGenerated = 0;


            static lorriRo.Elevations.ElevationMap[] s_ElevationsMaps = new lorriRo.Elevations.ElevationMap[6]; 
            static lorriRo.Elevations.GeoAreaArraySize s_ArraySize = new lorriRo.Elevations.GeoAreaArraySize(ImageDim, ImageDim);
            static short[,] s_KludgeElevs = new short[ImageDim, ImageDim];
            static float[,] s_Heights = new float[ImageDim, ImageDim];

            /// <summary>
            /// HasElevations is set even when _GenerateElevations returns false, so the render loop
            /// does not try the tile again until its status next enters Loading, which clears the
            /// flag.
            /// </summary>
            public static void GenerateElevations(BitmapCache.Item bci)
            {
                _GenerateElevations(bci);

                bci.HasElevations = true;
                bci._isRenderableDirty = true; // Cause graphical elements to be regenerated, including SKImage surface
            }

            public static float SlopeSensitivity = 1.0f;
            public static float DefaultBaseBrightness = 0.83f;
            public static float DefaultDarkFactor = 2.5f;
            public static float DefaultBrightFactor = 1.6f;

            const int MaxMathPowResults = 500;
            const float MathPowerIncrement = 0.002f;
            const float MathPowerIncrementInv = 1 / MathPowerIncrement;
            private static float[] s_MathPowResults = new float[MaxMathPowResults];
            static double s_LastMathPower;
            static float s_LastNumFactor2;
            public static int FastNorms;
            public static int SlowNorms;
            const int ElevArrayDimLt = ImageDim;
            const int ElevArrayDimLg = ImageDim;

            /// <summary>
            /// Writes the elevations of the tile's area into the alpha byte of each tile pixel, scaled between
            /// the area's minimum and maximum elevation.
            /// </summary>
            private static unsafe bool _GenerateElevations(BitmapCache.Item bci)
            {
                GeoRectangle iRect = bci.GeoArea;

                Coordinate1 width = iRect.GetWidth();
                Coordinate1 height = iRect.GetHeight();
                
                double xShrinkFactor = 1.0;
                double yShrinkFactor = 1.0;
                int bmpHeight = bci.Data.Height;
                int bmpWidth = bci.Data.Width;
                
                // A tile narrower than ImageDim covers only part of the nominal area, so the east
                // edge moves in; for example a 129-pixel-wide tile keeps 129/258, half the width.
                // A shorter tile likewise raises the south edge.
                if (bci.Data.Width != ImageDim)
                {
                    xShrinkFactor = bci.Data.Width * InvImageDim;
                    Coordinate1 newWidth = Coordinate1.FromBaseUnits((int)(width.BaseUnits * xShrinkFactor));
                    iRect.MaxCoordinate.Longitude = iRect.MinCoordinate.Longitude + newWidth;
                }
                if (bci.Data.Height != ImageDim)
                {
                    yShrinkFactor = bci.Data.Height * InvImageDim;
                    Coordinate1 newHeight = Coordinate1.FromBaseUnits((int)(height.BaseUnits * yShrinkFactor));
                    iRect.MinCoordinate.Latitude = iRect.MaxCoordinate.Latitude - newHeight;
                }

                // Find the level of detail that gives no more than 126 samples across the area
                int startingLod = 0;
                // For example, an area 2,000,000 base units tall gives 244 samples, which halves
                // once to 122, so level 1 is used.
                int latSamples = height.BaseUnits >> 13;
                int lonSamples = width.BaseUnits >> 13;
                int samples = Math.Max(latSamples, lonSamples);
                while (samples > 126)
                {
                    samples >>= 1;
                    startingLod++;
                }

                lorriRo.Elevations.GeoAreaArraySize arraySize = new lorriRo.Elevations.GeoAreaArraySize(ElevationGridSize, ElevationGridSize);
                short minElev;
                short maxElev;

                // At level 6 and above, no samples are fetched: the grid is zeroed at one sample
                // per 16 pixels plus one (17 for 258 pixels), and the range is fixed at 0 to 1000.
                if (startingLod >= 6 && s_Elevs != null)
                {
                    arraySize = new lorriRo.Elevations.GeoAreaArraySize(1 + (bmpHeight >> 4), 1 + (bmpWidth >> 4));
                    
                    for (int j = 0; j < arraySize.LatitudeDimension; j++)
                    for (int i = 0; i < arraySize.LongitudeDimension; i++)
                        {
                            s_Elevs[j, i] = 0;
                        }

                    minElev = 0;
                    maxElev = 1000;
                }
                else
                {
                    // The service can return a map at a different level than asked; that map is
                    // used as it is.
                    lorriRo.Elevations.ElevationMap map = lorriRo.Elevations.ElevationService.Instance.GetOrCreateMap(startingLod, false);
                    if (map.LevelOfDetail != startingLod)
                    {
                        startingLod = map.LevelOfDetail;
                    }

                    // The rectangle and grid size are passed by reference along with the shared
                    // array. A minElev of short.MaxValue is treated below as no data.
                    map.GetAreaProfileSamples_FAST(ref iRect, default(GeoRectangle), ref arraySize, ref s_Elevs, out minElev, out maxElev);
                }

                if(s_Elevs == null || minElev == short.MaxValue || arraySize.LatitudeDimension <= 0 || arraySize.LongitudeDimension <= 0)
                {
                    Log.WarnLimited("TileLayer2.GenImg() - elevations Array size Invalid?: {0}, {1}", arraySize, minElev);

                    return false;
                }

                int dataPointRows = arraySize.LatitudeDimension;
                int dataPointCols = arraySize.LongitudeDimension;
                // The grid is limited to 256 by 256 samples.
                if (dataPointCols > ElevationGridSize || dataPointRows > ElevationGridSize)
                {
                    Log.WarnLimited("TileRenderable - Elevation Samples exceed texture size!: {0}x{1}", dataPointCols, dataPointRows);
                    dataPointRows = MathUtil.Min(ElevationGridSize, dataPointRows);
                    dataPointCols = MathUtil.Min(ElevationGridSize, dataPointCols);
                }

                var td = bci.Data;
                byte* ptr = (byte*)td.PixPtr;
                ptr += 3; // Start off looking at the alpha byte of the first pixel

                // The span adds 0.4 so a flat tile does not divide by zero, and the base sits half
                // a step below the minimum. For example, min 1000 and max 3540 give a step of
                // about 10, so 1000 maps to 254, 2270 to 127 and 3540 to 0.
                float altMin = minElev;
                float altSpan = 0.4f + maxElev - altMin;
                float step = altSpan / 254f;
                float invStep = 1f / step;
                float altBase = altMin - 0.5f * step;

                bci.MinElev = altMin;
                bci.ElevSpan = altSpan;
                // The highest elevation plus 1200 feet; GetRenderable passes it to the
                // renderable's TransferImage.
                bci.MaxElevP1200 = Altitude.FromFeet(maxElev + 1200);

                if (TileLayer2.INTERPELEV)
                {
                    // Maps pixel columns and rows onto grid cells; for example 17 grid columns
                    // across 258 pixels step 16/258, about 0.062 grid columns per pixel.
                    float xRatio = ((float)(dataPointCols - 1)) / bmpWidth;
                    float yRatio = ((float)(dataPointRows - 1)) / bmpHeight;
                    ptr = (byte*)td.PixPtr;
                    ptr += 3;

                    // The outer loop counts j down while the pointer moves forward, so the first
                    // image row is built from the last grid rows. The pointer advances 4 bytes per
                    // pixel with no row padding.
                    for (int j = bmpHeight - 1; j >= 0; j--)
                    {
                        float yIncr = yRatio * j;
                        int _y0 = (int)Math.Floor(yIncr);
                        int y1 = _y0 + 1;

                        float fracY = yIncr - _y0;
                        float fracY1 = 1 - fracY;

                        // xDecimal is the position between grid columns xPos - 1 and xPos, and
                        // fracX1 is its complement. f00, f10, f03 and f13 hold the four corner
                        // samples of the current cell.
                        int xPos = 1;
                        float xDecimal = 0;
                        float fracX1 = 1;

                        short f00 = s_Elevs[_y0, 0];
                        short f10 = s_Elevs[_y0, 1];
                        short f03 = s_Elevs[y1, 0];
                        short f13 = s_Elevs[y1, 1];

                        for (int i = 0; i < bmpWidth; i++)
                        {
                            // Crossing a grid column shifts the corner pair one column east
                            // instead of reloading all four samples.
                            if (xDecimal >= 1)
                            {
                                xPos++;
                                --xDecimal;
                                ++fracX1;

                                f00 = f10;
                                f10 = s_Elevs[_y0, xPos];
                                
                                f03 = f13;
                                f13 = s_Elevs[y1, xPos];
                            }

                            // Bilinear interpolation between the four surrounding samples
                            float elevss = f00 * fracX1 * fracY1 + f10 * xDecimal * fracY1 + f03 * fracX1 * fracY + f13 * xDecimal * fracY;
                            
                            // Applies the same mapping as above; values over 255 are clamped.
                            int Ai = (int)(254.5f - (elevss - altBase) * invStep);
                            if (Ai > 255)
                                Ai = 255;

                            *ptr = (byte)Ai;
                            ptr += 4;

                            xDecimal += xRatio;
                            fracX1 -= xRatio;
                        }
                    }
                }
                else
                {
                    // Nearest-sample lookup at a fixed 60 units per alpha step: alpha = 255 -
                    // elev/60, clamped, so 3000 gives 205. This branch does not use the min/max
                    // mapping stored on the item.
                    float lonRatio = ((float)dataPointCols) / bmpWidth;
                    float latRatio = ((float)dataPointRows) / bmpHeight;

                    for (int bmpY = bmpHeight - 1; bmpY >= 0; bmpY--)
                    {
                        int dataPointRow = (int)Math.Round(latRatio * bmpY);
                        for (int bmpX = 0; bmpX < bmpWidth; bmpX++)
                        {
                            int dataPointCol = (int)Math.Round(lonRatio * bmpX);
                            short elev = s_Elevs[dataPointRow, dataPointCol];
                            int alpha = 255 - MathUtil.Clamp(elev / 60, 0, 255);
                            *ptr = (byte)alpha;
                            ptr += 4;
                        }
                    }
                }

                return true;
            }
        }
    }
}
