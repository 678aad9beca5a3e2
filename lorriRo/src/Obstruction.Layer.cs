using System;
using System.Collections.Generic;
using lorriRo.Alerting;
using lorriRo.Data;
using lorriRo.Elevations;
using SkiaSharp;
using static lorriRo.ImageUtility;
using System.Drawing;
using lorriRo.SKExtensions;

namespace lorriRo
{
    public partial struct Obstruction
    {
        public enum IconSize : byte { Small, Medium, Large, Huge }

        public class Layer : Map.VectorLayer, AviationMap.IClickableLayer
        {
            // Show Vectors always in Night and for Sectionals.
            private const bool ShowSkiaObstructions = true;

            /// <summary>
            /// Indicates whether obstructions are drawn in vector-mode.  Not optimized (slow) but very cool imagery.
            /// </summary>
            public static bool IsVectorMode;

            /// <summary>
            /// Obstructions with a maximum MSL within this distance below the aircraft altitude are
            /// drawn as warnings.
            /// </summary>
            public static Altitude InformClearance = Altitude.FromFeet(500);

            #region Data Members
            
            /// <summary>
            /// public accessor for the Obstruction Database
            /// </summary>
            /// <value>The database.</value>
            public readonly Database Database;

            /// <summary>
            /// Represents the active data set.
            /// </summary>
            public lorriRo.Data.SectorTree<Obstruction> ActiveDataSet;

            /// <summary>
            /// Controls the detail level used
            /// </summary>
            public Database.DetailLevel CurrentDetailLevel = Database.DetailLevel.Lowest;

            /// <summary>
            /// Determines the minimum detail required.
            /// </summary>
            private static Database.DetailEntry[] s_DetailLevels = new Database.DetailEntry[]
                {
                    new Database.DetailEntry{ Level = Database.DetailLevel.Highest, MaxKScale = 10 },   // Detail ~ 3-4 miles viable
                    new Database.DetailEntry{ Level = Database.DetailLevel.High, MaxKScale = 50 },      // Detail ~ around 15-18 miles viable
                    new Database.DetailEntry{ Level = Database.DetailLevel.Med, MaxKScale = 100 },      // Detail ~ 30-40 miles viable
                    new Database.DetailEntry{ Level = Database.DetailLevel.Low, MaxKScale = 400 },      // Detail ~ 100-150 miles viable
                };

            /// <summary>
            /// Includes the highest-level-of-detail data.  Used when the user requests this information
            /// from the Map Aux. Menu.
            /// </summary>
            public readonly SectorTree<Obstruction> HighestDetailData;

            /// <summary>
            /// Indicates if this layer is currently disabled - used for launch failure preparedness.
            /// </summary>
            public bool IsDisabled;

            /// <summary>
            /// Set to force a re-query of the obstructions on the next render.
            /// </summary>
            public bool IsQueryDirty;

            /// <summary>
            /// A constant false, so _DoVisualQueries is only used when this is changed.
            /// </summary>
            private const bool VisualQueries = false;

            // Certain members must be updated on a per-render basis.
            private Altitude _planeAltitude;
            private Coordinate _planeLocation;

            /// <summary>
            /// Distinguishes in-flight mode
            /// </summary>
            private bool _wasInFlight = false;

            // Quick Draw, Inflight and regular versions
            private ImageUtility.PixelImage _quickImage, _quickImage_Big;
            /// <summary>
            /// These arrays are indexed by IconSize; Small is always promoted to Medium before use.
            /// </summary>
            private ImageUtility.PixelImage[] _normalImages;       // AGL between 100-500 feet
            private ImageUtility.PixelImage[] _warningOverlays;
            private ImageUtility.PixelImage[] _shortImages;          // AGL below 100 feet
            private ImageUtility.PixelImage[] _shortWarningOverlays;
            private ImageUtility.PixelImage[] _tallImages;           // AGL above 500 feet
            private ImageUtility.PixelImage[] _tallWarningOverlays;

            private Bitmap _BquickImage, _BquickImage_Big;
            private Bitmap _BnormalImage;       // AGL between 100-500 feet
            private Bitmap _BwarningOverlay;
            private Bitmap _BshortImage;          // AGL below 100 feet
            private Bitmap _BshortWarningOverlay;
            private Bitmap _BtallImage;           // AGL above 500 feet
            private Bitmap _BtallWarningOverlay;

            // This will define the data
            private GeoRectangle _lastQueryRectangle;

            // Draw primitives
            private Graphics _fillG;
            private MapProjection _projection;
            private string _imgBasePath = Constants.ImagesDir + "Obstructions/Obstruction_";
            private string _imgSuffix = "";
            private int _lastZoomLevel = -1;
            private Altitude _lowAltitudeThreshold = Altitude.Zero;

