/*
 * Switches the aviation map between mode types and enters or leaves sketch mode. Every SetMode
 * overload ends in the one taking a ModeType and a Coordinate. The first overload looks the mode
 * up and moves the call onto the UI thread. LastAviationMapMode keeps the last mode that was
 * neither the instrument panel nor a plates mode, except that entering the instrument panel stores
 * whatever mode it left. s_SketchModePrev holds the mode in place when sketching started, so
 * ExitSketchMode can return to it when no recorded state can be resumed.
 */
using System.Drawing;
using lorriRo.MapControls;

namespace lorriRo.Application
{
    public static class MapModeController
    {
        public static AviationMap.ModeType LastAviationMapMode
        {
            get
            {
                return s_LastAviationMapMode;
            }
            set
            {
                if ( s_LastAviationMapMode != value )
                {
                    s_LastAviationMapMode = value;
                }
            }
        }
        /// <summary>
        /// Starts as Vector until a mode change records something else.
        /// </summary>
        private static AviationMap.ModeType s_LastAviationMapMode = AviationMap.ModeType.Vector;
        
        private static AviationMap.ModeType s_SketchModePrev;

        public static void StartSketchMode( SketchMode mode, Charts.FileSet plate )
        {
            // A map sketch requested outside georeferenced mode first returns to map mode on the
            // active chart layer.
            if ( ! AviationMap.Instance.IsGeorefMode && mode == SketchMode.Map )
            {
                CurrentState.App.GoBackToMapMode( Charts.Controller.ActiveLayer, false );
            }
            
            if ( plate != null )
            {
                var layerName = lorriRo.Sketching.SketchLayer.GetNameForPlateDiagram( plate );
                CurrentState.App.Sketch.StartSketchMode( mode, layerName );
                // Captured after the sketch starts but before any switch to the plate, so exiting
                // restores the mode the user came from.
                s_SketchModePrev = AviationMap.Instance.MapModeType;

                // A diagram plate goes through the chart controller unless NonGeorefPlates is
                // already active. Other plates switch to NonGeorefPlates through SetMode, which
                // returns immediately if that mode is already current.
                if ( plate.IsDiagram && AviationMap.Instance.MapModeType != AviationMap.ModeType.NonGeorefPlates )
                {
                    Charts.Controller.SetMapModeToChart( plate, true );
                }
                else
                {
                    SetMode( "StartSketch", AviationMap.ModeType.NonGeorefPlates );
                }
            }
            else
            {
                CurrentState.App.Sketch.StartSketchMode( mode, CurrentState.Settings.MapSketchName );
                s_SketchModePrev = AviationMap.Instance.MapModeType;
            }
            
            CurrentState.App.PositionControls();
        }
        
        /// <summary>
        /// Ends the sketch, then tries to resume the state recorded under resumeMode. Only if that
        /// fails does it restore the mode captured when sketching began.
        /// </summary>
        public static void ExitSketchMode( string resumeMode )
        {
            CurrentState.App.Sketch.EndSketchMode();
            if ( ! CurrentState.ResumeRecordedState( resumeMode ) )
            {
                SetMode( "ExitSketch", s_SketchModePrev );
            }
        }
        
        public static void SetToLastFullAviationMapMode()
        {
            AviationMap.Instance.EnsureNormalMapMode();
        }

        public static void SetMode( string reason, AviationMap.ModeType modeType )
        {
            AviationMap.MapMode mode;
            // Unknown mode types are ignored. Off the UI thread, the call re-enters itself through
            // Invoke and returns, so the change runs only once, on the UI thread.
            if ( CurrentState.AviationMap.MapModes.TryGetValue( modeType, out mode ) )
            {
                // ensure that the mode change takes place on the Main UI thread:
                if ( CurrentState.AppForm.InvokeRequired )
                {
                    CurrentState.AppForm.Invoke( "SetMapMode", () => { SetMode( reason, modeType ); } );
                    return;
                }

                SetMode( reason, mode, Coordinate.Null, new Point(), true );
            }
        }

        public static void SetMode( string reason, AviationMap.MapMode mode, Coordinate coord, Point point, bool recurse = true )
        {
            SetMode( reason, mode.ModeType, coord, point, recurse );
        }

