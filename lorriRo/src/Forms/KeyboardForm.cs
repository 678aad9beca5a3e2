using System;
using System.Drawing;
using lorriRo.Controls;

namespace lorriRo.Forms
{
	internal class KeyboardForm : iForm
	{
		public string Prompt;
		public string Text;
		public string LinkText;

		// This is called by KeyboardForm when Done is clicked. If 'false' is returned by this delegate then
		// the Keyboard form will remain open.

		public System.Func<string,bool> Validator;

		public iLabel LblPrompt;
		public iLabel LblLink;
		public iTextBox TxtTypedText;
		iButton BtnClearText;
		iButton BtnPasteFromClipboard;
		public iButton BtnCancel;
		public iButton BtnDone;

		// IF set, a call to Func before ShowDialog() will cause the form to stay Open so long as it returns TRUE
		public System.Func<bool> StayOpenChecker;

		public int MinCharacters;
		public readonly int MaxCharacters;
		public int HistoryIndex;
		public static bool IsNextGetInputObscured = false;
		public static iPen ForecolorPen = new iPen( new iColor(iColors.Black, lorriRo.iColor.FromGreyscale(200)) );
		public static iColor BackgroundColor = new iColor(iColors.White, iColors.Black);

		public static string GetInput( IForm parentForm, string promptText, string doneButtonText, string defaultValue, int minChars = 0 )
		{
			return GetInput( parentForm, promptText, doneButtonText, defaultValue, minChars, false );
		}
		// max chars is optional - just left it out if you don't want it. 
		public static string GetInput( IForm parentForm, string promptText, string doneButtonText, string defaultValue, int minChars, bool isAllCaps )
		{
			bool ignore;
			return GetInput( parentForm, promptText, doneButtonText, defaultValue, minChars, isAllCaps, -1, KeyboardMode._None, out ignore ); 
		}

		public static string GetInput( IForm parentForm, string promptText, string doneButtonText, string defaultValue, int minChars, bool isAllCaps, int maxChars )
		{
			bool ignore;
			return GetInput( parentForm, promptText, doneButtonText, defaultValue, minChars, isAllCaps, maxChars, KeyboardMode._None, out ignore ); 
		}

		public static string GetInput( IForm parentForm, string promptText, string doneButtonText, string defaultValue, 
										int minChars, bool isAllCaps, int maxChars, KeyboardMode mode, out bool wasCancelled )
		{
			// The obscure flag applies to one call only: it is read, then reset straight away, so
			// a later GetInput shows plain text unless the caller sets it again.
			bool isObscured = IsNextGetInputObscured;
			IsNextGetInputObscured = false;

			if ( defaultValue == null )
				defaultValue = "";
			
			// An empty mode (no flags) falls back to Normal, so callers can pass
			// KeyboardMode._None to mean "default keyboard".
			if ( mode.Flags == 0 )
				mode = KeyboardMode.Normal;

			// TypedText is set through the keyboard control, so the text box picks it up by way of
			// TypedTextChanged rather than being set directly.
			var frmInput = new KeyboardForm( parentForm, mode, maxChars, !isAllCaps, promptText, null, null ) {
				TypedText		= defaultValue,
				LblPrompt		= { Text = promptText },
				MinCharacters	= minChars
			};
			if ( isObscured )
				frmInput.TxtTypedText.IsTextObscured = true;

			if ( !String.IsNullOrEmpty(doneButtonText) )
				frmInput.BtnDone.Text = doneButtonText;

			if ( frmInput.ShowDialog() == iDialogResult.OK )
			{
				wasCancelled = false;

				// Prompts that mention a password or user name are kept out of the log even when
				// the obscure flag was not set.
				if ( isObscured || promptText.Contains("assword" ) || promptText.Contains("sername" ) )
					Log.Info( "KeyboardForm.GetInput(): {0} = <Obscured>", promptText );
				else
					Log.Info( "KeyboardForm.GetInput(): {0} = {1}", promptText, frmInput.TypedText );

				return frmInput.TypedText;
			}
			else
			{
				// Cancel returns an empty string, not the default value, so callers that need to
				// tell Cancel from empty input must use wasCancelled.
				wasCancelled = true;
				return "";
			}
		}

