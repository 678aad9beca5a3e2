/*
 * Implements an on-screen keyboard panel that builds rows of Key buttons for the focused text
 * box's mode, turns key clicks and hardware key events into edits of a tracked text string, and
 * writes that string back into the focused text box. Layouts are built once per mode-and-width
 * pair and cached in a static table; building uses static cursor fields (s_KeyWidth, s_CurrentY),
 * so two builds must not interleave. A click goes OnControlMouseDown, OnControlClick,
 * ProcessButton, then _ProcessButton, which dispatches on the special characters, updates
 * TypedText, raises events and schedules a redraw. Setting FocusedTextBox copies the box's text,
 * resets shift and symbols, and calls Configure to swap the key set. Redraws are coalesced onto
 * the next tick in _RefreshPresentationNow, where a pending full refresh takes precedence over a
 * queued quick refresh of dirty controls.
 */
using System;
using System.Collections.Generic;
using System.Text;

using lorriRo.Forms;

namespace lorriRo.Controls
{
	
	/// <summary>
	/// Soft keyboard control.
	/// </summary>
	class Keyboard : iPanel, IControlContext, IControlParent
	{
		/// <summary>
		/// Control-character codes used as Key values for keys that do not type a printable
		/// character; _ProcessButton and CreateKeys_Row dispatch on them. Enter is code 6, so
		/// OnKeyPress maps a raw carriage return to it and ApplyKeypress turns it into a newline
		/// when it is inserted.
		/// </summary>
		public struct SpecialChar
		{
			public static char Null = (char)0;
			public static char Backspace = (char)1;
			public static char DotCom = (char)2;
			public static char AltKeys = (char)3;
			public static char AltKeys2 = (char)5;
			public static char Enter = (char)6;
			public static char Tab = (char)7;
			public static char Shift = (char)8;
			public static char Undo = (char)9;
			public static char Redo = (char)10;
			public static char Skip = '\u000B';
			public static char Delete = '\u000C';
		}

		/// <summary>
		/// A button holding a single character, with upper and lower captions worked out once from
		/// it, so RefreshAllKeys can switch case by swapping Text without rebuilding the layout.
		/// </summary>
		public class Key : iButton
		{
			char _value;
			
			public Key (int x, int y, int width, int height) : base ("", new System.Drawing.Rectangle (x, y, width, height))
			{
				Font = Constants.IsCompactLayout ? iFonts.Tahoma14Bold : iFonts.Tahoma18Bold;
				BGUsesGradient = false;
				IsClickSoundEnabled = false;
			}
			
			/// <summary>
			/// Hides the base Value. Setting 'Q' gives UppercaseText "Q", UsesCase true and
			/// LowercaseText "q"; setting '1' or a special code gives the same string for both and
			/// UsesCase false, because only 'A' to 'Z' count as cased.
			/// </summary>
			public new char Value
			{
				get{ return _value; }
				set 
				{ 
					_value = value;
					UppercaseText = new string (value, 1);
					UsesCase = value >= 'A' && value <= 'Z';
					LowercaseText = UsesCase ? UppercaseText.ToLower () : UppercaseText;
				}
			}
			
			public bool UsesCase;
			public string UppercaseText;
			public string LowercaseText;
		
		}

		/// <summary>
		/// Off shows letters, and Normal and Extended are the two symbol pages; AltKeys flips
		/// between Off and Normal, and AltKeys2 flips between Normal and Extended.
		/// </summary>
		public enum SymbolMode
		{
			Off, 
			Normal,
			Extended
		}

		public delegate void TypedTextChangedEventHandler ();
		
		/// <summary>
		/// Set on every mouse down with an expiration 100 ms later, and cleared on every mouse up;
		/// the field is static, so it reflects the most recent press on any keyboard.
		/// </summary>
		public static Keyboard.Key CurrentKeyDown;
		public static Time CurrentKeyDownExpiration;
		public event TypedTextChangedEventHandler TypedTextChanged;
		public event Action<Keyboard> FocusedTextBoxChanged;
		public event Action<Keyboard> Backspaced;
		public event Action<Keyboard, char> Keypressed;
		public event Action<Keyboard> ToggledPolarity;
		public event Action<Keyboard> OnDoneKey;

		/// <summary>
		/// Reset to false on each mouse down; OnControlClick runs ProcessButton only while it is
		/// false.
		/// </summary>
		bool _wasActiveButtonProcessed;

		string _text = "";
		Key _activeButton;
		/// <summary>
		/// Off, On (one-shot) or Locked; it decides the case of letter keys and the shift key
		/// image.
		/// </summary>
		ShiftState _shiftState;
		/// <summary>
		/// Unlimited by default; the FocusedTextBox setter replaces it with the box's MaxCharacters
		/// whenever that is positive.
		/// </summary>
		int _maxLength = int.MaxValue;
		/// <summary>
		/// Counts keys processed while shift is On. A shift tap sets it to 1, and the next key
		/// raises it to 2, which turns shift Off after that key, so On lasts for one key.
		/// </summary>
		int _shiftOnCount;
		iTextBox _focusedTextBox;
		public KeyboardMode CurrentMode = KeyboardMode._None;
		
		/// <summary>
		/// Reassigned by CreateKeyList to the list cached in KeysTable, so keyboards with the same
		/// mode and width share the same Key instances.
		/// </summary>
		public List<Key> Keys = new List<Key>();

		/// <summary>
		/// Full letter rows are laid out as ten key widths.
		/// </summary>
		const int _KEY_COUNT = 10;
		static StringBuilder _sb = new StringBuilder();
		/// <summary>
		/// Recomputed by CreateKeyList before each build and then read by CreateKeys_Row.
		/// </summary>
		static int s_KeyWidth = 54;
		static int s_xMargin = !Constants.IsCompactLayout && Constants.IsLandscapeMode ? 1 : 3;
		static int s_yMargin = 5;
		
		/// <summary>
		/// Static layout cache keyed by the mode's string form, an underscore and the keyboard
		/// width.
		/// </summary>
		public static Dictionary<string, List<Key>> KeysTable = new Dictionary<string, List<Key>>();
		
		static bool _IsPortraitCompact = Constants.IsCompactLayout && Constants.IsPortraitMode;

		/// <summary>
		/// Loaded once in the static constructor, with magenta drawn as transparent.
		/// </summary>
		static AlphaBitmap _backspaceImg;
		static private AlphaBitmap _shiftButtonImg;
		static private AlphaBitmap _shiftOnImg;
		static private AlphaBitmap _shiftOnLockedImg;

		/// <summary>
		/// Generation counter for the cursor flash loop; each new schedule increments it, which
		/// makes earlier pending callbacks stop.
		/// </summary>
		int _cursorFlashCount;
		bool _isFirstConfigure = true;
		
