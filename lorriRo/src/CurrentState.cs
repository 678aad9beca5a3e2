/*
 * Holds the application's shared static state: the main activity, the thread identities, the
 * active flight plan, the map, EFIS and settings objects, night mode, and named snapshots of the
 * map view. The FlightPlan setter moves App's event handlers from the old plan to the new one and
 * caches both plans by name. It also updates PreviousFlightPlan or AlternateFlightPlans, then
 * raises FlightPlanChanged before applying plate selections and calling OnLoaded.
 * RecordCurrentState stores a StateRecording under a name only when the current map mode fits that
 * name. ResumeRecordedState replays a stored recording through StateRecording.Apply.
 */
using System;
using System.Collections.Generic;
using lorriRo.Data;
using lorriRo.Application;
using lorriRo.Forms;
using System.Drawing;
using lorriRo.Updating;
using Microsoft.Maui.Graphics;
using System.Globalization;



namespace lorriRo
{
	/// <summary>
	/// Contains the current and/or running state for the application
	/// </summary>
	class CurrentState
	{
		public static Android.App.Activity MainActivity;
		public static bool IsUIInitialized = false;
		public static bool HasRenderingStarted = false;

		//******************************************************************************
		// TIME/DATE
		//******************************************************************************
		public static readonly CultureInfo Culture = new CultureInfo("en-US", false);
		public static readonly IFormatProvider DateTimeFormatter = Culture.DateTimeFormat;

		/// <summary>
		/// Both threads are compared by reference in IsUIThread and IsMainThread, so they mean
		/// nothing until startup code assigns them.
		/// </summary>
		public static System.Threading.Thread MainUIThread;
		public static System.Threading.Thread MainThread;

		/// <summary>
		/// Throttles the null-thread warning below to at most one per second.
		/// </summary>
		static Time _timeForNextNullThreadWarning;

		public static bool IsUIThread
		{
			get { return System.Threading.Thread.CurrentThread == MainUIThread; }
		}

		public static bool IsMainThread
		{
			get
			{
				// While MainThread is unset, the UI thread stands in for it. After 20000 ms of
				// application time this also logs a warning, at most once per second.
				if (MainThread == null)
				{
					if (Time.ApplicationTime.Milliseconds > 20000 && Time.ApplicationTime > _timeForNextNullThreadWarning)
					{
						_timeForNextNullThreadWarning = Time.ApplicationTime + Time.FromSeconds(1);
						Log.Warn("MAIN WORKER THREAD IS NULL!!!!!!!!!!!!!!!!!: {0}, {1}", IsUIThread, System.Threading.Thread.CurrentThread.Name);
					}
					return IsUIThread;
				}
				return System.Threading.Thread.CurrentThread == MainThread;
			}
		}

		public static bool IsWarningUserAboutMissingDataNow = false;

