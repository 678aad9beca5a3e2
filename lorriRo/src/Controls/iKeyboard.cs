/*
 * Defines the keyboard mode a text field asks for, and a text box that can be drawn and focused.
 * KeyboardMode is a value type that wraps a flag set. Its static preset modes are copied wherever
 * they are assigned, and the | operator and the flag setters change only the copy they act on.
 * iTextBox holds the text and a cursor index, and turns mouse positions into that index (first the
 * line, then the character). It builds the shown string by splicing SuffixOnFocused in at the
 * cursor, then draws it as stars, in one or two colours, or with an inverse highlight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using lorriRo.Data;

namespace lorriRo.Controls
{
	internal struct KeyboardMode
	{
		/// <summary>
		/// Low bits choose the kind of input, Symbols and Symbols2 have their own bits, and the
		/// higher bits add options. The two combined members are shortcuts, so Numeric_Decimal
		/// carries both NumericOnly and AllowDecimal.
		/// </summary>
		[Flags]
		public enum ModeFlags
		{
			_None = 0,
			NumericOnly = 0x001,
			Normal = 0x002,
			Email = 0x004,
			PhoneNumber = 0x008,

			Symbols = 0x100,
			Symbols2 = 0x200,

			AllowNegative = 0x400,
			AllowDecimal = 0x800,
			OctalOnly = 0x1000,
            ShowDoneKey = 0x2000,
            IsMultiLine = 0x4000,

			Numeric_NegativeDecimal = NumericOnly | AllowDecimal | AllowNegative,
			Numeric_Decimal = NumericOnly | AllowDecimal,										// 123.42
		}

		public ModeFlags Flags;

		public KeyboardMode(ModeFlags flags)
		{
			Flags = flags;
		}

		public override string ToString()
		{
			return Flags.ToString();
		}

		/// <summary>
		/// Line counts: one line, or more than one. Where a form passes one as the minimum length
		/// of the text, an entry needs at least that many characters.
		/// </summary>
		public const int Singleline = 1;
		public const int Multiline = 2;

		static public KeyboardMode _None = new KeyboardMode(ModeFlags._None);
		static public KeyboardMode NumericOnly = new KeyboardMode(ModeFlags.NumericOnly);
		static public KeyboardMode Normal = new KeyboardMode(ModeFlags.Normal);
		static public KeyboardMode Email = new KeyboardMode(ModeFlags.Email);
		/// <summary>
		/// MultiLineText is the only preset that combines two flags, Normal plus IsMultiLine.
		/// </summary>
		static public KeyboardMode MultiLineText = new KeyboardMode(ModeFlags.Normal | ModeFlags.IsMultiLine);
		static public KeyboardMode PhoneNumber = new KeyboardMode(ModeFlags.PhoneNumber);
		static public KeyboardMode Numeric_NegativeDecimal = new KeyboardMode(ModeFlags.Numeric_NegativeDecimal);
		static public KeyboardMode Numeric_Decimal = new KeyboardMode(ModeFlags.Numeric_Decimal);

		/// <summary>
		/// KeyboardMode is a struct, so mode is a copy. KeyboardMode.Normal | ModeFlags.Symbols
		/// returns a Normal-plus-Symbols value and leaves the static Normal unchanged.
		/// </summary>
		static public KeyboardMode operator | (KeyboardMode mode, ModeFlags FlagsAttribute) { mode.Flags |= FlagsAttribute; return mode; }

		public bool IsNone => Flags == ModeFlags._None;
		/// <summary>
		/// Each test needs every bit of its flag to be set. This matters only for the combined
		/// members; a single-bit flag is simply on or off.
		/// </summary>
		public bool IsNumeric => ((Flags & ModeFlags.NumericOnly) == ModeFlags.NumericOnly);
		public bool IsNormal => ((Flags & ModeFlags.Normal) == ModeFlags.Normal);
		public bool IsSingleLine => !IsMultiLine;
		public bool IsMultiLine => ((Flags & ModeFlags.IsMultiLine) == ModeFlags.IsMultiLine);
		public bool IsEmail => ((Flags & ModeFlags.Email) == ModeFlags.Email);
		public bool IsPhoneNumber => ((Flags & ModeFlags.PhoneNumber) == ModeFlags.PhoneNumber);
		public bool IsSymbols { get { return ((Flags & ModeFlags.Symbols) == ModeFlags.Symbols); } set { _SetFlags(value, ModeFlags.Symbols); } }
		public bool IsSymbols2 { get { return ((Flags & ModeFlags.Symbols2) == ModeFlags.Symbols2); } set { _SetFlags(value, ModeFlags.Symbols2); } }
		public bool AllowNegative { get { return ((Flags & ModeFlags.AllowNegative) == ModeFlags.AllowNegative); } set { _SetFlags(value, ModeFlags.AllowNegative); } }
		public bool AllowDecimal { get { return ((Flags & ModeFlags.AllowDecimal) == ModeFlags.AllowDecimal); } set { _SetFlags(value, ModeFlags.AllowDecimal); } }
		public bool IsOctalOnly { get { return ((Flags & ModeFlags.OctalOnly) == ModeFlags.OctalOnly); } set { _SetFlags(value, ModeFlags.OctalOnly); } }
        /// <summary>
        /// True for Normal, or when no flag is set at all. Any other flag on its own, such as
        /// Symbols or Email, gives false.
        /// </summary>
        public bool AllowSpaces => IsNormal || (Flags == ModeFlags._None);

        /// <summary>
        /// Setting ORs the bits in. Clearing subtracts them only after checking that all of them
        /// are present, so the subtraction cannot borrow from other bits. Example: Flags 0x402 with
        /// AllowNegative (0x400) cleared gives 0x002. Clearing a flag that is not set leaves Flags
        /// as it was.
        /// </summary>
        private void _SetFlags(bool setIt, ModeFlags flagValue)
		{
			if (setIt)
			{
				Flags |= flagValue;
			}
			else if((Flags & flagValue) == flagValue)
			{
				Flags = Flags - (int)flagValue;
			}
		}
	}

	/// <summary>
	/// This is set to a certain FORM and when user taps on a TextBox, it should set the Num Lock for the field.  If the iTextBox is one that's
	/// created manually by the screen, it should default to NormalText Location and allow for  decimal and neg.
	/// </summary>
	internal class iTextBox : iContainerControl
	{
		/// <summary>
		/// Backing field for IsFocused, whose setter raises Focused.
		/// </summary>
		private bool _isFocused;

		/// <summary>
		/// Gets or sets a value that will indicate the text in the textbox is descriptive hints rather than values.
		/// </summary>
		public bool IsHintText;

		/// <summary>
		/// Static brushes and colours are shared by every text box that keeps the defaults.
		/// </summary>
		public static iBrush DefaultBackgroundBrush = iBrush.Create(iColors.UI.TextBoxBackground);
		private static iColor DefaultTextColor = iColors.UI.TextBoxFontColor;
		public static iBrush DefaultBackgroundBrush_Focused = iBrush.Create(iColors.UI.TextBoxBackground_Focused);
		public iBrush BackgroundBrush_Focused;
		private static iColor s_OutlineColor = new(iColors.Black, iColors.Gray_Light);
		public iTextBox NextTextBox;

        //------------------------------------------------------------
        #region Constructors
        //------------------------------------------------------------
        private void Init(string text, System.Drawing.Rectangle rect, int textOffset, iFont font, iBrush backgroundBrush, iColor textColor)
		{
			// A null brush or colour falls back to the defaults. The focused background always
			// starts as the shared default; a caller replaces it by assigning
			// BackgroundBrush_Focused afterwards.
			Init(text, font, rect, backgroundBrush ?? DefaultBackgroundBrush, textColor ?? DefaultTextColor);
			BackgroundBrush_Focused = DefaultBackgroundBrush_Focused;
			TextOffset = textOffset;
		}

		/// <summary>
		/// A text box whose text is drawn verticalPadding pixels below its top edge instead of
		/// centred vertically.
		/// </summary>
		public iTextBox(string text, System.Drawing.Rectangle rect, iFont font, int verticalPadding)
			: this(text, rect, 0, font)
		{
			// With centring off, TextYOffset is also what _SetCursorPosition subtracts from mouse
			// y, so clicks map to the same lines the text is drawn on.
			IsTextVerticallyCentered = false;
			TextYOffset = verticalPadding;
		}

		/// <summary>Text offsets forms pass by name: IndentText keeps the text clear of the box's left edge.</summary>
		public static class TextFormattingFlags
		{
			public const int IndentText = 5;
		}

		/// <summary>
		/// The align argument is passed on as the text offset. A null font is passed through to
		/// Init unchanged.
		/// </summary>
		public iTextBox(string text, System.Drawing.Rectangle rect, int align = 0, iFont font = null) 
			: this(text, rect, align, font, DefaultBackgroundBrush, DefaultTextColor)
		{
		}

		public iTextBox(string text, System.Drawing.Rectangle rect, int textOffset, iFont font, iBrush backgroundBrush, iColor textColor)
		{
			Init(text, rect, textOffset, font, backgroundBrush ?? DefaultBackgroundBrush, textColor ?? DefaultTextColor);
			TextOffset = textOffset;
			RightTextPad = 7;
		}
		#endregion
		public override string ToString()
		{
			return "Txt["+Text+"]";
		}

		/// <summary>
		/// Focused fires only when the value changes to true. Losing focus, or assigning the same
		/// value again, raises nothing.
		/// </summary>
		public bool IsFocused { get { return _isFocused; } set { if (_isFocused != value) { _isFocused = value; if (_isFocused && Focused != null) Focused(this); } } }

		public event System.Action<iTextBox> Focused;

		public iColor TextColor2 { get; set; }
		/// <summary>
		/// -1 means no second colour. Drawing also needs TextColor2 to be non-null before it splits
		/// the text.
		/// </summary>
		public int IndexColor2 { get; set; } = -1;

		/// <summary>
		/// This is a field holding a struct, so textBox.KeyboardMode.IsSymbols = true changes this
		/// box's own copy of the mode.
		/// </summary>
		public KeyboardMode KeyboardMode = lorriRo.Controls.KeyboardMode.Normal;
		public bool AllowLowercase = true;
        public string DisplayTextForDoneKey = "Done";
        public iPen OutlinePen = new iPen(s_OutlineColor);
		public iPen OutlinePen_Focused = new iPen(s_OutlineColor, 3);
		public iPen MouseDownOutlinePen = new iPen(iColors.Blue_Darker2);
		public int MaxCharacters = 100;
		/// <summary>
		/// The character spliced into the display text at the cursor while the box is focused and
		/// unlocked.
		/// </summary>
		public char SuffixOnFocused = (char) 1;
		public bool IsTextLocked;			//used to disable select and typing
		public bool IsFirstLetterAlwaysCapitalized;
		public bool PressSpaceToNext;
		public int TextOffset;
		/// <summary>
		/// -1 means the cursor sits after the last character. The CursorPosition setter stores any
		/// index at or past the text length as -1.
		/// </summary>
		private int _cursorPosition = -1;
		public bool IsTextObscured;			// Star out text instead of showing it.
        private bool _isSelected;
        public bool HasBeenDrawn = false;
		public int HighlightedText_StartIndex;
		public int HighlightedText_Count;

		/// <summary>
		/// Selecting shows the cursor and focuses the box. Deselecting does the same in reverse and
		/// also drops any highlight.
		/// </summary>
		public void SetSelected(bool isSelected)
		{
			ShowCursorPosition = isSelected;
			IsFocused = isSelected;
			if (!isSelected)
			{
				HighlightedText_Count = 0;
			}
			ResetTextBox();
			SetScaledFont();
		}

		protected override void OnMouseDown(int x, int y)
		{
			base.OnMouseDown(x, y);
			// A press places the cursor, and dragging (OnMouseMove below) keeps moving it under
			// the pointer.
			_SetCursorPosition(x, y);
		}
		
		protected override void OnMouseMove(int x, int y)
		{
			base.OnMouseMove(x, y);
			_SetCursorPosition(x, y);
		}

		public bool ShowCursorPosition;
		private void _SetCursorPosition(int mouseX, int mouseY)
		{
			// Makes mouse y relative to the first text line. A click sound and a quick refresh
			// happen only when the index actually changes, so dragging within one character stays
			// silent.
			mouseY -= (this.Top + this.TextYOffset);
			int newPos;
			if (this.KeyboardMode.IsMultiLine)
				newPos = _GetCursorPosition_MultiLine(Text, mouseX, mouseY);
			else
				newPos = _GetCursorPosition_SingleLine(Text, mouseX);
			if (newPos != CursorPosition)
			{
				CursorPosition = newPos;
				Platform.Instance.PlayClick();
				if (Context != null) Context.QuickRefresh(this);
			}
		}

		private int _GetCursorPosition_MultiLine(string text, int mouseX, int mouseY)
		{
			
			// 1. We only expand one line below and our rectangle, so we have to predict the y as simply as possible
			int targetLineNo = (1 + (mouseY / ScaledFont.LineHeight));
			
			// 2. We want to find the line in the textbox
			int curLineNo = 1;
			int lineStartPos = 0;
			int curPos = 0;
			// If the text has fewer lines than the target, the loop runs out with curLineNo below
			// it, and step 3 returns the text length. The CursorPosition setter then stores that
			// as -1.
			foreach (char c in text)
			{
				if (c == '\n')
				{
					if (curLineNo >= targetLineNo)
						break;
					lineStartPos = curPos + 1;
					curLineNo++;
				}
				curPos++;
			}

			// 3. Our desired line is further than the last line
			if (targetLineNo > curLineNo)
				return text.Length;

			// 4. Desired line is valid, but we still need to find an exact position, so we simplify, show the line and take that position + lineStartPos:
			var displayText = text.Substring(lineStartPos, curPos - lineStartPos);
			var offsetInLine = _GetCursorPosition_SingleLine(displayText, mouseX);
			// A negative offset means the click lay past the end of the line or the cursor is
			// hidden, which falls through to the end of the line.
			if (offsetInLine >= 0)
				return (lineStartPos + offsetInLine);

			// The only way to have a position on the line and not have an offsetInLine is if there is no offsetInLine.
			// No offsetInLine means we have to append onto the line, so we return lineStartPos + displayText.length - which is the end of the line.
			return (lineStartPos + displayText.Length);
		}


		private int _GetCursorPosition_SingleLine(string text, int mouseX)
        {
            // While the cursor is hidden, every position resolves to -1 (end of text).
            if (!ShowCursorPosition)
                return -1;

			// Text is taken to start 5 pixels plus TextIndent inside the left edge, so x becomes
			// an offset into the text.
			var textStartX = this.Left + 5 + TextIndent;
			int x = mouseX - textStartX;
            return FindCursorPositionAtX(x, text, this.ScaledFont);
		}

		/// <summary>
		/// For empty text, sizes the text rectangle from one "_" so the cursor suffix has a line to
		/// sit on. It is centred vertically, capped at the frame height, and spans the full width
		/// when the text is centred.
		/// </summary>
		private void _FindTextRectangleForEmptyString(Graphics g)
		{
			if (Font == null)
				return;

			System.Drawing.Size textSize = System.Drawing.Size.Empty;
			int textX = TextIndent;
			if (IsTextCentered)
			{
				textSize = Font.MeasureText("_", _frame.Width, TextLineSpacing);
				textSize.Width = _frame.Width;
				textX = 0;
			}
			else
			{
				textSize = Font.MeasureText("_", _frame.Width - TextIndent, TextLineSpacing);
			}
			if (textSize.Height > this.Frame.Height)
				textSize.Height = this.Frame.Height;
			int textY = (_frame.Height - textSize.Height) / 2;
			_textRectangle = new System.Drawing.Rectangle(_frame.X + textX, _frame.Y + textY, _frame.Width - textX, _frame.Height - textY);
		}

        /// <summary>
        /// Fills the background, draws the outline, then the text, and finally the children on top.
        /// The background is the focused brush while focused and the disabled brush when disabled.
        /// </summary>
        protected override void OnDraw(Graphics g, Bitmap bitmap, int x, int y)
        {
            this.HasBeenDrawn = true;
			if (IsLink && _clickArea == null)
				_CalculateClickArea(g);
			LocationOffset = new System.Drawing.Point(x, y);
            System.Drawing.Rectangle outRect = new System.Drawing.Rectangle(Frame.X + x, Frame.Y + y, this.Frame.Width, this.Frame.Height);
            iBrush bkgrdBrush = IsFocused ? BackgroundBrush_Focused : BackgroundBrush;
            if (!Enabled)
                bkgrdBrush = BackgroundBrush_Disabled;
            if (bkgrdBrush != null)
            {
                g.FillRectangle(bkgrdBrush.ToGraphicsBrush(true), outRect);
            }
            // The pressed pen wins over the focused pen, which wins over the normal one.
            var outlinePen = this._isSelected ? this.MouseDownOutlinePen : this.IsFocused ? this.OutlinePen_Focused : this.OutlinePen;
            if (outlinePen != null)
            {
                g.DrawRectangle(outlinePen.ToGraphicsPen(), outRect);
            }
            // The text area is drawn when there is text, and also when the box is focused, so an
            // empty focused box still shows the cursor suffix.
            if (!string.IsNullOrEmpty(Text) || IsFocused)
            {
                // The text rectangle is cached and computed again only while its height is zero.
                if (_textRectangle.Height == 0)
                    _FindTextRectangle();
                if (string.IsNullOrEmpty(Text))
                    _FindTextRectangleForEmptyString(g);
                System.Drawing.Rectangle txtRect = _textRectangle;
                txtRect.X = txtRect.X + x + TextOffset;
                txtRect.Y = txtRect.Y + y;

                iColor txtColor = Enabled ? TextColor : ForeColor_Disabled;
                // A second colour applies only when the box is enabled, TextColor2 is set and
                // IndexColor2 is non-negative.
                bool doSecondColor = Enabled && TextColor2 != null && (IndexColor2 >= 0);
                if (IsTextObscured)
				{
					string obscuredText = "";
					for (int n = 0; n < Text.Length; n++)
						// Star out data now
						obscuredText += "*";
					if (IsFocused)
						obscuredText += SuffixOnFocused;
					iFont.Drawing.DrawText(obscuredText, Font, bitmap, txtColor, txtRect, IsTextCentered, TextLineSpacing);
				}
                else
                {
                    var displayText = _DisplayText;
                    String firstText = displayText;
                    String secondText = null;
                    bool doSecondLine = false;
                    int firstTextWidth = 0;
                    // Splits the display text at IndexColor2 when the index lies inside it and the
                    // text is not centred. Example: "Total: 5" split at 7 gives "Total: " and "5".
                    if (doSecondColor && IndexColor2 < displayText.Length && !IsTextCentered)
                    {
						int textBoxWidth = txtRect.Width;
						int displayTextWidth = Font.MeasureText(displayText).Width;
						// doSecondLine is set when the box is wider than the whole display text.
						if (textBoxWidth > displayTextWidth)
						{
							doSecondLine = true;
						}
						firstText = displayText.Substring(0, IndexColor2);
						secondText = displayText.Substring(IndexColor2);
						firstTextWidth = Font.MeasureText(firstText).Width;
                    }
                    var textSize = Font.MeasureText(firstText);
                    firstTextWidth = textSize.Width;

                    iFont.Drawing.DrawText(firstText, Font, bitmap, txtColor, txtRect, IsTextCentered, TextLineSpacing);
					if (doSecondColor && secondText != null)
                    {
                        var t2Rect = txtRect;
                        // On a second line the second part moves down one line height times the
                        // line spacing and is indented 10 pixels. Otherwise it starts right after
                        // the first part's measured width.
                        if (doSecondLine)
                        {
							var yOffset = Font.LineHeight * TextLineSpacing;
							t2Rect.Y += (int) Math.Round(yOffset);
							var xOfs = 10;
							t2Rect.X += xOfs;
							t2Rect.Width -= xOfs;
                        }
                        else
                        {
                            t2Rect.X += firstTextWidth;
                            t2Rect.Width -= firstTextWidth;
                        }
                        iFont.Drawing.DrawText(secondText, Font, bitmap, TextColor2, t2Rect, IsTextCentered, TextLineSpacing);
                    }

					if (HighlightedText_Count > 0)
					{
						if (HighlightedText_Count < Text.Length)
							HighlightedText_Count = Text.Length;

						string highlightText;
						// If they want to highlight all the text, don't extract a segment:
						if (HighlightedText_Count == displayText.Length || HighlightedText_StartIndex + HighlightedText_Count > displayText.Length)
							highlightText = displayText;
						else
							highlightText = displayText.Substring(HighlightedText_StartIndex, HighlightedText_Count);
						// Measure the rectanglular area for background color.

						System.Drawing.Size highlightTextSize = Font.MeasureText(highlightText);
						// The highlight is 2 pixels inside the outline top and bottom, and 2
						// pixels wider than the measured text.
						System.Drawing.Rectangle textRect2 = outRect;
						textRect2.Y += 2;
						textRect2.Height -= 4;
						textRect2.Width = highlightTextSize.Width + 2;
						textRect2.X += TextIndent + 2;
						// A non-zero start moves x to the width of the text before it. A zero
						// start keeps the indent and widens the box by 5 pixels.
						if (HighlightedText_StartIndex > 0)
							textRect2.X = Font.MeasureText(displayText.Substring(0, HighlightedText_StartIndex)).Width;
						else
							textRect2.Width += 5;

						// A highlight that would overflow the right edge is replaced by the whole
						// box.
						if (textRect2.Right > outRect.Right)
							textRect2 = outRect;

                        if ( bkgrdBrush != null)
						{
							// Inverse video: the area is filled with the text colour, then the
							// highlighted text is drawn again on top in the background colour.
							// Nothing is highlighted when there is no background brush.
							var brush = _GetHighlightBrush(txtColor);
							g.FillRectangle(brush.ToGraphicsBrush(), textRect2);

							txtColor = bkgrdBrush.CurrentColor;
							iFont.Drawing.DrawText(highlightText, Font, bitmap, txtColor, txtRect, IsTextCentered, TextLineSpacing);
						}
					}
				}
            }
			// base OnDraw will call Children's draws, which might cover the text.
            base.OnDraw(g, bitmap, x, y);
        }

		/// <summary>
		/// Highlight brushes are shared across all text boxes, one per colour. Each box also keeps
		/// the first brush it gets in _highlightBrush, so later colour changes keep using that
		/// brush.
		/// </summary>
		private static Dictionary<iColor, iBrush> s_HighlightBrushes = new();
		private iBrush _highlightBrush;
		private iBrush _GetHighlightBrush(iColor textColor)
		{
			if (_highlightBrush == null)
			{
				if (!s_HighlightBrushes.TryGetValue(textColor, out _highlightBrush))
				{
					_highlightBrush = iBrush.Create(textColor);
					s_HighlightBrushes[textColor] = _highlightBrush;
				}
			}

			return _highlightBrush;
		}

		public int SetCursorPosition(int newPos, string newText)
		{
			// Unlike the CursorPosition setter, this checks against the given newText rather than
			// the current Text, and leaves the highlight untouched.
			_cursorPosition = (newPos >= newText.Length) ? -1 : newPos;
			return _cursorPosition;
		}


		public int CursorPosition
		{
			get { return _cursorPosition; }
			set
			{
				// Any cursor move clears the highlight.
				_cursorPosition = (value >= Text.Length) ? -1 : value; 
				HighlightedText_Count = 0;
			}
		}
		
		/// <summary>
		/// Returns the index of the character the cursor should sit before at offset x, or -1 for
		/// the end of the text. Reading or writing CursorPosition through its setter also clears
		/// any highlight.
		/// </summary>
		public int FindCursorPositionAtX(int x, string text, iFont fnt)
		{
			if (string.IsNullOrEmpty(text))
				return -1;
			CursorPosition = MathUtil.Clamp(CursorPosition, -1, text.Length);
			
			System.Drawing.Size proposedSizeAtEnd = fnt.MeasureText(text, 99999);
			// Returns end-of-text when x lies past the text, or when the text is wider than the
			// box and x is within 60 pixels of its right edge.
			if (x >= proposedSizeAtEnd.Width || (proposedSizeAtEnd.Width > Width && x > Width - 60))
				return -1;
			int runningLeft = 0;
			for (int n = 0; n < text.Length; n++)
			{
				int width = fnt.MeasureText(text[n].ToString(), 9999).Width;
				// Clicks snap to the nearest character boundary. Example: with 10-pixel
				// characters, halfWidth is 6; x 4 gives index 0, and x 8 fails the first test,
				// sets runningLeft to 10, and passes 8 <= 16, giving index 1.
				int halfWidth = 1 + (width >> 1);
				if (x <= runningLeft + halfWidth)
					return n;
				runningLeft = fnt.MeasureText(text.Substring(0, n + 1), 9999).Width;
			}
			return -1;
		}

		/// <summary>
		/// Stars out obscured text and adds units in brackets; units "mm" turn "12" into "12 (mm)".
		/// The cursor suffix is added only while the box is focused, unlocked and showing its
		/// cursor, with no highlight.
		/// </summary>
		protected override string _DisplayText
		{
			get
			{
				string units = String.IsNullOrEmpty(DisplayUnits) ? "" : " (" + DisplayUnits + ")";
				String text = IsTextObscured ? new string('*', Text.Length) : Text;
				// If hintText (gray) we don't want to highlight the text we're showing
				string outText;
				// If we're displaying text, we need to show cursor position, so highlight the next char as a suffix.
				if (IsFocused && !IsTextLocked && ShowCursorPosition && HighlightedText_Count <= 0)
				{
					// Example: "abc" with the cursor at 1 becomes "a", the suffix, then "bc". With
					// the cursor at -1, the suffix goes after "c".
					if (CursorPosition >= 0 && CursorPosition < text.Length)
						outText = text.Substring(0,CursorPosition) + SuffixOnFocused + text.Substring(CursorPosition) + units;
					else
						outText = text + SuffixOnFocused + units;
				}
				else
				{
					outText = text + units;
				}
				return outText;
			}
		}

		/// <summary>
		/// Runs once on the first draw of a link. The click area is the frame narrowed to the
		/// measured text width, so taps to the right of short text miss it.
		/// </summary>
		private void _CalculateClickArea(Graphics g)
        {
			// Find the length of text to determine where the Clickable link should be
			var textSize = this.Font.MeasureText(Text, Frame.Width, TextLineSpacing);
			System.Drawing.Rectangle textRect = this.Frame;
			if (textSize.Width < textRect.Width)
				textRect.Width = textSize.Width;
			_clickArea = textRect;

		}

        internal void MaybeSetSecondColor(string match, System.Drawing.Color color, bool startAfterMatch)
        {
            // Uses the first match only. With startAfterMatch, the second colour begins after the
            // matched text; "Total: 5" with "Total:" gives index 6. With no match, TextColor2 is
            // cleared, which turns the split off while leaving IndexColor2 as it was.
            var index = this.Text.IndexOf(match);
            if (index >= 0)
            {
				if (startAfterMatch)
					index += match.Length;

                TextColor2 = color;
                IndexColor2 = index;
            }
            else
                TextColor2 = null;
        }

        public override bool IsClickable
		{
			// A link is clickable even when base clickability is off.
			get => base.IsClickable || IsLink;
			set => base.IsClickable = value;
		}

        public bool IsLink;

        public string DisplayUnits;
    }
}
