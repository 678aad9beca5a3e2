/*
 * Builds the settings popup menus for attitude (pitch/roll) alerts and calibration, terrain
 * elevation highlights, VST alerts and aircraft auto-track. Most item handlers write a value into
 * CurrentState.Settings, call Save, and then rebuild a menu so its radio and check images show the
 * new value. Each submenu is shown with a back method that reopens its parent menu. Recalibration
 * either posts a command over HTTP to the device at Settings.StratuxAddress or stores pitch/roll
 * offsets in settings. The static ElevationHighlights_SetMode_CloseOnSet flag is set when the mode
 * menu opens and read when a mode is picked.
 */
using System;
using System.Net;
using System.IO;
using System.Drawing;
using lorriRo.Forms;
using lorriRo.Alerting;
using lorriRo.MapLayers;
using lorriRo.SerialDevices;

namespace lorriRo.Application
{
	public partial class MainMenuController
    {

		#region AHRS Settings Menu Methods

		/// <summary>
		/// Every setter closure below captures clickpoint and backMenuMethod, so after saving it
		/// reopens this same menu at the same spot with the same back target.
		/// </summary>
		public static void SettingsMenu_AHRSAlerts(Point clickpoint, Action<Point> backMenuMethod)
        {
			Settings settings = CurrentState.Settings;
			PopupMenu popupMenu = new PopupMenu("AHRS Alerts", Coordinate.Null, clickpoint, CurrentState.AppForm);
			string forwArrowImgPath = popupMenu.ForwardImgPath;

			// A factory that returns one handler bound to a given threshold, so _AHRS_AddMenuItem
			// can make a separate handler per option. The handler ignores its own arguments; the
			// menu it reopens reads the saved value back from settings.
			Func<int, Action<Coordinate, Point, object>> setPitchThreshold = (threshold) =>
				  (coord, cpPitch, objThreshold) =>
				  {
					  settings.AHRSPitchAlertThreshold = threshold;
					  settings.Save();
					  SettingsMenu_AHRSAlerts(clickpoint, backMenuMethod);
				  };


			Func<int, Action<Coordinate, Point, object>> setRollThreshold = (threshold) =>
					(coord, cpRoll, objThreshold) =>
					{
						settings.AHRSRollAlertThreshold = threshold;
						settings.Save();
						SettingsMenu_AHRSAlerts(clickpoint, backMenuMethod);
					};

			// The tag holds the current pitch threshold, but the radio marks are taken from the
			// saved setting. The option 1000 is shown as DISABLED by _AHRS_ThresholdDisplayName.
			Action<Coordinate, Point, object> showPitchThresholds = (coord, cpPitch, tag) =>
			{
				int current = (int)tag;
				PopupMenu mnu = new PopupMenu("Select Pitch Threshold", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);

				_AHRS_AddMenuItem(mnu, settings.AHRSPitchAlertThreshold, setPitchThreshold, 20, 25, 30, 40, 50, 1000);

				mnu.Show(SettingsMenu_AHRSAlerts);
			};

			// Same pattern as the pitch submenu, with its own list of roll options that also ends
			// in 1000 (DISABLED).
			Action<Coordinate, Point, object> showRollThresholds = (coord, cpRoll, tag) =>
			{
				int current = (int)tag;
				PopupMenu mnu = new PopupMenu("Select Roll Threshold", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);
				
				_AHRS_AddMenuItem(mnu, settings.AHRSRollAlertThreshold, setRollThreshold, 30, 40, 50, 60, 1000);

				mnu.Show(SettingsMenu_AHRSAlerts);
			};


			// Flips the sound flag and saves it; unlike the threshold handlers, the menu is
			// rebuilt only on the next tick.
			Action<Coordinate, Point, object> toggleMute = (coord, cpToggleMute, tag) =>
			{
				settings.AHRSPlayAlertSound = !settings.AHRSPlayAlertSound;
				settings.Save();

				// Allow the system to tick once, before refreshing the menu.
				Platform.Instance.ExecuteOnNextTick( () =>
				{
					SettingsMenu_AHRSAlerts(clickpoint, backMenuMethod);
				}
				);
			};


			popupMenu.AddItem("Play Alert Sounds", popupMenu.CheckImage(settings.AHRSPlayAlertSound), null, toggleMute);

			// Each label embeds the saved value's display text, and its tag passes that value on
			// to the submenu handler.
			popupMenu.AddItem("Pitch Threshold (" + _AHRS_ThresholdDisplayName(settings.AHRSPitchAlertThreshold) + ")", 
								forwArrowImgPath, settings.AHRSPitchAlertThreshold, showPitchThresholds);
			popupMenu.AddItem("Roll Threshold (" + _AHRS_ThresholdDisplayName(settings.AHRSRollAlertThreshold) + ")",
								forwArrowImgPath, settings.AHRSRollAlertThreshold, showRollThresholds);

			// The recalibrate and clear items are added only while the gyro is attached.
			if (GyroController.Instance.IsAttached)
			{
				popupMenu.AddItem("Recalibrate to Level", forwArrowImgPath, RecalibrateAHRS);
				
				// Only add an option to clear calib if the values are non-zero.
				if (CurrentState.Settings.PitchAdjustment != 0  || CurrentState.Settings.RollAdjustment != 0)
				{ 
					popupMenu.AddItem("Clear calibration", forwArrowImgPath, ClearCalibAHRS);
				}
			}

			popupMenu.Show(backMenuMethod);
		}


