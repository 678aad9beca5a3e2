/*
 * Builds and shows a modal weather form for one map location, with METAR, TAF, winds aloft and
 * PIREP reports found near that point and one tab per report type. ShowWeatherInfo creates the
 * form and keeps it in a static field; the constructor runs OnConstruct, which lays out the
 * header, radio tabs, scroll panel and buttons, and loads the nearby reports once.
 * BuildPresentationData then fills the scroll panel for whichever tab is selected. METAR and TAF
 * rows are turned into cached display records on first use and only redrawn after that. Closing
 * the form drops the loaded data. Menu actions can save settings and reopen a fresh form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using lorriRo.Application;
using lorriRo.Controls;
using lorriRo.Adsb;

namespace lorriRo.Forms
{
	class WeatherInfoDisplay : BaseInfoForm
	{
		#region - Private Fields/Class Vars -
		/// <summary>
		/// Orange outline pen with a dark variant, two units wide, kept as a shared static.
		/// </summary>
		public static iPen CurrentTAFOutline = new iPen( new iColor( iColors.Orange, iColors.Orange_Dark ), 2f, false );
		/// <summary>
		/// Flight-rule banners, filled by the static constructor in the order Unknown, VFR, MVFR,
		/// IFR, LIFR and indexed directly by the byte value of a Weather.FRType.
		/// </summary>
		public static AlphaBitmap[] BannerImages;
		private iRadioButton MetarRdo;
		private iRadioButton PirepRdo;
		private iRadioButton TafRdo;
		private iRadioButton WindsTempsRdo;
		/// <summary>
		/// Groups the four report tabs so that only one can be selected; its SelectionChanged event
		/// drives the relayout.
		/// </summary>
		private iRadioButton.ButtonSet ReportTypeSelection;
		readonly lorriRo.Adsb.AdsbDevice _adsbDevice;

		/// <summary>
		/// Point the nearby-report searches and every distance and bearing are measured from; it is
		/// set once by the constructor.
		/// </summary>
		Coordinate	_queryLocation;
		List<Weather.Taf> _tafs;
		List<Weather.WindsAloft> _windsAloftList;
		List<Weather.Metar.Stub> _metars;
		private iButton	BtnOptions;
		private iButton	BtnForecast;

        /// <summary>
        /// The form most recently opened by ShowWeatherInfo; the static weather-update callback
        /// uses it to reach the live form.
        /// </summary>
        private static WeatherInfoDisplay s_Instance;

		/// <summary>
		/// Cached TAF display records, built by DrawTafs only while _isTafPanelPopulated is false,
		/// and emptied by _ClearReports.
		/// </summary>
		readonly List<DisplayedTaf>		_lastTAFReport = new List<DisplayedTaf>( );
		/// <summary>
		/// Cached METAR display records, built by DrawMetars only while _isMetarPanelPopulated is
		/// false, and emptied by _ClearReports.
		/// </summary>
		readonly List<DisplayedMetar>	_lastMetarReport= new List<DisplayedMetar>();

		private bool _isMetarPanelPopulated;
		private bool _isTafPanelPopulated;
		private bool _isWindPanelPopulated;
		private bool _isPirepPanelPopulated;

		/// <summary>
		/// Width of the label column in TAF change rows; AddTafHeader and _AddTafChangeElement both
		/// read it so that their columns line up.
		/// </summary>
		int _tafCol1Width = 70;
		private static iBrush s_HeaderBackgroundBrush = iBrush.Create(new iColor(iColors.Gray_Lighter2, iColors.Gray_Lighter));

		protected iLabel LblDownloadStatus;

		private static AlphaBitmap s_CurrentIcon;
		#endregion

		#region - public fields -
		/// <summary>
		/// Static, so the chosen tab carries over to the next form that opens; _AddRadioOption
		/// preselects the button whose text matches it.
		/// </summary>
		public static string LastSelectedWxType =	"METAR";
		/// <summary>
		/// Computed once when the class loads; when true, time strings use the short " hr"/" min"
		/// units and airport names are cut shorter.
		/// </summary>
		public static bool IsNarrow = Constants.IsCompactLayout && Constants.IsPortraitMode;
		public static string LastShownTAF;
		public static string LastShownMetar;
        #endregion

		#region - static construction -
		/// <summary>
		/// The VFR banner must be loaded and given its mask first, because its alpha factors are
		/// then reused as the mask for every other banner.
		/// </summary>
		static WeatherInfoDisplay()
		{
			Log.Info("Loading Metar banner images...");

			string wxIconsDir = Constants.ImagesDir + "WxIcons/";

			// A null mask is passed here because the mask file loaded on the next line supplies
			// this banner's alpha factors.
			AlphaBitmap vfrBanner = _LoadBannerImage("VFR", wxIconsDir, null);
			vfrBanner.LoadImageMask(wxIconsDir + "WxBanner_mask.png");

			byte[,] bannerMask = vfrBanner.AlphaFactors;

			AlphaBitmap mvfrBanner    = _LoadBannerImage("MVFR", wxIconsDir, bannerMask);
			AlphaBitmap ifrBanner     = _LoadBannerImage("IFR", wxIconsDir, bannerMask);
			AlphaBitmap lifrBanner    = _LoadBannerImage("LIFR", wxIconsDir, bannerMask);
			AlphaBitmap unknownBanner = _LoadBannerImage("Unknown", wxIconsDir, bannerMask);

			BannerImages = new AlphaBitmap[] { unknownBanner, vfrBanner, mvfrBanner, ifrBanner, lifrBanner };
		}
		//----------------------------------------------------------------------
		private static AlphaBitmap _LoadBannerImage(string name, string path, byte[,] mask)
		{
			// The file name is the folder, then the rating name, then "_banner.png".
			var bitmap = new AlphaBitmap(path + name + "_banner.png");

			if (bitmap == null)
			{
				Log.Error("WxIcon missing: {0}", name);
				// An 18 by 18 bitmap carrying the name is returned when the image is missing.
				return new AlphaBitmap(name, 18, 18, false);
			}

			// Every banner loaded with a mask shares that same array rather than a copy of it.
			bitmap.AlphaFactors = mask;
			bitmap.UsesNightModeBitmap = true;
			return bitmap;
		}
		#endregion
      
        #region - public methods -
        /// <summary>
        /// Runs modally: ShowDialog blocks until the form closes. A Yes result reopens the map
        /// context options at the original click point.
        /// </summary>
        public static void ShowWeatherInfo(IForm parent, AdsbDevice device, Coordinate clickPoint)
        {
            UI.Instance.HideContextOptions();

            // When a manual forecast time is set, the TAF tab is forced, since it is the tab that
            // shows forecast periods.
            if (Weather.IsManualForecastTime)
            {
                LastSelectedWxType = "TAF";
            }

            // Stored in the static field so that Updater_NextWeatherUpdateCompleted can find and
            // replace this form.
            s_Instance = new WeatherInfoDisplay(parent, device, clickPoint);

            if (s_Instance.ShowDialog() == iDialogResult.Yes)
            {
                UI.Instance.ShowContextOptions(clickPoint, null, false);
            }
        }
		//----------------------------------------------------------------------
		public Coordinate QueryLocation
		{
			get { return _queryLocation; }
			private set { _queryLocation = value; }
		}
		#endregion

		#region - overridden methods -
		public WeatherInfoDisplay(IForm owner, AdsbDevice adsbDevice, Coordinate queryLocation)
		:	base(owner, false)
		{
			_adsbDevice = adsbDevice;
			this.QueryLocation =	queryLocation;
			// The layout and data are built here in the constructor, before LabelWidth is narrowed
			// by 35.
			OnConstruct();
			LabelWidth -= 35;
		}

		//----------------------------------------------------------------------
        private bool _wasForcastMode;
		/// <summary>
		/// Handler for the tab set: it stores the tab for later forms, renames the header,
		/// refreshes the status text, and stops any scrolling still in motion before the panel is
		/// rebuilt for the new tab.
		/// </summary>
		void ReportTypeSelection_SelectionChanged(iRadioButton radioButton)
		{
			LastSelectedWxType = radioButton.Text;

			LblName.Text = "Weather [" + radioButton.Text + "]";

			LblDownloadStatus.Text = GetDownloadAgeText();

			this.MainScrollPanel._scrollVelocity = 0;
			this.RefreshLayout();
		}
		//----------------------------------------------------------------------
		string	GetDownloadAgeText()
		{
            // While ADS-B weather is active, the receiver state and tower count are shown in place
            // of the internet download age.
            if (AdsbDevice.IsWxActive)
            {
                string activityString = AdsbDevice.IsWxIdle ? "Idle" : "Live";
                return $"(ADSB {activityString}, Towers = {AdsbDevice.TowerCount})";
            }

            // Zero ticks means the default DateTime, so no download has been recorded since the
            // app started.
            if (AppLogic.TimeOfLastWeatherUpdate.Ticks == 0)
			{
				return "(Not downloaded since startup.)";
			}

			var elapsed = Time.UtcNow - AppLogic.TimeOfLastWeatherUpdate;

			// Rounded to the nearest minute; for example, 4 minutes 40 seconds shows as "5 minutes
			// ago".
			int mins = (int)Math.Round(elapsed.TotalMinutes);

			if (Constants.Width < 600)
			{
				return $"({mins} minutes ago)";
			}
			else
			{
				return $"(Downloaded {mins} minutes ago)";
			}
		}
		//----------------------------------------------------------------------
        private iRadioButton _AddRadioOption (string text, ref Rectangle rdoRect)
        {
            // Adds one tab button at rdoRect, then moves rdoRect so that the next call places its
            // button after this one.
            var rdo = AddControl(new iRadioButton(ReportTypeSelection, text, rdoRect));

            if (rdo.Text == LastSelectedWxType)
            {
                rdo.Select();
            }

            // Narrow buttons, under 120 wide, get a smaller bold font.
            if (rdoRect.Width < 120)
            {
                rdo.Font = iFonts.Tahoma13Bold;
            }

            // In landscape the tabs stack downward beside the panel; otherwise they run left to
            // right above it.
            if (Constants.IsLandscapeMode)
            {
                rdoRect.Y += rdoRect.Height + (Constants.IsCompactLayout ? 5 : 10);
            }
            else
            {
                rdoRect.X += rdoRect.Width + 10;
            }

            return rdo;
        }
        //----------------------------------------------------------------------
        protected override void OnConstruct()
		{
			// The chosen layout depends on compact versus full size and on orientation. Landscape
			// puts the report panel on the left with the tabs and buttons in a column to its
			// right. Portrait puts the tabs above the panel and the buttons below it.
			bool   isPortraitCompact  = Constants.IsCompactLayout && Constants.IsPortraitMode;

			SetFullSizeFrame(0);

			bool   isLandscapeNarrow  = Constants.IsLandscapeMode;
			int	   panelWidth         = isLandscapeNarrow ? ( 768 + Constants.ExtraWidth ) : Constants.Width;

			// In landscape the button width is whatever is left to the right of the panel, less a
			// 50 margin.
			_btnWidth = isLandscapeNarrow ? (Constants.Width - panelWidth - 50) : 160;

			if (Constants.IsCompactLayout)
			{
				if (isLandscapeNarrow)
				{
					_btnHeight = 65;
					_btnWidth = 140;
					// Compact landscape fixes the buttons at 140 wide and gives the panel the rest
					// of the width, less a 10 gap.
					panelWidth = Constants.Width - (10 + _btnWidth);
				}
				else
				{
					_btnHeight = 55;
				}
			}

			int bx = 0;
			int by = 1;
			int  boxHgt      = Constants.IsCompactLayout ? 30 : 46;
			iFont hdrFont      = isPortraitCompact ? iFonts.Tahoma14Bold : iFonts.Tahoma16Bold;
			iFont dwnCodeFont  = isPortraitCompact ? iFonts.Tahoma11Bold : iFonts.Tahoma14Bold;

			// Falls back to TAF when no tab has been chosen yet.
			if (string.IsNullOrEmpty(LastSelectedWxType))
				LastSelectedWxType = "TAF";

			LblName = AddControl(new iLabel("Weather [" + LastSelectedWxType + "]", new Rectangle(bx, by, Width, boxHgt), 5, hdrFont, s_HeaderBackgroundBrush, iColors.Black));

			const int dwnldCol = 390;
			int x1 = isPortraitCompact ? 240 : dwnldCol;
			// The status label sits over the right part of the header row, starting at x1 and
			// running to the form's right edge.
			LblDownloadStatus = AddControl(new iLabel(GetDownloadAgeText(), new Rectangle(x1, by, Width-x1, boxHgt), 5, dwnCodeFont, null, iColors.Blue_Darker));

			by += LblName.Height+3;

			var panelLeft = isLandscapeNarrow ? panelWidth + 5 : 65;
			bx = panelLeft;

			var btnHeight = Constants.IsCompactLayout ? 40 : 55;

			if (isPortraitCompact)
			{
				bx = 5;
				_btnWidth = 108;
			}

			// Only the nearest five METARs and TAFs within 50 nm, and the nearest five winds-aloft
			// stations within 100 nm, are loaded. Each tab's empty check and drawing use only
			// these lists.
			_metars        = new List<Weather.Metar.Stub>  (CurrentState.WeatherController.MetarsGeoSearch   (QueryLocation, Distance.FromNauticalMiles(50)).Take(5));
			var tafStubs    = new List<Weather.Taf.Stub>    (CurrentState.WeatherController.TafsGeoSearch     (QueryLocation, Distance.FromNauticalMiles(50)).Take(5));
			_tafs          = new List<Weather.Taf>         (tafStubs.Count);

			foreach (var tafStub in tafStubs)
			{
				// TAF search results come back as stubs and are fully deserialized here, up front;
				// METAR stubs are only deserialized in DrawMetars.
				Weather.Taf taf = Weather.Taf.Data.DeserializeItem(tafStub);
				_tafs.Add (taf);
			}

			_windsAloftList= new List<Weather.WindsAloft>  (CurrentState.WeatherController.WindsAloftGeoSearch(QueryLocation, Distance.FromNauticalMiles(100)).Take(5));

			var metarBtnRect = new Rectangle(bx, by, _btnWidth, btnHeight);

			ReportTypeSelection = new iRadioButton.ButtonSet("ReportTypeSelection");

			MetarRdo = _AddRadioOption("METAR", ref metarBtnRect);
			// A tab with no data only gets the disabled text color; it can still be selected, and
			// its draw method then shows a "NO ... IN VICINITY" row.
			_DisableRadio(MetarRdo, _metars.Count == 0 );

			// The TAF button is drawn 30 narrower than the others, and the width is put back
			// afterwards.
			metarBtnRect.Width -= 30;

			TafRdo = _AddRadioOption("TAF", ref metarBtnRect);
			_DisableRadio(TafRdo, _tafs.Count == 0);

			metarBtnRect.Width += 30;

			WindsTempsRdo = _AddRadioOption("Winds", ref metarBtnRect);
			_DisableRadio (WindsTempsRdo, _windsAloftList.Count == 0);


			PirepRdo = _AddRadioOption("PIREP", ref metarBtnRect);
			// The handler is attached only after the four buttons exist, so the preselection done
			// in _AddRadioOption happens before it is attached.
			ReportTypeSelection.SelectionChanged += ReportTypeSelection_SelectionChanged;
			// PIREPs come only from the ADS-B device, so the tab looks disabled when there is no
			// device or it holds no reports.
			_DisableRadio (PirepRdo, _adsbDevice == null || _adsbDevice.Pireps.Count == 0);

			iControl.SetFontDependencies(MetarRdo, TafRdo, WindsTempsRdo, PirepRdo);

			//---------------------------------

			by = isLandscapeNarrow ? LblName.Bottom + 2 : (MetarRdo.Bottom + 5);
			
			// In portrait, 189 is kept free for the header, tabs and buttons; compact portrait
			// reclaims 48 of it.
			int panelHeight = isLandscapeNarrow ? (Height - by) : Height - 189;

			if (isPortraitCompact)
			{
				panelHeight += 48;
			}

			MainScrollPanel = new ScrollablePanel(this, 0, by, panelWidth, panelHeight, true, true);
			MainScrollPanel.BackColor = CurrentState.IsNightMode ? iColors.Gray : iColors.Gray_Lightest;

			//----------
			by = isLandscapeNarrow ? this.Height - 3 * (_btnHeight + 10) : MainScrollPanel.Bottom + 3;

			bx = isLandscapeNarrow ? panelLeft : 25+(Constants.ExtraWidth/2);

			if (isPortraitCompact)
			{
				bx = 5;
				_btnWidth = 150;
			}

			int btnIndex = 0;

			BtnOptions = AddTallButton("Options", ref bx, ref by, ref btnIndex, (button, clickPoint) => BtnOptions_Click(button, clickPoint));
			BtnForecast = AddTallButton("Visual\nForecast", ref bx, ref by, ref btnIndex, (button, clickPoint) => BtnForecast_Click(button, clickPoint));
			BtnClose = AddTallButton("Close", ref bx, ref by, ref btnIndex, (button, clickPoint) => BtnClose_Click(button, clickPoint));
			BtnClose.Highlighted = true;

			iControl.SetFontDependencies(BtnOptions, BtnForecast, BtnClose);

			// The base class is constructed only after all controls exist.
			base.OnConstruct();

			// Narrow screens with enlarged fonts use a smaller header font, set after base
			// construction so it is what remains in place.
			if (Constants.IsNarrow && iFonts.IsLayoutEnlarged)
			{
				_baseHeaderFont = iFonts.Tahoma14Bold;
				_scaledHeaderFont = iFonts.GetSizedFont(_baseHeaderFont);
			}
		}
		//----------------------------------------------------------------------
		void BtnForecast_Click(iControl button, Point clickPoint)
		{
			// Closes the form, then switches the map into TAF forecast mode if that mode is not
			// already on.
			Close();

			if (!UI.Instance.IsTafForecastMode && !_wasForcastMode)
			{
				UI.Instance.IsTafForecastMode = true;
			}
		}
		//----------------------------------------------------------------------
		void BtnOptions_Click(iControl button, Point clickPoint)
		{
			var menu = new PopupMenu("Select Weather Option", Coordinate.Null, clickPoint, null);

			// The check image mirrors the current raw-text setting; the click point is passed
			// along so that _ToggleRawText can reopen the menu in the same place.
			menu.AddItem("Show Raw Text", menu.CheckImage(CurrentState.Settings.ShowWxRawFormat), clickPoint, _ToggleRawText);
			menu.AddItem("Update Weather from Internet", null, _SelectUpdateFromInternet);

			menu.Show();
		}
		//----------------------------------------------------------------------
		void _ToggleRawText(Coordinate coord, Point clickPoint, Point prevClickPoint)
		{
			CurrentState.Settings.ShowWxRawFormat = !CurrentState.Settings.ShowWxRawFormat;
			CurrentState.Settings.Save();

			_isMetarPanelPopulated = false;
			_isTafPanelPopulated   = false;

			RefreshLayout();

			MainScrollPanel.Draw("RawTextToggled");

            BtnOptions_Click(BtnOptions, prevClickPoint);
		}
		//----------------------------------------------------------------------
		void _SelectDecodedFormat(Coordinate coord, Point clickPoint, string wxTextFormat)
		{
			if (CurrentState.Settings.WxTextFormat != wxTextFormat)
			{
				Close();

				CurrentState.Settings.WxTextFormat = wxTextFormat;
				CurrentState.Settings.Save();

				UI.Instance.ShowWeatherInfo(null, _adsbDevice, QueryLocation);
			}
		}
		//----------------------------------------------------------------------
		void _SelectUpdateFromInternet(Coordinate coord, Point clickPoint, object tag)
		{
			var now = Time.ApplicationTime;
			// Sets the earliest time for the next weather update to now.
			CurrentState.App.EarliestTimeForNextWeatherUpdate = now;

			if (CurrentState.App.EarliestTimeForNextWeatherUpdate.Milliseconds == now.Milliseconds)
			{
				LblDownloadStatus.Text = "Updating now...";
				RefreshLayout();

				// Once the update finishes, the static handler replaces this form with a fresh one
				// holding the new data.
				lorriRo.Updating.Updater.NextWeatherUpdateCompleted += Updater_NextWeatherUpdateCompleted;

				CurrentState.App.RequestImmediateWeatherUpdate("Weather Info - User Selected");
				return;
			}

			iMessageBox.ShowModal(null, "Last update is less than one minute old.  It's too soon to update.", "Too Soon to Update", iMessageBox.Buttons.OK);
		}
		//----------------------------------------------------------------------
		static void Updater_NextWeatherUpdateCompleted()
		{
			var instance = s_Instance;
			if (instance == null || !instance.Visible) return;

			Platform.Instance.ExecuteOnNextTick(() =>
			{
				instance.Close();

				UI.Instance.ShowWeatherInfo(null, instance._adsbDevice, instance.QueryLocation);
			});
		}
		//----------------------------------------------------------------------
		void _DisableRadio(iRadioButton rdo, bool isDisabled)
		{
			if (isDisabled)
				rdo.TextColor = rdo.ForeColor_Disabled;
		}
		//----------------------------------------------------------------------
		protected override void _GetNextButtonLocation(ref int x, ref int y, ref int btnIndex)
		{
			if (Constants.IsLandscapeMode)
			{
				y += _btnHeight + 10;
				return;
			}

			if (_btnWidth < 120)
			{
				x += _btnWidth + 10;
				return;
			}
			x += _btnWidth + 10;
		}
		//----------------------------------------------------------------------
		protected override void OnCloseButtonPressed()
		{
			_ClearReports();
		}
		//----------------------------------------------------------------------
		protected override bool _OnShowing()
		{
			return base._OnShowing ();
		}
		//----------------------------------------------------------------------
		protected override void _OnClosed()
		{
			base._OnClosed();
			_ClearReports ();
		}
		//----------------------------------------------------------------------
		void _ClearReports()
		{
			_tafs = null;
			_metars = null;
			_windsAloftList  = null;
			_lastTAFReport.Clear();
			_lastMetarReport.Clear();
		}
		//----------------------------------------------------------------------
		DateTime _nowUTC;
		/// <summary>
		/// All report ages in one build are measured against this single _nowUTC. Only the first
		/// selected tab is drawn, checked in the order METAR, TAF, PIREP, Winds.
		/// </summary>
		protected override void BuildPresentationData()
		{
			_nowUTC = Time.UtcNow;

			if (MetarRdo.IsSelected)
			{
				DrawMetars();
				return;
			}	

			if (TafRdo.IsSelected)
			{
				DrawTafs();
				return;
			}

			if (PirepRdo.IsSelected)
			{
				DrawPireps();
				return;
			}

			if (WindsTempsRdo.IsSelected)
			{
				DrawWindsAloft();
				return;
			}
		}
		//----------------------------------------------------------------------
		void DrawPireps()
		{
			// With no ADS-B device there is no PIREP source, so only the empty-state header is
			// shown.
			if (_adsbDevice == null)
			{
				AddHeaderRow("NO PIREPS IN VICINITY", 0);
				return;
			}

            // The device's PIREP collection is read inside Lock.Execute, which locks on that
            // collection while the nearby reports are gathered and drawn.
            Lock.Execute(_adsbDevice.Pireps, "WeatherInfoDisp.DrawPireps", () =>
            {
                var allPireps = _adsbDevice.Pireps;
                // Reports whose station cannot be located come back from DistanceToRptStation as
                // 1000 nm, so this 50 nm limit leaves them out.
                int maxDist = Distance.FromNauticalMiles (50).Feet;
                // Keyed by distance in feet, so the list is kept in nearest-first order.
                var pireps = new SortedList<int, PirepRecord> (_adsbDevice.Pireps.Count);
                try
                {
                    // Sort by distance:
                    foreach (var pirep in allPireps)
                    {
                        var distToRpt = DistanceToRptStation (pirep.Key);
                        if (distToRpt.Feet <= maxDist)
                        {
                            var item = new PirepRecord
                            {
                                Code = pirep.Key, 
                                RawText = pirep.Value
                            };
                            // SortedList.Add throws when two reports have the same distance in
                            // feet. The catch below logs that, and the reports added before it are
                            // still drawn.
                            pireps.Add (distToRpt.Feet, item);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.ErrorLimited ("WeatherInfo.DrawPireps() - exception: {0}, {1}", allPireps, ex);
                }

                // The empty check counts every report held by the device, not only those within
                // range.
                int pirepCount = allPireps.Count();

                if (pirepCount == 0)
                {
                    AddHeaderRow("NO PIREPS IN VICINITY", 0);
                    return;
                }
                
                int maxPireps	= 5;

                using (MainScrollPanel.GetSurface())
                {
                    // Draws at most the five nearest reports, each as a header holding the
                    // distance and station code, followed by its raw text.
                    foreach (var pirep in pireps.Take(maxPireps))
                    {
						var dist = Distance.FromFeet(pirep.Key);
                        AddHeaderRow(dist.ToStringNM(1) + ", " + pirep.Value.Code, 0);
                        AddDataRow("Raw Text", pirep.Value.RawText);
                    }
                }

            }, 300);
		}
		//----------------------------------------------------------------------
		Color _adjustColorBrightness (Color color, float factor)
		{
			// Scales each RGB channel by factor and truncates the result to an int; the alpha
			// channel is not carried over.
			return Color.FromArgb(
				(int)(factor * color.R),
				(int)(factor * color.G),
				(int)(factor * color.B));
		}
		//----------------------------------------------------------------------
		public static string GetReportTimingString(DateTime reportDateUTC, DateTime nowUTC)
		{
			// Produces a time such as "14:05Z (25 mins old)".
			string age = GetRelativeTimeString(reportDateUTC, nowUTC, " old");
			return reportDateUTC.ToString ("HH:mm", CurrentState.DateTimeFormatter) + "Z ("+age+")";
		}
		//-------------------------------------
		public static string GetRelativeTimeString(DateTime reportDateUTC, DateTime nowUTC, string suffix)
		{
			string hrsSuffix = IsNarrow ? " hr" : " hrs";
			string minsSuffix = IsNarrow ? " min" : " mins";

			var age    = nowUTC - reportDateUTC;
			int minAge = (int)Math.Round(age.TotalMinutes);
			string ageTxt = "";

			if (minAge >= 60)
			{
				// From 5 hours (300 minutes) onward, hours are rounded to whole numbers.
				int decimals = minAge < 300 ? 1 : 0; // Don't use decimals after 5 hours old.
				ageTxt = Math.Round(age.TotalHours, decimals) + hrsSuffix;
			}
			else
			{
				ageTxt = minAge + minsSuffix;                            
			}

			// Any gap of 99 hours (5940 minutes) or more, in either direction, is shown as
			// "unknwn".
			if (Math.Abs (minAge) >= 99 * 60)
				return "unknwn";
			
			// A report time in the future gives a negative age, which falls through to the minutes
			// branch; it is logged and returned as, for example, "-15 mins", with no suffix.
			if (minAge < 0)
			{
				Log.WarnLimited("GetRelativeTimeString() - future: {0}, {1}, {2}", ageTxt, reportDateUTC, nowUTC);
				return ageTxt;
			}

			if (suffix != null)
				return ageTxt + suffix;

			return "-" + ageTxt;
		}
		//---------------------------------
		string _AddAirportName (Airport.Header ai)
		{
			if (!ai.IsValid) return "";
			string name = (string)ai.AirportName;

			// Names longer than the limit plus one are cut. For example, with a limit of 36, a
			// 38-character name becomes its first 35 characters plus "...", which is 38
			// characters.
			int maxNameLen = iFonts.IsLayoutEnlarged ? (IsNarrow ? 22 : 26) : (IsNarrow ? 31 : 36);
			if (name.Length > maxNameLen+1)
				name = name.Substring (0, maxNameLen-1) + "...";
			return ", " + name;
		}
		//---------------------------------
		void DrawTafs()
		{
			// Display records are built only once per population flag; later calls, for example
			// after a tab switch, only redraw the cached records.
			if (!_isTafPanelPopulated)
			{
				_isTafPanelPopulated = true;
				_lastTAFReport.Clear();

				// LastShownTAF takes the raw text of the nearest TAF, even when that TAF is
				// skipped below.
				if (_tafs.Count > 0)
					LastShownTAF = _tafs [0].RawTaf;

                foreach (var taf in _tafs)
                {
					// TAFs with no active change period are skipped entirely.
					if (taf.ActiveChange == null)
						continue;

					// The header color comes from the flight rule of the active period, indexed
					// one past its FRType byte value.
					var tafRptBkgnd  = Weather.ReportColorBrushes[1 + (byte)taf.ActiveChange.FR];
					
					var aptID          = taf.AirportID.Value;
					var aptInfo        = NavDB.Find.AirportByCode(aptID);
					var headerDateUTC  = taf.PostedDate_UTC.ToDateTime();
					var reportTime     = GetReportTimingString(headerDateUTC, _nowUTC);
					var hdrText        = (string)taf.AirportID + _AddAirportName (aptInfo) + "\n" + 
									  	 DistanceBearingToApt  (aptInfo, taf.Location)  + ", " + 
									  	 reportTime;

					// The third header line is the time window of the TAF's first change.
					hdrText += "\n" + taf.Changes[0].GetTimeWindow();

					var chgArray = new DisplayedTafChange[taf.Changes.Length];

                    // The local day-of-month of the first period's start is passed to every
                    // change's description text.
                    var startDate = taf.Changes[0].ValidStart_UTC.ToDateTime();
                    startDate = startDate.ToLocalTime();
                    var date      = startDate.Day;

					for (int i = 0; i < taf.Changes.Length; i++)
					{
						var change = taf.Changes[i];

						var chg = new DisplayedTafChange
						{
							Change = change, 
							HeaderText = change.HeaderDescription(date, false), 
							HeaderBackgroundBrush = tafRptBkgnd,
							DecodedText = change.ToNiceString(date, false, true),
						};

						// Compares references, so only the period that is the TAF's ActiveChange
						// is marked active.
						chg.IsActive = change == taf.ActiveChange;
						
						chgArray[i] = chg;
					}

					var rpt = new DisplayedTaf(hdrText, tafRptBkgnd)
							  {
								  Location	    = taf.Location,
								  RawText		= taf.RawTafDelimited,
								  TafChanges    = chgArray
							  };
					_lastTAFReport.Add (rpt);
				}

				// A placeholder with no raw text stands in when no TAF produced a record.
				if (_lastTAFReport.Count == 0)
				{
					var rpt = new DisplayedTaf("NO TAFS IN VICINITY", iBrushes.Gray_Dark);
					_lastTAFReport.Add(rpt);
				}
			}

			_DrawTAFs (_lastTAFReport);
		}
		//---------------------------------
		void _DrawTAFs (List<DisplayedTaf> weatherReport)
		{
			bool	firstHeader = false;
			int		boxCnt      = 0;
			
			foreach (var rpt in weatherReport)
			{
				string hdrTxt = rpt.HeaderText;

				// The "no TAFs" placeholder has null raw text, so it is skipped here and the empty
				// message comes from the boxCnt check instead.
				if (rpt.RawText != null)
				{ 
					if (rpt.RawText.Contains ("METWATCH"))
					{
						hdrTxt += "\n* WARNING - METWATCH!";
					}

					var hdrLabel = AddHeaderRow(hdrTxt, rpt.HeaderBackgroundBrush, 0);

					// After the first header, each later header is pushed down an extra 7 to
					// separate the reports.
					if (firstHeader)
					{
						hdrLabel.Top += 7;
					}
					firstHeader = true;

					if (rpt.TafChanges != null)
					{
						boxCnt++;

						foreach(var tafChg in rpt.TafChanges)
						{
							AddTafHeader(tafChg.Change.FR.ToString(), tafChg.HeaderText, BannerImages[(byte)tafChg.Change.FR], rpt.Location, tafChg.IsActive);

							AddTafChangeDataRow (tafChg.Change);
						}

						if (CurrentState.Settings.ShowWxRawFormat)
						{						
                            // Raw text uses the label font, not the info font used by AddDataRow's
                            // one-argument overload.
                            var dataRowText = AddDataRow(rpt.RawText, _baseLabelFont, _scaledLabelFont);
							dataRowText.Font = _baseLabelFont;
							dataRowText.BackgroundBrush = CurrentState.IsNightMode ? iBrushes.Gray_Dim : iBrushes.Gray_Lighter2;
							dataRowText.Top += 5;
							dataRowText.BorderPen = iPens.DarkGray;
						}
					}
				}
			}

			if (boxCnt == 0) 
			{
				AddHeaderRow("NO TAFS IN VICINITY", 0);
			}
		}
		//---------------------------------
		void DrawMetars()
		{
            if (!_isMetarPanelPopulated)
			{
				_isMetarPanelPopulated = true;
				_lastMetarReport.Clear();

				// Reset here so that it ends up holding the text of the first METAR that
				// deserializes.
				LastShownMetar = null;

				foreach (var wake in _metars)
				{
					try
					{
						// Any exception while decoding or laying out one METAR is swallowed, so
						// that station is simply left out.
						var m = Weather.Metar.DeserializeItem (wake);
						if (LastShownMetar == null) {
							LastShownMetar = m.Text;
						}

						m.Location = wake.Location;

						// The METAR's own text is parsed into fields, then into details, before
						// any of them are read below.
						m.Parse (m.Text);
						m.ParseDetails ();

						Airport.Header aptInfo;
						var aptID = wake.AirportID.Value;
						aptInfo = NavDB.Find.AirportByCode (aptID);

                        // If airport not found for wx station code, look for closes airport (e.g. OBK -> KTRI)
                        if (aptInfo.IsNull)
                        {
							// When the station code is not an airport, its location is used to
							// take the nearest airport within 1 nm.
							var wxStationLoc = NavDB.Find.WeatherStationOrAirportLocationByICAO_Code(aptID);
							
                            if (wxStationLoc.IsValid)
                            {
								var results = NavDB.Find.AirportsByLocation(wxStationLoc, Distance.FromNauticalMiles (1), 1, true, false);

								if (results.Count > 0)
    								aptInfo = results[0].Airport;
							}
                        }

                        var depRptDate = wake.ReportedDate_UTC.ToDateTime ();
						var reportTime = GetReportTimingString (depRptDate, _nowUTC);
						var hdrText   = (string) wake.AirportID + _AddAirportName (aptInfo) + "\n" + 
										DistanceBearingToApt (aptInfo, wake.Location)  + ", " + 
										reportTime;
							
						// As with TAFs, the header brush is indexed one past the flight-rule byte
						// value.
						var metarRptBkgnd  = Weather.ReportColorBrushes[1 + (byte)m.FR];

                        var decodedText    = m.ToString();

                        var rpt = new DisplayedMetar(hdrText, metarRptBkgnd)
                                  {
                                      Metar      = m,
                                      Location   = wake.Location,
                                      DecodedText= decodedText,
                                      RawText    = m.Text,
                                  };
					
						_lastMetarReport.Add (rpt);
					}
					catch
					{ }
				}

				// A placeholder record with no Metar is added when no METAR could be built.
				if (_lastMetarReport.Count == 0)
				{
					var rpt = new DisplayedMetar("NO METARS IN VICINITY", iBrushes.Gray_Dark);
					_lastMetarReport.Add(rpt);
				}
			}	

			_DrawMetars (_lastMetarReport);
		}
		//---------------------------------
		void _DrawMetars (List<DisplayedMetar> weatherReport)
		{
			foreach (var rpt in weatherReport)
			{				
				var hdrLabel = AddHeaderRow (rpt.HeaderText, rpt.HeaderBackgroundBrush, 0);
				
				hdrLabel.IsClickable = true;
				hdrLabel.Click += hdrLabel_Click;
				// hdrLabel_Click reads this Tag as a Coordinate to reopen the map context options
				// there.
				hdrLabel.Tag = rpt.Location;

				if (rpt.Metar != null)
				{
					var m = rpt.Metar;

					// Element rows start 4 below the header and advance y as each row is added.
					int y = BottomOfLastControlConstructed + 4;

					// Winds
					_AddMetarElement ("Winds", Weather.FRType.VFR, ref y, new string[] {m.Winds != null ? m.Winds.DisplayString(false) : ""});

					// Visibility
					if (m.Visibility != null)
						_AddMetarElement ("Vis.",  m.Visibility.FR, ref y, new string[] {m.Visibility.DisplayString()});
					else
						_AddMetarElement ("Vis.",  Weather.FRType.UNKNOWN, ref y, new string[] {"MISSING"});

					// Weather Conditions (Wx)
					_AddMetarElement ("Wx",    Weather.FRType.VFR, ref y, new string[] {m.WeatherConditions != null ? m.WeatherConditions.ToString() : ""});

					// Sky Condition (Clouds)
					var skyCondLines  = (m.SkyCondition == null) ? new string[] {"MISSING"} : m.SkyCondition.GetDescriptions(false, false).ToArray();
					// Only visibility and clouds are colored by their flight rule; the other rows
					// always use the VFR color.
					var skyCondFrType = (m.SkyCondition == null) ? Weather.FRType.UNKNOWN : m.SkyCondition.FR;
					_AddMetarElement ("Clouds", skyCondFrType, ref y, skyCondLines);

					// Temperature
					_AddMetarElement ("Temp.", Weather.FRType.VFR, ref y, new string[] {m.Temps != null ? m.Temps.DisplayString() : ""});

					// Pressure
					_AddMetarElement ("Press.", Weather.FRType.VFR, ref y, new string[] {m.Pressure != null ? m.Pressure.DisplayString (true) : ""});

					// Density Altitude
					_AddMetarElement ("DnsAlt", Weather.FRType.VFR, ref y, new string[] {m.DensityAltitude.IsValid ? m.DensityAltitude.Feet+"'" : ""});

                    // Remarks
                    string rmrkText = !string.IsNullOrEmpty(m.Remarks) ? m.Remarks.Replace("RMK ", "") : "";
					// The "RMK " prefix is removed from the remarks before display.
					_AddMetarElement ("Rmrk",  Weather.FRType.VFR, ref y, new string[] {rmrkText});

                    if (CurrentState.Settings.ShowWxRawFormat)
                    {
                        var dataRowText = AddDataRow(rpt.RawText);
                        dataRowText.Top += 7;
                        dataRowText.BackgroundBrush = CurrentState.IsNightMode ? iBrushes.Gray_Dim : iBrushes.Gray_Lighter2;
						dataRowText.BorderPen = iPens.Black;
                    }

                    //================================
                    int bnrWidth = 72;
					int bnrHgt = 42;
					// The banner sits at the right of the header's lower edge, left of the wind
					// barb, which takes the last 46 of the panel width.
					int bannerX = MainScrollPanel.Width - bnrWidth - 48;
					int bannerY = hdrLabel.Bottom + 4;
					var img = new iPictureBox(new Rectangle(bannerX, bannerY, bnrWidth, bnrHgt));

					img.AlphaBitmap = BannerImages[(byte)rpt.Metar.FR];
					img.BorderPen = null;
					MainScrollPanel.AddControl(img);

                    //================================
                    // Wind Barb image
                    int wbHeight = 46;
					int wbWidth = 42;
					int wbX    = MainScrollPanel.Width - 46;
					int wbY    = hdrLabel.Bottom + 2;
					var windBarb = new WindBarbDisplay(new Rectangle(wbX, wbY, wbWidth, wbHeight), null, 9, 18);

					windBarb.BorderPen = null;                    
                    // The barb is drawn without text, and OmitText is set on its renderer; the
                    // barb is not clickable.
                    windBarb._renderer.OmitText = true;
                    windBarb.Metar = rpt.Metar;
					windBarb.Tag = rpt;
					windBarb.IsClickable = false;
					MainScrollPanel.AddControl(windBarb);
				}
			}
		}
		//----------------------------------------------------------------------
		iLabel _AddMetarElement(string colTxt, Weather.FRType fr, ref int y, string[] txtLines)
		{
			if (txtLines.Length == 0 || string.IsNullOrEmpty(txtLines[0]))
				return null;

			int col1Width = 82;
			var rc = _scaledInfoFont.MeasureText(colTxt, 9999);
			int txtHgt = rc.Height;
			int padY = 5;
			int maxScrollWidth = MainScrollPanel.Width-7;
			int col2X = 4;
			int col3X = col2X + col1Width + 4;

			var lbl = new iLabel(colTxt, new Rectangle(col2X, y, col1Width, txtHgt), 0, _baseLabelFont, null, DataTextColor);
			AddScrollCtrl (lbl);

			foreach (var line in txtLines)
			{
				rc = _scaledInfoFont.MeasureText(line, MainScrollPanel.Width - col3X);
				txtHgt = rc.Height;
				var info = new iLabel(line, new Rectangle(col3X, y, maxScrollWidth - col3X, txtHgt), 0, _baseInfoFont, null, DataTextColor);

				Weather.SetTextColor(info, fr);
				info.TextLineSpacing = 0.9f;
				AddScrollCtrl (info);

				y += txtHgt-3;
			}

			y += padY;
			return lbl;
		}
		//----------------------------------------------------------------------
		void _ShowMetarOnMap(iControl ctrl, Point mouseLoc)
		{
			var rpt = ctrl.Tag as DisplayedMetar;
			if (rpt != null  && rpt.Location.IsValid)
			{
				if (FlightPlanForm.ActiveInstance != null)
				{
					FlightPlanForm.ActiveInstance.Close();
				}

				Close();

				AviationMap.Instance.ShowOnMap(rpt.Location, 16, 15, 18, false, false);
				UI.Instance.ShowContextOptions(rpt.Location, "weather", false);
			}
		}
		//---------------------------------
		protected void	AddTafHeader(string fr, string hdrText, AlphaBitmap banner, Coordinate loc, bool isActive)
		{
			if (string.IsNullOrEmpty(hdrText))
				hdrText = " ";

			var rc = _scaledInfoFont.MeasureText(hdrText, MainScrollPanel.Width-20);
			// The height is the text height plus 7, but anything under 40 is set to 36; for
			// example, a 30-high text gives 37, which becomes 36.
			int h = rc.Height + 7;
			if (h < 40) h = 36;

			int starIndent = isActive ? 7 : 5;
			// Active periods get 2 more top spacing than the 5 used for other periods.
			int y = BottomOfLastControlConstructed + starIndent;

			int x = 7;
            x = 10;

			int w = MainScrollPanel.Width-x;

			const int xEnd   = 3;
			const int c1Hi   = 36;
			int c1w = _tafCol1Width;

            var panelColor = (CurrentState.IsNightMode) ? iBrushes.Gray_Dim : iBrushes.Gray_Lighter2;

            if (isActive)
                panelColor = (CurrentState.IsNightMode) ? iBrushes.Gray_Light : iBrushes.Gray;
  
            var panel = new iPanel(new Rectangle(xEnd, y, w, h), panelColor);

			// Centers the 36-high banner vertically within the panel.
			int c1y = (h-c1Hi)/2;
			var pb = new iPictureBox(new Rectangle(0, c1y, 72, 36));
			pb.AlphaBitmap = banner;
			panel.AddControl (pb);

			var label2 = new iLabel(hdrText, new Rectangle(c1w, 0, w-c1w, h), 3, _baseInfoFont, null, DataTextColor);
			if (isActive)
			{
				label2.TextOutlineColor = CurrentState.IsNightMode ? iColors.Gray_Lighter2 : iColors.Gray_Lightest;
				label2.UseFullOutline = true;
			}
			label2.IsClickable = true;
			label2.Click += hdrLabel_Click;
			label2.Tag = loc;
			panel.AddLabel (label2);

			if (isActive)
			{
				// The current-change icon is loaded the first time an active period is drawn, then
				// shared by all later forms.
				if (s_CurrentIcon == null)
					s_CurrentIcon = new AlphaBitmap(Constants.ImagesDir + "WxIcons/CurrentChange.png", Constants.ImagesDir + "WxIcons/CurrentChange_mask.png", false);

				if (s_CurrentIcon != null)
				{
					int currentY = (h - s_CurrentIcon.Height)/2;
					var currIcon = new iPictureBox(new Rectangle(w - s_CurrentIcon.Width, currentY, s_CurrentIcon.Width, s_CurrentIcon.Height));
					currIcon.AlphaBitmap = s_CurrentIcon;
                    currIcon.Click += pb_Click;
                    currIcon.IsClickable = true;
					panel.AddControl(currIcon);
				}
			}

			panel.BorderPen = iPens.Black;
			AddScrollCtrl(panel);
		}
        //----------------------------------------------------------------------
        void hdrLabel_Click(iControl ctrl, Point mousePos)
		{
			if (ctrl.Tag is Coordinate)
			{
				var loc = (Coordinate)ctrl.Tag;
				this.Close();

				Platform.Instance.ExecuteOnNextTick(() => {
					UI.Instance.ShowContextOptions(loc, "weather", false);
				});
			}
		}
		//----------------------------------------------------------------------
		void pb_Click(iControl ctrl, Point mouseLoc)
		{
			iMessageBox.ShowModal(this, "This forecast is currently active, based upon local device time.", "Active TAF Forecast", iMessageBox.Buttons.OK );
		}
		//----------------------------------------------------------------------
		protected void	AddTafChangeDataRow(Weather.Taf.Change chg)
		{
			int newY = BottomOfLastControlConstructed+2;

			_AddTafChangeElement ("Winds", ref newY, new string[] {chg.WindsDescription(false)});
			_AddTafChangeElement ("Vis.", ref newY, new string[] {chg.VisibilityDescription()});
			_AddTafChangeElement ("Wx", ref newY, new string[] {chg.WeatherDescription(false)});
			_AddTafChangeElement ("Clouds", ref newY, chg.GetCloudDescriptions());
		}
		//----------------------------------------------------------------------
		protected iLabel _AddTafChangeElement(string colTxt, ref int y, string[] txtLines)
		{
			if (txtLines.Length == 0 || string.IsNullOrEmpty(txtLines[0]))
				return null;

			var rc = _scaledInfoFont.MeasureText(colTxt, 9999);

			int txtHgt = rc.Height;

			int padY = 3;
			int maxScrollWidth = MainScrollPanel.Width-7;
			int col2X = 4;
			int col3X = col2X + _tafCol1Width + 4;

			var lbl = new iLabel(colTxt, new Rectangle(col2X, y, _tafCol1Width, txtHgt), 0, _baseLabelFont, null, DataTextColor);
			AddScrollCtrl (lbl);

			foreach (var line in txtLines)
			{
				rc = _scaledInfoFont.MeasureText(line, MainScrollPanel.Width - col3X);
				txtHgt = rc.Height;
				var info = new iLabel(line, new Rectangle(col3X, y, maxScrollWidth - col3X, txtHgt), 0, _baseInfoFont, null, DataTextColor);

				AddScrollCtrl (info);

				y += txtHgt-2;
			}

			y += padY;
			return lbl;
		}
        //----------------------------------------------------------------------
        protected iLabel AddDataRow(string infoText)
        {
            return AddDataRow(infoText, _baseInfoFont, _scaledInfoFont);             
        }
        //----------------------------------------------------------------------
        protected iLabel AddDataRow(string infoText, iFont font, iFont scaledFont)
        {
			// A single space is used in place of empty text, so the row still gets a measured
			// height.
			if (string.IsNullOrEmpty(infoText))
				infoText = " ";

			var rc = scaledFont.MeasureText(infoText, MainScrollPanel.Width-5);

			// The label is the wrapped text height plus 4, placed 3 below the last control and
			// spanning the panel width less 7.
			int txtHgt = rc.Height + 4;

			int x1     = 3;
			int y1     = BottomOfLastControlConstructed + 3;
			int width  = MainScrollPanel.Width - 7;

			var label = new iLabel(infoText, new Rectangle(x1, y1, width, txtHgt), 2, font, DataBackgroundBrush, DataTextColor);
			label.IsTextVerticallyCentered = false;
			AddScrollCtrl (label);

            return label;
        }
		//----------------------------------------------------------------------
		void DrawWindsAloft()
		{
			// With no stations loaded, only the empty-state header is shown.
			if (_windsAloftList.Count() == 0)
			{
				AddHeaderRow ("NO WINDS ALOFT IN VICINITY", 0);
			}
			else
			{
				using (MainScrollPanel.GetSurface ())
				{
					foreach (var wa in _windsAloftList)
					{
						var dist = DistanceToRptStation (wa.Airport);
						AddHeaderRow (dist.ToString ("#0") + ", " + wa.Airport, 0);

						foreach (var fcst in wa.Forcasts)
						{
							string winds;

							// A forecast of zero speed and zero direction is shown as light and
							// variable; otherwise, for example, direction 90 and speed 25 gives
							// "090° @25 kt".
							if( fcst.Speed == 0 && fcst.Direction == 0 )
							{
								winds = "Lt & Variable";
							}
							else
							{
								winds = fcst.Direction.ToString("000")  + "° @" + fcst.Speed.ToString() + " kt";
							}

							// Temperature is appended only when the forecast has one, shown in
							// Fahrenheit with Celsius in parentheses.
							if (fcst.DegreesCelsius.HasValue)
							{
								var fahren = MathUtil.ConvertCelsiusToFahrenheit(fcst.DegreesCelsius.Value);
								winds += ", " + fahren.ToString("#0")+"°F (" + fcst.DegreesCelsius.ToString()+"°C)";
							}
									
							AddDataRow (fcst.Altitude.ToString () + "'", winds);
						}
					}
				}
			}
		}
		//---------------------------------
		string DistanceBearingToApt(Airport.Header airportInfo, Coordinate altLocation)
		{
            // Uses the airport's location when it is valid, otherwise the location supplied by the
            // report.
            Coordinate aptLoc = airportInfo.IsValid ? airportInfo.Location : altLocation;

            if (aptLoc.IsNull)
            {
                return "(Location unknown)";
            }

            Distance dist;
			Angle course;
			Utilities.Geo.FindDistanceCourse( QueryLocation, aptLoc, out dist, out course );

			// Anything under 3000 feet is shown as "0 nm" with no bearing.
			if (dist.Feet < 3000)
				return "0 nm";

			return dist.ToString("#0") + " @ "+course.ToDisplay360Deg();
		}
		//---------------------------------
		Distance DistanceToRptStation(string code)
		{
			var aptLoc = NavDB.Find.WeatherStationOrAirportLocationByICAO_Code(code);

			// Stations that cannot be located are given 1000 nm.
			if (!aptLoc.IsValid)	// Some pireps are for strange locations
				return Distance.FromNauticalMiles(1000);  // Just sort these last.

			return Distance.BetweenCoords(QueryLocation, aptLoc);
		}
		//----------------------------------------------------------------------
		/// <summary>
		/// Creates an iLabel with the given header text, and adds it to the scrolling panel.
		/// </summary>
		public iLabel AddHeaderRow(string headerText, int txtWidthReduction)
		{
			return AddHeaderRow (headerText, HeaderBackgroundBrush, HeaderTextColor, 0);
		}
		//----------------------------------------------------------------------
		/// <summary>
		/// Creates an iLabel with the given header text, and adds it to the scrolling panel.
		/// </summary>
		public iLabel AddHeaderRow(string headerText, iBrush backgroundBrush, int txtWidthReduction)
		{
			return AddHeaderRow (headerText, backgroundBrush, HeaderTextColor, txtWidthReduction);
		}
		//----------------------------------------------------------------------
		/// <summary>
		/// Creates an iLabel with the given header text, and adds it to the scrolling panel.
		/// </summary>
		public iLabel AddHeaderRow(string headerText, iBrush backgroundBrush, iColor textColor, int txtWidthReduction)
		{
			int leftIndent =  8;
			int x1 = 2;
			int padY = 4;
			int width = MainScrollPanel.Width - txtWidthReduction - leftIndent;

            var rc = _scaledHeaderFont.MeasureText(headerText, width);

            // The row is at least StandardRowHeight tall, plus 4 of padding.
            int txtHgt = padY + Math.Max (rc.Height, StandardRowHeight);

			// A header at the top of the panel, where the last bottom is under 10, gets a 1 gap;
			// every later header gets 15 to separate the reports.
			int gapTop = iControl.BottomOfLastControlConstructed < 10 ? 1 : 15;

			var bounds = new Rectangle(x1, iControl.BottomOfLastControlConstructed + gapTop, MainScrollPanel.Width - leftIndent, txtHgt);
			var label = new iLabel(headerText, bounds, txtWidthReduction+5, _baseHeaderFont, backgroundBrush, textColor );

			label.BorderPen = iPens.Black_Width4;
			label.TextOutlineColor = iColors.Gray_Darker;
			label.UseFullOutline = true;
			AddScrollCtrl(label);

			return label;
		}
		#endregion

		#region - nested types -
		/// <summary>
		/// Display record for one TAF change period, holding its header text, brush and decoded
		/// text, and whether it is the active period.
		/// </summary>
		public class DisplayedTafChange
		{
			public Weather.Taf.Change Change;
			public iBrush HeaderBackgroundBrush;
			public string HeaderText;
			public string DecodedText;
			public bool IsActive;
		}
		//----------------------------------------------------------------------
		public class DisplayedTaf
		{
			public Weather.Taf Taf;
			public DisplayedTafChange[] TafChanges;
			public Coordinate Location;
			public iBrush HeaderBackgroundBrush;
			public string HeaderText;
			public string RawText;

			public DisplayedTaf(string headerText, iBrush hdrBrush)
			{
				HeaderText = headerText;
				HeaderBackgroundBrush = hdrBrush;
			}
		}
		//----------------------------------------------------------------------
		public class DisplayedMetar
		{
			public Weather.Metar Metar;
			public Coordinate Location;
			public iBrush HeaderBackgroundBrush;
			public string HeaderText;
			public string DecodedText;
			public string RawText;

			public DisplayedMetar(string headerText, iBrush hdrBrush)
			{
				HeaderText = headerText;
				HeaderBackgroundBrush = hdrBrush;
			}
		}
		//----------------------------------------------------------------------
		private struct PirepRecord
		{
			public string Code;
			public string RawText;
		}
		#endregion
	}
}
