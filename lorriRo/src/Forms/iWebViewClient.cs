/*
 * Holds the single offscreen WebView, its client and its target bitmap as statics, and tracks
 * loading and drawing with run numbers. LoadUrlWithCallback records ToLoadRunNumber and one
 * pending callback. OnPageFinished then clears that callback, advances LoadedRunNumber when
 * content height is nonzero, and reports true or false. DrawToOffscreenBitmap records
 * ToDrawRunNumber and paints into OffscreenBM; the view's OnDraw calls DidDraw, which advances
 * DrawnRunNumber and invokes the draw callback. CopyPixelsFromAndroidBitmapToSkiaBitmap points a
 * Skia bitmap at OffscreenBM's pixels.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Webkit;
using Android.Widget;

using Android.Graphics;

using SkiaSharp;

namespace lorriRo.Forms
{
    /// <summary>
    /// iWebViewClient.cs
    /// </summary>
    public class iWebViewClient : WebViewClient
    {
        /// <summary>
        /// Render target, reallocated only when the requested size changes.
        /// </summary>
        public static Android.Graphics.Bitmap OffscreenBM = null;
        public static iWebView OffscreenWV;
        public static iWebViewClient OffscreenWVClient;

        /// <summary>
        /// EnsureOffscreenWebViewAndClient
        /// </summary>
        public static iWebViewClient EnsureOffscreenWebViewAndClient(int width, int height)
        {
            // Any size change rebuilds the view and client, e.g. going from 800x600 to 800x700.
            if ((OffscreenWV == null) || (OffscreenWV.Width != width) || (OffscreenWV.Height != height))
            {
                OffscreenWV?.Dispose();

                // Must be called before WebViews are created so that Draw renders the whole
                // document, not just the visible area.
                iWebView.EnableSlowWholeDocumentDraw();

                OffscreenWV = new iWebView(MainActivity.Instance);

                WebSettings webSettings = OffscreenWV.Settings;
                webSettings.DefaultTextEncodingName = @"utf-8";
                webSettings.AllowFileAccess = true;

                // The client is replaced together with the view, so pending callbacks are dropped
                // and run numbers restart at 0.
                OffscreenWVClient?.Dispose();
                OffscreenWVClient = new iWebViewClient();
                OffscreenWV.SetWebViewClient(OffscreenWVClient);

                // The view has no parent to lay it out, so this gives it its size; it also makes
                // the Width/Height comparison above match on the next call.
                OffscreenWV.Layout(0, 0, width, height);
            }

            return OffscreenWVClient;
        }

        public static void CopyPixelsFromAndroidBitmapToSkiaBitmap(SKBitmap skbm)
        {
            if ((skbm == null) || (OffscreenBM == null))
            {
                Log.CodingError("CopyPixelsFromAndroidBitmapToSkiaBitmap: something is null.");
                return;
            }

            IntPtr pixPtr = IntPtr.Zero;

            try
            {
                pixPtr = OffscreenBM.LockPixels();

                // The size is taken from skbm; Android's Argb8888 bitmaps store bytes in RGBA
                // order, premultiplied, as described here.
                SKImageInfo skii = new SKImageInfo(
                    skbm.Width,
                    skbm.Height,
                    SKColorType.Rgba8888,
                    SKAlphaType.Premul);

                // skbm now reads OffscreenBM's memory directly instead of a copy of it.
                skbm.InstallPixels(skii, pixPtr);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Unlocks only if locking succeeded; any exception above is swallowed and leaves
                // skbm unchanged.
                if (pixPtr != IntPtr.Zero)
                {
                    OffscreenBM.UnlockPixels();
                }
            }
        }


        public int ScrollY
        {
            get
            {
                return this._ScrollY;
            }
        }
        /// <summary>
        /// Stores the value and applies it negated, e.g. 30 or -30 both become ScrollY -30.
        /// </summary>
        public void _SetScrollY(int scrollY)
        {
            this._ScrollY = scrollY;

            DebugWriteLine($"scrollY: {scrollY}");

            if (OffscreenWV != null)
            {
                if (this._ScrollY == 0)
                {
                    this.TEST_countZero++;
                }
                OffscreenWV.ScrollY = -Math.Abs(scrollY);
            }
        }

        /// <summary>
        /// Equality means this exact run finished loading with nonzero content, since
        /// LoadedRunNumber changes only in OnPageFinished.
        /// </summary>
        public bool PageIsLoaded(ulong runNumber)
        {
            return (this.LoadedRunNumber == runNumber);
        }

        /// <summary>
        /// A larger loaded number means a later run finished, e.g. loaded 6 makes run 5 obsolete.
        /// </summary>
        public bool LoadedPageIsObsolete(ulong runNumber)
        {
            return (this.LoadedRunNumber > runNumber);
        }

        public bool PageIsDrawn(ulong runNumber)
        {
            return (this.DrawnRunNumber == runNumber);
        }
        public bool DrawnPageIsObsolete(ulong runNumber)
        {
            return (this.DrawnRunNumber > runNumber);
        }

        /// <summary>
        /// LoadUrlWithCallback  (callback may only be used by NEXT load!!!)
        /// </summary>
        public void LoadUrlWithCallback(string url, ulong runNumber, Action<ulong, bool?> callback, bool secondTime)
        {
            // Only one load may be pending. A further request, even a retry, gets a null callback
            // at once and no load starts.
            if (this.AlreadyWaitingForLoadCallback())
            {
                DebugWriteLine($"LoadUrlWithCallback: already waiting run#{runNumber} url: '{url}'");
                callback?.Invoke(runNumber, null);
                return;
            }

            this._PrepLoadCallback(runNumber, callback, secondTime);
            OffscreenWV?.LoadUrl(url);
        }

        // Used instead of LoadUrlWithCallback.
        public void LoadDataWithCallback(string data, string mimeType, string encoding, ulong runNumber, Action<ulong, bool?> callback, bool secondTime)
        {
            // Unlike LoadUrlWithCallback, a retry skips the pending check here.
            if (!secondTime && this.AlreadyWaitingForLoadCallback())
            {
                DebugWriteLine($"LoadDataWithCallback: already waiting run#{runNumber}");
                callback?.Invoke(runNumber, null);
                return;
            }

            this._PrepLoadCallback(runNumber, callback, secondTime);
            OffscreenWV?.LoadData(data, mimeType, encoding);
        }

        private void _PrepLoadCallback(ulong runNumber, Action<ulong, bool?> callback, bool secondTime)
        {
            // A retry keeps the run number from the first attempt.
            if (!secondTime)
            {
                this.ToLoadRunNumber = runNumber;
            }

            // On a first attempt while a callback is pending, the new callback gets null and the
            // pending one is kept.
            if (!secondTime && this.AlreadyWaitingForLoadCallback())
            {
                DebugWriteLine("Coding Error: LoadUrlWithCallback: there is already an active URL");
                callback?.Invoke(runNumber, null);
                return;
            }
            // The single slot, which OnPageFinished empties.
            this._LoadCallback = callback;
        }

        private bool AlreadyWaitingForLoadCallback()
        {
            return (this._LoadCallback != null);
        }

        /// <summary>
        /// DrawToOffscreenBitmap (must have already been loaded with content)
        /// </summary>
        public Android.Graphics.Bitmap DrawToOffscreenBitmap(int width, int height, ulong runNumber)
        {
            // Recorded before painting because Draw runs the view's OnDraw, which calls DidDraw
            // and reports this number.
            this.ToDrawRunNumber = runNumber;
            iWebViewClient.EnsureOffscreenWebViewAndClient(width, height);  // OffscreenWVClient

            // The bitmap is reused while its size matches.
            if ((OffscreenBM == null) || (OffscreenBM.Width != width) || (OffscreenBM.Height != height))
            {
                OffscreenBM?.Dispose();
                OffscreenBM = Android.Graphics.Bitmap.CreateBitmap(width, height, Android.Graphics.Bitmap.Config.Argb8888);
            }

            using (Canvas canvas = new Canvas(OffscreenBM))
            {
                OffscreenWV?.Draw(canvas);
            }

            return OffscreenBM;
        }
        public void SetDrawCallback(Action<ulong, bool?> drawCallback)
        {
            this._DrawCallback = drawCallback;
        }


        public void DidDraw(bool success)
        {
            Action<ulong, bool?> drawCallback = this._DrawCallback;

            // Reports only for the current or a newer run, e.g. ToDraw 4 with Drawn 5 is ignored;
            // equal numbers pass, so repainting the same run can report again.
            if (this.ToDrawRunNumber >= this.DrawnRunNumber)
            {
                if (success)
                {
                    this.DrawnRunNumber = this.ToDrawRunNumber;
                }

                // The callback is cleared only on success, so after a zero-height paint a later
                // successful paint still reports; after success, further paints report to no one.
                if (success)
                {
                    this._DrawCallback = null;
                    DebugWriteLine($"DidDraw success; clear _DrawCallback: run#{this.ToDrawRunNumber}");
                }

                // "Success" is really whether ContentHeight > 0.
                drawCallback?.Invoke(this.ToDrawRunNumber, success);
            }
            else
            {
                DebugWriteLine($"DidDraw Obsolete? ToDraw#{this.ToDrawRunNumber} <= Drawn#{this.DrawnRunNumber}");
            }
        }



        public override void OnPageFinished(WebView view, string url)
        {
            // Taking and clearing the slot first frees it, so the callback may start another load.
            Action<ulong, bool?> loadCallback = this._LoadCallback;
            this._LoadCallback = null;

            base.OnPageFinished(view, url);

            // A zero-height page reports false and leaves LoadedRunNumber unchanged.
            if (view.ContentHeight == 0)
            {
                // Not drawn necessarily.
                loadCallback?.Invoke(this.ToLoadRunNumber, false);
            }
            else
            {
                // LoadedRunNumber never moves backwards; the number reported is the latest
                // requested run, not necessarily the page that finished.
                if (this.ToLoadRunNumber > this.LoadedRunNumber)
                {
                    this.LoadedRunNumber = this.ToLoadRunNumber;
                }

                // "Success" is really whether ContentHeight > 0.
                loadCallback?.Invoke(this.ToLoadRunNumber, true);
            }
        }


        private int _ScrollY = 0;
        private int TEST_countZero = 0;

        /// <summary>
        /// The requested run and the newest run that loaded with content; LoadedPageIsObsolete
        /// compares callers' runs with the latter.
        /// </summary>
        public ulong ToLoadRunNumber;
        public ulong LoadedRunNumber;

        /// <summary>
        /// The same pair for drawing, updated by DrawToOffscreenBitmap and DidDraw.
        /// </summary>
        public ulong ToDrawRunNumber;
        public ulong DrawnRunNumber;

        Action<ulong, bool?> _LoadCallback = null;
        Action<ulong, bool?> _DrawCallback = null;



        public static void DebugWriteLine(string message)
        {
        }
    } // class iWebViewClient
} // namespace iFly.Forms
