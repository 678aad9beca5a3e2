/*
 * Edits the shared current aircraft profile in a scrolling panel of label-and-textbox rows,
 * working on AircraftProfile.Current in place. Construction takes a serialized snapshot of the
 * profile and lays out every row. On each refresh, OnBindFormData re-serializes the profile and
 * compares it with that snapshot to decide whether the buttons offer Save or Close and whether
 * Revert is enabled. Typed fields go through _OnFieldClicked and, for editable rows, a keyboard
 * dialog before an _OnModify handler writes the parsed value into the profile; pick-list fields
 * use popup menus or checkbox forms whose callbacks write to the profile and call _RefreshForm.
 * Closing always saves through SaveFormData, asks the flight plan route for a full re-analysis and
 * raises OnFormClosed.
 */
using lorriRo.Application;
using lorriRo.Controls;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Drawing;

namespace lorriRo.Forms
{
    /// <summary>
    /// Every handler reads and writes the profile through the Profile property rather than a
    /// private copy. Revert, profile switching and deletion therefore work by replacing
    /// AircraftProfile.Current and re-binding the form.
    /// </summary>
    internal class AircraftProfileForm : iForm, IVerticalProfileView
    {
        /// <summary>
        /// Set in _OnShowing and cleared in Dispose only if it still points at this form.
        /// EditAircraftProfile uses it to close an open editor before it opens a new one.
        /// </summary>
        public static AircraftProfileForm ActiveInstance { get; private set; }
        /// <summary>
        /// Raised from _OnClosing after the profile has been saved. It carries whichever profile is
        /// Current at that moment, which may differ from the one the form opened with.
        /// </summary>
        public static event Action<AircraftProfile> OnFormClosed;

        /// <summary>
        /// Opens a new modal editor for the current profile. When autoCreateWBProfile is true,
        /// _OnShown opens the weight-and-balance editor, but only if the tail-number prompt does
        /// not take priority.
        /// </summary>
        public static void EditAircraftProfile(IForm parent, bool autoCreateWBProfile = false)
        {
            // Without an explicit parent, the form that is currently modal becomes the owner.
            if (parent == null && CurrentModalForm != null)
            {   // no parent specified.. use current modal form
                parent = CurrentModalForm;
            }

            if (ActiveInstance != null)
            {
                // The old instance is closed just below, so it cannot own the new form.
                if (parent == ActiveInstance)
                {   // the active instance was passed in as the parent?  That won't work
                    parent = null;
                }
                // The old editor is closed before the new one is built. The new form becomes
                // ActiveInstance only once it starts showing.
                ActiveInstance.Close();
            }
            var newFrm = new AircraftProfileForm(parent)
            {
                AutoAddWBProfile = autoCreateWBProfile
            };
            newFrm.ShowDialog();
        }

        /// <summary>
        /// Read on every access, so after Current is replaced the same handlers automatically act
        /// on the new profile.
        /// </summary>
        public AircraftProfile Profile { get { return AircraftProfile.Current; } }
        /// <summary>
        /// Set by the object initializer in EditAircraftProfile, which runs before the form is
        /// shown, so _OnShown sees the value.
        /// </summary>
        public bool AutoAddWBProfile;
        /// <summary>
        /// Fixed at construction. At 760 pixels or wider, half-width rows are paired into two
        /// columns and the estimated row count drops by 5.
        /// </summary>
        private bool _isWideMode = Constants.Width >= 760;

        //________________________________________________________________________________________________________________________________________________________
        //* CONTROLS
        iButton BtnSaveClose;
        iButton BtnCancel;
        iButton BtnOptions;

        //* DATA FIELDS
        iTextBox TxtAircraftID;
        iTextBox TxtAlias;

        iTextBox TxtEstSpeed, TxtGlideRatio, TxtGlideSpeed;
        iTextBox TxtEstFuelBurn;
        iTextBox TxtClimbRate, TxtDescentRate;
        iTextBox TxtClimbSpeed, TxtDescentSpeed;
        iTextBox TxtClimbBurn;
        iTextBox TxtDescentBurn;

        iTextBox TxtAircraftType;
        iTextBox TxtSpecialEquip;
        iTextBox TxtSurveilEquip;
        iTextBox TxtClass;
        iTextBox TxtColor;

        iTextBox TxtMapIcon;
        iPictureBox PicMapIcon;

        iTextBox TxtFuelCapacity;
        iTextBox TxtWBProfile;
        iTextBox TxtFuelType;
        iTextBox TxtSelfServiceOK;

        iTextBox TxtMinRunwayLength;
        iTextBox TxtServiceCeiling;
        iTextBox TxtRunwayTypes;
        iTextBox TxtWakeTurbulence;

        /// <summary>
        /// Serialized text of the profile as it was when last snapshotted. OnBindFormData compares
        /// fresh serializations against it to detect edits, and revert rebuilds the profile from
        /// it.
        /// </summary>
        private string _originalProfileData;
        /// <summary>
        /// Name passed to AircraftProfile.Deserialize when the snapshot is restored.
        /// </summary>
        private string _originalProfileName;
        /// <summary>
        /// Only a display label. Speeds are stored in knots and converted for display with
        /// AircraftProfile.GetCruiseSpeedConversionFactor.
        /// </summary>
        string _speedUnits = "knots";  // default to KNOTS

        /// <summary>
        /// Starts true, so Save also closes the form. Switching to another profile or deleting one
        /// sets it false, so a later Save re-snapshots and keeps the form open.
        /// </summary>
        bool _closeOnSave = true;

        /// <summary>
        /// Collects every row label created by _AddDataLine; they are handed to
        /// iControl.SetFontDependencies together at the end of construction.
        /// </summary>
        List<iControl> _linkedLabels = new List<iControl>();
        /// <summary>
        /// Row height scales with the font size factor, with 38 as the base. A factor of 1.0 gives
        /// 38, and a factor of 1.25 gives 47.5, which Math.Round takes to the even value 48.
        /// </summary>
        int _rowHeight = (int)Math.Round(38 * iFonts.FontSizeFactor);
        /// <summary>
        /// Vertical gap in pixels added below each row when y advances.
        /// </summary>
        int _rowSpace = 5;

        //________________________________________________________________________________________________________________________________________________________
        //* FORM METHODS
        AircraftProfileForm(IForm owner)
            : base(owner, false)
        {
            // The base constructor receives the owner; all layout happens in OnConstruct.
            OnConstruct();
        }

        /// <summary>
        /// Per-hour unit label for the burn-rate rows, taken from the fueling unit setting. Pounds
        /// gives "lb/h", Gallons gives "gph", and any other value falls through to "L/h".
        /// </summary>
        string FuelBurnUnits
        {
            get
            {
                switch (CurrentState.Settings.FuelingUnit)
                {
                    case Application.Settings.FuelingUnits.Pounds:
                        return "lb/h";
                    case Application.Settings.FuelingUnits.Gallons:
                        return "gph";
                }
                return "L/h";
            }
        }

