namespace lorriRo.Forms
{
	using lorriRo.Controls;
	using lorriRo.MapLayers;
	using System;
	using System.Collections.Generic;
	using System.Drawing;

	// *************************************************
	// ************* TafForcastForm class ***************
	// *************************************************
	#region Class TafForcastForm

	internal class TafForcastForm : iForm
	{
		/// <summary>
		/// The slider bar
		/// </summary>
		private iSliderSelections<int> _sliderBarTime;

		private static Point? s_LastFormLocation;

		#region Public Methods

		/// <summary>
		/// Shows the form for this instance only.
		/// </summary>
		/// <returns></returns>
		public static TafForcastForm ShowForm()
		{
			if (AviationMap.Instance.MapModeType == AviationMap.ModeType.InstrumentsPanel)
			{
				CurrentState.App.GoBackToMapMode(Charts.Controller.ActiveLayer, false);
			}
			// Keeps the map zoom between 17 and 23 while the dialog is open.
			if (AviationMap.Instance.ZoomLevel < 17)
			{
				AviationMap.Instance.ZoomLevel = 17;
			}
			else if (AviationMap.Instance.ZoomLevel > 23)
			{
				AviationMap.Instance.ZoomLevel = 23;
			}
			TafForcastForm form = new TafForcastForm();
			form.Show();
			return form;
		}

		public static TafForcastForm Instance
		{
			get;
			private set;
		}

		#endregion Public Methods

		#region Private Methods

		readonly string CaptionText = "Set TAF Forecast Time";
		/// <summary>
		/// Initializes a new instance of the <see cref="TafForcastForm" /> class.
		/// </summary>
		private TafForcastForm()
			: base(false)
		{
			OnConstruct();
		}

		/// <summary>
		/// Called when [construct].
		/// </summary>
		private void OnConstruct()
		{
			int width = 270;
			int height = TitlebarHeight + 48 - 12;
			int y = Constants.Height - height;
			int buttonWidth = Constants.Width - width;

			// A remembered location overrides the default bottom-right placement.
			if (s_LastFormLocation != null)
			{
				buttonWidth = s_LastFormLocation.Value.X;
				y = s_LastFormLocation.Value.Y;
			}

			// Shrinks the title bar by the same 12 pixels already taken off the form height.
			TitlebarHeight -= 12;

			ConfigureMoveableDialog(buttonWidth, y, width, height, CaptionText);
			_titleBar.IsTextFittingDisabled = true;
			_titleBar.IsFontScalingDisabled = true;
			_titleBar.Font = iFonts.Tahoma14Bold;

			const int LABEL_WIDTH = 58;
			const int CONTROL_HEIGHT = 46;
			const int X_SPACING = 3;

			int btnW = width - X_SPACING * 2 - (LABEL_WIDTH + 1);
			int controlY = _titleBar.Bottom;
			int buttonX = X_SPACING + LABEL_WIDTH;

			var lbl = AddControl(new iLabel("Time", new Rectangle(X_SPACING, controlY, LABEL_WIDTH, CONTROL_HEIGHT), 0, iFonts.Tahoma13Bold, null, null));
			lbl.BackgroundBrush_MouseDown = null; // Not needed
			lbl.IsTextCentered = true;

			var choices = _GetTimeOptions();
			_sliderBarTime = AddControl(new iSliderSelections<int>(new Rectangle(buttonX, controlY, btnW, CONTROL_HEIGHT), SliderBackgroundBrush, iBrushes.Blue, 0, _GetTimeSliderText, choices.ToArray()));
			_sliderBarTime.SelectionIndexChanged += new Action<int>(_OnTimeChanged);
			_sliderBarTime.MouseDown += new Action<iControl, Point>(_sliderTime_MouseDown);

			_sliderBarTime.MouseUp += new Action<iControl, Point>(_sliderBar_MouseUp);
			_sliderBarTime.BaseFont = iFonts.Tahoma13Bold;

			MakeControlsAbleToDragForm(new[] { lbl });

			DrawnPanel.IsQuickDrawEnabled = true;
			_OnConstruct();
		}

		/// <summary>
		/// Handles when the form is opened, but before it is displayed
		/// </summary>
		protected override void _OnShown()
		{
			// Only one instance is kept open; opening a new one closes the previous one.
			if (Instance != null && Instance != this)
			{
				Instance.Close();
			}
			Instance = this;

			base._OnShown();
			// Applies the slider's initial selection as soon as the form is shown, so the map
			// matches the slider before it is first moved.
			Weather.ForecastTimeUTC = _GetSliderTime();
		}

