/*
 * Builds and lays out the map's on-screen controls and the user's instrument overlays.
 * SetupControls clears the map controls, rebuilds the instruments for the active group through
 * SetupInstruments and _SetupInstruments, re-adds the buttons and helper controls, and ends with
 * PositionControls. PositionControls gives each button a slot according to sketch, plate or normal
 * map mode and the screen layout. The active group is held in
 * CurrentState.PersistentState.ActiveInstrumentGroup, which SelectInstrumentGroup wraps into range
 * before a rebuild. The weather info box starts or stops animation on whichever of Radar.MapLayer
 * or NexradLayer is active and recolors itself to match, while _SetPicPlateOptionsEnabled decides
 * whether the plate options button is usable and shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.NetworkInformation;
using lorriRo.Forms;
using lorriRo.MapControls;
using lorriRo.MapLayers;
using lorriRo.Sketching;

namespace lorriRo.Application
{
    partial class AppLogic
    {
        /// <summary>
        /// Decides whether the plate options button is enabled and visible for the given
        /// georeferenced plate layer, which may be null. Three sources can enable it, checked in
        /// turn: the plate layer or the sticky AlwaysShowPlateOptions flag, an image layer airport
        /// with a diagram, and a close-up airport in view with a diagram. Sketch mode then
        /// overrides all of them.
        /// </summary>
        void _SetPicPlateOptionsEnabled(Charts.GeorefPlateLayer cl)
        {
            // With the flag off, the layer counts only when it is showing and on screen, is not
            // covered by the plate browser or instrument panel, and its chart is not a legend. A
            // null layer gives false here, but the later checks can still turn the button on.
            bool enable = AlwaysShowPlateOptions || (cl != null && cl.IsShowing && cl.IsOnScreen && !UI.Instance.IsPlateBrowserShowing
                    && !AviationMap.Instance.IsInstrumentPanelMode && !cl.CurrentChart.IsLegend);

            //Consider the image layer
            bool hasImageLayerDiagram = false;
            // The image layer is consulted only when the plate layer did not already enable the
            // button, and only while that layer is rendering.
            if (!enable && ImageLayer.IsInstanceRendering)
            {
                if (ImageLayer.Instance.CurrentAirport.MoreInfo.HasDiagram)
                {
                    enable = true;
                    // Remembering this skips the close-up airport check below. That check can only
                    // turn enable on and never off, so skipping it changes nothing once a diagram
                    // is found.
                    hasImageLayerDiagram = true;
                }
            }

            //Consider the Sceneic
            if (!hasImageLayerDiagram)
            {
                // Evaluated even when enable is already true. It can only add a reason to enable,
                // so a close-up airport with a diagram shows the button even when cl is null.
                var nearestAirport = AviationMap.Instance.GetCloseupAirportInView();
                if (nearestAirport.IsValid && nearestAirport.MoreInfo.HasDiagram)
                {
                    enable = true;
                }
            }

            //Sketch Mode, forces it off, always     
            if (enable && AviationMap.Instance.IsSketchMode)
            {
                // Sketch mode overrides every source above, including AlwaysShowPlateOptions.
                enable = false;
            }

            // Enabled is set before the visibility checks below. With the plate browser or
            // instrument panel showing, the button therefore ends up enabled but invisible.
            PicPlateOptions.Enabled = enable;

            if (enable)
            {
                _SetMissedFix();

                PicPlateOptions.Visible = true;

                if (UI.Instance.IsPlateBrowserShowing || AviationMap.Instance.MapModeType == AviationMap.ModeType.InstrumentsPanel)
                {
                    PicPlateOptions.Visible = false;
                    return;
                }

                // If we just arrived at this plate (not on our own during a dialog or just zooming)
                if (!AlwaysShowPlateOptions && cl != null && cl.CurrentChart != null && !cl.CurrentChart.IsDiagram)
                {
                    // AlwaysShowPlateOptions is latched on the first time a non-diagram chart is
                    // seen. This method only ever sets it, so from then on the first condition
                    // above enables the button whatever the layer state.
                    AlwaysShowPlateOptions = true;
                }
            }
            else
            {
                PicPlateOptions.Visible = false;
            }
        }

        //======================================================================
        #region Controls

        public void SetupControls(BootLog bootLog, bool isInstrumentPanel, string reason)
        {
            // The whole rebuild, from clearing the controls to PositionControls, runs as one body
            // passed to Lock.Execute with ControlsLock.
            Lock.Execute(ControlsLock, "SetupControls", () =>
            {
                // A non-null bootLog marks the boot-time build. The weather box, message bar, demo
                // control, banner and scope are created only then, and later calls with a null
                // bootLog re-add the instances made at boot.
                bool isBootDataAvailable = bootLog != null;

                // Warning
                int picBtnTop = Constants.Height - (MapBtnSize * 2 + 4);

                // Clearing first lets each call register the full control set from scratch:
                // instruments, then buttons, then the helper controls.
                ClearMapControls();

                if (isBootDataAvailable)
                {
                    bootLog.Add("Setup Instruments");
                }
                SetupInstruments(bootLog, isInstrumentPanel, reason);

                if (isBootDataAvailable)
                {
                    bootLog.Add("Screen Buttons");
                }

                var alertImages = GetOrCreateAlertButtonImage("");

                // picBtnTop is two button heights plus 4 pixels above the bottom edge, so a height
                // of 800 with MapBtnSize 64 gives 800 - 132 = 668. The alert button starts there
                // but is disabled and flagged off-screen straight away.
                AddButton(ref _picWarnings, "AlertButton", new Point(0, picBtnTop), new Size(MapBtnSize, MapBtnSize), picWarnings_Click, alertImages.normal);

                _SetPicWarningsEnabled(false);
                _picWarnings.IsOffScreen = true;

                // Most buttons start at a placeholder location of (1, 1). PositionControls, at the
                // end of this body, moves each one to its slot or leaves it hidden.
                AddButton(ref PicPlateOptions, "PlateOptions", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picPlateOptions_Click);
                AddButton(ref _picZoomIn, "ZoomIn", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picZoomIn_Click);
                AddButton(ref _picZoomOut, "ZoomOut", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picZoomOut_Click);
                AddButton(ref _picReCenter, "ReCenter", new Point(0, picBtnTop), new Size(MapBtnSize, MapBtnSize), picReCenter_Click);
                AddButton(ref _picMode, "MapMode", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picMode_Click);
                AddButton(ref _picFindAirport, "FindAirport", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picFindAirport_Click);
                AddButton(ref _picFlightPlan, "FlightPlan", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picFlightPlan_Click);
                AddButton(ref _picInstrGroup, "InstGroup", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picInstGroup_Click);
                AddButton(ref _picTools, "Tools", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picTools_Click);

                AddButton(ref _picNorthUp, "NorthUp", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picNorthUp_Click);
                AddButton(ref _picTrackUp, "TrackUp", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picTrackUp_Click);

                AddButton(ref _picHistory, "History", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picHistory_Click);

                AddButton(ref _picOptions, "Options", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picOptions_Click);
                AddButton(ref _picSwitchMaps, "SwitchMaps2", new Point(0, picBtnTop), new Size(MapBtnSize, MapBtnSize), picSwitchMaps_Click);

                AddButton(ref _picPlateMode_Back, "MenuPlatesBack", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picPlateMode_Back_Click);
                AddButton(ref _picPlateMode_MorePlates, "MenuPlatesMore", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picPlateMode_MorePlates_Click);
                AddButton(ref _picPlateMode_NextPage, "MenuPlatesNextPage", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picPlateMode_NextPage_Click);
                AddButton(ref _picPlateMode_PrevPage, "MenuPlatesPrevPage", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picPlateMode_PrevPage_Click);
                AddButton(ref _picPlateMode_Rotate, "MenuPlatesRotate" + (Constants.IsLandscapeMode ? "CC" : ""), new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picPlateMode_Rotate_Click);

                AddButton(ref _picSketchExit, "SketchMode_Exit", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picSketchMode_Exit_Click);
                _picSketchExit.HandlesHoldDown = true;

                AddButton(ref _picSketchPenOn, "SketchMode_PenOn", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picSketchMode_Pen_Click);
                // Each sketch tool has separate on and off buttons that share one click handler.
                // PositionControls gives a slot only to the one that matches the manager's current
                // state, and the other stays flagged off-screen and hidden.
                AddButton(ref _picSketchPenOff, "SketchMode_PenOff", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picSketchMode_Pen_Click);

                AddButton(ref _picSketchHighlighterOn, "SketchMode_HighlighterOn", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picSketchMode_Highlighter_Click);
                AddButton(ref _picSketchHighlighterOff, "SketchMode_HighlighterOff", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picSketchMode_Highlighter_Click);

                AddButton(ref _picSketchEraserOff, "SketchMode_EraserOff", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picSketchMode_ToggleErase_Click);
                AddButton(ref _picSketchEraserOn, "SketchMode_EraserOn", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picSketchMode_ToggleErase_Click);


                AddButton(ref _picSketchUndo, "SketchMode_Undo", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picSketchMode_Undo_Click);
                // This second exit button exists for the undo slot. PositionControls uses it in
                // place of undo when the sketch has not been edited.
                AddButton(ref _picSketchUndoExit, "SketchMode_Exit2", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picSketchMode_Exit_Click);

                AddButton(ref _picSketchRedo, "SketchMode_Redo", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picSketchMode_Redo_Click);

                AddButton(ref _picSketchClear, "SketchMode_Clear", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picSketchMode_Clear_Click);
                AddButton(ref _picSketchOptions, "SketchMode_MoreOptions", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picSketchMode_Options_Click);

                AddButton(ref _picSketchPanModeOff, "SketchMode_PanModeOff", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picSketchMode_PanMode_Click);
                AddButton(ref _picSketchPanModeOn, "SketchMode_PanModeOn", new Point(1, 1), new Size(MapBtnSize, MapBtnSize), picSketchMode_PanMode_Click);

                _picZoomIn.HandlesHoldDown = true;
                // The zoom buttons fire on mouse down and also handle hold-down, unlike the other
                // buttons set up here.
                _picZoomIn.ClickOnMouseDown = true;
                _picZoomOut.HandlesHoldDown = true;
                _picZoomOut.ClickOnMouseDown = true;

                if (isBootDataAvailable)
                {
                    _btnNexradInfo = new TextControl();

                    if (iFonts.IsLayoutEnlarged)
                    {
                        _btnNexradInfo.Size = new Size(178, 80);
                    }
                    else
                    {
                        _btnNexradInfo.Size = new Size(152, 70);
                    }

                    _btnNexradInfo.BorderPen = iPens.Lighter2Gray;

                    // Both weather layers report timestamp visibility through _SetNexradTimeStamp,
                    // so this single box serves whichever layer is active.
                    NexradLayer.SetTimeStampVisibility = _SetNexradTimeStamp;
                    Radar.MapLayer.SetTimeStampVisibility = _SetNexradTimeStamp;
                    _btnNexradInfo.Visible = false;
                    _btnNexradInfo.Font = iFonts.Tahoma11Bold;
                    _btnNexradInfo.Clickable = true;
                    // Clicking the box runs ToggleNexradAnimation. The colors start in the idle
                    // scheme.
                    _btnNexradInfo.Click += _btnWeatherInfo_Click;
                    _SetWeatherInfoButtonColors(false);
                }

                // Must be AddmapControl not just AddControl
                CurrentState.AviationMap.AddMapControl("NexradTimeStamp", _btnNexradInfo, true);
                // These overlay settings are reapplied on every call, not only at boot, so each
                // rebuild resets the overlay's alpha factor and hides the overlay.
                _btnNexradInfo.Overlays[0].AlphaFactor = 180;
                _btnNexradInfo.Overlays[0].Visible = false;

                if (isBootDataAvailable)
                {
                    bootLog.Add("Message");
                    MessageControl = new MessageControl();
                    // Compact portrait layouts get a 400-pixel-wide message bar and every other
                    // layout gets 440. PositionControls centers the bar using this width.
                    int w = Constants.IsCompactLayout && Constants.IsPortraitMode ? 400 : 440;
                    MessageControl.Size = new Size(w, 40);
                }
                CurrentState.AviationMap.AddMapControl("MessageControl", MessageControl, true);
                MessageControl.Visible = true;
                MessageControl.Overlays[0].Visible = false;
                MessageControl.Overlays[0].AlphaFactor = 0;

                if (isBootDataAvailable)
                {
                    bootLog.Add("Demo Control");
                    DemoController.DemoModeControl = new SimulationControl();
                    // Only creation is tied to boot. The control is re-added on every call and
                    // keeps whatever visibility it had.
                    DemoController.DemoModeControl.Visible = false;
                }
                CurrentState.AviationMap.AddMapControl("SimulationControl", DemoController.DemoModeControl, true);

                if (isBootDataAvailable)
                {
                    bootLog.Add("GPSErrMsg");

                    Banner = new BannerMessageController();
                }
                // Banner.Control is added here and made the topmost map control later in
                // PositionControls.
                CurrentState.AviationMap.AddMapControl("BannerMessage", Banner.Control, true);

                if (isBootDataAvailable)
                {
                    bootLog.Add("Center Scope");
                    _centerScope =
                        new MapImageControl(
                            "Scope.png", "Scope_mask.png");
                    // The scope is created neither clickable nor visible. PositionControls centers
                    // it on the screen.
                    _centerScope.Clickable = false;
                    _centerScope.Visible = false;
                }
                CurrentState.AviationMap.AddMapControl("CenterScope", _centerScope, true);

                if (isBootDataAvailable)
                {
                    bootLog.Add("Position Controls");
                }
                // PositionControls is the last step inside the lock, so every button and helper
                // control exists before it places them.
                PositionControls();

            }, 300); // Must be long-ish otherwise we get a ton of flicker

            // Make this happen here NOT in PositionControls to avoid infinite recursion!
            _areButtonsFaded = true;
            UnFadeButtons();   //Make sure buttons are visible

            CurrentState.AviationMap.OnTouched();
        }

        private void _btnWeatherInfo_Click(MapControl mapControl)
        {
            // Stop/Start the animation        
            ToggleNexradAnimation();
        }

        /// <summary>
        /// A timed flag rather than a stored bool. Setting it true records a deadline 3 seconds
        /// past the current application time, and the getter reports true until that time is
        /// reached, so callers must keep setting it to keep it true. Setting it false stores
        /// Time.Zero. For example, if it is set at 10 s it reads true until 13 s.
        /// </summary>
        public bool IsNexradShowing
        {
            get { return Time.ApplicationTime < _isNexradShowingTimeout; }
            set { _isNexradShowingTimeout = value ? Time.ApplicationTime + Time.FromSeconds(3) : Time.Zero; }
        }

        /// <summary>
        /// Returns false once the showing flag has lapsed. Otherwise it asks Radar.MapLayer when
        /// that layer is active, and in every other case it falls back to NexradLayer without
        /// checking whether that layer is active.
        /// </summary>
        public bool CanNexradAnimate()
        {
            if (!IsNexradShowing)
            {
                return false;
            }

            if (!Radar.MapLayer.IsActiveLayer)
            {
                return NexradLayer.Instance.CanAnimate;
            }
            else
            {
                return Radar.MapLayer.Instance.CanAnimate();
            }
        }

        /// <summary>
        /// Uses the same lapse check and the same choice of layer as CanNexradAnimate, reading the
        /// chosen layer's static IsAnimatingNow.
        /// </summary>
        public bool IsNexradAnimating()
        {
            if (!IsNexradShowing)
            {
                return false;
            }

            if (!Radar.MapLayer.IsActiveLayer)
            {
                return NexradLayer.IsAnimatingNow;
            }
            else
            {
                return Radar.MapLayer.IsAnimatingNow;
            }
        }

        /// <summary>
        /// Unlike the two queries above, this ignores IsNexradShowing and touches NexradLayer only
        /// when that layer is active. start becomes true only when a new animation was begun.
        /// Stopping an animation, being unable to animate, or having neither layer active all leave
        /// the box in its idle colors.
        /// </summary>
        public void ToggleNexradAnimation()
        {
            // Stop/Start the animation        
            bool start = false;
            if (Radar.MapLayer.IsActiveLayer)
            {
                if (Radar.MapLayer.IsAnimatingNow)
                {
                    Radar.MapLayer.Instance.StopAnimation();
                }
                else
                {
                    if (Radar.MapLayer.Instance.CanAnimate())
                    {
                        Radar.MapLayer.Instance.Animate(9999);
                        start = true;
                    }
                }
            }
            else if (NexradLayer.IsActiveLayer)
            {
                if (NexradLayer.IsAnimatingNow)
                {
                    NexradLayer.Instance.StopAnimation();
                }
                else
                {
                    if (NexradLayer.Instance.CanAnimate)
                    {
                        NexradLayer.Instance.Animate(9999);
                        start = true;
                    }
                }
            }

            _SetWeatherInfoButtonColors(start);
        }

        /// <summary>
        /// Idle state is white text on black with a light gray border. Animating state is dark red
        /// text on white with a red border. The pressed colors are the same in both states.
        /// </summary>
        private void _SetWeatherInfoButtonColors(bool isAnimating)
        {
            if (!isAnimating)
            {
                _btnNexradInfo.ForeColor = iColors.White;
                _btnNexradInfo.BackColor = iColors.Black;
                _btnNexradInfo.MouseDownForeColor = iColors.Black;
                _btnNexradInfo.MouseDownBackColor = iColors.White;
                _btnNexradInfo.BorderPen = iPens.Lighter2Gray;
            }
            else
            {
                _btnNexradInfo.ForeColor = iColors.Red_Darker;
                _btnNexradInfo.BackColor = iColors.White;
                _btnNexradInfo.MouseDownForeColor = iColors.Black;
                _btnNexradInfo.MouseDownBackColor = iColors.White;
                _btnNexradInfo.BorderPen = iPens.Red;
            }
        }

        /// <summary>
        /// Stays -1 until SetupInstruments first reaches this point. After that it holds the group
        /// index used by the latest setup, after range correction.
        /// </summary>
        public int LastSetupInstrumentGroup { get; private set; } = -1;
        /// <summary>
        /// Rebuilds the instruments for the persisted active group. bootLog may be null.
        /// isInstrumentPanel is only compared with the map's mode for a warning and does not choose
        /// which instruments are built.
        /// </summary>
        public void SetupInstruments(BootLog bootLog, bool isInstrumentPanel, string reason)
        {
            List<InstrumentInfo> infoList = null;
            try
            {
                // Sanity Check -- this should never happen
                if (CurrentState.AviationMap.IsInstrumentPanelMode != isInstrumentPanel)
                {
                    Log.Warn("SetupInstruments(), Instrument Panel mismatch: {0}", isInstrumentPanel);
                }

                // Sanity Check - If we deleted a group, there may be a fault in the reference
                if (CurrentState.PersistentState.ActiveInstrumentGroup > CurrentState.InstrumentSettings.InstrumentGroups.Count - 1)
                {
                    // Only an index past the end is reset here, so with 3 groups a stored 5
                    // becomes 0. Wrapping of negative indexes happens in SelectInstrumentGroup.
                    CurrentState.PersistentState.ActiveInstrumentGroup = 0;
                }
                
                LastSetupInstrumentGroup = CurrentState.PersistentState.ActiveInstrumentGroup;
                // The list is the settings object's own list, not a copy made here.
                // _SetupInstruments writes clamped positions back into its entries, which changes
                // the stored layout.
                infoList = CurrentState.InstrumentSettings.InstrumentGroups[LastSetupInstrumentGroup].InstrumentInfos;
                string groupName = CurrentState.InstrumentSettings.InstrumentGroups[LastSetupInstrumentGroup].Name;
                _SetupInstruments(groupName, infoList, bootLog, reason, true);

                // Redrawn soon anyways!                
                iTimer.UpdateAll();                
            }
            catch (Exception e)
            {
                // Any exception is logged through ErrorLimited and swallowed, so callers carry on.
                // infoList is still null in the message if the failure came before it was read.
                Log.ErrorLimited("SetupInstruments() - failed: {0}, {1}", infoList, e);
            }
        }

        /// <summary>
        /// Replaces the active instrument controls with ones built from instrumentInfos. When
        /// checkForResetup is true, one extra rebuild can happen if any instrument asks for it. The
        /// recursive call passes false, so the recursion never goes deeper than one level.
        /// </summary>
        public void _SetupInstruments(string groupName, List<InstrumentInfo> instrumentInfos, BootLog bootLog, string reason, bool checkForResetup)
        {
            // Should be NULL check ahead of this by SetupInstrument()!!!
            if (instrumentInfos == null)
            {
                Log.CodingError("Null Instrument Infos -- not sure why!: {0}", reason);
                return;
            }

            iTimer.Instrument.ClearInstances();

            Log.Info("_SetupInstruments() - called: {0}, #{1}, {2}", groupName, instrumentInfos.Count, reason);

            // Remove old ones
            foreach (InstrumentControl cl in CurrentState.ActiveInstruments)
            {
                // Each old control is removed from the map and notified through
                // OnInstrumentRemoved before the list is emptied. The same cached objects in
                // _loadedInstruments can then be added again below.
                CurrentState.AviationMap.RemoveMapControl(cl);
                cl.OnInstrumentRemoved();
            }
            CurrentState.ActiveInstruments.Clear();

            // Add the new ones
            if (bootLog != null)
            {
                bootLog.Add("Adding Instruments: " + instrumentInfos.Count);
            }

            // These early returns come after the old instruments are removed. With the plate
            // browser showing or in sketch mode the map therefore has no instruments, and
            // SetComponentVisibility is not reached.
            if (UI.Instance.IsPlateBrowserShowing)
                return;

            if (AviationMap.Instance.IsSketchMode)
                return;

            foreach (InstrumentInfo instrumentInfo in instrumentInfos)
            {
                if (instrumentInfo.Type == InstrumentType.None)
                    continue;

                InstrumentControl instr;
                // Controls are cached per InstrumentType in _loadedInstruments, so one instance
                // per type is reused across rebuilds and keeps its own state. A type that
                // CreateByType cannot build returns null, is skipped and is not cached, so it is
                // tried again on the next setup.
                if (!_loadedInstruments.TryGetValue(instrumentInfo.Type, out instr))
                {
                    instr = InstrumentControl.CreateByType(instrumentInfo.Type);
                    if (instr == null)
                        continue;

                    _loadedInstruments.Add(instrumentInfo.Type, instr);
                }

                instr.Info = instrumentInfo;
                instr.Location = new Point(instrumentInfo.X, instrumentInfo.Y);
                instr.IsDirty = true;
                CurrentState.ActiveInstruments.Add(instr);

                // The map control name is derived from the instrument type, giving each type its
                // own name.
                CurrentState.AviationMap.AddMapControl("inst" + instrumentInfo.Type.ToString(), instr);
                instr.OnInstrumentAdded();
                // Clamping runs after the control is added and has handled OnInstrumentAdded. The
                // possibly adjusted location is then copied back into the info, so the stored
                // layout matches where the control actually sits.
                instr.ClampToValidPosition();

                // Update if we moved
                instrumentInfo.X = instr.Location.X;
                instrumentInfo.Y = instr.Location.Y;
            }

            // Setting them up
            bool redoSetup = false;
            // In the first pass, OnSetupComplete sees the whole info list and each instrument is
            // then Reset. Because of the |= accumulation, a true from any single instrument
            // triggers the second pass.
            if (checkForResetup)
            {
                // Setup in an initial pass
                foreach (InstrumentControl instr in CurrentState.ActiveInstruments)
                {
                    // Force a second setup/configurate pass, if they demand it
                    redoSetup |= instr.OnSetupComplete(instrumentInfos);

                    // Reset yourself, to the new setup
                    instr.Reset();
                }
            }

            if (redoSetup)
            {
                // The second pass removes and rebuilds everything from the same list with
                // checkForResetup false. OnSetupComplete and Reset are not called again, and
                // SetComponentVisibility runs once at the end of that pass.
                _SetupInstruments(groupName, instrumentInfos, bootLog, reason, false);
            }
            else
            {
                if (bootLog != null)
                {
                    bootLog.Add("SetupInstruments:SetComponentVisibility()");
                }

                SetComponentVisibility();
            }
        }

        public void InstrumentClicked(lorriRo.MapControl mapControl, Point mousePos)
        {
        }

        public static event Action<int> SelectedInstrumentGroupChanged;

        /// <summary>
        /// Selects a group and wraps numbers that are out of range. With 3 groups, 3 becomes 0 and
        /// -1 becomes 2, so stepping one past either end cycles round to the other end.
        /// </summary>
        public void SelectInstrumentGroup(int groupNum)
        {
            try
            {
                // The raw value is stored first and corrected in place, so SetupInstruments reads
                // the corrected index and not groupNum.
                CurrentState.PersistentState.ActiveInstrumentGroup = groupNum;

                // Sanity check with the donwcasting below
                if (CurrentState.PersistentState.ActiveInstrumentGroup > CurrentState.InstrumentSettings.InstrumentGroups.Count - 1)
                {
                    CurrentState.PersistentState.ActiveInstrumentGroup = 0;
                }
                else if (CurrentState.PersistentState.ActiveInstrumentGroup < 0)
                {
                    CurrentState.PersistentState.ActiveInstrumentGroup = CurrentState.InstrumentSettings.InstrumentGroups.Count - 1;
                }                

                // Called with no boot log and false for the instrument panel. A failure inside is
                // logged by SetupInstruments itself and does not stop the save and message below.
                SetupInstruments(null, false, "SelectInstrGroup");

                CurrentState.PersistentState.SaveIfNeeded(true);

                string name = CurrentState.InstrumentSettings.InstrumentGroups[CurrentState.PersistentState.ActiveInstrumentGroup].Name;
                MessageControl.AddMessage("Instrument Group: " + name, iMessageBoxIcon.Information, 4);
                Log.Info("SelectInstrumentGroup: {0}, {1}", groupNum, name);

                // Must be after above
                if (SelectedInstrumentGroupChanged != null)
                {
                    // Subscribers receive the corrected index, not the raw groupNum, after the
                    // instruments have been rebuilt and the state saved.
                    SelectedInstrumentGroupChanged(CurrentState.PersistentState.ActiveInstrumentGroup);
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged with the requested number and swallowed, and
                // SelectedInstrumentGroupChanged is not raised in that case.
                Log.Error("SelectInstrumentGroup() - failed to select group number: {0}, {1}", groupNum, e);
            }
        }

        /// <summary>
        /// Returns MapBtnSize, so the spacing value in PositionControls, size plus spacing, comes
        /// to two button sizes.
        /// </summary>
        static int MapBtnSpacing
        {
            get
            {
                return MapBtnSize;
            }
        }

        /// <summary>
        /// Null entries are skipped, so this can run before SetupControls has created every button.
        /// </summary>
        void _SetButtonsOffscreen(params MapPictureBox[] buttons)
        {            
            foreach (var btn in buttons)
            {                
                if (btn != null)
                {
                    btn.IsOffScreen = true;                    
                }
            }
        }

        /// <summary>
        /// Hides only buttons that are still flagged off-screen and never makes a button visible.
        /// </summary>
        void _HideButtonsOffscreen(params MapPictureBox[] buttons)
        {
            foreach (var btn in buttons)
            {
                if (btn != null && btn.IsOffScreen)
                {
                    btn.Visible = false;
                }
            }
        }

        /// <summary>
        /// Exactly one of these two properties is true: compact portrait gets six slot buttons and
        /// every other layout gets eight.
        /// </summary>
        public static bool ShowOnlySixButtons
        {
            get { return IsCompactPortrait; }
        }

        public static bool ShowAllEightButtons
        {
            get
            {
                return !IsCompactPortrait;
            }
        }

        public static bool IsCompactPortrait
        {
            get { return Constants.IsCompactLayout && Constants.IsPortraitMode; }
        }

        bool IsInstrumentPanel
        {
            get { return CurrentState.AviationMap.IsInstrumentPanelMode; }
        }

        bool IsPlatesMode
        {
            get { return CurrentState.AviationMap.IsNonGeorefPlatesMode; }
        }
        
        /// <summary>
        /// Places every control for the current mode and screen size. Returns false without doing
        /// anything when the options button has not been created yet. Otherwise it returns true
        /// even after an exception has been caught and logged, so true means only that layout was
        /// attempted.
        /// </summary>
        public bool PositionControls()
        {
            if (_picOptions == null) return false;

            // Recorded before the try block, so the value updates even when layout later throws.
            _lastMapMode = AviationMap.Instance.Mode;

            try
            {
                // With MapBtnSpacing equal to MapBtnSize, spacing is two button sizes, for example
                // 128 for 64-pixel buttons.
                int spacing = MapBtnSize + MapBtnSpacing;

                int mapBtnSize = MapBtnSize;
                int mapBtnSpacing = MapBtnSpacing;
                int mapBtnOffset = (Constants.IsCompactLayout && Constants.IsPortraitMode) ? 4 : 4;

                int plateBrowserOffset = 0;
                if (UI.Instance.IsPlateBrowserShowing)
                {
                    // While the plate browser shows, _plateBrowserOffset raises the zoom column
                    // and the centered message bar by that many pixels.
                    plateBrowserOffset = _plateBrowserOffset;
                }

                // Bottom of screen is height - spacing at 0 offset
                PicPlateOptions.Location = new Point(Constants.Width - mapBtnSize, Constants.Height - (mapBtnSpacing * 4) - mapBtnOffset - mapBtnOffset - plateBrowserOffset);
                // The right-hand column is stacked upward from the bottom. With height 800, size
                // 64, offset 4 and no plate browser, zoom out sits at y 668, zoom in at 604 and
                // plate options at 800 - 256 - 8 = 536, which leaves a 4-pixel gap above zoom in.
                _picZoomIn.Location = new Point(Constants.Width - mapBtnSize, Constants.Height - (mapBtnSpacing * 3) - mapBtnOffset - plateBrowserOffset);
                _picZoomOut.Location = new Point(Constants.Width - mapBtnSize, Constants.Height - (mapBtnSpacing * 2) - mapBtnOffset - plateBrowserOffset);
                

                // nButtons counts the slots filled so far. Each _SetButtonSlot call with
                // nButtons++ takes the next slot index, starting at 0.
                int nButtons = 0;
                // All the slot buttons are flagged off-screen first. _HideButtonsOffscreen, after
                // slot assignment, hides any button that is still flagged.
                _SetButtonsOffscreen(_picOptions, _picMode, _picFindAirport, _picFlightPlan, _picTools, _picHistory, _picInstrGroup,
                                                 _picNorthUp, _picTrackUp,
                                                 _picPlateMode_Back,
                                                 _picPlateMode_MorePlates, _picPlateMode_NextPage, _picPlateMode_PrevPage, _picPlateMode_Rotate,
                                                 _picSketchExit,
                                                 _picSketchPenOn, _picSketchPenOff,
                                                 _picSketchHighlighterOff, _picSketchHighlighterOn,
                                                 _picSketchEraserOff, _picSketchEraserOn,
                                                 _picSketchUndo, _picSketchUndoExit, _picSketchRedo, _picSketchClear, _picSketchOptions,
                                                 _picSketchPanModeOff, _picSketchPanModeOn);

                // Possible Buttons
                // Sketch on the map has a different set of buttons, which take over the bottom right corner                                                  
                var sketchMgr = SketchModeManager.Instance;
                // Sketch mode fills all of its slots itself. Compact portrait gets exit, pen,
                // highlighter, undo or second exit, options and pan, which makes six. Other
                // layouts replace options with eraser, undo or second exit, redo and clear, which
                // makes eight.
                bool isSketchMode = sketchMgr.Mode != SketchMode.Off;
                if (isSketchMode)
                {
                    _SetButtonSlot(_picSketchExit, nButtons++);                    
                    // Only one button of each on/off pair gets a slot, chosen from the manager's
                    // current pen mode.
                    if (sketchMgr.PenMode == PenMode.Pen)
                    {
                        _SetButtonSlot(_picSketchPenOn, nButtons++);
                    }
                    else
                    {
                        _SetButtonSlot(_picSketchPenOff, nButtons++);
                    }

                    if (sketchMgr.PenMode == PenMode.Highlighter)
                    {
                        _SetButtonSlot(_picSketchHighlighterOn, nButtons++);
                    }
                    else
                    {
                        _SetButtonSlot(_picSketchHighlighterOff, nButtons++);
                    }

                    // On 6 button mode, eraser is a mode swtich next to undo
                    if (ShowOnlySixButtons)
                    {
                        // If not edited, then the undo button becomes exit
                        if (sketchMgr.IsSketchNotEdited)
                        {
                            _SetButtonSlot(_picSketchUndoExit, nButtons++);                           
                        }
                        else
                        {
                            _SetButtonSlot(_picSketchUndo, nButtons++);
                            _picSketchUndo.Enabled = sketchMgr.CanUndo;
                        }

                        _SetButtonSlot(_picSketchOptions, nButtons++);
                        _picSketchOptions.Enabled = sketchMgr.CanUndo || sketchMgr.CanRedo;
                    }
                    else 
                    {
                        if (sketchMgr.IsErasing)
                        {
                            _SetButtonSlot(_picSketchEraserOn, nButtons++);                            
                        }
                        else
                        {
                            _SetButtonSlot(_picSketchEraserOff, nButtons++);                            
                        }

                        // If not edited, then the undo button becomes exit
                        if (sketchMgr.IsSketchNotEdited)
                        {
                            _SetButtonSlot(_picSketchUndoExit, nButtons++);                           
                        }
                        else
                        {
                            _SetButtonSlot(_picSketchUndo, nButtons++);
                            _picSketchUndo.Enabled = sketchMgr.CanUndo;
                        }

                        _SetButtonSlot(_picSketchRedo, nButtons++);
                        _picSketchRedo.Enabled = sketchMgr.CanRedo;                        
                        _SetButtonSlot(_picSketchClear, nButtons++);                        
                    }

                    if (SketchModeManager.Instance.IsPanningOn)
                    {
                        _SetButtonSlot(_picSketchPanModeOn, nButtons++);
                    }
                    else
                    {
                        _SetButtonSlot(_picSketchPanModeOff, nButtons++);
                    }
                }
                else if (IsPlatesMode)
                {
                    // Plates mode always gets back, rotate, previous page and next page, and adds
                    // more plates and flight plan only in eight-button layouts. That gives 4 or 6
                    // slots here, and the two shared slots below bring the total to 6 or 8.
                    _SetButtonSlot(_picPlateMode_Back, nButtons++);

                    if (ShowAllEightButtons)
                    {
                        _SetButtonSlot(_picPlateMode_MorePlates, nButtons++);
                    }

                    _SetButtonSlot(_picPlateMode_Rotate, nButtons++);

                    if (ShowAllEightButtons)
                    {
                        _SetButtonSlot(_picFlightPlan, nButtons++);
                    }

                    
                    _SetButtonSlot(_picPlateMode_PrevPage, nButtons++);                    
                    _SetButtonSlot(_picPlateMode_NextPage, nButtons++);
                }
                else
                {
                    // This is the options slot sometimes!
                    if (CurrentState.AviationMap.IsZoomedAirportView && !IsInstrumentPanel)
                    {
                        // In a zoomed airport view outside the instrument panel, back takes slot 0
                        // in place of options and is made visible directly.
                        _SetButtonSlot(_picPlateMode_Back, nButtons++);
                        _picPlateMode_Back.Visible = true;

                        // Don't mess animating the fading out buttons
                        if (_picOptions.Overlays[0].AlphaFactor < MaxButtonAlpha)
                        {
                            // When the options button's alpha is below MaxButtonAlpha, the buttons
                            // are treated as faded or fading. Back then starts at FadedAlpha,
                            // matching the others instead of appearing at full strength.
                            _picPlateMode_Back.Overlays[0].AlphaFactor = CurrentState.Settings.FadedAlpha;
                        }
                    }
                    else
                    {
                        _SetButtonSlot(_picOptions, nButtons++);
                    }

                    _SetButtonSlot(_picMode, nButtons++);               // Slot 1
                    _SetButtonSlot(_picFindAirport, nButtons++);        // Slot 2
                    _SetButtonSlot(_picFlightPlan, nButtons++);         // Slot 3

                    // Extra buttons
                    if (AppLogic.ShowAllEightButtons)
                    {
                        // Normal map mode uses 4 slots, or 6 with tools and history in
                        // eight-button layouts, before the shared slots below.
                        _SetButtonSlot(_picTools, nButtons++);              // Slot 4
                        _SetButtonSlot(_picHistory, nButtons++);            // Slot 5
                    }
                }

                // Everyone except sketch mode includes this one, since we don't delete sketches
                if (!isSketchMode)
                {
                    // Every mode except sketch ends with the instrument group slot plus one more,
                    // making 6 or 8 in total.
                    _SetButtonSlot(_picInstrGroup, nButtons++);           // Slot 6

                    // Instrument Panel gets the BACK
                    if (IsInstrumentPanel)
                    {
                        _SetButtonSlot(_picPlateMode_Back, nButtons++);
                    }
                    else // Not in instrument panel get's the orientation buttons
                    {
                        bool northUp = CurrentState.Settings.MapOrientation != Map.OrientationMode.TrackUp;
                        // Track up and north up get the same slot index, and only the second call
                        // advances nButtons. The flag passed is true for exactly one of them, and
                        // any orientation other than TrackUp counts as north up.
                        _SetButtonSlot(_picTrackUp, nButtons, !northUp);
                        _SetButtonSlot(_picNorthUp, nButtons++, northUp);
                    }
                }

                // Must off screen all possible buttons, else they'll be left in the wrong pane (which usually blocks view)
                if (UI.Instance.IsPlateBrowserShowing)
                {
                    // This flags every slot button again after assignment, so the hide pass below
                    // hides all of them whatever slot each was given.
                    _SetButtonsOffscreen(_picOptions, _picMode, _picFindAirport, _picFlightPlan, _picTools, _picHistory, _picInstrGroup,
                                          _picNorthUp, _picTrackUp,
                                          _picPlateMode_Back,
                                          _picPlateMode_MorePlates, _picPlateMode_NextPage, _picPlateMode_PrevPage, _picPlateMode_Rotate,
                                          _picSketchExit,
                                          _picSketchPenOn, _picSketchPenOff,
                                          _picSketchHighlighterOff, _picSketchHighlighterOn,
                                          _picSketchEraserOff, _picSketchEraserOn,
                                          _picSketchUndo, _picSketchUndoExit, _picSketchRedo, _picSketchClear, _picSketchOptions,
                                          _picSketchPanModeOff, _picSketchPanModeOn);
                }

                // Runs in every mode after the slots are assigned, setting Visible false on each
                // button still flagged off-screen. Apart from the back button in zoomed airport
                // view, this method sets Visible directly only to hide.
                _HideButtonsOffscreen(_picOptions, _picMode, _picFindAirport, _picFlightPlan, _picTools, _picHistory, _picInstrGroup,
                                      _picNorthUp, _picTrackUp,
                                      _picPlateMode_Back,
                                      _picPlateMode_MorePlates, _picPlateMode_NextPage, _picPlateMode_PrevPage, _picPlateMode_Rotate, 
                                      _picSketchExit,
                                      _picSketchPenOn, _picSketchPenOff,
                                      _picSketchHighlighterOff, _picSketchHighlighterOn,
                                      _picSketchEraserOff, _picSketchEraserOn,
                                      _picSketchUndo, _picSketchUndoExit, _picSketchRedo, _picSketchClear, _picSketchOptions,
                                      _picSketchPanModeOff, _picSketchPanModeOn);
                
                                
                // Set the switch maps button, always in the bottom left, for those cloud cover emergencies
                _picSwitchMaps.Location = new Point(0, Constants.Height - spacing - 10);

                // AirportAlert button -- set on the left lower
                _SetPicWarningsEnabled(false);

                // Message Box and GPSERR
                int msgWidth = Constants.IsCompactLayout ? (Constants.IsPortraitMode ? 40 : 100) : 0;
                                // In landscape with the plate browser showing, the message bar
                                // moves to x 7 and sits flush with the bottom edge.
                                if (Constants.IsLandscapeMode && UI.Instance.IsPlateBrowserShowing)
                {
                    MessageControl.Location = new Point(7, Constants.Height - MessageControl.Size.Height);
                }
                else
                {
                    // Otherwise the bar is centered and shifted right by msgWidth, which is 40 in
                    // compact portrait, 100 in compact landscape and 0 elsewhere. It sits above
                    // the bottom button row with 6 pixels of overlap. For example, width 800, a
                    // 440-pixel bar and compact landscape give x = 100 + 400 - 220 = 280.
                    MessageControl.Location = new Point(msgWidth + (Constants.Width / 2) - (MessageControl.Size.Width / 2), Constants.Height - mapBtnSize - MessageControl.Size.Height + 6 - plateBrowserOffset);
                }
                // The weather info box sits at the left edge, with its bottom one button height
                // above the screen bottom.
                _btnNexradInfo.Location = new Point(3, Constants.Height - mapBtnSize - _btnNexradInfo.Size.Height);

                // In the instrument panel the banner keeps its x and moves to 5 pixels from the
                // top. Elsewhere it is centered horizontally, 50 pixels down in landscape and 140
                // in portrait.
                if (IsInstrumentPanel)
                {
                    Banner.Control.Location = new Point(Banner.Control.Location.X, 5);
                }
                else
                {                    
                    int offsetY = Constants.IsLandscapeMode ? 50 : 140;
                    Banner.Control.Location = new Point((Constants.Width - Banner.Control.Size.Width) / 2, offsetY);
                }
                CurrentState.AviationMap.TopMostMapControl = Banner.Control;

                // The demo control is anchored at the right edge, one spacing (two button sizes)
                // above the bottom. The scope below is centered on the screen.
                DemoController.DemoModeControl.Location = new Point((Constants.Width - DemoController.DemoModeControl.Size.Width), (Constants.Height - DemoController.DemoModeControl.Size.Height - spacing));
                _centerScope.Location = new Point((Constants.Width / 2) - (_centerScope.Size.Width / 2), (Constants.Height / 2) - (_centerScope.Size.Height / 2));

            }
            catch (Exception e)
            {
                Log.Warn("PositionControls() - failed: {0}", e);
            }

            return true;
        }

        /// <summary>
        /// Hooks the waypoint edit manager's events before initializing the map. Configure is
        /// called only after Initialize has been given the data directories, the weather controller
        /// and the position icon.
        /// </summary>
        void SetupAviationControl(BootLog bootLog)
        {
            // Will we bubble up region changes on wayppoint edits
            WaypointList.EditManager.Started += CurrentFlightPlan_WaypointEditStarted;
            WaypointList.EditManager.Ended += CurrentFlightPlan_WaypointEditEnded;
            WaypointList.EditManager.Dragged += CurrentFlightPlan_WaypointDragged;
            WaypointList.EditManager.DragEnded += CurrentFlightPlan_WaypointDragEnded;

            CurrentState.AviationMap.Initialize(bootLog, Constants.ImagesDir, Constants.DataDir, Constants.StaticDataDir, Constants.SectionalsDir, CurrentState.WeatherController,
                    CurrentState.Settings.PositionIcon);
            CurrentState.AviationMap.Configure();
        }
        #endregion
    }
}
