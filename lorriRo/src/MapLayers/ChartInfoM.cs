/*
 * Describes one raster chart: its name, file locations, validity dates, geographic corners and
 * per-zoom-level pixel sizes, built from a line-based header file by LoadFromFile. The static
 * helpers turn chart filenames into display names and lists of legend names. After loading,
 * FindClosestZoomLevel picks the level whose pixel size best fits a screen pixel size, and
 * GetNextZoomMapScale steps from LastZoomLevel to a neighbouring level's map scale. Zoom-factor
 * arrays are shared between charts through static caches, so they must be treated as read-only.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Android.Graphics;
using System.Runtime.InteropServices;
using SkiaSharp;
using SkiaSharp.Views.Android;
namespace lorriRo.MapLayers
{
    public class ChartInfoM
    {
        /// <summary>
        /// Each chart loaded by LoadFromFile takes the current value and increments it, so keys
        /// count up from 10000 in load order.
        /// </summary>
        private static ushort s_NextUniqueKey = 10000;

        /// <summary>
        /// Factors used by every chart whose header has no zoom-factor line; one array is shared by
        /// all such charts.
        /// </summary>
        private static double[] s_DefaultZoomLevels = new double[]
        {
            0.5, 0.375, 0.27, 0.2025, 0.1215, 0.06075, 0.030375, 0.0151875,
        };

        /// <summary>
        /// Parsed zoom-factor arrays keyed by the exact trimmed header text, so charts with
        /// identical factor lines share one array instance.
        /// </summary>
        private static Dictionary<string, double[]> s_ZoomLevels = new Dictionary<string, double[]>();

        public float VisibilityRank;
        public TileLayer2.RasterMode MapMode = TileLayer2.RasterMode._None;
        public byte TypeIndex;
        public sbyte TypeValue;

        public string TypeName { get { return TileLayer2.ChartTypes[TypeIndex]; } }
        public ushort UniqueKey;
        public float LastScalingError;
        public double LastPixelScale;

        /// <summary>
        /// -1 means no zoom level has been chosen yet; GetNextZoomMapScale returns false in that
        /// state.
        /// </summary>
        public int LastZoomLevel = -1;
        public int ImageHeight;
        public int ImageWidth;
        public double MetersPerPixel;               // meters per pixel, for whatever image resolution the map started out at
        public GeoRectangle ImageGeoRectangle;
        public string NiceChartName;                //!< Copy of the chart's name (in the server database)
        public string ComboFilename;                //!< Filename without extensions
        public string CondoFolder;                  //!< Folder name of the Condo
        public String5 Version;
        public DateTime StartDate;                  // first day it's valid
        public DateTime ExpireDate;                 // last day it's valid (note: expire date now includes one day fudging)
        public Coordinate TopLeftLatLon;            // in decimal degrees
        public Coordinate BottomRightLatLon;        // in decimal degrees
        public Coordinate CenterLatLon;             // in decimal degrees
        public Coordinate1 DiagSize;                // Length of the diagonal of the chart (its bounding rectangle)
        public Coordinate CoordSize;                // BottomRightLatLon - TopLeftLatLon
        public double[] ZoomLevelFactors;
        public int[] ZoomLevelMapScales;
        /// <summary>
        /// Per zoom level, the size of one screen pixel in base units (longitude span per image
        /// pixel divided by that level's factor), rounded; the unrounded values are kept in
        /// ZoomLevelPixelSizesLgBU.
        /// </summary>
        public Coordinate1[] ZoomLevelPixelSizesLg;
        public double[] ZoomLevelPixelSizesLgBU;

        private string m_DataFilePath;
        private bool? m_isDownloaded;

        public double[][] RowBottomLatsBU;     //!< Latitude of the row's bottom side, for each row. map[LOD][rowIndex]

        public string GetDisplayName()
        {
            // Returns the text after the first underscore, or the whole name when there is none.
            var divPos = NiceChartName.IndexOf('_');
            if (divPos < 0)
                return NiceChartName;
            else
                return NiceChartName.Substring(divPos + 1);
        }

        public string DataFilePath
        {
            get
            {
                // The path is built on first access and cached, so later changes to CondoFolder or
                // ComboFilename do not change it.
                if (m_DataFilePath == null)
                {
                    var condoFolder = CondoFolder;
                    if (m_DataFilePath == null)
                        m_DataFilePath = Constants.BaseDataDir + condoFolder + ComboFilename + ".dat";
                }
                return m_DataFilePath;
            }
        }

        public bool IsDownloaded
        {
            // The first file-existence result is cached in m_isDownloaded and returned on every
            // later call without checking the disk again.
            get { return m_isDownloaded ?? (m_isDownloaded = Utilities.Paths.FileExists(DataFilePath)).Value; }
        }

        public int FindClosestZoomLevel(Coordinate1 screenPixelSizeLg)
        {
            // Relies on ZoomLevelPixelSizesLg having the same length as ZoomLevelFactors, which
            // LoadFromFile guarantees; with no levels the result is 0.
            int closestDiff = int.MaxValue;
            int closestMapIndex = 0;
            int diff = 0;

            for (int i = 0; i < ZoomLevelFactors.Length; i++)
            {
                diff = screenPixelSizeLg.BaseUnits - ZoomLevelPixelSizesLg[i].BaseUnits;
                // A level whose pixels are smaller than the screen pixel has its difference
                // doubled, so coarser levels are preferred. Example: screen 100, levels 80 and 115
                // give 20 doubled to 40 and -15 giving 15, so the 115 level wins. Ties keep the
                // earlier index.
                if (diff > 0)
                    diff <<= 1;
                var absDiff = Math.Abs(diff);
                if (absDiff < closestDiff)
                {
                    closestDiff = absDiff;
                    closestMapIndex = i;
                }
            }

            return closestMapIndex;
        }

        public void InitRowBottomCoordsForLOD(int lod, int rowCount)
        {
            // Must be called for a level before getting or adding row latitudes for it, because
            // LoadFromFile leaves each level's array null.
            RowBottomLatsBU[lod] = new double[rowCount];
        }

        public bool GetLatitudeForRowBottom(int lod, int rowIndex, out double latBU)
        {
            var arr = RowBottomLatsBU[lod];
            latBU = arr[rowIndex];
            // A stored value of exactly 0.0 counts as not yet recorded, since new arrays start at
            // zero.
            return latBU != 0.0;
        }

        public void AddLatitudeForRowBottom(int lod, int rowIndex, double latBU)
        {
            RowBottomLatsBU[lod][rowIndex] = latBU;
        }

        public bool GetNextZoomMapScale(int zoomIncrement, int currentMapScale, ref int nextScale)
        {
            if (LastZoomLevel < 0)
                return false;

            var nextZoomLevel = LastZoomLevel + zoomIncrement;
            if (nextZoomLevel < 0 || nextZoomLevel >= ZoomLevelMapScales.Length)
                return false;

            // ZoomLevelMapScales entries are zero when LoadFromFile allocates them; a positive
            // entry is used directly, otherwise the scale is derived from the factor ratio below.
            nextScale = ZoomLevelMapScales[nextZoomLevel];
            if (nextScale > 0)
                return true;

            // Scale will increase by the factor by which our zoom levels decreases.
            var chartFactor = ZoomLevelFactors[LastZoomLevel];
            var nextFactor = ZoomLevelFactors[nextZoomLevel];
            var factor = chartFactor / nextFactor;

            // Example: moving from factor 0.27 to 0.2025 gives a ratio of about 1.333, so a
            // current scale of 300000 becomes 400000, then is capped at AviationMap.MaximumScale.
            nextScale = (int)Math.Round(currentMapScale * factor);
            if (nextScale > AviationMap.MaximumScale)
                nextScale = AviationMap.MaximumScale;

            return true;
        }

        public override string ToString()
        {
            return string.Format("Chart<{0}>({1})", TypeName, NiceChartName);
        }

        public static List<string> GetLegendBaseNamesFromChartFilename(string chartFilename)
        {
            var list = new List<string>();
            string comboFilename = System.IO.Path.GetFileNameWithoutExtension(chartFilename);
            var comboName = comboFilename.ToLower();

            int chartNumber;

            // The specific enroute names are tested before the generic enrhigh_ and enrlow_
            // prefixes, because those prefixes would also match them. Each branch adds the chart's
            // own legend first, then its paired neighbour.
            if (comboName.StartsWith("enrlow_akl04"))
            {
                list.Add("EnrLow_AKL04");
                list.Add("EnrLow_AKL03");
            }
            else if (comboName.StartsWith("enrlow_akl03"))
            {
                list.Add("EnrLow_AKL03");
                list.Add("EnrLow_AKL04");
            }
            else if (comboName.StartsWith("enrlow_akl02"))
            {
                list.Add("EnrLow_AKL02");
                list.Add("EnrLow_AKL01");
            }
            else if (comboName.StartsWith("enrlow_akl01"))
            {
                list.Add("EnrLow_AKL01");
                list.Add("EnrLow_AKL02");
            }
            else if (comboName.StartsWith("enrlow_l03"))
            {
                list.Add("EnrLow_AKL03");
                list.Add("EnrLow_AKL02");
            }
            else if (comboName.StartsWith("enrlow_l35"))
            {
                list.Add("EnrLow_L35");
                list.Add("EnrLow_L36");
            }
            else if (comboName.StartsWith("enrhigh_akh01"))
            {
                list.Add("EnrHigh_AKH01");
                list.Add("EnrHigh_AKH02");
            }
            else if (comboName.StartsWith("enrhigh_akh02"))
            {
                list.Add("EnrHigh_AKH02");
                list.Add("EnrHigh_AKH01");
            }
            else if (comboName.StartsWith("enrhigh_"))
            {
                chartNumber = -1;
                // The two digits after "enrhigh_h" are read. Example: "enrhigh_h05" gives 5, which
                // is odd, so the list gets EnrHigh_H05 then EnrHigh_H06; an even 6 would pair with
                // H05. If the digits do not parse, nothing is added here.
                if (Utilities.TryParse(comboName.Substring(9, 2), ref chartNumber))
                {
                    list.Add("EnrHigh_H" + chartNumber.ToString("00"));

                    if ((chartNumber % 2) == 0)
                        list.Add("EnrHigh_H" + (chartNumber - 1).ToString("00"));
                    else
                        list.Add("EnrHigh_H" + (chartNumber + 1).ToString("00"));
                }
            }
            else if (comboName.StartsWith("enrlow_"))
            {
                chartNumber = -1;
                // Same pairing for low charts, reading the two digits after "enrlow_l":
                // "enrlow_l12" gives EnrLow_L12 then EnrLow_L11.
                if (Utilities.TryParse(comboName.Substring(8, 2), ref chartNumber))
                {
                    list.Add("EnrLow_L" + chartNumber.ToString("00"));

                    if ((chartNumber % 2) == 0)
                        list.Add("EnrLow_L" + (chartNumber - 1).ToString("00"));
                    else
                        list.Add("EnrLow_L" + (chartNumber + 1).ToString("00"));
                }
            }
            else
            {
                // Other charts use their own filename without extension, keeping its original
                // case.
                list.Add(comboFilename);
            }

            // A generic legend for the chart family is appended last, so it is the final fallback.
            // Example: "sec_x.gtj" yields ["sec_x", "Sec"].
            if (comboName.StartsWith("enrlow"))
                list.Add("EnrLow");
            else if (comboName.StartsWith("enrhigh"))
                list.Add("EnrHigh");
            else if (comboName.StartsWith("sec"))
                list.Add("Sec");
            else if (comboName.StartsWith("wac"))
                list.Add("Wac");
            else if (comboName.StartsWith("tac"))
                list.Add("Tac");
            else if (comboName.StartsWith("helo"))
                list.Add("Helo");

            return list;
        }

        public static string NiceNameFromFilename(string filename)
        {
            var comboFilename = System.IO.Path.GetFileNameWithoutExtension(filename);

            var dividerPos = comboFilename.IndexOf("_");
            // With no underscore, the input is returned unchanged, including any directory or
            // extension.
            if (dividerPos < 0)
                return filename;

            var niceName = comboFilename.Substring(0, dividerPos);
            var lowerName = niceName.ToLower();

            // Example: "sec_New_York.gtj" gives prefix "sec" and scale name "New York", so the
            // result is "Sectional: New York". Unknown prefixes keep their original case.
            var scaleName = comboFilename.Substring(dividerPos + 1).Trim().Replace("_", " ");

            switch (lowerName)
            {
                case "enrhigh":
                    niceName = "High Enr";
                    break;
                case "enrhighinset":
                    niceName = "High Enr Inset";
                    break;

                case "enrlow":
                    niceName = "Low Enr";
                    break;
                case "enrlowinset":
                    niceName = "Low Enr Inset";
                    break;

                case "sec":
                    niceName = "Sectional";
                    break;

                case "tac":
                    niceName = "TAC";
                    break;
                case "wac":
                    niceName = "WAC";
                    break;
                case "helo":
                    niceName = "HELO";
                    break;
            }

            return niceName + ": " + scaleName;
        }

        public static ChartInfoM LoadFromFile(byte typeIndex, sbyte typeValue, System.IO.FileInfo file)
        {
            string filePath = file.FullName;

            try
            {
                // An empty file yields null without logging; any exception during parsing is
                // logged and also yields null.
                if (file.Length <= 0)
                {
                    return null;
                }

                ChartInfoM chartInfo = new ChartInfoM();

                chartInfo.TypeIndex = typeIndex;
                chartInfo.TypeValue = typeValue;
                chartInfo.UniqueKey = s_NextUniqueKey++;
                // Removes the last four characters of the file name, so a three-letter extension
                // plus its dot is stripped.
                chartInfo.ComboFilename = file.Name.Substring(0, file.Name.Length - 4);
                chartInfo.CondoFolder = Utilities.Paths.GetDirectoryNameForFile(file);
                // Charts under a custom directory (either slash style) get "custom/" prefixed to
                // their folder, which then flows into DataFilePath.
                if (file.FullName.Contains(@"\custom\") || file.FullName.Contains(@"/custom/"))
                {
                    chartInfo.CondoFolder = @"custom/" + chartInfo.CondoFolder;
                }
                if (chartInfo.CondoFolder == "CompositeMaps/")
                {
                    chartInfo.CondoFolder = Constants.FolderName_StaticData + chartInfo.CondoFolder;
                }

                // The header is positional: name, image height, image width, meters per pixel,
                // then latitude/longitude pairs for the top-left, bottom-right and centre corners,
                // start date, expire date, version and an optional zoom-factor line.
                var lines = Utilities.Streams.ReadAllLines(filePath);
                chartInfo.NiceChartName = lines[0];
                chartInfo.ImageHeight = int.Parse(lines[1]);
                chartInfo.ImageWidth = int.Parse(lines[2]);
                chartInfo.MetersPerPixel = double.Parse(lines[3]);
                chartInfo.TopLeftLatLon = Coordinate.FromDegrees(double.Parse(lines[4]), double.Parse(lines[5]));
                // Positive longitudes are shifted down by a fixed base-unit amount; the same
                // adjustment is applied to all three points so they stay consistent with each
                // other.
                if (chartInfo.TopLeftLatLon.Longitude.BaseUnits > 0)
                    chartInfo.TopLeftLatLon.Longitude.BaseUnits -= 707788800;
                chartInfo.BottomRightLatLon = Coordinate.FromDegrees(double.Parse(lines[6]), double.Parse(lines[7]));
                if (chartInfo.BottomRightLatLon.Longitude.BaseUnits > 0)
                    chartInfo.BottomRightLatLon.Longitude.BaseUnits -= 707788800;
                chartInfo.CenterLatLon = Coordinate.FromDegrees(double.Parse(lines[8]), double.Parse(lines[9]));
                if (chartInfo.CenterLatLon.Longitude.BaseUnits > 0)
                    chartInfo.CenterLatLon.Longitude.BaseUnits -= 707788800;

                // diag units
                var dist = MathUtil.DistanceBetweenPoints(
                    chartInfo.TopLeftLatLon.Longitude.BaseUnits, chartInfo.TopLeftLatLon.Latitude.BaseUnits,
                    chartInfo.BottomRightLatLon.Longitude.BaseUnits, chartInfo.BottomRightLatLon.Latitude.BaseUnits);
                // The longitude span is taken after the shift above and drives the per-pixel sizes
                // computed for each zoom level below.
                var lonSpanBU = Math.Abs(chartInfo.BottomRightLatLon.Longitude.BaseUnits - chartInfo.TopLeftLatLon.Longitude.BaseUnits);
                chartInfo.DiagSize = Coordinate1.FromBaseUnits((int)Math.Round(dist));
                chartInfo.CoordSize = Coordinate.FromBaseUnits(
                    Math.Abs(chartInfo.TopLeftLatLon.Latitude.BaseUnits - chartInfo.BottomRightLatLon.Latitude.BaseUnits),
                    Math.Abs(chartInfo.TopLeftLatLon.Longitude.BaseUnits - chartInfo.BottomRightLatLon.Longitude.BaseUnits));
                chartInfo.StartDate = Utilities.ParseDate(lines[10]);
                // The expiration date includes one day of "fudging."
                chartInfo.ExpireDate = Utilities.ParseDate(lines[11]).AddDays(1);
                chartInfo.Version = new String5(lines[12]);

                // The image rectangle spans from the bottom-left corner to the top-right corner.
                var bottomLeft = new Coordinate(chartInfo.BottomRightLatLon.Latitude, chartInfo.TopLeftLatLon.Longitude);
                var topRight = new Coordinate(chartInfo.TopLeftLatLon.Latitude, chartInfo.BottomRightLatLon.Longitude);
                chartInfo.ImageGeoRectangle = new GeoRectangle(bottomLeft, topRight);

                // Zoom level described in terms of actual on-chart pixels, not tiles.
                string zoomFactorsStr = "";
                // The zoom-factor line is optional; a missing or blank line falls back to the
                // default factors.
                if (lines.Length >= 14)
                {
                    zoomFactorsStr = lines[13].Trim();
                }

                if (string.IsNullOrWhiteSpace(zoomFactorsStr))
                {
                    chartInfo.ZoomLevelFactors = s_DefaultZoomLevels;
                }
                else
                {
                    // Optimize and reuse common factors.
                    if (!s_ZoomLevels.TryGetValue(zoomFactorsStr, out chartInfo.ZoomLevelFactors))
                    {
                        // Factors are comma-separated and parsed in order; one that fails to parse
                        // throws, and the chart is dropped through the catch block.
                        string[] toks = zoomFactorsStr.Split(",".ToCharArray());
                        chartInfo.ZoomLevelFactors = new double[toks.Length];
                        int i = 0;
                        foreach (var tok in toks)
                        {
                            chartInfo.ZoomLevelFactors[i] = double.Parse(tok);
                            i++;
                        }
                        s_ZoomLevels.Add(zoomFactorsStr, chartInfo.ZoomLevelFactors);
                    }
                }
                var length = chartInfo.ZoomLevelFactors.Length;
                chartInfo.ZoomLevelMapScales = new int[length];
                chartInfo.ZoomLevelPixelSizesLg = new Coordinate1[length];
                chartInfo.ZoomLevelPixelSizesLgBU = new double[length];
                // Only the outer array is created here; InitRowBottomCoordsForLOD fills in each
                // level's row array.
                chartInfo.RowBottomLatsBU = new double[length][];
                var diagDist = MathUtil.DistanceBetweenPoints(0, 0, chartInfo.ImageWidth, chartInfo.ImageHeight);
                double rcpDiagDist = 1.0 / diagDist;
                double width = chartInfo.ImageWidth;
                double rcpWidth = 1.0 / width;
                double nmPerPixel = lonSpanBU * rcpWidth;
                for (int i = 0; i < length; i++)
                {
                    var factor = chartInfo.ZoomLevelFactors[i];
                    // Example: a 1,000,000 base-unit longitude span over a 10000-pixel-wide image
                    // gives 100 per image pixel; at factor 0.5 one screen pixel covers 200 base
                    // units.
                    var pixelSizeLg = nmPerPixel / factor;
                    chartInfo.ZoomLevelPixelSizesLgBU[i] = pixelSizeLg;
                    chartInfo.ZoomLevelPixelSizesLg[i] = Coordinate1.FromBaseUnits((int)Math.Round(pixelSizeLg));
                }

                string datFile = filePath.Replace(".gtj", ".dat");
                bool datFileExists = Utilities.Paths.FileExists(datFile);
                // A missing DAT file only logs a warning (skipped when the path contains "_gtj");
                // the chart is still returned.
                if (!datFileExists && !datFile.Contains("_gtj"))
                {
                    Log.WarnLimited("TileLayer2.LoadFromFile() - DAT file not found: {0}", datFile);
                }

                return chartInfo;
            }
            catch (Exception e)
            {
                Log.Error("LoadFromFile() - failed: {0}, {1}", filePath, e);
                return null;
            }
            finally
            {
            }
        }
    }
}