        /// <summary>
        /// Builds the whole layout top to bottom, passing a running y coordinate by ref to each row
        /// helper so that each call places its row and moves y down for the next one.
        /// </summary>
        private void OnConstruct()
        {
            // The snapshot is taken before anything below can change the profile. An unknown class
            // is defaulted to FixedWing later, so a profile with an unknown class opens already
            // showing Save.
            _SetOriginalProfileData();

            SetFullSizeFrame(0);
            this._noTitleBarCloseButton = true;
            this.TitlebarText = "Current Aircraft Profile";

            // Offsets are measured from the form edges. The scroll panel starts MARGIN pixels
            // below the title bar.
            const int MARGIN = 2;
            int x = MARGIN;
            int y = _titleBar.Bottom + MARGIN;

            // prep left panel for data entry
            bool isCompactMode = Constants.Width < 1000;
            // Height leaves 20 pixels plus one standard button height below the panel for the
            // bottom row of buttons. Compact mode is passed when the form is narrower than 1000
            // pixels.
            MainScrollPanel = new ScrollablePanel(this, x, y, Width - (MARGIN * 2), Height - y - 20 - iButton.StandardHeight, isCompactMode, true);
            if (CurrentState.IsNightMode)
            {
                MainScrollPanel.BackColor = iColors.Gray_Darker3;
            }

            // This only sizes the inner panel before any rows exist. With a 38 pixel row and a 5
            // pixel gap, 15 rows give 43 × 15 + 10 = 655 pixels and the wide-mode 10 rows give
            // 440. The real height is set from the last row after all rows are added.
            int rowCount = 15;
            if (_isWideMode)
            {
                rowCount -= 5;
            }

            int panelHeight = ((_rowHeight + _rowSpace) * rowCount) + 10;
            _panel = MainScrollPanel.AddControl(new iPanel(new Rectangle(0, 0, MainScrollPanel.Width, panelHeight)));

            // Picks the speed label to match the distance display mode: Miles gives mph,
            // Kilometers gives kph, and anything else gives knots.
            if (CurrentState.Settings.DistanceDisplayMode == Distance.DisplayModeEnum.Miles)
            {
                _speedUnits = "mph";
            }
            else if (CurrentState.Settings.DistanceDisplayMode == Distance.DisplayModeEnum.Kilometers)
            {
                _speedUnits = "kph";
            }
            else
            {
                _speedUnits = "knots";
            }

            //* COLUMN 1
            y = MARGIN;

            // Tail
            TxtAircraftID = _AddDataLine("Tail Number", Profile.AircraftID, _OnModifyAircraftID, ref y, false, false, 1, 1, true);
            // Tail numbers are forced to uppercase and limited to 7 characters. This must come
            // after _AddDataLine, which sets AllowLowercase to true and MaxCharacters to 70 on
            // every box it creates.
            TxtAircraftID.AllowLowercase = false;
            TxtAircraftID.MaxCharacters = 7;

            // Alias
            string aliasValue = string.IsNullOrEmpty(Profile.Alias) ? "<optional>" : Profile.Alias;
            // No change handler is passed, so _AddDataLine wires no Click for this row. The alias
            // is changed only through TxtAlias_Click.
            TxtAlias = _AddDataLine("Alias", aliasValue, null, ref y, false, false, 2, 1, true);
            TxtAlias.Click += TxtAlias_Click;

            // Type
            const int SETUP_DOUBLE_SIZE = 68;
            // The type and icon boxes are 68 pixels tall, which is taller than a normal row. With
            // a 38 pixel row the extra 30 pixels split into 15 before and 15 after. With a 39
            // pixel row the extra 29 split into 14 and 15, because the remainder takes the odd
            // pixel.
            int originalHeightAdjustment = SETUP_DOUBLE_SIZE - _rowHeight;
            int heightAdjustment_50percent = originalHeightAdjustment / 2;
            int heightAdjustment_remainder = originalHeightAdjustment - heightAdjustment_50percent;

            y += heightAdjustment_50percent;
            // This uses the short overload, so the row is not editable by keyboard. Because a
            // handler is given, the row is still enabled, and a click runs _OnModifyAircraftType
            // directly to start the type search.
            TxtAircraftType = _AddDataLine("Aircraft Type", Profile.AircraftDescription.DisplayName, _OnModifyAircraftType, ref y, false, 1, 1);
            TxtAircraftType.AllowLowercase = false;
            TxtAircraftType.MaxCharacters = 4;
            TxtAircraftType.Height = SETUP_DOUBLE_SIZE;
            // Raising Top by the first half, after y was pushed down by that same half, centers
            // the tall box on the label. With a 38 pixel row starting at y0, the label sits at
            // y0+15 and the box spans y0 to y0+68.
            TxtAircraftType.Top -= heightAdjustment_50percent;
            // In wide mode the type row is column 1, which does not advance y. Subtracting the
            // remainder and then adding the half brings y back to y0+15, so the icon row lines up
            // beside the type row. In narrow mode y has already advanced one row, and the two
            // additions move the icon row below the tall type box.
            if (_isWideMode)
            {
                y -= heightAdjustment_remainder;
            }
            else
            {
                y += heightAdjustment_remainder;
            }
            y += heightAdjustment_50percent;

            // Icon
            TxtMapIcon = _AddDataLine("Map Icon", "", _txtMapIcon_Clicked, ref y, false, 2, 1);
            TxtMapIcon.Height = SETUP_DOUBLE_SIZE;
            TxtMapIcon.Top -= heightAdjustment_50percent;

            // Records whether the starting icon is a helicopter icon, so _HandleMapIconChanged
            // prompts only when the choice crosses into a helicopter icon.
            _wasHeloIcon = _isHeloIcon(Profile.MapIcon);

            int buttonWidth = TxtMapIcon.Width - 5 - 68;
            TxtMapIcon.Width = 68;
            // The Select button and a click on the icon box open the same icon picker.
            _panel.AddControl(new iButton("Select", new Rectangle(TxtMapIcon.Right + 5, TxtMapIcon.Top, buttonWidth, TxtMapIcon.Height))).Click += _btnMapIcon_Clicked;

            // Adds the second half of the tall-row allowance, so the next row starts 5 pixels
            // below the 68 pixel box.
            y += heightAdjustment_remainder;

            // helo
            if (Profile.Class == AircraftProfile.AircraftClass._UNKNOWN)
            {
                Profile.Class = AircraftProfile.AircraftClass.FixedWing;
            }
            // The class name is looked up by the enum's integer value. The text is locked, and
            // both focusing and clicking the box open the class menu instead of a keyboard.
            TxtClass = _AddDataLine("Aircrft Class", AircraftProfile.AircraftClassNames[(int)Profile.Class], null, ref y, true, false, 1, 1, true);
            TxtClass.IsTextLocked = true;
            TxtClass.Focused += TxtIsHelo_Focused;
            TxtClass.Click += TxtIsHelo_Click;


            // color
            TxtColor = _AddDataLine("Aircraft Color", Profile.AircraftColor, null, ref y, false, false, 2, 1, true);
            TxtColor.AllowLowercase = false;
            TxtColor.IsTextLocked = true;
            TxtColor.Click += TxtAircraftColor_Click;

            // Icon Picture
            PicMapIcon = _panel.AddControl(new iPictureBox(new Rectangle(TxtMapIcon.Left + 2, TxtMapIcon.Top + 2, 64, 64), null));

            // speed
            TxtEstSpeed = _AddDataLine("Cruise Spd", Profile.CruiseSpeedKnots.ToString(), _OnModifyCruiseSpeed, ref y, true, false, 1, 1, true);
            TxtEstSpeed.DisplayUnits = _speedUnits;

            // burn
            TxtEstFuelBurn = _AddDataLine("Fuel Burn", Profile.FuelBurnRate.ToString(), _OnModifyBurnRate, ref y, true, true, 2, 1, true);
            TxtEstFuelBurn.DisplayUnits = FuelBurnUnits;

            // climb
            TxtClimbRate = _AddDataLine("Climb Rate", Profile.ClimbRateFPM.ToString(), _OnModifyClimbRate, ref y, true, false, 1, 1, true);
            TxtClimbRate.DisplayUnits = "fpm";

            // descent
            TxtDescentRate = _AddDataLine("Descent Rate", Profile.DescentRateFPM.ToString(), _OnModifyDescentRate, ref y, true, false, 2, 1, true);
            TxtDescentRate.DisplayUnits = "fpm";

            // climb spd
            TxtClimbSpeed = _AddDataLine("Climb Spd", Profile.ClimbSpeedKnots.ToString(), _OnModifyClimbSpd, ref y, true, false, 1, 1, true);
            TxtClimbSpeed.DisplayUnits = _speedUnits;

            // descent spd
            TxtDescentSpeed = _AddDataLine("Descent Spd", Profile.DescendSpeedKnots.ToString(), _OnModifyDescentSpd, ref y, true, false, 2, 1, true);
            TxtDescentSpeed.DisplayUnits = _speedUnits;

            // climb burn
            TxtClimbBurn = _AddDataLine("Climb Burn", Profile.ClimbBurnRate.ToString(), _OnModifyClimbBurn, ref y, true, true, 1, 1, true);
            TxtClimbBurn.DisplayUnits = FuelBurnUnits;

            // descent burn
            TxtDescentBurn = _AddDataLine("Descent Burn", Profile.DescentBurnRate.ToString(), _OnModifyDescentBurn, ref y, true, true, 2, 1, true);
            TxtDescentBurn.DisplayUnits = FuelBurnUnits;

            // usable fuel
            TxtFuelCapacity = _AddDataLine("Usable Fuel Capacity", Profile.FuelCapacity.ToString(), _OnModifyFuelCapacity, ref y, true, true, 1, 1, true);
            TxtFuelCapacity.DisplayUnits = CurrentState.Settings.FuelUnitAbbrev;

            // glide ratio
            TxtGlideRatio = _AddDataLine("Glide Ratio", Profile.GlideRatio.ToString("#.0"), _OnModifyGlideRatio, ref y, true, true, 2, 1, true);
            TxtGlideRatio.DisplayUnits = "to 1";

            // fuel type
            TxtFuelType = _AddDataLine("Fuel Type", AircraftProfile.FuelOptionDisplayName(Profile.FuelType), null, ref y, true, false, 1, 1, true);
            TxtFuelType.IsTextLocked = true;
            TxtFuelType.Focused += TxtFuelType_Focused;
            TxtFuelType.Click += TxtFuelType_Click;

            // glide spd
            string v = Profile.BestGlideSpeedKnots.ToString();
            if (v == "0")
            {
                v = "---";
            }
            TxtGlideSpeed = _AddDataLine("Glide Spd", v, _OnModifyGlideSpeed, ref y, true, true, 2, 1, true);
            TxtGlideSpeed.DisplayUnits = _speedUnits;

            // Both branches create the same two rows; only which field sits in column 1 and which
            // in column 2 differs between wide and narrow layouts.
            if (_isWideMode)
            {
                // min runway length
                TxtMinRunwayLength = _AddDataLine("Runway Lngth", Profile.MinRunwayLength.ToString(), _OnModifyMinRunwayLength, ref y, true, false, 1, 1, true);
                TxtMinRunwayLength.DisplayUnits = "ft";

                // service ceiling
                TxtServiceCeiling = _AddDataLine("Max Altitude", Profile.ServiceCeiling.ToString(), _OnModifyMaxAltitude, ref y, true, false, 2, 1, true);
                TxtServiceCeiling.DisplayUnits = "ft";
            }
            else
            {
                // service ceiling
                TxtServiceCeiling = _AddDataLine("Max Altitude", Profile.ServiceCeiling.ToString(), _OnModifyMaxAltitude, ref y, true, false, 1, 1, true);
                TxtServiceCeiling.DisplayUnits = "ft";

                // min runway length
                TxtMinRunwayLength = _AddDataLine("Runway Lngth", Profile.MinRunwayLength.ToString(), _OnModifyMinRunwayLength, ref y, true, false, 2, 1, true);
                TxtMinRunwayLength.DisplayUnits = "ft";
            }

            // Is Self Service
            TxtSelfServiceOK = _AddDataLine("Self Svc?", Profile.IsSelfServiceOK.ToString(), null, ref y, true, true, 1, 1, true);
            TxtSelfServiceOK.IsTextLocked = true;
            TxtSelfServiceOK.Focused += TxtSelfServiceOK_Focused;
            TxtSelfServiceOK.Click += TxtSelfServiceOK_Click;

            // wake turb
            TxtWakeTurbulence = _AddDataLine("Wake Turb", Profile.WakeTurbulence, null, ref y, true, true, 2, 1, true);
            TxtWakeTurbulence.IsTextLocked = true;
            TxtWakeTurbulence.Focused += TxtWakeTurb_Focused;
            TxtWakeTurbulence.Click += TxtWakeTurb_Click;

            // runway types
            TxtRunwayTypes = _AddDataLine("Runway Types", Profile.RunwayTypes, null, ref y, true, false, 1, 2, true);
            TxtRunwayTypes.IsTextLocked = true;
            TxtRunwayTypes.Focused += TxtRunwayTypes_Focused;
            TxtRunwayTypes.Click += TxtRunwayTypes_Click;

            // Equip
            TxtSpecialEquip = _AddDataLine("Special Equip", Profile.SpecialEquip, _OnModifySpecialEquip, ref y, false, 1, 2);
            TxtSpecialEquip.AllowLowercase = false;
            _BindSpecialEquipment();
            TxtSpecialEquip.Click += _txtSpecialEquip_Clicked;
            TxtSpecialEquip.MaxCharacters = 2;
            // Runs after binding because the measurement uses the final text plus the description.
            // If the text is too wide, the box grows, and y moves down by the same amount so that
            // later rows keep their spacing.
            _AdjustTextBoxHeight(TxtSpecialEquip, ref y, true);

            // Surv
            TxtSurveilEquip = _AddDataLine("Surveillance", Profile.SurveilEquip, _OnModifySurveilEquip, ref y, false, 1, 2);
            TxtSurveilEquip.AllowLowercase = false;
            _BindSurveilEquipment();
            TxtSurveilEquip.Click += _txtSurveilEquip_Clicked;
            TxtSurveilEquip.MaxCharacters = 2;
            _AdjustTextBoxHeight(TxtSurveilEquip, ref y);


            // W&B
            TxtWBProfile = _AddDataLine("Weight/Balance", WBProfile.GetSummary(Profile.WBProfile), _OnModifyWBProfile, ref y, false, 1, 2);
            TxtWBProfile.AllowLowercase = false;
            _BindWBProfile();
            TxtWBProfile.Click += _txtWBProfile_Clicked;
            TxtWBProfile.MaxCharacters = 2;
            _AdjustTextBoxHeight(TxtWBProfile, ref y);

            iControl.SetFontDependencies(_linkedLabels.ToArray());

            // Replaces the row-count estimate with the real content height: the bottom of the last
            // row plus 10 pixels.
            _panel.Height = _lastDataLine.Bottom + 10;

            // bottom buttons
            y = MainScrollPanel.Bottom + 10;
            // The three buttons share the form width minus 40 pixels. For an 800 pixel form each
            // button is 253 wide, placed at x = 10, 273 and 536, so the last one ends at 789.
            int buttonWidth3 = (Width - (40)) / 3;

            x = MARGIN + 8;
            // button height calculated
            BtnOptions = AddButton("Options", x, y, buttonWidth3, btnOptions_Click);

            x = BtnOptions.Right + 10;
            // OnBindFormData rewrites this caption on every bind: "<< Revert" when a snapshot
            // exists, otherwise "Abort".
            BtnCancel = AddButton("<< Revert", x, y, buttonWidth3, btnCancel_Click);

            x = BtnCancel.Right + 10;
            // The caption becomes "Save" while the serialized profile differs from the snapshot,
            // and btnDone_Click reads the caption to choose between saving and simply closing.
            BtnSaveClose = AddButton("Close", x, y, buttonWidth3, btnDone_Click);
            BtnSaveClose.Highlighted = true;

            _OnConstruct();
        }

