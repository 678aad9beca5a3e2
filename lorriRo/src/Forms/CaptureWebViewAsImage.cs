/*
 * Loads a local HTML file into an offscreen Android WebView and renders it into a bitmap. Each
 * load or redraw is tagged with a rising run number so that late results from older runs can be
 * told apart and dropped. PrepOffscreenWebView must run first: it records the size and creates the
 * WebView and client, which are kept as statics on iWebViewClient. LoadUriAndDrawOffscreen starts
 * a load whose page-finished callback (LoadCallback_DrawOffscreen) triggers DrawOffscreen.
 * Meanwhile the async method polls after one-second waits, retries the load once, and as a last
 * step forces a draw. The outcome reaches the caller through the draw callback stored on the
 * client, which the view's OnDraw invokes via DidDraw.
 */
using System;
using System.Threading.Tasks;

using Android.Widget;

using Android.Graphics;

namespace lorriRo.Forms
{
    /// <summary>
    /// CaptureWebViewAsImage.cs
    /// </summary>
    internal class CaptureWebViewAsImage
    {
        /// <summary>
        /// Size given to PrepOffscreenWebView and reused by every later draw in this class; both
        /// are zero until then.
        /// </summary>
        private static int _OffscreenWidth;
        private static int _OffscreenHeight;

        /// <summary>
        /// Shared run counter. Each new load or redraw increments it, so a higher number always
        /// marks the newer request, and the client compares these numbers against its loaded and
        /// drawn numbers.
        /// </summary>
        public static ulong PreviousRunNumber = 0;

        public static void PrepOffscreenWebView(int offscreenWidth, int offscreenHeight)
        {
            CaptureWebViewAsImage._OffscreenWidth = offscreenWidth;
            CaptureWebViewAsImage._OffscreenHeight = offscreenHeight;

            // The view and client are recreated only when none exists or the size differs;
            // otherwise the existing pair and its run state are kept.
            iWebViewClient.EnsureOffscreenWebViewAndClient(offscreenWidth, offscreenHeight);
        }

        public static void Set_OnContentHeightSet(Action<int> callback)
        {
            // The callback lives on the WebView itself, so it can only be attached after
            // PrepOffscreenWebView has created the view.
            if (iWebViewClient.OffscreenWV == null)
            {
                Log.CodingError("CaptureWebViewAsImage.Set_OnContentHeightSet called before WebView created.");
                return;
            }

            // Replaces any earlier callback; the view calls it from OnDraw with ContentHeight
            // whenever that height is nonzero.
            iWebViewClient.OffscreenWV.OnContentHeightSet = callback;
        }

        /// <summary>
        /// Load content into the offscreen WebView, then draw the Bitmap once done.
        /// </summary>
        public static async Task LoadUriAndDrawOffscreen(string webFilePath, Action<ulong, bool?> drawCallback)
        {
            // Requires PrepOffscreenWebView to have run, since the client is null until then.
            iWebViewClient wvClient = iWebViewClient.OffscreenWVClient;
            wvClient.SetDrawCallback(drawCallback);

            // The LOAD (to finish) and RUN (of java script, such as for draw callback) each can take variable time.
            ulong firstRunNumber = LoadContent(webFilePath, false, LoadCallback_DrawOffscreen);

            // Wait for the LOAD first time.  Do we need to allow more time?
            await Task.Delay(1000);

            // True only when OnPageFinished recorded this run with nonzero content; in that case
            // LoadCallback_DrawOffscreen has already started the draw, so there is nothing left to
            // do here.
            if (wvClient.PageIsLoaded(firstRunNumber))
            {
                DebugWriteLine($"GOOD: Callback is handling drawing: run#{firstRunNumber}");
                return;
            }

            // A newer run has already loaded (e.g. run 5 checked while LoadedRunNumber is 6), so
            // that run owns the drawing.
            if (wvClient.LoadedPageIsObsolete(firstRunNumber))
            {
                DebugWriteLine($"Obsolete (but OK): skip drawing: run#{firstRunNumber} < Loaded#{wvClient.LoadedRunNumber}");
                return;
            }


            // Get here when no load success and no callback.
            // Let's do the whole thing again...(double call for Xamarin.Android).
            ulong secondRunNumber = LoadContent(webFilePath, true, LoadCallback_DrawOffscreen);

            // A retry does not increment the counter, so both calls normally return the same
            // number. If a redraw or new load ran during the wait, they differ (first 3, counter
            // now 4, second returns 4) and this run is abandoned.
            if (secondRunNumber != firstRunNumber)
            {
                DebugWriteLine($"Coding Error: LoadUriAndDrawOffscreen runNumber changed: {firstRunNumber} vs {secondRunNumber}");
                return;
            }

            // Wait for 2nd LOAD
            await Task.Delay(1000);

            // Same two checks as after the first wait, now covering the retried load.
            if (wvClient.PageIsLoaded(firstRunNumber))
            {
                DebugWriteLine($"SEMI-GOOD: After SECOND load, Callback is handling drawing: run#{firstRunNumber}");
                return;
            }

            if (wvClient.LoadedPageIsObsolete(firstRunNumber))
            {
                DebugWriteLine($"Obsolete after Load #2: skip drawing: run#{firstRunNumber} < Loaded#{wvClient.LoadedRunNumber}");
                return;
            }

            // Should never get here now...maybe there is something to show anyway (HACK).
            DebugWriteLine("Should never get here: force drawing, maybe something will show: run#{firstRunNumber}");
            // Last resort: draw whatever the view currently holds under this run number; the
            // result still reaches the caller through the stored draw callback.
            DrawOffscreen(_OffscreenWidth, _OffscreenHeight, false, firstRunNumber);
        }