		// Constructor
		public KeyboardForm( IForm owner, KeyboardMode mode, int maxChars, bool allowLowercase, string prompt, string text, string linkText ) 
		: base(owner, true)
		{
			Prompt = prompt;
			MaxCharacters = maxChars;
			Text = text;
			LinkText = linkText;

            OnConstruct(mode, allowLowercase);
        }

		
		protected void OnConstruct( KeyboardMode mode, bool allowLowercase )
        {
			SetFullSizeFrame(0);
			
			int x = 10;
			int y;
			int w;
			int h;
			int x2;

			bool isLandscape = Constants.IsLandscapeMode;
			int pasteWidth = 70 + Constants.ExtraWidth / 4;

			// On older YIKES devices we're somewhat cramped for space, so use that extra space to "indent"
			// the controls, otherwise they don't all show up on the tiny old YIKES screen.

			if ( Constants.ExtraWidth > 0 )
			{
				// Only the extra width beyond one Paste button is used for the indent, split
				// evenly left and right. For example, ExtraWidth 200 gives pasteWidth 120, an
				// offset of 80 and a left margin of 50.
				int offset = Math.Max( 0, Constants.ExtraWidth - pasteWidth );
				x += offset / 2;
			}

			y = 5;
			int maxTextEntryHeight = mode.IsMultiLine ? 400 : iButton.StandardHeight;

			if ( mode.IsMultiLine )
				EnableDoneHotKey = false;
			
			// Add some descriptive text at the top
			int titleY = y;
			if ( !String.IsNullOrEmpty( Text ) )		// description of the action
			{
				// Calculate how high the description would be if it was the width we wanted it - so we can
				// set the controls.
				x2 = x;
				var font = iFonts.GetSizedFont( iFonts.Tahoma14 );
				int textWidth = this.Width - ( 2 * x2 );
				int textHeight = font.MeasureText( Text, textWidth ).Height;

				// On very tall screens (UNITE) we can make this text control smaller.
				int maxTextHeight = 80 + (this.Height - 480);
				if ( textHeight > maxTextHeight )
					textHeight = maxTextHeight;

				AddControl( new iLabel( Text, new Rectangle(x2, titleY, 
												this.Width - (2 * x2), textHeight), 
												0, iFonts.Tahoma14, null, null ) );
				titleY += textHeight + 10;
			}

			// First add the 'Done' and 'Cancel' buttons

			w = (this.Width - x - 20) / 3;
			x2 = x;
			BtnDone = AddButton( "Done", x2, titleY, w*2, BtnDone_Click );
			BtnDone.Highlighted = true;

			x2 = BtnDone.Right + 10;
			BtnCancel = AddButton( "Cancel", x2, titleY, w, BtnCancel_Click );

            
            Keyboard.CalculateHeight( 5 );
			x2 = x;
			w = this.Width - (x * 2) - 10 - pasteWidth;		// total width (less button)
			if ( isLandscape )
				w -= 4 + pasteWidth;						// room for the Paste/Clear buttons to our right.

			h = 28;     // label height
			int tH = maxTextEntryHeight;

			if ( Constants.IsPortraitMode )
				tH += 20;
			if ( MaxCharacters > 100 && MaxCharacters < 400 && Constants.Height > 550 )
				tH += 30;

            AddKeyboardControl(TxtTypedText);
            // The prompt and text box are stacked upward from the keyboard top: text box height,
            // label height and a 15 pixel gap, so they always sit just above the keys.
            y = _keyboardControl.Top - tH - h - 15;
			int labelY = y;

			LblPrompt = this.AddControl( new iLabel( Prompt, new Rectangle(x2, labelY, 
												this.Width - (2 * x2), h), 
												5, iFonts.Tahoma14Bold, null, null ) );

			if ( !String.IsNullOrEmpty( LinkText ) )
			{
				int linkWidth = Constants.IsCompactLayout && Constants.IsPortraitMode ? 180 : 210;
				LblPrompt.Width -= linkWidth + 10;

				// The link label takes its width out of the prompt label, so the two share one
				// row.
				LblLink = this.AddControl( new iLabel( LinkText, new Rectangle(LblPrompt.Right + 10, y, linkWidth, h),
														0, iFonts.Tahoma14BoldUnderlined, null, iColors.UI.TextLink ) );
				LblLink.IsClickable = true;
				iControl.SetFontDependencies( LblPrompt, LblLink );
			}

			// But position the typing box underneath the Title/Prompt labels.
			y = LblPrompt.Bottom + 5;
            TxtTypedText = this.AddControl( new iTextBox("", new Rectangle(x2, y, w, tH), 5, iFonts.Tahoma16) );
            TxtTypedText.MaxCharacters = MaxCharacters;
			TxtTypedText.KeyboardMode = mode;
			if ( mode.IsMultiLine )
			{
				TxtTypedText.DisplayTextForDoneKey = "Return";		// some more semantic label than "Done"
			}

			TxtTypedText.IsTextVerticallyCentered = mode.IsSingleLine;

			var kb = _keyboardControl;
			TxtTypedText.AllowLowercase = allowLowercase;

			// Actual typing in the Keyboard will update the TxtTypedText.

			#region Paste and Clear
			{
				// X position of the Clear button - which on bigger screens is to the right of the Paste button.
				// On YIKES or older it's down below the Paste button.
				int x3 = TxtTypedText.Right + 10;

				// If Large screen Paste and Clear buttons go above the text box, try to line them up visually
				// with the Title/Prompt text labels.
				int y2 = (isLandscape ? y : labelY);

				BtnPasteFromClipboard = AddButton( "Paste", x3, y2, pasteWidth, BtnPasteText_Click );

				if ( !isLandscape )
					y = BtnPasteFromClipboard.Bottom + 3;
				else
					x3 = BtnPasteFromClipboard.Right + 4;

				BtnClearText = AddButton( "Clear", x3, y, pasteWidth, BtnClearText_Click );
			}
			#endregion
        
            kb.FocusedTextBox = TxtTypedText;
            kb.Visible = true;
            kb.TypedTextChanged += Keyboard_Control1_TypedTextChanged;
			kb.OnDoneKey += OnDoneKey_Click;
			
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

			// No more entry if we reach the Maximum character count
			if ( MaxCharacters > 0 && _keyboardControl.TypedText.Length > MaxCharacters )
			{
				_keyboardControl.TypedText = _keyboardControl.TypedText.Substring( 0, MaxCharacters);
				return;
			}

			bool enable = _keyboardControl.TypedText.Length >= MinCharacters;
			// The panel is redrawn only when the enabled state actually flips, not on every key
			// press.
			if ( enable != BtnDone.Enabled )
			{
				// Auto re-draw the "Done" button if the text length change causes us to Enable or Disable the button
				BtnDone.Enabled = enable;
				DrawnPanel.Draw( "DoneButtonEnableToggled" );
			}
		}
		
