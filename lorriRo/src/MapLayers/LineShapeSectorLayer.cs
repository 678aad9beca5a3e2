/*
 * Draws vector map shapes from one of several detail-level shape databases, chosen by map scale,
 * and answers click and line queries against the active one. On each frame _Render picks a level,
 * using a small hysteresis band around the scale. It searches the active tree again only when the
 * padded query rectangle no longer covers the view or the data version changed. _2Render then
 * projects the visible shapes' points into per-part screen paths, and _Render merges those paths
 * per pen category under _pathsLock. _3Render and _4Render stroke and fill them, either inline or
 * as a queued GL render task. Static highlight fields are shared by every instance and make a
 * layer render and collect shapes whose IdName matches the highlighted name.
 */
using static lorriRo.MathUtil;
using lorriRo.Data;
using System.Collections.Generic;
using System;
using static lorriRo.Data.MetaDataResult;
using SKPath = SkiaSharp.SKPath;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using SkiaSharp;
using static lorriRo.ImageUtility;
using static lorriRo.Utilities;
using lorriRo;
using lorriRo.SKExtensions;

namespace lorriRo.MapLayers
{
	/// <summary>
	/// Instances come only from the Create overloads, because the constructor is private. Fields
	/// from _mergedPaths down to _lastParams carry state from one frame to the next.
	/// </summary>
	public class LineShapeSectorLayer : Map.VectorLayer, AviationMap.IClickableLayer
	{
		/// <summary>
		/// Called for a shape only after UseAlternateFillColor returned true for it. In _4Render
		/// the result colors that shape's fill, its line and, when outlining, its outline.
		/// </summary>
		public Func<GeoShape, Color565>    GetAlternateFillColor;
		public Func<GeoShape, bool>        UseAlternateFillColor;

		/// <summary>
		/// When true and an outline is being drawn, alternate-colored shapes get their main line
		/// stroked in the outline color instead of their alternate color.
		/// </summary>
		public bool DarkenAlternateOutlines;
		// - When true, this layer is for a type of airspace (e.g. SUA, TFR, SLC, RestrictedArea, etc.)
		//   Which can be on or off in the case of "SUA low"
		public bool IsSuaAirspace;

		/// <summary>
		/// Built lazily by GetBrushForShape and kept for the life of the layer.
		/// </summary>
		iBrush _alternateBrush;

		/// <summary>
		/// When set, _2Render asks the projection to treat a part as polygonal only if its first
		/// and last points differ.
		/// </summary>
		public bool IsPolygonal;
		/// <summary>
		/// Fill color taken from the first pen configuration; _4Render uses it for every fill that
		/// is not an alternate color.
		/// </summary>
		internal iBrush FillDrawBrush;
		public bool SynchFillBrushWithPen0 = true;

		/// <summary>
		/// One database per detail level, parallel to levelNames, or a single entry when Create is
		/// given a database.
		/// </summary>
		GeoShape.Database[] _sectorTrees;       // Highest resolution is index 0
		/// <summary>
		/// Compared with MapInfo.ScaleEquiv / 1000; the first entry at or above that value selects
		/// its index as the level.
		/// </summary>
		int[]      _detailLevelScaleThresholds;     // These values indicate the point at which level N+1 needs to be used
																									// (Will be one less than the _sectorTrees.Length)

		GeoShape.Database _activeSectorTree;
		/// <summary>
		/// Hysteresis band around the scale at the last level selection. The initial -1 values make
		/// the first render with a positive scale run the selection.
		/// </summary>
		int _lastScaleMin = -1;
		int _lastScaleMax = -1;

		public iColor OutlineColor;            // When not null, draw a thicker line in this color behind the main line
		/// <summary>
		/// Minimum stroke width in pixels at which the outline is drawn; when it is drawn, the main
		/// line on top is 3 pixels narrower.
		/// </summary>
		public int    OutlineThreshold = 5;

		int _circleZoomLevel              = -1;  // If above 20, then draw circles at this zoom level
		/// <summary>
		/// Used instead of _circleZoomLevel in quick-draw mode, and only when _circleZoomLevel is
		/// above 20.
		/// </summary>
		int _circleZoomLevelQuickDraw     = -1;
		/// <summary>
		/// DataSourceVersion of the active tree at the last search; a change forces a new search
		/// even if the view has not moved.
		/// </summary>
		int _lastDataVersion;
		// True if this layer is for water/land/island data
		public bool IsWaterLandLayer;
		/// <summary>
		/// Tag passed to AddRenderTask, built in the constructor from the layer type.
		/// </summary>
		string      GLReason;
		/// <summary>
		/// When true, a scale beyond the thresholds hides the layer instead of clamping to the
		/// coarsest level, but only if the thresholds are at least as many as the trees.
		/// </summary>
		public bool CullAboveHighestThreshold;

		/// <summary>
		/// Padded rectangle of the last tree search; while it encloses the view's bounding
		/// rectangle, the earlier results are reused.
		/// </summary>
		public  GeoRectangle     LastQueryRectangle;
		/// <summary>
		/// One merged path per pen configuration, indexed by shape CategoryID and rebuilt under
		/// _pathsLock.
		/// </summary>
		SKPath[]                 _mergedPaths;
		List<GeoShape>           _shapesInRenderedArea;
		/// <summary>
		/// _visibleLines holds the last search results. _visibleLines2 holds the shapes that have
		/// projected paths, one entry per part with a path, and feeds per-shape drawing.
		/// </summary>
		GeoShape.ShapeList       _visibleLines       = new GeoShape.ShapeList();
		GeoShape.ShapeList       _visibleLines2      = new GeoShape.ShapeList();
		/// <summary>
		/// Result of the previous _Render; a frame that drew nothing forces reprocessing on the
		/// next one.
		/// </summary>
		bool                     _wasVisibleLastFrame;
		bool                     _wasQuickDraw;
		/// <summary>
		/// Deadline after which lines are projected again even with an unchanged view; each
		/// reprocessing pushes it 7 to 10 seconds ahead.
		/// </summary>
		Time                     _latestTimeToProcessLines;
		/// <summary>
		/// Serialises the rebuild of _mergedPaths and _visibleLines2 in _Render against their use
		/// in _3Render.
		/// </summary>
		readonly object 				 _pathsLock = new object();

		/// <summary>
		/// Working pens and brush reused across frames. LinePen and OutlinePen are created on the
		/// first draw and only restyled afterwards.
		/// </summary>
		iBrush                   FillBrush;
		iPen                     LinePen;
		iPen                     OutlinePen;

		/// <summary>
		/// Ground meters per pixel at the last pen-width update. Starting at 1 makes the first
		/// _2Render recompute widths, unless a pixel is within 5% of one meter.
		/// </summary>
		float                    _pixelSizeMeters = 1;
		/// <summary>
		/// From this ZoomLevelEquiv upward in vector mode, strokes are 1 pixel wide, which also
		/// suppresses the outline whenever OutlineThreshold is above 1.
		/// </summary>
		public int               ZoomLevelForThinOutline = 22;
		/// <summary>
		/// Projection parameters at the last reprocessing, compared with the current view to decide
		/// whether to project again.
		/// </summary>
		private MapProjection._Fields.PreComputeParams _lastParams = MapProjection._Fields.PreComputeParams.Create();