		/// <summary>
		/// Called when [closing].
		/// </summary>
		protected override void _OnClosing()
		{
			if (Instance == this)
			{
				Instance = null;
			}
			// Remembered so the next dialog of this type reopens where the user left it.
			s_LastFormLocation = Location;

			// A default DateTime clears the forecast time when the dialog goes away.
			Weather.ForecastTimeUTC = new DateTime();
			// Zeroing the next query time makes the weather layer query again instead of waiting
			// for its timer.
			WeatherLayer.Instance.TimeForNextQuery = Time.Zero; // Force active METAR/TAF to update
			AviationMap.Instance.SetMapChanged("TafForecastFormClosed");
			base._OnClosing();
		}

		protected override void _OnClosed()
		{
			base._OnClosed();
			WeatherLayer.InvalidateTafs();
		}

		private void _sliderTime_MouseDown(iControl ctrl, Point mouseLoc)
		{
			// While the slider is held, the title bar shows the selected local time and day, then
			// reverts on mouse up.
			this.TitlebarText = _GetTitleBarText_Time();
			DrawnPanel.QuickDraw(_titleBar);
		}

		private void _sliderBar_MouseUp(iControl ctrl, Point mouseLoc)
		{
			_SetDefaultTitlebarText();
			DrawnPanel.Draw("SliderMouseUp");
		}

		private void _SetDefaultTitlebarText()
		{
			this.TitlebarText = CaptionText;
			_titleBar.TextColor = CurrentState.IsNightMode ? iColors.Gray_Lighter : iColors.White;
		}

		private static iBrush SliderBackgroundBrush = iBrush.Create(new iColor(iColors.Gray_Light, iColors.Gray_Dark));
		// *****************
		// Slider Methods
		// *****************

		/// <summary>
		/// Called when [time changed].
		/// </summary>
		/// <param name="timeIndex">Index of the time.</param>
		private void _OnTimeChanged(int timeIndex)
		{
			Weather.ForecastTimeUTC = _GetSliderTime();
			AviationMap.Instance.SetMapChanged("TafForecastTimeChanged");
			this.TitlebarText = _GetTitleBarText_Time();
			_titleBar.TextColor = CurrentState.IsNightMode ? iColors.Gray_Lighter : iColors.White;
			DrawnPanel.QuickDraw(_titleBar, _sliderBarTime);
		}

		private int[] _GetTimeOptions()
		{
			List<int> options = new List<int>(40);
			// Hourly steps for the first 16 hours ahead, then two-hour steps from 18 to 26, giving
			// 21 choices in all.
			for (int i = 1; i <= 16; i++)
			{
				options.Add(i);
			}
			for (int i = 18; i <= 26; i +=2)
			{
				options.Add(i);
			}
			return options.ToArray();
		}

		/// <summary>
		/// Gets the slider text as the local hour hrsAhead hours after the current UTC hour.
		/// </summary>
		/// <param name="hrsAhead">The HRS ahead.</param>
		/// <returns></returns>
		private string _GetTimeSliderText(int hrsAhead)
		{
			var now = Time.UtcNow;
			var dt = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0) + TimeSpan.FromHours(hrsAhead);
			dt = dt.ToLocalTime();
			return dt.ToString("h tt");
		}

		/// <summary>
		/// Gets the title bar text for the selected forecast time.
		/// </summary>
		/// <returns></returns>
		private string _GetTitleBarText_Time()
		{
			var dt = _GetSliderTime();
			dt = dt.ToLocalTime();
			return dt.ToString("hh:mm tt, dddd") + " " + Time.TimeZoneName(dt);
		}

		/// <summary>
		/// Gets the slider time by adding the slider value as hours to the current UTC hour.
		/// </summary>
		/// <returns></returns>
		private DateTime _GetSliderTime()
		{
			// The slider value is the number of hours ahead, always one of the values from
			// _GetTimeOptions.
			var hrsAhead = _sliderBarTime.SelectedValue;
			var dt = Time.UtcNow;
			// Truncates the current UTC time to the top of the hour, so 14:37 UTC with 3 hours
			// ahead gives 17:00 UTC.
			var midnight = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 0, 0);
			return midnight + TimeSpan.FromHours(hrsAhead);
		}
		#endregion Private Methods
	}
	#endregion Class TafForcastForm
}