        public static void SetMode( string reason, AviationMap.ModeType modeType, Coordinate coord, Point point, bool recurse = true )
        {
            var oldMode = CurrentState.PersistentState.CurrentMapModeType;
            // A request for the current mode does nothing, including skipping the hiding of
            // context options and the measure tool.
            if ( oldMode == modeType )
            {
                return;
            }
            
            var am = AviationMap.Instance;
            
            Log.Info( "MapModeCtrl.SetMode(): {0} => {1}, {2} : {3}", oldMode, modeType, recurse, reason );

            UI.Instance.HideContextOptions();
            
            AviationMap.MeasureTool.Instance.IsVisible = false;

            // While the instrument setup form is open, any switch into or out of the instrument
            // panel is refused and nothing is changed. The message is shown on the next tick.
            if ( CurrentState.InstConfigMode )
            {
                // we want to deny Instrument Panel/Simple Map mode changes while in configuration mode for instruments!
                if ( oldMode == AviationMap.ModeType.InstrumentsPanel || modeType == AviationMap.ModeType.InstrumentsPanel )
				{
					Platform.Instance.ExecuteOnNextTick( () => iMessageBox.Show( (IForm)CurrentState.AppForm,
													 "This mode change request was denied.  First close the 'Instrument Setup' form before toggling to/from the Instrument Panel mode.",
													 "Mode Change Request Denied",
													 iMessageBox.Buttons.OK ) );
					return;
                }
            }
            
            if ( oldMode == AviationMap.ModeType.InstrumentsPanel )
            {
                // When leaving the instrument panel, the new mode is stored before the view is
                // toggled back, and a plates mode is not kept as the last map mode.
                CurrentState.PersistentState.CurrentMapModeType = modeType;
                if ( ! AviationMap.IsPlatesModeType( modeType ) )
                {
                    LastAviationMapMode = modeType;
                }
                ToggleInstrumentsView();
            }
            else if ( modeType == AviationMap.ModeType.InstrumentsPanel )
            {
                // When entering the instrument panel, the state is recorded under "MAP" for
                // georeferenced modes or under the active chart's UniqueID for non-georeferenced
                // plates, so it can be resumed later.
                AltimeterGauge.SnapToCurrentState = true;
                if ( am.IsGeorefMode )
                {
                    CurrentState.RecordCurrentState( "MAP" );
                }
                else if ( am.IsNonGeorefPlatesMode )
                {
                    if ( CurrentState.ActiveChartFiles != null )
                    {
                        CurrentState.RecordCurrentState( CurrentState.ActiveChartFiles.UniqueID );
                    }
                }
            }

            // Sketching survives only a switch to NonGeorefPlates.
            if ( modeType != AviationMap.ModeType.NonGeorefPlates && CurrentState.App.Sketch.Mode != SketchMode.NotEnabled )
            {
                CurrentState.App.Sketch.EndSketchMode();
            }

            // The active group is read before the new mode is stored. Instruments are rebuilt only
            // if storing the mode changed the active group.
            int prevInstGroup = CurrentState.PersistentState.ActiveInstrumentGroup;

            if ( modeType != AviationMap.ModeType.InstrumentsPanel && ! AviationMap.IsPlatesModeType( modeType ) )
            {
                LastAviationMapMode = modeType;
            }

            CurrentState.PersistentState.CurrentMapModeType = modeType;

            if ( modeType == AviationMap.ModeType.InstrumentsPanel )
            {
                // Overrides the assignment above. For example, going from Vector to the instrument
                // panel leaves LastAviationMapMode as Vector, and a plates mode is kept too.
                LastAviationMapMode = oldMode;
                ToggleInstrumentsView();
            }
            else if ( CurrentState.PersistentState.ActiveInstrumentGroup != prevInstGroup )
            {
                CurrentState.App.SetupInstruments( null, false, "SetMode" );
            }
            
            // In georeferenced modes, EFIS is reactivated if it was persisted as active, centred
            // on the coordinate passed in (Coordinate.Null from the first overload). Any other
            // mode ensures EFIS is off.
            if ( am.IsGeorefMode )
            {
                if ( CurrentState.PersistentState.IsEfisActive && ! EFIS.Instance.IsActive )
                {
                    EFIS.Instance.Activate( true );
                    am.CenterLocation = coord;
                }
            }
            else
            {
                EFIS.Instance.EnsureNotActive();
            }
        }

        /// <summary>
        /// Cancels an open instrument customization with a warning. It then flips
        /// IsInstrumentsMode, reloads instrument settings and rebuilds the controls, passing true
        /// only when entering the instrument view.
        /// </summary>
        private static void ToggleInstrumentsView()
        {
            if ( CurrentState.InstConfigMode && UI.Instance.InstrumentConfig_ActiveInstance != null )
            {
                iMessageBox.Show( CurrentState.AppForm, "Mode was changed during customization of instruments.  Any unsaved changes you might have made will be lost.", "Customize Instruments - Changes Cancelled", iMessageBox.Buttons.OK );
                UI.Instance.InstrumentConfig_CancelAndClose();
            }
            
            if ( CurrentState.AviationMap.IsInstrumentsMode )
            {
                CurrentState.AviationMap.IsInstrumentsMode = false;
                CurrentState.InstrumentSettings = InstrumentSettings.Load();
                CurrentState.App.SetupControls( null, false, "ToggleInstrView1" );
            }
            else
            {
                AviationMap.Instance.IsInstrumentsMode = true;
                CurrentState.InstrumentSettings = InstrumentSettings.Load();
                CurrentState.App.SetupControls( null, true, "ToggleInstrView2" );
            }
        }
    }
}
