/*
 * Shows a modal numeric keypad dialog and returns what the user typed. The static GetInput
 * overloads turn a null default into an empty string, build the form, and set min and max digits
 * and the starting text in an object initializer. They then show the form and return the typed
 * text on OK. The constructor stores the options before OnConstruct, which sizes the keypad by its
 * row count and lays out the text box, keypad and buttons. The keypad's TypedText holds the entry,
 * and its change event copies it into the text box and updates the Done button.
 */
using System;
using System.Drawing;
using lorriRo.Controls;

namespace lorriRo.Forms
{
    internal class KeyboardNumericForm : iForm
    {
		public string PromptText;

		public iTextBox TxtTypedText;
		iButton BtnClearText;           
		iButton BtnCancel;                
		iButton BtnDone;
		public bool AllowDecimal;
		public bool AllowNegative;
		public bool IsOctal;
		public int HistoryIndex;
		public int MinDigits = 1;

		public static iPen ForecolorPen = new iPen( new iColor(iColors.Black, lorriRo.iColor.FromGreyscale(200)) );
		public static iColor BackgroundColor = new iColor(iColors.White, iColors.Black);

		public static string GetOctalInput( IForm parentForm, string promptText, string doneButtonText, string defaultValue, int minDigits, int maxDigits ) 
		{
			// Octal entry always disallows the decimal point and the minus sign.
			return GetInput( parentForm, promptText, doneButtonText, defaultValue, false, false, minDigits, maxDigits, true );
		}
		
		// Allow decimal is for the A & B on an ADF, which could be fractional
		public static string GetInput( IForm parentForm, string promptText, string doneButtonText = null, string defaultValue = null, bool allowDecimal = false, bool allowNegative = false, int minDigits = 0, int maxDigits = int.MaxValue ) 
		{
			return GetInput( parentForm, promptText, doneButtonText, defaultValue, allowDecimal, allowNegative, minDigits, maxDigits, false );
		}
		public static string GetInput( IForm parentForm, string promptText, string doneButtonText, string defaultValue, bool allowDecimal, bool allowNegative, int minDigits, int maxDigits, bool isOctal ) 
		{
			if ( defaultValue == null )
				defaultValue = "";

			var frmInput = new KeyboardNumericForm( parentForm, promptText, allowDecimal, allowNegative, isOctal )
			{
				MinDigits = minDigits,
				MaxDigits = maxDigits,
				TypedText = defaultValue
			};

			if ( !String.IsNullOrEmpty(doneButtonText) )
				frmInput.BtnDone.Text = doneButtonText;

			// On Cancel the caller gets the default value back, with null already turned into an
			// empty string.
			if ( frmInput.ShowDialog() == iDialogResult.OK )
				return frmInput.TypedText;
			else
				return defaultValue;
		}	
				
		/// <summary>
		/// MaxDigits has no field of its own. It reads and writes the keypad's MaxLength, so it
		/// only works once OnConstruct has created _keyboardControl.
		/// </summary>
		public int MaxDigits
		{
			get => _keyboardControl.MaxLength;
			set => _keyboardControl.MaxLength = value;
		}

		protected KeyboardNumericForm( IForm owner, string promptText, bool allowDecimal, bool allowNegative ) 
		: this( owner, promptText, allowDecimal, allowNegative, false )
		{
		}

		// Constructor
		protected KeyboardNumericForm( IForm owner, string promptText, bool allowDecimal, bool allowNegative, bool isOctal ) 
		: base(owner, true)
		{
			PromptText = promptText;
			AllowDecimal = allowDecimal;
			AllowNegative = allowNegative;
			IsOctal = isOctal;
            
			OnConstruct();
        }
        
