/*
 * Acts as a single facade through which the rest of the app opens, closes and queries its forms:
 * context options, search results, plate browser, flight plan, license, data updates, message
 * boxes and more. It also moves work onto the Android UI thread and drives remote map scrolling.
 * Initialize must run after Constants.Initialize and creates the one Instance; until then, the
 * static InvokeFromUI helpers do nothing. Shared state includes the last requested visibility
 * flags, which let delayed show requests be dropped, the re-entry flags for update selection and
 * license prompts, and a locked list of sequence numbers that tracks actions posted to the UI
 * thread. ShowDisclaimer marks the UI as initialized and fires the startup callbacks.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Collections.Generic;
using lorriRo.Adsb;
using lorriRo.Adsb.Messages;
using lorriRo.Alerting;
using lorriRo.Application;
using lorriRo.Data;
using lorriRo.Forms;
using lorriRo.Controls;
using lorriRo.Licensing;
using lorriRo.MapControls;
using lorriRo.MapLayers;
using lorriRo.Updating;
using lorriRo.SerialDevices;
using MessageBox = lorriRo.Forms.MessageBox;

namespace lorriRo
{
	/// <summary>
	/// Singleton reached through Instance. Most members forward to a static form class, adding
	/// guards for null instances, deferral to a later tick or paint, and re-entry checks.
	/// </summary>
	class UI
	{
		public const int SimulatedInternetLagMsec = 0;
		public static bool HasUserAcceptedDisclaimer { get; set; }
		public static bool IsUIInitialized { get; set; }
		/// <summary>
		/// ShowOrientationChangedBox stops showing its form once this reaches 7. Nothing in this
		/// class increments it.
		/// </summary>
		public static int OrientationChangeCount;
		public static bool DontShowContextOptionsOnCloseAirportInfo;

		/// <summary>
		/// ShowDisclaimer captures this event, clears it, and then invokes the captured handlers. A
		/// handler therefore runs at most once for each subscription.
		/// </summary>
		public static event Action OnUIInitialized;

		/// <summary>
		/// Set before the preload work starts, so a preload that throws is still treated as done
		/// and is not retried.
		/// </summary>
		private bool _areResourcesLoaded;
		public static bool IsInternetEnabled = true;

		public int EarliestRenderCountToHighlightSearchResult;

		public static UI Instance { get; protected set; }

		/// <summary>
		/// Idempotent. A second call keeps the existing Instance. It throws when Constants has not
		/// been initialized, because the forms opened later read values from Constants.
		/// </summary>
		public static void Initialize()
		{
			if (!Constants.WasInitialized)
			{
				throw new Exception("Constants.Initialize() was not called by launcher!");
			}

			if (Instance == null)
			{
				Instance = new UI();
			}			
		}

		//=================================================================================
		// AppForm life cycle.
		//=================================================================================

		//=================================================================================
		public void OnStartup()
		{
		}

		//=================================================================================

		//=================================================================================
		public void PreloadResources()
		{
			// Later calls return at once, so the preload runs at most once for each UI instance.
			if (_areResourcesLoaded)
			{
				return;
			}

			// The flag is set before the try, so an exception inside _PreloadResources is only
			// logged and the work is never attempted again.
			_areResourcesLoaded = true;
			// Exceptions are swallowed after logging. The completion log line in finally is
			// written whether or not the preload succeeded.
			try
			{
				Log.Info("PRELOAD RESOURCES, Begins....................................");
				_PreloadResources();
			}
			catch (Exception ex)
			{
				Log.Error("PreloadResources.Exception: {0}", ex);
			}
			finally
			{
				Log.Info("PRELOAD RESOURCES, Completed....................................");
			}
		}

		//=================================================================================
		private void _PreloadResources()
		{
			// To preload images used in ContextOptionsForm.
			ContextOptionsForm.PreloadImages();
			// Each call in this method warms a subsystem by running a throwaway query or creating
			// an object once. The returned values (junk, mw, tr, dis and the others) are never
			// read afterwards.
			MapPictureBox.PreloadClickImages();

			// To preload NavDB.
			NavDB.Find.ObjectsByLocation(AircraftState.Current.Location, new PixelCount(1), 6, true, true, true,true);

			// To preload instruments.
			InstrumentControl.CreateByType(InstrumentType.Speed);


			// To preload MarkerLayer.
			var junk = CustomLocation.Controller.Instance;
			// The same out variable receives the distance from both the marker lookup and the
			// nearby-traffic lookup. Neither value is used.
			PixelCount dis;
			var mw = MarkerLayer.Instance.FindNearestMarker(Coordinate.Reference.DefaultLocation, PixelCount.Standard, out dis);
			TrafficReport tr;
			ContextOptionsForm.FindNearbyTraffic(new Point(200, 200), out tr, out dis);
			// Builds a weather search at a fixed coordinate and asks for its closest report
			// distance. The result is discarded.
			var junk2 = new Weather.SearchResults(Coordinate.FromDegrees(30, -30));
			junk2.ClosestReportDistance();

			// Preload SearchResult.AirportInfo (which reads in Aptnav.eda, which is EXPENSIVE).
			var ah = Airport.Header.Null;
			// GetOrCreate takes both the Null airport header and the new AirportInfo by ref, so
			// either may be replaced by the call.
			var junk4 = new SearchResultsView.AirportInfo();
			SearchResultsView.AirportInfo.GetOrCreate(ref ah, ref junk4);
			// Clears any row selection after the warm-up, so the first real search starts with no
			// selected row.
			SearchResultsView.ResultRow.SelectedRow = null;
		}



		//=================================================================================
		// Message Boxes
		//=================================================================================
		//=================================================================================
		public string GetKeyboardNumericInput(IForm parentForm, string caption,
			string doneBtnText, string defaultValue,
			bool allowDecimal, bool allowNegative,
			int minDigits, int maxDigits, bool isOctal)
		{
			
				// Passes the arguments straight to KeyboardNumericForm and returns its string
				// unchanged. Validation of digit counts, sign, decimal point and octal input
				// happens in that form.
				var result = KeyboardNumericForm.GetInput(parentForm, caption, doneBtnText, defaultValue,
					allowDecimal, allowNegative, minDigits, maxDigits, isOctal);

		
			return(result);

		}

		//=================================================================================
		/// <summary>
		/// Text typed on the keyboard form. twoLines gives a text box that takes more than one
		/// line.
		/// </summary>
		public string GetKeyboardStringInput(IForm parentForm, string caption,
			string doneBtnText, string defaultValue, int minLength, int maxLength, bool isAllCaps = false, bool twoLines = false)
		{
			
				var wasCancelled = false;
				string ret = null;
					// KeyboardForm.GetInput takes minLength, then isAllCaps, then maxLength, which
					// is a different order from this method's parameters. twoLines chooses
					// MultiLineText mode instead of Normal.
					var kb = KeyboardForm.GetInput(parentForm, caption, doneBtnText, defaultValue, minLength, isAllCaps, maxLength,
							twoLines ? KeyboardMode.MultiLineText : KeyboardMode.Normal, out wasCancelled);
					ret = kb;
			
			return ret;
		}

		//=================================================================================

		public bool IsTafForecastMode
		{
			// True while TAFs are shown on the weather layer or while the TAF forecast form is
			// visible.
			get { return Weather.AreTAFsShown || (TafForcastForm.Instance != null && TafForcastForm.Instance.Visible); }
			set
			{
				// The setter acts only when the value changes. Setting true opens the TAF form.
				// Setting false closes the form only if it is visible and does not touch
				// Weather.AreTAFsShown, so the getter can still read true afterwards.
				if (IsTafForecastMode != value)
				{
					if (value)
					{
						TafForcastForm.ShowForm();
					}
					else if (TafForcastForm.Instance != null && TafForcastForm.Instance.Visible)
					{
						TafForcastForm.Instance.Close();
					}
				}
			}
		}

		//=================================================================================
		public bool IsSettingAltitudeMapMode { get { return SetFlightPlanAltitudesForm.ActiveInstance != null; } }

		/// <summary>
		/// The focus waypoint becomes the route's selected waypoint even when it is null. The
		/// altitude form is then anchored at the first available of these locations: the focus
		/// waypoint, the waypoint closest to the last mouse-down, or the closest point on the
		/// route.
		/// </summary>
		public void SetAltitudesOnMap(bool showFlightPlanOnClosed, Waypoint focusWaypoint)
		{
			CurrentState.FlightPlan.Route.SelectedWaypoint = focusWaypoint;

			var wp = focusWaypoint ?? AviationMap.Instance.MouseDownClosestWaypoint;
			var clickLoc = wp != null ? wp.Location : AviationMap.Instance.MouseDownClosestPointOnRoute;
			SetFlightPlanAltitudesForm.Show(CurrentState.AppForm, showFlightPlanOnClosed, clickLoc);
		}

		//=================================================================================
		public int ScreenBrightness
		{
			// Screen brightness is stored on AppForm; this property only forwards to it.
			get { return AppForm.Instance.ScreenBrightness; }
			set { AppForm.Instance.ScreenBrightness = value; }
		}

		//=================================================================================
		public void ShowScreenBrightnessForm()
		{
			ScreenBrightnessForm.ShowForm();
		}

		//=================================================================================
		public void ShowContextOptions(Coordinate location, object focusItem, bool isOnRouteLine)
		{
			// Overload chain that ends in the five-argument version with allowSearch and
			// isMapClick set to false.
			ShowContextOptions(location, focusItem, isOnRouteLine, false);
		}

		//=================================================================================
		public void ShowContextOptions(Coordinate coord, object focusItem, bool isOnRouteLine, bool allowSearch)
		{
			ShowContextOptions(coord, focusItem, isOnRouteLine, allowSearch, false);
		}
		
		//=================================================================================
		public void ShowContextOptions(Coordinate coord, object focusItem, bool isOnRouteLine = false, bool allowSearch = false,
			bool isMapClick = false)
		{
			// Preview map mode ignores context option requests entirely.
			if (AviationMap.Instance.MapModeType == AviationMap.ModeType.Preview)
			{
				return;
			}

			// When EnsureNormalMapMode returns true, the request is logged as deferred. It is
			// replayed with the same five arguments after the next paint, which runs these checks
			// again.
			if (AviationMap.Instance.EnsureNormalMapMode(false))
			{
				Log.Info("ShowContextOption-Deferred: {0}, {1}, {2}, {3}", coord, focusItem, isOnRouteLine, allowSearch);
				AviationMap.Instance.ExecuteAfterNextPaint(() => ShowContextOptions(coord, focusItem, isOnRouteLine, allowSearch, isMapClick));
				return;
			}

			// With allowSearch set, an open search results view takes precedence and is re-queried
			// at the coordinate. Otherwise an active destinations form picks the label under the
			// current mouse position, not under coord. Either branch returns without opening
			// context options, even when no label is found.
			if (allowSearch)
			{
				if (SearchResultsView.Instance != null)
				{
					Log.Info("SearchNearby: {0}", coord);
					SearchResultsView.Instance.QueryNewCoordinate(coord);
					return;
				}

				if (DestinationsForm.ActiveInstance != null)
				{
					Log.Info("SearchForDest: {0}", coord);
					var dest = Destination.FindDestinationLabelUnderScreenPos(Platform.Instance.MousePosition);
					if (dest != null)
					{
						Destination.OnDestinationSelectedOnMap(dest);
					}
					return;
				}
			}

			Log.Info("ShowContextOption: {0}, {1}, {2}, {3}", coord, focusItem, isOnRouteLine, allowSearch);
			// Centers the map on the coordinate at the current zoom level before the context
			// options form is opened there.
			AviationMap.Instance.ShowOnMap(coord, AviationMap.Instance.ZoomLevel, 0, 99, true, false);
			ContextOptionsForm.ShowForm(coord, focusItem, isOnRouteLine, isMapClick);
		}

		//=================================================================================
		public bool HideContextOptions()
		{
			// Returns whatever ContextOptionsForm.HideForm reports.
			return ContextOptionsForm.HideForm();
		}

		//=================================================================================
		public bool AreContextOptionsShowing { get { return ContextOptionsForm.Instance != null; } }

		/// <summary>
		/// The most recently requested visibility. A delayed show callback compares its own request
		/// against this value, so a later call within the delay cancels the pending show.
		/// </summary>
		private bool _lastSetContextOptionsVisible;
		
		//=================================================================================
		public void SetContextOptionsVisible(bool isVisible)
		{
			// Nothing to do when the context options form does not exist.
			var instance = ContextOptionsForm.Instance;
			if (instance == null)
			{
				return;
			}

			// Recorded before the equality check, so even a request that changes nothing replaces
			// the earlier intent.
			_lastSetContextOptionsVisible = isVisible;
			if (instance.IsDialogVisible == isVisible)
			{
				return;
			}

			// Showing is delayed 120 ms and then moved to the UI thread. For example, a call with
			// true followed by a call with false 50 ms later leaves the field false, so the
			// callback sees true != false and does not show. A hide request for a visible form
			// only records the intent; the bounds check below acts only on show requests.
			if (!instance.IsDialogVisible)
			{
				Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(120), () =>
				{
					InvokeFromUI("ShowQuickView", () =>
					{
						if (ContextOptionsForm.Instance != null)
						{
							if (isVisible == _lastSetContextOptionsVisible)
							{
								ContextOptionsForm.Instance.IsDialogVisible = true;
							}
						}
					});
				});
			}

			// The extended bounding rectangle of the map, used to test whether the form's point
			// and the highlight circle are on screen.
			var extnt = AviationMap.Instance._map.MapInfo.ExtendedGeoMbr;

			// If selected context quickview off map + no flightplan wpt selected.
			var quickViewOffMap = !extnt.ContainsCoord(instance.Coordinate);
			var highlightOffMap = !extnt.ContainsCoord(instance.Highlighter.LastCircleCenter);
			// When a show is requested but both the form's coordinate and the highlight circle
			// center lie outside the extended map bounds, and no flight plan waypoint is selected,
			// the form is closed instead. The pending delayed show re-checks
			// ContextOptionsForm.Instance before it acts.
			if (isVisible && quickViewOffMap && highlightOffMap && CurrentState.FlightPlan.Route.SelectedWaypoint == null)
			{
				HideContextOptions();
			}
		}

		/// <summary>
		/// Latest requested visibility of the search results view, read by the delayed show
		/// callback in the same way as the context options flag.
		/// </summary>
		private bool _lastSetSearchResultsVisible;
		
		//=================================================================================
		public void SetSearchResultsVisible(bool isVisible)
		{
			// Nothing to do when the search results view does not exist.
			var instance = SearchResultsView.Instance;
			if (instance == null)
			{
				return;
			}

			_lastSetSearchResultsVisible = isVisible;
			if (instance.IsDialogVisible == isVisible)
			{
				return;
			}
			
			// Hiding is not delayed; it is only moved to the UI thread. Showing waits 120 ms and
			// is dropped if a different visibility was requested in the meantime, so a quick hide
			// and re-show cycle does not flicker the view.
			if (!isVisible)
			{
				InvokeFromUI("HideSearchResultsView", () =>
				{
					if (SearchResultsView.Instance != null)
					{
						SearchResultsView.Instance.IsDialogVisible = false;
					}
				});
				return;
			}

			Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(120), () =>
			{
				InvokeFromUI("ShowSearchResultsView", () =>
				{
					if (SearchResultsView.Instance != null)
					{
						if (isVisible == _lastSetSearchResultsVisible)
						{
							SearchResultsView.Instance.IsDialogVisible = true;
						}
					}
				});
			});
		}

		//=================================================================================
		public void ShowWhatsNewForm(bool isNewVersion, string version, string versionText)
		{
			// The What's New form is never shown in 3D HUD mode.
			if (Constants.Is3dHudMode)
			{
				return;
			}

			// If another modal form is open, the same request is retried every 3 seconds with the
			// captured arguments, until no modal form is open.
			if (iForm.CurrentModalForm == null)
			{
				var form = new WhatsNewForm(isNewVersion, version, versionText);
				form.ShowDialog();
			}
			else
			{
				Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(3),
					() => ShowWhatsNewForm(isNewVersion, version, versionText));
			}
		}

		/// <summary>
		/// NOTE: Only if PlateOverviewForm still exists...
		/// </summary>
		public bool IsPlateOverviewFormShowing { get { return PlateOverviewForm.ActiveInstance != null && PlateOverviewForm.ActiveInstance.Visible; } }

		//=================================================================================
		public void ShowPlateOverviewForm()
		{
			// Any existing overview form is closed before GetOrCreate, so the dialog is shown
			// afresh.
			if (PlateOverviewForm.ActiveInstance != null)
			{
				PlateOverviewForm.ActiveInstance.Close();
			}

			var form = PlateOverviewForm.GetOrCreate(CurrentState.AppForm);
			form.ShowDialog();
		}

		//=================================================================================
		/// <summary>
		/// Show the Plate Browser without a specific waypoint we sprung from (e.g. we clicked on an airport directly on the map).
		/// </summary>
		public void ShowPlateBrowser(Airport.Header airport, Charts.Type chartType, Charts.FileSet chart, bool autoLoadDefault = false,
			bool returnToPlatesOverview = false)
		{
			// Forwards with a null waypoint; the rest of the logic lives in the six-argument
			// overload.
			this.ShowPlateBrowser(airport, null, chartType, chart, autoLoadDefault, returnToPlatesOverview);
		}

		//=================================================================================
		/// <summary>
		/// Show the Plate Browser, implicitly associated with the specific sanctioned waypoint the pilot is referencing (e.g. NNNNN).
		/// </summary>
		public void ShowPlateBrowser(Airport.Header airport, Waypoint aptWP, Charts.Type chartType, Charts.FileSet chart,
			bool autoLoadDefault, bool returnToPlatesOverview)
		{

			// A chart can load only for an airport already in the flight plan. The user is asked
			// whether to fly Direct To the airport; any answer other than Yes returns without
			// opening the browser.
			if (CurrentState.FlightPlan.FindAirportWaypoint(airport.AirportCode.ToString()) == null)
			{
				iMessageBox.HighlightButtonIndex = 2;
				var promptResult = iMessageBox.ShowModal(null,
					"To load an IFR '" + chartType.ToString() +
					"', you must first add its airport to your flight plan.\n\nWould you like to Fly Direct to airport '" +
					airport.AirportCode + "' and load " + chartType.ToString() + " '" + chart.NiceName +
					"' to your Flight plan?", "Fly Direct to '" + airport.AirportCode + "'", iMessageBox.Buttons.YesNo,
					"Direct To\n'" + airport.AirportCode + "'", "Cancel");

				if (promptResult != iDialogResult.Yes)
				{
					return;
				}
				// Direct To takes an identifier built as "AA:" plus the airport code. The map is
				// then centered on the direct-to point and ownship using the airport location.
				FlightPlan.ExecuteDirectTo("AA:" + airport.AirportCode);
				FlightPlan._CenterDirectToPointAndOwnship(airport.Location);
			}

			// EFIS is made inactive before the plate browser opens.
			EFIS.Instance.EnsureNotActive();

			BrowsePlatesForm.ShowForm(airport, aptWP, chartType, chart, autoLoadDefault, returnToPlatesOverview);
		}

		//=================================================================================
		public void HidePlateBrowser(bool cancelReturnToOverview)
		{
			// The flag is passed straight through to BrowsePlatesForm.HideForm.
			BrowsePlatesForm.HideForm(cancelReturnToOverview);
		}

		//=================================================================================
		public bool IsPlateBrowserShowing { get { return BrowsePlatesForm.IsInitializingNow || (BrowsePlatesForm.Instance != null && BrowsePlatesForm.Instance.Visible); } }

		//=================================================================================
		public void RefreshPlateBrowser()
		{
			BrowsePlatesForm.RefreshView();
		}

		//=================================================================================
		public bool IsWaypointPartOfSelectedProcedurePath(Waypoint wp)
		{
			// Returns false when no plate browser instance exists.
			if (BrowsePlatesForm.Instance != null)
			{
				return BrowsePlatesForm.Instance.IsWaypointPartOfSelectedProcedurePath(wp);
			}
			return false;
		}

		//=================================================================================
		public void ShowMapModeForm()
		{
			// Context options are hidden first, so they do not stay on top of the map mode form.
			Instance.HideContextOptions();
			ConfigureMapModeForm.ShowForm();
		}

		//=================================================================================
		public void HideOpacityForm(IHasOpacity opacitySetter)
		{
			SetOpacityForm.HideForm(opacitySetter);
		}

		//=================================================================================
		public void ShowOpacityForm(IHasOpacity opacitySetter)
		{
			// A null opacity setter is ignored and no form opens.
			if (opacitySetter == null)
			{
				return;
			}

			SetOpacityForm.ShowForm(opacitySetter);
		}

		//=================================================================================
		public bool IsOpacityFormShowing
		{
			get
			{
				// A form counts as showing only when it exists, is visible and has not been
				// disposed.
				return (SetOpacityForm.Instance != null && SetOpacityForm.Instance.Visible &&
						!SetOpacityForm.Instance.IsDisposed);
			}
		}

		//=================================================================================
		public IForm CurrentModalForm { get { return iForm.CurrentModalForm; } }
		/// <summary>
		/// The close is deferred to the next tick. The form captured now is the one closed, even if
		/// a different modal form is current by then.
		/// </summary>
		public void CloseCurrentModalForm()
		{
			var cur = iForm.CurrentModalForm;
			if (cur != null)
			{
				Platform.Instance.ExecuteOnNextTick(cur.Close);
			}
		}


		//=================================================================================
		// Anything that touches the outside world should go in App.
		//=================================================================================
		//=================================================================================
		private void _CopyFile(string srcPath, string destPath)
		{
			// The destination is deleted first because File.Copy without overwrite throws if the
			// file exists. Any failure is logged and not rethrown.
			try
			{
				Utilities.Paths.TryDeleteFile(destPath);
				System.IO.File.Copy(srcPath, destPath);
			}
			catch (Exception ex)
			{
				Log.Error("CopyFile() - failed: {0} => {1}, {2}", srcPath, destPath, ex);
			}
		}

		//=================================================================================
		public void SendBugReport(string reason)
		{
			// ADSB logging state is captured up front. Logging is switched off before the report
			// is sent and switched back on afterwards only if it was enabled here.
			var logEnabled = CurrentState.Settings.EnableAdsbLogging;

			try
			{
				Log.Warn("############# SEND BUG REPORT ##################");

				var settings = CurrentState.Settings;
				// Records the connected ADSB type, or the literal "NO ADSB" when no device is
				// active.
				var adsbInfo = AdsbDevice.ActiveInstance != null
					? AdsbDevice.ActiveInstance.ConnectedAdsbType.ToString()
					: "NO ADSB";

				Log.Info("ADSB: {0}, {1}", CurrentState.Settings.SelectedWifiDevice, adsbInfo);
				// Settings snapshot lines. The short labels before each colon name the following
				// values in the same order.
				Log.Info("AT/ShowD/FSD/FSP: {0}, {1}, {2}, {3}", settings.AutoDisplayAirportsWhenOnGround,
					settings.DefaultToShowAptDiagrams, settings.DefaultDiagramsToFullscreenMode,
					settings.DefaultPlatesToFullscreenMode);
				Log.Info("Alerts C/T/A/D/Any: {0}, {1}, {2}, {3}, {4}", settings.CollisionAlertPopupsEnabled,
					settings.TrafficAlertPopupsEnabled, settings.TrafficMapAltitudeThreshold,
					settings.TrafficMapDistanceThreshold, settings.ConsiderAnyAirportForAirportZone);
				Log.Info("Layers1 Wx/Fx/Pl/Trf: {0}, {1}, {2}, {3}", settings.ShowWeatherOnMap, settings.ShowFixesOnMap,
					settings.ShowPlatesOnMap, settings.ShowTrafficOnMap);
				Log.Info("Layers2 Nx/Ob/Fuel/Trn: {0}, {1}, {2}, {3}", settings.ShowNexradOnMap,
					settings.ShowObstructionsOnMap, settings.ShowFuelPricesOnMap, settings.ShowTerrainOnMap);

				var ps = CurrentState.PersistentState;
				Log.Info("Mode/Loc/Zoom: {0}, {1}, {2}", ps.CurrentMapModeType, ps.CurrentLocation, ps.ZoomLevel);

				var plan = CurrentState.FlightPlan;
				var pd = plan.PlatesData;
				var endl = Environment.NewLine;
				// Builds a flight plan block for the log. With empty plates data the block holds
				// "<PlatesData />", then Data from ToSaveString(false), then a Name of "User
				// Debug", each on its own line.
				var pds = endl + (!string.IsNullOrEmpty(pd)
					             ? "  <PlatesData>" + pd + "</PlatesData>"
					             : "  <PlatesData />") +
				          endl + "  <Data>" + plan.ToSaveString(false) + "</Data>" + endl + "  <Name>User Debug</Name>";

				Log.Info("FlightPlan: {0}", pds);

				if (WeatherInfoDisplay.LastShownMetar != null)
				{
					Log.Info("Last Metar: " + WeatherInfoDisplay.LastShownMetar);
				}

				if (WeatherInfoDisplay.LastShownTAF != null)
				{
					Log.Info("Last TAF: " + WeatherInfoDisplay.LastShownTAF);
				}

				// Copies the settings file and the application state file into the log folder as
				// Settings.xml and appState.xml.
				_CopyFile(Settings.FilePath, Log.LogFolderPath + "Settings.xml");
				_CopyFile(Constants.UserDir + "ApplicationState.xml", Log.LogFolderPath + "appState.xml");

				AdsbDevice.ToggleAdsbLogging(false);
			}
			catch (Exception ex)
			{
				Log.Error("SendBugReport() - exception: {0}", ex);
			}

			// Runs outside the try, so the report is still sent when gathering the diagnostics
			// threw.
			BugReporter.SendBugReport(true, reason);

			if (logEnabled)
			{
				AdsbDevice.ToggleAdsbLogging(true);
			}
		}


		//=================================================================================
		public string SelectLogFileForBugReport(string defaultFile)
		{
			// Returns null when the dialog is cancelled or nothing is selected. A selected item
			// whose value is not a string also yields null.
			var dlg = new SelectAppLogsForm(null, defaultFile);
			if (dlg.ShowDialog() == iDialogResult.Cancel || dlg.SelectedItem == null)
			{
				return null;
			}
			return dlg.SelectedItem.Item as string;
		}

		//=================================================================================
		public void SendDeepLink(string url, Action<bool> resultAction = null)
		{
			// Both the deep link and the website calls go through _StartIntentWithURL, which opens
			// the URL with an Android view intent.
			_StartIntentWithURL(url);
		}

		//=================================================================================
		public void LaunchWebsite(string url)
		{
			_StartIntentWithURL(url);
		}

		//=================================================================================
		private void _StartIntentWithURL (string url)
		{
			try
			{
				// Builds an ACTION_VIEW intent for the parsed URI. No activity is started when
				// Instance is null.
				var uri = Android.Net.Uri.Parse(url);
				var intent = new Android.Content.Intent(Android.Content.Intent.ActionView, uri);
				// StartActivity runs through InvokeFromUI. Exceptions raised there are caught
				// inside the invoke path; this catch covers URI parsing and intent creation.
				if (Instance != null)
				{
					// Must do this on UI thread due to MainActivity's ActiveContext being weird.
					InvokeFromUI("LaunchWebsite", () =>
					{
						// NOTE: Context is initialised in the override of the MainActivity.OnCreate method
						((Android.Content.Context)CurrentState.App.MainContext).StartActivity(intent);
					});
				}
			}
			catch (Exception ex)
			{
				Log.Error("_StartIntentWithURL() - failed with exception: {0}", ex);
			}
		}

		//=================================================================================
		public void RefreshAviationMap()
		{
			AppForm.Instance.Refresh();
		}

		//=================================================================================
		public void AlertsForm_Initialize()
		{
			AlertsForm.Initialize();
		}

		//=================================================================================
		public void ShowLicenseDebugForm()
		{
		}

		//=================================================================================
		public void ShowNewUserEmailForm()
		{
			NewUserEmailForm.Show();
		}

		//=================================================================================
		public void ShowLicenseForm()
		{
			// Forwards with forced set to false.
			ShowLicenseForm(false);
		}

		//=================================================================================
		public void ShowLicenseForm(bool forced)
		{
			// Synchronize upon first attempt to show license.
			if (! Time.TrySynchOnlineUtcTime(2))
			{
				// When the online UTC time cannot be synchronized, a "Server Unreachable" box is
				// queued for the next tick and no license form opens.
				Platform.Instance.ExecuteOnNextTick(
					() =>
					{
						iMessageBox.ShowModal(null,
							"iFly EFB cannot show you your Account Information, since it cannot currently connect to Server.\n\nPlease check your Wifi and/or internet connection."
							, "Server Unreachable");
					});
				return;
			}

			iForm form = null;

			// Any pending purchase log is uploaded before the login attempt.
			PurchaseLog.EnsurePendingLogUploaded();

			bool networkError;
			License.Instance.AttemptLogin(true,out networkError);

			// && binds tighter than ||, so account information opens on a valid login, or when a
			// paid subscription is known but the login failed with a network error.
			if (License.Instance.IsValidLogIn || License.Instance.PaidSubscription != null && networkError)
			{
				// Launch in their account information.
				if (DeviceInfo.IsSoftwareUpdateRequired)
				{
					iMessageBox.ShowModal(null,
						"The iFly software installed on your device is out-of-date (Version: " +
						Constants.SoftwareVersion + ").  Before continuing, you must first get the latest iFly software update for this device.",
						"Software Update Required", iMessageBox.Buttons.OK);
					return;
				}
				form = AccountInformationForm.Create();
			}
			else
			{
				try
				{
					// Launch in login/register/paypal purchase, determined interactively with the user.
					IsPromptingUserToRegister = true;
					BaseLicenseForm.IsRegisteringNew = false;
					// Only when a purchase is needed is the user asked: Register (Yes) sets
					// IsRegisteringNew, and Login leaves it false. Otherwise the login form is
					// used.
					if (License.Instance.NeedsToPurchase)
					{
						BaseLicenseForm.IsRegisteringNew =
							iMessageBox.ShowModal(null,
								"After the trial subscription expires, iFly requires you to purchase a subscription.  This device is not yet registered to an iFly subscription, and so will become unusable after the Trial expires.\n\nIf you already have an iFly account, tap 'Login' to associate this device with your iFly online account.  Otherwise tap 'Register' to create a new iFly account."
								, "Login or Register?", iMessageBox.Buttons.YesNo, "Register", "Login") == iDialogResult.Yes;
					}

					// If a license form is already the active form, no second one is opened.
					if (iForm.CurrentActiveForm is BaseLicenseForm)
					{
						return;
					}

					if (BaseLicenseForm.IsRegisteringNew)
					{
						form = AccountRegistrationForm.Create();
					}
					else
					{
						form = LicenseLoginForm.Create();
					}
				}
				finally
				{
					IsPromptingUserToRegister = false;
				}
			}

			// form stays null when a branch returned early without creating one.
			if (form != null)
			{
				form.ShowDialog();
			}
		}

		/// <summary>
		/// Both flags are public. IsSelectingUpdates blocks re-entry into SelectUpdates while an
		/// update selection is in progress.
		/// </summary>
		public bool IsPromptingUserToRegister;
		public bool IsSelectingUpdates;

		//=================================================================================
		public void ShowDebugForm()
		{
			var frm = new DebugForm(null);
			frm.Show();

		}

		
		//=================================================================================
		private bool _CheckLicensing()
		{
			// Runs the license check, then reports whether the license is valid for this device.
			License.CheckLicensing();
			return License.Instance.IsValidForThisDevice;
		}

		//=================================================================================
		public bool SelectUpdates()
		{
			// Rejects re-entry while a selection is running or the data update form already
			// exists.
			if (IsSelectingUpdates || DataUpdateForm.Instance != null)
			{
				return false;
			}

			var sender = "SelectUpdates";
			try
			{

				// Map rendering is stopped for the whole selection and restarted in finally, even
				// when _SelectUpdates throws or returns early. The same sender string is used for
				// both calls.
				AviationMap.Instance.StopRendering(sender, sender);
				return _SelectUpdates();
			}
			finally
			{
				AviationMap.Instance.StartRendering(sender, sender);
			}
		}

		//=================================================================================
		private bool _SelectUpdates()
		{
			// Reset to Time.Zero on every attempt, including attempts that are deferred below.
			Manifest.EarliestTimeToSetServerPath = Time.Zero;
			// With connection issues or an open modal form, SelectUpdates is retried after 2
			// seconds and false is returned now. The retry passes through the same re-entry guard.
			if (CurrentState.App.IsHavingConnectionIssues || iForm.ActiveModalForm != null)
			{
				Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), () => SelectUpdates());
				return false;
			}

			Manifest.RetryInternetConnection(null);


			try
			{
				// Waits while preview files are being moved, polling every 250 ms, which is about
				// 8 polls in the 2-second window. After that it shows a try-again message and
				// returns false.
				IsSelectingUpdates = true;
				var abortTimer = Time.ApplicationTime + Time.FromSeconds(2);
				while (Manifest.IsMovingPreviewFiles)
				{
					if (Time.ApplicationTime > abortTimer)
					{
						iMessageBox.Show(null, "iFly is activating data for the next cycle.  Please try again in one minute.",
							"Activating Data, Try Again...", iMessageBox.Buttons.OK);
						return false;
					}
					Utilities.ThreadSleep(250);
				}
				// The result of the time sync is not checked; the flow continues either way.
				Time.TrySynchOnlineUtcTime(2);

				License.CheckLicensing();
				// Returns false while a license is still being obtained.
				if (License.IsAttemptingToObtainLicense)
				{
					return false;
				}

				var user = License.Instance.User;
				// A user who is not logged in is logged in again with the stored email, encrypted
				// password and security token before updates are offered.
				if (!user.IsLoggedIn)
				{
					var result = Server.UserLogin(user.Email, user.EncryptedPassword, user.SecurityToken);
					if (!result.WasLoginSuccessful)
					{
						// Communication failure: the message shows only once the UI is
						// initialized. If the map has never rendered GIS data, the user is offered
						// a bug report and then the app exits after a delay of 1 second, or 15
						// seconds when a report was sent.
						if (result.DidCommuincationsFail)
						{
							if (CurrentState.IsUIInitialized)
							{
								iMessageBox.ShowModal(null,
									"Server appears to be unreachable at this time.  Please check your WiFi and internet connections.  If this problem persists, please contact us.",
								   "Server Unreachable", iMessageBox.Buttons.OK);

								if (AviationMap.Instance.RenderGisMapCount <= 0)
								{
									iMessageBox.HighlightConfirmButton();
									var ans = iMessageBox.ShowModal(null,
										"Would you like to submit a bug report to MelleNor?",
										"Submit Bug Report?", iMessageBox.Buttons.YesNo);
									int delay = 1;
									if (ans == iDialogResult.Yes)
									{
										Instance.SendBugReport("Server Comm Failed");
										delay = 1 + 14;
									}

									Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(delay), () =>
									{
										iMessageBox.ShowModal(null, "iFly EFB is missing required data, and cannot run until this data is downloaded.  Please make sure to establish an internet connection, and restart iFly EFB to download this required data.", "Required Data Missing", iMessageBox.Buttons.OK);
										Platform.Instance.ExitApplication();
									});
								}
							}
							return false;
						}

						// A failed login for a user known to the server ends the selection. An
						// anonymous user is cleared and saved; a named user gets the license form
						// on the next map tick. A failed login for a user not on the server
						// continues to the update steps.
						if (user.ExistsOnServer)
						{
							if (user.IsAnonymous)
							{
								iMessageBox.ShowModal(null,
									"Your device was unable to authenticate with the Server.  If this problem persists, please call our support desk.",
									"Server Authentication Failed",
									iMessageBox.Buttons.OK);
								License.Instance.User = null;
								License.Instance.SaveOnDevice();
							}
							else
							{
								iMessageBox.ShowModal(null,
									"Your User Account was unable to authenticate with the Server.  You will be given the chance now to re-authenticate your account by entering your email and password.\n\nIf this problem persists, please call our support desk.",
									"Server Authentication Failed", iMessageBox.Buttons.OK);
								CurrentState.AviationMap.ExecuteOnNextTick(ShowLicenseForm);

							}
							return false;
						}
					}
					else
					{
						// A successful login replaces the stored user with the returned account
						// and saves it on the device.
						License.Instance.User = result.Account;
						License.Instance.SaveOnDevice();
					}
				}

				// Any demo mode is ended and the flight phase manager is reset before data is
				// updated.
				if (DemoController.DemoMode != DemoController.DemoModeEnum.off)
				{
					FlightPhaseManager.Instance.Reset();
					DemoController.TerminateDemoMode();
				}

				// Reports the total count of corrupted files. The example name comes from the
				// resource list when it is non-empty, otherwise from the other list; the count
				// check guarantees that index 0 exists.
				if (FileResource.CorruptedResourceFiles.Count > 0 || FileResource.OtherCorruptedDataFiles.Count > 0)
				{
					var corruptedFileCount = FileResource.CorruptedResourceFiles.Count +
											 FileResource.OtherCorruptedDataFiles.Count;

					string fileName = FileResource.CorruptedResourceFiles.Count > 0 ? FileResource.CorruptedResourceFiles[0] : FileResource.OtherCorruptedDataFiles[0];

					iMessageBox.ShowModal(null,
						"iFly has encountered '" + corruptedFileCount +
						"' corrupted resource file(s).  This should be corrected for you automatically during the next download process.\n\n(e.g. " + fileName + ")", "Corrupted Files Detected",
						iMessageBox.Buttons.OK);
				}

				// Chart and procedure caches are emptied before the update, so nothing cached from
				// the old data is served afterwards.
				Charts.AirportCharts.AptChartsCache.Clear();
				Charts.AirportCharts.UncachedAirportResults.Clear();
				ArincDB.ProcedureCache.Clear();
				ArincDB.ProcIndexCache.Clear();

				// When DriveSync.SelectSync returns true, the data update form is not shown and
				// false is returned.
				if (DriveSync.SelectSync())
				{
					return false;
				}

				// Returns false only when the update dialog is cancelled; any other dialog result
				// counts as true.
				var form = DataUpdateForm.GetOrCreate(CurrentState.AppForm);
				var dialogResult = ((IForm)form).ShowDialog();
				if (dialogResult == iDialogResult.Cancel)
				{
					return false;
				}
				return true;
			}
			finally
			{
				// Cleared in finally, so an exception or early return never leaves selection
				// blocked.
				IsSelectingUpdates = false;
			}
		}

	
		public AviationMapControl AviationMapPresentation_Create(IForm parent, AviationMap controller)
		{
			return new AviationMapControl(parent, controller);
		}



		public void ConnectedDeviceController_ResetSerialPorts()
		{
		}

		public IAirspaceCheckForm AirspaceCheck_Create(IForm parent)
		{
			return new AirspaceCheckForm(parent);
		}

		public bool IsFlightPlanFormShown
		{
			get { return FlightPlanForm.ActiveInstance != null && FlightPlanForm.ActiveInstance.Visible; }
		}

		public void RefreshFlightPlanForm()
		{
			// Refreshes only an existing flight plan form; otherwise nothing happens.
			if (FlightPlanForm.ActiveInstance != null)
			{
				FlightPlanForm.ActiveInstance._OnPlanChanged("RefreshFlightPlanForm");
			}
		}

		public void ShowFlightPlanForm(bool wasManuallySelected = false)
		{
			// Calls from other threads are re-posted to the next tick with the same argument.
			if (!CurrentState.IsMainThread)
			{
				Platform.Instance.ExecuteOnNextTick(() => ShowFlightPlanForm(wasManuallySelected));
				return;
			}

			// A visible form is closed before GetOrCreate shows it again as a dialog.
			if (FlightPlanForm.ActiveInstance != null && FlightPlanForm.ActiveInstance.Visible)
			{
				FlightPlanForm.ActiveInstance.Close();
			}

			var form = FlightPlanForm.GetOrCreate(CurrentState.AppForm);
			var dr = form.ShowDialog();
			// The dialog result picks a follow-up action. SetAltitudes resets the selected index
			// to 0 when nothing is selected or the route is in simple altitude mode, then opens
			// the vertical flight plan form.
			if (dr == FlightPlanForm.DialogResult.ViewAirspaces)
			{
				CurrentState.App._ViewAirspacesOnFlightPlan();
			}
			else if (dr == FlightPlanForm.DialogResult.SetAltitudes)
			{
				if (CurrentState.FlightPlan.Route.SelectedIndex < 0 ||
				    CurrentState.FlightPlan.Route.IsSimpleAltitudeMode())
				{
					CurrentState.FlightPlan.Route.SelectedIndex = 0;
				}

				if (Constants.IsCompactLayout)
				{
					ShowVerticalFlightPlanForm(true);				
				}
				else
				{
					// In the non-compact layout, the vertical form opens only after the map render
					// following the next one, and then on the next tick after that.
					AviationMap.Instance.OnMapRenderAfterNext += () => Platform.Instance.ExecuteOnNextTick(() => ShowVerticalFlightPlanForm(true));
				}
			}
		}

		//=================================================================================
		public void ShowVerticalFlightPlanForm(bool showFlightPlanOnClose)
		{
			VerticalFlightPlanForm.Show(CurrentState.AppForm, showFlightPlanOnClose);
		}


		//=================================================================================
		public iDialogResult PromptUserToAcceptFlightPlan(string name, string planText, string sourceDevId)
		{
			// In 3D HUD mode the plan is accepted without a prompt: the source device is recorded
			// and OK is returned.
			if (Constants.Is3dHudMode)
			{
				FlightPlan.SharedFlightPlanSourceDevice = sourceDevId;
				return iDialogResult.OK;
			}

			var form = new AcceptPlanPrompt(name, planText, sourceDevId);
			try
			{
				// Accepting shared plans is paused while the prompt is open and resumed in
				// finally, whatever the dialog returns.
				FlightPlan.IsAcceptingSharedPlansPaused = true;
				return form.ShowDialog();
			}
			finally
			{
				FlightPlan.IsAcceptingSharedPlansPaused = false;
			}
		}

		public bool IsAlertsFormVisible
		{
			get { return AlertsForm.ActiveInstance != null && AlertsForm.ActiveInstance.Visible; }
		}


		public IAirspaceCheckForm AirspaceCheck_ActiveInstance
		{
			get { return AirspaceCheckForm.ActiveInstance; }
		}

		public Coordinate GetLatLon_FromForm(string prompt, Coordinate defaultLocation)
		{
			return EnterCoordinatesForm.GetLatLon(prompt, defaultLocation);
		}


		//=================================================================================
		public IObjectSearchKeyboard ObjectSearchKeyboard_GetOrCreate(IForm parentForm, bool returnToNearest,
			bool airportsOnly, string initialSearchText, bool isMuliEntryAllowed, bool includeAirways, Coordinate centerLoc, Coordinate nextLoc)
		{
			var form = ObjectSearchKeyboard.GetOrCreate(parentForm, returnToNearest, airportsOnly, initialSearchText,
				isMuliEntryAllowed, includeAirways, centerLoc, nextLoc);
			return form;
		}

		//=================================================================================
		public void VerticalProfileView_Show(IForm parent)
		{
			VerticalProfileForm.Show(parent);
		}

		//=================================================================================
		private void _ShowVertProfile(Coordinate coord, Point mouseLoc, object tag)
		{
			VerticalProfileForm.Show(null);
		}

		//=================================================================================
		public IVerticalProfileView VerticalProfileView_ActiveInstance
		{
			get { return VerticalProfileForm.ActiveInstance; }
		}

		//=================================================================================
		public bool IsSearchResultsViewVisible
		{
			// True whenever an instance exists, even if its dialog is currently hidden through
			// SetSearchResultsVisible.
			get { return SearchResultsView.Instance != null; }
		}

		//=================================================================================
		public void CloseSearchResultsView()
		{
			SearchResultsView.CloseInstance();
		}

		//=================================================================================
		public IObjectSearchResultsView ObjectSearchResultsView_GetOrCreate(IForm parent, Coordinate loc,
			Action<IObjectSearchResultsView, iDialogResult> onClosed, bool includeAirways, NavDB.GeoSearchable.ResultsList searchResults)
		{
			// All active forms are closed before the search results view is obtained.
			iForm.CloseActiveForms();
			return SearchResultsView.GetOrCreate(parent, loc, onClosed, includeAirways, searchResults);
		}

		//=================================================================================
		public void ConnectedDevicesForm_Show(IForm parent)
		{
			// Opens only when no instance exists. The form is disposed after its modal dialog
			// returns.
			if (ConnectedDevicesForm.Instance == null)
			{
				var form = new ConnectedDevicesForm(parent);
				form.ShowDialog();
				form.Dispose();
			}
		}

		//=================================================================================
		public void ADSBDevicesForm_Show(IForm parent)
		{
			// Same pattern: opens only when no instance exists and disposes the form after the
			// modal dialog.
			if (ADSBDevicesForm.Instance == null)
			{
				var form = new ADSBDevicesForm(parent);
				form.ShowDialog();
				form.Dispose();
			}
		}

		//=================================================================================
		public void ShowSatellitesForm(IForm parent)
		{
		}

		//=================================================================================
		public IForm DebugTimings_Create(IForm owner)
		{
			return new DebugTimingsForm(owner);
		}

		//=================================================================================
		public string Keyboard_GetInput(IForm parentForm, string msg, string doneButtonText, string initialValue)
		{
			// Requires at least one character of input.
			return KeyboardForm.GetInput(parentForm, msg, doneButtonText, initialValue, 1);
		}

		//=================================================================================
		public void CustomLocationForm_Show(IForm parent, Coordinate loc, CustomLocation existingLocation,
			string groupName = null, bool showListOnClose = false)
		{
			// Group name precedence: the existing location's group, then the groupName argument,
			// then the last edited group. GetOrCreateGroup creates the group if it is new.
			if (existingLocation != null)
			{
				groupName = existingLocation.GroupName;
			}
			if (string.IsNullOrEmpty(groupName))
			{
				groupName = CustomLocation.Group.LastEditedGroupName;
			}
			var cg = CustomLocation.Controller.Instance.GetOrCreateGroup(groupName);

			var frm = EditCustomWaypointForm.Instance;
			if (frm != null)
			{
				// An open editor is closed with OpenListFormOnClose turned off, so closing it does
				// not open the list form.
				frm.OpenListFormOnClose = false;
				frm.Close();
			}


			frm = new EditCustomWaypointForm(parent, cg, existingLocation);
			frm.GeoLocation = loc;
			frm.OpenListFormOnClose = showListOnClose;
			frm.Show();
		}

		//=================================================================================
		public IForm NmeaSentenceTypeSelectionForm_Create(IForm parent, NmeaOutputPortSettings portSetting,
			bool udpMode)
		{
			return new NmeaSentenceTypeSelectionForm(parent, portSetting, udpMode);
		}

		//=================================================================================
		public IForm ChartExpirationsForm_Create(IForm parent)
		{
			var frm = new ChartExpirationsForm(parent);
			return frm;
		}

		//=================================================================================
		public IForm LoadPastFlightsForm_Create(IForm parent, bool startSim)
		{
			return new PastFlightsListForm(parent, startSim);
		}

		//=================================================================================
		public IForm FlightPlanListForm_Create(IForm parent, bool isAlternate)
		{
			return new LoadFlightPlanForm(parent, isAlternate);
		}

		//=================================================================================
		public void CustomLocationsListForm_Show(IForm parent, CustomLocation cl, string groupName)
		{
			// Need to be zoomed in a bit to see the icon's expand rings.
			if (AviationMap.Instance.ZoomLevel > 21)
			{
				AviationMap.Instance.ZoomLevel = 21;
				// The zoom is clamped to 21 and the call is replayed after the next paint. The
				// replay sees zoom 21, which is not above 21, so it does not schedule again.
				AviationMap.Instance.ExecuteAfterNextPaint(() => CustomLocationsListForm_Show(parent, cl, groupName));
			}

			if (string.IsNullOrEmpty(groupName))
			{
				groupName = CustomLocation.Group.LastEditedGroupName;
			}

			if (CustomWaypointListForm.Instance != null && CustomWaypointListForm.Instance.Visible)
			{
				CustomWaypointListForm.Instance.Close();
			}

			// The chosen group becomes the last edited group for later calls that pass no group
			// name.
			CustomLocation.Group.LastEditedGroupName = groupName;
			var frm = new CustomWaypointListForm(parent, groupName);
			frm.LstSelectionOnOpen = cl;
			frm.Show();
		}

		//=================================================================================
		public IEmergencyArtificialHorizonForm EmergencyArtificialHorizonForm_Create()
		{
			return new ArtificialHorizonEmergencyForm();
		}

		//=================================================================================
		public void AdsbStatusFormCommand(string command)
		{
			// Recognized commands are "Show", "SquawkManual", "SquawkPresets" and "IDENT"; any
			// other string is ignored. "Show" opens a status form only when none exists.
			if (command == "Show")
			{
				if (ADSBStatusForm.Instance == null)
				{
					var form = new ADSBStatusForm(CurrentState.AppForm);
					form.Show();
				}
			}
			else if (command == "SquawkManual")
			{
				ADSBStatusForm.EnterSquawkCodeManually();
			}
			else if (command == "SquawkPresets")
			{
				ADSBStatusForm.UserSetSquawk();
			}
			else if (command == "IDENT")
			{
				ADSBStatusForm.SendIdent();
			}
		}


		// Instruments
		public void InstrumentConfig_Show(InstrumentType? autoAdd = null)
		{
			// A visible customize form is closed, then a new one is opened with the optional
			// instrument type to add automatically.
			if (CustomizeInstrumentsForm.Instance != null && CustomizeInstrumentsForm.Instance.Visible)
			{
				CustomizeInstrumentsForm.Instance.Close();
			}
			var frm = new CustomizeInstrumentsForm(autoAdd);
			frm.Show();
		}

		//=================================================================================
		public void InstrumentConfig_CancelAndClose()
		{
			// Requires an open customize form, because Instance is used without a null check.
			CustomizeInstrumentsForm.Instance.CancelAndClose();
		}

		//=================================================================================
		public IForm InstrumentConfig_ActiveInstance
		{
			get { return CustomizeInstrumentsForm.Instance; }
		}

		public AirportInfoDisplayResult DisplayAirportInfo(Airport.Header ai)
		{
			// Both shorter overloads default the missing flags to false.
			return this.DisplayAirportInfo(ai, false, false);
		}

		public AirportInfoDisplayResult DisplayAirportInfo(Airport.Header ai, bool returnToFlightPlan)
		{
			return this.DisplayAirportInfo(ai, returnToFlightPlan, false);
		}
		
		public AirportInfoDisplayResult DisplayAirportInfo(Airport.Header ai, bool returnToFlightPlan, bool scrollToComms)
		{
			return AirportInfoDisplay.DisplayAirportInfo(ai, returnToFlightPlan, scrollToComms);
		}

		public void AirportInfoDisplay_AddToHistory(Airport.Header airport)
		{
			AirportInfoDisplay.AddToHistory(airport);
		}

		//=================================================================================
		public void ShowWeatherInfo(IForm parent, AdsbDevice adsbDev, Coordinate loc)
		{
			WeatherInfoDisplay.ShowWeatherInfo(parent, adsbDev, loc);
		}

		//=================================================================================
		public void ShowObstructionInfo(IForm parent, Coordinate loc)
		{
			ObstructionInfoDisplay.ShowObstructionInfo(parent, loc);
		}

		#region AlertsForm
		//=================================================================================
		public IForm AlertsForm_ActiveInstance
		{
			get { return AlertsForm.ActiveInstance; }
		}

		//=================================================================================
		public event Action<IForm> AlertsForm_Painted
		{
			// Subscribing here adds the handler straight to the static AlertsForm.Painted event.
			add { AlertsForm.Painted += value; }
			remove { AlertsForm.Painted -= value; }
		}

		//=================================================================================
		public void AlertsForm_ShowInstance(bool openedOnlyToAcknowledge = false)
		{
			AlertsForm.ShowInstance(openedOnlyToAcknowledge);
		}

		//=================================================================================
		public List<Alert> AlertsForm_ActiveAlerts
		{
			// Returns AlertsForm's own list rather than a copy, so changes made through it affect
			// the alerts form.
			get { return AlertsForm._alerts; }
		}

		//=================================================================================
		#endregion

		//=================================================================================
		public IForm DemoControlsSmall_Create()
		{
			return new SimControls();
		}

		//=================================================================================
		public void DemoControlsSmall_Reset()
		{
			if (SimControls.Instance != null)
			{
				SimControls.Instance.Reset();
			}
		}

		//=================================================================================
		public IForm ActiveModalForm { get { return iForm.CurrentModalForm; } }

		//=================================================================================
		public iDialogResult MessageBox_ShowModal(IForm parent, string msg, string caption,
			iMessageBox.Buttons buttons)
		{
			// The MessageBox wrappers below use the alias declared at the top of the file, which
			// is lorriRo.Forms.MessageBox.
			return MessageBox.ShowModal(parent, msg, caption, buttons);
		}

		//=================================================================================
		public iDialogResult MessageBox_ShowModal(IForm parent, string text, string caption, iMessageBox.Buttons buttons,
			iMessageBox.Location loc)
		{
			return MessageBox.ShowModal(parent, text, caption, buttons, loc);
		}

		//=================================================================================
		public iDialogResult MessageBox_ShowModal(IForm parent, string text, string caption, iMessageBox.Buttons buttons,
			iMessageBox.Location loc,
			string button1Text, string button2Text, string button0text = null)
		{
			return MessageBox.ShowModal(parent, text, caption, buttons, loc, button1Text, button2Text, button0text);
		}

		//=================================================================================
		public void MessageBox_Show(IForm parent, string text, string caption, iMessageBox.Buttons buttons)
		{
			MessageBox.Show(parent, text, caption, buttons);
		}

		//=================================================================================
		public void MessageBox_Show(IForm parent, string text, string caption, iMessageBox.Buttons buttons, iMessageBox.Location loc)
		{
			MessageBox.Show(parent, text, caption, buttons, loc);
		}

		public static bool IsDeviceRotated = false;

		//=================================================================================
		public void ShowOrientationChangedBox(DisplayOrientationMode mode)
		{
			// First call will come from a main thread in the Xamarin code rather than UI thread, just to
			// confirm that we're in control of the device..

			if (!IsUIInitialized || ShowDeviceOrientationChanged.ActiveInstance != null ||
			    ShowDeviceOrientationChanged.IsShowingInstructions)
			{
				// Skipped before UI initialization, while the orientation form or its instructions
				// are showing, during flight, and after 7 orientation changes.
				return;
			}

			if (FlightPhaseManager.Instance.IsInFlight)
			{
				return;
			}

			if (OrientationChangeCount >= 7)
			{
				return;
			}
			var frm = new ShowDeviceOrientationChanged(CurrentState.AppForm, mode);

			// When other forms are active, the orientation form is shown modally on the next tick;
			// otherwise it is shown modeless at once.
			if (iForm.ActiveForms.Count > 0)
			{
				Platform.Instance.ExecuteOnNextTick(() => frm.ShowDialog());
			}
			else
			{
				frm.Show();
			}
		}

		public void ShowAboutInfoForm()
		{
			var form = new AboutInfoForm(CurrentState.AppForm);
			form.ShowDialog();
		}

		//=================================================================================
		public ITimer CreateTimer(string name, int msecInterval, EventHandler tickHandler)
		{
			// Creates a new timer with the given name, millisecond interval and tick handler.
			return new lorriRo.Application.Timer(name, msecInterval, tickHandler);
		}

		//=================================================================================
		public bool IsMainFormScrollTimerEnabled
		{
			get { return CurrentState.App.IsScrollTimerEnabled; }
			set { CurrentState.App.IsScrollTimerEnabled = value; }
		}

		//=================================================================================
		public void ShowDisclaimer(bool forced)
		{
			// This method is the first call from the render thread.
			IsUIInitialized = true;
			// The event is copied and cleared before it is invoked, so each startup callback runs
			// once and a callback that subscribes again is kept for a later call.
			var ev = OnUIInitialized;
			OnUIInitialized = null;
			if (ev != null)
			{
				// This is a hack to get around weirdness that occurs when first trying to launch - namely, the Sim Controls after launch
				// don't remember the selected altitude mode until you restart the app to restore previous state... the UI isn't fully initialized,
				// so PFD is null, so the Sim Controls are initialized to normal mode then remains stuck. Don't know why this doesn't happen on iOS.
				Log.Warn("Before.ShowDisclaimer() - do Callbacks");
				if (ev != null)
				{
					ev();
				}
			}

			// NOT calling iForm.CloseAllForms(null) - in case splash screen must appear when app moved to background
			// instead of being fully terminated.

			DisclaimerForm.ShowIfAppropriate(forced);
		}


		//=================================================================================
		public void ShowPointsOnMap(Coordinate c1, Coordinate c2, int minScale, bool allowZoom, bool centerC1 = false)
		{
			// The full screen rectangle and its center are used by default; for example, 800 by
			// 480 gives a center of (400, 240). When EFIS is active, its map area and adjusted
			// center are used instead.
			var mapArea = new Rectangle(0, 0, Constants.Width, Constants.Height);
			var centerScreenPoint = new Point(Constants.Width / 2, Constants.Height / 2);
			if (EFIS.Instance.IsActive)
			{
				mapArea = EFIS.Instance.GetMapArea();
				centerScreenPoint = EFIS.Instance.GetModifiedScreenCenter();
			}

			SearchResultsView.ShowPointsOnMap(c1, c2, mapArea, centerScreenPoint, minScale, allowZoom, centerC1);
		}

		//=================================================================================
		public static void InvokeAsyncFromUI(string reason, Action action)
		{
			// Posts to the next tick with a timeout of 0. At 0 the wait loop in _InvokeFromUI
			// never spins, so neither caller blocks on the UI thread.
			Platform.Instance.ExecuteOnNextTick(() => InvokeFromUI(reason, 0, action));
		}

		//=================================================================================
		public static void InvokeFromUI(string reason, Action action)
		{
			// Allows 7000 ms during the first 12 seconds of application time and 3000 ms
			// afterwards. With no Instance, the action is dropped.
			var timeoutMSEC = Time.ApplicationTime.Milliseconds < 12000 ? 7000 : 3000;
			if (Instance != null)
			{
				Instance._InvokeFromUI(reason, action, timeoutMSEC);
			}
		}

		//=================================================================================
		public static void InvokeFromUI(string reason, int timeoutMSEC, Action action)
		{
			if (Instance != null)
			{
				Instance._InvokeFromUI(reason, action, timeoutMSEC);
			}
		}

		//=================================================================================
		protected void _InvokeFromUI(string reason, Action action, int timeoutMSEC)
		{
			// Logs a coding error when called from the GL thread during rendering, but carries on.
			if (SKGLRenderer.IsGLThread && SKGLRenderer.IsRenderingNow)
			{
				Log.CodingError("InvokeUI from GL thread.");
			}
			// Each call takes the next sequence number, which identifies it in the pending list
			// and in _currentSeqNum.
			int seqNum = ++_invokeSequenceNumber;
			try
			{
				// On the UI thread the action runs inline; its exceptions reach the catch below.
				if (CurrentState.IsUIThread)
				{
					action.Invoke();
				}
				else
				{
					// The number is added before posting, so the wait loop sees it as pending
					// until _InvokeActionOnUI removes it.
					_AddSeqNum(seqNum);
					MainActivity.Instance.RunOnUiThread(() =>
					{
						_InvokeActionOnUI(action, seqNum);
					});

					var start = Time.ApplicationTime;
					var abortTimer = Environment.TickCount + timeoutMSEC;
					bool timedOut = false;

					// Spins with ThreadSleep(0) while the action is pending. Before the deadline
					// countDown just runs negative. After it, a check runs every maxWait spins;
					// for a 3000 ms timeout maxWait starts at 820 and shrinks by 1 per check down
					// to 70.
					var maxWait = timeoutMSEC / 4 + 70;
					var countDown = maxWait;

					while (timeoutMSEC > 0 && _invokedActionsPending.Contains(seqNum))
					{
						if (--countDown <= 0 && Environment.TickCount > abortTimer)
						{
							countDown = maxWait;
							if (maxWait > 70)
							{
								maxWait--;
							}
							// Gives up only when the UI thread is not running this action, meaning
							// it is stalled elsewhere. While this action is running, the wait
							// continues past the deadline.
							var differentInvokedAction = (_currentSeqNum != seqNum);
							if (differentInvokedAction)
							{
								timedOut = true;
								Log.CodingError("_InvokeFromUI() - failed to start!  Action was lost.: {0}, #{1}", reason, ++_invokeUIFailures);
								break;
							}
						}
						// Must allow UI event to process.
						Utilities.ThreadSleep(0);
					}
					// On timeout the delay is logged as a failure to start or to complete, the
					// number is dropped from the pending list, press-and-hold is cancelled and
					// UI_Freezeup is raised. The posted action can still run later on the UI
					// thread.
					if (timedOut)
					{
						Time.UpdateApplicationTime();
						var delay = Time.ApplicationTime - start;
						if (_currentSeqNum != seqNum)
						{
							Log.CodingError("_InvokeFromUI() - failed to START!: {0}, {1} != {2}, {3}, #{4}", delay, seqNum, _currentSeqNum, reason, ++_invokeUIFailures);
						}
						else
						{
							Log.CodingError("_InvokeFromUI() - failed to complete!: {0}, {1}, {2}, #{3}", delay, seqNum, reason, ++_invokeUIFailures);
						}
						_RemoveSeqNum(seqNum);
						iControl.CancelPressAndHold();
						UI_Freezeup?.Invoke();
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("Exception on InvokeFromUI(): {0}, #{1}, {2}", action, ++_invokeUIFailures, ex);
			}

			// Removes the number on every path. A second removal after _InvokeActionOnUI or the
			// timeout path does nothing.
			_RemoveSeqNum(seqNum);
		}
		/// <summary>
		/// Optional hook raised when a UI invocation times out.
		/// </summary>
		public static Action UI_Freezeup;
		
		private void _InvokeActionOnUI(Action action, int seqNum)
		{
			var current = Thread.CurrentThread;
			// Only the first action that runs here checks the thread. If that thread differs from
			// CurrentState.MainUIThread, it is recorded as the main UI thread and named if it has
			// no name.
			if (_checkUIThread)
			{
				_checkUIThread = false;
				if (!ReferenceEquals(CurrentState.MainUIThread, current))
				{
					CurrentState.MainUIThread = current;
					try
					{
						if (CurrentState.MainUIThread.Name == null)
						{
							CurrentState.MainUIThread.Name = ">>> UI <<<";
						}
					}
					catch
					{
						// SI Code has not set name yet due to startup.
					}
					Log.Info("_InvokeActionOnUI() - first call setting MainUI Thread: {0}", CurrentState.MainUIThread);
				}
			}
			try
			{
				// Marks which sequence number is running, so a waiting caller can tell whether the
				// UI thread is busy with its action. The value returns to -1 after a normal
				// finish.
				_currentSeqNum = seqNum;
				if (action != null)
				{
					action();
				}
				_currentSeqNum = -1;
			}
			catch (Exception ex)
			{
				Log.Error("InvokeActionOnUI() - exception: {0}", ex);
			}
			// Removing the number releases the caller spinning in _InvokeFromUI.
			_RemoveSeqNum(seqNum);
		}

		/// <summary>
		/// Sequence numbers of actions posted to the UI thread that have not finished. Adds and
		/// removes take a lock on the list.
		/// </summary>
		private readonly List<int> _invokedActionsPending = new List<int>();
		private int _invokeUIFailures;
		private int _conflictCount;
		private int _invokeSequenceNumber;
		/// <summary>
		/// Sequence number of the action currently running on the UI thread, or -1 after one
		/// finishes.
		/// </summary>
		private int _currentSeqNum;
		/// <summary>
		/// Cleared after the first UI-thread action, so the main-thread check in _InvokeActionOnUI
		/// runs once.
		/// </summary>
		private bool _checkUIThread = true;

		/// <summary>
		/// Adds the number only if it is absent, under the list lock. Any exception is swallowed.
		/// </summary>
		private void _AddSeqNum(int seqNum)
		{
			try
			{
				lock (_invokedActionsPending)
				{
					if (!_invokedActionsPending.Contains(seqNum))
					{
						_invokedActionsPending.Add(seqNum);
					}
				}
			}
			catch
			{
				// ignored
			}
		}

		/// <summary>
		/// Removes the number if present, under the list lock. Any exception is swallowed.
		/// </summary>
		private void _RemoveSeqNum(int seqNum)
		{
			try
			{
				lock (_invokedActionsPending)
				{
					if (_invokedActionsPending.Contains(seqNum))
					{
						_invokedActionsPending.Remove(seqNum);
					}
				}
			}

			catch
			{
				// ignored
			}
		}

		//=================================================================================
		// Keyboard
		//=================================================================================

		public void SetupKeys(IForm form)
		{
		}

		//=================================================================================
		// Map Scrolling
		//=================================================================================
		public void ToggleVerticalMapScrolling(int newScrollValue)
		{
			// The other axis is zeroed first, so remote scrolling moves along only one axis at a
			// time.
			CurrentState.App._hScrolling = 0;
			_ToggleMapScrolling(newScrollValue, ref CurrentState.App._vScrolling);
		}

		//===============================================================
		public void ToggleHorizontalMapScrolling(int newScrollValue)
		{
			CurrentState.App._vScrolling = 0;
			_ToggleMapScrolling(newScrollValue, ref CurrentState.App._hScrolling);
		}

		//===============================================================
		private void _ToggleMapScrolling(int newScrollValue, ref int scrollValue)
		{
			// When the new step and the current value have opposite signs, scrolling stops.
			// Otherwise they are added and clamped to plus or minus 5. For example, 4 plus 3 gives
			// 5, 2 then -1 gives 0, and 0 then -2 gives -2.
			var isRunningSameDir = newScrollValue * scrollValue < 0;
			if (isRunningSameDir)
			{
				scrollValue = 0;
			}
			else
			{
				scrollValue += (newScrollValue);
				if (Math.Abs(scrollValue) > 5)
				{
					scrollValue = Math.Sign(scrollValue) * 5;
				}
			}
			// The scroll timer runs only while the value is non-zero. Airplane tracking is turned
			// off by any scroll input.
			CurrentState.App.IsScrollTimerEnabled = (scrollValue != 0);

			CurrentState.AviationMap.TrackingAirplane = false;

			if (scrollValue == 0)
			{
				// A zero result runs the full halt, which also zeroes the other axis and schedules
				// the redraw.
				HaltMapScrolling();
			}
		}

		//=================================================================================
		public void HaltMapScrolling()
		{
			// Stops both axes and the timer at once. After 100 ms it turns QuickDrawMode off,
			// resets the image combine time, clears the render wait and marks the map changed, so
			// the map redraws normally.
			CurrentState.App.IsScrollTimerEnabled = false;
			CurrentState.App._hScrolling = 0;
			CurrentState.App._vScrolling = 0;


			Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(100), () =>
			{
				AviationMap.Instance.QuickDrawMode = false;
				AviationMap.Instance.ImageManager.EarliestTimeToCombine = Time.Zero;
				AviationMap.ClearEarliestTimeForNextRender("RemotePanDone");
				CurrentState.AviationMap.SetMapChanged("RemoteScrollHalted");
			});
		}

		public static System.Collections.Generic.List<System.Drawing.Point> PopupMenuForm_PreviousScreenXY = new List<Point>();
	}
}
