/*
 * A modal dialog for editing one weight-and-balance content item at a station: its type and its
 * weight, plus a linked volume field for fuel tanks. EditContent builds the form, and OnConstruct
 * lays out several pieces: a panel of edit rows, a numeric keyboard, the Empty, Cancel and Done
 * buttons, and a recommendation button when the content has a max add weight. The weight and
 * volume boxes are kept in step by converting through the per-unit fuel weight, both while typing
 * and when focus moves between boxes. Done writes the parsed type and weight into the content
 * object in place. Empty or choosing the empty type closes with Abort, after which EditContent
 * calls MakeNull on the content.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;
using lorriRo.Application;
using static lorriRo.Application.Settings;
using lorriRo.Controls;
using lorriRo.Database;
using static lorriRo.Utilities;

namespace lorriRo.Forms
{
    internal class WBProfileContentForm : iForm
    {
        public const int FormatVersion = 1001;
        // Declaration of private fields
        private WBProfile.Station _station;
        /// <summary>
        /// The content object edited in place; Done and the recommendation button write its Type
        /// and Weight directly.
        /// </summary>
        private WBProfile.Content _content;
        /// <summary>
        /// Selects which per-unit fuel weight GetWeightOfFuelUnit returns for every weight/volume
        /// conversion in this form.
        /// </summary>
        private bool _isJetAFuel;
        private double _fuelCapacity;

        // Declaration of user interface controls
        private iPanel TopPanel;
        private iButton BtnDelete;
        private iButton BtnCancel;
        private iButton BtnDone;

        private iTextBox _tbType;
        private iTextBox _tbWeight;
        /// <summary>
        /// Stays null unless the station is a fuel tank, the fueling unit is not pounds and the
        /// layout is not very short, so every use checks it first.
        /// </summary>
        private iTextBox _tbFuelUnits;

        /// <summary>
        /// Read from the current settings on each access rather than cached.
        /// </summary>
        public static FuelingUnits FuelUnits => CurrentState.Settings.FuelingUnit;
        public string _SaveFolder;

        private bool _isShort = false;
        private bool _isVeryShort = false;
        /// <summary>
        /// The box that held focus before the latest focus change, so its value can be converted
        /// when focus leaves it.
        /// </summary>
        private iTextBox _lastFocusedTextBox = null;
        private WBProfile.ContentType _cType;

        public string SaveFolder
        {
            get
            {
                // Built once on first read from AircraftProfile.SaveFolder plus "Contents/", with
                // the directory created at that time; later reads return the cached path.
                if (_SaveFolder == null)
                {
                    _SaveFolder = AircraftProfile.SaveFolder + "Contents/";
                    Paths.EnsureDirectoryExists(_SaveFolder);
                }
                return _SaveFolder;
            }
        }

        private static iBrush s_PanelBackgroundBrush = iBrush.Create(new iColor(iColors.Gray_Lighter2,
            iColors.Gray_Darker));

        /// <summary>
        /// The constructor and OnConstruct read the content's fields, so content must be non-null
        /// here.
        /// </summary>
        public static void EditContent(string prompt, WBProfile.Station station, WBProfile.Content content, double fuelCapacity = 0, bool isJetA = false)
        {
            WBProfileContentForm form = new WBProfileContentForm(null, prompt, station, content, fuelCapacity, isJetA);
            // Only an Abort result, from Empty or the empty type, clears the content; Done has
            // already written into it and Cancel leaves it as it was.
            if (form.ShowDialog() == iDialogResult.Abort && form._content != null)
            {
                form._content.MakeNull();
            }
        }
        /// <summary>
        /// Fields are stored before OnConstruct because the layout reads the station, the content
        /// and the fuel type.
        /// </summary>
        protected WBProfileContentForm(IForm owner, string prompt, WBProfile.Station station, WBProfile.Content content, double fuelCapacity = 0, bool isJetAFuel=false):base(owner,true)
        {
            _station = station;
            _content = content;
            _isJetAFuel = isJetAFuel;
            _fuelCapacity = fuelCapacity;
            if (_content != null)
            {
                _cType = station.DefaultContentType;
            }
            if (String.IsNullOrEmpty(prompt))
            {
                prompt = "Edit WB Content";
            }
            OnConstruct(prompt);
        }

        /// <summary>
        /// Tag holds the recommended weight set in OnConstruct; this writes it straight to the
        /// content and closes with OK, bypassing the type write and the non-usable fuel check in
        /// _OnDone.
        /// </summary>
        private void _HandleClick_SetRecommendedValue(iControl btnCtrl, Point mouseLoc)
        {
            _content.Weight = (int)btnCtrl.Tag;
            iDialogResult = iDialogResult.OK;
            Close();
        }

        protected void OnConstruct(string prompt)
        {
            // A compact portrait layout puts the dialog flush against the left edge.
            bool isDpViewer = Constants.IsCompactLayout && Constants.IsPortraitMode;
            _isShort = Constants.Height < 550;
            _isVeryShort = Constants.IsCompactLayout && Constants.IsLandscapeMode;

            int dlgWidth = 420;
            int keyboardHeight = Keyboard.CalculateHeight(5); 
            // The height is 432 plus the keyboard height, or 240 plus it on screens under 550 px
            // tall.
            int dlgHeight = (_isShort ? 240 : 432) + keyboardHeight;
            // Make final adjustments for device layout considerations
            if (!Constants.IsCompactLayout && Constants.IsPortraitMode && iFonts.IsLayoutEnlarged)
            {
                dlgHeight -= 50;
            }

            int border = 10;
            // Anchors the dialog to the bottom of the screen with a 10 px gap, or 2 px when short.
            int dlgTop = (Constants.Height - dlgHeight) - (_isShort ? 2 : 10);

            int btnsWidth = dlgWidth - 4 * border;  // 4 borders, 3 buttons each w/ 1 border
            int dlgLeft = 2;
            if (isDpViewer)
            {
                dlgLeft = 0;
            }

            // The title bar is shrunk before ConfigureMoveableDialog so the dialog is built with
            // the shorter bar.
            TitlebarHeight -= 7;

            ConfigureMoveableDialog(dlgLeft, dlgTop, dlgWidth, dlgHeight, prompt);
            int controlX = border;
            int controlY = 10;
            int controlWidth = 200;

            int btnStdHeight = iButton.StandardHeight;
            // Content starts just below the title bar, which replaces the initial Y of 10.
            controlY = this._titleBar.Bottom + (_isShort ? 2 : 4);

            controlWidth = 160;
            int buttonWidth = this.Width;

            TopPanel = _AddDisplayPanel(controlX, controlY);

            controlY = TopPanel.Bottom + (_isShort ? 2 : 4);
            _keyboardControl = AddControl(Keyboard.Create(new Rectangle(border * 2 + 4, controlY, btnsWidth, keyboardHeight),5, iBrush.Create(iColors.UI.PanelBackground)));
            _keyboardControl.MaxLength = 10;
            _keyboardControl.Configure(KeyboardMode.Numeric_Decimal);
            // Focus changes trigger conversion from the box being left into its partner box.
            _keyboardControl.FocusedTextBoxChanged += new Action<Keyboard>(_keyboardControl_FocusedTextBoxChanged);
            // Live syncing while typing is only wired up for fuel tanks.
            if (_station.IsFuelTank)
            {
                _keyboardControl.TypedTextChanged += _HandleKeyboardControl_TypedTextChanged;
            }
            // Add button controls
            controlX = border;
            controlY = _keyboardControl.Bottom + 10;
            buttonWidth = this.Width;
            // Three equal buttons: (420 - 40) / 3 = 126 px each, giving 10+126+10+126+10+126 = 408
            // px of the 420 px width.
            controlWidth = (dlgWidth - 4 * border) / 3;
            int htAdjust = _isShort ? -5 : 10;
            // Labelled "Empty"; it closes with Abort so the caller nulls the content.
            BtnDelete = AddButton("Empty", controlX, controlY, controlWidth, BtnDelete_Click);
            BtnDelete.Height += htAdjust;

            controlX = BtnDelete.Right + border;
            BtnCancel = AddButton("Cancel", controlX, controlY, controlWidth, BtnCancel_Click);
            BtnCancel.Height += htAdjust;
            BtnCancel.Click += BtnCancel_Click;

            controlX = BtnCancel.Right + border;
            BtnDone = AddButton("Done", controlX, controlY, controlWidth, BtnDone_Click);
            BtnDone.Height += htAdjust;
            BtnDone.Highlighted = true;

            iControl.SetFontDependencies(BtnDelete, BtnCancel, BtnDone);
            // The recommendation button appears only when MaxAddWeight is neither 0 nor
            // Int32.MinValue. For example, Weight 100 with MaxAddWeight 50 gives 150; a fuel tank
            // shows that as a rounded volume, but the Tag still holds the weight 150.
            if (_content.MaxAddWeight != 0 && _content.MaxAddWeight != Int32.MinValue)
            {
                string maxText = "";
                int recWeight = _content.Weight + _content.MaxAddWeight;
                if (_station.IsFuelTank)
                {
                    string recVol = WBProfileForm.ConvertWeightToFuelRounded(recWeight, _isJetAFuel,true);
                    maxText = $"rec: {recVol} {WBProfile.FuelUnitsAbbrev}";
                }
                else
                {
                    maxText = $"rec: {recWeight} {WBProfile.WeightUnits}";
                }
                // Drawn over the title bar area, 240 px in from the right edge and 190 px wide.
                iButton appBtn = DrawnPanel.AddControl(new iButton(maxText,
                    new Rectangle(this.Width - 240, this._titleBar.Top-1, 190, this._titleBar.Height+1),
                    _HandleClick_SetRecommendedValue));
                appBtn.Tag = recWeight;
                appBtn.Highlighted = true;
            }

            _OnConstruct();
            // Starts in the volume box when there is one, otherwise in the weight box.
            SetFocus(_tbFuelUnits != null ? _tbFuelUnits : _tbWeight);
        }

        /// <summary>
        /// Mirrors each keystroke into the other box. With a unit weight of 6, typing 60 in weight
        /// shows 10 in volume, and typing 10.5 in volume shows 63 in weight. The weight text is
        /// parsed as an integer, so decimal weight text is not mirrored.
        /// </summary>
        private void _HandleKeyboardControl_TypedTextChanged()
        {

            if (_station.IsFuelTank && _tbFuelUnits != null)
            {
                var focusedTb = _keyboardControl.FocusedTextBox;
                if (focusedTb == _tbWeight)
                {
                    int iwt;
                    if (Int32.TryParse(focusedTb.Text, out iwt))
                    {
                        double fuval = Math.Round(iwt / WBProfile.GetWeightOfFuelUnit(_isJetAFuel), 1);
                        _tbFuelUnits.Text = fuval.ToString();
                        DrawnPanel.QuickDraw(_tbFuelUnits);
                    }
                }
                else if (focusedTb == _tbFuelUnits)
                {
                    double fu;
                    if (double.TryParse(focusedTb.Text, out fu))
                    {
                        int iwt = (int)(System.Math.Round(fu * 
                            WBProfile.GetWeightOfFuelUnit(_isJetAFuel)));
                        _tbWeight.Text = iwt.ToString();
                        DrawnPanel.QuickDraw(_tbWeight);
                    }

                }

            }
        }

        /// <summary>
        /// Set by SetFocus and handed to the keyboard by _OnSetFocus.
        /// </summary>
        public iTextBox FocusedBox = null;

        /// <summary>
        /// Clears the highlight on the box being left and redraws it, then converts its value, so
        /// the partner box reflects the last edit. On the first call the previous box is null and
        /// no conversion happens.
        /// </summary>
        private void _keyboardControl_FocusedTextBoxChanged(Keyboard kb)
        {
            if (_lastFocusedTextBox != null)
            {
                _lastFocusedTextBox.HighlightedText_Count = 0;
                this.DrawnPanel.QuickDraw(_lastFocusedTextBox);
            }
            _TransferFuelToWeight(_lastFocusedTextBox);

            _lastFocusedTextBox = kb.FocusedTextBox;
        }

        private iPanel _AddDisplayPanel(int pnlX, int pnlY)
        {
            int width = this.Width - 20;
            int height;
            // The panel is 148 px tall in compact landscape and 252 px otherwise.
            if (_isVeryShort)
            {
                height = 148;
            }
            else
            {
                height = 252;
            }
            iPanel panel = this.AddControl(new iPanel(new Rectangle(pnlX, pnlY, width,
                height), s_PanelBackgroundBrush));
            panel.BorderPen = iPens.Black_Width2;

            int border = 5;
            int curY = _isShort ? 3 : 10;
            int padding = _isShort ? 3 : 7;

            bool haveMax = _station.IsMaxWeightSpecified;

            _tbType = _AddEditRow(panel, border, curY, "Type", _GetTypeName(_content.Type), this.TxtType_Click);
            // _OnDone reads the type from this Tag, not from the displayed text.
            _tbType.Tag = _content.Type;

            curY = _tbType.Bottom + padding;
            _tbWeight = _AddEditRow(panel, border, curY, "Weight", _content.Weight.ToString(), null);
            // This overrides the decimal mode set by _AddEditRow, so weight is entered as whole
            // numbers.
            _tbWeight.KeyboardMode = KeyboardMode.NumericOnly;
            // When the station specifies a max weight, it is appended to the units text, for
            // example "lbs, max 200".
            _tbWeight.DisplayUnits = WBProfile.WeightUnits + (haveMax?", max " + _station.MaxWeightAdvised.ToString():"");

            // The volume row and the fuel note appear only for fuel tanks whose fueling unit is
            // not pounds; the very short layout drops the volume box but keeps the note.
            if (_station.IsFuelTank && FuelUnits != FuelingUnits.Pounds)
            {
                curY = _tbWeight.Bottom + padding;
                // Initial volume is the weight divided by the unit weight, rounded to one decimal:
                // 120 at 6 per unit gives 20.
                double fuelUnits = Math.Round(_content.Weight / _weightOfFuelUnit, 1);
                string abbrev = WBProfile.FuelUnitsAbbrev;
                string maxVolText = haveMax? ", max " + (Math.Round(_station.MaxWeightAdvised / _weightOfFuelUnit, 1)).ToString() : "";
                if (!_isVeryShort)
                {
                    _tbFuelUnits = _AddEditRow(panel, border, curY, FuelUnits.ToString(), fuelUnits.ToString(), null);
                    _tbFuelUnits.KeyboardMode = KeyboardMode.Numeric_Decimal;
                    _tbFuelUnits.DisplayUnits = abbrev + maxVolText;
                    curY = _tbFuelUnits.Bottom + padding;
                }

                string fuelNote = $"Enter Fuel not included as part of BEW." + 
                            $" (Fuel Wt: {_weightOfFuelUnit.ToString("0.00")} lbs/{abbrev})";
                iColor fgColor = CurrentState.IsNightMode ? iColors.Gray_Lighter : iColors.Gray_Darker2;
                panel.AddControl(new iLabel(fuelNote,
                       new Rectangle(border, curY, panel.Width - 2, 60 + padding), 10, iFonts.Tahoma12, null, fgColor));
            }
            _SetEnables();
            return panel;
        }

        private void _SetEnables()
        {
            // The weight box is disabled while the type reads "<EMPTY>", the only name starting
            // with '<'; the type text must not be empty for this index to work.
            bool otherBoxesEnabled = (_tbType.Text[0] != '<');
            _ToggleEnable(otherBoxesEnabled, _tbWeight);
        }

        /// <summary>
        /// Only boxes whose enabled state actually changes are updated and repainted.
        /// </summary>
        private void _ToggleEnable(bool enabled, params iTextBox[] tbs)
        {
            foreach (var tb in tbs)
            {
                if (tb.Enabled != enabled)
                {
                    tb.Enabled = enabled;
                    tb.Context.QuickRefresh(tb);                    
                }
            }
        }

        /// <summary>
        /// The label is always placed at x = 5, and the box starts 5 px right of the label, so the
        /// x argument is replaced. A null handler makes a numeric entry box; otherwise the box
        /// takes no keyboard input and relies on the handler. Every box joins AllBoxes, which
        /// SetFocus uses.
        /// </summary>
        private iTextBox _AddEditRow(iPanel panel, int x, int y, string label, string initValue, Action<iControl, Point> clickHandler)
        {
            int tbHeight = _isShort ? iButton.StandardHeight - 7 : iButton.StandardHeight;
            iLabel lbl = new iLabel(label, new Rectangle(5, y + 5, 115, tbHeight - 10),
                0, iFonts.Tahoma14Bold, null);
            panel.AddControl(lbl);
            x = lbl.Right + 5;
            iTextBox tb = new iTextBox(initValue, new Rectangle(x, y, 260, tbHeight),
                5, iFonts.Tahoma14Bold);
            tb.IsClickable = true;
            if (clickHandler == null)
            {
                tb.KeyboardMode = KeyboardMode.Numeric_Decimal;
                tb.Click += TxtBoxNumber_Click;
            }
            else
            {
                tb.KeyboardMode = KeyboardMode._None;
                tb.Click += clickHandler;
            }

            panel.AddControl(tb);
            AllBoxes.Add(tb);
            return tb;
        }

        private string _GetTypeName(WBProfile.ContentType type)
        {
            if (type == WBProfile.ContentType._None)
            {
                // SetEnables and the menu's radio marks compare against this text.
                return "<EMPTY>";
            }
            return type.ToString();
        }

        private WBProfile.ContentType _GetDefaultContentType(WBProfile.StationType stationType)
        {
            // Maps each station type to its natural content type; unknown types map to _None.
            switch (stationType)
            {
                case WBProfile.StationType.Seat: return WBProfile.ContentType.Person;
                case WBProfile.StationType.Storage: return WBProfile.ContentType.Cargo;
                case WBProfile.StationType.Fuel: return WBProfile.ContentType.Fuel;
                case WBProfile.StationType.Equipment: return WBProfile.ContentType.Equipment;
                default: return WBProfile.ContentType._None;
            }
        }


        private void TxtType_Click(iControl txtBox, Point mousePos)
        {
            // Fuel and equipment stations have a fixed type, so no menu opens.
            if (_station.IsFuelTank) return;
            if (_station.Type == WBProfile.StationType.Equipment) return;

            var menu = new PopupMenu("Select Content Type", Coordinate.Null, Platform.Instance.MousePosition, this);

            // Person is offered only for seats; every other station gets Cargo and empty. The
            // highlighted last item is the empty entry.
            if (_station.Type == WBProfile.StationType.Seat)
            {
                _AddMenuType(menu, WBProfile.ContentType.Person);
            }
            _AddMenuType(menu, WBProfile.ContentType.Cargo);
            _AddMenuType(menu, WBProfile.ContentType._None);
            menu.HighlightLastItem();
            menu.Show();
        }

        private void _AddMenuType(PopupMenu menu, WBProfile.ContentType type)
        {
            string name = _GetTypeName(type);
            // The radio mark is set by comparing display names, so the current type shows as
            // selected.
            menu.AddItem(name, menu.RadioImage(_tbType.Text == name),
                type, this._SelectType);
        }

        private void _SelectType(Coordinate coord, Point mouseLoc, WBProfile.ContentType type)
        {
            _cType = type;
            _tbType.Text = _GetTypeName(type);
            _tbType.Tag = type;
            _RefreshTextBox(_tbType);
            // Choosing the empty type closes at once with Abort, so EditContent nulls the content.
            if (type == WBProfile.ContentType._None)
            {
                _SetEmptyAndClose();
            }
        }

        private void _RefreshTextBox(iTextBox tb)
        {
            // Enables are re-evaluated because the type change may enable or disable the weight
            // box; the type box then loses focus.
            _SetEnables();
            tb.IsFocused = false;
            tb.Context.QuickRefresh(tb);
        }

        /// <summary>
        /// Recomputed on each read from the jet fuel flag.
        /// </summary>
        private float _weightOfFuelUnit => WBProfile.GetWeightOfFuelUnit(_isJetAFuel);


        /// <summary>
        /// Converts from the given box into its partner: volume to a whole weight, or weight to a
        /// volume rounded to one decimal. With a unit weight of 6.7, volume 10 gives 67, and weight
        /// 100 gives 14.9. Unparseable text leaves the partner unchanged.
        /// </summary>
        private void _TransferFuelToWeight(iTextBox focusedTB)
        {
            if (_tbFuelUnits != null)
            {
                if (focusedTB == _tbFuelUnits)
                {
                    float vol;
                    if (float.TryParse(_tbFuelUnits.Text, out vol))
                    {
                        int iwt = (int)(Math.Round(_weightOfFuelUnit * vol));
                        _tbWeight.Text = iwt.ToString();
                    }
                }
                else if (focusedTB == _tbWeight)
                {
                    float iwt;
                    if (float.TryParse(_tbWeight.Text, out iwt))
                    {
                        float vol = (float)(Math.Round(iwt / _weightOfFuelUnit, 1));
                        _tbFuelUnits.Text = vol.ToString();
                    }
                }
            }
        }


        private void BtnDone_Click(iControl ctrl, System.Drawing.Point mouseLoc)
        {
            _OnDone();
        }

        private void _OnDone()
        {
            // Converts from the focused box first, so a volume still being edited reaches the
            // weight box before it is parsed.
            _TransferFuelToWeight(_keyboardControl.FocusedTextBox);
            iDialogResult = iDialogResult.OK;
            WBProfile.ContentType type;
            var tag = _tbType.Tag;
            if (tag is WBProfile.ContentType)
            {
                type = (WBProfile.ContentType)tag;

                int iwt;

                if (Int32.TryParse(_tbWeight.Text, out iwt))
                {
                    // The type is written before the minimum check, so it stays changed even when
                    // the weight is rejected.
                    _content.Type = type;
                    // For fuel tanks, a weight below MinWeight resets the box to the minimum and
                    // keeps the dialog open so the user can confirm.
                    if (iwt < _content.MinWeight && _content.Station.IsFuelTank)
                    {

                        // The message is shown on the next tick rather than inside the click
                        // handler.
                        Platform.Instance.ExecuteOnNextTick(() => 
                            iMessageBox.ShowModal(this, $"You cannot enter less than the Non-Usable Fuel weight specified for " +
                                        $"this tank ({_content.MinWeight}{WBProfile.WeightUnits}).", 
                                "Weight Below Non-Usable Fuel"));
                        _tbWeight.Text = _content.MinWeight.ToString();
                        if (_keyboardControl.FocusedTextBox == _tbWeight)
                        {
                            // Selecting the reset text lets the next keystroke replace it.
                            _tbWeight.HighlightedText_Count = _tbWeight.Text.Length;
                        }
                        return;
                    }
                    _content.Weight = iwt;
                    Close();
                    return;
                }
            }
            // Reached when the tag is not a content type or the weight is not an integer; the
            // dialog closes with the OK result already set and the content's weight unchanged.
            iMessageBox.ShowModal(this, "Something went wrong in parsing your inputs.   " +
                                        "Please try again.", "Invalid Input", iMessageBox.Buttons.OK);
            Close();
        }

        private void BtnCancel_Click(iControl ctrl, System.Drawing.Point mouseLoc)
        {
            iDialogResult = iDialogResult.Cancel;
            Close();
        }

        private void BtnDelete_Click(iControl ctrl, System.Drawing.Point mouseLoc)
        {
            _SetEmptyAndClose();
        }

        private void _SetEmptyAndClose()
        {
            // Abort is the signal EditContent uses to null the content.
            iDialogResult = iDialogResult.Abort;
            Close();
        }


        protected override bool _OnShowing()
        {
            // Centers the dialog, closes the listed forms and binds data before the base showing
            // logic runs.
            CurrentState.AppForm.CenterChildForm(this);
            CloseCompetingForms(SetFlightPlanAltitudesForm.ActiveInstance, VerticalFlightPlanForm.ActiveInstance, AirspaceCheckForm.ActiveInstance);
            BindFormData();

            return base._OnShowing();
        }

        protected override void OnControlClick(iControl control, int mouseX, int mouseY)
        {
            base.OnControlClick(control, mouseX, mouseY);
            if (this.Visible)
            {
                // Repaints the panel after each control click while the dialog is visible.
                DrawnPanel.Draw("Details Updated");
            }
        }

        protected override void OnBindFormData()
        {
            base.OnBindFormData();
        }

        private void TxtBoxNumber_Click(iControl txtBox, Point mousePos)
        {
        }

        public void SetFocus(iTextBox focusBox)
        {
            // A null argument falls back to the first box (the type box), but focus clearing and
            // the keyboard handoff then do not run.
            this.FocusedBox = focusBox ?? AllBoxes[0];
            this.Refresh();
            if (focusBox != null)
            {
                foreach (iTextBox tb in AllBoxes)
                {
                    if (tb != focusBox)
                    {
                        tb.IsFocused = false;
                        tb.HighlightedText_Count = 0;
                    }
                }

                _OnSetFocus();
            }
        }

        protected void _OnSetFocus()
        {
            if (FocusedBox != null)
            {
                // Marks the box focused and routes keyboard input into it.
                FocusedBox.IsFocused = true;
                this._keyboardControl.FocusedTextBox = FocusedBox;
            }
        }

        /// <summary>
        /// Filled in creation order by _AddEditRow: type, weight, then volume when present.
        /// </summary>
        public List<iTextBox> AllBoxes = new List<iTextBox>();

    }
}