		/// <summary>
		/// Static highlight state shared by all layers. While a name is set, layers of
		/// HighlightedAirspaceType stay enabled, and shapes whose IdName equals the name are
		/// collected for the current scale and center.
		/// </summary>
		static public string HighlightedAirspaceName;
		static public Map.VectorLayer.Type HighlightedAirspaceType;
		static public List<GeoShape> HighlightedShapes = new List<GeoShape>();
		static Time _timeToSwapSUA;
		/// <summary>
		/// Refreshed from settings at every _Render; zero turns off the low-altitude hiding in
		/// _2Render.
		/// </summary>
		static Altitude _suaLowAltThreshold;
		/// <summary>
		/// Source of the random 0 to 3 second spread added to the reprocessing deadline, so layers
		/// do not all expire on the same frame.
		/// </summary>
		static Random s_Random = new Random();
		/// <summary>
		/// While this is true, Render waits briefly before touching the shared highlight list.
		/// </summary>
		public static bool IsDrawingHighlightedShapesNow;
		public static Coordinate HighlightedCoord;
		public static int HighlightedScale;
		/// <summary>
		/// Takes the same lock that _2Render holds while adding shapes.
		/// </summary>
		static public void ClearHighlightedShapes()
		{
			lock (HighlightedShapes)
				HighlightedShapes.Clear();
		}

		/// <summary>
		/// Adds a shape at most once and projects every part before storing it, so the part paths
		/// exist when the list is drawn. Callers in this class hold the HighlightedShapes lock
		/// around this call.
		/// </summary>
		static public void AddHighlightedShape(GeoShape shape, MapProjection proj)
		{
			if ( HighlightedShapes.Contains(shape) )
				return;
			foreach ( GeoShape.Part part in shape.Parts )
			{
				// Build the springs for it so we don't have to do that along with processing highlighted shapes
				Map.Drawing.FastGeopointArraytoPointArray(part, proj, false);
			}
			HighlightedShapes.Add(shape);
		}

		/// <summary>
		/// Also reports true when a highlight name is set and this layer's type is the highlighted
		/// type, so a disabled layer still renders to collect highlighted shapes. The setter writes
		/// through only on a change.
		/// </summary>
		public override bool Enabled
		{
			get
			{
				if ( base.Enabled )
					return true;
				if ( HighlightedAirspaceName != null && HighlightedAirspaceType == LayerType )
					return true;
				return false;
			}
			set
			{
				if ( base.Enabled != value )
				{
					base.Enabled = value;
				}
			}
		}

		/// <summary>
		/// Transparent values include their shown bit: 0x03 is LinesShown plus 0x02, 0x0C is
		/// FillShown plus 0x08, and 0x0D is FillTransparent with LinesShown. The properties below
		/// use mask equality, so the transparent tests need both bits.
		/// </summary>
		[Flags]
		public enum ShadeMode : byte
		{
			None = 0,
			LinesShown = 0x01,
			LinesTransparent = 0x03,
			FillShown = 0x04,
			FillTransparent = 0x0C,
			ShadedOutlined = 0x0D
		}

		public ShadeMode DrawMode    { get; set; }

		internal iBrush Brush        { get; set; }

		/// <summary>
		/// Returns the layer brush unless the alternate-color callback selects this shape. The
		/// alternate brush is built from the color of the first shape that needs it and then
		/// returned for every later such shape.
		/// </summary>
		internal iBrush GetBrushForShape(GeoShape shape)
		{
			if ( UseAlternateFillColor != null && UseAlternateFillColor(shape) )
			{
				if ( _alternateBrush == null )
					_alternateBrush = iBrush.Create(GetAlternateFillColor(shape).ToColor());
				return _alternateBrush;
			}
			else
				return Brush;
		}

		/// <summary>
		/// Set in _Initialize to a lightened day color and a dimmer night color derived from Brush.
		/// </summary>
		internal iBrush WashedOutBrush { get; set; }

		public bool IsFillShapeMode
		{
			get { return (DrawMode & ShadeMode.FillShown) == ShadeMode.FillShown; }
		}

		public bool AreLinesShown
		{
			get { return (DrawMode & ShadeMode.LinesShown) == ShadeMode.LinesShown; }
		}

		public bool AreLinesTransparent
		{
			get { return (DrawMode & ShadeMode.LinesTransparent) == ShadeMode.LinesTransparent; }
		}

		public bool IsFillTransparent
		{
			get { return (DrawMode & ShadeMode.FillTransparent) == ShadeMode.FillTransparent; }
		}

		/// <summary>
		/// Circles are drawn only if fullDrawZoom is above 20; quickDrawZoom is used in place of it
		/// while the map is in quick-draw mode.
		/// </summary>
		public void SetCircleZoomLevel(int quickDrawZoom, int fullDrawZoom)
		{
			_circleZoomLevelQuickDraw = quickDrawZoom;
			_circleZoomLevel = fullDrawZoom;
		}

		/// <summary>
		/// Index 0 is the highest-detail level.
		/// </summary>
		public GeoShape.Database HiRezData
		{
			get { return _sectorTrees[0]; }
		}

		/// <summary>
		/// Needs at least two levels; a layer created from a single database has only index 0.
		/// </summary>
		public GeoShape.Database NextHiRezData
		{
			get { return _sectorTrees[1]; }
		}

		// *** Data Settings

		internal iPens.PenConfiguration[] DrawPenConfigurations { get; private set; }

		/// <summary>
		/// The single-pen overloads repeat the pen as two configurations, so shapes with CategoryID
		/// 0 or 1 both get a merged path and a pen.
		/// </summary>
		internal static LineShapeSectorLayer Create(Map.VectorLayer.Type layerType, string version, iPens.PenConfiguration pen, bool isTransparent,
																								bool usesNames, bool isFillShapeMode, SectorTreeSettings[] sectorTreeSettings, 
																								string basename, string[] levelNames, int[] scaleThresholds)
		{
			return Create(layerType, version, new iPens.PenConfiguration[] { pen, pen }, isTransparent, 
						usesNames, isFillShapeMode, sectorTreeSettings, basename, levelNames, scaleThresholds, GeoShape.ConstructorMethod, null);
		}

		internal static LineShapeSectorLayer Create(Map.VectorLayer.Type layerType, string version, iPens.PenConfiguration pen, bool isTransparent,
																								bool usesNames, bool isFillShapeMode, SectorTreeSettings[] sectorTreeSettings, 
																								string basename, string[] levelNames, int[] scaleThresholds, Func<GeoShape> constructor)
		{
			return Create(layerType, version, new iPens.PenConfiguration[] { pen, pen }, isTransparent, 
						usesNames, isFillShapeMode, sectorTreeSettings, basename, levelNames, scaleThresholds, constructor, null);
		}

		internal static LineShapeSectorLayer Create(Map.VectorLayer.Type layerType, string version, iPens.PenConfiguration[] pens, bool isTransparent,
								bool usesNames, bool isFillShapeMode, SectorTreeSettings[] sectorTreeSettings, 
								string basename, string[] levelNames, int[] scaleThresholds)
		{
			return Create(layerType, version, pens, isTransparent, usesNames, isFillShapeMode, sectorTreeSettings, 
						basename, levelNames, scaleThresholds, GeoShape.ConstructorMethod, null);
		}

