/*
 * Edits one weight-and-balance station in place through a modal dialog with a name, arm, quantity
 * and weight rows, an on-screen numeric keyboard and Delete, Cancel and Done buttons. EditStation
 * builds and shows the form, then reads the dialog result: Cancel nulls a new station and returns
 * false, Abort (delete) nulls the station and returns true, and any other result returns true.
 * BtnDone_Click is the only place that writes the typed values back to the station, and it does so
 * only when the arm and quantity parse. For fuel tanks the weight boxes show fuel units and are
 * converted using GetWeightOfFuelUnit with the JetA flag. Int32.MaxValue marks an unspecified max
 * weight.
 */
using System;
using System.Collections.Generic;
using lorriRo;
using lorriRo.Controls;
using Rectangle = System.Drawing.Rectangle;

namespace lorriRo.Forms
{
	class WBProfileStationForm : iForm
	{
		//---------------------------------------------------------------
		#region Fields 
		static iBrush s_PanelBackgroundBrush = iBrush.Create( new iColor( iColors.Gray_Lighter2, iColors.Gray_Darker ));


		/// <summary>
		/// The station object passed in by the caller; it is changed directly, with no copy.
		/// </summary>
		WBProfile.Station _station;

		iPanel TopPanel = null;
		iButton BtnDelete, BtnCancel, BtnDone;

		iTextBox _tbName = null;
		iTextBox _tbArmCG = null;
		iTextBox _tbQuantity = null;
		iTextBox _tbMaxWeight = null, _tbFixedWeight = null;
		bool _isNew; // new station
		bool _isJetA;
		bool _isShort;
		/// <summary>
		/// Once set, this stays true because _SetEnables only ORs into it; it decides whether the
		/// Done button reads "Done" or "Next".
		/// </summary>
		bool _isValidEntry;
		#endregion
		//---------------------------------------------------------------
		#region Static Method to Carry out this change
		public static bool EditStation( WBProfile.Station station, bool isNew, bool isJetA )
		{
			WBProfileStationForm form = new WBProfileStationForm( null, station, isNew, isJetA );
			var res = form.ShowDialog();
			// A cancelled new station is nulled so the caller can drop it, while a cancelled
			// existing station is left as it was. BtnDone_Click also sets Cancel when parsing
			// fails, so that path ends here too.
			if (res == iDialogResult.Cancel)
			{
				if (isNew)
					form._station.MakeNull();
				return false;
			}
			// Abort comes only from a confirmed delete, which has already set the type to _None;
			// it still returns true so the caller sees a change.
			if (res == iDialogResult.Abort)
				form._station.MakeNull();

			return true;
		}
		#endregion
		//---------------------------------------------------------------
		#region Constructor

		protected WBProfileStationForm( IForm owner, WBProfile.Station moment, bool isNew, bool isJetA ) : base( owner, true )
		{
			_station = moment;
			_isNew = isNew;
			_isJetA = isJetA;

			OnConstruct();
		}