            // Keep track of renderable obstructions
            private List<Obstruction> _obstructionsInRenderedArea = new List<Obstruction>();
            private int _MapWidth = Constants.Width;
            private int _MapHeight = Constants.Height;
            private List<Point> _normalPositions = new List<Point>();

            private List<Point> _warningPositions = new List<Point>();
            private List<Point> _shortPositions = new List<Point>();

            private List<Point> _shortWarningPositions = new List<Point>();
            private List<Point> _tallPositions = new List<Point>();

            private List<Point> _tallWarningPositions = new List<Point>();
            private List<TextPoint> _textPoints = new List<TextPoint>();

            // Results of the clickable layer searches
            private List<Obstruction> _itemsFoundInClickableLayer = new List<Obstruction>();
            #endregion

            private struct TextPoint {
                public Point ScreenLoc;
                public Altitude MSL;
                public Altitude AGL;
            }

            internal Layer(
                iBrush fillBrushWarn,
                iBrush fillBrushCritical,
                int mapWidth,
                int mapHeight)
                : base(Map.VectorLayer.Type.Obstructions)
            {
                IsGLEnabled = true;
                try
                {
                    PixelImage.InitializeShapes();
                   
                    MeasureRenderTime = true;

                    // Instance is set before the loads that follow, so if one of them throws it
                    // still points at this partly built layer.
                    Instance = this;
                    _MapWidth = mapWidth;
                    _MapHeight = mapHeight;

                    Database = Database.Instance;

                    ActiveDataSet = Database.GetData(Database.DetailLevel.Lowest);

                    HighestDetailData = Database.HiRezData;

                    _LoadImages();

                    // Remaining non-size data
                    _quickImage = PixelImage.Load("ObstQuick");
                    _quickImage.CenterOnBottom();

                    _quickImage_Big = PixelImage.Load("ObstQuickBig");
                    _quickImage_Big.CenterOnBottom();

                     // If one of these loads throws, the catch disables the layer instead of
                     // leaving it half set up.
                     _normalImages = PixelImage.LoadArray("ObstNorm", 0);
                     _warningOverlays = PixelImage.LoadArray("ObstNormWarn");
                     _shortImages = PixelImage.LoadArray("ObstShort", 0);
                     _shortWarningOverlays = PixelImage.LoadArray("ObstShortWarn");
                     _tallImages = PixelImage.LoadArray("ObstTall", 0);
                     _tallWarningOverlays = PixelImage.LoadArray("ObstTallWarn");
                }
                catch (Exception e)
                {
                    IsDisabled = true;
                    Log.Error("Obstruction Layer Constructor failed: {0}", e);
                }
            }

            /// <summary>
            /// Finds the obstructions in the bounding rectangle around the given map location.
            /// </summary>
            /// <returns>The obstructions found.</returns>
            /// <param name="mapLocation">Map location.</param>
            public static List<Obstruction> FindObstructionsAtMapLocation(Coordinate mapLocation)
            {
                GeoRectangle area = CurrentState.AviationMap._map.FindBoundingRectangle(mapLocation);
                List<Obstruction> results = new List<Obstruction>();
                // Uses the same scale-based level as rendering so that clicks find the
                // obstructions that are drawn.
                var detailLevel = DetermineDetailLevel(CurrentState.AviationMap._map, 1.0);
                Obstruction.Database.Instance.GetData(detailLevel).Search(area, ref results);
                return results;
            }

            /// <summary>
            /// Loads the images for the current icon size and night mode.
            /// </summary>
            /// <returns>The images.</returns>
            private void _LoadImages()
            {
                var size = CurrentState.Settings.ObstructionIconSize;
                // No Small image folder is loaded; Small falls back to Medium here and in _Render.
                if (size == IconSize.Small)
                    size = IconSize.Medium;

                _lastIconSize = size;
                _wasNightMode = CurrentState.IsNightMode;

                _imgSuffix = (CurrentState.IsNightMode ? "Dk" : "");
                _imgBasePath = Constants.ImagesDir + "Obstructions/" + size.ToString() + "/Obstruction_";

                LoadImage("Short", ref _BquickImage);
                // The big quick image shares the short bitmap, so it is not a separate image.
                _BquickImage_Big = _BquickImage;

                LoadImage("Medium", ref _BnormalImage);
                LoadImage("Medium", ref _BwarningOverlay, true);

                LoadImage("Short", ref _BshortImage);
                LoadImage("Short", ref _BshortWarningOverlay, true);

                LoadImage("Tall", ref _BtallImage);
                LoadImage("Tall", ref _BtallWarningOverlay, true);
            }

            private void LoadImage(string name, ref Bitmap b, bool isAlert = false)
            {
                // Alert overlays use the "A" suffix and have no night variant.
                var suffix = isAlert ? ("A") : _imgSuffix;
                var path = _imgBasePath + name + suffix + ".png";
                b = Bitmaps.LoadFromFile(path);
            }