		/// <summary>
		/// Builds and initialises a layer. An exception in _Initialize is logged and the partly
		/// built layer is still returned, which _Render detects by its null thresholds. A non-null
		/// database becomes the only level, and basename, levelNames and sectorTreeSettings are
		/// then not used.
		/// </summary>
		internal static LineShapeSectorLayer Create(Map.VectorLayer.Type layerType, string version, iPens.PenConfiguration[] pens, bool isTransparent,
								bool usesNames, bool isFillShapeMode, SectorTreeSettings[] sectorTreeSettings, 
								string basename, string[] levelNames, int[] scaleThresholds, Func<GeoShape> constructor, GeoShape.Database database)
		{
			LineShapeSectorLayer layer = new LineShapeSectorLayer(layerType);
			try
			{
				layer._Initialize(version, pens, isTransparent, usesNames, isFillShapeMode, sectorTreeSettings, basename, 
									levelNames, scaleThresholds, constructor, database);
			}
			catch(Exception ex)
			{
				Log.Error("LineShapeSectorLayer._Initialize() - failed with exception: {0}, {1}", layerType, ex);
			}

			return layer;
		}

		private LineShapeSectorLayer(Map.VectorLayer.Type layerType)
									  : base(layerType)
		{
			GLReason = "LSSL:" + layerType;
		}

		/// <summary>
		/// Sets shape type, draw mode, pens, brushes and detail-level databases. It must run before
		/// any render or query, since those index _sectorTrees and DrawPenConfigurations.
		/// </summary>
		private void _Initialize(string version, iPens.PenConfiguration[] pens, bool isTransparent, bool usesNames, bool isFillShapeMode, 
							SectorTreeSettings[] sectorTreeSettings, string basename, string[] levelNames, int[] scaleThresholds,
							Func<GeoShape> constructor, GeoShape.Database database)
		{
			Map.VectorLayer.Type thisType = LayerType;
			ShapeType = GeoShape.Type.Normal;
			// The delegate is compared by equality with the known constructor methods; an
			// unrecognised one keeps Normal and is logged.
			if ( constructor != GeoShape.ConstructorMethod )
			{
				if ( constructor == Airspace.ConstructorMethod )
					ShapeType = GeoShape.Type.Airspace;
				else if ( constructor == Airspace.TFR.ConstructorMethod )
					ShapeType = GeoShape.Type.TFR;
				else if ( constructor == Airspace.SUA.ConstructorMethod )
					ShapeType = GeoShape.Type.Sua;
				else if ( constructor == GeoShape.Hydro.ConstructorMethod )
					ShapeType = GeoShape.Type.Hydro;
				else
				{
					Log.Error("LineShapeSectorLayer() - created with unrecognized 'constructor': {0}, {1}", thisType, constructor);
				}
			}
			// Fill mode with transparency gives FillTransparent (0x0C), and without it FillShown.
			// Line mode gives LinesTransparent (0x03) or LinesShown.
			if ( isFillShapeMode )
			{
				if ( isTransparent )
					DrawMode = ShadeMode.FillTransparent;
				else
					DrawMode = ShadeMode.FillShown;
			}
			else if ( isTransparent )
				DrawMode = ShadeMode.LinesTransparent;
			else
				DrawMode = ShadeMode.LinesShown;

			// FillDrawBrush and Brush are separate brushes of the same first-pen color, so
			// restyling one leaves the other unchanged.
			FillDrawBrush = iBrush.Create(pens[0].Color);

			DrawPenConfigurations = pens;

			Brush = iBrush.Create(pens[0].Color);

			// One path per pen configuration keeps merged-path indices aligned with
			// DrawPenConfigurations.
			_mergedPaths = new SKPath[DrawPenConfigurations.Length];
			for ( int n = _mergedPaths.Length - 1; n >= 0; n-- )
				_mergedPaths[n] = new SKPath();

			var dayColor = Brush.DayBrush.Color;
			var nightColor = Brush.NightBrush.Color;

			// Day red and green become (c + 256) / 2, and blue reduces to the same form: (B * 8 +
			// 2048) >> 4 equals (B + 256) >> 1. Black gives 128 and 255 stays 255. Night uses >> 2
			// instead, so black gives 64 and 255 gives 127.
			System.Drawing.Color washedOutDay = System.Drawing.Color.FromArgb((dayColor.R + 256) >> 1, (dayColor.G + 256) >> 1, (dayColor.B * 8 + 2048) >> 4);
			System.Drawing.Color washedOutNight = System.Drawing.Color.FromArgb((nightColor.R + 256) >> 2, (nightColor.G + 256) >> 2, (nightColor.B * 8 + 2048) >> 5);
			WashedOutBrush = iBrush.Create(new iColor(washedOutDay, washedOutNight));

			if ( database != null )
			{
				_sectorTrees = new GeoShape.Database[1];
				_sectorTrees[0] = database;
			}
			else
			{
				_sectorTrees = new GeoShape.Database[levelNames.Length];
				for ( int n = 0; n < levelNames.Length; n++ )
				{
					// With basename "base", level "L0" and version "v2", the file is
					// "baseL0.v2.str"; an empty version gives "baseL0.str".
					string nameModifier = string.IsNullOrEmpty(version) ? "" : "." + version;
					string fileName = basename + levelNames[n] + nameModifier + ".str";
					// sectorTreeSettings is indexed in step with levelNames, so it must be at
					// least as long.
					_sectorTrees[n] = new GeoShape.Database(thisType + "_" + levelNames[n], fileName, usesNames, sectorTreeSettings[n].UseMemoryStream, constructor);
				}
			}

			// Rendering starts on the highest-detail level until the first scale selection runs.
			_activeSectorTree = _sectorTrees[0];

			_detailLevelScaleThresholds = scaleThresholds;

			OutlineColor = new iColor(iColors.Gray_Dark, iColors.Gray_Light);

			// Marks hydro, island-lake, river and island layers, which are drawn onto the overlay
			// when a second tile layer is present.
			IsWaterLandLayer = thisType == Map.VectorLayer.Type.Hydro || thisType == Map.VectorLayer.Type.IslandLakes ||
													thisType == Map.VectorLayer.Type.Rivers || thisType == Map.VectorLayer.Type.Islands;
		}

		//============================================================= SetActiveSectorTree ==========//

		private void SetActiveSectorTree(GeoShape.Database db)
		{
			_activeSectorTree = db;
		}

		//============================================================= SetFilter ========================//

		public void SetFilter(Action<List<GeoShape>> filterMethod)
		{
			// The filter is installed on every level, so switching levels keeps the same
			// filtering.
			foreach ( GeoShape.Database db in _sectorTrees )
				db.TreeData.Filter = filterMethod;
		}

		//============================================================= Render==========================//
		// Renders the line shapes in three steps:
		//  1. Query the active data tree for the shapes visible in the view port
		//  2. Prepare the points of those shapes for drawing
		//  3. Draw the prepared paths
		public override void Render(Map map)
		{
			// Waits at most about 70 ms, polling each millisecond, for another thread to finish
			// drawing highlighted shapes; after the timeout it renders anyway.
			if ( IsDrawingHighlightedShapesNow )
			{
				Time maxWaitTime = Time.ApplicationTime + Time.FromMilliseconds(70);	// Only wait a small amount of time

				// Another thread is drawing using the list of highlighted shapes
				while ( IsDrawingHighlightedShapesNow && Time.ApplicationTime < maxWaitTime )
				{
					ThreadSleep(1);
					Time.UpdateApplicationTime();
				}
			}
			_wasVisibleLastFrame = _Render(map);
		}