		/// <summary>
		/// Keeps track of the entered text (applying keypresses, backspace and delete).
		/// Default is True.
		/// </summary>
		public bool TrackTypedText = true;
		public SymbolMode ShowSymbols = SymbolMode.Off;
		/// <summary>
		/// When true, Enter raises OnDoneKey instead of moving to the next text box; Tab still
		/// moves.
		/// </summary>
		public bool DoneOnEnterKey;
		public int MinLength;
		/// <summary>
		/// When true, key presses redraw only the key and not the focused text box.
		/// </summary>
		public bool AreFocusedBoxesInScrollPanel;
		/// <summary>
		/// Configure returns early, adding no keys, while this is false.
		/// </summary>
		bool _isReadyToAddKeys = true;
		/// <summary>
		/// True while a hardware shift or shift-lock key is held; OnKeyPress then keeps characters
		/// as they arrive.
		/// </summary>
		bool _isKeyboardShiftPressed;
		/// <summary>
		/// Time of the last shift tap, used to detect a double tap within 350 ms; the hardware
		/// shift handlers reset it to Time.Zero.
		/// </summary>
		Time _timeWhenShiftLastPressed = Time.Zero;
		bool _isNextCursorFlashOn = true;
		/// <summary>
		/// True while a full refresh is pending; OnDraw and _RefreshPresentationNow clear it, and
		/// while it is set QuickRefresh requests are dropped.
		/// </summary>
		bool _refreshStillRequired;
		
		/// <summary>
		/// Controls waiting for the next-tick quick refresh.
		/// </summary>
		List<iControl> _dirtyControls = new List<iControl>();

		/// <summary>
		/// Set by RefreshAllKeys to the Enter key of the current layout.
		/// </summary>
		public Key DoneKey;

		static Keyboard ()
		{
			_backspaceImg = new AlphaBitmap (Constants.ImagesDir + "BackspaceKey.png");
			_backspaceImg.UsesTransparentColor = true;
			_backspaceImg.TransparentColor = iColors.Magenta;

			_shiftButtonImg = new AlphaBitmap (Constants.ImagesDir + "ShiftKey.png");
			_shiftButtonImg.UsesTransparentColor = true;
			_shiftButtonImg.TransparentColor = iColors.Magenta;

			_shiftOnLockedImg = new AlphaBitmap (Constants.ImagesDir + "ShiftKey_Locked.png");
			_shiftOnLockedImg.UsesTransparentColor = true;
			_shiftOnLockedImg.TransparentColor = iColors.Magenta;

			_shiftOnImg = new AlphaBitmap (Constants.ImagesDir + "ShiftKey_On.png");
			_shiftOnImg.UsesTransparentColor = true;
			_shiftOnImg.TransparentColor = iColors.Magenta;
		}

		#region Public static methods

		/// <summary>
		/// Gets the height required to display a keyboard with the specified number of rows.
		/// </summary>
		/// <param name="rows"></param>
		/// <returns></returns>
		public static int CalculateHeight (int rows)
		{
			// Each row takes KeyHeight plus 1 pixel, plus 2 in total: with KeyHeight 55 and 4
			// rows, 2 + 4 * 56 = 226. Rows are placed from y = 5 in steps of KeyHeight, so 4 rows
			// end at 225.
			return 2 + rows * (KeyHeight + 1);
		}
		
		public static Keyboard Create (System.Drawing.Rectangle area, int rowCount)
		{
			return Create (area, rowCount, iColors.UI.KeyboardBackgroundBrush);
		}

		/// <summary>
		/// Only the height of the given area is replaced, from rowCount; the width is kept, and
		/// CreateKeyList later divides it into key widths.
		/// </summary>
		public static Keyboard Create (System.Drawing.Rectangle area, int rowCount, iBrush backgroundBrush)
		{
			int height = CalculateHeight (rowCount);
			
			area = new System.Drawing.Rectangle (area.X, area.Y, area.Width, height);
			
			return new Keyboard (area, backgroundBrush);
		}

		#endregion

		/// <summary>
		/// Private, so instances come only from Create, which sizes the height.
		/// </summary>
		private Keyboard (System.Drawing.Rectangle area, iBrush backgroundBrush) : base (area, backgroundBrush)
		{
			DisableClickMargin = true;
		}

		public bool IsDisposed
		{
			get { return Context.IsDisposed; }
		}

		/// <summary>
		/// Drawing satisfies any pending full refresh, so the flag is cleared before the base draw.
		/// </summary>
		protected override void OnDraw (Graphics g, Bitmap bitmap, int x, int y)
		{
			_refreshStillRequired = false;
			base.OnDraw (g, bitmap, x, y);
		}

		/// <summary>
		/// Compact landscape gives 42 and compact portrait 52; enlarged portrait starts at 70 and
		/// is reduced by (-ExtraHeight - 20) / 5 when ExtraHeight is negative. ExtraHeight -45
		/// gives 70 - 5 = 65, and -10 gives (10 - 20) / 5 = -2, so 72. Everything else is 55.
		/// </summary>
		static public int KeyHeight
		{
			get
			{
				if (Constants.IsCompactLayout)
				{
					if (Constants.IsCompactLayout && Constants.IsLandscapeMode)
						return 42;
					
					return 52;
				}
				else if (Constants.IsPortraitMode && iFonts.IsLayoutEnlarged)
				{
					int result = 70;
					if (Constants.ExtraHeight < 0)
					{
						int adjustment = ( -Constants.ExtraHeight - 20) / 5;
						result -= adjustment;
					}
					return result;
				}
				return 55;
			}
		}
		
		/// <summary>
		/// TryGetValue writes straight into Keys, so a hit returns the cached list unchanged. On a
		/// miss the new list is added to the table before it is filled, and the builder appends to
		/// it in place. For width 320, numeric keys are round((320 - 8) / 3) = 104 wide and letter
		/// keys round((320 - 2) / 10) = 32.
		/// </summary>
		List<Key> CreateKeyList (KeyboardMode mode)
		{
			string keyId = mode.ToString () + "_" + Width.ToString ();
			
			if (KeysTable.TryGetValue (keyId, out Keys))
				return Keys;
			
			Keys = new List<Key>();
			KeysTable.Add (keyId, Keys);
			Action<KeyboardMode, List<Key>> keyBuilder;

			if (mode.IsNumeric)
				s_KeyWidth = Convert.ToInt32 ((Width - 8) / 3d);
			else
				s_KeyWidth = Convert.ToInt32 ((Width - 2) / (double)_KEY_COUNT);
			
			// Rows are stacked from the top margin; each full row advances this by KeyHeight.
			s_CurrentY = s_yMargin;

			keyBuilder = _GetKeyBuilder (mode);
			if (keyBuilder != null)
				keyBuilder (mode, Keys);
			
			return Keys;
		}

