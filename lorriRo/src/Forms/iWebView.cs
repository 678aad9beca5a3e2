/*
 * WebView subclass that reports each paint back to its iWebViewClient. Zero ContentHeight counts
 * as a failed draw; otherwise the height goes to OnContentHeightSet and DidDraw(true) is called.
 */
using System;

using Android.Content;
using Android.Webkit;

namespace lorriRo.Forms
{
    /// <summary>
    /// iWebView.cs
    /// </summary>
    public class iWebView : WebView
    {
        public Action<int> OnContentHeightSet;

        public iWebView(Context context) : base(context)
        {
        }

        protected override void OnDraw(Android.Graphics.Canvas canvas)
        {
            base.OnDraw(canvas);

            // Null when a different client type is set, in which case the null-conditional calls
            // skip reporting.
            iWebViewClient wvClient = this.WebViewClient as iWebViewClient;

            if (this.ContentHeight == 0)
            {
                // Not drawn necessarily.
                wvClient?.DidDraw(false);
            }
            else
            {
                this.OnContentHeightSet?.Invoke(this.ContentHeight);

                wvClient?.DidDraw(true);
            }
        }

        private static void DebugWriteLine(string message)
        {
        }

    } // class iWebView
} // namespace iFly.Forms
