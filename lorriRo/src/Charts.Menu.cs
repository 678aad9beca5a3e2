/*
 * Builds the popup menus and message boxes through which a user picks an airport, then a chart
 * category, then a single chart or legend image, and hands the choice to the chart controller,
 * plate overlay or plate browser. Entry points gather an airport's charts through
 * AirportCharts.Create or CreateDiagramsOnly and filter them by license and by what exists on
 * disk. They then either show a chart directly or build a PopupMenu whose item callbacks carry the
 * next object in the chain. Missing data is reported through NotifyUserOfMissingCharts or inline
 * message boxes. The legend methods share _legendsFile: SelectBrowseLegends fills it,
 * _SelectMapLegend records the chosen legend in it, and _SelectLegendImage reads both, so they
 * must run in that order.
 */
using System.Collections.Generic;

using System.Drawing;

using static lorriRo.ArincDB;
using lorriRo.MapLayers;
using static lorriRo.NavDB;

using static lorriRo.Utilities;


namespace lorriRo
	{
	public partial class Charts
		{
		public partial class Menu
			{
			#region Members

			/// <summary>
			/// Icon returned by GetChartMenuIcon for route paths that are neither
			/// RealPlan.RoutePath nor ILoadedProcedure.
			/// </summary>
			private static readonly string				AirwayImagePath = Constants.ImagesDir + "Airway.png";
			/// <summary>
			/// Icon returned by GetChartMenuIcon for RealPlan.RoutePath paths.
			/// </summary>
			private static readonly string				RealPlanImagePath = Constants.ImagesDir + "Airway.png";

			/// <summary>
			/// Set by SelectBrowseLegends the first time no legend is found, so the legend folder
			/// listing is logged only once; nothing here resets it.
			/// </summary>
			public static bool										ReportedMissingLegends = false;

			#endregion

			#region Types

			/// <summary>
			/// Bundles an airport, one of its chart file sets and the chart category into a single
			/// object.
			/// </summary>
			public class ChartSelection
				{
				public Airport.Header							Airport;
				public Charts.FileSet							Chart;
				public Charts.Type								ChartType;
				}

			#endregion

			#region Methods:  Chart Selection and Diagram Loading

			/// <summary>
			/// Pins the first diagram to the flight plan without searching for a pin airport and
			/// with a redraw, then opens the plate browser on that diagram's airport and type
			/// without dialogs. The list must hold at least one entry, because index 0 is read
			/// without a check.
			/// </summary>
			private static void SelectPinDiagram( Coordinate clickCoord, Point clickPoint, Charts.ChartList diagrams ) 
				{
				Charts.FileSet plate = diagrams[ 0 ];

				CurrentState.FlightPlan.SetPlatePinning( true, /* isPinned */ plate, false /* doSearchForPlatePinAirport */, true /* bRedraw */ );
				UI.Instance.ShowPlateBrowser( /* airport */ plate.Airport, plate.ChartType, plate, false /* hideAIBvenMissing */, /* withoutDialogs */ true );
				}

			/// <summary>
			/// Menu callback that asks SelectChartType to try loading the procedure as well as
			/// listing it.
			/// </summary>
			public static void SelectChartType_Load( Coordinate clickCoord, Point clickPoint, Charts.Type chartType )
				{
				SelectChartType( clickCoord, clickPoint, chartType, true );
				}

			/// <summary>
			/// Menu callback that asks SelectChartType only to list charts, with no loading.
			/// </summary>
			public static void SelectChartType_View( Coordinate clickCoord, Point clickPoint, Charts.Type chartType )
				{
				SelectChartType( clickCoord, clickPoint, chartType, false );
				}

			/// <summary>
			/// Diagrams and other types take separate paths. For diagrams, the browser is hidden
			/// with false and only diagrams are fetched for ContextAirport. The first diagram's
			/// airport is made visible and the map zooms to it. For other types, the browser is
			/// hidden with true and the full chart set is grouped by type. The list is then shown
			/// under a title such as "&lt;code&gt; - Select Approach".
			/// </summary>
			public static void SelectChartType( Coordinate clickCoord, Point clickPoint, Charts.Type chartType, bool autoLoad )
				{
				if ( chartType == Charts.Type.Diagram )
					{
					if ( UI.Instance.IsPlateBrowserShowing )
						UI.Instance.HidePlateBrowser( false );

					var charts = Charts.AirportCharts.CreateDiagramsOnly( ( string )ContextAirport.AirportCode, ContextAirport.State );
					// With no diagrams the branch is left and the method ends without any message.
					if ( charts.AirportDiagrams.Count > 0 )
						{
						Airport.Header diagramsAirport = charts.AirportDiagrams[ 0 ].Airport;
						Charts.Controller.SetAirportDiagramVisibility( diagramsAirport.AirportCode.StringValue, true );
						FlightPlan.ZoomToDiagram( clickCoord, clickPoint, diagramsAirport );
						return;
						}
					}

				else
					{
					if ( UI.Instance.IsPlateBrowserShowing )
						UI.Instance.HidePlateBrowser( true );

					Charts.AirportCharts charts = Charts.AirportCharts.Create( ( string )ContextAirport.AirportCode, ContextAirport.State );
					Charts.ChartList list = charts.GetListByType( chartType );
					if ( autoLoad )
						{
						// autoLoad is turned off rather than failing when there is no airport
						// waypoint, or when that waypoint cannot load this chart type, so the list
						// is still shown for viewing.
						if ( ContextAirportWP == null || !ContextAirportWP.CanProcedureBeLoaded( chartType ) )
							{
							autoLoad = false;
							}
						}

					SelectFromPlateList( ( string )ContextAirport.AirportCode + " - Select " + chartType.ToString(), ContextAirport, chartType, null, false, list, false, true, autoLoad );
					}
				}

			/// <summary>
			/// Hides the context options once a popup item has been chosen.
			/// </summary>
			private static void menu_OptionSelected( PopupMenu obj ) {
				 UI.Instance.HideContextOptions();
				}


			/// <summary>
			/// Opens the plate browser with no airport, the Unknown type and no chart, with dialogs
			/// enabled, so the user starts the choice from scratch.
			/// </summary>
			public static void _ShowPlateBrowser( Coordinate clickCoord, Point clickPoint, object ignore )
				{
				UI.Instance.ShowPlateBrowser( Airport.Header.Null, Charts.Type.Unknown, /* chart */ ( Charts.FileSet ) null,  /* hideAIBvenMissing */ false, /* withoutDialogs */ false );
				}

			public static void SearchForAirport( Coordinate clickCoord, Point clickPoint, object ignore ) 
				{
				// Opens a text search with an empty query, sorted by distance from the current
				// location and without a map search; its results arrive in
				// _SelectPlatesForAirport.
				NavDB.Find.ObjectsByText( CurrentState.AppForm, "", true /* bSortByDistance */, false /* doMapSearch */, _SelectPlatesForAirport, /* showErrorIfNoneFound */ false, /* onlyMatchAirportName */ false, CurrentState.PersistentState.CurrentLocation, Coordinate.Null );
				}

			private static void _SelectPlatesForAirport( NavDB.GeoSearchable.ResultsList places ) 
				{
				// Only the top result is used, and only when it is an airport; other hits are
				// ignored. The current mouse position stands in for the click point, which search
				// results lack.
				if ( places.Count > 0 && places[ 0 ] is Airport.SearchResult )
					SelectPlatesForAirport_View( Coordinate.Null, Platform.Instance.MousePosition, ( ( Airport.SearchResult ) places[ 0 ] ).Airport );
				}


			public static void SelectFlightPlanAirport_ViewPlates( Coordinate clickCoord, Point clickPoint, object ignore )
				{
				// The menu opens only when at least one airport was appended; otherwise
				// AppendFlightPlanAirportOptions has already shown its message.
				PopupMenu menuView = new PopupMenu( "Select Airport...", clickCoord, clickPoint, CurrentState.AppForm );
				if ( AppendFlightPlanAirportOptions( menuView ) )
					menuView.Show();
				}

			/// <summary>
			/// Collects the route airports that have charts, then the airports of pinned plates not
			/// yet seen, and adds one item per airport that opens its plates for viewing. Returns
			/// true when items were added. Otherwise it shows a "None found" box and returns false,
			/// which includes the case where there is no flight plan.
			/// </summary>
			public static bool AppendFlightPlanAirportOptions( PopupMenu menu )
				{ 
				var airports = new List< AirportCharts >();
				if ( CurrentState.HasFlightPlan )
					{
					try
						{
						// Creating chart sets for each airport can take time; the finally block
						// restores the cursor even if a lookup throws.
						Platform.Instance.SetWaitCursor( true );

						// Airport codes already handled, so an airport that appears several times
						// in the route is processed once, and pinned-plate airports don't repeat
						// route airports.
						var processedAirportIds = new List< string >();
						foreach ( Waypoint wayPoint in CurrentState.FlightPlan.Route )
							{ 
							if ( wayPoint.HasAssociatedAirport )
								{
								if ( processedAirportIds.Contains( wayPoint.ObjectCode ) )
									continue;

								// The code is recorded before the validity and chart checks, so an
								// airport without charts is also skipped on later visits.
								processedAirportIds.Add( wayPoint.ObjectCode );

								Airport.Header airport = NavDB.Find.AirportByCode( wayPoint.ObjectCode );
								if ( airport.IsValid )
									{ 
									Charts.AirportCharts charts = Charts.AirportCharts.Create( (string) airport.AirportCode, airport.State );
									if ( charts.AllCharts.Count > 0 )
										airports.Add( charts );
									}
								}
							}

						// also load any airports that have pinned plates
						foreach (Charts.FileSet pinnedPlate in CurrentState.FlightPlan.PinnedPlates)
							{
							if ( !processedAirportIds.Contains( pinnedPlate.AirportCode ) )
								{
								processedAirportIds.Add( pinnedPlate.AirportCode );

								Airport.Header pinnedAirport = pinnedPlate.Airport;
								if ( pinnedAirport.IsValid )
									{
									Charts.AirportCharts charts = Charts.AirportCharts.Create( pinnedPlate.AirportCode, pinnedAirport.State );
									if ( charts.AllCharts.Count > 0 )
										airports.Add( charts );
									}
								}
							}
						}
					finally
						{
						Platform.Instance.SetWaitCursor( false );
						}
					}

				if ( airports.Count == 0 )
					iMessageBox.ShowModal( CurrentState.AppForm, "None of the airports in the current flight plan have plates or diagrams", "None found", iMessageBox.Buttons.OK );
				else
					{
					foreach ( Charts.AirportCharts airportCharts in airports )
						{ 
						// The header is looked up again by code because only the code is taken
						// from the AirportCharts entry.
						Airport.Header airport = NavDB.Find.AirportByCode( airportCharts.AirportCode );
						string airportName = (string) airport.AirportName;
						// Names over 18 characters are cut to 16 plus "...", so a 25-character
						// name becomes 19 characters.
						if ( airportName.Length > 18 )
							airportName = airportName.Substring( 0, 16 ) + "...";
						menu.AddItem< Airport.Header >( airport.AirportCode.StringValue + " - " + airportName, "Airport.png", airport, SelectPlatesForAirport_View );
						}

					return true;
					}

				return false;
				}

			/// <summary>
			/// Names which chart kinds are missing; a null argument shows nothing. With both
			/// missing, the text is "Plates and Airport Diagrams". With only diagrams missing, it
			/// names "Airport Diagrams", and IFR licenses get a note that no IFR plates are
			/// published. With only plates missing, it names "IFR Plates" and notes that no diagram
			/// is published. When nothing is missing, the airport simply has no charts, and the
			/// wording depends on the license.
			/// </summary>
			public static void NotifyUserOfMissingCharts( Charts.AirportCharts charts )
				{
				if ( charts != null )
					{
					if ( charts.ArePlatesMissing || charts.AreDiagramsMissing )
						{
						string message1 = "Plates and Airport Diagrams";
						string message2 = null;
						if ( !charts.ArePlatesMissing )
							{ 
							message1 = "Airport Diagrams";
							if ( lorriRo.Licensing.License.Instance.IncludesIFR )
								message2 = "IFR Plates";
							}

						// This block runs only when plates are missing, since the earlier block
						// needs plates present, so the two never both set message1.
						if ( !charts.AreDiagramsMissing )
							{ 
							message1 = "IFR Plates";
							message2 = "Airport Diagram";
							}

						// The state name in the message comes from the chart set's state code, not
						// from the airport.
						string stateName = lorriRo.Database.StateCode.Get( charts.StateCode ).Name;

						string message = "The " + message1 + " for '" + stateName + "' have not been downloaded.  Select \"Check For Updates\" from the main Menu to download these items.";
						if ( message2 != null )
							message += "\n\nThere appears to be no " + message2 + " published for the selected airport(s).";

						iMessageBox.ShowModal( null, message, "Data Not Downloaded Yet", iMessageBox.Buttons.OK );
						}

					else
						{
						if ( lorriRo.Licensing.License.Instance.IncludesIFR )
							iMessageBox.ShowModal( null, "No plates or diagrams found for airport '" + charts.AirportCode + "'.", "No Plates Found", iMessageBox.Buttons.OK );
						else
							iMessageBox.ShowModal( null, "No diagram found for airport '" + charts.AirportCode + "'.", "No Diagram Found", iMessageBox.Buttons.OK );
						}
					}
				}



			/// <summary>
			/// Shows the plate choices for viewing only; the passed point is overwritten inside the
			/// worker by the mouse position.
			/// </summary>
			public static void ViewPlates( Point mouseLoc, Airport.Header airport )
				{
				_SelectPlatesForAirport( mouseLoc, airport, null, false );
				}

			/// <summary>
			/// Opens the options menu for the active chart at this airport, with both flags false.
			/// </summary>
			public static void ViewPlateOptions( Point mouseLoc, Airport.Header airport )
				{
				Charts.GeorefPlateLayer.ShowActiveChartOptions( mouseLoc, airport, false, false );
				}

			/// <summary>
			/// Shows the plate in the overlay without fitting the total view.
			/// </summary>
			private static void _SelectPlate( Coordinate coord, Point mouseLoc, Charts.FileSet plate )
				{
				Charts.Controller.PlateOverlay.ShowChart( plate, false /* bFitTotalView */ );
				}


			/// <summary>
			/// Airport menu callback that asks the worker to autoload a procedure.
			/// </summary>
			public static void SelectPlatesForAirport_Load( Coordinate clickCoord, Point clickPoint, Airport.Header airport )
				{
				_SelectPlatesForAirport( clickPoint, airport, null, true );
				}

			/// <summary>
			/// Airport menu callback that asks the worker only to show plates for viewing.
			/// </summary>
			public static void SelectPlatesForAirport_View( Coordinate clickCoord, Point clickPoint, Airport.Header airport ) 
				{
				_SelectPlatesForAirport( clickPoint, airport, null, false );
				}

			/// <summary>
			/// Core airport pick. It returns false when no plate overlay exists. With charts, a
			/// VFR-only license goes straight to the diagrams. With IFR, when viewing a landing
			/// airport in the route that has charts beyond diagrams and a loaded procedure, the
			/// active-chart options open instead of the type menu. Otherwise SelectPlateType runs.
			/// Without charts, the user is told what is missing. Exceptions are logged and give
			/// false.
			/// </summary>
			private static bool _SelectPlatesForAirport( Point clickPoint, Airport.Header airport, IForm parentForm, bool autoLoad )
				{
				clickPoint = Platform.Instance.MousePosition;
				parentForm = parentForm ?? CurrentState.AppForm;

				Charts.AirportCharts charts = Charts.AirportCharts.Create( (string) airport.AirportCode, airport.State );

				if ( Charts.Controller.PlateOverlay == null )
					return false;

				try
					{
					if ( charts.AllCharts.Count > 0 )
						{
						bool includedPlates = lorriRo.Licensing.License.Instance.IncludesIFR;
						bool isVFROnlyLicense = !includedPlates;

						if ( isVFROnlyLicense )
							{
							return AirportSelected_VFR_Only( charts, clickPoint, airport );
							}

						// if this picked airport is part of the route, then show the options for the loaded procedure
						bool wasLoaded = false;
						if ( !autoLoad )
							{
							Waypoint wp = CurrentState.FlightPlan.FindAirportWaypoint( (string) airport.AirportCode );
							if ( wp != null )
								{
								// More charts than diagrams means the airport has at least one
								// non-diagram chart, such as an approach.
								if ( wp.IsAirportLanding && (charts.AllCharts.Count > charts.AirportDiagrams.Count) )
									{
									var airportTypeInfo = wp.AirportTypeInfo;
									if ( airportTypeInfo != null )
										{
										var loadedProcs = airportTypeInfo.LoadedProcedures;
										// The loop only tests whether any procedure is loaded: it
										// opens the options once and breaks after the first item.
										foreach ( ILoadedProcedure loadProc in loadedProcs )
											{ 
											Charts.GeorefPlateLayer.ShowActiveChartOptions( Platform.Instance.MousePosition, airport, false, false );
											wasLoaded = true;
											break;
											}
										}
									}
								}
							}

						if ( !wasLoaded )
							Charts.Menu.SelectPlateType( null, airport, null, true, true, autoLoad, false );

						return true;
						}

					else
						NotifyUserOfMissingCharts( charts );
					}
				catch ( System.Exception ex ) 
					{ Log.ErrorLimited( "ChartController.AirportSelected() - exception: {0}", ex );
					}

				return false;
				}

			/// <summary>
			/// Opens the plate type menu with the first flag false, where _SelectPlatesForAirport
			/// passes true, and never autoloads.
			/// </summary>
			internal static void _SelectMorePlates( Coordinate clickCoord, Point clickPoint, Airport.Header airport )
				{
				Charts.Menu.SelectPlateType( null, airport, null, false, true, false, false );
				}


			/// <summary>
			/// Lists flight plan airports when the route is not empty, then airports near the given
			/// airport when it is valid, near the current location, and a code/name search. The
			/// bool from AppendFlightPlanAirportOptions is ignored, so its "None found" box can
			/// appear and the menu still opens.
			/// </summary>
			public static void SelectOtherAirports( Coordinate clickCoord, Point clickPoint, Airport.Header airport ) 
				{
				PopupMenu menuView = new PopupMenu( "Select Airport to Browse", clickCoord, clickPoint, CurrentState.AppForm );

				if ( CurrentState.FlightPlan.Route.Count > 0 )
					AppendFlightPlanAirportOptions( menuView );

				if ( airport.IsValid )
					menuView.AddItem< Airport.Header >( "Near Airport '" + (string) airport.AirportCode + "'", "Airport.png", airport, SelectNearbyAirportWithPlates );

				menuView.AddItem< Coordinate >( "Near Me", "LocationIcon", CurrentState.PersistentState.CurrentLocation, SelectNearbyAirportWithPlates );

				menuView.AddItem( "Search by Code/Name", ImPath.FindIcon, SearchForAirport );

				menuView.Show();
				}

			/// <summary>
			/// Searches up to 50 airports within 50 nm of the airport and drops that airport itself
			/// from the results.
			/// </summary>
			public static void SelectNearbyAirportWithPlates( Coordinate clickCoord, Point clickPoint, Airport.Header searchApt )
				{
				var results = NavDB.Find.AirportsByLocation( searchApt.Location, Distance.FromNauticalMiles( 50 ), 50, false, false );
				SelectNearbyAirport( searchApt, results, true );
				}

			/// <summary>
			/// Same 50 nm, 50-result search around a coordinate, with nothing excluded.
			/// </summary>
			public static void SelectNearbyAirportWithPlates( Coordinate clickCoord, Point clickPoint, Coordinate searchLoc )
				{
				var results = NavDB.Find.AirportsByLocation( searchLoc, Distance.FromNauticalMiles( 50 ), 50, false, false );
				SelectNearbyAirport( Airport.Header.Null, results, true );
				}

			/// <summary>
			/// Drops excludeAirport by code. With onlyWithPlates, it removes airports that have no
			/// diagram files on disk, nor plate files for IFR licenses, and reports an empty
			/// outcome as either data not downloaded or none found. The survivors are capped at 40
			/// and listed by distance.
			/// </summary>
			public static void SelectNearbyAirport( Airport.Header excludeAirport, List< Airport.SearchResult > results, bool onlyWithPlates )
				{
				if ( excludeAirport.IsValid && results != null )
					{ 
					foreach ( Airport.SearchResult sr1 in results )
						{ 
						if ( (string) sr1.Airport.AirportCode == (string) excludeAirport.AirportCode )
							{
							// Breaking straight after Remove keeps the foreach from continuing
							// over a modified list, which would throw; only the first match is
							// removed.
							results.Remove( sr1 );
							break;
							}
						}
					}

				if ( onlyWithPlates )
					{ 
					bool isIFR = lorriRo.Licensing.License.Instance.IncludesIFR;
					// A null list counts as a download problem; DoChartsExistForAirport can also
					// set the flag through ref.
					bool downloadErrorDetected = results == null;

					// any results, show nicer message if none of them have plates or diagrams
					if ( results != null )
						{
						// Walks backwards so RemoveAt(a) doesn't shift entries that are still to
						// be checked.
						for ( int a = results.Count - 1; a >= 0; a-- )
							{ 
							var airport = results[ a ];

							// if no diagrams, maybe user only completed partial install, say "just update (one state)" message
							bool hasFilesFound = AirportCharts.DoChartsExistForAirport( (string) airport.Airport.AirportCode, airport.Airport.State, Constants.AptDiagramsDir, "A_", ref downloadErrorDetected );
							// Plate files, with an empty name prefix, are checked only when no
							// "A_" diagram file was found and the license includes IFR.
							if ( !hasFilesFound && isIFR )
								hasFilesFound = AirportCharts.DoChartsExistForAirport( (string) airport.Airport.AirportCode, airport.Airport.State, Constants.PlatesDir, "", ref downloadErrorDetected );

							if ( !hasFilesFound )
								results.RemoveAt( a );
							}
						}

					if ( results == null || results.Count == 0 )
						{ 
						if ( downloadErrorDetected )
							{
							// if no diagrams, maybe user only completed partial install, say "just update (one state)" message
							string missingText = isIFR ? "Plates and/or Airport Diagrams" : "Airport Diagrams";
							iMessageBox.ShowModal( null, "The " + missingText + " for nearby airports have not been downloaded.  Select \"Check For Updates\" from the Main Menu to download these items.", "Data Not Downloaded Yet", iMessageBox.Buttons.OK );
							}
						else
							iMessageBox.ShowModal( CurrentState.AppForm, "No nearby airports with FAA Published Plates Found", "None Found", iMessageBox.Buttons.OK );

						return;
						}
					}

				// limit to 40 airports to reduce excessive scrolling!
				if ( results.Count > 40 )
					results.RemoveRange( 40, results.Count - 40 );

				// UI
				if ( results == null )
					iMessageBox.ShowModal( null, "Error, unable to find nearby airports", "Error", iMessageBox.Buttons.OK );
				else if ( results.Count == 0 )
					iMessageBox.ShowModal( null, "No airports found within 50nm", "None found", iMessageBox.Buttons.OK );
				else
					{
					// Each item reads distance, code and name. For example, 12.34 nm becomes
					// "12.3nm - <code>" with the name on a second line, and names over 24
					// characters are cut to 22 plus "...".
					PopupMenu popupFOO = new PopupMenu( "Find Nearby Airport...", Coordinate.Null, Platform.Instance.MousePosition, null );
					foreach ( Airport.SearchResult airportResult in results )
						{
						string airportName = ( string )airportResult.Airport.AirportName;
						if ( airportName.Length > 24 )
							airportName = airportName.Substring( 0, 22 ) + "...";

						popupFOO.AddItem< Airport.Header >( airportResult.DistanceDirectionTo.Distance.InNauticalMiles.ToString( "#0.0" ) + "nm - " + (string) airportResult.Airport.AirportCode + "\r\n" + airportName, Constants.ImagesDir + "Airport.png", airportResult.Airport, _ShowAirportCallback );
						}

					popupFOO.Show();
					}
				}


			/// <summary>
			/// Called from the nearby airport menu.
			/// </summary>
			private static void _ShowAirportCallback( Coordinate clickCoord, Point clickPoint, Airport.Header airport )
				{
				// When the browser is open with an active chart, it switches to the new airport
				// and keeps the current chart type; otherwise the normal view path runs.
				if ( UI.Instance.IsPlateBrowserShowing )
					{
					if ( Charts.GeorefPlateLayer.ActiveLayer != null && Charts.GeorefPlateLayer.ActiveLayer.CurrentChart != null )
						{
						UI.Instance.ShowPlateBrowser( airport, Charts.GeorefPlateLayer.ActiveLayer.CurrentChart.ChartType, (FileSet) null, false, false );
						return;
						}
					}

				SelectPlatesForAirport_View( airport.Location, clickPoint, airport );
				}


			// message for plate picker on "AirportSelected()"
			public static void AirportSelected_PlatesNotDownloaded( Coordinate clickCoord, Point clickPoint, Charts.AirportCharts charts ) 
				{
				NotifyUserOfMissingCharts( charts );
				}

			// message for plate picker on "AirportSelected()"
			public static void AirportSelected_DiagramsNotDownloaded( Coordinate clickCoord, Point clickPoint, Charts.AirportCharts charts )
				{
				NotifyUserOfMissingCharts( charts );
				}

			/// <summary>
			/// One diagram is shown at once and several give a list menu; both return true. No
			/// diagrams shows a message and returns false.
			/// </summary>
			public static bool AirportSelected_VFR_Only( Charts.AirportCharts charts, Point clickPoint, Airport.Header airport )
				{
				if ( charts.AirportDiagrams.Count > 0 )
					{
					if ( charts.AirportDiagrams.Count == 1 )
						{
						ShowPlate( Coordinate.Null, clickPoint, charts.AirportDiagrams[ 0 ] );
						}

					else
						{
						Charts.Menu.ShowChartList( Coordinate.Null, clickPoint, charts.AirportDiagrams );
						}

					return true;
					}
				else
					{
					iMessageBox.ShowModal( null, "No diagram found for airport '" + (string) airport.AirportCode + "'.", "No Diagram Found", iMessageBox.Buttons.OK );
					}

				return false;
				}

			#endregion

			#region Methods:  Popup Menu for Chart Items

			/// <summary>
			/// Adds one item such as "Approaches (3)" after the prefix, which opens ShowChartList
			/// for the list; empty lists add nothing. When highlighting is allowed, only the first
			/// chart's type is compared with the type of the chart shown in the active layer.
			/// </summary>
			public static void AddSubMenuItem( string prefix, PopupMenu menu, Charts.ChartList charts, string singularText, string pluralText, string imageFile, bool allowHighlighting )
				{
				if ( charts.Count > 0 )
					{ 
					string text= pluralText + " (" + charts.Count.ToString() + ")";
					menu.AddItem< Charts.ChartList >( prefix + text, imageFile, charts, Charts.Menu.ShowChartList );

					if ( allowHighlighting )
						{
						GeorefPlateLayer layer = Charts.Controller.ActiveLayer;
						if ( layer != null && layer.CurrentChart != null && charts[ 0 ].ChartType == layer.CurrentChart.ChartType )
							menu.HighlightLastItem();
						}
					}
				}

			/// <summary>
			/// Same as the four-argument overload, with the application form as parent.
			/// </summary>
			private static void ShowChartList( Coordinate clickCoord, Point clickPoint, Charts.ChartList charts )
				{
				ShowChartList( clickCoord, clickPoint, charts, lorriRo.CurrentState.AppForm );
				}

			/// <summary>
			/// The title uses the first chart's airport and class name. Each item shows a radio
			/// image marking the chart open in the active layer, matched by UniqueID. Approaches
			/// without georeference info get a trailing "*". Pinned charts, and charts in the last
			/// plate set viewed at this airport, are highlighted. A null or empty list does
			/// nothing.
			/// </summary>
			public static void ShowChartList( Coordinate clickCoord, Point clickPoint, Charts.ChartList charts, IForm parentForm )
				{
				if ( charts == null || charts.Count == 0 )
					return;

				bool isApproach = charts[ 0 ].IsApproach;
				Airport.Header airport = charts[ 0 ].Airport;
				PopupMenu menu = new PopupMenu( airport.AirportCode.StringValue + " - Select " + charts[ 0 ].ChartClassName, clickCoord, clickPoint, parentForm );

				GeorefPlateLayer layer = Charts.Controller.ActiveLayer;
				string activeLayerChartID = layer != null && layer.CurrentChart != null ? layer.CurrentChart.UniqueID : "";

				Charts.Controller.PlateSetData lastPlateSet;
				// TryGetValue leaves lastPlateSet null when the airport has no entry, which the
				// highlight test checks.
				Charts.Controller.LastChartViewedPerAirport.TryGetValue( airport.AirportCode, out lastPlateSet );

				foreach ( Charts.FileSet chart in charts )
					{
					// a) special case to highlight current plate
					bool isCurrentChart = (chart.UniqueID == activeLayerChartID);

					// b) mark approaches that have no georeference info
					string asterisk = isApproach && !chart.HasGeorefInfo ? "*" : "";

					menu.AddItem< Charts.FileSet >( chart.NiceName + asterisk, menu.RadioImage( isCurrentChart ), chart, ShowPlate );

					if ( chart.IsPinned
					|| (lastPlateSet != null && lastPlateSet.ContainsPlate( chart )) )
						menu.HighlightLastItem();
					}

				menu.Show();
				}


			/// <summary>
			/// Prefers the first georeferenced chart, so the georeferenced icon can be picked.
			/// Otherwise the first chart is used, and a null or empty list gets the forward arrow.
			/// </summary>
			public static string GetChartMenuIcon( Charts.ChartList chartFilesList )
				{
				if ( chartFilesList != null && chartFilesList.Count > 0 )
					{
					foreach ( var fs in chartFilesList )
						if ( fs.HasGeorefInfo )
							return GetChartMenuIcon( fs );

					return GetChartMenuIcon( chartFilesList[ 0 ] );
					}

				return ImPath.UI( "Forward.png" );
				}

			/// <summary>
			/// Loaded procedures use the icon of their plate.
			/// </summary>
			public static string GetChartMenuIcon( IRoutePath routePath )
				{
				if ( routePath is RealPlan.RoutePath )
					return RealPlanImagePath;
				else if ( routePath is ILoadedProcedure )
					return GetChartMenuIcon( ( ( ILoadedProcedure )routePath ).Plate );
				else
					return AirwayImagePath;
				}

			public static string GetChartMenuIcon( Charts.FileSet c )
				{
				return GetChartMenuIcon( c.ChartType, c.HasGeorefInfo );
				}

			/// <summary>
			/// The image name is indexed by the enum's numeric value, so ChartTypeImageNames must
			/// follow the order of Charts.Type. A type whose entry is N gives ImagesDir +
			/// "Chart_N.png". When hasGeoRef is set and "Chart_N_G.png" exists, that file is used
			/// instead.
			/// </summary>
			public static string GetChartMenuIcon( Charts.Type chartType, bool hasGeoRef )
				{
				string imagePart = Charts.ChartTypeImageNames[ ( int ) chartType ];
				string imageFile = ( Constants.ImagesDir + "Chart_" + imagePart + ".png" );
				if ( hasGeoRef )
					{
					string imageFile_G = imageFile.Replace( ".png", "_G.png" );
					if ( Paths.FileExists( imageFile_G ) )
						imageFile = imageFile_G;
					}

				return imageFile;
				}

			/// <summary>
			/// Switches the map mode to show this chart.
			/// </summary>
			public static void ShowPlate( Coordinate clickCoord, Point clickPoint, Charts.FileSet chart )
				{
				Charts.Controller.SetMapModeToChart( chart );
				}
			#endregion

			#region Methods:  Legends

			/// <summary>
			/// Takes the legends in scope from the tile layer. When there is neither a map legend
			/// nor a shared legend, a mode above _maxMode asks the user to zoom in. Otherwise the
			/// folder is logged once and "no legends" is reported. Several map legends give a pick
			/// menu; with one or none, the first or null goes straight to _SelectMapLegend.
			/// </summary>
			public static void SelectBrowseLegends( Coordinate coord, Point mouseLoc, object args )
				{
				_legendsFile = TileLayer2.Instance.GetLegendsInScope( false );
				CondoFile.TextFileIndex.MapLegend legend = _legendsFile.LegendsCurrentlyInScope.Count > 0 ? _legendsFile.LegendsCurrentlyInScope[ 0 ] : null;
				if ( legend == null && _legendsFile.SharedLegend == null )
					{
					int maxPossibleMode = TileLayer2.Instance.CurrentMode;
					int maxSupportedMode = TileLayer2.Instance._maxMode;
					// A current mode above the highest supported one is the zoomed-out composite
					// mode, which the message says has no legends.
					if ( maxPossibleMode > maxSupportedMode )
						{ 
						iMessageBox.ShowModal( null, "To view legends, you must first zoom in more.  There are no legends for the zoomed-out Composite map mode which you are viewing now.", "Zoom In For Legends", iMessageBox.Buttons.OK );
						return;
						}

					// diagnose missing legends
					if ( !ReportedMissingLegends )
						{
						ReportedMissingLegends = true;

						string legendFolder = Constants.DataDir + @"Legends/";
						try
							{
							if ( !System.IO.Directory.Exists( legendFolder ) )
								Log.WarnLimited( "Legends Folder not found: {0}", legendFolder );
							else
								{
								#region Dump
								// Lists every file name in the legend folder in one log entry.
								var sbLog = new System.Text.StringBuilder( 1000 );
								var files = System.IO.Directory.GetFiles( legendFolder );
								sbLog.AppendLine( "LEGEND FOLDER CONTENTS[" + files.Length + "]:" );
								foreach ( var file in files )
									sbLog.AppendLine( "   :: " + Utilities.Paths.GetFileNameFromPath( file ) );

								Log.WarnLimited( sbLog.ToString() );
								#endregion
								}
							}
						
						catch ( System.Exception ex )
							{
							Log.Error( "SelectBrowseLegends() - analysis failed: {0}, {1}", legendFolder, ex );
							}
						}

					Log.Warn( "No Legends Found: {0}, {1}, {2}", TileLayer2.Instance.ChartsRendered.Count, maxPossibleMode, maxSupportedMode );
					iMessageBox.ShowModal( null, "No Legends found for current map view.", "No Legends Found Here", iMessageBox.Buttons.OK );
					}

				else
					{ 
					// create a context menu that lets us select the legend first
					if ( _legendsFile.LegendsCurrentlyInScope.Count > 1 )
						{
						PopupMenu menu = new PopupMenu( "View Legend from which Map?", coord, mouseLoc, null );
						foreach ( CondoFile.TextFileIndex.MapLegend l in _legendsFile.LegendsCurrentlyInScope )
#pragma warning disable CS0618 // Type or member is obsolete
							menu.AddItem< CondoFile.TextFileIndex.MapLegend >( l.MapKey, null, /* parameter */ l, _SelectMapLegend );
#pragma warning restore CS0618 // Type or member is obsolete

						menu.Show();
						}

					// otherwise proceed to choose the legend *chartfile*
					else
						_SelectMapLegend( coord, mouseLoc, legend );
					}
				}

			/// <summary>
			/// Stores the chosen legend for _SelectLegendImage. The title uses the map key's nice
			/// name, or the map mode name when only the shared legend applies. The legend's own
			/// images are numbered first, then the shared ones: 3 own and 2 shared give indexes
			/// 0–4.
			/// </summary>
			private static void _SelectMapLegend( Coordinate coord, Point mouseLoc, CondoFile.TextFileIndex.MapLegend legend )
				{
				// create a context menu that lets us select the legend image
				_legendsFile.LegendCurrentlySelected = legend;
				string airportName = legend != null ? ChartInfoM.NiceNameFromFilename( legend.MapKey ) : AviationMap.Instance.Mode.ModeName;

				PopupMenu menu = new PopupMenu( "View Legend for '" + airportName + "'", coord, mouseLoc, null );
				_AddLegendOptionsToMenu( menu, legend, 0 );
				int indexOffset = legend != null ? legend.LegendNames.Count : 0;
				_AddLegendOptionsToMenu( menu, _legendsFile.SharedLegend, indexOffset );

				menu.Show();
				}

			/// <summary>
			/// Each item carries its combined index, the position within the legend plus the
			/// offset; a null legend adds nothing.
			/// </summary>
			private static void _AddLegendOptionsToMenu( PopupMenu menu, CondoFile.TextFileIndex.MapLegend legend, int indexOffset )
				{
				if ( legend == null )
					return;

				for ( int a = 0; a < legend.LegendNames.Count; a++ )
					{ 
					string legendName = legend.LegendNames[ a ];
					menu.AddItem< int >( legendName, null, a + indexOffset, _SelectLegendImage );
					}
				}

			/// <summary>
			/// Builds one FileSet holding the own legend's images, then the shared ones, with pages
			/// in the same combined numbering, so Page = index picks the chosen image. An index at
			/// or past the offset is shared: with 3 own, index 4 is shared image 1. The chart is
			/// shown fitted to the total view.
			/// </summary>
			private static void _SelectLegendImage( Coordinate coord, Point mouseLoc, int index )
				{
				_legendsFile.ImageIndexCurrentlySelected = index;
				CondoFile.TextFileIndex.MapLegend legend = _legendsFile.LegendCurrentlySelected;

				var chart = new Charts.FileSet() { CondoFile = _legendsFile };

				int indexOffset = legend != null ? legend.LegendNames.Count : 0;
				_AddChartFiles( legend, chart, 0 );
#pragma warning disable CS0612 // Type or member is obsolete
				_AddChartFiles( _legendsFile.SharedLegend, chart, indexOffset );
#pragma warning restore CS0612 // Type or member is obsolete
				bool isSharedLegend = index >= indexOffset;

				string shortName = isSharedLegend ? _legendsFile.SharedLegend.LegendNames[ index - indexOffset ] : legend.LegendNames[ index ];
				string niceName = (legend != null ? legend.MapKey : _legendsFile.SharedLegend.MapKey) + " - " + shortName + ".png";

				chart.NiceName = niceName;
				chart.Page = index;
				chart.SetChartType( "LEGEND" );

				Charts.Controller.PlateOverlay.ShowChart( chart, true /* bFitTotalView */ );
				}

			/// <summary>
			/// Each file is named "&lt;MapKey&gt; - &lt;LegendName&gt;.png" with page a +
			/// pageOffset and belongs to the given chart.
			/// </summary>
			private static void _AddChartFiles( CondoFile.TextFileIndex.MapLegend legend, Charts.FileSet chart, int pageOffset )
				{
				if ( legend == null )
					return;

				for ( int a = 0; a < legend.LegendNames.Count; a++ )
					{ 
					var cf = new Charts.File( legend.MapKey + " - " + legend.LegendNames[ a ] + ".png", a + pageOffset, chart );
					chart.Filenames.Add( cf );
					}
				}

			#endregion
			}
		}
	}