        /// <summary>
        /// Calls ProcessProfileNameChange(null) before and after the unique-alias dialog. Either
        /// call returning false ends the handler without touching the form. After a successful
        /// selection the alias box is refreshed, using the "&lt;optional&gt;" placeholder when the
        /// alias is empty.
        /// </summary>
        private void TxtAlias_Click(iControl ctrl, Point mouseLoc)
        {
            // blow away error accumulated
            if (false == Profile.ProcessProfileNameChange(null))
            {   // should never get here due to passing null
                return;
            }
            // MessageBox with OK/Cancel  You previous alias 'FOO' was already in use
            // please select a unique alias <then>
            bool didSelect = AircraftProfile.UI.SelectUniqueAlias(this, Profile, Profile.Name);
            if (didSelect)
            {
                if (false == Profile.ProcessProfileNameChange(null))
                {   // passed null for previous name.. change failed!?
                    return;
                }
                // success! rebing name
                TxtAlias.Text = string.IsNullOrEmpty(Profile.Alias) ? "<optional>" : Profile.Alias;
                _RefreshForm();
            }
        }

        /// <summary>
        /// Opens the icon picker with _SetMapIcon as the selection callback.
        /// </summary>
        private void _btnMapIcon_Clicked(iControl ctrl, Point mousePos)
        {
            MainMenuController.SelectMapIcon(this, null, _SetMapIcon);
        }

        /// <summary>
        /// Clicking the icon box itself behaves the same as the Select button.
        /// </summary>
        private void _txtMapIcon_Clicked(iControl ctrl, bool isComplete)
        {
            MainMenuController.SelectMapIcon(this, null, _SetMapIcon);
        }

        /// <summary>
        /// The menu tag carries the icon name. The name goes to the profile and to the PositionIcon
        /// setting, and the helicopter check runs before the form re-binds.
        /// </summary>
        private void _SetMapIcon(Coordinate coord, Point point, object tag)
        {
            string iconName = tag.ToString();
            Profile.MapIcon = iconName;
            _HandleMapIconChanged(iconName);
            CurrentState.Settings.PositionIcon = iconName;
            _RefreshForm();
        }

        /// <summary>
        /// Helicopter icons are recognized by name. "Helo…" matches by prefix, anything containing
        /// "elicopter" (such as "Helicopter" or "helicopter") matches, and a null name never
        /// matches.
        /// </summary>
        private bool _isHeloIcon(string iconName)
        {
            return (iconName != null) && (iconName.StartsWith("Helo") || iconName.Contains("elicopter"));
        }

