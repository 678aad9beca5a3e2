/*
 * Shows the flight-duration timer, as minutes and seconds under an hour and hours and minutes up
 * to 99 hours. A click opens a popup menu to reset the timer, start a new flight leg, or pick the
 * on-ground timeout that resets the timer. The chosen timeout is saved in settings, and the
 * default is stored as zero. Both reset actions ask for confirmation only when a flight or a
 * running timer would be discarded.
 */
using System;
using System.Drawing;
using lorriRo.Forms;

namespace lorriRo.MapControls {
	/// <summary>
	/// Instrument that show flight duration
	/// </summary>
	public class FlightTimeInstrument : InstrumentControl 
	{

		public override void OnClick(string reason, MapControl mapControl, int x, int y)
		{
			if (!CurrentState.InstConfigMode)
			{
				_ShowMenu(mapControl.Location);
			}
		}

		/// <summary>
		/// Show a popup menu at point with resetting actions
		/// </summary>
		/// <param name="point"></param>
		private void _ShowMenu(Point point)
		{
			PopupMenu menu = new PopupMenu("Flight Timer", Coordinate.Null, point, CurrentState.AppForm);

			// Reset Timer is offered only while the duration is above zero.
			if (FlightPhaseManager.Instance.CurrentFlightDuration.Milliseconds > 0)
			{
				menu.AddItem("Reset Timer", ImPath.UI("Check.png"), _ResetTimer);
			}
			menu.AddItem("Start New Flight Leg", ImPath.UI("Back.png"), _ResetFlightLog);

			int minutes = FlightPhaseManager.MinutesToResetFlightTimerOnGround();
			
			string minutesString = "On Ground Timeout: " + minutes.ToString() + " min";
			
			// From 120 minutes the label switches to whole hours: 240 gives "4 hrs", while 90
			// stays "90 min".
			if (minutes >= 120)
			{
				int hours = minutes / 60;
				minutesString = "On Ground Timeout: " + hours.ToString() + " hrs";
			}

			menu.AddItem(minutesString, (String)null, _SetOnGroundResetTimeout, null);
			menu.Show();
		}

		private void _SetOnGroundResetTimeout(Coordinate clickCoord, Point point, object tag)
		{
			PopupMenu menu = new PopupMenu("Set On Ground Timeout", Coordinate.Null, point, CurrentState.AppForm);
			_AddSetTimeoutSelection(menu, 5, 10, 20, 30, 60, 120, 240);

			menu.Show(_ShowMenu);
		}

		/// <summary>
		/// Each option's minute value is the item tag passed to _SetOnGroundResetTime. The default
		/// option is marked "(Default)", and the radio image is checked for the current value.
		/// </summary>
		private void _AddSetTimeoutSelection(PopupMenu menu, params int[] minOptions)
		{
			int defaultMinutes = FlightPhaseManager.DefaultMinutestoResetFlightTimerOnGround;
			int currentMinutes = FlightPhaseManager.MinutesToResetFlightTimerOnGround();

			foreach (int min in minOptions)
			{
				string minutesString = min.ToString() + " Minutes";

				// For example, 120 becomes "2 Hours" and 60 stays "60 Minutes".
				if (min >= 120)
				{
					int hours = min / 60;
					minutesString = hours.ToString() + " Hours";
				}

				if (min == defaultMinutes)
				{
					minutesString += " (Default)";
				}

				menu.AddItem(minutesString, menu.RadioImage(min == currentMinutes), min, _SetOnGroundResetTime);
			}
		}

		private void _SetOnGroundResetTime(Coordinate clickCoord, Point point, int minutes)
		{
			int defaultMinutes = FlightPhaseManager.DefaultMinutestoResetFlightTimerOnGround;

			//	Cheezy way to deal with the inability in PopupMenu to deal with default
			//	selections (for now it's changing for a large number of W tracks).
			//
			if (minutes == defaultMinutes)
			{
				// For example, if the default is 30 and the user picks 30, the setting is saved as
				// 0.
				minutes = 0;
			}

			CurrentState.Settings.MinutesToResetFlightTimer = minutes;
			CurrentState.Settings.Save();
		}

		private void _ResetFlightLog(Coordinate clickCoord, Point point, object tag)
		{
			iDialogResult result = iDialogResult.Yes;

			// With no flight in progress, no resumable flight and a zero timer, the new leg starts
			// without asking.
			if (FlightPhaseManager.Instance.IsInFlight || FlightPhaseManager.Instance.CanResumeFlight || FlightPhaseManager.Instance.CurrentFlightDuration.Milliseconds > 0)
			{
				iMessageBox.HighlightButtonIndex = 2;
				result = iMessageBox.ShowModal(null, "Do you want to terminate the previous flight leg and start a new one?", "Start New Flight Leg?", iMessageBox.Buttons.YesNo);
			}

			if (result == iDialogResult.Yes)
			{
				// Clears resume, resets the active track and zeroes the duration; IsDirty forces a
				// redraw of the text.
				FlightPhaseManager.Instance.CanResumeFlight = false;
				GPS.Instance.ResetActiveTrack();
				FlightPhaseManager.Instance.CurrentFlightDuration = Time.Zero;
				IsDirty = true;
			}
		}

		private void _ResetTimer(Coordinate clickCoord, Point point, object tag)
		{
			iDialogResult result = iDialogResult.Yes;

			if (FlightPhaseManager.Instance.CurrentFlightDuration.Milliseconds > 0)
			{
				iMessageBox.HighlightButtonIndex = 2;
				result = iMessageBox.ShowModal(null, "Do you want to reset the current Flight Duration timer?", "Reset Flight Duration Timer?", iMessageBox.Buttons.YesNo);
			}

			if (result == iDialogResult.Yes)
			{
				FlightPhaseManager.Instance.CurrentFlightDuration = Time.Zero;

				// The active track is reset only on the ground, so an in-flight reset keeps the
				// track.
				if (!FlightPhaseManager.Instance.IsInFlight)
				{
					GPS.Instance.ResetActiveTrack();
				}
				IsDirty = true;
			}
		}

		public override void GetInstrumentText(ref string text, ref string subText)
		{
			// Under an hour, 125,000 ms gives 2 minutes, then 5,000 ms remains, giving "02:05"
			// with sub-text "s". From an hour up, 3,725,000 ms gives 1 hour and then 2 minutes,
			// "01:02". Above 99 hours the text is "---". The hour branch leaves subText unchanged.
			Time timer = FlightPhaseManager.Instance.CurrentFlightDuration;
			if (timer.Milliseconds < 60 * 60 * 1000)
			{
				int minutes = (int)(timer.Milliseconds / (60 * 1000));
				timer.Milliseconds -= minutes * 60 * 1000;
				int seconds = (int)(timer.Milliseconds / 1000);

				text = minutes.ToString("00") + ":" + seconds.ToString("00");
				subText = "s";
			}
			else
			{
				int hours = (int)(timer.Milliseconds / (60 * 60 * 1000));
				timer.Milliseconds -= hours * 60 * 60 * 1000;
				int minutes = (int)(timer.Milliseconds / (60 * 1000));

				if (hours <= 99)
				{
					text = hours.ToString("00") + ":" + minutes.ToString("00");
				}
				else
				{
					text = "---";
				}
			}
		}

		public override string InstrumentName { get { return "FlightTime"; } }

		public override string LabelText { get { return "Flt Duration"; } }

		public override bool IsRelevant { get { return true; } }
	}
}
