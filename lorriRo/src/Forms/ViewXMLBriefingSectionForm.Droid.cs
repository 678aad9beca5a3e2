using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using lorriRo.Controls;
using System.Drawing;

namespace lorriRo.Forms
{
	/// --------------------------------------------------------------------- ///
	/// Dialog to display a briefing section of the flight plan.
	/// --------------------------------------------------------------------- ///

	class ViewXMLBriefingSectionForm : iForm
	{
		public static iPen ForecolorPen = new iPen(new iColor(iColors.Black,
                  (System.Drawing.Color)iColor.FromGreyscale(200)));
		public static iColor BackgroundColor = new iColor(iColors.White, iColors.Black);

		/// <summary>
		/// These flags are static, so the show-images and rotate choices stay in place for every
		/// instance of this form until they are toggled again.
		/// </summary>
		static bool s_ShowImages = false;
		static bool s_RotateImages = false;
		static bool s_HasImagesToRotate = false;

		FlightPlan.Briefing.Section _section;
		protected iButton BtnCancel;
		iButton _rotateBtn;
		bool _foundLink;
		int _successiveImageDownloadFailures = 0;

		// keep track of images downloaded for debugging
		long _bytesDownloaded = 0;
		int _downloadMsec = 0;

		List<iPictureBox> _picBoxes = new List<iPictureBox>();
		Dictionary<string, MemoryStream> _streamCache = new Dictionary<string, MemoryStream>();

		public ViewXMLBriefingSectionForm(IForm owner, FlightPlan.Briefing.Section section)
			: base(owner, true)
		{
			_section = section;
			OnConstruct();
		}

		protected void OnConstruct()
		{
			this.SetFullSizeFrame(0);

			int btnPadX = 10;
			int btnPadY = 10;
			int viewBoxH = 160;

			// A compact layout with a screen narrower than 700 uses a smaller view box height.
			if (Constants.IsCompactLayout && Constants.Width < 700) viewBoxH = 120;

			// The dialog consists of tree parts, from top down:
			// (1) A titlebar with the briefing section's caption.
			// (2) A read-only view-box with the text of the briefing section.
			// (3) A cancel button to close the dialog.
			int controlHeight = iButton.StandardHeight;
			this.TitlebarText = _section.Caption;

			this._titleBar.Font = Constants.IsCompactLayout ? iFonts.Tahoma16Bold : iFonts.Tahoma18Bold;

			btnPadY = this._titleBar.Bottom + 5;

			// This reserves room under the scroll panel for the back button plus 15 px of margin.
			int mainHeight = this.Height - btnPadY - 15 - iButton.StandardHeight;
			this.MainScrollPanel = new ScrollablePanel(this, 2, this._titleBar.Height + 2,
				this.Width - 4, mainHeight);
			
			_PopulateContent();

			btnPadY = this.MainScrollPanel.Bottom + 10;
			btnPadX = 10;

			// The back button is added after the content so it can sit just below the scroll
			// panel.
			this.BtnCancel = this.AddButton("< BACK", btnPadX, btnPadY, this.Width - 2 * btnPadX, BtnDone_Click);

			base._OnConstruct();
		}

		void _ToggleImages(iControl ctrl, Point mouseLoc)
		{
			s_ShowImages = !s_ShowImages;
			if(s_ShowImages)
			{
				MainScrollPanel.ClearControls();
				MainScrollPanel.AddControl(new iLabel("Downloading images...",
					new Rectangle(10, 10, 320, 50), iContentAlignment.None, iFonts.Tahoma16Bold));

				MainScrollPanel.RequestRefresh();

				// Putting the download off to the next tick lets the "Downloading images..." label
				// get drawn first, because __PopulateContent downloads on the calling thread and
				// blocks until it finishes.
				Platform.Instance.ExecuteOnNextTick(__Refresh); //yield main thread so we can refresh and do our downloads..
			}
			else
			{
				_PopulateContent();
				MainScrollPanel.RequestRefresh();
			}
		}
		void __Refresh()
		{
			_PopulateContent();
			MainScrollPanel.Draw("__Refresh");
			MainScrollPanel.RequestRefresh();
			this.Refresh();
		}

			void _ToggleRotation(iControl ctrl, Point mouseLoc)
		{
			s_RotateImages = !s_RotateImages;
			MainScrollPanel.ClearControls();
			MainScrollPanel.AddControl(new iLabel("Rotating images...",
				new Rectangle(10, 10, 320, 50), iContentAlignment.None, iFonts.Tahoma16Bold));
			MainScrollPanel.RequestRefresh();
			Platform.Instance.ExecuteOnNextTick(__Refresh);
		}