		public static FlightPlan FlightPlan
		{
			get { return _FlightPlan; }
			set
			{
				// One-shot flag: it is read and reset on every assignment, even one that is then
				// ignored.
				bool savePreviousPlan = !DontSavePreviousPlanThisTime;
				DontSavePreviousPlanThisTime = false;

				// Assigning the same instance or null does nothing, so this setter never clears
				// the current plan.
				if (_FlightPlan == value)
					return;

				if (value == null)
					return;

				if (_FlightPlan != null)
				{
					_FlightPlan.FlightPlanChanged -= App.FlightPlan_FlightPlanChanged;
					_FlightPlan.TargetIndexChanged -= App.FlightPlan_TargetIndexChanged;

					_FlightPlan.HideCurrentPlate();

					// The outgoing plan is kept in Cache under its own name after being detached
					// from App's handlers.
					FlightPlan.Cache[FlightPlan.Name] = _FlightPlan;
				}

				if (_FlightPlan != null && _FlightPlan.Route.Count > 0)
				{
					// An outgoing alternate plan goes back to the front of AlternateFlightPlans
					// instead of becoming PreviousFlightPlan. Remove before Insert keeps one entry
					// per name.
					if (_FlightPlan.IsAlternate)
					{
						AlternateFlightPlans.Remove(_FlightPlan.Name);
						AlternateFlightPlans.Insert(0, _FlightPlan.Name);
                    }

                    else if (savePreviousPlan && (value == null || _FlightPlan.Name != value.Name || _FlightPlan.ToSaveString(false) != value.ToSaveString(false) || _FlightPlan.PlatesData != value.PlatesData))
                    {
                        // The outgoing plan becomes previous only when the new one differs by
                        // name, by saved text or by plates data.
                        PreviousFlightPlan = _FlightPlan;
                    }
                }

                else
				{
					// An empty or missing outgoing plan leaves no previous plan.
					PreviousFlightPlan = null;
				}

				_FlightPlan = value;

				// Keeps PreviousFlightPlan from pointing at the current plan, as when a plan is
				// set again.
				if (_FlightPlan == PreviousFlightPlan)
					PreviousFlightPlan = null;

				FlightPlan.Cache[_FlightPlan.Name] = _FlightPlan;

				_FlightPlan.FlightPlanChanged += App.FlightPlan_FlightPlanChanged;
				_FlightPlan.TargetIndexChanged += App.FlightPlan_TargetIndexChanged;

				WaypointList.CurrentFlightPlanRoute = FlightPlan.Route;

            // Subscribers see the new plan before its plate selections are applied and before
            // OnLoaded runs.
            if (FlightPlanChanged != null)
					FlightPlanChanged(_FlightPlan);

				if (_FlightPlan != null && _FlightPlan.Route.Count > 0)
				{
					_FlightPlan.ApplyPlateSelections();

					// Any pinned plate forces the plate options to stay visible.
					if (_FlightPlan.PinnedPlates.Count > 0)
						App.AlwaysShowPlateOptions = true;
				}

				if (_FlightPlan != null)
					_FlightPlan.OnLoaded();
			}
		}
		/// <summary>
		/// Starts as an empty plan, so the getter returns non-null before any plan is set.
		/// </summary>
		static FlightPlan _FlightPlan = new FlightPlan();

		public static AviationMap AviationMap;
		public static EFIS EFIS = new EFIS();

		public static GPS Gps;
		public static AppForm AppForm;


		internal static AppLogic App
		{
			set { _app = value; }
			get
			{
				// Reading App creates the AppLogic on first use.
				EnsureApp();
				return _app;
			}
		}
		static AppLogic _app;


		internal static void EnsureApp()
		{
			if (_app == null)
			{
				// _app is assigned before Init and Init2 run. Any use of App during those calls
				// therefore gets this same instance instead of creating another.
				_app = new AppLogic();
				_app.Init();
				_app.Init2();
			}
		}


		public static Settings Settings;
		public static MapControls.InstrumentSettings InstrumentSettings;
		public static PersistentState PersistentState;
		public static PersistentState2 PersistentState2;
		public static FlightData FlightData;
		public static AircraftState Aircraft;

        public static Weather.Controller WeatherController;

        static public bool InstConfigMode
		{
			get		{ return AviationMap.InstConfigMode; }
			set
			{
				// PersistentState is notified only on a real change of mode.
				if (CurrentState.InstConfigMode != value)
				{
					AviationMap.InstConfigMode = value;
					PersistentState.OnMapModeTypeChanged();
				}
			}
		}

		public static List<MapControls.InstrumentControl> ActiveInstruments = new List<MapControls.InstrumentControl>();
		public static MapControls.InstrumentControl GetActiveInstrumentByType(MapControls.InstrumentType type)
		{
			// Returns the first active instrument whose Info.Type matches, or null when there is
			// none.
			foreach (MapControls.InstrumentControl ctrl in ActiveInstruments)
			{
				if (ctrl.Info.Type == type)
					return ctrl;
			}
			return null;
		}

		public static bool IsAppShuttingDown	{ get { return (App.IsShuttingDown); } }