		/// <summary>
		/// Acts only for the latest scheduled generation. While the context is visible it flips the
		/// cursor, schedules the next flip and redraws the text box; once it is hidden or disposed
		/// no new callback is scheduled and the loop stops, until a key press or a focus change
		/// restarts it.
		/// </summary>
		void _FlashCursor (int flashCount)
		{
			if (flashCount != _cursorFlashCount)
				return;
			
			if (this.Context == null || this.Context.IsDisposed)
				return;
			
			if (this.Context.Visible)
			{
				_QueueFlashCursor (! _isNextCursorFlashOn);
				if (FocusedTextBox != null)
					Context.QuickRefresh (FocusedTextBox);
			}
		}

		/// <summary>
		/// Passing false sets the global drawing flag to true and the field to false, and the
		/// callback 500 ms later passes true, flipping both. Incrementing the counter invalidates
		/// any earlier callback, and the local copy lets the closure compare against the generation
		/// in force when it was scheduled.
		/// </summary>
		void _QueueFlashCursor (bool isNextFlashOn)
		{
			lorriRo.iFont.Drawing.IsNextCursorFlashOn = ! isNextFlashOn;
			_isNextCursorFlashOn = isNextFlashOn;
			
			_cursorFlashCount++;

			int cursorFlashCount = _cursorFlashCount;

			Platform.Instance.ExecuteDelayedAction (Time.FromMilliseconds (500), delegate
			{
				_FlashCursor (cursorFlashCount);
			});
		}

		static int s_CurrentY = 0;

		/// <summary>
		/// When shift is allowed and Off, 'A' to 'Z' are lowered before dispatch; when shift is not
		/// allowed, letters stay uppercase.
		/// </summary>
		void ProcessButton ()
		{
			char keyValue = _activeButton.Value;
			
			if (AllowShift && _shiftState == ShiftState.Off && keyValue != SpecialChar.Null)
			{
				if (keyValue >= 'A' && keyValue <= 'Z')
				{
					keyValue = char.ToLower (keyValue);
				}
			}

			_ProcessButton (keyValue);
		}

		private void _SetShift (ShiftState state)
		{
			_shiftState = state;
		}

		/// <summary>
		/// In numeric mode a zero placeholder is kept: "5" becomes "" and then "0", and "-5"
		/// becomes "-" and then "-0".
		/// </summary>
		private void _ProcessBackspace ()
		{
			if (this.TrackTypedText)
			{
				this.TypedText = ApplyBackspace (this.TypedText);

				if (this.IsNumbersOnly)
				{
					string numberText = this.TypedText;
					
					if (numberText.Length == 0)
					{
						numberText = "0";
					}
					else if (numberText == "-")
					{
						numberText = "-0";
					}
					this.TypedText = numberText;
				}
			}
		}

		/// <summary>
		/// Main dispatcher for key values. The branch order matters: Backspace, Delete, '+' or '-'
		/// in numeric mode (toggle sign rather than insert), Shift, Enter or Tab in single-line
		/// boxes (navigate), the two symbol toggles, DotCom, and last the insertable characters.
		/// Shift release, case refresh and redraw run after every key, including Null.
		/// </summary>
		private void _ProcessButton (char c)
		{
			// Restarts the flash so the cursor shows as soon as a key is typed.
			if (_focusedTextBox != null)
				_QueueFlashCursor (false);

			// Counts this key against a one-shot shift before the key is handled.
			if (_shiftState == ShiftState.On)
				_shiftOnCount++;

			if (c != SpecialChar.Null)
			{
				if (c == SpecialChar.Backspace)
				{
					_ProcessBackspace ();
					
					if (this.Backspaced != null)
						this.Backspaced(this);
				}
				else if (c == SpecialChar.Delete)
				{
					if (this.TrackTypedText)
						this.TypedText = ApplyDelete (this.TypedText);
				}
				else if (this.IsNumbersOnly && (c == '+' || c == '-'))
				{
					if (this.TrackTypedText)
						this.TypedText = TogglePolarity (this.TypedText);
					
					if (this.ToggledPolarity != null)
						this.ToggledPolarity(this);
				}
				else if (c == SpecialChar.Shift)
				{
					_shiftOnCount = 1;
					// A second tap within 350 ms locks shift; otherwise Off becomes On and On or
					// Locked becomes Off. A tap at t = 0 gives On, and another at t = 200 ms gives
					// Locked.
					if (Time.ApplicationTime - _timeWhenShiftLastPressed < Time.FromMilliseconds (350))
					{
						_SetShift (ShiftState.Locked);
					}
					else if (_shiftState == ShiftState.Off)
					{
						_SetShift (ShiftState.On);
					}
					else
					{
						_SetShift (ShiftState.Off);
					}
					_timeWhenShiftLastPressed = Time.ApplicationTime;

					RefreshAllKeys();
				}
				else if ((_focusedTextBox == null || ! _focusedTextBox.KeyboardMode.IsMultiLine) && (c == SpecialChar.Enter || c == SpecialChar.Tab))
				{
					if (_focusedTextBox != null)
					{
						// Tab always moves on when there is a next box; Enter moves on only
						// without DoneOnEnterKey. With no next box, Enter raises OnDoneKey.
						if (_focusedTextBox.NextTextBox != null && (! this.DoneOnEnterKey || c == SpecialChar.Tab))
							this.FocusedTextBox = _focusedTextBox.NextTextBox;
						else if (c == SpecialChar.Enter && this.OnDoneKey != null)
							this.OnDoneKey(this);
					}
				}
				else if (c == SpecialChar.AltKeys)
				{
					// From the Normal or Extended page this returns to letters. A locked shift is
					// dropped, and Configure swaps the layout.
					if (this.ShowSymbols == SymbolMode.Off)
						this.ShowSymbols = SymbolMode.Normal;
					else
						this.ShowSymbols = SymbolMode.Off;
					
					if (_shiftState == ShiftState.Locked)
						_SetShift (ShiftState.Off);
					
					this.Configure();
				}
				else if (c == SpecialChar.AltKeys2)
				{
					if (this.ShowSymbols == SymbolMode.Normal)
						this.ShowSymbols = SymbolMode.Extended;
					else
						this.ShowSymbols = SymbolMode.Normal;
					
					if (_shiftState == ShiftState.Locked)
						_SetShift (ShiftState.Off);
					
					this.Configure();
				}
				else if (c == SpecialChar.DotCom)
				{
					// Avoids a doubled dot: "a" becomes "a.com" and "a." becomes "a.com". The text
					// is appended at the end, without ApplyKeypress.
					if (string.IsNullOrEmpty (this.TypedText) || this.TypedText[this.TypedText.Length-1] != '.')
						this.TypedText += ".com";
					else
						this.TypedText += "com";
					
					if (this.Keypressed != null)
						this.Keypressed(this, c);
				}
				else if (! this.IsNumbersOnly || char.IsDigit(c) || c == '.' || (c == ' ' && _focusedTextBox != null && _focusedTextBox.PressSpaceToNext))
				{
					// With PressSpaceToNext a space moves focus instead of being typed.
					if (c == ' ' && _focusedTextBox != null && _focusedTextBox.PressSpaceToNext)
					{
						this.FocusedTextBox = _focusedTextBox.NextTextBox;
					}
					else
					{
						if (this.TrackTypedText)
						{
							if (this.IsNumbersOnly)
							{
								string numberText = this.TypedText;
								
								// A digit replaces the placeholder: "0" plus '7' gives "7", and
								// "-0" plus '7' gives "-7". A '.' keeps it, so "0" becomes "0.".
								if (c != '.')
								{
									if (numberText == "0")
										numberText = "";
									else if (numberText == "-0")
										numberText = "-";
								}
								
								// A second decimal point is ignored: "1.5" stays "1.5".
								if (c != '.' || ! numberText.Contains ("."))
									TypedText = ApplyKeypress (numberText, c);
							}
							else
							{
								TypedText = ApplyKeypress (TypedText, c);
							}
							
							if (_focusedTextBox != null && _focusedTextBox.IsFirstLetterAlwaysCapitalized && ! string.IsNullOrEmpty (TypedText))
								TypedText = char.ToUpper(TypedText[0]) + TypedText.Substring(1);
						}
						
						if (this.Keypressed != null)
							this.Keypressed(this, c);
					}
				}
			}

			// The one-shot shift ends after the second counted key.
			if (_shiftOnCount >= 2)
			{
				_shiftOnCount = 0;
				_SetShift (ShiftState.Off);
				RefreshAllKeys();
			}
			
			// RefreshAllKeys forces uppercase on empty text, so the key case may change while the
			// text is shorter than two characters.
			if (_focusedTextBox != null && _focusedTextBox.IsFirstLetterAlwaysCapitalized)
			{
				if (TypedText.Length < 2)
				{
					RefreshAllKeys();
				}
			}
			
			// Single-character keys and Back get a quick redraw of the key, and of the text box
			// when it is not in a scroll panel. Other keys, such as "Space", "return", a null
			// active button from hardware input, or a first-letter-capitalized box with at most
			// one character, get a full redraw.
			if (_activeButton != null && (_activeButton.Text.Length == 1 || _activeButton.Text == "Back"))
				if (_focusedTextBox != null && ! this.AreFocusedBoxesInScrollPanel)
				{
					if (_focusedTextBox.IsFirstLetterAlwaysCapitalized && TypedText.Length <= 1)
						RefreshPresentation();
					else
						QuickRefresh (_activeButton, _focusedTextBox);
				}
				else
				{
					QuickRefresh (_activeButton);
				}
			else
				RefreshPresentation();
			
		}
		