		protected void OnConstruct()
		{
            bool isPortraitCompact = Constants.IsCompactLayout && Constants.IsPortraitMode;
            // Screens under 550 px tall use the compact sizing branches throughout the form.
            _isShort = Constants.Height < 550;
            
			//---------------------------------------------------------------
			//--- Figure out location (and size) of dialog 
			//
			int dlgW = 470;
            int keyboardHeight = Controls.Keyboard.CalculateHeight(5);
			// Short screens start from the full screen height; others need room for the panel plus
			// the five-row keyboard.
			int dlgH = _isShort ? Constants.Height : 510 + keyboardHeight;
            if (!Constants.IsCompactLayout && Constants.IsPortraitMode && iFonts.IsLayoutEnlarged)
                dlgH -= 50;

			int dlgY = Constants.Height - (_isShort ? 5 : 10);
			// Clamps the height, then places the bottom edge 10 px (5 on short screens) above the
			// screen bottom. Example: height 800 gives dlgY 790, so dlgH is held within 400..790
			// and dlgY becomes 790 - dlgH. Height 500 gives dlgY 495, dlgH 495 and dlgY 0.
			dlgH = MathUtil.Clamp( dlgH, 400, dlgY );	// don't want it too big or too small
			dlgY = dlgY - dlgH;

			int dlgX = isPortraitCompact ? 0 : 2;
			int padding = 10;
			int innerW = dlgW - (4 * padding);

			TitlebarHeight -= 7;
			ConfigureMoveableDialog( dlgX, dlgY, dlgW, dlgH, "Edit Station: " + GetTypeName( _station.Type, true ) );
			  
			//---------------------------------------------------------------
			//--- Setup the flight plan button positions and sizes
			int btnX = padding;
			int btnY = 10, btnH = iButton.StandardHeight;
			int btnW = 200;
			
			btnY = _titleBar.Bottom + (_isShort ? 0 : 4);
			btnW = 160;

			int fullW = Width;

			//---------------------------------------------------------------


			//
			// Add display panel, with all the pertinent airplane properties
			TopPanel = _AddDisplayPanel( btnX, btnY );

			//---------------------------------------------------------------
			// Add the keyboard 

			//--- Add the keyboard controls
			//
			btnY = TopPanel.Bottom + (_isShort ? 2 : 4);

			int keyX = btnX + padding + 4;
			_keyboardControl = AddControl( Controls.Keyboard.Create( 
				new Rectangle( keyX, btnY, innerW, keyboardHeight ), 5, iBrush.Create( iColors.UI.PanelBackground )));

            // Ten characters is the longest number any of these boxes takes.
            _keyboardControl.MaxLength = 10;   // max length of any number we should need

            _keyboardControl.Configure( KeyboardMode.Numeric_Decimal );
            // An existing station with a type and a name starts with focus on the arm box; new
            // stations start in the name editor from _OnShown.
            if (_station.Type != WBProfile.StationType._None && !string.IsNullOrEmpty(_station.Name))
                _keyboardControl.FocusedTextBox = _tbArmCG;

            _keyboardControl.FocusedTextBoxChanged += _keyboardControl_FocusedTextBoxChanged;
			// Only fuel tanks need the live handler, because their weight suffix depends on the
			// typed quantity.
			if (_station.IsFuelTank) // updated to show MAX fuel weight 
				_keyboardControl.TypedTextChanged += _HandleKeyboardControl_TypedTextChanged;

			//---------------------------------------------------------------
			// Add buttons at the bottom
			//
			btnY = _keyboardControl.Bottom + (_isShort ? 2 : 10);

			fullW = Width;
			// Three equal buttons across the inner width: (470 - 40) / 3 = 143 px each.
			btnW = (dlgW - 4 * padding) / 3;
			int btnHAdj = _isShort ? -5 : 10;
			BtnDelete = AddButton( "Delete Station", btnX, btnY, btnW, BtnDelete_Click );
			BtnDelete.Height += btnHAdj;
			// A new station has nothing to delete yet.
			if ( _isNew )
				BtnDelete.Visible = false;

			btnX = BtnDelete.Right + padding;
			BtnCancel = AddButton( "Cancel", btnX, btnY, btnW, BtnCancel_Click );
			BtnCancel.Height += btnHAdj;
			BtnCancel.Click += BtnCancel_Click;

			btnX = BtnCancel.Right + padding;
			BtnDone = AddButton( "Done", btnX, btnY, btnW, BtnDone_Click );
			BtnDone.Height += btnHAdj;
			BtnDone.Highlighted = true;

			//---------------------------------------------------------------


			iControl.SetFontDependencies( new iControl[] { BtnDelete, BtnCancel, BtnDone } );


			//---------------------------------------------------------------
			// Finish

			_SetEnables();

            _OnConstruct();
		}

		#endregion
		//---------------------------------------------------------------
		#region Event Handlers

