/*
 * Draws the ADS-B traffic list onto the map each frame. Render copies the device's traffic reports
 * into a swapped static list and derives from the map scale and last frame's aircraft count the
 * icon scale, label level, label font and altitude-label basis. It then runs _Render either as a
 * queued render task or directly. _Render walks the reports in severity order, skips stale or
 * filtered ones, resolves reports that share an address and hand the rest to RenderAirplane.
 * RenderAirplane dead-reckons the position, then draws the stinger, labels, vertical-speed arrow
 * and icon. Static state (Reports, the flash phase, the relative-altitude basis,
 * LastNumberOfRenderAircrafts) carries over between frames.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using lorriRo.Adsb.Messages;
using lorriRo.Alerting;
using static lorriRo.Map;
using lorriRo.SKExtensions;
using SkiaSharp;
using SkiaSharp.Views.Android;
using System.Drawing;
using static lorriRo.Charts;
using static lorriRo.Utilities;
using static lorriRo.Utilities.Geo;
using FontStyle = System.Drawing.FontStyle;
using Point = System.Drawing.Point;

namespace lorriRo.MapLayers
{
	public class TrafficLayer : VectorLayer
	{
		private readonly lorriRo.Adsb.AdsbDevice _adsbDevice;
		
		/// <summary>
		/// Shared flash phase, flipped at most every 700 ms in Render; it selects flicker brushes,
		/// stinger overdraw and outline pens for every plane drawn that frame.
		/// </summary>
		private static bool s_FlashOn = false;
		private static Time s_TimeToChangeFlash = Time.Zero;

		/// <summary>
		/// Reports and s_NewReports form a double buffer: Render clears and fills s_NewReports,
		/// then swaps the two references, so the previous list object is reused on the next frame
		/// instead of reallocated.
		/// </summary>
		public static List<TrafficReport> Reports = new List<TrafficReport>();
		private static List<TrafficReport> s_NewReports = new List<TrafficReport>();
		
		public static iColor s_SafeColor = new iColor(System.Drawing.Color.FromArgb(1, 247, 222), System.Drawing.Color.FromArgb(1, 142, 132));
		public static iColor s_SafeColor2 = new iColor(System.Drawing.Color.FromArgb(0, 222, 196), System.Drawing.Color.FromArgb(0, 127, 120));
		public static iColor s_NearColor = new iColor(System.Drawing.Color.FromArgb(255, 220, 50), System.Drawing.Color.FromArgb(172, 172, 30));
		public static iColor s_NearColor2 = new iColor(System.Drawing.Color.FromArgb(230, 200, 40), System.Drawing.Color.FromArgb(160, 130, 0));
		public static iColor s_DangerColor = new iColor(System.Drawing.Color.FromArgb(255, 0, 0), System.Drawing.Color.FromArgb(180, 0, 0));
		public static iColor s_DangerColor2 = new iColor(System.Drawing.Color.FromArgb(225, 0, 0), System.Drawing.Color.FromArgb(160, 0, 0));
		public static iColor s_GroundedColor = new iColor(System.Drawing.Color.FromArgb(255, 232, 202), System.Drawing.Color.FromArgb(142, 128, 110));
		public static iColor s_GroundedColor2 = new iColor(System.Drawing.Color.FromArgb(225, 212, 184), System.Drawing.Color.FromArgb(122, 110, 94));
		public static iColor s_TrackColor = new iColor(System.Drawing.Color.FromArgb(0, 192, 0), System.Drawing.Color.FromArgb(0, 142, 0));
		public static iColor s_FontOutlineColor = new iColor(iColors.Black, iColors.Gray_Darker);

		private iPen _stingerPen = new iPen(new iColor(iColors.Black, iColors.Gray_Lighter), 1f, false);
		private iPen _stingerClosePen = new iPen(new iColor(iColors.Black, iColors.Gray_Lighter), 2f, false);

		/// <summary>
		/// Palette arguments are: fill color, base icon size in pixels at scale 16/16, emphasized
		/// flag, font outline color, arrow outline color and flicker color. The danger palette has
		/// the largest size (38) and a stinger width of 5 instead of the default 3.
		/// </summary>
		public static Palette SafePalette = new Palette(
			s_SafeColor,
			26,
			false,
			s_FontOutlineColor,
			s_SafeColor,
			s_SafeColor2
		);

		public static Palette NearPalette = new Palette(
			s_NearColor,
			30,
			true,
			s_FontOutlineColor,
			s_NearColor,
			s_NearColor2
		);

		public static Palette DangerPalette = new Palette(
			s_DangerColor,
			38,
			true,
			new iColor(iColors.White, iColors.Gray_Lighter),
			new iColor(iColors.White, iColors.Gray_Lighter),
			s_DangerColor2,
			5
		);

		public static Palette GroundedPalette = new Palette(
			s_GroundedColor,
			22,
			false,
			s_FontOutlineColor,
			s_GroundedColor,
			s_GroundedColor2
		);

		/// <summary>
		/// Only this palette's Brush is used, to fill the inner track triangle drawn over tracked
		/// planes.
		/// </summary>
		public static Palette TrackedPalette = new Palette(
			s_TrackColor,
			12,
			false,
			s_FontOutlineColor,
			s_TrackColor
		);

		public static iColor s_OutlinePenColor       = new iColor(iColors.Black, iColors.Gray_Light);
		public static iColor s_FaintOutlinePenColor  = new iColor(iColors.Gray, iColors.Gray_Dark);
		internal static iPen s_OutlinePen            = new iPen(s_OutlinePenColor, 1f, false);
		internal static iPen s_FaintOutlinePen       = new iPen(s_FaintOutlinePenColor, 1f, false);
		internal static iPen s_OutlinePenFlash       = new iPen(s_OutlinePenColor, 2f, false);

		iFont _labelFont;

		/// <summary>
		/// Null means altitude labels show absolute feet. A valid value is the ownship altitude
		/// that labels are made relative to, in hundreds of feet. Reset on every Render.
		/// </summary>
		static Altitude _relativeAltitudeBasis = Altitude.Null;

		/// <summary>
		/// Fixed-point multipliers in sixteenths: 16 means 1x, so a palette size of 26 at factor 16
		/// gives 26 * 16 &gt;&gt; 4 = 26 px.
		/// </summary>
		int _fontScaleFactor16;
		private int _scaleFactor16;

		/// <summary>
		/// Label detail level 0 to 3. _prevShowLabels keeps last frame's level so the thresholds
		/// below have hysteresis.
		/// </summary>
		private int _showLabels;
		private int _prevShowLabels;
		iPen _ghostPen = new iPen(iColors.White, 2f, false);

		/// <summary>
		/// Scratch point buffers reused every call. GetPlanePoly and GetPlaneTrackPoly return these
		/// arrays, so their contents hold only until the next call.
		/// </summary>
		SKPoint[] _planePoly = new SKPoint[5], _planePoly2 = new SKPoint[5],
			_trackedPoly = new SKPoint[4], _trackedPoly2 = new SKPoint[4],
			_arrowPoints = new SKPoint[3];

		private int _trafficRenderLastFrame;
		private Time _timeToEvalDupes;
		private Time _timeToPurgeDupes;

		/// <summary>
		/// Update-rate record for one raw report ID. Reports that share an address but differ in
		/// raw ID are compared by this rate to choose which one is drawn.
		/// </summary>
		class TrafficDup
		{
			public const long IntervalMsec = 10000L;
			public const float InvIntervalMsec = 1f / IntervalMsec;

			public TrafficReport Report;

			public Time TimeBaseline;
			public int UpdateCountBaseline;

			public float UpdatesPerInterval;
			public int IntervalCount;

			public Time LastDuplicateTime;

			public uint RawValue
			{
				get
				{
					return Report.ID._RawValue;
				}
			}

			public uint Addr
			{
				get
				{
					return Report.ID.Address;
				}
			}

			public TrafficDup(TrafficReport tr)
			{
				Report = tr;
				_SetBaseline();
			}

			private void _SetBaseline()
			{
				TimeBaseline = Time.ApplicationTime;
				UpdateCountBaseline = Report.UpdateCounter;
			}

			/// <summary>
			/// Measures updates per 10 s window once 5 updates or 10 s have passed since the
			/// baseline. Example: 8 updates in 4000 ms gives 10000*8/4000 = 20. With a prior rate
			/// of 10, the new rate is 0.3*10 + 0.7*20 = 17. On the first evaluation the prior is 0,
			/// so the result is 0.7 * newRate.
			/// </summary>
			public void UpdateRateIfReady()
			{
				int deltaUpdates = Report.UpdateCounter - UpdateCountBaseline;
				long deltaTimeMsec = Time.ApplicationTime.Milliseconds - TimeBaseline.Milliseconds;

				// - Evaluate greedily
				if (deltaUpdates < 5 && deltaTimeMsec < IntervalMsec)
					return;

				// - Weighted average of the previous and the new rate
				float newRate = (float)(IntervalMsec * deltaUpdates) / (float)deltaTimeMsec;
				// The baseline is reset before averaging so the next window starts from this
				// moment and this counter value.
				_SetBaseline();

				const float wPrev = 0.3f, wNew = 0.7f;
				float averageRate = wPrev * UpdatesPerInterval + wNew * newRate;
				UpdatesPerInterval = averageRate;
				IntervalCount++;
			}
		}

		/// <summary>
		/// _winningDups maps address to the chosen entry. _allDups maps raw ID to its entry.
		/// _checkDuplicates maps address to the first report seen in the current 1.2 s evaluation
		/// pass and is cleared at the start of each pass.
		/// </summary>
		Dictionary<uint, TrafficDup> _winningDups = new Dictionary<uint, TrafficDup>();
		Dictionary<uint, TrafficDup> _allDups = new Dictionary<uint, TrafficDup>();
		Dictionary<uint, TrafficReport> _checkDuplicates = new Dictionary<uint, TrafficReport>();
		List<TrafficDup> _expiredDups = new List<TrafficDup>();

		/// <summary>
		/// In hundreds of feet. Near or higher alert traffic whose relative altitude is within this
		/// value is labelled "-0-".
		/// </summary>
		int _minRelAltThreshold;

		public TrafficLayer(lorriRo.Adsb.AdsbDevice adsbDevice)
			: base(VectorLayer.Type.Traffic)
		{
			// With this set, Render queues _Render through AddRenderTask rather than drawing
			// inline.
			IsGLEnabled = true;

			_adsbDevice = adsbDevice;
		}

		public override void Render(Map map)
		{
			if (!CurrentState.Settings.ShowTrafficOnMap)
				return;

			// The flash phase toggles no more often than every 700 ms, however often Render is
			// called.
			if (Time.ApplicationTime > s_TimeToChangeFlash)
			{
				s_TimeToChangeFlash = Time.ApplicationTime + Time.FromMilliseconds(700);
				s_FlashOn = !s_FlashOn;
			}

			// Alert updates run before the plate-mode and empty-list returns below, so they
			// continue while traffic is not drawn.
			Alerting.TrafficAlert.Updater.UpdateIfNeeded();

			// - When showing only non-georeferenced plates, don't continue if
			// - current chart is not a non-georef (could be an approach background)
			GeorefPlateLayer activeChartLayer = Controller.ActiveLayer;
			if (AviationMap.Instance.IsNonGeorefPlatesMode && activeChartLayer != null && activeChartLayer.CurrentChart != null
				&& !activeChartLayer.CurrentChart.HasGeorefInfo)
			{
				return;
			}

			try
			{
				// The device's traffic values are copied while holding the lock on that
				// dictionary. If the copy throws, the swap is skipped and Reports keeps last
				// frame's list. The partly filled buffer is cleared on the next frame.
				s_NewReports.Clear();
				lock (_adsbDevice.Traffic)
					s_NewReports.AddRange(_adsbDevice.Traffic.Values);
				var temp = Reports;
				Reports = s_NewReports;
				s_NewReports = temp;
			}
			catch (Exception ex)
			{
				Log.Warn("TrafficLayer.Render() - MT exception on trying to refresh the Traffic Report List: {0}, {1}",
					_adsbDevice.Traffic.Count, ex);
			}

			// With no reports, LastNumberOfRenderAircrafts is left as it was.
			if (Reports.Count == 0)
				return;

			// - Determine if relative altitudes visible this time
			if (CurrentState.Settings.TrafficRelativeAltitudesShown)
			{
				var ownship = OwnshipReport.Current;
				if (CurrentState.Settings.ShowTrafficIndicatedAltitudes && ownship != null
					&& ownship.IndicatedAltitude.IsValid)
				{
					_relativeAltitudeBasis = OwnshipReport.Current.IndicatedAltitude;;
				}
				else
					_relativeAltitudeBasis = CurrentState.Aircraft.Altitude;
			}
			else
				_relativeAltitudeBasis = Altitude.Null;

			// The farther out you zoom, the smaller the traffic gets.
			int scaleMax = 12000000;

			// Relative-altitude mode adds 2 to the icon scale. The aircraft term is 9 - count/3
			// from last frame's drawn count. For example, 12 aircraft gives 9 - 4 = 5, and 27 or
			// more gives 0.
			int increaseScaleFactorByZoom = _relativeAltitudeBasis.IsValid ? 2 : 0;

			// The more aircraft, the smaller the icon gets to make it fit
			int divisor = Constants.IsCompactLayout ? 3 : 3;
			int numberOfAircraftFactor = LastNumberOfRenderAircrafts / divisor;
			int increaseScaleFactorByAircraft = MathUtil.Clamp(9 - numberOfAircraftFactor, 0, 10);
			increaseScaleFactorByZoom += increaseScaleFactorByAircraft;

			// In QuickDrawMode the map is moved and not redrawn. So using a lot of CPU power won't speed up anything
			bool useQuickDraw = map.QuickDrawMode;

			// Beyond scale 12,000,000 nothing is drawn and the label, font and threshold state is
			// not updated.
			if (map.MapInfo.Scale > scaleMax)
				return;

			// Example at scale 1,000,000: 40^0.4 ≈ 4.37 truncates to 4. With 0 aircraft last frame
			// (+9) and relative altitudes (+2), the total is 15, inside the 12..23 clamp.
			_scaleFactor16 = MathUtil.Clamp(increaseScaleFactorByZoom +
				(int)Math.Pow(40000000d / map.MapInfo.Scale, 0.4), 12, 23);

			// [12... 28]
			_fontScaleFactor16 = MathUtil.Clamp((int)Math.Round(Math.Pow(150000000000d / map.MapInfo.Scale, 0.2)), 12, 28);

			// Actually used the _prevShowLabels to remember if good enough to make everything faster
			_showLabels = 0;
			// Level 1 needs a scale factor of 15, or 13 if labels were already shown. Level 2
			// needs 23, or 20 if level 2 or higher was shown. Level 3 also needs a font factor of
			// at least 25. Quick draw forces level 0 but leaves _prevShowLabels untouched.
			if (!useQuickDraw)
			{
				var factorStep1 = _prevShowLabels > 0 ? 13 : 15;
				if (_scaleFactor16 >= factorStep1)
				{
					_showLabels = 1;

					var factorStep2 = _prevShowLabels >= 2 ? 20 : 23;
					if (_scaleFactor16 >= factorStep2)
					{
						_showLabels = 2;
						var factorStep3 = 25;
						if (_fontScaleFactor16 >= factorStep3)
							_showLabels = 3;
					}
				}
				_prevShowLabels = _showLabels;
			}

			int baseSize = iFonts.IsLayoutEnlarged ? 18 : 14;
			int min = iFonts.IsLayoutEnlarged ? 14 : 13;
			int max = iFonts.IsLayoutEnlarged ? 22 : 18;
			// Example: base 14 at font factor 20 gives 14*20 >> 4 = 17, within 13..18.
			int font_size = MathUtil.Clamp(baseSize * _fontScaleFactor16 >> 4, min, max);
			if (_labelFont == null || _labelFont.Size != font_size)
				_labelFont = iFont.Loading.GetOrCreate("Tahoma", font_size, FontStyle.Bold);

			// - lower threshold divider == more accuracy
			// - down at zero feet, set thresholdPoint to 2 (removes div by zero)
			_minRelAltThreshold = CurrentState.Aircraft.AGL.Feet >> 11;
			if (_minRelAltThreshold < 2)
				_minRelAltThreshold = 2;

			if (IsGLEnabled)
			{
				// The queued task reads the fields computed above (_scaleFactor16, _showLabels,
				// _labelFont, _minRelAltThreshold) when it runs.
				AddRenderTask("TrafficLayer", null, () => 
				{
					_Render(map); 
				});
				return;
			}

			_Render(map);
		}

		void _Render(Map map)
		{
			// Reports decoded more than 60 s ago are flagged stale and skipped.
			Time minTimeInterval = Time.ApplicationTime - Time.FromSeconds(60);
			int totalThisFrame = 0;
			Application.VisibilityRange alpha = CurrentState.Settings.TrafficMapAltitudeThreshold;
			Application.VisibilityRange aD = CurrentState.Settings.TrafficMapDistanceThreshold;

			int baseLabelFnt = iFonts.IsLayoutEnlarged ? 22 : 20;
			// The scaled label font size is passed to RenderAirplane as arrowSize and sizes the
			// vertical-speed arrow.
			baseLabelFnt = (baseLabelFnt * _fontScaleFactor16) >> 4;

			// A zero value in both visibility ranges disables the altitude and distance filtering
			// below.
			bool doFilter = ((int)alpha != 0 || (uint)(int)aD != 0);
			// This flag is passed as RenderAirplane's disableProjections. It suppresses stinger
			// lines at zoom 10 or less over diagrams or plates, and only when the active chart
			// covers more than 75% of the screen.
			bool doNightFilter = map.MapInfo.ZoomLevel <= 10 && (AviationMap.Instance.IsDiagramOrRealviewShowing || AviationMap.Instance.IsNonGeorefPlatesMode);
			if (doNightFilter && Controller.ActiveLayer != null)
				doNightFilter = Controller.ActiveLayer.ScreenCoverageRatio > 0.75f;
	
			Graphics g = map.ImageManager.BaseImageG;

			int renderCountThisFrame = 0;
			// Captured before this pass's evaluation, so a first-ever winner recorded during this
			// pass suppresses nothing until the next frame.
			bool hadDupes = _winningDups.Count > 0;

			bool timeToReevalDupes = Time.ApplicationTime > _timeToEvalDupes;
			if (timeToReevalDupes)
			{
				_PreprocessDupes();
			}

			using (var skiaPath = new SKPath())
			{
				// Severity values 0 to 4 are drawn in ascending order so higher-severity icons
				// paint over lower ones. Reports with any other severity are never drawn.
				for (int i = 0; i <= 4; i++)
				{
					var sev = (AlertSeverity)(byte)i;
					foreach (var plane in Reports)
					{
						if (plane == null || plane.AlertSeverity != sev)
							continue;

						plane.IsStale = plane.DecodedTime < minTimeInterval;
						if (plane.IsStale)
							continue;

						// Ghost-detected reports get only the ghost marker and skip filtering,
						// counting and duplicate handling.
						if (plane.GhostDetectCounter > 0)
						{
							RenderGhostAirplane(map, plane);
							continue;
						}

						plane.ClassifyRange();
						// Tracked planes are exempt from the altitude filter but still subject to
						// the distance filter.
						plane.IsAltitudeOutOfRange = doFilter && !plane.IsBeingTracked && (int)plane.RangeAltitude < (int)alpha;

						if (doFilter && ((int)plane.RangeDistance < (int)aD || plane.IsAltitudeOutOfRange))
							continue;

						renderCountThisFrame++;

						plane.IsFlashOn = s_FlashOn;
						Palette p = SafePalette;
						if (plane.IsOnGround)
							p = GroundedPalette;
						else if (plane.AlertState == TrafficReport.AlertStateEnum.Danger)
							p = DangerPalette;
						else if (plane.AlertState == TrafficReport.AlertStateEnum.Near)
							p = NearPalette;

						bool useQuickDraw = map.QuickDrawMode;

						// Only reports that passed the filters take part in duplicate evaluation.
						if (timeToReevalDupes)
						{
							_EvaluateDupes(plane);
						}

						bool drawThisPlane = true;
						TrafficDup matchingWinner;
						// A report is hidden when its address has a recorded winner with a
						// different raw ID.
						if (hadDupes && _winningDups.TryGetValue(plane.ID.Address, out matchingWinner) && matchingWinner.RawValue != plane.ID._RawValue)
							drawThisPlane = false;

						if (drawThisPlane)
						{
							if (RenderAirplane(g, map, plane, p, _scaleFactor16, _showLabels, 
								useQuickDraw, _labelFont, baseLabelFnt, plane.IsFlashOn, doNightFilter, skiaPath))
							{
								totalThisFrame++;
							}
						}
					}
				}
			}
				
			// renderCountThisFrame includes reports hidden as duplicates or rejected inside
			// RenderAirplane. LastNumberOfRenderAircrafts counts only planes actually drawn and
			// scales the next frame's icons.
			_trafficRenderLastFrame = renderCountThisFrame;
			LastNumberOfRenderAircrafts = totalThisFrame;
			OnLayerChanged(this);
		}

		/// <summary>
		/// Runs at most every 1.2 s. It resets the per-pass address map, purges stale entries when
		/// due, then refreshes every entry's update rate.
		/// </summary>
		void _PreprocessDupes()
		{
			const long intervalMsec = 1200L;

			_timeToEvalDupes = Time.ApplicationTime + Time.FromMilliseconds(intervalMsec);
			_checkDuplicates.Clear();

			// - Purge the oldest every now and again
			if (Time.ApplicationTime > _timeToPurgeDupes)
			{
				_PurgeExpiredDupes();
			}

			foreach (var keyval in _allDups)
			{
				var ndx = keyval.Key;
				var dup = keyval.Value;

				dup.UpdateRateIfReady();
			}
		}

		void _PurgeExpiredDupes()
		{
			// Every 12 s, removes raw-ID entries not seen as a duplicate in the last 30 s.
			_timeToPurgeDupes = Time.ApplicationTime + Time.FromSeconds(12);
			Time expirationTime = Time.ApplicationTime - Time.FromSeconds(30);

			_expiredDups.Clear();
			foreach (var item in _allDups.Values)
			{
				if (item.LastDuplicateTime < expirationTime)
					_expiredDups.Add(item);
			}

			foreach (var expired in _expiredDups)
			{
				_allDups.Remove(expired.RawValue);
			}
		}

		/// <summary>
		/// The first report per address in a pass is only recorded. A later report with the same
		/// address creates or refreshes entries for both reports and compares them. A third report
		/// with that address is compared against the first one recorded.
		/// </summary>
		void _EvaluateDupes(TrafficReport plane)
		{
			var addr = plane.ID.Address;

			TrafficReport existingDup;
			if (_checkDuplicates.TryGetValue(addr, out existingDup))
			{
				// - Handle a duplicate with an existing entry handling
				TrafficDup offender = _GetOrCreateDupEntry(plane);
				TrafficDup existingDupHandled  = _GetOrCreateDupEntry(existingDup);
				
				TrafficDup winner = _FindBetterDup(existingDupHandled, offender);

				TrafficDup currentWinner;
				if (!_winningDups.TryGetValue(addr, out currentWinner))
				{
					// - Unknown, just record it without further ado
					currentWinner = winner;
					_winningDups[addr] = winner;
				}
				else
				{
					// - Already handled, only update if winner is different
					// - Winner must be better by at least 10% to change
					if (winner.RawValue != currentWinner.RawValue)
					{
						// Example: a current rate of 9.5 against a contender of 10 keeps the
						// current, since 9.5 > 9. A current rate of 9 loses, since 9 is not
						// greater than 0.9 * 10.
						TrafficDup trueWinner = _SelectWinner(currentWinner, winner);
						if (!ReferenceEquals(trueWinner, currentWinner))
							_winningDups[addr] = trueWinner;
					}
				}
			}
			else
			{
				_checkDuplicates[addr] = plane;
			}
		}

		TrafficDup _GetOrCreateDupEntry(TrafficReport tr)
		{
			var rawData = tr.ID._RawValue;
			TrafficDup dup;
			if (!_allDups.TryGetValue(rawData, out dup))
			{
				dup = new TrafficDup(tr);
				_allDups[rawData] = dup;
			}

			// - Actually got a message, update the last time
			dup.LastDuplicateTime = Time.ApplicationTime;
			return dup;
		}

		/// <summary>
		/// Ties go to dup2.
		/// </summary>
		TrafficDup _FindBetterDup(TrafficDup dup1, TrafficDup dup2)
		{
			if (dup1.UpdatesPerInterval > dup2.UpdatesPerInterval)
				return dup1;

			return dup2;
		}

		private TrafficDup _SelectWinner(TrafficDup current, TrafficDup contender)
		{
			var betterCandiate = _FindBetterDup(current, contender);
			if (betterCandiate.RawValue == current.RawValue)
				return current;

			const float margin = 0.9f;
			if (current.UpdatesPerInterval > margin * contender.UpdatesPerInterval)
			{
				return current;
			}

			return contender;
			
		}

		/// <summary>
		/// Each call flips the report's flash flag. Outside quick draw, it draws a ring on the base
		/// image and a safe-colored fill on the transparent overlay at the report location.
		/// </summary>
		private void RenderGhostAirplane(Map map, TrafficReport airplane)
		{
			airplane.IsFlashOn = !airplane.IsFlashOn;
			if (map.QuickDrawMode)
				return;
			
			int x, y;
			map.Projection.CoordToScreenXY(airplane.Location, out x, out y);
			map.ImageManager.BaseImageG.DrawEllipse(_ghostPen, x - 4, y - 4, 10, 10);
			map.TransOverlayG.FillEllipse(SafePalette.Brush, x - 4, y - 4, 10, 10);
		}

		/// <summary>
		/// Rotates each base point by the angle, then offsets it by (x, y), for indices maxIndex
		/// down to 0. It also reports the smallest and largest resulting Y so labels can sit above
		/// and below the shape.
		/// </summary>
		private static void TranslateAndRotate(SKPoint[] polyPoints, SKPoint[] basePoly, int maxIndex, Angle angle, int x, int y, out float minY, out float maxY)
		{
			minY = float.MaxValue;
			maxY = float.MinValue;

			float cosA = (float)angle.CosOf(), sinA = (float)angle.SinOf();

			const float convertToPixels = 1f;

			for (int j = maxIndex; j >= 0; j--)
			{
				var bp = basePoly[j];
				float x2 = x + bp.X * cosA - bp.Y * sinA;
				float y2 = y + sinA * bp.X + cosA * bp.Y;

				if (y2 > maxY)
					maxY = convertToPixels * y2;
				if (y2 < minY)
					minY = convertToPixels * y2;

				polyPoints[j] = new SKPoint(x2, y2);
			}
		}

		/// <summary>
		/// Stationary reports get an unrotated diamond of half-width 0.3*scale around the point.
		/// Moving reports get an arrowhead with its tip at the screen point and wings at +scale,
		/// rotated by the angle. Index 4, the mid-body point at scale/2, supplies the label X
		/// before it is overwritten with the tip to close the outline. Example scale 26: wings at
		/// (±8, 26), notch at (0, 22), mid at (0, 13).
		/// </summary>
		SKPoint[] GetPlanePoly(bool isStationary, Point sp, Angle angle, int scale, out SKPoint labelPosBottom, out SKPoint labelPosTop)
		{
			if (isStationary)
			{
				_planePoly[0] = new SKPoint(sp.X, sp.Y + (int)(0.3f * scale));
				_planePoly[1] = new SKPoint(sp.X + (int)(-0.3f * scale), sp.Y);
				_planePoly[2] = new SKPoint(sp.X, sp.Y + (int)(-0.3f * scale));
				_planePoly[3] = new SKPoint(sp.X + (int)(0.3f * scale), sp.Y);
				_planePoly[4] = _planePoly[0];

				labelPosBottom = new SKPoint(sp.X, sp.Y + 1 + (int)(0.3f * scale));
				labelPosTop = new SKPoint(sp.X, sp.Y - 1 - (int)(0.3f * scale));
				return _planePoly; 
			}

			var shortDim = (int)(0.33f * scale);
			_planePoly[0] = new SKPoint(0, 0);
			_planePoly[1] = new SKPoint(-shortDim, scale);
			_planePoly[2] = new SKPoint(0, (int)(0.85f * scale));
			_planePoly[3] = new SKPoint(shortDim, scale);
			_planePoly[4] = new SKPoint(0, scale>>1);

			// - Rotate and translate

			float minY, maxY;
			TranslateAndRotate(_planePoly2, _planePoly, 4, angle, sp.X, sp.Y, out minY, out maxY);

			int center = (int)_planePoly2[4].X;
			_planePoly2[4] = _planePoly2[0];

			labelPosBottom = new SKPoint(center, (int)maxY + 1);
			labelPosTop = new SKPoint(center, (int)minY - 1);

			return _planePoly2;
		}

		/// <summary>
		/// Inner triangle for tracked planes, tip at 0.86*scale and base at 0.57*scale. Example
		/// scale 26: tip (0, 22), base corners (±4, 14).
		/// </summary>
		SKPoint[] GetPlaneTrackPoly(Point screenPoint, Angle angle, int scale)
		{
			var shortDim = (int)(0.18f * scale);
			var longDim = (int)(0.57f * scale);
			_trackedPoly[0] = new SKPoint(0, (int)(0.86f * scale));
			_trackedPoly[1] = new SKPoint(-shortDim, longDim);
			_trackedPoly[2] = new SKPoint(shortDim, longDim);
			_trackedPoly[3] = _trackedPoly[0];

			// - Rotate and translate

			float minY, maxY;
			TranslateAndRotate(_trackedPoly2, _trackedPoly, 3, angle, screenPoint.X, screenPoint.Y, out minY, out maxY);
			return _trackedPoly2;
		}

		/// <summary>
		/// Returns true only when the icon was drawn. It returns false when the position is outside
		/// the full bounding area or outside the extended map rectangle.
		/// </summary>
		private bool RenderAirplane(Graphics g, Map map, TrafficReport airplane, Palette palette, int scaleFactor16,
			int showLabels, bool useQuickDraw, iFont fnt, int arrowSize, 
			bool isFlashOn, bool disableProjections, SKPath skPath)
		{
			var airport = airplane == TrafficReport.SelectedReport;
			// Example: factor 16 and size 26 gives 26 px normally, or 5*16*26 >> 6 = 32 px on an
			// enlarged layout. The selected or tracked plane is then scaled by 5/4, and quick draw
			// scales by 3/4.
			int sz_recttangle = iFonts.IsLayoutEnlarged ? 5*scaleFactor16*palette.Size>>6 : scaleFactor16*palette.Size >> 4;
			if (airplane.IsBeingTracked | airport)
				sz_recttangle = sz_recttangle*5/4;

			if (useQuickDraw)
				sz_recttangle = sz_recttangle*12/16;

			// - Save where we are rendering the currently selected report, at a given
			// - zoom scale and center, etc. (updated repeatedly)
			if (airport)
			{
				TrafficReport.LastRenderedMapCoordinate = map.MapInfo.CenterLocation;
				TrafficReport.LastRenderedMapScale = map.MapInfo.Scale;
			}

			Time elapsed = Time.ApplicationTime - airplane.DecodedTime;
			if (!GeoRectangle.FullBoundingArea.ContainsCoord(airplane.Location))
				return false;

			Coordinate realLocation = airplane.ReportedLocation;
			Point realScreenPoint = Map.Drawing.CoordToScreenPoint_Precise(realLocation, map.Projection);

			// After 3 s without a fresh decode, the drawn position is advanced from the reported
			// position, so it does not accumulate. Example: 120 kt for 6 s moves it 0.2 NM along
			// the heading. At 600 fpm, 6 s yields a 60 ft projected altitude offset.
			if (elapsed.Milliseconds > 3000)
			{
				Distance dis = Distance.FromNauticalMiles(airplane.HorizontalVelocityKnots * elapsed.ToHours());
				airplane.Location = FindCoordinateAtDistanceAndBearing(realLocation, dis, airplane.Heading);

				// - Compute a new projection of the altitude
				if (airplane.Altitude.IsValid && airplane.IsVerticalVelocityAvailable &&
					Math.Abs(airplane.VerticalVelocityFeetPerMinute.FPM) >= 200)
				{
					Altitude newAlt = Altitude.FromFeet((int)(airplane.VerticalVelocityFeetPerMinute.FPM * elapsed.ToMinutes()));
					airplane.SetProjectedAltitude(newAlt);
				}
			}

			Point screenPoint = Map.Drawing.CoordToScreenPoint(airplane.Location, map.Projection);
			if (!map.MapInfo.ExtendedGeoMbr.ContainsCoord(airplane.Location))
			{
				// Off-map planes get a -999 sentinel as their last screen position.
				airplane.LastRenderedScreenPosition = new Point(-999, -999);
				if (airport)
					TrafficReport.IsSelectedReportOnScreen = false;
				return false;
			}

			// - Project a bit where this guy might be going
			if (!useQuickDraw && showLabels > 0 && !disableProjections)
			{
				if (!airplane.IsStationary)
				{
					// The stinger runs from the reported position to where the plane would be in
					// one minute (knots / 60 NM). When flashing, it is drawn with the palette's
					// wider pen, then overdrawn with the thin or close pen.
					Point projScreenPoint = Map.Drawing.CoordToScreenPoint(FindCoordinateAtDistanceAndBearing(realLocation, Distance.
						FromNauticalMiles(airplane.HorizontalVelocityKnots / 60f), airplane.Heading), map.Projection);

					skPath.Reset();
					skPath.MoveTo(realScreenPoint.X, realScreenPoint.Y);
					skPath.LineTo(projScreenPoint.X, projScreenPoint.Y);

					if (isFlashOn)
					{
						g._sgraphics.DrawPath(skPath, palette.StingerPen);
					}
					var usedPen = showLabels > 1 ? _stingerClosePen : _stingerPen;
					g._sgraphics.DrawPath(skPath, usedPen);
				}
			}

			// The heading is offset by the map rotation so icons stay aligned with a rotated map.
			Angle angle = airplane.Heading + map.Projection.Rotation;
			SKPoint labelPosBottom, labelPosTop;
			var polyPoints = GetPlanePoly(airplane.IsStationary, screenPoint, angle, sz_recttangle, out labelPosBottom, out labelPosTop);
			var trackPoly = airplane.IsBeingTracked ? GetPlaneTrackPoly(screenPoint, angle, sz_recttangle) : null;

			iBrush useBrush = isFlashOn ? palette.BrushFlicker : palette.Brush;

			if (airport)
			{
				TrafficReport.IsSelectedReportOnScreen = true;
				// The selected plane's five outline points are copied for later use by
				// TrafficReport.
				Array.Copy(polyPoints, TrafficReport.SelectedReportOutline, 5);
			}

			var rect = MathUtil.FindBoundingRectangle(polyPoints).ToSD();
			// The stored screen position is the center of the icon's bounding rectangle.
			airplane.LastRenderedScreenPosition = new Point(rect.X + (rect.Width >> 1),
				rect.Y + (rect.Height >> 1));

			// In quick draw use a standard and fast drawing of polygons
			if (useQuickDraw)
			{
				// Quick draw draws only the outlined body: no labels, stinger or track triangle.
				skPath.Reset();
				skPath.AddPoly(polyPoints, false);
				g.SKDrawPolygon(s_OutlinePen, skPath);
				g.SKFillPolygon(useBrush, skPath);
				return true;
			}

			if (showLabels > 0)
			{
				// Write labels
				var alt = airplane.Altitude;
				string label = airplane.CallSign;
				bool useAlt = !airplane.IsOnGround && airplane.IsAltitudeValid && alt.IsValid && alt.Feet >= 0;

				// Callsigns need level 2 for airborne planes and level 3 for planes on the ground.
				var step1 = airplane.IsOnGround ? 3 : 2;
				var step3 = AviationMap.Instance.MapModeType == AviationMap.ModeType.Vector ? 2 : 3;

				var used_color = useBrush.CurrentColor;
				var const_clr = palette.FontOutlineColor.CurrentColor;
				if (showLabels >= step1 && !string.IsNullOrEmpty(label))
				{
					var fr = fnt.MeasureText(label);
					labelPosTop.X -= fr.Width>>1;
					labelPosTop.Y -= fr.Height;
					fnt.DrawTextOutlined(label, g.Canvas, used_color, const_clr,
							labelPosTop.X, labelPosTop.Y, step3, 1f, 1f, false);
				}

				if (useAlt)
				{
					int feet = alt.Feet;
					if (_relativeAltitudeBasis.IsValid)
					{
						// Hundreds of feet, rounded to even: 5,450 ft against a 4,500 ft basis
						// gives 9.5, which rounds to 10 and shows "+10". Zero shows "+0".
						int relAlt = (int)Math.Round((feet - _relativeAltitudeBasis.Feet) / 100d);

						label = ((Math.Sign(relAlt) >= 0) ? "+" : "") + relAlt;
						if (airplane.AlertState >= TrafficReport.AlertStateEnum.Near && 
							Math.Abs(relAlt) <= _minRelAltThreshold)
						{
							relAlt = 0;
							label = "-0-";
						}
					}
					else
						label = feet.ToString("#,###,##0") + "'";

					var fr = fnt.MeasureText(label);
					labelPosBottom.X -= fr.Width >> 1;

					var vel = airplane.VerticalVelocityFeetPerMinute;
					// The arrow appears only for a vertical speed of at least 150 fpm either way.
					// It is placed right of the altitude text, and climbing labels drop 6 px
					// first.
					if (useAlt && vel.IsValid && Math.Abs(vel.FPM) >= 150)
					{
						var up = vel.FPM > 0;
						if (up)
							labelPosBottom.Y += 6;

						// Example arrowSize 20: dx = 80 >> 4 = 5 and dy = 140 >> 4 = 8.
						int dx = 4*arrowSize>>4;
						var dy = 7*arrowSize>>4;
						var x = (int)labelPosBottom.X + 3 + dx + fr.Width;
						var y = (int)labelPosBottom.Y + (fr.Height >> 1);
						var ytip = up ? y - dy : y + dy;
						var ybase = !up ? y - dy : y + dy;

						var arrowLeft = new SKPoint((float)(x - dx), (float)y);
						var arrowDown = new SKPoint((float)(x), (float)ytip);
						var arrowRight = new SKPoint((float)(x + dx), (float)y);
						var arrowMid = new SKPoint((float)(x), (float)ybase);


						// When flashing, three strokes meet at the tip. Otherwise a shaft stroke
						// is drawn plus a filled, outlined triangle.
						if (airplane.IsFlashOn)
						{
							skPath.Reset();

							skPath.MoveTo(arrowMid.X, arrowMid.Y);
							skPath.LineTo(arrowDown.X, arrowDown.Y);

							skPath.MoveTo(arrowLeft.X, arrowLeft.Y);
							skPath.LineTo(arrowDown.X, arrowDown.Y);

							skPath.MoveTo(arrowRight.X, arrowRight.Y);
							skPath.LineTo(arrowDown.X, arrowDown.Y);


							g._sgraphics.DrawPath(skPath, palette.ArrowOutline);
							g._sgraphics.DrawPath(skPath, _stingerClosePen);
						}
						else
						{
							// - Arrow
							// - If up, clip it on the bottom a bit
							if (up)
							{
								y += arrowSize >> 2;
								_arrowPoints[0] = arrowRight;
								_arrowPoints[1] = arrowDown;
								_arrowPoints[2] = arrowLeft;
							}
							else
							{
								y -= arrowSize >> 2;
								_arrowPoints[0] = arrowRight;
								_arrowPoints[1] = arrowDown;
								_arrowPoints[2] = arrowLeft;
							}

							var useStinger = _stingerClosePen;

							skPath.Reset();

							skPath.MoveTo(arrowMid.X, arrowMid.Y);
							skPath.LineTo(arrowDown.X, arrowDown.Y);

							g._sgraphics.DrawPath(skPath, palette.ArrowOutline);
							g._sgraphics.DrawPath(skPath, useStinger);

							skPath.Reset();
							skPath.AddPoly(_arrowPoints, false);
							var brush = isFlashOn ? palette.BrushFlicker : palette.Brush;
							g.SKFillPolygon(brush, skPath);
							g.SKDrawPolygon(s_OutlinePenFlash, skPath);
						}
					}

					fnt.DrawTextOutlined(label, map.ImageManager.BaseCanvas, used_color, const_clr,
						labelPosBottom.X, labelPosBottom.Y, step3, 1f, 1f, false);
				}
			}

			// The body is filled first, then the track triangle over it. The path is then rebuilt
			// as the body so the final outline traces the body, not the triangle.
			skPath.Reset();
			skPath.AddPoly(polyPoints, false);
			g.SKFillPolygon(useBrush, skPath);
			if (trackPoly != null)
			{
				skPath.Reset();
				skPath.AddPoly(trackPoly, false);
				g.SKFillPolygon(TrackedPalette.Brush, skPath);
				if (airplane.IsFlashOn)
				{
					g.SKDrawPolygon(s_OutlinePenFlash, skPath);
				}

				skPath.Reset();
				skPath.AddPoly(polyPoints, false);
			}

			// Small scale factors use lighter outlines. The flashing phase uses the next heavier
			// pen.
			iPen outlinePen = scaleFactor16 < 10
				? (isFlashOn ? s_OutlinePen : s_FaintOutlinePen)
				: (isFlashOn ? s_OutlinePenFlash : s_OutlinePen);

			g.SKDrawPolygon(outlinePen, skPath);
			return true;
		}

		/// <summary>
		/// Brushes and pens derived from palette colors. Shorter constructors default the flicker
		/// color to the normal color and the stinger width to 3, and the arrow outline pen is
		/// always 5 wide.
		/// </summary>
		public class Palette
		{
			internal iBrush Brush;
			internal iBrush BrushFlicker;
			internal iPen StingerPen;
			internal iPen ArrowOutline;
			public iColor FontOutlineColor;
			public bool Emphasized;
			public int Size;

			public Palette(iColor normal, int size, bool emphasized, iColor fontOutlineColor, iColor arrowOutline)
				: this(normal, size, emphasized, fontOutlineColor, arrowOutline, normal)
			{
			}

			public Palette(iColor normal, int size, bool emphasized, iColor fontOutlineColor, iColor arrowOutline,
				iColor flickerColor)
				: this(normal, size, emphasized, fontOutlineColor, arrowOutline, flickerColor, 3)
			{
			}

			public Palette(iColor normal, int size, bool emphasized, iColor fontOutlineColor, iColor arrowOutline, iColor flickerColor,
				int stingWidth)
			{
				Brush = iBrush.Create(normal);
				BrushFlicker = iBrush.Create(flickerColor);
				StingerPen = new iPen(normal, stingWidth, false);
				ArrowOutline = new iPen(arrowOutline, 5f, false);
				Size = size;
				Emphasized = emphasized;
				FontOutlineColor = fontOutlineColor;
			}
		}

		/// <summary>
		/// Written at the end of each _Render and read by the next Render to shrink icons when many
		/// planes are shown.
		/// </summary>
		public static int LastNumberOfRenderAircrafts;

	}
}
