/*
 * Finds the airport nearest the map centre, loads a georeferenced airport image for it and draws
 * that image scaled and rotated under the map, with runway outlines and pattern indicators on top.
 * Render picks the airport, _PrepareRenderImage queues an asynchronous load whose action runs
 * _2PrepareRenderImage, and that fetches pixels through GetRealviewImage, BitmapCache2.BitmapGet
 * and LoadBitmapFromCondoFile. Freshly loaded images are edited in place by PrepareImage before
 * they are drawn by _RenderImage, either as a GL render task or directly. State shared between
 * calls includes the static BitmapCache, the last requested and last completed airport codes
 * guarded by Lock, and a static flag that the map-data update event sets to force a reload.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using lorriRo.SKExtensions;
using static lorriRo.NavDB;
using SkiaSharp;

namespace lorriRo.MapLayers
{
  public class ImageLayer : Map.VectorLayer
  {
    /// <summary>
    /// Setting IsGLEnabled makes _Render queue drawing as a render task instead of drawing inline.
    /// Each construction overwrites the static Instance, so IsInstanceRendering reports on the most
    /// recently built layer.
    /// </summary>
    public ImageLayer(Data.DataFile<Airport.Header, Airport.Details> airportsDB) :
      base(Map.VectorLayer.Type.AirportImages)
    {
      IsGLEnabled = true;
      Instance = this;
      _airportsDB = airportsDB;
    }

    public Airport.Header CurrentAirport
    {
      get { return _airportHeader; }
    }

    /// <summary>
    /// With a helicopter profile at zoom 7 or more in VFR mode the method returns before touching
    /// any state, so IsRendering keeps whatever value the previous frame left.
    /// </summary>
    public override void Render(Map map)
    {
      // zoom level = 7 around offshore platforms, and PPG shows NEXRAD cursed and weird things
      if (AircraftProfile.IsCurrentHelo && map.MapInfo.ZoomLevel >= 7 && AviationMap.Instance.Mode.ModeType == AviationMap.ModeType.VFR)
        return;

      // The current details and IsRendering are passed along with the request; _airport is
      // replaced only when a different header comes back, so its details are reused while the same
      // airport stays nearest.
      Airport.Header closestToCenter = map.GetAirportClosestToCenter(_airport, IsRendering);
      if (closestToCenter != _airportHeader)
      {
        _airportHeader = closestToCenter;
        _airport = closestToCenter.MoreInfo;
      }

      if (_airportHeader.IsValid)
      {
        _Render(map);
      }
      else
      {
        // Clearing the flag here makes IsInstanceRendering report false while no valid airport is
        // near the centre.
        IsRendering = false;
      }
    }

    private void _Render(Map map)
    {
      // The image is used when its real diameter beats the map's minimum, or at any zoom below 8
      // whatever its size.
      _isImageCloseEnough = _airport.RealviewImageDiameter.Value.Feet > map.MapInfo.MinimumAirportImageDiameterToShow.Feet ||
        map.MapInfo.ZoomLevel < 8;

      // Deferred labels are drawn after the image only in a band of eight zoom levels ending at
      // AirportLayer.DeferredLabelsZoomLevel; for example, if that level were 10, zooms 3 through
      // 10 qualify, unless quick draw mode is on.
      bool drawDeferred = map.MapInfo.ZoomLevel <= AirportLayer.DeferredLabelsZoomLevel &&
                          map.MapInfo.ZoomLevel >= (AirportLayer.DeferredLabelsZoomLevel - 7) &&
                          !map.QuickDrawMode;

      if (_isImageCloseEnough)
      {
        // The first call for a new airport always returns false because loading is queued; drawing
        // begins on a later frame once that load has finished.
        if (_PrepareRenderImage(map, _airportHeader, _airport))
        {
          if (IsGLEnabled)
          {
            // The lambda captures map, _airport and drawDeferred as they are now, and the task
            // runs later than this call.
            AddRenderTask("AirportImage", null, () => _RenderImage(map, _airport, drawDeferred));
          }
          else
          {
            _RenderImage(map, _airport, drawDeferred);
          }
        }
      }
      else if (IsRendering)
      {
        // Only the backing flag changes here; the getter also folds in Enabled and
        // EarliestTimeForNextRender.
        IsRendering = false;
      }
    }

    public static bool IsInstanceRendering
    {
      get { return Instance != null && Instance.IsRendering;}
    }

    public bool IsRendering
    {
      get
      {
        // True only when the layer is enabled, application time has passed the shared
        // EarliestTimeForNextRender, and the last prepare left an image with pixels. The setter
        // writes just the backing flag.
        return Enabled &&
               Time.ApplicationTime > EarliestTimeForNextRender && _isRendering;
      }
      private set
      {
        if (value != _isRendering)
        {
          _isRendering = value;
        }
      }
    }//--------------------------------------------------------------------

    /// <summary>
    /// Treats the first pixel as the background sample and returns at once when it is already
    /// TransparentColor. Otherwise every pixel equal to badTransparentColor becomes
    /// TransparentColor. If fewer than 4000 pixels changed and the first pixel differs from the
    /// given color, a second pass clears every pixel matching the first pixel instead; for example,
    /// if the given color appears nowhere, all pixels sharing the corner's color are cleared. Both
    /// passes walk Width*Height consecutive 32-bit words from pBits.
    /// </summary>
    public static unsafe void FixTransparentColor(Bitmaps.BitbankRef img, uint badTransparentColor)
    {
      uint* ptr = (uint*)img.pBits;
      uint color = *ptr;
      if (color == TransparentColor)
      {
        return;
      }

      uint origColor = color;
      int pixelCount = img.Width * img.Height;
      int countFixed = 0;
      for (int i = 0; i < pixelCount; i++)
      {
        color = *ptr;
        if (color == badTransparentColor)
        {
          countFixed++;
          *ptr = TransparentColor;
        }
        ptr++;
      }

      // Only the second pass's branch logs both counts; the other branch logs whenever the first
      // pass ran, including runs that cleared 4000 or more pixels.
      if (countFixed < 4000 && origColor != badTransparentColor)
      {
        // try again - maybe its reversed
        uint saveBadColor = badTransparentColor;
        badTransparentColor = origColor;

        ptr = (uint*)img.pBits;
        int countFixed2 = 0;
        for (int i = 0; i < pixelCount; i++)
        {
          color = *ptr;
          if (color == badTransparentColor)
          {
            countFixed2++;
            *ptr = TransparentColor;
          }
          ptr++;
        }

        Log.WarnLimited("ImageLayer.FixTransparentColor() - Retry: {0} => {1}, {2} : {3}",
                        saveBadColor.ToString("X"), origColor.ToString("X"), countFixed, countFixed2);
      }
      else
      {
        Log.WarnLimited("ImageLayer.FixTransparentColor(): {0} != {1}, {2}",
                        origColor.ToString("X"), TransparentColor.ToString("X"), countFixed);
      }
    }

    /// <summary>
    /// Acts only when the first pixel is exactly the fixed value checked here, then clears every
    /// pixel of that value. A first pixel that is neither that value nor already transparent is
    /// logged and left alone.
    /// </summary>
    private static unsafe void _FixTransparentColor_Night(Bitmaps.BitbankRef img)
    {
      uint* ptr = (uint*)img.pBits;
      uint color = *ptr;

      if (color != 0xFF7F007F)
      {
        if (color != TransparentColor)
        {
          Log.WarnLimited("ImageLayer._FixTransparentColor_Night() - not fixing: {0} != {1}",
                          color.ToString("X"), TransparentColor.ToString("X"));
        }
        return;
      }

      int pixelCount = img.Width * img.Height;
      for (int i = 0; i < pixelCount; i++)
      {
        color = *ptr;
        if (color == 0xFF7F007F)
        {
          *ptr = TransparentColor;
        }
        ptr++;
      }
    }

    /// <summary>
    /// Resolves the condo file with streaming allowed, takes the bitmap from the cache under a key
    /// that includes a darken factor of 50 in night mode and 0 otherwise, and edits only freshly
    /// loaded images with pixels, so cached ones are never processed twice. The image centre and
    /// meters per pixel come from the stored filename, and imgScale is cos(lat) times meters per
    /// pixel; for example, 1.0 m/pixel at 1.047 rad gives about 0.5. With no condo file or no
    /// details it returns BitbankRef.Null with zero scales, and imgCoordCenter keeps its old value.
    /// </summary>
    public static Bitmaps.BitbankRef GetRealviewImage(Airport.Header airportHeader, Airport.Details airport, uint transparentColor,
                                                      BitmapCache2 bitmapCache, ref Coordinate imgCoordCenter, ref double imgScale,
                                                      ref CondoFile cf,
                                                      out double metersPerPixel, out bool isFromCache)
    {
      cf = GetCondoFile(airportHeader, bitmapCache, true);
      isFromCache = false;

      Bitmaps.BitbankRef bb;
      if (cf != null && airport != null)
      {
        int darkenFactor = CurrentState.IsNightMode ? 50 : 0;

        string filenamePart;
        // The lower-cased code plus an underscore is the filename prefix that the condo lookup
        // matches; the full matched filename comes back through filenamePart.
        var bitmapItem = bitmapCache.BitmapGet(cf, (airport.AirportCode.ToLower() + "_"),
                                               ref isFromCache, darkenFactor, out filenamePart);
        bb = bitmapItem.BBitmap;

        bb.IsSrcImg = true;
        if (!isFromCache && bb.pBits != IntPtr.Zero)
        {
          bitmapCache.PrepareImage(bitmapItem, airport, transparentColor);
        }

        double LatR;
        double LonR;
        // A filename that does not fit the expected pattern decodes to 0,0, and the distance check
        // below then swaps in the airport location for any airport more than 12000 feet from that
        // point.
        DecodeLatLon(filenamePart, out LatR, out LonR, out metersPerPixel);
        imgCoordCenter = Coordinate.FromRadians(LatR, LonR);

        Distance error = Utilities.Geo.FindDistance(airport.Location, imgCoordCenter);
        // A decoded centre more than 12000 feet from the airport's own location is discarded in
        // favour of the airport location.
        if (error.Feet > 12000)
          imgCoordCenter = airport.Location;

        imgScale = Math.Cos(LatR) * metersPerPixel;
      }
      else
      {
        bb = Bitmaps.BitbankRef.Null;
        metersPerPixel = 0;
        imgScale = 0;
      }

      return bb;
    }

    /// <summary>
    /// Streaming completion callback. If the cache item's IsLoading flag was already cleared, the
    /// result is dropped. Otherwise the file is read into the shared s_Buffer2 and decoded into the
    /// cache item. A failed decode resubmits the same request for as long as IncrementTries allows,
    /// and a successful one clears IsLoading on the item.
    /// </summary>
    private static void _OnBitmapLoadedOnline(StreamingManager.DownloadRequest req)
    {
      var reqData = req.Data as RequestData;
      if (!reqData.IsLoading)
      {
        // forcibly completed - shutting down
        return;
      }

      // GetFile may replace s_Buffer2 through ref, so the decode must read from the field after
      // this call and not from any earlier reference to it.
      MemoryStream downloadedFile = reqData.CondoFile.GetFile(reqData.Path, ref s_Buffer2);

      bool success = false;
      var bitmapItem = reqData.CacheItem;
      if (!bitmapItem.IsLoaded)
      {
        bitmapItem.IsLoaded = bitmapItem.LoadBitmapFromBytes(s_Buffer2, ((int)downloadedFile.Length));
        success |= bitmapItem.IsLoaded;
      }

      if (!success)
      {
        if (req.IncrementTries())
        {
          StreamingManager.Instance.SubmitRequest(req, "RETRY-callback");
        }
      }
      else
      {
        reqData.IsLoading = false;
      }
    }//----------------------------------------------------------------

    // In this and all other uses of Buffer to return a MemoryStream, the expectation is that the MemoryStream
    // will be completely used (read) before this stack frame returns;

    private static MemoryStream _StreamFromFile(FileStream fs, int startPos, int length, ref byte[] buffer)
    {
      MemoryStream ms = null;
      if (startPos >= 0 && length > 0)
      {
        if (buffer == null)
        {
          buffer = new byte[200 * 1000 + 10000];
        }
        if (length > buffer.Length)
        {
          Log.Error("ImageLayer.GetSharedBuffer() - initial buffer wasn't large enough: {0} => {1}",
                    buffer.Length, length);
          buffer = new byte[length + 100];
        }

        fs.Seek(startPos, SeekOrigin.Begin);
        fs.Read(buffer, 0, length);

        ms = new MemoryStream(buffer);
      }

      return ms;
    }

    /// <summary>
    /// A repeat call for the code last requested only reports whether that request has completed,
    /// which is when _lastApt is valid. A new code clears _lastApt, records the request under Lock
    /// and queues the load. The completion marks _lastApt only if no newer request has replaced
    /// _lastReqApt; for example, after requests for A and then B, A's completion finds B recorded
    /// and leaves _lastApt null, so frames for B keep returning false until B's own load finishes.
    /// </summary>
    private bool _PrepareRenderImage(Map map, Airport.Header airportHeader, Airport.Details airport)
    {
      var lastApt = _lastApt;
      var lastReq = _lastReqApt;
      var apt = airportHeader.AirportCode;
      if ((string)apt == (string)lastReq)
      {
        IsRendering = lastApt.IsValid;
        return IsRendering;
      }

      // make another request
      lock (Lock)
      {
        _lastApt = StaticString.Null;
        _lastReqApt = apt;
      }
      Charts.Controller.SubmitLoadingAction(airportHeader, () =>
      {
        _2PrepareRenderImage(map, airportHeader, airport);

        lock (Lock)
        {
          if ((string)apt == (string)_lastReqApt)
            _lastApt = apt;
        }
      });

      return false;
    }

    /// <summary>
    /// Guards the pair _lastReqApt and _lastApt, which this method and its queued loading action
    /// both update.
    /// </summary>
    private readonly object Lock = new object();
    /// <summary>
    /// Reloads when nothing has been loaded yet, the airport code changed, night mode toggled, or
    /// map data was updated. After a load that produced no pixels, _nullImageTimeToRetry holds off
    /// a reload for 3 seconds. The result also sets IsRendering, which _2RenderImage checks again
    /// before drawing.
    /// </summary>
    private bool _2PrepareRenderImage(Map map, Airport.Header airportHeader, Airport.Details airport)
    {
      // reset cached image on error because the image might have changed on the server (i.e. downloaded again)
      if (_image != null && _image.pBits == IntPtr.Zero && Time.ApplicationTime > _nullImageTimeToRetry)
      {
        _lastRenderedAirport = null;
      }

      if (_lastRenderedAirport == null || airport.AirportCode != _lastRenderedAirport.AirportCode ||
          _wasNightMode != CurrentState.IsNightMode || s_WasMapDataUpdated)
      {
        // The flag is static, so the first layer to reload here consumes the update for every
        // instance.
        s_WasMapDataUpdated = false;
        _wasNightMode = CurrentState.IsNightMode;

        _lastRenderedAirport = airport;

        double metersPerPixel;
        bool isFromCache;
        _image = GetRealviewImage(airportHeader, airport, TransparentColor, BitmapCache,
                                  ref _imageCoordCenter, ref _imageScale, ref _condoFile,
                                  out metersPerPixel, out isFromCache);

        if (_image.pBits == IntPtr.Zero)
        {
          // Sets the earliest time at which the pixel-less image can be cleared and fetched again.
          _nullImageTimeToRetry = Time.ApplicationTime + Time.FromSeconds(3);
        }
        else
        {
          Log.Info("RealView Image Prepared: {0}, {1}x{2}, {3}",
                   airport.AirportCode, _image.Width, _image.Height, _condoFile?.CondoFilename?.Filename);
        }
      }

      IsRendering = _condoFile != null && _image.pBits != IntPtr.Zero;
      return IsRendering;
    }

    private void _RenderImage(Map map, Airport.Details airport, bool drawDeferred)
    {
      // The image is drawn first so that the deferred airport labels land on top of it.
      _2RenderImage(map, airport);
      if (drawDeferred)
        AirportLayer.DrawDeferredLabels(map);
    }

    private void _2RenderImage(Map map, Airport.Details airport)
    {
      // The check is repeated here because a queued GL task can run after the state has changed.
      if (IsRendering)
      {
        int sx, sy;
        map.Projection.CoordToScreenXY_Precise(_imageCoordCenter, out sx, out sy);

        // Scales the image from its own meters per pixel to the map's current ground resolution.
        double zoomAmt = GetZoomAmt(map);

        var imagePoint = new Point(sx, sy);
        var gMap = map.ImageManager.BaseImageG;

        var skImage = _image.GetSKImage();
        if (skImage == null)
          return;

        gMap.DrawImage(skImage, imagePoint.ToSK(), (float)map.MapInfo.Rotation.InRadiansF(),
                       (float)zoomAmt, 100);

        // draw runway outlines and pattern indicators
        foreach (AirportRunway rwy in airport.Runways)
        {
          // Runways without both ends are skipped. Each end uses its threshold when that is valid
          // and its location otherwise; a longitude of exactly 0 rad on either end, or any zoom
          // below 4, skips the runway.
          if (rwy.BaseEnd != null && rwy.ReciprocalEnd != null)
          {
            var baseEndPoint = rwy.BaseEnd.Threshold.IsValid ? rwy.BaseEnd.Threshold : rwy.BaseEnd.Location;
            var recipEndPoint = rwy.ReciprocalEnd.Threshold.IsValid ? rwy.ReciprocalEnd.Threshold : rwy.ReciprocalEnd.Location;
            if (baseEndPoint.Longitude.Radians != 0 && recipEndPoint.Longitude.Radians != 0 &&
               map.MapInfo.ZoomLevel >= 4)
            {
              Utilities.Geo.FindDistanceCourse(baseEndPoint, recipEndPoint, out Distance runwayLength, out Angle crs);
              // Estimated runways get no outline, but they still receive pattern indicators below.
              if (!rwy.IsRunwayEstimated)
              {
                // The rectangle's corners lie half a runway width to each side of both ends,
                // perpendicular to the course; a 150 ft wide runway puts each corner 75 ft off the
                // centreline. The fifth point repeats the first so DrawLines closes the shape.
                var poly = new Point[5];

                Distance halfWidth = Distance.FromFeet(rwy.Width.Feet / 2);
                Coordinate loc = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(baseEndPoint, halfWidth, crs.AddDegrees(90));

                int x;
                int y;
                map.Projection.CoordToScreenXY_Precise(loc, out x, out y);
                poly[0] = new Point(x, y);

                loc = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(baseEndPoint, halfWidth, crs.AddDegrees(-90));
                map.Projection.CoordToScreenXY_Precise(loc, out x, out y);
                poly[1] = new Point(x, y);

                loc = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(recipEndPoint, halfWidth, crs.AddDegrees(-90));
                map.Projection.CoordToScreenXY_Precise(loc, out x, out y);
                poly[2] = new Point(x, y);

                loc = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(recipEndPoint, halfWidth, crs.AddDegrees(90));
                map.Projection.CoordToScreenXY_Precise(loc, out x, out y);
                poly[3] = new Point(x, y);
                poly[4] = poly[0];

                map.ImageManager.BaseImageG.DrawLines(RunwayPen2, poly);
              }

              AirportDrawingLayer.DrawPatternIndicators(map, rwy, RunwayPen6, null);
            }
          }
        }
      }
    }

    /// <summary>
    /// Bright green two-pixel pen for runway outlines and a four-pixel dim red pen for pattern
    /// indicators.
    /// </summary>
    internal static iPen RunwayPen2 = new iPen(new iColor(Color.FromArgb(16, 247, 24), iColors.Green_Brighter2), 2);
    internal static iPen RunwayPen6 = new iPen(new iColor(iColors.Red_Dim, iColors.Red_Dim), 4);

    private static Bitmap s_warningTextImage;
    private static BitmapData s_warningTextData;
    /// <summary>
    /// Built once and then reused for all calls. The width is the measured text width rounded down
    /// to an even number plus 4, so 301 gives 304; the height adds 3. The text is drawn in black at
    /// 1,1 on white with a one-pixel black border.
    /// </summary>
    public static Bitmap GetWarningTextImage()
    {
      if (s_warningTextImage == null)
      {
        string text = "This airport has not been surveyed, this" + "\r\n" +
                      "   image based on estimated location";
        iFont font = iFonts.Tahoma14Bold;
        Size size = font.MeasureText(text);

        s_warningTextImage = new Bitmap(4 + (size.Width >> 1 << 1), size.Height + 3);

        Graphics gr = Graphics.FromImage(s_warningTextImage);
        gr.Clear(iColors.White);
        iFont.Drawing.DrawText(text, font, s_warningTextImage, iColors.Black, 1, 1);
        gr.DrawRectangle(iPens.Black, new Rectangle(0, 0, s_warningTextImage.Width - 1, s_warningTextImage.Height - 1));
      }
      return s_warningTextImage;
    }

    /// <summary>
    /// The index path is the images directory, then the state folder, then I_ plus the state and
    /// .six; state XX gives XX/I_XX.six. Returns null when Initialize fails for the given streaming
    /// setting.
    /// </summary>
    public static CondoFile.SearchableIndex2.IndexFile GetStreamedIndexFile(Airport.Header airport, bool allowStreaming)
    {
      string indexFilename = Constants.AptImagesDir + airport.State + "/" + "I_" + airport.State + ".six"; 
      var indexFile = CondoFile.SearchableIndex2.IndexFile.GetOrCreate(indexFilename);

      if (!indexFile.Initialize(allowStreaming))
      {
        return null;
      }

      return indexFile;
    }

    /// <summary>
    /// Uses the shared static cache with streaming allowed.
    /// </summary>
    public static CondoFile GetCondoFile(Airport.Header airport)
    {
      return GetCondoFile(airport.AirportCode, airport.State, BitmapCache, true);
    }

    public static CondoFile GetCondoFile(Airport.Header airport, bool allowStreaming)
    {
      return GetCondoFile(airport.AirportCode, airport.State, BitmapCache, allowStreaming);
    }

    public static CondoFile GetCondoFile(Airport.Header airport, BitmapCache2 BitmapCache, bool allowStreaming)
    {
      return GetCondoFile(airport.AirportCode, airport.State, BitmapCache, allowStreaming);
    }

    public static CondoFile GetCondoFile(string airportCode, string stateCode, BitmapCache2 BitmapCache, bool allowStreaming)
    {
      // A caller that passes no cache gets a fresh private BitmapCache2, so its condo file lookups
      // are not remembered in the shared cache.
      if (BitmapCache == null)
      {
        BitmapCache = new BitmapCache2(2500, 2500, 2);
      }

      if (String.IsNullOrEmpty(stateCode))
        stateCode = "XX";

      return BitmapCache.GetCondoFile(Constants.AptImagesDir, airportCode, stateCode, allowStreaming);
    }

    public static BitmapCache2 BitmapCache
    {
      // Created on first access with slots of 2500 by 2500 pixels and room for two cached images.
      get
      {
        if (s_BitmapCache == null)
        {
          s_BitmapCache = new BitmapCache2(2500, 2500, 2);
        }

        return s_BitmapCache;
      }
    }

    /// <summary>
    /// Places numSides vertices evenly on a circle of the given radius around the bitmap centre,
    /// repeats the first vertex to close the shape, and hands them to iSKCanvas.DrawPoints with the
    /// 20-pixel transparent pen. PrepareImage uses 8 sides and a radius of half the width plus 17,
    /// so a 500-pixel-wide image gets a radius of 267.
    /// </summary>
    private static void DrawPoly(Bitmaps.BitbankRef b, int numSides, int radius, uint color, int width)
    {
      int cx = b.Width / 2;
      int cy = b.Height / 2;

      var points = new List<SKPoint>();
      for (int i = 0; i < numSides; i++)
      {
        double x = cx + radius * Math.Cos(2.0 * Math.PI * i / numSides);
        double y = cy + radius * Math.Sin(2.0 * Math.PI * i / numSides);

        points.Add(new SKPoint((float)x, (float)y));
      }

      // close the polygon
      points.Add(points[0]);

      using (var canvas = new SKCanvas(b.GetSKBitmap()))
      {
        // strip out the alpha part
        var c = new iSKCanvas(canvas, false);
        // Src blend mode writes the pen's transparent color into the pixels instead of blending
        // over them; the mode remains set on the shared static pen afterwards.
        s_FatTransparentPen.CurrentPen.Paint.BlendMode = SKBlendMode.Src;
        iSKCanvas.DrawPoints(c, points.ToArray(), s_FatTransparentPen);
      }
    }

    /// <summary>
    /// Caches decoded images in a fixed number of memory blocks that a MemoryManager allocates
    /// once. Items are keyed by darken factor, condo filename and filename prefix, and the item
    /// with the smallest LastRenderFrame is evicted when every slot is full. Condo files are also
    /// cached by index prefix.
    /// </summary>
    public class BitmapCache2
    {
      public class BitmapCacheItem
      {
        public CondoFile CondoFile;
        public string FilenamePart;
        public Bitmaps.BitbankRef BBitmap;
        public SKBitmap SKBitmap;

        /// <summary>
        /// Stays -1 until BitmapGet assigns a memory block.
        /// </summary>
        public int BitmapBlockNum = -1;
        public bool IsLoaded;
        public bool IsLoading;
        /// <summary>
        /// Starts at the current map render count, so a new item ranks as recently used for
        /// eviction.
        /// </summary>
        public int LastRenderFrame = AviationMap.Instance.RenderGisMapCount;
        public string FilenameKey;
        public string FullFilename;
        public int DarkenFactor;

        public BitmapCacheItem(CondoFile condoFile, string filenamePart, string filenameKey, int darkenFactor, string fullFilename)
        {
          CondoFile = condoFile;
          FilenamePart = filenamePart;
          FilenameKey = filenameKey;
          DarkenFactor = darkenFactor;
          FullFilename = fullFilename;
          BBitmap = new Bitmaps.BitbankRef(new Bitmaps.Bitbank());
        }//--------------------------------------------------------------

        /// <summary>
        /// Decodes the JPEG directly into the memory BBitmap already points at. JpegDecode
        /// returning 0 is success, after which the size is recorded and the SKBitmap is
        /// reconfigured as premultiplied. On failure the old size fields are left untouched.
        /// </summary>
        public bool LoadBitmapFromBytes(byte[] _fileBytes, int dataLength)
        {
          int width = 0, height = 0, pitch = 0;
          if (ImageUtility.JpegDecode(_fileBytes, dataLength, BBitmap.pBits,
              ref width, ref height, ref pitch) == 0)
          {
            BBitmap.Width = width;
            BBitmap.Height = height;
            BBitmap.Pitch = pitch;
            SKBitmap = BBitmap.Bitbank.ConfigureSKBitmap(SKBitmap, SKAlphaType.Premul);
            return true;
          }

          Log.Warn("BitmapCache2.LoadBitmapCondoFile() - ImageUtility.JpegDecode() failed, but not sure why: {0}, {1}",
                   dataLength, BBitmap);
          return false;
        }
      }

      Dictionary<string, BitmapCacheItem> _loadedCache;

      int _maxCachedBitmaps;

      public Platform.MemoryManager _memoryManager;
      bool _pauseLoading;

      private byte[] _fileBytes;

      private static Bitmap s_LoadingBitmap;

      public object LockObject = new object();

      private Dictionary<string, CondoFile> _CondoFiles = new Dictionary<string, CondoFile>();

      /// <summary>
      /// Allocates the block store under LockObject with a timeout argument of 300. Each slot holds
      /// maxWidth*maxHeight*PixelFormatByteSize bytes, so at 4 bytes per pixel a 2500 by 2500 slot
      /// takes 25,000,000 bytes.
      /// </summary>
      public BitmapCache2(int maxWidth, int maxHeight, int maxCacheCount)
      {
        _maxCachedBitmaps = maxCacheCount;
        _loadedCache = new Dictionary<string, BitmapCacheItem>(_maxCachedBitmaps);

        lorriRo.Lock.Execute(LockObject, "BitmapCache2.Get", delegate
        {
          Log.Info("Creating BitmapCache2 MemoryManager: {0}, {1}, {2}, {3}",
                   Bitmaps.PixelFormatByteSize, maxWidth, maxHeight, _maxCachedBitmaps);

          // allocate block of fixed memory for bitmap caching
          _memoryManager = new Platform.MemoryManager((uint)(Bitmaps.PixelFormatByteSize * maxWidth * maxHeight), _maxCachedBitmaps);
        }, 300);
      }//------------------------------------------------------------------

      /// <summary>
      /// Does nothing until the cache holds _maxCachedBitmaps items. It then removes the item with
      /// the smallest LastRenderFrame, taking the first such item found when several tie, and
      /// returns it so its memory block can be reused.
      /// </summary>
      private BitmapCacheItem PurgeCache()
      {
        if (_loadedCache.Count >= _maxCachedBitmaps)
        {
          int oldest = int.MaxValue;
          BitmapCacheItem cacheItem = null;
          foreach (var cItem in _loadedCache.Values)
          {
            if (cItem.LastRenderFrame < oldest)
            {
              oldest = cItem.LastRenderFrame;
              cacheItem = cItem;
            }
          }

          return Remove(cacheItem);
        }

        return null;
      }

      private BitmapCacheItem Remove(BitmapCacheItem bci)
      {
        _loadedCache.Remove(bci.FilenameKey);
        return bci;
      }//---------------------------------------------------------------

      /// <summary>
      /// Runs under LockObject. A darken factor of 50, condo file a.cdo and prefix abc_ give the
      /// key 50a.cdoabc_. A hit returns the stored item and sets isCached to true. A miss evicts if
      /// the cache is full, takes the evicted item's block or else the block numbered by the
      /// current count, so blocks stay in 0..max-1, loads into it and sets isCached to false. Both
      /// paths refresh LastRenderFrame, and the incoming value of isCached is always overwritten.
      /// </summary>
      public BitmapCacheItem BitmapGet(CondoFile condoFile, string filenamePart,
                                       ref bool isCached, int darkenFactor, out string actualFilenamex)
      {
        BitmapCacheItem bitmapItem = null;
        bool cached = isCached;

        lorriRo.Lock.Execute(
          LockObject, "BitmapCache2.Get",
          delegate
          {
            string filenameKey = darkenFactor + condoFile.CondoFilename.Filename + filenamePart;
            string fullFilename;

            BitmapCacheItem cachedBci = null;
            if (_loadedCache.ContainsKey(filenameKey))
            {
              bitmapItem = _loadedCache[filenameKey];
              cached = true;
            }
            else
            {
              cachedBci = PurgeCache();

              bitmapItem = new BitmapCacheItem(condoFile, filenamePart, filenameKey,
                                               darkenFactor, "");

              if (cachedBci != null)
              {
                bitmapItem.BitmapBlockNum = cachedBci.BitmapBlockNum;
              }
              else
              {
                bitmapItem.BitmapBlockNum = _loadedCache.Count;
              }

              // The item is added before loading, so a load that yields no pixels still occupies a
              // slot, with IsLoaded false.
              _loadedCache.Add(filenameKey, bitmapItem);
              bitmapItem.BBitmap = LoadBitmapFromCondoFile(condoFile, filenamePart, bitmapItem.BitmapBlockNum, bitmapItem.DarkenFactor,
                                                           out fullFilename);
              bitmapItem.IsLoaded = bitmapItem.BBitmap.pBits != IntPtr.Zero;
              if (bitmapItem.IsLoaded)
              {
                bitmapItem.SKBitmap = bitmapItem.BBitmap.Bitbank.ConfigureSKBitmap(bitmapItem.SKBitmap, SKAlphaType.Premul);
              }
              bitmapItem.FullFilename = fullFilename;
              cached = false;
            }

            bitmapItem.LastRenderFrame = AviationMap.Instance.RenderGisMapCount;
          },
          300);

        actualFilenamex = bitmapItem.FullFilename;
        isCached = cached;

        return bitmapItem;
      }//---------------------------------------------------------------

      /// <summary>
      /// Edits the cached pixels in place: clears the fixed background color, erases an octagonal
      /// band with DrawPoly, and pastes the not-surveyed notice at the top centre when the airport
      /// has no runways or its first runway is estimated or lacks an end location. For example, a
      /// 500-pixel image with a 304-pixel notice places it at x = 98.
      /// </summary>
      public void PrepareImage(BitmapCacheItem bci, Airport.Details airport, uint transparentColor)
      {
        Bitmaps.BitbankRef img = bci.BBitmap;
        img.IsSrcImg = true;

        FixTransparentColor(img, 0xFFFF00FF);

        // draw black poly
        DrawPoly(img, 8, img.Width / 2 + 17, transparentColor, 20);

        // check for estimated runway ends (unsurveyed) and tell the user about it
        bool showNotSurvyedWarning = false;
        if (airport.Runways.Count == 0)
        {
          showNotSurvyedWarning = true;
        }
        else
        {
          // Only the first runway decides whether the notice is shown.
          AirportRunway rwy = airport.Runways[0];
          if (rwy.IsRunwayEstimated || rwy.ReciprocalEnd == null || rwy.ReciprocalEnd.Location == Coordinate.Null
                || rwy.BaseEnd == null || rwy.BaseEnd.Location == Coordinate.Null)
          {
            showNotSurvyedWarning = true;
          }
        }

        if (showNotSurvyedWarning)
        {
          Bitmap warningImage = GetWarningTextImage();
          new SKCanvas(bci.SKBitmap).DrawBitmap(warningImage._sbitmap, new SKPoint(img.Width / 2 - warningImage.Width / 2, 0), null);
        }

        double LatR, LonR, metersPerPixel;
        DecodeLatLon(bci.FilenamePart, out LatR, out LonR, out metersPerPixel);
        var _imageCoordCenter = Coordinate.FromRadians(LatR, LonR);

        Distance error = Utilities.Geo.FindDistance(airport.Location, _imageCoordCenter);
        if (error.Feet > 12000)
          _imageCoordCenter = airport.Location;

        double _imageScale = Math.Cos(LatR) * metersPerPixel;             
      }

      /// <summary>
      /// Reads through a shared buffer of 1 MiB created on first use and decodes into the memory
      /// block for bitmapBlockNum. When the condo file is not loaded, the placeholder image is
      /// copied into the block instead; null is returned when no entry matches the prefix, and any
      /// exception during that copy is swallowed. A JPEG decode failure leaves the size and pixel
      /// fields unset. Any nonzero darkenFactor applies DarkenBitmap50; otherwise the factor's
      /// value only distinguishes cache keys.
      /// </summary>
      public Bitmaps.BitbankRef LoadBitmapFromCondoFile(CondoFile condoFile, string filenamePart, int bitmapBlockNum,
                                                        int darkenFactor, out string actualFilename)
      {
        if (_fileBytes == null)
        {
          _fileBytes = Utilities.AllocateBytes("BitmapCache2._fileBytes", 1L * 1024 * 1024);
        }//----------

        int length;
        int width = 0;
        int height = 0;
        int stride = 0;
        IntPtr memoryPtr = _memoryManager.GetBlockPointer(bitmapBlockNum);
        Bitmaps.BitbankRef bb = new Bitmaps.BitbankRef();

        // this is code for no decoding support
        if (!condoFile.IsLoaded)
        {
          actualFilename = condoFile.GetFirstFilename(filenamePart);
          if (actualFilename == null)
          {
            Log.Warn("LoadBitmapFromCondoFile() - failed to find entry:", filenamePart);
            return Bitmaps.BitbankRef.Null;
          }

          if (s_LoadingBitmap == null)
          {
            // Loaded once from the images directory and kept for every later placeholder copy.
            s_LoadingBitmap = new Bitmap(Constants.ImagesDir + "Loading_Image.png", true);
          }

          BitmapData data = null;
          Bitmap loadingBitmap = s_LoadingBitmap;
          try
          {
            // The copy length is computed from width, height and the bytes per pixel, while Pitch
            // is taken from the locked stride.
            int size = loadingBitmap.Height * loadingBitmap.Width * Bitmaps.PixelFormatByteSize;
            data = loadingBitmap.LockBits(new Rectangle(0, 0, loadingBitmap.Width, loadingBitmap.Height),
                                         ImageLockMode.ReadOnly,
                                         Bitmaps.PixelFormat);

            Platform.Instance.MemoryCopy(memoryPtr, data.Scan0, (uint)size);
            bb.Height = loadingBitmap.Height;
            bb.Width = loadingBitmap.Width;
            bb.BitsPerPixel = Bitmaps.PixelFormatBitSize;
            bb.pBits = memoryPtr;
            bb.Pitch = data.Stride;
          }
          catch (Exception)
          {
          }
          finally
          {
            if (data != null)
            {
              loadingBitmap.UnlockBits(data);
            }
          }

          return bb;
        }

        // GetFirstFile may enlarge _fileBytes through ref, and length gives the valid byte count
        // within it.
        if (!condoFile.GetFirstFile(filenamePart, out actualFilename, ref _fileBytes, out length))
        {
          Log.Warn("LoadBitmapFromCondoFile() - failed:", filenamePart);
          return Bitmaps.BitbankRef.Null;
        }

        if (ImageUtility.JpegDecode(
          _fileBytes, length, memoryPtr, ref width, ref height, ref stride) == 0)
        {
          bb.Width = width;
          bb.Height = height;
          bb.Pitch = stride;
          bb.BitsPerPixel = Bitmaps.PixelFormatBitSize;
          bb.pBits = memoryPtr;
        }
        else
        {
          Log.Warn("BitmapCache.LoadBitmapCondoFile() - ImageUtility.JpegDecode() failed, but not sure why: {0}, {1}, {2}, {3}",
                   filenamePart, actualFilename, memoryPtr, condoFile);
        }

        if (bb.pBits != IntPtr.Zero)
        {
          if (darkenFactor != 0)
            ImageUtility.DarkenBitmap50(bb.Bitbank);
        }

        return bb;
      }

      /// <summary>
      /// For airport ABC in state XX the keys are I_XX-ABC and I_XX. On a miss the airport-specific
      /// streamed file is tried first without streaming, then the state searchable index, then the
      /// airport-specific file with the caller's streaming setting; each result is stored under the
      /// key it was found by. Once a state file is cached, every airport in that state gets it
      /// without the airport-specific tries. Lookups that find nothing are not cached, so they
      /// repeat on the next call.
      /// </summary>
      public CondoFile GetCondoFile(string condofilePath, string airportCode, string stateCode, bool allowStreaming)
      {
        string indexPrefix = "I_" + stateCode;
        string indexPrefixAirport = indexPrefix + "-" + airportCode;

        CondoFile file = null;
        bool hasAirportKey = _CondoFiles.ContainsKey(indexPrefixAirport);
        bool hasStateCode = _CondoFiles.ContainsKey(indexPrefix);
        if (!hasAirportKey && !hasStateCode)
        {
          bool isModifiedDate;
          // try airport-specific first:
          file = Charts.AirportCharts.GetStreamedCondoFile(airportCode, stateCode, condofilePath, "I_",
                                             false, out isModifiedDate);

          if (file != null)
          {
            _CondoFiles.Add(indexPrefixAirport, file);
          }
          else
          {
            file = CondoFile.SearchableIndex.Create(condofilePath, indexPrefix);
            if (file != null)
            {
              _CondoFiles.Add(indexPrefix, file);
            }
            else
            {
              file = Charts.AirportCharts.GetStreamedCondoFile(airportCode, stateCode,
                                                 condofilePath, "I_",
                                                 allowStreaming, out isModifiedDate);

              if (file != null)
              {
                _CondoFiles.Add(indexPrefixAirport, file);
              }
            }
          }
        }
        else
        {
          if (hasAirportKey)
            _CondoFiles.TryGetValue(indexPrefixAirport, out file);
          else
          {
            indexPrefixAirport = indexPrefix;
            _CondoFiles.TryGetValue(indexPrefixAirport, out file);
          }

          // A cached entry whose file has disappeared from disk is dropped and null is returned,
          // so the next call searches again.
          if (!file.CondoFilename.FileExists())
          {
            _CondoFiles.Remove(indexPrefixAirport);
            file = null;
          }
        }

        return file;
      }//--------------------------------------------------------------

      /// <summary>
      /// Builds a 16 bits-per-pixel Bitbank by copying pitch*height bytes into the given memory
      /// block.
      /// </summary>
      private Bitmaps.Bitbank LoadBBBitmap(byte[] bitmapBytes, int width, int height, int pitch, int bitmapBlockNum)
      {
        var bb = new Bitmaps.Bitbank();
        bb.Width = width;
        bb.Height = height;
        bb.Pitch = pitch;
        bb.BitsPerPixel = 16;
        bb.pBits = _memoryManager.CopyToBlock(bitmapBytes, bitmapBlockNum, bb.Pitch * bb.Height);

        return bb;
      }

      /// <summary>
      /// Redraws the source into a bitmap of Bitmaps.PixelFormat, then copies its locked rows into
      /// the memory block. The converted bitmap is disposed afterwards, so the result points only
      /// at block memory.
      /// </summary>
      private Bitmaps.Bitbank LoadBBBitmap(string name, Bitmap newB, int bitmapBlockNum)
      {
        Bitmap converted = null;
        converted = Bitmaps.Create(name, newB.Width, newB.Height, Bitmaps.PixelFormat, false);

        using (Graphics g = Graphics.FromImage(converted))
        {
          g.DrawImage(newB, 0, 0, newB.Width, newB.Height, true);
          g.Flush();
        }

        var data = converted.LockBits(
          new Rectangle(0, 0, converted.Width, converted.Height), ImageLockMode.ReadOnly, Bitmaps.PixelFormat);

        var bb = new Bitmaps.Bitbank();
        bb.Width = converted.Width;
        bb.Height = converted.Height;
        bb.Pitch = data.Stride;
        bb.BitsPerPixel = 16;
        bb.pBits = _memoryManager.CopyToBlock(data.Scan0, bitmapBlockNum, bb.Pitch * bb.Height);

        converted.UnlockBits(data);
        converted.Dispose();

        return bb;
      }//---------------------------------------------------------------
    }

    /// <summary>
    /// Links a streaming request to its cache item. IsLoading reads and writes the item's own flag,
    /// so clearing either one clears both. CondoFile is assigned after construction, and ToString
    /// allows both it and CacheItem to be null.
    /// </summary>
    private class RequestData : StreamingManager.IIsLoading
    {
      public BitmapCache2.BitmapCacheItem CacheItem;
      public CondoFile.SearchableIndex2 CondoFile;

      public string Contents
      {
        get { return CacheItem?.FullFilename; }
      }

      public string Path { get; private set; }

      public bool IsLoading
      {
        get { return CacheItem.IsLoading; }
        set { CacheItem.IsLoading = value; }
      }

      public int Priority
      {
        get { return int.MaxValue; }
      }

      public RequestData(string path, BitmapCache2.BitmapCacheItem bci)
      {
        Path = path;
        CacheItem = bci;
      }

      public override string ToString()
      {
        return "DownloadReq[" + Path + ", " + CacheItem?.ToString() + ", " + CondoFile?.ToString() + "]";
      }
    }

    /// <summary>
    /// Expects a name of the form prefix_mpp_ followed by exactly 18 characters: nine for latitude
    /// and then nine for longitude. For example, abc_1.5_ plus 18 digits yields 1.5 meters per
    /// pixel. Any other shape yields 0, 0 and 1, but a non-numeric middle field throws from
    /// Double.Parse instead of falling back.
    /// </summary>
    private static void DecodeLatLon(string filename, out double CenterLatR, out double CenterLonR, out double metersPerPixel)
    {
      int first = filename.IndexOf("_");
      if (first > 0)
      {
        int second = filename.IndexOf("_", first + 1);
        if (second > 0)
        {
          metersPerPixel = Double.Parse(filename.Substring(first + 1, second - first - 1), CurrentState.Culture);
          if (((filename.Length - second)) == 19)
          {
            CenterLatR = DecodeDegrees(filename.Substring(second + 1, 9));
            CenterLonR = DecodeDegrees(filename.Substring(second + 10, 9));
            return;
          }
        }
      }

      CenterLatR = 0;
      CenterLonR = 0;
      metersPerPixel = 1;
    }//--------------------------------------------------------------------

    /// <summary>
    /// A leading 0 makes the value negative, the second character is the only digit before the
    /// decimal point, and the rest follow it. So 012345678 gives -1.2345678 and 112345678 gives
    /// 1.2345678.
    /// </summary>
    static double DecodeDegrees(string p)
    {
      string degreesText = "";
      if (p.Substring(0, 1) == "0")
        degreesText = "-";

      degreesText += p.Substring(1, 1);
      degreesText += ".";
      degreesText += p.Substring(2);

      return Double.Parse(degreesText, CurrentState.Culture);
    }//----------------------------------------------------------------

    /// <summary>
    /// Measures the ground distance across 1000 screen pixels of the top row and compares it with
    /// the image's scale. For example, 1000 pixels spanning 2000 m with _imageScale 0.5 gives
    /// 1000*0.5/2000 = 0.25.
    /// </summary>
    private double GetZoomAmt(Map map)
    {
      Coordinate start = map.Projection.ScreenXYToCoord(0, 0);
      Coordinate end = map.Projection.ScreenXYToCoord(1000, 0);

      Distance dist = Distance.BetweenCoords(start, end);

      _mapScaleUsedForCalculation = map.MapInfo.Scale;

      _lastScale = 1000.0 * this._imageScale / dist.InMeters;

      return _lastScale;
    }

    private static BitmapCache2 s_BitmapCache;
    public bool UseTransparantLayer;
    private Data.DataFile<Airport.Header, Airport.Details> _airportsDB;

    private static bool s_WasMapDataUpdated;

    private Airport.Header _airportHeader;
    private Airport.Details _airport;
    private bool _isImageCloseEnough;
    private bool _blink;
    private Airport.Details _lastRenderedAirport;
    private CondoFile _condoFile;
    private Bitmaps.BitbankRef _image;
    private Coordinate _imageCoordCenter;
    private double _imageScale;
    /// <summary>
    /// Shared by all instances; IsRendering stays false until application time passes this value.
    /// </summary>
    public static Time EarliestTimeForNextRender;
    private bool _isRendering;
    /// <summary>
    /// All-zero ARGB, which is fully transparent, is what every pixel fix writes.
    /// </summary>
    private const UInt32 TransparentColor = 0x00000000;
    private Time _nullImageTimeToRetry;
    private bool _wasNightMode;

    private static List<StaticString> s_downloadWarnings = new List<StaticString>();
    /// <summary>
    /// Shared read buffer for streaming callbacks, grown by CondoFile.GetFile through ref.
    /// </summary>
    private static byte[] s_Buffer2;

    private Bitmaps.Bitbank _bbTarget;

    private Bitmap _targetReference;
    private int _mapScaleUsedForCalculation;
    private double _lastScale;

    /// <summary>
    /// The most recently requested airport code, compared by its string value in
    /// _PrepareRenderImage.
    /// </summary>
    private StaticString _lastReqApt;
    /// <summary>
    /// Set to the requested code once its load finishes, and null while a request is still pending.
    /// </summary>
    private StaticString _lastApt;

    /// <summary>
    /// Twenty-pixel transparent pen that DrawPoly switches to Src blending before erasing.
    /// </summary>
    private static iPen s_FatTransparentPen = new iPen(iColors.BlackTransparent, 20.0f);

    public static ImageLayer Instance { get; private set; }

    static ImageLayer()
    {
      // The static constructor subscribes once per process, and every update sets the flag that
      // makes the next _2PrepareRenderImage reload its image.
      lorriRo.Updating.Updater.MapDataUpdated += OnMapDataUpdated;
    }

    private static void OnMapDataUpdated()
    {
      s_WasMapDataUpdated = true;
    }
  }
}