        bool _wasHeloIcon = false;
        /// <summary>
        /// Only a change of helicopter-ness counts. Switching between two non-helicopter icons does
        /// nothing. Switching back to a non-helicopter icon only updates the flag, and the question
        /// is asked only when a helicopter icon is picked for a profile that is not already a
        /// helicopter.
        /// </summary>
        private void _HandleMapIconChanged(string iconName)
        {
            bool isHeloIcon = _isHeloIcon(iconName);
            // only do something if changing from icon to icon with different expectations
            if (isHeloIcon == _wasHeloIcon)
            {   //no change
                return;
            }
            _wasHeloIcon = isHeloIcon;

            if (false == isHeloIcon || Profile.IsHelo)
            {   // not the icon we're looking for OR you're already a HELO
                return;
            }
            iMessageBox.HighlightConfirmButton();
            string title = "Is this a Helicopter?";
            string message = "You selected a Helicopter icon.  Would you like to configure this Aircraft Profile to be a Helicopter?";
            if (iMessageBox.ShowModal(this, message, title, iMessageBox.Buttons.YesNo, "Yes, Helo", "No Thanks") == iDialogResult.Yes)
            {   // let's enable a HELO
                // Enabling helicopter mode closes the editor when EnableHeloNow reports true, so
                // nothing after this call should assume the form is still open.
                if (Profile.EnableHeloNow(true))
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Grows a box when its text, including " (units)", is wider than the space left after the
        /// indent and a 5 pixel pad. The box gets (ratio^0.7 − 1) × height more pixels. For text
        /// 400 pixels wide in 200 pixels of space, the ratio is 2, giving 0.625 × 38 = 23.75,
        /// truncated to 23 extra pixels. Text that fits gives a ratio of 1 or less, so the
        /// adjustment is not positive and nothing changes.
        /// </summary>
        void _AdjustTextBoxHeight(iTextBox tb, ref int y, bool forcedTall = false)
        {
            string content = tb.Text;
            if (tb.DisplayUnits != null)
            {
                content += " (" + tb.DisplayUnits + ")";
            }
            int textWidth = tb.ScaledFont.MeasureText(content).Width;
            int availWidth = tb.Width - tb.TextIndent - 5;
            if (forcedTall || textWidth > availWidth)
            {   //_rowHeight = 38
                double widthFactor = (double)textWidth / availWidth;
                int heightAdjustment = (int)((Math.Pow(widthFactor, 0.7d) - 1) * tb.Height);
                if (heightAdjustment > 0)
                {
                    tb.Height += heightAdjustment;
                    // Moves y by the same amount so that rows added after this one are not
                    // overlapped by the taller box.
                    y += heightAdjustment;
                }
            }
        }

        private void _BindAircraftColor()
        {
            TxtColor.Text = AircraftProfile.Current.AircraftColor;
        }

        /// <summary>
        /// SpecialEquip_BindTextBox builds the display from the equipment codes plus the PBN codes.
        /// Its first output becomes the box text and its second is shown as the DisplayUnits
        /// description.
        /// </summary>
        private void _BindSpecialEquipment()
        {
            FlightPlan.FiledPlan.Options.SpecialEquip_BindTextBox(AircraftProfile.Current.SpecialEquip, AircraftProfile.Current.SpecialEquip_PBN, out string results, out string value);
            TxtSpecialEquip.Text = results;
            TxtSpecialEquip.DisplayUnits = value;
        }

        /// <summary>
        /// Same pattern for surveillance equipment: codes go in the box text and the description
        /// goes in DisplayUnits.
        /// </summary>
        private void _BindSurveilEquipment()
        {
            FlightPlan.FiledPlan.Options.Surveillance_BindTextBox(AircraftProfile.Current.SurveilEquip, out string results, out string value);
            TxtSurveilEquip.Text = results;
            TxtSurveilEquip.DisplayUnits = value;
        }

        /// <summary>
        /// Events raised by other control types are ignored; only the textbox opens the picker.
        /// </summary>
        private void _txtSpecialEquip_Clicked(iControl ctrl, Point loc)
        {
            if (!(ctrl is iTextBox))
            {
                return;
            }
            _SelectSpecialEquip(loc);
        }

        /// <summary>
        /// SelectionToggled callback shared by both equipment checkbox lists. The code is the text
        /// before the first space. When an option with a code of two or more characters is checked,
        /// every other checked option whose text starts with the same letter is unchecked. Checking
        /// a one-letter code clears nothing, and text with no space, or a leading space, is
        /// skipped.
        /// </summary>
        void _EnsureUniqueFirstCharacter(CheckBoxListForm frm, int optionIndex, string text, bool isSelected)
        {
            int spacepos = text.IndexOf(' ');
            if (spacepos < 1)
            {   //nothing to do!
                return;
            }
            string mainPart = text.Substring(0, spacepos);
            if (isSelected && mainPart.Length > 1)
            {   // they toggled this one ON
                int count = 0;
                char key = mainPart[0];
                foreach (var item in frm.CheckBoxes)
                {   //uncheck everyone else
                    if (item.Text == text || item.Checked == false)
                    {
                        continue;
                    }
                    // Compares the first character of the whole option text, so a checked
                    // one-letter option with the same initial is also cleared.
                    if (item.Text[0] == key)
                    {
                        count++;
                        item.Checked = false;
                    }
                }
                if (count > 0)
                {
                    // The panel is redrawn only if a checkbox was actually unchecked.
                    frm.DrawnPanel.Draw("ColorToggled");
                }
            }
        }

        /// <summary>
        /// Pre-checks each option the profile already has, shows the checklist, then rebuilds the
        /// equipment string from the isSelected array that was handed to the dialog.
        /// </summary>
        void _SelectSpecialEquip(Point loc)
        {
            string[] options = FlightPlan.FiledPlan.Options.SpecialEquipOptions;
            bool[] isSelected = new bool[options.Length];
            int i = 0;
            foreach (string option in options)
            {
                bool isSelectedOption = AircraftProfile.Current.IsSpecialEquipSelected(option);
                isSelected[i++] = isSelectedOption;
            }
            CheckBoxListForm optionsForm = new CheckBoxListForm(this, "Select Special Equipment Options", options, isSelected);
            optionsForm.SelectionToggled = _EnsureUniqueFirstCharacter;
            optionsForm.ShowDialog();

            // construct string for field
            bool needsPBN = false;
            string specialEquips = null;
            // Each chosen option contributes its code, the text before its first space, and codes
            // are joined with " + ". For example, options "X - …" and "R - …" give "X + R", and
            // the presence of "R" triggers the PBN selection.
            for (int i2 = 0; i2 < isSelected.Length; i2++)
            {
                if (isSelected[i2])
                {
                    string equip = options[i2];
                    int spPos = equip.IndexOf(' ');
                    if (spPos > 0)
                    {
                        equip = equip.Substring(0, spPos);
                    }
                    needsPBN |= (equip == "R");

                    if (specialEquips == null)
                    {
                        specialEquips = equip;
                    }
                    else
                    {
                        specialEquips += " + " + equip;
                    }
                }
            }
            // No selection at all stores "N".
            if (string.IsNullOrEmpty(specialEquips))
            {
                specialEquips = "N";
            }
            AircraftProfile.Current.SpecialEquip = specialEquips;
            if (needsPBN)
            {
                _SelectSpecialEquip_PBN();
            }
            else
            {
                // Without R, any earlier PBN choice is cleared so the stored PBN codes cannot
                // outlive the R code.
                AircraftProfile.Current.SpecialEquip_PBN = "";
            }

            _BindSpecialEquipment();
            _RefreshForm();
        }

        /// <summary>
        /// Same checklist-and-join flow for PBN codes, but an empty selection stays empty instead
        /// of becoming "N".
        /// </summary>
        void _SelectSpecialEquip_PBN()
        {
            string[] options = FlightPlan.FiledPlan.Options.SpecialEquipOptions_PBN;
            bool[] isSelected = new bool[options.Length];
            int i = 0;
            foreach (string option in options)
            {
                bool isSelectedOption = AircraftProfile.Current.IsSpecialEquipPBN_Selected(option);
                isSelected[i++] = isSelectedOption;
            }
            CheckBoxListForm optionsForm = new CheckBoxListForm(this, "Select PBN Options", options, isSelected);
            optionsForm.SelectionToggled = _EnsureUniqueFirstCharacter;
            optionsForm.ShowDialog();

            // construct string for field
            string PBN = "";
            for (int i2 = 0; i2 < isSelected.Length; i2++)
            {
                if (isSelected[i2])
                {
                    string equip = options[i2];
                    int spPos = equip.IndexOf(' ');
                    if (spPos > 0)
                    {
                        equip = equip.Substring(0, spPos);
                    }
                    if (PBN == "")
                    {
                        PBN = equip;
                    }
                    else
                    {
                        PBN += " + " + equip;
                    }
                }
            }
            AircraftProfile.Current.SpecialEquip_PBN = PBN;
            // Passes whether any PBN code was chosen along with "R", so the R code follows the PBN
            // selection.
            AircraftProfile.Current.AddRemoveSpecialEquip("R", (PBN != ""));
        }

        /// <summary>
        /// Single-choice menu; the radio mark goes to every option that starts with the first
        /// character of the stored value. The first character is the primary surveillance code, and
        /// later characters are ADS-B codes handled by the second menu.
        /// </summary>
        private void _txtSurveilEquip_Clicked(iControl ctrl, Point loc)
        {
            if (!(ctrl is iTextBox))
            {
                return;
            }
            string originalVal = AircraftProfile.Current.SurveilEquip;
            PopupMenu menu = new PopupMenu("Select Surveillance Equipment", Coordinate.Null, loc, this);
            string firstChar = !string.IsNullOrEmpty(originalVal) ? originalVal.Substring(0, 1) : null;
            foreach (string option in FlightPlan.FiledPlan.Options.SurveilEquipOptions)
            {
                bool found = !string.IsNullOrEmpty(firstChar) && option.StartsWith(firstChar);
                // Uses this class's static RadioImage path helper rather than a menu method.
                menu.AddItem(option, RadioImage(found), option, _SelectSurveilEquip);
            }
            menu.RowWidth = Constants.Width - 4;
            menu.Show();
        }

        /// <summary>
        /// Option text has the form "CODE - description". The code is the text before the first
        /// space, and the description starts 3 characters after it. Only the first character of the
        /// stored value is replaced, so existing ADS-B codes survive; for example, "QB1" with a new
        /// code "P" becomes "PB1".
        /// </summary>
        private void _SelectSurveilEquip(Coordinate coord, Point mouseLoc, string optName)
        {
            int firstspace = optName.IndexOf(' ');
            string value = optName.Substring(0, firstspace);
            string descr = optName.Substring(firstspace + 3); //skip over " - "
            if (AircraftProfile.Current.SurveilEquip.Length > 1)
            {
                AircraftProfile.Current.SurveilEquip = value + AircraftProfile.Current.SurveilEquip.Substring(1);
            }
            else
            {
                AircraftProfile.Current.SurveilEquip = value;
            }
            TxtSurveilEquip.Text = value;
            TxtSurveilEquip.DisplayUnits = descr;
            _RefreshForm();
            // Any code other than "N" goes straight on to the ADS-B menu at the same position.
            if (value != "N")
            {
                //only show this menu on select a TA or H
                _ShowSurveilADSBMenu(mouseLoc);
            }
        }

        /// <summary>
        /// Remembers where the ADS-B menu opened, so it reappears in the same place after each
        /// toggle.
        /// </summary>
        Point _lastSurveilADSBMenuLoc;
        /// <summary>
        /// The ADS-B codes are everything after the first character, read only when the value is at
        /// least 3 characters long. An option is shown checked when its first two characters appear
        /// in that tail. For example, a stored "XB1U1" gives the tail "B1U1", so an option starting
        /// with "U1" shows checked; a 2-character value shows nothing checked.
        /// </summary>
        void _ShowSurveilADSBMenu(Point mouseLoc)
        {
            _lastSurveilADSBMenuLoc = mouseLoc;
            string originalVal = AircraftProfile.Current.SurveilEquip;
            string firstChars = (originalVal.Length >= 3) ? originalVal.Substring(1) : null;
            PopupMenu menu = new PopupMenu("Select ADSB Capabilities", Coordinate.Null, mouseLoc, this);
            foreach (string option in FlightPlan.FiledPlan.Options.SurveilAdsbOptions)
            {
                bool found = false;
                if (firstChars != null)
                {
                    string prefix = option.Substring(0, 2);
                    if (firstChars.Contains(prefix))
                    {
                        found = true;
                    }
                }
                menu.AddItem(option, menu.CheckImage(found), option, _SelectSurveilADSB);
            }
            // The cancel button is relabeled "Done". Each toggle reopens this menu, so dismissing
            // it is how the user finishes.
            menu._form.CancelButtonText = "Done";
            menu.Show();
        }

        /// <summary>
        /// Splits the option the same way as _SelectSurveilEquip. The two-character prefix is
        /// toggled on a local copy of the stored value passed by ref, then the result is written
        /// back to the profile and the box, and the description is rebuilt from the new value.
        /// </summary>
        private void _SelectSurveilADSB(Coordinate coord, Point mouseLoc, string optName)
        {
            int firstspace = optName.IndexOf(' ');
            string prefix = optName.Substring(0, firstspace);
            string descr = optName.Substring(firstspace + 3); //skip over " - "

            string previousValue = AircraftProfile.Current.SurveilEquip;
            FlightPlan.FiledPlan.Options.ToggleSurveilAdsbOption(ref previousValue, prefix);
            AircraftProfile.Current.SurveilEquip = previousValue;
            TxtSurveilEquip.Text = previousValue;
            string newDescr = FlightPlan.FiledPlan.Options.GetSurveilAdsbDescription(previousValue);
            TxtSurveilEquip.DisplayUnits = newDescr;

            _RefreshForm();
            // Reopens the menu so several ADS-B codes can be toggled one after another.
            _ShowSurveilADSBMenu(_lastSurveilADSBMenuLoc);
        }

        private void _BindWBProfile()
        {
            // Refreshes only the summary text; OnBindFormData also rewrites it on every bind.
            TxtWBProfile.Text = WBProfile.GetSummary(AircraftProfile.Current.WBProfile);
        }

        private void _txtWBProfile_Clicked(iControl ctrl, Point loc)
        {
            if (!(ctrl is iTextBox))
            {
                return;
            }
            _EditWBProfile();
        }

        /// <summary>
        /// With no weight-and-balance profile, one is created and _RefreshForm is passed as its
        /// completion callback. Otherwise the existing profile is opened for editing, and the form
        /// re-binds once EditProfile returns.
        /// </summary>
        void _EditWBProfile()
        {
            if (Profile.WBProfile == null)
            {
                WBProfileForm.CreateProfile(this, Profile, _RefreshForm);
            }
            else
            {   // allow user to 'browse' loads
                WBProfileForm.EditProfile(this, Profile, false);
                _RefreshForm();
            }
        }

        /// <summary>
        /// "Create New Profile" is always offered. Delete and switch are offered only when more
        /// than one profile exists; the delete entry carries the current profile as its tag.
        /// </summary>
        private void btnOptions_Click(iControl ctrl, Point mouseLoc)
        {
            PopupMenu optionsMenu = new PopupMenu("Aircraft Profile Options", Coordinate.Null, mouseLoc, this);
            optionsMenu.AddItem("Create New Profile", optionsMenu.ForwardImgPath, _AddNewProfile);
            if (AircraftProfile.HasMoreThanOneProfile())
            {
                optionsMenu.AddItem("Delete: " + Profile.DisplayName, optionsMenu.ForwardImgPath, Profile, _DeleteProfile);
            }
            if (AircraftProfile.HasMoreThanOneProfile())
            {
                optionsMenu.AddItem("Select Another Profile", optionsMenu.ForwardImgPath, _SelectAnotherProfile);
            }
            optionsMenu.Show();
        }

        /// <summary>
        /// Lists every non-empty stored profile name except the current one. Each name is split on
        /// dots to build its display text, and the full name is kept as the tag that
        /// _SelectAircraftID receives.
        /// </summary>
        private void _SelectAnotherProfile(Coordinate coord, Point mouseLoc, object tag)
        {
            if (AircraftProfile.HasMoreThanOneProfile())
            {
                PopupMenu selectAnother = new PopupMenu("Select Another Profile", Coordinate.Null, mouseLoc, this);
                string curProfile = Profile.Name;
                foreach (string acpName in AircraftProfile.GetAllProfileNames())
                {
                    if (string.IsNullOrEmpty(acpName))
                    {
                        continue;
                    }
                    string[] nameParts = acpName.Split('.');
                    string dispName = AircraftProfile.GetDisplayName(nameParts);
                    if (acpName != curProfile)
                    {
                        selectAnother.AddItem(dispName, selectAnother.ForwardImgPath, acpName, _SelectAircraftID);
                    }
                }
                selectAnother.Show();
            }
        }

        private void SelectOption_CreateNew(Coordinate coord, Point point, object tag)
        {
        }

        /// <summary>
        /// Without a snapshot this acts as Abort: after confirmation the current profile is
        /// deleted. With a snapshot, a confirmed revert deserializes the snapshot under the
        /// original name and installs it as Current.
        /// </summary>
        private void btnCancel_Click(iControl ctrl, Point mouseLoc)
        {
            if (_originalProfileData == null)
            {
                string title = "Abort Profile - Confirmation";
                string message = "Do you wish to abort this Aircraft Profile?";
                if (iMessageBox.ShowModal(null, message, title, iMessageBox.Buttons.OKCancel, "Abort It", "Keep It") == iDialogResult.OK)
                {
                    _DeleteCurrentProfile(Profile, false);
                }
                return;
            }
            iMessageBox.HighlightButtonIndex = 2;
            string title2 = "REVERT Edits - Confirmation";
            string message2 = "Do you want to REVERT all edits you just made to this Aircraft Profile?";
            if (iMessageBox.ShowModal(null, message2, title2, iMessageBox.Buttons.YesNo, "REVERT", "KEEP") == iDialogResult.Yes)
            {
                var previousName = Profile.Name;
                var sr = new StringReader(_originalProfileData);
                var loadedProfile = AircraftProfile.Deserialize(_originalProfileName, 1024, sr);
                AircraftProfile.Current = loadedProfile;
                // If the revert changes the profile's name, ProcessProfileNameChange receives the
                // name that was in use just before the revert.
                if (loadedProfile.Name != previousName)
                {
                    loadedProfile.ProcessProfileNameChange(previousName);
                }
                _RefreshForm();
            }
        }

        /// <summary>
        /// Focuses the tail box and scrolls to the top, then loops until the ID has at least 2
        /// characters. The first pass skips the warning when warnUserNow is false and just opens
        /// the editor; every later pass warns first. Choosing "Delete Profile" ends the loop: an
        /// invalid profile only closes the form, while a valid one is deleted without a second
        /// prompt.
        /// </summary>
        void _ForceUserToEnterAircraftID(bool warnUserNow)
        {
            _ChangeFocusBox(TxtAircraftID);
            MainScrollPanel.ScrollY = 0;
            while (Profile.AircraftID.Length < 2)
            {   //they cannot save, back or exit until a proper ID exists
                if (warnUserNow)
                {
                    string title = "Valid Aircraft ID Required";
                    string message = "You must enter at least 2 characters for the Aircraft ID.";
                    iDialogResult result = iMessageBox.ShowModal(null, message, title, iMessageBox.Buttons.YesNo, "Try Again", "Delete Profile");
                    if (result == iDialogResult.No)
                    {   //abandon new profile setup:
                        if (!Profile.IsValid)
                        {   // nothing to delete set for actual deletion -- this was NOT from a create new on System Menu
                            Close();
                        }
                        else
                        {
                            _DeleteCurrentProfile(Profile, false);
                        }
                        return;
                    }
                }
                warnUserNow = true;
                _RefreshForm();
                // Re-raises the tail box click so the keyboard editor opens again; the loop then
                // re-checks the ID that the editor left in the profile.
                TxtAircraftID.RaiseClick();
            }
        }

        /// <summary>
        /// A tail ID of at least 2 characters is required before anything else. A "Close" caption
        /// means there are no edits and the form just closes, though _OnClosing still saves.
        /// Otherwise the data is saved, and the form either closes or, after a profile switch or
        /// deletion, takes a new snapshot and stays open.
        /// </summary>
        private void btnDone_Click(iControl ctrl, Point mouseLoc)
        {
            if (Profile.AircraftID.Length < 2)
            {   //no,no.. you cannot save profile without an id.. keep trying
                // Clearing this means that if the user deletes the profile from the ID prompt, the
                // replacement profile is looked up with a null name.
                PreviousAircraftProfileName = null;
                this._ForceUserToEnterAircraftID(true);
                return;
            }
            if (BtnSaveClose.Text == "Close")
            {
                Close();
                return;
            }
            SaveFormData();
            if (_closeOnSave)
            {
                Close();
            }
            else
            {
                _SetOriginalProfileData();
                _RefreshForm();
            }
        }

        #region Data Field Manipulation ====================================================================================
        /// <summary>
        /// _AddDataLine uses these to chain rows: each new textbox becomes the NextTextBox of the
        /// one before it, in creation order. The last one created sets the final panel height.
        /// </summary>
        iPanel _panel;
        iTextBox _firstTextBox;
        iTextBox _prevTextBox;
        iTextBox _lastDataLine;

        iCheckBox _AddCheckbox(iPanel pnl, string text, int x, int y, int width, Action<iCheckBox> changeHandler, bool isChecked)
        {
            iCheckBox chkBox = pnl.AddControl(new iCheckBox(text, iFonts.Tahoma14Bold, new Rectangle(x, y, width, 30), "Small"));
            chkBox.Checked = isChecked;
            chkBox.TextIndentOffset = 0;
            chkBox.CheckedChanged += changeHandler;
            return chkBox;
        }

        private void ChkSelfServiceOK_CheckedChanged(iCheckBox cb)
        {
            Profile.IsSelfServiceOK = cb.Checked;
            _RefreshForm();
        }

        private void TxtRunwayTypes_Click(iControl ctrl, Point mouseLoc)
        {
            TxtRunwayTypes_ShowOptions();
        }

        private void TxtRunwayTypes_Focused(iTextBox textBox)
        {
            TxtRunwayTypes_ShowOptions();
        }

        /// <summary>
        /// Opens a multi-choice menu of runway surfaces, each marked with a check image from the
        /// profile flags. It defaults to the current mouse position when no location is given.
        /// </summary>
        private void TxtRunwayTypes_ShowOptions(Point? mouseLoc = null)
        {
            if (!mouseLoc.HasValue)
            {
                mouseLoc = Platform.Instance.MousePosition;
            }
            // select one or more
            PopupMenu opts = new PopupMenu("Select Runway Types", Coordinate.Null, mouseLoc.Value, this);
            opts.AddItem("Hard", opts.CheckImage(Profile.AllowRunways_Hard), "Hard", RunwayType_Toggle);
            opts.AddItem("Soft", opts.CheckImage(Profile.AllowRunways_Soft), "Soft", RunwayType_Toggle);
            opts.AddItem("Frozen", opts.CheckImage(Profile.AllowRunways_Frozen), "Frozen", RunwayType_Toggle);
            opts.AddItem("Water", opts.CheckImage(Profile.AllowRunways_Water), "Water", RunwayType_Toggle);
            // CANCEL removed because cancel and done should be equal - either process the changes ('done') or retain original
            opts._form.CancelButtonText = "Done";
            opts.Closed += menu_Closed;
            opts.Show();
        }

        /// <summary>
        /// Runs when the runway menu closes. If every runway type was turned off, Hard is switched
        /// back on, so at least one type is always allowed once the menu closes.
        /// </summary>
        private void menu_Closed(object sender, EventArgs e)
        {
            // check for 'Done'
            if (!Profile.AllowRunways_Hard && !Profile.AllowRunways_Soft &&
                !Profile.AllowRunways_Frozen && !Profile.AllowRunways_Water)
            {
                Profile.AllowRunways_Hard = true;
            }
            _RefreshForm();
        }

        /// <summary>
        /// Flips the flag named by the tag. An unknown tag is logged and nothing changes.
        /// </summary>
        private void RunwayType_Toggle(Coordinate coord, Point point, object tag)
        {
            string opt = tag.ToString();
            switch (opt)
            {
                case "Hard":
                    Profile.AllowRunways_Hard = !Profile.AllowRunways_Hard;
                    break;
                case "Soft":
                    Profile.AllowRunways_Soft = !Profile.AllowRunways_Soft;
                    break;
                case "Frozen":
                    Profile.AllowRunways_Frozen = !Profile.AllowRunways_Frozen;
                    break;
                case "Water":
                    Profile.AllowRunways_Water = !Profile.AllowRunways_Water;
                    break;
                default:
                    Log.Error("RunwayType_ToggleHard() - unknown Runway type: {0}", tag);
                    break;
            }
            // The form refresh is queued for the next tick, and the menu is reopened at the last
            // click point so the user can toggle more surfaces.
            Platform.Instance.ExecuteOnNextTick(_RefreshForm);
            TxtRunwayTypes_ShowOptions(PopupMenu.LastClickPoint);
        }

        private void TxtIsHelo_Click(iControl ctrl, Point mouseLoc)
        {
            TxtClass_ShowOptions();
        }

        private void TxtIsHelo_Focused(iTextBox textBox)
        {
            TxtClass_ShowOptions();
        }

        /// <summary>
        /// Single-choice menu over the three classes. The class enum value is the item tag passed
        /// to TxtClass_Toggle.
        /// </summary>
        private void TxtClass_ShowOptions()
        {
            // select one or more
            PopupMenu opts = new PopupMenu("Select Aircraft Class", Coordinate.Null, Platform.Instance.MousePosition, this);
            var ctype = Profile.Class;
            opts.AddItem("Fixed-Wing", opts.RadioImage(ctype == AircraftProfile.AircraftClass.FixedWing), AircraftProfile.AircraftClass.FixedWing, TxtClass_Toggle);
            opts.AddItem("Helicopter", opts.RadioImage(ctype == AircraftProfile.AircraftClass.Helicopter), AircraftProfile.AircraftClass.Helicopter, TxtClass_Toggle);
            opts.AddItem("Gyro", opts.RadioImage(ctype == AircraftProfile.AircraftClass.Gyro), AircraftProfile.AircraftClass.Gyro, TxtClass_Toggle);
            opts.Show();
        }

        /// <summary>
        /// Stores the class and re-binds. For a helicopter class, when the DownloadHELO setting is
        /// off, the user is prompted, and the form closes if the prompt returns true.
        /// </summary>
        private void TxtClass_Toggle(Coordinate coord, Point point, AircraftProfile.AircraftClass aClass)
        {
            // toggle the setting
            Profile.Class = aClass;
            _RefreshForm();
            if (Profile.IsHelo)
            {
                if (!CurrentState.Settings.DownloadHELO)
                {   // ask if they want to go back to summary and turn on Download HELO
                    if (AircraftProfile.Current.PromptUserToEnableHELO("You changed your aircraft to a 'HELO' class", true))
                    {
                        Close();
                    }
                }
            }
        }

        private void TxtAircraftColor_Click(iControl ctrl, Point loc)
        {
            if (!(ctrl is iTextBox))
            {
                return;
            }
            _SelectAircraftColors(loc);
        }

        /// <summary>
        /// Each entry is "CODE - Name". The code before the first space is what goes into the
        /// profile's color list.
        /// </summary>
        static string[] s_AircraftColors =
        {
        "A - Amber",
        "B - Blue",
        "BE - Beige",
        "BK - Black",
        "BR - Brown",
        "G - Green",
        "GD - Gold",
        "GY - Gray",
        "M - Maroon",
        "O - Orange",
        "P - Purple",
        "PK - Pink",
        "R - Red",
        "S - Silver",
        "T - Tan",
        "TQ - Turquoise",
        "V - Violet",
        "W - White",
        "Y - Yellow"};

        /// <summary>
        /// Pre-checks the colors the profile already has. The SelectionToggled callback edits the
        /// profile's AircraftColors list directly, adding a code when its box is checked and
        /// removing it when unchecked. At most four codes are kept: a fifth check either starts
        /// over or un-checks the new box. The title is refreshed after every toggle.
        /// </summary>
        private void _SelectAircraftColors(Point loc)
        {
            bool[] isSelected = new bool[s_AircraftColors.Length];
            int i = 0;
            foreach (string color in s_AircraftColors)
            {
                bool isSelected2 = AircraftProfile.Current.IsColorSelected(color);
                isSelected[i++] = isSelected2;
            }
            CheckBoxListForm optionsForm = new CheckBoxListForm(this, _GetAircraftColorFrmText(), s_AircraftColors, isSelected);
            var acpColors = AircraftProfile.Current.AircraftColors;
            optionsForm.SelectionToggled = (CheckBoxListForm form, int optionIndex, string text, bool isSelected2) =>
            {
                // The color code is the text before the first space, for example "BK" from "BK -
                // Black".
                string value = text.Substring(0, text.IndexOf(' '));
                if (isSelected2)
                {
                    if (acpColors.Count >= 4)
                    {   // No Room!
                        string title = "Four Colors Maximum";
                        string message = "You are limited to a maximum of 4 colors.\n\nSelect your colors in order of dominance.";
                        if (iMessageBox.ShowModal(this, message, title, iMessageBox.Buttons.OKCancel, "Start Over", "Continue") == iDialogResult.OK)
                        {   // clear and start over
                            form.RevertChanges();
                        }
                        else
                        {   // cancel this latest click and continue
                            form.CheckBoxes[optionIndex].Checked = false;
                        }
                    }
                    else
                    {   // append it
                        acpColors.Add(value);
                    }
                }
                else
                {
                    acpColors.Remove(value);
                }
                form.TitlebarText = _GetAircraftColorFrmText();
                form.DrawnPanel.Draw("ColorToggled");
            };
            // Clearing everything unchecks each box and empties the profile's color list in one
            // step.
            optionsForm.AllSelectionsCleared = () =>
            {   // clear them all
                foreach (iCheckBox cb in optionsForm.CheckBoxes)
                {
                    if (cb.Checked)
                    {
                        cb.Checked = false;
                    }
                }
                acpColors.Clear();
            };
            optionsForm.ShowDialog();
            // After the dialog, the color box is refreshed from the profile and the whole form
            // re-binds.
            _BindAircraftColor();
            _RefreshForm();
        }

        /// <summary>
        /// The dialog title includes the current colors. Forms 550 pixels wide or narrower get the
        /// shorter caption.
        /// </summary>
        private string _GetAircraftColorFrmText()
        {
            if (this.Width > 550)
            {
                return "Select Aircraft Colors (" + AircraftProfile.Current.AircraftColor + ")";
            }
            else
            {
                return "Aircraft Colors (" + AircraftProfile.Current.AircraftColor + ")";
            }
        }

        private void TxtFuelType_Click(iControl ctrl, Point mouseLoc)
        {
            TxtFuelType_ShowMenu();
        }

        private void TxtFuelType_Focused(iTextBox textBox)
        {
            TxtFuelType_ShowMenu();
        }

        /// <summary>
        /// Two fuel choices; the enum value is the item tag, and the radio mark follows the
        /// profile's current fuel type.
        /// </summary>
        private void TxtFuelType_ShowMenu()
        {
            // select one or more
            PopupMenu opts = new PopupMenu("Select Fuel Type", Coordinate.Null, Platform.Instance.MousePosition, this);
            AircraftProfile.FuelTypeOption type = Profile.FuelType;
            opts.AddItem("100LL", opts.RadioImage(type == AircraftProfile.FuelTypeOption.Default_100LL), AircraftProfile.FuelTypeOption.Default_100LL, FuelType_Select);
            opts.AddItem("JET-A", opts.RadioImage(type == AircraftProfile.FuelTypeOption.JetA), AircraftProfile.FuelTypeOption.JetA, FuelType_Select);
            opts.Show();
        }

        /// <summary>
        /// Writes both the profile and the box text directly, then re-binds, which rewrites the box
        /// text from the profile.
        /// </summary>
        private void FuelType_Select(Coordinate coord, Point point, AircraftProfile.FuelTypeOption opt)
        {
            Profile.FuelType = opt;
            TxtFuelType.Text = AircraftProfile.FuelOptionDisplayName(opt);
            _RefreshForm();
        }

        private void TxtSelfServiceOK_Click(iControl ctrl, Point mouseLoc)
        {
            TxtSelfServiceOK_ShowOptions();
        }

        private void TxtSelfServiceOK_Focused(iTextBox textBox)
        {
            TxtSelfServiceOK_ShowOptions();
        }

        /// <summary>
        /// Yes and No carry true and false as their tags, and the radio mark follows the profile's
        /// current value.
        /// </summary>
        private void TxtSelfServiceOK_ShowOptions()
        {
            // select one or more
            PopupMenu opts = new PopupMenu("Is Self Service Fueling OK?", Coordinate.Null, Platform.Instance.MousePosition, this);
            opts.AddItem("Yes", opts.RadioImage(Profile.IsSelfServiceOK == true), true, TxtSelfServiceOK_Toggle);
            opts.AddItem("No", opts.RadioImage(Profile.IsSelfServiceOK == false), false, TxtSelfServiceOK_Toggle);
            opts.Show();
        }

        private void TxtSelfServiceOK_Toggle(Coordinate coord, Point point, bool isOK)
        {
            Profile.IsSelfServiceOK = isOK;
            _RefreshForm();
        }

        private void TxtWakeTurb_Click(iControl ctrl, Point mouseLoc)
        {
            TxtWakeTurb_ShowOptions();
        }

        private void TxtWakeTurb_Focused(iTextBox textBox)
        {
            TxtWakeTurb_ShowOptions();
        }

        /// <summary>
        /// "Default" stores an empty string and is marked when the stored value is null or empty.
        /// The other choices store the uppercase names that the radio checks compare against.
        /// </summary>
        private void TxtWakeTurb_ShowOptions()
        {
            // select one or more
            PopupMenu opts = new PopupMenu("Select Wake Turbulence", Coordinate.Null, Platform.Instance.MousePosition, this);
            var wakeTurb = Profile.WakeTurbulence;
            opts.AddItem("Default", opts.RadioImage(string.IsNullOrEmpty(wakeTurb)), "", TxtWakeTurb_Toggle);
            opts.AddItem("Light", opts.RadioImage(wakeTurb == "LIGHT"), "LIGHT", TxtWakeTurb_Toggle);
            opts.AddItem("Medium", opts.RadioImage(wakeTurb == "MEDIUM"), "MEDIUM", TxtWakeTurb_Toggle);
            opts.AddItem("Heavy", opts.RadioImage(wakeTurb == "HEAVY"), "HEAVY", TxtWakeTurb_Toggle);
            opts.Show();
        }

        private void TxtWakeTurb_Toggle(Coordinate coord, Point point, string wakeTurb)
        {
            Profile.WakeTurbulence = wakeTurb;
            _RefreshForm();
        }

        /// <summary>
        /// Short overload for rows that are not numeric. Its editEnabled argument becomes the last
        /// argument of the full overload, and isNumeric and useDec are both false. For example, (
        /// …, ref y, false, 1, 1) gives a column-1, half-width row that is not keyboard-editable.
        /// </summary>
        iTextBox _AddDataLine(string labelText, string defaultValue, Action<iControl, bool> changeHandler, ref int y, bool editEnabled,
                            int col = 1, int width = 2)
        {
            return _AddDataLine(labelText, defaultValue, changeHandler, ref y, false, false, col, width, editEnabled);
        }

        /// <summary>
        /// Creates a label and textbox at the current y, styles the box as enabled or read-only,
        /// wires its click behavior, links it into the textbox chain, and advances y unless the row
        /// is the left half of a wide-mode pair. A row is enabled when it is keyboard-editable or
        /// has a change handler.
        /// </summary>
        iTextBox _AddDataLine(string labelText, string defaultValue, Action<iControl, bool> changeHandler, ref int y, bool isNumeric, bool useDec,
                            int col, int width, bool editEnabled)
        {
            bool isEnabled = editEnabled || (changeHandler != null);

            int fixedWidthLabel = 5;
            int labelLeft = fixedWidthLabel;       // * const margin = 5; // on the ref 568 wide base

            int columnWidth = MainScrollPanel.Width;
            bool isSingleColumn = true; //one or two?

            int EXTRA_GLOBAL_MARGIN = Constants.IsCompactLayout ? 0 : 10;
            // Wide mode splits half-width rows around a midpoint. For a 1000 pixel panel with the
            // non-compact 10 pixel margin: hMid = 500 + 10 + 10 = 520. In column 1 the input
            // starts at 150 and is 365 wide. In column 2 the label starts at 520 + 5 + 40 − 10 =
            // 555, the input starts at 700 and is 1000 − 700 − 5 = 295 wide.
            if (_isWideMode && width < 2)
            {
                int hMid = _panel.Width / 2 + 10 + EXTRA_GLOBAL_MARGIN; // midpoint of column widths
                if (col == 1)
                {
                    columnWidth = hMid;  // * for column one..
                }
                else
                {
                    labelLeft = hMid + fixedWidthLabel + 40 - EXTRA_GLOBAL_MARGIN;
                }
                // Only the column-2 half of a pair advances y, so the two halves share one row. In
                // narrow mode every row advances y.
                isSingleColumn = (col > 1);
            }

            int defaultHeight = _rowHeight;
            // Labels are 150 pixels wide, or 140 outside compact layout. The input starts one
            // label width plus a 5 pixel pad to the right of the label.
            int itemWidth = 150 - EXTRA_GLOBAL_MARGIN;
            int inputLeft = labelLeft + itemWidth + fixedWidthLabel;
            int tbWidth = columnWidth - inputLeft - fixedWidthLabel;
            var label = _panel.AddControl(new iLabel(labelText, new Rectangle(labelLeft, y, itemWidth, defaultHeight), iLabel.DisplayAlignmentFlags.Left, s_LabelFont));

            iFont font = isEnabled ? s_ValueFont : s_ValueFont_Disabled;
            var tb = _panel.AddControl(new iTextBox(defaultValue, new Rectangle(inputLeft, y, tbWidth, defaultHeight),
                                                    iTextBox.TextFormattingFlags.IndentText, font));
            tb.Enabled = isEnabled;
            tb.IsClickable = isEnabled;
            tb.MaxCharacters = 70;
            tb.SuffixOnFocused = '|';

            if (isNumeric)
            {
                // Numeric rows get a number pad, and useDec adds the decimal key. Every keyboard
                // also gets a "Done" key.
                tb.KeyboardMode = useDec ? lorriRo.Controls.KeyboardMode.Numeric_Decimal : lorriRo.Controls.KeyboardMode.NumericOnly;
            }
            else
            {
                tb.KeyboardMode = lorriRo.Controls.KeyboardMode.Normal;
            }
            tb.KeyboardMode.Flags |= KeyboardMode.ModeFlags.ShowDoneKey;
            tb.DisplayTextForDoneKey = "Done";

            #region edited color for this style
            bool isDayMode = !CurrentState.IsNightMode;
            // Read-only rows keep a thin outline, with dark fill and light text at night. Editable
            // rows get a heavier outline, a distinct fill, and a stronger outline and fill while
            // focused.
            if (!isEnabled)
            {   // disabled tb's are not clickable or editable.. they're read-only
                if (!isDayMode)
                {   // dark colors for night mode!
                    tb.TextColor = iColors.Gray_Light;
                    tb.BackgroundBrush = s_DisabledNightBrush;
                }
                tb.OutlinePen = isDayMode ? iPens.Black : iPens.Lighter2Gray;
            }
            else if (isEnabled)
            {   // this is the default iTextBox mode, which is a lighter background and darker border to give it a 'you can edit me' look & feel
                tb.OutlinePen = isDayMode ? iPens.Black_Width3 : iPens.Lighter2Gray_Width2;
                tb.BackgroundBrush = s_EnabledBrush;
                tb.BackgroundBrush_Focused = s_EnabledFocusedBrush;
                tb.OutlinePen_Focused = isDayMode ? iPens.Red_Darker_Width4 : iPens.LightGrayBlue_Width4;
            }

            // At night every row's text color is set here, which overrides the read-only text
            // color set above.
            if (!isDayMode)
            {
                tb.TextColor = iColors.Gray_Lighter;
            }
            #endregion


            // Callers that need uppercase-only input must set AllowLowercase back to false after
            // this method returns, as the tail, type and equipment rows do.
            tb.AllowLowercase = true;// must be enabled to enter lower case characters with the keyboard
            
            // 'Click' is overridden for textboxes.. don't ignore the behavior here!
            Action<iControl, bool> clickHandler = changeHandler; 

            if (editEnabled)
            {
                clickHandler = (ctrl, isComplete) => { _EditTextBox(ctrl, labelText, changeHandler); };
            }

            // Rows built without a change handler get no click wiring here. Those rows depend on
            // the Click and Focused handlers their callers attach.
            if (changeHandler != null)
            {
                tb.Click += (ctrl, mouseLoc) => { _OnFieldClicked(ctrl, clickHandler); };
            }

            if (_firstTextBox == null)
            {
                _firstTextBox = tb;
            }
            if (_prevTextBox != null)
            {
                _prevTextBox.NextTextBox = tb;
            }
            _prevTextBox = tb;

            _linkedLabels.Add(label);

            if (isSingleColumn)
            {
                y += (defaultHeight + _rowSpace);
            }
            _lastDataLine = tb;

            return tb;
        }

        /// <summary>
        /// Opens the keyboard editor titled with the row label and passes it the change handler.
        /// The refresh afterwards rebuilds every box from the profile, so text that the handler did
        /// not store in the profile is replaced.
        /// </summary>
        void _EditTextBox(iControl ctrl, string labelText, Action<iControl, bool> textChangedHandler)
        {
            iTextBox tb = ctrl as iTextBox;
            EditTextBoxKeyboard.ShowDialog(this, labelText, tb, textChangedHandler);
            _RefreshForm();
        }

        iTextBox _lastFocusTextBox = null;

        /// <summary>
        /// Keeps at most one box focused by clearing the previously focused box before focusing the
        /// new one.
        /// </summary>
        void _ChangeFocusBox(iTextBox tb)
        {
            if (_lastFocusTextBox != null)
            {
                _lastFocusTextBox.IsFocused = false;
            }

            tb.IsFocused = true;
            _lastFocusTextBox = tb;
        }

        /// <summary>
        /// Removes the glide-speed "---" placeholder so the editor starts empty. Only textboxes are
        /// focused and passed on to the row action; isComplete is passed as false.
        /// </summary>
        void _OnFieldClicked(iControl ctrl, Action<iControl, bool> action)
        {
            if (ctrl == TxtGlideSpeed && TxtGlideSpeed.Text == "---")
            {
                TxtGlideSpeed.Text = "";
            }

            var tb = ctrl as iTextBox;
            if (tb == null)
            {
                return;
            }
            _ChangeFocusBox(tb);
            action(tb, false);
        }

        /// <summary>
        /// Static image path helper for single-choice menu marks; it is also used by the
        /// surveillance menu.
        /// </summary>
        public static string RadioImage(bool value)
        {
            return Constants.ImagesDir + (value ? "Radio_Selected.png" : "Radio_UnSelected.png");
        }

        /// <summary>
        /// Switching profiles first offers to save or discard pending edits. It then stops Save
        /// from closing the form, installs the chosen profile, and takes a fresh snapshot so the
        /// new profile starts out unchanged.
        /// </summary>
        private void _SelectAircraftID(Coordinate coord, Point clickPoint, string acpName)
        {
            var selectedProfile = AircraftProfile.GetByName(acpName);
            if (Profile.Name != selectedProfile.Name)
            {
                _QueryToSaveCurrentEdits();
                _closeOnSave = false;
                AircraftProfile.Current = selectedProfile;
                _SetOriginalProfileData();
                _RefreshForm();
            }
        }

        /// <summary>
        /// Acts only when the Save caption shows that there are unsaved edits. Saving writes every
        /// profile, while discarding restores the snapshot as Current; the caller normally replaces
        /// Current right afterwards.
        /// </summary>
        void _QueryToSaveCurrentEdits()
        {
            if (BtnSaveClose.Text == "Save")
            {   // current profile has edits
                string title = "Save Edits - Prompt";
                string message = "Do you wish to save your current Profile edits?";
                if (iMessageBox.ShowModal(null, message, title, iMessageBox.Buttons.YesNo, "Save Edits", "Lose Edits") == iDialogResult.Yes)
                {   // user choosing to save them!
                    AircraftProfile.SaveProfiles();
                }
                else if (_originalProfileData != null)
                {   // user choosing to lose them: restore the snapshot (a never-saved profile has none)
                    var previousName = Profile.Name;
                    var loadedProfile = AircraftProfile.Deserialize(_originalProfileName, 1024, new StringReader(_originalProfileData));
                    AircraftProfile.Current = loadedProfile;
                    if (loadedProfile.Name != previousName)
                    {
                        loadedProfile.ProcessProfileNameChange(previousName);
                    }
                }
            }
        }

        /// <summary>
        /// Pending edits are settled before the new-profile flow starts.
        /// </summary>
        private void _AddNewProfile(Coordinate coord, Point clickPoint, object tag)
        {
            _QueryToSaveCurrentEdits();
            _CreateNewProfileNow();
        }

        public string PreviousAircraftProfileName;
        /// <summary>
        /// Remembers the current name so _DeleteCurrentProfile can return to this profile if the
        /// new one is deleted. The creation flow is given a completion action that does nothing.
        /// </summary>
        private void _CreateNewProfileNow()
        {
            PreviousAircraftProfileName = AircraftProfile.Current.Name;
            AircraftProfile.UI.CreateAircraftProfile(this, () => { });
        }

        /// <summary>
        /// The menu tag is the profile to delete. After confirmation the form stops closing on save
        /// and deletes without asking again.
        /// </summary>
        private void _DeleteProfile(Coordinate coord, Point clickPoint, object tag)
        {
            AircraftProfile profile = (AircraftProfile)tag;
            iMessageBox.HighlightButtonIndex = 2;
            string title = "Delete Profile - Confirmation";
            string message = "Do you wish to delete the current Aircraft Profile '" + profile.DisplayName + "'?";
            if (iMessageBox.ShowModal(null, message, title, iMessageBox.Buttons.YesNo, "Delete It", "Keep It") == iDialogResult.Yes)
            {
                _closeOnSave = false;
                _DeleteCurrentProfile(profile, false);
            }
            return;
        }

        /// <summary>
        /// Asks for confirmation only when confirm is true. A deletion makes the profile named in
        /// PreviousAircraftProfileName Current, or the first or default profile. Whether or not
        /// anything was deleted, the form re-snapshots, re-binds and scrolls to the top.
        /// </summary>
        void _DeleteCurrentProfile(AircraftProfile profile, bool confirm)
        {
            iDialogResult delete = iDialogResult.OK;
            if (confirm)
            {
                string title = "Delete Aircraft Profile?";
                string message = "Do you wish to Delete Aircraft Profile ID '" + profile.DisplayName + "'?";
                iMessageBox.HighlightButtonIndex = 2;
                delete = iMessageBox.ShowModal(null, message, title, iMessageBox.Buttons.OKCancel, "Delete It", "Keep It");
            }
            if (iDialogResult.OK == delete)
            {   // go!
                profile.Delete();
                AircraftProfile.Current = AircraftProfile.GetByNameOrFirstOrDefault(PreviousAircraftProfileName);
            }
            this._SetOriginalProfileData();
            this._RefreshForm();
            MainScrollPanel.ScrollY = 0;
        }
        #endregion
        #region Data Field Changes =====================================================================================
        /// <summary>
        /// Runs on every close: the base handler first, then a save, a full route re-analysis and a
        /// route data update, the OnFormClosed event, and finally storing the closing profile's
        /// name in the settings if it differs.
        /// </summary>
        protected override void _OnClosing()
        {
            base._OnClosing();
            SaveFormData();
            CurrentState.FlightPlan.Route.DoFullAnalysisNextTime = true;
            CurrentState.FlightPlan.Route.UpdateRouteData();
            if (OnFormClosed != null)
            {
                OnFormClosed(this.Profile);
            }
            if (CurrentState.Settings.AircraftProfileName != Profile.Name)
            {
                CurrentState.Settings.AircraftProfileName = Profile.Name;
                CurrentState.Settings.Save();
            }
        }

        /// <summary>
        /// Validates the current profile and then saves all profiles. It also records the profile
        /// name in the settings and raises an Edited change event on the flight plan so its
        /// listeners react to the new aircraft data.
        /// </summary>
        private void SaveFormData()
        {
            Profile.Validate();
            AircraftProfile.SaveProfiles();
            CurrentState.Settings.AircraftProfileName = Profile.Name;
            CurrentState.Settings.Save();
            CurrentState.FlightPlan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited));
        }

