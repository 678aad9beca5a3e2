/*
 * Menu and map-interaction handlers for the flight plan, most of them static callbacks with the
 * PopupMenu signature (Coordinate, Point, tag) that act on CurrentState.FlightPlan, the aviation
 * map or its layers, and then call SetMapChanged so the map redraws. The extended-runway handlers
 * store the click point and airport in static fields when the menu opens, so that each toggle can
 * rebuild the menu with updated check marks. Instance members keep the departure time and its
 * change event, snapshot the plan when a drag begins so the RealPlan route slots can be rearranged
 * on commit, and chain RealPlan recomputation one landing leg at a time. The shared-plan helpers
 * track the device whose plan is auto-accepted and a list of rejected devices.
 */
#region Using
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security;
using System.Threading;
using System.Xml.Serialization;
using System.ComponentModel;
using static lorriRo.Charts;
using static lorriRo.Winds;
using static lorriRo.NavDB;
#endregion

namespace lorriRo
{
    public partial class FlightPlan
    {
        /// <summary>
        /// Runs once when the FlightPlan type is initialized. The method-group conversion binds the
        /// delegate to whichever FiledPlan instance ActiveFiled returns at that moment, so phase
        /// changes reach that instance only.
        /// </summary>
        static FlightPlan()
        {
            FlightPhaseManager.Instance.CurrentPhaseChanged += FiledPlan.ActiveFiled.HandleFlightPhaseChanged;
        }

        #region Global Android Support

        /// <summary>
        /// Expression-bodied, so the path is rebuilt from Constants.TempDir on every read.
        /// </summary>
        public static string ImportExportDir => Constants.TempDir + "#FlightPlanXfer/";

        #endregion

        /// <summary>
        /// Raised by any instance, only when SetDepartureTimeUTC actually changes the stored value.
        /// </summary>
        public static event Action<FlightPlan, DateTime> AnyFlightPlanDepartureTimeChanged;

        /// <summary>
        /// Receives the previous and the new target waypoint.
        /// </summary>
        public delegate void TargetIndexChangedEventHandler(Waypoint wpPrev, Waypoint wpCurrent);

        public event TargetIndexChangedEventHandler TargetIndexChanged;

        /// <summary>
        /// Receives the plan that changed and a ChangeEvent describing it, as raised by
        /// RaiseChangedEvent in Menu_RemoveWaypoint.
        /// </summary>
        public delegate void FlightPlanChangedEventHandler(FlightPlan handler, FlightPlan.ChangeEvent eventInfo);

        public event FlightPlanChangedEventHandler FlightPlanChanged;

        #region Properties

        /// <summary>
        /// Read-only view of the backing field. All writes go through SetDepartureTimeUTC so that
        /// subscribers are notified.
        /// </summary>
        [XmlIgnore]
        public DateTime DepartureTimeUTC => _departureTimeUTC;

        /// <summary>
        /// Does nothing when the new value equals the current one, so repeated sets raise no event
        /// and skip the resync. A changed value is stored first, then broadcast, then synchronized.
        /// </summary>
        public void SetDepartureTimeUTC(string reason, DateTime dtUTC)
        {
            if (DepartureTimeUTC != dtUTC)
            {
                _departureTimeUTC = dtUTC;

                // A throwing subscriber is logged rather than rethrown, so the resync below still
                // runs after a bad handler.
                try
                { AnyFlightPlanDepartureTimeChanged?.Invoke(this, dtUTC); }
                catch (Exception ex)
                { Log.CodingError("FP.SetDeptTime error: " + ex); }

                // On Android, DepartTime can be set before we have set CurrentState.FlightPlan = fp; so check result of FindRouteAndAltitudeChanges
                SynchTimeToFFP_IfSimilar("FP.SetDepartTime");
            }
        }

        /// <summary>
        /// DateTime.ToLocalTime applies the machine's time zone to the UTC value.
        /// </summary>
        [XmlIgnore]
        public DateTime DepartureTimeLocal => DepartureTimeUTC.ToLocalTime();
        /// <summary>
        /// Per DateTime.ToUniversalTime, a value of kind Unspecified is treated as local time and
        /// one of kind Utc is returned unchanged. The result then goes through the same change
        /// check as a direct UTC set.
        /// </summary>
        public void SetDepartureTimeLocal(string reason, DateTime dtLocal)
        { SetDepartureTimeUTC("SetDepartureTimeLocal", dtLocal.ToUniversalTime()); }

        /// <summary>
        /// The serialized form of the departure time. With DefaultValue(0), XmlSerializer omits the
        /// element when the ticks are 0 (DateTime.MinValue), and a missing element leaves the
        /// setter uncalled.
        /// </summary>
        [DefaultValue(0)]
        public long DepartureTimeUtcTicks
        {
            get { return DepartureTimeUTC.Ticks; }
            set
            {
                // new DateTime(ticks) has kind Unspecified. Routing through SetDepartureTimeUTC
                // means loading a plan raises AnyFlightPlanDepartureTimeChanged just like a user
                // edit.
                SetDepartureTimeUTC("SetUtcTicks-Deserialize?", new DateTime(value));
            }
        }
        /// <summary>
        /// Excluding winds is not stored here. It is the winds database's query look-ahead set to a
        /// huge number of minutes, so this reads false whenever the database is not ready.
        /// </summary>
        public bool ExcludeWinds
        {
            get { return Winds.Database.IsReadyForUse && Winds.Database.Instance.Times.QueryMinutesAhead >= 999000000; }
            set
            {
                if (Winds.Database.IsReadyForUse)
                {
                    // 999999999 passes the getter's >= 999000000 test, so the property reads back
                    // true right after being set.
                    if (value) Winds.Database.Instance.Times.SetQueryMinutesAhead("FP.ExcludeWinds", 999999999);
                    else if (Winds.Database.Instance.Times.QueryMinutesAhead >= 999000000)
                    {
                        // Restored only when the look-ahead is in the excluded range, so setting
                        // false leaves any ordinary look-ahead as it was. Both branches are
                        // skipped when the database is not ready.
                        Winds.Database.Instance.SetQueryMinutesAheadToDefault("FP.IncludeWinds");
                    }
                }
            }
        }

