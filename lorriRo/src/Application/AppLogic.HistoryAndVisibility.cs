/*
 * Handles the map screen's button clicks, the recent-items history menu and its History.dat file,
 * saving and loading the active flight plan, the visibility, layout and fading of map buttons and
 * instruments, lock-up detection after resuming, and when weather updates run.
 * SetComponentVisibility is the hub: the flight-plan change handler calls it, and it reads the
 * scroll counters that the click handlers reset, the pinch deadline and the map's quick-draw
 * state. History edits go through AddToHistory or ClearHistory, which trim and then rewrite the
 * file on the main thread. Weather timing goes through the EarliestTimeForNextWeatherUpdate
 * setter, which never lets a time fall earlier than the updater's last update plus the minimum
 * interval.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Linq;

using static lorriRo.Utilities;
using static lorriRo.Charts;
using File = System.IO.File;
using lorriRo.Licensing;

using lorriRo.Updating;
using lorriRo.Forms;
using lorriRo.MapControls;
using lorriRo.MapLayers;
using lorriRo.Data;
using lorriRo.Sketching;

//
// iFly Application
//
namespace lorriRo.Application
{
    internal partial class AppLogic
    {
        #region ButtonLogic

        private void _ShowZoomLevel()
        {
            // The zoom level is shown 120 ms later rather than at once, through the platform's
            // delayed-action queue.
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(120), CurrentState.AviationMap.ShowZoomLevel);
        }

        // Public Routines
        public void picSwitchMaps_Click(MapControl mapControl)
        {
            // Each toolbar handler zeroes both scroll counters first; SetComponentVisibility
            // treats any nonzero counter as a reason to stay in quick-draw mode.
            _hScrolling = 0;
            _vScrolling = 0;
            // Counts as a touch on the map, which restarts the idle timer that
            // SetComponentVisibility uses to fade the buttons.
            CurrentState.AviationMap.OnTouched();

            // With no current tile layer the click only resets scrolling and registers the touch.
            var layer = CurrentState.AviationMap.CurrentTileLayer2;
            if (layer != null)
            {
                layer.UserSelectMap();
            }
        }
        public void picOptions_Click(MapControl mapControl)
        {
            _hScrolling = 0;
            _vScrolling = 0;
            MainMenuController.OpenPopupMenu();
        }
        private void picTools_Click(MapControl mapControl)
        {
            _hScrolling = 0;
            _vScrolling = 0;
            // Coordinate.Null and the current mouse position place the popup where the user tapped
            // rather than at a map location.
            MainMenuController.TopMenu_Tools(Coordinate.Null, Platform.Instance.MousePosition, null);
        }
        private void picInstGroup_Click(MapControl mapControl)
        {
            _hScrolling = 0;
            _vScrolling = 0;
            lorriRo.MapControls.InstrumentSettings.SettingsMenu_Instruments(Coordinate.Null, Platform.Instance.MousePosition, null, null);
        }

        #endregion;

        #region Methods


        /// <summary>
        /// Copies the user settings onto the map layers; run it again after any setting changes.
        /// The compass and ring options each come from one enum, so at most one of course line or
        /// compass rose, and at most one of dynamic or fixed rings, is turned on.
        /// </summary>
        public void BindSettings()
        {
            Settings settings = CurrentState.Settings;
            AirplaneLayer layer = CurrentState.AviationMap.AirplaneLayer;
            layer.ShowCourseLine = settings.CompassSetting == Settings.CompassSettingENUM.CourseLine;
            layer.ShowCompassRose = settings.CompassSetting == Settings.CompassSettingENUM.CompassRose;
            layer.ShowDynamicDistanceRings = settings.DistanceRings == Settings.DistanceRingsENUM.DynamicRing;
            layer.ShowTimeOnDynamicDistanceRing = CurrentState.Settings.ShowTimeOnDistanceRings;
            layer.ShowFixedDistanceRings = settings.DistanceRings == Settings.DistanceRingsENUM.FixedRings;
            CurrentState.AviationMap.AllowDragRouteLine = settings.AllowDragRoute;

            // The trail flags are inverted because the map stores a "user disabled" flag, not a
            // "shown" flag.
            CurrentState.AviationMap.SetUserDisabled(AviationMap.VectorLayerType.ActiveFlightHistory, !settings.ShowFlightTrails);
            CurrentState.AviationMap.SetUserDisabled(AviationMap.VectorLayerType.SavedFlightHistory, !settings.ShowHistoricFlightTrails);

            SetSuaSetting(AviationMap.VectorLayerType.Alert, settings.SUA_Alert);
            SetSuaSetting(AviationMap.VectorLayerType.MOA, settings.SUA_MOA);
            SetSuaSetting(AviationMap.VectorLayerType.Prohibited, settings.SUA_Prohibited);
            SetSuaSetting(AviationMap.VectorLayerType.Restricted, settings.SUA_Restricted);
            SetSuaSetting(AviationMap.VectorLayerType.Warning, settings.SUA_Warning);
            SetSuaSetting(AviationMap.VectorLayerType.TFR, settings.SUA_TFR);
            SetSuaSetting(AviationMap.VectorLayerType.TFRStadium, settings.SUA_TFRStadium);
            // Both MET layers get ShadedOutlined every time, whatever the user has set.
            SetSuaSetting(AviationMap.VectorLayerType.METs, Settings.SuaHighlightType.ShadedOutlined);
            SetSuaSetting(AviationMap.VectorLayerType.AdsbMETs, Settings.SuaHighlightType.ShadedOutlined);
        }
        /// <summary>
        /// Maps a highlight setting to the layer's enabled state and draw mode; Hidden is the only
        /// value that disables the layer. A missing layer is skipped, and a value not listed below
        /// leaves both the enabled flag and the draw mode as they were. The cast assumes every
        /// layer type passed in is a LineShapeSectorLayer.
        /// </summary>
        private void SetSuaSetting(AviationMap.VectorLayerType layerType, Settings.SuaHighlightType value)
        {
            var layer = CurrentState.AviationMap.GetVectorLayer(layerType);

            if (layer != null)
            {
                LineShapeSectorLayer sua = (LineShapeSectorLayer)layer;

                if (value == Settings.SuaHighlightType.Hidden)
                {
                    CurrentState.AviationMap.SetUserDisabled(layerType, true);
                    sua.DrawMode = LineShapeSectorLayer.ShadeMode.None;
                }
                else if (value == Settings.SuaHighlightType.OutlinedTransparent)
                {
                    CurrentState.AviationMap.SetUserDisabled(layerType, false);
                    sua.DrawMode = LineShapeSectorLayer.ShadeMode.LinesTransparent;
                }
                else if (value == Settings.SuaHighlightType.Outlined)
                {
                    CurrentState.AviationMap.SetUserDisabled(layerType, false);
                    sua.DrawMode = LineShapeSectorLayer.ShadeMode.LinesShown;
                }
                else if (value == Settings.SuaHighlightType.Shaded)
                {
                    CurrentState.AviationMap.SetUserDisabled(layerType, false);
                    sua.DrawMode = LineShapeSectorLayer.ShadeMode.FillTransparent;
                }
                else if (value == Settings.SuaHighlightType.ShadedOutlined)
                {
                    CurrentState.AviationMap.SetUserDisabled(layerType, false);
                    sua.DrawMode = LineShapeSectorLayer.ShadeMode.ShadedOutlined;
                }
            }
        }

        //
        // History
        //
        public static int MaxHistoryItems
        {
            get
            {
                // The limit is three less than one screenful of popup items; for example, a screen
                // of 12 items keeps 9 history entries. When the popup reports fewer than three
                // items per screen, TrimHistory empties the list.
                return PopupMenu.GetMaxItemsPerScreen(0) - 3;
            }
        }

        public void AddToHistory(IHistoryItem item)
        {
            // Items that mark themselves IgnoreAdd are not recorded at all.
            if (item == null || item.IgnoreAdd)
            {
                return;
            }

            // Walks backwards so RemoveAt does not shift entries still to be checked. Every
            // equivalent entry is removed, not only the first, so an item revisited appears once,
            // at the newest position.
            for (var i = HistoryItems.Count - 1; i >= 0; --i)
            {
                var existingItem = HistoryItems[i];
                if (existingItem.IsEquivalentTo(item))
                {
                    HistoryItems.RemoveAt(i);
                }
            }

            // The newest item goes at the end; index 0 is always the oldest.
            HistoryItems.Add(item);
            // TrimHistory also saves, so every successful add rewrites History.dat.
            TrimHistory();
        }

        public void TrimHistory()
        {
            var maxHistoryItems = MaxHistoryItems;
            // Removes from the front, so the oldest entries are dropped first. With a limit of 9
            // and 11 entries, entries 0 and 1 go.
            while (HistoryItems.Count > maxHistoryItems)
            {
                HistoryItems.RemoveAt(0);
            }
            _SaveHistory();
        }

        private void _SaveHistory()
        {
            // File writes happen only on the main thread; a call from any other thread reschedules
            // itself for the next tick and returns, so the save then reflects the list as it is at
            // that later time.
            if (!CurrentState.IsMainThread)
            {
                Platform.Instance.ExecuteOnNextTick(_SaveHistory);
                return;
            }

            string path = Constants.UserDir + "History.dat";

            StreamWriter writer = null;
            try
            {
                // false means the file is overwritten rather than appended to. The layout is a
                // version line, a count line, then whatever each item's Serialize writes;
                // LoadHistory reads it back in that order.
                writer = new StreamWriter(path, false);
                writer.WriteLine(HistoryFormatVersion);
                writer.WriteLine(HistoryItems.Count);
                foreach (var item in HistoryItems)
                {
                    item.Serialize(writer);
                }
            }
            finally
            {
                // There is no catch here, so a write failure still closes the writer and then
                // passes the exception to the caller.
                if (writer != null)
                {
                    writer.Close();
                }
            }
        }

        /// <summary>
        /// Appends the saved entries to HistoryItems without clearing it or removing duplicates
        /// first, so it is meant to run once at startup while the list is empty.
        /// </summary>
        public void LoadHistory()
        {
            string path = Constants.UserDir + "History.dat";

            StreamReader reader = null;
            if (!File.Exists(path))
            {
                return;
            }

            bool delete = false;
            try
            {
                reader = new StreamReader(path);
                string version = reader.ReadLine();
                // A version mismatch logs and returns with delete still false, so the old file
                // stays on disk and the finally block only closes the reader.
                if (version != HistoryFormatVersion.ToString())
                {
                    Log.Error("App.LoadHistory() - unsupported format version! : {0} != {1}", version, HistoryFormatVersion);
                    return;
                }

                // An unreadable count, or any exception while deserializing, reaches the catch
                // below, and the file is then deleted.
                int count = int.Parse(reader.ReadLine());

                for (int i = 0; i < count; ++i)
                {
                    IHistoryItem item = null;
                    string line = reader.ReadLine();
                    // A missing line (file shorter than its count) or an unknown prefix still uses
                    // one pass of the loop, so fewer than count items may load without any error.
                    if (line != null)
                    {
                        // The prefix picks the type; each Deserialize gets the first line and the
                        // reader so it can read any further lines of its own record.
                        if (line.StartsWith("AI|"))
                        {
                            item = AirportHistoryItem.Deserialize(reader, line);
                        }
                        else if (line.StartsWith("PLT|"))
                        {
                            item = Charts.FileSet.Deserialize(reader, line);
                        }
                        else if (line.StartsWith("SKETCH|"))
                        {
                            lorriRo.Sketching.Sketch sketch = lorriRo.Sketching.Sketch.Deserialize(reader, line, SketchMode.FromDb);
                            // A sketch is kept only if its file still exists on disk; otherwise
                            // the entry is dropped quietly.
                            if (Paths.FileExists(sketch.Filepath))
                            {
                                item = sketch;
                            }
                        }

                        if (item != null)
                        {
                            HistoryItems.Add(item);
                        }
                    }
                }
            }
            catch (Exception)
            {
                delete = true;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }

                if (delete)
                {
                    // Runs after the reader is closed, so the file is no longer open when it is
                    // deleted.
                    File.Delete(path);
                }
            }
        }

        public void picHistory_Click(MapControl mapControl)
        {
            ShowHistoryMenu();
        }

        public void ShowHistoryMenu()
        {
            // TrimHistory runs before the menu is built, so the list shown is within the current
            // screen limit and has just been saved.
            UI.Instance.HideContextOptions();
            TrimHistory();

            Point mousePos = Platform.Instance.MousePosition;
            PopupMenu menu = new PopupMenu("History", Coordinate.Null, mousePos, AppForm);

            if (HistoryItems.Count > 0)
            {
                // The Clear entry is offered only when there is something to clear; the Past
                // Flight Trail toggle is always present and is highlighted as the default.
                menu.AddItem("[Clear History]", ImPath.UI("Back.png"), ClearHistory);
            }

            menu.AddItem<bool>("Show Past Flight Trail", Constants.ImagesDir+"FlightTrails.png", false, MainMenuController.SettingsMenu_PastFlights);
            menu.HighlightLastItem();

            var isIfrLicense = License.Instance.IncludesIFR;

            // Entries are added oldest first, so the HighlightLastItem call after the loop marks
            // the newest one.
            foreach (IHistoryItem item in HistoryItems)
            {
                string text = "";
                string icon = "";

                if (item is AirportHistoryItem)
                {
                    AirportHistoryItem itemAirport = item as AirportHistoryItem;
                    string code = itemAirport.AirportCode;

                    var info = NavDB.Find.AirportByCode(itemAirport.AirportCode);
                    // Shows the ICAO code when the navigation database has the airport; otherwise
                    // the stored code is kept.
                    if (info.IsValid)
                    {
                        code = info.MoreInfo.ICAO_Code;
                    }
                    text = code + " - Airport Info";
                    icon = Constants.ImagesDir+"Airport.png";
                }
                else if (item is Charts.FileSet)
                {
                    Charts.FileSet itemChart = (Charts.FileSet)item;

                    // Because && binds tighter than ||, this skips legends always, and skips
                    // non-diagram charts when the license lacks IFR. Diagrams stay listed under
                    // either license.
                    if (!isIfrLicense && !itemChart.IsDiagram || itemChart.IsLegend)
                    {
                        continue;
                    }

                    text = itemChart.AirportCode + " - "+itemChart.NiceName;
                    icon = Menu.GetChartMenuIcon(itemChart);
                }
                else if (item is lorriRo.Sketching.Sketch)
                {
                    text = (item as lorriRo.Sketching.Sketch).Name;
                    // Sketches pass an icon name, not a file path as the other entry types do.
                    icon = "SketchMode";
                }

                menu.AddItem<IHistoryItem>(text, icon, item, ShowHistoryItem);
            }
            menu.HighlightLastItem();
            menu.Show();
        }

        /// <summary>
        /// The menu callback for a history entry; the menu item's tag carries the history item.
        /// </summary>
        public void ShowHistoryItem(Coordinate clickCoord, Point clickPoint, object tag)
        {
            if (tag is AirportHistoryItem)
            {
                AirportHistoryItem itemAirport = (AirportHistoryItem)tag;
                // Load returns a new item to use in place of the stored one; its ActiveAirport
                // supplies both the location and the object for the context options.
                itemAirport = itemAirport.Load() as AirportHistoryItem;
                UI.Instance.ShowContextOptions(itemAirport.ActiveAirport.Location, itemAirport.ActiveAirport, false);
            }
            else if (tag is Charts.FileSet)
            {
                Charts.FileSet itemChart = (Charts.FileSet)tag;
                var isLegend = itemChart.IsLegend;
                // Charts switch the map into chart mode for that file set.
                lorriRo.Charts.Controller.SetMapModeToChart(itemChart);
            }
            else if (tag is lorriRo.Sketching.Sketch)
            {
                lorriRo.Sketching.Sketch itemSketch = tag as lorriRo.Sketching.Sketch;
                // Sketches are reopened by name in sketch-pad mode.
                SketchModeManager.Instance.StartSketchMode(SketchMode.SketchPad, itemSketch.Name);
            }
        }

        private void ClearHistory(Coordinate clickCoord, Point clickPoint, object tag)
        {
            // Nothing changes unless the user answers Yes.
            if (iMessageBox.ShowModal(null, "Do you want to Clear the History?\n(cannot be undone)",
                "Clear History?", iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
            {
                // The record of fullscreen airport diagrams already shown is cleared together with
                // the history.
                lorriRo.Charts.Controller.FullscreenAirportDiagramsShown.Clear();
                HistoryItems.Clear();
                // Saving right away leaves a file holding just the version line and a count of 0.
                _SaveHistory();
            }
        }
        public void SaveCurrentFlightPlan()
        {
            // planSyncLock serializes saving and loading, so the active plan is never read and
            // written at the same time.
            Lock.Execute(planSyncLock, "AppLogic.SaveCurrentFlightPlan", () =>
            {
                CurrentState.FlightPlan.SaveActive();
            });
        }

        /// <summary>
        /// Never returns null: a load error is shown in a modal box, and a failed or empty load
        /// produces a new empty FlightPlan.
        /// </summary>
        private FlightPlan LoadCurrentFlightPlan()
        {
            FlightPlan fp = null;
            Lock.Execute(planSyncLock, "AppLogic.LoadCurrentFlightPlan", () =>
            {
                try
                {
                    fp = FlightPlan.LoadActive();
                }
                catch (Exception err)
                {
                    iMessageBox.ShowModal(AppForm, "Error while opening previous flight plan: " + err.Message, "Error", iMessageBox.Buttons.OK);
                }
            });

            if (fp == null)
            {
                fp = new FlightPlan();
            }
            return fp;
        }


        public void FlightPlan_FlightPlanChanged(FlightPlan flightPlan, FlightPlan.ChangeEvent evt)
        {
            // While a route line is being dragged, the plan is not saved; the map is still marked
            // changed so it redraws.
            if (!_isDraggingRoute)
            {
                SaveCurrentFlightPlan();
            }

            CurrentState.AviationMap.SetMapChanged("PlanChanged");

            // Each plan change also reruns the full visibility and layout pass.
            SetComponentVisibility();
        }

        public void FlightPlan_TargetIndexChanged(Waypoint oldTarget, Waypoint newTarget)
        {
            if (!_isDraggingRoute)
            {
                SaveCurrentFlightPlan();
            }
            CurrentState.AviationMap.SetMapChanged("TargetIndexChanged");
        }

        //
        // ButtonFade Logic
        //
        private bool FadeButtons(int alphaFactor)
        {
            var oldAreButtonsFaded = _areButtonsFaded;
            _areButtonsFaded = alphaFactor < MaxButtonAlpha;

            // Staying faded does nothing. Staying unfaded is reapplied at most three more times
            // before further calls are skipped, and any change between faded and unfaded resets
            // that count to 0. Example: four unfade calls in a row apply, apply, apply, then
            // return false on the fourth.
            if (_areButtonsFaded && oldAreButtonsFaded)
            {
                return false;
            }
            else if (!_areButtonsFaded && !oldAreButtonsFaded)
            {
                if (_unfadeButtonCount >= 3)
                {
                    return false;
                }
                _unfadeButtonCount++;
            }
            else
            {
                _unfadeButtonCount = 0;
            }


            if (!_areButtonsFaded)
            {
                foreach (var btn in _mapButtons)
                {
                    // Unfading sets the alpha directly on every map button's first overlay and
                    // marks it dirty, without animation.
                    btn.Overlays[0].AlphaFactor = alphaFactor;
                    btn.Overlays[0].IsDirty = true;
                }
            }
            else
            {
                foreach (var btn in _mapButtons)
                {
                    bool show = btn.Visible;

                    // When fading, the recenter button is never animated, and the warnings button
                    // is left alone while it throbs or its alerts form is open, so both keep their
                    // current alpha.
                    if (btn == _picReCenter)
                    {
                        show = false;
                    }
                    else if (btn == _picWarnings)
                    {
                        if (btn.IsThrobbing || UI.Instance.IsAlertsFormVisible)
                        {
                            show = false;
                        }
                    }

                    if (show)
                    {
                        // Only buttons still marked to show get the animated fade.
                        btn.Overlays[0].FadeTo(alphaFactor);
                    }
                }
            }
            return true;
        }

        public bool IsPinchInProgress
        {
            // Pinch state is a deadline, not a flag: it reads true until the application time
            // passes _timeWhenPinchNotActive.
            get { return Time.ApplicationTime < _timeWhenPinchNotActive; }
            set
            {
                // Setting false while a pinch is still active marks the map changed so it redraws
                // at full quality; setting false when already inactive does nothing extra.
                if (!value && value != IsPinchInProgress)
                {
                    CurrentState.AviationMap.SetMapChanged("IsPinchInProgress");
                }
                if (value)
                {
                    // Each true write pushes the deadline 3 s ahead; for example, set at t = 10 s,
                    // it reads true until t = 13 s unless renewed.
                    _timeWhenPinchNotActive = Time.ApplicationTime + Time.FromSeconds(3);
                }
                else
                {
                    _timeWhenPinchNotActive = Time.Zero;
                }
            }
        }

        private void ConfigureLeftSideButtons()
        {
            // Hidden buttons are passed as null, so _ConfigLeftSideButtons skips them and the
            // visible ones close up without a gap.
            MapPictureBox btnWarnings = _picWarnings.Visible ? _picWarnings : null;
            MapPictureBox btnReCenter = _picReCenter.Visible ? _picReCenter : null;
            MapPictureBox btnSwitchMaps = _picSwitchMaps.Visible ? _picSwitchMaps : null;
            // The order matters: ReCenter is placed lowest, then SwitchMaps, then Warnings above
            // it.
            _ConfigLeftSideButtons(btnReCenter, btnSwitchMaps, btnWarnings);
            _picWarnings.IsOffScreen = false;
        }

        /// <summary>
        /// Stacks the given buttons up the left edge from the bottom. Example: Height 480,
        /// MapBtnSize 64 and no adjustments start y at 480 - 128 - 4 = 348; the buttons land at
        /// 348, 280 and 212.
        /// </summary>
        private void _ConfigLeftSideButtons(params MapPictureBox[] buttons)
        {
            int y = Constants.Height - (2 * MapBtnSize) - 4;

            if (UI.Instance.IsPlateBrowserShowing)
            {
                // When the plate browser is showing, narrow screens (width below 640) move the
                // stack up by the browser offset, and wider screens move it down one button
                // height.
                if (Constants.Width < 640)
                {
                    y -= _plateBrowserOffset;
                }
                else
                {
                    y += MapBtnSize;
                }
            }

            if (_btnNexradInfo.Visible)
            {
                // A visible radar info button takes room at the bottom, so the stack starts that
                // much higher.
                y -= _btnNexradInfo.Size.Height;
            }

            foreach (var btn in buttons)
            {
                if (btn != null)
                {
                    btn.IsOffScreen = false;
                    btn.Location = new Point(0, y);
                    y -= MapBtnSize + 4;
                }
            }
        }

        /// <summary>
        /// Recomputes which map buttons and instruments are shown, enabled and faded, switches
        /// quick-draw mode, and lays out the left-side buttons. MapControl visibility changes are
        /// deferred until the finally block, and instruments apply their visibility only if ending
        /// the deferral returns true. Exceptions are logged with a limit rather than thrown.
        /// </summary>
        public void SetComponentVisibility()
        {
            try
            {
                MapControl.DeferVisibilityChanges(true);

                // The full layout runs only when the map mode or the zoomed airport view differs
                // from the last values seen, and never in instrument-panel mode.
                if (AviationMap.Instance.Mode != _lastMapMode || _lastAirportsView != AviationMap.Instance.IsZoomedAirportView)
                {
                    _lastAirportsView = AviationMap.Instance.IsZoomedAirportView;

                    if (!AviationMap.Instance.IsInstrumentPanelMode)
                    {
                        PositionControls();
                    }
                }

                if (_btnNexradInfo != null && _btnNexradInfo.Visible)
                {
                    // The radar info button is hidden once radar is off the map, quick draw is on,
                    // or the map mode ranks below Chart; this code never turns it back on.
                    if (!Radar.IsShownOnMap || CurrentState.AviationMap.QuickDrawMode || CurrentState.AviationMap.MapModeType < AviationMap.ModeType.Chart)
                    {
                        _btnNexradInfo.Visible = false;
                    }
                }

                Obstruction.Layer.IsVectorMode = (CurrentState.AviationMap.MapModeType == AviationMap.ModeType.Vector);
                Obstruction.Layer.UpdateShown();

                if (_picSwitchMaps == null)
                {
                    // This return skips the rest of the try and also the fade logic after the
                    // finally block; only the finally block still runs.
                    return;
                }

                //
                // Temp fix for rendering 
                //
                bool quickDraw = ForceNextQuickDraw || CurrentState.AviationMap.MouseIsDown ||
                    CurrentState.AviationMap.IsRouteDragging || IsPinchInProgress ||
                    CurrentState.AviationMap.IsPanZoomAnimating || _hScrolling != 0 || _vScrolling != 0 || !UI.IsUIInitialized;

                if (quickDraw)
                {
                    // Quick draw is never used in instrument-panel or sketch mode, even while
                    // touching or animating.
                    if (CurrentState.AviationMap.IsInstrumentPanelMode || CurrentState.AviationMap.IsSketchMode)
                    {
                        quickDraw = false;
                    }
                }

                // The map is marked changed only when quick-draw mode actually switches, not on
                // every call.
                if (CurrentState.AviationMap.QuickDrawMode != quickDraw)
                {
                    CurrentState.AviationMap.QuickDrawMode = quickDraw;
                    CurrentState.AviationMap.SetMapChanged("SetComponentVis.QuickDrawChanged");
                }

                bool inAirportDiagram = AviationMap.Instance.IsZoomedAirportView;
                bool inPlatesMode = IsPlatesMode || inAirportDiagram;
                bool inNonRefPlatesMode = AviationMap.Instance.IsNonGeorefPlatesMode;

                if (inNonRefPlatesMode)
                {
                    Charts.GeorefPlateLayer layer = lorriRo.Charts.Controller.ActiveLayer;
                    // A non-georeferenced plates mode is treated as georeferenced once the active
                    // plate layer's current chart has georeference info, which lets the
                    // orientation buttons be enabled below.
                    if (layer != null && layer.CurrentChart != null && layer.CurrentChart.HasGeorefInfo)
                    {
                        inNonRefPlatesMode = false;
                    }
                }

                bool isVisible;
                // Every map button is made visible first; the code after this hides or disables
                // only specific ones.
                foreach (var picMapButton in _mapButtons)
                {
                    isVisible = true;
                    picMapButton.Visible = isVisible;
                }

                // Switch Maps
                isVisible = false;
                // Switch Maps is shown only outside plates and instrument-panel modes, and only
                // for VFR/IFR maps or when a tile layer exists in a non-custom mode.
                if (!inPlatesMode && !IsInstrumentPanel)
                {
                    if (AviationMap.Instance.IsVFRorIFR || (CurrentState.AviationMap.CurrentTileLayer2 != null && AviationMap.Instance.MapModeType != AviationMap.ModeType.Custom))
                    {
                        isVisible = true;
                    }
                }

                _picSwitchMaps.Visible = isVisible;

                _SetPicWarningsEnabled(_picWarnings.Enabled);

                // The grouping reads as: (not tracking the airplane, or no automatic pitch/yaw, or
                // auto-display airports on the ground with auto-taxi off while on the ground) and
                // not instrument panel, plate browser, non-georeferenced plates or sketch mode.
                _SetPicReCenterEnabled(
                    (!CurrentState.AviationMap.TrackingAirplane || !EFIS.Instance.AutoUpdatePitchYaw ||
                        CurrentState.Settings.AutoDisplayAirportsWhenOnGround &&
                        !AutoTaxiController.Instance.IsEnabled && FlightPhaseManager.Instance.IsOnGround) &&
                    !IsInstrumentPanel && !UI.Instance.IsPlateBrowserShowing &&
                    CurrentState.AviationMap.MapModeType != AviationMap.ModeType.NonGeorefPlates &&
                    !AviationMap.Instance.IsSketchMode);

                // Plate Browser
                Charts.GeorefPlateLayer plateLayer = lorriRo.Charts.Controller.ActiveLayer;
                _SetPicPlateOptionsEnabled(plateLayer);

                // The north-up and track-up buttons are updated only while north-up is on screen
                // and there are no routes; exactly one of the two is visible, and both share one
                // enabled state.
                if (!_picNorthUp.IsOffScreen && RealPlan.Routes == null)
                {
                    var isNorthUp = CurrentState.Settings.MapOrientation != Map.OrientationMode.TrackUp;
                    _picNorthUp.Visible = isNorthUp;
                    _picTrackUp.Visible = !isNorthUp;
                    _picTrackUp.Enabled = !IsInstrumentPanel && !inNonRefPlatesMode;
                    _picNorthUp.Enabled = _picTrackUp.Enabled;
                }

                if (IsPlatesMode)
                {
                    _picPlateMode_Rotate.Enabled = CurrentState.Settings.MapOrientation != Map.OrientationMode.TrackUp;

                    // Page buttons are always visible in plates mode but enabled only when the
                    // active chart has more than one file.
                    bool multiPage = CurrentState.ActiveChartFiles != null && CurrentState.ActiveChartFiles.Filenames.Count > 1;
                    _picPlateMode_PrevPage.SetVisibleAndEnabled(true, multiPage);
                    _picPlateMode_NextPage.SetVisibleAndEnabled(true, multiPage);
                }

                //
                // InstrumentPanel
                //
                if (!quickDraw)
                {
                    foreach (InstrumentControl inst in CurrentState.ActiveInstruments)
                    {
                        isVisible = inst.IsRelevant;
                        inst.Visible = isVisible;
                    }
                }

                //
                // Button (and instrument) Fading
                //
                if (quickDraw)
                {
                    foreach (var btn in _mapButtons)
                    {
                        // In quick draw every button and opacity-capable instrument drops to alpha
                        // 64, and instruments without opacity support are hidden.
                        btn.AlphaFactor = 64;
                    }

                    foreach (InstrumentControl ins in CurrentState.ActiveInstruments)
                    {
                        if (ins.SupportsOpacity)
                        {
                            ins.AlphaFactor = 64;
                        }
                        else
                        {
                            ins.Visible = false;
                        }
                    }

                    _areButtonsFaded = true;
                    // With MaxButtonAlpha set to 64, FadeButtons(64) counts as not faded, since 64
                    // is not below 64. Because _areButtonsFaded was just set true, that is a
                    // change of state, so the count resets and all overlays are set to alpha 64
                    // right away.
                    MaxButtonAlpha = 64;
                    FadeButtons(64);
                }
                else
                {
                    // Outside quick draw the button ceiling goes back to 255 by day or 192 at
                    // night, and all instruments return to full opacity.
                    MaxButtonAlpha = DefaultMaxButtonAlpha;
                    foreach (InstrumentControl ins in CurrentState.ActiveInstruments)
                    {
                        ins.AlphaFactor = 255;
                    }
                }

                Banner.Update();

                isVisible = !IsInstrumentPanel;

                _picZoomIn.SetVisibleAndEnabled(isVisible, CurrentState.AviationMap.CanZoomIn);
                _picZoomOut.SetVisibleAndEnabled(isVisible, CurrentState.AviationMap.CanZoomOut);

                if (!UI.Instance.IsPlateBrowserShowing)
                {
                    // Map orientation follows the setting except while the plate browser is
                    // showing.
                    CurrentState.AviationMap.Orientation = CurrentState.Settings.MapOrientation;
                }

                ConfigureLeftSideButtons();
            }
            catch (Exception err)
            {
                Log.ErrorLimited("AppLogic.SetComponentVisibilty() - exception: {0}", err);
            }
            finally
            {
                // DeferVisibilityChanges(false) ends the deferral; only when it returns true do
                // instruments apply their pending visibility, with failures logged.
                if (MapControl.DeferVisibilityChanges(false))
                {
                    try
                    {
                        foreach (InstrumentControl inst in CurrentState.ActiveInstruments)
                        {
                            inst.ApplyVisibility();
                        }
                    }
                    catch (Exception err)
                    {
                        Log.ErrorLimited("SetComponentVisiblity.ApplyVisibility() - failed: {0}", err);
                    }
                }
            }

            // Button Fading
            int MillisecondsToFade = AviationMap.Instance.MapModeType == AviationMap.ModeType.NonGeorefPlates ? 1400 : 3000;
            // Because && binds tighter than ||, the buttons fade in instrument-panel mode always,
            // and otherwise only after the idle time exceeds the limit (1400 ms on
            // non-georeferenced plates, 3000 ms elsewhere) outside sketch mode. Any other case
            // unfades them.
            if (IsInstrumentPanel || CurrentState.AviationMap.TimeSinceLastTouch().Milliseconds > MillisecondsToFade &&
                !AviationMap.Instance.IsSketchMode)
            {
                if (!_areButtonsFaded)
                {
                    // The fade is started only on the change to faded, toward the user's
                    // FadedAlpha setting.
                    AreButtonsFaded = true;
                    FadeButtons(CurrentState.Settings.FadedAlpha);
                }
            }
            else
            {
                UnFadeButtons();
            }
        }

        public static int DefaultMaxButtonAlpha
        {
            get
            {
                return CurrentState.IsNightMode ? 192 : 255;
            }
        }

        /// <summary>
        /// Brings the buttons back to the current MaxButtonAlpha; the map's touch timer restarts
        /// only when FadeButtons actually applied the change.
        /// </summary>
        public void UnFadeButtons()
        {
            AreButtonsFaded = false;
            if (FadeButtons(MaxButtonAlpha))
            {
                CurrentState.AviationMap.OnTouched();
            }
        }

        public void Settings_IsNightModeChanged()
        {
            AdjustBackLightForDayNightMode(CurrentState.IsNightMode);
        }

        public void AdjustBackLightForDayNightMode(bool isNightMode)
        {
        }

        //
        // Update Weather
        //
        public static DateTime TimeOfLastWeatherUpdate { get; private set; }

        public Time EarliestTimeForNextWeatherUpdate
        {
            get { return _earliestTimeForNextWeatherUpdate; }
            set
            {
                // The clamp applies only once the updater has a last update time; a later update
                // can never be scheduled earlier than that time plus the minimum interval.
                // Example: last update at 100 s with a 60 s minimum turns a requested 120 s into
                // 160 s.
                var safeTime = Time.Zero;
                if (lorriRo.Updating.Updater.LastUpateTime.Milliseconds > 0)
                {
                    safeTime = lorriRo.Updating.Updater.LastUpateTime + WeatherUpdateInterval_Minimum;
                    if (value < safeTime)
                    {
                        value = safeTime;
                    }
                }
                _earliestTimeForNextWeatherUpdate = value;
            }
        }

        public void OnApplicationEnterBackground()
        {
            // The flight phase at the moment of going to the background decides, on return,
            // whether weather refreshes soon.
            _phaseOnEnteringBackground = FlightPhaseManager.Instance.CurrentPhase;
            IsApplicationInBackground = true;
            SetDefaultWeatherUpdateInterval(IsApplicationInBackground);
            // -1 schedules the next update one full interval ahead, using the background interval
            // just set.
            SetNextWeatherUpdateTime(-1);
        }

        public void OnApplicationEnterForeground()
        {
            Banner.IsHidden = false;

            FlightPhaseManager.OnResumeApplication();
            lorriRo.Adsb.AdsbDevice.OnResumeApplication();

            IsApplicationInBackground = false;
            SetDefaultWeatherUpdateInterval(IsApplicationInBackground);

            // Only if the app went to the background while at or before Taxiing is weather
            // scheduled 3 s after resuming; otherwise the normal schedule stands.
            if (_phaseOnEnteringBackground <= FlightPhase.Taxiing)
            {
                SetNextWeatherUpdateTime(3);
            }

            // The first lock-up check runs 3 s after resuming, with a count of 0.
            Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(3), () => { _CheckForApplicationLockup(0); });
            
            MainActivity.Instance.HandleDeepLink();
        }
        /// <summary>
        /// Runs every 2 s while rendering stays blocked and nothing explains it (foreground, no
        /// modal form, no pinch, lock-up detection not suppressed). Any check that is not blocked
        /// stops the chain, because nothing is rescheduled. Example: the 8th blocked check, about
        /// 17 s after resume, restarts rendering; the 9th re-enables map rendering; the 10th, about
        /// 21 s after resume, shows a message and restarts the application.
        /// </summary>
        void _CheckForApplicationLockup(int lockupCount)
        {
            bool blocked = IsMapRenderingDisabled || !CurrentState.AviationMap.IsRendering;

            if (!IsApplicationInBackground && UI.Instance.ActiveModalForm == null && blocked && 
                !CurrentState.AviationMap.IsPinchInProgress && !CurrentState.AviationMap.DoNotDetectLockup_UntilNextMouseDown)
            {
                if (++lockupCount == 8)
                {
                    var map = AviationMap.Instance;
                    Log.Warn("App appears locked up: {0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}", IsMapRenderingDisabled,
                        map.IsRendering, map.IsPinchInProgress, map.IsMultiTouch, map.IsBeingTouched, 
                        map.IsTouchDisabledUntilNextRender, map.MouseIsDown, AviationMap.EarliestTimeForNextRender);
                    // Clearing the earliest render time removes any scheduled delay that could
                    // keep the map from rendering.
                    AviationMap.ClearEarliestTimeForNextRender("AppLockedUp");

                    if (!map.IsRendering)
                    {
                        map.ForcedStartRendering("ApplicationLockedUp");
                        MessageControl.AddMessage(10, "Application Rendering Restarted...");
                    }
                }
                else if (lockupCount == 9)
                {
                    Log.Warn("App still appears locked up: {0}, {1}", IsMapRenderingDisabled, CurrentState.AviationMap.IsRendering);
                    if (IsMapRenderingDisabled)
                    {
                        IsMapRenderingDisabled = false;
                    }
                }

                if (lockupCount >= 10)
                {
                    Log.Error("iFly appears to be locked up.  Shutting down the application now.");
                    iMessageBox.ShowModal(null, "iFly appears to be locked up.  Tap 'OK' to proceed with application shutdown.\n\nWe apologize for this inconvenience.", "iFly Lock-Up Detected", iMessageBox.Buttons.OK);
                    Platform.Instance.RestartApplication();
                }
                else
                {
                    Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), () => { _CheckForApplicationLockup(lockupCount); });
                }
            }
            else
            {
                lockupCount = 0;
            }
            

        }

        /// <summary>
        /// The background interval wins; otherwise the interval depends on whether the weather
        /// layer is shown on the map.
        /// </summary>
        public void SetDefaultWeatherUpdateInterval(bool isBackground)
        {
            if (isBackground)
            {
                WeatherUpdateInterval = WeatherUpdateInterval_Background;
            }
            else if (WeatherLayer.IsShownOnMap)
            {
                WeatherUpdateInterval = WeatherUpdateInterval_Default_Weather;
            }
            else
            {
                WeatherUpdateInterval = WeatherUpdateInterval_Default;
            }
        }

        /// <summary>
        /// Secs til next update.
        /// </summary>
        /// <param name="secondsTilNextUpdate"></param>
        public void SetNextWeatherUpdateTime(int secondsTilNextUpdate)
        {
            // A negative value means one full WeatherUpdateInterval from now; zero or more means
            // that many seconds. Either way the clamping setter can push the time later.
            if (secondsTilNextUpdate < 0)
            {
                EarliestTimeForNextWeatherUpdate = Time.ApplicationTime + WeatherUpdateInterval;
            }
            else
            {
                EarliestTimeForNextWeatherUpdate = Time.ApplicationTime + Time.FromSeconds(secondsTilNextUpdate);
            }
        }

        private void PerformWeatherUpdate(object sender, EventArgs e)
        {
            PerformWeatherUpdate();
        }
        public void PerformWeatherUpdate()
        {
            // Past Taxiing, weather updates stop when in-flight updates are disabled, unless the
            // user asked for this one.
            if (!CurrentState.Settings.EnableInFlightWeatherUpdates &&
                !IsNextWeatherUpdateUserRequested && FlightPhaseManager.Instance.CurrentPhase > FlightPhase.Taxiing)
            {
                return;
            }

            if (IsApplicationInBackground || IsMapRenderingDisabled)
            {
                return;
            }

            if (Time.ApplicationTime < EarliestTimeForNextWeatherUpdate)
            {
                return;
            }

            // Updates are held off while the license form is the current modal form.
            if (UI.Instance.CurrentModalForm != null && UI.Instance.CurrentModalForm.BaseTypeName == "BaseLicenseForm")
            {
                return;
            }

            if (IsWeatherUpdateInProgress || DataUpdateForm.Instance != null)
            {
                Log.WarnLimited("PerformWeatherUpdater() - cancelled, as updating is already occurring");
                return;
            }

            // The next allowed time moves forward before the request is set, so repeated calls
            // inside the interval return early.
            EarliestTimeForNextWeatherUpdate = Time.ApplicationTime + WeatherUpdateInterval;

            // Start the updater thread
            if (_weatherUpdater == null)
            {
                _weatherUpdater = ThreadLoop.CreateLowPriority("WeatherUpdater", _ConductWeatherUpdates);
                _weatherUpdater.MillisecondDelay = 1000 * 3;
                _weatherUpdater.Start();
            }

            Log.Info("Kicking off Weather Update... : {0}, {1}", _isWeatherUpdateRequested, AreInternetWeatherUpdatesEnabled);

            // Only sets the request flag; the actual update runs on the updater loop.
            _isWeatherUpdateRequested = true;
        }

        public bool IsConductingWeatherUpdate { get; private set; }

        /// <summary>
        /// Blocks the calling thread for up to 3 s (12 polls of 250 ms) while it tries to reconnect
        /// when no weather base URL is known.
        /// </summary>
        public void RequestImmediateWeatherUpdate(string reason)
        {
            if (Manifest.WxBaseURL == null)
            {
                Manifest.RetryInternetConnection(null);
                // 3 sec delay
                for (int i = 0; i < 12; i++)
                {
                    Utilities.ThreadSleep(250);
                    if (Manifest.WxBaseURL != null)
                    {
                        break;
                    }
                }
            }

            if (Manifest.WxBaseURL == null)
            {
                MessageControl.AddMessage(5, "Weather Update Failed.  Not Connected.");
            }
            else
            {
                Time now = Time.ApplicationTime;

                // Asking for now goes through the clamping setter, so if the minimum interval
                // since the last update has not passed, the stored time comes back later than now.
                EarliestTimeForNextWeatherUpdate = now;


                Log.Info("Requesting Immediate Weather Update: {0}", reason);


                // Equal times mean the clamp did not apply, so the update may run now; otherwise
                // the user is told it is too soon.
                if (EarliestTimeForNextWeatherUpdate.Milliseconds == now.Milliseconds)
                {
                    NexradLayer.IsShowForced = false;
                    // The forced and user-requested flags let PerformWeatherUpdate pass its
                    // in-flight check.
                    IsNextWeatherUpdateForced = true;
                    IsNextWeatherUpdateUserRequested = true;
                    PerformWeatherUpdate();
                    Radar.Client.TriggerQuickSynch();
                    MessageControl.AddMessage(5, "Internet Weather Update Started...");
                }
                else
                {
                    MessageControl.AddMessage(5, "Too soon for Weather Update...");
                }
            }
        }

        //
        // Network Settings Changed
        //
        public bool AreInternetWeatherUpdatesEnabled
        {
            get
            {
                // False only when an ADS-B device exists, is transmitting, and the controller's
                // connection is UDP; in every other case internet weather is allowed.
                return !lorriRo.Adsb.AdsbDevice.IsTransmissionActive || lorriRo.Adsb.AdsbDevice.ActiveInstance == null ||
                    !(lorriRo.SerialDevices.AdsbController.Instance.ConnectionStatus == lorriRo.SerialDevices.AdsbController.ConnectionStatusENUM.UDP);
            }
        }

        //
        // Data Sync -- Upload
        //
        public void RequestDeviceSyncUpload()
        {
            // Only sets a flag; nothing is uploaded here.
            _isDeviceSyncUploadRequested = true;
        }

        //
        // IsWxThread()
        //
        public bool IsWxThread()
        {
            // Compares the current thread with the stored weather thread by reference.
            return (Thread.CurrentThread == _wxThread);
        }
    }

    #endregion
}
