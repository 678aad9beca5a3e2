/*
 * Draws a track-up traffic radar instrument centred on the own aircraft. It copies ADS-B traffic
 * reports from the device dictionary and drops reports that are stale, too far, ghosted or outside
 * the altitude band. Each remaining report is drawn as a rotated symbol with an altitude label and
 * a climb or descent arrow onto a bitmap overlay. One shared instance holds the display range and
 * a visibility mode char ('A' always, 'M' manual, 'T' alert-triggered), which are written into
 * Info.Configuration and saved through a delayed settings save. SetVisibility shows or hides the
 * radar, Render redraws at most every 200 ms, and clicks hit-test the range box, the close X and
 * the plotted traffic.
 */
#region Usings

using System;
using System.Collections.Generic;
using SkiaSharp;
using lorriRo.Adsb.Messages;
using lorriRo.Alerting;
using lorriRo.Application;
using lorriRo.Forms;
using lorriRo.MapLayers;
using Pen = System.Drawing.Pen;
using Color = System.Drawing.Color;
using Size = System.Drawing.Size;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

#endregion

namespace lorriRo.MapControls
{
	public class TrafficRadar : InstrumentControl
	{
		/// <summary>
		/// Pixel widths indexed by Info.Size 0 to 5, matching MaxSize. Reset and AdjustSize use
		/// them to predict the instrument width before the background image for that size is
		/// loaded.
		/// </summary>
		public static readonly int[] ScreenSizes = { 120, 160, 240, 300, 360, 480 };

		public enum IconSize {Small = 0, Medium = 1, Large = 2};

		/// <summary>
		/// Applied only when the range is written into Info.Configuration. SetRange itself only
		/// replaces values below 1.
		/// </summary>
		public const int MaxDisplayRangeNM = 20;

		public TrafficStatusInstrument StatusInstr;

		private int _displayRangeNM = 3;
		/// <summary>
		/// Visibility mode char. _OnVisiblitySet turns it into the three Is* flags, and
		/// _SetConfiguration writes it as the first char of Info.Configuration.
		/// </summary>
		private char _visibility = 'A';

		/// <summary>
		/// Pens chosen per report by ground or alert state. RenderAirplane sets their Width on
		/// every draw, so the shared pens keep the last width used.
		/// </summary>
		private iPen _dangerPen = new iPen(new iColor(iColors.Red_Light, iColors.Red), 2, false);
		private iPen _nearPen = new iPen(TrafficLayer.s_NearColor, 2, false);
		private iPen _defaultPen = new iPen(TrafficLayer.s_SafeColor, 2, false);
		private iPen _groundPen = new iPen(TrafficLayer.s_GroundedColor, 2, false);
		private iBrush _trackBrush = TrafficLayer.TrackedPalette.Brush;

		private Color _labelColorDay = iColors.White;
		private Color _labelColorNight = iColors.Gray;

		/// <summary>
		/// -1 so that the first image load in _OnSizeSet always counts as a size change and runs
		/// _OnSizeChanged.
		/// </summary>
		private int _lastInfoSize = -1;
		private int _lastReportsCount = -1;

		/// <summary>
		/// Number of redraws Render still owes after the last detected change. Each trigger resets
		/// it to 2, so the image is rebuilt on two consecutive render passes.
		/// </summary>
		private int _continuousRendersLeft = 2;

		/// <summary>
		/// Reusable point buffers filled by GetPlanePoly and TranslateAndRotate. The returned array
		/// is overwritten by the next call, so each symbol must be drawn before the next one is
		/// computed.
		/// </summary>
		private SKPoint[] _planePoly = new SKPoint[5];
		private SKPoint[] _planePoly2 = new SKPoint[5];
		private SKPoint[] _trackedPoly = new SKPoint[4];
		private SKPoint[] _trackedPoly2 = new SKPoint[4];

		/// <summary>
		/// Flash phase shared by all instances. Render flips it whenever 280 ms have passed since
		/// the last flip.
		/// </summary>
		private static Time s_TimeToChangeFlash = Time.Zero;
		private static bool s_FlashOn = false;

		/// <summary>
		/// Set only by _OnVisiblitySet from _visibility. At most one of the three is true, and all
		/// are false for any char other than 'A', 'M' or 'T'.
		/// </summary>
		public bool IsAlwaysVisible { get; private set; }
		public bool IsManualToggleOnly { get; private set; }
		public bool IsTriggeredByTrafficAlerts { get; private set; }

		/// <summary>
		/// Docks the instrument at the top-right corner. It then forces mode 'T' with a 3 nm range
		/// and forcedUpdate true, so the flags and size are applied even if the mode was already
		/// 'T'.
		/// </summary>
		public override void OnAddingInConfig()
		{
			Location = new Point(Constants.Width - this.Size.Width, 0);
			Info.X = this.Location.X;
			Info.Y = 0;

			_ChangeActiveDisplayRange("OnAddingInOnConfig", 3, 'T', true);
			_SetConfiguration();
		}

		/// <summary>
		/// Reports is the list read by Render and the click hit-test, and Render removes filtered
		/// entries from it in place. s_NewReports is the spare buffer that _UpdateReports fills and
		/// swaps in.
		/// </summary>
		public static List<TrafficReport> Reports = new List<TrafficReport>();
		private static List<TrafficReport> s_NewReports = new List<TrafficReport>();

		public bool IsVisibleNow { get { return s_IsVisibleNow; } }
		private static bool s_IsVisibleNow = false;
		public bool WasShownForTrafficAlert = false;
		/// <summary>
		/// Records whether the config form was open when the radar was hidden, so the next show can
		/// reopen it at the same location.
		/// </summary>
		private static bool _wasConfigFormShowing = false;

		private static Point _configFormLocation = new Point(0, 0);

		/// <summary>
		/// WasShownForTrafficAlert is only updated when visibility actually flips. Showing an
		/// already visible radar therefore keeps its earlier auto-shown flag.
		/// </summary>
		public void SetVisibility(string reason, bool isVisible, TrafficReport focusedReport, bool isAutoShown)
		{
			Log.Info("TrafficRadar.SetVisibility(): {0} => {1}, {2}, {3}", s_IsVisibleNow, isVisible, reason, focusedReport);

			if (s_IsVisibleNow != isVisible) {
				s_IsVisibleNow = isVisible;
				WasShownForTrafficAlert = isAutoShown && isVisible;
			}

			if (s_IsVisibleNow) {
				int trafficRangeNM = _displayRangeNM;

				// Auto-showing in a mode other than always-visible widens the range so the focused
				// report, or the worst report when none is given, is on screen.
				bool seekMaxRangeForTrafficAlert = isAutoShown && !IsAlwaysVisible;

				if (seekMaxRangeForTrafficAlert) {
					if (focusedReport == null) {
						focusedReport = GetWorstReport();
					}
					if (focusedReport != null) {
						// Example: 2.3 nm gives Math.Round(2.8) = 3. Math.Round uses banker's
						// rounding, so 0 nm gives Math.Round(0.5) = 0, which the check below then
						// raises back to the current range.
						trafficRangeNM = (int)Math.Round(0.5 + focusedReport.Distance.InNauticalMiles);//Note: Screen range displays 0.0nm as 0.5nm, so to have it display the same thing at the threshold, we must do 0.5 + nmAway
						if (trafficRangeNM > 10) {
							trafficRangeNM = 10;
						}
					}
					// The alert range never shrinks the range the user chose; it can only enlarge
					// it, up to 10 nm.
					if (trafficRangeNM < _displayRangeNM) {
						trafficRangeNM = _displayRangeNM;
					}
				}

				// Runs for every show, so a manual show also reapplies the current range and mode.
				_ChangeActiveDisplayRange(reason, trafficRangeNM, _visibility);

				if (_wasConfigFormShowing) {
					TrafficRadarConfigForm.ShowForm();
					_ConfigForm.Location = _configFormLocation;
				}
			} else {
				// Captures the config form's state and position before closing it, for restoration
				// on the next show.
				_wasConfigFormShowing = _ConfigForm != null && _ConfigForm.Visible;
				if (_wasConfigFormShowing) {
					_configFormLocation = _ConfigForm.Location;
				}

				_CloseConfigForm();
				AviationMap.Instance._timeToClearScreen = Time.Zero;
			}
		}