        #endregion

        #region Extended Runways

        /// <summary>
        /// Builds the extended-runway popup: a Hide All or Extend All item first, then one check
        /// item per runway end. The click point and airport are kept in static fields so every
        /// handler below can reopen this menu in place after it changes the layer.
        /// </summary>
        public static void ExtendRunway_SelectRunway(Point mouseLoc, Airport.Header airport)
        {
            s_ExtendRunwaysMouseLoc = mouseLoc;
            s_LastExtendedRunwayAirport = airport;

            PopupMenu menu = new PopupMenu("Extended Runways (" + (string)airport.AirportCode + ")", airport.Location, mouseLoc, CurrentState.AppForm);
            Airport.Details details = airport.MoreInfo;
            // Runways may be incomplete until this is called, and both the Extend All item and the
            // loop below read details.Runways.
            details.CompleteRunwaysIfNecessary();

            // The layer is checked by airport code, so one extended runway of this airport is
            // enough to offer Hide All instead of Extend All.
            if (CurrentState.AviationMap.ExtendedRunwayLayer.Contains((string)airport.AirportCode))
                menu.AddItem<string>("Hide All", "Hide", airport.AirportCode.StringValue, ExtendRunway_HideAllRunways, null);
            else
                menu.AddItem<string, List<AirportRunway>>("Extend All", "ExtendedRunways", details.AirportCode, details.Runways, ExtendRunway_ShowAllRunways, null);

            lorriRo.MapLayers.ExtendedRunwayLayer layer = CurrentState.AviationMap.ExtendedRunwayLayer;
            // Capacity of two per runway, because each extendable runway contributes its base end
            // and, if it has one, its reciprocal end.
            List<RunwayEndInfo> runwayEnds = new List<RunwayEndInfo>(2 * details.Runways.Count);
            foreach (AirportRunway runway in details.Runways)
            {
                if (runway.CanBeExtended)
                {
                    bool isExtended = layer.Contains(runway, AirportRunway.RunwayDirection.BaseToReciprocal);
                    runwayEnds.Add(new RunwayEndInfo() { ID = runway.BaseEnd.ID, Runway = runway, IsExtended = isExtended, Direction = AirportRunway.RunwayDirection.BaseToReciprocal });
                    // The base end is always listed for an extendable runway. The reciprocal end
                    // is listed only when it has a non-empty ID, and each end records its own
                    // extended state.
                    if (!string.IsNullOrEmpty(runway.ReciprocalEnd.ID))
                    {
                        isExtended = layer.Contains(runway, AirportRunway.RunwayDirection.ReciprocalToBase);
                        runwayEnds.Add(new RunwayEndInfo() { ID = runway.ReciprocalEnd.ID, Runway = runway, IsExtended = isExtended, Direction = AirportRunway.RunwayDirection.ReciprocalToBase });
                    }
                }
            }
            // Ordered by RunwayEndInfo's own comparison, so the two ends of one runway need not
            // sit next to each other.
            runwayEnds.Sort();

            foreach (RunwayEndInfo end in runwayEnds)
            {
                string text = end.Runway.IsRunwayEstimated ? end.ID + " (estimated)" : end.ID;
                // The check image reflects the state read before the menu opened. Toggling
                // rebuilds the menu, which is how the marks stay current.
                menu.AddItem<AirportRunway, AirportRunway.RunwayDirection>(text, menu.CheckImage(end.IsExtended), end.Runway, end.Direction, ExtendRunway_ToggleRunway, null);
            }
            menu.Show();
        }

        /// <summary>
        /// Maps the chosen direction to the matching directional runway, flips it in the layer and
        /// reopens the menu from the saved click point.
        /// </summary>
        private static void ExtendRunway_ToggleRunway(Coordinate coord, Point point, AirportRunway runway, AirportRunway.RunwayDirection direction)
        {
            AirportRunway.DirectionalRunway directional = direction == AirportRunway.RunwayDirection.BaseToReciprocal ? runway.BaseDirection : runway.ReciprocalDirection;
            CurrentState.AviationMap.ExtendedRunwayLayer.ToggleRunway(directional);
            CurrentState.AviationMap.SetMapChanged("ToggleExtendedRunway");
            ExtendRunway_SelectRunway(s_ExtendRunwaysMouseLoc, s_LastExtendedRunwayAirport);
        }