		/// <summary>
		/// Largest point total projected in one line-processing pass of _2Render, shared by all
		/// layers.
		/// </summary>
		public static int MaxPointCount = 0;
		static bool IsDrawingEnabled = true; // For debugging, disables all actual drawing of this layer so we can see what might be more important

		/// <summary>
		/// Returns true when drawing was issued this frame; that value feeds _wasVisibleLastFrame.
		/// </summary>
		private bool _Render(Map map)
		{
			// A layer whose initialisation did not finish has no detail levels to draw.
			if ( _detailLevelScaleThresholds == null )
				return false;
			// When SUA display is on, only the MET layer that matches the active source (ADS-B or
			// not) renders, and other SUA layers except TFRs are hidden. When it is off, both MET
			// layers are hidden.
			bool isMetSUALayer = LayerType == Map.VectorLayer.Type.AdsbMET || LayerType == Map.VectorLayer.Type.MET;
			// If any sua layers, figure out if this layer should be shown
			if ( MET.Suas.ShowOnMap )
			{
				if ( isMetSUALayer )	// Layer is AdsbMET or MET
				{
					if ( LayerType == Map.VectorLayer.Type.AdsbMET && !MET.ActiveSuas.IsAdsbSource )
						return false;
					else if ( LayerType == Map.VectorLayer.Type.MET && MET.ActiveSuas.IsAdsbSource )
						return false;
				}
				else if ( IsSuaAirspace && LayerType != Map.VectorLayer.Type.TFRs )			// For all other SUAs, TFRs need to be processed
					return false;
			}
			else if ( isMetSUALayer )
				return false;
			_suaLowAltThreshold = CurrentState.Settings.SUA_LowAltThreshold;
			// Scale is reduced to thousands, the unit used by the thresholds.
			int mapScalePixelsPerDegreeX1000 = map.MapInfo.ScaleEquiv / 1000;

			bool switchedDbs = mapScalePixelsPerDegreeX1000 < _lastScaleMin || mapScalePixelsPerDegreeX1000 > _lastScaleMax;
			// Set variables used for finding the correct database
			if ( switchedDbs )
			{
				// The band is plus or minus 1/32 of the scale: 64000 gives 62000 to 66000, so
				// small zoom changes do not rerun the level selection.
				int scaleAdjustment = mapScalePixelsPerDegreeX1000 >> 5;
				_lastScaleMin = mapScalePixelsPerDegreeX1000 - scaleAdjustment;
				_lastScaleMax = mapScalePixelsPerDegreeX1000 + scaleAdjustment;
			}

			// Figure out if we've changed levels
			if ( switchedDbs )
			{
				// With thresholds {100, 400} and three trees, a value of 250 picks level 1 and 500
				// falls through to 2. Starting at the thresholds' length means no match selects
				// the coarsest level.
				int newLayer = _detailLevelScaleThresholds.Length;

				// Find the correct detail level using the thresholds
				// (_detailLevelScaleThresholds == the degree value on the next-higher
				// detail level at which the higher detail level should be switched in)
				for ( int n = 0; n < _detailLevelScaleThresholds.Length; n++ )
				{
					if ( mapScalePixelsPerDegreeX1000 <= _detailLevelScaleThresholds[n] )
					{
						newLayer = n;
						break;
					}
				}

				// Not found
				if ( newLayer >= _sectorTrees.Length )
				{
					// Culling leaves _activeSectorTree null. Because the band was already updated,
					// later frames within the band also return false at the null check below.
					if ( CullAboveHighestThreshold )
					{
						// We've zoomed out too far
						_activeSectorTree = null;
						return false;
					}
					newLayer = _sectorTrees.Length - 1;
				}

				var newActiveDb = _sectorTrees[newLayer];
				// A corrupt tree is first disabled and re-enabled. If it is still corrupt, or is
				// not a SectorTree, the next coarser level is tried, and running out of levels
				// stops rendering.
				while ( newActiveDb.TreeData.IsCorrupt )
				{
					var sectorTree = newActiveDb.TreeData as SectorTree<GeoShape>;
					if ( sectorTree != null )
					{
						sectorTree.Disable();
						sectorTree.Enable();

						if ( !sectorTree.IsCorrupt )
							break;
					}

					++newLayer;
					if ( newLayer >= _sectorTrees.Length )
						break;

					newActiveDb = _sectorTrees[newLayer];
				}

				if ( newLayer >= _sectorTrees.Length )
					// *** We can't do anything
					return false;

				SetActiveSectorTree(newActiveDb);

				// Calc which have to be active
				foreach ( GeoShape.Database db in _sectorTrees )
				{
					// Only the selected database is marked active; every other level is
					// deactivated.
					bool shouldBeActive = (object)db == (object)_activeSectorTree;
					db.TreeData.IsActive = shouldBeActive;
				}
			}

			if ( _activeSectorTree == null )
			{
				// We've changed scales, so this map type shouldn't be drawn
				return false;
			}

			// Query the database for data for the current map area
			var geoPoly = map.MapInfo.GeoPoly;
			GeoRectangle envelope = geoPoly.GeoMbr;
			// A new search runs after a level switch, when the view's bounding rectangle leaves
			// the padded query area, or when the tree's data version changes. Otherwise the tree
			// is only told that the old area is still in use.
			if ( switchedDbs || !LastQueryRectangle.Encloses(envelope) || _lastDataVersion != _activeSectorTree.TreeData.DataSourceVersion )
			{
				// Enlarge it by a little bit so it'll work at least a little when we rotate it a little bit
				GeoRectangle mapdata = envelope;
				_lastDataVersion = _activeSectorTree.TreeData.DataSourceVersion;
				Coordinate size = mapdata.GetSize();
				// Each side is padded by 1/32 of the view size, so a view 3.2 degrees tall gains
				// 0.1 degree above and below.
				Coordinate1 latPad = Coordinate1.FromBaseUnits(size.Latitude.BaseUnits >> 5);
				Coordinate1 longPad = Coordinate1.FromBaseUnits(size.Longitude.BaseUnits >> 5);

				LastQueryRectangle = new GeoRectangle(new Coordinate(mapdata.MinCoordinate.Latitude - latPad, mapdata.MinCoordinate.Longitude - longPad),
								new Coordinate(mapdata.MaxCoordinate.Latitude + latPad, mapdata.MaxCoordinate.Longitude + longPad));
				LastQueryRectangle.MaxCoordinate.Normalize();
				LastQueryRectangle.MinCoordinate.Normalize();

				// A query no wider than one base unit skips the search and keeps the previous
				// _visibleLines.
				if ( LastQueryRectangle.GetWidth().BaseUnits <= 1 )
				{
				}
				else
				{
					// The search refills _shapesInRenderedArea, which is then copied into
					// _visibleLines.
					_activeSectorTree.TreeData.Search(LastQueryRectangle, ref _shapesInRenderedArea);

					_visibleLines.Clear();
					_visibleLines.AddRange(_shapesInRenderedArea);
				}
			}
			else
			{
				_activeSectorTree.TreeData.NotifySearchAreaActive(LastQueryRectangle);
			}

			if ( _visibleLines != null && !map.AbortRendering )
			{
				// Check if we've moved enough that we have to process again
				MapProjection._Fields.PreComputeParams lastViewParams = _lastParams;
				Map.RenderInfo newRenderInfo = map.MapInfo;
				// Shapes are projected again when the view rotates, moves or rescales, quick-draw
				// toggles, during the first three renders, after an invisible frame, while this
				// layer type is highlighted, for MET layers, or once the deadline passes.
				if ( newRenderInfo.Rotation != lastViewParams.Rotation || newRenderInfo.CenterLocation != lastViewParams.Center || newRenderInfo.Scale != lastViewParams.Scale
						|| map.QuickDrawMode != _wasQuickDraw || map.RenderCount <= 3 || !_wasVisibleLastFrame || (HighlightedAirspaceType == LayerType && HighlightedAirspaceName != null)
						|| isMetSUALayer || Time.ApplicationTime > _latestTimeToProcessLines )
				{
					_latestTimeToProcessLines = Time.ApplicationTime + Time.FromMilliseconds(7000 + s_Random.Next(3000));
					bool drawCircles = false;
					_2Render(map, ref drawCircles);
					_wasQuickDraw = map.QuickDrawMode;
					// Stored so frames that skip reprocessing draw circles or paths the same way
					// as the frame that built them.
					_lastDrawCircles = drawCircles;
					_lastParams = map.Projection.F.MapParameters;

					if ( IsDrawingEnabled )
					{
						// Rebuilds the merged paths from every part that got a screen path; parts
						// with no path are skipped.
						lock (_pathsLock)
						{
							_visibleLines2.Clear();
							foreach ( SKPath path in _mergedPaths )
								path.Reset();

							foreach ( var shape in _visibleLines )
							{
								foreach ( GeoShape.Part part in shape.Parts )
								{
									SKPath shapeForPart = part.SKPath;
									if ( shapeForPart == null )
										continue;

									_visibleLines2.Add(shape);
									// CategoryID indexes the merged paths, so every shape's
									// category must be below the number of pen configurations.
									_mergedPaths[(int)shape.CategoryID].AddPath(shapeForPart);
								}
							}
						}
					}
				}

				if ( IsDrawingEnabled )
				{
					// With GL enabled, drawing is queued as a render task and may run after this
					// method returns; the lock in _3Render protects the paths meanwhile.
					if ( IsGLEnabled )
						AddRenderTask(GLReason, null, () =>
							{
								_3Render(map, _lastDrawCircles);
							});
					else
						_3Render(map, _lastDrawCircles);
				}
				return IsDrawingEnabled;
			}
			return false;
		}