		void _PopulateContent()
		{
			Platform.Instance.SetWaitCursor(true);
			try {
				this.__PopulateContent();
				MainScrollPanel.RequestRefresh();
			}
			finally {
				Platform.Instance.SetWaitCursor(false);
				}
		}

		protected override void _OnClosing()
		{
			try
			{
				//dispose of MemoryStreams set..
				foreach (var kvp in _streamCache)
					if(kvp.Value != null) kvp.Value.Dispose();
				_streamCache.Clear();
			}
			catch { }

			MainScrollPanel.ClearControls();
			_DisposeOfImages();

			base._OnClosing();
			GC.Collect(0);  //put out the trash.
		}

		void _DisposeOfImages()
		{
			if(_picBoxes.Count > 0)
			{
				foreach (var box in _picBoxes)
				{
					if(box.Image != null)
					{
						box.Image.Dispose();
						box.Image = null;
					}
				}
				_picBoxes.Clear();
				GC.Collect(0);  //put out the trash.  Assumes that we are calling this from the main thread
			}
		}

		void __PopulateContent()
		{
			// Byte and time totals start again on every populate. Images served from the cache add
			// nothing, so after a toggle they show only new downloads.
			this._bytesDownloaded = this._downloadMsec = 0;

			// Old bitmaps are disposed before the controls are rebuilt, because every populate
			// makes new picture boxes.
			this._DisposeOfImages();
			MainScrollPanel.ClearControls();

			int top = 2;
			string briefText = _section.Text;
			if (string.IsNullOrEmpty(briefText))
				briefText = "No current data for this briefing.";

			StringReader rdr = new StringReader(briefText);
			s_HasImagesToRotate = false;
			bool isFirstImage = true;
			// The failure counter starts again on every populate and carries over from one line to
			// the next, so after two failures in a row _DownloadImage stops trying.
			_successiveImageDownloadFailures = 0;

			while (true)
			{
				string currentText = rdr.ReadLine();
				if (currentText == null)
					break;

				iFont font = iFonts.GetSizedFont(iFonts.Tahoma14);

				Bitmap img;
				string parsedText = this._ParseText(currentText, out img);

				if(isFirstImage && _foundLink)
				{
					isFirstImage = false;
					//we parsed a link, and now we're about to start putting pictures in.  Add the button for toggling
					this._AddImageButtons(ref top); //increments top
					}

				if (parsedText.Length > 0)
				{
					var textSize = font.MeasureText(parsedText, MainScrollPanel.Width);
					var lineLabel = MainScrollPanel.AddControl(new iLabel(parsedText,
						new Rectangle(0, top, MainScrollPanel.Width, textSize.Height),
						iContentAlignment.None, font));
					lineLabel.IsTextVerticallyCentered = false;
					lineLabel.RightTextPad = 0;

					top += textSize.Height + 2;
				}

				if (img != null
					&& img.Width > 0)
				{
					// Never scale up: the factor is capped at 1, so an image no wider than the
					// panel keeps its size. A 1200 px wide image in a 400 px panel gets 0.333.
					float scaleF = Math.Min(1, MainScrollPanel.Width / (float)img.Width);
					bool rotate = false;
					int imgH = img.Height, imgW = img.Width;
					if (scaleF < 1)
					{
						// An image counts as tall when its height is at least 1.15 times its
						// width, so 1000x1200 is tall and 1000x1100 is not. Only images that are
						// shrunk and not tall can be rotated, which is what decides whether the
						// rotate button shows.
						bool isTall = imgH >= (int)(1.15 * imgW);
						if (!isTall)
							s_HasImagesToRotate = true;
						if (!isTall && s_RotateImages)
						{
							// Once the image is turned sideways its height lies across the panel,
							// so the factor is worked out from the height and width and height
							// swap places.
							scaleF = Math.Min(1, MainScrollPanel.Width / (float)img.Height);
							rotate = true;
							imgH = img.Width;
							imgW = img.Height;
						}
					}

					if (rotate || scaleF < 1)
					{
						//re-scale our image if necessary via our little hand rolled method.
						imgW = (int)(imgW * scaleF);
						imgH = (int)(imgH * scaleF);

						Bitmap tmp = new Bitmap(imgW, imgH);
						// tmp must already have the final scaled size, with the sizes swapped when
						// rotating, because _ScaleImage writes into it and does not resize it.
						this._ScaleImage(scaleF, img, tmp, rotate && s_RotateImages);

						// The full-size source is disposed as soon as the scaled copy exists, so
						// only the scaled bitmap stays held by the picture box.
						img.Dispose();
						img = tmp;
						GC.Collect(0);  //put out the trash.
					}

					int left = (MainScrollPanel.Width - imgW) / 2;
					var bmpContainer = MainScrollPanel.AddControl(new iPictureBox(new Rectangle(left, top, imgW, imgH)));
					_picBoxes.Add(bmpContainer);
					bmpContainer.Image = img;
					top += imgH + 12;
				}
				else
				{
					top += 7;  
					}
			}
			// _rotateBtn only exists after images have been shown once, so this can be null.
			if (this._rotateBtn != null)
				this._rotateBtn.Visible = s_HasImagesToRotate;
			if(_foundLink)
				this.MainScrollPanel.Scrollbar.Value = 0;  //move to the top...

			if (s_ShowImages) {
				GC.Collect(0);  //put out the trash.
				int ImagePixelKBytes = 0;
				foreach(iPictureBox box in _picBoxes) {
					// This is an estimate of decoded pixel memory, not the downloaded size.
					// Shifting right by 10 then turns bytes into KB.
					int imgPixels = box.Image.Width * box.Image.Height * Bitmaps.PixelFormatByteSize;
					ImagePixelKBytes += imgPixels;
					}
				ImagePixelKBytes >>= 10;

				Log.Info($"Briefing.PopulateContent with Images: {this._bytesDownloaded} bytes, {this._downloadMsec} msec, ImgSizeKB = {ImagePixelKBytes}");
				}
		}