		/// <summary>
		/// Adds one item per threshold in the order given and marks the one equal to current. If
		/// current matches none of them (for example 35), no item is marked. The factory passed in
		/// is used for both pitch and roll.
		/// </summary>
		private static void _AHRS_AddMenuItem(PopupMenu menu, int current, Func<int, Action<Coordinate, Point, object>> setPitchThreshold, params int[] thresholds)
		{
			foreach (int alertThreshold in thresholds)
			{
				menu.AddItem(_AHRS_ThresholdDisplayName(alertThreshold),
								RadioImage(current == alertThreshold), null,
								setPitchThreshold(alertThreshold)
							);
			}
		}

		/// <summary>
		/// Any value of 90 or more reads as DISABLED: 1000 gives "DISABLED", 25 gives "25 deg".
		/// </summary>
		private static string _AHRS_ThresholdDisplayName(int threshold)
		{
			if (threshold >= 90)
			{
				return "DISABLED";
			}
			return threshold.ToString() + " deg";
		}

		#endregion
		/// <summary>
		/// Attempt a REST POST Command on the Stratux
		/// </summary>
		/// <returns><c>true</c>, if stratux command was _sent, <c>false</c> otherwise.</returns>
		/// <param name="cmd">Command.</param>
		private static bool _SendStratuxCommand(string cmd)
		{
			string _StratuxBaseURL = "http://" + CurrentState.Settings.StratuxAddress + "/";
			// Used as the request timeout, so GetResponse gives up after five seconds.
			const int _StratuxTimeout = 5000; // ms

			try
			{
				// Generate a POST (with an empty content) to the command path
				string commandURL = _StratuxBaseURL + cmd;
				// A malformed address makes the Uri constructor throw; the catch below turns that
				// into a false return.
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(commandURL));
				request.Method = "POST";
				request.Timeout = _StratuxTimeout;

				request.ContentType = "application/x-www-form-urlencoded";
				// A POST with no body: the length is zero and no request stream is written.
				request.ContentLength = 0; // <-- Content
				// GetResponse throws WebException on a timeout or an error status. That is caught
				// below, so a failure only logs, and the caller shows its own message.
				WebResponse wResponse = request.GetResponse();
				StreamReader streamReader = new StreamReader(wResponse.GetResponseStream());
				string result = streamReader.ReadToEnd();
				streamReader.Close();
				wResponse.Close();
				// On success the response text is logged and shown to the user before true is
				// returned.
				Log.Warn("Stratux Command Sent: {0} = {1}", cmd, result);
				iMessageBox.ShowModal(null, "Stratux Command sent: " + cmd + "\n\nResult = '" + result + "'",
									  "Stratux Command Sent", iMessageBox.Buttons.OK);
				return true;
			}
			catch (Exception ex)
			{
				Log.Warn("_SendStratuxCmd() - failed: {0}, {1}", cmd, ex.Message);
			}
			return false;
		}


