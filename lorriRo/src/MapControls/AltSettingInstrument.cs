/*
 * Displays the altimeter setting and lets the user choose where it comes from. Rendering shows
 * 29.92 at or above 18,000 ft; otherwise it shows a METAR pressure the user picked, which is kept
 * only in this class, or else OwnshipReport's setting, which is either the nearest METAR or a
 * manual override. A tap either acknowledges a pending pressure-change warning or opens a popup
 * menu whose callbacks switch modes, pick nearby METARs, set the override expiration or set the
 * warning threshold, and usually reopen the menu. The text flickers when an override has expired,
 * when the auto pressure is stale, or when a change warning is pending.
 */
using System;
using System.Linq;
using lorriRo.Adsb;
using lorriRo.Adsb.Messages;
using lorriRo.Forms;
using lorriRo.MapControls;
using static lorriRo.Weather;
using static lorriRo.Weather.Controller;

namespace lorriRo.MapControls
{
	public class AltSettingInstrument : InstrumentControl
	{
		/*
		 * Behavior:
		 * ---------
		 * AltSetting supports one shot acknowledgement for suggestions (warnings) to update the AltSettting.
		 * AltSetting is always in one of two modes:  AUTO or MANUAL.
		 * In AUTO mode, AltSetting is set to the closest updated pressure from metars, and if out-of-date, or further away, not used.
		 * In Manual mode, the AltSetting is set to the value set by the user, and never changes, unless set to another value by the user.
		 * 
		 */
		Time _expirationTime = Time.Null;
		/// <summary>
		/// Minutes an override lasts, read from settings; 0 or less means the override never
		/// expires.
		/// </summary>
		int _expirationMinutes = CurrentState.Settings.AltSettingExpire;
		Time _selectMetarRefreshTime = Time.Zero;
		/// <summary>
		/// Anchors the main menu, including when submenu callbacks reopen it through _ShowMenu.
		/// </summary>
		System.Drawing.Point _lastClickLoc;
		/// <summary>
		/// (SPECIAL!) This property must never change the pressure of CurrentState.Aircraft.  The purpose of this class is to view what the original pressure is, and then possibly display
		/// a different one to use.  But we must always keep the original pressure around so we don't accidentally use a suggested pressure (_selectedMetarPressure).
		/// Further complicating the issue is the fact that the __selectedMetarPressure can have been deleted during METAR downloading but the user has chosen one for setting this pressure,
		/// but not for AircraftController.
		/// </summary>
		MetarPressure __selectedMetarPressure;
		/// <summary>
		/// Remembered so the nearby-METAR list can highlight the last pick.
		/// </summary>
		String5 _lastSelectedMetarID;
		const char PlusMinus = '±';

		/// <summary>
		/// Minute choices for the expiration submenu; NEVER (0) is added separately.
		/// </summary>
		static int[] s_Expirations = new int[] { 15, 20, 30, 45, 60, 90 };
		/// <summary>
		/// Warning thresholds in inHg; NEVER (0) is added separately.
		/// </summary>
		static double[] s_WarnThresholds = new double[] { .01, .02, .05, .1, .15, .20 };