		protected void OnConstruct()
        {
			// Row count for the keypad: 5 when a sign or decimal key is needed, otherwise 4. Octal
			// overrides both with 3, so octal with AllowNegative still gets 3.
			int keys = AllowNegative || AllowDecimal ? 5 : 4;
			if ( IsOctal )
				keys = 3;

			int keyboardHeight = Keyboard.CalculateHeight( keys );
			// The panel is 180 px of fixed layout plus the keypad. For example, if CalculateHeight
			// gave 200, the panel would be 380 px tall.
			int panelHeight = 180 + keyboardHeight;

			ConfigureMoveableDialog( 10, 10, 266, panelHeight, PromptText );

			int x = 10;
			int y;
			int w;
			int h;
			int x2;

			x = 10;
			y = _titleBar.Bottom + 5;
			h = iButton.StandardHeight;

			// First Row: [ text box ] [ clear ]
            TxtTypedText = this.AddControl( new iTextBox("", new Rectangle(x, y, 175, h), 5, iFonts.Tahoma16) );

			// The numeric-only base mode gets the octal, negative and decimal flags added to match
			// the form's options.
			KeyboardMode mode = KeyboardMode.NumericOnly;
			if ( IsOctal )
				mode.IsOctalOnly = true;
			if ( AllowNegative )
				mode.AllowNegative = true;
			if ( AllowDecimal )
				mode.AllowDecimal = true;

			TxtTypedText.KeyboardMode = mode;

			x2 = TxtTypedText.Right + 5;
			BtnClearText = AddButton( "Clear", x2, y, 65, BtnClearText_Click );

			// Second Row: [ keyboard ... ]
			x = 10;
			y = TxtTypedText.Bottom + 7;

			// Used as the keypad rectangle's height. Subtracting 180 again gives back
			// keyboardHeight, such as 380 - 180 = 200.
			int keyboardY = panelHeight - 180;
            _keyboardControl = this.AddControl( Keyboard.Create( new Rectangle(10, y, 245, keyboardY), keys ) );
			_keyboardControl.MaxLength = MaxDigits;
            _keyboardControl.TypedTextChanged += Keyboard_Control1_TypedTextChanged;
            _keyboardControl.FocusedTextBox = TxtTypedText;
			_keyboardControl.OnDoneKey += OnDoneKey_Click;

			// Third Row: [ cancel ] [ done ]
			y = this.Height - iButton.StandardHeight - 8;		// form bottom edge - button height - 8
			// Two 115 px buttons with a 10 px margin and a 15 px gap span 255 px of the 266 px
			// dialog.
			w = 115;
			x = 10;
			BtnCancel = AddButton( "Cancel", x, y, w, BtnCancel_Click );
			BtnCancel.Click += BtnCancel_Click;

			x = BtnCancel.Right + 15;
			BtnDone = AddButton( "Done", x, y, w, BtnDone_Click );
			BtnDone.Highlighted = true;
			
            iControl.SetFontDependencies( BtnCancel, BtnDone );

			_OnConstruct();
        }   
 
		public string TypedText	
		{ 
			get => _keyboardControl.TypedText; 
			set => _keyboardControl.TypedText = value;
		}
		
		void Keyboard_Control1_TypedTextChanged()
		{
			TxtTypedText.Text = _keyboardControl.TypedText;

			// Done is enabled when the entry is empty or has reached MinDigits. With MinDigits 3:
			// "" is enabled, "12" is disabled and "123" is enabled.
			BtnDone.Enabled = _keyboardControl.TypedText.Length == 0 || _keyboardControl.TypedText.Length >= MinDigits;
		}

		private void BtnClearText_Click( iControl ctrl, Point mouseLoc )
		{
			// Clearing goes through the keypad, so the change handler then updates both the text
			// box and Done.
			_keyboardControl.TypedText = "";
		}
		void OnDoneKey_Click( Keyboard kb )
		{
			// The keypad's Done key closes with OK, exactly as the Done button does.
			iDialogResult = iDialogResult.OK;
			Close();
		}
		private void BtnDone_Click( iControl button, Point touchedPoint )
		{
			iDialogResult = iDialogResult.OK;
			Close();
		}
		private void BtnCancel_Click( iControl button, Point touchedPoint )
		{
			iDialogResult = iDialogResult.Cancel;
			Close();
		}
		protected override bool _OnShowing()
		{
			CurrentState.AppForm.CenterAndMaximizeChildForm( this );
			// Here an empty entry disables Done whenever MinDigits is above zero. GetInput's
			// default minDigits of 0 leaves it enabled.
			BtnDone.Enabled = _keyboardControl.TypedText.Length >= MinDigits;

			CloseCompetingForms( SetFlightPlanAltitudesForm.ActiveInstance, AirspaceCheckForm.ActiveInstance );

			BindFormData();
			return base._OnShowing();
		}

		protected override void OnControlClick( iControl control, int mouseX, int mouseY )
		{
			base.OnControlClick( control, mouseX, mouseY );

			// Redraws after every control click while the form is visible.
			if ( Visible )
				DrawnPanel.Draw( "Details Updated" );
		}
	}
}