		/// <summary>
		/// Adapts _ClearCalibAHRS to the menu handler signature; all three arguments are ignored.
		/// </summary>
		public static void ClearCalibAHRS(Coordinate coord, Point mouseLoc, object tag)
		{
			_ClearCalibAHRS();
		}


		/// <summary>
		/// Zeroing both offsets means RecalibrateAHRS next computes its correction from the raw
		/// gyro readings alone.
		/// </summary>
		private static void _ClearCalibAHRS()
		{
			CurrentState.Settings.PitchAdjustment = 0;
			CurrentState.Settings.RollAdjustment = 0;
			CurrentState.Settings.Save();
		}


		/// <summary>
		/// Two paths. If a device with IsStratux is active and the user picks its button, a remote
		/// cage command is sent. Otherwise local pitch/roll offsets are computed from the gyro and
		/// stored.
		/// </summary>
		public static void RecalibrateAHRS(Coordinate coord, Point mouseLoc, object tag)
		{
			AdsbController adsbController = AdsbController.GetActiveDevice();

			// Without an active device flagged IsStratux, the prompt is skipped and local
			// calibration runs directly.
			if (adsbController != null && adsbController._adsbDevice != null &&
				adsbController._adsbDevice.IsStratux)
			{
				// Ask if they want to recalibrate just the Stratux or the iFly EFB:
				iMessageBox.HighlightButtonIndex = 2;
				iDialogResult res = iMessageBox.ShowModal(null,
								   "Do you want to recalibrate AHRS on your Stratux or iFly EFB?",
								   "Recalibrate AHRS Options", iMessageBox.Buttons.YesNo,
								   "Stratux", "iFly EFB");
				// Yes is the first custom button. The other choice falls through to local
				// calibration below.
				if (res == iDialogResult.Yes)
				{
					// Make sure to clear out Recalibration on the GyroController:
					CurrentState.Settings.PitchAdjustment = 0;
					// The zeroed offsets are saved before the command is sent, so they stay zero
					// even if it fails.
					CurrentState.Settings.RollAdjustment = 0;
					CurrentState.Settings.Save();

					// Just recalibrate the Stratux, and NOT the iFly EFB
					if (!_SendStratuxCommand("cageAHRS"))
					{
						iMessageBox.ShowModal(null, "The Stratux Recalibration seems to have failed.  You may have to recalibrate the iFly EFB instead.",
											  "Stratux Recalibration - Failed Response", iMessageBox.Buttons.OK);
					}
					return;
				}
			}

			// Calculate how much adjustment we might do:
			int pitch = -(GyroController.Instance.Pitch - CurrentState.Settings.PitchAdjustment);
			int roll = -(GyroController.Instance.Roll - CurrentState.Settings.RollAdjustment);

			// Only allow recalibrate if err is limited.
			if (Math.Abs(pitch) <= 15 && Math.Abs(roll) <= 15)
			{
				// The negated values are stored as the new adjustments.
				CurrentState.Settings.PitchAdjustment = pitch;
				CurrentState.Settings.RollAdjustment = roll;
				CurrentState.Settings.Save();
				string resultMsg = "Pitch/Roll recalibration is complete." +
					"\n\nPitch Correction = " + pitch.ToString() + " (deg)" +
					"\nRoll  Correction = " + roll.ToString() + " (deg)";

				iMessageBox.Show(CurrentState.AppForm, resultMsg, "Recalibration Complete", iMessageBox.Buttons.OK);
				return;
			}
			else
				_ClearCalibAHRS();

			Log.Warn("GyroController.Recalibrate failed, too much error: Pitch: {0} vs {1}, Roll: {2} vs {3}",
					GyroController.Instance.Pitch, CurrentState.Settings.PitchAdjustment,
					GyroController.Instance.Roll, CurrentState.Settings.RollAdjustment);
			// Negating again shows the measured error: a correction of -20 is shown as Pitch = 20.
			string failedResultMsg = "Unable to recalibrate, please be sure your AHRS device is within 15 degrees of true." +
				"\n\n" +
				"   Pitch = " + (-pitch).ToString() + " (deg)\n" +
				"   Roll  = " + (-roll).ToString() + " (deg)";
			iMessageBox.Show(CurrentState.AppForm, failedResultMsg, "Unable to Recalibrate", iMessageBox.Buttons.OK);
		}