            private void _GenerateFiles()
            {
            }

            /// <summary>
            /// Called to determine the level of detail to use for the aircraft's current situation.
            /// </summary>
            /// <returns>The detail level.</returns>
            /// <param name="map">Map.</param>
            public static Database.DetailLevel DetermineDetailLevel(Map map)
            {
                return DetermineDetailLevel (map, 1.0);
            }

            public static Database.DetailLevel DetermineDetailLevel(Map map, double boost)
            {
                // Divides the scale by 1024; a scale of 51200 gives 50, which is not below 50, so
                // High is skipped and Med is chosen.
                int scale = map.MapInfo.Scale >> 10;
                Database.DetailLevel level = Database.DetailLevel.Lowest;
                for (int idx = 0; idx < s_DetailLevels.Length; ++idx)
                {
                    var detail = s_DetailLevels[idx];
                    if (scale < detail.MaxKScale)
                    {
                        level = detail.Level;
                        break;
                    }
                }

                // Scales of 400 or more fall through to Lowest; the boost argument is not used.
                return level;
            }

            /// <summary>
            /// Passed as a delegate to the search to cause dynamic filtering of the obstructions for the
            /// initial search, as well as the targeted short search near insertion.
            /// </summary>
            /// <returns>The obstructions.</returns>
            /// <param name="list">List.</param>
            private void _FilterObstructions(List<Obstruction> list)
            {
                // Determine the filter level
                var minFilter = CurrentState.Settings.FilterObstructions;
                
				// When the speed is 10 or greater, we filter to a 500 second wide swath
                if (CurrentState.Aircraft.Speed.Knots >= 10)
                {
                    // Example: at 120 knots the region is 60000 ft around the aircraft.
                    Distance maxDist = Distance.FromFeet(500 * CurrentState.Aircraft.Speed.Knots);

                    var slantedZoneRect = new GeoRectangle(CurrentState.Aircraft.Location, maxDist);
                    // Compared in encoded 20 ft steps, against a level 1200 ft below the aircraft.
                    int planeMSL = Obstruction.ConvertElevationToMSLEncoded(CurrentState.Aircraft.Altitude.Feet - 1200);
                    // Iterates backward so RemoveAt does not skip elements.
                    for (int idx = list.Count-1; idx >= 0; --idx)
                    {
                        var obstr = list[idx];
                        if( obstr.AglFt < minFilter )
                        {
                            // Short obstructions are kept only when they are both near the
                            // aircraft and reach within 1200 ft of its altitude.
                            if (!slantedZoneRect.ContainsCoord(obstr.Location) || obstr.MSL_Max_Encoded < planeMSL)
                            {
                                list.RemoveAt(idx);
                            }
                        }
                    }
                }
                else
                {
                    for (int idx = list.Count-1; idx >= 0; --idx)
                    {
                        var obstr = list[idx];
                        if( obstr.AglFt < minFilter ) list.RemoveAt(idx);
                    }
                }
            }

            /// <summary>
            /// Toggle, which controls whether obstructions are shown.  In Vector mode, we always display them.
            /// In regular map-mode, we don't display them until the zoom level is below 12 - unless we're
            /// in-flight - which modifies this behavior slightly.
            /// </summary>
            public static bool ShowObstructions { get; private set; }

            public static void UpdateShown()
            {
                var enabled = CurrentState.Settings.ShowObstructionsOnMap;
                
                if (!enabled)
                {
                    ShowObstructions = false;
                    return;
                }

                ShowObstructions = IsVectorMode || (CurrentState.AviationMap.ZoomLevel < 12);
                
                // When moving above 20 knots after taxi, obstructions are shown whatever the zoom
                // level.
                if (!ShowObstructions && FlightPhaseManager.Instance.CurrentPhase > FlightPhase.TaxiToRunway && lorriRo.Data.AircraftState.Current.Speed.Knots > 20)
                {
                    ShowObstructions = true; // always show when in-flight and moving above 20 kts.
                }
            }

            /// <summary>
            /// Gets the instance.
            /// </summary>
            /// <value>The instance.</value>
            public static Layer Instance { get; private set; }