        private void _OnModifyMinRunwayLength(iControl ctrl, bool isComplete)
        {
            // Hands the trimmed text and a reference to the profile field to Utilities.TryParse;
            // the same pattern is used for the ceiling, glide ratio, fuel and rate fields below.
            Utilities.TryParse(ctrl.Text.Trim(), ref Profile.MinRunwayLength);
        }

        private void _OnModifyMaxAltitude(iControl ctrl, bool isComplete)
        {
            Utilities.TryParse(ctrl.Text.Trim(), ref Profile.ServiceCeiling);
        }

        /// <summary>
        /// Spaces are removed first. Text with any other non-alphanumeric character is rejected and
        /// the previous ID is put back into the box. Text that starts with something other than a
        /// letter clears both the box and the ID. For example, "N 123" is stored as "N123", "N-123"
        /// reverts, and "123AB" is cleared with a message.
        /// </summary>
        private void _OnModifyAircraftID(iControl ctrl, bool isComplete)
        {   //alpha-numeric only please!
            Profile.AircraftID = _ForceAlphaNumeric(ctrl, Profile.AircraftID);

            if (ctrl.Text.Length > 0 && !char.IsLetter(ctrl.Text[0]))
            {   // must begin with a letter!
                iMessageBox.ShowModal(null, "The Tail number must start with a letter ('A' thru 'Z').", "Invalid Tail Number - Rejected", iMessageBox.Buttons.OK);
                ctrl.Text = "";
                Profile.AircraftID = "";
            }
        }