		/// <summary>
		/// Projects the visible shapes into screen paths and records highlighted shapes. It sets
		/// drawCircles when bounding circles should replace the outlines, and updates pen pixel
		/// widths when the ground size of a pixel has changed.
		/// </summary>
		private void _2Render(Map map, ref bool drawCircles)
		{
			Map.RenderInfo render = map.MapInfo;
			MapProjection trans = map.Projection;
			bool quick = map.QuickDrawMode;
			bool mapModeIsVector = AviationMap.Instance.MapModeType == AviationMap.ModeType.Vector;
			bool doingLandWaterOverTiles = IsWaterLandLayer && AviationMap.Instance.CurrentTileLayer2 != null;
			float pixelSize = (float)map.ApproxDistancePerPixelX(render.CenterLocation).InMeters;
			// Widths are recomputed only when the pixel size changes by more than 5%. A 100 m pen
			// at 20 m per pixel is 5 pixels wide, which is then clamped between the pen's minimum
			// and maximum width and rounded.
			if ( System.Math.Abs(pixelSize - _pixelSizeMeters) / _pixelSizeMeters > .05 )
			{
				_pixelSizeMeters = pixelSize;
				foreach ( iPens.PenConfiguration pc in DrawPenConfigurations )
				{
					float pixelsWide = pc.WidthMeters / _pixelSizeMeters;
					float newWidth = 1;
					if ( pc.CustomWidthFunction != null )
						pixelsWide = pc.CustomWidthFunction(pixelsWide);
					newWidth = System.Math.Max(pixelsWide, pc.MinWidthPixels);
					newWidth = System.Math.Min(newWidth, pc.MaxWidthPixels);
					pc.PixelWidth = (int)System.Math.Round(newWidth);
					pc.Pen.Width = (float)System.Math.Round(newWidth);
				}
			}
			bool isFillShapeMode = IsFillShapeMode;
			bool areLinesShown = AreLinesShown;
			// Tracks quick-draw mode here; it is used only to pick the quick-draw circle
			// threshold.
			bool isFillTransparent = quick;

			// While the altitude map mode is being set, SUA layers other than MOA draw lines and
			// no fill.
			if ( UI.Instance.IsSettingAltitudeMapMode && IsSuaAirspace && LayerType != Map.VectorLayer.Type.MOA )
			{
				isFillShapeMode = false;
				areLinesShown = true;
			}

			int pointCount = 0;
			if ( IsDrawingEnabled )
			{
				bool highlightShapes = HighlightedAirspaceName != null;
				// True when the layer is enabled only by the highlight. Shapes are then only
				// collected for highlighting, and this layer draws nothing of its own.
				bool duplicatePathForSpeed = !base.Enabled && highlightShapes;

				// In vector mode at zoom 20 or below, SUA layers always process lines, even when
				// lines are off.
				if ( !areLinesShown && mapModeIsVector && IsSuaAirspace && render.ZoomLevel <= 20 )
					areLinesShown = true;

				bool processLines = areLinesShown || duplicatePathForSpeed;
				int circleZoomLevelThreshold;
				bool doHighlightProcessing;

				if ( processLines )
				{
					if ( _circleZoomLevel > 20 )
					{
						// Circles are used only with more than 40 visible shapes at or above the
						// threshold zoom; _circlesDrawn is cleared here before the new rectangles
						// are gathered.
						circleZoomLevelThreshold = isFillTransparent ? _circleZoomLevelQuickDraw : _circleZoomLevel;
						if ( render.ZoomLevelEquiv >= circleZoomLevelThreshold )
						{
							drawCircles = _visibleLines.Count > 40;
							_circlesDrawn.Clear();
						}
					}

					try
					{
						bool isTFRs = LayerType == Map.VectorLayer.Type.TFRs;
						foreach ( var visibleLine in _visibleLines )
						{
							doHighlightProcessing = false;
							if ( highlightShapes )
							{
								// The long TFR label is shortened in place on the shape itself, so
								// later passes and other readers see the short name.
								if ( isTFRs && visibleLine.Name.Contains("Temporary flight restrictions") )
									visibleLine.Name = visibleLine.Name.Replace("Temporary flight restrictions", "TFR");

								// Record this shape if it should be highlighted
								if ( visibleLine.IdName == HighlightedAirspaceName )
								{
									lock (HighlightedShapes)
									{
										doHighlightProcessing = true;
										// A change of scale or center starts a fresh highlight
										// list, so the list holds only shapes seen in the current
										// view.
										if ( HighlightedScale != render.Scale || HighlightedCoord != render.CenterLocation )
										{
											HighlightedShapes.Clear();
											HighlightedScale = render.Scale;
											HighlightedCoord = render.CenterLocation;
										}
										AddHighlightedShape(visibleLine, trans);
									}
								}
							}

							// If we're going to duplicate the path anyway, don't draw it now no matter what.
							// (Also hides non-highlighted shapes)
							if ( duplicatePathForSpeed )
							{
								continue;
							}

							// With a threshold of 18000 ft, an airspace whose MSL floor is 18000
							// ft or higher is hidden. Only its first part's path is reset, and
							// highlighted shapes are still drawn.
							if ( _suaLowAltThreshold._Feet != 0 )
							{
								var airspace = visibleLine as GeoShape.IAirspace;
								if ( airspace != null && airspace.LowAltitudeType == Airspace.AltitudeType.SpecifiedInFeetMSL && airspace.LowAltitude._Feet >= _suaLowAltThreshold._Feet )
								{
									// Unless we highlighted it (processed above)
									if ( !doHighlightProcessing )
									{
										var path = visibleLine.Part1.SKPath;
										if ( path != null )
											path.Reset();

										continue;
									}
								}
							}

							// Prepare drawing parameters
							if ( drawCircles )
								_ProcessBoundingCircle(trans, visibleLine);
							else
							{
								foreach ( var shapePart in visibleLine.Parts )
								{
									// Closing is requested only for polygonal layers whose part is
									// not already closed; the last point is compared with the
									// first.
									bool isPolygonal = IsPolygonal && shapePart.Points[0] != shapePart.Points[shapePart.Points.Length - 1];
									Map.Drawing.FastGeopointArraytoPointArray(shapePart, trans, isPolygonal);
									pointCount += shapePart.Points.Length;
								}
							}
						}

						// The total counts the points of every projected part in this pass.
						if ( pointCount > MaxPointCount )
							MaxPointCount = pointCount;
					}
					catch ( Exception e )
					{
						Log.ErrorLimited("_2Render() - Exception: {0}", e);
					}
				}		// if (processLines == true)

				// Fill-only layers still need projected paths, but parts are never asked to close,
				// and circles are not used.
				if ( isFillShapeMode && !processLines )
				{
						foreach ( GeoShape shape in _visibleLines )
						{
							doHighlightProcessing = false;
							if ( highlightShapes && shape.IdName == HighlightedAirspaceName )
							{
								lock (HighlightedShapes)
								{
									doHighlightProcessing = true;
									if ( HighlightedScale != render.Scale || HighlightedCoord != render.CenterLocation )
									{
										HighlightedShapes.Clear();
										HighlightedScale = render.Scale;
										HighlightedCoord = render.CenterLocation;
									}
									AddHighlightedShape(shape, trans);
								}
							}

							if ( _suaLowAltThreshold._Feet != 0 )
							{
								var airspace = shape as GeoShape.IAirspace;
								if ( airspace != null && airspace.LowAltitudeType == Airspace.AltitudeType.SpecifiedInFeetMSL && airspace.LowAltitude._Feet >= _suaLowAltThreshold._Feet )
								{
									// Unless it's highlighted (we can't leave the highlighted shapes out, sadly)
									if ( !doHighlightProcessing )
									{
										var path = shape.Part1.SKPath;
										if ( path != null )
											path.Reset();

										continue;
									}
								}
							}

							foreach ( GeoShape.Part shapePart in shape.Parts )
							{
								Map.Drawing.FastGeopointArraytoPointArray(shapePart, trans, false);
								pointCount += shapePart.Points.Length;
							}
						}
				}
			}
		}