		// Clicking the paste the text into the Keyboard (and therefore the TextBox)
		private void BtnPasteText_Click( iControl ctrl, Point mouseLoc )
		{
            lorriRo.Application.iClipboard.GetText( _gotText );
		}
        void _gotText( string text )
        {
            // Just paste the text over what we had already there.
            if ( text != null )
                _keyboardControl.TypedText = text;
        }
		
		private void BtnClearText_Click( iControl ctrl, Point mouseLoc )
		{
			_keyboardControl.TypedText = "";
		}
		void OnDoneKey_Click( Keyboard kb )
		{
			_OnDoneClick();
		}
		private void BtnDone_Click( iControl button, Point touchedPoint )
		{
			_OnDoneClick();
		}
		private void _OnDoneClick()
		{
			// A Validator that returns false keeps the form open. Any message for the pilot has to
			// come from the Validator itself.
			if ( Validator != null && !Validator( this.TypedText ) )
			{
				// Form remains open - don't close it.
				return;
			}

			this.iDialogResult = iDialogResult.OK;
			Close();
		}
		private void BtnCancel_Click( iControl button, Point touchedPoint )
		{
			this.iDialogResult = iDialogResult.Cancel;
			Close();
		}
		protected override bool _OnShowing()
		{
			CurrentState.AppForm.CenterAndMaximizeChildForm( this );
			// Done is enabled before the form shows, so a default value shorter than MinCharacters
			// starts with Done disabled.
			BtnDone.Enabled = _keyboardControl.TypedText.Length >= MinCharacters;

			CloseCompetingForms( SetFlightPlanAltitudesForm.ActiveInstance, VerticalFlightPlanForm.ActiveInstance, AirspaceCheckForm.ActiveInstance );

			BindFormData();
			return base._OnShowing();
		}

		protected override void _OnShown()
        {
            base._OnShown();

			if ( StayOpenChecker != null ) {
				// The timer is added only when the checker was set before the form was shown.
				// Setting it later starts no polling.
				AddTimer( true, 1000, _TimerTick );
			}
		}
		private void _TimerTick( object sender, EventArgs evt )
		{
			if ( StayOpenChecker != null ) {
				try	{
					if ( !StayOpenChecker() ) {
						StayOpenChecker = null;
						// Closing is put off to the next tick instead of closing from inside the
						// timer callback.
						Platform.Instance.ExecuteOnNextTick( Close );
					}
				} catch( Exception e ) {
					// If the checker throws, polling stops, but the form stays open.
					StayOpenChecker = null;
					Log.Error( "KeyboardForm.StayOpenChecker() - failed: {0}", e );
				}
			}
		}
		
		protected override void OnControlClick( iControl control, int mouseX, int mouseY )
		{
			base.OnControlClick( control, mouseX, mouseY );

			if ( Visible )
				DrawnPanel.Draw( "Details Updated" );
		}
	}
}