        /// <summary>
        /// Returns the cleaned text when every character is a letter or digit. Otherwise it writes
        /// dataVal back into the control and returns it unchanged.
        /// </summary>
        string _ForceAlphaNumeric(iControl ctrl, string dataVal)
        {
            bool agreed = true;
            string text = ctrl.Text.Trim().Replace(" ", "");
            foreach (char ch in text)
            {
                if (!Char.IsLetterOrDigit(ch))
                {
                    agreed = false;
                }
            }
            if (agreed)
            {
                dataVal = text;
            }
            else
            {
                ctrl.Text = dataVal;
            }
            return dataVal;
        }

        /// <summary>
        /// A click on the type row runs the search flow in place of a keyboard; the form re-binds
        /// afterwards to show any changed specs.
        /// </summary>
        private void _OnModifyAircraftType(iControl ctrl, bool isComplete)
        {
            SelectAircraftType(this, Profile);
            _RefreshForm();
        }

        /// <summary>
        /// Alternates between the search form and the results view. A Cancel from either, or a null
        /// result list, returns without changes; OK leaves the loop. Any other results outcome goes
        /// back to the search form with the last search text. Once a type is chosen, its
        /// description is stored, and if a real manufacturer is listed the user can choose to copy
        /// performance specs into the profile.
        /// </summary>
        public static void SelectAircraftType(IForm parentForm, AircraftProfile acp)
        {
            AircraftTypeSearchResultsView srchRslts = null;
            string previousSearch = acp.AircraftDescription.ICAOCode;
            while (true)
            {
                AircraftTypeSearchForm srchForm_INIT = AircraftTypeSearchForm.GetOrCreate(parentForm, previousSearch);
                iDialogResult srchTypeResult = srchForm_INIT.ShowDialog();
                if (srchTypeResult == iDialogResult.Cancel)
                    return;

                previousSearch = srchForm_INIT.SearchText;

                if (srchForm_INIT.SearchResults == null) //error
                    return;
                srchRslts = AircraftTypeSearchResultsView.GetOrCreate(parentForm);
                srchRslts.SearchResults = srchForm_INIT.SearchResults;
                srchTypeResult = srchRslts.ShowDialog();

                if (srchTypeResult == iDialogResult.Cancel)
                {
                    return;
                }
                else if (srchTypeResult == iDialogResult.OK)
                    break;
            }

            FlightPlan.AircraftType.Info selectedResult = srchRslts.SelectedAircraft;
            if (selectedResult != null)
            {
                acp.AircraftDescription = new FlightPlan.AircraftType.Info(srchRslts.SelectedAircraft.ToString());
                if ((srchRslts.SelectedAircraft.Manufacturer != "n/a") && (srchRslts.SelectedAircraft.Manufacturer != ""))
                {
                    iMessageBox.HighlightButtonIndex = 2;
                    iDialogResult result = iMessageBox.ShowModal(null, "Would you like to update performance specs based on this aircraft type?", "Update Performance?", iMessageBox.Buttons.YesNo);
                    if (result == iDialogResult.Yes)
                    {
                        // Helicopter and gyro types also take the type's class and get the
                        // matching map icon name.
                        if (selectedResult.IsHELO)
                        {
                            acp.Class = selectedResult.ClassCategory;
                            acp.MapIcon = "Helicopter";
                        }
                        else if (selectedResult.IsGyro)
                        {
                            acp.Class = selectedResult.ClassCategory;
                            acp.MapIcon = "Gyroplane";
                        }
                        if (selectedResult.OptimumSpeedKt.HasValue)
                        {
                            acp.CruiseSpeedKnots = selectedResult.OptimumSpeedKt.Value;
                        }
                        // The climb rate is cut to 70% and then rounded to the nearest 50. For
                        // example, 1230 fpm becomes 861 and then 850. Math.Round rounds halves to
                        // even, so 875 becomes 900 and 925 also becomes 900.
                        if (selectedResult.MaxClimbRatefpm.HasValue)
                        {
                            // 0.7 factor accounts for temp, weight, etc
                            int perfClimb = (int)(selectedResult.MaxClimbRatefpm * 0.7).Value;
                            perfClimb = (int)(Math.Round(perfClimb / 50.0) * 50);
                            acp.ClimbRateFPM = perfClimb;
                        }
                        if (selectedResult.FuelCapacity.HasValue)
                        {
                            acp.FuelCapacity = selectedResult.FuelCapacity.Value;
                        }
                        // Copied even when the type has no value, unlike the nullable fields
                        // around it.
                        acp.MinRunwayLength = selectedResult.MinRunwayLength;
                        if (selectedResult.AbsoluteCeilingFt.HasValue)
                        {
                            acp.ServiceCeiling = selectedResult.AbsoluteCeilingFt.Value;
                        }
                        // The burn rate is derived from endurance. Range divided by speed gives
                        // hours, and capacity divided by hours gives the rate per hour; for
                        // example, 600 nm at 120 kt is 5 hours, and 50 units of fuel over 5 hours
                        // is 10 per hour.
                        if (selectedResult.MaxRangeNm.HasValue && selectedResult.FuelCapacity.HasValue && selectedResult.OptimumSpeedKt.HasValue)
                        {   // calc burn rate from range, fuel cap and speed
                            double hours = (double)selectedResult.MaxRangeNm.Value / selectedResult.OptimumSpeedKt.Value;
                            double rate = selectedResult.FuelCapacity.Value / hours;
                            acp.FuelBurnRate = rate;
                        }
                        // Runs last, after the cruise and climb values above have been updated.
                        acp.SetDefaultClimbDescendDefaults();
                    }
                }
            }
        }