		/// <summary>
		/// Point-only overload that forwards with a null coordinate and tag.
		/// </summary>
		public static void SettingsMenu_ElevationHighlights(Point clickpoint)
		{
			SettingsMenu_ElevationHighlights(Coordinate.Null, clickpoint, null);
		}
        public static void SettingsMenu_ElevationHighlights(Coordinate clickCoord, Point clickpoint, object tag)
		{

			// A range below 1 reads Disabled and one above 1000 reads Unlimited. The radius menu's
			// 40000 shows as Unlimited, and 25 shows as "25 nm".
			int range = CurrentState.Settings.ElevationHighlights.RangeNM;
			string distanceStr = range.ToString() + " nm";
			if (range < 1) // disabled
				distanceStr = "Disabled";
			else if (range > 1000) // unlimited
				distanceStr = "Unlimited";

			ElevationHighlightsLayer.HighlightMode visualizeTerrainMode = CurrentState.Settings.ElevationHighlights.Mode;
			string modeStr = CurrentState.Settings.ElevationHighlights.ModeName;

			PopupMenu popupMenu = new PopupMenu("Terrain Highlight Settings", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);
			string forwArrowImgPath = popupMenu.ForwardImgPath;

            popupMenu.AddItem("Show Highlights On Map", popupMenu.CheckImage(CurrentState.Settings.ShowTerrainOnMap), 
                              _ToggleTerrainOnMap);

			popupMenu.AddItem("Mode (" + modeStr + ")", forwArrowImgPath, SettingsMenu_ElevationHighlightsMode);
			// The radius item is hidden by comparing the mode's display name with the text
			// "Disabled".
			if (modeStr != "Disabled")
			{
					popupMenu.AddItem("Radius (" + distanceStr + ")", forwArrowImgPath, SettingsMenu_ElevationHighlightsDistance);
			}

            var slider = new MainMenuController.TerrainLayerOpacitySetter();
            // The label shows the percentage returned by the static
            // TerrainLayerOpacitySetter.GetOpacity.
            popupMenu.AddItem("Set Opacity (" + TerrainLayerOpacitySetter.GetOpacity().ToString() + "%)", ImPath.UI("Settings.png"), 
                              SettingsMenu_ElevationHighlightsOpacity);

            // Back returns to SettingsMenu_CollisionAlerts.
            popupMenu.Show(SettingsMenu_CollisionAlerts);
		}

        private static void _ToggleTerrainOnMap(Coordinate coord, Point mouseLoc, object tag)
        {
            CurrentState.Settings.ShowTerrainOnMap = !CurrentState.Settings.ShowTerrainOnMap;
        }

        /// <summary>
        /// Opens the opacity form with a new setter instance.
        /// </summary>
        public static void SettingsMenu_ElevationHighlightsOpacity(Coordinate clickCoord, Point clickpoint, object tag)
        {
            var slider = new MainMenuController.TerrainLayerOpacitySetter();
                UI.Instance.ShowOpacityForm(slider);
        }