		public static bool IsPortraitOrientation
		{
			get
			{
				// Any orientation other than Landscape counts as portrait.
				bool isPortrait = (PersistentState2.DeviceOrientation != DisplayOrientationMode.Landscape);
				return isPortrait;
			}
		}

		public static event Action IsNightModeChanged;

		static bool s_IsNightMode = false;
		public static bool IsNightMode
		{
			get { return s_IsNightMode; }
			set
			{
				// IsNightModeChanged fires only when the value actually changes.
				if (s_IsNightMode != value)
				{
					s_IsNightMode = value;
					if (IsNightModeChanged != null)
						IsNightModeChanged();
				}
			}
		}


		public static Charts.FileSet ActiveChartFiles
		{
			get
			{
				// Null when no chart layer is active.
				if (Charts.Controller.ActiveLayer == null)
					return null;

				return Charts.Controller.ActiveLayer.CurrentChart;
			}
		}

		/// <summary>
		/// One recording per name; recording again under the same name replaces the earlier one.
		/// </summary>
		static Dictionary<string,StateRecording> _stateRecordings = new Dictionary<string,StateRecording>();
		public static string LastRecordedState = "MAP";
		public static bool SkipNextStateRecording = false;

		/// <summary>
		/// Updated by every accepted "MAP" recording.
		/// </summary>
		public static AviationMap.ModeType LastNormalMapViewMode = AviationMap.ModeType.Vector;


		public class StateRecording
		{
			public string Name;
			public AviationMap.ModeType MapMode;
			public Coordinate Location;
			public int Scale;
			public bool TrackingAirplane;
			public Map.OrientationMode Orientation;
			public int RotationDegrees;
			public Charts.FileSet Plate;
			public Airport.Header RealviewAirport;
			public bool IsEfisMode;

			/// <summary>
			/// Captures the current map scale for 420 ms. A StateRecording built within that window
			/// uses it instead of PersistentState.MapScale, and using it ends the window.
			/// </summary>
			public static void CacheNextSavedMapScale()
			{
				_nextSavedMapScale = AviationMap.Instance.Scale;
				_nextSaveMapScale_Expiration = Time.ApplicationTime + Time.FromMilliseconds(420);
			}
			static int _nextSavedMapScale = 0;
			public static Time _nextSaveMapScale_Expiration = Time.Zero;



			public StateRecording(string name)
			{
				this.Name = name;
				this.MapMode = PersistentState.CurrentMapModeType;
				this.Location = AviationMap.CenterLocation;
				this.Scale = PersistentState.MapScale;

				if (Time.ApplicationTime < _nextSaveMapScale_Expiration)
				{
					_nextSaveMapScale_Expiration = Time.Zero;
					Scale = _nextSavedMapScale;
				}
				this.TrackingAirplane = AviationMap.TrackingAirplane;
				this.Orientation = AviationMap.Orientation;
				this.RotationDegrees = AviationMap.Rotation.Degrees;

				var layer = Charts.Controller.ActiveLayer;

				this.Plate = null; /// just assume NOT the plate.. check below
				// A plate is recorded only in Charts modes or higher, and only when the active
				// layer is showing a chart other than a sketch.
				if (MapMode >= AviationMap.ModeType.Charts && layer != null && layer.IsShowing && layer.CurrentChart != null && layer.CurrentChart.ChartType != Charts.Type.Sketch)
				{
					this.Plate = layer.CurrentChart;
				}

				// Only "REALVIEW" keeps the airport. A "MAP" recording raises its scale to at
				// least 25000 unless a diagram or realview is showing, e.g. 12000 becomes 25000.
				if (name == "REALVIEW")
					RealviewAirport = MapLayers.ImageLayer.Instance.CurrentAirport;

				else if (name == "MAP" && this.Scale < 25000 && !AviationMap.Instance.IsDiagramOrRealviewShowing)
					this.Scale = 25000;
				
				this.IsEfisMode = EFIS.Instance.WasActive;
			}