		public override void GetInstrumentText(ref string text, ref string subText)
		{
			Altitude alt = CurrentState.PersistentState.CurrentAltitude;
			if (alt.Feet >= 18000)
			{
				text = "^ 29.92 ^";
			}
			else	//Manual or Auto
			{
				// A user-picked METAR pressure takes priority over OwnshipReport in every mode.
				if (this._selectedMetarPressure != null)	//No matter Manual or Auto, use this value.
				{
					text = _selectedMetarPressure.Pressure.DisplayString();
				}
				else
				{
					OwnshipReport report = OwnshipReport.Current;
					// The closest METAR is refreshed on each render so the validity check below is
					// current.
					report.UpdateClosestMetarWithPressure();

					if (report.IsAltimeterPressureSettingValid)
					{
						text = report.AltimeterPressureSetting.ToString("00.00");
					}
					else
					{
						text = "unavail";
					}
				}
			}
		}
		/// <summary>
		/// Checked in priority order: an expired override, then, outside manual mode, a closest
		/// pressure that exists but is no longer valid, then a pending pressure-change warning in
		/// any mode.
		/// </summary>
		protected override bool _IsFlickering()
		{
			if (_IsExpired())
			{
				return true;
			}
			OwnshipReport report = OwnshipReport.Current;
			//Only flicker/popup when we're not in Manual mode...
			if (!report.IsAltimeterPressureSettingOverridden)
			{
				if (report.ClosestMetarPressure != null && !report.IsClosestMetarPressureValid)
				{
					return true;
				}
			}
			if (report.WarnUserOfPressureChange)
			{
				return true;
			}
			return false;
		}
		public override string InstrumentName
		{
			get { return "AltSetting"; }
		}
		public override string LabelText
		{
			get { return "Alt. Setting"; }
		}
		public override bool IsRelevant
		{
			get { return true; }
		}
		public override void OnClick(string reason, MapControl mapControl, int x, int y)
		{
			base.OnClick(reason, mapControl, x, y);

			this._lastClickLoc = new System.Drawing.Point(x, y);
			
			_ShowMenu();
		}
		MetarPressure _selectedMetarPressure
		{
			get { return __selectedMetarPressure; }
			// Logs only when the reference changes, so repeated assignments of the same value stay
			// quiet.
			set
			{
				if (value != this.__selectedMetarPressure)
				{
					__selectedMetarPressure = value;
					if (__selectedMetarPressure == null)
						Log.Info("Altimeter-MetarPressure - set to NULL");
					else
						Log.Info("Altimeter-MetarPressure - set to: {0} = {1}", this.__selectedMetarPressure.Metar.AirportID, this.__selectedMetarPressure.Pressure);
				}
			}
		}
		bool _IsExpired()
		{
			// An expiration of Time.Null never expires.
			return _expirationTime.IsValid && Time.ApplicationTime > this._expirationTime;
		}
		void _SelectResetExpiration(Coordinate coord, System.Drawing.Point mouseLoc, object tag)
		{
			_ResetExpiration();
		}
		/// <summary>
		/// Restarts the override countdown from now, or clears it when the duration is 0 or less,
		/// and forces a full redraw.
		/// </summary>
		void _ResetExpiration()
		{
			if (this._expirationMinutes <= 0)
				this._expirationTime = Time.Null;
			else
				this._expirationTime = Time.ApplicationTime + Time.FromMinutes(this._expirationMinutes);
			this._forceFullRender = true;
		}
		/// <summary>
		/// Makes the next pressure update due now and refreshes the closest METAR before deciding
		/// anything. If a change warning is pending, this tap only acknowledges it, so the menu
		/// opens on the next tap.
		/// </summary>
		void _ShowMenu()
		{
			CurrentState.WeatherController.TimeForNextPressureUpdate = Time.Zero;
			OwnshipReport report = OwnshipReport.Current;
			report.UpdateClosestMetarWithPressure();
			this.IsDirty = true;
			if (report.WarnUserOfPressureChange)
			{
				report.AcknowledgeAltimeterSetting();
				return;
			}

			PopupMenu menu = new PopupMenu("Altimeter Setting", Coordinate.Null, this._lastClickLoc);

			if (this._IsExpired())
			{
				menu.AddItem("Reset Expiration", "Reset", _SelectResetExpiration);
				menu.HighlightLastItem();
			}
			// While a METAR is selected, the mode is neither manual nor auto, so the expiration
			// row below is shown.
			bool isManual = report.IsAltimeterPressureSettingOverridden && _selectedMetarPressure == null;
			bool isAuto = !report.IsAltimeterPressureSettingOverridden && _selectedMetarPressure == null;
			Metar.Stub mcStub = report.ClosestMetarWithPressure;
			if (mcStub.IsValid && report.ClosestMetarPressure != null)
			{
				string autoText = "Nearest: " + mcStub.AirportID.Value + " / " + report.ClosestMetarPressure.ToDisplayString();
				// The tag false means "not overridden", so this row switches to auto mode in
				// _MenuSelectAutoOrManual.
				menu.AddItem(autoText, menu.RadioImage(isAuto), false, _MenuSelectAutoOrManual);
				if (isAuto)
					menu.HighlightLastItem();

				//If the AltSetting is manually set, or if the user picked a Metar pressure from the Context Options menu, then show the metar from that menu.
				if (this._selectedMetarPressure != null)
				{
					string selMetarText = "Selected: " + this._selectedMetarPressure.Metar.AirportID.Value + " / " + this._selectedMetarPressure.Pressure.ToDisplayString();
					menu.AddItem(selMetarText, menu.RadioImage(true), this._SelectFromNearbyMetars);
					menu.HighlightLastItem();
				}
				else
				{
					menu.AddItem("Select Metar", menu.RadioImage(false), this._SelectFromNearbyMetars);
				}
			}
			else
			{
				menu.AddItem("No Metars Nearby", null, this._SelectNoMetars);
			}

			string manualText = isManual ? "Manual Setting: " + report.AltimeterPressureSetting.ToString("00.00") : "Manual Setting";
			menu.AddItem(manualText, menu.RadioImage(isManual), true, _MenuSelectAutoOrManual);
			if (isManual)
				menu.HighlightLastItem();			

			if (!isAuto)
			{
				if (this._expirationMinutes == 0)
				{
					menu.AddItem("Expiration: NEVER", null, this._SelectFromExpirations);
				}
				else
				{
					// Rounds up unless less than 5 s remain in the last minute. For example, 14
					// min 10 s is 850,000 ms; adding 55,000 gives 905,000, and dividing by 60,000
					// gives 15.
					int minRemaining = (int)(this._expirationTime - Time.ApplicationTime).Milliseconds + 55 * 1000;	//Add 55 seconds for rounding
					minRemaining /= (60 * 1000);	//convert to minutes
					menu.AddItem("Expiration: " + this._expirationMinutes.ToString() + " min\n(" + minRemaining.ToString() + " min remaining)", null, this._SelectFromExpirations);
				}
			}
			else
			{
				// The warning threshold is offered only in auto mode; a stored 0 reads as NEVER.
				string warnText = CurrentState.Settings.AltSettingWarningInHg == 0 ? "NEVER" : char.ToString(PlusMinus) + CurrentState.Settings.AltSettingWarningInHg.ToString() + " Hg";
				menu.AddItem("Warn Threshold: " + warnText, null, _SelectWarningThreshold);
			}
			menu.Show();
		}
		void _SelectFromNearbyMetars(Coordinate coord, System.Drawing.Point mouseLoc, object tag)
		{
			Coordinate location = CurrentState.PersistentState.CurrentLocation;
			// Searches 100 nm around ownship and shows at most the first 20 reports found.
			var sorted = CurrentState.WeatherController.FindNearbyPressureReports(location, 100);
			if (sorted.Count == 0)
			{
				_ShowNoMetarsMsg();
				return;
			}
			if (sorted.Count > 20)
				sorted.RemoveRange(20, sorted.Count - 20);

			PopupMenu menu = new PopupMenu("Select Nearby Metar", Coordinate.Null, mouseLoc);

			OwnshipReport rpt = OwnshipReport.Current;
			Metar.Stub stub = rpt.ClosestMetarWithPressure;
			String5 closestMetar = stub.IsValid && rpt.ClosestMetarPressure != null ? stub.AirportID : String5.Empty;
			foreach(var mp in sorted)
			{
				Distance dist = Utilities.Geo.FindDistance(location, mp.Metar.Location);
				menu.AddItem<MetarPressure>((string)mp.Metar.AirportID + " / " + mp.Pressure.DisplayString() + " (" + dist.ToStringNM() + ")",
						null, mp, _SelectMetar
					);
				// Highlights the last selected METAR and also the current closest one.
				if(mp.Metar.AirportID == this._lastSelectedMetarID || mp.Metar.AirportID == closestMetar)
					menu.HighlightLastItem();
			}

			menu.Show();
		}
		void _SelectMetar(Coordinate coord, System.Drawing.Point mouseLoc, MetarPressure mp)
		{
			// Picking a METAR restarts the override countdown and opens that METAR's context
			// options, restoring the map's tracking mode when they close.
			_ResetExpiration();
			this._lastSelectedMetarID = mp.Metar.AirportID;
			this._selectedMetarPressure = mp;
			ContextOptionsForm.SetTrackingModeOnClose = AviationMap.Instance.TrackingAirplane;
			UI.Instance.ShowContextOptions(mp.Metar.Location, mp.Metar, false, false);
		}
		void _SelectNoMetars(Coordinate coord, System.Drawing.Point mouseLoc, object tag)
		{
			_ShowNoMetarsMsg();
		}
		void _ShowNoMetarsMsg()
		{
			const string msg = "lorriRo could find no metars within a 100 nm radius which are less than 2 hours old and specify the altimeter pressure setting.\n\n"
				+ "You may need to get a fresh download of Wx data from the internet, or you can get metars from an active ADS-B device.  It's also possible that there just aren't any "
				+ "published metars within 100 nm of your ownship.";
			iMessageBox.ShowModal(null, msg, "No Nearby Metars Found");
		}
		void _SelectFromExpirations(Coordinate coord, System.Drawing.Point mouseLoc, object tag)
		{
			// Opening this submenu restarts the countdown even if no new duration is chosen.
			_ResetExpiration();
			PopupMenu menu = new PopupMenu("Set Override Expiration", coord, mouseLoc);
			bool isRadio;
			foreach (int minutes in s_Expirations)
			{
				isRadio = minutes == this._expirationMinutes;
				menu.AddItem<int>(minutes.ToString() + " minutes", menu.RadioImage(isRadio), minutes, this._SetExpirationDuration);
				if (isRadio)
					menu.HighlightLastItem();
			}
			isRadio = this._expirationMinutes == 0;
			menu.AddItem<int>("NEVER EXPIRE", menu.RadioImage(isRadio), 0, this._SetExpirationDuration);
			if (isRadio)
				menu.HighlightLastItem();
			menu.Show();
		}
		/// <summary>
		/// The chosen duration is saved to settings only here, then the main menu reopens to show
		/// it.
		/// </summary>
		void _SetExpirationDuration(Coordinate coord, System.Drawing.Point mouseLoc, int minutes)
		{
			this._expirationMinutes = minutes;
			_ResetExpiration();
			//Only save the expiration time when the user chooses it...
			CurrentState.Settings.AltSettingExpire = minutes;
			CurrentState.Settings.Save();			
			_ShowMenu();
		}
		void _SelectWarningThreshold(Coordinate coord, System.Drawing.Point mouseLoc, object tag)
		{
			PopupMenu menu = new PopupMenu("Set Warning Threshold", coord, mouseLoc);
			bool isRadio;
			string plsMinus = char.ToString(PlusMinus);
			foreach (double thresh in s_WarnThresholds)
			{
				// Exact equality works because stored values come from this same array or from 0.
				isRadio = thresh == CurrentState.Settings.AltSettingWarningInHg;
				string header = plsMinus + thresh.ToString() + " inHg";
				if (thresh == lorriRo.Application.Settings.DefaultAltSettingsInHg)
					header += " (Default)";
				menu.AddItem<double>(header, menu.RadioImage(isRadio), thresh, this._SetWarningThreshold);
				if (isRadio)
					menu.HighlightLastItem();
			}
			isRadio = CurrentState.Settings.AltSettingWarningInHg == 0;
			menu.AddItem<double>("NEVER WARN", menu.RadioImage(isRadio), 0, this._SetWarningThreshold);
			if (isRadio)
				menu.HighlightLastItem();
			menu.AddItem("Help", "ObstructionInfo", this._HelpForWarningThreshold);
			menu.HighlightLastItem();
			menu.Show();
		}
		void _HelpForWarningThreshold(Coordinate coord, System.Drawing.Point mouseLoc, object tag)
		{
			const string msg = "The Altimeter Setting Warning threshold sets the threshold where lorriRo gives you a subtle warning that the Altimeter setting has changed by the specified threshold (inHg).  "
			+ "This warning causes the text in the Altimeter Setting instrument to flash colors, to attract your attention to remind you to update your aircraft's altimeter setting.\n\n"
			+ "To acknowledge the warning, just tap on the instrument.\n\n"
			+ "You can disable this warning by setting it to \"NEVER WARN\".";
			iMessageBox.ShowModal(null, msg, "Help: Altimeter Warning Threshold");
			_ShowMenu();
		}
		void _SetWarningThreshold(Coordinate coord, System.Drawing.Point mouseLoc, double inHgThreshold)
		{
			CurrentState.Settings.AltSettingWarningInHg = inHgThreshold;
			CurrentState.Settings.Save();
			_ShowMenu();
		}
		/// <summary>
		/// isOverride is true for the Manual row and false for the Nearest row. Both paths
		/// acknowledge any pending warning first.
		/// </summary>
		void _MenuSelectAutoOrManual(Coordinate coord, System.Drawing.Point mouseLoc, bool isOverride)
		{
			OwnshipReport report = OwnshipReport.Current;
			report.IsAltimeterPressureSettingOverridden = isOverride;
			report.AcknowledgeAltimeterSetting();
			if (isOverride)
			{
				string input = UI.Instance.GetKeyboardNumericInput(null, "Altimeter Setting", "Done", CurrentState.Settings.AltSetting, true, false, 2, 5, false);
				bool isValid = false;
				if (!string.IsNullOrEmpty(input))
				{
					double dbl = report.AltimeterPressureSetting;
					//Numeric input doesn't send decimal points, put one in there...
					if (input.IndexOf('.') < 0 && input.Length > 2)
						input = input.Substring(0, 2) + "." + input.Substring(2);
					if (Utilities.TryParse(input, ref dbl))
					{
						dbl = MathUtil.Clamp(dbl, 28.0, 32.0);
						isValid = true;
						report.AltimeterPressureSetting = dbl;
						CurrentState.Settings.AltSetting = dbl.ToString();
						CurrentState.Settings.Save();
					}
				}
				// Empty or unparsable input leaves the override switched off, returning to auto
				// mode.
				if (!isValid)
					report.IsAltimeterPressureSettingOverridden = false;
				else
				{
					this._selectedMetarPressure = null;
					this._ResetExpiration();
				}
			}
			else //Auto
			{
				// Auto mode drops any picked METAR and the expiration, refreshes the nearest METAR
				// and shows it. If that METAR still makes the instrument flicker, the user is told
				// it is stale.
				this._selectedMetarPressure = null;
				this._expirationTime = Time.Null;
				CurrentState.WeatherController.TimeForNextPressureUpdate = Time.Zero;
				report.UpdateClosestMetarWithPressure();
				report.AcknowledgeAltimeterSetting();
				if (report.ClosestMetarWithPressure.IsValid)
					UI.Instance.ShowContextOptions(report.ClosestMetarWithPressure.Location, report.ClosestMetarWithPressure, false, false);
				if (this._IsFlickering())
				{
					string msg = "The current metar used for the Altimeter Setting is no longer valid (it's either expired, or is too far away).  "
						+ "lorriRo continues to show it to you for convenience, but we recommend that you manually set this to the correct value.";
					iMessageBox.ShowModal(null, msg, "Invalid Metar Pressure");
				}
			}
			//Redraw instrument since we set the values here...
			this.IsDirty = true;
		}
	}
}