        /// <summary>
        /// The mode menu is built from the Modes list; each label is looked up by casting the mode
        /// to an int index into ModeNames, so that array's order must match the enum values.
        /// </summary>
        public static void SettingsMenu_ElevationHighlightsMode(Coordinate clickCoord, Point clickpoint, object tag)
		{
			Settings settings = CurrentState.Settings;

			PopupMenu popupMenu = new PopupMenu("Terrain Highlights Mode", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);
			string forwArrowImgPath = popupMenu.ForwardImgPath;

			ElevationHighlightsLayer.HighlightMode currentMode = CurrentState.Settings.ElevationHighlights.Mode;
			Func<ElevationHighlightsLayer.HighlightMode, string> checkMode = (mode) => RadioImage(currentMode == mode);

			foreach (ElevationHighlightsLayer.HighlightMode renderMode in ElevationHighlightsLayer.ElevationHighlightsSettings.Modes)
			{
				popupMenu.AddItem(ElevationHighlightsLayer.ElevationHighlightsSettings.ModeNames[(int)renderMode],
								  checkMode(renderMode), renderMode, ElevationHighlights_SetMode);
			}

			// When opened from a vertical profile view (the tag), picking a mode does not reopen
			// the terrain settings, and the menu has no back target.
			ElevationHighlights_SetMode_CloseOnSet = tag is IVerticalProfileView;
			if (ElevationHighlights_SetMode_CloseOnSet)
				popupMenu.Show();
			else
				popupMenu.Show(SettingsMenu_ElevationHighlights);
		}

		/// <summary>
		/// Offers 25, 50 and 100 nm, plus 40000 for Unlimited; 40000 is above 1000, so the parent
		/// menu labels it Unlimited.
		/// </summary>
		private static void SettingsMenu_ElevationHighlightsDistance(Coordinate clickCoord, Point clickpoint, object tag)
		{
			Settings settings = CurrentState.Settings;

			PopupMenu popupMenu = new PopupMenu("Terrain Highlights Radius", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);
			string forwArrowImgPath = popupMenu.ForwardImgPath;

			Func<int, string> checkDistance = (distance) => RadioImage(settings.ElevationHighlights.RangeNM == distance);
			popupMenu.AddItem("25 nm", checkDistance(25), 25, ElevationHighlights_Distance_SetDistanceNM)
					.AddItem("50 nm", checkDistance(50), 50, ElevationHighlights_Distance_SetDistanceNM)
					.AddItem("100 nm", checkDistance(100), 100, ElevationHighlights_Distance_SetDistanceNM)
					.AddItem("Unlimited", checkDistance(40000), 40000, ElevationHighlights_Distance_SetDistanceNM);

			popupMenu.Show(SettingsMenu_ElevationHighlights);
		}


		/// <summary>
		/// Saves the mode and sets the map's IsThrobbing from the new settings' IsFlashing.
		/// </summary>
		private static void ElevationHighlights_SetMode(Coordinate clickCoord, Point clickpoint, ElevationHighlightsLayer.HighlightMode mode)
		{
			CurrentState.Settings.ElevationHighlights.Mode = mode;
			CurrentState.Settings.Save();
            CurrentState.AviationMap._map.IsThrobbing = CurrentState.Settings.ElevationHighlights.IsFlashing;

            // Point is a struct, so this shift is local: it moves the reopened menu 100 px left,
            // clamped at 0 (X 60 becomes 0, X 300 becomes 200).
            clickpoint.X -= 100;
			if (clickpoint.X < 0)
				clickpoint.X = 0;

            // Only reopens the terrain settings when the mode menu was not opened from a vertical
            // profile view.
            if (!ElevationHighlights_SetMode_CloseOnSet)
                SettingsMenu_ElevationHighlights(Coordinate.Null, clickpoint, null);
		}