        /// <summary>
        /// Clears the airport first so runways already shown are not added twice, then adds both
        /// directions of every extendable runway, whether or not the reciprocal end has an ID.
        /// </summary>
        private static void ExtendRunway_ShowAllRunways(Coordinate coord, Point point, string airportCode, List<AirportRunway> runways)
        {
            CurrentState.AviationMap.ExtendedRunwayLayer.ClearRunways(airportCode);
            foreach (AirportRunway runway in runways)
            {
                if (runway.CanBeExtended)
                {
                    CurrentState.AviationMap.ExtendedRunwayLayer.AddRunway(runway.BaseDirection);
                    CurrentState.AviationMap.ExtendedRunwayLayer.AddRunway(runway.ReciprocalDirection);
                }
            }
            CurrentState.AviationMap.SetMapChanged("ShowAllRunways");
            ExtendRunway_SelectRunway(s_ExtendRunwaysMouseLoc, s_LastExtendedRunwayAirport);
        }

        /// <summary>
        /// Clears every extended runway of the airport code, then redraws and reopens the menu,
        /// which now offers Extend All.
        /// </summary>
        private static void ExtendRunway_HideAllRunways(Coordinate coord, Point point, string airportCode)
        {
            CurrentState.AviationMap.ExtendedRunwayLayer.ClearRunways(airportCode);
            CurrentState.AviationMap.SetMapChanged("HideAllRunways");
            ExtendRunway_SelectRunway(s_ExtendRunwaysMouseLoc, s_LastExtendedRunwayAirport);
        }

        #endregion

        #region Map Menu Options

        /// <summary>
        /// Ignores the point and tag and searches around the clicked coordinate.
        /// </summary>
        public static void _SearchNearby(Coordinate coord, Point point, object tag)
        {
            NavDB.Find.ShowNearbySearchResults(coord, false, null);
        }

        private static void _ZoomToAirport(Coordinate coord, Point point, Airport.Header airport)
        {
            CurrentState.AviationMap.ZoomToAirportView(airport);
        }

        /// <summary>
        /// Picks one of three paths. When diagrams default to fullscreen, it switches the map to
        /// chart mode with the airport diagram. When the controller knows the diagram and reports
        /// it hidden, it only zooms to the airport. Otherwise it zooms, forces the diagram visible
        /// and shows it on the plate layer.
        /// </summary>
        public static void ZoomToDiagram(Coordinate coord, Point point, Airport.Header airport)
        {
            if (Charts.FileSet.DefaultDiagramsToFullscreen)
            {
                Charts.Controller.SetMapModeToChart(airport.MoreInfo.GetAirportDiagram(), true);
                return;
            }

            bool isShowing;
            // The zoom-only branch needs both a true return and isShowing false. A false return
            // (diagram state unknown) falls through to the show path.
            if (Charts.Controller.GetAirportDiagramShowing(airport.AirportCode.StringValue, out isShowing) && !isShowing)
            {
                _ZoomToAirport(coord, point, airport);
                return;
            }

            CurrentState.AviationMap.ZoomToAirportView(airport);
            Charts.Controller.SetAirportDiagramVisibility(airport.AirportCode.StringValue, true);
            Charts.GeorefPlateLayer._ShowDiagram_ForApt(coord, point, airport);
        }

        public static void _ShowQuickView(Coordinate coord, Point point, bool isOnRouteLine)
        {
            UI.Instance.ShowContextOptions(coord, null, isOnRouteLine);
        }

        /// <summary>
        /// Closes the context options once an item in a popup is chosen.
        /// </summary>
        private static void menu_OptionSelected(PopupMenu obj)
        {
            UI.Instance.HideContextOptions();
        }

        /// <summary>
        /// Expects wp to belong to an airway, since AirwayOwner is dereferenced without a check.
        /// Remove is always offered. Restore and Optimize share one handler, and Restore is
        /// highlighted when the path was customized.
        /// </summary>
        private static void _ShowAirwayOptions(Coordinate coord, Point point, Waypoint wp)
        {
            ArincDB.Airway airway = wp.AirwayOwner;
            PopupMenu menu = new PopupMenu("Airway Options: " + (string)airway.ID, coord, point, null);
            menu.AddItem<ArincDB.Airway>("Remove Airway: " + (string)airway.ID, ImPath.UI("Check.png"), airway, Option_UnloadAirway, null);
            if (airway.IsCustomPath())
            {
                menu.AddItem<ArincDB.Airway>("Restore Airway Path: " + (string)airway.ID, null, airway, Option_OptimizeAirwayPath, null);
                menu.HighlightLastItem();
            }
            else
            {
                menu.AddItem<ArincDB.Airway>("Optimize Airway: " + (string)airway.ID, null, airway, Option_OptimizeAirwayPath, null);
            }

            // The outer test already excludes the first and last waypoints, so both inner tests
            // pass and an interior waypoint always gets both the Enter and the Exit item.
            if (!ReferenceEquals(wp, airway.FirstWaypoint) && !ReferenceEquals(wp, airway.LastWaypoint))
            {
                if (!ReferenceEquals(wp, airway.FirstWaypoint))
                    menu.AddItem<Waypoint>("Enter '" + (string)airway.ID + "' at '" + wp.ObjectShortName + "'", "Airway", wp, _SetAirwayEntry, null);
                if (!ReferenceEquals(wp, airway.LastWaypoint))
                    menu.AddItem<Waypoint>("Exit '" + (string)airway.ID + "' at '" + wp.ObjectShortName + "'", "Airway", wp, _SetAirwayExit, null);
            }
            menu.Show();
        }

