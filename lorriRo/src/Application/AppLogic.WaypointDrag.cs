/*
 * Part of AppLogic that handles map buttons, waypoint drags on the route map, GPS updates, the
 * alerts toggle and keeping a point in view while zooming. When a drag ends, ShowSnapToPrompt
 * builds a popup menu that can tie the waypoint to a nearby airport, navaid, fix or custom
 * location, keep it as a bare lat/lon, or swap it for an airway. Choosing an entry runs
 * Menu_AssociateWaypoint or Options_InsertAirway, and cancelling runs
 * ShowSnapToPrompt_CancelFlightPlanChanges. The drag handlers and the menu actions share the
 * dragged waypoint in _lastDraggedRoute and the open menu in _dragRouteMenu. The GPS handlers
 * store each new reading in the persistent state and recompute flight-plan statistics.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using static lorriRo.ArincDB;
using static lorriRo.AviationMap;
using static lorriRo.Charts;
using lorriRo.Data;
using lorriRo.MapControls;
using lorriRo.MapLayers;
using static lorriRo.NavDB;
using static lorriRo.Utilities;
using SkiaSharp;
using File = System.IO.File;

namespace lorriRo.Application
{
    internal partial class AppLogic
    {
        #region AddButton

        /// <summary>
        /// Adds a button to the map, or moves one that already exists. The control is built only
        /// when pic is null, so the image load and the Click subscription happen once per button.
        /// Every call updates location and size and re-adds the control to the map under name.
        /// </summary>
        private void AddButton(ref MapPictureBox pic, string name, Point location, System.Drawing.Size size, MapControl.ClickEventHandler clickEvent, AlphaBitmap abm = null)
        {
            if (pic == null)
            {
                // The image name without extension is the base for the normal, mask and disabled
                // image paths.
                var path = Constants.ImagesDir + name;
                pic = new MapPictureBox();
                var maskPath = (path + "_mask.png");
                // A missing mask file becomes null, so the bitmap loads without a mask.
                if (!Paths.FileExists(maskPath))
                    maskPath = null;

                // A caller-supplied bitmap is used as given, and only otherwise is the PNG loaded
                // from disk.
                if (abm == null)
                    abm = ImageUtility.LoadBitmapFromFile(path + ".png", maskPath);
                pic.ConfigureImage(abm);
                pic.Enabled = true;
                // A disabled image is loaded when either the .png or a .png.bin variant is
                // present, and it always shares the mask of the normal image.
                if (System.IO.File.Exists(path + "-disabled.png.bin") || System.IO.File.Exists(path + "-disabled.png"))
                    pic.DisabledImage = ImageUtility.LoadBitmapFromFile(path + "-disabled.png", maskPath);

                pic.Click += clickEvent;
            }
            pic.Location = location;
            pic.Size = size;
            // The membership check stops repeated calls for the same control from listing it twice
            // in _mapButtons.
            if (!_mapButtons.Contains(pic))
                _mapButtons.Add(pic);
            CurrentState.AviationMap.AddMapControl(name, pic, true);
        }
        #endregion

        #region Flightplan

        private void CurrentFlightPlan_WaypointEditStarted(WaypointList route)
        {
            SetComponentVisibility();
        }

        /// <summary>
        /// Runs when the mouse is released on a route waypoint. A real drag opens the snap-to menu
        /// for the edited waypoint's predecessor. A plain press cancels the edit and, for a
        /// waypoint that was just created, reports a click on the route line instead.
        /// </summary>
        public void CurrentFlightPlan_WaypointDragEnded(WaypointList route, Point mousePosition, bool wasDragged)
        {
            // Tells the map it was touched, for both the drag and the plain-press branch.
            CurrentState.AviationMap.OnTouched();
            if (wasDragged)
            {
                ShowSnapToPrompt(CurrentState.FlightPlan.Route.Edited.PreviousWaypoint);
                CurrentState.FlightPlan.AutoDetectTarget();
                CurrentState.AviationMap.SetMapChanged("WPDragEnded");
            }
            else
            {
                // A quick press counts as a line click when it created a new waypoint and
                // EditDuration.Milliseconds is below 500. For example, 120 ms qualifies and 650 ms
                // does not.
                var addedBefore = route.Edited.IsWaypointNew && route.Edited.EditDuration.Milliseconds < 500;
                // IndexOf minus one is the route segment the new point split. It is -1 when the
                // point is first in the route or not found, and that value skips the line-click
                // event.
                var insertedBefore = addedBefore ? route.IndexOf(route.Edited.Waypoint) - 1 : -1;
                
                var dragged = _draggedRoutePoint;
                Coordinate location = dragged == null ? CurrentState.AviationMap.GetCoordFromScreenXY(Platform.Instance.MousePosition) : route.Edited.WaypointInitialLocation;

                // The edit is ended before the line-click event is raised, so handlers see the
                // route without the edit still open.
                ShowSnapToPrompt_CancelFlightPlanChanges();

                if (addedBefore && insertedBefore >= 0)
                    route.RaiseRouteLineClicked(insertedBefore);
            }
            SetComponentVisibility();
        }

        private void CurrentFlightPlan_WaypointDragged(WaypointList route, Point mousePosition)
        {
        }

        private void CurrentFlightPlan_WaypointEditEnded(WaypointList route, WaypointList.WaypointListEditEvent evt)
        {
            SetComponentVisibility();
        }

        #region WaypointDrag


        /// <summary>
        /// Builds and shows the popup menu offered after a waypoint drag, or after a press on the
        /// map when draggedRoute is null. The waypoint is kept in _lastDraggedRoute because
        /// Options_InsertAirway runs later from a menu callback and needs it.
        /// </summary>
        private void ShowSnapToPrompt(Waypoint draggedRoute)
        {
            _lastDraggedRoute = draggedRoute;
            var fltp = CurrentState.FlightPlan;
            var pos = Platform.Instance.MousePosition;
            Coordinate coord = CurrentState.AviationMap.GetCoordFromScreenXY(pos);
            // These defaults cover a null draggedRoute, which is treated as a new point that is
            // not last in the route.
            bool wasAdded = true;
            bool isLastWaypoint = false;
            if (draggedRoute != null)
            {
                isLastWaypoint = draggedRoute == draggedRoute.Route.LastWaypoint;
                wasAdded = fltp.Route.Edited.WasWaypointNew;
                // An existing waypoint that was pressed but not moved gets the normal
                // flight-planning options at its own location instead of the snap menu.
                if (!wasAdded && !fltp.Route.Edited.WasDragged(Platform.Instance.MousePosition))
                {
                    FlightPlan.ShowFlightPlanningOptions(pos, draggedRoute, true, draggedRoute.Location,
                        draggedRoute.GetAssociatedAirport(true), null, false, true);
                    return;
                }
            }
            // The icon depends on whether the edited point ends the route (add) or sits inside it
            // (insert).
            string pngName = isLastWaypoint ? "AddWaypoint.png" : "InsertWaypoint.png";


            string icon = Constants.ImagesDir + pngName;
            // Distance in the title is measured from the measure tool's first point while that
            // tool is visible, and from the aircraft otherwise. The label says "Meas" or "Dist" to
            // match.
            Coordinate distFrom = AviationMap.MeasureTool.Instance.IsVisible ? AviationMap.MeasureTool.Instance.Coord1 : CurrentState.Aircraft.Location;
            string distMsg = AviationMap.MeasureTool.Instance.IsVisible ? " (Meas: " : " (Dist: ";
            Distance dist = Geo.FindDistance(distFrom, coord, true);
            string title = (wasAdded ? "Insert Waypoint" : "Change Waypoint") + distMsg + dist.ToStringNM(0) + ")";
            // Collects searchable map objects near the release point. Their order sets the order
            // of the association entries in the menu.
            var list = Find.ObjectsByLocation(coord, PixelCount.Standard, 6, true, true, true, true);

            PopupMenu menu = new PopupMenu(title, coord, pos, AppForm);
            Waypoint waypoint = null;

            #region Associatables

            // Association entries are offered only for an existing waypoint and only when
            // something was found nearby. Each entry stores a lambda that Menu_AssociateWaypoint
            // runs when the entry is picked.
            if (draggedRoute != null && list != null && list.Count > 0)
            {
                foreach (GeoSearchable geo in list)
                {
                    if (geo is Airport.SearchResult)
                    {
                        Airport.SearchResult sr = (Airport.SearchResult)geo;
                        var airportName = (string)sr.Airport.AirportName;
                        menu.AddItem("Apt: " + (string)sr.Airport.AirportCode + " (" + airportName + ")", icon, draggedRoute, () =>
                        {
                            draggedRoute.AssociateToAirport(sr.Airport);
                            // Each association also clears IsRealPlanPoint on the waypoint.
                            draggedRoute.IsRealPlanPoint = false;
                        }, Menu_AssociateWaypoint);
                    }
                    else if (geo is NavaidInfo.SearchResult)
                    {
                        NavaidInfo.SearchResult sr = (NavaidInfo.SearchResult)geo;

                        string name = sr.Navaid.Name + " " + sr.Navaid.TypeCode.ToString();
                        menu.AddItem("Nav: " + sr.Navaid.FacilityId + " (" + name + ")", icon, draggedRoute, () =>
                        {
                            draggedRoute.AssociateToNavaid(sr.Navaid);
                            draggedRoute.IsRealPlanPoint = false;
                        }, Menu_AssociateWaypoint);

                        if (waypoint == null)
                        {
                            waypoint = fltp.FindWaypointByName(sr.ObjectShortName);
                        }
                    }
                    else if (geo is FixInfo.SearchResult)
                    {
                        FixInfo.SearchResult sr = (FixInfo.SearchResult)geo;

                        menu.AddItem("Fix: " + (string)sr.Fix.FixName, icon, draggedRoute, () =>
                        {
                            draggedRoute.AssociateToFix(sr.Fix);
                            draggedRoute.IsRealPlanPoint = false;
                        }, Menu_AssociateWaypoint);

                        if (waypoint == null)
                        {
                            waypoint = fltp.FindWaypointByName(sr.ObjectShortName);
                        }
                    }
                }
                // The nearest selected custom location is added only inside this block, so it is
                // offered only when the object search also found something.
                CustomLocation closestCL = CustomLocation.FindClosestSelected(coord);
                if (closestCL != null)
                {
                    menu.AddItem("'" + closestCL.Name + "'", Constants.ImagesDir + "CustomLocation.png", draggedRoute, () =>
                    {
                        draggedRoute.AssociateToCustomLocation(closestCL);
                        draggedRoute.IsRealPlanPoint = false;
                    }, Menu_AssociateWaypoint);
                }
            }

            #endregion

            #region Add New Waypoint

            if (draggedRoute != null)
            {
                // The lat/lon entry drops any association and keeps the waypoint at the raw
                // coordinate.
                menu.AddItem("Lat/Lon: " + coord.ToSmallString(), icon, draggedRoute, () =>
                {
                    draggedRoute.Disassociate();
                    draggedRoute.IsRealPlanPoint = false;
                }, Menu_AssociateWaypoint);

                // Airway suggestions appear only in IFR mode and only for waypoints that are not
                // part of a loaded procedure.
                if (AviationMap.Instance.IsIFRMode && draggedRoute.ProcedureOwner == null)
                {
                    Distance radius = Find.ConvertPixelsToDist(coord, PixelCount.Standard);
                    // The airway search radius grows with the map's pixel tolerance. For example,
                    // a tolerance of 30000 ft gives 4 + 30000/6000 = 9.
                    int lenientAirwayRadius = 4 + (radius.Feet / 6000);
                    Waypoint nextRealWaypoint = draggedRoute.NextRealWaypoint;
                    // When the dragged point lies on an airway, the search looks past all of that
                    // airway's own waypoints so the airway does not serve as its own target.
                    if (draggedRoute.AirwayOwner != null)
                    {
                        while (nextRealWaypoint != null && nextRealWaypoint.AirwayOwner == draggedRoute.AirwayOwner)
                            nextRealWaypoint = nextRealWaypoint.NextRealWaypoint;
                    }
                    Coordinate nextLocation = (nextRealWaypoint == null) ? Coordinate.Null : nextRealWaypoint.Location;
                    // The first search uses the release point and the next real waypoint, which is
                    // Coordinate.Null when the route ends here.
                    var airways = Find.AirwaysByText(null, coord, nextLocation, lenientAirwayRadius);
                    var prevWaypoint = draggedRoute.PreviousRealWaypoint;
                    if (prevWaypoint != null)
                    {
                        var moreAirways = Find.AirwaysByText(null, prevWaypoint.Location, coord, lenientAirwayRadius, true);
                        foreach (AirwayDef.SearchResult sr in moreAirways)
                            sr.Relevance >>= 4;
                        // The second and third searches run from the previous waypoint, to the
                        // release point and then to the next location. Results merge into airways,
                        // and the list is re-sorted only when a new airway was appended.
                        bool sorted = _AddMoreAirways(moreAirways, airways);

                        moreAirways = Find.AirwaysByText(null, prevWaypoint.Location, nextLocation, lenientAirwayRadius);
                        foreach (AirwayDef.SearchResult sr in moreAirways)
                            sr.Relevance >>= 4;
                        sorted |= _AddMoreAirways(moreAirways, airways);

                        if (sorted)
                            airways.Sort(AirwayDef.SearchResult.Comparer.Instance);
                    }
                    // When the dragged point is a plain geo point inside the same airway as its
                    // predecessor, that airway is removed so the menu does not offer inserting the
                    // airway it already sits on.
                    if (prevWaypoint != null && draggedRoute != null && prevWaypoint.AirwayOwner != null && prevWaypoint.AirwayOwner == draggedRoute.AirwayOwner &&
                        draggedRoute.Type == Waypoint.WaypointType.Geo)
                    {
                        String5 owningAwy = prevWaypoint.AirwayOwner.ID;
                        for (int i = 0; i < airways.Count; i++)
                        {
                            if (airways[i].Airway.ID.EncodedValue == owningAwy.EncodedValue)
                            {
                                airways.RemoveAt(i);
                                break;
                            }
                        }
                    }
                    // With more than 7 candidates, entries below a quarter of the top relevance
                    // are dropped, with the cutoff capped at 4000. The first entry is never
                    // removed. For example, a top of 20000 gives 5000, capped to 4000.
                    if (airways.Count > 7)
                    {
                        int relevance = airways[0].Relevance >> 2;
                        if (relevance > 4000)
                            relevance = 4000;
                        for (int i = airways.Count - 1; i >= 1; i--)
                        {
                            if (airways[i].Relevance < relevance)
                                airways.RemoveAt(i);
                        }
                    }
                    if (airways.Count > 0)
                    {
                        int newCount = menu.MenuItemsCount + airways.Count;
                        // Airways are listed one by one when there are fewer than 3, or when the
                        // menu holds fewer than 3 items and the total stays under 5. Otherwise
                        // they are grouped behind a submenu.
                        if (airways.Count < 3 || (menu.MenuItemsCount < 3 && newCount < 5))
                        {
                            foreach (AirwayDef.SearchResult sr in airways)
                                menu.AddItem("Insert Airway: " + sr.ObjectShortName, "Airway", sr, Options_InsertAirway);
                        }
                        else
                        {
                            AirwayDef.SearchResult topChoice = airways[0];
                            // A top choice with more than twice the runner-up's relevance gets its
                            // own entry next to the submenu of the rest. For example, 900 against
                            // 400 qualifies and 700 against 400 does not.
                            if (topChoice.Relevance > (airways[1].Relevance * 2))
                            {
                                menu.AddItem("Insert Airway: " + topChoice.ObjectShortName, "Airway", topChoice, Options_InsertAirway);
                                menu.AddItem("Insert Other Airway", "Airway", airways, Options_InsertAirwayFromList);
                            }
                            else
                                menu.AddItem("Insert Airway", "Airway", airways, Options_InsertAirwayFromList);
                        }
                    }
                }
            }

            #endregion

            // A new point that was only pressed, not dragged, also gets altitude planning and a
            // nearby search.
            if (wasAdded && !fltp.Route.Edited.WasDragged(Platform.Instance.MousePosition))
            {
                var wp = AviationMap.Instance.MouseDownClosestWaypoint;
                // When the closest waypoint ends the route, altitude planning uses the real
                // waypoint before it.
                if (wp != null && wp.Route.LastWaypoint == wp)
                    wp = wp.PreviousRealWaypoint;
                menu.AddItem("Altitude Planning", "Set Flight Altitude", wp, FlightPlan.Options_SetAltitudes);

                menu.AddItem("Search Nearby", ImPath.FindIcon, FlightPlan._SearchNearby);
            }
            menu._form.CancelButtonText = "Cancel";
            // The menu is remembered so OnPopupMenuCancelled can tell a cancelled snap menu from
            // other popups.
            _dragRouteMenu = menu;
            if (menu.MenuItemsCount > 0)
                menu.Show();
        }

        /// <summary>
        /// Merges moreAirways into airways by airway ID, comparing EncodedValue. A match with
        /// higher relevance replaces the existing entry, and an unmatched airway is appended.
        /// Returns true only when something was appended, which tells the caller a re-sort is
        /// needed.
        /// </summary>
        private bool _AddMoreAirways(List<AirwayDef.SearchResult> moreAirways, List<AirwayDef.SearchResult> airways)
        {
            bool sortRequired = false;
            foreach (AirwayDef.SearchResult sr in moreAirways)
            {
                String5 id = sr.Airway.ID;
                int index = -1;
                int x = 0;
                foreach (AirwayDef.SearchResult sr2 in airways)
                {
                    if (sr2.Airway.ID.EncodedValue == id.EncodedValue)
                    {
                        index = x;
                        break;
                    }
                    x++;
                }
                if (index >= 0)
                {
                    AirwayDef.SearchResult existingSR = airways[index];
                    if (sr.Relevance > existingSR.Relevance)
                    {
                        // When the replacement is the same airway definition entered at a
                        // different point, with equal first location and equal bounds, the old
                        // entry index is kept as RequiredIndex. Options_InsertAirway later uses it
                        // to find the waypoint the inserted airway must end at.
                        if (existingSR.EntryIndex != sr.EntryIndex && existingSR.Airway.FirstLoc.LgMinutes == sr.Airway.FirstLoc.LgMinutes &&
                            existingSR.Airway.Bounds == sr.Airway.Bounds)
                        {
                            sr.RequiredIndex = existingSR.EntryIndex;
                        }
                        airways[index] = sr;
                    }
                }
                if (index < 0)
                {
                    sortRequired = true;
                    airways.Add(sr);
                }
            }
            return sortRequired;
        }

        /// <summary>
        /// Shows a second popup listing every candidate airway. Each entry routes to
        /// Options_InsertAirway with its own search result.
        /// </summary>
        private void Options_InsertAirwayFromList(Coordinate coord, Point point, List<AirwayDef.SearchResult> airways)
        {
            PopupMenu menu = new PopupMenu("Insert Airway", coord, point, AppForm);
            foreach (AirwayDef.SearchResult sr in airways)
                menu.AddItem("Airway: " + sr.ObjectShortName, "Airway", sr, Options_InsertAirway);
            menu.Show();
        }

        /// <summary>
        /// Replaces _lastDraggedRoute with the chosen airway. It removes the waypoint, unloads any
        /// airway it belonged to, and loads the new airway at that spot. It then trims overlapping
        /// waypoints, reloads the connected airways that follow, and saves the plan.
        /// </summary>
        private void Options_InsertAirway(Coordinate coord, Point point, AirwayDef.SearchResult airwaySR)
        {
            // Take-off end points are removed first so the index arithmetic below counts only plan
            // waypoints.
            CurrentState.FlightPlan.Route._RemoveTakeOffEndPoints();
            Waypoint prevWaypoint = _lastDraggedRoute.PreviousWaypoint;
            // Pseudo waypoints are skipped when finding the anchor, except direct-to insertions,
            // which count as real anchors.
            while (prevWaypoint != null && prevWaypoint.IsPseudoWaypoint && (!prevWaypoint.IsDirectToInsertion))
            {
                prevWaypoint = prevWaypoint.PreviousWaypoint;
            }

            // With no anchor before the dragged point, nothing is changed.
            if (prevWaypoint == null)
            {
                return;
            }

            // The anchor index is read before the dragged waypoint is removed and the route
            // renumbered.
            int origInsertAtIndex = prevWaypoint.Index;
            CurrentState.FlightPlan.Route.BaseRemove(_lastDraggedRoute);
            CurrentState.FlightPlan.Route.SetCorrectIndices();
            // For a waypoint inside an airway, the owning airway is unloaded and the insert
            // position moves to just before the waypoint the unload is anchored on. A geo point
            // uses the next real waypoint as that anchor, unless the real waypoint before it is
            // the airway's first waypoint.
            if (_lastDraggedRoute.AirwayOwner != null)
            {
                Waypoint owningWP = _lastDraggedRoute;
                if (_lastDraggedRoute.Type == Waypoint.WaypointType.Geo)
                    owningWP = owningWP.NextRealWaypoint;
                Waypoint prevRealWaypoint = owningWP.PreviousRealWaypoint;

                if (prevRealWaypoint == _lastDraggedRoute)
                    prevRealWaypoint = prevRealWaypoint.PreviousRealWaypoint;

                if (prevRealWaypoint == _lastDraggedRoute.AirwayOwner.FirstWaypoint)
                    owningWP = prevRealWaypoint;
                origInsertAtIndex = owningWP.Index - 1;
                _lastDraggedRoute.AirwayOwner.UnloadFromFlightPlan("InsertingNewAirway", owningWP, airwaySR.Airway);
                CurrentState.FlightPlan.Route._RemoveTakeOffEndPoints();
            }
            Airway airway = new Airway(CurrentState.FlightPlan, airwaySR.Airway);
            Waypoint termWaypoint = null;
            // A RequiredIndex from _AddMoreAirways names an airway waypoint. When that waypoint is
            // already in the plan after the dragged point, it becomes the end the new airway must
            // meet.
            if (airwaySR.RequiredIndex >= 0)
            {
                AirwayWaypointDef def = airway.Definition.WaypointDefs[airwaySR.RequiredIndex];
                Waypoint reqWaypoint = airway.FlightPlan.FindWaypointByName(def.ID.Value);
                if (reqWaypoint != null && reqWaypoint.Index > _lastDraggedRoute.Index)
                {
                    termWaypoint = reqWaypoint;
                }
            }

            int insertAtIndex = origInsertAtIndex;
            // Looks one airway entry further along the direction of travel. When the plan waypoint
            // just before the insert position already matches that entry by name and location, the
            // airway is entered there so that fix is not duplicated.
            int entryIndex = airwaySR.EntryIndex + (airway.IsForwardPath ? 1 : -1);

            if (entryIndex >= 0 && entryIndex < airway.Definition.WaypointDefs.Length && origInsertAtIndex > 0)
            {
                AirwayWaypointDef def = airway.Definition.WaypointDefs[entryIndex];
                prevWaypoint = airway.FlightPlan.Route[origInsertAtIndex - 1];
                if (prevWaypoint != null && prevWaypoint.ObjectShortName == def.ID && prevWaypoint.Location == def.Location)
                    airwaySR.EntryIndex = entryIndex;
            }
            airway.LoadToFlightPlan(ref insertAtIndex, origInsertAtIndex, airwaySR.EntryIndex, airwaySR.RequiredIndex);

            if (termWaypoint != null)
            {
                Waypoint airwayTermWaypoint = airway.FlightPlan.FindWaypointByName(termWaypoint.ObjectShortName);
                if (airwayTermWaypoint != null)
                {
                    // Counts the waypoints between the airway's copy of the end fix and the
                    // existing one, less one when the copy belongs to a path. Removing that many
                    // at the copy's index closes the gap. For example, an end at 12 and a copy at
                    // 9 removes three entries, and the existing fix moves to 9.
                    int endCount = termWaypoint.Index - airwayTermWaypoint.Index;
                    if (airwayTermWaypoint.PathOwner != null)
                        endCount--;
                    if (endCount > 0)
                    {
                        int endIndex = airwayTermWaypoint.Index;
                        for (int i = 0; i < endCount; i++)
                            airway.FlightPlan.Route.BaseRemoveAt(endIndex);
                        airway.FlightPlan.Route.UpdateRouteData();
                    }
                }
            }
            // Looks further along the following airway waypoints, stopping at a landing airport or
            // a non-airway waypoint. The last waypoint matching the new airway's end by name and
            // location is kept. The real waypoint right after the end is never picked.
            if (airway.LastWaypoint != null)
            {
                string shortName = airway.LastWaypoint.ObjectShortName;
                Waypoint foundWP = airway.LastWaypoint.NextRealWaypoint;
                Waypoint deleteEndWP = null;
                while (foundWP != null && foundWP.AirwayOwner != null)
                {
                    if (foundWP.IsAirportLanding)
                        break;
                    if (foundWP != airway.LastWaypoint.NextRealWaypoint && foundWP.ObjectShortName == shortName && foundWP.Location == airway.LastWaypoint.Location)
                        deleteEndWP = foundWP;
                    foundWP = foundWP.NextRealWaypoint;
                }
                if (deleteEndWP != null)
                {
                    CurrentState.FlightPlan.Route.SetCorrectIndices();
                    int endCount = airway.LastWaypoint.Index;
                    // Removes entries at the airway's last index until the later duplicate moves
                    // into that slot or the route runs out. The airway then flows straight into
                    // the duplicate.
                    while (true)
                    {
                        Waypoint wp = airway.FlightPlan.Route[endCount];
                        if (wp == null || wp == deleteEndWP)
                            break;
                        airway.FlightPlan.Route.BaseRemoveAt(endCount);
                    }
                    airway.FlightPlan.Route.UpdateRouteData();
                }
            }
            int routeCount = airway.FlightPlan.Route.Count;
            // Both ends are reported as inserted. When that changes the route length, the new
            // airway is reloaded on its default path to rebuild its waypoints.
            airway.FlightPlan.Route.OnWaypointInserted(airway.FirstWaypoint, airway.FirstWaypoint.Index - 1);
            airway.FlightPlan.Route.OnWaypointInserted(airway.LastWaypoint, airway.LastWaypoint.Index - 1);
            if (airway.FlightPlan.Route.Count != routeCount)
                airway.ReloadWithDefaultPath();
            List<Airway> airways = new List<Airway>();
            airways.Add(airway);
            Airway lastConnectorAwy = airway;
            // Follows the chain of airways that begin right after this one and reloads each on its
            // default path. An airway reduced to one waypoint is removed and skipped. The walk
            // stops at a waypoint outside any airway or at the airway just visited.
            while (airway != null && airway.LastWaypoint != null)
            {
                Waypoint nextWP = airway.LastWaypoint.NextRealWaypoint;
                if (nextWP == null || nextWP.AirwayOwner == null || (nextWP != null && nextWP.AirwayOwner == lastConnectorAwy))
                    break; //  its part of the same (just looped/changed) airway, or there are no more airway connections that get loaded.
                lastConnectorAwy = nextWP.AirwayOwner;
                airway = lastConnectorAwy;
                airway.ReloadWithDefaultPath(true);
                if (airway.FirstWaypoint != null)
                    airway = airway.FirstWaypoint.AirwayOwner;
                if (airway.FirstWaypoint != null && airway.FirstWaypoint == airway.LastWaypoint)
                {
                    airway.FlightPlan.Route.Remove(airway.FirstWaypoint);
                    continue;
                }
                airways.Add(airway);
            }

            // When more than one airway is linked, every one is reloaded once more after the chain
            // is settled.
            if (airways.Count > 1)
            {
                foreach (Airway aw in airways)
                {
                    aw.ReloadWithDefaultPath();
                }
            }

            // Saves through the FlightPlan of the last airway visited in the chain.
            airway.FlightPlan.SaveActive();
        }

        public void OnPopupMenuCancelled(PopupMenu menu)
        {
            if (menu == _dragRouteMenu)
                ShowSnapToPrompt_CancelFlightPlanChanges();
        }

        /// <summary>
        /// Abandons the current waypoint edit. It ends the edit with false as the first argument,
        /// where Menu_AssociateWaypoint passes true, then retargets the plan and redraws the map.
        /// </summary>
        private void ShowSnapToPrompt_CancelFlightPlanChanges()
        {
            WaypointList route = CurrentState.FlightPlan.Route;
            bool dragged = route.Edited.WasDragged(Platform.Instance.MousePosition);
            route.Edited.OnEnded(false, dragged);
            // A short press on an existing waypoint that did not move is reported as a waypoint
            // click.
            if (!dragged && !route.Edited.IsWaypointNew && route.Edited.EditDuration.Milliseconds < 500)
                route.RaiseWaypointClicked(route.Edited.Waypoint);

            CurrentState.FlightPlan.AutoDetectTarget();
            CurrentState.AviationMap.SetMapChanged("CancelPlanChanges");
            SetComponentVisibility();
        }
        #endregion

        /// <summary>
        /// Shared handler for every association entry. It runs the stored lambda, clears direct-to
        /// and procedure-element state, and closes the edit as accepted. It then reports the
        /// insertion, retargets the plan, raises the change event and redraws.
        /// </summary>
        private void Menu_AssociateWaypoint(Coordinate coord, Point point, Waypoint draggedWaypoint, Action assocationMethod)
        {
            assocationMethod();
            if (draggedWaypoint.IsDirectToInsertion)
                draggedWaypoint.IsDirectToInsertion = false;
            if (draggedWaypoint.ProcedureElement != null)
                draggedWaypoint.ProcedureElement = null;
            FlightPlan.ChangeEvent evt = new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, draggedWaypoint);
            CurrentState.FlightPlan.Route.Edited.OnEnded(true, false, evt);
            // The insertion is reported with the index before the waypoint, the same convention
            // Options_InsertAirway uses.
            CurrentState.FlightPlan.Route.OnWaypointInserted(draggedWaypoint, draggedWaypoint.Index - 1);
            CurrentState.FlightPlan.AutoDetectTarget();
            CurrentState.FlightPlan.RaiseChangedEvent(evt);
            // Runs after the change event, so an approach prompt appears only once the plan
            // already reflects the association.
            AssociateInsertedWaypointToApproach(draggedWaypoint);
            CurrentState.AviationMap.SetMapChanged("AssociateWP");
            SetComponentVisibility();
        }

        /// <summary>
        /// Offers to make a newly placed waypoint part of the approach loaded at the next real
        /// waypoint. The approach comes from that waypoint's procedure owner, or otherwise from its
        /// airport's loaded approach. Waypoints at either end of the route are skipped.
        /// </summary>
        public void AssociateInsertedWaypointToApproach(Waypoint wp)
        {
            if (wp.NextWaypoint == null || wp.PreviousWaypoint == null)
                return;
            Waypoint nextWP = wp.NextRealWaypoint;
            ILoadedProcedure loadedProc = nextWP.ProcedureOwner;
            if (loadedProc == null && nextWP.AirportTypeInfo != null)
                loadedProc = nextWP.AirportTypeInfo.LoadedApproach;
            if (loadedProc != null && loadedProc.PlateType == Charts.Type.Approach)
            {
                iDialogResult result = iDialogResult.No;
                // When the previous waypoint is already in the same approach, the new point joins
                // it without a prompt.
                if (wp.PreviousWaypoint.ProcedureOwner == loadedProc)
                {
                    result = iDialogResult.Yes;
                }
                else
                {
                    GeorefPlateLayer layer = Controller.ActiveLayer;
                    // The question is asked only while an approach plate is shown and the new
                    // point is under 40 NM from the next waypoint. In every other case the answer
                    // stays No.
                    if (layer != null && layer.IsShowingPlate && layer.CurrentChart.ChartType == Charts.Type.Approach)
                    {
                        if (Geo.FindDistance(wp.Location, nextWP.Location, false).InNauticalMiles < 40.0)
                            result = iMessageBox.ShowModal(null, "Insert this waypoint as part of the Approach '" + loadedProc.Plate.NiceName + "'?", "Insert Approach Waypoint?", iMessageBox.Buttons.YesNo);
                    }
                }
                if (result == iDialogResult.Yes)
                {
                    wp.ProcedureOwner = loadedProc;
                    AviationMap.Procedure_InsertWaypoint(loadedProc, wp, CurrentState.FlightPlan, false);
                }
                else
                {
                    // On No, a link to this approach that the waypoint already had is removed.
                    if (wp.ProcedureOwner == loadedProc)
                        wp.ProcedureOwner = null;
                }
            }
        }
        #endregion

        #region Gps Events

        /// <summary>
        /// Each GPS handler stores its reading in the persistent state and recomputes flight-plan
        /// statistics. Most also mark every active instrument dirty so it redraws.
        /// </summary>
        private void _gps_CourseChanged(Angle course)
        {
            CurrentState.PersistentState.CurrentCourse = course;
            CurrentState.FlightData.UpdateFlightPlanStats();
            foreach (InstrumentControl inst in CurrentState.ActiveInstruments)
                inst.IsDirty = true;
        }

        private void _gps_AltitudeChanged(Altitude altitude)
        {
            CurrentState.PersistentState.CurrentAltitude = altitude;
            CurrentState.FlightData.UpdateFlightPlanStats();
        }

        private void _gps_PositionChanged(Coordinate newPosition)
        {
            CurrentState.PersistentState.CurrentLocation = newPosition;
            CurrentState.FlightData.UpdateFlightPlanStats();
            // Only a position change triggers a flight-phase update directly. Other updates rely
            // on _UpdateFlightPhase_IfNeeded.
            _UpdateFlightPhase();
            foreach (InstrumentControl inst in CurrentState.ActiveInstruments)
                inst.IsDirty = true;
        }
        #endregion

        #region _UpdateFlightPhase
        /// <summary>
        /// Periodic check that runs a flight-phase update once FlightPhaseManager's next-update
        /// time has passed. It is skipped during the EFIS's first update and while RealPlan is
        /// active.
        /// </summary>
        private void _UpdateFlightPhase_IfNeeded(object sender, EventArgs args)
        {
            if (IsEfisUpdatingFirstTime)
                return;
            if (Time.ApplicationTime >= FlightPhaseManager.Instance.MaxTimeForNextUpdate && !RealPlan.IsActive)
                _UpdateFlightPhase();
        }

        /// <summary>
        /// Gathers the current target and the landing and take-off points with their distances.
        /// Missing flight data leaves null waypoints and Distance.Null for the manager.
        /// </summary>
        private void _UpdateFlightPhase()
        {
            Waypoint activeWP = CurrentState.FlightPlan == null ? null : CurrentState.FlightPlan.CurrentTargetWaypoint;
            Waypoint destinationLandingPoint = null;
            Distance distToDestLandingPoint = Distance.Null;
            Waypoint sourceTakeoffPoint = null;
            Distance distFromSourceTakeoffPoint = Distance.Null;
            if (CurrentState.FlightData != null)
            {
                destinationLandingPoint = CurrentState.FlightData.NextLandingPoint;
                distToDestLandingPoint = CurrentState.FlightData.DistanceToNextLandingPoint;
                sourceTakeoffPoint = CurrentState.FlightData.PreviousTakeoffPoint;
                distFromSourceTakeoffPoint = CurrentState.FlightData.DistanceFromPreviousTakeoffPoint;
            }
            FlightPhaseManager.Instance.Update(activeWP, destinationLandingPoint, distToDestLandingPoint, sourceTakeoffPoint, distFromSourceTakeoffPoint);
        }
        #endregion

        private void _gps_SpeedChanged(Speed speed)
        {
            CurrentState.Aircraft.Speed = speed;
            CurrentState.FlightData.UpdateFlightPlanStats();
            foreach (InstrumentControl inst in CurrentState.ActiveInstruments)
                inst.IsDirty = true;
        }

        private void _gps_FlightHistoryUpdated()
        {
            // Hands the map the track's optimized points, not the raw history.
            CurrentState.AviationMap.SetActiveFlightHistory(CurrentState.Gps.ActiveTrack.OptimizedPoints);
        }

        /// <summary>
        /// Toggles the alerts form. When opening finds no alerts, the form is closed 70 ms later.
        /// The alert display is refreshed in either case.
        /// </summary>
        private void picWarnings_Click(MapControl mapcontrol)
        {
            IForm form = UI.Instance.AlertsForm_ActiveInstance;
            if (form == null || !form.Visible)
            {
                UI.Instance.AlertsForm_ShowInstance();
                form = UI.Instance.AlertsForm_ActiveInstance;
                if (UI.Instance.AlertsForm_ActiveAlerts.Count == 0)
                {
                    Log.WarnLimited("AlertsForm() - No Alerts to show, hiding form...");
                    Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(70), form.Close);
                }
            }
            else
            {
                Log.Info("AlertsForm.Close() - toggled");
                form.Close();
            }
            HandleAlertsUpdated();
        }

        /// <summary>
        /// Wraps the zoom calculation and keeps its result as the LOI zoom center for 2000 ms. A
        /// null result clears any stored center.
        /// </summary>
        private Point? _MaintainLocationOfInterestOnZoom(int nextScale)
        {
            var loi = this.LocationOfInterest;
            Point? nextCenter = __MaintainLocationOfInterestOnZoom(nextScale);
            if (nextCenter.HasValue)
            {
                loi.CurrentZoomCenter = nextCenter;
                loi.CurrentZoomCenterExpiration = Time.ApplicationTime + Time.FromMilliseconds(2000); // MAGIC NUMBER
            }
            else
            {
                if (loi.CurrentZoomCenter.HasValue)
                    loi.CurrentZoomCenter = null;
            }
            return nextCenter;
        }

        /// <summary>
        /// Moves the map center so a location of interest, or the aircraft when tracking with no
        /// LOI set, stays at the same screen spot through a zoom to nextScale. Returns where that
        /// point should appear on screen, or null when no anchoring applies.
        /// </summary>
        private Point? __MaintainLocationOfInterestOnZoom(int nextScale)
        {
            var loi = this.LocationOfInterest;
            // In full-screen EFIS the LOI follows the screen focal location.
            if (EFIS.Instance.IsFullScreen && EFIS.Instance.IsActive)
            {
                loi.SetCoordinate(AviationMap.Instance.GetScreenFocalLocation(), "MaintLoiZoom-EfisFull");
            }
            if (AviationMap.Instance.CenterModifier != null && !UI.Instance.AreContextOptionsShowing)
            {
                loi.CurrentZoomCenter = AviationMap.Instance.GetScreenFocalPoint(out Coordinate coord);
                loi.SetCoordinate(coord, "MaintLoiZoom-NoQV");
            }
            bool centerAirplane = loi.Coordinate.IsNull && AviationMap.Instance.TrackingAirplane;
            // A valid LOI that is not the aircraft stops airplane tracking unless a center
            // modifier is active.
            if (!centerAirplane && loi.Coordinate.IsValid)
            {
                if (!centerAirplane && AviationMap.Instance.CenterModifier == null)
                    AviationMap.Instance.TrackingAirplane = false;

                if (!centerAirplane && AviationMap.Instance.CenterModifier == null)
                {
                    // don't allow any zooming if the LOI is off screen. its too confusing.
                    if (!AviationMap.Instance._map.MapInfo.ExtendedGeoMbr.ContainsCoord(loi.Coordinate))
                    {
                        if (nextScale < CurrentState.AviationMap.Scale) // have to keep zooming out
                            UI.Instance.HideContextOptions();
                        else
                        {
                            if (loi.LastOffscreenCoord.IsNull)
                                loi.LastOffscreenCoord = loi.Coordinate;
                            loi.SetCoordinate(Coordinate.Null, "MaintLoi-ZoomOut-OffScreen");
                        }
                        return null;
                    }
                    else if (loi.LastOffscreenCoord.IsValid && loi.Coordinate.IsValid && (nextScale > CurrentState.AviationMap.Scale))
                    {
                        return null;
                    }
                }
            }
            else if (!centerAirplane)
                return null;
            loi.LastOffscreenCoord = Coordinate.Null;
            Coordinate cloc = AviationMap.Instance.CenterLocation;
            int cScale = AviationMap.Instance.Scale;
            // Repeated zoom steps within 700 ms of the last, while the base zoom is not 1.0, reuse
            // the center and scale from the start of the gesture. Each step is then computed from
            // that start instead of from the previous step.
            bool currentZoomInProgress = AviationMap.Instance.ImageManager.BaseZoom != 1.0 && Time.ApplicationTime < loi.ZoomExpiration;
            if (currentZoomInProgress)
            {
                cloc = loi.InitialMapCenter;
                cScale = loi.InitialMapScale;
            }
            else
            {
                loi.InitialMapCenter = cloc;
                loi.InitialMapScale = cScale;
            }
            // Blends map center and target by how far the scale changes. For example, 1000 to 500
            // gives otherRatio 0.5, placing the new center halfway. A larger nextScale makes
            // otherRatio negative and pushes the center away from the target.
            double otherRatio = ((double)(cScale - nextScale) / cScale);
            double cRatio = 1.0 - otherRatio;
            Coordinate otherCoord = centerAirplane ? CurrentState.PersistentState.CurrentLocation : loi.Coordinate;
            var blendedLoiLongitude = (int)((cRatio * cloc.Longitude.BaseUnits) + (otherRatio * otherCoord.Longitude.BaseUnits));
            Coordinate blendedLoiCoord = Coordinate.FromBaseUnits((int)((cRatio * cloc.Latitude.BaseUnits) + (otherRatio * otherCoord.Latitude.BaseUnits)), blendedLoiLongitude);
            var apt = AviationMap.Instance;
            if (apt.CenterModifier != null)
            {
                // At zoom level 7 or more with a center modifier, the center is shifted so the
                // modifier's focal location lands on the LOI.
                if (apt.ZoomLevel >= 7)
                {
                    int nextZoomLevel = apt.DetermineZoomLevelForScale(nextScale);
                    Coordinate v = apt.CenterModifier.GetScreenFocalLocation(nextZoomLevel, blendedLoiCoord, nextScale) - loi.Coordinate;
                    blendedLoiCoord -= v; // move center location, instead
                }
            }
            apt.CenterLocation = blendedLoiCoord;

            Point screenCenter = new Point(Constants.Width >> 1, Constants.Height >> 1);
            Point oldLoiScreenLoc;
            if (currentZoomInProgress)
                oldLoiScreenLoc = loi.InitialScreenLoc;
            else
            {
                apt.Projection.CoordToScreenXY_Precise(otherCoord, out int x1, out int y1);
                oldLoiScreenLoc = new Point(x1, y1);
                loi.InitialScreenLoc = oldLoiScreenLoc;
            }
            loi.ZoomExpiration = Time.ApplicationTime + Time.FromMilliseconds(700);
            // Zooming the other way recomputes the ratio against nextScale. For example, 1000 to
            // 2000 gives (2000 − 1000) / 2000 = 0.5.
            if (otherRatio < 0)
            { // reverse it
                otherRatio = ((double)(nextScale - cScale) / nextScale);
                cRatio = 1.0 - otherRatio;
            }
            // The returned screen point lies between the screen center and the target's old screen
            // position, weighted by the same ratios.
            var nextLOILoc = new Point((int)((cRatio * screenCenter.X) + (otherRatio * oldLoiScreenLoc.X)), (int)((cRatio * screenCenter.Y) + (otherRatio * oldLoiScreenLoc.Y)));

            return nextLOILoc;
        }
    }
}
