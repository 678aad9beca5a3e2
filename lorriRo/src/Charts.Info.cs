/*
 * Supports chart display in three parts: an out-of-process image loader, chart georeference
 * metadata and plate selection menus. OutOfProcessLoader starts a helper executable with quoted
 * arguments, polls a shared-memory metadata block until the helper reports the requested image,
 * then copies the pixels into newly allocated memory and ends the helper. Info holds a chart's
 * projection parameters, offsets and corner polygons, writes them as key:value lines and parses
 * such files back, deriving display names from the image name. Menu builds popup menus of airport
 * charts whose actions show a chart on the map through SelectChart or defer to the plate browser.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace lorriRo;

public partial class Charts
{
    public partial class GeorefPlateLayer : Map.VectorLayer, IHasOpacity
    {
        public partial class OutOfProcessLoader
        {
            /// <summary>
            /// Builds the helper's command line and returns the loaded pixels. Each call takes the
            /// next value of s_NextOopID as its request id, so a reply left in shared memory by an
            /// earlier request can be told apart. Every string argument is escaped with
            /// EscapeArgument and wrapped in double quotes, and the base condo argument is left out
            /// entirely when it is an empty string. The border colour is passed as its unsigned
            /// ARGB value, so opaque red 0xFFFF0000 becomes 4294901760 rather than a negative
            /// number.
            /// </summary>
            public static Bitmaps.Bitbank RequestOOPImage(string imageLoaderApp, string baseCondoFilename, string filename, string mmfName, bool nightMode, bool invertColors, int borderWidth, System.Drawing.Color borderColor)
            {
                string id = s_NextOopID.ToString();
                s_NextOopID++;
                string q = "\"";
                string parameters = " -id=" + q + id + q + " -mmfName=" + q + EscapeArgument(mmfName) + q + (baseCondoFilename != "" ? " -baseCondoFilename=" + q + EscapeArgument(baseCondoFilename) + q : "") + " -filename=" + q + EscapeArgument(filename) + q + " -nightmode=" + nightMode.ToString() + " -invert=" + invertColors.ToString() + " -borderWidth=" + borderWidth.ToString() + " -borderColor=" + ((uint)borderColor.ToArgb()).ToString();
                return RequestOOPImage(imageLoaderApp, parameters, filename, id, mmfName);
            }

            static string EscapeArgument(string value)
            {
                // Null or empty values pass through unchanged; the caller still surrounds them
                // with quotes.
                if (string.IsNullOrEmpty(value))
                    return value;
                // Each double quote gets the run of backslashes before it doubled plus one more
                // backslash, so the receiving process reads those backslashes literally and the
                // quote as a character: x"y becomes x\"y, and a\"b becomes a\\\"b.
                value = System.Text.RegularExpressions.Regex.Replace(value, @"(\\*)""", @"$1$1\""");
                // Trailing backslashes are doubled because the caller appends a closing quote;
                // without this C:\dir\ would end in \" and that quote would be read as part of the
                // value instead of closing it.
                return System.Text.RegularExpressions.Regex.Replace(value, @"(\\+)$", @"$1$1");
            }

            /// <summary>
            /// Blocking handshake with the helper process: the helper is started without a window,
            /// then this thread waits for it to publish metadata, allocates a buffer sized from
            /// that metadata and copies the image out of a second shared-memory block. Both block
            /// names come from mmfName with META or IMAGE appended, so the helper must use the same
            /// suffixes.
            /// </summary>
            static Bitmaps.Bitbank RequestOOPImage(string imageLoaderApp, string parameters, string filename, string id, string mmfName)
            {
                var startInfo = new System.Diagnostics.ProcessStartInfo { FileName = imageLoaderApp, Arguments = parameters, UseShellExecute = false, CreateNoWindow = true };
                System.Diagnostics.Process process = System.Diagnostics.Process.Start(startInfo);
                // Elapsed time is a difference of TickCount values, which stays correct when the
                // counter wraps because int subtraction wraps as well.
                int startTicks = System.Environment.TickCount;
                int elapsedMS = 0;
                bool done = false;
                string s;
                ImageMetaData info = new ImageMetaData();
                string metaName = mmfName + "META";
                // Polls every 100 ms for up to about 5 seconds. Metadata is accepted only when
                // both the id and the file name match this request; any other content, including a
                // reply for an earlier request under the same block name, keeps the loop waiting.
                while (elapsedMS < 5000 && !done)
                {
                    Utilities.ThreadSleep(100);
                    MMF.ReadSharedData(metaName, out s);
                    if (s.Length > 0)
                    {
                        // FromString ignores a string without exactly six fields and leaves info
                        // as it was, so the match test below keeps failing and polling continues.
                        info.FromString(s);
                        done = info.ID == id && info.Name == filename;
                    }
                    elapsedMS = System.Environment.TickCount - startTicks;
                }

                // After about 5 seconds without a matching reply the load fails with a generic
                // exception and no buffer is allocated.
                if (!done)
                    throw new System.Exception("Error Loading File");

                Bitmaps.Bitbank result = new Bitmaps.Bitbank();
                result.BitsPerPixel = info.BitsPerPixel;
                result.Height = info.Height;
                result.Width = info.Width;
                result.Pitch = info.Pitch;
                // The byte count is rows times pitch: 1000 rows at a pitch of 4000 bytes give
                // 4,000,000 bytes.
                int rsize = result.Height * result.Pitch;
                // At least 2,097,152 bytes are reserved: the 4,000,000-byte example gets exactly
                // its size, while 500 rows at a pitch of 1000 still get the 2,097,152 minimum.
                // Only rsize bytes are copied in below.
                result.pBits = Platform.MemoryManager.VirtualAllocAndLockWrap(System.Math.Max(rsize, 2097152), "OOPLoader");
                // Copies exactly rsize bytes from the IMAGE block into the new buffer, which the
                // returned Bitbank points to through pBits.
                MMF.ReadSharedData(mmfName + "IMAGE", result.pBits, rsize);
                // The helper is ended once its image has been copied; a failure to kill it, for
                // example because it has already exited, is swallowed so the loaded image is still
                // returned.
                try
                {
                    process.Kill();
                }
                catch
                {
                }

                return result;
            }

            /// <summary>
            /// Parsed form of the helper's metadata string: six fields separated by '~', in the
            /// order id, name, pitch, width, height, bits per pixel.
            /// </summary>
            public struct ImageMetaData
            {
                public string ID;
                public string Name;
                public int Pitch;
                public int Width;
                public int Height;
                public int BitsPerPixel;
                public void FromString(string s)
                {
                    // Any other field count leaves every field as it was. A non-numeric value in
                    // one of the four number fields makes int.Parse throw, which leaves the
                    // polling loop in RequestOOPImage.
                    string[] list = s.Split("~".ToCharArray());
                    if (list.Length == 6)
                    {
                        ID = list[0];
                        Name = list[1];
                        Pitch = int.Parse(list[2]);
                        Width = int.Parse(list[3]);
                        Height = int.Parse(list[4]);
                        BitsPerPixel = int.Parse(list[5]);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Georeference description of one chart image: projection parameters (central meridian, origin
    /// latitude and two standard parallels, held in radians), pixel scale, insertion offsets, an
    /// image corner polygon and a mapped-area polygon, plus display names, version and validity
    /// dates. Instances come from LoadFromFile_Text, apart from Default.
    /// </summary>
    public class Info
    {
        /// <summary>
        /// Built-in sample chart created by the static constructor and marked with IsValid false.
        /// </summary>
        public static Info Default;
        public NavDB.StaticString ImageName;
        public int ImageHeight;
        public int ImageWidth;
        public Coordinate1 CentralMeridian;
        public Coordinate1 OriginLat;
        public Coordinate1 StandardParallel1;
        public Coordinate1 StandardParallel2;
        /// <summary>
        /// Metres per pixel along each image axis; Default stores a negative Y scale.
        /// </summary>
        public double MetersPerPixelX;
        public double MetersPerPixelY;
        /// <summary>
        /// Insertion offsets are kept both as a double and as a rounded int; change them through
        /// SetEastInsertion and SetNorthInsertion so the two copies stay in step.
        /// </summary>
        public double EastInsertion;
        public int EastInsertionI;
        public double NorthInsertion;
        public int NorthInsertionI;
        /// <summary>
        /// ImageGeoPoly bounds the whole image; MappedAreaGeoPoly is the charted region and, when
        /// no mapped area is given, is the same object as ImageGeoPoly.
        /// </summary>
        public GeoPoly ImageGeoPoly;
        public GeoPoly MappedAreaGeoPoly;
        public NavDB.StaticString TileBaseFilename;
        public NavDB.StaticString NiceImageName;
        public NavDB.StaticString NiceChartName;
        /// <summary>
        /// Sequential key from s_NextUniqueKey: Default takes 10000 and each file load takes the
        /// next number.
        /// </summary>
        public int UniqueKey;
        public int Version;
        public System.DateTime StartDate;
        public System.DateTime ExpireDate;
        public Info LinkedChart;
        /// <summary>
        /// The loader allocates these arrays with one point per ImageGeoPoly corner; Default has
        /// four.
        /// </summary>
        public System.Drawing.Point[] ImageAreaOffsetPoints;
        public System.Drawing.Point[] LastRenderImagePoints;
        public int AllChartsHash;
        public bool IsVisible;

        static int s_NextUniqueKey;

        /// <summary>
        /// Runs before Info is first used: seeds the key counter and builds Default with one
        /// four-corner polygon shared by both polygon fields and a validity window from three days
        /// before to three days after the time of initialisation. Default.UniqueKey becomes 10000,
        /// so the first loaded chart gets 10001.
        /// </summary>
        static Info()
        {
            s_NextUniqueKey = 10000;
            var poly = new GeoPoly(new System.Collections.Generic.List<Coordinate> { Coordinate.FromDegrees(36.196, -103.216), Coordinate.FromDegrees(36.219, -94.770), Coordinate.FromDegrees(33.855, -94.883), Coordinate.FromDegrees(33.833, -103.084) });
            Default = new Info { CentralMeridian = Coordinate1.FromRadians(-1.7221), EastInsertion = -408348.3, EastInsertionI = -408348, ExpireDate = Time.Now + System.TimeSpan.FromDays(3), ImageAreaOffsetPoints = new System.Drawing.Point[4], ImageGeoPoly = poly, ImageHeight = 4121, ImageName = NavDB.StaticString.Create("Dallas-Ft Worth 90 North.tif"), ImageWidth = 11923, IsVisible = false, LastRenderImagePoints = new System.Drawing.Point[4], MappedAreaGeoPoly = poly, MetersPerPixelX = 63.614, MetersPerPixelY = -63.614, NiceChartName = NavDB.StaticString.Create("Dallas-Ft Worth"), NiceImageName = NavDB.StaticString.Create("Dallas-Ft Worth(North)"), NorthInsertion = 252914.3, NorthInsertionI = 252914, OriginLat = Coordinate1.FromRadians(0.59341), StandardParallel1 = Coordinate1.FromRadians(0.674861), StandardParallel2 = Coordinate1.FromRadians(0.581776), StartDate = Time.Now - System.TimeSpan.FromDays(3), TileBaseFilename = NavDB.StaticString.Create("Dallas-Ft_Worth_North"), UniqueKey = s_NextUniqueKey++, Version = 90, IsValid = false };
        }

        /// <summary>
        /// Updates both forms of the east offset only when the value differs. Math.Round uses
        /// banker's rounding, so -408348.3 gives -408348, and a value exactly at .5 goes to the
        /// even integer, e.g. 2.5 gives 2.
        /// </summary>
        public void SetEastInsertion(double eastInsertion)
        {
            if (EastInsertion != eastInsertion)
            {
                EastInsertion = eastInsertion;
                EastInsertionI = (int)System.Math.Round(eastInsertion);
            }
        }

        /// <summary>
        /// Works like SetEastInsertion for the north offset: 252914.3 stores 252914 as the integer
        /// copy.
        /// </summary>
        public void SetNorthInsertion(double northInsertion)
        {
            if (NorthInsertion != northInsertion)
            {
                NorthInsertion = northInsertion;
                NorthInsertionI = (int)System.Math.Round(northInsertion);
            }
        }
        /// <summary>
        /// Creates or overwrites the file with the SerializeToText output; WriteLine adds one more
        /// line break after the text's own trailing one, and the loader drops that empty line.
        /// </summary>
        public void SaveToFile_Text(string filename)
        {
            var fs = new System.IO.FileStream(filename, System.IO.FileMode.Create);
            var sw = new System.IO.StreamWriter(fs);
            sw.WriteLine(SerializeToText());
            sw.Close();
            fs.Close();
        }
        public override string ToString()
        {
            return SerializeToText();
        }

        /// <summary>
        /// Writes one key:value line per property, with angles in radians. LoadFromFile_Text reads
        /// the same keys case-insensitively, but it keeps only lines with exactly one colon, so a
        /// value that itself contains a colon is not read back.
        /// </summary>
        public string SerializeToText()
        {
            var result = new System.Text.StringBuilder();
            result.AppendLine("ImageName:" + (string)ImageName);
            result.AppendLine("ImageHeight:" + ImageHeight.ToString());
            result.AppendLine("ImageWidth:" + ImageWidth.ToString());
            result.AppendLine("MetersPerPixelX:" + MetersPerPixelX.ToString());
            result.AppendLine("MetersPerPixelY:" + MetersPerPixelY.ToString());
            result.AppendLine("EastInsertion:" + EastInsertion.ToString());
            result.AppendLine("NorthInsertion:" + NorthInsertion.ToString());
            result.AppendLine("CentralMeridian:" + CentralMeridian.Radians.ToString());
            result.AppendLine("OriginLat:" + OriginLat.Radians.ToString());
            result.AppendLine("StandardParallel1:" + StandardParallel1.Radians.ToString());
            result.AppendLine("StandardParallel2:" + StandardParallel2.Radians.ToString());
            // LoadFromFile_Text has no case for MinCoord or MaxCoord; it takes the image polygon
            // from the Corner lines or from MinLat, MaxLat, MinLon and MaxLon.
            result.AppendLine("MinCoord:" + ImageGeoPoly.GeoMbr.MinCoordinate.ToString());
            result.AppendLine("MaxCoord:" + ImageGeoPoly.GeoMbr.MaxCoordinate.ToString());
            // Dates use a long written format, formatted through CurrentState.DateTimeFormatter
            // and read back with Utilities.ParseDate.
            result.AppendLine("StartDate:" + StartDate.ToString("dddd, MMMM dd, yyyy", CurrentState.DateTimeFormatter));
            result.AppendLine("ExpireDate:" + ExpireDate.ToString("dddd, MMMM dd, yyyy", CurrentState.DateTimeFormatter));
            result.AppendLine("Version:" + Version.ToString());

            // Exactly four corner lines are written, so ImageGeoPoly must have at least four
            // coordinates or the indexing throws.
            result.AppendLine("Corner1: " + ImageGeoPoly.Coords[0].ToString());
            result.AppendLine("Corner2: " + ImageGeoPoly.Coords[1].ToString());
            result.AppendLine("Corner3: " + ImageGeoPoly.Coords[2].ToString());
            result.AppendLine("Corner4: " + ImageGeoPoly.Coords[3].ToString());
            // Each mapped-area vertex becomes its own MappedArea line holding latitude,longitude
            // in radians; the loader appends them in file order to rebuild the polygon.
            if (MappedAreaGeoPoly != null)
            {
                foreach (Coordinate co in MappedAreaGeoPoly.Coords)
                {
                    result.AppendLine("MappedArea: " + co.Latitude.Radians.ToString() + "," + co.Longitude.Radians.ToString());
                }
            }

            return result.ToString();
        }
        /// <summary>
        /// Parses a text file in the key:value form that SaveToFile_Text writes. Keys match
        /// case-insensitively, unknown keys are ignored and missing keys keep their defaults. The
        /// image polygon comes from the corner lines when Corner1 is valid, otherwise from the
        /// latitude and longitude bounds, and the display names are derived from ImageName. Each
        /// call takes a new UniqueKey.
        /// </summary>
        public static Info LoadFromFile_Text(string filename)
        {
            string s = null;
            var info = new Info();
            var fi = new System.IO.FileInfo(filename);
            // The tile base name is the file name without its last extension:
            // Dallas-Ft_Worth_North.txt gives Dallas-Ft_Worth_North. A dot at index 0 or 1 is
            // kept, so .txt or a.txt stays whole.
            string tileBase = fi.Name;
            int i = tileBase.LastIndexOf('.');
            if (i > 1)
            {
                tileBase = tileBase.Substring(0, i);
            }
            info.TileBaseFilename = NavDB.StaticString.Create(tileBase);

            System.IO.FileStream fs = System.IO.File.Open(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
            try
            {
                // The whole file is read and decoded as ASCII in one pass; Convert.ToInt32 throws
                // for a file longer than int.MaxValue bytes, and the spare byte in the buffer is
                // not decoded.
                int length = System.Convert.ToInt32(fs.Length);
                var bytes = new byte[length + 1];
                fs.Read(bytes, 0, length);
                s = System.Text.Encoding.ASCII.GetString(bytes, 0, length);
            }
            finally
            {
                fs.Close();
            }

            double minLat = 0.0, minLon = 0.0, maxLat = 0.0, maxLon = 0.0;
            Coordinate mapCorner1 = Coordinate.Null, mapCorner2 = Coordinate.Null, mapCorner3 = Coordinate.Null, mapCorner4 = Coordinate.Null;
            List<Coordinate> mappedArea = new List<Coordinate>();
            // Splitting on both carriage return and line feed turns each CRLF into an empty piece,
            // which the filter drops along with blank lines.
            foreach (string entry in s.Split("\r\n".ToCharArray()).Where(l => !string.IsNullOrEmpty(l)))
            {
                string[] pair = entry.Split(':');
                // An upper bound of 1 means exactly two parts, so lines with no colon or with more
                // than one colon are skipped silently.
                if (pair.GetUpperBound(0) == 1)
                {
                    string key = pair[0].ToLower();
                    string value = pair[1];
                    switch (key)
                    {
                        case "imagename":
                            info.ImageName = NavDB.StaticString.Create(value);
                            break;
                        case "imageheight":
                            info.ImageHeight = System.Convert.ToInt32(value);
                            break;
                        case "imagewidth":
                            info.ImageWidth = System.Convert.ToInt32(value);
                            break;
                        case "metersperpixelx":
                            info.MetersPerPixelX = Utilities.ParseDouble(value, null);
                            break;
                        case "metersperpixely":
                            info.MetersPerPixelY = Utilities.ParseDouble(value, null);
                            break;
                        case "eastinsertion":
                            info.SetEastInsertion(Utilities.ParseDouble(value, null));
                            break;
                        case "northinsertion":
                            info.SetNorthInsertion(Utilities.ParseDouble(value, null));
                            break;
                        case "centralmeridian":
                            info.CentralMeridian = Coordinate1.FromRadians(Utilities.ParseDouble(value, null));
                            break;
                        case "originlat":
                            info.OriginLat = Coordinate1.FromRadians(Utilities.ParseDouble(value, null));
                            break;
                        case "standardparallel1":
                            info.StandardParallel1 = Coordinate1.FromRadians(Utilities.ParseDouble(value, null));
                            break;
                        case "standardparallel2":
                            info.StandardParallel2 = Coordinate1.FromRadians(Utilities.ParseDouble(value, null));
                            break;
                        // Bounds are in radians, default to 0.0 and are used only when no valid
                        // Corner1 is present.
                        case "minlat":
                            minLat = Utilities.ParseDouble(value, null);
                            break;
                        case "maxlat":
                            maxLat = Utilities.ParseDouble(value, null);
                            break;
                        case "minlon":
                            minLon = Utilities.ParseDouble(value, null);
                            break;
                        case "maxlon":
                            maxLon = Utilities.ParseDouble(value, null);
                            break;
                        case "startdate":
                            info.StartDate = Utilities.ParseDate(value, null);
                            break;
                        case "expiredate":
                            info.ExpireDate = Utilities.ParseDate(value, null);
                            break;
                        case "version":
                            info.Version = int.Parse(value);
                            break;
                        // optional map values
                        case "corner1":
                            mapCorner1 = Coordinate.FromRadiansString(value);
                            break;
                        case "corner2":
                            mapCorner2 = Coordinate.FromRadiansString(value);
                            break;
                        case "corner3":
                            mapCorner3 = Coordinate.FromRadiansString(value);
                            break;
                        case "corner4":
                            mapCorner4 = Coordinate.FromRadiansString(value);
                            break;
                        // optional mapped area polygon values
                        case "mappedarea":
                            mappedArea.Add(Coordinate.FromRadiansString(value));
                            break;
                    }
                }
            }

            // Handle map coordinates
            if (mapCorner1.IsValid)
            {
                // use mapped corners
                var list = new List<Coordinate>(new Coordinate[] { mapCorner1, mapCorner2, mapCorner3, mapCorner4 });
                // Only Corner1 decides this branch; any other corner missing from the file stays
                // Coordinate.Null inside the four-point polygon.
                info.ImageGeoPoly = new GeoPoly(list);
            }
            else
            {
                // Without corners the polygon is the latitude/longitude rectangle, listed
                // bottom-left, bottom-right, top-right, top-left. With no bounds in the file all
                // four points are 0,0.
                Coordinate bottomLeft = Coordinate.FromRadians(minLat, minLon);
                Coordinate topRight = Coordinate.FromRadians(maxLat, maxLon);
                var area = new GeoRectangle(bottomLeft, topRight);

                // Create poly from mbr
                var coords = new List<Coordinate>();
                coords.Add(area.BottomLeftPoint);
                coords.Add(area.BottomRightPoint);
                coords.Add(area.TopRightPoint);
                coords.Add(area.TopLeftPoint);
                info.ImageGeoPoly = new GeoPoly(coords);
            }
            if (mappedArea.Count > 0)
            {
                // use mapped corners
                info.MappedAreaGeoPoly = new GeoPoly(mappedArea);
            }
            else
            {
                // Both fields then point at one GeoPoly, so a change to its coordinates is seen
                // through both.
                info.MappedAreaGeoPoly = info.ImageGeoPoly;
            }

            // One scratch point per image corner, which is four in both branches above.
            info.ImageAreaOffsetPoints = new System.Drawing.Point[info.ImageGeoPoly.Coords.Length];
            info.LastRenderImagePoints = new System.Drawing.Point[info.ImageGeoPoly.Coords.Length];
            string niceName = (string)info.ImageName;
            // Name derivation for .tif images, traced on Dallas-Ft Worth 90 North.tif: the
            // extension is removed, digits from the sixth character on are dropped to leave
            // Dallas-Ft Worth  North with two spaces, the chart name becomes Dallas-Ft Worth and
            // the image name becomes Dallas-Ft Worth (North).
            if (niceName.ToLower().Contains(".tif"))
            {
                // Only the all-lowercase and all-uppercase extensions are removed, although the
                // test above ignores case.
                niceName = niceName.Replace(".tif", "");
                niceName = niceName.Replace(".TIF", "");

                string withoutEdition = "";
                int position = 0;
                foreach (char cr in niceName)
                {
                    position++;
                    string es = cr.ToString();
                    // Digits among the first five characters survive, so a name starting with a
                    // number keeps it; any later digit, such as an edition number, is removed
                    // wherever it appears.
                    if (position >= 6 && (es == "0" || es == "1" || es == "2" || es == "3" || es == "4" || es == "5" || es == "6" || es == "7" || es == "8" || es == "9"))
                    {
                        // skip numbers after the first 5 characters
                    }
                    else
                    {
                        withoutEdition += es;
                    }
                }
                niceName = withoutEdition;
                // For a directional suffix the chart name drops the direction, and the image name
                // wraps the direction in parentheses.
                if (niceName.EndsWith(" North") || niceName.EndsWith(" South") || niceName.EndsWith(" East") || niceName.EndsWith(" West"))
                {
                    info.NiceChartName = NavDB.StaticString.Create(niceName.Trim().Replace(" North", "").Replace(" South", "").Replace(" East", "").Replace(" West", "").Trim());
                    // The opening parenthesis replaces the double space left where the edition
                    // digits were removed; the closing one is always appended.
                    niceName = niceName.Replace("  ", " (");
                    niceName = niceName + ")";
                }
                else if (niceName.Trim().EndsWith(" TAC"))
                {
                    // For TAC names the suffix is removed and both names get the same text.
                    niceName = niceName.Replace(" TAC", "").Trim();
                    info.NiceChartName = NavDB.StaticString.Create(niceName);
                }
                else
                {
                    info.NiceChartName = NavDB.StaticString.Create(niceName.Trim());
                }
                // Strings.Trim from Microsoft.VisualBasic removes only space characters from both
                // ends.
                info.NiceImageName = NavDB.StaticString.Create(Microsoft.VisualBasic.Strings.Trim(niceName));
            }
            else if (niceName.ToLower().StartsWith("enr") & niceName.ToLower().EndsWith(".bmp"))
            {
                niceName = niceName.Replace(".bmp", "");
                niceName = niceName.Replace(".BMP", "");
                // Resources_7\ENR_L5_NM.bmp
                niceName = niceName.Replace("ENR_L", "L-");
                // After ENR_L became L- above, ENR_L5_NM.bmp gives L-5_NM; ENR_AKL names do not
                // contain ENR_L, so they get the Alaska L- prefix here instead.
                niceName = niceName.Replace("ENR_AKL", "Alaska L-");
                info.NiceChartName = NavDB.StaticString.Create(niceName.Trim());
                info.NiceImageName = NavDB.StaticString.Create(Microsoft.VisualBasic.Strings.Trim(niceName));
            }
            else
            {
                // Resources_7\ENR_H1_GC.png
                info.NiceChartName = NavDB.StaticString.Create(niceName.Replace(".png", ""));
                // Any other image keeps its name with only .png removed, e.g. ENR_H1_GC.png gives
                // ENR_H1_GC, and both names share one StaticString.
                info.NiceImageName = info.NiceChartName;
            }

            // Keys continue after Default's 10000 and rise by one for each file loaded.
            info.UniqueKey = s_NextUniqueKey++;

            return info;
        }
        /// <summary>
        /// Loaded charts start valid; Default is created with false.
        /// </summary>
        public bool IsValid = true;
    }

    public partial class Menu
    {
        /// <summary>
        /// Airport of the latest plates menu, recorded by AddMorePlatesOptions so handlers run when
        /// an item is picked can read it.
        /// </summary>
        public static Airport.Header ContextAirport;
        /// <summary>
        /// Flight-plan waypoint that AddSubMenuItem checks in auto-load mode; while it is null no
        /// submenu entry is added there.
        /// </summary>
        public static Waypoint ContextAirportWP;
        static CondoFile.TextFileIndex _legendsFile;

        /// <summary>
        /// Shows a popup with one entry per chart in plateList, or runs the item action straight
        /// away when the list offers only one real choice. The action is SelectChart when the plate
        /// browser is off, SelectChartLoad when auto-loading through the browser and
        /// SelectChartBrowse otherwise. An empty plateList does nothing.
        /// </summary>
        public static void SelectFromPlateList(string headerText, Airport.Header apt, Type chartType, FileSet currentChart, bool isPinnedList, ChartList plateList, bool includePlateHistory = false, bool showPlateBrowser = true, bool autoLoad = false)
        {
            var popup = new PopupMenu(headerText, Coordinate.Null, Platform.Instance.MousePosition, null);
            Action<Coordinate, System.Drawing.Point, ChartSelection> mi_action = SelectChart;
            if (showPlateBrowser)
            {
                if (autoLoad)
                {
                    mi_action = SelectChartLoad;
                }
                else
                {
                    mi_action = SelectChartBrowse;
                }
            }

            // Without an explicit current chart, the active layer's chart is the one highlighted.
            if (currentChart == null)
                currentChart = Charts.Controller.ActiveLayer != null ? Charts.Controller.ActiveLayer.CurrentChart : null;

            // Number of entries that still count as a single choice: one chart entry, raised to
            // two when the Select from Map entry is added.
            int ignoreLastItemsCount = 1;
            if (plateList.Count > 0)
            {
                foreach (var f in plateList)
                {
                    // Pinned lists use a two-line label: airport code and chart class with Loaded
                    // or Pinned status, then the chart name with an asterisk for approaches
                    // lacking georeference data. The map entry and highlighting are skipped for
                    // them.
                    if (isPinnedList)
                    {
                        bool isPinned = f.IsPinned;
                        bool isLoaded = f.IsPinned && (CurrentState.FlightPlan.GetLoadedPlateProcedure(f) != null);
                        string txt = f.AirportCode + " - " + f.ChartClassName + (isPinned ? (isLoaded ? " (Loaded)" : " (Pinned)") : "") + "\n";
                        string noGeorefMark = f.IsApproach && (f.HasGeorefInfo == false) ? "*" : "";
                        var selection = new ChartSelection { Airport = apt, ChartType = chartType, Chart = f };
                        popup.AddItem(txt + f.NiceName + noGeorefMark, GetChartMenuIcon(f), selection, mi_action);
                        continue;
                    }

                    // Added once, before the first chart, when auto-loading through the browser.
                    // Its selection has no Chart, so SelectChartLoad opens the browser without a
                    // preselected plate.
                    if (showPlateBrowser && autoLoad && popup.MenuItemsCount == 0)
                    {
                        ignoreLastItemsCount = 2;
                        var selection = new ChartSelection { Airport = apt, ChartType = chartType  };
                        popup.AddItem("Select from Map...", GetChartMenuIcon(f), selection, mi_action);
                        popup.HighlightLastItem();
                    }

                    var sel = new ChartSelection { Airport = apt, ChartType = chartType, Chart = f };
                    popup.AddItem(f.NiceName, GetChartMenuIcon(f), sel, mi_action);
                    // Highlights the current chart or, when there is none, any pinned chart whose
                    // procedure is loaded in the flight plan; several items can qualify.
                    if (f == currentChart || (currentChart == null && f.IsPinned && CurrentState.FlightPlan.GetLoadedPlateProcedure(f) != null))
                        popup.HighlightLastItem();
                }

                // Example: a non-pinned list with one chart gives one item, 1 <= 1, so that chart
                // is selected directly; with auto-load it gives the map entry plus the chart, 2 <=
                // 2, with the same result. Two charts without auto-load give 2 > 1 and the popup
                // is shown.
                if (popup.MenuItemsCount == 0)
                    return;
                else if (popup.MenuItemsCount <= ignoreLastItemsCount && plateList.Count > 0)
                {
                    // We didn't dynamically add any items to the menu, so autoload the first one
                    var selection = new ChartSelection { Airport = plateList[0].Airport, ChartType = plateList[0].ChartType, Chart = plateList[0]};
                    // The first chart's own airport and type are used here, not the apt and
                    // chartType arguments, and the position passed is that airport's location.
                    mi_action(plateList[0].Airport.Location, Platform.Instance.MousePosition, selection);
                    return;
                }
                popup.Show();
            }
        }

        /// <summary>
        /// Lists recently viewed charts from the application history. Only FileSet entries are
        /// kept, and only diagrams without an IFR license. The list is reversed so the last history
        /// entries come first, and choosing one calls ShowPlate.
        /// </summary>
        static void _SelectFromRecentPlates(Coordinate coord, System.Drawing.Point mouseLoc, FileSet currentChart)
        {
            var popup = new PopupMenu("Select Recent Plate", Coordinate.Null, Platform.Instance.MousePosition, null);
            var histList = new List<lorriRo.Data.IHistoryItem>();
            bool includeIFRPlates = lorriRo.Licensing.License.Instance.IncludesIFR;
            bool aboutToShow = false;
            foreach (var hist in CurrentState.App.HistoryItems)
            {
                var cc = hist as FileSet;
                if (cc != null)
                {
                    if (includeIFRPlates || cc.IsDiagram)
                        histList.Add(hist);
                }
            }
            histList.Reverse();
            // The bound is inclusive, so up to 31 entries are shown: with 50 items i runs 0 to 30;
            // with none, Min gives -1 and the loop body never runs.
            for (int i = 0; i <= System.Math.Min(30, histList.Count - 1); i++)
            {
                var hist = histList[i];
                var entry = "";
                var f = (FileSet)hist;
                string txt = f.AirportCode + " - " + f.ChartClassName + "\n";
                string noGeorefMark = f.IsApproach && (f.HasGeorefInfo == false) ? "*" : "";
                entry = txt + f.NiceName + noGeorefMark;
                popup.AddItem(entry, GetChartMenuIcon(f), f, ShowPlate);
                aboutToShow = true;
            }
            // With nothing listed a modal message is shown instead of an empty popup.
            if (aboutToShow == false)
            {
                iMessageBox.ShowModal(CurrentState.AppForm, "There are no recently viewed charts", "None Found", iMessageBox.Buttons.OK);
            }
            else
            {
                popup.Show();
            }
        }

        /// <summary>
        /// Raised by SelectChart after a chart has been put on the map, with that chart as
        /// argument.
        /// </summary>
        public static event System.Action<Charts.FileSet> ChartSelected;

        /// <summary>
        /// Defers opening the plate browser to the next tick, passing the selected airport, type
        /// and chart, where the chart is null for the Select from Map entry.
        /// </summary>
        public static void SelectChartLoad(Coordinate coord, System.Drawing.Point mouseLoc, ChartSelection selection)
        {
            Platform.Instance.ExecuteOnNextTick(() =>
            {
                UI.Instance.ShowPlateBrowser(selection.Airport, selection.ChartType, selection.Chart, true, true);
            });
        }

        /// <summary>
        /// Handles only route paths that are loaded procedures, opening the browser on that
        /// procedure's plate on the next tick; other paths are ignored.
        /// </summary>
        public static void SelectChartEdit(Coordinate coord, System.Drawing.Point mouseLoc, IRoutePath path)
        {
            var lp = path as ArincDB.ILoadedProcedure;
            if (lp != null)
            {
                var chart = lp.Plate;
                Platform.Instance.ExecuteOnNextTick(() =>
                {
                    UI.Instance.ShowPlateBrowser(chart.Airport, chart.ChartType, chart, false, true);
                });
            }
        }

        /// <summary>
        /// Forwards unchanged to SelectChart, so picking an item in browse mode shows the chart on
        /// the map.
        /// </summary>
        public static void SelectChartBrowse(Coordinate coord, System.Drawing.Point mouseLoc, ChartSelection selection)
        {
            SelectChart(coord, mouseLoc, selection);
        }
        /// <summary>
        /// Wraps a bare chart in a ChartSelection using the chart's own airport and type; a null
        /// chart is ignored.
        /// </summary>
        public static void SelectChart(Coordinate coord, System.Drawing.Point mouseLoc, FileSet chart)
        {
            if (chart == null)
                return;
            var selection = new ChartSelection { Airport = chart.Airport, ChartType = chart.ChartType, Chart = chart };
            SelectChart(coord, mouseLoc, selection);
        }

        /// <summary>
        /// Does nothing unless the plate overlay exists. A selection without a chart clears the
        /// overlay; otherwise the map centres on the airport only while the flight plan form is
        /// shown, switches to chart mode and then raises ChartSelected. Both cases flag the map as
        /// changed.
        /// </summary>
        public static void SelectChart(Coordinate coord, System.Drawing.Point mouseLoc, ChartSelection selection)
        {
            var chart = selection.Chart;
            var popup = Charts.Controller.PlateOverlay;
            if (popup != null)
            {
                if (chart == null)
                {
                    popup.ShowChart(null, false);
                }
                else
                {
                    if (UI.Instance.IsFlightPlanFormShown)
                        AviationMap.Instance.ShowOnMap(chart.Airport.Location, true);
                    Charts.Controller.SetMapModeToChart(chart);
                    ChartSelected?.Invoke(chart);
                }
                CurrentState.AviationMap.SetMapChanged("PlatePeerSelected");
            }
        }
        /// <summary>
        /// Opens the Select Plates popup for an airport. A highlighted Load Approach entry comes
        /// first when not auto-loading, the license supports IFR procedures, and the airport is a
        /// landing waypoint past index 1 with no approach loaded, approaches exist and the plate
        /// browser is closed. AddMorePlatesOptions adds the rest, and the popup is shown only when
        /// it returns true.
        /// </summary>
        public static void SelectPlateType(FileSet chart, Airport.Header airport, IForm parentForm = null, bool defaultToCurrent = false, bool showOtherOptions = true, bool autoLoad = false, bool wasPlatesButtonClicked = false)
        {
            // An invalid airport gives the plain Select Plates title.
            string aptCode = airport.IsValid ? " (" + (string)airport.AirportCode + ")" : "";
            var popup = new PopupMenu("Select Plates" + aptCode, Coordinate.Null, Platform.Instance.MousePosition, parentForm);

            if (autoLoad == false && lorriRo.Licensing.License.Instance.SupportsIFRProcedures && airport.IsValid)
            {
                var wp = CurrentState.FlightPlan.FindAirportWaypoint((string)airport.AirportCode);
                if (wp != null && wp.IsAirportLanding)
                {
                    var apts = wp.AirportTypeInfo;
                    if (wp.Index > 1 && apts != null && apts.LoadedApproach == null)
                    {
                        var charts = ArincDB.Instance.GetProceduresForAirport(airport);
                        if (charts != null && charts.Approaches.Count > 0 && UI.Instance.IsPlateBrowserShowing == false)
                        {
                            popup.AddItem("Load Approach: " + (string)airport.AirportCode, GetChartMenuIcon(Type.Approach, true), wp, _SelectLoadApproach);
                            popup.HighlightLastItem();
                        }
                    }
                }

            }

            if (AddMorePlatesOptions(popup, chart, airport, parentForm, defaultToCurrent, showOtherOptions, autoLoad, wasPlatesButtonClicked))
            {
                var layer = Charts.Controller.ActiveLayer;
                if (layer != null && !defaultToCurrent)
                {
                    var cc = layer.CurrentChart;
                    // A plate sketch entry for the active chart is offered only when
                    // defaultToCurrent is false, and when it is added it is highlighted.
                    if (Charts.GeorefPlateLayer.AddPlateSketchMenuOption(popup, cc))
                    {
                        // last option is an enter plate sketch option
                        popup.HighlightLastItem();
                    }
                }
                popup.Show();
            }
            return;
        }
        /// <summary>
        /// Opens the plate browser on approaches for the waypoint's associated airport, with no
        /// chart preselected.
        /// </summary>
        public static void _SelectLoadApproach(Coordinate coord, System.Drawing.Point mouseLoc, Waypoint aptWP)
        {
            var apt = aptWP.GetAssociatedAirport(false);
            UI.Instance.ShowPlateBrowser(apt, aptWP, Type.Approach, null, false, false);
        }

        /// <summary>
        /// Adds diagram and procedure entries for the airport and records it in ContextAirport.
        /// Returns true when the caller should show the menu; false when another dialog took over
        /// (VFR-only license, or no charts and the plates button was not the trigger) or an
        /// exception was logged. An invalid airport skips the chart entries and only adds Select
        /// Airport.
        /// </summary>
        public static bool AddMorePlatesOptions(PopupMenu menu, FileSet chart, Airport.Header airport, IForm parentForm, bool defaultToCurrent, bool showOtherOptions, bool autoLoad, bool wasPlatesButtonClicked)
        {
            ContextAirport = airport;
            // AirportCharts is built only for a valid airport; null skips both chart branches
            // below.
            var airportCharts = airport.IsValid ? AirportCharts.Create((string)airport.AirportCode, airport.State) : (AirportCharts)null;
            try
            {
                string idHeader = (string)airport.AirportCode + " - ";

                if (airportCharts != null && airportCharts.AllCharts.Count > 0)
                {
                    // Without IFR in the license the VFR-only handler is shown at the mouse
                    // position in place of this menu.
                    if (lorriRo.Licensing.License.Instance.IncludesIFR == false)
                    {
                        AirportSelected_VFR_Only(airportCharts, Platform.Instance.MousePosition, airport);
                        return false;
                    }
                    // Passed as false to every AddSubMenuItem call here, so this method never
                    // highlights a submenu entry.
                    bool HighlightSubMenu = false;
                    if (autoLoad == false)
                    {
                        // When diagrams are missing and streaming has not been active, a
                        // placeholder entry leads to the not-downloaded handler instead of the
                        // diagrams.
                        if (airportCharts.AreDiagramsMissing && !StreamingManager.WasStreamingActive)
                        {
                            menu.AddItem<AirportCharts>("(" + airportCharts.StateCode + " Airport Diagrams not downloaded)", Constants.ImagesDir + "Chart_AirportDiagram.png", airportCharts, AirportSelected_DiagramsNotDownloaded);
                        }
                        else if (showOtherOptions)
                        {
                            AddSubMenuItem(idHeader, menu, airportCharts.AirportDiagrams, Type.Diagram, "Airport Diagrams", GetChartMenuIcon(airportCharts.AirportDiagrams), HighlightSubMenu, autoLoad);
                        }
                        else
                        {
                            // With showOtherOptions false, a single entry pins the diagram
                            // directly instead of opening the diagram type.
                            menu.AddItem(idHeader + "Airport Diagram", GetChartMenuIcon(airportCharts.AirportDiagrams), airportCharts.AirportDiagrams, SelectPinDiagram);
                        }
                    }
                    // Missing plates replace all procedure submenus with one placeholder entry.
                    if (airportCharts.ArePlatesMissing)
                    {
                        menu.AddItem("(" + airportCharts.StateCode + " Plates not downloaded)", Constants.ImagesDir + "SmallMenuPlates.png", airportCharts, AirportSelected_PlatesNotDownloaded);
                    }
                    else
                    {
                        AddSubMenuItem(idHeader, menu, airportCharts.Approaches, Type.Approach, "Approaches", GetChartMenuIcon(airportCharts.Approaches), HighlightSubMenu, autoLoad);
                        AddSubMenuItem(idHeader, menu, airportCharts.STARs, Type.STAR, "STARs", Constants.ImagesDir + "Chart_STAR.png", HighlightSubMenu, autoLoad);
                        AddSubMenuItem(idHeader, menu, airportCharts.Departures, Type.Departure, "Departures", Constants.ImagesDir + "Chart_DP.png", HighlightSubMenu, autoLoad);
                        // Minimums get an entry only when not auto-loading.
                        if (autoLoad == false)
                            AddSubMenuItem(idHeader, menu, airportCharts.Minimums, Type.Minimums, "Minimums", Constants.ImagesDir + "Chart_MIN.png", HighlightSubMenu, autoLoad);
                    }
                }
                else if (airportCharts != null && airportCharts.AllCharts.Count == 0 && wasPlatesButtonClicked == false)
                {
                    // An airport with no charts at all shows the missing-charts notice and no
                    // menu, unless the plates button opened it, in which case the menu still gets
                    // the airport entries below.
                    NotifyUserOfMissingCharts(airportCharts);
                    return false;
                }

                // Auto-load menus hold only procedure entries, so the airport picker is left out.
                if (autoLoad == false)
                {
                    if (airport.IsValid)
                        menu.AddItem("Other Airports", null, airport, SelectOtherAirports);
                    else
                        menu.AddItem("Select Airport", null, airport, SelectOtherAirports);
                }
                return true;
            }
            catch (Exception e)
            {
                // Failures are logged through the limited error log and reported as false, so the
                // caller shows nothing.
                Log.ErrorLimited("ChartController.AirportSelected() - exception: {0}", e);
            }
            return false;
        }

        /// <summary>
        /// Adds one entry for a chart type when charts is non-empty. The entry carries chartType,
        /// not the list, so its handler works from the type alone. In auto-load mode the entry also
        /// needs ContextAirportWP to accept that procedure type.
        /// </summary>
        public static void AddSubMenuItem(string prefix, PopupMenu menu, ChartList charts, Type chartType, string pluralText, string imageFile, bool allowHighlighting, bool autoLoad)
        {
            Action<Coordinate, System.Drawing.Point, Type> mi_action;
            if (autoLoad)
            {
                mi_action = SelectChartType_Load;
            }
            else
            {
                mi_action = SelectChartType_View;
            }


            if (charts.Count > 0)
            {
                if (autoLoad)
                {
                    if (ContextAirportWP == null || !ContextAirportWP.CanProcedureBeLoaded(chartType))
                    {
                        return;
                    }
                }
                if (chartType == Type.Diagram)
                {
                    menu.AddItem(prefix + "Airport Diagram", imageFile, chartType, mi_action);
                }
                else
                {
                    // Other types show their count after the airport prefix, e.g. Approaches (5)
                    // for five charts.
                    var pluralName = pluralText + " (" + charts.Count.ToString() + ")";
                    menu.AddItem(prefix + pluralName, imageFile, chartType, mi_action);
                }

                if (allowHighlighting)
                {
                    var layer = Charts.Controller.ActiveLayer;
                    // Highlights when the list's first chart has the same type as the chart on the
                    // active layer; charts[0] exists because Count > 0 was checked above.
                    if (layer != null && layer.CurrentChart != null && charts[0].ChartType == layer.CurrentChart.ChartType)
                        menu.HighlightLastItem();
                }
            }
        }
    }
}