            /// <summary>
            /// Renders the Obstruction layer
            /// </summary>
            /// <param name="map">Map.</param>
            public override void Render(Map map)
            {
                if (IsDisabled) return;

                bool isInFlight = FlightPhaseManager.Instance.CurrentPhase > FlightPhase.TaxiToRunway;

                UpdateShown(); 
                if (!ShowObstructions) return;

                // Disabled when zoomed out while a diagram or realview is showing
                if(map.MapInfo.ZoomLevel <= 5 && AviationMap.Instance.IsDiagramOrRealviewShowing) return;

                // Determine the search area, and the shortest search area (flight area) which will
                // be our default limiting area for rendering.
                int zoomLevel = map.MapInfo.ZoomLevel;
        
                // We don't requery the data in the following cases (often fast paths to conserve cycles).
                if (zoomLevel != _lastZoomLevel || _wasInFlight != isInFlight || IsQueryDirty)
                {
                    double boost = (isInFlight) ? 1 : 0.7;
                    var detailLevel = DetermineDetailLevel(map, boost);
                    // Only the active tree is flagged, so switching levels turns the previous one
                    // off first.
                    if (ActiveDataSet == null || detailLevel != CurrentDetailLevel)
                    {
                        if (ActiveDataSet != null)
                        {
                            ActiveDataSet.IsActive = false;
                        }

                        CurrentDetailLevel = detailLevel;
                        ActiveDataSet = Database.GetData(detailLevel);
                        ActiveDataSet.IsActive = true;
                    }
                }
				
                // Create the render rect which is clipped to the current map's bounds.
                var renderRect = map.MapInfo.GeoPoly.GeoMbr;
                
                GeoRectangle centeredMbr = renderRect;
                bool updateList = false;
					
				// Determine the LookAhead Interpolated point (the offset value for the center of the bounding region)
				// It scrolls along with the map and is only slightly further up.
				var planeLookAhead = AircraftState.Current.LookAhead;

				// The zone around the look ahead point grows with the speed.
				Coordinate1 speedBasedLatOfs = Coordinate1.FromMinutes(System.Math.Abs(AircraftState.Current.Speed.Knots) * 0.117);
				// Longitude degrees shrink with cos(latitude), so the offset is widened to keep
				// the region about square on the ground.
				Coordinate1 speedBasedLonOfs = Coordinate1.FromBaseUnits((int)(speedBasedLatOfs.BaseUnits / (planeLookAhead.Latitude.CosOf())));
				Coordinate speedBasedZoneOfs = new Coordinate (speedBasedLatOfs, speedBasedLonOfs);

				var minCoord = planeLookAhead - speedBasedZoneOfs;
				var maxCoord = planeLookAhead + speedBasedZoneOfs;

                centeredMbr = new GeoRectangle(minCoord, maxCoord);
                centeredMbr.CropTo(map.MapInfo.GeoPoly.GeoMbr);

                if (!map.QuickDrawMode)
                {
                    // Only re-query when these change, or if the list will otherwise be dirty
                    if ((!_lastQueryRectangle.Encloses(renderRect) || !(zoomLevel == _lastZoomLevel)) || updateList
                        || IsQueryDirty
                        || (Time.ApplicationTime > _latestTimeToRequery)
                    || CurrentState.Aircraft.Altitude.Feet < _lowAltitudeThreshold.Feet)
                    {
                        _latestTimeToRequery = Time.ApplicationTime + Time.FromSeconds(30);

                        // A descent of more than 150 ft below this threshold forces a new query,
                        // so low obstructions appear as the aircraft gets lower.
                        _lowAltitudeThreshold = Altitude.FromFeet(CurrentState.Aircraft.Altitude.Feet - 150);
                        IsQueryDirty = false;

                        // We will query slightly larger than actually rendered (buffer zone)
                        GeoRectangle scaledMbr = map.MapInfo.GeoPoly.GeoMbr;

                        // Compute the latitude and longitude differences (not all will use this).
                        var latDiff = Coordinate1.FromBaseUnits((scaledMbr.MaxCoordinate.Latitude.BaseUnits - scaledMbr.MinCoordinate.Latitude.BaseUnits) >> 5);
                        var lonDiff = Coordinate1.FromBaseUnits((scaledMbr.MaxCoordinate.Longitude.BaseUnits - scaledMbr.MinCoordinate.Longitude.BaseUnits) >> 5);

                        _lastQueryRectangle
                            = new GeoRectangle(
                            new Coordinate(renderRect.MinCoordinate.Latitude - latDiff, renderRect.MinCoordinate.Longitude - lonDiff),
                            new Coordinate(renderRect.MaxCoordinate.Latitude + latDiff, renderRect.MaxCoordinate.Longitude + lonDiff ));

                        // Apply the obstruction filter when enabled
                        if (CurrentState.Settings.FilterObstructions > 0)
                        {
                            ActiveDataSet.Filter = _FilterObstructions;
                        }
                        else
                        {
                            ActiveDataSet.Filter = null;
                        }

                        // See SectorTree<>.Search() and SectorTree<>.Pan()
                        ActiveDataSet.Search(_lastQueryRectangle, ref _obstructionsInRenderedArea);

                        // Marks the alert as not shown, so the worst report is added to the fresh
                        // list on the next render.
                        _wasWorstAlertShown = false;
                    }
                }

                // Record last detail level change.
                _lastZoomLevel = zoomLevel;
                _wasInFlight = isInFlight;
                // The position lists are cleared here and filled by _Render, so when rendering is
                // queued as a task they must not be touched between these two points.
                _normalPositions.Clear();
                _shortPositions.Clear();
                _tallPositions.Clear();
                _warningPositions.Clear();
                _shortWarningPositions.Clear();
                _tallWarningPositions.Clear();
                _textPoints.Clear();

                if(IsGLEnabled)
                    AddRenderTask("Obstructions",null, () =>  _Render(map, isInFlight, centeredMbr));
                else
                    _Render(map, isInFlight, centeredMbr);
            }