        private static void Option_OptimizeAirwayPath(Coordinate coord, Point mouseLoc, ArincDB.Airway airway)
        {
            // Reloading the default path serves both the Restore and the Optimize item.
            airway.ReloadWithDefaultPath(false);
            AviationMap.Instance.SetMapChanged("AirwayModified");
        }

        private static void Option_UnloadAirway(Coordinate coord, Point point, ArincDB.Airway airway)
        {
            airway.UnloadFromFlightPlan("UserSelected", true);
            AviationMap.Instance.SetMapChanged("AirwayModified");
        }

        private static void _SetAirwayEntry(Coordinate coord, Point point, Waypoint wp)
        {
            // Moves the airway's entry to this waypoint, then redraws.
            wp.AirwayOwner.SetLaterEntry(wp);
            AviationMap.Instance.SetMapChanged("AirwayModified");
        }

        private static void _SetAirwayExit(Coordinate coord, Point point, Waypoint wp)
        {
            // Moves the airway's exit to this waypoint, then redraws.
            wp.AirwayOwner.SetEarlierExit(wp);
            AviationMap.Instance.SetMapChanged("AirwayModified");
        }

        /// <summary>
        /// When no waypoint has an altitude, the vertical plan form opens instead. Otherwise the
        /// altitude editor is opened on the map, and any exception, including one from a null
        /// current plan, is logged with rate limiting.
        /// </summary>
        public static void Options_SetAltitudes(Coordinate coord, Point point, Waypoint wp)
        {
            try
            {
                if (CurrentState.FlightPlan.Route.AreAllAltitudesNull())
                {
                    UI.Instance.ShowVerticalFlightPlanForm(false);
                    return;
                }

                // In simple altitude mode the editor always works on waypoint 0, whatever was
                // clicked. Otherwise the clicked waypoint becomes the selection.
                if (CurrentState.FlightPlan.Route.IsSimpleAltitudeMode())
                    CurrentState.FlightPlan.Route.SelectedIndex = 0;
                else
                    CurrentState.FlightPlan.Route.SelectedWaypoint = wp;

                // A waypoint with no target altitude is seeded with its expected altitude rounded
                // to a multiple of 100 ft, so the editor starts from a round value.
                if (wp != null && wp._TargetAltitudeSet.IsNull)
                    wp.TargetAltitude = wp.ExpectedAltitude.Round(Altitude.FromFeet(100));

                UI.Instance.SetAltitudesOnMap(false, wp);
            }
            catch (Exception ex)
            {
                Log.ErrorLimited("Options_SetAltitudes() - exception: '{0}', {1}", wp, ex);
            }
        }

        #endregion

        #region Append / Insert Waypoints

        /// <summary>
        /// The second argument true appends the airport at the end of the route. The insert variant
        /// passes false. Both then let the plan choose its target waypoint again.
        /// </summary>
        public static void Menu_AppendWaypointAirport(Coordinate coord, Point point, Airport.Header airport)
        {
            UI.Instance.CloseSearchResultsView();
            // The airport is passed by code, not by object, so the instruction looks it up again.
            CurrentState.FlightPlan.ProcessAddAirportPassoverInstruction((string)airport.AirportCode, true);
            CurrentState.FlightPlan.AutoDetectTarget(true);
        }

        public static void Menu_InsertWaypointAirport(Coordinate coord, Point point, Airport.Header airport)
        {
            UI.Instance.CloseSearchResultsView();
            CurrentState.FlightPlan.ProcessAddAirportPassoverInstruction((string)airport.AirportCode, false);
            CurrentState.FlightPlan.AutoDetectTarget(true);
        }

        /// <summary>
        /// Dispatches on the runtime type of the search result. Airports are tested first, and a
        /// tag of any other type is ignored without a message.
        /// </summary>
        public static void Menu_AppendWaypoint(Coordinate coord, Point point, object item)
        {
            if (item is Airport.Header)
                Menu_AppendWaypointAirport(coord, point, (Airport.Header)item);
            else if (item is lorriRo.Data.CustomLocation)
                Menu_AppendCustomWaypoint(coord, point, item);
            else if (item is NavDB.NavaidInfo.SearchResult)
                Menu_AppendWaypointNavaid(coord, point, item);
            else if (item is NavDB.FixInfo.SearchResult)
                Menu_AppendWaypointFix(coord, point, item);
        }

        public static void Menu_InsertWaypoint(Coordinate coord, Point point, object item)
        {
            if (item is Airport.Header)
                Menu_InsertWaypointAirport(coord, point, (Airport.Header)item);
            else if (item is lorriRo.Data.CustomLocation)
                Menu_InsertCustomWaypoint(coord, point, item);
            else if (item is NavDB.NavaidInfo.SearchResult)
                Menu_InsertWaypointNavaid(coord, point, item);
            else if (item is NavDB.FixInfo.SearchResult)
                Menu_InsertWaypointFix(coord, point, item);
        }

        /// <summary>
        /// Builds the waypoint directly from the custom location instead of through an instruction,
        /// and does not call AutoDetectTarget as the other add handlers do.
        /// </summary>
        public static void Menu_AppendCustomWaypoint(Coordinate coord, Point point, object tag)
        {
            lorriRo.Data.CustomLocation location = tag as lorriRo.Data.CustomLocation;
            Waypoint wp = new Waypoint(CurrentState.FlightPlan.Route);
            wp.AssociateToCustomLocation(location);
            CurrentState.FlightPlan.AppendRoutePoint(wp, true);
        }