		bool _lastDrawCircles = false;

		/// <summary>
		/// Draws the rendered linework into the current frame.
		/// </summary>
		private void _3Render(Map map, bool drawCircles)
		{
			// The lock is held for the whole draw so _Render cannot reset or refill the merged
			// paths partway through.
			lock ( _pathsLock )
				_4Render(map, drawCircles);
		}

		static iPen RedPen = new iPen(iColors.Red, 1, false);

		/// <summary>
		/// Strokes lines, or the merged circle rectangles, and then fills. Lines come from the
		/// merged per-category paths when no per-shape coloring is needed, and from each shape's
		/// parts otherwise. Widths, outline pens and colors are set up per pen.
		/// </summary>
		private void _4Render(Map map, bool drawCircles)
		{
			Map.RenderInfo render = map.MapInfo;
			bool quick = map.QuickDrawMode;
			Graphics g2 = map.TransOverlayG;
			Graphics g1 = map.ImageManager.BaseImageG;
			bool mapModeIsVector = AviationMap.Instance.MapModeType == AviationMap.ModeType.Vector;
			bool doingLandWaterOverTiles = IsWaterLandLayer && AviationMap.Instance.CurrentTileLayer2 != null;
			bool isFillShapeMode = IsFillShapeMode;
			bool areLinesShown = AreLinesShown;
			bool areLinesTransparent = AreLinesTransparent;

			bool switchDrawing = UI.Instance.IsSettingAltitudeMapMode && IsSuaAirspace && LayerType != Map.VectorLayer.Type.MOA;
			if ( switchDrawing )
			{
				isFillShapeMode = false;
				areLinesShown = true;
			}

			bool highlightShapes = HighlightedAirspaceName != null;
			bool duplicatePathForSpeed = !base.Enabled && highlightShapes;
			bool useAlternateFillColor = UseAlternateFillColor != null;

			bool maybeAddPathToDraw = false;
			if ( !areLinesShown && mapModeIsVector && IsSuaAirspace && render.ZoomLevel <= 20 )
			{
				maybeAddPathToDraw = true;
				areLinesShown = true;
			}

			if ( areLinesShown || duplicatePathForSpeed )
			{
				// Lines go to the transparent overlay when land/water is drawn over tiles or when
				// lines are transparent; otherwise they go to the base image.
				SKCanvas canvasLine = (doingLandWaterOverTiles ? g2 : areLinesTransparent ? g2 : g1).Canvas;

				try
				{
					// A null OutlineColor gives black here, but the outline is only drawn when
					// OutlineColor is non-null.
					Color565 outline = OutlineColor == null ? Color565.Black : Color565.FromColor(OutlineColor.CurrentColor);
					if ( OutlinePen == null )
						OutlinePen = new iPen(outline.ToColor(), 2, false);
					else
						OutlinePen.CurrentPen.Color = outline.ToColor();

					// Every line takes its color from the first pen configuration; the
					// per-category pens below only supply the width.
					iPen linePen = DrawPenConfigurations[0].Pen;
					SkiaSharp.SKColor color = linePen.CurrentColor.ToSK();
					if ( LinePen == null )
						LinePen = new iPen(linePen.CurrentColor, 1, false);
					else
						LinePen.CurrentPen.Paint.Color = color;

					Color565 alternateFillColor;
					iPen linePenLast = null;
					float width = 1;

					if ( !drawCircles )
					{
						bool useBorder = false;
						// The merged-path route is taken only when no alternate coloring is set
						// and the layer is not highlight-only.
						if ( !duplicatePathForSpeed && !useAlternateFillColor )
						{
							int paramIndex = 0;
							foreach ( SKPath path in _mergedPaths )
							{
								// Empty paths are skipped but still advance paramIndex, so each
								// path keeps its own pen.
								if ( path.PointCount == 0 )
								{
									++paramIndex;
									continue;
								}

								linePen = DrawPenConfigurations[paramIndex].Pen;
								++paramIndex;

								// Quick-draw mode and forced SUA lines use 1-pixel strokes.
								width = quick || maybeAddPathToDraw ? 1 : linePen.Width;
								if ( render.ZoomLevelEquiv >= ZoomLevelForThinOutline & mapModeIsVector )
									width = 1;

								// Outline Mode  
								if ( width >= OutlineThreshold && OutlineColor != null )
								{
									useBorder = true;
									OutlinePen.Width = width;
									OutlinePen.CurrentPen.Paint.Color = outline.ToSKColor();
									canvasLine.DrawPath(path, OutlinePen.Paint);
									width -= 3;
								}

								LinePen.Width = width;
								LinePen.CurrentPen.Paint.Color = color;
								canvasLine.DrawPath(path, LinePen.Paint);
							}
						}
						else
						{
							// A shape appears here once for each part that has a path, and each
							// entry draws all of that shape's parts.
							foreach ( GeoShape shape in _visibleLines2 )
							{
								if ( !duplicatePathForSpeed )
								{
									linePen = DrawPenConfigurations[(int)shape.CategoryID].Pen;
									// Width and outline are recomputed only when the pen differs
									// from the previous shape's pen.
									if ( linePen != linePenLast )
									{
										linePenLast = linePen;
										width = quick || maybeAddPathToDraw ? 1 : linePen.Width;
										if ( render.ZoomLevelEquiv >= ZoomLevelForThinOutline & mapModeIsVector )
											width = 1;

										// Outline Mode  
										useBorder = false;
										if ( width >= OutlineThreshold && OutlineColor != null )
										{
											useBorder = true;
											OutlinePen.Width = width;
											OutlinePen.CurrentPen.Paint.Color = outline.ToSKColor();
											width -= 3;
										}

										LinePen.Width = width;
										LinePen.CurrentPen.Paint.Color = color;
									}

									// Outline Mode  
									if ( useBorder )
									{
										// The outline takes the shape's alternate color when the
										// shape is selected for it, and the normal outline color
										// otherwise.
										if ( useAlternateFillColor )
										{
											if ( UseAlternateFillColor(shape) )
											{
												alternateFillColor = GetAlternateFillColor(shape);
											}
											else
												alternateFillColor = outline;
											OutlinePen.CurrentPen.Paint.Color = alternateFillColor.ToSKColor();
										}

										foreach ( GeoShape.Part part in shape.Parts )
											canvasLine.DrawPath(part.SKPath, OutlinePen.Paint);
									}

									bool useRedLine = false;

									if ( useAlternateFillColor )
									{
										if ( UseAlternateFillColor(shape) )
										{
											// With an outline drawn and DarkenAlternateOutlines
											// set, the line uses the outline color, so the
											// alternate color shows only in the border.
											Color565 renderColor = useBorder && DarkenAlternateOutlines ? outline : GetAlternateFillColor(shape);
											LinePen.Paint.Color = renderColor.ToSKColor();
										}
										else
											LinePen.Paint.Color = color;

										// TFR layers with alternate coloring also stroke each part
										// with the 1-pixel red pen on top.
										if ( LayerType == Map.VectorLayer.Type.TFRs )
											useRedLine = true;
									}

									foreach ( GeoShape.Part part in shape.Parts )
									{
										canvasLine.DrawPath(part.SKPath, LinePen.Paint);
										if ( useRedLine )
											canvasLine.DrawPath(part.SKPath, RedPen.Paint);
									}
								}
							}
						}
					}

					// Circles are ellipses in the merged rectangles from _2Render, drawn on the
					// base image with the last pen assigned above.
					if ( drawCircles && linePen != null )
					{
						// Draw one or more circles from the data drawn from above
						for ( int n = _circlesDrawn.Count - 1; n >= 0; n-- )
						{
							Rectangle circle = _circlesDrawn[n];
							g1.DrawEllipse((iPen._Pen)linePen, circle);
						}
					}
				}
				catch ( Exception e )
				{
					Log.ErrorLimited("_2Render() - Exception: {0}", e);
				}
			}

			// Highlight-only layers never fill. Fills go to the overlay when land/water is over
			// tiles or the fill is transparent.
			if ( isFillShapeMode && !duplicatePathForSpeed )
			{
				Graphics g = doingLandWaterOverTiles ? g2 : IsFillTransparent ? g2 : g1;
				SKCanvas fillCanvas = g.Canvas;
				FillBrush = FillDrawBrush;
				SkiaSharp.SKColor color = FillDrawBrush.CurrentColor.ToSK();

				SkiaSharp.SKColor brushColor = FillDrawBrush.CurrentBrush.Paint.Color = color;

				// Without alternate coloring, each non-empty merged path is filled once and the
				// method ends.
				if ( !useAlternateFillColor )
				{
					foreach ( SKPath path in _mergedPaths )
					{
						if ( path.PointCount > 0 )
							g.SKFillPolygon(FillBrush.CurrentBrush, path);
					}
					return;
				}

				foreach ( GeoShape shape in _visibleLines2 )
				{
					if ( UseAlternateFillColor(shape) )
					{
						// Alternate-colored TFRs get no fill; only their lines show.
						if ( LayerType == Map.VectorLayer.Type.TFRs )
							continue;

						Color565 alternateFillColor = GetAlternateFillColor(shape);
						FillBrush.CurrentBrush.Paint.Color = alternateFillColor.ToSKColor();
					}
					else
						FillBrush.CurrentBrush.Paint.Color = brushColor;

					foreach ( GeoShape.Part part in shape.Parts )
					{
						g.SKFillPolygon(FillBrush.CurrentBrush, part.SKPath);
					}
				}
			}
		}

