/*
 * Shows a small movable dialog with one toggle button per AIRMET class (turbulence, IFR, ice,
 * thunderstorm), each labelled with the count of active reports of that class and coloured by
 * whether the class is shown. A click flips that class's bit in MET.Suas.ClassesShown, restyles
 * the button and marks the map changed. Report-update events are subscribed once, statically, and
 * batched into a single delayed refresh of the open form. Showing a new form closes the previous
 * one; showing turns AIRMETs on and closing the current form turns them off and remembers its
 * location.
 */
using static lorriRo.Adsb.NOTAM;
using lorriRo.Controls;
using System;
using System.Drawing;

namespace lorriRo.Forms
{
	// *************************************************
	// ************* ToggleAirmetsShownForm class ***************
	// *************************************************
	#region Class ToggleAirmetsShownForm

	internal class ToggleAirmetsShownForm : iForm
	{
		/// <summary>
		/// Set in _OnShown; cleared in _OnClosing only while it still refers to the closing form.
		/// </summary>
		public static ToggleAirmetsShownForm Instance { get; private set; }

		/// <summary>
		/// True while a refresh is pending; reset when _RefreshForm runs.
		/// </summary>
		private static bool s_IsRefreshQueued = false;

		/// <summary>
		/// The turbulence button
		/// </summary>
		private iButton _btnTurb;

		private iButton _btnIce;
		private iButton _btnIFR;
		private iButton _btnTS;

		/// <summary>
		/// The last form location.
		/// </summary>
		public static Point? LastFormLocation = null;

		static readonly iColor s_TextOutline = new iColor(iColors.Black);
		static readonly iGradientColor UnselectedBG = new iGradientColor("DefaultButton", new iColor(iColors.Gray_Lighter2, iColor.FromArgb(48, 52, 58, 255)), new iColor(iColor.FromArgb(144, 152, 162, 255), iColors.Gray_Darker));
		static readonly iGradientColor s_BgColorLightning = new iGradientColor("AirmetTS", new iColor(iColor.FromArgb(242, 212, 0, 255), iColor.FromArgb(169, 142, 0, 255)), 0.1f, 0f);
		static readonly iGradientColor s_BgColorTurb = new iGradientColor("AirmetTurb", new iColor(iColor.FromArgb(212, 70, 42, 255), iColor.FromArgb(142, 42, 30, 255)), 0.3f, 0f);
		static readonly iGradientColor s_BgColorIce = new iGradientColor("AirmetIce", iColors.Map.Ice, 0.3f, 0f);
		static readonly iGradientColor s_BgColorIFR = new iGradientColor("AirmetIFR", new iColor(iColors.Gray_Dark, iColors.Gray_Darkest), 0.7f, 0f);
		static iGradientColor SelectedGradient = new iGradientColor("SelectedClass", new iColor(iColors.Green_Brighter0, iColors.Green_Dark), 0.3f, 0f);

		/// <summary>
		/// Runs once per type, so these handlers are attached once for the process lifetime; the
		/// settings callback is assigned, replacing any earlier one, not added.
		/// </summary>
		static ToggleAirmetsShownForm()
		{
			Adsb.NOTAM.Suas.ReportsUpdated += Suas_ReportsUpdated;
			MET.Suas.ReportsUpdated += Suas_ReportsUpdated;
			Application.Settings.SUA_LowAltThresholdChanged = Suas_ReportsUpdated;
		}

		/// <summary>
		/// Batches bursts: events at 0, 100 and 300 ms queue one refresh about 700 ms after the
		/// first.
		/// </summary>
		private static void Suas_ReportsUpdated()
		{
			if (!s_IsRefreshQueued)
			{
				s_IsRefreshQueued = true;
				Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(700), _RefreshForm);
			}
		}

		private static void _RefreshForm()
		{
			// Cleared before the visibility check so later updates can queue again even when no
			// form is open.
			s_IsRefreshQueued = false;
			if (Instance != null && Instance.Visible)
			{
				Instance._ConfigureButtons();
				Instance.DrawnPanel.Draw("AirmetsUpdated");
			}
		}

		#region Public Methods

		/// <summary>
		/// Shows the form for this instance only.
		/// </summary>
		/// <returns></returns>
		public static ToggleAirmetsShownForm ShowForm()
		{
			if (AviationMap.Instance.MapModeType == AviationMap.ModeType.InstrumentsPanel)
			{
				CurrentState.App.GoBackToMapMode(Charts.Controller.ActiveLayer, false);
			}
			MET.Suas.ShowOnMap = true;
			ToggleAirmetsShownForm form = new ToggleAirmetsShownForm();
			form.Show();
			return form;
		}

		#endregion Public Methods

		#region Private Methods

		/// <summary>
		/// Initializes a new instance of the <see cref="ToggleAirmetsShownForm" /> class.
		/// </summary>
		private ToggleAirmetsShownForm()
			: base(false)
		{
			OnConstruct();
		}

		#region Form Events

		/// <summary>
		/// Handles when the form is opened, but before it is displayed
		/// </summary>
		protected override void _OnShown()
		{
			// The old form's _OnClosing still sees itself as Instance, so it turns ShowOnMap off
			// and clears Instance before this form takes over.
			if (Instance != null && Instance != this)
			{
				Instance.Close();
			}
			Instance = this;

			base._OnShown();
			// Needed after the previous form's close, which set ShowOnMap to false.
			MET.Suas.ShowOnMap = true;
		}

		/// <summary>
		/// Called when [closing].
		/// </summary>
		protected override void _OnClosing()
		{
			if (Instance == this)
			{
				Instance = null;
				MET.Suas.ShowOnMap = false;
				AviationMap.Instance.SetMapChanged("AirmetsFormClosed");
			}
			LastFormLocation = Location;
			base._OnClosing();
		}