			/// <summary>
			/// Returns false when there is nothing to restore: NonGeorefPlates mode with no
			/// recorded plate. Otherwise it restores the mode, plate overlay, orientation, location
			/// and scale, tracking, rotation, realview airport and EFIS, then rebuilds the
			/// controls.
			/// </summary>
			public bool Apply()
			{
				/// Handle case when the MapMode was LOST.. In this case, we want to return to normal mode, whatever that was...
				if (Plate == null && MapMode == AviationMap.ModeType.NonGeorefPlates)
				{
					return false;
				}
				
				MapModeController.SetMode("StateRec.Apply", MapMode, Location, new System.Drawing.Point(), false);

				if (Plate == null)
				{
					// With no recorded plate, any chart still on the overlay is cleared in Vector
					// and higher modes.
					if (ActiveChartFiles != null && MapMode >= AviationMap.ModeType.Vector)
						Charts.Controller.PlateOverlay.ShowChart(null, false);
				}
				else if (!Plate.IsDiagram &&
						 Charts.Controller.PlateOverlay.CurrentChart != Plate &&
						 Plate.ChartType != Charts.Type.Sketch)
				{
					Charts.Controller.PlateOverlay.ShowChart(Plate, false);
				}

				Settings.SetMapOrientation("StateRecordApply:"+Name, Orientation);

				// Location and scale are left alone while the plate browser is showing in
				// NonGeorefPlates mode.
				if (!UI.Instance.IsPlateBrowserShowing || AviationMap.MapModeType != AviationMap.ModeType.NonGeorefPlates)
				{
					AviationMap.CenterLocation = Location;		/// needs to be before showing the diagram layer, else the diagram scheme resets the scale to 2000nm scale
					PersistentState.MapScale = Scale;			/// have to do here, Also, because of the order above...
				}

				AviationMap.TrackingAirplane = TrackingAirplane;

				AviationMap.Rotation = Angle.FromDegrees(RotationDegrees);

				if (RealviewAirport.IsValid)
				{
					AviationMap.Instance.ZoomedAirportInView = RealviewAirport;
				
					if (Plate == null || !Plate.IsDiagram)
						Charts.GeorefPlateLayer.ActiveLayer._HideDiagram(Coordinate.Null, Platform.Instance.MousePosition, null);
				}

				// EFIS is turned on when it was recorded as active, but it is never turned off
				// here.
				if (IsEfisMode && ! EFIS.Instance.IsActive)
					EFIS.Instance.Activate(false);

				App.SetupControls(null, false, "CurrentState.Apply");

				return true;
			}


			public override string ToString()
			{
				return ("State[" + Name + ", " + MapMode.ToString() + "]");
			}
		}

		/// <summary>
		/// Rules: SkipNextStateRecording drops exactly one call. "PANEL" needs InstrumentsPanel
		/// mode. "MAP" needs Vector or higher and updates LastNormalMapViewMode. Names starting
		/// with "REALVIEW" need a diagram or realview showing. "Zoom_" names are always accepted.
		/// Any other name needs non-georeferenced plates mode.
		/// </summary>
		public static void RecordCurrentState(string name)
		{
			AviationMap.ModeType mapMode = CurrentState.PersistentState.CurrentMapModeType;

			if (SkipNextStateRecording)
			{
				SkipNextStateRecording = false;
				return;
			}

			if (name == "PANEL")
			{
				if (mapMode != AviationMap.ModeType.InstrumentsPanel)
					return;
			}

			else if (name == "MAP")
			{
				if (mapMode < AviationMap.ModeType.Vector)
					return;

				LastNormalMapViewMode = mapMode;
			}

			else if (name.StartsWith("REALVIEW"))
			{
				if (! AviationMap.Instance.IsDiagramOrRealviewShowing)
					return;
			}
			else if (name.StartsWith("Zoom_"))
			{ }
			/// allow above cases, else require to show plates
			else if (!lorriRo.AviationMap.Instance.IsNonGeorefPlatesMode)
				return;

			LastRecordedState = name;
			_stateRecordings[name] = new StateRecording(name);
		}