        public static void Menu_InsertCustomWaypoint(Coordinate coord, Point point, object tag)
        {
            lorriRo.Data.CustomLocation location = tag as lorriRo.Data.CustomLocation;
            Waypoint wp = new Waypoint(CurrentState.FlightPlan.Route);
            wp.AssociateToCustomLocation(location);
            // Same as the append path, but inserts instead of appending, with the flags shown.
            CurrentState.FlightPlan.InsertRoutePoint(wp, true, false);
        }

        public static void Menu_AppendWaypointNavaid(Coordinate coord, Point point, object tag)
        {
            // Navaids are added by LocationID. A tag of another type makes this cast throw.
            CurrentState.FlightPlan.ProcessAddNavaidInstruction(((NavDB.NavaidInfo.SearchResult)tag).Navaid.LocationID, true);
            CurrentState.FlightPlan.AutoDetectTarget(true);
        }

        public static void Menu_InsertWaypointNavaid(Coordinate coord, Point point, object tag)
        {
            CurrentState.FlightPlan.ProcessAddNavaidInstruction(((NavDB.NavaidInfo.SearchResult)tag).Navaid.LocationID, false);
            CurrentState.FlightPlan.AutoDetectTarget(true);
        }

        public static void Menu_AppendWaypointFix(Coordinate coord, Point point, object tag)
        {
            // Fixes are added by name. A tag of another type makes this cast throw.
            CurrentState.FlightPlan.ProcessAddFixInstruction((string)((NavDB.FixInfo.SearchResult)tag).Fix.FixName, true);
            CurrentState.FlightPlan.AutoDetectTarget(true);
        }

        public static void Menu_InsertWaypointFix(Coordinate coord, Point point, object tag)
        {
            CurrentState.FlightPlan.ProcessAddFixInstruction((string)((NavDB.FixInfo.SearchResult)tag).Fix.FixName, false);
            CurrentState.FlightPlan.AutoDetectTarget(true);
        }

        public static void Menu_AppendWaypointGeoPoint(Coordinate coord, Point point, Coordinate tag)
        {
            // The coordinate comes from the tag, not from the clicked coord. Append passes true
            // and insert passes false.
            CurrentState.FlightPlan.ProcessAddGeoPointInstruction(tag, true, false);
            CurrentState.FlightPlan.AutoDetectTarget(true);
        }

        public static void Menu_InsertWaypointGeoPoint(Coordinate coord, Point point, Coordinate tag)
        {
            CurrentState.FlightPlan.ProcessAddGeoPointInstruction(tag, false, false);
            CurrentState.FlightPlan.AutoDetectTarget(true);
        }

        #endregion

        #region Fly Direct To Menus

        /// <summary>
        /// Searches the navigation database near the click. A null result skips the menu and flies
        /// direct to the raw coordinate. Otherwise it lists each airport, navaid and fix result,
        /// skipping other result types, then the nearest selected custom location if any, and
        /// always ends with a Lat/Lon item.
        /// </summary>
        public static void FlyDirectToOptions(Coordinate coord, Point point, object tag)
        {
            NavDB.GeoSearchable.ResultsList results = NavDB.Find.ObjectsByLocation(coord, PixelCount.Standard, 6, true, true, false, false);
            // Only null takes this shortcut. A non-null empty list still shows a menu holding the
            // Lat/Lon item and possibly a custom location.
            if (results == null)
            {
                Menu_FlyDirectToGeoPoint(coord, point, coord);
                return;
            }

            PopupMenu menu = new PopupMenu("Fly-Direct-To Options", coord, point, CurrentState.AppForm);
            foreach (object result in results)
            {
                if (result is Airport.SearchResult aptResult)
                {
                    menu.AddItem<Airport.Header>("Apt: " + (string)aptResult.Airport.AirportCode + ", " + (string)aptResult.Airport.AirportName, "Airport", aptResult.Airport, Menu_FlyDirectToAirport, null);
                }
                else if (result is NavDB.NavaidInfo.SearchResult navResult)
                {
                    menu.AddItem<NavDB.NavaidInfo.SearchResult>("Nav: " + navResult.Navaid.FacilityId + ", " + navResult.Navaid.Name + " " + navResult.Navaid.TypeCode.ToString(), "Airport", navResult, Menu_FlyDirectToNavaid, null);
                }
                else if (result is NavDB.FixInfo.SearchResult fixResult)
                {
                    menu.AddItem<NavDB.FixInfo.SearchResult>("Fix: " + (string)fixResult.Fix.FixName, "Fix", fixResult, Menu_FlyDirectToFix, null);
                }
            }

            lorriRo.Data.CustomLocation customLocation = lorriRo.Data.CustomLocation.FindClosestSelected(coord);
            if (customLocation != null)
                menu.AddItem<lorriRo.Data.CustomLocation>("'" + customLocation.Name + "'", Constants.ImagesDir + "CustomLocation.png", customLocation, Menu_FlyDirectToCustomLocation, null);

            menu.AddItem<Coordinate>("Lat/Lon: " + coord.ToSmallString(), ImPath.UI("DirectTo.png"), coord, Menu_FlyDirectToGeoPoint, null);
            menu.Show();
        }