        /// <summary>
        /// Draws the already-loaded content again without reloading, under a fresh run number.
        /// </summary>
        public static void RedrawWithCallback(Action<ulong, bool?> drawCallback)
        {
            iWebViewClient wvClient = iWebViewClient.OffscreenWVClient;
            wvClient.SetDrawCallback(drawCallback);

            // Pre-increment: a counter of 7 becomes 8 and 8 is used, so DidDraw's check that
            // ToDraw is at least Drawn passes and the callback fires.
            ulong drawCount = ++CaptureWebViewAsImage.PreviousRunNumber;

            DrawOffscreen(_OffscreenWidth, _OffscreenHeight, false, drawCount);
        }

        /// <summary>
        /// Inner callback with runNumber and success/fail notification.
        /// </summary>
        private static ulong LoadContent(string webFilePath, bool secondTime, Action<ulong, bool?> callback)
        {
            // Only a first attempt takes a new number; a retry reuses the current one, so both
            // loads report under the same run.
            if (!secondTime)
            {
                CaptureWebViewAsImage.PreviousRunNumber++;
            }
            ulong thisRunNumber = CaptureWebViewAsImage.PreviousRunNumber;    // Use for run identification.
            DebugWriteLine($"START LoadContent run#{thisRunNumber} 2nd?={secondTime}");

            iWebViewClient wvClient = iWebViewClient.OffscreenWVClient;

            string urlPath = "file://" + webFilePath;
            // If an earlier load callback is still pending, the client calls back at once with
            // null and does not load.
            wvClient.LoadUrlWithCallback(urlPath, thisRunNumber, callback, secondTime);

            DebugWriteLine($"END LoadContent run#{thisRunNumber} 2nd?={secondTime}");

            return thisRunNumber;
        }

        private static void LoadCallback_DrawOffscreen(ulong runNumber, bool? hasContents)
        {
            // Null means the load was refused because another load was pending; the polling in
            // LoadUriAndDrawOffscreen takes care of retrying.
            if (!hasContents.HasValue)
            {
                // Call me again...
                return;
            }

            iWebViewClient wvClient = iWebViewClient.OffscreenWVClient;

            // False means the page finished with zero content height; nothing is drawn in that
            // case.
            if (hasContents.Value)
            {
                if (wvClient.LoadedPageIsObsolete(runNumber))
                {
                    DebugWriteLine($"LoadCallback run#{runNumber} IS OBSOLETE");
                    return;
                }

                DrawOffscreen(_OffscreenWidth, _OffscreenHeight, false, runNumber);
            }
        }

        /// <summary>
        /// Paints synchronously into OffscreenBM; success is reported through DidDraw from the
        /// view's OnDraw during that paint. Any exception is caught and passed only to
        /// DebugWriteLine, and secondTime appears only in messages.
        /// </summary>
        public static void DrawOffscreen(int width, int height, bool secondTime, ulong runNumber)
        {
            try
            {
                DebugWriteLine($"START DrawOffscreen run#{runNumber} 2nd?={secondTime}");

                iWebViewClient wvClient = iWebViewClient.OffscreenWVClient;

                wvClient.DrawToOffscreenBitmap(width, height, runNumber);   // Draw $ Callback is in here...

                DebugWriteLine($"END DrawOffscreen run#{runNumber} 2nd?={secondTime}");
            }
            catch(Exception ex)
            {
                DebugWriteLine($"CaptureWebViewAsImage.DrawOffscreen run#{runNumber} 2nd?={secondTime} ex: {ex}");
            }

        }

        /// <summary>
        /// Has no body, so every debug message in this class is discarded.
        /// </summary>
        static void DebugWriteLine(string message)
        {
        }

    } // class CaptureWebViewAsImage
} // namespace iFly.Forms