            private void _Render(Map map, 
                bool isInFlight, GeoRectangle centeredMbr)
            {
                _fillG = map.ImageManager.BaseImageG;
                _projection = map.Projection;

                // Determine filter thresholds
                _planeAltitude = map.MapInfo.Altitude;
                _planeLocation = map.MapInfo.GpsLocation;
                // Obstructions whose maximum MSL reaches this level are treated as immediate
                // warnings.
                Altitude warningAltitude = _planeAltitude - InformClearance;

                // Obstruction Alert
                var obstrAlert = ObstructionAlert.Instance;
                var obstrAlertActive = obstrAlert.Reports.Count > 0;
                var warningReport = obstrAlertActive ? obstrAlert.WorstReport : null;

                var worstLong = (warningReport != null) ? warningReport.Obstruction.Location.Longitude.BaseUnits : int.MinValue;
                Point warningScreenLoc = new Point(-100, -100);	// Send off screen

                bool hasFoundWarning = false;

                // Continue with corrective draw
                if (warningReport != null && !_wasWorstAlertShown)
                {
                    // Adds the worst alerted obstruction if the last render did not draw it, so
                    // its highlight can still be placed.
                    _obstructionsInRenderedArea.Add (warningReport.Obstruction);
                }
                int zoomLevel = map.MapInfo.ZoomLevel;
				
                int renderCount = (_obstructionsInRenderedArea != null)
                    ? _obstructionsInRenderedArea.Count : 0;

                // Labels are shown only at closer zooms or with few obstructions, to limit
                // clutter.
                bool showTallObstr =  (zoomLevel <= 12 && renderCount <= 25) ||  (renderCount <= 12 && zoomLevel <= 15) ||  zoomLevel <= 10;
				bool showShortObstr = (zoomLevel <= 10 && renderCount <= 12) ||  zoomLevel <= 8;

				PixelImage normImage, shortImage, tallImage;
				PixelImage warningImage = null;
				Bitmap normBitmap, shortBitmap, tallBitmap;

				var iconSize = CurrentState.Settings.ObstructionIconSize;
				if (iconSize == IconSize.Small) iconSize = IconSize.Medium;

				int ii = (int)iconSize;

				if (_lastIconSize != iconSize
				|| CurrentState.IsNightMode != _wasNightMode)
				{
					_LoadImages ();
				} 

                if (map.QuickDrawMode)
                {
                    normImage = shortImage = tallImage = (Constants.IsCompactLayout) 
                        ? _quickImage
                        : _quickImage_Big;

                    normBitmap = shortBitmap = tallBitmap = (Constants.IsCompactLayout) 
                        ? _BquickImage
                        : _BquickImage_Big;
                }
				else
				{
					// Initialize source images and offsets
					shortImage = _shortImages[ii];
					normImage = _normalImages[ii];
					tallImage = _tallImages[ii];
					shortBitmap = _BshortImage;
					normBitmap = _BnormalImage;
					tallBitmap = _BtallImage;
				}

				// The anchor is the bottom center of the icon, 2 px above the bottom edge, so the
				// base sits on the map point.
				var shortImageOfs = new iPoint(shortBitmap.Width >> 1, shortBitmap.Height - 2);
				var normImageOfs = new iPoint(normBitmap.Width >> 1, normBitmap.Height - 2);
				var tallImageOfs = new iPoint(tallBitmap.Width >> 1, tallBitmap.Height - 2);

				// Common parameters
				var fastMode = map.MapInfo.Scale > 12000;

				if (renderCount > 0)
                {
                    // Iterate over the located terrain Obstructions, inserting the appropriate images.
                    foreach (var obstruction in _obstructionsInRenderedArea)
                    {
                        var ob = obstruction;
						bool isImmediateWarning = isInFlight && (ob.MSL_Max >= warningAltitude);

                        // When in-flight, we only show immediate warnings inside the look ahead rectangle.
                        if (isImmediateWarning && !centeredMbr.ContainsCoord (ob.Location))
                              isImmediateWarning = false;

						int x, y;
						Point loc;

						// Place Obstruction
						if (fastMode) _projection.CoordToScreenXY (ob.Location, out x, out y);
						else {
							var trans = ob.Location;
                            _projection.CoordToScreenXY (trans, out x, out y);
						}

						loc = new Point (x, y);
						bool showBelowText = false;
						// The size class uses the upper AGL bound: tall is 500 ft or more, short
						// is below 100 ft.
						int aglFeet = ob.AGL_Max.Feet;
						bool showTall = aglFeet >= 500;
						bool showShort = aglFeet < 100;

						if (!showShort) {
							if (showTall) {
								if(showTallObstr || zoomLevel < 15) showBelowText = true;
								_tallPositions.Add(loc);
							}
							else {
								showBelowText = true;
								_normalPositions.Add(loc);
							}
						}

						if (isImmediateWarning)
						{
							if (showShort) {
								_shortPositions.Add(loc);
								_shortWarningPositions.Add (loc);
							}
							else if (showTall) {
								_tallWarningPositions.Add(loc);
							}
							else {
								_warningPositions.Add (loc);
							}

							// Longitude is compared first as a cheap filter before the full
							// location and MSL match.
							if (warningReport != null
								&& !hasFoundWarning
								&& ob.Location.Longitude.BaseUnits == worstLong
								&& ob.Location == warningReport.Obstruction.Location
								&& (ob.MSL.Feet == warningReport.Obstruction.MSL.Feet)) {
								hasFoundWarning = true;
								warningScreenLoc = loc;

								if (showTall) {
									warningImage = tallImage;
								}
								else if (showShort) {
									warningImage = shortImage;
								}
								else {
									warningImage = normImage;
								}
							}
						}


                        if (showBelowText && (showTall || showTallObstr))
                        {
							// Only add when it is of the exact correct type/size.
							var textPoint = new TextPoint() {
								ScreenLoc = loc,
								MSL = ob.MSL,
								AGL = ob.AGL
							};
							
							_textPoints.Add(textPoint);
                        }
                    }

                    // If the worst obstruction was not drawn this frame, it is added back on the
                    // next frame.
                    _wasWorstAlertShown = hasFoundWarning;
                }
					
				var canvas = map.ImageManager.BaseCanvas;

				{
					// May not be any rendered obstructions, thus this could be the size 0 path...
					try
					{
						var color = iColors.Blue_Dark.ToSK();
						if (CurrentState.IsNightMode) {							
							var show = (CurrentState.AviationMap.MapModeType == AviationMap.ModeType.Vector)
								|| CurrentState.AviationMap.IsNonGeorefPlatesMode;
							if (show) color = iColors.Blue_DarkPale.ToSK ();
						}
						
                        BlitImages(canvas, _normalPositions, normBitmap, color, normImageOfs);
                        BlitImages(canvas, _shortPositions, shortBitmap, color, shortImageOfs);
                        BlitImages(canvas, _tallPositions, tallBitmap, color, tallImageOfs);

						if (!map.QuickDrawMode)
						{
							var warningColor = SKColors.Red;
							BlitImages(canvas, _warningPositions, _BwarningOverlay, warningColor,  normImageOfs);
							BlitImages(canvas, _shortWarningPositions, _BshortWarningOverlay,  warningColor, shortImageOfs);
							BlitImages(canvas, _tallWarningPositions, _BtallWarningOverlay, warningColor,  tallImageOfs);
						}

						// Labels are skipped when there are 40 or more, to avoid clutter.
						if (!map.QuickDrawMode && _textPoints.Count > 0 && _textPoints.Count < 40)
						{
							if (AviationMap.Instance.MapModeType == AviationMap.ModeType.Vector || zoomLevel < 12)
							{
								bool isVFR = (AviationMap.Instance.MapModeType == AviationMap.ModeType.VFR);
							
								iColor backColor = (CurrentState.IsNightMode ? iColors.Blue_DarkPale 
									: iColors.Blue_Darker);

								iColor strokeColor = (CurrentState.IsNightMode ? iColors.Black : iColors.White);

								bool useExtraLargeText = iFonts.IsLayoutEnlarged || map.MapInfo.ZoomLevel < 12;
								bool useLargestText = (iFonts.IsLayoutEnlarged && map.MapInfo.ZoomLevel < 10 
									&& _textPoints.Count <= 15) || map.MapInfo.ZoomLevel < 9;

								iFont font = (useExtraLargeText)
									? (useLargestText) ? iFonts.Tahoma20 : iFonts.Tahoma18
									: iFonts.Tahoma16;

								iFont showAltFont = (useExtraLargeText)
									? (useLargestText) ? iFonts.Tahoma18 : iFonts.Tahoma16
									: iFonts.Tahoma16;

								int lowerAltTextOfs = (useExtraLargeText) ? 
									(useLargestText) ? 27 : 24
									: 22;

								bool useTextBorder = useLargestText | isVFR;

								var textCanvas = map.ImageManager.BaseCanvas;
								foreach (var screenObsrMsl in _textPoints)
								{
									var mslFeet = screenObsrMsl.MSL;
									var text = mslFeet.ToString();
									int halfSize = font.MeasureText(text).Width >> 1;

									var textLoc = screenObsrMsl.ScreenLoc;
									// Moves the text 2 px below the icon anchor.
									textLoc.Y += 2;

									if (useTextBorder)
									{
										iFont.Drawing.DrawTextOutlined(text, font, textCanvas, backColor, strokeColor, 
											textLoc.X - halfSize, textLoc.Y, 2);
									} else
										iFont.Drawing.DrawText (text, font, textCanvas, backColor, 
											(float)textLoc.X - halfSize, (float)textLoc.Y);

									if (showShortObstr)
									{
										
										textLoc.Y += lowerAltTextOfs;
										var lowerText = "(" + screenObsrMsl.AGL.Feet.ToString() + ")";

										halfSize = showAltFont.MeasureText(lowerText).Width >> 1;
										if (useTextBorder)
										{
											iFont.Drawing.DrawTextOutlined(lowerText, showAltFont, textCanvas, backColor, strokeColor, 
												textLoc.X - halfSize, textLoc.Y, 2, renderScale:1f);
										} else
											iFont.Drawing.DrawText (lowerText, showAltFont, textCanvas, backColor, 
												(float)textLoc.X - halfSize, (float)textLoc.Y);
									}
								}
							}
						}
					}
					catch (Exception e)
					{
						Log.Error ("RenderObstructions() - failed with exception: {0}", e);
						// It seems that in some cases when hooking or unhooking the system,
						// an exception will be generated by the GDI+ system.  In cases it has been hit after
						// populating the rendered obstructions. An exception  may be thrown by the
						// renderer attempting to insert images or numbers onto the blit canvas.
					}

					// The warning screen location with highlight will only exist
					// when the icons are shown.  Otherwise its indeterminate.
					if (warningScreenLoc.Y >= 0)
					{
						// Draw the highlight ellipse around the warning icon.
						var iconCenter = warningScreenLoc;
						// Ellipse width is about 5/4 of the icon width plus 4 px; for example a 20
						// px icon gives 29 px.
						int size = (16 + System.Math.Abs (warningImage.MaxPoint.X - warningImage.MinPoint.X) * 5) >> 2;
						int height = (16 + System.Math.Abs (warningImage.MaxPoint.Y - warningImage.MinPoint.Y) * 5) >> 2;
							
							
						// Raises the ellipse by a quarter of its height so it circles the icon
						// body above the anchor.
						int squashFactor = height >> 2;

						var ul = new System.Drawing.Point (0,0);
						ul = new Point (iconCenter.X - (size / 2), iconCenter.Y - (height / 2) - squashFactor);

						if (_flashAlertOn) {
							map.ImageManager.BaseImageG.DrawEllipse (_flashPensOuter[ii], new System.Drawing.Rectangle (ul.X, ul.Y, size, height));
							map.ImageManager.BaseImageG.DrawEllipse (_flashPensInner[ii], new System.Drawing.Rectangle (ul.X, ul.Y, size, height));
						} else {
							map.ImageManager.BaseImageG.DrawEllipse (_noFlashPensOuter[ii], new System.Drawing.Rectangle (ul.X, ul.Y, size, height));
							map.ImageManager.BaseImageG.DrawEllipse (_noFlashPensInner[ii], new System.Drawing.Rectangle (ul.X, ul.Y, size, height));
						}

						// The highlight switches between the flashing and steady pens every 1.2 s,
						// measured against the render clock.
						if (Time.ApplicationTime > _timeToToggleFlash) {
							_flashAlertOn = !_flashAlertOn;
							_timeToToggleFlash = Time.ApplicationTime + Time.FromMilliseconds (1200);
						}
					}
				}
            }

