/*
 * Draws each airport's fuel price as a small colored tag with a pointer arrow on the map, and
 * answers map clicks on those tags. Render picks a detail level from the map scale, takes that
 * level's SectorTree from MapData.Instance, and searches a padded view rectangle. It then adds
 * prices for route airports and sorts the results into good, average and bad lists by ranking.
 * Finally it queues _Render, either as a GL render task or directly, which adds a deferred draw
 * action that paints the three lists with _DrawMapPrices. The lists and the tag size fields are
 * written by Render and read later by that deferred action, so Render must run before each draw.
 * The GetMetaData overloads search the high-detail tree, so click results do not depend on the
 * detail level being shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo.Data;
using SkiaSharp;

namespace lorriRo {
  public partial class FBO {
    public class FuelPriceLayer : Map.VectorLayer, AviationMap.IClickableLayer {
      /// <summary>
      /// Each entry is the highest scale, in hundreds of feet per pixel, at which that level is
      /// used; coarser scales fall through to Lowest. For example, 50 gives Low.
      /// </summary>
      static FBO.MapData.DetailEntry[] s_DetailLevels = new FBO.MapData.DetailEntry[] {
        new FBO.MapData.DetailEntry { Level = FBO.MapData.DetailLevel.Highest, Feet100PerPixel =  9 },
        new FBO.MapData.DetailEntry { Level = FBO.MapData.DetailLevel.High,    Feet100PerPixel = 18 },
        new FBO.MapData.DetailEntry { Level = FBO.MapData.DetailLevel.Med,     Feet100PerPixel = 36 },
        new FBO.MapData.DetailEntry { Level = FBO.MapData.DetailLevel.Low,     Feet100PerPixel = 73 },
        new FBO.MapData.DetailEntry { Level = FBO.MapData.DetailLevel.Lower,   Feet100PerPixel = 110 },
      };

      /// <summary>
      /// Read from settings on every call; when false, Render returns at once and queues no drawing
      /// for that frame.
      /// </summary>
      public static bool ShowFuelPrices {
        get { return CurrentState.Settings.ShowFuelPricesOnMap; }
      }

      /// <summary>
      /// The tree for CurrentDetailLevel; when Render swaps trees it clears IsActive on the old
      /// one, so only this one is marked active.
      /// </summary>
      public SectorTree<FBO.DisplayedPrice> ActiveDataSet;
      /// <summary>
      /// Static, so any code can set it to force a fresh search on the next Render; Render clears
      /// it as soon as it searches.
      /// </summary>
      public static bool IsDirty = false;
      AviationMap.ModeType _lastMapMode;
      AircraftProfile.FuelTypeOption _lastFuelType;
      /// <summary>
      /// The padded area of the last search; Render searches again once the visible area is no
      /// longer enclosed by it.
      /// </summary>
      GeoRectangle _lastQueryRectangle;

      MapProjection _projection;
      /// <summary>
      /// Starts at -1, which never equals a real zoom level, so the first Render never counts as up
      /// to date.
      /// </summary>
      int _lastZoomLevel = -1;
      bool _isLambert;
      /// <summary>
      /// While true, Render treats the layer as out of date, so the next frame searches again; it
      /// is flipped each time the result count goes over the render limit.
      /// </summary>
      bool _reQueryKludge;

      /// <summary>
      /// Filled by the tree search through a ref argument and then extended with route airport
      /// prices; Render sorts this list into the three color groups.
      /// </summary>
      public List<FBO.DisplayedPrice> DisplayedPricesInRenderedArea = new List<FBO.DisplayedPrice>();
      public MapData.DetailLevel CurrentDetailLevel = MapData.DetailLevel.Lowest;

      int _MapWidth = Constants.Width;
      int _MapHeight = Constants.Height;
      List<MapPrice> _mediumPrices = new List<MapPrice>();
      List<MapPrice> _goodPrices = new List<MapPrice>();
      List<MapPrice> _badPrices = new List<MapPrice>();
      bool _isLarge = iFonts.IsLayoutEnlarged;
      iFont _fnt; // the currently selected font
      iFont _fntLg = iFont.Loading.Create(16, FontStyle.Bold);
      iFont _fntMd = iFont.Loading.Create(14, FontStyle.Bold);

      SKPaint _imgPaint = new SKPaint() { FilterQuality = SKFilterQuality.Low };
      SKPath _arrowFillPath = new SKPath();
      Time _timeToRecheckDetailLevel;
      Time _timeToToggleFlash = Time.Zero;
      /// <summary>
      /// Null until the first Render, so the font and tag sizes are always set on the first pass.
      /// </summary>
      bool? _wasLarge;
      /// <summary>
      /// A reused buffer for the GetMetaData searches; it is also the object both overloads lock
      /// on.
      /// </summary>
      List<FBO.DisplayedPrice> _itemsFoundInClickableLayer = new List<FBO.DisplayedPrice>();

      /// <summary>
      /// Uses the detail level for the current map scale and asks MapData.Instance for that tree
      /// directly, rather than using ActiveDataSet, so it works even before this layer has
      /// rendered.
      /// </summary>
      public static List<FBO.DisplayedPrice> FindDisplayedPricesAtMapLocation(Coordinate mapLocation) {
        var mapPoly = CurrentState.AviationMap._map.FindBoundingRectangle(mapLocation);
        List<FBO.DisplayedPrice> results = new List<FBO.DisplayedPrice>();
        var detLev = DetermineDetailLevel(CurrentState.AviationMap._map, 1d);
        FBO.MapData.Instance.GetData(detLev).Search(mapPoly, ref results);
        return results;
      }

      #region ctor
      /// <summary>
      /// Sets the static Instance to this object, so the most recently constructed layer is the one
      /// reached through Instance.
      /// </summary>
      internal FuelPriceLayer(iBrush fillBrushWarn, iBrush fillBrushCritical, int mapWidth, int mapHeight) : base(Map.VectorLayer.Type.FuelPrices) {
        IsGLEnabled = true;
        MeasureRenderTime = true;
        Instance = this;

        _MapWidth = mapWidth;
        _MapHeight = mapHeight;
        // A failed image load is only logged; the layer is still built, and the static images stay
        // null.
        try {
          _LoadImages();
        } catch (Exception ex) {
          Log.ErrorLimited("FuelPriceLayer.LoadImgs() - failed: {0}", ex);
        }
      }
      #endregion

      #region static Instance
      public static FuelPriceLayer Instance { get; private set; }
      #endregion

      #region public DetermineDetailLevel
      /// <summary>
      /// Same as the two-argument overload with a boost of 1.
      /// </summary>
      public static MapData.DetailLevel DetermineDetailLevel(Map map) {
        return DetermineDetailLevel(map, 1d); 
      }

      /// <summary>
      /// boost is ignored.
      /// </summary>
      public static MapData.DetailLevel DetermineDetailLevel(Map map, double boost) {
        // Starts at Lowest and keeps it when no entry matches. For example, 12,000 feet per pixel
        // gives feet100 = 120, which is above the last limit of 110, so the result is Lowest; 900
        // feet per pixel gives 9 and so Highest.
        MapData.DetailLevel detailLevel = MapData.DetailLevel.Lowest;
        Distance dist = map.ApproxDistancePerPixelX(map.MapInfo.CenterLocation);
        // Truncates to whole hundreds of feet; the cast wraps above 6.5 million feet per pixel.
        ushort feet100 = (ushort)(dist.Feet / 100);
        for (int i = 0; i < s_DetailLevels.Length; i++) {
          var entry = s_DetailLevels[i];
          if (feet100 <= entry.Feet100PerPixel) {
            detailLevel = entry.Level;
            break;
          }
        }
        return detailLevel;
      }

      #endregion

      #region _AddFlightPlanPrices
      /// <summary>
      /// Walks the flight plan route under its lock. For each waypoint tied to an airport, it
      /// searches a small box around the waypoint and adds the first price found whose location
      /// also passes the 4096 nearness test.
      /// </summary>
      private void _AddFlightPlanPrices() {
        var hiRezData = MapData.Instance.GetData(FBO.MapData.DetailLevel.Highest);
        List<FBO.DisplayedPrice> _itemsFoundInClickableLayerArrayPlan = new List<FBO.DisplayedPrice>();
        lock (CurrentState.FlightPlan.Route.Lock) {
          foreach (Waypoint w in CurrentState.FlightPlan.Route) {
            if (w.HasAssociatedAirport) {
              var c = w.Location;
              // Searches the high-detail tree so that route airports are found whichever detail
              // level the layer shows.
              hiRezData.Search(c, Coordinate1.FromBaseUnits(128), ref _itemsFoundInClickableLayerArrayPlan);
              foreach (var itemFound in _itemsFoundInClickableLayerArrayPlan) {
                Coordinate foundPoint = itemFound.Location;
                if (foundPoint.IsNearTo(c, 4096)) {
                  // Stops at the first nearby price per waypoint either way, so each route airport
                  // adds at most one entry.
                  if (DisplayedPricesInRenderedArea.Contains(itemFound)) {
                    break; // already have this one
                  }
                  DisplayedPricesInRenderedArea.Add(itemFound);
                  break;
                }
              }
            }
          }
        }
      }
      #endregion

      #region Render
      /// <summary>
      /// Runs once per frame. It refreshes the tree and the search results only when something has
      /// changed, then rebuilds the color groups and queues drawing.
      /// </summary>
      public override void Render(Map map) {
        if (!ShowFuelPrices) {
          return; // nothing to do
        }
        var mapZoomLevel = map.MapInfo.ZoomLevel;
        // Up to date means the same zoom, map mode and aircraft fuel type as the last pass, with
        // no forced re-query pending.
        var layerUpToDate = mapZoomLevel == _lastZoomLevel && AviationMap.Instance.MapModeType == this._lastMapMode && AircraftProfile.Current.FuelType == this._lastFuelType && !_reQueryKludge;
        // Rechecks the detail level every 700 ms even when the view looks unchanged, to catch
        // scale changes from panning at the same zoom.
        if (!layerUpToDate || Time.ApplicationTime > _timeToRecheckDetailLevel) {
          _timeToRecheckDetailLevel = Time.ApplicationTime + Time.FromMilliseconds(700);
          MapData.DetailLevel detailLevel = DetermineDetailLevel(map);
          // A fuel type change needs a new tree too, because MapData.Instance switches to that
          // fuel type's instance.
          if (this.ActiveDataSet == null || detailLevel != CurrentDetailLevel || AircraftProfile.Current.FuelType != _lastFuelType) {
            if (this.ActiveDataSet != null) {
              ActiveDataSet.IsActive = false;
            }
            this.CurrentDetailLevel = detailLevel;
            this.ActiveDataSet = MapData.Instance.GetData(detailLevel);
            this.ActiveDataSet.IsActive = true;
          }
        }
        // If the tree still isn't ready after PrepareForUse, the method returns before saving the
        // last zoom, mode and fuel type, so the next frame tries again.
        if (!this.ActiveDataSet.IsReadyForUse) {
          this.ActiveDataSet.PrepareForUse();
          if (!this.ActiveDataSet.IsReadyForUse) {
            Log.WarnLimited("FBO.FuelPrice Layer() - data not ready for use: {0}", this.ActiveDataSet);
            return;
          }
        }
        GeoRectangle mapArea = map.MapInfo.GeoPoly.GeoMbr;
        GeoRectangle queryRectangle = mapArea;
        MathUtil.DistanceFromLineCalculator dfl = null;

        #region GetQueryRectangle
        {
          var passengerLocation = AircraftState.Current.LookAhead;
          var epLocation = AircraftState.Current.Location;
          var delta = passengerLocation - epLocation;
          // Not used later, because dfl stays null and the filter in the loop is skipped.
          var howFarCanWeGetInOneSec = Coordinate1.FromMinutes(Math.Abs(AircraftState.Current.Speed.Knots) * .117);
          // The east-west half-size is divided by the cosine of the latitude, so the box covers
          // about the same ground distance in both directions; it widens toward the poles.
          var howFarCanWeGetInOneSecHor = Coordinate1.FromBaseUnits((int)(howFarCanWeGetInOneSec.BaseUnits / passengerLocation.Latitude.CosOf()));

          var rectSize = new Coordinate(howFarCanWeGetInOneSec, howFarCanWeGetInOneSecHor);
          var minPoint = passengerLocation - rectSize;
          var maxPoint = passengerLocation + rectSize;
          queryRectangle = new GeoRectangle(minPoint, maxPoint);
        }
        #endregion

        // In quick-draw mode the search is skipped, and the list from the last full pass is
        // grouped again.
        if (!map.QuickDrawMode) {
          #region Determine DisplayedPricesInRenderedArea
          // The query area is padded by 1/32 of the view on each side, so small pans stay inside
          // it and skip the search.
          if ((!(_lastQueryRectangle.Encloses(mapArea))) || !layerUpToDate || IsDirty || _reQueryKludge) {
            IsDirty = false;
            var viewableRangeMbr = map.MapInfo.GeoPoly.GeoMbr;
            // A right shift by 5 divides by 32. For example, a view 3,200 base units tall gets 100
            // units of padding above and below.
            var expansionLatUnit = Coordinate1.FromBaseUnits((viewableRangeMbr.MaxCoordinate.Latitude.BaseUnits - viewableRangeMbr.MinCoordinate.Latitude.BaseUnits) >> 5);
            var expansionLonUnit = Coordinate1.FromBaseUnits((viewableRangeMbr.MaxCoordinate.Longitude.BaseUnits - viewableRangeMbr.MinCoordinate.Longitude.BaseUnits) >> 5);
            _lastQueryRectangle = new GeoRectangle(new Coordinate(mapArea.MinCoordinate.Latitude - expansionLatUnit, mapArea.MinCoordinate.Longitude - expansionLonUnit),
                                    new Coordinate(mapArea.MaxCoordinate.Latitude + expansionLatUnit, mapArea.MaxCoordinate.Longitude + expansionLonUnit));
            this.ActiveDataSet.Search(_lastQueryRectangle, ref this.DisplayedPricesInRenderedArea);
            // For example, 130 results in the normal layout is over 120 but not over 240, so the
            // prices are kept and only the re-query toggle flips; 250 results would clear the
            // list.
            int renderLimit = Constants.IsCompactLayout ? 50 : 120;
            // Too many results usually means the detail level doesn't fit the zoom. Above double
            // the limit the list is cleared. The toggle forces one re-query on the next frame, and
            // if it's still too many, the next pass turns the toggle off so queries don't repeat
            // every frame.
            if (DisplayedPricesInRenderedArea.Count > renderLimit) {
              if (DisplayedPricesInRenderedArea.Count > renderLimit * 2) {
                Log.Warn("TOO MANY FUEL PRICES!  Clearing the list: {0}", DisplayedPricesInRenderedArea.Count);
                DisplayedPricesInRenderedArea.Clear();
              }
              this._reQueryKludge = !this._reQueryKludge;
              var dist = map.ApproxDistancePerPixelX(map.MapInfo.CenterLocation);
              var distcoord = _lastQueryRectangle.GetWidth();

              if (_reQueryKludge) {
                Log.ErrorLimited("Fuel Price Layer - too many prices still - data LOD mismatch: {0}, {1}, {2}, {3} == {4}",
                  map.MapInfo.ZoomLevel, dist, distcoord.ToDecimal3(), CurrentDetailLevel, DisplayedPricesInRenderedArea.Count);
              }
              else {
                Log.CodingError("Looks-Like Fuel Price Layer - data LOD mismatch: {0}, {1}, {2}, {3} == {4}",
                  map.MapInfo.ZoomLevel, dist, distcoord.ToDecimal3(), CurrentDetailLevel, DisplayedPricesInRenderedArea.Count);
              }
            }
            else {
              _reQueryKludge = false;
            }
            // Route airports are added after the limit check, so they are shown even when the list
            // was cleared.
            _AddFlightPlanPrices();
          }
          #endregion
        }

        // Saved after the search so the next frame compares against this pass.
        _lastFuelType = AircraftProfile.Current.FuelType;
        this._lastMapMode = AviationMap.Instance.MapModeType;
        _lastZoomLevel = mapZoomLevel;
        _projection = map.Projection;
        #region sort the Prices into groups differentiated by the image color
        // The groups are emptied before the early return, so a frame with no prices leaves nothing
        // to draw.
        this._mediumPrices.Clear();
        this._goodPrices.Clear();
        this._badPrices.Clear();
        if (DisplayedPricesInRenderedArea.Count == 0) {
          return; // easy...
        }
        bool forceFloatingPointMathForceFor4096ScaleDDrawing = map.MapInfo.Scale > 12000;
        foreach (var price in DisplayedPricesInRenderedArea) {
          if (dfl != null) {
            var c = price.Location;
            if (queryRectangle.ContainsCoord(c) && dfl.IsPointCloseEnough(c)) {
            }
            else {
              continue;
            }
          }
          int x, y; 
          if (forceFloatingPointMathForceFor4096ScaleDDrawing) {
            _projection.CoordToScreenXY(price.Location, out x, out y);
          }
          else {
            var loc = price.Location;
            _projection.CoordToScreenXY(loc, out x, out y);
          }
          var pt = new SKPoint(x, y);
          var ranking = price.Ranking;
          // Ranking 0 and 1 get the "good" image, 2 gets "average", and 3 gets "bad".
          if (ranking <= 1) {
            _goodPrices.Add(new MapPrice { ScreenPosition = pt, Price = price });
          }
          else if (ranking == 2) {
            _mediumPrices.Add(new MapPrice { ScreenPosition = pt, Price = price });
          }
          else {
            _badPrices.Add(new MapPrice { ScreenPosition = pt, Price = price });
          }
        }
        #endregion
        // Enlarged layouts use the 16-point font, and the others use the 14-point font.
        this._isLarge = iFonts.IsLayoutEnlarged;
        // Font and tag sizes are recomputed only when the layout size changes.
        if (!_wasLarge.HasValue || _wasLarge.Value != _isLarge) {
          _wasLarge = _isLarge;
          _fnt = _isLarge ? _fntLg : _fntMd;
          _fnt.OutlineFillPaint.Color = SKColors.White;
          _fnt.OutlinePaint.Color = SKColors.Black;
          float olWidth = 2;
          // For the 16-point font this is 0.07 × (10 + 4) × 5 = 4.9 pixels; for 14 points it is
          // about 4.81.
          _fnt.OutlinePaint.StrokeWidth = 0.07f * (10 + (float)Math.Sqrt(_fnt.Size)) * (1 + 2 * olWidth);

          // Stored as half sizes and full sizes: 54×26 pixels when enlarged and 46×22 otherwise.
          // _DrawMapPrices centres the tag on the half height.
          _width2 = _isLarge ? 27 : 23;
          _width = 2 * _width2;
          _height2 = _isLarge ? 13 : 11;
          _height = 2 * _height2;
        }
        // Both paths reach _Render, which only adds a deferred action; the actual painting happens
        // when the map runs its deferred draws.
        if (this.IsGLEnabled) {
          AddRenderTask("FuelPrices", null, () => _Render(map));
        } else {
          _Render(map);
        }
      }

      /// <summary>
      /// The deferred lambda reads the group fields when it runs, not when it is added, so it draws
      /// whatever the last Render left in them. The timer event is ended even if drawing throws.
      /// </summary>
      private void _Render(Map map) {
        if (!map.QuickDrawMode) {
          map.DeferredDrawAction += () => {
            DebugTimer.StartEvent("FuelPrices");
            try {
              var g = map.ImageManager.BaseImageG;
              var gT = map.TransOverlayG;
              // Draws bad, then average, then good, so the better prices are painted on top when
              // they overlap.
              _DrawMapPrices(this._badPrices, _imgBadPrice, g, gT);
              _DrawMapPrices(this._mediumPrices, _imgAveragePrice, g, gT);
              _DrawMapPrices(this._goodPrices, _imgGoodPrice, g, gT);
            }
            catch (Exception ex) {
              Log.Error("DrawFuelPrices() - failed with exception: {0}", ex);
            }
            DebugTimer.EndEvent("FuelPrices");
            var fuelPriceCount = _badPrices.Count + _mediumPrices.Count + _goodPrices.Count;
            DebugTimer.SetEventResult("FuelPriceCOUNT", fuelPriceCount);
          };
        }
      }

      /// <summary>
      /// The images are static, so they are loaded once for all instances; only the good image is
      /// checked, so all three are assumed to load together.
      /// </summary>
      private void _LoadImages() {
        if (_imgGoodPrice != null) return;
        _imgGoodPrice = _LoadImage("Good");
        _imgAveragePrice = _LoadImage("Average");
        _imgBadPrice = _LoadImage("Bad");
      }

      /// <summary>
      /// Decodes the PNG as unpremultiplied, wraps it in an SKImage, and disposes the decoded
      /// bitmap once the SKImage is made.
      /// </summary>
      private SKImage _LoadImage(string name) {
        var img = Bitmap.SKDecode(Constants.ImagesDir + "FuelPrices/" + name + "Price.png", SKAlphaType.Unpremul);
        var r = SKImage.FromBitmap(img);
        img.Dispose();
        return r;
      }

      static SKImage _imgGoodPrice;
      static SKImage _imgAveragePrice;
      static SKImage _imgBadPrice;
      int _width2;
      int _width;
      int _height2;
      int _height;
      /// <summary>
      /// Set to the current tag size on every draw call, so other code can read the size of the
      /// last tags drawn.
      /// </summary>
      public static Size LastRectangleSize;


      /// <summary>
      /// Paints one color group. For each price it clears the tag area on the transparent overlay,
      /// draws the arrow, the tag image and the outlined price text on the base image.
      /// </summary>
      private void _DrawMapPrices(List<MapPrice> mapPrices, SKImage img, Graphics g, Graphics gT) {
        SKCanvas c1 = g.Canvas;
        SKCanvas cT = gT.Canvas;
        var hideArrow = AviationMap.Instance.QuickDrawMode;
        LastRectangleSize = new Size(_width, _height);
        // The arrow is light gray at night and black by day.
        iBrush arrowFillBrush = CurrentState.IsNightMode ? iBrushes.Gray_Light :  iBrushes.Black;
        SKPoint[] arrow = new SKPoint[4];
        foreach (var p in mapPrices) {
          var price = p;
          // The tag starts 12 pixels right of the airport and is centred vertically on it; the
          // arrow fills that gap.
          var x = (int)price.ScreenPosition.X + 12;
          var pt = new SKPoint(x, price.ScreenPosition.Y - _height2);

          var rect = iRect.Create(pt.X, pt.Y, _width, _height);
          var rectD = new Rectangle((int)pt.X, (int)pt.Y, _width, _height);
          if (!hideArrow) {
            gT.FillRectangle(iBrushes.DefaultTransparent, rect);
            // The arrow runs from 2 pixels right of the airport to the tag's left edge. For an
            // airport at (100, 200), the tip is at (102, 200) and the base runs from (112, 196) to
            // (112, 204). It is drawn filled, then outlined.
            var startPoint = new SKPoint((float)(price.ScreenPosition.X + 2), (float)(price.ScreenPosition.Y));
            arrow[0] = startPoint;
            arrow[1] = new SKPoint(x, price.ScreenPosition.Y - 4);
            arrow[2] = new SKPoint(x, price.ScreenPosition.Y + 4);
            arrow[3] = startPoint;
            _arrowFillPath.Reset();
            _arrowFillPath.AddPoly(arrow, false);
            c1.DrawPath(_arrowFillPath, arrowFillBrush.CurrentBrush.Paint);
            c1.DrawPath(_arrowFillPath, iPens.Lighter2Gray.Paint);
          }
          c1.DrawImage(img, rect, _imgPaint);
          // The text is inset 2 pixels from the tag's left edge.
          rectD.X += 2;
          rectD.Width -= 2;
          var fp = price.Price;
          var priceText = FBO.FuelPrice.FormatPrice(fp.Price);
          var c = CurrentState.IsNightMode ? iColors.Gray_Lighter : iColors.White;
          var yOff = _fnt.YOffset + 0.4f; // "x0.4 pixels" is a kludge, but keeps the skewing from happening when rendering is redone (as opposed to the screen toggled between screens).
          var yText = rectD.Y + yOff;
          // The black outline stroke is drawn first and the white fill second, so the fill sits on
          // top of the outline.
          c1.DrawText(priceText, rectD.X, yText, _fnt.OutlinePaint);
          c1.DrawText(priceText, rectD.X, yText, _fnt.OutlineFillPaint);
        }
      }

      #region MetaData
      /// <summary>
      /// Always true, so the map always asks this layer for click results.
      /// </summary>
      public bool HasMetaData {
        get {
          return true;
        }
      }
      #region GetMetaData(area)
      /// <summary>
      /// Searches the high-detail tree for the given area under the shared buffer's lock, which is
      /// held for at most 300 ms. Every price found becomes a result at its own location.
      /// </summary>
      public MetaDataResult.List GetMetaData(GeoRectangle area) {
        MetaDataResult.List results = new MetaDataResult.List(this);
        Lock.Execute(_itemsFoundInClickableLayer, "FuelPricesLayer.GetMetaData.Area", () => {
          MapData.Instance.HiRezData.Search(area, ref this._itemsFoundInClickableLayer);
          results.Layer = this;
          foreach (var item in _itemsFoundInClickableLayer) {
            MetaDataResult r = new MetaDataResult();
            r.Item = item;
            r.IntersectionPoint = item.Location;
            results.AddResult(r);
          }
        }, msecTimeout: 300);
        return results;
      }
      #endregion
      #region GetMetaData(dfl)
      /// <summary>
      /// Searches the high-detail tree along the line, then keeps only the prices within the
      /// calculator's scaled distance of the line.
      /// </summary>
      public MetaDataResult.List GetMetaData(MathUtil.DistanceFromLineCalculator dfl) {
        var lineCoord1 = dfl.LineStart;
        var lineCoord2 = dfl.LineEnd;
        MetaDataResult.List results = new MetaDataResult.List(this);
        Lock.Execute(_itemsFoundInClickableLayer, "ObstrLayer.GetMetaData.DFL", () => {
          MapData.Instance.HiRezData.Search(dfl, ref this._itemsFoundInClickableLayer);
          results.Layer = this;
          foreach (var item in _itemsFoundInClickableLayer) {
            var loc = item.Location;
            // Distance from the line y = A·x + C in scaled base units, with longitude as x and
            // latitude as y, compared as an absolute value against the scaled limit.
            long dflC = (long)(dfl.A * loc.Longitude.BaseUnits) - loc.Latitude.BaseUnits + dfl.C;
            // The sign only shows which side of the line the point lies on, so the absolute value
            // is taken before comparing it with the limit.
            if (dflC < 0) dflC = -dflC;
            if (dflC <= dfl.ScaledMaxUnitsFromLine) {
              MetaDataResult r = new MetaDataResult();
              r.Item = item;
              r.IntersectionPoint = loc;
              results.AddResult(r);
            }
          }
        }, msecTimeout: 300);
        return results;
      }
      #endregion
      #endregion

      /// <summary>
      /// One price together with the screen point where its airport was projected in Render;
      /// _DrawMapPrices places the tag and arrow relative to that point.
      /// </summary>
      struct MapPrice {
        public SKPoint ScreenPosition;
        public FBO.DisplayedPrice Price;
        public MapPrice(SKPoint pos, FBO.DisplayedPrice price) {
          ScreenPosition = pos;
          Price = price;
        }
      }

      private bool _flashAlertOn;
      #endregion
    }
  }
}