		void _AddImageButtons(ref int y)
		{
			//add toggle images button
			string txt = s_ShowImages ? "Hide Images" : "Download Images";
			iButton imgBtn = MainScrollPanel.AddControl(new iButton(
				txt, new Rectangle(0, y, 230, 50)));
			imgBtn.Highlighted = true;
			imgBtn.Click += this._ToggleImages;

			if (s_ShowImages)
			{
				//add rotate images buttn
				string txt2 = s_RotateImages ? "Un-Rotate Images" : "Rotate Images";
				_rotateBtn = MainScrollPanel.AddControl(new iButton(
					txt2, new Rectangle(240, y, 230, 50)));
				_rotateBtn.Click += this._ToggleRotation;
			}

			y += 60;
		}

		//I can't find a native or other cross platform way to scale/resize images (probably should be in SkItUp)
		//  so we use the below routine to scale an image, by a scale factor relative to its size (e.g. 0.5 will scale it to 1/2 its linear dimension)
		//  expects destImg to exist the correct size.
		// also supports rotating the image by 90 degrees
		void _ScaleImage(double scaleFactor, Bitmap srcImg, Bitmap destImg, bool rotate)
		{
			try
			{
				// Lock the bits of the image
				IntPtr destPtr = destImg.LockPixels();///LockBits. hack for MONO
				IntPtr srcPtr = srcImg.LockPixels();

				Rectangle srcRect = new Rectangle(0, 0, srcImg.Width, srcImg.Height);
				Rectangle destRect = new Rectangle(0, 0, destImg.Width, destImg.Height);

				if (rotate) {
					Point srcCtr = new Point(srcImg.Width / 2, srcImg.Height / 2);
					Point destCtr = new Point(destImg.Width / 2, destImg.Height / 2);
					ImageUtility.RotateFromToIntAccHelper16BitAreaMappedZoom(
					srcPtr,
					srcImg.Size.Width, srcImg.Size.Height,
					srcCtr.X, srcCtr.Y,
					0, srcRect.Width,
					0, srcRect.Height,
					srcRect.Width * Bitmaps.PixelFormatByteSize,
					destPtr,
					destImg.Size.Width, destImg.Size.Height,
					destCtr.X, destCtr.Y,
					destImg.Width * Bitmaps.PixelFormatByteSize,
					-Math.PI * 0.5,
					scaleFactor,
					true);
					}
				else {
					ImageUtility.FastBlitZoom(srcPtr,
						srcImg.Size, srcImg.Width * Bitmaps.PixelFormatByteSize, srcRect,
						destPtr, destImg.Size, destImg.Width * Bitmaps.PixelFormatByteSize, destRect.Location,
						scaleFactor);
					}
			}
			finally {
				// Unlock the dest and source bits
				destImg.UnlockPixels();
				srcImg.UnlockPixels();
			}
		}