			// Highlighting flash controls
			bool _flashAlertOn = false;

            // Pens for the flashing alert highlight, indexed by icon size.
            iPen[] _flashPensInner = new iPen[]  { iPens.Black_Width2, iPens.Black_Width3, iPens.Black_Width3, iPens.Black_Width3 }; 
            /// <summary>
            /// These pen arrays are indexed by IconSize, the same ii index used in _Render.
            /// </summary>
            iPen[] _flashPensOuter = new iPen[] { iPens.Magenta_Width6, iPens.Magenta_Width8, iPens.Magenta_Width8, iPens.Magenta_Width8 };
            iPen[] _noFlashPensOuter = new iPen[]  { iPens.Black_Width4, iPens.Black_Width6, iPens.Black_Width6, iPens.Black_Width6 }; 
            iPen[] _noFlashPensInner = new iPen[]  { iPens.Magenta_Width3, iPens.Magenta_Width3, iPens.Magenta_Width3, iPens.Magenta_Width3 };

            int[] _ySizes = new int[] { 22, 34, 42, 60 };
            int[] _xSizes = new int[] { 22, 32, 36, 40 };

            bool _wasWorstAlertShown = true;
            Time _timeToToggleFlash = Time.Zero;
            Time _latestTimeToRequery = Time.Zero;
            private IconSize _lastIconSize = IconSize.Medium;
            private bool _wasNightMode;

