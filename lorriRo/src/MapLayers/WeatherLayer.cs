/*
 * Map layer that draws METAR and TAF stations as circles colored by flight rules, plus wind barbs.
 * Render applies visibility guards; _Render then decides whether to query the weather controller
 * again for the visible area grown by a margin, caching the METAR and TAF lists between queries.
 * It either runs _2Render at once or queues it as a render task when GL is enabled. _2Render sets
 * circle radii, picks the rule categories to draw for the zoom level and paints TAFs first and
 * METARs over them, each from least to most restrictive category. Drawing goes onto the base image
 * and, when double stamping, onto the transient overlay too.
 */
using System;
using System.Collections.Generic;
using lorriRo.Forms;
using static lorriRo.Weather;
using static lorriRo.Map;
using SkiaSharp;

namespace lorriRo.MapLayers
{
	public class WeatherLayer : VectorLayer
	{
		public static WeatherLayer Instance;
		public static bool IsWeatherFocused;

		Controller _weatherController;

		SKCanvas _canvas;
		SKCanvas _canvasT;
		Graphics _g;
		Graphics _gT;
		Map _map;
		bool _doubleStamp;

		List<Metar.Stub> _metarList;
		List<Taf.Stub> _tafs;

		bool _isQuickDraw;
		GeoRectangle _lastQueryRectangle;
		int _lastQueryMapScale;
		public Time TimeForNextQuery;

		public static bool IsShownOnMap
		{
			// Shown when weather is focused, a manual forecast time is set or METARs are
			// explicitly shown, or outside weather mode when the user setting asks for it.
			get { return IsWeatherFocused || Weather.IsManualForecastTime || Weather.AreMetarsShown || (!Weather.IsWeatherMode && CurrentState.Settings.ShowWeatherOnMap); }
		}
		/// <summary>
		/// Does nothing until a layer exists and has loaded TAFs; after that, each TAF's active
		/// change is invalidated.
		/// </summary>
		public static void InvalidateTafs()
		{
			if (Instance == null || Instance._tafs == null)
				return;
			foreach (Taf.Stub taf in Instance._tafs)
			{
				taf.InvalidateActiveChange();
			}
		}

		const int Lod0Zoom = 18;

