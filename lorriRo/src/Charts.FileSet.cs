/*
 * Selects and prepares airport diagrams and procedure plates for display, and describes the chart
 * file sets behind them. The Controller part picks the airport nearest the map centre and decides
 * whether its georeferenced diagram is large enough on screen to overlay. It then either shows
 * that diagram or queues a one-time prompt to download missing diagrams. Chart images are pulled
 * from condo archive files, redrawn into the app's pixel format, optionally darkened or inverted,
 * framed with a coloured border and copied into a separately allocated buffer. PlateSetData keeps
 * the last plate chosen per procedure type as serialized strings that become FileSet objects only
 * when read, while FileSet carries a chart's identity (airport code, nice name, chart type),
 * parses it from file names, serializes it with its last view and crop, and relinks itself to the
 * current chart list on Load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using static lorriRo.ArincDB;
using lorriRo.Data;
using static lorriRo.NavDB;
using static lorriRo.Utilities;

namespace lorriRo
{
    public partial class Charts
    {
        public partial class Controller{
            /// <summary>
            /// Fills the shared opacity mask with clear bytes, one byte per pixel, in blocks of
            /// ClearByteSize copied from s_ClearBytes. When width times height exceeds the mask
            /// capacity, the mask is switched off through IsOpacityMaskDisabled instead, and
            /// LoadChartImage then skips building it. Example: 1024x1008 is 1,032,192 bytes,
            /// exactly the capacity, so it is cleared; 1024x1009 disables the mask.
            /// </summary>
            private unsafe void _ClearOpacityMask(int width, int height)
            {
                int opacityMaskSize = width * height;
                if (opacityMaskSize > s_OpacityMaskByteSize)
                {
                    IsOpacityMaskDisabled = true;
                    return;
                }
                IsOpacityMaskDisabled = false;
                byte* ptr = OpacityMask;
                // The remaining byte count drops by one whole block per pass, and the destination
                // pointer advances by the same amount.
                for (; opacityMaskSize > 0; opacityMaskSize -= ClearByteSize)
                {
                    Platform.Instance.MemoryCopy(new IntPtr(ptr), new IntPtr(s_ClearBytes), ClearByteSize);
                    ptr += ClearByteSize;
                }
            }

            /// <summary>
            /// Marks the mask dirty for the locked pixel buffer and its size. LoadChartImage calls
            /// it while the bitmap's bits are locked, before colour inversion or darkening changes
            /// those pixels.
            /// </summary>
            private unsafe void _CreateChartOpacityMask(IntPtr bPtr, int width, int height)
            {
                MarkOpacityMaskDirty(bPtr, width, height);

                byte* OpacityMask = this.OpacityMask;
            }

            /// <summary>
            /// Maps an airport code to its PlateSetData.
            /// </summary>
            public static Dictionary<StaticString, PlateSetData> LastChartViewedPerAirport = new Dictionary<StaticString, PlateSetData>();
            private static lorriRo.Data.iHashSet<string> _previouslyWarnedCharts = new lorriRo.Data.iHashSet<string>();
            public static Dictionary<uint, int> InitialDiagramScales = new Dictionary<uint, int>();
            public static Dictionary<uint, int> DiagramScales = new Dictionary<uint, int>();
            private static Dictionary<string, bool> s_AirportDiagramsShowing = new Dictionary<string, bool>();
            public static List<StaticString> FullscreenAirportDiagramsShown = new List<StaticString>();

            static FileSet  s_FitFullScreenPlateToScreenQueued = null;
            /// <summary>
            /// Overload that lets CheckForDiagram pick the airport itself from the map centre.
            /// </summary>
            internal void CheckForDiagram(Map map, bool checkLastView)
            {
                CheckForDiagram(map, checkLastView, Airport.Header.Null);
            }
            /// <summary>
            /// Decides which airport's diagram belongs on the map and whether it is large enough to
            /// draw. The answer is left in Layer._isDiagramCloseEnough and the chosen chart in
            /// CurrentChart. A new airport, or a map data update, resets the cached airport and,
            /// when its diagram is georeferenced and diagrams do not default to fullscreen, shows
            /// it through SetDiagramChart.
            /// </summary>
            internal void CheckForDiagram(Map map, bool checkLastView, Airport.Header airport)
            {
                if (airport.IsNull)
                {
                    // With no airport passed in, the airport nearest the projected map centre
                    // within the extended bounds is used. The previous diagram airport is handed
                    // to that lookup.
                    airport = map.GetAirportClosestToCenter(_lastAirportOfDiagram, Layer.IsShowingGeoAptDiagram, map.NextProjection.ExtendedGeoMbr);
                }

                bool wasAlreadyShown;
                // When checkLastView is set and a showing state is recorded for this airport that
                // says it was not already shown, the method returns without changing anything.
                if (checkLastView && GetAirportDiagramShowing(airport.AirportCode.StringValue, out wasAlreadyShown))
                {
                    if (checkLastView && !wasAlreadyShown)
                    {
                        return;
                    }
                }
                // No airport was passed or found, so the diagram overlay is turned off.
                if (airport.IsNull)
                {
                    Layer._isDiagramCloseEnough = false;
                    return;
                }
                // In non-georeferenced plate mode with a plate selected, the diagram overlay is
                // turned off in favour of that plate.
                if (CurrentState.AviationMap.MapModeType == AviationMap.ModeType.NonGeorefPlates && PlateOverlay.Layer.IsPlateSelected)
                {
                    Layer._isDiagramCloseEnough = false;
                    return;
                }
                // A chart that belongs to a different airport is dropped so the new airport's
                // diagram can replace it.
                if (CurrentChart != null && (string)CurrentChart.Airport.AirportCode != (string)airport.AirportCode)
                {
                    CurrentChart = null;
                }
                // Clearing the cached code forces the next block to run again when the previous
                // airport has a diagram but no chart is showing.
                if (_lastAirportOfDiagram != null && _lastAirportOfDiagram.HasDiagram && CurrentChart == null)
                {
                    _lastAirportCodeOfDiagram = StaticString.Empty;
                }
                // Runs only when the airport changes or map data was updated. The update flag is
                // consumed here, so each update is handled once.
                if ((string)airport.AirportCode != (string)_lastAirportCodeOfDiagram || GeorefPlateLayer.s_WasMapDataUpdated)
                {
                    GeorefPlateLayer.s_WasMapDataUpdated = false;
                    _lastAirportCodeOfDiagram = airport.AirportCode;
                    _lastAirportOfDiagram = airport.MoreInfo;
                    if (CurrentChart == null || 
                        (string)CurrentChart.Airport.AirportCode != (string)_lastAirportCodeOfDiagram)
                    {
                        Charts.FileSet diagram = airport.MoreInfo.GetAirportDiagram();
                        // Diagrams without georeference data are not overlaid here, and neither
                        // are any diagrams while diagrams default to fullscreen.
                        if (diagram != null && diagram.HasGeorefInfo && !FileSet.DefaultDiagramsToFullscreen)
                        {
                            SetDiagramChart(airport, false);
                        }
                    }
                }
                // Non-georeferenced plate mode counts the diagram as close enough and skips the
                // size test.
                if (CurrentState.AviationMap.MapModeType == AviationMap.ModeType.NonGeorefPlates)
                {
                    Layer._isDiagramCloseEnough = true;
                    return;
                }

                // The diagram is drawn when its diameter exceeds the map's minimum diameter, or
                // when the zoom level is below 8. Example: with a 5,000 ft minimum, a 6,000 ft
                // diagram passes at any zoom, while a 3,000 ft one passes only at zooms below 8.
                Layer._isDiagramCloseEnough = _lastAirportOfDiagram.DiagramDiameter.Value.Feet > map.MapInfo.MinimumAirportDiagramDiameterToShow.Feet || map.MapInfo.ZoomLevel < 8;
                // A current chart that is fullscreen or lacks georeference data cannot be
                // overlaid, so it is cleared.
                if (CurrentChart != null && 
                    !CurrentChart.HasGeorefInfoAndNotFullscreen)
                {
                    Layer._isDiagramCloseEnough = false;
                    CurrentChart = null;
                }
            }

            /// <summary>
            /// Shows the airport's first diagram when that diagram is georeferenced. Otherwise it
            /// clears the current chart and the cached airport code and turns the overlay off. When
            /// the diagram list is empty and reported missing, the user is warned once per airport
            /// code, and only if no other missing-data warning is in progress.
            /// </summary>
            public void SetDiagramChart(Airport.Header airport, bool centerMap)
            {
                if (airport.IsNull)
                {
                    CurrentChart = null;
                    return;
                }
                // Only the airport's diagrams are loaded here, not its full chart list.
                AirportCharts charts = AirportCharts.CreateDiagramsOnly((string)airport.AirportCode, airport.State);
                if (charts.AirportDiagrams.Count > 0)
                {
                    FileSet chart = charts.AirportDiagrams[0];
                    if (chart.HasGeorefInfo)
                    {
                        // Returning here skips the reset at the end of the method.
                        ShowChart(chart, centerMap);
                        return;
                    }
                }
                else if (charts.AreDiagramsMissing && !_downloadWarnings.Contains(airport.AirportCode) && !CurrentState.IsWarningUserAboutMissingDataNow)
                {
                    // The busy flag and the per-airport entry are set before the deferred prompt
                    // runs. Repeated calls made in the meantime therefore do not queue a second
                    // prompt.
                    CurrentState.IsWarningUserAboutMissingDataNow = true;
                    _downloadWarnings.Add(airport.AirportCode);
                    // The prompt runs on the next tick, after this call has returned.
                    Platform.Instance.ExecuteOnNextTick(() =>
                    {
                        try
                        {
                            // In flight, only a message is posted. On the ground, a modal Yes/No
                            // dialog offers to open the updates screen.
                            if (FlightPhaseManager.Instance.IsInFlight)
                            {
                                CurrentState.App.MessageControl.AddMessage(5, (string)airport.AirportCode + " Airport Diagram not downloaded.");
                            }
                            else if (iMessageBox.ShowModal(null, (string)airport.AirportCode + " Airport Diagram was not downloaded.  Would you like to download it now? (requires internet connection)", "Download Airport Diagram Now?", iMessageBox.Buttons.YesNo, "Download Now", "Cancel", null) == iDialogResult.Yes)
                            {
                                UI.Instance.SelectUpdates();
                            }
                        }
                        finally
                        {
                            // The flag is cleared in finally, so a failing dialog does not block
                            // later warnings.
                            CurrentState.IsWarningUserAboutMissingDataNow = false;
                        }
                    });
                }
                // Reached when no georeferenced diagram was shown. Clearing the cached code makes
                // CheckForDiagram treat this airport as new on its next call.
                Layer._isDiagramCloseEnough = false;
                _lastAirportCodeOfDiagram = StaticString.Empty;
                CurrentChart = null;
            }

            private static Queue<ValueTuple<object, Action>> s_LoadingActions = new Queue<ValueTuple<object, Action>>();

            #region MapMode

            private static Bitmaps.Bitbank[] s_dateStampedImages = null;

            #region MapMode.Chart_Diagram

            /// <summary>
            /// Border pens: green frames georeferenced charts and red frames the others.
            /// LoadChartImage chooses between them.
            /// </summary>
            private static iPen _borderPen_GeoRef = new iPen(new iColor(iColors.Green_Brighter2, iColors.Green), 4);
            private static iPen _borderPen_NonGeoRef = new iPen(new iColor(iColors.Red, iColors.Red_Dark), 4);

            /// <summary>
            /// Opens the condo archive that holds filename and decodes that entry into a Bitmap; it
            /// returns null when no archive or entry is found. Three sources are tried in order:
            /// the streamed condo file with the last argument false, a searchable index built from
            /// the archive's directory and name, and the streamed file again with true. The finally
            /// block disposes the archive on every path, including the early returns.
            /// </summary>
            public Bitmap LoadFromCondoFile(string condoFilename, string filename)
            {
                CondoFile condo = null;
                try
                {
                    condo = AirportCharts.GetStreamedCondoFile(condoFilename, filename, false);

                    if (condo == null)
                    {
                        string condoName;
                        condo = CondoFile.SearchableIndex.Create(Paths.GetDirectoryForFilePath(condoFilename, out condoName), condoName);
                    }
                    if (condo == null)
                    {
                        condo = AirportCharts.GetStreamedCondoFile(condoFilename, filename, true);
                    }
                    if (condo == null)
                    {
                        return null;
                    }

                    byte[] indexBytes = null;

                    // GetFile may fill indexBytes. A null stream means the entry is absent, and
                    // null is returned.
                    using (Stream stream = condo.GetFile(filename, ref indexBytes))
                    {
                        if (stream == null)
                        {
                            return null;
                        }
                        return Bitmaps.Create(filename, stream, false);
                    }
                }
                finally
                {
                    if (condo != null)
                    {
                        condo.Dispose();
                    }
                }

            }

            /// <summary>
            /// Builds a render-ready Bitbank for one chart page. It loads the image, converts it to
            /// the app's pixel format, lets the caller stamp dates, builds the opacity mask,
            /// applies night darkening or colour inversion, draws the border, and copies the pixels
            /// into memory from VirtualAllocAndLockWrap. The returned Bitbank points at that
            /// memory. When the image cannot be loaded, or an exception occurs, a default Bitbank
            /// is returned. Both bitmaps are disposed before the method returns.
            /// </summary>
            private unsafe Bitmaps.Bitbank LoadChartImage(string condoRootFilename, string filename, bool nightMode, bool isGeorefed, bool invertColors, Action<IntPtr, Size, Bitmaps.Bitbank> addDatesMethod)
            {
                Log.Info("GeorefPlatePlayer.LoadChartImage(): {0}, {1}, {2}, {3}", nightMode, invertColors, filename, condoRootFilename);
                iPen borderPen = isGeorefed ? _borderPen_GeoRef : _borderPen_NonGeoRef;
                Bitmap originalImage = LoadFromCondoFile(condoRootFilename, filename); //WHERE WE LOAD FROM CONDO

                // A missing image maps to -1, so a null image and a zero-height image take the
                // same failure path.
                if ((originalImage?.Height ?? -1) <= 0)
                {
                    Log.Warn("GeorefPlateLayer.LoadChartImage() - failed: {0}, {1}, {2}", condoRootFilename, filename, originalImage);
                    return default(Bitmaps.Bitbank);
                }
                // Drawing the source into a new bitmap of the same width and height converts it to
                // Bitmaps.PixelFormat.
                Bitmap bitmap = Bitmaps.Create(filename + "<ToRbg565>", originalImage.Width, originalImage.Height, Bitmaps.PixelFormat);

                // Half the pen width, rounded, insets the frame from the image edges. For example,
                // a pen width of 4 gives 2.
                int borderWidth = (int)Math.Round(borderPen.Width * 0.5f);
                // Five points trace the frame and return to the start. Example: a 200x100 image
                // with inset 2 gives (0,2), (198,2), (198,98), (2,98), (2,0).
                Point[] rectPoints = new Point[5];
                Point topLeft = new Point(borderWidth, borderWidth);
                Point bottomRight = new Point(bitmap.Width - borderWidth, bitmap.Height - borderWidth);
                rectPoints[0] = topLeft;
                rectPoints[0].X = 0;
                rectPoints[1].X = bottomRight.X;
                rectPoints[1].Y = topLeft.Y;
                rectPoints[2] = bottomRight;
                rectPoints[3].X = topLeft.X;
                rectPoints[3].Y = bottomRight.Y;
                topLeft.Y = 0;
                rectPoints[4] = topLeft;

                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    // The black lines drawn here lie under the coloured border and the second
                    // black pass drawn after unlocking.
                    g.DrawImage(originalImage, 0, 0, bitmap.Width, bitmap.Height);

                    g.DrawLines(iPens.Black, rectPoints);
                    g.Flush();
                }

                // Set to Stride*Height once the bitmap is locked, so padded rows are included in
                // the copy below.
                int bitByteCount = 0;
                
                IntPtr start = IntPtr.Zero;

                BitmapData originalImageLockBits = null;
                try
                {
                    // Result describes the copy in the allocated buffer. It has the bitmap's size,
                    // and its pitch is set from the locked stride below.
                    Bitmaps.Bitbank Result = default(Bitmaps.Bitbank);
                    Result.Height = bitmap.Height;
                    Result.Width = bitmap.Width;
                    Result.BitsPerPixel = Bitmaps.PixelFormatBitSize;

                    // A read-write lock is taken for the in-place pixel edits and released
                    // before the border is drawn with Graphics. Result.Pitch comes from its stride.
                    BitmapData lockBitmap = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
                    try
                    {
                        bitByteCount = lockBitmap.Stride * lockBitmap.Height;
                        // The destination buffer is allocated before any pixel work, so its
                        // address is already in Result when addDatesMethod receives it.
                        start = Platform.MemoryManager.VirtualAllocAndLockWrap(bitByteCount, "Charts.LoadChartImg");
                        Result.pBits = start;
                        Result.Pitch = lockBitmap.Stride;
                        IntPtr ptr = new IntPtr(lockBitmap.Scan0.ToPointer());

                        if (addDatesMethod != null)
                        {
                            // The date-stamping callback receives the locked pixels, the bitmap
                            // size and the Result that will be returned.
                            addDatesMethod(ptr, bitmap.Size, Result);
                        }
                        // The mask is skipped while IsOpacityMaskDisabled is set; within this
                        // code, only _ClearOpacityMask sets it, and only for images larger than
                        // the mask capacity.
                        if (!IsOpacityMaskDisabled)
                        {
                            _CreateChartOpacityMask(ptr, lockBitmap.Width, lockBitmap.Height);
                        }
                        //if inverting the colors, battery saving happens inside in ImageUtility - memory
                        //else, need to manually do the mono version because the original data is already there
                        if (invertColors)
                        {
                            ImageUtility.InvertColors2(lockBitmap, nightMode);
                        }
                        else if (nightMode)
                        {
                            // Battery savings
                            ImageUtility.DarkenBitmap50(lockBitmap);
                        }
                        //else, the bitmap stays the same
                    }
                    finally
                    {
                        bitmap.UnlockBits(lockBitmap);
                    }
                    // A zero-width pen skips the border. The coloured stroke is drawn first, with
                    // the black line drawn over it.
                    if (borderPen.Width > 0)
                    {
                        using (Graphics g = Graphics.FromImage(bitmap))
                        {
                            g.DrawLines(borderPen, rectPoints);                   //draws border
                            g.DrawLines(iPens.Black, rectPoints);                 //draws black outer edge on both sides of the border
                        }
                    }


                    // This read lock is taken after all edits and stays open until the finally
                    // block. Its Scan0 is the source for the final copy.
                    originalImageLockBits = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
                    // Copies stride times height bytes, so the buffer keeps the bitmap's row
                    // layout and Result.Pitch describes it.
                    Platform.Instance.MemoryCopy(start, originalImageLockBits.Scan0, (uint)bitByteCount);

                    return Result;
                }
                catch (Exception ex)
                {
                    // The error is logged, and a default Bitbank is returned from the end of the
                    // method.
                    Log.Error("GeorefPlateLayer.LoadChartImage() - failed: {0}, {1}, {2}", condoRootFilename, filename, ex);
                    // The failed load's buffer is freed, and a date-stamped copy kept of it is dropped.
                    Platform.MemoryManager.DeAllocateMemBlock(start, bitByteCount);
                    if (_lastDateStampedChart.pBits == start)
                    {
                        _lastDateStampedKey = null;
                    }
                }
                finally
                {
                    // The read lock is released before the bitmap it belongs to is disposed.
                    if (originalImageLockBits != null)
                    {
                        bitmap.UnlockBits(originalImageLockBits);
                    }
                    if (originalImage != null)
                    {
                        originalImage.Dispose();
                    }
                    if (bitmap != null)
                    {
                        bitmap.Dispose();
                    }
                }
                return default(Bitmaps.Bitbank);
            }


            /// <summary>
            /// Opacity mask capacity in bytes, at one byte per pixel. _ClearOpacityMask compares
            /// width times height against it.
            /// </summary>
            static int s_OpacityMaskByteSize = 1032192;
            /// <summary>
            /// Holds the plate chosen for each procedure type at one airport. Each slot is a
            /// PlateDataPair: its serialized string is kept, and the FileSet is rebuilt from that
            /// string on first use. Plates created from text therefore need no chart loading until
            /// they are read.
            /// </summary>
            public class PlateSetData
            {
                public readonly StaticString AirportCode;
                public PlateDataPair Approach;
                public PlateDataPair Departure;
                public PlateDataPair STAR;

                private FileSet _mostRecent;

                /// <summary>
                /// Falls back to the first plate found in the order departure, STAR, approach, and
                /// caches it. SetPlate replaces the cached value. The property stays null while no
                /// slot is set.
                /// </summary>
                public FileSet MostRecent
                {
                    get
                    {
                        if (_mostRecent == null)
                        {
                            // Copying into a list enumerates Plates once, which builds the FileSet
                            // of each set slot that has not been deserialized yet.
                            List<FileSet> plates = new List<FileSet>(Plates);
                            if (plates.Count > 0)
                            {
                                _mostRecent = plates[0];
                            }
                        }
                        return _mostRecent;
                    }
                }
                public PlateSetData(StaticString airportCode)
                {
                    AirportCode = airportCode;
                }
                public bool HasContent()
                {
                    // True when at least one of the three slots is set.
                    return Approach != null || Departure != null || STAR != null;
                }
                /// <summary>
                /// Compares against the stored serialized string by prefix, so the view, crop and
                /// procedure fields after the nice name do not affect the result. Example: an
                /// approach plate at KABC named ILS RWY 9 matches stored data that begins with
                /// PLT|KABC|ILS RWY 9|.
                /// </summary>
                public bool ContainsPlate(FileSet plate)
                {
                    string match = "PLT|" + plate.AirportCode + "|" + plate.NiceName + "|";

                    PlateDataPair pair = _GetDataForType(plate.ChartType);
                    return pair != null && pair.Data != null && pair.Data.StartsWith(match);
                }
                /// <summary>
                /// Only STAR, approach and departure have slots; any other chart type gets null.
                /// </summary>
                private PlateDataPair _GetDataForType(Charts.Type chartType)
                {
                    if (chartType == Type.STAR)
                    {
                        return STAR;
                    }
                    else if (chartType == Type.Approach)
                    {
                        return Approach;
                    }
                    else if (chartType == Type.Departure)
                    {
                        return Departure;
                    }
                    return null;
                }

                public void SetPlate(FileSet plate)
                {
                    if (plate != null)
                    {
                        SetPlate(plate.ChartType, plate);
                    }
                }

                /// <summary>
                /// Stores the plate's serialized form in the slot for chartType and makes the plate
                /// the most recent one. Types without a slot only update the most recent plate, and
                /// a null plate empties the slot. When the active flight plan includes this
                /// airport, its plates are marked dirty and the plan is saved on the next tick.
                /// </summary>
                public void SetPlate(Charts.Type chartType, FileSet plate)
                {
                    PlateDataPair data = PlateDataPair.Create(plate);
                    _mostRecent = plate;
                    if (chartType == Type.STAR)
                    {
                        STAR = data;
                    }
                    else if (chartType == Type.Approach)
                    {
                        Approach = data;
                    }
                    else if (chartType == Type.Departure)
                    {
                        Departure = data;
                    }
                    if (CurrentState.FlightPlan != null && CurrentState.FlightPlan.ContainsAirport(AirportCode))
                    {
                        FlightPlan.SetPlatesDirty("PlateSelected", CurrentState.FlightPlan);
                        Platform.Instance.ExecuteOnNextTick(CurrentState.FlightPlan.SaveActive);
                    }
                }

                /// <summary>
                /// Replaces plate with the stored plate whose data matches dataLine, and leaves it
                /// unchanged when none does.
                /// </summary>
                public void FindMatch(string dataLine, ref FileSet plate)
                {
                    FileSet match = _GetMatchingPlate(dataLine, Approach, Departure, STAR);
                    if (match != null)
                    {
                        plate = match;
                    }
                }


                /// <summary>
                /// Lines shorter than 10 characters are rejected. When geo| is found past position
                /// 1, everything from there on is cut, and the first slot, in approach, departure,
                /// STAR order, whose data starts with the rest wins. Example: PLT|KABC|ILS RWY
                /// 9|Approach|nongeo|... is cut inside nongeo to PLT|KABC|ILS RWY 9|Approach|non,
                /// which still prefixes stored data for that plate.
                /// </summary>
                private FileSet _GetMatchingPlate(string dataLine, params PlateDataPair[] platesData)
                {
                    if (dataLine.Length < 10)
                    {
                        return null; // something wrong with the datastring
                    }

                    int georefIndex = dataLine.IndexOf("geo|");
                    if (georefIndex > 1)
                    {
                        dataLine = dataLine.Substring(0, georefIndex);
                    }

                    for (int i = 0; i < platesData.Length; ++i)
                    {
                        PlateDataPair pair = platesData[i];
                        if (pair != null && pair.Data.StartsWith(dataLine))
                        {
                            return pair.Plate;
                        }
                    }
                    return null;
                }

                /// <summary>
                /// Yields the set plates in departure, STAR, approach order, deserializing each one
                /// on first access.
                /// </summary>
                public IEnumerable<FileSet> Plates
                {
                    get
                    {
                        return _GetPlates(Departure, STAR, Approach);
                    }
                }

                private IEnumerable<FileSet> _GetPlates(params PlateDataPair[] platesData)
                {
                    for (int i = 0; i < platesData.Length; ++i)
                    {
                        PlateDataPair pair = platesData[i];
                        if (pair != null)
                        {
                            yield return pair.Plate;
                        }
                    }
                }
                /// <summary>
                /// Pairs a plate's serialized string with the FileSet it describes; a pair can be
                /// created from either one.
                /// </summary>
                public class PlateDataPair
                {
                    public readonly string Data;
                    FileSet _plate;

                    public static PlateDataPair Create(string data)
                    {
                        return new PlateDataPair(data, null);
                    }

                    public static PlateDataPair Create(FileSet plate)
                    {
                        if (plate == null)
                        {
                            return null;
                        }
                        // Serialized against the current flight plan with the crop included, so
                        // the loaded procedure and the last view become part of Data.
                        return new PlateDataPair(plate.ToSerializedString(CurrentState.FlightPlan, true), plate);
                    }

                    private PlateDataPair(string data, FileSet plate)
                    {
                        Data = data;
                        _plate = plate;
                    }
                    /// <summary>
                    /// Built from Data with the current flight plan the first time it is read, then
                    /// cached.
                    /// </summary>
                    public FileSet Plate
                    {
                        get
                        {
                            if (_plate == null)
                            {
                                _plate = FileSet.FromSerializedString(CurrentState.FlightPlan, Data);
                            }
                            return _plate;
                        }
                    }
                }
            }

            #endregion //MapMode.Chart_Diagram

            #endregion //MapMode
        }

        #region FileSet

        public partial class FileSet : IComparable, lorriRo.Data.IHistoryItem, IEquivalence
        {
            /// <summary>
            /// While the application time is before this value, IgnoreAdd reports true.
            /// </summary>
            public Time HistoryIgnoreTimeout;
            /// <summary>
            /// Source of _ID; each new FileSet takes the next number, starting at 1.
            /// </summary>
            private static int s_NextIndex;
            public int _ID;
            public string AirportCode;
            private Airport.Header _airport;
            public string State;
            public int Index;
            public string NiceName;
            public string FaaFilename;
            public CondoFile CondoFile;
            public Charts.GeoRefData GeorefInfo;
            /// <summary>
            /// Geographic area last drawn; ToSerializedString writes its corners when the chart is
            /// georeferenced and crop output is requested.
            /// </summary>
            public GeoRectangle? LastRenderedGeoArea;
            public Coordinate LastRenderedTopLeftCorner;
            public Coordinate LastRenderedBottomLeftCorner;
            public Coordinate LastRenderedTopRightCorner;
            public Distance LastDistanceFromMapCenter;
            /// <summary>
            /// Serialized together with LastMapScale, and only when the scale is non-zero and this
            /// centre is valid.
            /// </summary>
            public Coordinate LastMapCenter;
            public int LastMapScale;
            public bool HasGeorefInfo;
            public bool IsNightMode;

            #region FileSet.Properties
            /// <summary>
            /// Shared by every FileSet. HasGeorefInfoAndNotFullscreen reads it, so turning it on
            /// stops every georeferenced chart from counting as overlayable.
            /// </summary>
            static bool s_ShowInFullScreen;
            public static bool ShowInFullScreen
            {
                get
                {
                    return s_ShowInFullScreen;
                }
                set
                {
                    if (s_ShowInFullScreen != value)
                    {
                        s_ShowInFullScreen = value;
                    }
                }
            }
            /// <summary>
            /// The setting is saved only when the value actually changes.
            /// </summary>
            public static bool DefaultPlatesToFullscreen
            {
                get
                {
                    return CurrentState.Settings.DefaultPlatesToFullscreenMode;
                }
                set
                {
                    if (value != CurrentState.Settings.DefaultPlatesToFullscreenMode)
                    {
                        CurrentState.Settings.DefaultPlatesToFullscreenMode = value;
                        CurrentState.Settings.Save();
                    }
                }
            }

            public static bool DefaultDiagramsToFullscreen
            {
                get
                {
                    return CurrentState.Settings.DefaultDiagramsToFullscreenMode;
                }
                set
                {
                    if (value != CurrentState.Settings.DefaultDiagramsToFullscreenMode)
                    {
                        CurrentState.Settings.DefaultDiagramsToFullscreenMode = value;
                        CurrentState.Settings.Save();
                    }
                }
            }

            public Boolean AreColorsInverted
            {
                get
                {
                    return _areColorsInverted;
                }
                set
                {
                    if (_areColorsInverted != value)
                    {
                        _areColorsInverted = value;
                    }
                }
            }

            public bool IsLegend
            {
                get
                {
                    return ChartType == Type.Legend;
                }
            }
            /// <summary>
            /// A chart counts as loaded once it has a condo file; Load fills that in from the
            /// airport's chart list.
            /// </summary>
            public bool IsLoaded
            {
                get
                {
                    return this.CondoFile != null;
                }
            }

            #endregion

            #region FilenameParsing

              /// <summary>
              /// Replaces every occurrence of each given string in the name with the _VERNUM_
              /// marker.
              /// </summary>
              private string _ReplaceNiceName(string niceName, params string[] nums)
                {
                    foreach (string num in nums)
                    {
                        if (niceName.Contains(num))
                        {
                            niceName = niceName.Replace(num, "_VERNUM_");
                        }
                    }
                    return niceName;
                }

            /// <summary>
            /// Parses a file name of the form AIRPORT_TYPE_FLAG[_FAANAME]_NICENAME.PDF, matched
            /// after upper-casing and either at the start or right after a backslash. Example:
            /// KABC_IAP_X_00123AB_ILS RWY 9.PDF gives airport KABC, type code IAP, FAA name 00123ab
            /// and nice name ILS RWY 9. When nothing matches, the fields are left unchanged.
            /// </summary>
            public void PopulateFromFilename(string filename)
            {
                Regex regex = new Regex(@"(^|\\)(?<airportCode>[A-Z0-9]{3,4})_(?<type>[A-Z0-9]{1,4})_(?<statusFlag>[A-Z0-9])(_(?<faaFilename>[A-Z0-9]{1,30}(_[A-Z0-9])?))?_(?<niceName>.{1,50}).PDF");
                Match match = regex.Match(filename.ToUpper());
                if (match.Success)
                {
                    AirportCode = match.Groups["airportCode"].Value;
                    Debug.Assert(!AirportCode.Contains("\\"));
                    SetChartType(match.Groups["type"].Value);
                    string faa = match.Groups["faaFilename"].Value;
                    FaaFilename = faa.ToLower();
                    NiceName = match.Groups["niceName"].Value.Trim();
                }
            }
            #endregion

            private List<File> _Filenames = new List<File>();

            public DateTime ActivationDate = DateTime.MinValue;
            public DateTime ExpirationDate = DateTime.MinValue;

            /// <summary>
            /// _ID only numbers instances for ToString; equality uses UniqueID instead.
            /// </summary>
            public FileSet()
            {
                _ID = ++s_NextIndex;
            }

            /// <summary>
            /// When the active flight plan has a procedure loaded for this chart, the procedure and
            /// path IDs are appended.
            /// </summary>
            public override string ToString()
            {
                FlightPlan fp = CurrentState.FlightPlan;
                if (IsProcedureLoaded(fp))
                {
                    return AirportCode + "(#" + _ID + ": " + ChartType.ToString() + ", " + NiceName + ", " + GetLoadedProcedureID(fp) + "-" + GetLoadedPathID(fp) + ")";
                }
                return AirportCode + "(#" + _ID + ": " + ChartType.ToString() + ", " + NiceName + ")";
            }

            public bool IsPinned
            {
                get
                {
                    return CurrentState.FlightPlan.IsPlatePinned(this);
                }
            }
            /// <summary>
            /// On first read, the airport is looked up by AirportCode and cached; sketches skip the
            /// lookup and keep no airport. Setting the property also rewrites AirportCode to match
            /// the new airport.
            /// </summary>
            public Airport.Header Airport
            {
                get
                {
                    if (_airport.IsNull && ChartType != Type.Sketch)// sketches don't have an airport
                    {
                        _airport = NavDB.Find.AirportByCode(AirportCode);
                    }
                    return _airport;
                }
                set
                {
                    _airport = value;
                    if (_airport.AirportCode.StringValue != AirportCode)
                    {
                        AirportCode = _airport.AirportCode.StringValue;
                    }
                }
            }

            public void SetChartType(string typeCode)
            {
                ChartType = ParseChartType(typeCode);
            }
            public Charts.Type ChartType { get; private set; }
            /// <summary>
            /// The position of typeCode in s_ChartTypeNames is taken as the enum value, the same
            /// mapping that ChartClassName reads back. Codes not in that table are mapped by the
            /// switch, and unrecognised ones are logged and become Unknown.
            /// </summary>
            public static Charts.Type ParseChartType(string typeCode)
            {
                int index = Charts.s_ChartTypeNames.IndexOf(typeCode);
                if (index >= 0)
                {
                    return (Type)(byte)index;
                }
                switch (typeCode)
                {
                    case "IAP": return Type.Approach;
                    case "STAR": return Type.STAR;
                    case "APD":
                    case "APT": return Type.Diagram;
                    case "MIN": return Type.Minimums;
                    case "DPO":
                    case "ODP":
                    case "DP": return Type.Departure;
                    case "HOT": return Type.Hotspot;
                    case "LEGEND": return Type.Legend;
                    case "LAH": return Type.Unknown;
                    case "SKETCH": return Type.Sketch;
                    default:
                        Log.Warn("Unrecognized ChartTypeCode: {0}", typeCode);
                        return Type.Unknown;
                }
            }

            /// <summary>
            /// Two FileSets are equal when their chart type, airport code and nice name match, or
            /// when both are null. Equals and GetHashCode use UniqueID, which joins the same three
            /// values.
            /// </summary>
            public static bool operator ==(FileSet fs1, FileSet fs2)
            {
                if (ReferenceEquals(fs1, fs2))
                {
                    return true;
                }
                if (ReferenceEquals(fs1, null) || ReferenceEquals(fs2, null))
                {
                    return false;
                }
                if (fs1.ChartType == fs2.ChartType &&
                    fs1.AirportCode == fs2.AirportCode &&
                    fs1.NiceName == fs2.NiceName)
                {
                    return true;
                }
                return false;
            }

            public static bool operator !=(FileSet fs1, FileSet fs2)
            {
                return !(fs1 == fs2);
            }

            public string ChartClassName
            {
                get
                {
                    return Charts.s_ChartTypeNames[(int)(byte)ChartType];
                }
            }

            public string ChartClassNamePlural
            {
                get
                {
                    return Charts.s_ChartTypePluralNames[(int)(byte)ChartType];
                }
            }

            public bool IsApproach
            {
                get
                {
                    return ChartType == Type.Approach;
                }
            }

            public bool IsDiagram
            {
                get
                {
                    return ChartType == Type.Diagram;
                }
            }

            public bool IsGeorefDiagram
            {
                get
                {
                    return ChartType == Type.Diagram && HasGeorefInfo;
                }
            }

            public bool IsGeorefDiagramNotFullScreen
            {
                get
                {
                    return ChartType == Type.Diagram && HasGeorefInfoAndNotFullscreen;
                }
            }

            #region IEquivalence Members

            public override int GetHashCode()
            {
                return UniqueID.GetHashCode();
            }

            /// <summary>
            /// Compares UniqueID, matching GetHashCode; null or a non-FileSet object gives false.
            /// </summary>
            public override bool Equals(object obj)
            {
                FileSet other = obj as FileSet;
                if (other == null)
                {
                    return false;
                }
                return this.UniqueID == other.UniqueID;
            }
            #endregion

            #region Procedure

            /// <summary>
            /// Procedure data is stored in the flight plan, keyed by this chart, not on the
            /// FileSet. With no plan, the setters do nothing; the getters return null for the
            /// procedure and its ID and an empty string for the path and the custom path.
            /// </summary>
            public void SetLoadedProcedure(FlightPlan fp, IProcedure proc)
            {
                if (fp != null)
                {
                    fp.SetProcedure(this, proc);
                }
            }

            public IProcedure GetLoadedProcedure(FlightPlan fp)
            {
                if (fp != null)
                {
                    return fp.GetProcedure(this);
                }
                return null;
            }

            public void SetLoadedProcedureID(FlightPlan fp, string procID)
            {
                if (fp != null)
                {
                    fp.SetProcedureID(this, procID);
                }
            }

            public string GetLoadedProcedureID(FlightPlan fp)
            {
                if (fp != null)
                {
                    return fp.GetProcedureID(this);
                }
                return null;
            }

            public void SetLoadedPathID(FlightPlan fp, string pathID)
            {
                if (fp != null)
                {
                    fp.SetPathID(this, pathID);
                }
            }

            public string GetLoadedPathID(FlightPlan fp)
            {
                if (fp != null)
                {
                    return fp.GetPathID(this);
                }
                return "";
            }

            public void SetCustomProcPath(FlightPlan fp, string customPath)
            {
                if (fp != null)
                {
                    fp.SetCustomProcPath(this, customPath);
                }
            }

            public string GetCustomProcPath(FlightPlan fp)
            {
                if (fp != null)
                {
                    return fp.GetCustomProcPath(this);
                }
                return "";
            }
            public bool IsProcedureLoaded(FlightPlan fp)
            {
                if (fp == null)
                {
                    return false;
                }

                return fp.IsProcedureLoaded(this);
            }
            #endregion

            #region UniqueID
            /// <summary>
            /// True for a georeferenced chart while the shared fullscreen flag is off;
            /// CheckForDiagram clears any current chart for which this is false.
            /// </summary>
            public bool HasGeorefInfoAndNotFullscreen
            {
                get
                {
                    return HasGeorefInfo && !ShowInFullScreen;
                }
            }

            #endregion


            private bool _areColorsInverted;

            public int Page;

            private string _uniqueID;
            private static FileSet s_Sketch;

            private List<File> _unresolvedFilenames;

            /// <summary>
            /// Relinks a chart known only by its identity to the current chart list of its airport.
            /// A chart that already has a condo file is returned unchanged. Otherwise _Load copies
            /// the file data of the matching list entry and puts this instance in that entry's
            /// place. This instance is returned whether or not a match was found.
            /// </summary>
            public lorriRo.Data.IHistoryItem Load()
            {
                if (CondoFile != null)
                {
                    return this;
                }
                Airport.Header ap = NavDB.Find.AirportByCode(AirportCode);
                Charts.AirportCharts airportCharts = AirportCharts.Create((string)ap.AirportCode, ap.State); // loads the chart list for the airport
                string niceName = this.NiceName;



                return _Load(niceName, airportCharts, ap);


            }

            /// <summary>
            /// Keeps this chart out of history while the application time is before
            /// HistoryIgnoreTimeout.
            /// </summary>
            bool lorriRo.Data.IHistoryItem.IgnoreAdd
            {
                get
                {
                    return Time.ApplicationTime < HistoryIgnoreTimeout;
                }
            }

            /// <summary>
            /// Tries an exact nice-name match first. Failing that, it uses the first word plus its
            /// trailing space as a prefix; when that word contains a parenthesised part, a chart
            /// containing that part is preferred. Otherwise the last chart with the prefix is used
            /// and a warning is logged.
            /// </summary>
            private IHistoryItem _Load(string niceName, AirportCharts charts, Airport.Header airport)
            {
                ChartList list = charts.GetListByType(ChartType);
                if (list == null)
                {
                    return this;  // no success
                }

                foreach (FileSet chart in list)
                {
                    if (chart.NiceName == niceName)
                    {
                        _OnLoad(chart);
                        charts.ReplaceChart(chart, this);
                        return this; // success
                    }
                }

                try
                {
                    // Example: RNAV(GPS) Y RWY 9 gives the prefix RNAV(GPS) with a trailing space,
                    // and the parenthesis (GPS). A name with no space, or one starting with a
                    // space, skips this prefix match.
                    int endOfFirstWord = niceName.IndexOf(' ');
                    if (endOfFirstWord > 0)
                    {
                        niceName = niceName.Substring(0, endOfFirstWord + 1);
                        string parenthesis = null;
                        int start = niceName.IndexOf('(');
                        int end = niceName.IndexOf(')');
                        if (start > 1 && end > start)
                        {
                            int length = 1 + end - start;
                            parenthesis = niceName.Substring(start, length);
                        }

                        FileSet partialMatch = null;
                        foreach (FileSet chart in list)
                        {
                            if (chart.NiceName.StartsWith(niceName))
                            {
                                partialMatch = chart;
                                if (parenthesis == null || chart.NiceName.Contains(parenthesis))
                                {
                                    _OnLoad(chart);
                                    charts.ReplaceChart(chart, this);
                                    return this; // success!!! 

                                }
                            }
                        }
                        if (partialMatch != null)
                        {
                            Log.WarnLimited("Charts.FileSet.Load() - partial match used: {0}, {1}, {2}", partialMatch, partialMatch.NiceName, NiceName);
                            _OnLoad(partialMatch);
                            charts.ReplaceChart(partialMatch, this);
                            return this; // success
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Log.ErrorLimited("Charts.FileSet.Load() - exception: {0}, {1}", niceName, ex);

                }

                Log.WarnLimited("Charts.FileSet.Load() - Failed: {0}, {1}", AirportCode, niceName);


                return this;
            }

            /// <summary>
            /// Copies the file-level state from the list entry: condo file, page files, dates,
            /// display flags and georeference data. This instance keeps its own identity and last
            /// view. The page list object is shared with the entry, not copied.
            /// </summary>
            private void _OnLoad(FileSet l)
            {
                State = l.State;
                Index = l.Index;
                CondoFile = l.CondoFile;
                _Filenames = l._Filenames;
                ActivationDate = l.ActivationDate;
                ExpirationDate = l.ExpirationDate;
                IsNightMode = l.IsNightMode;
                AreColorsInverted = l.AreColorsInverted;
                Page = l.Page;
                HasGeorefInfo = l.HasGeorefInfo;
                FaaFilename = l.FaaFilename;
                GeorefInfo = l.GeorefInfo;
            }

            /// <summary>
            /// Writes one line without flight plan data, so the procedure fields stay empty.
            /// </summary>
            public void Serialize(StreamWriter writer)
            {
                string value = ToSerializedString(null, true);
                writer.WriteLine(value);
            }

            /// <summary>
            /// Builds a pipe-separated record: PLT, airport code, nice name, chart type, geo or
            /// nongeo, the crop's minimum and maximum corners, the map view as scale and centre,
            /// the procedure ID and path ID, and the custom path. The crop fields are empty unless
            /// includeCrop is set, the chart is georeferenced and a rendered area is known.
            /// PlateSetData.ContainsPlate and _GetMatchingPlate compare prefixes of this layout.
            /// </summary>
            public string ToSerializedString(FlightPlan fp, bool includeCrop)
            {
                string georef = HasGeorefInfo ? "geo" : "nongeo";
                string mapView = "";
                string procedure = "";
                if (LastMapScale != 0 && LastMapCenter.IsValid)
                {
                    mapView = LastMapScale + "," + LastMapCenter.ToSerializedString();
                }
                if (IsProcedureLoaded(fp))
                {
                    procedure = GetLoadedProcedureID(fp) + "," + GetLoadedPathID(fp);
                }
                string customPath = GetCustomProcPath(fp);
                if (includeCrop && HasGeorefInfo && LastRenderedGeoArea.HasValue)
                {
                    GeoRectangle area = LastRenderedGeoArea.Value;
                    return "PLT|" + AirportCode + "|" + NiceName + "|" + ChartType.ToString() + "|" + georef + "|" +
                        area.MinCoordinate.ToSerializedString() + "|" + area.MaxCoordinate.ToSerializedString() + "|" +
                        mapView + "|" + procedure + "|" + customPath;
                }
                return "PLT|" + AirportCode + "|" + NiceName + "|" + ChartType.ToString() + "|" + georef + "|||" + mapView + "|" + procedure + "|" + customPath;
            }

            /// <summary>
            /// Built once from the airport code, nice name and chart type, then cached; equality,
            /// hashing and ChartList lookups use it.
            /// </summary>
            public string UniqueID
            {
                get
                {
                    if (_uniqueID == null)
                    {
                        _uniqueID = AirportCode + "|" + NiceName + "|" + ChartType.ToString();
                    }
                    return _uniqueID;
                }
            }
        }

        #endregion //FileSet

        public class File : IComparable
        {
            // Charts are made up of a number of files.
            // A file is either an image or a pdf.  The file may be georef'd or not.
            // The latter cannot be shown, since we won't know where the file should be placed onscreen.
            // So, this class is also here to allow us to evaluate a point.  (x,y) and see if a particular Charts.File
            // can represent that point.
            public string Filename;     // fullpathname of the actual file.
            public int PageNum;   // the page number in the chart.  This is the 3rd or 4rd digit in V8 .. V11 

            public int X;   // where to draw this image
            public int Y;
            public int Rotate;   // Rotation 0, 90, 180, or 270 ... in milli-degrees... (not implemented)

            public Charts.FileSet ChartFiles;
            public override string ToString()
            {
                return "File[" + Filename + " : " + PageNum + "]";
            }

            // for samerica
            public double Zoom = 1;

            public File(string filename, int pagenum, FileSet chartFiles)
            {
                Filename = filename;
                PageNum = pagenum;
                ChartFiles = chartFiles;
            }

            /// <summary>
            /// Orders files by page number; obj must be a File.
            /// </summary>
            public int CompareTo(object obj)
            {
                return this.PageNum.CompareTo(((File)obj).PageNum);
            }
        }

        /// <summary>
        /// List of chart file sets, with a lookup by UniqueID.
        /// </summary>
        public class ChartList : List<FileSet>
        {
            public ChartList()
            { }
            public ChartList(int capacity) : base(capacity) { }
            public ChartList(IEnumerable<FileSet> charts) : base(charts) { }

            /// <summary>
            /// Linear scan comparing UniqueID, the same identity that Equals uses.
            /// </summary>
            public bool ContainsChart(FileSet chart)
            {
                string uniqueID = chart.UniqueID;
                foreach (FileSet curChart in this)
                {
                    FileSet c = curChart;
                    if (c.UniqueID == uniqueID)
                    {
                        return true;
                    }
                }
                return false;
            }

        }


    }
}