        private void _OnModifySpecialEquip(iControl ctrl, bool isComplete)
        {
        }

        private void _OnModifySurveilEquip(iControl ctrl, bool isComplete)
        {
        }
        private void _OnModifyWBProfile(iControl ctrl, bool isComplete)
        {
        }


        private void _OnModifyGlideRatio(iControl ctrl, bool isComplete)
        {
            Utilities.TryParse(ctrl.Text.Trim(), 1, ref Profile.GlideRatio);
        }

        /// <summary>
        /// The units label is reset first because the "---" placeholder path leaves the box without
        /// it.
        /// </summary>
        private void _OnModifyGlideSpeed(iControl ctrl, bool isComplete)
        {
            TxtGlideSpeed.DisplayUnits = _speedUnits;
            _OnModifySpeed(ctrl, isComplete, ref Profile.BestGlideSpeedKnots);
        }

        private void _OnModifyBurnRate(iControl ctrl, bool isComplete)
        {
            Utilities.TryParse(ctrl.Text.Trim(), 1, ref Profile.FuelBurnRate);
        }

        private void _OnModifyFuelCapacity(iControl ctrl, bool isComplete)
        {
            Utilities.TryParse(ctrl.Text.Trim(), 1, ref Profile.FuelCapacity);
        }

        private void _OnModifyCruiseSpeed(iControl ctrl, bool isComplete)
        {
            _OnModifySpeed(ctrl, isComplete, ref Profile.CruiseSpeedKnots);
        }
        private void _OnModifyClimbSpd(iControl ctrl, bool isComplete)
        {
            _OnModifySpeed(ctrl, isComplete, ref Profile.ClimbSpeedKnots);
        }
        private void _OnModifyDescentSpd(iControl ctrl, bool isComplete)
        {
            _OnModifySpeed(ctrl, isComplete, ref Profile.DescendSpeedKnots);
        }