		public WeatherLayer(Controller metarController, lorriRo.Adsb.AdsbDevice adsbDevice)
			: base(VectorLayer.Type.Weather)
		{
			IsGLEnabled = true;

			// The most recently constructed layer becomes the static Instance used by
			// InvalidateTafs.
			Instance = this;

			_weatherController = metarController;
			MeasureRenderTime = true;
		}
		uint _GetLodLevel(int zoomLevel)
		{
			// Zoom 18 and up maps to zoom minus 17, capped at 7: 18 gives 1, 20 gives 3, and 24
			// and above give 7. Lower zooms give 0.
			if (zoomLevel >= Lod0Zoom)
				return (uint) Math.Min(zoomLevel - 17, 7);
			return 0;
		}
		public override void Render(Map map)
		{
			try
			{
				if (!IsShownOnMap)
					return;
				if (_weatherController == null)
					return;

				if (map.MapInfo.ZoomLevel >= 25 && !Weather.IsManualForecastTime)
					return;

				// Unless weather is focused, nothing is drawn while the airport diagram covers
				// more than 90 percent of the screen.
				if (!IsWeatherFocused && CurrentState.App.GetScreenCoverageOfAirportDiagram() > 0.9f)
					return;

				_Render(map);
			}
			catch (Exception e) { Log.WarnLimited("WeatherLayer.Render() - exception: {0}", e); }
		}
		void _Render(Map map)
		{
			uint lodLevel = _GetLodLevel(map.MapInfo.ZoomLevel);
			if (lodLevel == 4)
				lodLevel = 5;
			FRType queryFR = map.MapInfo.ZoomLevel <= 22? FRType.UNKNOWN : FRType.VFR;

			_isQuickDraw = map.QuickDrawMode;
			bool isManualForecastTime = Weather.IsManualForecastTime;
			// At or above this zoom, circles switch to quick drawing: 25 with a manual forecast
			// time, 23 otherwise.
			int quickDrawThreshold = isManualForecastTime ? 25 : 23;

			// The previous flags are kept so that switching between METAR and TAF display forces a
			// fresh query below.
			var was_isShowingMetars = _isShowingMetars;
			var was_isShowingTAFs = _isShowingTAFs;

			_isShowingMetars = !Weather.IsManualForecastTime || Weather.AreMetarsShown;
			_isShowingTAFs = Weather.IsManualForecastTime && (Weather.AreTAFsShown || (TafForcastForm.Instance? .Visible ?? false));
			GeoRectangle mbr = map.MapInfo.GeoPoly.GeoMbr;
			bool drawTafs = (_isShowingMetars || _isShowingTAFs) && (map.MapInfo.ZoomLevel < (_isShowingTAFs? 23 : 20));

			if (!drawTafs && lodLevel <= 2 && _isShowingMetars && !_isShowingTAFs)
				drawTafs = true;

			// A query is forced on first use or after a display switch. Otherwise, outside
			// quick-draw mode, it runs after 24 seconds, on a scale change, when the view leaves
			// the last query area, or when TAFs are needed but not loaded. Quick-draw frames reuse
			// the cached lists.
			bool doQuery = _metarList == null || _isShowingTAFs != was_isShowingTAFs || _isShowingMetars != was_isShowingMetars;
			if (!doQuery && !_isQuickDraw)
				doQuery = Time.ApplicationTime > TimeForNextQuery || _lastQueryMapScale != map.MapInfo.Scale || !_lastQueryRectangle.Contains(mbr)
					  || drawTafs && _tafs == null;
			if (doQuery)
			{
				_lastQueryMapScale = map.MapInfo.Scale;

				_lastQueryRectangle = map.MapInfo.ExtendedGeoMbr;

				// query the visible bounding box extended by 1/16th in all 4 dirs
				Coordinate mbrSize = mbr.GetSize();
				// Shifting right by 4 divides the span by 16, so a 4 degree latitude span adds a
				// quarter degree above and below.
				Coordinate1 deltaLat = Coordinate1.FromBaseUnits(mbrSize.Latitude.BaseUnits >> 4);
				Coordinate1 deltaLon = Coordinate1.FromBaseUnits(mbrSize.Longitude.BaseUnits >> 4);
				_lastQueryRectangle = new GeoRectangle(new Coordinate(mbr.MinCoordinate.Latitude - deltaLat, mbr.MinCoordinate.Longitude - deltaLon),
											new Coordinate(mbr.MaxCoordinate.Latitude + deltaLat, mbr.MaxCoordinate.Longitude + deltaLon));
				_lastQueryRectangle.MaxCoordinate.Normalize();
				_lastQueryRectangle.MinCoordinate.Normalize();

				DebugTimer.StartEvent("WeatherQuery-Metar");
				// METARs are fetched only while shown, so otherwise the old list stays in place.
				// TAFs are fetched when they will be drawn or were never loaded.
				if (_isShowingMetars)
					_metarList = _weatherController.MetarsGeoSearch(_lastQueryRectangle, queryFR, lodLevel);
				DebugTimer.EndEvent("WeatherQuery-Metar");

				if (drawTafs || _tafs == null)
					_tafs = _weatherController.TafsGeoSearch(_lastQueryRectangle);

				// Any time the normal weather layer queries, it can update the say weather list to (avoids duplicate queries)
				if (Weather.IsSayWeatherEnabled)
					_weatherController.UpdateSayWeatherMetars();
				
				TimeForNextQuery = Time.ApplicationTime + Time.FromSeconds(24);
			}

			if (!_isQuickDraw && map.MapInfo.ZoomLevel >= quickDrawThreshold)
				_isQuickDraw = true;

			if (IsGLEnabled)
			{
				// The deferred task runs _2Render later with the captured map and settings, and it
				// reads the cached lists and flags as they are at that time.
				AddRenderTask("Weather", null, () => {
					_2Render(map, quickDrawThreshold, drawTafs);
				});
			}
			else
			{
				_2Render(map, quickDrawThreshold, drawTafs);
			}
		}
		void _2Render(Map map, int quickDrawThreshold, bool drawTafs)
		{
			_map = map;
			_zoom = map.MapInfo.ZoomLevel;
			// _SetTAFDim reads _zoom, so the zoom must be stored first.
			_SetTAFDim();

			bool drawMetars = _isShowingMetars;
			bool drawMetarTransController = drawMetars && map.MapInfo.ZoomLevel <= quickDrawThreshold;
			bool drawMetarIntensityEF = drawMetarTransController && !_isQuickDraw && map.MapInfo.ZoomLevel <= quickDrawThreshold;
			
			// With threshold 23, the transient overlay also receives circles at zoom 20 and below.
			_doubleStamp = (map.MapInfo.ZoomLevel <= quickDrawThreshold - 3);

			_g = map.ImageManager.BaseImageG;
			_canvas = _g.Canvas;
			
			// double stamp into the transient canvas
			_gT = map.TransOverlayG;
			_canvasT = _gT.Canvas;

			if (DrawFlightConditions)
			{
				try
				{
					// Drawing order sets the stacking: unknown and VFR first, then MVFR, IFR and
					// LIFR on top, with METARs after TAFs.
					if (drawTafs && _tafs.Count > 0)
					{
						// Unknown and VFR TAF circles are dropped at zoom 24 and above or beyond
						// the quick-draw threshold.
						if (map.MapInfo.ZoomLevel <= quickDrawThreshold && map.MapInfo.ZoomLevel < 24)
						{
							DrawCircles_TAF(_tafs, FRType.UNKNOWN, iColors.UI.WeatherFR.Unknown);
							DrawCircles_TAF(_tafs, FRType.VFR, iColors.UI.WeatherFR.VFR);
						}

						DrawCircles_TAF(_tafs, FRType.MVFR, iColors.UI.WeatherFR.MVFR);
						DrawCircles_TAF(_tafs, FRType.IFR, iColors.UI.WeatherFR.IFR);
						DrawCircles_TAF(_tafs, FRType.LIFR, iColors.UI.WeatherFR.LIFR);
					}

					if (drawMetars && _metarList != null && _metarList.Count > 0)
					{
						// Holds the controller's METAR lock while the list is walked.
						lock (_weatherController.MetarsLock)
						{
							if (drawMetarIntensityEF)
							{
								DrawCircles_Metar(_metarList, FRType.UNKNOWN, iColors.UI.WeatherFR.Unknown);
								DrawCircles_Metar(_metarList, FRType.VFR, iColors.UI.WeatherFR.VFR);
							}
							if (drawMetarTransController)
							{
								DrawCircles_Metar(_metarList, FRType.MVFR, iColors.UI.WeatherFR.MVFR);
							}

							DrawCircles_Metar(_metarList, FRType.IFR, iColors.UI.WeatherFR.IFR);
							DrawCircles_Metar(_metarList, FRType.LIFR, iColors.UI.WeatherFR.LIFR);
						}
					}

				}
				catch (Exception e)
				{
					Log.ErrorLimited("WeatherLayer.Render() - exception: {0}", e);
				}
            }

			if (drawMetarIntensityEF && DrawWindFlag)
			{
				// Wind barbs are drawn from the METARs only at zoom 19 and below, and only while
				// the winds layer is off.
				if (map.MapInfo.ZoomLevel <= 19 && !Winds.Layer.Enabled)
				{
					using (SKPath path = new SKPath())
						_DrawWindBarbs(map, _metarList, path);
				}
			}
		}
		public void DrawCircles_Metar(List<Metar.Stub> metars, FRType showFR, iColor color)
		{
			_metarPaint.Color = color.SKCurrentColor;
		
			uint expiredThreshold = Weather.MetarExpiredThreshold.CodedValue;
			uint agedThreshold = Weather.MetarAgedThreshold.CodedValue;
			uint maxDateThreshold = Weather.MaxDateThreshold.CodedValue;
			bool isManual = Weather.IsManualForecastTime;

			MapProjection projection = _map.Projection;
			bool needsPreciseScreenXY = projection.RequiresPreciseScreenXY;

			iPen pen = Weather.ReportColorPens[(1 + (byte) showFR)];
			SKImage dotImage = WindBarbRenderer.skDotImages[(byte) showFR];
			SKImage dotOldImage = WindBarbRenderer.skOldDotImages[(byte) showFR];
			int x;
			int y;
			int csDelta = _metarCS;
			int csDeltaTwice = 2 * csDelta;

			// Walks the list from the end. In manual forecast mode, reports older than the expired
			// threshold are skipped.
			for (int mIndex = metars.Count - 1; mIndex >= 0; mIndex--)
			{
				Metar.Stub m = metars[mIndex];

				if (m.FR != showFR)
					continue;

				uint reportDate = m.ReportedDate_UTC.CodedValue;

				if (isManual && (reportDate < expiredThreshold))
					continue;

				if (needsPreciseScreenXY)
					projection.CoordToScreenXY_Precise(m.Location, out x, out y);
				else
					projection.CoordToScreenXY(m.Location, out x, out y);

				if (!SmallPoint.Create(x, y, ref m.tempPoint)) // if this METAR is located too close to a prev METAR, then skip it
					continue;

				// Stores m back into the list so the point set through the ref above stays with
				// the entry.
				metars[mIndex] = m;

				// A square with a side of twice the radius, centered on the station: 12 px for the
				// default METAR radius of 6.
				SKRect rect = iRect.Create(x - csDelta, y - csDelta, csDeltaTwice, csDeltaTwice);

				// Quick draw only strokes the circle with the category pen. Otherwise the circle
				// is filled with the category color and stroked with a black outline.
				if (_isQuickDraw)
					_canvas.DrawOval(rect, pen.Paint);
					
				else // normal (non quick-draw) mode, Double Stamp, Draw the full points, draw a black outline, then draw the actual METAR color
				{
					bool isRecent = reportDate >= agedThreshold && reportDate <= maxDateThreshold;
					_canvas.DrawOval(rect, _metarPaint);
					_canvas.DrawOval(rect, _outlinePaint);

					if(_doubleStamp)
					{
						_canvasT.DrawOval(rect, _metarPaint);
						_canvasT.DrawOval(rect, _outlinePaint);
					}
				}
			}
		}
        int _tafCS;
        int _metarCS;