		void _SetFuelTextDisplayUnits( iTextBox tb, string txt )
		{
			// Builds the unit suffix from the typed fuel quantity. Example: 40 typed with a unit
			// weight of 6 gives the fuel unit abbreviation followed by "240" and the weight units.
			if (_station.IsFuelTank)
			{
				// Checks the box's current text, so an empty box or the "<Not Specified>"
				// placeholder leaves the suffix unchanged.
				if (tb.Text.Length == 0 || tb.Text[0] == '<')
					return;	// won't be able to parse these anyway
				float fuelLbsPerGallon;
				if (float.TryParse( txt, out fuelLbsPerGallon ))
				{
					int weightInLbs = (int)Math.Round( fuelLbsPerGallon * WBProfile.GetWeightOfFuelUnit( _isJetA ));
					tb.DisplayUnits = $"{WBProfile.FuelUnitsAbbrev}, {weightInLbs} {WBProfile.WeightUnits}";
				}
			}
		}


		void _HandleKeyboardControl_TypedTextChanged()
		{
			if( _station.IsFuelTank )
			{
				var tb = _keyboardControl.FocusedTextBox;
				// Only the capacity and non-usable fuel boxes carry a fuel-derived suffix.
				if (tb == _tbMaxWeight || (_tbFixedWeight != null && (tb == _tbFixedWeight)))
					_SetFuelTextDisplayUnits( tb, _keyboardControl.TypedText );
			}
		}

		iTextBox _lastFocusedTextBox = null;
		/// <summary>
		/// Set the first time the non-usable fuel box gains focus; a fuel tank entry counts as
		/// valid only after that.
		/// </summary>
		bool _hasEditedMinFuel = false;
		//
		// Keyboard changed 
		//
		void _keyboardControl_FocusedTextBoxChanged(  Controls.Keyboard kb )
		{
			// Clears the highlight on the box that just lost focus and redraws only that box.
			if( _lastFocusedTextBox != null )
			{
				_lastFocusedTextBox.HighlightedText_Count = 0;
				DrawnPanel.QuickDraw( _lastFocusedTextBox );
			}

			_lastFocusedTextBox = kb.FocusedTextBox;


			if( kb.FocusedTextBox == _tbFixedWeight )
			{
				// Visiting the non-usable fuel box is enough to satisfy the fuel tank condition in
				// _SetEnables.
				_hasEditedMinFuel = true;
				_SetEnables();
			}
			if( kb.FocusedTextBox == _tbMaxWeight )
			{
				// Only non-fuel stations show the placeholder in this box, so a first character
				// that is not a digit means the placeholder is showing.
				if( !_station.IsFuelTank && _tbMaxWeight.Text.Length > 0 && !Char.IsDigit( _tbMaxWeight.Text[0] ))
				{
					// don't leave dialog for max weight box blank. Set it to
					// "0"
					_tbMaxWeight.Text = "0";
					_tbMaxWeight.DisplayUnits = WBProfile.WeightUnits;
				}
			}
			else
			{
				// max weight box, probably no longer focused. Use its typed
				// text. Don't let it accept garbage - default to <Not
				// specified>
				double maxWeightAdv;
				// Any box other than max weight taking focus re-checks the max weight text. Text
				// that is not a number greater than 0 and below 99999999 is replaced with
				// the placeholder when focus moves on.
				if (!double.TryParse(_tbMaxWeight.Text, out maxWeightAdv ) || maxWeightAdv <= 0 || maxWeightAdv >= 99999999)
				{
					_tbMaxWeight.Text = "<Not Specified>";
					_tbMaxWeight.DisplayUnits = null;
				}
			}
		}