        /// <summary>
        /// Same dispatch as the append and insert handlers, but custom locations are tested last,
        /// and unknown types are ignored.
        /// </summary>
        public static void Menu_FlyDirectTo(Coordinate coord, Point point, object item)
        {
            if (item is Airport.Header)
                Menu_FlyDirectToAirport(coord, point, (Airport.Header)item);
            else if (item is NavDB.NavaidInfo.SearchResult)
                Menu_FlyDirectToNavaid(coord, point, item);
            else if (item is NavDB.FixInfo.SearchResult)
                Menu_FlyDirectToFix(coord, point, item);
            else if (item is lorriRo.Data.CustomLocation)
                Menu_FlyDirectToCustomLocation(coord, point, item);
        }

        /// <summary>
        /// Each target kind is sent to ExecuteDirectTo as a command string made of its own
        /// two-letter prefix and an identifier or decimal coordinate.
        /// </summary>
        private static void Menu_FlyDirectToGeoPoint(Coordinate coord, Point point, Coordinate tag)
        {
            ExecuteDirectTo("AG:" + tag.ToDecimalString());
            _CenterDirectToPointAndOwnship(coord);
        }

        public static void Menu_FlyDirectToAirport(Coordinate coord, Point point, Airport.Header airport)
        {
            ExecuteDirectTo("AA:" + (string)airport.AirportCode);
            _CenterDirectToPointAndOwnship(coord);
        }

        /// <summary>
        /// Fits the rectangle spanning the aircraft and the given point to the screen with a 2.5
        /// factor. The direct-to handlers pass the clicked coord, not the target's own location.
        /// </summary>
        internal static void _CenterDirectToPointAndOwnship(Coordinate loc)
        {
            GeoRectangle area = GeoRectangle.FromPoints(new Coordinate[] { CurrentState.Aircraft.Location, loc });
            AviationMap.Instance.FitAreaToScreen(area, 2.5, true);
        }

        public static void Menu_FlyDirectToNavaid(Coordinate coord, Point point, object tag)
        {
            ExecuteDirectTo("AN:" + ((NavDB.NavaidInfo.SearchResult)tag).Navaid.LocationID);
            _CenterDirectToPointAndOwnship(coord);
        }

        /// <summary>
        /// A tag that is not a CustomLocation does nothing. Landing and non-landing locations use
        /// different command prefixes with the same coordinate string.
        /// </summary>
        public static void Menu_FlyDirectToCustomLocation(Coordinate coord, Point point, object tag)
        {
            lorriRo.Data.CustomLocation location = tag as lorriRo.Data.CustomLocation;
            if (location != null)
            {
                if (location.IsLanding)
                    ExecuteDirectTo("AM:" + location.Location.ToDecimalString());
                else
                    ExecuteDirectTo("AL:" + location.Location.ToDecimalString());
                _CenterDirectToPointAndOwnship(coord);
            }
        }

        public static void Menu_FlyDirectToFix(Coordinate coord, Point point, object tag)
        {
            ExecuteDirectTo("AF:" + (string)((NavDB.FixInfo.SearchResult)tag).Fix.FixName);
            _CenterDirectToPointAndOwnship(coord);
        }

        #endregion

        #region Waypoint Selection Menus

        /// <summary>
        /// Returns quietly when there is no current plan or the tag is not a Waypoint.
        /// </summary>
        public static void Select_SetTargetWaypoint(Coordinate coord, Point point, object tag)
        {
            Waypoint wp = tag as Waypoint;
            if (CurrentState.FlightPlan == null || wp == null)
                return;
            Menu_TargetWaypoint(coord, point, wp);
        }

        /// <summary>
        /// A waypoint earlier than the current target, with a real waypoint before it, is simply
        /// re-targeted and recorded as the last direct-to with a 60-second expiry. Any other case
        /// runs a full direct-to and, if that succeeds, frames the aircraft and waypoint. The map
        /// is marked changed in every case.
        /// </summary>
        private static void Menu_TargetWaypoint(Coordinate coord, Point point, Waypoint wpt)
        {
            FlightPlan fp = CurrentState.FlightPlan;
            if (fp.CurrentTargetWaypoint != null && wpt.PreviousRealWaypoint != null && wpt.Index < fp.CurrentTargetWaypoint.Index)
            {
                fp.SetCurrentTargetWaypoint(wpt, "PrevWP-UserChoice");
                fp.LastDirectToWaypoint = wpt;
                fp.LastDirectToWaypointExpiration = Time.ApplicationTime + Time.FromSeconds(60);
            }
            else if (fp.ExecuteDirectTo(wpt) != null)
            {
                GeoRectangle area = GeoRectangle.FromPoints(new Coordinate[] { CurrentState.Aircraft.Location, wpt.Location });
                AviationMap.Instance.FitAreaToScreen(area, 2.5, true);
                // After fitting, the zoom level is raised to at least 10, so a short direct-to leg
                // does not leave the map zoomed out.
                if (AviationMap.Instance.ZoomLevel < 10)
                    AviationMap.Instance.ZoomLevel = 10;
            }
            CurrentState.AviationMap.SetMapChanged("TargetWP");
        }

        /// <summary>
        /// Clearing IsDirectToInsertion turns the waypoint into a normal route point, so
        /// Menu_RemoveWaypoint no longer sweeps it away with the waypoint after it. The plan is
        /// then saved.
        /// </summary>
        public static void Select_AddDirect2Waypoint(Coordinate coord, Point point, object tag)
        {
            Waypoint wp = tag as Waypoint;
            if (wp != null)
            {
                wp.IsDirectToInsertion = false;
                wp.Route.Plan.SaveActive();
                AviationMap.Instance.SetMapChanged("WaypointAdded");
            }
        }

