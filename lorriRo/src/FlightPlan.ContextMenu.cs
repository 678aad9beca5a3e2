/*
 * Builds and shows the map's context popup menu for a clicked point, route line or flight-plan
 * waypoint, then holds the small handlers some of its items call. ShowFlightPlanningOptions first
 * settles on a target: the airport behind a waypoint, a nearby custom location, marker or nav
 * object, or the missed-approach fix when in flight, snapping the coordinate to it. It then adds
 * groups of items in a fixed order: measuring, chart and diagram controls, flight-plan actions,
 * extended runways, zoom views, and quick-menu extras. Each item carries a tag object, and its
 * handler receives the menu coordinate, the mouse position and that tag.
 */
using System;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Maui.Graphics.Platform;
using SkiaSharp;
using lorriRo.Data;
using lorriRo.SKExtensions;

namespace lorriRo {

    public partial class FlightPlan {

        /// <summary>
        /// Every parameter is passed by value, so the reassignments of item, coord, airport, marker
        /// and isCoordOnly below change only this call's view. isQuickMenu turns on the
        /// nearby-object lookup and most of the extra items. contextLocation is the measuring
        /// origin only while the measure tool is hidden.
        /// </summary>
        public static void ShowFlightPlanningOptions(Point mouseLoc, object item, bool isOnRouteLine,
                                               Coordinate coord, Airport.Header airport,
                                               lorriRo.MapLayers.Marker marker, bool isCoordOnly,
                                               bool isQuickMenu, Coordinate contextLocation) {
            if (UI.Instance.IsSearchResultsViewVisible) {
                UI.Instance.CloseSearchResultsView();
            }

            // Called before anything reads route figures, such as the insertion index or
            // Route.TotalDistance further down.
            CurrentState.FlightData.UpdateFlightPlanStats(true);

            // Null unless the clicked item is a Waypoint. Whether it is null, together with the
            // route's size, picks which of the three flight-plan branches below fills the menu.
            Waypoint airportWay = item as Waypoint;
            if (airport.IsNull && airportWay != null) {
                airport = airportWay.GetAssociatedAirport(true);
            }
            // When an airport is known and the item is not a waypoint, the target moves to the
            // airport's location. The distance, insertion index and menu anchor then refer to the
            // airport, not the raw click.
            if (airport.IsValid && airportWay == null) {
                coord = airport.Location;
            }

            // An airport code ABC becomes 'ABC' for item labels. Every label that uses it sits
            // inside a branch that first checks airport.IsValid.
            string airportCodeInQuotes = airport.IsValid ? "\'" + airport.AirportCode.StringValue + "\'" : null;

            // Check for custom coord.
            CustomLocation custLoc = null;
            // The quick-menu lookup tries each source in turn: a custom location, then a marker,
            // then a nav object near the click. Each one found replaces coord with its own
            // location.
            if (isQuickMenu && airport.IsNull) {
                // The search radius is the ground distance that PixelCount.Standard covers at
                // coord, plus a 1500 ft margin. If those pixels span 3000 ft, the radius is 4500
                // ft.
                var range = NavDB.Find.ConvertPixelsToDist(coord, PixelCount.Standard);
                range.Feet += 1500;
                custLoc = CustomLocation.Controller.Instance.FindClosestInRangeSelected(coord, range);
                if (custLoc != null) {
                    coord = custLoc.Location;
                } else {
                    // Find a marker.
                    if (marker == null && airport.IsNull) {
                        PixelCount count;
                        marker = MapLayers.MarkerLayer.Instance.FindNearestMarker(
                                                                   coord, PixelCount.Standard, out count);
                        if (marker != null) {
                            coord = marker.Location;

                        } else if (item == null) {
                            // See if we are zoomed in far enough for a fix to be shown normally.
                            if (AviationMap.Instance.ZoomLevelEquiv <= 18) {
                                // Within this branch isQuickMenu is already true, so the flag
                                // equals whether a missed fix is set. It goes to the search as
                                // searchFuturePossibleWaypoints.
                                bool airportOnly = !isQuickMenu || CurrentState.App.MissedFix != null;
                                // Up to two results are asked for, so one clear hit can be told
                                // apart from several.
                                var items = NavDB.Find.ObjectsByLocation(
                                               coord, PixelCount.Standard, count: 2, airportsOnly: true,
                                               filterDuplicates: true, searchFuturePossibleWaypoints: airportOnly);
                                // A single hit becomes the item and clears isCoordOnly, so the
                                // item branch labels it below. With zero or two hits, a hit
                                // exactly at the missed fix's location is used instead. Failing
                                // that, item stays null.
                                if (items.Count == 1) {
                                    isCoordOnly = false;
                                    item = items[0];
                                } else {
                                    if (CurrentState.App.MissedFix != null) {
                                        foreach (var geo in items) {
                                            if (geo.ObjectLocation == CurrentState.App.MissedFix.Location) {
                                                isCoordOnly = false;
                                                item = geo;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
            }

            // In flight with a missed fix set, a click near that fix targets the nav object at the
            // fix. "Near" means within PixelCount.Far pixels, converted to feet with the map's
            // feet-per-pixel at coord.
            if (CurrentState.App.MissedFix != null && FlightPhaseManager.Instance.IsInFlight) {
                var			dist = AviationMap.Instance.ApproxDistancePerPixelX(coord);
                Distance	maxDist = Distance.FromFeet(dist.Feet * PixelCount.Far.Value);
                if (coord.FindDistance(CurrentState.App.MissedFix.Location) < maxDist) {
                    Waypoint		nextWay = FlightData.Instance.CurrentWaypoint;
                    if (nextWay != null) {
                        // This applies when the click is not on a waypoint, or is on a waypoint
                        // before the current one.
                        if (airportWay == null || nextWay.Index > airportWay.Index) {
                            var items = NavDB.Find.ObjectsByLocation(
                                CurrentState.App.MissedFix.Location, PixelCount.Near, count: 1,
                                airportsOnly: false, filterDuplicates: true, searchFuturePossibleWaypoints:true);
                            if (items.Count == 1) {
                                isCoordOnly = false;
                                item = items[0];
                                // Clearing both airportWay and airport sends control into the
                                // non-waypoint branch. Because isCoordOnly is false, the found
                                // object is labelled as the item.
                                airportWay = null;
                                airport = Airport.Header.Null;
                            }
                        }
                    }
                }
            }

            // A negative index means there is nowhere to insert, and every "Insert" item below is
            // skipped.
            int insertIndex = CurrentState.FlightPlan.DetermineWaypointInsertionIndex(airportWay, coord);
            // An empty route offers "Set Departure" instead of "Add Waypoint" in the append
            // labels.
            string operation = (CurrentState.FlightPlan.Route.Count == 0 ? "Set Departure" : "Add Waypoint");

            // At ZoomLevel 12 and above, the quick menu is anchored at the screen position of the
            // resolved coordinate, not the raw click, so it points at the snapped object.
            if (isQuickMenu && AviationMap.Instance.ZoomLevel >= 12) {
                AviationMap.Instance.Projection.CoordToScreenXY(coord, out int screenX, out int screenY);
                mouseLoc = new Point(screenX, screenY);
            }

            // The subtitle is the distance from the aircraft to the target. GetText splits it into
            // a value and a unit tag.
            Distance distiNM = Utilities.Geo.FindDistance(CurrentState.Aircraft.Location, coord, true);
            string title = "Options" + (airport.IsValid ? ": " + airportCodeInQuotes : "");
            distiNM.GetText(out string dirValue, out string dirTag);
            string subTitle = dirValue + " " + dirTag;

            // The menu keeps coord and passes it, with mouseLoc and the item's tag, to whichever
            // handler is chosen.
            var menu = new PopupMenu(title, subTitle, coord, mouseLoc, null);

            // Null when no chart layer is active. The procedure-loading and plate-options items
            // further down read this value.
            Charts.GeorefPlateLayer chartLayer = Charts.Controller.ActiveLayer;
            Charts.FileSet chart = chartLayer != null ? chartLayer.CurrentChart : null;

            var measure = AviationMap.MeasureTool.Instance;
            // "Measure to Here" is offered in two cases: the measure tool is visible but not being
            // dragged, or the tool is hidden and a valid contextLocation was supplied.
            if ((!measure.IsActive && measure.IsVisible) ||
                (!measure.IsVisible && contextLocation.IsValid)) {

                // The origin is the tool's first point when it is visible, otherwise
                // contextLocation.
                Coordinate measurePoint1 = measure.IsVisible ?
                                    AviationMap.MeasureTool.Instance.Coord1 : contextLocation;
                Distance	meaDist = Utilities.Geo.FindDistance(measurePoint1, coord, true);

                // The minimum distance is 60 pixels of map scale at the origin. At 50 ft per pixel
                // that is 3000 ft, so a hidden tool offers the item only for targets farther than
                // 3000 ft. A visible tool always offers it.
                int minMeasureToHereDist = 60;
                var scale = AviationMap.Instance.ApproxDistancePerPixelX(measurePoint1);
                int MIN_DIST = minMeasureToHereDist * scale.Feet;
                if (measure.IsVisible || (meaDist.Feet > MIN_DIST)) {
                    // mouseLoc is passed as the tag, so _SelectMeasureDistanceTo receives the
                    // click position as mapPos.
                    menu.AddItem($"Measure to Here ({meaDist.ToStringNM()})",
                                                    "Measurements", mouseLoc, _SelectMeasureDistanceTo, null);
                    menu.HighlightLastItem();
                }
            }

            // Records whether the chart and diagram block below added items. If it did, the
            // zoom-view block further down is skipped.
            bool showingXPlateOrDiag = false;
            if (airport.IsValid & isQuickMenu) {
                showingXPlateOrDiag = true;
                chartLayer = Charts.Controller.ActiveLayer;
                // When non-georeferenced plates mode is showing a chart for this same airport, the
                // only item offered is a way back to the map.
                if (AviationMap.Instance.IsNonGeorefPlatesMode &&
                        chartLayer != null && chartLayer.CurrentChart != null &&
                        chartLayer.CurrentChart.Airport.AirportCode == airport.AirportCode) {
                    menu.AddItem("Back to Map", ImPath.UI("Back.png"), _SelectBackToMap, null);
                    menu.HighlightLastItem();

                } else if (CurrentState.AviationMap.IsDiagramOrRealviewShowing) {
                    menu.AddItem("Back to Map", ImPath.UI("Back.png"), _SelectBackToMap, null);
                    menu.HighlightLastItem();

                    // A geo-referenced airport diagram is on screen and not hidden. The fullscreen
                    // setting decides whether "Show Diagram Fullscreen" or the hide item is
                    // highlighted.
                    if (Charts.GeorefPlateLayer.GeoDiagramOverlay.IsShowingGeoAptDiagram &&
                                                !Charts.GeorefPlateLayer.HideAptDiagram) {
                        if (Charts.FileSet.DefaultDiagramsToFullscreen) {
                            menu.AddItem("Show Diagram Fullscreen", "Fullscreen", airport.MoreInfo,
                                                                 Charts.GeorefPlateLayer._ShowFullScreen_Diagrams, null);
                            menu.HighlightLastItem();
                            menu.AddItem("Hide Apt Diagram: " + airportCodeInQuotes, "Hide",
                                        Charts.GeorefPlateLayer.ActiveLayer._HideDiagram, null);
                        } else {
                            menu.AddItem("Hide Apt Diagram: " + airportCodeInQuotes, "Hide",
                                        Charts.GeorefPlateLayer.ActiveLayer._HideDiagram, null);
                            menu.HighlightLastItem();
                        }

                    } else if (Charts.AirportCharts.CreateDiagramsOnly(airport.AirportCode.StringValue, airport.State)
                                                                        .AirportDiagrams.Count > 0) {
                        if (Charts.FileSet.DefaultDiagramsToFullscreen) {
                            menu.AddItem("Fullscreen Apt Diagrm: " + airportCodeInQuotes, "Chart_AirportDiagram_G",
                                    airport.MoreInfo, Charts.GeorefPlateLayer._ShowFullScreen_Diagrams, null);
                        } else {
                            menu.AddItem("Show Apt Diagram: " + airportCodeInQuotes, "Chart_AirportDiagram_G",
                                                            airport, Charts.GeorefPlateLayer._ShowDiagram_ForApt);
                        }
                        menu.HighlightLastItem();
                    }
                } else {
                    // No plate or diagram view is showing, so the zoom-view block further down may
                    // still add items.
                    showingXPlateOrDiag = false;
                }
            }

            // Set when the plate-options item is highlighted. The hide-extended-runways item is
            // then not highlighted as well.
            bool viewPlatesCoveringRouteShownAsItems = false;
            // This first branch handles a target that is not a plan waypoint. The second handles a
            // waypoint in a plan of two or more waypoints. The last handles a waypoint when the
            // plan has fewer.
            if (airportWay == null) {
                if (airport.IsNull) {
                    // Applies only with no airport, when an approach plate is showing and covers
                    // more than 60% of the screen.
                    Charts.GeorefPlateLayer layer = Charts.Controller.ActiveLayer;
                    if (layer != null && layer.IsShowing && layer.CurrentChart != null &&
                         layer.CurrentChart.IsApproach && layer.ScreenCoverageRatio > .6) {
                        if (AviationMap.Instance.IsNonGeorefPlatesMode) {
                            menu.AddItem("Back to Map", ImPath.UI("Back.png"), Charts.GeorefPlateLayer._GoBackToMap);
                        } else {
                            menu.AddItem("Hide Approach Plate", "Hide", Charts.GeorefPlateLayer._HideApproaches);
                        }
                        menu.HighlightLastItem();
                        // The load item appears only if the plate browser is closed, the procedure
                        // can be loaded and it is not already loaded. Its handler opens the plate
                        // browser at that chart.
                        if (!UI.Instance.IsPlateBrowserShowing &&
                                CurrentState.FlightPlan.CanProcedureBeLoaded(layer.CurrentChart) &&
                                !CurrentState.FlightPlan.IsProcedureLoaded(chart)) {
                            menu.AddItem("Load " + chart.ChartType.ToString() + ":\n" + chart.NiceName,
                                            menu.CheckImage(false), chart, _ToggleProcedureLoading);
                            menu.HighlightLastItem();
                        }
                    }
                }

                // The label used for the item's direct-to, insert and append entries. If it stays
                // null, the item adds none of them.
                string waypointInfo = null;
                // Targets are handled in a set order: airport first, then a bare coordinate, then
                // a found item, then generic "here" entries.
                if (airport.IsValid) {
                    menu.AddItem("Fly Direct To: " + airportCodeInQuotes, ImPath.UI("DirectTo.png"), airport, Menu_FlyDirectToAirport);
                    if (insertIndex >= 0) {
                        menu.AddItem("Insert Waypoint: " + airportCodeInQuotes, Constants.ImagesDir + "InsertWaypoint.png",
                                                                     airport, Menu_InsertWaypointAirport);
                    }
                    menu.AddItem(operation + ": " + airportCodeInQuotes, Constants.ImagesDir + "AddWaypoint.png",
                                                                 airport, Menu_AppendWaypointAirport);

                } else if (isCoordOnly) {
                    // A custom location's name is preferred to the formatted coordinate as the
                    // label.
                    string displayLocStr = (custLoc != null ? custLoc.Name : coord.ToSmallString());
                    menu.AddItem("Fly Direct To:\n\'" + displayLocStr + "\'", ImPath.UI("DirectTo.png"),
                                                                              coord, Menu_FlyDirectToGeoPoint);
                    if (insertIndex >= 0) {
                        menu.AddItem("Insert Waypoint:\n\'" + displayLocStr + "\'", Constants.ImagesDir + "InsertWaypoint.png",
                                                                                coord, Menu_InsertWaypointGeoPoint);
                    }
                    menu.AddItem(operation + ":\n\'" + displayLocStr + "\'", Constants.ImagesDir + "AddWaypoint.png", coord, Menu_AppendWaypointGeoPoint);

                } else if (item != null) {
                    // The label depends on the kind of object. A navaid shows as its facility id
                    // plus type code in parentheses, a fix as its name plus "(Fix)", and any other
                    // searchable object as its short name.
                    NavDB.GeoSearchable geo = item as NavDB.GeoSearchable;
                    if (geo != null) {
                        waypointInfo = geo.ObjectShortName;
                        if (geo is NavDB.NavaidInfo.SearchResult) {
                            var navaid = (NavDB.NavaidInfo.SearchResult)geo;
                            waypointInfo = navaid.Navaid.FacilityId + " (" + navaid.Navaid.TypeCode + ")";

                        } else if (geo is NavDB.FixInfo.SearchResult) {
                            waypointInfo = ((NavDB.FixInfo.SearchResult)geo).Fix.FixName + "(Fix)";

                        } else if (geo is CustomLocation.SearchResult) {
                            // A custom-location search result is swapped for its CustomLocation,
                            // so the handlers get the location itself. Its label stays the short
                            // name.
                            item = ((CustomLocation.SearchResult)geo).CustomLocation;
                        }

                    } else if (item is CustomLocation) {
                        waypointInfo = (item as CustomLocation).Name;
                    }

                    if (waypointInfo != null) {
                        menu.AddItem("Fly Direct To \'" + waypointInfo + "\'", ImPath.UI("DirectTo.png"),
                                                    item, new PopupMenu.MenuItemSelectedDelegate(Menu_FlyDirectTo));
                        if (insertIndex >= 0) {
                            menu.AddItem("Insert Waypt: \'" + waypointInfo + "\'", Constants.ImagesDir + "InsertWaypoint.png",
                                                        item, new PopupMenu.MenuItemSelectedDelegate(Menu_InsertWaypoint));
                        }
                        menu.AddItem(operation + ": \'" + waypointInfo + "\'", Constants.ImagesDir + "AddWaypoint.png",
                                                        item, new PopupMenu.MenuItemSelectedDelegate(Menu_AppendWaypoint));
                    }
                } else {
                    // The generic entries share one handler: the insert entry passes false as its
                    // tag and the append entry passes true.
                    menu.AddItem("Fly Direct To Here", ImPath.UI("DirectTo.png"), FlyDirectToOptions);
                    if (insertIndex >= 0) {
                        menu.AddItem("Insert Waypoint into Plan", Constants.ImagesDir + "InsertWaypoint.png",
                                                                     false, Select_AddWaypoint);
                    }
                    menu.AddItem(operation + " to Plan", Constants.ImagesDir + "AddWaypoint.png", true, Select_AddWaypoint);
                }

                if (isOnRouteLine) {
                    // Altitude planning needs the route to have a positive total distance.
                    Distance distance = CurrentState.FlightPlan.Route.TotalDistance;
                    if (distance.Feet > 0 && (airportWay == null || airportWay != airportWay.Route.LastWaypoint)) {
                        menu.AddItem("Altitude Planning", "Set Flight Altitude", airportWay, Options_SetAltitudes);
                    }
                }

            } else if (CurrentState.FlightPlan.Route.Count > 1) {
                bool dtShown = true;

                // Do not allow DirectTo selection if the airplane is within 1000 feet of a procedure turn end.
                if (airportWay.ProcedureElement != null && airportWay == CurrentState.FlightData.CurrentWaypoint) {
                    Waypoint prev = airportWay.PreviousWaypoint;
                    while (prev != null) {
                        if (prev.IsTurnEndPoint) {
                            Distance dist = Utilities.Geo.FindDistance(airportWay.Location,
                                                    CurrentState.Aircraft.Location, false);
                            Distance dist2 = Utilities.Geo.FindDistance(airportWay.Location,
                                                    prev.Location, false);
                            // Direct-to stays available only if the aircraft is at least 1000 ft
                            // closer to this waypoint than the turn end is. With a turn end 5000
                            // ft away, an aircraft at 3500 ft keeps it, and one at 4500 ft hides
                            // it.
                            if (dist.Feet <= dist2.Feet - 1000) {
                                break;
                            }
                            dtShown = false;
                            break;
                        }
                        prev = prev.PreviousWaypoint;
                    }
                }

                if (dtShown) {
                    // Geo waypoints have no useful name, so their title omits it.
                    string dtTitle = airportWay.Type == Waypoint.WaypointType.Geo ?
                                    "Direct-To Waypt" :
                                    $"Direct-To Waypt: \'{airportWay.ObjectShortName}\'";
                    menu.AddItem(dtTitle, ImPath.UI("DirectTo.png"), airportWay, Select_SetTargetWaypoint);
                }

                // Plate and procedure items are offered only when the license includes IFR.
                if (Licensing.License.Instance.IncludesIFR) {
                    ArincDB.ILoadedProcedure parentProcedure = airportWay.ProcedureOwner;

                    if (isQuickMenu) {
                        Waypoint laneWaypt = airportWay;
                        Airport.Header laneAirport = airport;

                        // A procedure waypoint with no airport of its own borrows the procedure's
                        // airport waypoint and that airport's header.
                        if (laneWaypt != null && !laneWaypt.HasAssociatedAirport && parentProcedure != null) {
                            laneWaypt = parentProcedure.Airport;
                            laneAirport = laneWaypt.GetAssociatedAirport(true);
                        }

                        // Only show 'ViewPlates' on the airport or runway.
                        if (laneWaypt.IsAirportLanding) {
                            // Only show the option if we can find an iPlate.
                            var charts = Charts.AirportCharts.Create(laneAirport.AirportCode,
                                                                        laneAirport.State, false);
                            // Plates exist if there are more charts than diagrams alone. Failing
                            // that, the state's streamed index file is checked for a header for
                            // this airport code.
                            bool shown = charts.AllCharts.Count > charts.AirportDiagrams.Count;
                            if (!shown) {
                                bool wasCached = false;
                                var tileMap = Charts.AirportCharts.GetStreamedIndexFile(laneAirport.State,
                                                                    Constants.PlatesDir, "", true, ref wasCached);
                                shown = tileMap != null && tileMap.HasHeader(laneAirport.AirportCode);
                            }
                            if (shown) {
                                // When a georeferenced chart is active on the map and the plate
                                // browser is closed, the item becomes "Plate Options..." and is
                                // highlighted.
                                bool hasLayerActiveChart = chart != null && chart.HasGeorefInfoAndNotFullscreen &&
                                                CurrentState.Settings.ShowPlatesOnMap && !UI.Instance.IsPlateBrowserShowing;
                                string platesTitle = laneAirport.AirportCode +
                                                (hasLayerActiveChart ? " - Plate Options..." : " - Plates...");
                                menu.AddItem(platesTitle, "SmallMenuPlates.png", laneAirport, _SelectViewPlates);
                                if (hasLayerActiveChart) {
                                    menu.HighlightLastItem();
                                    viewPlatesCoveringRouteShownAsItems = true;
                                }
                            }
                        }
                    }

                    // The restore handler clears the custom path by setting it to an empty string,
                    // then reloads the procedures.
                    if (parentProcedure != null && parentProcedure.IsCustomized()) {
                        menu.AddItem($"Restore Original {parentProcedure.PlateType.ToString()}",
                                                        ImPath.UI("Back.png"), parentProcedure, _RemoveProcCustomEdits);
                        menu.HighlightLastItem();
                    }
                }

                // Add Land option.
                if (airportWay.CanLandHere && airportWay != airportWay.Route.FirstWaypoint) {
                    if (airportWay != airportWay.Route.LastWaypoint || !isQuickMenu || !airportWay.IsTakeOffLocation) {
                        string lndOp = airport.IsValid ? airport.AirportCode : airportWay.ObjectShortName;
                        // IsTakeOffLocation decides the label: when set the item cancels the
                        // landing, otherwise it offers to land here. Both labels use the same
                        // toggle handler.
                        if (airportWay.IsTakeOffLocation) {
                            menu.AddItem($"{lndOp} -\nCancel Landing",
                                                    Constants.ImagesDir + "Chart_DP.png", airportWay, Select_ToggleLanding);
                        } else {
                            menu.AddItem($"{lndOp} - Land Here",
                                                    Constants.ImagesDir + "Chart_IAP.png", airportWay, Select_ToggleLanding);
                        }

                        // The fuel-stop checkbox carries the waypoint in Tag, which
                        // FuelCB_CheckedChanged reads back. Its text is grey while the waypoint is
                        // not a takeoff location.
                        if (airportWay.Index > 0) {
                            var cb = new Controls.iCheckBox("Fuel\nStop",
                                            new Rectangle(0, -1, 140, menu.RowHeight + 2));
                            cb.Checked = airportWay.IsFuelStop;
                            cb.BorderPen = iPens.Black;
                            cb.Tag = airportWay;
                            cb.CheckedChanged += FuelCB_CheckedChanged;
                            if (!airportWay.IsTakeOffLocation) {
                                cb.TextColor = iColors.Gray;
                            }
                            menu.AddControlToLastItem(cb);
                        }
                    }
                }

                Distance d = CurrentState.FlightPlan.Route.TotalDistance;
                // Altitude planning is not offered from the route's last waypoint.
                if (d.Feet > 0 && airportWay != airportWay.Route.LastWaypoint) {
                    menu.AddItem("Altitude Planning", "Set Flight Altitude", airportWay, Options_SetAltitudes);
                }
                if (airportWay.AirwayOwner != null) {
                    menu.AddItem($"Airway \'{(string)airportWay.AirwayOwner.ID}\' " +
                                        "Options", "Airway",
                                        airportWay, _ShowAirwayOptions);
                }

                if (airportWay.Index != CurrentState.FlightPlan.Route.Count) {      // Not last waypoint.
                    // The append item is added only for index 1 or in the full menu. It is also
                    // limited to waypoints that no procedure owns.
                    if (airportWay.Index == 1 || !isQuickMenu) {
                        if (airportWay.ProcedureOwner == null) {
                            if (airport.IsValid) {
                                menu.AddItem($"{operation}: '{airportWay.ObjectShortName}'", Constants.ImagesDir + "AddWaypoint.png",
                                                                        airport, Menu_AppendWaypointAirport);
                            } else {
                                menu.AddItem(operation + " to Plan", Constants.ImagesDir + "AddWaypoint.png", true, Select_AddWaypoint);
                            }
                        }
                    }
                }

                // The full menu always reaches the add and remove items. The quick menu reaches
                // them only when the route has more than two waypoints and the waypoint is past
                // index 1 or has no airport.
                if (!isQuickMenu || (airportWay.Route.Count > 2 && (airportWay.Index > 1 || !airportWay.HasAssociatedAirport))) {
                    if (airportWay.IsDirectToInsertion) {
                        menu.AddItem("Add this Waypoint to Plan",
                                                                Constants.ImagesDir + "AddWaypoint.png", airportWay, Select_AddDirect2Waypoint);
                    }
                    if (!isQuickMenu || airportWay != airportWay.Route.LastWaypoint) {
                        string cmd = airportWay.Type == Waypoint.WaypointType.Geo ?
                                         "Remove this Waypoint" :
                                         $"Remove Waypt: \'{airportWay.ObjectShortName}\'";
                        // A direct-to insertion past index 1 gets its own removal label.
                        if (airportWay.IsDirectToInsertion && airportWay.Index > 1) {
                            cmd = "Remove 'DirectTo' Insertion";
                        }
                        menu.AddItem(cmd, Constants.ImagesDir + "RemoveWaypoint.png", airportWay, Select_RemoveWaypoint);
                    }
                }

                // Filled from the waypoint so the runway and zoom blocks below can act on its
                // airport.
                if (airport.IsNull) {
                    airport = airportWay.GetAssociatedAirport(true);
                }
            } else {
                // With a plan of fewer than two waypoints, only direct-to and "Clear Flight Plan"
                // are offered. Clearing reuses Select_RemoveWaypoint with the waypoint as its tag.
                if (airport.IsValid) {
                    menu.AddItem($"Fly Direct To \'{(string)airport.AirportCode}\'", ImPath.UI("DirectTo.png"),
                                                                    airport, Menu_FlyDirectToAirport);
                } else {
                    menu.AddItem("Fly Direct To Here", ImPath.UI("DirectTo.png"), FlyDirectToOptions);
                }

                menu.AddItem("Clear Flight Plan", Constants.ImagesDir + "Clear All Waypoints.png", airportWay, Select_RemoveWaypoint);
            }

            if (airport.IsValid & isQuickMenu) {
                var showingExtRwys = CurrentState.AviationMap.ExtendedRunwayLayer.AirportsWithExtendedRunways();
                bool hasExtendedRunways = false;
                var testApt = airport.AirportCode.StringValue;
                // The loop sets the flag on any match against the airports currently showing
                // extended runways.
                foreach (string s in showingExtRwys) {
                    hasExtendedRunways |= testApt == s;
                }
                if (hasExtendedRunways) {
                    // Hiding is offered when runways are already extended. Extending is offered
                    // only when the waypoint is a takeoff location.
                    menu.AddItem($"Hide Extnded Rwys: {airportCodeInQuotes}", "Hide",
                                                            testApt, ExtendRunway_HideAllRunways);
                    if (!viewPlatesCoveringRouteShownAsItems) {
                        menu.HighlightLastItem();
                    }

                } else if (airportWay != null && airportWay.IsTakeOffLocation) {
                    menu.AddItem($"Extend Runways: {airportCodeInQuotes}", "ExtendedRunways",
                                                            airport, _SelectExtendedRunways);
                }
            }

            // Zoom views need a valid airport and a quick menu, with no plate or diagram items
            // added above. The map Scale must also be above 39000.
            if (airport.IsValid && !showingXPlateOrDiag & isQuickMenu && CurrentState.AviationMap.Scale > 39000) {
                bool showDiagram = airport.MoreInfo.HasDiagram;
                // The warning time is pushed one second past the current application time just
                // before HasRealviewImage is read.
                Airport.Details.EarliestTimeToWarnAboutMissingRealViews = Time.ApplicationTime + Time.FromSeconds(1);
                bool showRealView = airport.MoreInfo.HasRealviewImage;
                bool showingZoomToAirport = false;
                bool autoZoomToDiagram = Charts.Controller.ShouldAutoShowDiagram(airport.AirportCode.StringValue);
                // RealView zoom is offered when diagrams default to fullscreen, when this airport
                // is not set to auto-show its diagram, or when it has no diagram.
                if (showRealView) {
                    // Always show RV if full screen for apt diagram is not enforced or if we aren't showing the diagram.
                    if (Charts.FileSet.DefaultDiagramsToFullscreen || !autoZoomToDiagram || !showDiagram) {
                        showingZoomToAirport = true;
                        menu.AddItem($"Zoom to RealView: {airportCodeInQuotes}",
                                                                        "Zoom", airport, _ZoomToAirport);
                    }
                }
                // With a diagram, a fullscreen item is offered if diagrams default to fullscreen
                // and are either shown by default or already fullscreen for this airport.
                // Otherwise a zoom-to-diagram item is offered, but only when no RealView item was
                // added.
                if (showDiagram) {
                    // If fullscreen for diagrams enforced and diags are not user selectable to be fullscreen or
                    // already shown fullscreen, show option to make fullscreen.
                    if (Charts.FileSet.DefaultDiagramsToFullscreen &&
                                (CurrentState.Settings.DefaultToShowAptDiagrams ||
                                    Charts.Controller.FullscreenAirportDiagramsShown.Contains(airport.AirportCode))) {
                        menu.AddItem($"Fullscreen Apt Diagrm: {airportCodeInQuotes}",
                                                     "Chart_AirportDiagram_G", airport, ZoomToDiagram);
                        if (!showingZoomToAirport) {
                            menu.AddItem($"Zoomed View: {airportCodeInQuotes}",
                                                                    "Zoom", airport, _ZoomToAirport);
                        }
                    // If we didn't show the RV and we still haven't auto zoomed to diag.
                    } else if (!showingZoomToAirport) {
                        menu.AddItem($"Zoom to Apt Diagram: {airportCodeInQuotes}",
                                                                    "Zoom", airport, ZoomToDiagram);
                    }
                } else if (!showingZoomToAirport) {
                    menu.AddItem($"Zoomed View: {airportCodeInQuotes}",
                                                                      "Zoom", airport, _ZoomToAirport);
                }
            }

            // The QuickView item carries isOnRouteLine as its tag.
            if (!UI.Instance.AreContextOptionsShowing & isQuickMenu) {
                menu.AddItem("QuickView Options", "QuickView", isOnRouteLine, _ShowQuickView);
            }

            if (isQuickMenu) {
                menu.AddItem("Search Nearby", ImPath.FindIcon, _SearchNearby);

                // A custom location found near the click is offered for editing. Names over 24
                // characters keep their first 22 plus "..", so a 30-character name shows as 24
                // characters.
                if (custLoc != null) {
                    string custName = custLoc.Name;
                    if (custName.Length > 24) {
                        custName = custName.Substring(0, 22) + "..";
                    }
                    menu.AddItem("Edit Custom Waypoint:\n  " + custName,
                                                    "CustomLocation", custLoc, _SelectEditCustomWaypoint);
                    menu.HighlightLastItem();
                } else if (marker != null && marker != MapLayers.MarkerLayer.Instance.TempMarker) {
                    menu.AddItem("Remove Marker", "MarkerX", marker, _SelectRemoveMarker);
                } else {
                    menu.AddItem("Add Custom Waypoint", "CustomLocation", custLoc, _SelectEditCustomWaypoint);
                }
            }

            // The selection handler is attached before Show.
            menu.OptionSelected += menu_OptionSelected;
            menu.Show();
        }

        /// <summary>
        /// Tag must hold the Waypoint set when the checkbox was built. The menu closes if the
        /// waypoint was already a takeoff location. Checking a waypoint that is not one also makes
        /// it a takeoff location, then closes the menu. The route then gets a full re-analysis and
        /// a data update, and an Edited change event is raised for the waypoint.
        /// </summary>
        private static void FuelCB_CheckedChanged(Controls.iCheckBox cb) {
            Waypoint wpt = cb.Tag as Waypoint;
            wpt.IsFuelStop = cb.Checked;
            if (wpt.IsTakeOffLocation) {
                PopupMenu.CloseActiveInstance();
            } else if (cb.Checked) {
                wpt.IsTakeOffLocation = true;
                PopupMenu.CloseActiveInstance();
            }
            wpt.Route.DoFullAnalysisNextTime = true;
            wpt.Route.UpdateRouteData();
            wpt.Route.Plan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, wpt));
        }

        /// <summary>
        /// Opens the plate browser at this plate instead of loading the procedure directly.
        /// </summary>
        private static void _ToggleProcedureLoading(Coordinate coord, Point mouseLoc, Charts.FileSet plate) {
            UI.Instance.ShowPlateBrowser(plate.Airport, plate.ChartType, plate, false, false);
        }

        private static void _RemoveProcCustomEdits(Coordinate coord, Point mouseLoc, ArincDB.ILoadedProcedure proc) {
            var fp = CurrentState.FlightPlan;
            fp.SetCustomProcPath(proc.Plate, "");
            fp.ReloadProcedures();
        }

        /// <summary>
        /// Opens the chart options for the airport at the mouse position.
        /// </summary>
        private static void _SelectViewPlates(Coordinate coord, Point mouseLoc, Airport.Header airport) {
            Charts.GeorefPlateLayer.ShowActiveChartOptions(mouseLoc, airport, false, false);
        }

        private static void _SelectBackToMap(Coordinate coord, Point mouseLoc, object tag) {
            CurrentState.App.GoBackToMapMode(Charts.GeorefPlateLayer.ActiveLayer, false);
        }

        private static void _SelectEditCustomWaypoint(Coordinate coord, Point mouseLoc, CustomLocation custLoc) {
            UI.Instance.CustomLocationForm_Show(CurrentState.AppForm, coord, custLoc, null, false);
        }

        private static void _SelectRemoveMarker(Coordinate coord, Point mouseLoc, lorriRo.MapLayers.Marker marker) {
            Menu_RemoveMarker(coord, mouseLoc, marker);
        }

        /// <summary>
        /// mapPos is the click position passed as this item's tag. A visible tool drags its second
        /// point to mapPos, refreshes, deactivates and records point 2 as dragged. A hidden tool is
        /// activated and updated twice, once with true and once with false. Its start is the
        /// highlighter's last circle position, or the screen centre when that is null, and it ends
        /// at mapPos; the tool is then deactivated.
        /// </summary>
        private static void _SelectMeasureDistanceTo(Coordinate coord, Point mouseLoc, Point mapPos) {
            var measTool = AviationMap.MeasureTool.Instance;
            if (measTool.IsVisible) {
                measTool.SelectDragPoint(2, mapPos);
                measTool.UpdateSinglePointDrag(false, mapPos);
                measTool.RefreshPoints();
                measTool.IsActive = false;
                measTool.DraggedPointIndex = 2;

            } else {
                AviationMap.MeasureTool.Instance.IsActive = true;
                Point pos = Forms.ObjectHightLighter.LastCirclePosition.ToSD() ??
                                                new Point(Constants.Width / 2, Constants.Height / 2);
                Point mapPos2 = mapPos;
                AviationMap.MeasureTool.Instance.UpdatePoints(true, pos, mapPos2);
                AviationMap.MeasureTool.Instance.UpdatePoints(false, pos, mapPos2);
                AviationMap.MeasureTool.Instance.IsActive = false;
            }
        }

        /// <summary>
        /// Forwards the airport and mouse position to the runway selection.
        /// </summary>
        private static void _SelectExtendedRunways(Coordinate coord, Point mouseLoc, Airport.Header airport) {
            ExtendRunway_SelectRunway(mouseLoc, airport);
        }
    }
}