		/// <summary>
		/// Returns the text to display for a line of the briefing.
		/// If images are shown and we detect a http link to a .png, the image is downloaded into img
		/// and we return the slice of text before the link.
		/// </summary>
		/// <param name="text"></param>
		/// <param name="img"></param>
		/// <returns></returns>
		string _ParseText(string text, out Bitmap img)
		{
			int startForNextSection = 0;

			int httpIdx = text.IndexOf("http://", startForNextSection);
			if (httpIdx < 0)
				httpIdx = text.IndexOf("https://", startForNextSection);
			// _foundLink only ever goes from false to true and is never cleared, so once a link
			// has been seen the image buttons keep being added on every later populate.
			_foundLink = _foundLink || httpIdx >= 0;
			img = null;

			if (!s_ShowImages) {
				startForNextSection = text.Length;
				return text;
				}

			if (httpIdx >= 0) {
				string link = text.Substring(httpIdx);
				// Only a link running to the end of the line and ending in ".png" is fetched. Any
				// other link is shown as plain text.
				if (link.EndsWith(".png")) {
					img = _DownloadImage(link);
					if (img != null) {
						_successiveImageDownloadFailures = 0;
						// startForNextSection is always 0 at this point, so the text before the
						// link is returned and the picture stands in for the link itself.
						return text.Substring(startForNextSection, httpIdx - startForNextSection);
						}
					else {
						++_successiveImageDownloadFailures;
						// The first two failures in a row show "FAILED". Later ones show "Not
						// Downloaded", because _DownloadImage stops trying once the count reaches
						// 2.
						string failMsg = (_successiveImageDownloadFailures <= 2) ? "\n(Image Download FAILED)\n\n" : "\n(Image Not Downloaded)\n\n";
						return text.Substring(startForNextSection) + failMsg;
						}
					}

				}
			string retTxt = startForNextSection == 0 ? text : text.Substring(startForNextSection);
			startForNextSection = text.Length;
			GC.Collect(0); //put out the trash.
			return retTxt;
			}

		Bitmap _DownloadImage(string url)
		{
			if(_successiveImageDownloadFailures >= 2)
				return null;

			try
			{
				var stream = this._GetImageStream(url);
				if (stream == null)
					return null;

				return new Bitmap(url, stream.ToArray());
			}
			catch (Exception ex) {
				Log.Warn("_DownloadImage() - failed: {0}", ex.Message);
				return null;
			}
		}

		MemoryStream _GetImageStream(string url)
		{
			try
			{
				System.Net.ServicePointManager.Expect100Continue = true;
				System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

				MemoryStream rtnStream;
				// Images are cached by URL for the life of the form, so toggling rotation or
				// images again redraws from memory and does not download again. The streams are
				// disposed in _OnClosing.
				_streamCache.TryGetValue(url, out rtnStream);

				if (rtnStream == null) //don't already have this image on hand.
				{
					int msec0 = Environment.TickCount;
					Log.Info("Attempting to download image link...");
					HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
					// The timeout is six seconds per request. A failure is logged and returns
					// null, and the caller counts null as a failed download.
					req.Timeout = 6000;

					using (WebResponse resp = req.GetResponse()) {
						Stream str = resp.GetResponseStream();
						rtnStream = new MemoryStream();
						str.CopyTo(rtnStream);
						str.Dispose();
						this._bytesDownloaded += rtnStream.Length;
						int msec1 = Environment.TickCount;
						this._downloadMsec += (msec1 - msec0);
						this._streamCache[url] = rtnStream;
						}
					}
				return rtnStream;
			}
			catch (Exception ex)
			{
				Log.Warn("_DownloadImage() - failed: {0}", ex.Message);
				return null;
			}
		}

		private void BtnDone_Click(iControl ctrl, Point mouseLoc)
		{
			this.iDialogResult = iDialogResult.OK;
			this.Close();
		}

		protected override bool _OnShowing()
		{
			base._OnShowing();
			return true;
		}

	}

	class WaitForm : iForm
	{
		public WaitForm()
			: base(false)
		{
			this.Construct();
		}

		void Construct()
		{
			// Set the dialog size.
			this.SetFrame(100, 100, 300, 100);

			// Center the dialog.
			this.CenterDialog();

			// Draw the background
			this.DrawnPanel.BackColor = CurrentState.IsNightMode ? iColors.Blue_Darker2 : iColors.Blue_Pale;
			iColor fcolor = CurrentState.IsNightMode ? iColors.Gray_Lighter2 : iColors.Black;

			// Display the "please wait" message.
			this.AddControl(new iLabel("Please Wait...", new Rectangle(0, 0, this.Width, this.Height), iContentAlignment.TopCenter, iFonts.Tahoma22Bold).SetForeColor(fcolor)).IsTextCentered = true;

            this._OnConstruct();
		}
	}
}
