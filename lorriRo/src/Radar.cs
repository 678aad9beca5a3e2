/*
 * Keeps a set of radar regions in step with a server index, stores their frame images on disk, and
 * draws the current frame of the region nearest the map centre, optionally animated.
 * Client._SynchronizeWithServer downloads the index and passes each line to
 * Region.DeserializeFromTextLine. That method reuses or creates frames, downloads and unzips
 * missing files, and swaps the region's frame list under the region's lock. Frames from .pix files
 * stay compressed as BinImage palette runs and are decoded on demand into one shared pixel buffer,
 * so only one frame holds decoded pixels at a time. MapLayer chooses a View for the current map
 * position and zoom and renders it, while a 300 ms timer steps the current frame during animation.
 */
using lorriRo.Updating;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using lorriRo.SKExtensions;
using DateTime = System.DateTime;
using Environment = System.Environment;
using Array = System.Array;
using Color = System.Drawing.Color;
using Size = System.Drawing.Size;
using Rectangle = System.Drawing.Rectangle;
using Directory = System.IO.Directory;
using EventHandler = System.EventHandler;
using File = System.IO.File;
using TimeSpan = System.TimeSpan;
using lorriRo.Unzip;

namespace lorriRo
{
    // ============================================================================
    public class Radar
    {
        // --------------------------------------------------------------------
        static bool s_IsUpdating = false;
        /// <summary>
        /// Incremented each time a Frame redraws its bitmap onto its Skia surface; nothing in this
        /// code reads it back.
        /// </summary>
        public static int SurfaceUpdateCount = 0;

        // --------------------------------------------------------------------
        public static void StartUpdating_Delayed()
        {
            // StartUpdating runs after this delay through the platform scheduler; because
            // StartUpdating returns early once the flag is set, calling both the delayed and the
            // direct form has no extra effect.
            int seconds = 7;
            Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(seconds), StartUpdating);
        }

