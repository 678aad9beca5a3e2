/*
 * Coordinates sketch editing on the aviation map through one shared instance. StartSketchMode
 * picks a layer through the Mode setter, loads the sketch and moves or rescales the map; the mouse
 * handlers pass pen input to the active SketchLayer; EndSketchMode saves the sketch and puts the
 * map back. Pen and highlighter widths and the pen mode are stored per sketch mode in arrays
 * indexed by the mode, while the Current* fields hold what is drawn with now. Undo, redo and clear
 * share state: a pending clear takes over all three, and new drawing discards it and the redo
 * list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo.Forms;
using lorriRo.Controls;
using lorriRo.Sketching;
using static lorriRo.Utilities;
using Newtonsoft.Json;

namespace lorriRo
{
	public class SketchModeManager
	{
		public static readonly string DataFolder = Constants.UserDir + "#Sketches/";
		public static string TemplatePath = Constants.ResourcesDir + "SketchTemplates/";
		// use a base scale and center location because wacom pads have different screen/resolution views 
		public static readonly MapProjection BaseProjection;
		public static readonly Coordinate CenterCoord = Coordinate.FromDegrees( 40, -100, true );
		public static readonly int BaseMapScale = 500000; // must match center scale for sketch pads (in SketchModeManager.StartSketchMode() )
		public static readonly int ViewHeight = Constants.Height - 70;
		public static readonly Size ViewSize = new Size( Constants.Width, Constants.Height - 70 );
		public static readonly SketchModeManager Instance = new SketchModeManager();

		public bool ShowSketchSelectionOnExit;

		/// <summary>
		/// One slot per SketchMode, read through (int)_mode, so mode values must cast to 0–3; the
		/// first slot starts at 2, the others at the first pen width listed by SketchLayer.
		/// </summary>
		private byte[] _penWidths = new[] { (byte)2, SketchLayer.PenWidths[0].Width, SketchLayer.PenWidths[0].Width, SketchLayer.PenWidths[0].Width };
		private byte[] _highlighterWidths = new[] { (byte)20, SketchLayer.HighlighterWidths[1].Width, SketchLayer.HighlighterWidths[1].Width, SketchLayer.HighlighterWidths[1].Width };
		/// <summary>
		/// Read through _penMode, so each sketch mode remembers its own last pen mode.
		/// </summary>
		private PenMode[] _penModes = new [] { PenMode.Pen, PenMode.Pen, PenMode.Pen, PenMode.Pen };

		public bool IsPanningOn;

		/// <summary>
		/// Setting this only updates the stored slot; CurrentWidth picks it up when PenMode or Mode
		/// copies it over.
		/// </summary>
		public byte PenWidth
		{
			get { return _penWidths[(int)_mode]; }
			set { _penWidths[(int)_mode] = value; }
		}

		public byte HighlighterWidth
		{
			get { return _highlighterWidths[(int)_mode]; }
			set { _highlighterWidths[(int)_mode] = value; }
		}

		/// <summary>
		/// Unlike the widths, the two color indices are shared by all sketch modes.
		/// </summary>
		public byte PenColorIndex;
		public byte HighlighterColorIndex;

		public PenMode PenMode
		{
			get { return _penMode; }
			set
			{
				// An early return means a same-value set leaves Current* untouched; the Mode
				// setter assigns the Current* values itself for that reason.
				if (_penMode == value)
					return;

				_penMode = value;

				if (_penMode == PenMode.Highlighter)
				{
					CurrentWidth = HighlighterWidth;
					CurrentColorIndex = HighlighterColorIndex;
					// Highlighter strokes draw at opacity 128 out of 255, pen strokes fully
					// opaque.
					CurrentOpacity = 128;
				}
				else
				{
					CurrentWidth = PenWidth;
					CurrentColorIndex = PenColorIndex;
					CurrentOpacity = 255;
				}
			}
		}
		/// <summary>
		/// Proxies the per-mode slot, so its value changes whenever _mode changes even though
		/// nothing assigns it then.
		/// </summary>
		private PenMode _penMode
		{
			get { return _penModes[(int)_mode]; }
			set { _penModes[(int)_mode] = value; }
		}

		private int _initialZoomLevel = -1;
		private int _initialMapScale;
		private int _lastScale;
		private int _lastZoomLevel;
		public Airport.Header? PrevAirportZoom;
		public bool WasPlateFullScreen;
		private string _lastShownMapSketch;

		private static MapProjection _proj = new MapProjection( "Sketches" );

		/// <summary>
		/// Static field initializers, including Instance, run before this body, so BaseProjection
		/// is still unassigned while Instance is constructed.
		/// </summary>
		static SketchModeManager()
		{
			Paths.EnsureDirectoryExists( DataFolder );

			BaseProjection = new MapProjection( "Sketches" );
			BaseProjection.PreCompute( 17, CenterCoord,
				Constants.Width,
				Constants.Height,
				1000.0, BaseMapScale, Angle.Zero ); // must match size used in SketchModeManager.StartSketchMode()
		}

		public bool IsSketchNotEdited;

		private SketchMode _mode;
		public SketchMode Mode
		{
			get { return _mode; }
			private set
			{
				if( _mode == value )
					return;
				
				_mode = value;
				// Off and Map both fall through to MapLayer.
				if( _mode == SketchMode.SketchPad )
					_activeLayer = SketchLayer.PadLayer;
				else if( _mode == SketchMode.PlateDiagram )
					_activeLayer = SketchLayer.PlateLayer;
				else
					_activeLayer = SketchLayer.MapLayer;

				// A remembered Eraser is turned back into Pen on entering a mode; a remembered
				// Highlighter is kept.
				if( PenMode != PenMode.Highlighter )
				{
					PenMode = PenMode.Pen;
					CurrentWidth = PenWidth;
					CurrentColorIndex = PenColorIndex;
					CurrentOpacity = 255;
				}
				else
				{
					CurrentWidth = HighlighterWidth;
					CurrentColorIndex = HighlighterColorIndex;
					CurrentOpacity = 128;
				}
			}
		}

		public void OnZoomLevelChanging( ref int nextZoomLevel, ref int scale )
		{
			// Once a scale is recorded, a request below level 3 is undone: asking for level 2
			// after level 5 keeps level 5 and its scale; the very first change is never blocked.
			if(!(nextZoomLevel >= 3) && _lastScale != 0 )
			{
				// don't allow sketches show pixelation
				nextZoomLevel = _lastZoomLevel;
				scale = _lastScale;
				return;
			}

			// Snapping applies only in sketch-pad mode after StartSketchMode set _initialZoomLevel
			// above zero.
			if( Mode == SketchMode.SketchPad && _initialZoomLevel > 0 && nextZoomLevel == _initialZoomLevel && scale != _initialMapScale )
			{
				// force exact dimensions level, so pad diagram aligns with standard size
				// (prevent rounding error getting us to 1/2 pixel off)
				scale = _initialMapScale;
			}

			// Remembered so a later too-far zoom can be reverted to exactly these values.
			_lastScale = scale;
			_lastZoomLevel = nextZoomLevel;
		}

		public AviationMap.ModeType MapModeBeforeSketchMode;

		public void StartSketchMode( SketchMode mode, string sketchName, bool centerOnMapSketch = false )
		{
			Forms.iForm.CloseActiveForms();

			// Reset so a map-mode session does not inherit pad snapping from an earlier session.
			_initialZoomLevel = -1;
			MapModeBeforeSketchMode = AviationMap.Instance.MapModeType;
			// Must precede LoadSketch, because the Mode setter selects ActiveLayer.
			Mode  = mode;
			var sketch = ActiveLayer.LoadSketch( sketchName, true );
			if( sketch == null )
			{
				// Switching off also points ActiveLayer back at MapLayer.
				Mode = SketchMode.Off;
				return;
			}

			if( sketch.Mode == SketchMode.Map )
			{
				sketch.Serialize( sketch.Filepath );
			}

			PrevAirportZoom = null;
			// EndSketchMode reads this to decide whether to turn off full-screen plates.
			WasPlateFullScreen = MapModeBeforeSketchMode == AviationMap.ModeType.NonGeorefPlates;

			if( mode == SketchMode.SketchPad )
			{
				PrevAirportZoom = AviationMap.Instance.ZoomedAirportInView;
				
				Charts.Controller.SetMapModeToChart( Charts.FileSet.GetSketch() );

				AviationMap.Instance.CenterLocation = CenterCoord;
				AviationMap.Instance.TrackingAirplane = false;

				// Example: a sketch made at 1200x900 shown in a 1000x700 view gives ratios 1.2 and
				// about 1.286; the larger wins, so mapScale is 642857.
				double xRatio = (double)sketch.CreationScreenSize.Width / ViewSize.Width;
				double yRatio = (double)sketch.CreationScreenSize.Height / ViewSize.Height;

				double ratio = ( xRatio > yRatio ) ? xRatio : yRatio;

				int mapScale = (int)(BaseMapScale * ratio);
				AviationMap.Instance.SetScale( mapScale );
				// Saved for OnZoomLevelChanging, which snaps back to this exact scale at this
				// level.
				_initialZoomLevel = AviationMap.Instance.ZoomLevel;
				_initialMapScale = mapScale;

				// adjust center location to aligned sketch with upper left of map
				RecenterSketch();
				return;
			}
			
			if( mode == SketchMode.Map )
			{
				AviationMap.Instance.TrackingAirplane = false;

				if(  sketch.CommandClusters.Count > 0 )
				{
					// Centering on the newest cluster happens when asked, or when a different
					// sketch than the last centered one opens; while none has been recorded, only
					// centerOnMapSketch triggers it.
					if( centerOnMapSketch || (_lastShownMapSketch != null && _lastShownMapSketch != sketchName) )
					{
						_lastShownMapSketch = sketchName;
						// center map on sketch
						var lastCluster = sketch.CommandClusters[ sketch.CommandClusters.Count - 1 ];
						AviationMap.Instance.CenterLocation = lastCluster.CenterLocation;
						AviationMap.Instance.SetScale( lastCluster.MapScale );
					}
				}

				// Taken after any recentering above, so the area matches the view the sketch
				// starts in.
				sketch.GeoArea = AviationMap.Instance._map.MapInfo.GeoPoly.GeoMbr;

				CurrentState.App.SetupControls(null, false, "StartMapSketch");

				AviationMap.Instance.SetMapChanged( "StartMapSketch" );

				CurrentState.Settings.ShowSketchesOnMap = true;
				CurrentState.Settings.Save();
			}
		}

		public void RecenterSketch()
		{
			var area = CurrentSketch.GeoArea;

			// update the transform for the new scale/center
			AviationMap.Instance.GetUpdatedProjection( _proj );
			
			// Find corresponding sketch area
			var newSketchOriginCoord = _proj.ScreenXYToCoord( 5.0, 5.0 );
			// Distance from the sketch's upper-left corner (max latitude, min longitude) to the
			// coordinate now at screen point (5, 5); shifting the center by it puts that corner
			// there.
			var diffCoord = new Coordinate( area.MaxCoordinate.Latitude, area.MinCoordinate.Longitude ) - newSketchOriginCoord;
		
			// align upper left of sketch with map
			var newCenterLocation = AviationMap.Instance.CenterLocation + diffCoord;
			AviationMap.Instance.SetCenterLocation( newCenterLocation, false, "AlignSketch" );
		}

		public void EndSketchMode()
		{
			// Dropping the pending clear keeps it from being restored into a later session.
			_clearCommand = null;
			_clearCommandSketch = null;

			if( Mode != SketchMode.Off )
			{
				// Saving and deleting happen before Mode = Off, since that switches ActiveLayer
				// and CurrentSketch would then come from MapLayer.
				SaveCurrentSketch();
				ActiveLayer.ClearCurrentLinesCommands();
				if( Mode == SketchMode.PlateDiagram )
				{
					// A plate sketch left with no clusters is deleted rather than kept.
					if( ( CurrentSketch?.CommandClusters.Count ?? 0 ) == 0 )
						SketchLayer.DeleteSketch( CurrentSketch );
				}
				Mode = SketchMode.Off;

				var overlay = Charts.Controller.PlateOverlay;
				// A sketch chart on the plate overlay is removed; otherwise full screen is turned
				// off unless plates were full screen when sketch mode began.
				if( overlay != null && overlay.CurrentChart != null && overlay.CurrentChart.ChartType == Charts.Type.Sketch )
					overlay.CurrentChart = null;

				// reset so sketches render normally next time
				else if( overlay != null && overlay.CurrentChart != null && ! WasPlateFullScreen )
				{
					Charts.FileSet.ShowInFullScreen = false;
				}

				SketchLayer.PlateLayer.IsLineWidthDirty = true;

				if( PrevAirportZoom.HasValue )
				{
					// The finally resets SkipNextStateRecording even if zooming throws.
					try
					{
						CurrentState.SkipNextStateRecording = true;
						AviationMap.Instance.ZoomToAirportView( PrevAirportZoom.Value );
					}
					finally
					{
						CurrentState.SkipNextStateRecording = false;
					}
				}

				CurrentState.App.SetupControls(null, false, "EndSketchMode");
			}

			// Cleared even when sketch mode was already off.
			PrevAirportZoom = null;
		}

		public SketchLayer ActiveLayer
		{
			get { return _activeLayer; }
		}

		public string ActiveFileExtension
		{
			get { return _activeLayer.FileExtension; }
		}

		public Sketch CurrentSketch
		{
			get
			{
				if( ActiveLayer == null )
					return null;

				return ActiveLayer.CurrentSketch;
			}
		}

		public byte CurrentWidth = 2;
		
		public byte CurrentColorIndex;
		public byte CurrentOpacity = 255;

		public bool IsErasing
		{
			get { return PenMode == PenMode.Eraser; }
		}

		SketchLayer _activeLayer;

		public void SaveCurrentSketch()
		{
			// Layers without a save folder, or without a save path for the sketch, are never
			// written.
			if( string.IsNullOrEmpty( ActiveLayer.SaveFolder ) )
				return;

			Paths.EnsureDirectoryExists( ActiveLayer.SaveFolder );
			string savePath = ActiveLayer.GetSavePath( CurrentSketch.Name );
			if( savePath == null )
				return;

			try
			{
				// Only edited sketches are written; a failed write is logged, not thrown.
				if( CurrentSketch.WasEdited )
					CurrentSketch.Serialize( savePath );
			}
			catch( Exception e )
			{
				Log.Error( "Sketch.Save() - failed: {0}, {1}", savePath, e );
			}
		}

		public bool CanBeRestored
		{
			// A pending clear is only restorable on the same sketch object it was taken from.
			get { return _clearCommand != null && ReferenceEquals( _clearCommandSketch, CurrentSketch ); }
		}

		public bool CanBeCleared
		{
			// Template clusters are not counted, so a sketch holding only its template cannot be
			// cleared.
			get { return CurrentSketch.CommandClusters.Count > CurrentSketch.TemplateClusterCount; }
		}

		public bool CanUndo
		{
			get { return CanBeCleared || CanBeRestored; }
		}

		public bool CanRedo
		{
			get { return _undoCommands.Count > 0; }
		}

		public static void CancelCurrentCommand()
		{
			if( Instance != null && Instance.ActiveLayer != null )
				Instance.ActiveLayer.CancelCurrentCommand();
		}

		void _OnEdit()
		{
			if( CurrentSketch != null )
				CurrentSketch.WasEdited = true;
		}

		//! Undo command
		public void UndoLastCommand()
		{
			_OnEdit();

			// A pending clear takes priority: undo restores it and touches nothing else.
			if( _UndoClear() )
				return;

			var cmd = CurrentSketch.UndoLastCommand();
			if( cmd != null )
			{
				// Kept with its scale and center for RedoNextCommand.
				_undoCommands.Add( cmd );

				AviationMap.Instance.SetCenterLocation( cmd.CenterLocation, true, "SketchUndo" );
				AviationMap.Instance.SetScale( cmd.MapScale );

				_OnDoFullRenderQuick( "SketchUndo" );
			}
		}

		void _OnDoFullRenderQuick( string reason )
		{
			// since we are changing the map now but not the sketch, make sure we don't do a render right away..
			_ignoreNextMouseUp = Time.ApplicationTime + Time.FromMilliseconds( 120 );
			AviationMap.Instance.ImageManager.CancelRenderDelay( "SketchQuickRender" );
			AviationMap.ClearEarliestTimeForNextRender( reason );
			AviationMap.Instance.SetMapChanged( reason );
		}

		//! Redo command
		public void RedoNextCommand()
		{
			_OnEdit();

			if( _UndoClear() )
				return;

			if( _undoCommands.Count > 0 )
			{
				int index = _undoCommands.Count - 1;
				var cmd = _undoCommands[index];
				_undoCommands.RemoveAt( index );
				// Re-added with the scale and center it had, and the map is moved back there.
				CurrentSketch.AddCommand( cmd.MapScale, cmd.CenterLocation, cmd.Command );
				cmd.Command.OnRedo();

				IsSketchNotEdited = false;

				AviationMap.Instance.SetCenterLocation( cmd.CenterLocation, true, "SketchRedo" );
				AviationMap.Instance.SetScale( cmd.MapScale );
				_OnDoFullRenderQuick( "SketchRedo" );
			}
		}

		bool _UndoClear()
		{
			if( _clearCommand != null )
			{
				// The cleared clusters come back only on the same sketch; otherwise the pending
				// clear is simply dropped.
				if( ReferenceEquals( _clearCommandSketch, CurrentSketch ) )
				{
					CurrentSketch.CommandClusters.Clear();
					CurrentSketch.CommandClusters.AddRange( _clearCommand.CommandsCleared );

					_OnDoFullRenderQuick( "SketchUndoClear" );
				}

				_clearCommand = null;
				// Returns true whether or not anything was restored, so the calling action ends
				// there.
				return true;
			}

			return false;
		}

		SketchCommand_Clear _clearCommand;
		Sketch _clearCommandSketch;

		//! Clear command
		public void ClearSketch()
		{
			_OnEdit();

			// A second clear while one is pending acts as undo of the first.
			if( _UndoClear() )
				return;

			if( CurrentSketch.CanBeCleared() )
			{
				// Snapshot taken before OnCleared so _UndoClear can put the clusters back.
				_clearCommand = new SketchCommand_Clear( CurrentSketch.CommandClusters, CurrentSketch.TemplateClusterCount );
				_clearCommandSketch = CurrentSketch;
				CurrentSketch.OnCleared();
				ActiveLayer.ClearCurrentLinesCommands();
				_OnDoFullRenderQuick( "SketchClear" );
			}
		}

		/// <summary>
		/// Pairs a command with the map scale and center at the time, so undo and redo can return
		/// the map to that view.
		/// </summary>
		public class CommandWithContext
		{
			public ISketchCommand Command;
			public int MapScale;
			public Coordinate CenterLocation;
		}

		public Time EarliestTimeToUndo;

		List<CommandWithContext> _undoCommands = new List<CommandWithContext>();

		Time _ignoreNextMouseUp;
		public static bool IgnoreNextMouseDown;

		bool _isMouseDown;
		Time _timeOfLastMouseUp;
		bool _isSaveSketchQueued;

		public bool HandleMouseDown( string reason, iMouseEventArgs e )
		{
			bool isSkipDetected = false;
			if( e.IsLeftButton )
			{
				Time.UpdateApplicationTime();
				// Example: a release at 1000 ms and a press at 1030 ms gives 30 ms, under 50, so
				// the press is flagged and the layer is told.
				long skipMsec = Time.ApplicationTime.Milliseconds - _timeOfLastMouseUp.Milliseconds;
				if( skipMsec < 50 )
				{
					isSkipDetected = true;
					Log.WarnLimited( "SketchPen-SkipDetected: {0} msec", skipMsec );
				}
			}

			// One-shot: consumes the press without reaching the layer or setting _isMouseDown;
			// skip detection above has already run.
			if( IgnoreNextMouseDown )
			{
				IgnoreNextMouseDown = false;
				return true;
			}

			_isMouseDown = true;
			return ActiveLayer.HandleMouseDown( this, reason, e, isSkipDetected );
		}

		public bool HandleMouseUp( string reason, iMouseEventArgs e )
		{
			_isMouseDown = false;

			// Short-circuit: inside the ignore window the layer never sees the release.
			bool res = Time.ApplicationTime < _ignoreNextMouseUp || ActiveLayer.HandleMouseUp( this, reason, e );
			_ignoreNextMouseUp = Time.Zero;


			// Debounces saves: only one delayed save is queued at a time, 200 ms after a release.
			if( !_isSaveSketchQueued )
			{
				_isSaveSketchQueued = true;
				Platform.Instance.ExecuteDelayedAction( Time.FromMilliseconds(200), _SaveSketch);
			}


			Time.UpdateApplicationTime();
			_timeOfLastMouseUp = Time.ApplicationTime;

			return res;
		}

		void _SaveSketch()
		{
			// If the pen is down again, the save is skipped; the next release queues another.
			if( ! _isMouseDown )
				SaveCurrentSketch();

			_isSaveSketchQueued = false;
		}

		public bool HandleMouseMove( iMouseEventArgs e )
		{
			// Moves during a right-button drag are left to the map.
			if( AviationMap.Instance.IsLastMouseDownRight )
				return false;

			if( ! ActiveLayer.HandleMouseMove( this, e ) )
				return false;

			// Once the layer consumes a move, new drawing makes the pending clear and every redo
			// entry stale.
			_clearCommand = null;
			if( _undoCommands.Count > 0 )
				_undoCommands.Clear();
			return true;
		}
	}
}