		#region Public methods

		/// <summary>
		/// Removes the character after the cursor: "abc" with cursor 1 gives "ac". A cursor of -1
		/// leaves the text unchanged. Needs a focused text box whenever the text is non-empty.
		/// </summary>
		public string ApplyDelete (string text)
		{
			if (text.Length > 0)
			{
				int cursorPosition = this.FocusedTextBox.CursorPosition;
				cursorPosition += 1;
				if (cursorPosition > 0 && cursorPosition <= text.Length)
				{
					text = text.Substring (0, cursorPosition - 1) + text.Substring (cursorPosition);
					if (text.Length == 0)
						this.FocusedTextBox.CursorPosition = -1;
				}
			}
			
			return text;
		}

		/// <summary>
		/// Cursor 0 leaves the text alone. A cursor inside the text removes the character before it
		/// and moves left ("abc" with cursor 2 gives "ac" and cursor 1). Otherwise, including -1,
		/// the last character goes. An emptied text sets the cursor to -1.
		/// </summary>
		public string ApplyBackspace (string text)
		{
			if (text.Length > 0 && this.FocusedTextBox != null)
			{
				int cursorPosition = this.FocusedTextBox.CursorPosition;
				
				if (cursorPosition == 0)
					return text;
				else if (cursorPosition > 0 && cursorPosition < text.Length)
				{
					text = text.Substring (0, cursorPosition - 1) + text.Substring (cursorPosition);
					if (this.FocusedTextBox.CursorPosition > 0)
						this.FocusedTextBox.CursorPosition--;
				}
				else
				{
					text = text.Substring (0, text.Length-1);
					
					if (text.Length == 0)
						this.FocusedTextBox.CursorPosition = -1;
				}
			}
			
			return text;
		}

		/// <summary>
		/// "5" becomes "-5", "-5" becomes "5", and "0" becomes "-0".
		/// </summary>
		public string TogglePolarity (string numberText)
		{
			if (numberText.StartsWith("-"))
				numberText = numberText.Substring (1);
			else
				numberText = "-" + numberText;
			
			return numberText;
		}

		/// <summary>
		/// A highlighted range is removed first, or the whole text if the range runs past its end,
		/// and the highlight is cleared. Because focusing a box highlights all of its text, the
		/// first key replaces it: "abc" plus 'x' gives "x". At MaxLength nothing is inserted and
		/// the platform beeps; with MaxLength 3, "abc" plus 'd' stays "abc". Cursor positions
		/// inside the text insert and advance the cursor; others append.
		/// </summary>
		public string ApplyKeypress (string text, char keyValue)
		{
			if (this.FocusedTextBox == null)
				return text;
			
			if (this.FocusedTextBox.HighlightedText_Count > 0)
			{
				if (text.Length >= this.FocusedTextBox.HighlightedText_StartIndex + this.FocusedTextBox.HighlightedText_Count)
					text = text.Remove (this.FocusedTextBox.HighlightedText_StartIndex, this.FocusedTextBox.HighlightedText_Count);
				else
					text = "";

				this.FocusedTextBox.HighlightedText_Count = 0;
			}
			
			if (keyValue == SpecialChar.Enter)
				keyValue = '\n';
			
			if (text.Length < this.MaxLength)
			{
				int cursorPosition = this.FocusedTextBox.CursorPosition;
				if (cursorPosition >= 0 && cursorPosition < text.Length)
				{
					text = text.Substring (0, cursorPosition) + keyValue + text.Substring (cursorPosition);
					
					this.FocusedTextBox.SetCursorPosition (cursorPosition + 1, text);
				}
				else
				{
					text = text + keyValue;
				}
			} else
			{
				if (text.Length > MaxLength)
					text = text.Substring (0, MaxLength);
				Platform.Instance.Beep ();
			}
			
			return text;
		}