		iPanel _AddDisplayPanel( int pnlX, int pnlY )
		{
			int pnlW = Width - 20;
            // Compact landscape layouts get a shorter panel so the keyboard and buttons still fit.
            int pnlH = (Constants.IsCompactLayout && Constants.IsLandscapeMode ) ? 184 : 330;
            var panel = AddControl( new iPanel( new Rectangle( pnlX, pnlY, pnlW, pnlH ), s_PanelBackgroundBrush ) );
			panel.BorderPen = iPens.Black_Width2;

			int lblX = 5;
			int lblY = (_isShort) ? 3 : 5;
			int padV = (_isShort) ? 3 : 5;


			//
			// Name
			//
			_tbName = _AddEditRow( panel, lblX, lblY, "Name", _station.Name, TxtName_Click );

			//
			// CG (arm)
			//
			lblY = _tbName.Bottom + padV;
			_tbArmCG = _AddEditRow( panel, lblX, lblY, "CG (Arm)", _station.Arm.ToString(), null );
			_tbArmCG.KeyboardMode = KeyboardMode.Numeric_NegativeDecimal;
			_tbArmCG.DisplayUnits = WBProfile.DistUnits;

			lblY = _tbArmCG.Bottom + padV;
			_tbQuantity = _AddEditRow( panel, lblX, lblY, "Quantity", _station.MaxContentCount.ToString(), TxtQuantity_Click );


			lblY = _tbQuantity.Bottom + padV;

			if( _station.IsFuelTank)
			{
				// Max Weight Advised in this case is Total Allowable fuel 
				//                                    in lbs, Total fuel for a tank
				//
				// Non-operational fuel - Unavailable fuel for this tank, in case we don't want to include it in the BEW
				// 
				double maxFuelWgt = Math.Round( (double)((_station.MaxWeightAdvised == Int32.MaxValue ? 0 : _station.MaxWeightAdvised) / WBProfile.GetWeightOfFuelUnit( _isJetA )), 1 );
				_tbMaxWeight = _AddEditRow( panel, lblX, lblY, "Total Fuel\n Capacity", maxFuelWgt.ToString(), null, tallLabel :true );
				_tbMaxWeight.KeyboardMode = KeyboardMode.Numeric_Decimal;
				_SetFuelTextDisplayUnits( _tbMaxWeight, _tbMaxWeight.Text );

				lblY = _tbMaxWeight.Bottom + padV;
				// Non-usable fuel can't exceed total capacity, so a stored value above it is
				// lowered before it is shown.
				if(_station.FixedWeight > _station.MaxWeightAdvised)  // in case it was wrong => we want to correct it here
					_station.FixedWeight = _station.MaxWeightAdvised;
		
				double minFuelWgt = Math.Round( (double)((_station.FixedWeight == Int32.MaxValue ? 0 : _station.FixedWeight) / WBProfile.GetWeightOfFuelUnit( _isJetA )), 1 );

				_tbFixedWeight = _AddEditRow( panel, lblX, lblY, "Non-usable Fuel\n(if not part of BEW)", minFuelWgt.ToString(), null, tallLabel: true );
				_tbFixedWeight.KeyboardMode = KeyboardMode.Numeric_Decimal;
				_tbFixedWeight.DisplayUnits = WBProfile.WeightUnits;
				_SetFuelTextDisplayUnits( _tbFixedWeight, _tbFixedWeight.Text );
			}
			else
			{
				
				// An unspecified max weight (Int32.MaxValue) shows the placeholder with no units.
				_tbMaxWeight = _AddEditRow( panel, lblX, lblY, "Max Weight", 
					_station.MaxWeightAdvised == Int32.MaxValue ? "<Not Specified>" : _station.MaxWeightAdvised.ToString(), null );
				_tbMaxWeight.KeyboardMode = KeyboardMode.NumericOnly;
				_tbMaxWeight.DisplayUnits = _station.MaxWeightAdvised == Int32.MaxValue ? null : WBProfile.WeightUnits;

			}
			
			// Stores the int quantity in _tbQuantity.Tag, which _AddMenuQuant and BtnDone_Click
			// cast back. It must run before the quantity menu can open.
			_SetQuantity( _station.MaxContentCount );

			return panel;
		}

		void _SetEnables()
		{
			// Valid means a non-empty name and, for fuel tanks, the non-usable fuel box has been
			// visited.
			_isValidEntry |= !string.IsNullOrEmpty( _tbName.Text ) && (!_station.IsFuelTank || _hasEditedMinFuel);
			// BtnDone is still null when _SetQuantity calls this while the panel is being built.
			if( BtnDone != null )
				BtnDone.Text = _isValidEntry ? "Done" : "Next";
		}