		static string _isResumingRecordedState = null;
		/// <summary>
		/// During an Apply, a nested call does not apply anything. It returns true only when it
		/// asks for the same name that is being resumed.
		/// </summary>
		public static bool ResumeRecordedState(string name)
		{
			if (_isResumingRecordedState != null)
				return (name == _isResumingRecordedState);

			try
			{
				_isResumingRecordedState = name;
				if (_stateRecordings.ContainsKey(name))
				{
					/// can fail when plateoverlaymanager not yet initialized
					if (!_stateRecordings[name].Apply())
					{
						// A recording that cannot be applied is dropped, so later resumes of that
						// name return false.
						_stateRecordings.Remove(name);
						return false;
					}

					if (name == "REALVIEW")
						LastRecordedState = "MAP";

					return true;
				}
			}
			catch (Exception ex)
			{
				Log.Error("ResumeRecordedState() - exception: {0}, {1}", name, ex);
				return false;
			}
			finally
			{
				// Clears the re-entry guard on every path, including exceptions.
				_isResumingRecordedState = null;
			}
			return false;
		}

		/// <summary>
		/// True only when the plan exists and has at least one route entry.
		/// </summary>
		public static bool HasFlightPlan				{ get { return _FlightPlan != null && _FlightPlan.Route != null && _FlightPlan.Route.Count > 0; } }


		// FlightPlanChanged happens when we get a new flightplan
		public static event Action<FlightPlan> FlightPlanChanged;


		public static FlightPlan PreviousFlightPlan;
		/// <summary>
		/// Names of alternate plans, most recent first.
		/// </summary>
		public static List<string> AlternateFlightPlans = new List<string>();

		public static FlightPlan LoadAlternateFlightPlan(int index)
		{
			// An out-of-range index returns null without changing the list.
			if (index < 0 || index >= AlternateFlightPlans.Count)
				return null;

			return LoadAlternateFlightPlan(AlternateFlightPlans[index]);
		}

		public static FlightPlan LoadAlternateFlightPlan(string fpName)
		{
			// The chosen name leaves the list. The plan being left goes to the front: the current
			// plan if it is non-empty and saved to the list, otherwise PreviousFlightPlan. For
			// example, with list [B, C], current plan A and C chosen, the list becomes [A, B].
			AlternateFlightPlans.Remove(fpName);

			FlightPlan currentFp = FlightPlan;

			if (currentFp.Route.Count == 0 || ! currentFp.IsSavedToList)
			{
				currentFp = PreviousFlightPlan;
			}

			if (currentFp != null && currentFp.Route.Count > 0 && currentFp.IsSavedToList)
			{
				string name = currentFp.Name;
				AlternateFlightPlans.Remove(name);		// in case of duplicates
				if (name != fpName)
					AlternateFlightPlans.Insert(0, name);
			}

			FlightPlan fp = FlightPlan.LoadByName(fpName, true);

			fp.IsAlternate = true;

			// FlightPlan here is still the plan being replaced, so its IsSavedToList state decides
			// the second argument.
			LoadFlightPlanForm.LoadAsCurrentFlightPlan(fp, ! FlightPlan.IsSavedToList);

			FlightPlan.SaveActive();
			PersistentState2.Save();

			RaiseAlternateFlightPlansChanged();


			return fp;
		}

		public static void RaiseAlternateFlightPlansChanged()
		{
			if (AlternateFlightPlansChanged != null)
				AlternateFlightPlansChanged();
		}
		public static event Action AlternateFlightPlansChanged;

		/// <summary>
		/// One-shot flag: setting it stops the next FlightPlan assignment from updating
		/// PreviousFlightPlan.
		/// </summary>
		public static bool DontSavePreviousPlanThisTime;
	}		//-- class CurrentState

} // namespace iFly