		#endregion

		#region Computed properties

		public bool IsNumbersOnly { get { return CurrentMode.IsNumeric; } }

		public bool AllowNegative { get { return CurrentMode.AllowNegative; } }

		public bool AllowDecimal { get { return CurrentMode.AllowDecimal; } }

		public bool IsOctalNumbersOnly { get { return CurrentMode.IsOctalOnly; } }

		/// <summary>
		/// Without a focused box this is false, so letters show uppercase and the shift key is
		/// hidden.
		/// </summary>
		public bool AllowShift 
		{ 
			get 
			{ 
				if (_focusedTextBox == null) 
					return false; 
				
				return _focusedTextBox.AllowLowercase;
			} 
		}
		
		public int MaxLength
		{
			get{ return _maxLength; }
			set{ _maxLength = value;  }
		}

		/// <summary>
		/// While tracking is off every set stores "" and raises nothing. An equal value does
		/// nothing. A box not yet drawn gets all of its text highlighted so the first keypress
		/// replaces it; a drawn box loses its highlight. The text is pushed to the box unless the
		/// box is locked, and TypedTextChanged is raised.
		/// </summary>
		public string TypedText
		{
			get{ return _text;  }
			set{ if (! TrackTypedText) { _text = ""; return; } 
				if( value != _text)
				{
					_text = _ValidateText(value);

					if (this.FocusedTextBox != null)
					{
						if (this.FocusedTextBox.HasBeenDrawn)
						{
							this.FocusedTextBox.HighlightedText_Count = 0;
						}
						else
						{
							this.FocusedTextBox.HighlightedText_StartIndex = 0;
							this.FocusedTextBox.HighlightedText_Count = _text.Length;
						}

						if (this.FocusedTextBox.Text != _text && ! FocusedTextBox.IsTextLocked)
							this.FocusedTextBox.Text = _text;
					}

					if (TypedTextChanged != null)
						TypedTextChanged();
				}
			}
		}
		
		private string _ValidateText (string txt)
		{
			return txt;
		}

		/// <summary>
		/// Setting the same box does nothing. Order: deselect the old box, copy the new box's text,
		/// highlight all of it, take MaxLength from it (0 or less means unlimited), reset symbols
		/// and shift, then Configure with its mode and raise the event. Setting null clears the
		/// text but keeps the current layout.
		/// </summary>
		public iTextBox FocusedTextBox
		{
			get { return this._focusedTextBox; }
			set
			{
				if (_focusedTextBox == value)
					return;
				
				if (this._focusedTextBox != null)
				{
					this._focusedTextBox.SetSelected (false);

				}
				
				this._focusedTextBox = value;

				if (value == null)
					this.TypedText = "";
				
				if (this._focusedTextBox != null)
				{
					_QueueFlashCursor (false);
					this._focusedTextBox.IsClickable = true;
					this._focusedTextBox.SetSelected (true);
					this.TypedText = _ValidateText (this._focusedTextBox.Text);
					
					this._focusedTextBox.HighlightedText_StartIndex = 0;
					this._focusedTextBox.HighlightedText_Count = TypedText.Length;

					this.MaxLength = this._focusedTextBox.MaxCharacters > 0 ? this._focusedTextBox.MaxCharacters : int.MaxValue;

					this.ShowSymbols = SymbolMode.Off;
					if (this._shiftState != ShiftState.Off)
						this._shiftState = ShiftState.Off;

					this.Configure (this._focusedTextBox.KeyboardMode);
				}

				if (this.FocusedTextBoxChanged != null)
					this.FocusedTextBoxChanged(this);
			}
		}

		#endregion

		public void Initialize ()
		{
		}
		
		/// <summary>
		/// Links each box to the next: (a, b, c) sets a to b and b to c, leaving c's NextTextBox
		/// untouched. A null stops the chain after being assigned. order must have at least one
		/// element.
		/// </summary>
		public void SetTabOrder (params iTextBox[] order)
		{
			iTextBox currentBox = order[0];
			iTextBox nextBox = null;
			
			for (int i = 1; i < order.Length; i ++)
			{
				if (currentBox == null)
					break;
				
				nextBox = order [i];
				currentBox.NextTextBox = nextBox;
				currentBox = nextBox;
			}
		}

		public bool IsPortraitMode{ get;set; }
		
		/// <summary>
		/// Does nothing without a focused box.
		/// </summary>
		public void Configure ()
		{
			if (this._focusedTextBox != null)
				this.Configure(this._focusedTextBox.KeyboardMode);
		}
	
		/// <summary>
		/// The layout is rebuilt only when the mode's Flags differ from CurrentMode's; each rebuilt
		/// key gets this keyboard as Context and joins DrawnControls. Since Key instances are
		/// shared through KeysTable, the last keyboard to rebuild owns them. RefreshAllKeys runs on
		/// every call that gets past the early return.
		/// </summary>
		public void Configure (KeyboardMode mode)
		{
			if (! mode.IsNumeric)
			{
				FormPanel f = this.Context as FormPanel;
				if( f != null)
					f.IsQuickDrawEnabled = true;
			}
	
			if (! _isReadyToAddKeys)
				return;
			
			// The Normal symbol page is shown by setting IsSymbols on the mode before its Flags
			// are compared.
			if ((this.ShowSymbols != SymbolMode.Off) && this.ShowSymbols == SymbolMode.Normal)
			{
				mode.IsSymbols = true;
				mode.IsSymbols2 = false;
			}
			
			if( mode.Flags != this.CurrentMode.Flags )
			{
				this.CurrentMode = mode;
				CreateKeyList (mode);
				if (this.DrawnControls == null)
				{
					this.DrawnControls = new List<iControl>(Keys.Count);
				}
				else
				{
					this.DrawnControls.Clear();
				}
				foreach (Key key in Keys)
				{
					key.Context = this;
					this.DrawnControls.Add(key);
				}
			}

			if (! _isFirstConfigure)
				lorriRo.Controls.FormPanel.DisableNextQuickDraw = true;
			
			_isFirstConfigure = false;
			RefreshAllKeys();
		}