            private void BlitImages(iSKCanvas canvas, List<Point> positions, 
				Bitmap localImage, 
				SKColor color,
				iPoint ofs)
            {
                int count = 0;
                foreach (var loc in positions)
                {
                    count++;
                    // Draw the local image onto the destination map
					canvas.DrawBitmap(localImage, loc.X - ofs.X, loc.Y - ofs.Y);
                }
            }

            /// <summary>
            /// Draws the last queried rectangle and the centered rectangle, for inspecting the queries.
            /// </summary>
            /// <param name="map">Map.</param>
            /// <param name="centeredMbr">Geographic Min-Max rectangle around the look ahead point.</param>
            private void _DoVisualQueries(Map map, 
                GeoRectangle centeredMbr)
            {
                var offG = IsVectorMode ? map.ImageManager.BaseImageG : map.TransOverlayG;

                // Display where the Obstruction handler thinks it has loaded from
                var lastLoad = _lastQueryRectangle;

                int ulx, uly, lrx, lry;
                Rectangle r;
                map.Projection.CoordToScreenXY(lastLoad.MinCoordinate, out ulx, out uly);
                map.Projection.CoordToScreenXY(lastLoad.MaxCoordinate, out lrx, out lry);
                // Screen Y grows downward, so the maximum coordinate supplies the top edge.
                r = new Rectangle(ulx, lry, (lrx - ulx), (uly - lry));
                offG.DrawRectangle(iPens.DarkMagenta_Width4.DayPen, r);

                // Display what we want loaded in Black
                lastLoad = centeredMbr;
                map.Projection.CoordToScreenXY(lastLoad.MinCoordinate, out ulx, out uly);
                map.Projection.CoordToScreenXY(lastLoad.MaxCoordinate, out lrx, out lry);
                r = new Rectangle(ulx, lry, (lrx - ulx), (uly - lry));
                offG.DrawRectangle(iPens.Black_Width6.DayPen, r);
            }