		/// <summary>
		/// Saves the radius, then reopens the parent menu shifted 100 px left, clamped at 0.
		/// </summary>
		private static void ElevationHighlights_Distance_SetDistanceNM(Coordinate clickCoord, Point clickpoint, int distance)
		{
			CurrentState.Settings.ElevationHighlights.RangeNM = distance;
			CurrentState.Settings.Save();

			clickpoint.X -= 100;
			if (clickpoint.X < 0)
				clickpoint.X = 0;

			SettingsMenu_ElevationHighlights(Coordinate.Null, clickpoint, null);
		}

		#region VST

		/// <summary>
		/// Adapts the Point overload to the menu handler signature.
		/// </summary>
		private static void SettingsMenu_VST(Coordinate clickCoord, Point clickpoint, object tag)
		{
			SettingsMenu_VST(clickpoint);
		}
		public static void SettingsMenu_VST(Point clickpoint)
		{
			Settings settings = CurrentState.Settings;
			// Raises any distance below 1 to 1 in memory; nothing is saved here.
			if (settings.VSTDistanceFromAirportNM < 1)
				settings.VSTDistanceFromAirportNM = 1;

			string aptDistStr = settings.VSTDistanceFromAirportNM.ToString() + " nm";

			PopupMenu popupMenu = new PopupMenu("VST Settings", Coordinate.Null, clickpoint, CurrentState.AppForm);
			string forwArrowImgPath = popupMenu.ForwardImgPath;

			string modeStr = _GetWarningModeString(settings.VSTAlertMode);

			Func<WarningMode, string> checkMode = (mode) => RadioImage(settings.VSTAlertMode == mode);

			// The tag is unboxed as WarningMode. The menu reopens at the outer captured
			// clickpoint, not at the handler's clickPoint.
			Action<Coordinate, Point, object> setMode =
				(coord, clickPoint, obj) =>
				{
					settings.VSTAlertMode = (WarningMode)obj;
					settings.Save();
					SettingsMenu_VST(clickpoint);
				};

			Action<Coordinate, Point, object> showModes =
				(coord, clickPoint, obj) =>
				{
					// The warning-mode submenu is built inline, with the back button returning to
					// SettingsMenu_VST.
					new PopupMenu("Select Warning Mode", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm)
						.AddItem("Do not Alert", checkMode(WarningMode.Disabled), WarningMode.Disabled, setMode)
						.AddItem("Show Alert Button", checkMode(WarningMode.ShowButton), WarningMode.ShowButton, setMode)
						.AddItem("Show Alert Message", checkMode(WarningMode.PopUp), WarningMode.PopUp, setMode)
						.Show(SettingsMenu_VST);
				};




			popupMenu.AddItem("Alert Mode " + modeStr, forwArrowImgPath, null, showModes);
			popupMenu.AddItem("Pattern Distance (" + aptDistStr + ")", forwArrowImgPath, SettingsMenu_VST_AptDist);

			// Back returns to SettingsMenu_AlertsAndWarnings.
			popupMenu.Show(SettingsMenu_AlertsAndWarnings);
		}

		/// <summary>
		/// Maps the three known modes to bracketed labels; any other value returns "Disabled"
		/// without brackets.
		/// </summary>
		private static string _GetWarningModeString(WarningMode mode)
		{
			switch (mode)
			{
				case WarningMode.Disabled: return "(No Alert)";
				case WarningMode.PopUp: return "(Show Message)";
				case WarningMode.ShowButton: return "(Show Button)";
			}
			return "Disabled";
		}