		void _SetTAFDim()
        {
			// Base radii are 11 px for TAFs and 6 for METARs. Weather mode shrinks them to 9 and 5
			// in the compact layout, or to 8 and 4 otherwise.
			_tafCS = 11;
			_metarCS = 6;
            if (Weather.IsWeatherMode)
            {
                if (Constants.IsCompactLayout)
				{
					_metarCS--;
					_tafCS -= 2;
				}
                else
				{
					_metarCS -= 2;
					_tafCS -= 3;
				}
            }

            // Each zoom step above 19 takes a pixel off the TAF radius, so zoom 22 outside weather
            // mode gives 8.
            if (_zoom > 19)
            {
                int diff = _zoom - 19;
                _tafCS -= diff;
            }
        }
		public void DrawCircles_TAF(IEnumerable<Taf.Stub> tafs, FRType showFR, iColor color)
		{
			_metarPaint.Color = color.SKCurrentColor;
			bool isQuickDraw = _isQuickDraw;

			SKImage dotImage = WindBarbRenderer.skDotImages[(byte) showFR]; // unused
			iPen pen = Weather.ReportColorPens[(1 + (byte) showFR)];

			MapProjection projection = _map.Projection;
			bool needsPreciseScreenXY = projection.RequiresPreciseScreenXY;

			int x, y;
			int csDelta = _tafCS;
			int csDeltaTwice = 2 * csDelta;
			foreach (Taf.Stub taf in tafs)
			{
				// TAFs are grouped by their active flight rule, and unknown ones that have expired
				// are skipped. No spacing or date filter applies here.
				FRType tafFR = taf.ActiveFR;
				if (tafFR != showFR)
					continue;

				if ((tafFR == FRType.UNKNOWN) && taf.IsExpired)
					continue;

				if (needsPreciseScreenXY)
					projection.CoordToScreenXY_Precise(taf.Location, out x, out y);
				else
					projection.CoordToScreenXY(taf.Location, out x, out y);

				SKRect rect = iRect.Create(x - csDelta, y - csDelta, csDeltaTwice, csDeltaTwice);

				if (isQuickDraw)
					_canvas.DrawOval(rect, pen.Paint);
				else
				{
					_canvas.DrawOval(rect, _metarPaint);
					_canvas.DrawOval(rect, _outlinePaint);

					if(_doubleStamp)
					{
						_canvasT.DrawOval(rect, _metarPaint);
						_canvasT.DrawOval(rect, _outlinePaint);
					}
				}
			}
		}

