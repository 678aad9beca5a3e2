/*
 * Keeps the main application state in ApplicationState.xml under the user directory. Most
 * serialized properties are not stored here: they read from and write to the live aviation map,
 * the flight phase manager and the airmet classes, so deserializing a file applies its values to
 * the running application. Setters that change state call SaveIfNeeded, which writes at most once
 * per AutoSaveInterval unless an immediate save is asked for, and only after Load has finished.
 * Load and Save share one lock, and Save re-queues itself onto the main thread when called from
 * any other thread. Instrument group selections are kept per orientation and display context and
 * persisted as one pipe-separated string.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Drawing;
using lorriRo.Application;
using static lorriRo.Charts;
using lorriRo.MapLayers;
using lorriRo.MapControls;
using static lorriRo.MET;
using static lorriRo.Utilities;

namespace lorriRo.Data
{
	[Serializable]
	[XmlRoot]
	public class PersistentState
	{
        /// <summary>
        /// Set to true only at the end of Load, so the many setters that run during deserialization
        /// or default setup call SaveIfNeeded without writing a half-filled file back to disk.
        /// </summary>
        [XmlIgnore]
        private bool _doneLoading;

        /// <summary>
        /// There are ten instrument group slots: portrait and landscape for normal, panel, plates,
        /// EFIS split and EFIS full display. ActiveInstrumentGroup picks one of them, and they
        /// reach the XML file only through SelectedInstrumentGroups.
        /// </summary>
        [XmlIgnore]
        private int _activeInstrumentGroup;
        [XmlIgnore]
        private int _activeInstrumentGroup_Landscape;
        [XmlIgnore]
        private int _activeInstrumentGroupPanel;
        [XmlIgnore]
        private int _activeInstrumentGroupPanel_Landscape;

        [XmlIgnore]
        private int _activeInstrumentGroupEfisSplit;
        [XmlIgnore]
        private int _activeInstrumentGroupEfisSplit_Landscape;
        [XmlIgnore]
        private int _activeInstrumentGroupEfisFull;
        [XmlIgnore]
        private int _activeInstrumentGroupEfisFull_Landscape;

        public int AirportSearchFilterFlags;
        /// <summary>
        /// Read back through LastFullWeatherUpdateTime; zero ticks gives DateTime.MinValue.
        /// </summary>
        public long LastFullWeatherUpdateTicks;
        public long LastRadarUpdateTicks;

        [XmlIgnore]
        public bool IsEfisActive;

        /// <summary>
        /// Moved forward to now plus AutoSaveInterval by Load and after every save from
        /// SaveIfNeeded; timed saves wait until the application time passes it.
        /// </summary>
        [XmlIgnore]
        private Time _nextSaveTime = Time.ApplicationTime;

		/// <summary>
		/// Flag values combine, so Active | Fullscreen is 3.
		/// </summary>
		[Flags]
		public enum EfisState
		{
			NotActive = 0,
			Active = 0x01,
			Fullscreen = 0x02
		}

        /// <summary>
        /// Used by FindMinZoomLevel: a map centred north of this latitude gets a minimum zoom level
        /// of 1 instead of 0.
        /// </summary>
        private static Coordinate1 s_MinZoomLatitudeThreshold = Coordinate1.FromDegrees(48, true);
		
        public PersistentState()
        {
			// Every instance subscribes, including ones built by the deserializer and the default
			// one built in Load.
			FlightPhaseManager.Instance.CurrentPhaseChanged += new Action<FlightPhase, FlightPhase>(Instance_CurrentPhaseChanged);
		}

		void Instance_CurrentPhaseChanged(FlightPhase arg1, FlightPhase arg2)
		{
			// A phase change that leaves the flight forces an immediate write. The QuickDraw and
			// load-finished checks in SaveIfNeeded still apply.
			if (!FlightPhaseManager.Instance.IsInFlight)
				SaveIfNeeded(true);
		}

        /// <summary>
        /// The plates slots default to 3 and all other slots to 0, until SelectedInstrumentGroups
        /// overwrites them from the file.
        /// </summary>
        [XmlIgnore]
        private int _activeInstrumentGroupPlates = 3;
        [XmlIgnore]
        private int _activeInstrumentGroupPlates_Landscape = 3;

		/// <summary>
		/// Saves our state if it's time.
		/// </summary>
		/// <param name="saveNow">True if the save should be done without waiting.</param>
		public void SaveIfNeeded(bool saveNow)
		{
			// Do NOT save anything while in QuickDraw mode - this would have a ripple effect in other modes.
			if (CurrentState.AviationMap.QuickDrawMode)
				return;

			try
			{
				if (_doneLoading)
				{
					// Nothing in this class schedules a write by itself, so a change made before
					// the interval ends is written only by a later call. Example: after a save at
					// 100 s the next allowed save is at 145 s, so a setter call at 120 s writes
					// nothing and one at 146 s writes.
					if (saveNow || Time.ApplicationTime > _nextSaveTime)
					{
						Save(Constants.UserDir+"ApplicationState.xml", this);
						_nextSaveTime = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + AutoSaveInterval.Milliseconds);
					}
				}
			}
			catch (Exception ex)
			{
				// Failures are logged and not rethrown, so a setter never throws because of a
				// save.
				Log.Error("PersistentState.SaveIfNeeded() - failed with exception: {0}", ex);
			}
		}

        #region AlertFormLocation

        /// <summary>
        /// Starts at (-1, -1) until a value is assigned.
        /// </summary>
        [XmlIgnore]
        private System.Drawing.Point _alertFormLocation = new System.Drawing.Point(-1, -1);
		[XmlIgnore]
		public System.Drawing.Point AlertFormLocation
		{
			get
			{
				return _alertFormLocation;
			}
			set
			{
				// Assigning the same point again does not trigger a save.
				if (_alertFormLocation != value)
				{
					_alertFormLocation = value;
					SaveIfNeeded(false);
				}
			}
		}

		/// <summary>
		/// The XML round trip goes through iPoint. On load the value passes through the
		/// AlertFormLocation setter, and its save is a no-op until Load finishes.
		/// </summary>
		[XmlElement("AlertFormLocation")]
		public iPoint _AlertFormLocation
		{
			get
			{
				return new iPoint(AlertFormLocation);
			}
			set
			{
				AlertFormLocation = value.ToPoint();
			}
		}

        #endregion


        #region CurrentLocation
		/// <summary>
		/// Serialized and read live from the map. Assigning it on load places the airplane there.
		/// </summary>
		public Coordinate CurrentLocation
		{
			get { return CurrentState.AviationMap.AirplaneLocation.Location; }
			set
			{
				CurrentState.AviationMap.SetAirplaneLocation(value);

				// The map centre is set only if it has none, so a centre already chosen is kept.
				if (CurrentState.AviationMap.CenterLocation.IsNull)
					CurrentState.AviationMap.CenterLocation = value;

				SaveIfNeeded(false);
			}
		}

		/// <summary>
		/// Forwards to the map only and does not trigger a save.
		/// </summary>
		public int MapScale
		{
			get
			{
				return CurrentState.AviationMap.Scale;
			}
			set
			{
				CurrentState.AviationMap.SetScale(value);
			}
		}

        public int VPZoom = 1;
        public string CustomMapName = "";
        /// <summary>
        /// Not serialized. Values are clamped only from above, to the maximum for the map's current
        /// mode. Lower values pass through unchanged, and exceptions are logged and swallowed.
        /// </summary>
        [XmlIgnore]
		public int ZoomLevel
		{
			get
			{
				return CurrentState.AviationMap.ZoomLevel;
			}
			set
			{
				try
				{
					int newValue = RestrictZoomLevel(value,AviationMap.Instance.MapModeType);

					if (CurrentState.AviationMap.ZoomLevel != newValue)
						CurrentState.AviationMap.ZoomLevel = newValue;
				}
				catch (Exception ex)
				{
					Log.Exceptions.Log("ZoomLevel", ex);
				}
			}
		}

        [XmlElement(ElementName = "CurrentMapModeType")]
        public string SavedCurrentMapModeType
        {
            get
            {
                AviationMap.ModeType modeType = CurrentMapModeType;
                // In instrument panel or non-georef plates mode, the last chart mode is written
                // instead, so a reload starts in a chart mode.
                if (AviationMap.Instance.IsInstrumentPanelMode || AviationMap.Instance.IsNonGeorefPlatesMode) modeType = MapModeController.LastAviationMapMode;
                return modeType.ToString();
            }
            set
            {
                CurrentMapModeType = _ParseModeType(value);
            }
        }

		/// <summary>
		/// Any string not listed, including null, maps to VFR.
		/// </summary>
		private AviationMap.ModeType _ParseModeType(string val)
		{
			switch (val)
			{
				case "VFR": return AviationMap.ModeType.VFR;
				case "Vector": return AviationMap.ModeType.Vector;
				case "LowIFR": return AviationMap.ModeType.LowIFR;
				case "HighIFR": return AviationMap.ModeType.HighIFR;
                case "Custom": return AviationMap.ModeType.Custom;
                default: return AviationMap.ModeType.VFR;
			}
		}

		public int RestrictZoomLevel(int zoomLevel, AviationMap.ModeType mode)
		{
			int maxZoom = FindMaxZoomLevel(mode);

			// Only the upper bound is enforced, for example a request of 30 becomes 19 when
			// ScalesPerZoomLevel has 20 entries.
			if (zoomLevel > maxZoom)
				return maxZoom;

			return zoomLevel;
		}

		public int FindMaxMapScale(AviationMap.ModeType mode)
		{
			// Without a map instance a fixed scale of 200000 is returned.
			if (AviationMap.Instance == null)
				return 200000;

			int maxZoom = FindMaxZoomLevel(mode);
			return AviationMap.ScalesPerZoomLevel[maxZoom];
		}

		public int FindMaxZoomLevel(AviationMap.ModeType mode)
		{
			// Checks run in order: no map, then non-georef plates, then a centre modifier. With 20
			// scales the results are 19, 14, 16 and 19 otherwise.
			if (AviationMap.Instance == null)
				return AviationMap.ScalesPerZoomLevel.Length - 1;

			if (AviationMap.Instance.IsNonGeorefPlatesMode)
				return AviationMap.ScalesPerZoomLevel.Length - 6;

			if (AviationMap.Instance.CenterModifier != null)
				return AviationMap.ScalesPerZoomLevel.Length - 4;

			return AviationMap.ScalesPerZoomLevel.Length - 1;
		}

		public int FindMinMapScale(AviationMap.ModeType mode)
		{
			if (AviationMap.Instance == null)
				return 200000;

			int minZoom = FindMinZoomLevel(mode);
			return AviationMap.ScalesPerZoomLevel[minZoom];
		}

		public int FindMinZoomLevel(AviationMap.ModeType mode)
		{
			if (AviationMap.Instance == null)
				return 1;

			// Plates mode allows zooming out to level 3 when a diagram is selected and only to 11
			// otherwise.
			if (AviationMap.Instance.IsNonGeorefPlatesMode)
			{
				GeorefPlateLayer gpl = Controller.PlateOverlay.Layer;
				if (gpl != null && gpl.IsDiagramSelected)
					return 3;
				else
					return 11;
			}

			if (AviationMap.Instance.CenterLocation.Latitude.BaseUnits > s_MinZoomLatitudeThreshold.BaseUnits)
				return 1;
			else
				return 0;
		}

		[XmlIgnore]
		public AviationMap.ModeType CurrentMapModeType
		{
			get { return CurrentState.AviationMap.MapModeType; }
			set
			{
				// A mode is recorded only while the map is in a chart mode, so panel and plates
				// modes never become LastAviationMapMode. SavedCurrentMapModeType relies on this.
				if (AviationMap.Instance.IsInstrumentPanelMode == false && AviationMap.Instance.IsNonGeorefPlatesMode == false
					&& MapModeController.LastAviationMapMode != AviationMap.Instance.MapModeType)
				{
					// Remember our last Map mode.
					MapModeController.LastAviationMapMode = AviationMap.Instance.MapModeType;
				}
				
				// The zoom level is clamped for the new mode before the mode is assigned, so the
				// map never holds a zoom level beyond the new mode's maximum.
				ZoomLevel = RestrictZoomLevel(ZoomLevel, value);
				CurrentState.AviationMap.MapModeType = value;

				// Only georeferenced modes are recorded as the last normal view mode.
				if (CurrentState.AviationMap.IsGeorefMode)
					CurrentState.LastNormalMapViewMode = CurrentState.AviationMap.MapModeType;

				// Now that the mode is effectively switched, set the appropriate application properties.
				OnMapModeTypeChanged();

				// A mode switch is written to disk at once rather than waiting for the interval.
				SaveIfNeeded(true);
			}
		}

		[XmlIgnore]
		public DateTime LastFullWeatherUpdateTime
		{
			get { return new DateTime(LastFullWeatherUpdateTicks); }
		}

		[XmlIgnore]
		public DateTime LastRadarUpdateTime
		{
			get { return new DateTime(LastRadarUpdateTicks); }
		}

		/// <summary>
		/// Sets map interaction for the current mode in three cases: the plate browser disables the
		/// context menu and route dragging; instrument config, panel or non-georef plates mode
		/// allow both only for a chart that has georef info; all other modes enable the menu and
		/// follow the user's drag-route setting.
		/// </summary>
		public void OnMapModeTypeChanged()
		{
			bool bNonGeorefMode = AviationMap.Instance.IsNonGeorefPlatesMode;

			if (UI.Instance.IsPlateBrowserShowing)
			{
				// Turn OFF context menu since we're in plate selection
				CurrentState.AviationMap.ContextMenuEnabled = false;
				CurrentState.AviationMap.AllowDragRouteLine = false;
			}
			else if (CurrentState.InstConfigMode || bNonGeorefMode || CurrentState.AviationMap.IsInstrumentPanelMode)
			{
				// workaround for non real single tile of plates at non-georef map - no routes editing
				bool bSupportsRouteAdjustment = false;
				if( bNonGeorefMode )
				{
					GeorefPlateLayer activeLayer = Controller.ActiveLayer;
					// either current chart (indeed pname) or last chart show command
					FileSet currentChart = (activeLayer != null && activeLayer.CurrentChart != null) ? activeLayer.CurrentChart : Controller.LastChartShown;
					if(currentChart != null && currentChart.HasGeorefInfo)
					{
						bSupportsRouteAdjustment = true;	// yes even others (fix) are possible
					}
				}

				CurrentState.AviationMap.AllowDragRouteLine = bSupportsRouteAdjustment;

				CurrentState.AviationMap.ContextMenuEnabled = bSupportsRouteAdjustment;
			}
			else
			{
				// Turn on context menu
				CurrentState.AviationMap.ContextMenuEnabled = true;

				CurrentState.AviationMap.AllowDragRouteLine = CurrentState.Settings.AllowDragRoute;
			}

			// Distance rings follow the user's ring setting but are hidden in non-georef plates
			// mode, and the ring and snap settings are skipped entirely in update-only mode.
			if (!Constants.IsUpdateOnlyMode)
			{
				CurrentState.AviationMap.AirplaneLayer.ShowDynamicDistanceRings = CurrentState.Settings.DistanceRings == Settings.DistanceRingsENUM.DynamicRing && !CurrentState.AviationMap.IsNonGeorefPlatesMode;
				CurrentState.AviationMap.AirplaneLayer.ShowFixedDistanceRings = CurrentState.Settings.DistanceRings == Settings.DistanceRingsENUM.FixedRings && !CurrentState.AviationMap.IsNonGeorefPlatesMode;

				TileLayer2.DisableSnap = false;
			}
		}
		#endregion

		#region CurrentAltitude
		public Altitude CurrentAltitude
		{
			get { return CurrentState.AviationMap.AirplaneAltitude; }
			set
			{
				CurrentState.AviationMap.SetAirplaneAltitude(value);
				SaveIfNeeded(false);
			}
		}
		#endregion

		#region CurrentCourse
		public Angle CurrentCourse
		{
			get { return CurrentState.AviationMap.AirplaneCourse; }
			set
			{
				// Load resets this to zero after reading the file, so a stored course never
				// survives a restart.
				CurrentState.AviationMap.AirplaneCourse = value;
				SaveIfNeeded(false);
			}
		}
		#endregion

		public long CurrentFlightDuration
		{
			// Persisted as milliseconds and converted back to Time on load.
			get { return FlightPhaseManager.Instance.CurrentFlightDuration.Milliseconds; }
			set { FlightPhaseManager.Instance.CurrentFlightDuration = Time.FromMilliseconds(value); }
		}

		public bool CanResumeFlight
		{
			get { return FlightPhaseManager.Instance.CanResumeFlight; }
			set { FlightPhaseManager.Instance.CanResumeFlight = value; }
		}

		public byte AirmetMask
		{
			get
			{
				// Stored as a byte, so only the low eight bits of ClassesShown are kept.
				return (byte)Suas.ClassesShown;
			}
			set
			{
				Suas.ClassesShown = (ClassTypes)value;
			}
		}

		[XmlIgnore]
		public int ActiveInstrumentGroup
		{
			// Orientation is checked first. Within it, an active EFIS (full screen or split) takes
			// precedence, then instrument panel mode, then non-georef plates mode, otherwise the
			// normal slot.
			get
			{
				// return the portrait instrument group if necessary.
				if (Constants.IsPortraitMode)
				{
					if (EFIS.Instance.IsActive)
					{
						if (EFIS.Instance.IsFullScreen)
							return _activeInstrumentGroupEfisFull;
						else
							return _activeInstrumentGroupEfisSplit;
					}

					if (AviationMap.Instance.IsInstrumentPanelMode)
						return _activeInstrumentGroupPanel;
					else if (AviationMap.Instance.IsNonGeorefPlatesMode)
						return _activeInstrumentGroupPlates;
					else
						return _activeInstrumentGroup;
				}
				else
				{
					if (EFIS.Instance.IsActive)
					{
						if (EFIS.Instance.IsFullScreen)
							return _activeInstrumentGroupEfisFull_Landscape;
						else
							return _activeInstrumentGroupEfisSplit_Landscape;
					}

					if (AviationMap.Instance.IsInstrumentPanelMode)
						return _activeInstrumentGroupPanel_Landscape;
					else if (AviationMap.Instance.IsNonGeorefPlatesMode)
						return _activeInstrumentGroupPlates_Landscape;
					else
						return _activeInstrumentGroup_Landscape;
				}
			}
			set
			{
				// Returning early on an unchanged value avoids a forced save.
				if (ActiveInstrumentGroup == value)
					return;

				if (Constants.IsPortraitMode)
				{
					if (EFIS.Instance.IsActive)
					{
						if (EFIS.Instance.IsFullScreen)
							_activeInstrumentGroupEfisFull = value;
						else
							_activeInstrumentGroupEfisSplit = value;
					}
					else if (AviationMap.Instance.IsInstrumentPanelMode)
						_activeInstrumentGroupPanel = value;
					else if (AviationMap.Instance.IsNonGeorefPlatesMode)
						_activeInstrumentGroupPlates = value;
					else
						_activeInstrumentGroup = value;
				}
				else
				{
					if (EFIS.Instance.IsActive)
					{
						if (EFIS.Instance.IsFullScreen)
							_activeInstrumentGroupEfisFull_Landscape = value;
						else
							_activeInstrumentGroupEfisSplit_Landscape = value;
					}
					else if (AviationMap.Instance.IsInstrumentPanelMode)
						_activeInstrumentGroupPanel_Landscape = value;
					else if (AviationMap.Instance.IsNonGeorefPlatesMode)
						_activeInstrumentGroupPlates_Landscape = value;
					else
						_activeInstrumentGroup_Landscape = value;
				}

				SaveIfNeeded(true);
			}
		}

		/// <summary>
		/// We store the active instrument groups in the legacy format for backwards-compatibility purposes.
		/// </summary>
		public string SelectedInstrumentGroups
		{
			get
			{
				// The order is fixed: normal, panel, plates, EFIS split and EFIS full, each as
				// portrait then landscape, for example "0|0|0|0|3|3|0|0|0|0".
				return _activeInstrumentGroup.ToString() + "|" + 
						_activeInstrumentGroup_Landscape.ToString() + "|" +
						_activeInstrumentGroupPanel.ToString() + "|" +
						_activeInstrumentGroupPanel_Landscape.ToString() + "|" +
						_activeInstrumentGroupPlates.ToString() + "|" +
						_activeInstrumentGroupPlates_Landscape.ToString() + "|" +
						_activeInstrumentGroupEfisSplit.ToString() + "|" +
						_activeInstrumentGroupEfisSplit_Landscape.ToString() + "|" +
						_activeInstrumentGroupEfisFull.ToString() + "|" +
						_activeInstrumentGroupEfisFull_Landscape.ToString();
			}
			set
			{
				try
				{
					string[] values = value.Split('|');
					_activeInstrumentGroup = int.Parse(values[0]);
					_activeInstrumentGroup_Landscape = int.Parse(values[1]);
					_activeInstrumentGroupPanel = int.Parse(values[2]);
					_activeInstrumentGroupPanel_Landscape = int.Parse(values[3]);
					_activeInstrumentGroupPlates = int.Parse(values[4]);
					_activeInstrumentGroupPlates_Landscape = int.Parse(values[5]);
					// A six-value string leaves the four EFIS slots unchanged. Fewer than six
					// values, a non-number or null throws; the exception is caught and logged, and
					// slots parsed before the failure keep their new values.
					if (values.Length >= 10)
					{
						_activeInstrumentGroupEfisSplit = int.Parse(values[6]);
						_activeInstrumentGroupEfisSplit_Landscape = int.Parse(values[7]);
						_activeInstrumentGroupEfisFull = int.Parse(values[8]);
						_activeInstrumentGroupEfisFull_Landscape = int.Parse(values[9]);
					}
				}
				catch (Exception ex)
				{
					Log.Error("PersistentState.ActiveInstrumentGroups.Set() - exception: {0}, {1}", value, ex);
				}
			}
		}

		public static Time AutoSaveInterval  = Time.FromSeconds(45);
        
		/// <summary>
		/// Shared by Load and Save so a read and a write of the state file never run at the same
		/// time.
		/// </summary>
		private static object fileLock = new object();

        public static PersistentState Load(string filename)
		{
			FileStream fileStream = null;
			PersistentState state = null;
			Lock.Execute(fileLock, "PersistentState.Load", () =>
			{
				try
				{
					if (Paths.FileExists(filename))
					{
						// Deserialize the State.
						fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.None);
						// Deserialization runs the property setters above, which apply the stored
						// values to the map and flight phase manager while saving is still
						// disabled.
						state = (PersistentState)Serializer.Deserialize(fileStream);

						// We're starting up, no course yet...
						state.CurrentCourse = Angle.Zero;
					}
				}
				catch (Exception ex)
				{
					Log.Error("Failed to Deserialize Persistent State file: {0}, {1}", filename, ex);
				}
				finally
				{
					if (fileStream != null)
					{
						fileStream.Dispose();
						fileStream.Close();
					}
				}

				// A missing, unreadable or invalid file leaves state null. The file is deleted and
				// a default state is built: group 0, zero course, the reference default location,
				// 1000 ft and VFR.
				if (state == null)
				{
					Paths.TryDeleteFile(filename);
					state = new PersistentState();
					state.ActiveInstrumentGroup = 0;
					state.CurrentCourse = Angle.Zero;
					state.CurrentLocation = Coordinate.Reference.DefaultLocation;
					state.CurrentAltitude = Altitude.FromFeet(1000);
					state.CurrentMapModeType = AviationMap.ModeType.VFR;
				}

				// A file that loaded may still lack a location or altitude, so those are filled
				// with the same defaults.
				if (state.CurrentLocation.IsNull)
					state.CurrentLocation = Coordinate.Reference.DefaultLocation;
				if (state.CurrentAltitude.IsNull)
					state.CurrentAltitude = Altitude.FromFeet(1000);

				// Saving is enabled only from here on, and the first timed save can happen no
				// sooner than AutoSaveInterval after load.
				state._doneLoading = true;
				state._nextSaveTime = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + AutoSaveInterval.Milliseconds);
			}, 300);

			return state;
		}

		private static XmlSerializer s_Serializer;
		public static XmlSerializer Serializer
		{
			get
			{
                if (s_Serializer == null)
                {
                    // Built once and reused by Load and Save.
                    s_Serializer = new XmlSerializer(typeof(PersistentState));
                }
                return s_Serializer;
			}
		}

        public static void Save(string filename, PersistentState state)
		{		
			// Called from another thread, the save is re-queued for the main thread with the same
			// file name and state.
			if (!CurrentState.IsMainThread)
			{
				Platform.Instance.ExecuteOnNextTick(() => Save(filename, state));
				return;
			}

			Lock.Execute(fileLock, "PersistentState.Save", () =>
			{
				FileStream fileStream = null;
				try
				{
					// FileMode.Create replaces any existing file with the newly serialized state.
					fileStream = new FileStream(filename, FileMode.Create);
					Serializer.Serialize(fileStream, state);
					fileStream.Close();
				}

				catch (Exception ex)
				{
					Log.Exceptions.Log("SaveState", ex);
				}
		
				finally
				{
					if (fileStream != null)
					{
						fileStream.Dispose();
						fileStream.Close();
					}
				}
			}, 300);
		}
	}
}