        public static void Select_RemoveWaypoint(Coordinate coord, Point point, object tag)
        {
            Waypoint wp = tag as Waypoint;
            if (wp != null)
                Menu_RemoveWaypoint(coord, point, wp);
        }

        /// <summary>
        /// Logs the route count and index before anything is removed. When the plate browser is
        /// open, the removal is mirrored in the route layer's temporary plan at wp.Index - 1, an
        /// index read before the real route changes.
        /// </summary>
        private static void Menu_RemoveWaypoint(Coordinate coord, Point point, object tag)
        {
            Waypoint wp = tag as Waypoint;
            FlightPlan fp = CurrentState.FlightPlan;
            Log.Info("Remove Waypoint: {0}, {1}, {2}", fp.Route.Count, wp.Index, wp);

            if (UI.Instance.IsPlateBrowserShowing)
                lorriRo.MapLayers.RouteLayer.TempPlan.Route.RemoveAt(wp.Index - 1);

            // At an airway waypoint, a neighbouring airway-owned real waypoint with the same short
            // name is removed too, so the duplicate point at the junction does not remain.
            if (wp.AirwayOwner != null)
            {
                Waypoint next = wp.NextRealWaypoint;
                Waypoint prev = wp.PreviousRealWaypoint;
                if (next != null && next.AirwayOwner != null && next.ObjectShortName == wp.ObjectShortName)
                    fp.Route.Remove(next);
                if (prev != null && prev.AirwayOwner != null && prev.ObjectShortName == wp.ObjectShortName)
                    fp.Route.Remove(prev);
            }

            // PreviousWaypoint is read again after each removal, so an unbroken chain of direct-to
            // insertions just before wp is removed completely.
            while (wp.PreviousWaypoint != null && wp.PreviousWaypoint.IsDirectToInsertion)
                fp.Route.Remove(wp.PreviousWaypoint);

            // Only after the route edits is the plan saved, the map redrawn and a Removed event
            // raised carrying the removed waypoint.
            fp.Route.Remove(wp);
            fp.SaveActive();
            CurrentState.AviationMap.SetMapChanged("RemoveWP");
            fp.RaiseChangedEvent(new ChangeEvent(ChangeEventType.Removed, wp));
        }

        /// <summary>
        /// Removes the marker from the marker layer and redraws.
        /// </summary>
        public static void Menu_RemoveMarker(Coordinate coord, Point point, lorriRo.MapLayers.Marker marker)
        {
            CurrentState.AviationMap.MarkerLayer.RemoveMarker(marker);
            CurrentState.AviationMap.SetMapChanged("RemovedMarker");
        }

        public static void Menu_AddMarker(Coordinate coord, Point point, object tag)
        {
            // The marker is named by its decimal coordinate string and is passed DateTime.MaxValue
            // as its last argument.
            CurrentState.AviationMap.MarkerLayer.AddMarker(coord.ToDecimalString(), "", coord, DateTime.MaxValue);
            CurrentState.AviationMap.SetMapChanged("AddedMarker");
        }

        #endregion

        #region Dragging / Real Plan

        /// <summary>
        /// Dragging is refused while a RealPlan leg edit is pending and RealPlan routes exist.
        /// </summary>
        public bool CanStartDrag()
        {
            if (_realPlanEditedWaypoint != null && RealPlan.Routes != null)
                return false;
            return true;
        }

        /// <summary>
        /// Remembers the dragged waypoint for the commit step. The plan is saved to text only when
        /// the approval form is open, or when the route is RealPlan-optimized, routes exist and
        /// this plan is not the custom route. A null snapshot tells OnUserDragCommitted to leave
        /// the route slots alone.
        /// </summary>
        public void OnUserDragBegun(Waypoint wpDragged)
        {
            _wpDragged = wpDragged;
            if (RealPlan.ApprovalForm.ActiveInstance != null || Route.IsRealPlanOptimized && RealPlan.Routes != null && !ReferenceEquals(this, RealPlan.CustomRoute))
            {
                _originalRealPlanData = this.ToSaveString(false);
                return;
            }
            _originalRealPlanData = null;
        }

        /// <summary>
        /// With a snapshot, rebuilds the pre-drag plan from it and rearranges RealPlan.Routes,
        /// which must have at least four slots since slot 3 is written. Then it carries take-off or
        /// fuel-stop status to the new waypoint and asks for immediate route detection.
        /// </summary>
        public void OnUserDragCommitted(Waypoint editedWaypoint)
        {
            if (_originalRealPlanData != null && RealPlan.Routes != null)
            {
                FlightPlan original = new FlightPlan(Name, _originalRealPlanData, null, false, null);
                // If the drag moved the last waypoint, slots 0 and 1 are cleared. Otherwise the
                // pre-drag plan goes back into the slot of the currently selected route type, cast
                // to its int index.
                if (original.Route.LastWaypoint.Location != Route.LastWaypoint.Location)
                {
                    RealPlan.Routes[0] = null;
                    RealPlan.Routes[1] = null;
                }
                else
                {
                    RealPlan.Routes[(int)RealPlan.CurrentSelectedRouteType] = original;
                }
                // Slot 3 always receives the edited plan, and the selection switches to Custom to
                // match.
                RealPlan.Routes[3] = this;
                RealPlan.CurrentSelectedRouteType = RealPlan.RouteType.Custom;
            }

            // When a take-off waypoint is dropped onto an airport, the new waypoint inherits the
            // role: fuel stop if the dragged one was a fuel stop, otherwise take-off location.
            if (editedWaypoint != null && _wpDragged != null && editedWaypoint.HasAssociatedAirport && _wpDragged.IsTakeOffLocation)
            {
                if (_wpDragged.IsFuelStop)
                    editedWaypoint.IsFuelStop = true;
                else
                    editedWaypoint.IsTakeOffLocation = true;
            }
            _forceImmediateRouteDetection = true;
            _wpDragged = null;
        }