		/// <summary>
		/// IsNumbersOnly reads CurrentMode, which Configure sets to mode just before building. A
		/// null builder leaves an empty list cached for that mode and width.
		/// </summary>
		private Action<KeyboardMode, List<Key>> _GetKeyBuilder (KeyboardMode mode)
		{
			if (this.IsNumbersOnly)
				return AddNumberKeys;
			
			if (mode.IsNormal)
				return AddFullKeys;
			
			if (mode.IsEmail)
				return AddEmailKeys;
			
			if (mode.IsPhoneNumber)
				return AddPhoneNumberKeys;
			
			return null;
		}
		
		/// <summary>
		/// A top Backspace row appears when negative, decimal or done keys apply (not octal),
		/// giving 5 rows; octal with done adds an empty top row (4 rows); plain octal has 3 and
		/// plain decimal has 4. Skipped '+' or '.' keys still leave a one-key gap, and Skip leaves
		/// a blank slot left of "0" when there are no extras.
		/// </summary>
		static void AddNumberKeys (KeyboardMode mode, List<Key> keys)
		{
			bool allowsNegative = mode.AllowNegative;
			bool allowsDecimal = mode.AllowDecimal;
			bool hasDone = (mode.Flags & KeyboardMode.ModeFlags.ShowDoneKey) == KeyboardMode.ModeFlags.ShowDoneKey;
			bool isOctalOnly = mode.IsOctalOnly;
			bool hasExtras = (allowsNegative || allowsDecimal || hasDone) && ! isOctalOnly;
			
			if (hasExtras)
			{
				CreateKeys_Row (mode, keys, 0.998d, SpecialChar.Backspace.ToString());
			}
			else if (hasDone)
			{
				CreateKeys_Row (mode, keys, 0d, "");
			}
			
			if (isOctalOnly)
			{
				CreateKeys_Row (mode, keys, 0, "567");
				CreateKeys_Row (mode, keys, 0, "234");
				CreateKeys_Row (mode, keys, 0, "01" + SpecialChar.Backspace);
			}
			else
			{
				CreateKeys_Row (mode, keys, 0, "123");
				CreateKeys_Row (mode, keys, 0, "456");
				CreateKeys_Row (mode, keys, 0, "789");
				
				if( hasExtras )
				{
					if (! allowsNegative && hasDone)
						CreateKeys_Row (mode, keys, 0, ".0" + SpecialChar.Enter);
					else
						CreateKeys_Row (mode, keys, 0, ".0+");
				}
				else
				{
					CreateKeys_Row (mode, keys, 0, SpecialChar.Skip + "0" + SpecialChar.Backspace);
				}
			}
		}
		
		/// <summary>
		/// The bottom row has symbols toggle, space, '.', '@' and return: 1.75 + 4 + 1 + 1 + 2.25 =
		/// 10 key widths.
		/// </summary>
		static void AddEmailKeys (KeyboardMode mode, List<Key> keys)
		{
			if (mode.IsSymbols)
				_AddEmailKeys_Symbols (mode, keys);
			else
				_AddFullKeys (mode, keys);
			
			CreateKeys_Row (mode, keys, 0, SpecialChar.AltKeys + " .@" + SpecialChar.Enter);
		}
		
		/// <summary>
		/// Same as the e-mail layout, with '-' in place of '@' on the bottom row.
		/// </summary>
		private static void AddPhoneNumberKeys(KeyboardMode mode, List<Key> keys)
		{
			if (mode.IsSymbols)
				_AddEmailKeys_Symbols(mode, keys);
			else
				_AddFullKeys(mode, keys);
			
			CreateKeys_Row(mode, keys, 0d, SpecialChar.AltKeys + " .-" + SpecialChar.Enter);
		}
		
		static void _AddEmailKeys_Symbols (KeyboardMode mode, List<Key> keys)
		{
			_AddFullKeys_Symbols (mode, keys);
		}
		
		static void AddFullKeys (KeyboardMode mode, List<Key> keys)
		{
			if (mode.IsSymbols)
				_AddFullKeys_Symbols (mode, keys);
			else
				_AddFullKeys (mode, keys);
			
			CreateKeys_Row (mode, keys, 0, SpecialChar.AltKeys + " .@" + SpecialChar.Enter);
		}
		
		/// <summary>
		/// The home row is offset half a key; the last row is Shift (1), seven letters and a
		/// double-width Back, 10 widths in all.
		/// </summary>
		static void _AddFullKeys (KeyboardMode mode, List<Key> keys)
		{
			CreateKeys_Row (mode, keys, 0, "1234567890");
			CreateKeys_Row (mode, keys, 0, "QWERTYUIOP");
			CreateKeys_Row (mode, keys, 0.5d, "ASDFGHJKL");
			CreateKeys_Row (mode, keys, 0, SpecialChar.Shift + "ZXCVBNM" + SpecialChar.Backspace);
		}
		
		/// <summary>
		/// The last two rows start two key widths in; the bottom one, 2 + 6 + 2 for Back, fills 10
		/// widths.
		/// </summary>
		static void _AddFullKeys_Symbols (KeyboardMode mode, List<Key> keys)
		{
			CreateKeys_Row (mode, keys, 0, "!@#$%^&*()");
			CreateKeys_Row (mode, keys, 0, "-+_={}[]\\|");
			CreateKeys_Row (mode, keys, 2, "~:\"<>?");
			CreateKeys_Row (mode, keys, 2, "`;',./" + SpecialChar.Backspace);
		}

		static void CreateKeys_Row (KeyboardMode mode, List<Key> keys, double xKeySizes, string chars)
		{
			CreateKeys_Row(mode, keys, xKeySizes, chars, true);
		}
		