		/// <summary>
		/// Projects a coordinate to integer screen pixels.
		/// </summary>
		private Point _FindScreenPoint(Coordinate coord, MapProjection proj)
		{
			proj.CoordToScreenXY(coord, out int x, out int y);
			return new Point(x, y);
		}

		List<Rectangle> _circlesDrawn = new List<Rectangle>();
		Point[] _circleAreaPoints = new Point[4];

		/// <summary>
		/// All four corners of the shape's bounding rectangle are projected, because a rotated map
		/// can turn the rectangle on screen; their screen bounding box is then merged into the
		/// circle list.
		/// </summary>
		private void _ProcessBoundingCircle(MapProjection proj, GeoShape shape)
		{
			var rect = new GeoRectangle(shape.GetAllPoints(), false);
			_circleAreaPoints[0] = _FindScreenPoint(rect.MinCoordinate, proj);
			_circleAreaPoints[1] = _FindScreenPoint(new Coordinate(rect.MaxCoordinate.Latitude, rect.MinCoordinate.Longitude), proj);
			_circleAreaPoints[2] = _FindScreenPoint(rect.MaxCoordinate, proj);
			_circleAreaPoints[3] = _FindScreenPoint(new Coordinate(rect.MinCoordinate.Latitude, rect.MaxCoordinate.Longitude), proj);

			Rectangle regionToCover = MathUtil.FindBoundingRectangle(_circleAreaPoints);

			_MergeWithExistingAreas(regionToCover);
		}