		#endregion Form Events

		/// <summary>
		/// Called when [construct].
		/// </summary>
		private void OnConstruct()
		{
			// Shrunk before the height below is derived from it.
			TitlebarHeight -= 12;

			int width = 254;
			int rowHeight = iButton.StandardHeight + 2;
			int height = TitlebarHeight + rowHeight + 8;
			int x = Constants.Width - 2 - width;
			int y = Constants.Height - 2 - height;

			if (LastFormLocation != null)
			{
				x = LastFormLocation.Value.X;
				y = LastFormLocation.Value.Y;
			}

			// There could be a different form open right above this that we should not block
			if (SetOpacityForm.Instance != null && Math.Abs(SetOpacityForm.Instance.Top - y) < 40)
			{
				// Moves that form to sit just above this one when their tops are within 40 pixels.
				SetOpacityForm.Instance.Top = y - SetOpacityForm.Instance.Height - 2;
			}

			ConfigureMoveableDialog(x, y, width, height, "Toggle AIRMETs");
			_titleBar.IsTextFittingDisabled = true;
			_titleBar.IsFontScalingDisabled = true;
			_titleBar.Font = iFonts.Tahoma14Bold;

			rowHeight = iButton.StandardHeight + 2;
			y = _titleBar.Bottom + 2;

			int btnX = 4;
			int spacing = 2;
			// Four buttons across the width; with a width of 254, (254 - 10 - 2) / 4 = 60, placing
			// buttons at x 4, 66, 128 and 190, the last ending at 250.
			int btnWidth = (Width - 5 * spacing - 2) / 4;

			_btnTurb = _AddButton("Turb", ref btnX, y, btnWidth, rowHeight, MET.ClassTypes.Turbulence);
			_btnIFR = _AddButton("IFR", ref btnX, y, btnWidth, rowHeight, MET.ClassTypes.IFR);
			_btnIce = _AddButton("Ice", ref btnX, y, btnWidth, rowHeight, MET.ClassTypes.Ice);
			_btnTS = _AddButton("TS", ref btnX, y, btnWidth, rowHeight, MET.ClassTypes.Lightning);
			iControl.SetFontDependencies(_btnIce, _btnIFR, _btnTS, _btnTurb);

			DrawnPanel.IsQuickDrawEnabled = true;
			_OnConstruct();
		}

		private iButton _AddButton(string txt, ref int x, int y, int width, int height, MET.ClassTypes airmetClass)
		{
			var btn = AddControl(new iButton(txt, new Rectangle(x, y, width, height)));
			btn.Click += new Action<iControl, Point>(btn_Click);
			// The class in Tag is read back in btn_Click and _ConfigureButton.
			btn.Tag = airmetClass;
			btn.TextLineSpacing = 0.93f;

			_ConfigureButton(btn);
			x += width + 2;
			return btn;
		}

		private void btn_Click(iControl btn, Point mouseLoc)
		{
			MET.ClassTypes airmetClass = (MET.ClassTypes)btn.Tag;
			// Clear the bit if set, else set it; subtracting only removes it because the bit is
			// known to be present.
			if ((MET.Suas.ClassesShown & airmetClass) != 0)
			{
				MET.Suas.ClassesShown -= airmetClass;
			}
			else
			{
				MET.Suas.ClassesShown |= airmetClass;
			}
			_ConfigureButton(btn as iButton);
			DrawnPanel.Draw("AirmetClassToggled");
			AviationMap.Instance.SetMapChanged("AirmetClassToggled");
		}

		private void _ConfigureButtons(params iButton[] btns)
		{
			_ConfigureButton(_btnIce);
			_ConfigureButton(_btnIFR);
			_ConfigureButton(_btnTS);
			_ConfigureButton(_btnTurb);
		}

		private void _ConfigureButton(iButton btn)
		{
			MET.ClassTypes airmetClass = (MET.ClassTypes)btn.Tag;
			string btnText = btn.Text;
			// Drops the previous count line, so "Turb\n(3)" becomes "Turb" before the current
			// count is appended.
			int idx = btnText.IndexOf('\n');
			if (idx > 0)
			{
				btnText = btnText.Substring(0, idx);
			}
			string newText = btnText + "\n(" + MET.ActiveSuas.GetAirmetClassCount(airmetClass) + ")";
			// Assigns only on change, leaving the button untouched when the count is the same.
			if (btn.Text != newText)
			{
				btn.Text = newText;
			}
			// Shown classes get their class gradient and outlined text; hidden ones get the shared
			// grey gradient without an outline.
			if ((MET.Suas.ClassesShown & airmetClass) != 0)
			{
				btn.TextOutlineColor = s_TextOutline;
				btn.UseFullOutline = true;
				btn.BGGradient = GetBackgroundGradient(airmetClass);
				btn.TextColor = CurrentState.IsNightMode ? iColors.Gray_Lighter2 : iColors.White;
			}
			else
			{
				btn.TextOutlineColor = null;
				btn.BGGradient = UnselectedBG;
				btn.TextColor = CurrentState.IsNightMode ? iColors.Gray_Light : iColors.Gray_Darker;
			}
		}

		private static iGradientColor GetBackgroundGradient(MET.ClassTypes type)
		{
			switch(type)
			{
				case MET.ClassTypes.Ice: return s_BgColorIce;
				case MET.ClassTypes.IFR: return s_BgColorIFR;
				case MET.ClassTypes.Lightning: return s_BgColorLightning;
				case MET.ClassTypes.Turbulence: return s_BgColorTurb;
				// Any other class falls back to the turbulence gradient.
				default:
					return s_BgColorTurb;
			}
		}

		#endregion Private Methods
	}
	#endregion Class ToggleAirmetsShownForm
}