		public override bool CanChangeColor
		{
			get { return false; }
		}

		/// <summary>
		/// Only when the config form is showing and was not dragged by the user, it is closed and
		/// shown again, so it appears afresh after a size change.
		/// </summary>
		private void _OnSizeChanged()
		{
			if (_ConfigForm != null && !_ConfigForm.WasDragged && _CloseConfigForm()) {
				TrafficRadarConfigForm.ShowForm();
			}
		}

		/// <summary>
		/// Pulls the instrument back fully on screen after a resize. Example: X 400, width 240 and
		/// screen width 600 give rightOver 40, so X becomes 360; Info mirrors the new location.
		/// </summary>
		public override void OnResizedInConfigMode()
		{
			this._OnSizeChanged();

			Point newLoc = this.Location;

			int rightOver = (newLoc.X + this.Size.Width - Constants.Width);
			int bottomOver = (newLoc.Y + this.Size.Height - Constants.Height);

			if (rightOver > 0) {
				newLoc.X -= rightOver;
			}
			if (bottomOver > 0) {
				newLoc.Y -= bottomOver;
			}

			this.Location = newLoc;
			this.Info.X = newLoc.X;
			this.Info.Y = newLoc.Y;
		}

		public override void OnDeselectedInConfigMode()
		{
			_CloseConfigForm();
		}

		/// <summary>
		/// Returns true only when a visible form was actually closed. Callers use this to toggle
		/// the form: close it if it is open, otherwise open it.
		/// </summary>
		private bool _CloseConfigForm()
		{
			if (_ConfigForm == null || !_ConfigForm.Visible)
				return false;

			_ConfigForm.Close();
			return true;
		}

		public int DisplayRangeNM { get { return _displayRangeNM; } }

		/// <summary>
		/// Altitude band setting. Render drops reports whose RangeAltitude compares below it.
		/// </summary>
		public VisibilityRange AltitudeRange { get { return CurrentState.Settings.TrafficAlertClearanceRange; } }

		#region Construction

		protected TrafficRadar()
		{
			this._forcedRefreshMills = 0; //Actually, no gauge refresh needed
			IsRenderedDirectToScreen = false;
		}

		/// <summary>
		/// Created on first access and then shared. The constructor is protected, so this is the
		/// only way to obtain an instance here.
		/// </summary>
		public static TrafficRadar Instance
		{
			get
			{
				if (s_Instance == null)
					s_Instance = new TrafficRadar();
				return s_Instance;
			}
		}
		private static TrafficRadar s_Instance = null;

		public override int MaxSize { get { return 5; } } //6 Sizes: 0, 1, 2, 3, 4, 5.

		/// <summary>
		/// Falls back to an empty string, so the length check in _InitializeCurrentDisplayRange
		/// fails and the range defaults to "3".
		/// </summary>
		private static string DisplayRangeData
		{
			get { return CurrentState.Settings.TrafficRadarRanges ?? ""; }
		}

		/// <summary>
		/// Info.Configuration holds the mode char followed by range digits, optionally followed by
		/// ';' and more text. Example: "T5;x" gives mode 'T' and range 5. Any parse failure logs an
		/// error and falls back to 3 nm in mode 'A'.
		/// </summary>
		private void _InitializeCurrentDisplayRange()
		{
			try {
				//load last range/visibility user chose as this instrument type...
				char newVis;
				string newRange;
				if (Info.Configuration == null || Info.Configuration.Length < 2) {
					// Without a configuration, TrafficRadarRanges holds a 3-char range slot per
					// instrument group. Example: group 2 reads Substring(6, 3); a string too short
					// for the slot gives "3", and the mode defaults to 'A'.
					int activeIndex = CurrentState.PersistentState.ActiveInstrumentGroup * 3;
					newRange = (DisplayRangeData.Length >= activeIndex + 3 ? DisplayRangeData.Substring(activeIndex, 3) : "3");
					newVis = 'A';
				} else {
					newVis = Info.Configuration[0];
					int chackPos = Info.Configuration.IndexOf(';');
					// A ';' at index 1 has no digits before it, so Substring(1) keeps the ';' and
					// int.Parse throws, which lands in the catch below.
					if (chackPos > 1) {
						newRange = Info.Configuration.Substring(1, chackPos - 1);
					} else {
						newRange = Info.Configuration.Substring(1);
					}
				}

				int range = int.Parse(newRange);
				_ChangeActiveDisplayRange("InitCurrentDisplayRange", range, newVis);
			} catch (Exception exp) {
				Log.Error("TrafficRadar.SetCurrentDisplayRange() - failed: {0}, {1}", this._displayRangeNM, exp);
				_ChangeActiveDisplayRange("DefaultCurrentDisplayRange", 3, 'A');
			}
		}

		/// <summary>
		/// Ranges below 1 become 3. _scale is pixels per nm, found by integer division of the width
		/// by the diameter: width 240 at 5 nm gives 240 / 10 = 24, and width 160 at 3 nm gives 26.
		/// Zeroing both timers makes the next render refresh the reports, and settings are queued
		/// for saving only when the value changed.
		/// </summary>
		public void SetRange(string reason, int newRange)
		{
			if (newRange < 1) {
				newRange = 3;
			}

			bool actualRangeChanged = (_displayRangeNM != newRange);

			if (actualRangeChanged)
				Log.Info("TrafficRadar.SetRange(): {0} => {1}, {2}", _displayRangeNM, newRange, reason);

			_displayRangeNM = newRange;
			_scale = this.Size.Width / (_displayRangeNM * 2);
			_areReportsInScopeTimeout = Time.Zero;
			_timeToUpdateReports = Time.Zero;

			_SetConfiguration();

			if (actualRangeChanged) {
				_QueueSaveSettings();
			}
		}

		/// <summary>
		/// Example: mode 'T' with range 25 is stored as "T20"; the field keeps 25.
		/// </summary>
		private void _SetConfiguration()
		{
			int finalRange = MathUtil.Clamp(_displayRangeNM, 1, MaxDisplayRangeNM);

			Info.Configuration = _visibility + finalRange.ToString();
		}

		private void _ChangeActiveDisplayRange(string reason, int newRange, char visibility)
		{
			this._ChangeActiveDisplayRange(reason, newRange, visibility, false);
		}