		/// <summary>
		/// Adds a label (215 px wide at x = 5) and a 218 px text box just to its right, so the x
		/// argument is replaced. A null handler makes a numeric box focused through
		/// TxtBoxNumber_Click; otherwise the box uses no keyboard and opens its own editor. Boxes
		/// join AllBoxes in creation order, so AllBoxes[0] is the name box.
		/// </summary>
		iTextBox _AddEditRow( iPanel panel, int x, int y, string label, string initValue, Action<iControl, System.Drawing.Point> clickHandler, bool tallLabel = false )
		{
		    var tbH = _isShort ? iButton.StandardHeight - 7 : iButton.StandardHeight + 10;
		    iLabel lbl;
		    if ( tallLabel )
		        lbl = new iLabel( label, new Rectangle( 5, y - 3, 215, tbH +6), Controls.FormatFlags.Center, iFonts.Tahoma14Bold, null, null);
		    else
            {
                lbl = new iLabel(label, new Rectangle(5, y + 5, 215, tbH - 10), Controls.FormatFlags.Center, iFonts.Tahoma14Bold, null, null);
            }
			panel.AddControl( lbl );

			x = lbl.Right + 5;
			var txtBox = new iTextBox( initValue, new Rectangle( x, y, 218, tbH), 5, iFonts.Tahoma14Bold);

			txtBox.IsClickable = true;
			if (clickHandler == null)
			{
				txtBox.KeyboardMode = KeyboardMode.Numeric_Decimal;
				txtBox.Click += TxtBoxNumber_Click;
			}
			else
			{
				txtBox.KeyboardMode = KeyboardMode._None;
				txtBox.Click += clickHandler;
			}
			panel.AddControl( txtBox );
			AllBoxes.Add( txtBox );
			return txtBox;
		}

		public static string GetTypeName(WBProfile.StationType type, bool selectingNow = false)
		{
			switch( type )
			{
				case WBProfile.StationType._None:
					// _None reads as a prompt in the dialog title and as a delete marker
					// elsewhere.
					return selectingNow ? "<Select Type>" : "<DELETE STATION>";
				case WBProfile.StationType.Seat:
					return "Seat(s)";
				case WBProfile.StationType.Fuel:
					return "Fuel Tank";
				default:
					return type.ToString();

			}
		}

		/// <summary>
		/// Quantities 1 to 4 get words with the digit; any other value shows digits only.
		/// </summary>
		string _GetQuantityName( int quantity )
		{
			switch( quantity )
			{
				case 1:
					return "One (1)";
				case 2:
					return "Two (2)";
				case 3:
					return "Three (3)";
				case 4:
					return "Four (4)";
				default:
					return quantity.ToString();
			}
		}

		void TxtName_Click( iControl txtBox, System.Drawing.Point mousePos )
		{
			_EditName();
		}

		void _EditName()
		{
			// The name comes from a separate keyboard dialog, not from the numeric keyboard on
			// this form.
			string newName = UI.Instance.GetKeyboardStringInput( this, "Enter Station Name: " + GetTypeName( _station.Type ), "Done", _tbName.Text, 1, 20, twoLines: false );
			newName = newName.Trim();
			if (newName.Length < 1) // if keyboard dialog returns no text, use the old name if there was one, or a default name if not
				newName = _station.Name.Length > 0 ? _station.Name : GetTypeName( _station.Type );
			_tbName.Text = newName; // keyboard dialog can add "..." if it needs to to fit text into box
			_tbName.HighlightedText_Count = 0;
			_RefreshTextBox( _tbName );
			// After naming, the arm is the next value the user is expected to enter.
			SetFocus( _tbArmCG );

		}

		void TxtQuantity_Click( iControl txtBox, System.Drawing.Point mousePos )
		{
			// The menu offers only quantities 1 to 4, each marked with a radio image when it is
			// the current value.
			PopupMenu popMenu = new PopupMenu( "Select Content Quantity", Coordinate.Null, Platform.Instance.MousePosition, this );
			_AddMenuQuant( popMenu, 1 );
			_AddMenuQuant( popMenu, 2 );
			_AddMenuQuant( popMenu, 3 );
			_AddMenuQuant( popMenu, 4 );
			popMenu.Show();
		}

