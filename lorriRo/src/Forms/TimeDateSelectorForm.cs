namespace lorriRo.Forms
{
	using lorriRo.Controls;
	using System;
	using System.Collections.Generic;
	using System.Drawing;

	// *************************************************
	// ************ TimeDateSelectorForm class ***************
	// *************************************************
	#region Class TimeDateSelectorForm

	internal class TimeDateSelectorForm : iForm
	{
		public static TimeDateSelectorForm Instance;
		/// <summary>
		/// The btn close form
		/// </summary>
		private iButton _btnCloseForm;

		/// <summary>
		/// The _btn reset
		/// </summary>
		private iButton _btnReset;

		/// <summary>
		/// The _btn cancel
		/// </summary>
		private iButton _btnCancel;

		private iTextBox _yearTextbox;
		private iTextBox _monthTextbox;
		private iTextBox _dayTextbox;
		private iTextBox _hourTextbox;
		private iTextBox _minuteTextbox;
		private iTextBox _lastTextBox;

		/// <summary>
		/// The caption
		/// </summary>
		public string Caption;

		/// <summary>
		/// The _initial date time
		/// </summary>
		private DateTime _initialDateTime;

		/// <summary>
		/// The _min date
		/// </summary>
		private DateTime _minDate;

		private List<string> MonthNames = new List<string>(new[] { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" });

		#region Public Methods

		/// <summary>
		/// Creates the specified parent.
		/// </summary>
		/// <param name="parent">The parent.</param>
		/// <param name="initialDateTime">The initial date time.</param>
		/// <param name="caption">The caption.</param>
		/// <returns></returns>
		public static TimeDateSelectorForm Create(IForm parent, DateTime initialDateTime, string caption, DateTime minDateTime)
		{
			return new TimeDateSelectorForm(parent, initialDateTime, caption, minDateTime);
		}

		/// <summary>
		/// Gets the selected DateTime.
		/// </summary>
		/// <value>The selected date time.</value>
		public DateTime SelectedDateTime { get; private set; }

		#endregion Public Methods

		#region Private Methods

		/// <summary>
		/// Prevents a default instance of the <see cref="TimeDateSelectorForm" /> class from being created.
		/// </summary>
		/// <param name="owner">The owner.</param>
		/// <param name="initialDateTime">The initial date time.</param>
		/// <param name="caption">The caption.</param>
		protected TimeDateSelectorForm(IForm owner, DateTime initialDateTime, string caption, DateTime minDateTime)
			: base(owner, true)
		{
			_initialDateTime = initialDateTime;
			_minDate = minDateTime;
			SelectedDateTime = initialDateTime;
			Caption = caption;
			// The latest created form is the one kept in Instance.
			Instance = this;
			OnConstruct();
		}

		/// <summary>
		/// Performs the construction when this instance is first created.
		/// </summary>
		protected void OnConstruct()
		{
			int keyboardHeight = Keyboard.CalculateHeight(5);
			int height = TitlebarHeight + 5 + keyboardHeight + 10 + iButton.StandardHeight + 10; // titlebar height + keyboard space + bottom row buttons height

			ConfigureMoveableDialog(0, 0, 475, height, Caption);

			int margin = 10;
			int x = margin;
			int y = _titleBar.Bottom + 5;

			// *************************
			// Create the keyboard
			// *************************
			{
				_keyboardControl = AddControl(Keyboard.Create(new Rectangle(x, y, 245, keyboardHeight), 5, iBrushes.Gray));
				_keyboardControl.TypedTextChanged += KeyboardControl_TypedTextChanged;
				_keyboardControl.MaxLength = 2;
				_keyboardControl.Visible = true;
				_keyboardControl.OnDoneKey += OnDoneKey_Click;
				_keyboardControl.Configure(KeyboardMode.NumericOnly | KeyboardMode.ModeFlags.ShowDoneKey);
				// When focus moves, the entered values are parsed, clamped and written back, so
				// every box always shows a valid date.
				_keyboardControl.FocusedTextBoxChanged += new Action<Keyboard>(delegate(Keyboard kb)
				{
					ApplyFormData();
					BindForm();
				});
			}

			_yearTextbox = _AddTextBox("Year", ref y);
			_monthTextbox = _AddTextBox("Month", ref y);
			_dayTextbox = _AddTextBox("Day", ref y);
			_hourTextbox = _AddTextBox("Hour", ref y);
			_minuteTextbox = _AddTextBox("Minute", ref y);

			// The month box takes no typed input; tapping it opens a list of month names.
			_monthTextbox.IsTextLocked = true;
			// Select month through its list, not through the keyboard
			_monthTextbox.Focused += new Action<iTextBox>(tb => _SelectMonth(tb.Location));

			// Three equal buttons across the form, leaving a 10-pixel margin on each side and 15
			// pixels between buttons.
			int buttonWidth = (Width - 10 * 2 - 15 * 2) / 3;
			x = margin;
			y = _keyboardControl.Bottom + 10;

			_btnReset = AddButton("Reset", x, y, buttonWidth, btnReset_Click);
			x = _btnReset.Right + 15;
			_btnCancel = AddButton("Cancel", x, y, buttonWidth, btnCancel_Click);
			x = _btnCancel.Right + 15;
			_btnCloseForm = AddButton("Done", x, y, buttonWidth, btnCloseForm_Click);
			_btnCloseForm.Highlighted = true;

			BindForm();

			_OnConstruct();

			// Focus is set last, after BindForm has filled every box, so the hour box starts
			// selected with its value loaded.
			_keyboardControl.FocusedTextBox = _hourTextbox;
		}

		private void _SelectMonth(Point mousePos)
		{
			PopupMenu menu = new PopupMenu("Select Month", Coordinate.Null, mousePos, this);
			if (Constants.IsCompactLayout && Constants.IsPortraitMode)
			{
				menu.RowHeight = Constants.Height / 15;
				menu.MAX_ITEMS_PER_COL = 13;
			}
			int i = 0;
			string month_selected_name = _monthTextbox.Text;
			foreach (string month_name in MonthNames)
			{
				// The tag passed for each item is its zero-based index, which _OnSelectMonth uses
				// to index MonthNames.
				menu.AddItem(month_name, menu.RadioImage(month_name == month_selected_name), i++, _OnSelectMonth);
			}
			menu.Show();
		}

		private void _OnSelectMonth(Coordinate coord, Point mp, int monthNumber)
		{
			_monthTextbox.Text = MonthNames[monthNumber];
			_keyboardControl.FocusedTextBox = _dayTextbox;
			DrawnPanel.Draw("MonthSelected");
		}

		private iTextBox _AddTextBox(string txt, ref int y)
		{
			const int HEIGHT = 43;
			const int X_SPACING = 10;
			Rectangle bounds = new Rectangle(_keyboardControl.Right + X_SPACING, y, 70, HEIGHT);
			var textBox = AddControl(new iTextBox("", bounds, 5, iFonts.Tahoma13Bold, null, null));
			textBox.IsClickable = true;
			textBox.MaxCharacters = 2;
			textBox.KeyboardMode = KeyboardMode.NumericOnly;
			textBox.KeyboardMode.Flags |= KeyboardMode.ModeFlags.ShowDoneKey;
			// Each new box first points back to the year box; the next box added replaces this
			// link, so the last box wraps to the year box.
			textBox.NextTextBox = _yearTextbox;
			textBox.PressSpaceToNext = true;
			textBox.DisplayTextForDoneKey = "Next";
			if (_lastTextBox != null)
			{
				_lastTextBox.NextTextBox = textBox;
			}
			_lastTextBox = textBox;

			bounds.X = textBox.Right + X_SPACING;
			bounds.Width = Width - bounds.X - X_SPACING;
			var lbl = AddControl(new iLabel(txt, bounds, 0, iFonts.Tahoma13Bold, iBrushes.PanelBackground, iColors.Black));
			y += HEIGHT + 6;

			return textBox;
		}

		private int _GetMonthNumber()
		{
			// IndexOf returns -1 for text that is not a month name, so unknown text falls back to
			// January.
			int number = MonthNames.IndexOf(_monthTextbox.Text) + 1;
			return number < 1 ? 1 : number;
		}

		private string _GetMonthName(int monthNumber)
		{
			monthNumber = MathUtil.Clamp(monthNumber, 1, 12);
			return MonthNames[monthNumber - 1];
		}

		/// <summary>
		/// Binds the form.
		/// </summary>
		private void BindForm()
		{
			DateTime dt = this.SelectedDateTime;

			// Only the last two digits of the year are shown, to fit the two-character box.
			int year = dt.Year % 100;
			_yearTextbox.Text = year.ToString("00");
			string month = _GetMonthName(dt.Month);
			_monthTextbox.Text = month;
			_dayTextbox.Text = dt.Day.ToString("00");
			_hourTextbox.Text = dt.Hour.ToString("00");
			_minuteTextbox.Text = dt.Minute.ToString("00");

			// Focuses the year box when nothing has focus yet, so the line that follows always has
			// a text box.
			if (_keyboardControl.FocusedTextBox == null)
			{
				_keyboardControl.FocusedTextBox = _yearTextbox;
			}

			// Loads the focused box's text into the keyboard so typing continues from what is
			// shown.
			_keyboardControl.TypedText = _keyboardControl.FocusedTextBox.Text;
		}

		/// <summary>
		/// Called when typed text changed.
		/// </summary>
		private void KeyboardControl_TypedTextChanged()
		{
			if (_keyboardControl.FocusedTextBox != null)
			{
				// Typed text longer than the box allows is cut to its limit, and the keyboard
				// buffer is reset to match.
				if (_keyboardControl.TypedText.Length > _keyboardControl.FocusedTextBox.MaxCharacters)
				{
					_keyboardControl.FocusedTextBox.Text =
						_keyboardControl.TypedText.Substring(0, _keyboardControl.FocusedTextBox.MaxCharacters);
					_keyboardControl.TypedText = _keyboardControl.FocusedTextBox.Text;
				}
				else
				{
					_keyboardControl.FocusedTextBox.Text = _keyboardControl.TypedText;
				}
			}

			DrawnPanel.Draw("Display KeyboardControl");
		}

		/// <summary>
		/// Gets the date comp.
		/// </summary>
		/// <param name="textBox">The text box.</param>
		/// <param name="minValue">The min value.</param>
		/// <param name="maxValue">The max value.</param>
		/// <returns></returns>
		private int _GetDateComp(iTextBox textBox, int minValue, int maxValue)
		{
			var text = _GetDateComp(textBox);
			// Text that does not parse leaves the minimum value, which is then clamped to the
			// range.
			int result = minValue;
			Utilities.TryParse(text, ref result);
			result = MathUtil.Clamp(result, minValue, maxValue);
			return result;
		}

		/// <summary>
		/// Gets the date comp.
		/// </summary>
		/// <param name="textBox">The text box.</param>
		/// <returns></returns>
		private string _GetDateComp(iTextBox textBox)
		{
			// Returns exactly two characters: one digit is zero-padded, empty becomes "00", and
			// longer text keeps its last two characters.
			var text = textBox.Text;
			if (text.Length == 2)
			{
				return text;
			}
			if (text.Length == 1)
			{
				return "0" + text;
			}
			else if (text.Length == 0)
			{
				return "00";
			}
			return text.Substring(text.Length - 2, 2);
		}

		/// <summary>
		/// Handles the Click event of the btnCancel control.
		/// </summary>
		/// <param name="btn">The BTN.</param>
		/// <param name="mouseLoc">The mouse loc.</param>
		private void btnCancel_Click(iControl btn, Point mouseLoc)
		{
			// Cancel restores the initial value so callers reading SelectedDateTime get it
			// unchanged.
			SelectedDateTime = _initialDateTime;
			_SetResultAndClose(iDialogResult.Cancel);
		}

		/// <summary>
		/// Handles the Click event of the btnCloseForm control.
		/// </summary>
		/// <param name="btn">The BTN.</param>
		/// <param name="mouseLoc">The mouse loc.</param>
		private void btnCloseForm_Click(iControl btn, Point mouseLoc)
		{
			ApplyFormData();
			_SetResultAndClose(iDialogResult.OK);
		}

		/// <summary>
		/// Sets the result and close.
		/// </summary>
		/// <param name="dr">The dr.</param>
		private void _SetResultAndClose(iDialogResult dr)
		{
			this.iDialogResult = dr;
			this.Close();
		}

		/// <summary>
		/// Handles the Click event of the btnReset control.
		/// </summary>
		/// <param name="btn">The BTN.</param>
		/// <param name="mouseLoc">The mouse loc.</param>
		private void btnReset_Click(iControl btn, Point mouseLoc)
		{
			this.SelectedDateTime = _initialDateTime;
			BindForm();
			DrawnPanel.Draw("ResetDate");
		}

		/// <summary>
		/// Applies the form data.
		/// </summary>
		private void ApplyFormData()
		{
			// Only two-digit years are entered, so the year is 2000 plus a value clamped to
			// 14..99.
			int year = 2000 + _GetDateComp(_yearTextbox, 14, 99);
			int month = _GetMonthNumber();
			// The month is resolved first so the day can be clamped to that month's length, e.g.
			// 31 in February 2024 becomes 29.
			int day = _GetDateComp(_dayTextbox, 1, DateTime.DaysInMonth(year, month));
			int hour = _GetDateComp(_hourTextbox, 0, 23);
			int minute = _GetDateComp(_minuteTextbox, 0, 59);

			DateTime enteredDT = new DateTime(year, month, day, hour, minute, 0);
			// Dates before the minimum are replaced by the minimum rather than rejected.
			this.SelectedDateTime = enteredDT >= _minDate ? enteredDT : _minDate;
		}


		#endregion Private Methods
	}
	#endregion Class TimeDateSelectorForm
}