            // MetaDataLayer Implementation

            /// <summary>
            /// Reports true to imply that the layer involved can read meta-data from itself.
            /// </summary>
            /// <value><c>true</c> if this instance has meta data; otherwise, <c>false</c>.</value>
            public bool HasMetaData { get { return true; } }

            /// <summary>
            /// This method allows us to find MetaData in a referenced area.
            /// </summary>
            /// <returns>The meta data.</returns>
            /// <param name="area">Area.</param>
            public MetaDataResult.List GetMetaData(GeoRectangle area)
            {
                MetaDataResult.List results = new MetaDataResult.List(this);
                // Locks the shared result list because both GetMetaData overloads reuse it; waits
                // up to 300 ms.
                Lock.Execute (_itemsFoundInClickableLayer, "ObstrLayer.GetMetaData.Area", () =>
                {
                    // Uses the highest-detail tree so clicks find every obstruction, including
                    // ones filtered from the display.
                    HighestDetailData.Search(area, ref _itemsFoundInClickableLayer);
    
                    results.Layer = this;
                    foreach (var item in _itemsFoundInClickableLayer)
                    {
                        MetaDataResult result = new MetaDataResult();
                        result.Item = item;
                        result.IntersectionPoint = item.Location;

                        results.AddResult(result);
                    }
                }, 300);
                return results;
            }


            /// <summary>
            /// Gets the meta data.
            /// </summary>
            /// <returns>The meta data.</returns>
            /// <param name="dfl">Dfl.</param>
            public MetaDataResult.List GetMetaData(MathUtil.DistanceFromLineCalculator dfl)
            {
                MetaDataResult.List results = new MetaDataResult.List(this);
                Lock.Execute (_itemsFoundInClickableLayer, "ObstrLayer.GetMetaData.DFL", () =>
                {
                    HighestDetailData.Search(dfl, ref _itemsFoundInClickableLayer);

                    results.Layer = this;
                    foreach (var item in _itemsFoundInClickableLayer)
                    {
                        var itemCoord = item.Location;

                        // Computes the line distance |A*x - y + C| in base units, with no
                        // normalization.
                        long dist = (long)(dfl.A * itemCoord.Longitude.BaseUnits) - itemCoord.Latitude.BaseUnits + dfl.C;
                        if (dist < 0) dist = -dist;

                        if (dist > dfl.ScaledMaxUnitsFromLine) continue;

                        MetaDataResult result = new MetaDataResult();
                        result.Item = item;
                        result.IntersectionPoint = itemCoord;

                        results.AddResult(result);
                    }
                }, 300);
                return results;
            }
        }
    }
}