		/// <summary>
		/// Six fixed distances; a saved value such as 4 matches no radio mark.
		/// </summary>
		private static void SettingsMenu_VST_AptDist(Coordinate clickCoord, Point clickpoint, object tag)
		{
			PopupMenu aptDistMenu = new PopupMenu("Pattern Arrival Distance", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);

			aptDistMenu.AddItem("1 Nautical Mile", RadioImage(CurrentState.Settings.VSTDistanceFromAirportNM == 1), 1, SettingsMenu_SetVSTDistApt)
					   .AddItem("2 Nautical Miles", RadioImage(CurrentState.Settings.VSTDistanceFromAirportNM == 2), 2, SettingsMenu_SetVSTDistApt)
					   .AddItem("3 Nautical Miles", RadioImage(CurrentState.Settings.VSTDistanceFromAirportNM == 3), 3, SettingsMenu_SetVSTDistApt)
					   .AddItem("5 Nautical Miles", RadioImage(CurrentState.Settings.VSTDistanceFromAirportNM == 5), 5, SettingsMenu_SetVSTDistApt)
					   .AddItem("7 Nautical Miles", RadioImage(CurrentState.Settings.VSTDistanceFromAirportNM == 7), 7, SettingsMenu_SetVSTDistApt)
					   .AddItem("10 Nautical Miles", RadioImage(CurrentState.Settings.VSTDistanceFromAirportNM == 10), 10, SettingsMenu_SetVSTDistApt)
					   .Show(SettingsMenu_VST);
		}

		/// <summary>
		/// The int tag is the chosen distance. It is saved, then the VST menu reopens through the
		/// handler-signature overload, 100 px left and clamped at 0.
		/// </summary>
		private static void SettingsMenu_SetVSTDistApt(Coordinate clickCoord, Point clickpoint, int tag)
		{
			CurrentState.Settings.VSTDistanceFromAirportNM = tag;
			CurrentState.Settings.Save();

			clickpoint.X -= 100;
			if (clickpoint.X < 0)
				clickpoint.X = 0;

			SettingsMenu_VST(clickCoord, clickpoint, null);
		}

		#endregion

		private static void SettingsMenu_AutoTrackMode(Coordinate clickCoord, Point clickpoint, object tag)
		{
			SettingsMenu_AutoTrackMode(clickpoint);
		}
		/// <summary>
		/// Only one component is shown: Minutes if it is above 0, else Seconds. So 90 s would read
		/// "1 Minutes"; every offered value is either whole minutes or under a minute.
		/// </summary>
		private static void SettingsMenu_AutoTrackMode(Point clickpoint)
		{
			Settings settings = CurrentState.Settings;

			string trackDuration;
			if (settings.AutoTrackInterval.Minutes > 0)
				trackDuration = settings.AutoTrackInterval.Minutes.ToString() + " Minutes";
			else
				trackDuration = settings.AutoTrackInterval.Seconds.ToString() + " Seconds";

			PopupMenu popupMenu = new PopupMenu("Auto-Track Aircraft", Coordinate.Null, clickpoint, CurrentState.AppForm);

			// The centering item's tag is this clickpoint, so its handler can reopen the menu at
			// the same spot.
			popupMenu.AddItem("Disabled", RadioImage(settings.AutoTrackMode == AviationMap.AutoTrackMode.Disabled), AviationMap.AutoTrackMode.Disabled, SetAutoTrackMode)
					.AddItem("Enabled", RadioImage(settings.AutoTrackMode == AviationMap.AutoTrackMode.Enabled), AviationMap.AutoTrackMode.Enabled, SetAutoTrackMode)
					.AddItem("Enabled when Moving", RadioImage(settings.AutoTrackMode == AviationMap.AutoTrackMode.EnabledWhenInMotion), AviationMap.AutoTrackMode.EnabledWhenInMotion, SetAutoTrackMode)
					.AddItem("Resume Time (" + trackDuration + ")", popupMenu.ForwardImgPath, AutoTrackMode_Duration)
                    .AddItem("Center Aircraft (no skew)", popupMenu.CheckImage(CurrentState.Settings.KeepAircraftCenteredInFlight), clickpoint, AutoTrackMode_ToggleCentering);
			// Back returns to SettingsMenu_MapSettings.
			popupMenu.Show(SettingsMenu_MapSettings);
		}