		/// <summary>
		/// xKeySizes is the left offset in key widths. Each key's frame is multiplier * s_KeyWidth
		/// - 3 wide and the next key starts 3 pixels after it, so a key consumes multiplier *
		/// s_KeyWidth: with width 32, Space is 125 wide and the next x is 128 further on. isFullRow
		/// false leaves s_CurrentY so more keys can join the same row.
		/// </summary>
		static void CreateKeys_Row (KeyboardMode mode, List<Key> keys, double xKeySizes, string chars, bool isFullRow)
		{
			int xCurrent = s_xMargin + (int)(xKeySizes * s_KeyWidth);
			int rowHeight = Keyboard.KeyHeight;
			
			foreach (char keyValue in chars)
			{
				bool isVisible = true;
				bool skip = keyValue == SpecialChar.Skip;
				// In numeric layouts '+' without negatives and '.' without decimals become gaps.
				if (mode.IsNumeric)
					skip |= (keyValue == '+' && ! mode.AllowNegative) || (keyValue == '.' && ! mode.AllowDecimal);
				if (! skip)
				{
					Key k = new Key (xCurrent, s_CurrentY, s_KeyWidth - 3, rowHeight - 4);
					k.Value = (char)keyValue;
					// The frame built here replaces the constructor's rectangle, so the final key
					// height is rowHeight - 3.
					System.Drawing.Rectangle col = new System.Drawing.Rectangle (xCurrent, s_CurrentY, s_KeyWidth - 3, rowHeight - 3);
					float keyWidthMultiplier = 1;
					
					if (keyValue == ' ')
					{
						keyWidthMultiplier = 4;
						k.Text = "Space";
					}
					else if (keyValue == '.' && mode.AllowDecimal)
					{
						k.NormalRichBackground = iContainerControl.NormalRichBackground_Discolored;
						k.Text = k.UppercaseText;
					}
					else if (keyValue == SpecialChar.Backspace)
					{
						k.Bitmap = _backspaceImg;
						if (!mode.IsNumeric)
							keyWidthMultiplier = 2;
						k.Text = "Back";
					}
					else if (keyValue == SpecialChar.DotCom)
					{
						keyWidthMultiplier = 2;
						k.Text = ".com";
					}
					else if (mode.IsNumeric && keyValue == '+')
					{
						// isVisible only decides whether _ConfigureKey runs, so the sign key does
						// not repeat when held.
						k.Text = "+/-";
						isVisible = false;
					}
					else if (keyValue == SpecialChar.Shift)
					{
						k.Text = "Shft";
						k.Bitmap = _shiftButtonImg;
						k.Value = SpecialChar.Shift;
					}
					else if (keyValue == SpecialChar.Enter)
					{
						if (!mode.IsNumeric)
							keyWidthMultiplier = 2.25f;
						k.Text = "return";
					}
					else if (keyValue == SpecialChar.AltKeys)
					{
						keyWidthMultiplier = 1.75f;
						k.Text = ".?123";
					}
					else if (keyValue == SpecialChar.AltKeys2)
					{
						keyWidthMultiplier = 1.75f;
						k.Text = "#+=";
					}
					else if (keyValue == SpecialChar.Undo)
					{
						keyWidthMultiplier = 2;
						k.Text = "undo";
					}
					else if (keyValue == SpecialChar.Redo)
					{
						keyWidthMultiplier = 2;
						k.Text = "redo";
					}
					else
					{
						k.Text = k.UppercaseText;
					}
					// The width comes from the multiplier chosen above, minus the 3-pixel gap.
					col.Width = (- 3) + (int)(keyWidthMultiplier * s_KeyWidth);
					
					if (isVisible)
						_ConfigureKey (k);
					
					k.Frame = col;
					
					keys.Add (k);
					
					xCurrent = k.Right + 3;
				}
				else
				{
					xCurrent += s_KeyWidth;
				}
			}
			
			if (isFullRow)
				s_CurrentY += KeyHeight;
		}

		/// <summary>
		/// Held keys repeat after 500, then 300, 300, then every 100; Enter and Tab do not repeat,
		/// so holding return fires once.
		/// </summary>
		static void _ConfigureKey (Key key)
		{
			if (key.Value != SpecialChar.Enter && key.Value != SpecialChar.Tab)
				key.RaiseClickWhenHeldDown = true;
			key.DelayForFirstResponse = 500;
			key.DelayForSecondResponse = 300;
			key.DelayForThirdResponse = 300;
			key.DelayForSuccessiveResponses = 100;
		}

		public bool ReRenderRequested
		{
			// Forwards to Context; reads false and ignores writes when there is none.
			get{ if (Context != null) return Context.ReRenderRequested; else return false; }
			set{ if (Context != null) Context.ReRenderRequested = value; }
		}
		
		public void QuickRefresh (params iControl[] dirtyControls)
		{
			QuickRefresh ((IEnumerable<iControl>)dirtyControls);
		}

		/// <summary>
		/// Ignored while a full refresh is pending or a quick refresh is already queued, so
		/// controls from a second call before the tick are not added. Nulls are skipped.
		/// </summary>
		public void QuickRefresh (IEnumerable<iControl> dirtyControls)
		{
			if (_refreshStillRequired || _dirtyControls.Count > 0)
				return;
			
			foreach (iControl c in dirtyControls)
				if (c != null)
					_dirtyControls.Add(c);
			
			if (this.Context != null)
				Platform.Instance.ExecuteOnNextTick ("Keyboard._RefreshPresentationNow", _RefreshPresentationNow);
		}
		
		/// <summary>
		/// Repeated calls before the tick collapse into one refresh.
		/// </summary>
		public void RefreshPresentation()
		{
			if (_refreshStillRequired)
				return;
			
			_refreshStillRequired = true;
			
			if (this.Context != null)
				Platform.Instance.ExecuteOnNextTick ("Keyboard._RefreshPresentationNow", _RefreshPresentationNow);
		}
		
		/// <summary>
		/// A pending full refresh clears the flag and the dirty list and refreshes the whole
		/// context. Otherwise queued controls are quick-refreshed and, when the context is a
		/// FormPanel inside an iForm, the form's main scroll panel is redrawn. If OnDraw already
		/// cleared the flag and nothing is queued, nothing happens.
		/// </summary>
		void _RefreshPresentationNow()
		{
			if (! _refreshStillRequired)
			{
				if (_dirtyControls.Count > 0)
				{
					iControl[] dirtyControls = _dirtyControls.ToArray ();
					_dirtyControls.Clear();
					
					if (Context != null)
						Context.QuickRefresh (dirtyControls);
					
					{
						if (this.Context is FormPanel)
						{
							FormPanel panel = this.Context as FormPanel;
							if (panel.ParentContext is lorriRo.Forms.iForm)
							{
								lorriRo.Forms.iForm form = panel.ParentContext as lorriRo.Forms.iForm;
								if (form.MainScrollPanel != null)
									form.MainScrollPanel.Draw ("Keyboard.Refresh");
							}
						}
					}
				}
				return;
			}
			
			_refreshStillRequired = false;
			_dirtyControls.Clear();
			
			if(Context != null)
				Context.RefreshPresentation ();
		}

		public bool IsTextFittingDisabled { get; set; }
		public bool IsFontScalingDisabled { get; set; }

		/// <summary>
		/// _activeButton becomes null when the control is not a Key.
		/// </summary>
		public void OnControlMouseDown (iControl control, int mouseX, int mouseY)
		{
			_wasActiveButtonProcessed = false;
			_activeButton = control as Key;
			
			CurrentKeyDown = _activeButton;
			CurrentKeyDownExpiration = Time.ApplicationTime + Time.FromMilliseconds (100);
		}
		