        /// <summary>
        /// Speeds are stored in knots and shown as knots × factor, rounded. The text is parsed only
        /// when it differs from that display, which stops unchanged text from drifting through
        /// rounding. With a factor of 1.15, 104 kt shows as 120; typing 120 again changes nothing,
        /// while typing 121 stores 121 / 1.15 = 105.2, which rounds to 105 kt.
        /// </summary>
        private void _OnModifySpeed(iControl ctrl, bool isComplete, ref int speedKnots)
        {
            double conversionFactor = AircraftProfile.GetCruiseSpeedConversionFactor();
            int speed = (int)Math.Round(speedKnots * conversionFactor);
            if (_GetCruiseSpeedText(speed) != ctrl.Text)
            {
                Utilities.TryParse(ctrl.Text.Trim(), ref speed);
                speedKnots = (int)Math.Round(speed / conversionFactor);
                // An emptied glide-speed box goes back to the "---" placeholder.
                if ((ctrl.Text == "") && (ctrl == TxtGlideSpeed))
                {
                    ctrl.Text = "---";
                }
            }
        }

        private void _OnModifyClimbRate(iControl ctrl, bool isComplete)
        {
            Utilities.TryParse(ctrl.Text.Trim(), ref Profile.ClimbRateFPM);
        }

        private void _OnModifyDescentRate(iControl ctrl, bool isComplete)
        {
            Utilities.TryParse(ctrl.Text.Trim(), ref Profile.DescentRateFPM);
        }

        private void _OnModifyClimbBurn(iControl ctrl, bool isComplete)
        {
            Utilities.TryParse(ctrl.Text.Trim(), ref Profile.ClimbBurnRate);
        }

        private void _OnModifyDescentBurn(iControl ctrl, bool isComplete)
        {
            Utilities.TryParse(ctrl.Text.Trim(), ref Profile.DescentBurnRate);
        }
        #endregion
        #region Overrides and Inherited Events ==========================================================================
        /// <summary>
        /// Registers this form as the active editor and binds every field before the base class
        /// shows the form.
        /// </summary>
        protected override bool _OnShowing()
        {
            ActiveInstance = this;
            this.BindFormData();
            return base._OnShowing();
        }

        /// <summary>
        /// Clears ActiveInstance only if it still points here, so disposing an older form cannot
        /// clear a newer one.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (ActiveInstance == this)
            {
                ActiveInstance = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// After the first refresh, a profile with a tail ID shorter than 2 characters is sent to
        /// the ID prompt when more than one profile exists. Otherwise, when requested, the
        /// weight-and-balance editor opens. Both are queued with ExecuteOnNextTick rather than run
        /// inside _OnShown.
        /// </summary>
        protected override void _OnShown()
        {
            base._OnShown();
            _RefreshForm();
            if (TxtAircraftID.Text.Length < 2 && AircraftProfile.ProfilesCount > 1)
            {
                Platform.Instance.ExecuteOnNextTick(() => {
                    _ForceUserToEnterAircraftID(false);
                });
            }
            else if(AutoAddWBProfile)
            {
                Platform.Instance.ExecuteOnNextTick(() => {
                    _EditWBProfile();
                });
            }
        }

        /// <summary>
        /// Every paint re-binds the whole form from the profile, so text placed directly in a box
        /// without updating the profile is overwritten at the next paint.
        /// </summary>
        protected override void _OnWindowsPainting()
        {
            _RefreshForm();
            base._OnWindowsPainting();
        }
        #endregion Overrides
        #region Data Display Mgmt ======================================================================================
        /// <summary>
        /// Rebinds all fields from the profile, then redraws both panels and the form.
        /// </summary>
        protected void _RefreshForm()
        {
            BindFormData();
            DrawnPanel.Draw("_DrawForm");
            MainScrollPanel.Draw("_DrawForm");
            Refresh();
        }

        /// <summary>
        /// Taken at construction, after a save that keeps the form open, and after a profile switch
        /// or deletion; later edits are measured against it.
        /// </summary>
        private void _SetOriginalProfileData()
        {
            _originalProfileName = Profile.Name;
            _originalProfileData = _GetProfileData();
        }

        /// <summary>
        /// The profile's serialized text; it serves both as the revert snapshot and as the value
        /// compared to detect edits.
        /// </summary>
        private string _GetProfileData()
        {
            var sw = new StringWriter();
            Profile.Serialize(sw);
            return sw.ToString();
        }

        /// <summary>
        /// The profile counts as changed when there is no snapshot or the fresh serialization
        /// differs from it. That drives the Revert enablement, the Abort or Revert caption, Save
        /// versus Close, and the Options enablement. Every box is then rewritten from the profile.
        /// </summary>
        protected override void OnBindFormData()
        {
            base.OnBindFormData();
            bool isProfileChanged = false;
            var curData = _GetProfileData();
            if (_originalProfileData == null || curData != _originalProfileData)
            {
                isProfileChanged = true;
            }
            BtnCancel.Enabled = isProfileChanged;
            BtnCancel.Text = (_originalProfileData != null) ? "<< Revert" : "Abort";
            BtnSaveClose.Text = isProfileChanged ? "Save" : "Close";
            BtnOptions.Enabled = _originalProfileData != null;   // no options before
            TxtAircraftID.Text = Profile.AircraftID;
            TxtAlias.Text = string.IsNullOrEmpty(Profile.Alias) ? "<optional>" : Profile.Alias;
            TxtColor.Text = Profile.AircraftColor;
            TxtAircraftType.Text = Profile.AircraftDescription.DisplayName;
            TxtClass.Text = AircraftProfile.AircraftClassNames[(byte)Profile.Class];
            _BindAircraftColor();
            _BindSpecialEquipment();
            _BindSurveilEquipment();

            // Centers the airplane layer's current icon inside the icon box. For example, a 48
            // pixel icon in the 68 pixel box is offset (68 − 48) / 2 = 10 pixels on each axis.
            AlphaBitmap icon = lorriRo.MapLayers.AirplaneLayer.Icon;
            int xOffset = (TxtMapIcon.Width - icon.Width) / 2;
            int yOffset = (TxtMapIcon.Height - icon.Height) / 2;
            Point loc = TxtMapIcon.Location;
            loc.X += xOffset;
            loc.Y += yOffset;
            PicMapIcon.Location = loc;
            PicMapIcon.AlphaBitmap = icon;

            // Each stored knots value is converted to the display unit and rounded before
            // formatting.
            int showingVal = (int)Math.Round(Profile.CruiseSpeedKnots * AircraftProfile.GetCruiseSpeedConversionFactor());
            TxtEstSpeed.Text = _GetCruiseSpeedText(showingVal);
            TxtGlideRatio.Text = Profile.GlideRatio.ToString("#.0");
            showingVal = (int)Math.Round(Profile.BestGlideSpeedKnots * AircraftProfile.GetCruiseSpeedConversionFactor());
            // A glide speed of zero or less shows the placeholder instead of a number.
            TxtGlideSpeed.Text = (Profile.BestGlideSpeedKnots <= 0)
                ? "---"
                : _GetCruiseSpeedText(showingVal);

            TxtClimbRate.Text = Profile.ClimbRateFPM.ToString();
            TxtDescentRate.Text = Profile.DescentRateFPM.ToString();

            showingVal = (int)Math.Round(Profile.ClimbSpeedKnots * AircraftProfile.GetCruiseSpeedConversionFactor());
            TxtClimbSpeed.Text = _GetCruiseSpeedText(showingVal);
            showingVal = (int)Math.Round(Profile.DescendSpeedKnots * AircraftProfile.GetCruiseSpeedConversionFactor());
            TxtDescentSpeed.Text = _GetCruiseSpeedText(showingVal);

            TxtClimbBurn.Text = Profile.ClimbBurnRate.ToString();
            TxtDescentBurn.Text = Profile.DescentBurnRate.ToString();

            TxtEstFuelBurn.Text = Profile.FuelBurnRate.ToString("#.0");
            TxtFuelCapacity.Text = Profile.FuelCapacity.ToString("#.0");
            TxtFuelType.Text = AircraftProfile.FuelOptionDisplayName(Profile.FuelType);
            TxtMinRunwayLength.Text = Profile.MinRunwayLength.ToString();
            TxtSelfServiceOK.Text = Profile.IsSelfServiceOK ? "Yes" : "No";
            TxtServiceCeiling.Text = Profile.ServiceCeiling.ToString();

            TxtRunwayTypes.Text = Profile.RunwayTypes;
            TxtWakeTurbulence.Text = Profile.WakeTurbulence;
            TxtWBProfile.Text = WBProfile.GetSummary(Profile.WBProfile);
        }

        /// <summary>
        /// The "#0" format gives a plain integer that always has at least one digit, so 0 shows as
        /// "0".
        /// </summary>
        string _GetCruiseSpeedText(int speedUnits)
        {
            // prepare display text
            return speedUnits.ToString("#0");
        }
        #endregion Data Display
        #region Data Field Definitions ===================================================================================
        /// <summary>
        /// These static fonts and brushes are shared by every instance and applied by _AddDataLine
        /// according to whether a row is enabled and whether night mode is on.
        /// </summary>
        static iFont s_LabelFont = iFonts.Tahoma14;
        static iFont s_ValueFont = iFonts.Tahoma14Bold;
        static iFont s_ValueFont_Disabled = iFonts.Tahoma14;
        static iBrush s_EnabledBrush = iBrush.Create(new iColor(iColors.White, iColors.Gray_Darkest));
        static iBrush s_EnabledFocusedBrush = iBrush.Create(new iColor(iColors.Yellow_VeryPale, iColors.Black));
        static iBrush s_DisabledNightBrush = iBrush.Create(iColors.Gray_Darker2);

        static Dictionary<string, AlphaBitmap> s_Icons = new Dictionary<string, AlphaBitmap>();

        #endregion Data Definitions
    }
}