		/// <summary>
		/// Joins the new area with every stored rectangle it overlaps or touches, removing each one
		/// joined. The loop runs backwards so RemoveAt keeps the lower indices valid. For example,
		/// (0,0,10,10) joined with (5,5,10,10) gives (0,0,15,15).
		/// </summary>
		private void _MergeWithExistingAreas(Rectangle area)
		{
			for ( int n = _circlesDrawn.Count - 1; n >= 0; --n )
			{
				System.Drawing.Rectangle preexisting = _circlesDrawn[n];
				// The comparisons include equality, so rectangles that share only an edge are also
				// joined.
				if ( area.Bottom >= preexisting.Top && area.Top <= preexisting.Bottom && area.Right >= preexisting.Left && area.Left <= preexisting.Right )
				{
					// Make a new area out of it
					int left = System.Math.Min(area.Left, preexisting.Left);
					int top = System.Math.Min(area.Top, preexisting.Top);
					int right = System.Math.Max(area.Right, preexisting.Right);
					int bottom = System.Math.Max(area.Bottom, preexisting.Bottom);
					area = new Rectangle(left, top, right - left, bottom - top);
					_circlesDrawn.RemoveAt(n);
				}
			}
			_circlesDrawn.Add(area);
		}

		#region AviationMap.IClickableLayer

		/// <summary>
		/// Reused search buffer; both queries pass it to Lock.Execute as their lock object.
		/// </summary>
		private List<GeoShape> _itemsFoundInClickableLayer = new List<GeoShape>();

		bool AviationMap.IClickableLayer.HasMetaData
		{
			get { return false; }
		}

		/// <summary>
		/// Returns every shape in the active tree that meets the area, each reported at the center
		/// of its bounding box, with no exact geometry test.
		/// </summary>
		List AviationMap.IClickableLayer.GetMetaData(GeoRectangle area)
		{
			var results = new List(this);

			Lock.Execute(_itemsFoundInClickableLayer, "LineShapeSL.GetMetaData.Area", () =>
			{
				_activeSectorTree.TreeData.Search(area, ref _itemsFoundInClickableLayer);

				results.Layer = this;
				foreach ( var item in _itemsFoundInClickableLayer )
				{
					// Item.Box is the shape's bounding box, so a shape with a hole or a concave
					// outline may report a point outside itself.
					var result = new MetaDataResult() { Item = item, IntersectionPoint = item.Box.GetCenter() };
					results.AddResult(result);
				}
			}, 300);

			return results;
		}

		/// <summary>
		/// Finds shapes crossed by the line held in dfl. A bounding-box test comes first, then an
		/// exact per-segment test, and the reported point is the computed crossing.
		/// </summary>
		List AviationMap.IClickableLayer.GetMetaData(DistanceFromLineCalculator dfl)
		{
			dfl.InitializeForFindingIntersections();
			var results = new List(this);
			// A missing or disabled tree yields an empty result instead of a search.
			if ( _activeSectorTree == null || !_activeSectorTree.TreeData.IsEnabled )
				return results;

			Lock.Execute(_itemsFoundInClickableLayer, "LineShapeSL.GetMetaData.DFL", () =>
			{
				_activeSectorTree.TreeData.Search(dfl, ref _itemsFoundInClickableLayer);

				results.Layer = this;
				IntegerFloats.Scalar10 closestIntersectionDistance = new IntegerFloats.Scalar10();
				Coordinate curIntersectionLocation = Coordinate.Null;
				foreach ( var item in _itemsFoundInClickableLayer )
				{
					// Rejects shapes whose bounding box the line misses before the exact
					// per-segment test.
					if ( !dfl.DetermineIntersectionWithBoundingBox(item.Box) )
						continue;

					if ( _DoesLineIntersectShape(item, dfl, ref closestIntersectionDistance, ref curIntersectionLocation) )
					{
						var result = new MetaDataResult()
						{
							Item = item,
							IntersectionPoint = curIntersectionLocation
						};
						results.AddResult(result);
					}
				}
			}, 300);

			return results;
		}

		/// <summary>
		/// Walks each part as a closed ring and tests every segment against the line. It returns
		/// whether any segment crosses within its bounds and writes the nearest crossing through
		/// the ref arguments.
		/// </summary>
		bool _DoesLineIntersectShape(GeoShape item, MathUtil.DistanceFromLineCalculator dfl, ref IntegerFloats.Scalar10 closestIntersectionDistance, ref Coordinate closestIntersectionPoint)
		{
			// See if the line passes through the shape
			bool isPreviousEndpoint = false;
			bool didAnyIntersect = false;
			foreach ( var part in item.Parts )
			{
				var points = part.Points;

				int nPointsMinus1 = points.Length;
				Coordinate previousPoint;
				// Starting from the last point makes the first segment the closing edge from the
				// last point back to the first.
				previousPoint = points[nPointsMinus1 - 1];

				// This call on the last point sets the state used when the first real point is
				// tested.
				dfl.IsLineIntersection(previousPoint, ref isPreviousEndpoint);

				// The distance is reset for each part, so a crossing in a later part replaces any
				// point found in an earlier one.
				closestIntersectionDistance = new IntegerFloats.Scalar10 { _Units = 9999999 };

				foreach ( var rawCurPoint in points )
				{
					var curPoint = rawCurPoint;

					if ( !dfl.IsLineIntersection(curPoint, ref isPreviousEndpoint) )
					{
						previousPoint = curPoint;
						continue;
					}

					IntegerFloats.Scalar10 curDist;
					var intersectionDistance = dfl.FindIntersectionWithLineSegment(previousPoint, curPoint, out curDist);

					// 1024 stands for the segment end in these units, so values outside 0 to 1024
					// lie beyond the segment and are skipped unless the calculator allows them.
					if ( !dfl.QueryBeyondEndpoints && (intersectionDistance._Units < 0 || intersectionDistance._Units > 1024) )
					{
						// Intersection outside the bound of the line segment
						previousPoint = curPoint;
						continue;
					}
					else
					{
						didAnyIntersect = true;
					}

					if ( intersectionDistance._Units < closestIntersectionDistance._Units )
					{
						closestIntersectionDistance = intersectionDistance;
						// Interpolates with 10-bit weights: curDist 256 gives one quarter of the
						// current point plus three quarters of the previous one. The long math
						// keeps the products from overflowing before the shift.
						var along = new IntegerFloats.Scalar10 { _Units = 1024 - curDist._Units };

						int newLatLonBase = (int)(((long)curPoint.Latitude.BaseUnits * curDist._Units + (long)previousPoint.Latitude.BaseUnits * along._Units) >> 10);
						int newLonBase = (int)(((long)curPoint.Longitude.BaseUnits * curDist._Units + (long)previousPoint.Longitude.BaseUnits * along._Units) >> 10);
						closestIntersectionPoint = Coordinate.FromBaseUnits(newLatLonBase, newLonBase);
					}

					previousPoint = curPoint;
				}
			}

			return didAnyIntersect;
		}

		#endregion AviationMap.IClickableLayer
	}
}