		/// <summary>
		/// The mode is assigned before SetRange, so the configuration string SetRange writes
		/// already carries the new mode char. The flags and size are recomputed only on a mode
		/// change or a forced update, and a settings save is queued only when the mode changed.
		/// </summary>
		private void _ChangeActiveDisplayRange(string reason, int newRange, char visibility, bool forcedUpdate)
		{
			bool visChanged = (this._visibility != visibility);

			this._visibility = visibility;

			this.SetRange(reason, newRange);

			if ((forcedUpdate || visChanged)) {
				this._OnVisiblitySet();
				this._OnSizeSet(reason);
			}

			if (visChanged) {
				_QueueSaveSettings();
			}
		}

		/// <summary>
		/// Debounces saves: every change within 2 seconds of the first shares one delayed save.
		/// _SaveSettings clears the flag before saving, so later changes queue a new save.
		/// </summary>
		private static void _QueueSaveSettings()
		{
			if (!s_SaveSettingsQueued) {
				s_SaveSettingsQueued = true;
				Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), _SaveSettings);
			}
		}
		private static bool s_SaveSettingsQueued = false;

		private static void _SaveSettings()
		{
			s_SaveSettingsQueued = false;

			CurrentState.InstrumentSettings.Save();
		}

		#endregion

		#region Mouse Interaction

		/// <summary>
		/// Hit-box size (width, height) per Info.Size for the range label in the top-left corner.
		/// OnClick uses the same width, measured from the right edge, for the close X.
		/// </summary>
		private static Point[] _distBoxSizes = {
			new Point(50, 40),
			new Point(55, 45), new Point(60, 45),
			new Point(65, 50), new Point(70, 50),
			new Point(75, 55)
		};

		/// <summary>
		/// Converts the click to instrument-local coordinates. The close box is tested first, then
		/// the range box; otherwise the traffic nearest the click is selected. Nothing happens in
		/// config mode.
		/// </summary>
		public override void OnClick(string reason, MapControl mapControl, int x, int y)
		{
			InstrumentGroup group = CurrentState.InstrumentSettings.InstrumentGroups[CurrentState.PersistentState.ActiveInstrumentGroup];
			if (CurrentState.InstConfigMode == false) {
				Point distSize = _distBoxSizes[Info.Size];
				x -= Location.X;
				y -= Location.Y;

				bool clickedDistanceButton = x <= distSize.X && y <= distSize.Y;

				bool clickedSizeButton =
					!IsAlwaysVisible &&
					!clickedDistanceButton &&
					x >= Size.Width - distSize.X &&
					y <= distSize.Y;

				// Hit radius in pixels: 25 for the range box at sizes 0 and 1, else 35. Small
				// screens scale it by 5/4 with a shift, so 35 becomes 175 >> 2 = 43 and 25 becomes
				// 31.
				int pixelRange = (clickedDistanceButton && Info.Size <= 1 ? 25 : 35);
				if (Constants.IsSmallScreen) {
					pixelRange = pixelRange * 5 >> 2;
				}
				Point clickPoint = new Point(x, y);
				// The traffic search runs even when a button was hit; its list is only used for
				// the traffic info path.
				List<TrafficReport> reports = new List<TrafficReport>(Reports.Count);
				FindTrafficAtLocation(clickPoint, reports, pixelRange);

				if (clickedSizeButton) {
					SetVisibility("ClickX", false, null, false);
					return;
				}
				if (clickedDistanceButton) {
					_SelectDisplayRange(Location, reports);
					return;
				}
				_ShowTrafficInfo(reports);
			}
		}

		/// <summary>
		/// Compares the click point with RadarPosition, the instrument-local point stored by the
		/// last RenderAirplane call. Reports within pixelRange are added to the list in ascending
		/// pixel distance.
		/// </summary>
		private void FindTrafficAtLocation(Point mp, List<TrafficReport> reports, int pixelRange)
		{
			int closestPixels = int.MaxValue;
			foreach (TrafficReport report in Reports) {
				int pixels = (int)(Math.Round(MathUtil.FindPointDistance(mp, report.RadarPosition)));
				if (pixels <= pixelRange) {
					report.PixelsFromClickPoint = pixels;

					this._InsertTrafficReport(report, reports);

					if (pixels < closestPixels) {
						closestPixels = pixels;
					}
				}
			}
		}

		private void _ShowTrafficInfo(List<TrafficReport> reports)
		{
			this._ShowTrafficInfo(Coordinate.Null, Platform.Instance.MousePosition, reports);
		}

		/// <summary>
		/// With at least one hit, shows info for the closest one and marks the status instrument
		/// for redraw. With no hit, it hides the context options only if they show the selected
		/// traffic, then clears the selection.
		/// </summary>
		private void _ShowTrafficInfo(Coordinate geoPoint, Point point, List<TrafficReport> reports)
		{
			if ((reports.Count > 0)) {
				TrafficReport.ShowTrafficInfo(reports[0]);

				if (StatusInstr != null) {
					StatusInstr.IsDirty = true;
				}
			} else {
				if (UI.Instance.AreContextOptionsShowing) {
					if (ContextOptionsForm.Instance.SelectedTraffic == TrafficReport.LastSelectedReport) {
						UI.Instance.HideContextOptions();
					}
				}

				TrafficReport.LastSelectedReport = null;
			}
		}

		/// <summary>
		/// Insertion sort by PixelsFromClickPoint. The new report goes before the first entry at an
		/// equal or larger distance, so ties put the newer report first. Example: [5, 12] plus a
		/// new 12 gives [5, new 12, 12].
		/// </summary>
		private void _InsertTrafficReport(TrafficReport newReport, List<TrafficReport> reports)
		{
			for (int r = 0; r < reports.Count; r++) {
				TrafficReport report = reports[r];
				if (newReport.PixelsFromClickPoint <= report.PixelsFromClickPoint) {
					reports.Insert(r, newReport);
					return;
				}
			}
			reports.Add(newReport);
		}

		#endregion

		#region Gauge KM Info Dialog

		private TrafficRadarConfigForm _ConfigForm
		{
			get { return TrafficRadarConfigForm.Instance; }
		}

		/// <summary>
		/// Toggles the config form: it opens the form only if there was no visible form to close.
		/// </summary>
		private void _SelectDisplayRange(Point p, List<TrafficReport> reports)
		{
			if (!this._CloseConfigForm()) {
				TrafficRadarConfigForm.ShowForm();
			}
		}

		#endregion

		/// <summary>
		/// In always-visible mode, remembers the left X when the instrument ends more than 5 px
		/// short of the right edge. AdjustSize uses it to stop the instrument drifting right after
		/// shrinking and growing again.
		/// </summary>
		public override void Reset()
		{
			base.Reset();

			if (IsAlwaysVisible && (this.Info.X + ScreenSizes[this.Info.Size] < (Constants.Width - 5))) {
				_origLocX = this.Info.X;
			} else {
				_origLocX = null;
			}
		}

		private int? _origLocX = null;

		/// <summary>
		/// An instrument within 5 px of the right edge counts as right-anchored. It is aligned
		/// using the predicted width before resizing, and again with the real width afterwards,
		/// since _OnSizeSet may clamp the size and load a different image.
		/// </summary>
		public void AdjustSize(int size)
		{
			if ((this.Location.X + this.Size.Width) >= (Constants.Width - 5)) {
				this._AlignToScreenRight(ScreenSizes[size]);
			}

			this.SetSize(size);

			if ((this.Location.X + this.Size.Width) >= (Constants.Width - 5)) {
				this._AlignToScreenRight(this.Size.Width);
			}

			// Restores the remembered left X if right-alignment pushed the instrument further
			// right than it started.
			if (this.IsAlwaysVisible && this._origLocX != null && this.Location.X > this._origLocX) {
				this.Location = new Point(this._origLocX.Value, this.Location.Y);
				this.Info.X = this.Location.X;
			}
		}

		private void _AlignToScreenRight(int newWidth)
		{
			Info.X = (Constants.Width - newWidth);
			Location = new Point(Info.X, Location.Y);
		}

		public void SetSize(int size)
		{
			Info.Size = size;
			this._OnSizeSet("AdjustSize");
			this.IsDirty = true;
		}

		/// <summary>
		/// The flags must be derived before the range and size are initialised, because _OnSizeSet
		/// reads IsAlwaysVisible to choose its size limits. In 'T' mode with a range above 2 nm,
		/// the alert warning distance becomes 3 nm; otherwise it is set back to the default.
		/// </summary>
		public override void InitializeControl()
		{
			this.ShowOptions = _ShowVisibilityOptions;

			if (Info.Size > MaxSize) {
				Info.Size = 0;
			}

			this._OnVisiblitySet();
			this._InitializeCurrentDisplayRange();
			this._OnSizeSet("InitControl");

			this.Clickable = true;

			if (IsTriggeredByTrafficAlerts && _displayRangeNM > 2) {
				TrafficAlert.WarningDistance = Distance.FromNauticalMiles(3);
			} else {
				TrafficAlert.WarningDistance = TrafficAlert.DefaultWarningDistance;
			}

			ShowOverlays();
		}

		/// <summary>
		/// Always-visible mode allows sizes 0 to 3, and the other modes allow 2 to 5. The
		/// background PNG for the size defines the instrument Size. _finalImage is the copy Render
		/// paints over.
		/// </summary>
		private void _OnSizeSet(string reason)
		{
			int minSize = (IsAlwaysVisible ? 0 : 2);
			int maxSize = (IsAlwaysVisible ? 3 : MaxSize);

			if (Info.Size < minSize) {
				Info.Size = minSize;
			} else if (Info.Size > maxSize) {
				Info.Size = minSize;
			}

			string newImgName = "TrafficBackground" + Info.Size;
			string newImagePath = Constants.ImagesDir + "Instruments/" + newImgName + ".png";

			// Also checks that the final bitmap has not been disposed, so a disposed image is
			// rebuilt even when the path is unchanged.
			bool stillSame = (_backImagePath == newImagePath && _backImage != null && _finalImage != null && !_finalImage.Bitmap.IsDisposed);

			if (_wasOverlayAdded && stillSame) {
				return;
			}

			if (!stillSame) {
				_wasOverlayAdded = false;
				if (_backImage != null) {
					_backImage.Dispose();
					_backImage = null;
					_finalImage.Dispose();
					_finalImage = null;
				}

				_backImagePath = newImagePath;
				_backImage = new Bitmap(newImagePath, true);
				_finalImage = new AlphaBitmap("trafficPanel", _backImage.Width, _backImage.Height, true);
				using (Graphics gpx = Graphics.FromImage(_finalImage.Bitmap)) {
					gpx.DrawImage(_backImage, 0, 0, true);
				}

				Size = _backImage.Size;
				// Recomputes the range after Size changes, so _scale is derived from the new image
				// width.
				this._InitializeCurrentDisplayRange();
				// GaugePosition uses this centre as the own-aircraft position.
				_centerPoint = new Point(Size.Width / 2, Size.Height / 2);

				if (_lastInfoSize != Info.Size) {
					_lastInfoSize = Info.Size;
					this._OnSizeChanged();
				}
			}

			// The overlay is registered once per new image; later calls only show the existing
			// overlays.
			if (!_wasOverlayAdded) {
				_wasOverlayAdded = true;
				RemoveOverlays();
				AddOverlay("Gauge:" + Name, _finalImage, AlphaFactor, Location.X, Location.Y);
			} else {
				ShowOverlays();
			}
		}

		private void _OnVisiblitySet()
		{
			IsAlwaysVisible = (this._visibility == 'A');
			IsManualToggleOnly = (this._visibility == 'M');
			IsTriggeredByTrafficAlerts = (this._visibility == 'T');
		}

		/// <summary>
		/// When no TrafficStatus instrument is active, adds one centred on screen and returns true
		/// to report that the list grew. The shift has lower precedence than the subtraction, so
		/// width 800 at status size 1 gives x = (800 - 120) &gt;&gt; 1 = 340.
		/// </summary>
		public override bool OnSetupComplete(List<InstrumentInfo> instrumentInfos)
		{
			this._areReportsInScopeChanged = true;
			this._wereWarnings = false;

			if (!s_IsVisibleNow) {
				this._CloseConfigForm();
			}

			InstrumentControl inst = CurrentState.GetActiveInstrumentByType(InstrumentType.TrafficStatus);
			StatusInstr = (inst as TrafficStatusInstrument);
			if (StatusInstr == null) {
				int trafficGaugeSize = (instrumentInfos[0].Size != 0 ? 1 : 0);
				int y = Constants.Height - 50 >> 1;
				int x = Constants.Width - (trafficGaugeSize == 0 ? 80 : 120) >> 1;

				InstrumentInfo custom = new InstrumentInfo(InstrumentType.TrafficStatus, x, y);
				custom.Size = trafficGaugeSize;
				instrumentInfos.Add(custom);
				return true;
			}

			return false;
		}

		#region Draggable Instrument

		public override bool IsDraggable
		{
			get { return !IsAlwaysVisible; }
		}

		#endregion

		public override bool IsDirty
		{
			get { return base.IsDirty; }
			set { base.IsDirty = value; }
		}

		#region Private Rendering Helpers

		private Time _timeToUpdateReports = Time.Zero;
		private Time _timeForNextRender = Time.Zero;
		private int _lastDisplayRange = -1;
		private AviationMap.ModeType _lastMapModeType = AviationMap.ModeType.VFRSectional;
		private Time _timeToForceNextRender = Time.Zero;
		private bool _lastInstConfigMode = false;

		/// <summary>
		/// Refreshes at most every 2 seconds and returns true only when it did. The device
		/// dictionary is read under a lock on itself. The finished list is then swapped in as
		/// Reports, and the old list becomes the spare buffer, so Reports is not read while it is
		/// being filled.
		/// </summary>
		private bool _UpdateReports()
		{
			try {
				if (Time.ApplicationTime > this._timeToUpdateReports) {
					this._timeToUpdateReports = Time.ApplicationTime + Time.FromSeconds(2);

					s_NewReports.Clear();

					Dictionary<uint, TrafficReport> adsbVehicles = MainModule.Instance.AdsbDevice.Traffic;
					bool gotMonitor = false;

					try {
						System.Threading.Monitor.Enter(adsbVehicles, ref gotMonitor);

						s_NewReports.AddRange(MainModule.Instance.AdsbDevice.Traffic.Values);
					} finally {
						if (gotMonitor) System.Threading.Monitor.Exit(adsbVehicles);
					}

					//Do the ref swaps, and background thread is off the hook, and main app thread uses the current list that wont be changing...
					List<TrafficReport> previous = Reports;
					Reports = s_NewReports;
					s_NewReports = previous;
					return true;
				}
			} catch (Exception exp) {
				Log.Warn(
					"TrafficGuage._UpdateReports() - MT exception on trying to refresh the Traffic Report List: {0}, {1}",
					lorriRo.Application.MainModule.Instance.AdsbDevice.Traffic.Count, exp);
			}
			return false;
		}

		private int _wasWorstRendered = 0;

		/// <summary>
		/// Returns false only when called within 200 ms of the previous pass. Otherwise it returns
		/// true, even when nothing was redrawn.
		/// </summary>
		public override bool Render()
		{
			if (Time.ApplicationTime < _timeForNextRender) {
				return false;
			}

			_timeForNextRender = Time.ApplicationTime + Time.FromMilliseconds(200);

			this._UpdateReports();

			#region Remove outdated reports...

			if (Reports.Count > 0) {
				// Keep limit grows with the range. Example: at 3 nm a report must be under 19,800
				// ft away; the selection limit would be 21,600 ft.
				int maxFeetAway = DisplayRangeNM * 6600;
				Time minTime = Time.ApplicationTime - Time.FromSeconds(60);
				bool areReportsInScope = false;

				int maxFeetAwayForSelectedRadar = _displayRangeNM * 7200;

				for (int r = Reports.Count - 1; r >= 0; r--) { //Iterates backwards to avoid index offset issues with removals
					TrafficReport report = Reports[r];

					// A report is kept only if it has a usable altitude, was decoded within the
					// last 60 seconds, has no pending ghost detection, is inside the range limit
					// and is in the altitude band. A dropped report also loses the selection.
					if (!report.IsAltitudeOutOfRange && report.DecodedTime >= minTime && report.GhostDetectCounter <= 0 && report.Distance.Feet < maxFeetAway && report.RangeAltitude >= this.AltitudeRange) {
						areReportsInScope = true;

						if (report == TrafficReport.LastSelectedReport && report.Distance.Feet > maxFeetAwayForSelectedRadar) {
							TrafficReport.LastSelectedReport = null;
						}
					} else {
						Reports.RemoveAt(r);

						if (report == TrafficReport.LastSelectedReport) {
							TrafficReport.LastSelectedReport = null;
						}
					}
				}

				this._SetAreReportsInScope(areReportsInScope);
			} else {
				this._SetAreReportsInScope(false);
			}
			#endregion

			// Triggers a redraw when any traffic is present, the report count, range or map mode
			// changed, config mode is on or was toggled, or 3 seconds passed since the last forced
			// redraw.
			if ((Reports.Count > 0 || Reports.Count != _lastReportsCount || _lastDisplayRange != _displayRangeNM || _lastMapModeType != CurrentState.AviationMap.MapModeType || CurrentState.InstConfigMode || (Time.ApplicationTime > _timeToForceNextRender) || CurrentState.InstConfigMode != _lastInstConfigMode)) {
				_continuousRendersLeft = 2;
			}

			if (_continuousRendersLeft > 0) {
				_continuousRendersLeft--;

				_timeToForceNextRender = Time.ApplicationTime + Time.FromMilliseconds(3000);
				_lastReportsCount = Reports.Count;
				_lastMapModeType = CurrentState.AviationMap.MapModeType;
				_lastDisplayRange = this._displayRangeNM;
				_lastInstConfigMode = CurrentState.InstConfigMode;

				if (Time.ApplicationTime > s_TimeToChangeFlash) {
					s_TimeToChangeFlash = Time.ApplicationTime + Time.FromMilliseconds(280);

					s_FlashOn = !s_FlashOn;
				}

				if (CurrentState.Settings.TrafficRelativeAltitudesShown && CurrentState.Aircraft.Altitude.IsValid) {
					_relativeAltitudeBasis = CurrentState.Aircraft.Altitude;
				} else {
					_relativeAltitudeBasis = Altitude.Null;
				}

				// Copying the background first erases the previous frame before any traffic is
				// drawn.
				using (Graphics gpx = Graphics.FromImage(this._finalImage.Bitmap)) {
					gpx.DrawImage(_backImage, 0, 0, true);

					Color labelColor = CurrentState.IsNightMode ? _labelColorNight : _labelColorDay;
					iFont fnt = (Info.Size <= 1
						? (iFonts.IsLayoutEnlarged ? iFonts.Tahoma12 : iFonts.Tahoma11)
						: (Info.Size >= 4
							? (iFonts.IsLayoutEnlarged ? iFonts.Tahoma16 : iFonts.Tahoma14)
							: (iFonts.IsLayoutEnlarged ? iFonts.Tahoma14 : iFonts.Tahoma13)));

					// Symbol length in pixels grows with the size index: size 3 gives 12 + 9 = 21.
					int baseSize = 12 + 3 * Info.Size;

					// _wasWorstRendered ends as Info.Size when the worst report was drawn, or when
					// the worst report is the selected one, and as -1 otherwise. The loop skips
					// the selected report so it can be drawn last, on top of the others.
					TrafficReport worstReport = TrafficReport.LastSelectedReport ?? GetWorstReport();
					this._wasWorstRendered = (worstReport == TrafficReport.LastSelectedReport ? Info.Size : -1);

					using (SKPath path = new SKPath()) {
						for (int r = Reports.Count - 1; r >= 0; r--) {
							TrafficReport traffic = Reports[r];
							if (traffic != TrafficReport.LastSelectedReport) {
								if (traffic == worstReport) {
									this._wasWorstRendered = Info.Size;
								}
								RenderAirplane(gpx, traffic, labelColor, fnt, baseSize, path);
							}
						}

						if (TrafficReport.LastSelectedReport != null) {
							RenderAirplane(gpx, TrafficReport.LastSelectedReport, labelColor, fnt, baseSize, path);
						}

						#region Render distance label

						iFont boldFont1 = _fontSizes2[Info.Size];
						iFont boldFont2 = _fontSizes3[Info.Size];

						string rangeText = _displayRangeNM.ToString();
						Size dimsNum = boldFont1.MeasureText(rangeText, 9999);
						Size dimsNM = boldFont2.MeasureText("nm", 9999);

						// The range number is drawn in the top-left corner, with "nm" beside it,
						// vertically centred against the number, and an underline beneath both.
						iFont.Drawing.DrawText(_displayRangeNM.ToString(), boldFont1, _finalImage.Bitmap, iColors.BlueGreen_Lighter, new Rectangle(2, -1, 100, 30), 1f);
						iFont.Drawing.DrawText("nm", boldFont2, _finalImage.Bitmap, iColors.BlueGreen_Lighter, new Rectangle(dimsNum.Width + 3, ((dimsNum.Height - dimsNM.Height) >> 1) + 2, 100, 30), 1f);

						int lineY = dimsNum.Height - 2;

						gpx.DrawLine(s_UnderlinePen, 3, lineY, dimsNum.Width + dimsNM.Width + 4, lineY);

						#endregion
						#region Render close "X" button
						if (!IsAlwaysVisible) {
							iFont boldFont = _fontSizes4[Info.Size];

							string closeText = "X";
							Size closeTextSize = boldFont.MeasureText(closeText);

							Color closeColor = (CurrentState.IsNightMode ? iColors.Red_Dark : iColors.Red_Dark);
							// The close X sits near the right edge. Its outline box is then
							// widened by 3 px on each side.
							Rectangle closeRect = new Rectangle(this.Size.Width - closeTextSize.Width - 11, 3, closeTextSize.Width + 3, closeTextSize.Height + 2);
							iFont.Drawing.DrawText(closeText, boldFont, _finalImage.Bitmap, closeColor, closeRect, 1f);

							iPen pen = (CurrentState.IsNightMode ? iPens.Red_Dark_Width3 : iPens.Red_Dark_Width3);
							closeRect.X -= 3;
							closeRect.Width += 6;
							closeRect.Y += 1;
							closeRect.Height -= 3;
							gpx.DrawRectangle(pen, closeRect);
						}
						#endregion
						this.AddSelectionRectangle(gpx);
					}
				}

			}

			return true;
		}

		/// <summary>
		/// Uses the bearing relative to the current course, so the display is track-up. Distance
		/// maps linearly to pixels from the centre: 2 nm at 24 px/nm is 48 px.
		/// </summary>
		private Point GaugePosition(Coordinate geoPoint)
		{
			Distance dist;
			Angle bearing;
			Utilities.Geo.FindDistanceCourse(CurrentState.PersistentState.CurrentLocation, geoPoint, out dist, out bearing);

			bearing = (CurrentState.PersistentState.CurrentCourse - bearing);

			double displayDist = dist.InNauticalMiles * _scale;

			Point displayPoint;
			MathUtil.PointAtDistanceAndAngle(_centerPoint, displayDist, bearing.InRadians(), out displayPoint);

			return displayPoint;
		}

		/// <summary>
		/// Draws a one-minute projection line along the heading: 120 kt gives 120 / 60 = 2 nm. The
		/// line starts at ReportedLocation, while the symbol is placed at Location. RadarPosition
		/// and LastRenderedPen are stored for the click hit-test and other callers.
		/// </summary>
		private bool RenderAirplane(Graphics gpx, TrafficReport traffic, Color labelColor, iFont fnt, int baseSize, SKPath path)
		{
			Point screenPoint = GaugePosition(traffic.ReportedLocation);
			Distance extrapDist = Distance.FromNauticalMiles(traffic.HorizontalVelocityKnots * 1f / 60);
			Coordinate extrapBall = Utilities.Geo.FindCoordinateAtDistanceAndBearing(traffic.ReportedLocation, extrapDist, traffic.Heading);
			Point extrapPoint = GaugePosition(extrapBall);

			iPen pen;

			int scale = baseSize;

			bool isLastSelectedReport = traffic == TrafficReport.LastSelectedReport;
			if (isLastSelectedReport) {
				// The selected report is drawn 11/8 larger: 21 becomes 231 >> 3 = 28.
				scale = scale * 11 >> 3;
			}

			bool isPositionTracked = traffic.IsBeingTracked;

			if (isPositionTracked) {
				scale += 3;
			}

			if (traffic.IsOnGround) {
				pen = _groundPen;
			} else if (traffic.AlertState == TrafficReport.AlertStateEnum.Danger) {
				pen = _dangerPen;
			} else if (traffic.AlertState == TrafficReport.AlertStateEnum.Near) {
				pen = _nearPen;
			} else {
				pen = _defaultPen;
			}

			bool isBig = Info.Size >= 4;
			// Mutates the shared pen, so every report drawn with it in this pass gets the same
			// width.
			pen.Width = (isBig ? 3 : 2);

			Point sp = GaugePosition(traffic.Location);
			traffic.RadarPosition = sp;
			traffic.LastRenderedPen = (Pen)pen;

			SKPoint centerPoint, topMiddleTop;

			SKPoint[] polyPoints = GetPlanePoly(traffic.IsStationary, sp, traffic.Heading - CurrentState.PersistentState.CurrentCourse, scale, out centerPoint, out topMiddleTop);

			iBrush trackingBrush = null;

			if (traffic.IsFlashOn) {
				trackingBrush = _trackBrush;
			}

			Altitude traffAlt = traffic.Altitude;

			// The projection line and altitude label are drawn only at sizes of 1 and above, for
			// airborne traffic with a valid, non-negative altitude.
			if (Info.Size >= 1 && !traffic.IsOnGround && traffAlt.IsValid && traffAlt.Feet >= 0) {
				gpx.DrawLine(iPens.Gray_Light, screenPoint.X, screenPoint.Y, extrapPoint.X, extrapPoint.Y);

				string altDisplay = "";

				if (_relativeAltitudeBasis.IsValid) {
					// Relative altitude in hundreds of feet, rounded after adding 25 ft. Example:
					// traffic at 4,500 ft and own at 3,000 ft give 15.25, shown as "+15"; 300 ft
					// below gives -2.75, shown as "-3".
					int thousandFeetOff = (int)Math.Round((25 + traffAlt.Feet - _relativeAltitudeBasis.Feet) * .01);
					altDisplay = (Math.Sign(thousandFeetOff) >= 0 ? "+" : "") + thousandFeetOff.ToString();
				} else {
					// Absolute altitude with group separators, e.g. 4500 gives "4,500'" under a
					// culture that uses commas.
					altDisplay = string.Format("{0}'", traffAlt.Feet.ToString("#,###,##0"));
				}

				Size altSize = fnt.MeasureText(altDisplay);

				VerticalSpeed vs = traffic.VerticalVelocityFeetPerMinute;

				// Rates of 150 fpm or more get an arrow right of the altitude text. The tip is
				// above the centre when climbing and below when descending, and a shaft runs from
				// the opposite side to the tip.
				if (vs.IsValid && Math.Abs(vs.FPM) >= 150) {
					bool isClimbing = vs.FPM > 0;
					float arrowWidth = (isBig ? 5 : 3);
					float arrowHeight = (isBig ? 8 : 5);

					float arrowCX = centerPoint.X + 3 + arrowWidth + altSize.Width;
					float arrowCY = centerPoint.Y + (altSize.Height >> 1);

					float arrowEndY = (isClimbing ? arrowCY - arrowHeight : arrowCY + arrowHeight);
					float arrowHeadY = (!isClimbing ? arrowCY - arrowHeight : arrowCY + arrowHeight);

					SKPoint arrowLeft = new SKPoint((float)(arrowCX - arrowWidth), (float)arrowCY);
					SKPoint arrowEnd = new SKPoint((float)arrowCX, (float)arrowEndY);
					SKPoint arrowRight = new SKPoint((float)(arrowCX + arrowWidth), (float)arrowCY);

					path.Reset();
					path.MoveTo(arrowLeft.X, arrowLeft.Y);
					path.LineTo(arrowEnd.X, arrowEnd.Y);
					path.LineTo(arrowRight.X, arrowRight.Y);
					path.MoveTo((float)arrowCX, (float)arrowHeadY);
					path.LineTo(arrowEnd.X, arrowEnd.Y + (isClimbing ? -2 : 2));

					gpx.SKDrawPolygon(pen, path);
				}

				iFont.Drawing.DrawText(altDisplay, fnt, gpx.Canvas, labelColor, centerPoint.X + 1f, centerPoint.Y + 1f, 1f);
			}

			path.Reset();
			// The polygon is added open, but its last point equals its first, so the outline still
			// closes.
			path.AddPoly(polyPoints, false);

			// The selected report gets a light fill and a wide green outline, and a tracked report
			// gets the tracking brush while its flash is on. The alert-coloured outline is drawn
			// last in every case.
			if (isLastSelectedReport) {
				gpx.SKFillPolygon(iBrushes.Gray_Lighter2, path);
			} else if (isPositionTracked && trackingBrush != null) {
				gpx.SKFillPolygon(trackingBrush, path);
			}

			if (isLastSelectedReport) {
				gpx.SKDrawPolygon(iPens.Green_Brightest_Width4, path);
			}

			gpx.SKDrawPolygon(pen, path);

			return true;
		}

		/// <summary>
		/// Rotates each base point by the angle and translates it to (x, y), filling indices
		/// maxIndex down to 0. It also returns the vertical extent of the result, which is used to
		/// place labels.
		/// </summary>
		private static void TranslateAndRotate(SKPoint[] polyPoints, SKPoint[] basePoly, int maxIndex, Angle angle, int x, int y, out float minY, out float maxY)
		{
			minY = float.MaxValue;
			maxY = float.MinValue;

			float cos = (float)angle.CosOf();
			float sin = (float)angle.SinOf();

			for (int r = maxIndex; r >= 0; r--) {
				SKPoint point = basePoly[r];
				float x2 = (x + point.X * cos) - (point.Y * sin);
				float y2 = (y + sin * point.X + cos * point.Y);

				if (y2 > maxY) {
					maxY = y2;
				}

				if (y2 < minY) {
					minY = y2;
				}

				polyPoints[r] = new SKPoint(x2, y2);
			}
		}

		/// <summary>
		/// Stationary traffic becomes an unrotated diamond with half-size 0.3 * scale. Moving
		/// traffic becomes an arrowhead with its tip at sp, rotated by the relative heading.
		/// Example at scale 21: wings at (±6, 21) and the notch at (0, 17). The fifth point (0, 10)
		/// is rotated only to find the label X and is then replaced by the first point to close the
		/// shape.
		/// </summary>
		private SKPoint[] GetPlanePoly(bool isStationary, Point sp, Angle angle, int scale, out SKPoint labelPosBottom, out SKPoint labelPosTop)
		{
			if (isStationary) {
				_planePoly[0] = new SKPoint((float)sp.X, (float)(sp.Y + (int)(0.30f * scale)));
				_planePoly[1] = new SKPoint((float)(sp.X + (int)(-0.30f * scale)), (float)sp.Y);
				_planePoly[2] = new SKPoint((float)sp.X, (float)(sp.Y + (int)(-0.30f * scale)));
				_planePoly[3] = new SKPoint((float)(sp.X + (int)(0.30f * scale)), (float)sp.Y);

				_planePoly[4] = _planePoly[0];

				labelPosBottom = new SKPoint((float)sp.X, (float)(sp.Y + 1 + (int)(0.30f * scale)));
				labelPosTop = new SKPoint((float)sp.X, (float)(sp.Y - 1 - (int)(0.30f * scale)));

				return _planePoly;
			} else {
				int nearX = (int)((0.33f) * scale);

				_planePoly[0] = new SKPoint(0, 0);
				_planePoly[1] = new SKPoint((float)(-1 * nearX), (float)(scale));
				_planePoly[2] = new SKPoint(0, (float)(int)(0.85f * scale));
				_planePoly[3] = new SKPoint((float)(nearX), (float)(scale));

				_planePoly[4] = new SKPoint(0, scale >> 1);

				float minY, maxY;

				TrafficRadar.TranslateAndRotate(_planePoly2, _planePoly, 4, angle, sp.X, sp.Y, out minY, out maxY);

				int zeroX = (int)_planePoly2[4].X;

				_planePoly2[4] = _planePoly2[0];

				labelPosBottom = new SKPoint(zeroX, (int)maxY + 1);
				labelPosTop = new SKPoint(zeroX, (int)minY - 1);
				return _planePoly2;
			}
		}

		private SKPoint[] GetPlaneTrackPoly(Point screenPoint, Angle angle, int scale)
		{
			int nearX = (int)(0.18f * scale);

			int zeroY = (int)(0.57f * scale);

			_trackedPoly[0] = new SKPoint(0, (float)(int)(0.86f * scale));
			_trackedPoly[1] = new SKPoint(-1 * nearX, zeroY);
			_trackedPoly[2] = new SKPoint(nearX, zeroY);
			_trackedPoly[3] = new SKPoint(0, (float)(int)(0.86f * scale));

			float minY, maxY;

			TrafficRadar.TranslateAndRotate(_trackedPoly2, _trackedPoly, 3, angle, screenPoint.X, screenPoint.Y, out minY, out maxY);

			return _trackedPoly2;
		}

		#endregion

		#region Unused Instrument Methods

		public override string LabelText { get { return ""; } }

		public override string InstrumentName { get { return "Traffic Panel"; } }

		public override void GetInstrumentText(ref string text, ref string subText)
		{}

		#endregion

		/// <summary>
		/// Always relevant in always-visible mode; otherwise relevant only while shown.
		/// </summary>
		public override bool IsRelevant
		{
			get {
				if (IsAlwaysVisible) {
					return true;
				}

				return this.IsVisibleNow;
			}
		}

		private bool _areReportsInScope = false;
		private Time _areReportsInScopeTimeout = Time.Zero;
		private bool _wereWarnings = false;
		private bool _areReportsInScopeChanged = false;

		/// <summary>
		/// The changed flag is true only on a transition. When traffic leaves scope and the radar
		/// was auto-shown for an alert, it hides itself.
		/// </summary>
		private void _SetAreReportsInScope(bool areInScope)
		{
			this._areReportsInScopeChanged = (areInScope != this._areReportsInScope);

			this._areReportsInScope = areInScope;
			this._areReportsInScopeTimeout = Time.ApplicationTime + Time.FromMilliseconds(2100);

			if (!areInScope && this._areReportsInScopeChanged && this.WasShownForTrafficAlert) {
				//Hide this guy if it was shown ONLY because of it's own alert, after it's range no longer requires it to be shown (or all DangerAction traffic disappears)...
				this.SetVisibility("AutoHide", false, null, false);
			}
		}

		private TrafficReport _worstReport = null;
		private Time _worstReportTimeout = Time.Zero;

		/// <summary>
		/// Cached for 2 seconds. Picks the report with the highest AlertSeverity, and the nearest
		/// among equal severity, using the age, ghost and altitude checks but not the range or band
		/// checks in Render. Example: a Near report at 2 nm beats an Ignore report at 0.5 nm.
		/// </summary>
		public TrafficReport GetWorstReport()
		{
			if (Time.ApplicationTime > _worstReportTimeout) {
				_worstReportTimeout = Time.ApplicationTime + Time.FromSeconds(2);
				this._UpdateReports();

				int minFeet = int.MaxValue;
				AlertSeverity maxSeverity = AlertSeverity.Ignore;
				Time minReportTime = (Time.ApplicationTime - Time.FromSeconds(60));
				TrafficReport worstReport = null;

				for (int r = Reports.Count - 1; r >= 0; r--) {
					TrafficReport report = Reports[r];
					// Picks the most severe report, and the nearest one among reports of equal
					// severity.
					if (!report.IsAltitudeOutOfRange && report.DecodedTime >= minReportTime && report.GhostDetectCounter <= 0 && (report.AlertSeverity > maxSeverity || (report.AlertSeverity == maxSeverity && report.Distance.Feet < minFeet))) {
						minFeet = report.Distance.Feet;
						maxSeverity = report.AlertSeverity;
						worstReport = report;
					}
				}

				this._worstReport = worstReport;
				if (_worstReport != null) {
					_worstReport.UpdateAlertStatus(false);
				}
			}
			return _worstReport;
		}

		#region Rendering Helpers

		/// <summary>
		/// Set on each redraw. A valid altitude switches labels to relative hundreds of feet, and
		/// Null shows absolute feet.
		/// </summary>
		private static Altitude _relativeAltitudeBasis = Altitude.Null;
		private static Pen _worstPen = new Pen(Color.Gray, 1);

		private static iPen s_UnderlinePen = new iPen(iColors.BlueGreen_Lighter, 1, false);

		#endregion

		private Bitmap _backImage = null;
		private string _backImagePath = null;
		private double _scale;
		private Point _centerPoint = Point.Empty;
		private bool _wasOverlayAdded = false;

		#region UI Selections

		public override void OnClickInConfig(Point mouseLoc)
		{
			this._UserSelectVisibility(mouseLoc);
		}

		private void _UserSelectVisibility(Coordinate coord, Point mouseLoc, object tag)
		{
			this._UserSelectVisibility(mouseLoc);
		}

		/// <summary>
		/// In config mode, a tap on the range box opens the config form, and any other tap opens
		/// the visibility menu at the tap point.
		/// </summary>
		private void _UserSelectVisibility(Point mouseLoc)
		{
			Point distSize = _distBoxSizes[Info.Size];

			int x = mouseLoc.X - Location.X;
			int y = mouseLoc.Y - Location.Y;

			if (x <= distSize.X && y <= distSize.Y) {
				this._SelectDisplayRange(Location, null);
			} else {
				_ShowVisibilityOptions(mouseLoc);
			}
		}

		private void _ShowVisibilityOptions(Point mouseLoc)
		{
			PopupMenu menu = new PopupMenu("Show Traffic Radar when...", Coordinate.Null, mouseLoc, null);

			this._AddToVisMenu(menu, "Show for Alerts (Default)", 'T');
			this._AddToVisMenu(menu, "Show if Traffic Instr Tapped", 'M');
			this._AddToVisMenu(menu, "Always Visible", 'A');

			menu.AddItem("Range/Size Options", "Settings", this._ShowConfigForm, null);
			// The band label is looked up by the integer value of the clearance range setting.
			string threshDisplay = "(" + CurrentState.Settings.TrafficAlertDistanceNM.ToString() + " nm, " + TrafficReport.AltRangesDisplay[(int)CurrentState.Settings.TrafficAlertClearanceRange] + ")";
			menu.AddItem("Set Alert Thresholds...\n" + threshDisplay, "Settings", false, MainMenuController.SettingsMenu_SelectTrafficThresholds);

			menu.AddItem("Help Me?", "Information", _ShowHelp);

			menu.Show();
		}

		private void _ShowConfigForm(Coordinate coord, Point mouseLoc, object tag)
		{
			_CloseConfigForm();
			TrafficRadarConfigForm.ShowForm();
		}

		private void _ShowHelp(Coordinate coord, Point mouseLoc, object tag)
		{
			this._ShowHelp();
		}

		private void _ShowHelp()
		{
			iMessageBox.ShowModal(null, "Tap the Traffic Radar instrument to select it's Visibility Mode, from the options described below.\n\nThis Traffic Radar works in conjunction with the smaller 'Traffic' status instrument, as tapping it will toggle this Radar on/off.\n\nThis Radar can operate in one of three modes:\n\n[1] 'Show for Traffic Alerts (Default)': Radar will now also show up when a new Traffic Alert occurs if it is within the specified Radar range.\n\n[2] 'Show if Traffic Instr Tapped': Radar will only show/hide when you tap the smaller supplemental 'Traffic' status instrument.\n\n[3] 'Always Show': Radar will always be shown, and the 'Traffic' status instrment will disappear, as it is not needed.", "Traffic Radar Instrument - Help", iMessageBox.Buttons.OK);
		}

		private void _AddToVisMenu(PopupMenu menu, string text, char vis)
		{
			bool isChecked = vis == this._visibility;
			menu.AddItem(text, menu.RadioImage(isChecked), vis, _SetInstrVisibility);

			if (isChecked) {
				menu.HighlightLastItem();
			}
		}

		/// <summary>
		/// Each known mode asks for confirmation first. On Yes, the current range is reapplied with
		/// the new mode, which updates the flags and size and queues a save. A char without a
		/// prompt is applied directly, since the result starts as Yes.
		/// </summary>
		private void _SetInstrVisibility(Coordinate coord, Point mouseLoc, char visibility)
		{
			if (visibility == this._visibility) {
				return;
			}

			iDialogResult result = iDialogResult.Yes;

			if (visibility == 'A') {
				iMessageBox.HighlightButtonIndex = 2;
				result = iMessageBox.ShowModal(null, "Do you want this Traffic Radar ALWAYS show?\n\nIf Yes, then the smaller supplemental 'Traffic' status instrument will become hidden, since it's main purpose is to enable you to open/close this larger Radar instrument by tapping on it.\n\nAdditionally, when radar is in this mode, the min/max size for this radar are reduced, to consume less screenspace since it will always be shown.", "Always Show Traffic Radar?", iMessageBox.Buttons.YesNo);
			} else if (visibility == 'T') {
				iMessageBox.HighlightButtonIndex = 2;
				result = iMessageBox.ShowModal(null, "Do you want this Traffic Radar to automatically pop up for new Traffic Alerts?\n\nIf Yes, then this traffic Radar will pop open instead of the normal Alert Box (as there is no need to show both).\n\nAlso note, that tapping on the 'Traffic' status instrument will still toggle this Radar on/off.", "Auto-Show for New Traffic Alerts?", iMessageBox.Buttons.YesNo);
			} else if (visibility == 'M') {
				iMessageBox.HighlightButtonIndex = 2;
				result = iMessageBox.ShowModal(null, "Do you want this Traffic Radar to ONLY show up when you manually tap on the smaller supplemental 'Traffic' status instrument?\n\nIf Yes, the larger radar will never auto-show.", "Show Only if Manually Toggled?", iMessageBox.Buttons.YesNo);
			}

			if (result == iDialogResult.Yes) {
				this._CloseConfigForm();
				this._ChangeActiveDisplayRange("UserConfigVis", this._displayRangeNM, visibility);
			}
		}

		#endregion

		#region SubTypes...

		/// <summary>
		/// Bold fonts indexed by Info.Size 0 to 5, used for the range number, the "nm" suffix and
		/// the close X.
		/// </summary>
		private static iFont[] _fontSizes2 = new iFont[] { iFonts.Tahoma16Bold, iFonts.Tahoma16Bold, iFonts.Tahoma16Bold, iFonts.Tahoma18Bold, iFonts.Tahoma20Bold, iFonts.Tahoma22Bold };
		private static iFont[] _fontSizes3 = new iFont[] { iFonts.Tahoma11Bold, iFonts.Tahoma11Bold, iFonts.Tahoma11Bold, iFonts.Tahoma13Bold, iFonts.Tahoma14Bold, iFonts.Tahoma14Bold };
		private static iFont[] _fontSizes4 = new iFont[] { iFonts.Tahoma13Bold, iFonts.Tahoma13Bold, iFonts.Tahoma14Bold, iFonts.Tahoma16Bold, iFonts.Tahoma16Bold, iFonts.Tahoma18Bold };

		#endregion
	}
}