		/// <summary>
		/// The active key is cleared only if it is the released control; CurrentKeyDown is always
		/// cleared.
		/// </summary>
		public void OnControlMouseUp (iControl control, int mouseX, int mouseY)
		{
			if (_activeButton == control)
				_activeButton = null;
			CurrentKeyDown = null;
		}
		
		public void OnControlMouseMoved (iControl control, int mouseX, int mouseY)
		{
		}
		
		/// <summary>
		/// If the key is still down after processing, it stays active and is redrawn with the text
		/// box; otherwise the active key is cleared.
		/// </summary>
		public void OnControlClick (iControl control, int mouseX, int mouseY)
		{
			Key key = control as Key;
			
			_activeButton = key;
			
			if (key == null)
				return;
			
			if (! _wasActiveButtonProcessed)
				ProcessButton();
				
			if (_activeButton == key && ! key.IsMouseDown)
				_activeButton = null;
			
			if (key.IsMouseDown)
				QuickRefresh (key, this._focusedTextBox);
		}


		/// <summary>
		/// Also sets the key background: dark grey over black for Locked, the standard button brush
		/// otherwise.
		/// </summary>
		AlphaBitmap _GetShiftImage (Key key)
		{
			if (_shiftState == ShiftState.Locked)
			{
				key.BackgroundBrush = iBrush.Create (new iColor (iColors.Gray_Darker, iColors.Black));
				return _shiftOnLockedImg;
			}
			
			key.BackgroundBrush = iContainerControl.ButtonBackgroundBrush;
			
			if (_shiftState == ShiftState.On)
				return _shiftOnImg;

			return _shiftButtonImg;
		}

		/// <summary>
		/// Letters go uppercase when shift is not allowed, when shift is On or Locked, or when a
		/// first-letter-capitalized box is empty. The Enter key becomes DoneKey, is highlighted and
		/// takes the box's label. Only a shift image change triggers a full refresh here; other
		/// caption changes rely on the caller's redraw.
		/// </summary>
		public void RefreshAllKeys ()
		{
			bool hasImgChange = false;
			
			bool isToUppercase = ! this.AllowShift || this._shiftState != ShiftState.Off;
			if (this._focusedTextBox != null && this._focusedTextBox.IsFirstLetterAlwaysCapitalized && this.TypedText.Length == 0)
			{
				isToUppercase = true;
			}
			
			foreach (Key key in this.Keys)
			{
				if (key.UsesCase)
				{
					key.Text = isToUppercase ? key.UppercaseText : key.LowercaseText;
				}
				else if (key.Value == SpecialChar.Shift)
				{
					if (this.AllowShift)
					{
						key.Visible = true;
						AlphaBitmap bitmap = _GetShiftImage (key);
						if (bitmap != key.Bitmap)
						{
							hasImgChange = true;
							key.Bitmap = bitmap;
						}
					}
					else
					{
						key.Visible = false;
					}
				}
				else if (key.Value == SpecialChar.AltKeys)
				{
					key.Text = (this.ShowSymbols == SymbolMode.Off) ? ".?123" : "ABC";
				}
				else if (key.Value == SpecialChar.AltKeys2)
				{
					key.Text = (this.ShowSymbols == SymbolMode.Normal) ? "#+=" : "123";
				}
				else if (key.Value == SpecialChar.Enter)
				{
					this.DoneKey = key;
					if (_focusedTextBox != null && !string.IsNullOrEmpty(_focusedTextBox.DisplayTextForDoneKey))
					{
						key.Text = _focusedTextBox.DisplayTextForDoneKey;
					}
					this.DoneKey.BGUsesGradient = true;
					this.DoneKey.Highlighted = true;
				}
			}
			
			if (hasImgChange)
				RefreshPresentation ();
		}

		/// <summary>
		/// Hardware shift release turns shift Off even when it was locked.
		/// </summary>
		public void OnShiftReleased ()
		{
			_isKeyboardShiftPressed = false;
			_timeWhenShiftLastPressed = Time.Zero;

			this._shiftState = ShiftState.Off;
			RefreshAllKeys();
		}

		/// <summary>
		/// The timestamp is zeroed before dispatch so this press is not measured against a recent
		/// on-screen tap. Shift becomes On with a count of 1; after the next key shift is Off
		/// again, but OnKeyPress still keeps uppercase while _isKeyboardShiftPressed is true.
		/// </summary>
		public void OnShiftPressed ()
		{
			if (! this.AllowShift)
				return;

			_isKeyboardShiftPressed = true;
			_timeWhenShiftLastPressed = Time.Zero;

			if (_shiftState == ShiftState.Off)
				this._ProcessButton(SpecialChar.Shift);
		}

		/// <summary>
		/// Toggles Locked and Off once per press; calls while the flag is already set only refresh
		/// the keys. OnShiftLockReleased clears the flag.
		/// </summary>
		public void OnShiftLockPressed ()
		{
			if (! this.AllowShift)
				return;

			if (! _isKeyboardShiftPressed)
			{
				_isKeyboardShiftPressed = true;

				if (this._shiftState != ShiftState.Locked)
					this._SetShift (ShiftState.Locked);
				else
					this._SetShift (ShiftState.Off);
			}

			this.RefreshAllKeys();
		}
		
		public void OnShiftLockReleased () 
		{ 
			_isKeyboardShiftPressed = false;
		}

		public void OnBackspacePressed ()
		{
			this._ProcessButton (SpecialChar.Backspace);
		}
		
		public void OnDeletePressed ()
		{
			this._ProcessButton (SpecialChar.Delete);
		}
			#region Handle raw iPhone keypresses

		public void OnCtrlPressed ()
		{
		}
		
		public void OnAltPressed ()
		{
		}

		/// <summary>
		/// This method receives raw key press data from the platform implementation.  In lorriRo we must do various things:
		/// 1. Translate the value, since some are control chars and need substitutes
		/// 2. Adjust the case, if appropriate.
		/// </summary>
		/// <param name="keyCode"></param>
		public void OnKeyPress (int keyCode, bool isShiftDown)
		{
			char keyChar = (char)keyCode;
			// Characters are kept as given when shift is not allowed, hardware shift is held, or
			// on-screen shift is On or Locked; otherwise char.ToLower is applied to any character,
			// not only 'A' to 'Z'.
			char actualChar = ! AllowShift || _isKeyboardShiftPressed || _shiftState != ShiftState.Off ? keyChar : char.ToLower (keyChar);

			// Carriage return and tab codes are replaced with the keyboard's own Enter and Tab
			// values so _ProcessButton treats them as navigation keys.
			if (keyCode == 0xD) actualChar = SpecialChar.Enter;
			else if (keyCode == 9) actualChar = SpecialChar.Tab;
							
			this._ProcessButton (actualChar);
		}
		#endregion
	}
}