        /// <summary>
        /// Walks forward from the edited waypoint to the next landing waypoint and, if there is
        /// one, starts an asynchronous RealPlan search for that leg on the next tick. With no
        /// landing ahead, it returns without searching.
        /// </summary>
        private void _FigureRealPlanAfter()
        {
            Waypoint nextWP = _realPlanEditedWaypoint.NextRealWaypoint;
            while (nextWP != null && !nextWP.IsLanding)
                nextWP = nextWP.NextRealWaypoint;

            if (nextWP == null)
                return;

            Platform.Instance.ExecuteOnNextTick(() =>
            {
                // Forecast look-ahead in hours for the leg start. For example, a route starting 2
                // h after the forecast base, with the edited waypoint 1 h 30 min into the flight,
                // gives 3.5.
                double hoursAhead = (Route.StartTimeOffsetFromWindsForecast + _realPlanEditedWaypoint.TimeOffsetFromStart).ToHours();
                RealPlan.FindAsync(_realPlanEditedWaypoint, nextWP, true, hoursAhead, _OnRealPlanLastLegCompleted);
                AviationMap.Instance.SetMapChanged("RealPlanRefigured");
            });
        }

        /// <summary>
        /// Installs the computed plan as the current plan, clears the previous plan, stores it in
        /// custom slot 3 when routes exist, and selects Custom.
        /// </summary>
        private void _OnRealPlanCompleted(FlightPlan fp)
        {
            if (RealPlan.Routes != null)
                RealPlan.Routes[3] = fp;
            CurrentState.FlightPlan = fp;
            CurrentState.PreviousFlightPlan = null;
            RealPlan.CurrentSelectedRouteType = RealPlan.RouteType.Custom;
        }

        /// <summary>
        /// A failed leg is ignored. When real waypoints follow the edited one, the fastest route is
        /// installed and the next leg is started. Otherwise the result is handled as the final leg.
        /// </summary>
        private void _OnRealPlanLegCompleted(bool success, FlightPlan fastestRoute, FlightPlan cheapestRoute, Time stitchTime, int complexityLevel, Time elapsed)
        {
            if (!success)
                return;

            if (_realPlanEditedWaypoint.NextRealWaypoint != null)
            {
                _OnRealPlanCompleted(fastestRoute);
                _FigureRealPlanAfter();
                return;
            }
            _OnRealPlanLastLegCompleted(success, fastestRoute, cheapestRoute, stitchTime, complexityLevel, elapsed);
        }

        /// <summary>
        /// On success, installs the fastest route and clears _realPlanEditedWaypoint, which lets
        /// CanStartDrag return true again.
        /// </summary>
        private void _OnRealPlanLastLegCompleted(bool success, FlightPlan fastestRoute, FlightPlan cheapestRoute, Time stitchTime, int complexityLevel, Time elapsed)
        {
            if (!success)
                return;

            _OnRealPlanCompleted(fastestRoute);
            _realPlanEditedWaypoint = null;
            AviationMap.Instance.SetMapChanged("RealPlanRefigured");
        }

        #endregion

        /// <summary>
        /// Returns lowercase text.
        /// </summary>
        public static string BoolText(bool value)
        {
            return value ? "true" : "false";
        }

        #region Plan Sharing

        /// <summary>
        /// A local change made while IsAutoUpdatingToSharedFlightPlanInProgress is true does not
        /// stop sharing. Otherwise the source device and the last received plan text are both
        /// cleared.
        /// </summary>
        public static void StopAutoAcceptingFlightPlan()
        {
            if (!IsAutoUpdatingToSharedFlightPlanInProgress && SharedFlightPlanSourceDevice != null)
            {
                Log.Info("Local Flight Plan Changed.  Stop Auto-Accepting Shared Flight Plan: {0}", SharedFlightPlanSourceDevice);
                SharedFlightPlanSourceDevice = null;
                lorriRo.Data.DataSharing.Last_PlanText = null;
            }
        }

        /// <summary>
        /// Plain string equality, so a null code matches when no source device is set.
        /// </summary>
        public static bool IsAcceptingSharedPlanChanges(string devIdCode)
        {
            return SharedFlightPlanSourceDevice == devIdCode;
        }

        /// <summary>
        /// The Count check returns false for an empty list without searching it.
        /// </summary>
        public static bool IsRejectingSharedPlan(string devCodeId)
        {
            return SharedPlanRejectionList.Count > 0 && SharedPlanRejectionList.Contains(devCodeId);
        }

        /// <summary>
        /// Adds the device code only once, so the rejection list holds no duplicates.
        /// </summary>
        public static void RejectPlansFromDevice(string devIDcode)
        {
            if (!SharedPlanRejectionList.Contains(devIDcode))
                SharedPlanRejectionList.Add(devIDcode);
        }

        #endregion
    }
}