		void _AddMenuQuant( PopupMenu menu, int quantity )
		{
			// Relies on Tag already holding an int, set by _SetQuantity during construction.
			int currSel = (int)_tbQuantity.Tag;
			menu.AddItem( _GetQuantityName( quantity ), menu.RadioImage( currSel == quantity ), quantity, _SelectQuantity );
		}


		void _SelectQuantity( Coordinate coord, System.Drawing.Point mouseLoc, int quantity )
		{
			_SetQuantity( quantity );
		}

		void _SetQuantity( int quantity )
		{
			_tbQuantity.Text = _GetQuantityName( quantity );
			_tbQuantity.Tag = quantity;
			_RefreshTextBox( _tbQuantity );

		}

		/// <summary>
		/// Re-evaluates the Done/Next state after a popup or name change, then unfocuses and
		/// redraws only this box.
		/// </summary>
		void _RefreshTextBox( iTextBox tb )
		{
			_SetEnables();
			tb.IsFocused = false;
			tb.Context.QuickRefresh( tb );
		}


		void BtnDone_Click( iControl ctrl, System.Drawing.Point mouseLoc )
		{
			// In "Next" mode the button moves focus instead of closing: an empty name opens the
			// name editor, the arm moves to max weight, fuel capacity moves to non-usable fuel,
			// and anything else goes to the arm.
			if (BtnDone.Text == "Next")
			{
				// use it to automatically go to next text box. It is not
				// disabled by itself.
				if( _tbName.Enabled )
				{
					// may want to auto edit name
					if( string.IsNullOrEmpty(_tbName.Text) )
						_EditName();
					else if( _keyboardControl.FocusedTextBox == _tbArmCG )
						SetFocus( _tbMaxWeight );
					else if( _station.IsFuelTank && _keyboardControl.FocusedTextBox == _tbMaxWeight )
						SetFocus( _tbFixedWeight );
					else
						SetFocus( _tbArmCG );
				}
				_SetEnables();
				return;
			}

			// Set first and replaced by Cancel below if parsing fails.
			iDialogResult = iDialogResult.OK;
			float tempf;
			int tempi;


			// Nothing is saved unless the arm parses as a float and the quantity tag holds an int.
			if( float.TryParse( _tbArmCG.Text, out tempf ))
			{
				object tag = _tbQuantity.Tag;
				if( tag is int )
				{
					tempi = (int)tag;


					_station.Name = _tbName.Text;
					_station.Arm = tempf;
					_station.MaxContentCount = tempi;


					double tempd;
					// Only fuel tanks have this box. Fuel units are turned into weight and
					// rounded; example: 2.5 × 6 = 15.
					if (_tbFixedWeight != null && double.TryParse( _tbFixedWeight.Text, out tempd ))
					{
						if (_station.IsFuelTank)
							tempd *= WBProfile.GetWeightOfFuelUnit( _isJetA );
						_station.FixedWeight = (int)Math.Round( tempd );
					}
						
					// The text must start with a digit, so the placeholder and text starting with
					// '-' or '.' store Int32.MaxValue.
					if (_tbMaxWeight.Text.Length > 0
						&& Char.IsDigit( _tbMaxWeight.Text[0] )
						&& double.TryParse( _tbMaxWeight.Text, out tempd ))
					{
						// Values outside 0 < value < 99999999 are stored as unspecified; fuel tank
						// values are converted from fuel units to weight first.
						if (tempd > 0 && tempd < 99999999)
						{
							if (_station.IsFuelTank)
								tempd *= WBProfile.GetWeightOfFuelUnit( _isJetA );

							_station.MaxWeightAdvised = (int)Math.Round( tempd );
						}
						else
						{
							_station.MaxWeightAdvised = Int32.MaxValue;
						}
					}
					else
					{
						_station.MaxWeightAdvised = Int32.MaxValue;
					}



					Close();
					return;
				}
			}

			// Nothing was saved, so the result is set to Cancel before closing.
			iDialogResult = iDialogResult.Cancel;
			iMessageBox.ShowModal( this, "Something went wrong in parsing your inputs.   Please try again.", "Invalid Input", iMessageBox.Buttons.OK );

			// With Cancel set, EditStation nulls a new station after this error.
			Close();
		}



