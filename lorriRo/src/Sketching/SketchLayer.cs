/*
 * Draws freehand sketches over the map, a plate diagram or a blank pad, and turns mouse input into
 * strokes and erasures. Render decides whether this layer's sketch should show and loads the
 * sketch it needs. It then hands off to _Render, which under SketchLock builds a flat list of
 * visible commands and draws it in passes: base canvas, transparent overlay, and graphics last. A
 * mouse down only stores a pending point; the first move turns it into a line or erase command.
 * While a stroke is drawn, the live strokes are painted straight onto the merged canvas at most
 * every 70 ms instead of waiting for a full render. A static bit mask shared by all layers is
 * zeroed before each pass and handed to every command's Render, and GetBaseCanvas picks the colour
 * set from night mode and the plate shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using lorriRo.Data;
using lorriRo.Forms;
using lorriRo.MapLayers;
using static lorriRo.Utilities;
using static lorriRo.ImageUtility;
using static lorriRo.Map;
using SkiaSharp;
using SKCanvas = SkiaSharp.SKCanvas;
using SKColor = SkiaSharp.SKColor;
using SKPaint = SkiaSharp.SKPaint;
using SKRect = SkiaSharp.SKRect;

namespace lorriRo.Sketching
{
    public partial class SketchLayer : VectorLayer, IHasOpacity
    {
        #region Init

        /// <summary>
        /// Each of these is filled in by the constructor; IconsLayer is whichever SketchPad-type
        /// layer is built after PadLayer.
        /// </summary>
        public static SketchLayer MapLayer, PlateLayer, PadLayer, IconsLayer;
        /// <summary>
        /// Static, so when true _RenderIcon draws nothing for every icon layer at once.
        /// </summary>
        public static bool SkipIconRender = false;

        /// <summary>
        /// Static field initializers run before any instance is built, so _paperColor is already
        /// set when this brush is made; the same holds for _outlinePen and _outlineColor.
        /// </summary>
        private readonly iBrush _paperBrush    = iBrush.Create(_paperColor);
        private static  iColor  _paperColor    = new iColor(iColors.White, iColors.Black);
        private readonly iPen   _outlinePen    = new iPen(_outlineColor, 2f);
        private static  iColor  _outlineColor  = new iColor(iColors.Black, iColors.Gray_Light);
        /// <summary>
        /// Held around every render pass and around changes to the current stroke in the mouse
        /// handlers.
        /// </summary>
        public readonly object  SketchLock     = new object();
        /// <summary>
        /// Set by GetBaseCanvas to 0, 1 or 2; PenColors and HighlighterColors use it to choose
        /// their colour set.
        /// </summary>
        public          int     PenModeIndex;
        public readonly string  FileExtension;
        public readonly bool    IsSketchPad    = false;
        public          bool    IsIconRenderer = false;
        public readonly SketchMode Mode;
        List<ISketchCommand>       _sketchCommands     = new List<ISketchCommand>();
        int                        _lastRenderedScale  = -1;
        /// <summary>
        /// Chart whose plate sketch was last loaded; Render compares it with the active chart so
        /// the sketch is reloaded only when the chart changes.
        /// </summary>
        private Charts.FileSet     _lastChart          = null;
        /// <summary>
        /// Forces _FindLineWidths to recompute even when the scale has not changed.
        /// </summary>
        public bool                IsLineWidthDirty    = true;
        public readonly string     SaveFolder;
        /// <summary>
        /// Scale of the last full render, reused by live stroke drawing, which has no scale of its
        /// own.
        /// </summary>
        int                        _lastMapScale;
        /// <summary>
        /// Strokes started since the last full render finished; _2RenderCurrentLinesCommands paints
        /// them directly on the merged canvas.
        /// </summary>
        List<SketchCommand_Lines>  _currentLinesCommands = new List<SketchCommand_Lines>();
        /// <summary>
        /// Non-highlighter strokes rolled over from the previous render cycle, repainted along with
        /// the current ones during live drawing.
        /// </summary>
        List<SketchCommand_Lines>  _prevLinesCommands    = new List<SketchCommand_Lines>();
        

	    private Sketch _currentSketch;
        /// <summary>
        /// Earliest time Render checks again whether the pad sketch has drifted out of view.
        /// </summary>
        Time _timeToRecenter;

		/// <summary>
		/// There is no case for the icon layer; any mode not listed falls back to the map layer.
		/// </summary>
		public static SketchLayer GetLayerForMode(SketchMode mode)
		{
			switch(mode)
			{
				case SketchMode.Map: return MapLayer;
				case SketchMode.SketchPad: return PadLayer;
				case SketchMode.PlateDiagram: return PlateLayer;
				default: return MapLayer;
			}
		}

        public AviationMap AvMap => AviationMap.Instance;
		public Sketch	CurrentSketch
        {
            get { return _currentSketch; }
            // Only a real change marks the widths dirty, so assigning the same sketch again
            // triggers no recompute.
            set
            {
                if(_currentSketch != value)
                {
	                _currentSketch = value;
	                IsLineWidthDirty = true;
                } // if
            }
        }


	    /// <summary>
	    /// The SketchPad type is used by two layers: the first one constructed becomes PadLayer and
	    /// any later one becomes IconsLayer.
	    /// </summary>
	    public SketchLayer(Type layerType) : base(layerType)
        {
            IsGLEnabled = true;
            SaveFolder = SketchModeManager.DataFolder;
            switch(layerType)
            {
				case Type.SketchPad:
					if(PadLayer == null)
						PadLayer = this;
					else
						IconsLayer = this;
					FileExtension = ".isp";
					IsSketchPad = true;
                    Mode = SketchMode.SketchPad;
                    break;
				case Type.SketchPlate:
					PlateLayer = this;
					FileExtension = ".isg";
					IsSketchPad = false;
                    Mode = SketchMode.PlateDiagram;
                    break;
			    case Type.SketchMap:
				    MapLayer = this;
				    FileExtension = ".ism";
				    IsSketchPad = false;
				    Mode = SketchMode.Map;
				    break;
		    } // switch
		    // A layer type not handled above leaves FileExtension null and is rejected here.
		    if(FileExtension == null)
                throw new Exception("Invalid Layer Type for SketchLayer: " + layerType.ToString());
		    // The extension is set again from Mode; for each handled type this gives the same
		    // value the switch assigned.
		    FileExtension = GetSketchModeFileExtension(Mode);
		}

		public static string GetSketchModeFileExtension(SketchMode mode)
		{
			switch(mode)
			{
				case SketchMode.SketchPad: return ".isp";
				case SketchMode.PlateDiagram: return ".isg";
				case SketchMode.Map: return ".ism";
			}
			return ".isp";
		} // GetSketchModeFileExtension()

		public static SketchMode GetSketchModeFromFileExtension(string fileExt)
		{
			switch(fileExt)
			{
				case ".ism": return SketchMode.Map;
				case ".isg": return SketchMode.PlateDiagram;
				case ".isp": return SketchMode.SketchPad;
			}
			// Any other extension, including null, is treated as a sketch pad file.
			return SketchMode.SketchPad;
		} // GetSketchModeFromFileExtension()

		/// <summary>
		/// Looks for the saved sketch tied to a plate, using the same name Render loads for that
		/// plate.
		/// </summary>
		public bool DoesSketchExist(Charts.FileSet plate)
        {
            string sketchName = GetNameForPlateDiagram(plate);
            return DoesSketchExist(sketchName, out string path );
        }

        public bool DoesSketchExist(string sketchName, out string path )
        {
            path = GetSavePath(sketchName);
            // An empty name gives a null path and reports false without touching the file system.
            return path == null ? false : Paths.FileExists(path);
		} // DoesSketchExist()


        /// <summary>
        /// Returns null only for an empty name. When Deserialize yields null, a new empty Sketch of
        /// this layer's Mode is returned instead, so callers always get a sketch for a name that
        /// has never been saved.
        /// </summary>
        public Sketch LoadSketch(string sketchName, bool setAsCurrent )
        {
	        DoesSketchExist(sketchName, out string path);
	        if(path == null)
                return null;
            var sketch = Sketch.Deserialize(path, sketchName, Mode, this);
            if(sketch == null)
                sketch = new Sketch(sketchName, Mode);
            if(setAsCurrent)
            {
                CurrentSketch = sketch;
                // The setter marks widths dirty only on a change; setting the flag here also
                // covers the case where the setter saw the same object.
                IsLineWidthDirty = true;
            }
			return sketch;
		} // LoadSketch()


        /// <summary>
        /// Removes the sketch from history and from the last chosen name, clears the map layer's
        /// current sketch when its name matches, then deletes the file.
        /// </summary>
        public static void DeleteSketch(Sketch sketch)
        {
			CurrentState.App.HistoryItems.Remove(sketch);
			CurrentState.App.TrimHistory();

            if(SelectSketchForm.LastSketchName == sketch.Name)
                SelectSketchForm.LastSketchName = null;

            if(SketchLayer.MapLayer.CurrentSketch != null 
            && SketchLayer.MapLayer.CurrentSketch.Name == sketch.Name )
                SketchLayer.MapLayer.CurrentSketch = null;

            Paths.TryDeleteFile(SelectSketchForm.GetSketchPath(sketch.Name, sketch.Mode));
        }

		void _RenderIcon(Map map )
        {
            if(SkipIconRender)
                return;
            // An empty sketch returns before _Render, so nothing is drawn for it at all.
            if(CurrentSketch.CommandClusters.Count == 0)
                return;
            // Icons render at a fixed scale and only from the clusters listed in LastGroupIndices.
            _Render(map, 2_000_000, CurrentSketch.LastGroupIndices);
		} // _RenderIcon()


		/// <summary>
		/// Pad layers show only in sketch mode while the pad is selected. Map and plate layers show
		/// in sketch mode when it is their own mode, and outside sketch mode only if
		/// ShowSketchesOnMap is set.
		/// </summary>
		public override void Render(Map map)
		{
            if(IsIconRenderer)
            {
                _RenderIcon(map);
                return;
	        } // if IconRenderer

            bool showSketch = AviationMap.Instance.IsSketchMode;
			if(IsSketchPad)
			{
				if(!showSketch)
                    return;
				if(SketchModeManager.Instance.Mode != SketchMode.SketchPad)
                    return;
			}
            else
            {
	            if(showSketch)
	            {
		            if(SketchModeManager.Instance.Mode != Mode)
			            return;
	            }
	            else if (!CurrentState.Settings.ShowSketchesOnMap)
		            return;
            }

            // Only the plate layer keeps its last chart; the other layers reset it so nothing
            // stale is compared.
            bool isSketchedShapesLayer = LayerType == Type.SketchPlate;
            if(!isSketchedShapesLayer)
                _lastChart = null;
            
            // For the pad in sketch mode, checks every 2 seconds whether the sketch still overlaps
            // the extended view, and recenters it if it does not.
            if(showSketch)
            if(Mode == SketchMode.SketchPad )
			    if(Time.ApplicationTime > _timeToRecenter)
			    {
                    _timeToRecenter = Time.ApplicationTime + Time.FromSeconds(2);
                    if(CurrentSketch != null )
                    {
					    var sketchGeoArea = CurrentSketch.GetBounds();
					    if(!sketchGeoArea.IsNull)
					    {
						    var mapView = map.MapInfo.ExtendedGeoMbr;
						    if(!mapView.Intersects(sketchGeoArea))
							    SketchModeManager.Instance.RecenterSketch();
					    } // if map area intersects
                    } // if CurrentSketch != null
                } // if time to recenter

			// The map sketch does not depend on a chart, so it is loaded by the saved name if
			// missing and drawn without the chart checks below.
			if(Mode == SketchMode.Map)
			{
				if(CurrentSketch == null)
					LoadSketch(CurrentState.Settings.MapSketchName, true);
				_Render(map, AviationMap.Instance.Scale, null);
				return;
			}
			
			var activeLayer = Charts.Controller.ActiveLayer;
			if(activeLayer == null)
				return;
            
            // A hidden chart still lets the pad draw.
            if(!activeLayer.IsShowing && SketchModeManager.Instance.Mode != SketchMode.SketchPad)
                return;
            
            // Switching plates loads the sketch named after the new plate; LoadSketch makes it
            // current even if it was never saved.
            if(isSketchedShapesLayer && _lastChart != activeLayer.CurrentChart)
                {
                    _lastChart = activeLayer.CurrentChart;
                    string pdSketchName = GetNameForPlateDiagram(_lastChart);
                    LoadSketch(pdSketchName, true);
                }

            // Keeps the sketch's geographic area in step with where the chart was last drawn; the
            // pad paper rectangle in _3Render is projected from this area.
            if(CurrentSketch != null)
                if(activeLayer.LastChart?.LastRenderedGeoArea != null)
					CurrentSketch.GeoArea = 
                        activeLayer.LastChart.LastRenderedGeoArea.Value;

			_Render(map, AviationMap.Instance.Scale, null);
        } // Render()


        /// <summary>
        /// With GL the drawing is queued as a render task and runs later; otherwise it runs now.
        /// Either way _2Render takes SketchLock first.
        /// </summary>
        void _Render(Map map, int mapScale, List<int> specifiedClustIndices)
        {
            if(IsGLEnabled)
                AddRenderTask("SketchLayer", null, () => _2Render(map, mapScale, specifiedClustIndices));
            else
                _2Render(map, mapScale, specifiedClustIndices);
        }


        void _2Render(Map map, int mapScale, List<int> specifiedClustIndices)
	    {
			lock(SketchLock)
                _3Render(map, mapScale, specifiedClustIndices);
		}

        void _3Render(Map map, int mapScale, List<int> specifiedClustIndices)
	    {
            // Remembered so that live stroke drawing uses the same widths as this render.
            _lastMapScale = mapScale;
            _FindLineWidths(mapScale);
            // Also sets PenModeIndex and the static dark-mode and threshold values the line
            // commands read, so it must run before any command renders.
            var baseCanvas = GetBaseCanvas(map);
            var transImage = map.TransOverlay.Bitmap;

			// The paper and outline are drawn before the empty check, so an empty pad is still
			// visible. Example: a GeoArea projecting to (100,50) and (400,350) fills a 300 by 300
			// rectangle.
			if(IsSketchPad && CurrentSketch != null)
			{
				var projection = map.Projection;
				var chartArea = CurrentSketch.GeoArea;
				projection.CoordToScreenXY(chartArea.TopLeftPoint, 
                    out int startX, out int startY);
				projection.CoordToScreenXY(chartArea.BottomRightPoint, 
                    out int endX, out int endY);
				var w = endX - startX;
				var h = endY - startY;
				var rect = new System.Drawing.Rectangle(startX, startY, w, h);
				map.ImageManager.BaseImageG.FillRectangle(_paperBrush, rect);
                map.ImageManager.BaseImageG.DrawRectangle(_outlinePen, rect);
			} // if SketchPad

            if(CurrentSketch == null
            || CurrentSketch.CommandClusters.Count < 1)
                return;
            var transOverlay = transImage.GetiCanvas();

            // Zeroes the shared mask before any command renders with it.
            _InitHighlighterMask();

            _sketchCommands.Clear();
            // Counts only clusters not hidden at this scale, so specifiedClustIndices refer to
            // visible clusters: with A hidden, then B and C, index 0 means B.
            int count = -1;
            bool hasSpecifics = specifiedClustIndices != null;
            // The cluster list is also locked by _FindLineWidths; commands are copied out so that
            // drawing happens after this lock is released.
            lock(CurrentSketch.CommandClusters)
            {
                foreach(var cluster in CurrentSketch.CommandClusters)
                {
                    if(cluster.IsHiddenForScale(mapScale))
                        continue;
                    count++;

                    if(hasSpecifics)
                    if(!specifiedClustIndices.Contains(count))
                        continue;

                    // A simplified cluster is drawn as nothing but its bounding rectangle.
                    if(cluster.SimplifyToBounds && cluster.Bounds != null)
                    {
                        var cmd = new SketchCommand_Rectangle(cluster.Bounds.Value, 0);
                        _sketchCommands.Add(cmd);
                        continue;
                    }

					foreach(var cmd in cluster.Commands)
						if(!cmd.IsErased)
							_sketchCommands.Add(cmd);
                } // foreach command cluster
            } // lock

            // Highlighters go first, on the base canvas only, and are skipped entirely in quick
            // draw mode.
            if(!map.QuickDrawMode)
                foreach(var cmd in _sketchCommands)
                    if(cmd.IsHighlighter)
                        cmd.Render(this, map, baseCanvas, s_HighlighterMask);
            
            // Outline pass: non-graphic strokes are drawn with IsOutlineMode set, before the
            // normal pass, in full renders that are not icons.
            if(!IsIconRenderer)
            if(!map.QuickDrawMode)
            {
                SketchCommand_Lines.IsOutlineMode = true;
                foreach(var cmd in _sketchCommands)
					if(!cmd.IsHighlighter)
						if(!cmd.UsesGraphics)
							cmd.Render(this, map, baseCanvas, s_HighlighterMask);
            }
			// Reset outside the if, so icon and quick renders never draw in outline mode.
			SketchCommand_Lines.IsOutlineMode = false;

            foreach(var cmd in _sketchCommands)
				if(!cmd.IsHighlighter)
					if(!cmd.UsesGraphics)
                		cmd.Render(this, map, baseCanvas, s_HighlighterMask);

            // The same strokes are drawn again on the transparent overlay, except for icons.
            if(!IsIconRenderer)
            foreach(var cmd in _sketchCommands)
                if(!cmd.IsHighlighter)
	                if(!cmd.UsesGraphics)
                    	cmd.Render(this, map, transOverlay, s_HighlighterMask);
            
            // Rendering all of the graphics at the end is critical for rendering them on top
            foreach(var cmd in _sketchCommands)
                if(cmd.UsesGraphics)
                	cmd.Render(this, map, baseCanvas, s_HighlighterMask);

			// After the map finishes drawing, Map_DeferredDrawAction rolls the live stroke lists
			// over.
			map.DeferredDrawAction += Map_DeferredDrawAction;
        } // _3Render()


        /// <summary>
        /// Moves the finished non-highlighter live strokes into the previous list, keeps only the
        /// stroke still being drawn as current, and zeroes the mask for the next live draw.
        /// </summary>
        void Map_DeferredDrawAction()
        {
            _prevLinesCommands.Clear();
			foreach(var cmd in _currentLinesCommands)
                if(!cmd.IsHighlighter)
                    _prevLinesCommands.Add(cmd);

            _currentLinesCommands.Clear();
            if(CurrentLinesCommand != null)
                _currentLinesCommands.Add(CurrentLinesCommand);

            _InitHighlighterMask();
		}

		/// <summary>
		/// Decides colour inversion from night mode and whether a plate covers over half the
		/// screen, then publishes the result to PenModeIndex and the static line settings. By day
		/// with no plate the mode is 0. At night on the vector map with no plate, plateInverse is
		/// forced, giving mode 2. On the pad only night mode sets plateInverse: night gives 2, and
		/// day gives 0, or 1 while an image layer renders with no plate showing.
		/// </summary>
		iSKCanvas GetBaseCanvas( Map map )
		{
			bool inverse;
			uint highlighterMask;
			int modeIndex = 0;
			var plateLayer = Charts.GeorefPlateLayer.ActiveLayer;
			bool showingPlate = plateLayer != null 
                             && plateLayer.IsShowing
							 && plateLayer.ScreenCoverageRatio > 0.5f;
			bool plateInverse = showingPlate && plateLayer.AreColorsInverted;
			bool show_night_sketch_inverted = CurrentState.IsNightMode 
                                       || (ImageLayer.IsInstanceRendering 
								       && !showingPlate);
			// map inverted, with plate ontop uninverted - use night-mode pen set
			if(CurrentState.IsNightMode
			&& AvMap.MapModeType == AviationMap.ModeType.Vector 
			&& !showingPlate)
				plateInverse = true;
			if(IsSketchPad)
				plateInverse = CurrentState.IsNightMode;
			if(show_night_sketch_inverted)
			{
				if(plateInverse) {
					inverse = true;
					highlighterMask = 4u;
					modeIndex = 2;
				}
				else {
					inverse = false;
					highlighterMask = 126u;
					modeIndex = 1;
				}
			} 
			else {
				// map is not inverted - plate-inverted=0 => no inversion
				if(plateInverse) {
					inverse = true;
					highlighterMask = 4u;
					modeIndex = 1;
				}
				else {
					inverse = false;
					highlighterMask = 252u;
					modeIndex = 0;
				}
			}
	    	PenModeIndex = modeIndex;
			SketchCommand_Lines.IsDarkMode =  inverse;
			SketchCommand_Lines.HighlightThreshold = highlighterMask;
			return map.ImageManager.BaseCanvas;
	    } // GetBaseCanvas()


        /// <summary>
        /// Uses DataFolder directly and replaces no characters, unlike GetSavePath.
        /// </summary>
        public string GetPathForName(string name)
        {
            return SketchModeManager.DataFolder
                 + name + FileExtension;
        } // GetPathForName()


        /// <summary>
        /// Returns prefix itself if that file does not exist, and sets isFirst when the folder
        /// holds no file of this extension. Otherwise scans the prefix-N files and returns one
        /// above the highest numeric N, at least 2. With Sketch, Sketch-2 and Sketch-5 present the
        /// result is Sketch-6; with only Sketch present it is Sketch-2.
        /// </summary>
        public string GetDefaultName(string prefix, out string defaultPath, out bool isFirst)
        {
            isFirst = false;
            string defaultName = prefix;
            defaultPath = GetPathForName(defaultName);
            if(!Paths.FileExists(defaultPath))
            {
                try
                {
                    var allfiles = Directory.GetFiles(SketchModeManager.DataFolder, "*" + FileExtension);
                    isFirst = allfiles == null || allfiles.Length == 0;
                }
                catch(Exception ex)
                {
                    Log.Error($"SketchLayer.GetDefaultName() - failed1: {prefix}, {ex}");
                }
                return defaultName;
            } // if file doesnt exist
            int max = 2;
            try
            {
                var files = Directory.GetFiles(SketchModeManager.DataFolder, 
                    prefix + "-*" + FileExtension);
                foreach(var file in files)
                {
                    var fn = Paths.GetFileNameFromPath(file);
                    // The suffix is the text between the first '-' and the first '.'; suffixes
                    // that are not all digits, such as -copy, are ignored.
                    var start = fn.IndexOf('-');
                    var len = fn.IndexOf('.') - start - 1;
                    var str = fn.Substring(start + 1, len);
                    int suffixNumber = -1;
                    bool isDigits = true;
                    foreach(var c in str)
                        if(!char.IsDigit(c))
                            isDigits = false;
                    if(isDigits && Utilities.TryParse(str, ref suffixNumber) && suffixNumber >= max)
                        max = suffixNumber + 1;
                } // foreach file exists
                defaultName = prefix + "-" + max;
                defaultPath = GetPathForName(defaultName);
            }
            catch(Exception ex)
            {
                // If listing fails partway, the name and path set before the failure are returned.
                Log.ErrorLimited("SketchLayer.GetDefaultName() - failed: {0}, {1}", prefix, ex);
            }
            return defaultName;
        } // GetDefaultName()


		/// <summary>
		/// Zeroes the shared mask one chunk at a time from an all-zero 1024-entry array; the mask
		/// length is a whole number of chunks, so the copies cover it exactly.
		/// </summary>
		internal void _InitHighlighterMask()
        {
            if(s_HighlighterMask == null)
                _SetupHighlighterMasks();
            var len = s_HighlighterMask.Length;
            var doneCount = 0;
            for(var i = 0; i < s_ZeroChunkCopyCount; i++)
            {
                Array.Copy(s_ZeroChunkMask, 0, s_HighlighterMask, doneCount, s_ZeroChunkLength);
                doneCount += s_ZeroChunkLength;
            } // for i
        } // InitHighlighterMask()

        static int   s_HighligherMaskLength;
        /// <summary>
        /// Static, so every SketchLayer instance shares this one mask, sized once from the screen
        /// constants.
        /// </summary>
        static uint[] s_HighlighterMask;
	    static uint[] s_ZeroChunkMask;
	    static int    s_ZeroChunkCopyCount;
	    const  int    s_ZeroChunkLength = 1024;

        static void _SetupHighlighterMasks()
        {
			// Allows one bit per screen pixel packed into 32-bit words, rounded up to whole
			// 1024-word chunks. Example: 1000 by 800 pixels is 800000 bits, or 25000 words,
			// rounded up to 25600 words in 25 chunks.
			s_HighligherMaskLength = ((Constants.Height * Constants.Width) + 31)/32;
			s_HighligherMaskLength = ((s_HighligherMaskLength + s_ZeroChunkLength - 1)
				/ s_ZeroChunkLength) * s_ZeroChunkLength;
			s_HighlighterMask = new uint[s_HighligherMaskLength];
            s_ZeroChunkCopyCount = s_HighligherMaskLength / s_ZeroChunkLength;
            s_ZeroChunkMask = new uint[s_ZeroChunkLength];
		} // _SetupHighlighterMasks()


		/// <summary>
		/// Returns null for an empty name. ':', ',', '/' and '\' become '-' so the name is usable as a file
		/// name.
		/// </summary>
		public string GetSavePath(string name)
        {
            if(string.IsNullOrEmpty(name))
                return null;
            if(name.Contains(":"))
                name = name.Replace(":", "-");
            if(name.Contains(","))
                name = name.Replace(",", "-");
            if(name.Contains("/"))
                name = name.Replace("/", "-");
            if(name.Contains("\\"))
                name = name.Replace("\\", "-");
            return SaveFolder
                 + name + FileExtension;
        } // GetSavePath()

		#endregion
	//
	// ###########################################################################
	//

		#region Drawing
        public SketchCommand_Lines CurrentLinesCommand { get; private set; } = null;
        /// <summary>
        /// Last finished stroke; a mouse down with isSkip resumes drawing into it.
        /// </summary>
        public SketchCommand_Lines PrevLinesCommand = null;

        /// <summary>
        /// Lowest serves as the not-yet-captured marker for the thread's normal priority.
        /// </summary>
        static System.Threading.ThreadPriority s_OrigThreadPriority = ThreadPriority.Lowest;

        /// <summary>
        /// Where the mouse went down; the command is created only on the next move, and
        /// Coordinate.Null means none is pending.
        /// </summary>
        Coordinate          _pendingNewCommand;
        SketchCommand_Erase _currentEraser;
        /// <summary>
        /// Earliest time for the next live draw, throttling it to once per 70 ms.
        /// </summary>
        Time                _timeToRenderCurrentLinesCommand;

		/// <summary>
		/// A non-left button only lifts the render delay. A left press raises this thread to
		/// Highest until mouse up. It then either resumes PrevLinesCommand when isSkip is set, or
		/// records the pending start point. An eraser left from the previous press is applied to
		/// the press point at once.
		/// </summary>
		public bool HandleMouseDown(SketchModeManager smm, string reason, 
                                    iMouseEventArgs e, bool isSkip )
		{
			if(!e.IsLeftButton)
			{
				AviationMap.ClearEarliestTimeForNextRender("DragSketch");
				return true;
            }

			if(s_OrigThreadPriority == ThreadPriority.Lowest)
				s_OrigThreadPriority = Thread.CurrentThread.Priority;
			Thread.CurrentThread.Priority = ThreadPriority.Highest;
			var coord = AvMap.MouseDownProjection.ScreenXYToCoord(e.X, e.Y);
			_pendingNewCommand = Coordinate.Null;
            if(isSkip)
			lock(SketchLock)
            {
                CurrentLinesCommand = PrevLinesCommand;
                if(CurrentLinesCommand != null)
                	_OnMouseMove(smm, coord);
            }
            else
            {
                _pendingNewCommand = coord;
			    if(_currentEraser != null)
				    _AttemptErase(coord);
            }
			return true;
        }

		bool    _isErasing = false;
		/// <summary>
		/// Starts either an eraser or a new line at coord, depending on the manager's erasing
		/// state, and adds it to the sketch. A new line also joins the live list so it is drawn
		/// before the next full render.
		/// </summary>
		void _StartNewCommand(SketchModeManager smm, Coordinate coord)
		{
			_isErasing = smm.IsErasing;
            _pendingNewCommand = Coordinate.Null;
			if(_isErasing)
			{
				CurrentLinesCommand = null;
				_currentEraser = new SketchCommand_Erase();
				smm.CurrentSketch.AddCommand(_currentEraser);
			}
			else
			{
				_currentEraser = null;
				CurrentLinesCommand = new SketchCommand_Lines();
				CurrentLinesCommand.AddPathPoint(coord);
				smm.CurrentSketch.AddCommand(CurrentLinesCommand);
				_currentLinesCommands.Add(CurrentLinesCommand);
			}
			IsLineWidthDirty = true;
		} // _StartNewCommand()


        void _OnEdit(SketchModeManager smm)
        {
			if(smm.CurrentSketch != null)
				smm.CurrentSketch.WasEdited = true;
		}


		/// <summary>
		/// Returns false when no line is in progress. An eraser that erased nothing is removed from
		/// the sketch so that no empty command is kept.
		/// </summary>
		public bool HandleMouseUp(SketchModeManager smm, string reason, iMouseEventArgs e)
		{
            if(!e.IsLeftButton)
                return true;

            if(s_OrigThreadPriority != ThreadPriority.Lowest)
                Thread.CurrentThread.Priority = s_OrigThreadPriority;

            lock(SketchLock)
            {
                if(CurrentLinesCommand == null)
                {
                    if(_currentEraser != null)
                    {
                        if(_currentEraser.ErasedCommands.Count < 1)
                            smm.CurrentSketch.RemoveCommand(_currentEraser);
                        else
                            _OnEdit(smm);
						_currentEraser = null;
						AvMap.AllowFastRenderInSketchMode();
                    }
                    return false;
                } // if CurrentLinesCommand == null

				// Holds off full renders for 120 ms so the live stroke is not overdrawn at once.
				AvMap.ImageManager.DelayNextRender("Sketch-MouseUp", 120);
				AviationMap.SetEarliestTimeForNextRender("SketchUp", 120);
				var coord = AvMap.MouseDownProjection.ScreenXYToCoord(e.X, e.Y);
				// The release point becomes the stroke's last point.
				_OnMouseMove(smm, coord);
                // Strokes drawn with multi-touch, or whose press was the right button, are
                // discarded.
                if(CurrentLinesCommand.PathCount >= 1 && !AvMap.IsMultiTouch && !AvMap.IsLastMouseDownRight)
				{
                    _OnEdit(smm);
					CurrentLinesCommand.OnCommandCompleted();
                    if(SketchModeManager.Instance.IsSketchNotEdited)
                    {
                        SketchModeManager.Instance.IsSketchNotEdited = false;
                        CurrentState.App.PositionControls();
                    } // if first time drawn
				} // Single Point Rendered
                else // were in multi-touch mode, or mouse was down on a right-click
                {
					CancelCurrentCommand();
                }
				Log.InfoFlush("Sketch - Line Drawing Ended: {0}", CurrentLinesCommand);
                // Kept so a later isSkip press can continue this stroke.
                PrevLinesCommand = CurrentLinesCommand;
				CurrentLinesCommand = null;
				_pendingNewCommand = Coordinate.Null;
			} // end lock

            // Execute this on an extremely short delay so that it will most-likely occur long 
            // after any rendering that occurs farther up the chain.
			Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(70), _RenderCurrentLinesIfMouseStillUp);
			return true;
		} // HandleMouseUp()


        /// <summary>
        /// Does nothing if the mouse has been pressed again in the meantime.
        /// </summary>
        void _RenderCurrentLinesIfMouseStillUp()
        {
            if(!AviationMap.Instance.IsMouseDown)
            {
                RenderCurrentLinesCommands();
                CurrentState.App.PositionControls();
            }
        }

        /// <summary>
        /// Removes the stroke in progress from the sketch and the live list; does nothing when
        /// there is none.
        /// </summary>
        public void CancelCurrentCommand()
        {
            if(CurrentLinesCommand != null)
            {
                CurrentSketch.RemoveCommand(CurrentLinesCommand);
                _currentLinesCommands.Remove(CurrentLinesCommand);
                CurrentLinesCommand = null;
                _pendingNewCommand  = Coordinate.Null;
            }
        }


		/// <summary>
		/// Marks the nearest stroke erased and records it in the current eraser, so the eraser
		/// command holds what it removed.
		/// </summary>
		private void _AttemptErase(Coordinate coord)
        {
            var cmd_lines = _FindEraseCmd(coord);
            if(cmd_lines != null)
            {
                cmd_lines.IsErased = true;
                _currentEraser.AddEraseCommand(cmd_lines);
            }
        } // _AttemptErase()


        /// <summary>
        /// A move feeds the eraser if one is active; otherwise it extends the stroke or starts the
        /// pending one.
        /// </summary>
        public bool HandleMouseMove( SketchModeManager smm, iMouseEventArgs e )
        {
            var coord = AvMap.MouseDownProjection.ScreenXYToCoord(e.X, e.Y);
            if(_currentEraser != null)
            {
                _AttemptErase(coord);
                AviationMap.Instance.SetMapChanged("SketchMove");
            }
            else if(CurrentLinesCommand != null || _pendingNewCommand.IsValid)
            {
                _OnMouseMove(smm, coord);
            }
            return true;
        } //HandleMouseMove()


		void _OnMouseMove(SketchModeManager smm, Coordinate coord)
		{
			lock(SketchLock)
			{
				// The first move after a press creates the command at the press point, and this
				// point is then added to it.
				if(_pendingNewCommand.IsValid)
                {
                    Log.InfoFlush("SketchLines - Making new command...");
					_StartNewCommand(smm, _pendingNewCommand);
                }
				if(CurrentLinesCommand == null)
					return;
				// Widths are refreshed while the stroke has fewer than 2 points, because starting
				// it set IsLineWidthDirty.
				if(CurrentLinesCommand.PathCount < 2)
					_FindLineWidths(AviationMap.Instance.Scale);
				// AddPathPoint returns false when the stroke is full. A new command then starts at
				// the old stroke's last point, so the drawn line continues without a gap.
				if(!CurrentLinesCommand.AddPathPoint(coord))
				{
                    Log.InfoFlush("Sketch Add Point - too many points, making new Command...");
					CurrentLinesCommand.OnCommandCompleted();
					var prevCoord = CurrentLinesCommand.FinalPathPoint();
					_StartNewCommand(smm, prevCoord);
					CurrentLinesCommand.AddPathPoint(coord);
				}

				// Other Option - render on a timer
				if(Time.ApplicationTime > _timeToRenderCurrentLinesCommand)
				{
				    // The time is refreshed after drawing, so the 70 ms interval counts from the
				    // end of this draw.
				    RenderCurrentLinesCommands();
					Time.UpdateApplicationTime();
					_timeToRenderCurrentLinesCommand = Time.ApplicationTime + Time.FromMilliseconds(70);
				} // if time to draw current lines
			} // end lock
		} // _OnMouseMove()


        public void ClearCurrentLinesCommands()
        {
           _InitHighlighterMask();
			_prevLinesCommands.Clear();
            _currentLinesCommands.Clear();
		} // ClearCurrentLinesCommands()

        /// <summary>
        /// With GL the drawing runs just before the next render; otherwise it runs at once.
        /// </summary>
        public void RenderCurrentLinesCommands()
        {
            if(IsGLEnabled)
                SKGLRenderer.ExecuteBeforeNextRender("SketchLayer", null, _RenderCurrentLinesCommands);
            else
                _RenderCurrentLinesCommands();
		}
        
        void _RenderCurrentLinesCommands()
        {
            lock(SketchLock)
                _2RenderCurrentLinesCommands();
        }

        /// <summary>
        /// Draws live strokes straight onto the merged canvas and presents it, without a full
        /// render.
        /// </summary>
        void _2RenderCurrentLinesCommands()
        {
            var merged = AvMap.ImageManager.MergedCanvas;
            AvMap.ImageManager.DelayNextRender("SketchMove", 120);
            AviationMap.SetEarliestTimeForNextRender("SketchMove", 120);
            
            // render each command
            _FindLineWidths(_lastMapScale);
            foreach(var cmd in _prevLinesCommands)
                if(!cmd.IsErased)
                    cmd.Render(this, AvMap._map, merged, s_HighlighterMask);
            foreach(var cmd in _currentLinesCommands)
                if(cmd.PathCount > 1 || cmd != CurrentLinesCommand)
					cmd.Render(this, AvMap._map, merged, s_HighlighterMask);
            AvMap.Presentation.RefreshPresentation("SketchUpdate");
		} // _2RenderCurrentLinesCommands()

		/// <summary>
		/// Finds the nearest unerased line within a pixel radius of coord, skipping the first
		/// TemplateClusterCount clusters. The radius is halved until it is at most 32, adding 2 to
		/// downsamples per halving, and is compared squared. A radius of 100 becomes 50, then 25,
		/// with downsamples 4, so only strokes closer than 625 in those units match.
		/// </summary>
		private SketchCommand_Lines _FindEraseCmd(Coordinate coord )
		{
			SketchCommand_Lines foundCmd = null;
			var dpp = AvMap.ApproxDistancePerPixelX(coord);
            var ptsForDistAt1000Ft = (int)(dpp.Feet * 5.392919218525256);
			var baseDist = PixelCount.Near.Value * ptsForDistAt1000Ft;
			var downsamples = 0;
			while(baseDist > 32)
			{
				baseDist >>= 1;
				downsamples += 2;
			} // while
			
			var baseDistSquared = baseDist*baseDist;

            var len = CurrentSketch.TemplateClusterCount;
            int count = CurrentSketch.CommandClusters.Count;
            for(int clusterIndex = len; clusterIndex < count; clusterIndex++)
            {
                var cluster = CurrentSketch.CommandClusters[clusterIndex];
                foreach(var cmd in cluster.Commands)
                    if(cmd is SketchCommand_Lines cmdl)
                        if(!cmdl.IsErased)
                        {
                            int dist = cmdl.FindDistanceBaseUnitsSquared(coord, downsamples, ptsForDistAt1000Ft);
                            // Each closer hit shrinks the bound, so the nearest stroke wins.
                            if(dist < baseDistSquared)
                            {
                                baseDistSquared = dist;
                                foundCmd = cmdl;
                            } // if this command is closer than any other found
                        } // if not Erased
            } // for each cluster in CurrentSketch

            return foundCmd;
		} // _FindEraseCmd()


		/// <summary>
		/// The plate sketch name is the airport code and chart name joined by '-'. GetSavePath
		/// replaces ':', ',', '/' and '\' later.
		/// </summary>
		public static string GetNameForPlateDiagram(Charts.FileSet plate)
		{
			return plate.AirportCode + "-" + plate.NiceName;
		} // GetNameForPlateDiagram()

		#endregion
    } // class SketchLayer
} // namespace lorriRo.Sketching
