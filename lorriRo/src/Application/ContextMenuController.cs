/*
 * Builds and shows the right-click popup menu for a point on the aviation map, then runs whichever
 * item the user picks. PopupContextOptions looks around the clicked coordinate for the nearest
 * route waypoint, airports, charts, airspaces, ADS-B traffic, custom locations and obstructions,
 * and adds an item only for what it finds. Every handler has the shape (Coordinate, Point, tag),
 * and the tag is the value given to AddItem. _contextMenuCoord, _contextMenuPoint and
 * _airportsFound are set each time the menu is built, and the airport and runway handlers read
 * them later. Runway submenus rebuild themselves through _lastExtendedRunwayAirport, so their
 * check marks stay current after a toggle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace lorriRo.Application
{
	//======================================================================================
	public class ContextMenuController
	{
		/// <summary>
		/// Set on every PopupContextOptions call and reused by the airport, airspace and
		/// obstruction searches and by the private overload.
		/// </summary>
		private Coordinate _contextMenuCoord;
		private System.Drawing.Point _contextMenuPoint;
		/// <summary>
		/// Airports near the last click. Select_ListAirports and Select_ExtendRunway read this
		/// field rather than their tag, so they always act on the most recent popup.
		/// </summary>
		private List<Airport.SearchResult> _airportsFound;
		#region Class Maintenance

		/// <summary>
		/// Runs once, the first time the type is used, and only writes a log line.
		/// </summary>
		static ContextMenuController()
		{
			Log.Info("ContextMenuController has compiled.");
		}

		#endregion

		/// <summary>
		/// Reopens the menu at the stored coordinate and screen point with no marker. The point
		/// argument is not used.
		/// </summary>
		private void PopupContextOptions(System.Drawing.Point point)
		{
			PopupContextOptions(_contextMenuCoord, null, _contextMenuPoint.X, _contextMenuPoint.Y);
		}

		/// <summary>
		/// Items appear in the order they are added. A non-null marker means the click landed on a
		/// marker: its waypoint and route-line flag replace the proximity search.
		/// </summary>
		public void PopupContextOptions(Coordinate coord, MapLayers.Marker marker, int x, int y)
		{
			// Read once, so the weather item near the top and the one near the bottom are never
			// both added.
			bool showingWeatherLayer = MapLayers.WeatherLayer.IsShownOnMap;

			_contextMenuCoord = coord;
			_contextMenuPoint = new System.Drawing.Point(x, y);
			PopupMenu menu = new PopupMenu("Possible Actions", _contextMenuCoord, _contextMenuPoint, CurrentState.AppForm);

			// If Weather layer is on, add option for Weather Information
			if (showingWeatherLayer)
				menu.AddItem("Weather Information", Constants.ImagesDir + "Weather.png", Menu_ShowmetarInfo);

			// Determine approx pixel distance; Get closest Waypoint (45 pixels away as determined by visual test)
			Distance mpp = CurrentState.AviationMap.ApproxDistancePerPixelX(coord);
			Waypoint closestWaypoint;
			bool clickedOnRouteLine = false;
			if (marker != null)
			{
				closestWaypoint = marker.Waypoint;
				clickedOnRouteLine = marker.IsOnRouteLine;

			}
			else
			{
				// Search radius is 45 pixels' worth of ground distance. At 100 ft per pixel it
				// becomes 4500 ft.
				var dist = Distance.FromFeet(mpp.Feet * 45);
				closestWaypoint = CurrentState.FlightPlan.Route.FindClosestWaypoint(coord, dist);
			}

			menu.AddItem("Fly Direct To Here", ImPath.UI("DirectTo.png"), FlightPlan.FlyDirectToOptions);

			// Waypoint Options
			int insertIndex = CurrentState.FlightPlan.DetermineWaypointInsertionIndex(closestWaypoint, coord);
			if (CurrentState.FlightPlan != null && CurrentState.FlightPlan.Route != null)
			{
				CurrentState.FlightData.UpdateFlightPlanStats(true);

				// Add and insert are offered when the plan has waypoints and the click was on open
				// map (no nearby waypoint) or on a route line. The bool tag tells
				// Select_AddWaypoint which one: false inserts, true appends.
				if (CurrentState.FlightPlan.Route.Count > 0 && (closestWaypoint == null || clickedOnRouteLine)) // Flight Plan > 0
				{
					// A negative index means no insertion point was found, so only appending is
					// offered.
					if (insertIndex >= 0)
					{
						menu.AddItem("Insert Waypoint into Plan", Constants.ImagesDir + "InsertWaypoint.png", false, FlightPlan.Select_AddWaypoint);
					}
					menu.AddItem("Add Waypoint to Plan", Constants.ImagesDir + "AddWaypoint.png", true, FlightPlan.Select_AddWaypoint);
				}

				// Items for one waypoint need at least two waypoints in the route and a click on
				// the waypoint itself, not on the line.
				if (CurrentState.FlightPlan.Route.Count > 1 && closestWaypoint != null && !clickedOnRouteLine) // Flight Plan > 1
				{
					// Direct-to is offered only for the current target or a later waypoint,
					// compared by Index.
					if (CurrentState.FlightPlan.CurrentTargetWaypoint != null && closestWaypoint.Index >= CurrentState.FlightPlan.CurrentTargetWaypoint.Index)
					{
						menu.AddItem("Direct To This Waypoint", ImPath.UI("DirectTo.png"), closestWaypoint, FlightPlan.Select_SetTargetWaypoint);
					}

					// The landing toggle applies only to intermediate airport waypoints. The first
					// and last waypoints are excluded.
					if (closestWaypoint.HasAssociatedAirport && closestWaypoint != closestWaypoint.Route.FirstWaypoint && closestWaypoint != closestWaypoint.Route.LastWaypoint)
					{
						// The label follows IsTakeOffLocation: "Cancel Landing" when it is set,
						// "Land Here" otherwise. Both items call Select_ToggleLanding.
						if (closestWaypoint.IsTakeOffLocation)
						{
							menu.AddItem("Cancel Landing", Constants.ImagesDir + "Chart_DP.png", closestWaypoint, FlightPlan.Select_ToggleLanding);
						}
						else 
						{
							menu.AddItem("Land Here", Constants.ImagesDir + "Chart_IAP.png", closestWaypoint, FlightPlan.Select_ToggleLanding);
						}

						if (closestWaypoint.Index > 0) // Hide checkbox for Origination Navaid Point
						{
							// Add fuel checkbox to the last menu item, which is the land here item
							var cb = new Controls.iCheckBox("Fuel\nStop", new Rectangle(0, -1, 140, menu.RowHeight + 2));
							cb.Checked = closestWaypoint.IsFuelStop;
							cb.BorderPen = iPens.Black;
							cb.Tag = closestWaypoint;
							cb.CheckedChanged += FuelCB_CheckedChanged;

							// Greyed out while no landing is set. Checking it still works, and
							// FuelCB_CheckedChanged then turns on the landing as well.
							if (!closestWaypoint.IsTakeOffLocation)
							{
								cb.TextColor = iColors.Gray;
							}

							menu.AddControlToLastItem(cb);
						}
					}

					// When Index equals Route.Count, only removal is offered. Any other waypoint
					// also gets the add and insert items.
					if (closestWaypoint.Index == CurrentState.FlightPlan.Route.Count)
					{
						menu.AddItem("Remove This Waypoint", Constants.ImagesDir + "RemoveWaypoint.png", closestWaypoint, FlightPlan.Select_RemoveWaypoint);
					}
					else
					{
						if (insertIndex >= 0)
						{
							menu.AddItem("Insert Waypoint into Plan", Constants.ImagesDir + "InsertWaypoint.png", false, FlightPlan.Select_AddWaypoint);
						}
						menu.AddItem("Add Waypoint to Plan", Constants.ImagesDir + "AddWaypoint.png", true, FlightPlan.Select_AddWaypoint);
						menu.AddItem("Remove this Waypoint", Constants.ImagesDir + "RemoveWaypoint.png", closestWaypoint, FlightPlan.Select_RemoveWaypoint);
					}
				}
			}

			// Airport Information
			bool restrictResults = true;
			// The first pass uses the standard pixel radius with restricted results and a cap of
			// 999 airports.
			_airportsFound = NavDB.Find.AirportsByLocationWithExtension(_contextMenuCoord, PixelCount.Standard, 999, restrictResults);
			// If nothing is found, the search widens to the far radius without restriction.
			// restrictResults then stays false, which turns on the visibility trimming below.
			if (_airportsFound.Count == 0)
			{
				restrictResults = false;
				_airportsFound = NavDB.Find.AirportsByLocationWithExtension(_contextMenuCoord, PixelCount.Far, 999, restrictResults);
			}

			// With fuel prices shown, the list shrinks to the first airport that has a displayed
			// price. Otherwise it may shrink to the clicked airport waypoint.
			if (FBO.FuelPriceLayer.ShowFuelPrices)
			{
				FilterAirportsToShownFuelPrice(_airportsFound);
			}
			else if (closestWaypoint != null && closestWaypoint.Type == Waypoint.WaypointType.Airport && closestWaypoint.HasAssociatedAirport)
			{
				// filter to the FPL destination airport, so we don't show airport info for airports of their destination and alternates.
				var info = closestWaypoint.TypeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo;
				if (info != null)
				{
					string iata = info.Airport.AirportCode;
					string icao = info.Airport.MoreInfo.ICAO_Code;
					for (int i = 0; i < _airportsFound.Count; i++)
					{
						var sr = _airportsFound[i];
						// Either code of the waypoint's airport may match. The first match
						// replaces the whole list, and the loop stops.
						if (sr.Airport.AirportCode == iata || sr.Airport.AirportCode == icao)
						{
							_airportsFound.Clear();
							_airportsFound.Add(sr);
							break;
						}
					}
				}
			}

			// If the search was widened, drop airports that are not visible once there are more than 3.
			if (!restrictResults && _airportsFound.Count > 3)
			{
				// Walks backward so RemoveAt does not shift entries still to be checked, and stops
				// once three remain. Example: five airports where only index 0 is hidden gives
				// four left. Five where indices 4 and 3 are hidden gives three.
				for (int i = _airportsFound.Count - 1; i >= 0; i--)
				{
					if (!MapLayers.AirportLayer.IsAirportVisible(_airportsFound[i].Airport.AirportCode))
					{
						_airportsFound.RemoveAt(i);
						if (_airportsFound.Count <= 3)
						{
							break;
						}
					}
				}
			}

			// Airports that have at least one diagram or plate. These decide whether the charts
			// item appears.
			List<Airport.SearchResult> platesForCurrentAirportFound = new List<Airport.SearchResult>();
			bool iFRServicesAreIncluded = Licensing.License.Instance.IncludesIFR;
			bool showingPlateImage = false;
			foreach (var airportFound in _airportsFound)
			{
				// Diagrams (prefix "A_") are checked first, and plates only when the licence
				// includes IFR. Either call may set showingPlateImage through ref.
				bool isChartsAvailable = Charts.AirportCharts.DoChartsExistForAirport(airportFound.Airport.AirportCode, airportFound.Airport.State, Constants.AptDiagramsDir, "A_", ref showingPlateImage);
				if (!isChartsAvailable && iFRServicesAreIncluded)
				{
					isChartsAvailable = Charts.AirportCharts.DoChartsExistForAirport(airportFound.Airport.AirportCode, airportFound.Airport.State, Constants.PlatesDir, "", ref showingPlateImage);
				}
				if (isChartsAvailable)
				{
					platesForCurrentAirportFound.Add(airportFound);
				}
			}

			if (_airportsFound.Count > 0)
			{
				Airport.Header airport = Airport.Header.Null;

				// Only the first result is used for the RealView preparation and the
				// single-airport label.
				airport = _airportsFound[0].Airport;

				// hit test the Realview images.  This will cause the metadata for the images to be loaded.  This is just to prepare the RealView menu item.
				MapLayers.ImageLayer airportImages = CurrentState.AviationMap.GetVectorLayer(AviationMap.VectorLayerType.AirportImages) as MapLayers.ImageLayer;
				if (airportImages != null)
				{
					CondoFile cf = MapLayers.ImageLayer.GetCondoFile(airport);
				}

				// One valid airport passes its code string to Menu_ShowAirportInfo. Otherwise
				// Select_ListAirports later reads _airportsFound.
				if (_airportsFound.Count == 1 && airport.IsValid)
				{
					menu.AddItem<string>("Airport Information (" + airport.AirportCode + ")", Constants.ImagesDir + "Airport.png", airport.AirportCode.StringValue, Menu_ShowAirportInfo);
				}
				else
				{
					menu.AddItem<List<Airport.SearchResult>>("Airport Information", Constants.ImagesDir + "Airport.png", _airportsFound, Select_ListAirports);
				}
			}

			// Airspace details
			List<Data.MetaDataResult> airspaces = _GetAirspacesForLocation(_contextMenuCoord);
			if (airspaces.Count > 0)
			{
				menu.AddItem("Airspace Information", ImPath.UI("Information.png"), Select_AirspaceInformation);
			}

			// Charts
			if (platesForCurrentAirportFound.Count > 0 || showingPlateImage)
			{
				string have = Licensing.License.Instance.IncludesIFR ? "Plates & Diagrams" : "Airport Diagrams";
				if (platesForCurrentAirportFound.Count == 1)
				{
					// The label names the one airport in platesForCurrentAirportFound.
					menu.AddItem(have + " (" + platesForCurrentAirportFound[0].Airport.AirportCode + ")", Constants.ImagesDir + "SmallMenuPlates.png", platesForCurrentAirportFound, Select_Plates);
				}
				else
				{
					if (platesForCurrentAirportFound.Count == 0)
						platesForCurrentAirportFound = null;      // so we don't interpret the [] to mean the user specified there is no charts to show ("none found")
					menu.AddItem(have, Constants.ImagesDir + "SmallMenuPlates.png", platesForCurrentAirportFound, Select_Plates);
				}
			}

			// Animate Nexrad
			if (showingWeatherLayer)
			{
				MapLayers.NexradLayer nexrad = (MapLayers.NexradLayer)CurrentState.AviationMap.GetVectorLayer(AviationMap.VectorLayerType.Nexrad);
				// Needs at least one image and a layer not covered by radar. Menu_animate handles
				// the single-image case with a message.
				if (nexrad.NumberOfImages >= 1 && !nexrad.IsOccludedByRadar)
				{
					var txt = "Animate Nexrad";
					menu.AddItem(txt, Constants.ImagesDir + "Weather.png", Menu_animate);
				}
			}


			// Traffic Info
			List<Adsb.Messages.TrafficReport> trafficReports = FindNearbyTraffic(_contextMenuPoint);
			if (trafficReports.Count > 0)
			{
				menu.AddItem("Traffic Information", ImPath.UI("LocationIcon.png"), trafficReports, ShowTrafficReports);
			}


			// Extended Runway
			if (_airportsFound.Count > 0)
			{
				if (_airportsFound.Count == 1)
				{
					menu.AddItem("Extended Runway (" + _airportsFound[0].Airport.AirportCode + ")", Constants.ImagesDir + "CourseLine.png", Select_ExtendRunway);
				}
				else
				{
					menu.AddItem("Extended Runways", Constants.ImagesDir + "CourseLine.png", Select_ExtendRunway);
				}
			}



			// Add Map marker. If coordinates relate to a marker, show 'Remove Marker' instead.
			if (marker == null || marker.UniqueName == "tempmarker") // tempmarker = the 'look at' crosshair when custom point dialog is opened. Don't 'Remove' this.
			{
				menu.AddItem("Drop Marker Here", Constants.ImagesDir + "Marker.png", FlightPlan.Menu_AddMarker);
			}
			else
			{
				menu.AddItem("Remove this Marker", Constants.ImagesDir + "Marker.png", marker, FlightPlan.Menu_RemoveMarker);
			}


			// Create custom Location. Determine if a custom point exists. Else, display 'Add Custom Waypoint' option.
			lorriRo.Data.CustomLocation customLocation = null;
			if (CurrentState.Settings.AreCustomLocationsShown)
			{
				// The radius is the standard pixel count plus 12, converted to feet. Example: a
				// standard of 20 px at 50 ft per pixel gives 32 × 50 = 1600 ft.
				Distance rangeDist = Distance.FromFeet((PixelCount.Standard.Value + 12) * CurrentState.AviationMap.Projection.Map.ApproxDistancePerPixelX(coord, false).Feet);
				customLocation = lorriRo.Data.CustomLocation.Controller.Instance.FindClosestInRangeVisible(coord, rangeDist);
			}

			// A found location is passed as the tag, so Menu_CreateCustomLocation edits it.
			// Otherwise the tag is null and a new one is created.
			if (customLocation != null)
			{
				string editName = "Edit '" + customLocation.Name + "'";
				menu.AddItem(editName, Constants.ImagesDir + "CustomLocation.png", customLocation, Menu_CreateCustomLocation);
			}
			else
			{
				menu.AddItem("Add Custom Waypoint", Constants.ImagesDir + "CustomLocation.png", Menu_CreateCustomLocation);
			}

			// The other half of the top-of-menu weather item, so exactly one weather information
			// item is present.
			if (!showingWeatherLayer)
			{
				menu.AddItem("Weather Information", Constants.ImagesDir + "Weather.png", Menu_ShowmetarInfo);
			}

			// Obstruction Info
			List<Obstruction> obstructions = Obstruction.Layer.FindObstructionsAtMapLocation(_contextMenuCoord);
			if (obstructions.Count > 0)
			{
				// The label shows how many obstructions were found at the point.
				menu.AddItem("Obstruction Information [" + obstructions.Count.ToString() + "]", Constants.ImagesDir + "ObstructionInfo.png", Menu_ShowObstructionInfo);
			}


			// Radar: Stop/Resume
			if (showingWeatherLayer)
			{
				var radar = (Radar.MapLayer)CurrentState.AviationMap.GetVectorLayer(AviationMap.VectorLayerType.Radar);
				if (radar.CanAnimate())
				{
					// One slot switches between stop and start, depending on whether radar is
					// animating now.
					if (Radar.MapLayer.IsAnimatingNow)
						menu.AddItem("Stop Radar Animation", Constants.ImagesDir + "Weather.png", Menu_StopRadarAnimation);
					else
						menu.AddItem("Animate Radar", Constants.ImagesDir + "Weather.png", Menu_animateRadar);
				}
			}

			// Show Location Options
			menu.AddItem("Quick View Popup", menu.ForwardImgPath, _ShowLocationOptionsPopup);

			// Closing the menu, whatever item was chosen, resumes map tracking mode.
			menu.Closed += menu_Closed;
			menu.Show();
		}

		/// <summary>
		/// Checking fuel on a waypoint that has no landing also turns the landing on. Unchecking
		/// never clears the landing. The menu closes when the waypoint is, or becomes, a landing.
		/// It stays open when a non-landing box is unchecked.
		/// </summary>
		private void FuelCB_CheckedChanged(Controls.iCheckBox cb)
		{
			Waypoint wayp = cb.Tag as Waypoint;
			wayp.IsFuelStop = cb.Checked;
			if (wayp.IsTakeOffLocation)
			{
				PopupMenu.CloseActiveInstance();
			}
			else if (cb.Checked)
			{
				wayp.IsTakeOffLocation = true;
				PopupMenu.CloseActiveInstance();
			}
			
			// Full analysis is flagged before UpdateRouteData, and the Edited event is raised only
			// after the route data is refreshed.
			wayp.Route.DoFullAnalysisNextTime = true;
			wayp.Route.UpdateRouteData();
			wayp.Route.Plan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, wayp));
		}


		/// <summary>
		/// This is the Quick View Popup window.
		/// </summary>
		private void _ShowLocationOptionsPopup(Coordinate coord, System.Drawing.Point mouseLoc, object tag)
		{
			// Hands the coordinate to the UI's location options with no marker. The point and tag
			// are ignored.
			UI.Instance.ShowContextOptions(coord, null, false);
		}

		private static void menu_Closed(object sender, EventArgs e)
		{
			if (CurrentState.AviationMap != null)
			{
				CurrentState.AviationMap.OnResumeTrackingMode();
			}
		}

		/// <summary>
		/// The first airport, in list order, that has a price in the rendered area becomes the only
		/// entry. If none matches, the list is left as it was.
		/// </summary>
		private void FilterAirportsToShownFuelPrice(List<Airport.SearchResult> airports)
		{
			if (FBO.FuelPriceLayer.ShowFuelPrices && FBO.FuelPriceLayer.Instance != null)
			{
				for (int i = 0; i < airports.Count; i++)
				{
					var airp = airports[i];
					// The airport code is packed into a uint so it can be compared with each
					// displayed price's airport ID.
					uint id = NavDB.StaticString.ConvertString4ToUint32(airp.Airport.AirportCode);
					foreach (FBO.DisplayedPrice dp in FBO.FuelPriceLayer.Instance.DisplayedPricesInRenderedArea)
					{
						if (id == dp._AirportID)
						{
							airports.Clear();
							airports.Add(airp);
							return;
						}
					}
				}
			}
		}
		/// <summary>
		/// Returns the airspace shapes whose polygons contain the coordinate. Clickable SUAs are
		/// tried first when shown. Standard airspace layers are queried if that gives nothing or
		/// SUAs are hidden.
		/// </summary>
		private List<Data.MetaDataResult> _GetAirspacesForLocation(Coordinate coord)
		{
			GeoRectangle bounds = CurrentState.AviationMap._map.FindBoundingRectangle(coord);
			Data.MetaDataResult.ListSet results = null;
			if (MET.Suas.ShowOnMap)  // SUAs are shown, but not rendered on map.  Test to see if the position is within these.
			{
				results = CurrentState.AviationMap.GetMetaData(bounds, false, MET.ActiveSuas.ClickableLayer);
			}

			if (results == null || results.GetResultCount() == 0)
			{
				results = CurrentState.AviationMap.GetMetaData(bounds, false, Map.VectorLayer.AirspaceLayers);
			}

			// The query only returns shapes near the bounding rectangle. The containment test
			// below keeps just those that enclose the point.
			List<Data.MetaDataResult> list = new List<Data.MetaDataResult>(results.ToFlatList());
			// Filter out shapes that do not contain the coordinate
			if (list.Count > 0)
			{
				// Walks backward so removals keep the indices still to be visited valid.
				for (int i = list.Count - 1; i >= 0; i--)
				{
					GeoShape shape = list[i].Shape;
					bool match = false;
					foreach (GeoShape.Part part in shape.Parts)
					{
						// A shape matches if any one of its parts contains the point. Each part
						// gets its own bounding rectangle for the polygon test.
						GeoRectangle r2 = new GeoRectangle(part.Points);
						if (GeoPoly.ContainsCoordinate(coord, r2, part.Points))
						{
							match = true;
							break;
						}
					}
					if (!match)
					{
						list.RemoveAt(i);
					}
				}
			}
			return list;
		}
		private List<Adsb.Messages.TrafficReport> FindNearbyTraffic(System.Drawing.Point queryPoint)
		{
			// Returns an empty list when no ADS-B device is active or it has no traffic.
			var trafficReports = new List<Adsb.Messages.TrafficReport>();
			var adsbDevice = Adsb.AdsbDevice.ActiveInstance;
			if (adsbDevice != null && adsbDevice.Traffic.Count > 0)
			{
				int maxPixelDistance = PixelCount.Standard.Value;
				// The scan runs under a lock on the traffic collection. The 300 is passed through
				// to Lock.Execute.
				Lock.Execute(adsbDevice.Traffic, "ContextMenuController.FindTraffic", () =>
				{
					foreach (var entry in adsbDevice.Traffic)
					{
						int dist = (int)MathUtil.FindPointDistance(queryPoint, entry.Value.LastRenderedScreenPosition);
						if (dist <= maxPixelDistance)
						{
							Adsb.Messages.TrafficReport report = entry.Value;
							// Writes the click distance onto the report object itself, and the
							// sort below depends on it.
							report.PixelsFromClickPoint = dist;
							trafficReports.Add(report);
						}
					}
				}, 300);

				// sort them by pixel distance
				trafficReports.Sort(CompareClickedTraffic.Instance);
			}

			return trafficReports;
		}

		/// <summary>
		/// Static, so once the user confirms the tracking notice it is not shown again while the
		/// process runs.
		/// </summary>
		private static bool s_hasInformedTracking = false;
		public static void ShowTrafficReports(Coordinate geoPoint, System.Drawing.Point point, List<Adsb.Messages.TrafficReport> trafficReports)
		{
			// Does nothing for an empty list, which also keeps trafficReports[0] below safe.
			if (trafficReports.Count == 0) return;
			var text = new System.Text.StringBuilder();
			Coordinate myLoc = CurrentState.PersistentState.CurrentLocation;
			foreach (var report in trafficReports)
			{
				// Stores the distance from own position on each report, using the non-great-circle
				// path.
				report.Distance = Utilities.Geo.FindDistance(report.Location, myLoc, useGreatCirclePath: false);

				AddTrafficAlertText(report, text);
				text.AppendLine();
			}

			var firstReport = trafficReports[0];
			string trackingButton = firstReport.IsBeingTracked ? "Stop Tracking" : "Track Aircraft";
			// The Yes button is "Close" and the No button is the tracking button, so No means
			// track or stop tracking.
			var result = iMessageBox.ShowModal(null, text.ToString(), "Traffic Report", iMessageBox.Buttons.YesNo, "Close", trackingButton, null);
			if (result == iDialogResult.No)
			{
				bool allowStateChange = true;
				// Only starting tracking can ask for confirmation. Stopping toggles at once.
				if (!firstReport.IsBeingTracked)
				{
					if (!s_hasInformedTracking)
					{
						string msg = "Tracking for Aircraft '" + firstReport.CallSign + "' is enabled, and alerts for this aircraft are now inhibited.";
						iMessageBox.HighlightConfirmButton();
						// Cancel leaves tracking unchanged. OK switches it on and suppresses the
						// notice from then on.
						var confirmResult = iMessageBox.ShowModal(null, msg, "Aircraft Tracking On", iMessageBox.Buttons.OKCancel);
						if (confirmResult == iDialogResult.OK)
						{
							s_hasInformedTracking = true;
							allowStateChange = true;
						}
						else
						{
							allowStateChange = false;
						}
					}
					else
					{
						allowStateChange = true;
					}
				}

				if (allowStateChange)
				{
					firstReport.IsBeingTracked = !firstReport.IsBeingTracked;
				}
			}
		}

		/// <summary>
		/// Appends one aircraft's block: callsign line, relative clock position, distance and
		/// altitude, then heading, speed and vertical trend, and, when non-zero, emergency and
		/// emitter codes.
		/// </summary>
		public static void AddTrafficAlertText(Adsb.Messages.TrafficReport report, System.Text.StringBuilder text)
		{
			string callsign = "(unknown)";
			if (!string.IsNullOrEmpty(report.CallSign))
				callsign = report.CallSign;

			Distance dist;
			Angle course;
			Utilities.Geo.FindDistanceCourse(CurrentState.PersistentState.CurrentLocation, report.Location, out dist, out course);
			Angle heading = CurrentState.PersistentState.CurrentCourse;
			// Turns the true course into a bearing relative to own heading. Example: traffic at
			// 090° while heading 060° gives 30°, which ToClockHour formats.
			course -= heading;

			if (report.IsBeingTracked)
				text.Append("[Tracked] ");

			text.Append("Callsign: ");
			text.AppendLine(callsign);
			text.Append("   ");

			text.Append(course.ToClockHour());
			text.Append(", ");
			text.Append(dist.ToString());
			text.Append(", ");
			if (report.Altitude.IsValid)
			{
				text.AppendLine(report.Altitude.ToString());
			}
			else
			{
				text.AppendLine("msl=???");
			}

			text.Append("   Heading: " + report.Heading.Degrees360.ToString() + "°");
			if (report.IsHorizontalVelocityAvailable)
			{
				// The "0#" format always prints at least two digits, so 5 knots reads "05".
				text.Append(" at " + report.HorizontalVelocityKnots.ToString("0#") + " knots");
			}

			if (report.IsVerticalVelocityAvailable)
			{
				int fpm = Math.Abs(report.VerticalVelocityFeetPerMinute.FPM);
				// Up to 49 fpm in either direction counts as level. Example: -40 gives "Level
				// flight", and -300 gives "Descending 300 fpm".
				if (fpm < 50)
				{
					text.AppendLine(", Level flight");
				}
				else if (report.VerticalVelocityFeetPerMinute.FPM < 0)
				{
					text.AppendLine(", Descending " + fpm.ToString() + " fpm");
				}
				else
				{
					text.AppendLine(", Climbing " + fpm.ToString() + " fpm");
				}
			}
			else
			{
				text.AppendLine();
			}

			if (report.EmergencyPriorityCode != 0)
			{
				text.AppendLine("   Emergency Code: " + report.EmergencyPriorityCode.ToString());
			}

			if (report.EmitterCategory != 0)
			{
				text.AppendLine("   Emitter Category: " + report.EmitterCategory.ToString());
			}
		}

		/// <summary>
		/// Sorts traffic reports by ascending PixelsFromClickPoint.
		/// </summary>
		private class CompareClickedTraffic : IComparer<Adsb.Messages.TrafficReport>
		{
			public int Compare(Adsb.Messages.TrafficReport x, Adsb.Messages.TrafficReport y)
			{
				return x.PixelsFromClickPoint.CompareTo(y.PixelsFromClickPoint);
			}

			public static CompareClickedTraffic Instance = new CompareClickedTraffic();
		}

		/// <summary>
		/// Leaves chart alone if it is already set. Two calls therefore give priority to a
		/// georeferenced pinned plate, then any pinned plate for the airport.
		/// </summary>
		private void _FindSelectedAirportPlate(Airport.Header airport, bool onlyGeoRef, ref Charts.FileSet chart)
		{
			if (chart != null) return;
			foreach (var fileSet in Charts.Controller.PlateOverlay.PinnedPlates)
			{
				if (fileSet.AirportCode == airport.AirportCode)
				{
					if (!onlyGeoRef || fileSet.HasGeorefInfo)
					{
						chart = fileSet;
						return;
					}
				}
			}
		}
		/// <summary>
		/// A one-airport list either switches the map to a pinned plate or opens that airport's
		/// plates view. Any other tag, including null or several airports, opens the nearby-airport
		/// chart picker.
		/// </summary>
		private void Select_Plates(Coordinate coord, System.Drawing.Point point, object tag)
		{
			var searchResults = tag as List<Airport.SearchResult>;
			if (searchResults != null && searchResults.Count == 1) // All plates for a particular airport
			{
				Airport.Header airport = searchResults[0].Airport;
				Charts.Controller plateDisplayer = Charts.Controller.PlateOverlay;

				// The pinned-plate search runs only when no plate is shown or the shown plate
				// belongs to a different airport.
				if (!plateDisplayer.Layer.IsShowingPlate || (plateDisplayer.CurrentChart.Airport.AirportCode != airport.AirportCode))
				{
					Charts.FileSet fileSet = null;

					_FindSelectedAirportPlate(airport, true, ref fileSet);
					_FindSelectedAirportPlate(airport, false, ref fileSet);

					// Switches only if a pinned plate exists and is not already the current chart.
					// Otherwise it falls through to the plates view.
					if (fileSet != null && plateDisplayer.CurrentChart.NiceName != fileSet.NiceName)
					{
						Charts.Controller.SetMapModeToChart(fileSet);
						return;
					}
				}
				Charts.Menu.SelectPlatesForAirport_View(coord, point, airport);
			}
			else // one chart image or list of airports for which we have charts
			{
				Charts.Menu.SelectNearbyAirport(Airport.Header.Null, searchResults, true);
			}
		}



		/// <summary>
		/// Used by the single-airport item, whose tag is the airport code string.
		/// </summary>
		private void Menu_ShowAirportInfo(Coordinate coord, System.Drawing.Point point, string airportCode)
		{
			var airport = NavDB.Find.AirportByCode(airportCode);
			UI.Instance.DisplayAirportInfo(airport);
		}
		private void Select_RealviewAirportSelected(Coordinate coord, System.Drawing.Point point, string airportCode)
		{
			ShowRealviewAirport(airportCode);
		}

		private void Select_RealviewAirports(Coordinate coord, System.Drawing.Point point, object tag)
		{
			// Searches again at the far radius with up to 99 results, independently of
			// _airportsFound.
			List<Airport.SearchResult> airportCodes = NavDB.Find.AirportsByLocation(coord, PixelCount.Far, 99);
			MapLayers.ImageLayer airportImages = CurrentState.AviationMap.GetVectorLayer(AviationMap.VectorLayerType.AirportImages) as MapLayers.ImageLayer;
			if (airportCodes != null && airportImages != null)
			{
				// Remove all airports that do not have a file
				for (int i = airportCodes.Count - 1; i >= 0; i--)
				{
					Airport.SearchResult ac = airportCodes[i];
					CondoFile cf = MapLayers.ImageLayer.GetCondoFile(ac.Airport);
					// An airport is kept only if its image container holds files whose names start
					// with the lower-cased code and "_".
					if (cf == null || cf.GetFileList(ac.Airport.AirportCode.ToLower() + "_").Count <= 0)
					{
						airportCodes.RemoveAt(i);
					}
				}

				if (airportCodes.Count == 0)
				{
					iMessageBox.ShowModal(null, "RealView images not found for airports in this area.", "RealView Images Not Found", iMessageBox.Buttons.OK);
				}
				else
				{
					PopupMenu menu = new PopupMenu("RealView Airports", coord, point, CurrentState.AppForm);
					foreach (var sr in airportCodes)
					{
						menu.AddItem<string>(sr.Airport.AirportName, Constants.ImagesDir + "Camera.png", sr.Airport.AirportCode.StringValue, Select_RealviewAirportSelected);
					}
					menu.Show();
				}
			}
		}

		/// <summary>
		/// Shows the airport's diagram overlay, or an error message when the code does not resolve
		/// to a valid airport.
		/// </summary>
		public static void ShowRealviewAirport(string airportCode)
		{
			var airport = NavDB.Find.AirportByCode(airportCode);
			if (airport.IsValid)
			{
				Charts.Controller.GeoDiagramOverlay.SetDiagramChart(airport, true);
			}
			else
			{
				iMessageBox.ShowModal(null, "Airport not found: " + airportCode, "Error", iMessageBox.Buttons.OK);
			}
		}

		/// <summary>
		/// The tag is ignored. The list comes from _airportsFound, set when the menu was built.
		/// </summary>
		private void Select_ListAirports(Coordinate coord, System.Drawing.Point point, object tag)
		{
			if (_airportsFound == null || _airportsFound.Count == 0)
			{
				iMessageBox.Show(CurrentState.AppForm, "No airports found", "No airports found", iMessageBox.Buttons.OK, iMessageBox.Location.Center);
			}
			else if (_airportsFound.Count == 1)
			{
				UI.Instance.DisplayAirportInfo(_airportsFound[0].Airport);
			}
			else
			{
				PopupMenu menu = new PopupMenu("Airports", coord, point, CurrentState.AppForm);
				foreach (Airport.SearchResult asr in _airportsFound)
				{
					menu.AddItem<Airport.SearchResult>("[" + asr.Airport.AirportCode + "] " + asr.Airport.AirportName, ImPath.UI("Information.png"), asr, Menu_ShowAirportInfo);
				}
				menu.Show();
			}
		}
		/// <summary>
		/// One airport goes straight to its runway menu. Several first open an airport picker that
		/// leads to the same handler.
		/// </summary>
		private void Select_ExtendRunway(Coordinate coord, System.Drawing.Point point, object tag)
		{
			if (_airportsFound == null || _airportsFound.Count == 0)
			{
				iMessageBox.Show(CurrentState.AppForm, "No airports found", "No airports found", iMessageBox.Buttons.OK, iMessageBox.Location.Center);
			}
			else if (_airportsFound.Count == 1)
			{
				ExtendRunway_SelectRunway(coord, point, _airportsFound[0]);
			}
			else
			{
				PopupMenu menu = new PopupMenu("Select Airport", coord, point, CurrentState.AppForm);
				foreach (Airport.SearchResult asr in _airportsFound)
				{
					menu.AddItem<Airport.SearchResult>("[" + asr.Airport.AirportCode + "] " + asr.Airport.AirportName, ImPath.UI("Information.png"), asr, ExtendRunway_SelectRunway);
				}
				menu.Show();
			}

		}
		private Airport.SearchResult _lastExtendedRunwayAirport;
		private void ExtendRunway_SelectRunway(Coordinate coord, System.Drawing.Point point, Airport.SearchResult airportSearchResult)
		{
			// Remembered so ExtendRunway_ToggleRunway can rebuild this menu after each toggle.
			_lastExtendedRunwayAirport = airportSearchResult;
			PopupMenu menu = new PopupMenu("Extended Runways (" + airportSearchResult.Airport.AirportCode + ")", coord, point, CurrentState.AppForm);
			var details = airportSearchResult.Airport.MoreInfo;
			details.CompleteRunwaysIfNecessary();
			// "Hide All" appears if any runway of the airport is already extended. Otherwise
			// "Extend All" is offered.
			if (CurrentState.AviationMap.ExtendedRunwayLayer.Contains(airportSearchResult.Airport.AirportCode))
			{
				menu.AddItem<string>("Hide All", "Hide", airportSearchResult.Airport.AirportCode.StringValue, ExtendRunway_HideAllRunways);
			}
			else
			{
				menu.AddItem<string, List<AirportRunway>>("Extend All", "ExtendedRunways", details.AirportCode, details.Runways, ExtendRunway_ShowAllRunways);
			}
			MapLayers.ExtendedRunwayLayer erl = CurrentState.AviationMap.ExtendedRunwayLayer;
			// Each runway gives two items, one per end. The check image shows whether that
			// direction is currently extended.
			foreach (AirportRunway runway in details.Runways)
			{
				bool contained = erl.Contains(runway, AirportRunway.RunwayDirection.BaseToReciprocal);

				menu.AddItem<AirportRunway, AirportRunway.RunwayDirection>(runway.BaseEnd.ID, menu.CheckImage(contained), runway, AirportRunway.RunwayDirection.BaseToReciprocal, ExtendRunway_ToggleRunway);

				contained = erl.Contains(runway, AirportRunway.RunwayDirection.ReciprocalToBase);
				menu.AddItem<AirportRunway, AirportRunway.RunwayDirection>(runway.ReciprocalEnd.ID, menu.CheckImage(contained), runway, AirportRunway.RunwayDirection.ReciprocalToBase, ExtendRunway_ToggleRunway);
			}
			menu.Show();
		}
		/// <summary>
		/// Picks the directional runway that matches the chosen end, toggles it, redraws, and
		/// reopens the runway menu to refresh the check marks.
		/// </summary>
		private void ExtendRunway_ToggleRunway(Coordinate coord, System.Drawing.Point point, AirportRunway runway, AirportRunway.RunwayDirection direction)
		{
			AirportRunway.DirectionalRunway drw = direction == AirportRunway.RunwayDirection.BaseToReciprocal ? runway.BaseDirection : runway.ReciprocalDirection;
			CurrentState.AviationMap.ExtendedRunwayLayer.ToggleRunway(drw);
			CurrentState.AviationMap.SetMapChanged("ToggleExtendedRunway");
			ExtendRunway_SelectRunway(coord, point, _lastExtendedRunwayAirport);
		}
		private void ExtendRunway_ShowAllRunways(Coordinate coord, System.Drawing.Point point, string airportCode, List<AirportRunway> runways)
		{
			// Clears the airport first, so extending all never adds a direction twice.
			CurrentState.AviationMap.ExtendedRunwayLayer.ClearRunways(airportCode);
			foreach (AirportRunway runway in runways)
			{
				CurrentState.AviationMap.ExtendedRunwayLayer.AddRunway(runway.BaseDirection);
				CurrentState.AviationMap.ExtendedRunwayLayer.AddRunway(runway.ReciprocalDirection);
			}
			CurrentState.AviationMap.SetMapChanged("ShowAllRunways");

		}

		private void ExtendRunway_HideAllRunways(Coordinate coord, System.Drawing.Point point, string airportCode)
		{
			CurrentState.AviationMap.ExtendedRunwayLayer.ClearRunways(airportCode);
			CurrentState.AviationMap.SetMapChanged("HideAllRunways");
		}


		/// <summary>
		/// Groups results under one entry per key made of comparable name plus layer. Shapes with
		/// no name are dropped. Example: one SUA reported in two ranges becomes one key holding
		/// both results.
		/// </summary>
		private void Select_AirspaceInformation(Coordinate coord, System.Drawing.Point point, object tag)
		{
			var results = _GetAirspacesForLocation(coord);
			if (results.Count > 0)
			{
				// Remove SUA duplicates.  They can be included in this list if a polygon is reported in two different ranges.
				Dictionary<string, List<Data.MetaDataResult>> uniqueResults = new Dictionary<string, List<Data.MetaDataResult>>();
				int uniqueCount = 0;
				foreach (var result in results)
				{
					GeoShape gs = result.Shape;
					if (!string.IsNullOrEmpty(gs.Name))
					{
						string key = Airspace.DetermineComparableName(gs.IdName) + " (" + result.Layer.ToString() + ")";
						List<Data.MetaDataResult> layers;
						if (!uniqueResults.TryGetValue(key, out layers))
						{
							layers = new List<Data.MetaDataResult>();
							uniqueResults.Add(key, layers);
							uniqueCount++;
						}
						layers.Add(result);
					}
				}

				Airspace.ShowAirspaceDetails(coord, point, uniqueResults.Values);
			}
			else
			{
				var caption = "None found";
				var msg = "No class B, C, D, SUAs, or TFRs were detected at this location";
				iMessageBox.ShowModal(CurrentState.AppForm, msg, caption, iMessageBox.Buttons.OK);
			}
		}

		public static void Select_AddRemoveWaypoint(Coordinate coord, System.Drawing.Point point, object tag)
		{
			string caption = "Add or Remove Waypoint?";
			string msg = "Do you want to Add another waypoint to this location, or Remove the existing waypoint at this location?";
			// Yes is "Remove Waypoint" and No is "Add Waypoint". Any result other than No,
			// including closing the box, removes.
			var result = iMessageBox.ShowModal(null, msg, caption, iMessageBox.Buttons.YesNo, "Remove Waypoint", "Add Waypoint", null);
			if (result == iDialogResult.No) // Add
			{
				FlightPlan.Select_AddWaypoint(coord, point, true);
			}
			else
			{
				FlightPlan.Select_RemoveWaypoint(coord, point, tag);
			}
		}

		private void Menu_MarkVor(Coordinate coord, System.Drawing.Point point, object tag)
		{
			var vor = (NavDB.NavaidInfo.SearchResult)tag;
			// The marker is given DateTime.MaxValue as its time argument.
			CurrentState.AviationMap.MarkerLayer.AddMarker(vor.ObjectName, "VOR", vor.ObjectLocation, DateTime.MaxValue);
			CurrentState.AviationMap.SetMapChanged("MarkVor");
		}

		private void Menu_animate(Coordinate coord, System.Drawing.Point point, object tag)
		{
			MapLayers.NexradLayer nexrad = (MapLayers.NexradLayer)CurrentState.AviationMap.GetVectorLayer(AviationMap.VectorLayerType.Nexrad);
			// The menu item needs at least one image, so exactly one image gets an explanation
			// instead of animating.
			if (nexrad.NumberOfImages == 1)
			{
				string caption = "Only One Nexrad Image";
				string msg = "There is currently only one Nexrad image, so there is nothing to animate yet.  Please wait for more Nexrad images to be received before animating them.";
				iMessageBox.ShowModal(null, msg, caption, iMessageBox.Buttons.OK);
			}
			else
			{
				nexrad.Animate(9999);
			}
		}

		private void Menu_StopRadarAnimation(Coordinate coord, System.Drawing.Point point, object tag)
		{
			var radar = (Radar.MapLayer)CurrentState.AviationMap.GetVectorLayer(AviationMap.VectorLayerType.Radar);
			// Stops only if radar is animating at the moment of the click.
			if (Radar.MapLayer.IsAnimatingNow)
			{
				radar.StopAnimation();
			}
		}

		private void Menu_animateRadar(Coordinate coord, System.Drawing.Point point, object tag)
		{
			var radar = (Radar.MapLayer)CurrentState.AviationMap.GetVectorLayer(AviationMap.VectorLayerType.Radar);
			// CanAnimate is checked again because radar state can change between opening the menu
			// and choosing the item.
			if (!radar.CanAnimate())
			{
				string caption = "Only One Nexrad Image";
				string msg = "There is currently only one Radar image, so there is nothing to animate yet.  Please wait for more Radar images to be received before animating them.";
				iMessageBox.ShowModal(null, msg, caption, iMessageBox.Buttons.OK);
			}
			else
			{
				radar.Animate(9999);
			}
		}

		private void Menu_ShowmetarInfo(Coordinate coord, System.Drawing.Point point, object tag)
		{
			UI.Instance.ShowWeatherInfo(CurrentState.AppForm, MainModule.Instance.AdsbDevice, coord);
		}
		private void Menu_ShowObstructionInfo(Coordinate coord, System.Drawing.Point point, object tag)
		{
			UI.Instance.ShowObstructionInfo(CurrentState.AppForm, coord);
		}
		/// <summary>
		/// A null or non-CustomLocation tag opens the form with no existing location, for a new one
		/// at coord.
		/// </summary>
		public static void Menu_CreateCustomLocation(Coordinate coord, System.Drawing.Point point, object tag)
		{
			var cloc = tag as Data.CustomLocation;
			UI.Instance.CustomLocationForm_Show(CurrentState.AppForm, coord, cloc, groupName: null, showListOnClose: false);
		}
		/// <summary>
		/// Used by the airport list submenu, whose tag is an Airport.SearchResult.
		/// </summary>
		private void Menu_ShowAirportInfo(Coordinate coord, System.Drawing.Point point, object tag)
		{
			Airport.SearchResult asr = (Airport.SearchResult)tag;
			UI.Instance.DisplayAirportInfo(asr.Airport);
		}
	}
}
