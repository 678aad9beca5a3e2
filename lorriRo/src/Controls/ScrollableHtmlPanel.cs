/*
 * Shows an HTML page inside a scrollable panel by drawing it in an offscreen web view and copying
 * the pixels into the panel's bitmap. _DrawContent runs on the UI thread. It passes the scroll
 * position to the offscreen client, then either reloads _webFilePath (at the top) or redraws the
 * loaded page. The first draw sets a content height of 2000, which also serves as _maxYValue until
 * the capture helper reports the real height through _OnContentHeightSet. When an offscreen draw
 * succeeds, DidDrawOffscreen copies the pixels into the Skia bitmap and blits it.
 */
using System;
using System.Threading.Tasks;
using lorriRo.Forms;

namespace lorriRo.Controls
{

	class ScrollableHtmlPanel : ScrollablePanel
	{
		/// <summary>
		/// A full draw passes this path to the loader, so it needs to be set before the panel draws
		/// at scroll position 0.
		/// </summary>
		string _webFilePath;
		public ScrollableHtmlPanel(IForm owner, int x, int y, int width, int height, bool useSlimVscroll = false, bool isScrollbarVis = true) :
			this(owner, x, y, width, height, ScrollablePanel.DefaultBackgroundColor, useSlimVscroll, isScrollbarVis)
		{
		}

		int _contentMaxYValue = -1;
		bool _isFirstDraw = true;
		public ScrollableHtmlPanel(IForm owner, int x, int y, int width, int height, iColor backColor, bool useSlimVscroll = false, bool isScrollbarVis = true) :
			base (owner, x, y, width, height, backColor, useSlimVscroll, isScrollbarVis)
		{
		}

		/// <summary>
		/// Stays -1 until the first draw sets a content height.
		/// </summary>
		protected override int _maxYValue => _contentMaxYValue;

		public void SetWebFilePath(string webFilePath)
		{
			_webFilePath = webFilePath;
		}

		protected override void _DrawContent(int scrollY, bool quickRedraw, int scrollDelta)
		{
			// Overshoot above the top is drawn as position 0, which also triggers a full reload.
			if (scrollY < 0)
				scrollY = 0;

            MainActivity.Instance.RunOnUiThread(() =>
			{
                iWebViewClient.OffscreenWVClient?._SetScrollY(scrollY);

                // Only scroll position 0 reloads the page; every other position redraws what is
                // already loaded.
                if (scrollY == 0)
                {
                    _DrawHtmlContent(true);
                }
                else
				{
					_DrawHtmlContent(false);
				}
			});
		}


		void Scrollbar_ValueChanged(object sender, EventArgs e)
		{
			int scrollValue = Scrollbar.Value;
		}

		void _OnContentHeightSet(int contentHeight)
		{
			Scrollbar.Maximum = contentHeight;
			// Reading Maximum back keeps the scroll limit and the scrollbar in step.
			_contentMaxYValue = Scrollbar.Maximum;
		}

		void _OnFirstDraw()
		{
			Scrollbar.ValueChanged += Scrollbar_ValueChanged;

			// The panel starts with a height of 2000 until the capture helper reports one through
			// _OnContentHeightSet.
			_OnContentHeightSet(2000);
		}

		void _DrawHtmlContent(bool fullDraw)
        {
            if (_isFirstDraw)
            {
                _isFirstDraw = false;
                _OnFirstDraw();
            }

            PresentationNeedsRefreshed = false;

			var skbmp = GetBitmap()._sbitmap;
            if (skbmp != null)
            {
                // The returned task is not awaited, so drawing returns before the capture
                // finishes; errors are logged inside _FillScrollingArea.
                _FillScrollingArea(skbmp.Width, skbmp.Height, fullDraw);
            }
		}

		async Task _FillScrollingArea(int width, int height, bool fullDraw)
		{
            CaptureWebViewAsImage.PrepOffscreenWebView(width, height);

            // The height callback is registered again on each fill.
            CaptureWebViewAsImage.Set_OnContentHeightSet(_OnContentHeightSet);

            try
            {
                if (fullDraw)
                {
                    await CaptureWebViewAsImage.LoadUriAndDrawOffscreen(_webFilePath, DidDrawOffscreen);
                }
                else
                {
                    CaptureWebViewAsImage.RedrawWithCallback(DidDrawOffscreen);
                }
            }
            catch (Exception ex)
			{
				Log.ErrorLimited("_FillScrollingArea() - ex: ", ex);
			}
		}

        void DidDrawOffscreen(ulong runNumber, bool? success)
        {
            iWebViewClient.DebugWriteLine($"Panel DidDraw run#{runNumber} success={success}");

            // A null result ends the call, and a false result also leads to no copy or blit.
            if (success == null)
                return;

            if (success == true)
            {
				// The copy and the blit both run on the UI thread, 10 ms after the callback.
				MainActivity.Instance.RunOnUiThread(async () =>
				{
                    await Task.Delay(10);
                    iWebViewClient.CopyPixelsFromAndroidBitmapToSkiaBitmap(GetSKBitmap());
                    UI.InvokeFromUI("ScrollPanel.Blit", BlitToScreen);
                });
            }
        }

        SkiaSharp.SKBitmap GetSKBitmap()
        {
            return _bitmap._sbitmap;
        }
    }

}
