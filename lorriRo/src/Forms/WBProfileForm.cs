/*
 * Shows one weight-and-balance profile in one of three layouts, picked in the constructor. With no
 * aircraft it is a read-only record. With editTemplate it is a template editor for empty weight,
 * stations and CG limits. Otherwise it is a contents editor for per-slot station weights.
 * OnConstruct builds every control in one top-to-bottom pass, handing a running y position by ref
 * through the _Add helpers, and keeps the result controls of each axis in a ControlSet. Small
 * edits call _BindResultsAndRefreshForm, which recomputes Profile.Results and rewrites the
 * content, results, graph and calculation boxes. Edits that change the layout close the form and
 * reopen it on the next tick with the original serialized state and scroll position. That
 * serialized state is also compared with the current one to retitle the bottom buttons, and the
 * nested _PresetsSelector replaces an aircraft's profile from presets or from another aircraft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.IO;

using lorriRo.Application;
using lorriRo.Controls;
using lorriRo.Forms;

namespace lorriRo.Forms {
    // ==================================================
    // WB Profile Form
    // ==================================================

    internal class WBProfileForm : iForm, IVerticalProfileView {

        /// <summary>
        /// Set in _OnShowing and cleared in Dispose only while it still points at this instance, so
        /// disposing an older form cannot clear a newer form that has already taken the slot.
        /// </summary>
        public static WBProfileForm ActiveInstance { get; private set; }

        /// <summary>
        /// In template and contents modes this is the aircraft's own WBProfile object, so every
        /// edit changes it in place. In record mode it is the record handed to ViewRecord.
        /// </summary>
        public readonly WBProfile Profile;

        /// <summary>
        /// Passed to every fuel-unit conversion so that fuel weights use the weight per unit for
        /// the aircraft's fuel type. It is false in record mode because there is no aircraft to
        /// ask.
        /// </summary>
        private readonly bool _isJetA;

        /// <summary>
        /// The three bottom buttons. Their texts depend on the mode and are retitled by
        /// _UpdateRevertButton_Enabled. Because clicks are dispatched by text, changing a text also
        /// changes what the button does.
        /// </summary>
        private iButton BtnRight;
        private iButton BtnCenter;
        private iButton BtnLeft;

        /// <summary>
        /// These boxes are created only in template and record modes. OnBindFormData rewrites them
        /// in template mode only.
        /// </summary>
        private iTextBox _TxtEmptyWeight;
        private iTextBox _TxtEmptyCG;

        /// <summary>
        /// Taken from the editTemplate argument. Together with IsRecordMode and IsContentMode it
        /// selects the headers, sections and bottom buttons the constructor builds. ViewRecord
        /// passes false, so it stays off for records.
        /// </summary>
        private bool IsTemplateMode;

        /// <summary>
        /// Groups the result controls of one axis: the status box, the TOW/ZFW boxes with their
        /// labels, the graph and the calculation table rows. This lets _BindResults and
        /// _UpdateCalcTable serve either axis. IsLateral makes them read ArmSide and the lateral
        /// safety checks instead of Arm and the longitudinal ones.
        /// </summary>
        private class ControlSet {
            public bool IsLateral;
            public iTextBox TowResult;
            public iLabel TowResultTxt;
            public iTextBox ZfwResult;
            public iLabel ZfwResultTxt;
            public iTextBox ResultStatusBox;
            public iPictureBox GraphBox;
            public List<BoxSet4> TableBoxSets = new List<BoxSet4>();
        }

        /// <summary>
        /// A content weight box and the '+max' box to its right. _UpdateContentBoxes writes the
        /// weight text into Box1 and the suggested adjustment into Box2.
        /// </summary>
        private class BoxPair {
            public iTextBox Box1, Box2;
            public BoxPair(iTextBox b1, iTextBox b2) { Box1 = b1; Box2 = b2; }
        }

        /// <summary>
        /// One calculations-table row: name, weight, CG and moment boxes. IsUnusedFuel marks the
        /// row for a fuel tank's non-usable weight. _UpdateCalcTable passes it to GetContentsWeight
        /// and labels that row "(Non-usable)" instead of "(Usable)".
        /// </summary>
        private class BoxSet4 {
            public iTextBox Box1, Box2, Box3, Box4;
            public bool IsUnusedFuel;
            public BoxSet4(iTextBox b1, iTextBox b2, iTextBox b3, iTextBox b4, bool isUnusedFuel)
                { Box1 = b1; Box2 = b2; Box3 = b3; Box4 = b4; IsUnusedFuel = isUnusedFuel; }

        }

        /// <summary>
        /// Ties a content box to one slot of a station. A station with quantity above one gets one
        /// box per slot, numbered 0, 1, 2... in EnumerateContent order, and GetContent(Index)
        /// fetches that slot again whenever the box is refreshed or clicked.
        /// </summary>
        private class ContentItem {
            public readonly WBProfile.Station Station;
            public readonly int Index;
            public ContentItem(WBProfile.Station station, int index) {
                Station = station;
                Index = index;
            }
        }

        /// <summary>
        /// Width thresholds: below 550 the form uses short titles and stacks text onto more lines.
        /// At 760 or more, station text stays on one line and the initial panel is sized for 10
        /// rows instead of 15.
        /// </summary>
        private bool _isNarrow = (Constants.Width < 550);
        private bool _isWideMode = (Constants.Width >= 760);

        /// <summary>
        /// _ctrlSet holds the longitudinal results. _s_ctrlSet holds the lateral ones and is only
        /// filled and bound for helicopter profiles.
        /// </summary>
        ControlSet _ctrlSet = new ControlSet() { IsLateral = false };
        ControlSet _s_ctrlSet = new ControlSet() { IsLateral = true };

        /// <summary>
        /// ContentBoxPairs drives the text updates. ContentBoxes keeps both boxes of every pair in
        /// a flat list so QuickRefresh can redraw just those controls.
        /// </summary>
        List<BoxPair> ContentBoxPairs = new List<BoxPair>();
        List<iTextBox> ContentBoxes = new List<iTextBox>();
        List<iControl> _bottomButtons = new List<iControl>();
        List<iControl> _buttons = new List<iControl>();
        /// <summary>
        /// Stations chosen so far in a re-order session, in the order chosen. The list survives
        /// each re-show of the popup and is cleared when a new session starts from the button or
        /// when the order is applied.
        /// </summary>
        List<WBProfile.Station> _orderedStations = new List<WBProfile.Station>();

        /// <summary>
        /// Header and data-line labels collected during layout, then linked with
        /// SetFontDependencies once the results sections exist.
        /// </summary>
        List<iControl> _linkedLabels = new List<iControl>();

        /// <summary>
        /// Row heights scale with the font size factor. For example, factor 1.25 gives a 48 px data
        /// row (Math.Round of 47.5) and a 38 px header row (Math.Round of 37.5).
        /// </summary>
        int _rowHeight = (int)Math.Round(38f * iFonts.FontSizeFactor);
        int _rowSpace = 10;
        int _rowHeightHdr = (int)Math.Round(30f * iFonts.FontSizeFactor);
        int _xMargin = Constants.IsCompactLayout ? 10 : 12;

        iButton _btnEditTemplate;

        /// <summary>
        /// Where the last re-order popup opened, so the popup can reappear in the same place after
        /// each pick.
        /// </summary>
        private Point _orderStationsLoc;
        private int _rowSpaceHdr;
        private iPanel _panel;
        /// <summary>
        /// Every box made by _AddDataBox or _AddDataLine is chained to the one before it through
        /// NextTextBox, so moving to the next field follows creation order, top to bottom.
        /// </summary>
        private iTextBox _firstTextBox;
        private iTextBox _prevTextBox;
        private iLabel _labelAdded;
        /// <summary>
        /// The most recently placed control. Layout steps continue from its Bottom, and the panel
        /// height is set from it once construction is complete.
        /// </summary>
        private iControl _lastDataLine;
        /// <summary>
        /// The box focused by the last field click. _ChangeFocusBox clears it before focusing
        /// another, so only one box shows the focused style at a time.
        /// </summary>
        private iTextBox _lastFocusTextBox;

        /// <summary>
        /// Shared across all instances: the editable, focused and night-disabled box brushes, and
        /// the label and value fonts. Disabled boxes use the lighter value font.
        /// </summary>
        private static iBrush s_EnabledBrush = iBrush.Create(new iColor(iColors.White, iColors.Gray_Darkest));
        private static iBrush s_EnabledFocusedBrush = iBrush.Create(new iColor(iColors.Yellow_VeryPale, iColors.Black));
        private static iBrush s_DisabledNightBrush = iBrush.Create(iColors.Gray_Darker2);
        private static iFont s_LabelFont = iFonts.Tahoma14Bold;
        private static iFont s_ValueFont = iFonts.Tahoma14Bold;
        private static iFont s_MaxAdjFont = iFonts.Tahoma12Bold;
        private static iFont s_ValueFont_Disabled = iFonts.Tahoma14;

        /// <summary>
        /// These units live as statics on WBProfile, so reading or writing them here changes state
        /// shared with other code. The constructor rewrites the distance unit every time a form is
        /// built.
        /// </summary>
        private string _weightUnits {
            get { return WBProfile.WeightUnits; }
            set { WBProfile.WeightUnits = value; }
        }

        private string _distUnits {
            get { return WBProfile.DistUnits; }
            set { WBProfile.DistUnits = value; }
        }

        // ============================================================================
        // Constructors and Initializers:
        // ============================================================================

        public WBProfileForm(IForm owner, AircraftProfile aircraft, WBProfile wBProfile, bool editTemplate, string recordDescription, string savedState, int restoreScrollPosition = 0) 
            : base(owner, false) {

            // if we have an aircraft, this is NOT record mode
            Aircraft = aircraft;
            // With no aircraft (record mode) there is no fuel type, so fuel conversions use the
            // non-Jet-A weight.
            _isJetA = Aircraft != null ? (Aircraft.FuelType == AircraftProfile.FuelTypeOption.JetA) : false;
            // The mode flags are readonly for the form's life. Moving between modes always goes
            // through a new form, for example through the Edit Template button or _ReOpenThisForm.
            IsRecordMode = (aircraft == null);
            IsContentMode = !IsRecordMode && !editTemplate;
            IsTemplateMode = editTemplate;
            Profile = wBProfile;
            // Limits are processed before any limit or result control is built from the profile.
            Profile.ProcessLimits();

            RecordDescription = recordDescription;
            // When _ReOpenThisForm rebuilds the form it passes in the first form's saved state.
            // Revert and change detection therefore compare against the state at the first open,
            // not at the latest reopen.
            _originalProfileData = savedState ?? _GetProfileData();

            OnConstruct();

            // Option to restore a scrolling position
            if (restoreScrollPosition > 0) {
                // Runs on the next tick, after construction returns and the dialog has begun
                // showing, so the scroll offset is applied to a panel that is already laid out.
                Platform.Instance.ExecuteOnNextTick(() => {
                    MainScrollPanel.ScrollY = restoreScrollPosition;
                });
            }
        }

        /// <summary>
        /// Call to let user pick an aircraft presets,
        /// or to Clone from existing wb profile.
        /// </summary>
        public static void CreateProfile(IForm parent, AircraftProfile aircraft, Action callback) {
            // A preset or clone choice replaces the aircraft's profile. The preset path then opens
            // the aircraft profile editor with auto-create on and calls the callback. With no
            // parent form, the clone path calls only the callback.
            _PresetsSelector.ShowUserPresetOptions(aircraft, null, () => {
                AircraftProfileForm.EditAircraftProfile(parent, autoCreateWBProfile: true);
                callback?.Invoke();
            });
        }

        /// <summary>
        /// Class just to define inline method to open
        /// the presets selector.
        /// </summary>
        private class _PresetsSelector {
            /// <summary>
            /// An instance is created per menu only to capture these three values for the menu-item
            /// handlers. A null ParentForm means the menu was opened outside this form, so handlers
            /// cannot reopen it.
            /// </summary>
            public readonly AircraftProfile Aircraft;
            public readonly WBProfileForm ParentForm;
            public readonly Action CallbackOnSet;
            
            private _PresetsSelector(AircraftProfile acp, WBProfileForm wbpForm, Action callback = null) {
                Aircraft = acp;
                ParentForm = wbpForm;
                CallbackOnSet = callback;
            }

            public static void ShowUserPresetOptions(AircraftProfile acp, WBProfileForm wbpForm, Action callback = null) {
                var menu = new PopupMenu(
                    headerText:"Select Wt/Bal Preset", 
                    Coordinate.Null, 
                    Platform.Instance.MousePosition);
                // Fills the popup with the source choices, then shows it at the mouse position.
                AddMenuOptions(menu, acp, wbpForm, callback);
                menu.Show();
            }

            /// <summary>
            /// Also called from the Copy From menu, where this form is passed as wbpForm so a
            /// successful choice reopens it.
            /// </summary>
            public static void AddMenuOptions(PopupMenu menu, AircraftProfile acp, WBProfileForm wbpForm, Action callback = null) {
                var self = new _PresetsSelector(acp, wbpForm, callback);
                // Helicopter profiles get only the helicopter database. Others get the airplane
                // database and the generic seat presets. Both get the clone option when more than
                // one aircraft profile exists.
                if (self._IsHeloMode) {
                    menu.AddItem("Helicopter Database", null, (coord, pt, tag) => {
                        self._ShowDatabaseOptions_HELO(acp, wbpForm, callback);
                    });
                    menu.HighlightLastItem();

                } else {
                    menu.AddItem("Aircraft Database", null, (coord, pt, tag) => {
                        self._ShowDatabaseOptions(acp, wbpForm, callback);
                    });
                    menu.AddItem("Generic Airplanes", null, (coord, pt, tag) => {
                        self._ShowGenericPresetOptions(acp, wbpForm, callback);
                    });
                }

                if (AircraftProfile.HasMoreThanOneProfile()) {
                    menu.AddItem("Another Aircraft Profile", null, (coord, pt, tag) => { 
                        self._SelectOption_CloneFromACP(coord, pt, callback);
                    });
                }
            }

            /// <summary>
            /// An existing profile's own helicopter flag wins over the aircraft's flag. The
            /// aircraft flag is used only when no profile exists yet.
            /// </summary>
            private bool _IsHeloMode => (Aircraft.WBProfile != null) ?
                Aircraft.WBProfile.IsHelo :     // Pick based on template's setting, even if not same as 'Aircraft.isHelo' icon
                Aircraft.IsHelo;                // but if this is a new template, base it on the aircraft's 'ui' icon setting (isHelo)

            private void _ShowGenericPresetOptions(AircraftProfile acp, WBProfileForm wbpForm, Action callback = null) {
                var menu = new PopupMenu(
                    headerText: "Select Wt/Bal Preset", 
                    Coordinate.Null, 
                    Platform.Instance.MousePosition);
                // The tag carries the seat count as its first character. _SelectPreset sees the
                // "=GS_" suffix and computes name[0] - '0', so "3=GS_" becomes 3. That only works
                // for single digits, which covers 1 to 5.
                menu.AddItem("Generic, 1 Seater", null, "1=GS_", _SelectPreset);
                menu.AddItem("Generic, 2 Seater", null, "2=GS_", _SelectPreset);
                menu.AddItem("Generic, 3 Seater", null, "3=GS_", _SelectPreset);
                menu.AddItem("Generic, 4 Seater", null, "4=GS_", _SelectPreset);
                menu.AddItem("Generic, 5 Seater", null, "5=GS_", _SelectPreset);
                menu.Show();
            }

            private void _ShowDatabaseOptions_HELO(AircraftProfile acp, WBProfileForm wbpForm, Action callback = null) {
                var menu = new PopupMenu(
                    headerText: "Select Wt/Bal Preset", 
                    Coordinate.Null, 
                    Platform.Instance.MousePosition);
                menu.AddItem("R-22 Beta II (Robinson)", null, "R22", _SelectPreset);
                menu.AddItem("R-44 II (Robinson)", null, "R44", _SelectPreset);
                menu.Show();
            }

            private void _ShowDatabaseOptions(AircraftProfile acp, WBProfileForm wbpForm, Action callback = null) {
                var menu = new PopupMenu(
                    headerText: "Select Wt/Bal Preset", 
                    Coordinate.Null, 
                    Platform.Instance.MousePosition);
                menu.AddItem("C-172S (Cessna)", null, "C172S", _SelectPreset);
                menu.AddItem("PA28-161 (Piper)", null, "PA28-161", _SelectPreset);
                menu.AddItem("C-152 (Cessna)", null, "C152", _SelectPreset);
                menu.AddItem("C-150 (Cessna)", null, "C150", _SelectPreset);
                menu.AddItem("C-182R (Cessna)", null, "C182R", _SelectPreset);
                menu.AddItem("J3-C65 (Piper Cub)", null, "J3-C65", _SelectPreset);
                menu.AddItem("F33A (Beech Bonanza)", null, "BB-F33A", _SelectPreset);
                menu.AddItem("M20F (Mooney)", null, "M20F", _SelectPreset);
                menu.AddItem("PA22-150 (Piper)", null, "PA22-150", _SelectPreset);
                menu.Show();
            }

            /// <summary>
            /// Every menu in this selector ends here with the tag string as the preset name.
            /// Nothing changes unless the disclaimer is accepted.
            /// </summary>
            private void _SelectPreset(Coordinate coord, Point point, string name) {
                // require user confirm data is ok
                iMessageBox.HighlightButtonIndex = 2;
                var buttons = iMessageBox.Buttons.YesNo;
                var rslt = iMessageBox.ShowModal(null, 
                    "DISCLAIMER: These Weight/Balance Presets are likely to be INACCURATE, " + 
                    "and may not match your aircraft at all.  They are provided to you only " +
                    "for convenience of giving you a baseline to edit.\n\nYOU ARE RESPONSIBLE " +
                    "for ensuring that the Weight/Balance specifications on the form match those of your" +
                    " Aircraft.\n\nTap 'ACCEPT' to agree to this responsibility and liability.",
                    "Disclaimer - Presets Inaccurate",
                    buttons, "ACCEPT LIABILITY", "CANCEL");

                if (rslt == iDialogResult.Yes) {
                    if (_IsHeloMode) {
                        Aircraft.WBProfile = WBProfile.Presets_Helo.CreateNamedPreset(
                            Aircraft, name);
                    } else {
                        // For airplanes the named preset is built first. For the generic tags it
                        // is then replaced by a generic preset with the decoded seat count.
                        Aircraft.WBProfile = WBProfile.Presets.CreateNamedPreset(
                            Aircraft, name);

                        // If user specified generic seats, set the extra seats
                        if (!_IsHeloMode) {
                            if (name.EndsWith("=GS_")) {
                                var gsSeats = name[0] - '0';
                                Aircraft.WBProfile = WBProfile.Presets.CreateGenericPreset(Aircraft, gsSeats);
                            }
                        }
                    }
                    // Limits are processed and results computed on the new profile before anything
                    // is reopened, so the first draw already shows results.
                    Aircraft.WBProfile.ProcessLimits();
                    Aircraft.WBProfile.UpdateResults();

                    // Unlike the clone path, the preset path both reopens the parent form when
                    // there is one and also calls the callback.
                    if (ParentForm != null) {
                        ParentForm._ReOpenThisForm();
                    }
                    CallbackOnSet?.Invoke();
                }
            }

            /// <summary>
            /// Each candidate must have a non-empty name, differ from this aircraft's name and
            /// already have a WB profile. Each item's tag is a (name, callback) tuple, unpacked in
            /// _SelectCloneSource.
            /// </summary>
            private void _SelectOption_CloneFromACP(Coordinate coord, Point point, Action callback) {
                var acp = this.Aircraft;
                if (acp == null)
                    return;

                // Let user pick from other aircraft profiles
                var popupMenu = new PopupMenu(
                    "Select Aircraft to Clone From", 
                    Coordinate.Null, 
                    point, 
                    ParentForm);
                
                var names = AircraftProfile.GetAllProfileNames();
                foreach (var name in names) {
                    if (!string.IsNullOrEmpty(name) && 
                        name != acp.Name &&
                        AircraftProfile.GetByName(name).WBProfile != null) {
                        popupMenu.AddItem(name, 
                            popupMenu.RadioImage(false),
                            (name, callback),
                            _SelectCloneSource);
                    }
                }
                // If nothing qualifies, a message box replaces the empty popup.
                if (popupMenu.MenuItemsCount == 0) {
                    iMessageBox.ShowModal(ParentForm,
                        "No other aircrafts defined on this device have a " +
                        "Wt/Balance profile to copy.   You will need to " + 
                        "create your template by another method.",
                        "No Aircrafts Have Wt/Balance Profile");
                    return;
                }
                popupMenu.Show();
            }

            private void _SelectCloneSource(Coordinate coord, Point mouseLoc, (string, Action) args) {

                // make sure target still viable
                var (cloneName, cb) = args;
                // The source is looked up again by name when chosen. A profile that has
                // disappeared since the menu was built is logged and the choice is ignored.
                var srcAircraft = AircraftProfile.GetByName(cloneName);
                if (srcAircraft == null) {
                    Log.Error($"WBProfileForm.SelectCloneSource() - not found: {cloneName}");
                    return;
                }

                iMessageBox.HighlightButtonIndex = 2;
                var buttons = iMessageBox.Buttons.YesNo;
                var rslt = iMessageBox.ShowModal(ParentForm,
                    $"Are you sure you want to replace the current aircraft ('{Aircraft.Name}') " +
                    $"Weight/Balance profile with the profile from aircraft '{cloneName}'?",
                    "Confirm Clone Weight/Balance",
                    buttons);

                if (rslt == iDialogResult.Yes) {
                    // The copy goes through a serialize/deserialize round trip, so the target gets
                    // its own objects and later edits do not affect the source aircraft.
                    _CloneProfile(srcAircraft.WBProfile, Aircraft);

                    // Exactly one of reopening or the callback happens here, unlike the preset
                    // path.
                    if (ParentForm != null) {
                        ParentForm._ReOpenThisForm();
                    } else {
                        cb?.Invoke();
                    }
                }
            }

        }   // _PresetSelector


        /// <summary>
        /// Call to switch into Template-editing mode for
        /// the specified aircraft.
        /// </summary>
        public static void EditProfile(IForm parent, AircraftProfile aircraft, bool editTemplate, string savedState = null, int restoreScrollPosition = 0) {
            // in case called while a NOTAM detail modal form shown
            if (parent == null && CurrentModalForm != null) {
                parent = CurrentModalForm;
            }

            // If user selects 'Wt/Bal' from aircraft profiles with no template...
            if (!editTemplate) {
                // Contents mode with no profile only offers to create one, and no form opens. In
                // template mode a missing profile is logged as a coding error and the preset menu
                // opens. Its callback calls EditProfile again once a preset has set the profile.
                if (aircraft.WBProfile == null) {
                    
                    _PromptUserToCreateWBProfile(parent, aircraft, null);
                    return;
                }
            } else {
                if (aircraft.WBProfile == null) {
                    Log.CodingError("WBProfileForm.EditProfile() - called with Null WBProfile Template Mode!  Call 'CreateProfile()' instead.");
                    _PresetsSelector.ShowUserPresetOptions(aircraft, null, 
                        () => { EditProfile(parent, aircraft, editTemplate, savedState); });
                    return;
                }
            }

            // Built with the aircraft's current profile object, so template and contents edits act
            // on it directly.
            var form = new WBProfileForm(parent, aircraft, aircraft.WBProfile, editTemplate, null, savedState, restoreScrollPosition);
            form.ShowDialog();
        }

        /// <summary>
        /// From EditProfile the callback is null, so accepting only starts CreateProfile's preset
        /// flow.
        /// </summary>
        private static void _PromptUserToCreateWBProfile(IForm parent, AircraftProfile aircraft, Action callback) {
            // If user selects 'Wt/Bal' from aircraft profiles with no template...
            iMessageBox.HighlightButtonIndex = 2;
            var buttons = iMessageBox.Buttons.YesNo;
            var rslt = iMessageBox.ShowModal(
                parent,
                "You do not yet have a Weight/Balance template created for your current Aircraft.  " + 
                    "Would you like to create one now?",
                "Create Weight/Balance Template?",
                buttons,
                "CREATE", "CANCEL");
            if (rslt == iDialogResult.Yes) {
                CreateProfile(parent, aircraft, callback);
            }
        }


        /// <summary>
        /// Show a weight/balance form in Record mode.
        /// </summary>
        public static void ViewRecord(IForm parent, WBProfile record, string description) {
            // in case called while a NOTAM detail modal form shown
            if (parent == null && CurrentModalForm != null) {
                parent = CurrentModalForm;
            }

            // A null aircraft puts the form in record mode. A null saved state makes the
            // constructor serialize the record itself as the baseline.
            var form = new WBProfileForm(parent, null, record, false, description, null);
            form.ShowDialog();
        }

        private bool _isHelo;

        /// <summary>
        /// Builds the whole layout in one pass: title and mode colour, the optional Edit Template
        /// button, the scroll panel, the record label, empty weight/CG, station rows with content
        /// boxes, the result sections, then the bottom buttons. From the record label onward, y is
        /// a position inside _panel.
        /// </summary>
        private void OnConstruct() {
            SetFullSizeFrame();

            // suppress 'X' button, because editing occurs inline
            // and is done on 'closing'
            if (Aircraft != null) {
                // Only record mode keeps the title-bar close button. The other modes close through
                // the bottom buttons, whose handler validates and, in contents mode, saves.
                _noTitleBarCloseButton = true;
            }

            _isHelo = Profile != null && Profile.IsHelo;

            // Without an aircraft, the display name comes from the profile's stored AircraftName
            // split into parts on '.'.
            var tailNumber = Aircraft != null 
                ? Aircraft.DisplayName 
                : AircraftProfile.GetDisplayName(Profile.AircraftName.Split('.'));

            // On narrow screens the label is always the short form, even for helicopters.
            var labelText = _isNarrow ? "Wt/Bal" : _isHelo ? "HELO Wt/Bal" : "Weight/Balance";

            if (IsRecordMode) {
                TitleBarBackground = iBrushes.Green_Dark;
                TitlebarText = $"{labelText} HISTORY: \"{tailNumber}\"";
            } else if (IsTemplateMode) {
                TitleBarBackground = iBrushes.Red_Darker;
                TitlebarText = $"{labelText} TEMPLATE: \"{tailNumber}\"";
            } else {
                TitleBarBackground = iBrushes.Black;

                TitlebarText = _isNarrow ?
                    $"{labelText}: \"{tailNumber}\"" :
                    $"{labelText} CONTENTS: \"{tailNumber}\"";
            }

            // add [Template] button...
            if (IsContentMode) {
                // not narrow scrn, label button 'Edit Template'
                var btnWidth = _isNarrow ? 150 : 180;
                var btnLabel = _isNarrow ? "Edit Templ." : "Edit Template";
                // The button is right-aligned in the title bar. Clicking it closes this form
                // before opening the aircraft profile editor.
                var btn = AddButton(btnLabel, Width - btnWidth - 4, _titleBar.Top + 2,
                    btnWidth, (ctrl, pt) => {
                        Close();
                        AircraftProfileForm.EditAircraftProfile(Owner, autoCreateWBProfile: true);
                    });
                btn.Height = TitlebarHeight - 4;
                _btnEditTemplate = btn;
            }

            var x = 2;
            var y = _titleBar.Bottom + 2;           // y for the form (below titlebar)
            var fullsize = true;
            // The scroll panel keeps 2 px on each side. Its height leaves 25 px plus one standard
            // button height below it for the bottom button row.
            MainScrollPanel = new ScrollablePanel(this,
                x, y,
                Width - (2 * x), Height - y - 25 - iButton.StandardHeight, //25 for a little bottom spacing
                fullsize);

            if (CurrentState.IsNightMode) {
                MainScrollPanel.BackColor = iColors.Gray_Darker3;
            }

            // multiple columns in wide mode, or DISABLED values on small screen
            var cols = 15;
            // Starting panel height only: 15 rows, or 10 in wide mode, of row height plus spacing
            // plus 10. For example (38 + 10) × 15 + 10 = 730. It is replaced once all controls
            // exist.
            if (_isWideMode) {
                cols -= 5;
            }

            var height = (_rowHeight + _rowSpace) * cols + 10;
            _panel = MainScrollPanel.AddControl(new iPanel(new Rectangle(0, 0, MainScrollPanel.Width, height)));

            // 
            // Set Units Name Strings (based on the specified unit formats set for this preset)
            // 
            if (CurrentState.Settings.DistanceDisplayMode == Distance.DisplayModeEnum.Kilometers) {
                // Only the distance unit is set here. The weight unit is left as WBProfile already
                // holds it.
                _distUnits = "cm";
            } else {
                _distUnits = "in";
            }

            y = 2;

            if (IsRecordMode) {
                var label = _panel.AddControl(new iLabel(
                    "Record: " + RecordDescription,
                    new Rectangle(x, y, _panel.Width - 15, 60),
                    5, iFonts.Tahoma16Bold, null, iColors.Black));
                y = label.Bottom + 12;
            }

            // Empty Weight, Empty CG
            if (IsTemplateMode || IsRecordMode) {
                // A column-1 header leaves y unchanged and a column-2 header advances it, so the
                // two headers share a row. The two boxes below work the same way.
                _AddColumnHeader("Empty Weight", ref y, 1, 1);
                _AddColumnHeader("Empty CG", ref y, 2, 1);

                // The text carries the unit suffix, while _OnModifyEmptyWeight expects a plain
                // integer when an edit completes.
                _TxtEmptyWeight = _AddDataBox(
                    "Empty Weight",
                    $"{Profile.BasicEmptyAircraft.MainContent.Weight} {_weightUnits}",
                    _OnModifyEmptyWeight, // modifyHandler
                    ref y, true, false,   // isNumeric, isDecimal,
                    1, 1,                 // col, width
                    editEnabled: !IsRecordMode);

                // For helicopter profiles this box shows Arm only. Otherwise it shows Arm and
                // ArmSide separated by a slash. In template mode OnBindFormData later rewrites it
                // to Arm only.
                if (_isHelo) {
                    _TxtEmptyCG = _AddDataBox("Empty CG",
                        Profile.BasicEmptyAircraft.Arm.ToString("0.0") + " " + _distUnits,
                        _OnModifyEmptyCG, // modifyHandler
                        ref y, true, true,  // isNumeric, isDecimal,
                        2, 1,               // col,width
                        editEnabled: !IsRecordMode);

                } else {
                    _TxtEmptyCG = _AddDataBox("Empty CG",
                        $"{Profile.BasicEmptyAircraft.Arm.ToString("0.0")} / " +
                        $"{Profile.BasicEmptyAircraft.ArmSide.ToString("0.0")} " +
                        $"{_distUnits}",
                        _OnModifyEmptyCG, // modifyHandler
                        ref y, true, true,  // isNumeric, isDecimal,
                        2, 1,               // col,width
                        editEnabled: !IsRecordMode);
                }
                
                // pad the shadow
                y += 7;
            }

            // STATIONS: Title Bar
            var headerLabel = _AddHeaderBar("STATIONS", ref y);
            // Add button --------------------------------        
            if (IsTemplateMode) {
                // Both buttons sit at fixed x positions, 160 and 280, inside the header bar and
                // are only offered while editing the template.
                _AddSmallButton(
                    new iButton("+ADD",
                        new Rectangle(160, headerLabel.Top + 3, 100,
                            headerLabel.Height - 7)),
                    _AddNewStation
                    ).Highlighted = true;

                _AddSmallButton(
                    new iButton("RE-ORDER",
                        new Rectangle(280, headerLabel.Top + 3, 140,
                            headerLabel.Height - 7)),
                    _ReorderStations);
            }

            // STATIONS: Column Heading(s)
            var name = "Name (CG)";
            var headingLabel1 = _AddColumnHeader(name, ref y, 1, 1);
            var headingLabel2 = _AddColumnHeader("Contents", ref y, 2, 1);

            // expand w1 to accomodate '+MAX" label
            var maxLimitLabelWidth = _isNarrow ? 75 : 90;
            // The contents header is narrowed by the '+max' column width (75 px narrow, 90 px
            // otherwise) plus a 7 px gap, and the '+max' label is placed in the freed space over
            // the '+max' boxes.
            headingLabel2.Width = headingLabel2.Width - maxLimitLabelWidth - 7;
            var maxHeadingLabel = _panel.AddControl(new iLabel(" +max ", new Rectangle(
                headingLabel2.Right + 7, headingLabel2.Top,
                maxLimitLabelWidth + 5, headingLabel2.Height), 
                5, s_LabelFont, null, headingLabel2.TextColor));

            iControl.SetFontDependencies(headingLabel1, headingLabel2, maxHeadingLabel);

            // STATIONS: Stations with the CONTENT Weights.  In mode, make sure to preserve the 
            // ordering as stored in the list (since a STATION still has a concept of 'Ordering'
            // even though it is not editable here).
            int stationCol = 1;     // starting col

            // Each station row places its definition box in column 1 with a forced new line,
            // rewinds y to the row start so the content boxes begin level with it in column 2, and
            // finishes at whichever of the two columns ends lower.
            foreach (var station in Profile.Stations) {
                // record starting y
                var yStart = y;

                var subTxt = _GetStationDispTxt(station);

                // There is no change handler, so the generic edit click is not wired.
                // StationBox_Click is attached below instead, and the box stays clickable even
                // when disabled so contents mode can show its hint.
                var itemBox = _AddDataBox("Station Definition", subTxt,
                    changeHandler: null,
                    ref y, false, false, 1, 1, 
                    editEnabled: IsTemplateMode, forceNewLine: 1);
                itemBox.Tag = station;
                itemBox.Click += StationBox_Click;
                itemBox.IsClickable = true;
                itemBox.AllowClickWhenDisabled = true;

                var yEnd = y;

                y = yStart;     // back to start y

                // A '>' marker centred on the boundary between the two columns.
                var differentiator = new iLabel(">", new Rectangle(_maxWidth / 2 - _xMargin, y + 7, 
                    _xMargin * 2, 30), 
                0, s_ValueFont, null, null);
                _panel.AddControl(differentiator);

                // -------------------------------------------

                // add data entry fields for the seat
                // weight values
                var slotAos = 0;
                // Each slot gets a column-2 weight box, narrowed by the '+max' width plus 7 px,
                // and a '+max' box placed 7 px to its right at the same height. slotAos numbers
                // the slots to match GetContent.
                foreach (var content in station.EnumerateContent()) {
                    var dataBox1 = _AddDataBox("Station Content", "",
                        changeHandler: null,
                        ref y, 
                        false, false,   // isNum, isDec
                        2, 1,           // col, width
                        editEnabled: !IsRecordMode, forceNewLine: 1);
                    // Decrease the width for the +SHIFT button
                    dataBox1.Width -= maxLimitLabelWidth + 7;
                    // Give a little taller spacing room for tallest boxes
                    if (_isNarrow) {
                        y += 10;
                        dataBox1.Height += 10;
                    }
                    // Both boxes of a pair share this ContentItem, so clicking either opens the
                    // same content editor.
                    dataBox1.Tag = new ContentItem(station, slotAos);
                    dataBox1.Click += ContentBox_Click;
                    ContentBoxes.Add(dataBox1);

                    // Add the +shift button.
                    var dataBox2 = _panel.AddControl(new iTextBox("",
                        new Rectangle(dataBox1.Right + 7, dataBox1.Top,
                        maxLimitLabelWidth + 5, dataBox1.Height),
                        3, s_MaxAdjFont));

                    // The '+max' box is made directly rather than by _AddDataBox, so it is not in
                    // the NextTextBox chain and keeps its own background.
                    dataBox2.BackgroundBrush = (CurrentState.IsNightMode)?
                        iBrushes.Black : 
                        iBrushes.Gray_Lightest;
                    dataBox2.Tag = dataBox1.Tag;
                    dataBox2.Click += ContentBox_Click;
                    dataBox2.IsClickable = true;
                    ContentBoxes.Add(dataBox2);

                    ContentBoxPairs.Add(new BoxPair(dataBox1, dataBox2));

                    // After each box, _AddDataBox has advanced y by row height plus spacing (for
                    // example 38 + 10). The 5 px taken back here makes the step between slots 43
                    // px.
                    slotAos++;

                    // -5 seems to make right spacing for the multiple record stations...
                    y -= 5;
                }
                
                // skip below the multiples
                if (station.MaxContentCount > 1) {
                    // Multi-slot stations get a 20 px gap below their last slot.
                    y += 20;  // extra gap for box removal
                }

                // recall starting y, in case some content box ys extend below starting
                if (y < yEnd) {
                    // Continue below whichever column ended lower: the station box or its content
                    // boxes.
                    y = yEnd;
                }

                stationCol++;

            }

            y += 7;                //slight gap (like a shadow) below Stations

            // The result sections continue from y, and for helicopter profiles they use the
            // lateral control set as well.
            _AddResultsSections(ref y, _ctrlSet, _s_ctrlSet);

            // Font links are set only after the result sections add their labels. The panel is
            // then resized to its last control, and y moves to the form area just below the scroll
            // panel.
            iControl.SetFontDependencies(_linkedLabels.ToArray());

            // ALWAYS RESIZE PANEL!
            _panel.Height = _lastDataLine.Bottom + 10;
            
            // Backup y to place buttons below scrolling panel
            y = MainScrollPanel.Bottom + 10; 

            // Three equal buttons with 10 px gaps starting at x = 10. For example, a 640 px form
            // gives 200 px buttons at x = 10, 220 and 430.
            var BTN_WIDTH = (Width - 40) / 3;
            
            x = 10;
            // While the form is being built _isDataChanged still holds its default false, so the
            // right button starts as "Close". _UpdateRevertButton_Enabled retitles the buttons
            // during binding.
            if (IsContentMode) {
                BtnLeft = _AddBottomButton(BtnText.SaveRecord, ref x, y, BTN_WIDTH, 10, true);
                BtnCenter = _AddBottomButton(BtnText.Options, ref x, y, BTN_WIDTH, 10);
                
                BtnRight = _AddBottomButton(_isDataChanged?
                    BtnText.SaveClose : 
                    BtnText.Close, ref x, y, BTN_WIDTH, 10);

            } else if (IsRecordMode) {
                // Passing null text creates no button but still advances x, so the left slot stays
                // empty and BtnLeft is null in record mode.
                BtnLeft = _AddBottomButton(null, ref x, y, BTN_WIDTH, 10);

                BtnCenter = _AddBottomButton(BtnText.ApplyWeights, ref x, y, BTN_WIDTH, 10);

                BtnRight = _AddBottomButton(BtnText.Close, ref x, y, BTN_WIDTH, 10, true);

            } else {
                // "Help?" equals BtnText.Help, which is how the dispatcher finds the help handler
                // for this button.
                BtnLeft = _AddBottomButton(BtnText.CopyFrom, ref x, y, BTN_WIDTH, 10);
                BtnCenter = _AddBottomButton("Help?", ref x, y, BTN_WIDTH, 10);
                BtnRight = _AddBottomButton(_isDataChanged ?
                    BtnText.SaveClose : 
                    BtnText.Close, ref x, y, BTN_WIDTH, 10, true);
            }

            iControl.SetFontDependencies(_bottomButtons);
            iControl.SetFontDependencies(_buttons);

            // Call this at end of all constructor work
            _OnConstruct();
        }

        /// <summary>
        /// Sections in order: CG limits, results, graph, calculation table. For helicopters, each
        /// longitudinal section is followed by its lateral counterpart, which uses sideControls.
        /// </summary>
        private void _AddResultsSections(ref int y, ControlSet controls, ControlSet sideControls) {

            // CG LIMITS section(s) FORE / AFT
            _AddCGLimitsSection(ref y, _isHelo);
            if (_isHelo) {
                _AddCGLimitsSection(ref y, _isHelo, isSide: true);
            }

            // RESULTS section(s) : IN/OUT of safety zone...  
            _AddResultsSection(ref y, _isHelo, false, controls);
            if (_isHelo) {
                _AddResultsSection(ref y, _isHelo, true, sideControls);
            }

            // GRAPH section(s) visualize the safety zone limits + cur weight 
            _AddGraph(ref y, _isHelo, false, controls);
            if (_isHelo) {
                _AddGraph(ref y, _isHelo, true, sideControls);
            }

            // CALCULATIONS Section(s) - displays output of the CG calculations, for transparency
            // and build confidence, and to help diagnose OOPS!
            _AddCalcTable(ref y, _isHelo, isSide:false, controls);
            if (_isHelo) {
                _AddCalcTable(ref y, _isHelo, isSide: true, sideControls);
            }
        }

        /// <summary>
        /// Limit sections exist only in template and record modes, since contents mode cannot
        /// change limits. The lateral case builds separate RIGHT and LEFT sections from arm pairs.
        /// The other case builds one section of weight/arm moments. New entries start at (0, 0).
        /// </summary>
        private void _AddCGLimitsSection(ref int y, bool isHelo, bool isSide = false) {

            // CG LIMITS section...
            if (IsTemplateMode || IsRecordMode) { 
                if (isHelo && isSide) {
                    Func<WBProfile.ArmPairRef> createDefaultSide = () => WBProfile.ArmPairRef.Create(0, 0);
                    _AddCgLimitsSection(true,
                        "CG LIMITS (Lat-CG @ Long-CG) - RIGHT",
                        ref y,
                        Profile.NormalRightForeLimits,
                        Profile.NormalRightAftLimits,
                        createDefaultSide);
                
                _AddCgLimitsSection(true,
                    "CG LIMITS (Lat-CG @ Long-CG) - LEFT",
                    ref y,
                    Profile.NormalLeftForeLimits,
                    Profile.NormalLeftAftLimits,
                    createDefaultSide);
                } else {
                    Func<WBProfile.Moment> createDefault = () => WBProfile.Moment.Create(0, 0);
                    _AddCgLimitsSection(false,
                        (!isHelo)? "CG LIMITS (Weight @ CG)" : "CG LIMITS (Wt@CG) - LONG",
                        ref y,
                        Profile.NormalForeLimits,
                        Profile.NormalAftLimits,
                    createDefault);
                }
            }
        }

        /// <summary>
        /// By default the bar uses the title-bar brush, so its colour follows the mode. y advances
        /// by the bar height plus 5.
        /// </summary>
        private iLabel _AddHeaderBar(string hdrTxt, ref int y, iBrush bgBrush = null) {
            if (bgBrush == null)
                bgBrush = TitleBarBackground;

            var headerLabel = new iLabel(hdrTxt, new Rectangle(1, y,
                _panel.Width - 2, iButton.StandardHeight),
                7, iFonts.Tahoma16Bold, bgBrush, iColors.UI.FormTitleBarText);

            _panel.AddControl(headerLabel);
            y += headerLabel.Height + 5;

            return headerLabel;
        }

        /// <summary>
        /// make more generic!
        /// </summary>
        private void _AddCgLimitsSection<T>(bool isSide, string hdrTxt, ref int y,
            List<T> foreLimits, 
            List<T> aftLimits,
            Func<T> createDefault) where T : WBProfile.IMoment {

            // FORE limits go in column 1 and AFT limits in column 2, and both lists start at the
            // same y0. lowestControl keeps the box that starts lowest on screen. For example, with
            // three FORE and two AFT limits the third FORE box wins, and y continues 25 px below
            // it.
            _AddHeaderBar(hdrTxt, ref y);

            _AddCgLimitHeader(isSide, "FORE", 1, ref y, foreLimits, createDefault);
            _AddCgLimitHeader(isSide, "AFT", 2, ref y, aftLimits, createDefault);

            y += 3;

            var y0 = y;
            var lowestControl = (iControl)_lastDataLine;
            _AddCgLimits(isSide, 1, ref y, ref lowestControl, foreLimits.Cast<WBProfile.IMoment>());

            y = y0;
            _AddCgLimits(isSide, 2, ref y, ref lowestControl, aftLimits.Cast<WBProfile.IMoment>());
            _lastDataLine = lowestControl;

            y = _lastDataLine.Bottom + 25;
        }

        private void _AddResultsSection(ref int y, bool isHelo, bool isSide, ControlSet cs) {

            // The RESULTS title gets LONG or LAT suffixes only for helicopter profiles.
            var resultsTxt = !isHelo ? "RESULTS" :
                isSide ? "RESULTS - LAT" : 
                "RESULTS - LONG";

            var headerLabel = _AddHeaderBar(resultsTxt, ref y);

            // result status box (to right, just offset upwards)
            //  RED=Not safe, GREEN = Safe
            cs.ResultStatusBox = new iTextBox("",
                new Rectangle(_maxWidth - 324, headerLabel.Top + 2, 320, iButton.StandardHeight - 5), 0,
                iFonts.Tahoma14Bold,
                TitleBarBackground, iColors.Green_Dark);
            // The status box is placed inside the header bar near the right edge: 320 px wide
            // starting at _maxWidth − 324.
            cs.ResultStatusBox.IsTextCentered = true;
            _panel.AddControl(cs.ResultStatusBox);

            y += 2;

            // The heading is made for column 2 and then moved over the TOW box's left edge and
            // width, so it lines up with the values.
            var cgHeading = _AddColumnHeader("Wt@CG (Clearance)", ref y, 2,1);

            // Each read of _labelAdded must directly follow its _AddDataLine call, because the
            // next call overwrites it. Both boxes are capped at 300 px wide.
            cs.TowResult = _AddDataLine("Take-Off(TOW)\n Load:? lbs", "", null, ref y, false);
            if (cs.TowResult.Width > 300) {
                cs.TowResult.Width = 300; 
            }
                cs.TowResultTxt = _labelAdded;

            cs.ZfwResult = _AddDataLine("Zero-Fuel(ZFW)\n Load:? lbs", "", null, ref y, false);
            if (cs.ZfwResult.Width > 300) {
                cs.ZfwResult.Width = 300;
            }
                cs.ZfwResultTxt = _labelAdded;

            cgHeading.Left = cs.TowResult.Left;
            cgHeading.Width = cs.TowResult.Width;

            // PAD SHADOW
            y += 7;
        }

        private void _AddGraph(ref int y, bool isHelo, bool isSide, ControlSet cs) {
            var headerTxt = !isHelo ? "OPERATION LIMITS GRAPH" :
                isSide ? "OP LIMITS GRAPH - LAT" :
                "OP LIMITS GRAPH - LONG";
            // The graph image is only generated later, in _BindResults, at the box's size.
            _AddHeaderBar(headerTxt, ref y);

            // CENTER the graph width by width available
            var maxWidth = Math.Min(600, _panel.Width - 10);

            // Configure the height/width of the graph
            // balance the width/height to maximize view below
            // available height
            var height = Math.Min((int)Math.Round((maxWidth - 30) * 0.9f), MainScrollPanel.Height - 50);
            // Height is the smaller of 90% of (width − 30) and the scroll panel height minus 50.
            // For example, width 600 gives min(513, panel − 50). The width is then clamped against
            // 1.2 × height.
            maxWidth = MathUtil.Clamp(maxWidth, maxWidth, (int)(1.2 * height));

            cs.GraphBox = new iPictureBox(new Rectangle(5, y, maxWidth, height));
            _panel.AddControl(cs.GraphBox);
            // Becomes the last data line so the calculation table starts 7 px below the graph.
            _lastDataLine = cs.GraphBox;

            // PAD SHADOW
            y = _lastDataLine.Bottom + 7;
        }

        // ==========================================
        // Calculations metrics table
        // ==========================================

        private void _AddCalcTable(ref int y, bool isHelo, bool isSide, ControlSet controls) {
            // With no stations the table is left out entirely, including its header.
            if (Profile.Stations.Count == 0)
                return;

            y = _lastDataLine.Bottom + 7;

            var headerTxt = !isHelo ? "CALCULATIONS TABLE" :
                isSide ? "CALCULATIONS - LAT" :
                "CALCULATIONS - LONG";
            _AddHeaderBar(headerTxt, ref y);

            // center within available screen space
            //
            var margin = 4;             // margin between boxes
            // colW = (_maxWidth − 12 − 2·_xMargin − 100) / 4, and the name column gets 100 px
            // more. For example, 800 and 12 give 166, a 266 px name column, and columns at x = 12,
            // 282, 452 and 622, the last 178 wide so it ends at 800.
            var colW = (_maxWidth - 3 * margin - 2 * _xMargin - 100) / 4;      // 1/4 for all except NAME
            var nameW = colW + 100;
            var nameX = _xMargin;                       // col: Station Name
            var weightX = nameX + nameW + margin;       // col: Weight
            var cgX = weightX + colW + margin;          // col: CG
            var momentX = cgX + colW + margin;          // col: Moment

            var hdrColor = CurrentState.IsNightMode ? iColors.AmberDark : iColors.Red_Darker;
            _AddHdrLabel(new iLabel("Name", new Rectangle(
                nameX, y, nameW, _rowHeight), 5, s_LabelFont,
                null, hdrColor));
            _AddHdrLabel(new iLabel($"Wt({_weightUnits})", new Rectangle(
                weightX, y, colW, _rowHeight), 5, s_LabelFont,
                null, hdrColor));
            _AddHdrLabel(new iLabel($"CG({_distUnits})", new Rectangle(
                cgX, y, colW, _rowHeight), 5, s_LabelFont,
                null, hdrColor));
            _AddHdrLabel(new iLabel("Moment", new Rectangle(
                momentX, y, colW + _xMargin, _rowHeight),0, s_LabelFont,
                null, hdrColor));

            y += _rowHeight - 3;

            List<iControl> nameBoxes = new List<iControl>();
            
            var dataBoxes = new List<iControl>((Profile.Stations.Count + 1)*3);  // max value

            // Row order: non-fuel stations and any non-zero non-usable fuel, then the ZFW row,
            // then each fuel tank's usable fuel, then the TOW row. A tank with non-usable weight
            // therefore appears twice.
            var ZFW = Profile.Results;

            // Station list + ZFW_STA + Fuel_Tanks + TOW_STA
            // 1. Add all NON-FUELTANK stations...
            foreach (var station in Profile.GetAllStations()) {

                // isSafe matters only for RESULT stations, so ordinary stations pass true.
                if (!station.IsFuelTank) {
                    _AddCalcTableStation(station, true, ref y, nameBoxes, dataBoxes, controls);

                // Unused Fuel: Skip NON-USABLE fuel unless it is NON-ZERO, in which 
                // case the weight of the non-usable fuel is used in the ZFW calc!
                } else if (station.FixedWeight > 0) {
                    _AddCalcTableStation(station, true, ref y, nameBoxes, dataBoxes, controls, true);

                }
            }

            // Zero-Fuel WT/CG ...
            _AddCalcTableStation(ZFW.ZfwStation, ZFW.GetIsZfwSafe(isSide), ref y, nameBoxes, dataBoxes, controls);

            // then the optional USABLE Fuel stations...
            foreach (var station in Profile.GetAllStations()) {
                if (station.IsFuelTank) {
                    _AddCalcTableStation(station, true, ref y, nameBoxes, dataBoxes, controls);
                }
            }

            // And lastly, the Take-Off Weight/CG RESULT station...
            _AddCalcTableStation(ZFW.TowStation, ZFW.GetIsTowSafe(isSide), ref y, nameBoxes, dataBoxes, controls);

            iControl.SetFontDependencies(nameBoxes);

            // Only the temporary lists are cleared. The rows stay reachable through
            // controls.TableBoxSets for later updates.
            nameBoxes.Clear();
            dataBoxes.Clear();

            // set the appropriate labels for the positioned boxes
            _UpdateCalcTable(controls);
        }

        /// <summary>
        /// ZFW/TOW/etc Results @ Station Arms
        /// </summary>
        private void _AddCalcTableStation(WBProfile.Station station, bool isSafe, 
            ref int y, List<iControl> nameBoxes, 
            List<iControl> dataBoxes, ControlSet boxHookups,
            bool isUnusedFuel = false) {

            // center within available screen space
            //
            var margin = 4;             // margin between boxes
            // Same column arithmetic as _AddCalcTable, so every row lines up under its headers.
            var colW = (_maxWidth - 3 * margin - 2 * _xMargin - 100) / 4;      // 1/4 for all except NAME
            var nameW = colW + 100;
            var nameX = _xMargin;
            var weightX = nameX + nameW + margin;         // +margin for each additional col
            var cgX = weightX + colW + margin;
            var momentX = cgX + colW + margin;

            // Only RESULT rows get safety colours. They are set as disabled colours because these
            // boxes are created non-editable.
            var isResultStation = (station.Type == WBProfile.StationType.RESULT);
            iBrush safeBrush = null;
            iColor safeColor = null;
            if (isResultStation) {
                _GetResultColors(isSafe, out safeBrush, out safeColor);
            }

            // Name Box, no data heading
            var nameBox = _AddDataBox("Name", station.Name, null, 
                ref y, nameX, nameW, 0, false, false, false);
            // The name box is made with newLine 0 and does not advance y. Its height can grow with
            // the name text, so y is set from its Bottom after the row is built.
            if (isResultStation) {
                nameBox.BackgroundBrush_Disabled = safeBrush;
                nameBox.ForeColor_Disabled = safeColor;
                nameBox.Font = s_ValueFont;
            }
            nameBox.Tag = station;
            nameBoxes.Add(nameBox);

            // Weight Box
            var weightBox = _AddWorksheetBox("Weight", "---", ref y, weightX, colW, safeBrush, safeColor, dataBoxes);

            // Arm Box
            var cgBox = _AddWorksheetBox("CG", "---", ref y, cgX, colW, safeBrush, safeColor, dataBoxes);

            // Moment Box
            var momentBox = _AddWorksheetBox("Moment", "---", ref y, momentX, colW + _xMargin, safeBrush, safeColor, dataBoxes);

            // On narrow screens a fuel tank's name gets a second line for "(Usable)" or
            // "(Non-usable)", so the whole row is made 10 px taller.
            if (_isNarrow && station.IsFuelTank) {
                nameBox.Height += 10;
                weightBox.Height += 10;
                cgBox.Height += 10;
                momentBox.Height += 10;
            }

            var boxSet = new BoxSet4(nameBox, weightBox, cgBox, momentBox, isUnusedFuel);
            boxHookups.TableBoxSets.Add(boxSet);

            // Boxes are dynamic height, so:
            y = nameBox.Bottom + 5;

        }
            
        /// <summary>
        /// Starts as "---" until _UpdateCalcTable writes values. A non-null brush marks a result
        /// row and switches the box to the bold value font.
        /// </summary>
        private iTextBox _AddWorksheetBox(string desc,
            string text, ref int y, int x, int w, iBrush bgBrush, iColor txtColor, 
            List<iControl> boxes) {
            var dataBox = _AddDataBox(desc, text, 
                null, 
                ref y, x, w, 0, false, false, false);

            // boxes remain available to be updated when content
            // weights are entered!
            boxes.Add(dataBox);

            if (bgBrush != null) {
                dataBox.BackgroundBrush_Disabled = bgBrush;
                dataBox.ForeColor_Disabled = txtColor;
                dataBox.Font = s_ValueFont;
            }
            return dataBox;
        }

        /// <summary>
        /// Header labels join the font-linked set and become the last data line.
        /// </summary>
        private void _AddHdrLabel(iLabel hdrLabel) {
            _panel.AddControl(hdrLabel);
            _linkedLabels.Add(hdrLabel);
            _lastDataLine = hdrLabel;
        }

        /// <summary>
        /// For each row: the arm comes from the axis, the weight from GetContentsWeight, and the
        /// moment is shown in thousands. For example, 170 at 37.0 gives 0.001 × 170 × 37 = 6.29,
        /// shown as "6.3K". Result rows are recoloured because their safety can change with every
        /// edit.
        /// </summary>
        private void _UpdateCalcTable(ControlSet cs) {
            foreach (var boxSet in cs.TableBoxSets) {
                var station = boxSet.Box1.Tag as WBProfile.Station;
                if (station != null) {
                    var arm = cs.IsLateral ? station.ArmSide : station.Arm;
                    var weight = station.GetContentsWeight(boxSet.IsUnusedFuel);
                    var momentAmt = 0.001f * weight * arm;
                    if (station.IsFuelTank) {
                        var divider = _isNarrow ? "\n  " : " ";
                        boxSet.Box1.Text = station.Name + (boxSet.IsUnusedFuel ? 
                            divider + "(Non-usable)" : divider + "(Usable)");
                    } else {
                        boxSet.Box1.Text = station.Name;
                    }
                    boxSet.Box2.Text = weight.ToString();
                    boxSet.Box3.Text = arm.ToString("0.0");
                    boxSet.Box4.Text = momentAmt.ToString("0.0") + "K";

                    if (station.Type == WBProfile.StationType.RESULT) {
                        _HighlightCalcResult(boxSet.Box1, station, cs.IsLateral);
                        _HighlightCalcResult(boxSet.Box2, station, cs.IsLateral);
                        _HighlightCalcResult(boxSet.Box3, station, cs.IsLateral);
                        _HighlightCalcResult(boxSet.Box4, station, cs.IsLateral);
                    }
                }
            }
        }

        /// <summary>
        /// Identity with Results.TowStation picks the TOW check. Any other RESULT station is
        /// treated as ZFW.
        /// </summary>
        private void _HighlightCalcResult(iTextBox tb, WBProfile.Station station, bool isSide) {
            if (station.Type == WBProfile.StationType.RESULT) {
                var ZFW = this.Profile.Results;
                var isSafe = (station == ZFW.TowStation) ? ZFW.GetIsTowSafe(isSide) : ZFW.GetIsZfwSafe(isSide);
                _GetResultColors(isSafe, out var bg, out var text);
                tb.BackgroundBrush_Disabled = bg;
                tb.ForeColor_Disabled = text;
            }
        }

        /// <summary>
        /// Text colours are the same day and night. Only the background brushes differ.
        /// </summary>
        private void _GetResultColors(bool isSafe,
            out iBrush bgBrush, out iColor txtColor) {
            if (CurrentState.IsNightMode) {
                bgBrush = (isSafe) ? iBrushes.Green_Light : iBrushes.Red_Pale;
                txtColor = (isSafe) ? iColors.Green_Darker : iColors.Red_Darker;
            } else {
                bgBrush = (isSafe) ? iBrushes.Green_LightestPale : iBrushes.Red_Paler;
                txtColor = (isSafe) ? iColors.Green_Darker : iColors.Red_Darker;
            }
        }

        /// <summary>
        /// The overall safety flag is passed as mustBeSafe, so a negative '+max' is flagged only
        /// when the loading is unsafe. Record pages keep the default '+max' colour.
        /// </summary>
        private void _UpdateContentBoxes(bool refreshDraw = false) {
            var isSafe = Profile.Results.IsSafeOverall;
            foreach (var boxPair in ContentBoxPairs) {
                var tb = boxPair.Box1;
                var contentItem = tb.Tag as ContentItem;
                if (contentItem != null) {
                    var station = contentItem.Station;
                    // Fetched again by index each time, so the text follows any content object
                    // replaced since layout.
                    var content = station.GetContent(contentItem.Index);
                    
                    // Fill in the CONTENT boxes with this content's weight.  Note that the Station
                    // WILL HAVE DUPLICATES for any Station with a 'Quantity' > 1, with the Index number
                    // incremented appropriately.  That's how we match up here.
                    tb.Text = _GetContentDispTxt(content, station, isSafe,
                        out bool isAtLimit, out var maxTxt);
                    boxPair.Box2.Text = maxTxt;

                    // not for a record page!
                    if (!IsRecordMode) {
                        if (CurrentState.IsNightMode) {
                            boxPair.Box2.TextColor = 
                                (isAtLimit)? iColors.Red_Dim : iColors.Green_Dim;
                        } else {
                            boxPair.Box2.TextColor =
                                (isAtLimit) ? iColors.Red : iColors.Green_Dim;
                        }
                    }
                }
            }
            if (refreshDraw) {
                MainScrollPanel.QuickRefresh(ContentBoxes);
            }
        }

        private iButton _AddBottomButton(string text, ref int x, int y, int btnWidth, int xSpc, 
            bool isHighlighted = false) {
            iButton btn = null;
            // Every button made here routes to HandleBottomButton_Clicked, which chooses the
            // action from the button's current text.
            if (text != null) {
                btn = (text == null)? null :
                    AddButton(text, x, y, btnWidth, HandleBottomButton_Clicked);
                btn.Highlighted = isHighlighted;

                _bottomButtons.Add(btn);
            }
            // x advances even when no button is made, keeping the three-slot spacing.
            x += btnWidth + xSpc;

            return btn;
        }

        /// <summary>
        /// Small buttons are added to _panel, so they scroll with the rows, unlike the bottom
        /// buttons placed on the form.
        /// </summary>
        private iButton _AddSmallButton(iButton btn, System.Action<iControl, Point> clickMethod) {
            btn.Click += clickMethod;

            // match other row buttons
            btn.NormalRichBackground = iContainerControl.NormalRichBackground_Discolored;

            _panel.AddButton(btn);
            _buttons.Add(btn);

            return btn;
        }

        /// <summary>
        /// Call this to repaint, in response to a state change.
        /// </summary>
        private void _BindResultsAndRefreshForm() {
            // Results must be recomputed first, because the content boxes, result boxes, graph and
            // table all read Profile.Results. The lateral set is bound only for helicopters, and
            // _RefreshForm then rebinds and redraws.
            Profile.UpdateResults();
            _UpdateContentBoxes();
            _BindResults(_ctrlSet);
            if (_isHelo) {
                _BindResults(_s_ctrlSet);
            }
            _RefreshForm();
        }

        /// <summary>
        /// Call this to repaint, in response to a state change.
        /// </summary>
        private void _BindResults(ControlSet cs) {
            // The status box reads "SAFE" or "UNSAFE" followed by the clearance summary. The TOW
            // and ZFW boxes show their summary with the clearance on a second line. Their labels
            // show added weight: GetAddedWeight(false) for TOW and GetAddedWeight(true) for ZFW.
            var ZFW = Profile.Results;
            var isSide = cs.IsLateral;
            var isSafe = ZFW.GetIsSafe(isSide);
            _ConfigureResultsBox(cs.ResultStatusBox,
                isSafe, (isSafe? "SAFE " : "UNSAFE ") + Profile.Results.GetClearanceSummary(isSide));
            _ConfigureResultsBox(cs.TowResult, ZFW.GetIsTowSafe(isSide),
                ZFW.TowResult.GetSummary(isSide) + "\n  " + ZFW.GetTowClearanceSummary(isSide));
            _ConfigureResultsBox(cs.ZfwResult, ZFW.GetIsZfwSafe(isSide),
                ZFW.ZfwResult.GetSummary(isSide) + "\n  " + ZFW.GetZfwClearanceSummary(isSide));

            cs.TowResultTxt.Text = 
                $"Take-Off (TOW)\n Load:{Profile.GetAddedWeight(false)} {_weightUnits}";
            cs.ZfwResultTxt.Text = 
                $"Zero-Fuel (ZFW)\n Load:{Profile.GetAddedWeight(true)} {_weightUnits}";

            // The graph is redrawn at the box's exact size for the chosen axis, with a 50 px
            // minimum grid spacing.
            cs.GraphBox.Image = WBProfile.LimitsGrapher.It.GenerateGraph(
                Profile,
                imgSize: new Size(cs.GraphBox.Width, cs.GraphBox.Height), 
                minGraphSpacing: new PixelCount(50),
                isSideArm: isSide);

            _UpdateCalcTable(cs);
        }


        /// <summary>
        /// Sets both the enabled and disabled colours, so the box looks the same whether or not it
        /// can be edited.
        /// </summary>
        private void _ConfigureResultsBox(iTextBox rb, bool isSafe, string text) {
            _GetResultColors(isSafe, out var brush, out var textColor);
            rb.TextColor = textColor;
            rb.ForeColor_Disabled = textColor;
            rb.BackgroundBrush = brush;
            rb.BackgroundBrush_Disabled = brush;
            rb.Text = text;
        }

        private void _AddNewStation(iControl ctrl, Point mouseLoc) {

            var popupMenu = new PopupMenu(
                headerText: "Select Station Type", 
                Coordinate.Null, 
                Platform.Instance.MousePosition,
                this);

            // Each item's tag is the station type, handed to _CreateNewStationType.
            popupMenu.AddItem<WBProfile.StationType>("Seat(s)", null,
                WBProfile.StationType.Seat, _CreateNewStationType);

            popupMenu.AddItem<WBProfile.StationType>("Storage/Compartment", null,
                    WBProfile.StationType.Storage, _CreateNewStationType);
            popupMenu.AddItem<WBProfile.StationType>("Fuel Tank",
                null, WBProfile.StationType.Fuel, _CreateNewStationType);
            popupMenu.AddItem<WBProfile.StationType>("Attached Equipment",
                null, WBProfile.StationType.Equipment, _CreateNewStationType);
            popupMenu.Show();
        }

        private void _CreateNewStationType(Coordinate coord, Point mouseLoc, WBProfile.StationType sType) {
            var typeName = WBProfileStationForm.GetTypeName(sType, true);

            // Find a suffix for the name or won't add...
            var seqNo = 1;
            // Appends "#2", "#3" and so on until no existing station has the name. If the base
            // name and base#2 both exist, the new station gets base#3.
            while (true) {
                var dupe = false;
                foreach (var existing in Profile.Stations) {
                    dupe |= (typeName == existing.Name);
                }

                if (!dupe)
                    break;  // quit loop

                seqNo++;
                typeName = WBProfileStationForm.GetTypeName(sType, true) + "#" + seqNo;
            }
            var station = new WBProfile.Station(typeName, sType, 0, 1, int.MaxValue, 0);
            if (station.IsFuelTank) {
                // New tanks start with 12 weight units of non-usable fuel. The advised maximum
                // adds the aircraft's fuel capacity converted to weight, for example 12 + round(50
                // × 6) = 312.
                station.FixedWeight = 12;  // just initialize nonZero
                station.MaxWeightAdvised = station.FixedWeight +
                    (int)Math.Round(Aircraft.FuelCapacity * WBProfile.GetWeightOfFuelUnit(_isJetA));
            }
            // _EditStation is given a null box, so on confirm it schedules a reopen for the next
            // tick. The Add below still runs first, so the reopened form includes the new station
            // unless the editor left it IsNull.
            _EditStation(station, null);

            if (!station.IsNull) {
                Profile.Stations.Add(station);
            }
        }

        /// <summary>
        /// Let user change the station order!
        /// </summary>
        private void _ReorderStations(iControl ctrl, Point mouseLoc) {

            // start fresh?
            if (ctrl != null) {
                // A button click (ctrl not null) starts a new session. Re-shows from
                // _SelectStationOrder pass null and keep the earlier picks.
                _orderedStations.Clear();
            }

            _orderStationsLoc = mouseLoc;

            var popupMenu = new PopupMenu(
                headerText: "Select Stations in Order",    // preserves any SELECTED Items!
                Coordinate.Null, mouseLoc, this);

            // selected stations
            foreach (var station in _orderedStations) { 
                // Picked stations are listed first with checks, in pick order. Then come the
                // unpicked ones in their current order.
                popupMenu.AddItem(_GetStationDispTxt(station), popupMenu.CheckImage(true), station,
                    _SelectStationOrder);
            }

            // stations NOT yet selected
            foreach (var station in Profile.Stations) {
                if (!_orderedStations.Contains(station)) { 
                    popupMenu.AddItem(_GetStationDispTxt(station), popupMenu.CheckImage(false), station,
                        _SelectStationOrder);
                }
            }

            // Add option to finish 
            if (_orderedStations.Count > 0) { 
                // DONE appears once at least one station is picked and is highlighted as the
                // default choice.
                popupMenu.AddItem("DONE!", null, (coord, pos, tag) => {
                    // Apply Order now!
                    this._ApplyStationReorder();
                });
                popupMenu.HighlightLastItem();
            }

            popupMenu.CancelButtonText = "Cancel";
            popupMenu.Show();
        }

        private void _ApplyStationReorder() {

            // Picked stations move to the front in pick order, and the rest keep their order after
            // them. For example, A, B, C, D with picks C then A becomes C, A, B, D. The form then
            // reopens to rebuild the rows.
            foreach (var station in _orderedStations) {
                Profile.Stations.Remove(station);
            }
            Profile.Stations.InsertRange(0, _orderedStations);
            _orderedStations.Clear();
            _ReOpenThisForm();
        }

        private void _SelectStationOrder(Coordinate coord, Point mouseLoc, WBProfile.Station station) { 
            // Picking a checked station unchecks it. Once every station is picked, the order is
            // applied at once without needing DONE.
            if (_orderedStations.Contains(station)) {
                _orderedStations.Remove(station);
            } else { 
                _orderedStations.Add(station);
                // ordered them all, we done!
                if (_orderedStations.Count >= Profile.Stations.Count) { 
                    _ApplyStationReorder();
                    return;
                }
            }
            // The popup closes after each choice, so it is shown again with the updated check
            // marks at the saved location.
            _ReorderStations(null, _orderStationsLoc);      // re-show
        }

        private string _GetStationDispTxt(WBProfile.Station station) {
            var sep = _isWideMode ? "" : "\n";
            // A quantity other than 1 is shown as "[xN]". The arm moves to its own line except in
            // wide mode, and helicopters show both Arm and ArmSide.
            var name = (station.MaxContentCount != 1) ? $"{station.Name} [x{station.MaxContentCount}]" : $"{station.Name}";

            var subtxt = "";
            if (station.IsFuelTank && station.FixedWeight > 0) {
                // Tanks with non-usable weight get an extra line with that weight in fuel units.
                // In wide mode, when fuel units are not pounds, the weight is added as well.
                if (_isWideMode && 
                    WBProfile.FuelUnits != lorriRo.Application.Settings.FuelingUnits.Pounds) {
                    subtxt = $"\n(Non-usable: {ConvertWeightToFuelRounded(station.FixedWeight, _isJetA, true)} {WBProfile.FuelUnitsAbbrev}, " + 
                        $"{station.FixedWeight} {WBProfile.WeightUnits})";
                } else {
                    subtxt = $"\n(Non-usable: {ConvertWeightToFuelRounded(station.FixedWeight, _isJetA, true)} {WBProfile.FuelUnitsAbbrev})";
                }
            }

            if (_isHelo) {
                return $"{name}{sep} ({station.Arm.ToString("0.0")} / {station.ArmSide.ToString("0.0")} {_distUnits}){subtxt}";
            } else {
                return $"{name}{sep} ({station.Arm.ToString("0.0")} {_distUnits}){subtxt}";
            }
        }

        public static string ConvertWeightToFuelRounded(int weight,
            bool isJetA, bool forceHiPrecision = false) {

            // Convert to number whose last decimal point is the .1 precision
            // (due to pluggable 'WeightOfFuel', is not always an integer!)
            double hiPrecValue = 10d * weight / WBProfile.GetWeightOfFuelUnit(isJetA);
            // Works in tenths of a fuel unit. Adding 0.35 and flooring rounds a fraction up only
            // from .65. For example, 100 ÷ 6 per unit gives 166.67 tenths, floor(167.02) = 167,
            // shown as "16.7". For −100, floor(−166.32) = −167, shown as "-16.7".
            hiPrecValue = Math.Floor(hiPrecValue + 0.35);

            if (forceHiPrecision) {
                return (Math.Round(0.1 * hiPrecValue,1)).ToString("0.0");
            } else { 

                // One decimal is kept up to 100.0 units (1000 tenths). Above that, whole units
                // truncated toward zero are shown. For example, 3333 tenths becomes 333.3, then
                // "333".
                if (Math.Abs(hiPrecValue) <= 1000) {
                    return (Math.Round(0.1 * hiPrecValue,1)).ToString("0.0");
                }
                var hiPrecRounded = Math.Round(0.1 * hiPrecValue, 1);
                hiPrecRounded = (hiPrecRounded >= 0.0)
                    ? Math.Floor(hiPrecRounded) : Math.Ceiling(hiPrecRounded);
                return hiPrecRounded.ToString("0");
            }
        }

        private string _GetContentDispTxt(WBProfile.Content content, WBProfile.Station station, 
            bool mustBeSafe, out bool isAlert, out string maxTxt) {
            string weight;
            // A weight of zero or less shows "<empty>". Fuel tanks with a non-zero weight, when
            // fuel units are not pounds, also show the fuel amount rounded to one decimal.
            var wt = content.Weight;
            if (wt > 0) {
                weight = $"{content.Weight} {_weightUnits}";
            } else {
                weight = "<empty>";
            }
            var isPounds = WBProfile.FuelUnits == lorriRo.Application.Settings.FuelingUnits.Pounds;

            if (station.IsFuelTank && content.Weight != 0 && !isPounds) {
                var rounded = ConvertWeightToFuelRounded(content.Weight, _isJetA, forceHiPrecision: true);

                weight += (_isWideMode) ? $" ({rounded} {WBProfile.FuelUnitsAbbrev})" :
                    $"\n ({rounded} {WBProfile.FuelUnitsAbbrev})";
            }

            // append the MAX value, but ensure that it does not remove more
            // weight than the current setting actually holds
            isAlert = false;
            maxTxt = null;
            var weightToAdd = content.MaxAddWeight;
            // int.MinValue and 0 both mean there is no suggestion, and the box shows "+0".
            if (weightToAdd != int.MinValue && weightToAdd != 0) {
                // A suggested removal is clamped to what the slot holds. For example, weight 50
                // with MaxAddWeight −80 becomes −50. An empty slot clamps to 0 and shows "+0".
                if (weightToAdd < -wt) {
                    weightToAdd = -wt;
                }

                var signAmt = (weightToAdd < 0) ? "" : "+";
                var unitsVerbose = "";
                // Fuel tanks show the amount in fuel units. On narrow screens the unit goes on its
                // own line, and a zero amount gets no unit.
                if (station.IsFuelTank && !isPounds) {
                    unitsVerbose = (weightToAdd == 0) ? "" :
                        (_isNarrow) ? $"\n ({WBProfile.FuelUnitsAbbrev})" :
                        $" {WBProfile.FuelUnitsAbbrev}";

                    var amt = ConvertWeightToFuelRounded(weightToAdd, _isJetA);
                    maxTxt = signAmt + amt + unitsVerbose;
                } else {
                    maxTxt = signAmt + weightToAdd.ToString();
                }
                // The asterisk marks an adjustment that does not by itself make the loading safe.
                // The box is flagged (shown red) only for removals while the overall result is
                // unsafe.
                if (weightToAdd != 0 && 
                    !content.DoesMaxAddWeightSolveSafetyIssue) {
                    maxTxt = maxTxt + "*";  // risky to trust this solution
                }

                // mark center of gravity issue
                isAlert = !mustBeSafe && weightToAdd < 0;

            } else {
                maxTxt = "+0";
            }
            return weight;
        }

        private void StationBox_Click(iControl ctrl, Point mouseLoc) {
            var box = ctrl as iTextBox;
            if (box != null) {
                var station = box.Tag as WBProfile.Station;

                // edit, but in view only
                if (station != null) {
                    // Template mode opens the station editor. Contents mode only highlights Edit
                    // Template and explains it. Record mode does nothing.
                    if (IsTemplateMode) {
                        _EditStation(station, box);
                        return;
                    }
                    if (IsContentMode) {
                        if (_btnEditTemplate != null) { 
                            _btnEditTemplate.Highlighted = true;
                            DrawnPanel.QuickDraw(_btnEditTemplate);

                            iMessageBox.ShowModal(this,
                                "Tap the '" + _btnEditTemplate.Text + "' top button to Edit this" +
                                    " Weight/Balance Template (to edit Stations, CG Limits, etc).",
                                "Want to Edit Template?",
                                iMessageBox.Buttons.OK);
                        } 
                        return;
                    }
                }
            }
        }

        private void _EditStation(WBProfile.Station station, iTextBox tb) {
            // The quantity and the non-usable fuel state are saved before editing, so changes that
            // need a new layout can be detected afterwards.
            var maxThen = station.MaxContentCount;
            var used = station.IsFuelTank && station.FixedWeight > 0;
            if (WBProfileStationForm.EditStation(station, isNew: tb == null, isJetA:_isJetA)) {
                // An IsNull station after editing means it was deleted. It is removed from the
                // list and the rows are rebuilt.
                if (station.IsNull) {
                    Profile.Stations.Remove(station);
                    _ReOpenThisForm();
                    return;
                }

                // always redraw if a new station value added
                if (tb == null || station.MaxContentCount != maxThen) {
                    // A new station, or a changed quantity, changes the number of rows or slots,
                    // so the form is rebuilt instead of patched.
                    _ReOpenThisForm();
                    return;
                }

                // update the station stuff (like Fuel Usable) means
                // adjust the Content weights up to Station.
                if (station.FixedWeight > 0) {
                    // Each slot is raised to at least the station's fixed weight. For example,
                    // with fixed weight 12 a slot holding 5 becomes 12.
                    foreach (var content in station.EnumerateContent()) {
                        if (content.Weight < station.FixedWeight) {
                            content.Weight = station.FixedWeight;
                        }
                    }
                }

                // Re-open if the usable/nonusable fuel configuration has changed,
                // So the non-usable amount is applied as fixed weight.
                if ((station.IsFuelTank && station.FixedWeight > 0) != used) {
                    // Switching a tank's non-usable fuel on or off adds or removes a calculation
                    // row, so the form is rebuilt.
                    _ReOpenThisForm();
                    return;
                }

                // update the text labels, else data box has moved...
                tb.Text = _GetStationDispTxt(station);
                // Otherwise the layout stays the same: only the station text is rewritten and the
                // results are recomputed.
                _BindResultsAndRefreshForm();
            }
        }


        private void ContentBox_Click(iControl ctrl, Point mouseLoc) {
            var box = ctrl as iTextBox;
            if (box != null) {
                var contentItem = box.Tag as ContentItem;
                if (contentItem != null) {
                    _EditContent(contentItem, box);
                }
            }
        }

        private void _EditContent(ContentItem contentItem, iTextBox tb) {

            var content = contentItem.Station.GetContent(contentItem.Index);
            // Record mode has no aircraft and passes a fuel capacity of 0. The results are
            // recomputed whether or not the editor changed anything.
            var acpFuelCapacityLbs = (Aircraft != null) ? Aircraft.FuelCapacity : 0;
            WBProfileContentForm.EditContent(
                "Edit Content",
                contentItem.Station,
                content,
                acpFuelCapacityLbs,
                _isJetA);
            _BindResultsAndRefreshForm();
        }


        // ==================================================
        // Cg Limits Rows
        // "Fore"/"Aft" -- label, with '+ADD' button on right of row.
        // ==================================================

        /// <summary>
        /// create a '+ADD' button on the right...
        /// </summary>
        private void _AddCgLimitHeader<T>(bool isSide, string limitType, int col,
            ref int y, List<T> limits, Func<T> createDefault) where T : WBProfile.IMoment {

            // The new limit with default values joins the list before the editor opens.
            // _EditCgLimit then gets a null box, which makes it reopen the form on confirm.
            Action<iControl, Point> addMethod = (ctrl, mouseLoc) => {
                var newLimit = createDefault();
                limits.Add(newLimit);
                _EditCgLimit(isSide, newLimit, null);
            };
            var headerLabel = _AddColumnHeader(limitType, ref y, 
                col, 1);
            // The '+ADD' button is offset 100 px, or 120 px, from the header's left edge, and the
            // narrower widths are used below 540 px of screen width.
            var w = (Constants.Width < 540) ? 100 : 120;
            // button...
            if (!IsRecordMode) { 
                var w2 = (Constants.Width < 540) ? 90 : 100;
                var addLabel = _AddSmallButton(
                    new iButton("+ADD",
                        new Rectangle(headerLabel.Left + w, headerLabel.Top, w2, headerLabel.Height)),
                        addMethod);
                addLabel.Highlighted = true;
            }
        }

        private void _AddCgLimits(bool isSide, int col, ref int y, ref iControl lowestControl,
                                    IEnumerable<WBProfile.IMoment> limits) {

            foreach (var moment in limits) {
                var lblTxt = _GetCgLimitText(moment, isSide);
                var itemBox = _AddDataBox("Operational Limit", lblTxt, null, ref y, 
                    false, false,       // isNum, isDec
                    col, 1,             // col, width
                    editEnabled: !IsRecordMode, forceNewLine: 1);
                itemBox.Tag = moment;
                itemBox.Click += CgLimit_Clicked;
                // Compares top edges, not bottoms, to choose the lowest box.
                if (itemBox.Location.Y > lowestControl.Location.Y)
                    lowestControl = itemBox;

            }
        }

        /// <summary>
        /// A lateral limit stores its lateral CG in thousandths in the weight field. For example,
        /// 1250 is shown as "1.25" followed by the distance unit. The longitudinal arm follows "@".
        /// </summary>
        private string _GetCgLimitText(WBProfile.IMoment cgLimit, bool isSide) {
            return !isSide ?
                $"{cgLimit.Weight} {_weightUnits} @ {cgLimit.Arm.ToString("0.0")} {_distUnits}" :
                $"{Math.Round(0.001f*cgLimit.Weight,3).ToString("0.00")} {_distUnits} @ {cgLimit.Arm.ToString("0.0")} {_distUnits}";
        }

        private void CgLimit_Clicked(iControl ctrl, Point mouseLoc) {
            var box = ctrl as iTextBox;
            if (box != null) {
                var cgLimit = box.Tag as WBProfile.IMoment;
                if (cgLimit != null) {
                    // Whether a limit is lateral is decided by its runtime type: ArmPairRef means
                    // lateral.
                    _EditCgLimit(isSide: (cgLimit is WBProfile.ArmPairRef), cgLimit, box);
                }
            }
        }

        private void _EditCgLimit(bool isSide, WBProfile.IMoment cgLimit, iTextBox tb) {

            if (WBProfileMomentForm.EditMoment("Edit CG Limit", cgLimit, 
                                isNew: tb==null, isSide)) { 
                // A deleted or newly added limit changes the list of boxes, so the form is
                // rebuilt. An edited limit only rewrites its own text.
                if (cgLimit.IsNull || tb == null) { 
                    _ReOpenThisForm();
                    return;
                }
                tb.Text = _GetCgLimitText(cgLimit, isSide);

                // if the FORE/AFT edits cross, or off limits,
                // will change the current Weights
                if (Profile.ProcessLimits()) { 
                    // When ProcessLimits returns true, the limits or weights have been changed
                    // beyond this box, so the whole form is rebuilt.
                    _ReOpenThisForm();
                    return;
                }
                _BindResultsAndRefreshForm();
            }
        }

        // HELPER TO REOPEN FORM 
        private void _ReOpenThisForm() {
            // Closes first, then reopens through EditProfile on the next tick with the same owner,
            // aircraft and mode, the original baseline and the current scroll offset. ScrollY is
            // read when the tick runs.
            Close();
            Platform.Instance.ExecuteOnNextTick(() => {
                WBProfileForm.EditProfile(Owner, Aircraft, IsTemplateMode, 
                    _originalProfileData, 
                    restoreScrollPosition: MainScrollPanel.ScrollY);
            }); 
        }

        private void _AdjustTextBoxHeight(iTextBox tb, ref int y) {

            // stretch the text box so the label shows fully
            // account for extra label text...
            var displayText = tb.Text;
            if (tb.DisplayUnits != null) { 
                displayText = displayText + " (" + tb.DisplayUnits + ")";
            }
            // The text width includes any display-unit suffix, and is compared with the box width
            // minus indent and 5 px.
            var desiredWidth = tb.ScaledFont.MeasureText(displayText).Width;

            var editWidth = tb.Width - tb.TextIndent - 5;
            if (desiredWidth > editWidth) {
                // The growth is less than proportional. Text twice as wide as the box, with a 38
                // px box, grows it by (2^0.7 − 1) × 38 ≈ 23 px, and y moves down by the same
                // amount.
                var extend = (int)((Math.Pow((double)desiredWidth / editWidth, 0.7) - 1) * tb.Height);
                tb.Height += extend;
                y += extend;
            }
        }

        // =========================================
        // BUTTON HANLDERS
        // 
        // =========================================
        private void HandleBottomButton_Clicked(iControl ctrl, Point mouseLoc) {
            var btn = ctrl as iButton;
            if (btn != null) {
                // Text that matches no known button gives null and the click is ignored.
                var action = _GetActionForBottomButtonText(btn.Text);
                if (action != null) {
                    action(btn, mouseLoc);
                }
            }
        }

        private Action<iButton, Point> _GetActionForBottomButtonText(string text) {
            return text switch {
                BtnText.Close => _HandleButton_SaveClose,
                BtnText.SaveClose => _HandleButton_SaveClose,
                BtnText.Revert => _HandleButton_Revert,
                BtnText.Cancel => _HandleButton_Cancel,
                BtnText.Options => _HandleButton_Options,
                BtnText.Help => _HandleButton_Help,
                BtnText.SaveRecord => _HandleButton_SaveRecord,
                BtnText.CopyFrom => _HandleButton_CopyFrom,
                BtnText.ApplyWeights => _HandleButton_ApplyWeights,
                _ => null };
        }

        private enum ButtonText {
            Close,
            Revert,
            History,
            Save_Record,
        }

        /// <summary>
        /// These strings are both the button labels and the dispatch keys, so renaming one changes
        /// the label and the action together.
        /// </summary>
        private static class BtnText {
            public const string Close = "Close";
            public const string SaveClose = "Save/Close";
            public const string Revert = "<< Revert";
            public const string Cancel = "Cancel";
            public const string Options = "Options";
            public const string History = "History";
            public const string Help = "Help?";
            public const string SaveRecord = "Create Record";
            public const string CopyFrom = "Copy From";
            public const string ApplyWeights = "Apply Weights";
        }

        private void _HandleButton_SaveClose(iButton btn, Point mouseLoc) {
            // fuel 'higher precision' might have little drifts
            Profile.Validate();

            // Only contents mode saves here, and only when the serialized profile differs from the
            // baseline. It saves the form's aircraft, or the current one when there is none.
            // Closing then runs _OnClosing, which validates again.
            if (IsContentMode && _isDataChanged) { 
                (Aircraft ?? AircraftProfile.Current).Save();
            }

            Close();
        }

        private void _HandleButton_Revert(iButton btn, Point mouseLoc) {

            iMessageBox.HighlightButtonIndex = 2;
            var rslt = iMessageBox.ShowModal(
                null,
                "Do you want to REVERT all edits you just made to the Weight & Balance" +
                " Settings for this Aircraft?",
                 "REVERT Edits - Confirmation",
                 iMessageBox.Buttons.YesNo,
                 "REVERT", "KEEP");
            if (rslt == iDialogResult.Yes) {
                // The baseline text is read back into a new profile object that replaces the
                // aircraft's profile, and the form is rebuilt from it.
                StringReader sr = new StringReader(_originalProfileData);
                Aircraft.WBProfile = WBProfile.Deserialize(Aircraft, sr, 1024);
                _ReOpenThisForm();
            }
        }

        /// <summary>
        /// Removes the aircraft's whole profile before closing.
        /// </summary>
        private void _HandleButton_Cancel(iButton btn, Point mouseLoc) {
            if (Aircraft != null) {
                Aircraft.WBProfile = null;
            }
            Close();
        }



        private void _HandleButton_Help(iButton btn, Point mouseLoc) {
            _ShowHelp(Coordinate.Null, mouseLoc, null);
        }

        /// <summary>
        /// The options menu offers record history, highlighted, and help.
        /// </summary>
        private void _HandleButton_Options(iButton btn, Point mouseLoc) {
            var popupMenu = new PopupMenu(
                headerText: "Select Wt/Bal Option",
                    Coordinate.Null, mouseLoc,
                    this);
            popupMenu.AddItem("Browse Record History", Constants.ImagesDir + "SmallMenuPlates.png",
                _BrowseRecordHistory);
            popupMenu.HighlightLastItem();
            popupMenu.AddItem("Help with Wt/Bal", ImPath.UI("Information.png"),
                _ShowHelp);
            popupMenu.Show();
        }

        private void _BrowseRecordHistory(Coordinate coord, Point mouseLoc, object tag) {
            // LOAD RECORD FORM...
            Close();
            // This form closes before the record browser opens.
            WBProfile.BrowseRecords();
        }

        private void _ShowHelp(Coordinate coord, Point mouseLoc, object tag) {
            iMessageBox.ShowModal(this, Txt_HelpMsg, "Weight/Balance - Help & Hints");
        }

        /// <summary>
        /// Shown in a modal box by _ShowHelp, from the contents-mode Options menu and the
        /// template-mode Help button.
        /// </summary>
        private string Txt_HelpMsg = @"Welcome to the lorriRo EFB 'Weight & Balance' feature!  We hope you find this feature useful and easy to use.

Here are some pointers for you on this busy form.   This form can present to you in three different modes:

  1. CONTENT Mode - accessible from Flight Plan, only allows you to edit Content Weights, and save a Record.

  2. TEMPLATE Mode - accessible from the Aircraft Profile, or by tapping 'Edit Template' at the top right while in 'CONTENT' mode.  This mode allows you to configure the Empty Weight, Stations, and CG Limits.   Or you can use 'Copy From' option to clone from other sources.

  3. HISTORY Mode - accessible from 'CONTENT' mode by tapping 'Options => Browse Record History'.  This mode is READ-ONLY; nothing can be edited or changed.

The current mode of this form is labeled inside the title bar at the top of the form (except for 'CONTENT' mode on a Phone in portrait mode).

Each of your Aircraft Profiles has exactly One(1) Wt/Bal template associated with it.  This template will always retain the state of your last edits.  However, you can add more than one Aircraft Profile per physical aircraft that you fly, by selecting 'Options => Create New' from the Aircaft Profile page, and then setting a unique 'Alias' to differentiate that profile from others associated with the same Tail#.   Each of these profiles will then have it's own separate Wt/Bal template, which might provide you some convenience, if you were to create a different aircraft profile for each mode of flight or payload (e.g. local joy ride with a friend, vs. cross-country with heavy luggage).

When in Template Mode, tap button to '+ADD' new Stations or 'RE-ORDER' the station list.  To Delete a Station, select it, and then tap 'Delete Station' in the station editing form.  Each station allows you to set the Name, Arm/CG, Quantity and Max Weight (not a hard limit, but is used for recommendations and warnings).  If you set Quantity above one(1), you will be given duplicate slots for entering contents.  The 'Max Weight' applies independently to each content slot (e.g. setting 'Front Seats' station quantity to 2, and Max Weight of 350 lbs, would set this soft limit of 350 lbs on each seat separately).

Also in Template Mode, you can edit the 'Empty Weight/CG' fields, or tap button to '+ADD' new CG Limits, or select an existing one then 'Delete' to remove it.  The left side 'FORE' limits should start at the nose and move towards the aft, with rising weight limits.  The right side 'AFT' limits should continue this run, but start at the maximum weight, and then the weight generally decreases as they move AFT (or just drops off vertically).

For Fuel tanks stations, we provide you the option to specify 'Non-usable Fuel' (defaults to 12 lbs).  This non-usable fuel will be included in the 'Zero-Fuel' weight (ZFW) result, and then the remaining 'Usable' fuel is added in to calculate the 'Take-Off' weight (TOW) result.  If you want to OMIT the 'Non-usable' Fuel, just set it to '0' while in Template mode on the Station editing form.   On the Content editing form, we provide you the option to edit either 'weight' (lbs) or 'fuel units' (e.g. gal).

==============================
Weight/Balance - Real Advisor:
==============================
When in CONTENT mode, you will be editing Station Weights.  At the far right of each station is the '+max' column which indicates the maximum amount of weight you can safely add to that station in the current state.  Or if the text is Red, it is indicating the Minimum amount of weight to be Removed to achieve safety.

If the text in this '+max' colum is suffixed by an asterisk('*'), this indicates that making the proposed adjustment by itself will NOT resolve the current safety issue, however, it should HELP (i.e. moves you closer to the CG Limits).

The Results section just above the graph summarizes the TOW/ZFW (Take-Off & Zero-Fuel Weights) CG results, by specifying:
  1. If GREEN - safety margins (how far INSIDE the graph you are), or 
  2. If RED - required adjustments to get yourself into the safety zone on the graph.

Note that the #'s presented in these Results are the vertical/horizontal margins to the nearest CG Limit line.  However, the optimum solution often involves moving along both axes (diagonally), not just horizontally or vertically.

Also note the crude '<'/'>' arrows next to the CG margin result values, which indicate the direction towards the CG Limit line being referenced by the margin amount (for a little added clarity).

At the bottom of the page, you will find the 'Calculations Table' which shows the underlying math for determining the TOW and ZFW safety margin results.  You might be familiar with this approach for doing the math, and so this is provided to you for added clarity and confidence in the presented results, as well as might be useful evidence in audit situations (when stored using 'Create Record' option).

===========================
Helicopter Lateral Support:
===========================
If your Aircraft Profile was derived from a Helicopter/Gyro type, or you are using a Helicopter Icon, then your Wt/Bal Profile will also show 'Lateral' inputs and results for each section.  In this case the normal results will be suffixed by 'LONG' for Longitudinal and the side-to-side Lateral results will be suffixed with 'LAT' to differentiate.

Note #1: For Helicopter Lateral results, the CG calculations map 'CG LAT' (instead of 'Weight') vs 'CG LONG', and the Right vs. Left side limits are specified independently.

Note #2: Also, for Helicopters, the 'Real Advisor' mentioned above DOES NOT ACCOUNT FOR LATERAL RESULTS, as it is only concerned with Longitudinal (fore/aft) CG results.  So if you follow the 'Advisor', it may or may not result in an acceptable Lateral CG balance.  This means that for achieving Lateral balance, you must figure this out using the 'OP LIMITS GRAPH' and trial-and-error method.

We hope this help page provides enough help to get you started and enjoying this new feature.
";
        /// <summary>
        /// CONTENT Mode Only - Save a Weight/Balance RECORD
        /// </summary>
        private void _HandleButton_SaveRecord(iButton btn, Point mouseLoc) {
            // The form closes before the record is saved.
            Close();
            Profile.SaveRecord(null);
        }

        /// <summary>
        /// The preset and clone items get this form as their parent, so a choice rebuilds it with
        /// the new profile. The delete entry comes last and is highlighted.
        /// </summary>
        private void _HandleButton_CopyFrom(iButton btn, Point mouseLoc) {
            var popupMenu = new PopupMenu(
                "Copy Settings From...", Coordinate.Null, mouseLoc, this);

            // generic + database:
            _PresetsSelector.AddMenuOptions(popupMenu, Aircraft, this);

            popupMenu.AddItem("<DELETE Wt/Bal Template>", null, SelectOption_DeleteWBP);
            popupMenu.HighlightLastItem();

            popupMenu.Show();
        }

        private void _HandleButton_ApplyWeights(iButton btn, Point mouseLoc) {

            // The target is the current aircraft's profile, not one tied to the record. Only
            // records whose stations are compatible are accepted.
            var wb = AircraftProfile.Current.WBProfile;
            if (Profile.AreStationsCompatible(wb)) {
                iMessageBox.HighlightButtonIndex = 2;
                var rslt = iMessageBox.ShowModal(
                    this,
                    "Do you want to Apply the Weights of this Record to your current Weight/Balance profile?",
                    "Apply these Weights?",
                    iMessageBox.Buttons.YesNo,
                    "COPY", "Cancel");

                if (rslt == iDialogResult.Yes) {
                    // The whole record profile is cloned onto the current aircraft, replacing its
                    // profile object, not just the weights.
                    _CloneProfile(this.Profile, AircraftProfile.Current);
                    Close();
                    // close the record list form if active
                    if (WBProfileListRecordsForm.Instance != null) { 
                        // The record list is closed too, so the user returns past it.
                        WBProfileListRecordsForm.Instance.Close();
                    }
                }
            } else {
                iMessageBox.ShowModal(this,
                    "This Weight/Balance Record is NOT compatible with the current Aircraft's" + 
                    " Weight/Balance Template, and cannot be applied.\n\nCompatibility requires" +
                    " the same sequence of Station Types and Quantities, which is not the case for" +
                    " this Record and the Current Aircraft Profile.", "Apply Weights - INCOMPATIBLE");
            }
        }

        /// <summary>
        /// Create independent copy
        /// </summary>
        private static void _CloneProfile(WBProfile srcWBP, AircraftProfile targetACP) {

            // let serialize step handle 
            var strBldr = new System.Text.StringBuilder();
            // Writing to a string and reading it back gives the target a fully separate profile
            // object.
            var writer = new System.IO.StringWriter(strBldr);
            WBProfile.Serialize(srcWBP, writer);

            // and this does all of the constructing already . . . 
            var reader = new System.IO.StringReader(strBldr.ToString());
            targetACP.WBProfile = WBProfile.Deserialize(targetACP, reader, 1024);
        }

        /// <summary>
        /// Closes this form and opens the record list with no owner.
        /// </summary>
        private void SelectOption_CloneFromRecord(Coordinate coord, Point point, object tag) {
            Close();

            var recordListForm = new WBProfileListRecordsForm(null);
            recordListForm.ShowDialog();
        }

        private void SelectOption_DeleteWBP(Coordinate coord, Point point, object tag) {
            iMessageBox.HighlightButtonIndex = 2;
            var rslt = iMessageBox.ShowModal(this,
                "Are you sure you want to delete this Weight/Balance Profile?" +
                "  This operation cannot be undone.",
                "Delete Weight/Balance Template - Confirm?",
                iMessageBox.Buttons.YesNo,
                "DELETE", "KEEP");

            if (rslt == iDialogResult.Yes) {
                // The aircraft's profile is removed only after confirmation, and the form then
                // closes.
                if (Aircraft != null) {
                    Aircraft.WBProfile = null;
                }
                Close();
            }
        }

        private void HandleCenterBtn_Click(iControl ctrl, Point mouseLoc) {
        }

        private iCheckBox _AddCheckbox(iPanel pnl, string text, int x, int y, int width,
            System.Action<iCheckBox> changeHandler, bool isChecked) {
            var control = pnl.AddControl(new iCheckBox(text, iFonts.Tahoma14Bold,
                new Rectangle(x, y, width, 30), "Small"));
            control.Checked = isChecked;
            control.TextIndentOffset = 0;
            control.CheckedChanged += changeHandler;
            return control;
        }

        // ==========================================================
        // helper methods to create label/value pairs, col 1 & 2, etc.
        // ==========================================================

        /// <summary>
        /// Column header placed by the same column dimensions as the data boxes.
        /// </summary>
        private iLabel _AddColumnHeader(string labelText, ref int y, 
            int col, int colWidth) {

            // The header takes the data-box column and is inset by half the margin on each side.
            // Like the boxes, a column-1 header keeps y on the same row.
            _CalculateColumnDimensions(y, col, colWidth, 0,
                out var x1, out var w1, out var newLine);
            var hdrHeight = _rowHeightHdr;
            var hdrColor = CurrentState.IsNightMode ? iColors.AmberDark : iColors.Red_Darker;
            var headerLabel = _panel.AddControl(new iLabel(labelText,
                new Rectangle(x1 + _xMargin/2, y, w1 - _xMargin, hdrHeight), 0, s_LabelFont,
                null, hdrColor));
            _linkedLabels.Add(headerLabel);

            if (newLine > 0) { 
                y += hdrHeight + _rowSpaceHdr;
            }
            _lastDataLine = headerLabel;

            return headerLabel;
        }

        /// <summary> Default columns, width = 50%</summary>
        private iTextBox _AddDataBox(string dataDesc, string initValue,
            Action<iControl, bool> changeHandler, ref int y,
            bool isNumeric, bool useDec,
            int col, int colWidth, bool editEnabled, int forceNewLine = 0) {
            
            // Works out the column x and width, then hands the line-advance decision to the
            // detailed overload.
            _CalculateColumnDimensions(y, col, colWidth, forceNewLine, 
                out var x1, out var w1, out var newLine);
            return _AddDataBox(dataDesc, initValue, changeHandler, ref y, 
                x1, w1, newLine,
                isNumeric, useDec,
                editEnabled, forceNewLine);
        }

        /// <summary>
        /// Fully customized X position and width (used for OPERATIONAL LIMITS)
        /// </summary>
        private iTextBox _AddDataBox(string dataDesc, string initValue,
            Action<iControl, bool> changeHandler, ref int y,
            int x1, int w1, int newLine,
            bool isNumeric, bool useDec,
            bool editEnabled, int forceNewLine = 0) {

            // Disabled boxes use the lighter font.
            var f = editEnabled ? s_ValueFont : s_ValueFont_Disabled;

            var indent = 12;
            // The height grows with the wrapped text: 12 px plus the text height measured at the
            // box width, never less than a row. For example, three 20 px lines give 72 px.
            var itemHeight = Math.Max(_rowHeight, indent + (f.MeasureText(initValue, w1).Height));

            var itemBox = _panel.AddControl(new iTextBox(initValue,
                new Rectangle(x1, y, w1, itemHeight), 3, f));
            itemBox.Enabled = editEnabled;
            itemBox.IsClickable = editEnabled;
            itemBox.MaxCharacters = 70;
            itemBox.SuffixOnFocused = '|';

            if (isNumeric) {
                itemBox.KeyboardMode = (useDec) ?
                    KeyboardMode.Numeric_Decimal : KeyboardMode.NumericOnly;
            } else {
                itemBox.KeyboardMode = KeyboardMode.Normal;
            }
            // The Done key is added on top of whichever keyboard mode was chosen.
            itemBox.KeyboardMode.Flags |= KeyboardMode.ModeFlags.ShowDoneKey;
            itemBox.DisplayTextForDoneKey = "Done";

            // Enforce night mode/castable colors
            var isDayMode = !CurrentState.IsNightMode;
            // The disabled text colour equals the normal one, so read-only boxes keep a readable
            // contrast.
            itemBox.TextColor = (isDayMode) ? iColors.Black : iColors.Gray_Lighter2;
            itemBox.ForeColor_Disabled = itemBox.TextColor;

            if (!editEnabled) { 
                if (!isDayMode) {
                    itemBox.BackgroundBrush = s_DisabledNightBrush;
                }
                itemBox.OutlinePen = (isDayMode) ? iPens.DarkGray : iPens.Lighter2Gray;
            } else { 
                itemBox.OutlinePen = (isDayMode)? iPens.Black_Width3 : iPens.Lighter2Gray_Width2;
                itemBox.BackgroundBrush = s_EnabledBrush;

                itemBox.BackgroundBrush_Focused = s_EnabledFocusedBrush;
                itemBox.OutlinePen_Focused = (isDayMode) ? 
                    iPens.Red_Darker_Width4 : 
                    iPens.LightGrayBlue_Width4 ;
            }

            itemBox.AllowLowercase = true;  // for 'seat(s) postfix!'

            // Editable boxes open the keyboard editor, which reports changes to changeHandler. The
            // click is wired only when a handler exists. Station, content and limit boxes pass
            // null and get their own Click handlers from the caller.
            Action<iControl, bool> clickHandler = changeHandler;
            if (editEnabled) { 
                clickHandler = (ctrl, isComplete) => { 
                    _EditTextBox(ctrl, dataDesc, changeHandler);
                };
            }
            if (changeHandler != null) { 
                itemBox.Click += (ctrl, mouseLoc) => {
                    _OnFieldClicked(ctrl, clickHandler);
                };
            }

            // Appends the box to the NextTextBox chain, which links every box in the order it was
            // made.
            if (_firstTextBox == null) {
                _firstTextBox = itemBox;
            }
            if (_prevTextBox != null) {
                _prevTextBox.NextTextBox = itemBox;
            }
            _prevTextBox = itemBox;

            // Only a positive newLine moves y. Column-1 boxes that are not forced return with y
            // unchanged.
            if (newLine > 0) {
                y += itemHeight + _rowSpace;
            }
            _lastDataLine = itemBox;

            return itemBox;
        }

        /// <summary>
        /// Layout width is capped at 800 px even on wider panels.
        /// </summary>
        private int _maxWidth => Math.Min(MainScrollPanel.Width, 800);

        private void _CalculateColumnDimensions(int y, int col, int colWidth, int forceNewLine,
            out int x1, out int w1, out int newLine) {

            x1 = _xMargin;
            var maxWidth = this._maxWidth;
            // At least one line advance by default. A half-width column-1 box drops this to 0
            // unless forceNewLine asks for more.
            newLine = Math.Max(forceNewLine, 1);

            // For half-width columns, with 800 wide and a 12 px margin: column 1 is x = 12, width
            // 376. Column 2 is x = 412, width 376. Full-width boxes get x = 12, width 776.
            if (colWidth < 2) {
                var halfWidth = maxWidth / 2;
                if (col == 1) {
                    maxWidth = halfWidth;
                } else {
                    x1 = halfWidth + _xMargin;
                }
             
                // left col stays on the same line, unless forced
                if (col == 1) {
                    newLine = Math.Max(forceNewLine, 0);
                }
            }

            w1 = maxWidth - (x1 + _xMargin);
        }

        private iTextBox _AddDataLine(string labelText, string defaultValue,
            Action<iControl, bool> changeHandler, ref int y, bool editEnabled) {
            // Callers get a full-width row, so the label and value share one line and y always
            // advances.
            return _AddDataLine(labelText, defaultValue, changeHandler, ref y,
                false, false,   // not numeric, no decs
                col: 1, width: 2, editEnabled: editEnabled);
        }

        private iTextBox _AddDataLine(string labelText, string defaultValue,
            Action<iControl, bool> changeHandler, ref int y, 
            bool isNumeric, bool useDec,
            int col, int width, 
            bool editEnabled) {

            // A box with a change handler is editable even when editEnabled is false. The TOW/ZFW
            // boxes pass neither, so they stay disabled and show the disabled colours set by
            // _ConfigureResultsBox.
            bool editEnabled2 = editEnabled || changeHandler != null;
            int fontSizeFactor = 0;

            // Default X-position for values, after labels
            var x1 = _xMargin;
            var maxWidth = this._maxWidth;
            bool useLongLine = true;

            // Only half-width rows in wide mode split at the panel midpoint plus 10, and only
            // column 2 then advances y.
            if (_isWideMode && width < 2) {
                var midpoint = _panel.Width / 2 + 10 - fontSizeFactor;
                if (col == 1) {
                    maxWidth = midpoint;
                } else {
                    x1 = midpoint + _xMargin + 40 - fontSizeFactor;
                }
                useLongLine = (col > 1);
            }

            // Rows are 25 px taller than a normal row to fit a two-line label.
            var itemHeight = _rowHeight + 25;

            var labelWidth = 190 - fontSizeFactor;
            var x2 = x1 + labelWidth + _xMargin;
            // The label is 190 px wide and the value box fills the rest. For example, with 800 and
            // a 12 px margin the box starts at x = 214 and is 574 px wide.
            var valueWidth = maxWidth - x2 - _xMargin;
            var label = _panel.AddControl(new iLabel(labelText,
                new Rectangle(x1, y, labelWidth, itemHeight), 0, s_LabelFont));
            // Kept so the caller can take this label right after the call and update its text
            // later.
            _labelAdded = label;

            var f = s_ValueFont;
            var itemBox = _panel.AddControl(new iTextBox(defaultValue,
                new Rectangle(x2, y, valueWidth, itemHeight), 3, f));
            itemBox.Enabled = editEnabled2;
            itemBox.IsClickable = editEnabled2;
            itemBox.MaxCharacters = 70;
            itemBox.SuffixOnFocused = '|';
            if (isNumeric) {
                itemBox.KeyboardMode = (useDec) ?
                    KeyboardMode.Numeric_Decimal : KeyboardMode.NumericOnly;
            } else {
                itemBox.KeyboardMode = KeyboardMode.Normal;
            }
            itemBox.KeyboardMode.Flags |= KeyboardMode.ModeFlags.ShowDoneKey;
            itemBox.DisplayTextForDoneKey = "Done";

            // Enforce night mode/castable colors
            var isDayMode = !CurrentState.IsNightMode;
            itemBox.TextColor = (isDayMode) ? iColors.Black : iColors.Gray_Lighter2;
            itemBox.ForeColor_Disabled = itemBox.TextColor;

            if (!editEnabled2) {
                if (!isDayMode) {
                    itemBox.BackgroundBrush = s_DisabledNightBrush;
                }
                itemBox.OutlinePen = (isDayMode) ? iPens.DarkGray : iPens.Lighter2Gray;
            } else {
                itemBox.OutlinePen = (isDayMode) ? iPens.Black_Width3 : iPens.Lighter2Gray_Width2;
                itemBox.BackgroundBrush = s_EnabledBrush;

                itemBox.BackgroundBrush_Focused = s_EnabledFocusedBrush;
                itemBox.OutlinePen_Focused = (isDayMode) ?
                    iPens.Red_Darker_Width4 :
                    iPens.LightGrayBlue_Width4;
            }

            itemBox.AllowLowercase = true;  // for 'seat(s) postfix!'

            Action<iControl, bool> clickHandler = changeHandler;
            if (editEnabled)
            {
                clickHandler = (ctrl, isComplete) =>
                {
                    _EditTextBox(ctrl, labelText, changeHandler);
                };
            }
            if (changeHandler != null)
            {
                itemBox.Click += (ctrl, mouseLoc) =>
                {
                    _OnFieldClicked(ctrl, clickHandler);
                };
            }

            if (_firstTextBox == null)
            {
                _firstTextBox = itemBox;
            }
            if (_prevTextBox != null)
            {
                _prevTextBox.NextTextBox = itemBox;
            }
            _prevTextBox = itemBox;

            if (useLongLine)
            {
                y += itemHeight + _rowSpace;
            }
            // Data-line labels join the font-linked set, and the value box becomes the last data
            // line.
            _linkedLabels.Add(label);
            _lastDataLine = itemBox;

            return itemBox;
        }

        private void _EditTextBox(iControl ctrl, string labelText,
            System.Action<iControl, bool> textChangedHandler)
        {
            var itemBox = ctrl as iTextBox;
            EditTextBoxKeyboard.ShowDialog(this, labelText, itemBox, textChangedHandler);
            // The form is redrawn after the keyboard dialog returns.
            _RefreshForm();  // started purturbing field redraw issues with sequential edits
        }

        /// <summary>
        /// Clears the previous focus before setting the new one, so at most one box is focused.
        /// </summary>
        private void _ChangeFocusBox(iTextBox tb)
        {
            if (_lastFocusTextBox != null)
            {
                _lastFocusTextBox.IsFocused = false;
            }
            tb.IsFocused = true;
            _lastFocusTextBox = tb;
        }


        /// <summary>
        /// Only text boxes are handled. The focus moves first, then the handler runs with
        /// isComplete false.
        /// </summary>
        private void _OnFieldClicked(iControl ctrl, Action<iControl, bool> action)
        {
            var box = ctrl as iTextBox;
            if (box != null)
            {
                _ChangeFocusBox(box);
                action.Invoke(box, false);
            }
        }


        // ============================================================================
        // Override Form Methods
        // ============================================================================
        protected override void _OnClosing() {
            // Runs on every close, including those made by _ReOpenThisForm. The profile is
            // validated again, the route is marked for a full re-analysis and updated, and the
            // static closed event fires with the profile.
            base._OnClosing();
            Profile.Validate();

            // Enforce recompute Route Analysis
            CurrentState.FlightPlan.Route.DoFullAnalysisNextTime = true;
            CurrentState.FlightPlan.Route.UpdateRouteData();

            if (OnFormClosed != null) {
                OnFormClosed(Profile);
            }
        }

        /// <summary>
        /// Spaces are removed and letters and digits kept. If any other character remains, the
        /// control is reset to dataVal and dataVal is returned.
        /// </summary>
        private string _ForceAlphaNumeric(iControl ctrl, string dataVal) {
            // crude but effective
            var cleanName = true;
            var txt = ctrl.Text.Trim().Replace(" ", "");
            foreach (var c in txt) {
                if (!Char.IsLetterOrDigit(c))
                    cleanName = false;
            }
            if (cleanName) {
                return txt;
            }
            ctrl.Text = dataVal;
            return dataVal;
        }

        /// <summary>
        /// Acts only when an edit completes. Text that does not parse as an integer leaves the
        /// profile untouched and the results unrecomputed.
        /// </summary>
        private void _OnModifyEmptyWeight(iControl ctrl, bool isComplete) {
            if (isComplete) {
                var tb = ctrl as iTextBox;
                int weight;
                if (tb != null) { 
                    if (int.TryParse(tb.Text, out weight)) { 
                        Profile.BasicEmptyAircraft.MainContent.Weight = weight;
                        //Refresh wb results
                        _BindResultsAndRefreshForm();
                    }
                }
            }
        }

        /// <summary>
        /// Only the longitudinal Arm is set, and only from text that parses as a float.
        /// </summary>
        private void _OnModifyEmptyCG(iControl ctrl, bool isComplete) {
            if (isComplete) {
                var tb = ctrl as iTextBox;
                float arm;
                if (tb != null) { 
                    if (float.TryParse(tb.Text, out arm)) { 
                        Profile.BasicEmptyAircraft.Arm = arm;
                        //Refresh wb results
                        _BindResultsAndRefreshForm();
                    }
                }
            }
        }

        /// <summary>
        /// Claims ActiveInstance and binds data before the base class shows the form.
        /// </summary>
        protected override bool _OnShowing() {
            ActiveInstance = this;
            BindFormData();
            return base._OnShowing();
        }

        protected override void Dispose(bool disposing) {
            if (ActiveInstance == this) {
                ActiveInstance = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Results are computed once the form is visible, so the first display has filled result
        /// boxes, graph and table.
        /// </summary>
        protected override void _OnShown() {
            base._OnShown();
            _BindResultsAndRefreshForm();
        }

        protected override void _OnWindowsPainting() {
            _RefreshForm();
            base._OnWindowsPainting();
        }

        /// <summary>
        /// BindFormData runs on every refresh, which also re-checks the change state and retitles
        /// the bottom buttons.
        /// </summary>
        protected void _RefreshForm() {
            BindFormData();
            DrawnPanel.Draw("_DrawForm");
            MainScrollPanel.Draw("_DrawForm");
            Refresh();
        }

        /// <summary>
        /// used to look for changes on form close
        /// </summary>
        private string _GetProfileData() {
            // The serialized form of the profile is both the revert baseline and the value
            // compared to detect changes.
            var sw = new StringWriter();
            WBProfile.Serialize(Profile, sw);
            return sw.ToString();
        }

        private string _originalProfileData;
        private bool _isDataChanged;

        /// <summary>
        /// Record mode has nothing to save, so change detection is skipped. The BtnLeft check also
        /// keeps any form without a left button out of the changed state.
        /// </summary>
        private void _UpdateRevertButton_Enabled() {
            if (IsRecordMode) {
                return;
            }

            var curProfData = _GetProfileData();
            // Once changed, the centre button becomes "<< Revert", replacing Options or Help, and
            // the right one becomes "Save/Close". Nothing here sets them back if the data returns
            // to its original state; only the highlight is cleared.
            _isDataChanged = (BtnLeft != null) && 
                _originalProfileData != null && 
                _originalProfileData != curProfData;
            if (_isDataChanged) { 
                BtnCenter.Text = "<< Revert";
                BtnRight.Text = "Save/Close";
            }
            BtnCenter.Highlighted = _isDataChanged;
        }

        protected override void OnBindFormData() {
            base.OnBindFormData();
            _UpdateRevertButton_Enabled();

            // In template mode the empty weight and CG are rewritten from the profile on every
            // bind, and the CG shows Arm only.
            if (IsTemplateMode) {
                _TxtEmptyWeight.Text = $"{Profile.BasicEmptyAircraft.MainContent.Weight} {_weightUnits}";
                _TxtEmptyCG.Text = Profile.BasicEmptyAircraft.Arm.ToString("0.0") + " " + _distUnits;
            }
        }

        /// <summary>
        /// Null in record mode. EditProfile, _ReOpenThisForm and the save path pass it on.
        /// </summary>
        public readonly AircraftProfile Aircraft;

        public string AircraftName => Profile.AircraftName;

        /// <summary>
        /// Set once in the constructor: record mode when no aircraft was given, contents mode when
        /// there is an aircraft and no template editing.
        /// </summary>
        public readonly bool IsRecordMode;
        public readonly  bool IsContentMode;
        private string _GetCruiseSpeedText(int speedUnits)
        {
            return $"{speedUnits.ToString("#0")}";
        }

        public string RecordDescription { get; private set; }

        /// <summary>
        /// Static, so subscribers hear from every instance. It is raised from _OnClosing with the
        /// closing form's profile.
        /// </summary>
        public static event Action<WBProfile> OnFormClosed;
    }
}