		SKPaint _outlinePaint = new SKPaint { IsAntialias = true, StrokeWidth = 1.5f * Constants.ScreenMetrics.PixelDensity, Color = SKColors.Black, Style = SKPaintStyle.Stroke };
		SKPaint _metarPaint = new SKPaint { Style = SKPaintStyle.Fill };
		public bool DrawFlightConditions = true;
		public bool DrawWindFlag = true;
		object _listLock = new object();

		bool _isShowingMetars = true;
		bool _isShowingTAFs;

		private void _DrawWindBarbs(Map map, List<Metar.Stub> metars, SKPath path)
		{
			iPen barbPen = map.IsNightMode ? iPens.LightGray_Width2 : iPens.Black_Width2;
			iPen outlinePen = iPens.Gray_Width4;
			// When weather is focused over a visible airport diagram whose plate colors are
			// inverted, the outline pen is chosen by night mode.
			if (IsWeatherFocused && CurrentState.App.GetScreenCoverageOfAirportDiagram() > 0.01f && Charts.GeorefPlateLayer.ActiveLayer.AreColorsInverted)
				outlinePen = CurrentState.IsNightMode ? iPens.Gray_Width4 : iPens.White_Width4;

			iBrush fillBrush = CurrentState.IsNightMode ? (AviationMap.Instance.MapModeType == AviationMap.ModeType.Vector ? iBrushes.Gray_Light : iBrushes.Gray_Lighter2) : iBrushes.Black;
			iPen barbGapsPenNormal = CurrentState.IsNightMode ? iPens.Red_Dark_Width2 : iPens.Red_Width2;
			iPen barbGapsPenVrb = CurrentState.IsNightMode ? iPens.Purple_Width3 : iPens.Magenta_Width3;

			// Quick draw uses a plain gray pen with no outline.
			if (map.QuickDrawMode)
			{
				barbPen = iPens.Gray;
				outlinePen = null;
			}

			Distance screenDist = map.ApproxDistancePerPixelX(map.MapInfo.CenterLocation);
			// Barb length comes from feet per pixel at the map center, clamped to 35..42. For
			// example, 400 ft per pixel gives 50, lowered to 42, and 1000 gives 20, raised to 35.
			int barbLongRadius = (20000 / screenDist.Feet); 
			barbLongRadius = MathUtil.Clamp(barbLongRadius, 35, 42);

			// screen might be rotated
			int navRotated = map.MapInfo.Rotation.Degrees;

			bool isLabelOnSizing = map.MapInfo.ZoomLevel <= 17;
			uint lowAgedValue = Weather.MetarExpiredThreshold.CodedValue;
			bool isManual = Weather.IsManualForecastTime;
			int hdgDegrees = AviationMap.Instance.Rotation.Degrees;

			WindBarbRenderer.DrawConfig drawConfig = _wbDrawConfig;
			// One shared BarbData is reconfigured for each METAR instead of being created per
			// barb.
			WindBarbRenderer.BarbData sharedData = _wbData;
			sharedData.Setup(navRotated, hdgDegrees);
			sharedData.SetGraphics(barbPen, outlinePen, fillBrush, barbLongRadius, barbGapsPenNormal, barbGapsPenVrb);

			for (int i = metars.Count - 1; i >= 0; i--)
			{
				var m = metars[i];

				if (isManual && (m.ReportedDate_UTC.CodedValue < lowAgedValue))
					continue;

				if (!sharedData.Configure_ForMetarLayer(m))
					continue;

				sharedData.DrawData.Configure(drawConfig, sharedData);
				WindBarbRenderer.DrawWindBarb(_g, sharedData, path);

				// Barbs also go on the transient overlay, but only at zoom 17 and below.
				if (!isLabelOnSizing)
					continue;
				WindBarbRenderer.DrawWindBarb(_gT, sharedData, path);
			}


		}
		private WindBarbRenderer.BarbData _wbData = new WindBarbRenderer.BarbData();
		private WindBarbRenderer.DrawConfig _wbDrawConfig = new WindBarbRenderer.DrawConfig(18, -5.6, 10, -3, 8);
		int _zoom = 20;
	}
}
