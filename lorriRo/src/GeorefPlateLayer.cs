/*
 * Drives the chart menus. It asks which procedure path (transition) to load for a plate, walks a
 * departure's runway and transition choices, and switches plate pages. It also shows, hides and
 * full-screens airport diagrams and handles other local chart menu actions. Menu callbacks only
 * receive a coordinate, a mouse point and a tag, so the menu entry points first store the plate,
 * procedure, path and completion callback in static fields that later callbacks read. They must
 * therefore run before any callback fires. The same nonzero step that cycles to the next or
 * previous path recurs in the procedure and runway selectors. Beside the menus sit a georeferenced
 * zoom-ratio helper, Win32 helpers that pass length-prefixed bytes through named memory mappings,
 * and a loader that decodes a bitmap from a condo container file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using lorriRo.Core;
using lorriRo.MapLayers;


namespace lorriRo
{
    public partial class Charts
    {
        public partial class GeorefPlateLayer : Map.VectorLayer, IHasOpacity
        {
            /// <summary>
            /// Show the numbered menus for plate/dp/star selection (typically called for single click on plate link or tap on the Plate button)
            /// </summary>
            public static void SelectProcedureForPlate(Charts.FileSet plate, ArincDB.IProcedurePath path, Point mouseLoc, Action<ArincDB.IProcedure, string, Point> callback)
            {
                // The completion callback and the plate, procedure and path are kept in static
                // fields because the menu callbacks that finish the selection have no other way to
                // reach them.
                s_SelectProcedureCallback = callback;
                s_CurrentPlate = plate;
                s_CurrentProcedure = path.Procedure;
                s_CurrentProcPath = path;

                // Shows the menu with autoSelectIncr 0, and replaces s_CurrentProcedure with the
                // database's procedure for s_CurrentPlate.
                _SelectProcedureToLoad(mouseLoc);
            }

            static void _SelectShowPlateBrowser(Coordinate coord, Point mouseLoc, Charts.FileSet plate)
            {
                // The coordinate and mouse point are ignored; the browser opens on the plate's own
                // airport and chart type.
                UI.Instance.ShowPlateBrowser(plate.Airport, plate.ChartType, plate, false, false);
            }

            static void _SelectProcedureToLoad(Point clickpoint)
            {
                // Depends on s_CurrentPlate being set already; the procedure comes from the
                // database lookup, not from whatever the caller held.
                ArincDB.IProcedure proc = ArincDB.Instance.GetProcedureForChart(s_CurrentPlate);
                _SelectProcedureToLoad(Coordinate.Null, clickpoint, proc);
            }

            static void _SelectProcedureToLoad(Coordinate coord, Point mouseLoc, ArincDB.IProcedure proc)
            {
                // A step of 0 means a menu is shown instead of cycling to a neighbouring path.
                SelectProcedureToLoad(coord, mouseLoc, proc, s_CurrentProcPath, s_SelectProcedureCallback, 0);
            }

            /// <summary>
            /// autoSelectIncr chooses the mode. 0 builds a menu. A positive value loads the path
            /// after the currently marked one, and a negative value loads the one before it. In
            /// both cases the choice wraps around the ends of the list. The static fields are
            /// overwritten before the null check, so a null proc still clears the previous
            /// selection state.
            /// </summary>
            public static void SelectProcedureToLoad(Coordinate coord, Point mouseLoc, ArincDB.IProcedure proc, ArincDB.IProcedurePath procPath, Action<ArincDB.IProcedure, string, Point> callback, int autoSelectIncr)
            {
                s_CurrentProcedure = proc;
                s_CurrentProcPath = procPath;
                s_SelectProcedureCallback = callback;

                if (proc == null)
                    return;

                // showMenu and selectNext are always opposites, so every later branch is either
                // menu building or silent cycling.
                bool selectNext = (autoSelectIncr != 0);
                bool showMenu = !selectNext;
                String trans1 = null;
                String trans2 = null;

                bool autoSelect = false;
                String selId = "";

                Charts.FileSet plate = proc.Plate;
                List<String> pathIDS = new List<String>(proc.GetAllPathIDs(!selectNext));
                // Page choices appear only in non-georeferenced plate mode and only when the plate
                // has more than one image file.
                bool hasPlateViewPageChoices = AviationMap.Instance.MapModeType == AviationMap.ModeType.NonGeorefPlates &&
                                               plate.Filenames.Count > 1;

                // With exactly one path and no page choice there is nothing to pick, so the path
                // loads directly, even in cycling mode.
                if (!hasPlateViewPageChoices && pathIDS.Count == 1)
                {
                    _LoadSelectedProcedurePath(coord, mouseLoc, pathIDS[0]);
                    return;
                }

                Charts.FileSet currentChart = CurrentState.FlightPlan.GetLoadedPlateProcedure(proc.Plate)?.Plate;

                string currID = procPath.FullID;

                PopupMenu menu = null;

                if (showMenu)
                    menu = new PopupMenu("Select Transition", coord, mouseLoc);

                if (showMenu && hasPlateViewPageChoices)
                {
                    if (plate.Filenames.Count == 2)
                    {
                        // Page is zero-based, but the menu tag is the one-based number
                        // _OnSelectPage expects. On page 0 the item offers page 2; on page 1 it
                        // offers page 1.
                        int pageOption = (plate.Page == 0) ? 2 : 1;
                        menu.AddItem("View Page #" + pageOption, "SmallMenuPlates.png", pageOption, _OnSelectPage);
                    }
                    else
                    {
                        // With three or more pages a submenu lists them all, and the plate itself
                        // is passed as the tag.
                        menu.AddItem("Select Page Number", "SmallMenuPlates.png", proc.Plate, _SelectPlatePage);
                    }

                    menu.HighlightLastItem();
                }

                // Departures with multiple transitions use ids of the form "runway.transition" and
                // get a runway item plus a transition list, instead of a flat list of ids.
                if (proc.PlateType == Charts.Type.Departure && proc.HasMultiTransitions)
                {
                    // add 1 so the full transition is selected
                    int dotPosition = 1 + currID.IndexOf('.');

                    // Example: for "RW09.ABC", IndexOf gives 4, so dotPosition is 5 and transition
                    // is "ABC". With no dot, IndexOf is -1, dotPosition becomes 0 and the whole id
                    // is used. A trailing dot gives dotPosition == Length, which also falls back
                    // to the whole id.
                    string transition = (dotPosition > 0 && dotPosition < currID.Length) ?
                                              currID.Substring(dotPosition) :
                                              currID;

                    // The runway part is everything before the dot: "RW09" in the example above.
                    // With no dot it is "---", which means no runway is selected.
                    string rwyTrans = (dotPosition > 0) ? currID.Substring(0, dotPosition - 1) : "---";
                    List<String5> rwys = new List<String5>(proc.GetTransition1IDS());
                    List<String5> trans2s = new List<String5>(proc.GetTransition2IDS());

                    // logic to deal with rwy-rwydir only departures (must come after the previous code)
                    if ((dotPosition <= 0) && currID.StartsWith("RW"))
                    {
                        rwyTrans = currID;
                        if (trans2s.Count > 0)
                        {
                            transition = (string)trans2s[0];
                            currID = rwyTrans + "." + transition;
                        }
                    }

                    // Full path ids for the transition items are built as this prefix plus the
                    // transition name, for example "RW09." + "ABC". Without a runway the prefix is
                    // "---.".
                    selId = rwyTrans + ".";
                    bool shouldCheckRwyMark = (rwyTrans != "---");

                    // When there are several runways but at most one second transition, the
                    // transition list is skipped and control goes straight to the runway selector
                    // with the same step. In menu mode that opens the runway menu.
                    if (trans2s.Count < 2 && rwys.Count > 1)
                    {
                        /* Do not show the transition2s menu since one option already selected (backed out of
                         transition2s menu} */
                        s_HasDualTransitions = false;
                        // The step is passed on, so cycling moves through runways rather than
                        // transitions in this case.
                        _SelectDepartureRunway(coord, mouseLoc, rwyTrans, autoSelectIncr);

                        return;
                    }
                    s_HasDualTransitions = true;
                    if (showMenu)
                    {
                        string rwyOptn = (shouldCheckRwyMark) ? "Runway: " + rwyTrans : "Select Runway";
                        // The tag is a string, so this item's callback is the string overload of
                        // _SelectDepartureRunway, which reopens the runway menu.
                        menu.AddItem(rwyOptn, menu.CheckImage(shouldCheckRwyMark), rwyTrans, _SelectDepartureRunway);
                        menu.HighlightLastItem();
                    }
                    // In cycling mode trans2 keeps the first entry for wrapping forward and trans1
                    // trails one entry behind. A marked entry then either arms autoSelect, so the
                    // next iteration loads its successor, or loads the predecessor at once.
                    foreach (String5 tran2 in trans2s)
                    {
                        if (null == trans2)
                            trans2 = tran2.Value;

                        // Compares as String5 values, so the transition string is converted before
                        // the comparison.
                        bool mrkd = ((tran2 == (String5)transition) ? true : false);

                        if (showMenu)
                        {
                            menu.AddItem((string)tran2, menu.RadioImage(mrkd), selId + tran2.Value, _LoadSelectedProcedurePath);
                            if (mrkd)
                                menu.HighlightLastItem();
                        }
                        else
                        {
                            // Reached on the iteration after the marked entry when stepping
                            // forward, so this entry is the next one.
                            if (autoSelect)
                            {
                                _LoadSelectedProcedurePath(coord, mouseLoc, selId + tran2.Value); // Load this procedure
                                return;
                            }
                            if (mrkd)
                            {
                                if (autoSelectIncr > 0)
                                    autoSelect = true;
                                else
                                {
                                    // When the marked entry is first there is no predecessor yet,
                                    // so nothing loads here and the fallback after the loop wraps
                                    // to the last entry.
                                    if (null != trans1)
                                    {
                                        _LoadSelectedProcedurePath(coord, mouseLoc, selId + trans1);
                                        return;
                                    }
                                }
                            }
                        }
                        trans1 = tran2.Value;
                    }
                }
                else
                {
                    // Same cycling scheme as the departure branch, applied to whole path ids.
                    // selId stays empty here, so the ids are used as they are.
                    foreach (String pathID in pathIDS)
                    {
                        if (null == trans2)
                            trans2 = pathID;
                        // A path counts as current if it equals the current FullID or extends it
                        // as "FullID (…)". So "X" marks both "X" and "X (…)".
                        bool mrkd = procPath != null ? pathID == procPath.FullID || pathID.StartsWith(procPath.FullID + " (") : false;
                        if (showMenu || procPath == null)
                        {
                            if (procPath != null)
                            {
                                menu.AddItem(pathID, menu.RadioImage(mrkd), pathID, _LoadSelectedProcedurePath);
                                if (mrkd)
                                    menu.HighlightLastItem();
                            }
                            else
                            {
                                // Without a current path the items get no radio image, because
                                // nothing can be marked.
                                menu.AddItem(pathID, (string)null, pathID, _LoadSelectedProcedurePath);
                            }
                        }
                        else
                        {
                            if (autoSelect)
                            {
                                _LoadSelectedProcedurePath(coord, mouseLoc, pathID); // Load this procedure
                                return;
                            }
                            if (mrkd)
                            {
                                if (autoSelectIncr > 0)
                                    autoSelect = true;
                                else
                                {
                                    if (null != trans1)
                                    {
                                        _LoadSelectedProcedurePath(coord, mouseLoc, trans1);
                                        return;
                                    }
                                }
                            }
                        }

                        trans1 = pathID;
                    }
                }
                // Only the cycling fallback remains: no neighbour was loaded inside the loop.
                if (showMenu)
                    menu.Show();
                else
                {
                    // Forward wraps to the first id, since the marked one was last or none was
                    // marked. Backward uses the last id seen, since the marked one was first or
                    // none was marked.
                    String id = autoSelectIncr > 0 ? trans2 : trans1;
                    _LoadSelectedProcedurePath(coord, mouseLoc, selId + id);
                }
            }

            static void _SelectPlatePage(Coordinate coord, Point mouseLoc, Charts.FileSet plate)
            {
                // Lists one item per image file. The tag is the one-based page number.
                PopupMenu menu = new PopupMenu("Select Page" + " - " + plate.ChartType.ToString(), coord, mouseLoc);

                for (int pg = 1; pg <= plate.Filenames.Count; pg++)
                {
                    menu.AddItem("View Page #" + pg.ToString(), (string)null, pg, _OnSelectPage);
                    // Page is zero-based, so page index 0 highlights item 1.
                    if (pg == plate.Page + 1)
                        menu.HighlightLastItem();
                }

                menu.Show();
            }

            static void _OnSelectPage(Coordinate coord, Point mouseLoc, int pageNum)
            {
                // Converts the one-based tag to the zero-based index. The page count comes from
                // s_CurrentPlate, not from the menu's plate, so SelectProcedureForPlate must have
                // stored the plate being paged.
                if (s_CurrentPlate != null && pageNum <= s_CurrentPlate.Filenames.Count)
                    CurrentState.App.SetActivePlatePage(pageNum - 1);
            }

            static void _SelectDepartureRunway(Coordinate coord, Point mouseLoc, string rwyTID)
            {
                // The string overload serves as a menu callback, for example for the "Runway:"
                // item. It always reopens the runway menu, because the step is 0.
                _SelectDepartureRunway(coord, mouseLoc, rwyTID, 0);
            }

            /// <summary>
            /// With step 0 it builds the runway menu and marks rwyTID. With a nonzero step it wraps
            /// through the procedure's first transitions, exactly as SelectProcedureToLoad does,
            /// and finishes through the String5 overload.
            /// </summary>
            static void _SelectDepartureRunway(Coordinate coord, Point mouseLoc, string rwyTID, int autoSelectIncr)
            {
                // Calling up this method without a runway selected should show all runways
                // Selecting a runway (or none) persists that selection and calls up this method again
                // This is smart enough to recognize that there is only one runway in the persisted
                // list, so it doesn't create an intermediate list and calls the select method for that
                // one runway.

                PopupMenu menu = null;
                bool showMenu = autoSelectIncr == 0;
                if (showMenu)
                    menu = new PopupMenu("Select Departure Runway", coord, mouseLoc);

                String5 trans1 = new String5(rwyTID);

                // Deselecting is offered only when a runway is actually set. "---" is the value
                // meaning none.
                if (showMenu && (rwyTID != "---"))
                {
                    // The String5 tag routes this item to the String5 overload, so the path is
                    // rebuilt with "---" as its runway.
                    menu.AddItem("Deselect Runway", ImPath.UI("Back.png"), new String5("---"), _SelectDepartureRunway);
                    menu.HighlightLastItem();
                }

                String5 transPrev = String5.Empty;
                String5 firstTrans = String5.Empty;
                bool autoSelect = false;

                foreach (String5 trans in s_CurrentProcedure.GetTransition1IDS())
                {
                    // An EncodedValue of 0 marks an empty String5. That is how the first runway is
                    // captured for wrapping and how "no previous entry" is detected.
                    if (firstTrans.EncodedValue == 0)
                        firstTrans = trans;
                    bool mrkd = (trans.EncodedValue == trans1.EncodedValue) ? true : false;

                    if (showMenu)
                    {
                        // A String5 tag, so picking a runway completes the selection through the
                        // String5 overload instead of reopening this menu.
                        menu.AddItem((string)trans, menu.RadioImage(mrkd), trans, _SelectDepartureRunway);
                        if (mrkd)
                            menu.HighlightLastItem();
                    }
                    else
                    {
                        /* Should not ever happen since this only occurs when there is a list of transition1's, and
                         * no transition2's */
                        s_HasDualTransitions = false;
                        if (autoSelect)
                        {
                            _SelectDepartureRunway(coord, mouseLoc, trans);
                            return;
                        }
                        if (mrkd)
                        {
                            if (autoSelectIncr > 0)
                                autoSelect = true;
                            else if (transPrev.EncodedValue != 0)
                            {
                                _SelectDepartureRunway(coord, mouseLoc, transPrev);
                                return;
                            }
                        }
                    }

                    transPrev = trans;
                }

                if (showMenu)
                    menu.Show();
                else
                {
                    // Forward wraps to the first runway; backward, or no match at all, ends on the
                    // last runway visited.
                    String5 rTrans = autoSelectIncr > 0 ? firstTrans : transPrev;
                    _SelectDepartureRunway(coord, mouseLoc, rTrans);
                }
            }

            /// <summary>
            /// Keeps the current path's transition and pairs it with the chosen runway. When the
            /// path has no second transition (EncodedValue 0), the first one is used in its place.
            /// </summary>
            static void _SelectDepartureRunway(Coordinate coord, Point mouseLoc, String5 rwyTID5)
            {
                // Called once a runway is selected

                String5 rwyTrans;
                String5 trans;

                string currPathID = s_CurrentProcPath.FullID;
                s_CurrentProcedure.GetPathTransitions(currPathID, out rwyTrans, out trans);
                if (trans.EncodedValue == 0)
                    trans = rwyTrans;
                // Replacing the stored path means a later menu marks this newly chosen path.
                s_CurrentProcPath = s_CurrentProcedure.GetPath(rwyTID5, trans);
                // The stored callback receives the rebuilt path's full id, not the runway id.
                s_SelectProcedureCallback(s_CurrentProcedure, s_CurrentProcPath.FullID, mouseLoc);
            }

            static void _LoadSelectedProcedurePath(Coordinate coord, Point mouseLoc, String pathID)
            {
                // Adapts the menu callback signature to the stored completion callback and uses
                // the procedure remembered in s_CurrentProcedure.
                s_SelectProcedureCallback(s_CurrentProcedure, pathID, mouseLoc);
            }

            /// <summary>
            /// Matches the completion callback signature, so it can itself be passed as the
            /// callback. It loads the named path into the current flight plan, flags the map as
            /// changed and refreshes the flight plan form.
            /// </summary>
            static void _LoadSelectedProcedurePath(ArincDB.IProcedure proc, string pathID, Point mouseLoc)
            {
                proc.GetPath(pathID).LoadToFlightPlan(CurrentState.FlightPlan);
                AviationMap.Instance.SetMapChanged("ProcedureLoaded");
                UI.Instance.RefreshFlightPlanForm();
                // The options menu is redrawn only when the plate browser is hidden and an active
                // layer is still trying to show.
                if (!UI.Instance.IsPlateBrowserShowing && ActiveLayer != null && ActiveLayer.IsTryingToShow)
                {
                    // When you select a path while the options menu is showing, redisplay it after changing the name and loading the procedure.
                    ActiveLayer._ShowActiveChartOptions(mouseLoc, Airport.Header.Null, false);
                }
            }

            #region Local menu sub functions for approaches, DPs and Stars

            void _TogglePinningForCurrentPlate(Coordinate coord, Point mouseLoc, Charts.FileSet chart)
            {
                // A pinned diagram that is about to be unpinned is hidden first, and its airport
                // diagram visibility is turned off.
                if (chart.IsDiagram && chart.IsPinned)
                {
                    HideAptDiagram = true;
                    Charts.Controller.SetAirportDiagramVisibility(chart.AirportCode, false);
                }
                // Pinning toggles for the layer's CurrentChart, not for the chart tag. The options
                // menu then reopens at the point it was first shown, not at the click point.
                CurrentState.FlightPlan.TogglePlatePinning(CurrentChart, false);
                if (UI.Instance.IsPlateBrowserShowing)
                    UI.Instance.RefreshPlateBrowser();
                ShowActiveChartOptions(chart, _showOptionsMouseLoc, Airport.Header.Null, false);
            }


            /// <summary>
            /// In diagram mode, wusses out the diagram
            /// </summary>
            static void _ExitFullscreenMode_Diagrams(Coordinate coord, Point mouseLoc, object tag)
            {
                Charts.FileSet.DefaultDiagramsToFullscreen = false; // If you exit from the local menu, don't auto re-enter
                // Passing true asks GoBackToMapMode to show the chart on the map.
                _GoBackToMap(true);
            }

            public static void _GoBackToMap(Coordinate coord, Point mouseLoc, object tag)
            {
                // The menu-callback form returns to the map without showing the chart on it.
                _GoBackToMap(false);
            }

            static void _GoBackToMap(bool showChartOnMap)
            {
                CurrentState.App.GoBackToMapMode(ActiveLayer, showChartOnMap);
            }

            void _ViewAirportInformation(Coordinate coord, Point mouseLoc, Airport.Header airport)
            {
                // The plate browser is closed before the airport's context options open at its
                // location.
                UI.Instance.HidePlateBrowser(true);
                UI.Instance.ShowContextOptions(airport.Location, airport, false);
            }

            #endregion

            #region Local menu methods - diagrams


            public void _HideDiagram(Coordinate coord, Point mouseLoc, object tag)
            {
                // Leaves full screen and turns off diagram visibility for the active layer's
                // airport.
                HideAptDiagram = true;
                Charts.FileSet.ShowInFullScreen = false;
                if (GeorefPlateLayer.ActiveLayer != null && GeorefPlateLayer.ActiveLayer.CurrentChart != null)
                    Charts.Controller.SetAirportDiagramVisibility(GeorefPlateLayer.ActiveLayer.CurrentChart.AirportCode, false);
                // Returns to normal map mode unless the current chart is georeferenced and not
                // full screen; such a chart can stay drawn on the map.
                if (null != CurrentChart && !CurrentChart.HasGeorefInfoAndNotFullscreen)
                    AviationMap.Instance.EnsureNormalMapMode();
                // The opacity form is closed for this layer, and the map is flagged for redraw.
                UI.Instance.HideOpacityForm(this);
                CurrentState.AviationMap.SetMapChanged("DiagramHidden");
            }

            /// <summary>
            /// Smart enough to handle approach diagrams
            /// </summary>
            public static void _ShowDiagram_Smart(Coordinate coord, Point mouseLoc, Airport.Details airportDetails)
            {
                // Full screen is used only when the default says so and airport details are
                // available, because the diagram is fetched from those details.
                if (Charts.FileSet.DefaultDiagramsToFullscreen && airportDetails != null)
                    _ShowFullScreen_Diagrams(coord, mouseLoc, airportDetails);
                else
                    _ShowDiagram(coord, mouseLoc, null);
            }

            public static void _ShowDiagram(Coordinate coord, Point mouseLoc, object tag)
            {
                _ShowDiagram_ForApt(coord, mouseLoc, Airport.Header.Null);
            }

            ///<summary> Apt == Airport.Header.Null if showing normal diagram</summary>
            public static void _ShowDiagram_ForApt(Coordinate coord, Point mouseLoc, Airport.Header apt)
            {
                // Plate options are forced on, and the diagram is cleared of its hidden flag even
                // when no layer is active.
                CurrentState.App.AlwaysShowPlateOptions = true;
                if (ActiveLayer != null)
                {
                    GeorefPlateLayer layer = ActiveLayer;
                    // The plate overlay delegates to the georeferenced diagram overlay, except in
                    // non-georeferenced plate mode, where the plate layer shows the diagram
                    // itself.
                    if ((object)layer == (object)PlateOverlay && AviationMap.Instance.MapModeType != AviationMap.ModeType.NonGeorefPlates)
                        layer = GeoDiagramOverlay;
                    layer.Controller.CheckForDiagram(Map.Instance, false, apt);
                    if (null != layer.CurrentChart)
                        Charts.Controller.SetAirportDiagramVisibility(layer.CurrentChart.AirportCode, true);

                    // Only at zoom level 10 and above does the map switch into the diagram's chart
                    // mode.
                    if (AviationMap.Instance.ZoomLevel >= 10)
                        Charts.Controller.SetMapModeToChart(layer.CurrentChart);
                }
                HideAptDiagram = false;

                CurrentState.AviationMap.SetMapChanged("DiagramShown");
            }

            public static void _ShowFullScreen_Diagrams(Coordinate coord, Point mouseLoc, Airport.Details airportDetails)
            {
                // With no diagram for the airport nothing changes, including the full-screen
                // default.
                var chart = airportDetails.GetAirportDiagram();
                if (null != chart)
                {
                    Charts.FileSet.DefaultDiagramsToFullscreen = true;
                    ShowFullScreen(chart, Charts.Controller.ActiveLayer.Controller);
                }
            }

            /// <summary>
            /// ChartToShowFullScreen is a re-entry guard. A nested call logs, clears the guard and
            /// returns without showing anything. The finally block clears it after a normal pass or
            /// an exception.
            /// </summary>
            public static void ShowFullScreen(Charts.FileSet chart, Charts.Controller controller)
            {
                if (ChartToShowFullScreen != null)
                {
                    Log.ErrorLimited("ShowFullScreen already in progress: {0}, {1}", chart, ChartToShowFullScreen);
                    ChartToShowFullScreen = null;
                    return;
                }
                try
                {
                    ChartToShowFullScreen = chart;
                    // Sketch charts are treated as altimeter setting views. They neither record
                    // the current state nor count as entered from realview.
                    bool isAltimeterSetting = chart != null && chart.ChartType == Charts.Type.Sketch;
                    WasFullScreenEnteredFromRealview = AviationMap.Instance.IsDiagramOrRealviewShowing && !isAltimeterSetting;

                    // Similar to _GoBackToMap (which records at !isSketch), but a little bit is different. And this implementation is a bit more sound.
                    if (!isAltimeterSetting)
                    {
                        // Records a named snapshot before leaving the current view. A rendering
                        // image layer is recorded as "REALVIEW"; a zoomed airport view is recorded
                        // under "Zoom_" plus its airport code.
                        if (lorriRo.MapLayers.ImageLayer.IsInstanceRendering)
                        {
                            CurrentState.RecordCurrentState("REALVIEW");
                        }
                        else if (AviationMap.Instance.IsZoomedAirportView)
                        {
                            CurrentState.RecordCurrentState("Zoom_" + AviationMap.Instance.ZoomedAirportInView.Value.AirportCode);
                        }
                    }

                    UI.Instance.HideOpacityForm(controller.Layer);
                    if (chart != null)
                    {

                        // Only georeferenced charts turn on the full-screen flag.
                        if (chart.HasGeorefInfo)
                            Charts.FileSet.ShowInFullScreen = true;

                        if (chart.IsDiagram)
                        {
                            // This is a diagram. Only set diagram mode.
                            Charts.Controller.SetMapModeToChart(chart);
                        }
                        else
                        {
                            // This is a plate. Do everything we need to do.
                            controller.ShowChart(chart, true);
                            EFIS.Instance.EnsureNotActive();
                            // A LastMapScale of 0 means no saved view, so the map keeps its
                            // current scale and center.
                            if (chart.LastMapScale != 0)
                            {
                                AviationMap.Instance.SetScale(chart.LastMapScale);
                                AviationMap.Instance.CenterLocation = chart.LastMapCenter;
                            }
                        }

                        CurrentState.AviationMap.SetMapChanged("ShowApproachFullScreen");
                    }
                }
                finally
                {
                    ChartToShowFullScreen = null;
                }
            }

            #endregion

            #region Local menu methods - approaches

            public static void _HideApproaches(Coordinate coord, Point mouseLoc, object tag)
            {
                // The setting is saved at once, so the plate layer stays hidden across restarts.
                CurrentState.Settings.ShowPlatesOnMap = false;
                CurrentState.Settings.Save();
                UI.Instance.HidePlateBrowser(true);
                CurrentState.AviationMap.SetMapChanged("ApproachLayerHidden");
            }

            public void _InvertColors(Coordinate coord, Point mouseLoc, Charts.FileSet currentChart)
            {
                ActiveLayer.InvertColors();
                // Reopens the options menu at its original point. currentChart must be non-null,
                // because its airport is read.
                _ShowActiveChartOptions(_showOptionsMouseLoc, currentChart.Airport, false);
            }

            void _SetOpacity(Coordinate coord, Point mouseLoc, object tag)
            {
                if (ActiveLayer == null || ActiveLayer.CurrentChart == null)
                    return;
                // Remembers the chart class plural for the opacity form, which shows for the
                // active layer. A diagram is also made visible so the change can be seen.
                OpacityFormChartClass = ActiveLayer.CurrentChart.ChartClassNamePlural;
                UI.Instance.ShowOpacityForm(ActiveLayer);
                if (ActiveLayer.CurrentChart.IsDiagram)
                    _ShowDiagram(coord, mouseLoc, null);
            }

            void _ViewMorePlates(Coordinate coord, Point mouseLoc, Charts.FileSet chart)
            {
                if (ActiveLayer == null || ActiveLayer.CurrentChart == null)
                    return;

                // A null tag falls back to the active layer's chart. The guard above ensures that
                // chart exists.
                if (null == chart)
                    chart = ActiveLayer.CurrentChart;
                Menu.SelectPlateType(chart, chart.Airport, null, true, true, false, false);
            }

            #endregion

            // POINT math
            private double GetZoomAmt(Map map)
            {
                if (map.MapInfo.Scale != _mapScaleUsedForCalculation)
                {
                    Charts.GeoRefPoint ptA = _georefInfo.RefPoints[0];
                    Charts.GeoRefPoint ptB = _georefInfo.RefPoints[1];

                    // Offsets are fractions of the image size. An Xoffset of 0.25 on an
                    // 800-pixel-wide image gives x = 200, truncated to an integer.
                    int startX = (int)(ptA.Xoffset * _chartImage.Width);
                    int startY = (int)(ptA.Yoffset * _chartImage.Height);
                    int endX = (int)(ptB.Xoffset * _chartImage.Width);
                    int endY = (int)(ptB.Yoffset * _chartImage.Height);

                    double pointDist = MathUtil.DistanceBetweenPoints(startX, startY, endX, endY);
                    // The start and end variables are reused as out parameters and now hold the
                    // reference points' projected screen positions.
                    map.Projection.CoordToScreenXY_Precise(ptA.Location, out startX, out startY);
                    map.Projection.CoordToScreenXY_Precise(ptB.Location, out endX, out endY);

                    double screenDist = MathUtil.DistanceBetweenPoints(startX, startY, endX, endY);
                    _lastZoomAmt = screenDist / pointDist;
                    _mapScaleUsedForCalculation = map.MapInfo.Scale;
                }

                return _lastZoomAmt;
            }

            Point HighResCoordToScreenPoint(Coordinate coord, MapProjection p)
            {
                int x, y;
                // Uses the projection's precise conversion rather than the ordinary screen
                // mapping.
                p.CoordToScreenXY_Precise(coord, out x, out y);
                return new Point(x, y);
            }

            /// <summary>
            /// Active whenever the controller's active layer has a chart loaded.
            /// </summary>
            bool IHasOpacity.IsActive { get { return Charts.Controller.ActiveLayer != null && Charts.Controller.ActiveLayer.CurrentChart != null; } }




            #region class MMF
            ///<summary> A helper class for moving data from one application to another using Memory-Mapped Files
            ///</summary>
            public class MMF
            {
                /// <summary>
                /// Data layout: a 4-byte length in machine byte order, then the payload. The named
                /// mapping is created or opened with maxBytes capacity, and only length + 4 bytes
                /// are viewed, so maxBytes must be at least that large.
                /// </summary>
                public static void WriteSharedData(IntPtr sourceLocation, int length, string name, int maxBytes)
                {
                    uint size;
                    IntPtr destCopy;

                    size = (uint)(length + 4);

                    // Passing INVALID_HANDLE_VALUE as the file handle gives a mapping backed by
                    // the system paging file, shared by name rather than tied to a disk file.
                    destCopy = WinLibrary.MapViewOfFile(WinLibrary.CreateFileMapping(WinConst.INVALID_HANDLE_VALUE, null, (uint)WinConst.PAGE_READWRITE, 0, (uint)maxBytes, name), (uint)WinConst.FILE_MAP_WRITE, 0, 0, size);
                    // The length prefix goes first, so readers can size their buffer before
                    // copying.
                    Marshal.Copy(BitConverter.GetBytes(length), 0, destCopy, 4);
                    // The payload starts 4 bytes in, just after the prefix.
                    WinLibrary.MemoryCopy((IntPtr)(destCopy.ToInt64() + 4), sourceLocation, (uint)length);
                }


                /// <summary>
                /// Writes the ASCII contents of a string to a memory-mapped file.
                /// </summary>
                /// <param name="data">The string to be written to the file.</param>
                /// <param name="name">The name of the memory-mapped file.</param>
                /// <param name="maxBytes">Size of the file, in bytes.</param>
                public static void WriteSharedData(string data, string name, int maxBytes)
                {
                    // ASCII encoding replaces characters outside 0–127 with '?', so non-ASCII text
                    // does not round-trip.
                    WriteSharedData(Encoding.ASCII.GetBytes(data), name, maxBytes);
                }


                public static unsafe void WriteSharedData(byte[] bytes, string name, int maxBytes)
                {
                    // The array is pinned, so the garbage collector cannot move it during the
                    // native copy.
                    fixed (byte* pArray = bytes)
                    {
                        WriteSharedData((IntPtr)pArray, bytes.Length, name, maxBytes);
                    }
                }

                /// <summary>
                /// Reads the first int in a memory-mapped file to determine the length of the total written data.
                /// </summary>
                /// <param name="mapName">The name of the memory-mapped file.</param>
                public static int GetSharedDataLength(string mapName)
                {
                    // Returns 0 when the mapping or the view cannot be obtained, which callers
                    // treat as no data.
                    int returnValue = 0;

                    // CreateFileMapping with an existing name returns that existing mapping, so
                    // this reads the writer's prefix. A size of 4 covers just the length.
                    IntPtr fileHandle2 = WinLibrary.CreateFileMapping(WinConst.INVALID_HANDLE_VALUE, null, (uint)WinConst.PAGE_READONLY, 0, 4, mapName);
                    if (fileHandle2 != IntPtr.Zero)
                    {
                        IntPtr source2 = WinLibrary.MapViewOfFile(fileHandle2, (uint)WinConst.FILE_MAP_READ, 0, 0, 4);
                        if (source2 != IntPtr.Zero)
                        {
                            byte[] intBuf = new byte[4];
                            Marshal.Copy(source2, intBuf, 0, 4);
                            returnValue = BitConverter.ToInt32(intBuf, 0);
                        }
                        WinLibrary.CloseHandle(fileHandle2);
                    }

                    return returnValue;
                }

                /// <summary>
                /// Reads all data from the specified memory-mapped file as an ASCII string.
                /// </summary>
                /// <param name="mapName">The name of the file.</param>
                /// <param name="data">The string contents of the file (may contain trailing null characters).</param>
                public static void ReadSharedData(string mapName, out string data)
                {
                    byte[] bytes;
                    ReadSharedData(mapName, out bytes);
                    // An empty array yields an empty string.
                    data = Encoding.ASCII.GetString(bytes, 0, bytes.Count());
                }

                /// <summary>
                /// Reads all data from the specified memory-mapped file.
                /// </summary>
                /// <param name="mapName">The name of the file.</param>
                /// <param name="bytes">The byte contents of the file.</param>
                public static unsafe void ReadSharedData(string mapName, out byte[] bytes)
                {
                    // The length is read first so the buffer is sized exactly. A length of zero or
                    // less yields an empty array, and no copy happens.
                    int len = GetSharedDataLength(mapName);
                    if (len > 0)
                    {
                        // The buffer is pinned so its address can go to the native copy.
                        bytes = Utilities.AllocateBytes("GPL.MMFC.ReadSharedData", len);
                        fixed (byte* pArr = bytes)
                        {
                            IntPtr destCopy = (IntPtr)pArr;
                            ReadSharedData(mapName, destCopy, len);
                        }
                    }
                    else
                        bytes = new byte[0];
                }

                /// <summary>
                /// Copies length bytes that follow the 4-byte prefix. targetLocation must have room
                /// for length bytes.
                /// </summary>
                public static void ReadSharedData(string mapName, IntPtr targetLocation, int length)
                {
                    IntPtr fileHandle = WinLibrary.CreateFileMapping(WinConst.INVALID_HANDLE_VALUE, null, (uint)WinConst.PAGE_READWRITE, 0, 4, mapName);
                    if (fileHandle != IntPtr.Zero)
                    {
                        // The view covers the prefix plus the payload, so the copy stays inside
                        // it.
                        IntPtr source = WinLibrary.MapViewOfFile(fileHandle, (uint)WinConst.FILE_MAP_READ, 0, 0, (uint)(4 + length));
                        if (source != IntPtr.Zero)
                        {
                            WinLibrary.MemoryCopy(targetLocation, (IntPtr)(source.ToInt64() + 4), (uint)length);
                        }
                        WinLibrary.CloseHandle(fileHandle);
                    }
                }
            }
            #endregion


            #region class WinConst
            /// <summary>
            /// Win32 page-protection and view-access flag values used by the mapping helpers above.
            /// </summary>
            public class WinConst
            {
                public const int PAGE_READWRITE = 0x04;
                public const int PAGE_READONLY = 0x02;
                public const int FILE_MAP_READ = 0x04;
                public const int FILE_MAP_WRITE = 0x02;
                /// <summary>
                /// The all-ones handle value that selects a paging-file-backed mapping when passed
                /// as the file handle.
                /// </summary>
                public static uint INVALID_HANDLE_VALUE = 0xffffffff;
            }
            #endregion

            #region class WinLibrary
            /// <summary>
            /// Kernel32 and advapi32 entry points used for raw memory copies and named file
            /// mappings.
            /// </summary>
            public class WinLibrary
            {
                /// <summary>
                /// Copy memory from one location to another (length specified in bytes)
                /// </summary>
                /// <param name="destPointer">Destination to copy memory to</param>
                /// <param name="srcPointer">Source memory location to copy from</param>
                /// <param name="bytesToCopy">Length of bytes to copy</param> 
                [DllImport("Kernel32.dll", CharSet = CharSet.Auto, EntryPoint = "RtlMoveMemory", SetLastError = true)]
                public static extern void MemoryCopy(IntPtr destPointer, IntPtr srcPointer, uint bytesToCopy);


                /// <summary>
                /// Creates or opens a file or I/O device.
                /// </summary>
                /// <param name="lpFileName">The name of the file to create or open.</param>
                /// <param name="dwDesiredAccess">The access to the file (Read, Write and Read/Write)</param>
                /// <param name="dwShareMode">Share mode for the file</param>
                /// <param name="lpSecurityAttributes">Security attributes</param>
                /// <param name="dwCreationDisposition">Specifies the action to take on files that exist or do not exist.</param>
                /// <param name="dwFlagsAndAttributes">Specifies the file attributes and flags for the file.</param>
                /// <param name="hTemplateFile">Handle to a template file with the GENERIC_READ access right.</param>
                [DllImport("Kernel32.dll", CharSet = CharSet.Auto, EntryPoint = "CreateFile", SetLastError = true)]
                public static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess,
                                                        uint dwShareMode, IntPtr lpSecurityAttributes,
                                                        uint dwCreationDisposition, uint dwFlagsAndAttributes,
                                                        IntPtr hTemplateFile);

                /// <summary>
                /// Creates or opens a named or unnamed file mapping object for a specified file.
                /// </summary>
                /// <param name="hFile">The hFile parameter should be a handle to the file from which to create a mapping object.</param>
                /// <param name="lpAttributes">Security attributes with read/Write permissions</param>
                /// <param name="flProtect">Protection for the file when mapped</param>
                /// <param name="dwMaximumSizeHigh">High word of the maximum size to map</param>
                /// <param name="dwMaximumSizeLow">Low word of the maximum size to map</param>
                /// <param name="lpName">Name of the mmf</param>
                [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateFileMapping", SetLastError = true)]
                public static extern IntPtr CreateFileMapping(uint hFile,
                                                              NTKernel.SecurityAttributes lpAttributes,
                                                              uint flProtect, uint dwMaximumSizeHigh,
                                                              uint dwMaximumSizeLow, string lpName);


                /// <summary>
                /// Opens a named file mapping object
                /// </summary>
                /// <param name="dwDesiredAccess">Read/Write permissions</param>
                /// <param name="bInheritHandle">Whether or not a new process can inherit the handle</param>
                /// <param name="lpName">Name of the file mapping object to be opened</param>
                [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "OpenFileMapping", SetLastError = true)]
                public static extern IntPtr OpenFileMapping(uint dwDesiredAccess,
                                                            bool bInheritHandle,
                                                            string lpName);

                /// <summary>
                /// Maps a view of a file into the address space of the calling process
                /// </summary>
                /// <param name="hFileMappingObject">File mapping object to be mapped into address space</param>
                /// <param name="dwDesiredAccess">Read/Write permissions</param>
                /// <param name="dwFileOffsetHigh">High word of the offset where mapping should begin</param>
                /// <param name="dwFileOffsetLow">Low word of the offset at which mapping should begin</param>
                /// <param name="dwNumberOfBytesToMap">Number of bytes to be mapped </param>
                [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "MapViewOfFile", SetLastError = true)]
                public static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject,
                                                          uint dwDesiredAccess,
                                                          uint dwFileOffsetHigh,
                                                          uint dwFileOffsetLow,
                                                          uint dwNumberOfBytesToMap);


                /// <summary>
                /// Unmaps a mapped view of a file from the calling process's address space
                /// </summary>
                /// <param name="lpBaseAddress">A pointer to the base address of the view that is to be unmapped</param>
                [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "UnmapViewOfFile", SetLastError = true)]
                [return: MarshalAs(UnmanagedType.VariantBool)]
                public static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

                /// <summary>
                /// Closes Windows handle
                /// </summary> 
                [DllImport("Kernel32.dll", EntryPoint="CloseHandle")]
                public static extern bool CloseHandle(IntPtr handle);


                /// <summary>
                /// Security data for VISTA
                /// </summary>
                public struct SECURITY_DESCRIPTOR
                {
                    public Byte revision;
                    public Byte size;
                    public short control;
                    public IntPtr owner;
                    public IntPtr group;
                    public IntPtr sacl;
                    public IntPtr dacl;
                }


                /// <summary>
                /// Initializes a security descriptor
                /// </summary>
                /// <param name="sd">New reference initialized security descriptor</param> 
                /// <param name="dwRevision">Revision level</param>
                [DllImport("advapi32.dll", EntryPoint = "InitializeSecurityDescriptor", SetLastError = true)]
                public static extern bool InitializeSecurityDescriptor(ref SECURITY_DESCRIPTOR sd, uint dwRevision);


                /// <summary>
                /// Sets flags for a Vista security descriptor
                /// </summary>
                /// <param name="sd">SECURITY_DESCRIPTOR structure to set flags to</param>
                [DllImport("advapi32.dll", EntryPoint = "SetSecurityDescriptorDacl", SetLastError = true)]
                public static extern bool SetSecurityDescriptorDacl(ref SECURITY_DESCRIPTOR sd, bool daclPresent, IntPtr dacl, bool daclDefaulted);
            }
            #endregion


            #region class NTKernel
            /// <summary>
            /// A second set of kernel32 declarations, which takes handles as UInt32 and also covers
            /// semaphores.
            /// </summary>
            public class NTKernel
            {
                [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
                [return: MarshalAs(UnmanagedType.VariantBool)]
                internal static extern bool CloseHandle(UInt32 hHandle);

                [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
                internal static extern UInt32 GetLastError();

                [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
                internal static extern UInt32 CreateSemaphore(NTKernel.SecurityAttributes auth, Int32 initialCount, Int32 maximumCount, String name);

                [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
                internal static extern UInt32 WaitForSingleObject(UInt32 hHandle, UInt32 dwMilliseconds);

                [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
                [return: MarshalAs(UnmanagedType.VariantBool)]
                internal static extern bool ReleaseSemaphore(UInt32 hHandle, Int32 lReleaseCount, out Int32 lpPreviousCount);

                [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
                internal static extern IntPtr CreateFileMapping(uint hFile, SecurityAttributes lpAttributes, uint flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

                [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
                internal static extern IntPtr OpenFileMapping(UInt32 dwDesiredAccess, bool bInheritHandle, string lpName);

                [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
                internal static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, uint dwNumberOfBytesToMap);

                [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
                [return: MarshalAs(UnmanagedType.VariantBool)]
                internal static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);



                /// <summary>
                /// Sequential layout means the fields marshal in declared order: length,
                /// descriptor, then the inherit flag.
                /// </summary>
                [StructLayout(LayoutKind.Sequential)]
                public class SecurityAttributes
                {
                    private UInt32 nLegnth = 12;
                    private Object lpSecurityDescriptor = null;
                    [MarshalAs(UnmanagedType.VariantBool)]
                    private Boolean bInheritHandle = true;

                    public SecurityAttributes(Object securityDescriptor)
                    {
                        this.lpSecurityDescriptor = securityDescriptor;
                    }
                }
            }
            #endregion

            public partial class OutOfProcessLoader
            {
                static int s_NextOopID;

                public static Bitmap LoadFromCondoFile(string condoFilename, string filename)
                {
                    // Find the index
                    string currentCondoFilename;
                    // Splits the container path into its directory and its current file name,
                    // which is returned through the out parameter.
                    string dir = Utilities.Paths.GetDirectoryForFilePath(condoFilename, out currentCondoFilename);
                    CondoFile container = AirportCharts.GetStreamedCondoFile(condoFilename, filename, false); // Try with local cache of file to avoid any weirdness...
                    // Falls back to a searchable index built from the directory, then to the
                    // streamed lookup with true. Null is returned only when all three sources
                    // fail.
                    if (null == container)
                        container = CondoFile.SearchableIndex.Create(dir, currentCondoFilename);
                    if (null == container)
                        container = AirportCharts.GetStreamedCondoFile(condoFilename, filename, true);
                    if (null == container)
                        return null;
                    // Passed by ref as a scratch buffer for GetFile; it starts out null.
                    byte[] tempByteBank = null;
                    using (MemoryStream ms = container.GetFile(filename, ref tempByteBank))
                    {
                        // The named entry is read into a memory stream and decoded as a bitmap.
                        return new Bitmap(ms);
                    }
                }
            }
        }

    }
}