		void BtnCancel_Click( iControl ctrl, System.Drawing.Point mouseLoc )
		{
			iDialogResult = iDialogResult.Cancel;
			Close();
		}


		void BtnDelete_Click( iControl ctrl, System.Drawing.Point mouseLoc )
		{
			_DoDelete();
		}


		void _DoDelete()
		{
			// Highlights the second button of the Yes/No pair so the default choice keeps the
			// station.
			iMessageBox.HighlightButtonIndex = 2;  // default is "No" for safety's sake

			if( iMessageBox.ShowModal( this, "Are you sure you want to delete this station '" + _station.Name + "'?",
				"Delete Station?", iMessageBox.Buttons.YesNo ) == iDialogResult.Yes )
			{
				// The _None type and the Abort result together tell EditStation to null the
				// station.
				_station.Type = WBProfile.StationType._None;
				iDialogResult = iDialogResult.Abort;
				Close();
			}
		}





		protected override bool _OnShowing()
		{
			CurrentState.AppForm.CenterChildForm( this );
			// Closes the other listed forms before this dialog appears.
			CloseCompetingForms( SetFlightPlanAltitudesForm.ActiveInstance, VerticalFlightPlanForm.ActiveInstance, AirspaceCheckForm.ActiveInstance );

			BindFormData();

			return base._OnShowing();
		}



		protected override void _OnShown()
		{
			base._OnShown();

			// A new station opens the name editor at once, since it has no name yet.
			if (_isNew)
				_EditName();
		}
		#endregion
		//---------------------------------------------------------------
		#region Controller - attempt to intercept control clicks


		protected override void OnControlClick( iControl control, int mouseX, int mouseY )
		{
			// different or nothing - all others go directly to base
			// class.
			base.OnControlClick( control, mouseX, mouseY );
			// Every click redraws the panel while the form is visible.
			if (Visible)
				DrawnPanel.Draw( "Details Updated" );
		}

		#endregion
		//---------------------------------------------------------------
		#region Form Binding

		protected override void OnBindFormData()
		{
			base.OnBindFormData();
		}


		#endregion
		//---------------------------------------------------------------
		#region  TextBox Editing  

		public iTextBox FocusedBox = null;

		public List<iTextBox> AllBoxes = new List<iTextBox>();




		void TxtBoxNumber_Click( iControl txtBox, System.Drawing.Point mousePos )
		{
			// Pressing on any textbox
			SetFocus( txtBox as iTextBox );
		}



		public void SetFocus( iTextBox focusBox )
		{
			// A null argument only points FocusedBox at the name box; the unfocus loop and
			// _OnSetFocus are skipped in that case.
			FocusedBox = focusBox ?? AllBoxes[0];

			Refresh();  // resets the engine so the graphics don't flicker

			if (focusBox != null)
			{
				// Leaves only the target box focused and clears the text highlight on all the
				// others.
				foreach (var box in AllBoxes)
				{
					if (box != focusBox)
					{
						box.IsFocused = false;
						box.HighlightedText_Count = 0;
					}
				}
				_OnSetFocus();
			}
		}

		protected void _OnSetFocus()
		{
			if (FocusedBox != null)
			{
				FocusedBox.IsFocused = true;
				// Points the on-screen keyboard at the focused box so typing goes there and
				// FocusedTextBoxChanged runs.
				_keyboardControl.FocusedTextBox = FocusedBox;
			}
		}

		public void OnLostFocus()
		{
			if (FocusedBox != null)
				FocusedBox.IsFocused = false;
		}
		#endregion
	}
}