        // --------------------------------------------------------------------
        public static void StartUpdating()
        {
            // Once updating has begun, repeated calls change nothing until StopUpdating clears the
            // flag.
            if (s_IsUpdating)
                return;

            bool isAvailable = true;

            bool is_legacy = false;
            // The flag becomes true unless GPS is disabled, in which case it stays false.
            if (is_legacy || CurrentState.Gps.IsDisabled)
                isAvailable = false;

            if (isAvailable)
            {
                s_IsUpdating = true;
            }
            else if (is_legacy)
            {
                // clean up files we don't need anymore...
                try
                {
                    if (Directory.Exists(Client.TargetFolder))
                    {
                        Utilities.Paths.TryDeleteDirectoryContents(Client.TargetFolder);
                        Utilities.Paths.TryDeleteDirectory(Client.TargetFolder);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Exception while deleting Radar folder: {0}", ex);
                }
            }
        }

        // --------------------------------------------------------------------
        public static void StopUpdating()
        {
            // Only clears the flag, so a later StartUpdating can set it again.
            s_IsUpdating = false;
        }

        // --------------------------------------------------------------------
        public static string UpdateImages(ref bool failed)
        {
            // Returns a short status string for the caller; null means SynchronizeWithServer
            // completed with a download. While the app is in the background no sync is attempted
            // and failed is left untouched.
            if (CurrentState.App.IsApplicationInBackground)
                return "BG";

            // Syncing is also skipped while the modal form on top reports the base type name
            // BaseLicenseForm.
            if (UI.Instance.CurrentModalForm != null && UI.Instance.CurrentModalForm.BaseTypeName == "BaseLicenseForm")
                return "LicFormOpen";

            try
            {
                // Exceptions from the sync, including the one rethrown after an index parse
                // failure, are logged here and returned as "Exception:" plus the message, so
                // callers always receive a string.
                return Client.SynchronizeWithServer(false, ref failed);
            }
            catch(Exception ex)
            {
                Log.Warn("Radar.Client._UpdateImages() failed with exception: {0}", ex);
                return "Exception:" + ex.Message;
            }
        }

        // --------------------------------------------------------------------
        static void _UnzipTestServerFiles()
        {
            // Reads the zip from the resources folder and extracts every entry into
            // Client.TargetFolder.
            string file = Constants.ResourcesDir + "_Server.zip";

            InflateZipFile zf = new InflateZipFile();
            try
            {
                // OpenZipFile returning true is treated as a failure here, the same convention
                // used below for DecompressZipFile and AttachToStream.
                if (zf.OpenZipFile(file))
                {
                    Log.ErrorLimited("_UnzipTestServerFiles() - failed to open Zip File: {0}", file);
                    return;
                }

                string folder = Client.TargetFolder;
                // The "_Server/" subfolder is emptied and recreated, but the entries themselves
                // are extracted relative to the parent folder.
                string subfolder = folder + @"_Server/";

                Utilities.Paths.TryDeleteDirectoryContents(subfolder);
                Utilities.Paths.EnsureDirectoryExists(subfolder);

                foreach (FileHeader fh in zf.ZipDir)
                {
                    // Entries whose name ends in a backslash are directory records, so only the
                    // folder is created for them.
                    if (fh.FileName.EndsWith(@"\"))
                    {
                        Utilities.Paths.EnsureDirectoryExists(folder + fh.FileName);
                    }
                    else
                    {
                        string filepath = folder + fh.FileName;

                        // Both flags are true (overwrite, ignore paths), so entries land flat in
                        // the folder; a failing entry is logged and the loop moves on to the next
                        // one.
                        if (zf.DecompressZipFile(fh, folder, null, true, true))
                            Log.Error("_UnzipTestServerFiles() - Failed: {0}", fh.FileName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("_UnzipTestServerFiles() - Failed: {0}, {1}", file, ex);
            }
            finally
            {
                // The zip is closed on every path, including the early return after a failed open.
                if (zf != null)
                    zf.CloseZipFile();
            }
        }

        // --------------------------------------------------------------------
        public static bool IsShownOnMap
        {
            get
            {
                // When the setting is on, radar always shows. Otherwise it shows only while the
                // weather layer is focused and the last sync is under two hours old: 1.5 hours
                // gives true, and with no sync and no frames TimeSinceLastSynch reports 10 days,
                // so false.
                if (!CurrentState.Settings.ShowNexradOnMap)
                {
                    if (lorriRo.MapLayers.WeatherLayer.IsWeatherFocused)
                        return Client.TimeSinceLastSynch.TotalHours < 2;

                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Name of the index file that is both downloaded into and read from Client.TargetFolder;
        /// during a sync it is first moved aside with a ".bck" suffix.
        /// </summary>
        protected static string ImageIndexFileName = "imageindex.txt";

        /// <summary>
        /// The explicit layout overlays the four channel bytes on the ARGB int. On a little-endian
        /// platform offset 0 is the low byte, so 0x80FF4020 reads as Alpha 0x80, Red 0xFF, Green
        /// 0x40, Blue 0x20.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct Color32
        {
            [FieldOffset(0)]
            public byte Blue;
            [FieldOffset(1)]
            public byte Green;
            [FieldOffset(2)]
            public byte Red;
            [FieldOffset(3)]
            public byte Alpha;
            [FieldOffset(0)]
            public int ARGB;

            public static Color32 FromARGB(int argb)
            {
                return new Color32() { ARGB = argb };
            }

            public Color Color
            {
                // Builds a System.Drawing.Color from the overlaid bytes, so it always matches
                // whatever was last written to ARGB.
                get { return Color.FromArgb(Alpha, Red, Green, Blue); }
            }
        }

        // ====================================================================
        public class BinImage
        {
            static private List<byte> s_Buffer = new List<byte>(100 * 1000);
            static private List<int> s_Palette = new List<int>(256);

            /// <summary>
            /// Counts pixels, not bytes. The 2500 by 1000 bitbank built in the static constructor
            /// holds exactly this many, and ToFrameBitBank compares each image's pixel count
            /// against it.
            /// </summary>
            const int MaxBitbankSize = 2500 * 1000;  // 2500K RGB pixels == 10MB
            /// <summary>
            /// The single pixel buffer every BinImage decodes into. Because it is shared, at most
            /// one frame holds decoded pixels at a time, which is why ToFrameBitBank clears the
            /// previous frame first.
            /// </summary>
            static private Bitmaps.Bitbank s_SharedBitbank;

            /// <summary>
            /// A locked block of zeros used as the copy source when ToFrameBitBank fills long
            /// transparent runs.
            /// </summary>
            static public nint ZeroesBuffer;
            static public readonly int ZeroesBufferLength = 16384;

            // --------------------------------------------------------------------
            static BinImage()
            {
                // The static constructor runs before any BinImage member is used, so the shared
                // bitbank and the zero buffer both exist before the first decode.
                s_SharedBitbank = new Bitmaps.Bitbank("Radar.Shared", 2500, 1000);
                s_SharedBitbank.IsSharedBuffer = true;

                _InitZeroesBuffer();
            }

            /// <summary>
            /// The frame currently attached to the shared bitbank; ToFrameBitBank detaches it
            /// before handing the buffer to another frame. The highest pixel count below is used
            /// only for logging.
            /// </summary>
            static ImageSet.Frame s_LastFrameRendered = null;
            static int s_HighestFramePixelCount;

            // --------------------------------------------------------------------
            static unsafe void _InitZeroesBuffer()
            {
                // The loop clears 4096 ints, which is the 16384 bytes of ZeroesBufferLength, and
                // writes only entries that are not already zero.
                ZeroesBuffer = Platform.MemoryManager.VirtualAllocAndLockWrap(ZeroesBufferLength, "Radar.BinImg.InitZeroesBuff");

                int* pBlack = (int*)ZeroesBuffer;
                for (int i = 0; i < 4096; i++)
                {
                    if (pBlack[i] != 0)
                        pBlack[i] = 0;
                }
            }

            // --------------------------------------------------------------------
            public bool IsNightMode = false;
            /// <summary>
            /// Name is passed as a label when converting to a Bitmap; LoadBitmap sets it to the
            /// frame suffix.
            /// </summary>
            public string Name;
            /// <summary>
            /// _buffer holds run-length data as (count, palette index) byte pairs. _palette holds
            /// ARGB ints after the channel reordering done in _LoadFromFile, where 0 means
            /// transparent.
            /// </summary>
            private byte[] _buffer;
            private int[] _palette;

            public Size Size;

            /// <summary>
            /// The first int of a .pix file must equal this value; any other value makes the load
            /// return null.
            /// </summary>
            public static int FormatVersion = 10000;

            // --------------------------------------------------------------------
            private BinImage(string name, int width, int height)
            {
                Name = name;
                Size = new Size(width, height);
            }

            // --------------------------------------------------------------------
            public void ConfigureForNightMode(bool isNightMode)
            {
                // The early return keeps repeated calls with the same mode from halving or
                // doubling the palette again.
                if (isNightMode == IsNightMode)
                    return;

                IsNightMode = isNightMode;

                // Non-zero entries are halved for night or doubled for day in every channel, and
                // alpha is forced opaque; zero stays transparent. The masks drop the bit that
                // would otherwise move into a neighbouring channel: 0xFF804020 becomes 0xFF402010
                // and then 0xFF804020 again. Odd channel values lose their low bit on a round
                // trip, so 0x81 goes to 0x40 and then to 0x80.
                for (int i = 0; i < _palette.Length; i++)
                {
                    uint argb = (uint)_palette[i];

                    if (argb != 0)
                    {
                        if (IsNightMode)
                            argb = 0xFF000000 | (((argb & 0xFEFEFE) >> 1));
                        else
                            argb = 0xFF000000 | (((argb & 0x7F7F7F) << 1));
                    }
                    _palette[i] = (int)argb;
                }
            }


            // --------------------------------------------------------------------
            public static BinImage LoadFromFile(string name, string filepath)
            {
                // Returns null on a wrong version, an invalid size or any exception while reading.
                return _LoadFromFile(name, filepath);
            }

            // --------------------------------------------------------------------
            private static BinImage _LoadFromFile(string name, string filepath)
            {
                FileStream inStream = null;
                BinaryReader br = null;

                try
                {
                    // The file layout is int32 version, width, height and palette count, then that
                    // many int32 colours, then an int32 byte length and the run bytes.
                    // BinaryReader reads these ints as little-endian.
                    inStream = new FileStream(filepath, FileMode.Open, FileAccess.Read);
                    br = new BinaryReader(inStream);

                    int version = br.ReadInt32();  //? format version

                    if (FormatVersion != version)
                    {
                        Log.Warn("BinImage.LoadFromFile() - wrong format: {0}, {1} != {2}", filepath, version, FormatVersion);
                        return null;
                    }

                    int width = br.ReadInt32();
                    int height = br.ReadInt32();

                    // Limiting the product keeps Size.Width * Size.Height in ToFrameBitBank within
                    // int. For example, 50000 by 50000 is 2.5 billion, which exceeds 2,147,483,647
                    // and is rejected.
                    if (width < 0 || height < 0 || (long)width * height > int.MaxValue)
                    {
                        Log.Warn("BinImage.LoadFromFile() - invalid size: {0}, {1} x {2}", filepath, width, height);
                        return null;
                    }

                    BinImage binImg = new BinImage(name, width, height);

                    int paletteCount = br.ReadInt32();
                    // A negative count throws when the array is allocated, and the catch then
                    // returns null.
                    binImg._palette = new int[paletteCount];

                    for (int i = 0; i < paletteCount; i++)
                    {
                        int argb = br.ReadInt32();

                        // Zero stays transparent. Other entries get red and blue swapped and alpha
                        // forced opaque: 0x00112233 reads as Blue 0x33, Green 0x22, Red 0x11 and
                        // becomes 0xFF332211.
                        if (argb != 0)
                        {
                            Color32 clr = new Color32() { ARGB = argb };
                            argb = ((clr.Blue << 16) | (clr.Green << 8) | clr.Red | unchecked((int)0xFF000000));
                        }
                        binImg._palette[i] = argb;
                    }

                    int bufferLen = br.ReadInt32();
                    // ReadBytes returns fewer bytes if the file ends early; decoding stops at
                    // _buffer.Length, so a short file decodes fewer pixels.
                    binImg._buffer = br.ReadBytes(bufferLen);

                    return binImg;
                }
                catch (Exception ex)
                {
                    Log.Error("BinImage.LoadFromFile() - failed: {0}, {1}", filepath, ex);
                    return null;
                }
                finally
                {
                    // The stream and the reader are closed on every path, including the early null
                    // returns.
                    if (inStream != null)
                        inStream.Close();

                    if (br != null)
                        br.Close();
                }
            }

            // --------------------------------------------------------------------
            public Bitmap ToBitmap(ImageSet.Frame frame)
            {
                // Decodes into the shared bitbank, attaching it to the frame, then converts the
                // frame's bitmap into a Bitmap labelled with this image's name.
                ToFrameBitBank(frame);

                return ImageUtility.BitbankToBitmap(Name, frame.Bitmap);
            }

            // --------------------------------------------------------------------
            public unsafe void ToFrameBitBank(ImageSet.Frame frame)
            {
                // The previous holder of the shared buffer loses its pixel pointer, so its next
                // PrepareBitmapToRender decodes again instead of showing this image's pixels.
                if (s_LastFrameRendered != null)
                    s_LastFrameRendered.ClearBitmap();

                s_LastFrameRendered = frame;

                int pixelCount = Size.Width * Size.Height;
                // Logging only. The percentage is relative to MaxBitbankSize, so a 1,250,000-pixel
                // image logs 50%.
                if (pixelCount > s_HighestFramePixelCount)
                {
                    s_HighestFramePixelCount = pixelCount;
                    Log.Info("Radar.PixelCount.Max: {0} x {1} = {2}K, {3}%", Size.Width, Size.Height,
                        s_HighestFramePixelCount >> 10, 100 * s_HighestFramePixelCount / MaxBitbankSize);
                }

                // For an oversized image, the shared flag of the old bitbank is cleared so it can
                // be deallocated, and a bitbank of exactly this image's size becomes the new
                // shared buffer.
                if (pixelCount > MaxBitbankSize)
                {
                    Log.Error("BinImage.s_SharedBitbank was not large enough: {0} < {1}", MaxBitbankSize, pixelCount);

                    s_SharedBitbank.IsSharedBuffer = false;
                    s_SharedBitbank.Deallocate();

                    s_SharedBitbank = new Bitmaps.Bitbank("Radar.ToFrame.RESIZE." + Size.Width.ToString() + "x" + Size.Height.ToString(), Size.Width, Size.Height);
                    s_SharedBitbank.IsSharedBuffer = true;
                }

                // Width, height and pitch are set on every decode because one buffer serves images
                // of different sizes; pitch is the width times the bytes per pixel.
                Bitmaps.Bitbank bitmap = s_SharedBitbank;
                bitmap.Width = Size.Width;
                bitmap.Height = Size.Height;
                bitmap.Pitch = Size.Width * Bitmaps.PixelFormatByteSize;
                bitmap.BitsPerPixel = Bitmaps.PixelFormatBitSize;

                int* pBits = (int*)bitmap.pBits;
                int pixelsLeft = pixelCount;

                int indx = 0;
                // Each pair paints count+1 pixels in the palette colour, clipped to the pixels
                // still left. For example, the pair (4, 7) writes five pixels of _palette[7]. The
                // loop ends when the data runs out or the image is full.
                while (indx < _buffer.Length && pixelsLeft > 0)
                {
                    int count = _buffer[indx++];
                    int paletteIndex = _buffer[indx++];
                    int argb = _palette[paletteIndex];

                    // Short runs and opaque colours are written one pixel at a time.
                    if (count < 10 || argb != 0)
                    {
                        int run = count + 1;
                        if (run > pixelsLeft)
                            run = pixelsLeft;

                        for (int i = 0; i < run; i++)
                        {
                            *(pBits) = argb;
                            pBits++;
                        }
                        pixelsLeft -= run;
                    }
                    else
                    {
                        // A long transparent run (count of 10 or more with colour 0) absorbs up to
                        // 16 consecutive pairs that share its palette index, then copies zeros in
                        // one block. Each pair contributes count+1 pixels, so (20,5),(30,5) gives
                        // count 50, zeroRun 2 and a total of 52, which is 21 plus 31. The maximum
                        // is 16 times 256 = 4096 pixels, the number of ints _InitZeroesBuffer
                        // clears.
                        int zeroRun = 1;
                        while (zeroRun < 16 && indx < _buffer.Length && _buffer[indx + 1] == paletteIndex)
                        {
                            count += _buffer[indx++];
                            indx++;
                            zeroRun++;
                        }
                        int totalRun = count + zeroRun;
                        if (totalRun > pixelsLeft)
                            totalRun = pixelsLeft;
                        int bytesToCopy = totalRun * Bitmaps.PixelFormatByteSize;

                        Platform.Instance.MemoryCopy((nint)pBits, ZeroesBuffer, (uint)bytesToCopy);
                        pBits += totalRun;
                        pixelsLeft -= totalRun;
                    }
                }

                // Goes through the Frame.Bitmap setter, which rebuilds the frame's SKBitmap and
                // marks its surface dirty unless the same bitbank is already attached.
                frame.Bitmap = bitmap;
            }
        }

        // ====================================================================
        public static class Client
        {
            /// <summary>
            /// Built on first access to Regions by InitializeRegions. The same list serves the
            /// prefix lookups in DeserializeFromTextLine and the views created by MapLayer.
            /// </summary>
            static List<Radar.Region> s_Regions;   // lazy allocate when configured

            /// <summary>
            /// Set true at the end of any sync pass, including one that fell back to the restored
            /// local index. MapLayer.Render draws nothing until it is true.
            /// </summary>
            public static bool IsReadyToRender = false;

            public static string BaseDownloadURL
            {
                get { return Manifest.WxBaseURL; }
            }
            
            public static List<Radar.Region> Regions
            {
                get
                {
                    if (s_Regions == null)
                        s_Regions = InitializeRegions();
                    return s_Regions;
                }
            }

            public static readonly bool IsLocalServer = false;
            /// <summary>
            /// Prefix for the zipped frame downloads; the index download builds its path from the
            /// same literal.
            /// </summary>
            public static string UrlPath = @"wxdata/Radar/";

            public static string lorriRo_ConusFolderURL => CurrentState.Settings.RadarImagesUrl;
            /// <summary>
            /// Root folder for the index file and for one subfolder per region prefix.
            /// </summary>
            public static string TargetFolder = Constants.RadarDir;

            // ----------------------------------------------------------------
            static Time s_EarliestTimeToSynch = Time.Zero;
            /// <summary>
            /// s_EarliestTimeToSynch throttles sync attempts. s_IsFirstClientSynch stays true until
            /// the first non-local sync. s_FailedSynchOnLastTry records a failed download so that a
            /// second failure in a row backs off longer.
            /// </summary>
            static bool s_IsFirstClientSynch = true;
            static bool s_FailedSynchOnLastTry = false;

            /// <summary>
            /// UTC time of the last download that succeeded. Ticks of 0 means none yet in this run,
            /// a case that TimeSinceLastSynch and GetAgeDisplay handle separately.
            /// </summary>
            public static DateTime TimeOfLastSynch = new DateTime(0);

            // ----------------------------------------------------------------
            public static void TriggerQuickSynch()
            {
                // Moves the throttle to one second from now, so the next attempt after that
                // proceeds regardless of any 2- or 12-minute wait already set.
                s_EarliestTimeToSynch = Time.ApplicationTime + Time.FromSeconds(1);
            }

            // ----------------------------------------------------------------
            public static string SynchronizeWithServer(bool localOnly, ref bool failed)
            {
                return _SynchronizeWithServer(localOnly, ref failed);
            }

            // ----------------------------------------------------------------
            static string _SynchronizeWithServer(bool localOnly, ref bool failed)
            {
                // While throttled, returns "TE" without changing any state.
                if (Time.ApplicationTime < s_EarliestTimeToSynch)
                    return "TE";

                // If the map is not rendering, nothing is attempted and the throttle is not
                // advanced, so the next call tries again.
                if (!CurrentState.AviationMap.Presentation.IsRendering)
                    return "MapNotRendering";

                // Resetting the unzip counters means IssuesReported reflects only this pass.
                Radar.Region.ResetStats();

                // Local-only calls leave the initial-sync flag set, so the first server sync still
                // loads only the newest frames.
                bool isInitialClientSynch = s_IsFirstClientSynch;
                if (!localOnly)
                    s_IsFirstClientSynch = false;

                // The next attempt is allowed 7 seconds after the initial sync and 2 minutes after
                // later ones; a repeated failure below extends this to 12 minutes.
                s_EarliestTimeToSynch = Time.ApplicationTime + (isInitialClientSynch ? Time.FromSeconds(7) : Time.FromMinutes(2));

                int ticks = Environment.TickCount;

                string indexFolder = TargetFolder;
                string indexFilepath = indexFolder + ImageIndexFileName;
                string indexFilepath_backup = indexFilepath + ".bck";

                // The current index is moved aside so that a failed download can restore it; a
                // successful download writes a fresh file in its place.
                Utilities.Paths.TryMoveFile(indexFilepath, indexFilepath_backup);

                bool downloaded = false;

                if (!localOnly)
                {
                    string filePath = "wxdata/Radar/" + ImageIndexFileName;
                    // The index is fetched through the GetAspx form of the base URL and written
                    // into TargetFolder.
                    downloaded = DownloadFromServer(BaseDownloadURL, filePath, true,
                        indexFolder, "", ImageIndexFileName, 0);
                }
                else
                {
                    // A local-only call marks failed and goes straight to the restore path, using
                    // the cached index.
                    failed = true;
                }

                if (!downloaded)
                {
                    // Restores the previous index so the cached frames can still be listed.
                    Utilities.Paths.TryMoveFile(indexFilepath_backup, indexFilepath);
                    IsReadyToRender = true;

                    // IsReadyToRender was just set, so only the initial-sync flag decides here.
                    // Later syncs stop with "CantSync": the first failure in a row keeps the
                    // 2-minute wait and the second sets 12 minutes. The initial sync instead
                    // carries on and loads images from the restored local index.
                    if (!isInitialClientSynch && IsReadyToRender)
                    {
                        if (s_FailedSynchOnLastTry)
                            s_EarliestTimeToSynch = Time.ApplicationTime + Time.FromMinutes(12);

                        s_FailedSynchOnLastTry = true;
                        return "CantSync";
                    }

                    // else continue...
                    if (!localOnly)
                        isInitialClientSynch = false;
                }
                // Reaching this point means either a successful download or the initial or local
                // fallback, so the failure streak resets.
                s_FailedSynchOnLastTry = false;

                // With neither a download nor a backup there is no index, so failed is set and
                // "IndexMissing" returned.
                if (!File.Exists(indexFilepath))
                {
                    Log.Warn("Can't find Radar Index file: {0}", indexFilepath);
                    failed = true;
                    return "IndexMissing";
                }

                StreamReader reader = new StreamReader(indexFilepath);
                string countStr = "";
                string textLine = "";

                try
                {
                    // The index starts with a line holding the region count, followed by one line
                    // per region. A null first line returns "NoRegionCount"; a count that is not
                    // an integer throws into the catch.
                    countStr = reader.ReadLine();

                    if (countStr == null)
                        return "NoRegionCount";

                    int count = int.Parse(countStr);

                    for (int i = 0; i < count; i++)
                    {
                        textLine = reader.ReadLine();

                        int percentage = (i * 100 / count);

                        // The initial-sync flag is passed as loadOnlyLatest, so the first sync
                        // keeps only the newest usable frame per region and deletes nothing. A
                        // missing line is logged by DeserializeFromTextLine and skipped.
                        Radar.Region.DeserializeFromTextLine(textLine,
                        isInitialClientSynch, percentage, localOnly);
                    }

                    // Messages appear only after a real download; IssuesReported is set by
                    // Background_UnzipStream during this pass.
                    if (downloaded)
                    {
                        if (Radar.Region.IssuesReported)
                            CurrentState.App.MessageControl.AddMessage(5, "NEXRAD ISSUES DETECTED");
                        else
                            CurrentState.App.MessageControl.AddMessage(2, "Nexrad Update Complete [" + count.ToString() + "]");

                    }

                }
                catch (System.Exception ex)
                {
                    // Logs the count line, the failing line and up to 200 characters of what
                    // follows, then rethrows so UpdateImages can report the error; the finally
                    // still closes the reader.
                    string rest = reader.ReadToEnd();
                    if (rest.Length > 200)
                        rest = rest.Substring(0, 200);

                    Log.ErrorLimited("Client.SynchWithServer() - failed: {0},\nRC={1},\nTL={2},\nFC={3}", indexFilepath, countStr, textLine, rest);
                    throw ex;
                }
                finally
                {
                    reader.Close();
                }

                int deltaTicks = Environment.TickCount - ticks;
                DebugTimer.SetEventResult("RadarSynch", deltaTicks);

                // Sleeps in 5 ms steps, refreshing application time each time, until
                // BackgroundUnzipExpiration has passed; every unzip resets that value to
                // Time.Zero.
                while (Time.ApplicationTime < Region.BackgroundUnzipExpiration)
                {
                    Utilities.ThreadSleep(5);
                    Time.UpdateApplicationTime();
                }

                if (downloaded)
                {
                    // The sync time is saved in persistent state, and SaveIfNeeded(true) writes it
                    // out.
                    TimeOfLastSynch = Time.UtcNow;
                    CurrentState.PersistentState.LastRadarUpdateTicks = TimeOfLastSynch.Ticks;
                    CurrentState.PersistentState.SaveIfNeeded(true);
                }

                // After any completed pass the layer may render. "SyncFailed" means cached data
                // was used; null means a full update.
                IsReadyToRender = true;

                if (downloaded == false)
                    return "SyncFailed";

                return null;
            }

            // ----------------------------------------------------------------
            public static TimeSpan TimeSinceLastSynch
            {
                get
                {
                    // If no sync has happened in this run, the age is estimated from the newest
                    // frame of the active images plus five minutes; with no frames it is reported
                    // as 10 days.
                    DateTime lastSynch = TimeOfLastSynch;

                    if (lastSynch.Ticks == 0)
                    {
                        ImageSet radarImgs = Radar.MapLayer.View.ActiveImages;

                        // estimate from most recent imageset
                        if (radarImgs != null && radarImgs.Frames.Count > 0 && radarImgs.Frames[0] != null)
                        {
                            lastSynch = radarImgs.Frames[0].TimeStampUTC;
                            lastSynch = lastSynch.AddMinutes(5);
                        }
                        else
                        {
                            return TimeSpan.FromDays(10);
                        }
                    }

                    TimeSpan age = Time.UtcNow - lastSynch;

                    // A reference time in the future yields zero rather than a negative age.
                    if (age.TotalMilliseconds < 0)
                        age = new TimeSpan(0);

                    return age;
                }
            }

            // ----------------------------------------------------------------
            static string _ConvertServerFileNameToLocalFilename(string serverName)
            {
                // Backslashes become dashes, so "conus\a.pix" maps to "radar-conus-a.pix".
                return ("radar-" + serverName.Replace(@"\", "-"));
            }

            public static Stream DownloadFromZipStreamFromServer(string baseUrl, 
                string targetFolder, string subFolder, string filename, long expectedByteLength)
            {
                // The relative path is UrlPath plus subFolder plus filename, and the whole file is
                // downloaded into memory through the GetAspx form of BaseDownloadURL. Callers
                // check the returned stream for null.
                string url = UrlPath + subFolder + filename;
                Stream outStream;
                Downloader.DownloadFileStreamIntoMemory(
                    Manifest.ConvertToGetAspxUrl(BaseDownloadURL, url), out outStream);

                return outStream;
            }

            // ----------------------------------------------------------------
            public static bool DownloadFromServer(string baseURL, string relPath, 
                bool useGetASpx,
                string targetFolder, string subFolder, string filename, long expectedByteLength)
            {
                // Any false result or exception from Downloader.DownloadFile becomes false with a
                // log entry, so callers check File.Exists before using the file.
                try
                {
                    if (Downloader.DownloadFile(baseURL, relPath, useGetASpx,
                        targetFolder, filename, subFolder))
                    {
                        return true;
                    }

                    Log.Warn("Radar.DownloadFile() - failed: {0}", filename);
                    return false;
                }
                catch (System.Exception ex)
                {
                    Log.Error("Radar.DownloadFromServer() - exception: {0}, {1}, {2}, {3}, {4}",
                        baseURL, targetFolder, subFolder, filename, ex);
                    return false;
                }
            }
        }

        // ====================================================================
        protected static List<Radar.Region> InitializeRegions()
        {
            // List order matters: GetRegion returns the first prefix match, and _Render breaks
            // distance ties in favour of the earlier view. The constructor arguments are name,
            // prefix, gfw prefix, isConus, scale-down factor, and minimum and maximum zoom, with
            // both zooms stored minus one.
            List<Radar.Region> regions = new List<Radar.Region>(11);

            // Scale-down factor 2, and zoom 22 to 99 is stored as 21 to 98.
            regions.Add(new Region("Mainland USA", "Conus", "latest_radaronly", true, 2, 22, 99));
            // Two-argument regions use the defaults: conus, scale factor 1 and zoom 1 to 21,
            // stored as 0 to 20.
            regions.Add(new Region("SouthEast USA", "southeast"));
            regions.Add(new Region("NorthEast USA", "northeast"));
            regions.Add(new Region("Great Lakes", "centgrtlakes"));
            regions.Add(new Region("Lower MS Valley", "southmissvly"));
            regions.Add(new Region("Upper MS Valley", "uppermissvly"));
            regions.Add(new Region("South Plains USA", "southplains"));
            regions.Add(new Region("N. Rockies USA", "northrockies"));
            regions.Add(new Region("S. Rockies USA", "southrockies"));
            regions.Add(new Region("Pacific NW USA", "pacnorthwest"));
            regions.Add(new Region("Pacific SW USA", "pacsouthwest"));
            regions.Add(new Region("Hawaiian Islds", "hawaii", null, true, 1, 0, 99));
            // Single-site entries are not conus and use zoom 1 to 20, stored as 0 to 19.
            regions.Add(new Region("Bethel, AK", "ABC", "ABC_N0R_0", false, 1, 0, 20));
            regions.Add(new Region("Biorka Island, AK", "ACG", "ACG_N0R_0", false, 1, 0, 20));
            regions.Add(new Region("Nome, AK", "AEC", "AEC_N0R_0", false, 1, 0, 20));
            regions.Add(new Region("Kenai, AK", "AHG", "AHG_N0R_0", false, 1, 0, 20));
            regions.Add(new Region("Middleton Is., AK", "AIH", "AIH_N0R_0", false, 1, 0, 20));
            regions.Add(new Region("King Salmon, AK", "AKC", "AKC_N0R_0", false, 1, 0, 20));
            regions.Add(new Region("Pedro Dome, AK", "APD", "APD_N0R_0", false, 1, 0, 20));
            // The prefix "alaska" makes the constructor set IsManualComposite, so FindCenter uses
            // a fixed centre instead of the bounds.
            Region alaska = new Region("ALASKA", "alaska", null, false, 2, 21, 99);
            regions.Add(alaska);

            return regions;
        }

        // ====================================================================
        protected static Region GetRegion(List<Radar.Region> regions, string prefix)
        {
            // Linear search with exact, case-sensitive string equality; returns null when nothing
            // matches, and DeserializeFromTextLine then returns null as well.
            foreach (Radar.Region reg in regions)
                if (reg.Prefix == prefix)
                    return reg;

            return null;
        }

        // ====================================================================
        public class ImageSet
        {
            static public int FileFormatVersion = 1001;

            // --------------------------------------------------------------------
            const int BytesPerMegabytes = 1048576;
            const int MinBytes = 2 * BytesPerMegabytes;

            /// <summary>
            /// BaseName is the region prefix and forms the first part of every frame file name.
            /// </summary>
            public string BaseName;
            /// <summary>
            /// Frames are kept newest first (index 0 is the newest). InsertFrame maintains this,
            /// GetFrameForTime and Animate rely on it, and DeserializeFromTextLine copies the index
            /// line's order.
            /// </summary>
            public List<Radar.ImageSet.Frame> Frames;
            /// <summary>
            /// Index into Frames of the frame to draw; the animation timer moves it.
            /// </summary>
            public int CurrentFrameNumber;

            /// <summary>
            /// Shared by every _BlurPixel call, so blur output varies from call to call.
            /// </summary>
            static Random _randomizer = new Random();

            public static unsafe Bitmaps.Bitbank ScaleDownImage(Bitmaps.Bitbank bitmap, int scaleDownFactor)
            {
                int w = bitmap.Width;
                int h = bitmap.Height;

                // Integer division drops trailing rows and columns: 101 by 75 with factor 2 gives
                // 50 by 37.
                int w2 = w / scaleDownFactor;
                int h2 = h / scaleDownFactor;

                Bitmaps.Bitbank bitmap2 = new Bitmaps.Bitbank("Radar.ScaleDown", w2, h2);

                uint* pPixels = (uint*)bitmap.pBits;
                uint* pPixels2 = (uint*)bitmap2.pBits;

                for (int y = 0; y < h2; y++)
                {
                    for (int x = 0; x < w2; x++)
                    {
                        int offset2 = (y * w2) + x;
                        int offset = (y * scaleDownFactor) * w + (x * scaleDownFactor);

                        // If the block's top-left pixel is transparent, the output pixel is
                        // transparent whatever the rest of the block holds.
                        if (pPixels[offset] == 0)
                        {
                            pPixels2[offset2] = 0;
                            continue;
                        }

                        Color color = Color.FromArgb(0);
                        int priority = 0;

                        // Keeps the highest-priority pixel in the block, and the first one wins a
                        // tie. Examples: R=200, G=100, B=50 ranks 3; R=200, G=30, B=50 ranks 4;
                        // R=100, G=90 ranks 1. Priority 0 is never chosen, so a block with only
                        // such pixels yields Color.FromArgb(0), which is transparent.
                        for (int my = 0; my < scaleDownFactor; my++)
                        {
                            for (int mx = 0; mx < scaleDownFactor; mx++)
                            {
                                offset = ((y * scaleDownFactor) + my) * w + (x * scaleDownFactor) + mx;

                                Color pixel = Color.FromArgb((int)pPixels[offset]);
                                int p = 0;

                                if (pixel.R > 160)
                                {
                                    if (pixel.B > 100)
                                        p = (pixel.G > 40) ? 6 : 5;
                                    else if (pixel.G > 80)
                                        p = (pixel.G > 160) ? 2 : 3;
                                    else
                                        p = 4;
                                }
                                else if (pixel.G > 60)
                                {
                                    p = 1;
                                }

                                if (p > priority)
                                {
                                    color = pixel;
                                    priority = p;
                                }
                            }
                        }

                        uint argb = (uint)color.ToArgb();
                        pPixels2[offset2] = argb;
                    }
                }
                // The source is freed and the caller owns the returned bitbank; LoadBitmap
                // replaces Frame.Bitmap with it.
                bitmap.Deallocate();

                return bitmap2;
            }

            /// <summary>
            /// Null when there are no frames; otherwise the frame at CurrentFrameNumber.
            /// </summary>
            public Frame CurrentFrame { get { return ((Frames.Count == 0) ? null : Frames[CurrentFrameNumber]); } }

            public ImageSet(string baseName)
            {
                BaseName = baseName;
                CurrentFrameNumber = 0;
                Frames = new List<Frame>();
            }

            public bool IsFinalFrame
            {
                // True once CurrentFrameNumber has moved past the last frame.
                get { return (CurrentFrameNumber >= Frames.Count); }
            }

            public Frame FindFrame(string suffix)
            {
                // Exact suffix match, first hit; this lets DeserializeFromTextLine reuse Frame
                // objects and their decoded images across syncs.
                foreach (Frame frame in Frames)
                    if (frame.Suffix == suffix)
                        return frame;

                return null;
            }

            public void InsertFrame(Frame frame)
            {
                // Inserts before the first frame that is not newer, keeping newest first; an equal
                // timestamp goes ahead of the existing frame. Inserting 12:10 into frames at 12:20
                // and 12:00 places it at index 1.
                for (int i = 0; i < Frames.Count; i++)
                {
                    Frame cur = Frames[i];
                    if (frame.TimeStampUTC.Ticks >= cur.TimeStampUTC.Ticks)
                    {
                        Frames.Insert(i, frame);
                        return;
                    }
                }
                Frames.Add(frame);
            }

            public void ResetFrame() { CurrentFrameNumber = 0; }
            public override string ToString() { return "RadarImg[" + BaseName + " = " + Frames.Count.ToString() + "]"; }
            /// <summary>
            /// File names have the form BaseName_Suffix.pix, and LoadAllFrames and
            /// DeserializeFromTextLine look frames up on disk by this name.
            /// </summary>
            public string GetFileName(Frame frame) { return BaseName + "_" + frame.Suffix + ".pix"; }

            public void DeleteFrameImage(string baseFolder, Frame frame)
            {
                Utilities.Paths.TryDeleteFile(baseFolder + BaseName + @"/" + GetFileName(frame));
            }

            public int GetFrameForTime(DateTime dateTime)
            {
                // Returns -1 for an empty set and 0 when the time is at or after the newest frame.
                if (Frames.Count == 0)
                    return -1;

                long time = dateTime.Ticks;

                if (time >= Frames[0].TimeStampUTC.Ticks)
                    return 0;

                // prev holds how far the previous, newer frame lies after the time. At the first
                // frame older than the time, that frame is returned if it is closer, otherwise the
                // previous one. With frames 12:20, 12:10, 12:00: 12:04 returns 2; 12:07 returns 1,
                // since 7 is not below 6. If every frame is newer, the last index is returned.
                long prev = long.MaxValue;  // initially place this on the next frame

                for (int i = 0; i < Frames.Count; i++)
                {
                    Frame frame = Frames[i];
                    long delta = time - frame.TimeStampUTC.Ticks;

                    if (delta > 0)
                    {
                        if (delta < prev)
                            return i;
                        return (i - 1);
                    }

                    prev = -delta;
                }

                return (Frames.Count - 1);
            }

            // ====================================================================
            public class Frame
            {
                /// <summary>
                /// The suffix carries the timestamp parsed in the constructor and also forms the
                /// file name.
                /// </summary>
                public string Suffix;
                public DateTime TimeStampUTC;

                /// <summary>
                /// _bitmap may be the shared BinImage bitbank and is cleared when another frame
                /// decodes. _skBitmap wraps the same pixels. _skSurface is created once and used
                /// for GL drawing.
                /// </summary>
                private Bitmaps.Bitbank _bitmap;
                private SkiaSharp.SKBitmap _skBitmap;
                private SkiaSharp.SKSurface _skSurface;

                /// <summary>
                /// The compressed source for .pix frames; null for gif and png frames, which keep
                /// their own pixels.
                /// </summary>
                public BinImage BinImage;

                public Bitmaps.Bitbank Bitmap
                {
                    get
                    {
                        return _bitmap;
                    }

                    set
                    {
                        // Assigning an equal bitbank returns early without rebuilding the SKBitmap
                        // or marking the surface dirty.
                        if (_bitmap.IsEqualTo(value))
                            return;

                        _bitmap = value;
                        // The SKBitmap is rebuilt as premultiplied over the new pixels. The
                        // surface is made once, at the size of the first assignment, and reused.
                        // The dirty flag makes GL rendering call UpdateSurface before drawing.
                        _skBitmap = _bitmap.ConfigureSKBitmap(_skBitmap, SkiaSharp.SKAlphaType.Premul);

                        if (_skSurface == null)
                            _skSurface = global::Bitmap.CreateSurface("RadarView", value.Width, value.Height, null, SkiaSharp.SKAlphaType.Unpremul);

                        IsSurfaceDirty = true;
                    }
                }

                public SkiaSharp.SKBitmap SKBitmap { get { return _skBitmap; } }

                public bool IsSurfaceDirty { get; private set; }

                public SkiaSharp.SKSurface SKSurface
                {
                    get { return _skSurface; }
                }

                // --------------------------------------------------------
                public void UpdateSurface()
                {
                    try
                    {
                        // The flag is cleared before drawing, so if DrawBitmap throws, the error
                        // is logged and the surface is not redrawn until the next Bitmap
                        // assignment marks it dirty again.
                        SurfaceUpdateCount++;
                        IsSurfaceDirty = false;
                        _skSurface.Canvas.DrawBitmap(_skBitmap, 0, 0, (SkiaSharp.SKPaint)null);
                    }
                    catch (System.Exception ex)
                    {
                        Log.ErrorLimited("Radar.UpdateSurface() - failed: {0}", ex);
                    }
                }

                // --------------------------------------------------------
                public void ClearBitmap()
                {
                    // With the pixel pointer and SKBitmap dropped, IsBitmapValid depends on
                    // BinImage alone, and PrepareBitmapToRender will decode again.
                    _bitmap.pBits = System.IntPtr.Zero;
                    _skBitmap = null;
                }

                public bool IsBitmapValid
                {
                    get
                    {
                        // A frame counts as valid when it has pixels or a BinImage it can decode
                        // from.
                        return (Bitmap.pBits != System.IntPtr.Zero || BinImage != null);
                    }
                }

                // --------------------------------------------------------
                public bool PrepareBitmapToRender()
                {
                    // A BinImage frame is decoded when another frame has taken the shared pixels
                    // or the night mode has changed. The palette is adjusted first so the decoded
                    // pixels match the current mode, and the decode time is recorded.
                    if (BinImage != null)
                    {
                        if (Bitmap.pBits == System.IntPtr.Zero || CurrentState.IsNightMode != BinImage.IsNightMode)
                        {
                            BinImage.ConfigureForNightMode(CurrentState.IsNightMode);
                            
                            int start_time = Environment.TickCount;
                            BinImage.ToFrameBitBank(this);
                            
                            int delta_time = Environment.TickCount - start_time;
                            DebugTimer.SetEventResult("Radar.FramePrep", delta_time);                            
                        }
                    }

                    // Reports whether pixels are present; gif and png frames pass through
                    // unchanged.
                    return (Bitmap.pBits != System.IntPtr.Zero);
                }

                /// <summary>
                /// Added to every timestamp parsed from a suffix.
                /// </summary>
                static private TimeSpan FrameTimeOffset = TimeSpan.FromMinutes(10);

                public Frame(string suffix)
                {
                    Suffix = suffix;
                    TimeStampUTC = ParseDateTime(suffix, FrameTimeOffset);
                }

                public override string ToString()
                {
                    // Shows "<LOADED>" when pixels are present, the plain form when only a
                    // BinImage is available, and "<NULL>" otherwise.
                    if (IsBitmapValid)
                        return "Frame[" + Suffix + (Bitmap.pBits != System.IntPtr.Zero ? "<LOADED>" : "") + "]";

                    return "Frame<NULL>[" + Suffix + "]";
                }

                // --------------------------------------------------------
                public static DateTime ParseDateTime(string dateStr, TimeSpan offset)
                {
                    // Reads fixed positions: 0-3 year, 4-5 month, 6-7 day, character 8 skipped,
                    // 9-10 hour, 11-12 minute, with seconds set to zero and the offset added. Any
                    // parse or range failure returns the current UTC time, so a malformed suffix
                    // is treated as the newest.
                    try
                    {
                        int year = int.Parse(dateStr.Substring(0, 4));
                        int month = int.Parse(dateStr.Substring(4, 2));
                        int day = int.Parse(dateStr.Substring(6, 2));
                        int hour = int.Parse(dateStr.Substring(9, 2));
                        int minute = int.Parse(dateStr.Substring(11, 2));

                        return (new DateTime(year, month, day, hour, minute, 0) + offset);
                    }
                    catch
                    {
                        // NOP
                    }

                    return Time.UtcNow;
                }

                // --------------------------------------------------------
                public bool LoadBitmap(string filepath, bool filterAndBlur, int scaleDownFactor, out Size origSize)
                {
                    // Defaults to an empty size so the out value is set even when loading fails.
                    origSize = default(Size);

                    try
                    {
                        // The extension decides the path: gif and png are loaded as Bitmaps and
                        // copied into the frame's own bitbank, while anything else is read as a
                        // .pix BinImage and decoded later.
                        if (filepath.EndsWith(".gif") || filepath.EndsWith(".png"))
                        {
                            using (Bitmap bitmap = Bitmaps.LoadFromFile(filepath))
                            {
                                // A null result from loading the file means failure.
                                if (bitmap == null)   // some bad bitmaps are coming from server
                                    return false;

                                Bitmap = ImageUtility.BitmapToBitbank("RadarImage", bitmap);

                                origSize = new Size(Bitmap.Width, Bitmap.Height);
                            }
                        }
                        else
                        {
                            BinImage = BinImage.LoadFromFile(this.Suffix, filepath);

                            // Reports the size of the still-undecoded BinImage. Any exception in
                            // this method makes it return false.
                            origSize = BinImage.Size;
                        }

                        // With filterAndBlur, the image is decoded, filtered, optionally scaled
                        // down (replacing Bitmap and freeing the old one) and blurred in place.
                        // The callers shown here pass false, so only opaque black is cleared.
                        if (filterAndBlur)
                        {
                            PrepareBitmapToRender();

                            FilterPixels(Bitmap);

                            if (scaleDownFactor > 1)
                                Bitmap = ScaleDownImage(Bitmap, scaleDownFactor);

                            BlurImage(Bitmap);
                        }
                        else
                        {
                            // Turns exact opaque black into transparent so it does not cover the
                            // map.
                            _FilterOpaqueBlackPixels(Bitmap);
                        }
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }  // Radar.ImageFrm

            public static void FilterPixels(Bitmaps.Bitbank src)
            {
                _FilterPixels(src);
            }

            private static unsafe void _FilterOpaqueBlackPixels(Bitmaps.Bitbank src)
            {
                // Only the exact value 0xFF000000 is changed; near-black pixels are kept.
                int w = src.Width;
                int h = src.Height;

                uint* pPixels = (uint*)src.pBits;

                for (int y = 0; y < h; y++)
                {
                    int offset = y * w;

                    for (int x = 0; x < w; x++)
                    {
                        if (pPixels[offset] == 0xFF000000)
                            pPixels[offset] = 0;

                        offset++;
                    }
                }
            }

            private static unsafe void _FilterPixels(Bitmaps.Bitbank src)
            {
                // These six colours are built with Color.FromArgb(r, g, b), which gives alpha 255,
                // so only fully opaque exact matches are cleared below.
                Color shadowRed = Color.FromArgb(100, 100, 100);
                uint shadedRed = (uint)shadowRed.ToArgb();

                Color shadowGreen = Color.FromArgb(153, 153, 102);
                uint shadedGreen = (uint)shadowGreen.ToArgb();

                Color shadowBlue = Color.FromArgb(204, 204, 153);
                uint shadedBlue = (uint)shadowBlue.ToArgb();

                Color shadowHigh = Color.FromArgb(102, 51, 102);
                uint shadedHigh = (uint)shadowHigh.ToArgb();

                Color shadowHighRed = Color.FromArgb(153, 102, 153);
                uint shadedHighRed = (uint)shadowHighRed.ToArgb();

                Color shadowHighGreen = Color.FromArgb(204, 153, 204);
                uint shadedHighGreen = (uint)shadowHighGreen.ToArgb();

                int w = src.Width;
                int h = src.Height;

                uint* pPixels = (uint*)src.pBits;

                for (int ty = 0; ty < h; ty++)
                {
                    int offset = ty * w;

                    for (int tx = 0; tx < w; tx++, offset++)
                    {
                        uint srcPixel = pPixels[offset];

                        // Transparent pixels are left as they are.
                        if (srcPixel == 0)
                            continue;

                        Color srcColor = Color.FromArgb((int)srcPixel);

                        // Bright-blue pixels are cleared unless red is at least 100 and green at
                        // most 100. R=50, G=50, B=200 is cleared; R=150, G=80, B=200 is kept.
                        if (srcColor.B > 160)
                        {
                            if (srcColor.R < 100 || srcColor.G > 100)
                            {
                                pPixels[offset] = 0;
                                continue;
                            }
                        }

                        // All six listed colours have blue of at least 100, so this test only
                        // narrows the candidates before the exact comparisons.
                        if (srcColor.B >= 99)
                        {
                            if (srcPixel == shadedRed || srcPixel == shadedGreen || srcPixel == shadedBlue || srcPixel == shadedHigh || srcPixel == shadedHighRed || srcPixel == shadedHighGreen)
                            {
                                pPixels[offset] = 0;
                                continue;
                            }
                        }
                    }
                }
            }

            // ====================================================================
            public static void BlurImage(Bitmaps.Bitbank src)
            {
                // Blurs the image in place; errors are logged inside _BlurImage.
                _BlurImage(src);
            }

            /// <summary>
            /// A scratch pixel buffer kept across calls; s_blurBufferSize is its capacity in
            /// pixels.
            /// </summary>
            static nint s_blurBuffer;
            static int s_blurBufferSize = 0;

            // ====================================================================
            public static void _BlurImage(Bitmaps.Bitbank src)
            {
                try
                {
                    int w = src.Width;
                    int h = src.Height;

                    // Despite its name, bytes holds the pixel count. The buffer grows to 1.5 times
                    // that when too small: 400 by 300 is 120,000 pixels, giving 180,000, and later
                    // images up to that size reuse it.
                    int bytes = (w * h);
                    if (s_blurBuffer == nint.Zero || s_blurBufferSize < bytes)
                    {
                        if (s_blurBuffer != nint.Zero)
                            Platform.MemoryManager.DeAllocateMemBlock(s_blurBuffer, s_blurBufferSize);

                        s_blurBufferSize = (int)((bytes) * 1.5);
                        s_blurBuffer = Platform.MemoryManager.VirtualAllocAndLockWrap(s_blurBufferSize * Bitmaps.PixelFormatByteSize, "Radar.BlurImg");
                    }

                    // Two passes, source to scratch and scratch back to source, so the blur is
                    // applied twice and the result ends up in src; the random green and blue shift
                    // is applied on each pass.
                    _BlurImage(src.pBits, s_blurBuffer, h, w);
                    _BlurImage(s_blurBuffer, src.pBits, h, w);
                }
                catch (System.Exception ex)
                {
                    // On failure the error is logged with the image size and src is not replaced.
                    Log.ErrorLimited("Radar._BlurImage() failed: {0} x {1}, {2}", src.Width, src.Height, ex);
                }
            }

            // ====================================================================
            static unsafe void _BlurImage(nint srcPixelsPtr, nint destPixelsPtr, int h, int w)
            {
                uint* srcPixels = (uint*)srcPixelsPtr;
                uint* destPixels = (uint*)destPixelsPtr;

                // Only interior pixels are processed, and transparent source pixels stay
                // transparent, so the blur never spreads into empty areas.
                for (int ty = 1; ty < (h - 1); ty++)
                {
                    for (int tx = 1; tx < (w - 1); tx++)
                    {
                        uint pColor = 0;
                        int offset = (ty * w) + tx;

                        if (srcPixels[offset] != 0)
                        {
                            // Offset of the top-left pixel of the 3 by 3 window around this pixel.
                            int o = offset - w - 1;
                            pColor = _BlurPixel(srcPixels, o, w);
                        }
                        destPixels[offset] = pColor;
                    }
                }

                // The first and last rows and columns are always set transparent; a 10 by 10 image
                // keeps only its 64 interior pixels.
                int rowOffset = (h - 1) * w;
                for (int x = 0; x < w; x++)
                {
                    destPixels[x] = 0;
                    destPixels[rowOffset + x] = 0;
                }

                int colOffset = w - 1;
                for (int y = 1; y < (h - 1); y += 1)
                {
                    int o = (y * w);
                    destPixels[o] = 0;
                    destPixels[o + colOffset] = 0;
                }
            }

            // ====================================================================
            static unsafe uint _BlurPixel(uint* pixels, int offset, int w)
            {
                // Reads the window row by row, stepping w-3 to reach the next row's left pixel.
                Color clr_00 = Color.FromArgb((int)pixels[offset++]);
                Color clr_01 = Color.FromArgb((int)pixels[offset++]);
                Color clr_02 = Color.FromArgb((int)pixels[offset++]);
                offset += w - 3;
                Color clr_03 = Color.FromArgb((int)pixels[offset++]);
                Color clr_04 = Color.FromArgb((int)pixels[offset++]);
                Color clr_05 = Color.FromArgb((int)pixels[offset++]);
                offset += w - 3;
                Color clr_06 = Color.FromArgb((int)pixels[offset++]);
                Color clr_07 = Color.FromArgb((int)pixels[offset++]);
                Color clr_08 = Color.FromArgb((int)pixels[offset++]);

                // A centre green above 140 is lowered by 0 to 29, and a blue below 230 is raised
                // by 0 to 23, which peaks at 252 and stays within a byte.
                if (clr_04.G > 140)
                {
                    int g = clr_04.G - _randomizer.Next(30);
                    int b = clr_04.B;
                    if (b < 230)
                        b += _randomizer.Next(24);

                    clr_04 = Color.FromArgb(clr_04.R, g, b);   // reduce greens a bit
                }

                int red = 0;
                int green = 0;
                int blue = 0;

                // Each weight set sums to its divisor, so results stay within 0 to 255. In the
                // first case red is 4×12+4×16+400=512 (shift 9) and green and blue are
                // 48+64+144=256 (shift 8). The second case is 36+48+428=512 for all channels. In
                // the last case red and blue are 96+128+32=256 and green is 72+96+88=256.
                if (clr_04.R > 100)
                {
                    if (clr_04.G > 100 && clr_04.B < 60)
                    {
                        red = ((12 * clr_00.R) + (16 * clr_01.R) + (12 * clr_02.R) + (16 * clr_03.R) + (400 * clr_04.R) + (16 * clr_05.R) + (12 * clr_06.R) + (16 * clr_07.R) + (12 * clr_08.R)) >> 9;
                        green = ((12 * clr_00.G) + (16 * clr_01.G) + (12 * clr_02.G) + (16 * clr_03.G) + (144 * clr_04.G) + (16 * clr_05.G) + (12 * clr_06.G) + (16 * clr_07.G) + (12 * clr_08.G)) >> 8;
                        blue = ((12 * clr_00.B) + (16 * clr_01.B) + (12 * clr_02.B) + (16 * clr_03.B) + (144 * clr_04.B) + (16 * clr_05.B) + (12 * clr_06.B) + (16 * clr_07.B) + (12 * clr_08.B)) >> 8;
                    }
                    else
                    {
                        red = ((9 * clr_00.R) + (12 * clr_01.R) + (9 * clr_02.R) + (12 * clr_03.R) + (428 * clr_04.R) + (12 * clr_05.R) + (9 * clr_06.R) + (12 * clr_07.R) + (9 * clr_08.R)) >> 9;
                        green = ((9 * clr_00.G) + (12 * clr_01.G) + (9 * clr_02.G) + (12 * clr_03.G) + (428 * clr_04.G) + (12 * clr_05.G) + (9 * clr_06.G) + (12 * clr_07.G) + (9 * clr_08.G)) >> 9;
                        blue = ((9 * clr_00.B) + (12 * clr_01.B) + (9 * clr_02.B) + (12 * clr_03.B) + (428 * clr_04.B) + (12 * clr_05.B) + (9 * clr_06.B) + (12 * clr_07.B) + (9 * clr_08.B)) >> 9;
                    }
                }
                else
                {
                    red = ((24 * clr_00.R) + (32 * clr_01.R) + (24 * clr_02.R) + (32 * clr_03.R) + (32 * clr_04.R) + (32 * clr_05.R) + (24 * clr_06.R) + (32 * clr_07.R) + (24 * clr_08.R)) >> 8;
                    green = ((18 * clr_00.G) + (24 * clr_01.G) + (18 * clr_02.G) + (24 * clr_03.G) + (88 * clr_04.G) + (24 * clr_05.G) + (18 * clr_06.G) + (24 * clr_07.G) + (18 * clr_08.G)) >> 8;
                    blue = ((24 * clr_00.B) + (32 * clr_01.B) + (24 * clr_02.B) + (32 * clr_03.B) + (32 * clr_04.B) + (32 * clr_05.B) + (24 * clr_06.B) + (32 * clr_07.B) + (24 * clr_08.B)) >> 8;

                    // A dark result has its green raised to 96 so it does not come out near black.
                    if (green < 69 && red < 42 && blue < 42)
                        green = 96;
                }

                // Each channel is rounded down to a multiple of 4, so 203 becomes 200.
                red = (red >> 2) << 2;
                green = (green >> 2) << 2;
                blue = (blue >> 2) << 2;

                // The output is always opaque; the neighbours' alpha values are ignored.
                Color bg = Color.FromArgb(red, green, blue);
                return (uint)bg.ToArgb();
            }
        }  // Radar.ImageSet

        // ====================================================================
        public class Region
        {
            public string Name;
            public string Prefix;
            /// <summary>
            /// Set from the index line on every sync.
            /// </summary>
            public double ProjectionRatio;  // conical: percent
            public Coordinate MinCoord;
            public Coordinate MaxCoord;
            public Coordinate CenterCoord;
            /// <summary>
            /// Replaced under Lock by DeserializeFromTextLine while View.Render reads it under the
            /// same lock.
            /// </summary>
            public ImageSet Images;

            /// <summary>
            /// Stored from the constructor; the LoadBitmap calls in this code pass a factor of 1
            /// regardless.
            /// </summary>
            public int ScaleDownFactor;

            /// <summary>
            /// Both bounds are stored one less than the constructor arguments, and _Render compares
            /// the map zoom against them inclusively.
            /// </summary>
            public int MinZoomLevel;
            public int MaxZoomLevel;

            public bool IsConus = false;

            public double SourcePixelSize;  // in kilometers
            public bool IsManualComposite;

            public readonly string TargetFolder;
            /// <summary>
            /// Guards each frame list swap against View.Render; _gfwPrefix feeds GFWName.
            /// </summary>
            public readonly object Lock = new object();
            internal string _gfwPrefix;

            // --------------------------------------------------------------------
            public static int UnzipCount;
            /// <summary>
            /// These counters accumulate over the process lifetime, except the failed and completed
            /// counts and IssuesReported, which ResetStats clears at the start of each sync.
            /// </summary>
            public static int UnzipFileCount;
            public static int UnzipMsecTotal;
            public static int WaitMsec;
            /// <summary>
            /// _SynchronizeWithServer waits until application time has passed this value; every
            /// unzip sets it to Time.Zero.
            /// </summary>
            public static Time BackgroundUnzipExpiration;
            /// <summary>
            /// One InflateZipFile instance is reused for every stream unzip and closed after each.
            /// </summary>
            private static InflateZipFile _zf;
            public static int FailedUnzipCount;
            public static int CompletedUnzipCount;
            public static bool IssuesReported = false;

            public void LoadAllFrames()
            {
                // Called by Animate to bring in the frames a sync did not load.
                DebugTimer.StartEvent("Radar.LoadFrames");

                try
                {
                    // Walks from the oldest frame down to index 1, so RemoveAt(i) never shifts a
                    // frame that has not been visited yet; index 0 was loaded during the sync.
                    for (int i = (Images.Frames.Count - 1); i >= 1; i--)   // skip index 0 - already loaded
                    {
                        ImageSet.Frame frame = Images.Frames[i];

                        if (!frame.IsBitmapValid)
                        {
                            string filename = Images.GetFileName(frame);
                            string filepath = TargetFolder + filename;
                            if (!File.Exists(filepath))
                            {
                                // A missing file is fetched from the settings URL without GetAspx,
                                // into the subfolder Prefix plus a backslash. The result is
                                // ignored and the file's existence is checked again.
                                Client.DownloadFromServer(Client.lorriRo_ConusFolderURL, "", false, TargetFolder, Prefix + @"\", filename, 0);
                            }
                            if (File.Exists(filepath))
                            {
                                Size size;
                                frame.LoadBitmap(filepath, false, 1, out size);
                            }

                            if (!frame.IsBitmapValid)
                            {
                                Log.Warn("Failed to load Radar Frame: {0}, {1}", this, filepath);
                                // Frames that fail to load are removed, so the animation shows
                                // only frames that loaded.
                                Images.Frames.RemoveAt(i);
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // An exception ends the loop; frames already handled keep their state.
                    Log.Error("Radar.Region.LoadAllFrames() - failed with exception: {0}, {1}", this, ex);
                }
                DebugTimer.EndEvent("Radar.LoadFrames");
            }

            // --------------------------------------------------------------------
            static public Region DeserializeFromTextLine(string textLine, bool loadOnlyLatest, int percentage, bool localOnly)
            {
                // Returns the updated region, or null for an empty line, an unknown prefix,
                // shutdown during a download, or any exception.
                if (String.IsNullOrEmpty(textLine))
                {
                    Log.WarnLimited("RadarRegion.CreateFromTextLine() - Missing textLine.  Nothing to deserialize.");
                    return null;
                }

                // Numbers are parsed with the app's culture setting.
                CultureInfo culture = CurrentState.Culture;

                try
                {
                    /// Example:  conus|0.6,53.501791,-119.081520,52.886209,-118.105919|
                    string[] options = textLine.Split('|');

                    string prefix = options[0];
                    double projRatio = Double.Parse(options[1], culture);

                    string[] minCoordCdc = options[2].Split(',');
                    double minLat = Double.Parse(minCoordCdc[0], culture);
                    double minLon = Double.Parse(minCoordCdc[1], culture);
                    Coordinate minCoord = Coordinate.FromDegrees(minLat, minLon);

                    string[] maxCoordCdc = options[3].Split(',');
                    double maxLat = Double.Parse(maxCoordCdc[0], culture);
                    double maxLon = Double.Parse(maxCoordCdc[1], culture);
                    Coordinate maxCoord = Coordinate.FromDegrees(maxLat, maxLon);

                    // The fifth field holds the comma-separated frame suffixes. Empty suffixes are
                    // skipped below; a missing field throws and the method returns null.
                    string[] frameLines = options[4].Split(',');

                    Region reg = GetRegion(Client.Regions, prefix);

                    if (reg != null)
                    {
                        // Each region's files live in a subfolder named after its prefix, created
                        // if absent.
                        string targetFolder = Client.TargetFolder + reg.Prefix + @"/";
                        Utilities.Paths.EnsureDirectoryExists(targetFolder);

                        // On full syncs every file already in the folder is a deletion candidate
                        // unless a frame claims it; loadOnlyLatest deletes nothing.
                        List<string> otherLocalfilepaths = (loadOnlyLatest) ? new List<string>(0) : new List<string>(Directory.GetFiles(targetFolder, @"*.*"));

                        List<ImageSet.Frame> newFrames = new List<ImageSet.Frame>(frameLines.Length);
                        bool isFirstFrame = true;

                        foreach (string suffix in frameLines)
                        {
                            if (suffix == "")
                                continue;

                            // Reusing an existing Frame keeps its decoded image and BinImage
                            // across syncs.
                            ImageSet.Frame frame = reg.Images.FindFrame(suffix);
                            if (frame == null)
                                frame = new ImageSet.Frame(suffix);

                            string filename = reg.Images.GetFileName(frame);
                            string filepath = targetFolder + filename;

                            if (!frame.IsBitmapValid)
                            {
                                // A zip is downloaded only when the file is missing and the call
                                // is not local-only; it is extracted into the region folder.
                                if (!localOnly && !File.Exists(filepath))
                                {
                                    string zipFilename = filename + ".zip";
                                    string zipFilepath = filepath + ".zip";

                                    Stream outStream = Client.DownloadFromZipStreamFromServer(Client.BaseDownloadURL, targetFolder, reg.Prefix + @"/", zipFilename, 0);
                                    if (outStream != null)
                                    {
                                        // On shutdown during a download, the method returns before
                                        // the region's frames are swapped.
                                        if (CurrentState.App.IsShuttingDown)
                                            return null;

                                        _UnzipStream(outStream, targetFolder, zipFilename, percentage);
                                    }
                                }

                                // Only the first usable frame is loaded now. If its file turns out
                                // corrupt, the file is deleted and isFirstFrame stays true so the
                                // next frame is tried, while the deleted frame fails the existence
                                // check below and is dropped.
                                if (isFirstFrame && File.Exists(filepath))
                                {
                                    Size size;
                                    frame.LoadBitmap(filepath, false, 1, out size);

                                    if (!frame.IsBitmapValid)  /// auto-fail - file is likely corrupted...
                                    {
                                        Utilities.Paths.TryDeleteFile(filepath);
                                    }
                                    else
                                    {
                                        isFirstFrame = false;
                                    }
                                }
                            }

                            // A frame is kept if it can be decoded or its file exists. With
                            // loadOnlyLatest the list ends at the first kept frame, so a line with
                            // ten suffixes yields one frame.
                            if (frame.IsBitmapValid || File.Exists(filepath))
                            {
                                newFrames.Add(frame);

                                if (loadOnlyLatest)   // we'll load more frames later, in the background...
                                    break;
                            }

                            // A claimed file is taken off the deletion list; whatever remains
                            // unclaimed is deleted after the swap.
                            int file_index = otherLocalfilepaths.IndexOf(filepath);
                            if (file_index >= 0)
                                otherLocalfilepaths.RemoveAt(file_index);
                        }

                        // The swap happens under the region lock so View.Render never sees new
                        // bounds with old frames, and the centre is recomputed from the new
                        // bounds.
                        lorriRo.Lock.Execute(reg.Lock, "Radar.DeserializeFromTextLine", () =>
                        {
                            reg.ProjectionRatio = projRatio;
                            reg.MinCoord = minCoord;
                            reg.MaxCoord = maxCoord;
                            reg.FindCenter();
                            reg.Images.Frames.Clear();
                            reg.Images.Frames = newFrames;
                        });

                        // Unclaimed files are deleted only after the new frame list is in place.
                        if (!loadOnlyLatest)
                        {
                            foreach (string filepath in otherLocalfilepaths)
                                Utilities.Paths.TryDeleteFile(filepath);
                        }
                    }
                    return reg;
                }
                catch (System.Exception ex)
                {
                    Log.Error("RadarRegion.CreateFromTextLine() - failed with exception: {0}, {1}", textLine, ex);
                    return null;
                }
            }

            // --------------------------------------------------------------------
            static void _UnzipStream(Stream stream, string folder, string zipName, int percentage)
            {
                // The "Updating" message is posted only when percentage is 0, which happens for
                // the first index line.
                if (percentage == 0)
                    CurrentState.App.MessageControl.AddMessage(5, "Updating Nexrad Images... ");

                // The unzip runs synchronously on this thread, followed by a short sleep.
                Background_UnzipStream(stream, folder, zipName);

                Utilities.ThreadSleep(10);  // lets threads kick off...
            }

            /// <summary>
            /// Called at the start of every sync pass.
            /// </summary>
            public static void ResetStats()
            {
                FailedUnzipCount = 0;
                CompletedUnzipCount = 0;
                IssuesReported = false;
            }

            static private void Background_UnzipStream(Stream stream, string folder, String zipName)
            {
                if (_Background_UnzipStream(stream, folder, zipName))
                {
                    CompletedUnzipCount++;
                }
                else
                {
                    FailedUnzipCount++;

                    if (!IssuesReported)
                    {
                        // Issues are reported once per sync when there are at least 7 failures and
                        // no more successes than failures: 7 failed with 7 completed reports,
                        // while 7 failed with 8 completed does not.
                        if (FailedUnzipCount >= 7 && CompletedUnzipCount <= FailedUnzipCount)
                        {
                            IssuesReported = true;
                            CurrentState.App.MessageControl.AddMessage(5, "NEXRAD - ISSUES DETECTED");
                        }
                    }

                }
            }

            static private bool _Background_UnzipStream(Stream stream, string folder, String zipName)
            {
                // Counts every attempt, whether or not it succeeds.
                UnzipCount++;

                int start_ticks = Environment.TickCount;

                string file = folder + zipName;
                if (_zf == null)
                    _zf = new InflateZipFile();

                try
                {
                    // A true return from AttachToStream means the stream could not be read as a
                    // zip.
                    if (_zf.AttachToStream(stream))
                    {
                        Log.WarnLimited("_UnzipSimpleFile() - failed to open Zip File: {0}", file);
                        return false;
                    }

                    string folder1 = folder;
                    if (_zf.ZipDir == null)
                    {
                        Log.WarnLimited("_UnzipSimpleFile() - Failed, null ZipDir: {0}", file);
                        return false;
                    }

                    foreach (FileHeader fh in _zf.ZipDir)
                    {
                        // Shutdown stops the extraction and reports success.
                        if (CurrentState.App.IsShuttingDown)
                            return true;

                        string filepath = folder1 + fh.FileName;

                        UnzipFileCount++;

                        // A failing entry is logged and the loop continues; the method still
                        // returns true, so only an attach failure or a null directory counts as a
                        // failure.
                        if (_zf.DecompressZipFile(fh, folder, null,
                            true, // overwrite
                            true  // ignore paths - just put contents into the folder
                            ))
                        {
                            Log.Error("_UnzipTestServerFiles() - Failed: {0}", fh.FileName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("_UnzipSimpleFile() - Failed: {0}, {1}", file, ex);
                }
                finally
                {
                    if (_zf != null)
                        _zf.CloseZipFile();

                    int delta_ticks = Environment.TickCount - start_ticks;
                    UnzipMsecTotal += delta_ticks;
                    // The finally closes the zip, adds the elapsed time to UnzipMsecTotal and
                    // clears BackgroundUnzipExpiration, releasing the wait in
                    // _SynchronizeWithServer.
                    BackgroundUnzipExpiration = Time.Zero;
                }
                return true;
            }

            /// <summary>
            /// Defaults: gfw prefix "&lt;prefix&gt;_radaronly", conus, scale factor 1, zoom 1 to 21
            /// stored as 0 to 20.
            /// </summary>
            public Region(string name, string prefix)
                : this(name, prefix, null, true, 1, 1, 21)
            {
            }

            public string GFWName { get { return (_gfwPrefix + ".gfw"); } }
            
            /// <summary>
            /// Keeps the caller's gfw prefix and conus flag, with scale factor 1 and zoom 1 to 99.
            /// </summary>
            public Region(string name, string prefix, string gfwPrefix, bool isConus)
                : this(name, prefix, gfwPrefix, isConus, 1, 1, 99)  // stretched till the end
            {
            }

            public Region(string name, string prefix, string gfwPrefix,
                bool isConus, int scaleDownFactor, int minZoom, int maxZoom)
            {
                Name = name;
                Prefix = prefix;

                // Only the prefix "alaska" sets IsManualComposite, which fixes the centre in
                // FindCenter.
                if (prefix == "alaska")
                {
                    IsManualComposite = true;
                }

                // This is the same per-region folder that DeserializeFromTextLine builds from
                // Client.TargetFolder and the prefix.
                TargetFolder = Client.TargetFolder + prefix + @"/";
                _gfwPrefix = gfwPrefix ?? (prefix + "_radaronly");
                IsConus = isConus;

                ScaleDownFactor = scaleDownFactor;

                Images = new ImageSet(prefix);
                // Zoom bounds are shifted down by one before storing.
                MinZoomLevel = (minZoom - 1);
                MaxZoomLevel = (maxZoom - 1);
            }

            bool _isDisposed = false;
            /// <summary>
            /// The finalizer calls Dispose unless it already ran; the _isDisposed flag makes
            /// Dispose free each frame's bitbank only once.
            /// </summary>
            ~Region()
            {
                if (!_isDisposed)
                    Dispose();
            }

            public override string ToString()
            {
                return "Region[" + Prefix + " = " + Images.Frames.Count.ToString() + "]";
            }

            public void Dispose()
            {
                if (_isDisposed)
                    return;

                _isDisposed = true;

                // Be safe and delete all the memory...
                foreach (Radar.ImageSet.Frame frame in Images.Frames)
                    frame.Bitmap.Deallocate();
            }

            // --------------------------------------------------------------------
            public void FindCenter()
            {
                // Alaska gets a fixed coordinate; other regions use the centre of their bounds.
                // _Render uses this centre to pick the nearest region.
                if (IsManualComposite)
                {
                    CenterCoord = Coordinate.FromDegrees(67.0, -160.0);  // alaska - fudged
                    return;
                }

                GeoRectangle mapBounds = new GeoRectangle(MinCoord, MaxCoord);

                CenterCoord = mapBounds.GetCenter();
            }

            // --------------------------------------------------------------------
            public string SerializeToTextLine()
            {
                // Writes the same layout DeserializeFromTextLine parses:
                // prefix|ratio|minLat,minLon|maxLat,maxLon| followed by the suffixes joined by
                // commas.
                StringBuilder sb = new StringBuilder(500);

                // Numbers are written with ToString() and no explicit culture.
                sb.Append(Prefix + "|" + ProjectionRatio.ToString() + "|"
                    + MinCoord.Latitude.Degrees.ToString() + "," + MinCoord.Longitude.Degrees.ToString() + "|"
                    + MaxCoord.Latitude.Degrees.ToString() + "," + MaxCoord.Longitude.Degrees.ToString() + "|");

                bool isFirst = true;

                foreach (ImageSet.Frame frame in Images.Frames)
                {
                    if (!isFirst)
                        sb.Append(",");
                    else
                        isFirst = false;

                    sb.Append(frame.Suffix);
                }

                return sb.ToString();
            }
        }  // Radar.Region

        // ====================================================================
        public class MapLayer : Map.VectorLayer, IHasOpacity
        {
            /// <summary>
            /// Holds the most recently constructed MapLayer; the static members read it.
            /// </summary>
            public static MapLayer Instance { get; private set; }

#region --- IHasOpacity ---

            public bool CanInvertColors { get { return false; } }
            public bool AreColorsInverted { get { return false; } }
            public void InvertColors() { }

            public void OnOpacityFormClosed()
            {
                // Closing the opacity form clamps the value to 20 through 100 so the layer cannot
                // be left invisible.
                Opacity = MathUtil.Clamp(Opacity, 20, 100);  // keep them from turning off
            }
            public bool IsActive { get { return Enabled; } }
            /// <summary>
            /// The interface reads the static, per-map-mode opacity.
            /// </summary>
            int IHasOpacity.Opacity { get { return Opacity; } }

            // --------------------------------------------------------------------
            public static int Opacity
            {
                get
                {
                    // Each map mode keeps its own opacity setting.
                    return CurrentState.Settings.Opacities.GetSettings(CurrentState.AviationMap.MapModeType).NexradOpacity;
                }
                set
                {
                    CurrentState.Settings.Opacities.GetSettings(CurrentState.AviationMap.MapModeType).NexradOpacity = value;
                }
            }

            public string GetCaption()
            {
                return "NEXRAD Opacity";
            }

            // --------------------------------------------------------------------
            public int MinOpacity { get { return 0; } }
            /// <summary>
            /// The maximum of 80 matches the cap applied to the raised opacity during animation in
            /// View.Render.
            /// </summary>
            public int MaxOpacity { get { return 80; } }

            // --------------------------------------------------------------------
            public void SetOpacity(int opacity)
            {
                // Changing opacity stops any animation and flags the map for redraw.
                Opacity = opacity;

                if (Instance != null)
                    Instance.StopAnimation();

                CurrentState.AviationMap.SetMapChanged("RadarOpacityChanged");
            }
#endregion

            internal static iFont Font = iFonts.Tahoma12;

            // --------------------------------------------------------------------
            public class View
            {
                /// <summary>
                /// The layer is kept so Render can check whether GL drawing is enabled.
                /// </summary>
                MapLayer _layer;

                public View(MapLayer layer, Region region)
                {
                    _layer = layer;
                    Region = region;
                }

                public Region Region;
                public ImageSet Images {  get { return Region.Images; } }

                public override string ToString()
                {
                    return "View[" + Region.ToString() + "]";
                }

                DateTime _nextFrame;
                int _numIterations;

                /// <summary>
                /// Images of the last view rendered; TimeSinceLastSynch falls back to it when no
                /// sync has happened.
                /// </summary>
                public static ImageSet ActiveImages;

                internal static iFont Font = iFonts.Tahoma12;

                /// <summary>
                /// Forwards to the layer's static callback, which may be null.
                /// </summary>
                public static Action<string, int, bool> SetTimeStampVisibility { get { return Radar.MapLayer.SetTimeStampVisibility; } }

                public void Render(Map map)
                {
                    // ActiveImages is set before the null check, so it can become null too.
                    ActiveImages = Images;

                    if (Images == null)
                        return;

                    // The region lock is held for the whole draw so DeserializeFromTextLine cannot
                    // swap frames midway.
                    lorriRo.Lock.Execute(Region.Lock, "Radar.MapLayer.View.Render", () =>
                    {
                        ImageSet.Frame frame = Images.CurrentFrame;
                        if (frame == null)
                            return;

                        // Decodes the frame if needed; the result is not checked before the width
                        // and height are read.
                        frame.PrepareBitmapToRender();

                        int bitmapWidth = frame.Bitmap.Width;
                        int bitmapHeight = frame.Bitmap.Height;

                        // top-left
                        int left, top;
                        // All four corners are projected to the screen; because the map may be
                        // rotated, the bounding box below takes the minimum and maximum of all
                        // four.
                        Coordinate coordTopLeft = new Coordinate(Region.MaxCoord.Latitude, Region.MinCoord.Longitude);
                        map.Projection.CoordToScreenXY_Precise(coordTopLeft, out left, out top);

                        // top-right
                        int right, top2;
                        Coordinate coordTopRight = new Coordinate(Region.MinCoord.Latitude, Region.MaxCoord.Longitude);
                        map.Projection.CoordToScreenXY_Precise(coordTopRight, out right, out top2);

                        // bottom-right
                        int right2, bottom;
                        map.Projection.CoordToScreenXY_Precise(Region.MaxCoord, out right2, out bottom);

                        // bottom-left
                        int left2, bottom2;
                        map.Projection.CoordToScreenXY_Precise(Region.MinCoord, out left2, out bottom2);

                        int x0 = MathUtil.Min(left, right2, left2, right);
                        int x1 = MathUtil.Max(left, right2, left2, right);
                        int y0 = MathUtil.Min(top, bottom, bottom2, top2);
                        int y1 = MathUtil.Max(top, bottom, bottom2, top2);

                        // Drawing happens only if the bounding box overlaps the screen area given
                        // by Constants.Width and Constants.Height.
                        if (x1 >= 0 && y1 >= 0 && x0 < Constants.Width && y0 < Constants.Height)
                        {
                            // The image centre is anchored at the midpoint between the top-left
                            // corner and the corner built from MinCoord latitude and MaxCoord
                            // longitude.
                            int centerX = (right + left) / 2;
                            int centerY = (top2 + top) / 2;

                            // Scale is the screen distance between those two corners divided by
                            // the bitmap diagonal: a 600 by 800 bitmap has a diagonal of 1000, so
                            // corners 500 px apart give 0.5.
                            double actualWidth = MathUtil.DistanceBetweenPoints(left, top, right, top2);
                            double maxDim = Math.Sqrt((bitmapWidth * bitmapWidth) + (bitmapHeight * bitmapHeight));

                            double scale = actualWidth / maxDim;

                            Distance originalWidth = coordTopLeft.FindDistance(coordTopRight);
                            Distance altWidth = coordTopLeft.FindDistance(Region.MinCoord);
                            Distance altWidth2 = coordTopLeft.FindDistance(Region.MaxCoord);

                            Graphics g = map.ImageManager.BaseImageG;
                            Rectangle rect = new Rectangle(0, 0, bitmapWidth, bitmapHeight);
                            SkiaSharp.SKPoint center = new SkiaSharp.SKPoint(bitmapWidth / 2, bitmapHeight / 2);
                            SkiaSharp.SKPoint screenPoint = new SkiaSharp.SKPoint(centerX, centerY);

                            double rotationRadians = map.MapInfo.Rotation.InRadians();

                            // QuickDrawMode skips the image, but the timestamp text below is still
                            // updated.
                            if (!map.QuickDrawMode)
                            {
                                uint opacity = (uint)Opacity;

                                // While animating, opacity is raised by 20 and capped at 80: 50
                                // becomes 70, and 70 becomes 80.
                                if (IsAnimatingNow)
                                    opacity = (uint)MathUtil.Clamp(opacity + 20, 0, 80);

                                // The GL path draws the surface, refreshing it first if dirty;
                                // otherwise the SKBitmap is drawn directly.
                                if (_layer.IsGLEnabled)
                                {
                                    if (frame.IsSurfaceDirty)
                                        frame.UpdateSurface();

                                    g.DrawSurfaceGL(frame.SKSurface,
                                        new SkiaSharp.SKSizeI(frame.SKBitmap.Width, frame.SKBitmap.Height), 
                                        screenPoint.ToSD(), (float)rotationRadians, (float)scale, opacity, false);
                                }
                                else
                                {
                                    g.DrawImage(frame.SKBitmap, screenPoint.ToSD(), (float)rotationRadians, (float)scale, opacity);
                                }
                            }
                        }

                        // A "*" is added when animation is available; the second line gives the
                        // age from GetAgeDisplay.
                        string ageInfo = ((IsAnimatingNow) ? "Animated NEXRAD:" : "NEXRAD Coverage:" + ((MapLayer.Instance.CanAnimate()) ? "*" : ""))
                            + "\r\n" + GetAgeDisplay(Images.CurrentFrame.TimeStampUTC);

                        if (SetTimeStampVisibility != null)
                            SetTimeStampVisibility(ageInfo, 2, IsAnimatingNow);

                        // Set whenever a current frame exists, even when the image is off screen.
                        CurrentState.App.IsNexradShowing = true;
                    });
                }

                // ---------------------------------------------------------------
                public static void RenderRadarBounds(GeoRectangle bounds, Map map)
                {
                    // Outlines the four corners in red at 2 px, reusing the static arrays below on
                    // every call.
                    _boundsOutline[0] = bounds.MinCoordinate;  //NW
                    _boundsOutline[1] = new Coordinate(bounds.MaxCoordinate.Latitude, bounds.MinCoordinate.Longitude);  //NE
                    _boundsOutline[2] = bounds.MaxCoordinate;            //SE
                    _boundsOutline[3] = new Coordinate(bounds.MinCoordinate.Latitude, bounds.MaxCoordinate.Longitude);

                    Map.Drawing.FastGeopointArraytoPointArray(_boundsOutline, ref _boundsPoints, map.Projection, false);

                    ImageUtility.Color565 clr = ImageUtility.Color565.Red;

                    using (SkiaSharp.SKPath path = new SkiaSharp.SKPath())
                    {
                        var paint = ImageUtility.GetLinePaint(clr.ToSKColor(), 2.0f);
                        path.AddPoly(_boundsPoints, false);

                        map.ImageManager.BaseImageG.SKDrawPolygon(paint, path);
                    }
                }
                static SkiaSharp.SKPoint[] _boundsPoints = new SkiaSharp.SKPoint[4];
                static Coordinate[] _boundsOutline = new Coordinate[4];   // reusable

                public string GetAgeDisplay(DateTime timestamp)
                {
                    // When not animating and a sync has happened, shows the last sync clock time
                    // with age = (newest frame − shown frame) + (now − last sync). Example: newest
                    // and shown at 12:10, sync at 12:15, now 12:20 gives "-5 min". When animating
                    // or never synced, shows the frame time and now minus that time.
                    TimeSpan toSynch = Images.Frames[0].TimeStampUTC - timestamp;   // diff between imageset time and sync with server (which is random)
                    TimeSpan toUpdate = Time.UtcNow - Client.TimeOfLastSynch;

                    bool isAnimating = (IsAnimatingNow || Client.TimeOfLastSynch.Ticks == 0);

                    TimeSpan age = (isAnimating) ? Time.UtcNow - timestamp : toSynch + toUpdate;

                    // Minutes are formatted with "#0", so the value is rounded to a whole number.
                    return (isAnimating ? timestamp : Client.TimeOfLastSynch).ToString("HH:mmZ", CurrentState.DateTimeFormatter) + " (-" + age.TotalMinutes.ToString("#0") + " min)";
                }
            }  // RadarView

            /// <summary>
            /// One view per region, in InitializeRegions order; Lock guards view selection in
            /// _Render.
            /// </summary>
            public List<View> Views = new List<Radar.MapLayer.View>();
            public object Lock = new object();

            public MapLayer()
                : base(Type.Radar)
            {
                // Registers as Instance and sets up a timer that fires every 300 ms.
                Instance = this;

                _animationTimer = new lorriRo.Application.Timer("RadarAnimation", 300, animationTimer_Tick);
                Utilities.Paths.EnsureDirectoryExists(Client.TargetFolder);

                foreach (Region reg in Client.Regions)
                {
                    View view = new View(this, reg);
                    Views.Add(view);
                }
            }

            /// <summary>
            /// Cached centre and zoom; Int32.MinValue makes the first _Render always select a view.
            /// </summary>
            Coordinate _lastMapCenter = Coordinate.Null;
            int _lastMapZoomLevel = Int32.MinValue;

            // --------------------------------------------------------------------
            private int _animationIterationCount;
            /// <summary>
            /// _animationFrames is the schedule of frame indices and _animationTickCount the
            /// position in it; the iteration counts limit the passes; _animationView and its frame
            /// count are snapshots used to detect changes.
            /// </summary>
            private int _animationMaxIterations;
            private int[] _animationFrames;
            private int _animationTickCount;
            private View _animationView;
            private int _animationViewFrameCount;

            private lorriRo.Application.Timer _animationTimer;

            private View _lastRenderedView;
            /// <summary>
            /// Set by both Render and _Render from the NEXRAD layer's timestamp.
            /// </summary>
            private bool _isOccludedByNexrad;

            // --------------------------------------------------------------------
            public static Action<string, int, bool> SetTimeStampVisibility;

            // --------------------------------------------------------------------
            bool _inHere = false;
            private void animationTimer_Tick(object sender, EventArgs e)
            {
                // _inHere keeps a tick from overlapping a running one; with no rendered view
                // nothing happens.
                if (_inHere || _lastRenderedView == null)
                    return;

                // If the view changed or its frame count changed, animation restarts with the
                // iterations left: a maximum of 5 with 2 done gives Animate(3).
                if (_lastRenderedView != _animationView || _lastRenderedView.Images.Frames.Count != _animationViewFrameCount)
                {
                    int remaining = _animationMaxIterations - _animationIterationCount;
                    Animate(remaining);  // re-animate...
                    return;
                }

                try
                {
                    _inHere = true;

                    ImageSet imgs = _lastRenderedView.Images;

                    // Advances the schedule; after the last slot the iteration count rises and the
                    // position wraps, and reaching the maximum disables the timer.
                    int nextFrame = _animationFrames[_animationTickCount];
                    _animationTickCount++;

                    if (_animationTickCount >= _animationFrames.Length)  // cycled through...
                    {
                        _animationIterationCount++;
                        _animationTickCount = 0;

                        if (_animationIterationCount >= _animationMaxIterations)
                            _animationTimer.Enabled = false;
                    }

                    // Only a real frame change raises OnLayerChanged.
                    if (imgs.CurrentFrameNumber != nextFrame)
                    {
                        imgs.CurrentFrameNumber = nextFrame;
                        OnLayerChanged(this);
                    }
                }
                finally
                {
                    _inHere = false;
                }
            }

            // --------------------------------------------------------------------
            public bool CanAnimate()
            {
                // Animation needs a rendered view with at least two frames that is not occluded.
                return (_lastRenderedView != null && _lastRenderedView.Images.Frames.Count > 1 && !IsOccludedByNexrad);
            }

            // --------------------------------------------------------------------
            public void StopAnimation()
            {
                // Does nothing without a schedule. Otherwise it sets iterations to the maximum, so
                // IsAnimatingNow turns false at once, and moves to the last slot. The next tick
                // then shows entry 0 (the newest), wraps, exceeds the maximum and disables the
                // timer, ending on the newest frame.
                if (_animationFrames == null || _animationFrames.Length == 0)
                    return;

                Log.Info("Radar.StopAnimation() - called");

                _animationIterationCount = _animationMaxIterations;
                _animationTickCount = (_animationFrames.Length - 1);
            }
            
            // --------------------------------------------------------------------
            public static bool IsActiveLayer
            {
                // True when a layer exists and its images are not hidden by the NEXRAD layer.
                get { return (Instance != null && !Instance.IsOccludedByNexrad); }
            }

            // --------------------------------------------------------------------
            public static bool IsAnimatingNow
            {
                // Requires the timer to be enabled and iterations to remain.
                get { return (Instance != null && (Instance._animationTimer.Enabled && Instance._animationIterationCount < Instance._animationMaxIterations)); }
            }

            public bool IsOccludedByNexrad
            {
                // Hidden when the own flag is set and not forced, or whenever the NEXRAD layer's
                // IsShowForced is true.
                get { return ((_isOccludedByNexrad && IsShowForced == false) || global::lorriRo.MapLayers.NexradLayer.IsShowForced); }
            }

            // --------------------------------------------------------------------
            public void Animate(int iterations)
            {
                // Does nothing unless radar is shown and a view has been rendered.
                if (!Radar.IsShownOnMap)
                    return;

                Log.Info("Radar.Animate() - called: {0}", iterations);

                if (_lastRenderedView == null)
                    return;

                _animationView = _lastRenderedView;
                // The frame count is captured before LoadAllFrames; if that removes frames, the
                // next tick sees a different count and calls Animate again.
                _animationViewFrameCount = _lastRenderedView.Images.Frames.Count;
                _animationView.Region.LoadAllFrames();

                // ensure we have all the frames for animation...
                _lastRenderedView.Images.CurrentFrameNumber = 0;

                _animationMaxIterations = iterations;
                _animationIterationCount = 0;
                // Change(0, 300) restarts the timer at once with a 300 ms period.
                _animationTimer.Change(0, 300);
                _animationTimer.Enabled = true;

                int numFrames = _lastRenderedView.Images.Frames.Count;
                // The schedule has 2n+1 slots: n holds on the newest frame, then the frames from
                // oldest to newest, then the newest once more. For n=3 it is [0,0,0,2,1,0,0].
                // Starting at slot n, the first pass plays 2,1,0,0, and later passes hold the
                // newest frame for three ticks (900 ms).
                int count = (numFrames * 2) + 1;

                if (_animationFrames == null || _animationFrames.Length != count)
                    _animationFrames = new int[count];

                _animationTickCount = numFrames;

                for (int i = 0; i < numFrames; i++)
                {
                    _animationFrames[i] = 0;
                    _animationFrames[i + numFrames] = (numFrames - i - 1);
                }
                _animationFrames[_animationFrames.Length - 1] = 0;
            }
            
            /// <summary>
            /// Timestamp of the newest frame in the last rendered view.
            /// </summary>
            public static DateTime MostRecentTimeStamp = DateTime.MinValue;

            // --------------------------------------------------------------------
            public static bool IsAvailable
            {
                get
                {
                    // Available when the newest frame is less than four hours old.
                    var outOfDate = Time.UtcNow - TimeSpan.FromHours(4);
                    return (MostRecentTimeStamp.Ticks > outOfDate.Ticks);
                }
            }

            public override void Render(Map map)
            {
                // Occlusion is computed before the readiness check so CanAnimate reflects it even
                // before the first sync.
                if (!Radar.IsShownOnMap)
                    return;

                // Radar is hidden when the NEXRAD layer is available and its data is at least as
                // new.
                _isOccludedByNexrad = (MostRecentTimeStamp <= lorriRo.MapLayers.NexradLayer.MostRecentTimeStamp && lorriRo.MapLayers.NexradLayer.IsAvailable);

                if (!Client.IsReadyToRender)
                    return;

                // Below zoom 10, radar is skipped while a diagram or realview is showing.
                if (map.MapInfo.ZoomLevel < 10 && AviationMap.Instance.IsDiagramOrRealviewShowing)
                    return;

                // With GL, the drawing is deferred into a render task.
                if (IsGLEnabled)
                {
                    AddRenderTask("RadarLayer", null, () =>
                    {
                        _Render(map);
                    });
                    return;
                }
                _Render(map);
            }

            // --------------------------------------------------------------------
            private void _Render(Map map)
            {
                // The layer lock is taken with a value of 300 passed to Lock.Execute.
                lorriRo.Lock.Execute(this.Lock, "Radar.MapLayer.Render", () =>
                {
                    var center = map.MapInfo.CenterLocation;
                    var zoomLevel = map.MapInfo.ZoomLevel;

                    // The view is chosen again only when the map centre or zoom changes.
                    if (center != _lastMapCenter || map.MapInfo.ZoomLevel != _lastMapZoomLevel)
                    {
                        List<View> views = new List<View>(Views.Count);

                        // The zoom filter is inclusive: regions stored as 0 to 20 drop out at zoom
                        // 21, while Mainland USA covers 21 to 98.
                        foreach (View view in Views)
                            if (zoomLevel >= view.Region.MinZoomLevel && zoomLevel <= view.Region.MaxZoomLevel)
                                views.Add(view);

                        View activeView = null;
                        Distance minDist = Distance.MaxValue;

                        // Picks the region whose centre is nearest. The strict < lets the earlier
                        // view win ties; with no candidates the view is null and nothing is drawn.
                        foreach (View view in views)
                        {
                            Distance dist = view.Region.CenterCoord.FindDistance(center);
                            if (dist._QuarterFeet < minDist._QuarterFeet)
                            {
                                minDist = dist;
                                activeView = view;
                            }
                        }

                        _lastMapZoomLevel = map.MapInfo.ZoomLevel;
                        _lastRenderedView = activeView;
                        _lastMapCenter = center;
                    }

                    if (_lastRenderedView != null && _lastRenderedView.Region.Images.Frames.Count > 0)
                    {
                        // hide images older than NEXRAD
                        MostRecentTimeStamp = _lastRenderedView.Region.Images.Frames[0].TimeStampUTC;
                        // Occlusion is recomputed with the freshly read timestamp.
                        _isOccludedByNexrad = (MostRecentTimeStamp <= lorriRo.MapLayers.NexradLayer.MostRecentTimeStamp && lorriRo.MapLayers.NexradLayer.IsAvailable);
                        if (IsOccludedByNexrad)
                            return;

                        // Frames more than two hours old are not drawn, even though IsAvailable
                        // stays true up to four hours.
                        if ((Time.UtcNow - MostRecentTimeStamp).TotalHours > 2) // radar stale beyond 2 hrs
                            return;

                        _lastRenderedView.Render(map);
                    }

                }, 300);
            }

            /// <summary>
            /// When true, IsOccludedByNexrad ignores this layer's own occlusion flag.
            /// </summary>
            public static bool IsShowForced = false;
        }
    }
}  // namespace lorriRo