        /// <summary>
        /// Reopens at prevClickpoint, taken from the tag, instead of at the point of the click on
        /// the item.
        /// </summary>
        private static void AutoTrackMode_ToggleCentering(Coordinate clickCoord, Point clickpoint, Point prevClickpoint)
        {
            CurrentState.Settings.KeepAircraftCenteredInFlight = !CurrentState.Settings.KeepAircraftCenteredInFlight;
            CurrentState.Settings.Save();
            SettingsMenu_AutoTrackMode(prevClickpoint);
        }

		private static void AutoTrackMode_Duration(Coordinate clickCoord, Point clickpoint, object tag)
		{
			Settings settings = CurrentState.Settings;

			PopupMenu popupMenu = new PopupMenu("Auto-Resume Time", Coordinate.Null, _GetClickPoint(), CurrentState.AppForm);

			// Marks are set by exact TimeSpan equality, so 60 s matches the "1 Minute" item.
			Func<int, string> checkSeconds = (duration) => RadioImage(settings.AutoTrackInterval == TimeSpan.FromSeconds(duration));
			Func<int, string> checkMinutes = (duration) => RadioImage(settings.AutoTrackInterval == TimeSpan.FromMinutes(duration));

			popupMenu.AddItem("10 Seconds", checkSeconds(10), TimeSpan.FromSeconds(10), SetAutoTrackDuration)
					.AddItem("15 Seconds", checkSeconds(15), TimeSpan.FromSeconds(15), SetAutoTrackDuration)
					.AddItem("20 Seconds", checkSeconds(20), TimeSpan.FromSeconds(20), SetAutoTrackDuration)
					.AddItem("30 Seconds", checkSeconds(30), TimeSpan.FromSeconds(30), SetAutoTrackDuration)
					.AddItem("1 Minute", checkMinutes(1), TimeSpan.FromMinutes(1), SetAutoTrackDuration)
					.AddItem("2 Minute", checkMinutes(2), TimeSpan.FromMinutes(2), SetAutoTrackDuration)
					.AddItem("5 Minutes", checkMinutes(5), TimeSpan.FromMinutes(5), SetAutoTrackDuration)
					.AddItem("10 Minutes", checkMinutes(10), TimeSpan.FromMinutes(10), SetAutoTrackDuration);

			// Back returns to SettingsMenu_AutoTrackMode.
			popupMenu.Show(SettingsMenu_AutoTrackMode);
		}

		private static void SetAutoTrackDuration(Coordinate coord, Point clickpoint, TimeSpan duration)
		{
			// Applies the interval to the live map in milliseconds (2 minutes gives 120000) before
			// saving it.
			CurrentState.AviationMap.AutoTrackIntervalMsec = (int)duration.TotalMilliseconds;

			CurrentState.Settings.AutoTrackInterval = duration;
			CurrentState.Settings.Save();

			clickpoint.X -= 100;
			if (clickpoint.X < 0)
				clickpoint.X = 0;

			SettingsMenu_AutoTrackMode(clickpoint);
		}

		/// <summary>
		/// Updates both the live map and the settings, then opens the parent map settings rather
		/// than this menu, 100 px left and clamped at 0.
		/// </summary>
		private static void SetAutoTrackMode(Coordinate coord, Point clickpoint, AviationMap.AutoTrackMode autoTrackMode)
		{
			CurrentState.AviationMap.AutoTracking = autoTrackMode;
			CurrentState.Settings.AutoTrackMode = autoTrackMode;
			CurrentState.Settings.Save();

			clickpoint.X -= 100;
			if (clickpoint.X < 0)
				clickpoint.X = 0;

			SettingsMenu_MapSettings(clickpoint);
		}

	}
}
